/*
 * Moves each listed object by OffsetDistance (default 11) relative to the camera, every
 * post-update while running and every editor update while stopped. Deactivation applies a zero
 * offset.
 */
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
	[Ixtarex.Engine.Component("Game Specific/Utils/Camera Offset", false)]	
	public class CameraOffsetComponent : Ixtarex.Engine.Component
	{
		public List<GameObject> GameObjectToOffset { get; set; }
		public float OffsetDistance { get; set;}
		
		public CameraOffsetComponent() : 
			base() 
		{
			GameObjectToOffset = new List<GameObject>();
			OffsetDistance = 11.0f;
		}
		
		private void UpdatePositions(float offsetDistance)
		{
			// Null entries are skipped, and the distance is passed negated.
			foreach (GameObject gameObject in GameObjectToOffset)
				if (gameObject != null)
					gameObject.OffsetFromCamera(-offsetDistance);
		}
		
		public override void OnDeactivate()
		{
			base.OnDeactivate();			
			UpdatePositions(0.0f);
		}
		
		public override void OnEditorUpdate()
		{
			if (!GameApplication.Instance.IsRunning)
			{
				base.OnEditorUpdate();			
				UpdatePositions(OffsetDistance);
			}
		}
		
		public override void OnPostUpdate()
		{
			base.OnUpdate();
			UpdatePositions(OffsetDistance);
		}
	}
}
