/*
 * Stores a position and rotation as fixed-point values, and each setter also writes a
 * floating-point conversion to the owning game object's world transform, so the getters return the
 * stored fixed values rather than reading the object back.
 */
namespace Ixtarex.Engine
{
	using Ixtarex.Util;

	[Component("Gameplay/Fixed Transform", false)]
	[KeepInHeadlessModeAttribute(true)]
	public class FixedTransformComponent : Component
	{
		private FixedVector3 position;

		private FixedQuaternion rotation;

		public FixedVector3 Position 
		{ 
			get { 
				return position; 
			}
			set { 
				position = value;
				this.GameObject.WorldPosition = (Vector3)position;
			}
		}

		public FixedQuaternion Rotation 
		{ 
			get { 
				return rotation; 
			}
			set { 
				rotation = value;
				this.GameObject.WorldRotation = (Quaternion)rotation;
			}
		}
	}
}
