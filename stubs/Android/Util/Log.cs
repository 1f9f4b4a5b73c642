// Stands in for: Mono.Android's Android.Util.Log (binding of android.util.Log, the logcat writer).
using System;
using Android.Runtime;

namespace Android.Util
{
	[Register("android/util/Log", DoNotGenerateAcw = true)]
	public sealed class Log : Java.Lang.Object
	{
		internal static IntPtr java_class_handle;
		internal static IntPtr class_ref {
			get { return JNIEnv.FindClass("android/util/Log", ref java_class_handle); }
		}

		internal Log(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		static IntPtr id_d_Ljava_lang_String_Ljava_lang_String_;
		/// <summary>Logs a debug message under tag; returns the number of characters written.</summary>
		[Register("d", "(Ljava/lang/String;Ljava/lang/String;)I", "")]
		public static unsafe int Debug(string tag, string msg)
		{
			if (id_d_Ljava_lang_String_Ljava_lang_String_ == IntPtr.Zero)
				id_d_Ljava_lang_String_Ljava_lang_String_ = JNIEnv.GetStaticMethodID(class_ref, "d", "(Ljava/lang/String;Ljava/lang/String;)I");
			IntPtr native_tag = JNIEnv.NewString(tag);
			IntPtr native_msg = JNIEnv.NewString(msg);
			try {
				JValue* args = stackalloc JValue[2];
				args[0] = new JValue(native_tag);
				args[1] = new JValue(native_msg);
				return JNIEnv.CallStaticIntMethod(class_ref, id_d_Ljava_lang_String_Ljava_lang_String_, args);
			} finally {
				JNIEnv.DeleteLocalRef(native_tag);
				JNIEnv.DeleteLocalRef(native_msg);
			}
		}
	}
}
