/*
 * Precomputes approximate walking distances on a coarse 20-unit grid laid over the attack grid. A
 * coarse tile is open when any attack tile it covers is CanAttack. AddAreaOfInterest fills one row
 * of squared distances per tile it covers, and it must be called before FinishCreate, which drops
 * the grid and pathfinder and keeps only the distance rows. ApproximateWalkingDistanceSq then
 * answers from those rows, falling back to the straight-line squared distance.
 */
namespace Game
{
	using System;
	using Ixtarex.Engine;

	class WalkingDistanceApproximator
	{
		/// <summary>
		/// Tile pairs at least 500 units apart skip pathfinding and use straight-line distance.
		/// </summary>
		private const float MaxDistSq = 500f * 500f;
		private const int OpenZone = 1;
		private const int UnreachableZone = 0;
		private Func<int, int> costFunc = x => x == OpenZone ? 0 : -1;

		/// <summary>
		/// Reads false and ignores writes when no debug mesh was created, which is the case outside
		/// the editor's attack phase.
		/// </summary>
		public bool ShowDebugMesh { get { if(this.debugMesh != null) return debugMesh.GameObject.Enabled; return false; } set { if(this.debugMesh != null) debugMesh.GameObject.Enabled = value; } }

		public WalkingDistanceApproximator(AttackGridComponent attackGrid)
		{
			var gridBounds = attackGrid.Field.Bounds;
			this.origin = new Vector3(gridBounds.MinX * attackGrid.TileSize, 0, gridBounds.MinY * attackGrid.TileSize);
			Vector3 end = new Vector3((gridBounds.MaxX + 1) * attackGrid.TileSize, 0, (gridBounds.MaxY + 1) * attackGrid.TileSize);
			this.grid = new PathfindingGrid(origin, end, TileSize);
			this.SizeI = grid.SizeI;
			this.NumTiles = grid.SizeI * grid.SizeJ;
			int sizeI = gridBounds.MaxX - gridBounds.MinX + 1;
			int sizeJ = gridBounds.MaxY - gridBounds.MinY + 1;
			int tminX = gridBounds.MinX;
			int tminY = gridBounds.MinY;

			// Number of attack tiles per coarse tile edge, rounded.
			int subTilesOnOneAttackGridTile = GameMath.RoundInt(TileSize / attackGrid.TileSize);
			for(int j = 0; j < grid.SizeI; j++)
			{
				for(int i = 0; i < grid.SizeJ; i++)
				{
					bool canBeReachedFromInside = false;
					for(int k = 0; k < subTilesOnOneAttackGridTile; k++)
						for(int l = 0; l < subTilesOnOneAttackGridTile; l++)
							if(attackGrid.Field[tminX + j * subTilesOnOneAttackGridTile + k, tminY + i * subTilesOnOneAttackGridTile + l] == Attackability.CanAttack)
							{
								canBeReachedFromInside = true;
								// The break leaves only the inner loop; the flag is already set,
								// so the remaining checks do not change the result.
								break;
							}
					grid.SetTileZone(j, i, (canBeReachedFromInside) ? OpenZone : UnreachableZone);
				}
			}
			this.pathfinding = new Pathfinding(grid);
			this.distancesSq = new float[NumTiles][];
			// Pairs closer than 40 units, 1600 squared, skip the table.
			this.MinDistSq = 40 * 40;
		}

		public void AddAreaOfInterest(Rect area)
		{
			PathfindingGrid.Indices start = grid.WorldToTilePosition(new Vector3(area.X, 0, area.Y));
			PathfindingGrid.Indices end = grid.WorldToTilePosition(new Vector3(area.X + area.Width, 0, area.Y + area.Height));
			// Areas entirely off the grid add nothing; partly covering ones are clamped to it.
			if(grid.IsOnGrid(start, end))
			{
				start = grid.ClampToGrid(start);
				end = grid.ClampToGrid(end);
				for(int i = start.i; i <= end.i; i++)
				{
					for(int j = start.j; j <= end.j; j++)
						this.ComputeTileDistances(i, j);
				}
			}
		}

		public void FinishCreate(Scene scene)
		{
			if(MainLoop.IsEditor && !scene.Headless && scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
				this.CreateDebugMesh(scene);
			this.grid = null;
			this.pathfinding = null;
		}

		/// <summary>
		/// Row layout: -1 means the straight line is clear or too long, so use straight-line
		/// distance; float.MaxValue means either tile is not open; otherwise it holds the squared
		/// path length. A row already present is not recomputed, and an existing row for the target
		/// is reused by symmetry.
		/// </summary>
		private void ComputeTileDistances(int i, int j)
		{
			int index = i + SizeI * j;
			if(distancesSq[index] != null)
				return;

			Vector3 currentPos = grid.TileToWorldPosition(i, j);
			distancesSq[index] = new float[NumTiles];
			for(int ii = 0; ii < grid.SizeI; ii++)
			{
				for(int jj = 0; jj < grid.SizeJ; jj++)
				{
					int target = ii + jj * SizeI;
					if(index == target)
						continue;
					Vector3 targetPos = grid.TileToWorldPosition(ii, jj);
					if(grid.GetTileZone(i, j) == OpenZone && grid.GetTileZone(ii, jj) == OpenZone)
					{
						if(distancesSq[target] != null)
							distancesSq[index][target] = distancesSq[target][index];
						else if(currentPos.DistanceSq(targetPos) >= MaxDistSq || pathfinding.IsPathClear(currentPos, targetPos, costFunc))
							distancesSq[index][target] = -1;
						else
							distancesSq[index][target] = GameMath.Pow(pathfinding.PathLength(currentPos, targetPos, costFunc, float.MaxValue), 2);
					}
					else
					{
						distancesSq[index][target] = float.MaxValue;
					}
				}
			}
		}

		public float ApproximateWalkingDistanceSq(Vector3 from, Vector3 to)
		{
			// For example, points 30 apart give 900, below 1600, and return 900 directly.
			float currentDistSq = to.DistanceSq(from);
			if(currentDistSq < MinDistSq)
				return currentDistSq;

			int fromI = (int)((from.X - origin.X) / TileSize);
			int fromJ = (int)((from.Z - origin.Z) / TileSize);
			int toI = (int)((to.X - origin.X) / TileSize);
			int toJ = (int)((to.Z - origin.Z) / TileSize);
			int fromIndex = fromI + fromJ * SizeI;
			int toIndex = toI + toJ * SizeI;
			
			// The target's row is checked first, then the source's. Non-positive entries (-1, or
			// the unset 0 for the same tile) fall back to the straight-line value.
			if(distancesSq[toIndex] != null)
			{
				var res = distancesSq[toIndex][fromIndex];
				return res > 0 ? res : currentDistSq;
			}
			if(distancesSq[fromIndex] != null)
			{
				var res = distancesSq[fromIndex][toIndex];
				return res > 0 ? res : currentDistSq;
			}
			return currentDistSq;
		}

		private const float TileSize = 20;

		private readonly float[][] distancesSq;
		private readonly Vector3 origin;
		readonly int SizeI;
		readonly int NumTiles;
		readonly float MinDistSq;
		private PathfindingGrid grid;
		private Pathfinding pathfinding;
		private GridMeshComponent debugMesh;

		private void CreateDebugMesh(Scene scene)
		{
			var go = scene.Root.AddGameObject(name: "WalkableMesh");
			this.debugMesh = go.AddComponent<GridMeshComponent>();
			this.debugMesh.Area = new Rect(origin.X, origin.Z, SizeI * TileSize, NumTiles / SizeI * TileSize);
			this.debugMesh.TileSize = TileSize;
			this.debugMesh.RebuildMesh((i, j) => grid.GetTile(i, j).Zone == OpenZone ? (distancesSq[i + j * SizeI] == null ? new Color(0, 1f, 0, 0.5f) : new Color(0f, 0, 1, 0.5f)) : new Color(1f, 0f, 0, 0.5f));
			((Component)this.debugMesh).GameObject.Enabled = false;
		}
	}
}
