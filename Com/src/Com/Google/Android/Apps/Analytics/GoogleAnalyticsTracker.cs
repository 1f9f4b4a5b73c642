/*
 * Exposes a Java analytics tracker class to managed code by forwarding every property and method
 * across JNI, and lets Java call back into managed subclasses that override them. Each Java member
 * has a pair of static fields: a cached JNI method ID, looked up the first time the managed member
 * runs, and a callback delegate, built the first time the runtime asks for the handler named in
 * the member's Register attribute. Outbound calls pick a virtual or nonvirtual JNI call by
 * comparing the runtime type with ThresholdType. Inbound `n_` methods find the managed peer for
 * the Java `this`, convert JNI arguments to managed values and call the virtual managed member.
 * Instances come only from the static Instance getter or from the runtime wrapping an existing
 * Java object. The nested DispatcherCallbacks type forwards two calls into Java and takes no
 * callbacks.
 */
using System;
using System.Text;
using Android.Content;
using Android.Runtime;
using Com.Google.Android.Apps.Analytics;

namespace Com.Google.Android.Apps.Analytics {
    /// <summary>
    /// DoNotGenerateAcw tells the Android build not to emit a Java callable wrapper for this type,
    /// because the Java class named here already exists; managed subclasses still get their own
    /// wrappers.
    /// </summary>
    [Register("com/google/android/apps/analytics/GoogleAnalyticsTracker", DoNotGenerateAcw = true)]
    public class GoogleAnalyticsTracker : Java.Lang.Object
    {
        /// <summary>
        /// Each Register attribute on a constant maps it to the Java static field of that name. The
        /// C# const value is compiled into callers, so it is not read from Java at run time.
        /// </summary>
        [Register("LOG_TAG")]
        public const string LogTag = "GoogleAnalyticsTracker";

        [Register("PRODUCT")]
        public const string Product = "GoogleAnalytics";

        [Register("VERSION")]
        public const string Version = "1.4.2";

        [Register("WIRE_VERSION")]
        public const string WireVersion = "4.8.1ma";

        /// <summary>
        /// Holds the JNI class reference that FindClass stores through `ref` on first use of
        /// class_ref. It is static and internal, so every instance and other types in this assembly
        /// share the one lookup.
        /// </summary>
        internal static IntPtr java_class_handle;

        static Delegate cb_getAnonymizeIp;
        static Delegate cb_setAnonymizeIp_Z;
        static IntPtr id_getAnonymizeIp;
        static IntPtr id_setAnonymizeIp_Z;
        static Delegate cb_getDebug;
        static Delegate cb_setDebug_Z;
        static IntPtr id_getDebug;
        static IntPtr id_setDebug_Z;
        static Delegate cb_isDryRun;
        static Delegate cb_setDryRun_Z;
        static IntPtr id_isDryRun;
        static IntPtr id_setDryRun_Z;
        /// <summary>
        /// getInstance is static, so it has an ID but no callback delegate. Static Java methods
        /// cannot be overridden by a managed subclass, so Java never calls back for them.
        /// </summary>
        static IntPtr id_getInstance;
        static Delegate cb_getSampleRate;
        static Delegate cb_setSampleRate_I;
        static IntPtr id_getSampleRate;
        static IntPtr id_setSampleRate_I;
        static Delegate cb_addItem_Lcom_google_android_apps_analytics_Item_;
        static IntPtr id_addItem_Lcom_google_android_apps_analytics_Item_;
        static Delegate cb_addTransaction_Lcom_google_android_apps_analytics_Transaction_;
        static IntPtr id_addTransaction_Lcom_google_android_apps_analytics_Transaction_;
        static Delegate cb_clearTransactions;
        static IntPtr id_clearTransactions;
        static Delegate cb_dispatch;
        static IntPtr id_dispatch;
        static Delegate cb_getVisitorCustomVar_I;
        static IntPtr id_getVisitorCustomVar_I;
        static Delegate cb_setCustomVar_ILjava_lang_String_Ljava_lang_String_;
        static IntPtr id_setCustomVar_ILjava_lang_String_Ljava_lang_String_;
        static Delegate cb_setCustomVar_ILjava_lang_String_Ljava_lang_String_I;
        static IntPtr id_setCustomVar_ILjava_lang_String_Ljava_lang_String_I;
        static Delegate cb_setDispatchPeriod_I;
        static IntPtr id_setDispatchPeriod_I;
        static Delegate cb_setProductVersion_Ljava_lang_String_Ljava_lang_String_;
        static IntPtr id_setProductVersion_Ljava_lang_String_Ljava_lang_String_;
        static Delegate cb_setReferrer_Ljava_lang_String_;
        static IntPtr id_setReferrer_Ljava_lang_String_;
        static Delegate cb_setUseServerTime_Z;
        static IntPtr id_setUseServerTime_Z;
        static Delegate cb_start_Ljava_lang_String_Landroid_content_Context_;
        static IntPtr id_start_Ljava_lang_String_Landroid_content_Context_;
        static Delegate cb_start_Ljava_lang_String_ILandroid_content_Context_;
        static IntPtr id_start_Ljava_lang_String_ILandroid_content_Context_;
        static Delegate cb_startNewSession_Ljava_lang_String_Landroid_content_Context_;
        static IntPtr id_startNewSession_Ljava_lang_String_Landroid_content_Context_;
        static Delegate cb_startNewSession_Ljava_lang_String_ILandroid_content_Context_;
        static IntPtr id_startNewSession_Ljava_lang_String_ILandroid_content_Context_;
        static Delegate cb_stop;
        static IntPtr id_stop;
        static Delegate cb_stopSession;
        static IntPtr id_stopSession;
        static Delegate cb_trackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I;
        static IntPtr id_trackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I;
        static Delegate cb_trackPageView_Ljava_lang_String_;
        static IntPtr id_trackPageView_Ljava_lang_String_;
        static Delegate cb_trackTransactions;
        static IntPtr id_trackTransactions;

        /// <summary>
        /// FindClass resolves the class by its JNI name only while java_class_handle is still zero,
        /// then returns the cached reference. Every method ID lookup below takes its class from
        /// here.
        /// </summary>
        internal static IntPtr class_ref {
            get { return JNIEnv.FindClass("com/google/android/apps/analytics/GoogleAnalyticsTracker", ref java_class_handle); }
        }

        /// <summary>
        /// The runtime uses this class for nonvirtual calls, so base Java behaviour runs even when
        /// the object is a managed subclass.
        /// </summary>
        protected override IntPtr ThresholdClass {
            get { return class_ref; }
        }

        /// <summary>
        /// Comparing GetType() with this type tells each member whether the object is a plain
        /// wrapper (use a virtual call) or a managed subclass (use a nonvirtual call on
        /// ThresholdClass).
        /// </summary>
        protected override Type ThresholdType {
            get { return typeof(GoogleAnalyticsTracker); }
        }

        /// <summary>
        /// The runtime calls this when it wraps an existing Java object; `transfer` says whether
        /// this wrapper takes over the given JNI reference. The class exposes no other constructor,
        /// so managed code gets instances from Instance.
        /// </summary>
        protected GoogleAnalyticsTracker(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// The runtime calls this through the name given in the getter's Register attribute when a
        /// managed subclass overrides AnonymizeIp. CreateDelegate wraps n_GetAnonymizeIp so a
        /// managed exception is handled at the JNI boundary and does not unwind into Java frames.
        /// The delegate is built once and reused.
        /// </summary>
        static Delegate GetGetAnonymizeIpHandler()
        {
            if (cb_getAnonymizeIp == null)
                cb_getAnonymizeIp = JNINativeWrapper.CreateDelegate((Func<IntPtr, IntPtr, bool>)n_GetAnonymizeIp);
            return cb_getAnonymizeIp;
        }

        /// <summary>
        /// Java enters here with the JNI environment and its own `this`. GetObject finds or creates
        /// the managed peer, and DoNotTransfer leaves the reference with the calling JNI frame.
        /// Reading the virtual property then runs the managed override.
        /// </summary>
        static bool n_GetAnonymizeIp(IntPtr jnienv, IntPtr native__this)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return tracker.AnonymizeIp;
        }

        static Delegate GetSetAnonymizeIp_ZHandler()
        {
            if (cb_setAnonymizeIp_Z == null)
                cb_setAnonymizeIp_Z = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, bool>)n_SetAnonymizeIp_Z);
            return cb_setAnonymizeIp_Z;
        }

        /// <summary>
        /// The JNI boolean arrives already converted to a C# bool. Assigning the virtual property
        /// sends the value to whatever setter the managed subclass supplies.
        /// </summary>
        static void n_SetAnonymizeIp_Z(IntPtr jnienv, IntPtr native__this, bool p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.AnonymizeIp = p0;
        }

        /// <summary>
        /// Maps to the Java getAnonymizeIp/setAnonymizeIp pair. `unsafe` is needed only for the
        /// setter's stackalloc argument buffer.
        /// </summary>
        public virtual unsafe bool AnonymizeIp {
            [Register("getAnonymizeIp", "()Z", "GetGetAnonymizeIpHandler")]
            get {
                // The method ID is looked up once against class_ref with the signature `()Z` and
                // stays valid for as long as the class is loaded.
                if (id_getAnonymizeIp == IntPtr.Zero)
                    id_getAnonymizeIp = JNIEnv.GetMethodID(class_ref, "getAnonymizeIp", "()Z");

                // When the object is exactly this wrapper type, a virtual JNI call reaches the
                // Java implementation. Otherwise Java would dispatch to the subclass wrapper,
                // which calls the managed override, and a `base.AnonymizeIp` inside that override
                // would recurse with no end.
                if (GetType() == ThresholdType)
                    return JNIEnv.CallBooleanMethod(Handle, id_getAnonymizeIp);
                // The nonvirtual call runs the Java class's own getter. This branch looks up the
                // method ID on every call and does not cache it.
                return JNIEnv.CallNonvirtualBooleanMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "getAnonymizeIp", "()Z"));
            }
            [Register("setAnonymizeIp", "(Z)V", "GetSetAnonymizeIp_ZHandler")]
            set {
                if (id_setAnonymizeIp_Z == IntPtr.Zero)
                    id_setAnonymizeIp_Z = JNIEnv.GetMethodID(class_ref, "setAnonymizeIp", "(Z)V");

                // A one-slot argument array on the stack. It exists only for this call, which is
                // as long as JNI reads it.
                JValue* args = stackalloc JValue[1];
                // JValue stores the bool in the jboolean slot that matches the `(Z)V` signature.
                args[0] = new JValue(value);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_setAnonymizeIp_Z, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setAnonymizeIp", "(Z)V"), args);
            }
        }

        /// <summary>
        /// Builds the callback for a managed override of the Debug getter, in the same way as the
        /// AnonymizeIp handler.
        /// </summary>
        static Delegate GetGetDebugHandler()
        {
            if (cb_getDebug == null)
                cb_getDebug = JNINativeWrapper.CreateDelegate((Func<IntPtr, IntPtr, bool>)n_GetDebug);
            return cb_getDebug;
        }

        /// <summary>
        /// Called from Java when a subclass wrapper forwards getDebug. It returns whatever the
        /// managed Debug override returns.
        /// </summary>
        static bool n_GetDebug(IntPtr jnienv, IntPtr native__this)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return tracker.Debug;
        }

        static Delegate GetSetDebug_ZHandler()
        {
            if (cb_setDebug_Z == null)
                cb_setDebug_Z = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, bool>)n_SetDebug_Z);
            return cb_setDebug_Z;
        }

        /// <summary>
        /// Forwards a Java setDebug call on a subclass wrapper to the managed Debug setter.
        /// </summary>
        static void n_SetDebug_Z(IntPtr jnienv, IntPtr native__this, bool p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.Debug = p0;
        }

        /// <summary>
        /// Bound to the Java getDebug/setDebug pair. Both accessors cache their own method IDs
        /// independently.
        /// </summary>
        public virtual unsafe bool Debug {
            [Register("getDebug", "()Z", "GetGetDebugHandler")]
            get {
                if (id_getDebug == IntPtr.Zero)
                    id_getDebug = JNIEnv.GetMethodID(class_ref, "getDebug", "()Z");

                // Virtual dispatch is used only for the exact wrapper type, as in every member of
                // this class.
                if (GetType() == ThresholdType)
                    return JNIEnv.CallBooleanMethod(Handle, id_getDebug);
                return JNIEnv.CallNonvirtualBooleanMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "getDebug", "()Z"));
            }
            [Register("setDebug", "(Z)V", "GetSetDebug_ZHandler")]
            set {
                if (id_setDebug_Z == IntPtr.Zero)
                    id_setDebug_Z = JNIEnv.GetMethodID(class_ref, "setDebug", "(Z)V");

                // Packs the single boolean argument for setDebug on the stack.
                JValue* args = stackalloc JValue[1];
                args[0] = new JValue(value);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_setDebug_Z, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setDebug", "(Z)V"), args);
            }
        }

        /// <summary>
        /// The Java getter is named isDryRun, not getDryRun, so both the handler and the cached ID
        /// follow that name.
        /// </summary>
        static Delegate GetIsDryRunHandler()
        {
            if (cb_isDryRun == null)
                cb_isDryRun = JNINativeWrapper.CreateDelegate((Func<IntPtr, IntPtr, bool>)n_IsDryRun);
            return cb_isDryRun;
        }

        /// <summary>
        /// Reads the DryRun property on the managed peer when Java calls isDryRun on a subclass
        /// wrapper.
        /// </summary>
        static bool n_IsDryRun(IntPtr jnienv, IntPtr native__this)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return tracker.DryRun;
        }

        static Delegate GetSetDryRun_ZHandler()
        {
            if (cb_setDryRun_Z == null)
                cb_setDryRun_Z = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, bool>)n_SetDryRun_Z);
            return cb_setDryRun_Z;
        }

        /// <summary>
        /// Passes Java's boolean to the managed DryRun setter of the resolved peer.
        /// </summary>
        static void n_SetDryRun_Z(IntPtr jnienv, IntPtr native__this, bool p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.DryRun = p0;
        }

        /// <summary>
        /// Bound to the Java isDryRun/setDryRun pair. The getter and setter names differ in prefix,
        /// so each uses its own method ID field.
        /// </summary>
        public virtual unsafe bool DryRun {
            [Register("isDryRun", "()Z", "GetIsDryRunHandler")]
            get {
                if (id_isDryRun == IntPtr.Zero)
                    id_isDryRun = JNIEnv.GetMethodID(class_ref, "isDryRun", "()Z");

                // The exact wrapper type makes a virtual call; a subclass makes a nonvirtual call,
                // so an override can call its base.
                if (GetType() == ThresholdType)
                    return JNIEnv.CallBooleanMethod(Handle, id_isDryRun);
                return JNIEnv.CallNonvirtualBooleanMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "isDryRun", "()Z"));
            }
            [Register("setDryRun", "(Z)V", "GetSetDryRun_ZHandler")]
            set {
                if (id_setDryRun_Z == IntPtr.Zero)
                    id_setDryRun_Z = JNIEnv.GetMethodID(class_ref, "setDryRun", "(Z)V");

                // One stack slot carries the boolean for setDryRun.
                JValue* args = stackalloc JValue[1];
                args[0] = new JValue(value);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_setDryRun_Z, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setDryRun", "(Z)V"), args);
            }
        }

        /// <summary>
        /// The Register attribute names a handler that this type does not declare. The getter is
        /// static and is never overridden, so nothing asks for that handler.
        /// </summary>
        public static GoogleAnalyticsTracker Instance {
            [Register("getInstance", "()Lcom/google/android/apps/analytics/GoogleAnalyticsTracker;", "GetGetInstanceHandler")]
            get {
                // GetStaticMethodID is used because getInstance is a static Java method, and the
                // lookup happens once.
                if (id_getInstance == IntPtr.Zero)
                    id_getInstance = JNIEnv.GetStaticMethodID(class_ref, "getInstance", "()Lcom/google/android/apps/analytics/GoogleAnalyticsTracker;");

                // The static call is made on the class itself, not on an object handle, and
                // returns a JNI local reference.
                IntPtr instanceRef = JNIEnv.CallStaticObjectMethod(class_ref, id_getInstance);
                // TransferLocalRef makes the wrapper own that local reference and release it, so
                // the caller has nothing to clean up. GetObject may return an existing peer for
                // the same Java object instead of a new wrapper.
                return Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(instanceRef, JniHandleOwnership.TransferLocalRef);
            }
        }

        /// <summary>
        /// Builds the callback for a managed override of the SampleRate getter. The delegate type
        /// returns int to match `()I`.
        /// </summary>
        static Delegate GetGetSampleRateHandler()
        {
            if (cb_getSampleRate == null)
                cb_getSampleRate = JNINativeWrapper.CreateDelegate((Func<IntPtr, IntPtr, int>)n_GetSampleRate);
            return cb_getSampleRate;
        }

        /// <summary>
        /// Returns the managed override's int value to Java unchanged.
        /// </summary>
        static int n_GetSampleRate(IntPtr jnienv, IntPtr native__this)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return tracker.SampleRate;
        }

        static Delegate GetSetSampleRate_IHandler()
        {
            if (cb_setSampleRate_I == null)
                cb_setSampleRate_I = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, int>)n_SetSampleRate_I);
            return cb_setSampleRate_I;
        }

        /// <summary>
        /// Forwards Java's int argument to the managed SampleRate setter.
        /// </summary>
        static void n_SetSampleRate_I(IntPtr jnienv, IntPtr native__this, int p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.SampleRate = p0;
        }

        /// <summary>
        /// An int property bound to getSampleRate/setSampleRate. The value passes through with no
        /// range check on the managed side.
        /// </summary>
        public virtual unsafe int SampleRate {
            [Register("getSampleRate", "()I", "GetGetSampleRateHandler")]
            get {
                if (id_getSampleRate == IntPtr.Zero)
                    id_getSampleRate = JNIEnv.GetMethodID(class_ref, "getSampleRate", "()I");

                // CallIntMethod matches the `()I` return type. Using a different Call…Method
                // variant would read the wrong JNI return slot.
                if (GetType() == ThresholdType)
                    return JNIEnv.CallIntMethod(Handle, id_getSampleRate);
                return JNIEnv.CallNonvirtualIntMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "getSampleRate", "()I"));
            }
            [Register("setSampleRate", "(I)V", "GetSetSampleRate_IHandler")]
            set {
                if (id_setSampleRate_I == IntPtr.Zero)
                    id_setSampleRate_I = JNIEnv.GetMethodID(class_ref, "setSampleRate", "(I)V");

                // The int goes into a single stack slot for `(I)V`.
                JValue* args = stackalloc JValue[1];
                args[0] = new JValue(value);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_setSampleRate_I, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setSampleRate", "(I)V"), args);
            }
        }

        /// <summary>
        /// Builds the callback used when Java calls addItem on a managed subclass wrapper. The
        /// third delegate parameter carries the raw Item reference.
        /// </summary>
        static Delegate GetAddItem_Lcom_google_android_apps_analytics_Item_Handler()
        {
            if (cb_addItem_Lcom_google_android_apps_analytics_Item_ == null)
                cb_addItem_Lcom_google_android_apps_analytics_Item_ = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, IntPtr>)n_AddItem_Lcom_google_android_apps_analytics_Item_);
            return cb_addItem_Lcom_google_android_apps_analytics_Item_;
        }

        /// <summary>
        /// Both the tracker and the Item argument are wrapped with DoNotTransfer, because the JNI
        /// frame that called in owns those references.
        /// </summary>
        static void n_AddItem_Lcom_google_android_apps_analytics_Item_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            Item item = Java.Lang.Object.GetObject<Item>(native_p0, JniHandleOwnership.DoNotTransfer);
            tracker.AddItem(item);
        }

        /// <summary>
        /// Sends a managed Item wrapper to the Java addItem method.
        /// </summary>
        [Register("addItem", "(Lcom/google/android/apps/analytics/Item;)V", "GetAddItem_Lcom_google_android_apps_analytics_Item_Handler")]
        public virtual unsafe void AddItem(Item p0)
        {
            if (id_addItem_Lcom_google_android_apps_analytics_Item_ == IntPtr.Zero)
                id_addItem_Lcom_google_android_apps_analytics_Item_ = JNIEnv.GetMethodID(class_ref, "addItem", "(Lcom/google/android/apps/analytics/Item;)V");

            JValue* args = stackalloc JValue[1];
            // The cast picks the JValue constructor that stores the object's JNI handle, so the
            // Java side receives the same object the wrapper refers to.
            args[0] = new JValue((IJavaObject)p0);
            if (GetType() == ThresholdType)
                JNIEnv.CallVoidMethod(Handle, id_addItem_Lcom_google_android_apps_analytics_Item_, args);
            else
                JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "addItem", "(Lcom/google/android/apps/analytics/Item;)V"), args);
        }

        /// <summary>
        /// Builds the callback for a managed override of AddTransaction, in the same way as
        /// AddItem.
        /// </summary>
        static Delegate GetAddTransaction_Lcom_google_android_apps_analytics_Transaction_Handler()
        {
            if (cb_addTransaction_Lcom_google_android_apps_analytics_Transaction_ == null)
                cb_addTransaction_Lcom_google_android_apps_analytics_Transaction_ = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, IntPtr>)n_AddTransaction_Lcom_google_android_apps_analytics_Transaction_);
            return cb_addTransaction_Lcom_google_android_apps_analytics_Transaction_;
        }

        /// <summary>
        /// Wraps the incoming Transaction reference without taking ownership, then calls the
        /// virtual managed method.
        /// </summary>
        static void n_AddTransaction_Lcom_google_android_apps_analytics_Transaction_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            Transaction transaction = Java.Lang.Object.GetObject<Transaction>(native_p0, JniHandleOwnership.DoNotTransfer);
            tracker.AddTransaction(transaction);
        }

        /// <summary>
        /// Passes a Transaction wrapper's handle to the Java addTransaction method.
        /// </summary>
        [Register("addTransaction", "(Lcom/google/android/apps/analytics/Transaction;)V", "GetAddTransaction_Lcom_google_android_apps_analytics_Transaction_Handler")]
        public virtual unsafe void AddTransaction(Transaction p0)
        {
            if (id_addTransaction_Lcom_google_android_apps_analytics_Transaction_ == IntPtr.Zero)
                id_addTransaction_Lcom_google_android_apps_analytics_Transaction_ = JNIEnv.GetMethodID(class_ref, "addTransaction", "(Lcom/google/android/apps/analytics/Transaction;)V");

            JValue* args = stackalloc JValue[1];
            // The argument is stored as an object handle that matches the `L…Transaction;` slot of
            // the signature.
            args[0] = new JValue((IJavaObject)p0);
            if (GetType() == ThresholdType)
                JNIEnv.CallVoidMethod(Handle, id_addTransaction_Lcom_google_android_apps_analytics_Transaction_, args);
            else
                JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "addTransaction", "(Lcom/google/android/apps/analytics/Transaction;)V"), args);
        }

        /// <summary>
        /// Builds the callback for a managed override of clearTransactions. The delegate takes only
        /// the environment and `this`.
        /// </summary>
        static Delegate GetClearTransactionsHandler()
        {
            if (cb_clearTransactions == null)
                cb_clearTransactions = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr>)n_ClearTransactions);
            return cb_clearTransactions;
        }

        /// <summary>
        /// Calls the managed ClearTransactions on the resolved peer. There are no arguments to
        /// convert.
        /// </summary>
        static void n_ClearTransactions(IntPtr jnienv, IntPtr native__this)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.ClearTransactions();
        }

        /// <summary>
        /// The method takes no arguments, so it needs no stackalloc and is not marked unsafe.
        /// </summary>
        [Register("clearTransactions", "()V", "GetClearTransactionsHandler")]
        public virtual void ClearTransactions()
        {
            if (id_clearTransactions == IntPtr.Zero)
                id_clearTransactions = JNIEnv.GetMethodID(class_ref, "clearTransactions", "()V");

            // Uses the overloads without an argument pointer, because `()V` takes nothing.
            if (GetType() == ThresholdType)
                JNIEnv.CallVoidMethod(Handle, id_clearTransactions);
            else
                JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "clearTransactions", "()V"));
        }

        /// <summary>
        /// The dispatch callback returns bool, so the delegate type is Func and not Action.
        /// </summary>
        static Delegate GetDispatchHandler()
        {
            if (cb_dispatch == null)
                cb_dispatch = JNINativeWrapper.CreateDelegate((Func<IntPtr, IntPtr, bool>)n_Dispatch);
            return cb_dispatch;
        }

        /// <summary>
        /// Returns the managed Dispatch result straight back to Java as a jboolean.
        /// </summary>
        static bool n_Dispatch(IntPtr jnienv, IntPtr native__this)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return tracker.Dispatch();
        }

        /// <summary>
        /// Calls Java dispatch and returns its boolean result. The meaning of true or false is
        /// decided by the Java class.
        /// </summary>
        [Register("dispatch", "()Z", "GetDispatchHandler")]
        public virtual bool Dispatch()
        {
            if (id_dispatch == IntPtr.Zero)
                id_dispatch = JNIEnv.GetMethodID(class_ref, "dispatch", "()Z");

            if (GetType() == ThresholdType)
                return JNIEnv.CallBooleanMethod(Handle, id_dispatch);
            return JNIEnv.CallNonvirtualBooleanMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "dispatch", "()Z"));
        }

        /// <summary>
        /// Builds the callback for a managed override of getVisitorCustomVar, whose delegate
        /// returns a raw JNI string reference.
        /// </summary>
        static Delegate GetGetVisitorCustomVar_IHandler()
        {
            if (cb_getVisitorCustomVar_I == null)
                cb_getVisitorCustomVar_I = JNINativeWrapper.CreateDelegate((Func<IntPtr, IntPtr, int, IntPtr>)n_GetVisitorCustomVar_I);
            return cb_getVisitorCustomVar_I;
        }

        /// <summary>
        /// Converts the managed string result into a new Java string and returns that reference to
        /// the JVM, which takes it as the method's return value.
        /// </summary>
        static IntPtr n_GetVisitorCustomVar_I(IntPtr jnienv, IntPtr native__this, int p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.NewString(tracker.GetVisitorCustomVar(p0));
        }

        /// <summary>
        /// Calls the Java getter with an int slot index and converts the Java string it returns
        /// into a managed string.
        /// </summary>
        [Register("getVisitorCustomVar", "(I)Ljava/lang/String;", "GetGetVisitorCustomVar_IHandler")]
        public virtual unsafe string GetVisitorCustomVar(int p0)
        {
            if (id_getVisitorCustomVar_I == IntPtr.Zero)
                id_getVisitorCustomVar_I = JNIEnv.GetMethodID(class_ref, "getVisitorCustomVar", "(I)Ljava/lang/String;");

            JValue* args = stackalloc JValue[1];
            // The index goes into a single int slot for the `(I)` part of the signature.
            args[0] = new JValue(p0);
            IntPtr result;
            if (GetType() == ThresholdType)
                result = JNIEnv.CallObjectMethod(Handle, id_getVisitorCustomVar_I, args);
            else
                result = JNIEnv.CallNonvirtualObjectMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "getVisitorCustomVar", "(I)Ljava/lang/String;"), args);
            // GetString copies the Java string into a managed string, and TransferLocalRef frees
            // the local reference that the call returned.
            return JNIEnv.GetString(result, JniHandleOwnership.TransferLocalRef);
        }

        /// <summary>
        /// Builds the callback for the three-argument setCustomVar override. Its delegate takes an
        /// int and two raw string references and returns bool.
        /// </summary>
        static Delegate GetSetCustomVar_ILjava_lang_String_Ljava_lang_String_Handler()
        {
            if (cb_setCustomVar_ILjava_lang_String_Ljava_lang_String_ == null)
                cb_setCustomVar_ILjava_lang_String_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate((Func<IntPtr, IntPtr, int, IntPtr, IntPtr, bool>)n_SetCustomVar_ILjava_lang_String_Ljava_lang_String_);
            return cb_setCustomVar_ILjava_lang_String_Ljava_lang_String_;
        }

        /// <summary>
        /// Converts both Java strings to managed strings without freeing them, because the calling
        /// frame owns them. It then calls the three-argument managed overload.
        /// </summary>
        static bool n_SetCustomVar_ILjava_lang_String_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1, IntPtr native_p2)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string name = JNIEnv.GetString(native_p1, JniHandleOwnership.DoNotTransfer);
            string value = JNIEnv.GetString(native_p2, JniHandleOwnership.DoNotTransfer);
            return tracker.SetCustomVar(p0, name, value);
        }

        /// <summary>
        /// Sends an int slot index plus two strings to Java and returns Java's boolean result.
        /// </summary>
        [Register("setCustomVar", "(ILjava/lang/String;Ljava/lang/String;)Z", "GetSetCustomVar_ILjava_lang_String_Ljava_lang_String_Handler")]
        public virtual unsafe bool SetCustomVar(int p0, string p1, string p2)
        {
            if (id_setCustomVar_ILjava_lang_String_Ljava_lang_String_ == IntPtr.Zero)
                id_setCustomVar_ILjava_lang_String_Ljava_lang_String_ = JNIEnv.GetMethodID(class_ref, "setCustomVar", "(ILjava/lang/String;Ljava/lang/String;)Z");

            // Each NewString creates a JNI local reference holding a copy of the managed text.
            // These references stay alive until they are freed below.
            IntPtr nameRef = JNIEnv.NewString(p1);
            IntPtr valueRef = JNIEnv.NewString(p2);
            // The finally block frees both local references even if the Java call throws. Local
            // references are limited per native frame, and repeated calls would otherwise use them
            // up.
            try {
                // The stack buffer holds three slots in the order the signature declares them:
                // int, String, String.
                JValue* args = stackalloc JValue[3];
                args[0] = new JValue(p0);
                args[1] = new JValue(nameRef);
                args[2] = new JValue(valueRef);
                if (GetType() == ThresholdType)
                    return JNIEnv.CallBooleanMethod(Handle, id_setCustomVar_ILjava_lang_String_Ljava_lang_String_, args);
                return JNIEnv.CallNonvirtualBooleanMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setCustomVar", "(ILjava/lang/String;Ljava/lang/String;)Z"), args);
            } finally {
                // The references are freed only after the JNI call returns, because Java reads the
                // strings during the call.
                JNIEnv.DeleteLocalRef(nameRef);
                JNIEnv.DeleteLocalRef(valueRef);
            }
        }

        /// <summary>
        /// Builds the callback for the four-argument setCustomVar, which adds a trailing int after
        /// the two strings.
        /// </summary>
        static Delegate GetSetCustomVar_ILjava_lang_String_Ljava_lang_String_IHandler()
        {
            if (cb_setCustomVar_ILjava_lang_String_Ljava_lang_String_I == null)
                cb_setCustomVar_ILjava_lang_String_Ljava_lang_String_I = JNINativeWrapper.CreateDelegate((Func<IntPtr, IntPtr, int, IntPtr, IntPtr, int, bool>)n_SetCustomVar_ILjava_lang_String_Ljava_lang_String_I);
            return cb_setCustomVar_ILjava_lang_String_Ljava_lang_String_I;
        }

        /// <summary>
        /// Unpacks the slot index, both strings and the trailing int, then calls the four-argument
        /// managed overload.
        /// </summary>
        static bool n_SetCustomVar_ILjava_lang_String_Ljava_lang_String_I(IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1, IntPtr native_p2, int p3)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string name = JNIEnv.GetString(native_p1, JniHandleOwnership.DoNotTransfer);
            string value = JNIEnv.GetString(native_p2, JniHandleOwnership.DoNotTransfer);
            return tracker.SetCustomVar(p0, name, value, p3);
        }

        /// <summary>
        /// The four-argument overload adds a final int to the Java call. It otherwise matches the
        /// three-argument form, including the local reference cleanup.
        /// </summary>
        [Register("setCustomVar", "(ILjava/lang/String;Ljava/lang/String;I)Z", "GetSetCustomVar_ILjava_lang_String_Ljava_lang_String_IHandler")]
        public virtual unsafe bool SetCustomVar(int p0, string p1, string p2, int p3)
        {
            if (id_setCustomVar_ILjava_lang_String_Ljava_lang_String_I == IntPtr.Zero)
                id_setCustomVar_ILjava_lang_String_Ljava_lang_String_I = JNIEnv.GetMethodID(class_ref, "setCustomVar", "(ILjava/lang/String;Ljava/lang/String;I)Z");

            IntPtr nameRef = JNIEnv.NewString(p1);
            IntPtr valueRef = JNIEnv.NewString(p2);
            try {
                // Four stack slots, ordered int, String, String, int, as in
                // `(ILjava/lang/String;Ljava/lang/String;I)Z`.
                JValue* args = stackalloc JValue[4];
                args[0] = new JValue(p0);
                args[1] = new JValue(nameRef);
                args[2] = new JValue(valueRef);
                args[3] = new JValue(p3);
                if (GetType() == ThresholdType)
                    return JNIEnv.CallBooleanMethod(Handle, id_setCustomVar_ILjava_lang_String_Ljava_lang_String_I, args);
                return JNIEnv.CallNonvirtualBooleanMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setCustomVar", "(ILjava/lang/String;Ljava/lang/String;I)Z"), args);
            } finally {
                JNIEnv.DeleteLocalRef(nameRef);
                JNIEnv.DeleteLocalRef(valueRef);
            }
        }

        /// <summary>
        /// Builds the callback for a managed override of setDispatchPeriod.
        /// </summary>
        static Delegate GetSetDispatchPeriod_IHandler()
        {
            if (cb_setDispatchPeriod_I == null)
                cb_setDispatchPeriod_I = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, int>)n_SetDispatchPeriod_I);
            return cb_setDispatchPeriod_I;
        }

        /// <summary>
        /// Forwards Java's int argument to the managed SetDispatchPeriod.
        /// </summary>
        static void n_SetDispatchPeriod_I(IntPtr jnienv, IntPtr native__this, int p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.SetDispatchPeriod(p0);
        }

        /// <summary>
        /// Passes the int to Java setDispatchPeriod as given. No range is checked here.
        /// </summary>
        [Register("setDispatchPeriod", "(I)V", "GetSetDispatchPeriod_IHandler")]
        public virtual unsafe void SetDispatchPeriod(int p0)
        {
            if (id_setDispatchPeriod_I == IntPtr.Zero)
                id_setDispatchPeriod_I = JNIEnv.GetMethodID(class_ref, "setDispatchPeriod", "(I)V");

            JValue* args = stackalloc JValue[1];
            args[0] = new JValue(p0);
            if (GetType() == ThresholdType)
                JNIEnv.CallVoidMethod(Handle, id_setDispatchPeriod_I, args);
            else
                JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setDispatchPeriod", "(I)V"), args);
        }

        /// <summary>
        /// Builds the callback for setProductVersion, whose delegate takes two raw string
        /// references and returns nothing.
        /// </summary>
        static Delegate GetSetProductVersion_Ljava_lang_String_Ljava_lang_String_Handler()
        {
            if (cb_setProductVersion_Ljava_lang_String_Ljava_lang_String_ == null)
                cb_setProductVersion_Ljava_lang_String_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, IntPtr, IntPtr>)n_SetProductVersion_Ljava_lang_String_Ljava_lang_String_);
            return cb_setProductVersion_Ljava_lang_String_Ljava_lang_String_;
        }

        /// <summary>
        /// Turns the two borrowed Java strings into managed strings, in order, and calls the
        /// managed override.
        /// </summary>
        static void n_SetProductVersion_Ljava_lang_String_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0, IntPtr native_p1)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string product = JNIEnv.GetString(native_p0, JniHandleOwnership.DoNotTransfer);
            string version = JNIEnv.GetString(native_p1, JniHandleOwnership.DoNotTransfer);
            tracker.SetProductVersion(product, version);
        }

        /// <summary>
        /// Sends two strings to Java setProductVersion, creating a local reference for each and
        /// freeing both afterwards.
        /// </summary>
        [Register("setProductVersion", "(Ljava/lang/String;Ljava/lang/String;)V", "GetSetProductVersion_Ljava_lang_String_Ljava_lang_String_Handler")]
        public virtual unsafe void SetProductVersion(string p0, string p1)
        {
            if (id_setProductVersion_Ljava_lang_String_Ljava_lang_String_ == IntPtr.Zero)
                id_setProductVersion_Ljava_lang_String_Ljava_lang_String_ = JNIEnv.GetMethodID(class_ref, "setProductVersion", "(Ljava/lang/String;Ljava/lang/String;)V");

            // The two references are created in argument order and freed in the same order in the
            // finally block.
            IntPtr productRef = JNIEnv.NewString(p0);
            IntPtr versionRef = JNIEnv.NewString(p1);
            try {
                JValue* args = stackalloc JValue[2];
                args[0] = new JValue(productRef);
                args[1] = new JValue(versionRef);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_setProductVersion_Ljava_lang_String_Ljava_lang_String_, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setProductVersion", "(Ljava/lang/String;Ljava/lang/String;)V"), args);
            } finally {
                JNIEnv.DeleteLocalRef(productRef);
                JNIEnv.DeleteLocalRef(versionRef);
            }
        }

        /// <summary>
        /// Builds the callback for setReferrer. It returns bool, so the delegate is a Func.
        /// </summary>
        static Delegate GetSetReferrer_Ljava_lang_String_Handler()
        {
            if (cb_setReferrer_Ljava_lang_String_ == null)
                cb_setReferrer_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate((Func<IntPtr, IntPtr, IntPtr, bool>)n_SetReferrer_Ljava_lang_String_);
            return cb_setReferrer_Ljava_lang_String_;
        }

        /// <summary>
        /// Converts the borrowed referrer string and returns the managed override's boolean result
        /// to Java.
        /// </summary>
        static bool n_SetReferrer_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string referrer = JNIEnv.GetString(native_p0, JniHandleOwnership.DoNotTransfer);
            return tracker.SetReferrer(referrer);
        }

        /// <summary>
        /// Sends one string to Java setReferrer and returns the boolean Java gives back.
        /// </summary>
        [Register("setReferrer", "(Ljava/lang/String;)Z", "GetSetReferrer_Ljava_lang_String_Handler")]
        public virtual unsafe bool SetReferrer(string p0)
        {
            if (id_setReferrer_Ljava_lang_String_ == IntPtr.Zero)
                id_setReferrer_Ljava_lang_String_ = JNIEnv.GetMethodID(class_ref, "setReferrer", "(Ljava/lang/String;)Z");

            // The local reference made here is freed in finally, whether the call returns or
            // throws.
            IntPtr referrerRef = JNIEnv.NewString(p0);
            try {
                JValue* args = stackalloc JValue[1];
                args[0] = new JValue(referrerRef);
                if (GetType() == ThresholdType)
                    return JNIEnv.CallBooleanMethod(Handle, id_setReferrer_Ljava_lang_String_, args);
                return JNIEnv.CallNonvirtualBooleanMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setReferrer", "(Ljava/lang/String;)Z"), args);
            } finally {
                JNIEnv.DeleteLocalRef(referrerRef);
            }
        }

        /// <summary>
        /// Builds the callback for a managed override of setUseServerTime.
        /// </summary>
        static Delegate GetSetUseServerTime_ZHandler()
        {
            if (cb_setUseServerTime_Z == null)
                cb_setUseServerTime_Z = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, bool>)n_SetUseServerTime_Z);
            return cb_setUseServerTime_Z;
        }

        /// <summary>
        /// Passes Java's boolean argument to the managed SetUseServerTime.
        /// </summary>
        static void n_SetUseServerTime_Z(IntPtr jnienv, IntPtr native__this, bool p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.SetUseServerTime(p0);
        }

        /// <summary>
        /// Forwards a single boolean to Java setUseServerTime. It is a method here, not a property,
        /// because the Java class has no matching getter.
        /// </summary>
        [Register("setUseServerTime", "(Z)V", "GetSetUseServerTime_ZHandler")]
        public virtual unsafe void SetUseServerTime(bool p0)
        {
            if (id_setUseServerTime_Z == IntPtr.Zero)
                id_setUseServerTime_Z = JNIEnv.GetMethodID(class_ref, "setUseServerTime", "(Z)V");

            JValue* args = stackalloc JValue[1];
            args[0] = new JValue(p0);
            if (GetType() == ThresholdType)
                JNIEnv.CallVoidMethod(Handle, id_setUseServerTime_Z, args);
            else
                JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "setUseServerTime", "(Z)V"), args);
        }

        /// <summary>
        /// Builds the callback for the two-argument start override. Its delegate takes a string
        /// reference and a Context reference.
        /// </summary>
        static Delegate GetStart_Ljava_lang_String_Landroid_content_Context_Handler()
        {
            if (cb_start_Ljava_lang_String_Landroid_content_Context_ == null)
                cb_start_Ljava_lang_String_Landroid_content_Context_ = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, IntPtr, IntPtr>)n_Start_Ljava_lang_String_Landroid_content_Context_);
            return cb_start_Ljava_lang_String_Landroid_content_Context_;
        }

        /// <summary>
        /// The string and the Context are both borrowed from the calling frame, so neither is
        /// wrapped with ownership.
        /// </summary>
        static void n_Start_Ljava_lang_String_Landroid_content_Context_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0, IntPtr native_p1)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string accountId = JNIEnv.GetString(native_p0, JniHandleOwnership.DoNotTransfer);
            // GetObject gives back the managed Context wrapper for the Java Context object Java
            // passed in.
            Context context = Java.Lang.Object.GetObject<Context>(native_p1, JniHandleOwnership.DoNotTransfer);
            tracker.Start(accountId, context);
        }

        /// <summary>
        /// Marked Obsolete, so callers get a compiler warning. It still forwards to Java
        /// start(String, Context).
        /// </summary>
        [Register("start", "(Ljava/lang/String;Landroid/content/Context;)V", "GetStart_Ljava_lang_String_Landroid_content_Context_Handler")]
        [Obsolete("deprecated")]
        public virtual unsafe void Start(string p0, Context p1)
        {
            if (id_start_Ljava_lang_String_Landroid_content_Context_ == IntPtr.Zero)
                id_start_Ljava_lang_String_Landroid_content_Context_ = JNIEnv.GetMethodID(class_ref, "start", "(Ljava/lang/String;Landroid/content/Context;)V");

            // Only the string needs a new local reference. The Context already has a JNI handle
            // that its wrapper owns.
            IntPtr accountRef = JNIEnv.NewString(p0);
            try {
                JValue* args = stackalloc JValue[2];
                args[0] = new JValue(accountRef);
                // The Context wrapper's handle goes in the second slot, after the string.
                args[1] = new JValue((IJavaObject)p1);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_start_Ljava_lang_String_Landroid_content_Context_, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "start", "(Ljava/lang/String;Landroid/content/Context;)V"), args);
            } finally {
                JNIEnv.DeleteLocalRef(accountRef);
            }
        }

        /// <summary>
        /// Builds the callback for the three-argument start, which puts an int between the string
        /// and the Context.
        /// </summary>
        static Delegate GetStart_Ljava_lang_String_ILandroid_content_Context_Handler()
        {
            if (cb_start_Ljava_lang_String_ILandroid_content_Context_ == null)
                cb_start_Ljava_lang_String_ILandroid_content_Context_ = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, IntPtr, int, IntPtr>)n_Start_Ljava_lang_String_ILandroid_content_Context_);
            return cb_start_Ljava_lang_String_ILandroid_content_Context_;
        }

        /// <summary>
        /// The int argument passes through unchanged, and only the string and the Context need
        /// conversion.
        /// </summary>
        static void n_Start_Ljava_lang_String_ILandroid_content_Context_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0, int p1, IntPtr native_p2)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string accountId = JNIEnv.GetString(native_p0, JniHandleOwnership.DoNotTransfer);
            Context context = Java.Lang.Object.GetObject<Context>(native_p2, JniHandleOwnership.DoNotTransfer);
            tracker.Start(accountId, p1, context);
        }

        /// <summary>
        /// The three-argument start forwards string, int and Context in that order. It is Obsolete,
        /// like the two-argument form.
        /// </summary>
        [Register("start", "(Ljava/lang/String;ILandroid/content/Context;)V", "GetStart_Ljava_lang_String_ILandroid_content_Context_Handler")]
        [Obsolete("deprecated")]
        public virtual unsafe void Start(string p0, int p1, Context p2)
        {
            if (id_start_Ljava_lang_String_ILandroid_content_Context_ == IntPtr.Zero)
                id_start_Ljava_lang_String_ILandroid_content_Context_ = JNIEnv.GetMethodID(class_ref, "start", "(Ljava/lang/String;ILandroid/content/Context;)V");

            IntPtr accountRef = JNIEnv.NewString(p0);
            try {
                JValue* args = stackalloc JValue[3];
                args[0] = new JValue(accountRef);
                // The int sits in the middle slot, matching
                // `(Ljava/lang/String;ILandroid/content/Context;)V`.
                args[1] = new JValue(p1);
                args[2] = new JValue((IJavaObject)p2);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_start_Ljava_lang_String_ILandroid_content_Context_, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "start", "(Ljava/lang/String;ILandroid/content/Context;)V"), args);
            } finally {
                JNIEnv.DeleteLocalRef(accountRef);
            }
        }

        /// <summary>
        /// Builds the callback for the two-argument startNewSession override.
        /// </summary>
        static Delegate GetStartNewSession_Ljava_lang_String_Landroid_content_Context_Handler()
        {
            if (cb_startNewSession_Ljava_lang_String_Landroid_content_Context_ == null)
                cb_startNewSession_Ljava_lang_String_Landroid_content_Context_ = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, IntPtr, IntPtr>)n_StartNewSession_Ljava_lang_String_Landroid_content_Context_);
            return cb_startNewSession_Ljava_lang_String_Landroid_content_Context_;
        }

        /// <summary>
        /// Converts the borrowed string and Context and calls the managed two-argument
        /// StartNewSession.
        /// </summary>
        static void n_StartNewSession_Ljava_lang_String_Landroid_content_Context_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0, IntPtr native_p1)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string accountId = JNIEnv.GetString(native_p0, JniHandleOwnership.DoNotTransfer);
            Context context = Java.Lang.Object.GetObject<Context>(native_p1, JniHandleOwnership.DoNotTransfer);
            tracker.StartNewSession(accountId, context);
        }

        /// <summary>
        /// Same argument shape as the two-argument Start, but bound to Java startNewSession and not
        /// marked Obsolete.
        /// </summary>
        [Register("startNewSession", "(Ljava/lang/String;Landroid/content/Context;)V", "GetStartNewSession_Ljava_lang_String_Landroid_content_Context_Handler")]
        public virtual unsafe void StartNewSession(string p0, Context p1)
        {
            if (id_startNewSession_Ljava_lang_String_Landroid_content_Context_ == IntPtr.Zero)
                id_startNewSession_Ljava_lang_String_Landroid_content_Context_ = JNIEnv.GetMethodID(class_ref, "startNewSession", "(Ljava/lang/String;Landroid/content/Context;)V");

            // Creates the only local reference this call needs, for the string. The finally block
            // frees it.
            IntPtr accountRef = JNIEnv.NewString(p0);
            try {
                JValue* args = stackalloc JValue[2];
                args[0] = new JValue(accountRef);
                args[1] = new JValue((IJavaObject)p1);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_startNewSession_Ljava_lang_String_Landroid_content_Context_, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "startNewSession", "(Ljava/lang/String;Landroid/content/Context;)V"), args);
            } finally {
                JNIEnv.DeleteLocalRef(accountRef);
            }
        }

        /// <summary>
        /// Builds the callback for the three-argument startNewSession, with an int between the
        /// string and the Context.
        /// </summary>
        static Delegate GetStartNewSession_Ljava_lang_String_ILandroid_content_Context_Handler()
        {
            if (cb_startNewSession_Ljava_lang_String_ILandroid_content_Context_ == null)
                cb_startNewSession_Ljava_lang_String_ILandroid_content_Context_ = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, IntPtr, int, IntPtr>)n_StartNewSession_Ljava_lang_String_ILandroid_content_Context_);
            return cb_startNewSession_Ljava_lang_String_ILandroid_content_Context_;
        }

        /// <summary>
        /// Forwards the string, the int and the Context to the managed three-argument
        /// StartNewSession.
        /// </summary>
        static void n_StartNewSession_Ljava_lang_String_ILandroid_content_Context_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0, int p1, IntPtr native_p2)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string accountId = JNIEnv.GetString(native_p0, JniHandleOwnership.DoNotTransfer);
            Context context = Java.Lang.Object.GetObject<Context>(native_p2, JniHandleOwnership.DoNotTransfer);
            tracker.StartNewSession(accountId, p1, context);
        }

        /// <summary>
        /// Sends string, int and Context to Java startNewSession and frees the string's local
        /// reference afterwards.
        /// </summary>
        [Register("startNewSession", "(Ljava/lang/String;ILandroid/content/Context;)V", "GetStartNewSession_Ljava_lang_String_ILandroid_content_Context_Handler")]
        public virtual unsafe void StartNewSession(string p0, int p1, Context p2)
        {
            if (id_startNewSession_Ljava_lang_String_ILandroid_content_Context_ == IntPtr.Zero)
                id_startNewSession_Ljava_lang_String_ILandroid_content_Context_ = JNIEnv.GetMethodID(class_ref, "startNewSession", "(Ljava/lang/String;ILandroid/content/Context;)V");

            IntPtr accountRef = JNIEnv.NewString(p0);
            try {
                JValue* args = stackalloc JValue[3];
                args[0] = new JValue(accountRef);
                args[1] = new JValue(p1);
                args[2] = new JValue((IJavaObject)p2);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_startNewSession_Ljava_lang_String_ILandroid_content_Context_, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "startNewSession", "(Ljava/lang/String;ILandroid/content/Context;)V"), args);
            } finally {
                JNIEnv.DeleteLocalRef(accountRef);
            }
        }

        /// <summary>
        /// Builds the callback for a managed override of the Obsolete stop method.
        /// </summary>
        static Delegate GetStopHandler()
        {
            if (cb_stop == null)
                cb_stop = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr>)n_Stop);
            return cb_stop;
        }

        /// <summary>
        /// Calls the managed Stop on the resolved peer. There are no arguments to convert.
        /// </summary>
        static void n_Stop(IntPtr jnienv, IntPtr native__this)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.Stop();
        }

        /// <summary>
        /// Obsolete, like both Start overloads. It still forwards to Java stop with no arguments.
        /// </summary>
        [Obsolete("deprecated")]
        [Register("stop", "()V", "GetStopHandler")]
        public virtual void Stop()
        {
            if (id_stop == IntPtr.Zero)
                id_stop = JNIEnv.GetMethodID(class_ref, "stop", "()V");

            if (GetType() == ThresholdType)
                JNIEnv.CallVoidMethod(Handle, id_stop);
            else
                JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "stop", "()V"));
        }

        /// <summary>
        /// Builds the callback for a managed override of stopSession.
        /// </summary>
        static Delegate GetStopSessionHandler()
        {
            if (cb_stopSession == null)
                cb_stopSession = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr>)n_StopSession);
            return cb_stopSession;
        }

        /// <summary>
        /// Forwards Java's stopSession call to the managed StopSession of the peer.
        /// </summary>
        static void n_StopSession(IntPtr jnienv, IntPtr native__this)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.StopSession();
        }

        /// <summary>
        /// Takes no arguments, so it uses the overloads without an argument pointer, as Stop does.
        /// </summary>
        [Register("stopSession", "()V", "GetStopSessionHandler")]
        public virtual void StopSession()
        {
            if (id_stopSession == IntPtr.Zero)
                id_stopSession = JNIEnv.GetMethodID(class_ref, "stopSession", "()V");

            if (GetType() == ThresholdType)
                JNIEnv.CallVoidMethod(Handle, id_stopSession);
            else
                JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "stopSession", "()V"));
        }

        /// <summary>
        /// Builds the callback for trackEvent, whose delegate carries three string references and a
        /// trailing int.
        /// </summary>
        static Delegate GetTrackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_IHandler()
        {
            if (cb_trackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I == null)
                cb_trackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int>)n_TrackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I);
            return cb_trackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I;
        }

        /// <summary>
        /// Converts the three borrowed strings in order, then passes them and the int to the
        /// managed TrackEvent.
        /// </summary>
        static void n_TrackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I(IntPtr jnienv, IntPtr native__this, IntPtr native_p0, IntPtr native_p1, IntPtr native_p2, int p3)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string category = JNIEnv.GetString(native_p0, JniHandleOwnership.DoNotTransfer);
            string action = JNIEnv.GetString(native_p1, JniHandleOwnership.DoNotTransfer);
            string label = JNIEnv.GetString(native_p2, JniHandleOwnership.DoNotTransfer);
            tracker.TrackEvent(category, action, label, p3);
        }

        /// <summary>
        /// Sends three strings and an int to Java trackEvent. Three local references are created
        /// and all three are freed afterwards.
        /// </summary>
        [Register("trackEvent", "(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;I)V", "GetTrackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_IHandler")]
        public virtual unsafe void TrackEvent(string p0, string p1, string p2, int p3)
        {
            if (id_trackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I == IntPtr.Zero)
                id_trackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I = JNIEnv.GetMethodID(class_ref, "trackEvent", "(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;I)V");

            // All three references exist at once while Java reads them, so they are freed only in
            // the finally block.
            IntPtr categoryRef = JNIEnv.NewString(p0);
            IntPtr actionRef = JNIEnv.NewString(p1);
            IntPtr labelRef = JNIEnv.NewString(p2);
            try {
                // Four slots, ordered String, String, String, int, as in the registered signature.
                JValue* args = stackalloc JValue[4];
                args[0] = new JValue(categoryRef);
                args[1] = new JValue(actionRef);
                args[2] = new JValue(labelRef);
                args[3] = new JValue(p3);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_trackEvent_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_I, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "trackEvent", "(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;I)V"), args);
            } finally {
                // Frees every string reference the method created, on both the normal and the
                // exceptional path.
                JNIEnv.DeleteLocalRef(categoryRef);
                JNIEnv.DeleteLocalRef(actionRef);
                JNIEnv.DeleteLocalRef(labelRef);
            }
        }

        /// <summary>
        /// Builds the callback for a managed override of trackPageView.
        /// </summary>
        static Delegate GetTrackPageView_Ljava_lang_String_Handler()
        {
            if (cb_trackPageView_Ljava_lang_String_ == null)
                cb_trackPageView_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr, IntPtr>)n_TrackPageView_Ljava_lang_String_);
            return cb_trackPageView_Ljava_lang_String_;
        }

        /// <summary>
        /// Converts the borrowed page string and calls the managed TrackPageView.
        /// </summary>
        static void n_TrackPageView_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string page = JNIEnv.GetString(native_p0, JniHandleOwnership.DoNotTransfer);
            tracker.TrackPageView(page);
        }

        /// <summary>
        /// Sends one string to Java trackPageView and frees its local reference afterwards.
        /// </summary>
        [Register("trackPageView", "(Ljava/lang/String;)V", "GetTrackPageView_Ljava_lang_String_Handler")]
        public virtual unsafe void TrackPageView(string p0)
        {
            if (id_trackPageView_Ljava_lang_String_ == IntPtr.Zero)
                id_trackPageView_Ljava_lang_String_ = JNIEnv.GetMethodID(class_ref, "trackPageView", "(Ljava/lang/String;)V");

            // The single local reference made here must outlive the JNI call but no longer, which
            // is why it is freed in finally.
            IntPtr pageRef = JNIEnv.NewString(p0);
            try {
                JValue* args = stackalloc JValue[1];
                args[0] = new JValue(pageRef);
                if (GetType() == ThresholdType)
                    JNIEnv.CallVoidMethod(Handle, id_trackPageView_Ljava_lang_String_, args);
                else
                    JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "trackPageView", "(Ljava/lang/String;)V"), args);
            } finally {
                JNIEnv.DeleteLocalRef(pageRef);
            }
        }

        /// <summary>
        /// Builds the callback for a managed override of trackTransactions.
        /// </summary>
        static Delegate GetTrackTransactionsHandler()
        {
            if (cb_trackTransactions == null)
                cb_trackTransactions = JNINativeWrapper.CreateDelegate((Action<IntPtr, IntPtr>)n_TrackTransactions);
            return cb_trackTransactions;
        }

        /// <summary>
        /// Calls the managed TrackTransactions on the peer Java passed in.
        /// </summary>
        static void n_TrackTransactions(IntPtr jnienv, IntPtr native__this)
        {
            GoogleAnalyticsTracker tracker = Java.Lang.Object.GetObject<GoogleAnalyticsTracker>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            tracker.TrackTransactions();
        }

        /// <summary>
        /// Forwards to Java trackTransactions with no arguments. Any state it works on sits in the
        /// Java object.
        /// </summary>
        [Register("trackTransactions", "()V", "GetTrackTransactionsHandler")]
        public virtual void TrackTransactions()
        {
            if (id_trackTransactions == IntPtr.Zero)
                id_trackTransactions = JNIEnv.GetMethodID(class_ref, "trackTransactions", "()V");

            if (GetType() == ThresholdType)
                JNIEnv.CallVoidMethod(Handle, id_trackTransactions);
            else
                JNIEnv.CallNonvirtualVoidMethod(Handle, ThresholdClass, JNIEnv.GetMethodID(ThresholdClass, "trackTransactions", "()V"));
        }

        /// <summary>
        /// Wraps the Java nested class GoogleAnalyticsTracker$DispatcherCallbacks; the `$` is the
        /// JNI form of a nested class name. It is sealed and has empty handler names, so Java never
        /// calls back into it and every call goes one way.
        /// </summary>
        [Register("com/google/android/apps/analytics/GoogleAnalyticsTracker$DispatcherCallbacks", DoNotGenerateAcw = true)]
        public sealed class DispatcherCallbacks : Java.Lang.Object
        {
            /// <summary>
            /// This type keeps its own class handle and method IDs, separate from the outer
            /// class's, because it binds a different Java class.
            /// </summary>
            internal static IntPtr java_class_handle;
            static IntPtr id_dispatchFinished;
            static IntPtr id_hitDispatched_J;

            /// <summary>
            /// Resolves the nested class once by its `$` name and caches it in this type's own
            /// java_class_handle.
            /// </summary>
            internal static IntPtr class_ref {
                get { return JNIEnv.FindClass("com/google/android/apps/analytics/GoogleAnalyticsTracker$DispatcherCallbacks", ref java_class_handle); }
            }

            /// <summary>
            /// Overridden to keep the runtime's wrapper rules consistent, although the sealed type
            /// never needs a nonvirtual call.
            /// </summary>
            protected override IntPtr ThresholdClass {
                get { return class_ref; }
            }

            protected override Type ThresholdType {
                get { return typeof(GoogleAnalyticsTracker.DispatcherCallbacks); }
            }

            /// <summary>
            /// Internal, so only this assembly or the runtime can wrap an existing Java object of
            /// this class.
            /// </summary>
            internal DispatcherCallbacks(IntPtr javaReference, JniHandleOwnership transfer)
                : base(javaReference, transfer)
            {
            }

            /// <summary>
            /// The empty third Register argument means no handler exists, so a Java call to
            /// dispatchFinished is never routed back into managed code.
            /// </summary>
            [Register("dispatchFinished", "()V", "")]
            public void DispatchFinished()
            {
                if (id_dispatchFinished == IntPtr.Zero)
                    id_dispatchFinished = JNIEnv.GetMethodID(class_ref, "dispatchFinished", "()V");
                // Always a plain virtual call. No subclass can exist, so no ThresholdType check is
                // made.
                JNIEnv.CallVoidMethod(Handle, id_dispatchFinished);
            }

            /// <summary>
            /// Bound to Java hitDispatched, which takes a 64-bit long, signature letter J.
            /// </summary>
            [Register("hitDispatched", "(J)V", "")]
            public unsafe void HitDispatched(long p0)
            {
                if (id_hitDispatched_J == IntPtr.Zero)
                    id_hitDispatched_J = JNIEnv.GetMethodID(class_ref, "hitDispatched", "(J)V");

                // One stack slot holds the long. The JValue(long) constructor fills the jlong
                // member that `(J)V` expects.
                JValue* args = stackalloc JValue[1];
                args[0] = new JValue(p0);
                JNIEnv.CallVoidMethod(Handle, id_hitDispatched_J, args);
            }
        }
    }
}
