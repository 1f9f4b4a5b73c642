/*
 * Vertex layout with position, color and one texture coordinate, tagged through attributes.
 */
using Ixtarex.Engine;

namespace Game
{
    struct GridVertex
    {
        [VertexPosition]
        public Vector3 Position;

        [VertexColor(0)]
        public Color32 Color;

        [VertexTexture(0)]
        public Vector2 Texture;
    }
}
