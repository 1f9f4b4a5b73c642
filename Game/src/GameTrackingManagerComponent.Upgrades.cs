/*
 * Turns gameplay events about upgrades, timer skips, card crafting, archer hiring, spirit
 * summoning, card purchases, deck changes, fusion and refunds into analytics calls. Each handler
 * first finds the affected item's tracking name and category through the building, hero altar,
 * blacksmith or card manager components. It then reports spending through CurrencySpent and
 * build-phase progress through TrackBuildPhaseInteraction. The handlers also read or write
 * partial-class state: lastUpgradeListBuildingTapped is read and cleared by the paid-upgrade
 * handler, dictUpgradeInfos keeps the instant flag per upgrade, the crafting handler records its
 * last skip, and the joker handler sets globalTracking shop fields before logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    partial class GameTrackingManagerComponent : Component
    {
        /// <summary>
        /// Logs the spend for a paid upgrade and, for most assets, the start of its build phase.
        /// The cost entries, the comparable cost and the boost percentage are worked out once and
        /// shared by the building, hero and blacksmith branches; each branch only picks the item
        /// names and the action.
        /// </summary>
        void AssetUpgradeComponent_AssetUpgradePaid(object sender, AssetUpgradeComponent.AssetUpgradePaidEventArgs args)
        {
            // Pairs of (currency tracking name, amount actually paid); this list is what
            // CurrencySpent receives as the cost breakdown.
            var upgradeCosts = new List<Tuple<string, int>>();
            var runeComponent = GetComponent<RuneComponent>();
            // The building-upgrade rune is used for every asset kind in this handler. Without a
            // RuneComponent a default Rune is used, so IsBoost depends only on its default state.
            var buildTimeReductionRune = runeComponent != null ? runeComponent.GetRune(RuneComponent.Type.ReduceBuildingUpgrade) : new RuneComponent.Rune();
            // Left empty for non-instant payments until a branch below sets it; instant payments
            // keep INSTANT_BUILD because every branch only overrides it when not instant.
            string action = "";
            int cost = 0;
            int boost = 0;

            // An instant upgrade is paid fully in gems, so the breakdown is a single HARD_CURRENCY
            // entry.
            if (args.Instant)
            {
                upgradeCosts.Add(new Tuple<string, int>("HARD_CURRENCY", args.GemsPaid));
                action = "INSTANT_BUILD";

                // get gem params
                var gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
                // cost is the gem price of the next level's cost and time with no booster,
                // cheaperCost the price after the asset's booster category is applied; their gap
                // becomes the boost.
                cost = gemConverter.ConvertCostAndTimeToGem(args.Upgrade.NextCost, args.Upgrade.NextUpgradeTime, ConvertionType.Upgrades);
                var cheaperCost = gemConverter.ConvertInstantBuildCostToGem(args.Upgrade.NextCost, args.Upgrade.NextUpgradeTime, args.Upgrade.BoosterCategory);

                // Percent discount, truncated toward zero by the int cast: cost 200 and
                // cheaperCost 150 give (50 / 200) * 100 = 25; cost 199 and cheaperCost 150 give
                // 24.6, reported as 24.
                boost = (int)(((float)(cost - cheaperCost) / cost) * 100);

            }
            else
            {
                // -1 marks "no reference cost found yet" so the first matching currency can claim
                // it.
                cost = -1;
                // Each paid currency is matched to the first listed cost of the same currency;
                // currencies whose listed cost is zero are left out of the breakdown.
                foreach (CurrencyAmount paidCurrency in args.Paid)
                {
                    var mostLikelyCost = args.Cost.FirstOrDefault(x => x.Currency == paidCurrency.Currency);
                    if (mostLikelyCost != null && mostLikelyCost.Amount > 0)
                    {
                        // The breakdown records the paid amount, while cost records the listed
                        // amount of the first matching currency only. Example: Cost [Gold 500,
                        // Wood 0] and Paid [Wood 0, Gold 500] skip Wood, add (Gold tracking name,
                        // 500) and set cost to 500.
                        upgradeCosts.Add(new Tuple<string, int>(mostLikelyCost.TrackingName, paidCurrency.Amount));
                        if (cost == -1)
                            cost = mostLikelyCost.Amount;
                    }
                }

                // With no matching currency the reported cost falls back to 0.
                if (cost == -1)
                    cost = 0;
            }

            if (args.Upgrade is BuildingUpgradeComponent)
            {
                BuildingComponent buildingComponent = args.Upgrade.GetComponent<BuildingComponent>();

                // Instant upgrades keep INSTANT_BUILD; otherwise level 0 means the building is
                // being placed rather than upgraded.
                if (!args.Instant)
                {
                    if (args.Upgrade.Level == 0)
                    {
                        action = "PLACE_NEW_BUILDING";
                    }
                    else
                    {
                        action = "UPGRADE_BUILDING";
                    }
                }

                // For instant buildings the level argument is Level + 1, for paid ones it is
                // Level. GemsPaid is passed separately only for non-instant payments, because
                // instant gems are already in upgradeCosts. boost is passed twice, in two argument
                // positions.
                CurrencySpent(action, upgradeCosts, buildingComponent.ItemNameTrackingId, 1, cost, boost, buildingComponent.BuildingIndex, args.Upgrade.Level + (args.Instant ? 1 : 0), args.Instant ? 0 : args.GemsPaid, null, boost);

                // Unlike the currency action, this uses level 0 to choose placement even when the
                // upgrade is instant.
                BuildAction actionToTrack = args.Upgrade.Level == 0 ? BuildAction.PLACE_NEW_BUILDING : BuildAction.UPGRADE_BUILDING;
                // An upgrade with no build time is reported as INSTANT even when paid in
                // resources.
                ActionStatus statusToTrack = (args.Instant || args.Upgrade.NextUpgradeTime <= ConstantTime.Zero) ? ActionStatus.INSTANT : ActionStatus.STARTED;
                // For non-instant payments boost stays 0, so only the rune can make the timer
                // PROMO_ACCELERATED; otherwise instant means a gem speed-up and anything else is
                // NORMAL.
                TimerType timerTypeToTrack = (boost > 0 || buildTimeReductionRune.IsBoost) ? TimerType.PROMO_ACCELERATED : (args.Instant ? TimerType.SPEED_UP_USING_GEMS : TimerType.NORMAL);

                // use lastUpgradeListBuildingTapped to know if we used the UpgradeList to do the next upgrade. using 'mission' category.
                int missionNumber = 0;
                if (lastUpgradeListBuildingTapped != null)
                {
                    // The tapped entry counts only if it names this same building; Item2 is stored
                    // zero-based and reported one-based, so index 2 becomes mission 3.
                    if (lastUpgradeListBuildingTapped.Item1 == buildingComponent.ItemNameTrackingId)
                    {
                        missionNumber = lastUpgradeListBuildingTapped.Item2 + 1;
                    }
                }

                // Cleared on every building payment, so a tap from the upgrade list is credited to
                // at most one following upgrade.
                lastUpgradeListBuildingTapped = null;

                //track the upgrade
                dictUpgradeInfos[args.Upgrade] = new UpgradeTrackingInfos { Instant = args.Instant };
                // The level reported here is always Level + 1, the level being built.
                TrackBuildPhaseInteraction(actionToTrack, statusToTrack, timerTypeToTrack, buildingComponent.ItemNameTrackingId, buildingComponent.ItemCategoryTrackingId, buildingComponent.BuildingIndex, args.Upgrade.Level + 1, "UNUSED", missionNumber);
            }
            else if (args.Upgrade is HeroUpgradeComponent)
            {
                // Uses the first active hero altar in the scene and the first HeroInfo among its
                // assets; with no altar nothing is logged for the hero.
                HeroAltarComponent heroAltar = base.Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
                if (heroAltar != null)
                {
                    var heroInfo = heroAltar.Assets.FirstOrDefault(x => x is HeroAltarComponent.HeroInfo) as HeroAltarComponent.HeroInfo;

                    if (!args.Instant)
                    {
                        action = "UPGRADE_HERO";
                    }

                    // Here the level argument is Level without the instant adjustment used for
                    // buildings, and the slot index is 0.
                    CurrencySpent(action, upgradeCosts, heroInfo.Hero.TrackingName, 1, cost, boost, 0, args.Upgrade.Level, args.Instant ? 0 : args.GemsPaid, null, 0);

                    var timerTypeToTrack = boost > 0 || buildTimeReductionRune.IsBoost ? TimerType.PROMO_ACCELERATED : (args.Instant ? TimerType.SPEED_UP_USING_GEMS : TimerType.NORMAL);
                    // Heroes always get a build-phase event, with INSTANT or STARTED status
                    // depending only on args.Instant.
                    TrackBuildPhaseInteraction(BuildAction.UPGRADE_HERO, args.Instant ? ActionStatus.INSTANT : ActionStatus.STARTED, timerTypeToTrack, heroInfo.Hero.TrackingName, heroInfo.Hero.TrackingCategory,
                        0, args.Upgrade.Level + 1, "UNUSED", 0);
                }
            }
            else if (args.Upgrade is TroopsUpgradeComponent)
            {
                BlacksmithComponent blacksmith = base.Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
                if (blacksmith != null)
                {
                    var troopsTypeComponent = base.Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
                    // Finds the blacksmith asset whose upgrade component is this exact upgrade
                    // instance (reference comparison).
                    var troopInfo = blacksmith.Assets.FirstOrDefault(x => x.Asset.GetComponent<AssetUpgradeComponent>() == args.Upgrade);
                    string type = "", name = "";

                    // Pet info passes this check too, since it is then tested as a kind of
                    // TroopInfo; pets are told apart by the isSpirit flag.
                    if (troopInfo is BlacksmithComponent.TroopInfo)
                    {
                        BlacksmithComponent.TroopInfo blacksmithTroopInfo = troopInfo as BlacksmithComponent.TroopInfo;
                        bool isSpirit = blacksmithTroopInfo is BlacksmithComponent.PetInfo;
                        bool isHero = troopsTypeComponent.IsHero(blacksmithTroopInfo.Troop.Id);
                        type = blacksmithTroopInfo.Troop.TrackingCategory;
                        name = blacksmithTroopInfo.Troop.TrackingName;

                        if (!args.Instant)
                        {
                            // Spirit takes precedence over hero, and hero over plain troops, both
                            // for the currency action and for the build action below.
                            if (isSpirit)
                                action = "UPGRADE_SPIRIT";
                            else if(isHero)
                                action = "UPGRADE_HERO";
                            else
                                action = "UPGRADE_TROOPS";
                        }

                        // In the blacksmith branches the build-phase event is sent only when the
                        // upgrade has a timer; zero-time upgrades log the spend alone.
                        if (args.Upgrade.NextUpgradeTime > ConstantTime.Zero)
                        {
                            BuildAction actionToTrack = BuildAction.UPGRADE_TROOPS;
                            if (isSpirit)
                                actionToTrack = BuildAction.UPGRADE_SPIRIT;
                            else if(isHero)
                                actionToTrack = BuildAction.UPGRADE_HERO;

                            TrackBuildPhaseInteraction(actionToTrack, args.Instant ? ActionStatus.INSTANT : ActionStatus.STARTED,
                                (boost > 0  || buildTimeReductionRune.IsBoost) ? TimerType.PROMO_ACCELERATED : (args.Instant ? TimerType.SPEED_UP_USING_GEMS : TimerType.NORMAL), name, type, 0, args.Upgrade.Level + 1, "UNUSED", 0);
                        }
                    }
                    else if (troopInfo is BlacksmithComponent.TrapInfo)
                    {
                        BlacksmithComponent.TrapInfo blacksTrapInfo = troopInfo as BlacksmithComponent.TrapInfo;
                        // Traps are tracked with their building's names and the UPGRADE_BUILDING
                        // action.
                        var buildingComponent = blacksTrapInfo.Trap.GetComponent<BuildingComponent>();
                        type = buildingComponent.ItemCategoryTrackingId;
                        name = buildingComponent.ItemNameTrackingId;

                        if (!args.Instant)
                        {
                            action = "UPGRADE_BUILDING";
                        }

                        if (args.Upgrade.NextUpgradeTime > ConstantTime.Zero)
                        {
                            TrackBuildPhaseInteraction(BuildAction.UPGRADE_BUILDING, args.Instant ? ActionStatus.INSTANT : ActionStatus.STARTED,
                                (boost > 0  || buildTimeReductionRune.IsBoost) ? TimerType.PROMO_ACCELERATED : (args.Instant ? TimerType.SPEED_UP_USING_GEMS : TimerType.NORMAL), name, type, 0, args.Upgrade.Level + 1, "UNUSED", 0);
                        }
                    }
                    else if (troopInfo is VanguardBlacksmithComponent.BuildingInfo)
                    {
                        VanguardBlacksmithComponent.BuildingInfo bldInfo = troopInfo as VanguardBlacksmithComponent.BuildingInfo;
                        // Vanguard buildings are reported the same way as traps, through their
                        // BuildingComponent names.
                        var buildingComponent = bldInfo.Building.GetComponent<BuildingComponent>();
                        type = buildingComponent.ItemCategoryTrackingId;
                        name = buildingComponent.ItemNameTrackingId;

                        if (!args.Instant)
                        {
                            action = "UPGRADE_BUILDING";
                        }

                        if (args.Upgrade.NextUpgradeTime > ConstantTime.Zero)
                        {

                            TrackBuildPhaseInteraction(BuildAction.UPGRADE_BUILDING, args.Instant ? ActionStatus.INSTANT : ActionStatus.STARTED,
                                (boost > 0  || buildTimeReductionRune.IsBoost) ? TimerType.PROMO_ACCELERATED : (args.Instant ? TimerType.SPEED_UP_USING_GEMS : TimerType.NORMAL), name, type, 0, args.Upgrade.Level + 1, "UNUSED", 0);
                        }
                    }
                    else if (troopInfo is VanguardBlacksmithComponent.CardInfo)
                    {
                        VanguardBlacksmithComponent.CardInfo cardInfo = troopInfo as VanguardBlacksmithComponent.CardInfo;
                        CardManagerComponent cardMgr = base.Scene.GetGameplay().GetComponent<CardManagerComponent>();
                        // Card tracking names come from the card manager, looked up by the card's
                        // name.
                        CardManagerComponent.CardInfos infos = cardMgr.GetCardInfos(cardInfo.GetName());
                        type = infos.CardSpellInfos.ItemCategoryTrackingId;
                        name = infos.CardSpellInfos.ItemNameTrackingId;

                        if (!args.Instant)
                        {
                            action = "UPGRADE_CARD";
                        }

                        if (args.Upgrade.NextUpgradeTime > ConstantTime.Zero)
                        {
                            TrackBuildPhaseInteraction(BuildAction.UPGRADE_CARD, args.Instant ? ActionStatus.INSTANT : ActionStatus.STARTED,
                                (boost > 0  || buildTimeReductionRune.IsBoost) ? TimerType.PROMO_ACCELERATED : (args.Instant ? TimerType.SPEED_UP_USING_GEMS : TimerType.NORMAL), name, type, 0, args.Upgrade.Level + 1, "UNUSED", 0);
                        }
                    }

                    // Runs after all blacksmith branches, including when no asset matched; then
                    // name is empty and, unless the upgrade is instant, so is the action.
                    CurrencySpent(action, upgradeCosts, name, 1, cost, boost, 0, args.Upgrade.Level, args.Instant ? 0 : args.GemsPaid, null, 0);
                }
            }
        }

        /// <summary>
        /// Logs a gem-paid timer skip, then records the completion of hero and blacksmith upgrades
        /// in the build phase. An early return from any lookup also skips the completion event.
        /// </summary>
        void UpgradeComponent_UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            // Only gem skips that cost something are logged as spending; free gem skips fall
            // through to the completion tracking.
            if (args.TimerSkipping.Skipped && args.TimerSkipping.Method == TimerSkippingMethod.Gems && args.TimerSkipping.Cost > 0)
            {
                // The skip is paid only in gems, so the breakdown is a single HARD_CURRENCY entry.
                var timeSkippedCost = new List<Tuple<string, int>>() { new Tuple<string, int>("HARD_CURRENCY", args.TimerSkipping.Cost) };

                string itemCategory = "";
                string itemName = "";
                int missionNumber = 0;
                if (args.Source is BuildingUpgradeComponent)
                {
                    BuildingComponent building = ((args.Source as BuildingUpgradeComponent).GetComponent<BuildingComponent>());
                    itemCategory = building.ItemCategoryTrackingId;
                    itemName = building.ItemNameTrackingId;
                    // For buildings the building index is passed in the mission-number slot; other
                    // sources leave it 0.
                    missionNumber = building.BuildingIndex;
                }
                else if (args.Source is HeroUpgradeComponent)
                {
                    HeroAltarComponent heroAltar = base.Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
                    if (heroAltar == null)
                        return;

                    var heroInfo = heroAltar.Assets.FirstOrDefault(x => x is HeroAltarComponent.HeroInfo) as HeroAltarComponent.HeroInfo;

                    itemCategory = heroInfo.Hero.TrackingCategory;
                    itemName = heroInfo.Hero.TrackingName;
                }
                else if (args.Source is TroopsUpgradeComponent)
                {
                    BlacksmithComponent blacksmith = base.Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
                    if (blacksmith == null)
                        return;

                    // Same lookup as in the paid handler: the blacksmith asset whose upgrade
                    // component is this source.
                    var handledAssetInfo = blacksmith.Assets.FirstOrDefault(x => x.Asset.GetComponent<AssetUpgradeComponent>() == args.Source);
                    if (handledAssetInfo is BlacksmithComponent.TrapInfo)
                    {
                        // Traps are basically just buildings having a different UpgradeComponent
                        var trapInfo = handledAssetInfo as BlacksmithComponent.TrapInfo;
                        var buildingComponent = trapInfo.Trap.GetComponent<BuildingComponent>();
                        itemCategory = buildingComponent.ItemCategoryTrackingId;
                        itemName = buildingComponent.ItemNameTrackingId;
                    }
                    else if (handledAssetInfo is BlacksmithComponent.TroopInfo)
                    {
                        var troopInfo = handledAssetInfo as BlacksmithComponent.TroopInfo;
                        itemCategory = troopInfo.Troop.TrackingCategory;
                        itemName = troopInfo.Troop.TrackingName;
                    }
                    else
                    {
                        // Blacksmith assets other than traps and troops end the handler here, so
                        // no spend and no completion is logged for them.
                        return;
                    }
                }

                UpgradeComponent upgrade = args.Source as UpgradeComponent;
                var gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
                // Gem prices of the time that was left, with and without the upgrading booster,
                // computed as in the paid handler's boost.
                int cost = gemConverter.ConvertTimeToGem(args.TimerSkipping.TimeRemaining, ConvertionType.Upgrades);
                int cheaperCost = gemConverter.ConvertTimeToGemWithCostReductionBooster(args.TimerSkipping.TimeRemaining, BoosterType.Upgrading, upgrade.BoosterCategory, ConvertionType.Upgrades);
                int boost = (int)(((float)(cost - cheaperCost) / cost) * 100);

                // The quantity argument is the remaining time's Seconds value cast to int; the
                // level is the upgrade's current Level.
                CurrencySpent("SKIP_TIMER_UPGRADE", timeSkippedCost, itemName, (int)args.TimerSkipping.TimeRemaining.Seconds, cost, boost, missionNumber, upgrade.Level, 0, null, boost);
            }

            // Defaults used if no branch below overrides them; a blacksmith asset that matches no
            // branch is still tracked as UPGRADE_TROOPS with empty names.
            BuildAction actionToTrack = BuildAction.UPGRADE_TROOPS;
            ActionStatus statusToTrack = ActionStatus.COMPLETED;
            string name = "", type = "";
            int level = 0;

            // Completions from the InstantGems skip method are not tracked here.
            bool track = args.TimerSkipping.Method != TimerSkippingMethod.InstantGems;
            var runeComponent = GetComponent<RuneComponent>();
            // Stays a default Rune for sources without a rune lookup below (traps, cards, and any
            // case without a RuneComponent).
            RuneComponent.Rune boostRune = new RuneComponent.Rune();

            if (args.Source is HeroUpgradeComponent)
            {
                HeroAltarComponent heroAltar = base.Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
                if (heroAltar == null)
                    return;

                var heroInfo = heroAltar.Assets.FirstOrDefault(x => x is HeroAltarComponent.HeroInfo) as HeroAltarComponent.HeroInfo;

                type = heroInfo.Hero.TrackingCategory;
                name = heroInfo.Hero.TrackingName;
                actionToTrack = BuildAction.UPGRADE_HERO;
                // The level reported is the component's Level at completion, with no + 1.
                level = (args.Source as HeroUpgradeComponent).Level;
                // Without a RuneComponent the default Rune is kept, as in the paid
                // handler.
                if (runeComponent != null)
                    boostRune = runeComponent.GetRune(RuneComponent.Type.ReduceHeroUpgrade);
            }
            else if (args.Source is TroopsUpgradeComponent)
            {
                BlacksmithComponent blacksmith = base.Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
                if (blacksmith == null)
                    return;

                // During a Vanguard build mission blacksmith completions are reported as INSTANT
                // rather than COMPLETED.
                if (base.Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
                {
                    statusToTrack = ActionStatus.INSTANT;
                }

                level = (args.Source as TroopsUpgradeComponent).Level;

                var handledAssetInfo = blacksmith.Assets.FirstOrDefault(x => x.Asset.GetComponent<AssetUpgradeComponent>() == args.Source);
                // Traps are tested before troop types; PetInfo must be tested before TroopInfo,
                // because a pet also passes the TroopInfo check.
                if (handledAssetInfo is BlacksmithComponent.TrapInfo)
                {
                    // Traps are basically just buildings having a different UpgradeComponent
                    var trapInfo = handledAssetInfo as BlacksmithComponent.TrapInfo;
                    var buildingComponent = trapInfo.Trap.GetComponent<BuildingComponent>();
                    type = buildingComponent.ItemCategoryTrackingId;
                    name = buildingComponent.ItemNameTrackingId;

                    actionToTrack = BuildAction.UPGRADE_BUILDING;
                }
                else if (handledAssetInfo is BlacksmithComponent.PetInfo)
                {
                    var troopInfo = handledAssetInfo as BlacksmithComponent.PetInfo;
                    type = troopInfo.Troop.TrackingCategory;
                    name = troopInfo.Troop.TrackingName;
                    actionToTrack = BuildAction.UPGRADE_SPIRIT;
                    if (runeComponent != null)
                        boostRune = runeComponent.GetRune(RuneComponent.Type.ReduceSpiritUpgrade);
                }
                else if (handledAssetInfo is BlacksmithComponent.TroopInfo)
                {
                    var troopInfo = handledAssetInfo as BlacksmithComponent.TroopInfo;
                    type = troopInfo.Troop.TrackingCategory;
                    name = troopInfo.Troop.TrackingName;
                    actionToTrack = BuildAction.UPGRADE_TROOPS;
                    if (runeComponent != null)
                        boostRune = runeComponent.GetRune(RuneComponent.Type.ReduceTroopUpgrade);
                }
                else if (handledAssetInfo is VanguardBlacksmithComponent.BuildingInfo)
                {
                    VanguardBlacksmithComponent.BuildingInfo bldInfo = handledAssetInfo as VanguardBlacksmithComponent.BuildingInfo;
                    var buildingComponent = bldInfo.Building.GetComponent<BuildingComponent>();
                    type = buildingComponent.ItemCategoryTrackingId;
                    name = buildingComponent.ItemNameTrackingId;
                    actionToTrack = BuildAction.UPGRADE_BUILDING;
                    if (runeComponent != null)
                        boostRune = runeComponent.GetRune(RuneComponent.Type.ReduceBuildingUpgrade);
                }
                else if (handledAssetInfo is VanguardBlacksmithComponent.CardInfo)
                {
                    VanguardBlacksmithComponent.CardInfo cardInfo = handledAssetInfo as VanguardBlacksmithComponent.CardInfo;
                    // Unlike the paid handler, card names are read directly from the info's
                    // CardInfos, without a card manager lookup.
                    type = cardInfo.CardInfos.CardSpellInfos.ItemCategoryTrackingId;
                    name = cardInfo.CardInfos.CardSpellInfos.ItemNameTrackingId;
                    actionToTrack = BuildAction.UPGRADE_CARD;
                }
            }
            else
            {
                // Building sources still had their gem skip logged above, but their completion is
                // not sent here.
                track = false; // not tracking buildings
            }

            // Precedence: an active boost rune comes first, then a gift skip (both count as
            // PROMO_ACCELERATED), then a free gem skip (FREE_SKIP), then a paid gem skip
            // (SPEED_UP_USING_GEMS), and
            // otherwise NORMAL.
            TimerType timerTypeToTrack = boostRune.IsBoost ? TimerType.PROMO_ACCELERATED :
                (args.TimerSkipping.Method == TimerSkippingMethod.SkipGift ? TimerType.PROMO_ACCELERATED :
                ((args.TimerSkipping.Method == TimerSkippingMethod.Gems && args.TimerSkipping.Cost == 0) ? TimerType.FREE_SKIP :
                (args.TimerSkipping.Method == TimerSkippingMethod.Gems ? TimerType.SPEED_UP_USING_GEMS : TimerType.NORMAL)));
            // Build-phase event for hero and blacksmith completions; the slot index and mission
            // number are always 0 here.
            if (track)
            {
                TrackBuildPhaseInteraction(actionToTrack, statusToTrack, timerTypeToTrack, name, type, 0, level, "UNUSED", 0);
            }
        }

        /// <summary>
        /// Records the latest crafting skip for other handlers and logs gem-paid crafting skips as
        /// spending.
        /// </summary>
        void CardCrafterComponent_OnCardCrafted(object sender, CardCraftedEventArgs args)
        {
            // These fields are overwritten on every crafted card; the cost is stored as 0 whenever
            // the timer was not skipped.
            lastCardCraftingTimerSkipped = args.TimerSkipping.Skipped;
            lastCardCraftingTimerSkippedCost = args.TimerSkipping.Skipped ? args.TimerSkipping.Cost : 0;

            if (args.TimerSkipping.Skipped && args.TimerSkipping.Method == TimerSkippingMethod.Gems)
            {
                if (args.TimerSkipping.Cost > 0)
                {
                    // The item name is the card pack's tracking name, derived from the pack type
                    // and the card count as text.
                    var packRarity = ExtractCardPackTrackingName(args.Type, args.NumberOfCards.ToString());

                    var gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
                    int cost = gemConverter.ConvertTimeToGem(args.TimerSkipping.TimeRemaining, ConvertionType.Crafting);
                    // Crafting uses the CardCrafting booster with the fixed category "CardCrafter"
                    // and the crafting conversion table, unlike the upgrade handlers.
                    int cheaperCost = gemConverter.ConvertTimeToGemWithCostReductionBooster(args.TimerSkipping.TimeRemaining, BoosterType.CardCrafting,
                        new[]{"CardCrafter"}, ConvertionType.Crafting);
                    int boost = (int)(((float)(cost - cheaperCost) / cost) * 100);

                    const string action = "SKIP_TIMER";
                    var gemsUsed = new List<Tuple<string, int>>();
                    gemsUsed.Add(new Tuple<string, int>("HARD_CURRENCY", args.TimerSkipping.Cost));
                    // Quantity is the remaining time in seconds and the level is the crafted
                    // card's level.
                    CurrencySpent(action, gemsUsed, packRarity, (int)args.TimerSkipping.TimeRemaining.Seconds, cost, boost, 0, args.CardLevel, 0, null, boost);
                }
            }
        }

        void GateComponent_ArchersHired(object sender, GateComponent.ArchersHiredEventArgs args)
        {
            var action = "HIRE_ARCHERS";
            var gemsUsed = new List<Tuple<string, int>>();
            gemsUsed.Add(new Tuple<string, int>("HARD_CURRENCY", args.GemsPaid));
            // Quantity is whole hours by integer division: 7200 seconds gives 2, 5400 gives 1 and
            // anything under 3600 gives 0.
            CurrencySpent(action, gemsUsed, "HIRED_ARCHER", args.DurationSeconds / 3600, args.GemsPaid, 0, 0, 0, 0, null, 0);
        }

        void DefensePetDenComponent_OnDefensePetSummoned(object sender, DefensePetDenComponent.DefensePetSummonedArgs args)
        {
            // Summoning is logged as an instant build-phase action with no currency event, using
            // the troop infos looked up by the pet's name.
            TroopsTypeComponent trpComp = base.Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
            TroopsTypeComponent.TroopInfos trpInfos = trpComp.GetTroopInfos(args.PetName);
            TrackBuildPhaseInteraction(BuildAction.SUMMON_SPIRIT_DEFENSE, ActionStatus.INSTANT, TimerType.NORMAL, trpInfos.TrackingName,
                              trpInfos.TrackingCategory, 0, trpInfos.Level, "UNUSED", 0);
        }

        /// <summary>
        /// Logs a joker card purchase after setting the shop location and, in duels, the
        /// redirection that goes with the event.
        /// </summary>
        void PlayerProfileComponent_OnBoughtJokerCard(object sender, PlayerProfileComponent.JokerCardArgs args)
        {
            globalTracking.ShopLocation = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BATTLE");
            IDeck deck = null;
            // Duels read card levels from the VanguardComponent deck, all other modes from the
            // CardDeckComponent.
            if (CurrentGameMode == GameMode.PVPDuel)
            {
                deck = base.GetComponent<VanguardComponent>();
            }
            else
            {
                deck = base.GetComponent<CardDeckComponent>();
            }

            // Outside duels ShopRedirection is left as it was.
            if (CurrentGameMode == GameMode.PVPDuel)
            {
                globalTracking.ShopRedirection = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MAINGAMEPLAYSCENE");
            }

            // The cost argument is the single paid amount when one currency was used and 0 when
            // several were.
            CurrencySpent("BUY_JOKER_CARD", args.Paid, args.CardTrackingId, args.CardAmount, args.Paid.Count == 1 ? args.Paid[0].Amount : 0, 0, 0, deck.GetCardLevel(args.CardId), 0, null, 0);
        }

        void CardManagerComponent_OnBuyTemporaryStorage(object sender, BuyTemporaryStorageArgs args)
        {
            // Quantity is the number of storage spaces bought; the cost argument follows the same
            // single-currency rule as the joker purchase.
            CurrencySpent("BUY_EXTRA_CARD_SLOT", args.Paid, "CARD_SLOT", args.NumberOfStorageSpaceBought, args.Paid.Count == 1 ? args.Paid[0].Amount : 0, 0, 0, 0, 0, null, 0);
        }

        /// <summary>
        /// Sends one MANAGE_CARD_DECK event per tracking result, skipping cards the card manager
        /// does not know.
        /// </summary>
        void CardManagerComponent_OnCardDeckManaged(object sender, CardManagerComponent.CardDeckManagedArgs args)
        {
            CardDeckComponent cardDeckComponent = base.GetComponent<CardDeckComponent>();
            CardManagerComponent cardManager = base.Scene.GetGameplay().GetComponent<CardManagerComponent>();

            IDeck deck = null;
            var phase = Scene.GetGlobalComponent<PhaseComponent>();
            // Deck choice here depends on the mission type (Vanguard build or duel), not on the
            // game mode used by the joker handler.
            var isVanguard = phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild || phase.CurrentMissionType == PhaseComponent.MissionType.PVPDuel;
            if (isVanguard)
            {
                deck = base.GetComponent<VanguardComponent>();
            }
            else
            {
                deck = base.GetComponent<CardDeckComponent>();
            }

            foreach (var result in args.TrackingResults)
            {
                // Item2 of each result is the card key; Item1 is passed in the string slot where
                // other calls pass "UNUSED".
                var cardInfos = cardManager.GetCardInfos(result.Item2);
                if (cardInfos != null)
                {
                    TrackBuildPhaseInteraction(BuildAction.MANAGE_CARD_DECK, ActionStatus.INSTANT, TimerType.NORMAL, cardInfos.CardSpellInfos.ItemNameTrackingId,
                        cardInfos.CardSpellInfos.ItemCategoryTrackingId, 0, deck.GetCardLevel(cardInfos.CardType), result.Item1, 0);
                }
            }
        }

        /// <summary>
        /// Called with one (card key, currency amount, card level) tuple per fused card and logs
        /// each as a separate FUSION_CARD spend with quantity 1.
        /// </summary>
        public void OnCardFusionCurrencySpent(List<Tuple<string, CurrencyAmount, int>> results)
        {
            var cardMgr = Scene.GetGameplay().GetComponent<CardManagerComponent>();
            foreach (var result in results)
            {
                var action = "FUSION_CARD";
                var cost = new List<Tuple<string, int>>();
                // The breakdown and the cost argument both use the same currency amount.
                cost.Add(new Tuple<string, int>(result.Item2.TrackingName, result.Item2.Amount));
                var infos = cardMgr.GetCardInfos(result.Item1);
                CurrencySpent(action, cost, infos.CardSpellInfos.ItemNameTrackingId, 1, result.Item2.Amount, 0, 0, result.Item3, 0, null, 0);
            }
        }

        /// <summary>
        /// Logs a cancellation with its refund: first the cancellation event with item, level and
        /// completion, then the refunded currencies as received.
        /// </summary>
        public void RefundCancel(string cancelOption, string itemCategory, string itemName, int completionPercentage, List<CurrencyAmount> refund, int itemLevel = 0)
        {
            var playerProfile = GetComponent<PlayerProfileComponent>();
            BITrackingManager.TrackEvent("REFUND_THROUGH_CANCELLATION",
                new
                {
                    TRACKING_CANCEL_OPTION = BITrackingManager.GetTrackingId("TRACKING_CANCEL_OPTION", cancelOption),
                    REFUND_THROUGH_CANCELLATION_ITEM_LEVEL = itemLevel,
                    TRACKING_ITEM_NAME = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", itemName),
                    REFUND_THROUGH_CANCELLATION_CONSTRUCTION_PERCENT = completionPercentage,
                    REFUND_THROUGH_CANCELLATION_KEEP_LEVEL = playerProfile != null ? playerProfile.KeepLevel : 0,
                    REFUND_THROUGH_CANCELLATION_PLAYER_LEVEL = playerProfile != null ? playerProfile.Level : 0
                });

            CurrencyManagerComponent currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();

            // The refund is reported as a REFUND receipt so it appears with other currency gains.
            CurrenciesReceived("REFUND", refund, RewardStatus.Reward_Received);
        }
    }
}
