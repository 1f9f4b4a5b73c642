/*
 * Troop upgrades paid through the gameplay currency manager, with a refund when an upgrade is
 * cancelled. StartUpgradeImmediately checks the upgrade conditions, leaving out the building,
 * chapter, warship and VIP requirements. It then charges the next cost: normally in currency, with
 * any shortfall converted to gems, or entirely in gems when instant. After the base class starts
 * the upgrade, it raises AssetUpgradePaid, and an instant upgrade is completed at once. Failed
 * payment checks call StopUpgrade before returning false.
 */
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Meta/Upgrade/Troops Upgrade", false), KeepInHeadlessMode(true)]
	public class TroopsUpgradeComponent : AssetUpgradeComponent
	{
		public TroopsUpgradeComponent()
		{
			BoosterCategory = new List<string>(){ "ReduceTroopUpgrade" };
			UpgradeChannel = (int)UpgradeChannels.WeaponUpgrade;
		}
		public override bool CancelUpgradeImmediately(bool refundCost)
		{
			GameObject gameplay = Scene.GetGameplay();
			if (gameplay == null)
				return false;
			// The refund is added only when the base cancel succeeded and a refund was requested.
			// A missing currency manager returns false even though the base cancel has already
			// run.
			bool ret = base.CancelUpgradeImmediately(refundCost);
			CurrencyManagerComponent currencyManager = gameplay.GetComponent<CurrencyManagerComponent>();
			if (currencyManager == null)
				return false;
			if (ret && refundCost)
				currencyManager.AddCurrency(RefundAmount, null, null, true);
			return ret;
		}

		public override bool StartUpgradeImmediately(bool useInstantGems)
		{
			GameObject gameplay = Scene.GetGameplay();
			if (gameplay == null)
				return false;
			CurrencyManagerComponent currencyManager = gameplay.GetComponent<CurrencyManagerComponent>();
			if (currencyManager == null)
				return false;
			UpgradeConditions ignore = UpgradeConditions.KeepLevelRequired | UpgradeConditions.BlacksmithLevelRequired
							| UpgradeConditions.BarrackLevelRequired | UpgradeConditions.AltarLevelRequired
							| UpgradeConditions.ChapterCompleted | UpgradeConditions.GuildWarshipLevelRequired | UpgradeConditions.VIPLevelRequired;
			if (!CanUpgrade(ignore))
			{
				StopUpgrade();
				return false;
			}

			List<CurrencyAmount> notEnoughCurrency = null;
			List<CurrencyAmount> paid = NextCost.Copy();
			GameObject player;
			int gemsPaid = 0;

			if (!useInstantGems)
			{
				if (!currencyManager.HasCurrency(paid, out notEnoughCurrency))
				{
					// paid keeps the cost minus notEnoughCurrency, and only notEnoughCurrency is
					// converted to gems below.
					paid = paid.Substract(notEnoughCurrency);
					player = Scene.GetPlayer(false);
					if (player != null)
					{
						PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();

						GemConverterComponent gemConverter = gameplay.GetComponent<GemConverterComponent>();
						gemsPaid = gemConverter.ConvertCurrencyToGem(notEnoughCurrency);

						// The gem balance and the remaining currency are both checked before
						// anything is removed, so a failed check takes nothing from the player.
						if (playerProfile != null && playerProfile.Gems >= gemsPaid && currencyManager.HasCurrency(paid))
						{
							currencyManager.RemoveCurrency(paid);
							playerProfile.RemoveGems(gemsPaid);
						}
						else
						{
							if (playerProfile != null)
								playerProfile.DispatchEventNoGems(gemsPaid - playerProfile.Gems);
							StopUpgrade();
							return false;
						}
					}
					else
					{
						StopUpgrade();
						return false;
					}
				}
				else if (!currencyManager.RemoveCurrency(paid))
				{
					StopUpgrade();
					return false;
				}

			}
			else
			{
				player = Scene.GetPlayer(false);
				if (player != null)
				{
					PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
					GemConverterComponent gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
					if (gemConverter != null)
						gemsPaid += gemConverter.ConvertInstantBuildCostToGem(paid, NextUpgradeTime, BoosterCategory);
					if (playerProfile.Gems < gemsPaid)
					{
						StopUpgrade();
						playerProfile.DispatchEventNoGems(gemsPaid - playerProfile.Gems);
						return false;
					}
					playerProfile.RemoveGems(gemsPaid);
				}
				else
				{
					StopUpgrade();
					return false;
				}
			}

			bool upgraded = base.StartUpgradeImmediately(useInstantGems);
			if (upgraded)
			{
				// Paid is what left the currency manager and GemsPaid the gems removed, reported
				// alongside the full NextCost.
				RaiseEvent(AssetUpgradePaid, new AssetUpgradePaidEventArgs() { Cost = NextCost, Paid = paid, Instant = useInstantGems, GemsPaid = gemsPaid, Upgrade = this });

				if (!useInstantGems)
					return upgraded;

				// An instant upgrade is completed right here, with the gem price recorded as the
				// timer skip cost. A normal upgrade has already returned after starting.
				CompleteUpgrade(new TimerSkippingInfos(TimerSkippingMethod.InstantGems, gemsPaid), false);
				return true;
			}
			return false;
		}
	}

}
