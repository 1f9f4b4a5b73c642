/*
 * On every update, when a target is set, keeps that target at world height YPosition while it
 * follows its parent's X and Z, and resets its world rotation to identity.
 */
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Utils/Set Constant Position")]
    public class SetConstantPosition: Component
    {        
        bool constantYPosition;
        float yPosition;        
        GameObject gameObject;

		#region Properties
        
        public bool ConstantYPosition
		{
            get { return constantYPosition; }
            set { constantYPosition = value; }
		}

        public float YPosition
		{
            get { return yPosition; }
            set { yPosition = value; }
		}

        public GameObject go
		{
            get { return gameObject; }
            set { gameObject = value; }
		}

		#endregion

        #region Methods

        public override void OnUpdate()
        {
            if (go != null)
            {
                // Requires the target to have a parent, since the parent's world X and Z are read
                // each frame.
                go.WorldPosition = new Vector3( go.Parent.WorldPosition.X, YPosition, go.Parent.WorldPosition.Z);
                go.WorldRotation = Quaternion.Identity;
            }
        }

        #endregion
    }
}
