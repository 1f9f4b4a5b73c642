/*
 * Base wrapper for native lights. It creates the native light object and exposes its type,
 * colours, intensity, attenuation and radius through nativeengine exports keyed by the handle. The
 * point and directional subclasses set LightType_private in their constructors and build their
 * public properties on the protected accessors. Struct values cross the boundary by pointer: the
 * getters let native code write into a local, and the setters pass the address of the incoming
 * value.
 */
using System;

using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Graphics/Light/Light", true)]
	public class LightComponent : SceneNodeComponent
	{
		/// <summary>
		/// Sent to native code as a raw int, so these numbers, not the member names, select the
		/// light kind; no member is defined for 1.
		/// </summary>
		public enum GlitchLightType : int
		{
			Point = 0,
			Directional = 2,
		}

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern IntPtr LightComponent_Construct();

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern GlitchLightType LightComponent_GetLightType_private(IntPtr self);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void LightComponent_SetLightType_private(IntPtr self, GlitchLightType value);

		/// <summary>
		/// Struct getters like this one fill a caller-owned Color or Vector3 through the ret
		/// pointer instead of returning a value.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void LightComponent_GetDiffuseColor(IntPtr self, IntPtr ret);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void LightComponent_SetDiffuseColor(IntPtr self, IntPtr value);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern float LightComponent_GetIntensity(IntPtr self);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void LightComponent_SetIntensity(IntPtr self, float value);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void LightComponent_GetSpecularColor(IntPtr self, IntPtr ret);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void LightComponent_SetSpecularColor(IntPtr self, IntPtr value);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void LightComponent_GetAttenuation_private(IntPtr self, IntPtr ret);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void LightComponent_SetAttenuation_private(IntPtr self, IntPtr value);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern float LightComponent_GetRadius_private(IntPtr self);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void LightComponent_SetRadius_private(IntPtr self, float value);

		public LightComponent(IntPtr sceneNode) : base(sceneNode)
		{
		}

		/// <summary>
		/// Hands the handle from LightComponent_Construct to InitSelf, so the stored handle refers
		/// to a native light.
		/// </summary>
		protected override void ConstructNative()
		{
			InitSelf(LightComponent_Construct());
		}

		public Color SpecularColor
		{
			get
			{
				// ret lives on the stack, so its address stays fixed during the call; native code
				// writes the colour straight into it, and the filled copy is returned.
				Color ret = new Color();
				unsafe
				{
					LightComponent_GetSpecularColor(((INativeReference)this).Self, new IntPtr(&ret));
				}

				return ret;
			}
			set
			{
				// value is a by-value copy, so passing its address lets native code read the new
				// colour without touching the caller's variable.
				unsafe
				{
					LightComponent_SetSpecularColor(((INativeReference)this).Self, new IntPtr(&value));
				}
			}
		}

		/// <summary>
		/// Holds three coefficients in X, Y and Z, which PointLightComponent treats as the
		/// constant, linear and quadratic terms. Each get returns a fresh copy, so changing one
		/// component means writing a whole new vector back.
		/// </summary>
		protected Vector3 Attenuation_private
		{
			get
			{
				Vector3 ret = new Vector3();
				unsafe
				{
					LightComponent_GetAttenuation_private(((INativeReference)this).Self, new IntPtr(&ret));
				}

				return ret;
			}
			set
			{
				unsafe
				{
					LightComponent_SetAttenuation_private(((INativeReference)this).Self, new IntPtr(&value));
				}
			}
		}

		/// <summary>
		/// Protected so that only subclasses expose it; PointLightComponent wraps it in its own
		/// Radius property.
		/// </summary>
		protected float Radius_private
		{
			get => LightComponent_GetRadius_private(((INativeReference)this).Self);
			set => LightComponent_SetRadius_private(((INativeReference)this).Self, value);
		}

		/// <summary>
		/// Subclass constructors write this right after the base constructor, which ties each
		/// subclass to one native light type.
		/// </summary>
		protected GlitchLightType LightType_private
		{
			get => LightComponent_GetLightType_private(((INativeReference)this).Self);
			set => LightComponent_SetLightType_private(((INativeReference)this).Self, value);
		}

		public float Intensity
		{
			get => LightComponent_GetIntensity(((INativeReference)this).Self);
			set => LightComponent_SetIntensity(((INativeReference)this).Self, value);
		}

		public Color DiffuseColor
		{
			get
			{
				Color ret = new Color();
				unsafe
				{
					LightComponent_GetDiffuseColor(((INativeReference)this).Self, new IntPtr(&ret));
				}

				return ret;
			}
			set
			{
				unsafe
				{
					LightComponent_SetDiffuseColor(((INativeReference)this).Self, new IntPtr(&value));
				}
			}
		}
	}

}
