/*
 * Hands out attack positions around one building so attackers spread out instead of bunching up.
 * An attacker's range minus half its height picks a ring, and rings are built lazily, cached in
 * attackLocations and keyed only by ring index. Each ring holds slots laid along a perimeter grown
 * by ringIndex·RingDistance. A reserve call picks a free slot, pushes it out to the exact range,
 * slides it toward the building border until the pathfinder accepts it, and records the attacker
 * as Owner. ReleaseAttackLocation frees an attacker's slots and Reset drops every ring. When a
 * ring is full, all its owners are wiped and the search retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Game.Ai;
namespace Game
{
	class AttackSpreader
	{
		/// <summary>
		/// Locations is always allocated. CornerLocations stays null unless corner slots are
		/// requested, so every reader checks for null.
		/// </summary>
		private class AttackRing
		{
			public readonly AttackLocation[] Locations;
			public readonly AttackLocation[] CornerLocations;

			public AttackRing(int numLocations, int cornerLocations = 0)
			{
				Locations = new AttackLocation[numLocations];
				if (cornerLocations > 0)
					CornerLocations = new AttackLocation[cornerLocations];
			}
		}

		/// <summary>
		/// Position is relative to BuildingPosition, and a null Owner marks a free slot. As a
		/// struct it is changed in place through the array index; a foreach copy would not stick.
		/// </summary>
		private struct AttackLocation
		{
			public Vector3 Position;
			public SoldierComponent Owner;
		}

		/// <summary>
		/// Example: range 12 and height 2 give a real range of 11, so ring 2 (floor of 11/5). That
		/// ring's perimeter sits 10 out, and the slot is pushed the remaining 12−10=2 outward.
		/// </summary>
		private const float RingDistance = 5f;

		/// <summary>
		/// A ring is built with the spread distance of the first attacker that asks for it; later
		/// attackers reuse that layout whatever their own spread distance.
		/// </summary>
		private Dictionary<int, AttackRing> attackLocations = new Dictionary<int, AttackRing>();

		private readonly BuildingComponent building;
		private readonly GamePathfindingComponent pathfinder;

		/// <summary>
		/// Built once and reused. Each "Large" variant differs from its partner only in the first
		/// MakeCostFunc argument, and the helpers below choose between them by
		/// CanGoBetweenBuildings.
		/// </summary>
		private readonly Func<int, int> onGridWalkableCostFunc = GamePathfindingComponent.MakeCostFunc(0, 0, 0, -1, 0);
		private readonly Func<int, int> walkableCostFunc = GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, -1);
		private readonly Func<int, int> walkableLargeCostFunc = GamePathfindingComponent.MakeCostFunc(-1, -1, -1, -1, -1);
		private readonly Func<int, int> walkableThroughBarricadeCostFunc = GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, 0);
		private readonly Func<int, int> walkableLargeThroughBarricadeCostFunc = GamePathfindingComponent.MakeCostFunc(-1, -1, -1, -1, 0);
		private readonly Func<int, int> walkableThroughBarricadeAndBuildingsCostFunc = GamePathfindingComponent.MakeCostFunc(0, -1, 0, -1, 0);

		/// <summary>
		/// Side indices match sideTest: 0 is the low-Y edge, 1 the XMax edge, 2 the YMax edge, 3
		/// the low-X edge. Every wall reservation overwrites this field and the two buffers below.
		/// </summary>
		private int[] sideOrder = { 0, 1, 2, 3 };
		private readonly bool[] sideHasWall = new bool[4];
		private readonly bool[] checkCorner = new bool[4];

		/// <summary>
		/// Every generated point takes the building's height, so the probes stay on the building's
		/// plane.
		/// </summary>
		private float Y
		{
			get
			{
				return building.GameObject.WorldPosition.Y;
			}
		}

		private Vector3 BuildingPosition
		{
			get
			{
				return building.GameObject.WorldPosition;
			}
		}

		private Func<int, int> GetWalkableCostFunc(SoldierComponent soldier)
		{
			return soldier.CanGoBetweenBuildings ? walkableCostFunc : walkableLargeCostFunc;
		}

		private Func<int, int> GetWalkableThroughBarricadesCostFunc(SoldierComponent soldier)
		{
			return soldier.CanGoBetweenBuildings ? walkableThroughBarricadeCostFunc : walkableLargeThroughBarricadeCostFunc;
		}

		public AttackSpreader(BuildingComponent building, GamePathfindingComponent gamePathfinder)
		{
			this.building = building;
			pathfinder = gamePathfinder;
		}

		public Vector3 ReserveClosestAttackLocation(SoldierComponent attacker, float range)
		{
			// Both the ring index and the later outward push come from this value, so slots sit at
			// roughly the attacker's reach from the building.
			float realRange = GameMath.Max(range - attacker.PhysicalSize.Y / 2f, 0f);
			int rangeRing = GameMath.FloorInt(realRange / RingDistance);
			AttackRing attackRing = GetBuildingLocations(rangeRing, attacker.SpreadDistance);

			Vector3 attackerPosition = attacker.GameObject.WorldPosition;

			float bestDistSq = -1f;
			int bestLocationIndex = -1;
			// The first pass considers only free slots. If none gives a valid spot, every owner in
			// the ring is cleared and a second pass runs with all slots free.
			for (int j = 0; j < 2; j++)
			{
				for (int i = 0; i < attackRing.Locations.Length; i++)
				{
					if (attackRing.Locations[i].Owner == null)
					{
						// The slot is pushed outward along its own direction from the building
						// centre, by the range left over beyond the ring's offset.
						Vector3 potentialPosition = BuildingPosition + attackRing.Locations[i].Position + attackRing.Locations[i].Position.GetNormalized() * (range - rangeRing * RingDistance);
						Vector3 border = building.NearestPointOnPerimeterFrom(potentialPosition);
						// For buildings only, we only care about validity. For walls, we care about walkability.
						if (FindValidPosition(potentialPosition, border, onGridWalkableCostFunc, out potentialPosition))
						{
							float distSq = attackerPosition.DistanceSq(potentialPosition);
							if (bestLocationIndex < 0 || distSq < bestDistSq)
							{
								bestLocationIndex = i;
								bestDistSq = distSq;
							}
						}
					}
				}
				if (bestLocationIndex >= 0) break;
				for (int i = 0; i < attackRing.Locations.Length; i++)
					attackRing.Locations[i].Owner = null;
			}

			// No valid slot even after clearing gives the nearest perimeter point, and nothing is
			// reserved.
			if (bestLocationIndex == -1)
				return building.NearestPointOnPerimeterFrom(attackerPosition);
			else
			{
				// Recomputed because the search above overwrote potentialPosition. If the
				// attacker's own through-barricade search fails, FindValidPosition leaves the
				// start point unchanged, so the retry with the non-large function starts from the
				// same spot.
				Vector3 potentialPosition = BuildingPosition + attackRing.Locations[bestLocationIndex].Position + attackRing.Locations[bestLocationIndex].Position.GetNormalized() * (range - rangeRing * RingDistance);
				Vector3 border = building.NearestPointOnPerimeterFrom(potentialPosition);
				if (!FindValidPosition(potentialPosition, border, GetWalkableThroughBarricadesCostFunc(attacker), out potentialPosition))
					FindValidPosition(potentialPosition, border, walkableThroughBarricadeCostFunc, out potentialPosition);
				attackRing.Locations[bestLocationIndex].Owner = attacker;
				return potentialPosition;
			}
		}

		public Vector3 ReserveWallAttackLocation(SoldierComponent attacker, float range)
		{
			Vector3 attackerPosition = attacker.GameObject.WorldPosition;

			Rect area = building.Area;
			// Probe points sit half a tile outside each side midpoint and each corner. Corner i
			// lies between side i and side (i+1)%4.
			float borderOffset = pathfinder.TileSize / 2f;

			Vector3[] sideTest = {
				new Vector3(area.Center.X, Y, area.Y - borderOffset),
				new Vector3(area.XMax + borderOffset, Y, area.Center.Y),
				new Vector3(area.Center.X, Y, area.YMax + borderOffset),
				new Vector3(area.X - borderOffset, Y, area.Center.Y)
			};
			Vector3[] checkCornerTest = {
				new Vector3(area.XMax + borderOffset, Y, area.Y - borderOffset),
				new Vector3(area.XMax + borderOffset, Y, area.YMax + borderOffset),
				new Vector3(area.X - borderOffset, Y, area.YMax + borderOffset),
				new Vector3(area.X - borderOffset, Y, area.Y - borderOffset)
			};

			// For a wall piece, the short end sides are the ones that meet more wall: a tall piece
			// marks sides 0 and 2, a wide piece marks 1 and 3, and a square piece marks none.
			// Other buildings ask the pathfinder which zone lies just outside each side.
			if (building.BuildingType == BuildingComponent.Category.Wall)
			{
				sideHasWall[0] = sideHasWall[2] = area.Width < area.Height;
				sideHasWall[1] = sideHasWall[3] = area.Width > area.Height;
			}
			else
			{
				var buildingHasWallZone = Zone.Building | Zone.Wall | ((building.BuildingType == BuildingComponent.Category.Barricade) ? Zone.Barricade : 0);
				for (int i = 0; i < 4; i++)
					sideHasWall[i] = pathfinder.IsZone(sideTest[i], buildingHasWallZone);
			}
			// A corner is worth checking only when both sides next to it touch wall.
			for (int i = 0; i < 4; i++)
				checkCorner[i] = sideHasWall[i] && sideHasWall[(i + 1) % 4];

			// Order the sides by their distance from the attacker.
			// Then we find the approx nearest path length
			// so we can skip side and corner locations if they don't just locate to a valid location,
			// but are also within a 25% distance from the expected nearest path length.
			var sideAttackerSource = attacker.GameObject.WorldPosition;
			// Sides closest to the attacker are measured first, so the shortest path found early
			// bounds the later PathLength calls.
			sideOrder = (from x in sideOrder orderby sideTest[x].DistanceSq(sideAttackerSource) ascending select x).ToArray();

			float realRange = GameMath.Max(range - attacker.PhysicalSize.Y / 2f, 0f);
			int rangeRing = GameMath.FloorInt(realRange / RingDistance);
			var wallAttackLocations = GetWallLocations(rangeRing, attacker.SpreadDistance);
			AttackLocation[] sideLocations = wallAttackLocations.Locations;
			AttackLocation[] cornerLocations = wallAttackLocations.CornerLocations;

			// Slots of side s fill the block [s·locationsPerSide, (s+1)·locationsPerSide), and the
			// corner slots are laid out the same way.
			int locationsPerSide = sideLocations.Length / 4;
			int cornerLocationsPerSide = cornerLocations != null ? cornerLocations.Length / 4 : 0;

			float[] sideDistance = new float[4];
			float[] cornerDistance = new float[4];
			float minSideDistance = -1f;

			// Side locations use distance to side, corner
			// locations use distance to corner for estimates.
			for (int i = 0; i < 4; i++)
			{
				int sideIndex = sideOrder[i];
				sideDistance[sideIndex] = -1f;
				if (!sideHasWall[sideIndex]) // position guaranteed invalid, and cost function entirely wrong for wall sides
				{
					Vector3 destArea = sideTest[sideIndex];
					bool foundValid = false;
					// If the side midpoint is blocked, each slot on that side is tried in turn,
					// sliding from the perimeter toward the slot. The first success supplies the
					// target for the path estimate.
					if (!pathfinder.IsPositionValid(destArea, walkableThroughBarricadeAndBuildingsCostFunc))
					{
						for (int k = 0; k < locationsPerSide; k++)
						{
							Vector3 positionForTestBorder = BuildingPosition + sideLocations[k + sideIndex * locationsPerSide].Position;
							if (FindValidPosition(building.NearestPointOnPerimeterFrom(positionForTestBorder), positionForTestBorder, walkableThroughBarricadeAndBuildingsCostFunc, out destArea))
							{
								foundValid = true;
								break;
							}
						}
					}
					else foundValid = true;
					if (foundValid)
					{
						// The first side measured has no limit. After that, a path longer than
						// 1.25 times the best so far is cut off; for example, a best of 40 caps
						// later searches at 50. A negative length means no path and leaves the
						// side at -1.
						sideDistance[sideIndex] = pathfinder.PathLength(attackerPosition, destArea, walkableThroughBarricadeAndBuildingsCostFunc, minSideDistance < 0f ? float.MaxValue : (minSideDistance * 1.25f));
						if (sideDistance[sideIndex] >= 0f && (minSideDistance < 0 || sideDistance[sideIndex] < minSideDistance))
							minSideDistance = sideDistance[sideIndex];
					}
				}
			}

			// Corners share minSideDistance with the sides, so a short corner path also tightens
			// the side filter.
			for (int i = 0; i < 4; i++)
			{
				cornerDistance[i] = -1f;
				if (checkCorner[i] && cornerLocationsPerSide > 0)
				{
					Vector3 destArea = checkCornerTest[i];
					bool foundValid = false;
					if (!pathfinder.IsPositionValid(destArea, walkableThroughBarricadeAndBuildingsCostFunc))
					{
						for (int k = 0; k < cornerLocationsPerSide; k++)
						{
							Vector3 positionForTestBorder = BuildingPosition + cornerLocations[k + i * cornerLocationsPerSide].Position;
							if (FindValidPosition(building.NearestPointOnPerimeterFrom(positionForTestBorder), positionForTestBorder, walkableThroughBarricadeAndBuildingsCostFunc, out destArea))
							{
								foundValid = true;
								break;
							}
						}
					}
					else foundValid = true;
					if (foundValid)
					{
						cornerDistance[i] = pathfinder.PathLength(attackerPosition, destArea, walkableThroughBarricadeAndBuildingsCostFunc, minSideDistance < 0f ? float.MaxValue : (minSideDistance * 1.25f));
						if (cornerDistance[i] >= 0f && (minSideDistance < 0 || cornerDistance[i] < minSideDistance))
							minSideDistance = cornerDistance[i];
					}
				}
			}

			int endLoc = -1;
			int endCornerLoc = -1;
			float pathDist = 0f;
			Vector3 candidate = Vector3.Zero;
			int remainSides = -1;

			var initialCostFunc = GetWalkableCostFunc(attacker);
			var costFunc = initialCostFunc;
			bool allReservedState = false;

			// The three passes loosen the cost function: first the attacker's own walkable
			// function, then through barricades, then through barricades and buildings. Inside a
			// pass, a failed search clears all owners once and repeats; after that clear, each
			// pass runs once.
			for (int pass = 0; pass < 3; pass++)
			{
				int end = allReservedState ? 1 : 2;

				for (int fair = 0; fair < end; fair++)
				{
					for (int i = 0; i < 4; i++)
					// Only consider valid sides, and only consider sides which are within 25% of the shortest estimated path length.
						if (sideDistance[i] >= 0f && (minSideDistance < 0 || sideDistance[i] < minSideDistance * 1.25f))
						{
							// Slots are ordered from the middle of the side outward, so each side
							// gives up its most central free valid slot. Sides are then compared
							// by straight-line distance.
							for (int j = i * locationsPerSide; j < (i + 1) * locationsPerSide; j++)
							{
								if (sideLocations[j].Owner == null)
								{
									Vector3 potentialPosition = BuildingPosition + sideLocations[j].Position + sideLocations[j].Position.GetNormalized() * (range - rangeRing * RingDistance);
									Vector3 border = building.NearestPointOnPerimeterFrom(potentialPosition);
									if (FindValidPosition(potentialPosition, border, costFunc, out potentialPosition))
									{
										float dist = Vector3.DistanceSq(attackerPosition, potentialPosition);
										// pathDist holds a squared straight-line distance, not a
										// path length.
										if (endLoc == -1 || dist < pathDist)
										{
											endLoc = j;
											pathDist = dist;
											candidate = potentialPosition;
											remainSides = i;
										}
										break;
									}
								}
							}
						}
					// Corner slots are considered only when no side slot was found.
					if (endLoc == -1 && cornerLocationsPerSide > 0)
					{
						for (int i = 0; i < 4; i++)
						// Only consider valid sides, and only consider sides which are within 25% of the shortest estimated path length.
							if (cornerDistance[i] >= 0f && (minSideDistance < 0 || cornerDistance[i] < minSideDistance * 1.25f))
							{
								for (int j = i * cornerLocationsPerSide; j < (i + 1) * cornerLocationsPerSide; j++)
								{
									if (cornerLocations[j].Owner == null)
									{
										Vector3 potentialPosition = BuildingPosition + cornerLocations[j].Position + cornerLocations[j].Position.GetNormalized() * (range - rangeRing * RingDistance);
										Vector3 border = building.NearestPointOnPerimeterFrom(potentialPosition);
										if (FindValidPosition(potentialPosition, border, costFunc, out potentialPosition))
										{
											float dist = Vector3.DistanceSq(attackerPosition, potentialPosition);
											if (endCornerLoc == -1 || dist < pathDist)
											{
												endCornerLoc = j;
												pathDist = dist;
												candidate = potentialPosition;
												remainSides = i;
											}
											break;
										}
									}
								}
							}
					}
					if (endLoc == -1 && endCornerLoc == -1)
					{
						if (!allReservedState)
						{
							for (int b = 0; b < locationsPerSide * 4; b++)
								sideLocations[b].Owner = null;
							for (int b = 0; b < cornerLocationsPerSide * 4; b++)
								cornerLocations[b].Owner = null;
							allReservedState = true;
						}
					}
					else break;
				}
				if (endLoc != -1 || endCornerLoc != -1) break;
				// Closest available location will often be unreachable (through other soldiers) so allow pathfinding
				// through everything except for buildings (buildings are rarely navless in duels, so 2nd case is fine)
				costFunc = pass == 0 ? GetWalkableThroughBarricadesCostFunc(attacker) : walkableThroughBarricadeAndBuildingsCostFunc;
			}

			// Only long ranges (above 55) or attackers that request it go through the costly check
			// below.
			if ((range > 55 || attacker.DoExhaustiveLongRangePlacementAnalysis) && (endLoc != -1 || endCornerLoc != -1))
			{
				// The third case deserves special attention. The general rule is that soldiers don't walk around unreachable
				// locations, so if the soldier can't quite attack some location within the current wall, he won't see it.
				// However, to accomodate archers and wizards in very large spaces, we perform some expensive pathfinding to see
				// how close he can get.

				// This is done by picking some spot within the chosen flank, preferably with no owner...
				// Note that we allow things with spread distance to spread differently in this case, since
				// we don't care how spread out things are in large spaces.

				costFunc = GetWalkableCostFunc(attacker);
				int expensiveFound = -1;
				float expensiveFoundDist = 0f;
				Vector3 expensiveTestedCandidate = Vector3.Zero;
				// remainSides is the index of the chosen side or corner, so this scans that one
				// block of the same array the winning slot came from.
				var flank = endLoc != -1 ? sideLocations : cornerLocations;
				int flankEndpoint = flank.Length / 4;
				int flankBase = remainSides * flankEndpoint;
				int flankCeiling = flankBase + flankEndpoint;
				for (int i = flankBase; i < flankCeiling; ++i)
					if (flank[i].Owner == null)
					{
						// Here the slot sits on the ring itself, without the outward push, and the
						// out parameter overwrites border with the accepted spot.
						Vector3 potentialPosition = BuildingPosition + flank[i].Position;
						Vector3 border = building.NearestPointOnPerimeterFrom(potentialPosition);
						if (FindValidPosition(potentialPosition, border, costFunc, out border))
						{
							float dist = attackerPosition.DistanceSq(border);
							if (expensiveFound == -1 || dist < expensiveFoundDist)
							{
								expensiveFound = i;
								expensiveFoundDist = dist;
								expensiveTestedCandidate = border;
							}
						}
					}

				float bestPathExpense = -1f;
				if (expensiveFound >= 0)
				{
					bestPathExpense = pathfinder.PathLength(attackerPosition, candidate, costFunc);
					// The new spot must beat the original path by at least a quarter of the range.
					// For example, range 60 and an original path of 100 allow at most 85.
					float actualPathExpense = bestPathExpense >= 0 ? pathfinder.PathLength(attackerPosition, expensiveTestedCandidate, costFunc, bestPathExpense - range / 4f) : -1f;
					// Now choose to prefer this location, if it's the same prefer the original position
					if (actualPathExpense >= 0)
					{
						if (endLoc != -1) endLoc = expensiveFound;
						if (endCornerLoc != -1) endCornerLoc = expensiveFound;
						candidate = expensiveTestedCandidate;
						bestPathExpense = actualPathExpense;
					}
				}

				// Near the border means closer than 0.75·range, which is 45 for range 60. The
				// approach position is taken only if its path is shorter by at least half the
				// range.
				Vector3 closestBorderFromCandidate = building.NearestPointOnPerimeterFrom(candidate);
				if (closestBorderFromCandidate.Distance(candidate) < range * 0.75f)
				{
					Vector3 bestApproachCase = pathfinder.GetApproachPosition(attackerPosition, closestBorderFromCandidate, range, costFunc);
					if (bestApproachCase != attackerPosition)
					{
						float approachPathness = pathfinder.PathLength(attackerPosition, bestApproachCase, costFunc, bestPathExpense - range / 2f);
						if (approachPathness >= 0)
						{
							candidate = bestApproachCase;
							bestPathExpense = approachPathness;
						}
					}
				}
			}

			// Nothing found gives the closest valid point to the building from the attacker, and
			// nothing is reserved.
			if (endLoc == -1 && endCornerLoc == -1)
				return pathfinder.ClosestValidPosition(building.NearestPointOnPerimeterFrom(attackerPosition), GetWalkableThroughBarricadesCostFunc(attacker));
			else
			{
				if (endLoc != -1)
					sideLocations[endLoc].Owner = attacker;
				else if (endCornerLoc != -1)
					cornerLocations[endCornerLoc].Owner = attacker;

				return candidate;
			}
		}

		/// <summary>
		/// The owner's ring is not recorded, so every cached ring, both sides and corners, is
		/// scanned.
		/// </summary>
		public void ReleaseAttackLocation(SoldierComponent attacker)
		{
			foreach (var entry in attackLocations)
			{
				var locations = entry.Value.Locations;
				for (int i = 0; i < locations.Length; i++)
					if (locations[i].Owner == attacker)
						locations[i].Owner = null;

				var cornerLocations = entry.Value.CornerLocations;
				if (cornerLocations != null)
					for (int i = 0; i < cornerLocations.Length; i++)
						if (cornerLocations[i].Owner == attacker)
							cornerLocations[i].Owner = null;
			}
		}

		/// <summary>
		/// Drops every ring together with its owners. The next reservation rebuilds from the
		/// building's current area.
		/// </summary>
		public void Reset()
		{
			attackLocations.Clear();
		}

		private AttackRing GetBuildingLocations(int ringIndex, float spreadDistance)
		{
			AttackRing locs;
			if (!attackLocations.TryGetValue(ringIndex, out locs))
			{
				Polyline3 path = GetPerimeter(ringIndex * RingDistance);
				// Slot count is the perimeter length over the spread, capped at 60. A spread
				// larger than the perimeter gives an empty ring, and the caller then falls back to
				// the nearest perimeter point.
				int locCount = GameMath.Min((int)(path.Length / spreadDistance), 60);
				locs = new AttackRing(locCount);
				for (int i = 0; i < locs.Locations.Length; i++)
					locs.Locations[i].Position = path.Lerp((float)i / locs.Locations.Length);
				attackLocations.Add(ringIndex, locs);
			}
			return locs;
		}


		private AttackRing GetWallLocations(int ringIndex, float spreadDistance)
		{
			AttackRing locs;
			if (!attackLocations.TryGetValue(ringIndex, out locs))
			{
				Polyline3 path = GetPerimeter(ringIndex * RingDistance);

				Polyline3[] sideLocationPaths = { new Polyline3(4), new Polyline3(4), new Polyline3(4), new Polyline3(4) };
				Polyline3[] cornerLocationPaths = { new Polyline3(4), new Polyline3(4), new Polyline3(4), new Polyline3(4) };

				// Range 0 gives a perimeter of 4 corners plus the closing vertex. Each side
				// becomes one straight edge and each corner the single vertex between two edges.
				if (path.NumVertices == 5) // Range 0 rotated square. Turn it into a box
				{
					for (int side = 0; side < 4; side++)
					{
						sideLocationPaths[side].AddVertex(path[side]);
						sideLocationPaths[side].AddVertex(path[(side + 1)]);

						cornerLocationPaths[side].AddVertex(path[(side + 1)]);
					}
				}
				else
				{
					// Shift it to the right, 1 to get the first vertex at offset 1 instead of 0 as the first one
					for (int side = 0; side < 4; side++)
					{
						// With 12 vertices, side 0 runs through vertices 1 to 4: half the cut
						// corner, the straight edge, and half the next cut corner. Corner 0 spans
						// vertices 3 to 5 around the XMax/low-Y corner, and the modulo wraps side
						// 3 and corner 3 back to vertex 0.
						sideLocationPaths[side].AddVertex(path[(1 + 3 * side) % 12]);
						sideLocationPaths[side].AddVertex(path[(2 + 3 * side) % 12]);
						sideLocationPaths[side].AddVertex(path[(3 + 3 * side) % 12]);
						sideLocationPaths[side].AddVertex(path[(4 + 3 * side) % 12]);

						cornerLocationPaths[side].AddVertex(path[(3 + 3 * side) % 12]);
						cornerLocationPaths[side].AddVertex(path[(4 + 3 * side) % 12]);
						cornerLocationPaths[side].AddVertex(path[(5 + 3 * side) % 12]);
					}
				}

				// Prefers higher locCount as spreadDistance decreases
				int locCount = GameMath.Clamp((int)(sideLocationPaths[0].Length / spreadDistance), 2, 60);
				// Odd counts are rounded up, so 5 becomes 6. Corner slots exist only for a
				// WallTower; other wall types get 0, which leaves CornerLocations null.
				locCount += locCount % 2;

				int cornerCount = building.BuildingType == BuildingComponent.Category.WallTower ? GameMath.Clamp((int)(sideLocationPaths[0].Length / spreadDistance), 1, 20) : 0;
				cornerCount += cornerCount % 2;

				locs = new AttackRing(locCount * 4, cornerCount * 4);
				for (int side = 0; side < 4; side++)
				{
					for (int i = 0; i < locCount; i++)
					{
						// Fills from the middle outward, alternating. For 6 slots, i=0..5 gives
						// index 3,4,2,5,1,6 and offsets 2.5/6, 3.5/6, 1.5/6, 4.5/6, 0.5/6, 5.5/6,
						// each the centre of one sixth of the path.
						int index = (locCount / 2) + ((i + 1) / 2) * ((i % 2 == 0) ? -1 : 1);
						float offset = (index - 0.5f) / locCount;
						locs.Locations[i + side * locCount].Position = sideLocationPaths[side].Lerp(offset);
					}

					for (int i = 0; i < cornerCount; i++)
					{
						int index = cornerCount / 2 + (i + 1) / 2 * ((i % 2 == 0) ? -1 : 1);
						float offset = (index - 0.5f) / cornerCount;
						locs.CornerLocations[i + side * cornerCount].Position = cornerLocationPaths[side].Lerp(offset);
					}
				}
				attackLocations.Add(ringIndex, locs);
			}
			return locs;
		}

		private bool FindValidPosition(Vector3 from, Vector3 to, Func<int, int> costFunc, out Vector3 pos)
		{
			// Each step advances by one tile along the segment, as a fraction of its length. For a
			// length of 10 and a tile of 1, the step is 0.1, giving about ten probes.
			float searchDistance = pathfinder.TileSize / Vector3.Distance(from, to);

			// This value moves in between lerp, ranging in [0, 1]

			float adjustedRand = 0.1f * (float)building.Scene.Commander.Random.NextDouble();
			do
			{
				pos = Vector3.Lerp(from, to, adjustedRand);
				if (pathfinder.IsPositionValid(pos, costFunc))
					return true;
				adjustedRand += searchDistance;
			} while (adjustedRand <= 1f);

			// On failure pos is the start point, so callers can retry from it unchanged.
			pos = from;
			return false;
		}

		private Polyline3 GetPerimeter(float range)
		{
			Rect bounds = building.GetArea();
			// A good estimate - 4 corners, then every vertex follows a corner of the rectangle that is the building
			Polyline3 poly = new Polyline3(9);

			// The rectangle grows by range on every side. Each corner is cut by one extra point
			// 0.7·range out diagonally, close to the √½ of a true circular arc. Vertices are
			// stored relative to BuildingPosition.
			poly.AddVertex(new Vector3(bounds.X - range, Y, bounds.Y) - BuildingPosition);
			if (range > float.Epsilon)
			{
				poly.AddVertex(new Vector3(bounds.X - 0.7f * range, Y, bounds.Y - 0.7f * range) - BuildingPosition);
				poly.AddVertex(new Vector3(bounds.X, Y, bounds.Y - range) - BuildingPosition);
			}

			poly.AddVertex(new Vector3(bounds.XMax, Y, bounds.Y - range) - BuildingPosition);
			if (range > float.Epsilon)
			{
				poly.AddVertex(new Vector3(bounds.XMax + 0.7f * range, Y, bounds.Y - 0.7f * range) - BuildingPosition);
				poly.AddVertex(new Vector3(bounds.XMax + range, Y, bounds.Y) - BuildingPosition);
			}

			poly.AddVertex(new Vector3(bounds.XMax + range, Y, bounds.YMax) - BuildingPosition);
			if (range > float.Epsilon)
			{
				poly.AddVertex(new Vector3(bounds.XMax + 0.7f * range, Y, bounds.YMax + 0.7f * range) - BuildingPosition);
				poly.AddVertex(new Vector3(bounds.XMax, Y, bounds.YMax + range) - BuildingPosition);
			}

			poly.AddVertex(new Vector3(bounds.X, Y, bounds.YMax + range) - BuildingPosition);
			if (range > float.Epsilon)
			{
				poly.AddVertex(new Vector3(bounds.X - 0.7f * range, Y, bounds.YMax + 0.7f * range) - BuildingPosition);
				poly.AddVertex(new Vector3(bounds.X - range, Y, bounds.YMax) - BuildingPosition);
			}

			// Ended where we started, close the polygon.
			poly.AddVertex(poly[0]);

			return poly;
		}

		public void DebugDraw()
		{
			foreach (var entry in attackLocations)
			{
				// Plain buildings draw every slot yellow. Wall types color each side yellow,
				// white, grey and black in side order and corners green, with owned slots red. The
				// side probes then show cyan when valid through barricades and orange otherwise.
				if (building.BuildingType != BuildingComponent.Category.Wall && building.BuildingType != BuildingComponent.Category.WallTower && building.BuildingType != BuildingComponent.Category.Barricade)
					foreach (var loc in entry.Value.Locations)
						DrawDebug.DrawPoint(BuildingPosition + loc.Position, loc.Owner != null ? Color.Red : Color.Yellow);
				else
				{
					int locationsPerSide = entry.Value.Locations.Length / 4;
					for (int i = 0; i < locationsPerSide; i++)
					{
						DrawDebug.DrawPoint(BuildingPosition + entry.Value.Locations[i].Position, entry.Value.Locations[i].Owner != null ? Color.Red : Color.Yellow);
						DrawDebug.DrawPoint(BuildingPosition + entry.Value.Locations[i + locationsPerSide].Position, entry.Value.Locations[i + locationsPerSide].Owner != null ? Color.Red : Color.White);
						DrawDebug.DrawPoint(BuildingPosition + entry.Value.Locations[i + locationsPerSide * 2].Position, entry.Value.Locations[i + locationsPerSide * 2].Owner != null ? Color.Red : Color.Grey);
						DrawDebug.DrawPoint(BuildingPosition + entry.Value.Locations[i + locationsPerSide * 3].Position, entry.Value.Locations[i + locationsPerSide * 3].Owner != null ? Color.Red : Color.Black);
					}

					int cornerLocationsPerSide = entry.Value.CornerLocations != null ? entry.Value.CornerLocations.Length : 0;
					for (int i = 0; i < cornerLocationsPerSide; i++)
						DrawDebug.DrawPoint(BuildingPosition + entry.Value.CornerLocations[i].Position, entry.Value.CornerLocations[i].Owner != null ? Color.Red : Color.Green);
				}
				Rect area = building.Area;
				float borderOffset = pathfinder.TileSize / 2f;

				Vector3[] sideTest = {
					new Vector3(area.Center.X, Y, area.Y - borderOffset),
					new Vector3(area.XMax + borderOffset, Y, area.Center.Y),
					new Vector3(area.Center.X, Y, area.YMax + borderOffset),
					new Vector3(area.X - borderOffset, Y, area.Center.Y)
				};

				for (int i = 0; i < sideTest.Length; i++)
					DrawDebug.DrawPoint(sideTest[i], pathfinder.IsPositionValid(sideTest[i], walkableThroughBarricadeCostFunc) ? Color.Cyan : Color.Orange);

			}
		}
	}
}
