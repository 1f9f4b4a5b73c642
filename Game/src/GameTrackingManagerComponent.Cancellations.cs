/*
 * Turns gameplay notifications into analytics events: cancelled upgrades, training and card
 * crafting, resource collection, salvage, card burning, gifts and loot chests. Each handler
 * gathers tracking identifiers, amounts and a completion percentage from its event arguments and
 * the scene's components. It then passes them to shared reporting helpers such as RefundCancel,
 * TrackBuildPhaseInteraction, CurrenciesReceived, CurrencySpent and RewardsAndCurrenciesReceived.
 * Before the upgrade cancellation handlers report a refund, they cap it to the free storage of
 * each resource. Confirmed building upgrades read and remove entries of the shared
 * dictUpgradeInfos, and ExtractCCMessage can defer itself into queuedTracking until
 * ShouldQueueTrackingEvent allows it to run.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    partial class GameTrackingManagerComponent : Ixtarex.Engine.Component
    {
		// Notification handling methods
		void UpgradeComponent_UpgradeCancelled(object sender, UpgradeEventArgs args)
		{
			// Only building upgrades are reported; any other source raising UpgradeCancelled is
			// ignored.
			if (args.Source is BuildingUpgradeComponent)
			{
				BuildingUpgradeComponent baseComponent = args.Source as BuildingUpgradeComponent;
				var comp = baseComponent.GetComponent<BuildingComponent>();
				// The cap below is applied to the list returned by Copy, not to RefundAmount
				// itself.
				List<CurrencyAmount> clonedRefundableAmounts = baseComponent.RefundAmount.Copy();
				var resourcesComp = Scene.GetGameplay().GetComponent<ResourcesComponent>();

				// For each resource type, the refund entry whose Currency equals the enum name is
				// cut to the space left, e.g. Count 900, Capacity 1000, refund 300 becomes 100. A
				// full store gives 0, and entries whose currency is not a ResourceType name stay
				// as they are.
				foreach (ResourcesComponent.ResourceType type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
				{
					var amount = clonedRefundableAmounts.FirstOrDefault(x => x.Currency == type.ToString());

					if (amount != null)
					{
						var res = resourcesComp.GetResource(type);

						if (res.Count + amount.Amount > res.Capacity)
						{
							// The cast to int drops any fractional part of the free space.
							amount.Amount = (int)(res.Capacity - res.Count);
						}
					}
				}

				var runes = GetComponent<RuneComponent>();
				var rune = runes.GetRune(RuneComponent.Type.ReduceBuildingUpgrade);

				// Level 0 means the first construction was cancelled, otherwise an upgrade. The
				// percentage is the elapsed share of NextUpgradeTime, e.g. NextUpgradeTime 600 and
				// TimeRemaining 150 give (450 / 600) * 100 = 75.
				RefundCancel(baseComponent.Level == 0 ? "CANCEL_BUILDING" : "CANCEL_BUILDING_UPGRADE",
					comp.ItemCategoryTrackingId, comp.ItemNameTrackingId, (int)(((baseComponent.NextUpgradeTime - baseComponent.TimeRemaining) /
						baseComponent.NextUpgradeTime) * 100), clonedRefundableAmounts, baseComponent.Level);

				// The timer is reported as PROMO_ACCELERATED while the building-upgrade reduction
				// rune is boosting, and as NORMAL otherwise.
				TrackBuildPhaseInteraction(baseComponent.Level == 0 ? BuildAction.PLACE_NEW_BUILDING : BuildAction.UPGRADE_BUILDING,
					ActionStatus.CANCELLED,
										rune.IsBoost ? TimerType.PROMO_ACCELERATED : TimerType.NORMAL,
					comp.ItemNameTrackingId, comp.ItemCategoryTrackingId, comp.BuildingIndex, baseComponent.Level);
			}
		}

		void Blacksmith_UpgradeCancelled(object sender, BlacksmithComponent.UpgradeEventArgs args)
		{
			var baseComponent = args.Source as BlacksmithComponent;
			// The cancelled asset is taken to be the first blacksmith asset whose UpgradeComponent
			// still reports Upgrading.
			var upgradingInfo = baseComponent.Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>().Upgrading);
			// A PetInfo, or any asset that is neither trap nor troop, leaves these three strings
			// empty, while the build-phase event below still labels it UPGRADE_SPIRIT.
			string actionTrackingId = "";
			string category = "";
			string itemName = "";

			if (upgradingInfo is BlacksmithComponent.TrapInfo)
			{
				var trapInfo = upgradingInfo as BlacksmithComponent.TrapInfo;
				var buildComp = trapInfo.Trap.GetComponent<BuildingComponent>();
				category = buildComp.ItemCategoryTrackingId;
				itemName = buildComp.ItemNameTrackingId;
				actionTrackingId = "CANCEL_BUILDING_UPGRADE";
			}
			else if (upgradingInfo is BlacksmithComponent.TroopInfo)
			{
				var troopInfo = upgradingInfo as BlacksmithComponent.TroopInfo;
				category = troopInfo.Troop.TrackingCategory;
				itemName = troopInfo.Troop.TrackingName;
				actionTrackingId = "CANCEL_TROOPS_UPGRADE";
			}

			var assetUpgradeComponent = upgradingInfo.Asset.GetComponent<AssetUpgradeComponent>();
			List<CurrencyAmount> clonedRefundableAmounts = assetUpgradeComponent.RefundAmount.Copy();
			var resourcesComp = Scene.GetGameplay().GetComponent<ResourcesComponent>();

			foreach (ResourcesComponent.ResourceType type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
			{
				var amount = clonedRefundableAmounts.FirstOrDefault(x => x.Currency == type.ToString());

				if (amount != null)
				{
					var res = resourcesComp.GetResource(type);

					if (res.Count + amount.Amount > res.Capacity)
					{
						amount.Amount = (int)(res.Capacity - res.Count);
					}
				}
			}

			var runes = GetComponent<RuneComponent>();
			// The troop-upgrade reduction rune decides the timer type for traps and pets as well
			// as troops.
			var rune = runes.GetRune(RuneComponent.Type.ReduceTroopUpgrade);

			RefundCancel(actionTrackingId, category, itemName,
				(int)(((assetUpgradeComponent.NextUpgradeTime - assetUpgradeComponent.TimeRemaining) /
					assetUpgradeComponent.NextUpgradeTime) * 100), clonedRefundableAmounts, assetUpgradeComponent.Level);

			// The building index is reported as 0, and the level comes from the asset's
			// AssetUpgradeComponent.
			TrackBuildPhaseInteraction(upgradingInfo is BlacksmithComponent.PetInfo ? BuildAction.UPGRADE_SPIRIT : BuildAction.UPGRADE_TROOPS,
				ActionStatus.CANCELLED,
				rune.IsBoost ? TimerType.PROMO_ACCELERATED : TimerType.NORMAL, itemName, category,
				0, assetUpgradeComponent.Level);
		}

		void HeroAltar_UpgradeCancelled(object sender, HeroAltarComponent.UpgradeEventArgs args)
		{
			var baseComponent = args.Source as HeroAltarComponent;
			var troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
			// heroInfo is null when no asset is upgrading or the upgrading asset is not a
			// HeroInfo.
			var heroInfo = (baseComponent.Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>().Upgrading) as HeroAltarComponent.HeroInfo)?.Hero;

			//backup check
			var upgradingInfo = baseComponent.Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>().Upgrading);

			// Nothing at all is reported when no altar asset is upgrading.
			if (upgradingInfo != null)
			{
				var assetUpgradeComponent = upgradingInfo.Asset.GetComponent<AssetUpgradeComponent>();
				List<CurrencyAmount> clonedRefundableAmounts = assetUpgradeComponent.RefundAmount.Copy();
				var resourcesComp = Scene.GetGameplay().GetComponent<ResourcesComponent>();

				// Same storage cap as for buildings: each refunded resource is cut to Capacity
				// minus Count.
				foreach (ResourcesComponent.ResourceType type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
				{
					var amount = clonedRefundableAmounts.FirstOrDefault(x => x.Currency == type.ToString());

					if (amount != null)
					{
						var res = resourcesComp.GetResource(type);

						if (res.Count + amount.Amount > res.Capacity)
						{
							amount.Amount = (int)(res.Capacity - res.Count);
						}
					}
				}

				var runes = GetComponent<RuneComponent>();
				var rune = runes.GetRune(RuneComponent.Type.ReduceHeroUpgrade);

				// The refund event carries the hero's own Level, while the build-phase event below
				// carries the AssetUpgradeComponent level.
				RefundCancel("HERO_UPGRADE", heroInfo.TrackingCategory, heroInfo.TrackingName,
					(int)(((assetUpgradeComponent.NextUpgradeTime - assetUpgradeComponent.TimeRemaining) /
						assetUpgradeComponent.NextUpgradeTime) * 100), clonedRefundableAmounts, heroInfo.Level);

				TrackBuildPhaseInteraction(BuildAction.UPGRADE_HERO, ActionStatus.CANCELLED,
					rune.IsBoost ? TimerType.PROMO_ACCELERATED : TimerType.NORMAL, heroInfo.TrackingName,
					heroInfo.TrackingCategory, 0, assetUpgradeComponent.Level);
			}
		}

		void TrainingGroundComponent_TrainingCancelled(object sender, TrainingGroundComponent.TrainingCancelledEventArgs args)
		{
			var troopType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
			var troopInfo = troopType.GetTroopInfos(args.UnitName);
			// For heroes the item name comes from the first skin whose Blue flag matches UseBlue;
			// for troops it is the troop's tracking name.
			string itemTrackingId = args.IsHero ? troopInfo.Skins.FirstOrDefault(x => x.Blue == args.UseBlue).ItemNameTrackingId : troopInfo.TrackingName;

			string actionName = "";
			BuildAction trackingBuildAction;

			// The action is chosen in priority order: switch, then reinforce all, then new
			// training when no troops existed at start, otherwise adding troops. E.g. a non-hero
			// with 3 troops at start and neither flag set gives CANCEL_TROOPS_ADD and ADD_TROOPS.
			if (args.SwitchTroops)
			{
				actionName = args.IsHero ? "HERO_SWITCH" : "CANCEL_TROOPS_SWITCH";
				trackingBuildAction = args.IsHero ? BuildAction.SWITCH_HERO : BuildAction.SWITCH_TROOPS;
			}
			else if (args.ReinforceAll)
			{
				actionName = "CANCEL_ALL_TROOPS_REINFORCE";
				trackingBuildAction = BuildAction.REINFORCE_ALL_TROOPS;
			}
			else
			{
				if (args.NumberOfTroopsAtTrainingStart == 0)
				{
					actionName = args.IsHero ? "CANCEL_HERO_SUMMON" : "CANCEL_TROOPS_TRAIN";
					trackingBuildAction = args.IsHero ? BuildAction.SUMMON_HERO : BuildAction.TRAIN_TROOPS;
				}
				else
				{
					actionName = "CANCEL_TROOPS_ADD";
					trackingBuildAction = BuildAction.ADD_TROOPS;
				}
			}

			var runes = GetComponent<RuneComponent>();
			// Heroes use the summon reduction rune, troops the recruitment one.
			var rune = runes.GetRune(args.IsHero ? RuneComponent.Type.ReduceHeroSummon : RuneComponent.Type.ReduceTroopRecruitment);
			var currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();

			// CompletionPercentage is a fraction, so 0.4 is reported as 40. The refund is passed
			// as given, with no storage cap here.
			RefundCancel(actionName, troopInfo.TrackingCategory, itemTrackingId, (int)(args.CompletionPercentage * 100), args.Refund, troopInfo.Level);

			// The training ground is reported one-based as NodeIndex + 1, and 0 means no training
			// ground was given.
			TrackBuildPhaseInteraction(trackingBuildAction, ActionStatus.CANCELLED,
						rune.IsBoost ? TimerType.PROMO_ACCELERATED : TimerType.NORMAL, itemTrackingId, troopInfo.TrackingCategory,
						args.TrainingGround != null ? args.TrainingGround.NodeIndex + 1 : 0, troopInfo.Level);
		}

		void CardCrafterComponent_CardCraftingCancelled(object sender, CardCraftingCancelledEventArgs args)
		{
			string tracking = ExtractCardPackTrackingName(args.Type, args.NumberOfCards.ToString());

			var runes = GetComponent<RuneComponent>();
			var rune = runes.GetRune(RuneComponent.Type.ReduceCardCrafting);

			// The refund is reported for every card craft cancellation, including vanguard
			// crafting.
			RefundCancel("CANCEL_CARD_CRAFT", "CARD", tracking, (int)(args.CompletionPercentage * 100), args.Refund, args.CardLevel);
			
			// Vanguard crafting gets no build-phase event.
			if (args.IsVanguardCrafting) return;

			TrackBuildPhaseInteraction(BuildAction.CRAFT_CARDS, ActionStatus.CANCELLED,
				rune.IsBoost ? TimerType.PROMO_ACCELERATED : TimerType.NORMAL, tracking, "CARD", 0, args.CardLevel);
		}

		void ResourceProductionComponent_AnyResourcesCollected(object sender, ResourceProductionComponent.ResourceCollectedEventArgs args)
		{
			string action = "PRODUCTION_BUILDING_COLLECT";
			// A single-entry list holds the collected amount under the resource type's name.
			List<CurrencyAmount> rewards = new List<CurrencyAmount>()
			{
				new CurrencyAmount()
				{
					Currency = args.Type.ToString(),
					Amount = args.AmountCollected
				}
			};

			CurrenciesReceived(action, rewards, RewardStatus.Reward_Received);
			// The item name is the upper-cased type name, e.g. Gold becomes "GOLD".
			TrackBuildPhaseInteraction(BuildAction.COLLECT_RESOURCES, ActionStatus.INSTANT, TimerType.NORMAL, args.Type.ToString().ToUpper(), "RESOURCE");
		}
		
		void CardDeckComponent_OnCardsBurned(object sender, CardsBurnedEventArgs args)
		{
			RewardsAndCurrenciesReceived("BURNING_CARD", ExtractRewards(args.RewardsEarned, true, true, true, true));
		}

		void SalvageableResourceComponent_OnResourceSalvagedEvent(object sender, SalvagedResourceEventArgs args)
		{
			List<CurrencyAmount> salvagedAmounts = new List<CurrencyAmount>();
			// Salvage is read by position: index 0 to 3 are Gold, Wood, Stone and Iron.
			salvagedAmounts.Add(new CurrencyAmount() { Currency = ResourcesComponent.ResourceType.Gold.ToString(), Amount = args.Salvage[0] });
			salvagedAmounts.Add(new CurrencyAmount() { Currency = ResourcesComponent.ResourceType.Wood.ToString(), Amount = args.Salvage[1] });
			salvagedAmounts.Add(new CurrencyAmount() { Currency = ResourcesComponent.ResourceType.Stone.ToString(), Amount = args.Salvage[2] });
			salvagedAmounts.Add(new CurrencyAmount() { Currency = ResourcesComponent.ResourceType.Iron.ToString(), Amount = args.Salvage[3] });

			CurrenciesReceived("RESOURCES_OBJECT_SALVAGE", salvagedAmounts);


			// While the kingdom is boosting, only the salvaged gain is reported, and the cost side
			// and build-phase event are skipped.
			if (KingdomBoostComponent.IsBoostingKingdom(base.Scene)) return;
			

			// Costs are indexed by ResourceType.ToInt().
			List<Tuple<string, int>> paid = new List<Tuple<string, int>>();
			// A spend entry is added only for types with a nonzero cost. It is named with a
			// one-based index, e.g. ToInt 2 gives "SOFT_CURRENCY_3", and it carries the amount
			// actually paid.
			foreach (ResourcesComponent.ResourceType resType in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
			{
				if (args.Cost[resType.ToInt()] != 0)
				{
					paid.Add(new Tuple<string, int>("SOFT_CURRENCY_" + (resType.ToInt() + 1), args.Paid[resType.ToInt()]));
				}
			}

			// Both shop fields are set to the world map screen before CurrencySpent is called.
			globalTracking.ShopRedirection = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WORLD_MAP");
			globalTracking.ShopLocation = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WORLD_MAP");
			CurrencySpent("REMOVE_OBJECT", paid, "REMOVABLE_OBJECT", args.NumberOfSalvage, args.Cost[0], 0, 0, 0, args.GemsPaid);
			TrackBuildPhaseInteraction(BuildAction.REMOVE_OBJECT, ActionStatus.INSTANT, TimerType.NORMAL, "REMOVABLE_OBJECT", "RESOURCE");
		}

		void CardCrafterComponent_CardCraftingCollected(object sender, CardCraftingCollectedEventArgs args)
		{
			var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();

			// The crafted pack is reported first as one gift item with amount 1.
			string tracking = ExtractCardPackTrackingName(args.Type, args.NumberOfCards.ToString());

			var items = new RewardCollector();
			var reward = items.NewReward();

			// Gift
			reward.ItemType = BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", "CARD");
			reward.ItemName = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", tracking);
			reward.ItemAmount = 1;

			// Card collected
			var dictCards = args.CollectedCards.Distinct().ToDictionary(x => x, x => args.CollectedCards.Count(y => x == y));
			dictCards.ForEach(x => items.NewRewardForItem(
				BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", cardManager.GetCardInfos(x.Key).CardSpellInfos.ItemCategoryTrackingId),
				BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", cardManager.GetCardInfos(x.Key).CardSpellInfos.ItemNameTrackingId)).ItemAmount = x.Value);

			RewardsAndCurrenciesReceived("PRODUCTION_BUILDING_COLLECT", items);

			var runes = GetComponent<RuneComponent>();
			var rune = runes.GetRune(RuneComponent.Type.ReduceCardCrafting);

			TimerType timerType = TimerType.NORMAL;

			// The rune boost takes precedence, then a skip costing 0 counts as FREE_SKIP, then any
			// other skip counts as a gem speed-up; both skip values are read from this component's
			// fields.
			if (rune.IsBoost)
			{
				timerType = TimerType.PROMO_ACCELERATED;
			}
			else if (lastCardCraftingTimerSkipped && lastCardCraftingTimerSkippedCost == 0)
			{
				timerType = TimerType.FREE_SKIP;
			}
			else if (lastCardCraftingTimerSkipped)
			{
				timerType = TimerType.SPEED_UP_USING_GEMS;
			}

			// Rewards have already been reported, so vanguard crafting only skips the build-phase
			// event.
			if (args.IsVanguardCrafting) return;
			TrackBuildPhaseInteraction(BuildAction.CRAFT_CARDS, ActionStatus.COMPLETED,
				timerType, tracking, "CARD", 0, 0, args.Overflowed ? "OVERFLOW_DISCARDED" : "ACQUIRED");
		}

		/// <summary>
		/// Type 0 and 2 include the card count and type 1 does not, e.g. (0, "5") gives
		/// "5_CARDS_PACK_NORMAL"; any other type returns an empty string.
		/// </summary>
		private static string ExtractCardPackTrackingName(int type, string numCards)
		{
			var tracking = "";
			if (type == 0)
			{
				tracking = numCards + "_CARDS_PACK_NORMAL";
			}
			else if (type == 1)
			{
				tracking = "CARD_PACK_ULTIMATE";
			}
			else if (type == 2)
			{
				tracking = numCards + "_CARDS_PACK_HARD_CURRENCY";
			}
			return tracking;
		}

		void TreasureChestComponent_OnTreasureChestCollected(object sender, TreasureChestCollectedEventArgs args)
		{
			string action = "TREASURE_CHEST";
			List<CurrencyAmount> rewards = new List<CurrencyAmount>()
			{
				new CurrencyAmount()
				{
					// Chest contents are always reported as the "Gem" currency.
					Currency = "Gem",
					Amount = args.Amount
				}
			};

			CurrenciesReceived(action, rewards, RewardStatus.Reward_Received);
		}

		void BuildingUpgradeComponent_UpgradeConfirmed(object sender, BuildingUpgradeComponent.UpgradeConfirmedEventArgs args)
		{
			//prepare to send building or upgrading events (duplicates are tracked if building is instantly built)
			var upgrade = (UpgradeComponent)args.Source;

			var rewards = new RewardCollector();
			// The upgrade's XP, bonus included, is carried on the first currency reward.
			rewards.FirstCurrencyReward().XPEarned = upgrade.XpGainWithBonus;

			// Level above 1 counts as an upgrade here, while the build-phase event below uses
			// Level == 1 for a new building.
			RewardsAndCurrenciesReceived(upgrade.Level > 1 ? "BUILDING_UPGRADE" : "BUILDING_CONSTRUCTION", rewards);

			if (KingdomBoostComponent.IsBoostingKingdom(base.Scene)) return;

			// The build-phase event is sent when the upgrade has no entry or a non-instant one.
			// Instant entries are neither reported nor removed here.
			if (!dictUpgradeInfos.ContainsKey(upgrade) || !dictUpgradeInfos[upgrade].Instant)
			{
				var buildingComponent = upgrade.GetComponent<BuildingComponent>();

				if (buildingComponent != null)
				{
					var runes = GetComponent<RuneComponent>();
					var rune = runes.GetRune(RuneComponent.Type.ReduceBuildingUpgrade);
					TimerType timerType = TimerType.NORMAL;

					if (rune.IsBoost)
					{
						timerType = TimerType.PROMO_ACCELERATED;
					}

					// A timer skip overrides the rune result: a gem skip costing 0 is FREE_SKIP, a
					// paid gem skip is SPEED_UP_USING_GEMS, and a skip gift is PROMO_ACCELERATED.
					if (args.TimerSkipping.Method == TimerSkippingMethod.Gems)
					{
						//free skip
						if (args.TimerSkipping.Cost == 0)
						{
							timerType = TimerType.FREE_SKIP;
						}
						else
						{
							timerType = TimerType.SPEED_UP_USING_GEMS;
						}
					}
					else if (args.TimerSkipping.Method == TimerSkippingMethod.SkipGift)
					{
						timerType = TimerType.PROMO_ACCELERATED;
					}

					TrackBuildPhaseInteraction(upgrade.Level == 1 ? BuildAction.PLACE_NEW_BUILDING : BuildAction.UPGRADE_BUILDING,
						ActionStatus.COMPLETED, timerType,
						buildingComponent.ItemNameTrackingId, buildingComponent.ItemCategoryTrackingId, buildingComponent.BuildingIndex, upgrade.Level);
				}

				// The entry is dropped once handled, so a later confirmation of the same upgrade
				// is looked up afresh.
				if (dictUpgradeInfos.ContainsKey(upgrade)) dictUpgradeInfos.Remove(upgrade);
			}
		}

		void MultiUpgradeManagerComponent_UpgradeConfirmed(object sender, MultiUpgradeManagerComponent.UpgradeConfirmedEventArgs args)
		{
			var upgrade = args.ActualUpgrader;

			var rewards = new RewardCollector();
			rewards.FirstCurrencyReward().XPEarned = upgrade.XpGainWithBonus;

			// Upgraders that are neither hero nor troops, or troops with no upgrading blacksmith
			// asset, report with an empty action id.
			string actionTracking = "";

			if (upgrade is HeroUpgradeComponent)
			{
				actionTracking = "HERO_UPGRADE";
			}
			else if (upgrade is TroopsUpgradeComponent)
			{
				// The first active blacksmith decides whether a troops upgrade was a trap or a
				// unit upgrade.
				var blacksmithComp = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();

				var upgradingInfo = blacksmithComp.Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>().Upgrading);

				if (upgradingInfo != null)
				{
					if (upgradingInfo is BlacksmithComponent.TrapInfo)
					{
						actionTracking = "TRAP_UPGRADE";
					}
					else if (upgradingInfo is BlacksmithComponent.TroopInfo)
					{
						actionTracking = "UNITS_UPGRADE";
					}
				}
			}
			RewardsAndCurrenciesReceived(actionTracking, rewards);
		}

		void TrainingGroundComponent_TroopsRefunded(object sender, TrainingGroundComponent.TrainingCancelledEventArgs args)
		{
			// Currency refunded by a troop switch is reported as received.
			CurrenciesReceived("SWITCH_TROOPS", args.Refund);
		}
		
		/// <summary>
		/// Extracts the cc message.
		/// </summary>
		/// <param name="rewards">The rewards.</param>
		void ExtractCCMessage(List<Reward> rewards)
		{
			// When tracking must wait, a closure that repeats this call with the same list is
			// queued and nothing is sent now.
			if (ShouldQueueTrackingEvent())
			{
				queuedTracking.Add(() => ExtractCCMessage(rewards));
				return;
			}

			var profile = GetComponent<PlayerProfileComponent>();

			// Group it by Message Id, so we can get all the rewards together
			var groupItems = rewards.GroupBy(x => x.CcGiftType);

			// At most five items fit one event, matching its five gift slots.
			var pushableItems = new List<PushableReward>(5);

			foreach (var gift in groupItems)
			{
				var message = gift.Key;

				// Get all rewards
				var items = ExtractRewards(gift, false, false, true, true);
				var lastItem = items.LastOrDefault();
				int xpGain = 0;

				foreach (var reward in items)
				{
					xpGain += reward.XPEarned;
					// If it's an item
					if (reward.IsItem)
					{
						pushableItems.Add(reward);
					}

					//TRACK
					if (pushableItems.Count == 5 || reward == lastItem)
					{
						// Track CC Message
						BITrackingManager.TrackEvent("HERMES_MESSAGE_RECEIVED",
							new
							{
								Hermes_Message_ID = message,
								Hard_Currency_Available = profile.Gems,
								Gift_ID_1 = pushableItems.Count > 0 ? pushableItems[0].ItemName : 0,
								Gift_Quantity_1 = pushableItems.Count > 0 ? pushableItems[0].ItemAmount : 0,
								Gift_ID_2 = pushableItems.Count > 1 ? pushableItems[1].ItemName : 0,
								Gift_Quantity_2 = pushableItems.Count > 1 ? pushableItems[1].ItemAmount : 0,
								Gift_ID_3 = pushableItems.Count > 2 ? pushableItems[2].ItemName : 0,
								Gift_Quantity_3 = pushableItems.Count > 2 ? pushableItems[2].ItemAmount : 0,
								Gift_ID_4 = pushableItems.Count > 3 ? pushableItems[3].ItemName : 0,
								Gift_Quantity_4 = pushableItems.Count > 3 ? pushableItems[3].ItemAmount : 0,
								Gift_ID_5 = pushableItems.Count > 4 ? pushableItems[4].ItemName : 0,
								Gift_Quantity_5 = pushableItems.Count > 4 ? pushableItems[4].ItemAmount : 0,
								Player_Level_Before = profile.KeepLevel,
								Player_Level_After = profile.Level,
								XP_Gained = xpGain
							});

						// XP and items restart from zero after each event, so every event carries
						// only its own batch.
						xpGain = 0;
						pushableItems.Clear();
					}
				}
			}
			
			// Get the remaining rewards
			var remainingRewards = ExtractRewards(rewards, true, false, true, true);

			// If it's not an item then track this one
			if (!remainingRewards.FirstCurrencyReward().IsItem)
			{
				// Track Currency
				var currencyRewards = new RewardCollector();
				// The currency reward is reported on a fresh collector with XPEarned set to 0.
				var currencyEarned = currencyRewards.NewReward(remainingRewards.FirstCurrencyReward());
				currencyEarned.XPEarned = 0;

				// Track CC Message
				RewardsAndCurrenciesReceived("HERMES_MESSAGE_RECEIVED", currencyRewards);
			}
		}

		void Reward_AnyResetRewardReceivedEvent(object sender, Reward.ReceivedResetEventArgs args)
		{
			ExtractCCMessage(new List<Reward>() { args.ResetReward });

			// A profile reset defers the inventory status through pending flags in globalTracking;
			// any other reset type sends the status at once.
			var rwInfo = (ResetProfileRewardInfos)args.ResetReward.Infos.Infos;
			if (rwInfo.type == ResetProfileRewardInfos.ResetType.Profile)
			{
				globalTracking.PendingInventoryEventActive = true;
				globalTracking.PendingInventoryEventTriggerType = InventoryTriggerType.CCMessage;
			}
			else
			{
				SendInventoryStatus(InventoryTriggerType.CCMessage);
			}
		}

		void LootChestsComponent_OnAddLootChest(object sender, LootChestsComponent.CollectRewardsArgs args)
		{
			// During a kingdom boost, level-up chests are not tracked; every other chest still is.
			if (KingdomBoostComponent.IsBoostingKingdom(base.Scene) && args.LootChest != null && args.LootChest.ChestType == LootChestsComponent.LootChestType.LevelUp) return;

			TrackLootChests(args);
		}

		void LootChestsComponent_OnChestExpired(object sender, LootChestsComponent.LootChest args)
		{
			// Expired chests are reported with empty names and zero index and level.
			TrackBuildPhaseInteraction(BuildAction.EXPIRED_LOOT_CHEST, ActionStatus.INSTANT, TimerType.NORMAL, "", "", 0, 0);
		}
    }
}
