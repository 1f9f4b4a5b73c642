/*
 * Wraps a second Java licensing policy class behind IPolicy, using the same JNI pattern but with
 * only a no-argument constructor, allowAccess and processServerResponse. Managed calls cache Java
 * method IDs in static fields and invoke them through Handle. Java calls into managed overrides
 * return through the Get...Handler and n_ methods named in the Register attributes. Its constants
 * match ServerManagedPolicy's but are declared separately in its own nested class.
 */
using System;
using Android.Runtime;

namespace Com.Google.Android.Vending.Licensing {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='StrictPolicy']"
	[global::Android.Runtime.Register ("com/google/android/vending/licensing/StrictPolicy", DoNotGenerateAcw=true)]
	public class StrictPolicy : global::Java.Lang.Object, global::Com.Google.Android.Vending.Licensing.IPolicy {
		/// <summary>
		/// Same three interface constants with the same values and Register names as in
		/// ServerManagedPolicy, so each class exposes them without depending on the other.
		/// </summary>
		public static class InterfaceConsts {
			[global::Android.Runtime.Register ("LICENSED")]
			public const int Licensed = (int) 0x100;
			[global::Android.Runtime.Register ("NOT_LICENSED")]
			public const int NotLicensed = (int) 0x231;
			[global::Android.Runtime.Register ("RETRY")]
			public const int Retry = (int) 0x123;
		}
		internal static IntPtr java_class_handle;
		/// <summary>
		/// Resolves this class once and caches it in java_class_handle, separately from
		/// ServerManagedPolicy's cache.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return JNIEnv.FindClass ("com/google/android/vending/licensing/StrictPolicy", ref java_class_handle);
			}
		}

		/// <summary>
		/// The invoking members use these to choose between virtual calls (exact type) and
		/// nonvirtual calls (managed subclass).
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return typeof (StrictPolicy); }
		}

		/// <summary>
		/// Wraps an existing Java reference; transfer decides how ownership of javaReference is
		/// treated.
		/// </summary>
		protected StrictPolicy (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		/// <summary>
		/// Method ID of the Java no-argument constructor, filled on the first construction of the
		/// exact type.
		/// </summary>
		static IntPtr id_ctor;
		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='StrictPolicy']/constructor[@name='StrictPolicy' and count(parameter)=0]"
		[Register (".ctor", "()V", "")]
		public StrictPolicy () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// An already-bound wrapper keeps its Java object, and no second instance is created.
			if (Handle != IntPtr.Zero)
				return;

			// A managed subclass is created by runtime type and signature so that its own Java
			// peer class is instantiated; there are no arguments, so no JValue buffer is needed.
			if (GetType () != typeof (StrictPolicy)) {
				SetHandle (
						global::Android.Runtime.JNIEnv.StartCreateInstance (GetType (), "()V"),
						JniHandleOwnership.TransferLocalRef);
				global::Android.Runtime.JNIEnv.FinishCreateInstance (Handle, "()V");
				return;
			}

			// Exact type: the cached constructor ID avoids a lookup for every later instance.
			if (id_ctor == IntPtr.Zero)
				id_ctor = JNIEnv.GetMethodID (class_ref, "<init>", "()V");
			SetHandle (
					global::Android.Runtime.JNIEnv.StartCreateInstance (class_ref, id_ctor),
					JniHandleOwnership.TransferLocalRef);
			JNIEnv.FinishCreateInstance (Handle, class_ref, id_ctor);
		}

		/// <summary>
		/// Delegate for Java calls to allowAccess, created on first request and kept in this static
		/// field.
		/// </summary>
		static Delegate cb_allowAccess;
#pragma warning disable 0169
		static Delegate GetAllowAccessHandler ()
		{
			if (cb_allowAccess == null)
				cb_allowAccess = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_AllowAccess);
			return cb_allowAccess;
		}

		static bool n_AllowAccess (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.StrictPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.StrictPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Wraps native__this without taking ownership and calls the virtual AllowAccess, so a
			// managed override answers Java.
			return __this.AllowAccess ();
		}
#pragma warning restore 0169

		static IntPtr id_allowAccess;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='StrictPolicy']/method[@name='allowAccess' and count(parameter)=0]"
		[Register ("allowAccess", "()Z", "GetAllowAccessHandler")]
		public virtual unsafe bool AllowAccess ()
		{
			if (id_allowAccess == IntPtr.Zero)
				id_allowAccess = JNIEnv.GetMethodID (class_ref, "allowAccess", "()Z");
			// A nonvirtual call for subclasses keeps base.AllowAccess() in an override from coming
			// back through n_AllowAccess.
			if (GetType () == ThresholdType)
				return JNIEnv.CallBooleanMethod (Handle, id_allowAccess);
			else
				return JNIEnv.CallNonvirtualBooleanMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "allowAccess", "()Z"));
		}

		/// <summary>
		/// Delegate for Java calls to processServerResponse, created once on demand.
		/// </summary>
		static Delegate cb_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_;
#pragma warning disable 0169
		static Delegate GetProcessServerResponse_ILcom_google_android_vending_licensing_ResponseData_Handler ()
		{
			if (cb_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ == null)
				cb_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_ProcessServerResponse_ILcom_google_android_vending_licensing_ResponseData_);
			return cb_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_;
		}

		static void n_ProcessServerResponse_ILcom_google_android_vending_licensing_ResponseData_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
		{
			global::Com.Google.Android.Vending.Licensing.StrictPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.StrictPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Both the receiver and the ResponseData are wrapped with DoNotTransfer, so their
			// references stay with the Java caller.
			global::Com.Google.Android.Vending.Licensing.ResponseData p1 = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ResponseData> (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.ProcessServerResponse (p0, p1);
		}
#pragma warning restore 0169

		static IntPtr id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='StrictPolicy']/method[@name='processServerResponse' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='com.google.android.vending.licensing.ResponseData']]"
		[Register ("processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V", "GetProcessServerResponse_ILcom_google_android_vending_licensing_ResponseData_Handler")]
		public virtual unsafe void ProcessServerResponse (int p0, global::Com.Google.Android.Vending.Licensing.ResponseData p1)
		{
			if (id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ == IntPtr.Zero)
				id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ = JNIEnv.GetMethodID (class_ref, "processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V");
			// The int and the object reference are packed in signature order before either call
			// variant is used.
			JValue* __args = stackalloc JValue [2];
			__args [0] = new JValue (p0);
			__args [1] = new JValue (p1);
			if (GetType () == ThresholdType)
				JNIEnv.CallVoidMethod (Handle, id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_, __args);
			else
				JNIEnv.CallNonvirtualVoidMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V"), __args);
		}

	}
}
