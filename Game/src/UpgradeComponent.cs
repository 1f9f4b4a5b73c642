/*
 * Tracks a component's upgrade level against a table keyed by its "Level" column, and runs timed
 * upgrades from start through completion, cancel or paid skip. Changing Level while active
 * re-applies that level's row and reloads the next level's upgrade time, which feeds
 * NextUpgradeTime and TimeRemaining. Upgrades start through RPCs or the Immediately methods, which
 * stamp the start time. A per-tick check then completes the upgrade once the remaining time
 * reaches zero during the build phase. Battle code can lower the level for a while, and the stored
 * original comes back on stop or when the profile is serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixtarex.Util;
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
	[ComponentAttribute("Game Specific/Meta/Upgrade/Upgrade", false)]
	[KeepInHeadlessMode(true)]
	public class UpgradeComponent : PropertyTableComponent, IVanguardDataUser
	{	
		/// <summary>
		/// Carries only the level for the vanguard data exchange in GetData and SetData.
		/// </summary>
		public class UpgradeVanguardData : VanguardData
		{
			public int Level { get; set; }
		}
		/// <summary>
		/// Backing level, starting at 1, which is also the floor used by ReduceLevelForBattle and
		/// CheatResetLevel.
		/// </summary>
		private int level = 1;
		/// <summary>
		/// Raised by StartUpgradeImmediately with the start time and whether instant gems were
		/// used.
		/// </summary>
		public static readonly RoutedEvent<UpgradeEventArgs> UpgradeStartedEvent = new RoutedEvent<UpgradeEventArgs>();

		public event RoutedEventHandler<UpgradeEventArgs> UpgradeStarted
		{
			add    { AddHandler(UpgradeStartedEvent, value); }
			remove { RemoveHandler(UpgradeStartedEvent, value); }
		}

		/// <summary>
		/// Raised by CompleteUpgrade after the level is raised and the upgrade state is cleared.
		/// </summary>
		public static readonly RoutedEvent<UpgradeCompletedEventArgs> UpgradeCompletedEvent = new RoutedEvent<UpgradeCompletedEventArgs>();

		public event RoutedEventHandler<UpgradeCompletedEventArgs> UpgradeCompleted
		{
			add    { AddHandler(UpgradeCompletedEvent, value); }
			remove { RemoveHandler(UpgradeCompletedEvent, value); }
		}

		/// <summary>
		/// Raised by CancelUpgradeImmediately before the upgrade state is cleared.
		/// </summary>
		public static readonly RoutedEvent<UpgradeEventArgs> UpgradeCancelledEvent = new RoutedEvent<UpgradeEventArgs>();
		
		public event RoutedEventHandler<UpgradeEventArgs> UpgradeCancelled
		{
			add    { AddHandler(UpgradeCancelledEvent, value); }
			remove { RemoveHandler(UpgradeCancelledEvent, value); }
		}
		
		/// <summary>
		/// HUD listener handle, removed and cleared in Destroy when both it and the HUD exist.
		/// </summary>
		protected object popupListener;

		/// <summary>
		/// Level held before ReduceLevelForBattle lowered it; -1 means no reduction is active.
		/// </summary>
		private int savedLevel = -1;

		/// <summary>
		/// Set in OnStart from the gameplay object and used by NativeGetInfoMenuData.
		/// </summary>
		protected ParameterHandlerComponent parameterHandler;
		
		/// <summary>
		/// -1 means use the table's upgrade time; any other value replaces it in NextUpgradeTime
		/// and NonBoostedNextUpgradeTime.
		/// </summary>
		public int ForcedUpgradeTime { get; set; }
		
		/// <summary>
		/// Seconds needed to reach the next level, reloaded from the table by
		/// ApplyUpgradeConditions on each level change.
		/// </summary>
		private int nextUpgradeTime;

		[DoNotSerialize]
		public ConstantTime TimeRemaining
		{
			get
			{
				if (Upgrading)
				{
					// Subtracts the time elapsed since UpgradeTimeStamp from the boosted duration,
					// so a 600 s upgrade started 250 s ago leaves 350 s. The result goes negative
					// once overdue, which is why completion tests for <= 0.
					return NextUpgradeTime - ConstantTime.FromSeconds((float)(Scene.Commander.TimeStamp - UpgradeTimeStamp).TotalSeconds);
				}
				// Zero when idle.
				return ConstantTime.Zero;
			}
		}

		[DisplayableParameter("Level")]
		[Choice("Level_Values")]
		public int Level 
		{ 
			get 
			{
				return level;
			} 
			set 
			{
				// Only a real change re-applies the row, and only when active; an inactive
				// component is applied later by OnActivate.
				if (level!=value)
				{
					level = value;
					if (Active)
						ApplyCurrentLevel();
				}
			}
		}

		[PassCheckSum]
		public Dictionary<string, int> Level_Values
		{
			get
			{
				Dictionary<string, int> choices = new Dictionary<string, int>();
				// Builds the level choices shown for Level from the table's Level column, with
				// each level's text as the key, so a repeated level collapses to one entry; with
				// no table or column the result is empty.
				int[] levels = table!=null ? table.GetColumnForField<int>("Level") : null;
				if (levels!=null)
				{
					foreach(int lvl in levels)
						choices[lvl.ToString()] = lvl;
				}
				return choices;
			}
		}

		/// <summary>
		/// Lazy cache of the largest table level. -2 means not computed yet and -1 means the table
		/// or column is missing; OnTableRefreshed resets it to -2.
		/// </summary>
		private int highestLevel = highestLevelNotInitialized;
		private const int highestLevelNotFound = -1;
		private const int highestLevelNotInitialized = -2;
		public int HighestLevel
		{
			get
			{
				if (highestLevel==highestLevelNotInitialized)
				{
					int[] levels = table!=null ? table.GetColumnForField<int>("Level") : null;
					if (levels==null)
						highestLevel = highestLevelNotFound;
					else
						highestLevel = levels.Max();
				}
				return highestLevel;
			}
		}

		public bool CanBeUpgraded
		{
			get
			{
				// Needs at least level 2 in the table; a missing table gives -1 and so false.
				return HighestLevel>1;
			}

		}

		
		public UpgradeComponent()
		{
			// Defaults: table path, a fresh rune, no forced time, every upgrade action allowed,
			// and the localization ids shown for max level and in-progress failures.
			DatabasePath = "Design/Siege_Data.xls";
			CurrentRune = new RuneComponent.Rune();
			ForcedUpgradeTime = -1;
			CanStartUpgrade = true;
			CanInstantUpgrade = true;
			CanSkipUpgrade = true;
			CanCancelUpgrade = true;
			ShowInfoParameters = true;
			MaxLevelReachedFailedConditionId = "menu.MaximumLevelReached";
			UpgradingFailedConditionId = "menu.UpgradeInProgress";
		}
		
		public T GetValue<T>(string field, int level, T defaultValue = default(T))
		{
			// The row is found by matching the Level column; T picks the conversion.
			object cell = table!=null ? table.GetCellByFieldValue<int>("Level", level, field) : null;
			// A missing table, row or field, or a failed conversion, returns defaultValue.
			if (cell!=null)
			{
				object value = Database.ForceConvert(typeof(T), cell);
				if (value!=null)
					return (T)value;
			}
			return defaultValue;
		}
		
		public bool CanCompleteUpgradeInAttackPhase { get; protected set; }
		
		#region Channel / multi-upgrades
		
		/// <summary>
		/// Upgrades sharing a channel exclude each other through the SimultaneousUpgrade condition.
		/// </summary>
		public int UpgradeChannel { get; protected set; }
		
		//this one is used by the BoosterPopup to check if an upgrade can be launched instantly
		public bool CanStartUpgrade { get; protected set; }
		
		//used to not launch certain events if only incompatible upgrades are in progress
		public bool CanInstantUpgrade { get; protected set; }
		
		//used to activate or not the skip upgrades button in the UpgradingMenu
		public bool CanSkipUpgrade { get; protected set; }
		
		//use to activate or not the cancel upgrades button in the UpgradingMenu
		public bool CanCancelUpgrade { get; protected set; }

		//used to active or not the info button on the building menu
		public bool ShowInfoParameters { get; set; }

		#endregion
		
		#region Conditions
		[PassCheckSum]
		[LocalizationString]
		public string MaxLevelReachedFailedConditionId { get; set; }

		[PassCheckSum]
		[LocalizationString]
		public string UpgradingFailedConditionId { get; set; }

		// Boosters

		public float BoosterSpeedUp { get; set; }

		/// <summary>
		/// Duration modifier applied in NextUpgradeTime. It is taken from the player at start,
		/// rebuilt from BoosterSpeedUp in OnStart, and reset in StopUpgrade.
		/// </summary>
		public RuneComponent.Rune CurrentRune { get; set; }

		public List<string> BoosterCategory { get; set; }

		#endregion

		[DoNotSerialize]
		public ConstantTime NextUpgradeTime
		{
			get
			{
			    int upgradeTime;
				
				// The cheat flag, captured at upgrade start, replaces the whole duration with a
				// fixed short timer and skips the rune.
				if (CheatSkipTimer)
				{
					return ConstantTime.FromSeconds(SmallTimer.NbSeconds);
				}
			    else
			    {
			        upgradeTime = (ForcedUpgradeTime == -1) ? nextUpgradeTime : ForcedUpgradeTime;

			        bool bRuneActive;

			        // The rune-active flag is discarded; only the boosted duration matters here.
			        return CurrentRune.GetBoostedValue(ConstantTime.FromSeconds(upgradeTime), out bRuneActive);
			    }
			}
		}

		/// <summary>
		/// Same choice of duration as NextUpgradeTime, without the rune boost.
		/// </summary>
		public ConstantTime NonBoostedNextUpgradeTime
		{
			get
			{
			    int upgradeTime;
				
				if (CheatSkipTimer)
				{
					return ConstantTime.FromSeconds(SmallTimer.NbSeconds);
				}
			    else
			    {
			        upgradeTime = (ForcedUpgradeTime == -1) ? nextUpgradeTime : ForcedUpgradeTime;

			        return ConstantTime.FromSeconds(upgradeTime);
			    }
			}
		}

		/// <summary>
		/// To be used for a LevelUpgradeComponent
		/// </summary>
		[DisplayableParameter("XP")]
		[DoNotSerialize]
		public int XpGain { get; set; }

		/// <summary>
		/// Adds the multiplier-scaled share of the first active XP boost to the base XP. For xp 100
		/// and multiplier 0.5 the result is 150; for xp 15 and multiplier 0.1 the bonus truncates
		/// from 1.5 to 1, giving 16. With a missing scene, player, profile or bonus list, or no
		/// active boost, xp comes back unchanged.
		/// </summary>
		public static int applyBonusOnXPFromScene(int xp, Scene scene)
		{
			if (scene != null)
			{
				GameObject player = scene.GetPlayer();
				if (player != null)
				{
					PlayerProfileComponent profile = player.GetComponent<PlayerProfileComponent>();
					if (profile != null)
					{
						if (profile.Bonus != null)
						{
							var bonus = profile.Bonus.FirstOrDefault(x => x.IsActive(scene.Commander.TimeStamp) && x.BonusType == StatueBonusType.XPBoost);

							if (bonus != null)
								xp = (int)(bonus.Multiplier * xp) + xp;
						}
					}
				}
			}
			return xp;
		}

		public int XpGainWithBonus
		{
			get
			{
				return UpgradeComponent.applyBonusOnXPFromScene(this.XpGain, this.Scene);
			}
		}

		public DateTime UpgradeTimeStamp { get; private set; }

		public bool CheatSkipTimer { get; protected set; }

		#region Upgrading
		public bool Upgrading { get; protected set; }
		
		protected virtual bool UpgradeConditionRespected(UpgradeConditions conditions, int level, Scene scene = null)
		{
			// Callers may check against another scene; otherwise the component's own scene is
			// used.
			Scene finalScene = scene != null ? scene : Scene;

			if (conditions == UpgradeConditions.MaxLevelReached)
				return (level <= HighestLevel);
			if (conditions == UpgradeConditions.SimultaneousUpgrade)
				return !finalScene.EnumerateActiveComponents<UpgradeComponent>().Any(x => x.Upgrading && x.UpgradeChannel == UpgradeChannel);
			if (conditions == UpgradeConditions.UpgradeInProgress)
				return !Upgrading;
			// Conditions not handled here pass; subclasses may override this to check them.
			return true;
		}
		
		public virtual bool CanUpgradeToLevel(UpgradeConditions conditions, int level, bool returnOnFistFailingCondition = false)
		{
			UpgradeConditions failingConditions;
			return CanUpgradeToLevel(conditions, out failingConditions, level, returnOnFistFailingCondition);
		}

		public virtual bool CanUpgradeToLevel(UpgradeConditions conditions, out UpgradeConditions failingConditions, int level, bool returnOnFistFailingCondition = false, Scene scene = null)
		{
			failingConditions = UpgradeConditions.None;
			
			// Walks the enum in ascending numeric order, as Enum.GetValues returns it. Each flag
			// requested in conditions is tested and failures are OR-ed together. With early
			// return, failingConditions holds only the failures found up to that point.
			foreach(UpgradeConditions c in UpgradeConditionsValues)
			{
				if (c==UpgradeConditions.All)
					continue;
				if ((conditions & c)!=UpgradeConditions.None)
				{
					if (UpgradeConditionRespected(c, level, scene))
						continue;
					
					failingConditions |= c;

					if (returnOnFistFailingCondition)
						return false;
				}
			}
			return failingConditions==UpgradeConditions.None;
		}

		public bool CanUpgrade(UpgradeConditions conditions, out UpgradeConditions failingConditions, bool returnOnFistFailingCondition = false, Scene scene = null)
		{
			// Targets the level right after the current one.
			return CanUpgradeToLevel(conditions, out failingConditions, Level+1, returnOnFistFailingCondition, scene);
		}

		public bool CanUpgrade(UpgradeConditions conditions)
		{
			UpgradeConditions failingConditions;
			// Stops at the first failure, since the caller only needs a yes or no.
			return CanUpgrade(conditions, out failingConditions, true);
		}

		public bool CanUpgrade()
		{
			return CanUpgrade(UpgradeConditions.All);
		}

		private static readonly UpgradeConditions[] UpgradeConditionsValues = (UpgradeConditions[])Enum.GetValues(typeof(UpgradeConditions));
		
		/// <summary>
		/// Order in which a failure is reported to the player. Only the first failing condition in
		/// this list gets a message; conditions not listed here, such as SimultaneousUpgrade, are
		/// never chosen, so a set holding only those gives "".
		/// </summary>
		private static readonly UpgradeConditions[] UpgradeConditionsOrderedByPriority = new UpgradeConditions[]
		{
			UpgradeConditions.UpgradeInProgress,
			UpgradeConditions.ItemInInventory,
			
			UpgradeConditions.KeepLevelRequired,
			UpgradeConditions.ChapterCompleted,
			UpgradeConditions.BarrackLevelRequired,
			UpgradeConditions.BlacksmithLevelRequired,
			UpgradeConditions.GuildWarshipLevelRequired,
			UpgradeConditions.AltarLevelRequired,
			UpgradeConditions.PlayerLevelRequired,
			UpgradeConditions.VIPLevelRequired,
			UpgradeConditions.OwnedCard,
			UpgradeConditions.BuildingCountMaxLimit,
			UpgradeConditions.BuildingCountLimit,
			UpgradeConditions.MaxLevelReached,
			UpgradeConditions.Resources
		};

		public string GetFailingConditionString(UpgradeConditions failedConditions, int level)
		{
			foreach(UpgradeConditions condition in UpgradeConditionsOrderedByPriority)
			{
				if ((failedConditions & condition)!=UpgradeConditions.None)
				{
					return GetConditionString(condition, level);
				}
			}
			return "";
		}
		
		/// <summary>
		/// Maps one condition to a localization id. Any condition other than the two named ones
		/// returns the in-progress id while an upgrade runs and empty otherwise; subclasses may
		/// refine this.
		/// </summary>
		protected virtual string GetConditionString(UpgradeConditions condition, int level)
		{
			if (condition==UpgradeConditions.MaxLevelReached)
				return MaxLevelReachedFailedConditionId;
			if (condition==UpgradeConditions.SimultaneousUpgrade)
				return string.Empty;
			if (Upgrading)
				return UpgradingFailedConditionId;			
			return string.Empty;
		}

		#endregion
		
		#region Component Hooks
		
		public override void OnStart()
		{
			base.OnStart();

			GameObject gameplay = Scene.GetGameplay();
			parameterHandler = gameplay.GetComponent<ParameterHandlerComponent>();

			// A saved booster speed-up is turned into a rune once, for example 0.25 into
			// multiplier 0.75. It is then zeroed so a later start does not apply it again.
			if (Upgrading && BoosterSpeedUp != 0)
			{
				CurrentRune = RuneComponent.Rune.FromMultiplier(1f - BoosterSpeedUp);
				BoosterSpeedUp = 0;
			}

			ProfileComponent profile = Scene.GetGlobalComponent<ProfileComponent>();
			if (profile != null)
			{
				// Hooks serialization so a battle-reduced level is restored whenever the profile
				// serializes.
				profile.OnSerializeProfile += new EventHandler(profile_OnSerializeProfile);
			}
		}

		public override void OnPostStart()
		{
			base.OnPostStart();

			// The first check may finish an upgrade that came due while the scene was not running,
			// even in attack phase if CanCompleteUpgradeInAttackPhase allows it.
			CheckUpgradeCompletion(true);
		}
		
		public override void OnStop()
		{
			base.OnStop();

			// Puts back any battle-reduced level before the component stops.
			RestoreLevel();

			ProfileComponent profile = Scene.GetGlobalComponent<ProfileComponent>();
			if (profile != null)
			{
				// A new delegate over the same target and method compares equal, so this removes
				// the handler added in OnStart.
				profile.OnSerializeProfile -= new EventHandler(profile_OnSerializeProfile);
			}
		}
		
		public void Destroy()
		{
			HUDComponent _HUD = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (popupListener!=null && _HUD!=null)
			{
				_HUD.RemoveEventListener(popupListener);
				popupListener = null;
			}

			OnPropertyApplied -= this.Upgrade_PropertyApplied;
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();
			
			if (Upgrading)
			{
				CheckUpgradeCompletion(false);
			}
		}
		
		private void CheckUpgradeCompletion(bool firstCheck)
		{
			if (Upgrading && TimeRemaining.Milliseconds <= 0)
			{
				// Completion normally waits for the build phase; the attack-phase exception
				// applies only to the first check after start.
				bool canComplete = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build || (firstCheck && CanCompleteUpgradeInAttackPhase);
				if (canComplete)
				{
					// Zero gems and NotSkipped mark a natural finish; firstCheck is passed on as
					// the completed-while-away flag.
					CompleteUpgrade(new TimerSkippingInfos(TimerSkippingMethod.NotSkipped, 0), firstCheck);
				}
			}
			
		}
		
		public override void OnActivate()
		{
			// Applies the current level's row as the component becomes active, covering level
			// changes made while inactive.
			ApplyCurrentLevel();
		}
		
		protected virtual void CompleteUpgrade(TimerSkippingInfos timerSkipping, bool completedWhileAwayFromKingdom = false)
		{
			// The completion time is start time plus duration, clamped to now. It must be read
			// before Level changes, because raising the level reloads nextUpgradeTime and
			// StopUpgrade resets the rune and cheat flag, and NextUpgradeTime depends on all
			// three.
			DateTime upgradeTime = UpgradeTimeStamp.AddSeconds(NextUpgradeTime.Seconds);
			if (upgradeTime > Scene.Commander.TimeStamp)
				upgradeTime = Scene.Commander.TimeStamp;

			// Capped at HighestLevel so a completion at the top level does not go past the table.
			Level = GameMath.Min(Level + 1, HighestLevel);
			StopUpgrade();
			// Listeners get the clamped completion time and how the timer was skipped.
			UpgradeCompletedEventArgs args = new UpgradeCompletedEventArgs { UpgradeTime = upgradeTime, TimerSkipping = timerSkipping, CompletedWhileAwayFromKingdom = completedWhileAwayFromKingdom };
			RaiseEvent(UpgradeCompletedEvent, args);
		}
		
		protected virtual void StopUpgrade()
		{
			CheatSkipTimer = false;
			Upgrading = false;
			CurrentRune = new RuneComponent.Rune();
		}
		
		private void UpdateUpgradeStatus()
		{
			// Only these building types affect troop unlocks. The player's unlocked troops are
			// cleared and recomputed, and a keep also rechecks the pet den.
			if (GetComponent<KeepComponent>() != null || GetComponent<BarrackComponent>() != null || GetComponent<BlacksmithComponent>() != null || GetComponent<HeroAltarComponent>() != null || GetComponent<GuildBoatComponent>() != null)
			{
				GameObject player = Scene.GetPlayer();
				PlayerProfileComponent profile = player.GetComponent<PlayerProfileComponent>();
				profile.AlreadyUnlockedTroops.Clear();

				TroopsTypeComponent troopsTypeComp = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
				if (troopsTypeComp != null) troopsTypeComp.UpdateUpgradeStatus(true);

				if (GetComponent<KeepComponent>() != null)
				{
					AttackPetDenComponent petDen = Scene.GetGameplay().GetComponent<AttackPetDenComponent>();
					if (petDen != null)
					{
						petDen.CheckAvailability();
					}
				}
			}
		}

		#endregion
		
		#region RPC

		[RPC]
		public bool CheatResetLevel()
		{
			// Each cheat RPC proceeds only if CheatCommand accepts it.
			if (!this.CheatCommand("CheatResetLevel"))
				return false;
			Level = 1;

			var blacksmithComponent = GetComponent<BlacksmithComponent>();
			if (blacksmithComponent != null)
			{
				// Also resets every asset held by a blacksmith or altar on the same object to
				// level 1.
				foreach (var theItem in blacksmithComponent.Assets)
				{
					var theComp = theItem.Asset.GetComponent<AssetUpgradeComponent>();

					theComp.Level = 1;
				}
			}

			var altarComponent = GetComponent<HeroAltarComponent>();
			if (altarComponent != null)
			{
				foreach (var theItem in altarComponent.Assets)
				{
					var theComp = theItem.Asset.GetComponent<AssetUpgradeComponent>();

					theComp.Level = 1;
				}
			}

			UpdateUpgradeStatus();
			return true;
		}

		[RPC]
		public bool CheatUpgradeToMax()
		{
			if (!this.CheatCommand("CheatUpgradeToMax"))
				return false;
			// Jumps straight to the table's top level without running an upgrade timer.
			Level = HighestLevel;
			
			UpdateUpgradeStatus();
			return true;
		}

		[RPC]
		public bool CheatUpgradeTo(int level)
		{
			if (!this.CheatCommand("CheatUpgradeTo", level))
				return false;
			// The level is taken as given, with no range check against the table.
			Level = level;
			
			UpdateUpgradeStatus();
			return true;
		}
		
		#endregion
		
		#region Properties
		
		protected override void OnTableRefreshed()
		{
			// The new table may hold different values for the current level, so they are
			// re-applied, and the cached top level is cleared to be recomputed.
			if (Active)
				ApplyCurrentLevel();
			highestLevel = highestLevelNotInitialized;
		}
		
		public void ApplyCurrentLevel()
		{
			// Removing before adding keeps exactly one subscription however often the level is
			// applied.
			OnPropertyApplied -= this.Upgrade_PropertyApplied;
			OnPropertyApplied += this.Upgrade_PropertyApplied;
			// A level with no matching row applies no properties but still reloads the next
			// upgrade time.
			object[] row = table!=null ? table.GetRowByFieldValue<int>("Level", Level) : null;
			if (row!=null)
			{
				ApplyPropertiesFromRow(row);
			}
			ApplyUpgradeConditions();
		}
		
		protected virtual void ApplyUpgradeConditions()
		{
			// Reads the next level's row: at level 3 it reads row 4's UpgradeTime, and at the top
			// level there is no row, so the time is 0.
			nextUpgradeTime = GetValue<int>("UpgradeTime", Level + 1, 0);
		}
		
		#endregion
		
		#region parameters Display
		
		protected IEnumerable<Tuple<PropertyReference, DisplayableParameterAttribute, Component, string>> GetParameters (ParameterHandlerComponent paramHandler)
		{
			List<Tuple<PropertyReference, DisplayableParameterAttribute, Component, string>> availableParams = new List<Tuple<PropertyReference, DisplayableParameterAttribute, Component, string>>();

			if (table != null)
			{	
			    foreach (string value in table.Fields)
			    {
			        // Fields containing '*' are left out.
			        if (value.Contains('*')) continue;
			        // Only the first reference of a field is used, and only if it carries a
			        // DisplayableParameter attribute.
			        var refs = CreatePropertyReferences(value);
			        if (refs.Length > 0)
			        {
			            var r = refs[0];
			            if (r != null)
			            {
			                var attributes = r.GetCustomAttributes<DisplayableParameterAttribute>(true);
			                if (attributes.Length > 0)
			                {
			                    var prop = r.Instance as Component;
			                    var att = attributes[0];

			                    availableParams.Add(new Tuple<PropertyReference,DisplayableParameterAttribute, Component, string>(r, att, prop, value));
			                }
			            }
			        }
			    }
			}

			// Sorts by the parameter's position in the handler's list. Parameters missing from
			// that list get index -1 and come first, and OrderBy keeps ties in table order.
			return availableParams.OrderBy(x => paramHandler.Parameters.FindIndex(y => y.ParameterId == ParameterHandlerComponent.SelectorsDict[x.Item2.Selector](x.Item2, x.Item3)));
		}

		public List<object> GetInfoParameters(ParameterHandlerComponent parameterHandler, bool getLevel = true)
		{
			List<object> dict = new List<object>();
			
			if (ShowInfoParameters)
			{
				foreach (Tuple<PropertyReference, DisplayableParameterAttribute, Component, string> tuple in GetParameters (parameterHandler))
				{
					// This prevents adding the Level row for those buildings that are linked to another upgrade one (Well, Gate )
					if ((this is KeepFollowingUpgradeComponent || this is GuildBoatFollowingUpgradeComponent || !getLevel) && tuple.Item4 == "Level")
						continue;

					var r = tuple.Item1;
					DisplayableParameterAttribute att = tuple.Item2;
					var prop = tuple.Item3;
					string propertyName = tuple.Item4;
					
					// The selector turns the attribute into the handler's parameter id; fields
					// with no matching parameter info are skipped.
					string trueId = ParameterHandlerComponent.SelectorsDict[att.Selector](att, prop);
					ParameterHandlerComponent.ParameterInfos final = parameterHandler.Parameters.FirstOrDefault(x => x.ParameterId == trueId);

                    if (final != null)
                    {
                        // The expander gets the current value and the next level's value, falling
                        // back to the current one, and may yield several display entries per
                        // field.
                        foreach (Tuple<object, object, ParameterHandlerComponent.ParameterInfos> res in ParameterHandlerComponent.ExpandersDict[final.ParamExpander](r.GetLocalValue(), this.GetValue<object>(propertyName, Level + 1, r.GetLocalValue()), prop, final, parameterHandler, ParameterHandlerComponent.Panel.Info))
                        {
                            var infoValue = res.Item1;
                            var localFinal = res.Item3;

                            // Keeps an entry only if its checker accepts the current value, and
                            // either the parameter shows in scout mode or the player is not
                            // scouting.
                            if (ParameterHandlerComponent.CheckersDict[localFinal.ParamChecker](infoValue, prop, ParameterHandlerComponent.Panel.Info) && (localFinal.ShowInScoutMode || !Scene.GetGlobalComponent<PhaseComponent>().IsScouting))
                            {
                                infoValue = ParameterHandlerComponent.FactorValue(infoValue, localFinal.ConversionFactor);
                                dict.Add(new Dictionary<string, object> {
                                        { "label", localFinal.DisplayNameId }, 
                                        { "desc", ParameterHandlerComponent.FormattersDict[localFinal.InfoFormatter](infoValue, prop, ParameterHandlerComponent.Panel.Info, localFinal, parameterHandler) },
                                        { "isNumber", localFinal.IsNumberParameter }, 
                                        { "tooltip", localFinal.DisplayDescriptionId },
                                        { "icon", localFinal.DisplayIcon }});
                            }
                        }
                    }
				}
			}

			return dict;
		}

		public object GetUpgradeParameters(ParameterHandlerComponent parameterHandler)
		{
			List<object> dict = new List<object>();

			foreach (Tuple<PropertyReference, DisplayableParameterAttribute, Component, string> tuple in GetParameters (parameterHandler))
			{
				var r = tuple.Item1;
				DisplayableParameterAttribute att = tuple.Item2;
				var prop = tuple.Item3;
				string propertyName = tuple.Item4;
				
				string trueId = ParameterHandlerComponent.SelectorsDict[att.Selector](att, prop);
				ParameterHandlerComponent.ParameterInfos final = parameterHandler.Parameters.FirstOrDefault(x => x.ParameterId == trueId);

                if (final != null)
                {
                    // Same expansion as the info panel, but for the upgrade panel, which shows
                    // current value and change side by side.
                    foreach (Tuple<object, object, ParameterHandlerComponent.ParameterInfos> res in ParameterHandlerComponent.ExpandersDict[final.ParamExpander](r.GetLocalValue(), this.GetValue<object>(propertyName, Level + 1, r.GetLocalValue()), prop, final, parameterHandler, ParameterHandlerComponent.Panel.Upgrade))
                    {
                        var infoValue = res.Item1;
                        var upgradeValue = res.Item2;
                        var finalLocal = res.Item3;

                        // An entry shows if either the current value passes the info checker or
                        // the next value passes the upgrade checker.
                        if (ParameterHandlerComponent.CheckersDict[finalLocal.ParamChecker](infoValue, prop, ParameterHandlerComponent.Panel.Info) || ParameterHandlerComponent.CheckersDict[finalLocal.ParamChecker](upgradeValue, prop, ParameterHandlerComponent.Panel.Upgrade))
                        {
                            infoValue = ParameterHandlerComponent.FactorValue(infoValue, finalLocal.ConversionFactor);
                            upgradeValue = ParameterHandlerComponent.FactorValue(upgradeValue, finalLocal.ConversionFactor);

                            string stringInfo = "";
                            if (ParameterHandlerComponent.CheckersDict[finalLocal.ParamChecker](infoValue, prop, ParameterHandlerComponent.Panel.Info))
                            {
                                stringInfo = ParameterHandlerComponent.FormattersDict[finalLocal.InfoFormatter](infoValue, prop, ParameterHandlerComponent.Panel.Info, finalLocal, parameterHandler);
                            }

                            bool hasValue = true;
                            // In diff mode the upgrade shows as a delta: current 100 and next 120
                            // display "+20"-style as 20. Zero deltas are hidden, and for floats
                            // any change of 0.001 or less also counts as zero.
                            if (finalLocal.DiffValueForUpgrade && !string.IsNullOrEmpty(stringInfo))
                            {
                                if (upgradeValue is int)
                                {
                                    upgradeValue = (int)upgradeValue - (int)infoValue;
                                    hasValue = GameMath.Abs((int)upgradeValue) > 0;
                                }
                                else if (upgradeValue is float)
                                {
                                    upgradeValue = (float)upgradeValue - (float)infoValue;
                                    hasValue = GameMath.Abs((float)upgradeValue) > 0.001f;
                                }
                            }
                            else
                            {
                                // Otherwise an entry shows when there is no current text or when
                                // the value actually changes.
                                hasValue = string.IsNullOrEmpty(stringInfo) || !upgradeValue.Equals(infoValue);
                            }

                            if (hasValue)
                            {
                                string stringUpgrade = ParameterHandlerComponent.FormattersDict[finalLocal.UpgradeFormatter](upgradeValue, prop, ParameterHandlerComponent.Panel.Upgrade, finalLocal, parameterHandler);

                                if (!finalLocal.DiffValueForUpgrade && !string.IsNullOrEmpty(parameterHandler.UpgradeArrowTexture))
                                {
                                    // The arrow image goes only before absolute next values, not
                                    // before deltas.
                                    stringUpgrade = "<img src='" + parameterHandler.UpgradeArrowTexture + "'/> " + stringUpgrade;
                                }

                                dict.Add(new Dictionary<string, object> {
                                        { "label", finalLocal.DisplayNameId }, 
                                        { "desc", stringInfo + " " + stringUpgrade }, 
                                        { "isNumber", finalLocal.IsNumberParameter }, 
                                        { "tooltip", finalLocal.DisplayDescriptionId },
                                        { "icon", finalLocal.DisplayIcon }});
                            }
                        }
                    }
                }
			}
			
			return dict;
		}

		public void InfoPrompt()
		{
			GameObject gameplay = Scene.GetGameplay();
			
			HUDComponent _HUD = gameplay.GetComponent<HUDComponent>();
			if (_HUD==null)
				return;
			
			// The native data hook must be in place before the event that shows the menu asks for
			// it.
			_HUD.OverrideNativeFunction("NativeGetInfoMenuData", new Func<object>(NativeGetInfoMenuData), true, false);
			_HUD.DispatchEvent("SHOW_INFO_MENU", null);
		}
		
		protected virtual object NativeGetInfoMenuData()
		{
			BuildingComponent building = GetComponent<BuildingComponent>();
			IdComponent id = GetComponent<IdComponent>();
			
			object parameters = GetInfoParameters(parameterHandler);
			
			Dictionary<string, object> res = new Dictionary<string, object>();
			
			res["id"]=id.ComponentId;
			res["name"]=building.DisplayNameId;
			res["img"]=building.MenuIcon;
			res["desc"]=building.DescriptionId;
			// The info menu is read-only, so it never offers an upgrade.
			res["canUpgrade"]=false;
			res["upgrades"]=parameters;
			
			return res;
		}
		#endregion
		
		[RPC]
		public bool StartUpgrade()
		{
			// Local guards run before Command, so a refused request never reaches it.
			if (Upgrading || !CanStartUpgrade)
				return false;
			
			if (!this.Command("StartUpgrade"))
			{
				return false;
			}
			return StartUpgradeImmediately(false);
		}

		public virtual bool StartUpgradeImmediately(bool useInstantGems)
		{
			// No upgrade may start while KingdomBoostComponent reports the kingdom as boosting.
			if (KingdomBoostComponent.IsBoostingKingdom(Scene))
				return false;
			if (Upgrading)
				return false;
			
			// Cheat flag and rune are captured at start and stay fixed for this upgrade's duration
			// until StopUpgrade.
			CheatSkipTimer = Scene.GetGlobalComponent<ProfileComponent>().CheatSkipTimer;
			Upgrading = true;
			UpgradeTimeStamp = Scene.Commander.TimeStamp;
			// Without a player, a plain rune is used.
			CurrentRune = Scene.GetPlayer() == null ? new RuneComponent.Rune() : Scene.GetPlayer().GetComponent<RuneComponent>().GetRune(BoosterCategory);
			RaiseEvent(UpgradeStartedEvent, new UpgradeEventArgs { UpgradeTime = UpgradeTimeStamp, UseInstantGems = useInstantGems });
			return true;
		}

		[RPC]
		public bool CancelUpgrade()
		{
			if (!Upgrading || !CanCancelUpgrade)
				return false;
			
			if (!this.Command("CancelUpgrade"))
			{
				return false;
			}
			
			return CancelUpgradeImmediately();
		}

		public virtual bool CancelUpgradeImmediately(bool refundCost = true)
		{
			if (!Upgrading)
				return false;
			
			// Raised before StopUpgrade, so handlers still see Upgrading true and the rune in use.
			RaiseEvent(UpgradeCancelledEvent, new UpgradeEventArgs { UpgradeTime = Scene.Commander.TimeStamp, UseInstantGems = false });
			StopUpgrade();
			
			return true;
		}

		[RPC]
		public bool SkipTimer()
		{
			if (!Upgrading || !CanSkipUpgrade)
				return false;
			
			if (!this.Command("SkipTimer"))
			{
				return false;
			}

			return SkipTimerImmediately();
		}

		public virtual bool SkipTimerImmediately()
		{
			GameObject gameplay = Scene.GetGameplay();
			if (gameplay==null)
				return false;
			
			GameObject player = Scene.GetPlayer();
			if (player==null)
			{
				return false;
			}
			
			PlayerProfileComponent profile = player.GetComponent<PlayerProfileComponent>();
			if (profile==null)
				return false;
			
			GemConverterComponent gemConverter = gameplay.GetComponent<GemConverterComponent>();
			
			// The gem cost comes from the remaining time, reduced by any upgrading boosters in
			// BoosterCategory.
			int gems = gemConverter.ConvertTimeToGemWithCostReductionBooster(TimeRemaining, BoosterType.Upgrading, BoosterCategory, ConvertionType.Upgrades);
			if (profile.Gems < gems)
			{
				// Reports the shortfall, for example cost 30 with 12 owned reports 18, and leaves
				// the upgrade running.
				profile.DispatchEventNoGems(gems - profile.Gems);
				return false;
			}
			profile.RemoveGems(gems);
			// TimeRemaining is read here before CompleteUpgrade clears the upgrade state, so the
			// record holds the time actually skipped.
			CompleteUpgrade(new TimerSkippingInfos(TimerSkippingMethod.Gems, TimeRemaining, gems));
			
			return true;
		}

		public void SkipTimerFromSkipGift()
		{
			// Completes at once and records a skip gift with no gem cost; unlike SkipTimer it runs
			// no guards or command.
			CompleteUpgrade(new TimerSkippingInfos(TimerSkippingMethod.SkipGift, 0));
		}

		[RPC]
		public bool InstantUpgrade()
		{
			// Differs from StartUpgrade only in the extra CanInstantUpgrade check and in flagging
			// UseInstantGems on the started event.
			if (Upgrading || !CanInstantUpgrade || !CanStartUpgrade)
				return false;
			
			if (!this.Command("InstantUpgrade"))
			{
				return false;
			}
			
			return StartUpgradeImmediately(true);
		}
		#region event
		
		/// <summary>
		/// Each property applied from the table row is marked on its owning object or component to
		/// be ignored by auto-diff.
		/// </summary>
		private void Upgrade_PropertyApplied(PropertyReference property, object value)
		{
			// if the property is suffixed by a property within a container, or by a property inside a Rich data field, we do not want to report anything for now
			// this ignore list should be smarter
			if (property.Name.Contains('.') || property.Name.Equals("Level"))
				return;
			
			GameObject go = property.Instance as GameObject;
			if (go!=null)
			{
				go.SetIgnoreAutoDiff(property.Name, true);
			}
			else
			{
				Component comp = property.Instance as Component;
				if (comp!=null)
				{
					comp.SetIgnoreAutoDiff(property.Name, true);
				}
			}
		}
		#endregion
		
		#region decrease Level for battles
		
		/// <summary>
		/// Only the first reduction saves the original level, so repeated calls stack but still
		/// restore to it. From level 5, reduce 2 gives 3; a later reduce 4 clamps to 1, and
		/// savedLevel stays 5.
		/// </summary>
		public bool ReduceLevelForBattle(int reduce)
		{
			if (Level <= 1)
				return false;
			if (savedLevel == -1)
				savedLevel = Level;
			
			int newLevel = Level - reduce;
			if (newLevel < 1) newLevel = 1;
			Level = newLevel;
			
			return true;
		}
		
		public void RestoreLevel()
		{
			// A positive saved level means a reduction is active; it is restored once and the
			// sentinel is cleared.
			if (savedLevel > 0)
			{
				Level = savedLevel;
				savedLevel = -1;
			}
		}
		
		private void profile_OnSerializeProfile(object sender, EventArgs e)
		{
			RestoreLevel();
		}
		#endregion
		
		#region vanguard 

		public VanguardData GetData()
		{
			UpgradeVanguardData vanguardData = new UpgradeVanguardData
			{
				Level = Level
			};
			return vanguardData;
		}

		public void SetData(List<VanguardData> data)
		{
			// Takes the first upgrade entry in the list; without one the level is left as it is.
			UpgradeVanguardData upgradeData = data.FirstOrDefault(x => x is UpgradeVanguardData) as UpgradeVanguardData;
			if (upgradeData != null)
			{
				Level = upgradeData.Level;
			}
		}
		#endregion
	}
}
