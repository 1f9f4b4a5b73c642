/*
 * Wraps one native ambience sound in a managed object. The constructor creates the native instance
 * and stores its handle in self, which only InitSelf sets and only CloseHandle clears. The
 * transport methods and SetPosition pass that handle to the matching native export. Disposal or
 * finalization destroys the native object once.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public class SoundAmbience : ISound, IDisposable, INativeReference
	{
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundAmbience_Destruct(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr SoundAmbience_Construct(string label, IntPtr position);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundAmbience_Stop(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundAmbience_Play(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundAmbience_Pause(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundAmbience_Resume(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SoundAmbience_SetPosition(IntPtr self, IntPtr position);

		public SoundAmbience(string label, Vector3 position)
		{
			ConstructNative(label, position);
		}

		public void Stop(float fadeOut = -1)
		{
			Stop();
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
			// A zero handle means the object was never created or was already destroyed, so a
			// second call does not destroy the native object twice.
			if (self != IntPtr.Zero)
			{
				SoundAmbience_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			Dispose2(true);
			// After an explicit Dispose the finalizer has nothing left to do, and the disposed
			// flag would make it a no-op anyway.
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
				// Disposing subscribers run only on an explicit Dispose, never from the finalizer.
				// They run before CloseHandle, so the handle is still valid while they run.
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

		~SoundAmbience()
		{
			// Without an explicit Dispose, the collector's finalizer still destroys the native
			// object through CloseHandle.
			Dispose2(false);
		}



		protected virtual unsafe void ConstructNative(string label, Vector3 position)
		{
			// The pointer addresses this method's own parameter copy of position, so it is valid
			// only until the method returns.
			var IntPtr_position = (IntPtr)(void*)&position;
			InitSelf(SoundAmbience_Construct(label, IntPtr_position));
		}
		public void Stop()
		{
			SoundAmbience_Stop(((INativeReference)this).Self);
		}
		public void Play()
		{
			SoundAmbience_Play(((INativeReference)this).Self);
		}
		public void Pause()
		{
			SoundAmbience_Pause(((INativeReference)this).Self);
		}
		public void Resume()
		{
			SoundAmbience_Resume(((INativeReference)this).Self);
		}
		public unsafe void SetPosition(Vector3 position)
		{
			var IntPtr_position = (IntPtr)(void*)&position;
			SoundAmbience_SetPosition(((INativeReference)this).Self, IntPtr_position);
		}
	}
}
