/*
 * A terrain component that owns a HeightMap and a TerrainMesh and keeps them in step. Setting
 * HeightMapFile, Scale or the private Size rebuilds the whole mesh, because vertex positions bake
 * in the scale. SetHeight edits the map and the mesh's vertex copy, and UpdateMesh then pushes
 * those vertices to the parts. RayToTerrainCollision walks a ray across the grid in height-map
 * units, testing each cell's two triangles with the same diagonal choice the mesh uses.
 */
namespace Ixtarex.Engine
{
	using System;
	using Ixtarex.Util;

	[Component("Graphics/Terrain")]
	public class TerrainComponent : MeshComponent
	{
		private Vector3 scale;

		private int size;

		private string heightMapFile;

		private TerrainMesh mesh;

		private HeightMap heights;

		public TerrainComponent()
		{
			heights = new HeightMap();
			size = 0;
			// Map heights run from 0 to 1, so Y turns them into world height, while X and Z give
			// the spacing of grid points.
			scale = new Vector3(1, 50, 1);
			mesh = new TerrainMesh(this);

			// The mesh owns a grid texture that is released together with the component.
			Disposing += TerrainComponent_Disposing;

			mesh.Rebuild();
		}

		private void TerrainComponent_Disposing()
		{
			if (mesh != null)
			{
				mesh.Dispose();
			}
		}

		[Ixtarex.Util.FileName("Raw File", "*.raw")]
		public string HeightMapFile
		{
			get
			{
				return heightMapFile;
			}

			set
			{
				if (heightMapFile != value)
				{
					heightMapFile = value;
					// A failed load leaves an empty map, so Size becomes 0 and the mesh rebuild
					// bails out.
					heights.LoadRawFile(HeightMapFile);
					size = heights.Size;
					mesh.Rebuild();
				}
			}
		}

		public void SetHeight(int x, int y, float height)
		{
			heights.SetHeight(x, y, height);
			// The mesh change stays in its vertex copy until UpdateMesh is called.
			mesh.SetHeight(x, y, height);
		}

		public int Size
		{
			get
			{
				return size;
			}

			private set
			{
				if (size != value)
				{
					size = value;
					mesh.Rebuild();
				}
			}
		}

		public Vector3 Scale
		{
			get
			{
				return scale;
			}

			set
			{
				if (scale != value)
				{
					scale = value;
					mesh.Rebuild();
				}
			}
		}

		public TerrainCollisionResult RayToTerrainCollision(Line3 worldRay)
		{
			Line3 ray = GameObject.WorldToObject(worldRay);

			// Apply scale inverse so the grid in on integer position
			ray.Start = ray.Start / scale;
			// After this, Y is also in raw height-map units, matching the values Test reads from
			// the map.
			ray.End = ray.End / scale;

			Vector2 end = new Vector2(ray.End.X, ray.End.Z);
			Vector2 start = new Vector2(ray.Start.X, ray.Start.Z);

			// Using Bresenham Line Algorithm
			float dx = end.X - start.X;
			float dy = end.Y - start.Y;
			float step = dy / dx;

			bool testXLine;
			float dir;
			Vector2 offset;
			float deltaLength;
			// The walk steps one unit along whichever of X or Z changes more and moves the other
			// by step per unit. E.g. from (0,0) to (10,4): step is 0.4, and there are ten steps at
			// x = l, y = 0.4 l.
			if (GameMath.Abs(step) < 1)
			{
				testXLine = true;
				dir = Math.Sign(dx);
				offset = new Vector2(0, 1);
				deltaLength = dx;
			}
			else
			{
				step = dx / dy;

				testXLine = false;
				dir = Math.Sign(dy);
				offset = new Vector2(1, 0);
				deltaLength = dy;
			}

			float rayLength = GameMath.CeilInt(GameMath.Abs(deltaLength));
			for (float l = 0; l < GameMath.CeilInt(rayLength); ++l)
			{
				// Multiplying by dir walks backward when needed; it also fixes the minor offset,
				// because step = minor / major carries the major axis's sign.
				float tx = testXLine ? l * dir : step * l * dir;
				float ty = testXLine ? step * l * dir : l * dir;

				tx += start.X;
				ty += start.Y;

				Vector3 position;
				float bestPositionSquareDistance = Single.PositiveInfinity;
				Vector3 bestPosition = Vector3.Zero;

				if (Test((int)tx, (int)ty, ray, out position))
				{
					float squareDistance = (position - ray.Start).LengthSq;
					if (squareDistance < bestPositionSquareDistance)
					{
						bestPositionSquareDistance = squareDistance;
						bestPosition = position;
					}
				}

				// Neighbours across the minor axis are tested too: (tx, ty ± 1) when X is major,
				// and (tx ± 1, ty) when Z is major.
				if (Test((int)(tx + offset.X), (int)(ty - offset.Y), ray, out position))
				{
					float squareDistance = (position - ray.Start).LengthSq;
					if (squareDistance < bestPositionSquareDistance)
					{
						bestPositionSquareDistance = squareDistance;
						bestPosition = position;
					}
				}

				if (Test((int)(tx - offset.X), (int)(ty + offset.Y), ray, out position))
				{
					float squareDistance = (position - ray.Start).LengthSq;
					if (squareDistance < bestPositionSquareDistance)
					{
						bestPositionSquareDistance = squareDistance;
						bestPosition = position;
					}
				}

				// The first step with any hit returns the nearest of its hits, scaled back and
				// moved to world space. Its UV is the grid position divided by size.
				if (!Single.IsInfinity(bestPositionSquareDistance))
				{
					return new TerrainCollisionResult
					{
						Collided = true,
						Position = GameObject.ObjectToWorld(bestPosition * scale),
						TerrainUV = new Vector2(bestPosition.X, bestPosition.Z) / size
					};
				}
			}

			return new TerrainCollisionResult { Collided = false };
		}

		private bool Test(int x, int y, Line3 ray, out Vector3 position)
		{
			// A cell needs all four corners, so only x and y from 0 to size - 2 are tested.
			if (x < 0 || y < 0 || x >= size - 1 || y >= size - 1)
			{
				position = Vector3.Zero;
				return false;
			}

			Vector3 c0, c1, c2;
			Vector3 d0, d1, d2;

			float topLeft = heights.GetHeight(x, y);
			float topRight = heights.GetHeight(x + 1, y);
			float bottomLeft = heights.GetHeight(x, y + 1);
			float bottomRight = heights.GetHeight(x + 1, y + 1);

			// The split diagonal alternates with cell parity exactly as in TerrainMesh's indices:
			// even cells split top-right to bottom-left, odd cells top-left to bottom-right.
			// Changing one without the other makes picks disagree with the drawn surface.
			if ((x + y) % 2 == 0)
			{
				c0 = new Vector3(x, topLeft, y);
				c1 = new Vector3(x + 1, topRight, y);
				c2 = new Vector3(x, bottomLeft, y + 1);

				d0 = new Vector3(x + 1, bottomRight, y + 1);
				d1 = new Vector3(x, bottomLeft, y + 1);
				d2 = new Vector3(x + 1, topRight, y);
			}
			else
			{
				c0 = new Vector3(x + 1, topRight, y);
				c1 = new Vector3(x, topLeft, y);
				c2 = new Vector3(x + 1, bottomRight, y + 1);

				d0 = new Vector3(x, bottomLeft, y + 1);
				d1 = new Vector3(x, topLeft, y);
				d2 = new Vector3(x + 1, bottomRight, y + 1);
			}

			Vector3 bestPosition = Vector3.Zero;
			float bestPositionSquareDistance = Single.PositiveInfinity;

			float distanceSquared;

			if (TestTriangle(c0, c1, c2, ray, out position))
			{
				distanceSquared = (position - ray.Start).LengthSq;
				if (distanceSquared < bestPositionSquareDistance)
				{
					bestPositionSquareDistance = distanceSquared;
					bestPosition = position;
				}
			}

			if (TestTriangle(d0, d1, d2, ray, out position))
			{
				distanceSquared = (position - ray.Start).LengthSq;
				if (distanceSquared < bestPositionSquareDistance)
				{
					bestPositionSquareDistance = distanceSquared;
					bestPosition = position;
				}
			}

			if (!Single.IsInfinity(bestPositionSquareDistance))
			{
				position = bestPosition;
				return true;
			}
			else
			{
				position = Vector3.Zero;
				return false;
			}
		}

		private bool TestTriangle(Vector3 p0, Vector3 p1, Vector3 p2, Line3 ray, out Vector3 position)
		{
			// A NaN intersection counts as no hit.
			Vector3 p = Plane.FromPoints(p0, p1, p2).IntersectWithLine(ray);

			if (p.IsNaN)
			{
				position = Vector3.Zero;
				return false;
			}

			// This solves p - p0 = b1 e01 + b2 e02 from the dot-product equations; denom and both
			// numerators share one sign, so the ratios hold. E.g. p0 + 0.25 e01 + 0.5 e02 gives b1
			// = 0.25 and b2 = 0.5, which is inside.
			Vector3 e01 = p1 - p0;
			Vector3 e02 = p2 - p0;

			Vector3 sd = p - p0;

			float d1 = e01.Dot(e01);
			float d2 = e01.Dot(e02);
			float d3 = e02.Dot(e02);

			float d4 = sd.Dot(e01);
			float d5 = sd.Dot(e02);

			float denom = d2 * d2 - d1 * d3;
			float b1 = (d2 * d5 - d3 * d4) / denom;
			float b2 = (d2 * d4 - d1 * d5) / denom;

			// position is rebuilt from the weights, so it is filled in even on a miss.
			position = p0 + b1 * e01 + b2 * e02;

			if (b1 >= 0 && b2 >= 0 && (b1 + b2) < 1)
			{
				return true;
			}

			return false;
		}

		public void UpdateMesh()
		{
			mesh.UpdateVertices();
		}

		[Verb("Create")]
		public void CreateHeightMap()
		{
			// The new map is Size square with every height at 0.25; Size itself does not change.
			heights = new HeightMap(Size);
			mesh.Rebuild();
		}

		public HeightMap Heights
		{
			get
			{
				return heights;
			}
		}
	}
}
