/*
 * Defines a playable hub timed event whose settings come from JSON. Initialize reads display
 * texts, flags, the trial type, a list of requirement strings and an ordered list of tiers.
 * Requirement strings are grouped by their hero, card or unit prefix and checked against live
 * scene state: the hero podium, the player's card deck and the training buildings. HasRequirements
 * gives the overall verdict, GetRequirementInfo describes one unmet requirement for display, and
 * GetCost prices the next tier from the player's current progress.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine;
using System.Linq;

namespace Game{
	public class TrialOfChampionsEvent : HubTimeLimitedEvent {

		#region Types
		public enum Requirement
		{
			Hero,
			Card,
			Unit
		}
		
		/// <summary>
		/// One milestone of the event: the progress it needs, its price, the mission or opponent to
		/// face, and the rewards it grants.
		/// </summary>
		public class Tier
		{
			private static readonly string RANDOM_TOC = "random_toc";
			
			//the required points to complete this tier
			public int ProgressionValue { get; set; }

			//the cost in in game gold to progress through the required points
			public Reward Cost { get; set; }

			//the siege mission that should be played to progress towards the required points
			public string Mission { get; set; }

			//In case of a pvp trial type, the opponent
			public string OpponentName { get; set; }
			
			/// <summary>
			/// True only for the exact marker value, compared case-sensitively.
			/// </summary>
			public bool IsRandomMission()
			{
				return Mission == RANDOM_TOC;
			}
			
			//rewards received for achieving this tier of ToT points
			public List<Reward> Rewards { get; set; }

			public Tier()
			{
			}

			/// <summary>
			/// Builds a tier from one milestones element. Progression defaults to 0, and mission
			/// and opponent default to null. Cost is always built from event_cost, taking a null
			/// item and 0 quantity when those keys are missing.
			/// </summary>
			public Tier(JsonValue reward)
			{
				ProgressionValue = reward.SafeGetValue<int>("progression", 0);
				Mission = reward.SafeGetValue<string>("mission", null);
				OpponentName = reward.SafeGetValue<string>("opponent", null);
				
				Rewards = new List<Reward>();
				JsonValue costData = reward.GetValue("event_cost");
				Cost = new Reward()
				{
					Item = costData.SafeGetValue<string>("item", null),
					Quantity = costData.SafeGetValue<int>("quantity", 0)
				};
				
				JsonValue rewards = reward.GetValue("award");
				// Award entries with a missing or empty item are skipped, so Rewards can be
				// shorter than the award array; a kept entry without quantity gets 0.
				foreach (var currentReward in rewards)
				{
					if (!string.IsNullOrEmpty(currentReward.SafeGetValue<string>("item", null)))
					{
						Rewards.Add( new Reward()
						{
							Item = currentReward.SafeGetValue<string>("item", null),
							Quantity = currentReward.SafeGetValue<int>("quantity", 0)
						});
					}
				}
			}
		}
		
		/// <summary>
		/// Guilds, the first member, is what TrialType holds when trial_type never parses, because
		/// the field then keeps its default value.
		/// </summary>
		public enum TrialTypes
		{
			Guilds,
			Conquerors,
			Challenges,
			Champions
		}
		#endregion
		
		#region Properties

		private string icon;
		public string Icon
		{
			get { return icon; }
			private set { icon = value; }
		}

		private string banner;
		public string Banner
		{
			get { return banner; }
			private set { banner = value; }
		}

		private string descriptionIcon;
		public string DescriptionIcon
		{
			get { return descriptionIcon; }
			private set { descriptionIcon = value; }
		}

		private string completionText;
		public string CompletionText
		{
			get { return completionText; }
			private set { completionText = value; }
		}

		private string levelCompletionText;
		public string LevelCompletionText
		{
			get { return levelCompletionText; }
			private set { levelCompletionText = value; }
		}

		private List<string> requirements;
		public List<string> Requirements
		{
			get { return requirements; }
			private set { requirements = value; }
		}

		private List<Tier> tiers;
		public List<Tier> Tiers
		{
			get { return tiers; }
			private set { tiers = value; }
		}

		private bool isReplayable;
		public bool IsReplayable
		{
			get { return isReplayable; }
			private set { isReplayable = value; }
		}

		private TrialTypes trialType;
		public TrialTypes TrialType
		{
			get { return trialType; }
			private set { trialType = value; }
		}

		private bool isGuildTLE;
		public bool IsGuildTLE
		{
			get { return isGuildTLE; }
			private set { isGuildTLE = value; }
		}

		private string guildRequirementTitle;
		public string GuildRequirementTitle
		{
			get { return guildRequirementTitle; }
			private set { guildRequirementTitle = value; }
		}

		private string guildRequirementRingsText;
		public string GuildRequirementRingsText
		{
			get { return guildRequirementRingsText; }
			private set { guildRequirementRingsText = value; }
		}

		private string endingNotificationText;
		public string EndingNotificationText
		{
			get { return endingNotificationText; }
			private set { endingNotificationText = value; }
		}

		private string endedNotificationText;
		public string EndedNotificationText
		{
			get { return endedNotificationText; }
			private set { endedNotificationText = value; }
		}

		/// <summary>
		/// A null or empty requirement list counts as met. Otherwise the check fails when a hero is
		/// required and is either locked or not on the podium, or when any card or unit requirement
		/// is unmet. Because &amp;&amp; binds tighter than ||, the card and unit checks apply
		/// whether or not a hero is required.
		/// </summary>
		public bool HasRequirements
		{
			get
			{
				if (Requirements == null || Requirements.Count == 0)
				{
					return true;
				}
				else if (!string.IsNullOrEmpty(RequiredHero) && (!IsHeroUnlocked || !IsHeroEquipped) || !HasRequiredCards || !HasRequiredUnits)
				{
					return false;
				}

				return true;
			}
		}
		#endregion

		#region Private
		/// <summary>
		/// Returns the first requirement that starts with hero, ignoring case, or null if there is
		/// none. The whole string is then compared to unit code names, so it must equal the hero's
		/// code name.
		/// </summary>
		private string RequiredHero
		{
			get { return Requirements.FirstOrDefault(x => x.StartsWith("hero", StringComparison.CurrentCultureIgnoreCase)); }
		}

		/// <summary>
		/// These queries are lazy: each enumeration filters Requirements again, so they always
		/// reflect the current list.
		/// </summary>
		private IEnumerable<string> RequiredCards
		{
			get { return Requirements.Where(x => x.StartsWith("card", StringComparison.CurrentCultureIgnoreCase)); }
		}

		private IEnumerable<string> RequiredUnits
		{
			get { return Requirements.Where(x => x.StartsWith("unit", StringComparison.CurrentCultureIgnoreCase)); }
		}


		/// <summary>
		/// Looks up the required hero by full code name, ignoring case; a hero that is not found
		/// counts as not unlocked.
		/// </summary>
		private bool IsHeroUnlocked
		{
			get
			{
				var troops = scene.GetGameplay().GetComponent<TroopsTypeComponent>();
				var hero = troops.HeroInfos.FirstOrDefault(x => x.UnitCodeName.Equals(RequiredHero, StringComparison.InvariantCultureIgnoreCase));
				
				return (hero != null && !hero.Locked);
			}
		}
		
		/// <summary>
		/// Uses the first active training ground that also carries a hero podium. The hero counts
		/// as equipped only when that podium holds a troop that is not still training and whose
		/// code name equals the required hero.
		/// </summary>
		private bool IsHeroEquipped
		{
			get
			{
				var troops = scene.GetGameplay().GetComponent<TroopsTypeComponent>();
				var heroPodium = scene.EnumerateActiveComponents<TrainingGroundComponent>().FirstOrDefault(x => x.GetComponent<HeroPodiumComponent>() != null);

				if (heroPodium != null && heroPodium.HasTroop && heroPodium.InTraining == false)
				{ 
					var troopInfos = troops.GetTroopInfos(heroPodium.CurrentSoldierType);
					if (troopInfos != null && troopInfos.UnitCodeName.Equals(RequiredHero, StringComparison.InvariantCultureIgnoreCase))
					{
						return true;
					}
				}
				return false;
			}
		}
		
		/// <summary>
		/// Without a player object the result is false, even when no cards are required. With a
		/// player but no deck component the deck is empty, so any card requirement fails. Cards
		/// match by full type name, ignoring case.
		/// </summary>
		private bool HasRequiredCards
		{
			get
			{
				var go = scene.GetPlayer(false);
				if (go != null)
				{
					var cardComponent = go.GetComponent<CardDeckComponent>();
					var cardsDeck = cardComponent != null? cardComponent.CardDeck.Select(y => y.CardType) : new List<string>();
					
					return RequiredCards.Count() == 0 || RequiredCards.All(x => cardsDeck.Contains(x, StringComparer.InvariantCultureIgnoreCase));
				}
				return false;
			}
		}
		
		private bool HasCard(string card, IEnumerable<string> cardsDeck)
		{
			return cardsDeck.Contains(card, StringComparer.InvariantCultureIgnoreCase);
		}
		
		/// <summary>
		/// Every unit requirement must be met; with none, the loop is skipped and the result is
		/// true.
		/// </summary>
		private bool HasRequiredUnits
		{
			get
			{
				var trainingBuildings = scene.EnumerateActiveComponents<TrainingGroundComponent>();
				var troops = scene.GetGameplay().GetComponent<TroopsTypeComponent>();

				foreach (var unit in RequiredUnits)
				{
					if (!HasUnit(unit, trainingBuildings, troops))
					{
						return false;
					}
				}
				
				return true;
			}
		}
		
		/// <summary>
		/// A unit requirement is met when any active training ground has built at least one troop
		/// whose code name starts with it, ignoring case; a requirement unitA matches a code name
		/// unitA2. A null troops component gives false.
		/// </summary>
		private bool HasUnit(string unit, IEnumerable<TrainingGroundComponent> training, TroopsTypeComponent troops)
		{
			if (troops != null)
			{
				foreach (var tb in training)
				{
					var troopInfos = troops.GetTroopInfos(tb.CurrentSoldierType);

					if (tb.NumberTroopsBuilt > 0 && troopInfos != null && troopInfos.UnitCodeName.StartsWith(unit, StringComparison.InvariantCultureIgnoreCase))
					{
						return true;
					}
				}
			}

			return false;
		}
		#endregion

		#region Public
		//Fills in the title, image and description of an unmet requirement
		public bool GetRequirementInfo(out string title, out string img, out string desc, out string cardId)
		{
			// Returns false only when there is no HUD or no requirement list. Otherwise it returns
			// true even when every requirement is met, and the out strings then stay empty. Only
			// one kind of requirement is reported, checked in the order hero, then units, then
			// cards.
			var go = scene.GetGameplay();
			var hud = go.GetComponent<HUDComponent>();
			desc = img = title = "";
			cardId = null;
			if (hud != null)
			{
				var troops = go.GetComponent<TroopsTypeComponent>();

				if (Requirements != null)
				{
					var heroUnlocked = IsHeroUnlocked;
					var heroEquipped = IsHeroEquipped;
					
					// Hero problems take priority, and a locked hero is reported as needing
					// unlocking before equipping is mentioned.
					if (RequiredHero != null && (!heroUnlocked || !IsHeroEquipped))
					{
						var heroInfo = troops.HeroInfos.FirstOrDefault(x => x.UnitCodeName.Equals(RequiredHero, StringComparison.InvariantCultureIgnoreCase));
						if (heroInfo != null)
						{
							var name = LocalizationManager.FormatString(heroInfo.NameLabel);
							img = heroInfo.UnitIconOn;

							if (!heroUnlocked)
							{
								title = string.Format(LocalizationManager.FormatString("menu.NeedUnlockHero", name), new object[] { });
								desc = string.Format(LocalizationManager.FormatString("menu.NeedUnlock", name), new object[] { });
							}
							else
							{
								title = string.Format(LocalizationManager.FormatString("menu.NeedEquippedHero", name), new object[] { });
								desc = string.Format(LocalizationManager.FormatString("menu.NeedEquip", name), new object[] { });
							}
						}
					}
					else if (!HasRequiredUnits)
					{
						var training = scene.EnumerateActiveComponents<TrainingGroundComponent>();
						
						// The loop does not stop at the first gap, so when several units are
						// missing, the strings describe the last missing one that has soldier
						// info.
						foreach (var unit in RequiredUnits)
						{
							if (!HasUnit(unit, training, troops))
							{
								var soldierInfo = troops.SoldierInfos.FirstOrDefault(x => x.UnitCodeName.StartsWith(unit, StringComparison.InvariantCultureIgnoreCase));
								if (soldierInfo != null)
								{
									var name = LocalizationManager.FormatString(soldierInfo.NameLabel);
									img = soldierInfo.UnitIconOn;

									title = string.Format(LocalizationManager.FormatString("menu.NeedTrainedUnit", name), new object[] { });
									desc = string.Format(LocalizationManager.FormatString("menu.NeedTrain", name), new object[] { });
								}
								
							}
						}
					}
					else if (!HasRequiredCards)
					{
						var cardManager = scene.GetGameplay().GetComponent<CardManagerComponent>();
						if (cardManager != null)
						{
							var player = scene.GetPlayer(false);
							if (player != null)
							{
								var cardComponent = player.GetComponent<CardDeckComponent>();
								var cardsDeck = cardComponent != null? cardComponent.CardDeck.Select(y => y.CardType) : new List<string>();
								// As with units, every unmet card overwrites the outputs; cardId
								// is set even when no card info is found, so it can name a card
								// that left the texts empty.
								foreach(var card in RequiredCards)
								{
									
									if (!HasCard(card, cardsDeck))
									{
										// Turns the lowercase card prefix into Card to form the id
										// sent to the card manager, so cardX becomes CardX;
										// Replace changes every occurrence in the string, not only
										// the prefix.
										var cardId_ = card.Replace("card","Card");
										var cardInfo = cardManager.GetCardInfos(cardId_);

										cardId = cardId_;
										
										if (cardInfo != null && cardInfo.CardSpellInfos != null)
										{
											var name = LocalizationManager.FormatString(cardInfo.CardSpellInfos.CardNameStr);
											img = cardInfo.CardSpellInfos.CardImage;

											title = string.Format(LocalizationManager.FormatString("menu.NeedEquippedCard", name), new object[] { });
											desc = string.Format(LocalizationManager.FormatString("menu.NeedEquip", name), new object[] { });
										}
									}
								}
							}
						}
					}

					
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Picks the first tier, in milestones order, whose progression exceeds currentTier. With
		/// tiers 10, 20 and 30 and currentTier 10, the second tier's cost is returned. When no tier
		/// remains, the result is an empty item and 0. This is the next tier only if milestones are
		/// listed in ascending progression.
		/// </summary>
		public Tuple<string, int> GetCost(int currentTier)
		{
			var tierInfo = Tiers.FirstOrDefault(x => x.ProgressionValue > currentTier);
			if (tierInfo != null)
			{
				return new Tuple<string, int>(tierInfo.Cost.Item, tierInfo.Cost.Quantity);
			}
			
			return new Tuple<string, int>("", 0);
		}


		public override string GetTemplateType()
		{
			return TemplateType;
		}

		public override bool IsPlayable()
		{
			return true;
		}

		public override bool Initialize(JsonValue data, Scene scene)
		{
			// The base fields are read first and its result is returned unchanged, so nothing read
			// here affects validity.
			bool valid = base.Initialize(data, scene);

			Icon = data.SafeGetValue<string>("event_icon", string.Empty);
			Banner = data.SafeGetValue<string>("event_banner", string.Empty);
			DescriptionIcon = data.SafeGetValue<string>("description_icon", string.Empty);
			CompletionText = data.SafeGetValue<string>("completion", string.Empty);
			LevelCompletionText = data.SafeGetValue<string>("level_completion", string.Empty);

			IsGuildTLE = data.SafeGetValue<bool>("is_guild", false);
			GuildRequirementTitle = data.SafeGetValue<string>("guild_req_title", string.Empty);
			GuildRequirementRingsText = data.SafeGetValue<string>("guild_rings_info", string.Empty);
			
			IsReplayable = data.SafeGetValue<bool>("is_replayable", false);
			
			// Parsing ignores case; when trial_type is missing or unknown, TrialType keeps its
			// current value.
			TrialTypes trialType = TrialTypes.Guilds;
			if (Enum.TryParse<TrialTypes>(data.SafeGetValue<string>("trial_type", string.Empty), true, out trialType))
			{
				TrialType = trialType;
			}

			EndingNotificationText = data.SafeGetValue<string>("ending_text", string.Empty);
			EndedNotificationText = data.SafeGetValue<string>("ended_text", string.Empty);
			
			// When event_require is absent, Requirements keeps its previous value, which is null
			// on a new object, and HasRequirements treats null as met.
			JsonValue requirements = data.GetValue("event_require");
			if (requirements != null)
			{
				Requirements = new List<string>(requirements.Select(x => x.AsString()));
			}
			
			// Tiers keep the order of the milestones array, which GetCost depends on.
			Tiers = new List<Tier>();
			JsonValue tierArray = data.GetValue("milestones");
			
			foreach (JsonValue reward in tierArray)
			{
				Tiers.Add(new Tier(reward));
			}

			return valid;
		}
		
		/// <summary>
		/// The type key returned by GetTemplateType, shared by every instance.
		/// </summary>
		public static readonly string TemplateType = "PORTAL";
		#endregion
	}

}
