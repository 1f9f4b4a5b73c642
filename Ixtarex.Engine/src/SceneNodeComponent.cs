/*
 * Managed wrapper over a native scene node component in the nativeengine library. The constructor
 * creates the native object, binds it to a given scene node or a new one for the owning
 * GameObject, and leaves it deactivated. Other members forward to native functions, passing the
 * stored pointer. Bounding boxes are written by native code straight into a local AxisBox3. The
 * native object is destroyed once, by Dispose or the finalizer, and Disposing fires only on
 * explicit disposal.
 */
using System.Runtime.InteropServices;
using System;

using Ixtarex.Logs;

namespace Ixtarex.Engine
{
	public abstract class SceneNodeComponent : Component, IDisposable, INativeReference {
		/// <summary>
		/// ConstructNative must run first, because the bind and deactivate calls pass the pointer
		/// it stores. Both virtual steps run from this constructor, so overrides execute before any
		/// derived constructor body.
		/// </summary>
		public SceneNodeComponent (System.IntPtr sceneNode) {
			ConstructNative();
			BindToSceneNode(sceneNode);
			OnDeactivate();
		}



		public override void OnActivate() {
			Activate_private();
		}

		public override void OnDeactivate() {
			Deactivate_private();
		}



		/// <summary>
		/// Compares pointers with the node the native side reports as bound.
		/// </summary>
		internal bool HasSceneNode(System.IntPtr sceneNode) {
			return GetSceneNode_private() == sceneNode;
		}

		/// <summary>
		/// IntPtr.Zero means no existing node: a new one is created for the GameObject, passing its
		/// native pointer.
		/// </summary>
		protected virtual void BindToSceneNode(System.IntPtr sceneNode) {
			if(sceneNode != System.IntPtr.Zero) {
				BindToExistingSceneNode(sceneNode);
			} else {
				BindToNewSceneNode(((INativeReference)GameObject).Self);
			}
		}



		public System.IntPtr SceneNode {
			get {
				return GetSceneNode_private();
			}
		}

		#region Resource Generation

		[DoNotSerialize]
		private System.IntPtr self;

		/// <summary>
		/// Gets the instance's pointer
		/// </summary>
		/// <value>The self.</value>
		[DoNotSerialize]
		IntPtr INativeReference.Self { get { return this.self; } }

		/// <summary>
		/// Invoked when the instance is disposed
		/// </summary>
		protected event Action Disposing;

		/// <summary>
		/// Initializes the object with the specified native pointer
		/// </summary>
		/// <param name="_self">Self.</param>
		protected void InitSelf(System.IntPtr _self) {
			// Stores the pointer that every bridge call and CloseHandle use.
			self = _self;
		}

		/// <summary>
		/// Zeroing self after destruction makes a second call a no-op.
		/// </summary>
		private void CloseHandle() {
			if (self != System.IntPtr.Zero) {
				SceneNodeComponent_Destruct (self);
				self = System.IntPtr.Zero;
			}
		}

		/// <summary>
		/// The finalizer is suppressed after explicit disposal so Dispose2 does not run a second
		/// time from it.
		/// </summary>
		void IDisposable.Dispose() {
			Dispose2(true);
			System.GC.SuppressFinalize (this);
		}

		/// <inheritdoc />
		public void Dispose() {
			((IDisposable)this).Dispose();
		}

		private bool disposed = false;

		/// <summary>
		/// Disposes the instance
		/// </summary>
		/// <param name="disposing">if set to <c>true</c> is disposing.</param>
		protected virtual void Dispose2(bool disposing) {
	  		// The disposed flag makes repeated calls no-ops. Disposing handlers run only on
	  		// explicit disposal, not from the finalizer. The handler is copied to a local before
	  		// the null check, so the check and the call see the same delegate.
	  		if (!this.disposed) {
	  			if (disposing) {
	  				Action cb = Disposing;
	  				if (cb != null) {
	  					cb ();
	  				}
	  			}
	  			CloseHandle();
	  			disposed = true;
	  		}
		}

		/// <summary>
		/// Releases the native object if Dispose was never called.
		/// </summary>
		~SceneNodeComponent() {
			Dispose2(false);
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SceneNodeComponent_Destruct(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr SceneNodeComponent_Construct();

		/// <summary>
		/// Virtual so a subclass can create a different native object and hand its pointer to
		/// InitSelf.
		/// </summary>
		protected virtual void ConstructNative () {
			InitSelf (SceneNodeComponent_Construct ());
		}

		#region  Bridge Methods


		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SceneNodeComponent_BindToExistingSceneNode(IntPtr self, IntPtr sceneNode);

		public void BindToExistingSceneNode (System.IntPtr sceneNode) {
			SceneNodeComponent_BindToExistingSceneNode (((INativeReference)this).Self, sceneNode);
		}


		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SceneNodeComponent_BindToNewSceneNode(IntPtr self, IntPtr gameObject);

		public void BindToNewSceneNode (System.IntPtr gameObject) {
			SceneNodeComponent_BindToNewSceneNode (((INativeReference)this).Self, gameObject);
		}


		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SceneNodeComponent_Activate_private(IntPtr self);

		protected void Activate_private () {
			SceneNodeComponent_Activate_private (((INativeReference)this).Self);
		}


		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SceneNodeComponent_Deactivate_private(IntPtr self);

		protected void Deactivate_private () {
			SceneNodeComponent_Deactivate_private (((INativeReference)this).Self);
		}


		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr SceneNodeComponent_GetSceneNode_private(IntPtr self);

		protected IntPtr GetSceneNode_private () {
			return SceneNodeComponent_GetSceneNode_private(((INativeReference)this).Self);
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SceneNodeComponent_GetLocalBoundingBox(IntPtr self, IntPtr ret);

		/// <summary>
		/// Native code fills the local result through its address; a stack local does not move
		/// during the call.
		/// </summary>
		public unsafe AxisBox3 LocalBoundingBox {
			get {
				AxisBox3 result = default(AxisBox3);
				SceneNodeComponent_GetLocalBoundingBox(((INativeReference)this).Self, new System.IntPtr(&result));
				return result;
			}
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SceneNodeComponent_SetRenderingLayer(IntPtr self, int value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int SceneNodeComponent_GetRenderingLayer(IntPtr self);

		/// <summary>
		/// No managed copy is kept; each get and set calls native code.
		/// </summary>
		public int RenderingLayer {
			get {
				return SceneNodeComponent_GetRenderingLayer(((INativeReference)this).Self);
			}
			set {
				SceneNodeComponent_SetRenderingLayer(((INativeReference)this).Self, value );

			}
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SceneNodeComponent_SetCameraOffset(IntPtr self, float cameraOffset);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float SceneNodeComponent_GetCameraOffset(IntPtr self);

		/// <summary>
		/// Pass-through like RenderingLayer; the value lives only on the native side.
		/// </summary>
		public float CameraOffset {
			get {
				return SceneNodeComponent_GetCameraOffset(((INativeReference)this).Self);
			}
			set {
				SceneNodeComponent_SetCameraOffset(((INativeReference)this).Self, value );

			}
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SceneNodeComponent_GetWorldBoundingBox(IntPtr self, IntPtr ret);

		/// <summary>
		/// Same fill-by-address pattern as LocalBoundingBox, using the native world-space query.
		/// </summary>
		public unsafe AxisBox3 WorldBoundingBox {
			get {
				AxisBox3 result = default(AxisBox3);
				SceneNodeComponent_GetWorldBoundingBox(((INativeReference)this).Self, new System.IntPtr(&result));
				return result;
			}
		}

		#endregion
		#endregion
	}
}
