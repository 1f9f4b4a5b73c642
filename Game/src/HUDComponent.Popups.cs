using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Game.Components.Utils;

namespace Game
{
	partial class HUDComponent : MenuComponent
	{
		/// <summary>
		/// Logos of the HUD counters. 0 to 3 follow ResourcesComponent.ResourceType, then gems and
		/// cards, the order of the locations that NativeSetResourcesLocation receives.
		/// </summary>
		public enum CounterLogo
		{
			Gold,
			Wood,
			Stone,
			Iron,
			Gem,
			Card
		}

		/// <summary>
		/// Kinds of the bubble shown over a building. 0 to 3 follow ResourcesComponent.ResourceType
		/// and 6 is the upgrade-completed bubble, the numbers the buildings send as they are.
		/// </summary>
		public enum ResourceBubbleTypes
		{
			Gold,
			Wood,
			Stone,
			Iron,
			Gem,
			Card,
			UpgradeCompleted,
			CardPackType1,
			CardPackType2
		}

		/// <summary>
		/// Localized gem name, singular for one gem and plural otherwise.
		/// </summary>
		public static string GetGemNameString(int gemCount)
		{
			return LocalizationManager.ResolveStringId(gemCount == 1 ? "menu.GemNameSingular" : "menu.GemNamePlural");
		}

		/// <summary>
		/// Screen ratio position of a HUD counter, as stored by NativeSetResourcesLocation. Items
		/// without a stored location (XP) give zero.
		/// </summary>
		public Vector2 GetHudLocation(HudItem item)
		{
			switch (item)
			{
				case HudItem.Gold:
				case HudItem.Wood:
				case HudItem.Stone:
				case HudItem.Iron:
					// The first four items follow the ResourceType order.
					return resources.GetResource((ResourcesComponent.ResourceType)(int)item).HudLocation;
				case HudItem.Gems:
					return GemsLocation;
				case HudItem.Card:
				case HudItem.UltimateCard:
					return CardsLocation;
				case HudItem.YellowRunes:
				case HudItem.PurpleRunes:
				case HudItem.BlueRunes:
					return RunesLocation;
				case HudItem.VanguardCardAtk:
				case HudItem.UltimateVanguardCardAtk:
					return AtkCardsLocation;
				case HudItem.VanguardCardDef:
				case HudItem.UltimateVanguardCardDef:
					return DefCardsLocation;
				case HudItem.RespawnAdd:
				case HudItem.RespawnRemove:
					return respawnFeedbackHudLocation;
				case HudItem.ReviveAdd:
				case HudItem.ReviveRemove:
					return reviveFeedbackHudLocation;
				default:
					return Vector2.Zero;
			}
		}

		/// <summary>
		/// Makes the HUD counter of the item blink when something reaches it.
		/// </summary>
		public void PlayItemFeedback(HudItem item)
		{
			Blink_Resource((int)item);
		}

		/// <summary>
		/// Asks to skip a timer for gems. Returns false without a popup when the skip is free; the
		/// caller then skips at once. Otherwise the answer comes back as SKIP_TIMER_PROMPT with a
		/// bool "result", and the caller's skip command checks and spends the gems.
		/// </summary>
		public bool ShowSkipTimerPopup(ConstantTime timeRemaining, string nameId, string actionId, SkipTimerType type, IEnumerable<string> boosterCategories, string titleId)
		{
			BoosterType boosterType = BoosterType.Upgrading;
			ConvertionType convertionType = ConvertionType.Upgrades;
			if (type == SkipTimerType.TrainTroops)
			{
				boosterType = BoosterType.Training;
				convertionType = ConvertionType.Training;
			}
			else if (type == SkipTimerType.Craft)
			{
				boosterType = BoosterType.CardCrafting;
				convertionType = ConvertionType.Crafting;
			}

			bool isBoosted;
			int gemCost = gameplay.GetComponent<GemConverterComponent>().ConvertTimeToGemWithCostReductionBooster(timeRemaining, boosterType, boosterCategories, convertionType, out isBoosted);
			if (gemCost <= 0)
				return false;

			DispatchEvent("SHOW_PAYGEMS_POPUP", new
			{
				title = LocalizationManager.ResolveStringId(titleId),
				message = LocalizationManager.ResolveStringId(actionId) + " " + LocalizationManager.ResolveStringId(nameId),
				function = "SKIP_TIMER_PROMPT",
				button = currencyManager.CurrencyToFlashButton(new CurrencyAmount { Currency = "Gem", Amount = gemCost }),
				resources = new List<object>(),
				canClose = true,
				showTimer = true,
				timer = DateTimeUtil.FormatTime(timeRemaining),
				showDiscount = isBoosted
			});
			return true;
		}

		/// <summary>
		/// Asks to pay a construction or building upgrade with gems when resources are missing or
		/// the villagers of the upgrade channel are busy. Returns false without a popup when
		/// neither is the case. The gem price covers the missing resources and the running upgrade
		/// of the channel; the answer comes back as PAYGEM_POPUP_PROMPT.
		/// </summary>
		public bool ShowBuildingPayPopup(List<CurrencyAmount> cost, ConstantTime time, string nameId, string actionId, List<string> boosterCategories, int upgradeChannel)
		{
			List<CurrencyAmount> missingCurrencies;
			bool hasCost = currencyManager.HasCurrency(cost, out missingCurrencies);
			BuildingUpgradeComponent busyUpgrade = constructor.GetActiveBuildingUpgrade(upgradeChannel);
			if (hasCost && busyUpgrade == null)
				return false;

			int gemCost = GetMissingCurrenciesGemCost(missingCurrencies);
			if (busyUpgrade != null)
				gemCost += gameplay.GetComponent<GemConverterComponent>().ConvertTimeToGemWithCostReductionBooster(busyUpgrade.TimeRemaining, BoosterType.Upgrading, busyUpgrade.BoosterCategory, ConvertionType.Upgrades);

			DispatchPayGemsPopup(LocalizationManager.ResolveStringId("menu.MissingResourcesTitle"),
				GetNotEnoughResourcesText(actionId, nameId, gemCost), gemCost, missingCurrencies);
			return true;
		}

		/// <summary>
		/// Asks to pay a fixed gem amount. Returns false without a popup when nothing is to pay.
		/// </summary>
		public bool ShowPayGemPopup(int gemCost, string titleId, string message)
		{
			if (gemCost <= 0)
				return false;

			DispatchPayGemsPopup(LocalizationManager.ResolveStringId(titleId), message, gemCost, new List<CurrencyAmount>());
			return true;
		}

		/// <summary>
		/// Asks to pay the missing part of a troop or trap upgrade with gems. Returns false without
		/// a popup when the cost is held.
		/// </summary>
		public bool ShowUpgradeTroopPayGemPopup(List<CurrencyAmount> cost, string nameId, string actionId, List<string> boosterCategories)
		{
			return ShowMissingCostPayGemPopup(cost, nameId, actionId);
		}

		/// <summary>
		/// Asks to pay the missing part of a hero upgrade with gems. Returns false without a popup
		/// when the cost is held.
		/// </summary>
		public bool ShowUpgradeHeroPayGemPopup(List<CurrencyAmount> cost, string nameId, string actionId)
		{
			return ShowMissingCostPayGemPopup(cost, nameId, actionId);
		}

		/// <summary>
		/// Asks to pay the missing part of a card pack with gems. Returns false without a popup
		/// when the cost is held.
		/// </summary>
		public bool ShowCardCraftingPayGemPopup(List<CurrencyAmount> cost)
		{
			return ShowMissingCostPayGemPopup(cost, "menu.CardPackLabel", "menu.CraftWord");
		}

		/// <summary>
		/// Asks to pay the salvage of the walls in the way of a construction. resourcesCost holds
		/// Gold, Wood, Stone and Iron; the popup lists the part not held, and the gem price is the
		/// one the caller gives.
		/// </summary>
		public void ShowSalvageResourcesPopup(int[] resourcesCost, int gemCost)
		{
			BuildPhaseComponent buildPhase = gameplay.GetComponent<BuildPhaseComponent>();
			string message = buildPhase != null ? LocalizationManager.ResolveStringId(buildPhase.SalvageGemPopupMsgId) : "";
			List<CurrencyAmount> missingCurrencies;
			currencyManager.HasCurrency(currencyManager.ResourcesToCurrency(resourcesCost), out missingCurrencies);

			DispatchPayGemsPopup(LocalizationManager.ResolveStringId("menu.MissingResourcesTitle"), message, gemCost, missingCurrencies);
		}

		/// <summary>
		/// Asks to pay the missing part of an attack cost with gems. Returns false without a popup
		/// when nothing is missing, so the attack goes ahead.
		/// </summary>
		public bool ShowPayAttackCostPopup(List<CurrencyAmount> missingCurrencies)
		{
			if (missingCurrencies == null || missingCurrencies.Count == 0)
				return false;

			int gemCost = GetMissingCurrenciesGemCost(missingCurrencies);
			DispatchPayGemsPopup(LocalizationManager.ResolveStringId("menu.MissingResourcesTitle"),
				LocalizationManager.ResolveStringId("menu.NotEnoughResourceMsg"), gemCost, missingCurrencies);
			return true;
		}

		/// <summary>
		/// Asks to skip the timers of every camp in training for their summed gem price. On a
		/// confirming answer each camp runs its own skip command, which checks and spends the gems.
		/// </summary>
		private void ShowSkipReinforceTimerPopup()
		{
			var trainingGrounds = Scene.EnumerateActiveComponents<TrainingGroundComponent>().Where(x => x.InTraining).ToList();
			int gemCost = SkipAllTroopTimersCost;
			if (trainingGrounds.Count == 0)
				return;

			object skipListener = null;
			skipListener = AddEventListener("SKIP_TIMER_PROMPT", new Action<Dictionary<string, object>>(answer =>
			{
				RemoveEventListener(skipListener);
				if ((bool)answer["result"])
				{
					foreach (var trainingGround in trainingGrounds.Where(x => x.InTraining))
						trainingGround.SkipTimerCommand();
				}
			}));

			DispatchPayGemsPopup(LocalizationManager.ResolveStringId("menu.SkipTimer"),
				LocalizationManager.ResolveStringId("menu.TrainWord") + " " + LocalizationManager.ResolveStringId("menu.TroopsLabel"), gemCost, new List<CurrencyAmount>(), "SKIP_TIMER_PROMPT");
		}

		private bool ShowMissingCostPayGemPopup(List<CurrencyAmount> cost, string nameId, string actionId)
		{
			List<CurrencyAmount> missingCurrencies;
			if (currencyManager.HasCurrency(cost, out missingCurrencies))
				return false;

			int gemCost = GetMissingCurrenciesGemCost(missingCurrencies);
			DispatchPayGemsPopup(LocalizationManager.ResolveStringId("menu.MissingResourcesTitle"),
				GetNotEnoughResourcesText(actionId, nameId, gemCost), gemCost, missingCurrencies);
			return true;
		}

		private string GetNotEnoughResourcesText(string actionId, string nameId, int gemCost)
		{
			return LocalizationManager.FormatString("menu.NotEnoughResourcesConfirm", LocalizationManager.ResolveStringId(actionId),
				LocalizationManager.ResolveStringId(nameId), gemCost, GetGemNameString(gemCost));
		}

		/// <summary>
		/// Gem value of a shortfall: resources go through the gem converter, gems count as they are.
		/// Other currencies cannot be bought with gems and add nothing.
		/// </summary>
		private int GetMissingCurrenciesGemCost(List<CurrencyAmount> missingCurrencies)
		{
			List<CurrencyAmount> others;
			int[] missingResources;
			currencyManager.ExtractResourceCurrency(missingCurrencies, out others, out missingResources);
			return gameplay.GetComponent<GemConverterComponent>().ConvertResourceToGem(missingResources) + others.Where(x => x.Currency == "Gem").Sum(x => x.Amount);
		}

		/// <summary>
		/// Shows the pay-gems popup with the fields the goblin's popup uses. The menu answers with
		/// function (PAYGEM_POPUP_PROMPT unless given) to the caller's listener.
		/// </summary>
		private void DispatchPayGemsPopup(string title, string message, int gemCost, List<CurrencyAmount> missingCurrencies, string function = "PAYGEM_POPUP_PROMPT")
		{
			DispatchEvent("SHOW_PAYGEMS_POPUP", new
			{
				title = title,
				message = message,
				function = function,
				button = currencyManager.CurrencyToFlashButton(new CurrencyAmount { Currency = "Gem", Amount = gemCost }),
				resources = currencyManager.CurrencyToFlashResources(missingCurrencies),
				canClose = true,
				showTimer = false,
				showDiscount = false
			});

			int[] missingResources = currencyManager.CurrencyToResources(missingCurrencies);
			if (missingResources.Any(x => x > 0))
				resources.CRMResourcesItemNotEnough(missingResources);
		}
	}
}
