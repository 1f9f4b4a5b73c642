/*
 * Answers two platform queries by forwarding to native exports. The push transport mode is copied
 * from a native ANSI string, and the disk-space answer is read as a one-byte bool.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class PlatformInfo
    {
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PlatformInfo_GetPushTransportMode();
        public static string GetPushTransportMode()
        {
            return Marshal.PtrToStringAnsi(PlatformInfo_GetPushTransportMode());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool PlatformInfo_HasEnoughDiskSpace();
        public static bool HasEnoughDiskSpace()
        {
            return PlatformInfo_HasEnoughDiskSpace();
        }
    }
}
