namespace Ixtarex.Engine {
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using MonoTouch;
using System.Linq;

// Represents the native class SocialComponent 
// THIS CLASS IS AUTOMATICALLY GENERATED, DO NOT EDIT!
public class SocialComponent : Component, IDisposable, INativeReference
{
    #region GLUE
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void SocialComponent_Destruct( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* SocialComponent-typed */ IntPtr SocialComponent_Construct(int instance, OnFederationConflict onFederationConflict, OnSocialLoginStateChange onSocialLoginStateChange, OnGotGameCenterAchievement onGotAchievement, OnSNSConflict onSNSConflict, OnSendChatMessage onSendChatMessage, OnAnonymousTransferCodeReady onAnonymousTransferCodeReady, OnAccessTokenFromTransferCodeReady onAccessTokenFromTransferCodeReady, OnAnonymousSharingActivationReady onAnonymousSharingActivationReady );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void SocialComponent_LoginFacebook( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void SocialComponent_LogoutFacebook( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void SocialComponent_CheckFacebookOpenUrl( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern /* Boolean */ bool SocialComponent_IsLoggedInFacebook( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern /* Boolean */ bool SocialComponent_IsLoggedInGameCenter( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern /* Boolean */ bool SocialComponent_IsLoginBusy( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* NativeUtf8StringSharedPtr */ IntPtr SocialComponent_GetDebugInfoAccounts( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern /* Boolean */ bool SocialComponent_IsLoginStateInCheckSNSConflict( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern /* Boolean */ bool SocialComponent_LoginGameAPI( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern /* Boolean */ bool SocialComponent_LogoutGameAPI( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
    static extern void SocialComponent_CompleteGooglePlusAchievement_private( /* SocialComponent-typed arg 'self' */ IntPtr self, /* String-typed arg 'achievementID' */[MarshalAs(UnmanagedType.LPStr)] string achievementID );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
    static extern /* NativeUtf8StringSharedPtr */ IntPtr SocialComponent_getRealIDinGoogleServer( /* SocialComponent-typed arg 'self' */ IntPtr self, /* String-typed arg 'achievementID' */[MarshalAs(UnmanagedType.LPStr)] string achievementID );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
    static extern void SocialComponent_ResolveFederationConflict( /* SocialComponent-typed arg 'self' */ IntPtr self, /* String-typed arg 'resolution' */[MarshalAs(UnmanagedType.LPStr)] string resolution );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
    static extern void SocialComponent_CompleteGameCenterAchievement_private( /* SocialComponent-typed arg 'self' */ IntPtr self, /* String-typed arg 'achievementID' */[MarshalAs(UnmanagedType.LPStr)] string achievementID );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void SocialComponent_ClearLeaderboardCache( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* Int32 */ int SocialComponent_GetGlueCustomErrorCode( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* NativeUtf8StringSharedPtr */ IntPtr SocialComponent_GetSocialDisplayName_private( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* NativeUtf8StringSharedPtr */ IntPtr SocialComponent_GetCurrentSocialNetwork_private( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void SocialComponent_SocialReady_private( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
    static extern void SocialComponent_JoinChatRoom( /* SocialComponent-typed arg 'self' */ IntPtr self, /* String-typed arg 'channelId' */[MarshalAs(UnmanagedType.LPStr)] string channelId );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
    static extern void SocialComponent_LeaveChatRoom( /* SocialComponent-typed arg 'self' */ IntPtr self, /* String-typed arg 'channelId' */[MarshalAs(UnmanagedType.LPStr)] string channelId );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* NativeUtf8StringSharedPtr */ IntPtr SocialComponent_GetLinkAccountActionToken();
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* NativeUtf8StringSharedPtr */ IntPtr SocialComponent_GetfedConflictData();
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* SocialComponent::ConnectedSnsIds-typed */ ConnectedSnsIds SocialComponent_GetPrimarySnsId();
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* SocialComponent::ConnectedSnsIds-typed */ ConnectedSnsIds SocialComponent_GetSecondarySnsId();
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern /* Boolean */ bool SocialComponent_IsUserBanned( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern /* SocialComponent::ConnectedSnsIds-typed */ ConnectedSnsIds SocialComponent_GetMainConnectedSnsId( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern /* Boolean */ bool SocialComponent_IsAnonymousSharingAlreadyActivated( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void SocialComponent_SendAnonymousTranferCodeRequest( /* SocialComponent-typed arg 'self' */ IntPtr self );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
    static extern void SocialComponent_SendAccessTokenFromTransferCodeRequest( /* SocialComponent-typed arg 'self' */ IntPtr self, /* String-typed arg 'specifiedTransferCode' */[MarshalAs(UnmanagedType.LPStr)] string specifiedTransferCode );
    
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
    static extern void SocialComponent_SendAnonymousSharingActivationRequest( /* SocialComponent-typed arg 'self' */ IntPtr self, /* String-typed arg 'obtainedAccessToken' */[MarshalAs(UnmanagedType.LPStr)] string obtainedAccessToken );
    
    #endregion

    int instanceId;
    LoginState currentState;
    SocialConflictObject socialLoginConflict;
    List<Action> socialLoginChanges;
    public string lastErrorMsg;
    List<string> gameCenterAchievementsToAdd;

    public event Action WillDisconnectForSocialConflictChange = null;


public class SocialConflictObject
{
    public string localData;
    public string incommingData;
    public bool isSocialConflict;
    public bool isAutoLogin;
    public bool sameSNS;
    public string incommingSNS;

    public SocialConflictObject(bool isSocialCnflict, string rawJsonValue)
    {
        this.isSocialConflict = isSocialCnflict;

        var filedConflictJson = JsonValue.FromJSONString(rawJsonValue);
        var data = filedConflictJson.GetValue("data");
        this.localData = data.GetValue("local").ToString();
        this.incommingData = data.GetValue("cloud").ToString();

        this.isAutoLogin = filedConflictJson.SafeGetValue<bool>("IsAutoLogin", false);
        this.sameSNS = filedConflictJson.SafeGetValue<bool>("sameSNS", false);
        this.incommingSNS = filedConflictJson.SafeGetValue<string>("incommingSNS", "");
    }
    public SocialConflictObject(string localDat, string incommingDat)
    {
        this.isSocialConflict = false;
        this.localData = localDat;
        this.incommingData = incommingDat;
    }
    public bool Empty()
    {
        return this.isSocialConflict == false
            && (localData == null || localData.Length == 0
            || incommingData == null || incommingData.Length == 0);
    }

}

    #region InstanceID

    static int nextInstanceId = 0;
    static Dictionary<int, SocialComponent> instancesIdMap = new Dictionary<int, SocialComponent>();
    
    static int AssignInstanceId(SocialComponent socialComponent)
    {
        int instanceId = nextInstanceId;
            instancesIdMap[instanceId] = socialComponent;
            nextInstanceId++;
        return instanceId;
    }
    
    static void UnassignInstanceId(int instanceId)
    {
        instancesIdMap.Remove(instanceId);
    }
    
    #endregion

    #region OnFederationConflictEvents

[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void OnFederationConflict(int instance, /* String-typed param 'fedConflictData' */[MarshalAs(UnmanagedType.LPStr)] string fedConflictData);
public delegate void OnFederationConflictInstance(/* String-typed param 'localData' */[MarshalAs(UnmanagedType.LPStr)] string localData, /* String-typed param 'incommingData' */[MarshalAs(UnmanagedType.LPStr)] string incommingData);

static OnFederationConflict OnFederationConflictDelegate = new OnFederationConflict(FederationConflictStatic);

public event OnFederationConflictInstance OnFederationConflictEvent = null;

[MonoPInvokeCallback(typeof(OnFederationConflict))]
static void FederationConflictStatic(int instance, string fedConflictData)
{
   if (instancesIdMap.ContainsKey(instance)) instancesIdMap[instance].FederationConflict(fedConflictData);
}

void FederationConflict(/* String-typed param 'fedConflictData' */[MarshalAs(UnmanagedType.LPStr)] string fedConflictData)
{
   socialLoginConflict = new SocialConflictObject( false, fedConflictData); 
}

void RaiseFederationConflict()
{
if (OnFederationConflictEvent != null)
	{
	    OnFederationConflictEvent(socialLoginConflict.localData, socialLoginConflict.incommingData);
	    socialLoginConflict = null;
	}
}

    #endregion


    #region OnSocialLoginStateChangeEvents

[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void OnSocialLoginStateChange(int instance, /* String-typed param 'credentialType' */[MarshalAs(UnmanagedType.LPStr)] string credentialType, /* Boolean-typed param 'success' */[MarshalAs(UnmanagedType.I1)] bool success, /* Boolean-typed param 'forLogin' */[MarshalAs(UnmanagedType.I1)] bool forLogin, /* Boolean-typed param 'isAutoLogin' */[MarshalAs(UnmanagedType.I1)] bool isAutoLogin, /* Int32-typed param 'responseCode' */int responseCode);
public delegate void OnSocialLoginStateChangeInstance(/* String-typed param 'credentialType' */[MarshalAs(UnmanagedType.LPStr)] string credentialType, /* Boolean-typed param 'success' */[MarshalAs(UnmanagedType.I1)] bool success, /* Boolean-typed param 'forLogin' */[MarshalAs(UnmanagedType.I1)] bool forLogin, /* Boolean-typed param 'isAutoLogin' */[MarshalAs(UnmanagedType.I1)] bool isAutoLogin, /* Boolean-typed param 'mustReloadScene' */[MarshalAs(UnmanagedType.I1)] bool mustReloadScene, /* Int32-typed param 'responseCode' */int responseCode);

static OnSocialLoginStateChange OnSocialLoginStateChangeDelegate = new OnSocialLoginStateChange(SocialLoginStateChangeStatic);

public event OnSocialLoginStateChangeInstance OnSocialLoginStateChangeEvent = null;

[MonoPInvokeCallback(typeof(OnSocialLoginStateChange))]
static void SocialLoginStateChangeStatic(int instance, string credentialType, bool success, bool forLogin, bool isAutoLogin, int responseCode)
{
   if (instancesIdMap.ContainsKey(instance)) instancesIdMap[instance].SocialLoginStateChange(credentialType, success, forLogin, isAutoLogin, responseCode);
}

void SocialLoginStateChange(/* String-typed param 'credentialType' */[MarshalAs(UnmanagedType.LPStr)] string credentialType, /* Boolean-typed param 'success' */[MarshalAs(UnmanagedType.I1)] bool success, /* Boolean-typed param 'forLogin' */[MarshalAs(UnmanagedType.I1)] bool forLogin, /* Boolean-typed param 'isAutoLogin' */[MarshalAs(UnmanagedType.I1)] bool isAutoLogin, /* Int32-typed param 'responseCode' */int responseCode)
{
	bool mustChangeScene = false;
	if(success && this.currentState == LoginState.LoggingIn)
	{
	    GameApplication.Arguments args = GameApplication.Instance.Args;
	    Scene.RoomClient.StartClient(args.ClientMode, args.Port, null);
		this.currentState = LoginState.LoggedIn;
		mustChangeScene = true;
	}
	else if(!success)
	{
		this.currentState = LoginState.LoggedOut;
	}
	SocialLoginStateChangeForGame(credentialType, success, forLogin, isAutoLogin, mustChangeScene, responseCode, true);
}

void SocialLoginStateChangeForGame(/* String-typed param 'credentialType' */[MarshalAs(UnmanagedType.LPStr)] string credentialType, /* Boolean-typed param 'success' */[MarshalAs(UnmanagedType.I1)] bool success, /* Boolean-typed param 'forLogin' */[MarshalAs(UnmanagedType.I1)] bool forLogin, /* Boolean-typed param 'isAutoLogin' */[MarshalAs(UnmanagedType.I1)] bool isAutoLogin, bool mustReloadScene, /* Int32-typed param 'responseCode' */int responseCode,bool shouldQueue)
{
	if (OnSocialLoginStateChangeEvent != null)
	{
	    OnSocialLoginStateChangeEvent(credentialType, success, forLogin, isAutoLogin, mustReloadScene, responseCode);
	}
	else if (shouldQueue)
	{
	    socialLoginChanges.Add(()=>SocialLoginStateChangeForGame(credentialType, success, forLogin, isAutoLogin, mustReloadScene, responseCode, false

));
	}
}

    #endregion


    #region OnGotAchievementGameCenterEvents

[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void OnGotGameCenterAchievement(int instance, /* String-typed param 'achievementID' */[MarshalAs(UnmanagedType.LPStr)] string achievementID, /* Boolean-typed param 'success' */[MarshalAs(UnmanagedType.I1)] bool success);
public delegate void OnGotAchievementGameCenterInstance(/* String-typed param 'achievementID' */[MarshalAs(UnmanagedType.LPStr)] string achievementID, /* Boolean-typed param 'success' */[MarshalAs(UnmanagedType.I1)] bool success);

static OnGotGameCenterAchievement OnGotAchievementGameCenterDelegate = new OnGotGameCenterAchievement(GotAchievementGameCenterStatic);

public event OnGotAchievementGameCenterInstance OnGotAchievementGameCenterEvent = null;

[MonoPInvokeCallback(typeof(OnGotGameCenterAchievement))]
static void GotAchievementGameCenterStatic(int instance, string achievementID, bool success)
{
   if (instancesIdMap.ContainsKey(instance)) instancesIdMap[instance].GotAchievementGameCenter(achievementID, success);
}

void GotAchievementGameCenter(/* String-typed param 'achievementID' */[MarshalAs(UnmanagedType.LPStr)] string achievementID, /* Boolean-typed param 'success' */[MarshalAs(UnmanagedType.I1)] bool success)
{
   if (OnGotAchievementGameCenterEvent != null)
	{
	    OnGotAchievementGameCenterEvent(achievementID, success);
	}
}

    #endregion

    #region OnSNSConflictEvents

[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void OnSNSConflict(int instance, /* String-typed param 'snsConflictData' */[MarshalAs(UnmanagedType.LPStr)] string snsConflictData);
public delegate void OnSNSConflictInstance(SocialConflictObject socialCflObj);

static OnSNSConflict OnSNSConflictDelegate = new OnSNSConflict(SNSConflictStatic);

public event OnSNSConflictInstance OnSNSConflictEvent = null;

[MonoPInvokeCallback(typeof(OnSNSConflict))]
static void SNSConflictStatic(int instance, string snsConflictData)
{
   if (instancesIdMap.ContainsKey(instance)) instancesIdMap[instance].SNSConflict(snsConflictData);
}

void SNSConflict(/* String-typed param 'snsConflictData' */[MarshalAs(UnmanagedType.LPStr)] string snsConflictData)
{
   var socialConflictObject = new SocialConflictObject(true, snsConflictData);
   socialLoginConflict = socialConflictObject; 
}

void RaiseSNSConflict()
{
	if (OnSNSConflictEvent != null)
	{
	OnSNSConflictEvent(socialLoginConflict);
	socialLoginConflict = null;
	}
}

    #endregion

    #region OnSendChatMessageEvents

[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void OnSendChatMessage(int instance);
public delegate void OnSendChatMessageInstance();

static OnSendChatMessage OnSendChatMessageDelegate = new OnSendChatMessage(SendChatMessageStatic);

public event OnSendChatMessageInstance OnSendChatMessageEvent = null;

[MonoPInvokeCallback(typeof(OnSendChatMessage))]
static void SendChatMessageStatic(int instance)
{
   if (instancesIdMap.ContainsKey(instance)) instancesIdMap[instance].SendChatMessage();
}

void SendChatMessage()
{
	if (OnSendChatMessageEvent != null)
	{
	OnSendChatMessageEvent();
	}
}

    #endregion

    #region OnAnonymousTransferCodeReadyEvents

[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void OnAnonymousTransferCodeReady(int instance, /* String-typed param 'obtainedAnonymousTransferCode' */[MarshalAs(UnmanagedType.LPStr)] string obtainedAnonymousTransferCode, /* String-typed param 'expirationTimeStamp' */[MarshalAs(UnmanagedType.LPStr)] string expirationTimeStamp, /* Int32-typed param 'httpStatusCode' */int httpStatusCode, /* Int32-typed param 'responseCode' */int responseCode);
public delegate void OnAnonymousTransferCodeReadyInstance(/* String-typed param 'obtainedAnonymousTransferCode' */[MarshalAs(UnmanagedType.LPStr)] string obtainedAnonymousTransferCode, /* String-typed param 'expirationTimeStamp' */[MarshalAs(UnmanagedType.LPStr)] string expirationTimeStamp, /* Int32-typed param 'httpStatusCode' */int httpStatusCode, /* Int32-typed param 'responseCode' */int responseCode);

static OnAnonymousTransferCodeReady OnAnonymousTransferCodeReadyDelegate = new OnAnonymousTransferCodeReady(AnonymousTransferCodeReadyStatic);

public event OnAnonymousTransferCodeReadyInstance OnAnonymousTransferCodeReadyEvent = null;

[MonoPInvokeCallback(typeof(OnAnonymousTransferCodeReady))]
static void AnonymousTransferCodeReadyStatic(int instance, string obtainedAnonymousTransferCode, string expirationTimeStamp, int httpStatusCode, int responseCode)
{
   if (instancesIdMap.ContainsKey(instance)) instancesIdMap[instance].AnonymousTransferCodeReady(obtainedAnonymousTransferCode, expirationTimeStamp, httpStatusCode, responseCode);
}

void AnonymousTransferCodeReady(/* String-typed param 'obtainedAnonymousTransferCode' */[MarshalAs(UnmanagedType.LPStr)] string obtainedAnonymousTransferCode, /* String-typed param 'expirationTimeStamp' */[MarshalAs(UnmanagedType.LPStr)] string expirationTimeStamp, /* Int32-typed param 'httpStatusCode' */int httpStatusCode, /* Int32-typed param 'responseCode' */int responseCode)
{
   if (OnAnonymousTransferCodeReadyEvent != null)
	{
	    OnAnonymousTransferCodeReadyEvent(obtainedAnonymousTransferCode, expirationTimeStamp, httpStatusCode, responseCode);
	}
}

    #endregion

    #region OnAccessTokenFromTransferCodeReadyEvents

[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void OnAccessTokenFromTransferCodeReady(int instance, /* String-typed param 'obtainedAccessTokenFromTransferCode' */[MarshalAs(UnmanagedType.LPStr)] string obtainedAccessTokenFromTransferCode, /* Int32-typed param 'httpStatusCode' */int httpStatusCode, /* Int32-typed param 'responseCode' */int responseCode);
public delegate void OnAccessTokenFromTransferCodeReadyInstance(/* String-typed param 'obtainedAccessTokenFromTransferCode' */[MarshalAs(UnmanagedType.LPStr)] string obtainedAccessTokenFromTransferCode, /* Int32-typed param 'httpStatusCode' */int httpStatusCode, /* Int32-typed param 'responseCode' */int responseCode);

static OnAccessTokenFromTransferCodeReady OnAccessTokenFromTransferCodeReadyDelegate = new OnAccessTokenFromTransferCodeReady(AccessTokenFromTransferCodeReadyStatic);

public event OnAccessTokenFromTransferCodeReadyInstance OnAccessTokenFromTransferCodeReadyEvent = null;

[MonoPInvokeCallback(typeof(OnAccessTokenFromTransferCodeReady))]
static void AccessTokenFromTransferCodeReadyStatic(int instance, string obtainedAccessTokenFromTransferCode, int httpStatusCode, int responseCode)
{
   if (instancesIdMap.ContainsKey(instance)) instancesIdMap[instance].AccessTokenFromTransferCodeReady(obtainedAccessTokenFromTransferCode, httpStatusCode, responseCode);
}

void AccessTokenFromTransferCodeReady(/* String-typed param 'obtainedAccessTokenFromTransferCode' */[MarshalAs(UnmanagedType.LPStr)] string obtainedAccessTokenFromTransferCode, /* Int32-typed param 'httpStatusCode' */int httpStatusCode, /* Int32-typed param 'responseCode' */int responseCode)
{
   if (OnAccessTokenFromTransferCodeReadyEvent != null)
	{
	    OnAccessTokenFromTransferCodeReadyEvent(obtainedAccessTokenFromTransferCode, httpStatusCode, responseCode);
	}
}

    #endregion

    #region OnAnonymousSharingActivationReadyEvents

[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
public delegate void OnAnonymousSharingActivationReady(int instance, /* Int32-typed param 'httpStatusCode' */int httpStatusCode, /* Int32-typed param 'responseCode' */int responseCode);
public delegate void OnAnonymousSharingActivationReadyInstance(/* Int32-typed param 'httpStatusCode' */int httpStatusCode, /* Int32-typed param 'responseCode' */int responseCode);

static OnAnonymousSharingActivationReady OnAnonymousSharingActivationReadyDelegate = new OnAnonymousSharingActivationReady(AnonymousSharingActivationReadyStatic);

public event OnAnonymousSharingActivationReadyInstance OnAnonymousSharingActivationReadyEvent = null;

[MonoPInvokeCallback(typeof(OnAnonymousSharingActivationReady))]
static void AnonymousSharingActivationReadyStatic(int instance, int httpStatusCode, int responseCode)
{
   if (instancesIdMap.ContainsKey(instance)) instancesIdMap[instance].AnonymousSharingActivationReady(httpStatusCode, responseCode);
}

void AnonymousSharingActivationReady(/* Int32-typed param 'httpStatusCode' */int httpStatusCode, /* Int32-typed param 'responseCode' */int responseCode)
{
   if (OnAnonymousSharingActivationReadyEvent != null)
	{
	    OnAnonymousSharingActivationReadyEvent(httpStatusCode, responseCode);
	}
}

    #endregion




    public SocialComponent()
      : base() {

        instanceId = AssignInstanceId(this);
        
        ConstructNative(instanceId, OnFederationConflictDelegate, OnSocialLoginStateChangeDelegate, OnGotAchievementGameCenterDelegate, OnSNSConflictDelegate, OnSendChatMessageDelegate, OnAnonymousTransferCodeReadyDelegate, OnAccessTokenFromTransferCodeReadyDelegate, OnAnonymousSharingActivationReadyDelegate);
        this.currentState = LoginState.LoggedOut;

        this.gameCenterAchievementsToAdd = new List<string>();

        this.Disposing += SocialComponent_Disposing;

        this.socialLoginConflict = null;
        this.socialLoginChanges = new List<Action>();
      
        this.lastErrorMsg = "";
    }

    void SocialComponent_Disposing()
    {
        UnassignInstanceId(instanceId);
        this.socialLoginConflict = null;
    }

    #region Component

    public override void OnStart()
    {
        base.OnStart();
        Scene.RoomClient.AddListener(SocialComponent.GetLinkAccountActionToken());
        Scene.RoomClient.ServiceData += RoomClient_ServiceData;
        this.SocialReady_private();
        Scene.LoadedScene += Scene_LoadedScene;
    }

    public override void OnStop()
    {
        base.OnStop();
        Scene.RoomClient.RemoveListener(SocialComponent.GetLinkAccountActionToken());
        Scene.RoomClient.ServiceData -= RoomClient_ServiceData;
        Scene.LoadedScene -= Scene_LoadedScene;
    }

    public void AddGameCenterAchievement(string achievementID)
    {
        var alreadyAdded =
            gameCenterAchievementsToAdd.FirstOrDefault(X => X.Equals(achievementID));
        if (alreadyAdded == null) gameCenterAchievementsToAdd.Add(achievementID);
    }

    public override void OnUpdate()
    {
        base.OnUpdate();
        if (this.gameCenterAchievementsToAdd.Count > 0)
        {
            foreach( var achiev in gameCenterAchievementsToAdd )
            {
                CompleteGameCenterAchievement_private(achiev);
                CompleteGooglePlusAchievement_private(achiev);
            }
            gameCenterAchievementsToAdd.Clear();
        }
    }

    void RoomClient_ServiceData(object sender, ServiceData ServiceData)
    {
        if (ServiceData.GetName() == SocialComponent.GetLinkAccountActionToken())
        {
            /* To check for account switch */
            var serviceData = JsonValue.FromJSONString(ServiceData.GetValue());
            var action = serviceData.SafeGetValue<string>("action", "none");
            if (action == "switch" || action == "merge")
            {
                if (currentState != LoginState.WaitingForSwitch)
                {
                    /* Next time we will receive the request to connect, we can safely connect to the other room  */
                    currentState = LoginState.WaitingForSwitch;
                }
                else
                {
                    /* We are in waiting for switch state and we received another request to switch, 
                     * we need to disconnect and reconnect to complete the switch process */
                    if (this.WillDisconnectForSocialConflictChange != null)
                    {
                        this.WillDisconnectForSocialConflictChange();
                    }
                    Scene.RoomClient.Disconnect(false);
                    currentState = LoginState.LoggingIn;
                }
            }
            else
            {
                /* if we are not in switch or merge, stay connected */
                currentState = LoginState.LoggedIn;
            }
        }
        else if (ServiceData.GetName() == "error")
        {
            var serviceData = JsonValue.FromJSONString(ServiceData.GetValue());
            if (serviceData.Has("exceptionLocId"))
            {
                this.lastErrorMsg = LocalizationManager.ResolveStringId(serviceData["exceptionLocId"].ToString());
            }
            else
            {
                this.lastErrorMsg = "";
            }
        }
    }

    public bool SocialConflictCheck()
    {
        if (this.socialLoginConflict != null && !this.socialLoginConflict.Empty() && IsLoginStateInCheckSNSConflict())
	    {
           	if(this.socialLoginConflict.isSocialConflict)
            {
				this.RaiseSNSConflict();
            }
            else
            {
				this.RaiseFederationConflict();
            }
		    return true;
	    }
        return false;
    }

    public void SocialLoginStateChange()
    {
        if (this.OnSocialLoginStateChangeEvent != null)
        {
            foreach(var action in this.socialLoginChanges)
            {
                action();
            }
            this.socialLoginChanges.Clear();
        }
    }

    void Scene_LoadedScene(object sender, EventArgs e)
    {
        if (this.IsLoginBusy() && this.socialLoginConflict == null)
        {
            this.ResolveFederationConflict("cancel"); /* When changing scene while login busy - force a 'cancel' */
        }
    }

    #endregion

    #region localizable strings

public string GetSocialDisplayName()
{
    var nativeStr = GetSocialDisplayName_private();
    var result = MoreMarshal.NativeStringToString(nativeStr);
    MoreMarshal.DestroyNativeString( nativeStr );
    return result;
}

public string GetCurrentSocialNetwork()
{
    var nativeStr = GetCurrentSocialNetwork_private();
    var result = MoreMarshal.NativeStringToString(nativeStr);
    MoreMarshal.DestroyNativeString( nativeStr );
    return result;
}

    #endregion
    #region INativeReference implementation

IntPtr self = IntPtr.Zero;
[DoNotSerialize] IntPtr INativeReference.Self { get { return self; } }

	protected event Action Disposing = null;

	protected void InitSelf(IntPtr _self) { self = _self; }

	void CloseHandle()
	{
		if (this.self != IntPtr.Zero)
		{
	        SocialComponent_Destruct(self);
			this.self = IntPtr.Zero;
		}
	}

    bool disposed = false;
    void IDisposable.Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    public void Dispose()
    {
        ((IDisposable)this).Dispose();
    }
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                if (Disposing != null) Disposing();
            }
            CloseHandle();
            disposed = true;
        }
    }
    ~SocialComponent()
    {
        Dispose(false);
    }
	
	#endregion

    #region Constructor
    
    protected virtual void ConstructNative(int instance, OnFederationConflict onFederationConflict, OnSocialLoginStateChange onSocialLoginStateChange, OnGotGameCenterAchievement onGotAchievement, OnSNSConflict onSNSConflict, OnSendChatMessage onSendChatMessage, OnAnonymousTransferCodeReady onAnonymousTransferCodeReady, OnAccessTokenFromTransferCodeReady onAccessTokenFromTransferCodeReady, OnAnonymousSharingActivationReady onAnonymousSharingActivationReady)
    {
    	InitSelf(SocialComponent_Construct(instance, onFederationConflict, onSocialLoginStateChange, onGotAchievement, onSNSConflict, onSendChatMessage, onAnonymousTransferCodeReady, onAccessTokenFromTransferCodeReady, onAnonymousSharingActivationReady));
    }
    
    #endregion

    #region Public rewrapped methods
    
    public void LoginFacebook()
    {
        SocialComponent_LoginFacebook( ((INativeReference)this).Self );
    }
    
    public void LogoutFacebook()
    {
        SocialComponent_LogoutFacebook( ((INativeReference)this).Self );
    }
    
    public void CheckFacebookOpenUrl()
    {
        SocialComponent_CheckFacebookOpenUrl( ((INativeReference)this).Self );
    }
    
    public bool IsLoggedInFacebook()
    {
        /* Boolean-typed */bool /* Boolean-typed */ result = false;
        result = SocialComponent_IsLoggedInFacebook( ((INativeReference)this).Self );
        return result;
    }
    
    public bool IsLoggedInGameCenter()
    {
        /* Boolean-typed */bool /* Boolean-typed */ result = false;
        result = SocialComponent_IsLoggedInGameCenter( ((INativeReference)this).Self );
        return result;
    }
    
    public bool IsLoginBusy()
    {
        /* Boolean-typed */bool /* Boolean-typed */ result = false;
        result = SocialComponent_IsLoginBusy( ((INativeReference)this).Self );
        return result;
    }
    
    public string GetDebugInfoAccounts()
    {
        /* String-typed */string /* String-typed */ result = null;
        result = Marshal.PtrToStringAnsi( SocialComponent_GetDebugInfoAccounts( ((INativeReference)this).Self ) );
        return result;
    }
    
    public bool IsLoginStateInCheckSNSConflict()
    {
        /* Boolean-typed */bool /* Boolean-typed */ result = false;
        result = SocialComponent_IsLoginStateInCheckSNSConflict( ((INativeReference)this).Self );
        return result;
    }
    
    public bool LoginGameAPI()
    {
        /* Boolean-typed */bool /* Boolean-typed */ result = false;
        result = SocialComponent_LoginGameAPI( ((INativeReference)this).Self );
        return result;
    }
    
    public bool LogoutGameAPI()
    {
        /* Boolean-typed */bool /* Boolean-typed */ result = false;
        result = SocialComponent_LogoutGameAPI( ((INativeReference)this).Self );
        return result;
    }
    
    protected void CompleteGooglePlusAchievement_private(/* String-typed */string achievementID)
    {

        SocialComponent_CompleteGooglePlusAchievement_private( ((INativeReference)this).Self, achievementID );
    }
    
    public string getRealIDinGoogleServer(/* String-typed */string achievementID)
    {
        /* String-typed */string /* String-typed */ result = null;
        result = Marshal.PtrToStringAnsi( SocialComponent_getRealIDinGoogleServer( ((INativeReference)this).Self, achievementID ) );
        return result;
    }
    
    public void ResolveFederationConflict(/* String-typed */string resolution)
    {

        SocialComponent_ResolveFederationConflict( ((INativeReference)this).Self, resolution );
    }
    
    protected void CompleteGameCenterAchievement_private(/* String-typed */string achievementID)
    {

        SocialComponent_CompleteGameCenterAchievement_private( ((INativeReference)this).Self, achievementID );
    }
    
    public void ClearLeaderboardCache()
    {

        SocialComponent_ClearLeaderboardCache( ((INativeReference)this).Self );
    }
    
    public int GetGlueCustomErrorCode()
    {
        /* Int32-typed */int /* Int32-typed */ result = 0;
        result = SocialComponent_GetGlueCustomErrorCode( ((INativeReference)this).Self );
        return result;
    }
    
    protected IntPtr GetSocialDisplayName_private()
    {
        IntPtr /* NativeUtf8StringSharedPtr-typed */ result;
        result = SocialComponent_GetSocialDisplayName_private( ((INativeReference)this).Self );
        return result;
    }
    
    protected IntPtr GetCurrentSocialNetwork_private()
    {
        IntPtr /* NativeUtf8StringSharedPtr-typed */ result;
        result = SocialComponent_GetCurrentSocialNetwork_private( ((INativeReference)this).Self );
        return result;
    }
    
    protected void SocialReady_private()
    {

        SocialComponent_SocialReady_private( ((INativeReference)this).Self );
    }
    
    public void JoinChatRoom(/* String-typed */string channelId)
    {

        SocialComponent_JoinChatRoom( ((INativeReference)this).Self, channelId );
    }
    
    public void LeaveChatRoom(/* String-typed */string channelId)
    {

        SocialComponent_LeaveChatRoom( ((INativeReference)this).Self, channelId );
    }
    
    public static string GetLinkAccountActionToken()
    {
        /* String-typed */string /* String-typed */ result = null;
        var nativeStr = SocialComponent_GetLinkAccountActionToken();
        result = MoreMarshal.NativeStringToString(nativeStr);
        MoreMarshal.DestroyNativeString( nativeStr );
        return result;
    }
    
    public static string GetfedConflictData()
    {
        /* String-typed */string /* String-typed */ result = null;
        result = Marshal.PtrToStringAnsi( SocialComponent_GetfedConflictData() );
        return result;
    }
    
    public static ConnectedSnsIds GetPrimarySnsId()
    {
        ConnectedSnsIds /* SocialComponent::ConnectedSnsIds-typed */ result = ConnectedSnsIds.NOT_CONNECTED;
        result = SocialComponent_GetPrimarySnsId();
        return result;
    }
    
    public static ConnectedSnsIds GetSecondarySnsId()
    {
        ConnectedSnsIds /* SocialComponent::ConnectedSnsIds-typed */ result = ConnectedSnsIds.NOT_CONNECTED;
        result = SocialComponent_GetSecondarySnsId();
        return result;
    }
    
    public bool IsUserBanned()
    {
        /* Boolean-typed */bool /* Boolean-typed */ result = false;
        result = SocialComponent_IsUserBanned( ((INativeReference)this).Self );
        return result;
    }
    
    public ConnectedSnsIds GetMainConnectedSnsId()
    {
        ConnectedSnsIds /* SocialComponent::ConnectedSnsIds-typed */ result = ConnectedSnsIds.NOT_CONNECTED;
        result = SocialComponent_GetMainConnectedSnsId( ((INativeReference)this).Self );
        return result;
    }
    
    public bool IsAnonymousSharingAlreadyActivated()
    {
        /* Boolean-typed */bool /* Boolean-typed */ result = false;
        result = SocialComponent_IsAnonymousSharingAlreadyActivated( ((INativeReference)this).Self );
        return result;
    }
    
    public void SendAnonymousTranferCodeRequest()
    {

        SocialComponent_SendAnonymousTranferCodeRequest( ((INativeReference)this).Self );
    }
    
    public void SendAccessTokenFromTransferCodeRequest(/* String-typed */string specifiedTransferCode)
    {

        SocialComponent_SendAccessTokenFromTransferCodeRequest( ((INativeReference)this).Self, specifiedTransferCode );
    }
    
    public void SendAnonymousSharingActivationRequest(/* String-typed */string obtainedAccessToken)
    {

        SocialComponent_SendAnonymousSharingActivationRequest( ((INativeReference)this).Self, obtainedAccessToken );
    }
    

    private enum LoginState
    {
        LoggingIn,
        LoggedIn,
        LoggedOut,
        WaitingForSwitch
    }
    
    public enum ConnectedSnsIds
    {
        NOT_CONNECTED = 0x0,
        FACEBOOK = 0x1,
        GOOGLE_PLUS = 0x2,
        GAME_CIRCLE = 0x3,
        GAME_CENTER = 0x4,
        GLLIVE = 0x5,
        MSN = 0x6,
        UNKNOWN = 0x7,
        COUNT = 0x8,
    }


    #endregion
}
}
