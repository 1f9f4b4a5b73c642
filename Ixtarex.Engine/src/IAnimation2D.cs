using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Base class for any animation implementations
    /// Animations can be either still, linear or directional
    /// </summary>
    public class IAnimation2D
    {
        /// <summary>
        /// The unique ID of the animation.
        /// </summary>
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// For directional animations, determines which animation will be used from a direction (probably device orientation).
        /// </summary>
        public virtual IAnimation2D GetAnimationFromDirection(Vector3 direction, Scene scene)
        {
            return this;
        }

        /// <summary>
        /// Get the length of the animation in frames.
        /// If the animation is played at n fps, it will playtime frames / n seconds once.
        /// </summary>
        public virtual int GetLength()
        {
            return 0;
        }

        /// <summary>
        /// The required number of sprites to be used on a 2d sprite model.
        /// E.g. an animation composed of 2x2 sprites would have 4 sprite parts.
        /// </summary>
        public virtual int GetRequiredSpritePartCount()
        {
            return 1;
        }

        public virtual int GetTextureSize()
        {
            return -1;
        }

        public virtual Animation2DFrame GetFrame(float normalizedTime)
        {
            return null;
        }

        public virtual void GetBones(HashSet<string> bones)
        {
        }

        public virtual Dictionary<string, int> BoneIndices
        {
            get
            {
                return null;
            }
            protected set
            {
            }
        }

        public virtual int FrameRate
        {
            get
            {
                return 10;
            }
            protected set
            {
            }
        }

        public static IAnimation2D CreateAnimation2D(Dictionary<string, object> anim, string directoryPath)
        {
            IAnimation2D result = null;
            string id = (string)anim["id"];
            // The "type" string must exactly match an Animation2DType name, or Enum.Parse throws.
            var type = (Animation2DType)Enum.Parse(typeof(Animation2DType), (string)anim["type"]);
            object val;
            // A frame rate below 1 is raised to 1; when the key is missing the default is 10, the
            // same value the base FrameRate property returns.
            int frameRate = anim.TryGetValue("frame_rate", out val) ? Math.Max(1, (int)val) : 10;
            string animPath = Path.Combine(directoryPath, (string)anim["relative_path"]);

            // Any type without a case here returns null, and the caller then fails when it reads
            // that animation's Id.
            switch (type)
            {
                case Animation2DType.Directional:
                    result = new DirectionalAnimation2D(id, frameRate, animPath);
                    break;
                case Animation2DType.Sequence:
                    result = new SequenceAnimation2D(id, frameRate, animPath);
                    break;
                case Animation2DType.Still:
                    result = new StillAnimation2D(id, animPath);
                    break;
            }

            return result;
        }
    }
}
