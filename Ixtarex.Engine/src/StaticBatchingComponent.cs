using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Global Components/Static Batching", true)]
    public class StaticBatchingComponent : SceneNodeComponent
    {
        GameObject batchedRoot;
        private Dictionary<MeshComponent, IgnoreListEntry> IgnoreList = new Dictionary<MeshComponent, IgnoreListEntry>();

        public StaticBatchingComponent()
            : this(IntPtr.Zero)
        {
        }

        private class IgnoreListEntry 
        {
            public int Value = 1;
            public bool KeepInBatches;

            public IgnoreListEntry(bool keepInBatches)
            {
                this.KeepInBatches = keepInBatches;
            }
        }

        public StaticBatchingComponent(IntPtr sceneNode)
            : base(sceneNode)
        {
            batchedRoot = Scene != null ? Scene.Root : null;
            Dirty = true;
        }

        private bool Dirty { get; set; }

        [Verb("Refresh")]
        public void Refresh()
        {
            Clear();
            Dirty = true;
        }

        private bool CanBeBatched(MeshComponent meshComponent)
        {
            var batchingHint = meshComponent.GameObject.GetResolvedBatchingHint();
            return ((INativeReference)meshComponent).Self != IntPtr.Zero
                && meshComponent.StaticallyBatchable
                && batchingHint == StaticBatchingHintEnum.Static;
        }

        public void BatchMesh(MeshComponent meshComponent)
        {
            if (!IgnoreList.ContainsKey(meshComponent) && CanBeBatched(meshComponent) && meshComponent.Active)
            {
                AddMesh(((INativeReference)meshComponent).Self);
            }
        }

        public void DebatchMesh(MeshComponent meshComponent, bool keepInBatches = false)
        {
            if (!IgnoreList.ContainsKey(meshComponent) && CanBeBatched(meshComponent))
            {
                RemoveMesh(((INativeReference)meshComponent).Self, meshComponent.Active, keepInBatches);
            }
        }

        public void RebatchMeshes(IEnumerable<MeshComponent> meshComponents)
        {
            foreach (var meshComponent in meshComponents)
            {
                if (!IgnoreList.ContainsKey(meshComponent) && CanBeBatched(meshComponent))
                {
                    RemoveMesh(((INativeReference)meshComponent).Self, meshComponent.Active, false);

                    if (meshComponent.Active)
                    {
                        AddMesh(((INativeReference)meshComponent).Self);
                    }
                }
            }
        }

        public void TouchMeshes(IEnumerable<MeshComponent> meshComponents)
        {
            foreach (var meshComponent in meshComponents)
            {
                if (meshComponent != null && !IgnoreList.ContainsKey(meshComponent))
                {
                    if (CanBeBatched(meshComponent) && meshComponent.Active)
                    {
                        TouchMesh(((INativeReference)meshComponent).Self);
                    }
                    else
                    {
                        RemoveMesh(((INativeReference)meshComponent).Self, meshComponent.Active, false);
                    }
                }
            }
        }

        public void OnMeshComponentDispose(MeshComponent meshComponent)
        {
            RemoveMesh(((INativeReference)meshComponent).Self, false, false);
            IgnoreList.Remove(meshComponent);
        }

        private void DoUpdate()
        {
            if (Enabled)
            {
                if (Dirty)
                {
                    Clear();
                    var meshComponents = batchedRoot.AllComponents.OfType<MeshComponent>();
                    foreach (var meshComponent in meshComponents)
                    {
                        BatchMesh(meshComponent);
                    }
                    Dirty = false;
                }

                UpdateBatches();
            }
        }

        public override void OnPostUpdate()
        {
            DoUpdate();
        }

        public override void OnActivate()
        {
            Dirty = true;
            base.OnActivate();
        }

        public override void OnDeactivate()
        {
            Clear();
            base.OnDeactivate();
        }

        public override void OnPostStart()
        {
#if !NETFX_CORE && !DOT_NET_30
            base.OnPostStart();

            if (Active)
            {
                var sealedObjects = batchedRoot.AllChildren.Where(c => c.SourceTemplate != null && c.SourceTemplate.Sealed && c.GetResolvedBatchingHint() == StaticBatchingHintEnum.Static);
                foreach (var batchedChild in sealedObjects)
                {
                    AddInvariantHierarchy(((INativeReference)batchedChild).Self);
                }
                CompileInvariantBatches();
            }
#endif
        }

        public override void OnStop()
        {
            base.OnStop();
            ClearInvariantBatches();
        }

        public void AddToIgnoreList(IEnumerable<MeshComponent> meshComponents, bool keepInBatches = false)
        {
            foreach (var meshComponent in meshComponents)
            {
                if (meshComponent != null)
                {
                    IgnoreListEntry entry;
                    if (IgnoreList.TryGetValue(meshComponent, out entry))
                    {
                        entry.Value++;
                        if (entry.KeepInBatches && !keepInBatches)
                        {
                            entry.KeepInBatches = false;
                            RemoveMesh(((INativeReference)meshComponent).Self, meshComponent.Active, keepInBatches);
                        }
                    }
                    else
                    {
                        // Remove mesh component from static batch since it is in ignore list
                        DebatchMesh(meshComponent, keepInBatches);
                        IgnoreList.Add(meshComponent, new IgnoreListEntry(keepInBatches));
                    }
                }
            }
        }

        public void RemoveFromIgnoreList(IEnumerable<MeshComponent> meshComponents)
        {
            foreach (var meshComponent in meshComponents)
            {
                IgnoreListEntry entry;
                if (meshComponent != null && IgnoreList.TryGetValue(meshComponent, out entry))
                {
                    if (entry.Value == 1)
                    {
                        IgnoreList.Remove(meshComponent);
                        // Now this mesh component might be batchable again
                        BatchMesh(meshComponent);
                    }
                    else
                    {
                        entry.Value--;
                    }
                }
            }
        }

        #region Native

        protected override void ConstructNative()
        {
            InitSelf(StaticBatchingComponent_Construct());
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern IntPtr StaticBatchingComponent_Construct();

        public void AddMesh(IntPtr mesh)
        {
            StaticBatchingComponent_AddMesh(((INativeReference)this).Self, mesh);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_AddMesh(IntPtr self, IntPtr mesh);
        
        public void RemoveMesh(IntPtr mesh, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool setVisible, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool keepInBatches)
        {
            StaticBatchingComponent_RemoveMesh(((INativeReference)this).Self, mesh, setVisible, keepInBatches);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_RemoveMesh(IntPtr self, 
        	IntPtr mesh, 
        	[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool setVisible, 
        	[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool keepInBatches);

        public void TouchMesh(IntPtr mesh)
        {
            StaticBatchingComponent_TouchMesh(((INativeReference)this).Self, mesh);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_TouchMesh(IntPtr self, IntPtr mesh);
        
        public void SetSegmentsVisible(IntPtr mesh, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool segmentsVisible)
        {
            StaticBatchingComponent_SetSegmentsVisible(((INativeReference)this).Self, mesh, segmentsVisible);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_SetSegmentsVisible(IntPtr self, IntPtr mesh, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool segmentsVisible);

        public void Clear()
        {
            StaticBatchingComponent_Clear(((INativeReference)this).Self);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_Clear(IntPtr self);
        
        public void UpdateBatches()
        {
            StaticBatchingComponent_UpdateBatches(((INativeReference)this).Self);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_UpdateBatches(IntPtr self);
        

        public bool TintBatch
        {
            get { return StaticBatchingComponent_GetTintBatch(((INativeReference)this).Self); }
            set { StaticBatchingComponent_SetTintBatch(((INativeReference)this).Self, value); }
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        static extern bool StaticBatchingComponent_GetTintBatch(IntPtr self);

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_SetTintBatch(IntPtr self, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool tintBatch);

        public void AddInvariantHierarchy(IntPtr gameObjectHandle)
        {
            StaticBatchingComponent_AddInvariantHierarchy(((INativeReference)this).Self, gameObjectHandle);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_AddInvariantHierarchy(IntPtr self, IntPtr gameObjectHandle);

        public void CompileInvariantBatches()
        {
            StaticBatchingComponent_CompileInvariantBatches(((INativeReference)this).Self);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_CompileInvariantBatches(IntPtr self);

        public void ClearInvariantBatches()
        {
            StaticBatchingComponent_ClearInvariantBatches(((INativeReference)this).Self);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_ClearInvariantBatches(IntPtr self);
  
        public void DoCompileInvariantBatches()
        {
            StaticBatchingComponent_DoCompileInvariantBatches(((INativeReference)this).Self);
        }

        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void StaticBatchingComponent_DoCompileInvariantBatches(IntPtr self);
        
        #endregion
    }
}
