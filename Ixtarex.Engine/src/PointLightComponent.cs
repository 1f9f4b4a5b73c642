/*
 * Specialises LightComponent as a point light. Construction sets the native light type to Point,
 * Position reads the game object's world position, and private wrappers expose the radius and the
 * three attenuation coefficients kept in the shared Vector3.
 */
using System;

using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Graphics/Light/Point", false)]
	public class PointLightComponent : LightComponent
	{
		public PointLightComponent() : this(IntPtr.Zero)
		{
		}

		public PointLightComponent(IntPtr sceneNode) : base(sceneNode)
		{
			LightType_private = GlitchLightType.Point;
		}

		public Vector3 Position
		{
			get
			{
				return GameObject.WorldPosition;
			}
		}

		private float Radius
		{
			get
			{
				return Radius_private;
			}
			set
			{
				Radius_private = value;
			}
		}

		private float ConstantAttenuation
		{
			get
			{
				return Attenuation_private.X;
			}
			// Read-modify-write that keeps Y and Z and replaces X, so setting 2 on (1, 0.5, 0)
			// writes (2, 0.5, 0).
			set
			{
				Attenuation_private = new Vector3(value, Attenuation_private.Y, Attenuation_private.Z);
			}
		}

		private float LinearAttenuation
		{
			get
			{
				return Attenuation_private.Y;
			}
			set
			{
				Attenuation_private = new Vector3(Attenuation_private.X, value, Attenuation_private.Z);
			}
		}
		private float QuadraticAttenuation
		{
			get
			{
				return Attenuation_private.Z;
			}
			set
			{
				Attenuation_private = new Vector3(Attenuation_private.X, Attenuation_private.Y, value);
			}
		}
	}
}
