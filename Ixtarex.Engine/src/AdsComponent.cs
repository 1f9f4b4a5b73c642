/*
 * Wraps a native ads object whose handle is created in the constructor and passed as the first
 * argument of every native call. Native code calls back through three static delegates, which
 * forward to static public events, so callbacks are shared by all instances rather than tied to
 * one. Between OnStart and OnStop the component listens to CRM point cuts, CRM data updates and
 * the loading menu, and reacts by hiding the banner or fullscreen ad or by force-hiding an invalid
 * popup. Dispose or the finalizer destroys the native object once. The constructor also points the
 * inherited property table at the "Ads" table.
 */
using System;
using System.Runtime.InteropServices;

using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [KeepInHeadlessMode(true)]
    public class AdsComponent : PropertyTableComponent, IDisposable, INativeReference
    {
        /// <summary>
        /// Values are cast to int and sent to native code, so each number has to stay in step with
        /// the native side.
        /// </summary>
        public enum AdsType
        {
            ADS_TYPE_NONE = 0,
            WELCOME_SCREEN = 1,
            BANNER = 2,
            INTERSTITIAL = 3,
            INCENTIVIZED_VIDEO = 4,

            // Names other versions use for the values above.
            Video = INCENTIVIZED_VIDEO,
            /// <summary>
            /// An alias shares its target's number, so for example AdsType.Banner and BANNER both
            /// reach native code as 2.
            /// </summary>
            Banner = BANNER,
            Interstitial = INTERSTITIAL,
        };

        /// <summary>
        /// Native code calls this with whether the reward was delivered; it is exposed through
        /// OnGetAdsRewardCallBackEvent.
        /// </summary>
        public delegate void OnAdsRewardCallback(bool delivered);
        public delegate void OnResignIncentivizedVideo();
        /// <summary>
        /// This is the raw native signature; subscribers of OnVideoAdsButtonUpdatedEvent instead
        /// get both values packed into one ButtonUpdatedEventArgs.
        /// </summary>
        public delegate void OnVideoAdsButtonUpdated(bool canShowButton, string rewardType);
        public delegate void OnVideoAdsButtonUpdatedEventProc(ButtonUpdatedEventArgs arg);

        /// <summary>
        /// Every import here uses the cdecl convention and takes the native handle as its first
        /// argument, except Construct, which returns that handle.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "AdsComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AdsComponent_Destruct(IntPtr self);

        /// <summary>
        /// The three callbacks handed over here are stored on the native side and invoked later.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "AdsComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr AdsComponent_Construct(OnAdsRewardCallback onAdsReward, OnVideoAdsButtonUpdated onVideoAdsButtonUpdated, OnResignIncentivizedVideo onResignIncentivizedVideo);

        [DllImport("nativeengine", EntryPoint = "AdsComponent_HideBanner_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AdsComponent_HideBanner_private(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "AdsComponent_HideFullscreenAd_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AdsComponent_HideFullscreenAd_private(IntPtr self);

        /// <summary>
        /// U1 marshals the bool as a single byte in both directions.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "AdsComponent_IsAdsTypeEnabled_private", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AdsComponent_IsAdsTypeEnabled_private(IntPtr self, int adsType);

        [DllImport("nativeengine", EntryPoint = "AdsComponent_EnableAdsType_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AdsComponent_EnableAdsType_private(IntPtr self, int adsType, [MarshalAs(UnmanagedType.U1)] bool action);

        [DllImport("nativeengine", EntryPoint = "AdsComponent_GetAge", CallingConvention = CallingConvention.Cdecl)]
        private static extern int AdsComponent_GetAge(IntPtr self);

        /// <summary>
        /// The returned pointer is read as an ANSI string by the Gender property.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "AdsComponent_GetGender", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr AdsComponent_GetGender(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "AdsComponent_SetAge_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AdsComponent_SetAge_private(IntPtr self, int age, string gender, [MarshalAs(UnmanagedType.U1)] bool doRequest);

        [DllImport("nativeengine", EntryPoint = "AdsComponent_GetAdsEnabled", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AdsComponent_GetAdsEnabled(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "AdsComponent_SetAdsEnabled", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AdsComponent_SetAdsEnabled(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool enabled);

        [DllImport("nativeengine", EntryPoint = "AdsComponent_ShowFreeCash_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AdsComponent_ShowFreeCash_private(IntPtr self);

        /// <summary>
        /// The returned string is native memory; GetActivePopupId copies it and then releases it
        /// with MoreMarshal.DestroyNativeString.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "AdsComponent_GetActivePopupId_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr AdsComponent_GetActivePopupId_private(IntPtr self);

        /// <summary>
        /// Handle from AdsComponent_Construct; zero means it was never set or has been destroyed,
        /// which CloseHandle checks.
        /// </summary>
        [DoNotSerialize]
        private IntPtr self;
        /// <summary>
        /// Set by Dispose2 so that teardown happens only once, whether dispose or the finalizer
        /// comes first.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Held in static fields so the delegates stay referenced for as long as the type is
        /// loaded, because native code keeps their function pointers after construction; every
        /// instance passes these same three.
        /// </summary>
        private static OnAdsRewardCallback OnGetAdsRewardCBDelegate = new OnAdsRewardCallback(OnGetAdsRewardNativeCallBack);
        private static OnVideoAdsButtonUpdated OnButtonUpdateCBDelegate = new OnVideoAdsButtonUpdated(OnVideoAdsButtonUpdatedNativeCallback);
        private static OnResignIncentivizedVideo OnResignIncentivizedVideoDelegate = new OnResignIncentivizedVideo(OnResignIncentivizedVideoNativeCallback);
        
        /// <summary>
        /// Compared with the location of each CRM point cut; the constructor sets it to
        /// "exit_section" and only this class can change it.
        /// </summary>
        public string PointCutTypeToHideBanner { get; private set; }

        /// <summary>
        /// Static, so a subscriber hears rewards from any AdsComponent instance.
        /// </summary>
        public static event OnAdsRewardCallback OnGetAdsRewardCallBackEvent;

        /// <summary>
        /// Marks the static method as a target that native code may call back into, which is why
        /// all three callbacks are static.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(OnAdsRewardCallback))]
        private static void OnGetAdsRewardNativeCallBack(bool delivered)
        {
            // With no subscribers the callback is dropped.
            if (OnGetAdsRewardCallBackEvent != null)
                OnGetAdsRewardCallBackEvent(delivered);
        }

        public static event OnVideoAdsButtonUpdatedEventProc OnVideoAdsButtonUpdatedEvent;

        [MonoTouch.MonoPInvokeCallback(typeof(OnVideoAdsButtonUpdated))]
        private static void OnVideoAdsButtonUpdatedNativeCallback(bool canShowButton, string rewardType)
        {
            // The args object is only built when someone is listening.
            if (OnVideoAdsButtonUpdatedEvent != null)
            {
                ButtonUpdatedEventArgs args = new ButtonUpdatedEventArgs(canShowButton, rewardType);
                OnVideoAdsButtonUpdatedEvent(args);
            }
        }

        public static event Action OnResignIncentivizedVideoEvent;

        [MonoTouch.MonoPInvokeCallback(typeof(OnResignIncentivizedVideo))]
        private static void OnResignIncentivizedVideoNativeCallback()
        {
            if (OnResignIncentivizedVideoEvent != null)
                OnResignIncentivizedVideoEvent();
        }

        /// <summary>
        /// The base PropertyTableComponent constructor has already run before this body executes.
        /// </summary>
        public AdsComponent()
        {
            // ConstructNative is virtual, so an override runs here, before a derived class's
            // constructor body.
            ConstructNative(OnGetAdsRewardCBDelegate, OnButtonUpdateCBDelegate, OnResignIncentivizedVideoDelegate);

            // Assigning the path loads the database through the DatabasePath setter, and assigning
            // Table then resolves the "Ads" table and refreshes the property references.
            DatabasePath = "Design/Siege_Data.xls";
            Table = "Ads";
            PointCutTypeToHideBanner = "exit_section";
        }

        // 'adsType' should match with AdsType ENUM defined in NativeEngine
        public bool IsAdsTypeEnabled(AdsType adsType)
        {
            // Aliases convert to the same int, so querying Video or INCENTIVIZED_VIDEO asks about
            // type 4.
            return IsAdsTypeEnabled_private((int)adsType);
        }

        // 'adsType' should match with AdsType ENUM defined in NativeEngine
        public void EnableAdsType(AdsType adsType, bool action)
        {
            EnableAdsType_private((int)adsType, action);
        }

        /// <summary>
        /// Age, gender and doRequest go straight to native code; doRequest defaults to true.
        /// </summary>
        public void SetAge(int age, string gender, bool doRequest = true)
        {
            SetAge_private(age, gender, doRequest);
        }
        
        public override void OnStart()
        {
            // The base OnStart reloads the database from DatabasePath and refreshes the table
            // before the subscriptions are added.
            base.OnStart();

            Scene.CRM.OnPointCut += CRM_OnPointCut;
            Scene.CRM.OnCRMDataSet += CRM_OnCRMDataSet;
            GameApplication.Instance.LoadingMenuStarted += Game_OnLoadingMenuStarted;
        }

        public override void OnStop()
        {
            base.OnStop();

            // Removes exactly the three handlers that OnStart added, then hides the banner.
            Scene.CRM.OnPointCut -= CRM_OnPointCut;
            Scene.CRM.OnCRMDataSet -= CRM_OnCRMDataSet;
            GameApplication.Instance.LoadingMenuStarted -= Game_OnLoadingMenuStarted;
            HideBanner_private();
        }

        /// <summary>
        /// Only a point cut whose location equals PointCutTypeToHideBanner (by default
        /// "exit_section") has an effect; it closes the fullscreen ad first and then the banner.
        /// </summary>
        private void CRM_OnPointCut(string location, string value)
        {
            if (location == PointCutTypeToHideBanner)
            {
                HideFullscreenAd_private();
                HideBanner_private();
            }
        }

        void Game_OnLoadingMenuStarted(object caller, EventArgs args)
        {
            HideBanner_private();
        }

        /// <summary>
        /// Copies the native string into a managed one before freeing it; freeing first would read
        /// released memory.
        /// </summary>
        string GetActivePopupId()
        {
            IntPtr v = GetActivePopupId_private();
            string r = MoreMarshal.NativeStringToString(v);
            MoreMarshal.DestroyNativeString(v);
            return r;
        }

        /// <summary>
        /// Runs whenever CRM data is set: if native code reports an active popup id that the CRM no
        /// longer accepts, the popup is forced closed.
        /// </summary>
        void CRM_OnCRMDataSet(CRMComponent crm)
        {
            string popupId = GetActivePopupId();
            // A null or empty id means no popup is active, so there is nothing to check.
            if (string.IsNullOrEmpty(popupId))
                return;

            if (!Scene.CRM.IsPopupValid(popupId))
                Scene.CRM.ForceHidePopUp();
        }

        /// <summary>
        /// Explicit implementation, so the handle is reached only through an INativeReference cast,
        /// as every wrapper below does.
        /// </summary>
        [DoNotSerialize]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Raised only on explicit disposal, never from the finalizer.
        /// </summary>
        protected event Action Disposing;

        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// The zero check together with the reset makes this repeatable: a second call does not
        /// destroy the native object again.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero)
            {
                AdsComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Passes true so that Disposing handlers run, then suppresses the finalizer because the
        /// native object is already gone.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// Managed handlers run only when disposing is true, while the native handle is closed on
        /// both paths; the disposed flag makes every later call do nothing.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Action handler = Disposing;
                    if (handler != null)
                        handler();
                }
                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// Passes false so that no managed event handlers are invoked during finalization.
        /// </summary>
        ~AdsComponent()
        {
            Dispose2(false);
        }

        protected virtual void ConstructNative(OnAdsRewardCallback onAdsReward, OnVideoAdsButtonUpdated onVideoAdsButtonUpdated, OnResignIncentivizedVideo onResignIncentivizedVideo)
        {
            InitSelf(AdsComponent_Construct(onAdsReward, onVideoAdsButtonUpdated, onResignIncentivizedVideo));
        }

        protected void HideBanner_private()
        {
            AdsComponent_HideBanner_private(((INativeReference)this).Self);
        }

        protected void HideFullscreenAd_private()
        {
            AdsComponent_HideFullscreenAd_private(((INativeReference)this).Self);
        }

        protected bool IsAdsTypeEnabled_private(int adsType)
        {
            return AdsComponent_IsAdsTypeEnabled_private(((INativeReference)this).Self, adsType);
        }

        protected void EnableAdsType_private(int adsType, [MarshalAs(UnmanagedType.U1)] bool action)
        {
            AdsComponent_EnableAdsType_private(((INativeReference)this).Self, adsType, action);
        }

        protected void SetAge_private(int age, string gender, [MarshalAs(UnmanagedType.U1)] bool doRequest)
        {
            AdsComponent_SetAge_private(((INativeReference)this).Self, age, gender, doRequest);
        }

        protected void ShowFreeCash_private()
        {
            AdsComponent_ShowFreeCash_private(((INativeReference)this).Self);
        }

        protected IntPtr GetActivePopupId_private()
        {
            return AdsComponent_GetActivePopupId_private(((INativeReference)this).Self);
        }

        /// <summary>
        /// Reads the native ANSI string again on every get.
        /// </summary>
        public string Gender
        {
            get { return Marshal.PtrToStringAnsi(AdsComponent_GetGender(((INativeReference)this).Self)); }
        }

        [PassCheckSum]
        public int Age
        {
            // Read from native code each time, with no cached value.
            get { return AdsComponent_GetAge(((INativeReference)this).Self); }
        }

        [PassCheckSum]
        public bool AdsEnabled
        {
            // Both accessors go straight to native code, so the value lives only on the native
            // side.
            get { return AdsComponent_GetAdsEnabled(((INativeReference)this).Self); }
            set { AdsComponent_SetAdsEnabled(((INativeReference)this).Self, value); }
        }
    }
}
