/*
 * Passes tracking-request settings from managed code to the nativeengine library. Each public
 * method forwards its arguments unchanged to a native export of the same name, with booleans
 * marshalled as one byte.
 */
using System.Runtime.InteropServices;
using JsonFx.Json;

namespace Ixtarex.Engine
{
    public class HttpTrackingRequestManager
    {
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void HttpTrackingRequestManager_SetIsServer([MarshalAs(UnmanagedType.U1)] bool isServer);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void HttpTrackingRequestManager_SetInitialParameters(string dataCenter, string clientId, string serverIP);

        /// <summary>
        /// The native result comes back as a single byte and is converted to bool. Nothing is
        /// cached on the managed side, so each call queries native code again.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool HttpTrackingRequestManager_IsDataCenterSet();

        public static void SetIsServer([MarshalAs(UnmanagedType.U1)] bool isServer)
        {
            HttpTrackingRequestManager_SetIsServer(isServer);
        }

        public static void SetInitialParameters(string dataCenter, string clientId, string serverIP)
        {
            HttpTrackingRequestManager_SetInitialParameters(dataCenter, clientId, serverIP);
        }

        public static bool IsDataCenterSet()
        {
            return HttpTrackingRequestManager_IsDataCenterSet();
        }
    }
}
