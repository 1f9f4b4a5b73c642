/*
 * Wraps one native sound emitter and relays native state-change notifications to managed
 * StateChanged subscribers. Every native emitter receives the same static callback delegate. When
 * native code calls it with an instance pointer, the static instancesMap finds the owning
 * SoundEmitter and raises its event. An emitter is in that map only while it has subscribers, so
 * notifications for emitters without any are dropped. Disposal removes the map entry before the
 * native object is destroyed, because the map key is the native handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public class SoundEmitter : ISound, IDisposable, INativeReference
	{
		public delegate void OnEmitterStateChangedFunction(IntPtr instance, SoundEmitterStateType state);

		/// <summary>
		/// Apart from Error, which is zero, each value is a separate bit: 1, 2, 4, 0x10 and 0x20.
		/// </summary>
		public enum SoundEmitterStateType
		{
			Error = 0,
			Playing = 0x1,
			Paused = 0x2,
			Stopped = 0x4,
			FadingIn = 0x10,
			FadingOut = 0x20
		}

		public class SoundEmitterStateChangeEventArgs : EventArgs
		{
			public SoundEmitterStateChangeEventArgs(SoundEmitterStateType state)
			{
				State = state;
			}

			public SoundEmitterStateType State
			{
				get;
				private set;
			}
		}

		/// <summary>
		/// Counts add calls minus remove calls on StateChanged; the map entry exists while this
		/// count is above zero.
		/// </summary>
		private int stateChangedRefCount;
		private EventHandler<SoundEmitterStateChangeEventArgs> stateChanged;
		public event EventHandler<SoundEmitterStateChangeEventArgs> StateChanged
		{
			add
			{
				stateChanged += value;
				// Only the first subscriber registers the emitter, so adding three handlers gives
				// one map entry and a count of 3.
				if (stateChangedRefCount == 0)
					AssignInstance(this);
				stateChangedRefCount++;
			}
			remove
			{
				stateChanged -= value;
				stateChangedRefCount--;
				// Removing the last handler brings the count back to zero and drops the map entry.
				// After that, native notifications for this handle find nothing.
				if (stateChangedRefCount == 0)
					UnassignInstance(this);
			}
		}

		/// <summary>
		/// Shared by all emitters and keyed by native handle. It holds a strong reference, so a
		/// subscribed emitter stays reachable through this map until it is unsubscribed or
		/// disposed.
		/// </summary>
		private static Dictionary<IntPtr, SoundEmitter> instancesMap = new Dictionary<IntPtr, SoundEmitter>();

		private static void AssignInstance(SoundEmitter soundEmitter)
		{
			instancesMap[((INativeReference)soundEmitter).Self] = soundEmitter;
		}

		private static void UnassignInstance(SoundEmitter soundEmitter)
		{
			instancesMap.Remove(((INativeReference)soundEmitter).Self);
		}

		/// <summary>
		/// Lets Mono's ahead-of-time compilation expose this static method as a native callback of
		/// the given delegate type.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback(typeof(OnEmitterStateChangedFunction))]
		private static void OnEmitterStateChanged(IntPtr instance, SoundEmitterStateType state)
		{
			// A handle with no entry belongs to an emitter with no subscribers or one already
			// disposed, so the call is ignored.
			if (instancesMap.ContainsKey(instance))
				instancesMap[instance].OnStateChanged(state);
		}

		public void OnStateChanged(SoundEmitterStateType state)
		{
			// Copying the delegate keeps the null check and the call on the same handler list,
			// even if a handler is removed in between.
			var tmp = stateChanged;
			if (tmp != null)
				tmp(this, new SoundEmitterStateChangeEventArgs(state));
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundEmitter_Destruct(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr SoundEmitter_Construct(string label, IntPtr position, float refDistance, float maxDistance,string group,OnEmitterStateChangedFunction onEmitterStateChanged, string debugStr);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundEmitter_Stop_private(IntPtr self, float fadeTime);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundEmitter_Play_private(IntPtr self, float fadeTime);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundEmitter_PlayVXN_private(IntPtr self, string state, float fadeTime);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundEmitter_Pause_private(IntPtr self, float fadeTime);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool SoundEmitter_IsPlaying(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundEmitter_SetPosition(IntPtr self, IntPtr position);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundEmitter_SetVXNState(IntPtr self, string state);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool SoundEmitter_IsValid(IntPtr self);

		/// <summary>
		/// Held in a static field so that the delegate whose function pointer goes to every native
		/// emitter stays alive for the program's lifetime and is not collected.
		/// </summary>
		private static OnEmitterStateChangedFunction OnEmitterStateChangedDelegate = new OnEmitterStateChangedFunction(OnEmitterStateChanged);

		public SoundEmitter(string label, Vector3 position, float refDistance = -1, float maxDistance = -1)
		{
			// Group and debug string are passed as null. Disposing is subscribed after
			// construction so that disposal can clean up the map entry.
			ConstructNative(label, position, refDistance, maxDistance,null, OnEmitterStateChangedDelegate, null);
			Disposing += SoundEmitter_Disposing;
		}

		void SoundEmitter_Disposing()
		{
			// Runs from Dispose2 before CloseHandle, while Self still holds the map key; without
			// it the map would keep the disposed emitter under its stale handle.
			if (stateChangedRefCount > 0)
				UnassignInstance(this);
		}

		public void Play()
		{
			// -1 is forwarded unchanged as the native fade time; Stop, Pause and PlayVXN use the
			// same default.
			Play(-1);
		}

		public void Play(float fade)
		{
			Play_private(fade);
		}

		public void PlayVXN(string state, float fade=-1)
		{
			PlayVXN_private(state, fade);
		}

		public void Stop(float fade=-1)
		{
			Stop_private(fade);
		}

		public void Pause()
		{
			Pause_private(-1);
		}

		public void Pause(float fade)
		{
			Pause_private(fade);
		}

		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get
			{
				return self;
			}
		}

		[DoNotSerialize]
		[NonSerialized]
		private IntPtr self;

		protected event Action Disposing;

		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}

		private void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				SoundEmitter_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			Dispose2(true);
			System.GC.SuppressFinalize (this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		bool disposed;


		protected virtual void Dispose2(bool disposing)
		{
			if (! disposed)
			{
				// Disposing handlers, including the map cleanup in SoundEmitter_Disposing, run
				// only on an explicit Dispose and before the handle is closed.
				if (disposing)
				{
					var tmp = Disposing;
					if (tmp != null)
						tmp();
				}
				CloseHandle();
				disposed = true;
			}
		}

		~SoundEmitter()
		{
			Dispose2(false);
		}



		protected virtual unsafe void ConstructNative(string label, Vector3 position, float refDistance, float maxDistance, string group, OnEmitterStateChangedFunction onEmitterStateChanged, string debugStr)
		{
			// The pointer addresses this method's parameter copy, so it is valid only during the
			// native construct call.
			var IntPtr_position = (IntPtr)(void*)&position;
			InitSelf(SoundEmitter_Construct(label, IntPtr_position, refDistance, maxDistance,group,onEmitterStateChanged, debugStr));
		}
		protected void Stop_private(float fadeTime)
		{
			SoundEmitter_Stop_private(((INativeReference)this).Self, fadeTime);
		}
		protected void Play_private(float fadeTime)
		{
			SoundEmitter_Play_private(((INativeReference)this).Self, fadeTime);
		}
		protected void PlayVXN_private(string state, float fadeTime)
		{
			SoundEmitter_PlayVXN_private(((INativeReference)this).Self, state, fadeTime);
		}
		protected void Pause_private(float fadeTime)
		{
			SoundEmitter_Pause_private(((INativeReference)this).Self, fadeTime);
		}
		public bool IsPlaying()
		{
			return SoundEmitter_IsPlaying(((INativeReference)this).Self);
		}
		public unsafe void SetPosition(Vector3 position)
		{
			var IntPtr_position = (IntPtr)(void*)&position;
			SoundEmitter_SetPosition(((INativeReference)this).Self, IntPtr_position);
		}
		public void SetVXNState(string state)
		{
			SoundEmitter_SetVXNState(((INativeReference)this).Self, state);
		}
		public bool IsValid()
		{
			return SoundEmitter_IsValid(((INativeReference)this).Self);
		}
	}
}
