/*
 * Ground-placed sprite backed by a native object, created with a small camera distance offset.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	[Component("Graphics/Ground Sprite", false)]
	public class GroundSpriteComponent : SpriteComponent
	{
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr GroundSpriteComponent_Construct();

		public GroundSpriteComponent() : this(IntPtr.Zero) {}
		public GroundSpriteComponent(IntPtr sceneNode) : base(sceneNode)
		{
			CameraDistanceOffset = 0.1f;
		}

        protected override void ConstructNative()
		{
			// Creates the native counterpart and binds it to this wrapper.
			InitSelf(GroundSpriteComponent_Construct() );
		}
	}
}
