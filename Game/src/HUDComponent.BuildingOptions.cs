/*
 * Drives the HUD's building panel, notification badges and attack-time shortcuts for this partial
 * HUD class, sending every result to the menu through DispatchEvent rather than returning it. The
 * badge methods count open build slots and an unused free tavern opening. The reinforce and
 * building-option methods cache what they last sent in fields (LastShow..., showingBuildOptions,
 * canBuild) so later calls can skip unchanged events and fall back to earlier placement results.
 * UpdateBuildingOptions reads buildControls' current target, projects anchor points from the
 * building's floor box through the main camera, and sends either a list of interaction entries or
 * a placement prompt. During attacks, off-screen hero and deploy-node indicators are tracked, two
 * helpers pan the camera toward them, and GetElementScale turns camera zoom into a UI scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Logs;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Game
{
	partial class HUDComponent : MenuComponent
	{
		/// <summary>
		/// Never shows while an UpgradeComponent reports Upgrading. Because &amp;&amp; binds
		/// tighter than ||, the result is (attack den and not training) or any defense den. An
		/// attack den's TrainingGroundComponent is read without a null check, so such buildings
		/// must carry one.
		/// </summary>
		private bool NeedsPetSummonButton(BuildingComponent building)
		{
			if(building.GetComponent<UpgradeComponent>() != null && building.GetComponent<UpgradeComponent>().Upgrading)
				return false;
			return building.GetComponent<AttackPetDenComponent>() != null && !building.GetComponent<TrainingGroundComponent>().InTraining
				|| building.GetComponent<DefensePetDenComponent>() != null;
		}

		/// <summary>
		/// Sums, over every construction in constructor.Constructions, how many more copies may
		/// still be built. Entries with no BuildingComponent, an empty category or the "Hidden"
		/// category are skipped.
		/// </summary>
		private void UpdateAvailableBuildingCount()
		{
			int amount = 0;
			for(int i = 0; i < constructor.Constructions.Count; i ++)
			{
				GameObject building = constructor.Constructions[i];
				BuildingComponent buildingComponent = building.GetComponent<BuildingComponent>();
				if(buildingComponent != null && !string.IsNullOrEmpty(buildingComponent.CategoryNameId) && buildingComponent.CategoryNameId != "Hidden")
				{
					BuildingUpgradeComponent upgradeComponent = buildingComponent.GetComponent<BuildingUpgradeComponent>();
					if(upgradeComponent != null)
					{
						UpgradeConditions failedConditions = UpgradeConditions.None;
						// Only the listed requirement flags are passed; failedConditions receives
						// the flags that failed.
						bool cannotBuild = !upgradeComponent.CanUpgrade(UpgradeConditions.KeepLevelRequired | UpgradeConditions.BlacksmithLevelRequired |
								UpgradeConditions.BarrackLevelRequired | UpgradeConditions.BuildingCountMaxLimit |
								UpgradeConditions.BuildingCountLimit | UpgradeConditions.ItemInInventory  |
								UpgradeConditions.PlayerLevelRequired | UpgradeConditions.VIPLevelRequired, out failedConditions, false, null);
						int currentBuildingCount = 0;
						int maxBuildingLevel = -1;
						int maxBuildingCount = -1;
						upgradeComponent.GetBuildingCounts(out currentBuildingCount, out maxBuildingCount, out maxBuildingLevel);
						// Counts are added only when the check passed and both counts are
						// non-negative with max not below current; for example max 5 and current 3
						// adds 2, while current 6 against max 5 adds nothing.
						if(!cannotBuild && maxBuildingCount >= 0 && currentBuildingCount >= 0 && maxBuildingCount - currentBuildingCount >= 0)
						{
							amount += maxBuildingCount - currentBuildingCount;
						}
					}
				}
			}
			// Sent on every call, with 0 when nothing can be built.
			DispatchEvent("UPDATE_BUILDING_NOTIF", amount);
		}
		
		/// <summary>
		/// Finds the first active TavernComponent on first need and keeps it in the tavern field.
		/// With no tavern in the scene no event is sent. The badge is 1 until today's free opening
		/// has been used, then 0.
		/// </summary>
		public void UpdateAvailableFreeLotteryChestCount()
		{
			if(tavern == null)
				tavern = Scene.EnumerateActiveComponents<TavernComponent>().FirstOrDefault();
			if(tavern == null)
				return;
			int amount = tavern.UsedFreeOpeningToday ? 0 : 1;
			DispatchEvent("UPDATE_LOTTERY_NOTIF", amount);
		}

		/// <summary>
		/// Recomputes visibility of the reinforce-all and skip-all buttons and the total skip cost,
		/// dispatching each event only on its first call, when its values differ from the cached
		/// ones, or when force is true.
		/// </summary>
		public void UpdateReinforceTroopsButtons(bool force = false)
		{
			PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
			GemConverterComponent gemConverter = gameplay.GetComponent<GemConverterComponent>();
			var trainingBarracks = Scene.EnumerateActiveComponents<TrainingGroundComponent>().ToList();
			// Lazy query, re-evaluated by both Any and All on the next lines.
			var barracksThatCanBeReinforced = trainingBarracks.Where(x => x.CanReinforce);
			// Scouting, visiting or attacking hides both buttons, but not while the world map is
			// open.
			bool isAttackingOrScouting = (phase.IsScouting || phase.IsVisiting || phase.CurrentPhase == PhaseComponent.Phase.Attack) && !IsCurrentlyInWorldMap;

			// Needs at least one reinforceable barracks, and none of those may have user
			// interaction disabled.
			bool show = !isAttackingOrScouting && CanShowReinforceAllButton && barracksThatCanBeReinforced.Any() && barracksThatCanBeReinforced.All(x => !x.DisableUserInteraction);
			bool showImprove = !isAttackingOrScouting && trainingBarracks.Any(x => x.InTraining);
			// Sums TroopQueueCost.Amount over barracks in training; with none the sum is 0. Two
			// training barracks costing 30 and 50 give 80.
			int skipImproveCost = trainingBarracks.Where(x => x.InTraining).Sum(barracks => barracks.TroopQueueCost.Amount);
			
			if(!LastShowReinforceTroops.HasValue || LastShowReinforceTroops.Value != show || force)
			{
				DispatchEvent("SHOW_REINFORCE_ALL_BUTTON", show);
				LastShowReinforceTroops = show;
			}
			// The skip event also repeats when only the cost changes, e.g. 80 dropping to 50 while
			// showImprove stays true.
			if(!LastShowSkipReinforceTroops.HasValue || LastShowSkipReinforceTroops.Value != showImprove || !LastSkipAllTroopTimersCost.HasValue || LastSkipAllTroopTimersCost.Value != skipImproveCost || force)
			{
				DispatchEvent("SHOW_SKIP_ALL_BUTTON", new Pair<bool, int>(showImprove, skipImproveCost));
				LastShowSkipReinforceTroops = showImprove;
				LastSkipAllTroopTimersCost = skipImproveCost;
			}
		}

		/// <summary>
		/// Runs only in build mode. Decides whether the target's panel should show and whether its
		/// current placement is buildable, sends the matching events, and stores both results for
		/// the next call.
		/// </summary>
		private void UpdateBuildingOptions()
		{
			if (!ProtoInBuildMode)
				return;

			bool show = false;
			// Starts from the stored value so canBuild survives calls without a placement target.
			bool canBuild = this.canBuild;
			BuildingComponent building = null;
			if (buildControls != null && buildControls.TargetObject != null)
			{
				building = buildControls.TargetObject.GetComponent<BuildingComponent>();
			}

			if (buildControls.TargetObject != null && buildControls.Target.TargetBuildingPlacement != null && !buildControls.Target.TargetBuildingPlacement.IsHolding)
			{
				// Placement is buildable only at a valid position; with a forced build object the
				// target must also lie within 4 world units of it.
				canBuild = buildControls.Target.TargetBuildingPlacement.CurrentPositionValid && !buildControls.Target.TargetBuildingPlacement.IsHolding;
				canBuild &= buildControls.ForceBuildPositionAtObject == null || 
					buildControls.TargetObject.WorldPosition.Distance(buildControls.ForceBuildPositionAtObject.WorldPosition) < 4;

				// With several targets the panel shows only if the first has a GateComponent. A
				// built or upgrading building shows it only when not being moved; an unbuilt one
				// shows it regardless.
				if (building != null)
					show = (buildControls.Targets.Count == 1 || (buildControls.Targets.Count > 1 && buildControls.Targets[0].TargetObject.GetComponent<GateComponent>() != null))
						&& (!(building.IsBuilt || (buildControls.Target.Upgrade != null && buildControls.Target.Upgrade.Upgrading)) || !buildControls.Target.TargetBuildingPlacement.IsMoving);
				// Open salvage or balloon option popups and the remove-wall popup each suppress
				// the panel.
				SalvageableResourceComponent salvageable = buildControls.TargetObject.GetComponent<SalvageableResourceComponent>();
				if (salvageable != null)
				{
					show &= !salvageable.ShowingSalvagePopup;
				}
				else
				{
					VanguardBalloonComponent vanguardBalloonComponent = buildControls.TargetObject.GetComponent<VanguardBalloonComponent>();
					if (vanguardBalloonComponent != null)
					{
						show &= !vanguardBalloonComponent.OptionPanelVisible;
					}
				}
				show &= !constructor.ShowingRemoveWallPopup;
			}

			// Entered on every call while shown, so positions and entries stay current, and once
			// more on the call where show turns false, to send the hide events.
			if (show || (show != showingBuildOptions))
			{
				if (show)
				{
					ProductionComponent production = buildControls.TargetObject.GetComponent<ProductionComponent>();
					var pos = buildControls.TargetObject.WorldPosition;

					// building is non-null here, because show can only become true inside the
					// building != null branch above.
					var axisBox = building.FloorAxisBox;
					Vector3 right = Scene.MainCamera.GameObject.Right.GetNormalized();
					// Camera forward with its vertical part removed, so the displacement slides
					// along the ground.
					Vector3 front = (Scene.MainCamera.GameObject.Front - Vector3.Project(Scene.MainCamera.GameObject.Front, Vector3.Up)).GetNormalized();
					// The title anchor hangs off the floor box's min corner and the icons anchor
					// off its max corner, each shifted by the building's displacement along camera
					// right and ground-forward.
					Vector2 titlePoint = Scene.MainCamera.WorldToScreenRatio(axisBox.MinEdge + building.OptionTitleDisplacement.X * right + building.OptionTitleDisplacement.Y * front);
					Vector2 infoPoint = Scene.MainCamera.WorldToScreenRatio(axisBox.MaxEdge + building.OptionIconsDisplacement.X * right + building.OptionIconsDisplacement.Y * front);
					// Both anchors move to their shared horizontal midpoint; for example 0.3 and
					// 0.5 both become 0.4.
					if(building.OptionAlignTitleAndIcons)
						titlePoint.X = infoPoint.X = (titlePoint.X + infoPoint.X) / 2f;

					UpgradeComponent upgrade = building.GetComponent<UpgradeComponent>();
					bool upgrading = upgrade != null && upgrade.Upgrading;
					bool phaseIsScoutingOrVisiting = Scene.GetGlobalComponent<PhaseComponent>().IsScouting || Scene.GetGlobalComponent<PhaseComponent>().IsVisiting;

					// Takes the camera ray through the icons anchor, finds its point nearest the
					// box's max corner and projects that back to screen ratio.
					Vector3 worldPointTitle = Scene.MainCamera.ScreenRatioToWorld(infoPoint).NearestPointToLine(axisBox.MaxEdge);
					Vector2 point = Scene.MainCamera.WorldToScreenRatio(worldPointTitle);

					// Built or upgrading buildings get the interaction panel; anything else gets
					// the placement prompt.
					if(building.IsBuilt || upgrading)
					{
						Vector3 worldPointTitle2 = Scene.MainCamera.ScreenRatioToWorld(titlePoint).NearestPointToLine(axisBox.MinEdge);
						Vector2 point2 = Scene.MainCamera.WorldToScreenRatio(worldPointTitle2);

						DispatchEvent("SHOW_BUILDING_OPTIONS", false);
						var messages = new List<object>();

						var removeComponent = building.GetComponent<SalvageableResourceComponent>();

						var trainingGround = building.GameObject.GetComponent<TrainingGroundComponent>();
						var hero = building.GetComponent<HeroPodiumComponent>();
						var upgradeManager = building.GetComponent<MultiUpgradeManagerComponent>();
						var cardCrafter = building.GetComponent<CardCrafterComponent>();
						
						// Code 1 is sent only while no training, multi-upgrade, unfinished
						// crafting or skippable or cancellable upgrade is active, and never for
						// salvageable objects.
						bool needsCollectTotal = (trainingGround == null || !trainingGround.InTraining)
							&& (upgradeManager == null || !upgradeManager.UpgradeInProgress)
							&& (cardCrafter == null || !cardCrafter.Crafting || (cardCrafter.Crafting && cardCrafter.CraftingTimeRemaining <= ConstantTime.Zero))
							&& (!upgrading || (!upgrade.CanSkipUpgrade && !upgrade.CanCancelUpgrade))
							&& removeComponent == null;
						
						// Scouting or visiting always sends code 1 and sends none of the entries
						// below.
						if(phaseIsScoutingOrVisiting)
							needsCollectTotal = true;

						if(needsCollectTotal && !DisableInfoButtons)
							messages.Add(new { Action = 1, Show = upgrade != null });

						// Each entry is an anonymous object with an Action code and usually a Show
						// flag; the order they are added is the order passed in the array.
						if(!phaseIsScoutingOrVisiting)
						{
							if(removeComponent != null)
							{
								messages.Add(new { Action = 20, Show = true });
							}

							if(NeedsUpgradeButton(building)
								&& upgrade != null
								&& (trainingGround == null || !trainingGround.InTraining)
								&& (upgradeManager == null || !upgradeManager.UpgradeInProgress)
								&& (cardCrafter == null || !cardCrafter.Crafting))
							{
								// Offered only below the top level, e.g. Level 3 of HighestLevel
								// 5.
								if(!upgrade.Upgrading && upgrade.Level < upgrade.HighestLevel && !DisableUpgradeButton)
								{
									messages.Add(new { Action = 0, Show = true });
								}
							}

							if(upgrade != null && upgrade.Upgrading)
							{
								if(upgrade.CanCancelUpgrade)
								{
									messages.Add(new {Action = 16, Show = !DisableCancelButton});
								}
								if(upgrade.CanSkipUpgrade)
								{
									bool insufficientFunds;
									// Remaining time becomes a gem cost after booster reductions;
									// insufficientFunds picks code 28 instead of 21, and the cost
									// travels with either.
									int gemNeeded = gameplay.GetComponent<GemConverterComponent>().ConvertTimeToGemWithCostReductionBooster(upgrade.TimeRemaining, BoosterType.Upgrading, upgrade.BoosterCategory, ConvertionType.Upgrades, out insufficientFunds);
									messages.Add(new {Action = insufficientFunds ? 28 : 21, Show = true, Cost = gemNeeded});
								}
							}

							if(NeedsHeroesButton(hero))
							{
								messages.Add(new { Action = 10, Show = !FPPTempGreyOutSummonHero});
							}

							if(NeedsTroopDonationButton(building))
							{
								messages.Add(new {
									Action = 30,
									Show = true
								});
							}
							
							if(NeedsPetSummonButton(building))
							{
								messages.Add(new {
									Action = 31,
									Show = true
								});
							}

							if(NeedsCardMenuButton(building))
							{
								messages.Add(new { Action = 22, Show = !DisableCardKeeperButton});
							}

							if(NeedsPotionButton(building))
							{
								messages.Add(new { Action = 11, Show = false });
							}

							// upgrade and upgradeManager are read without null checks, so
							// buildings passing these tests must carry both components.
							if((NeedsImproveButton(building) || NeedsManageHeroesButton(building)) && upgrade.Level > 0)
							{
								if(upgradeManager.UpgradeInProgress)
								{
									messages.Add(new { Action = 16, Show = !DisableCancelButton});

									bool insufficientFunds;
									int gemNeeded = gameplay.GetComponent<GemConverterComponent>().ConvertTimeToGemWithCostReductionBooster(upgradeManager.TimeRemaining, BoosterType.Upgrading, upgradeManager.BoosterCategory, ConvertionType.Upgrades, out insufficientFunds);
									messages.Add(new {Action = insufficientFunds ? 28 : 21, Show = true, Cost = gemNeeded});
								}
								if(NeedsImproveButton(building))
									messages.Add(new {Action = 12, Show = true});
								if(NeedsManageHeroesButton(building))
									messages.Add(new {Action = 23, Show = true});
							}

							bool canCollect;
							// canCollect only sets whether the entry is enabled; the Needs...
							// result decides whether it appears at all.
							if(NeedsCollectRewardButton(building, out canCollect))
							{
								messages.Add(new { Action = 13, Show = canCollect});
							}

							if(NeedsLeaderboardButton(building))
							{
								messages.Add(new {Action = 24, Show = true});
							}

							if(NeedsRotateButton(building))
							{
								messages.Add(new { Action = 14, Show = true});
							}

							if(NeedsRemoveWallButton(building))
							{
								messages.Add(new { Action = 19, Show = !DisableRemoveWallButton});
							}

							bool shortage;
							// A shortage still adds the entry, only with Show false.
							if(NeedsAddWallButton(building, out shortage))
							{
								messages.Add(new { Action = 18, Show = !shortage});
							}

							if(NeedsHireArcherButton(building))
							{
								messages.Add(new { Action = 26, Show = true});
							}

							if(NeedsGuildBoatButton(building))
							{
								messages.Add(new { Action = 27, Show = true});
							}

							if(NeedsRuneTempleButton(building))
							{
								messages.Add(new { Action = 29, Show = true});
							}

							if(NeedsVanguardButton(building))
							{
								messages.Add(new { Action = 32, Show = true});
							}

							// Training entries are skipped while the building upgrades or its
							// training ground has interaction disabled.
							if(trainingGround != null && !trainingGround.DisableUserInteraction && (upgrade == null || !upgrade.Upgrading))
							{
								if(trainingGround.InTraining)
								{
									var troops = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<TroopsTypeComponent>();
									messages.Add(new {Action = 16, Show = !DisableCancelButton});
									if(!trainingGround.QueueFull)
									{
										messages.Add(new {Action = 17, Show = true});
									}
									bool insufficientFunds;
									// The booster category is "Hero" or "Troops" by the current
									// soldier type, always paired with "AllBattleUnits".
									int gemNeeded = gameplay.GetComponent<GemConverterComponent>().ConvertTimeToGemWithCostReductionBooster(
										trainingGround.TrainingTimeRemaining, BoosterType.Training, new[] {troops.IsHero(trainingGround.CurrentSoldierType) ? "Hero" : "Troops", "AllBattleUnits"},
										ConvertionType.Training, out insufficientFunds);
									messages.Add(new {Action = insufficientFunds ? 28 : 21, Show = true, Cost = gemNeeded});
								}
								else if(hero == null
									&& building.GetComponent<AttackPetDenComponent>() == null)
								{
									if(!trainingGround.Empty)
										messages.Add(new {Action = 17, Show = !FPPTempGreyOutTrainTroops});
									else
										messages.Add(new {Action = 15, Show = !FPPTempGreyOutTrainTroops});
								}
							}

							if(production != null && !upgrading)
							{
								// Production entries carry an icon type and bubble flag instead of
								// Show and are left out during upgrades.
								messages.Add(new {Action = 2, IconType = production.GetHudIconType(), ShowBubble = production.ShowCollectBubble});
							}

							// cardCrafter is read without a null check, so buildings passing
							// NeedsCardCraftingButton must carry a CardCrafterComponent.
							if(NeedsCardCraftingButton(building) && (upgrade == null || !upgrade.Upgrading))
							{
								// Remaining time of exactly zero meets both this test and the <= 0
								// test in needsCollectTotal.
								if(cardCrafter.Crafting && cardCrafter.CraftingTimeRemaining >= ConstantTime.Zero)
								{
									messages.Add(new {Action = 16, Show = !DisableCancelButton && !DisableCardCrafterCancelButton});

									bool insufficientFunds;
									int gemNeeded = gameplay.GetComponent<GemConverterComponent>().ConvertTimeToGemWithCostReductionBooster(cardCrafter.CraftingTimeRemaining, BoosterType.CardCrafting, new[] { "CardCrafter" }, ConvertionType.Crafting, out insufficientFunds);
									messages.Add(new {Action = insufficientFunds ? 28 : 21, Show = true, Cost = gemNeeded});
								}
								else
								{
									// Vanguard crafters send the VanguardCardCrafting value,
									// others CardCrafting, both as ints.
									Interactions action = building.GetComponent<VanguardCardCrafterComponent>() != null ? Interactions.VanguardCardCrafting : Interactions.CardCrafting;
									messages.Add(new {Action = (int)action, Show = true});
								}
							}

							BuildingPlacementComponent buildingPlacement = buildControls.TargetObject.GetComponent<BuildingPlacementComponent>();
							if(buildingPlacement != null && buildingPlacement.CanDoRepeatBuild)
							{
								messages.Add(new {Action = 8, Show = true});
							}
						}

						// The level title is hidden for salvageable objects, keep or guild-boat
						// following buildings, level-0 guild boats and buildings whose upgrade
						// reports it cannot be upgraded.
						bool enableBuildingTitle = 
							(removeComponent == null && (building.GetComponent<KeepFollowingUpgradeComponent>() == null
							&& building.GetComponent<GuildBoatFollowingUpgradeComponent>() == null
							&& ((building.GetComponent<GuildBoatComponent>() == null) || (building.GetComponent<UpgradeComponent>().Level > 0))
							&& ((building.GetComponent<UpgradeComponent>() == null) || building.GetComponent<UpgradeComponent>().CanBeUpgraded)));
						// Shows upgrade.Level, or 1 with no upgrade or at level 0; empty when the
						// title is disabled.
						string buildingLevel = enableBuildingTitle ? LocalizationManager.FormatString("menu.LevelBuildingId", ((upgrade != null && (upgrade.Level != 0)) ? upgrade.Level : 1)) : "";


						// When scouting or visiting, base health and DPS lines are appended to the
						// title, with any bonus in the boost colour and "<br/>" between lines.
						if (phaseIsScoutingOrVisiting) 
						{
							Color32 rarityColor = (Color32)parameterHandler.BoostCrystalColor;
							HealthComponent healthData = building.GetComponent<HealthComponent>();

							if(enableBuildingTitle)
							{
								buildingLevel += "<br/>";
							}

							if(healthData != null)
							{
								buildingLevel += LocalizationManager.FormatString("menu.ParameterBuildingHealthName") + ": " + LocalizationManager.FormatNumber(GameMath.RoundInt(healthData.OriginalMaxHealth));
								// Original 1000 with max 1200 gives "1000 +200". A negative bonus
								// gets only a space because the formatted number keeps its own
								// minus sign.
								float healthBonus = healthData.MaxHealth - healthData.OriginalMaxHealth;
								if (healthBonus > 0)
								{
									string addedHealthString = " +" + LocalizationManager.FormatNumber(GameMath.RoundInt(healthBonus));
									buildingLevel += string.Format("<font color='{0}'>{1}</font>", rarityColor.ToUInt(PixelFormat.RGBA8888), addedHealthString);
								}
								else if (healthBonus < 0)
								{
									string addedHealthString = " " + LocalizationManager.FormatNumber(GameMath.RoundInt(healthBonus));
									buildingLevel += string.Format("<font color='{0}'>{1}</font>", rarityColor.ToUInt(PixelFormat.RGBA8888), addedHealthString);
								}
							}

							// Uses the first component implementing IDPS, if any.
							var idps = building.GameObject.Components.FirstOrDefault(x => x is IDPS) as IDPS;
							// The separator is added whenever both exist, even if the DPS line is
							// then skipped for a DPS of 0.
							if (healthData != null && idps != null)
							{
								buildingLevel += "<br/>";
							}

							if (idps != null && idps.DPS != 0)
							{
								buildingLevel += LocalizationManager.FormatString("menu.ParameterDPSName") + ": " + LocalizationManager.FormatNumber(GameMath.RoundInt(idps.DPS));

								// The shown bonus is the part of DPS the modifier adds or removes:
								// DPS 50 with 1.2 gives " +10", with 0.8 gives " -10".
								if (idps.DPSModifier.Value > 1)
								{
									string addedDPSString = " +" + LocalizationManager.FormatNumber(GameMath.RoundInt((idps.DPSModifier.Value - 1) * idps.DPS));
									buildingLevel += string.Format("<font color='{0}'>{1}</font>", rarityColor.ToUInt(PixelFormat.RGBA8888), addedDPSString);
								}
								else if (idps.DPSModifier.Value < 1)
								{
									string addedDPSString = " -" + LocalizationManager.FormatNumber(GameMath.RoundInt((1 - idps.DPSModifier.Value) * idps.DPS));
									buildingLevel += string.Format("<font color='{0}'>{1}</font>", rarityColor.ToUInt(PixelFormat.RGBA8888), addedDPSString);
								}
							}
						}

						// Payload order: visible, icons anchor, entries, title anchor, display
						// name id, level text, button scale, label scale.
						DispatchEvent("SHOW_BUILDING_INTERACTIONS", new MultiReturn<bool, float, float, object[], float, float, string, string, float, float>(true, point.X, point.Y, messages.ToArray(), point2.X, point2.Y,
							building.DisplayNameId, buildingLevel, GetElementScale(ScaleBuildingButton), GetElementScale(ScaleBuildingLabel)));
					}
					else
					{
						DispatchEvent("SHOW_BUILDING_INTERACTIONS", false);
						// The last flag is the inverse of canBuild, so the prompt reflects the
						// placement result computed above.
						DispatchEvent("SHOW_BUILDING_OPTIONS", new MultiReturn<bool, float, float, bool, bool, bool, bool, float>(true, point.X, point.Y, true, false, true, !canBuild, GetElementScale(ScaleBuildingButton)));
					}

				}
				else
				{
					// Reached only on the call where show becomes false; both panels are hidden.
					DispatchEvent("SHOW_BUILDING_OPTIONS", false);
					DispatchEvent("SHOW_BUILDING_INTERACTIONS", false);
				}

			}
			// Saved for the change test above and as the canBuild fallback on the next call.
			this.showingBuildOptions = show;
			this.canBuild = canBuild;
		}

		/// <summary>
		/// Only during an attack, keeps the off-screen hero and deploy-node indicators in step with
		/// what the camera sees, sending a hide event once each comes back into view.
		/// </summary>
		private void UpdateShortcutButtons()
		{
			if(phase.IsAttacking)
			{
				// Uses the first alive non-defensive hero.
				HeroComponent attackingHero = Scene.EnumerateActiveComponents<HeroComponent>().FirstOrDefault(x => !x.GetComponent<SoldierComponent>().IsDefensive && x.GetComponent<HealthComponent>().Alive);
				var heroIsOut = false;
				if(attackingHero != null)
				{
					var point = Scene.MainCamera.WorldToScreenRatio(attackingHero.GameObject.WorldPosition);
					// Screen ratios outside the unit rectangle are off screen; the clamped
					// vertical ratio is sent so the indicator stays on an edge.
					if(!Rect.Unit.Contains(point))
					{
						isHeroShortcutActive = heroIsOut = true;
						DispatchEvent("UPDATE_HERO_STATUS", GameMath.Clamp01(point.Y), true);
					}
				}
				if(isHeroShortcutActive && !heroIsOut)
				{
					DispatchEvent("UPDATE_HERO_STATUS", false);
					isHeroShortcutActive = false;
				}
				// Only nodes that can respawn, or can deploy and are unshielded, count when
				// testing for out-of-view nodes.
				var nodesOutOfView = Scene.EnumerateActiveComponents<DeployNodeComponent>().Any (x => (x.CanRespawn || (x.CanDeploy && !x.IsNodeShielded))
					&& !Rect.Unit.Contains(Scene.MainCamera.WorldToScreenRatio(x.GameObject.WorldPosition)));
				if(nodesOutOfView)
				{
					// The average covers every active node, not just the ones out of view.
					var depPoint = Scene.EnumerateActiveComponents<DeployNodeComponent>().Average(x => x.GameObject.WorldPosition);
					DispatchEvent("UPDATE_DEPLOYNODE_STATUS", GameMath.Clamp01(depPoint.Y), true);
					isDeployNodeShortcutActive = true;
				}
				if(isDeployNodeShortcutActive && !nodesOutOfView)
				{
					DispatchEvent("UPDATE_DEPLOYNODE_STATUS", false);
					isDeployNodeShortcutActive = false;
				}
			}
		}

		/// <summary>
		/// Pans the camera to a point behind the deploy nodes and widens the view to fit them.
		/// Needs at least one active node and one reusable node: FirstOrDefault would give null and
		/// Enumerable.Max throws on an empty sequence.
		/// </summary>
		private bool NativeGoToDeployNodes()
		{
			float radius = 0;
			var average = Scene.EnumerateActiveComponents<DeployNodeComponent>().Average(x => x.GameObject.WorldPosition);
			var dir = -Scene.EnumerateActiveComponents<DeployNodeComponent>().FirstOrDefault().GameObject.Front;
			// The offset is the farthest reusable node's distance from the average, applied
			// against the first node's facing.
			radius = Scene.EnumerateActiveComponents<DeployNodeComponent>().Where(x => x.IsNodeReusable).Select(x => average.Distance(x.GameObject.WorldPosition)).Max();
			var target = average + dir * radius;
			var bounds = AxisBox3.FromPoints(Scene.EnumerateActiveComponents<DeployNodeComponent>().Select(x => x.GameObject.WorldPosition));
			// Bounds of all nodes, doubled, set the area the camera must fit.
			bounds = bounds.Scale(2f * Vector3.One);
			// Offset between the target and the ground point at screen centre, flattened so the
			// camera only pans horizontally.
			var dif = target - Plane.XZ.IntersectWithLine(Scene.MainCamera.ScreenRatioToWorld(0.5f * Vector2.One));
			dif.Y = 0;
			var cameraInterpolation = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();
			var finalPosition = cameraInterpolation.GameObject.WorldPosition + dif;
			// The view never narrows: the larger of the current FOV and the FOV needed to frame
			// the bounds, then clamped to the configured range.
			var fov = GameMath.Max(Scene.MainCamera.FOV.Degrees, cameraInterpolation.MinFovNeeded(finalPosition, bounds).Degrees);
			fov = GameMath.Clamp(fov, FocusOnDeployNodesMinFOV.Degrees, FocusOnDeployNodesMaxFOV.Degrees);
			cameraInterpolation.MoveCamera(0.5f, finalPosition, fov);
			return true;
		}

		/// <summary>
		/// Pans the first active hero to screen centre, clamps the FOV and makes the camera follow
		/// it; a dead or missing hero leaves the camera unchanged. Both camera helpers return true
		/// on every path.
		/// </summary>
		private bool NativeGoToHero()
		{
			var hero = Scene.EnumerateActiveComponents<HeroComponent>().FirstOrDefault();
			if(hero != null && hero.GetComponent<HealthComponent>().Alive)
			{
				var position = hero.GameObject.WorldPosition;
				var dif = position - Plane.XZ.IntersectWithLine(Scene.MainCamera.ScreenRatioToWorld(0.5f * Vector2.One));
				dif.Y = 0;
				var cameraInterpolation = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();
				var finalPosition = cameraInterpolation.GameObject.WorldPosition + dif;
				var fov = GameMath.Clamp(Scene.MainCamera.FOV.Degrees, FocusOnHeroMinFOV.Degrees, FocusOnHeroMaxFOV.Degrees);
				cameraInterpolation.ChangeFov(fov, 0.5f);
				cameraInterpolation.FollowObject(hero.GameObject);
			}
			return true;
		}

		/// <summary>
		/// Cotangent of half the FOV grows as the camera zooms in, so zoom maps to 0 at the widest
		/// FOV and 1 at the narrowest. With a 30–60 degree range and FOV 45: (2.414 - 1.732) /
		/// (3.732 - 1.732) ≈ 0.34, so a 0.8–1.2 range returns about 0.94.
		/// </summary>
		public float GetElementScale(Range<float> elementScaleRange)
		{
			CameraControlsComponent cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();
			// FovMinMax.Y is the widest FOV and so gives the smallest cotangent.
			float minFovCotangent = 1f / GameMath.Tan(Angle.FromDegrees(cameraControls.FovMinMax.Y)/2f);
			float maxFovCotangent = 1f / GameMath.Tan(Angle.FromDegrees(cameraControls.FovMinMax.X)/2f);
			float currFovCotangent = 1f / GameMath.Tan(Scene.MainCamera.FOV/ 2f);
			float normalizedZoom = (currFovCotangent - minFovCotangent)/(maxFovCotangent - minFovCotangent);
			return GameMath.Lerp(elementScaleRange.Min, elementScaleRange.Max, normalizedZoom);
		}
	}
}
