/*
 * Exposes a Java licensing policy class to managed code as a peer object that implements IPolicy,
 * forwarding every property read and method call across JNI to the Java instance held in Handle.
 * Each Java member has three parts that work together: a cached method ID for outbound calls, a
 * delegate built on first request by a Get…Handler method, and a static n_ method that Java
 * invokes when a managed subclass overrides the member. Outbound calls choose virtual or
 * nonvirtual JNI dispatch by comparing the runtime type with ThresholdType, so a subclass override
 * that calls base reaches the Java implementation instead of looping. The class handle and all
 * method IDs are static, filled on first use and shared by every instance.
 */
using System;
using Android.Runtime;

namespace Com.Google.Android.Vending.Licensing {
	/// <summary>
	/// DoNotGenerateAcw=true tells the runtime that the Java class named here already exists, so no
	/// Java callable wrapper is produced for this exact type; managed subclasses still get their
	/// own wrappers, and those route Java-side calls back through the n_ methods below.
	/// </summary>
	[global::Android.Runtime.RegisterAttribute ("com/google/android/vending/licensing/APKExpansionPolicy", DoNotGenerateAcw=true)]
	public class APKExpansionPolicy : global::Java.Lang.Object, global::Com.Google.Android.Vending.Licensing.IPolicy {


		/// <summary>
		/// Copies constant fields registered under the Java names LICENSED, NOT_LICENSED and RETRY
		/// as compile-time ints, so managed code can compare against them without a JNI field
		/// lookup; the values must stay identical to the Java definitions for such comparisons to
		/// hold.
		/// </summary>
		public static class InterfaceConsts {
			[global::Android.Runtime.RegisterAttribute ("LICENSED")]
			public const int Licensed = 256;

			[global::Android.Runtime.RegisterAttribute ("NOT_LICENSED")]
			public const int NotLicensed = 561;

			[global::Android.Runtime.RegisterAttribute ("RETRY")]
			public const int Retry = 291;
		}

		/// <summary>
		/// Copied as constants from the Java fields registered under these names, so reading them
		/// costs no JNI call; 0 and 1 here must match the Java values.
		/// </summary>
		[global::Android.Runtime.RegisterAttribute ("MAIN_FILE_URL_INDEX")]
		public const int MainFileUrlIndex = 0;

		[global::Android.Runtime.RegisterAttribute ("PATCH_FILE_URL_INDEX")]
		public const int PatchFileUrlIndex = 1;

		/// <summary>
		/// Cached JNI class reference; stays IntPtr.Zero until class_ref first runs, after which
		/// FindClass fills it through the ref parameter and later reads reuse it.
		/// </summary>
		internal static IntPtr java_class_handle;
		/// <summary>
		/// Resolves the Java class by its slash-separated name; passing java_class_handle by ref
		/// lets FindClass do the lookup once and return the stored handle afterward, and that
		/// handle is used for every method-ID lookup and for direct instance creation.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return JNIEnv.FindClass ("com/google/android/vending/licensing/APKExpansionPolicy", ref java_class_handle);
			}
		}

		/// <summary>
		/// Together with ThresholdType, marks where this peer's own Java class sits: members
		/// compare GetType() with ThresholdType and, for subclasses, invoke the Java method
		/// nonvirtually on this class.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		/// <summary>
		/// Returns exactly APKExpansionPolicy, never the runtime type, so each GetType() ==
		/// ThresholdType test is true only for direct instances and false for any managed subclass.
		/// </summary>
		protected override global::System.Type ThresholdType {
			get { return typeof (APKExpansionPolicy); }
		}

		/// <summary>
		/// Wraps an existing Java object instead of creating one; transfer says whether this peer
		/// takes over the given JNI reference, and the runtime uses this path when surfacing a
		/// Java-created instance to managed code.
		/// </summary>
		protected APKExpansionPolicy (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/constructor[@name='APKExpansionPolicy' and count(parameter)=2 and parameter[1][@type='android.content.Context'] and parameter[2][@type='com.google.android.vending.licensing.Obfuscator']]"
		[global::Android.Runtime.Register (".ctor", "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V", "")]
		public unsafe APKExpansionPolicy (global::Android.Content.Context p0, global::Com.Google.Android.Vending.Licensing.IObfuscator p1)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// The base call above received IntPtr.Zero, so a nonzero Handle here means a Java peer
			// is already attached (for example when construction began on the Java side), and
			// creating a second Java object must be skipped.
			if (Handle != IntPtr.Zero)
				return;

			// Argument buffer for the Java constructor, on the stack so nothing needs freeing; the
			// two entries follow the signature order, and each JValue carries its argument's JNI
			// handle.
			JValue* __args = stackalloc JValue [2];
			__args [0] = new JValue ((global::Android.Runtime.IJavaObject) p0);
			__args [1] = new JValue ((global::Android.Runtime.IJavaObject) p1);

			// A managed subclass needs an instance of its own Java callable wrapper rather than a
			// plain Java APKExpansionPolicy, so creation goes by GetType() and the signature
			// string, letting the runtime find the wrapper class and its matching constructor.
			if (GetType () != typeof (APKExpansionPolicy)) {
				// TransferLocalRef hands the local reference from StartCreateInstance to this
				// peer, which keeps its own reference and releases the local one, so the object
				// outlives the current JNI frame.
				SetHandle (
						global::Android.Runtime.JNIEnv.StartCreateInstance (GetType (), "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V", __args),
						JniHandleOwnership.TransferLocalRef);
				// Creation is split in two: StartCreateInstance allocates the object and
				// FinishCreateInstance runs its constructor with __args only after SetHandle, so
				// the handle is already mapped to this peer if the Java constructor calls into
				// managed overrides.
				global::Android.Runtime.JNIEnv.FinishCreateInstance (Handle, "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V", __args);
				// Returning here keeps the direct-instance path below from creating a second Java
				// object.
				return;
			}

			// Direct instances use the constructor ID, looked up once against class_ref under the
			// name <init> and reused on every later construction.
			if (id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_ == IntPtr.Zero)
				id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_ = JNIEnv.GetMethodID (class_ref, "<init>", "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V");
			SetHandle (
					global::Android.Runtime.JNIEnv.StartCreateInstance (class_ref, id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_, __args),
					JniHandleOwnership.TransferLocalRef);
			JNIEnv.FinishCreateInstance (Handle, class_ref, id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_, __args);
		}

		/// <summary>
		/// Cache of the constructor ID shared by all instances; zero means it has not been looked
		/// up yet.
		/// </summary>
		static IntPtr id_ctor_Landroid_content_Context_Lcom_google_android_vending_licensing_Obfuscator_;
		
#pragma warning disable 0169
		/// <summary>
		/// Holds the marshalling delegate for getExpansionURLCount once built; stays null until
		/// GetGetExpansionURLCountHandler first runs.
		/// </summary>
		static Delegate cb_getExpansionURLCount;
#pragma warning restore 0169

		/// <summary>
		/// Named by the third argument of the Register attribute on ExpansionURLCount, so the
		/// runtime calls it when binding the Java native method of a subclass wrapper; storing the
		/// delegate in a static field builds it once and keeps it reachable while native code can
		/// still call it.
		/// </summary>
		static Delegate GetGetExpansionURLCountHandler ()
		{
			// JNINativeWrapper.CreateDelegate wraps n_GetExpansionURLCount so exceptions thrown in
			// managed code are handled at the JNI boundary instead of unwinding through native
			// frames.
			if (cb_getExpansionURLCount == null)
				cb_getExpansionURLCount = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, int>) n_GetExpansionURLCount);
			return cb_getExpansionURLCount;
		}

		/// <summary>
		/// Entry point from Java: jnienv and native__this come from JNI, and the returned int
		/// becomes the Java int result.
		/// </summary>
		static int n_GetExpansionURLCount (IntPtr jnienv, IntPtr native__this)
		{
			// Looks up the managed peer for the Java object; DoNotTransfer leaves ownership of
			// native__this with the caller, since JNI owns that reference for the duration of the
			// call.
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Reads the virtual property, so a subclass override runs; if that override reads
			// base, it takes the nonvirtual branch below and reaches the Java implementation.
			return __this.ExpansionURLCount;
		}

		static IntPtr id_getExpansionURLCount;
		public virtual unsafe int ExpansionURLCount {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='getExpansionURLCount' and count(parameter)=0]"
			[global::Android.Runtime.Register ("getExpansionURLCount", "()I", "GetGetExpansionURLCountHandler")]
			get {
				if (id_getExpansionURLCount == IntPtr.Zero)
					id_getExpansionURLCount = JNIEnv.GetMethodID (class_ref, "getExpansionURLCount", "()I");
				// Direct instance: call virtually with the cached ID. Subclass: call nonvirtually
				// on ThresholdClass so this class's Java method runs rather than the wrapper's
				// override, which would come back into the managed override and recurse; this
				// branch looks the ID up again on every call instead of using the cache.
				if (GetType () == ThresholdType)
					return JNIEnv.CallIntMethod  (Handle, id_getExpansionURLCount);
				else
					return JNIEnv.CallNonvirtualIntMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getExpansionURLCount", "()I"));
			}
		}

#pragma warning disable 0169
		static Delegate cb_getMaxRetries;
#pragma warning restore 0169

		static Delegate GetGetMaxRetriesHandler ()
		{
			if (cb_getMaxRetries == null)
				cb_getMaxRetries = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetMaxRetries);
			return cb_getMaxRetries;
		}

		/// <summary>
		/// Called from Java on a subclass wrapper; returns the managed MaxRetries so the value an
		/// override produces is what Java sees.
		/// </summary>
		static long n_GetMaxRetries (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.MaxRetries;
		}

		static IntPtr id_getMaxRetries;
		/// <summary>
		/// Reads getMaxRetries, whose ()J descriptor means a Java long, mapped directly to a C#
		/// long; dispatch follows the same type test as the other members.
		/// </summary>
		public virtual unsafe long MaxRetries {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='getMaxRetries' and count(parameter)=0]"
			[global::Android.Runtime.Register ("getMaxRetries", "()J", "GetGetMaxRetriesHandler")]
			get {
				if (id_getMaxRetries == IntPtr.Zero)
					id_getMaxRetries = JNIEnv.GetMethodID (class_ref, "getMaxRetries", "()J");
				if (GetType () == ThresholdType)
					return JNIEnv.CallLongMethod  (Handle, id_getMaxRetries);
				else
					return JNIEnv.CallNonvirtualLongMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getMaxRetries", "()J"));
			}
		}

#pragma warning disable 0169
		static Delegate cb_getRetryCount;
#pragma warning restore 0169

		static Delegate GetGetRetryCountHandler ()
		{
			if (cb_getRetryCount == null)
				cb_getRetryCount = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetRetryCount);
			return cb_getRetryCount;
		}

		static long n_GetRetryCount (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.RetryCount;
		}

		static IntPtr id_getRetryCount;
		/// <summary>
		/// Forwards to getRetryCount; with no arguments, no JValue buffer is built and only the
		/// method ID and dispatch choice matter.
		/// </summary>
		public virtual unsafe long RetryCount {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='getRetryCount' and count(parameter)=0]"
			[global::Android.Runtime.Register ("getRetryCount", "()J", "GetGetRetryCountHandler")]
			get {
				if (id_getRetryCount == IntPtr.Zero)
					id_getRetryCount = JNIEnv.GetMethodID (class_ref, "getRetryCount", "()J");
				if (GetType () == ThresholdType)
					return JNIEnv.CallLongMethod  (Handle, id_getRetryCount);
				else
					return JNIEnv.CallNonvirtualLongMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getRetryCount", "()J"));
			}
		}

#pragma warning disable 0169
		static Delegate cb_getRetryUntil;
#pragma warning restore 0169

		static Delegate GetGetRetryUntilHandler ()
		{
			if (cb_getRetryUntil == null)
				cb_getRetryUntil = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetRetryUntil);
			return cb_getRetryUntil;
		}

		static long n_GetRetryUntil (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.RetryUntil;
		}

		static IntPtr id_getRetryUntil;
		/// <summary>
		/// Forwards to getRetryUntil and returns the Java long unchanged; what the number means is
		/// decided on the Java side.
		/// </summary>
		public virtual unsafe long RetryUntil {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='getRetryUntil' and count(parameter)=0]"
			[global::Android.Runtime.Register ("getRetryUntil", "()J", "GetGetRetryUntilHandler")]
			get {
				if (id_getRetryUntil == IntPtr.Zero)
					id_getRetryUntil = JNIEnv.GetMethodID (class_ref, "getRetryUntil", "()J");
				if (GetType () == ThresholdType)
					return JNIEnv.CallLongMethod  (Handle, id_getRetryUntil);
				else
					return JNIEnv.CallNonvirtualLongMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getRetryUntil", "()J"));
			}
		}

#pragma warning disable 0169
		static Delegate cb_getValidityTimestamp;
#pragma warning restore 0169

		static Delegate GetGetValidityTimestampHandler ()
		{
			if (cb_getValidityTimestamp == null)
				cb_getValidityTimestamp = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetValidityTimestamp);
			return cb_getValidityTimestamp;
		}

		static long n_GetValidityTimestamp (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.ValidityTimestamp;
		}

		static IntPtr id_getValidityTimestamp;
		/// <summary>
		/// Same pattern for getValidityTimestamp: cached ID, type test, and the Java long passed
		/// through without conversion.
		/// </summary>
		public virtual unsafe long ValidityTimestamp {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='getValidityTimestamp' and count(parameter)=0]"
			[global::Android.Runtime.Register ("getValidityTimestamp", "()J", "GetGetValidityTimestampHandler")]
			get {
				if (id_getValidityTimestamp == IntPtr.Zero)
					id_getValidityTimestamp = JNIEnv.GetMethodID (class_ref, "getValidityTimestamp", "()J");
				if (GetType () == ThresholdType)
					return JNIEnv.CallLongMethod  (Handle, id_getValidityTimestamp);
				else
					return JNIEnv.CallNonvirtualLongMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getValidityTimestamp", "()J"));
			}
		}

#pragma warning disable 0169
		static Delegate cb_allowAccess;
#pragma warning restore 0169

		static Delegate GetAllowAccessHandler ()
		{
			if (cb_allowAccess == null)
				cb_allowAccess = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_AllowAccess);
			return cb_allowAccess;
		}

		static bool n_AllowAccess (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Java expects a jboolean; the bool from the possibly overridden AllowAccess goes back
			// through the delegate built in GetAllowAccessHandler.
			return __this.AllowAccess ();
		}

		static IntPtr id_allowAccess;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='allowAccess' and count(parameter)=0]"
		[global::Android.Runtime.Register ("allowAccess", "()Z", "GetAllowAccessHandler")]
		public virtual unsafe bool AllowAccess ()
		{
			if (id_allowAccess == IntPtr.Zero)
				id_allowAccess = JNIEnv.GetMethodID (class_ref, "allowAccess", "()Z");
			// The descriptor ()Z marks a Java boolean result, read with CallBooleanMethod or its
			// nonvirtual form.
			if (GetType () == ThresholdType)
				return JNIEnv.CallBooleanMethod  (Handle, id_allowAccess);
			else
				return JNIEnv.CallNonvirtualBooleanMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "allowAccess", "()Z"));
		}

#pragma warning disable 0169
		static Delegate cb_getExpansionFileName_I;
#pragma warning restore 0169

		static Delegate GetGetExpansionFileName_IHandler ()
		{
			if (cb_getExpansionFileName_I == null)
				cb_getExpansionFileName_I = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, int, IntPtr>) n_GetExpansionFileName_I);
			return cb_getExpansionFileName_I;
		}

		static IntPtr n_GetExpansionFileName_I (IntPtr jnienv, IntPtr native__this, int p0)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Builds a new Java string local reference from the managed result; JNI takes that
			// reference as the native method's return value.
			return JNIEnv.NewString (__this.GetExpansionFileName (p0));
		}

		static IntPtr id_getExpansionFileName_I;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='getExpansionFileName' and count(parameter)=1 and parameter[1][@type='int']]"
		[global::Android.Runtime.Register ("getExpansionFileName", "(I)Ljava/lang/String;", "GetGetExpansionFileName_IHandler")]
		public virtual unsafe string GetExpansionFileName (int p0)
		{
			if (id_getExpansionFileName_I == IntPtr.Zero)
				id_getExpansionFileName_I = JNIEnv.GetMethodID (class_ref, "getExpansionFileName", "(I)Ljava/lang/String;");
			// The index p0 travels as the single Java int argument; the buffer lives only for this
			// call.
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (p0);
			// The Java method returns a string local reference; GetString with TransferLocalRef
			// copies it into a managed string and releases that reference, so repeated calls do
			// not pile up local references.
			if (GetType () == ThresholdType)
				return JNIEnv.GetString (JNIEnv.CallObjectMethod  (Handle, id_getExpansionFileName_I, __args), JniHandleOwnership.TransferLocalRef);
			else
				return JNIEnv.GetString (JNIEnv.CallNonvirtualObjectMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getExpansionFileName", "(I)Ljava/lang/String;"), __args), JniHandleOwnership.TransferLocalRef);
		}

#pragma warning disable 0169
		static Delegate cb_getExpansionFileSize_I;
#pragma warning restore 0169

		static Delegate GetGetExpansionFileSize_IHandler ()
		{
			if (cb_getExpansionFileSize_I == null)
				cb_getExpansionFileSize_I = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, int, long>) n_GetExpansionFileSize_I);
			return cb_getExpansionFileSize_I;
		}

		static long n_GetExpansionFileSize_I (IntPtr jnienv, IntPtr native__this, int p0)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Passes the Java int index straight through; the long result goes back to Java
			// unchanged.
			return __this.GetExpansionFileSize (p0);
		}

		static IntPtr id_getExpansionFileSize_I;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='getExpansionFileSize' and count(parameter)=1 and parameter[1][@type='int']]"
		[global::Android.Runtime.Register ("getExpansionFileSize", "(I)J", "GetGetExpansionFileSize_IHandler")]
		public virtual unsafe long GetExpansionFileSize (int p0)
		{
			if (id_getExpansionFileSize_I == IntPtr.Zero)
				id_getExpansionFileSize_I = JNIEnv.GetMethodID (class_ref, "getExpansionFileSize", "(I)J");
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (p0);
			// Same int argument layout as GetExpansionFileName, but the result is a Java long read
			// with CallLongMethod, so no reference needs releasing.
			if (GetType () == ThresholdType)
				return JNIEnv.CallLongMethod  (Handle, id_getExpansionFileSize_I, __args);
			else
				return JNIEnv.CallNonvirtualLongMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getExpansionFileSize", "(I)J"), __args);
		}

#pragma warning disable 0169
		static Delegate cb_getExpansionURL_I;
#pragma warning restore 0169

		static Delegate GetGetExpansionURL_IHandler ()
		{
			if (cb_getExpansionURL_I == null)
				cb_getExpansionURL_I = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, int, IntPtr>) n_GetExpansionURL_I);
			return cb_getExpansionURL_I;
		}

		static IntPtr n_GetExpansionURL_I (IntPtr jnienv, IntPtr native__this, int p0)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Mirrors the file-name callback: the managed string from GetExpansionURL becomes a
			// new Java string for the caller.
			return JNIEnv.NewString (__this.GetExpansionURL (p0));
		}

		static IntPtr id_getExpansionURL_I;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='getExpansionURL' and count(parameter)=1 and parameter[1][@type='int']]"
		[global::Android.Runtime.Register ("getExpansionURL", "(I)Ljava/lang/String;", "GetGetExpansionURL_IHandler")]
		public virtual unsafe string GetExpansionURL (int p0)
		{
			if (id_getExpansionURL_I == IntPtr.Zero)
				id_getExpansionURL_I = JNIEnv.GetMethodID (class_ref, "getExpansionURL", "(I)Ljava/lang/String;");
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (p0);
			// As in GetExpansionFileName, the returned local reference is consumed by GetString,
			// leaving only the managed copy.
			if (GetType () == ThresholdType)
				return JNIEnv.GetString (JNIEnv.CallObjectMethod  (Handle, id_getExpansionURL_I, __args), JniHandleOwnership.TransferLocalRef);
			else
				return JNIEnv.GetString (JNIEnv.CallNonvirtualObjectMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getExpansionURL", "(I)Ljava/lang/String;"), __args), JniHandleOwnership.TransferLocalRef);
		}

#pragma warning disable 0169
		static Delegate cb_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_;
#pragma warning restore 0169

		static Delegate GetProcessServerResponse_ILcom_google_android_vending_licensing_ResponseData_Handler ()
		{
			if (cb_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ == null)
				cb_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_ProcessServerResponse_ILcom_google_android_vending_licensing_ResponseData_);
			return cb_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_;
		}

		static void n_ProcessServerResponse_ILcom_google_android_vending_licensing_ResponseData_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Wraps native_p1 as a ResponseData peer without taking ownership; GetObject returns
			// an existing peer for that handle or creates a wrapper for it.
			global::Com.Google.Android.Vending.Licensing.ResponseData p1 = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.ResponseData> (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.ProcessServerResponse (p0, p1);
		}

		static IntPtr id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='processServerResponse' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='com.google.android.vending.licensing.ResponseData']]"
		[global::Android.Runtime.Register ("processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V", "GetProcessServerResponse_ILcom_google_android_vending_licensing_ResponseData_Handler")]
		public virtual unsafe void ProcessServerResponse (int p0, global::Com.Google.Android.Vending.Licensing.ResponseData p1)
		{
			if (id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ == IntPtr.Zero)
				id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_ = JNIEnv.GetMethodID (class_ref, "processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V");
			JValue* __args = stackalloc JValue [2];
			__args [0] = new JValue (p0);
			// The Java object behind p1 is passed by its handle, after p0 as a Java int, matching
			// the order in the signature.
			__args [1] = new JValue (p1);
			if (GetType () == ThresholdType)
				JNIEnv.CallVoidMethod  (Handle, id_processServerResponse_ILcom_google_android_vending_licensing_ResponseData_, __args);
			else
				JNIEnv.CallNonvirtualVoidMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V"), __args);
		}

#pragma warning disable 0169
		static Delegate cb_resetPolicy;
#pragma warning restore 0169

		static Delegate GetResetPolicyHandler ()
		{
			if (cb_resetPolicy == null)
				cb_resetPolicy = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr>) n_ResetPolicy);
			return cb_resetPolicy;
		}

		static void n_ResetPolicy (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Void callback: Java receives no value, and ResetPolicy is invoked virtually so a
			// subclass override runs.
			__this.ResetPolicy ();
		}

		static IntPtr id_resetPolicy;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='resetPolicy' and count(parameter)=0]"
		[global::Android.Runtime.Register ("resetPolicy", "()V", "GetResetPolicyHandler")]
		public virtual unsafe void ResetPolicy ()
		{
			// resetPolicy takes no arguments and returns nothing, so only the method ID and the
			// dispatch choice are needed.
			if (id_resetPolicy == IntPtr.Zero)
				id_resetPolicy = JNIEnv.GetMethodID (class_ref, "resetPolicy", "()V");
			if (GetType () == ThresholdType)
				JNIEnv.CallVoidMethod  (Handle, id_resetPolicy);
			else
				JNIEnv.CallNonvirtualVoidMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "resetPolicy", "()V"));
		}

#pragma warning disable 0169
		static Delegate cb_setExpansionFileName_ILjava_lang_String_;
#pragma warning restore 0169

		static Delegate GetSetExpansionFileName_ILjava_lang_String_Handler ()
		{
			if (cb_setExpansionFileName_ILjava_lang_String_ == null)
				cb_setExpansionFileName_ILjava_lang_String_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_SetExpansionFileName_ILjava_lang_String_);
			return cb_setExpansionFileName_ILjava_lang_String_;
		}

		static void n_SetExpansionFileName_ILjava_lang_String_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Converts the incoming Java string to a managed string without freeing native_p1,
			// which JNI still owns for the duration of the call.
			string p1 = JNIEnv.GetString (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.SetExpansionFileName (p0, p1);
		}

		static IntPtr id_setExpansionFileName_ILjava_lang_String_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='setExpansionFileName' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='java.lang.String']]"
		[global::Android.Runtime.Register ("setExpansionFileName", "(ILjava/lang/String;)V", "GetSetExpansionFileName_ILjava_lang_String_Handler")]
		public virtual unsafe void SetExpansionFileName (int p0, string p1)
		{
			if (id_setExpansionFileName_ILjava_lang_String_ == IntPtr.Zero)
				id_setExpansionFileName_ILjava_lang_String_ = JNIEnv.GetMethodID (class_ref, "setExpansionFileName", "(ILjava/lang/String;)V");
			// Creates a Java string local reference from p1 before the call; it must be freed here
			// because no other code holds it.
			IntPtr native_p1 = JNIEnv.NewString (p1);
			// The try ensures the local reference is released even if the Java call throws and the
			// exception surfaces in managed code.
			try {
				JValue* __args = stackalloc JValue [2];
				__args [0] = new JValue (p0);
				__args [1] = new JValue (native_p1);
				if (GetType () == ThresholdType)
					JNIEnv.CallVoidMethod  (Handle, id_setExpansionFileName_ILjava_lang_String_, __args);
				else
					JNIEnv.CallNonvirtualVoidMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "setExpansionFileName", "(ILjava/lang/String;)V"), __args);
			} finally {
				// Releasing the local reference keeps the JNI local reference table from filling
				// when this runs many times within one native frame.
				JNIEnv.DeleteLocalRef (native_p1);
			}
		}

#pragma warning disable 0169
		static Delegate cb_setExpansionFileSize_IJ;
#pragma warning restore 0169

		static Delegate GetSetExpansionFileSize_IJHandler ()
		{
			if (cb_setExpansionFileSize_IJ == null)
				cb_setExpansionFileSize_IJ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, long>) n_SetExpansionFileSize_IJ);
			return cb_setExpansionFileSize_IJ;
		}

		static void n_SetExpansionFileSize_IJ (IntPtr jnienv, IntPtr native__this, int p0, long p1)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Both arguments are primitives (int and long), so they arrive as plain values with no
			// handles to convert or release.
			__this.SetExpansionFileSize (p0, p1);
		}

		static IntPtr id_setExpansionFileSize_IJ;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='setExpansionFileSize' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='long']]"
		[global::Android.Runtime.Register ("setExpansionFileSize", "(IJ)V", "GetSetExpansionFileSize_IJHandler")]
		public virtual unsafe void SetExpansionFileSize (int p0, long p1)
		{
			if (id_setExpansionFileSize_IJ == IntPtr.Zero)
				id_setExpansionFileSize_IJ = JNIEnv.GetMethodID (class_ref, "setExpansionFileSize", "(IJ)V");
			JValue* __args = stackalloc JValue [2];
			__args [0] = new JValue (p0);
			// The Java long argument matching the J in (IJ)V; no try/finally is needed because no
			// references are created.
			__args [1] = new JValue (p1);
			if (GetType () == ThresholdType)
				JNIEnv.CallVoidMethod  (Handle, id_setExpansionFileSize_IJ, __args);
			else
				JNIEnv.CallNonvirtualVoidMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "setExpansionFileSize", "(IJ)V"), __args);
		}

#pragma warning disable 0169
		static Delegate cb_setExpansionURL_ILjava_lang_String_;
#pragma warning restore 0169

		static Delegate GetSetExpansionURL_ILjava_lang_String_Handler ()
		{
			if (cb_setExpansionURL_ILjava_lang_String_ == null)
				cb_setExpansionURL_ILjava_lang_String_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_SetExpansionURL_ILjava_lang_String_);
			return cb_setExpansionURL_ILjava_lang_String_;
		}

		static void n_SetExpansionURL_ILjava_lang_String_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
		{
			global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy __this = global::Java.Lang.Object.GetObject<global::Com.Google.Android.Vending.Licensing.APKExpansionPolicy> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// As in the file-name setter callback, the Java string is copied to managed without
			// taking ownership of native_p1.
			string p1 = JNIEnv.GetString (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.SetExpansionURL (p0, p1);
		}

		static IntPtr id_setExpansionURL_ILjava_lang_String_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/class[@name='APKExpansionPolicy']/method[@name='setExpansionURL' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='java.lang.String']]"
		[global::Android.Runtime.Register ("setExpansionURL", "(ILjava/lang/String;)V", "GetSetExpansionURL_ILjava_lang_String_Handler")]
		public virtual unsafe void SetExpansionURL (int p0, string p1)
		{
			if (id_setExpansionURL_ILjava_lang_String_ == IntPtr.Zero)
				id_setExpansionURL_ILjava_lang_String_ = JNIEnv.GetMethodID (class_ref, "setExpansionURL", "(ILjava/lang/String;)V");
			// Same string handling as SetExpansionFileName: a local reference for p1 is created
			// here and released in the finally below.
			IntPtr native_p1 = JNIEnv.NewString (p1);
			try {
				JValue* __args = stackalloc JValue [2];
				__args [0] = new JValue (p0);
				__args [1] = new JValue (native_p1);
				if (GetType () == ThresholdType)
					JNIEnv.CallVoidMethod  (Handle, id_setExpansionURL_ILjava_lang_String_, __args);
				else
					JNIEnv.CallNonvirtualVoidMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "setExpansionURL", "(ILjava/lang/String;)V"), __args);
			} finally {
				// Runs on both the success and the exception path, so each call leaves no local
				// reference behind.
				JNIEnv.DeleteLocalRef (native_p1);
			}
		}

	}
}
