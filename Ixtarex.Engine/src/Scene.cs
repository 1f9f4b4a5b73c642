/*
 * Runs a game scene: a tree of game objects under one root, level loading, pooled objects,
 * per-frame component dispatch and a native counterpart reached through P/Invoke. The Load*
 * methods only enqueue a LoadingArguments. Update ends by starting one queued load, which unloads
 * the old level, instantiates the new template under Root and destroys the detached objects
 * afterwards. Component add, remove and active-change notifications keep per-interface caches in
 * sync, and Update uses them to call OnUpdate, a bounded number of constant frames, animations and
 * OnPostUpdate in scene order. Explicit Dispose tears the managed tree down through the Disposing
 * event before the native handle is released.
 */
using Ixtarex.Collections;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Ixtarex.Logs;
using MonoTouch;

namespace Ixtarex.Engine
{
    //--------------------------------------------------------------
    [Scriptable]
	public class Scene : IRoutedEventNode, IDisposable, INativeReference
	{
        #region enum RenderLayer
        /// <summary>
        /// Named int layer values: Background and DstAlpha are negative, Default is zero, and the
        /// overlay and editor layers are large positive numbers.
        /// </summary>
        public enum RenderLayer : int
        {
            Background    = -4096,
            DstAlpha      = -4095,

            Default       = 0,

            WireframeOverlay = 2048,

            EditorOnly    = 6144,
            DepthOverlay  = 8192,
        }
        #endregion // enum RenderLayer
	
        #region struct ObjectRootInfo
        /// <summary>
        /// Records an object that left the tree, with its last path and the stack trace taken when
        /// the record was built. Equality and hashing look only at GameObject, so a HashSet holds
        /// at most one record per object whatever its path or trace.
        /// </summary>
        public struct ObjectRootInfo : IEqualityComparer<ObjectRootInfo>
        {
            public readonly string StackTrace;
            public readonly string PreviousPath;
            public readonly GameObject GameObject;

            #region Constructor
            public ObjectRootInfo(GameObject gameObject, string previousPath)
            {
                // The trace is that of the code building this record, so a logged entry shows
                // which call path detached the object.
                this.StackTrace = Environment.StackTrace;
                this.PreviousPath = previousPath;
                this.GameObject = gameObject;
            }
            #endregion // Constructor

            #region Equals/GetHashCode/EqualityComparer

            public override bool Equals(object obj)
            {
                // Unboxes only after the type check, then defers to the comparer overload, which
                // compares the GameObject references with == and ignores StackTrace and
                // PreviousPath.
                return obj != null && obj is ObjectRootInfo && Equals(this, (ObjectRootInfo)obj);
            }

            public override int GetHashCode()
            {
                // Matches Equals: two records for one object hash alike even when their paths
                // differ.
                return GameObject.GetHashCode();
            }

            /// <summary>
            /// Because the struct is also its own IEqualityComparer, both Equals overloads reduce
            /// to this single GameObject comparison.
            /// </summary>
            public bool Equals(ObjectRootInfo x, ObjectRootInfo y)
            {
                return x.GameObject == y.GameObject;
            }

            public int GetHashCode(ObjectRootInfo obj)
            {
                // Forwards to the instance hash so the comparer and the struct agree on every
                // record.
                return obj.GetHashCode();
            }
            #endregion // Equals/GetHashCode/EqualityComparer
        }
        #endregion // struct ObjectRootInfo
		
        #region class LoadingArguments
        /// <summary>
        /// Represents the arguments used when loading a new level
        /// </summary>
        public class LoadingArguments
        {
            /// <summary>
            /// Template that will be used during loading. Overrides TemplateStream and TemplateFileName
            /// </summary>
            public BaseTemplate Template;
            /// <summary>
            /// Stream used when loading, overridden by Template
            /// </summary>
            public Stream TemplateStream;
            /// <summary>
            /// File path of the template, not used if Template or TemplateStream is specified
            /// </summary>
            public string TemplateFileName;
            /// <summary>
            /// Optional custom settings for deserialization
            /// </summary>
            public Template.DeSerializerSettings TemplateSettings;

            /// <summary>
            /// Indicates if loading should be additive or the level should be completely reloaded 
            /// </summary>
            public bool Additive;
            /// <summary>
            /// Indicates if the scene level components should be reloaded 
            /// </summary>
            public bool ReloadSceneComponents;
            /// <summary>
            /// Indicates if loading should be done asynchronously on a separate thread
            /// </summary>
            public bool Threaded;
        }
        #endregion

        /// <summary>
        /// One queued pool sizing request; EnqueuePoolSetup adds these and LoadQueuedPools applies
        /// and clears them.
        /// </summary>
        private struct PoolSetupInfo
        {
            public Template Template;
            public int Increment;
            public int MaxSize;
        }

        /// <summary>
        /// Callback stored by PauseNow and invoked at most once by ResumeNow before the stored
        /// value is cleared.
        /// </summary>
        public delegate void ResumeDelegate();

		//------ START CACHE STUFF ------
		private Dictionary<InterfaceGroup, IComponentCache> activeComponentCaches = new Dictionary<InterfaceGroup, IComponentCache>( new InterfaceGroup.EqualityComparer() );
		//------ END CACHE STUFF ------

        public event ChildItemDelegate AnyObjectAdded;
        /// <summary>
        /// The Any* events are raised by the On* methods below once a change is reported; the
        /// BeforeAny* events are raised by the OnBefore* methods ahead of it.
        /// </summary>
        public event ChildItemDelegate AnyObjectRemoved;
        public event ComponentItemDelegate AnyComponentAdded;
        public event ComponentItemDelegate AnyComponentRemoved;
        public event ChildItemDelegate BeforeAnyObjectAdded;
        public event ChildItemDelegate BeforeAnyObjectRemoved;
        public event ComponentItemDelegate BeforeAnyComponentAdded;
        public event ComponentItemDelegate BeforeAnyComponentRemoved;

        /// <summary>
        /// Null until a routed handler is first added; GetRoutedEventNodeHandlers creates it only
        /// when asked to.
        /// </summary>
        private RoutedEventNodeHandlers handlers;

		/// <summary>
		/// Splits load progress: instantiating the template reports from 0 to 0.8, and
		/// Root.FinishCreate covers the remaining 1 − 0.8 = 0.2.
		/// </summary>
		private const float progressAfterLoadTemplate = 0.8f;
		private const float progressAfterFinishCreate = 1;

		/// <summary>
		/// Backing fields for the lock-free LoadingScene and LoadedScene accessors; OnLoadingScene
		/// and OnLoadedScene invoke them directly.
		/// </summary>
		private EventHandler loadingScene;
		private EventHandler loadedScene;
		/// <summary>
		/// Filled by BeginUnload with the detached level objects and emptied by EndUnload after
		/// destroying them, so a new level can be built while the old objects still exist but sit
		/// outside the tree.
		/// </summary>
		private GameObject[] gameObjectsToDispose = null;
		/// <summary>
		/// Filled by every Load* method; ProcessQueuedLoading takes one entry per Update,
		/// ProcessQueuedLoadingSynchronously takes them all.
		/// </summary>
		private Queue<LoadingArguments> loadingQueue;

		/// <summary>
		/// Resolved once by InitializeOrdering; each becomes an InterfaceGroup key that picks the
		/// cache of active components implementing that callback.
		/// </summary>
		private MethodInfo componentUpdateMethod;
		private MethodInfo componentPostUpdateMethod;
		private MethodInfo componentConstantUpdateMethod;
		private MethodInfo componentEditorUpdateMethod;
        /// <summary>
        /// Makes OnStart and OnStop run once per transition even when play-mode events or the
        /// constructor request them repeatedly.
        /// </summary>
        private bool started = false;

        public bool SyncUpdateOnFrames = false;

        /// <summary>
        /// While set, Update collects components into resumeComponents instead of updating them;
        /// PauseNow sets it, ResumeNow and StopDebugging clear it.
        /// </summary>
        private bool pauseNow;
        /// <summary>
        /// Holders whose components feed globalComponents; levelComponents is null between
        /// BeginUnload and InitLevelComponents.
        /// </summary>
        private GameObject levelComponents;
        private GameObject sceneComponents;
        private CameraComponent mainCamera;
        /// <summary>
        /// totalTime sums scaled seconds, time is the last scaled frame delta, and
        /// totalConstantFrames counts constant frames actually run; Update compares it with
        /// TotalTime / ConstantDeltaTime to find how many are due.
        /// </summary>
        private double totalTime;
        private double time;
        private int totalConstantFrames;
        private ResumeDelegate resumeDelegate;
        private bool playable;
        /// <summary>
        /// Nesting counters: each Begin increments and each End decrements, so the matching In*
        /// flag stays true until the outermost phase ends.
        /// </summary>
        private int inCreate;
        private int inDestroy;
        private int inPostStart;
        private int inStart;
        private int inStop;
        /// <summary>
        /// Makes Dispose2 act only once, whether reached from Dispose or from the finalizer.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Keyed by exact runtime type; InitGlobalComponentCache keeps the first component met per
        /// type.
        /// </summary>
        private Dictionary<Type, Component> globalComponents = new Dictionary<Type, Component>();
        /// <summary>
        /// Components whose update was held back while pauseNow was set; ResumeNow replays them.
        /// </summary>
        private List<Component> resumeComponents = new List<Component>();

		/// <summary>
		/// Per-type BitStream serializers, filled once in the constructor; several of them receive
		/// this scene.
		/// </summary>
		public Dictionary<Type, BitStream.Serializer> SceneSerializers
		{
			get;
			private set;
		}

		/// <summary>
		/// Lock-free subscribe: the loop rereads the field and retries whenever another thread
		/// changed it between the read and CompareExchange, so concurrent add and remove calls
		/// never drop a subscriber.
		/// </summary>
		public event EventHandler LoadingScene
		{
			add
			{
				EventHandler loadingScene;
				EventHandler newValue;
				do
				{
					loadingScene = this.loadingScene;
					newValue = (EventHandler)Delegate.Combine(loadingScene, value);
				}
				while (Interlocked.CompareExchange<EventHandler>(ref this.loadingScene, newValue, loadingScene) != loadingScene);
			}
			remove
			{
				EventHandler loadingScene;
				EventHandler newValue;
				do
				{
					loadingScene = this.loadingScene;
					newValue = (EventHandler)Delegate.Remove(loadingScene, value);
				}
				while (Interlocked.CompareExchange<EventHandler>(ref this.loadingScene, newValue, loadingScene) != loadingScene);
			}
		}

		/// <summary>
		/// Same compare-and-swap loop as LoadingScene, applied to the loaded event.
		/// </summary>
		public event EventHandler LoadedScene
		{
			add
			{
				EventHandler loadedScene;
				EventHandler newValue;
				do
				{
					loadedScene = this.loadedScene;
					newValue = (EventHandler)Delegate.Combine(loadedScene, value);
				}
				while (Interlocked.CompareExchange<EventHandler>(ref this.loadedScene, newValue, loadedScene) != loadedScene);
			}
			remove
			{
				EventHandler loadedScene;
				EventHandler newValue;
				do
				{
					loadedScene = this.loadedScene;
					newValue = (EventHandler)Delegate.Remove(loadedScene, value);
				}
				while (Interlocked.CompareExchange<EventHandler>(ref this.loadedScene, newValue, loadedScene) != loadedScene);
			}
		}

        /// <summary>
        /// Set only while ExecuteLoadLevel runs; its finally block resets it to null even when
        /// loading throws.
        /// </summary>
        public LoadingArguments CurrentLoadingArguments { get; private set; }
        /// <summary>
        /// StartLoadLevel clears this right after starting a threaded task, so the task and
        /// completion callbacks set it again around their own work.
        /// </summary>
        public bool InLoading { get; set; }

        #region Object/Component notifications
        /// <summary>
        /// Each notification checks for subscribers before raising, so a change with no listeners
        /// costs only the null test.
        /// </summary>
        internal void OnAnyObjectAdded(GameObjectListItemArgs e)
        {
            if (AnyObjectAdded != null)
            {
                AnyObjectAdded(e);
            }
        }

        internal void OnAnyObjectRemoved(GameObjectListItemArgs e)
        {
            if (AnyObjectRemoved != null)
            {
                AnyObjectRemoved(e);
            }
        }

        /// <summary>
        /// The first camera or sound listener added while none is set becomes current; assigning
        /// MainCamera also hands its native pointer to the engine. Active components join every
        /// existing cache of their groups before subscribers hear of the addition.
        /// </summary>
        internal void OnAnyComponentAdded(ComponentListItemArgs e)
        {
            if (MainCamera == null && e.Component is CameraComponent)
            {
                MainCamera = e.Component as CameraComponent;
            }
            if (CurrentSoundListener == null && e.Component is SoundListenerComponent)
            {
                CurrentSoundListener = e.Component as SoundListenerComponent;
            }
            if (e.Component.Active)
            {
                AddActiveComponent(e.Component);
            }
            if (AnyComponentAdded != null)
            {
                AnyComponentAdded(e);
            }
        }

        /// <summary>
        /// Clears the current camera or listener when it is the one removed; the MainCamera setter
        /// then passes IntPtr.Zero to native code. Cache removal already happened in
        /// OnBeforeAnyComponentRemoved.
        /// </summary>
        internal void OnAnyComponentRemoved(ComponentListItemArgs e)
        {
            if (MainCamera == e.Component)
            {
                MainCamera = null;
            }
            if (CurrentSoundListener == e.Component)
            {
                CurrentSoundListener = null;
            }
            if (AnyComponentRemoved != null)
            {
                AnyComponentRemoved(e);
            }
        }

        internal void OnBeforeAnyObjectAdded(GameObjectListItemArgs e)
        {
            if (BeforeAnyObjectAdded != null)
            {
                BeforeAnyObjectAdded(e);
            }
        }

        internal void OnBeforeAnyObjectRemoved(GameObjectListItemArgs e)
        {
            if (BeforeAnyObjectRemoved != null)
            {
                BeforeAnyObjectRemoved(e);
            }
        }

        internal void OnBeforeAnyComponentAdded(ComponentListItemArgs e)
        {
            if (BeforeAnyComponentAdded != null)
            {
                BeforeAnyComponentAdded(e);
            }
        }

        /// <summary>
        /// Removal from the active caches runs before subscribers are told and before the component
        /// leaves, whereas additions join the caches only after arrival.
        /// </summary>
        internal void OnBeforeAnyComponentRemoved(ComponentListItemArgs e)
        {
            if (e.Component.Active)
            {
                RemoveActiveComponent(e.Component);
            }
            if (BeforeAnyComponentRemoved != null)
            {
                BeforeAnyComponentRemoved(e);
            }
        }
        #endregion

        /// <summary>
        /// Reached only through the Disposing event, that is from an explicit Dispose. Order
        /// matters: scene components stop first, BeginUnload stops and detaches level objects,
        /// EndUnload destroys them, pools are disposed, then the scene-component holder and Root
        /// go.
        /// </summary>
        public void Scene_Disposing()
        {
            if (playable)
            {
                GameApplication.Instance.PlayModeChanged -= new GameApplication.PlayModeChangedDelegate( Instance_PlayModeChanged );
            }
            if (sceneComponents != null)
            {
                sceneComponents.OnStop( true );
            }
            BeginUnload();
            EndUnload();
            DestroyPools();
            if (sceneComponents != null)
            {
                sceneComponents.Destroy();
                sceneComponents = null;
            }
            Root.Destroy();
            Root = null;
        }

        /// <summary>
        /// The scene has no routed-event parent, so routes that reach it end here.
        /// </summary>
        IRoutedEventNode IRoutedEventNode.Parent
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when no handler exists and create is false, letting callers look up
        /// handlers without allocating a table.
        /// </summary>
        IRoutedEventNodeHandlers IRoutedEventNode.GetRoutedEventNodeHandlers( bool create )
        {
            if (handlers == null)
            {
                if (create)
                {
                    handlers = new RoutedEventNodeHandlers();
                }
            }
            return handlers;
        }

        /// <summary>
        /// AddHandler, RemoveHandler and RaiseEvent hand this scene to RoutedEvents as the target
        /// node.
        /// </summary>
        public void AddHandler<T>( RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler ) where T : RoutedEventArgs
        {
            RoutedEvents.AddHandler<T>( this, routedEvent, handler );
        }

        public void RemoveHandler<T>( RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler ) where T : RoutedEventArgs
        {
            RoutedEvents.RemoveHandler<T>( this, routedEvent, handler );
        }

        public void RaiseEvent<T>( RoutedEvent<T> routedEvent, T args ) where T : RoutedEventArgs
        {
            RoutedEvents.RaiseEvent<T>( this, routedEvent, args );
        }

        /// <summary>
        /// Only queues the request; the load starts at the end of a later Update, threaded unless
        /// the scene is headless.
        /// </summary>
        public void LoadLevelFromTemplate(BaseTemplate template, bool additive = false, bool reloadSceneComponents = false)
        {
            var parameters = new LoadingArguments();
            parameters.Template = template;
            parameters.Additive = additive;
            parameters.ReloadSceneComponents = reloadSceneComponents;
            parameters.Threaded = !Headless;
            QueueLoadLevel(parameters);
        }

        /// <summary>
        /// Resets the current scene to an empty scene (no objects except "Scenes Components").
        ///
        /// No GameObject or Component belonging to "Scenes Components" will be destroyed nor reinitalized,
        /// if you wish to do so specify reloadSceneComponents = true
        /// </summary>
        /// <param name="reloadSceneComponents">indicates if scene components ("Scenes Components") should be reinitalized as well, default false</param>
        public void CreateNewLevel(bool reloadSceneComponents = false)
        {
            // A fresh level is a non-additive load of a fixed scene path.
            LoadLevelFromFile("Scenes/New.scene", false, null, reloadSceneComponents);
        }

        /// <summary>
        /// Loads a scene from a specified template stream
        /// </summary>
        /// <param name="stream">Stream to load the template from</param>
        /// <param name="additive">Indicates if loading should be additive or the level should be completely reloaded. Additive loading only applies to direct children (instances won't be replaced)</param>
        /// <param name="reloadSceneComponents">indicates if scene components ("Scenes Components") should be reinitalized as well, default false</param>
        public void LoadLevelFromStream(Stream stream, bool additive = false, bool reloadSceneComponents = false)
        {
            // The stream is read only when the queued load executes, so it has to stay readable
            // until then.
            var parameters = new LoadingArguments();
            parameters.TemplateStream = stream;
            parameters.Additive = additive;
            parameters.ReloadSceneComponents = reloadSceneComponents;
            parameters.Threaded = !Headless;
            QueueLoadLevel(parameters);
        }

        /// <summary>
        /// Loads a scene from the level pack.
        /// No GameObject or Component belonging to "Scenes Components" will be destroyed nor reinitalized,
        /// if you wish to do so specify reloadSceneComponents = true
        /// </summary>
        /// <param name="path">relative path to the level template</param>
        /// <param name="additive">indicates if loading should be additive or the level should be completely reloaded. Additive loading only applies to direct children (instances won't be replaced)</param>
        [Scriptable]
		public void LoadLevelFromFile(string path, bool additive = false )
        {
            // Script-facing overload: no deserializer settings and scene components kept.
            this.LoadLevelFromFile(path, additive, null, false );
        }

        /// <summary>
        /// Loads a scene from the level pack.
        /// No GameObject or Component belonging to "Scenes Components" will be destroyed nor reinitalized,
        /// if you wish to do so specify reloadSceneComponents = true
        /// </summary>
        /// <param name="path">relative path to the level template</param>
        /// <param name="additive">indicates if loading should be additive or the level should be completely reloaded. Additive loading only applies to direct children (instances won't be replaced)</param>
        /// <param name="settings">custom deserializer settings</param>
        /// <param name="reloadSceneComponents">indicates if scene components ("Scenes Components") should be reinitalized as well, default false</param>
        public void LoadLevelFromFile(string path, bool additive, Template.DeSerializerSettings settings = null , bool reloadSceneComponents = false )
        {
            // The file is opened during ExecuteLoadLevel, not here, so a bad path fails when the
            // queue is processed.
            var parameters = new LoadingArguments();
            parameters.TemplateFileName = path;
            parameters.TemplateSettings = settings;
            parameters.Additive = additive;
            parameters.ReloadSceneComponents = reloadSceneComponents;
            parameters.Threaded = !Headless;
            QueueLoadLevel( parameters );
        }

        //Used by Sequences
        /// <summary>
        /// Loads a scene from the level pack.
        /// No GameObject or Component belonging to "Scenes Components" will be destroyed nor reinitalized,
        /// if you wish to do so specify reloadSceneComponents = true
        /// </summary>
        /// <param name="levelIndex">0 based index of the level in levelpack</param>
        /// <param name="additive">indicates if loading should be additive or the level should be completely reloaded. Additive loading only applies to direct children (instances won't be replaced)</param>
        /// <param name="reloadSceneComponents">indicates if scene components ("Scenes Components") should be reinitalized as well, default false</param>
        [Scriptable]
        public void LoadLevelFromIndex(int levelIndex, bool additive = false, bool reloadSceneComponents = false)
		{
            // The index selects an entry of the game definition's level list; index 2 loads the
            // third path there.
            var levelsComponent = GameApplication.Instance.GameDefinition.GetComponent<LevelsComponent>();
            var levelScenePath = levelsComponent.Levels[levelIndex];

            LoadLevelFromFile(levelScenePath, additive, null, reloadSceneComponents);
		}

        //used in Sequences
        [Scriptable]
		public void LoadNextLevel()
		{
			// Returns -1 from CurrentLevelIndex when the current path is not in the level list, in
			// which case this loads index 0; after the last level it wraps to index 0 too.
			LoadLevelFromIndex((CurrentLevelIndex + 1) % GameApplication.Instance.GameDefinition.GetComponent<LevelsComponent>().Levels.Count);
		}

        /// <summary>
        /// Yields the topmost KeepOnLoad objects of a subtree: descent stops at a kept object, so
        /// for A &gt; B(kept) &gt; C(kept) only B is returned.
        /// </summary>
        private static IEnumerable<GameObject> EnumerateKeepOnLoadRoots(GameObject go)
        {
            if (go.KeepOnLoad)
            {
                yield return go;
            }
            else
            {
                foreach (var child in go.Children)
                {
                    foreach (var root in EnumerateKeepOnLoadRoots(child))
                    {
                        yield return root;
                    }
                }
            }           
        }

        /// <summary>
        /// Pools are logged, reset and cleaned first, so pooled objects no longer in use are
        /// released before the tree is split.
        /// </summary>
        private void BeginUnload()
        {
            LogGameObjectPools();
            ResetPools();
            CleanPools();
            // Switch encapsulated targets to the root so they will persist losing the template link
            foreach (var t in Root.Children.SelectMany(X => EnumerateKeepOnLoadRoots(X)).ToArray())
            {
                // The candidates were copied with ToArray before this loop, since changing Parent
                // while walking Root.Children would change the sequence being enumerated.
                t.Parent = Root;
            }
            // Collects the non-KeepOnLoad objects under each child of Root; Reverse flips the
            // enumeration order, and both the stop pass and the detach pass below use the flipped
            // order.
            gameObjectsToDispose = Root.Children.SelectMany(X => X.EnumerateRecursively(Y => !Y.KeepOnLoad)).Reverse().ToArray();
            // Deactivate scene objects components
            foreach (var gameObject in gameObjectsToDispose)
            {
                // Every object is stopped before any is detached, so OnStop handlers still run
                // with the tree as it was.
                gameObject.OnStop(false);
            }
            // Cut scene objects from the tree
            foreach (var gameObject in gameObjectsToDispose)
            {
                // Detached and disabled but not destroyed; EndUnload destroys them after the new
                // level has been added.
                gameObject.Enabled = false;
                gameObject.Parent = null;
            }

            // With levelComponents gone, the global cache is rebuilt from scene components only,
            // and the active caches are dropped so each rebuilds from Root on its next query.
            levelComponents = null;
			InitGlobalComponentCache ();
			activeComponentCaches.Clear();
        }

        /// <summary>
        /// The null test covers additive loads, where BeginUnload never ran.
        /// </summary>
        private void EndUnload()
        {
            if (gameObjectsToDispose != null)
            {
                foreach (var go in gameObjectsToDispose)
                {
                    go.Destroy();
                }
            }
            gameObjectsToDispose = null;
            LogUnrootedObjects();
        }

        /// <summary>
        /// Threaded loads apply loading parameters and raise OnLoadingScene on the caller, run
        /// ExecuteLoadLevel inside the loading task, and raise OnLoadedScene in the completion
        /// callback. Non-threaded loads do all three inline.
        /// </summary>
        private void StartLoadLevel(LoadingArguments parameters)
        {
            InLoading = true;

            if (parameters.Threaded)
            {
                ChangeLevelLoadingParams();
                OnLoadingScene();
                GameApplication.Instance.StartLoadingTask(
                    progress =>
                    {
                        InLoading = true;
                        // The child progress covers the whole 0 to 1 range of the task's reporter.
                        ExecuteLoadLevel(parameters, ChildProgress.FromParent(progress, 0, 1));
                        InLoading = false;
                    }, 
                    () =>
                    {
                        InLoading = true;
                        OnLoadedScene();// shouldn't run on background thread
                        InLoading = false;
                    });
            }
            else
            {
                OnLoadingScene();

                ExecuteLoadLevel(parameters);

                OnLoadedScene();
            }

            // For threaded loads this runs as soon as the task is started, not when it completes.
            InLoading = false;
        }

        /// <summary>
        /// Same task pattern as a threaded level load, but the work applies queued pool setups
        /// only, and loadedAction runs after OnLoadedScene.
        /// </summary>
        public void StartLoadQueuedPools(Action loadedAction)
        {
            InLoading = true;
            ChangeLevelLoadingParams();
            OnLoadingScene();
            GameApplication.Instance.StartLoadingTask(
                progress =>
                {
                    // load all currently queued pools
                    LoadQueuedPools();
                },
                () =>
                {
                    OnLoadedScene();// shouldn't run on background thread
                    loadedAction();
                });

            InLoading = false;
        }

        /// <summary>
        /// Resolves the template in priority order, Template, then TemplateStream, then
        /// TemplateFileName, and replaces the level inside a create phase that the finally block
        /// always closes.
        /// </summary>
        private void ExecuteLoadLevel(LoadingArguments parameters, IProgress<float> progress = null)
        {
            GameApplication.Instance.LoadingState = 0;

			if (parameters.Template == null)
			{
				if (parameters.TemplateStream != null)
				{
					parameters.Template = BaseTemplate.FromStream(parameters.TemplateStream);
				}
				else if (!string.IsNullOrEmpty(parameters.TemplateFileName))
				{
					parameters.Template = BaseTemplate.FromFile(parameters.TemplateFileName, parameters.TemplateSettings);
				}
			}

			// Additive loads leave CurrentLevelPath alone, so CurrentLevelIndex keeps referring to
			// the base level.
			if (!string.IsNullOrEmpty(parameters.Template.RelativePath) && !parameters.Additive)
			{
				CurrentLevelPath = parameters.Template.RelativePath;
			}

			// reset sequence caches just in case
			SequenceReflection.Instance.ClearAllCaches();

			// Paired with Root.FinishCreate in the finally block, which runs even when loading
			// throws.
			Root.Uncreate();

			try
			{
				CurrentLoadingArguments = parameters;

				// Scene components are stopped before BeginUnload and destroyed after it;
				// InitSceneComponents then rebuilds them and the global cache.
				if (parameters.ReloadSceneComponents)
				{
					sceneComponents.OnStop(true);
				}

				if (!parameters.Additive)
				{
                    BeginUnload();
				}

				if (parameters.ReloadSceneComponents)
				{
					sceneComponents.Destroy();
					sceneComponents = null;

                    InitSceneComponents();
				}

				// Instantiates the template under Root and reports progress from 0 to 0.8.
				GameObject root = Root.AddGameObject(parameters.Template, null, null, null, CreateOptions.None, ChildProgress.FromParent(progress, 0, progressAfterLoadTemplate));

				// final break of the top level template, since its root is the scene
				if (root.TemplateInstance != null)
					root.TemplateInstance.BreakTopLevelTemplate(true);

				parameters.Template.Remove();

                // Old objects are destroyed only after the new content exists.
                EndUnload();

                // Takes the loaded level's "Level Components" child, or adds a default one, and
                // refreshes the global cache.
                InitLevelComponents();

				// Non-additive loads restart the clock: totalTime and totalConstantFrames both
				// return to zero so Update's due-frame difference starts fresh, and TimeSpeed 1
				// undoes any Pause.
				if (!parameters.Additive)
				{
					totalTime = 0;
					totalConstantFrames = 0;
					TimeSpeed = 1;
				}
			}
			finally
			{
				// Covers 0.8 to 1.0: offset 0.8 and length 1 − 0.8 = 0.2.
				Root.FinishCreate(ChildProgress.FromParent(progress, progressAfterLoadTemplate, progressAfterFinishCreate - progressAfterLoadTemplate));
				CurrentLoadingArguments = null;
			}
		}

		/// <summary>
		/// Raises LoadingScene with null arguments, hides the on-screen keyboard, marks the
		/// application as loading and turns on the Scene3D render filter bit.
		/// </summary>
		private void OnLoadingScene()
		{
			if (loadingScene != null)
			{
				loadingScene(this, null);
			}
			InputManager.ShowKeyboard(false);
			GameApplication.Instance.AddGlueState(GameApplication.GlueState.LoadingScene);

            GameApplication.Instance.RenderFilterMask |= GameApplication.RenderFilter.Scene3D.ToInt();
		}

		/// <summary>
		/// After LoadedScene subscribers run, the loading state is cleared, input reset, and two
		/// render frames are skipped.
		/// </summary>
		private void OnLoadedScene()
		{
			if (loadedScene != null)
			{
				loadedScene(this, null);
			}
			GameApplication.Instance.RemoveGlueState(GameApplication.GlueState.LoadingScene);
			InputManager.Reset();
			GameApplication.Instance.SkipRenderFrames = 2;

            // remove glitch resources that are not used
            GameApplication.Instance.RemoveUnusedGlitchResources();

            // Runs after the new level exists, so its LoadingParametersComponent governs the next
            // load.
            ChangeLevelLoadingParams();
        }

        /// <summary>
        /// Precedence: an editor that is not running uses the defaults, otherwise a global
        /// LoadingParametersComponent, otherwise the game's default loading parameters.
        /// </summary>
        private void ChangeLevelLoadingParams()
        {
            var loadingParametersComponent = GetGlobalComponent<LoadingParametersComponent>();

            if ((MainLoop.IsEditor) && (!GameApplication.Instance.IsRunning))
            {
                GameApplication.Instance.LoadingParameters = LoadingParameters.Default;
            }
            else if (loadingParametersComponent != null)
            {
                GameApplication.Instance.LoadingParameters = loadingParametersComponent.Parameters;
            }
            else
            {
                GameApplication.Instance.LoadingParameters = GameApplication.Instance.DefaultGameLoadingParameters;
            }
        }

		/// <summary>
		/// Built from Root's children, so Root itself is not saved.
		/// </summary>
		public Template SaveToTemplate()
		{
			return Template.FromGameObjectRoots(Root.Children);
		}

		public void SaveToStream(Stream stream)
		{
			SaveToTemplate().Save(stream, false);
		}

		public void SaveToStream(Template.SerializerSettings serializerSettings)
		{
			SaveToTemplate().Save(serializerSettings);
		}

		public void SaveToFile(string path)
		{
			// Default file saves use JSON serializer settings, constructed with true.
			Template.SerializerSettings serializerSettings = new SerializerJson.JsonSerializerSettings(true);

			SaveToFile(path, serializerSettings);
		}

		public void SaveToFile(string path, Template.SerializerSettings serializerSettings)
		{
			SaveToTemplate().Save(path, serializerSettings);
		}

		/// <summary>
		/// Starts at most one load per call; Update calls it last, so a queued load begins after
		/// that frame's updates.
		/// </summary>
		private void ProcessQueuedLoading()
		{
			if (loadingQueue.Any())
			{
				StartLoadLevel(loadingQueue.Dequeue());
			}
		}

		/// <summary>
		/// Forces every entry to load inline and loops until the queue is empty, including loads
		/// enqueued while loading.
		/// </summary>
		public void ProcessQueuedLoadingSynchronously()
		{
			while (loadingQueue.Any())
			{
				var parameters = loadingQueue.Dequeue();

				parameters.Threaded = false;

				StartLoadLevel(parameters);
			}
		}

		private void QueueLoadLevel(LoadingArguments parameters)
		{
			loadingQueue.Enqueue(parameters);
		}
		//-------------- these methods and members are for ordered iteration over components etc... ------------

		private void InitializeOrdering()
		{
			// Looked up by name on Component; the results become cache keys via
			// InterfaceGroup.FromMethodInfo.
			componentUpdateMethod = typeof(Component).GetMethod("OnUpdate");
			componentPostUpdateMethod = typeof(Component).GetMethod("OnPostUpdate");
			componentConstantUpdateMethod = typeof(Component).GetMethod("OnConstantUpdate");
			componentEditorUpdateMethod = typeof(Component).GetMethod("OnEditorUpdate");
		}

		/// <summary>
		/// Only caches that already exist are touched; a group without a cache is built later from
		/// Root.AllActiveComponents, so skipping it here loses nothing.
		/// </summary>
		private void AddActiveComponent(Component component)
		{
			foreach (InterfaceGroup group in component.InterfaceTable.Groups)
			{
				IComponentCache cache;
				if (activeComponentCaches.TryGetValue( group, out cache ))
				{
					cache.Add(component);
				}
			}
		}

		private void RemoveActiveComponent(Component component)
		{
			foreach (InterfaceGroup group in component.InterfaceTable.Groups)
			{
				IComponentCache cache;
				if (activeComponentCaches.TryGetValue( group, out cache ))
				{
					cache.Remove(component);
				}
			}
		}

		/// <summary>
		/// Caches are created on first query and kept until BeginUnload clears them.
		/// </summary>
		private IComponentCache GetActiveComponentsCache(InterfaceGroup group)
		{
			IComponentCache cache;

			if (!activeComponentCaches.TryGetValue( group, out cache ))
			{
				cache = CreateActiveComponentCache(group);
			}

			return cache;
		}

		/// <summary>
		/// Seeds the cache with the active components in the group, sorted by the scene-order
		/// comparer, and stores it under the group.
		/// </summary>
		private IComponentCache CreateActiveComponentCache(InterfaceGroup group)
		{
			IEnumerable<Component> comps = Root.AllActiveComponents.Where( (Component c) => { return c.InterfaceTable.IsInGroup( group ); } );

			IComponentCache cache = new OrderedComponentCache(comps);
			activeComponentCaches[group] = cache;
			return cache;
		}

		/// <summary>
		/// Contract shared by the cache kinds: incremental add and remove plus the current
		/// component sequence.
		/// </summary>
		private interface IComponentCache
		{
			void Add(Component component);
			void Remove(Component component);
			IEnumerable<Component> Components { get; }
		}

		/// <summary>
		/// Keeps its members sorted by GameObject.ComponentSceneOrderComparer, so dispatch order
		/// follows scene order and not insertion order.
		/// </summary>
		private class OrderedComponentCache : IComponentCache
		{
			private OrderedSet<Component> components;

			public OrderedComponentCache(IEnumerable<Component> components)
			{
				this.components = new OrderedSet<Component>(components, new GameObject.ComponentSceneOrderComparer());
			}

			public void Add(Component component)
			{
				components.Add(component);
			}

			public void Remove(Component component)
			{
				components.Remove(component);
			}

			public IEnumerable<Component> Components
			{
				get
				{
					return components;
				}
			}
		}

		/// <summary>
		/// Lazy cache: an add or remove that passes the predicate only marks it dirty, and the list
		/// is rebuilt on the next read. Once dirty, further changes skip the predicate test.
		/// </summary>
		private class DirtComponentCache : IComponentCache
		{
			private Scene scene;
			private bool dirty;
			private Func<Component, bool> predicate;
			private List<Component> components;

			public DirtComponentCache(Scene scene, Func<Component, bool> predicate = null)
			{
				this.scene = scene;
				this.predicate = predicate;

				dirty = true;
				components = new List<Component>();
			}

			public void Add(Component component)
			{
				if (!dirty)
				{
					if (predicate == null || predicate(component))
					{
						dirty = true;
					}
				}
			}

			public void Remove(Component component)
			{
				if (!dirty)
				{
					if (predicate == null || predicate(component))
					{
						dirty = true;
					}
				}
			}

			public IEnumerable<Component> Components
			{
				get
				{
					if (dirty)
						UpdateList();

					return components;
				}
			}

            /// <summary>
            /// Without a predicate it gathers every active component from Root; with one it filters
            /// the full active sequence, which EnumerateActiveComponents&lt;Component&gt; takes
            /// straight from Root.
            /// </summary>
            private void UpdateList()
			{
				components.Clear();

				if (predicate == null)
				{
					scene.Root.CollectAllActiveComponents(components, null);
				}
				else
				{
					components.AddRange(scene.EnumerateActiveComponents<Component>().Where(predicate));
				}

				dirty = false;
			}
		}

		//-------------- end ordered iteration stuff --------

		public IEnumerable<Component> EnumerateActiveComponents(InterfaceGroup group)
		{
			return GetActiveComponentsCache(group).Components;
		}

		public IEnumerable<Component> EnumerateActiveComponents(MethodInfo method)
		{
			return EnumerateActiveComponents(InterfaceGroup.FromMethodInfo(method));
		}

		/// <summary>
		/// Every component belongs to the Component group, so that case reads
		/// Root.AllActiveComponents without a cache.
		/// </summary>
		public IEnumerable<Component> EnumerateActiveComponents(Type type)
		{
			if (type == typeof(Component))
			{
				return Root.AllActiveComponents;
			}
			return EnumerateActiveComponents(InterfaceGroup.FromType(type));
		}

		/// <summary>
		/// The cast is applied lazily as the caller enumerates.
		/// </summary>
		public IEnumerable<T> EnumerateActiveComponents<T>() where T : class
		{
			return EnumerateActiveComponents(typeof(T)).Cast<T>();
		}
		//-------->GAMEOBJECT POOLING<-------
		//---------------------------------
		//------START GAMEOBJECT POOLING----
		//---------------------------------
		private List<PoolSetupInfo> poolSetupQueue = new List<PoolSetupInfo>();
		private Dictionary<BaseTemplate, GameObjectPool> gameObjectPools = new Dictionary<BaseTemplate, GameObjectPool>();

		/// <summary>
		/// Returns null when no pool exists for the template.
		/// </summary>
		public GameObjectPool TryGetGameObjectPool(BaseTemplate template)
		{
			GameObjectPool pool;
			gameObjectPools.TryGetValue(template, out pool);
			return pool;
		}

		/// <summary>
		/// Creates and registers a pool on first request, so later calls for the same template
		/// share it.
		/// </summary>
		public GameObjectPool GetGameObjectPool(BaseTemplate template)
		{
			GameObjectPool pool = TryGetGameObjectPool(template);

			if (pool == null)
			{
				pool = new GameObjectPool(this, template);
				gameObjectPools[template] = pool;
			}

			return pool;
		}

		/// <summary>
		/// With Conditional, calls are compiled only when LOG_UNROOTED_OBJECTS is defined;
		/// otherwise the set stays empty and LogUnrootedObjects finds nothing.
		/// </summary>
		[Conditional("LOG_UNROOTED_OBJECTS")]
		internal void AddUnrootedObject(GameObject gameObject, string previousPath)
		{
            unrootedObjects.Add( new ObjectRootInfo( gameObject, previousPath ) );
		}

		[Conditional("LOG_UNROOTED_OBJECTS")]
		internal void RemoveUnrootedObject(GameObject gameObject)
		{
			// A probe with a null path removes the stored record because equality compares only
			// the GameObject.
			unrootedObjects.Remove(new ObjectRootInfo(gameObject, null));
		}

        /// <summary>
        /// Builds one message per recorded object, adding the last known path only when one was
        /// stored.
        /// </summary>
        private void LogUnrootedObjects()
        {
            foreach (ObjectRootInfo item in unrootedObjects)
            {
                string message = String.Format( "Unrooted object '{0}'", item.GameObject.Name );
                if (item.PreviousPath != null)
                {
                    message += String.Format( " with last know path '{0}'", item.PreviousPath );
                }
            }
        }

		private HashSet<ObjectRootInfo> unrootedObjects = new HashSet<ObjectRootInfo>();

		/// <summary>
		/// Per pool it formats the template path, the two efficiencies as percentages with one
		/// decimal (0.875 gives 87.5%) and the take and create totals.
		/// </summary>
		private void LogGameObjectPools()
		{
			StringBuilder log = new StringBuilder();
			foreach (var item in gameObjectPools.Values)
			{
				log.AppendFormat("Template -> {0}\n", item.Template.RelativePath);
				log.AppendFormat("   Recycling efficiency = {0:0.0}%  Memory efficiency = {1:0.0}%\n", item.UsageInfo.RecyclingEfficiency * 100, item.UsageInfo.MemoryEfficiency * 100);
				log.AppendFormat("   Total takes = {0}  Total creates = {1}\n", item.UsageInfo.TotalTakeCount, item.UsageInfo.TotalCreateCount);
			}
		}

		/// <summary>
		/// Returns every pooled object and drops each pool's mandatory flag and size limits, so
		/// CleanPools then judges pools only by use; pending setups are discarded.
		/// </summary>
		private void ResetPools()
		{
			foreach (var item in gameObjectPools.Values)
			{
				item.UnspawnAll();
				item.Mandatory = false;
				item.MaxSize = -1;
				item.MinSize = 0;
			}
			ClearPoolSetupQueue();
		}

		/// <summary>
		/// Iterates a copy because removing from the dictionary while enumerating its Values would
		/// throw. After ResetPools no pool is mandatory, so one with UsedCount 0 is removed and
		/// disposed, and the rest are cleaned.
		/// </summary>
		private void CleanPools()
		{
			foreach (var item in gameObjectPools.Values.ToList())
			{
				if ((!item.Mandatory) && (item.UsedCount == 0))
				{
					gameObjectPools.Remove(item.Template);
					item.Dispose();
				}
				else
				{
					item.Clean();
				}
			}
			ClearPoolSetupQueue();
		}

		/// <summary>
		/// Disposes every pool and empties both the pool table and the setup queue.
		/// </summary>
		private void DestroyPools()
		{
			foreach (var item in gameObjectPools.Values)
			{
				item.Dispose();
			}
			gameObjectPools.Clear();
			ClearPoolSetupQueue();
		}

		/// <summary>
		/// Only records the request; LoadQueuedPools applies it.
		/// </summary>
		public void EnqueuePoolSetup(Template template, int increment, int max)
		{
			poolSetupQueue.Add(new PoolSetupInfo { Template = template, Increment = increment, MaxSize = max });
		}

		/// <summary>
		/// Sets each pool's MinSize to Clamp(MinSize + Increment, Increment, MaxSize): a new pool
		/// with increment 5 and max 10 gets 5; MinSize 3, increment 5, max 6 gives 8, clamped to 6.
		/// Entries for one template accumulate in order.
		/// </summary>
		public void LoadQueuedPools()
		{
			if (poolSetupQueue.Count > 0)
			{
				foreach (PoolSetupInfo item in poolSetupQueue)
				{
					GameObjectPool pool = GetGameObjectPool(item.Template);
					pool.MinSize = GameMath.Clamp(pool.MinSize + item.Increment, item.Increment, item.MaxSize);
				}
				poolSetupQueue.Clear();
			}
		}

		private void ClearPoolSetupQueue()
		{
			poolSetupQueue.Clear();
		}

		/// <summary>
		/// Marks the pool mandatory and raises MinSize only if it is below count: MinSize 4 with
		/// count 2 stays 4.
		/// </summary>
		public void Preload(BaseTemplate template, int count = 1)
		{
			GameObjectPool pool = TryGetGameObjectPool(template);
			if (pool == null)
			{
				pool = GetGameObjectPool(template);
			}
			pool.Mandatory = true;
			if (pool.MinSize < count)
			{
				pool.MinSize = count;
			}
		}

		/// <summary>
		/// Stopped to Playing starts the scene; any non-Stopped mode to Stopped stops it; other
		/// transitions are ignored.
		/// </summary>
		private void Instance_PlayModeChanged( object sender, GameApplication.PlayModeChangedEventArgs e )
		{
            if (e.PreviousPlayMode == GameApplication.PlayModeType.Stopped && e.PlayMode == GameApplication.PlayModeType.Playing )
            {
                OnStart();
            }
            else if (e.PreviousPlayMode != GameApplication.PlayModeType.Stopped && e.PlayMode == GameApplication.PlayModeType.Stopped )
            {
                OnStop();
            }
		}

        /// <summary>
        /// OnStart runs over the whole tree before OnPostStart.
        /// </summary>
        private void OnStart()
        {
            if (!started)
            {
                started = true;            
                Root.OnStart( null );
                Root.OnPostStart( null );
            }
        }

        private void OnStop()
        {
            if (started)
            {
                started = false;
                Root.OnStop( false );
            }
        }

        public bool Started
        {
            get { return started; }
        }

        //---------------------------------
        //-------END GAMEOBJECT POOLING----
        //---------------------------------

		public Scene( bool headless = false, bool createSceneComponents = true, bool playable = true )
		{
            // ConstructNative runs before anything that hands the native handle to the engine,
            // such as setting Visible or the render-layer callbacks.
            this.playable = playable;
            this.Headless = headless;

			loadingQueue = new Queue<LoadingArguments>();
			TimeSpeed = 1;
			totalTime = 0;
			totalConstantFrames = 0;

			ConstantDeltaTime = ConstantTime.FromFrames(1);
			MaxConstantFramesInOneUpdate = 4;
			MinConstantFramesInOneUpdate = 0;

			CurrentSoundListener = null;

			ConstructNative();

			InitializeOrdering();

			string name = Headless ? "Headless Scene" : "Scene";

			// Root is kept across loads and excluded from saving; only its children form a level.
			Root = CreateObject(null, name, null, null, CreateOptions.None);
			Root.IsSceneRoot = true;
			Visible = !Headless;
			Root.KeepOnLoad = true;
            Root.CanSave = false;
            
            // Teardown of the managed tree is hooked to Disposing, which fires only on explicit
            // disposal.
            this.Disposing += new Action( Scene_Disposing );

            pauseNow = false;

            SceneSerializers = new Dictionary<Type, BitStream.Serializer>();
            SceneSerializers.Add(typeof(GameObject), new BitStream.GameObjectSerializer(this));
            SceneSerializers.Add(typeof(Component), new BitStream.ComponentSerializer());
            SceneSerializers.Add(typeof(BitStream.UnresolvedGameObject), new BitStream.UnresolvedGameObjectSerializer(this));
            SceneSerializers.Add(typeof(BitStream.UnresolvedComponent), new BitStream.UnresolvedComponentSerializer());
            SceneSerializers.Add(typeof(RPC), new BitStream.RPCSerializer(this));
            SceneSerializers.Add(typeof(CommanderComponent.Frame), new BitStream.FrameSerializer());
            SceneSerializers.Add(typeof(SceneCheckSumComponent.SceneCheckSumDebugger), new BitStream.PublicPropertiesObjectSerializer());
            SceneSerializers.Add(typeof(ServerData), new BitStream.ServerDataSerializer(this));

            // The static callback delegates are handed to native code once per scene.
            SetRenderLayerHandlerCallbacks(BeginRenderLayerCallback, EndRenderLayerCallback);
			if (createSceneComponents)
			{
				InitSceneComponents();
			}

            // When the application is already running (neither Stopped nor Loading) the scene
            // starts at once instead of waiting for a play-mode change.
            if (playable)
            {
                GameApplication.Instance.PlayModeChanged += new GameApplication.PlayModeChangedDelegate( Instance_PlayModeChanged );
                if (GameApplication.Instance.PlayMode != GameApplication.PlayModeType.Stopped && GameApplication.Instance.PlayMode != GameApplication.PlayModeType.Loading)
                {
                    OnStart();
                }
            }
		}

        /// <summary>
        /// The finalizer passes false, so Disposing does not fire and only the native handle is
        /// released.
        /// </summary>
        ~Scene()
        {
            Dispose2( false );
        }

        public bool AutoBreakAllTemplateInstances { get; set; }

        public GameObject Root { get; private set; }
        public bool Headless { get; private set; }

        /// <summary>
        /// Visibility lives in native code, keyed by Root's native pointer.
        /// </summary>
        public bool Visible
        {
            get
            {
                return IsRootVisible_private( ((INativeReference)Root).Self );
            }
            set
            {
                SetRootVisible_private( ((INativeReference)Root).Self, value );
            }
        }

        #region Scene Components
        /// <summary>
        /// Change this method to remove scene components
        /// </summary>
        private void InitSceneComponents()
        {
            // An existing "Scene Components" child is reused; otherwise the template is added with
            // creation suspended and finished right away, then the global cache is rebuilt.
            sceneComponents = Root.GetChildByName("Scene Components", false);

            if (sceneComponents == null)
            {
                sceneComponents = Root.AddGameObject(BaseTemplate.FromFile("SceneComponents.template"), null, null, null, CreateOptions.SuspendCreate);
                sceneComponents.FinishCreate();
            }

			InitGlobalComponentCache();
        }

		/// <summary>
		/// Same reuse-or-create pattern as scene components, for the level-scoped holder.
		/// </summary>
		private void InitLevelComponents()
		{
			levelComponents = Root.GetChildByName("Level Components", false);

			if (levelComponents == null)
			{
				levelComponents = Root.AddGameObject(BaseTemplate.FromFile("LevelComponents.template"), null, null, null, CreateOptions.SuspendCreate);
				levelComponents.FinishCreate();
			}

			InitGlobalComponentCache();
		}

		public string CurrentLevelPath { get; private set; }
		/// <summary>
		/// Recomputed on each read as the position of CurrentLevelPath in the level list, or -1
		/// when it is not listed.
		/// </summary>
		public int CurrentLevelIndex
		{
			get
			{
				var levelsComponent = GameApplication.Instance.GameDefinition.GetComponent<LevelsComponent>();
				return levelsComponent.Levels.IndexOf(CurrentLevelPath);
			}
		}

		/// <summary>
		/// Every shortcut below performs a GetGlobalComponent lookup on each read.
		/// </summary>
		public GUIComponent GUI { get { return GetGlobalComponent<GUIComponent>(); } }
		public NetworkComponent Network { get { return GetGlobalComponent<NetworkComponent>(); } }
		public TechniqueMapComponent TechniqueMap { get { return GetGlobalComponent<TechniqueMapComponent>(); } }
		public SynchronizationComponent Synchronization { get { return GetGlobalComponent<SynchronizationComponent>(); } }
		public CommanderComponent Commander { get { return GetGlobalComponent<CommanderComponent>(); } }
		public ReplayComponent LevelReplay { get { return GetGlobalComponent<LevelReplayComponent>(); } }
		public RoomClientComponent RoomClient { get { return GetGlobalComponent<RoomClientComponent>(); } }
		public LobbyComponent Lobby { get { return GetGlobalComponent<LobbyComponent>(); } }
		public RoomServerComponent RoomServer { get { return GetGlobalComponent<RoomServerComponent>(); } }
		public GamePortalComponent GamePortal { get { return GetGlobalComponent<GamePortalComponent>(); } }
		public ShadowMapComponent ShadowMapComponent { get { return GetGlobalComponent<ShadowMapComponent>(); } }
		public StaticBatchingComponent StaticBatchingComponent { get { return GetGlobalComponent<StaticBatchingComponent>(); } }
		public PhysicsComponent Physics { get { return GetGlobalComponent<PhysicsComponent>(); } }
		public CRMComponent CRM { get { return GetGlobalComponent<CRMComponent>(); } }
		public SceneCheckSumComponent SceneCheckSum { get { return GetGlobalComponent<SceneCheckSumComponent>(); } }
		/// <summary>
		/// Uses the Ex lookup so a stored subclass is found ahead of an exact match.
		/// </summary>
		public FastChecksumBaseComponent FastSceneCheckSum { get { return GetGlobalComponentEx<FastChecksumBaseComponent>(); } }
		public ColorTableComposerComponent ColorTableComposer { get { return GetGlobalComponent<ColorTableComposerComponent>(); } }
		public TimeLimitedEventsComponent TimeLimitedEvents { get { return GetGlobalComponent<TimeLimitedEventsComponent>(); } }
		public SpriteAtlasComponent SpriteAtlas { get { return GetGlobalComponent<SpriteAtlasComponent>(); } }
		public SocialComponent Social { get { return GetGlobalComponent<SocialComponent>(); } }
		public OfflineStoreBase OfflineStore { get { return GetGlobalComponent<OfflineStoreBase>(); } }
		public NotificationComponent Notification { get { return GetGlobalComponent<NotificationComponent>(); } }
		public FriendsComponent Friends { get { return GetGlobalComponent<FriendsComponent>(); } }
		public MessageComponent Message { get { return GetGlobalComponent<MessageComponent>(); } }
		public QAAutomationComponent QAAutomation { get { return GetGlobalComponent<QAAutomationComponent>(); } }
		public CrossPromoComponent CrossPromo { get { return GetGlobalComponent<CrossPromoComponent>(); } }

		/// <summary>
		/// Tries the exact type, then the first stored value assignable to T in dictionary
		/// enumeration order. With no match, FirstOrDefault yields a default pair whose Value is
		/// null, so the result is null.
		/// </summary>
		public T GetGlobalComponent<T>() where T : Component
		{
			Component component = null;
			if (globalComponents.TryGetValue(typeof(T), out component))
			{
				return (T)component;
			}
			return (T)globalComponents.Where(x => x.Value is T).FirstOrDefault().Value;
		}

		/// <summary>
		/// Prefers a value whose type strictly derives from T; only when none does is a value of T
		/// itself returned.
		/// </summary>
		public T GetGlobalComponentEx<T>() where T : Component
		{
			foreach (var item in globalComponents)
			{
				if (item.Value.GetType().IsSubclassOf(typeof(T)))
				{
					return (T)item.Value;
				}
			}
			return (T)globalComponents.Where(x => x.Value is T).FirstOrDefault().Value;
		}

		/// <summary>
		/// Scene components are read first, so on a type clash the scene-level component wins over
		/// a level component.
		/// </summary>
		private void InitGlobalComponentCache()
		{
			globalComponents.Clear();
			GameObject[] holders = new GameObject[] { sceneComponents, levelComponents };
			foreach (GameObject holder in holders)
			{
				if (holder != null)
				{
					foreach (Component component in holder.Components)
					{
						Type type = component.GetType();
						if (!globalComponents.ContainsKey(type))
						{
							globalComponents[type] = component;
						}
					}
				}
			}
		}

		/// <summary>
		/// Keeps the active caches in step when a component's Active flag toggles.
		/// </summary>
		internal void OnComponentActiveChanged(Component component)
		{
			if (component.Active)
			{
				AddActiveComponent(component);
			}
			else
			{
				RemoveActiveComponent(component);
			}
		}
		#endregion // Scene Components

		#region Main Camera & Listener Functions
		/// <summary>
		/// Each assignment also sets the native active camera; null becomes IntPtr.Zero.
		/// </summary>
		public CameraComponent MainCamera
		{
			get
			{
				return mainCamera;
			}
			set
			{
				mainCamera = value;
				IntPtr cameraPtr = mainCamera != null ? ((INativeReference)mainCamera).Self : IntPtr.Zero;
				SetActiveCamera( cameraPtr );
			}
		}

		public SoundListenerComponent CurrentSoundListener { get; set; }
		#endregion

        #region Non Serializable Renderer Options
        /// <summary>
        /// Signature native code uses to report each layer as it begins and ends rendering.
        /// </summary>
        public delegate void RenderLayerHandlerCallback(int renderLayer);

        /// <summary>
        /// MonoPInvokeCallback marks these static methods as entry points native code can call
        /// through a delegate; they forward to the public static handlers.
        /// </summary>
        [MonoPInvokeCallback( typeof( RenderLayerHandlerCallback ) )]
        private static void BeginRenderLayer(int renderLayer)
        {
            if (OnBeginRenderLayer != null) OnBeginRenderLayer(renderLayer);
        }

        [MonoPInvokeCallback( typeof( RenderLayerHandlerCallback ) )]
        private static void EndRenderLayer(int renderLayer)
        {
            if (OnEndRenderLayer != null) OnEndRenderLayer(renderLayer);
        }

        /// <summary>
        /// Held in static fields so the delegates handed to native code stay reachable as long as
        /// it may call them.
        /// </summary>
        static RenderLayerHandlerCallback BeginRenderLayerCallback = new RenderLayerHandlerCallback(BeginRenderLayer);
        static RenderLayerHandlerCallback EndRenderLayerCallback = new RenderLayerHandlerCallback(EndRenderLayer);

        /// <summary>
        /// Static, so one pair of handlers serves every scene instance.
        /// </summary>
        public static RenderLayerHandlerCallback OnBeginRenderLayer;
        public static RenderLayerHandlerCallback OnEndRenderLayer;
        #endregion

		#region Time Functions
		/// <summary>
		/// Multiplies each Playing frame's delta; Pause sets it to 0, which freezes TotalTime and
		/// therefore the constant frames.
		/// </summary>
		public float TimeSpeed { get; set; }
		public Time TotalTime
		{
			get
			{
				return Time.FromSeconds((float)totalTime);
			}
		}

		/// <summary>
		/// Scaled delta of the last Playing update.
		/// </summary>
		public Time DeltaTime
		{
			get
			{
				return Time.FromSeconds((float)time);
			}
		}

		/// <summary>
		/// One constant frame long; Update converts TotalTime into a count of due constant frames
		/// with it.
		/// </summary>
		public ConstantTime ConstantDeltaTime { get; private set; }
		public int MaxConstantFramesInOneUpdate { get; private set; }
		/// <summary>
		/// A one-update floor on constant frames: Update resets it to 0 and adds back only the part
		/// of the floor that could not run.
		/// </summary>
		public int MinConstantFramesInOneUpdate { get; internal set; }
        public int ConstantFramesInThisUpdate { get; set; }
		/// <summary>
		/// One-shot flag: the next Update adds the seconds of the constant frames it is about to
		/// run to totalTime, then clears it.
		/// </summary>
		public bool EnsureTotalTimeValidity { get; set; }

		[Scriptable]
		public void Pause()
		{
			TimeSpeed = 0;
		}

		[Scriptable]
		public void Unpause()
		{
			TimeSpeed = 1;
		}
		#endregion // Time function

		#region Debug pause
		/// <summary>
		/// Also switches the application to PlayingPaused.
		/// </summary>
		public void PauseNow(ResumeDelegate resumeDelegate)
		{
			pauseNow = true;
			this.resumeDelegate = resumeDelegate;
			GameApplication.Instance.PlayMode = GameApplication.PlayModeType.PlayingPaused;
		}

		/// <summary>
		/// Runs the stored delegate once, then updates the deferred components from a copy; if
		/// anything calls PauseNow again meanwhile, the remaining components go back into
		/// resumeComponents.
		/// </summary>
		public void ResumeNow()
		{
			pauseNow = false;
			if (resumeDelegate != null)
			{
				resumeDelegate();
				resumeDelegate = null;
			}

			List<Component> pendingComponents = new List<Component>();
			pendingComponents.AddRange(resumeComponents);
			resumeComponents.Clear();
			foreach (Component component in pendingComponents.ToArray())
			{
				if (!pauseNow)
					Component.Events.Update(component);
				else
					resumeComponents.Add(component);
			}
		}

		/// <summary>
		/// Drops any pending resume work without updating the deferred components.
		/// </summary>
		public void StopDebugging()
		{
			resumeDelegate = null;
			pauseNow = false;
			resumeComponents.Clear();
		}
		#endregion

		internal void Update(double dt)
		{
			// A visible scene always gets a camera: the first one not on an editor-only object, or
			// else a new "Main Camera" object.
			if (!Headless)
			{
				if (MainCamera == null)
				{
					MainCamera = Root.AllComponents.OfType<CameraComponent>().FirstOrDefault(X => !X.GameObject.EditorOnly);
					if (MainCamera == null)
					{
						MainCamera = Root.AddGameObject(null, null, null, "Main Camera").AddComponent<CameraComponent>();
						MainCamera.SetAsOverriden( "GameObject" );					
						MainCamera.GameObject.SetAsOverriden( "Name" );
					}
				}
			}

			if (GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Playing)
			{
				// Scaled time advances only while Playing.
				time = dt * TimeSpeed;
				totalTime += time;
				
				// The Resume statement should happen only on the debug mode when 
				//   new rpc is added 
				if (pauseNow)
					ResumeNow();
			}

			ConstantFramesInThisUpdate = 0;
			if (GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Playing)
			{
				// Due frames are whole constant frames elapsed minus those already run: with
				// TotalTime 10.5 frames and 8 run, 2 are due. With 9 due and a cap of 4, 4 run now
				// and totalConstantFrames lags, so the other 5 stay due for later updates.
				int totalConstFrames = GameMath.FloorInt(TotalTime / ConstantDeltaTime);
				ConstantFramesInThisUpdate = totalConstFrames - totalConstantFrames;
				if (ConstantFramesInThisUpdate > MaxConstantFramesInOneUpdate)
					ConstantFramesInThisUpdate = MaxConstantFramesInOneUpdate;

				// Deferred components from an earlier pause are discarded before this frame's pass
				// refills the list.
				resumeComponents.Clear();
				GameApplication.Instance.PackManager.Update();
				// Dispatches OnUpdate in scene order through the cache for that method.
				foreach (Component component in EnumerateActiveComponents(componentUpdateMethod))
				{
					if (!pauseNow)
						Component.Events.Update(component);
					else
					{
						resumeComponents.Add(component);
					}
				}

			}
			// The floor applies even outside Playing, but the loop below breaks at once unless the
			// mode is Playing.
			ConstantFramesInThisUpdate = Math.Max(ConstantFramesInThisUpdate, MinConstantFramesInOneUpdate);
			int actualMinConstFramesInOneUpdate = MinConstantFramesInOneUpdate;

			// Snapshot and reset: with a floor of 3, running 5 frames brings the snapshot to 0
			// after 3, so nothing carries; if only one runs before play stops, 2 are added back.
			MinConstantFramesInOneUpdate = 0;
			if (EnsureTotalTimeValidity)
			{
				EnsureTotalTimeValidity = false;
				// Keeps TotalTime in step with the frames about to run, such as frames forced by
				// the floor: 2 forced frames add two frame lengths of seconds.
				totalTime += ConstantDeltaTime.Seconds * ConstantFramesInThisUpdate;
			}

			while (ConstantFramesInThisUpdate > 0)
			{
				if (GameApplication.Instance.PlayMode != GameApplication.PlayModeType.Playing)
					break;

				// SkipConstantUpdateOnly skips the callbacks but the frame still counts as run.
				if (!Synchronization.SkipConstantUpdateOnly)
					ConstantUpdate();

				ConstantFramesInThisUpdate--;
				totalConstantFrames++;

				if (actualMinConstFramesInOneUpdate > 0)
					actualMinConstFramesInOneUpdate --;
			}
			if (actualMinConstFramesInOneUpdate != 0)
			{
				/*
				 * the problem is the following
				 * imagine the computer was paused for a minute
				 * and there is a sounds that has to play at a certain point
				 * that was put in MinConstantFramesInOneUpdate
				 * but because of the pause ConstantFramesInThisUpdate will have a very high value
				 * so the sound would not play
				 * also rpcs may play too soon, this could happen on low-level devices
				 * */
				MinConstantFramesInOneUpdate += actualMinConstFramesInOneUpdate;
			}
			// After constant frames come animations, then OnPostUpdate, then at most one queued
			// load.
			UpdateAnimations();

			PostUpdate();

			ProcessQueuedLoading();
		}
        
        /// <summary>
        /// True only while ConstantUpdate dispatches.
        /// </summary>
        public bool InConstantUpdate { get; internal set; }

		/// <summary>
		/// Advances the commander before the OnConstantUpdate components, in scene order.
		/// </summary>
		private void ConstantUpdate()
		{
			InConstantUpdate = true;
			if ( GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Playing )
			{
                Commander.CommanderUpdate();
                
                foreach (var item in EnumerateActiveComponents(componentConstantUpdateMethod))
				{
					Component.Events.ConstantUpdate(item);
				}
                
			}
			InConstantUpdate = false;
		}
        
		/// <summary>
		/// Only a visible scene that is the application's current scene drives animations; outside
		/// Playing it passes 0 seconds.
		/// </summary>
		private void UpdateAnimations()
		{
			if ( !Headless && (GameApplication.Instance.Scene == this ) )
			{
                if ( GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Playing )
                {
                    GameApplication.Instance.UpdateAnimations(DeltaTime.Seconds);
                }
                else
                {
                    GameApplication.Instance.UpdateAnimations(0);
                }
			}
		}

		/// <summary>
		/// Dispatches OnPostUpdate in scene order, only while Playing.
		/// </summary>
		private void PostUpdate()
		{
            if (GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Playing)
			{
				foreach (var item in EnumerateActiveComponents(componentPostUpdateMethod))
				{
					Component.Events.PostUpdate(item);
				}
			}
		}

		#region Collision functions
		/// <summary>
		/// Tests every active ICollider against the line, filtered by layer mask.
		/// </summary>
		public PhysicsComponent.SceneCollisionResult CollideWithLine(Line3 line, int layerMask = PhysicsComponent.AllLayersMask)
		{
			IEnumerable<ICollider> colliders = EnumerateActiveComponents<ICollider>();
			return PhysicsComponent.CollideObjectsWithLine(colliders, line, layerMask);
		}

		/// <summary>
		/// Returns the first hit, in the order CollideAllObjectsWithLine yields them, within
		/// maxDist of Start. Start (0,0,0), End (2,0,0), maxDist 3: maxProjection is 6, and a hit
		/// at x = 2.5 projects to 5, so it is kept. Hits behind Start project negative and are
		/// skipped; with none kept, a result with Collided false is returned.
		/// </summary>
		public PhysicsComponent.SceneCollisionResult CollideWithLine(Line3 line, float maxDist, int layerMask = PhysicsComponent.AllLayersMask)
		{
			Vector3 direction = line.End - line.Start;
			float maxProjection = maxDist * (float)Math.Sqrt(direction.Dot(direction));
			IEnumerable<ICollider> colliders = EnumerateActiveComponents<ICollider>();
			foreach (PhysicsComponent.SceneCollisionResult result in PhysicsComponent.CollideAllObjectsWithLine(colliders, line, layerMask))
			{
				Vector3 offset = result.CollisionResult.CollisionPoint - line.Start;
				float projection = direction.Dot(offset);
				// The dot product scales with both segment length and distance, so it is compared
				// to maxDist times the segment length.
				if (projection >= 0 && projection <= maxProjection)
				{
					return result;
				}
			}
			return new PhysicsComponent.SceneCollisionResult { Collider = null, CollisionResult = new CollisionResult { Collided = false } };
		}

		/// <summary>
		/// Returns every hit, not just the first.
		/// </summary>
		public IEnumerable<PhysicsComponent.SceneCollisionResult> CollideAllWithLine(Line3 line, int layerMask)
		{
			IEnumerable<ICollider> colliders = EnumerateActiveComponents<ICollider>();
			return PhysicsComponent.CollideAllObjectsWithLine(colliders, line, layerMask);
		}

		/// <summary>
		/// Runs the center-weighted intersection over the active colliders.
		/// </summary>
		public PhysicsComponent.SceneCollisionResult LineIntersectCenterWeighted(Line3 line, int layerMask = PhysicsComponent.AllLayersMask)
		{
			IEnumerable<ICollider> colliders = EnumerateActiveComponents<ICollider>();
			return PhysicsComponent.LineIntersectCenterWeighted(colliders, line, layerMask);
		}
		#endregion

		#region createObject functions
		/// <summary>
		/// Creates an object in this scene with no parent.
		/// </summary>
		public GameObject CreateObject(BaseTemplate template = null, string name = null, Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None)
		{
			return GameObject.Create(this, template, null, name, position, rotation, options);
		}

		public GameObject CreateObjectFromFile(string path, string name = null)
		{
			return GameObject.CreateFromFile(this, path, null, name);
		}

		public GameObject CreateObjectFromStream(Stream stream, string name = null)
		{
			return GameObject.CreateFromStream(this, stream, null, name);
		}
		#endregion

		/// <summary>
		/// Each In* flag is true while its Begin/End counter is nonzero.
		/// </summary>
		public bool InCreate { get { return inCreate != 0; } }
		internal void BeginCreate() { inCreate++; }
		internal void EndCreate() { inCreate--; }

		public bool InDestroy { get { return inDestroy != 0; } }
		internal void BeginDestroy() { inDestroy++; }
		internal void EndDestroy() { inDestroy--; }

		public bool InPostStart { get { return inPostStart != 0; } }
		internal void BeginPostStart() { inPostStart++; }
		internal void EndPostStart() { inPostStart--; }

		public bool InStart { get { return inStart != 0; } }
		internal void BeginStart() { inStart++; }
		internal void EndStart() { inStart--; }

		public bool InStop { get { return inStop != 0; } }
		internal void BeginStop() { inStop++; }
		internal void EndStop() { inStop--; }

		/// <summary>
		/// Native handle: zero before ConstructNative and after CloseHandle.
		/// </summary>
		[DoNotSerialize]
        IntPtr INativeReference.Self { get { return self; } }
        [DoNotSerialize]
        protected IntPtr self = IntPtr.Zero;
        /// <summary>
        /// Raised only by Dispose2(true); the constructor attaches Scene_Disposing to it.
        /// </summary>
        protected event Action Disposing;

        protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}

		/// <summary>
		/// Zeroing the handle means a second call never destroys the native scene twice.
		/// </summary>
		private void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				Scene_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		/// <summary>
		/// SuppressFinalize prevents the finalizer from running after an explicit dispose.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose2( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Public entry to the explicit IDisposable implementation.
		/// </summary>
		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		/// <summary>
		/// Managed teardown through Disposing happens only when disposing is true; the native
		/// handle is closed either way, and the disposed flag stops repeat work.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
            if (!disposed)
            {
                if (disposing)
                {
                    if (Disposing != null)
                    {
                        Disposing();
                    }
                }
                CloseHandle();
                disposed = true;
            }
		}

		/// <summary>
		/// Called from the base constructor, so an override runs before a derived class's
		/// constructor body.
		/// </summary>
		protected virtual void ConstructNative()
        {
            InitSelf(Scene_Construct());
        }
		
        /// <summary>
        /// Native entry points use cdecl.
        /// </summary>
        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void Scene_Destruct(IntPtr self);
		
        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern IntPtr Scene_Construct();

        /// <summary>
        /// Passes this scene's handle with the camera pointer; IntPtr.Zero clears it.
        /// </summary>
        public void SetActiveCamera(IntPtr camera)
        {
            Scene_SetActiveCamera( ((INativeReference)this).Self, camera );
        }

        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void Scene_SetActiveCamera(IntPtr self, IntPtr camera);

        protected void SetRootVisible_private(IntPtr gameObject, bool value)
        {
            Scene_SetRootVisible_private( ((INativeReference)this).Self, gameObject, value );
        }

        protected bool IsRootVisible_private(IntPtr gameObject)
        {
            return Scene_IsRootVisible_private( ((INativeReference)this).Self, gameObject );
        }

        /// <summary>
        /// The U1 attributes marshal bool as a single byte to match the native signatures.
        /// </summary>
        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void Scene_SetRootVisible_private(IntPtr self, IntPtr gameObject, [MarshalAs(UnmanagedType.U1)] bool value);

        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool Scene_IsRootVisible_private(IntPtr self, IntPtr gameObject);

        /// <summary>
        /// Registers both render-layer callbacks with the native scene; the constructor passes the
        /// static forwarders.
        /// </summary>
        public void SetRenderLayerHandlerCallbacks(RenderLayerHandlerCallback onBeginRenderLayerCallback, RenderLayerHandlerCallback onEndRenderLayerCallback)
        {
            Scene_SetRenderLayerHandlerCallbacks( ((INativeReference)this).Self, onBeginRenderLayerCallback, onEndRenderLayerCallback );
        }

        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void Scene_SetRenderLayerHandlerCallbacks(IntPtr self, RenderLayerHandlerCallback onBeginRenderLayerCallback, RenderLayerHandlerCallback onEndRenderLayerCallback);

        /// <summary>
        /// Stored natively; each read and write crosses into native code.
        /// </summary>
        public bool TransparentBatchingEnable
        {
            get
            {
                return Scene_GetTransparentBatchingEnable( ((INativeReference)this).Self );
            }
            set
            {
                Scene_SetTransparentBatchingEnable( ((INativeReference)this).Self, value );
            }
        }

        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool Scene_GetTransparentBatchingEnable(IntPtr self);

        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void Scene_SetTransparentBatchingEnable(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool enable);

        #region Misc Functions

        /// <summary>
        /// Each helper below forwards its value straight to the native scene handle.
        /// </summary>
        public void setCurrentPath(string path) { Scene_setCurrentPath(((INativeReference)this).Self, path); }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Scene_setCurrentPath(IntPtr self, string path);

        public void storeProfileTutorial([MarshalAs(UnmanagedType.U1)] bool tutorial) { Scene_storeProfileTutorial(((INativeReference)this).Self, tutorial); }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Scene_storeProfileTutorial(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool tutorial);

        public void storeCurrentPhase(int currentBattlePhase) { Scene_storeCurrentPhase(((INativeReference)this).Self, currentBattlePhase); }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Scene_storeCurrentPhase(IntPtr self, int currentBattlePhase);

        public void isLoadingScene([MarshalAs(UnmanagedType.U1)] bool isLoading) { Scene_isLoadingScene(((INativeReference)this).Self, isLoading); }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Scene_isLoadingScene(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool isLoading);

        public void isMessageDisplayed([MarshalAs(UnmanagedType.U1)] bool isDisplayed) { Scene_isMessageDisplayed(((INativeReference)this).Self, isDisplayed); }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Scene_isMessageDisplayed(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool isDisplayed);
        #endregion // Misc Functions
	}
}
