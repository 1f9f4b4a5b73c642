/*
 * Wraps a native mesh component through P/Invoke, and most members pass Self plus their arguments
 * to an exported function. Construction collects the existing native materials through a static
 * callback and then turns shadows off. AddPart lazily sets up a native custom mesh, creates a
 * native part and returns a MeshPart that uploads pinned vertex and index arrays by part index.
 * Activation, deactivation and disposal keep each scene's static batching component informed, and
 * disposal also releases the collected materials.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Graphics/Mesh", true)]
	public class MeshComponent : SceneNodeComponent
	{
		/// <summary>
		/// Native code calls this with one material handle at a time, and each call adds one
		/// wrapper to the list.
		/// </summary>
		public delegate void CreateNativeMaterialFunction(IntPtr glitchMaterial);

		/// <summary>
		/// This is non-null only while the constructor's native call runs, because the static
		/// callback has no other way to reach the component it is filling.
		/// </summary>
		protected static MeshComponent createNativeMaterialInstance;

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr MeshComponent_Construct();
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_BindToNewSceneNodeCube(IntPtr self, IntPtr gameObject);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_BindToNewSceneNodeSphere(IntPtr self, IntPtr gameObject);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_CreateNativeMaterialsFromExistingGlitchMaterials(IntPtr self, CreateNativeMaterialFunction callback);
		/// <summary>
		/// U1 marshals the bool as a single byte instead of the default four-byte Win32 BOOL.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetDepthTestEnable(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool MeshComponent_GetDepthTestEnable(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool MeshComponent_GetStaticallyBatchable(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool MeshComponent_GetCastShadow(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetCastShadow(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool MeshComponent_GetReceiveShadow(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetReceiveShadow(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

		public MeshComponent() : this(IntPtr.Zero) { }

		protected string colorTablePath = "";

		List<NativeMaterial> nativeMaterials = new List<NativeMaterial>();

		public MeshComponent(IntPtr sceneNode) : base(sceneNode)
		{
			this.Disposing += MeshComponent_Disposing;
			// The callback reads this static field to find the list to fill, so it must be set
			// before the native call below and cleared once that call returns.
			createNativeMaterialInstance = this;
			CreateNativeMaterialsFromExistingGlitchMaterials(CreateNativeMaterialDelegate);
			createNativeMaterialInstance = null;
			CastShadow = false;
			ReceiveShadow = false;
		}

		/// <summary>
		/// Each scene's static batching component is notified before the wrapped native materials
		/// are disposed. The list is then cleared so the disposed objects are no longer reachable
		/// through NativeMaterials.
		/// </summary>
		void MeshComponent_Disposing()
		{
			foreach (var scene in GameApplication.Instance.Scenes)
			{
				if (scene.StaticBatchingComponent !=null)
				{
					scene.StaticBatchingComponent.OnMeshComponentDispose(this);
				}
			}
			foreach (NativeMaterial nativeMaterial in nativeMaterials)
			{
				nativeMaterial.Dispose();
			}
			nativeMaterials.Clear();
		}

		[FileName("Color Table", "*.tga")]
		public string ColorTable
		{
			get { return colorTablePath; }
			set
			{
				if (colorTablePath != value)
				{
					// An empty or null path reaches native code as null, while the stored path
					// keeps the value exactly as given.
					SetColorTable_private(string.IsNullOrEmpty(value)?null:value);
					colorTablePath = value;
				}
			}
		}
		public Texture ColorTableTexture
		{
			set
			{
				SetColorTableTexture_private(value != null ? value.Handle : IntPtr.Zero);
				// With the path cleared, any later non-null ColorTable assignment counts as a
				// change: setting "a.tga", then a texture, then "a.tga" again applies the file a
				// second time.
				colorTablePath = null;
			}
		}

		public Vector3[] GetAllVertexPositions()
		{
			// The count is fetched first, then an array of that size is pinned so native code
			// writes the positions directly into it; the pin is released before the array is
			// returned.
			var count = GetVertexPositionsCount_private();
			var array = new Vector3[count];
			using (var pin = new PinnedPointer(array))
			{
				GetVertexPositions_private(pin);
			}
			return array;
		}

		/// <summary>
		/// The method is static and carries MonoPInvokeCallback because AOT runtimes such as
		/// Xamarin.iOS can only call back into static methods marked this way.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback(typeof(CreateNativeMaterialFunction))]
		protected static void CreateNativeMaterial(IntPtr glitchMaterial)
		{
			createNativeMaterialInstance.nativeMaterials.Add(new NativeMaterial(glitchMaterial));
		}
		public List<NativeMaterial> NativeMaterials { get { return nativeMaterials; } }

		public void CloneMaterials()
		{
			var i = 0;
			// The position in NativeMaterials is used as the buffer index, so the clone of
			// material i replaces the material of buffer i.
			foreach (var material in NativeMaterials)
				SetMaterial_private(i++, material.Clone());
		}

		/// <summary>
		/// The static field keeps the delegate handed to native code reachable, so the garbage
		/// collector does not collect it.
		/// </summary>
		protected static CreateNativeMaterialFunction CreateNativeMaterialDelegate = new CreateNativeMaterialFunction(CreateNativeMaterial);

		// Parts LOGIC
		List<MeshPart> parts;
		/// <summary>
		/// Records whether the native node accepted custom parts; the first AddPart call sets it.
		/// </summary>
		bool canPart;

		public IMeshPart<T> AddPart<T>(PrimitiveType primitiveType, int vertexCount, int indexCount = 0, Material material = null) where T : struct
		{
			// Native custom-mesh setup runs once. firstPart is cleared even when setup fails, so
			// on an incompatible node every later call also throws.
			if (firstPart)
			{
				parts = new List<MeshPart>();
				canPart = InitCustomMesh_private() != 0;
				firstPart = false;
			}
			if (canPart)
			{
				// The vertex layout is derived from T, so the struct used here must match the
				// arrays later passed to SetVertices; a null material is sent as a zero handle.
				var index = CreateMeshPart_private(primitiveType, vertexCount, indexCount, VertexDescriptor.FromType(typeof(T)), material == null ? IntPtr.Zero : material.Handle);
				var meshPart = new MeshPart<T>(this, index);
				parts.Add(meshPart);
				return meshPart;
			}
			throw new Exception("Incompatible scene node type for part creation.");
		}

		/// <summary>
		/// This stays false after the first AddPart, even across ClearParts, so native setup is
		/// never repeated.
		/// </summary>
		private bool firstPart = true;

		public IMeshPart GetPart(int index)
		{
			// index is the position in the list of added parts, and parts stays null until the
			// first AddPart.
			return parts[index];
		}

		public IMeshPart<T> GetPart<T>(int index)  where T : struct
		{
			// Throws InvalidCastException when the part was created with a different vertex type.
			return (IMeshPart<T>)parts[index];
		}

		public void ClearParts()
		{
			// The native parts and the managed list are cleared together so the list stays in step
			// with the native side.
			Clear_private();
			if (parts != null)
				parts.Clear();
		}

		public override void OnActivate()
		{
			// Native activation happens before the mesh is handed to static batching, and the base
			// call comes last.
			Activate_private();
			if (Scene.StaticBatchingComponent != null)
			{
				Scene.StaticBatchingComponent.BatchMesh(this);
			}
			base.OnActivate();
		}

		public override void OnDeactivate()
		{
			Deactivate_private();
			if (Scene.StaticBatchingComponent != null)
			{
				Scene.StaticBatchingComponent.DebatchMesh(this,false);
			}
			base.OnDeactivate();
		}
		public IEnumerable<IMeshPart> Parts
		{
			get 
			{
				// The local copy makes the null check and the return see the same list; before any
				// AddPart the result is an empty sequence.
				var parts2 = parts;
				if (parts2 == null)
					return Enumerable.Empty<IMeshPart>();
				return parts2;
			}
		}

		/// <summary>
		/// Represents one native part, addressed by the index that CreateMeshPart returned, and
		/// forwards every data call through the owning component.
		/// </summary>
		private class MeshPart : IMeshPart
		{
			private MeshComponent meshComponent;
			private int partIndex;
			private Material material;

			public MeshPart(Type type, MeshComponent meshComponent, int partIndex)
			{
				this.meshComponent = meshComponent;
				this.partIndex = partIndex;
				this.VertexType = type;
			}

			public void SetVertices(Array vertices)
			{
				// Arrays whose element type differs from the part's type are rejected, because the
				// native layout was fixed from that type.
				if (vertices.GetType().GetElementType() != VertexType)
					throw new Exception("Incompatible vertex type in SubMesh.SetVertex().");
                // An empty array returns here, before GetValue(0) below needs an element, and no
                // native call is made.
                if (vertices.Length == 0)
                    return;
				
				using(var pin = new PinnedPointer(vertices))
				{
					// The byte size is the count times the marshaled size of one element, so 8
					// elements of 16 bytes give 128 bytes.
					meshComponent.SetVertexData_private(partIndex, pin, vertices.Length * Marshal.SizeOf(vertices.GetValue(0)));
				}
			}

			public void SetIndices(short[] indices)
			{
				using(var pin = new PinnedPointer(indices))
				{
					// Each short takes two bytes, so 24 indices upload as 48 bytes.
					meshComponent.SetIndexData_private(partIndex, pin, indices.Length * 2);
				}
			}
			public Type VertexType { get; private set; }
			/// <summary>
			/// The value is not cached, so each get and each set goes to native code.
			/// </summary>
			public int PrimitiveCount { get { return meshComponent.GetPrimitiveCount_private(partIndex); } set { meshComponent.SetPrimitiveCount_private(partIndex, value); } }
			public Material Material
			{
				get
				{
					// The wrapper is built from the native handle on the first read and reused
					// afterwards.
					if (material == null)
					{
						var handle = meshComponent.GetMaterial_private(partIndex);
						material = Material.FromHandle(handle, false);
					}
					return material;
				}
				set
				{
					// A null value always goes through and is sent as a zero handle. Otherwise the
					// native call is skipped only when the cached material has the same handle, so
					// with nothing cached it always runs.
					if (value == null || material == null || material.Handle != value.Handle)
					{
						material = value;
						meshComponent.SetMaterial_private(partIndex, material == null ? IntPtr.Zero : material.Handle);
					}
				}
			}
		}

		private class MeshPart<T> : MeshPart, IMeshPart<T> where T : struct
		{
			public MeshPart(MeshComponent meshComponent, int partIndex) : base(typeof(T), meshComponent, partIndex)
			{
			}

			/// <summary>
			/// This is a typed overload; because VertexType is typeof(T), the base element-type
			/// check always passes for T[].
			/// </summary>
			public void SetVertices(T[] vertices)
			{
				base.SetVertices(vertices);
			}
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int MeshComponent_InitCustomMesh_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int MeshComponent_CreateMeshPart_private(IntPtr self, PrimitiveType primitive, int vertexCount, int indexCount, IntPtr vertexDescriptor, IntPtr material);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_Clear_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetVertexData_private(IntPtr self, int bufferIndex, IntPtr data, int dataSize);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetIndexData_private(IntPtr self, int bufferIndex, IntPtr data, int dataSize);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int MeshComponent_GetPrimitiveCount_private(IntPtr self, int bufferIndex);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetPrimitiveCount_private(IntPtr self, int bufferIndex, int value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int MeshComponent_GetVertexPositionsCount_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int MeshComponent_GetVertexPositions_private(IntPtr self, IntPtr data);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr MeshComponent_GetMaterial_private(IntPtr self, int bufferIndex);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetMaterial_private(IntPtr self, int bufferIndex, IntPtr handle);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_UpdateBoundingBox(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetTechniqueModifierEnable(IntPtr self, string techniqueModifier, [MarshalAs(UnmanagedType.U1)] bool enable);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetColorTable_private(IntPtr self, string colorTablePath);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void MeshComponent_SetColorTableTexture_private(IntPtr self, IntPtr colorTableTexture);

		protected override void ConstructNative()
		{
			// Hands the pointer of the newly created native object to InitSelf.
			InitSelf(MeshComponent_Construct());
		}

		/// <summary>
		/// The native object pointer, as the wrappers below pass it.
		/// </summary>
		public IntPtr Self { get { return ((INativeReference)this).Self; } }

		public void BindToNewSceneNodeCube(IntPtr gameObject)
		{
			MeshComponent_BindToNewSceneNodeCube(Self, gameObject);
		}

		public void BindToNewSceneNodeSphere(IntPtr gameObject)
		{
			MeshComponent_BindToNewSceneNodeSphere(Self, gameObject);
		}

		public void CreateNativeMaterialsFromExistingGlitchMaterials(CreateNativeMaterialFunction callback)
		{
			MeshComponent_CreateNativeMaterialsFromExistingGlitchMaterials(Self, callback);
		}

		protected Int32 InitCustomMesh_private()
		{
			return MeshComponent_InitCustomMesh_private(Self);
		}

		protected Int32 CreateMeshPart_private(PrimitiveType primitive, Int32 vertexCount, Int32 indexCount, VertexDescriptor vertexDescriptor, IntPtr material)
		{
			unsafe
			{
				// The pointer refers to this method's own stack copy of the descriptor, so it is
				// valid only for the duration of the native call.
				var vertexDescriptorPointer = new IntPtr(&vertexDescriptor);
				return MeshComponent_CreateMeshPart_private(Self, primitive, vertexCount, indexCount, vertexDescriptorPointer, material);
			}
		}

		protected void Clear_private()
		{
			MeshComponent_Clear_private(Self);
		}

		protected void SetVertexData_private(Int32 bufferIndex, IntPtr data, Int32 dataSize)
		{
			MeshComponent_SetVertexData_private(Self, bufferIndex, data, dataSize);
		}

		protected void SetIndexData_private(Int32 bufferIndex, IntPtr data, Int32 dataSize)
		{
			MeshComponent_SetIndexData_private(Self, bufferIndex, data, dataSize);
		}

		protected Int32 GetPrimitiveCount_private(Int32 bufferIndex)
		{
			return MeshComponent_GetPrimitiveCount_private(Self, bufferIndex);
		}

		protected void SetPrimitiveCount_private(Int32 bufferIndex, Int32 value)
		{
			MeshComponent_SetPrimitiveCount_private(Self, bufferIndex, value);
		}

		protected Int32 GetVertexPositionsCount_private()
		{
			return MeshComponent_GetVertexPositionsCount_private(Self);
		}

		protected Int32 GetVertexPositions_private(IntPtr data)
		{
			return MeshComponent_GetVertexPositions_private(Self, data);
		}

		protected IntPtr GetMaterial_private(Int32 bufferIndex)
		{
			return MeshComponent_GetMaterial_private(Self, bufferIndex);
		}

		protected void SetMaterial_private(Int32 bufferIndex, IntPtr handle)
		{
			MeshComponent_SetMaterial_private(Self, bufferIndex, handle);
		}

		public void UpdateBoundingBox()
		{
			MeshComponent_UpdateBoundingBox(Self);
		}

		public void SetTechniqueModifierEnable(string techniqueModifier, [MarshalAs(UnmanagedType.U1)] bool enable)
		{
			MeshComponent_SetTechniqueModifierEnable(Self, techniqueModifier, enable);
		}

		protected void SetColorTable_private(String colorTablePath)
		{
			MeshComponent_SetColorTable_private(Self, colorTablePath);
		}

		protected void SetColorTableTexture_private(IntPtr colorTableTexture)
		{
			MeshComponent_SetColorTableTexture_private(Self, colorTableTexture);
		}

		/// <summary>
		/// Each shadow flag is read and written directly on native state, and the constructor sets
		/// both to false.
		/// </summary>
		public bool CastShadow { get { return MeshComponent_GetCastShadow(Self); } set { MeshComponent_SetCastShadow(Self, value); } }

		[DoNotSerializeAttribute]
		[Browsable(false)]
		public bool DepthTestEnable { get { return MeshComponent_GetDepthTestEnable(Self); } set { MeshComponent_SetDepthTestEnable(Self, value); } }

		public bool ReceiveShadow { get { return MeshComponent_GetReceiveShadow(Self); } set { MeshComponent_SetReceiveShadow(Self, value); } }

		/// <summary>
		/// No setter is exposed here.
		/// </summary>
		public bool StaticallyBatchable { get { return MeshComponent_GetStaticallyBatchable(Self); } }
	}
}
