/*
 * Runs a building's construction and upgrade on top of AssetUpgradeComponent. It checks
 * conditions, takes payment in currency or gems, shows scaffolding and a progress bar, completes
 * the upgrade and then holds it until the player confirms. OnStart caches gameplay components, the
 * keep's upgrade component and a blacksmith entry, and hooks the HUD's upgrade-button function;
 * OnStop removes that hook. After CompleteUpgrade sets ToBeConfirmed, OnUpdate and OnPostUpdate
 * show a ready effect and a bubble, and a confirmation grants the reward, hides the bubble, plays
 * the completed effect followed by fireworks and raises UpgradeConfirmedEvent. The keep's
 * per-level table of building counts limits how many of each building may exist, and the native
 * interface methods swap HUD function overrides and build the dictionaries the building menu shows
 * for the next level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Util;
using Game.Components.Utils;

namespace Game
{
	/// <summary>
	/// Kept in headless mode, where this class still runs the upgrade logic but skips effects,
	/// sounds and bubbles.
	/// </summary>
	[Component("Game Specific/Meta/Building Upgrade", false), KeepInHeadlessMode]
	class BuildingUpgradeComponent : AssetUpgradeComponent
	{
		/// <summary>
		/// Exposed as an RPC. Returns false when nothing waits for confirmation or when
		/// this.Command returns false for "ConfirmUpgrade"; only after both checks does it grant
		/// the reward through ConfirmUpgradeImmediately. It is called from OnUpdate when a
		/// confirmation was scheduled and from NativeUpgradeButtonReleased on a bubble tap.
		/// </summary>
		[RPC]
		public bool ConfirmUpgrade()
		{
			if (!ToBeConfirmed)
				return false;
			if (!this.Command("ConfirmUpgrade"))
				return false;
			ConfirmUpgradeImmediately();
			return true;
		}

		/// <summary>
		/// Handlers are stored on UpgradeConfirmedEvent, which ConfirmUpgradeImmediately raises
		/// with the timer-skipping info recorded at completion.
		/// </summary>
		public event RoutedEventHandler<UpgradeConfirmedEventArgs> UpgradeConfirmed
		{
			add { AddHandler(UpgradeConfirmedEvent, value); }
			remove { RemoveHandler(UpgradeConfirmedEvent, value); }
		}


		public static readonly RoutedEvent<UpgradeConfirmedEventArgs> UpgradeConfirmedEvent = new RoutedEvent<UpgradeConfirmedEventArgs>();

		/// <summary>
		/// Raised by UpgradePrompt for every building whose BuildingCrmId is not "keep", and always
		/// by UpgradeTrapPrompt, carrying the building's tracking ids.
		/// </summary>
		public static readonly RoutedEvent<OnShowBuildingUpgradeArgs> OnShowBuildingUpgrade = new RoutedEvent<OnShowBuildingUpgradeArgs>();

		/// <summary>
		/// TimerSkipping is taken from TimerSkippingValue, so handlers learn how the finished
		/// upgrade's timer was skipped; it is null if CompleteUpgrade has not run since the last
		/// confirmation.
		/// </summary>
		public class UpgradeConfirmedEventArgs : RoutedEventArgs
		{
			public TimerSkippingInfos TimerSkipping { get; set; }
		}

		public class OnShowBuildingUpgradeArgs : RoutedEventArgs
		{
			public string ScreenID1 { get; set; }
			public string ScreenID2 { get; set; }
			public string ScreenCategory { get; set; }
		}

		/// <summary>
		/// Enabled when an upgrade starts and disabled when it stops; null entries are skipped.
		/// </summary>
		public List<GameObject> Scaffolding { get; set; }
		/// <summary>
		/// Enabled or disabled on each non-headless update, according to whether an upgrade could
		/// start under the conditions tested in OnUpdate.
		/// </summary>
		public List<GameObject> UpgradableSign { get; set; }
		/// <summary>
		/// Templates spawned at the building's world position: the looping ready effect while
		/// confirmation is pending, the one-shot completed effect on confirmation, and fireworks
		/// once that effect ends.
		/// </summary>
		public Template UpgradeReadyEffect { get; set; }
		public Template UpgradeCompletedEffect { get; set; }
		public Template FireworksEffect { get; set; }
		/// <summary>
		/// Set by CompleteUpgrade and cleared right after UpgradeConfirmedEvent is raised.
		/// </summary>
		public TimerSkippingInfos TimerSkippingValue { get; private set; }

		/// <summary>
		/// Live instances of the three templates, null when not shown. OnUpdate destroys the
		/// completed and fireworks instances once their animator Time equals exactly 1.0.
		/// </summary>
		private GameObject upgradeReadyEffect;
		private GameObject upgradeCompletedEffect;
		private GameObject fireworksEffect;
		/// <summary>
		/// Set by CompleteUpgrade when the build controls target this building or the upgrade was
		/// paid with instant gems; the next OnUpdate clears it and calls ConfirmUpgrade, so
		/// confirmation happens one update later, not inside CompleteUpgrade.
		/// </summary>
		private bool shouldConfirmUpgrade = false;
		/// <summary>
		/// While true, OnPostUpdate redraws the bubble on every frame of the build phase;
		/// HideBubble clears it.
		/// </summary>
		public bool ShowUpgradeCompletedBubble;
		/// <summary>
		/// Upgrade component of the first active KeepComponent's object, found in OnStart; its
		/// level and table supply building count limits. It stays null when no keep exists, which
		/// turns those limits off.
		/// </summary>
		private BuildingUpgradeComponent keep;
		private BuildingUpgradeComponent blacksmith;
		private ResourcesComponent resources;
		private CurrencyManagerComponent currencyManager;
		private ConstructorComponent constructor;
		private BuildPhaseComponent buildPhase;
		private UpgradeProgressBarComponent progressBar;
		private HUDComponent hud;
		private BuildPhaseControlsComponent buildControls;
		/// <summary>
		/// Handle returned by OverrideNativeFunction in OnStart and handed back in OnStop to remove
		/// exactly that override.
		/// </summary>
		private object nativeUpgradeButtonReleasedOverride;


		/// <summary>
		/// Defaults: gem prices and rune boosts use the "ReduceBuildingUpgrade" category, upgrades
		/// use channel 1 (the channel later passed to GetActiveBuildingUpgrade and
		/// ShowBuildingPayPopup), and a construction stopped or cancelled at level zero removes the
		/// building.
		/// </summary>
		public BuildingUpgradeComponent()
		{
			BoosterCategory = new List<string>() {"ReduceBuildingUpgrade"};
			CanCompleteUpgradeInAttackPhase = true;
			UpgradeChannel = 1;
			ReachedBuildingCountMaxLimitFailedConditionId = "menu.ReachedBuildingCountMaxLimit";
			ReachedBuildingCountLimitFailedConditionId = "menu.ReachedBuildingCountLimit";
			ShouldDisappearIfConstructionIsCancelled = true;
		}


		/// <summary>
		/// Excluded from serialization and from the checksum. True only in a scene that is not
		/// headless, and only while the bubble flag is set or any of the three effect instances is
		/// alive.
		/// </summary>
		[PassCheckSum, DoNotSerialize]
		public bool ShowingUpgradeCompletedEffect
		{
			get
			{
				return (Scene != null && !Scene.Headless && 
						(ShowUpgradeCompletedBubble || upgradeReadyEffect != null || upgradeCompletedEffect != null || fireworksEffect != null));
			}
		}

		/// <summary>
		/// Localization id returned unchanged when the BuildingCountMaxLimit condition fails.
		/// </summary>
		[PassCheckSum, LocalizationString]
		public string ReachedBuildingCountMaxLimitFailedConditionId { get; set; }

		/// <summary>
		/// Localization format id filled with GetKeepLevelRequiredToAddMore when BuildingCountLimit
		/// fails; that value is -1 when no keep level would allow another building.
		/// </summary>
		[PassCheckSum, LocalizationString]
		public string ReachedBuildingCountLimitFailedConditionId { get; set; }

		/// <summary>
		/// When true, a level-zero construction that is cancelled has its object disabled, and one
		/// that is stopped has its object destroyed.
		/// </summary>
		public bool ShouldDisappearIfConstructionIsCancelled { get; set; }



		/// <summary>
		/// currentCount comes from the constructor, while countLimit and countMaxLimit read the
		/// keep's table column named after the building at the keep's current level and at its
		/// highest level. Both are -1 when there is no keep or the table gives no value, and
		/// callers treat -1 as no limit. Example: keep at level 3, column 2 at level 3 and 5 at the
		/// highest level, 2 built, gives 2, 2, 5. OnStart must have set constructor first.
		/// </summary>
		public void GetBuildingCounts(string buildingName, out int currentCount, out int countLimit, out int countMaxLimit)
		{
			currentCount = constructor.GetBuildingCount(buildingName);

			countLimit = (keep != null) ? (keep.GetValue<int>(buildingName, keep.Level, -1)) : (-1);
			countMaxLimit = (keep != null) ? (keep.GetValue<int>(buildingName, keep.HighestLevel, -1)) : (-1);
		}

		/// <summary>
		/// Same lookup for this object's own BuildingComponent.BuildingName.
		/// </summary>
		public void GetBuildingCounts(out int currentCount, out int countLimit, out int countMaxLimit)
		{
			string buildingName = GetComponent<BuildingComponent>().BuildingName;
			GetBuildingCounts(buildingName, out currentCount, out countLimit, out countMaxLimit);
		}

		/// <summary>
		/// Returns the current keep level if another building fits now; otherwise the lowest higher
		/// keep level whose limit exceeds the current count; otherwise -1, which also covers no
		/// keep and a reached maximum. Example: 2 built, keep at 3 with limits 2 at level 3, 2 at
		/// level 4, 4 at level 5: the loop skips level 4 and returns 5.
		/// </summary>
		public int GetKeepLevelRequiredToAddMore()
		{
			string buildingName = GetComponent<BuildingComponent>().BuildingName;

			if (keep != null)
			{
				int currentCount, countLimit, countMaxLimit;
				GetBuildingCounts(buildingName, out currentCount, out countLimit, out countMaxLimit);

				if (currentCount < countLimit)
				{
					return keep.Level;
				}
				else if (currentCount >= countLimit && currentCount < countMaxLimit)
				{
					for (int lvl = keep.Level + 1; lvl <= keep.HighestLevel; ++lvl)
						if (currentCount < keep.GetValue<int>(buildingName, lvl, -1))
							return lvl;
				}
			}

			return -1;
		}
		
		/// <summary>
		/// Handles the two building-count conditions only when one of them is passed alone (an
		/// equality test, not a flag test) and hands every other value to the base. Either check
		/// passes when there is no keep or the limit is negative; otherwise the count must be below
		/// the limit at the keep's current level (BuildingCountLimit) or at its highest level
		/// (BuildingCountMaxLimit). With 3 built, a limit of 3 and a maximum of 5, the first fails
		/// and the second passes.
		/// </summary>
		protected override bool UpgradeConditionRespected(UpgradeConditions condition, int level, Scene scene = null)
		{
			Scene actScene = scene ?? Scene;

			if (condition == UpgradeConditions.BuildingCountMaxLimit || condition == UpgradeConditions.BuildingCountLimit)
			{
				int currentCount = 0, countLimit = -1, countMaxLimit = -1;

				if ((condition & (UpgradeConditions.BuildingCountMaxLimit | UpgradeConditions.BuildingCountLimit)) != 0)
				{
					GetBuildingCounts(out currentCount, out countLimit, out countMaxLimit);
				}

				if (condition == UpgradeConditions.BuildingCountMaxLimit)
				{
					return (keep == null || (countMaxLimit < 0 || currentCount < countMaxLimit));
				}
				else
				{
					return (keep == null || (countLimit < 0 || currentCount < countLimit));
				}
			}
			else
				return base.UpgradeConditionRespected(condition, level, scene);
		}

		/// <summary>
		/// Maps the count conditions to their localization ids, and fills the limit message with
		/// the keep level that would allow another building; every other condition uses the base
		/// text.
		/// </summary>
		protected override string GetConditionString(UpgradeConditions condition, int level)
		{
			if (condition == UpgradeConditions.BuildingCountMaxLimit)
			{
				return ReachedBuildingCountMaxLimitFailedConditionId;
			}
			else if (condition == UpgradeConditions.BuildingCountLimit)
			{
				return LocalizationManager.FormatString(ReachedBuildingCountLimitFailedConditionId, GetKeepLevelRequiredToAddMore());
			}
			else
				return base.GetConditionString(condition, level);
		}

		protected override void OnCreate()
		{
			base.OnCreate();
			PoolHelper.PrePool(this);
		}


		/// <summary>
		/// Resolves the shared gameplay components first, because GetBuildingCounts, the payment
		/// paths and the menu builders read these fields, so OnStart has to run before them.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();

			GameObject gameplay = Scene.GetGameplay();
			resources = gameplay.GetComponent<ResourcesComponent>();
			currencyManager = gameplay.GetComponent<CurrencyManagerComponent>();
			constructor = gameplay.GetComponent<ConstructorComponent>();
			buildPhase = gameplay.GetComponent<BuildPhaseComponent>();
			hud = gameplay.GetComponent<HUDComponent>();
			buildControls = gameplay.GetComponent<BuildPhaseControlsComponent>();

			// Takes the first active KeepComponent; without one, keep stays null and the count
			// limits are off.
			KeepComponent keepComponent = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
			GameObject keepObject = (keepComponent != null) ? (keepComponent.GameObject) : (null);
			if (keepObject != null)
			{
				keep = keepObject.GetComponent<BuildingUpgradeComponent>();
			}

			// Stores the upgrade component of the first active, built building named "Building16"
			// in the blacksmith field.
			var blacksmithComponent = Scene.EnumerateActiveComponents<BuildingComponent>().Where(X => X.BuildingName == "Building16" &&  X.IsBuilt).FirstOrDefault();
			if (blacksmithComponent != null)
			{
				blacksmith = blacksmithComponent.GameObject.GetComponent<BuildingUpgradeComponent>();
			}
			
			// Prefers a progress bar on this object and falls back to the shared one on the
			// gameplay object.
			progressBar = GetComponent<UpgradeProgressBarComponent>();
			if (progressBar == null)
				progressBar = gameplay.GetComponent<UpgradeProgressBarComponent>();

			// Applies the current level only when the component is active.
			if (Active)
				ApplyCurrentLevel();

			// Restores the bar for an upgrade that was already running when the scene started,
			// counting from the stored UpgradeTimeStamp, but only in the build phase.
			if (Upgrading && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && progressBar != null)
				progressBar.ShowProgressBar(GameObject, UpgradeTimeStamp, (Time)NextUpgradeTime);

			// Every instance with a HUD registers its own override for
			// "NativeUpgradeButtonReleased"; NativeUpgradeButtonReleased then filters by component
			// id.
			if (hud != null)
			{
				nativeUpgradeButtonReleasedOverride = hud.OverrideNativeFunction("NativeUpgradeButtonReleased", new Func<int, bool>(NativeUpgradeButtonReleased), false, false);
			}
		}

		/// <summary>
		/// Removes the override registered in OnStart by its stored handle and forgets the handle.
		/// </summary>
		public override void OnStop()
		{
			base.OnStop ();

			if (hud != null)
			{
				hud.RemoveNativeFunctionOverride(nativeUpgradeButtonReleasedOverride);
				nativeUpgradeButtonReleasedOverride = null;
			}
		}

		/// <summary>
		/// The base update runs in every mode; everything after the headless return is visual:
		/// signs, effect chaining, pending confirmation and the ready effect.
		/// </summary>
		public override void OnUpdate()
		{
			base.OnUpdate();

			if (Scene.Headless)
				return;

			// The sign uses a narrower condition set than StartUpgradeImmediately: it leaves out
			// the count limits and the blacksmith, barrack and altar requirements, adds Resources,
			// and also needs the building to be built.
			bool showsUpgradableSign = CanStartUpgrade && CanUpgrade(UpgradeConditions.BuildPhase | UpgradeConditions.KeepLevelRequired | UpgradeConditions.Resources |
				UpgradeConditions.SimultaneousUpgrade | UpgradeConditions.MaxLevelReached | UpgradeConditions.PlayerLevelRequired | UpgradeConditions.VIPLevelRequired) && 
				GetComponent<BuildingComponent>().IsBuilt;

			if (UpgradableSign != null)
			{
				foreach (GameObject sign in UpgradableSign)
				{
					if (sign != null)
					{
						sign.Enabled = showsUpgradableSign;
					}
				}
			}

			// When the completed effect's animator reaches Time 1.0 it is destroyed and fireworks
			// are spawned at the building as a one-shot animation; if the fireworks template has
			// no EmbeddedAnimatorComponent it is destroyed at once, since the end check below
			// reads that component.
			if (upgradeCompletedEffect != null &&
			    upgradeCompletedEffect.GetComponent<EmbeddedAnimatorComponent>().Time == 1.0f)
			{
				upgradeCompletedEffect.Destroy ();
				upgradeCompletedEffect = null;

				if (FireworksEffect != null)
				{
					fireworksEffect = Scene.Root.AddGameObject(FireworksEffect, GameObject.WorldPosition);
					var animatorComponent = fireworksEffect.GetComponent<EmbeddedAnimatorComponent>();
					if (animatorComponent != null)
						animatorComponent.Loop = false;
					else
					{
						fireworksEffect.Destroy();
						fireworksEffect = null;
					}
				}
			}
			
			if (fireworksEffect != null &&
			    fireworksEffect.GetComponent<EmbeddedAnimatorComponent>().Time == 1.0f)
			{
				fireworksEffect.Destroy ();
				fireworksEffect = null;
			}

			// A confirmation scheduled by CompleteUpgrade runs here, one update later. Otherwise a
			// pending confirmation turns on the bubble and spawns the looping ready effect during
			// the build phase.
			if (shouldConfirmUpgrade)
			{
				shouldConfirmUpgrade = false;
				ConfirmUpgrade ();
			}
			else if (ToBeConfirmed)
			{
				// The upgradeReadyEffect == null test keeps the effect from being spawned again on
				// every frame.
				if (UpgradeReadyEffect != null && upgradeReadyEffect == null &&
				    Scene.GetGlobalComponent<PhaseComponent> ().CurrentPhase == PhaseComponent.Phase.Build)
				{
					ShowUpgradeCompletedBubble = true;

					upgradeReadyEffect = Scene.Root.AddGameObject (UpgradeReadyEffect, GameObject.WorldPosition);
					upgradeReadyEffect.GetComponent<EmbeddedAnimatorComponent> ().Loop = true;
				}
			}
		}

		/// <summary>
		/// HUD callback for a bubble tap. Only the building whose IdComponent id matches handles it
		/// and returns true. A tap is refused while unlock popups are showing or while the HUD
		/// blocks bubble taps. A true result does not mean the confirmation passed, because
		/// ConfirmUpgrade's result is not checked.
		/// </summary>
		private bool NativeUpgradeButtonReleased(int id)
		{
			if (GetComponent<IdComponent>().ComponentId == id)
			{
				var notify = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<UnlockNotificationComponent>() : null;;
				if ((notify != null && notify.ShowingPopups) ||
					(hud != null && hud.ShouldBlockTapOnBubbles))
					return false;

				ConfirmUpgrade();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Tests conditions, takes payment, shows scaffolding and then lets the base start the
		/// timer. Payment follows one of three paths: full currency; a shortfall, where the amounts
		/// HasCurrency reports in investedResources are taken off the cost and converted to gems
		/// while the rest is paid in currency; or instant gems for both cost and time. Every
		/// failure goes through StopUpgrade, which removes a new level-zero building when
		/// ShouldDisappearIfConstructionIsCancelled is set.
		/// </summary>
		public override bool StartUpgradeImmediately(bool useInstantGems)
		{
			UpgradeConditions testConditions = UpgradeConditions.BuildPhase | UpgradeConditions.KeepLevelRequired |
				UpgradeConditions.BlacksmithLevelRequired | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.BuildingCountMaxLimit | UpgradeConditions.BuildingCountLimit |
				UpgradeConditions.SimultaneousUpgrade | UpgradeConditions.MaxLevelReached | UpgradeConditions.AltarLevelRequired | UpgradeConditions.ItemInInventory |
				UpgradeConditions.PlayerLevelRequired | UpgradeConditions.UpgradeInProgress | UpgradeConditions.GuildWarshipLevelRequired |
				UpgradeConditions.VIPLevelRequired | UpgradeConditions.OwnedCard;

			// Level zero means the building is being constructed for the first time. Only that
			// case keeps the tutorial step and building count checks, so upgrades of existing
			// buildings are never held back by the tutorial or by their kind's count limits.
			if (Level != 0)
			{
				//Currently, to test for UpgradeConditions.TutorialStep is done only when constructing a building for the first time
				//(AKA the level of this building component is zero)
				testConditions &= ~(UpgradeConditions.TutorialStep | UpgradeConditions.BuildingCountMaxLimit | UpgradeConditions.BuildingCountLimit);
			}

			// When paying instantly or when the level takes no time, the simultaneous-upgrade test
			// is dropped, so a busy upgrade channel does not block it.
			if (useInstantGems || NextUpgradeTime <= ConstantTime.Zero)
			{
				testConditions &= ~(UpgradeConditions.SimultaneousUpgrade);
			}

			if (!CanUpgrade(testConditions))
			{
				// the level is already locked, but we have to cancel the build anyway
				StopUpgrade();
				return false;
			}

			List<CurrencyAmount> investedResources = null;
			int instantBuildCost = 0;
			// cost ends up holding what is actually paid in currency and is reported as Paid,
			// while NextCost is reported as Cost.
			List<CurrencyAmount> cost = NextCost.Copy();
			int investedGems = 0;
			if (!useInstantGems)
			{
				// RemoveCurrency can still fail after HasCurrency succeeds; that also stops the
				// upgrade.
				if (currencyManager.HasCurrency(cost, out investedResources, null, false))
				{
					if (!currencyManager.RemoveCurrency(cost, null))
					{
						StopUpgrade();
						return false;
					}
				}
				else
				{
					cost = cost.Substract(investedResources);
					var player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
					if (player != null)
					{
						//discrepancy with UpgradeImmediately: CanUpgrade can return true with use of gems even if we lack the gems required
						var playerProfileComponent = player.GetComponent<PlayerProfileComponent>();
						var gameplay = Scene.GetGameplay();
						int instantUpgradeCost = gameplay.GetComponent<GemConverterComponent>().ConvertCurrencyToGem(investedResources);

						// Gems are charged only if the player has enough of them and the reduced
						// currency cost is still covered; otherwise the HUD is told how many gems
						// are missing.
						if (playerProfileComponent != null && playerProfileComponent.Gems >= instantUpgradeCost && currencyManager.HasCurrency(cost))
						{
							currencyManager.RemoveCurrency(cost);
							playerProfileComponent.RemoveGems(instantUpgradeCost);
							investedGems = instantUpgradeCost;
						}
						else
						{
							playerProfileComponent.DispatchEventNoGems(instantUpgradeCost - playerProfileComponent.Gems);
							StopUpgrade();
							return false;
						}
					}
					else
					{
						StopUpgrade();
						return false;
					}
				}

			}
			else
			{
				// Instant path: the converter prices the whole cost plus the upgrade time in gems
				// (0 when there is no converter), charges it at once, and cost becomes an empty
				// list, so AssetUpgradePaid reports nothing paid in currency.
				var player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
				if (player != null)
				{
					var playerProfileComponent = player.GetComponent<PlayerProfileComponent>();
					var gameplay = Scene.GetGameplay();
					var gemConverter = gameplay.GetComponent<GemConverterComponent>();
					if (gemConverter != null)
					{
						instantBuildCost = gemConverter.ConvertInstantBuildCostToGem(cost, NextUpgradeTime, BoosterCategory);
					}

					if (playerProfileComponent.Gems < instantBuildCost)
					{
						StopUpgrade();
						playerProfileComponent.DispatchEventNoGems(instantBuildCost - playerProfileComponent.Gems);
						return false;
					}

					playerProfileComponent.RemoveGems(instantBuildCost);
					investedGems = instantBuildCost;
					cost = new List<CurrencyAmount>();
				}
				else
				{
					StopUpgrade();
					return false;
				}
			}
			
			// Scaffolding is shown before the base starts the upgrade; StopUpgrade hides it again.
			if (Scaffolding != null)
			{
				foreach (GameObject scaffold in Scaffolding)
				{
					if (scaffold != null)
					{
						scaffold.Enabled = true;
					}
				}
			}

			// On success, a timed upgrade gets a progress bar, AssetUpgradePaid reports the full
			// cost, the currency paid and the gems spent, and an instant upgrade completes right
			// away with its gem price recorded as InstantGems timer skipping.
			bool ret = base.StartUpgradeImmediately(useInstantGems);
			if (ret)
			{
				if (!Scene.Headless &&
				    progressBar != null &&
				    (!useInstantGems && NextUpgradeTime != ConstantTime.Zero))
				{
					progressBar.ShowProgressBar(GameObject, (Time)NextUpgradeTime);
				}

				RaiseEvent(AssetUpgradePaid, new AssetUpgradePaidEventArgs
				{
					Cost = NextCost,
					Paid = cost,
					Instant = useInstantGems,
					GemsPaid = investedGems,
					Upgrade = this
				});

				if (useInstantGems)
				{
					CompleteUpgrade(new TimerSkippingInfos(TimerSkippingMethod.InstantGems, instantBuildCost));
					return true;
				}
			}

			return ret;
		}

		/// <summary>
		/// Hides the progress bar only when it targets this object and shows the build or upgrade
		/// icon, so a bar in use for something else stays up. A level-zero building with
		/// ShouldDisappearIfConstructionIsCancelled also clears the build controls target before
		/// destroying its own object.
		/// </summary>
		protected override void StopUpgrade()
		{
			base.StopUpgrade();
			if (progressBar != null &&
			    progressBar.Target == GameObject &&
			    (progressBar.ProgressIcon == progressBar.BuildIconFile || progressBar.ProgressIcon == progressBar.UpgradeIconFile))
			{
				progressBar.HideProgressBar();
			}
			if (Scaffolding != null)
			{
				foreach (GameObject scaffold in Scaffolding)
				{
					if (scaffold != null)
					{
						scaffold.Enabled = false;
					}
				}
			}
			if (Level == 0 && ShouldDisappearIfConstructionIsCancelled)
			{
				var gameplay = Scene.GetGameplay();
				if (gameplay != null && gameplay.GetComponent<BuildPhaseControlsComponent>() != null)
				{
					gameplay.GetComponent<BuildPhaseControlsComponent>().Target = null;
				}
				GameObject.Destroy();
			}
		}
		
		/// <summary>
		/// Decides whether the finished upgrade has to wait for confirmation. soundFreeUpgrade
		/// starts true and turns false when the non-boosted upgrade time is zero or, after the base
		/// completes, XpGain is 0; only when it stays true is ToBeConfirmed set and a confirmation
		/// possibly scheduled. An upgrade with zero non-boosted time therefore never shows a
		/// bubble.
		/// </summary>
		protected override void CompleteUpgrade(TimerSkippingInfos timerSkipping, bool completedWhileAwayFromKingdom = false)
		{
			bool soundFreeUpgrade = true;

			if (NonBoostedNextUpgradeTime <= ConstantTime.Zero)
				soundFreeUpgrade = false;

			base.CompleteUpgrade(timerSkipping, completedWhileAwayFromKingdom);
			if (XpGain == 0)
				soundFreeUpgrade = false;

			if (!Scene.Headless)
			{
				// Gem sounds play only for skipped timers on objects with a HealthComponent: the
				// gem spend sound for a paid gem skip and the instant sound for instant gems, each
				// queued only if not already queued.
				if (timerSkipping.Skipped)
				{
					if (GetComponent<HealthComponent>() != null)
					{
						var soundQueue = MoreSoundQueue.GetGlobalSoundQueue(this.Scene);

						if (timerSkipping.Method == TimerSkippingMethod.Gems && timerSkipping.Paid)
						{
							if (!string.IsNullOrEmpty(resources.GemsSpendingSfx) && !soundQueue.IsSoundQueued(resources.GemsSpendingSfx)) soundQueue.QueueSound(resources.GemsSpendingSfx);
						}
						else if (timerSkipping.Method == TimerSkippingMethod.InstantGems)
						{
							if (!string.IsNullOrEmpty(resources.InstantGemsSpendingSfx) && !soundQueue.IsSoundQueued(resources.InstantGemsSpendingSfx)) soundQueue.QueueSound(resources.InstantGemsSpendingSfx);
						}
					}
				}
			}
			
			//don't show the UpgradeChannelFullBubble or the building completed bubble if the building is too far away and that
			//the player does not see the building
			if (!Scene.Headless &&
				soundFreeUpgrade)
			{
				var gameplay = Scene.GetGameplay();
				
				var controls = gameplay.GetComponent<BuildPhaseControlsComponent>();
				// When the build controls target this building or it was paid with instant gems,
				// confirmation runs on the next OnUpdate; otherwise the bubble waits for a tap.
				if ((controls != null && controls.TargetObject == this.GameObject) || (timerSkipping.Method == TimerSkippingMethod.InstantGems))
				{
					shouldConfirmUpgrade = true;
				}
			}
			
			if (soundFreeUpgrade)
			{
				ToBeConfirmed = true;
			}

			// Kept so ConfirmUpgradeImmediately can send it with UpgradeConfirmedEvent.
			TimerSkippingValue = timerSkipping;
		}

		/// <summary>
		/// A new level-zero building is disabled before the base cancels it. RefundAmount is added
		/// back only when the base reports success and a refund was requested.
		/// </summary>
		public override bool CancelUpgradeImmediately(bool refundCost)
		{
			if (Level == 0 && ShouldDisappearIfConstructionIsCancelled)
			{
				GameObject.Enabled = false;
			}

			bool ret = base.CancelUpgradeImmediately(refundCost);
			if (ret && refundCost)
			{
				currencyManager.AddCurrency(RefundAmount, null, null, true);
			}
			return ret;
		}

		/// <summary>
		/// Reads the keep's count column for this building. At level 1 it is new when the count is
		/// positive; at higher levels it is new only when the count is positive and the previous
		/// level's count is exactly 0, so a missing previous value (-1) does not count. Example: 0
		/// at keep 4 and 1 at keep 5 makes it new at 5, while 1 and 2 does not. Without a keep the
		/// count is 0 and the result false.
		/// </summary>
		public bool BuildingIsNewAtLevel(int level, out int buildingCount)
		{
			if (keep != null)
			{
				string buildingName = GetComponent<BuildingComponent>().BuildingName;
				if (level == 1)
				{
					buildingCount = keep.GetValue<int>(buildingName, level, -1);
					return buildingCount > 0;
				}
				else
				{
					int prevNumber = keep.GetValue<int>(buildingName, level - 1, -1);
					buildingCount = keep.GetValue<int>(buildingName, level, -1);
					return buildingCount > 0 && prevNumber == 0;
				}
			}

			buildingCount = 0;
			return false;
		}

		/// <summary>
		/// Uses the keep's current level, or this building's own level when there is no keep, in
		/// which case the result is false anyway.
		/// </summary>
		public bool BuildingIsNewThisLevel()
		{
			int _;
			return BuildingIsNewAtLevel((keep != null) ? keep.Level : Level, out _);
		}

		/// <summary>
		/// Set by CompleteUpgrade and cleared only by ConfirmUpgradeImmediately.
		/// </summary>
		public bool ToBeConfirmed { get; private set; }

		/// <summary>
		/// Clears the flag before granting the reward, then hides the bubble (which starts the
		/// completed effect) and raises UpgradeConfirmedEvent before forgetting the stored timer
		/// info. It does not make the Command check that ConfirmUpgrade makes.
		/// </summary>
		public void ConfirmUpgradeImmediately()
		{
			ToBeConfirmed = false;
			GiveUpgradeReward(null);
			HideBubble();

			RaiseEvent(UpgradeConfirmedEvent, new UpgradeConfirmedEventArgs() { TimerSkipping = TimerSkippingValue });
			TimerSkippingValue = null;
		}

		/// <summary>
		/// Redraws the bubble after every update, so its screen position follows the camera, while
		/// the flag is set, the phase is Build and the building is not destroyed.
		/// </summary>
		public override void OnPostUpdate()
		{
			base.OnPostUpdate();

			if (ShowUpgradeCompletedBubble &&
				Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build &&
				!GetComponent<BuildingComponent>().IsDestroyed)
			{
				ShowBubble();
			}
		}

		/// <summary>
		/// With no HUD nothing is hidden or cleared, including the ready effect. Otherwise the HUD
		/// is sent a hide message for this component's id, the flag is cleared and, outside
		/// headless mode, the ready effect gives way to the completed effect.
		/// </summary>
		private void HideBubble()
		{
			if (hud == null)
				return;

			hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new Pair<int, bool>(GetComponent<IdComponent>().ComponentId, false));

			ShowUpgradeCompletedBubble = false;

			// no effects on headless mode
			if (!Scene.Headless)
			{
				if (upgradeReadyEffect != null)
				{
					upgradeReadyEffect.Destroy();
					upgradeReadyEffect = null;
				}

				ShowUpgradeCompletedEffect();
			}
		}

		/// <summary>
		/// OnUpdate later replaces the finished effect with fireworks.
		/// </summary>
		public void ShowUpgradeCompletedEffect()
		{
			if (UpgradeCompletedEffect != null && !Scene.Headless)
			{
				upgradeCompletedEffect = Scene.Root.AddGameObject(UpgradeCompletedEffect, GameObject.WorldPosition);
				upgradeCompletedEffect.GetComponent<EmbeddedAnimatorComponent>().Loop = false;
			}
		}
		//0 = flag, 1 = 1st progress circle, 2(+3) = skip, 3(+2) = boost, 4 = gem price, 5 = middle text, 6 = upgrade completed
		//upgradecompletedbubble adds circle bg behind skip and boost 2-3
		private void ShowBubble()
		{
			if (hud == null)
				return;

			// Projects the building position plus its bubble offset to screen ratios and sends
			// them with type 6 from the legend above and the HUD scale for this bubble. The first
			// flag is false only while the build controls have a target whose placement is moving.
			Vector2 screenRatio = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
			hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new MultiReturn<int, int, float, float, float, bool, bool>(GetComponent<IdComponent>().ComponentId, 6, screenRatio.X, screenRatio.Y, hud.GetElementScale(hud.ScaleUpgradeCompletedBubble), !(buildControls != null && buildControls.Target != null) || !buildControls.Target.TargetBuildingPlacement.IsMoving, false));
		}

		/// <summary>
		/// Points the HUD's upgrade, instant-upgrade and info functions at this component's
		/// handlers and then opens the building menu, so the menu's requests reach this building;
		/// either upgrade handler removes the two upgrade overrides again.
		/// </summary>
		public void UpgradePrompt()
		{
			GameObject gameplay = Scene.GetGameplay();
			GameObject player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);

			HUDComponent hud = gameplay.GetComponent<HUDComponent>();
			if (gameplay == null || hud == null)
				return;

			var upgradeComponent = GetComponent<BuildingComponent>();
			var barrack = GetComponent<BarrackComponent>();

			hud.OverrideNativeFunction("NativeUpgradeBuilding", new Func<int, bool>(NativeUpgradeBuilding), true, false);
			hud.OverrideNativeFunction("NativeInstantUpgrade", new Action<int>(NativeInstantUpgrade), true, false);
			hud.OverrideNativeFunction("NativeGetBuildingUpgradeInfo", new Func<object>(NativeGetBuildingUpgradeInfo), true, false);
			hud.DispatchEvent("SHOW_BUILDING_MENU");
			if (upgradeComponent.BuildingCrmId != "keep")
			{
				OnShowBuildingUpgradeArgs eventArgs = new OnShowBuildingUpgradeArgs();

				eventArgs.ScreenID1 = upgradeComponent.BuildingCrmId;
				eventArgs.ScreenID2 = upgradeComponent.ItemNameTrackingId;
				eventArgs.ScreenCategory = upgradeComponent.ItemCategoryTrackingId;

				RaiseEvent(OnShowBuildingUpgrade, eventArgs);
			}
		}


		#region Native interface

		/// <summary>
		/// Builds the dictionary the building menu shows for the next level: per-level parameters,
		/// cost list, duration, gem price, lock state and text, and icon, plus a title and unlocks
		/// for the keep, barracks, altar and blacksmith.
		/// </summary>
		private object NativeGetBuildingUpgradeInfo()
		{
			GameObject gameplay = Scene.GetGameplay();
			GameObject player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);

			HUDComponent hud = gameplay.GetComponent<HUDComponent>();
			if (gameplay == null || hud == null)
				return null;

			var upgradeComponent = GetComponent<BuildingComponent>();
			var idComponent = GetComponent<IdComponent>();

			object levelValues = GetUpgradeParameters(parameterHandler);

			// Each positive cost becomes (currency, amount, enough), where enough is true when
			// HasCurrency put no entry for that currency in invested; zero amounts are left out.
			List<object> cost = new List<object>();

			List<CurrencyAmount> invested;
			currencyManager.HasCurrency(NextCost, out invested, null, false);

			int i = 0;
			foreach (CurrencyAmount currency in NextCost)
			{
				if (currency.Amount > 0)
				{
					cost.Add(new Triple<string, int, bool>(currency.Currency, currency.Amount, invested.FirstOrDefault(x => x.Currency == currency.Currency) == null));
				}
				++i;
			}

			// The shown duration is the rune-boosted time when the player has a RuneComponent, and
			// timerBooster tells the menu whether a boost applied.
			ConstantTime upgradeTime = NextUpgradeTime;
			bool timerBooster = false;
			RuneComponent playerRuneComponent = (PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null) ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<RuneComponent>() : null;
			if (playerRuneComponent != null)
			{
				upgradeTime = playerRuneComponent.GetBoostedUpgradeTime(this, RuneComponent.Type.ReduceBuildingUpgrade, out timerBooster);
			}

			// instantCost stays null unless there is a player and the converter accepts NextCost;
			// it then holds ("gem", price, affordable).
			System.Object instantCost = null;
			bool instantBuildCostBooster = false;
			var gemConverter = gameplay.GetComponent<GemConverterComponent>();
			if (player != null && gemConverter.CanBeConverted(NextCost))
			{
				var playerProfileComponent = player.GetComponent<PlayerProfileComponent>();
				if (playerProfileComponent != null && gemConverter != null)
				{
					int gemCost = gemConverter.ConvertInstantBuildCostToGem(NextCost, NextUpgradeTime, BoosterCategory, out instantBuildCostBooster);
					instantCost = new Triple<string, int, bool>("gem", gemCost, (playerProfileComponent.Gems >= gemCost));
				}
			}

			UpgradeConditions conditions;
			// True when every listed requirement passes, and sent as canUpgrade; resources and
			// count limits are not part of this test.
			bool subclassBuildingNotUnlocked = this.CanUpgrade(UpgradeConditions.KeepLevelRequired | UpgradeConditions.BlacksmithLevelRequired | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.AltarLevelRequired | UpgradeConditions.PlayerLevelRequired | UpgradeConditions.VIPLevelRequired, out conditions, true);

			string lockText = "";
			// A failing keep level requirement gives the keep message with the keep's display name
			// and NextKeepLevelRequired; any other failure gives the generic condition text for
			// the next level.
			if (!subclassBuildingNotUnlocked)
			{
				string keepLevelString = LocalizationManager.ResolveStringId(this.keep.GetComponent<BuildingComponent>().DisplayNameId);

				lockText = ((conditions & UpgradeConditions.KeepLevelRequired) == 0) ?
					GetFailingConditionString(conditions, this.Level + 1) :
					LocalizationManager.FormatString(buildPhase.UpgradeRequirementFailedKeepMsgId, keepLevelString, this.NextKeepLevelRequired);
			}

			//Use upgrade level icon if available
			string menuIcon = upgradeComponent.MenuIcon;
			// The icon comes from a per-level "Building.MenuIcon" table column when one exists;
			// otherwise from this building's sprites whose 2D set id matches the building name,
			// each set and animation replaced by a matching "<object name>:GameSprite..." column
			// at the next level.
			if (this.table.Fields.Contains("Building.MenuIcon"))
			{
				menuIcon = this.GetValue<string>("Building.MenuIcon", this.Level + 1, menuIcon);
			}
			else
			{
				var sprites = upgradeComponent.BuildingMeshes.Where(m => m is SpriteComponent &&
					((m as SpriteComponent).GetAnimation2DSet() != null) &&
					((m as SpriteComponent).GetAnimation2DSet().Id == upgradeComponent.BuildingName));
				var sortedSprites = sprites.OrderBy(sprite => (sprite as Ixtarex.Engine.SpriteComponent).CameraDistanceOffset);

				// Aggregate puts each sprite in front, so the sorted order comes out reversed:
				// offsets 1, 2, 3 give "s3>a3;s2>a2;s1>a1;" before the trailing separator is
				// trimmed. An empty result falls back to MenuIcon.
				string sprites_string = sortedSprites.Aggregate("", (x, y) =>
				{
					string set = (y as Ixtarex.Engine.SpriteComponent).Animation2DSet;
					string anim = (y as Ixtarex.Engine.SpriteComponent).Animation;
					string s_parameter = this.table.Fields.FirstOrDefault(z => z.EndsWith(y.GameObject.Name + ":GameSprite.Animation2DSet"));
					if (!string.IsNullOrEmpty(s_parameter))
					{
						set = this.GetValue<string>(s_parameter, this.Level + 1, set);
					}
					string a_parameter = this.table.Fields.FirstOrDefault(z => z.EndsWith(y.GameObject.Name + ":GameSprite.Animation"));
					if (!string.IsNullOrEmpty(a_parameter))
					{
						anim = this.GetValue<string>(a_parameter, this.Level + 1, anim);
					}
					return set + ">" + anim + ";" + x;
				});
				
				sprites_string = sprites_string.TrimEnd(';');
				
				menuIcon = string.IsNullOrEmpty(sprites_string) ? menuIcon : sprites_string;
			}
			
			string durationString = "";
			// A zero duration shows the localized instant text instead of a formatted time.
			if (upgradeTime != ConstantTime.Zero)
			{
				durationString = DateTimeUtil.FormatTime(upgradeTime);
			}
			else
			{
				durationString = LocalizationManager.ResolveStringId("menu.InstantUpgradeTime");
			}
			
			Dictionary<string, object> json = new Dictionary<string, object>
			{
				{ "id", idComponent.ComponentId },
				{ "name", LocalizationManager.FormatString("menu.UpgradeMenuTitle", LocalizationManager.ResolveStringId(upgradeComponent.DisplayNameId)) },
				{ "img", menuIcon },
				{ "desc", upgradeComponent.DescriptionId },
				{ "canUpgrade", subclassBuildingNotUnlocked },
				{ "lockText", lockText },
				{ "upgrades", levelValues },
				{ "upgradeDuration", durationString },
				{ "timerBooster", timerBooster },
				{ "cost", cost },
				{ "instantCost", instantCost },
				{ "instantBuildCostBooster", instantBuildCostBooster }
			};
			
			var barrack = GetComponent<BarrackComponent>();
			var altar = GetComponent<HeroAltarComponent>();
			var blacksmith = GetComponent<BlacksmithComponent>();
			
			// Unlock information is added only for the keep itself or for objects with a barrack,
			// altar or blacksmith component, tested in that order so only the first match runs.
			// The local blacksmith here is this object's BlacksmithComponent, not the field.
			if (this.keep == this || barrack != null || altar != null || blacksmith != null)
			{
				string titleStringId = "";
				List<object> unlocks = new List<object>();
				if (this.keep == this)
				{
					//keep
					titleStringId = "menu.UpgradeKeepLabel";
					// For each construction, the listed count is its full count at the next level
					// when it becomes new there, otherwise the rise between the keep's current and
					// next level. Example: a building going from 2 to 3 adds an "x1" entry not
					// marked new.
					foreach (GameObject building in constructor.Constructions)
					{
						var construct = building.GetComponent<BuildingUpgradeComponent>();
						var upgradeComp = building.GetComponent<BuildingComponent>();
						if (construct != null && upgradeComp != null)
						{
							int buildingCount;
							bool newBuilding = construct.BuildingIsNewAtLevel(this.Level + 1, out buildingCount);
							
							if (!newBuilding)
							{
								string buildingName = upgradeComp.BuildingName;
								int newNumber = this.keep.GetValue<int>(buildingName, this.Level + 1, 0);
								int oldNumber = this.keep.GetValue<int>(buildingName, this.Level, 0);
								buildingCount = newNumber - oldNumber;
							}
							
							// display building units
							if (buildingCount > 0)
							{
								var buildingInfo = building.GetComponent<BuildingComponent>();
								string qualifierString = "x" + buildingCount;
								
								unlocks.Add(new
								            {
									iconAnim = buildingInfo.MenuIcon,
									qualifier = qualifierString,
									isNew = newBuilding,
									text = buildingInfo.DisplayNameId
								});
							}
						}
					}
					
					//walls
					int currentCount, countLimit, countMaxLimit;
					// Walls compare the next level's "Walls" value with the current limit.
					// Example: 20 now and 25 next gives "x5" with the first wall prototype's icon.
					GetBuildingCounts("Walls", out currentCount, out countLimit, out countMaxLimit);
					int newCount = this.GetValue<int>("Walls", this.Level + 1, 0);
					if (newCount > countLimit)
					{
						int nbWalls = newCount - countLimit;
						string qualifierString = "x" + nbWalls;
						
						BuildingComponent wall = constructor.GetWallPrototype(0);
						unlocks.Add(new
						            {
							iconAnim = wall.MenuIcon,
							qualifier = qualifierString,
							isNew = false,
							text = wall.DisplayNameId
						});
					}
					
					//AvailableCamps
					countLimit = this.GetValue<int>("Keep.AvailableCamps", this.Level, 0);
					// Camps list the rise in "Keep.AvailableCamps" from this level to the next,
					// using the icon of the first active building named "Building02"; with no such
					// building nothing is added.
					int newAvailableCamps = this.GetValue<int>("Keep.AvailableCamps", this.Level + 1, 0);
					if (newAvailableCamps > countLimit)
					{
						int nbCamps = newAvailableCamps - countLimit;
						string qualifierString = "x" + nbCamps;
						
						BuildingComponent camp = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.BuildingName == "Building02").FirstOrDefault();
						if (camp != null)
						{
							unlocks.Add(new
							            {
								iconAnim = camp.MenuIcon,
								qualifier = qualifierString,
								isNew = false,
								text = camp.DisplayNameId
							});
						}
					}
					
					// display unlocked units
					var troopsTypeComponent = gameplay.GetComponent<TroopsTypeComponent>();
					// Soldiers and heroes whose KeepLevel equals the next level are listed as new.
					foreach (TroopsTypeComponent.TroopInfos info in troopsTypeComponent.SoldierInfos.Union(troopsTypeComponent.HeroInfos))
					{
						if (info.KeepLevel == Level + 1)
						{
							unlocks.Add(new
							            {
								iconAnim = info.UnitIconOn,
								qualifier = "",
								isNew = true,
								text = info.NameLabel
							});
						}
					}
					
					// show extra boosts
					var kingdomBoostComponent = gameplay.GetComponent<KingdomBoostComponent>();
					// The image path is built from the kingdom boost's keep level and is added as
					// "preBuiltKingdom" only while the keep is below that level.
					int keepLevelKingdomBoostUnlocked = kingdomBoostComponent.KingdomBoostKeepLevel;
					string preBuiltKingdomImage = "Menus/textures/SD/KeepUpgrade Screen/KeepUpgrade_Screenshot_lvl" + keepLevelKingdomBoostUnlocked + ".png";
					
					if (this.keep.Level < keepLevelKingdomBoostUnlocked)
					{
						json.Add("preBuiltKingdom", new
						         {
							image = preBuiltKingdomImage,
							text = LocalizationManager.FormatString("menu.KingdomBoost_KeepMenu", keepLevelKingdomBoostUnlocked)
						});
					}
				}
				else if (barrack != null)
				{
					//barracks
					titleStringId = "menu.UpgradeBarrackLabel";
					
					// show unlocked units
					var troopsTypeComponent = gameplay.GetComponent<TroopsTypeComponent>();
					// Soldiers unlocked at the next barrack level are listed unless the profile
					// already records them as unlocked; without a player every match is listed.
					// The same filter applies below to buildings whose level 1 needs the next
					// barrack level.
					var playerProfile = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
					foreach (TroopsTypeComponent.TroopInfos info in troopsTypeComponent.SoldierInfos)
					{
						if (info.BarrackLevel == Level + 1)
						{
							if (playerProfile == null || !playerProfile.AlreadyUnlockedTroops.Contains(info.UnitCodeName))
							{
								unlocks.Add(new
								            {
									iconAnim = info.UnitIconOn,
									qualifier = "",
									isNew = false,
									text = info.NameLabel
								});
							}
						}
					}
					
					// show unlocked buildings with new barrack level
					foreach (GameObject building in constructor.Constructions)
					{
						var construct = building.GetComponent<BuildingUpgradeComponent>();
						var upgradeComp = building.GetComponent<BuildingComponent>();
						if (construct != null && upgradeComp != null && construct.BarrackLevelRequiredForLevel(1) == (Level + 1))
						{
							if (playerProfile == null || !playerProfile.AlreadyUnlockedBuildings.Contains(upgradeComp.BuildingName))
							{
								unlocks.Add(new
								            {
									iconAnim = upgradeComp.MenuIcon,
									qualifier = "",
									isNew = false,
									text = upgradeComp.DisplayNameId
								});
							}
						}
					}
				}
				else if (altar != null)
				{
					//altar
					titleStringId = LocalizationManager.FormatString("menu.UpgradeMenuTitle", LocalizationManager.ResolveStringId(upgradeComponent.DisplayNameId));
					
					// show unlocked units
					var troopsTypeComponent = gameplay.GetComponent<TroopsTypeComponent>();
					// Heroes whose AltarLevel equals the next level are listed as new, with no
					// profile filter.
					foreach (TroopsTypeComponent.TroopInfos info in troopsTypeComponent.HeroInfos)
					{
						if (info.AltarLevel == Level + 1)
						{
							unlocks.Add(new
							            {
								iconAnim = info.UnitIconOn,
								qualifier = "",
								isNew = true,
								text = info.NameLabel
							});
						}
					}
				}
				else if (blacksmith != null)
				{
					//blacksmith
					titleStringId = LocalizationManager.FormatString("menu.UpgradeMenuTitle", LocalizationManager.ResolveStringId(upgradeComponent.DisplayNameId));
					
					// Lists buildings whose first level needs the next blacksmith level and that
					// the profile has not unlocked yet.
					var playerProfile = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
					foreach (GameObject building in constructor.Constructions)
					{
						var construct = building.GetComponent<BuildingUpgradeComponent>();
						var upgradeComp = building.GetComponent<BuildingComponent>();
						if (construct != null && upgradeComp != null && construct.BlacksmithLevelRequiredForLevel(1) == (Level + 1))
						{
							if (playerProfile == null || !playerProfile.AlreadyUnlockedBuildings.Contains(upgradeComp.BuildingName))
							{
								unlocks.Add(new
								            {
									iconAnim = upgradeComp.MenuIcon,
									qualifier = "",
									isNew = false,
									text = upgradeComp.DisplayNameId
								});
							}
						}
					}
				}
				
				// The title is always added in this block; unlocks only when the list is not
				// empty.
				json.Add("titleStringId", titleStringId);
				if (unlocks.Count > 0)
					json.Add("unlocks", unlocks);
			}
			
			return json;
		}

		/// <summary>
		/// Same menu flow as UpgradePrompt, but the handlers send the upgrade through the scene's
		/// BlacksmithComponent entry for this object's name, and the tracking event is always
		/// raised.
		/// </summary>
		public void UpgradeTrapPrompt()
		{
			GameObject player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
			GameObject gameplay = Scene.GetGameplay();

			HUDComponent hud = gameplay.GetComponent<HUDComponent>();
			if (gameplay == null || hud == null)
				return;

			var upgradeComponent = GetComponent<BuildingComponent>();

			hud.OverrideNativeFunction("NativeUpgradeBuilding", new Func<int, bool>(NativeUpgradeWithBlacksmith), true, false);
			hud.OverrideNativeFunction("NativeInstantUpgrade", new Action<int>(NativeInstantUpgradeWithBlacksmith), true, false);
			hud.OverrideNativeFunction("NativeGetBuildingUpgradeInfo", new Func<object>(NativeGetUpgradeInfoWithBlacksmith), true, false);
			hud.DispatchEvent("SHOW_BUILDING_MENU");

			OnShowBuildingUpgradeArgs eventArgs = new OnShowBuildingUpgradeArgs();

			eventArgs.ScreenID1 = upgradeComponent.BuildingCrmId;
			eventArgs.ScreenID2 = upgradeComponent.ItemNameTrackingId;
			eventArgs.ScreenCategory = upgradeComponent.ItemCategoryTrackingId;

			RaiseEvent(OnShowBuildingUpgrade, eventArgs);
		}

		/// <summary>
		/// Shares the cost, duration and gem-price steps with NativeGetBuildingUpgradeInfo, but
		/// takes the lock state and text from the blacksmith asset named like this object, and
		/// sends the raw display name id and MenuIcon with no title formatting or unlocks.
		/// </summary>
		private object NativeGetUpgradeInfoWithBlacksmith()
		{
			GameObject player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
			GameObject gameplay = Scene.GetGameplay();
			
			var upgradeComponent = GetComponent<BuildingComponent>();
			var idComponent = GetComponent<IdComponent>();
			
			object levelValues = GetUpgradeParameters(parameterHandler);
			
			List<object> cost = new List<object>();
			
			List<CurrencyAmount> invested;
			currencyManager.HasCurrency(NextCost, out invested, null, false);
			
			int i = 0;
			foreach (CurrencyAmount currency in NextCost)
			{
				if (currency.Amount > 0)
				{
					cost.Add(new Triple<string, int, bool>(currency.Currency, currency.Amount, invested.FirstOrDefault(x => x.Currency == currency.Currency) == null));
				}
				++i;
			}
			
			ConstantTime upgradeTime = NextUpgradeTime;
			bool timerBooster = false;
			RuneComponent playerRuneComponent = (PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null) ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<RuneComponent>() : null;
			if (playerRuneComponent != null)
			{
				upgradeTime = playerRuneComponent.GetBoostedUpgradeTime(this, RuneComponent.Type.ReduceBuildingUpgrade, out timerBooster);
			}
			
			System.Object instantCost = null;
			bool instantBuildCostBooster = false;
			var gemConverter = gameplay.GetComponent<GemConverterComponent>();
			if (player != null && gemConverter.CanBeConverted(NextCost))
			{
				var playerProfileComponent = player.GetComponent<PlayerProfileComponent>();
				if (playerProfileComponent != null && gemConverter != null)
				{
					int gemCost = gemConverter.ConvertInstantBuildCostToGem(NextCost, NextUpgradeTime, BoosterCategory, out instantBuildCostBooster);
					instantCost = new Triple<string, int, bool>("gem", gemCost, (playerProfileComponent.Gems >= gemCost));
				}
			}

			// Expects an active BlacksmithComponent holding an entry for this object's name.
			var blackSmithComponent = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
			AssetUpgradeComponent asset = blackSmithComponent.GetAssetByName(this.GameObject.Name).Asset.GetComponent<AssetUpgradeComponent>();

			UpgradeConditions conditions;
			// Tests the blacksmith asset for blacksmith and barrack levels, max level and an
			// upgrade in progress; the blacksmith turns the failed conditions into lockText.
			bool okToBuild = asset.CanUpgrade(UpgradeConditions.BlacksmithLevelRequired | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.MaxLevelReached | UpgradeConditions.UpgradeInProgress, out conditions, false);					
			string lockText = blackSmithComponent.GetUnlockConditionsString(conditions, asset, null);

			string durationString = "";
			if (upgradeTime != ConstantTime.Zero)
			{
				durationString = DateTimeUtil.FormatTime(upgradeTime);
			}
			else
			{
				durationString = LocalizationManager.FormatString("menu.InstantUpgradeTime");
			}
			
			return new Dictionary<string, object>
			{
				{ "id", idComponent.ComponentId },
				{ "name", upgradeComponent.DisplayNameId },
				{ "img", upgradeComponent.MenuIcon },
				{ "desc", upgradeComponent.DescriptionId },
				{ "canUpgrade", okToBuild },
				{ "lockText", lockText },
				{ "upgrades", levelValues },
				{ "upgradeDuration", durationString },
				{ "timerBooster", timerBooster },
				{ "cost", cost },
				{ "instantCost", instantCost },
				{ "instantBuildCostBooster", instantBuildCostBooster }
			};
		}

		/// <summary>
		/// Removes the two upgrade overrides first, so they are gone even when no blacksmith is
		/// found, then forwards to the blacksmith's troop upgrade with the entry's index in its
		/// Assets list.
		/// </summary>
		private bool NativeUpgradeWithBlacksmith(int id)
		{
			hud.RemoveNativeFunctionOverride("NativeUpgradeBuilding");
			hud.RemoveNativeFunctionOverride("NativeInstantUpgrade");

			var blacksmithComponent = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
			if (blacksmithComponent == null)
				return false;

			var entry = blacksmithComponent.GetAssetByName(this.GameObject.Name);
			return blacksmithComponent.NativeUpgradeTroop(false, blacksmithComponent.Assets.IndexOf(entry));
		}

		/// <summary>
		/// Instant version of the above, with the same override removal and entry lookup.
		/// </summary>
		private void NativeInstantUpgradeWithBlacksmith(int id)
		{
			hud.RemoveNativeFunctionOverride("NativeUpgradeBuilding");
			hud.RemoveNativeFunctionOverride("NativeInstantUpgrade");

			var blacksmithComponent = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
			if (blacksmithComponent == null)
				return;

			var entry = blacksmithComponent.GetAssetByName(this.GameObject.Name);
			blacksmithComponent.NativeInstantUpgradeTroop(false, blacksmithComponent.Assets.IndexOf(entry));
		}
		
		/// <summary>
		/// Removes both upgrade overrides and registers a one-time listener for the pay popup's
		/// answer before asking the HUD to show it. If ShowBuildingPayPopup returns false, the
		/// listener is dropped and the upgrade starts directly, returning true; otherwise it
		/// returns false and the answer decides later. popupListener is a single field, so a prompt
		/// registered later replaces the stored handle.
		/// </summary>
		public bool NativeUpgradeBuilding(int id)
		{
			var gameplaySceneExtentions = Scene.GetGameplay();
			HUDComponent hud = gameplaySceneExtentions.GetComponent<HUDComponent>();
			if (hud == null)
				return false;

			hud.RemoveNativeFunctionOverride("NativeUpgradeBuilding");
			hud.RemoveNativeFunctionOverride("NativeInstantUpgrade");
			
			popupListener = hud.AddEventListener("PAYGEM_POPUP_PROMPT", new Action<Dictionary<string, object>>((answer) =>
			{
				// 0 closes with no action, 1 starts a normal upgrade and 2 upgrades instantly;
				// after any answer the listener is removed.
				switch (Convert.ToInt32(answer["result"], CultureInfo.InvariantCulture))
				{
					case 0: // closes the popup,nothig to do in this case
						{
							break;
						}
					// The gem total is the price of finishing the upgrade already active on this
					// channel plus the price of the missing currency. Example: 30 for the active
					// upgrade's remaining time plus 20 for missing wood needs 50; with 45 gems the
					// HUD is told 5 are missing and nothing starts. Otherwise the active upgrade's
					// timer is skipped before this upgrade starts.
					case 1: // normal upgrade confirmed
						{
							CurrencyManagerComponent currencyManagerComponent = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
							
							List<CurrencyAmount> invested;
							currencyManagerComponent.HasCurrency(this.NextCost, out invested, null, false);
							
							GemConverterComponent gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
							
							UpgradeComponent activeUpgrade = constructor.GetActiveBuildingUpgrade(UpgradeChannel);
							
							int investedGems = activeUpgrade != null ? gemConverter.ConvertTimeToGemWithCostReductionBooster(activeUpgrade.TimeRemaining, BoosterType.Upgrading, activeUpgrade.BoosterCategory, ConvertionType.Upgrades) : 0;
							
							investedGems += gemConverter.ConvertCurrencyToGem(invested);
							
							PlayerProfileComponent playerProfileComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>() : null;
							
							if (playerProfileComponent != null && investedGems > playerProfileComponent.Gems)
							{
								playerProfileComponent.DispatchEventNoGems(investedGems - playerProfileComponent.Gems);
								break;
							}
							else
							{
								if (activeUpgrade != null)
								{
									activeUpgrade.SkipTimer();
								}
								
								StartUpgrade();
							}
							
							break;
						}
					case 2:
						{
							InstantUpgrade();
							break;
						}
				}
				var hUDComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
				hUDComponent.RemoveEventListener(popupListener);
				popupListener = null;
			}));

			if (!hud.ShowBuildingPayPopup(NextCost, NextUpgradeTime, GetComponent<BuildingComponent>().DisplayNameId, "menu.UpgradeWord", BoosterCategory, UpgradeChannel))
			{
				var hUDComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
				hUDComponent.RemoveEventListener(popupListener);
				popupListener = null;
				StartUpgrade();
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Removes both overrides from the HUD cached in OnStart before upgrading instantly.
		/// </summary>
		public void NativeInstantUpgrade(int id)
		{
			hud.RemoveNativeFunctionOverride("NativeInstantUpgrade");
			hud.RemoveNativeFunctionOverride("NativeUpgradeBuilding");
			
			InstantUpgrade();
		}

		/// <summary>
		/// Waits for the confirm dialog's "CANCEL_UPGRADE_PROMPT" answer and cancels only when
		/// confirmed is true. The dialog reads as a cancelled build at level zero and a cancelled
		/// upgrade otherwise; the gem converter is only checked for presence.
		/// </summary>
		public void CancelPrompt()
		{
			var gameplayObject = Scene.GetGameplay();
			if(gameplayObject == null) return;

			HUDComponent hud = gameplayObject.GetComponent<HUDComponent>();
			GemConverterComponent gemConverter = gameplayObject.GetComponent<GemConverterComponent>();

			if (hud == null || gemConverter == null)
				return;

			popupListener = hud.AddEventListener("CANCEL_UPGRADE_PROMPT", new Action<Dictionary<string, object>>((answer) =>
			{
				if ((bool)answer["confirmed"])
					CancelUpgrade();
				var gameplay = Scene.GetGameplay();
				var hUDComponent = gameplay.GetComponent<HUDComponent>();
				hUDComponent.RemoveEventListener(popupListener);
				popupListener = null;
			}));

			string confirmTitle = LocalizationManager.ResolveStringId(Level == 0 ? "menu.CancelBuildTitle" : "menu.CancelUpgradeTitle");
			string actionWord = LocalizationManager.ResolveStringId(Level == 0 ? "menu.ConstructWord_Noun" : "menu.UpgradeWord_Noun");
			string buildingName = LocalizationManager.ResolveStringId(GetComponent<BuildingComponent>().DisplayNameId);
			string confirmText = LocalizationManager.FormatString("menu.CancelActionConfirm", actionWord, buildingName);

			var anonObj = new
			{
				onClosedEvent = "CANCEL_UPGRADE_PROMPT",
				content = confirmText,
				title = confirmTitle
			};
			hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", anonObj);
		}

		/// <summary>
		/// Shows the skip-timer popup for the remaining time, labelled as construction at level
		/// zero and as upgrade otherwise. If the HUD does not show it, the listener is removed and
		/// the timer is skipped at once; otherwise a true result in the answer skips it.
		/// </summary>
		public void SkipTimerPrompt()
		{
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud == null)
				return;

			popupListener = hud.AddEventListener("SKIP_TIMER_PROMPT", new Action<Dictionary<string, object>>((answer) =>
			{
				if ((bool)answer["result"])
					SkipTimer();
				var gameplay = Scene.GetGameplay();
				var hUDComponent = gameplay.GetComponent<HUDComponent>();
				hUDComponent.RemoveEventListener(popupListener);
				popupListener = null;
			}));

			string subtitle = (Level == 0) ? ("menu.ConstructWord") : ("menu.UpgradeWord");
			string name = GetComponent<BuildingComponent>().DisplayNameId;

			if (!hud.ShowSkipTimerPopup(TimeRemaining, name, subtitle, (Level == 0) ? (HUDComponent.SkipTimerType.Construct) : (HUDComponent.SkipTimerType.Upgrade), BoosterCategory, "menu.SkipTimer"))
			{
				var gameplay = Scene.GetGameplay();
				var hUDComponent = gameplay.GetComponent<HUDComponent>();
				hUDComponent.RemoveEventListener(popupListener);
				popupListener = null;
				SkipTimer();
			}
		}

		#endregion #Native interface
	}
}
