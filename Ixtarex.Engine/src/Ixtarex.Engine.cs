/*
 * Wraps engine objects that live in the native "nativeengine" library as scene components, plus
 * two components that hold no native object. The shadow map and technique map components create a
 * native object in their constructor and keep its pointer in self. Almost every member passes that
 * pointer to a matching P/Invoke entry point. The pointer is released once, through Dispose or the
 * finalizer. Activating or deactivating the shadow map switches the "ReceiveShadowMap" technique
 * modifier on shadow-receiving meshes. The technique map loads an XML file and exposes its
 * "RenderMode_" entries as named choices, and changing either component refreshes static batching
 * when the scene has it.
 */
namespace Ixtarex.Engine {
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Xml.Linq;
    using System.Runtime.InteropServices;
    using JsonFx.Json;
    using Ixtarex.Util;
    using Ixtarex.Logs;
    
    
    [ComponentAttribute("Global Components/Shadow Map", true)]
    public class ShadowMapComponent : Component, System.IDisposable, INativeReference {
        
        /// <summary>
        /// Managed copy of the shadow map type, read back by ShadowMapType because no native getter
        /// is imported. It starts at 0 (Standard) and reaches native code only when ShadowMapType
        /// is assigned; the constructor does not push it.
        /// </summary>
        private ShadowMapComponent.ShadowMapTypeEnum shadowMapType;
        
        /// <summary>
        /// Managed copy of the filtering method, starting at 0 (NoFiltering); like shadowMapType it
        /// is sent to native code only by the FilteringMethod setter.
        /// </summary>
        private ShadowMapComponent.FilteringMethodEnum filteringMethod;
        
        /// <summary>
        /// Pointer returned by ShadowMapComponent_Construct, and IntPtr.Zero once CloseHandle has
        /// run. The attribute keeps it out of serialized data, since a raw pointer only means
        /// something in the current process.
        /// </summary>
        [DoNotSerializeAttribute()]
        private System.IntPtr self;
        
        /// <summary>
        /// Backing delegate of the Disposing event. It is updated with compare-exchange loops
        /// rather than a lock, and invoked only from Dispose2(true).
        /// </summary>
        private System.Action disposingHandler;
        
        /// <summary>
        /// Set by Dispose2 after the first run, so later Dispose calls and the finalizer skip the
        /// handlers and the native destructor.
        /// </summary>
        private bool disposed;
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_Destruct", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_Destruct(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_Construct", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern System.IntPtr ShadowMapComponent_Construct();
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_Render", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_Render(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_GetShadowMapSize", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int ShadowMapComponent_GetShadowMapSize(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetShadowMapSize", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetShadowMapSize(System.IntPtr self, int shadowMapSize);
        
        /// <summary>
        /// The native side writes the colour into the buffer at ret. The Color getter passes the
        /// address of a stack local, so Color's memory layout must match what native code writes.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_GetColor", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_GetColor(System.IntPtr self, System.IntPtr ret);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetColor", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetColor(System.IntPtr self, System.IntPtr value);
        
        /// <summary>
        /// The bool is marshalled as a single byte (U1), not the default four-byte Win32 BOOL, in
        /// both this getter and the setter below.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_GetLiSPEnabled", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
        private static extern bool ShadowMapComponent_GetLiSPEnabled(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetLiSPEnabled", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetLiSPEnabled(System.IntPtr self, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool value);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_GetDirection", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_GetDirection(System.IntPtr self, System.IntPtr ret);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetDirection", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetDirection(System.IntPtr self, System.IntPtr value);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_GetDepthFactor", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern float ShadowMapComponent_GetDepthFactor(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetDepthFactor", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetDepthFactor(System.IntPtr self, float value);
        
        /// <summary>
        /// Filtering method and shadow map type are set-only on the native side and take the enum
        /// values as plain ints.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetFilteringMethod", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetFilteringMethod(System.IntPtr self, int filteringMethod);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetShadowMapType", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetShadowMapType(System.IntPtr self, int shadowMapType);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_Activate_private", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_Activate_private(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_Deactivate_private", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_Deactivate_private(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetDirty", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetDirty(System.IntPtr self, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool dirty);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_GetMinVariance", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern float ShadowMapComponent_GetMinVariance(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetMinVariance", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetMinVariance(System.IntPtr self, float value);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_GetVarianceFilterKernelSize", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int ShadowMapComponent_GetVarianceFilterKernelSize(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="ShadowMapComponent_SetVarianceFilterKernelSize", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void ShadowMapComponent_SetVarianceFilterKernelSize(System.IntPtr self, int value);
        
        /// <summary>
        /// The setter stores the value and then forwards it as an int; for example, Variance is
        /// sent as 1.
        /// </summary>
        public ShadowMapComponent.ShadowMapTypeEnum ShadowMapType {
            get {
                return this.shadowMapType;
            }
            set {
                this.shadowMapType = value;
                this.SetShadowMapType(((int)(value)));
            }
        }
        
        /// <summary>
        /// The getter returns the stored copy; the setter also forwards the value, for example
        /// BilinearPCF3x3 is sent as 2.
        /// </summary>
        public ShadowMapComponent.FilteringMethodEnum FilteringMethod {
            get {
                return this.filteringMethod;
            }
            set {
                this.filteringMethod = value;
                this.SetFilteringMethod(((int)(value)));
            }
        }
        
        /// <summary>
        /// Ordinary managed reference read by OnEditorUpdate. When it is null the shadow direction
        /// is not synced and keeps its last value.
        /// </summary>
        public DirectionalLightComponent Light {
            get;
            set;
        }

        /// <summary>
        /// These numeric values cross into native code unchanged through SetFilteringMethod, so
        /// renumbering them changes what the native side receives.
        /// </summary>
        public enum FilteringMethodEnum {
            
            NoFiltering = 0,
            
            BilinearPCF1x1 = 1,
            
            BilinearPCF3x3 = 2,
        }

        /// <summary>
        /// Passed as int 0 or 1 through SetShadowMapType.
        /// </summary>
        public enum ShadowMapTypeEnum {
            
            Standard = 0,
            
            Variance = 1,
        }

        /// <summary>
        /// The native object is created before anything else, because every property and method
        /// below dereferences self. The managed type and filtering fields keep their defaults and
        /// are not sent here.
        /// </summary>
        public ShadowMapComponent() {
            this.ConstructNative();
        }

        /// <summary>
        /// Native activation runs first. Then every active MeshComponent with ReceiveShadow set
        /// gets the "ReceiveShadowMap" modifier enabled. Static batching, if the scene has it, is
        /// refreshed last so it is rebuilt after the meshes have changed.
        /// </summary>
        public override void OnActivate() {
            this.Activate_private();
            foreach (MeshComponent meshComponent in this.Scene.EnumerateActiveComponents<MeshComponent>()) {
                if (meshComponent.ReceiveShadow) {
                    meshComponent.SetTechniqueModifierEnable("ReceiveShadowMap", true);
                }
            }
            if ((this.Scene.StaticBatchingComponent != null)) {
                this.Scene.StaticBatchingComponent.Refresh();
            }
        }

        /// <summary>
        /// Mirror of OnActivate: deactivates natively, disables the modifier on active
        /// shadow-receiving meshes, then refreshes batching. Meshes without ReceiveShadow are left
        /// untouched in both directions.
        /// </summary>
        public override void OnDeactivate() {
            this.Deactivate_private();
            foreach (MeshComponent meshComponent in this.Scene.EnumerateActiveComponents<MeshComponent>()) {
                if (meshComponent.ReceiveShadow) {
                    meshComponent.SetTechniqueModifierEnable("ReceiveShadowMap", false);
                }
            }
            if ((this.Scene.StaticBatchingComponent != null)) {
                this.Scene.StaticBatchingComponent.Refresh();
            }
        }

        /// <summary>
        /// Copies the light's direction into the native shadow map on every editor update, so the
        /// shadow follows the light while editing.
        /// </summary>
        public override void OnEditorUpdate() {
            if ((this.Light != null)) {
                this.SetDirection(this.Light.Direction);
            }
        }

        /// <summary>
        /// Only flags the native object as dirty through SetDirty(true); this method starts no
        /// rendering itself.
        /// </summary>
        [Ixtarex.Util.VerbAttribute("Bake")]
        public void Bake() {
            this.SetDirty(true);
        }

        /// <summary>
        /// Explicit implementation; the wrappers below all read the handle through this cast rather
        /// than through the field.
        /// </summary>
        [DoNotSerializeAttribute()]
        System.IntPtr INativeReference.Self {
            get {
                return this.self;
            }
        }

        /// <summary>
        /// Add and remove read the current delegate, build a combined or reduced copy, and swap it
        /// in only if the field still holds the value that was read. If another thread changed it
        /// in between, the loop retries with the newer value, so concurrent subscriptions are not
        /// lost.
        /// </summary>
        protected event System.Action Disposing {
            add {
                System.Action handler;
                System.Action previous;
                handler = this.disposingHandler;
                do {
                    previous = handler;
                    System.Action updated;
                    updated = ((System.Action)(System.Delegate.Combine(previous, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.disposingHandler, updated, previous);
                }
                while ((handler != previous));
            }
            remove {
                System.Action handler;
                System.Action previous;
                handler = this.disposingHandler;
                do {
                    previous = handler;
                    System.Action updated;
                    updated = ((System.Action)(System.Delegate.Remove(previous, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.disposingHandler, updated, previous);
                }
                while ((handler != previous));
            }
        }
        
        /// <summary>
        /// Called by ConstructNative to store the pointer that native construction returned.
        /// </summary>
        protected void InitSelf(System.IntPtr _self) {
            this.self = _self;
        }
        
        /// <summary>
        /// The zero check makes a repeated call a no-op, and resetting to Zero stops a second
        /// Destruct on the same pointer.
        /// </summary>
        private void CloseHandle() {
            if ((this.self != System.IntPtr.Zero)) {
                ShadowMapComponent_Destruct(this.self);
                this.self = System.IntPtr.Zero;
            }
        }
        
        /// <summary>
        /// Runs handlers and frees the native object through Dispose2(true), then suppresses the
        /// finalizer, which would otherwise call Dispose2(false) later.
        /// </summary>
        void System.IDisposable.Dispose() {
            this.Dispose2(true);
            System.GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Public entry that routes through the explicit IDisposable implementation, so both
        /// calling paths share one code path.
        /// </summary>
        public void Dispose() {
            ((System.IDisposable)(this)).Dispose();
        }
        
        /// <summary>
        /// With disposing true the Disposing handlers run first, from a local snapshot so a
        /// concurrent unsubscribe cannot null the field between the check and the call. From the
        /// finalizer (false) the handlers are skipped, because other managed objects may already be
        /// finalized. The native handle is freed in both cases.
        /// </summary>
        protected virtual void Dispose2(bool disposing) {
            if (!this.disposed) {
                if (disposing) {
                    System.Action handler = this.disposingHandler;
                    if ((handler != null)) {
                        handler();
                    }
                }
                this.CloseHandle();
                this.disposed = true;
            }
        }
        
        /// <summary>
        /// Safety net when Dispose is never called: it frees only the native object.
        /// </summary>
        ~ShadowMapComponent() {
            this.Dispose2(false);
        }
        
        /// <summary>
        /// Virtual and called from the constructor, so an override runs before the derived class's
        /// constructor body. The override must not depend on fields that body sets.
        /// </summary>
        protected virtual void ConstructNative() {
            this.InitSelf(ShadowMapComponent_Construct());
        }
        
        public void Render() {
            ShadowMapComponent_Render(((INativeReference)(this)).Self);
        }
        
        /// <summary>
        /// Fills a zeroed stack Vector3 through its address. Because it is a stack local, no
        /// pinning is needed, but Vector3's layout must match what native code writes.
        /// </summary>
        public unsafe Vector3 GetDirection() {
            Vector3 ret;
            ret = default(Vector3);
            System.IntPtr retPtr;
            retPtr = ((System.IntPtr)(&ret));
            ShadowMapComponent_GetDirection(((INativeReference)(this)).Self, retPtr);
            return ret;
        }
        
        /// <summary>
        /// value is the method's own copy on the stack, so its address can be passed directly for
        /// native code to read.
        /// </summary>
        public unsafe void SetDirection(Vector3 value) {
            System.IntPtr valuePtr;
            valuePtr = ((System.IntPtr)(&value));
            ShadowMapComponent_SetDirection(((INativeReference)(this)).Self, valuePtr);
        }
        
        /// <summary>
        /// Public raw setter. Calling it directly bypasses the filteringMethod field, so
        /// FilteringMethod can then report a different value than native code holds.
        /// </summary>
        public void SetFilteringMethod(int filteringMethod) {
            ShadowMapComponent_SetFilteringMethod(((INativeReference)(this)).Self, filteringMethod);
        }
        
        /// <summary>
        /// Same as SetFilteringMethod: calling this directly leaves the shadowMapType field
        /// unchanged.
        /// </summary>
        public void SetShadowMapType(int shadowMapType) {
            ShadowMapComponent_SetShadowMapType(((INativeReference)(this)).Self, shadowMapType);
        }
        
        protected void Activate_private() {
            ShadowMapComponent_Activate_private(((INativeReference)(this)).Self);
        }
        
        protected void Deactivate_private() {
            ShadowMapComponent_Deactivate_private(((INativeReference)(this)).Self);
        }
        
        /// <summary>
        /// Public form of the dirty flag; Bake calls it with true.
        /// </summary>
        public void SetDirty(bool dirty) {
            ShadowMapComponent_SetDirty(((INativeReference)(this)).Self, dirty);
        }
        
        /// <summary>
        /// No managed copy is kept: each read and write goes straight to native code, as with
        /// Color, ShadowMapSize, MinVariance, DepthFactor and LiSPEnabled below.
        /// </summary>
        public int VarianceFilterKernelSize {
            get {
                return ShadowMapComponent_GetVarianceFilterKernelSize(((INativeReference)(this)).Self);
            }
            set {
                ShadowMapComponent_SetVarianceFilterKernelSize(((INativeReference)(this)).Self, value);
            }
        }
        
        /// <summary>
        /// The getter uses the same out-buffer pattern as GetDirection; the setter passes the
        /// address of its own value copy.
        /// </summary>
        public unsafe Color Color {
            get {
                Color ret;
                ret = default(Color);
                System.IntPtr retPtr;
                retPtr = ((System.IntPtr)(&ret));
                ShadowMapComponent_GetColor(((INativeReference)(this)).Self, retPtr);
                return ret;
            }
            set {
                System.IntPtr valuePtr;
                valuePtr = ((System.IntPtr)(&value));
                ShadowMapComponent_SetColor(((INativeReference)(this)).Self, valuePtr);
            }
        }
        
        public int ShadowMapSize {
            get {
                return ShadowMapComponent_GetShadowMapSize(((INativeReference)(this)).Self);
            }
            set {
                ShadowMapComponent_SetShadowMapSize(((INativeReference)(this)).Self, value);
            }
        }
        
        public float MinVariance {
            get {
                return ShadowMapComponent_GetMinVariance(((INativeReference)(this)).Self);
            }
            set {
                ShadowMapComponent_SetMinVariance(((INativeReference)(this)).Self, value);
            }
        }
        
        public float DepthFactor {
            get {
                return ShadowMapComponent_GetDepthFactor(((INativeReference)(this)).Self);
            }
            set {
                ShadowMapComponent_SetDepthFactor(((INativeReference)(this)).Self, value);
            }
        }
        
        public bool LiSPEnabled {
            get {
                return ShadowMapComponent_GetLiSPEnabled(((INativeReference)(this)).Self);
            }
            set {
                ShadowMapComponent_SetLiSPEnabled(((INativeReference)(this)).Self, value);
            }
        }
    }
    
    /// <summary>
    /// BindToSceneNode ignores its sceneNode argument. It creates a new sphere scene node from the
    /// owning GameObject's native handle instead.
    /// </summary>
    [ComponentAttribute("Graphics/Sphere Mesh", false)]
    public class SphereMeshComponent : MeshComponent {
        
        protected override void BindToSceneNode(System.IntPtr sceneNode) {
            this.BindToNewSceneNodeSphere(((INativeReference)(this.GameObject)).Self);
        }
    }

    /// <summary>
    /// Owns a native technique map object whose contents come from the XML file named by File; the
    /// selected map is held natively, not in a managed field.
    /// </summary>
    [ComponentAttribute("Global Components/Technique Map", true)]
    public class TechniqueMapComponent : Component, System.IDisposable, INativeReference {
        
        [DoNotSerializeAttribute()]
        private System.IntPtr self;
        
        private System.Action disposingHandler;
        
        private bool disposed;
        
        /// <summary>
        /// Name of the loaded file; empty or null means nothing is loaded, so no Unload_private is
        /// needed when File changes.
        /// </summary>
        private string @file = "";
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="TechniqueMapComponent_Destruct", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void TechniqueMapComponent_Destruct(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="TechniqueMapComponent_Construct", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern System.IntPtr TechniqueMapComponent_Construct();
        
        /// <summary>
        /// With no CharSet given, the file name string is marshalled as ANSI.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="TechniqueMapComponent_LoadFromFile_private", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void TechniqueMapComponent_LoadFromFile_private(System.IntPtr self, string fileName);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="TechniqueMapComponent_Unload_private", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void TechniqueMapComponent_Unload_private(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="TechniqueMapComponent_GetCurrentTechniqueMap_private", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int TechniqueMapComponent_GetCurrentTechniqueMap_private(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="TechniqueMapComponent_SetCurrentTechniqueMap_private", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void TechniqueMapComponent_SetCurrentTechniqueMap_private(System.IntPtr self, int value);
        
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="TechniqueMapComponent_GetTechniqueMapCount", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int TechniqueMapComponent_GetTechniqueMapCount(System.IntPtr self);
        
        /// <summary>
        /// Returns a pointer to a native string; GetTechniqueMapName copies it into a managed
        /// string and does not free it.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("nativeengine", EntryPoint="TechniqueMapComponent_GetTechniqueMapName", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern System.IntPtr TechniqueMapComponent_GetTechniqueMapName(System.IntPtr self, int index);
        
        /// <summary>
        /// Assigning the same name does nothing. Otherwise a loaded map is unloaded first and the
        /// new name is stored. A non-empty name is then checked with TalrolinStream.Exists, and
        /// FileNotFoundException is thrown if it is missing; if it exists, the map is loaded.
        /// Assigning "" or null just unloads.
        /// </summary>
        [Ixtarex.Util.FileNameAttribute("Glitch Technique Map", "*.xml")]
        public string File {
            get {
                return this.@file;
            }
            set {
                if ((this.@file != value)) {
                    if ((string.IsNullOrEmpty(this.@file) == false)) {
                        this.Unload_private();
                    }
                    this.@file = value;
                    if ((string.IsNullOrEmpty(this.@file) == false)) {
                        if ((TalrolinStream.Exists(this.@file) == false)) {
                            throw new System.IO.FileNotFoundException(this.@file);
                        }
                        this.LoadFromFile_private(this.@file);
                    }
                }
            }
        }
        
        /// <summary>
        /// The choice attribute names the dictionary property below. The setter writes the index
        /// natively and then refreshes static batching, if present; -1 selects no map.
        /// </summary>
        [Ixtarex.Util.ChoiceAttribute("CurrentTechniqueMap_Values")]
        public int CurrentTechniqueMap {
            get {
                return this.CurrentTechniqueMap_private;
            }
            set {
                this.CurrentTechniqueMap_private = value;
                if ((this.Scene.StaticBatchingComponent != null)) {
                    this.Scene.StaticBatchingComponent.Refresh();
                }
            }
        }
        
        /// <summary>
        /// Rebuilt from native data on every read. "None" maps to -1, then every map name starting
        /// with "RenderMode_" is added with that 11-character prefix removed. For example,
        /// "RenderMode_Wireframe" at index 3 becomes "Wireframe" → 3. Names without the prefix are
        /// skipped but still use up their index. Two names that strip to the same key, or one that
        /// strips to "None", make Add throw ArgumentException.
        /// </summary>
        [DoNotSerializeAttribute()]
        [System.ComponentModel.Browsable(false)]
        public System.Collections.Generic.Dictionary<string, int> CurrentTechniqueMap_Values {
            get {
                Dictionary<string,int> dict = new Dictionary<string,int>();
                dict.Add("None", this.NoneTechniqueMap);
                for (int i = 0; (i < this.TechniqueMapCount); i = (i + 1)) {
                    string key = this.GetTechniqueMapName(i);
                    if (key.StartsWith("RenderMode_")) {
                        dict.Add(key.Substring(11, (key.Length - 11)), i);
                    }
                }
                return dict;
            }
        }
        
        /// <summary>
        /// Sentinel index for "no technique map"; it is also the value stored under "None" in the
        /// choice dictionary.
        /// </summary>
        public int NoneTechniqueMap {
            get {
                return -1;
            }
        }
        
        /// <summary>
        /// Builds the whole dictionary on each call and throws KeyNotFoundException if the loaded
        /// file has no "RenderMode_Wireframe" entry; OverdrawTechniqueMap behaves the same for
        /// "Overdraw".
        /// </summary>
        public int WireframeTechniqueMap {
            get {
                return this.CurrentTechniqueMap_Values["Wireframe"];
            }
        }
        
        public int OverdrawTechniqueMap {
            get {
                return this.CurrentTechniqueMap_Values["Overdraw"];
            }
        }
        
        [DoNotSerializeAttribute()]
        System.IntPtr INativeReference.Self {
            get {
                return this.self;
            }
        }

        /// <summary>
        /// The native object must exist before File is set, because the File setter loads through
        /// self. The field still holds "" at this point, so nothing is unloaded. A missing default
        /// file makes the constructor throw FileNotFoundException.
        /// </summary>
        public TechniqueMapComponent() {
            this.ConstructNative();
            this.File = "Shaders/TechniqueMap.xml";
        }

        /// <summary>
        /// Same lock-free add and remove loop as in ShadowMapComponent, over this class's own
        /// disposingHandler.
        /// </summary>
        protected event System.Action Disposing {
            add {
                System.Action handler;
                System.Action previous;
                handler = this.disposingHandler;
                do {
                    previous = handler;
                    System.Action updated;
                    updated = ((System.Action)(System.Delegate.Combine(previous, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.disposingHandler, updated, previous);
                }
                while ((handler != previous));
            }
            remove {
                System.Action handler;
                System.Action previous;
                handler = this.disposingHandler;
                do {
                    previous = handler;
                    System.Action updated;
                    updated = ((System.Action)(System.Delegate.Remove(previous, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.disposingHandler, updated, previous);
                }
                while ((handler != previous));
            }
        }
        
        protected void InitSelf(System.IntPtr _self) {
            this.self = _self;
        }
        
        /// <summary>
        /// Calls the technique map destructor at most once per pointer, then clears self.
        /// </summary>
        private void CloseHandle() {
            if ((this.self != System.IntPtr.Zero)) {
                TechniqueMapComponent_Destruct(this.self);
                this.self = System.IntPtr.Zero;
            }
        }
        
        void System.IDisposable.Dispose() {
            this.Dispose2(true);
            System.GC.SuppressFinalize(this);
        }
        
        public void Dispose() {
            ((System.IDisposable)(this)).Dispose();
        }
        
        /// <summary>
        /// Same order as in ShadowMapComponent: handlers run only when disposing is true, then the
        /// native object is freed, then disposed is set so repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose2(bool disposing) {
            if (!this.disposed) {
                if (disposing) {
                    System.Action handler = this.disposingHandler;
                    if ((handler != null)) {
                        handler();
                    }
                }
                this.CloseHandle();
                this.disposed = true;
            }
        }
        
        ~TechniqueMapComponent() {
            this.Dispose2(false);
        }
        
        protected virtual void ConstructNative() {
            this.InitSelf(TechniqueMapComponent_Construct());
        }
        
        protected void LoadFromFile_private(string fileName) {
            TechniqueMapComponent_LoadFromFile_private(((INativeReference)(this)).Self, fileName);
        }
        
        protected void Unload_private() {
            TechniqueMapComponent_Unload_private(((INativeReference)(this)).Self);
        }
        
        /// <summary>
        /// Copies the native ANSI string for the given index. A zero pointer yields null, which
        /// would make StartsWith in CurrentTechniqueMap_Values throw.
        /// </summary>
        public string GetTechniqueMapName(int index) {
            string ret;
            ret = null;
            ret = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(TechniqueMapComponent_GetTechniqueMapName(((INativeReference)(this)).Self, index));
            return ret;
        }
        
        public int TechniqueMapCount {
            get {
                return TechniqueMapComponent_GetTechniqueMapCount(((INativeReference)(this)).Self);
            }
        }
        
        /// <summary>
        /// Raw native accessor. The public CurrentTechniqueMap wraps it and adds the static
        /// batching refresh.
        /// </summary>
        protected int CurrentTechniqueMap_private {
            get {
                return TechniqueMapComponent_GetCurrentTechniqueMap_private(((INativeReference)(this)).Self);
            }
            set {
                TechniqueMapComponent_SetCurrentTechniqueMap_private(((INativeReference)(this)).Self, value);
            }
        }
    }
    
    /// <summary>
    /// Holds only a managed LoadingParameters value; it has no native handle and nothing to
    /// dispose.
    /// </summary>
    [ComponentAttribute("Global Components/Loading Parameters", true)]
    public class LoadingParametersComponent : Component {
        
        public LoadingParameters Parameters {
            get;
            set;
        }

        /// <summary>
        /// Starts every instance at LoadingParameters.Default until Parameters is reassigned.
        /// </summary>
        public LoadingParametersComponent() {
            this.Parameters = LoadingParameters.Default;
        }
    }
}
