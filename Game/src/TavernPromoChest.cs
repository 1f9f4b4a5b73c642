/*
 * Describes a timed promotional chest event that is never playable. Initialize lets the base event
 * read its own fields first, then reads the promo chance, the rewin flag, the one-time text and a
 * list of item and quantity pairs from the same JSON, and returns the base result unchanged.
 */
using System.Collections.Generic;
using System;
using Ixtarex.Engine;

namespace Game
{
	public class TavernPromoChest : TimeLimitedEvent
	{
		public static readonly string TemplateType = "CHEST";
		public override string GetTemplateType()
		{
			return TemplateType;
		}

		public override bool IsPlayable()
		{
			return false;
		}

		public int PromoChance { get; set; }
		public List<Tuple<string, int>> Items { get; set; }
		public bool IsRewinable { get; set; }
		public string OneTimeText { get; set; }
		
		public override bool Initialize(JsonValue data, Scene scene)
		{
			bool valid = base.Initialize(data, scene);

			// Missing keys fall back to their defaults: chance 0, rewinable true and an empty
			// one-time text.
			PromoChance = data.SafeGetValue<int>("promo_chance",0);
			IsRewinable = data.SafeGetValue<bool>("is_rewinable",true);
			OneTimeText = data.SafeGetValue<string>("promo_onetime", "");
			
			Items = new List<Tuple<string, int>>();
			JsonValue itemArray = data.GetValue("promo_items");
			// Each promo_items element becomes one (item, quantity) pair, in array order; an
			// element without item gives a null name, and one without quantity gives 0.
			foreach (JsonValue item in itemArray)
			{
				string itemName = item.SafeGetValue<string>("item",null);
				int quantity = item.SafeGetValue<int>("quantity",0);
				Items.Add(Tuple.Create(itemName, quantity));
			}

			return valid;
		}

	}
}
