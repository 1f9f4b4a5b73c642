/*
 * Wraps the Java analytics Item class and its nested Builder so that managed code can assemble an
 * item by chaining setter calls on a Builder and then calling Build. Each Builder method looks up
 * and caches a JNI method ID in a static field, turns string arguments into Java local references,
 * calls the Java method and wraps the Java object it returns as a managed peer. The static n_
 * callbacks, reached through the Get…Handler methods named in each Register attribute, let Java
 * call a managed override of a Builder method. The class handle and all method IDs are static and
 * shared by every instance.
 */
using System;
using System.Text;
using Android.Runtime;

namespace Com.Google.Android.Apps.Analytics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Item']"
	[global::Android.Runtime.Register ("com/google/android/apps/analytics/Item", DoNotGenerateAcw=true)]
	public class Item : Java.Lang.Object {

		/// <summary>
		/// Wraps an existing Java Item reference, and transfer tells the base class whether it now
		/// owns that reference.
		/// </summary>
		protected Item (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Item.Builder']"
		[global::Android.Runtime.Register ("com/google/android/apps/analytics/Item$Builder", DoNotGenerateAcw=true)]
		public class Builder : Java.Lang.Object {

			/// <summary>
			/// Holds the Java class reference. FindClass fills it on the first read of class_ref
			/// and reuses it afterwards through the ref parameter.
			/// </summary>
			internal static IntPtr java_class_handle;
			[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
			internal static IntPtr class_ref {
				get {
					return JNIEnv.FindClass ("com/google/android/apps/analytics/Item$Builder", ref java_class_handle);
				}
			}

			/// <summary>
			/// ThresholdClass and ThresholdType let each method tell a managed subclass apart from
			/// a plain Builder, so that a call on a subclass can go to this class's Java
			/// implementation.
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
			/// Cached JNI ID of the four-argument Java constructor. It stays zero until the first
			/// plain Builder is constructed and is never used for subclasses.
			/// </summary>
			static IntPtr id_ctor_Ljava_lang_String_Ljava_lang_String_DJ;
			// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Item.Builder']/constructor[@name='Item.Builder' and count(parameter)=4 and parameter[1][@type='java.lang.String'] and parameter[2][@type='java.lang.String'] and parameter[3][@type='double'] and parameter[4][@type='long']]"
			[Register (".ctor", "(Ljava/lang/String;Ljava/lang/String;DJ)V", "")]
			public unsafe Builder (string p0, string p1, double p2, long p3) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
			{
				// A non-zero Handle means a Java instance is already bound to this peer, so no
				// second one is created.
				if (Handle != IntPtr.Zero)
					return;

				// Both strings become JNI local references, and the finally block deletes them
				// whether construction succeeds or throws.
				IntPtr native_p0 = JNIEnv.NewString (p0);
				IntPtr native_p1 = JNIEnv.NewString (p1);
				try {
					// The slots follow the signature (Ljava/lang/String;Ljava/lang/String;DJ)V:
					// slots 0 and 1 hold the strings, slot 2 the double and slot 3 the long. For
					// example, new Builder("a", "b", 2.5, 3L) fills them as "a", "b", 2.5, 3.
					// Reordering either the slots or the signature breaks the call.
					JValue* __args = stackalloc JValue [4];
					__args [0] = new JValue (native_p0);
					__args [1] = new JValue (native_p1);
					__args [2] = new JValue (p2);
					__args [3] = new JValue (p3);
					// For a managed subclass, StartCreateInstance gets the runtime type, so the
					// Java object created is the class registered for that subclass and Java can
					// call back into its overrides.
					if (GetType () != typeof (Builder)) {
						SetHandle (
								JNIEnv.StartCreateInstance (GetType (), "(Ljava/lang/String;Ljava/lang/String;DJ)V", __args),
								JniHandleOwnership.TransferLocalRef);
						JNIEnv.FinishCreateInstance (Handle, "(Ljava/lang/String;Ljava/lang/String;DJ)V", __args);
						return;
					}

					// For a plain Builder, the constructor is looked up once. The Java object is
					// then created, and this peer takes ownership of the returned local reference.
					if (id_ctor_Ljava_lang_String_Ljava_lang_String_DJ == IntPtr.Zero)
						id_ctor_Ljava_lang_String_Ljava_lang_String_DJ = JNIEnv.GetMethodID (class_ref, "<init>", "(Ljava/lang/String;Ljava/lang/String;DJ)V");
					SetHandle (
							JNIEnv.StartCreateInstance (class_ref, id_ctor_Ljava_lang_String_Ljava_lang_String_DJ, __args),
							JniHandleOwnership.TransferLocalRef);
					JNIEnv.FinishCreateInstance (Handle, class_ref, id_ctor_Ljava_lang_String_Ljava_lang_String_DJ, __args);
				} finally {
					JNIEnv.DeleteLocalRef (native_p0);
					JNIEnv.DeleteLocalRef (native_p1);
				}
			}
			static Delegate cb_build;
			
#pragma warning disable 0169
			/// <summary>
			/// Returns the delegate that the Register attribute on Build names as its connector,
			/// creating it on first use and caching it. Java reaches n_Build through it.
			/// </summary>
			static Delegate GetBuildHandler ()
			{
				if (cb_build == null)
					cb_build = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_Build);
				return cb_build;
			}

			/// <summary>
			/// Runs when Java calls build on a managed peer. It finds the existing peer without
			/// taking ownership of native__this, calls the possibly overridden Build, and returns a
			/// new local reference to the result for Java.
			/// </summary>
			static IntPtr n_Build (IntPtr jnienv, IntPtr native__this)
			{
				Com.Google.Android.Apps.Analytics.Item.Builder __this = global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Item.Builder> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				return JNIEnv.ToLocalJniHandle (__this.Build ());
			}
#pragma warning restore 0169

			static IntPtr id_build;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Item.Builder']/method[@name='build' and count(parameter)=0]"
			[Register ("build", "()Lcom/google/android/apps/analytics/Item;", "GetBuildHandler")]
			public virtual unsafe global::Com.Google.Android.Apps.Analytics.Item Build ()
			{
				// The build method ID is looked up once and cached for the virtual path only.
				if (id_build == IntPtr.Zero)
					id_build = JNIEnv.GetMethodID (class_ref, "build", "()Lcom/google/android/apps/analytics/Item;");
				try {
					// A plain Builder calls build virtually. A subclass calls this class's Java
					// build non-virtually, so a managed override that calls base.Build does not
					// dispatch back into itself through Java. The wrapped Item takes ownership of
					// the returned local reference.
					if (GetType () == ThresholdType)
						return global::Java.Lang.Object.GetObject<global::Com.Google.Android.Apps.Analytics.Item>(JNIEnv.CallObjectMethod (Handle, id_build), JniHandleOwnership.TransferLocalRef);
					else
						return global::Java.Lang.Object.GetObject<global::Com.Google.Android.Apps.Analytics.Item>(JNIEnv.CallNonvirtualObjectMethod  (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "build", "()Lcom/google/android/apps/analytics/Item;")), JniHandleOwnership.TransferLocalRef);
				} finally {
				}
			}

			static Delegate cb_setItemCategory_Ljava_lang_String_;
			
#pragma warning disable 0169
			static Delegate GetSetItemCategory_Ljava_lang_String_Handler ()
			{
				if (cb_setItemCategory_Ljava_lang_String_ == null)
					cb_setItemCategory_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, IntPtr>) n_SetItemCategory_Ljava_lang_String_);
				return cb_setItemCategory_Ljava_lang_String_;
			}

			/// <summary>
			/// Follows the same pattern as n_Build. The Java string argument is read into a managed
			/// string without taking ownership of its reference.
			/// </summary>
			static IntPtr n_SetItemCategory_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				Com.Google.Android.Apps.Analytics.Item.Builder __this = global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Item.Builder> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				string p0 = JNIEnv.GetString (native_p0, JniHandleOwnership.DoNotTransfer);
				return JNIEnv.ToLocalJniHandle (__this.SetItemCategory (p0));
			}
#pragma warning restore 0169

			static IntPtr id_setItemCategory_Ljava_lang_String_;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Item.Builder']/method[@name='setItemCategory' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
			[Register ("setItemCategory", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Item$Builder;", "GetSetItemCategory_Ljava_lang_String_Handler")]
			public virtual unsafe global::Com.Google.Android.Apps.Analytics.Item.Builder SetItemCategory (string p0)
			{
				// Returns the Builder that the Java setter returns, which allows further setter
				// calls to be chained before Build.
				if (id_setItemCategory_Ljava_lang_String_ == IntPtr.Zero)
					id_setItemCategory_Ljava_lang_String_ = JNIEnv.GetMethodID (class_ref, "setItemCategory", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Item$Builder;");
				IntPtr native_p0 = JNIEnv.NewString (p0);
				try {
					JValue* __args = stackalloc JValue [1];
					__args [0] = new JValue (native_p0);
					// Uses the same virtual or non-virtual choice as Build. The non-virtual path
					// looks up the method ID on every call.
					if (GetType () == ThresholdType)
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Item.Builder> (JNIEnv.CallObjectMethod (Handle, id_setItemCategory_Ljava_lang_String_, __args), JniHandleOwnership.TransferLocalRef);
					else
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Item.Builder> (JNIEnv.CallNonvirtualObjectMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "setItemCategory", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Item$Builder;"), __args), JniHandleOwnership.TransferLocalRef);
				} finally {
					// Frees the string's local reference whether the call returned or threw.
					JNIEnv.DeleteLocalRef (native_p0);
				}
			}

			static Delegate cb_setItemName_Ljava_lang_String_;
			
#pragma warning disable 0169
			static Delegate GetSetItemName_Ljava_lang_String_Handler ()
			{
				if (cb_setItemName_Ljava_lang_String_ == null)
					cb_setItemName_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, IntPtr>) n_SetItemName_Ljava_lang_String_);
				return cb_setItemName_Ljava_lang_String_;
			}

			/// <summary>
			/// Runs when Java calls setItemName on a managed peer. It converts the string and
			/// forwards to the possibly overridden SetItemName.
			/// </summary>
			static IntPtr n_SetItemName_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				Com.Google.Android.Apps.Analytics.Item.Builder __this = global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Item.Builder> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				string p0 = JNIEnv.GetString (native_p0, JniHandleOwnership.DoNotTransfer);
				return JNIEnv.ToLocalJniHandle (__this.SetItemName (p0));
			}
#pragma warning restore 0169

			static IntPtr id_setItemName_Ljava_lang_String_;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Item.Builder']/method[@name='setItemName' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
			[Register ("setItemName", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Item$Builder;", "GetSetItemName_Ljava_lang_String_Handler")]
			public virtual unsafe global::Com.Google.Android.Apps.Analytics.Item.Builder SetItemName (string p0)
			{
				// The setItemName method ID is cached on first use, and the string argument is
				// marshalled the same way as in SetItemCategory.
				if (id_setItemName_Ljava_lang_String_ == IntPtr.Zero)
					id_setItemName_Ljava_lang_String_ = JNIEnv.GetMethodID (class_ref, "setItemName", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Item$Builder;");
				IntPtr native_p0 = JNIEnv.NewString (p0);
				try {
					JValue* __args = stackalloc JValue [1];
					__args [0] = new JValue (native_p0);
					if (GetType () == ThresholdType)
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Item.Builder> (JNIEnv.CallObjectMethod (Handle, id_setItemName_Ljava_lang_String_, __args), JniHandleOwnership.TransferLocalRef);
					else
						return global::Java.Lang.Object.GetObject<Com.Google.Android.Apps.Analytics.Item.Builder> (JNIEnv.CallNonvirtualObjectMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "setItemName", "(Ljava/lang/String;)Lcom/google/android/apps/analytics/Item$Builder;"), __args), JniHandleOwnership.TransferLocalRef);
				} finally {
					// Deletes the local reference made for the name, including when the Java call
					// throws.
					JNIEnv.DeleteLocalRef (native_p0);
				}
			}

		}
	}
}
