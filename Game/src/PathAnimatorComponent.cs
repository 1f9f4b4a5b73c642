/*
 * Moves and turns its game object along a timed list of path points. Turning Animate on snapshots
 * the non-null points and restarts a timer. Each update then blends between the two points whose
 * times bracket the timer, and turns Animate off after passing the last point.
 */
namespace Game
{
    using Ixtarex;
    using Ixtarex.Engine;
    using Ixtarex.Logs;
    using Ixtarex.Util;
    using JsonFx.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using Ixtarex.Sequences;

    [Component("Game Specific/Meta/Path Animator", false), Scriptable]
    public class PathAnimatorComponent
        : Component
    {
        /// <summary>
        /// Working copy of AnimationPath taken when animation starts, so later edits to
        /// AnimationPath do not affect a run already in progress.
        /// </summary>
        private readonly List<GameObject> path = new List<GameObject>();
        private Time timer;
        private bool animate;
		private List<GameObject> animationPath;

        public List<GameObject> AnimationPath
        {
            get
            {
                return animationPath;
            }
            set
            {
                animationPath = value;
            }
        }


        [Scriptable]
        public bool Animate
        {
            get
            {
                return animate;
            }
            set
            {
                // Only the off-to-on transition rebuilds the snapshot and zeroes the timer;
                // setting true again while already running changes nothing.
                if (animate == false && value == true)
                {
                    path.Clear();
                    if (AnimationPath != null)
                        path.AddRange(AnimationPath.Where(x => x != null));
                    timer = default(Time);
                }
                animate = value;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            // The timer accumulates during a run and is reset when Animate is turned on again.
            if (Animate == true && path != null)
            {
                timer += Scene.DeltaTime;
                // A single point has no segment to blend over, so the object is snapped to it on
                // every frame.
                if(path.Count > 0 && path.Count < 2)
                    GameObject.WorldPosition = path[0].WorldPosition;
                
                // Point times are expected to rise along the list; the first segment whose range
                // holds the timer wins, and the object is not moved while the timer is still
                // before the first point's time.
                for (int i = 1; i < path.Count; i++)
                {
                    PathPointComponent previousPoint = path[i - 1].GetComponent<PathPointComponent>();
                    PathPointComponent currentPoint = path[i].GetComponent<PathPointComponent>();
                    // Every point must carry a PathPointComponent, since its Time is read without
                    // a null check.
                    if (previousPoint.Time <= timer.Seconds)
                    {
                        if (currentPoint.Time >= timer.Seconds)
                        {
                            // Fraction through the segment, for example points at 1s and 3s with
                            // the timer at 2s give (2 - 1) / (3 - 1) = 0.5, halfway in both
                            // position and rotation.
                            float per = (timer.Seconds - previousPoint.Time) / (currentPoint.Time - previousPoint.Time);
                            GameObject.WorldPosition = Vector3.Lerp(previousPoint.GameObject.WorldPosition, currentPoint.GameObject.WorldPosition, per);
                            GameObject.WorldRotation = Quaternion.Slerp(previousPoint.GameObject.WorldRotation, currentPoint.GameObject.WorldRotation, per);
                            break;
                        }
                        else if(i == (path.Count - 1))
                        {
                            GameObject.WorldPosition = currentPoint.GameObject.WorldPosition;
                            GameObject.WorldRotation = currentPoint.GameObject.WorldRotation;
                            Animate = false;
                        }
                    }
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            // Dropping the snapshot here means a restart must set Animate from off to on to
            // rebuild it.
            path.Clear();
        }
    }
}
