using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using JsonFx.Json;
using MonoTouch;

namespace Ixtarex.Engine
{
    public class RemoteFileServiceManager
    {
        public delegate void PingRequestedFunction();

        /// <summary>
        /// The delegate is held in a static field so the garbage collector cannot collect it while
        /// native code still holds the callback pointer.
        /// </summary>
        private static PingRequestedFunction PingRequestDelegate = PingRequested;

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void RemoteFileServiceManager_SetPingRequestedFunctionCallback_private(PingRequestedFunction callback);
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void RemoteFileServiceManager_SetPingResult([MarshalAs(UnmanagedType.U1)] bool result);

        //characteristic to route the call to the class that implements this (so we don't have to have ifdefs)
        [MonoPInvokeCallback(typeof(PingRequestedFunction))]
        private static void PingRequested()
        {
            bool success = false;
            try
            {
                Ping ping = new Ping();
                // Ping.Send blocks the calling thread until a reply arrives or the default timeout
                // expires.
                PingReply pingReply = ping.Send("8.8.8.8"); //ping the google world dns server
                if (pingReply.Status != IPStatus.Success) //try also another dns server if the previous fails
                {
                    pingReply = ping.Send("4.2.2.2");
                }
                success = pingReply.Status == IPStatus.Success;
            }
            catch (Exception)
            {
                success = false;
            }
            // The result is true if either server answered; an exception thrown by Send is
            // reported as a failed ping.
            SetPingResult(success);
        }

        /// <summary>
        /// This must run before the native side asks for a ping, or there is no handler to call.
        /// </summary>
        public static void RegisterCallbacks()
        {
            SetPingRequestedFunctionCallback_private(PingRequestDelegate);
        }
        
        protected static void SetPingRequestedFunctionCallback_private(PingRequestedFunction callback)
        {
            RemoteFileServiceManager_SetPingRequestedFunctionCallback_private(callback);
        }

        public static void SetPingResult([MarshalAs(UnmanagedType.U1)] bool result)
        {
            RemoteFileServiceManager_SetPingResult(result);
        }
    }
}
