/*
 * Tracks the tavern lottery: board refreshes and chest draws are each sent as a LOTTERY_ACTIONS
 * event listing up to three displayed grand and second prizes, followed by a currency spend when
 * one applies. A refresh index in local storage counts refreshes: the daily reset sets it to 1,
 * each refresh reports and saves it plus one and sets the draw index to 1, and draws report it
 * unchanged. Both handlers send nothing and leave the counters alone when no connection is
 * available or no active tavern exists. Lottery promotion downloads are reported as eligible
 * time-limited event configurations.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine;
using System.Linq;
using Ixtarex.Util;

namespace Game
{
	partial class GameTrackingManagerComponent
	{
		void TavernComponent_OnResetGachaDaily()
		{
			// After this reset the next refresh reports index 2, because the refresh handler
			// increments before sending.
			BITrackingManager.SetLocalStorageSavedNumber("lottery_refresh_index", 1);
		}
		
		/// <summary>
		/// Fills three lists for one prize pool: outItems is replaced with the items and VIP points
		/// kept by ExtractRewards, while outAmount and outCurrencyType are appended in parallel,
		/// first one entry per item with currency type 0, then one per resource or gem reward of
		/// the unfiltered list. Example: one kept item of quantity 1 and one resource reward of 500
		/// give amounts [1, 500] and types [0, that resource's currency id].
		/// </summary>
		void ExtractLotteryPrizesDisplayed(List<Reward> rewards, ref List<TrackingItem> outItems, List<uint> outCurrencyType, List<int> outAmount)
		{
			var filteredRewards = ExtractRewards(rewards, true, false, false, true);
			// Kept entries that are not items are those with VIP XP, sent as VIP_POINTS with the
			// XP as quantity.
			outItems = filteredRewards.Where(x => x.IsItem || x.VIPXPEarned != 0).Select(x =>
			{
				if (x.IsItem) return x.GetTrackingItem();

				return new TrackingItem() { Name = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", "VIP_POINTS"), Quantity = x.VIPXPEarned};
			}).ToList();
			
			foreach (var item in outItems)
			{
				outAmount.Add(item.Quantity);
				outCurrencyType.Add(0);
			}

			// Iterates the original rewards, not the filtered ones; entries without Infos are
			// skipped.
			rewards.ForEach(x =>
			{
				if (x.Infos == null || (x.Infos.Category != RewardInfos.RewardCategory.Resource && x.Infos.Category != RewardInfos.RewardCategory.Gem))
					return;
				outAmount.Add(x.Qty);
				outCurrencyType.Add(BITrackingManager.GetTrackingId("TRACKING_CURRENCY", x.Name));
			});
		}
		
		void TavernComponent_OnRefreshLottery(object sender, TavernComponent.RefreshLotteryArgs args, int nbOpenedChests)
		{
			if (!Scene.RoomClient.InternetAvailable)
				return;

			// Prize lists are read from the first active tavern, not from the event arguments.
			var tavern = Scene.EnumerateActiveComponents<TavernComponent>().FirstOrDefault();
            
            if (tavern == null)
			    return;

            List<TrackingItem> displayedGrandPrizes = new List<TrackingItem>(),
                displayedSecondPrizes = new List<TrackingItem>();
				
			List<uint> grandPrizeCurrencyType = new List<uint>(),
                secondPrizeCurrencyType = new List<uint>();
				
			List<int> grandPrizeCurrencyAmount = new List<int>(),
                secondPrizeCurrencyAmount = new List<int>();

			ExtractLotteryPrizesDisplayed(tavern.GrandPrizeReward, ref displayedGrandPrizes, grandPrizeCurrencyType, grandPrizeCurrencyAmount);
			ExtractLotteryPrizesDisplayed(tavern.SecondPrizeReward, ref displayedSecondPrizes, secondPrizeCurrencyType, secondPrizeCurrencyAmount);
			// The stored index is incremented inside the event and that incremented value is saved
			// afterwards; e.g. a stored 3 is reported and saved as 4.
			var refreshIndex = BITrackingManager.GetLocalStorageSavedNumber("lottery_refresh_index");

			// Each slot falls back to 0 beyond its list's length; because amounts list item
			// quantities before currencies, AMOUNT_1 may belong to an item whose CURRENCY_1 is 0.
			BITrackingManager.TrackEvent(
				"LOTTERY_ACTIONS",
				new
				{
					LOTTERY_ACTION = BITrackingManager.GetTrackingId("TRACKING_LOTTERY_ACTION", "REFRESH"),
					CHEST_COUNT = 0,
					LOTTERY_REFRESH_INDEX = ++refreshIndex,
					// First prize currency gain
					FIRST_PRIZE_ITEM_1 = displayedGrandPrizes.Count > 0 ? displayedGrandPrizes[0].Name : 0,
					FIRST_PRIZE_ITEM_2 = displayedGrandPrizes.Count > 1 ? displayedGrandPrizes[1].Name : 0,
					FIRST_PRIZE_ITEM_3 = displayedGrandPrizes.Count > 2 ? displayedGrandPrizes[2].Name : 0,
					FIRST_PRIZE_CURRENCY_1 = grandPrizeCurrencyType.Count > 0 ? grandPrizeCurrencyType[0] : 0,
					FIRST_PRIZE_CURRENCY_2 = grandPrizeCurrencyType.Count > 1 ? grandPrizeCurrencyType[1] : 0,
					FIRST_PRIZE_CURRENCY_3 = grandPrizeCurrencyType.Count > 2 ? grandPrizeCurrencyType[2] : 0,
					FIRST_PRIZE_AMOUNT_1 = grandPrizeCurrencyAmount.Count > 0 ? grandPrizeCurrencyAmount[0] : 0,
					FIRST_PRIZE_AMOUNT_2 = grandPrizeCurrencyAmount.Count > 1 ? grandPrizeCurrencyAmount[1] : 0,
					FIRST_PRIZE_AMOUNT_3 = grandPrizeCurrencyAmount.Count > 2 ? grandPrizeCurrencyAmount[2] : 0,
					// Second prize currency gain
					SECOND_PRIZE_ITEM_1 = displayedSecondPrizes.Count > 0 ? displayedSecondPrizes[0].Name : 0,
					SECOND_PRIZE_ITEM_2 = displayedSecondPrizes.Count > 1 ? displayedSecondPrizes[1].Name : 0,
					SECOND_PRIZE_ITEM_3 = displayedSecondPrizes.Count > 2 ? displayedSecondPrizes[2].Name : 0,
					SECOND_PRIZE_CURRENCY_1 = secondPrizeCurrencyType.Count > 0 ? secondPrizeCurrencyType[0] : 0,
					SECOND_PRIZE_CURRENCY_2 = secondPrizeCurrencyType.Count > 1 ? secondPrizeCurrencyType[1] : 0,
					SECOND_PRIZE_CURRENCY_3 = secondPrizeCurrencyType.Count > 2 ? secondPrizeCurrencyType[2] : 0,
					SECOND_PRIZE_AMOUNT_1 = secondPrizeCurrencyAmount.Count > 0 ? secondPrizeCurrencyAmount[0] : 0,
					SECOND_PRIZE_AMOUNT_2 = secondPrizeCurrencyAmount.Count > 1 ? secondPrizeCurrencyAmount[1] : 0,
					SECOND_PRIZE_AMOUNT_3 = secondPrizeCurrencyAmount.Count > 2 ? secondPrizeCurrencyAmount[2] : 0
				});
				
			BITrackingManager.SetLocalStorageSavedNumber("lottery_refresh_index", refreshIndex);
			// The draw index goes back to 1 on every tracked refresh.
			BITrackingManager.SetLocalStorageSavedNumber("lottery_draw_index", 1);
				
			// With six or more chests already opened, no currency spend is sent for the refresh.
			if (nbOpenedChests >= 6)
				return;
			
			List<Tuple<string, int>> paid = new List<Tuple<string, int>>();
			
			// A free refresh still sends a spend, with no paid entries and price 0.
			if (args.Cost != 0)
				paid.Add(new Tuple<string, int>("HARD_CURRENCY", args.Cost));
			
			CurrencySpent("BUY_SERVICE", paid, "LOTTERY_REFRESH", 1, args.Cost, 0, 0, 0, 0);
		}

		void TavernComponent_OnChestOpened(object sender, TavernComponent.ChestOpenedArgs args)
		{
			if (!Scene.RoomClient.InternetAvailable)
				return;

			var tavern = Scene.EnumerateActiveComponents<TavernComponent>().FirstOrDefault();
            
            if (tavern == null)
			    return;

			List<TrackingItem> displayedGrandPrizes = new List<TrackingItem>(),
                displayedSecondPrizes = new List<TrackingItem>();
				
			List<uint> grandPrizeCurrencyType = new List<uint>(),
                secondPrizeCurrencyType = new List<uint>();
				
			List<int> grandPrizeCurrencyAmount = new List<int>(),
                secondPrizeCurrencyAmount = new List<int>();

			ExtractLotteryPrizesDisplayed(tavern.GrandPrizeReward, ref displayedGrandPrizes, grandPrizeCurrencyType, grandPrizeCurrencyAmount);
			ExtractLotteryPrizesDisplayed(tavern.SecondPrizeReward, ref displayedSecondPrizes, secondPrizeCurrencyType, secondPrizeCurrencyAmount);
			
			// A chest count of 0 is reported as 6.
			var nbChestOpened = args.nbChestOpened != 0 ? args.nbChestOpened : 6;
			var refreshIndex = BITrackingManager.GetLocalStorageSavedNumber("lottery_refresh_index");
			
			// A missing or non-positive stored refresh index is repaired to 1 and saved before
			// being reported.
			if (refreshIndex <= 0)
			{
				BITrackingManager.SetLocalStorageSavedNumber("lottery_refresh_index", 1);
				refreshIndex = 1;
			}
						
			BITrackingManager.TrackEvent(
				"LOTTERY_ACTIONS",
				new
				{
					LOTTERY_ACTION = BITrackingManager.GetTrackingId("TRACKING_LOTTERY_ACTION", "DRAW"),
					CHEST_COUNT = nbChestOpened,
					LOTTERY_REFRESH_INDEX = refreshIndex,
					// First prize currency gain
					FIRST_PRIZE_ITEM_1 = displayedGrandPrizes.Count > 0 ? displayedGrandPrizes[0].Name : 0,
					FIRST_PRIZE_ITEM_2 = displayedGrandPrizes.Count > 1 ? displayedGrandPrizes[1].Name : 0,
					FIRST_PRIZE_ITEM_3 = displayedGrandPrizes.Count > 2 ? displayedGrandPrizes[2].Name : 0,
					FIRST_PRIZE_CURRENCY_1 = grandPrizeCurrencyType.Count > 0 ? grandPrizeCurrencyType[0] : 0,
					FIRST_PRIZE_CURRENCY_2 = grandPrizeCurrencyType.Count > 1 ? grandPrizeCurrencyType[1] : 0,
					FIRST_PRIZE_CURRENCY_3 = grandPrizeCurrencyType.Count > 2 ? grandPrizeCurrencyType[2] : 0,
					FIRST_PRIZE_AMOUNT_1 = grandPrizeCurrencyAmount.Count > 0 ? grandPrizeCurrencyAmount[0] : 0,
					FIRST_PRIZE_AMOUNT_2 = grandPrizeCurrencyAmount.Count > 1 ? grandPrizeCurrencyAmount[1] : 0,
					FIRST_PRIZE_AMOUNT_3 = grandPrizeCurrencyAmount.Count > 2 ? grandPrizeCurrencyAmount[2] : 0,
					// Second prize currency gain
					SECOND_PRIZE_ITEM_1 = displayedSecondPrizes.Count > 0 ? displayedSecondPrizes[0].Name : 0,
					SECOND_PRIZE_ITEM_2 = displayedSecondPrizes.Count > 1 ? displayedSecondPrizes[1].Name : 0,
					SECOND_PRIZE_ITEM_3 = displayedSecondPrizes.Count > 2 ? displayedSecondPrizes[2].Name : 0,
					SECOND_PRIZE_CURRENCY_1 = secondPrizeCurrencyType.Count > 0 ? secondPrizeCurrencyType[0] : 0,
					SECOND_PRIZE_CURRENCY_2 = secondPrizeCurrencyType.Count > 1 ? secondPrizeCurrencyType[1] : 0,
					SECOND_PRIZE_CURRENCY_3 = secondPrizeCurrencyType.Count > 2 ? secondPrizeCurrencyType[2] : 0,
					SECOND_PRIZE_AMOUNT_1 = secondPrizeCurrencyAmount.Count > 0 ? secondPrizeCurrencyAmount[0] : 0,
					SECOND_PRIZE_AMOUNT_2 = secondPrizeCurrencyAmount.Count > 1 ? secondPrizeCurrencyAmount[1] : 0,
					SECOND_PRIZE_AMOUNT_3 = secondPrizeCurrencyAmount.Count > 2 ? secondPrizeCurrencyAmount[2] : 0
				});
				
			var paid = new List<Tuple<string, int>>();
				
			// Draws without any cost send the event but no currency spend; the price is given only
			// for a single-currency cost, otherwise 0.
			if (args.Cost != null && args.Cost.Count > 0)
			{
				foreach (var currencyAmount in args.Cost)
				{
					paid.Add(new Tuple<string, int>(currencyAmount.TrackingName, currencyAmount.Amount));
				}
			}
			else
				return;
			
			CurrencySpent("BUY_SERVICE", paid, "LOTTERY_DRAW", 1, paid.Count == 1 ? paid[0].Item2 : 0, 0, 0, 0, 0);
		}
		
		void TavernComponent_OnLotteryPromoChangesReceived(object sender, TavernComponent.LotteryPromoArgs args)
		{
			// Uses the same configuration-download event as raid configurations, always marked
			// eligible.
			BITrackingManager.TrackEvent("TIME_LIMITED_EVENTS_ACTIONS_SEM_LIB", new
			{
				TLE_ACTION = BITrackingManager.GetTrackingId("TRACKING_TLE_ACTIONS", "DOWNLOAD_TLE_CONFIGURATION"),
				EVENT_CODE = args.EventId,
				EVENT_REVISION = args.Revision,
				EVENT_ELIGIBLE = BITrackingManager.GetTrackingId("TRACKING_TLE_EVENT_STATUS", "ELIGIBLE"),
			});
		}
	}
}
