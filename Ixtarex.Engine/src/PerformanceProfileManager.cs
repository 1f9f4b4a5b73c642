using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Static lookups into the native performance profile table, keyed by string.
    /// </summary>
    public class PerformanceProfileManager
    {
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool PerformanceProfileManager_Reset();
        public static bool Reset()
        {
            bool result = false;
            result = PerformanceProfileManager_Reset();
            return result;
        }
        /// <summary>
        /// Check IsEntryExist before reading. The getters return whatever the native side supplies
        /// for an unknown key, and this wrapper adds no fallback.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool PerformanceProfileManager_IsEntryExist(string key);
        /// <summary>
        /// The string key is marshalled with the default ANSI conversion, so non-ASCII characters
        /// may not survive.
        /// </summary>
        public static bool IsEntryExist(string key)
        {
            bool result = false;
            result = PerformanceProfileManager_IsEntryExist(key);
            return result;
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool PerformanceProfileManager_GetBool(string key);
        public static bool GetBool(string key)
        {
            bool result = false;
            result = PerformanceProfileManager_GetBool(key);
            return result;
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 PerformanceProfileManager_GetInt(string key);
        public static Int32 GetInt(string key)
        {
            Int32 result = 0;
            result = PerformanceProfileManager_GetInt(key);
            return result;
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern float PerformanceProfileManager_GetFloat(string key);
        public static float GetFloat(string key)
        {
            float result = 0.0f;
            result = PerformanceProfileManager_GetFloat(key);
            return result;
        }
        /// <summary>
        /// A null pointer from the native side becomes a null string here.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PerformanceProfileManager_GetString(string key);
        public static string GetString(string key)
        {
            string result = null;
            result = Marshal.PtrToStringAnsi(PerformanceProfileManager_GetString(key));
            return result;
        }
    }
}
