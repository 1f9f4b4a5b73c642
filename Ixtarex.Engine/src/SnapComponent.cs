/*
 * Draws an editor-only snap marker: three crossing line segments along the X, Y and Z axes from -1
 * to 1, coloured by PointType. The constructor creates a six-vertex, six-index line part and fills
 * it. Setting PointType to a new value rebuilds the whole mesh, so the colour follows the type.
 */
using System;

namespace Ixtarex.Engine
{
    [Component("Editor/Snap", false)]
    [EditorOnly]
    public class SnapComponent : SimpleMeshComponent<SnapComponent.Vertex>
    {
        /// <summary>
        /// The vertex attributes link Position and Color to the mesh's vertex layout.
        /// </summary>
        public struct Vertex
        {
            [VertexPosition]
            public Vector3 Position;

            [VertexColor(0)]
            public Color32 Color;
        }

        private SnapPointType pointType;
        public SnapPointType PointType
        {
            get { return pointType; }
            set
            {
                // The mesh is rebuilt only when the type actually changes.
                if (pointType != value)
                {
                    pointType = value;
                    BuildMesh();
                }
            }
        }

        public float Radius { get; set; }

        public SnapComponent()
        {
            pointType = SnapPointType.Both;
            Radius = 2f;
            // Six vertices and six indices match the arrays that BuildMesh supplies.
            CreateMesh(PrimitiveType.IndexedLineList, 6, 6);
            BuildMesh();

            GameObject.RenderLayers = "EditorOnly";
        }

        public SnapComponent(IntPtr unused)
            : this()
        {
        }

        /// <summary>
        /// The index pairs (0,1), (2,3) and (4,5) each join the two ends of one axis. That makes 6
        /// indices / 2 = 3 line primitives, which is the value given to PrimitiveCount.
        /// </summary>
        private void BuildMesh()
        {
            var vertices = new[]
                {
                    new Vertex { Position = new Vector3(-1, 0, 0), Color = GetColor() },
                    new Vertex { Position = new Vector3( 1, 0, 0), Color = GetColor() },
                    new Vertex { Position = new Vector3( 0,-1, 0), Color = GetColor() },
                    new Vertex { Position = new Vector3( 0, 1, 0), Color = GetColor() },
                    new Vertex { Position = new Vector3(0, 0,-1), Color = GetColor() },
                    new Vertex { Position = new Vector3(0, 0, 1), Color = GetColor() },
                };

            var indices = new short[]
                {
                    0, 1,
                    2, 3,
                    4, 5
                };

            SetVertices(vertices);
            SetIndices(indices);
            PrimitiveCount = 3;
        }

        private Color GetColor()
        {
            // Female gives magenta and Male gives cyan; any other value, including the default
            // Both, gives yellow.
            if (PointType == SnapPointType.Female) return Color.Magenta;
            if (PointType == SnapPointType.Male) return Color.Cyan;
            return Color.Yellow;
        }
    }
}
