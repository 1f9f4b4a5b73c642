/*
 * Finds paths across the tiles of a PathfindingGrid and answers zone and area queries about them.
 * A search uses A* with an octile heuristic, or jump point search when every zone bit either costs
 * nothing or is blocked. Jump point search reads per-row and per-column jump point lists, which
 * are kept separately for each walkable zone mask. Each query converts world positions to tile
 * indices and runs ComputePathNode, which reuses a fixed pool of PathNode objects stamped per
 * request and orders open nodes in an array-backed binary min-heap. The search leaves a
 * PreviousNode chain that ComputePath turns into a Path. SetZoneArea rewrites tile zones and marks
 * jump point areas dirty, and those areas are rebuilt at the start of the next jump point search
 * for that mask.
 */
#nullable enable

using Ixtarex.Logs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Indices = Ixtarex.Engine.PathfindingGrid.Indices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// All search state lives in instance fields: the node pool, the heap, the request stamp, the
    /// neighbour scratch buffer and the current jump point data. One instance therefore runs one
    /// search at a time, and each new search reinitialises the nodes handed out by the previous
    /// one.
    /// </summary>
    public class Pathfinding
    {
        public class ChangesKeeper
        {
            public bool IsTrackingChanges { get; set; }

            public PathfindingGrid.Tile[]? StartGrid { get; set; }

            public PathfindingGrid? Grid { get; set; }

            private List<List<Node>> Nodes { get; set; }

            public ChangesKeeper()
            {
                Reset();
            }

            private void Reset()
            {
            }

            public void StartTrackingChanges(PathfindingGrid grid)
            {
            }

            public void StopTrackingChanges()
            {
            }

            public void TrackChange(PathfindingGrid.Indices start, PathfindingGrid.Indices stop, int newZone)
            {
            }

            public bool SaveToFile(string fileName)
            {
                return true;
            }

            /// <summary>
            /// Writes the selector's value for every node in list listIndex, separated by ';' with
            /// no trailing separator. Values 3, 5 and 7 give "3;5;7", and an empty list writes
            /// nothing. The loop stops one short of the end so that the last element can be written
            /// without a separator.
            /// </summary>
            private void WriteNodeList(StreamWriter sw, int listIndex, Func<Node, int> selector)
            {
                int i = 0;

                for (; i < Nodes[listIndex].Count - 1; i++)
                {
                    sw.Write(selector(Nodes[listIndex][i]) + ";");
                }

                if (Nodes[listIndex].Count > 0)
                    sw.Write(selector(Nodes[listIndex][i]));
            }

            public class Node
            {
                public int Index { get; set; }

                public int FromZone { get; set; }

                public int ToZone { get; set; }
            }
        }

        /// <summary>
        /// Holds the nodes in order from start to end, as filled by ComputePath. The nodes belong
        /// to the Pathfinding pool, so the next search on the same instance overwrites their
        /// coordinates and costs. Read or copy positions before issuing another query.
        /// </summary>
        public class Path
        {
            public int NumNodes => Nodes.Count;

            public List<Pathfinding.PathNode> Nodes = new List<Pathfinding.PathNode>(16);

            public void Reset()
            {
                Nodes.Clear();
            }
        }

        /// <summary>
        /// Result of a search. Reachable means the exact end tile was reached. CloselyReachable
        /// means a nearby valid tile was reached in place of a blocked or off-grid end tile.
        /// Approachable means the search stopped at some node with a better heuristic than the
        /// start. Unreachable means the start or end was invalid, or no node improved on the start.
        /// </summary>
        public enum Reachability
        {
            Unreachable,
            Approachable,
            Reachable,
            CloselyReachable
        }

        /// <summary>
        /// Search record for one tile, reused across searches. i and j are the tile coordinates,
        /// GridIndex is j * SizeI + i, and RequestStamp ties the record to the search that last
        /// initialised it.
        /// </summary>
        public class PathNode
        {
            /// <summary>
            /// NotInvestigated, Potential and Investigated drive the search itself. Path, PathStart
            /// and PathClear are only written afterwards by ComputePath and FindFarthestClearNode,
            /// and RenderDebug uses them to pick colours.
            /// </summary>
            public enum SearchStatus
            {
                NotInvestigated = 0,
                Potential = 1,
                Investigated = 2,
                Path = 3,
                PathStart = 4,
                PathClear = 5
            }

            public PathNode? PreviousNode;
            public PathfindingGrid.Tile Tile;
            public int RequestStamp;
            /// <summary>
            /// Slot of this node in _potentialNodes while it is Potential. BubbleUp and SiftDown
            /// keep it in sync, so a node whose cost drops can be moved up from where it sits.
            /// </summary>
            public int PotentialNodesIndex;
            public int GridIndex;
            public int i;
            public int j;
            public SearchStatus Status;
            /// <summary>
            /// Heap key, the sum of CurrentCost and RemainingCost. The two property setters keep it
            /// up to date.
            /// </summary>
            public int TotalCost;
            private int currentCost;
            private int remainingCost;
            /// <summary>
            /// World distance accumulated from the start node. It is compared against maxDistance
            /// to stop a search from spreading too far.
            /// </summary>
            public float Distance;

            /// <summary>
            /// Setting either cost recomputes TotalCost from both parts. For example, CurrentCost
            /// 24 with RemainingCost 50 gives TotalCost 74.
            /// </summary>
            public int CurrentCost
            {
                get { return currentCost; }
                set
                {
                    currentCost = value;
                    TotalCost = value + remainingCost;
                }
            }

            public int RemainingCost
            {
                get { return remainingCost; }
                set
                {
                    remainingCost = value;
                    TotalCost = currentCost + value;
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Reset(int requestId, int i, int j, PathfindingGrid.Tile tile)
            {
                RequestStamp = requestId;
                PreviousNode = null;
                currentCost = 0;
                remainingCost = 0;
                TotalCost = 0;
                Distance = 0f;
                this.i = i;
                this.j = j;
                this.Tile = tile;
                Status = SearchStatus.NotInvestigated;
            }
        }

        /// <summary>
        /// Costs are in tenths of a tile, and 14 approximates 10 times the square root of two for a
        /// diagonal step. This is why other code converts costs to world units by multiplying by
        /// TileSize / 10.
        /// </summary>
        private const int CostOneTile = 10;
        private const int CostOneTileDiagonal = 14;

        public int LifetimeQueryCost => _lifetimeNumInvestigatedNodes;
        public int LastQueryCost => _numInvestigatedNodes;

        /// <summary>
        /// Caps both the size of the node pool and the number of nodes a single search may expand.
        /// </summary>
        readonly int MaxInvestigatedNodes;

        const int NumGridNodeMax = 6000;

        /// <summary>
        /// Pool of node records shared by every search. Slots are handed out in order from
        /// _nextPooledNode.
        /// </summary>
        readonly PathNode[] _gridNodes = default!;
        /// <summary>
        /// Maps each grid index to the pool slot last used for that tile. It is never cleared, so
        /// GetNode checks GridIndex and RequestStamp before trusting an entry.
        /// </summary>
        readonly int[] _pooledNodeMap = default!;

        /// <summary>
        /// Open list, stored as a binary min-heap on TotalCost. It holds at most one entry per
        /// pooled node, so its capacity equals the pool size.
        /// </summary>
        readonly PathNode[] _potentialNodes = default!;
        int _numPotentialNodes;

        /// <summary>
        /// Incremented by every ResetSearch. A pooled node whose stamp differs is treated as free,
        /// which avoids clearing the pool between searches.
        /// </summary>
        int _requestStamp;
        int _numInvestigatedNodes;
        int _lifetimeNumInvestigatedNodes;
        /// <summary>
        /// Scratch buffer filled by IdentifySuccessors, indexed the same way as neighborOffsets.
        /// </summary>
        private readonly bool[] neighborWalkability = new bool[8];
        /// <summary>
        /// The eight neighbours in rotational order: even indices are orthogonal and odd indices
        /// diagonal. The indices one before and one after a diagonal are its two orthogonal
        /// components (index 1 is (-1,1), next to 0 = (-1,0) and 2 = (0,1)), and index plus 4 is
        /// the opposite direction.
        /// </summary>
        readonly Indices[] neighborOffsets = new Indices[8]
        {
            new Indices(-1, 0),
            new Indices(-1, 1),
            new Indices(0, 1),
            new Indices(1, 1),
            new Indices(1, 0),
            new Indices(1, -1),
            new Indices(0, -1),
            new Indices(-1, -1)
        };

        int _nextPooledNode;
        PathfindingGrid _grid;

        ChangesKeeper _changesKeeper;

        /// <summary>
        /// For a 100 by 100 grid the cap is min(10000, 6000) = 6000, so the map gets 10000 entries
        /// while the pool and heap get 6000. ResetSearch raises the stamp to 1, so freshly built
        /// nodes with stamp 0 never pass GetNode's check.
        /// </summary>
        public Pathfinding(PathfindingGrid grid)
        {
            _grid = grid;
            _changesKeeper = new ChangesKeeper();
            int gridSize = _grid.SizeI * grid.SizeJ;
            MaxInvestigatedNodes = GameMath.Min(gridSize, NumGridNodeMax);
            _pooledNodeMap = new int[gridSize];
            _potentialNodes = new PathNode[MaxInvestigatedNodes];
            _gridNodes = new PathNode[MaxInvestigatedNodes];

            for (int i = 0; i < _gridNodes.Length; i++)
            {
                _gridNodes[i] = new PathNode();
            }

            ResetSearch();
        }

        /// <summary>
        /// Runs a search between the tiles under the two positions. When a path object is given, it
        /// is refilled from the resulting chain. The reachability is returned even when no path is
        /// built, and on Approachable the path leads to the best node found rather than to the end.
        /// </summary>
        public Reachability ComputePath(Vector3 startPos, Vector3 endPos, Path? path, Func<int, int> costFunc, float maxDistance = float.MaxValue)
        {
            Indices startIndices = _grid.WorldToTilePosition(startPos);
            Indices endIndices = _grid.WorldToTilePosition(endPos);

            Reachability reachability = ComputePathNode(startIndices.i, startIndices.j, endIndices.i, endIndices.j, out PathNode? lastNode, costFunc, maxDistance);

            if (path != null)
            {
                path.Reset();

                // Follows PreviousNode back from the last node. Only the start node has a null
                // PreviousNode, so every node except the start is tagged Path.
                while (lastNode != null && lastNode.PreviousNode != null)
                {
                    lastNode.Status = PathNode.SearchStatus.Path;
                    path.Nodes.Add(lastNode);
                    lastNode = lastNode.PreviousNode;
                }
                if (lastNode != null)
                {
                    lastNode.Status = PathNode.SearchStatus.PathStart;
                    path.Nodes.Add(lastNode);
                }

                // The nodes were collected end-first, so the list is reversed to run from start to
                // end.
                path.Nodes.Reverse();
            }

            return reachability;
        }

        /// <summary>
        /// Walks the grid from start toward end with the tile walker. Start is moved to the centre
        /// of the tile where the walk stopped. Two positions on the same tile count as clear
        /// without walking.
        /// </summary>
        private bool WalkTiles(ref Vector3 start, Vector3 end, bool considerFirstTile, Func<int, int> costFunc)
        {
            Indices startIndices = _grid.WorldToTilePosition(start);
            Indices endIndices = _grid.WorldToTilePosition(end);

            if (startIndices.i == endIndices.i && startIndices.j == endIndices.j)
            {
                return true;
            }

            bool clear = _grid.WalkTiles(ref startIndices.i, ref startIndices.j, endIndices.i, endIndices.j, considerFirstTile, costFunc);

            start = _grid.TileToWorldPosition(startIndices.i, startIndices.j);

            return clear;
        }

        /// <summary>
        /// The walk runs from end back toward start, excluding its first tile. The moved copy of
        /// end is discarded, and only the clear flag is returned.
        /// </summary>
        public bool IsPathClear(Vector3 start, Vector3 end, Func<int, int> costFunc)
        {
            if (!IsInBounds(end))
            {
                return false;
            }

            return WalkTiles(ref end, start, false, costFunc);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsInBounds(Vector3 p)
        {
            Indices indices = _grid.WorldToTilePosition(p);
            return _grid.IsInBounds(indices.i, indices.j);
        }

        /// <summary>
        /// Returns the farthest node, scanning forward from index 1, that has a clear straight walk
        /// from pos. Nodes[1] is returned and tagged PathClear even if that first test fails, and a
        /// one-node path returns its only node.
        /// </summary>
        public PathNode? FindFarthestClearNode(Vector3 pos, Path path, Func<int, int> costFunc)
        {
            if (path.NumNodes == 0) return null;

            if (path.NumNodes == 1) return path.Nodes[0];

            PathNode? farthestClearNode = path.Nodes[1];
            farthestClearNode.Status = PathNode.SearchStatus.PathClear;

            for (int i = 1; i < path.NumNodes; i++)
            {
                PathNode node = path.Nodes[i];
                if (!IsPathClear(pos, GetNodePosition(node), costFunc))
                {
                    break;
                }

                farthestClearNode = node;
                farthestClearNode.Status = PathNode.SearchStatus.PathClear;
            }

            return farthestClearNode;
        }

        /// <summary>
        /// Converts the last node's TotalCost from tenths of a tile to world units and truncates. A
        /// cost of 24 (one straight step plus one diagonal) with TileSize 2 gives 24 * 2 / 10 =
        /// 4.8, which becomes 4. When the path ends at a best node instead of the target, that
        /// node's remaining estimate is included.
        /// </summary>
        public int GetPathLength(Path path)
        {
            if (path.NumNodes > 0)
            {
                return (int)(path.Nodes[path.NumNodes - 1].TotalCost * _grid.TileSize / 10f);
            }
            return 0;
        }

        /// <summary>
        /// Builds a polyline through the tile centres of the path nodes, in path order.
        /// </summary>
        public Polyline3 GetPathLine(Path path)
        {
            Polyline3 line = new Polyline3(path.Nodes.Count);
            foreach (PathNode node in path.Nodes)
            {
                line.AddVertex(_grid.TileToWorldPosition(node.i, node.j));
            }
            return line;
        }

        /// <summary>
        /// Returns the first tile whose zone shares a bit with obstacleZones, tracing tile by tile
        /// along each segment between consecutive nodes. Jump point paths can have nodes several
        /// tiles apart, which is why the intermediate tiles matter.
        /// </summary>
        public bool FirstObstaclePosition(Path path, out Vector3 pos, int obstacleZones)
        {
            for (int i = 0; i < path.NumNodes; ++i)
            {
                if (i == path.NumNodes - 1)
                {
                    if ((path.Nodes[i].Tile.Zone & obstacleZones) != 0)
                    {
                        pos = GetNodePosition(path.Nodes[i]);
                        return true;
                    }
                }
                else
                {
                    // Each segment is stepped with a per-axis step of -1, 0 or +1 for
                    // max(|deltaI|, |deltaJ|) steps. This traces the segment exactly when it is
                    // straight or at 45 degrees. The end tile of a segment is checked as the start
                    // of the next one, or by the last-node branch above.
                    int deltaI = path.Nodes[i + 1].i - path.Nodes[i].i;
                    int deltaJ = path.Nodes[i + 1].j - path.Nodes[i].j;
                    int stepI = deltaI > 0 ? 1 : (deltaI < 0 ? -1 : 0);
                    int stepJ = deltaJ > 0 ? 1 : (deltaJ < 0 ? -1 : 0);
                    int steps = GameMath.Max(GameMath.Abs(deltaI), GameMath.Abs(deltaJ));
                    for (int j = 0; j < steps; j++)
                    {
                        if ((_grid.GetTileZone(path.Nodes[i].i + j * stepI, path.Nodes[i].j + j * stepJ) & obstacleZones) != 0)
                        {
                            pos = _grid.TileToWorldPosition(path.Nodes[i].i + j * stepI, path.Nodes[i].j + j * stepJ);
                            return true;
                        }
                    }
                }
            }

            pos = Vector3.Zero;
            return false;
        }

        public Vector3 GetNodePosition(PathNode node)
        {
            return _grid.TileToWorldPosition(node.i, node.j);
        }

        public float GetTileY(Vector3 pos)
        {
            Indices start = _grid.WorldToTilePosition(pos);
            return _grid.GetTileY(start.i, start.j);
        }

        /// <summary>
        /// Octile distance in cost units, scaled by overestimationMultiplier. From (0,0) to (3,5),
        /// dx is 3 and dy is 5, giving (5-3)*10 + 3*14 = 62. With 1.25 that becomes 77.5, truncated
        /// to 77. A multiplier above 1 favours nodes near the target over strictly least-cost
        /// order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int EstimateCost(int starti, int startj, int endi, int endj, float overestimationMultiplier = 1f)
        {
            int dx = GameMath.Abs(endi - starti);
            int dy = GameMath.Abs(endj - startj);

            if (dx > dy)
            {
                int tmp = dx;
                dx = dy;
                dy = tmp;
            }
            return (int)(overestimationMultiplier * ((dy - dx) * CostOneTile + dx * CostOneTileDiagonal));
        }

        /// <summary>
        /// A* relaxation of one neighbour. Missing nodes (off grid or pool exhausted) and nodes
        /// already expanded are ignored. A negative cost from costFunc marks the tile Investigated,
        /// so this search never considers it again.
        /// </summary>
        private void InvestigateAdjacentNode(PathNode node, PathNode? adjacentNode, int relativeCost, PathNode targetNode, Func<int, int> costFunc, float maxDistance)
        {
            if (adjacentNode == null) return;
            if (adjacentNode.Status == PathNode.SearchStatus.Investigated) return;

            int extraCost = costFunc(adjacentNode.Tile.Zone);
            if (extraCost < 0)
            {
                adjacentNode.Status = PathNode.SearchStatus.Investigated;
                return;
            }

            // The step cost is relativeCost * (1 + extraCost). For example, a diagonal step (14)
            // into a zone with extraCost 2 costs 42.
            int cost = relativeCost + extraCost * (relativeCost);
            // Distance grows by TileSize for a straight step and by 1.4 * TileSize for a diagonal
            // step, whatever the zone cost. Neighbours beyond maxDistance are dropped without
            // being marked.
            float distance = node.Distance + _grid.TileSize * 0.1f * relativeCost;

            if (distance > maxDistance) return;

            // An already open node is updated, and moved up in the heap, only when this route is
            // cheaper. An unseen node is opened with this route.
            if (adjacentNode.Status == PathNode.SearchStatus.Potential)
            {
                int newCumulativeCost = node.CurrentCost + cost;
                if (newCumulativeCost < adjacentNode.CurrentCost)
                {
                    adjacentNode.CurrentCost = newCumulativeCost;
                    adjacentNode.RemainingCost = EstimateCost(adjacentNode.i, adjacentNode.j, targetNode.i, targetNode.j, 1.25f);
                    adjacentNode.PreviousNode = node;
                    adjacentNode.Distance = distance;

                    BubbleUp(adjacentNode.PotentialNodesIndex);
                }
            }
            else
            {
                adjacentNode.CurrentCost = node.CurrentCost + cost;
                adjacentNode.RemainingCost = EstimateCost(adjacentNode.i, adjacentNode.j, targetNode.i, targetNode.j, 1.25f);
                adjacentNode.PreviousNode = node;
                adjacentNode.Distance = distance;

                AddPotentialNode(adjacentNode);
            }
        }

        /// <summary>
        /// Expands a node's four orthogonal and four diagonal neighbours. Unlike the jump point
        /// path, diagonals here are tried regardless of whether the orthogonal tiles beside them
        /// are blocked.
        /// </summary>
        private void InvestigateNode(PathNode node, PathNode targetNode, Func<int, int> costFunc, float maxDistance)
        {
            int i = node.i;
            int j = node.j;

            InvestigateAdjacentNode(node, GetNode(i - 1, j), CostOneTile, targetNode, costFunc, maxDistance);
            InvestigateAdjacentNode(node, GetNode(i, j - 1), CostOneTile, targetNode, costFunc, maxDistance);
            InvestigateAdjacentNode(node, GetNode(i + 1, j), CostOneTile, targetNode, costFunc, maxDistance);
            InvestigateAdjacentNode(node, GetNode(i, j + 1), CostOneTile, targetNode, costFunc, maxDistance);

            InvestigateAdjacentNode(node, GetNode(i - 1, j - 1), CostOneTileDiagonal, targetNode, costFunc, maxDistance);
            InvestigateAdjacentNode(node, GetNode(i - 1, j + 1), CostOneTileDiagonal, targetNode, costFunc, maxDistance);
            InvestigateAdjacentNode(node, GetNode(i + 1, j + 1), CostOneTileDiagonal, targetNode, costFunc, maxDistance);
            InvestigateAdjacentNode(node, GetNode(i + 1, j - 1), CostOneTileDiagonal, targetNode, costFunc, maxDistance);
        }

        /// <summary>
        /// Core search. When costFunc allows it, jump point data for the walkable mask is built on
        /// first use, its dirty areas are rebuilt, and the data is selected as the current set
        /// before the pool is reset. An invalid start or end tile is replaced with a nearby valid
        /// tile found by the grid, or the call fails as Unreachable. lastNode receives the target,
        /// or the best node reached when the search runs out of nodes or hits the cap.
        /// </summary>
        private Reachability ComputePathNode(int starti, int startj, int endi, int endj, out PathNode? lastNode, Func<int, int> costFunc, float maxDistance)
        {
            // jpsCurrentData and jpsCurrentWalkable are shared with FindJump and its helpers, so
            // they must be set before any successor is identified.
            bool useJps = CanUseJps(costFunc, out int walkable);

            if (useJps)
            {
                if (!jpsDB.ContainsKey(walkable))
                {
                    InitializeJumpPoints(walkable);
                }

                UpdateDirtyAreas(walkable);
                jpsCurrentData = jpsDB[walkable];
                jpsCurrentWalkable = walkable;
            }

            ResetSearch();

            lastNode = null;

            PathNode startNode = GetNode(starti, startj);
            if (startNode == null || costFunc(startNode.Tile.Zone) < 0)
            {
                if (_grid.FindNearbyValidTile(starti, startj, out int ri, out int rj, costFunc))
                {
                    startNode = GetNode(ri, rj);
                }
                else
                {
                    startNode = null;
                }
            }

            if (startNode == null)
            {
                return Reachability.Unreachable;
            }

            PathNode endNode = GetNode(endi, endj);

            PathNode targetNode = endNode;
            if (targetNode == null || costFunc(targetNode.Tile.Zone) < 0)
            {
                if (_grid.FindNearbyValidTile(endi, endj, out int ri, out int rj, costFunc))
                {
                    targetNode = GetNode(ri, rj);
                }
                else
                {
                    targetNode = null;
                }
            }

            if (targetNode == null)
            {
                return Reachability.Unreachable;
            }

            startNode.CurrentCost = 0;
            startNode.Distance = 0f;
            // The start node gets the same 1.25 overestimate as A* neighbours. Jump point
            // successors use an unscaled estimate in TestForJump.
            startNode.RemainingCost = EstimateCost(startNode.i, startNode.j, targetNode.i, targetNode.j, 1.25f);
            startNode.PreviousNode = null;

            AddPotentialNode(startNode);

            // Tracks the node with the smallest heuristic so far, with ties broken by lower
            // CurrentCost. It is reported when the target is never popped.
            PathNode best = startNode;

            while (_numPotentialNodes > 0)
            {
                PathNode node = FindBestPotentialNode();

                // The target counts as reached only when it is popped from the heap, not when it
                // is first opened. Its cost is final at that point.
                if (node == targetNode)
                {
                    lastNode = targetNode;
                    return (targetNode == endNode) ? Reachability.Reachable : Reachability.CloselyReachable;
                }

                if (node.RemainingCost < best.RemainingCost || node.RemainingCost == best.RemainingCost && node.CurrentCost < best.CurrentCost)
                {
                    best = node;
                }

                if (!useJps)
                {
                    InvestigateNode(node, targetNode, costFunc, maxDistance);
                }
                else
                {
                    IdentifySuccessors(node, targetNode, maxDistance);
                }

                _numInvestigatedNodes++;
                _lifetimeNumInvestigatedNodes++;

                // Stops once more than MaxInvestigatedNodes have been expanded. The result is
                // Approachable if best moved away from the start, otherwise Unreachable.
                if (_numInvestigatedNodes > MaxInvestigatedNodes)
                {
                    lastNode = best;
                    return (startNode == best) ? Reachability.Unreachable : Reachability.Approachable;
                }
            }

            lastNode = best;
            return (startNode == best) ? Reachability.Unreachable : Reachability.Approachable;
        }

        private PathNode? GetNode(Indices indices)
        {
            return GetNode(indices.i, indices.j);
        }

        /// <summary>
        /// Returns the pooled node for a tile, creating it on first touch in this search. It
        /// returns null for tiles off the grid, and for new tiles once all MaxInvestigatedNodes
        /// slots have been used.
        /// </summary>
        private PathNode? GetNode(int i, int j)
        {
            if (i >= 0 && i < _grid.SizeI && j >= 0 && j < _grid.SizeJ)
            {
                int gid = j * _grid.SizeI + i;
                int pooledNoodeIdx = _pooledNodeMap[gid];
                PathNode pooledNode = _gridNodes[pooledNoodeIdx];

                // A map entry can be stale from an earlier search, or its slot can have been
                // reused for another tile. Both GridIndex and RequestStamp must match before the
                // node is reused.
                if (pooledNode.GridIndex == gid && pooledNode.RequestStamp == _requestStamp)
                {
                    return pooledNode;
                }
                else if (_nextPooledNode < MaxInvestigatedNodes)
                {
                    PathNode node = _gridNodes[_nextPooledNode];
                    node.Reset(_requestStamp, i, j, _grid.GetTile(i, j));

                    node.GridIndex = gid;
                    _pooledNodeMap[gid] = _nextPooledNode;
                    _nextPooledNode++;

                    return node;
                }
            }

            //couldn't find a valid node (probably out of bounds)
            return null;
        }

        /// <summary>
        /// Resets in constant time: bumping the stamp invalidates every pooled node at once, and
        /// slots are handed out again from zero.
        /// </summary>
        private void ResetSearch()
        {
            _numPotentialNodes = 0;
            _numInvestigatedNodes = 0;
            _requestStamp++;
            _nextPooledNode = 0;
        }

        /// <summary>
        /// Appends the node at the end of the heap, records its slot, and moves it up to restore
        /// heap order.
        /// </summary>
        private void AddPotentialNode(PathNode node)
        {
            node.Status = PathNode.SearchStatus.Potential;
            node.PotentialNodesIndex = _numPotentialNodes;
            _potentialNodes[_numPotentialNodes++] = node;

            BubbleUp(node.PotentialNodesIndex);
        }

        /// <summary>
        /// Removes and returns the root of the heap, the lowest TotalCost. The last entry is moved
        /// to the root and sifted down, which is skipped when one or no entries remain. The popped
        /// node is marked Investigated so neighbours never reopen it.
        /// </summary>
        private PathNode? FindBestPotentialNode()
        {
            if (_numPotentialNodes == 0)
                return null;

            PathNode bestNode = _potentialNodes[0];
            _potentialNodes[0] = _potentialNodes[--_numPotentialNodes];
            _potentialNodes[0].PotentialNodesIndex = 0;
            if (_numPotentialNodes > 1)
                SiftDown();

            bestNode.Status = PathNode.SearchStatus.Investigated;

            return bestNode;
        }

        /// <summary>
        /// Sets the zone of every non-zero tile in the area and reports the change to the changes
        /// keeper. It then marks, for each jump point layer whose walkability may have changed, the
        /// area plus a one-tile border as dirty. The border is needed because a tile's jump points
        /// depend on its neighbours in adjacent rows and columns.
        /// </summary>
        public void SetZoneArea(Rect area, int zone)
        {
            Indices start = _grid.WorldToTilePosition(new Vector3(area.X, 0, area.Y));
            // The far corner is converted to a tile and stepped back by one so the range is
            // inclusive. With TileSize 1, X = 0 and Width 4, the far tile is 4, so the tiles
            // covered are 0 to 3.
            Indices end = _grid.WorldToTilePosition(new Vector3(area.X + area.Width, 0, area.Y + area.Height)) - new Indices(1, 1);
            if (_grid.IsOnGrid(start, end))
            {
                start = _grid.ClampToGrid(start);
                end = _grid.ClampToGrid(end);
                int changes = 0;
                _changesKeeper.TrackChange(start, end, zone);
                for (int i = start.i; i <= end.i; i++)
                {
                    for (int j = start.j; j <= end.j; j++)
                    {
                        int currentZone = _grid.GetTileZone(i, j);
                        // Collects every zone bit that differs between old and new values,
                        // including tiles with zone 0 that are not overwritten.
                        changes |= currentZone ^ zone;
                        if (currentZone != 0)
                        {
                            _grid.SetTileZone(i, j, zone);
                        }
                    }
                }

                foreach (var layer in jpsDB.Keys)
                {
                    // A layer is dirtied only when the differing bits fall both inside and outside
                    // its walkable mask.
                    if ((changes & layer) != 0 && ((changes & (~layer))) != 0)
                    {
                        SetAreaDirty(_grid.ClampToGrid(new Indices(start.i - 1, start.j - 1)), _grid.ClampToGrid(new Indices(end.i + 1, end.j + 1)), layer);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the OR of the zone bits of every tile in the area, or 0 when the area is not on
        /// the grid.
        /// </summary>
        public int GetAreaZones(Rect area)
        {
            Indices start = _grid.WorldToTilePosition(new Vector3(area.X, 0, area.Y));
            Indices end = _grid.WorldToTilePosition(new Vector3(area.X + area.Width, 0, area.Y + area.Height)) - new Indices(1, 1);
            int zone = 0;
            if (_grid.IsOnGrid(start, end))
            {
                start = _grid.ClampToGrid(start);
                end = _grid.ClampToGrid(end);
                for (int i = start.i; i <= end.i; i++)
                {
                    for (int j = start.j; j <= end.j; j++)
                    {
                        zone |= _grid.GetTileZone(i, j);
                    }
                }
            }
            return zone;
        }

        public int GetZoneAt(Vector3 pos)
        {
            Indices indices = _grid.WorldToTilePosition(pos);
            if (_grid.IsInBounds(indices.i, indices.j))
            {
                return _grid.GetTileZone(indices.i, indices.j);
            }

            return 0;
        }

        /// <summary>
        /// Only a cost of exactly zero counts as allowed. Zones that are walkable at a positive
        /// extra cost return false here.
        /// </summary>
        public bool IsPositionAllowed(Vector3 pos, Func<int, int> costFunc)
        {
            if (!IsInBounds(pos)) {
                return false;
            }
            Indices indices = _grid.WorldToTilePosition(pos);
            PathfindingGrid.Tile tile = _grid.GetTile(indices.i, indices.j);
            return costFunc(tile.Zone) == 0;
        }

        /// <summary>
        /// True as soon as one tile in the area has zero cost. An area off the grid gives false.
        /// </summary>
        public bool IsAreaValid(Rect area, Func<int, int> costFunc)
        {
            Indices start = _grid.WorldToTilePosition(new Vector3(area.X, 0, area.Y));
            Indices end = _grid.WorldToTilePosition(new Vector3(area.X + area.Width, 0, area.Y + area.Height)) - new Indices(1, 1);
            if (_grid.IsOnGrid(start, end))
            {
                start = _grid.ClampToGrid(start);
                end = _grid.ClampToGrid(end);
                for (int i = start.i; i <= end.i; i++)
                {
                    for (int j = start.j; j <= end.j; j++)
                    {
                        if (costFunc(_grid.GetTileZone(i, j)) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public float ValidAreaRatio(Rect area, Func<int, int> costFunc)
        {
            Indices start = _grid.WorldToTilePosition(new Vector3(area.X, 0, area.Y));
            Indices end = _grid.WorldToTilePosition(new Vector3(area.X + area.Width, 0, area.Y + area.Height)) - new Indices(1, 1);
            // The total is computed before clamping. Tiles outside the grid therefore count toward
            // the denominator but never as valid.
            int total = (end.i - start.i + 1) * (end.j - start.j + 1);
            int valid = 0;
            if (_grid.IsOnGrid(start, end))
            {
                start = _grid.ClampToGrid(start);
                end = _grid.ClampToGrid(end);
                for (int i = start.i; i <= end.i; i++)
                {
                    for (int j = start.j; j <= end.j; j++)
                    {
                        if (costFunc(_grid.GetTileZone(i, j)) == 0)
                        {
                            valid++;
                        }
                    }
                }
            }

            return total > 0 ? (float)valid / total : 0;
        }

        /// <summary>
        /// Returns pos unchanged when its tile is on the grid and has zero cost. Otherwise it
        /// searches square rings of growing radius around the tile and returns the centre of the
        /// valid tile closest to pos in the first ring that contains any. Vector3.Zero is returned
        /// if no ring up to radius 49 has one.
        /// </summary>
        public Vector3 GetClosestValidPosition(Vector3 pos, Func<int, int> costFunc)
        {
            Indices start = _grid.WorldToTilePosition(pos);
            // The clamped indices only serve to detect an off-grid start. The ring search below is
            // centred on the unclamped tile.
            int i = GameMath.Clamp(start.i, 0, _grid.SizeI - 1);
            int j = GameMath.Clamp(start.j, 0, _grid.SizeJ - 1);

            if (i == start.i && j == start.j)
            {
                PathfindingGrid.Tile tile = _grid.GetTile(i, j);
                if (costFunc(tile.Zone) == 0)
                {
                    return pos;
                }
            }

            int closestI = -1;
            int closestJ = -1;
            float minDistance = float.MaxValue;
            // Each ring starts at its corner (start - d, start - d) and walks four sides of 2 * d
            // tiles, covering all 8 * d tiles at Chebyshev distance d.
            for (int d = 1; d < 50; d++)
            {
                i = start.i - d;
                j = start.j - d;
                for (int dir = 0; dir < 4; ++dir)
                {
                    const int Right = 0;
                    const int Down = 1;
                    const int Left = 2;
                    const int Up = 3;
                    int dj = dir switch
                    {
                        Right => +1,
                        Left => -1,
                        _ => 0,
                    };
                    int di = dir switch
                    {
                        Down => +1,
                        Up => -1,
                        _ => 0,
                    };
                    for (int k = 0; k < 2 * d; k++)
                    {
                        if (_grid.IsInBounds(i, j) && costFunc(_grid.GetTile(i, j).Zone) == 0)
                        {
                            float distance = _grid.TileToWorldPosition(i, j).DistanceSq(pos);
                            if (distance < minDistance)
                            {
                                closestI = i;
                                closestJ = j;
                                minDistance = distance;
                            }
                        }
                        i += dj;
                        j += di;
                    }
                }
                if (closestI != -1)
                {
                    return _grid.TileToWorldPosition(closestI, closestJ);
                }
            }

            return Vector3.Zero;
        }

        /// <summary>
        /// Requires the exact end tile. A CloselyReachable result, where a nearby tile stood in for
        /// a blocked end, counts as false.
        /// </summary>
        public bool IsReachable(Vector3 from, Vector3 to, Func<int, int> costFunc, float maxDistance)
        {
            if (!IsInBounds(to))
            {
                return false;
            }
            Indices start = _grid.WorldToTilePosition(from);
            Indices end = _grid.WorldToTilePosition(to);

            return ComputePathNode(start.i, start.j, end.i, end.j, out _, costFunc, maxDistance) == Reachability.Reachable;
        }

        /// <summary>
        /// Returns the world distance accumulated to the end tile, or -1 when the end is off grid
        /// or not exactly reached.
        /// </summary>
        public float PathLength(Vector3 from, Vector3 to, Func<int, int> costFunc, float maxDistance)
        {
            if (!IsInBounds(to))
            {
                return -1;
            }
            Indices start = _grid.WorldToTilePosition(from);
            Indices end = _grid.WorldToTilePosition(to);

            if (ComputePathNode(start.i, start.j, end.i, end.j, out PathNode? node, costFunc, maxDistance) != Reachability.Reachable)
            {
                return -1;
            }
            return node.Distance;
        }

        /// <summary>
        /// Tests whether any valid tile on the ring just outside the area can be reached from the
        /// start. sameIslandOnly can prefilter the tiles by island id. Each test is a full search.
        /// </summary>
        public bool IsAreaReachable(Vector3 from, Rect area, Func<int, int> costFunc, float maxDistance, bool sameIslandOnly = false)
        {
            Indices fromIndex = _grid.WorldToTilePosition(from);
            if (!_grid.IsInBounds(fromIndex.i, fromIndex.j))
            {
                return false;
            }

            short fromIsland = _grid.GetTile(fromIndex.i, fromIndex.j).Island;
            bool oneFailed = false;
            foreach (Indices index in GetPerimeterIndices(area))
            {
                PathfindingGrid.Tile tile = _grid.GetTile(index.i, index.j);
                if ((!sameIslandOnly || tile.Island == fromIsland) && costFunc(tile.Zone) == 0)
                {
                    // Within a run of consecutive qualifying ring tiles, only the first is
                    // searched; after it fails, the rest of the run is skipped. A non-qualifying
                    // tile ends the run, so the next qualifying tile is searched again.
                    if (oneFailed)
                    {
                        continue;
                    }
                    else if (ComputePathNode(fromIndex.i, fromIndex.j, index.i, index.j, out _, costFunc, maxDistance) == Reachability.Reachable)
                    {
                        return true;
                    }
                    oneFailed = true;
                }
                else
                {
                    oneFailed = false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false only when both endpoints are off the grid. Otherwise the grid walker
        /// decides, with the first tile included in the check.
        /// </summary>
        public bool IsLineWakable(Vector3 from, Vector3 to, Func<int, int> costFunc)
        {
            Indices fromIndex = _grid.WorldToTilePosition(from);
            Indices toIndex = _grid.WorldToTilePosition(to);
            if (!(_grid.IsInBounds(fromIndex.i, fromIndex.j) || _grid.IsInBounds(toIndex.i, toIndex.j)))
            {
                return false;
            }

            return _grid.WalkTiles(ref fromIndex.i, ref fromIndex.j, toIndex.i, toIndex.j, true, costFunc);
        }

        /// <summary>
        /// True when both positions are on the grid and their tiles carry the same island id.
        /// Island ids are read as stored on the tiles. UpdateIslands recomputes them through the
        /// grid for a given cost function.
        /// </summary>
        public bool IsOnSameIsland(Vector3 pos1, Vector3 pos2)
        {
            Indices index1 = _grid.WorldToTilePosition(pos1);
            Indices index2 = _grid.WorldToTilePosition(pos2);
            return _grid.IsInBounds(index1.i, index1.j) && _grid.IsInBounds(index2.i, index2.j) &&
                _grid.GetTile(index1.i, index1.j).Island == _grid.GetTile(index2.i, index2.j).Island;
        }

        /// <summary>
        /// True when the tile under from shares its island id with any tile on the ring just
        /// outside the area.
        /// </summary>
        public bool IsOnSameIsland(Vector3 from, Rect area)
        {
            Indices index = _grid.WorldToTilePosition(from);
            if (_grid.IsInBounds(index.i, index.j))
            {
                int i = GetIsland(index.i, index.j);
                foreach (Indices bi in GetPerimeterIndices(area))
                {
                    if (i == _grid.GetTile(bi.i, bi.j).Island)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public int GetIsland(int i, int j)
        {
            return _grid.GetTile(i, j).Island;
        }

        public void UpdateIslands(Func<int, int> costFunc)
        {
            _grid.UpdateIslands(costFunc);
        }

        /// <summary>
        /// Yields the tiles of the ring one tile outside the area, skipping any that are off the
        /// grid. Each edge stops before its last corner, so every corner is yielded exactly once.
        /// For an area covering tiles 2 to 3 on both axes, the ring runs from (1,1) to (4,4). It
        /// yields (1,1), (2,1), (3,1), then (4,1) to (4,3), then (4,4) to (2,4), then (1,4) to
        /// (1,2): 12 tiles.
        /// </summary>
        IEnumerable<Indices> GetPerimeterIndices(Rect area)
        {
            const int width = 1;
            int gridWidth = _grid.SizeI;
            int gridHeight = _grid.SizeJ;

            Indices start = _grid.WorldToTilePosition(new Vector3(area.X, 0, area.Y));
            Indices end = _grid.WorldToTilePosition(new Vector3(area.X + area.Width - _grid.TileSize, 0 , area.Y + area.Height - _grid.TileSize));

            // Expand boundaries by one tile
            start.i -= width; // X-axis left
            start.j -= width; // Y-axis top
            end.i += width;   // X-axis right
            end.j += width;   // Y-axis bottom

            int i = start.i;
            int j = start.j;

            // Top edge
            for (; i < end.i; i++)
            {
                if (i >= 0 && i < gridWidth && j >= 0 && j < gridHeight)
                {
                    yield return new Indices(i, j);
                }
            }

            // Right edge
            for (; j < end.j; j++)
            {
                if (i >= 0 && i < gridWidth && j >= 0 && j < gridHeight)
                {
                    yield return new Indices(i, j);
                }
            }

            // Bottom edge
            for (; i > start.i; i--)
            {
                if (i >= 0 && i < gridWidth && j >= 0 && j < gridHeight)
                {
                    yield return new Indices(i, j);
                }
            }

            // Left edge
            for (; j > start.j; j--)
            {
                if (i >= 0 && i < gridWidth && j >= 0 && j < gridHeight)
                {
                    yield return new Indices(i, j);
                }
            }
        }

        #region pathfind solver

        /// <summary>
        /// Moves a node toward the root while its TotalCost is strictly below its parent's, where
        /// the parent of slot k is (k-1)/2. Both nodes' PotentialNodesIndex are swapped along with
        /// the array entries. Equal costs do not move.
        /// </summary>
        private void BubbleUp(int bubbleIndex)
        {
            PathNode node = _potentialNodes[bubbleIndex];
            int nodeTotalCost = node.TotalCost;

            while (node.PotentialNodesIndex != 0)
            {
                int parentIndex = (node.PotentialNodesIndex - 1) / 2;
                PathNode parentNode = _potentialNodes[parentIndex];

                if (nodeTotalCost < parentNode.TotalCost)
                {
                    parentNode.PotentialNodesIndex = node.PotentialNodesIndex;
                    node.PotentialNodesIndex = parentIndex;
                    _potentialNodes[parentNode.PotentialNodesIndex] = parentNode;
                    _potentialNodes[node.PotentialNodesIndex] = node;
                }
                else break;
            }
        }

        /// <summary>
        /// Moves the root down, swapping it with whichever child (slots 2k+1 and 2k+2) has a lower
        /// TotalCost, until neither child is cheaper. This restores heap order after
        /// FindBestPotentialNode moves the last entry to the root.
        /// </summary>
        private void SiftDown()
        {
            PathNode node = _potentialNodes[0];

            PathNode bestNode = node;

            while (true)
            {
                bestNode = node;
                int bestNodeTotalCost = node.TotalCost;

                int leftNodeIndex = node.PotentialNodesIndex * 2 + 1;
                if (leftNodeIndex < _numPotentialNodes)
                {
                    PathNode leftNode = _potentialNodes[leftNodeIndex];
                    if (leftNode.TotalCost < bestNodeTotalCost)
                    {
                        bestNodeTotalCost = leftNode.TotalCost;
                        bestNode = leftNode;
                    }
                }

                int rightNodeIndex = leftNodeIndex + 1;
                if (rightNodeIndex < _numPotentialNodes)
                {
                    PathNode rightNode = _potentialNodes[rightNodeIndex];
                    if (rightNode.TotalCost < bestNodeTotalCost)
                    {
                        bestNodeTotalCost = rightNode.TotalCost;
                        bestNode = rightNode;
                    }
                }

                if (node == bestNode)
                {
                    break;
                }
                else
                {
                    int tmpBubbleIndex = node.PotentialNodesIndex;
                    node.PotentialNodesIndex = bestNode.PotentialNodesIndex;
                    bestNode.PotentialNodesIndex = tmpBubbleIndex;
                    _potentialNodes[bestNode.PotentialNodesIndex] = bestNode;
                    _potentialNodes[node.PotentialNodesIndex] = node;
                }
            }
        }

        #endregion

        /// <summary>
        /// Draws a vertical 5-unit line at every node touched by the latest search, coloured by
        /// status. Nodes from older searches are skipped through the stamp check.
        /// </summary>
        public void RenderDebug()
        {
            foreach (PathNode node in _gridNodes)
            {
                if (node.RequestStamp == _requestStamp && node.Status != PathNode.SearchStatus.NotInvestigated)
                {
                    Color color = Color.Black;
                    switch (node.Status)
                    {
                        default:
                        case PathNode.SearchStatus.NotInvestigated:
                            break;
                        case PathNode.SearchStatus.Investigated:
                            color = Color.Green;
                            break;
                        case PathNode.SearchStatus.Path:
                            color = Color.White;
                            break;
                        case PathNode.SearchStatus.PathClear:
                            color = Color.Yellow;
                            break;
                        case PathNode.SearchStatus.PathStart:
                            color = Color.Red;
                            break;
                        case PathNode.SearchStatus.Potential:
                            color = Color.Magenta;
                            break;
                    }

                    Vector3 nodePosition = GetNodePosition(node);
                    DrawDebug.DrawLine(nodePosition, nodePosition + 5f * Vector3.Up, color);
                }
            }
        }

        public Rect Area => _grid.Area;

        public void StartTrackingChanges()
        {
            _changesKeeper.StartTrackingChanges(_grid);
        }

        public void StopTrackingChanges()
        {
            _changesKeeper.StopTrackingChanges();
        }

        public void SaveTrackingChanges(string fileName)
        {
            _changesKeeper.SaveToFile(fileName);
        }

        /// <summary>
        /// Jump point search assumes uniform step costs, so it is allowed only if no zone bit has a
        /// positive cost. Bits with zero cost form the walkable mask, and negative bits stay
        /// blocked. If bits 0 and 2 cost 0 and the rest -1, walkable is 5 and the result is true.
        /// One bit costing 3 makes the result false, and the mask is then unused.
        /// </summary>
        private bool CanUseJps(Func<int, int> costFunc, out int walkable)
        {
            walkable = 0;
            bool jps = true;
            for (int k = 0; k < 16; k++)
            {
                int cost = costFunc(1 << k);
                if (cost > 0)
                {
                    jps = false;
                    break;
                }
                else if (cost == 0)
                {
                    walkable |= 1 << k;
                }
            }

            return jps;
        }

        /// <summary>
        /// Picks the directions to jump from a node, using walkability of its eight neighbours
        /// under the current mask. A diagonal direction is taken only when both orthogonal
        /// neighbours beside it are walkable, so paths never cut corners. The start node tries all
        /// eight directions. Other nodes prune by the direction they were entered from.
        /// </summary>
        private void IdentifySuccessors(PathNode node, PathNode end, float maxDistance)
        {
            Indices nodeIndex = new Indices(node.i, node.j);

            for (int i = 0; i < neighborOffsets.Length; i++)
            {
                neighborWalkability[i] = IsInBoundAndWalkable(nodeIndex + neighborOffsets[i]);
            }

            if (node.PreviousNode == null)
            {
                for (int i = 0; i < 8; i++)
                {
                    if (neighborWalkability[i])
                    {
                        if (((i % 2) == 0) || (neighborWalkability[(i + 1) % 8] && neighborWalkability[(i + 7) % 8]))
                        {
                            TestForJump(node, nodeIndex + neighborOffsets[i], new Indices(end.i, end.j), maxDistance);
                        }
                    }
                }
            }
            else
            {
                // The direction from the parent is reduced to -1, 0 or 1 per axis. A jump from
                // (2,2) to (6,2) gives dx = 4 / 4 = 1 and dy = 0, matching offset index 4.
                int x = node.i, y = node.j;
                int dx = x - node.PreviousNode.i;
                dx /= GameMath.Max(GameMath.Abs(dx), 1);
                int dy = y - node.PreviousNode.j;
                dy /= GameMath.Max(GameMath.Abs(dy), 1);

                int directionIndex = 0;
                for (int i = 0; i < neighborOffsets.Length; i++)
                {
                    if (neighborOffsets[i].i == dx && neighborOffsets[i].j == dy)
                    {
                        directionIndex = i;
                        break;
                    }
                }

                // Diagonal travel continues in three directions: the diagonal itself and its two
                // orthogonal components, at indices directionIndex - 1 to + 1. Straight travel
                // checks five: the straight direction, both diagonals next to it, and both
                // perpendiculars, at directionIndex - 2 to + 2. For the example above that is
                // indices 2 to 6.
                if (dx != 0 && dy != 0)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        int ni = (directionIndex + i + 7) % 8;

                        if (neighborWalkability[ni])
                        {
                            if ((ni % 2 == 0) || (neighborWalkability[(ni + 1) % 8] && neighborWalkability[(ni + 7) % 8]))
                            {
                                TestForJump(node, nodeIndex + neighborOffsets[ni], new Indices(end.i, end.j), maxDistance);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < 5; i++)
                    {
                        int ni = (directionIndex + i + 6) % 8;

                        if (neighborWalkability[ni])
                        {
                            if ((ni % 2 == 0) || (neighborWalkability[(ni + 1) % 8] && neighborWalkability[(ni + 7) % 8]))
                            {
                                TestForJump(node, nodeIndex + neighborOffsets[ni], new Indices(end.i, end.j), maxDistance);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the next jump point from node through neighborIndex and relaxes it like an A*
        /// neighbour. The step cost is the unscaled octile estimate, exact because jump points lie
        /// on a straight or 45-degree line from node. Jump points already expanded are ignored.
        /// </summary>
        private void TestForJump(PathNode node, Indices neighborIndex, Indices endIndex, float maxDistance)
        {
            PathNode jump = FindJump(neighborIndex, new Indices(node.i, node.j), endIndex);
            if (jump != null)
            {
                if (jump.Status == PathNode.SearchStatus.Investigated)
                {
                    return;
                }

                int relativeCost = EstimateCost(node.i, node.j, jump.i, jump.j);

                int newTotalCost = node.CurrentCost + relativeCost;
                // Distance is derived from the accumulated cost here, rather than summed step by
                // step as in InvestigateAdjacentNode. A cost of 34 with TileSize 2 gives 6.8.
                float distance = _grid.TileSize * newTotalCost * 0.1f;
                if (distance < maxDistance)
                {
                    // A node is opened when it has not been seen in this search. A node already in
                    // the heap is updated only when the new cost is lower, and is then moved up
                    // from its current slot.
                    if (jump.Status == PathNode.SearchStatus.NotInvestigated || newTotalCost < jump.CurrentCost)
                    {
                        jump.CurrentCost = newTotalCost;
                        jump.RemainingCost = EstimateCost(jump.i, jump.j, endIndex.i, endIndex.j);
                        jump.PreviousNode = node;
                        jump.Distance = distance;

                        if (jump.Status == PathNode.SearchStatus.NotInvestigated)
                        {
                            AddPotentialNode(jump);
                        }
                        else
                        {
                            BubbleUp(jump.PotentialNodesIndex);
                        }
                    }
                }
            }
        }

        private int jpsCurrentWalkable;
        /// <summary>
        /// Jump point data for the mask of the current search. Index 0 holds decreasing-i row
        /// lists, 1 increasing-i row lists, 2 decreasing-j column lists and 3 increasing-j column
        /// lists.
        /// </summary>
        private List<short>[][] jpsCurrentData;
        /// <summary>
        /// Jump point lists per walkable mask, built on first use and kept for later searches.
        /// </summary>
        private readonly Dictionary<int, List<short>[][]> jpsDB = new Dictionary<int, List<short>[][]>();
        /// <summary>
        /// Tile ranges per walkable mask whose lists must be rebuilt before that mask is searched
        /// again.
        /// </summary>
        private readonly Dictionary<int, List<DirtyRange>> jpsDirtyRanges = new Dictionary<int, List<DirtyRange>>();

        /// <summary>
        /// Finds the jump point reached by moving from parent through node, or null if there is
        /// none. A straight move resolves with one list lookup in the direction's row or column
        /// list. A diagonal move steps tile by tile. The end tile always counts as a jump point.
        /// </summary>
        private PathNode? FindJump(Indices node, Indices parent, Indices endIndex)
        {
            if (!IsWalkable(node.i, node.j, jpsCurrentWalkable))
                return null;

            if (node == endIndex)
            {
                return GetNode(node);
            }

            int di = node.i - parent.i;
            int dj = node.j - parent.j;

            // At each diagonal tile, the horizontal and vertical scans from that tile are checked.
            // If either finds a jump point or the target, this tile becomes a jump point.
            // Otherwise the walk continues diagonally only when both orthogonal tiles are
            // walkable, and stops with null otherwise.
            if (di != 0 && dj != 0)
            {
                Indices jump = node;
                while (IsWalkable(node.i, node.j, jpsCurrentWalkable))
                {
                    bool hResult = CheckHorizontal(node, di, endIndex, out Indices temp, jpsCurrentData[di < 0 ? 0 : 1]);
                    bool vResult = CheckVertical(node, dj, endIndex, out Indices temp2, jpsCurrentData[dj < 0 ? 2 : 3]);
                    if (hResult || vResult)
                    {
                        return GetNode(node);
                    }
                    else if (_grid.IsInBounds(node.i + di, node.j) && IsWalkable(node.i + di, node.j, jpsCurrentWalkable) &&
                            _grid.IsInBounds(node.i, node.j + dj) && IsWalkable(node.i, node.j + dj, jpsCurrentWalkable))
                    {
                        node = new Indices(node.i + di, node.j + dj);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else
            {
                Indices jump = node;
                if (di != 0)
                {
                    bool hResult = CheckHorizontal(node, di, endIndex, out jump, jpsCurrentData[di < 0 ? 0 : 1]);
                    if (hResult)
                    {
                        return GetNode(jump);
                    }
                }
                else if (dj != 0)
                {
                    bool vResult = CheckVertical(node, dj, endIndex, out jump, jpsCurrentData[dj < 0 ? 2 : 3]);
                    if (vResult)
                    {
                        return GetNode(jump);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks along row node.j in direction di for the next list entry. A positive distance is a
        /// jump point and a negative distance is a wall. If the target lies in the same row between
        /// node and that entry, the jump is set to the target. With walkable tiles 0 to 4, a wall
        /// at 5 and node.i = 2 moving +1, the distance is -3 and j = 5. The result is then false
        /// unless the target sits between tiles 2 and 5.
        /// </summary>
        private bool CheckHorizontal(Indices node, int di, Indices target, out Indices jump, List<short>[] jpsSide)
        {
            int distToEdge = GetJumpDist(di < 0 ? 0 : 1, node.j, jpsSide, node.i);
            int j = node.i + di * GameMath.Abs(distToEdge);
            bool reached = false;
            if (target.j == node.j)
            {
                if (node.i <= target.i && target.i <= j || node.i >= target.i && target.i >= j)
                {
                    j = target.i;
                    reached = true;
                }
            }

            jump = new Indices(j, node.j);

            if (distToEdge < 0)
            {
                return reached;
            }
            return true; // found jump point
        }

        /// <summary>
        /// Mirrors CheckHorizontal along column node.i, using the column lists and dj.
        /// </summary>
        private bool CheckVertical(Indices node, int dj, Indices target, out Indices jump, List<short>[] jpsSide)
        {
            int distToEdge = GetJumpDist(dj < 0 ? 2 : 3, node.i, jpsSide, node.j);
            int j = node.j + dj * GameMath.Abs(distToEdge);
            bool reached = false;
            if (target.i == node.i)
            {
                if (node.j <= target.j && target.j <= j || node.j >= target.j && target.j >= j)
                {
                    j = target.j;
                    reached = true;
                }
            }

            jump = new Indices(node.i, j);
            if (distToEdge < 0)
            {
                return reached;
            }
            return true; // found jump point
        }

        /// <summary>
        /// Tests the tile's zone against a mask without a bounds check, unlike TileIsWalkable and
        /// IsInBoundAndWalkable.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsWalkable(int i, int j, int walkableZones)
        {
            return (_grid.GetTileZone(i, j) & walkableZones) != 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsWalkable(Indices indices, int walkableZones)
        {
            return (_grid.GetTileZone(indices.i, indices.j) & walkableZones) != 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsInBoundAndWalkable(Indices indices)
        {
            return _grid.IsInBounds(indices.i, indices.j) && (_grid.GetTileZone(indices.i, indices.j) & jpsCurrentWalkable) != 0;
        }

        /// <summary>
        /// Builds jump point lists ahead of time for the mask derived from costFunc, when that
        /// function allows jump point search. A mask that already has data is rebuilt from scratch.
        /// </summary>
        public void InitializeJumpPoints(Func<int, int> costFunc)
        {
            if (CanUseJps(costFunc, out int walkable))
            {
                InitializeJumpPoints(walkable);
            }
        }

        /// <summary>
        /// Creates empty lists for the mask, then fills every row and every column.
        /// </summary>
        private void InitializeJumpPoints(int walkable)
        {
            InitJumpPointDB(walkable);
            UpdateJumpPointsHorizontal(0, _grid.SizeJ - 1, walkable);
            UpdateJumpPointsVertical(0, _grid.SizeI - 1, walkable);
        }

        /// <summary>
        /// Records an inclusive tile rectangle for the mask. The next search with that mask
        /// rebuilds the rows and columns it spans.
        /// </summary>
        private void SetAreaDirty(Indices start, Indices end, int walkable)
        {
            jpsDirtyRanges[walkable].Add(new DirtyRange()
            {
                i = new Range<int>(start.i, end.i),
                j = new Range<int>(start.j, end.j)
            });
        }

        /// <summary>
        /// Merges the dirty ranges along each axis and rebuilds each contiguous span of columns
        /// (first pass) and rows (second pass) once. With i ranges [2,4], [5,7] and [10,11],
        /// columns 2 to 7 are rebuilt in one call, then 10 to 11. All ranges are cleared at the
        /// end.
        /// </summary>
        public void UpdateDirtyAreas(int walkable)
        {
            List<DirtyRange> ranges = jpsDirtyRanges[walkable];
            if (ranges.Count > 0)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    bool dimi = pass == 0;
                    int uStart = dimi ? _grid.SizeI - 1 : _grid.SizeJ - 1;
                    int uEnd = 0;
                    for (int i = 0; i < ranges.Count; i++)
                    {
                        Range<int> ur = dimi ? ranges[i].i : ranges[i].j;
                        if (ur.Min < uStart)
                        {
                            uStart = ur.Min;
                        }
                        if (ur.Max > uEnd)
                        {
                            uEnd = ur.Max;
                        }
                    }

                    for (int x = uStart; x <= uEnd; x++)
                    {
                        bool inside = false;
                        int xEnd = 0;
                        for (int j = 0; j < ranges.Count; j++)
                        {
                            Range<int> ur = dimi ? ranges[j].i : ranges[j].j;
                            if (x >= ur.Min && x <= ur.Max)
                            {
                                inside = true;
                                xEnd = ur.Max + 1;
                                break;
                            }
                        }
                        if (inside)
                        {
                            // xEnd advances until it reaches a position no range covers. At uEnd +
                            // 1 none can, so the loop always ends. The span [x, xEnd - 1] is then
                            // rebuilt and x skips past it.
                            while (xEnd <= uEnd + 1)
                            {
                                inside = false;
                                for (int k = 0; k < ranges.Count; k++)
                                {
                                    Range<int> ur = dimi ? ranges[k].i : ranges[k].j;
                                    if (xEnd >= ur.Min && xEnd <= ur.Max)
                                    {
                                        inside = true;
                                        break;
                                    }
                                }
                                if (!inside)
                                {
                                    if (dimi)
                                    {
                                        UpdateJumpPointsVertical(x, xEnd - 1, walkable);
                                    }
                                    else
                                    {
                                        UpdateJumpPointsHorizontal(x, xEnd - 1, walkable);
                                    }
                                    x = xEnd - 1;
                                    break;
                                }
                                xEnd++;
                            }
                        }
                    }
                }
                ranges.Clear();
            }
        }

        /// <summary>
        /// Rebuilds the row lists for rows start.j to end.j and the column lists for columns
        /// start.i to end.i.
        /// </summary>
        public void UpdateJumpPointsArea(Indices start, Indices end, int walkable)
        {
            UpdateJumpPointsHorizontal(start.j, end.j, walkable);
            UpdateJumpPointsVertical(start.i, end.i, walkable);
        }

        /// <summary>
        /// Rebuilds both directional lists for each row in range. Each scan starts one tile off the
        /// grid, so the edge behind it is recorded as a wall. Entries are added in scan order,
        /// which GetJumpDist relies on when it returns the first entry at or past a position.
        /// </summary>
        private void UpdateJumpPointsHorizontal(int jMin, int jMax, int walkable)
        {
            var db = jpsDB[walkable];
            for (int dir = -1; dir < 2; dir += 2)
            {
                int id = dir < 0 ? 0 : 1;
                for (int j = jMin; j <= jMax; j++)
                {
                    bool inwall = false;
                    int begin = dir < 0 ? _grid.SizeI : -1;
                    int end = dir < 0 ? -1 : _grid.SizeI;
                    var row = GetJumpPointRow(id, j, walkable);
                    row.Clear();
                    for (int i = begin; i != end; i += dir)
                    {
                        // Only the first blocked tile of a blocked run is recorded, since a scan
                        // stops at the nearest wall.
                        if (!TileIsWalkable(i, j, walkable))
                        {
                            if (!inwall)
                            {
                                AddJumpPoint(id, row, i, false);
                                inwall = true;
                            }
                        }
                        else
                        {
                            // A walkable tile is a jump point when a tile beside the scan line is
                            // walkable but the tile diagonally behind it is not, so a new opening
                            // appears there. The j - 1 side also requires the previous tile in the
                            // scan not to be a wall.
                            if (!inwall && TileIsWalkable(i, j - 1, walkable) && !TileIsWalkable(i - dir, j - 1, walkable) ||
                                TileIsWalkable(i, j + 1, walkable) && !TileIsWalkable(i - dir, j + 1, walkable))
                            {
                                AddJumpPoint(id, row, i, true);
                            }
                            inwall = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as UpdateJumpPointsHorizontal, but scans columns along j, with side checks at i - 1
        /// and i + 1, into lists 2 and 3.
        /// </summary>
        private void UpdateJumpPointsVertical(int iMin, int iMax, int walkable)
        {
            var db = jpsDB[walkable];
            for (int dir = -1; dir < 2; dir += 2)
            {
                int id = dir < 0 ? 2 : 3;
                for (int i = iMin; i <= iMax; i++)
                {
                    bool inwall = false;
                    int begin = dir < 0 ? _grid.SizeJ : -1;
                    int end = dir < 0 ? -1 : _grid.SizeJ;
                    var row = GetJumpPointRow(id, i, walkable);
                    row.Clear();
                    for (int j = begin; j != end; j += dir)
                    {
                        if (!TileIsWalkable(i, j, walkable))
                        {
                            if (!inwall)
                            {
                                AddJumpPoint(id, row, j, false);
                                inwall = true;
                            }
                        }
                        else
                        {
                            if (!inwall && TileIsWalkable(i - 1, j, walkable) && !TileIsWalkable(i - 1, j - dir, walkable) ||
                                TileIsWalkable(i + 1, j, walkable) && !TileIsWalkable(i + 1, j - dir, walkable))
                            {
                                AddJumpPoint(id, row, j, true);
                            }
                            inwall = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Allocates four arrays of lists: two indexed by row j for horizontal scans, two indexed
        /// by column i for vertical ones. It also creates an empty dirty range list for the mask.
        /// </summary>
        private void InitJumpPointDB(int walkable)
        {
            var dbForLayer = new List<short>[4][];
            dbForLayer[0] = new List<short>[_grid.SizeJ];
            dbForLayer[1] = new List<short>[_grid.SizeJ];
            dbForLayer[2] = new List<short>[_grid.SizeI];
            dbForLayer[3] = new List<short>[_grid.SizeI];
            for (int d = 0; d < dbForLayer.Length; ++d)
            {
                for (int i = 0; i < dbForLayer[d].Length; i++)
                {
                    dbForLayer[d][i] = new List<short>();
                }
            }
            jpsDB[walkable] = dbForLayer;
            jpsDirtyRanges[walkable] = new List<DirtyRange>(CostOneTile);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool TileIsWalkable(int i, int j, int walkable)
        {
            return _grid.IsInBounds(i, j) && (_grid.GetTile(i, j).Zone & walkable) != 0;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private List<short> GetJumpPointRow(int dir, int row, int walkable)
        {
            return jpsDB[walkable][dir][row];
        }

        /// <summary>
        /// Positions are stored one-based so the sign can mark the kind of entry even at index 0:
        /// positive for a jump point, negative for a wall. A wall at index 5 is stored as -6 and a
        /// jump point at 0 as 1. The off-grid start of an increasing scan, at -1, is stored as 0,
        /// which lookups never match.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AddJumpPoint(int dir, List<short> row, int jumpIndex, bool isJump)
        {
            jumpIndex++;
            row.Add((short)(isJump ? jumpIndex : -jumpIndex));
        }

        /// <summary>
        /// Returns the distance from currentRowIndex to the first entry at or past it in the scan
        /// direction, negative when that entry is a wall. Forward lists are scanned for the first
        /// entry at or beyond the position, backward lists for the first at or before it. For row
        /// [0, -6] and position 2, the one-based position 3 matches -6, giving 3 * -1 = -3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetJumpDist(int dir, int row, List<short>[] side, int currentRowIndex)
        {
            currentRowIndex++;
            bool jumpFwd = (dir % 2 != 0);
            var sideRow = side[row];
            if (jumpFwd)
            {
                for (int j = 0; j < sideRow.Count; j++)
                {
                    int jumpAbs = GameMath.Abs(sideRow[j]);
                    if (jumpAbs >= currentRowIndex)
                        return GameMath.Abs(jumpAbs - currentRowIndex) * (sideRow[j] < 0 ? -1 : 1);
                }
            }
            else
            {
                for (int j = 0; j < sideRow.Count; j++)
                {
                    int jumpAbs = GameMath.Abs(sideRow[j]);
                    if (jumpAbs <= currentRowIndex)
                        return GameMath.Abs(jumpAbs - currentRowIndex) * (sideRow[j] < 0 ? -1 : 1);
                }
            }
            // With no entry ahead, the tile just off the grid acts as a wall. Going forward that
            // is index SizeI or SizeJ, and going backward it is index -1, returned as a negative
            // distance.
            return -GameMath.Abs((jumpFwd ? (dir < 2 ? _grid.SizeI + 1 : _grid.SizeJ + 1) : 0) - currentRowIndex);
        }

        /// <summary>
        /// Inclusive tile ranges on each axis describing one dirty rectangle.
        /// </summary>
        private struct DirtyRange
        {
            public Range<int> i;
            public Range<int> j;
        }
    }
}
#nullable disable
