/*
 * Returns fixed directory names, file names, extensions and storage paths that the native engine
 * library supplies, as managed strings. Each public method calls one native export that returns a
 * pointer to an ANSI C string, then copies it with Marshal.PtrToStringAnsi. The managed side never
 * frees that pointer, so the memory stays owned by the native library. A null pointer from native
 * code comes back as a null string. Nothing is cached: every call crosses into native code again.
 * The nested FileType enum is not used by any method here.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class PathResolver
    {
        /// <summary>
        /// Asset through Undefined number 0 to 8, Count is 9, and Min_Value aliases Asset at 0.
        /// Loops over categories therefore run from Min_Value to Count - 1, and Count itself is not
        /// a category.
        /// </summary>
        public enum FileType
        {
            Asset,
            Data,
            Save,
            SaveRead,
            Cache,
            CacheRead,
            AssetBuiltWin,
            Append,
            Undefined,
            Count,
            Min_Value = Asset
        }

        /// <summary>
        /// Declaring the return as IntPtr instead of string stops the marshaller from trying to
        /// free the native buffer after copying it.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_PathSeparator();
        public static string PathSeparator()
        {
            string result = null;
            // PtrToStringAnsi copies the characters up to the first zero byte, so later changes to
            // the native buffer do not affect the returned string.
            result = Marshal.PtrToStringAnsi(PathResolver_PathSeparator());
            return result;
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_DlcDirName();
        public static string DlcDirName()
        {
            return Marshal.PtrToStringAnsi(PathResolver_DlcDirName());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_DlcDirAlias();
        public static string DlcDirAlias()
        {
            return Marshal.PtrToStringAnsi(PathResolver_DlcDirAlias());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_TempDlcDirName();
        public static string TempDlcDirName()
        {
            return Marshal.PtrToStringAnsi(PathResolver_TempDlcDirName());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_LocalFileListJsonName();
        public static string LocalFileListJsonName()
        {
            return Marshal.PtrToStringAnsi(PathResolver_LocalFileListJsonName());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_TempFileListJsonName();
        public static string TempFileListJsonName()
        {
            return Marshal.PtrToStringAnsi(PathResolver_TempFileListJsonName());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_CachedServerFileListJsonName();
        public static string CachedServerFileListJsonName()
        {
            return Marshal.PtrToStringAnsi(PathResolver_CachedServerFileListJsonName());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_IrisServerFileListJsonName();
        public static string IrisServerFileListJsonName()
        {
            return Marshal.PtrToStringAnsi(PathResolver_IrisServerFileListJsonName());
        }
        /// <summary>
        /// The extension text is returned exactly as the native side provides it, so any leading
        /// dot comes from native code, not from this wrapper.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_DataPackDotedExtension();
        public static string DataPackDotedExtension()
        {
            return Marshal.PtrToStringAnsi(PathResolver_DataPackDotedExtension());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_DataPackIndexDotedExtension();
        public static string DataPackIndexDotedExtension()
        {
            return Marshal.PtrToStringAnsi(PathResolver_DataPackIndexDotedExtension());
        }
        /// <summary>
        /// Each path is asked of the native side on every call, so a change made there shows up on
        /// the next call without any reset here.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_GetRootPath();
        public static string GetRootPath()
        {
            return Marshal.PtrToStringAnsi(PathResolver_GetRootPath());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_GetDataPath();
        public static string GetDataPath()
        {
            return Marshal.PtrToStringAnsi(PathResolver_GetDataPath());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_GetSavePath();
        public static string GetSavePath()
        {
            return Marshal.PtrToStringAnsi(PathResolver_GetSavePath());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_GetCachePath();
        public static string GetCachePath()
        {
            return Marshal.PtrToStringAnsi(PathResolver_GetCachePath());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_GetDlcDirPath();
        public static string GetDlcDirPath()
        {
            return Marshal.PtrToStringAnsi(PathResolver_GetDlcDirPath());
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PathResolver_GetTempDlcDirPath();
        public static string GetTempDlcDirPath()
        {
            return Marshal.PtrToStringAnsi(PathResolver_GetTempDlcDirPath());
        }
    }
}
