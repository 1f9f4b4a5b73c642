/*
 * Keeps a stack of color tables for a game object's meshes, asks the scene's color table composer
 * for a texture blended from that stack, and puts the texture on each collected mesh. Callers push
 * and remove tables by id, and timed entries expire in OnUpdate. Smooth timed entries fade their
 * weight in and out and keep the meshes on the static batching ignore list while they run. OnStart
 * takes the composer and subscribes to template instancers, OnPostStart collects the meshes, and
 * OnStop releases the composed texture and unsubscribes. Any change sets Dirty, and OnUpdate then
 * rebuilds the texture at most once per frame.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;
using System.Collections.Generic;

namespace Game
{
    [Component("Graphics/Color Table/Color Table Handler", false)]
    public class ColorTableHandlerComponent : Component
    {
        /// <summary>
        /// Instantaneous keeps an entry's weight at 1 for its whole life; Smooth ramps the weight
        /// up at the start of a timed entry and down at its end.
        /// </summary>
        public enum TransitionType
        {
            Instantaneous,
            Smooth
        }

        /// <summary>
        /// One stacked color table with its own timer and blend weight; the composer reads it
        /// through GetWeight and GetColorTable.
        /// </summary>
        private class ColorTableComposerEntry : IColorTableComposerEntry
        {
            public IColorTable ColorTable;
            public Time? Duration;
            public TransitionType TransitionType;
            public uint Id;
            public Time CurrentTime;
            public float Weight;
            /// <summary>
            /// Length of each fade as a fraction of Duration; it stays 0 for untimed entries.
            /// </summary>
            private float TransitionDuration;

            public ColorTableComposerEntry(IColorTable colorTable, Time? duration = null, TransitionType transitionType = TransitionType.Instantaneous)
            {
                this.ColorTable = colorTable;
                this.Duration = duration;
                this.TransitionType = transitionType;
                // Ids come from one static counter shared by every handler, so they are unique
                // across handlers until the uint wraps.
                this.Id = ColorTableHandlerComponent.baseId++;
                this.CurrentTime = Time.FromMilliseconds(0);
                this.Weight = 1;

                if (duration != null)
                {
                    // The fade is one eighth of the duration, capped at 500 ms, then turned into a
                    // fraction; 2000 ms gives 250/2000 = 0.125, and 8000 ms gives 500/8000 =
                    // 0.0625.
                    this.TransitionDuration = GameMath.Min(duration.Value.Milliseconds / 8f, 500f) / (float)duration.Value.Milliseconds;
                }
            }

            public float GetWeight()
            {
                return this.Weight;
            }

            public IColorTable GetColorTable()
            {
                return this.ColorTable;
            }

            /// <summary>
            /// Needs Duration to be set; OnUpdate calls it only for timed, non-instantaneous
            /// entries.
            /// </summary>
            public float ComputeWeight()
            {
                // Elapsed time as a 0..1 fraction of Duration.
                float time = GameMath.Clamp(this.CurrentTime.Milliseconds / (float)this.Duration.Value.Milliseconds, 0, 1);

                float weight = 1;

                switch (this.TransitionType)
                {
                    case TransitionType.Instantaneous:
                        break;
                    case TransitionType.Smooth:
                        // Smoothstep 3t²−2t³ across the fade-in; for a 2000 ms entry at 125 ms,
                        // time is 0.0625, t = 0.5, and the weight is 0.5.
                        if (time < this.TransitionDuration)
                        {
                            time = time / this.TransitionDuration;
                            weight = time * (time * (-2.0f * time + 3.0f));
                        }
                        else if (time > 1.0f - this.TransitionDuration)
                        {
                            time = (time - (1.0f - this.TransitionDuration)) / this.TransitionDuration;
                            weight = 1.0f - (time * (time * (-2.0f * time + 3.0f)));
                        }
                        break;
                }

                return weight;
            }
        }

        /// <summary>
        /// Meshes that get the composed texture, either from this object or from
        /// TargetObjectsOverride.
        /// </summary>
        private readonly List<MeshComponent> meshes = new List<MeshComponent>(8);
        /// <summary>
        /// Stack that is handed to the composer in order; when a default table is set it sits at
        /// index 0, and pushed entries are appended above it.
        /// </summary>
        private List<IColorTableComposerEntry> colorTables = new List<IColorTableComposerEntry>();
        private IColorTable defaultColorTable;
        private ColorTableComposerComponent colorTableComposer = null;
        /// <summary>
        /// Key of the texture now grabbed from the composer; it is released before another one is
        /// grabbed and on stop.
        /// </summary>
        private string currentCompositionKey = string.Empty;
        private bool dirty = false;
        private List<GameObject> _TargetObjectsOverride;
        static uint baseId = 0;

        public List<GameObject> TargetObjectsOverride
        {
            get { return _TargetObjectsOverride; }
            set { _TargetObjectsOverride = value; }
        }

        public bool Dirty
        {
            get
            {
                return this.dirty;
            }
            set
            {
                this.dirty = value;
            }
        }

        [FileName("Color Table", "*.tga")]
        public string DefaultColorTable
        {
            get
            {
                return this.defaultColorTable == null ? string.Empty : this.defaultColorTable.Name;
            }
            set
            {
                // Assumes the previous default occupies index 0, so it replaces that slot. Without
                // a scene composer the default stays null and nothing is inserted.
                if (this.defaultColorTable == null || this.defaultColorTable.Name != value)
                {
                    if (this.defaultColorTable != null)
                    {
                        this.colorTables.RemoveAt(0);
                    }

                    this.defaultColorTable = null;

                    if (!string.IsNullOrEmpty(value))
                    {
                        if (this.Scene.ColorTableComposer != null)
                        {
                            this.defaultColorTable = Scene.ColorTableComposer.GetColorTableFromFile(value);
                            this.colorTables.Insert(0, new ColorTableComposerEntry(this.defaultColorTable));
                        }
                    }

                    Dirty = true;
                }
            }
        }

        /// <summary>
        /// Name of the color table on the first collected mesh, or null when there are no meshes.
        /// </summary>
        public string CurrentColorTable
        {
            get
            {
                return this.meshes.Any() ? this.meshes[0].ColorTable : null;
            }
        }

        /// <summary>
        /// Rebuilds the mesh list; null entries in the override list are skipped.
        /// </summary>
        void GetMeshes()
        {
            this.meshes.Clear();
            if (TargetObjectsOverride == null || TargetObjectsOverride.Count == 0)
                this.meshes.AddRange(this.GameObject.AllComponents.OfType<MeshComponent>());
            else
            {
                foreach (GameObject gameObject in TargetObjectsOverride)
                {
                    if (gameObject != null)
                    {
                        this.meshes.AddRange(gameObject.AllComponents.OfType<MeshComponent>());
                    }
                }
            }
        }

        /// <summary>
        /// After a template swap the old meshes are taken off the ignore list and the new ones are
        /// put on it, so the ignore list follows the live meshes. Clearing the key makes the next
        /// UpdateColorTable grab again and assign the texture to the new meshes.
        /// </summary>
        void TemplateInstancer_OnChangeTemplateInstance(object sender, System.EventArgs e)
        {
            // Runs only while some stacked entry is non-instantaneous, matching when
            // PushColorTable added meshes to the ignore list.
            if (colorTables.Count > 0 && colorTables.Any(x => (x as ColorTableComposerEntry).TransitionType != TransitionType.Instantaneous) && Scene.StaticBatchingComponent != null)
            {
                Scene.StaticBatchingComponent.RemoveFromIgnoreList(meshes);
            }

            GetMeshes();

            if (this.colorTableComposer != null)
            {
                this.colorTableComposer.ReleaseColorTable(this.currentCompositionKey);
            }
            this.currentCompositionKey = string.Empty;
            Dirty = true;

            if (colorTables.Count > 0 && colorTables.Any(x => (x as ColorTableComposerEntry).TransitionType != TransitionType.Instantaneous) && Scene.StaticBatchingComponent != null)
            {
                Scene.StaticBatchingComponent.AddToIgnoreList(meshes);
            }
        }

        /// <summary>
        /// Any key from before the start is dropped and Dirty is set, so the first OnUpdate
        /// composes and assigns a texture.
        /// </summary>
        public override void OnStart()
        {
            this.colorTableComposer = this.Scene.ColorTableComposer;
            this.currentCompositionKey = string.Empty;
            this.Dirty = true;
            if (TargetObjectsOverride == null || TargetObjectsOverride.Count == 0)
                this.GameObject.AllComponents.OfType<TemplateInstancerComponent>()
                    .ForEach(x => x.OnChangeTemplateInstance += TemplateInstancer_OnChangeTemplateInstance);
            else
            {
                foreach (GameObject gameObject in TargetObjectsOverride)
                {
                    if (gameObject != null)
                    {
                        gameObject.AllComponents.OfType<TemplateInstancerComponent>()
                            .ForEach(x => x.OnChangeTemplateInstance += TemplateInstancer_OnChangeTemplateInstance);
                    }
                }
            }
        }

        /// <summary>
        /// Meshes are first collected here, after OnStart has run.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();
            GetMeshes();
        }

        /// <summary>
        /// Mirrors OnStart. Unsubscribing uses the current TargetObjectsOverride, so changing it
        /// while running leaves the original instancers subscribed.
        /// </summary>
        public override void OnStop()
        {
            if (this.colorTableComposer != null)
            {
                this.colorTableComposer.ReleaseColorTable(this.currentCompositionKey);
                this.currentCompositionKey = string.Empty;
            }
            if (TargetObjectsOverride == null || TargetObjectsOverride.Count == 0)
                this.GameObject.AllComponents.OfType<TemplateInstancerComponent>()
                    .ForEach(x => x.OnChangeTemplateInstance -= TemplateInstancer_OnChangeTemplateInstance);
            else
            {
                foreach (GameObject gameObject in TargetObjectsOverride)
                {
                    if (gameObject != null)
                    {
                        gameObject.AllComponents.OfType<TemplateInstancerComponent>()
                            .ForEach(x => x.OnChangeTemplateInstance -= TemplateInstancer_OnChangeTemplateInstance);
                    }
                }
            }
        }

        public override void OnUpdate()
        {
            for (int i = this.colorTables.Count - 1; i >= 0; --i) // update stack from top to bottom, so all elasped animations where will be removed
            {
                ColorTableComposerEntry entry = this.colorTables[i] as ColorTableComposerEntry;

                // Untimed entries, including the default, stay until they are removed explicitly.
                if (entry.Duration != null)
                {
                    entry.CurrentTime += Scene.DeltaTime;

                    // Once the entry is expired, a smooth entry takes the meshes off the ignore
                    // list that PushColorTable added them to.
                    if (entry.CurrentTime.Milliseconds >= entry.Duration.Value.Milliseconds)
                    {
                        if (entry.TransitionType != TransitionType.Instantaneous)
                        {
                            if (Scene.StaticBatchingComponent != null && meshes != null)
                            {
                                Scene.StaticBatchingComponent.RemoveFromIgnoreList(meshes);
                            }
                        }
                        this.colorTables.RemoveAt(i);
                        Dirty = true;
                    }
                    else
                    {
                        // Instantaneous timed entries keep weight 1, so only smooth ones need a
                        // new weight, and a texture rebuild, each frame.
                        if (entry.TransitionType != TransitionType.Instantaneous)
                        {
                            entry.Weight = entry.ComputeWeight();
                            Dirty = true;
                        }
                    }
                }
            }

            // All changes from this frame lead to one recomposition.
            if (Dirty)
            {
                this.UpdateColorTable();
                this.Dirty = false;
            }
        }

        // Returns ID which must be used in pair with RemoveColorTable()
        public uint PushColorTable(IColorTable colorTable, Time? duration = null, TransitionType transitionType = TransitionType.Smooth)
        {
            // A new entry goes on top of the stack. Note the default here is Smooth, while the
            // entry constructor defaults to Instantaneous.
            ColorTableComposerEntry entry = new ColorTableComposerEntry(colorTable, duration, transitionType);

            this.colorTables.Add(entry);
            Dirty = true;

            // Only timed smooth entries change every frame, so only they keep the meshes on the
            // static batching ignore list until OnUpdate expires them.
            if (duration != null && transitionType != TransitionType.Instantaneous)
            {
                if (Scene.StaticBatchingComponent != null)
                {
                    Scene.StaticBatchingComponent.AddToIgnoreList(meshes);
                }
            }

            return entry.Id;
        }

        /// <summary>
        /// Removes every entry with this id. An unknown id removes nothing, but it still sets
        /// Dirty.
        /// </summary>
        public void RemoveColorTable(int colorValueId) // id is returned by PushColorTable()
        {
            this.colorTables.RemoveAll(x => (x as ColorTableComposerEntry).Id == colorValueId);
            Dirty = true;
        }

        /// <summary>
        /// Rebuilds the texture only when the composition key changes or a reload is forced, so
        /// frames with the same stack and weights cost one key computation.
        /// </summary>
        void UpdateColorTable(bool forceToReload = false)
        {
            if (this.colorTableComposer != null)
            {
                string compositionKey = ColorTableComposerComponent.GetCompositionKey(this.colorTables);

                if (compositionKey != this.currentCompositionKey || forceToReload)
                {
                    // Each grab is paired with one release of the same key, and the old key is
                    // released before the new one is grabbed.
                    this.colorTableComposer.ReleaseColorTable(this.currentCompositionKey);

                    Texture texture = this.colorTableComposer.GrabColorTable(compositionKey, this.colorTables, forceToReload);
                    this.currentCompositionKey = compositionKey;

                    foreach (var m in this.meshes)
                    {
                        if (m != null)
                        {
                            m.ColorTableTexture = texture;
                        }
                    }

                    // Tells static batching that the textures on these meshes changed.
                    if (this.Scene.StaticBatchingComponent != null)
                    {
                        this.Scene.StaticBatchingComponent.TouchMeshes(this.meshes);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes onto each handler that gameObject.AllComponents returns, and returns the ids in
        /// that order.
        /// </summary>
        public static List<uint> PushColorTableRecursively(GameObject gameObject, IColorTable colorTable, Time? duration = null, TransitionType transitionType = TransitionType.Smooth)
        {
            List<uint> colorValueIds = new List<uint>();
            IEnumerable<ColorTableHandlerComponent> colorTableHandlerComponents = gameObject.AllComponents.OfType<ColorTableHandlerComponent>();

            foreach (ColorTableHandlerComponent colorTableHandlerComponent in colorTableHandlerComponents)
            {
                if (colorTableHandlerComponent != null)
                {
                    colorValueIds.Add(colorTableHandlerComponent.PushColorTable(colorTable, duration, transitionType));
                }
            }
            return colorValueIds;
        }

        /// <summary>
        /// Ids are matched to handlers by position, so the list must come from
        /// PushColorTableRecursively on the same object with the same handlers in the same order.
        /// </summary>
        public static void RemoveColorTableRecursively(GameObject gameObject, List<uint> colorValueIds)
        {
            List<ColorTableHandlerComponent> colorTableHandlerComponents = gameObject.AllComponents.OfType<ColorTableHandlerComponent>().ToList();
            for (int i = 0; i < colorTableHandlerComponents.Count; i++)
            {
                colorTableHandlerComponents[i].RemoveColorTable((int)colorValueIds[i]);
            }
        }
    }
}
