/*
 * Scales a target object uniformly relative to a reference size. SetSize sets the target's local
 * scale to size divided by OriginalSize on every axis, so with OriginalSize 2 a size of 3 gives
 * scale 1.5. Nothing happens while no target is set.
 */
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Utils/Resizeable")]
	public class ResizeableComponent : Component
	{
	    float originalSize;
	    GameObject resizeObject;        
	    
		#region Properties

		public float OriginalSize
		{
			get { return originalSize; }
			set { originalSize = value; }
		}

	    public GameObject ResizeObject
	    {
	        get { return resizeObject; }
	        set { resizeObject = value; }
	    }

		#endregion

		#region Methods
        
	    public ResizeableComponent()
	    {
	        // The default of 1 makes the size the scale directly; a zero OriginalSize gives an
	        // infinite or NaN float scale rather than an exception.
	        OriginalSize = 1.0f;
	    }

	    public void SetSize(float size)
	    {
	        if (ResizeObject != null)
	            ResizeObject.LocalScale = (size / OriginalSize) * Vector3.One;
	    }

		#endregion
	}
}
