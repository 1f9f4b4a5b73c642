/*
 * Parses one billing method: a required name and type, then two arrays of item prices, one for
 * current prices and one for replaced prices, exposed as read-only views.
 */
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	public class OfflineStoreBillingMethod
	{
		public string Name { get; private set; }
		public string Type { get; private set; }
		/// <summary>
		/// These lists are never cleared, so each Parse call appends to what earlier calls added.
		/// </summary>
		private List<OfflineStoreItemPrice> itemPrices = new List<OfflineStoreItemPrice>();
		public IReadOnlyList<OfflineStoreItemPrice> ItemPrices { get { return itemPrices.AsReadOnly(); }}
		private List<OfflineStoreItemPrice> replacedPrices = new List<OfflineStoreItemPrice>();
		public IReadOnlyList<OfflineStoreItemPrice> ReplacedPrices { get { return replacedPrices.AsReadOnly(); }}

		public OfflineStoreBillingMethod(){}

		public bool Parse(JsonValue jsonBillingMethod)
		{
			// Both keys are required; if either is missing, nothing is assigned and no prices are
			// read.
			if(!jsonBillingMethod.TryGetValue<string>(out string ParsedName, "name") || 
			   !jsonBillingMethod.TryGetValue<string>(out string ParsedType, "type")) 
			{
				return false;
			}

			Name = ParsedName;
			Type = ParsedType;

			foreach(JsonValue jsonPrices in jsonBillingMethod.GetValue("price"))
			{
				OfflineStoreItemPrice offlineStoreItemPrice = new OfflineStoreItemPrice();
				// A price entry that fails to parse is skipped rather than failing the whole
				// method.
				if(offlineStoreItemPrice.Parse(jsonPrices))
				{
					itemPrices.Add(offlineStoreItemPrice);
				}
			}
			foreach(JsonValue jsonReplacedPrices in jsonBillingMethod.GetValue("replaced_price"))
			{
				OfflineStoreItemPrice offlineReplacedItemPrice = new OfflineStoreItemPrice();
				if(offlineReplacedItemPrice.Parse(jsonReplacedPrices))
				{
					replacedPrices.Add(offlineReplacedItemPrice);
				}
			}
            
			return true;
		}
	}
}
