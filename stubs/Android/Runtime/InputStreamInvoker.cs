// Stands in for: Mono.Android's Android.Runtime.InputStreamInvoker (a java.io.InputStream seen as a System.IO.Stream).
using System.IO;

namespace Android.Runtime
{
	public static class InputStreamInvoker
	{
		/// <summary>
		/// The Java VM stand-in keeps a java.io.InputStream as the System.IO.Stream it reads from, so the
		/// stream itself is handed over; null for a null reference.
		/// </summary>
		public static Stream FromJniHandle(System.IntPtr handle, JniHandleOwnership transfer)
		{
			Stream stream = (Stream) JavaVM.Resolve(handle);
			if (transfer != JniHandleOwnership.DoNotTransfer)
				JNIEnv.DeleteLocalRef(handle);
			return stream;
		}
	}
}
