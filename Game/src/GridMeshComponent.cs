/*
 * Builds a flat grid mesh on the XZ plane over Area, coloring each tile through a caller-supplied
 * function and merging horizontal runs of equal color into one quad. Tiles with zero alpha emit no
 * geometry. The textured material is created lazily on the first build that produces geometry and
 * is disposed with the component.
 */
using System.Collections.Generic;
using Ixtarex.Engine;


namespace Game
{
    [Component("Game Specific/Utils/Grid Mesh", false)]
    public class GridMeshComponent : MeshComponent
    {
        private Material gridMaterial;
        public Rect Area;
        public float TileSize;

        public GridMeshComponent()
        {
            Disposing += GridMeshComponent_Disposing;
        }

        private void GridMeshComponent_Disposing()
        {
            if (gridMaterial != null)
                gridMaterial.Dispose();
        }

        /// <summary>
        /// Rebuilds from scratch on every call. colorFunc receives the tile column x and row y and
        /// may be called twice for the same tile.
        /// </summary>
        public void RebuildMesh(System.Func<int, int, Color> colorFunc)
        {
            ClearParts();

            var tris = new List<GridVertex>(GameMath.RoundInt(Area.Width / TileSize * Area.Height / TileSize));

            int xMax = GameMath.RoundInt(Area.Width / TileSize);
            int yMax = GameMath.RoundInt(Area.Height / TileSize);
            
            for (int y = 0; y < yMax; ++y)
            {
                int start = 0;
                for (int x = 0; x < xMax; ++x)
                {
                    var color = colorFunc.Invoke(x, y);

                    // The run keeps extending while the next tile has the same color, and a quad
                    // is emitted only at the run's last tile. E.g. colors A, A, B give one quad
                    // covering tiles 0–1 and one for tile 2.
                    if (x+1 < xMax && color.Equals(colorFunc.Invoke(x + 1, y)))
                        continue;

                    var rect = new Rect(Area.X + start * TileSize, Area.Y + y * TileSize, (x - start + 1) * TileSize, TileSize);

                    if (color.A > 0)
                    {
                        tris.Add(new GridVertex { Position = new Vector3(rect.X, 0, rect.Y), Texture = new Vector2(0, 0), Color = color });
                        tris.Add(new GridVertex { Position = new Vector3(rect.X, 0, rect.YMax), Texture = new Vector2(0, 1), Color = color });
                        // U runs from 0 to the run length in tiles, giving one texture unit per
                        // tile across a merged quad.
                        tris.Add(new GridVertex { Position = new Vector3(rect.XMax, 0, rect.YMax), Texture = new Vector2(x - start + 1, 1), Color = color });

                        tris.Add(new GridVertex { Position = new Vector3(rect.XMax, 0, rect.YMax), Texture = new Vector2(x - start + 1, 1), Color = color });
                        tris.Add(new GridVertex { Position = new Vector3(rect.XMax, 0, rect.Y), Texture = new Vector2(x - start + 1, 0), Color = color });
                        tris.Add(new GridVertex { Position = new Vector3(rect.X, 0, rect.Y), Texture = new Vector2(0, 0), Color = color });
                    }

                    start = x+1;
                }
            }

            // If every tile is transparent the old parts are already cleared, and the method
            // returns before the bounding box is updated.
            if (tris.Count == 0)
                return;

            if (gridMaterial == null)
            {
                // If the texture cannot be loaded, no material is created and no part is added,
                // but the bounding box is still updated below.
                using (var tex = Texture.FromFile("3d/Objects/Textures/DefaultGridFilled.png", false))
                {
                    if (tex != null)
                    {
                        tex.Filter = TextureFilter.Linear;

                        gridMaterial = Material.CreateDefault(DefaultMaterialType.TexturedBlend);

                        gridMaterial.GetParameter("texture").SetValue(tex);
                    }
                }
            }

            if (gridMaterial != null)
            {
                var part = AddPart<GridVertex>(PrimitiveType.TriangleList, tris.Count, 0, gridMaterial);
                part.SetVertices(tris.ToArray());
                // Each visible run added six vertices, which form two triangles.
                part.PrimitiveCount = tris.Count / 3;
            }

            UpdateBoundingBox();
        }
    }
}
