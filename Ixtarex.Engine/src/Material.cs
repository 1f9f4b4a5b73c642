/*
 * Wraps a native engine material behind a handle and gives typed, name-based access to its shader
 * parameters. GetParameter resolves a name to a native id once and caches a MaterialParameter that
 * forwards each read or write to the native side through the material's current Handle; unknown
 * names get a shared do-nothing parameter. FromFile can also watch the material's source file and
 * shader files: it subscribes to the application's DataChanged event and raises the material's own
 * DataChanged when a changed path matches. Disposal unsubscribes, releases the handle when
 * autoRelease is set, and destroys the separate self pointer. NativeMaterial is a second wrapper
 * that builds its own native object from a glitch material pointer and sets parameters by integer
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Typed view of one material parameter; IsValid is false only for the placeholder returned
    /// when a name is not found on the material.
    /// </summary>
    public interface IMaterialParameter
    {
        bool IsValid { get; }
        void SetValue(float value);
        void SetValue(Vector2 value);
        void SetValue(Vector3 value);
        void SetValue(Color value);
        void SetValue(Color32 value);
        void SetValue(Texture value);

        float GetFloat();
        Vector2 GetVector2();
        Vector3 GetVector3();
        Color GetColor();
        Color32 GetColor32();
        Texture GetTexture();
    }

    public class Material : IDisposable, INativeReference
    {
        /// <summary>
        /// Per-material cache keyed by parameter name; it stores misses as well as hits, so each
        /// name reaches the native lookup at most once.
        /// </summary>
        Dictionary<string, IMaterialParameter> parameters;
        /// <summary>
        /// Backing delegate for the DataChanged event, updated by the compare-and-swap accessors
        /// below.
        /// </summary>
        Action dataChanged;
        /// <summary>
        /// When true, OnDispose releases Handle through the native release call on both the
        /// explicit and finalizer paths.
        /// </summary>
        bool autoRelease;
        bool detectChanges;
        /// <summary>
        /// Watched file names; non-null only for materials made by FromFile with change detection,
        /// and its being non-null is also what tells OnDispose to unsubscribe from
        /// GameApplication.DataChanged.
        /// </summary>
        string[] fileNames;
        /// <summary>
        /// Placeholder for a missing parameter: every setter ignores its value and every getter
        /// returns a default struct or null, so callers can set values without checking IsValid
        /// first.
        /// </summary>
        private class NullMaterialParameter : IMaterialParameter
        {
            public bool IsValid { get { return false; } }
            public void SetValue(float value) { }
            public void SetValue(Vector2 value) { }
            public void SetValue(Vector3 value) { }
            public void SetValue(Color value) { }
            public void SetValue(Color32 value) { }
            public void SetValue(Texture value) { }
            public float GetFloat() { return 0f; }
            public Vector2 GetVector2() { return new Vector2(); }
            public Vector3 GetVector3() { return new Vector3(); }
            public Color GetColor() { return new Color(); }
            public Color32 GetColor32() { return new Color32(); }
            public Texture GetTexture() { return null; }
        }
        private class MaterialParameter : IMaterialParameter
        {
            /// <summary>
            /// One instance shared by every material for every unknown name.
            /// </summary>
            static NullMaterialParameter nullParameter = new NullMaterialParameter();
            int id;
            Material material;

            /// <summary>
            /// Keeps the owning material rather than its handle, so each call reads material.Handle
            /// at that moment; after release that handle is zero.
            /// </summary>
            public MaterialParameter(Material material, int id)
            {
                this.material = material;
                this.id = id;
            }
            public static NullMaterialParameter NullParameter { get { return nullParameter; } }
            public bool IsValid { get { return true; } }
            public void SetValue(float value) { Material.SetValueFloat_private(material.Handle, id, value); }
            public void SetValue(Vector2 value) { Material.SetValueVector2_private(material.Handle, id, value); }
            public void SetValue(Vector3 value) { Material.SetValueVector3_private(material.Handle, id, value); }
            public void SetValue(Color value) { Material.SetValueColor_private(material.Handle, id, value); }
            public void SetValue(Color32 value) { Material.SetValueColor32_private(material.Handle, id, value); }
            /// <summary>
            /// The texture's Handle is read before the native call, so a null texture throws
            /// NullReferenceException here.
            /// </summary>
            public void SetValue(Texture value) { Material.SetValueTexture_private(material.Handle, id, value.Handle); }
            public float GetFloat() { return Material.GetValueFloat_private(material.Handle, id); }
            public Vector2 GetVector2() { return Material.GetValueVector2_private(material.Handle, id); }
            public Vector3 GetVector3() { return Material.GetValueVector3_private(material.Handle, id); }
            public Color GetColor() { return Material.GetValueColor_private(material.Handle, id); }
            public Color32 GetColor32() { return Material.GetValueColor32_private(material.Handle, id); }
            public Texture GetTexture()
            {
                // A zero handle means nothing is bound and maps to null; otherwise a new Texture
                // wrapper is built on every call.
                System.IntPtr handle = Material.GetValueTexture_private(material.Handle, id);
                if(handle != System.IntPtr.Zero)
                    return Texture.FromHandle(handle, false);

                return null;
            }
        }

        /// <summary>
        /// Native pointer destroyed by CloseHandle; it is separate from Handle, which is the
        /// material pointer used for parameters, and is only set through InitSelf.
        /// </summary>
        [DoNotSerialize]
        System.IntPtr self;
        /// <summary>
        /// Makes Dispose2 run its cleanup once, whether reached from Dispose or the finalizer.
        /// </summary>
        bool disposed;

        // this is the pinvoke
        [DllImport("nativeengine", EntryPoint = "Material_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_Destruct(System.IntPtr self);

        [DllImport("nativeengine", EntryPoint = "Material_SetValueFloat_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_SetValueFloat_private(System.IntPtr material, int id, float value);

        /// <summary>
        /// Vector2, Vector3 and Color cross as pointers to a managed struct copy made by the unsafe
        /// wrappers at the end of the class; Color32 is passed by value.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Material_SetValueVector2_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_SetValueVector2_private(System.IntPtr material, int id, System.IntPtr value);

        [DllImport("nativeengine", EntryPoint = "Material_SetValueVector3_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_SetValueVector3_private(System.IntPtr material, int id, System.IntPtr value);

        [DllImport("nativeengine", EntryPoint = "Material_SetValueColor_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_SetValueColor_private(System.IntPtr material, int id, System.IntPtr value);

        [DllImport("nativeengine", EntryPoint = "Material_SetValueColor32_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_SetValueColor32_private(System.IntPtr material, int id, Color32 value);

        [DllImport("nativeengine", EntryPoint = "Material_GetValueFloat_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern float Material_GetValueFloat_private(System.IntPtr material, int id);

        /// <summary>
        /// The Vector2, Vector3 and Color getters have native code write into a caller-supplied
        /// buffer instead of returning the struct.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Material_GetValueVector2_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_GetValueVector2_private(System.IntPtr material, int id, System.IntPtr ret);

        [DllImport("nativeengine", EntryPoint = "Material_GetValueVector3_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_GetValueVector3_private(System.IntPtr material, int id, System.IntPtr ret);

        [DllImport("nativeengine", EntryPoint = "Material_GetValueColor_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_GetValueColor_private(System.IntPtr material, int id, System.IntPtr ret);

        [DllImport("nativeengine", EntryPoint = "Material_GetValueColor32_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern Color32 Material_GetValueColor32_private(System.IntPtr material, int id);

        [DllImport("nativeengine", EntryPoint = "Material_SetValueTexture_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_SetValueTexture_private(System.IntPtr material, int id, System.IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Material_GetValueTexture_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr Material_GetValueTexture_private(System.IntPtr material, int id);

        [DllImport("nativeengine", EntryPoint = "Material_Release_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Material_Release_private(System.IntPtr material);

        /// <summary>
        /// GetParameter treats a result of -1 as no such parameter.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Material_GetParameterId_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Material_GetParameterId_private(System.IntPtr material, [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport("nativeengine", EntryPoint = "Material_CreateDefaultMaterial_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr Material_CreateDefaultMaterial_private(glitch.video.E_MATERIAL_TYPE materialType);

        /// <summary>
        /// forceReload receives FromFile's detectDataChanges flag; U1 marshals the bool as a single
        /// byte.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Material_CreateMaterialFromFile_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr Material_CreateMaterialFromFile_private([MarshalAs(UnmanagedType.LPStr)] string fileName, [MarshalAs(UnmanagedType.LPStr)] string effectName, [MarshalAs(UnmanagedType.LPStr)] string techniqueName, [MarshalAs(UnmanagedType.U1)] bool forceReload);

        /// <summary>
        /// Returns an ANSI string of shader file names separated by newlines, read by
        /// GetMaterialShaders_private.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Material_GetMaterialShaders_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Material_GetMaterialShaders_private([MarshalAs(UnmanagedType.LPStr)] string fileName, [MarshalAs(UnmanagedType.LPStr)] string effectName);

        // -------- Static part--------
        public static Material FromHandle(System.IntPtr handle, bool autoRelease)
        {
            // The wrapper only releases the handle on dispose when autoRelease is true.
            return new Material(handle, autoRelease);
        }

        public static Material FromFile(string fileName, string effectName, bool detectDataChanges = false, string techniqueName = "")
        {
            // detectDataChanges is also passed as the native forceReload flag, so a watched
            // material is reloaded rather than taken from any native cache.
            var handle = CreateMaterialFromFile_private(fileName, effectName, techniqueName, detectDataChanges);
            Material mat = Material.FromHandle(handle, true);

            if (detectDataChanges)
            {
                // Example: a native result of "a.vsh\nb.psh\n" splits to ["a.vsh", "b.psh"], empty
                // entries dropped, and the material file itself is appended as the last watched
                // name.
                string[] materialFiles = Material.GetMaterialShaders_private(fileName, effectName).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                mat.fileNames = materialFiles.Concat(new string[] { fileName }).ToArray();

                // The static application instance now holds a delegate to this material, keeping
                // it reachable until Dispose runs OnDispose and unsubscribes.
                GameApplication.Instance.DataChanged += mat.Game_DataChanged;
            }

            return mat;
        }

        private void Game_DataChanged(object sender, GameApplication.DataChangedEventArgs e)
        {
            // Matches by case-insensitive suffix, so a changed path "data/Shaders/Water.PSH"
            // matches a watched name "water.psh".
            if (fileNames != null && fileNames.Any(f => e.FilePath.EndsWith(f, StringComparison.OrdinalIgnoreCase)))
            {
                if (dataChanged != null)
                {
                    dataChanged();
                }
            }
        }

        /// <summary>
        /// Takes ownership according to autoRelease; the parameter cache starts empty and fills
        /// lazily in GetParameter.
        /// </summary>
        protected Material(IntPtr glitchMaterial, bool autoRelease)
            : base()
        {
            this.autoRelease = autoRelease;
            Handle = glitchMaterial;
            parameters = new Dictionary<string, IMaterialParameter>();
        }

        private void OnDispose(bool disposing)
        {
            // Only the explicit Dispose path passes disposing as true, so a finalized material
            // never touches the application's event list.
            if (disposing && fileNames != null)
            {
                GameApplication.Instance.DataChanged -= Game_DataChanged;
                fileNames = null;
            }

            // Runs on both paths; zeroing Handle prevents a second release, and any
            // MaterialParameter still in use then passes a zero handle.
            if (autoRelease && Handle != System.IntPtr.Zero)
            {
                Release_private(Handle);
                Handle = System.IntPtr.Zero;
            }
        }

        /// <summary>
        /// Example: the first call for "diffuse" asks native for an id, wraps it, and caches it;
        /// later calls return the same object from the dictionary.
        /// </summary>
        public IMaterialParameter GetParameter(string name)
        {
            IMaterialParameter materialParameter;
            if (parameters.TryGetValue(name, out materialParameter))
            {
                return materialParameter;
            }

            // The id is narrowed to short before the -1 check; a native -1 stays -1 and selects
            // the shared null parameter.
            short id = (short)Material.GetParameterId_private(Handle, name);
            if (id != -1)
            {
                materialParameter = new MaterialParameter(this, id);
            }
            else
            {
                materialParameter = MaterialParameter.NullParameter;
            }
            // Misses are cached too, so a missing name keeps returning the null parameter without
            // another native lookup.
            parameters[name] = materialParameter;
            return materialParameter;
        }

        /// <summary>
        /// fired when one of the files related to this material is modified
        /// </summary>
        public event Action DataChanged
        {
            // Lock-free add: combine with the current delegate and swap it in only if the field
            // still holds what was read, retrying when another thread changed it in between.
            add
            {
                Action oldDispatch;
                Action curDispatch = this.dataChanged;
                do
                {
                    oldDispatch = curDispatch;
                    Action newDispatch = (Action)System.Delegate.Combine(oldDispatch, value);
                    curDispatch = System.Threading.Interlocked.CompareExchange<Action>(ref this.dataChanged, newDispatch, oldDispatch);
                }
                while (curDispatch != oldDispatch);
            }
            // Same retry loop as add, using Delegate.Remove.
            remove
            {
                Action oldDispatch;
                Action curDispatch = this.dataChanged;
                do
                {
                    oldDispatch = curDispatch;
                    Action newDispatch = (Action)System.Delegate.Remove(oldDispatch, value);
                    curDispatch = System.Threading.Interlocked.CompareExchange<Action>(ref this.dataChanged, newDispatch, oldDispatch);
                }
                while (curDispatch != oldDispatch);
            }
        }

        public static Material CreateDefault(DefaultMaterialType type)
        {
            // Casts DefaultMaterialType directly to the native enum, so the two must share numeric
            // values; the result is always auto-released.
            var handle = CreateDefaultMaterial_private((glitch.video.E_MATERIAL_TYPE)type);
            return Material.FromHandle(handle, true);
        }

        /// <summary>
        /// Native material pointer used for every parameter call; OnDispose sets it to zero after
        /// releasing it.
        /// </summary>
        public IntPtr Handle { get; private set; }

        /// <summary>
        /// Exposes self, not Handle, to INativeReference users.
        /// </summary>
        [DoNotSerialize]
        System.IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Raised only from an explicit Dispose, after OnDispose and before self is destroyed.
        /// </summary>
        protected event Action Disposing;

        protected void InitSelf(System.IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// Destroys self at most once and zeroes it so later calls do nothing.
        /// </summary>
        private void CloseHandle()
        {
            if (self != System.IntPtr.Zero)
            {
                Material_Destruct(self);
                self = System.IntPtr.Zero;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose2(true);
            // Cleanup is done, so the finalizer no longer needs to run.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Routes through the explicit interface implementation so both Dispose entry points share
        /// one path.
        /// </summary>
        public void Dispose()
        {
            (this as IDisposable).Dispose();
        }

        /// <summary>
        /// Order: unsubscribe and release Handle, notify Disposing listeners, destroy self, then
        /// set disposed so repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                OnDispose(disposing);

                if (disposing)
                {
                    if (Disposing != null)
                        Disposing();
                }
                CloseHandle();
                disposed = true;
            }
        }

        ~Material()
        {
            // Finalizer path: skips unsubscribing and the Disposing event but still releases
            // Handle when autoRelease is set and destroys self.
            Dispose2(false);
        }

        // -------- Native methods --------
        protected static void SetValueFloat_private(IntPtr material, int id, float value) { Material_SetValueFloat_private(material, id, value); }
        /// <summary>
        /// The pointer refers to the by-value parameter copy on this stack frame, so it is only
        /// valid during the synchronous native call.
        /// </summary>
        protected static unsafe void SetValueVector2_private(IntPtr material, int id, Vector2 value) { System.IntPtr unmanaged_value = (System.IntPtr)(void*)(&value); Material_SetValueVector2_private(material, id, unmanaged_value); }
        protected static unsafe void SetValueVector3_private(IntPtr material, int id, Vector3 value) { System.IntPtr unmanaged_value = (System.IntPtr)(void*)(&value); Material_SetValueVector3_private(material, id, unmanaged_value); }
        protected static unsafe void SetValueColor_private(IntPtr material, int id, Color value) { System.IntPtr unmanaged_value = (System.IntPtr)(void*)(&value); Material_SetValueColor_private(material, id, unmanaged_value); }
        protected static void SetValueColor32_private(IntPtr material, int id, Color32 value) { Material_SetValueColor32_private(material, id, value); }
        protected static float GetValueFloat_private(IntPtr material, int id) { return Material_GetValueFloat_private(material, id); }
        /// <summary>
        /// A default struct is created, native code fills it through its address, and the filled
        /// copy is returned.
        /// </summary>
        protected static unsafe Vector2 GetValueVector2_private(IntPtr material, int id) { Vector2 __ret = new Vector2(); System.IntPtr unmanaged_ret = (System.IntPtr)(void*)(&__ret); Material_GetValueVector2_private(material, id, unmanaged_ret); return __ret; }
        protected static unsafe Vector3 GetValueVector3_private(IntPtr material, int id) { Vector3 __ret = new Vector3(); System.IntPtr unmanaged_ret = (System.IntPtr)(void*)(&__ret); Material_GetValueVector3_private(material, id, unmanaged_ret); return __ret; }
        protected static unsafe Color GetValueColor_private(IntPtr material, int id) { Color __ret = new Color(); System.IntPtr unmanaged_ret = (System.IntPtr)(void*)(&__ret); Material_GetValueColor_private(material, id, unmanaged_ret); return __ret; }
        protected static Color32 GetValueColor32_private(IntPtr material, int id) { return Material_GetValueColor32_private(material, id); }
        protected static void SetValueTexture_private(IntPtr material, int id, IntPtr texture) { Material_SetValueTexture_private(material, id, texture); }
        protected static IntPtr GetValueTexture_private(IntPtr material, int id) { return Material_GetValueTexture_private(material, id); }
        protected static void Release_private(IntPtr material) { Material_Release_private(material); }
        protected static int GetParameterId_private(IntPtr material, string name) { return Material_GetParameterId_private(material, name); }
        protected static IntPtr CreateDefaultMaterial_private(glitch.video.E_MATERIAL_TYPE materialType) { return Material_CreateDefaultMaterial_private(materialType); }
        protected static IntPtr CreateMaterialFromFile_private(string fileName, string effectName, string techniqueName, bool forceReload) { return Material_CreateMaterialFromFile_private(fileName, effectName, techniqueName, forceReload); }
        /// <summary>
        /// Copies the native ANSI string into a managed string; a zero pointer gives null.
        /// </summary>
        protected static string GetMaterialShaders_private(string fileName, string effectName) { return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(Material_GetMaterialShaders_private(fileName, effectName)); }
    }

    /// <summary>
    /// Owns a native object created from a glitch material pointer; every call passes self, and
    /// dispose destroys it with NativeMaterial_Destruct.
    /// </summary>
    public class NativeMaterial : IDisposable, INativeReference
    {
        [DoNotSerialize]
        System.IntPtr self;
        bool disposed;

        // this is the pinvoke
        [DllImport("nativeengine", EntryPoint = "NativeMaterial_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NativeMaterial_Destruct(System.IntPtr self);

        [DllImport("nativeengine", EntryPoint = "NativeMaterial_Construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr NativeMaterial_Construct(System.IntPtr glitchMaterial);

        [DllImport("nativeengine", EntryPoint = "NativeMaterial_GetDebugName", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr NativeMaterial_GetDebugName(System.IntPtr self);

        [DllImport("nativeengine", EntryPoint = "NativeMaterial_SetDebugName", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NativeMaterial_SetDebugName(System.IntPtr self, [MarshalAs(UnmanagedType.LPStr)] string value);

        [DllImport("nativeengine", EntryPoint = "NativeMaterial_GetParameterID", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeMaterial_GetParameterID(System.IntPtr self, [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport("nativeengine", EntryPoint = "NativeMaterial_SetParameterValue", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NativeMaterial_SetParameterValue(System.IntPtr self, int parameterID, int value);

        [DllImport("nativeengine", EntryPoint = "NativeMaterial_SetParameterValue0", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NativeMaterial_SetParameterValue0(System.IntPtr self, int parameterID, float value);

        [DllImport("nativeengine", EntryPoint = "NativeMaterial_SetParameterValue1", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NativeMaterial_SetParameterValue1(System.IntPtr self, int parameterID, System.IntPtr value);

        [DllImport("nativeengine", EntryPoint = "NativeMaterial_SetParameterValue2", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NativeMaterial_SetParameterValue2(System.IntPtr self, int parameterID, System.IntPtr value);

        [DllImport("nativeengine", EntryPoint = "NativeMaterial_Clone", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr NativeMaterial_Clone(System.IntPtr self);

        public NativeMaterial(IntPtr glitchMaterial)
        {
            // ConstructNative is virtual, so a subclass override runs here before that subclass's
            // own constructor body.
            ConstructNative(glitchMaterial);
        }

        [DoNotSerialize]
        System.IntPtr INativeReference.Self
        {
            get { return self; }
        }

        protected event Action Disposing;

        protected void InitSelf(System.IntPtr _self)
        {
            self = _self;
        }

        private void CloseHandle()
        {
            if (self != System.IntPtr.Zero)
            {
                NativeMaterial_Destruct(self);
                self = System.IntPtr.Zero;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose2(true);
            System.GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            (this as IDisposable).Dispose();
        }

        /// <summary>
        /// Unlike Material, there is no handle release or event unsubscription; only the Disposing
        /// event and destruction of self.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (Disposing != null)
                        Disposing();
                }
                CloseHandle();
                disposed = true;
            }
        }

        ~NativeMaterial()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Stores the constructed native pointer as self, which all later calls use.
        /// </summary>
        protected virtual void ConstructNative(System.IntPtr glitchMaterial) { InitSelf(NativeMaterial_Construct(glitchMaterial)); }
        public int GetParameterID(string name) { return NativeMaterial_GetParameterID(((INativeReference)this).Self, name); }
        /// <summary>
        /// Each value type maps to its own native entry point: int to SetParameterValue, float to
        /// 0, Vector3 to 1, Color to 2.
        /// </summary>
        public void SetParameterValue(int parameterID, int value) { NativeMaterial_SetParameterValue(((INativeReference)this).Self, parameterID, value); }
        public void SetParameterValue(int parameterID, float value) { NativeMaterial_SetParameterValue0(((INativeReference)this).Self, parameterID, value); }
        /// <summary>
        /// Vector3 and Color are passed as pointers to the stack copy of the argument, valid only
        /// during the call.
        /// </summary>
        public unsafe void SetParameterValue(int parameterID, Vector3 value) { System.IntPtr unmanaged_value = (System.IntPtr)(void*)(&value); NativeMaterial_SetParameterValue1(((INativeReference)this).Self, parameterID, unmanaged_value); }
        public unsafe void SetParameterValue(int parameterID, Color value) { System.IntPtr unmanaged_value = (System.IntPtr)(void*)(&value); NativeMaterial_SetParameterValue2(((INativeReference)this).Self, parameterID, unmanaged_value); }
        /// <summary>
        /// Returns the raw native pointer of the copy without wrapping it in a managed object.
        /// </summary>
        public IntPtr Clone() { return NativeMaterial_Clone(((INativeReference)this).Self); }

        public string DebugName
        {
            // Reads the native debug name as an ANSI string.
            get { return Marshal.PtrToStringAnsi(NativeMaterial_GetDebugName(((INativeReference)this).Self)); }
            set { NativeMaterial_SetDebugName(((INativeReference)this).Self, value); }
        }
    }
}
