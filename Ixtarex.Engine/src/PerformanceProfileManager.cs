/*
 * Reads typed values from the native performance profile store by string key, and can reset that
 * store. Each method forwards straight to one native export. Key strings use the default DllImport
 * string marshalling. When a key may be absent, call IsEntryExist before the getters, because what
 * they return for a missing key is decided on the native side.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class PerformanceProfileManager
    {
        /// <summary>
        /// UnmanagedType.U1 reads the result as a one-byte bool. Without it, the default
        /// marshalling expects a four-byte Win32 BOOL and could misread the value.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool PerformanceProfileManager_Reset();
        public static bool Reset()
        {
            return PerformanceProfileManager_Reset();
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool PerformanceProfileManager_IsEntryExist(string key);
        public static bool IsEntryExist(string key)
        {
            return PerformanceProfileManager_IsEntryExist(key);
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool PerformanceProfileManager_GetBool(string key);
        public static bool GetBool(string key)
        {
            return PerformanceProfileManager_GetBool(key);
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 PerformanceProfileManager_GetInt(string key);
        public static Int32 GetInt(string key)
        {
            return PerformanceProfileManager_GetInt(key);
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern float PerformanceProfileManager_GetFloat(string key);
        public static float GetFloat(string key)
        {
            return PerformanceProfileManager_GetFloat(key);
        }
        /// <summary>
        /// The result comes back as a raw pointer and is copied. A null pointer gives a null
        /// string.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PerformanceProfileManager_GetString(string key);
        public static string GetString(string key)
        {
            return Marshal.PtrToStringAnsi(PerformanceProfileManager_GetString(key));
        }
    }
}
