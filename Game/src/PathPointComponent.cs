/*
 * Marks one waypoint for PathAnimatorComponent. The object's world position and rotation are the
 * target pose, and Time is the seconds after the run starts at which that pose is reached.
 */
namespace Game
{
    using Ixtarex;
    using Ixtarex.Engine;
    using Ixtarex.Logs;
    using Ixtarex.Util;
    using JsonFx.Json;
    using Ixtarex.Sequences;

    [Component("Game Specific/Meta/Path Point", false)]
    public class PathPointComponent
        : Component
    {
        private float time;

        public float Time
        {
            get
            {
                return time;
            }
            set
            {
                time = value;
            }
        }
    }
}
