/*
 * Holds a currency name with an integer amount and maps names to tracking identifiers and back.
 * TrackingName looks names up in one table; GetCurrencyFromTracking searches the same table by
 * value, then falls back to the player's token names.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	public class CurrencyAmount
	{
		public string Currency { get; set; }
		public int Amount { get; set; }
		/// <summary>
		/// Keyed by currency name; the reverse lookup searches it by value instead.
		/// </summary>
		private static readonly Dictionary<string, string> trackingCurrencies = new Dictionary<string, string>() { {
				"Gold",
				"SOFT_CURRENCY_1"
			}, {
				"Wood",
				"SOFT_CURRENCY_2"
			}, {
				"Stone",
				"SOFT_CURRENCY_3"
			}, {
				"Iron",
				"SOFT_CURRENCY_4"
			}, {
				"MagicDust",
				"SOFT_CURRENCY_5"
			}, {
				"Crown",
				"SOFT_CURRENCY_6"
			}, {
				"RockOrb",
				"SOFT_CURRENCY_7"
			}, {
				"WaterOrb",
				"SOFT_CURRENCY_8"
			}, {
				"FireOrb",
				"SOFT_CURRENCY_9"
			}, {
				"Map",
				"SOFT_CURRENCY_10"
			}, {
				"VanguardDust",
				"SOFT_CURRENCY_11"
			}, {
				"WindOrb",
				"SOFT_CURRENCY_12"
			}, {
				"LightOrb",
				"SOFT_CURRENCY_13"
			}, {
				"DarkOrb",
				"SOFT_CURRENCY_14"
			}, {
				"ShadowGlue",
				"SOFT_CURRENCY_15"
			}, {
				"Gem",
				"HARD_CURRENCY"
			}, {
				"Brick",
				""
			}
		};

		public static string GetCurrencyFromTracking(string trackingName, Scene scene)
		{
			// A miss yields the default pair, whose Key is null, e.g. "SOFT_CURRENCY_2" gives
			// "Wood" but "TOKEN_X" gives null.
			string currency = trackingCurrencies.FirstOrDefault(x => x.Value == trackingName).Key;
			if (currency != null)
				return currency;

			// Token names are resolved by the player's TokenComponent; without a player the
			// tracking name is returned unchanged.
			if (trackingName.Contains("TOKEN_"))
				return scene.GetPlayer(false) != null ? scene.GetPlayer(false).GetComponent<TokenComponent>().GetTokenNameFromTracking(trackingName) : trackingName;

			return trackingName;
		}

		public string TrackingName
		{
			get
			{
				// Unmapped names fall back to upper case, e.g. "Gold" gives "SOFT_CURRENCY_1" and
				// "Ruby" gives "RUBY".
				return trackingCurrencies.GetValueOrDefault(Currency, Currency.ToUpper());
			}
		}

		public CurrencyAmount()
		{
			Currency = string.Empty;
		}
	}
}
