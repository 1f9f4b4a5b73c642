/*
 * Projects planar shadows of a set of meshes onto a plane, with the shadow work done by a native
 * object. The managed side keeps the light direction and the occluder list. Each post-update,
 * DoUpdate copies the direction from a linked directional light if one is set, rebuilds the native
 * occluder list when it is marked dirty, then runs the native update. Plane normal, plane offset,
 * shadow color, snapping and spritifier settings are read and written straight through to native
 * without managed copies.
 */
using System;
using System.Runtime.InteropServices;


namespace Ixtarex.Engine
{
	[Component("Graphics/Planar Shadow", false)]
	public class PlanarShadowComponent : SceneNodeComponent
	{
		/// <summary>
		/// Managed copy of the last direction sent to native. The LightDirection setter compares
		/// against it to skip redundant native calls.
		/// </summary>
		private Vector3 lightDirection;
		private System.Collections.Generic.List<MeshComponent> occluders;

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr PlanarShadowComponent_Construct();		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_SetLightDirection_private(IntPtr self, IntPtr lightDirection);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_AddOccluder_private(IntPtr self, IntPtr mesh);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_ClearOccluders_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_Update_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_GetShadowColor(IntPtr self, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_SetShadowColor(IntPtr self, IntPtr color);		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_GetPlaneNormal(IntPtr self, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_SetPlaneNormal(IntPtr self, IntPtr planeNormal);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_GetPlaneOffset(IntPtr self, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_SetPlaneOffset(IntPtr self, IntPtr planeOffset);		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool PlanarShadowComponent_GetSnapToGameObject(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_SetSnapToGameObject(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool snapToGameObject);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool PlanarShadowComponent_GetUseSpritifier(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void PlanarShadowComponent_SetUseSpritifier(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool useSpritifier);

		public PlanarShadowComponent() : this(IntPtr.Zero) {}
		public PlanarShadowComponent(IntPtr sceneNode) : base(sceneNode)
		{
			// This differs from the zero vector lightDirection starts with. The setter's change
			// check therefore passes and the value is sent to native.
			LightDirection = new Vector3(0.5f, -1.0f, -0.5f);
			UseSpritifier = true;
			RenderingLayer = 7;
			// Forces the first DoUpdate to sync the native occluder list, which clears it even if
			// Occluders is never assigned.
			OccluderListDirty = true;
		}
		public DirectionalLightComponent DirectionalLight { get; set; }
		/// <summary>
		/// Set whenever Occluders is assigned. DoUpdate clears it after rebuilding the native list.
		/// </summary>
		bool OccluderListDirty { get; set; }
		public Vector3 LightDirection
		{
			get
			{
				return lightDirection;
			}
			set
			{
				// A direct field compare means no native call is made when the same vector is set
				// again.
				if (value != lightDirection) {
					lightDirection = value;
					SetLightDirection_private(lightDirection);
				}
			}
		}
		private void UpdateOccluderList()
		{
			// The native list is rebuilt from scratch: cleared first, then the native handle of
			// each non-null mesh is added. A null Occluders leaves it empty.
			ClearOccluders_private();
			if (Occluders != null)
			{
				foreach (var mesh in Occluders)
				{
					if (mesh != null)
					{
						AddOccluder_private(((INativeReference)mesh).Self);
					}
				}
			}
		}
		public System.Collections.Generic.List<MeshComponent> Occluders
		{
			get
			{
				return occluders;
			}
			set
			{
				occluders = value;
				// Only assignment marks the list dirty. Adding or removing meshes in the same list
				// instance is not picked up until the property is assigned again.
				OccluderListDirty = true;
			}
		}
		private void DoUpdate()
		{
			// A linked light overrides any manually set LightDirection on every update. The
			// setter's change check keeps this from calling native while the light's direction
			// stays the same.
			if (DirectionalLight != null) {
				LightDirection = DirectionalLight.Direction;
			}
			// The rebuild runs once per assignment. The flag is then cleared so later updates skip
			// it.
			if (OccluderListDirty)
			{
				UpdateOccluderList();
				OccluderListDirty = false;
			}
			// Runs last so the native side sees this update's light direction and occluder list.
			Update_private();
		}
		public override void OnPostUpdate()
		{
			base.OnPostUpdate();
			DoUpdate();
		}		protected override void ConstructNative()
		{
			InitSelf(PlanarShadowComponent_Construct() );
		}
		protected unsafe void SetLightDirection_private(Vector3 lightDirection)
		{
			// The parameter is a stack copy, so its address stays valid for the duration of the
			// call. Native reads the vector through this pointer.
			var lightDirectionOut = System.IntPtr.Zero;			lightDirectionOut = (IntPtr)(&lightDirection);

			PlanarShadowComponent_SetLightDirection_private(((INativeReference)this).Self, lightDirectionOut);
		}
		protected  void AddOccluder_private(System.IntPtr mesh)
		{
			PlanarShadowComponent_AddOccluder_private(((INativeReference)this).Self, mesh);
		}
		protected  void ClearOccluders_private()
		{
			PlanarShadowComponent_ClearOccluders_private(((INativeReference)this).Self);
		}
		protected  void Update_private()
		{
			PlanarShadowComponent_Update_private(((INativeReference)this).Self);
		}		public unsafe Vector3 PlaneNormal
		{
			get
			{
				// Native writes the normal into this stack value through the pointer. The
				// ShadowColor and PlaneOffset getters use the same pattern.
				var ___value = default(Vector3); System.IntPtr ___valueOut = (IntPtr)(&___value);				PlanarShadowComponent_GetPlaneNormal(((INativeReference)this).Self, ___valueOut);
				return ___value;
			}
			set
			{
				// Copies the value to a local so its address can be passed to native for reading.
				var ___value = value;					var planeNormalOut = System.IntPtr.Zero;				planeNormalOut = (IntPtr)(&___value);

				PlanarShadowComponent_SetPlaneNormal(((INativeReference)this).Self, planeNormalOut);
			}
		}		public bool SnapToGameObject
		{
			get
			{
				// The bool crosses to native as a single byte (U1) in both getter and setter.
				var result = PlanarShadowComponent_GetSnapToGameObject(((INativeReference)this).Self);
				return result;
			}
			set
			{
				var valueNativeIn = value;
				PlanarShadowComponent_SetSnapToGameObject(((INativeReference)this).Self, valueNativeIn);
			}
		}		public unsafe Color ShadowColor
		{
			get
			{
				var ___value = default(Color); System.IntPtr ___valueOut = (IntPtr)(&___value);				PlanarShadowComponent_GetShadowColor(((INativeReference)this).Self, ___valueOut);
				return ___value;
			}
			set
			{
				var ___value = value;					var colorOut = System.IntPtr.Zero;				colorOut = (IntPtr)(&___value);

				PlanarShadowComponent_SetShadowColor(((INativeReference)this).Self, colorOut);
			}
		}		public unsafe Vector3 PlaneOffset
		{
			get
			{
				var ___value = default(Vector3); System.IntPtr ___valueOut = (IntPtr)(&___value);				PlanarShadowComponent_GetPlaneOffset(((INativeReference)this).Self, ___valueOut);
				return ___value;
			}
			set
			{
				var ___value = value;					var planeOffsetOut = System.IntPtr.Zero;				planeOffsetOut = (IntPtr)(&___value);

				PlanarShadowComponent_SetPlaneOffset(((INativeReference)this).Self, planeOffsetOut);
			}
		}		public bool UseSpritifier
		{
			get
			{
				var result = PlanarShadowComponent_GetUseSpritifier(((INativeReference)this).Self);
				return result;
			}
			set
			{
				var valueNativeIn = value;
				PlanarShadowComponent_SetUseSpritifier(((INativeReference)this).Self, valueNativeIn);
			}
		}
	}
}
