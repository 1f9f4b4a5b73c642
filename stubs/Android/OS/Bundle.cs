// Stands in for: Mono.Android's Android.OS.Bundle (binding of android.os.Bundle, the saved state of an activity).
using System;
using Android.Runtime;

namespace Android.OS
{
	/// <summary>
	/// Unlike Mono.Android's Bundle, only the default constructor is bound, with no get or put
	/// methods.
	/// </summary>
	[Register("android/os/Bundle", DoNotGenerateAcw = true)]
	public sealed class Bundle : Java.Lang.Object
	{
		internal static IntPtr java_class_handle;
		internal static IntPtr class_ref {
			get { return JNIEnv.FindClass("android/os/Bundle", ref java_class_handle); }
		}

		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override Type ThresholdType {
			get { return typeof(Bundle); }
		}

		internal Bundle(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		static IntPtr id_ctor;
		[Register(".ctor", "()V", "")]
		public Bundle() : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (id_ctor == IntPtr.Zero)
				id_ctor = JNIEnv.GetMethodID(class_ref, "<init>", "()V");
			SetHandle(JNIEnv.StartCreateInstance(class_ref, id_ctor), JniHandleOwnership.TransferLocalRef);
			JNIEnv.FinishCreateInstance(Handle, class_ref, id_ctor);
		}
	}
}
