/*
 * Exposes a native tracking and local-storage module to managed code as static methods, each
 * forwarding to a Cdecl export of the "nativeengine" library. Most wrappers pass their arguments
 * straight through. String results come back as native pointers and are copied into managed
 * strings. The few methods with real logic either serialize a managed object to JSON with JsonFx
 * before the call, or parse JSON text that native code returns. The class keeps no managed state,
 * so every stored number, string, key and frame id lives on the native side, and native code can
 * call back into managed code only through the delegates given to SetCallsFromNativeToManaged.
 */
namespace Ixtarex.Engine
{
    using JsonFx.Json;
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The class has no instance members, so it is only used through its static methods. It is not
    /// sealed, which means its protected _private wrappers can be called from subclasses as well as
    /// from inside the class.
    /// </summary>
    public class BITrackingManager
    {
        /// <summary>
        /// Every import names the same library and the Cdecl convention, so the caller clears the
        /// stack after each call. The library is loaded on the first call of any import and throws
        /// DllNotFoundException if it cannot be found. A missing export throws
        /// EntryPointNotFoundException only when that particular method is first called.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SaveLocalStorage", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SaveLocalStorage();
        /// <summary>
        /// The import returns a raw pointer rather than a string, so the wrapper decides how to
        /// read it. GetCredential copies the text with Marshal.PtrToStringAnsi, and a zero pointer
        /// becomes null rather than an empty string.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetCredential", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr BITrackingManager_GetCredential();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetCredentialTypeName", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr BITrackingManager_GetCredentialTypeName();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetCredentialType", CallingConvention=CallingConvention.Cdecl)]
        private static extern uint BITrackingManager_GetCredentialType();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetLanguageId", CallingConvention=CallingConvention.Cdecl)]
        private static extern uint BITrackingManager_GetLanguageId();
        /// <summary>
        /// U1 reads the result as a single byte, where zero is false and any other value is true.
        /// Without it the marshaler would expect a four-byte Win32 BOOL. The same rule holds for
        /// every bool import and bool argument that carries U1 below.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_IsInFirstLaunch", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BITrackingManager_IsInFirstLaunch();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetLastIAPContentID", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr BITrackingManager_GetLastIAPContentID();
        /// <summary>
        /// LPStr copies battleId into a null-terminated ANSI buffer that exists only for the
        /// duration of the call, so native code must make its own copy to keep the text. A null
        /// battleId arrives as a null pointer. Characters outside the ANSI code page may not
        /// survive the conversion.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SaveAttackStartFrameId", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SaveAttackStartFrameId([MarshalAs(UnmanagedType.LPStr)] string battleId, int FrameId);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SaveAttackEndFrameId", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SaveAttackEndFrameId([MarshalAs(UnmanagedType.LPStr)] string battleId, int FrameId);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_DeleteAttackFrameIdData", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_DeleteAttackFrameIdData([MarshalAs(UnmanagedType.LPStr)] string battleId);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetAttackStartFrameId", CallingConvention=CallingConvention.Cdecl)]
        private static extern int BITrackingManager_GetAttackStartFrameId([MarshalAs(UnmanagedType.LPStr)] string battleId);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetAttackEndFrameId", CallingConvention=CallingConvention.Cdecl)]
        private static extern int BITrackingManager_GetAttackEndFrameId([MarshalAs(UnmanagedType.LPStr)] string battleId);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_OnApplicationEnterForeground", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_OnApplicationEnterForeground();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_OnApplicationEnterBackground", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_OnApplicationEnterBackground();
        /// <summary>
        /// Both strings are marshaled separately as ANSI, so a caller must pass them in battleId,
        /// timeStamp order; swapping them still compiles because both are string.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_HasBattleId", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BITrackingManager_HasBattleId([MarshalAs(UnmanagedType.LPStr)] string battleId, [MarshalAs(UnmanagedType.LPStr)] string timeStamp);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_HasLocalStorageSavedNumber", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BITrackingManager_HasLocalStorageSavedNumber([MarshalAs(UnmanagedType.LPStr)] string key);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_RemoveLocalStorageSavedNumber", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BITrackingManager_RemoveLocalStorageSavedNumber([MarshalAs(UnmanagedType.LPStr)] string key);
        /// <summary>
        /// The int and uint setters use two distinct exports, so the C# overloads of
        /// SetLocalStorageSavedNumber can keep a signed or unsigned value without a cast through
        /// the other type.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SetLocalStorageSavedNumber", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SetLocalStorageSavedNumber([MarshalAs(UnmanagedType.LPStr)] string key, int value);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SetLocalStorageSavedNumber0", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SetLocalStorageSavedNumber0([MarshalAs(UnmanagedType.LPStr)] string key, uint value);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SetLocalStorageSavedString", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SetLocalStorageSavedString([MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string value);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetLocalStorageSavedNumber", CallingConvention=CallingConvention.Cdecl)]
        private static extern int BITrackingManager_GetLocalStorageSavedNumber([MarshalAs(UnmanagedType.LPStr)] string key);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetLocalStorageSavedNumberUint", CallingConvention=CallingConvention.Cdecl)]
        private static extern uint BITrackingManager_GetLocalStorageSavedNumberUint([MarshalAs(UnmanagedType.LPStr)] string key);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetLocalStorageSavedString", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr BITrackingManager_GetLocalStorageSavedString([MarshalAs(UnmanagedType.LPStr)] string key);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_IsBanned", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BITrackingManager_IsBanned();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetLocalStorageSavedBool", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BITrackingManager_GetLocalStorageSavedBool([MarshalAs(UnmanagedType.LPStr)] string key);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetRequestedGraphicsVariant", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr BITrackingManager_GetRequestedGraphicsVariant();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetRequestedAudioVariant", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr BITrackingManager_GetRequestedAudioVariant();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetHdDataRequestOrigin", CallingConvention=CallingConvention.Cdecl)]
        private static extern int BITrackingManager_GetHdDataRequestOrigin();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_RequestGraphicsVariant", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_RequestGraphicsVariant(int whichGraphicsVariantId);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_RequestAudioVariant", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_RequestAudioVariant(int whichAudioVariantId);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_IsTransitioningToHdData", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BITrackingManager_IsTransitioningToHdData();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SetHdDataRequestOrigin", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SetHdDataRequestOrigin(int whichHdDataRequestOrigin);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackDownloadedHdData", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackDownloadedHdData();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_HasTrackingKey", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BITrackingManager_HasTrackingKey([MarshalAs(UnmanagedType.LPStr)] string key);
        /// <summary>
        /// Returns a pointer to JSON text. The public GetTrackingKey methods read that text and
        /// then hand the pointer to MoreMarshal.DestroyNativeString, so the pointer should not be
        /// used after that call.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetTrackingKey_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr BITrackingManager_GetTrackingKey_private([MarshalAs(UnmanagedType.LPStr)] string key);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_RemoveTrackingKey", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_RemoveTrackingKey([MarshalAs(UnmanagedType.LPStr)] string key);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SetNickNameActive", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SetNickNameActive([MarshalAs(UnmanagedType.LPStr)] string nickname);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SetHardCurrency", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SetHardCurrency(int hardCurrencyNewValue, int hardCurrencyOldValue);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackBanEvent", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackBanEvent([MarshalAs(UnmanagedType.U1)] bool banPlaced);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackConnectToFed", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackConnectToFed([MarshalAs(UnmanagedType.U1)] bool interactionResult);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackAnonymousTransferCodeGeneration", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackAnonymousTransferCodeGeneration([MarshalAs(UnmanagedType.LPStr)] string obtainedTransferCode, int httpStatusCode);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackAnonymousSharingActivationResult", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackAnonymousSharingActivationResult([MarshalAs(UnmanagedType.LPStr)] string usedTransferCode, int httpStatusCode);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_OnSceneLoaded", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_OnSceneLoaded();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackTutorialInteraction", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackTutorialInteraction(int stepID, int action);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackReachedMainMenu", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackReachedMainMenu();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackIapMenuCalled", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackIapMenuCalled();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackIapMenuLoaded", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackIapMenuLoaded();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackFriendsToLoad", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackFriendsToLoad();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackFriendsLoaded", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackFriendsLoaded();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_StartTrackingActionPhaseLoading", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_StartTrackingActionPhaseLoading();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_EndTrackingActionPhaseLoading", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_EndTrackingActionPhaseLoading();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_StartTrackingActionReconnect", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_StartTrackingActionReconnect();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_EndTrackingActionReconnect", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_EndTrackingActionReconnect();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackSinglePlayerConnectivity", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackSinglePlayerConnectivity([MarshalAs(UnmanagedType.U1)] bool success);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackMultiPlayerConnectivity", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackMultiPlayerConnectivity([MarshalAs(UnmanagedType.U1)] bool success);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackMatchmakingConnectivity", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackMatchmakingConnectivity([MarshalAs(UnmanagedType.U1)] bool success);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackMatchmakingTime", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackMatchmakingTime([MarshalAs(UnmanagedType.U1)] bool start);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackDlcStarted", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackDlcStarted();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackDlcFailed", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackDlcFailed();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackDlcSuccess", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackDlcSuccess();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_CheckDownloadState", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_CheckDownloadState(int state);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackJoinedTLE", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackJoinedTLE([MarshalAs(UnmanagedType.LPStr)] string id, int rev, uint gameMode, int progressIndex01, int progressIndex02, [MarshalAs(UnmanagedType.U1)] bool automaticJoin);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackOncePerDayTLE", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackOncePerDayTLE([MarshalAs(UnmanagedType.LPStr)] string id, int rev, uint gameMode, int progressIndex01, int progressIndex02);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackReachedTLE", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackReachedTLE([MarshalAs(UnmanagedType.LPStr)] string id, int rev, int milestone, uint gameMode, int progressIndex01, int progressIndex02);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_EnableGeoLocator", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_EnableGeoLocator();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_DisableGeoLocator", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_DisableGeoLocator();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_IsLocationValid", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BITrackingManager_IsLocationValid();
        /// <summary>
        /// Takes a raw address instead of a marshaled struct. Native code writes into caller-owned
        /// memory, which must be at least the size of LocationInfos, three doubles, 24 bytes.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetLocation", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_GetLocation(System.IntPtr ret);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SetMethodInfoData", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SetMethodInfoData([MarshalAs(UnmanagedType.LPStr)] string jsonData);
        /// <summary>
        /// Each delegate argument is marshaled as a native function pointer that native code can
        /// call later, after this call has returned.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SetCallsFromNativeToManaged", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SetCallsFromNativeToManaged(TrackInventoryFunction trackInventory, TrackNotificationFunction trackNotification, TrackNotificationLaunchResumeFunction trackNotificationLaunchResume, TrackWelcomeScreenRedirectionFunction trackWSRedirection, GetPlayerNicknameActiveFunction getPlayerNicknameActiveFunction, OnAskForInformation onAskForInformation, TrackSocialMessageFunction socialMessage);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_CheatTest", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_CheatTest();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_SetLocationRedirection", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_SetLocationRedirection(int location, int redirection, [MarshalAs(UnmanagedType.U1)] bool isWSRedirection, [MarshalAs(UnmanagedType.U1)] bool isDirectPurchase);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetLocationBeforePause", CallingConvention=CallingConvention.Cdecl)]
        private static extern uint BITrackingManager_GetLocationBeforePause();
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_GetTrackingId", CallingConvention=CallingConvention.Cdecl)]
        private static extern uint BITrackingManager_GetTrackingId([MarshalAs(UnmanagedType.LPStr)] string enumName, [MarshalAs(UnmanagedType.LPStr)] string valueName);
        /// <summary>
        /// Receives the JSON text that TrackEvent builds from a managed object; the event name and
        /// the JSON are marshaled as two separate ANSI strings.
        /// </summary>
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackEvent_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackEvent_private([MarshalAs(UnmanagedType.LPStr)] string eventName, [MarshalAs(UnmanagedType.LPStr)] string dataJson);
        [DllImportAttribute("nativeengine", EntryPoint="BITrackingManager_TrackServerEvent_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void BITrackingManager_TrackServerEvent_private([MarshalAs(UnmanagedType.LPStr)] string eventName, [MarshalAs(UnmanagedType.LPStr)] string fedId, [MarshalAs(UnmanagedType.LPStr)] string dataJson);
        /// <summary>
        /// Forwards without checking that StartTrackingActionPhaseLoading was called first; any
        /// pairing of start and end is left entirely to the native side.
        /// </summary>
        public static void EndTrackingActionPhaseLoading()
        {
            BITrackingManager_EndTrackingActionPhaseLoading();
        }

        /// <summary>
        /// Like the loading pair, this end call does nothing on the managed side to match it with
        /// StartTrackingActionReconnect.
        /// </summary>
        public static void EndTrackingActionReconnect()
        {
            BITrackingManager_EndTrackingActionReconnect();
        }

        /// <summary>
        /// Reads the frame id that SaveAttackEndFrameId stored under the same battleId. The id is
        /// matched by string, so the caller must pass exactly the same text used when saving.
        /// </summary>
        public static int GetAttackEndFrameId(string battleId) { return BITrackingManager_GetAttackEndFrameId(battleId); }
        public static int GetAttackStartFrameId(string battleId) { return BITrackingManager_GetAttackStartFrameId(battleId); }
        /// <summary>
        /// PtrToStringAnsi copies the bytes up to the first zero into a new managed string. If the
        /// native side returns a zero pointer, the result is null, so callers should check for null
        /// before using it.
        /// </summary>
        public static string GetCredential() { return Marshal.PtrToStringAnsi(BITrackingManager_GetCredential()); }
        public static string GetCredentialTypeName() { return Marshal.PtrToStringAnsi(BITrackingManager_GetCredentialTypeName()); }
        public static uint GetCredentialType() { return BITrackingManager_GetCredentialType(); }
        /// <summary>
        /// The int can be cast to HdDataRequestOrigin: for example, 1 gives
        /// REQUESTED_FROM_SETTINGS_MENU and -1 gives NO_STORED_REQUEST. An out-of-range value still
        /// casts without error, because C# enum casts are not checked.
        /// </summary>
        public static int GetHdDataRequestOrigin() { return BITrackingManager_GetHdDataRequestOrigin(); }
        public static uint GetLanguageId() { return BITrackingManager_GetLanguageId(); }
        /// <summary>
        /// Together with SaveAttackStartFrameId, this stores per-battle frame ids that the two
        /// getters read back and that DeleteAttackFrameIdData removes for one battleId.
        /// </summary>
        public static void SaveAttackEndFrameId(string battleId, int FrameId) { BITrackingManager_SaveAttackEndFrameId(battleId, FrameId); }
        public static void SaveAttackStartFrameId(string battleId, int FrameId) { BITrackingManager_SaveAttackStartFrameId(battleId, FrameId); }
        /// <summary>
        /// The storage setters in this class forward immediately. This is a separate export, and
        /// nothing in this class calls it on their behalf.
        /// </summary>
        public static void SaveLocalStorage() { BITrackingManager_SaveLocalStorage(); }
        public static void DeleteAttackFrameIdData(string battleId) { BITrackingManager_DeleteAttackFrameIdData(battleId); }
        public static string GetLastIAPContentID() { return Marshal.PtrToStringAnsi(BITrackingManager_GetLastIAPContentID()); }
        /// <summary>
        /// Pairs with the uint overload of SetLocalStorageSavedNumber. Reading through this getter
        /// avoids pushing a value above int.MaxValue through a signed int.
        /// </summary>
        public static uint GetLocalStorageSavedNumberUint(string key)
        {
            return BITrackingManager_GetLocalStorageSavedNumberUint(key);
        }

        /// <summary>
        /// Returns the byte-sized native bool through U1; a key with no stored value yields
        /// whatever the native function returns, unchecked here.
        /// </summary>
        public static bool GetLocalStorageSavedBool(string key) { return BITrackingManager_GetLocalStorageSavedBool(key); }
        /// <summary>
        /// Copied with PtrToStringAnsi like the other string getters, so a zero pointer from native
        /// code gives null.
        /// </summary>
        public static string GetLocalStorageSavedString(string key)
        {
            return Marshal.PtrToStringAnsi(BITrackingManager_GetLocalStorageSavedString(key));
        }
        /// <summary>
        /// Signed counterpart of GetLocalStorageSavedNumberUint. For example, a stored 4294967295
        /// read as int would surface as -1, so callers should use the getter that matches the
        /// setter they used.
        /// </summary>
        public static int GetLocalStorageSavedNumber(string key) { return BITrackingManager_GetLocalStorageSavedNumber(key); }
        public static bool IsBanned()
        {
            return BITrackingManager_IsBanned();
        }
        public static string GetRequestedAudioVariant() { return Marshal.PtrToStringAnsi(BITrackingManager_GetRequestedAudioVariant()); }
        public static string GetRequestedGraphicsVariant() { return Marshal.PtrToStringAnsi(BITrackingManager_GetRequestedGraphicsVariant()); }
        /// <summary>
        /// Untyped read of a JSON value stored under a tracking key. It makes three native calls in
        /// order: an existence check, a fetch of the JSON pointer, and a release of that pointer.
        /// </summary>
        public static object GetTrackingKey(string key)
        {
            // The existence check and the fetch are separate native calls, so the key is looked up
            // twice. An absent key returns null here without fetching anything.
            if (!HasTrackingKey(key))
            {
                return null;
            }
            IntPtr nativeJson = GetTrackingKey_private(key);
            // The native text is turned into a managed string before anything is released, so the
            // parser never reads from the native buffer.
            string json = MoreMarshal.NativeStringToString(nativeJson);
            JsonReader reader = new JsonReader(json);
            // With no target type, JsonFx builds its own untyped representation of the JSON, so
            // callers must test the runtime type of the result before casting it.
            object value = reader.Deserialize();
            // The pointer is released only after the JSON has been copied and parsed. Moving this
            // call earlier would pass an already released pointer to NativeStringToString.
            MoreMarshal.DestroyNativeString(nativeJson);
            return value;
        }
        /// <summary>
        /// Typed counterpart of GetTrackingKey, following the same check, fetch, copy, parse and
        /// release sequence, but deserializing straight into T.
        /// </summary>
        public static T GetTrackingKey<T>(string key)
        {
            if (!HasTrackingKey(key))
            {
                // An absent key gives default(T), for example 0 for int or null for a class. The
                // caller therefore cannot tell a missing key from a stored 0 without calling
                // HasTrackingKey first.
                return default(T);
            }
            IntPtr nativeJson = GetTrackingKey_private(key);
            string json = MoreMarshal.NativeStringToString(nativeJson);
            JsonReader reader = new JsonReader(json);
            // JsonFx maps the parsed JSON onto T; if the text does not fit T, any exception is
            // thrown here, before DestroyNativeString runs.
            T value = reader.Deserialize<T>();
            MoreMarshal.DestroyNativeString(nativeJson);
            return value;
        }
        /// <summary>
        /// Protected so that only this class and its subclasses handle the raw pointer, which has
        /// to be released after reading.
        /// </summary>
        protected static IntPtr GetTrackingKey_private(string key) { return BITrackingManager_GetTrackingKey_private(key); }
        /// <summary>
        /// Both names are passed as ANSI text, and the result is a uint produced entirely by the
        /// native side from that pair.
        /// </summary>
        public static uint GetTrackingId(string enumName, string valueName) { return BITrackingManager_GetTrackingId(enumName, valueName); }
        public static bool HasBattleId(string battleId, string timeStamp) { return BITrackingManager_HasBattleId(battleId, timeStamp); }
        public static bool HasLocalStorageSavedNumber(string key) { return BITrackingManager_HasLocalStorageSavedNumber(key); }
        public static bool HasTrackingKey(string key) { return BITrackingManager_HasTrackingKey(key); }
        public static bool IsInFirstLaunch() { return BITrackingManager_IsInFirstLaunch(); }
        public static bool IsLocationValid() { return BITrackingManager_IsLocationValid(); }
        public static bool IsTransitioningToHdData() { return BITrackingManager_IsTransitioningToHdData(); }
        /// <summary>
        /// Returns the native result unchanged; the method name suggests it reports whether a key
        /// was removed, but nothing here checks that.
        /// </summary>
        public static bool RemoveLocalStorageSavedNumber(string key) { return BITrackingManager_RemoveLocalStorageSavedNumber(key); }
        public static void RequestAudioVariant(int whichAudioVariantId) { BITrackingManager_RequestAudioVariant(whichAudioVariantId); }
        public static void RequestGraphicsVariant(int whichGraphicsVariantId) { BITrackingManager_RequestGraphicsVariant(whichGraphicsVariantId); }
        public static void SetHdDataRequestOrigin(int whichHdDataRequestOrigin) { BITrackingManager_SetHdDataRequestOrigin(whichHdDataRequestOrigin); }
        public static void TrackDownloadedHdData() { BITrackingManager_TrackDownloadedHdData(); }
        public static void OnApplicationEnterBackground() { BITrackingManager_OnApplicationEnterBackground(); }
        public static void OnApplicationEnterForeground() { BITrackingManager_OnApplicationEnterForeground(); }
        public static void OnSceneLoaded() { BITrackingManager_OnSceneLoaded(); }
        public static void RemoveTrackingKey(string key) { BITrackingManager_RemoveTrackingKey(key); }
        /// <summary>
        /// The wrapper keeps no reference to the seven delegates. Callers must keep each one
        /// reachable for as long as native code may call it, because the function pointer made from
        /// a delegate becomes invalid once the delegate is garbage-collected.
        /// </summary>
        public static void SetCallsFromNativeToManaged(TrackInventoryFunction trackInventory, TrackNotificationFunction trackNotification, TrackNotificationLaunchResumeFunction trackNotificationLaunchResume, TrackWelcomeScreenRedirectionFunction trackWSRedirection, GetPlayerNicknameActiveFunction getPlayerNicknameActiveFunction, OnAskForInformation onAskForInformation, TrackSocialMessageFunction socialMessage)
        {
            BITrackingManager_SetCallsFromNativeToManaged(trackInventory, trackNotification, trackNotificationLaunchResume, trackWSRedirection, getPlayerNicknameActiveFunction, onAskForInformation, socialMessage);
        }
        /// <summary>
        /// Overload resolution picks the export from the static type of value:
        /// SetLocalStorageSavedNumber("k", 5) takes this int path, while 5u takes the uint path
        /// below.
        /// </summary>
        public static void SetLocalStorageSavedNumber(string key, int value) { BITrackingManager_SetLocalStorageSavedNumber(key, value); }
        /// <summary>
        /// Routed to the separate uint export; use GetLocalStorageSavedNumberUint to read back
        /// values stored this way.
        /// </summary>
        public static void SetLocalStorageSavedNumber(string key, uint value) { BITrackingManager_SetLocalStorageSavedNumber0(key, value); }
        public static void SetLocalStorageSavedString(string key, string value) { BITrackingManager_SetLocalStorageSavedString(key, value); }
        /// <summary>
        /// The location and redirection values are passed as plain ints, and the two flags are
        /// passed as one-byte bools through U1.
        /// </summary>
        public static void SetLocationRedirection(int location, int redirection, bool isWSRedirection, bool isDirectPurchase) { BITrackingManager_SetLocationRedirection(location, redirection, isWSRedirection, isDirectPurchase); }
        public static void SetNickNameActive(string nickname) { BITrackingManager_SetNickNameActive(nickname); }
        /// <summary>
        /// The new value comes first and the old value second. Because both are int, swapping them
        /// at a call site compiles without any warning.
        /// </summary>
        public static void SetHardCurrency(int hardCurrencyNewValue, int hardCurrencyOldValue)
        {
            BITrackingManager_SetHardCurrency(hardCurrencyNewValue, hardCurrencyOldValue);
        }

        /// <summary>
        /// Unlike TrackEvent, this does no serialization: the caller must supply text that is
        /// already JSON, and it is forwarded unchanged.
        /// </summary>
        public static void SetMethodInfoData(string jsonData) { BITrackingManager_SetMethodInfoData(jsonData); }
        /// <summary>
        /// Forwards the transfer code and the HTTP status as given; neither value is checked or
        /// changed on the managed side.
        /// </summary>
        public static void TrackAnonymousSharingActivationResult(string usedTransferCode, int httpStatusCode) { BITrackingManager_TrackAnonymousSharingActivationResult(usedTransferCode, httpStatusCode); }
        public static void TrackAnonymousTransferCodeGeneration(string obtainedTransferCode, int httpStatusCode) { BITrackingManager_TrackAnonymousTransferCodeGeneration(obtainedTransferCode, httpStatusCode); }
        public static void TrackBanEvent(bool banPlaced) { BITrackingManager_TrackBanEvent(banPlaced); }
        public static void TrackConnectToFed(bool interactionResult) { BITrackingManager_TrackConnectToFed(interactionResult); }
        public static void TrackDlcFailed() { BITrackingManager_TrackDlcFailed(); }
        public static void TrackDlcStarted() { BITrackingManager_TrackDlcStarted(); }
        public static void TrackDlcSuccess() { BITrackingManager_TrackDlcSuccess(); }
        /// <summary>
        /// Serializes any object to JSON with JsonFx and sends it under eventName. Events that fail
        /// the guard below are dropped without any error or return value.
        /// </summary>
        public static void TrackEvent(string eventName, object data)
        {
            // An empty or null name, or null data, ends the call before any serialization or
            // native call, so nothing is tracked for it.
            if (string.IsNullOrEmpty(eventName) || data == null)
            {
                return;
            }
            StringBuilder json = new StringBuilder();
            // Disposing the writer at the end of the using block finishes its output into the
            // StringBuilder before json.ToString is read.
            using (JsonWriter writer = new JsonWriter(json))
            {
                // JsonFx decides which members of data are written. For example, an object whose
                // only public member is count = 3 becomes a JSON object along the lines of
                // {"count":3}.
                writer.Write(data);
            }
            TrackEvent_private(eventName, json.ToString());
        }
        protected static void TrackEvent_private(string eventName, string dataJson) { BITrackingManager_TrackEvent_private(eventName, dataJson); }
        public static void TrackFriendsLoaded() { BITrackingManager_TrackFriendsLoaded(); }
        public static void TrackFriendsToLoad() { BITrackingManager_TrackFriendsToLoad(); }
        public static void TrackIapMenuCalled() { BITrackingManager_TrackIapMenuCalled(); }
        public static void TrackIapMenuLoaded() { BITrackingManager_TrackIapMenuLoaded(); }
        public static void TrackJoinedTLE(string id, int rev, uint gameMode, int progressIndex01, int progressIndex02, bool automaticJoin) { BITrackingManager_TrackJoinedTLE(id, rev, gameMode, progressIndex01, progressIndex02, automaticJoin); }
        public static void TrackMatchmakingConnectivity(bool success) { BITrackingManager_TrackMatchmakingConnectivity(success); }
        public static void TrackMatchmakingTime(bool start) { BITrackingManager_TrackMatchmakingTime(start); }
        public static void TrackMultiPlayerConnectivity(bool success) { BITrackingManager_TrackMultiPlayerConnectivity(success); }
        public static void TrackOncePerDayTLE(string id, int rev, uint gameMode, int progressIndex01, int progressIndex02) { BITrackingManager_TrackOncePerDayTLE(id, rev, gameMode, progressIndex01, progressIndex02); }
        public static void TrackReachedMainMenu() { BITrackingManager_TrackReachedMainMenu(); }
        public static void TrackReachedTLE(string id, int rev, int milestone, uint gameMode, int progressIndex01, int progressIndex02) { BITrackingManager_TrackReachedTLE(id, rev, milestone, gameMode, progressIndex01, progressIndex02); }
        /// <summary>
        /// Same serialization path as TrackEvent, but with an extra fedId that is passed to native
        /// code alongside the JSON.
        /// </summary>
        public static void TrackServerEvent(string eventName, string fedId, object data)
        {
            // Only eventName and data are guarded. A null fedId is not rejected and reaches native
            // code as a null pointer.
            if (string.IsNullOrEmpty(eventName) || data == null)
            {
                return;
            }
            StringBuilder json = new StringBuilder();
            using (JsonWriter writer = new JsonWriter(json))
            {
                writer.Write(data);
            }
            // The JSON is complete here because the using block above has already disposed the
            // writer.
            TrackServerEvent_private(eventName, fedId, json.ToString());
        }
        protected static void TrackServerEvent_private(string eventName, string fedId, string dataJson) { BITrackingManager_TrackServerEvent_private(eventName, fedId, dataJson); }
        public static void TrackSinglePlayerConnectivity(bool success) { BITrackingManager_TrackSinglePlayerConnectivity(success); }
        /// <summary>
        /// The wrapper does not check whether a loading action is already being tracked; it simply
        /// starts another.
        /// </summary>
        public static void StartTrackingActionPhaseLoading() { BITrackingManager_StartTrackingActionPhaseLoading(); }
        public static void StartTrackingActionReconnect() { BITrackingManager_StartTrackingActionReconnect(); }
        /// <summary>
        /// Both arguments are plain ints whose meaning is set by the native side; nothing here
        /// limits their range.
        /// </summary>
        public static void TrackTutorialInteraction(int stepID, int action) { BITrackingManager_TrackTutorialInteraction(stepID, action); }
        public static void CheatTest() { BITrackingManager_CheatTest(); }
        /// <summary>
        /// The state is passed as a raw int with no managed enum or range check.
        /// </summary>
        public static void CheckDownloadState(int state) { BITrackingManager_CheckDownloadState(state); }
        public static void DisableGeoLocator() { BITrackingManager_DisableGeoLocator(); }
        public static void EnableGeoLocator() { BITrackingManager_EnableGeoLocator(); }
        /// <summary>
        /// Fills a LocationInfos by letting native code write straight into a local variable. The
        /// unsafe keyword is needed to take that variable's address.
        /// </summary>
        public static unsafe LocationInfos GetLocation()
        {
            // Starting from default means every field is 0.0. If native code writes nothing, the
            // caller gets latitude, longitude and altitude of 0, 0 and 0; IsLocationValid is the
            // separate check for whether a fix exists.
            LocationInfos location = default(LocationInfos);
            // The local lives on the stack and cannot be moved by the garbage collector, so its
            // address stays valid for the whole call without pinning.
            BITrackingManager_GetLocation((IntPtr)(&location));
            return location;
        }
        public static uint GetLocationBeforePause() { return BITrackingManager_GetLocationBeforePause(); }
        /// <summary>
        /// Mirrors the ints passed to SetHdDataRequestOrigin and returned by
        /// GetHdDataRequestOrigin; cast with (int) when calling them.
        /// </summary>
        public enum HdDataRequestOrigin
        {
            /// <summary>
            /// The only negative member, marking the absence of a stored origin.
            /// </summary>
            NO_STORED_REQUEST = -1,
            REQUESTED_AT_INITIALISATION = 0,
            REQUESTED_FROM_SETTINGS_MENU = 1,
            REQUESTED_AFTER_TUTORIAL = 2,
            /// <summary>
            /// Equals the number of real origins, 0 through 2, so it works as a loop bound or array
            /// size rather than as an origin.
            /// </summary>
            COUNT = 3
        }
        /// <summary>
        /// C# structs default to sequential layout, so the three doubles sit in declared order at
        /// offsets 0, 8 and 16. Reordering or adding fields would change what native code writes
        /// into GetLocation's buffer.
        /// </summary>
        public struct LocationInfos
        {
            public double latitude;
            public double longitude;
            public double altitude;
        }

        /// <summary>
        /// The string returned to native code is marshaled by the default rules, because this
        /// delegate carries no MarshalAs attributes.
        /// </summary>
        public delegate string GetPlayerNicknameActiveFunction();
        public delegate void OnAskForInformation(string methodName);
        /// <summary>
        /// The bool parameters in these delegates have no MarshalAs, so they use the default
        /// four-byte marshaling, unlike the one-byte U1 on the imports above.
        /// </summary>
        public delegate void TrackInventoryFunction(int triggerType, int forceCash, int credentialType, string credentialUID, bool forceImmediate);
        public delegate void TrackNotificationFunction(bool isOpened, string elementName);
        public delegate void TrackNotificationLaunchResumeFunction(bool isLaunch, bool hasButton);
        public delegate void TrackSocialMessageFunction(string jsonData);
        public delegate void TrackWelcomeScreenRedirectionFunction(string menuName, string itemID, bool isDirectPurchase);
    }
}
