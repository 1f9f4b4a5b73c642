/*
 * Connects a native position smoother to the component lifecycle. The constructor creates the
 * native object and keeps its pointer. OnStart and OnPostUpdate forward the owning game object's
 * native pointer to it. The post-update call also passes the scene's frame delta and constant
 * delta in seconds, plus the SmoothRotation flag. Disposal frees the native object once.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	[ComponentAttribute("Position Smoother", false) ]
	public class PositionSmootherComponent : Component, System.IDisposable, INativeReference
	{
        // Generated interface.
        [DllImport("nativeengine", EntryPoint = "PositionSmootherComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PositionSmootherComponent_Destruct(System.IntPtr self);

        [DllImport("nativeengine", EntryPoint = "PositionSmootherComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr PositionSmootherComponent_Construct();

        [DllImport("nativeengine", EntryPoint = "PositionSmootherComponent_OnStart", CallingConvention = CallingConvention.Cdecl)]
		private static extern void PositionSmootherComponent_OnStart(System.IntPtr self, System.IntPtr gameObject);

		[DllImport("nativeengine", EntryPoint = "PositionSmootherComponent_OnPostUpdate", CallingConvention = CallingConvention.Cdecl)]
		private static extern void PositionSmootherComponent_OnPostUpdate(System.IntPtr self, System.IntPtr gameObject, float deltaTime, float constantDeltaTime, [MarshalAsAttribute(UnmanagedType.U1)] bool smoothRotation);


		public PositionSmootherComponent()
		{
			ConstructNative();
			
		}

		/// <summary>
		/// Sent to native code on every post-update, so a change takes effect on the next update.
		/// </summary>
		public bool SmoothRotation
		{ get; set; }

		/// <summary>
		/// base.OnStart runs first, then the native side receives the game object's pointer.
		/// OnPostUpdate follows the same order.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();
			OnStart(((INativeReference)this.GameObject).Self);
		}

		public override void OnPostUpdate()
		{
			base.OnPostUpdate();
			// The game object pointer comes from its INativeReference.Self, so the game object
			// needs a live native counterpart.
			OnPostUpdate(((INativeReference)this.GameObject).Self, this.Scene.DeltaTime.Seconds, this.Scene.ConstantDeltaTime.Seconds, SmoothRotation);
		}


        [DoNotSerializeAttribute]
        System.IntPtr INativeReference.Self { get { return self; } }

        [DoNotSerializeAttribute]
        System.IntPtr self;
        protected void InitSelf(System.IntPtr _self)
        {
            self = _self;
        }

        protected event System.Action Disposing;

        /// <summary>
        /// Resetting self to zero after destruction stops the same pointer from being destroyed
        /// twice.
        /// </summary>
        private void CloseHandle()
        {
            if (self != System.IntPtr.Zero)
            {
                PositionSmootherComponent_Destruct(self);
                self = System.IntPtr.Zero;
            }
        }

        void System.IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((System.IDisposable)this).Dispose();
        }

        private bool disposed = false;
        /// <summary>
        /// The disposed flag makes this body run once. Disposing handlers are raised only on
        /// explicit Dispose; from the finalizer, only the native object is freed.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    {
                        System.Action ev = Disposing;
                        if (ev != null)
                            ev();
                    }
                }
                CloseHandle();
                disposed = true;
            }
        }

        ~PositionSmootherComponent()
        {
            Dispose2(false);
        }

        protected virtual void ConstructNative()
        {
            InitSelf(PositionSmootherComponent_Construct());
        }

        /// <summary>
        /// These overloads take raw values and go straight to native code. The overrides above
        /// gather those values from the game object and scene.
        /// </summary>
        public void OnStart(System.IntPtr gameObject)
        {
            PositionSmootherComponent_OnStart(((INativeReference)this).Self, gameObject);
        }

        public void OnPostUpdate(System.IntPtr gameObject, float deltaTime, float constantDeltaTime, [MarshalAsAttribute(UnmanagedType.U1)] bool smoothRotation)
        {
            PositionSmootherComponent_OnPostUpdate(((INativeReference)this).Self, gameObject, deltaTime, constantDeltaTime, smoothRotation);
        }

	}
}
