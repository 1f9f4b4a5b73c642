using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// One frame of a 2D animation: the frame textures of its sprite parts (ids from
    /// SpriteManager.CreateFrameTexture), an offset in pixels and, for boned animations, one
    /// position per bone in centred units.
    /// </summary>
    public class Animation2DFrame
    {
        public Animation2DFrame(int frameTexture)
            : this(new List<int> { frameTexture }, Vector2.Zero, null)
        {
        }

        public Animation2DFrame(List<int> spriteParts, Vector2 offset, List<Vector2> bones)
        {
            SpriteParts = spriteParts ?? new List<int>();
            Offset = offset;
            Bones = bones;
        }

        public List<int> SpriteParts { get; private set; }

        public Vector2 Offset { get; private set; }

        /// <summary>
        /// Bone positions indexed as the animation's BoneIndices; null when the frame has none.
        /// </summary>
        public List<Vector2> Bones { get; private set; }

        /// <summary>
        /// Size of the first part's frame texture, or -1 when the frame has no part.
        /// </summary>
        public int GetFrameTextureSize()
        {
            return SpriteParts.Any() ? SpriteManager.GetFrameTextureSize(SpriteParts.First()) : -1;
        }
    }
}
