/*
 * Turns parameter values of game components into colored, localized text for the Info and Upgrade
 * panels, driven by the per-parameter settings in ParameterInfos. Each ParameterInfos names a
 * formatter, a validity checker and an expander by enum, and the four static dictionaries map
 * those enum values to the static methods below. Selectors map a displayable-parameter attribute
 * to the parameter id to read for a given component. Expanders turn one value pair into zero or
 * more rows, each with its own ParameterInfos found by id in Parameters. Formatters wrap text in
 * font tags colored from this component's color properties, so they need the handler instance
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using Game.Components.Utils;
using Color = Ixtarex.Engine.Color;

namespace Game
{
	/// <summary>
	/// Holds the configurable parameter list and colors; the static tables are shared by every
	/// instance, while the colors read by formatters come from whichever instance is passed as
	/// paramHandler.
	/// </summary>
	[Ixtarex.Engine.ComponentAttribute("Game Specific/Meta/Parameter Handler", false)]
	public class ParameterHandlerComponent : Ixtarex.Engine.Component
	{
		/// <summary>
		/// Returns markup text; every formatter here returns an empty string for a null value.
		/// </summary>
		public delegate string Formatter(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler);
		/// <summary>
		/// Returns a yes/no verdict; the checkers here judge the sign of the value, the panel, or
		/// the component's upgrade level.
		/// </summary>
		public delegate bool ValidityChecker(object value, Component component, Panel panel);
		/// <summary>
		/// Returns the parameter id to read for a component, or null where the selector does not
		/// apply to that component.
		/// </summary>
		public delegate string Selector(DisplayableParameterAttribute attr, Component component);
		/// <summary>
		/// Each returned tuple holds a first value, a second value and the ParameterInfos used to
		/// display that row.
		/// </summary>
		public delegate List<Tuple<object, object, ParameterInfos>> Expander(object value, object secondValue, Component component, ParameterInfos paramInfos, ParameterHandlerComponent parameterHandler, Panel panel);

		/// <summary>
		/// Keys of FormattersDict; each ParameterInfos names one for the Info panel and one for the
		/// Upgrade panel.
		/// </summary>
		public enum Formatters
		{
			Default,
			Signed,
			Localized,
			Percentage,
			Time,
			TimeSigned,
			ResourceCapacity,
			TowerContainerDPS,
			NumberOfWalls,
			Health,
			DPS,
			Bonus,
			BoostCrystal,
			ProductionCapacity,
		}

		public enum Checkers
		{
			Default,
			StrictlyPositive,
			OnlyUpgrade,
			Level,
		}

		public enum Selectors
		{
			Default,
			Health,
			TrainingCost,
			TrainingTime,
			Capacity,
			Storage,
			StatueBonus,
			BattleFood,
			BattleBrick,
			CardCraftingCost,
			UpgradeReward,
			ReinforcementFoodToSpawn,
		}

		public enum Expanders
		{
			Default,
			XP,
			TroopsDPS,
			DPS,
			Health,
			BloodWolfDPS,
		}

		/// <summary>
		/// Picks the color in FormatterDefault and is the only input CheckerOnlyUpgrade looks at.
		/// </summary>
		public enum Panel
		{
			Info,
			Upgrade,
		}

        /// <summary>
        /// Every Formatters member has an entry here; a member added to the enum needs a matching
        /// entry.
        /// </summary>
        public static Dictionary<Formatters, Formatter> FormattersDict = new Dictionary<Formatters, Formatter>()
        {
            { Formatters.Default,			FormatterDefault		},
            { Formatters.Signed,			FormatterSigned			},
            { Formatters.Localized,			FormatterLocalized		},
            { Formatters.Percentage,		FormatterPercentage		},
            { Formatters.Time,				FormatterTime			},
            { Formatters.TimeSigned,		FormatterTimeSigned		},
            { Formatters.ResourceCapacity,	FormatterResourceCapacity		},
            { Formatters.TowerContainerDPS,	FormatterTowerContainerDPS		},
            { Formatters.NumberOfWalls,		FormatterNumberOfWalls			},
            { Formatters.Health,			FormatterHealth			},
            { Formatters.DPS,				FormatterDPS			},
            { Formatters.Bonus,				FormatterBonus			},
            { Formatters.BoostCrystal,		FormatterBoostCrystal	},
            { Formatters.ProductionCapacity,		FormatterProductionCapacity	},
        };
		
		/// <summary>
		/// Every Checkers member has an entry here.
		/// </summary>
		public static Dictionary<Checkers, ValidityChecker> CheckersDict = new Dictionary<Checkers, ValidityChecker>()
        {
            { Checkers.Default,			CheckerDefault			},
            { Checkers.StrictlyPositive,CheckerStrictlyPositive	},
            { Checkers.OnlyUpgrade,		CheckerOnlyUpgrade		},
            { Checkers.Level,		CheckerLevel		},
        };
		
		/// <summary>
		/// Every Selectors member has an entry here.
		/// </summary>
		public static Dictionary<Selectors, Selector> SelectorsDict = new Dictionary<Selectors, Selector>()
        {
            { Selectors.Default,				SelectorDefault				},
            { Selectors.Health,					SelectorHealth				},
            { Selectors.TrainingCost,			SelectorTrainingCost		},
            { Selectors.TrainingTime,			SelectorTrainingTime		},
            { Selectors.Capacity,				SelectorCapacity			},
            { Selectors.Storage,				SelectorStorage				},
            { Selectors.StatueBonus,			SelectorStatueBonus			},
            { Selectors.BattleFood,				SelectorBattleFood			},
            { Selectors.BattleBrick,			SelectorBattleBrick			},
            { Selectors.CardCraftingCost,		SelectorCardCraftingCost	},
            { Selectors.UpgradeReward,			SelectorUpgradeReward		},
            { Selectors.ReinforcementFoodToSpawn,	SelectorReinforcementFoodToSpawn	},
        };
		
        /// <summary>
        /// Every Expanders member has an entry here.
        /// </summary>
        public static Dictionary<Expanders, Expander> ExpandersDict = new Dictionary<Expanders, Expander>()
        {
            { Expanders.Default,				ExpanderDefault				},
            { Expanders.XP,						ExpanderXP					},
            { Expanders.TroopsDPS,				ExpanderTroopsDPS			},
            { Expanders.DPS,					ExpanderDPS					},
            { Expanders.Health,					ExpanderHealth				},
            { Expanders.BloodWolfDPS,			ExpanderBloodWolfDPS		},
        };

        #region Standard Formatters
        /// <summary>
        /// Converts the value to text and wraps it in a font tag whose color attribute is the
        /// color's RGBA8888 value as an unsigned integer. Floats use FloatPrecision when it is set
        /// (not -1) and two decimals otherwise; ints use the default number format; anything else,
        /// including the prefixed strings other formatters pass in, goes through ToString. Callers
        /// screen out null first, since GetType is called on value.
        /// </summary>
        private static string FormatValue(object value, Color32 color, ParameterInfos infos)
		{
			string stringValue;
			if (value.GetType() == typeof(float) && infos.FloatPrecision != -1)
			{
				stringValue = LocalizationManager.FormatNumber((float)value, infos.FloatPrecision);
			}
			else if (value is int)
			{
				stringValue = LocalizationManager.FormatNumber((int)value);
			}
			else if (value is float)
			{
				stringValue = LocalizationManager.FormatNumber((float)value, 2);
			}
			else
			{
	             stringValue = value.ToString();
			}
			return string.Format("<font color='{0}'>{1}</font>", color.ToUInt(PixelFormat.RGBA8888), stringValue);
		}
		
        /// <summary>
        /// Base formatter that most others end in: InfoColor on the Info panel, UpgradeColor on the
        /// Upgrade panel.
        /// </summary>
        private static string FormatterDefault(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";
			Color32 color = (panel == Panel.Info) ? paramHandler.InfoColor : paramHandler.UpgradeColor;
			return FormatValue(value, color, infos);
		}
		
        /// <summary>
        /// Prefixes '+' for zero and positive numbers, so 0 shows as '+0'; negative numbers get no
        /// prefix added. Because the result is a string, FormatValue takes its ToString branch, so
        /// precision has to be applied here.
        /// </summary>
        private static string FormatterSigned(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";

			Type type = value.GetType();
			
			if (type == typeof(int))
			{
				int intValue = (int)value;
				return FormatterDefault( ((intValue >= 0) ? "+" : "") + LocalizationManager.FormatNumber(intValue), 
										 component, panel, infos, paramHandler);
			}
			else if (type == typeof(float))
			{
				float floatValue = (float)value;
				// A FloatPrecision of -1 means unset, and two decimals are used, matching
				// FormatValue.
				string floatStringValue = (infos.FloatPrecision != -1)
												? LocalizationManager.FormatNumber(floatValue, infos.FloatPrecision)
												: LocalizationManager.FormatNumber(floatValue, 2);
				return FormatterDefault( ((floatValue >= 0) ? "+" : "") + floatStringValue, 
										 component, panel, infos, paramHandler);
			}
			else
			{
				return FormatterDefault(value, component, panel, infos, paramHandler);
			}
		}
		
        /// <summary>
        /// Treats a string value as a localization id and shows its resolved text; values of other
        /// types are shown unchanged.
        /// </summary>
        private static string FormatterLocalized(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";

			Type type = value.GetType();
			
			if (type == typeof(string))
			{
				string localizedValue = LocalizationManager.ResolveStringId((value as string));
				
				return FormatterDefault(localizedValue, component, panel, infos, paramHandler);
			}
			else
			{
				return FormatterDefault(value, component, panel, infos, paramHandler);
			}
		}
		
        /// <summary>
        /// Ints are taken as already being percent numbers, while floats are taken as fractions and
        /// multiplied by 100: 25 and 0.25f both put 25 into the menu.PercentageFormat string.
        /// </summary>
        private static string FormatterPercentage(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";

			Type type = value.GetType();
			
			if (type == typeof(int))
			{
				int intValue = (int)value;
				return FormatterDefault( LocalizationManager.FormatString("menu.PercentageFormat", intValue), 
										 component, panel, infos, paramHandler);
			}
			else if (type == typeof(float))
			{
				float floatValue = (float)value;
				// For floats the fallback here is 0 decimals, unlike the 2 used by the other
				// formatters.
				int floatPrecision = (infos.FloatPrecision != -1) ? (infos.FloatPrecision) : (0);
				
				return FormatterDefault( LocalizationManager.FormatString("menu.PercentageFormat", LocalizationManager.FormatNumber(floatValue * 100, floatPrecision)), 
										 component, panel, infos, paramHandler);
			}
			else
			{
				return FormatterDefault(value, component, panel, infos, paramHandler);
			}
		}
		
        /// <summary>
        /// Reads the number as seconds and shows it through DateTimeUtil.FormatTime with its second
        /// argument false.
        /// </summary>
        private static string FormatterTime(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";
			
			Type type = value.GetType();
			
			if (type == typeof(int))
			{
				int intValue = (int)value;
				return FormatterDefault( DateTimeUtil.FormatTime(Time.FromSeconds(intValue), false), 
										 component, panel, infos, paramHandler);
			}
			else if (type == typeof(float))
			{
				float floatValue = (float)value;
				return FormatterDefault( DateTimeUtil.FormatTime(Time.FromSeconds(floatValue), false), 
										 component, panel, infos, paramHandler);
			}
			else
			{
				return FormatterDefault(value, component, panel, infos, paramHandler);
			}
		}
		
        /// <summary>
        /// Same as FormatterTime with a '+' prefix for zero and positive durations.
        /// </summary>
        private static string FormatterTimeSigned(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";
			
			Type type = value.GetType();
			
			if (type == typeof(int))
			{
				int intValue = (int)value;
				string sign = (intValue >= 0) ?  "+" : "";
				return FormatterDefault( sign + DateTimeUtil.FormatTime(Time.FromSeconds(intValue), false), 
										 component, panel, infos, paramHandler);
			}
			else if (type == typeof(float))
			{
				float floatValue = (float)value;
				string sign = (floatValue >= 0) ?  "+" : "";
				return FormatterDefault( sign + DateTimeUtil.FormatTime(Time.FromSeconds(floatValue), false), 
										 component, panel, infos, paramHandler);
			}
			else
			{
				return FormatterDefault(value, component, panel, infos, paramHandler);
			}
		}
		
        /// <summary>
        /// For storage and production components, value only matters for the null check; the text
        /// comes from the component's live state. While scouting it shows only the lootable
        /// quantity, otherwise 'quantity / capacity', with each of the three pieces wrapped in its
        /// own font tag.
        /// </summary>
        private static string FormatterResourceCapacity(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";
			
			bool isScouting = component.Scene.GetGlobalComponent<PhaseComponent>().IsScouting;

			if (component is ResourceStorageComponent)
			{
				ResourceStorageComponent rs = component as ResourceStorageComponent;
				int quantityToDisplay = isScouting ? rs.LootableQuantity : rs.Quantity;
				
				// A storage that is also a keep adds the loot bonus of the first active
				// ResourceDistributorComponent for its resource type; with no distributor the
				// bonus is 0.
				if (isScouting && component.GetComponent<KeepComponent>() != null)
				{
					var resourceDistributor = component.Scene.EnumerateActiveComponents<ResourceDistributorComponent>().FirstOrDefault();
					quantityToDisplay += resourceDistributor != null ? resourceDistributor.GetLootBonus(rs.Type) : 0;
				}
				return FormatterDefault(LocalizationManager.FormatNumber(quantityToDisplay), component, panel, infos, paramHandler)
					+ (isScouting ? string.Empty
								  : FormatterDefault(" / ", component, panel, infos, paramHandler)
							  	+ FormatterDefault(LocalizationManager.FormatNumber(rs.Capacity), component, panel, infos, paramHandler));
			}
			else if (component is ProductionComponent)
			{
				ProductionComponent prod = component as ProductionComponent;
				int quantityToDisplay = isScouting ? prod.LootableQuantity : prod.Quantity;

				return FormatterDefault(LocalizationManager.FormatNumber(quantityToDisplay), component, panel, infos, paramHandler)
					+ (isScouting ? string.Empty
								  : FormatterDefault(" / ", component, panel, infos, paramHandler)
							  	+ FormatterDefault(LocalizationManager.FormatNumber(prod.Capacity), component, panel, infos, paramHandler));
			}
			else
			{
				return FormatterDefault(value, component, panel, infos, paramHandler);
			}
		}
		
        /// <summary>
        /// Shows the summed damage per second of the container's troops: each troop with a
        /// TowerTroopComponent adds AttackDamage / AttackDelay, and the total is rounded to an int.
        /// Example: troops dealing 10 every 0.5 s and 6 every 2 s give 20 + 3 = 23. Troops without
        /// that component add nothing.
        /// </summary>
        private static string FormatterTowerContainerDPS(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";
			
			if (component is TowerContainerComponent)
			{
				TowerContainerComponent tc = component as TowerContainerComponent;
				
				float dmg = 0;
				
				foreach (GameObject troop in tc.Troops)
				{
					TowerTroopComponent ttc = troop.GetComponent<TowerTroopComponent>();
					if (ttc != null)
						dmg += ttc.AttackDamage / ttc.AttackDelay;
				}
				
				return FormatterDefault(LocalizationManager.FormatNumber(GameMath.RoundInt(dmg)), 
										 component, panel, infos, paramHandler);
			}
			else
			{
				return FormatterDefault(value, component, panel, infos, paramHandler);
			}
		}
		
        /// <summary>
        /// Shows 'current / maximum' wall counts from the gameplay object's ConstructorComponent,
        /// using value only for the null check, and shows nothing when there is no constructor.
        /// </summary>
        private static string FormatterNumberOfWalls(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";

			ConstructorComponent constructor = paramHandler.Scene.GetGameplay().GetComponent<ConstructorComponent>();
			if (constructor != null)
			{
				return FormatterDefault( constructor.GetCurrentNumberOfWalls(), 
										 component, panel, infos, paramHandler) + 
				FormatterDefault(" / ", component, panel, infos, paramHandler) +
					FormatterDefault( constructor.GetCurrentMaximumNumberOfWalls(), 
									 component, panel, infos, paramHandler);
			}
			else
				return "";
		}
		
        /// <summary>
        /// Convert.ToInt32 rounds floats to the nearest integer with ties to even, so 99.5 shows as
        /// 100 and 100.5 also as 100.
        /// </summary>
        private static string FormatterHealth(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";

			return FormatterDefault( Convert.ToInt32(value, CultureInfo.InvariantCulture), 
									 component, panel, infos, paramHandler);
		}
		
        /// <summary>
        /// Gives the same output as FormatterDefault.
        /// </summary>
        private static string FormatterDPS(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";

			return FormatterDefault( value, 
									 component, panel, infos, paramHandler);
		}
		
        /// <summary>
        /// Like FormatterSigned, but it always uses BonusColor whatever the panel, by calling
        /// FormatValue directly.
        /// </summary>
        private static string FormatterBonus(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";
			
			Type type = value.GetType();
			
			if (type == typeof(int))
			{
				int intValue = (int)value;

				return FormatValue(((intValue >= 0) ? "+" : "") + LocalizationManager.FormatNumber(intValue), paramHandler.BonusColor, infos);
			}
			else if (type == typeof(float))
			{
				float floatValue = (float)value;
				string strValue = (infos.FloatPrecision != -1)
										? LocalizationManager.FormatNumber(floatValue, infos.FloatPrecision)
										: LocalizationManager.FormatNumber(floatValue, 2);

				return FormatValue(((floatValue >= 0) ? "+" : "") + strValue, paramHandler.BonusColor, infos);
			}
			else
			{
				return FormatValue(value, paramHandler.BonusColor, infos);
			}
		}

        /// <summary>
        /// Same as FormatterBonus, but with BoostCrystalColor.
        /// </summary>
        private static string FormatterBoostCrystal(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";
			
			Type type = value.GetType();
			
			if (type == typeof(int))
			{
				int intValue = (int)value;

				return FormatValue(((intValue >= 0) ? "+" : "") + LocalizationManager.FormatNumber(intValue), paramHandler.BoostCrystalColor, infos);
			}
			else if (type == typeof(float))
			{
				float floatValue = (float)value;
				string strValue = (infos.FloatPrecision != -1)
										? LocalizationManager.FormatNumber(floatValue, infos.FloatPrecision)
										: LocalizationManager.FormatNumber(floatValue, 2);

				return FormatValue(((floatValue >= 0) ? "+" : "") + strValue, paramHandler.BoostCrystalColor, infos);
			}
			else
			{
				return FormatValue(value, paramHandler.BoostCrystalColor, infos);
			}
		}

        /// <summary>
        /// For a resource producer, when the player has a RuneComponent, replaces value with the
        /// gain from upgrading: the next level's rate, boosted by the matching production rune,
        /// minus the current rate. The result is then shown signed.
        /// </summary>
        private static string FormatterProductionCapacity(object value, Component component, Panel panel, ParameterInfos infos, ParameterHandlerComponent paramHandler)
		{
			if (value == null)
				return "";
			
			RuneComponent runeComponent = paramHandler.Scene.GetPlayer().GetComponent<RuneComponent>();
			
			bool hasBoost = false;
			
			if (runeComponent != null && component.GetComponent<ResourceProductionComponent>() != null)
			{
				float currentResourcesPerHour = 0f;
				float potentialResourcesPerHour = 0f;
				
				UpgradeComponent communityHallUpgradeComponent = component.GetComponent<UpgradeComponent>();
				
				RuneComponent.Type runeType;
				// The checks run in this order, so a component with several production types uses
				// the first match; a component with none of them shows nothing.
				if (component.GetComponent<GoldProductionComponent>() != null)
					runeType = RuneComponent.Type.IncreaseGoldProduction;
				else if (component.GetComponent<IronProductionComponent>() != null)
					runeType = RuneComponent.Type.IncreaseIronProduction;
				else if (component.GetComponent<WoodProductionComponent>() != null)
					runeType = RuneComponent.Type.IncreaseWoodProduction;
				else if (component.GetComponent<StoneProductionComponent>() != null)
					runeType = RuneComponent.Type.IncreaseStoneProduction;
				else
					return "";
					
				currentResourcesPerHour = component.GetComponent<ResourceProductionComponent>().NumGeneratedResourcesPerHour;
				// The next-level rate is read under the key
				// '<ParameterId>.NumGeneratedResourcesPerHour' at Level + 1 and defaults to 0 when
				// absent, which makes the difference negative.
				potentialResourcesPerHour = communityHallUpgradeComponent.GetValue<int>(infos.ParameterId + ".NumGeneratedResourcesPerHour", communityHallUpgradeComponent.Level + 1, 0);
				
				// Only the next-level rate is boosted; hasBoost is not read afterwards.
				potentialResourcesPerHour = runeComponent.GetBoostedValue(runeType, potentialResourcesPerHour, out hasBoost);
				
				// The difference is a float, so FormatterSigned takes its float path. Example:
				// current rate 100, next-level rate 120 boosted to 132, gives +32.
				value = potentialResourcesPerHour - currentResourcesPerHour;
			}
			
			// With no RuneComponent or no ResourceProductionComponent, the original value is shown
			// signed.
			return FormatterSigned(value, component, panel, infos, paramHandler);
		}
        #endregion

        #region Validity Checkers
        /// <summary>
        /// Accepts everything, including null.
        /// </summary>
        private static bool CheckerDefault(object value, Component component, Panel panel)
		{
			return true;
		}
		
        /// <summary>
        /// Null fails; ints and floats must be above zero, so 0 fails; any other type passes.
        /// </summary>
        private static bool CheckerStrictlyPositive(object value, Component component, Panel panel)
		{
			if (value == null)
				return false;
			
			Type type = value.GetType();
			
			if (type == typeof(int))
			{
				int intValue = (int)value;
				
				return intValue > 0;
			}
			else if (type == typeof(float))
			{
				float floatValue = (float)value;
				
				return floatValue > 0f;
			}
			else
			{
				return true;
			}
		}
		
        /// <summary>
        /// Passes only on the Upgrade panel, whatever the value.
        /// </summary>
        private static bool CheckerOnlyUpgrade(object value, Component component, Panel panel)
		{
			return panel == Panel.Upgrade;
		}
		
        /// <summary>
        /// Casts the component itself rather than looking up a sibling. An UpgradeComponent passes
        /// only once its HighestLevel exceeds 1; any other component passes.
        /// </summary>
        private static bool CheckerLevel(object value, Component component, Panel panel)
		{
			UpgradeComponent uc = component as UpgradeComponent;
			
			if (uc != null)
			{
				return uc.HighestLevel > 1;
			}
			else
			{
				return true;
			}
		}
        #endregion

        #region Parameter Selectors
        /// <summary>
        /// Uses the attribute's ParameterId unchanged; the other selectors build ids from what the
        /// component is.
        /// </summary>
        private static string SelectorDefault(DisplayableParameterAttribute attr, Component c)
		{
			return attr.ParameterId;
		}
		
        /// <summary>
        /// Buildings are checked first, so a building never gets a pet id. An attack pet gets the
        /// defensive earth id only when it is both Earth category and defensive; everything else
        /// gets troop health.
        /// </summary>
        private static string SelectorHealth(DisplayableParameterAttribute attr, Component c)
		{
			if (c.GetComponent<BuildingComponent>() != null) 
			{
				return "BuildingHealth";
			} 
			else 
			{
				AttackPetComponent atkPet = c.GetComponent<AttackPetComponent>();
				if (atkPet != null && atkPet.Category == AttackPetComponent.PetCategory.Earth && atkPet.IsDefensive) 
				{
					return "DefensiveEarthPetHealth";
				} 
				else 
				{
					return "TroopHealth";
				}
			}
		}
		
        /// <summary>
        /// Keeps the attribute's ParameterId as a suffix: for a hero, ParameterId X becomes
        /// 'SummonCostX', otherwise 'TrainingCostX'.
        /// </summary>
        private static string SelectorTrainingCost(DisplayableParameterAttribute attr, Component c)
		{
			if (c.GetComponent<HeroComponent>() != null) 
			{
				return "SummonCost" + attr.ParameterId;
			} 
			else 
			{
				return "TrainingCost" + attr.ParameterId;
			}
		}
		
        /// <summary>
        /// Heroes read their summon time, everything else its training time.
        /// </summary>
        private static string SelectorTrainingTime(DisplayableParameterAttribute attr, Component c)
		{
			if (c.GetComponent<HeroComponent>() != null) 
			{
				return "SummonTime";
			} 
			else 
			{
				return "TrainingTime";
			}
		}
		
        /// <summary>
        /// Casts the component itself, so only a ResourceProductionComponent gets an id and every
        /// other component gets null. The id is the resource type name plus 'Lootable' while
        /// scouting and plus 'Capacity' otherwise; a missing PhaseComponent counts as not scouting.
        /// </summary>
        private static string SelectorCapacity(DisplayableParameterAttribute attr, Component c)
		{
			ResourceProductionComponent rpc = c as ResourceProductionComponent;
			
			if (rpc != null)
			{
                PhaseComponent phaseComp = c.Scene.GetGlobalComponent<PhaseComponent>();
				if(phaseComp != null && phaseComp.IsScouting)
				{
					return rpc.ResourceType.ToString() + "Lootable";
				}
				else
				{
					return rpc.ResourceType.ToString() + "Capacity";
				}
			}
			else
			{
				return null;
			}
		}
		
        /// <summary>
        /// Storage counterpart of SelectorCapacity, ending in 'Storage' outside scouting.
        /// </summary>
        private static string SelectorStorage(DisplayableParameterAttribute attr, Component c)
		{
			ResourceStorageComponent rsc = c as ResourceStorageComponent;
			
			if (rsc != null)
			{
                PhaseComponent phaseComp = c.Scene.GetGlobalComponent<PhaseComponent>();
				if(phaseComp != null && phaseComp.IsScouting)
				{
					return rsc.Type.ToString() + "Lootable";
				}
				else
				{
					return rsc.Type.ToString() + "Storage";
				}
			}
			else
			{
				return null;
			}
		}
		
        /// <summary>
        /// Only the two listed statue types get an id; any other type, or a component that is not a
        /// statue, gets null.
        /// </summary>
        private static string SelectorStatueBonus(DisplayableParameterAttribute attr, Component c)
		{
			BoosterStatueComponent b = c as BoosterStatueComponent;
			
			if (b != null)
			{
				switch (b.Type)
				{
					case StatueBonusType.PVEDamageBoost:
						return "PVEBonusPercentage";
					case StatueBonusType.XPBoost:
						return "XPBonusPercentage";
				}
			}
			
			return null;
		}
		
        /// <summary>
        /// Both BattleFood and BattleBrick ids apply only to an object with a FoodDecoyComponent.
        /// </summary>
        private static string SelectorBattleFood(DisplayableParameterAttribute attr, Component c)
		{
			if (c.GetComponent<FoodDecoyComponent>() != null) 
			{
				return "BattleFood";
			} 
			else 
			{
				return null;
			}
		}
		
        private static string SelectorBattleBrick(DisplayableParameterAttribute attr, Component c)
		{
			if (c.GetComponent<FoodDecoyComponent>() != null) 
			{
				return "BattleBrick";
			} 
			else 
			{
				return null;
			}
		}
		
        /// <summary>
        /// Inserts the pack's currency type between the craft id and 'Cost': with currency type C,
        /// 'RegularCraft' becomes 'RegularCraftCCost'. An unlisted ParameterId leaves the currency
        /// empty, giving ParameterId + 'Cost'.
        /// </summary>
        private static string SelectorCardCraftingCost(DisplayableParameterAttribute attr, Component c)
		{
			CardCrafterComponent ccc = c as CardCrafterComponent;
			
			if (ccc != null)
			{
				string packCurrency = string.Empty;
				switch (attr.ParameterId)
				{
					case "RegularCraft":
						packCurrency = ccc.RegularPackCurrencyType;
						break;
					case "UltimateCraft":
						packCurrency = ccc.UltimatePackCurrencyType;
						break;
					case "BoostedCraft":
						packCurrency = ccc.BoostedPackCurrencyType;
						break;
				}
				
				return attr.ParameterId + packCurrency + "Cost";
			}
			else
			{
				return null;
			}
		}
		
        /// <summary>
        /// Reads the reward set for the next level (Level + 1) and returns 'UpgradeReward' plus its
        /// type only when the type is non-empty and the amount is above zero; otherwise it returns
        /// null.
        /// </summary>
        private static string SelectorUpgradeReward(DisplayableParameterAttribute attr, Component c)
		{
			AssetUpgradeComponent auc = c as AssetUpgradeComponent;
			
			if (auc != null)
			{
				string rewardType = auc.GetValue<string>("UpgradeRewardType", auc.Level + 1, string.Empty);
				int rewardAmount = auc.GetValue<int>("UpgradeRewardAmount", auc.Level + 1, 0);
				
				if (!string.IsNullOrEmpty(rewardType) && rewardAmount > 0)
				{
					return "UpgradeReward" + rewardType;
				}
			}
			
			return null;
		}
		
        /// <summary>
        /// A skeleton prince hero reads its summons per cast instead of the food spawn count.
        /// </summary>
        private static string SelectorReinforcementFoodToSpawn(DisplayableParameterAttribute attr, Component c)
		{
			if (c.GetComponent<HeroSkeletonPrinceComponent>() != null) 
			{
				return "SummonsPerCast";
			} 
			else 
			{
				return "FoodSpawn";
			}
		}
        #endregion

        #region Value Expanders
        /// <summary>
        /// Ints are multiplied and rounded back to an int through GameMath.RoundInt, floats stay
        /// floats, and null or other types come back unchanged. Example: factor 0.5 turns int 10
        /// into int 5 and 10f into 5f.
        /// </summary>
        public static object FactorValue(object value, float conversionFactor)
		{
			if (value == null)
				return value;

			Type type = value.GetType();
			
			if (type == typeof(int))
			{
				return GameMath.RoundInt(conversionFactor * (int)value);
			}
			else if (type == typeof(float))
			{
				return conversionFactor * (float)value;
			}
			else
			{
				return value;
			}
		}
		
        /// <summary>
        /// One row holding the pair and infos as given; the other expanders start from this or fall
        /// back to it.
        /// </summary>
        public static List<Tuple<object, object, ParameterInfos>> ExpanderDefault(object value, object secondValue, Component component, ParameterInfos paramInfos, ParameterHandlerComponent parameterHandler, Panel panel)
		{
			return new List<Tuple<object, object, ParameterInfos>>
			{
				new Tuple<object, object, ParameterInfos>(value, secondValue, paramInfos)
			};
		}
		
        /// <summary>
        /// On either panel, adds a row for an active XP statue bonus: first value 0, second value
        /// the bonus on secondValue, shown with the 'BonusXP' entry of Parameters.
        /// </summary>
        public static List<Tuple<object, object, ParameterInfos>> ExpanderXP(object value, object secondValue, Component component, ParameterInfos paramInfos, ParameterHandlerComponent parameterHandler, Panel panel)
		{
			List<Tuple<object, object, ParameterInfos>> list = ExpanderDefault(value, secondValue, component, paramInfos, parameterHandler, panel);

			PlayerProfileComponent playerProfile = parameterHandler.Scene.GetPlayer().GetComponent<PlayerProfileComponent>();

			if(playerProfile != null && playerProfile.Bonus != null)
			{
				// Only the first bonus that is an XP boost and active at the commander's timestamp
				// is used.
				var bonusInfo = playerProfile.Bonus.FirstOrDefault(x => x.BonusType == StatueBonusType.XPBoost && x.IsActive(parameterHandler.Scene.Commander.TimeStamp));

				if(bonusInfo != null)
				{
					// secondValue must be a boxed int here, and the int cast truncates toward
					// zero. Example: multiplier 0.2 and 151 give 30.
					int baseValue = (int) secondValue;

					int bonusValueDisplay = (int) (bonusInfo.Multiplier * baseValue);
					
					list.Add(new Tuple<object, object, ParameterInfos>(0, bonusValueDisplay, parameterHandler.Parameters.FirstOrDefault(x => x.ParameterId == "BonusXP")));
				}
			}			

			return list;
		}

        /// <summary>
        /// On the Info panel only, adds a row for an active PVE damage bonus: first value the bonus
        /// on value, second value 0, shown with the 'BonusDPS' entry.
        /// </summary>
        public static List<Tuple<object, object, ParameterInfos>> ExpanderTroopsDPS(object value, object secondValue, Component component, ParameterInfos paramInfos, ParameterHandlerComponent parameterHandler, Panel panel)
		{
			List<Tuple<object, object, ParameterInfos>> list = ExpanderDefault(value, secondValue, component, paramInfos, parameterHandler, panel);
			
			if(panel == Panel.Info)
			{
				PlayerProfileComponent playerProfile = parameterHandler.Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
				if(playerProfile != null && playerProfile.Bonus != null)
				{
					var bonusInfo = playerProfile.Bonus.FirstOrDefault(x => x.BonusType == StatueBonusType.PVEDamageBoost && x.IsActive(parameterHandler.Scene.Commander.TimeStamp));
					
					if(bonusInfo != null)
					{
						// value must be a boxed float for this cast. Example: multiplier 0.1 and
						// 250f give 25.
						int bonusValueDisplay = (int) (bonusInfo.Multiplier * (float) value);
						
						list.Add(new Tuple<object, object, ParameterInfos>(bonusValueDisplay, 0, parameterHandler.Parameters.FirstOrDefault(x => x.ParameterId == "BonusDPS")));
					}
				}
			}

			return list;
		}

        /// <summary>
        /// On the Info panel, when the component implements IDPS and its combined DPS modifier
        /// differs from 1, adds one row per boost-crystal modifier holding the extra damage; other
        /// modifier types add nothing.
        /// </summary>
        public static List<Tuple<object, object, ParameterInfos>> ExpanderDPS(object value, object secondValue, Component component, ParameterInfos paramInfos, ParameterHandlerComponent parameterHandler, Panel panel)
		{
			List<Tuple<object, object, ParameterInfos>> list = ExpanderDefault(value, secondValue, component, paramInfos, parameterHandler, panel);
			
			if(panel == Panel.Info)
			{
				IDPS dpsComponent = component as IDPS;
				
				if(dpsComponent != null && dpsComponent.DPSModifier.Value != 1)
				{
					foreach( ModifierStack<AttackModifier>.Modifier mod in dpsComponent.DPSModifier.Modifiers)
					{
						switch( mod.Type )
						{
							case AttackModifier.AttackBoostCrystal:
							{
								// Only the part above 1 counts as extra: a modifier of 1.5 on a
								// value of 200f gives 100, truncated to an int.
								int bonusValueDisplay = (int) ((mod.Value - 1) * (float) value);
						
								list.Add(new Tuple<object, object, ParameterInfos>(bonusValueDisplay, 0, parameterHandler.Parameters.FirstOrDefault(x => x.ParameterId == "BoostCrystalDPS")));
								break;
							}
						}
					}
				}
			}
			
			return list;
		}

        /// <summary>
        /// Outside the Build phase, when the component itself is a HealthComponent whose MaxHealth
        /// differs from OriginalMaxHealth, the incoming values are dropped. In their place go a row
        /// with the original maximum in both slots and a 'BoostCrystalHealth' row for the
        /// difference. Example: 1200 against 1000 gives rows (1000, 1000) and (200, 0). In every
        /// other case it falls back to ExpanderDefault.
        /// </summary>
        public static List<Tuple<object, object, ParameterInfos>> ExpanderHealth(object value, object secondValue, Component component, ParameterInfos paramInfos, ParameterHandlerComponent parameterHandler, Panel panel)
		{
			HealthComponent healthComponent = component as HealthComponent;
			
			if(healthComponent != null && component.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build)
			{				
				float maxHealthDiff = healthComponent.MaxHealth - healthComponent.OriginalMaxHealth;
				
				if(maxHealthDiff != 0)
				{
					var list = new List<Tuple<object, object, ParameterInfos>>
					{
						new Tuple<object, object, ParameterInfos>(healthComponent.OriginalMaxHealth, healthComponent.OriginalMaxHealth, paramInfos)
					};

					list.Add(new Tuple<object, object, ParameterInfos>(maxHealthDiff, 0, parameterHandler.Parameters.FirstOrDefault(x => x.ParameterId == "BoostCrystalHealth")));

					return list;
				}
			}
			
			return ExpanderDefault(value, secondValue, component, paramInfos, parameterHandler, panel);
		}
		
        /// <summary>
        /// Replaces the single row with one row per blood-rage threshold. The first value is the
        /// threshold's current DPS, the second the next-level value from the sibling
        /// UpgradeComponent, and the infos the entry 'BloodRage&lt;n&gt;DPS' with n counted from 1.
        /// With no thresholds the list is empty, so not even the original value is kept.
        /// </summary>
        public static List<Tuple<object, object, ParameterInfos>> ExpanderBloodWolfDPS(object value, object secondValue, Component component, ParameterInfos paramInfos, ParameterHandlerComponent parameterHandler, Panel panel)
		{
			PetBloodWolfComponent bloodWolfComponent = component as PetBloodWolfComponent;
			
			if(bloodWolfComponent != null)
			{
				var list = new List<Tuple<object, object, ParameterInfos>>();

				UpgradeComponent upgradeComponent = bloodWolfComponent.GetComponent<UpgradeComponent>();				
				
				for(int i = 0; i < bloodWolfComponent.BloodRageThresholds.Count; ++i)
				{
					// For i = 0 this reads 'PetBloodWolf.BloodRageDPS1' at Level + 1, with 0 when
					// absent, and looks up 'BloodRage1DPS'.
					list.Add(new Tuple<object, object, ParameterInfos>(bloodWolfComponent.BloodRageThresholds[i].DPS, 
										upgradeComponent.GetValue<float>("PetBloodWolf.BloodRageDPS" + (i + 1), upgradeComponent.Level + 1, 0f),
										parameterHandler.Parameters.FirstOrDefault(x => x.ParameterId == "BloodRage" + (i + 1) + "DPS")));
				}
				
				return list;
			}
			else
			{
				return ExpanderDefault(value, secondValue, component, paramInfos, parameterHandler, panel);
			}
		}
		#endregion

		/// <summary>
		/// Per-parameter display settings; the enum properties select entries from the four
		/// dictionaries, and the rest tune scaling, precision and visibility.
		/// </summary>
		public class ParameterInfos
		{
            public ParameterInfos()
            {
                // Set non-usual default values as they are initialized at their zero value by the deserializer
                ConversionFactor = 1f;
                ShowInScoutMode = true;
                FloatPrecision = -1;
            }

            /// <summary>
            /// Matched by the expanders' lookups in Parameters, and used by
            /// FormatterProductionCapacity as the prefix of its upgrade key.
            /// </summary>
            public string ParameterId { get; set; }
            [LocalizationString]
            public string DisplayNameId { get; set; }
            [LocalizationString]
            public string DisplayDescriptionId { get; set; }
            [FileName("All", "*.*")]
            public string DisplayIcon { get; set; }
            /// <summary>
            /// Keys into FormattersDict, like UpgradeFormatter below.
            /// </summary>
            public Formatters InfoFormatter { get; set; }
            public Formatters UpgradeFormatter { get; set; }
			public Checkers ParamChecker { get; set; }
            public Expanders ParamExpander { get; set; }
            /// <summary>
            /// The default of 1 leaves numbers unchanged when passed to FactorValue.
            /// </summary>
            public float ConversionFactor { get; set; }
            /// <summary>
            /// -1 means unset: FormatValue, the signed and bonus formatters then use two decimals,
            /// and FormatterPercentage uses none.
            /// </summary>
            public int FloatPrecision { get; set; }
            public bool DiffValueForUpgrade { get; set; }
            public bool ShowInScoutMode { get; set; }
            public bool IsNumberParameter { get; set; }
		}

		/// <summary>
		/// The expanders search this by ParameterId with FirstOrDefault, so an id with no entry
		/// gives its extra row a null ParameterInfos.
		/// </summary>
		public List<ParameterInfos> Parameters { get; set; }
		
		/// <summary>
		/// FormatterDefault uses this on the Info panel and UpgradeColor on the Upgrade panel.
		/// </summary>
		public Color InfoColor { get; set; }
		public Color UpgradeColor { get; set; }
		/// <summary>
		/// Used by FormatterBonus on both panels, as BoostCrystalColor is by FormatterBoostCrystal.
		/// </summary>
		public Color BonusColor { get; set; }
		public Color BoostCrystalColor { get; set; }
		
		[FileName("*.tga,*.png", "*.*")]
		public string UpgradeArrowTexture { get; set; }
    }

}
