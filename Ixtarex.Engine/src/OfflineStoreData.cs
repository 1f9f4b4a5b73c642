/*
 * Holds the item list and optional promotion of the offline store, parsed from a store
 * configuration JSON. Parse replaces all items from the prices array. When a non-null promotion
 * object is present, it also builds OfflinePromoData, whose remaining time is measured against the
 * timestamp of the scene commander. Find looks up an item by name.
 */
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	public class OfflinePromoData
	{
		public DateTime EndTime { get; private set; }
		/// <summary>
		/// This is not clamped: once the commander's time passes EndTime, the value becomes
		/// negative.
		/// </summary>
		public TimeSpan RemainingTime { get { return EndTime - scene.Commander.TimeStamp;}}
		public string Description { get; private set; }

		private Scene scene;
		public OfflinePromoData(Scene scene, DateTime endTime, string description)
		{
			this.scene = scene;
			EndTime = endTime;
			Description = description;
		}
	}

	public class OfflineStoreData 
	{
		public IReadOnlyList<OfflineStoreItem> Items { get { return items.AsReadOnly(); }}
		[DoNotSerialize]
		public OfflinePromoData PromoData { get; private set;}
		public bool HasPromo { get { return PromoData != null;}}
		private Scene scene;
		private List<OfflineStoreItem> items;
		
		public OfflineStoreData(Scene scene) 
		{
			this.scene = scene;
			items = new List<OfflineStoreItem>(); 
		}
		public bool Parse(JsonValue OfflineStoreConfiguration)
		{
			items.Clear ();
			foreach(JsonValue jsonItem in OfflineStoreConfiguration["prices"]) 
			{
				OfflineStoreItem currentItem = new OfflineStoreItem();
				// The item is added whatever its Parse reports, so malformed entries still appear
				// in Items.
				currentItem.Parse(jsonItem);
				items.Add(currentItem);
			}
			
			JsonValue promoPrices = OfflineStoreConfiguration.GetValue("promotion");
			OfflinePromoData offlineStorePromoData;

			if (promoPrices != null && !promoPrices.IsNull())
			{
				SerializerJson serializer = new SerializerJson();
				
				DateTime startDate = (DateTime)serializer.ReadValue(promoPrices.SafeGetValue<string>("start_date", null), Template.dateTimeType);
				DateTime endDate = (DateTime)serializer.ReadValue(promoPrices.SafeGetValue<string>("end_date", null), Template.dateTimeType);
				string promoDescription = promoPrices.SafeGetValue<string>("description", null);
				offlineStorePromoData = new OfflinePromoData(scene, endDate, promoDescription);
				PromoData = offlineStorePromoData;
			}
			
			return true;
		}
        
		/// <summary>
		/// Returns the first item whose name matches exactly; on a miss, the ref argument is left
		/// as the caller passed it.
		/// </summary>
		public bool Find(ref OfflineStoreItem item, string name)
		{
			foreach(OfflineStoreItem currentItem in items)
			{
				if(currentItem.Name == name)
				{
					item = currentItem;
					return true;
				}
			}
			
			return false;
		}
		
	}
}
