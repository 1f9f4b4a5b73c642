/*
 * Wraps a native particle system. ConstructNative creates the native object, and the properties
 * forward birth rate, lifetime and the alive-particle query to nativeengine exports using the
 * stored handle. Every property read goes to native code, so no value is cached on the managed
 * side.
 */
using System;

using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Graphics/Particles/ParticleSystem", false)]
	public class ParticleSystemComponent : SceneNodeComponent
	{
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern IntPtr ParticleSystemComponent_Construct();

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern float ParticleSystemComponent_GetBirthRate(IntPtr self);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void ParticleSystemComponent_SetBirthRate(IntPtr self, float value);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern float ParticleSystemComponent_GetLifetime(IntPtr self);

		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern void ParticleSystemComponent_SetLifetime(IntPtr self, float value);

		/// <summary>
		/// The native bool is one byte; U1 stops the marshaller from reading a four-byte BOOL.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool ParticleSystemComponent_GetHasParticlesAlive(IntPtr self);

		public ParticleSystemComponent(IntPtr sceneNode) : base(sceneNode)
		{
		}

		/// <summary>
		/// Passes the handle from ParticleSystemComponent_Construct to InitSelf, so the stored
		/// handle refers to a native particle system.
		/// </summary>
		protected override void ConstructNative()
		{
			InitSelf(ParticleSystemComponent_Construct());
		}

		public float BirthRate
		{
			get => ParticleSystemComponent_GetBirthRate(((INativeReference)this).Self);
			set => ParticleSystemComponent_SetBirthRate(((INativeReference)this).Self, value);
		}

		public float Lifetime
		{
			get => ParticleSystemComponent_GetLifetime(((INativeReference)this).Self);
			set => ParticleSystemComponent_SetLifetime(((INativeReference)this).Self, value);
		}

		/// <summary>
		/// Read-only and queried from native code on each access; nothing on the managed side sets
		/// it.
		/// </summary>
		public bool HasParticlesAlive => ParticleSystemComponent_GetHasParticlesAlive(((INativeReference)this).Self);
	}
}
