/*
 * Keeps a 2.5-unit pathfinding grid built from the gameplay object's attack grid, with the water
 * and placement grids refining each cell's zone, and answers reachability, path length, approach
 * and zone queries for AI agents. OnStart must run first: it finds the three grids, builds the
 * grid and the Pathfinding instance, and marks islands as stale. SetZoneArea rewrites zones at
 * runtime and raises ObstructionChangeEvent. Island connectivity is recomputed lazily on the next
 * query whose cost function allows a shortcut through it. A debug mesh of zones or islands can be
 * cycled on and redrawn when the dirty flag is set.
 */
namespace Game
{
	using System;
	using System.ComponentModel;
	using Component = Ixtarex.Engine.Component;
	using System.Diagnostics;
	using Ixtarex.Engine;
	using Ixtarex.Util;

	[Component("Game Specific/Pathfinding/Game Pathfinding", false)]
	[KeepInHeadlessMode(true)]
	public class GamePathfindingComponent : Component
	{
		/// <summary>
		/// Bit mask over zone values; zones sharing any bit with it count as connected when islands
		/// are computed.
		/// </summary>
		private const int IslandZones = 7818;

		private PlacementGridComponent placementGrid;
		private AttackGridComponent attackGrid;
		private WaterGridComponent waterGrid;
		/// <summary>
		/// Island membership function: 0 for zones sharing a bit with IslandZones, -1 (not part of
		/// any island) for the rest.
		/// </summary>
		private readonly Func<int, int> islandFunc = zone => 0 != (zone & IslandZones) ? 0 : -1;
		private Pathfinding pathfinder;
		/// <summary>
		/// Number of Ai.Zone values; the island checks test each single-bit zone 1 &lt;&lt; i below
		/// this count.
		/// </summary>
		private readonly int numZones = Enum.GetValues(typeof(Ai.Zone)).Length;
		private PathfindingGrid grid;

		private bool isInitialized;
		/// <summary>
		/// Set when a zone change may have split or joined islands; UpdateIslands clears it.
		/// </summary>
		private bool updateIslands;
		/// <summary>
		/// Set in OnStart during the attack phase so the jump point caches get built once, on the
		/// first post-update.
		/// </summary>
		private bool cacheJumpPoints;

		/// <summary>
		/// Default cost function: raw zone value 1 is rejected (-1) and every other value passes at
		/// no cost.
		/// </summary>
		private Func<int, int> onGrid = x => (x == 1 ? -1 : 0);

		public int WallPathCost { get; set; }
		public int BarricadePathCost { get; set; }

		public GamePathfindingComponent()
		{
			WallPathCost = 5;
			BarricadePathCost = 5;
		}
		[Browsable(false)]
		[DoNotSerialize]
		public float TileSize { get { return 2.5f; } }

		public PathfindingAgent CreateAgent(Vector3 position, Quaternion rotation)
		{
			return new PathfindingAgent(pathfinder, position, rotation);
		}

		public override void OnStart()
		{
			base.OnStart();
			var gameplayObj = this.Scene.GetGameplay();
			this.placementGrid = gameplayObj.GetComponent<PlacementGridComponent>();
			this.attackGrid = gameplayObj.GetComponent<AttackGridComponent>();
			this.waterGrid = gameplayObj.GetComponent<WaterGridComponent>();
			SetupPathfinder();
			updateIslands = true;
			// Jump points are only cached for the attack phase, when the four static cost
			// functions below are queried.
			this.cacheJumpPoints = this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack;
		}

		public override void OnPostUpdate()
		{
			base.OnPostUpdate();
			if(this.cacheJumpPoints)
			{
				// These four must match the static delegates callers pass, since the same
				// instances are reused everywhere.
				this.pathfinder.InitializeJumpPoints(SmallEmpty);
				this.pathfinder.InitializeJumpPoints(SmallEmptyAndThroughWalls);
				this.pathfinder.InitializeJumpPoints(LargeEmptyAndThroughWalls);
				this.pathfinder.InitializeJumpPoints(Flying);
				this.cacheJumpPoints = false;
			}
		}

		private void SetupPathfinder()
		{
			if(!isInitialized)
			{
				// Isolated islands are removed from the attack grid before it is sampled, so they
				// never become walkable cells.
				this.attackGrid.DeleteIsolatedIslands();
				int sizeI = this.attackGrid.Field.Bounds.MaxX - this.attackGrid.Field.Bounds.MinX + 1;
				int sizeJ = this.attackGrid.Field.Bounds.MaxY - this.attackGrid.Field.Bounds.MinY + 1;
				// The world area runs from the minimum tile's corner to the far edge of the
				// maximum tile, hence the + 1 on the upper bounds.
				Vector3 start = new Vector3(this.attackGrid.Field.Bounds.MinX * this.attackGrid.TileSize, 0, this.attackGrid.Field.Bounds.MinY * this.attackGrid.TileSize);
				Vector3 end = new Vector3((this.attackGrid.Field.Bounds.MaxX + 1) * this.attackGrid.TileSize, 0, (this.attackGrid.Field.Bounds.MaxY + 1) * this.attackGrid.TileSize);
				this.grid = new PathfindingGrid(start, end, TileSize);
				InitGrid(this.grid);
				this.pathfinder = new Pathfinding(this.grid);
				isInitialized = true;
			}
		}

		/// <summary>
		/// A rect that misses the grid is ignored entirely, with no event and no redraw.
		/// </summary>
		public void SetZoneArea(Rect area, Ai.Zone zone)
		{
			if(area.Overlaps(this.grid.Area))
			{
				if(!updateIslands)
				{
					// XOR gives the bits that differ between the zones already in the area and the
					// new zone; when anything differs, the new zone's bits are added.
					int deltaMask = pathfinder.GetAreaZones(area) ^ (int)zone;
					deltaMask |= deltaMask != 0 ? (int)zone : 0;
					// Islands go stale only if the change touches both an island zone and a
					// non-island zone; a change that stays inside one side cannot alter
					// connectivity. An earlier pending update is never cleared here.
					bool updateIslands = ((deltaMask & IslandZones) != 0 && (deltaMask & ~IslandZones) != 0);
					this.updateIslands = updateIslands;
				}
				this.pathfinder.SetZoneArea(area, (int)zone);
				if(ObstructionChangeEvent != null)
					ObstructionChangeEvent();
				dirty = true;
			}
		}

		/// <summary>
		/// True when pos is itself valid, or when the nearest valid position lies within range of
		/// it.
		/// </summary>
		public bool IsInRange(Vector3 pos, float range, Func<int, int> costFunc = null)
		{
			bool pointReachable = IsPositionValid(pos, costFunc ?? onGrid);
			if(pointReachable)
				return true;
			Vector3 closestTile = this.pathfinder.GetClosestValidPosition(pos, costFunc ?? onGrid);
			bool reachable = closestTile.Distance(pos) <= range;
			return reachable;
		}

		public bool IsAreaOnGrid(Rect area, Func<int, int> costFunc = null)
		{
			return this.pathfinder.IsAreaValid(area, costFunc ?? onGrid);
		}

		public bool IsOnGrid(Vector3 position)
		{
			return this.pathfinder.IsPositionAllowed(position, onGrid);
		}

		public bool IsInBounds(Vector3 position)
		{
			return this.pathfinder.IsInBounds(position);
		}

		public float ValidAreaRatio(Rect area, Func<int, int> costFunc)
		{
			return this.pathfinder.ValidAreaRatio(area, costFunc);
		}

		private void InitGrid(PathfindingGrid grid)
		{
			GridFieldBounds bounds = this.attackGrid.Field.Bounds;
			int sizeI = bounds.MaxX - bounds.MinX + 1;
			int sizeJ = bounds.MaxY - bounds.MinY + 1;
			// Number of 2.5-unit sub-tiles along one attack tile edge, rounded to an integer.
			int subTilesOnOneAttackGridTile = GameMath.RoundInt(this.attackGrid.TileSize / this.TileSize);
			for(int j = bounds.MinY; j <= bounds.MaxY; j++)
			{
				for(int i = bounds.MinX; i <= bounds.MaxX; i++)
				{
					for(int k = 0; k < subTilesOnOneAttackGridTile; k++)
					{
						for(int l = 0; l < subTilesOnOneAttackGridTile; l++)
						{
							// Each sub-tile takes its parent attack tile's zone: Empty if
							// unattackable, then Water, then Surroundings if not buildable, else
							// Open.
							Ai.Zone z = (this.attackGrid.Field[i, j] != default(Attackability) ? Ai.Zone.Open : Ai.Zone.Empty);
							if(z == Ai.Zone.Open && this.waterGrid != null && this.waterGrid.Field[i, j] == WaterStatus.Water)
								z = Ai.Zone.Water;
							else if(z == Ai.Zone.Open && this.placementGrid != null && this.placementGrid.Field[i, j] != PlacementState.Buildable)
								z = Ai.Zone.Surroundings;
							// Sub-tile indices: with 2 sub-tiles per edge, attack tile (MinX + 3,
							// MinY + 1) fills v 6..7 and u 2..3.
							int v = k + (i - bounds.MinX) * subTilesOnOneAttackGridTile;
							int u = (j - bounds.MinY) * subTilesOnOneAttackGridTile + l;
							grid.SetTileZone(v, u, (int)z);
						}
					}
				}
			}
			dirty = true;
		}

		/// <summary>
		/// The island pre-check applies only when costFunc rejects every zone that lies outside
		/// islands, so different islands prove the target unreachable.
		/// </summary>
		public bool IsReachable(Vector3 from, Vector3 to, Func<int, int> costFunc, float maxDistance = float.MaxValue)
		{
			if(NeedToBeOnSameIsland(costFunc))
			{
				UpdateIslands();
				if(!this.pathfinder.IsOnSameIsland(from, to))
					return false;
				// Islands ignore distance, so the shortcut to true is taken only without a
				// distance limit and when costFunc accepts every island zone.
				if(maxDistance == float.MaxValue && this.IslandTestIsEnough(costFunc))
					return true;
			}
			return pathfinder.IsReachable(from, to, costFunc, maxDistance);
		}

		public bool IsAreaReachable(Vector3 from, Rect area, Func<int, int> costFunc, float maxDistance = float.MaxValue)
		{
			bool shouldConsiderIsland = NeedToBeOnSameIsland(costFunc);
			if(shouldConsiderIsland)
			{
				UpdateIslands();
				if(!this.pathfinder.IsOnSameIsland(from, area))
					return false;
				if(maxDistance == float.MaxValue && this.IslandTestIsEnough(costFunc))
					return true;
			}
			return pathfinder.IsAreaReachable(from, area, costFunc, maxDistance, shouldConsiderIsland);
		}

		/// <summary>
		/// Computes a path, then reports whether any of the obstacles zone bits lies along it; the
		/// obstacle position is discarded.
		/// </summary>
		public bool IsPathBlocked(Vector3 from, Vector3 to, Func<int, int> costFunc, Ai.Zone obstacles)
		{
			Pathfinding.Path path = new Pathfinding.Path();
			pathfinder.ComputePath(from, to, path, costFunc);
			Vector3 obstacle;
			return pathfinder.FirstObstaclePosition(path, out obstacle, (int)obstacles);
		}

		public Vector3 ClosestValidPosition(Vector3 pos, Func<int, int> costFunc)
		{
			return pathfinder.GetClosestValidPosition(pos, costFunc);
		}

		public bool IsPositionValid(Vector3 pos, Func<int, int> costFunc)
		{
			return pathfinder.IsPositionAllowed(pos, costFunc);
		}

		public bool IsWakable(Vector3 from, Vector3 to, Func<int, int> costFunc)
		{
			return pathfinder.IsLineWakable(from, to, costFunc);
		}

		/// <summary>
		/// Returns -1 when an island check proves the points are disconnected; otherwise the
		/// pathfinder's result.
		/// </summary>
		public float PathLength(Vector3 from, Vector3 to, Func<int, int> costFunc, float maxDistance = float.MaxValue)
		{
			if(NeedToBeOnSameIsland(costFunc))
			{
				UpdateIslands();
				if(!this.pathfinder.IsOnSameIsland(from, to))
					return -1;
			}
			return pathfinder.PathLength(from, to, costFunc, maxDistance);
		}

		/// <summary>
		/// Gives a point approachDist short of the target along the path. For example, with a
		/// 20-unit path and approachDist 5 it takes Lerp(0.75). It returns from if from is already
		/// within range, the path is shorter than approachDist, or the target is unreachable.
		/// </summary>
		public Vector3 GetApproachPosition(Vector3 from, Vector3 to, float approachDist, Func<int, int> costFunc)
		{
			if(from.Distance(to) < approachDist)
				return from;
			Pathfinding.Path path = new Pathfinding.Path();
			if(this.pathfinder.ComputePath(from, to, path, costFunc) == Pathfinding.Reachability.Reachable)
			{
				Polyline3 pathLine = this.pathfinder.GetPathLine(path);
				float pathLength = pathLine.Length;
				if(pathLength < approachDist)
					return from;
				return pathLine.Lerp(1f - (approachDist / pathLength));
			}
			return from;
		}

		public bool IsWater(Vector3 position)
		{
			// Exact equality: a tile holding water together with other zone bits is not counted,
			// unlike IsZone which tests for any shared bit.
			return this.pathfinder.GetZoneAt(position) == (int)Ai.Zone.Water;
		}

		public bool IsZone(Vector3 position, Ai.Zone zone)
		{
			return (this.pathfinder.GetZoneAt(position) & (int)zone) != 0;
		}

		/// <summary>
		/// Recomputes islands only when a zone change marked them stale, and flags the debug mesh
		/// for a redraw.
		/// </summary>
		private void UpdateIslands()
		{
			if(this.updateIslands)
			{
				this.pathfinder.UpdateIslands(this.islandFunc);
				updateIslands = false;
				dirty = true;
			}
		}

		/// <summary>
		/// True if every single-bit zone the island function rejects is also rejected by costFunc.
		/// </summary>
		private bool NeedToBeOnSameIsland(Func<int, int> costFunc)
		{
			for(int i = 0; i < numZones; ++i)
			{
				int zone = 1 << i;
				if(islandFunc(zone) == -1 && costFunc(zone) != -1)
					return false;
			}
			return true;
		}

		/// <summary>
		/// True if costFunc accepts every single-bit zone the island function accepts, so any path
		/// inside an island is walkable for it.
		/// </summary>
		private bool IslandTestIsEnough(Func<int, int> costFunc)
		{
			for(int i = 0; i < numZones; ++i)
			{
				int zone = 1 << i;
				if(islandFunc(zone) != -1 && costFunc(zone) == -1)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns -1 for impassable, 0 for free, or the given cost. The switch matches exact zone
		/// values, so a value combining several bits, or one not listed, returns -1.
		/// </summary>
		public static Func<int, int> MakeCostFunc(int narrowCost, int wallCost, int buildingCost, int wallTowerCost, int barricadeCost)
		{
			return z =>
				{
					switch(z)
					{
						case (int)Ai.Zone.Open:
						case (int)Ai.Zone.Surroundings:
						case (int)Ai.Zone.Water:
						case (int)Ai.Zone.HighBuilding:
							return 0;
						case (int)Ai.Zone.Empty:
						case (int)Ai.Zone.Obstructed:
						case (int)Ai.Zone.Trap:
							return -1;
						case (int)Ai.Zone.Narrow:
							return narrowCost;
						case (int)Ai.Zone.Wall:
							return wallCost;
						case (int)Ai.Zone.WallDamaged:
							// Damaged walls cost half the wall cost and almost destroyed ones a quarter,
							// at least 1 while walls are passable. For example wallCost 5 gives 2 and 1;
							// 0 or -1 is passed through.
							return (wallCost > 0) ? GameMath.Max(wallCost / 2, 1) : wallCost;
						case (int)Ai.Zone.WallAlmostDestroyed:
							return (wallCost > 0) ? GameMath.Max(wallCost / 4, 1) : wallCost;
						case (int)Ai.Zone.Building:
						case (int)Ai.Zone.Resources:
							return buildingCost;
						case (int)Ai.Zone.WallTower:
							return wallTowerCost;
						case (int)Ai.Zone.Barricade:
							return barricadeCost;
					}
					return -1;
				};
		}

		public static Func<int, int> MakeFlyingCostFunc()
		{
			return z =>
				{
					switch(z)
					{
						case (int)Ai.Zone.Empty:
						case (int)Ai.Zone.Obstructed:
							return -1;
					}
					return 0;
				};
		}

		/// <summary>
		/// Small variants pass narrow zones and Large ones block them; the ThroughWalls variants
		/// make walls and barricades free while buildings and wall towers stay blocked.
		/// </summary>
		public static readonly Func<int, int> SmallEmpty = MakeCostFunc(0, -1, -1, -1, -1);
		public static readonly Func<int, int> LargeEmpty = MakeCostFunc(-1, -1, -1, -1, -1);
		public static readonly Func<int, int> SmallEmptyAndThroughWalls = MakeCostFunc(0, 0, -1, -1, 0);
		public static readonly Func<int, int> LargeEmptyAndThroughWalls = MakeCostFunc(-1, 0, -1, -1, 0);
		public static readonly Func<int, int> Flying = MakeFlyingCostFunc();

		[Browsable(false)]
		[DoNotSerialize]
		public bool ShowPathfinder
		{
			get;
			set;
		}

		private bool showGrid = false;
		private bool showIslands = false;
		private int state = 0;
		private bool dirty = true;
		private GridMeshComponent debugMesh;

		public void TogglePathfindingAndIslandGrids()
		{
			// Cycles 0 -> 1 -> 2 -> 0: off, zone view, island view. The mesh object is created on
			// entering state 1 and destroyed on returning to 0.
			state = (state + 1) % 3;
			switch(state)
			{
				case 0:
					if(this.debugMesh != null)
						this.debugMesh.GameObject.Destroy();
					this.debugMesh = null;
					showGrid = false;
					break;
				case 1:
					var go = this.Scene.Root.AddGameObject(name: "AiMesh");
					this.debugMesh = go.AddComponent<GridMeshComponent>();
					showIslands = false;
					RebuildMesh();
					showGrid = true;
					break;
				case 2:
					showIslands = true;
					RebuildMesh();
					break;
			}
		}

		/// <summary>
		/// Zone view indexes this by log2 of the zone value, so single-bit zones up to 1 &lt;&lt;
		/// 14 each get a color; island view uses the island id's absolute value modulo the 15
		/// entries.
		/// </summary>
		private Color[] zoneColors = { Color.Green, Color.Black, Color.White, Color.Red, Color.Orange,
			Color.Yellow, Color.Cyan, Color.Magenta, Color.Blue, Color.Grey, Color.Purple, Color.Maroon, Color.Navy,
			Color.Olive, Color.Pink };

		public override void OnUpdate()
		{
			base.OnUpdate();
			if(this.Scene.Headless)
				return;

			if(ShowPathfinder)
				this.pathfinder.RenderDebug();
			// showGrid stays true in the island state, so stale island data is redrawn there as
			// well.
			if(dirty && showGrid)
				RebuildMesh();
		}

		private void RebuildMesh()
		{
			if(this.debugMesh == null)
				return;
			// Tile centers come from TileToWorldPosition, so the mesh starts half a tile before
			// the center of tile (0, 0).
			this.debugMesh.Area = new Rect(this.grid.TileToWorldPosition(0, 0).X - this.grid.TileSize / 2, this.grid.TileToWorldPosition(0, 0).Z - this.grid.TileSize / 2, this.grid.TileSize * this.grid.SizeI, this.grid.TileSize * this.grid.SizeJ);
			this.debugMesh.TileSize = this.grid.TileSize;
			if(!showIslands)
				this.debugMesh.RebuildMesh((i, j) => { return this.grid.GetTileZone(i, j) > 0 ? zoneColors[GameMath.RoundInt(GameMath.Log(this.grid.GetTileZone(i, j)) / GameMath.Log(2))] : Color.Clear; });
			else
				this.debugMesh.RebuildMesh((i, j) => { return zoneColors[GameMath.Abs(pathfinder.GetIsland(i, j)) % zoneColors.Length]; });
			dirty = false;
		}

		public override void OnEditorUpdate()
		{
			base.OnEditorUpdate();
			if(!isInitialized)
			{
				// In the editor the grid is not built, so this looks up the attack grid here and
				// draws its isolated islands instead.
				attackGrid = attackGrid ?? this.Scene.GetGameplay().GetComponent<AttackGridComponent>();
				if(attackGrid != null)
					attackGrid.DrawIsolatedIslands();
			}
		}

		/// <summary>
		/// Runs one query with walls blocked and one with walls and barricades at the configured
		/// costs, reading LastQueryCost after each.
		/// </summary>
		public void Benchmark(Vector3 start, Vector3 end)
		{
			Pathfinding.Path path = new Pathfinding.Path();
			pathfinder.ComputePath(start, end, path, MakeCostFunc(0, -1, -1, -1, -1));
			int cost = pathfinder.LastQueryCost;
			path = new Pathfinding.Path();
			pathfinder.ComputePath(start, end, path, MakeCostFunc(0, this.WallPathCost, -1, -1, this.BarricadePathCost));
			cost = pathfinder.LastQueryCost;
		}

		/// <summary>
		/// Times 1000 queries with narrow cost 1 before any jump points are built, then builds jump
		/// points and times 1000 queries with narrow cost 0.
		/// </summary>
		public void BenchmarkPerformance(Vector3 start, Vector3 end)
		{
			Stopwatch stopWatch = new Stopwatch();
			stopWatch.Start();
			for(int i = 0; i < 1000; i++)
			{
				Pathfinding.Path path = new Pathfinding.Path();
				pathfinder.ComputePath(start, end, path, MakeCostFunc(1, -1, -1, -1, -1));
			}
			stopWatch.Stop();
			stopWatch.Reset();
			pathfinder.InitializeJumpPoints(MakeCostFunc(0, -1, -1, -1, -1));

			stopWatch.Start();
			for(int i = 0; i < 1000; i++)
			{
				Pathfinding.Path path = new Pathfinding.Path();
				pathfinder.ComputePath(start, end, path, MakeCostFunc(0, -1, -1, -1, -1));
			}
			stopWatch.Stop();
		}

		public void UpdateIslandsPerformance()
		{
			Stopwatch stopWatch = new Stopwatch();
			stopWatch.Start();
			for(int i = 0; i < 1000; i++)
			{
				pathfinder.UpdateIslands(islandFunc);
			}
			stopWatch.Stop();
		}

		/// <summary>
		/// Raised after each SetZoneArea call that overlaps the grid.
		/// </summary>
		public event Action ObstructionChangeEvent;

		public Rect Area
		{
			get
			{
				return this.pathfinder.Area;
			}
		}

		public void StartTrackingChanges()
		{
			this.pathfinder.StartTrackingChanges();
		}

		public void StopTrackingChanges()
		{
			this.pathfinder.StopTrackingChanges();
		}

		public void SaveTrackingChanges(string fileName)
		{
			this.pathfinder.SaveTrackingChanges(fileName);
		}
	}
}
