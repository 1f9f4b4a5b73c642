/*
 * Runs the guild warship building: it turns upgrades into rewards read from its property table,
 * shows perk popups, and keeps a HUD bubble over the deck child for donating or requesting troops.
 * OnStart registers the HUD native callbacks and subscribes to upgrade and game-portal events, and
 * OnStop undoes each of them. The troop flow starts from HUD callbacks into the RPC methods
 * RequestTroops or DonateTroops, which on the server send GSRequestTroops or GSDonateTroops
 * requests. GamePortal_RequestCompleted receives the reply and relays it through
 * SendTroopRequestedToClient or SendTroopsDonatedToClient, which apply the result. The fields
 * shared along the way are clanComponent, which is assigned only when OnStart runs in the Build
 * phase, and serverParameters, which holds the last donation outcome seen on the server until
 * OnTroopsDonated uses it.
 */
namespace Game
{
    using Ixtarex.Engine;
    using Ixtarex.Util;
    using JsonFx.Json;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Component for the guild warship building, and it stays active in headless mode. It reads
    /// reward rows by level from the property table it inherits, and troop counts from the
    /// GuildTrainingGroundComponent on the same object.
    /// </summary>
    [Component("Game Specific/Buildings/Guild Boat", false), KeepInHeadlessMode(true)]
    internal class GuildBoatComponent : PropertyTableComponent
    {
        /// <summary>
        /// Set when an upgrade completes while this warship is the selected build target. The next
        /// OnUpdate clears it and calls CollectUpgradeRewards once.
        /// </summary>
        private bool shouldCollectRewards;
        /// <summary>
        /// Spawned instance of the RewardsReadyToBeCollectedVFX template. OnUpdate spawns it only
        /// while this is null, so one instance exists per pending reward, and CollectUpgradeRewards
        /// destroys it and resets it to null.
        /// </summary>
        private GameObject rewardsReadyToBeCollectedVFX;
        private HUDComponent hud;
        private BuildPhaseControlsComponent buildControls;
        private BuildingUpgradeComponent upgrade;
        /// <summary>
        /// Assigned only when OnStart runs in the Build phase, so outside that phase it stays null.
        /// Some members test it with ?. or a null check and others use it directly.
        /// </summary>
        private ClanComponent clanComponent;
        private UpgradeProgressBarComponent progressBar;
        /// <summary>
        /// Floating info bubble from HUDComponent.CreateFloatingElement. It is disposed and nulled
        /// by HideTroopDonationFeedback, so a non-null value means a bubble is on screen.
        /// </summary>
        private HUDComponent.FloatingElement troopDonationFeedback;
        /// <summary>
        /// Label last pushed into troopDonationFeedback. A different label makes
        /// ShowTroopDonationFeedback push new data instead of only moving the bubble.
        /// </summary>
        private string currentlyDisplayedFeedback;
        /// <summary>
        /// Outcome of the last GSDonateTroops reply seen by the server: success, troop code name,
        /// camp node index, food and recipient id. On the server, OnTroopsDonated accepts only
        /// arguments equal to these five values and then sets it back to null.
        /// </summary>
        private Tuple<bool, string, int, int, string> serverParameters;

        /// <summary>
        /// True from an upgrade to a level with reward rows until CollectUpgradeRewards hands those
        /// rewards out.
        /// </summary>
        public bool UpgradeRewardToBeCollected { get; private set; }

        public bool ShowDonateTroopsNotif { get; set; }

        public bool JustUpgraded { get; set; }

        /// <summary>
        /// Level of the last completed upgrade, or -1 when none is pending. NativeGetGuildInfos
        /// marks the perk row at this level as new and then resets it through ResetNewPerkUnlocked.
        /// </summary>
        public int NewPerkUnlocked { get; private set; }

        /// <summary>
        /// Start of the troop request cooldown. TroopsRequestCooldown adds the wait time to this,
        /// so default(DateTime) or DateTime.MinValue puts the end of the cooldown in the past.
        /// </summary>
        public DateTime LastTroopsRequestTime { get; set; }

        public Template RewardsReadyToBeCollectedVFX { get; set; }

        public Template RewardsCollectedVFX { get; set; }

        [LocalizationString]
        public string DonateBubbleStringId { get; set; }

        [LocalizationString]
        public string RequestBubbleStringId { get; set; }

        [FileName("All", "*.tga;*.png;*.jpg")]
        public string RequestTimerIconFile { get; set; }

        /// <summary>
        /// Troop type sent when a request names no specific soldier. NativeGetCampsInfo treats a
        /// request of this type as matching every camp's soldier type.
        /// </summary>
        public static readonly string AnyTroopRequestId = "any";

        /// <summary>Fires when the clan upgrades the warship.</summary>
        public event EventHandler OnGuildWarshipUpgradeConfirmed;

        /// <summary>Fires when the player requests, receives or donates troops.</summary>
        public event OnGuildInteractionFunction OnGuildInteraction;

        /// <summary>Fires when the player requesting a new troop type.</summary>
        public event OnGuildTroopInfoFunction OnGuildTroopInfo;

        /// <summary>
        /// Payload of OnGuildInteraction. TroopInfos and Amount default to null and 0, so a request
        /// interaction carries only its type.
        /// </summary>
        public class GuildInteractionArgs : EventArgs
        {
            public GuildInteractionType InteractionType;           
            public TroopsTypeComponent.TroopInfos TroopInfos;
            public int Amount;

            public GuildInteractionArgs(GuildInteractionType interactionType, TroopsTypeComponent.TroopInfos troopInfos = null, int amount = 0)
            {
                this.InteractionType = interactionType;
                this.TroopInfos = troopInfos;
                this.Amount = amount;
            }

            public enum GuildInteractionType
            {
                DonatedTroop,
                RequestedTroop,
                ReceivedTroop,
                EarnedRings,
            };
        }

        /// <summary>
        /// Payload of OnGuildTroopInfo. Amount is how many units of TroopInfos fit in the warship,
        /// or the raw capacity when no troop type was chosen.
        /// </summary>
        public class GuildTroopInfoArgs : EventArgs
        {
            public TroopsTypeComponent.TroopInfos TroopInfos;
            public int Amount;

            public GuildTroopInfoArgs(TroopsTypeComponent.TroopInfos troopInfos, int amount)
            {
                this.TroopInfos = troopInfos;
                this.Amount = amount;
            }
        }

        public delegate void OnGuildInteractionFunction(object sender, GuildInteractionArgs args);

        public delegate void OnGuildTroopInfoFunction(object sender, GuildTroopInfoArgs args);

        /// <summary>
        /// Set by the unlock notification handler once the "Building23" unlock has been shown.
        /// OnStart reads it to avoid scheduling the tutorial again.
        /// </summary>
        public bool ShownGuildBoatTutorial { get; private set; }

        /// <summary>
        /// Template and parent used in OnStart to spawn a placeholder model while the warship is at
        /// level 0. Nothing is spawned unless both are set.
        /// </summary>
        public Template UnbuiltGuildBoatTemplate { get; private set; }

        public GameObject UnbuiltGuildBoatParent { get; private set; }

        /// <summary>Readonly whether the warship is full of troops or not.</summary>
        public bool IsWarshipFull
        {
            get
            {
                // Full and Empty both come from the GuildTrainingGroundComponent on this
                // GameObject, which holds the troops the warship has received.
                return this.GetComponent<GuildTrainingGroundComponent>().Full;
            }
        }

        /// <summary>Readonly whether the warship is empty of troops or not.</summary>
        public bool IsWarshipEmpty
        {
            get
            {
                return this.GetComponent<GuildTrainingGroundComponent>().Empty;
            }
        }

        /// <summary>
        /// Whether the player can request troops or not.
        /// </summary>
        [PassCheckSum]
        public bool CanRequestTroops
        {
            get
            {
                // Needs all three conditions: a guild, a cooldown of zero or less seconds, and an
                // empty warship.
                return clanComponent.HasGuild() && this.TroopsRequestCooldown.TotalSeconds <= 0 && this.IsWarshipEmpty;
            }
        }

        /// <summary>Get the cooldown of the donations.</summary>
        public TimeSpan TroopsRequestCooldown
        {
            get
            {
                // Remaining request cooldown, which goes negative once the cooldown has passed.
                // Example: a guild wait of 3600 s is passed to the rune as 60 minutes; if the
                // boosted value is 45, a request made 30 minutes ago leaves 15 minutes.
                RuneComponent runes = this.Scene.GetPlayer().GetComponent<RuneComponent>();
                // With no clan component the guild wait counts as 0 seconds, so the wait becomes
                // whatever the rune returns for 0.
                double guildCooldown = this.clanComponent?.GetTroopsRequestWaitTimer().TotalSeconds ?? 0d;
                bool isBoosted = false;
                var actualWaitTime = TimeSpan.FromMinutes(runes.GetBoostedValue(RuneComponent.Type.ReduceDonationTimer, (float)guildCooldown / 60f, out isBoosted));
                // Uses the commander's timestamp rather than the machine clock, so server and
                // client compute the same remaining time.
                return this.LastTroopsRequestTime + actualWaitTime - this.Scene.Commander.TimeStamp;
            }
        }

        /// <summary>
        /// Placeholder instance spawned in OnStart at level 0. upgrade_UpgradeCompleted destroys
        /// it.
        /// </summary>
        private GameObject unbuiltGuildBoat = null;
        /// <summary>
        /// Child object named "Building25". Donation bubbles and the request timer bar are anchored
        /// on it, and OnUpdate compares it with the selected build target.
        /// </summary>
        private GameObject guildDeck = null;
        /// <summary>
        /// Count of Build-phase constant updates left before the unlock notification for this
        /// building is shown. OnStart sets it to 2 and 0 means nothing is scheduled.
        /// </summary>
        private int showGuildBoatTutorial = 0;
        /// <summary>
        /// Handle of the PAYGEM_POPUP_PROMPT listener added in NativeGuildDonateTroops. It is
        /// removed and nulled after the popup is answered, or at once if no popup was shown.
        /// </summary>
        private object popupListener = null;

        public GuildBoatComponent()
        {
            // The workbook that backs this.table, whose rows carry Level, RewardType, Amount,
            // CardRarity, CardType and CardID columns. NewPerkUnlocked starts at -1, meaning no
            // perk is pending.
            this.DatabasePath = "Design/Siege_Data.xls";
            this.NewPerkUnlocked = -1;
        }

        [RPC]
        public bool ResetDonationTimestamp()
        {
            // Cheat: only when CheatCommand accepts the call is the request timestamp cleared,
            // which ends the cooldown.
            if (!this.CheatCommand("ResetDonationTimestamp"))
            {
                return false;
            }

            this.LastTroopsRequestTime = default(DateTime);
            return true;
        }


        public override void OnStart()
        {
            base.OnStart();

            GameObject gameplayGameObject = this.Scene.GetGameplay();

            this.buildControls = gameplayGameObject.GetComponent<BuildPhaseControlsComponent>();
            // FirstOrDefault leaves guildDeck null if no child has this name.
            this.guildDeck = this.GameObject.AllChildren.FirstOrDefault(x => x.Name == "Building25");

            this.hud = gameplayGameObject.GetComponent<HUDComponent>();
            if (this.hud != null)
            {
                // Each callback is registered under the name the HUD calls. OnStop removes the
                // same set, so the two lists must be kept in step.
                this.hud.OverrideNativeFunction("NativeGetGuildInfos", new Func<Dictionary<string, object>>(this.NativeGetGuildInfos), true, false);
                this.hud.OverrideNativeFunction("NativeGuildBubbleReleased", new Func<int, bool>(NativeGuildBubbleReleased), false, false);
                this.hud.OverrideNativeFunction("NativeGuildDonateTroops", new Action<string, int>(NativeGuildDonateTroops), true, false);
                this.hud.OverrideNativeFunction("NativeGuildRequestTroops", new Action<int>(NativeGuildRequestTroops), true, false);
                this.hud.OverrideNativeFunction("NativeGetTroopRequestTimer", new Func<object>(NativeGetTroopRequestTimer), true, false);
                this.hud.OverrideNativeFunction("NativeGetCampsInfo", new Func<string, object>(NativeGetCampsInfo), true, false);
            }

            this.upgrade = this.GetComponent<BuildingUpgradeComponent>();
            // Both subscriptions are paired with removals in OnStop. Without those removals the
            // handlers would outlive the component.
            this.upgrade.UpgradeCompleted += this.upgrade_UpgradeCompleted;

            this.Scene.GamePortal.RequestCompleted += this.GamePortal_RequestCompleted;

            // The tutorial check, the unlock listener and the clan component are set up only when
            // the scene starts in the Build phase.
            if (this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                GameObject playerGameObject = this.Scene.GetPlayer();
                PlayerProfileComponent playerProfile = playerGameObject?.GetComponent<PlayerProfileComponent>();
                // Schedules the unlock notification only when the keep level allows level 1, the
                // tutorial has not been seen, and "Building23" is not already in the player's
                // unlocked list.
                if (this.upgrade.CanUpgradeToLevel(UpgradeConditions.KeepLevelRequired, 1, false)
                    && !this.ShownGuildBoatTutorial && !playerProfile.AlreadyUnlockedBuildings.Contains("Building23"))
                {
                    // The value 2 makes OnConstantUpdate show the notification on its second
                    // Build-phase tick, not during start-up.
                    this.showGuildBoatTutorial = 2;
                }

                UnlockNotificationComponent unlockNotif = playerGameObject?.GetComponent<UnlockNotificationComponent>();
                if (unlockNotif != null)
                {
                    unlockNotif.OnUnlockNotificationDisplayed += this.unlockNotif_OnUnlockNotificationDisplayed;
                }

                this.clanComponent = playerGameObject.GetComponent<ClanComponent>();
            }

            this.progressBar = this.GetComponent<UpgradeProgressBarComponent>();

            // Only a fresh level-0 warship gets the placeholder, and only when rendering is on.
            if (!this.Scene.Headless)
            {
                if (this.upgrade != null && this.upgrade.Level == 0 && this.UnbuiltGuildBoatParent != null && this.UnbuiltGuildBoatTemplate != null)
                {
                    this.unbuiltGuildBoat = this.UnbuiltGuildBoatParent.AddGameObject(this.UnbuiltGuildBoatTemplate);
                }
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (this.Scene.Headless) return;

            // These branches form a priority chain. A pending collect runs first, then a reward
            // waiting to be collected, then the donation bubble, and otherwise the bubble is
            // hidden.
            if (this.shouldCollectRewards)
            {
                this.shouldCollectRewards = false;
                this.CollectUpgradeRewards();
            }
            else if (this.UpgradeRewardToBeCollected && this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && !this.GetComponent<BuildingComponent>().IsDestroyed)
            {
                // Runs every frame while a reward waits in the Build phase on an intact building,
                // so the bubble follows the camera.
                this.ShowBubble();

                if (!this.Scene.Headless && this.RewardsReadyToBeCollectedVFX != null && this.rewardsReadyToBeCollectedVFX == null)
                {
                    this.rewardsReadyToBeCollectedVFX = this.Scene.Root.AddGameObject(this.RewardsReadyToBeCollectedVFX, this.GameObject.WorldPosition);
                }
            }
            else if (this.clanComponent != null && this.clanComponent.HasGuild() && this.clanComponent.HasPerk(ClanComponent.GuildPerk.PerkDonateTroops) 
                && this.buildControls != null && this.buildControls.TargetObject != this.guildDeck && (this.buildControls.TargetObject == null || !this.buildControls.Target.TargetBuildingPlacement.IsMoving)
                && this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && !this.GetComponent<BuildingComponent>().IsDestroyed && !(this.upgrade != null && this.upgrade.Upgrading))
            {
                // The donation feedback needs a guild with the donate perk and the Build phase.
                // The warship must be intact and not upgrading, its deck must not be the selected
                // object, and any selected object must not be being moved.
                this.ShowTroopDonationFeedback();
            }
            else
            {
                // In every other state the donation bubble is disposed. The request timer bar is
                // left as it is.
                this.HideTroopDonationFeedback();
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // The countdown moves only during the Build phase. It stays at zero after it fires, so
            // the notification appears once per OnStart.
            if (this.showGuildBoatTutorial > 0 && this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                --this.showGuildBoatTutorial;
                if (this.showGuildBoatTutorial == 0)
                {
                    var unlockNotif = this.Scene.GetPlayer()?.GetComponent<UnlockNotificationComponent>();
                    if (unlockNotif != null)
                    {
                        var building = this.GetComponent<BuildingComponent>();
                        unlockNotif.ShowUnlockBuilding(building);
                    }
                }
            }
        }

        /// <summary>
        /// Hides the reward bubble by sending the same component id that ShowBubble used.
        /// </summary>
        private void HideBubble()
        {
            if (this.hud != null)
            {
                this.hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new
                {
                    id = this.GetComponent<IdComponent>().ComponentId,
                    show = false,
                });

            }
        }

        /// <summary>
        /// Places the reward bubble at the building's position plus BubbleOffset, converted to a
        /// screen ratio. It is hidden, not removed, while the selected building is being moved.
        /// </summary>
        private void ShowBubble()
        {
            if (this.hud != null)
            {
                Vector2 screenPos = this.Scene.MainCamera.WorldToScreenRatio(
                    this.GameObject.WorldPosition + this.GetComponent<BuildingComponent>().BubbleOffset);
                this.hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new
                {
                    id = this.GetComponent<IdComponent>().ComponentId,
                    btnId = 23,
                    x = screenPos.X,
                    y = screenPos.Y,
                    scale = this.hud.GetElementScale(this.hud.ScaleUpgradeCompletedBubble),
                    visible = !(this.buildControls != null && this.buildControls.Target != null && this.buildControls.Target.TargetBuildingPlacement.IsMoving),
                    isResource = false,
                });
            }
        }

        /// <summary>Show a clickable bubble over the warship that provides options to donate and request troops.</summary>
        private void ShowTroopDonationFeedback()
        {
            // Picks one of three states. A bubble saying donate when another member has an open
            // request, or saying request when the player can request. A timer bar while the
            // cooldown runs. Nothing otherwise.
            if (this.hud == null)
            {
                return;
            }

            var members = this.clanComponent.GetMemberList();
            string playerCredential = this.clanComponent.GetComponent<PlayerProfileComponent>().AccountId;
            // The player's own entry is excluded, so the player's own open request never shows as
            // a donate prompt.
            if ((members != null && members.Where(x => x.AccountId != playerCredential).Any(x => x.RequestTroops != null)) || this.CanRequestTroops)
            {
                string bubbleLabel = "";
                // Donate wins over request when both apply, because this test is checked first.
                if (members != null && members.Where(x => x.AccountId != playerCredential).Any(x => x.RequestTroops != null))
                {
                    bubbleLabel = this.DonateBubbleStringId;
                }
                else if (this.CanRequestTroops)
                {
                    bubbleLabel = this.RequestBubbleStringId;
                }

                Vector2 screenPos = this.Scene.MainCamera.WorldToScreenRatio(this.guildDeck.WorldPosition + this.guildDeck.GetComponent<BuildingComponent>().BubbleOffset);
                float scale = this.hud.GetElementScale(this.hud.ScaleForgeBubble);
                // Full data is pushed only when the bubble is new or its label changed. Otherwise
                // the existing character is only moved and rescaled each frame.
                if (this.troopDonationFeedback == null || bubbleLabel != this.currentlyDisplayedFeedback)
                {
                    var data = new Dictionary<string, object>
                    {
                        { "id", this.GetComponent<IdComponent>().ComponentId },
                        { "msg", bubbleLabel },
                        { "x", screenPos.X },
                        { "y", screenPos.Y },
                        { "scale", scale },
                        { "visible", true },
                    };

                    // Create a new main bubble
                    if (this.troopDonationFeedback == null)
                    {
                        int vfxId = this.GetComponent<IdComponent>().ComponentId;
                        // The bubble is keyed by this component's id, the same id the HUD sends
                        // back when bubbles are released.
                        this.troopDonationFeedback = this.hud.CreateFloatingElement("SHOW_INFO_BUBBLE", vfxId, data);
                    }
                    // Main bubble needs updating to say new units or request
                    else if (bubbleLabel != this.currentlyDisplayedFeedback)
                    {
                        this.troopDonationFeedback.Data = data;
                    }

                    // Records the label so the next frame with the same label takes the cheaper
                    // reposition path.
                    this.currentlyDisplayedFeedback = bubbleLabel;
                }
                else
                {
                    // Keeps the bubble attached to the deck while the camera moves or zooms.
                    this.troopDonationFeedback.Character.ScreenPosition = screenPos;
                    this.troopDonationFeedback.Character.Scale = new Vector2(scale, scale);
                }

                // Hide the timer because the info bubble is now the main bubble
                this.progressBar.HideProgressBar();
            }
            else if (this.clanComponent.HasGuild() && this.TroopsRequestCooldown > TimeSpan.Zero)
            {
                // The bar is started only when it is not already running, so it is not restarted
                // every frame. Example: 900 s of cooldown left starts a 900 s bar from the current
                // timestamp.
                if (!this.progressBar.Progressing)
                {
                    // Request timer icon
                    this.HideTroopDonationFeedback();
                    this.progressBar.ShowProgressBar(this.guildDeck, Scene.Commander.TimeStamp, Time.FromSeconds((float)this.TroopsRequestCooldown.TotalSeconds), this.RequestTimerIconFile);
                }
            }
            else
            {
                // No guild, or a finished cooldown with nothing to show, clears the bubble.
                this.HideTroopDonationFeedback();
            }
        }

        private void HideTroopDonationFeedback()
        {
            // Calling this when no bubble exists does nothing. Nulling the field makes the next
            // ShowTroopDonationFeedback create a new element.
            if (this.troopDonationFeedback != null)
            {
                this.troopDonationFeedback.Dispose();
                this.troopDonationFeedback = null;
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            this.upgrade.UpgradeCompleted -= this.upgrade_UpgradeCompleted;
            this.Scene.GamePortal.RequestCompleted -= this.GamePortal_RequestCompleted;

            if (this.hud != null)
            {
                this.hud.RemoveNativeFunctionOverride("NativeGetGuildInfos");
                // This override is removed by passing a delegate to the method, while the others
                // are removed by name.
                this.hud.RemoveNativeFunctionOverride(new Func<int, bool>(this.NativeGuildBubbleReleased));
                this.hud.RemoveNativeFunctionOverride("NativeGuildDonateTroops");
                this.hud.RemoveNativeFunctionOverride("NativeGuildRequestTroops");
                this.hud.RemoveNativeFunctionOverride("NativeGetTroopRequestTimer");
                this.hud.RemoveNativeFunctionOverride("NativeGetCampsInfo");
            }

            UnlockNotificationComponent unlockNotif = this.Scene.GetPlayer()?.GetComponent<UnlockNotificationComponent>();
            if (unlockNotif != null)
            {
                unlockNotif.OnUnlockNotificationDisplayed -= this.unlockNotif_OnUnlockNotificationDisplayed;
            }

            this.HideTroopDonationFeedback();
        }

        /// <summary>
        /// Handles upgrade completion for this building only. It flags rewards when the new level
        /// has reward rows and records the level as the new perk. It may set the donate-perk
        /// notice, and it removes the placeholder.
        /// </summary>
        private void upgrade_UpgradeCompleted(object sender, UpgradeCompletedEventArgs e)
        {
            // Only handle building component of this game object
            if (e.Source as UpgradeComponent != this.upgrade) return;

            // Check to give possible rewards for this level
            if (this.HasRewardsForLevel(this.upgrade.Level))
            {
                // Collecting is deferred to CollectUpgradeRewards, either from the bubble tap or
                // on the next OnUpdate.
                this.UpgradeRewardToBeCollected = true;

                if (!this.Scene.Headless)
                {
                    // When the warship is the selected object, the rewards are collected on the
                    // next update without waiting for a tap.
                    if (this.buildControls != null && this.buildControls.TargetObject == this.GameObject)
                    {
                        this.shouldCollectRewards = true;
                    }

                    // The donation bubble is removed because the reward bubble takes over in
                    // OnUpdate.
                    this.HideTroopDonationFeedback();
                }
            }

            // Perks are keyed by warship level, so the new level is also the id of the perk just
            // unlocked.
            this.NewPerkUnlocked = this.upgrade.Level;
            // Reaching exactly the donate-troops perk level raises the one-time donate notice.
            if (this.NewPerkUnlocked == ClanComponent.GuildPerk.PerkDonateTroops.ToInt())
            {
                this.ShowDonateTroopsNotif = true;
            }

            this.JustUpgraded = true;

            if (!this.Scene.Headless)
            {
                // Destroy the ghost
                if (this.unbuiltGuildBoat != null)
                {
                    // The ghost is destroyed, but the field still holds the destroyed object
                    // afterwards.
                    this.unbuiltGuildBoat.Destroy();
                }
            }
        }

        /// <summary>
        /// Marks the tutorial as seen when the notification just shown is for "Building23".
        /// </summary>
        private void unlockNotif_OnUnlockNotificationDisplayed(object sender, UnlockNotificationComponent.UnlockNotificationDisplayedArgs e)
        {
            if (e.Unlocked == "Building23")
            {
                this.ShownGuildBoatTutorial = true;
            }
        }

        /// <summary>
        /// Checks if rewards on this level.
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        private bool HasRewardsForLevel(int level)
        {
            // True when any table row's Level equals the given level. Example: rows at levels 1, 1
            // and 3 give true for 3 and false for 2. The Level column index is looked up again for
            // each row.
            return this.table.Rows.Any((x) => Convert.ToInt32(x[this.table.GetFieldIndex("Level")], CultureInfo.InvariantCulture) == level);
        }

        /// <summary>
        /// This function is called when the player presses Claim Rewards 1) from the info bubble, or 2) after upgrading to the next level and being on the same level by which the upgrade was initialized.
        /// </summary>
        /// <returns></returns>
        [RPC]
        public bool CollectUpgradeRewards()
        {
            // Runs only with a pending reward, in the Build phase, and after Command accepts the
            // call. Otherwise nothing changes and it returns false.
            if (!this.UpgradeRewardToBeCollected || this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build
                || !this.Command("CollectUpgradeRewards"))
            {
                return false;
            }

            // Column indexes are looked up once here and reused for every reward row below.
            int fieldRewardType = this.table.GetFieldIndex("RewardType");
            int fieldAmount = this.table.GetFieldIndex("Amount");
            int fieldCardRarity = this.table.GetFieldIndex("CardRarity");
            int fieldCardType = this.table.GetFieldIndex("CardType");
            int fieldCardID = this.table.GetFieldIndex("CardID");

            var rewardsList = new List<Reward>();
            // Uses the current upgrade level, so every table row at that level becomes one reward.
            // Example: two rows at level 3 give two RewardDescriptions, and their rewards all go
            // into one chest.
            var rewardTable = this.table.Rows.Where(x => Convert.ToInt32(x[this.table.GetFieldIndex("Level")], CultureInfo.InvariantCulture) == this.upgrade.Level);
            foreach (object[] rewardRow in rewardTable)
            {
                // Each row is wrapped in a one-entry RewardRow so that RewardTableComponent's
                // CreateRewards builds the actual rewards. The text cells are trimmed and Amount
                // is forced to int.
                var reward = new RewardTableComponent.RewardRow
                {
                    ID = this.upgrade.Level.ToString(),
                    Rewards = new List<RewardTableComponent.RewardRow.RewardDescription>()
                    {
                        new RewardTableComponent.RewardRow.RewardDescription(
                            (rewardRow[fieldRewardType] as string).Trim(),
                            Database.ForceConvert<int>(rewardRow[fieldAmount]),
                            (rewardRow[fieldCardRarity] as string).Trim(),
                            (rewardRow[fieldCardType] as string).Trim(),
                            (rewardRow[fieldCardID] as string).Trim()
                        ),
                    },
                };
                rewardsList.AddRange(reward.CreateRewards(this.Scene));
            }

            LootChestsComponent lootChest = this.Scene.GetPlayer()?.GetComponent<LootChestsComponent>();
            if (lootChest != null)
            {
                // The rewards reach the player as a single loot chest of type
                // WarshipUpgradeRewards, and that chest's menu is opened at once.
                lootChest.AddLootChestWithRewardList(rewardsList, "BuildPhase", LootChestsComponent.LootChestType.WarshipUpgradeRewards);
                lootChest.ShowLootChestMenu(LootChestsComponent.LootChestType.WarshipUpgradeRewards);
            }

            // Cleared before the visual cleanup, so a second call returns false at the guard and
            // gives nothing twice.
            this.UpgradeRewardToBeCollected = false;

            this.HideBubble();

            // Removes the waiting-reward VFX and nulls the field, so OnUpdate can spawn a new one
            // for a later upgrade.
            if (this.rewardsReadyToBeCollectedVFX != null)
            {
                this.rewardsReadyToBeCollectedVFX.Destroy();
                this.rewardsReadyToBeCollectedVFX = null;
            }

            if (!this.Scene.Headless)
            {
                if (this.RewardsCollectedVFX != null)
                {
                    GameObject go = this.Scene.Root.AddGameObject(this.RewardsCollectedVFX, this.GameObject.WorldPosition);
                    EmbeddedAnimatorComponent animator = go.GetComponent<EmbeddedAnimatorComponent>();
                    // The collected VFX is spawned as a one-shot by turning its animator's looping
                    // off.
                    animator.Loop = false;
                }
            }

            if (this.OnGuildWarshipUpgradeConfirmed != null)
            {
                // Listeners hear of the upgrade only after the rewards have been granted.
                this.OnGuildWarshipUpgradeConfirmed(this, EventArgs.Empty);
            }

            Database.Table guildPerksTable;

            // The new-hero perk level queues no popup here.
            if (this.NewPerkUnlocked == ClanComponent.GuildPerk.PerkNewHero.ToInt())
            {
                // Special case when unlocking new hero
                // nothing
            }
            else if (Database.Tables.TryGetValue("GuildBoatPerks", out guildPerksTable))
            {
                int levelIndex = guildPerksTable.GetFieldIndex("Level");
                int perkAvailable = guildPerksTable.GetFieldIndex("PerkAvailable");
                int titleNameIndex = guildPerksTable.GetFieldIndex("UnlockPerkTitle");
                int perkNameIndex = guildPerksTable.GetFieldIndex("UnlockPerkName");
                int perkDescIndex = guildPerksTable.GetFieldIndex("UnlockPerkDescription");
                int perkIconIndex = guildPerksTable.GetFieldIndex("UnlockPerkIcon");

                // Every available perk row whose level equals the new perk queues its own popup,
                // so two matching rows give two popups.
                foreach (object[] perk in guildPerksTable.Rows)
                {
                    if (Convert.ToInt32(perk[levelIndex], CultureInfo.InvariantCulture) == this.NewPerkUnlocked && Convert.ToBoolean(perk[perkAvailable], CultureInfo.InvariantCulture))
                    {
                        UnlockNotificationComponent unlockNotif = this.Scene.GetPlayer()?.GetComponent<UnlockNotificationComponent>();
                        if (unlockNotif != null)
                        {
                            // Uses the Unlock* columns; NativeGetGuildInfos reads the Perk*
                            // columns of the same table.
                            unlockNotif.QueueSerializablePopupImmediately("SHOW_COMING_SOON_POPUP", UnlockNotificationComponent.PopupPriority.Unlock, new Dictionary<string, object>() {
                                { "title", perk[titleNameIndex] as string },
                                { "img", perk[perkIconIndex] as string },
                                { "name", perk[perkNameIndex] as string },
                                { "desc", perk[perkDescIndex] as string },
                            });
                        }
                    }
                }
            }

            return true;
        }

        public void ShowGuildMenu()
        {
            if (this.hud == null)
            {
                return;
            }

            this.hud.DispatchEvent("SHOW_GUILD_MENU");
        }

        /// <summary>
        /// Opens the guild menu on its donate troops panel. With no HUD it does nothing.
        /// </summary>
        public void ShowDonateTroops()
        {
            if (this.hud == null)
            {
                return;
            }

            this.hud.DispatchEvent("SHOW_GUILD_MENU", new Dictionary<string, object>
            {
                { "menuData", new Dictionary<string, object>
                    {
                        { "panel", "mc_donateTroopsPanel" },
                    }
                },
            });
        }

        /// <summary>
        /// Native function for guild troop request timer.
        /// </summary>
        private object NativeGetTroopRequestTimer()
        {
            // Returns null once the cooldown is over, which the HUD receives in place of a timer
            // object.
            if (TroopsRequestCooldown <= TimeSpan.Zero)
            {
                return null;
            }

            // The cooldown is computed again from the current timestamp and formatted as text.
            string time = Game.Components.Utils.DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(TroopsRequestCooldown.TotalSeconds, CultureInfo.InvariantCulture)), true);
            return new
            {
                timer = time,
            };
        }

        /// <summary>
        /// HUD callback to donate troops from camp campId to member userId. It works out the gem
        /// cost to refill the camp, asks the player to confirm it, and then calls DonateTroops. Any
        /// path that does not donate reports GUILD_TROOP_DONATE_SENT with success false.
        /// </summary>
        private void NativeGuildDonateTroops(string userId, int campId)
        {
            PlayerProfileComponent myPlayer = this.Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
            if (myPlayer == null)
            {
                // Without a player profile the donation fails at once and the HUD is told so.
                if (hud != null)
                {
                    hud.DispatchEvent("GUILD_TROOP_DONATE_SENT", new
                    {
                        success = false,
                    });
                }

                return;
            }
            
            TrainingGroundComponent trainingGround = this.Scene.EnumerateActiveComponents<TrainingGroundComponent>().FirstOrDefault(x => x.NodeIndex == campId);

            // Refill cost in gems, which stays 0 for a full camp. A camp still training is priced
            // by its remaining training time, and an idle one by its instant reinforce cost.
            int fillCost = 0;
            if (!trainingGround.Full)
            {
                CurrencyManagerComponent currencyManager = this.Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
                GemConverterComponent gemConverter = this.Scene.GetGameplay().GetComponent<GemConverterComponent>();

                if (trainingGround.InTraining)
                {
                    fillCost = gemConverter.ConvertTimeToGemWithCostReductionBooster(trainingGround.TrainingTimeRemaining, BoosterType.Training, new[] { "Troops", "AllBattleUnits" }, ConvertionType.Training);
                }
                else
                {
                    fillCost = gemConverter.ConvertInstantTrainCostToGem(trainingGround.ReinforceCost, trainingGround.ReinforceTime, new[] { "Troops", "AllBattleUnits" });
                }
            }

            var gameplay = this.Scene.GetGameplay();
            var troopsType = gameplay.GetComponent<TroopsTypeComponent>();
            var selectedTroopType = troopsType.SoldierInfos.FirstOrDefault(x => x.Id == trainingGround.CurrentSoldierType);

            if (trainingGround != null && this.clanComponent.HasGuild())
            {
                var members = this.clanComponent.GetMemberList();
                if (members != null)
                {
                    // Only a member who has an open request and matches userId is a valid
                    // recipient.
                    var user = members.FirstOrDefault(x => x.HasRequest() && x.AccountId == userId);
                    if (user != null && user.RequestTroops.Food >= selectedTroopType.UnitSize)
                    {
                        // Integer division of the requested food by the unit size. Example: 20
                        // food with unit size 3 gives 6 troops, and the 2 food left over is
                        // dropped.
                        int numTroopsToDonate = user.RequestTroops.Food / selectedTroopType.UnitSize;

                        // The listener is added before the popup is shown, so it catches the
                        // answer. It donates only when result is 1 and then removes itself.
                        this.popupListener = hud.AddEventListener("PAYGEM_POPUP_PROMPT", new Action<Dictionary<string, object>>(answer =>
                        {
                            if (Convert.ToInt32(answer["result"], CultureInfo.InvariantCulture) == 1)
                            {
                                this.DonateTroops(trainingGround.NodeIndex, numTroopsToDonate, userId);
                            }

                            hud.RemoveEventListener(popupListener);
                            popupListener = null;
                        }));

                        // Units needed to refill the camp after the donation. Example: MaximumSize
                        // 30, unit size 3 and 4 built give 30 / 3 - 4 = 6.
                        int requestAmount = trainingGround.MaximumSize / selectedTroopType.UnitSize - trainingGround.NumberTroopsBuilt;
                        string mainText = LocalizationManager.FormatString("menu.TroopsNeededTutorialDesc", requestAmount, fillCost);
                        // When no pay-gem popup is shown, the donation goes ahead at once and the
                        // listener is removed right away.
                        if (!hud.ShowPayGemPopup(fillCost, "menu.TroopsNeededTutorialTitle", mainText))
                        {
                            this.DonateTroops(trainingGround.NodeIndex, numTroopsToDonate, userId);
                            hud.RemoveEventListener(popupListener);
                            popupListener = null;
                        }

                        // Returns so the failure event below is not sent once a donation is
                        // underway.
                        return;
                    }
                    else if (hud != null)
                    {
                        // Shown when the recipient was not found or has less food left than one
                        // unit needs.
                        hud.ShowErrorMessage(LocalizationManager.FormatString("menu.GuildTroopDonateFullMsg"));
                    }
                }
            }

            if (hud != null)
            {
                hud.DispatchEvent("GUILD_TROOP_DONATE_SENT", new
                {
                    success = false,
                });
            }
        }

        /// <summary>
        /// Native function for guild troop requests (can be called from the HUD).
        /// </summary>
        private void NativeGuildRequestTroops(int troopId)
        {
            // Checks in order: the warship must be empty, then a request must be allowed. Each
            // failure shows its own error before the failure event is sent.
            if (!this.IsWarshipEmpty)
            {
                if (hud != null)
                {
                    this.hud.ShowErrorMessage("menu.GuildBattleCampFullTxt");
                }
            }
            else if (!this.CanRequestTroops)
            {
                if (hud != null)
                {
                    this.hud.ShowErrorMessage("menu.GuildTroopTimerMsg");
                }
            }
            else
            {
                var gameplay = this.Scene.GetGameplay();
                var troopsType = gameplay.GetComponent<TroopsTypeComponent>();
                // An unknown troopId leaves selectedTroopType null, which is sent as a request for
                // any troop.
                var selectedTroopType = troopsType.SoldierInfos.FirstOrDefault(x => x.Id == troopId);
                GuildTrainingGroundComponent trainingGround = this.GetComponent<GuildTrainingGroundComponent>();

                // A specific troop must fit in the warship at least once; an any-troop request
                // always passes.
                if (selectedTroopType == null || trainingGround.MaximumSize >= selectedTroopType.UnitSize)
                {
                    this.RequestTroops(selectedTroopType != null ? selectedTroopType.UnitCodeName : GuildBoatComponent.AnyTroopRequestId);
                    if (OnGuildTroopInfo != null)
                    {
                        // Example: capacity 30 with unit size 3 gives 10. For an any-troop request
                        // the divisor is 1, so the value is the raw capacity.
                        int maxTroopsRequest = trainingGround.MaximumSize / (selectedTroopType != null ? selectedTroopType.UnitSize : 1);
                        OnGuildTroopInfo(this, new GuildTroopInfoArgs(selectedTroopType, maxTroopsRequest));
                    }
                }
                else
                {
                    hud.ShowErrorMessage("menu.NotEnoughFood");
                }

                // Returns so the failure event below is only sent from the two error branches.
                return;
            }

            if (hud != null)
            {
                hud.DispatchEvent("GUILD_TROOP_REQUEST_SENT", new
                {
                    success = false,
                });
            }
        }

        /// <summary>
        /// HUD callback listing the player's non-empty troop camps for a member's request. It
        /// returns an empty dictionary when the player has no guild.
        /// </summary>
        private object NativeGetCampsInfo(string requesterId)
        {
            var obj = new Dictionary<string, object>();
            if (this.clanComponent.HasGuild())
            {
                var members = this.clanComponent.GetMemberList();
                var user = members.FirstOrDefault(x => x.AccountId == requesterId);
                // Stays empty when the requester is not in the member list, so no camp matches a
                // requested type.
                string requesterRequest = "";
                if (user != null)
                {
                    requesterRequest = user.RequestTroops.Type;
                }

                List<object> troops = new List<object>();
                // troopsSlots counts every troop camp, the empty ones included, while the troops
                // list holds only the non-empty ones.
                var trainingGroundList = this.Scene.EnumerateActiveComponents<TrainingGroundComponent>().ToArray();
                var troopTrainingGrounds = TrainingGroundComponent.GetTroopTrainingGrounds(trainingGroundList).ToArray();

                var gameplay = this.Scene.GetGameplay();
                var troopsType = gameplay.GetComponent<TroopsTypeComponent>();
                var currencyManager = gameplay.GetComponent<CurrencyManagerComponent>();
                var gemConverter = gameplay.GetComponent<GemConverterComponent>();

                var player = this.Scene.GetPlayer()?.GetComponent<PlayerProfileComponent>();

                foreach (var trainingGround in troopTrainingGrounds.Where(x => !x.Empty))
                {
                    var soldier = troopsType.GetTroopInfos(trainingGround.CurrentSoldierType);
                    var entry = new Dictionary<string, object>();
                    entry["campId"] = trainingGround.NodeIndex;
                    entry["icon"] = soldier.GetIconForSkin(trainingGround.CurrentSoldierSkin);
                    entry["count"] = trainingGround.NumberTroopsBuilt;
                    // Since && binds tighter than ||, a camp is locked when its soldier is not the
                    // requested type and the request is not "any", or when one unit needs more
                    // food than the request has left.
                    entry["isLocked"] = soldier.UnitCodeName != requesterRequest && requesterRequest != GuildBoatComponent.AnyTroopRequestId || soldier.UnitSize > user.RequestTroops.Food;
                    // A fill cost is offered only for a camp that is not full and has a reinforce
                    // cost, priced the same way as in NativeGuildDonateTroops.
                    if (!trainingGround.Full && trainingGround.ReinforceCost.Count > 0)
                    {
                        int fillCost = 0;
                        if (trainingGround.InTraining)
                        {
                            fillCost = gemConverter.ConvertTimeToGemWithCostReductionBooster(trainingGround.TrainingTimeRemaining, BoosterType.Training, new[] { "Troops", "AllBattleUnits" }, ConvertionType.Training);
                        }
                        else
                        {
                            fillCost = gemConverter.ConvertInstantTrainCostToGem(trainingGround.ReinforceCost, trainingGround.ReinforceTime, new[] { "Troops", "AllBattleUnits" });
                        }

                        // isEnough compares the cost with the player's gems, and it is false when
                        // there is no player profile.
                        entry["fillCost"] = new { currency = "gem", amount = fillCost, isEnough = player != null && player.Gems >= fillCost };
                    }

                    troops.Add(entry);
                }

                obj["troops"] = troops;
                obj["troopsSlots"] = troopTrainingGrounds.Length;
            }

            return obj;
        }

        /// <summary>
        /// HUD callback that builds the guild menu data: one entry per perk row, then the upgrade
        /// cost, the instant gem cost, the duration, the string ids and whether an upgrade is
        /// allowed. It also points the HUD's upgrade callbacks at the upgrade component and clears
        /// the new-perk marker.
        /// </summary>
        private Dictionary<string, object> NativeGetGuildInfos()
        {
            var data = new Dictionary<string, object>();

            var unlocksList = new List<object>();
            data["unlocksList"] = unlocksList;
            Database.Table guildPerksTable;
            if (Database.Tables.TryGetValue("GuildBoatPerks", out guildPerksTable))
            {
                int levelIndex = guildPerksTable.GetFieldIndex("Level");
                int perkAvailable = guildPerksTable.GetFieldIndex("PerkAvailable");
                int perkNameIndex = guildPerksTable.GetFieldIndex("PerkName");
                int perkDescIndex = guildPerksTable.GetFieldIndex("PerkDescription");
                int perkIconIndex = guildPerksTable.GetFieldIndex("PerkIcon");

                foreach (object[] perk in guildPerksTable.Rows)
                {
                    var perkData = new Dictionary<string, object>();
                    perkData["isAvailable"] = Convert.ToBoolean(perk[perkAvailable], CultureInfo.InvariantCulture);
                    perkData["rewardName"] = perk[perkNameIndex] as string;
                    perkData["rewardDesc"] = perk[perkDescIndex] as string;
                    perkData["ico"] = perk[perkIconIndex] as string;

                    // Only available perks show a reward, taken from the first reward row at the
                    // perk's level.
                    if (Convert.ToBoolean(perk[perkAvailable], CultureInfo.InvariantCulture))
                    {
                        var rewardResult = this.table.Rows.Where(x => Convert.ToInt32(x[this.table.GetFieldIndex("Level")], CultureInfo.InvariantCulture) == Convert.ToInt32(perk[levelIndex], CultureInfo.InvariantCulture)).ToList();
                        if (rewardResult.Count > 0)
                        {
                            perkData["rewardNum"] = Database.ForceConvert<int>(rewardResult[0][this.table.GetFieldIndex("Amount")]);
                            perkData["rewardIco"] = rewardResult[0][this.table.GetFieldIndex("RewardType")] as string;
                        }
                    }

                    // A perk stays locked while its level is above the current warship level.
                    // Example: level 2 locks a perk at level 3.
                    perkData["isLocked"] = Convert.ToInt32(perk[levelIndex], CultureInfo.InvariantCulture) > this.upgrade.Level;
                    // Marks the perk unlocked by the last upgrade. It matches only until
                    // ResetNewPerkUnlocked runs at the end of this method.
                    perkData["isNew"] = Convert.ToInt32(perk[levelIndex], CultureInfo.InvariantCulture) == this.NewPerkUnlocked;

                    unlocksList.Add(perkData);
                }
            }

            var currencyManager = this.Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
            data["cost"] = upgrade.NextCost.Select(x => currencyManager.CurrencyToFlashButton(x)).ToList();

            var gemConverter = this.Scene.GetGameplay().GetComponent<GemConverterComponent>();
            // The instant-build price appears only when there is a player and the next cost can be
            // converted to gems.
            if (this.Scene.GetPlayer() != null && gemConverter.CanBeConverted(this.upgrade.NextCost))
            {
                var myPlayer = this.Scene.GetPlayer()?.GetComponent<PlayerProfileComponent>();
                if (myPlayer != null && gemConverter != null)
                {
                    bool boosterUsed = false;
                    // boosterUsed reports whether a cost booster lowered the gem price, and it is
                    // passed on as instantBuildCostBooster.
                    int instantCost = gemConverter.ConvertInstantBuildCostToGem(this.upgrade.NextCost, this.upgrade.NextUpgradeTime, this.upgrade.BoosterCategory, out boosterUsed);
                    data["instantCost"] = new
                    {
                        currency = "gem",
                        amount = instantCost,
                        isEnough = myPlayer.Gems >= instantCost
                    };
                    data["instantBuildCostBooster"] = boosterUsed;
                }
            }

            data["upgradeDuration"] = Game.Components.Utils.DateTimeUtil.FormatTime(this.upgrade.NextUpgradeTime);
            data["timerBooster"] = this.Scene.GetPlayer().GetComponent<RuneComponent>().GetRune(RuneComponent.Type.ReduceBuildingUpgrade).IsBoost;

            // At level 0 the button builds the warship and above that it upgrades it.
            if (upgrade.Level == 0)
            {
                data["upgradeStringId"] = "menu.WarshipBuildButton"; 
            }
            else
            {
                data["upgradeStringId"] = "menu.UpgradeAction";
            }

            // upgradeFailedCondition receives the condition that blocked the upgrade, and it is
            // turned into text below.
            bool canUpgrade = upgrade.CanUpgrade(
                UpgradeConditions.KeepLevelRequired
                | UpgradeConditions.BlacksmithLevelRequired
                | UpgradeConditions.BarrackLevelRequired
                | UpgradeConditions.MaxLevelReached
                | UpgradeConditions.AltarLevelRequired
                | UpgradeConditions.PlayerLevelRequired
                | UpgradeConditions.UpgradeInProgress
                , out var upgradeFailedCondition,
                true,
                null
                ); 

            // The failed-condition string ids must be set on the upgrade component before
            // GetFailingConditionString reads them. Level 0 uses the build wording and higher
            // levels use the upgrade wording.
            if (upgrade.Level == 0)
            {
                upgrade.KeepLevelRequiredFailedConditionId = "menu.WarShipKeepLevelRequired";
                upgrade.UpgradingFailedConditionId = "menu.WarshipBuilding";
                data["costStringId"] = "menu.WarshipRewardBuild";
            }
            else 
            {
                upgrade.KeepLevelRequiredFailedConditionId = "menu.WarShipKeepUpgrade";
                upgrade.UpgradingFailedConditionId = "menu.UpgradeInProgress";
                data["costStringId"] = "menu.WarshipRewardCost";
            }

            // The failing condition is described for the level the upgrade would reach, one above
            // the current level.
            var lockString = upgrade.GetFailingConditionString(upgradeFailedCondition, upgrade.Level + 1);

            data["canUpgrade"] = canUpgrade;
            data["lockStringId"] = lockString;

            // Make sure the native upgrade function always points to a function that behaves
            // like the upgrade component's native upgrade function
            this.hud.OverrideNativeFunction("NativeUpgradeBuilding", new Func<int, bool>(upgrade.NativeUpgradeBuilding), true, false);
            // The upgrade component's own methods are registered again each time the menu data is
            // built, so the HUD's upgrade buttons act on this warship.
            this.hud.OverrideNativeFunction("NativeInstantUpgrade", new Action<int>(upgrade.NativeInstantUpgrade), true, false);

            // Clears the new-perk marker, so isNew is only true in the data built right after an
            // upgrade.
            ResetNewPerkUnlocked();

            return data;
        }

        // Called when the warning star gets tapped
        private bool NativeGuildBubbleReleased(int bubbleID)
        {
            // Handles only taps on this component's bubble id, and returns false for all others.
            if (bubbleID != this.GetComponent<IdComponent>().ComponentId)
            {
                return false;
            }

            // If unlock notifications are currently displayed, we can't collect rewards.
            UnlockNotificationComponent unlockNotif = this.Scene.GetPlayer()?.GetComponent<UnlockNotificationComponent>();
            // Rewards are not collected while unlock popups are showing or the HUD blocks bubble
            // taps. The reward stays pending and the bubble stays up.
            if (unlockNotif != null && unlockNotif.ShowingPopups)
            {
                return false;
            }

            if (hud != null && this.hud.ShouldBlockTapOnBubbles)
            {
                return false;
            }

            // CollectUpgradeRewards runs its own guards, and this method returns true even when
            // they stop it.
            CollectUpgradeRewards();

            return true;
        }

        // ------------------------------------------------------------------------------
        // SendRequest
        // ------------------------------------------------------------------------------

        private void GamePortal_RequestCompleted(GamePortalRequest request)
        {
            // Server-side reply handling. A nonzero ResponseCode means the call failed; the error
            // header goes to the clan component and the failure is still relayed.
            if (request.Request == "GSDonateTroops")
            {
                string donatedId = request.GetArgument("donatedId");

                if (request.ResponseCode != 0)
                {
                    this.clanComponent.HandleClanException(request.ResponseJson["header"].ToString());
                }

                // The troop details come from the arguments of the original request, not from the
                // response.
                string troopsType = request.GetArgument("troopsType");
                int nodeIndex = Convert.ToInt32(request.GetArgument("nodeIndex"), CultureInfo.InvariantCulture);
                int troopsFood = Convert.ToInt32(request.GetArgument("troopsFood"), CultureInfo.InvariantCulture);

                // Stored before the relay so that OnTroopsDonated, when it runs on the server, can
                // check its arguments against the real reply.
                this.serverParameters = new Tuple<bool, string, int, int, string>(request.ResponseCode == 0, troopsType, nodeIndex, troopsFood, donatedId);
                this.SendTroopsDonatedToClient(request.ResponseCode == 0, troopsType, nodeIndex, troopsFood, donatedId);

            }
            else if (request.Request == "GSRequestTroops")
            {
                if (request.ResponseCode != 0)
                {
                    this.clanComponent.HandleClanException(request.ResponseJson["header"].ToString());
                }

                // The request reply carries only success or failure.
                this.SendTroopRequestedToClient(request.ResponseCode == 0);
            }
        }

        [RPC]
        private bool SendTroopRequestedToClient(bool success)
        {
            // Continues only when RPC accepts the call, then applies the result through
            // OnTroopsRequested.
            if (!this.RPC("SendTroopRequestedToClient", success))
            {
                return false;
            }

            this.OnTroopsRequested(success);
            return true;
        }

        [RPC]
        private bool OnTroopsRequested(bool success)
        {
            // Applies a troop request result: it hides the loading state and reports the result to
            // the HUD. On failure it clears the player's request, and on success it starts the
            // cooldown.
            if (!this.Command("OnTroopsRequested", success))
            {
                return false;
            }

            if (this.hud != null)
            {
                this.hud.DispatchEvent("HIDE_LOADING_PENDING", new
                {
                    menu = "menu.LoadingState",
                });

                this.hud.DispatchEvent("GUILD_TROOP_REQUEST_SENT", new
                {
                    success = success,
                });
            }

            // On failure the player's local request entry is cleared and the guild is fetched
            // again.
            if (!success)
            {
                var members = this.clanComponent.GetMemberList();
                if (members != null)
                {
                    var player = this.Scene.GetPlayer()?.GetComponent<PlayerProfileComponent>();
                    string playerCredential = player.Credential;
                    // The account id is the credential without the "fed_id:" prefix. A credential
                    // without that prefix gives an empty id.
                    playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "";

                    var user = members.FirstOrDefault(x => x.AccountId == playerCredential);
                    user.RequestTroops = null;
                }

                this.clanComponent.GetGuildById(this.clanComponent.Id, true);
            }
            else
            {
                // A successful request starts the cooldown from the commander's timestamp.
                this.LastTroopsRequestTime = this.Scene.Commander.TimeStamp;
            }

            if (this.OnGuildInteraction != null)
            {
                // Raised for both success and failure.
                this.OnGuildInteraction(this, new GuildInteractionArgs(GuildInteractionArgs.GuildInteractionType.RequestedTroop));
            }

            return true;
        }

        [RPC]
        public bool RequestTroops(string troopsName)
        {
            // Refuses to repeat a request for the same troop type the player already has open.
            var members = this.clanComponent.GetMemberList();
            if (members != null)
            {
                var player = this.Scene.GetPlayer()?.GetComponent<PlayerProfileComponent>();
                var playerCredential = player.Credential.StartsWith("fed_id:") ? player.Credential.Substring("fed_id:".Length) : "";

                var user = members.FirstOrDefault(x => x.AccountId == playerCredential);
                if (user.RequestTroops != null && user.RequestTroops.Type == troopsName)
                {
                    return false;
                }
            }

            // Command must accept the call before anything below runs.
            if (!this.Command("RequestTroops", troopsName))
            {
                return false;
            }

            // If CanRequestTroops is false here, no request is made, and the method still returns
            // true.
            if (this.CanRequestTroops)
            {
                if (this.hud != null)
                {
                    this.hud.DispatchEvent("SHOW_LOADING_PENDING", new
                    {
                        menu = "menu.LoadingState",
                    });
                }

                var troops = this.Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
                var troopInfos = troops.SoldierInfos.FirstOrDefault(x => x.UnitCodeName == troopsName);
                var trainingGround = this.GetComponent<GuildTrainingGroundComponent>();

                // A specific troop must fit in the warship at least once; "any" or an unknown code
                // name always passes.
                if (troopInfos == null || trainingGround.MaximumSize >= troopInfos.UnitSize)
                {
                    // Only the server sends GSRequestTroops, asking for food equal to the
                    // warship's full capacity.
                    if (this.Scene.IsServer() && troops != null)
                    {
                        var request = new GamePortalRequest("GSRequestTroops");
                        request.AddArgument("clanId", this.clanComponent.Id);
                        request.AddArgument("troopsType", troopsName);
                        request.AddArgument("troopsFood", trainingGround.MaximumSize.ToString());
                        this.Scene.GamePortal.SendRequest(request);
                    }

                    // Records the player's open request in the local member list at once, with the
                    // same type and full-capacity food that was sent.
                    if (members != null)
                    {
                        var player = this.Scene.GetPlayer()?.GetComponent<PlayerProfileComponent>();
                        var playerCredential = player.Credential;
                        playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "";

                        var user = members.FirstOrDefault(x => x.AccountId == playerCredential);
                        user.RequestTroops = new ClanMember.TroopRequest();
                        user.RequestTroops.Type = troopsName;
                        user.RequestTroops.Food = trainingGround.MaximumSize;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Fills the warship with donated troops: it clears it, then trains as many units of the
        /// named type as fit. Example: capacity 30 with unit size 3 gives 10 units. The troops are
        /// flagged as donated and as not returning.
        /// </summary>
        public void ReceiveTroops(string troopsName, int food, int level, string donatorAccount)
        {
            var trainingGround = this.GetComponent<GuildTrainingGroundComponent>();
            var troopsType = this.Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
            var selectedTroopType = troopsType.SoldierInfos.FirstOrDefault(x => x.UnitCodeName == troopsName);
            int numTroopAdded = 0;

            // An unknown troop name adds nothing and leaves numTroopAdded at 0.
            if (selectedTroopType != null)
            {
                numTroopAdded = trainingGround.MaximumSize / selectedTroopType.UnitSize;
                trainingGround.ClearTroops();
                trainingGround.TrainTroopsNow(numTroopAdded, true, false, 0, selectedTroopType.Id, level);
                trainingGround.SetTroopsWillReturn(false);
                trainingGround.SetTroopsAsDonated(true);
            }

            // On the server the same arrival is relayed through ReceiveTroopsOnClient, which calls
            // this method again on the other side.
            if (this.Scene.IsServer())
            {
                this.ReceiveTroopsOnClient(troopsName, food, level, donatorAccount);
            }
            else
            {
                // On the client with a HUD, the donor's name falls back to "unknown" when the
                // donor is not in the member list, and OnGuildInteraction is raised with the units
                // added.
                if (this.hud != null)
                {
                    var members = this.clanComponent.GetMemberList();
                    var user = members == null ? null : members.FirstOrDefault(x => x.AccountId == donatorAccount);
                    string name = user == null ? "unknown" : user.Name;
                    string text = LocalizationManager.FormatString("menu.GuildTroopReceived", selectedTroopType.NameLabelPlural, level, name);

                    if (this.OnGuildInteraction != null)
                    {
                        this.OnGuildInteraction(this, new GuildInteractionArgs(GuildInteractionArgs.GuildInteractionType.ReceivedTroop, selectedTroopType, numTroopAdded));
                    }
                }
            }
        }

        [RPC]
        private bool ReceiveTroopsOnClient(string troopsName, int food, int level, string donatorAccount)
        {
            // Continues only when RPC accepts the call, then runs ReceiveTroops with the same
            // arguments.
            if (!this.RPC("ReceiveTroopsOnClient", troopsName, food, level, donatorAccount))
            {
                return false;
            }

            this.ReceiveTroops(troopsName, food, level, donatorAccount);
            return true;
        }

        [RPC]
        public bool DonateTroops(int nodeIndex, int numTroops, string donatedPlayer)
        {
            // Every check before Command only reads state and returns false, so a rejected
            // donation changes nothing.
            var trainingGround = this.Scene.EnumerateActiveComponents<TrainingGroundComponent>().FirstOrDefault(x => x.NodeIndex == nodeIndex);
            if (trainingGround == null || trainingGround.Empty)
            {
                return false;
            }

            var troops = this.Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
            var selectedTroopType = troops.SoldierInfos.FirstOrDefault(x => x.Id == trainingGround.CurrentSoldierType);
            if (selectedTroopType == null || selectedTroopType.UnitSize <= 0 || numTroops <= 0)
                return false;

            var requestingMembers = this.clanComponent?.GetMemberList();
            var requester = requestingMembers?.FirstOrDefault(x => x.HasRequest() && x.AccountId == donatedPlayer);
            // The recipient must have an open request, and numTroops must fit in its food.
            // Example: 20 food with unit size 3 allows up to 6 troops.
            if (requester == null || numTroops > requester.RequestTroops.Food / selectedTroopType.UnitSize)
            {
                return false;
            }
            
            if (!this.Command("DonateTroops", nodeIndex, numTroops, donatedPlayer))
            {
                return false;
            }

            // Only a camp that is not full has to be refilled. The player must hold enough gems
            // for that refill, or the donation stops.
            if (!trainingGround.Full)
            {
                CurrencyManagerComponent currencyManager = this.Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
                GemConverterComponent gemConverter = this.Scene.GetGameplay().GetComponent<GemConverterComponent>();
                int fillCost = 0;

                if (trainingGround.InTraining)
                {
                    fillCost = gemConverter.ConvertTimeToGemWithCostReductionBooster(trainingGround.TrainingTimeRemaining, BoosterType.Training, new[] { "Troops", "AllBattleUnits" }, ConvertionType.Training);
                }
                else
                {
                    fillCost = gemConverter.ConvertInstantTrainCostToGem(trainingGround.ReinforceCost, trainingGround.ReinforceTime, new[] { "Troops", "AllBattleUnits" });
                }

                List<CurrencyAmount> fillCurrency = new List<CurrencyAmount>
                {
                    new CurrencyAmount { Currency = "Gem", Amount = fillCost }
                };

                if (!currencyManager.HasCurrency(fillCurrency))
                {
                    PlayerProfileComponent playerProfile = this.Scene.GetPlayer()?.GetComponent<PlayerProfileComponent>();
                    // Reports the shortfall, meaning the gem cost minus the gems the player holds,
                    // and then stops.
                    playerProfile.DispatchEventNoGems(fillCost - playerProfile.Gems);
                    return false;
                }
            }

            // Food sent to the server. Example: 6 troops with unit size 3 is 18.
            int totalFood = selectedTroopType.UnitSize * numTroops;

            // Only the server sends GSDonateTroops. Its reply reaches GamePortal_RequestCompleted,
            // which relays it back through SendTroopsDonatedToClient.
            if (this.Scene.IsServer() && trainingGround != null)
            {
                var request = new GamePortalRequest("GSDonateTroops");
                request.AddArgument("clanId", this.clanComponent.Id);
                request.AddArgument("donatedId", donatedPlayer);
                request.AddArgument("troopsType", selectedTroopType.UnitCodeName);
                request.AddArgument("troopsLevel", selectedTroopType.Level.ToString());
                request.AddArgument("troopsFood", totalFood.ToString());
                request.AddArgument("donatorXP", this.clanComponent.DonatorXP.Count.ToString());
                request.AddArgument("nodeIndex", trainingGround.NodeIndex.ToString());
                this.Scene.GamePortal.SendRequest(request);
            }

            // The loading state shown here is hidden in SendTroopsDonatedToClient when the reply
            // arrives.
            if (this.hud != null)
            {
                this.hud.DispatchEvent("SHOW_LOADING_PENDING", new
                {
                    menu = "menu.LoadingState",
                });
            }

            return true;
        }

        /// <summary>
        /// Applies a donation reply: it refills the donor camp with gems if needed, grants donor
        /// XP, clears the recipient's request and removes the donated units from the camp. Every
        /// check failure returns false with nothing changed.
        /// </summary>
        [RPC]
        private bool OnTroopsDonated(bool success, string troops, int nodeIndex, int donatedFood, string donatedId)
        {
            if (this.Scene.IsServer())
            {
                // On the server the arguments must equal the stored reply exactly. A call that
                // matches nothing stored, or a stored reply already used, is refused.
                if (!(this.serverParameters != null && success == this.serverParameters.Item1 && troops == this.serverParameters.Item2 && nodeIndex == this.serverParameters.Item3 && donatedFood == this.serverParameters.Item4 && donatedId == this.serverParameters.Item5))
                {
                    return false;
                }
            }

            if (!success)
            {
                return false;
            }

            var trainingGround = this.Scene.EnumerateActiveComponents<TrainingGroundComponent>().Where(x => x.NodeIndex == nodeIndex).FirstOrDefault();
            if (trainingGround == null)
            {
                return false;
            }

            var troopsType = this.Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
            var selectedTroopType = troopsType.SoldierInfos.FirstOrDefault(x => x.Id == trainingGround.CurrentSoldierType);
            // The camp must still hold the troop type that was donated.
            if (selectedTroopType == null || selectedTroopType.UnitCodeName != troops)
            {
                return false;
            }

            if (!this.Command("OnTroopsDonated", success, troops, nodeIndex, donatedFood, donatedId))
            {
                return false;
            }

            // The stored result is used once, so the same call cannot be applied again.
            this.serverParameters = null;

            // The camp is topped up with gems before any units are removed, which is the refill
            // the player paid for in DonateTroops.
            if (!trainingGround.Full)
            {
                trainingGround.ReinforceImmediatelyWithGems();
            }

            int numDonatorXP = 0;
            if (this.clanComponent != null)
            {
                // XP is based on the smaller of the camp's food and the donated food. Example: 10
                // units of size 3 is 30 food and 18 food was donated, so XP is granted for 18.
                int actualUnitsFood = GameMath.Min(trainingGround.NumberTroopsBuilt * selectedTroopType.UnitSize, donatedFood);
                numDonatorXP = this.clanComponent.AddDonatorXP(actualUnitsFood);
                this.clanComponent.NumberOfTroopsDonationDone += 1;
                this.clanComponent.GuildDonationsDates.Add(this.Scene.Commander.TimeStamp);

                var members = this.clanComponent.GetMemberList();
                if (members != null)
                {
                    var user = members.FirstOrDefault(x => x.AccountId == donatedId);
                    user.RequestTroops = null;
                }
            }

            // Keep only the camp units that were not donated
            int trainDonatedUnits = donatedFood / selectedTroopType.UnitSize;
            // Example: 18 donated food with unit size 3 is 6 units; 10 built leaves 4, which are
            // trained again after the camp is cleared.
            int remainingCampUnits = trainingGround.NumberTroopsBuilt - trainDonatedUnits;
            trainingGround.ClearTroops();
            if (remainingCampUnits > 0)
                trainingGround.TrainTroopsNow(remainingCampUnits, true, false, 0, selectedTroopType.Id);

            if (hud != null)
            {
                hud.DispatchEvent("GUILD_TROOP_DONATE_SENT", new
                {
                    success = success,
                });

                // A separate message is shown only when the donation actually earned XP.
                if (numDonatorXP > 0)
                {
                    this.hud.DispatchEvent("SHOW_ERROR_MESSAGE", new
                    {
                        text = LocalizationManager.FormatString("menu.GuildDonateXp", numDonatorXP),
                        isMessage = true,
                    });
                }
            }

            if (this.OnGuildInteraction != null)
            {
                this.OnGuildInteraction(this, new GuildInteractionArgs(GuildInteractionArgs.GuildInteractionType.DonatedTroop, selectedTroopType, trainDonatedUnits));
            }

            return true;
        }

        [RPC]
        private bool SendTroopsDonatedToClient(bool success, string troops, int nodeIndex, int donatedFood, string donatedId)
        {
            // Continues only when RPC accepts the call. It hides the loading state from
            // DonateTroops and then applies the result.
            if (!this.RPC("SendTroopsDonatedToClient", success, troops, nodeIndex, donatedFood, donatedId))
            {
                return false;
            }

            if (this.hud != null)
            {
                this.hud.DispatchEvent("HIDE_LOADING_PENDING", new
                {
                    menu = "menu.LoadingState",
                });
            }

            this.OnTroopsDonated(success, troops, nodeIndex, donatedFood, donatedId);
            return true;
        }

        [RPC]
        private bool ResetNewPerkUnlocked()
        {
            // Command must accept the call; then the new-perk marker goes back to the -1 sentinel.
            if (!this.Command("ResetNewPerkUnlocked"))
            {
                return false;
            }

            this.NewPerkUnlocked = -1;
            return true;
        }

        [RPC]
        public bool ResetRequestTimer()
        {
            // Cheat that, when accepted, ends the request cooldown by moving the timestamp to
            // DateTime.MinValue.
            if (!this.CheatCommand("ResetRequestTimer"))
            {
                return false;
            }

            this.LastTroopsRequestTime = DateTime.MinValue;
            return true;
        }

        [RPC]
        public bool ResetTroopsNotification()
        {
            // Cheat that, when accepted, ends the cooldown and clears the new perk, the donate
            // notice and the tutorial flag. OnStart can then schedule the tutorial again.
            if (!this.CheatCommand("ResetTroopsNotification"))
            {
                return false;
            }

            this.LastTroopsRequestTime = DateTime.MinValue;
            this.NewPerkUnlocked = -1;
            this.ShowDonateTroopsNotif = false;
            this.ShownGuildBoatTutorial = false;
            return true;
        }
    }
}
