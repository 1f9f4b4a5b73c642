/*
 * Buckets game objects into a fixed grid of square tiles on the XZ plane, so range and
 * nearest-object queries scan only nearby tiles. Each tracked object remembers the tile it was
 * filed under. Update must be called after objects move, because queries read the buckets.
 * Positions outside the bounds are clamped into the border tiles, so every position maps to a
 * valid tile. Nearest-object queries can rank by an optional walking-distance estimate instead of
 * straight-line distance.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    internal class GridSpatialPartition : IEnumerable<GameObject>
    {
        /// <summary>
        /// When set, the nearest-object queries rank candidates by its squared walking-distance
        /// estimate instead of squared straight-line distance.
        /// </summary>
        public WalkingDistanceApproximator walkingDistanceApproximator;

        private float tileSize = 20;
        private Vector2 origin;
        private int sizeI;
        private int sizeJ;

        /// <summary>
        /// Pairs an object with the tile it was last filed under, so removal and moves find the
        /// right bucket even after the object has moved.
        /// </summary>
        struct TrackedObject
        {
            public GameObject GameObject;
            public IndexPair Index;
        }

        private List<TrackedObject> trackedObjects = new List<TrackedObject>(128);
        private List<GameObject>[,] grid;

        public GridSpatialPartition(Vector2 min, Vector2 max, float tileSize)
        {
            this.tileSize = tileSize;

            // The bounds are padded by one tile on each side. E.g. min 0, max 100 and tileSize 20
            // give minX -1, maxX 6, origin -20 and 8 columns.
            var minX = GameMath.FloorInt(min.X / tileSize) - 1;
            var minY = GameMath.FloorInt(min.Y / tileSize) - 1;
            var maxX = GameMath.FloorInt(max.X / tileSize) + 1;
            var maxY = GameMath.FloorInt(max.Y / tileSize) + 1;

            origin = new Vector2(tileSize * minX, tileSize * minY);

            sizeI = maxX - minX + 1;
            sizeJ = maxY - minY + 1;
            grid = new List<GameObject>[sizeI, sizeJ];

            for (int i = 0; i < sizeI; ++i)
                for (int j = 0; j < sizeJ; ++j)
                    grid[i,j] = new List<GameObject>();
        }

        public void Add(GameObject gameObject)
        {
            var ip = GetIndex(gameObject.WorldPosition);

            // There is no duplicate check, so adding the same object twice tracks and files it
            // twice.
            trackedObjects.Add(new TrackedObject() { GameObject = gameObject, Index = ip });
            grid[ip.i, ip.j].Add(gameObject);
        }

        public void Remove(GameObject gameObject)
        {
            for (int i = 0; i < trackedObjects.Count; ++i)
            {
                // Matches by reference, so an object is found only through the exact instance that
                // was added.
                if (ReferenceEquals(trackedObjects[i].GameObject, gameObject))
                {
                    var ip = trackedObjects[i].Index;
                    grid[ip.i, ip.j].Remove(gameObject);
                    trackedObjects.RemoveAt(i);
                }
            }
        }

        public void Update()
        {
            UpdatePositions();
        }

        public void Clear()
        {
            trackedObjects.Clear();

            for (int i = 0; i < sizeI; ++i)
                for (int j = 0; j < sizeJ; ++j)
                    grid[i, j].Clear();
        }

        public int Count
        {
            get { return trackedObjects.Count; }
        }

        /// <summary>
        /// Only objects whose tile changed are moved between buckets. The modified copy is written
        /// back into the list because TrackedObject is a value type.
        /// </summary>
        private void UpdatePositions()
        {
            for (int i = 0; i < trackedObjects.Count; ++i)
            {
                var trackedObject = trackedObjects[i];
                var currentIP = trackedObject.Index;
                var newIP = GetIndex(trackedObject.GameObject.WorldPosition);

                if (!currentIP.Equals(newIP))
                {
                    grid[currentIP.i, currentIP.j].Remove(trackedObject.GameObject);
                    grid[newIP.i, newIP.j].Add(trackedObject.GameObject);
                    trackedObject.Index = newIP;
                    trackedObjects[i] = trackedObject;
                }
            }
        }

        private struct IndexPair : System.IEquatable<IndexPair>
        {
            public int i, j;
            public bool Equals(IndexPair other)
            {
                return i == other.i && j == other.j;
            }
        }

        /// <summary>
        /// World X maps to column i and world Z to row j, clamped to the grid. The overload below
        /// takes planar coordinates already in that X/Z order.
        /// </summary>
        private IndexPair GetIndex(Vector3 position)
        {
            return new IndexPair
            {
                i = GameMath.Clamp(GameMath.FloorInt((position.X - origin.X) / tileSize), 0, sizeI - 1),
                j = GameMath.Clamp(GameMath.FloorInt((position.Z - origin.Y) / tileSize), 0, sizeJ - 1)
            };
        }

        private IndexPair GetIndex(float x, float y)
        {
            var i = GameMath.FloorInt((x - origin.X) / tileSize);
            var j = GameMath.FloorInt((y - origin.Y) / tileSize);

            return new IndexPair
            {
                i = GameMath.Clamp(i, 0, sizeI - 1),
                j = GameMath.Clamp(j, 0, sizeJ - 1)
            };
        }

        /// <summary>
        /// The rect's X/Y are world X/Z. Every tile touching the rect is scanned, then objects are
        /// filtered by their exact position, so objects clamped into border tiles from outside the
        /// rect are dropped.
        /// </summary>
        public IEnumerable<GameObject> GetObjectsInRect(Rect area, System.Func<GameObject, bool> predicate = null)
        {
            var ipMin = GetIndex(area.X, area.Y);
            var ipMax = GetIndex(area.XMax, area.YMax);

            for (int j = ipMin.j; j <= ipMax.j; ++j)
            {
                for (int i = ipMin.i; i <= ipMax.i; ++i)
                {
                    foreach (var gameObject in grid[i, j])
                    {
                        if (!area.Contains(new Vector2(gameObject.WorldPosition.X, gameObject.WorldPosition.Z)))
                            continue;

                        if (predicate != null && !predicate(gameObject))
                            continue;

                        yield return gameObject;
                    }
                }
            }
        }

        /// <summary>
        /// Scans the tiles of the circle's bounding square and keeps objects within radius by
        /// Vector3 squared distance, which also counts height differences.
        /// </summary>
        public IEnumerable<GameObject> GetObjectInCircle(Vector3 center, float radius, System.Func<GameObject, bool> selector = null)
        {
            var rSq = radius * radius;
            var ipMin = GetIndex(center.X - radius, center.Z - radius);
            var ipMax = GetIndex(center.X + radius, center.Z + radius);

            for (int j = ipMin.j; j <= ipMax.j; ++j)
            {
                for (int i = ipMin.i; i <= ipMax.i; ++i)
                {
                    foreach (var gameObject in grid[i, j])
                    {
                        if (center.DistanceSq(gameObject.WorldPosition) > rSq)
                            continue;

                        if (selector != null && !selector(gameObject))
                            continue;

                        yield return gameObject;
                    }
                }
            }
        }

        /// <summary>
        /// Grows a square search one tile at a time and stops once a match within the range lies no
        /// farther than the square's half-width, or once the square reaches maxRange. With a walking approximator, a
        /// closer object in a larger ring can be missed.
        /// </summary>
        public GameObject GetClosestFrom(Vector3 position, float minRange, float maxRange, System.Func<GameObject, bool> predicate = null)
        {
            if (trackedObjects.Count == 0)
                return null;

            GameObject result = null;
            float distance = 0;
            float minRangeSq = minRange * minRange;
            float maxRangeSq = maxRange * maxRange;

            int k = 0;
            
            do
            {
                ++k;
                
                // The square has a half-width of k tiles around position, e.g. 40 by 40 for k=1
                // and 80 by 80 for k=2 with tileSize 20. Each pass rescans the whole square, inner
                // tiles included.
                var rect = new Rect(position.X - k * tileSize, position.Z - k * tileSize, 2 * k * tileSize, 2 * k * tileSize);

                foreach (var gameObject in GetObjectsInRect(rect))
                {
                    if (predicate != null && !predicate(gameObject))
                        continue;

                    float newDistance;
                    newDistance = walkingDistanceApproximator != null ?  walkingDistanceApproximator.ApproximateWalkingDistanceSq(position, gameObject.WorldPosition) : position.DistanceSq(gameObject.WorldPosition);

                    // Both range limits are exclusive and compared in squared units.
                    if ((result == null || newDistance < distance) && newDistance < maxRangeSq && newDistance > minRangeSq)
                    {
                        result = gameObject;
                        distance = newDistance;
                    }
                }
            }
            while ((result == null || distance > (k * tileSize) * (k * tileSize)) && (k * tileSize) < maxRange);

            return result;
        }

        /// <summary>
        /// Candidates are collected by straight distance around rangePosition but ranked by
        /// distance from from, which can be a different point.
        /// </summary>
        public GameObject GetClosestFromAroundPosition(Vector3 from, Vector3 rangePosition, float maxRange, System.Func<GameObject, bool> predicate = null)
        {
            if (trackedObjects.Count == 0)
                return null;

            GameObject result = null;
            float distance = 0;

            foreach (var gameObject in GetObjectInCircle(rangePosition, maxRange))
            {
                if (predicate != null && !predicate(gameObject))
                    continue;

                float newDistance;
                newDistance = walkingDistanceApproximator != null ? walkingDistanceApproximator.ApproximateWalkingDistanceSq(from, gameObject.WorldPosition) : from.DistanceSq(gameObject.WorldPosition);

                if (result == null || newDistance < distance)
                {
                    result = gameObject;
                    distance = newDistance;
                }
            }
            return result;
        }

        /// <summary>
        /// Enumerates tracked objects in the order they were added, independent of their tiles.
        /// </summary>
        public IEnumerator<GameObject> GetEnumerator()
        {
            return trackedObjects.Select(x => x.GameObject).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
