/*
 * Unhooks the tracking component from game, scene and application events when it stops, and runs
 * its per-frame tracking work. OnStop detaches handlers from the HUD, the application, profile,
 * clan, buildings and other components. It clears dictUpgradeInfos and sets Instance to null.
 * OnUpdate turns flags and pending data held in fields (globalTracking, CheckInventory,
 * CheckMainMenu, queuedTracking) into BI calls, and OnConstantUpdate does the same for
 * trackLevelChanged. The handlers at the end turn component events into BITrackingManager events,
 * with ids looked up through GetTrackingId.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Ixtarex.Engine;  // for class GameApplication and some functions only like LogError or others in future.
using Ixtarex.Util;

namespace Game
{
    /// <summary>
    /// Called manager but this component is used to track new BI events, most of functions or events in this
    /// component are implemented because new events are added. So if there is no upgrade concerning tracking it is normal
    /// to not understand which kind of size or other organisation is used on this component.
    /// </summary>
    partial class GameTrackingManagerComponent : Ixtarex.Engine.Component
    {
        /// <summary>
        /// Stopping detaches every handler listed here, so after this the component no longer
        /// reacts to the HUD, the application, the scene or the player's components. Each group of
        /// detach calls runs only when its source is found, so a missing component is skipped.
        /// </summary>
        public override void OnStop()
        {
            // The base stop logic runs before any local cleanup.
            base.OnStop();
            // Upgrade data collected while running is dropped, so a later start begins with an
            // empty dictionary.
            dictUpgradeInfos.Clear();

            // The HUD is looked up on the gameplay object, not on this component's own object. If
            // it is absent, all HUD listeners and the three HUD events below are skipped together.
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                // Each listener is passed as a new Action over a dictionary of named values. Which
                // listener gets removed depends on how RemoveEventListener matches the delegate it
                // is given.
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnMenuOpened));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnMenuClosed));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnPopupOpened));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnPopupClosed));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnArmyPreviewResult));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnElementOpen));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnElementClose));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnIAPMenuOpen));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnModeChange));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnTapToOpen));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnTapToClose));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnLeaderboardFriends));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnLeaderboardFriendsLoaded));
                hud.OnTutorialStep -= HUDComponent_OnTutorialStep;
                hud.OnKeepLevelChanged -= HUDComponent_OnKeepLevelChanged;
                hud.OnReloadSceneFromSocial -= HUDComponent_OnReloadSceneFromSocial;
            }

            // The application object exposes these foreground and background events through its
            // Instance property. As long as this component stays subscribed, the event holds a
            // reference to it and can keep calling it after the component has stopped.
            GameApplication.Instance.EnterForeground -= Instance_EnterForeground;
            GameApplication.Instance.EnterBackground -= Instance_EnterBackground;

            // GetComponent here reads components on this component's own object. The HUD,
            // constructor, attack phase and card manager lookups go through Scene.GetGameplay()
            // instead.
            AchievementComponent achievements = GetComponent<AchievementComponent>();
            if (achievements != null)
            {
                achievements.OnAchievementUnlocked -= AchievementComponent_OnAchievementUnlocked;
                achievements.OnAchievementClaimed -= AchievementComponent_OnAchievementClaimed;
            }

            AdsProfileComponent adsProfile = GetComponent<AdsProfileComponent>();
            if (adsProfile != null)
            {
                adsProfile.OnAgeChanged -= AdsProfileComponent_OnAgeChanged;
            }

            // The portal's RequestCompleted handler is detached with no null check, so
            // Scene.GamePortal must exist when OnStop runs.
            Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

            PlayerProfileComponent profile = GetComponent<PlayerProfileComponent>();
            if (profile != null)
            {
                profile.OnPlayerNameSet -= PlayerProfileComponent_OnPlayerNameSet;
                profile.GemsChanged -= PlayerProfileComponent_GemsChanged;
                profile.OnReceivedNewTLE -= PlayerProfileComponent_OnReceivedNewTLE;
                profile.OnJoinedTLE -= PlayerProfileComponent_OnJoinedTLE;
                profile.OnProgressTLE -= PlayerProfileComponent_OnProgressTLE;
                profile.OnReachedMilestoneTLE -= PlayerProfileComponent_OnReachedMilestoneTLE;
                profile.OnActivityFeedRewardCollected -= PlayerProfileComponent_OnActivityFeedRewardCollected;
                profile.OnIAPRewardsCollected -= PlayerProfileComponent_OnIAPRewardsCollected;
                profile.LevelChanged -= PlayerProfileComponent_LevelChanged;
                profile.OnInventorySet -= PlayerProfileComponent_OnInventorySet;
                profile.OnBoughtJokerCard -= PlayerProfileComponent_OnBoughtJokerCard;
            }

            // Three raid events live on the clan's ClanRaidManager and not on the clan itself.
            // They are detached inside the same null check as the clan's own events.
            ClanComponent clan = GetComponent<ClanComponent>();
            if (clan != null)
            {
                clan.OnSeasonChangesReceived -= clanComponent_OnSeasonChangesReceived;
                clan.OnSeasonEnded -= clanComponent_OnSeasonEnded;
                clan.OnClanAction -= clanComponent_OnClanAction;
                clan.OnClanCurrencySpent -= clanComponent_OnClanCurrencySpent;
                clan.OnClanEarnedRings -= clanComponent_OnClanEarnedRings;
                clan.OnRaidsCurrencySpent -= clanComponent_OnRaidsCurrencySpent;
                clan.ClanRaidManager.OnRaidChangesReceived -= clanComponent_OnRaidChangesReceived;
                clan.ClanRaidManager.OnRaidReachedMilestone -= clanComponent_OnRaidReachedMilestone;
                clan.ClanRaidManager.OnRaidJoined -= clanComponent_OnRaidJoined;
            }

            VIPComponent vip = GetComponent<VIPComponent>();
            if (vip != null)
            {
                vip.VIPLevelChanged -= VIPComponent_VIPLevelChanged;
            }

            ConstructorComponent constructor = Scene.GetGameplay().GetComponent<ConstructorComponent>();
            if (constructor != null)
            {
                constructor.DemolishedBuilding -= constructor_DemolishedBuilding;
            }

            PetManagerComponent petManager = GetComponent<PetManagerComponent>();
            if (petManager != null)
            {
                petManager.OnPetBought -= PetManagerComponent_OnPetBought;
            }

            // Only the first active guild boat found in the scene is unhooked. If no guild boat is
            // active, its three handlers are not touched.
            GuildBoatComponent guildBoat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
            if (guildBoat != null)
            {
                guildBoat.OnGuildInteraction -= GuildBoat_OnGuildInteraction;
                guildBoat.OnGuildTroopInfo -= GuildBoat_OnGuildTroopInfo;
                guildBoat.OnGuildWarshipUpgradeConfirmed -= GuildBoat_OnGuildWarshipUpgradeConfirmed;
            }

            // The tavern follows the same rule as the guild boat: only the first active tavern,
            // and nothing when none is active.
            TavernComponent tavern = Scene.EnumerateActiveComponents<TavernComponent>().FirstOrDefault();
            if (tavern != null)
            {
                tavern.OnResetGachaDaily -= TavernComponent_OnResetGachaDaily;
                tavern.OnRefreshLottery -= TavernComponent_OnRefreshLottery;
                tavern.OnChestOpened -= TavernComponent_OnChestOpened;
                tavern.OnLotteryPromoChangesReceived -= TavernComponent_OnLotteryPromoChangesReceived;
            }

            // Scene-wide handlers are removed by giving the event key, its argument type and the
            // handler method. This one is removed in every phase.
            Scene.RemoveHandler<MarketplaceComponent.DailyRewardArgs>(FreeRuneStatueComponent.OnFreeRuneCollected, RuneStatue_OnFreeRuneCollected);

            GamePadControllerComponent gamepad = Scene.GetGlobalComponent<GamePadControllerComponent>();
            if (gamepad != null)
            {
                gamepad.OnGamepadControllerEnable -= GamepadController_OnGamepadControllerEnable;
            }

            AttackPhaseComponent attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
            if (attackPhase != null)
            {
                attackPhase.OnArmyPreview -= attackPhase_OnArmyPreview;
            }

            // The marketplace handler and the scene handlers in this block are removed only when
            // CurrentTrackingPhase is Build. In any other phase they are left as they are.
            if (CurrentTrackingPhase == PhaseComponent.Phase.Build)
            {
                // Like the guild boat and the tavern, only the first active marketplace is
                // unhooked.
                MarketplaceComponent marketplace = Scene.EnumerateActiveComponents<MarketplaceComponent>().FirstOrDefault();
                if (marketplace != null)
                {
                    marketplace.OnDailyRewardCollect -= MarketplaceComponent_OnDailyRewardCollect;
                }
                Scene.RemoveHandler<CardCraftingStartedEventArgs>(CardCrafterComponent.OnCardsCraftingStartedEvent, CardCrafterComponent_OnCraftingStarted);
                Scene.RemoveHandler<TrainingGroundComponent.TrainingStartedEventArgs>(TrainingGroundComponent.TrainingStartedEvent, TrainingGroundComponent_TrainingStarted);
                Scene.RemoveHandler<TrainingGroundComponent.TrainingCompletedEventArgs>(TrainingGroundComponent.TrainingCompletedEvent, TrainingGroundComponent_TrainingCompleted);
                Scene.RemoveHandler<TrainingGroundComponent.TrainingStartedEventArgs>(TrainingGroundComponent.SkinSwitchedEvent, TrainingGroundComponent_SkinSwitched);
                Scene.RemoveHandler<AssetUpgradeComponent.AssetUpgradePaidEventArgs>(AssetUpgradeComponent.AssetUpgradePaid, AssetUpgradeComponent_AssetUpgradePaid);
                Scene.RemoveHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_UpgradeCompleted);
                Scene.RemoveHandler<CardCraftedEventArgs>(CardCrafterComponent.OnCardsCraftedEvent, CardCrafterComponent_OnCardCrafted);
                Scene.RemoveHandler<GateComponent.ArchersHiredEventArgs>(GateComponent.ArchersHiredEvent, GateComponent_ArchersHired);
                Scene.RemoveHandler<DefensePetDenComponent.DefensePetSummonedArgs>(DefensePetDenComponent.OnDefensePetSummoned, DefensePetDenComponent_OnDefensePetSummoned);
                Scene.RemoveHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeCancelledEvent, UpgradeComponent_UpgradeCancelled);
                Scene.RemoveHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCancelledEvent, Blacksmith_UpgradeCancelled);
                Scene.RemoveHandler<HeroAltarComponent.UpgradeEventArgs>(HeroAltarComponent.AnyUpgradeCancelledEvent, HeroAltar_UpgradeCancelled);
                Scene.RemoveHandler<TrainingGroundComponent.TrainingCancelledEventArgs>(TrainingGroundComponent.TrainingCancelledEvent, TrainingGroundComponent_TrainingCancelled);
                Scene.RemoveHandler<CardCraftingCancelledEventArgs>(CardCrafterComponent.OnCardsCraftingCancelledEvent, CardCrafterComponent_CardCraftingCancelled);
                Scene.RemoveHandler<TrainingGroundComponent.TrainingCancelledEventArgs>(TrainingGroundComponent.TroopsRefundedEvent, TrainingGroundComponent_TroopsRefunded);
                Scene.RemoveHandler<ResourceProductionComponent.ResourceCollectedEventArgs>(ResourceProductionComponent.AnyResourcesCollected, ResourceProductionComponent_AnyResourcesCollected);
                Scene.RemoveHandler<SalvagedResourceEventArgs>(SalvageableResourceComponent.OnResourceSalvagedEvent, SalvageableResourceComponent_OnResourceSalvagedEvent);
                Scene.RemoveHandler<CardCraftingCollectedEventArgs>(CardCrafterComponent.OnCardsCollectedEvent, CardCrafterComponent_CardCraftingCollected);
                Scene.RemoveHandler<TreasureChestCollectedEventArgs>(TreasureChestComponent.OnTreasureChestCollectedEvent, TreasureChestComponent_OnTreasureChestCollected);
                Scene.RemoveHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(BuildingUpgradeComponent.UpgradeConfirmedEvent, BuildingUpgradeComponent_UpgradeConfirmed);
                Scene.RemoveHandler<MultiUpgradeManagerComponent.UpgradeConfirmedEventArgs>(MultiUpgradeManagerComponent.UpgradeConfirmedEvent, MultiUpgradeManagerComponent_UpgradeConfirmed);
            }

            // The reset-reward handler sits outside the phase check, so it is removed whatever the
            // phase.
            Scene.RemoveHandler<Reward.ReceivedResetEventArgs>(Reward.AnyResetRewardReceivedEvent, Reward_AnyResetRewardReceivedEvent);

            CardDeckComponent cardDeck = GetComponent<CardDeckComponent>();
            if (cardDeck != null)
            {
                cardDeck.OnCardsBurned -= CardDeckComponent_OnCardsBurned;
            }

            CardManagerComponent cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
            if (cardManager != null)
            {
                cardManager.OnCardDeckManaged -= CardManagerComponent_OnCardDeckManaged;
                cardManager.OnBuyTemporaryStorage -= CardManagerComponent_OnBuyTemporaryStorage;
            }

            LootChestsComponent lootChests = GetComponent<LootChestsComponent>();
            if (lootChests != null)
            {
                lootChests.OnCollectRewards -= LootChestsComponent_OnCollectRewards;
                lootChests.OnAddLootChest -= LootChestsComponent_OnAddLootChest;
                lootChests.OnAddRingsFromLootChest -= LootChestsComponent_OnAddRingsFromLootChest;
                lootChests.OnChestExpired -= LootChestsComponent_OnChestExpired;
            }

            SponsorComponent sponsor = GetComponent<SponsorComponent>();
            if (sponsor != null)
            {
                sponsor.OnSponsorRewardClaimed -= sponsor_OnSponsorRewardClaimed;
                sponsor.OnNewSponsoredPlayer -= sponsor_OnNewSponsoredPlayer;
            }

            VanguardChestsComponent vanguardChests = GetComponent<VanguardChestsComponent>();
            if (vanguardChests != null)
            {
                vanguardChests.OnVanguardChestCollected -= vanguardChests_OnVanguardChestCollected;
            }

            // These five tracking callback events are detached with no lookup or null check.
            _TrackSocialMessageCallbackEvent -= OnTrackSocialMessage;
            _TrackInventoryCallbackEvent -= OnTrackInventoryFromNative;
            _TrackWSRedirectionCallbackEvent -= OnTrackWSRedirection;
            _TrackNotificationCallbackEvent -= OnTrackNotifications;
            _TrackNotificationLaunchResumeCallbackEvent -= OnTrackNotificationsLaunchResume;

            // Instance is cleared in the middle of the teardown. Code that reaches this component
            // through Instance gets null from here on.
            Instance = null;

            // The scene-load handler and the building-upgrade display handler are removed last.
            // Both are removed whatever the phase.
            Scene.LoadedScene -= Scene_loadedScene;
            Scene.RemoveHandler<BuildingUpgradeComponent.OnShowBuildingUpgradeArgs>(BuildingUpgradeComponent.OnShowBuildingUpgrade, BuildingUpgradeComponent_OnShowBuildingUpgrade);
            // The troops type component is fetched and unhooked in one expression with no null
            // check, so it must exist on the gameplay object.
            Scene.GetGameplay().GetComponent<TroopsTypeComponent>().OnShowTroopsUpgrade -= TroopsTypeComponent_OnShowTroopsUpgrade;
        }

        /// <summary>
        /// A level change becomes a single TrackProgression call the next time this update runs.
        /// For example, if trackLevelChanged is set twice before the update, progression is tracked
        /// once.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            if (trackLevelChanged)
            {
                TrackProgression();
                // The flag is reset only after TrackProgression returns. If that call throws, the
                // flag stays set and the next update tries again.
                trackLevelChanged = false;
            }
        }

        /// <summary>
        /// Each frame this does up to five separate jobs in a fixed order: flush pending inventory
        /// events, run a deferred inventory check, report reaching the main menu, end reconnect
        /// tracking, and run queued tracking delegates.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            // The player can be missing, and then clan stays null. That only holds back the
            // deferred inventory check below.
            GameObject player = Scene.GetPlayer(false);
            ClanComponent clan = player != null ? player.GetComponent<ClanComponent>() : null;

            // Flushing can send two inventory statuses in one frame. First the bare trigger type
            // is sent, with zero cash, zero credential type and an empty UID. Then the full
            // PendingInventoryEventArgs is sent. For example, with both set, SendInventoryStatus
            // runs twice, in that order.
            if (SendPendingInventoryEvent)
            {
                if (globalTracking.PendingInventoryEventTriggerType != InventoryTriggerType.None)
                {
                    SendInventoryStatus(globalTracking.PendingInventoryEventTriggerType, 0, 0, "");
                    // PendingInventoryEventActive is cleared right after sending, which unblocks
                    // the CheckInventory condition further down in this same frame.
                    globalTracking.PendingInventoryEventActive = false;
                    globalTracking.PendingInventoryEventTriggerType = InventoryTriggerType.None;
                }
                if (globalTracking.PendingInventoryEvent.HasValue)
                {
                    PendingInventoryEventArgs pending = globalTracking.PendingInventoryEvent.Value;
                    SendInventoryStatus(pending.TriggerType, pending.ForceCash, pending.CredentialType, pending.CredentialUID);
                    // The nullable pending event is set back to null, so the same args are not
                    // sent again on a later flush.
                    globalTracking.PendingInventoryEvent = null;
                }
                SendPendingInventoryEvent = false;
            }

            // CheckInventory stays set across frames until three things hold: no pending inventory
            // event is active, a clan component exists, and that clan's first clan request is
            // done. Only then is it sent once and reset.
            if (CheckInventory != InventoryTriggerType.None && !globalTracking.PendingInventoryEventActive && clan != null && clan.FirstGetClanRequestDone)
            {
                SendInventoryStatus(CheckInventory, 0, 0, "");
                CheckInventory = InventoryTriggerType.None;
            }

            // Reaching the main menu is reported once per time CheckMainMenu is set. It also
            // records the first load time on the QA automation global component, which must exist.
            if (CheckMainMenu)
            {
                Scene.GetGlobalComponent<QAAutomationComponent>().SetFirstLoadTime();
                BITrackingManager.TrackReachedMainMenu();
                CheckMainMenu = false;
            }

            // CheckMainMenuWhenReconnect is a one-shot flag too. It ends the reconnect tracking
            // action and then clears itself.
            if (CheckMainMenuWhenReconnect)
            {
                BITrackingManager.EndTrackingActionReconnect();
                CheckMainMenuWhenReconnect = false;
            }

            // While canTrackQueuedEvents is false the queue is never run or cleared, so delegates
            // build up. Once it becomes true, they run in the order they were added and the list
            // is emptied in the same frame.
            if (canTrackQueuedEvents)
            {
                queuedTracking.ForEach(x => x());
                queuedTracking.Clear();
            }
        }

        //Events are tracked when we reach the main menu
        //Most events are not tracked before tutorial completed
        private bool ShouldQueueTrackingEvent()
        {
            // Returns true only when queued events cannot yet be sent and the global profile
            // reports the tutorial as completed. For example: not allowed and tutorial done gives
            // true; allowed gives false; tutorial not done gives false.
            return !canTrackQueuedEvents && Scene.GetGlobalComponent<ProfileComponent>().TutorialCompleted;
        }

        /// <summary>
        /// A collected vanguard chest produces two tracking calls. First its rewards are reported
        /// as received under "VANGUARD_CHEST", then an instant, normal-timer build-phase
        /// interaction is tracked.
        /// </summary>
        private void vanguardChests_OnVanguardChestCollected(object sender, VanguardChestsComponent.VanguardChestCollectedArgs args)
        {
            RewardsAndCurrenciesReceived("VANGUARD_CHEST", ExtractRewards(args.CollectedRewards), null, RewardStatus.Reward_Received);
            TrackBuildPhaseInteraction(BuildAction.CLAIM_VANGUARD_CHEST, ActionStatus.INSTANT, TimerType.NORMAL);
        }

        /// <summary>
        /// Every tutorial step, at its start and at its end, is sent as a tutorial interaction. At
        /// the start of the "BUILD_GATE" step, the current currencies are also reported as
        /// received.
        /// </summary>
        void HUDComponent_OnTutorialStep(object sender, Game.HUDComponent.TutoStepArgs args)
        {
            if (args.IsBegin && args.StepID == "BUILD_GATE")
            {
                // The last known resources come as a list indexed by ResourceType.ToInt(), so it
                // must have entries for both Gold and Wood.
                List<int> resources = GetComponent<PlayerProfileComponent>().GetLastKnownResourcesAmount();
                // Track gold, wood and gem
                List<CurrencyAmount> currencies = new List<CurrencyAmount>();
                currencies.Add(new CurrencyAmount { Currency = "Gem", Amount = GetComponent<PlayerProfileComponent>().Gems });
                currencies.Add(new CurrencyAmount { Currency = "Gold", Amount = resources[ResourcesComponent.ResourceType.Gold.ToInt()] });
                currencies.Add(new CurrencyAmount { Currency = "Wood", Amount = resources[ResourcesComponent.ResourceType.Wood.ToInt()] });

                // The gem, gold and wood snapshot is sent under the "LOOT_CHEST" source with a
                // received status.
                CurrenciesReceived("LOOT_CHEST", currencies, RewardStatus.Reward_Received);
            }
            // The tutorial step id is converted through GetGlotIDFromTutoStep and cast to int. The
            // second argument is 2 when the step begins and 0 when it ends.
            BITrackingManager.TrackTutorialInteraction((int)GetGlotIDFromTutoStep(args.StepID), args.IsBegin ? 2 : 0);
        }

        /// <summary>
        /// An unlock is tracked only while the room client reports internet access and the profile
        /// component exists. The tracking id is remapped from "JOIN_GUILD" to "JOIN_A_GUILD"; any
        /// other id is passed through unchanged.
        /// </summary>
        void AchievementComponent_OnAchievementUnlocked(object sender, AchievementComponent.AchievementArgs args)
        {
            if (!Scene.RoomClient.InternetAvailable)
            {
                return;
            }

            PlayerProfileComponent profile = GetComponent<PlayerProfileComponent>();
            if (profile == null)
            {
                return;
            }

            // Catch unlocked event
            BITrackingManager.TrackEvent("ACHIEVEMENTS_UNLOCKED_THROUGH_GAME_PLAY", new
            {
                ACHIEVEMENT_ID = BITrackingManager.GetTrackingId("TRACKING_ACHIEVEMENTS", args.Achievement.TrackingID.Equals("JOIN_GUILD") ? "JOIN_A_GUILD" : args.Achievement.TrackingID),
                ACHIEVEMENT_ACTION = BITrackingManager.GetTrackingId("TRACKING_ACHIEVEMENT_ACTION", "ACHIEVEMENT_UNLOCKED")
            });
        }

        /// <summary>
        /// Claiming sends the same achievement event as unlocking, but with the reward-claimed
        /// action, and then reports the claimed rewards. Nothing is sent when there is no internet.
        /// </summary>
        void AchievementComponent_OnAchievementClaimed(object sender, AchievementComponent.AchievementArgs args)
        {
            if (!Scene.RoomClient.InternetAvailable)
            {
                return;
            }

            // The claimed rewards are extracted before either tracking call. They are passed as
            // the collector to RewardsAndCurrenciesReceived under the "ACHIEVEMENT" source.
            RewardCollector collector = ExtractRewards(args.ClaimedRewards);

            // Tracking strings for Achievements Well Played
            BITrackingManager.TrackEvent("ACHIEVEMENTS_UNLOCKED_THROUGH_GAME_PLAY", new
            {
                ACHIEVEMENT_ID = BITrackingManager.GetTrackingId("TRACKING_ACHIEVEMENTS", args.Achievement.TrackingID.Equals("JOIN_GUILD") ? "JOIN_A_GUILD" : args.Achievement.TrackingID),
                ACHIEVEMENT_ACTION = BITrackingManager.GetTrackingId("TRACKING_ACHIEVEMENT_ACTION", "ACHIEVEMENT_REWARD_CLAIMED")
            });

            // Track rewards
            RewardsAndCurrenciesReceived("ACHIEVEMENT", collector, null, RewardStatus.Reward_Received, null, BITrackingManager.GetTrackingId("TRACKING_INCOME_CRITERIA", args.Achievement.TrackingID));
        }

        /// <summary>
        /// The demographics event always goes out, with the new age sent unchanged and a gender id
        /// chosen from the text.
        /// </summary>
        void AdsProfileComponent_OnAgeChanged(object sender, AdsProfileComponent.AgeChangedArgs args)
        {
            // call tracking related to player age
            uint genderValue = 0;
            // A null or empty gender maps to NOT_SHARED. "female" and "male" are matched after
            // ToLower, so "Female" counts as female. Any other value leaves genderValue at 0.
            if (String.IsNullOrEmpty(args.NewGender))
            {
                genderValue = BITrackingManager.GetTrackingId("TRACKING_USER_GENDER", "NOT_SHARED");
            }
            else if (args.NewGender.ToLower() == "female")
            {
                genderValue = BITrackingManager.GetTrackingId("TRACKING_USER_GENDER", "FEMALE");
            }
            else if (args.NewGender.ToLower() == "male")
            {
                genderValue = BITrackingManager.GetTrackingId("TRACKING_USER_GENDER", "MALE");
            }


            BITrackingManager.TrackEvent("USER_DEMOGRAPHICS_INFO", new
            {
                IN_GAME_AGE = args.NewAge,
                IN_GAME_GENDER = genderValue
            });
        }

        /// <summary>
        /// A scene reload started from social is recorded in globalTracking only when that object
        /// exists. The GameCenter flag is set only when the credential type is exactly
        /// "gamecenter", which is case-sensitive.
        /// </summary>
        void HUDComponent_OnReloadSceneFromSocial(object sender, HUDComponent.ReloadSceneFromSocialArgs args)
        {
            if (globalTracking != null)
            {
                globalTracking.WasReloadSceneFromSocial = true;
                globalTracking.WasReloadSceneFromSocialGameCenter = args.CredentialType == "gamecenter";
            }
        }

        /// <summary>
        /// Sends the current player name as the nickname event. If no profile component is found,
        /// an empty string is sent.
        /// </summary>
        public void PlayerNameSetAfterSocialConflict()
        {
            PlayerProfileComponent profile = GetComponent<PlayerProfileComponent>();
            BITrackingManager.TrackEvent("IN_GAME_NICKNAME_EVENT", new
            {
                IN_GAME_NICKNAME = profile != null ? profile.PlayerName : string.Empty
            });
        }

        /// <summary>
        /// The new name is always tracked and then set as the active nickname. A currency spend is
        /// added only when a cost is present.
        /// </summary>
        void PlayerProfileComponent_OnPlayerNameSet(object sender, PlayerProfileComponent.PlayerNameSetArgs args)
        {
            string prev = !string.IsNullOrEmpty(args.OldName) ? args.OldName : "0";
            BITrackingManager.TrackEvent("IN_GAME_NICKNAME_EVENT", new
            {
                IN_GAME_NICKNAME = args.NewName
            });
            BITrackingManager.SetNickNameActive(args.NewName);

            // A null cost or a zero amount skips the spend tracking. For example, a cost of 50
            // builds a single ("HARD_CURRENCY", 50) entry and calls CurrencySpent("BUY_SERVICE",
            // that list, "NAME_CHANGE", 1, 50).
            if (args.Cost != null && args.Cost.Amount != 0)
            {
                string currencyType = "HARD_CURRENCY";
                List<Tuple<string, int>> currencyTransactions = new List<Tuple<string, int>>();
                currencyTransactions.Add(new Tuple<string, int>(currencyType, args.Cost.Amount));
                CurrencySpent("BUY_SERVICE", currencyTransactions, "NAME_CHANGE", 1, args.Cost.Amount);
            }
        }

        /// <summary>
        /// Each gem change passes the new count first and the old count second to
        /// BITrackingManager.SetHardCurrency.
        /// </summary>
        void PlayerProfileComponent_GemsChanged(object sender, PlayerProfileComponent.ProgressEventArgs e)
        {
            BITrackingManager.SetHardCurrency(e.NewValue, e.OldValue);
        }

        /// <summary>
        /// A received time-limited event is tracked as a configuration download, with its id and
        /// revision. Its status is ELIGIBLE while the event is in progress and ADVERTISEMENT
        /// otherwise.
        /// </summary>
        void PlayerProfileComponent_OnReceivedNewTLE(object sender, PlayerProfileComponent.TLEArgs e)
        {
            BITrackingManager.TrackEvent("TIME_LIMITED_EVENTS_ACTIONS_SEM_LIB", new
            {
                EVENT_ACTION = BITrackingManager.GetTrackingId("TRACKING_TLE_ACTIONS", "DOWNLOAD_TLE_CONFIGURATION"),
                EVENT_ID = e.TLE.Id,
                EVENT_REVISION = e.TLE.Revision,
                EVENT_STATUS = e.TLE.IsInProgress ? BITrackingManager.GetTrackingId("TRACKING_TLE_EVENT_STATUS", "ELIGIBLE") : BITrackingManager.GetTrackingId("TRACKING_TLE_EVENT_STATUS", "ADVERTISEMENT"),
            });
        }

        /// <summary>
        /// The sender is cast with as and used at once, so it must be a ClanComponent. A season is
        /// tracked as started only when the clan has a guild and the season is flagged as new.
        /// </summary>
        void clanComponent_OnSeasonChangesReceived(object sender, ClanComponent.SeasonArgs e)
        {
            var c = sender as ClanComponent;
            if (c.HasGuild())
            {
                // The season is resolved against the current scene whenever the clan has a guild,
                // even though it is used only when IsNew is true.
                GuildSeason s = e.Season.GetEvent(Scene);
                if (e.IsNew)
                {
                    GuildSeason(s, true);
                }
            }
        }

        /// <summary>
        /// When a season ends and the clan has a guild, the resolved season is tracked with false.
        /// There is no IsNew check here.
        /// </summary>
        void clanComponent_OnSeasonEnded(object sender, ClanComponent.SeasonArgs e)
        {
            var c = sender as ClanComponent;
            if (c.HasGuild())
            {
                GuildSeason s = e.Season.GetEvent(Scene);
                GuildSeason(s, false);
            }
        }
    }
}
