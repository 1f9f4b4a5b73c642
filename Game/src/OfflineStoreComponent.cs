/*
 * Extensions derive prices and promo percentages from store items. The store component sells items
 * for crowns or, for league-tied VanguardChest items, for the item's first listed currency. The
 * public BuyItem checks funds and shows an error or a no-gems prompt when short; otherwise it
 * calls BuyItemRPC. BuyItemRPC passes through Command, records the purchase with CRM and runs the
 * private BuyItem. That method checks funds again, removes the currency, grants the item through
 * Give and reports spending to tracking when not headless.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	public class OfflineStoreBuyItemEvent
	{
		public readonly OfflineStoreItem StoreItem;

		public readonly int quantity;
	}

	public static class OfflineStoreDataSiegeEx
	{
		/// <summary>
		/// Gives the percentage change from from to to, truncated toward zero: from 200 to 150
		/// gives -25, and from 200 to 300 gives 50.
		/// </summary>
		public static int Variation(int from, int to)
		{
			float fromValue = (float)from;
			float toValue = (float)to;
			return (int)((toValue - fromValue) / fromValue * 100f);
		}

		/// <summary>
		/// The format string shows positive values with a plus sign, negatives with a minus, and
		/// zero as 0.
		/// </summary>
		public static string VariationStr(int from, int to)
		{
			return LocalizationManager.FormatString("menu.PercentageFormat", new object[]
			{
				OfflineStoreDataSiegeEx.Variation(from, to).ToString("+#;-#;0")
			});
		}

		public static int CrownPrice(this OfflineStoreItem item)
		{
			return item.CurrencyPrice("Crown");
		}

		public static int CurrencyPrice(this OfflineStoreItem item, string currency)
		{
			double? price = item.GetPrice(currency);
			// -1 means the item has no price in that currency; fractional prices are truncated.
			return (!price.HasValue) ? -1 : ((int)price.Value);
		}

		public static int? ReplacedCrownPrice(this OfflineStoreItem item)
		{
			return item.ReplacedCurrencyPrice("Crown");
		}

		public static int? ReplacedCurrencyPrice(this OfflineStoreItem item, string currency)
		{
			double? replacedPrice = item.GetReplacedPrice(currency);
			return (!replacedPrice.HasValue) ? null : new int?((int)replacedPrice.GetValueOrDefault());
		}

		/// <summary>
		/// For promo items a price change outranks a quantity change. The replaced price and
		/// quantity are read with .Value, so promo items need both. Example: a replaced price of
		/// 200 and a price of 150 give -25.
		/// </summary>
		public static int Discount(this OfflineStoreItem item)
		{
			if (item.HasPromo)
			{
				int replacedPrice = item.ReplacedCrownPrice().Value;
				int price = item.CrownPrice();
				int replacedQuantity = item.ReplacedQuantity.Value;
				int quantity = item.Quantity;
				if (replacedPrice != price)
				{
					return OfflineStoreDataSiegeEx.Variation(replacedPrice, price);
				}
				if (replacedQuantity != quantity)
				{
					return OfflineStoreDataSiegeEx.Variation(replacedQuantity, quantity);
				}
			}
			return 0;
		}

		/// <summary>
		/// Keeps the discount of largest magnitude with its sign, and the earlier one on ties: -30
		/// wins over 20.
		/// </summary>
		public static int MaxDiscount(this OfflineStoreData data)
		{
			int result = 0;
			foreach (OfflineStoreItem current in data.Items)
			{
				int discount = OfflineStoreDataSiegeEx.Discount(current);
				if (Math.Abs(discount) > Math.Abs(result))
				{
					result = discount;
				}
			}
			return result;
		}
	}

	[Component("Offline Store")]
	[KeepInHeadlessMode(true)]
	public class OfflineStoreComponent : OfflineStoreBase
	{
		public OfflineStoreComponent()
		{
		}

		public override bool BuyItem(string name, int quantity)
		{
			OfflineStoreItem offlineStoreItem = null;
			if (base.Data.Find(ref offlineStoreItem, name))
			{
				// VanguardChest names end in a league number after the last underscore. A purchase
				// only proceeds when it matches the player's current league, e.g. a name ending in
				// _3 in league 3.
				if (offlineStoreItem.Name.Contains("VanguardChest"))
				{
					VanguardComponent component = PlayerProfileSceneExtentions.GetClientPlayer(base.Scene).GetComponent<VanguardComponent>();
					int league;
					if (int.TryParse(name.Split(new char[]
					{
						'_'
					}).Last<string>(), out league) && league == component.GetLeagueInfo().league)
					{
						CurrencyManagerComponent component2 = GameplaySceneExtentions.GetGameplay(base.Scene).GetComponent<CurrencyManagerComponent>();
						CurrencyAmount currencyAmount = new CurrencyAmount();
						currencyAmount.Currency = offlineStoreItem.BillingMethods[0].ItemPrices[0].Currency;
						currencyAmount.Amount = offlineStoreItem.CurrencyPrice(currencyAmount.Currency);
						if (component2.HasCurrency(new List<CurrencyAmount>
						{
							currencyAmount
						}, null, false))
						{
							this.BuyItemRPC(name, quantity);
							return true;
						}
						PlayerProfileComponent component3 = PlayerProfileSceneExtentions.GetClientPlayer(base.Scene).GetComponent<PlayerProfileComponent>();
						// Passes the shortfall, the price minus the profile's Gems, to the no-gems
						// prompt.
						component3.DispatchEventNoGems(currencyAmount.Amount - component3.Gems);
					}
				}
				else
				{
					VIPComponent component4 = PlayerProfileSceneExtentions.GetPlayer(base.Scene, false).GetComponent<VIPComponent>();
					// Only one unit's crown price is compared here; the quantity-scaled check
					// happens in the private BuyItem.
					if (offlineStoreItem.CrownPrice() <= component4.Crowns)
					{
						this.BuyItemRPC(name, quantity);
						return true;
					}
					HUDComponent component5 = GameplaySceneExtentions.GetGameplay(base.Scene).GetComponent<HUDComponent>();
					if (component5 != null)
					{
						component5.DispatchEvent("SHOW_ERROR_MESSAGE", new MultiReturn<string>("menu.NotEnoughCrowns"));
					}
				}
			}
			return false;
		}

		[RPC]
		public bool BuyItemRPC(string name, int quantity)
		{
			// When Command returns false the purchase stops here without touching the store data.
			if (!this.Command("BuyItemRPC", new object[]
			{
				name,
				quantity
			}))
			{
				return false;
			}
			if (base.Data != null)
			{
				OfflineStoreItem offlineStoreItem = null;
				if (base.Data.Find(ref offlineStoreItem, name))
				{
					base.Scene.CRM.OfflinePurchase(name, quantity);
					return this.BuyItem(offlineStoreItem, quantity);
				}
			}
			return false;
		}

		private bool BuyItem(OfflineStoreItem item, int quantity)
		{
			if (quantity <= 0)
			{
				return false;
			}
			if (item.Name.Contains("VanguardChest"))
			{
				VanguardComponent component = PlayerProfileSceneExtentions.GetClientPlayer(base.Scene).GetComponent<VanguardComponent>();
				int league;
				if (int.TryParse(item.Name.Split(new char[]
				{
					'_'
				}).Last<string>(), out league) && league == component.GetLeagueInfo().league)
				{
					CurrencyManagerComponent component2 = GameplaySceneExtentions.GetGameplay(base.Scene).GetComponent<CurrencyManagerComponent>();
					CurrencyAmount currencyAmount = new CurrencyAmount();
					currencyAmount.Currency = item.BillingMethods[0].ItemPrices[0].Currency;
					currencyAmount.Amount = item.CurrencyPrice(currencyAmount.Currency);
					List<CurrencyAmount> list = new List<CurrencyAmount>
					{
						currencyAmount
					};
					if (component2.HasCurrency(list, null, false))
					{
						component2.RemoveCurrency(list, null, false);
						this.Give(item, quantity);
						if (!base.Scene.Headless)
						{
							GameTrackingManagerComponent component3 = PlayerProfileSceneExtentions.GetPlayer(base.Scene, false).GetComponent<GameTrackingManagerComponent>();
							if (component3 != null)
							{
								component3.CurrencySpent("BUY_VANGUARD_CHEST", list, "VANGUARD_CHEST", 1, currencyAmount.Amount, 0, 0, 0, 0, null, 0, null);
							}
						}
						return true;
					}
				}
			}
			else
			{
				VIPComponent component4 = PlayerProfileSceneExtentions.GetPlayer(base.Scene, false).GetComponent<VIPComponent>();
				if (component4 != null)
				{
					// The total is computed in long so a large product cannot wrap. A price of
					// 50000 times a quantity of 100000 is 5000000000, above int.MaxValue, and is
					// rejected. A price of -1 from CurrencyPrice gives a negative total and is
					// rejected too.
					long totalPrice = (long)item.CrownPrice() * quantity;
					if (totalPrice >= 0L && totalPrice <= int.MaxValue && component4.Crowns >= totalPrice)
					{
						int price = (int)totalPrice;
						component4.RemoveCrowns(price);
						this.Give(item, quantity);
						GameTrackingManagerComponent component5 = PlayerProfileSceneExtentions.GetPlayer(base.Scene, false).GetComponent<GameTrackingManagerComponent>();
						if (!base.Scene.Headless && component5 != null)
						{
							component5.CurrencySpentCrowns(new CurrencyAmount
							{
								Currency = "Crown",
								Amount = price
							}, item.Name, quantity);
						}
						return true;
					}
				}
			}
			return false;
		}

		public void Give(string name, int quantity)
		{
			OfflineStoreItem offlineStoreItem = this.RetrieveStoreItem(name);
			if (offlineStoreItem != null)
			{
				this.Give(offlineStoreItem, quantity);
			}
		}

		private void Give(OfflineStoreItem item, int quantity)
		{
			// Grants quantity times the item's Quantity, and the rewards are claimed at once. For
			// VanguardChest items the trailing league segment is cut from the loot id, so
			// VanguardChest_3 loads loot VanguardChest.
			int totalQuantity = quantity * item.Quantity;
			string lootId = item.Name;
			if (lootId.Contains("VanguardChest"))
			{
				string[] parts = lootId.Split(new char[]
				{
					'_'
				});
				lootId = string.Join("_", parts.Take(parts.Length - 1));
			}
			IEnumerable<Reward> enumerable = Reward.CreateRewards(totalQuantity, lootId, "", Reward.FromType.Loot, base.Scene, null);
			foreach (Reward current in enumerable)
			{
				current.Claim(base.Scene, null, null);
			}
		}

		private OfflineStoreItem RetrieveStoreItem(string name)
		{
			OfflineStoreItem result = null;
			// In the editor with an offline room client, the item is built from JSON holding just
			// the name and quantity 1 instead of being looked up in Data.
			if (MainLoop.IsEditor && base.Scene.RoomClient.Offline)
			{
				result = new OfflineStoreItem();
				result.Parse(new JsonValue(new Dictionary<string, object>
				{
					{
						"item",
						name
					},
					{
						"quantity",
						1
					}
				}));
			}
			else
			{
				base.Data.Find(ref result, name);
			}
			return result;
		}

		public string LocalizeResourceName(string resource)
		{
			// Gem and MagicDust have fixed keys. Other names are parsed as a ResourceType and take
			// that resource's name id when the ResourcesComponent exists.
			string nameId = "";
			if (resource == "Gem")
			{
				nameId = "menu.GemNamePlural";
			}
			else if (resource == "MagicDust")
			{
				nameId = "menu.MagicDustName";
			}
			else
			{
				ResourcesComponent.ResourceType resourceType;
				if (Enum.TryParse<ResourcesComponent.ResourceType>(resource, out resourceType))
				{
					ResourcesComponent component = GameplaySceneExtentions.GetGameplay(base.Scene).GetComponent<ResourcesComponent>();
					if (component != null)
					{
						nameId = component.GetResource(resourceType).ResourceNameId;
					}
				}
			}
			return LocalizationManager.FormatString(nameId, new object[0]);
		}
	}
}
