using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
	/// <summary>
	/// One item of the offline store configuration: its name, the quantity sold and its billing
	/// methods. A promotion shows as a replaced quantity or replaced prices (the values before the
	/// promotion).
	/// </summary>
	public class OfflineStoreItem
	{
		public string Name { get; private set; }
		public int Quantity { get; private set; }
		public int? ReplacedQuantity { get; private set; }
		private List<OfflineStoreBillingMethod> billingMethods = new List<OfflineStoreBillingMethod>();
		public IReadOnlyList<OfflineStoreBillingMethod> BillingMethods { get { return billingMethods.AsReadOnly(); }}

		public bool HasPromo
		{
			get { return ReplacedQuantity.HasValue || billingMethods.Any(x => x.ReplacedPrices.Count > 0); }
		}

		public OfflineStoreItem(){}

		/// <summary>
		/// Reads name, quantity, replaced_quantity and billing_methods. The name is required;
		/// billing methods that fail to parse are skipped.
		/// </summary>
		public bool Parse(JsonValue jsonItem)
		{
			if (!jsonItem.TryGetValue<string>(out string parsedName, "name"))
			{
				return false;
			}

			Name = parsedName;
			Quantity = jsonItem.SafeGetValue<int>("quantity", 1);
			ReplacedQuantity = jsonItem.TryGetValue<int>(out int parsedReplacedQuantity, "replaced_quantity") ? parsedReplacedQuantity : (int?)null;

			billingMethods.Clear();
			foreach (JsonValue jsonBillingMethod in jsonItem.GetValue("billing_methods"))
			{
				OfflineStoreBillingMethod billingMethod = new OfflineStoreBillingMethod();
				if (billingMethod.Parse(jsonBillingMethod))
				{
					billingMethods.Add(billingMethod);
				}
			}

			return true;
		}

		/// <summary>
		/// The first price in the currency over all billing methods, or null when none has one.
		/// </summary>
		public double? GetPrice(string currency)
		{
			return FindPrice(billingMethods.SelectMany(x => x.ItemPrices), currency);
		}

		/// <summary>
		/// The first replaced (pre-promotion) price in the currency, or null when none has one.
		/// </summary>
		public double? GetReplacedPrice(string currency)
		{
			return FindPrice(billingMethods.SelectMany(x => x.ReplacedPrices), currency);
		}

		private static double? FindPrice(IEnumerable<OfflineStoreItemPrice> prices, string currency)
		{
			foreach (OfflineStoreItemPrice price in prices)
			{
				if (price.Currency == currency)
				{
					return price.Price;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// A price in one currency.
	/// </summary>
	public class OfflineStoreItemPrice
	{
		public string Currency { get; private set; }
		public double Price { get; private set; }

		public OfflineStoreItemPrice(){}

		/// <summary>
		/// Reads currency and price; both are required.
		/// </summary>
		public bool Parse(JsonValue jsonPrice)
		{
			if (!jsonPrice.TryGetValue<string>(out string parsedCurrency, "currency") ||
			    !jsonPrice.TryGetValue<double>(out double parsedPrice, "price"))
			{
				return false;
			}

			Currency = parsedCurrency;
			Price = parsedPrice;
			return true;
		}
	}
}
