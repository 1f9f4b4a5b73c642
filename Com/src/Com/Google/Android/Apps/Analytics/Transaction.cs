/*
 * Wraps the Java analytics Transaction class and its nested Builder so that managed code can set
 * up a transaction through chained Builder calls and then call Build. The constructor and each
 * setter look up and cache a static JNI method ID, pack their arguments into a stack-allocated
 * JValue array that matches the Java signature, call Java and wrap the returned object as a
 * managed peer. The static n_ callbacks, reached through the handler methods named in each
 * Register attribute, route Java calls to managed overrides. Only string arguments need local
 * references, which are deleted in finally blocks. Double arguments pass straight through.
 */
using System;
using System.Text;
using Android.Runtime;

namespace Com.Google.Android.Apps.Analytics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Transaction']"
	[global::Android.Runtime.Register ("com/google/android/apps/analytics/Transaction", DoNotGenerateAcw=true)]
	public class Transaction : Java.Lang.Object {

		/// <summary>
		/// Wraps an existing Java Transaction reference, and transfer decides whether the base
		/// class takes ownership of it.
		/// </summary>
		protected Transaction (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Transaction.Builder']"
		[global::Android.Runtime.Register ("com/google/android/apps/analytics/Transaction$Builder", DoNotGenerateAcw=true)]
		public class Builder : Java.Lang.Object {

			/// <summary>
			/// Holds the cached Java class reference that class_ref fills through FindClass on
			/// first access and returns afterwards.
			/// </summary>
			internal static IntPtr java_class_handle;
			[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
			internal static IntPtr class_ref {
				get {
					return JNIEnv.FindClass ("com/google/android/apps/analytics/Transaction$Builder", ref java_class_handle);
				}
			}

			/// <summary>
			/// Paired with ThresholdType, this identifies the Java class whose implementation a
			/// managed subclass calls non-virtually.
			/// </summary>
			protected override IntPtr ThresholdClass {
				get { return class_ref; }
			}

			protected override global::System.Type ThresholdType {
				get { return typeof (Builder); }
			}

			protected Builder (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
			{
			}

			/// <summary>
			/// Cached ID of the two-argument Java constructor. It is filled only when a plain
			/// Builder is constructed.
			/// </summary>
			static IntPtr id_ctor_Ljava_lang_String_D;
			// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Transaction.Builder']/constructor[@name='Transaction.Builder' and count(parameter)=2 and parameter[1][@type='java.lang.String'] and parameter[2][@type='double']]"
			[Register (".ctor", "(Ljava/lang/String;D)V", "")]
			public unsafe Builder (string p0, double p1) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
			{
				// If Java has already bound an instance to this peer, the method returns without
				// creating another.
				if (Handle != IntPtr.Zero)
					return;

				// Only the string needs a JNI local reference. The finally block deletes it
				// whether construction succeeds or fails.
				IntPtr native_p0 = JNIEnv.NewString (p0);
				try {
					// The slots must follow (Ljava/lang/String;D)V. For example, new Builder("t1",
					// 19.5) puts the string reference for "t1" in slot 0 and 19.5 in slot 1.
					JValue* __args = stackalloc JValue [2];
					__args [0] = new JValue (native_p0);
					__args [1] = new JValue (p1);
					// A managed subclass is created through its own runtime type, so the Java
					// object is the class registered for that subclass and its overrides can be
					// called from Java.
					if (GetType () != typeof (Builder)) {
						SetHandle (
								JNIEnv.StartCreateInstance (GetType (), "(Ljava/lang/String;D)V", __args),
								JniHandleOwnership.TransferLocalRef);
						JNIEnv.FinishCreateInstance (Handle, "(Ljava/lang/String;D)V", __args);
						return;
					}

					// For a plain Builder, the constructor ID is looked up once. This peer then
					// owns the new object's local reference.
					if (id_ctor_Ljava_lang_String_D == IntPtr.Zero)
						id_ctor_Ljava_lang_String_D = JNIEnv.GetMethodID (class_ref, "<init>", "(Ljava/lang/String;D)V");
					SetHandle (
							JNIEnv.StartCreateInstance (class_ref, id_ctor_Ljava_lang_String_D, __args),
							JniHandleOwnership.TransferLocalRef);
					JNIEnv.FinishCreateInstance (Handle, class_ref, id_ctor_Ljava_lang_String_D, __args);
				} finally {
					JNIEnv.DeleteLocalRef (native_p0);
				}
			}
			static Delegate cb_build;
			
#pragma warning disable 0169
			/// <summary>
			/// Creates on first use, and then caches, the delegate that the Register attribute on
			/// Build names. Java uses it to reach n_Build.
			/// </summary>
			static Delegate GetBuildHandler ()
			{
				if (cb_build == null)
					cb_build = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_Build);
				return cb_build;
			}

			/// <summary>
			/// Runs when Java calls build on a managed peer. It looks up the existing peer without
			/// owning native__this, calls the possibly overridden Build and returns a fresh local
			/// reference for Java.
			/// </summary>
			static IntPtr n_Build (IntPtr jnienv, IntPtr native__this)
			{
				Com.Google.Android.Apps.Analytics.Transaction.Builder __this = global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				return JNIEnv.ToLocalJniHandle (__this.Build ());
			}
#pragma warning restore 0169

			static IntPtr id_build;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Transaction.Builder']/method[@name='build' and count(parameter)=0]"
			[Register ("build", "()Lcom/google/android/apps/analytics/Transaction;", "GetBuildHandler")]
			public virtual unsafe global::Com.Google.Android.Apps.Analytics.Transaction Build ()
			{
				// The build ID is cached for the virtual path.
				if (id_build == IntPtr.Zero)
					id_build = JNIEnv.GetMethodID (class_ref, "build", "()Lcom/google/android/apps/analytics/Transaction;");
				try {
					// A subclass calls this class's Java build non-virtually, so a managed
					// override that calls base.Build does not loop back into itself through Java.
					// A plain Builder calls it virtually. The wrapped Transaction owns the
					// returned local reference.
					if (GetType () == ThresholdType)
						return global::Java.Lang.Object.GetObject<global::Com.Google.Android.Apps.Analytics.Transaction>(JNIEnv.CallObjectMethod (Handle, id_build), JniHandleOwnership.TransferLocalRef);
					else
						return global::Java.Lang.Object.GetObject<global::Com.Google.Android.Apps.Analytics.Transaction>(JNIEnv.CallNonvirtualObjectMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "build", "()Lcom/google/android/apps/analytics/Transaction;")), JniHandleOwnership.TransferLocalRef);
				} finally {
				}
			}

			static Delegate cb_setShippingCost_D;
			
#pragma warning disable 0169
			/// <summary>
			/// The delegate type takes a raw double as its third parameter, matching the D in the
			/// Java signature, so no reference conversion is needed.
			/// </summary>
			static Delegate GetSetShippingCost_DHandler ()
			{
				if (cb_setShippingCost_D == null)
					cb_setShippingCost_D = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, double, IntPtr>) n_SetShippingCost_D);
				return cb_setShippingCost_D;
			}

			/// <summary>
			/// Passes the double straight to the possibly overridden SetShippingCost and returns a
			/// local reference to the resulting Builder.
			/// </summary>
			static IntPtr n_SetShippingCost_D (IntPtr jnienv, IntPtr native__this, double p0)
			{
				Com.Google.Android.Apps.Analytics.Transaction.Builder __this = global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				return JNIEnv.ToLocalJniHandle (__this.SetShippingCost (p0));
			}
#pragma warning restore 0169

			/// <summary>
			/// Cached ID of the Java setShippingCost method.
			/// </summary>
			static IntPtr id_setShippingCost_D;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Transaction.Builder']/method[@name='setShippingCost' and count(parameter)=1 and parameter[1][@type='double']]"
			[Register ("setShippingCost", "(D)Lcom/google/android/apps/analytics/Transaction$Builder;", "GetSetShippingCost_DHandler")]
			public virtual unsafe global::Com.Google.Android.Apps.Analytics.Transaction.Builder SetShippingCost (double p0)
			{
				// The ID is looked up once. The single double fills the only argument slot, so no
				// local reference has to be freed afterwards.
				if (id_setShippingCost_D == IntPtr.Zero)
					id_setShippingCost_D = JNIEnv.GetMethodID (class_ref, "setShippingCost", "(D)Lcom/google/android/apps/analytics/Transaction$Builder;");
				try {
					JValue* __args = stackalloc JValue [1];
					__args [0] = new JValue (p0);
					// Returns the Builder that Java returns, so calls can be chained. A subclass
					// takes the non-virtual path, which looks up the method ID on every call.
					if (GetType () == ThresholdType)
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (JNIEnv.CallObjectMethod (Handle, id_setShippingCost_D, __args), JniHandleOwnership.TransferLocalRef);
					else
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (JNIEnv.CallNonvirtualObjectMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "setShippingCost", "(D)Lcom/google/android/apps/analytics/Transaction$Builder;"), __args), JniHandleOwnership.TransferLocalRef);
				} finally {
				}
			}

			static Delegate cb_setStoreName_Ljava_lang_String_;
			
#pragma warning disable 0169
			static Delegate GetSetStoreName_Ljava_lang_String_Handler ()
			{
				if (cb_setStoreName_Ljava_lang_String_ == null)
					cb_setStoreName_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, IntPtr>) n_SetStoreName_Ljava_lang_String_);
				return cb_setStoreName_Ljava_lang_String_;
			}

			/// <summary>
			/// Converts the Java string argument without taking its reference and forwards to the
			/// possibly overridden SetStoreName.
			/// </summary>
			static IntPtr n_SetStoreName_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				Com.Google.Android.Apps.Analytics.Transaction.Builder __this = global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				string p0 = JNIEnv.GetString (native_p0, JniHandleOwnership.DoNotTransfer);
				return JNIEnv.ToLocalJniHandle (__this.SetStoreName (p0));
			}
#pragma warning restore 0169

			static IntPtr id_setStoreName_Ljava_lang_String_;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Transaction.Builder']/method[@name='setStoreName' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
			[Register ("setStoreName", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Transaction$Builder;", "GetSetStoreName_Ljava_lang_String_Handler")]
			public virtual unsafe global::Com.Google.Android.Apps.Analytics.Transaction.Builder SetStoreName (string p0)
			{
				// The method ID is cached on first use. The store name is turned into a local
				// reference before the call.
				if (id_setStoreName_Ljava_lang_String_ == IntPtr.Zero)
					id_setStoreName_Ljava_lang_String_ = JNIEnv.GetMethodID (class_ref, "setStoreName", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Transaction$Builder;");
				IntPtr native_p0 = JNIEnv.NewString (p0);
				try {
					JValue* __args = stackalloc JValue [1];
					__args [0] = new JValue (native_p0);
					if (GetType () == ThresholdType)
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (JNIEnv.CallObjectMethod (Handle, id_setStoreName_Ljava_lang_String_, __args), JniHandleOwnership.TransferLocalRef);
					else
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (JNIEnv.CallNonvirtualObjectMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "setStoreName", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Transaction$Builder;"), __args), JniHandleOwnership.TransferLocalRef);
				} finally {
					// Frees the store name's local reference whether the Java call returned or
					// threw.
					JNIEnv.DeleteLocalRef (native_p0);
				}
			}

			static Delegate cb_setTotalTax_D;
			
#pragma warning disable 0169
			static Delegate GetSetTotalTax_DHandler ()
			{
				if (cb_setTotalTax_D == null)
					cb_setTotalTax_D = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, double, IntPtr>) n_SetTotalTax_D);
				return cb_setTotalTax_D;
			}

			/// <summary>
			/// Forwards the raw double to the possibly overridden SetTotalTax and returns a local
			/// reference to the Builder it produces.
			/// </summary>
			static IntPtr n_SetTotalTax_D (IntPtr jnienv, IntPtr native__this, double p0)
			{
				Com.Google.Android.Apps.Analytics.Transaction.Builder __this = global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				return JNIEnv.ToLocalJniHandle (__this.SetTotalTax (p0));
			}
#pragma warning restore 0169

			static IntPtr id_setTotalTax_D;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Transaction.Builder']/method[@name='setTotalTax' and count(parameter)=1 and parameter[1][@type='double']]"
			[Register ("setTotalTax", "(D)Lcom/google/android/apps/analytics/Transaction$Builder;", "GetSetTotalTax_DHandler")]
			public virtual unsafe global::Com.Google.Android.Apps.Analytics.Transaction.Builder SetTotalTax (double p0)
			{
				// Follows the same path as SetShippingCost: a cached ID, one double slot and
				// nothing to release.
				if (id_setTotalTax_D == IntPtr.Zero)
					id_setTotalTax_D = JNIEnv.GetMethodID (class_ref, "setTotalTax", "(D)Lcom/google/android/apps/analytics/Transaction$Builder;");
				try {
					JValue* __args = stackalloc JValue [1];
					__args [0] = new JValue (p0);
					// A plain Builder dispatches virtually. A subclass reaches this class's Java
					// setTotalTax non-virtually.
					if (GetType () == ThresholdType)
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (JNIEnv.CallObjectMethod (Handle, id_setTotalTax_D, __args), JniHandleOwnership.TransferLocalRef);
					else
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Transaction.Builder> (JNIEnv.CallNonvirtualObjectMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "setTotalTax", "(D)Lcom/google/android/apps/analytics/Transaction$Builder;"), __args), JniHandleOwnership.TransferLocalRef);
				} finally {
				}
			}

		}
	}
}
