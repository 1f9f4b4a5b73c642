/*
 * Wraps a native particle force node; beyond the SceneNodeComponent base, its only behaviour is
 * creating that native object through ForceComponent_Construct in ConstructNative.
 */
using System;

using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Graphics/Particles/Force", false)]
	public class ForceComponent : SceneNodeComponent
	{
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern IntPtr ForceComponent_Construct();

		public ForceComponent(IntPtr sceneNode) : base(sceneNode)
		{
		}

		protected override void ConstructNative()
		{
			InitSelf(ForceComponent_Construct());
		}
	}
}
