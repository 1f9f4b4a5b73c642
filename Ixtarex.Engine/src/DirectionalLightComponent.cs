/*
 * Creates a light component that sets its native type to Directional on construction and reads its
 * direction from the game object's Front vector.
 */
using System;

using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Graphics/Light/Directional", false)]
	public class DirectionalLightComponent : LightComponent
	{
		public DirectionalLightComponent() : this(IntPtr.Zero)
		{
		}

		public DirectionalLightComponent(IntPtr sceneNode) : base(sceneNode)
		{
			LightType_private = GlitchLightType.Directional;
		}

		public Vector3 Direction
		{
			get
			{
				return GameObject.Front;
			}
		}
	}
}
