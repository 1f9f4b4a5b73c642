/*
 * Runs the connection and content-download stage before a level starts. It listens to the room
 * client, the game portal and the synchronization events, and turns login replies and errors into
 * popups. A successful login reply goes to ProcessResponse, which either calls TryDownload or
 * StartLevel. OnUpdate then runs a small download state machine each frame and calls StartLevel
 * once the download completes. Popups go through ShowMessage, which shows one at a time by closing
 * the acceptErrorMessage gate until a button handler reopens it. Event handlers attached in
 * OnStart are detached in OnStop.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixtarex.Engine;
using JsonFx.Json;
namespace Game
{
    [Component("Game Specific/Meta/Connection", false)]
    public class ConnectionComponent : Component
    {
        /// <summary>
        /// Gate for ShowMessage: while it is false, new popups are dropped. ShowMessage sets it
        /// false after showing one. Retry, RetryDownload, RetryWifi, CustomerCare, CheckInternet
        /// and UpdateRequired each set it true again.
        /// </summary>
        bool acceptErrorMessage = true;
        /// <summary>
        /// Set once the update screen has been opened from the update popup; while it is true,
        /// OnUpdate stops raising the update popup. EnterForeground clears it, so the popup can
        /// come back after the app returns to the foreground.
        /// </summary>
        bool wasVersionPopupOpen = false;
        /// <summary>
        /// Floor for free disk space before a download starts, compared with GetFreeDiskSpace in
        /// TryDownload; 5120 KB is 5 MB.
        /// </summary>
        private const UInt32 MinimumSpaceRequiredToDownloadKB = 5120;
        private bool tutorialCompleted;
        /// <summary>
        /// Countdown in milliseconds, armed when a profile lock is reported. OnUpdate subtracts
        /// frame time and resends the isTutorialCompleted request when it reaches zero or below.
        /// Zero means no retry is pending.
        /// </summary>
        private float msRemainingUntilNextRetry;
        private float profileLockSecondsRemaining;
        /// <summary>
        /// Set when OnUpdate cancels a running download for lack of disk space. The Failed case
        /// reads it to choose the no-space text over the connection-failed text, and TryDownload
        /// clears it.
        /// </summary>
        private bool notEnoughDiskSpace;
        /// <summary>
        /// Kilobytes still to fetch when a download was cancelled for space. While nonzero,
        /// TryDownload requires at least this much free space and also runs its cellular check. It
        /// is reset to zero when a download starts.
        /// </summary>
        private UInt32 neededSpaceKByte;
        /// <summary>
        /// True once the player confirmed the cellular-data prompt. While false, a download seen
        /// running on cellular is cancelled and the prompt is shown. ProcessResponse resets it on
        /// every login reply.
        /// </summary>
        private bool hasAcceptedDownloadOnWifi;

        /// <summary>
        /// Current step of the download state machine in OnUpdate. It is written by TryDownload,
        /// DownloadPacksAsync, the DownloadFailed handler and the retry handlers.
        /// </summary>
        private DownloadState downloadState;
        /// <summary>
        /// Last title and message shown by ShowMessage, kept so CustomerCare can show the ban popup
        /// again.
        /// </summary>
        private string previousErrorTitle = "";
        private string previousErrorMessage = "";

        /// <summary>
        /// File list and tag from the latest login reply. Both must be non-empty for a download to
        /// start, and TryDownload passes them to DownloadPacksAsync.
        /// </summary>
        private String serverFilesList = "";
        private String dlcTag = "";

        //This two strings are used as a cache for the fileList passed from fedServices and dlcTag
        //As sometimes timeouts happen and the response only contains the error and not the download files
        private String serverFilesListCache = "";
        /// <summary>
        /// Filled when a profile-locked reply returns early. Restored by ProcessResponse only when
        /// a later reply carries neither field, and emptied once TryDownload has been called.
        /// </summary>
        private String dlcTagCache = "";
        
        private int _secondsUntilNextRetry;
        /// <summary>
        /// Seconds to wait before resending the login check after a profile lock. The constructor
        /// sets it to 30, so the timer becomes 30 * 1000 = 30000 ms.
        /// </summary>
        public int SecondsUntilNextRetry 
        {
            get { return _secondsUntilNextRetry;}
            set {_secondsUntilNextRetry = value;}
        }

        /// <summary>
        /// Resolves the popup menu again on every access. The gameplay HUD is taken first, but a
        /// root child named Notification overrides it. If neither exists, a Notification object
        /// with the notifications movie is created under the root.
        /// </summary>
        private MenuComponent Menu
        {
            get
            {
                MenuComponent menu = null;

                // In order to allow mid-game notifications, we're going to look for a MENU built into the scene's HUD.
                if (Scene.GetGameplay() != null && Scene.GetGameplay().GetComponent<HUDComponent>() != null)
                {
                    menu = Scene.GetGameplay().GetComponent<HUDComponent>();
                }
                
                if(Scene.Root.GetChildByName("Notification", false) != null)
                {
                    menu = Scene.Root.GetChildByName("Notification", false).GetComponent<MenuComponent>();
                }

                if (menu == null)
                {
                    menu = Scene.Root.AddGameObject(options: CreateOptions.Default, name: "Notification").AddComponent<MenuComponent>();
                    menu.File = "Menus/swf/Notifications.swf";
                }

                return menu;
            }
        }

        /// <summary>
        /// Only the retry timer and its interval are set here; the remaining state is reset in
        /// OnStart.
        /// </summary>
        public ConnectionComponent()
        {
           msRemainingUntilNextRetry = 0;
           SecondsUntilNextRetry = 30;
        }

        /// <summary>
        /// Resets the download state, attaches handlers and sets LoadingState to 1. If
        /// synchronization already runs over UDP, the level loads at once and the portal and
        /// disconnect handlers are not attached. Otherwise, when the room client is connected, the
        /// isTutorialCompleted request starts the login flow, whose reply reaches
        /// GamePortal_RequestCompleted.
        /// </summary>
        public override void OnStart()
        {
            downloadState = DownloadState.None;
            notEnoughDiskSpace = false;
            neededSpaceKByte = 0;

            GameApplication.Instance.PackManager.DownloadFailed += PackManager_DownloadFailed;
            GameApplication.Instance.LoadingState = 1;

            // Registers the service names that RoomClient_ServiceData routes: flashEvent goes to
            // the menu and login goes to ProcessResponse.
            Scene.RoomClient.AddListener("flashEvent");
            Scene.RoomClient.AddListener("login");
            Scene.RoomClient.ServiceData += RoomClient_ServiceData;
            Scene.RoomClient.LoginStateChanged += RoomClient_LoginStateChanged;
            Scene.Synchronization.OnError += Synchronization_OnError;

            GameApplication.Instance.EnterForeground += EnterForeground;
            GameApplication.Instance.EnterBackground += EnterBackground;

            if (Scene.Synchronization.CommandFlow == SynchronizationComponent.CommandFlowType.UDP)
            {
                // We logged in and the entered in UDP loop, let's just load the next level
                LoadNextLevel();
            }else {
                Scene.RoomClient.DisconnectedFromServer += RoomClient_DisconnectedFromServer;
                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;

                if (Scene.RoomClient.LoginState == LoginState.Connected)
                {
                    // We just connected and not logged in yet, let's check for the tutorial completed
                    Scene.GamePortal.SendRequest(new GamePortalRequest("isTutorialCompleted"));
                }
            }
        }

        /// <summary>
        /// A download counts as active in any state except None and Completed; only then is QA
        /// automation told that downloads resumed.
        /// </summary>
        void EnterForeground(bool isEnterForeground)
        {
			wasVersionPopupOpen = false;
            if (downloadState != DownloadState.None && downloadState != DownloadState.Completed)
            {
                Scene.GetGlobalComponent<QAAutomationComponent>().DownloadsResumed();
            }
        }
        /// <summary>
        /// Mirror of EnterForeground for pausing: it reports paused downloads only while a download
        /// is active.
        /// </summary>
        void EnterBackground()
        {
            if (downloadState != DownloadState.None && downloadState != DownloadState.Completed)
            {
                Scene.GetGlobalComponent<QAAutomationComponent>().DownloadsPaused();
            }
        }

        /// <summary>
        /// The only place downloadState becomes Failed, since DownloadPacksAsync does not set it on
        /// failure. OnUpdate then shows the download-failed popup on its next frame.
        /// </summary>
        void PackManager_DownloadFailed(object sender, EventArgs e)
        {
            downloadState = DownloadState.Failed;
        }

        /// <summary>
        /// Button handler for the download-failed popup. It reopens the popup gate, detaches itself
        /// and sets TryStart, so the next OnUpdate calls TryDownload.
        /// </summary>
        private void RetryDownload(Dictionary<string, object> result)
        {
            acceptErrorMessage = true;
            Menu.RemoveEventListener((Action<Dictionary<string, object>>)RetryDownload);
            downloadState = DownloadState.TryStart;
        }

        /// <summary>
        /// Handler for the yes button of the cellular prompt. The confirmed flag from the menu
        /// decides whether later downloads may run on cellular. Either way, TryStart makes OnUpdate
        /// try again, and with the flag still false a cellular connection can bring the prompt
        /// back.
        /// </summary>
        private void RetryWifi(Dictionary<string, object> result)
        {
            acceptErrorMessage = true;
            Menu.RemoveEventListener((Action<Dictionary<string, object>>)RetryWifi);
            bool wifi = (bool)result["confirmed"];
            if(wifi)
            {
                hasAcceptedDownloadOnWifi = true;
            }
            downloadState = DownloadState.TryStart;
        }
        
        /// <summary>
        /// Handler for the no button of the cellular prompt: it calls ExitAppAndroid only when the
        /// player has not accepted cellular downloads.
        /// </summary>
        private void CloseApp(Dictionary<string, object> result)
        {
            if(!hasAcceptedDownloadOnWifi)
            {
                MenuManager.ExitAppAndroid();
            }
        }

        /// <summary>
        /// Button handler for the generic error popup. With a known host, the room client is
        /// restarted with the launch arguments; with an empty host, only a new login is attempted.
        /// </summary>
        private void Retry(Dictionary<string, object> result)
        {
            acceptErrorMessage = true;
            Menu.RemoveEventListener((Action<Dictionary<string, object>>)Retry);
            if (!string.IsNullOrEmpty(Scene.RoomClient.Host))
            {
                GameApplication.Arguments appArgs = GameApplication.Instance.Args;
                
                Scene.RoomClient.StartClient(appArgs.ClientMode, appArgs.Port, appArgs.LocalServerIp);
            }
            else
            {
                Scene.RoomClient.Login();
            }
        }

        /// <summary>
        /// Points the downloader at the server file list when both arguments are non-empty; empty
        /// arguments keep the current setup. It then downloads the pack group and sets Completed on
        /// success, which OnUpdate turns into StartLevel. On failure only tracking is recorded, and
        /// the change to Failed comes from the PackManager DownloadFailed event.
        /// </summary>
        async Task DownloadPacksAsync(String fileList = "", String dlcTag = "")
        {
            if (fileList != "" && dlcTag != "")
            {
                //If fileList wasn't empty we can assume there's at least one file to download and we are configuring the downloader with the retrieved values.
                await GameApplication.Instance.DownloadableContent.UpdateServerFilesListAsync(fileList, dlcTag, Scene.CRM.GetDataCenter());
            }

            /*BITRACKING_BEGIN*/
            BITrackingManager.CheckDownloadState((int)downloadState);
            BITrackingManager.TrackDlcStarted();
            /*BITRACKING_END*/
            
            DownloadResult result = await GameApplication.Instance.PackManager.DownloadGroupAsync(GameApplication.Instance.PackManager.DownloadGroupVariant);
            if (result.Success)
            {
                // Success tracking is skipped when nothing had to be fetched, but the state still
                // becomes Completed.
                if (!result.IsAlreadyDownloaded)BITrackingManager.TrackDlcSuccess();
                downloadState = DownloadState.Completed;
                /*BITRACKING_BEGIN*/
                BITrackingManager.CheckDownloadState((int)downloadState);
                /*BITRACKING_END*/
            }
            else
            {
                /*BITRACKING_BEGIN*/
                BITrackingManager.TrackDlcFailed();
                BITrackingManager.CheckDownloadState((int)DownloadState.Failed);
                /*BITRACKING_END*/
            }
            
        }

        /// <summary>
        /// Opens customer care, then shows the previous ban popup again. The ShowMessage call
        /// reattaches this handler and again marks the user banned and ends loading.
        /// </summary>
        private void CustomerCare(Dictionary<string, object> result)
        {
            MenuManager.IGBShowCustomerCare(1);

            acceptErrorMessage = true;
            Menu.RemoveEventListener((Action<Dictionary<string, object>>)CustomerCare);
            ShowMessage(previousErrorTitle, previousErrorMessage, MessageType.Banned);
        }

        /// <summary>
        /// Handler for the no-internet popup: it detaches itself, asks the room client to test
        /// connectivity and reopens the gate.
        /// </summary>
        private void CheckInternet(Dictionary<string, object> result)
        {
            Menu.RemoveEventListener((Action<Dictionary<string, object>>)CheckInternet);
            Scene.RoomClient.TestInternetAvaibility();
            acceptErrorMessage = true;
        }

        /// <summary>
        /// Handler for the update popup. The gate is reopened first so the no-internet popup shown
        /// when offline is not dropped. Online, it opens the update screen and sets
        /// wasVersionPopupOpen so OnUpdate stops raising the popup each frame.
        /// </summary>
        private void UpdateRequired(Dictionary<string, object> result)
        {
            Menu.RemoveEventListener((Action<Dictionary<string, object>>)UpdateRequired);
            acceptErrorMessage = true;
            if (!Scene.RoomClient.InternetAvailable)
            {
                ShowMessage(LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle"), LocalizationManager.ResolveStringId("menu.ConnectionFailed"), MessageType.NoInternet);
            }
            else
            {
                MenuManager.IGBShowGameUpdate();
                wasVersionPopupOpen = true;
            }
        }
        
        /// <summary>
        /// The gate check comes first, so the native call is skipped while another popup is open.
        /// The JSON is converted to a managed string before the native string is freed, and its
        /// message field becomes the popup text.
        /// </summary>
        private void ShowUpdateRequired()
        {
            if (acceptErrorMessage)
            {
                IntPtr json = Scene.CRM.CheckForGameVersionUpdate();
                string jsonString = MoreMarshal.NativeStringToString(json);
                JsonValue jValue = JsonValue.FromJSONString(jsonString);
                MoreMarshal.DestroyNativeString(json);
                ShowMessage(LocalizationManager.ResolveStringId("notifications.Notification_UpdateTitle"), jValue["message"].AsString(), MessageType.Update);
            }
        }
        
        /// <summary>
        /// When the gate is open, attaches the button handler for the given type and sends the menu
        /// event with its visibility key, localized title and message. It records the connect error
        /// for tracking where the type has one, then closes the gate and remembers the text. When
        /// the gate is closed, only the ban tracking at the end runs.
        /// </summary>
        private void ShowMessage(string title, string message, MessageType type = MessageType.Error, bool hideOnConfirm = true)
        {
            if (acceptErrorMessage)
            {
                GlobalTrackingComponent globalTrackingComponent = Scene.GetGlobalComponent<GlobalTrackingComponent>();
                if (type == MessageType.Error)
                {
                    Menu.AddEventListener("RETRY", (Action<Dictionary<string, object>>)Retry);
                    Menu.DispatchEvent("ON_ERROR",
                        new {visibility = "RETRY", title = LocalizationManager.ResolveStringId(title), message = LocalizationManager.ResolveStringId(message), button = "menu.Retry"});
                    if(globalTrackingComponent != null) globalTrackingComponent.ConnectError = GlobalTrackingComponent.ConnectErrorType.Failed;
                }
                else if (type == MessageType.Banned)
                {
                    Menu.AddEventListener("CUSTOMER_CARE", (Action<Dictionary<string, object>>)CustomerCare);
                    Menu.DispatchEvent("ON_ERROR",
                        new {visibility = "CUSTOMER_CARE", title = LocalizationManager.ResolveStringId(title), message = LocalizationManager.ResolveStringId(message), button = "menu.CustomerCare"});
                    if(globalTrackingComponent != null) globalTrackingComponent.ConnectError = GlobalTrackingComponent.ConnectErrorType.Banned;
                    // A ban also marks the user as banned and forces the loading screen to end.
                    GameApplication.Instance.UserBanned = true;
                    GameApplication.Instance.ForceEndLoading();
                }
                else if (type == MessageType.Update)
                {
                    Menu.AddEventListener("UPDATE_REQUIRED", (Action<Dictionary<string, object>>)UpdateRequired);
                    Menu.DispatchEvent("ON_ERROR",
                        new {visibility = "UPDATE_REQUIRED", title = LocalizationManager.ResolveStringId(title), message = LocalizationManager.ResolveStringId(message)});
                }
                else if (type == MessageType.NoInternet)
                {
                    Menu.AddEventListener("NO_INTERNET", (Action<Dictionary<string, object>>)CheckInternet);
                    Menu.DispatchEvent("ON_ERROR",
                        new {visibility = "NO_INTERNET", title = LocalizationManager.ResolveStringId(title), message = LocalizationManager.ResolveStringId(message)});
                }
                else if (type == MessageType.DownloadFailed)
                {
                    Menu.AddEventListener("RETRY_DOWNLOAD", (Action<Dictionary<string, object>>)RetryDownload);
                    Menu.DispatchEvent("ON_ERROR",
                        new {visibility = "RETRY_DOWNLOAD", title = LocalizationManager.ResolveStringId(title), message = LocalizationManager.ResolveStringId(message), button = "menu.Retry"});
                }
                else if (type == MessageType.NotOnWifi)
                {
                    Menu.AddEventListener("NOT_ON_WIFI", (Action<Dictionary<string, object>>)RetryWifi);
                    Menu.AddEventListener("CLOSE_APP", (Action<Dictionary<string, object>>)CloseApp);
                    // The cellular prompt is a confirm dialog: the yes key routes to RetryWifi and
                    // the no key routes to CloseApp.
                    Menu.DispatchEvent("SHOW_CONFIRM",
                        new {visibility_yes = "NOT_ON_WIFI", visibility_no = "CLOSE_APP", title = LocalizationManager.ResolveStringId(title), message = LocalizationManager.ResolveStringId(message)});
                }
				else
				{
				    if(globalTrackingComponent != null) globalTrackingComponent.ConnectError = GlobalTrackingComponent.ConnectErrorType.Failed;
				}

                // From here until a button handler runs, every popup request is ignored, including
                // the per-frame calls from OnUpdate.
                acceptErrorMessage = false;
                previousErrorTitle = title;
                previousErrorMessage = message;
            }

            // Ban tracking runs even when the gate is closed, so it also fires for a ban popup
            // that was dropped.
            if (type == MessageType.Banned)
            {
                BITrackingManager.TrackBanEvent(true);
            }
        }

        /// <summary>
        /// Only a failed login shows a popup; it uses the Error type, whose Retry handler
        /// reconnects.
        /// </summary>
        void RoomClient_LoginStateChanged(object sender, LoginState newState)
        {
            if (newState == LoginState.Failed)
            {
                ShowMessage(LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle"), LocalizationManager.ResolveStringId("menu.ConnectionFailed"));
            }
        }

        /// <summary>
        /// Builds the text as the message, a period, two line breaks, the optional debug info, the
        /// error-code label, then module-code. For example, module 3 and code 12 with no debug info
        /// end in the label followed by 3-12. An empty message falls back to the generic error
        /// text.
        /// </summary>
        void Synchronization_OnError(object sender, int module, int errorCode, string title, string message, string debugInfo, bool disconnect)
        {
            ShowMessage(title, 
                        message: String.Format("{0}.\n\n{1}{2}{3}-{4}", 
                                               String.IsNullOrEmpty(message) ? LocalizationManager.ResolveStringId("menu.GenericErrorMsg") : message, 
                                               String.IsNullOrEmpty(debugInfo) ? "" : debugInfo,
                                               LocalizationManager.ResolveStringId("menu.ErrorCodeMsg"),
                                               module, 
                                               errorCode));
        }

        /// <summary>
        /// Maps a download unit to its localized label; an unknown unit gives an empty string.
        /// </summary>
        private string GetUnitString(PackManager.DownloadInfos.Unit unit)
        {
            switch (unit)
            {
                case PackManager.DownloadInfos.Unit.Bytes:
                    return LocalizationManager.FormatString("menu.Bytes");
                case PackManager.DownloadInfos.Unit.KiloBytes:
                    return LocalizationManager.FormatString("menu.KBytes");
                case PackManager.DownloadInfos.Unit.MegaBytes:
                    return LocalizationManager.FormatString("menu.MBytes");
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Runs once per frame: it counts down the profile-lock retry, raises the update popup when
        /// one is required, then advances the download state machine. TryStart calls TryDownload,
        /// and Started refreshes progress and guards against cellular and low disk space. Failed
        /// shows the retry popup and Completed starts the level; each of these two then returns to
        /// None.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            if (msRemainingUntilNextRetry > 0)
            {
                // The request is sent on the frame the countdown crosses zero. The value then
                // stays at or below zero, so the request goes out once per arming.
                msRemainingUntilNextRetry -= Scene.DeltaTime.Milliseconds;

                if (msRemainingUntilNextRetry <= 0)
                {
                    Scene.GamePortal.SendRequest(new GamePortalRequest("isTutorialCompleted"));
                }
            }
            
            // check if app update needs to be redirected to app Updater
            if (Scene.CRM.IsVersionUpdateRequired() && !wasVersionPopupOpen)
            {
                // Reached every frame while an update is required and the update screen has not
                // been opened; the popup gate stops it showing more than once.
                ShowUpdateRequired();
            }
            
            switch (downloadState)
            {
                case DownloadState.TryStart:
                    TryDownload();
                    break;
                case DownloadState.Started:
                    PackManager.DownloadInfos downloadInfos = GameApplication.Instance.PackManager.GetDownloadInfos();

                    // A total of zero means there is nothing to fetch yet, so the progress text is
                    // cleared instead.
                    if (downloadInfos.DownloadTotal > 0)
                    {
                        // Running on cellular without consent cancels the download and returns to
                        // None. The break leaves the switch, skipping the progress, disk and
                        // loading-refresh steps for this frame.
                        if(!hasAcceptedDownloadOnWifi && GameApplication.Instance.GetReachabilityStatus() == ReachabilityStatus.Cellular)
                        {
                            ShowMessage(LocalizationManager.ResolveStringId("menu.NotOnWifiTitle"), LocalizationManager.ResolveStringId("menu.NotOnWifi"), MessageType.NotOnWifi);
                            GameApplication.Instance.PackManager.CancelAllDownloads();
                            downloadState = DownloadState.None;
                            break;
                        }
                        // LoadingState moves from 1 to 2 on the first frame with data to fetch and
                        // is not changed again here.
                        if (GameApplication.Instance.LoadingState == 1)
                        {
                            GameApplication.Instance.LoadingState = 2;
                        }

                        // Progress text built from the downloaded amount, the total and the
                        // current speed, each followed by its unit label.
                        GameApplication.Instance.DownloadProgress = LocalizationManager.FormatString("menu.DownloadInfos", 
                                                                         downloadInfos.GetDownloaded(),
                                                                         GetUnitString(downloadInfos.DownloadedUnit),
                                                                         downloadInfos.GetDownloadTotal(),
                                                                         GetUnitString(downloadInfos.DownloadTotalUnit),
                                                                         downloadInfos.GetCurrentDownloadSpeed(),
                                                                         GetUnitString(downloadInfos.CurrentDownloadSpeedUnit),
                                                                         LocalizationManager.FormatString("menu.DateTimeUtilShortenedSecond"));

                        // Remaining kilobytes, truncated. A total of 50,000,000 bytes with
                        // 20,000,000 downloaded leaves 30,000,000 / 1024 = 29296 KB.
                        // GetFreeDiskSpace is compared with it directly, as it is with
                        // MinimumSpaceRequiredToDownloadKB.
                        Int64 remainingSpaceToDLKB = Math.Abs(downloadInfos.DownloadTotalByte - (Int64)downloadInfos.DownloadedByte) / 1024;

                        // When free space is short, the needed amount is kept for the next
                        // TryDownload check, the download is cancelled and the state returns to
                        // None.
                        if (TalrolinStream.GetFreeDiskSpace() < remainingSpaceToDLKB)
                        {
                            notEnoughDiskSpace = true;
                            neededSpaceKByte = (UInt32) remainingSpaceToDLKB;
                            GameApplication.Instance.PackManager.CancelAllDownloads();
                            downloadState = DownloadState.None;
                        }
                    }
                    else
                    {
                        GameApplication.Instance.DownloadProgress = "";
                    }

                    // Runs on every Started frame that did not take the cellular branch.
                    GameApplication.Instance.ForceRefreshLoadingState();
                    break;
                case DownloadState.Failed:
                    string title = "";
                    string message = "";
                    // The no-space text appears only if an earlier disk-space cancellation set the
                    // flag; any other failure shows the connection-failed text.
                    if (notEnoughDiskSpace)
                    {
                        title = LocalizationManager.ResolveStringId("menu.NoSpaceDeviceTitle");
                        message = LocalizationManager.ResolveStringId("menu.NoSpaceDevice");
                    }
                    else
                    {
                        title = LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle");
                        message = LocalizationManager.ResolveStringId("menu.ConnectionFailed");
                    }

                    // The DownloadFailed popup hands control to RetryDownload, which sets TryStart
                    // again.
                    ShowMessage(title, message, MessageType.DownloadFailed);
                    downloadState = DownloadState.None;
                    break;
                case DownloadState.Completed:
                    // Set back to None after StartLevel so the level is started only once.
                    StartLevel();
                    downloadState = DownloadState.None;
                    break;
            }
        }

        private void GamePortal_RequestCompleted(GamePortalRequest request)
        {
            // not gameportal exceptions
            if (request.Request == "isTutorialCompleted")
            {
                // Only replies to isTutorialCompleted reach here. Code 0 passes the reply's data
                // node to ProcessResponse; any other code passes the whole reply to ProcessError,
                // which reads responseCode and exceptionLocId from it.
                if (request.ResponseCode == 0)
                {
                    ProcessResponse(request.ResponseJson["response"]["data"]);
                }
                else
                {
                    ProcessError(request.ResponseJson);
                }
            }
        }

        /// <summary>
        /// Shows the retry popup and drops the commander's queued future frames.
        /// </summary>
        private void RoomClient_DisconnectedFromServer(object sender)
        {
            ShowMessage(LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle"), LocalizationManager.ResolveStringId("menu.ConnectionFailed"));
            Scene.Commander.FutureFrames.Clear();
        }

        /// <summary>
        /// Detaches the event handlers attached in OnStart.
        /// </summary>
        public override void OnStop()
        {
            GameApplication.Instance.PackManager.DownloadFailed -= PackManager_DownloadFailed;
            Scene.RoomClient.LoginStateChanged -= RoomClient_LoginStateChanged;
            Scene.Synchronization.OnError -= Synchronization_OnError;
            Scene.RoomClient.ServiceData -= RoomClient_ServiceData;
            GameApplication.Instance.EnterForeground -= EnterForeground;
            GameApplication.Instance.EnterBackground -= EnterBackground;

            Scene.RoomClient.DisconnectedFromServer -= RoomClient_DisconnectedFromServer;
            Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;
        }

        /// <summary>
        /// Turns a portal error into at most one popup. The body starts as the profile-lock text or
        /// the login-failed text, and the type defaults to Banned. An invalid host gives the plain
        /// retry popup, and codes below CustomError other than the two ban codes get the error code
        /// appended and a Retry popup. A social profile lock shows nothing, ban codes take their
        /// text from exceptionLocId, ProfileMessageOld becomes an update popup and ProfileLockError
        /// a Retry popup. Any other code keeps Banned.
        /// </summary>
        void ProcessError(JsonValue responseJson)
        {
            bool shouldLogout = responseJson.Has("shouldLogout") ? responseJson["shouldLogout"].GetValue<bool>() : true;
            string body = "";

            if(responseJson["exceptionLocId"].AsString() == "gamePortalExceptions.ProfileLockException")
            {
                body = LocalizationManager.ResolveStringId("menu.LoginGenericProfileLock");
            }
            else
            {
                body = LocalizationManager.ResolveStringId("menu.ConnectionFailedLogin");
            }
            int responseCode = responseJson["responseCode"].GetValue<int>();
            string title = LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle");
            MessageType type = MessageType.Banned;
            
            // login error when connecting on an old session invalid host
            if (responseCode == ProfileComponent.GamePortalError.InvalidHost.ToInt())
            {
                // Returns before the tracking step below, so an invalid host leaves
                // ConnectedToFedServices unchanged.
                ShowMessage(LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle"), LocalizationManager.ResolveStringId("menu.ConnectionFailed"), MessageType.Error);
                return;
            }
            // gameportal exceptions
            else if (responseCode < ProfileComponent.GamePortalError.CustomError.ToInt() &&
                     responseCode != ProfileComponent.GamePortalError.UserBannedFromGame.ToInt() &&
                     responseCode != ProfileComponent.GamePortalError.UserBannedFromGamePermissionRemoved.ToInt())
            {
                string exceptionValue = "";

                if(responseJson.Has("exceptionValue"))
                {
                    exceptionValue = string.Format("\n[{0}]\n", responseJson["exceptionValue"].ToString());
                }

                // For code 7 and an exception value x, this gives the body, then x in brackets on
                // its own line, a blank line, the error-code label and 1-7.
                body = string.Format("{0}{1}\n\n{2}1-{3}", LocalizationManager.ResolveStringId(body), exceptionValue, LocalizationManager.ResolveStringId("menu.ErrorCodeMsg"), responseCode);
                type = MessageType.Error;
            }
            // social profile
            else if (responseCode == ProfileComponent.GamePortalError.SocialProfileLockError.ToInt())
            {
                // Returns with no popup and no tracking change, so the popup gate stays open.
                return;
            }

            // Non-ban errors mark the services as disconnected, but only when internet is
            // available.
            if (responseCode != ProfileComponent.GamePortalError.UserBannedFromGame.ToInt() &&
                responseCode != ProfileComponent.GamePortalError.UserBannedFromGamePermissionRemoved.ToInt())
            {
                GlobalTrackingComponent globalTrackingComponent = Scene.GetGlobalComponent<GlobalTrackingComponent>(); 
                if(globalTrackingComponent != null && Scene.RoomClient.InternetAvailable) globalTrackingComponent.ConnectedToFedServices = false;
            }

            if(responseCode == ProfileComponent.GamePortalError.UserBannedFromGame.ToInt() ||
               responseCode == ProfileComponent.GamePortalError.UserBannedFromGamePermissionRemoved.ToInt())
            {
                body = LocalizationManager.ResolveStringId(responseJson["exceptionLocId"].ToString());
            }
            else if(responseCode == ProfileComponent.GamePortalError.ProfileMessageOld.ToInt())
            {
                body = LocalizationManager.ResolveStringId(responseJson["exceptionLocId"].ToString());
                // An old profile message becomes an update popup, whose button leads to
                // UpdateRequired.
                type = MessageType.Update;
            }
            else if(responseCode == ProfileComponent.GamePortalError.ProfileLockError.ToInt())
            {
                type = MessageType.Error;
            }

            ShowMessage(title, body, type);
        }

        /// <summary>
        /// Handles a successful login reply. It records the services as connected, stores the
        /// tutorial flag and file list, and applies the developer and update status. It then either
        /// shows the profile-lock popup and stops, or applies promo, CRM, push and ad data and
        /// finally downloads content or starts the level. Consent for cellular downloads is reset
        /// on each reply.
        /// </summary>
        void ProcessResponse(JsonValue responseJson)
        {
            GlobalTrackingComponent globalTrackingComponent = Scene.GetGlobalComponent<GlobalTrackingComponent>(); 

            if (globalTrackingComponent != null) globalTrackingComponent.ConnectedToFedServices = true;

            tutorialCompleted = responseJson["TutorialCompleted"].GetValue<bool>();
            hasAcceptedDownloadOnWifi = false;
            
            serverFilesList = "";
            dlcTag = "";

            // Both keys must be present; with only one of them, both fields stay empty.
            if(responseJson.Has("dlcTag") && responseJson.Has("fileList"))
            {
                serverFilesList = responseJson["fileList"].ToString();
                dlcTag = responseJson["dlcTag"].ToString();
            }

            if (responseJson.Has("IsDeveloper"))
            {
                Scene.GetGlobalComponent<ProfileComponent>().IsDev = responseJson["IsDeveloper"].AsBool();
            }

            if (responseJson.Has("updateStatus"))
            {
                Scene.CRM.SetVersionUpdateStatus(responseJson["updateStatus"].ToString());

                if(responseJson.Has("updateStatusMessage"))
                    Scene.CRM.SetVersionUpdateStatusMessage(responseJson["updateStatusMessage"].ToString());
            }


            if(responseJson.Has("ProfileLock"))
            {
                //Profile is temporarily locked, we will try again after "secondsTillNextRetry" seconds
                JsonValue profileLock =  responseJson["ProfileLock"];
                int timeRemaining = profileLock["SecondsRemaining"].AsInt();
                // The retry timer is armed before the remaining time is checked. A lock with zero
                // seconds left therefore still schedules another request and continues into the
                // normal flow below.
                msRemainingUntilNextRetry = this.SecondsUntilNextRetry * 1000;
                if(timeRemaining > 0){
                    profileLockSecondsRemaining = timeRemaining * 1000;

                    // The description shows minutes rounded up: 61 seconds gives (61 + 59) / 60 =
                    // 2, and 60 seconds gives 1.
                    Menu.DispatchEvent("SHOW_COMING_SOON_POPUP",
                                new Dictionary<string,object>{{"title" , "menu.KingdomUnderAttackTitle"},
                                                              {"img" , "Menus/textures/SD/ShieldXSwords.png"},
                                                              {"name" , "menu.KingdomUnderAttackShort"},
                                                              {"desc" , LocalizationManager.FormatString("menu.KingdomUnderAttackDesc", ((timeRemaining + 59) / 60))}, 
                                                              {"blockInput" , true}, 
                                                              {"update" , true},
                                                              {"showClose", false},
                                    });
                    if(globalTrackingComponent != null) globalTrackingComponent.ConnectError = GlobalTrackingComponent.ConnectErrorType.ProfileLocked;
                    GameApplication.Instance.ForceEndLoading();
                    // Cached before returning, so the reply that follows the timed retry can reuse
                    // the list through the restore step below.
                    serverFilesListCache = serverFilesList;
                    dlcTagCache = dlcTag;
                    return;
                }
            }

            LoadingParametersComponent loadingParametersComp = Scene.GetGlobalComponent<LoadingParametersComponent>();

            // Promo and CRM data are applied only for players who have not finished the tutorial;
            // the push group is set to all in both branches.
            if (tutorialCompleted == false)
            {
                if (responseJson.Has("MustDisplaySpecialPromo"))
                {
                    ProfileComponent profileComp = Scene.GetGlobalComponent<ProfileComponent>();

                    if (profileComp != null)
                    {
                        profileComp.PendingSpecialPromo = true;
                    }
                }

                if(responseJson.Has("crmData"))
                {
                    Scene.CRM.SetCRMDataCommand(responseJson["crmData"].ToString());
                }
                
                if (loadingParametersComp != null)
                {
                    loadingParametersComp.Parameters.PushGroup = "all";
                }
            }
            else
            {
                if (loadingParametersComp != null)
                {
                    loadingParametersComp.Parameters.PushGroup = "all";
                }
            }

            if(responseJson.Has("birthdate"))
            {
                int _age = 0;
                string _gender = "";
                DateTime birthday;
                if(DateTime.TryParse(responseJson["birthdate"].AsString(), out birthday)){
                    // Age in whole 365-day years, truncated: 10,000 days gives 27. An unparsable
                    // date leaves PendingAge unchanged.
                    _age = (int)((DateTime.Now - birthday).TotalDays / 365);
                    AdsProfileComponent.PendingAge = _age;
                }

                // A null gender gives an empty string; gender is read only when a birthdate is
                // present.
                _gender = responseJson["gender"].IsNull() ? _gender : responseJson["gender"].AsString();
                AdsProfileComponent.PendingGender = _gender;
            }

            //Timeout or request error, retrieve the last fileList sent.
            if(String.IsNullOrEmpty(serverFilesList) && String.IsNullOrEmpty(dlcTag) && !String.IsNullOrEmpty(serverFilesListCache) && !String.IsNullOrEmpty(dlcTagCache))
            {
                serverFilesList = serverFilesListCache;
                dlcTag = dlcTagCache;
            }

            //if the fileList is not empty, download it.
            if (!string.IsNullOrEmpty(serverFilesList) && !string.IsNullOrEmpty(dlcTag) && DownloadableContent.GetInstance() != null && DownloadableContent.GetInstance().IsDLCEnabled)
            {
                // The cache is cleared whether or not TryDownload starts the download. When DLC is
                // disabled or no DownloadableContent instance exists, the level starts without
                // downloading.
                TryDownload();
                serverFilesListCache = "";
                dlcTagCache = "";
            }
            else
            {
                StartLevel();
            }
        }

        /// <summary>
        /// Checks disk space and cellular consent before starting. Free space under 5120 KB, or
        /// under a recorded neededSpaceKByte, shows the download-failed popup. The cellular prompt
        /// is shown here only after a space cancellation, when neededSpaceKByte is nonzero.
        /// Otherwise it marks Started, clears the space flags and starts DownloadPacksAsync without
        /// waiting; the task's outcome reaches OnUpdate through downloadState.
        /// </summary>
        private bool TryDownload()
        {
            // if we don't have not even the minimum space to dowload, show a message
            if (TalrolinStream.GetFreeDiskSpace() < MinimumSpaceRequiredToDownloadKB ||
                (neededSpaceKByte != 0 && TalrolinStream.GetFreeDiskSpace() < neededSpaceKByte))
            {
                ShowMessage(LocalizationManager.ResolveStringId("menu.NoSpaceDeviceTitle"), LocalizationManager.ResolveStringId("menu.NoSpaceDevice"), MessageType.DownloadFailed);
                downloadState = DownloadState.None;
                return false;
            }
            else if(!hasAcceptedDownloadOnWifi && GameApplication.Instance.GetReachabilityStatus() == ReachabilityStatus.Cellular && neededSpaceKByte != 0)
            {
                ShowMessage(LocalizationManager.ResolveStringId("menu.NotOnWifiTitle"), LocalizationManager.ResolveStringId("menu.NotOnWifi"), MessageType.NotOnWifi);
                downloadState = DownloadState.None;
                return false;
            }
            else // else start the download
            {
                downloadState = DownloadState.Started;
                notEnoughDiskSpace = false;
                neededSpaceKByte = 0;
            
                DownloadPacksAsync(this.serverFilesList, this.dlcTag);
                
                return true;
            }
        }

        private void ReloadLocalization()
        {
            string[] localizationFileIds = { "LoadingHints", "menu"};
            string lang = LocalizationManager.GetLanguageName();
            
            foreach (string localizationFileId in localizationFileIds)
            {
                // Each id plus the language name forms a table file; for example, menu with en
                // gives menu_en.json. Only a non-empty reload is announced through
                // OnStringTableChanged.
                string file = localizationFileId + "_" + lang + ".json";
                string newLocalization = LocalizationManager.ReloadStringTable(file);
                if(!string.IsNullOrEmpty(newLocalization))
                {
                    LocalizationManager.OnStringTableChanged(newLocalization);
                }
            }
            LocalizationManager.ReloadCreditsNames();
        }
        
        private void ReloadSounds()
        {
            // Called right after the download group is added to the search path, in both
            // StartLevel and LoadNextLevel.
            VoxManager.LoadPack("embedded");
        }

        private void StartLevel()
        {
            // reload SD texts and voxes after downloading new files
            GameApplication.Instance.PackManager.AddGroupToSearchPath(GameApplication.Instance.PackManager.DownloadGroupVariant);
            // Text and sounds are reloaded after the search path changes, so they are read with
            // the downloaded group included. A finished tutorial then reconnects the room client
            // with the launch arguments; otherwise LoadNextLevel runs directly.
            ReloadLocalization();
            ReloadSounds();
            
            if (tutorialCompleted)
            {
                GameApplication.Arguments appArgs = GameApplication.Instance.Args;

                Scene.RoomClient.StartClient(appArgs.ClientMode, appArgs.Port, appArgs.LocalServerIp);
            }
            else
            {
                                
                // Let's start the game. Start sync to exchange some dependencies.
                LoadNextLevel();
            }
        }

        /// <summary>
        /// Routes service data by name: error to ProcessError, login to ProcessResponse, and
        /// flashEvent to the menu. The names are checked one after another rather than as exclusive
        /// branches.
        /// </summary>
        void RoomClient_ServiceData(object sender, ServiceData ServiceData)
        {
            if (ServiceData.GetName() == "error")
            {
                ProcessError(JsonValue.FromJSONString(ServiceData.GetValue()));
            }

            if (ServiceData.GetName() == "login")
            {
                ProcessResponse(JsonValue.FromJSONString(ServiceData.GetValue()));
            }

            if (ServiceData.GetName() == "flashEvent")
            {
                // The payload must be a JSON object with event and data keys; a data value that is
                // not an object reaches the menu as null through the as cast.
                Dictionary<string, object> data = JsonFx.Json.JsonReader.Deserialize(ServiceData.GetValue()) as Dictionary<string, object>;
                Menu.DispatchEvent(data["event"].ToString(), data["data"] as Dictionary<string, object>);
            }
        }

        /// <summary>
        /// Switches synchronization to UDP, sends the initialization frame, then loads the level
        /// after the current one. If saved tutorial progress points to a level whose name contains
        /// C00_, that saved index loads instead. For example, at level 0 with saved progress 4 and
        /// such a name, level 4 loads instead of level 1.
        /// </summary>
        private void LoadNextLevel()
        {
            // Reload SD localization and sounds while setting welcome scene
            GameApplication.Instance.PackManager.AddGroupToSearchPath(GameApplication.Instance.PackManager.DownloadGroupVariant);
            ReloadLocalization();
            ReloadSounds();
            
            // OnStart checks this flow type, so a component started after this point loads the
            // next level directly.
            Scene.Synchronization.CommandFlow = SynchronizationComponent.CommandFlowType.UDP;
            Scene.Synchronization.SendFrame(new SynchronizationComponent.InitializationFrame(Scene));
            int nextLevelIndex = Scene.CurrentLevelIndex + 1;

            if (BITrackingManager.HasLocalStorageSavedNumber("tutorialProgress") ||
                BITrackingManager.HasTrackingKey("tutorialProgress"))
            {
                // Local storage wins over the tracking key when both hold a value.
                int tutorialProgress = BITrackingManager.HasLocalStorageSavedNumber("tutorialProgress") ?
                                        BITrackingManager.GetLocalStorageSavedNumber("tutorialProgress") :
                                        BITrackingManager.GetTrackingKey<int>("tutorialProgress");

                LevelsComponent levelComponent = GameApplication.Instance.GameDefinition.GetComponent<LevelsComponent>();
                string levelName = levelComponent.GetLevelName(tutorialProgress);

                if (levelName.Contains("C00_"))
                {
                    nextLevelIndex = tutorialProgress;
                }
            }
            Scene.LoadLevelFromIndex(nextLevelIndex);
        }

        /// <summary>
        /// Cast to int for tracking, so the order matters: None is 0, TryStart 1, Started 2,
        /// Completed 3 and Failed 4.
        /// </summary>
        private enum DownloadState
        {
            None = 0,
            TryStart,
            Started,
            Completed,
            Failed
        }

        /// <summary>
        /// Chooses the ShowMessage branch and with it the menu event key and the button handler.
        /// Error, the default, is the retry popup.
        /// </summary>
        public enum MessageType
        {
            Error = 0,
            Banned,
            Update,
            NoInternet,
            DownloadFailed,
            NotOnWifi
        }

    }
}
