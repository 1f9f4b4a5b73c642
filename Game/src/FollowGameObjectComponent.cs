/*
 * Moves this object to the target's world position every post-update, adding the start offset only
 * on the axes whose follow flag is set. The offset is captured once in OnStart.
 */
using System;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Utils/Follow GameObject", false)]
    public class FollowGameObjectComponent : Component
    {
        private GameObject target;
        private bool followX;
        private bool followY;
        private bool followZ;
        private Vector3 offset;

        public GameObject Target
        {
            get { return target; }
            set { target = value; }
        }
        public bool FollowX
        {
            get { return followX; }
            set { followX = value; }
        }
        public bool FollowY
        {
            get { return followY; }
            set { followY = value; }
        }
        public bool FollowZ
        {
            get { return followZ; }
            set { followZ = value; }
        }
        private Vector3 Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        public override void OnStart()
        {
            base.OnStart();
            if (Target != null)
            {
                // Offset is measured once; with a null target at start it stays zero.
                Offset = GameObject.WorldPosition - Target.WorldPosition;
            }
        }

        public override void OnPostUpdate()
        {
            base.OnPostUpdate();
            if (Target != null)
            {
                // Each flag becomes 0 or 1 to mask the offset. For example, offset (2,0,5) with
                // only FollowX set gives target + (2,0,0), so unflagged axes snap to the target's
                // coordinate.
                Vector3 modifier = new Vector3(Convert.ToInt32(FollowX) * Offset.X,
                                                Convert.ToInt32(FollowY) * Offset.Y,
                                                Convert.ToInt32(FollowZ) * Offset.Z);

                GameObject.WorldPosition = Target.WorldPosition + modifier;
            }
        }
    }
}
