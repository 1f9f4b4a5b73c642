/*
 * Plans and places wall segments around towers. Given a tower, Setup computes four candidate
 * wall-plus-tower placements along world +X, +Z, -X and -Z, and flags each one as valid,
 * displayed, blocked by salvageable resources, or already built. The preview methods
 * (SpawnTowerPrototype, UpdateTowerPosition, SnapTowerPosition) read those cached candidates to
 * move the constructor's tower and wall prototypes, and Build turns the nearest candidate into
 * real wall and tower objects. Removal builds a neighbor graph of all placed walls and towers,
 * cuts the chosen tower out, floods connectivity from the gate and deletes whatever is cut off.
 * The candidate array is shared state, so Setup must run for the current tower (through SetTower,
 * CanBuildWall, CanRemoveTower or RemoveTower) before the preview, snap or build methods use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonFx;
using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using BuildingType = Game.BuildingComponent.Category;

namespace Game
{
	internal class WallBuilder
	{
		/// <summary>
		/// Values match the candidate indices used by Setup, so (WallDirection)i names
		/// potentialWalls[i]: 0 is +X, 1 is +Z, 2 is -X, 3 is -Z in world space.
		/// </summary>
		public enum WallDirection
		{
			east,
			south,
			west,
			north
		}

		private BuildAreaStatusComponent buildArea;
		private PlayerProfileComponent playerProfile;
		private Scene Scene;
		private ConstructorComponent constructor;
		/// <summary>
		/// Built, non-movable Wall and WallTower buildings, refreshed by UpdateWallList; HasWallAt
		/// and BuildConnectionGraph read whatever the last refresh left here.
		/// </summary>
		private List<BuildingComponent> walls;
		/// <summary>
		/// Cached result of GetWallToDelete for lastTower; Setup resets it to null whenever the
		/// tower changes.
		/// </summary>
		private List<BuildingComponent> wallsToDelete;
		/// <summary>
		/// Cache key for Setup: while the same tower is passed again, the candidate data is not
		/// recomputed.
		/// </summary>
		private BuildingComponent lastTower;
		/// <summary>
		/// One candidate placement: a wall next to the current tower plus a tower one wall-length
		/// further out, with their footprints in X/Z.
		/// </summary>
		struct PotentialWall
		{
			public Vector3 wallPosition;
			public Vector3 towerPosition;
			public Quaternion rotation;

			public Rect wallArea;
			public Rect towerArea;

			public bool HasTrees;
			public bool IsValid;
			public bool IsDisplayed;
			public bool HasWall;
			public bool HasTower;

		}
		/// <summary>
		/// Indexed by WallDirection value and filled in by Setup.
		/// </summary>
		PotentialWall[] potentialWalls = new PotentialWall[4];
		/// <summary>
		/// Null means every direction is allowed; a non-null list, even an empty one, limits
		/// IsValid to the directions it contains.
		/// </summary>
		private List<WallDirection> validWallDirs = null;
		/// <summary>
		/// Radius within which SnapTowerPosition pulls a dragged target onto a candidate tower
		/// spot.
		/// </summary>
		private float minSnapDistance;
		private bool isValiditySet;
		private HUDComponent hud;
		private BuildingComponent gate;
		private SelectionOptionsComponent selectionOptions;

		public event EventHandler<GameObject> OnWallOrTowerBuilt;
		public event EventHandler<GameObject> OnWallOrTowerRemoved;

		public bool IsRemovingWall { get; private set; }

		/// <summary>
		/// Names are parsed case-sensitively against the enum names; unknown strings are dropped,
		/// and a null list leaves the current restriction unchanged. The new list is only applied
		/// on Setup's next recompute, which happens when the tower changes or after SetTower.
		/// </summary>
		public void SetValidWallDir(List<string> dirs)
		{
			if(dirs != null)
			{
				validWallDirs = new List<WallDirection>();
				WallDirection wallDir;
				foreach(var dirStr in dirs)
				{
					if(Enum.TryParse<WallDirection>(dirStr, out wallDir))
					{
						validWallDirs.Add(wallDir);
					}
				}
			}
		}

		public void ClearValidWallDir()
		{
			validWallDirs = null;
		}

		public WallBuilder(Scene scene, BuildAreaStatusComponent buildArea, ConstructorComponent constructor)
		{
			Scene = scene;
			selectionOptions = Scene.GetGameplay().GetComponent<SelectionOptionsComponent>();
			this.buildArea = buildArea;
			this.constructor = constructor;
			// Stays null without a player, in which case IsAreaValid rejects any area overlapping
			// a building.
			playerProfile = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
			// Half the longer side of wall prototype 0 plus half the tower width, e.g. a 4x1 wall
			// and a 2-wide tower give 2 + 1 = 3.
			minSnapDistance = (GameMath.Max(constructor.GetWallPrototype(0).Area.Width,
			                                constructor.GetWallPrototype(0).Area.Height) / 2.0f) + (constructor.GetTowerPrototype().Area.Width / 2.0f);
		}

		/// <summary>
		/// Clearing lastTower defeats Setup's cache, forcing a full recompute even for the same
		/// tower.
		/// </summary>
		public void SetTower(BuildingComponent tower)
		{
			lastTower = null;
			Setup(tower);
		}

		private void UpdateWallList()
		{
			walls = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt &&
			                                                                   (x.BuildingType == BuildingType.Wall
			                                                                    || x.BuildingType == BuildingType.WallTower)
			                                                                   && !x.GetComponent<BuildingPlacementComponent>().Movable).ToList();
			// The gate is the first built building carrying a GateComponent; GetWallIndex,
			// GetMaximumWalls and the remove methods depend on it.
			gate = Scene.EnumerateActiveComponents<BuildingComponent>().FirstOrDefault(x => x.IsBuilt && x.GetComponent<GateComponent>() != null);
		}

		private void Setup(BuildingComponent currentTower)
		{
			// Recompute only when the tower changes; callers that need fresh data go through
			// SetTower.
			if(currentTower == lastTower)
				return;

			wallsToDelete = null;
			BuildingComponent towerPrototype = constructor.GetTowerPrototype();
			// Refreshes walls and gate before GetWallPrototype, HasWallAt and GetTowerAt read
			// them.
			UpdateWallList();

			var towerRect = currentTower.Area;
			for(int i = 0; i < 4; ++i)
			{
				var wallPrototype = GetWallPrototype(i, currentTower.GameObject.WorldPosition);
				// sx and sy give the unit step per index: i=0 gives (1,0), i=1 gives (0,1), i=2
				// gives (-1,0), i=3 gives (0,-1).
				int sx = (((i + 1) & 2) == 0 ? 1 : -1) * ((i + 1) % 2);
				int sy = (((i + 0) & 2) == 0 ? 1 : -1) * (i % 2);
				// The wall center sits half a tower plus half a wall from the tower center, e.g. a
				// 2-wide tower and a 4-wide wall give 3; the next tower sits at twice that, 6.
				var wallOffset = new Vector2(sx * (towerRect.Width + wallPrototype.Area.Width) / 2.0f,
				                             sy * (towerRect.Height + wallPrototype.Area.Height) / 2.0f);

				var wallPosition = currentTower.GameObject.WorldPosition + new Vector3(wallOffset.X, 0, wallOffset.Y);
				var towerPosition = currentTower.GameObject.WorldPosition + new Vector3(2*wallOffset.X, 0, 2*wallOffset.Y);

				potentialWalls[i].wallPosition = wallPosition;
				potentialWalls[i].towerPosition = towerPosition;
				potentialWalls[i].rotation = Quaternion.FromAngleAxis(Angle.FromDegrees(90 * i), Vector3.Up);

				potentialWalls[i].wallArea = new Rect(wallPosition.X - wallPrototype.Area.Width / 2.0f,
				                                      wallPosition.Z - wallPrototype.Area.Height / 2.0f,
				                                      wallPrototype.Area.Width, wallPrototype.Area.Height);
				potentialWalls[i].towerArea = new Rect(towerPosition.X - towerPrototype.Area.Width / 2.0f,
				                                       towerPosition.Z - towerPrototype.Area.Height / 2.0f,
				                                       towerPrototype.Area.Width, towerPrototype.Area.Height);
				// A tower spot that is blocked still counts as valid when a built tower already
				// stands within one unit of it, so a wall can join two existing towers.
				potentialWalls[i].IsValid = (validWallDirs == null || validWallDirs.Contains((WallDirection)i)) && IsAreaValid(potentialWalls[i].wallArea) &&
					(IsAreaValid(potentialWalls[i].towerArea) || GetTowerAt(towerPosition) != null);
				potentialWalls[i].HasTrees = NumTrees(new []{potentialWalls[i].wallArea, potentialWalls[i].towerArea}) > 0;
				potentialWalls[i].HasWall = HasWallAt(wallPosition);
				// Tests whether the far tower spot is already covered by a built wall piece or the
				// gate; callers use this to hide the tower preview's meshes there.
				potentialWalls[i].HasTower = HasWallAt(towerPosition);
				// Candidates whose wall spot is already built, or that reach outside the build
				// area, are not shown at all.
				potentialWalls[i].IsDisplayed = !potentialWalls[i].HasWall &&
					IsInBuildArea(potentialWalls[i].wallArea) && IsInBuildArea(potentialWalls[i].towerArea);

			}

			hud = hud ?? Scene.GetGameplay().GetComponent<HUDComponent>();
			lastTower = currentTower;
		}

		/// <summary>
		/// East and west (0 and 2) always use wall prototype 0; south and north pick 3 or 1 by
		/// which side of the gate's X the position lies, or of world X=0 when no gate exists.
		/// </summary>
		private int GetWallIndex(int positionIndex, Vector3 position)
		{
			if(gate != null)
				position -= gate.GameObject.WorldPosition;

			switch(positionIndex)
			{
				case 0:
				case 2:
					return 0;
				default:
					return position.X > 0 ? 3 : 1;
			}
		}

		private BuildingComponent GetWallPrototype(int positionIndex, Vector3 position)
		{
			return constructor.GetWallPrototype(GetWallIndex(positionIndex, position));
		}

		/// <summary>
		/// Reads the gate cached by the last UpdateWallList; with no gate, or a gate without an
		/// upgrade component outside VanguardBuild missions, the limit is 0.
		/// </summary>
		public int GetMaximumWalls()
		{
			if(gate != null)
			{
				if(Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
				{
					return gate.GetComponent<GateComponent>().MaximumNumberOfWalls;
				}

				var keeplevel = gate.GetComponent<BuildingUpgradeComponent>();
				if(keeplevel != null)
				{
					int min, max, counter;
					keeplevel.GetBuildingCounts("Walls", out min, out max, out counter);
					return max;
				}
			}
			return 0;
		}

		public int GetNumberOfWalls()
		{
			UpdateWallList();
			// Only Wall-type buildings count; towers and any wall that is itself the gate are
			// excluded.
			return walls.Count(x => x.BuildingType == BuildingType.Wall && x.GetComponent<GateComponent>() == null);
		}

		public bool HasBuiltMaximumNumberOfWalls()
		{
			// GetNumberOfWalls runs first and refreshes the gate that GetMaximumWalls reads.
			return GetNumberOfWalls() >= GetMaximumWalls();
		}

		/// <summary>
		/// Returns the keep's current level while below the limit, otherwise the first higher level
		/// whose "Walls" value exceeds the current count, e.g. 6 walls at level 2 with level 3
		/// allowing 8 returns 3; -1 when no level does or there is no gate or keep.
		/// </summary>
		public int KeepLevelRequiredToAddMoreWalls()
		{
			if(gate != null)
			{
				var keep = Scene.EnumerateActiveComponents<KeepComponent>().Select(x => x.GetComponent<BuildingUpgradeComponent>()).FirstOrDefault();
				if(keep != null)
				{
					int counter = GetNumberOfWalls();
					if(counter < GetMaximumWalls())
						return keep.Level;

					for(int i = keep.Level + 1; i <= keep.HighestLevel; ++i)
						if(counter < keep.GetValue<int>("Walls", i))
							return i;
				}
			}

			return -1;
		}

		public bool CanBuildWall(BuildingComponent tower)
		{
			Setup(tower);
			for(int i = 0; i < 4; ++i)
				if(potentialWalls[i].IsDisplayed)
					return true;

			return false;
		}

		/// <summary>
		/// Point test at the given X/Z against the cached walls and the gate footprint.
		/// </summary>
		private bool HasWallAt(Vector3 pos)
		{
			var zero = new Vector2(pos.X, pos.Z);
			for(int i = 0; i < walls.Count; ++i)
				if(walls[i].Area.Contains(zero))
					return true;

			if(gate != null && gate.Area.Contains(zero))
				return true;

			return false;
		}

		private bool IsInBuildArea(Rect rect)
		{
			return buildArea.Contains(rect);
		}

		/// <summary>
		/// An area passes only if it lies inside the build area and every building overlapping it
		/// is a salvageable resource whose required keep level is at most the player's.
		/// </summary>
		private bool IsAreaValid(Rect area)
		{
			return IsInBuildArea(area) && Scene.EnumerateActiveComponents<BuildingComponent>().All(x =>
			{
				if (x.Area.Overlaps(area))
				{
					var salvage = x.GetComponent<SalvageableResourceComponent>();
					return salvage != null && playerProfile != null && !(salvage.KeepLevelRequired > playerProfile.KeepLevel);
				}
				return true;
			});
		}

		/// <summary>
		/// The result is lazy: potentialWalls is read for the nearest displayed candidate when the
		/// sequence is enumerated, not when this method is called.
		/// </summary>
		public IEnumerable<SalvageableResourceComponent> GetSalvageableToRemove(Vector3 towerPos)
		{
			int wallIndex = GetClosestIndex(towerPos);
			return Scene.EnumerateActiveComponents<BuildingComponent>().Where(x=>
					{
						var area = x.Area;
						if (x.Area.Overlaps(potentialWalls[wallIndex].towerArea) || x.Area.Overlaps(potentialWalls[wallIndex].wallArea))
							return x.GetComponent<SalvageableResourceComponent>() != null;

						return false;
					}).Select(x => x.GetComponent<SalvageableResourceComponent>());
		}

		/// <summary>
		/// Counts every building with a SalvageableResourceComponent that overlaps any of the given
		/// areas.
		/// </summary>
		private int NumTrees(Rect[] areas)
		{
			return Scene.EnumerateActiveComponents<BuildingComponent>().Count(x => areas.Any(a => a.Overlaps(x.Area))
			                                                                  && x.GetComponent<SalvageableResourceComponent>() != null);
		}

		private GameObject GetTowerAt(Vector3 pos)
		{
			// Refreshes the wall list itself, so it is accurate right after Build adds objects.
			UpdateWallList();
			for(int i = 0; i < walls.Count; ++i)
				if(walls[i].BuildingType == BuildingType.WallTower)
					if(Vector3.Distance(walls[i].GameObject.WorldPosition, pos) < 1.0f)
						return walls[i].GameObject;
			return null;
		}

		/// <summary>
		/// Colors each displayed candidate's wall and tower footprints by its IsValid result;
		/// UnsetPositionValidity undoes the same rectangles.
		/// </summary>
		public void SetPositionValidity()
		{
			for(int i = 0; i < 4; ++i)
				if(potentialWalls[i].IsDisplayed)
					buildArea.ForceValidity(new List<Rect>(2){potentialWalls[i].wallArea, potentialWalls[i].towerArea}, potentialWalls[i].IsValid);

			isValiditySet = true;
			buildArea.Visible = true;
		}

		public void UnsetPositionValidity()
		{
			// The flag keeps UnsetValidity from running on rectangles that were never forced.
			if(isValiditySet)
			{
				for(int i = 0; i < 4; ++i)
					if(potentialWalls[i].IsDisplayed)
						buildArea.UnsetValidity(new List<Rect>(2){potentialWalls[i].wallArea, potentialWalls[i].towerArea});
			}

			isValiditySet = false;
			buildArea.Visible = false;
			HideWallPrototypes();
		}

		/// <summary>
		/// Preference order: opposite an existing wall when that spot is valid, then a valid spot
		/// without salvageables, then any valid spot, then the opposite spot if displayed, then any
		/// displayed spot. If none is displayed, no prototype is spawned.
		/// </summary>
		public void SpawnTowerPrototype()
		{
			int opposite = -1;
			for (int i = 0; i < 4; ++i)
			{
				if(potentialWalls[i].HasWall)
				{
					// Only the first direction holding a wall is considered; the break keeps its
					// opposite for the later fallback.
					opposite = (i+2)%4;
					if (potentialWalls[opposite].IsValid)
					{
						constructor.SpawnTowerPrototype(potentialWalls[opposite].towerPosition);
						var meshes = constructor.GetTowerPrototype().BuildingMeshes;
						if (meshes != null)
						{
							foreach (var mesh in meshes)
							{
								// Tower meshes are turned off when a built piece already covers
								// the tower spot, leaving only the wall prototype visible.
								mesh.Enabled = !potentialWalls[opposite].HasTower;
							}
						}
						SpawnWallPrototype();
						return;
					}
					break;
				}
			}
			Action<int> spawnWalls = (index) => {
				constructor.SpawnTowerPrototype (potentialWalls [index].towerPosition);
				var meshes = constructor.GetTowerPrototype ().BuildingMeshes;
				if (meshes != null) {
					foreach (var mesh in meshes) {
						mesh.Enabled = !potentialWalls [index].HasTower;
					}
				}
				SpawnWallPrototype ();
			};

			//Try to find a spot with no trees
			for(int i = 0; i < 4; ++i)
			{
				if(potentialWalls[i].IsValid && !potentialWalls[i].HasTrees)
				{
					spawnWalls (i);
					return;
				}
			}

			//Try to find a valid spot with trees
			for(int i = 0; i < 4; ++i)
			{
				if(potentialWalls[i].IsValid)
				{
					spawnWalls (i);
					return;
				}
			}

			//Fall back to the spot opposite the existing wall
			if(opposite != -1 && potentialWalls[opposite].IsDisplayed)
			{
				spawnWalls (opposite);
				return;
			}

			//Find any spot displayed
			for(int i = 0; i < 4; ++i)
			{
				if(potentialWalls[i].IsDisplayed)
				{
					spawnWalls (i);
					return;
				}
			}
		}

		/// <summary>
		/// Disables all four wall prototypes and their blink so only the one chosen next shows.
		/// </summary>
		private void HideWallPrototypes()
		{
			for(int i = 0; i < 4; ++i)
			{
				var wall = constructor.GetWallPrototype(i);
				if(wall.GameObject.Enabled)
				{
					var blink = wall.GetComponent<BuildingBlinkComponent>();
					if(blink != null)
						blink.Enabled = false;
					wall.GameObject.Enabled = false;
				}
			}
		}

		private void SpawnWallPrototype()
		{
			// The wall follows wherever the tower prototype currently stands, so the tower
			// prototype must be placed first.
			var towerPos = constructor.GetTowerPrototype().GameObject.WorldPosition;
			int idx = GetClosestIndex(towerPos);

			HideWallPrototypes();
			// Uses the candidate's wall position for the gate-side test, which picks prototype 1
			// or 3 for south and north walls.
			var wall = constructor.GetWallPrototype(GetWallIndex(idx, potentialWalls[idx].wallPosition));
			wall.GameObject.Enabled = true;
			wall.GameObject.WorldPosition = potentialWalls[idx].wallPosition;
			var blink = wall.GetComponent<BuildingBlinkComponent>();
			if(blink != null)
				blink.Enabled = true;
		}

		/// <summary>
		/// Considers displayed candidates only and returns -1 when none is; ties keep the lower
		/// index.
		/// </summary>
		private int GetClosestIndex(Vector3 position)
		{
			float bestDist = 0;
			int bestIndex = -1;
			for(int i = 0; i < 4; ++i)
			{
				if(potentialWalls[i].IsDisplayed)
				{
					var dist = Vector3.DistanceSq(position, potentialWalls[i].towerPosition);
					if(bestIndex == -1 || dist < bestDist)
					{
						bestDist = dist;
						bestIndex = i;
					}
				}
			}
			return bestIndex;
		}

		public void UpdateTowerPosition()
		{
			BuildingComponent towerPrototype = constructor.GetTowerPrototype();
			if (towerPrototype.BuildingMeshes != null)
			{
				foreach (var mesh in towerPrototype.BuildingMeshes)
				{
					// Re-evaluates the mesh visibility for whichever candidate the dragged
					// prototype is now closest to.
					mesh.Enabled = !potentialWalls[GetClosestIndex(towerPrototype.GameObject.WorldPosition)].HasTower;
				}
			}
			var blink = constructor.GetTowerPrototype().GetComponent<BuildingBlinkComponent>();
			if (blink != null)
			{
				// Blink is switched off and back on each time the tower prototype moves.
				blink.Enabled = false;
				blink.Enabled = true;
			}
			SpawnWallPrototype ();
		}

		/// <summary>
		/// Example: current is nearest candidate 0 and target nearest candidate 1; if target lies
		/// within minSnapDistance of candidate 1's tower spot, the tower jumps there, otherwise it
		/// returns to candidate 0's spot.
		/// </summary>
		public Vector3 SnapTowerPosition(Vector3 currentPosition, Vector3 targetPosition)
		{
			int current = GetClosestIndex(currentPosition);
			int target = GetClosestIndex(targetPosition);

			//Snap to target
			if(target != -1 && current != target &&
					Vector3.Distance(targetPosition, potentialWalls[target].towerPosition) < minSnapDistance)
				return potentialWalls[target].towerPosition;

			//Return to current
			else if(current != -1)
				return potentialWalls[current].towerPosition;

			//Nothing to snap, keep the current position
			return currentPosition;
		}

		public bool IsPositionValid(Vector3 position)
		{
			return potentialWalls[GetClosestIndex(position)].IsValid;
		}

		/// <summary>
		/// Builds the wall of the candidate nearest the position and then the tower at its far end,
		/// reusing a tower already within one unit. The returned tower can be passed to SetTower to
		/// continue the line; gate must be set, as it is updated at the end.
		/// </summary>
		public GameObject Build(Vector3 position)
		{
			int idx = GetClosestIndex(position);
			var wallPrototype = GetWallPrototype(idx, position);
			var newWall = Scene.Root.AddGameObject(wallPrototype.Template, potentialWalls[idx].wallPosition, null);
			var building = newWall.GetComponent<BuildingComponent>();
			// IsBuilt is cleared before FinishCreate and then Build(true) is called, the same
			// order used for the new tower below.
			building.IsBuilt = false;
			newWall.FinishCreate();
			building.Build(true);

			var wallUpgrade = building.GetComponent<AssetUpgradeComponent> ();
			if (wallUpgrade != null) {
				var balance = Scene.GetGameplay ().GetComponent<CurrencyManagerComponent> ();
				// Each new wall costs its level-1 upgrade cost; DeleteWalls refunds the same
				// amount.
				balance.RemoveCurrency (wallUpgrade.CostForLevel (1));
			}

			if(OnWallOrTowerBuilt != null) OnWallOrTowerBuilt(this, newWall);

			var tower = GetTowerAt(potentialWalls[idx].towerPosition);
			if(tower == null)
			{
				tower = Scene.Root.AddGameObject(constructor.GetTowerPrototype().Template, potentialWalls[idx].towerPosition, null);
				var towerComponent = tower.GetComponent<BuildingComponent>();
				towerComponent.IsBuilt = false;
				tower.FinishCreate();
				towerComponent.Build(true);

				if(OnWallOrTowerBuilt != null) OnWallOrTowerBuilt(this, tower);
			}

			gate.GetComponent<GateComponent>().UpdateIsMovable();
			gate.GetComponent<GateComponent>().UpdateArchers(true);

			return tower;
		}

		/// <summary>
		/// Unlike Build, the tower is created already built, with no cost and no Build call.
		/// </summary>
		public GameObject CreateTowerAt(Vector3 position)
		{
			var tower = Scene.Root.AddGameObject(constructor.GetTowerPrototype().Template, position, null);
			var towerComponent = tower.GetComponent<BuildingComponent>();
			towerComponent.IsBuilt = true;
			tower.FinishCreate();

			if(OnWallOrTowerBuilt != null) OnWallOrTowerBuilt(this, tower);

			return tower;
		}

		public bool CanRemoveTower(BuildingComponent tower)
		{
			if(tower.BuildingType != BuildingType.WallTower)
				return false;

			// Runs Setup, which refreshes gate before it is read below.
			Setup(tower);

			float minRectDist = (GameMath.Max(constructor.GetWallPrototype(0).Area.Width,
			                                  constructor.GetWallPrototype(0).Area.Height) / 2.0f) + (constructor.GetTowerPrototype().Area.Width / 2.0f);
			for(int i = 0; i < 4; ++i)
			{
				// Samples one point in each of four directions at the wall-plus-tower half-length;
				// a tower with any such point inside the gate's footprint cannot be removed.
				var wallPos = tower.GameObject.WorldPosition + (minRectDist * (Quaternion.FromAngleAxis(Angle.FromDegrees(i * 90f), Vector3.Up) * Vector3.Right));
				var zero = new Vector2(wallPos.X, wallPos.Z);
				if(gate.Area.Contains(zero))
					return false;
			}

			return true;
		}

		private class ConnectionNode
		{
			public BuildingComponent Building;
			/// <summary>
			/// Slot j and slot (j + 2) % 4 point in opposite directions, so a link is stored on
			/// both nodes at mirrored slots.
			/// </summary>
			public ConnectionNode[] Neighbors = new ConnectionNode[4];
			public bool IsConnected = false;
		}

		private List<BuildingComponent> GetWallToDelete(BuildingComponent tower)
		{
			// The cache is valid only while lastTower is unchanged, because Setup clears
			// wallsToDelete when the tower changes.
			if(lastTower == tower && wallsToDelete != null)
				return wallsToDelete;

			wallsToDelete = new List<BuildingComponent>(16);
			var nodes = BuildConnectionGraph();
			for(int i = 0; i < nodes.Count; ++i)
			{
				if (nodes[i].Building == tower)
				{
					for(int j = 0; j < 4; ++j)
					{
						if (nodes[i].Neighbors[j] != null)
						{
							// Cuts the link in both directions and queues each direct neighbor for
							// deletion. Since the tower keeps no links, the flood below leaves it
							// unconnected, so it is added to the list too.
							nodes[i].Neighbors[j].Neighbors[(j + 2) % 4] = null;
							wallsToDelete.Add(nodes[i].Neighbors[j].Building);
							nodes[i].Neighbors[j] = null;
						}
					}

					break;
				}
			}

			// Example: gate-W1-T1-W2-T2 with T1 removed: W1 and W2 are queued as neighbors, T1 and
			// T2 become unreachable from the gate, giving W1, W2, T1, T2.
			MarkConnected(nodes);
			foreach(var node in nodes)
				if(!node.IsConnected && !wallsToDelete.Contains(node.Building))
					wallsToDelete.Add(node.Building);

			return wallsToDelete;
		}

		/// <summary>
		/// Highlights the walls that would go, with a pulsing overlay in the invalid color, and
		/// sets IsRemovingWall until the popup answers; cancelling clears the overlay.
		/// </summary>
		public void RemoveTowerPrompt(BuildingComponent tower)
		{
			var wallsToDelete = GetWallToDelete(tower);
			var selectionOverlay = new SelectionOverlay (() => {
				return new PulsedOverlay (selectionOptions.OverlayInvalidColor, selectionOptions.OverlayInvalidMultiply, 1.5f, 0.5f);
			});
			foreach (var wall in wallsToDelete)
				selectionOverlay.Add(wall.GameObject);

			var blink = tower.GetComponent<BuildingBlinkComponent>();
			if(blink != null)
				blink.Enabled = false;

			IsRemovingWall = true;
			constructor.ShowRemoveBuildingPopup(tower, (confirm) => {
				if(confirm) constructor.RemoveTower(tower);
				else selectionOverlay.Clear();
				IsRemovingWall = false;
			});
		}

		/// <summary>
		/// Setup refreshes the wall list and resets the cache before the graph is built.
		/// </summary>
		public void RemoveTower(BuildingComponent tower)
		{
			Setup(tower);
			DeleteWalls(GetWallToDelete(tower));
		}

		public void DeleteWalls(List<BuildingComponent> wallsToDelete)
		{
			var balance = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
			foreach(var wall in wallsToDelete)
			{
				// Objects already destroyed are skipped, so listing the same building twice
				// neither refunds nor raises the event twice.
				if(!wall.GameObject.IsDisposed())
				{
					// Listeners are notified before Destroy, while the object is still alive.
					if(OnWallOrTowerRemoved != null) OnWallOrTowerRemoved(this, wall.GameObject);
					var wallUpgrade = wall.GetComponent<AssetUpgradeComponent>();
					if(wallUpgrade != null)
						balance.AddCurrency(wallUpgrade.CostForLevel(1), wall.GameObject, null, true);
					wall.GameObject.Destroy();
				}
			}

			gate.GetComponent<GateComponent>().UpdateIsMovable();
		}

		/// <summary>
		/// Nodes come from the walls list left by the last UpdateWallList. A node's neighbor in
		/// direction j is the first node whose footprint contains the point offset by the
		/// wall-plus-tower half-length in that direction.
		/// </summary>
		private List<ConnectionNode> BuildConnectionGraph()
		{
			var nodes = new List<ConnectionNode>(32);
			foreach(var wall in walls)
				nodes.Add(new ConnectionNode { Building = wall });

			var minRectDist = (GameMath.Max(constructor.GetWallPrototype(0).Area.Width,
			                                constructor.GetWallPrototype(0).Area.Height) / 2.0f) + (constructor.GetTowerPrototype().Area.Width / 2.0f);

			foreach(var node in nodes)
			{
				for(int j = 0; j < 4; ++j)
				{
					var wallPos = node.Building.GameObject.WorldPosition + (minRectDist * (Quaternion.FromAngleAxis(Angle.FromDegrees(j * 90f), Vector3.Up) * Vector3.Right));
					var zero = new Vector2(wallPos.X, wallPos.Z);
					foreach(var neighbor in nodes)
					{
						if(neighbor.Building.Area.Contains(zero))
						{
							node.Neighbors[j] = neighbor;
							break;
						}
					}
				}
			}

			return nodes;
		}

		/// <summary>
		/// Seeds only the first node carrying a GateComponent. If none carries one, nothing is
		/// marked and every node ends up in the delete list.
		/// </summary>
		private void MarkConnected(List<ConnectionNode> nodes)
		{
			foreach(var node in nodes)
			{
				if(node.Building.GetComponent<GateComponent>() != null)
				{
					node.IsConnected = true;
					break;
				}
			}

			bool modified;
			// Each pass spreads the connected flag across neighbor links. At most nodes.Count
			// passes run, and the loop stops early after a pass that changes nothing.
			for(int i = 0; i < nodes.Count; ++i)
			{
				modified = false;
				for(int j = 0; j < nodes.Count; ++j)
				{
					if(!nodes[j].IsConnected)
					{
						for(int k = 0; k < 4; ++k)
						{
							var neighbor = nodes[j].Neighbors[k];
							if(neighbor != null && neighbor.IsConnected)
							{
								nodes[j].IsConnected = true;
								modified = true;
							}
						}
					}
				}

				if(!modified)
					return;
			}
		}

		/// <summary>
		/// SetTower forces a fresh Setup, so the Setup inside CanBuildWall returns early on the
		/// cache. Directions are tried in an order shuffled with a seed from the scene's random
		/// source.
		/// </summary>
		public bool BuildRandomWall(BuildingComponent tower)
		{
			SetTower(tower);
			if(CanBuildWall(tower))
			{
				var dirs = Enumerable.Range(0, 4).Shuffle(tower.Scene.Commander.Random.Next());
				foreach(var id in dirs)
				{
					if(potentialWalls[id].IsValid)
					{
						if (potentialWalls [id].HasTrees) {
							// For a displayed candidate the tower spot is at distance zero from
							// itself, so the nearest index here and in Build is id.
							foreach (var tree in GetSalvageableToRemove(potentialWalls [id].towerPosition)) {
								tree.ProcessResources (new int[4], 0, true);
							}
						}

						Build(potentialWalls[id].towerPosition);
						return true;
					}
				}
			}

			return false;
		}
	}
}
