/*
 * Keeps one player's card collection and deck, the magic dust and shadow glue counters, and the
 * extra card capacity bought as temporary storage. OnStart applies the first table row and caches
 * the gameplay components that most methods then use. RearrangeDeck checks a proposed layout
 * against the cards currently held, passes it through Command, then calls BurnCards and
 * FusionCards before it replaces both lists. Outside the build phase, BurnCards saves the rewards
 * it creates and the burned types, and OnPostStart pays them out and raises OnCardsBurned in the
 * build phase of a Build mission. NativeGetCardDeckInfo builds the dictionary the HUD reads to
 * draw the deck screen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using JsonFx.Json;
using Ixtarex.Logs;

namespace Game
{
	[Component("Game Specific/Meta/Card Deck")]
	[KeepInHeadlessMode]
	internal class CardDeckComponent : PropertyTableComponent, IDeck
	{
		/// <summary>
		/// Holds one card instance by type. CardIsNewlyAdded starts true in both constructors and
		/// is cleared by RearrangeDeck and ClearNewInDeck.
		/// </summary>
		public class Card
		{
			public string CardType { get; private set; }

			public bool CardIsNewlyAdded { get; set; }

			public Card()
			{
				CardType = "";
				CardIsNewlyAdded = true;
			}

			public Card(string cardType)
			{
				CardType = cardType;
				CardIsNewlyAdded = true;
			}
		}

		/// <summary>
		/// Backing field, so that setting the maximum can also refresh the HUD, which shows it as
		/// the cards bar maximum.
		/// </summary>
		int maximumCardsInCollection = 0;

		public int MaximumCardsInCollection
		{
			get
			{
				return maximumCardsInCollection;
			}
			// Runs from the constructor too, where hud is still null, so UpdateHUD returns at
			// once.
			set
			{
				maximumCardsInCollection = value;
				UpdateHUD(false);
			}
		}

		public int MaximumCardsInDeck { get; set; }
		public int TemporaryStorage { get; set; }
		/// <summary>
		/// The single level that GetCardLevel returns, and so the level used to price burns and
		/// fusions of every card.
		/// </summary>
		public int CardLevel { get; set; }
		/// <summary>
		/// Collection and deck count together against capacity. RearrangeDeck assigns a new list
		/// here, so any reference kept to the old list stops seeing changes.
		/// </summary>
		public List<Card> CardCollection { get; set; }
		public List<Card> CardDeck { get; set; }
		public IEnumerable<Card> FullCardCollection { get { return CardCollection; } }
		public IEnumerable<Card> FullCardDeck { get { return CardDeck; } }

		public int MagicDust { get; private set; }
		[PrePoolBuild(1, 1)]
		public Template MagicDustCollectVFX { get; set; }
		/// <summary>
		/// Set in OnStart from the gameplay object. AddCardToCollection, RearrangeDeck and
		/// NativeGetCardDeckInfo use cardManager and currencyManager without a null test, so they
		/// expect OnStart to have found a gameplay object.
		/// </summary>
		CardManagerComponent cardManager = null;
		ResourcesComponent resources = null;
		CurrencyManagerComponent currencyManager = null;
		HUDComponent hud = null;

		/// <summary>
		/// Builds a new CurrencyAmount on each read, so changing the returned object does not
		/// change MagicDust.
		/// </summary>
		public CurrencyAmount Dust
		{
			get
			{
				return new CurrencyAmount() { Currency = "MagicDust", Amount = MagicDust };
			}
		}

		public int ShadowGlue { get; private set; }

		/// <summary>
		/// cardId is ignored, so every card type gets the same level.
		/// </summary>
		public int GetCardLevel(string cardId = null)
		{
			return CardLevel;
		}

		/// <summary>
		/// Adds without any limit. The collect effect spawns only when a source is given, the scene
		/// is not headless and a template is set.
		/// </summary>
		public void AddMagicDust(int qty, GameObject source = null)
		{
			MagicDust += qty;
			Scene.CRM.ItemAcquired("MagicDust");
			if (source != null && !Scene.Headless && MagicDustCollectVFX != null)
				Scene.Root.AddGameObject(MagicDustCollectVFX, source.WorldPosition);
		}

		/// <summary>
		/// CheatCommand decides whether the cheat runs; when it refuses, nothing changes and false
		/// is returned.
		/// </summary>
		[RPC]
		public bool AddMagicDustCheat(int qty)
		{
			if (!this.CheatCommand("AddMagicDustCheat", qty))
				return false;

			AddMagicDust(qty);
			return true;
		}

		[RPC]
		public bool AddCardCheat(string cardType)
		{
			if (!this.CheatCommand("AddCardCheat", cardType))
				return false;

			AddCardToCollection(cardType);
			return true;
		}

		/// <summary>
		/// Values of zero or less set the balance to 0. The profile's in-app magic dust is reset in
		/// either case.
		/// </summary>
		public void ResetMagicDust(int qty)
		{
			MagicDust = qty > 0 ? qty : 0;

			var profile = Scene.GetGlobalComponent<ProfileComponent>();
			profile.ResetIAPMagicDust();
		}

		/// <summary>
		/// Nothing here stops the balance from going below zero; HasDust is the check for enough
		/// dust. For a positive qty, the CRM gets ItemUsed if dust is left and ItemEmpty if the
		/// balance is zero or less. A qty of zero or less reports nothing.
		/// </summary>
		public void RemoveMagicDust(int qty)
		{
			MagicDust -= qty;
			if (qty > 0)
			{
				if (MagicDust > 0)
				{
					Scene.CRM.ItemUsed("MagicDust");
				}
				else
				{
					Scene.CRM.ItemEmpty("MagicDust");
				}
			}
		}

		[RPC]
		public bool AddShadowGlueCheat(int qty)
		{
			if (!this.CheatCommand("AddShadowGlueCheat", qty))
				return false;

			AddShadowGlue(qty);
			return true;
		}

		/// <summary>
		/// Refreshes the HUD because shadow glue is shown as its own bar.
		/// </summary>
		public void AddShadowGlue(int shadowGlueToAdd)
		{
			ShadowGlue += shadowGlueToAdd;
			Scene.CRM.ItemAcquired("ShadowGlue");
			UpdateHUD(false);
		}
		public void RemoveShadowGlue(int shadowGlueToRemove)
		{
			ShadowGlue -= shadowGlueToRemove;
			if (shadowGlueToRemove > 0)
			{
				if (ShadowGlue > 0)
				{
					Scene.CRM.ItemUsed("ShadowGlue");
				}
				else
				{
					Scene.CRM.ItemEmpty("ShadowGlue");
				}
			}

		}

		/// <summary>
		/// Sets the balance to qty by adding the difference. For example, a balance of 7 and qty 3
		/// give a = -4, and AddShadowGlue(-4) leaves 3. This still reports ItemAcquired and
		/// refreshes the HUD, and it returns true in every case.
		/// </summary>
		public bool ResetShadowGlue(int qty)
		{
			int a = qty - ShadowGlue;
			AddShadowGlue(a);
			return true;
		}

		/// <summary>
		/// Card types that have already raised OnUnlockCard through AddCardToCollection.
		/// </summary>
		[Browsable(false)]
		public List<string> AlreadyUnlockedCards { get; set; }
		/// <summary>
		/// Card types the player has seen. CardIsNew is true for a type only while it is missing
		/// from this list.
		/// </summary>
		[Browsable(false)]
		public List<string> AlreadyCheckedCards { get; set; }
		/// <summary>
		/// This list and the reward list below fill up in BurnCards outside the build phase, and
		/// OnPostStart empties them.
		/// </summary>
		public List<string> BurnedCardsInNonBuildPhase { get; private set; }
		public List<Reward> RewardsEarnedInNonBuildPhaseFromBurningCards { get; private set; }
		/// <summary>
		/// OnPostStart turns a nonzero value into a Gold CurrencyAmount before it builds rewards,
		/// then sets it back to 0.
		/// </summary>
		public int GoldEarnedInScoutPhaseFromBurningCards { get; private set; }
		public List<CurrencyAmount> CurrenciesEarnedInNonBuildPhaseFromBurningCards { get; private set; }

		public int NumberOfCardPacksCrafted { get; set; }
		public int NumberOfUltimateCardsCrafted { get; set; }
		public int NumberOfBurnedCards { get; set; }

		public delegate void OnCardsBurnedFunction(object sender, CardsBurnedEventArgs args);
		public event OnCardsBurnedFunction OnCardsBurned;

		public delegate void OnUnlockCardFunction(object sender, UnlockCardArgs args);
		public event OnUnlockCardFunction OnUnlockCard;

		public bool EnablePaidTemporaryStorage { get; set; }
		public int GemCostPerTemporaryStorageSpace { get; set; }

		/// <summary>
		/// Builds a new single-entry Gem list on each read. AddTemporaryStorage scales it by the
		/// slot count through Multiply.
		/// </summary>
		public List<CurrencyAmount> CostPerTemporaryStorageSpace
		{
			get
			{
				return new List<CurrencyAmount>() { new CurrencyAmount() { Currency = "Gem", Amount = GemCostPerTemporaryStorageSpace } };
			}
		}

		/// <summary>
		/// The collection is full when all cards, deck included, reach base capacity plus temporary
		/// storage, or exactly reach the hard limit. For example, with a maximum of 5, 2 storage
		/// slots and 4+3 cards, 7 &gt;= 7 makes it full.
		/// </summary>
		public bool CollectionFull
		{
			get
			{
				return (CardCollection.Count + CardDeck.Count >= MaximumCardsInCollection + TemporaryStorage) || CardCollection.Count + CardDeck.Count == MaximumNumberOfCardsWithTemporaryStorage;
			}
		}

		public bool CollectionEmpty
		{
			get
			{
				return (CardCollection.Count == 0 && CardDeck.Count == 0);
			}
		}

		public bool DeckFull
		{
			get
			{
				return CardDeck.Count >= MaximumCardsInDeck;
			}
		}

		public bool DeckEmpty
		{
			get
			{
				return CardDeck.Count == 0;
			}
		}

		/// <summary>
		/// Uses equality with the hard limit. AddCardToCollection passes this to the
		/// collection-full message so that a different message can be chosen.
		/// </summary>
		public bool ReachedCardHardLimit
		{
			get
			{
				return CardCollection.Count + CardDeck.Count == MaximumNumberOfCardsWithTemporaryStorage;
			}
		}

		[Scriptable]
		public int NumberOfCardsInDeck { get { return CardDeck.Count; } }


		public bool HasDust(int neededDust)
		{
			return MagicDust >= neededDust;
		}

		/// <summary>
		/// The hard cap on collection plus deck that AddTemporaryStorage clamps to, 100 by default.
		/// </summary>
		public int MaximumNumberOfCardsWithTemporaryStorage { get; set; }

		public CardDeckComponent()
			: base()
		{
			DatabasePath = "Design/Siege_Data.xls";
			CardCollection = new List<Card>();
			CardDeck = new List<Card>();
			// These defaults stand only until OnStart applies the first table row.
			MaximumCardsInCollection = 5;
			MaximumCardsInDeck = 3;
			CardLevel = 1;
			EnablePaidTemporaryStorage = true;
			GemCostPerTemporaryStorageSpace = 5; // each temp space = 1 card in collection & 1 card in deck possible
			MaximumNumberOfCardsWithTemporaryStorage = 100;
			AlreadyUnlockedCards = new List<string>();
			AlreadyCheckedCards = new List<string>();
			BurnedCardsInNonBuildPhase = new List<string>();
			CurrenciesEarnedInNonBuildPhaseFromBurningCards = new List<CurrencyAmount>();
			RewardsEarnedInNonBuildPhaseFromBurningCards = new List<Reward>();
		}

		protected override void OnCreate()
		{
			base.OnCreate();
			PoolHelper.PrePool(this);
		}

		public override void OnStart()
		{
			base.OnStart();
			// Expects the table to have at least one row.
			ApplyPropertiesFromRow(table.Rows[0]);

			GameObject gameplay = Scene.GetGameplay();
			if (gameplay != null)
			{
				cardManager = gameplay.GetComponent<CardManagerComponent>();
				resources = gameplay.GetComponent<ResourcesComponent>();
				currencyManager = gameplay.GetComponent<CurrencyManagerComponent>();
				hud = gameplay.GetComponent<HUDComponent>();

				// Only the local player's own deck installs the burn and fusion checks the HUD
				// calls.
				if (hud != null && this.GameObject == Scene.GetPlayer(false))
				{
					hud.OverrideNativeFunction("NativeCanBurn", new Func<string, int, bool>(NativeCanBurn), true);
					hud.OverrideNativeFunction("NativeCanFusion", new Func<string, int, bool>(NativeCanFusion), true);
				}
			}
			// Runs after hud is cached; the earlier calls from setters were no-ops.
			UpdateHUD(false);

			// Rewards saved in an earlier phase resolve their details again against the current
			// scene.
			RewardsEarnedInNonBuildPhaseFromBurningCards.ForEach(x => x.ParseInfos(Scene));
		}

		public override void OnPostStart()
		{
			base.OnPostStart();

			// Card does not override Equals, so Union removes duplicates by instance and two cards
			// of one new type each raise the event. AlreadyUnlockedCards is not updated here.
			foreach (Card c in CardCollection.Union(CardDeck).Where(x => !AlreadyUnlockedCards.Contains(x.CardType)))
			{
				if (OnUnlockCard != null)
					OnUnlockCard(this, new UnlockCardArgs { UnlockedCardType = c.CardType });
			}

			// Only the build phase of a Build mission pays out here; unlike BurnCards,
			// VanguardBuild is not accepted.
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build
				&& Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
			{
				CurrencyManagerComponent cmc = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();

				if (GoldEarnedInScoutPhaseFromBurningCards != 0)
				{
					CurrenciesEarnedInNonBuildPhaseFromBurningCards.Add(new CurrencyAmount() { Currency = "Gold", Amount = GoldEarnedInScoutPhaseFromBurningCards });
				}

				foreach (CurrencyAmount ca in CurrenciesEarnedInNonBuildPhaseFromBurningCards)
				{
					string currency = ca.Currency;
					// Currencies whose names end in "Orb" get an "Orb_" prefix before rewards are
					// created, so "XOrb" becomes "Orb_XOrb".
					if (currency.EndsWith("Orb"))
						currency = "Orb_" + currency;
					RewardsEarnedInNonBuildPhaseFromBurningCards.AddRange(Reward.CreateRewards(ca.Amount, currency, "", Reward.FromType.Loot, Scene));
				}

				if (RewardsEarnedInNonBuildPhaseFromBurningCards.Count > 0 && RewardsEarnedInNonBuildPhaseFromBurningCards.Any(x => x.Qty > 0))
				{
					// Only claimable rewards are claimed, but the event carries the whole list.
					foreach (Reward r in RewardsEarnedInNonBuildPhaseFromBurningCards.Where(x => x.CanClaim(Scene)))
					{
						r.Claim(Scene, this.GameObject);
					}

					if (OnCardsBurned != null)
						OnCardsBurned(this, new CardsBurnedEventArgs 
							{ BurnedCards = BurnedCardsInNonBuildPhase,
							  RewardsEarned = RewardsEarnedInNonBuildPhaseFromBurningCards });
				}

				// The saved burn state is cleared in the build phase whether or not anything was
				// paid out.
				GoldEarnedInScoutPhaseFromBurningCards = 0;
				CurrenciesEarnedInNonBuildPhaseFromBurningCards.Clear();
				RewardsEarnedInNonBuildPhaseFromBurningCards.Clear();
				BurnedCardsInNonBuildPhase.Clear();
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			if (hud != null)
			{
				hud.RemoveNativeFunctionOverride("NativeSetDeckChanges");
				hud.RemoveNativeFunctionOverride("NativeCanBurn");
				hud.RemoveNativeFunctionOverride("NativeCanFusion");
			}
		}

		/// <summary>
		/// New cards always go to the collection, never to the deck. OnUnlockCard fires only the
		/// first time a type is seen, while ItemAcquired is reported for every copy. The HUD
		/// refreshes even when the card is refused, and its animation is delayed when a source is
		/// given so the flying card can arrive first.
		/// </summary>
		public bool AddCardToCollection(string cardType, GameObject source = null, bool showMessage = true)
		{
			bool cardAdded = false;
			if (!CollectionFull)
			{
				if (!AlreadyUnlockedCards.Contains(cardType))
				{
					AlreadyUnlockedCards.Add(cardType);
					if (OnUnlockCard != null)
						OnUnlockCard(this, new UnlockCardArgs { UnlockedCardType = cardType });
				}
				Scene.CRM.ItemAcquired("Card_" + cardType);
				CardCollection.Add(new Card(cardType));
				if (!Scene.Headless && source != null)
				{
					cardManager.SpawnFlyingCard(cardType, source);
				}
				cardAdded = true;
			}
			else if (!Scene.Headless && showMessage == true)
			{
				// Shown only when not headless and showMessage is true; ReachedCardHardLimit lets
				// the message tell a hard cap from a capacity that can still be bought.
				cardManager.ShowCollectionFullMessage(ReachedCardHardLimit);
			}

			UpdateHUD(source != null);
			return cardAdded;
		}

		public void RemoveCardFromDeck(CardDeckComponent.Card cardRef, bool isFirstUse)
		{
			// Only remove card on first usage in siege -> TemporaryStorage--
			// On second usage in battle, don't change anything
			if (isFirstUse)
			{
				// List.Remove compares Card instances by reference and removes only the first
				// match, so cardRef must come from CardDeck. Temporary storage is decremented even
				// if nothing matched.
				CardDeck.Remove(cardRef);

				// Decrement temporary storage on card use
				// But can't go below zero
				TemporaryStorage = GameMath.Max(0, TemporaryStorage - 1);
			}
		}

		/// <summary>
		/// Counts only the collection; cards in the deck are not included.
		/// </summary>
		public int CardCountForRarity(CardManagerComponent.CardRarity rarity)
		{
			int rarityCount = 0;
			CardManagerComponent.CardInfos infos;
			foreach (Card c in CardCollection)
			{
				infos = cardManager.GetCardInfos(c.CardType);
				if (infos.CardSpellInfos.CardRarity == rarity)
				{
					rarityCount++;
				}

			}

			return rarityCount;
		}

		/// <summary>
		/// Returns without change when slotToAdd is zero or less, or when a paid purchase is asked
		/// for while paid storage is disabled.
		/// </summary>
		public void AddTemporaryStorage(int slotToAdd, bool free = false)
		{
			if (slotToAdd <= 0 || (!free && !EnablePaidTemporaryStorage))
				return;

			// temp slot can be added only if number of card remains below hard limit
			if (CardCollection.Count + CardDeck.Count + slotToAdd > MaximumNumberOfCardsWithTemporaryStorage)
			{
				// Clamps the purchase to the room left under the hard limit. For example, a limit
				// of 100 with 97 cards turns a request for 5 slots into 3.
				slotToAdd = MaximumNumberOfCardsWithTemporaryStorage - CardCollection.Count - CardDeck.Count;
			}

			// Gems are checked and removed before any storage is granted; when they are short, the
			// method returns with no change.
			CurrencyManagerComponent cmc = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
			if (!free)
			{
				// check if enough gems
				List<CurrencyAmount> cost = CostPerTemporaryStorageSpace.Multiply(slotToAdd);
				if (!cmc.HasCurrency(cost))
					return;
				// remove gems
				cmc.RemoveCurrency(cost);
				// show gems removed vfx
				cardManager.TemporaryStorageBought(slotToAdd, cost);
			}

			// increment temp
			TemporaryStorage += slotToAdd;
		}


		/// <summary>
		/// Add a list of cards to the collection
		/// </summary>
		/// <param name="cards"></param>
		/// <returns>List of cards successfully added</returns>
		public List<string> AddCards(List<string> cards)
		{
			// Types missing from StandardCardInfos are skipped without a message. Each card also
			// goes through AddCardToCollection with showMessage on, so a full collection shows its
			// message once for every card refused.
			List<string> result = new List<string>();
			if (cards != null)
			{
				CardManagerComponent.CardInfos cardInfos;
				foreach (string card in cards)
				{
					cardInfos = cardManager.StandardCardInfos.FirstOrDefault(x => x.CardSpellInfos.CardType == card);
					if (cardInfos != null)
					{
						// try to add card
						if (AddCardToCollection(card))
						{
							result.Add(card);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Does nothing until OnStart has cached hud.
		/// </summary>
		public void UpdateHUD(bool delayAnimation)
		{
			if (hud == null)
				return;

			// Null-tolerant because the collection setter may run before the lists are created.
			int cardsInCollection = (CardCollection != null ? CardCollection.Count : 0) + (CardDeck != null ? CardDeck.Count : 0);

			// Shadow glue has no cap, so its bar maximum is set to its own value. Both bars are
			// clickable only in the build phase.
			hud.DispatchEvent("UPDATE_RESOURCES", new
			{
				Cards = new
				{
					Value = cardsInCollection,
					Max = MaximumCardsInCollection,
					DelayAnimation = delayAnimation,
					Clickable = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && hud.ShouldFreemiumBarButtonsBeClickable
				},
				ShadowGlue = new
				{
					Value = ShadowGlue,
					Max = ShadowGlue,
					DelayAnimation = delayAnimation,
					Clickable = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && hud.ShouldFreemiumBarButtonsBeClickable
				}
			});
		}

		// Replace card collection and card deck with the given card ids
		[RPC]
		public bool RearrangeDeck(string[] collection, string[] deck, string[] burned, string[] fusioned, string[] enhanced)
		{
			// checks
			bool valid = true;
			// Every id in collection and deck must be a standard card. collection, deck, burned
			// and fusioned must not be null; enhanced may be null. Each rejection logs and sends
			// the deck-saved event so the UI can react.
			if (collection.Any(x => !cardManager.StandardCardInfos.Any(y => y.CardType == x)) ||
				deck.Any(x => !cardManager.StandardCardInfos.Any(y => y.CardType == x)))
			{
				SyslogLogger.Syslog((int)LogLevel.Error, "Rearrange deck failure : invalid card");
				cardManager.SendDeckSavedEvent();
				return false;

			}
			else if (collection.Length + deck.Length > MaximumCardsInCollection + TemporaryStorage || deck.Length > MaximumCardsInDeck)
			{
				// Checks capacity as base plus temporary storage, not the hard limit. For example,
				// a maximum of 5 with 1 storage slot rejects 4 collection cards plus 3 deck cards,
				// since 7 > 6.
				SyslogLogger.Syslog((int)LogLevel.Error, "Rearrange deck failure : too many cards in deck or collection");
				cardManager.SendDeckSavedEvent();
				return false;
			}
			else
			{
				// Prevent more than 1 ultimate card or more than 1 copy of the same enhanced card in deck

				bool ultimateInDeckGtThanOne = deck.Count(x => cardManager.GetCardInfos(x).CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate) > 1;

				// At most one ultimate card may be in the deck, and each enhanced type may appear
				// there only once, so a deck holding the same enhanced card twice is rejected.
				bool enhancedInDeckGtThanMaximumFusion =
					deck.GroupBy(x => x).ToDictionary(y => y.Key, y => y.Count()).Any(z => cardManager.GetCardInfos(z.Key).CardSpellInfos.IsEnhanced && z.Value > 1);

				if (ultimateInDeckGtThanOne || enhancedInDeckGtThanMaximumFusion)
				{
					SyslogLogger.Syslog((int)LogLevel.Error, string.Format("Rearrange deck failure : too many {0} card in deck",
						ultimateInDeckGtThanOne ? "ultimate" : "enhanced"));
					cardManager.SendDeckSavedEvent();
					return false;
				}

				// The layout the player asks for, pooled across collection and deck.
				List<string> allCards = collection.Concat(deck).ToList();
				// e.g : allCards = {Miner, Catapult, Aunt, Miner, Catapult}
				var sortedBeforeMove = allCards.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
				// e.g : sortedBeforeMove = {Miner : 2, Catapult : 2, Aunt : 1}
				List<string> originalSet = CardCollection.Select(x => x.CardType).Concat(CardDeck.Select(x => x.CardType)).ToList();
				// Counts by type of the cards held now, used to check that the request invents
				// nothing.
				var sortedOriginalSet = originalSet.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());

				// A null enhanced list is treated as empty, so no type gets the enhanced
				// exemption.
				Dictionary<string, int> sortedEnhanced = enhanced != null ? enhanced.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count()) : new Dictionary<string, int>();

				// validate consistency between allCards and original set
				foreach (KeyValuePair<string, int> kvp in sortedBeforeMove)
				{
					// A requested type must already be held, or be listed as enhanced, and may not
					// grow in count unless it is enhanced. On the server outside a replay, a
					// desync replay is saved and the loop stops, leaving the later checks to
					// decide; elsewhere the request is rejected.
					if (!sortedOriginalSet.ContainsKey(kvp.Key) && !sortedEnhanced.ContainsKey(kvp.Key)
						|| (sortedOriginalSet.ContainsKey(kvp.Key) && sortedOriginalSet[kvp.Key] < kvp.Value && !sortedEnhanced.ContainsKey(kvp.Key)))
					{
						SyslogLogger.Syslog((int)LogLevel.Error, "Rearrange deck failure : too many " + kvp.Key + " compared to original collection");
						if (Scene.IsServer() && !Scene.GetGlobalComponent<PhaseComponent>().IsInReplay)
						{
							Scene.GetGlobalComponent<ProfileComponent>().SaveDesyncReplay(Scene.Commander.FrameInExecution, "RearrangeDeck", "CardDeckComponent", true, false);

							break;
						}

						cardManager.SendDeckSavedEvent();
						return false;
					}
				}

				// The cards held now must equal kept + fused + burned - enhanced. For example,
				// with 6 held, keeping 2 in the collection, putting 1 new enhanced card in the
				// deck, fusing 3 and burning 1 gives 2+1+3+1-1 = 6.
				if (CardCollection.Count() + CardDeck.Count() != collection.Count() + deck.Count() + fusioned.Count() + burned.Count() - (enhanced != null ? enhanced.Count() : 0))
				{
					SyslogLogger.Syslog((int)LogLevel.Error, "Rearrange deck failure : wrong final count of cards");
					cardManager.SendDeckSavedEvent();
					return false;
				}

				// every kept, burned or fusioned card must come from the original set (enhanced cards are produced by fusion)
				var sortedUsed = allCards.Concat(burned).Concat(fusioned).GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
				// Enhanced copies are subtracted first, because fusion creates them. For example,
				// with 3 Miners held, keeping 1, burning 1 and fusing 2 uses 4 > 3 and is
				// rejected.
				foreach (KeyValuePair<string, int> kvp in sortedUsed)
				{
					int enhancedCount;
					int originalCount;
					sortedEnhanced.TryGetValue(kvp.Key, out enhancedCount);
					sortedOriginalSet.TryGetValue(kvp.Key, out originalCount);
					if (kvp.Value - enhancedCount > originalCount)
					{
						SyslogLogger.Syslog((int)LogLevel.Error, "Rearrange deck failure : " + kvp.Key + " not available in original collection");
						cardManager.SendDeckSavedEvent();
						return false;
					}
				}

				var sortedFusion = fusioned.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());

				// The fused counts must make exactly the enhanced cards listed.
				if (!GetIsValidEnhancedCards(sortedFusion, sortedEnhanced))
				{
					SyslogLogger.Syslog((int)LogLevel.Error, "Rearrange deck failure : invalid set of enhanced cards");
					cardManager.SendDeckSavedEvent();
					return false;
				}

				// The fusion total is charged in the first card's fusion currency, as in FusionCards.
				int fusionTotal = 0;
				string fusionCurrency = string.Empty;
				foreach (KeyValuePair<string, int> f in sortedFusion)
				{
					CardManagerComponent.CardInfos fusionInfos = cardManager.GetCardInfos(f.Key);
					fusionInfos.UpdateInfosForLevel(Scene, GetCardLevel());
					// Integer division prices whole fusion groups at the current card level. For
					// example, a FusionQuantity of 3, a FusionPrice of 10 and 6 fused cards cost
					// 6/3*10 = 20.
					fusionTotal += f.Value / fusionInfos.CardSpellInfos.FusionQuantity * fusionInfos.CardSpellInfos.FusionPrice;
					if (string.IsNullOrEmpty(fusionCurrency))
						fusionCurrency = fusionInfos.CardSpellInfos.FusionCurrency;
				}
				// A total of zero skips the balance check.
				if (fusionTotal > 0 && !NativeCanFusion(fusionCurrency, fusionTotal))
				{
					SyslogLogger.Syslog((int)LogLevel.Error, "Rearrange deck failure : not enough fusion currency");
					cardManager.SendDeckSavedEvent();
					return false;
				}
				// valid
				if (!this.Command("RearrangeDeck", collection, deck, burned, fusioned, enhanced))
					return false;

				// Reached only after Command accepted the request; a refusal there returns false
				// without sending the deck-saved event. Track info is processed only when not on
				// the server.
				if (!Scene.IsServer()) cardManager.ProcessTrackInfo(collection, deck, burned, fusioned, enhanced);

				// Burning and fusion use the grouped counts and the current card level, not the
				// lists, so they can run before the lists are replaced.
				valid = true;
				// rearrange
				BurnCards(burned.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count()));
				FusionCards(fusioned.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count()));

				// All cards are rebuilt as new instances marked not newly added, so earlier Card
				// references no longer belong to either list.
				CardCollection = collection.Select(x => new Card(x)).ToList();
				CardCollection.ForEach(x => x.CardIsNewlyAdded = false);
				CardDeck = deck.Select(x => new Card(x)).ToList();
				CardDeck.ForEach(x => x.CardIsNewlyAdded = false);

				// reset storage
				TemporaryStorage = GameMath.Max(CardCollection.Count + CardDeck.Count - MaximumCardsInCollection, 0);

				// Temporary storage was just reset to the overflow above base capacity. For
				// example, 7 cards with a maximum of 5 give 2 and 4 cards give 0, so slots paid
				// for but left empty are lost.
				UpdateHUD(false);

				cardManager.SendDeckSavedEvent();
			}
			return valid;
		}

		public void BurnCards(Dictionary<string, int> burnedCards)
		{
			CurrencyManagerComponent cmc = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();

			// create rewards from cards
			List<Reward> rewards = new List<Reward>();
			// Keys with a count of zero add nothing and do not raise the burned counter.
			foreach (KeyValuePair<string, int> c in burnedCards)
			{
				if (c.Value > 0) // this could be equal to 0 since we consolidated the burned list; for each prev direct 0-burn, # of cards burned added where key is card name and value is 0
				{
					NumberOfBurnedCards += c.Value; // used for tracking
					CardManagerComponent.CardInfos infos = cardManager.GetCardInfos(c.Key);
					infos.UpdateInfosForLevel(Scene, GetCardLevel());
					// The reward is the count times BurningValue at the current level, in the
					// card's BurningCurrencyType. For example, burning 2 cards worth 15 each
					// creates 30.
					rewards.AddRange(Reward.CreateRewards(c.Value * infos.CardSpellInfos.BurningValue, infos.CardSpellInfos.BurningCurrencyType, "", Reward.FromType.Loot, Scene));
				}
			}

			// if reward is not empty, add it
			PhaseComponent.Phase currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
			PhaseComponent.MissionType currentMission = Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType;

			// Claimable rewards are claimed now in every phase. Only in the build phase of a Build
			// or VanguardBuild mission does the event fire here; otherwise the rewards and burned
			// types are saved for OnPostStart.
			if (rewards.Count > 0 && rewards.Any(x => x.Qty > 0))
			{
				foreach (Reward r in rewards.Where(x => x.CanClaim(Scene)))
				{
					r.Claim(Scene, this.GameObject);
				}

				if (currentPhase == PhaseComponent.Phase.Build && (currentMission == PhaseComponent.MissionType.Build || currentMission == PhaseComponent.MissionType.VanguardBuild))
				{
					if (burnedCards.Any(x => x.Value != 0) && OnCardsBurned != null)
						OnCardsBurned(this, new CardsBurnedEventArgs
									{ BurnedCards = burnedCards.Where(x => x.Value > 0).Select(x => x.Key).ToList(),
										RewardsEarned = rewards });
				}
				else
				{
					RewardsEarnedInNonBuildPhaseFromBurningCards.AddRange(rewards);
					BurnedCardsInNonBuildPhase.AddRange(burnedCards.Where(x => x.Value > 0).Select(x => x.Key));
				}
			}
			
		}

		/// <summary>
		/// Adds every group's price into one CurrencyAmount in the first card's fusion currency and
		/// removes it in a single call. No balance is checked here, since RearrangeDeck checks it
		/// with NativeCanFusion first.
		/// </summary>
		public void FusionCards(Dictionary<string, int> fusionCards)
		{
			// check currency type and currency amount
			CurrencyAmount fusionCurrencyBalance = new CurrencyAmount() { Currency = string.Empty, Amount = 0 };
			List<Tuple<string, CurrencyAmount, int>> fusionResults = new List<Tuple<string, CurrencyAmount, int>>();

			foreach (KeyValuePair<string, int> c in fusionCards)
			{
				CardManagerComponent.CardInfos infos = cardManager.GetCardInfos(c.Key);
				infos.UpdateInfosForLevel(Scene, GetCardLevel());
				int fusionPrice = c.Value / infos.CardSpellInfos.FusionQuantity * infos.CardSpellInfos.FusionPrice;

				fusionCurrencyBalance.Amount += fusionPrice;

				if (string.IsNullOrEmpty(fusionCurrencyBalance.Currency))
					fusionCurrencyBalance.Currency = infos.CardSpellInfos.FusionCurrency;

				// Each tracking entry records its own price but the first card's currency, along
				// with the current card level.
				fusionResults.Add(new Tuple<string, CurrencyAmount, int>(c.Key, new CurrencyAmount() { Currency = fusionCurrencyBalance.Currency, Amount = fusionPrice }, GetCardLevel()));
			}
			List<CurrencyAmount> available = new List<CurrencyAmount>() { fusionCurrencyBalance };
			currencyManager.RemoveCurrency(available, this.GameObject);

			var gameTracker = Scene.GetPlayer(false).GetComponent<GameTrackingManagerComponent>();
			// Tracking runs only when something was fused and the player object has a tracking
			// manager.
			if (gameTracker != null && fusionCards.Any())
			{
				gameTracker.OnCardFusionCurrencySpent(fusionResults);
			}
		}

		/// <summary>
		/// Returns false if any fused count is not a whole multiple of its FusionQuantity or a card
		/// has no infos. Otherwise it works out how many of each FusionResult the fusions make and
		/// compares those numbers with the enhanced list.
		/// </summary>
		public bool GetIsValidEnhancedCards(Dictionary<string, int> sortedFusion, Dictionary<string, int> sortedEnhanced)
		{
			Dictionary<string, int> enhancedFromFusion = new Dictionary<string, int>();
			foreach (KeyValuePair<string, int> c in sortedFusion)
			{
				CardManagerComponent.CardInfos infos = cardManager.GetCardInfos(c.Key);

				if (infos == null || c.Value % infos.CardSpellInfos.FusionQuantity != 0)
				{
					return false;
				}
				// Two fused types with the same FusionResult make Dictionary.Add throw
				// ArgumentException.
				enhancedFromFusion.Add(infos.CardSpellInfos.FusionResult, c.Value / infos.CardSpellInfos.FusionQuantity);
			}

			if (enhancedFromFusion.Count() != sortedFusion.Count())
				return false;

			// Every listed enhanced type must match the amount made exactly. For example, fusing 6
			// cards with a FusionQuantity of 3 allows exactly 2 of their FusionResult.
			foreach (KeyValuePair<string, int> c in sortedEnhanced)
			{
				if (enhancedFromFusion.ContainsKey(c.Key)
					&& enhancedFromFusion[c.Key] == c.Value)
				{

				}
				else
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Command decides whether the change applies. Cards in both the deck and the collection
		/// are marked as seen and lose their newly-added flag.
		/// </summary>
		[RPC]
		public bool ClearNewInDeck()
		{
			if (!this.Command("ClearNewInDeck"))
				return false;

			foreach (Card c in CardDeck.Concat(CardCollection))
			{
				if (!AlreadyCheckedCards.Contains(c.CardType))
					AlreadyCheckedCards.Add(c.CardType);

				c.CardIsNewlyAdded = false;
			}

			return true;
		}

		/// <summary>
		/// Works per type, so every copy of a type stops being new once any copy has been seen.
		/// </summary>
		public bool CardIsNew(string cardType)
		{
			return (!AlreadyCheckedCards.Contains(cardType));
		}

		/// <summary>
		/// Builds the deck screen payload: collection, deck, every non-enhanced standard card, and
		/// each distinct fusion result the collection can make. It adds the fusion currency and its
		/// balance, plus deck slots with the level needed for each locked one.
		/// </summary>
		public object NativeGetCardDeckInfo()
		{
			// Refreshes the resource bars before the payload is built.
			UpdateHUD(false);
			Dictionary<string, object> result = new Dictionary<string, object>();
			int effectiveLevel = GetCardLevel();
			List<object> collection = new List<object>();
			List<object> fused = new List<object>();
			List<string> alreadyAdded = new List<string>();
			string fusionCurrency = string.Empty;
			foreach (Card c in CardCollection)
			{
				CardManagerComponent.CardInfos infos = cardManager.GetCardInfos(c.CardType);
				infos.UpdateInfosForLevel(Scene, effectiveLevel);
				collection.Add(new
				{
					Id = c.CardType,
					Name = infos.CardSpellInfos.CardNameStr,
					Description = (infos.NumUses <= 1 ?
					infos.CardSpellInfos.GetDescription() : infos.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', infos.NumUses)),
					Image = infos.CardSpellInfos.CardImage,
					IconImage = infos.CardSpellInfos.CardIcon,
					Category = (int)infos.CardSpellInfos.CardCategory,
					Enhanced = infos.CardSpellInfos.IsEnhanced,
					Rarity = (int)infos.CardSpellInfos.CardRarity,
					BurningCurrency = infos.CardSpellInfos.BurningCurrencyType,
					BurningValue = infos.CardSpellInfos.BurningValue,
					IsNew = CardIsNew(c.CardType),
					IsNewlyAdded = c.CardIsNewlyAdded,
					FusionCost = infos.CardSpellInfos.FusionPrice,
					FusionQty = infos.CardSpellInfos.FusionQuantity,
					FusionCurrency = infos.CardSpellInfos.FusionCurrency,
					FusionResult = infos.CardSpellInfos.FusionResult
				});

				// An empty FusionResult, or the text "null" in any case, means there is no result.
				// Each result appears only once, however many cards in the collection make it.
				if (!String.IsNullOrEmpty(infos.CardSpellInfos.FusionResult) && infos.CardSpellInfos.FusionResult.ToLower() != "null" && !alreadyAdded.Any(x => x == infos.CardSpellInfos.FusionResult))
				{
					CardManagerComponent.CardInfos fusionResult = cardManager.GetCardInfos(infos.CardSpellInfos.FusionResult);
					fusionResult.UpdateInfosForLevel(Scene, effectiveLevel);
					alreadyAdded.Add(infos.CardSpellInfos.FusionResult);
					fused.Add(new
					{
						Id = infos.CardSpellInfos.FusionResult,
						Name = fusionResult.CardSpellInfos.CardNameStr,
						Description = (fusionResult.NumUses <= 1 ?
						fusionResult.CardSpellInfos.GetDescription() : fusionResult.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', fusionResult.NumUses)),
						Image = fusionResult.CardSpellInfos.CardImage,
						IconImage = fusionResult.CardSpellInfos.CardIcon,
						Category = (int)fusionResult.CardSpellInfos.CardCategory,
						Enhanced = fusionResult.CardSpellInfos.IsEnhanced,
						Rarity = (int)fusionResult.CardSpellInfos.CardRarity,
						BurningCurrency = fusionResult.CardSpellInfos.BurningCurrencyType,
						BurningValue = fusionResult.CardSpellInfos.BurningValue,
						IsNew = true,
						IsNewlyAdded = true,
						FusionCost = fusionResult.CardSpellInfos.FusionPrice,
						FusionQty = fusionResult.CardSpellInfos.FusionQuantity,
						FusionCurrency = fusionResult.CardSpellInfos.FusionCurrency,
						FusionResult = fusionResult.CardSpellInfos.FusionResult
					});

					// The fusion currency comes from the first collection card that has a result;
					// with none, it falls back to ShadowGlue below.
					if (String.IsNullOrEmpty(fusionCurrency))
						fusionCurrency = infos.CardSpellInfos.FusionCurrency;
				}
			}

			result["collection"] = collection;

			List<object> deck = new List<object>();
			// Deck entries omit IsNewlyAdded, unlike collection entries.
			foreach (Card c in CardDeck)
			{
				CardManagerComponent.CardInfos infos = cardManager.GetCardInfos(c.CardType);
				infos.UpdateInfosForLevel(Scene, effectiveLevel);
				deck.Add(new
				{
					Id = c.CardType,
					Name = infos.CardSpellInfos.CardNameStr,
					Description = (infos.NumUses <= 1 ?
					infos.CardSpellInfos.GetDescription() : infos.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', infos.NumUses)),
					Image = infos.CardSpellInfos.CardImage,
					IconImage = infos.CardSpellInfos.CardIcon,
					Category = (int)infos.CardSpellInfos.CardCategory,
					Enhanced = infos.CardSpellInfos.IsEnhanced,
					Rarity = (int)infos.CardSpellInfos.CardRarity,
					BurningCurrency = infos.CardSpellInfos.BurningCurrencyType,
					BurningValue = infos.CardSpellInfos.BurningValue,
					IsNew = CardIsNew(c.CardType),
					FusionCost = infos.CardSpellInfos.FusionPrice,
					FusionQty = infos.CardSpellInfos.FusionQuantity,
					FusionCurrency = infos.CardSpellInfos.FusionCurrency,
					FusionResult = infos.CardSpellInfos.FusionResult
				});
			}
			result["deck"] = deck;
			result["fusionResultPossible"] = fused;

			List<object> cardStatus = new List<object>();
			foreach (CardManagerComponent.CardInfos c in cardManager.StandardCardInfos.Where(x => !x.CardSpellInfos.IsEnhanced))
			{
				CardManagerComponent.CardInfos infos = c;
				infos.UpdateInfosForLevel(Scene, effectiveLevel);
				cardStatus.Add(new
				{
					Id = infos.CardType,
					Name = infos.CardSpellInfos.CardNameStr,
					Description = (infos.NumUses <= 1 ?
					infos.CardSpellInfos.GetDescription() : infos.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', infos.NumUses)),
					Image = infos.CardSpellInfos.CardImage,
					IconImage = infos.CardSpellInfos.CardIcon,
					Category = (int)infos.CardSpellInfos.CardCategory,
					Enhanced = infos.CardSpellInfos.IsEnhanced,
					Rarity = (int)infos.CardSpellInfos.CardRarity,
					BurningCurrency = infos.CardSpellInfos.BurningCurrencyType,
					BurningValue = infos.CardSpellInfos.BurningValue,
					IsNew = false,
					IsNewlyAdded = false,
					FusionCost = infos.CardSpellInfos.FusionPrice,
					FusionQty = infos.CardSpellInfos.FusionQuantity,
					FusionCurrency = infos.CardSpellInfos.FusionCurrency,
					FusionResult = infos.CardSpellInfos.FusionResult
				});
			}
			result["possibleCards"] = cardStatus;

			result["collectionMax"] = MaximumCardsInCollection;
			result["deckMax"] = MaximumCardsInDeck;

			result["result"] = "PUSH_DECK_CHANGES";

			fusionCurrency = !String.IsNullOrEmpty(fusionCurrency) ? fusionCurrency : "ShadowGlue";

			result["fusionCurrencyType"] = fusionCurrency;
			// Reads the balance of the chosen fusion currency so the screen can show it next to
			// the fusion costs.
			result["fusionCurrencyBalance"] = currencyManager.GetCurrencyAmount(fusionCurrency, this.GameObject).Amount;

			List<object> deckSlots = new List<object>();

			int nbrOfDeckSlots = MaximumCardsInDeck;
			// Slots up to MaximumCardsInDeck are shown as unlocked with no requirement.
			for (int i = 0; i < nbrOfDeckSlots; ++i)
			{
				deckSlots.Add(new
				{
					Unlocked = true,
					Requirement = ""
				});
			}

			// for level in CardKeeper table
			// if NumberOfSlots for level > nbrOfDeckSlots
			// add slot and add requirement to another slot
			var db = Database.GetDatabase("Design/Siege_Data.xls");
			Database.Table cardKeeperLevels;

			// Adds a locked slot at each level from 1 to 20 whose deck maximum beats the highest
			// seen so far. For example, a maximum of 3 and level values 3,3,4,4,5 add locked slots
			// at levels 3 and 5. Without the table, only unlocked slots are shown.
			if (db.Tables.TryGetValue("Building15", out cardKeeperLevels))
			{
				for (int i = 1; i <= 20; ++i)
				{
					int max = Convert.ToInt32(cardKeeperLevels.GetCellByFieldValue<int>("Level", i, "CardKeeper.MaximumCardsInDeck"), System.Globalization.CultureInfo.InvariantCulture);
					if (max > nbrOfDeckSlots)
					{
						nbrOfDeckSlots = max;
						deckSlots.Add(new
						{
							Unlocked = false,
							Requirement = LocalizationManager.FormatString("menu.BattleDeckMenuDeckRequirement") + "\n" + LocalizationManager.FormatString("menu.BattleDeckMenuDeckRequirementLevel", i)
						});
					}
				}
			}

			result["deckSlots"] = deckSlots;

			// True when the profile reports any card crafter.
			result["hasCardCrafter"] = PlayerProfileSceneExtentions.GetPlayer(Scene,
				false).GetComponent<PlayerProfileComponent>().NumberOfCardCrafter != 0;
			result["burningLocked"] = lockedBurning;
			result["fusionLocked"] = lockedFusion;

			return result;
		}

		/// <summary>
		/// The data argument is ignored; cancelling only marks every held card as seen, which
		/// passes through ClearNewInDeck's Command.
		/// </summary>
		public void CancelDeckChanges(object data)
		{
			ClearNewInDeck();
		}

		/// <summary>
		/// Set from outside and only reported to the deck screen; BurnCards and RearrangeDeck do
		/// not read it.
		/// </summary>
		bool lockedBurning = false;
		public void LockCardKeeperBurning(bool locked)
		{
			lockedBurning = locked;
		}

		bool lockedFusion = false;
		public void LockCardKeeperFusion(bool locked)
		{
			lockedFusion = locked;
		}

		/// <summary>
		/// Installed for the HUD in OnStart and also used by RearrangeDeck to check the total
		/// fusion cost.
		/// </summary>
		bool NativeCanFusion(string fusionCurrency, int fusionPrice)
		{
			var currency = currencyManager.GetCurrencyAmount(fusionCurrency, this.GameObject);
			return currency.Amount >= fusionPrice;
		}

		/// <summary>
		/// Burning is allowed unless the reward would overflow storage. Currencies that are not a
		/// ResourceType are always allowed. In a Build mission the live resource capacity is used,
		/// and elsewhere the profile's last saved capacity. For example, a count of 80 plus 30
		/// against a capacity of 100 returns false.
		/// </summary>
		bool NativeCanBurn(string currencyType, int amount)
		{
			ResourcesComponent.ResourceType type;

			if (Enum.TryParse(currencyType, out type))
			{
				if(Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
				{
					ResourcesComponent.Resource resource = resources.GetResource(type);
					return resource.Count + amount <= resource.Capacity;
				}
				else
				{
					int resourceBalance = currencyManager.GetCurrencyAmount(currencyType, this.GameObject).Amount;
					PlayerProfileComponent player = GetComponent<PlayerProfileComponent>();

					return resourceBalance + amount <= player.LastSavedResourcesCapacity[type.ToInt()];
				}
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Command decides whether this runs. Only the two lists are cleared; temporary storage,
		/// the unlocked and seen lists and the currencies stay as they are.
		/// </summary>
		[RPC]
		public bool DestroyAllCards()
		{
			if (!this.Command("DestroyAllCards"))
				return false;

			CardCollection.Clear();
			CardDeck.Clear();
			UpdateHUD(false);

			return true;
		}
	}
}
