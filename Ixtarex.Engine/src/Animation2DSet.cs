/*
 * Builds a named set of 2D animations from one deserialized JSON object. Each non-null entry of
 * its "animation" array goes through the IAnimation2D factory, is stored under its id, and adds
 * its bone names to one shared set. The set's texture size is read from a single member animation.
 */
using System.Collections.Generic;
using System.Linq;
using JsonFx.Json;

namespace Ixtarex.Engine
{
    public class Animation2DSet
    {
        Dictionary<string, IAnimation2D> animations = new Dictionary<string, IAnimation2D>();
        HashSet<string> bones = new HashSet<string>();

        public Animation2DSet(Dictionary<string, object> set, string directoryPath)
        {
            object val;
            if (set.TryGetValue("id", out val))
            {
                Id = (string)val;
            }

            if (set.TryGetValue("animation", out val))
            {
                // The cast expects the deserializer to have produced a typed dictionary array; any
                // other array type throws InvalidCastException here.
                var animationsRaw = (Dictionary<string, object>[])val;

                foreach (var animRaw in animationsRaw)
                {
                    if (animRaw == null)
                    {
                        continue;
                    }

                    var anim = IAnimation2D.CreateAnimation2D(animRaw, directoryPath);
                    // Dictionary.Add throws ArgumentException on a repeated id, so two entries
                    // with the same id abort the whole set; bones, in contrast, are merged without
                    // duplicates by the HashSet.
                    animations.Add(anim.Id, anim);
                    anim.GetBones(bones);
                }
            }
        }

        public string Id
        {
            get;
            private set;
        }

        public Dictionary<string, IAnimation2D> Animations
        {
            get
            {
                return animations;
            }

            private set
            {
                animations = value;
            }
        }

        public HashSet<string> Bones
        {
            get
            {
                return bones;
            }

            private set
            {
                bones = value;
            }
        }

        /// <summary>
        /// Assumes all animations in this set will use the same texture size
        /// so it returns the texture size of the first animation
        /// </summary>
        public int GetTextureSize()
        {
            if (Animations.Any())
            {
                return Animations.First().Value.GetTextureSize();
            }

            // An empty set reports -1, the same value the base animation class returns when it has
            // no texture.
            return -1;
        }
    }
}
