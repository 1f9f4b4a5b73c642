using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A 3D grid of points, based on a grid on the XZ plane.
    /// </summary>
    public class PathfindingGrid
    {
        readonly Vector3 _worldPosition;
        readonly Tile[] _tiles;


        public readonly float TileSize;
        public readonly int SizeI;
        public readonly int SizeJ;
        public readonly Rect Area;

        /// <summary>
        /// Creates the grid with the given tile size
        /// </summary>
        /// <param name="min">World coordinates of the minimum point</param>
        /// <param name="max">World coordinates of the maximum point</param>
        /// <param name="tileSize">World size of a single tile</param>
        public PathfindingGrid(Vector3 min, Vector3 max, float tileSize)
        {
            TileSize = tileSize;
            _worldPosition = min;
            // Sizes round up, so a partial tile at the max edge still gets a tile; for example, a
            // width of 10 with tiles of 3 gives 4 columns.
            SizeI = GameMath.CeilInt((max.X - min.X) / tileSize);
            SizeJ = GameMath.CeilInt((max.Z - min.Z) / tileSize);
            // Tiles are stored row by row with index j * SizeI + i; every accessor below depends
            // on this layout.
            _tiles = new Tile[SizeI * SizeJ];
            for (int i = 0; i < _tiles.Length; ++i)
            {
                // Every tile starts in zone 0 with island -1; the negative island makes the first
                // UpdateIslands pass, which runs in the positive direction, visit every tile.
                _tiles[i] = new Tile(0, -1);
            }
            Area = new Rect(min.X, min.Z, max.X - min.X, max.Z - min.Z);
        }


        /// <summary>
        /// Converts integer grid coordinates to float world position
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3 TileToWorldPosition(int i, int j)
        {
            // Returns the centre of the tile; for example, with min X = 0 and size 2, tile i = 3
            // has X = 7.
            return new Vector3(_worldPosition.X + i * TileSize + TileSize / 2, _worldPosition.Y, _worldPosition.Z + j * TileSize + TileSize / 2);
        }

        /// <summary>
        /// Converts float world position to integer grid coordinates
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Indices WorldToTilePosition(Vector3 pos)
        {
            // Floor, halve and floor again gives the same result as a single floor of the
            // tile-relative position, negative values included.
            float i = GameMath.Floor((pos.X - _worldPosition.X) / TileSize * 2);
            float j = GameMath.Floor((pos.Z - _worldPosition.Z) / TileSize * 2);
            // This is probably worthless in the end, but it doesn't hurt
            i /= 2;
            j /= 2;
            return new Indices((int)GameMath.Floor(i), (int)GameMath.Floor(j));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetTileZone(int i, int j, int zone)
        {
            // None of these accessors check bounds; out-of-range indices either throw or point at
            // a tile in a different row.
            _tiles[j * SizeI + i].Zone = (short)zone;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetTileZone(int i, int j)
        {
            return _tiles[j * SizeI + i].Zone;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Tile GetTile(int i, int j)
        {
            return _tiles[j * SizeI + i];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetTileY(int i, int j)
        {
            // All tiles share the grid's base height, whatever i and j are.
            return _worldPosition.Y;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Indices ClampToGrid(Indices indices)
        {
            return new Indices(GameMath.Clamp(indices.i, 0, SizeI - 1), GameMath.Clamp(indices.j, 0, SizeJ - 1));
        }

        public Tile[] CopyGrid()
        {
            Tile[] copy = new Tile[_tiles.Length];
            Array.Copy(_tiles, copy, copy.Length);
            return copy;
        }


        ///<summary>
        ///Walks the tiles on the line from (x0, y0) to (x1, y1) and checks
        ///each of them against the cost function.
        ///</summary>
        /// <param name="x0">The I index of the starting tile</param>
        /// <param name="y0">The J index of the starting tile</param>
        /// <param name="x1">The I index of the ending tile</param>
        /// <param name="y1">The J index of the ending tile</param>
        ///<returns>False as soon as a tile fails the cost function, otherwise true</returns>
        public bool WalkTiles(ref int x0, ref int y0, int x1, int y1, bool considerFirstTile, Func<int, int> costFunc)
        {
            // This is Bresenham's line walk: axes are swapped for steep lines and endpoints are
            // swapped so x always increases.
            bool steep = GameMath.Abs(y1 - y0) > GameMath.Abs(x1 - x0);
            int t;
            // x0 and y0 are passed by ref and modified as the walk runs; on return they hold the
            // blocking tile or the position one past the end, in swapped and reordered
            // coordinates.
            if (steep)
            {
                t = y0;
                y0 = x0;
                x0 = t;
                t = y1;
                y1 = x1;
                x1 = t;
            }
            int startX = x0;
            if (x0 > x1)
            {
                t = x1;
                x1 = x0;
                x0 = t;
                t = y1;
                y1 = y0;
                y0 = t;
            }
            int deltax = x1 - x0;
            int deltay = Math.Abs(y1 - y0);
            // Starting the error at half of deltax centres the single-step decisions on the line;
            // for example, a walk from (0,0) to (4,1) steps y after the third tile.
            int error = deltax / 2;
            int ystep = y0 < y1 ? 1 : -1;
            for (; x0 <= x1; x0++) //for each tile the line passes through
            {
                // Every tile is tested, except the starting tile when considerFirstTile is false.
                Tile tileAfter = steep ? GetTile(y0, x0) : GetTile(x0, y0);

                if ((considerFirstTile || x0 != startX) && costFunc(tileAfter.Zone) != 0)
                {
                    return false;
                }

                error -= deltay;
                if (error < 0)
                {
                    y0 += ystep;
                    error += deltax;
                }
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsInBounds(int i, int j)
        {
            return (i >= 0 && i < SizeI && j >= 0 && j < SizeJ);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsOnGrid(Indices min, Indices max)
        {
            // This is an overlap test: true when the rectangle from min to max touches the grid at
            // all.
            return (min.i < SizeI && min.j < SizeJ && max.i >= 0 && max.j >= 0);
        }

        /// <summary>
        /// Finds nearest unblocked tile in hollow square search pattern
        /// </summary>
        public bool FindNearbyValidTile(int fromi, int fromj, out int i, out int j, Func<int, int> costFunc)
        {
            // Default to clamped values
            i = GameMath.Clamp(fromi, 0, SizeI - 1);
            j = GameMath.Clamp(fromj, 0, SizeJ - 1);

            // Check clamped bounds first
            var t = GetTile(i, j);
            // The clamped start tile is tested first, so a point off the grid can resolve to the
            // nearest edge tile.
            if (costFunc(t.Zone) == 0)
            {
                return true;
            }

            // Rings grow outward up to radius 29; when nothing is found, i and j are left at their
            // last probe value, which can lie outside the grid.
            for (int r = 1; r < 30; ++r)
            {
                // Start bottom-left
                i = fromi - r;
                j = fromj - r;

                for (int f = 0; f < 4; ++f)
                {
                    int di, dj;
                    switch (f)
                    {
                        case 0:
                            di = 1;
                            dj = 0;
                            break;
                        case 1:
                            di = 0;
                            dj = 1;
                            break;
                        case 2:
                            di = -1;
                            dj = 0;
                            break;
                        default:
                            di = 0;
                            dj = -1;
                            break;
                    }

                    // Each side of a ring of radius r runs 2r steps, so four sides cover its whole
                    // perimeter.
                    for (int step = 0; step < 2 * r; ++step)
                    {
                        if (IsInBounds(i, j) && costFunc(GetTile(i, j).Zone) == 0)
                        {
                            return true;
                        }

                        i += di;
                        j += dj;
                    }
                }
            }

            return false;
        }

        ///<summary>
        ///Flip the pass backwards or forwards over the zones. This results in contiguous tile blocks not 'leaking' islands
        ///if they are diagonally connected and contiguous.
        ///</summary>
        bool islandPassIsPositive = false;
        Stack<Span> spanStack = new Stack<Span>(200);

        /// <summary>
        /// Calculates what blocks are contiguous
        /// </summary>
        public void UpdateIslands(Func<int, int> costFunc)
        {
            // Each call alternates the sign used for island ids, so the tiles still carrying the
            // old sign show which ones this pass has not yet filled.
            islandPassIsPositive = !islandPassIsPositive;
            short fillValue = 0;

            for (int i = 0; i < _tiles.Length; ++i)
            {
                //Skip this tile if we aren't on the right pass to touch this tile
                if ((_tiles[i].Island < 0) != islandPassIsPositive) continue;
                // Ids count away from zero, 1, 2, 3 or -1, -2, -3, so the two passes never reuse
                // each other's values.
                fillValue += (short)(islandPassIsPositive ? 1 : -1);
                FloodFillIsland(i, fillValue, costFunc);
            }
        }

        /// <summary>
        /// Floodfills the contiguous tiles of the same zone from the specified index
        /// </summary>
        /// <param name="startIndex">Starting tile.</param>
        /// <param name="fillValue">Island value to mark the tiles with.</param>
        private void FloodFillIsland(int startIndex, short fillValue, Func<int, int> costFunc)
        {
            // Tiles join an island when costFunc returns the same value for them, not when their
            // raw zones match.
            int localZone = costFunc(_tiles[startIndex].Zone);
            spanStack.Push(new Span(startIndex, startIndex));

            while (spanStack.Count > 0)
            {
                Span span = spanStack.Pop();
                // Spans never cross a row; lineStart and lineEnd limit every horizontal extension
                // to the row containing span.Min.
                int lineStart = span.Min - (span.Min % SizeI);
                int lineEnd = lineStart + SizeI - 1;
                bool minIsFillable = _tiles[span.Min].Island != fillValue && costFunc(_tiles[span.Min].Zone) == localZone;

                int xpos = span.Min;
                if (minIsFillable)
                {
                    //Go to the left as long as the tiles match the zone of the start position
                    while (xpos - 1 >= lineStart && costFunc(_tiles[xpos - 1].Zone) == localZone)
                    {
                        --xpos;
                    }
                }
                else
                {
                    //Go to the right until a tile that can be filled is found
                    while (xpos + 1 <= span.Max && (_tiles[xpos].Island == fillValue || costFunc(_tiles[xpos].Zone) != localZone))
                    {
                        ++xpos;
                    }
                }

                while (_tiles[xpos].Island != fillValue && costFunc(_tiles[xpos].Zone) == localZone)
                {
                    //Go as far as possible to the right in the line and mark the tiles
                    _tiles[xpos].Island = fillValue;
                    int rightEdge = xpos;
                    while (rightEdge + 1 <= lineEnd && costFunc(_tiles[rightEdge + 1].Zone) == localZone)
                    {
                        ++rightEdge;
                        _tiles[rightEdge].Island = fillValue;
                    }

                    //Line above
                    if (rightEdge + SizeI < _tiles.Length)
                    {
                        // Spans for the rows above and below are pushed without a check for
                        // fillable tiles; each pop does that check.
                        spanStack.Push(new Span(xpos + SizeI, rightEdge + SizeI));
                    }
                    //Line below
                    if (xpos - SizeI >= 0)
                    {
                        spanStack.Push(new Span(xpos - SizeI, rightEdge - SizeI));
                    }
                    //Look for the next tile to fill in the span
                    xpos = rightEdge;
                    while (xpos + 1 <= span.Max && (_tiles[xpos].Island == fillValue || costFunc(_tiles[xpos].Zone) != localZone))
                    {
                        ++xpos;
                    }
                }
            }
        }

        /// <summary>
        /// Zone is the value passed to cost functions; Island is the id of the connected region
        /// written by UpdateIslands.
        /// </summary>
        public struct Tile
        {
            public short Zone;
            public short Island;

            public Tile(short zone, short island)
            {
                Zone = zone;
                Island = island;
            }
        }

        public struct Indices
        {
            public Indices(int i, int j)
            {
                this.i = i;
                this.j = j;
            }

            public override string ToString()
            {
                return "[" + i + ", " + j + "]";
            }

            public override bool Equals(object obj)
            {
                return obj != null && obj is Indices && this == (Indices)obj;
            }

            public static bool operator ==(Indices a, Indices b)
            {
                return a.i == b.i && a.j == b.j;
            }

            public static bool operator !=(Indices a, Indices b)
            {
                return a.i != b.i || a.j != b.j;
            }

            public static Indices operator +(Indices a, Indices b)
            {
                return new Indices(a.i + b.i, a.j + b.j);
            }

            public static Indices operator -(Indices a, Indices b)
            {
                return new Indices(a.i - b.i, a.j - b.j);
            }

            public bool Equals(Indices v)
            {
                return this == v;
            }

            public override int GetHashCode()
            {
                unchecked // Overflow is fine, just wrap
                {
                    int hash = 17;
                    hash = hash * 23 + i.GetHashCode();
                    hash = hash * 23 + j.GetHashCode();
                    return hash;
                }
            }

            public int i;
            public int j;
        }

        private struct Span
        {
            public int Min;
            public int Max;

            public Span(int min, int max)
            {
                Min = min;
                Max = max;
            }
        }
    }
}
