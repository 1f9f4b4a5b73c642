using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	public partial class GridFieldComponent<T>
	{
		/// <summary>
		/// Most cells in one mesh part, so the part's 4 vertices per cell stay within the 16-bit
		/// indices.
		/// </summary>
		private const int MaxCellsPerPart = 8000;

		/// <summary>
		/// Rebuilds the mesh from Field: cell (x, y) is a flat quad from (x, y) * TileSize to
		/// (x + 1, y + 1) * TileSize in the XZ plane, coloured with GetValueColor and drawn with
		/// one material per value (textured with GetValueTexture when it names a file). Cells
		/// holding default(T) are left out unless ShowEmptyCells is set, and so are cells whose
		/// colour is fully transparent. Nothing is built in headless mode.
		/// </summary>
		private void RebuildMeshes()
		{
			dirty = false;
			ClearParts();

			if (Scene == null || Scene.Headless)
			{
				return;
			}

			var bounds = Field.Bounds;
			var cellsByValue = new Dictionary<T, List<int>>();
			var order = new List<T>();
			int width = bounds.MaxX - bounds.MinX + 1;
			for (int y = bounds.MinY; y <= bounds.MaxY; y++)
			{
				for (int x = bounds.MinX; x <= bounds.MaxX; x++)
				{
					T value = Field[x, y];
					if (!showEmptyCells && EqualityComparer<T>.Default.Equals(value, default(T)))
					{
						continue;
					}
					List<int> cells;
					if (!cellsByValue.TryGetValue(value, out cells))
					{
						cells = new List<int>();
						cellsByValue[value] = cells;
						order.Add(value);
					}
					// Cells are kept as their row-major index within the bounds.
					cells.Add((x - bounds.MinX) + (y - bounds.MinY) * width);
				}
			}

			foreach (T value in order)
			{
				Color32 color = (Color32)GetValueColor(value);
				if (color.A == 0)
				{
					continue;
				}

				Material material = GetValueMaterial(value);
				List<int> cells = cellsByValue[value];
				for (int first = 0; first < cells.Count; first += MaxCellsPerPart)
				{
					int count = Math.Min(MaxCellsPerPart, cells.Count - first);
					var vertices = new GridFieldVertex[count * 4];
					var indices = new short[count * 6];
					for (int i = 0; i < count; i++)
					{
						int cell = cells[first + i];
						float x0 = (bounds.MinX + cell % width) * TileSize;
						float z0 = (bounds.MinY + cell / width) * TileSize;
						float x1 = x0 + TileSize;
						float z1 = z0 + TileSize;

						vertices[i * 4] = new GridFieldVertex { Position = new Vector3(x0, 0, z0), Color = color, Texture = new Vector2(0, 0) };
						vertices[i * 4 + 1] = new GridFieldVertex { Position = new Vector3(x1, 0, z0), Color = color, Texture = new Vector2(1, 0) };
						vertices[i * 4 + 2] = new GridFieldVertex { Position = new Vector3(x1, 0, z1), Color = color, Texture = new Vector2(1, 1) };
						vertices[i * 4 + 3] = new GridFieldVertex { Position = new Vector3(x0, 0, z1), Color = color, Texture = new Vector2(0, 1) };

						indices[i * 6] = (short)(i * 4);
						indices[i * 6 + 1] = (short)(i * 4 + 2);
						indices[i * 6 + 2] = (short)(i * 4 + 1);
						indices[i * 6 + 3] = (short)(i * 4);
						indices[i * 6 + 4] = (short)(i * 4 + 3);
						indices[i * 6 + 5] = (short)(i * 4 + 2);
					}

					var part = AddPart<GridFieldVertex>(PrimitiveType.IndexedTriangleList, vertices.Length, indices.Length, material);
					part.SetVertices(vertices);
					part.SetIndices(indices);
					part.PrimitiveCount = indices.Length / 3;
				}
			}

			UpdateBoundingBox();
		}

		/// <summary>
		/// The material drawing cells of a value, made once and kept in meshMaterials: a blended
		/// textured material when GetValueTexture names an existing file, else a blended colour
		/// material. Its Alpha_Mult starts at the current Alpha.
		/// </summary>
		private Material GetValueMaterial(T value)
		{
			if (meshMaterials == null)
			{
				meshMaterials = new Dictionary<T, Material>();
			}

			Material material;
			if (!meshMaterials.TryGetValue(value, out material))
			{
				string texturePath = GetValueTexture(value);
				if (!string.IsNullOrEmpty(texturePath) && TalrolinStream.Exists(texturePath))
				{
					material = Material.CreateDefault(DefaultMaterialType.TexturedBlend);
					// The material keeps its own reference to the texture.
					using (var texture = Texture.FromFile(texturePath, false))
					{
						material.GetParameter("texture").SetValue(texture);
					}
				}
				else
				{
					material = Material.CreateDefault(DefaultMaterialType.ColorBlend);
				}
				material.GetParameter("Alpha_Mult").SetValue(_alpha);
				meshMaterials[value] = material;
			}
			return material;
		}
	}
}
