/*
 * Routes named currency amounts to the components that store them, and adds, checks, removes and
 * reads those amounts for one player. Names that parse as ResourcesComponent.ResourceType are
 * resources; resource amounts go through a four-slot int array, where a slot's index is the type's
 * integer value. Names containing "Token_" go to TokenComponent, and other known names go through
 * a switch to the profile, card deck, VIP, clan, pet or vanguard component. Each public method
 * uses the player components cached at start, or those of the player argument when one is given.
 * RemoveCurrency deducts only after HasCurrency finds nothing missing, and outside the Build
 * mission phase it records resource payments in PaidInNonBuildPhase instead of removing stock, and
 * later checks and reads subtract that record.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	/// <summary>
	/// Resources found on this component's own object, with the player-side stores looked up once
	/// at start as defaults for calls made without a player argument.
	/// </summary>
	[ComponentAttribute("Game Specific/Meta/Currency Manager", false)]
	[KeepInHeadlessModeAttribute(true)]
	class CurrencyManagerComponent : Component
	{
		/// <summary>
		/// Taken from this object rather than from a player, so the Build-phase stock changes in
		/// AddCurrency, RemoveCurrency and GetCurrencyAmount act on it even when a player argument
		/// is passed.
		/// </summary>
		ResourcesComponent					resourcesComponent;

		/// <summary>
		/// Filled in OnStart from the scene's player. If Scene.GetPlayer returns null these stay
		/// unset, and the methods then reach the player stores only through their player argument.
		/// </summary>
		PlayerProfileComponent				playerProfile;
		CardDeckComponent					cardDeck;
		VIPComponent						vip;
		PetManagerComponent					petManager;
		ClanComponent						clanProfile;
		VanguardComponent					vanguard;
		TokenComponent						token;

		public override void OnStart()
		{
			base.OnStart();
			// Read before the player check so it is set even when the scene has no player.
			resourcesComponent = GetComponent<ResourcesComponent>();

			var player = Scene.GetPlayer(false);
			if (player != null)
			{
				playerProfile = player.GetComponent<PlayerProfileComponent>();
				cardDeck = player.GetComponent<CardDeckComponent>();
				vip = player.GetComponent<VIPComponent>();
				petManager = player.GetComponent<PetManagerComponent>();
				clanProfile = player.GetComponent<ClanComponent>();
				vanguard = player.GetComponent<VanguardComponent>();
				token = player.GetComponent<TokenComponent>();
			}
		}

		public List<CurrencyAmount> AddCurrency(List<CurrencyAmount> currencyToAdd, GameObject source = null, GameObject player = null, bool shouldPlaySound = true)
		{
			/* TAG:[MP-PLAYER-MANAGER] Notes:
			 * This function is used by the combat functionality (scripts played from base / mines etc)
			 * They are used in single player, or in raid/defend mode, when we always have the combat player 
			 * set.
			 * 
			 * We are using the "player" parameter to perform the needed actions for the combat player 
			 * because every scene has combat players, while not every scenes (base mode) has local players
			 * 
			 */
			var    targetPlayerProfile = playerProfile;
			// Start from the cached defaults and replace all seven stores together when a player
			// is given, so one call never mixes two players' components.
			var    targetCardDeck = cardDeck;
			var    targetVIP = vip;
			var    targetClanProfile = clanProfile;
			var	   targetPetManager = petManager;
			var	   targetVanguard = vanguard;
			var targetToken = token;
			if (player != null) {
				targetPlayerProfile = player.GetComponent<PlayerProfileComponent>();
				targetCardDeck = player.GetComponent<CardDeckComponent>();
				targetVIP = player.GetComponent<VIPComponent>();
				targetClanProfile = player.GetComponent<ClanComponent>();
				targetPetManager = player.GetComponent<PetManagerComponent>();
				targetVanguard = player.GetComponent<VanguardComponent>();
				targetToken = player.GetComponent<TokenComponent>();
			}


			// One entry per currency actually handled, holding the amount credited. A name that
			// matches no branch below is neither applied nor added here.
			List<CurrencyAmount> resources = new List<CurrencyAmount>();
			currencyToAdd.Combine();
			foreach (var currency in currencyToAdd)
			{
				ResourcesComponent.ResourceType resource;
				// Enum.TryParse in this form is case-sensitive, so "Gold" takes the resource path
				// while "gold" falls through to the token check and the switch.
				if (Enum.TryParse(currency.Currency, out resource))
				{
					//if it is our player profile then we update our stock
					//else if the currency reward is for another player profile update his loot
					if (targetPlayerProfile == playerProfile)
					{
						// The reported amount is what AddResources returns, which can differ from
						// the amount requested.
						var reward = resourcesComponent.AddResources(resource, currency.Amount, source, shouldPlaySound);
						resources.Add(new CurrencyAmount { Currency = currency.Currency, Amount = reward });
					}
					else
					{
						int index = (int)resource;
						// Space left for this player's loot is capacity minus saved stock minus
						// what was already looted, e.g. capacity 1000, saved 700, looted 200 gives
						// 100. The requested amount is credited up to that space, and never below
						// zero.
						var space = Math.Max(0, Math.Min(currency.Amount, targetPlayerProfile.LastSavedResourcesCapacity[index] - (targetPlayerProfile.LastSavedResourcesAmount[index] + targetPlayerProfile.LootedResources[index])));
						// The loot array is indexed by the enum's integer value, the same index
						// used for the capacity and saved-amount arrays above.
						targetPlayerProfile.LootedResources[index] += space;
						resources.Add(new CurrencyAmount { Currency = currency.Currency, Amount = space });
					}
					
				}
				else if (currency.Currency.Contains("Token_"))
				{
					targetToken.AddTokens(currency, source);
					// Reported at the requested amount; what AddTokens actually applied is not
					// read back.
					resources.Add(new CurrencyAmount { Currency = currency.Currency, Amount = currency.Amount });
				}
				else
				{
					switch (currency.Currency)
					{
						case "Gem": targetPlayerProfile.AddGems(currency.Amount, source); resources.Add(new CurrencyAmount { Currency = "Gem", Amount = currency.Amount }); break;
						case "MagicDust": targetCardDeck.AddMagicDust(currency.Amount); resources.Add(new CurrencyAmount { Currency = "MagicDust", Amount = currency.Amount }); break;
						case "ShadowGlue": targetCardDeck.AddShadowGlue(currency.Amount); resources.Add(new CurrencyAmount { Currency = "ShadowGlue", Amount = currency.Amount }); break;
						case "Crown": targetVIP.AddCrowns(currency.Amount); resources.Add(new CurrencyAmount { Currency = "Crown", Amount = currency.Amount }); break;
						case "Map": targetClanProfile.AddMapPieces(currency.Amount); resources.Add(new CurrencyAmount { Currency = "Map", Amount = currency.Amount }); break;
						case "RockOrb": case "WaterOrb": case "FireOrb": case "WindOrb": case "LightOrb": case "DarkOrb": targetPetManager.AddOrbs(currency); resources.Add(new CurrencyAmount { Currency = currency.Currency, Amount = currency.Amount }); break;
						case "Brick": targetVanguard.AddBricks(currency.Amount, source, shouldPlaySound); resources.Add(new CurrencyAmount { Currency = currency.Currency, Amount = currency.Amount }); break;
						case "Food": targetVanguard.AddFood(currency.Amount, source, shouldPlaySound); resources.Add(new CurrencyAmount { Currency = currency.Currency, Amount = currency.Amount }); break;
						case "VanguardDust": targetVanguard.AddVanguardDust(currency.Amount, source); resources.Add(new CurrencyAmount { Currency = currency.Currency, Amount = currency.Amount }); break;
					}
				}
			}
			return resources;
		}

		/// <summary>
		/// Convenience overload for callers that only need the yes/no answer and discard the
		/// shortfall list.
		/// </summary>
		public bool HasCurrency(List<CurrencyAmount> cost, GameObject player = null, bool ignorePaidInNonBuildPhase = false)
		{
			List<CurrencyAmount> missingCurrency;
			return HasCurrency(cost, out missingCurrency, player, ignorePaidInNonBuildPhase);
		}

		/// <summary>
		/// Returns true when missingCurrency ends empty. Each entry in missingCurrency is a
		/// shortfall, that is, the cost minus what is available, never the full cost.
		/// </summary>
		public bool HasCurrency(List<CurrencyAmount> cost, out List<CurrencyAmount> missingCurrency, GameObject player = null, bool ignorePaidInNonBuildPhase = false)
		{
			var targetPlayerProfile = playerProfile;
			var targetCardDeck = cardDeck;
			var targetVIP = vip;
			var targetClanProfile = clanProfile;
			var targetPetManager = petManager;
			var targetVanguard = vanguard;
			var 	targetToken = token;
			if (player != null) {
				targetPlayerProfile = player.GetComponent<PlayerProfileComponent> ();
				targetCardDeck = player.GetComponent<CardDeckComponent> ();
				targetVIP = player.GetComponent<VIPComponent> ();
				targetClanProfile = player.GetComponent<ClanComponent> ();
				targetPetManager = player.GetComponent<PetManagerComponent> ();
				targetVanguard = player.GetComponent<VanguardComponent> ();
				targetToken = player.GetComponent<TokenComponent> ();
			}
		
			cost.Combine ();

			missingCurrency = new List<CurrencyAmount>();
			List<CurrencyAmount> nonResourceCurrency;
			int[] resourceCost;
			// Splits the cost into a per-type resource array and a list of everything else, and
			// the two parts are checked separately below.
			ExtractResourceCurrency(cost, out nonResourceCurrency, out resourceCost);
			// The resource loop runs only when at least one resource type has a positive cost.
			if (resourceCost.Any(x => x > 0))
			{
				int[] missingResources = new int[resourceCost.Length];
				bool anyMissing = false;
				var lastKnownResources = targetPlayerProfile.GetLastKnownResourcesAmount();
				for (int i = 0; i < resourceCost.Length; i++)
				{
					// Array position i is read as the ResourceType whose integer value is i,
					// matching the layout of LootedResources and the last known amounts.
					var type = (ResourcesComponent.ResourceType)i;
					var currencyPaidInNonBuildPhase = targetPlayerProfile.PaidInNonBuildPhase.FirstOrDefault(x => x.Currency == type.ToString());
					int paidInNonBuildPhase = 0;
					if (!ignorePaidInNonBuildPhase)
						paidInNonBuildPhase =  currencyPaidInNonBuildPhase != null ? currencyPaidInNonBuildPhase.Amount : 0;
					// Available resource is looted plus last known minus what was already paid
					// outside the Build phase. Example: looted 50, last known 300, paid 100 and
					// cost 300 give 250 available, so 50 is recorded as missing.
					if (targetPlayerProfile.LootedResources[i] + lastKnownResources[i] - paidInNonBuildPhase < resourceCost[i])
					{
						missingResources[i] = resourceCost[i] - (targetPlayerProfile.LootedResources[i] + lastKnownResources[i] - paidInNonBuildPhase);
						anyMissing = true;
					}
				}
				if (anyMissing)
				{
					// ResourcesToCurrency keeps only positive slots, so types with enough stock
					// add nothing.
					missingCurrency.AddRange(ResourcesToCurrency(missingResources));
				}
			}
			foreach (var curr in nonResourceCurrency)
			{
				if (curr.Currency.Contains("Token_"))
				{
					if (!targetToken.HasTokens(curr))
					{
						// The shortfall is computed from GetTokens only after HasTokens says the
						// amount is not covered.
						var tokensAvailable = targetToken.GetTokens(curr.Currency);
						missingCurrency.Add(new CurrencyAmount() { Currency = curr.Currency, Amount = curr.Amount - tokensAvailable });
					}
				}
				else
				switch (curr.Currency)
				{
					case "Gem":
						if (targetPlayerProfile.Gems < curr.Amount)
						{
							missingCurrency.Add(new CurrencyAmount() { Currency = "Gem", Amount = curr.Amount - targetPlayerProfile.Gems });
						}
						break;
					case "MagicDust":
						if (targetCardDeck.MagicDust < curr.Amount)
						{
							missingCurrency.Add(new CurrencyAmount() { Currency = "MagicDust", Amount = curr.Amount - targetCardDeck.MagicDust });
						}
						break;
					case "Crown":
						if (targetVIP.Crowns < curr.Amount)
						{
							missingCurrency.Add(new CurrencyAmount() { Currency = "Crown", Amount = curr.Amount - targetVIP.Crowns });
						}
						break;
					case "Map":
						if (targetClanProfile.GetMapPieces() < curr.Amount)
						{
							missingCurrency.Add(new CurrencyAmount() { Currency = "Map", Amount = curr.Amount - targetClanProfile.GetMapPieces() });
						}
						break;
					case "RockOrb": case "WaterOrb": case "FireOrb": case "WindOrb": case "LightOrb": case "DarkOrb":
						if (!targetPetManager.HasOrbs(curr))
						{
							// An orb kind with no entry in the Orbs dictionary counts as zero
							// held, so the whole requested amount is missing.
							var orbsAvailable = targetPetManager.Orbs.ContainsKey(curr.Currency) ? targetPetManager.Orbs[curr.Currency] : 0;
							missingCurrency.Add(new CurrencyAmount() { Currency = curr.Currency, Amount = curr.Amount - orbsAvailable });
						}
						break;
					case "Brick":
						if (targetVanguard.Bricks < curr.Amount)
						{
							missingCurrency.Add(new CurrencyAmount() { Currency = curr.Currency, Amount = curr.Amount - targetVanguard.Bricks });
						}
						break;
					case "Food":
						if (targetVanguard.Food < curr.Amount)
						{
							missingCurrency.Add(new CurrencyAmount() { Currency = curr.Currency, Amount = curr.Amount - targetVanguard.Food });
						}
						break;
					case "VanguardDust":
						if (targetVanguard.VanguardDust < curr.Amount)
						{
							missingCurrency.Add(new CurrencyAmount() { Currency = curr.Currency, Amount = curr.Amount - targetVanguard.VanguardDust });
						}
						break;
					case "ShadowGlue":
						if (targetCardDeck.ShadowGlue < curr.Amount)
						{
							missingCurrency.Add(new CurrencyAmount() { Currency = curr.Currency, Amount = curr.Amount - targetCardDeck.ShadowGlue });
						}
						break;
				}
			}
			missingCurrency.Combine();
			return missingCurrency.Count == 0;
		}

		/// <summary>
		/// Returns true and deducts only when HasCurrency, given the same player and flag, finds
		/// nothing missing. On false nothing is changed.
		/// </summary>
		public bool RemoveCurrency(List<CurrencyAmount> cost, GameObject player = null, bool ignorePaidInNonBuildPhase = false)
		{
			// Resolved again here because the deductions below need the same player's stores that
			// HasCurrency checked.
			var targetPlayerProfile = playerProfile;
			var targetCardDeck = cardDeck;
			var targetVIP = vip;
			var targetClanProfile = clanProfile;
			var targetPetManager = petManager;
			var targetVanguard = vanguard;
			var 	targetToken = token;
			if (player != null) {
				targetPlayerProfile = player.GetComponent<PlayerProfileComponent> ();
				targetCardDeck = player.GetComponent<CardDeckComponent> ();
				targetVIP = player.GetComponent<VIPComponent> ();
				targetClanProfile = player.GetComponent<ClanComponent> ();
				targetPetManager = player.GetComponent<PetManagerComponent> ();
				targetVanguard = player.GetComponent<VanguardComponent> ();
				targetToken = player.GetComponent<TokenComponent> ();
			}

			List<CurrencyAmount> missingCurrencies;
			if (HasCurrency(cost, out missingCurrencies, player, ignorePaidInNonBuildPhase))
			{
				List<CurrencyAmount> nonResourceCurrency;
				int[] resourceCost;
				ExtractResourceCurrency(cost, out nonResourceCurrency, out resourceCost);
				// In the Build phase the resource cost leaves the local stock at once. In other
				// phases it is only appended to PaidInNonBuildPhase, which HasCurrency and
				// GetCurrencyAmount then subtract from the available amount.
				if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
				{
					resourcesComponent.RemoveResources(resourceCost);
				}
				else//we need to show to the player the cost even after the battle is finished
				{
					targetPlayerProfile.PaidInNonBuildPhase.AddRange(ResourcesToCurrency(resourceCost));
					targetPlayerProfile.PaidInNonBuildPhase.Combine();
				}
				// Each Remove call runs even when the cost holds none of that currency, because
				// Sum over an empty selection gives 0.
				targetPlayerProfile.RemoveGems(cost.Where(x => x.Currency == "Gem").Sum(x => x.Amount));
				targetCardDeck.RemoveMagicDust(cost.Where(x => x.Currency == "MagicDust").Sum(x => x.Amount));
				targetCardDeck.RemoveShadowGlue(cost.Where(x => x.Currency == "ShadowGlue").Sum(x => x.Amount));
				targetVIP.RemoveCrowns(cost.Where(x => x.Currency == "Crown").Sum(x => x.Amount));
				// Orbs are selected by name ending in "Orb" and passed as entries, not as a summed
				// total, because each orb kind is tracked separately.
				targetPetManager.RemoveOrbs(cost.Where(x => x.Currency.EndsWith("Orb")));
				targetVanguard.RemoveBricks(cost.Where(x => x.Currency == "Brick").Sum(x => x.Amount));
				targetVanguard.RemoveFood(cost.Where(x => x.Currency == "Food").Sum(x => x.Amount));
				targetVanguard.RemoveVanguardDust(cost.Where(x => x.Currency == "VanguardDust").Sum(x => x.Amount));
				targetToken.RemoveTokens(cost.Where(x => x.Currency.Contains("Token_")));
			}

			return missingCurrencies.Count == 0;
		}

		/// <summary>
		/// Resource names go into a four-slot array and every other entry is copied unchanged into
		/// listWithoutResources. Neither output is ever null, even for an empty input.
		/// </summary>
		public void ExtractResourceCurrency(List<CurrencyAmount> baseList, out List<CurrencyAmount> listWithoutResources, out int[] resources)
		{
			var resourceCurrency = new List<CurrencyAmount>();
			listWithoutResources = new List<CurrencyAmount>();
			baseList.Combine();
			foreach (var currency in baseList)
			{
				ResourcesComponent.ResourceType resource;
				if (Enum.TryParse(currency.Currency, out resource))
				{
					resourceCurrency.Add(currency);
				}
				else
				{
					listWithoutResources.Add(currency);
				}
			}
			resources = CurrencyToResources(resourceCurrency);
		}

		/// <summary>
		/// Slots are filled by exact name in the order Gold, Wood, Stone and Iron, and repeated
		/// names add up. Example: Gold 100, Wood 20 and Gold 5 give [105, 20, 0, 0].
		/// </summary>
		public int[] CurrencyToResources(List<CurrencyAmount> resourceCurrency)
		{
			return new int[] {	resourceCurrency.Where(x => x.Currency == "Gold").Sum(x => x.Amount),
								resourceCurrency.Where(x => x.Currency == "Wood").Sum(x => x.Amount),
								resourceCurrency.Where(x => x.Currency == "Stone").Sum(x => x.Amount),
								resourceCurrency.Where(x => x.Currency == "Iron").Sum(x => x.Amount) };
		}

		/// <summary>
		/// Reads the slot at each ResourceType's integer value and names the entry after that type.
		/// Example: [0, 50, 0, 0] gives one entry, for the type with value 1, with amount 50. Zero
		/// and negative slots are dropped.
		/// </summary>
		public List<CurrencyAmount> ResourcesToCurrency(int[] resources)
		{
			var listOfCurrency = new List<CurrencyAmount>();
			foreach (ResourcesComponent.ResourceType type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
			{
				if (resources[(int)type] > 0)
				{
					listOfCurrency.Add(new CurrencyAmount { Currency = type.ToString(), Amount = resources[(int)type] });
				}
			}
			return listOfCurrency;
		}

		/// <summary>
		/// Reports shortages through Scene.CRM.ItemNotEnough. Resource shortages are separated out
		/// and not reported, and Gem, Crown and Map have no case here.
		/// </summary>
		public void CRMCurrencyNotEnough(List<CurrencyAmount> missingCurrencies)
		{
			int[] missingResources;
			List<CurrencyAmount> missingNonResourceCurrency;
			ExtractResourceCurrency(missingCurrencies, out missingNonResourceCurrency, out missingResources);
			foreach (var curr in missingNonResourceCurrency)
			{
				if (curr.Currency.Contains("Token_"))
				{
					Scene.CRM.ItemNotEnough(curr.Currency);
				}
				else
					switch (curr.Currency)
				{
					case "FireOrb":
					case "RockOrb":
					case "WaterOrb":
					case "WindOrb":
					case "LightOrb":
					case "DarkOrb":
						// Orb names are sent with an "Orb_" prefix, while tokens and the other
						// listed items go by their own names.
						Scene.CRM.ItemNotEnough("Orb_" + curr.Currency);
						break;
					case "ShadowGlue":
					case "MagicDust":
					case "Brick":
					case "Food":
					case "VanguardDust":
						Scene.CRM.ItemNotEnough(curr.Currency);
						break;
				}
			}
		}

		public object CurrencyToFlashButton(CurrencyAmount currency, GameObject player = null)
		{
			// hasEnough checks this one currency alone through HasCurrency, so amounts already
			// paid outside the Build phase count against it.
			return new { currency = currency.Currency.ToLower(), amount = currency.Amount, hasEnough = HasCurrency(new List<CurrencyAmount>() { currency }, player) };
		}

		public List<object>	CurrencyToFlashResources(List<CurrencyAmount> currencies, GameObject player = null)
		{
			// Unlike CurrencyToFlashButton, amount here is wrapped in a nested object. Each entry
			// is checked on its own, so two items that are each affordable can both show hasEnough
			// even if their combined cost is not.
			return currencies.Select(x => new { currency = x.Currency.ToLower(), amount = new { amount = x.Amount }, hasEnough = HasCurrency(new List<CurrencyAmount>() { x }, player) }).Cast<object>().ToList();
		}

		/// <summary>
		/// Returns a new entry holding the player's current amount of the named currency. Unknown
		/// names come back with amount 0.
		/// </summary>
		public CurrencyAmount GetCurrencyAmount(string currencyName, GameObject player = null)
		{
			var targetPlayerProfile = playerProfile;
			var targetCardDeck = cardDeck;
			var targetVIP = vip;
			var targetClanProfile = clanProfile;
			var targetPetManager = petManager;
			var targetVanguard = vanguard;
			var 	targetToken = token;
			if (player != null) {
				targetPlayerProfile = player.GetComponent<PlayerProfileComponent> ();
				targetCardDeck = player.GetComponent<CardDeckComponent> ();
				targetVIP = player.GetComponent<VIPComponent> ();
				targetClanProfile = player.GetComponent<ClanComponent> ();
				targetPetManager = player.GetComponent<PetManagerComponent> ();
				targetVanguard = player.GetComponent<VanguardComponent> ();
				targetToken = player.GetComponent<TokenComponent> ();
			}

			// Taken from the profile's own object, and used only to read unclaimed bet rewards in
			// the non-Build resource case.
			var betManager = targetPlayerProfile.GetComponent<BetManagerComponent>();

			var currency = new CurrencyAmount { Amount = 0, Currency = currencyName };
			if (currency.Currency.Contains("Token_"))
			{
				currency.Amount = targetToken.GetTokens(currency.Currency);
			}
			else
				switch (currency.Currency)
			{
				case "Gem":
					currency.Amount = targetPlayerProfile.Gems;
					break;
				case "MagicDust":
					currency.Amount = targetCardDeck.MagicDust;
					break;
				case "ShadowGlue":
					currency.Amount = targetCardDeck.ShadowGlue;
					break;
				case "Crown":
					currency.Amount = targetVIP.Crowns;
					break;
				case "Map":
					currency.Amount = targetClanProfile.GetMapPieces();
					break;
				case "Brick":
					currency.Amount = targetVanguard.Bricks;
					break;
				case "Food":
					currency.Amount = targetVanguard.Food;
					break;
				case "VanguardDust":
					currency.Amount = targetVanguard.VanguardDust;
					break;
				case "RockOrb": case "WaterOrb": case "FireOrb": case "WindOrb": case "LightOrb": case "DarkOrb":
					currency.Amount = targetPetManager.GetOrbs(currency.Currency);
					break;
				// In the Build phase the live stock of the local ResourcesComponent is read, with
				// its Count cast to int. In other phases the amount is rebuilt from the profile's
				// saved state.
				case "Gold": case "Wood": case "Stone": case "Iron":
					ResourcesComponent.ResourceType type;
					if (Enum.TryParse(currency.Currency, out type))
					{
					if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
					{
						currency.Amount = (int)resourcesComponent.GetResource(type).Count;
					}
					else
					{
						// Rebuilt as last known minus already paid, plus looted, plus unclaimed
						// bet, battle and burned-card rewards of the same name. Example: last
						// known 500, paid 120, looted 80 and unclaimed rewards 40 give 500.
						var lastKnownResources = targetPlayerProfile.GetLastKnownResourcesAmount();
						currency.Amount = lastKnownResources[(int)type];
						var alreadyPaid = targetPlayerProfile.PaidInNonBuildPhase.FirstOrDefault(x => x.Currency == currency.Currency);
						if (alreadyPaid != null)
							currency.Amount -= alreadyPaid.Amount;

						currency.Amount += targetPlayerProfile.LootedResources[(int)type];
						currency.Amount += betManager.AllBetRewards.Concat(targetPlayerProfile.AllBattleRewards)
							.Where(x => !x.Claimed && x.GetRealName() == currency.Currency)
							.Sum(x => x.GetRealQuantityToReward(Scene, player));
						currency.Amount += targetCardDeck.RewardsEarnedInNonBuildPhaseFromBurningCards
							.Where(x => !x.Claimed && x.GetRealName() == currency.Currency)
							.Sum(x => x.GetRealQuantityToReward(Scene, player));
					}
					}
					break;
			}
			return currency;
		}
	}
}
