/*
 * Lets the player drag a building or building prototype across the build grid, snapping it to
 * tiles, tracking whether its spot is valid and reacting to selection. OnStart caches sibling and
 * gameplay components and subscribes to upgrade, obstruction and template-instancer events, which
 * OnStop unsubscribes; most other members dereference those cached fields without null checks.
 * PrototypeInit places a new prototype, UpdatePosition moves it one snapped tile at a time and
 * switches on IsMoving, and Release commits or rejects the drop. The Selected and IsMoving setters
 * fan out to render layers, sounds, grid validity marks, static batching and child components.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;
using System.ComponentModel;  //for browsable attribute
using Component = Ixtarex.Engine.Component;

namespace Game
{
	[Component("Game Specific/Buildings/Building Placement", false)]
	[KeepInHeadlessMode(true)]
	public class BuildingPlacementComponent : Component
	{
		public GameObject PrototypeSelectedObject;
		PrototypeArrowsComponent prototypeArrows;

		ConstructorComponent constructor;
		BuildPhaseControlsComponent buildControls;
		BuildingComponent building;
		BuildAreaStatusComponent buildArea;
		BuildingBlinkComponent buildingBlink;
		UpgradeComponent upgrade;
		GameObject gameplay;

		List<MeshComponent> meshComponents;

		public bool IsHolding = false;		// Set by game when we first place it, after it's dragged
		public GameObject GroundObject { get; set; }

		public PrototypeWiggle PrototypeWiggleComponent { get; set; }

		public bool Movable { get; set; }

		public bool RepeateBuild { get; set; }

		public bool CurrentPositionValid = false;

		/// <summary>
		/// True only when RepeateBuild is on and some other active placement component with the
		/// same template, repeat-build flag and a built building has its X/Z position inside an
		/// enlarged copy of this building's area. The result is cached until an obstruction change
		/// marks it dirty.
		/// </summary>
		public bool CanDoRepeatBuild
		{
			get
			{
				if (!RepeateBuild)
				{
					return false;
				}
				if (canDoRepeatBuildDirty)
				{
					// Search for similar building close to us
					var testArea = building.Area;
					// Shifts the origin back by half the size plus 0.05 and doubles the size plus
					// 0.1, so the rect reaches half a width past each side. Example: X=10, W=2
					// gives X=8.95, W=4.1, covering 8.95 to 13.05.
					testArea = new Rect(testArea.X - testArea.Width / 2f - 0.05f, testArea.Y - testArea.Height / 2f - 0.05f,
						testArea.Width * 2 + 0.1f, testArea.Height * 2 + 0.1f);

					canDoRepeatBuild = Scene.EnumerateActiveComponents<BuildingPlacementComponent>()
						.Any(x =>
								x != this &&
								x.RepeateBuild &&
								x.Template == GameObject.Template &&
								x.GetComponent<BuildingComponent>().IsBuilt &&
								testArea.Contains(new Vector2(
									x.GameObject.WorldPosition.X, x.GameObject.WorldPosition.Z)));
					canDoRepeatBuildDirty = false;
				}
				return canDoRepeatBuild;
			}
		}
		bool canDoRepeatBuild;
		/// <summary>
		/// Starts dirty so the first read computes the value.
		/// </summary>
		bool canDoRepeatBuildDirty = true;

		[DoNotSerialize]
		[Browsable(false)]
		[PassCheckSum]
		public bool Selected
		{
			get
			{
				return selected;
			}
			set
			{
				// Computed before assigning, so the side effects below run only on a real
				// transition and setting the same value again does nothing.
				var changed = value != selected;
				selected = value;

				if (changed)
				{
					// only update the rest if it actually changed

					if (selected)
					{
						if (!Scene.Headless)
						{
							// Sounds are skipped in headless mode. A building that is upgrading
							// with an active health component plays the constructor's construction
							// or trap sound; otherwise a built building plays SelectSound when one
							// is set.
							var health = building.GetComponent<HealthComponent>();

							// Check if selecting the building is selecting to upgrade or building
							if (upgrade != null && upgrade.Upgrading && health != null && health.Active)
							{
								PlayInConstructionSfx(GetComponent<BuildingComponent>());
							}
							else if (building.IsBuilt && !string.IsNullOrEmpty(SelectSound))
								VoxManager.PlaySound(SelectSound);
						}
					}

					// The arrows keep the building while it is selected and either this building
					// is Movable or the arrows already hold a movable building. Clearing
					// RenderLayers undoes the "DepthOverlay" set by PrototypeInit.
					if (PrototypeSelectedObject != null && prototypeArrows != null)
					{
						if (selected && (Movable || prototypeArrows.HasMovableBuilding()))
						{
							prototypeArrows.AddBuildingSelection(building);
						}
						else
						{
							prototypeArrows.RemoveBuildingSelection(building);
						}

						// Make it visible (again)
						PrototypeSelectedObject.RenderLayers = "";
					}

					// When a built or upgrading building is deselected while at an invalid spot,
					// it is reverted: the grid marks are cleared, it goes back to
					// LastValidPosition, it is marked valid again and its obstruction is restored.
					if (building.IsBuilt || (upgrade != null && upgrade.Upgrading))
					{
						if (PrototypeWiggleComponent != null)
							PrototypeWiggleComponent.Enabled = selected;

						if (!selected && !CurrentPositionValid)
						{
							buildArea.UnsetValidity(building.Area);
							GameObject.WorldPosition = building.LastValidPosition;

							CurrentPositionValid = true;

							building.UpdateObstruction(true);
						}
					}

					if (buildingBlink != null)
						buildingBlink.Enabled = selected;

					if (OnSelectChangedEvent != null)
					{
						OnSelectChangedEvent(GameObject, selected);
					}
					// Selected meshes go on the static batching ignore list and come off it on
					// deselect; the template-instancer handler adds them again if the instance
					// changes while selected.
					if (Scene.StaticBatchingComponent != null)
					{
						if (selected)
						{
							Scene.StaticBatchingComponent.AddToIgnoreList(GameObject.AllComponents.OfType<MeshComponent>(), false);
						}
						else
						{
							Scene.StaticBatchingComponent.RemoveFromIgnoreList(GameObject.AllComponents.OfType<MeshComponent>());
						}
					}
				}
			}
		}

		bool selected = false;
		public delegate void OnSelectChanged(GameObject selectedGo, bool selected);
		public event OnSelectChanged OnSelectChangedEvent = null;

		public delegate void OnStartPreview(GameObject previewGo);
		public event OnStartPreview OnStartPreviewEvent = null;

		[Sound]
		public string GridSound { get; set; }

		[Sound]
		public string ValidPositionSound { get; set; }

		[Sound]
		public string InvalidPositionSound { get; set; }

		[Sound]
		public string SelectSound { get; set; }

		/// <summary>
		/// Buildings default to Movable.
		/// </summary>
		public BuildingPlacementComponent()
		{
			Movable = true;
		}

		public override void OnStart()
		{
			base.OnStart();

			// Enabled only during the build phase.
			Enabled = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build;

			meshComponents = GameObject.AllComponents.OfType<MeshComponent>().ToList();

			gameplay = Scene.GetGameplay();

			// If cached components gets removed, don't worry, GetComponent handles null case
			constructor = gameplay.GetComponent<ConstructorComponent>();
			buildControls = gameplay.GetComponent<BuildPhaseControlsComponent>();
			building = GetComponent<BuildingComponent>();
			buildingBlink = GetComponent<BuildingBlinkComponent>();

			PrototypeSelectedObject = gameplay.GetChildByName("SelectionArrows", true);
			if (PrototypeSelectedObject != null)
			{
				prototypeArrows = PrototypeSelectedObject.GetComponent<PrototypeArrowsComponent>();
			}

			buildArea = gameplay.GetComponent<BuildAreaStatusComponent>();

			// Prototype that's being constructed
			upgrade = GetComponent<UpgradeComponent>();
			if (upgrade != null)
			{
				upgrade.UpgradeStarted += UpgradeStarted;
			}

			// Starts valid so that deselecting before any move does not trigger the revert in
			// Selected.
			CurrentPositionValid = true;

			// Cleared by the building component
			gameplay.GetComponent<GamePathfindingComponent>().ObstructionChangeEvent += OnObstructionChanged;

			// Only the first TemplateInstancerComponent is hooked; OnStop unhooks the same first
			// one.
			var instancer = GameObject.AllComponents.OfType<TemplateInstancerComponent>().FirstOrDefault();
			if (instancer != null)
			{
				instancer.OnChangeTemplateInstance += TemplateInstancerComponent_OnChangeTemplateInstance;
			}
		}

		/// <summary>
		/// Runs only while the application is not running. It resolves building, gameplay and
		/// buildArea lazily, returns early if any is missing, and then snaps the object to the grid
		/// on every editor update.
		/// </summary>
		public override void OnEditorUpdate()
		{
			base.OnEditorUpdate();
			if (GameApplication.Instance.IsRunning)
			{
				return;
			}

			if ((building = building ?? GetComponent<BuildingComponent>()) == null)
			{
				return;
			}
			if ((gameplay = gameplay ?? Scene.GetGameplay()) == null)
			{
				return;
			}
			if ((buildArea = buildArea ?? gameplay.GetComponent<BuildAreaStatusComponent>()) == null)
			{
				return;
			}
			GameObject.WorldPosition += GetSnapOffset(building, GameObject.WorldPosition);
		}

		/// <summary>
		/// Undoes the OnStart subscriptions and clears this building's grid validity marks.
		/// </summary>
		public override void OnStop()
		{
			base.OnStop();

			if (upgrade != null)
			{
				upgrade.UpgradeStarted -= UpgradeStarted;
			}

			buildArea.UnsetValidity(building.Area);

			Scene.GetGameplay().GetComponent<GamePathfindingComponent>().ObstructionChangeEvent -= OnObstructionChanged;

			var instancer = GameObject.AllComponents.OfType<TemplateInstancerComponent>().FirstOrDefault();
			if (instancer != null)
			{
				instancer.OnChangeTemplateInstance -= TemplateInstancerComponent_OnChangeTemplateInstance;
			}
		}

		/// <summary>
		/// Any obstruction change makes the cached repeat-build answer stale.
		/// </summary>
		void OnObstructionChanged()
		{
			canDoRepeatBuildDirty = true;
		}

		/// <summary>
		/// Resets the building to unbuilt and movable, draws it and the arrows with the overlay
		/// layer, hides the ground object, and places it either at the given position or at a
		/// searched one. OnStartPreviewEvent fires last, after the position is set.
		/// </summary>
		public void PrototypeInit(Vector3? position = null)
		{
			// Turning it back on
			building.IsBuilt = false;
			Movable = true;

			// Remove previous target; otherwise special attack fire arrow would have been fired during construction
			buildControls.TargetObject = GameObject;

			if (PrototypeSelectedObject != null && prototypeArrows != null)
			{
				prototypeArrows.AddBuildingSelection(building);
			}

			// PrototypeSelectedObject is only changed when the scene has selection arrows.
			if (PrototypeSelectedObject != null)
				PrototypeSelectedObject.RenderLayers = "DepthOverlay";

			if (GroundObject != null)
				GroundObject.Enabled = false;

			// Walls and wall towers keep their normal render layers.
			if (building.BuildingObjects != null && building.BuildingType != BuildingComponent.Category.Wall && building.BuildingType != BuildingComponent.Category.WallTower)
			{
				foreach (var go in building.BuildingObjects)
				{
					if (go != null)
						go.RenderLayers = "DepthOverlay";
				}
			}

			// With no position given, the search starts where the screen centre's ray meets the XZ
			// plane, snapped and clamped into the grid area.
			if(!position.HasValue)
			{	
				// Initiate position close to the center of the screen.
				var plane = Plane.XZ;
				var worldPos = plane.IntersectWithLine(Scene.MainCamera.ScreenRatioToWorld(new Vector2(0.5f,0.5f)));
				worldPos = buildArea.SnapPositionInsideGridArea( worldPos + GetSnapOffset(building, worldPos) );

				// Find next best (valid) location
				int maxIter = 5000;
				// Searches rings of tiles around worldPos, with circleCount as the ring radius and
				// curr and currentVec as the direction and step within the ring, capped at 5000
				// tests. Ring 1 starts one tile Left, then takes one diagonal step in each table
				// direction: Left, Front, Right, Back, then Left again. Ring n takes n steps per
				// direction, tracing a diamond.
				int circleCount = 0;
				int currentVec = 0;
				int curr = 3;

				// Make sure it's a valid position

				Vector3[] tileVecTable = 
				{
					buildArea.TileSize * (Vector3.Front + Vector3.Right),
					buildArea.TileSize * (Vector3.Right + Vector3.Back),
					buildArea.TileSize * (Vector3.Back  + Vector3.Left),
					buildArea.TileSize * (Vector3.Left + Vector3.Front)
				};

				var currPos = worldPos;

				while (!building.IsPositionValid(currPos) && maxIter > 0)
				{
					// if this circle is finished
					if (curr == 3 && currentVec + 1 >= circleCount) 
					{
						circleCount++;
						currPos = worldPos + circleCount * buildArea.TileSize * Vector3.Left;
						curr = 0;
						currentVec = 0;
					}
					else
					{
						currPos += tileVecTable[curr];

						if(++currentVec == circleCount)
						{
							curr ++;
							currentVec = 0;
						}
					}
					maxIter --;
				}

				// If the search never found a valid spot, the unsearched centre position is used
				// and CurrentPositionValid stays false.
				CurrentPositionValid = IsPositionValid(currPos);
				UpdatePosition(CurrentPositionValid ? currPos : worldPos,true);
			}
			else
			{
				CurrentPositionValid = IsPositionValid(position.Value);
				UpdatePosition(position.Value,true);
			}


			if (OnStartPreviewEvent != null)
				OnStartPreviewEvent(GameObject);
		}

		/// <summary>
		/// An unbuilt wall tower is checked by the constructor when there is one; everything else
		/// is checked by the building itself.
		/// </summary>
		public bool IsPositionValid(Vector3 targetPos)
		{
			if (building.BuildingType == BuildingComponent.Category.WallTower && !building.IsBuilt && constructor != null)
				return constructor.IsWallPositionValid(targetPos);
			else
				return building.IsPositionValid(targetPos);
		}

		/// <summary>
		/// An unbuilt, enabled wall tower snaps through the constructor relative to its current
		/// position. Other buildings subtract half their footprint in world units, snap that corner
		/// and return the difference. Example: Size 2x2, TileSize 1, target (5.3,0,5.3) gives
		/// desired (4.3,0,4.3); if SnapPosition returns (4,0,4), the offset is (-0.3,0,-0.3).
		/// </summary>
		Vector3 GetSnapOffset(BuildingComponent building, Vector3 targetPos)
		{
			if (building.BuildingType == BuildingComponent.Category.WallTower && !building.IsBuilt && constructor != null && building.GameObject.Enabled)
				return constructor.SnapTowerPosition(building.GameObject.WorldPosition, targetPos) - targetPos;
			else
			{
				// Try to position stuff as nice as possible
				var desiredPos = targetPos - new Vector3(building.Size.X / 2f * buildArea.TileSize, 0, building.Size.Y / 2f * buildArea.TileSize);
				return buildArea.SnapPosition(desiredPos) - desiredPos;
			}
		}

		// Snaps the position to a grid using current tile size
		public Vector3 GetSnappedPosition(Vector3 targetPosition)
		{
			// Offset where the snap is
			targetPosition += GetSnapOffset(building, targetPosition);
			return targetPosition;
		}

		// Sets the position to the nearest grid position
		public void UpdatePosition(Vector3 position, bool setValidity = true)
		{
			var snappedPos = GetSnappedPosition(position);

			// Nothing happens unless the snapped position is more than half a tile away, so
			// movement within a tile neither moves the building nor plays GridSound.
			if (Vector3.Distance(snappedPos, GameObject.WorldPosition) > buildArea.TileSize / 2)
			{
				// Setting IsMoving first runs the moving-mode setup: obstruction off, grid shown,
				// overlay layers on.
				IsMoving = true;

				// Grid validity marks are cleared at the old area and set at the new one; wall
				// towers skip both steps.
				if (setValidity && building.BuildingType != BuildingComponent.Category.WallTower)
					buildArea.UnsetValidity(building.Area);

				GameObject.WorldPosition = snappedPos;

				if (setValidity && building.BuildingType != BuildingComponent.Category.WallTower)
					buildArea.SetValidity(building.Area);

				CurrentPositionValid = IsPositionValid(snappedPos);
				VoxManager.PlaySound(GridSound);

				// Unbuilt prototypes notify the constructor after each tile move.
				if (!building.IsBuilt)
					constructor.PrototypePositionUpdated();
			}
		}

		public GridFieldBounds GetCurrentTileBounds()
		{
			return buildArea.GetAreaBounds(building.Area);
		}

		/// <summary>
		/// Ends holding and returns early if nothing moved. Otherwise it re-snaps the current
		/// position and takes validity from forceInvalidity when supplied, or from the building's
		/// own check. A valid built or upgrading building leaves moving mode and is handed to
		/// constructor.Move; a prototype stays in moving mode.
		/// </summary>
		public void Release( bool? forceInvalidity = null)
		{
			IsHolding = false;

			if (!IsMoving)
			{
				return;
			}

			UpdatePosition(GameObject.WorldPosition, true);
			CurrentPositionValid = forceInvalidity ?? building.IsPositionValid(GameObject.WorldPosition);

			if (CurrentPositionValid)
			{

				if (building.IsBuilt || (upgrade != null && upgrade.Upgrading))
				{
					IsMoving = false;
					constructor.Move(GameObject);
				}
				VoxManager.PlaySound(ValidPositionSound);
			}
			else
			{
				VoxManager.PlaySound(InvalidPositionSound);
			}
		}

		bool isMoving = false;

		[Browsable(false)]
		[DoNotSerialize]
		public bool IsMoving
		{
			// Does nothing when the value is unchanged. Turning it on drops the obstruction of
			// built or upgrading buildings, hides the ground object, shows the grid, overlays
			// non-wall parts, tells the tower container and worker spawner, and disables child
			// particle systems.
			get
			{
				return isMoving; 
			}
			set
			{
				if (value == isMoving)
					return;

				if (value)
				{
					if (building.IsBuilt || (upgrade != null && upgrade.Upgrading))
						building.UpdateObstruction(false);

					if (GroundObject != null)
						GroundObject.Enabled = false;

					buildArea.Visible = true;

					if (building.BuildingObjects != null && building.BuildingType != BuildingComponent.Category.Wall && building.BuildingType != BuildingComponent.Category.WallTower)
					{
						foreach (var o in building.BuildingObjects)
						{
							var currentObject = o;
							if (currentObject != null)
								currentObject.RenderLayers = "DepthOverlay";
						}
					}

					var towerContainer = GameObject.GetComponent<TowerContainerComponent>();
					if (towerContainer != null)
					{
						towerContainer.BuildingIsMoving(true);
					}

					var workerSpawner = GameObject.GetComponent<WorkerSpawnerComponent>();
					if (workerSpawner != null)
					{
						workerSpawner.BuildingIsMoving(true);
					}

					GameObject.AllChildren.ForEach(x =>
						{
							var particleComponent = x.GetComponent<ParticleSystemComponent>();

							if (particleComponent != null)
								particleComponent.Enabled = false;
						}
					);

					isMoving = true;
				}
				else
				{
					// Turning it off reverses the setup, re-enables the ground object at local
					// zero and clears the grid marks. It restores the render layers of every
					// building object, including walls.
					if (GroundObject != null)
					{
						GroundObject.Enabled = true;
						GroundObject.LocalPosition = Vector3.Zero;
					}

					buildArea.UnsetValidity(building.Area);

					buildArea.Visible = false;

					if (building.BuildingObjects != null)
					{
						foreach (var o in building.BuildingObjects)
						{
							var currentObject = o;
							if (currentObject != null)
								currentObject.RenderLayers = "";
						}
					}

					var towerContainer = GameObject.GetComponent<TowerContainerComponent>();
					if (towerContainer != null)
					{
						towerContainer.BuildingIsMoving(false);
					}

					var workerSpawner = GameObject.GetComponent<WorkerSpawnerComponent>();
					if (workerSpawner != null)
					{
						workerSpawner.BuildingIsMoving(false);
					}

					GameObject.AllChildren.ForEach(x =>
						{
							var particleComponent = x.GetComponent<ParticleSystemComponent>();

							if (particleComponent != null)
								particleComponent.Enabled = true;
						}
					);

					isMoving = false;
				}
			}
		}

		/// <summary>
		/// Plays the construction sound when an upgrade above level 0 starts while the building is
		/// selected and its health component is active.
		/// </summary>
		void UpgradeStarted(object sender, UpgradeEventArgs args)
		{
			if (args.Source is UpgradeComponent)
			{
				var upgradeComponent = args.Source as UpgradeComponent;
				var health = building.GetComponent<HealthComponent>();

				// Check to see if it's selecting to upgrade
				if (upgradeComponent.Level > 0 && Selected && building != null && health != null && health.Active)
				{
					PlayInConstructionSfx(building);
				}
			}
		}

		/// <summary>
		/// Traps use the trap sound and other buildings use the in-construction sound, each only
		/// when set.
		/// </summary>
		void PlayInConstructionSfx( BuildingComponent building ) 
		{
			if (building.IsTrap && !string.IsNullOrEmpty(constructor.TrapBuiltSfx))
			{
				VoxManager.PlaySound(constructor.TrapBuiltSfx);
			}
			else if (!building.IsTrap && !string.IsNullOrEmpty(constructor.InConstructionSfx))
				VoxManager.PlaySound(constructor.InConstructionSfx);
		} 

		/// <summary>
		/// New meshes from a template change are added to the ignore list while the building is
		/// selected.
		/// </summary>
		void TemplateInstancerComponent_OnChangeTemplateInstance(object sender, EventArgs e)
		{
			if (selected && Scene.StaticBatchingComponent != null)
			{
				Scene.StaticBatchingComponent.AddToIgnoreList(GameObject.AllComponents.OfType<MeshComponent>(), false);
			}
		}
	}
}
