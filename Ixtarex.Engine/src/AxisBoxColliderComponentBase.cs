/*
 * Box collider whose box is stored relative to its game object and only moved by the object's
 * world position, never rotated or scaled, for ray tests and center queries. MinEdge and MaxEdge
 * each edit one corner of AxisBox. The physics layer name is turned into a mask on first request.
 */
using System.ComponentModel;
using Ixtarex.Engine;

namespace Ixtarex.Engine
{
    [Component("Physics/Axis Box Collider (Visual only)", false)]
    public class AxisBoxColliderComponentBase : Component, ICollider
    {
        private int layerMask;

        public AxisBoxColliderComponentBase () : base ()
        {
        }

        public CollisionResult CollideWithLine (Line3 line)
        {
            Vector3 p0, p1;
            // Only translation is applied, so a rotated or scaled game object still tests an
            // unrotated box of the stored size.
            AxisBox3 transformedAxisBox = AxisBox.Translate(this.GameObject.WorldPosition);
            if(transformedAxisBox.IntersectsWithRay(line, out p0, out p1))
            {
                // The reported hit point is the first of the two points the ray test outputs.
                return new CollisionResult(){Collided = true, CollisionPoint = p0};
            }
            return new CollisionResult(){Collided = false};
        }

        [Browsable(false)]
        public Vector3 MinEdge
        {
            get
            {
                return AxisBox.MinEdge;
            }
            set
            {
                // Rebuilds the box from the new minimum and the current maximum, so the other
                // corner is kept.
                AxisBox = AxisBox3.FromPoints(value, AxisBox.MaxEdge);
            }
        }

        [Browsable(false)]
        public Vector3 MaxEdge
        {
            get
            {
                return AxisBox.MaxEdge;
            }
            set
            {
                AxisBox = AxisBox3.FromPoints(AxisBox.MinEdge, value);
            }
        }
		
		[Ixtarex.Util.Verb("Set as Empty")]
		public void Empty()
		{
			AxisBox = AxisBox3.Empty;
		}

        public AxisBox3 AxisBox { get; set; }

        [Browsable(false)]
        [DoNotSerialize]
        public Vector3 Center
        {
            get
            {
                // The stored box is local to the game object, so the world position is added to
                // give a world-space center.
                return AxisBox.Center + this.GameObject.WorldPosition;
            }
        }

        public string PhysicsLayer { get; set; }

        public int GetPhysicsLayerMask()
        {
            // Zero means not yet resolved; once a nonzero mask is found it is cached and
            // PhysicsLayer is not read again.
            if (layerMask == 0)
            {
                if (string.IsNullOrEmpty(PhysicsLayer))
                {
                    layerMask = Scene.Physics.DefaultLayerMask;
                }
                else
                {
                    layerMask = Scene.Physics.NameToLayerMask(PhysicsLayer);
                }
            }
            return layerMask;
        }
    }

	/// <summary>
	/// Behaves exactly like the base; only the attributes differ, keeping it in headless mode and
	/// dropping the visual-only label.
	/// </summary>
	[KeepInHeadlessMode(true)]
	[Component("Physics/Axis Box Collider", false)]
	public class AxisBoxColliderComponent : AxisBoxColliderComponentBase
	{
		public AxisBoxColliderComponent () : base ()
		{
		}
		
	}
}
