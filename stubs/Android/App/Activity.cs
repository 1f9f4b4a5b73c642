// Stands in for: Mono.Android's Android.App.Activity (binding of android.app.Activity). OnCreate is public here,
// as the app's activities override it publicly.
using System;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
	[Register("android/app/Activity", DoNotGenerateAcw = true)]
	public class Activity : Android.Content.Context
	{
		internal static new IntPtr java_class_handle;
		internal static new IntPtr class_ref {
			get { return JNIEnv.FindClass("android/app/Activity", ref java_class_handle); }
		}

		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override Type ThresholdType {
			get { return typeof(Activity); }
		}

		protected Activity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>Makes the Java activity; a managed subclass gets a Java object that calls back into it.</summary>
		public Activity() : base()
		{
		}

		static IntPtr id_onCreate_Landroid_os_Bundle_;
		/// <summary>Called when the activity starts, with the state saved by an earlier instance (or null).</summary>
		[Register("onCreate", "(Landroid/os/Bundle;)V", "")]
		public virtual unsafe void OnCreate(Bundle savedInstanceState)
		{
			if (id_onCreate_Landroid_os_Bundle_ == IntPtr.Zero)
				id_onCreate_Landroid_os_Bundle_ = JNIEnv.GetMethodID(class_ref, "onCreate", "(Landroid/os/Bundle;)V");
			JValue* args = stackalloc JValue[1];
			args[0] = new JValue(savedInstanceState);
			if (GetType() == ThresholdType)
				JNIEnv.CallVoidMethod(Handle, id_onCreate_Landroid_os_Bundle_, args);
			else
				JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "onCreate", "(Landroid/os/Bundle;)V"), args);
		}
	}
}
