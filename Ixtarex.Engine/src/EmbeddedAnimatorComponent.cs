/*
 * Wraps a native embedded animator. The constructor creates the native object and then binds it to
 * the owning game object's native handle and the animator node passed in. Nearly every property
 * and method forwards to a nativeengine export with the handle held in self, so that handle has to
 * stay valid until disposal. The engine's lifecycle hooks drive it: OnActivate and OnDeactivate
 * switch the native animator on and off, OnUpdate advances blending each frame, and OnStart can
 * jump to a random point in the current clip. Disposal, whether explicit or by finalizer, destroys
 * the native object once and zeroes the handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Scriptable]
	[Component("Graphics/Animation/Embedded Animator", false)]
	public class EmbeddedAnimatorComponent : Component, IDisposable, INativeReference
	{
		/// <summary>
		/// These modes cross to native code as their integer values (Default 0, Step 1, Linear 2,
		/// KeySnap 3), so reordering the members changes which mode the native side receives.
		/// </summary>
		public enum InterpolationModeType
		{
			Default = 0,
			Step,
			Linear,
			KeySnap,
		}

		/// <summary>
		/// Native animator handle, set by InitSelf and zeroed by CloseHandle; a pointer is only
		/// valid inside the running process, so it is kept out of serialization.
		/// </summary>
		[DoNotSerialize]
		private IntPtr self;
		/// <summary>
		/// Set at the end of the first Dispose2, so later calls, including the finalizer, skip the
		/// teardown.
		/// </summary>
		private bool disposed;

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_Destruct(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr EmbeddedAnimatorComponent_Construct();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_Initialize(IntPtr self, IntPtr gameObject, IntPtr animatorSet);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr EmbeddedAnimatorComponent_GetClipName(IntPtr self, int idx);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int EmbeddedAnimatorComponent_GetClipIndex(IntPtr self, string name);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int EmbeddedAnimatorComponent_GetClipCount(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_SetCurrentClip_private(IntPtr self, int value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int EmbeddedAnimatorComponent_GetCurrentClip_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float EmbeddedAnimatorComponent_GetCurrentClipLength(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_SetInterpolationMode(IntPtr self, InterpolationModeType value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern InterpolationModeType EmbeddedAnimatorComponent_GetInterpolationMode(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_SetTimeMS(IntPtr self, float value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float EmbeddedAnimatorComponent_GetTimeMS(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_SetTime(IntPtr self, float value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float EmbeddedAnimatorComponent_GetTime(IntPtr self);

		/// <summary>
		/// The native bool is a single byte; without U1 the marshaller would read a four-byte BOOL.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool EmbeddedAnimatorComponent_GetLoop(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_SetLoop(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool loop);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float EmbeddedAnimatorComponent_GetTimeScale(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_SetTimeScale(IntPtr self, float timeScale);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_Activate_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_Deactivate_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_SetTransitionLength(IntPtr self, float length);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float EmbeddedAnimatorComponent_GetTransitionLength(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void EmbeddedAnimatorComponent_UpdateBlending(IntPtr self, float deltaTimeMs);


		public bool RandomizeTimeOffset { get; set; }
		/// <summary>
		/// One generator is shared by every instance and seeded with a fixed 1, so the series of
		/// random start offsets repeats from run to run as long as OnStart calls come in the same
		/// order.
		/// </summary>
		private static System.Random random = new System.Random(1);

		/// <summary>
		/// ConstructNative has to run first, because Initialize passes self, which stays zero until
		/// InitSelf stores the new native handle. ConstructNative is virtual, so a subclass
		/// override runs here, before that subclass's own constructor body.
		/// </summary>
		public EmbeddedAnimatorComponent(IntPtr animatorNode)
		{
			ConstructNative();

			Initialize(((INativeReference)GameObject).Self, animatorNode);
		}

		/// <summary>
		/// The Choice attribute names CurrentClip_Values, whose name-to-index map lists the
		/// selectable clips; the value stored is the clip index.
		/// </summary>
		[Choice("CurrentClip_Values")]
		public int CurrentClip
		{
			get { return CurrentClip_private; }
			set { CurrentClip_private = value; }
		}

		[System.ComponentModel.Browsable(false)]
		[DoNotSerialize]
		public Dictionary<string, int> CurrentClip_Values
		{
			// Rebuilt from native code on every read by asking for ClipCount and each clip name.
			// For example, clips named Idle and Run give {Idle: 0, Run: 1}. Two clips with the
			// same name make Dictionary.Add throw ArgumentException.
			get 
			{
				Dictionary<string, int> _Values = new Dictionary<string, int>();
				for (int i = 0; i < ClipCount; i++)
				{
					string key = GetClipName(i);
					_Values.Add(key, i);
				}
				return _Values; 
			}
		}


		/// <summary>
		/// With RandomizeTimeOffset set, playback starts at a random fraction of the current clip:
		/// if NextDouble returns 0.25 and the clip length is 4, Time is set to 1.
		/// </summary>
		public override void OnStart()
		{
			if (RandomizeTimeOffset == true)
			{
				Time = (float)random.NextDouble() * CurrentClipLength;
			}
		}

		public override void OnActivate()
		{
			Activate_private();
		}

		public override void OnDeactivate()
		{
			Deactivate_private();
		}

		public override void OnUpdate()
		{
			// Passes the whole delta in milliseconds (Time.Milliseconds is the total); a delta of 1.2 s
			// gives 1200.
			UpdateBlending(Scene.DeltaTime.Milliseconds);
		}

		/// <summary>
		/// This is an explicit interface member, which is why the rest of the class reads the
		/// handle through ((INativeReference)this).Self.
		/// </summary>
		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		/// <summary>
		/// Raised only from an explicit Dispose, before the native object is destroyed, so handlers
		/// can still use it.
		/// </summary>
		protected event Action Disposing;

		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}

		/// <summary>
		/// Zeroing self after Destruct stops a second call from destroying the native object again.
		/// </summary>
		private void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				EmbeddedAnimatorComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		/// <summary>
		/// SuppressFinalize runs after teardown so the finalizer does not repeat the work.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		/// <summary>
		/// disposing is true for an explicit Dispose and false from the finalizer. Only the
		/// explicit path raises Disposing, while both paths destroy the native object.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					Action handler = Disposing;
					if (handler != null)
					{
						handler();
					}
				}
				CloseHandle();
				disposed = true;
			}
		}

		/// <summary>
		/// Runs only if Dispose was never called, and releases the native object without raising
		/// Disposing.
		/// </summary>
		~EmbeddedAnimatorComponent()
		{
			Dispose2(false);
		}

		protected virtual void ConstructNative()
		{
			InitSelf(EmbeddedAnimatorComponent_Construct());
		}

		public void Initialize(IntPtr gameObject, IntPtr animatorSet)
		{
			EmbeddedAnimatorComponent_Initialize(((INativeReference)this).Self, gameObject, animatorSet);
		}

		/// <summary>
		/// Copies the native string with PtrToStringAnsi and does not free the returned pointer
		/// here; a null native pointer gives a null string.
		/// </summary>
		public string GetClipName(int idx)
		{
			string ret = null;
			ret = Marshal.PtrToStringAnsi(EmbeddedAnimatorComponent_GetClipName(((INativeReference)this).Self, idx));

			return ret;
		}

		public int GetClipIndex(string name)
		{
			int ret = 0;
			ret = EmbeddedAnimatorComponent_GetClipIndex(((INativeReference)this).Self, name);

			return ret;
		}

		protected void Activate_private()
		{
			EmbeddedAnimatorComponent_Activate_private(((INativeReference)this).Self);
		}

		protected void Deactivate_private()
		{
			EmbeddedAnimatorComponent_Deactivate_private(((INativeReference)this).Self);
		}

		/// <summary>
		/// OnUpdate calls this each frame with the frame delta in milliseconds; it can also be
		/// called directly to advance blending by any amount.
		/// </summary>
		public void UpdateBlending(float deltaTimeMs)
		{
			EmbeddedAnimatorComponent_UpdateBlending(((INativeReference)this).Self, deltaTimeMs);
		}



		public float CurrentClipLength => EmbeddedAnimatorComponent_GetCurrentClipLength(((INativeReference)this).Self);

		public float TimeScale
		{
			get => EmbeddedAnimatorComponent_GetTimeScale(((INativeReference)this).Self);
			set => EmbeddedAnimatorComponent_SetTimeScale(((INativeReference)this).Self, value);
		}

		public float TimeMS
		{
			get => EmbeddedAnimatorComponent_GetTimeMS(((INativeReference)this).Self);
			set => EmbeddedAnimatorComponent_SetTimeMS(((INativeReference)this).Self, value);
		}

		public InterpolationModeType InterpolationMode
		{
			get => EmbeddedAnimatorComponent_GetInterpolationMode(((INativeReference)this).Self);
			set => EmbeddedAnimatorComponent_SetInterpolationMode(((INativeReference)this).Self, value);
		}

		/// <summary>
		/// Protected backing for CurrentClip; the public property only forwards to it.
		/// </summary>
		protected int CurrentClip_private
		{
			get => EmbeddedAnimatorComponent_GetCurrentClip_private(((INativeReference)this).Self);
			set => EmbeddedAnimatorComponent_SetCurrentClip_private(((INativeReference)this).Self, value);
		}

		public float Time
		{
			get => EmbeddedAnimatorComponent_GetTime(((INativeReference)this).Self);
			set => EmbeddedAnimatorComponent_SetTime(((INativeReference)this).Self, value);
		}

		public float TransitionLength
		{
			get => EmbeddedAnimatorComponent_GetTransitionLength(((INativeReference)this).Self);
			set => EmbeddedAnimatorComponent_SetTransitionLength(((INativeReference)this).Self, value);
		}

		public int ClipCount => EmbeddedAnimatorComponent_GetClipCount(((INativeReference)this).Self);

		public bool Loop
		{
			get => EmbeddedAnimatorComponent_GetLoop(((INativeReference)this).Self);
			set => EmbeddedAnimatorComponent_SetLoop(((INativeReference)this).Self, value);
		}

	}
}
