/*
 * Tracks rewarded-video cooldowns and switches video, banner and interstitial ads on or off for
 * the player profile. Three timers exist, but only the one chosen by SetCurrentTime is current.
 * Choosing a timer clears the button state, and later button updates decide whether the HUD shows
 * a reward button. OnStart hooks HUD native functions, static AdsComponent events and the keep's
 * upgrade event, and OnStop must undo each of them. A reward callback asks the game portal for the
 * ads inventory and then re-enters OnAdsRewardCallBackCommand with the JSON, which SetAdsInventory
 * turns into newly granted rewards by comparing quantities with ClaimedRewards.
 */
using Game.Components.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [KeepInHeadlessMode(true), Component("Game Specific/Meta/Ads", false)]
    public class AdsProfileComponent : AdsComponent
    {
        /// <summary>
        /// A value of -1 means no age is pending. OnStart applies any other value through SetAge
        /// and then resets it to -1. The field is static, so whichever instance starts first uses
        /// it.
        /// </summary>
        public static int PendingAge = -1;
        public static string PendingGender = "";

        /// <summary>
        /// Keyed by reward name, this holds the last cumulative reward seen in the ads inventory.
        /// SetAdsInventory grants only the part of a new quantity above the stored one.
        /// </summary>
        public Dictionary<string, Reward> ClaimedRewards
        {
            get;
            private set;
        }

        /// <summary>
        /// SetAdsEnabled compares the keep's upgrade level with this threshold, and video and
        /// banner ads stay off below it.
        /// </summary>
        [DoNotSerialize]
        public int MinKeepLevelForAds { get; set; }

        public AdsVideoTimerCurve MarketplaceTime
        {
            get;
            protected set;
        }
        public AdsVideoTimerFixed HeroPodiumTime
        {
            get;
            protected set;
        }
        public AdsVideoTimerFixed DefeatTime
        {
            get;
            protected set;
        }

        /// <summary>
        /// Cheat command that sets the cooldown end of all three timers to the current command
        /// timestamp. Once the command clock passes that moment, RemainingTime returns null and
        /// each timer can show a video again.
        /// </summary>
        [RPC]
        public bool ResetIncentivizedAdsTimers ()
        {
            if (!this.CheatCommand("ResetIncentivizedAdsTimers"))
                return false;

            MarketplaceTime.NextVideoTime = Scene.Commander.TimeStamp;
            HeroPodiumTime.NextVideoTime = Scene.Commander.TimeStamp;
            DefeatTime.NextVideoTime = Scene.Commander.TimeStamp;
            return true;
        }

        #region Custom Events
        public event EventHandler<AgeChangedArgs> OnAgeChanged;
        #endregion

        /// <summary>
        /// GetTimer looks these names up by reflection, so each one must match a timer property
        /// name exactly. Their integer values 0, 1 and 2 are sent to the HUD as RewardId and come
        /// back through NativeSetCurrentTimerForVideoAds.
        /// </summary>
        public enum TimerID
        {
            MarketplaceTime,
            HeroPodiumTime,
            DefeatTime
        }

        /// <summary>
        /// Null means no timer is selected, and then currentAdsTime is null and CanShowVideo is
        /// false.
        /// </summary>
        private TimerID? currentAdsTimeId;

        private AdsVideoTimerBase currentAdsTime
        {
            get
            {
                if (currentAdsTimeId != null)
                    return GetTimer(currentAdsTimeId.Value);

                return null;
            }
        }

        /// <summary>
        /// Set only from button-update arguments and cleared by ResetTimer, so a freshly selected
        /// timer hides the button until an update arrives.
        /// </summary>
        [PassCheckSum]
        public bool CanShowFreeCashButton
        {
            get;
            private set;
        }

        [PassCheckSum]
        public string RewardType
        {
            get;
            private set;
        }

        /// <summary>
        /// Resolves the timer through the property whose name equals the enum name. For example,
        /// TimerID.DefeatTime reads the DefeatTime property and returns its AdsVideoTimerFixed.
        /// </summary>
        private AdsVideoTimerBase GetTimer(TimerID id)
        {
            return this.GetType().GetProperty(Enum.GetName(id.GetType(), id)).GetValue(this) as AdsVideoTimerBase;
        }

        /// <summary>
        /// Fixed timers default to 60 minutes, and the marketplace timer uses the curve defaults.
        /// </summary>
        public AdsProfileComponent() : base()
        {
            ClaimedRewards = new Dictionary<string, Reward>();
            adsInventory = new Dictionary<string, Reward>();
            HeroPodiumTime = new AdsVideoTimerFixed();
            DefeatTime = new AdsVideoTimerFixed();
            MarketplaceTime = new AdsVideoTimerCurve();
        }

        /// <summary>
        /// Restarts the current timer's cooldown from now, then selects the same timer again so the
        /// button state and CRM section refresh. It reads currentAdsTime, so a timer must already
        /// be selected.
        /// </summary>
        [RPC]
        bool ForceUpdateStatus()
        {
            if( !this.Command( "ForceUpdateStatus" ) )
                return false;

            currentAdsTime.OnGetAdsReward();
            SetCurrentTime(currentAdsTimeId);
            return true;
        }

        /// <summary>
        /// With no argument this clears the selection. It always hides the button and empties
        /// RewardType.
        /// </summary>
        void ResetTimer( TimerID? id = null )
        {
            currentAdsTimeId = id;
            CanShowFreeCashButton = false;
            RewardType = "";
        }

        /// <summary>
        /// A null id returns early and leaves the previous selection and button state as they were.
        /// ResetTimer must run first, because currentAdsTime is read from the id it stores.
        /// </summary>
        public void SetCurrentTime( TimerID? id )
        {
            if (id == null)
                return;

            ResetTimer(id);

            Scene.CRM.EnterSection(currentAdsTime.Location);

            // On Windows, arguments are built here and passed straight to the button-update
            // handler, so the HUD gets a VIDEO_RESPONSE without the static event firing.
            if (Environment.OSVersion.Platform == PlatformID.Win32Windows || Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var buttonUpdateArgs = new ButtonUpdatedEventArgs(true, currentAdsTime.Location);
                AdsComponent_OnVideoAddButtonStatusUpdate(buttonUpdateArgs);
            }
        }

        /// <summary>
        /// Returns false and shows nothing unless CanShowVideo passes. On Windows the cooldown
        /// restarts at once through ForceUpdateStatus.
        /// </summary>
        public bool ShowFreeCash()
        {
            if (CanShowVideo())
            {
                ShowFreeCash_private();
                if (Environment.OSVersion.Platform == PlatformID.Win32Windows || Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    this.ForceUpdateStatus();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Latest reward per name from the last parsed ads inventory. OnAdsRewardCallBackCommand
        /// has a parameter with the same name that hides this field.
        /// </summary>
        Dictionary<string, Reward> adsInventory;
        /// <summary>
        /// Kept in a field so the completion handler can remove itself from the portal event after
        /// its own response arrives.
        /// </summary>
        private GamePortalComponent.RequestCompletedFunction GamePortalRequestCompleted;

        /// <summary>
        /// Refresh Ads AdsType (Video and Banner) status based on Level and ad blocking status
        /// </summary>
        private void SetAdsEnabled(int level)
        {
            // When CRM ads are inactive this does nothing, so video and banner keep their current
            // state. For example, with MinKeepLevelForAds 3, level 2 disables both, while level 3
            // enables them unless the player profile blocks ads.
            if (Scene.CRM.AdsActive())
            {
                PlayerProfileComponent playerProfileComponent = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();

                var isAdsEnabled = level >= MinKeepLevelForAds && !playerProfileComponent.BlockAds;

                EnableAdsType(AdsType.Video, isAdsEnabled);
                EnableAdsType(AdsType.Banner, isAdsEnabled);
            }
        }

        /// <summary>
        /// Attempts to find the first upgradable active KeepComponent of the scene to retrieve the level,
        /// Disables Banner and Video ads if no upgradable keep component is found or the scene has no active keep component.
        /// </summary>
        private void TryEnableIntrusiveAds()
        {
            if (Scene.CRM.AdsActive())
            {
                // Only the first active keep is considered.
                KeepComponent keep = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault(); ;

                if (keep != null)
                {
                    UpgradeComponent keepUpgrade = keep.GetComponent<UpgradeComponent>();

                    // the keep may not have an UpgradeComponent attached
                    if (keepUpgrade != null)
                    {
                        // Returns here so the disabling below runs only when ads are inactive,
                        // there is no keep, or the keep has no UpgradeComponent.
                        SetAdsEnabled(keepUpgrade.Level);
                        return;
                    }
                }
            }

            EnableAdsType(AdsType.Video, false);
            EnableAdsType(AdsType.Banner, false);
        }

        /// <summary>
        /// Retrieves the player's keep upgrade component, return null if the keep or its upgrade component can't be found.
        /// </summary>
        private UpgradeComponent RetrieveKeepUpgradeComponent()
        {
            // Uses the same first-active-keep lookup as TryEnableIntrusiveAds, so OnStart and
            // OnStop resolve the same component while that keep stays first.
            KeepComponent keep = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
            
            if(keep != null)
            {
                return keep.GetComponent<UpgradeComponent>();
            }

            return null;
        }

        /// <summary>
        /// The event source is cast to UpgradeComponent, so this handler is meant only for the
        /// keep's upgrade event.
        /// </summary>
        private void KeepUpgrade_OnComplete(object source, UpgradeCompletedEventArgs args)
        {
            SetAdsEnabled(((UpgradeComponent)source).Level);
        }
        /// <summary>
        /// All three must hold: a timer is selected, its cooldown has elapsed, and the latest
        /// button update allowed the button.
        /// </summary>
        public bool CanShowVideo()
        {
            return currentAdsTime != null &&
                    currentAdsTime.CanShowVideo() &&
                    CanShowFreeCashButton;
        }

        #region Native Functions
        public override void OnStart()
        {
            base.OnStart();

            if (AdsProfileComponent.PendingAge != -1)
            {
                // Pending values go through SetAge with false as the last argument, while
                // NativeSetPlayerAge passes true.
                SetAge(PendingAge, PendingGender, false);
                AdsProfileComponent.PendingAge = -1;
            }

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();

            if (hud != null)
            {
                // These names must match the ones removed in OnStop, or a stale delegate bound to
                // this instance stays on the HUD.
                hud.OverrideNativeFunction("NativeSetPlayerAge", new Action<int, string>(NativeSetPlayerAge));
                hud.OverrideNativeFunction("NativeGetRemainingTimeForVideoAdsTimer", new Func<string>(NativeGetRemainingTimeForVideoAdsTimer));
                hud.OverrideNativeFunction("NativeTriggerVideoAdsForTimer", new Action(NativeTriggerVideoAdsForTimer));
                hud.OverrideNativeFunction("NativeStartDailyVideo", new Action(NativeStartDailyVideo));
                hud.OverrideNativeFunction("NativeSetCurrentTimerForVideoAds", new Func<int,bool>(this.NativeSetCurrentTimerForVideoAds));
            }

            // Reads the row whose Index is 1, when a table exists, and copies its values into the
            // component's properties.
            object[] table_values = table != null ? table.GetRowByFieldValue<int>("Index", 1) : null;

            if (table_values != null)
            {
                ApplyPropertiesFromRow(table_values); //Please do not overwrite this.
            }

            var keepUpgradeComponent = RetrieveKeepUpgradeComponent();
            if (keepUpgradeComponent != null)
            {
                SetAdsEnabled(keepUpgradeComponent.Level);
                // The subscription is removed in OnStop on the keep found at that time.
                keepUpgradeComponent.UpgradeCompleted += KeepUpgrade_OnComplete;
            }

            // Custom Events
            AdsComponent.OnGetAdsRewardCallBackEvent += AdsComponent_OnGetAdsRewardCallBackEvent;
            // These events are static, so each started instance must unsubscribe in OnStop.
            // Otherwise handlers keep firing for a stopped component.
            AdsComponent.OnVideoAdsButtonUpdatedEvent += AdsComponent_OnVideoAddButtonStatusUpdate;
            AdsComponent.OnResignIncentivizedVideoEvent += AdsComponent_OnResignIncentivizedVideo;

            // Interstitials depend only on the CRM switch, while video and banner also depend on
            // keep level and ad blocking.
            if (Scene.CRM.AdsActive() == false)
            {
                EnableAdsType(AdsType.Video, false);
                EnableAdsType(AdsType.Banner, false);
                EnableAdsType(AdsType.Interstitial, false);
            }
            else
            {
                TryEnableIntrusiveAds();
                EnableAdsType(AdsType.Interstitial, true);
            }

            // Each timer needs the scene before RemainingTime, GamePlayTime or OnGetAdsReward are
            // used.
            MarketplaceTime.OnStart(Scene);
            DefeatTime.OnStart(Scene);
            HeroPodiumTime.OnStart(Scene);

            // Rewards restored into ClaimedRewards are re-bound to the current scene.
            if (ClaimedRewards != null)
                ClaimedRewards.Values.ForEach(x => x.ParseInfos(Scene));
        }

        /// <summary>
        /// Undoes every hook made in OnStart.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            // UnOverride all native functions
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();

            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeSetPlayerAge");
                hud.RemoveNativeFunctionOverride("NativeGetRemainingTimeForVideoAdsTimer");
                hud.RemoveNativeFunctionOverride("NativeTriggerVideoAdsForTimer");
                hud.RemoveNativeFunctionOverride("NativeSetCurrentTimerForVideoAds");
                hud.RemoveNativeFunctionOverride("NativeStartDailyVideo");
            }

            var keepUpgradeComponent = RetrieveKeepUpgradeComponent();
            if (keepUpgradeComponent != null)
            {
                keepUpgradeComponent.UpgradeCompleted -= KeepUpgrade_OnComplete;
            }

            AdsComponent.OnGetAdsRewardCallBackEvent -= AdsComponent_OnGetAdsRewardCallBackEvent;
            AdsComponent.OnVideoAdsButtonUpdatedEvent -= AdsComponent_OnVideoAddButtonStatusUpdate;
            AdsComponent.OnResignIncentivizedVideoEvent -= AdsComponent_OnResignIncentivizedVideo;
        }

        /// <summary>
        /// An age of -1 is ignored. The event is raised before SetAge, so Age and Gender still hold
        /// the old values when the arguments are built.
        /// </summary>
        public void NativeSetPlayerAge( int age, string gender )
        {
            if (age == -1)
                return;

            if (OnAgeChanged != null )
            {
                OnAgeChanged(this, new AgeChangedArgs(age, this.Age, gender, this.Gender));
            }

            SetAge(age, gender, true);
        }

        /// <summary>
        /// Shows the age gate only while no age is set (-1) and the scene has a UI, that is, it is
        /// not headless.
        /// </summary>
        public bool TryShowAgeGate ()
        {
            if (this.Age == -1 &&
                !Scene.Headless)
            {
                return ShowAgeGate();
            }

            return false;
        }

        public bool ShowAgeGate()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();

            if (hud != null )
            {
                // Returns true as soon as the event is dispatched, whether or not the popup
                // actually appears.
                hud.DispatchEvent("SHOW_AGE_GATE_POPUP", new { EventName = "ADD_AGEGATE_LOCALIZATION" });
                return true;
            }

            return false;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// A resigned video always falls back to the marketplace timer.
        /// </summary>
        private void AdsComponent_OnResignIncentivizedVideo()
        {
            SetCurrentTime(TimerID.MarketplaceTime);
        }

        /// <summary>
        /// Stores the button flags before reading them to build the HUD payload. RewardId is the
        /// selected timer's enum value, for example 2 for DefeatTime. RewardButton is null when the
        /// button must be hidden.
        /// </summary>
        private void AdsComponent_OnVideoAddButtonStatusUpdate(ButtonUpdatedEventArgs args)
        {
            CanShowFreeCashButton = args.CanShowButton;
            RewardType = args.RewardType;

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();

            if (hud != null && currentAdsTime != null)
            {
                var rewardButton = CanShowFreeCashButton ? new { RewardId = (int)currentAdsTimeId, RewardIconPath = "Card_Card22", RewardsCount = 1 } : null;
                var evt = new { RemainingTimerStr = currentAdsTime.RemainingTimeStr, RewardButton = rewardButton };
                hud.DispatchEvent("VIDEO_RESPONSE", evt, true);
            }
        }

        /// <summary>
        /// The delivered flag is not used, and every callback starts the reward command.
        /// </summary>
        private void AdsComponent_OnGetAdsRewardCallBackEvent(bool delivered)
        {
            OnAdsRewardCallBackCommand();
        }

        #endregion Event Handlers

        #region Native Functions

        /// <summary>
        /// The integer is cast straight to TimerID: 0 is MarketplaceTime, 1 is HeroPodiumTime and 2
        /// is DefeatTime.
        /// </summary>
        [RPC]
        public bool NativeSetCurrentTimerForVideoAds(int id)
        {
            if( !this.Command("NativeSetCurrentTimerForVideoAds", id) )
                return false;

            SetCurrentTime((TimerID)id);
            return true;
        }

        /// <summary>
        /// Returns null when no timer is selected or the button is hidden, and an empty string when
        /// the selected timer is ready.
        /// </summary>
        public string NativeGetRemainingTimeForVideoAdsTimer()
        {
            if (currentAdsTime != null &&
                    CanShowFreeCashButton)
            {
                return currentAdsTime.RemainingTimeStr;
            }
            return null;
        }

        public void NativeTriggerVideoAdsForTimer()
        {
            ShowFreeCash();
        }

        /// <summary>
        /// When no video can be shown, the HUD still gets REWARD_VIDEO_CLOSED with Delivered false
        /// so it can close its flow.
        /// </summary>
        public void NativeStartDailyVideo()
        {
            if (ShowFreeCash() == false)
            {
                HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
                if (hud != null)
                {
                    hud.DispatchEvent("REWARD_VIDEO_CLOSED", new { Delivered = false });
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Runs in two passes. When ServerCommand returns false on the server, it sends a portal
        /// request and returns true at once. The response handler then calls ServerCommand again
        /// with the inventory JSON, and that call takes the path below.
        /// </summary>
        [RPC]
        public bool OnAdsRewardCallBackCommand(ServerData adsInventory = null)
        {
            if (!this.ServerCommand("OnAdsRewardCallBackCommand", adsInventory))
            {
                if (Scene.Synchronization.IsServer)
                {
                    // Request adsInventory
                    GamePortalRequest request = new GamePortalRequest("GSGetAdsInventory");
                    request.SendSessionRequired = true;
                    request.ReceiveSessionRequired = false;
                    // The request carries the room server key and needs a session to send but not
                    // to receive.
                    request.AddArgument("serverKey", Scene.RoomServer.ServerKey);

                    // The portal event fires for every request, so the handler filters by request
                    // name and unsubscribes on its first matching response. A non-zero response
                    // code goes to the profile's error handling. A success without an adsInventory
                    // key does nothing.
                    GamePortalRequestCompleted = delegate (GamePortalRequest requestDone)
                       {
                           if (requestDone.Request == "GSGetAdsInventory")
                           {
                               Scene.GamePortal.RequestCompleted -= GamePortalRequestCompleted;
                               if (requestDone.ResponseCode != 0)
                               {
                                   ProfileComponent m_ProfileComponent = Scene.GetGlobalComponent<ProfileComponent>();
                                   m_ProfileComponent.ProcessError(requestDone);
                               }
                               else
                               {
                                   JsonValue responseJsonValue = requestDone.ResponseJson["response"]["data"];
                                   if (responseJsonValue.Has("adsInventory"))
                                   {
                                       string adsInventoryJson = responseJsonValue["adsInventory"].ToString();
                                       this.ServerCommand("OnAdsRewardCallBackCommand", adsInventoryJson);
                                   }
                               }
                           }
                       };
                    Scene.GamePortal.RequestCompleted += GamePortalRequestCompleted;
                    Scene.GamePortal.SendRequest(request);
                    return true;
                }

                return false;
            }

            // The HUD hears about a delivered reward only when SetAdsInventory returns true.
            if (SetAdsInventory(adsInventory.Data as string))
            {
                HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
                if (hud != null)
                {
                    hud.DispatchEvent("REWARD_VIDEO_CLOSED", new { Delivered = true }, true);
                }
            }

            return true;
        }

        /// <summary>
        /// Each inventory entry holds cumulative quantities. For example, if ClaimedRewards has
        /// Gold at 3 and the inventory says 5, a reward of 2 is granted and the stored entry
        /// becomes 5. If the inventory says 5 again, nothing is granted. Returns false before
        /// parsing anything when the player has no LootChestsComponent.
        /// </summary>
        public bool SetAdsInventory(string adsInventoryJson)
        {
            JsonValue AdsInventory = JsonValue.FromJSONString(adsInventoryJson);
            var rewards = new List<Reward>();

            LootChestsComponent lootChests = Scene.GetPlayer().GetComponent<LootChestsComponent>();

            if (lootChests == null)
                return false;

            foreach (JsonValue reward in AdsInventory)
            {
                var deltaRewards = Reward.CreateRewards(reward, Scene, Reward.FromType.Ads);

                foreach (Reward deltaReward in deltaRewards)
                {
                    adsInventory[deltaReward.Name] = deltaReward;
                    //  cumulate and set new reward
                    var claimed = 0;
                    if (ClaimedRewards.ContainsKey(deltaReward.Name))
                    {
                        claimed = ClaimedRewards[deltaReward.Name].Qty;
                    }

                    if (claimed < deltaReward.Qty)
                    {
                        var realReward = Reward.CreateRewards(deltaReward.Qty, deltaReward.Name, deltaReward.Message, Reward.FromType.Ads, Scene).First();
                        realReward.Qty -= claimed;

                        // Skip rewards are claimed at once, and every other category goes into one
                        // gift loot chest.
                        if (realReward.Infos.Category == RewardInfos.RewardCategory.Skip ||
                            realReward.Infos.Category == RewardInfos.RewardCategory.SkipHeroTimer)
                        {
                            realReward.Claim(Scene, null);
                        }
                        else
                        {
                            rewards.Add(realReward);
                        }
                    }

                    // Stored even when nothing was granted, so the next inventory is compared with
                    // the latest total.
                    ClaimedRewards[deltaReward.Name] = deltaReward;
                }
            }

            // The marketplace cooldown restarts only when chest rewards were added, so a grant
            // made up only of skips leaves the timer as it was.
            if (rewards.Count != 0)
            {
                MarketplaceTime.OnGetAdsReward();
                SetCurrentTime(TimerID.MarketplaceTime);
            }

            return lootChests.AddLootChestWithRewardList(rewards, null, LootChestsComponent.LootChestType.Gift, true, true);
        }
        #endregion Commands

        #region Nested Classes

        /// <summary>
        /// NextVideoTime is serialized, unlike Location. OnStart must give a timer its scene before
        /// any time-based member is read.
        /// </summary>
        public abstract class AdsVideoTimerBase
        {
            protected abstract double CalculateNextVideoRewardTimer();

            [DoNotSerialize]
            public string Location { get; set; }

            public DateTime NextVideoTime { get; set; }

            private Scene scene;

            /// <summary>
            /// Time elapsed on the command clock since the player's first connection.
            /// </summary>
            protected TimeSpan GamePlayTime
            {
                get
                {
                    PlayerProfileComponent playerProfileComponent = scene.GetPlayer().GetComponent<PlayerProfileComponent>();
                    return scene.Commander.TimeStamp - playerProfileComponent.FirstConnectionTime;
                }
            }
            
            [PassCheckSum]
            public string RemainingTimeStr
            {
                get
                {
                    if (CanShowVideo())
                        return "";

                    // Safe to read .Value here, because CanShowVideo returning false means
                    // RemainingTime is not null.
                    var remainingTime = RemainingTime.Value;

                    return DateTimeUtil.FormatTime(Time.FromSeconds((float)remainingTime.TotalSeconds), true);
                }
            }
            
            [PassCheckSum]
            public TimeSpan? RemainingTime
            {
                get
                {
                    // Null when the timer was never started (default DateTime) or the end time has
                    // already passed.
                    if (NextVideoTime == default(DateTime) || scene.Commander.TimeStamp > NextVideoTime)
                        return null;
                    else
                        return NextVideoTime - scene.Commander.TimeStamp;
                }
            }

            public void OnStart( Scene s )
            {
                scene = s;
            }

            public bool CanShowVideo()
            {
                return RemainingTime == null;
            }

            /// <summary>
            /// Starts the next cooldown from now. For a default fixed timer that is 60 × 60 = 3600
            /// seconds, one hour from now.
            /// </summary>
            public void OnGetAdsReward()
            {
                NextVideoTime = scene.Commander.TimeStamp + TimeSpan.FromSeconds((float)CalculateNextVideoRewardTimer());
            }
        }

        /// <summary>
        /// Maps minutes of play time to a cooldown in minutes along a quadratic Bezier curve. The x
        /// coordinates are GpMin, ControlX and GpMax, and the y coordinates are TimerMin, ControlY
        /// and TimerMax.
        /// </summary>
        public class AdsVideoTimerCurve : AdsVideoTimerBase
        {
                                    
            //30 a 450 minutes
            [DoNotSerialize]
            public int TimerMin
            {
                get;
                private set;
            }

            [DoNotSerialize]
            public int TimerMax
            {
                get;
                private set;
            }

            [DoNotSerialize]
            public int GpMin
            {
                get;
                private set;
            }

            [DoNotSerialize]
            public int GpMax
            {
                get;
                private set;
            }
            
            [DoNotSerialize]
            public int ControlX
            {
                get;
                private set;
            }

            [DoNotSerialize]
            public int ControlY
            {
                get;
                private set;
            }

            public AdsVideoTimerCurve() : base()
            {
                TimerMin = 30;
                TimerMax = 450;
                GpMin = TimerMin;
                GpMax = 265;
                ControlX = 70;
                ControlY = 410;
            }

            /// <summary>
            /// Solves x(t) equals the play minutes for t with the quadratic formula, clamps t to
            /// between 0 and 1, then evaluates y(t). With the defaults, 30 or fewer minutes gives t
            /// 0 and 30 minutes (1800 s). At 265 minutes the discriminant is 152100, its square
            /// root is 390, and t is (−80+390)/310 = 1, giving 450 minutes (27000 s). Anything
            /// later also clamps to 450.
            /// </summary>
            protected override double CalculateNextVideoRewardTimer()
            {

                double gptime = (GamePlayTime.TotalSeconds / 60.0);

                int b = 2 * (-GpMin + ControlX);
                double delta = b * b - 4 * (GpMin - 2 * ControlX + GpMax) * (GpMin - gptime);
                // A negative discriminant is clamped to zero, which can only happen below GpMin
                // and then clamps t to 0.
                double t = -2 * (-GpMin + ControlX) + Math.Sqrt( Math.Max(delta, 0) );
                double a = 2 * (GpMin - 2 * ControlX + GpMax);

                t = Math.Min(1, Math.Max(0, t / a));

                double it = (1 - t);
                double adWatchedDelay = it * it * TimerMin + 2.0 * (1.0 - t) * t * ControlY + t * t * TimerMax;
                return adWatchedDelay * 60;
            }
            
        }

        /// <summary>
        /// Same cooldown after every reward, stored in whole minutes.
        /// </summary>
        public class AdsVideoTimerFixed : AdsVideoTimerBase
        {
            [DoNotSerialize]
            public int FixedDelay
            {
                get;
                private set;
            }

            public AdsVideoTimerFixed ( TimeSpan delay) : base()
            {
                // The TimeSpan is truncated to whole minutes, so 90 seconds becomes 1.
                FixedDelay = (int)delay.TotalMinutes;
            }
            
            public AdsVideoTimerFixed () : base()
            {
                FixedDelay = 60;
            }

            protected override double CalculateNextVideoRewardTimer()
            {
                return FixedDelay * 60;
            }
        }

        /// <summary>
        /// The constructor takes the new values before the old ones, which is the order
        /// NativeSetPlayerAge passes them.
        /// </summary>
        public class AgeChangedArgs : EventArgs
        {
            public int OldAge
            {
                get;
                private set;
            }

            public int NewAge
            {
                get;
                private set;
            }

            public string OldGender
            {
                get;
                private set;
            }

            public string NewGender
            {
                get;
                private set;
            }

            public AgeChangedArgs(int newAge, int oldAge, string newGender, string oldGender)
            {
                OldAge = oldAge;
                NewAge = newAge;
                OldGender = oldGender;
                NewGender = newGender;
            }
        }

        #endregion
    }
}
