/*
 * Implements the HUD's handlers for the menu layer. They start, confirm or cancel building
 * placement, describe store items, move the camera to and from the world map, refresh resource
 * displays, format chat times and pass building action buttons on to components of the selected
 * building. Placement runs through the shared constructor: NativeCreateBuilding checks the level-1
 * upgrade conditions and spawns a construction. NativeConfirmBuildingPlacement or
 * NativeCancelBuildingPlacement then ends it with Build or Cancel and recounts the available
 * buildings. NativeGetBuildingsList dims entries with the same condition set and tutorial filter
 * that NativeCreateBuilding uses to refuse placement. Most button handlers act on
 * buildControls.TargetObject and do nothing when no target is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixtarex.Engine;
using JsonFx.Json;
using Game.Components.Utils;

namespace Game
{
	internal partial class HUDComponent : MenuComponent
	{
		/* Native code */
		private bool NativeCreateBuilding(int buildingId, object pos)
		{
			// Spawns the construction prefab at index buildingId, or shows an error and returns
			// false. Only a dictionary holding float "x" and "y" screen ratios gives a position.
			// That point is cast from the main camera and intersected with the XZ plane. Any other
			// pos, including null, spawns without a position.
			Dictionary<string, object> screenposX = pos as Dictionary<string, object>;

			// Both entries must be boxed floats exactly, so an x stored as a double or an int
			// makes the spawn unlocated rather than being converted. The dictionary indexer throws
			// if either key is missing.
			bool b_locatedBuilding = screenposX != null && screenposX["x"].GetType() == typeof(float) && screenposX["y"].GetType() == typeof(float);

			// The unboxing casts are only reached after the type check passed. Vector3.Zero for an
			// unlocated spawn is never passed on, because the spawn call below sends null instead.
			Vector3 spawnPos = b_locatedBuilding ? Plane.XZ.IntersectWithLine(Scene.MainCamera.ScreenRatioToWorld(new Vector2((float)screenposX["x"], (float)screenposX["y"]))) : Vector3.Zero;
			// buildingId indexes constructor.Constructions, the same index that
			// NativeGetBuildingsList sends out in its bld field.
			GameObject buildingPrefab = constructor.Constructions[buildingId];
			
			BuildingComponent buildingComp = buildingPrefab.GetComponent<BuildingComponent>();
			BuildingUpgradeComponent upgradeComp = buildingComp.GetComponent<BuildingUpgradeComponent>();

			// Stays None when the prefab has no upgrade component, because CanUpgrade is then
			// never called. Otherwise CanUpgrade fills it, and the message selection below reads
			// it.
			UpgradeConditions conditions = UpgradeConditions.None;
			// Conditions checked for placing a level-1 building. NativeGetBuildingsList builds the
			// same set, so menu dimming and placement refusal agree.
			UpgradeConditions conditionsL1 =
				UpgradeConditions.KeepLevelRequired |
				UpgradeConditions.BlacksmithLevelRequired |
				UpgradeConditions.BarrackLevelRequired |
				UpgradeConditions.BuildingCountMaxLimit |
				UpgradeConditions.BuildingCountLimit |
				UpgradeConditions.ItemInInventory |
				UpgradeConditions.PlayerLevelRequired |
				UpgradeConditions.VIPLevelRequired;

			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
			{
				// Only Vanguard build missions also check level-1 resources here.
				conditionsL1 |= UpgradeConditions.Resources;
			}

			// A prefab without an upgrade component is never blocked by conditions.
			bool cannotUpgrade = upgradeComp != null && !upgradeComp.CanUpgrade(conditionsL1, out conditions);
			// The tutorial filter applies only when the list is non-empty and the upgrade check
			// passed; a null or empty list allows every building. Because of the !cannotUpgrade
			// term, at most one of the two flags is true.
			bool inLockedTutorialBuilding = !cannotUpgrade && TutorialUnlockedBuildings != null && TutorialUnlockedBuildings.Count > 0 && !TutorialUnlockedBuildings.Contains(buildingPrefab.Name);

			if (cannotUpgrade || inLockedTutorialBuilding)
			{
				string localizationKey = string.Empty;
				// Vanguard missions use their own messages. A failure of exactly the Resources
				// flag gets the brick warning, and any other combination, such as Resources plus
				// KeepLevelRequired, gets the unlock warning.
				if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
				{
					if (conditions == UpgradeConditions.Resources)
					{
						localizationKey = "menu.Vanguard_NotEnoughBricksWarning";
					}
					else
					{
						localizationKey = inLockedTutorialBuilding ? "menu.TutorialLock" : "menu.Vanguard_BuildingUnlockWarning";
					}
				}
				else
				{
					// Outside Vanguard missions the first matching flag in this fixed order wins,
					// so a building failing both keep level and VIP level reports only the keep
					// level. Some branches store a formatted string rather than a key.
					if ((conditions & UpgradeConditions.KeepLevelRequired) != 0)
					{
						localizationKey = "menu.KeepLevelIncorrect";
					}
					else if ((conditions & UpgradeConditions.VIPLevelRequired) != 0)
					{
						localizationKey = LocalizationManager.FormatString("menu.VipLevelRequired", upgradeComp.NextVIPLevelRequired);
					}
					else if ((conditions & UpgradeConditions.BlacksmithLevelRequired) != 0)
					{
						localizationKey = "menu.BlacksmithLevelIncorrect";
					}
					else if ((conditions & UpgradeConditions.BarrackLevelRequired) != 0)
					{
						localizationKey = "menu.BarrackLevelIncorrect";
					}
					else if ((conditions & UpgradeConditions.BuildingCountMaxLimit) != 0)
					{
						localizationKey = "menu.ReachedBuildingCountMaxLimit";
					}
					else if ((conditions & UpgradeConditions.BuildingCountLimit) != 0)
					{
						localizationKey = LocalizationManager.FormatString("menu.ReachedBuildingCountLimit", upgradeComp.GetKeepLevelRequiredToAddMore());
					}
					else if ((conditions & UpgradeConditions.ItemInInventory) != 0)
					{
						// This branch requires the upgrade component to implement
						// IItemInInventoryConditionMsg; the cast throws otherwise.
						localizationKey = ((IItemInInventoryConditionMsg)upgradeComp).ItemInInventoryConditionMsg;
					}
					else
					{
						// Reached for a tutorial lock, or when the failing flags have no branch
						// above, for example PlayerLevelRequired alone.
						localizationKey = inLockedTutorialBuilding ? "menu.TutorialLock" : "";
					}
				}
				ShowErrorMessage(localizationKey);
				return false;
			}
			
			// The spawned event fires before the construction exists and carries only the prefab
			// name.
			if (OnConstructionSpawned != null)
				OnConstructionSpawned(this, new BuildingEventArgs() { BuildingName = buildingPrefab.Name });
			
			// A null position leaves placement to the constructor; a located spawn passes the
			// world point.
			GameObject buildingInstance = constructor.SpawnConstruction(buildingId, !b_locatedBuilding ? null : new Vector3?(spawnPos));

			// Only a located spawn is force-selected as the build controls' target; an unlocated
			// one is not selected here.
			if (b_locatedBuilding)
				GameplaySceneExtentions.GetGameplay(base.Scene).GetComponent<BuildPhaseControlsComponent>().ForceSelectedTarget(buildingInstance);

			return true;
		}

		/// <summary>
		/// Ends the pending placement started by NativeCreateBuilding. The available building count
		/// is recomputed after Build, so it includes the building just placed.
		/// </summary>
		public bool NativeConfirmBuildingPlacement()
		{
			VoxManager.PlaySound(this.BuildConfirmSound);
			constructor.Build();
			UpdateAvailableBuildingCount();

			return true;
		}

		/// <summary>
		/// Discards the pending placement. The canceled event fires before the constructor drops
		/// the construction, then the available count is recomputed. Always returns true.
		/// </summary>
		public bool NativeCancelBuildingPlacement()
		{
			if (OnConstructionCanceled != null)
				OnConstructionCanceled(this, EventArgs.Empty);

			VoxManager.PlaySound(this.BuildCancelSound);
			constructor.Cancel(true);
			UpdateAvailableBuildingCount();

			return true;
		}

		/// <summary>
		/// Describes a store entry for the menu, or returns null when there is no store, no entry
		/// or no matching card. The id is split on '_': for "A_B" the name is "A" and the suffix
		/// "B"; parts after the second are ignored.
		/// </summary>
		private object NativeGetItemInfos(string item, int quantity)
		{
			OfflineStoreBase offlineStore = base.Scene.OfflineStore;
			if (offlineStore != null)
			{
				OfflineStoreItem offlineStoreItem = null;
				// Find fills offlineStoreItem by the full, unsplit id.
				if (offlineStore.Data.Find(ref offlineStoreItem, item))
				{
					string[] itemSplit = item.Split(new char[] { '_' });
					string itemName = itemSplit[0];
					string itemSuffix = itemSplit.Length > 1 ? itemSplit[1] : "";

					if (itemName != "Card")
					{
						// The count is the store quantity times the requested quantity: an entry
						// of 5 asked for 3 times gives 15. Naming uses the store as an
						// OfflineStoreComponent.
						return new
						{
							type = "item",
							count = offlineStoreItem.Quantity * quantity,
							name = (base.Scene.OfflineStore as OfflineStoreComponent).LocalizeResourceName(itemName)
						};
					}
					else
					{
						CardManagerComponent cardManager = GameplaySceneExtentions.GetGameplay(base.Scene).GetComponent<CardManagerComponent>();
						// An empty suffix matches any rarity, and rarity is compared
						// case-insensitively. Because itemName is always "Card" on this branch,
						// the match is made against a CardNameStr of "Card".
						CardManagerComponent.CardInfos card = cardManager.StandardCardInfos.Where(x => (itemSuffix == "" || x.CardSpellInfos.CardRarity.ToString().ToLower() == itemSuffix.ToLower()) && x.CardSpellInfos.CardNameStr == itemName).FirstOrDefault();
						if (card != null)
						{
							// The uses-left text is appended only for cards with more than one
							// use; single-use cards show the plain description.
							return new
							{
								type = "card",
								cardImage = card.CardSpellInfos.CardImage,
								icon = card.CardSpellInfos.CardIcon,
								rarity = card.CardSpellInfos.CardRarity.ToString(),
                                name = card.CardSpellInfos.CardNameStr,
								description = card.NumUses > 1 ? card.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', card.NumUses) : card.CardSpellInfos.GetDescription()
							};
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Whether the camera is in world-map mode. NativeGoToWorldMap reads and changes the same
		/// field; setting it here does not move the camera.
		/// </summary>
		public bool IsCurrentlyInWorldMap
		{
			get
			{
				return isinWorldMap;
			}
			set
			{
				isinWorldMap = value;
			}
		}

		/// <summary>
		/// Switches the build-phase camera between the world-map view (enter true) and the initial
		/// camera target. Entering drops the building selection even outside the build phase. The
		/// camera only moves when the requested state differs from isinWorldMap, so a repeated call
		/// does nothing.
		/// </summary>
		private void NativeGoToWorldMap(bool enter)
		{
			if (enter && buildControls != null)
			{
				buildControls.Deselect();
			}

			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
				CameraInterpolationComponent camInterp = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();
				CameraControlsComponent camControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();
				if (camInterp != null && camInterp.InitialCameraTarget != null && isinWorldMap != enter)
				{
					// The flag changes only once a move actually starts. If the interpolation
					// component or its initial target is missing, the state stays as it was.
					isinWorldMap = enter;

					if (enter)
					{
						// Entering keeps the current position and interpolates to the FovMinMax.Y
						// field of view.
						camInterp.MoveCamera(1f, camInterp.GameObject.WorldPosition, camControls.FovMinMax.Y);
					}
					else
					{
						// Leaving snaps the position and field of view back at once, then moves to
						// the initial target unless an interpolation is already running.
						Scene.MainCamera.GameObject.WorldPosition = camInterp.InitialCameraTarget.GameObject.WorldPosition;
						Scene.MainCamera.FOV = Angle.FromDegrees(camControls.FovMinMax.Y);
						if (!camInterp.Interpolating)
							camInterp.MoveToCamera(camInterp.InitialCameraTarget);
					}
				}
			}
		}

		private void NativePrepareLoadingMenuCapture()
		{
			GameApplication.Instance.PrepareLoadingMenuCapture();
		}

		/// <summary>
		/// Lifts the player's unlock-notification popup block and refreshes every resource display.
		/// It then shows a pending kingdom boost warning once; the flag is cleared before the
		/// dispatch, so a repeat call shows nothing.
		/// </summary>
		private void NativeRefreshRessourcesIAP()
		{
			if (PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null)
			{
				var unlockNotifComp = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<UnlockNotificationComponent>();
				if (unlockNotifComp != null)
				{
					unlockNotifComp.SetPopupBlockingImmediately(false);
				}
			}

			NativeRefreshRessources();

			if (PendingBoostMessage)
			{
				PendingBoostMessage = false;
				DispatchEventOnError(new { ErrorMessage = LocalizationManager.ResolveStringId("menu.VanguardKingdomBoostWarning") }, false);
			}
		}

		/// <summary>
		/// Pushes current values to each HUD display it finds: resources first, then the client
		/// player's gems, card deck, VIP and Vanguard displays. Missing components are skipped, and
		/// without a client player only resources update.
		/// </summary>
		public void NativeRefreshRessources()
		{
			if (resources != null)
			{
				resources.UpdateHUD(false, true);
			}

			GameObject clientPlayer = PlayerProfileSceneExtentions.GetClientPlayer(Scene);
			if (clientPlayer != null)
			{
				PlayerProfileComponent profile = clientPlayer.GetComponent<PlayerProfileComponent>();
				if (profile != null)
				{
					UpdateGems(profile.Gems, false);
				}

				CardDeckComponent cardDeck = clientPlayer.GetComponent<CardDeckComponent>();
				if (cardDeck != null)
				{
					cardDeck.UpdateHUD(false);
				}

				VIPComponent vip = clientPlayer.GetComponent<VIPComponent>();
				if (vip != null)
				{
					vip.UpdateHUD(false);
				}

				VanguardComponent vanguard = clientPlayer.GetComponent<VanguardComponent>();
				if (vanguard != null)
				{
					vanguard.UpdateHUD(false);
				}
			}
		}

		/// <summary>
		/// Turns a send time in seconds since the Unix epoch into a localized "time ago" string. It
		/// returns an empty string when the time is below the threshold, lies ahead of the
		/// unsynchronized clock, or formats to nothing.
		/// </summary>
		private string NativeFormatChatTime(uint time)
		{
			if (time < 1000000) return "";

			var sentAt = new DateTime(1970, 1, 1) + TimeSpan.FromSeconds(time);
			var elapsed = this.Scene.CRM.UnsynchronizedTimesamp - sentAt;

			// Elapsed time is rebuilt as the engine's Time type for comparison and formatting; a
			// message sent 90 seconds before the clock gives 90000 ms.
			var age = Time.FromMilliseconds((float)elapsed.TotalMilliseconds);

			if (age < Time.FromMilliseconds(0)) return "";
			
			var timeStr = DateTimeUtil.FormatChatTime(age);
			if (timeStr == "") return "";

			timeStr = LocalizationManager.FormatString("menu.ActivityFeedTimeAgo", timeStr);
			return timeStr;
		}

		/// <summary>
		/// Reads the bundled language list JSON and returns JsonFx's untyped deserialization
		/// unchanged.
		/// </summary>
		private object NativeGetLanguageList()
		{
			var lang_info = AssetStream.ReadAllText("Menus/localization/lang_info.json");
			JsonReader json = new JsonReader(lang_info);

			return json.Deserialize();
		}
		
		//Contains all buildings (not towers or special ones) for the Construction Menu
		private object NativeGetBuildingsList()
		{
			//Setting up list
			
			List<string> categoryIds = new List<string>();
			// categoryIds and categoryCounts are parallel lists. A category's index is its order
			// of first appearance among the constructions, and its count is the free build slots
			// summed over its buildings.
			List<int> categoryCounts = new List<int>();

			// Five fixed list slots. categ0 to categ4 take buildings of the category at that
			// index; a building in a sixth or later category goes into no list, though its
			// category still appears in categNames.
			var buildingsObj = new
			{
				categNames = new List<object>(),
				categ0 = new List<object>(),
				categ1 = new List<object>(),
				categ2 = new List<object>(),
				categ3 = new List<object>(),
				categ4 = new List<object>(),
				isVanguard = this.Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild
			};

			// Rune boosts apply to build times only when a player exists; otherwise the next
			// upgrade time is used unchanged.
			RuneComponent playerRune = PlayerProfileSceneExtentions.GetPlayer(this.Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(this.Scene, false).GetComponent<RuneComponent>() : null;

			// Built buildings already in the scene. A type already present is not flagged as new.
			List<GameObject> builtBuildings = base.Scene.Root.AllChildren.Where(x => x.GetComponent<BuildingComponent>() != null && x.GetComponent<BuildingComponent>().IsBuilt).ToList();

			// Iterate over all possible buildings we can construct
			for (var i = 0; i < constructor.Constructions.Count; i++)
			{
				var building = constructor.Constructions[i];
				
				var buildingComp = building.GetComponent<BuildingComponent>();
				// Buildings with no category or the category "Hidden" are left out of the menu and
				// are not counted.
				if (buildingComp != null 
					&& !string.IsNullOrEmpty(buildingComp.CategoryNameId)
					&& buildingComp.CategoryNameId != "Hidden")
				{
					
					var buildingUpgradeComp = buildingComp.GetComponent<BuildingUpgradeComponent>();
					// Level-1 cost list; in Vanguard missions it may be cleared below so that no
					// cost is shown.
					var buildingCosts = buildingUpgradeComp.CostForLevel(1); //Costs list
					
					UpgradeConditions failedConditions = UpgradeConditions.None;
					UpgradeConditions conditionsL1 =
						UpgradeConditions.KeepLevelRequired |
						UpgradeConditions.BlacksmithLevelRequired |
						UpgradeConditions.BarrackLevelRequired |
						UpgradeConditions.BuildingCountMaxLimit |
						UpgradeConditions.BuildingCountLimit |
						UpgradeConditions.ItemInInventory |
						UpgradeConditions.PlayerLevelRequired |
						UpgradeConditions.VIPLevelRequired;

					if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
					{
						conditionsL1 |= UpgradeConditions.Resources;
					}

					// Same condition set and tutorial rule as NativeCreateBuilding, so a dimmed
					// entry is one that placement would refuse.
					bool dimmed = buildingUpgradeComp != null && !buildingUpgradeComp.CanUpgrade(conditionsL1, out failedConditions);

					bool tutorialLocked = !dimmed && TutorialUnlockedBuildings != null && TutorialUnlockedBuildings.Count > 0 && !TutorialUnlockedBuildings.Contains(building.Name);
					dimmed |= tutorialLocked;
					
					//Building Count
					int buildings = 0, buildingsMax = -1, buildingsAbs = -1;
					// Without an upgrade component the counts stay at 0 built and -1 for both
					// limits.
					if (buildingUpgradeComp != null)
					{
						buildingUpgradeComp.GetBuildingCounts(out buildings, out buildingsMax, out buildingsAbs);
					}
					
					// Dimmed entries report 0 built with a limit of 0, so they add no free slots
					// to their category and display "0".
					if (dimmed)
						buildings = buildingsMax = 0;
					
					//Newness
					bool isNew = playerProfile == null || !playerProfile.NewBuildingNotification.Contains(building.Name);

					string buildTime = "";
					bool buildInstant = false;

					// A rune boost may shorten the time and can also mark the build instant
					// through buildInstant.
					ConstantTime buildTimeConst =
						playerRune != null ? playerRune.GetBoostedUpgradeTime(buildingUpgradeComp, RuneComponent.Type.ReduceBuildingUpgrade, out buildInstant) : buildingUpgradeComp.NextUpgradeTime;


					// A zero time shows the localized instant text instead of a formatted
					// duration.
					if (buildTimeConst != ConstantTime.Zero)
					{
						buildTime = DateTimeUtil.FormatTime(buildTimeConst);
					}
					else
					{
						buildTime = LocalizationManager.FormatString("menu.InstantUpgradeTime");
					}
					

					// With a positive limit the count reads built/limit, so 2 of 4 shows "2/4"; a
					// limit of 0 or -1 shows only the built count.
					string cpttxt = buildingsMax > 0 ? buildings.ToString() + "/" + buildingsMax.ToString() : buildings.ToString();


					// Holds the tutorial lock key when tutorial-locked. Otherwise it holds the
					// upgrade component's text for failedConditions at the level after its current
					// one.
					var tutorialRestrictionText = tutorialLocked ? "menu.TutorialLock" : buildingUpgradeComp.GetFailingConditionString(failedConditions, buildingUpgradeComp.Level + 1);

					if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
					{
						// In Vanguard missions costs are hidden whenever anything other than
						// resources alone failed. A resource-only failure keeps the costs and
						// wraps the message in a font colour tag.
						if (failedConditions!= UpgradeConditions.None && failedConditions != UpgradeConditions.Resources)
						{
							// clear dictionary, so no cost is displayed
							buildingCosts.Clear();
						}

						if (!tutorialLocked && failedConditions == UpgradeConditions.Resources)
						{
							tutorialRestrictionText = string.Format("<font color='#FD0D0D'>{0}</font>", tutorialRestrictionText);
						}

					}

					// bld is the construction index that NativeCreateBuilding takes back as
					// buildingId, and cpt carries the dimmed flag. ToDictionary throws if the cost
					// list holds the same currency twice.
					var tuple =
						new
						{
							bld = i.ToString(),
							btn = buildingComp.DisplayNameId,
							cat = buildingComp.ShortDescriptionId,
							ccc = buildingComp.MenuIcon,
							cpt = dimmed,
							isNew = !dimmed && isNew && !builtBuildings.Any(x => x.Name == building.Name),
							disabledMessage = tutorialRestrictionText,
							time = buildTime,
							instant = buildInstant,
							buildingCount = cpttxt,
							matsRequired = buildingCosts.ToDictionary(x => x.Currency, x => this.currencyManager.CurrencyToFlashButton(x, null))
						};
					
					
					// Add categories
					var categNameID = categoryIds.IndexOf(buildingComp.CategoryNameId);
					// A new category takes the next index, so categNames follows the order in
					// which each category was first seen.
					if (categNameID < 0)
					{
						categNameID = categoryIds.Count;
						categoryIds.Add(buildingComp.CategoryNameId);
						categoryCounts.Add(0);
					}

					// Ensure construction count
					if (buildingsMax - buildings > 0)
					{
						categoryCounts[categNameID] += buildingsMax - buildings;
					}
					
					// Add buildings
					switch (categNameID)
					{
						case 0:	buildingsObj.categ0.Add(tuple);	break;
						case 1:	buildingsObj.categ1.Add(tuple);	break;
						case 2:	buildingsObj.categ2.Add(tuple);	break;
						case 3:	buildingsObj.categ3.Add(tuple);	break;
						case 4:	buildingsObj.categ4.Add(tuple);	break;
					}						
				}
			}
			
			// Iterate categories to add to the final object
			for (int i = 0; i < categoryIds.Count; i++)
			{
				// Category names go out unlocalized with their summed free slots, one entry per
				// category that had at least one listed building.
				buildingsObj.categNames.Add(new
				{
					name = categoryIds[i], //Localize in AS3
					buildingCount = categoryCounts[i]
				});  
			}

			return buildingsObj;
		}
		
		/// <summary>
		/// Maps a menu button id to an action on the selected building; unknown ids and missing
		/// components do nothing. While unlock popups are showing, every press is ignored and false
		/// is returned; otherwise the result is always true.
		/// </summary>
		private bool NativeBuildingButtonReleased(int buttonId)
		{
			if (this.unlockNotif != null && this.unlockNotif.ShowingPopups)
				return false;

			switch(buttonId)
			{
				//Resource Buildings - Collect Button
				case 2:
					if (buildControls != null && buildControls.TargetObject != null)
					{
						ProductionComponent productionComp = buildControls.TargetObject.GetComponent<ProductionComponent>();
						// Collect runs only when the producer holds a positive quantity.
						if (productionComp != null && productionComp.Quantity > 0)
						{
							productionComp.Collect();
						}
					}
					break;
				case 1:
				{
					//Info Button - Buildings
					if (buildControls != null && buildControls.TargetObject != null)
					{
						UpgradeComponent upgradeComp = buildControls.TargetObject.GetComponent<UpgradeComponent>();
						if (upgradeComp != null)
						{
							upgradeComp.InfoPrompt();
						}
					}
				}
					break;
				
				case 8:
					// Select connected towers
					if (buildControls != null && buildControls.TargetObject != null)
					{
						buildControls.SelectConnected();
					}
				
					break;
				
				//Barracks - Train Troops Button
				case 17:
				case 15:
				{
					// Ids 17 and 15 both open troop training; FPPTempGreyOutTrainTroops blocks
					// them.
					if (buildControls != null && buildControls.TargetObject != null && !FPPTempGreyOutTrainTroops)
					{
						var trainingComp = buildControls.TargetObject.GetComponent<TrainingGroundComponent>();
						if (trainingComp != null)
						{
							trainingComp.ShowTrainingMenu();
						}
					}
				}

					break;
				
				//Card Crafter - Craft Cards Button
				case 33:
				case 7:
				{
					if (buildControls != null && buildControls.TargetObject != null)
					{
						var trainingComp = buildControls.TargetObject.GetComponent<CardCrafterComponent>();
						if (trainingComp != null)
						{
							// A crafter with output waiting to be collected confirms it instead of
							// opening the crafting menu.
							if (trainingComp.NeedCollecting)
								trainingComp.ConfirmCrafting();
							else
								trainingComp.ShowCardCraftingMenu();
						}
					}
				}

					break;

				//Blacksmith - Upgrade Group Icon Button
				case 12:
				{
					if (buildControls != null && buildControls.TargetObject != null)
					{
						var improveComp = buildControls.TargetObject.GetComponent<BlacksmithComponent>();
						if (improveComp != null)
						{
							improveComp.ShowImproveMenu();
						}
					}
				}
					break;
					
				//Marketplace - Trade Button
				case 13:
				{
					if (buildControls != null && buildControls.TargetObject != null)
					{
						var marketplaceComp = buildControls.TargetObject.GetComponent<MarketplaceComponent>();
						// An enabled marketplace wins; if it is absent or disabled, an enabled
						// tavern on the same object opens instead.
						if(marketplaceComp != null && marketplaceComp.Enabled)
						{
							marketplaceComp.ShowMenu();
						}
						else
						{
							var tavernComp = buildControls.TargetObject.GetComponent<TavernComponent>();
							if(tavernComp != null && tavernComp.Enabled)
							{
								tavernComp.ShowMenu();
							}
						}
					}
					break;
				}
				
				//Training Ground - Summon Heroes / Summon Pets Button
				case 10:
				{
					if ((buildControls != null) && (buildControls.TargetObject != null) && !FPPTempGreyOutSummonHero)
					{
						var trainingComp = buildControls.TargetObject.GetComponent<TrainingGroundComponent>();
						var heroPodiumComp = buildControls.TargetObject.GetComponent<HeroPodiumComponent>();
						var attackPetDenComp = buildControls.TargetObject.GetComponent<AttackPetDenComponent>();
						var defensePetDenComp = buildControls.TargetObject.GetComponent<DefensePetDenComponent>();
						// With a training ground, a hero podium opens heroes, or else an attack
						// pet den opens pets, and with neither nothing opens. Without a training
						// ground, a defense pet den opens its own pet menu.
						if (trainingComp != null)
						{
							if (heroPodiumComp != null)
								trainingComp.ShowHeroMenu();
							else if (attackPetDenComp != null)
								trainingComp.ShowPetMenu();
						}
						else if (defensePetDenComp != null)
						{
							defensePetDenComp.ShowPetMenu();
						}
					}
					break;
				}
					
				//Shrine - Upgrade Group Buff Button
				case 23:
				{
					if (buildControls != null && buildControls.TargetObject != null)
					{
						var improveComp = buildControls.TargetObject.GetComponent<HeroAltarComponent>();
						
						if (improveComp != null)
						{
							improveComp.ShowImproveMenu();
						}
					}
					break;
				}
					
				//Summon Pets Button
				case 31:
				{
					if (buildControls != null && buildControls.TargetObject != null && !FPPTempGreyOutSummonHero)
					{
						var trainingComp = buildControls.TargetObject.GetComponent<TrainingGroundComponent>();
						var attackPetDenComp = buildControls.TargetObject.GetComponent<AttackPetDenComponent>();
						var defensePetDenComp = buildControls.TargetObject.GetComponent<DefensePetDenComponent>();
						// Like id 10 without the hero branch; the hero greyout flag blocks this id
						// too.
						if (trainingComp != null && attackPetDenComp != null)
						{
							trainingComp.ShowPetMenu();
						}
						else if (defensePetDenComp != null)
						{
							defensePetDenComp.ShowPetMenu();
						}
					}
					break;
				}

				//Info - Card Manager Button
				case 22:
				{
					if (!DisableCardKeeperButton && buildControls != null && buildControls.TargetObject != null)
					{
						// The card manager comes from this component, not the selected building;
						// the argument tells it whether the target is a Vanguard card keeper.
						CardManagerComponent cardManager = GetComponent<CardManagerComponent>();
						cardManager.ShowDeckMenu(buildControls.TargetObject.GetComponent<VanguardCardKeeperComponent>() != null);
					}
					break;
				}
				
				case 16:
				{
					if (!DisableCancelButton && buildControls != null && buildControls.TargetObject != null)
					{
						var trainingComp = buildControls.TargetObject.GetComponent<TrainingGroundComponent>();
						var upgradeComp = buildControls.TargetObject.GetComponent<BuildingUpgradeComponent>();
						var multiUpgradeComp = buildControls.TargetObject.GetComponent<MultiUpgradeManagerComponent>();
						var cardCrafterComp = buildControls.TargetObject.GetComponent<CardCrafterComponent>();
						// Only the first running activity in this order gets a cancel prompt:
						// training, building upgrade, multi-upgrade, then card crafting, which has
						// its own disable flag.
						if (trainingComp != null && trainingComp.InTraining)
							trainingComp.CancelTrainingPrompt();
						else if (upgradeComp != null && upgradeComp.Upgrading)
							upgradeComp.CancelPrompt();
						else if (multiUpgradeComp != null && multiUpgradeComp.UpgradeInProgress)
							multiUpgradeComp.CancelPrompt();
						else if (cardCrafterComp != null && cardCrafterComp.Crafting && !DisableCardCrafterCancelButton)
							cardCrafterComp.CancelCraftingPrompt();
					}
					break;
				}

				//Walls and Wall Towers - Build Wall
				case 18:
				{
					if (buildControls != null && buildControls.TargetObject != null)
					{
						var comp = buildControls.TargetObject.GetComponent<BuildingComponent>();
						if (comp != null && comp.BuildingType == BuildingComponent.Category.WallTower)
						{
							// A null AcceptedAddWallBuilding allows every wall tower; otherwise
							// the tower's object name must be listed.
							if (AcceptedAddWallBuilding == null || AcceptedAddWallBuilding.Contains(comp.GameObject.Name))
							{
								// check for max walls reached
								if (constructor.HasBuiltMaximumAmountOfWalls())
								{
									// At the wall limit, shows either the final-limit message or
									// the keep level that unlocks more walls.
									var nextKeepLevel = constructor.NextKeepLevelToAddMoreWalls();

									if (playerProfile.KeepLevel == 20 || nextKeepLevel == -1) // -1 if max building count is reached on level 20; can not grow more, even with upgrading beyond level 20
									{
										DispatchEvent("SHOW_ERROR_MESSAGE", new { ErrorMessage = "menu.ReachedMaxWallsAmount" });
									}
									else
									{
										DispatchEvent("SHOW_ERROR_MESSAGE", new { ErrorMessage = LocalizationManager.FormatString("menu.ReachedBuildingCountLimit", nextKeepLevel) });
									}
								}
								else
								{
									// Below the limit the constructor starts wall building from
									// this tower, and the spawned event reports the tower
									// prototype's name.
									constructor.SetupWallBuilder(comp);
									if (OnConstructionSpawned != null)
										OnConstructionSpawned(this, new BuildingEventArgs() { BuildingName = constructor.GetTowerPrototype().GameObject.Name });
								}
							}
						}
					}
					break;
				}
				//Wall Tower - Reset Towers
				case 19:
				{
					if (!DisableRemoveWallButton && buildControls != null && buildControls.TargetObject != null)
					{
						var building = buildControls.TargetObject.GetComponent<BuildingComponent>();
						// Wall towers get the tower removal prompt. Other buildings can be removed
						// only in Vanguard build missions and never while upgrading.
						if (building != null && building.BuildingType == BuildingComponent.Category.WallTower)
						{
							constructor.RemoveTowerPrompt(building);
						}
						else if (building != null && phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
						{
							var upgradeComp = building.GetComponent<UpgradeComponent>();
							if (upgradeComp == null || !upgradeComp.Upgrading)
							{
								// The popup's result is passed to the building's
								// VanguardRemoveBuildingComponent prompt.
								constructor.ShowRemoveBuildingPopup(building, (val) => building.GetComponent<VanguardRemoveBuildingComponent>().ShowPrompt(val));
							}
						}
					}
					break;
				}
				// Gate - Hire Archers
				case 26:
				{
					// Needs no selection: the first active gate in the scene opens its hire menu
					// with this HUD.
					var gate = Scene.EnumerateActiveComponents<GateComponent>().FirstOrDefault();
					if (gate != null)
						gate.ShowHireArchersMenu(this);
					
					break;
				}
					
				//GuildBoat - Guild Menu
				case 27:
					// show menu
					if (buildControls != null && buildControls.TargetObject != null)
					{
						// Both menus open when the target has both a guild boat and a merchant
						// boat component.
						GuildBoatComponent guildComp = buildControls.TargetObject.GetComponent<GuildBoatComponent>();
						if (guildComp != null)
						{
							guildComp.ShowGuildMenu();
						} 

						MerchantBoatComponent merchantComp = buildControls.TargetObject.GetComponent<MerchantBoatComponent>();
						if (merchantComp != null)
						{
							merchantComp.ShowMenu();
						}
					}
					break;

				
				//GuildBoat - Donate Troops
				case 30:
					// show menu
					if (buildControls != null && buildControls.TargetObject != null)
					{
						// A selection must exist, but donation uses the first active guild boat in
						// the scene, which need not be the target.
						GuildBoatComponent guildComp = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
						if (guildComp != null)
						{
							guildComp.ShowDonateTroops();
						} 
					}
					break;
				
				//Rune Temple - Buff Button
				case 29:
					// Show Rune Temple Menu
					if (buildControls != null && buildControls.TargetObject != null)
					{
						RuneTempleComponent runeTempleComp = buildControls.TargetObject.GetComponent<RuneTempleComponent>();
						if (runeTempleComp != null)
						{
							runeTempleComp.ShowMenu();
						}
					}
					break;
				
				//Ballista - Rotate
				case 14:
					if (buildControls != null && buildControls.TargetObject != null)
					{
						var comp = buildControls.TargetObject.GetComponent<BallistaComponent>();
						if (comp != null)
							comp.Rotate();
					}
				break;
				
				//Speedup Buttons
				case 21:
				case 28:
				{
					if (buildControls != null && buildControls.TargetObject != null)
					{
						var trainingComp = buildControls.TargetObject.GetComponent<TrainingGroundComponent>();
						var upgradeComp = buildControls.TargetObject.GetComponent<BuildingUpgradeComponent>();
						var multiUpgradeComp = buildControls.TargetObject.GetComponent<MultiUpgradeManagerComponent>();
						var cardCrafterComp = buildControls.TargetObject.GetComponent<CardCrafterComponent>();
						// Ids 21 and 28 offer a timer skip for the first running activity, in the
						// same order as the cancel button but without the crafting disable flag.
						if (trainingComp != null && trainingComp.InTraining)
							trainingComp.SkipTimerPrompt();
						else if (upgradeComp != null && upgradeComp.Upgrading)
							upgradeComp.SkipTimerPrompt();
						else if (multiUpgradeComp != null && multiUpgradeComp.UpgradeInProgress)
							multiUpgradeComp.SkipTimerPrompt();
						else if (cardCrafterComp != null && cardCrafterComp.Crafting)
							cardCrafterComp.SkipTimerPrompt();
					}
					break;
				}
				
				//Upgrade Button
				case 0:
				{
					if (buildControls != null && buildControls.TargetObject != null)
					{
						BuildingUpgradeComponent upgradeComp = null;
						// For a wall piece the upgrade goes to the first active gate's upgrade
						// component instead of the wall itself.
						WallUpgradeComponent wallUpgradeComp = buildControls.TargetObject.GetComponent<WallUpgradeComponent>();
						if (wallUpgradeComp != null)
						{
							GateComponent gate = Scene.EnumerateActiveComponents<GateComponent>().FirstOrDefault();
							upgradeComp = gate.GetComponent<BuildingUpgradeComponent>();
						}
						else
						{
							upgradeComp = buildControls.TargetObject.GetComponent<BuildingUpgradeComponent>();
						}
						if (upgradeComp != null)
						{
							upgradeComp.UpgradePrompt();
						}
					}
					break;
				}
					
				//Salvage Button
				case 20:
				{
					if (buildControls != null && buildControls.TargetObject != null)
					{
						BuildingComponent comp = buildControls.TargetObject.GetComponent<BuildingComponent>();
						if (comp != null)
						{
							SalvageableResourceComponent salvComp = comp.GetComponent<SalvageableResourceComponent>();
							if (salvComp   != null)
							{
								salvComp.ShowSalvageMenu();
							}
						}
					}
					break;
				}
					
				//Power word tree click
				case 24:
				{
					// Opens leaderboards only when the target's object name matches exactly.
					if (buildControls != null && buildControls.TargetObject != null && buildControls.TargetObject.Name == "Building17")
					{
						DispatchEvent("SHOW_LEADERBOARDS_MENU", null);
					}
					break;
				}
				case 32:
				{

					// Dispatches the Vanguard options event only for a target with a
					// VanguardBalloonComponent.
					if (buildControls != null && buildControls.TargetObject != null && buildControls.TargetObject.GetComponent<VanguardBalloonComponent>() != null)
					{
						DispatchEvent("ON_SHOW_VANGUARD_OPTIONS_BUTTON_CLICKED", null);
					}
					break;
				}

			}

			return true;
		}
		
		/// <summary>
		/// Raises OnRetreat with the HUD's game object as sender; with no subscriber nothing
		/// happens. Always returns true.
		/// </summary>
		private bool NativeRetreatFromBattle()
		{
			if (this.OnRetreat != null)
				this.OnRetreat(base.GameObject, EventArgs.Empty);

			return true;
		}
		
		
		
		/// <summary>
		/// Gem cost to skip every running troop training in the scene. Each remaining time is
		/// converted with the training cost-reduction booster and the results are summed, giving 0
		/// when nothing is training.
		/// </summary>
		private int SkipAllTroopTimersCost
		{
			get {
				
				return base.Scene.EnumerateActiveComponents<TrainingGroundComponent>().Where(x=> x.InTraining).Sum(x=> gameplay.GetComponent<GemConverterComponent>().ConvertTimeToGemWithCostReductionBooster(x.TrainingTimeRemaining, BoosterType.Training, new[]{"Troops","AllBattleUnits"},ConvertionType.Training));

			}
		}
			
	}
}
