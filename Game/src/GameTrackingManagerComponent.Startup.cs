/*
 * Hooks this tracking component into gameplay, HUD, profile, clan, tavern and native callbacks
 * when a scene starts, then records what kind of session the scene is. OnStart first checks
 * IsTracking and reads the current phase. It subscribes handlers, with most component lookups
 * null-checked. It then turns flags on the shared GlobalTrackingComponent into local check flags
 * and classifies the scene into CurrentGameMode. OnPostStart runs afterwards and reads that
 * CurrentGameMode to decide whether unsent battle events are checked. It then always compares
 * client and server data and sends a ban event.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game 
{
    internal partial class GameTrackingManagerComponent : Component
    {
        /// <summary>
        /// Subscriptions here are never removed in this method, so each start attaches one more
        /// handler per event on the objects it reaches.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            // With tracking off, the component is disabled and returns before anything is
            // subscribed, so CurrentGameMode and the check flags keep whatever values they already
            // had.
            if (!IsTracking)
            {
                Enabled = false;
                return;
            }

            // The phase is read once and stored, and the base and enemy-base tests further down
            // are derived from this stored value.
            CurrentTrackingPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;

            var gameplay = Scene.GetGameplay();
            var hud = gameplay.GetComponent<HUDComponent>();
            // HUD listeners are attached only when the gameplay object carries a HUDComponent.
            // Each string key routes a dictionary payload to one handler, and the cast turns the
            // method group into the delegate type the listener takes.
            if (hud != null)
            {
                hud.AddEventListener("ON_MENU_OPEN", (Action<Dictionary<string, object>>)OnMenuOpened);
                hud.AddEventListener("ON_MENU_CLOSE", (Action<Dictionary<string, object>>)OnMenuClosed);
                hud.AddEventListener("ON_POPUP_OPEN", (Action<Dictionary<string, object>>)OnPopupOpened);
                hud.AddEventListener("ON_POPUP_CLOSE", (Action<Dictionary<string, object>>)OnPopupClosed);
                hud.AddEventListener("ON_ARMY_PREVIEW_RESULT", (Action<Dictionary<string, object>>)OnArmyPreviewResult);
                hud.AddEventListener("ON_ELEMENT_OPEN", (Action<Dictionary<string, object>>)OnElementOpen);
                hud.AddEventListener("ON_ELEMENT_CLOSE", (Action<Dictionary<string, object>>)OnElementClose);
                hud.AddEventListener("IAP_MENU_OPEN", (Action<Dictionary<string, object>>)OnIAPMenuOpen);
                hud.AddEventListener("ON_MODE_CHANGE", (Action<Dictionary<string, object>>)OnModeChange);
                hud.AddEventListener("ON_TAP_TO_OPEN", (Action<Dictionary<string, object>>)OnTapToOpen);
                hud.AddEventListener("ON_TAP_TO_CLOSE", (Action<Dictionary<string, object>>)OnTapToClose);
                hud.AddEventListener("ON_LEADERBOARD_FRIENDS", (Action<Dictionary<string, object>>)OnLeaderboardFriends);
                hud.AddEventListener("ON_LEADERBOARD_FRIENDS_LOADED", (Action<Dictionary<string, object>>)OnLeaderboardFriendsLoaded);
                hud.AddEventListener("HIDE_LOADING", (Action<Dictionary<string, object>>)OnHideLoading);
                hud.OnTutorialStep += HUDComponent_OnTutorialStep;
                hud.OnKeepLevelChanged += HUDComponent_OnKeepLevelChanged;
                hud.OnReloadSceneFromSocial += HUDComponent_OnReloadSceneFromSocial;
            }

            // Unlike the component subscriptions around them, the portal and application
            // foreground or background subscriptions have no null check.
            Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
            GameApplication.Instance.EnterForeground += Instance_EnterForeground;
            GameApplication.Instance.EnterBackground += Instance_EnterBackground;

            // Unlike the HUD, attack phase, constructor and card manager lookups, this lookup is
            // called on this component rather than on the gameplay object.
            var achiComp = GetComponent<AchievementComponent>();
            if (achiComp != null)
            {
                achiComp.OnAchievementUnlocked += AchievementComponent_OnAchievementUnlocked;
                achiComp.OnAchievementClaimed += AchievementComponent_OnAchievementClaimed;
            }
            var adsPrifile = GetComponent<AdsProfileComponent>();
            if (adsPrifile != null)
            {
                adsPrifile.OnAgeChanged += AdsProfileComponent_OnAgeChanged;
            }
            // The attack phase is kept in a local because the game-mode classification at the end
            // reads its IsGuildTLE, IsFriendMission and IsGuildRaid flags.
            var attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
            if (attackPhase != null)
            {
                attackPhase.OnArmyPreview += attackPhase_OnArmyPreview;
            }
            var vanguardChests = GetComponent<VanguardChestsComponent>();
            if (vanguardChests != null)
            {
                vanguardChests.OnVanguardChestCollected += vanguardChests_OnVanguardChestCollected;
            }
            // This local is reused at the end: when it is null outside the own base, no game mode
            // is assigned at all.
            var playerProfileComp = GetComponent<PlayerProfileComponent>();
            if (playerProfileComp != null)
            {
                playerProfileComp.OnPlayerNameSet += PlayerProfileComponent_OnPlayerNameSet;
                playerProfileComp.GemsChanged += PlayerProfileComponent_GemsChanged;
                playerProfileComp.OnReceivedNewTLE += PlayerProfileComponent_OnReceivedNewTLE;
                playerProfileComp.OnJoinedTLE += PlayerProfileComponent_OnJoinedTLE;
                playerProfileComp.OnProgressTLE += PlayerProfileComponent_OnProgressTLE;
                playerProfileComp.OnReachedMilestoneTLE += PlayerProfileComponent_OnReachedMilestoneTLE;
                playerProfileComp.OnActivityFeedRewardCollected += PlayerProfileComponent_OnActivityFeedRewardCollected;
                playerProfileComp.OnIAPRewardsCollected += PlayerProfileComponent_OnIAPRewardsCollected;
                playerProfileComp.LevelChanged += PlayerProfileComponent_LevelChanged;
                playerProfileComp.OnInventorySet += PlayerProfileComponent_OnInventorySet;
                playerProfileComp.OnBoughtJokerCard += PlayerProfileComponent_OnBoughtJokerCard;
            }
            var runeComp = GetComponent<RuneComponent>();
            if (runeComp != null)
            {
                runeComp.OnRunesCollected += BoosterComponent_OnRunesCollected;
                runeComp.OnRuneLevelUp += BoosterComponent_OnRuneLevelUp;
            }            

            var clanComp = GetComponent<ClanComponent>();
            if (clanComp != null)
            {
                clanComp.OnSeasonChangesReceived += clanComponent_OnSeasonChangesReceived;
                clanComp.OnSeasonEnded += clanComponent_OnSeasonEnded;
                clanComp.OnClanAction += clanComponent_OnClanAction;
                clanComp.OnClanCurrencySpent += clanComponent_OnClanCurrencySpent;
                clanComp.OnClanEarnedRings += clanComponent_OnClanEarnedRings;
                clanComp.OnRaidsCurrencySpent += clanComponent_OnRaidsCurrencySpent;
                // The raid events come from the clan's ClanRaidManager, so they are reached only
                // when the clan component exists.
                clanComp.ClanRaidManager.OnRaidChangesReceived += clanComponent_OnRaidChangesReceived;
                clanComp.ClanRaidManager.OnRaidReachedMilestone += clanComponent_OnRaidReachedMilestone;
                clanComp.ClanRaidManager.OnRaidJoined += clanComponent_OnRaidJoined;
            }

            var constructorComp = gameplay.GetComponent<ConstructorComponent>();
            if (constructorComp != null)
            {
                constructorComp.DemolishedBuilding += constructor_DemolishedBuilding;
            }

            // The null-conditional means a missing player leaves vip null and skips the
            // subscription.
            var vip = Scene.GetPlayer(false)?.GetComponent<VIPComponent>();
            if (vip != null)
            {
                vip.VIPLevelChanged += VIPComponent_VIPLevelChanged;
            }

            var petManager = GetComponent<PetManagerComponent>();
            if (petManager != null)
            {
                petManager.OnPetBought += PetManagerComponent_OnPetBought;
            }

            // Stored in a field so later handlers can use it. The guild flag resets just below
            // dereference it directly.
            globalTracking = Scene.GetGlobalComponent<GlobalTrackingComponent>();

            var guildBoat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
            if (guildBoat != null)
            {
                guildBoat.OnGuildInteraction += GuildBoat_OnGuildInteraction;
                guildBoat.OnGuildTroopInfo += GuildBoat_OnGuildTroopInfo;
                guildBoat.OnGuildWarshipUpgradeConfirmed += GuildBoat_OnGuildWarshipUpgradeConfirmed;
            }

            // Clears the guild troop info and the three guild received flags on every start, so
            // values left from an earlier start do not carry over.
            TroopInfosGuildBoat = null;
            globalTracking.KickedOutFromGuildReceived = false;
            globalTracking.GuildCreatedReceived = false;
            globalTracking.GuildCreatedCurrencySpentReceived = false;

            var taverGacha = Scene.EnumerateActiveComponents<TavernComponent>().FirstOrDefault();
            if (taverGacha != null)
            {
                taverGacha.OnResetGachaDaily += TavernComponent_OnResetGachaDaily;
                taverGacha.OnRefreshLottery += TavernComponent_OnRefreshLottery;
                taverGacha.OnChestOpened += TavernComponent_OnChestOpened;
                taverGacha.OnLotteryPromoChangesReceived += TavernComponent_OnLotteryPromoChangesReceived;
            }

            // The free rune handler is registered in every phase, not only inside the own base.
            Scene.AddHandler<MarketplaceComponent.DailyRewardArgs>(FreeRuneStatueComponent.OnFreeRuneCollected, RuneStatue_OnFreeRuneCollected);

            // If the gamepad is already enabled at start, its state is reported once immediately,
            // and then the handler is subscribed for later changes.
            var gamePad = Scene.GetGlobalComponent<GamePadControllerComponent>();
            if (gamePad != null)
            {
                if (gamePad.isEnabled)
                {
                    TrackGamepadControllerEnable(true, InputManager.IsExtended());
                }

                gamePad.OnGamepadControllerEnable += GamepadController_OnGamepadControllerEnable;
            }

            // isInMyBase is true only for the Build phase and isInEnemyBase only for Attack. Any
            // other phase leaves both false, which skips the inventory, main menu and reconnect
            // checks below.
            bool isInMyBase = CurrentTrackingPhase == PhaseComponent.Phase.Build;
            bool isInEnemyBase = CurrentTrackingPhase == PhaseComponent.Phase.Attack;
            bool isVanguard = Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild;

            // These handlers are only registered when starting in the own base, covering
            // marketplace, upgrade list, crafting, training, upgrades, gates, pets, resources,
            // salvage and chests.
            if (isInMyBase)
            {
                var marketplace = Scene.EnumerateActiveComponents<MarketplaceComponent>().FirstOrDefault();
                if (marketplace != null)
                {
                    marketplace.OnDailyRewardCollect += MarketplaceComponent_OnDailyRewardCollect;
                }

                var upgradeList = gameplay.GetComponent<UpgradeListComponent>();
                if (upgradeList != null)
                {
                    upgradeList.OnUpgradeListButtonTapped += upgradeList_OnUpgradeListButtonTapped;
                }

                Scene.AddHandler<CardCraftingStartedEventArgs>(CardCrafterComponent.OnCardsCraftingStartedEvent, CardCrafterComponent_OnCraftingStarted);
                Scene.AddHandler<TrainingGroundComponent.TrainingStartedEventArgs>(TrainingGroundComponent.TrainingStartedEvent, TrainingGroundComponent_TrainingStarted);
                Scene.AddHandler<TrainingGroundComponent.TrainingCompletedEventArgs>(TrainingGroundComponent.TrainingCompletedEvent, TrainingGroundComponent_TrainingCompleted);
                Scene.AddHandler<TrainingGroundComponent.TrainingStartedEventArgs>(TrainingGroundComponent.SkinSwitchedEvent, TrainingGroundComponent_SkinSwitched);
                Scene.AddHandler<AssetUpgradeComponent.AssetUpgradePaidEventArgs>(AssetUpgradeComponent.AssetUpgradePaid, AssetUpgradeComponent_AssetUpgradePaid);
                Scene.AddHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_UpgradeCompleted);
                Scene.AddHandler<CardCraftedEventArgs>(CardCrafterComponent.OnCardsCraftedEvent, CardCrafterComponent_OnCardCrafted);
                Scene.AddHandler<GateComponent.ArchersHiredEventArgs>(GateComponent.ArchersHiredEvent, GateComponent_ArchersHired);
                Scene.AddHandler<DefensePetDenComponent.DefensePetSummonedArgs>(DefensePetDenComponent.OnDefensePetSummoned, DefensePetDenComponent_OnDefensePetSummoned);
                Scene.AddHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeCancelledEvent, UpgradeComponent_UpgradeCancelled);
                Scene.AddHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCancelledEvent, Blacksmith_UpgradeCancelled);
                Scene.AddHandler<HeroAltarComponent.UpgradeEventArgs>(HeroAltarComponent.AnyUpgradeCancelledEvent, HeroAltar_UpgradeCancelled);
                Scene.AddHandler<TrainingGroundComponent.TrainingCancelledEventArgs>(TrainingGroundComponent.TrainingCancelledEvent, TrainingGroundComponent_TrainingCancelled);
                Scene.AddHandler<CardCraftingCancelledEventArgs>(CardCrafterComponent.OnCardsCraftingCancelledEvent, CardCrafterComponent_CardCraftingCancelled);
                Scene.AddHandler<ResourceProductionComponent.ResourceCollectedEventArgs>(ResourceProductionComponent.AnyResourcesCollected, ResourceProductionComponent_AnyResourcesCollected);
                Scene.AddHandler<SalvagedResourceEventArgs>(SalvageableResourceComponent.OnResourceSalvagedEvent, SalvageableResourceComponent_OnResourceSalvagedEvent);
                Scene.AddHandler<CardCraftingCollectedEventArgs>(CardCrafterComponent.OnCardsCollectedEvent, CardCrafterComponent_CardCraftingCollected);
                Scene.AddHandler<TreasureChestCollectedEventArgs>(TreasureChestComponent.OnTreasureChestCollectedEvent, TreasureChestComponent_OnTreasureChestCollected);
                Scene.AddHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(BuildingUpgradeComponent.UpgradeConfirmedEvent, BuildingUpgradeComponent_UpgradeConfirmed);
                Scene.AddHandler<MultiUpgradeManagerComponent.UpgradeConfirmedEventArgs>(MultiUpgradeManagerComponent.UpgradeConfirmedEvent, MultiUpgradeManagerComponent_UpgradeConfirmed);
                Scene.AddHandler<TrainingGroundComponent.TrainingCancelledEventArgs>(TrainingGroundComponent.TroopsRefundedEvent, TrainingGroundComponent_TroopsRefunded);
            }

            // The reset reward handler is registered whatever the phase.
            Scene.AddHandler<Reward.ReceivedResetEventArgs>(Reward.AnyResetRewardReceivedEvent, Reward_AnyResetRewardReceivedEvent);

            var cardDeck = GetComponent<CardDeckComponent>();
            if (cardDeck != null)
            {
                cardDeck.OnCardsBurned += CardDeckComponent_OnCardsBurned;
            }

            var cardManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CardManagerComponent>();
            if (cardManager != null)
            {
                cardManager.OnCardDeckManaged += CardManagerComponent_OnCardDeckManaged;
                cardManager.OnBuyTemporaryStorage += CardManagerComponent_OnBuyTemporaryStorage;
            }

            var lootChests = GetComponent<LootChestsComponent>();
            if (lootChests != null)
            {
                lootChests.OnCollectRewards += LootChestsComponent_OnCollectRewards;
                lootChests.OnAddLootChest += LootChestsComponent_OnAddLootChest;
                lootChests.OnAddRingsFromLootChest += LootChestsComponent_OnAddRingsFromLootChest;
                lootChests.OnChestExpired += LootChestsComponent_OnChestExpired;
            }

            var sponsorComp = GetComponent<SponsorComponent>();
            if (sponsorComp != null)
            {
                sponsorComp.OnSponsorRewardClaimed += sponsor_OnSponsorRewardClaimed;
                sponsorComp.OnNewSponsoredPlayer += sponsor_OnNewSponsoredPlayer;
            }
            
            // This and the _Track callback events subscribed further down are the managed side of
            // the calls that native code makes through the delegates handed over below.
            _TrackSocialMessageCallbackEvent += OnTrackSocialMessage;

            // The inventory check runs only in the own base, outside vanguard mode, and when the
            // global tracker asks for it. If the tutorial is not completed, neither CheckInventory
            // nor the global state is touched.
            if (isInMyBase && !isVanguard && globalTracking != null && globalTracking.ShouldCheckInventory())
            {
                var profile = Scene.GetGlobalComponent<ProfileComponent>();

                if (profile.TutorialCompleted)
                {
                    // Trigger choice in priority order: if FirstTimeTutorialCompleted is set, the
                    // trigger is FirstLaunch; otherwise, during a first launch, it is
                    // ProfileChange; otherwise it is GameLaunch.
                    if (profile.FirstTimeTutorialCompleted)
                    {
                        CheckInventory = InventoryTriggerType.FirstLaunch;
                    }
                    else if (BITrackingManager.IsInFirstLaunch())
                    {
                        CheckInventory = InventoryTriggerType.ProfileChange;
                    }
                    else
                    {
                        CheckInventory = InventoryTriggerType.GameLaunch;
                    }

                    // Clearing the profile flag means a later start with the tutorial done cannot
                    // pick FirstLaunch again. The global tracker is then told that the check was
                    // taken.
                    profile.FirstTimeTutorialCompleted = false;
                    globalTracking.CheckedInventory();
                }
            }

            // A main menu check applies in either base. The global tracker is acknowledged right
            // after the local flag is set.
            if ((isInMyBase || isInEnemyBase) && globalTracking != null && globalTracking.ShouldCheckLaunchMainMenu())
            {
                CheckMainMenu = true;
                globalTracking.CheckedLaunchMainMenu();
            }

            // The reconnect state is consumed. The local flag is set and IsReconnecting is reset,
            // so one reconnect causes one main menu check.
            if ((isInMyBase || isInEnemyBase) && globalTracking != null && globalTracking.IsReconnecting)
            {
                CheckMainMenuWhenReconnect = true;
                globalTracking.IsReconnecting = false;
            }

            // The native callback events are subscribed and Instance is assigned before the
            // delegates are handed to the native bridge on the next lines.
            _TrackInventoryCallbackEvent += OnTrackInventoryFromNative;
            _TrackWSRedirectionCallbackEvent += OnTrackWSRedirection;
            _TrackNotificationCallbackEvent += OnTrackNotifications;
            _TrackNotificationLaunchResumeCallbackEvent += OnTrackNotificationsLaunchResume;
            Instance = this;
            Scene.LoadedScene += Scene_loadedScene;
            // Set the tracking functions that should be called from native when required
            BITrackingManager.SetCallsFromNativeToManaged(_TrackInventoryDelegate, _TrackNotificationDelegate, _TrackNotificationLaunchResumeDelegate, _TrackTrackWSRedirectionDelegate, _GetPlayerNicknameActiveFunction, OnAskForInformationDelegate, _TrackSocialMessageDelegate);

            // The building and troop upgrade view handlers apply in every phase. The troop type
            // component is dereferenced without a null check, unlike most lookups above.
            Scene.AddHandler<BuildingUpgradeComponent.OnShowBuildingUpgradeArgs>(BuildingUpgradeComponent.OnShowBuildingUpgrade, BuildingUpgradeComponent_OnShowBuildingUpgrade);
            var troopTypeComp = gameplay.GetComponent<TroopsTypeComponent>();
            troopTypeComp.OnShowTroopsUpgrade += TroopsTypeComponent_OnShowTroopsUpgrade;
            
            // In the own base, the mission type picks the vanguard or normal build mode.
            // Elsewhere, a mode is assigned only when a player profile exists, and the first
            // matching test wins.
            if (isInMyBase)
            {
                if (isVanguard)
                {
                    CurrentGameMode = GameMode.VanguardBuildPhase;
                }
                else {
                    CurrentGameMode = GameMode.BuildPhase;
                }
            } else if (playerProfileComp != null) {
                 // Order of precedence: guild TLE, friend mission, a non-empty TLE id, guild raid,
                 // and then the level-path lookups. For example, a guild TLE is classified as
                 // TLEForGuildMembers even if CurrentTLEId is also set.
                 if(attackPhase != null && attackPhase.IsGuildTLE)
                {
                    CurrentGameMode = GameMode.TLEForGuildMembers;
                }
                else if (attackPhase != null && attackPhase.IsFriendMission)
                {
                    CurrentGameMode = GameMode.PVPFriends;
                }
                else if (!String.IsNullOrEmpty(playerProfileComp.CurrentTLEId))
                {
                    CurrentGameMode = GameMode.TLE;
                }
                else if (attackPhase != null && attackPhase.IsGuildRaid)
                {
                    CurrentGameMode = GameMode.GuildRaid;
                }
                else
                {
                    // The level path is checked against challenge, neutral PvE and single-player
                    // progressions in that order. For example, a path found in both the challenge
                    // and single-player maps yields Challenge.
                    if (playerProfileComp.ChallengeMapsProgression.ContainsKey(Scene.CurrentLevelPath))
                    {
                        CurrentGameMode = GameMode.Challenge;
                    }
                    else if (playerProfileComp.CurrentNeutralPVEs.ContainsKey(Scene.CurrentLevelPath))
                    {
                        CurrentGameMode = GameMode.NeutralPve;
                    }
                    else if (playerProfileComp.SinglePlayerProgression.ContainsKey(Scene.CurrentLevelPath))
                    {
                        CurrentGameMode = GameMode.PVE;
                    }
                    else if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.PVPDuel)
                    {
                        CurrentGameMode = GameMode.PVPDuel;
                    }
                    else if (Scene.GetPlayer(true) != null)
                    {
                        // The opponent's credential length separates bots from people, using the
                        // threshold of 25 given in the comment. The branch below sets the final
                        // mode.
                        var player = Scene.GetPlayer(true);
                        var cred = player.GetComponent<PlayerProfileComponent>().Credential;
                        // The bot has a credential that is longer than 25
                        CurrentGameMode = cred.Length <= 25 ? GameMode.PVP : GameMode.PVPBot;

                        // Worked cases: a 30-character credential gives PVPBot; a 20-character
                        // credential whose clan component reports a guild gives
                        // PVPAgainstGuildMember; a 20-character credential without one gives PVP.
                        ClanComponent clanComponent = player.GetComponent<ClanComponent>();
                        if (cred.Length > 25)
                        {
                            CurrentGameMode = GameMode.PVPBot;
                        }
                        else if (clanComponent != null && clanComponent.HasGuild())
                        {
                            CurrentGameMode = GameMode.PVPAgainstGuildMember;
                        }
                        else
                        {
                            CurrentGameMode = GameMode.PVP;
                        }
                    }
                }
            }

            // An inventory event that is either in progress or queued on the global tracker makes
            // this component set SendPendingInventoryEvent.
            if (globalTracking != null && (globalTracking.PendingInventoryEventActive || globalTracking.PendingInventoryEvent.HasValue))
            {
                SendPendingInventoryEvent = true;
            }
        }

        /// <summary>
        /// Keeps only the most recent tap: the building and its index in the list replace any
        /// earlier pair.
        /// </summary>
        private void upgradeList_OnUpgradeListButtonTapped(object sender, UpgradeListComponent.UpgradeListArgs e)
        {
            lastUpgradeListBuildingTapped = Tuple.Create(e.Building, e.Index);
        }

        /// <summary>
        /// Forwards directly to the tracking manager with no IsTracking check.
        /// </summary>
        public void CheatTest()
        {
            BITrackingManager.CheatTest();
        }

        /// <summary>
        /// Runs after OnStart and depends on the CurrentGameMode that OnStart assigned. It repeats
        /// the IsTracking gate itself, because the early return in OnStart does not stop this
        /// method.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            if (!IsTracking)
            {
                return;
            }

            // Unlike OnStart, "in my base" here means the BuildPhase mode only, so
            // VanguardBuildPhase does not count and its unsent battle events are not checked.
            bool isInMyBase = CurrentGameMode == GameMode.BuildPhase;

            var playerProfileComp = GetComponent<PlayerProfileComponent>();
            if (isInMyBase && playerProfileComp != null)
            {
                CheckUnsentBattleEvents(playerProfileComp);
            }

            // Runs for every game mode whenever tracking is on, followed by a ban event sent with
            // false on each post-start.
            CompareClientVsServerData();

            BITrackingManager.TrackBanEvent(false);
        }
    }
}
