/*
 * Picks one of several sprite animations from a world-space direction, relative to the camera. The
 * constructor turns a path pattern whose '*' stands for a number into one SequenceAnimation2D per
 * matching file and sorts them by that number. GetAnimationFromDirection maps the horizontal angle
 * of the direction onto that sorted list. The other methods pass size, sprite-part and bone
 * queries on to the loaded animations.
 */
using Ixtarex.Sequences;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixtarex.Engine
{
    public class DirectionalAnimation2D : IAnimation2D
    {
        /// <summary>
        /// Pairs each file's numeric index, held as a float, with its animation; sorted ascending
        /// by index once the constructor ends.
        /// </summary>
        List<Tuple<float, IAnimation2D>> animations = new List<Tuple<float, IAnimation2D>>();

        public DirectionalAnimation2D(string id, int frameRate, string pathPattern)
        {
            Id = id;
            string directoryPath = Path.GetDirectoryName(pathPattern);
            string filePattern = Path.GetFileName(pathPattern);
            IEnumerable<string> paths = TalrolinStream.EnumerateFiles(directoryPath, filePattern, false);
            if (paths.Any())
            {
                // Each '*' becomes a digit capture over the whole file name, and group 1 gives the
                // index, so files whose '*' part is not digits are skipped.
                Regex patternRegex = new Regex("^" + filePattern.Replace("*", "(\\d+)") + "$", RegexOptions.Compiled);
                foreach (string path in paths)
                {
                    string fileName = Path.GetFileName(path);
                    Match match = patternRegex.Match(fileName);
                    if (match.Success)
                    {
                        int index = int.Parse(match.Groups[1].Value);
                        SequenceAnimation2D animation = new SequenceAnimation2D(id + "_" + index, frameRate, Path.Combine(directoryPath, fileName));
                        animations.Add(new Tuple<float, IAnimation2D>(index, animation));
                    }
                }
                animations.Sort((left, right) => { return left.Item1.CompareTo(right.Item1); });
            }
        }

        public override IAnimation2D GetAnimationFromDirection(Vector3 direction, Scene scene)
        {
            if (!animations.Any())
            {
                return null;
            }
            if (direction.LengthSq == 0f)
            {
                // A zero-length direction has no angle, so the lowest-indexed animation is used.
                return animations.First().Item2;
            }

            // Falls back to Vector3.Front when there is no scene or no main camera.
            Vector3 cameraFront = scene != null && scene.MainCamera != null ? scene.MainCamera.GameObject.Front : Vector3.Front;

            Vector3 projectedDirection = direction - Vector3.Up * direction.Dot(Vector3.Up);
            Vector3 projectedFront = cameraFront - Vector3.Up * cameraFront.Dot(Vector3.Up);
            Vector3 perpendicularFront = projectedFront.Cross(Vector3.Up);

            // The angle is measured from the horizontal vector perpendicular to the camera front.
            // Directions pointing against the front are mirrored to 360 minus it, which covers a
            // full turn.
            Angle angle = Vector3.AngleBetween(perpendicularFront, projectedDirection);
            if (projectedDirection.Dot(projectedFront) < 0f)
            {
                angle.Degrees = 360f - angle.Degrees;
            }

            // Shift by 45 degrees and wrap into 0 to 360. With 3 animations and 355 degrees: 310 /
            // 360 * 3 = 2.58 rounds to 3, and the modulo wraps it to index 0.
            angle.Degrees -= 45f;
            while (angle.Degrees < 0f)
            {
                angle.Degrees += 360f;
            }

            return animations[(int)GameMath.Round(angle.Degrees / 360f * animations.Count) % animations.Count].Item2;
        }
        public override int GetTextureSize()
        {
            if (!animations.Any())
            {
                return -1;
            }
            // Returns -1 when nothing was loaded; otherwise it uses the first animation only.
            return animations.First().Item2.GetTextureSize();
        }
        public override int GetRequiredSpritePartCount()
        {
            if (!animations.Any())
            {
                return 0;
            }
            // Takes the largest count over all animations, so any one of them can be shown.
            return animations.Max(x => x.Item2.GetRequiredSpritePartCount());
        }

        public override void GetBones(HashSet<string> bones)
        {
            foreach (Tuple<float, IAnimation2D> animation in animations)
            {
                animation.Item2.GetBones(bones);
            }
        }
    }
}
