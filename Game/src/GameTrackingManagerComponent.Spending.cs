/*
 * Turns gameplay events into BI tracking events: social invites, sponsor rewards, gamepad
 * connection, TLE progress, attack costs and loot, IAP and daily rewards, card crafting and troop
 * training. Every spending path ends in the tuple overload of CurrencySpent. That overload drops
 * events when offline or in a replay, defers them through ShouldQueueTrackingEvent and
 * queuedTracking, and otherwise sends CURRENCY_SPENT in batches of four currencies. Reward paths
 * build a RewardCollector, directly or through ExtractRewards, and pass it to
 * RewardsAndCurrenciesReceived. Crafting and training handlers may record a spend and then a
 * build-phase interaction through TrackBuildPhaseInteraction.
 */
namespace Game
{
    using Ixtarex.Engine;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal partial class GameTrackingManagerComponent : Component
    {
        /// <summary>
        /// Records an invite sent from the app as a FRIEND_INTERACTION with friend_id fixed to "0";
        /// the only input read is the sns_type field of the message.
        /// </summary>
        void OnTrackSocialMessage(JsonValue value)
        {           
            // SMS is the default; only the exact value "email_phonebook" switches the reported
            // network to E_MAIL, so any other value is reported as SMS.
            var sns_type = "SMS";
            if (value["sns_type"].AsString() == "email_phonebook")
            {
                sns_type = "E_MAIL";
            }
            BITrackingManager.TrackEvent(
                "FRIEND_INTERACTION",
                new
                {
                    friend_action = BITrackingManager.GetTrackingId("TRACKING_FRIEND_ACTION", "INVITE_TO_DOWNLOAD_THE_APPLICATION"),
                    friend_id = "0",
                    social_network = BITrackingManager.GetTrackingId("TRACKING_SOCIAL_NETWORK", sns_type)
                });
        }
        
        public void TrackAcceptInvitations()
        {
            
        }

        /// <summary>
        /// Records that an invited player accepted. The social network is always reported as SMS
        /// and the friend id as "0", whatever the sponsored player's name.
        /// </summary>
        void sponsor_OnNewSponsoredPlayer(object sender, string sponsoredPlayerName)
        {
            BITrackingManager.TrackEvent(
                "FRIEND_INTERACTION",
                new
                {
                    friend_action = BITrackingManager.GetTrackingId("TRACKING_FRIEND_ACTION", "ACCEPTED_INVITE_TO_DOWNLOAD"),
                    friend_id = "0",
                    social_network = BITrackingManager.GetTrackingId("TRACKING_SOCIAL_NETWORK", "SMS")
                });
        }
        
        void sponsor_OnSponsorRewardClaimed(object sender, Reward reward)
        {

            // Offline claims are dropped here, before any reward extraction runs.
            if (Scene.RoomClient.InternetAvailable == false)
            {
                return;
            }

            var rewardSource = "SPONSOR";
            // The single reward is wrapped in a list so it can go through the same ExtractRewards
            // path as multi-reward sources.
            var rewardsCollected = ExtractRewards(new List<Reward> { reward });

            // Null fills the argument that TrackBattleLootCollected sets to the battle's game
            // mode.
            RewardsAndCurrenciesReceived(rewardSource, rewardsCollected, null, RewardStatus.Reward_Received);
        }

        void TrackGamepadControllerEnable(bool isEnable, bool isExtended)
        {
            // The vendor name comes back as a native string pointer that this method owns and must
            // release.
            var vendorNamePtr = InputManager.GetVendorName();
            var vendorName = MoreMarshal.NativeStringToString(vendorNamePtr);

            // Released only after NativeStringToString has copied it into a managed string;
            // swapping the two calls would read freed memory.
            MoreMarshal.DestroyNativeString(vendorNamePtr);
            // connected duplicates connection_status as 1 or 0, and peripheral_type separates
            // extended from basic gamepads.
            BITrackingManager.TrackEvent(
                "PERIPHERAL_USAGE_AIRPLAY_HDMI_CONTROLLERS",
                new
                {
                    connection_status = BITrackingManager.GetTrackingId("TRACKING_PERIPH_CONN_ST", isEnable ? "PERIPHERAL_CONNECTED" : "PERIPHERAL_DISCONNECTED"),
                    vendor_name = vendorName,
                    connected = isEnable ? 1 : 0,
                    peripheral_type = BITrackingManager.GetTrackingId("TRACKING_PERIPH_TYPE", isExtended ? "EXTENDED_GAMEPAD" : "GAMEPAD")
                });
        }

        public void GamepadController_OnGamepadControllerEnable(object sender, GamePadControllerComponent.GamepadControllerEnableArgs args)
        {
            bool isEnable       = args.Enabled;
            bool isExtended     = args.Extended;

            // Event handler entry point; it only unpacks the args and delegates, so the event can
            // also be raised without a gamepad component.
            TrackGamepadControllerEnable(isEnable, isExtended);
        }

        /// <summary>
        /// Reports a crown purchase as a BUY_BOOSTERS spend with one SOFT_CURRENCY_6 entry. Because
        /// exactly one currency is passed, CurrencySpent keeps cost.Amount as item_price. The item
        /// name is upper-cased to match the tracking-name lookup.
        /// </summary>
        public void CurrencySpentCrowns(CurrencyAmount cost, string itemName, int quantity)
        {
            var currenciesPaid = new List<Tuple<string, int>>();
            currenciesPaid.Add(new Tuple<string, int>("SOFT_CURRENCY_6", cost.Amount));
            CurrencySpent("BUY_BOOSTERS", currenciesPaid, itemName.ToString().ToUpper(), quantity, cost.Amount);
        }
              
        void PlayerProfileComponent_OnJoinedTLE(object sender, PlayerProfileComponent.TLEArgs e)
        {
            var playerProfileComponent = GetComponent<PlayerProfileComponent>();
            // Guild TLEs are tagged TLE_FOR_GUILD_MEMBERS and the others TLE. Keep level and
            // player level fall back to 0 when there is no PlayerProfileComponent.
            BITrackingManager.TrackJoinedTLE(e.TLE.Id, e.TLE.Revision, e.TLE.IsGuildTLE ? BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE_FOR_GUILD_MEMBERS") :BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE"), playerProfileComponent != null ? playerProfileComponent.KeepLevel : 0, playerProfileComponent != null ? playerProfileComponent.Level : 0, false);
        }

        void PlayerProfileComponent_OnProgressTLE(object sender, PlayerProfileComponent.TLEArgs e)
        {
            var playerProfileComponent = GetComponent<PlayerProfileComponent>();
            // Same game-mode and level mapping as the join handler, but reported through
            // TrackOncePerDayTLE.
            BITrackingManager.TrackOncePerDayTLE(e.TLE.Id, e.TLE.Revision, e.TLE.IsGuildTLE ? BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE_FOR_GUILD_MEMBERS") : BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE"), playerProfileComponent != null ? playerProfileComponent.KeepLevel : 0, playerProfileComponent != null ? playerProfileComponent.Level : 0);
        }
        
        void PlayerProfileComponent_OnReachedMilestoneTLE(object sender, PlayerProfileComponent.TLEArgs e)
        {
            var playerProfileComponent = GetComponent<PlayerProfileComponent>();
            var tle = e.TLE;
            // Adds the milestone reached to the same TLE id, revision, mode and level data.
            BITrackingManager.TrackReachedTLE(tle.Id, tle.Revision, e.Milestone, e.TLE.IsGuildTLE ? BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE_FOR_GUILD_MEMBERS") : BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE"), playerProfileComponent != null ? playerProfileComponent.KeepLevel : 0, playerProfileComponent != null ? playerProfileComponent.Level : 0);
        }

        void TrackPaidAttackCost(BattleCompletedTrackingInfos battle)
        {
            PaidAttackCost cost = battle.PaidAttackCost;
            // No cost object or no paid list means the attack was free, so nothing is tracked.
            if (cost == null || cost.Paid == null)
                return;

            // Stops when every paid amount is zero, for example a list with a single zero entry.
            if (!cost.Paid.Where(x => x.Amount != 0).Any())
                return;

            // Only positive amounts are kept. If the nonzero amounts were all negative the list
            // ends up empty, and CurrencySpent then returns without sending.
            List<Tuple<string, int>> currenciesPaid = cost.Paid.Where(x => x.Amount > 0).Select(x => new Tuple<string, int>(x.TrackingName, x.Amount)).ToList();

            Tuple<string, int> goldSpent = currenciesPaid.FirstOrDefault(x => x.Item1 == "Gem");

            int gemBackup = 0;
            // Gem is split out only when another currency remains. Example:
            // [("Food",200),("Gem",15)] gives gemBackup 15 and currency list [("Food",200)]. A
            // list holding only ("Gem",15) keeps Gem as its single currency and gemBackup stays 0.
            if (currenciesPaid.Count >= 2 && goldSpent != null)
            {
                gemBackup = goldSpent.Item2;
                currenciesPaid.RemoveAll(x => x.Item1 == "Gem");
            }

            // item_price is the first Cost amount only when exactly one paid currency remains and
            // Cost is non-empty; otherwise it is 0. The battle's TLE id and mode override the
            // current game mode.
            CurrencySpent("ATTACK", currenciesPaid, "ATTACK", 1, currenciesPaid.Count == 1 && cost.Cost != null && cost.Cost.Count > 0  ? cost.Cost.FirstOrDefault().Amount : 0, 0, 0, 0, gemBackup, battle.TleEventId, 0, battle.Mode);
        }

        void PlayerProfileComponent_OnActivityFeedRewardCollected(object sender, PlayerProfileComponent.ActivityFeedRewardCollectedArgs args)
        {            
            // Rewards collected from the activity feed are reported as SUCCESSFUL_DEFENSE.
            RewardsAndCurrenciesReceived("SUCCESSFUL_DEFENSE", ExtractRewards(args.Rewards), null, RewardStatus.Reward_Received);
        }       

        void TrackBattleLootCollected(BattleLootCollected args)
        {
            if (args == null || args.ResourcesLooted == null)
                return;

            // A fresh collector is filled by hand here instead of going through ExtractRewards,
            // because loot arrives as a positional resource array.
            RewardCollector rewardslooted = new RewardCollector();

            PushableReward loot = rewardslooted.FirstCurrencyReward();
            loot.MedalEarned = args.MedalsEarned;
            loot.XPEarned = args.XPEarned;
            // ResourcesLooted is positional: index 0 gold, 1 wood, 2 stone, 3 iron, and missing
            // positions count as 0. Example: [300,120] gives gold 300, wood 120, stone 0, iron 0.
            loot.GoldEarned = args.ResourcesLooted != null && args.ResourcesLooted.Count() > 0 ? args.ResourcesLooted[0] : 0;
            loot.WoodEarned = args.ResourcesLooted != null && args.ResourcesLooted.Count() > 1 ? args.ResourcesLooted[1] : 0;
            loot.StoneEarned = args.ResourcesLooted != null && args.ResourcesLooted.Count() > 2 ? args.ResourcesLooted[2] : 0;
            loot.IronEarned = args.ResourcesLooted != null && args.ResourcesLooted.Count() > 3 ? args.ResourcesLooted[3] : 0;
            loot.MapEarned = args.MapPieces;

            RewardsAndCurrenciesReceived("SUCCESSFUL_ATTACK", rewardslooted, args.GameMode, RewardStatus.Reward_Received);
        }
        
        void PlayerProfileComponent_OnIAPRewardsCollected(object sender, PlayerProfileComponent.IAPRewardsCollectedArgs args)
        {            
            RewardCollector rewardslooted = ExtractRewards(args.Rewards);            
            // Gems are zeroed before reporting, so the IAP rewards event carries every other
            // reward but no gems.
            rewardslooted.FirstCurrencyReward().GemsEarned = 0;           

            RewardsAndCurrenciesReceived("IAP", rewardslooted, null, RewardStatus.Reward_Received);
        }
        
        void MarketplaceComponent_OnDailyRewardCollect(object sender, MarketplaceComponent.DailyRewardArgs args)
        {            
            RewardCollector rewardslooted = ExtractRewards(args.Rewards);

            var playerProfile = GetComponent<PlayerProfileComponent>();
            // Without a PlayerProfileComponent the daily reward is not reported, even though the
            // rewards were already extracted.
            if (playerProfile == null)
                return;
           
            RewardsAndCurrenciesReceived("DAILY_REWARD", rewardslooted, null, RewardStatus.Reward_Received);
        }

        public void CurrencySpent(string spendAction, List<CurrencyAmount> currenciesPaid, string itemName, int itemNumber, int itemPrice, int itemPriceDiscount = 0, int itemIndex = 0, int itemLevel = 0, int gemBackup = 0, string tleId = null, int boosterPriceDiscount = 0, GameTrackingManagerComponent.GameMode? gameMode = null)
        {
            // Turns CurrencyAmount entries into (TrackingName, Amount) tuples and drops any amount
            // of zero or less. If every amount is zero the list is empty and the tuple overload
            // sends nothing.
            CurrencySpent(spendAction, currenciesPaid.Where(x => x.Amount > 0).Select(x => new Tuple<string, int>(x.TrackingName, x.Amount)).ToList(), itemName, itemNumber, itemPrice, itemPriceDiscount, itemIndex, itemLevel, gemBackup, tleId, boosterPriceDiscount, gameMode);
        }

        /// <summary>
        /// CurrencySpent
        /// </summary>
        /// <param name="spendAction">Reason of the spending </param>
        /// <param name="itemPriceDiscount"> Price or Cost of the item when it is offered by VIP/BP discount </param>
        /// <param name="itemLevel"> Level of the item or level of building Building level + 1 </param>
        public void CurrencySpent(string spendAction, List<Tuple<string, int>> currenciesPaid, string itemName, int itemNumber, int itemPrice, int itemPriceDiscount = 0, int itemIndex = 0, int itemLevel = 0, int gemBackup = 0, string tleId = null, int boosterPriceDiscount = 0, GameTrackingManagerComponent.GameMode? gameMode = null)
        {
            // Offline and replay spends are dropped outright; they are not queued.
            if (Scene.RoomClient.InternetAvailable == false || Scene.GetGlobalComponent<PhaseComponent>().IsInReplay == true)
            {
                return;
            }

            // Also stops when every entry has a null or empty currency name, since no currency
            // slot could be resolved.
            if (currenciesPaid.Count == 0 || currenciesPaid.All(x => string.IsNullOrEmpty(x.Item1)))
            {
                return;
            }

            // When tracking must wait, the call is stored as a closure over the same arguments. It
            // runs this method again later, so the offline, replay and empty checks are applied a
            // second time.
            if (ShouldQueueTrackingEvent() == true)
            {
                queuedTracking.Add(() => CurrencySpent(spendAction, currenciesPaid, itemName, itemNumber, itemPrice, itemPriceDiscount, itemIndex, itemLevel, gemBackup, tleId, boosterPriceDiscount, gameMode));
            }
            else
            {
                var playerProfile = GetComponent<PlayerProfileComponent>();
                var vip = GetComponent<VIPComponent>();

                // Rewrites the three orb currency names to CurrencyAmount's TrackingName for that
                // currency; every other entry is left as it is. The caller's list is changed in
                // place.
                for (int i = 0; i < currenciesPaid.Count; ++i)
                {
                    var currencyCost = new CurrencyAmount
                    {
                        Currency = currenciesPaid[i].Item1,
                        Amount = currenciesPaid[i].Item2
                    };

                    switch (currenciesPaid[i].Item1)
                    {
                        case "RockOrb":
                        case "WaterOrb":
                        case "FireOrb":
                            currenciesPaid[i] = new Tuple<string, int>(currencyCost.TrackingName, currenciesPaid[i].Item2);
                            break;
                    }
                }
                // An explicit gameMode wins; otherwise the component's CurrentGameMode decides
                // shop location, redirection and game_mode.
                GameTrackingManagerComponent.GameMode trackMode = (!gameMode.HasValue ? this.CurrentGameMode : gameMode.GetValueOrDefault());
                // The event has four currency slots, and unused slots get 0. item_level turns
                // negative values into 1, a null itemName becomes 0, item_price is 0 whenever more
                // than one currency is in this batch, and a null TLE id is sent as "0".
                BITrackingManager.TrackEvent(
                    "CURRENCY_SPENT",
                    new
                    {
                        reserved = 0,
                        currency_1 = currenciesPaid.Count > 0 ? BITrackingManager.GetTrackingId("TRACKING_CURRENCY", currenciesPaid[0].Item1) : 0,
                        amount_1 = currenciesPaid.Count > 0 ? currenciesPaid[0].Item2 : 0,
                        balance_1 = GetCurrencyBalance(currenciesPaid, 0),
                        currency_2 = currenciesPaid.Count > 1 ? BITrackingManager.GetTrackingId("TRACKING_CURRENCY", currenciesPaid[1].Item1) : 0,
                        amount_2 = currenciesPaid.Count > 1 ? currenciesPaid[1].Item2 : 0,
                        balance_2 = GetCurrencyBalance(currenciesPaid, 1),
                        currency_3 = currenciesPaid.Count > 2 ? BITrackingManager.GetTrackingId("TRACKING_CURRENCY", currenciesPaid[2].Item1) : 0,
                        amount_3 = currenciesPaid.Count > 2 ? currenciesPaid[2].Item2 : 0,
                        balance_3 = GetCurrencyBalance(currenciesPaid, 2),
                        currency_4 = currenciesPaid.Count > 3 ? BITrackingManager.GetTrackingId("TRACKING_CURRENCY", currenciesPaid[3].Item1) : 0,
                        amount_4 = currenciesPaid.Count > 3 ? currenciesPaid[3].Item2 : 0,
                        balance_4 = GetCurrencyBalance(currenciesPaid, 3),
                        gems_balance = playerProfile.Gems,
                        crowns_balance = vip != null ? vip.Crowns : 0,
                        item_index = itemIndex,
                        item_level = itemLevel < 0 ? 1 : itemLevel,
                        item_name = itemName != null ? BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", itemName) : 0,
                        item_number = itemNumber,
                        reserved_2 = 0,
                        gem_backup = gemBackup,
                        item_price = currenciesPaid.Count > 1 ? 0 : itemPrice,
                        item_price_discount = itemPriceDiscount,
                        shop_location = GetShopLocation(spendAction, trackMode),
                        shop_redirection = GetShopRedirection(spendAction, trackMode),
                        spend_action = BITrackingManager.GetTrackingId("TRACKING_SPEND_ACTION", spendAction),
                        game_mode = GetGameModeTrackingId(trackMode),
                        tle_id = tleId ?? "0",
                        booster_price_discount = boosterPriceDiscount
                    });

                // Entries past the fourth go out as further events with the same item fields.
                // Example: six currencies give one event with four slots and item_price 0, then
                // one with two slots and item_price 0. Five currencies give a second event with
                // one slot that reports itemPrice again.
                if (currenciesPaid.Count > 4)
                {
                    CurrencySpent(spendAction, currenciesPaid.GetRange(4, currenciesPaid.Count - 4), itemName, itemNumber, itemPrice, itemPriceDiscount, itemIndex, itemLevel, gemBackup, tleId, boosterPriceDiscount, gameMode);
                }
            }
        }

        void CardCrafterComponent_OnCraftingStarted(object sender, CardCraftingStartedEventArgs args)
        {
            // The item name combines the pack type with the card count as text.
            string itemName = ExtractCardPackTrackingName(args.Type, args.NumberOfCards.ToString());
            int itemPrice = 0;
            // A price is reported only when exactly one price entry exists; mixed-currency prices
            // are sent as 0.
            if (args.Price.Count == 1)
            {
                itemPrice = args.Price[0].Amount;
            }

            // Paid amounts go through the CurrencyAmount overload, so zero payments are dropped.
            // PaidGems is reported separately as gem backup.
            CurrencySpent(
                "CRAFT_CARDS",
                args.Paid,
                itemName,
                1,
                itemPrice,
                itemLevel: args.CardLevel,
                gemBackup: args.PaidGems);

            var runeComponent = GetComponent<RuneComponent>();
            var boostRune = runeComponent.GetRune(RuneComponent.Type.ReduceCardCrafting);
            // A boosted ReduceCardCrafting rune marks the timer PROMO_ACCELERATED.
            var timerType = boostRune.IsBoost ? TimerType.PROMO_ACCELERATED : TimerType.NORMAL;

            // Vanguard crafting is recorded as COMPLETED and every other craft as INSTANT. Index
            // and level are both 0 because a card pack has neither.
            var actionStatus = args.IsVanguardCrafting ? ActionStatus.COMPLETED : ActionStatus.INSTANT;
            TrackBuildPhaseInteraction(BuildAction.CRAFT_CARDS, actionStatus, timerType, itemName, "CARD", 0, 0, "UNUSED");
        }

        void TrainingGroundComponent_TrainingStarted(object sender, TrainingGroundComponent.TrainingStartedEventArgs args)
        {
            // The spend is tracked only when some cost is nonzero. The build-phase block below
            // runs either way, unless troop info is missing.
            if (args.Cost != null && args.Cost.Where(x => x.Amount != 0).Any())
            {
                var troopsType = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<TroopsTypeComponent>();

                var troopInfos = troopsType.GetTroopInfos(args.UnitName);
                // Returning here also skips the build-phase tracking below.
                if (troopInfos == null)
                    return;

                // Heroes are named by the skin equal to the training ground's current soldier
                // skin; other units use the troop's own tracking name.
                var itemName = !args.IsHero ? troopInfos.TrackingName : troopInfos.Skins.FirstOrDefault(x => x.SkinID == args.TrainingGround.CurrentSoldierSkin).ItemNameTrackingId;

                var currenciesPaid = new List<Tuple<string, int>>();
                int itemPrice = 0;
                // Cost entries with an empty tracking name are skipped. Each kept entry reports
                // the matching paid amount, or 0 if nothing was paid in that currency. itemPrice
                // ends as the last kept cost amount.
                foreach (var currencyCost in args.Cost)
                {
                    if (currencyCost.TrackingName == string.Empty)
                    {
                        continue;
                    }

                    CurrencyAmount paid = args.Paid.FirstOrDefault(x => x.Currency == currencyCost.Currency);
                    currenciesPaid.Add(new Tuple<string, int>(currencyCost.TrackingName, paid != null ? paid.Amount : 0));
                    itemPrice = currencyCost.Amount;
                }

                var spendAction = "";

                // Precedence for the spend action: a switch first, then reinforce-all, then a
                // first training when no troops exist, then adding troops.
                if (args.SwitchTroops)
                {
                    spendAction = args.IsHero ? "SWITCH_HERO" : "SWITCH_TROOPS";
                }
                else if (args.ReinforceAll)
                {
                    spendAction = "REINFORCE_ALL_TROOPS";
                }
                else if (args.CurrentNumberOfTroops == 0)
                {
                    spendAction = args.IsHero ? "SUMMON_HERO" : "TRAIN_TROOPS";
                }
                else
                {
                    spendAction = "ADD_TROOPS";
                }

                // The price is sent only for a single currency. The index is the training ground's
                // NodeIndex plus 1, or 0 without a ground, and GemsPaid goes in as gem backup.
                CurrencySpent(
                    spendAction,
                    currenciesPaid,
                    itemName,
                    args.NumberOfTroopsToTrain,
                    currenciesPaid.Count == 1 ? itemPrice : 0,
                    0,
                    args.TrainingGround != null ? args.TrainingGround.NodeIndex + 1 : 0,
                    troopInfos.Level,
                    args.GemsPaid);
            }

            {
                // Troop info is looked up again because this block runs even when the spend block
                // was skipped.
                var troopsType = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<TroopsTypeComponent>();

                var troopInfos = troopsType.GetTroopInfos(args.UnitName);
                if (troopInfos == null)
                    return;

                BuildAction   buildAction   = args.TrainingGround.LastBuildAction;
                ActionStatus  actionStatus  = ActionStatus.STARTED;
                var itemName = !args.IsHero ? troopInfos.TrackingName : troopInfos.Skins.FirstOrDefault(x => x.SkinID == args.TrainingGround.CurrentSoldierSkin).ItemNameTrackingId;

                var runeComponent = GetComponent<RuneComponent>();
                // Heroes check the ReduceHeroSummon rune and other units the
                // ReduceTroopRecruitment rune.
                var boostRune = runeComponent.GetRune(args.IsHero ? RuneComponent.Type.ReduceHeroSummon : RuneComponent.Type.ReduceTroopRecruitment);
                var timerType = boostRune.IsBoost ? TimerType.PROMO_ACCELERATED : TimerType.NORMAL;

                // An automatic spirit summon keeps its own build action. Every other start is
                // reclassified from the event flags, and pets get SUMMON_SPIRIT_ATTACK instead of the troop
                // action.
                if (buildAction != BuildAction.AUTOMATIC_SUMMON_SPIRIT)
                {
                    // Here reinforce-all is tested before switching, the reverse of the
                    // spend-action order above.
                    if (args.ReinforceAll)
                    {
                        buildAction = BuildAction.REINFORCE_ALL_TROOPS;
                    }
                    else if (args.SwitchTroops)
                    {
                        buildAction = args.IsHero ? BuildAction.SWITCH_HERO : troopsType.IsPet(troopInfos.Id) ? BuildAction.SUMMON_SPIRIT_ATTACK : BuildAction.SWITCH_TROOPS;
                    }
                    else if (args.CurrentNumberOfTroops == 0)
                    {
                        buildAction = args.IsHero ? BuildAction.SUMMON_HERO : troopsType.IsPet(troopInfos.Id) ? BuildAction.SUMMON_SPIRIT_ATTACK : BuildAction.TRAIN_TROOPS;
                    }
                    else
                    {
                        buildAction = BuildAction.ADD_TROOPS;
                    }
                }

                // Track instant trains on Vanguard
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
                {
                    actionStatus = ActionStatus.INSTANT;
                }

                // Reports the started action with the troop's tracking category, the 1-based node
                // index and the troop level.
                TrackBuildPhaseInteraction(buildAction, actionStatus, timerType, itemName, troopInfos.TrackingCategory, args.TrainingGround != null ? args.TrainingGround.NodeIndex + 1 : 0, troopInfos.Level, "UNUSED");
            }            
        }

        void TrainingGroundComponent_TrainingCompleted(object sender, TrainingGroundComponent.TrainingCompletedEventArgs args)
        {
            // Ignore for Vanguard
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
                return;

            // Only a skip paid with gems at a cost above zero counts as a spend; free skips and
            // other methods reach only the build-phase block.
            if (args.TimerSkipping.Skipped && args.TimerSkipping.Method == TimerSkippingMethod.Gems && args.TimerSkipping.Cost > 0)
            {
                var troopsType = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<TroopsTypeComponent>();

                var troopInfos = troopsType.GetTroopInfos(args.UnitName);
                var itemName = !args.IsHero ? troopInfos.TrackingName : troopInfos.Skins.FirstOrDefault(x => x.SkinID == args.TrainingGround.CurrentSoldierSkin).ItemNameTrackingId;

                var gemConverterComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<GemConverterComponent>();

                // The first value is the gem price of the remaining time without boosters; the
                // second is the same price after training cost-reduction boosters for this unit
                // kind or all battle units.
                int gemThatShouldBeConsumed = gemConverterComponent.ConvertTimeToGem(args.TimerSkipping.TimeRemaining, ConvertionType.Training);
                int gemConvoLeft            = gemConverterComponent.ConvertTimeToGemWithCostReductionBooster(args.TimerSkipping.TimeRemaining, BoosterType.Training, new string[] { args.IsHero ? "Hero" : "Troops", "AllBattleUnits" }, ConvertionType.Training);

                // The discount is the share the boosters removed, cut to an integer percent.
                // Example: 40 gems full price and 30 after boosters give (10/40)*100 = 25.
                var discountPercentage = (int)(((gemThatShouldBeConsumed - gemConvoLeft) / (float)gemThatShouldBeConsumed) * 100);

                string spendActionTString = (args.SkipAll ? "SKIP_ALL_TROOPS_TIMER" : "SKIP_TIMER");

                // The skip is reported as HARD_CURRENCY at its actual cost, with the unboosted gem
                // price as item price. TimeSpan.Seconds is the seconds component (0–59), so 2 min
                // 5 s gives 5. The same percent fills both discount fields.
                CurrencySpent(
                    spendActionTString,
                    new List<Tuple<string, int>> 
                    {
                        new Tuple<string, int>("HARD_CURRENCY", args.TimerSkipping.Cost)
                    },
                    itemName,
                    itemNumber: (int)args.TimerSkipping.TimeRemaining.Seconds,
                    itemPrice: gemThatShouldBeConsumed,
                    itemPriceDiscount: discountPercentage,
                    itemIndex: args.TrainingGround != null ? args.TrainingGround.NodeIndex + 1 : 0,
                    itemLevel: troopInfos.Level,
                    boosterPriceDiscount: discountPercentage);
            }

            {
                var troopsType = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<TroopsTypeComponent>();

                var troopInfos = troopsType.GetTroopInfos(args.UnitName);

                var itemName = !args.IsHero ? troopInfos.TrackingName : troopInfos.Skins.FirstOrDefault(x => x.SkinID == args.TrainingGround.CurrentSoldierSkin).ItemNameTrackingId;

                // A skip-all completion is reported as REINFORCE_ALL_TROOPS; otherwise the
                // ground's last build action is kept without the reclassification done at start.
                BuildAction   buildAction   = args.SkipAll ? BuildAction.REINFORCE_ALL_TROOPS : args.TrainingGround.LastBuildAction;
                               

                // A completion is always COMPLETED, whether the timer ran out or was skipped.
                ActionStatus actionStatus = ActionStatus.COMPLETED;

                var runeComponent = GetComponent<RuneComponent>();
                var boostRune = runeComponent.GetRune(args.IsHero ? RuneComponent.Type.ReduceHeroSummon : RuneComponent.Type.ReduceTroopRecruitment);
                // A boost rune takes priority, then a skip that cost nothing counts as FREE_SKIP, then
                // any other skip counts as SPEED_UP_USING_GEMS.
                var timerType = boostRune.IsBoost ? TimerType.PROMO_ACCELERATED : 
                    (args.TimerSkipping.Skipped && args.TimerSkipping.Cost == 0) ? TimerType.FREE_SKIP : args.TimerSkipping.Skipped ? TimerType.SPEED_UP_USING_GEMS : TimerType.NORMAL;

                // Uses the same category, node index and level as the start event, so a start and
                // its completion can be paired.
                TrackBuildPhaseInteraction(buildAction, actionStatus, timerType, itemName, troopInfos.TrackingCategory, args.TrainingGround != null ? args.TrainingGround.NodeIndex + 1 : 0, troopInfos.Level, "UNUSED");
            }
        }

        /// <summary>
        /// A skin change is always recorded as an instant SWITCH_HERO in category HERO, with index
        /// 0 and a normal timer.
        /// </summary>
        void TrainingGroundComponent_SkinSwitched(object sender, TrainingGroundComponent.TrainingStartedEventArgs args)
        {
            var troopsType = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<TroopsTypeComponent>();

            var troopInfos = troopsType.GetTroopInfos(args.UnitName);
            // For heroes the skin is found by its position in Skins matching NewSkinIndex; other
            // units use the troop tracking name.
            var itemName = !args.IsHero ? troopInfos.TrackingName : troopInfos.Skins.FirstOrDefault(x => troopInfos.Skins.IndexOf(x) == args.NewSkinIndex).ItemNameTrackingId;

            TrackBuildPhaseInteraction(BuildAction.SWITCH_HERO, ActionStatus.INSTANT, TimerType.NORMAL, itemName, "HERO", 0, troopInfos.Level, "UNUSED");
        }
    }
}
