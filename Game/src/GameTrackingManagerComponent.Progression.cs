/*
 * Turns gameplay events into analytics events sent through BITrackingManager: army preview
 * outcomes, player progression, build-phase actions, reconnect popups, kingdom boosts and rune
 * rewards. OnArmyPreviewResult reads armyPreviewArgs and previewTleID, which are set elsewhere,
 * and clears them once it has sent its event. TrackProgression and TrackBuildPhaseInteraction add
 * a closure to queuedTracking while ShouldQueueTrackingEvent() is true; the closure repeats the
 * same call later. The lastProgressIndex fields keep PROGRESSION from being sent twice for the
 * same values, and shownReconnectPopup pairs each SHOWN popup event with one HIDDEN event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ixtarex.Util;
using Ixtarex.Engine;
using Ixtarex.Logs;
using System.Dynamic;

namespace Game
{
    partial class GameTrackingManagerComponent : Component
    {
        /// <summary>
        /// Builds one SCOUT_PRE_BATTLE_DETAILS event from the stored preview arguments and the
        /// result in args. Afterwards it clears the stored arguments, so a later result for the
        /// same preview is ignored.
        /// </summary>
        private void OnArmyPreviewResult(Dictionary<string, object> args)
        {
            // When offline, the method returns before the clearing at the end, so armyPreviewArgs
            // stays set for a later call.
            if (!Scene.RoomClient.InternetAvailable) return;

            if (armyPreviewArgs == null) return;

            CardDeckComponent cardDeckComp = GetComponent<CardDeckComponent>();
            PlayerProfileComponent playerComp = GetComponent<PlayerProfileComponent>();
            // The boxed value is unboxed as float before it is narrowed to int, so "result" must
            // hold a boxed float; a boxed int would throw InvalidCastException here.
            int result = (int)(float)args["result"];
            // Stays 0 when result matches none of the four cases below, and 0 is then sent as the
            // battle result.
            uint battleResult = 0;

            switch (result)
            {
                case (int)AttackPhaseComponent.OnArmyPreviewResult.Revenge:
                    battleResult = BITrackingManager.GetTrackingId("TRACKING_BATTLE_RESULTS", "AUTO_BACK_TO_BATTLE_CAMPS");
                    break;
                case (int)AttackPhaseComponent.OnArmyPreviewResult.Cancel:
                case (int)AttackPhaseComponent.OnArmyPreviewResult.Back:
                    battleResult = BITrackingManager.GetTrackingId("TRACKING_BATTLE_RESULTS", "EXIT");
                    break;
                case (int)AttackPhaseComponent.OnArmyPreviewResult.Attack:
                    battleResult = BITrackingManager.GetTrackingId("TRACKING_BATTLE_RESULTS", "ATTACK");
                    break;
            }

            // An attack without troops sends nothing, except in Challenge mode. Because this
            // return comes before the clearing at the end, the preview arguments survive for the
            // player's next choice.
            if (result == (int)AttackPhaseComponent.OnArmyPreviewResult.Attack && armyPreviewArgs.GameMode != GameMode.Challenge && !playerComp.HasTroopsCheck(armyPreviewArgs.IsScout)) 
            {
                // we don't have troops and we are attacking (not going back or something)
                return;
            }

            uint battleTrigger = 0;
            // Revenge takes precedence over scout, and scout over direct attack. For example,
            // IsRevenge and IsScout both true gives REVENGE.
            if (armyPreviewArgs.IsRevenge)
                battleTrigger = BITrackingManager.GetTrackingId("TRACKING_BATTLE_TRIGGER", "REVENGE");
            else
                if (armyPreviewArgs.IsScout)
                    battleTrigger = BITrackingManager.GetTrackingId("TRACKING_BATTLE_TRIGGER", "SCOUT_VIEW");
                else
                    battleTrigger = BITrackingManager.GetTrackingId("TRACKING_BATTLE_TRIGGER", "DIRECT_ATTACK");


            string hero = "";
            if (!string.IsNullOrEmpty(armyPreviewArgs.HeroId))
            {
                hero = armyPreviewArgs.HeroId;
            }

            // The profile's current TLE id wins, and previewTleID is the fallback. Both may be
            // null, which the event handles with the ?? "0" below.
            string tleId = string.IsNullOrEmpty(playerComp.CurrentTLEId) ? previewTleID : playerComp.CurrentTLEId;
            //override TLE id for guild raids
            if (this.CurrentGameMode == GameMode.GuildRaid || armyPreviewArgs.GameMode == GameMode.GuildRaid)
            {
                // If there is no clan or no active raid, tleId keeps the value chosen above.
                var clan = playerComp.GetComponent<ClanComponent>();
                var raid = clan?.ClanRaidManager.ActiveRaid;
                if (raid != null)
                {
                    tleId = raid.EventId;
                }
            }
            else if (CurrentGameMode == GameMode.PVE && string.IsNullOrEmpty(tleId) == false && playerComp.ActiveTles != null)
            {
                // FirstOrDefault gives null when no active TLE matches the id, and the scene from
                // the preview is then kept.
                PlayerProfileComponent.ActiveTleStatus tmpTle = playerComp.ActiveTles.FirstOrDefault(it => it.EventId == tleId);
                if (tmpTle != null)
                    armyPreviewArgs.ScenePlayed = tmpTle.GetNextMap(Scene);
            }

            // The fill-in bar count is free deck space. For example, MaximumCardsInDeck 20 with 14
            // cards in the deck sends 6. A null tleId is sent as "0", but an empty string is sent
            // as it is.
            BITrackingManager.TrackEvent("SCOUT_PRE_BATTLE_DETAILS", new
            {
                tracking_troops_for_fill_in_bar = cardDeckComp.MaximumCardsInDeck - cardDeckComp.NumberOfCardsInDeck,
                tracking_keep_level_of_the_target_army = armyPreviewArgs.OpponentKeepLevel,
                tracking_player_medals_of_target_army = armyPreviewArgs.OpponentMedalCount,
                tracking_player_level_of_target_army = armyPreviewArgs.OpponentPlayerLevel,
                tracking_hero_variation_chosen = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", hero),
                tracking_player_current_medal = playerComp.NumMedals,
                tracking_scene_played = armyPreviewArgs.ScenePlayed,
                tracking_battle_result = battleResult,
                tracking_battle_trigger = battleTrigger,
                tracking_number_of_empty_troops_slots = armyPreviewArgs.EmptyTroopSlots,
                tracking_game_mode = GetGameModeTrackingId(CurrentGameMode),
                tracking_tle_event_id = tleId ?? "0"
            });

            // Clearing both fields makes the next result depend on a freshly stored preview.
            armyPreviewArgs = null;
            previewTleID = null;
        }

        /// <summary>
        /// Maps a game mode to its tracking id. Any mode not listed returns 0.
        /// </summary>
        private uint GetGameModeTrackingId(GameMode gameMode)
        {
            switch (gameMode)
            {
                case GameMode.BuildPhase:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "BUILD_PHASE");
                case GameMode.Challenge:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "PVE_CHALLENGE");
                case GameMode.PVE:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "PVE_STORY");
                case GameMode.NeutralPve:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "PVE_NEUTRAL");
                case GameMode.PVP:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "PVP");
                case GameMode.PVPBot:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "PVP_BOT");
                case GameMode.TLE:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE");
                case GameMode.TLEForGuildMembers:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE_FOR_GUILD_MEMBERS");
                case GameMode.PVPAgainstGuildMember:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "PVP_AGAINST_GUILD_MEMBERS");
                case GameMode.PVPFriends:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "PVP_AGAINST_FRIEND");
                case GameMode.GuildRaid:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE_GUILD_RAID");
                case GameMode.PVPDuel:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "LIVE_DUELS");
                case GameMode.VanguardBuildPhase:
                    return BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "BUILD_PHASE_VANGUARD");
            }
            return 0;
        }

        /// <summary>
        /// Only sets a flag; the level data in args is not read here.
        /// </summary>
        void PlayerProfileComponent_LevelChanged(object sender, PlayerProfileComponent.LevelUpEventArgs args)
        {
            //delay this until all computations are made
            trackLevelChanged = true;
        }

        /// <summary>
        /// Only sets the flag that allows queued events to be sent; the inventory dictionary itself
        /// is not read.
        /// </summary>
        private void PlayerProfileComponent_OnInventorySet(object sender, Dictionary<string,int> e){
            canTrackQueuedEvents = true;
        }

        private void HUDComponent_OnKeepLevelChanged(object sender, HUDComponent.KeepLevelChangedArgs args)
        {
            if (args.Upgrade == null)
                return;

            // This lookup guards the second GetPlayer call below, which would otherwise
            // dereference null.
            if (PlayerProfileSceneExtentions.GetPlayer(Scene, false) == null)
                return;

            int keepXpGain = args.Upgrade.XpGainWithBonus;
            PlayerProfileComponent profile = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>();
            // Level predicted after the upgrade's bonus XP is added. For example, if GetLevelForXP
            // returns 9.7, FloorInt gives 9. Progression is tracked only when this equals the
            // current profile level, that is, when the upgrade XP does not cross a player level.
            int keepLevelAfterUpgradeFinish = GameMath.FloorInt(profile.GetLevelForXP(profile.XP.Count + keepXpGain));

            // keep level has changed => track progression
            if(keepLevelAfterUpgradeFinish == profile.Level)
                TrackProgression();
        }

        /// <summary>
        /// Only login and matchmaking responses update ConnectedToFedServices, and only while
        /// internet is available. Offline responses leave the previous value in place.
        /// </summary>
        private void GamePortal_RequestCompleted(GamePortalRequest request)
        {
            if(request.Request == "login" ||
               request.Request == "matchmaking")
            {
                if(Scene.RoomClient.InternetAvailable)
                    globalTracking.ConnectedToFedServices = request.ResponseCode == (int)ProfileComponent.GamePortalError.Success;
            }
        }

        public void TrackProgression()
        {
            // Calls made during a kingdom boost are dropped, not queued.
            if (KingdomBoostComponent.IsBoostingKingdom(Scene)) return;
            if (ShouldQueueTrackingEvent())
            {
                // The closure calls TrackProgression again instead of capturing values, so the
                // boost check, the queue check and the change check all run again with the state
                // current at replay time.
                queuedTracking.Add(() =>
                {
                    TrackProgression();
                });
                return;
            }

            PlayerProfileComponent playerComp = GetComponent<PlayerProfileComponent>();
            CardDeckComponent deckComp = GetComponent<CardDeckComponent>();
            // The VIP component comes from the scene's player, not from this entity, and may be
            // null; VIP fields then default to 0.
            VIPComponent vipComp = PlayerProfileSceneExtentions.GetPlayer(Scene, false)?.GetComponent<VIPComponent>();

            if (playerComp == null || deckComp == null)
            {
                return;
            }

            //progression event
            int progress01 = playerComp.KeepLevel; //Define as the keep level
            int progress02 = playerComp.Level; //  Define as the player level
            int progress03 = playerComp.NumberOfPvEBattlesWon; //Define as the number of pve battles won. 
            int progress04 = vipComp != null ? vipComp.Level : 0; //Define as the VIP level. 

            //only send the event if any of the tracked values changed
            if (lastProgressIndex01 != null && lastProgressIndex01.Value == progress01 &&
                lastProgressIndex02 != null && lastProgressIndex02.Value == progress02 &&
                lastProgressIndex03 != null && lastProgressIndex03.Value == progress03 &&
                lastProgressIndex04 != null && lastProgressIndex04.Value == progress04) return;

            // The values are stored before the event is sent, so an identical state reached later
            // is suppressed.
            lastProgressIndex01 = progress01;
            lastProgressIndex02 = progress02;
            lastProgressIndex03 = progress03;
            lastProgressIndex04 = progress04;

            // A null or empty name is sent as "N/A".
            string playerName = !string.IsNullOrEmpty(playerComp.PlayerName) ? playerComp.PlayerName : "N/A";
            BITrackingManager.TrackEvent("PROGRESSION", new
            {
                tracking_gems = playerComp.Gems,
                tracking_player_name = playerName,
                tracking_keep_level = playerComp.KeepLevel,
                tracking_player_level = playerComp.Level,
                tracking_player_VIP_level = progress04,
                tracking_player_vip_total_xp = vipComp != null ? vipComp.VIXP.Count : 0,
            });
        }

        /// <summary>
        /// Converts name and category strings to tracking ids, sends a UInt32.MaxValue id as 0, and
        /// forwards everything to the uint overload.
        /// </summary>
        public void TrackBuildPhaseInteraction(BuildAction action, ActionStatus status, TimerType timer, string itemNameId = "", string itemCategId = "", int itemIndex = 0, int itemLevel = 0, string cardCrafterTracking = "UNUSED", int upgradeListIndex = 0)
        {
            uint itemNameTrackingId = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", itemNameId);
            uint itemCategTrackingId = BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", itemCategId);
            TrackBuildPhaseInteraction(action, status, timer, itemNameTrackingId == UInt32.MaxValue ? 0 : itemNameTrackingId, itemCategTrackingId == UInt32.MaxValue ? 0 : itemCategTrackingId, itemIndex, itemLevel, cardCrafterTracking, upgradeListIndex);
        }

        public void TrackBuildPhaseInteraction(BuildAction action, ActionStatus status, TimerType timer, uint itemNameId, uint itemCategId, int itemIndex, int itemLevel, string cardCrafterTracking = "UNUSED", int upgradeListIndex = 0)
        {
            // Offline or boosting calls are dropped here, before the queue check, so they are
            // never queued.
            if (Scene.RoomClient.InternetAvailable == false || KingdomBoostComponent.IsBoostingKingdom(Scene)) return;
            if (ShouldQueueTrackingEvent())
            {
                // All arguments are captured, so the replayed call sends the same values. The
                // fromBattle rewrite below happens at replay time.
                queuedTracking.Add(() =>
                {
                    TrackBuildPhaseInteraction(action, status, timer, itemNameId, itemCategId, itemIndex, itemLevel, cardCrafterTracking, upgradeListIndex);
                });
                return;
            }

            PlayerProfileComponent playerComp = GetComponent<PlayerProfileComponent>();
            CardDeckComponent deckComp = GetComponent<CardDeckComponent>();
            if (playerComp == null || deckComp == null) return;

            var resources = playerComp.GetLastKnownResourcesAmount();
            var vipComp = GetComponent<VIPComponent>();

            bool isRecording = Ixtarex.Engine.RecordingManager.IsRecording();

            // fromBattle is a one-shot flag. The first spirit attack summon after a battle is
            // relabeled as automatic and clears the flag, so later summons keep their own action.
            if (GameApplication.Instance.fromBattle && action == BuildAction.SUMMON_SPIRIT_ATTACK)
            {
                GameApplication.Instance.fromBattle = false;
                action = BuildAction.AUTOMATIC_SUMMON_SPIRIT;
            }
            // Spirit summons are reported only when COMPLETED or INSTANT, and both are sent as
            // INSTANT. Any other status for these actions sends nothing.
            if(action == BuildAction.SUMMON_SPIRIT_ATTACK || action == BuildAction.SUMMON_SPIRIT_DEFENSE || action == BuildAction.AUTOMATIC_SUMMON_SPIRIT)
            {
                if (status == ActionStatus.COMPLETED || status == ActionStatus.INSTANT) status = ActionStatus.INSTANT;
                else return;
            }

            // Enum values are turned into lookup keys with ToString(). Renaming a member of
            // ActionStatus, BuildAction or TimerType changes the key that is looked up.
            BITrackingManager.TrackEvent("BUILD_PHASE_KINGDOM_INTERACTION", new
            {
                tracking_action_status = BITrackingManager.GetTrackingId("TRACKING_ACTION_STATUS", status.ToString()),
                tracking_build_action = BITrackingManager.GetTrackingId("TRACKING_BUILD_ACTION", action.ToString()),
                tracking_item_index = itemIndex,
                tracking_item_level = itemLevel,
                tracking_item_name = itemNameId,
                tracking_upgrade_list_index = upgradeListIndex,
                tracking_keep_level = playerComp.KeepLevel,
                tracking_player_level = playerComp.Level,
                tracking_player_VIP_level = vipComp != null ? vipComp.Level : 0,
                tracking_timer_type = BITrackingManager.GetTrackingId("TRACKING_TIMER_TYPE", timer.ToString()),
                tracking_card_crafter = BITrackingManager.GetTrackingId("TRACKING_CARD_STATUS", cardCrafterTracking),
                tracking_gems = playerComp.Gems,
                tracking_AI_on = isRecording ? 1 : 0,
                tracking_game_mode = GetGameModeTrackingId(CurrentGameMode)
            });
        }

        /// <summary>
        /// Sends HIDDEN only when SHOWN was sent before. The duration is rounded up to whole
        /// seconds, so 2.1 seconds is sent as 3.
        /// </summary>
        private void OnHideLoading(Dictionary<string, object> args)
        {
            if (!shownReconnectPopup.HasValue) return;
            BITrackingManager.TrackEvent("DISCONNECTION_POP_UP_EVENT", new
            {
                tracking_disconnection_action = BITrackingManager.GetTrackingId("TRACKING_DISCONNECTION_ACTION", "HIDDEN"),
                tracking_disconnection_time = (int)Math.Ceiling((Scene.Commander.TimeStamp - shownReconnectPopup.Value).TotalSeconds)
            });
            // Resetting allows the next reconnect popup to start a new SHOWN/HIDDEN pair.
            shownReconnectPopup = null;
        }

        public void OnShowReconnectingMessage()
        {
            // Repeated show calls are ignored until OnHideLoading clears the timestamp, so SHOWN
            // is sent once per popup.
            if (shownReconnectPopup.HasValue) return;
            shownReconnectPopup = DateTime.Now;
            BITrackingManager.TrackEvent("DISCONNECTION_POP_UP_EVENT", new
            {
                tracking_disconnection_action = BITrackingManager.GetTrackingId("TRACKING_DISCONNECTION_ACTION", "SHOWN"),
                tracking_disconnection_time = 0
            });
        }

        /// <summary>
        /// Sends a start or finish event with the given levels. When stopped is true, it also
        /// tracks one level-up chest.
        /// </summary>
        public void OnKingdomBoostEvent(int keepLevel, int playerLevel, bool stopped = false)
        {
            BITrackingManager.TrackEvent("MASSIVE_KINGDOM_BOOST_EVENT", new
            {
                tracking_kingdom_boost_action = BITrackingManager.GetTrackingId("TRACKING_KINGDOM_BOOST_ACTION", stopped ? "MASSIVE_UPGRADE_FINISHED" : "MASSIVE_UPGRADE_STARTED"),
                tracking_kingdom_boost_last_keep_level = keepLevel,
                tracking_kingdom_boost_last_player_level = playerLevel
            });

            if (stopped) //track level up chests only on boost end
            {
                LootChestsComponent lootChestComp = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<LootChestsComponent>();
                // Only the first unopened level-up chest is tracked, even if there are several.
                var lvlUpChest = lootChestComp.Chests.FirstOrDefault(x => x.ChestType == LootChestsComponent.LootChestType.LevelUp && !x.Opened);
                if (lvlUpChest != null)
                    TrackLootChests(new LootChestsComponent.CollectRewardsArgs(lvlUpChest), GameTrackingManagerComponent.RewardStatus.Reward_Earned);
            }
        }

        private void Instance_EnterForeground(bool isEnterForeground)
        {
            // isEnterForeground is not passed on; both directions of the lifecycle are forwarded
            // as parameterless calls.
            Ixtarex.Engine.BITrackingManager.OnApplicationEnterForeground();
        }

        private void Instance_EnterBackground()
        {
            Ixtarex.Engine.BITrackingManager.OnApplicationEnterBackground();
        }

        private void constructor_DemolishedBuilding(object sender, BuildingComponent building)
        {
            UpgradeComponent upgradeComp = building.GetComponent<UpgradeComponent>();
            // A building without an UpgradeComponent is reported at level 0. Ids and index come
            // straight from the building, so the uint overload is used.
            TrackBuildPhaseInteraction(GameTrackingManagerComponent.BuildAction.REMOVE_BUILDING, GameTrackingManagerComponent.ActionStatus.INSTANT, GameTrackingManagerComponent.TimerType.NORMAL, 
                building.ItemNameTrackingId, building.ItemCategoryTrackingId, building.BuildingIndex, upgradeComp != null ? upgradeComp.Level : 0);
        }

        public void OnPlaceBet(List<CurrencyAmount> buyingCost)
        {
            // Only the first cost entry's amount is passed, or 0 for an empty list. The whole list
            // is passed as well.
            CurrencySpent("PLACE_BET", buyingCost, "PLACE_BET", 0, buyingCost.Count > 0 ? buyingCost[0].Amount : 0);
        }

        public void BoosterComponent_OnRunesCollected(object sender, RuneComponent.RunesEvtArgs arg)
        {
            var collector = new RewardCollector();
            // Each rune becomes one reward entry whose item id key is "RUNE_" plus the upper-cased
            // rune key. For example, key "fire" looks up "RUNE_FIRE".
            foreach (var rune in arg.Runes)
            {
                var reward = collector.NewRewardForItem(0, BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", $"RUNE_{rune.Key.ToUpper()}"));
                reward.ItemAmount = rune.Value;
            }
            RewardsAndCurrenciesReceived("RUNE_SHOP", collector, null, GameTrackingManagerComponent.RewardStatus.Reward_Received);
        }

        public void BoosterComponent_OnRuneLevelUp(object sender, RuneComponent.LevelUpEvtArgs arg)
        {
            // Goes through the string overload. The category is empty, the index is 0 and the
            // level is the rune's new level.
            TrackBuildPhaseInteraction(BuildAction.LEVEL_UP_RUNE, ActionStatus.INSTANT, TimerType.NORMAL, $"RUNE_{arg.RuneType.ToString().ToUpper()}", "", 0, arg.NewLevel);
        }

        /// <summary>
        /// Returns the player's current amount of the currency named at position index. Only Item1
        /// is read; the stored int is not. An index past the end returns 0, and a negative index
        /// passes the check and throws when the list is indexed.
        /// </summary>
        int GetCurrencyBalance(List<Tuple<string, int>> currencies, int index)
        {
            if (currencies.Count > index)
            {
                CurrencyManagerComponent myComp = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
                return myComp.GetCurrencyAmount(CurrencyAmount.GetCurrencyFromTracking(currencies[index].Item1, Scene)).Amount;
            }
            else return 0;
        }
    }
}
