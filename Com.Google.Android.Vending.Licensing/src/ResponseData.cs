using System;
using Android.Runtime;

namespace Com.Google.Android.Vending.Licensing {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ResponseData']"
	[global::Android.Runtime.Register ("com/google/android/vending/licensing/ResponseData", DoNotGenerateAcw=true)]
	public class ResponseData : global::Java.Lang.Object {

		internal static IntPtr java_class_handle;
		internal static IntPtr class_ref {
			get {
				return JNIEnv.FindClass ("com/google/android/vending/licensing/ResponseData", ref java_class_handle);
			}
		}

		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return typeof (ResponseData); }
		}

		protected ResponseData (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		static IntPtr id_parse_Ljava_lang_String_;
		/// <summary>
		/// Reads the text form of a licence server response. The string crosses as a local reference that is
		/// deleted after the call; the returned Java object is taken over by the new wrapper.
		/// </summary>
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ResponseData']/method[@name='parse' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[Register ("parse", "(Ljava/lang/String;)Lcom/google/android/vending/licensing/ResponseData;", "")]
		public static unsafe global::Com.Google.Android.Vending.Licensing.ResponseData Parse (string p0)
		{
			if (id_parse_Ljava_lang_String_ == IntPtr.Zero)
				id_parse_Ljava_lang_String_ = JNIEnv.GetStaticMethodID (class_ref, "parse", "(Ljava/lang/String;)Lcom/google/android/vending/licensing/ResponseData;");
			IntPtr native_p0 = JNIEnv.NewString (p0);
			try {
				JValue* __args = stackalloc JValue [1];
				__args [0] = new JValue (native_p0);
				return global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ResponseData> (JNIEnv.CallStaticObjectMethod (class_ref, id_parse_Ljava_lang_String_, __args), JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_p0);
			}
		}
	}
}
