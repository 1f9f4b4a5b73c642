// Stands in for: Mono.Android's Android.Content.Context (binding of android.content.Context).
using System;
using Android.Runtime;

namespace Android.Content
{
	[Register("android/content/Context", DoNotGenerateAcw = true)]
	public abstract class Context : Java.Lang.Object
	{
		internal static IntPtr java_class_handle;
		internal static IntPtr class_ref {
			get { return JNIEnv.FindClass("android/content/Context", ref java_class_handle); }
		}

		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override Type ThresholdType {
			get { return typeof(Context); }
		}

		protected Context(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>Makes the Java object of a managed context (a subclass), through its Java type.</summary>
		protected Context() : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			SetHandle(JNIEnv.StartCreateInstance(GetType(), "()V"), JniHandleOwnership.TransferLocalRef);
			JNIEnv.FinishCreateInstance(Handle, "()V");
		}

		static IntPtr id_getPackageName;
		/// <summary>Name of the application package, which also names its data and expansion-file folders.</summary>
		public virtual string PackageName {
			[Register("getPackageName", "()Ljava/lang/String;", "")]
			get {
				if (id_getPackageName == IntPtr.Zero)
					id_getPackageName = JNIEnv.GetMethodID(class_ref, "getPackageName", "()Ljava/lang/String;");
				return JNIEnv.GetString(JNIEnv.CallObjectMethod(Handle, id_getPackageName), JniHandleOwnership.TransferLocalRef);
			}
		}
	}
}
