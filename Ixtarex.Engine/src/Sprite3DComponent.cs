/*
 * Wraps a native 3D sprite component. Most properties forward straight to native getters and
 * setters through the handle Self. During construction, the native part mesh buffer is built while
 * the static MeshComponent.createNativeMaterialInstance points at this instance, and that field is
 * reset to null afterward. The managed Meshes list reaches native code only while the component is
 * active: activating, or assigning Meshes while active, clears the native list and re-adds each
 * entry, and deactivating clears it. Each post-update copies a linked directional light's
 * direction into native code before the native Update runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    [Component("Graphics/Sprite3D", false)]
    public class Sprite3DComponent : MeshComponent
    {
        /// <summary>
        /// Values are passed across the native boundary as the enum's underlying integers 0, 1 and
        /// 2, so the numbering must match what the native side expects.
        /// </summary>
        public enum ImpostorUsageEnum
        {
            Never=0,
            Intermittent=1,
            Always=2
        }

        /// <summary>
        /// The chained constructor runs first, so the native part mesh buffer already exists before
        /// this default direction is set. DirectionalLight is still null here, so the setter stores
        /// (0.5, -1, -0.5) exactly as given.
        /// </summary>
        public Sprite3DComponent() : this(IntPtr.Zero)
        {
            LightDirection = new Vector3(0.5f, -1.0f, -0.5f);
        }

        /// <summary>
        /// The static instance field is set only for the duration of the part-mesh-buffer call and
        /// is cleared right after, so other instances constructed later do not see this one there.
        /// </summary>
        public Sprite3DComponent(IntPtr sceneNode) :base(sceneNode)
        {
            InitCustomMesh_private();

            MeshComponent.createNativeMaterialInstance = this;
            // create the part meshbuffer
            CreatePartMeshBuffer_private(MeshComponent.CreateNativeMaterialDelegate);
            MeshComponent.createNativeMaterialInstance = null;
        }

        /// <summary>
        /// Assigning this field directly skips the property setter's immediate direction copy, but
        /// DoUpdate still reads the linked light on the next post-update.
        /// </summary>
        public DirectionalLightComponent directionalLight = null;
        public DirectionalLightComponent DirectionalLight
        {
            get
            {
                return directionalLight;
            }
            set
            {
                // The direction is copied only when the light actually changes. Setting null
                // unlinks the light and leaves the native direction at its last value.
                if (value != directionalLight)
                {
                    directionalLight = value;

                    if (directionalLight != null)
                    {
                        LightDirection = DirectionalLight.Direction;
                    }
                }
            }
        }

        public Vector3 LightDirection
        {
            get
            {
                return GetLightDirection_private();
            }
            set
            {
                // While a light is linked, the value passed in is ignored. For example, with a
                // light direction of (0, -1, 0), assigning (1, 0, 0) still stores (0, -1, 0).
                SetLightDirection_private(DirectionalLight != null ? DirectionalLight.Direction : value);
            }
        }

        private List<MeshComponent> meshes;
        /// <summary>
        /// The setter keeps the list reference itself. Later additions or removals inside that list
        /// are not pushed to native code until Meshes is reassigned or the component is activated
        /// again.
        /// </summary>
        public List<MeshComponent> Meshes
        {
            get
            {
                return meshes;
            }
            set
            {
                meshes = value;

                if (Active)
                {
                    UpdateMeshList();
                }
            }
        }

        /// <summary>
        /// A null list leaves the native mesh list untouched, without even clearing it. Null
        /// entries are skipped, and every other entry is passed by its native handle, so a mesh
        /// listed twice is added twice.
        /// </summary>
        private void UpdateMeshList()
        {
            if (Meshes != null)
            {
                ClearMeshes_private();
                foreach (MeshComponent meshComponent in Meshes)
                {
                    if (meshComponent != null)
                    {
                        AddMesh_private(meshComponent.Self);
                    }
                }
            }
        }

        public override void OnActivate()
        {
            base.OnActivate();
            // The native list is rebuilt after the base activation so it matches whatever Meshes
            // held while the component was inactive.
            UpdateMeshList();
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();

            // Only the native side is cleared; the managed Meshes list is kept, so the next
            // OnActivate can rebuild from it.
            ClearMeshes_private();
        }

        /// <summary>
        /// The light direction is refreshed before the native Update so that the update uses the
        /// light's current direction rather than last frame's.
        /// </summary>
        private void DoUpdate()
        {
            if (DirectionalLight != null)
            {
                LightDirection = DirectionalLight.Direction;
            }
            Update();
        }

        public override void OnPostUpdate()
        {
            base.OnPostUpdate();
            DoUpdate();
        }
        
		#region Methods C -> C#
        protected override void ConstructNative ()
        {
            InitSelf (Sprite3DComponent_Construct ());
        }
        #endregion

        #region Calls / Methods C# -> C

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_Construct")]
        private extern static IntPtr Sprite3DComponent_Construct ();

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_AddMesh_private")]
        private extern static void Sprite3DComponent_AddMesh_private (IntPtr self, IntPtr meshComponent);
        protected void AddMesh_private (IntPtr meshComponent)
        {
            Sprite3DComponent_AddMesh_private (Self, meshComponent);
        }

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_ClearMeshes_private")]
        private extern static void Sprite3DComponent_ClearMeshes_private (IntPtr self);
        protected void ClearMeshes_private ()
        {
            Sprite3DComponent_ClearMeshes_private (Self);
        }

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_GetLightDirection_private")]
        private extern static void Sprite3DComponent_GetLightDirection_private (IntPtr self, out Vector3 ret);
        /// <summary>
        /// The native call fills the out struct directly, so Vector3 must keep a layout the native
        /// side can write into.
        /// </summary>
        protected Vector3 GetLightDirection_private ()
        {
           Vector3 ret;
           Sprite3DComponent_GetLightDirection_private (Self, out ret);
           return ret;
        }

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_SetLightDirection_private")]
        private extern static void Sprite3DComponent_SetLightDirection_private (IntPtr self, ref Vector3 lightDirection);
        protected void SetLightDirection_private (Vector3 lightDirection)
        {
            Sprite3DComponent_SetLightDirection_private (Self, ref lightDirection);
        }

        /// <summary>
        /// Both accessors go straight to native code, so a value written here is read back from
        /// native state rather than from any managed cache.
        /// </summary>
        public Sprite3DComponent.ImpostorUsageEnum ImpostorUsage
        {
		set {
                Sprite3DComponent_SetImpostorUsage (Self, value);
            }
	
		get {
                return Sprite3DComponent_GetImpostorUsage (Self);
            }        
        }

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_GetCameraDistanceOffset")]
        private extern static float Sprite3DComponent_GetCameraDistanceOffset (IntPtr self);
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_SetCameraDistanceOffset")]
        private extern static void Sprite3DComponent_SetCameraDistanceOffset (IntPtr self, float cameraDistanceOffset);
        public float CameraDistanceOffset
        {
		set {
                Sprite3DComponent_SetCameraDistanceOffset (Self, value);
            }

		get {
                return Sprite3DComponent_GetCameraDistanceOffset (Self);
            }        
        }

        /// <summary>
        /// Booleans are marshaled as a single unsigned byte in both directions, rather than the
        /// default four-byte form.
        /// </summary>
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_GetEnableSupersampling")]
        [return: MarshalAs (UnmanagedType.U1)]
        private extern static bool Sprite3DComponent_GetEnableSupersampling (IntPtr self);
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_SetEnableSupersampling")]
        private extern static void Sprite3DComponent_SetEnableSupersampling (IntPtr self, [MarshalAs (UnmanagedType.U1)] bool enableSupersampling);
        public bool EnableSupersampling
        {
		get {
                return Sprite3DComponent_GetEnableSupersampling (Self);
            }
	
		set {
                Sprite3DComponent_SetEnableSupersampling (Self, value);
            }        
        }

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_GetThickness")]
        private extern static float Sprite3DComponent_GetThickness (IntPtr self);
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_SetThickness")]
        private extern static void Sprite3DComponent_SetThickness (IntPtr self, float thickness);
        public float Thickness
        {
		get {
                return Sprite3DComponent_GetThickness (Self);
            }

		set {
                Sprite3DComponent_SetThickness (Self, value);
            }        
        }

        /// <summary>
        /// The Vector3 is passed by reference for the setter and by out for the getter, so native
        /// code reads and writes the struct in place.
        /// </summary>
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_GetPlaneNormal")]
        private extern static void Sprite3DComponent_GetPlaneNormal (IntPtr self, out Vector3 ret);
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_SetPlaneNormal")]
        private extern static void Sprite3DComponent_SetPlaneNormal (IntPtr self, ref Vector3 planeNormal);
        public Vector3 PlaneNormal
        {
		get {
                Vector3 ret;
                Sprite3DComponent_GetPlaneNormal (Self, out ret);
                return ret;
            }

		set {
                // The ref passes the setter's own copy of value, so native code cannot change the
                // caller's variable.
                Sprite3DComponent_SetPlaneNormal (Self, ref value);
            }        
        }

        /// <summary>
        /// Color crosses the boundary the same way as Vector3, by out for reading and by ref for
        /// writing.
        /// </summary>
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_GetShadowColor")]
        private extern static void Sprite3DComponent_GetShadowColor (IntPtr self, out Color ret);
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_SetShadowColor")]
        private extern static void Sprite3DComponent_SetShadowColor (IntPtr self, ref Color color);
        public Color ShadowColor
        {
		get {
                Color ret;
                Sprite3DComponent_GetShadowColor (Self, out ret);
                return ret;
            }

		set {
                Sprite3DComponent_SetShadowColor (Self, ref value);
            }        
        }

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_GetImpostorUsage")]
		private extern static Sprite3DComponent.ImpostorUsageEnum Sprite3DComponent_GetImpostorUsage (IntPtr self);        

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_SetImpostorUsage")]
        private extern static void Sprite3DComponent_SetImpostorUsage (IntPtr self, Sprite3DComponent.ImpostorUsageEnum impostorUsage);     

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_GetShadowRenderingLayer")]
        private extern static int Sprite3DComponent_GetShadowRenderingLayer (IntPtr self);
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_SetShadowRenderingLayer")]
        private extern static void Sprite3DComponent_SetShadowRenderingLayer (IntPtr self, int renderingLayer);
        public int ShadowRenderingLayer
        {
		get {
                return Sprite3DComponent_GetShadowRenderingLayer (Self);
            }
	
		set {
                Sprite3DComponent_SetShadowRenderingLayer (Self, value);
            }        
        }

        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_Update")]
        private extern static void Sprite3DComponent_Update (IntPtr self);
        /// <summary>
        /// Public so callers can force a native refresh outside the post-update cycle. Unlike
        /// DoUpdate, it does not re-read the linked light's direction first.
        /// </summary>
        public void Update()
        {
            Sprite3DComponent_Update (Self);
        }

        #region Local_Params
        [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sprite3DComponent_CreatePartMeshBuffer_private")]
        private extern static int Sprite3DComponent_CreatePartMeshBuffer_private (IntPtr self, MeshComponent.CreateNativeMaterialFunction callback);
        /// <summary>
        /// Returns the native result unchanged; the constructor calls this and discards the
        /// returned value.
        /// </summary>
        protected int CreatePartMeshBuffer_private (MeshComponent.CreateNativeMaterialFunction callback)
        {
    		int ret = 0;
	    	ret = Sprite3DComponent_CreatePartMeshBuffer_private (Self, callback);
		    return ret;
        }
        #endregion

        #endregion

    }
}
