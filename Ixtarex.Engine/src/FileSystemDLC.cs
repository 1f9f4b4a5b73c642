using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class FileSystemDLC
    {
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FileSystemDLC_SetDownloadFunction(DownloadFunction downloadFunction);
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr FileSystemDLC_GetClientId();

		/// <summary>
		/// Used to set the download function to use when downloading the server
		/// using a bad file was done from C#, because DLC on demand is managed from C#
		/// </summary>
        public delegate bool DownloadFunction(string filePath);
        /// <summary>
        /// The delegate must stay referenced while installed. Its bool return has no MarshalAs, so
        /// it is marshaled as a 4-byte BOOL.
        /// </summary>
        public static void SetDownloadFunction(FileSystemDLC.DownloadFunction downloadFunction)
        {
			FileSystemDLC_SetDownloadFunction(downloadFunction);
        }

		/// <summary>
		/// Used to get the client id used by DLC.
		/// </summary>
		/// <returns></returns>
		public static string GetClientId()
		{
			string retData = null;
			// The native buffer is only copied, not freed, and a null pointer yields null.
			retData = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(FileSystemDLC_GetClientId());
			return retData;
		}
    }
}
