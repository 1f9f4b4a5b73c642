using System;
using Android.Runtime;

namespace Com.Android.Vending.Expansion.Zipfile {
	/// <summary>
	/// Binding of the Java class ZipResourceFile: the entries of an APK expansion zip file and of its patch
	/// file, by path. APKExpansionSupport.GetAPKExpansionZipFile gives one for a package's expansion files.
	/// </summary>
	[global::Android.Runtime.RegisterAttribute ("com/android/vending/expansion/zipfile/ZipResourceFile", DoNotGenerateAcw=true)]
	public class ZipResourceFile : Java.Lang.Object {
		internal static IntPtr java_class_handle;
		internal static IntPtr class_ref {
			get {
				return JNIEnv.FindClass ("com/android/vending/expansion/zipfile/ZipResourceFile", ref java_class_handle);
			}
		}

		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return typeof (ZipResourceFile); }
		}

		protected ZipResourceFile (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		static IntPtr id_getInputStream_Ljava_lang_String_;
		/// <summary>
		/// The content of the entry at the given path, or null when neither file has it. The Java
		/// InputStream comes back as a local reference that the returned Stream takes over.
		/// </summary>
		[global::Android.Runtime.RegisterAttribute ("getInputStream", "(Ljava/lang/String;)Ljava/io/InputStream;", "")]
		public virtual unsafe global::System.IO.Stream GetInputStream (string p0)
		{
			if (id_getInputStream_Ljava_lang_String_ == IntPtr.Zero)
				id_getInputStream_Ljava_lang_String_ = JNIEnv.GetMethodID (class_ref, "getInputStream", "(Ljava/lang/String;)Ljava/io/InputStream;");
			IntPtr native_p0 = JNIEnv.NewString (p0);
			try {
				JValue* __args = stackalloc JValue [1];
				__args [0] = new JValue (native_p0);
				if (GetType () == ThresholdType)
					return global::Android.Runtime.InputStreamInvoker.FromJniHandle (JNIEnv.CallObjectMethod (Handle, id_getInputStream_Ljava_lang_String_, __args), JniHandleOwnership.TransferLocalRef);
				else
					return global::Android.Runtime.InputStreamInvoker.FromJniHandle (JNIEnv.CallNonvirtualObjectMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getInputStream", "(Ljava/lang/String;)Ljava/io/InputStream;"), __args), JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_p0);
			}
		}
	}
}
