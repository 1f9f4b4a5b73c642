/*
 * Wraps a native mesh collider so scene code can cast lines against a mesh. The constructor builds
 * the native object from the mesh component's scene node and keeps the returned pointer in self.
 * CollideWithLine and Center pass that pointer to native functions, which fill a stack-allocated
 * result. The layer mask is resolved lazily through the scene's physics component. The native
 * object is destroyed once, either by Dispose or by the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	[ComponentAttribute("Physics/Mesh Collider", false) ]
	public class MeshColliderComponent : Component, ICollider, System.IDisposable, INativeReference
	{
        // Generated interface.
        [DllImport("nativeengine", EntryPoint = "MeshColliderComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MeshColliderComponent_Destruct(System.IntPtr self);

        [DllImport("nativeengine", EntryPoint = "MeshColliderComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr MeshColliderComponent_Construct(System.IntPtr meshNode);

        [DllImport("nativeengine", EntryPoint = "MeshColliderComponent_CanCreateFrom_private", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        private static extern bool MeshColliderComponent_CanCreateFrom_private(System.IntPtr sceneNode);

        [DllImport("nativeengine", EntryPoint = "MeshColliderComponent_CollideWithLine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshColliderComponent_CollideWithLine(System.IntPtr self, System.IntPtr line, System.IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "MeshColliderComponent_GetCenter", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshColliderComponent_GetCenter(System.IntPtr self, System.IntPtr ret);


		/// <summary>
		/// Only the mesh's scene node reaches the native side. A null meshComponent throws
		/// NullReferenceException before anything native is created.
		/// </summary>
		public MeshColliderComponent(MeshComponent meshComponent)
		{
			ConstructNative(meshComponent.SceneNode);
			
		}

		/// <summary>
		/// Lets callers test a mesh before constructing a collider for it. The check runs natively
		/// against the same scene node the constructor would use.
		/// </summary>
		public static bool CanCreateFrom(MeshComponent mesh)
		{
			return CanCreateFrom_private(mesh.SceneNode);
		}

		public string PhysicsLayer
		{ get; set; }

		private int layerMask;

		/// <summary>
		/// Zero means "not resolved yet". The first nonzero result is cached, so later changes to
		/// PhysicsLayer are not picked up. An unknown name yields 0 and is looked up again on every
		/// call. Example: with an empty PhysicsLayer and no user layer named Default, the result is
		/// 1 &lt;&lt; 24.
		/// </summary>
		public int GetPhysicsLayerMask()
		{
			if (layerMask == 0)
			{
				if (string.IsNullOrEmpty(PhysicsLayer))
				{
					layerMask = this.Scene.Physics.DefaultLayerMask;
				}
				else
				{
					layerMask = this.Scene.Physics.NameToLayerMask(PhysicsLayer);
				}
			}
			return layerMask;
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
        /// Zeroing self after destruction stops a second call from passing a freed pointer to
        /// native code.
        /// </summary>
        private void CloseHandle()
        {
            if (self != System.IntPtr.Zero)
            {
                MeshColliderComponent_Destruct(self);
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
        /// The disposed flag makes this body run once. Disposing subscribers are notified only on
        /// an explicit Dispose. The finalizer path only frees the native object.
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

        ~MeshColliderComponent()
        {
            Dispose2(false);
        }

        protected virtual void ConstructNative(System.IntPtr meshNode)
        {
            InitSelf(MeshColliderComponent_Construct(meshNode));
        }

        protected static bool CanCreateFrom_private(System.IntPtr sceneNode)
        {
            return MeshColliderComponent_CanCreateFrom_private(sceneNode);
        }

		// Component implementation.
		public unsafe CollisionResult CollideWithLine(Line3 line)
		{
            CollisionResult ret_cs = default(CollisionResult);
            System.IntPtr linePtr = new System.IntPtr(&line);
            System.IntPtr retPtr = new System.IntPtr(&ret_cs);
            MeshColliderComponent_CollideWithLine(((INativeReference)this).Self, linePtr, retPtr);
            return ret_cs;
        }

		/// <summary>
		/// Reads from the native object on each access and is not cached. PhysicsComponent's
		/// center-weighted line test uses it.
		/// </summary>
		public unsafe Vector3 Center
		{
			get
            {
                Vector3 ret_cs = default(Vector3);
                System.IntPtr retPtr = new System.IntPtr(&ret_cs);
                MeshColliderComponent_GetCenter(((INativeReference)this).Self, retPtr);
                return ret_cs;
            }
		}
	}
}
