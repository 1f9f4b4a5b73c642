/*
 * Serves as the base for card spells. It stores the card's metadata (kind, category, rarity,
 * purchase, burning, fusion and tracking values) and declares the hooks a concrete spell
 * implements for preview scaling, target listing and cast validity. GetDescription builds the
 * displayed card text by filling brace placeholders from upgrade values or the spell's own
 * properties. The Occured event is raised through OnOccured, and OnSpellEnded is called when the
 * component stops.
 */
using System;
using System.Threading;
using Ixtarex.Engine;
using System.Text.RegularExpressions;
using Ixtarex.Util;

namespace Game
{
	[KeepInHeadlessMode(value: true)]
	[Component("", true)]
	internal abstract class SpellComponent : Component
	{
		private EventHandler Occurred;

		public Action OnSpellEnded;

		private string cardType;

		private CardManagerComponent.CardKind cardKind;

		private CardManagerComponent.CardCategory cardCategory;

		private CardManagerComponent.CardEffect cardEffect;

		private CardManagerComponent.CardRarity cardRarity;

		private int amountOfPossiblePurchase;

		private bool snapsToBuilding;

		private bool spellPositionMustBeReachable;

		private Template cardPreview;

		private string cardImage;

		private string cardIcon;

		private string cardNameStr;

		private string cardDescStr;

		private string burningCurrencyType;

		private int burningValue;

		private int numUses;

		private int maximumAmountInVanguardDeck;

		private int fusionQuantity;

		private int fusionPrice;

		private string fusionResult;

		private string fusionCurrency;

		private string itemNameTrackingId;

		private string itemCategoryTrackingId;

		private string cardTypeSpawnedOnUse;

		public string CardType
		{
			get
			{
				return cardType;
			}
			set
			{
				cardType = value;
			}
		}

		public CardManagerComponent.CardKind CardKind
		{
			get
			{
				return cardKind;
			}
			set
			{
				cardKind = value;
			}
		}

		public CardManagerComponent.CardCategory CardCategory
		{
			get
			{
				return cardCategory;
			}
			set
			{
				cardCategory = value;
			}
		}

		public CardManagerComponent.CardEffect CardEffect
		{
			get
			{
				return cardEffect;
			}
			set
			{
				cardEffect = value;
			}
		}

		public CardManagerComponent.CardRarity CardRarity
		{
			get
			{
				return cardRarity;
			}
			set
			{
				cardRarity = value;
			}
		}

		public int AmountOfPossiblePurchase
		{
			get
			{
				return amountOfPossiblePurchase;
			}
			set
			{
				amountOfPossiblePurchase = value;
			}
		}

		public bool SnapsToBuilding
		{
			get
			{
				return snapsToBuilding;
			}
			set
			{
				snapsToBuilding = value;
			}
		}

		public bool SpellPositionMustBeReachable
		{
			get
			{
				return spellPositionMustBeReachable;
			}
			set
			{
				spellPositionMustBeReachable = value;
			}
		}

		[PrePoolAttack(1, 1)]
		public Template CardPreview
		{
			get
			{
				return cardPreview;
			}
			set
			{
				cardPreview = value;
			}
		}

		[FileName("All", "*.*")]
		public string CardImage
		{
			get
			{
				return cardImage;
			}
			set
			{
				cardImage = value;
			}
		}

		[FileName("All", "*.*")]
		public string CardIcon
		{
			get
			{
				return cardIcon;
			}
			set
			{
				cardIcon = value;
			}
		}

		[LocalizationString]
		public string CardNameStr
		{
			get
			{
				return cardNameStr;
			}
			set
			{
				cardNameStr = value;
			}
		}

		[LocalizationString]
		public string CardDescStr
		{
			get
			{
				return cardDescStr;
			}
			set
			{
				cardDescStr = value;
			}
		}

		public string BurningCurrencyType
		{
			get
			{
				return burningCurrencyType;
			}
			set
			{
				burningCurrencyType = value;
			}
		}

		public int BurningValue
		{
			get
			{
				return burningValue;
			}
			set
			{
				burningValue = value;
			}
		}

		[DisplayableParameter("NumUses")]
		public int NumUses
		{
			get
			{
				return numUses;
			}
			set
			{
				numUses = value;
			}
		}

		public int MaximumAmountInVanguardDeck
		{
			get
			{
				return maximumAmountInVanguardDeck;
			}
			set
			{
				maximumAmountInVanguardDeck = value;
			}
		}

		public int FusionQuantity
		{
			get
			{
				return fusionQuantity;
			}
			set
			{
				fusionQuantity = value;
			}
		}

		public int FusionPrice
		{
			get
			{
				return fusionPrice;
			}
			set
			{
				fusionPrice = value;
			}
		}

		public string FusionResult
		{
			get
			{
				return fusionResult;
			}
			set
			{
				fusionResult = value;
			}
		}

		public string FusionCurrency
		{
			get
			{
				return fusionCurrency;
			}
			set
			{
				fusionCurrency = value;
			}
		}

		/// <summary>
		/// Matches the substring in any letter case, because CardType is lowercased before the
		/// check.
		/// </summary>
		public bool IsEnhanced
		{
			get
			{
				return CardType.ToLower().Contains("enhcard");
			}
		}

		public string ItemNameTrackingId
		{
			get
			{
				return itemNameTrackingId;
			}
			set
			{
				itemNameTrackingId = value;
			}
		}

		public string ItemCategoryTrackingId
		{
			get
			{
				return itemCategoryTrackingId;
			}
			set
			{
				itemCategoryTrackingId = value;
			}
		}

		public string CardTypeSpawnedOnUse
		{
			get
			{
				return cardTypeSpawnedOnUse;
			}
			set
			{
				cardTypeSpawnedOnUse = value;
			}
		}

		/// <summary>
		/// Add and remove update the delegate without a lock. Each reads the current delegate,
		/// builds the combined or reduced one and installs it with CompareExchange only if no other
		/// thread changed it meanwhile; otherwise the loop retries with the value it found.
		/// </summary>
		public event EventHandler Occured
		{
			add
			{
				EventHandler current = Occurred;
				while (true)
				{
					EventHandler expected = current;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					current = Interlocked.CompareExchange(ref Occurred, updated, expected);
					if (!((object)current != expected))
					{
						break;
					}
				}
			}
			remove
			{
				EventHandler current = Occurred;
				while (true)
				{
					EventHandler expected = current;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					current = Interlocked.CompareExchange(ref Occurred, updated, expected);
					if (!((object)current != expected))
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// The defaults make a normal card usable once, with Gold as its burning currency, up to
		/// 100 copies allowed in the vanguard deck, and the CARD tracking category.
		/// </summary>
		public SpellComponent()
		{
			CardKind = CardManagerComponent.CardKind.Normal;
			NumUses = 1;
			MaximumAmountInVanguardDeck = 100;
			BurningCurrencyType = "Gold";
			ItemCategoryTrackingId = "CARD";
		}

		public abstract void ScalePreview(GameObject preview);

		/// <summary>
		/// By default a spell snaps to no target; overrides decide which objects qualify.
		/// </summary>
		public virtual bool ShouldSnapTo(GameObject target)
		{
			return false;
		}

		public abstract System.Collections.Generic.IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker);

		public abstract bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding);

		public string GetDescription()
		{
			string text = LocalizationManager.ResolveStringId(CardDescStr);
			CardUpgradeComponent cardUpgrade = GetComponent<CardUpgradeComponent>();
			// Lookbehind and lookahead capture only the text between braces, so "{Acid.Radius}"
			// yields the match "Acid.Radius".
			Regex regex = new Regex("(?<=\\{)[^}]*(?=\\})", RegexOptions.IgnoreCase);

			foreach (object item in regex.Matches(text))
			{
				float val = 0f;

				// With an upgrade component, the full placeholder name is looked up at the current
				// Level, with 0 as the fallback.
				if (cardUpgrade != null)
				{
					val = cardUpgrade.GetValue<float>(item.ToString(), cardUpgrade.Level, 0f);
				}
				else
				{
					string key = item.ToString();
					// Everything after the first dot names the property read through GetValue, so
					// "Acid.Radius" gives "Radius". With no dot, IndexOf returns -1, start becomes
					// 0 and the whole key is used. A null result leaves val at 0.
					int start = key.IndexOf('.') + 1;
					if (start != -1 && start < key.Length)
					{
						object value = GetValue(key.Substring(start));
						if (value != null)
						{
							val = (float)value;
						}
					}
				}

				// Rebuilds the placeholder with its braces, since the regex match excludes them.
				string oldValue = string.Format("{{{0}}}", item.ToString());

				// Whole numbers are requested with no decimals and others with one, so 40 asks for
				// 0 places and 0.25 asks for 1. Every occurrence of the same placeholder is
				// replaced in one call.
				text = text.Replace(oldValue, Ixtarex.Engine.LocalizationManager.FormatNumber(val, ((int)val == val) ? 0 : 1));
			}

			return text;
		}

		/// <summary>
		/// Raises Occured with this component as sender and empty event data; nothing happens when
		/// there are no subscribers.
		/// </summary>
		protected void OnOccured()
		{
			if (Occurred != null)
			{
				Occurred(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Base stop logic runs first, then OnSpellEnded is invoked if set. Because
		/// AcidBlastComponent calls this base before its own cleanup, listeners are notified before
		/// its death handlers are detached.
		/// </summary>
		public override void OnStop()
		{
			base.OnStop();
			if (OnSpellEnded != null)
			{
				OnSpellEnded();
			}
		}

		/// <summary>
		/// Spells without their own timing report as complete; AcidBlastComponent overrides this
		/// with its elapsed fraction.
		/// </summary>
		public virtual float Progress
		{
			get
			{
				return 1f;
			}
		}
	}
}
