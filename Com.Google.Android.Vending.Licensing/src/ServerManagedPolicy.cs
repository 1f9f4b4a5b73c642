/*
 * Wraps a Java licensing policy class so that managed code can construct it, read four long-valued
 * getters, ask whether access is allowed and pass in a server response. Each of these is a JNI
 * call on the Java object behind Handle. Calls run in two directions: managed members look up a
 * Java method ID once, cache it in a static field, then invoke it. Java calls into managed
 * overrides come back through the cb_ field, Get...Handler and n_ method named in each Register
 * attribute. class_ref, ThresholdClass and ThresholdType together choose virtual or nonvirtual
 * dispatch, and a constructor must have set Handle before any member is used.
 */
using System;
using Android.Runtime;

namespace Com.Google.Android.Vending.Licensing {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ServerManagedPolicy']"
	[global::Android.Runtime.Register ("com/google/android/vending/licensing/ServerManagedPolicy", DoNotGenerateAcw=true)]
	public class ServerManagedPolicy : global::Java.Lang.Object, global::Com.Google.Android.Vending.Licensing.IPolicy {
		/// <summary>
		/// Holds the three int constants of the Java interface, each tied by Register to its Java
		/// field name; they are compile-time constants here, so reading them makes no JNI call.
		/// </summary>
		public static class InterfaceConsts {
			[global::Android.Runtime.Register ("LICENSED")]
			public const int Licensed = (int) 0x100;
			[global::Android.Runtime.Register ("NOT_LICENSED")]
			public const int NotLicensed = (int) 0x231;
			[global::Android.Runtime.Register ("RETRY")]
			public const int Retry = (int) 0x123;
		}
		/// <summary>
		/// Cache slot for the Java class reference; it stays IntPtr.Zero until class_ref is first
		/// read.
		/// </summary>
		internal static IntPtr java_class_handle;
		internal static IntPtr class_ref {
			get {
				// java_class_handle is passed by ref so FindClass can store the resolved class
				// there and reuse it on later reads.
				return JNIEnv.FindClass ("com/google/android/vending/licensing/ServerManagedPolicy", ref java_class_handle);
			}
		}

		/// <summary>
		/// Every invoking member compares GetType() with ThresholdType: on a match the Java method
		/// is called virtually, otherwise the implementation in ThresholdClass is called directly.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return typeof (ServerManagedPolicy); }
		}

		/// <summary>
		/// Wraps an existing Java reference instead of creating a new Java object; transfer tells
		/// the base how to treat ownership of javaReference.
		/// </summary>
		protected ServerManagedPolicy (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		/// <summary>
		/// JNI method ID of the two-argument Java constructor, filled on the first construction of
		/// the exact type and reused after that.
		/// </summary>
		static IntPtr id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_;
		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ServerManagedPolicy']/constructor[@name='ServerManagedPolicy' and count(parameter)=2 and parameter[1][@type='android.content.Context'] and parameter[2][@type='com.google.android.vending.licensing.Obfuscator']]"
		[Register (".ctor", "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V", "")]
		public unsafe ServerManagedPolicy (global::Android.Content.Context p0, global::Com.Google.Android.Vending.Licensing.IObfuscator p1) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// If a Java object is already bound to this wrapper, the constructor stops here rather
			// than creating and binding a second one.
			if (Handle != IntPtr.Zero)
				return;

			// Both arguments go into a two-slot stack buffer, in the order given by the
			// constructor signature string below.
			JValue* __args = stackalloc JValue [2];
			__args [0] = new JValue (p0);
			__args [1] = new JValue (p1);
			// A managed subclass needs an instance of its own Java peer type, so creation goes by
			// the runtime type and signature rather than by this class's cached constructor ID.
			if (GetType () != typeof (ServerManagedPolicy)) {
				SetHandle (
						global::Android.Runtime.JNIEnv.StartCreateInstance (GetType (), "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V", __args),
						JniHandleOwnership.TransferLocalRef);
				// StartCreateInstance and FinishCreateInstance receive the same signature and
				// __args; TransferLocalRef hands the new local reference to the wrapper to own.
				global::Android.Runtime.JNIEnv.FinishCreateInstance (Handle, "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V", __args);
				return;
			}

			// Exact type: the constructor ID is looked up once here and reused for every later
			// instance.
			if (id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_ == IntPtr.Zero)
				id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_ = JNIEnv.GetMethodID (class_ref, "<init>", "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V");
			SetHandle (
					global::Android.Runtime.JNIEnv.StartCreateInstance (class_ref, id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_, __args),
					JniHandleOwnership.TransferLocalRef);
			JNIEnv.FinishCreateInstance (Handle, class_ref, id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_, __args);
		}

		/// <summary>
		/// Delegate for Java calls to getMaxRetries; it is created on first request and held in
		/// this static field.
		/// </summary>
		static Delegate cb_getMaxRetries;
#pragma warning disable 0169
		/// <summary>
		/// Reached only through the name in the Register attribute on MaxRetries, which lets the
		/// runtime bind the Java method to n_GetMaxRetries.
		/// </summary>
		static Delegate GetGetMaxRetriesHandler ()
		{
			if (cb_getMaxRetries == null)
				cb_getMaxRetries = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetMaxRetries);
			return cb_getMaxRetries;
		}

		static long n_GetMaxRetries (IntPtr jnienv, IntPtr native__this)
		{
			// Finds the managed wrapper for native__this without taking ownership of the
			// reference, then reads the virtual MaxRetries so that a managed override gives the
			// answer.
			global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.MaxRetries;
		}
#pragma warning restore 0169

		static IntPtr id_getMaxRetries;
		/// <summary>
		/// Returns the long from Java getMaxRetries.
		/// </summary>
		public virtual unsafe long MaxRetries {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ServerManagedPolicy']/method[@name='getMaxRetries' and count(parameter)=0]"
			[Register ("getMaxRetries", "()J", "GetGetMaxRetriesHandler")]
			get {
				if (id_getMaxRetries == IntPtr.Zero)
					id_getMaxRetries = JNIEnv.GetMethodID (class_ref, "getMaxRetries", "()J");
				// A virtual call lets Java overrides run for the exact type. For a managed
				// subclass, the nonvirtual call runs this class's Java code, so a base.MaxRetries
				// call inside an override does not loop back through n_GetMaxRetries. That branch
				// looks up the method ID on each call.
				if (GetType () == ThresholdType)
					return JNIEnv.CallLongMethod (Handle, id_getMaxRetries);
				else
					return JNIEnv.CallNonvirtualLongMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getMaxRetries", "()J"));
			}
		}

		/// <summary>
		/// Delegate for Java calls to getRetryCount; the lazy creation is the same as for
		/// cb_getMaxRetries.
		/// </summary>
		static Delegate cb_getRetryCount;
#pragma warning disable 0169
		static Delegate GetGetRetryCountHandler ()
		{
			if (cb_getRetryCount == null)
				cb_getRetryCount = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetRetryCount);
			return cb_getRetryCount;
		}

		static long n_GetRetryCount (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Routes a Java getRetryCount call to the virtual RetryCount on the managed wrapper.
			return __this.RetryCount;
		}
#pragma warning restore 0169

		static IntPtr id_getRetryCount;
		/// <summary>
		/// Returns the long from Java getRetryCount and follows the same ID caching and dispatch
		/// rule as MaxRetries.
		/// </summary>
		public virtual unsafe long RetryCount {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ServerManagedPolicy']/method[@name='getRetryCount' and count(parameter)=0]"
			[Register ("getRetryCount", "()J", "GetGetRetryCountHandler")]
			get {
				if (id_getRetryCount == IntPtr.Zero)
					id_getRetryCount = JNIEnv.GetMethodID (class_ref, "getRetryCount", "()J");
				if (GetType () == ThresholdType)
					return JNIEnv.CallLongMethod (Handle, id_getRetryCount);
				else
					return JNIEnv.CallNonvirtualLongMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getRetryCount", "()J"));
			}
		}

		/// <summary>
		/// Delegate for Java calls to getRetryUntil, created once on demand.
		/// </summary>
		static Delegate cb_getRetryUntil;
#pragma warning disable 0169
		static Delegate GetGetRetryUntilHandler ()
		{
			if (cb_getRetryUntil == null)
				cb_getRetryUntil = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetRetryUntil);
			return cb_getRetryUntil;
		}

		static long n_GetRetryUntil (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Routes a Java getRetryUntil call to the virtual RetryUntil on the managed wrapper.
			return __this.RetryUntil;
		}
#pragma warning restore 0169

		static IntPtr id_getRetryUntil;
		/// <summary>
		/// Returns the long from Java getRetryUntil and follows the same dispatch rule as
		/// MaxRetries.
		/// </summary>
		public virtual unsafe long RetryUntil {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ServerManagedPolicy']/method[@name='getRetryUntil' and count(parameter)=0]"
			[Register ("getRetryUntil", "()J", "GetGetRetryUntilHandler")]
			get {
				if (id_getRetryUntil == IntPtr.Zero)
					id_getRetryUntil = JNIEnv.GetMethodID (class_ref, "getRetryUntil", "()J");
				if (GetType () == ThresholdType)
					return JNIEnv.CallLongMethod (Handle, id_getRetryUntil);
				else
					return JNIEnv.CallNonvirtualLongMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getRetryUntil", "()J"));
			}
		}

		/// <summary>
		/// Delegate for Java calls to getValidityTimestamp, created once on demand.
		/// </summary>
		static Delegate cb_getValidityTimestamp;
#pragma warning disable 0169
		static Delegate GetGetValidityTimestampHandler ()
		{
			if (cb_getValidityTimestamp == null)
				cb_getValidityTimestamp = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetValidityTimestamp);
			return cb_getValidityTimestamp;
		}

		static long n_GetValidityTimestamp (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Routes a Java getValidityTimestamp call to the virtual ValidityTimestamp on the
			// managed wrapper.
			return __this.ValidityTimestamp;
		}
#pragma warning restore 0169

		static IntPtr id_getValidityTimestamp;
		/// <summary>
		/// Returns the long from Java getValidityTimestamp and follows the same dispatch rule as
		/// MaxRetries.
		/// </summary>
		public virtual unsafe long ValidityTimestamp {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ServerManagedPolicy']/method[@name='getValidityTimestamp' and count(parameter)=0]"
			[Register ("getValidityTimestamp", "()J", "GetGetValidityTimestampHandler")]
			get {
				if (id_getValidityTimestamp == IntPtr.Zero)
					id_getValidityTimestamp = JNIEnv.GetMethodID (class_ref, "getValidityTimestamp", "()J");
				if (GetType () == ThresholdType)
					return JNIEnv.CallLongMethod (Handle, id_getValidityTimestamp);
				else
					return JNIEnv.CallNonvirtualLongMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getValidityTimestamp", "()J"));
			}
		}

		/// <summary>
		/// Delegate for Java calls to allowAccess; its signature returns bool to match the Java Z
		/// return type.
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
			global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Calls the virtual AllowAccess, so a managed override decides the result that Java
			// receives.
			return __this.AllowAccess ();
		}
#pragma warning restore 0169

		static IntPtr id_allowAccess;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ServerManagedPolicy']/method[@name='allowAccess' and count(parameter)=0]"
		[Register ("allowAccess", "()Z", "GetAllowAccessHandler")]
		public virtual unsafe bool AllowAccess ()
		{
			if (id_allowAccess == IntPtr.Zero)
				id_allowAccess = JNIEnv.GetMethodID (class_ref, "allowAccess", "()Z");
			// The virtual and nonvirtual branches follow the same rule as MaxRetries, with boolean
			// call variants.
			if (GetType () == ThresholdType)
				return JNIEnv.CallBooleanMethod (Handle, id_allowAccess);
			else
				return JNIEnv.CallNonvirtualBooleanMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "allowAccess", "()Z"));
		}

		/// <summary>
		/// Delegate for Java calls to processServerResponse; it takes the int and the object
		/// reference and returns nothing.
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
			global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ServerManagedPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// native_p1 is wrapped without taking ownership, so the JNI reference stays with the
			// Java caller.
			global::Com.Google.Android.Vending.Licensing.ResponseData p1 = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ResponseData> (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.ProcessServerResponse (p0, p1);
		}
#pragma warning restore 0169

		static IntPtr id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='ServerManagedPolicy']/method[@name='processServerResponse' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='com.google.android.vending.licensing.ResponseData']]"
		[Register ("processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V", "GetProcessServerResponse_ILcom_google_android_vending_licensing_ResponseData_Handler")]
		public virtual unsafe void ProcessServerResponse (int p0, global::Com.Google.Android.Vending.Licensing.ResponseData p1)
		{
			if (id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ == IntPtr.Zero)
				id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ = JNIEnv.GetMethodID (class_ref, "processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V");
			// p0 and p1 go into a two-slot stack buffer in signature order: the int first, then
			// the ResponseData reference.
			JValue* __args = stackalloc JValue [2];
			__args [0] = new JValue (p0);
			__args [1] = new JValue (p1);
			// Dispatch uses the same exact-type test as the other members, here with void call
			// variants.
			if (GetType () == ThresholdType)
				JNIEnv.CallVoidMethod (Handle, id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_, __args);
			else
				JNIEnv.CallNonvirtualVoidMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V"), __args);
		}

	}
}
