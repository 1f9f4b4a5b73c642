/*
 * Turns the component's height map into renderable parts. Rebuild builds one full vertex grid in
 * memory, then cuts it into patches of up to 128 by 128 cells, each an indexed triangle part with
 * its own 16-bit index list. The full vertex array is kept as the working copy: SetHeight edits
 * it, and UpdateVertices re-slices it into the existing parts, so Rebuild must first have run on a
 * valid terrain. Quads touching a zero height get degenerate triangles, which is how holes appear.
 */
using System;

namespace Ixtarex.Engine
{
	class TerrainMesh : IDisposable
	{
		private int vertexSize;

		private int cellSize;

		private IMeshPart<Vertex>[, ] parts;

		/// <summary>
		/// This counts cells per patch side; a patch has one more vertex per side, so neighbouring
		/// patches share their border row.
		/// </summary>
		private int patchSize = 128;

		private int patchCount;

		private Vertex[] vertices;

		private Texture gridTexture;

		private TerrainComponent terrain;

		public TerrainMesh(TerrainComponent terrain)
		{
			this.terrain = terrain;
			patchCount = 0;
		}

		public void Rebuild()
		{
			InitGridTexture();

			terrain.ClearParts();

			vertexSize = terrain.Size;
			cellSize = vertexSize - 1;

			// An empty map or any zero scale axis leaves a single empty part instead of a mesh.
			if (terrain.Size == 0 || terrain.Heights == null || terrain.Heights.Size == 0 || terrain.Scale.X == 0 || terrain.Scale.Y == 0 || terrain.Scale.Z == 0)
			{
				terrain.AddPart<Vertex>(PrimitiveType.TriangleList, 1, 0);
				return;
			}

			BuildVertices();

			patchCount = GameMath.CeilInt((float)cellSize / patchSize);
			parts = new IMeshPart<Vertex>[patchCount, patchCount];

			using (Material mat = Material.CreateDefault(DefaultMaterialType.Color))
			{
				for (int y = 0; y < patchCount; ++y)
				{
					for (int x = 0; x < patchCount; ++x)
					{
						// The last patch takes the remaining cells, a full patch when cellSize is a multiple
						// of 128. E.g. 300 cells give patches of 128, 128 and 44.
						int width = x < (patchCount - 1) ? patchSize : cellSize - (patchCount - 1) * patchSize;
						int height = y < (patchCount - 1) ? patchSize : cellSize - (patchCount - 1) * patchSize;

						// Width and height passed here are vertex counts, one more than the cell
						// counts.
						parts[x, y] = BuildPatch(x * patchSize, y * patchSize, width + 1, height + 1);
						parts[x, y].Material = mat;
					}
				}
			}

			terrain.UpdateBoundingBox();
		}

		private IMeshPart<Vertex> BuildPatch(int x, int y, int width, int height)
		{
			Vertex[] patchVertices = BuildPatchVertices(x, y, width, height);
			short[] patchIndices = BuildPatchIndices(x, y, width, height, patchVertices);

			IMeshPart<Vertex> part = terrain.AddPart<Vertex>(PrimitiveType.IndexedTriangleList, patchVertices.Length, patchIndices.Length);

			part.SetVertices(patchVertices);
			part.SetIndices(patchIndices);
			part.PrimitiveCount = patchIndices.Length / 3;

			return part;
		}

		public void UpdateVertices()
		{
			for (int y = 0; y < patchCount; ++y)
			{
				for (int x = 0; x < patchCount; ++x)
				{
					int width = x < (patchCount - 1) ? patchSize : cellSize - (patchCount - 1) * patchSize;
					int height = y < (patchCount - 1) ? patchSize : cellSize - (patchCount - 1) * patchSize;

					// These must match Rebuild's patch sizes so each vertex array fits the part it
					// was built for.
					parts[x, y].SetVertices(BuildPatchVertices(x * patchSize, y * patchSize, width + 1, height + 1));
				}
			}
		}

		private void BuildVertices()
		{
			vertices = new Vertex[vertexSize * vertexSize];

			for (int y = 0; y < vertexSize; ++y)
			{
				// Texture coordinates divide by vertexSize, not cellSize, so the far edge stays
				// below 1; e.g. 128 / 129 is 0.992.
				float ty = (float)y / vertexSize;
				for (int x = 0; x < vertexSize; ++x)
				{
					float tx = (float)x / vertexSize;

					float height = terrain.Heights.GetHeight(x, y);
					Vector2 gradient = terrain.Heights.GetLinearGradient(x, y);
					float divergence = terrain.Heights.GetLinearDivergence(x, y);
					float curl = 0;

					// Grid coordinates alternate between 0 and 1 from vertex to vertex, so each
					// cell spans the grid texture once, mirrored in every other cell.
					float gridX = x % 2 == 0 ? 0 : 1;
					float gridY = y % 2 == 0 ? 0 : 1;

					vertices[x + y * vertexSize] = new Vertex
					{
						Position = new Vector3(x, height, y) * terrain.Scale,
						Normal = Vector3.Up,
						Color = (Color32)TerrainUtil.GetColor(height, gradient, divergence, curl),
						Texture = new Vector2(tx, ty),
						GridTexture = new Vector2(gridX, gridY)
					};
				}
			}
		}

		private Vertex[] BuildPatchVertices(int offsetX, int offsetY, int width, int height)
		{
			Vertex[] patchVertices = new Vertex[width * height];

			for (int y = 0; y < height; ++y)
			{
				// jumpOriginal is the row start in the full grid, and jumpNew the row start in the
				// patch.
				int jumpOriginal = (y + offsetY) * vertexSize;
				int jumpNew = y * width;

				for (int x = 0; x < width; ++x)
				{
					int cx = offsetX + x;

					patchVertices[x + jumpNew] = vertices[cx + jumpOriginal];
				}
			}

			return patchVertices;
		}

		private short[] BuildPatchIndices(int offsetX, int offsetY, int width, int height, Vertex[] vertices)
		{
			short[] indices = new short[(width - 1) * (height - 1) * 6];

			for (int y = 0; y < height - 1; ++y)
			{
				for (int x = 0; x < width - 1; ++x)
				{
					// Indices are local to the patch. E.g. with width 129, quad (2, 1) is quad
					// number 130 and its top-left is vertex 131, so it uses 131, 132, 260 and 261.
					int currentQuadNumber = x + y * (width - 1);
					int cx = x + y * width;

					if (currentQuadNumber + width + 1 > UInt16.MaxValue)
					{
						throw new OverflowException("Index value too high");
					}

					short topLeft = (short)(cx);
					short topRight = (short)(cx + 1);
					short bottomLeft = (short)(cx + width);
					short bottomRight = (short)(cx + width + 1);

					// A world Y of exactly 0 marks a hole; since Rebuild refuses a zero Y scale,
					// this is a map height of 0. All six indices become 0, which draws nothing.
					bool hide = vertices[topLeft].Position.Y == 0 || vertices[topRight].Position.Y == 0 || vertices[bottomLeft].Position.Y == 0 || vertices[bottomRight].Position.Y == 0;

					if (hide)
					{
						indices[currentQuadNumber * 6 + 0] = 0;
						indices[currentQuadNumber * 6 + 1] = 0;
						indices[currentQuadNumber * 6 + 2] = 0;

						indices[currentQuadNumber * 6 + 3] = 0;
						indices[currentQuadNumber * 6 + 4] = 0;
						indices[currentQuadNumber * 6 + 5] = 0;
					}
					else if ((x + y) % 2 == 0)
					{
						indices[currentQuadNumber * 6 + 0] = topRight;
						indices[currentQuadNumber * 6 + 1] = topLeft;
						indices[currentQuadNumber * 6 + 2] = bottomLeft;

						indices[currentQuadNumber * 6 + 3] = bottomLeft;
						indices[currentQuadNumber * 6 + 4] = bottomRight;
						indices[currentQuadNumber * 6 + 5] = topRight;
					}
					else
					{
						indices[currentQuadNumber * 6 + 0] = topLeft;
						indices[currentQuadNumber * 6 + 1] = bottomLeft;
						indices[currentQuadNumber * 6 + 2] = bottomRight;

						indices[currentQuadNumber * 6 + 3] = bottomRight;
						indices[currentQuadNumber * 6 + 4] = topRight;
						indices[currentQuadNumber * 6 + 5] = topLeft;
					}
				}
			}

			return indices;
		}

		private void InitGridTexture()
		{
			if (gridTexture != null)
			{
				gridTexture.Dispose();
			}

			gridTexture = new Texture(512, 512, PixelFormat.A8R8G8B8, true);

			// This is the row pitch in pixels, so pixels go to j + i * offset, which stays correct
			// if rows are wider than 512.
			int offset = gridTexture.Levels[0].Stride / 4;

			uint[] _gridPixelsUInt = new uint[512 * gridTexture.Levels[0].Stride / 4];
			for (int i = 0; i < 512; ++i)
			{
				for (int j = 0; j < 512; ++j)
				{
					uint color = 0xFFFFFF00;

					// A two-pixel band along the top rows and left columns gets a colour different
					// from the rest.
					if (j < 2 || i < 2)
					{
						color = 0xFFFFFFFF;
					}

					_gridPixelsUInt[j + i * offset] = color;
				}
			}

			gridTexture.Levels[0].SetPixels(_gridPixelsUInt);
			gridTexture.GenerateMipMaps();
		}

		public void SetHeight(int x, int y, float h)
		{
			// Y is 0 for hole
			Vector3 position = vertices[x + y * vertexSize].Position;
			position.Y = h * terrain.Scale.Y;
			vertices[x + y * vertexSize].Position = position;

			// Only the in-memory vertex changes. Parts see it after UpdateVertices, and hole
			// indices are recomputed only by Rebuild.
			vertices[x + y * vertexSize].Color = (Color32)TerrainUtil.GetColor(h, Vector2.Zero, 0, 0);
		}

		public void Dispose()
		{
			// Parts are created through the terrain, so the grid texture is the only thing
			// released here.
			if (gridTexture != null)
				gridTexture.Dispose();
		}

		/// <summary>
		/// The vertex layout is read through these attributes: a position, a normal (always Up as
		/// built), one colour and two texture coordinate sets.
		/// </summary>
		private struct Vertex
		{
			[VertexPosition]
			public Vector3 Position;

			[VertexNormal]
			public Vector3 Normal;

			[VertexColor(0)]
			public Color32 Color;

			[VertexTexture(0)]
			public Vector2 Texture;

			[VertexTexture(1)]
			public Vector2 GridTexture;
		}
	}
}
