/*
 * Exposes a Java class to .NET by forwarding calls over JNI. The class reference and each method
 * ID are looked up once and cached in static fields. GetAPKExpansionZipFile packs its three
 * arguments into JValues, calls the Java static method and wraps the returned reference as a
 * managed ZipResourceFile.
 */
using System;
using Android.Runtime;

namespace Com.Android.Vending.Expansion.Zipfile {
	[global::Android.Runtime.RegisterAttribute ("com/android/vending/expansion/zipfile/APKExpansionSupport", DoNotGenerateAcw=true)]
	public class APKExpansionSupport : Java.Lang.Object {
		internal static new IntPtr java_class_handle;
		internal static new IntPtr class_ref {
			get {
				// FindClass fills java_class_handle on first use and reuses it afterwards, so
				// ThresholdClass and every call share one class reference.
				return JNIEnv.FindClass ("com/android/vending/expansion/zipfile/APKExpansionSupport", ref java_class_handle);
			}
		}

		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return typeof (APKExpansionSupport); }
		}

		protected APKExpansionSupport (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		static IntPtr id_ctor;
		[global::Android.Runtime.RegisterAttribute (".ctor", "()V", "")]
		public unsafe  APKExpansionSupport () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A handle that is already set means the Java object exists, so no second instance is
			// created.
			if (Handle != IntPtr.Zero)
				return;

			// A managed subclass is instantiated by its own type, so the Java object matches it
			// rather than the base constructor.
			if (GetType () != typeof (APKExpansionSupport)) {
				SetHandle (
						JNIEnv.StartCreateInstance (GetType (), "()V"),
						JniHandleOwnership.TransferLocalRef);
				JNIEnv.FinishCreateInstance (Handle, "()V");
				return;
			}

			// The constructor ID is resolved only once and then reused for every later instance.
			if (id_ctor == IntPtr.Zero)
				id_ctor = JNIEnv.GetMethodID (class_ref, "<init>", "()V");
			SetHandle (
					JNIEnv.StartCreateInstance (class_ref, id_ctor),
					JniHandleOwnership.TransferLocalRef);
			JNIEnv.FinishCreateInstance (Handle, class_ref, id_ctor);
		}

		static IntPtr id_getAPKExpansionZipFile_Landroid_content_Context_II;
		[global::Android.Runtime.RegisterAttribute ("getAPKExpansionZipFile", "(Landroid/content/Context;II)Lcom/android/vending/expansion/zipfile/ZipResourceFile;", "")]
		public static unsafe global::Com.Android.Vending.Expansion.Zipfile.ZipResourceFile GetAPKExpansionZipFile (global::Android.Content.Context p0, int p1, int p2)
		{
			const string __id = "(Landroid/content/Context;II)Lcom/android/vending/expansion/zipfile/ZipResourceFile;";
			if (id_getAPKExpansionZipFile_Landroid_content_Context_II == IntPtr.Zero)
				id_getAPKExpansionZipFile_Landroid_content_Context_II = JNIEnv.GetStaticMethodID (class_ref, "getAPKExpansionZipFile", __id);
			// The three JValues sit on the stack and must follow the signature order: Context,
			// int, int.
			var __jArgs = stackalloc JValue [3];
			__jArgs [0] = new JValue (p0);
			__jArgs [1] = new JValue (p1);
			__jArgs [2] = new JValue (p2);
			// TransferLocalRef hands the returned local reference to the managed wrapper, which
			// takes ownership of it.
			return global::Java.Lang.Object.GetObject<global::Com.Android.Vending.Expansion.Zipfile.ZipResourceFile> (JNIEnv.CallStaticObjectMethod  (class_ref, id_getAPKExpansionZipFile_Landroid_content_Context_II, __jArgs), JniHandleOwnership.TransferLocalRef);
		}
	}
}
