/*
 * Wraps one native scene-node user-data object that the managed instance creates and owns through
 * the pointer in self. The constructor calls the virtual ConstructNative, which stores the pointer
 * returned by the native constructor. Dispose or the finalizer destroys the native object once and
 * zeroes the pointer. The layer methods forward to native functions with that pointer.
 * RenderLayers turns the native list of integer layers into text of the form "Name + offset, ..."
 * and parses such text back, evaluating each entry as an expression.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    // C# counterpart to C++ class SceneNodeUserData
    public class SceneNodeUserData : System.IDisposable, INativeReference
    {
        [DoNotSerialize]
        private IntPtr /* native C++ pointer */ self;

        /// <summary>
        /// Raised only during explicit disposal and before the native object is destroyed, so
        /// handlers can still use it.
        /// </summary>
        protected event System.Action Disposing;

        private bool disposed;

        protected void InitSelf(IntPtr _self) /* native C++ pointer */
        {
            self = _self;
        }

        /// <summary>
        /// Destroys the native object and resets self to IntPtr.Zero, so a second call does
        /// nothing.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero)
            {
                SceneNodeUserData_Destruct(self);
            	self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs the managed disposal path, then removes the instance from finalization so the
        /// finalizer does not run afterwards.
        /// </summary>
        void System.IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            (this as System.IDisposable).Dispose();
        }
        
        /// <summary>
        /// The disposed flag turns repeated calls into no-ops. disposing is true when called from
        /// Dispose and false from the finalizer. Only the true case raises Disposing, while the
        /// native object is destroyed in both.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if(!disposed)
            {
                if(disposing)
                {
                    var action = Disposing;
                    if(action != null)
                    {
                        action();
                    }
                }
        	    CloseHandle();
                disposed = true;
            }
        }

        ~SceneNodeUserData()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Virtual so a derived class can construct its own native object instead. It runs from the
        /// base constructor, before any derived constructor body.
        /// </summary>
        protected virtual void ConstructNative()
        {
            InitSelf(SceneNodeUserData_Construct());
            return;
        }
        
        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern void SceneNodeUserData_Destruct(IntPtr self);
        
        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern IntPtr SceneNodeUserData_Construct();
        
        public SceneNodeUserData()
        {
            ConstructNative();
            return;
        }

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern IntPtr SceneNodeUserData_Get(IntPtr self);

        public IntPtr Get()
        {
            return SceneNodeUserData_Get((this as INativeReference).Self);
        }

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern int SceneNodeUserData_GetLayerCount(IntPtr self);

        public int GetLayerCount()
        {
            return SceneNodeUserData_GetLayerCount((this as INativeReference).Self);
        }

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern int SceneNodeUserData_GetLayer(IntPtr self, int layerIndex);

        public int GetLayer(int layerIndex)
        {
            return SceneNodeUserData_GetLayer((this as INativeReference).Self, layerIndex);
        }

        /// <summary>
        /// The native function returns a one-byte boolean, so it is marshalled as U1 rather than
        /// the default four-byte BOOL.
        /// </summary>
        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        private static extern bool SceneNodeUserData_AddLayer(IntPtr self, int layer);

        public bool AddLayer(int layer)
        {
            return SceneNodeUserData_AddLayer((this as INativeReference).Self, layer);
        }

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern void SceneNodeUserData_RemoveLayer(IntPtr self, int layer);

        public void RemoveLayer(int layer)
        {
            SceneNodeUserData_RemoveLayer((this as INativeReference).Self, layer);
            return;
        }

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        private static extern bool SceneNodeUserData_SetLayer(IntPtr self, int layerIndex, int layer);

        public bool SetLayer(int layerIndex, int layer)
        {
            return SceneNodeUserData_SetLayer((this as INativeReference).Self, layerIndex, layer);
        }

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern void SceneNodeUserData_ClearLayers(IntPtr self);

        public void ClearLayers()
        {
            SceneNodeUserData_ClearLayers((this as INativeReference).Self);
            return;
        }

        /// <summary>
        /// Kept only on the managed side; none of the native calls here receive it.
        /// </summary>
        private StaticBatchingHintEnum staticBatchingHint = StaticBatchingHintEnum.Inherited;
        public StaticBatchingHintEnum StaticBatchingHint
        {
            get { return staticBatchingHint; }
            set { staticBatchingHint = value; }
        }

        public void SetPrimaryRenderLayer(Scene.RenderLayer renderLayer)
        {
            SetPrimaryRenderLayer((int)renderLayer);
        }

        /// <summary>
        /// Slot 0 is the primary layer. With no layers the value is appended; otherwise slot 0 is
        /// overwritten and the other layers stay.
        /// </summary>
        public void SetPrimaryRenderLayer(int renderLayer)
        {
            if (GetLayerCount() == 0)
            {
                AddLayer(renderLayer);
            }
            else
            {
                SetLayer(0, renderLayer);
            }
        }

        /// <summary>
        /// Name resolver passed to MathExpression.ParseAndEvaluate. A string that Enum.TryParse
        /// accepts for Scene.RenderLayer, ignoring case, resolves to that member's integer value;
        /// anything else reports failure with 0.
        /// </summary>
        private static bool GetRenderLayerValue(string alias, out float value)
        {
            Scene.RenderLayer renderLayer;
            if (Enum.TryParse<Scene.RenderLayer>(alias, true, out renderLayer))
            {
                value = (int)renderLayer;
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Picks the RenderLayer member with the largest value not above renderLayer, starting from
        /// Background. If no member is at or below it, Background is kept. A layer three above
        /// member X and below the next member maps to X.
        /// </summary>
        private static Scene.RenderLayer GetRenderLayerAlias(int renderLayer)
        {
            Scene.RenderLayer renderLayerAlias = Scene.RenderLayer.Background;

            foreach(Scene.RenderLayer value in Enum.GetValues(typeof(Scene.RenderLayer)))
            {
                if(renderLayer >= (int)value && (int)renderLayerAlias < (int)value)
                {
                    renderLayerAlias = value;
                }
            }

            return renderLayerAlias;
        }

        /// <summary>
        /// The getter writes a layer three above member X as "X + 3" and a layer exactly at X as
        /// "X". Entries are joined with ", " and the trailing separator is trimmed, giving an empty
        /// string when there are no layers. A negative offset appears only for a layer below
        /// Background.
        /// </summary>
        public string RenderLayers
        {
            get
            {
                string result = string.Empty;
                for (int i = 0, c = GetLayerCount(); i < c; i++)
                {
                    int curLayer = GetLayer(i);
                    Scene.RenderLayer renderLayer = GetRenderLayerAlias(curLayer);
                    int layerOffset = curLayer - (int)renderLayer;
                    result += string.Format("{0}{1}, ", renderLayer, (layerOffset == 0 ? "" : (layerOffset > 0 ? " + " + string.Format("{0}", Math.Abs(layerOffset)) : " - " + string.Format("{0}", Math.Abs(layerOffset)))));
                }
                return result.TrimEnd(new char[]{',', ' '});
            }

            // Clears all layers first, so null text leaves none. Each comma-separated piece is
            // evaluated as an expression in which member names stand for their values, so "X + 3"
            // read back from the getter restores the same layer.
            set
            {
                ClearLayers();

                char[] separator = {','};
                if (value != null)
                {
                    string[] valueSplits = value.Split(separator);
                    float calculatedLayerFloat;
                    foreach (string valueSplit in valueSplits)
                    {
                        if(MathExpression.ParseAndEvaluate(valueSplit, GetRenderLayerValue, out calculatedLayerFloat))
                        {
                            // Rounds half away from zero, so 2.5 becomes 3 and -2.5 becomes -3. A
                            // piece that fails to parse is skipped and the remaining pieces are
                            // still added.
                            AddLayer((int)Math.Round(calculatedLayerFloat, 0, MidpointRounding.AwayFromZero));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives the layer wrappers above access to the native pointer through INativeReference.
        /// </summary>
        [DoNotSerialize]
        IntPtr INativeReference.Self { get { return self; } }
    }
}
