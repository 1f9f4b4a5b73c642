/*
 * Managed half of the game application, paired with a native object created through the
 * "nativeengine" library and reached through the `self` handle. The constructor works in a fixed
 * order: it fixes the culture and logging, finds the root and data paths, and builds the native
 * object with static callback delegates. Only then can the native-backed properties work; after
 * that it loads the game definition, creates the scenes, starts optional services and, when
 * standalone, loads the first level. The native side then calls `_UpdateScene` each frame. That
 * call polls any background loading task, replays background and foreground interrupts that were
 * queued while not playing, and updates each scene. Dispose raises `Disposing`, which tears down
 * the scenes and game definition, and then releases the native handle.
 */
using Ixtarex.Collections;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using AbsolutePath = System.String;
#pragma warning disable 1591

namespace Ixtarex.Engine
{
    /// <summary>
    /// Exposes its native pointer through `INativeReference.Self`. Every wrapper below passes that
    /// pointer as the first argument to its native entry point.
    /// </summary>
    public class GameApplication : IGame, IDisposable, INativeReference
    {
        public bool UserBanned;
        public bool fromBattle;
        public bool surrenderDefendPvpDuel;

        /// <summary>
        /// Start-up options for the constructor, usually built by `FromString`. Fields that are not
        /// set stay null, false or zero, and the constructor treats those as "option off".
        /// </summary>
        public struct Arguments
        {
            /// <summary>
            /// Level path loaded at start-up when running standalone. When null or empty, the first
            /// level listed in the game definition is used instead.
            /// </summary>
            public String Scene;
            public String ReplayFile;

            /// <summary>
            /// Passed unchanged to the native constructor together with the root and data paths.
            /// </summary>
            public String Credential;
            public String ClientID;
            public String DataCenter;
            public String SetupFile;
            public String BotHostName;
            public String InvalidRPCCommand;
            /// <summary>
            /// Null or empty enables every log category. Otherwise the string is handed to
            /// `Log.SetLogCategoryFilter`.
            /// </summary>
            public String LogCategoryFilter;
            public int LivePVPRoomMatcher;
            public bool LocalPVPServer;
            public String LocalPVPServerIP;
            public bool UseMinimalPerformance;
            /// <summary>
            /// When set, the constructor starts `ServerManager` on `Port` before any scene exists.
            /// </summary>
            public bool Server;
            /// <summary>
            /// Headless scenes are created with this flag. It also selects `HeadlessFramerateLimit`
            /// over `FramerateLimit` when the play mode changes.
            /// </summary>
            public bool Headless;
            public bool Watchdog;
            public bool AutoMake;
            /// <summary>
            /// When set, the PVP setup file is not read from `Args` and an empty path is passed to
            /// the server.
            /// </summary>
            public bool LocalServer;
            /// <summary>
            /// Forwarded to the `DownloadableContent` constructor. That object is only created when
            /// neither `Headless` nor `AutoMake` is set.
            /// </summary>
            public bool ListFileOpen;

            public ClientMode ClientMode;

            public int? LocalPort;

            /// <summary>
            /// An explicit `LocalPort` always wins. Otherwise the default depends on
            /// `LocalPVPServer`: with `LocalPort` null and `LocalPVPServer` true, the result is
            /// `ServerManager.DefaultPVPLocalPort`.
            /// </summary>
            public int Port { get { return LocalPort != null ? LocalPort.Value : (LocalPVPServer ? ServerManager.DefaultPVPLocalPort : ServerManager.DefaultLocalPort); } }

            public bool Tunneling;
            public String LocalServerIp;

            /// <summary>
            /// Offline together with standalone and non-headless keeps template saving allowed.
            /// Online standalone non-headless runs force `AutoBreakAllTemplateInstances`.
            /// </summary>
            public bool Offline;

            public bool DisableSaveTemplate;
            public bool HQVersion;
            /// <summary>
            /// Positional arguments. In server mode the constructor reads index 1 as the PVP setup
            /// file when there are at least two entries.
            /// </summary>
            public String[] Args;

            /// <summary>
            /// Delegates all parsing to `ApplicationArguments.Parse`, which fills the fields of a
            /// new `Arguments` value from the string.
            /// </summary>
            public static Arguments FromString(string arguments)
            {
                return ApplicationArguments.Parse<Arguments>(arguments);
            }
        }

        /// <summary>
        /// Set by the constructor right after the native object exists, and cleared by `Destroy`.
        /// The static helpers and native callbacks below dereference it, so they need a live
        /// instance.
        /// </summary>
        public static GameApplication Instance { get; private set; }

        /// <summary>
        /// Shared generator for non-deterministic client-side picks (debug tools); not for simulation.
        /// </summary>
        public static System.Random RandomNumberGenerator = new System.Random();

        /// <summary>
        /// The first entry of `Scenes`, or null when the list is empty. The constructor adds one
        /// scene, so after construction this is the main scene until `Scenes` is changed.
        /// </summary>
        public Scene Scene { get { return Scenes.Count > 0 ? Scenes[0] : null; } }
        public Scene GameDefinitionScene { get; private set; }
        public Scene ExampleInstancesScene { get; private set; }
        public Scene HierarchyTemplateScene { get; private set; }

        public GameObject GameDefinition { get; private set; }

        public AbsolutePath RootPath { get; private set; }
        /// <summary>
        /// Always the first entry of `DataPathInfos`. The constructor adds exactly one entry,
        /// `RootPath/Data`.
        /// </summary>
        public AbsolutePath DataPath { get { return DataPathInfos[0].DataPath; } }

        public List<DataPathInfo> DataPathInfos { get; private set; }

        /// <summary>
        /// Projects the data paths in list order. The constructor joins them with ';' into a single
        /// string for the native constructor.
        /// </summary>
        public IEnumerable<AbsolutePath> DataPaths { get { return DataPathInfos.Select(x => x.DataPath); } }

        public Arguments Args { get; private set; }

        /// <summary>
        /// Reads the `GameDefinitionComponent` of the loaded game definition. When no `.game` file
        /// exists, `LoadGameDefinition` fills it with the root folder name.
        /// </summary>
        public string GameName { get { return GameDefinition.GetComponent<GameDefinitionComponent>().GameName; } }

        /// <summary>
        /// The native side returns a plain int, which is cast straight to `ReachabilityStatus`.
        /// </summary>
        public ReachabilityStatus GetReachabilityStatus()
        {
            return (ReachabilityStatus)GetReachabilityStatus_private();
        }

        /// <summary>
        /// One data directory plus whether it should be file-watched. The watcher flag defaults to
        /// true.
        /// </summary>
        public class DataPathInfo
        {
            public AbsolutePath DataPath { get; private set; }
            public bool UseFileWatcher { get; private set; }

            public DataPathInfo(AbsolutePath path, bool useFileWatcher = true)
            {
                DataPath = path;
                UseFileWatcher = useFileWatcher;
            }
        }

        /// <summary>
        /// Fallback used by `ShowLoadingMenuInScene` when the scene has no
        /// `LoadingParametersComponent`.
        /// </summary>
        public LoadingParameters DefaultGameLoadingParameters
        {
            get
            {
                return GameDefinition.GetComponent<GameDefinitionComponent>().DefaultLoadingParameters;
            }
        }

        public PlatformId GetPlatformId()
        {
            return (PlatformId)GetPlatformId_private();
        }

        /// <summary>
        /// Relative to the current instance's `DataPath`. This requires `Instance` to be set.
        /// </summary>
        public static AbsolutePath GetRelativeToDataPath(AbsolutePath absolutePath)
        {
            return MorePath.GetRelative(absolutePath, Instance.DataPath);
        }

        /// <summary>
        /// Uses `Path.Combine`, so an already rooted argument is returned unchanged rather than
        /// appended to `DataPath`.
        /// </summary>
        public static AbsolutePath GetAbsolutePath(string relativeToDataPath)
        {
            return Path.Combine(Instance.DataPath, relativeToDataPath);
        }

        public event ItemEventHandler<Scene> SceneAdded;
        public event ItemEventHandler<Scene> SceneRemoved;

        /// <summary>
        /// The private constructor also assigns `Instance`, so the returned object becomes the
        /// global instance.
        /// </summary>
        public static GameApplication Create(Arguments arguments)
        {
            return new GameApplication(arguments);
        }

        /// <summary>
        /// Does nothing when no instance exists. Otherwise it disposes the instance (running the
        /// `Disposing` teardown) and clears `Instance`.
        /// </summary>
        public static void Destroy()
        {
            if (Instance != null)
            {
                Instance.Dispose();
                Instance = null;
            }
        }

        /// <summary>
        /// Subscribed to `Disposing` at the end of the constructor, so it runs only on an explicit
        /// `Dispose`, never from the finalizer.
        /// </summary>
        void GameApplication_Disposing()
        {
            if (Args.Watchdog)
                Watchdog.Start();

            // Detaches the sequence system from this object first, before scenes and objects are
            // torn down.
            Sequence.GameInterface = null;

            // The scenes are copied before `Clear` so each one can still be disposed after the
            // list is emptied.
            var scenes = Scenes.ToArray();
            Scenes.Clear();
            foreach (var scene in scenes)
                scene.Dispose();

            // The game definition object lives in `GameDefinitionScene`, so it is destroyed here
            // before that scene is disposed below.
            if (GameDefinition != null)
            {
                GameDefinition.Destroy();
                GameDefinition = null;
            }

            if (postProcessManager != null)
            {
                postProcessManager.Dispose();
                postProcessManager = null;
            }

            // The helper scenes go last, followed by the removal of all base templates.
            HierarchyTemplateScene.Dispose();
            ExampleInstancesScene.Dispose();
            GameDefinitionScene.Dispose();
            BaseTemplate.RemoveAll();
        }

        /// <summary>
        /// Callback registered with the native logger. It forwards each native message to the
        /// matching managed `Log` level under a category built from the native name. Levels not
        /// listed in the switch are dropped.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(Logger.LogFunction))]
        static void NativeLog(Logger.LogLevel logLevel, string category, string log)
        {
            switch (logLevel)
            {
                case Logger.LogLevel.Fatal:
                    // The native text goes in as an argument to the "{0}" pattern, so braces
                    // inside the message are not read as format placeholders.
                    Log.Fatal("{0}", new LogCategory(category), log);
                    break;
                case Logger.LogLevel.Error:
                    Log.Error("{0}", new LogCategory(category), log);
                    break;
                case Logger.LogLevel.Warning:
                    Log.Warning("{0}", new LogCategory(category), log);
                    break;
                case Logger.LogLevel.Info:
                    Log.Info("{0}", new LogCategory(category), log);
                    break;
                case Logger.LogLevel.Debug:
                    Log.Debug("{0}", new LogCategory(category), log);
                    break;
            }
        }

        /// <summary>
        /// Each add or remove is forwarded by the handlers wired in the constructor to `SceneAdded`
        /// and `SceneRemoved`.
        /// </summary>
        public ObservableList<Scene> Scenes = new ObservableList<Scene>();

        /// <summary>
        /// Kept in a static field so the delegate stays reachable for as long as the native logger
        /// holds its function pointer.
        /// </summary>
        static Logger.LogFunction NativeLogDelegate = new Logger.LogFunction(NativeLog);

        /// <summary>
        /// The order of these steps matters. Everything from `DownloadProgress`, `PlayMode` and the
        /// loading wrappers onward calls into the native object, so `ConstructNative` must run
        /// before them.
        /// </summary>
        GameApplication(Arguments arguments)
        {
            // Makes invariant culture the default for threads created from now on, so number and
            // date formatting in them does not follow the machine locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

            // Registered first so native messages emitted during construction already reach the
            // managed log.
            Logger.SetLogFunction(NativeLogDelegate);

            Sequence.GameInterface = this;
            Args = arguments;

            totalTime = 0;

            if (String.IsNullOrEmpty(Args.LogCategoryFilter))
                Log.EnableAllLogCategoryFilter();
            else
                Log.SetLogCategoryFilter(Args.LogCategoryFilter);

            // `FindRootPath` returns null when no folder containing `Data` is found, and
            // `Path.Combine` then throws, ending construction.
            RootPath = FindRootPath();
            DataPathInfos = new List<DataPathInfo>();
            DataPathInfos.Add(new DataPathInfo(Path.Combine(RootPath, "Data")));

            // With a single entry this is just that path; several entries would come out as "a;b".
            AbsolutePath dataPathsString = String.Join(";", DataPaths.ToArray());

            ConstructNative(_UpdateSceneDelegate, _OnEnterBackgroundDelegate, _OnEnterForegroundDelegate, RootPath, dataPathsString, Args.Credential, Args.UseMinimalPerformance);

            // Published before the game definition and scenes are created, so code reached from
            // them can use `GameApplication.Instance`.
            Instance = this;

            AutoMake = arguments.AutoMake;

            // Must run after `RootPath` is set, because the fallback definition takes its name
            // from the root folder.
            LoadGameDefinition();

            ExampleInstancesScene = new Scene(true, false, true);
            HierarchyTemplateScene = new Scene(arguments.Headless, false, true);
            // Resets the native progress string; `UpdateScene` clears it the same way after each
            // loading task.
            DownloadProgress = "";

            // Headless and `AutoMake` runs leave `DownloadableContent` null.
            if (!arguments.Headless && !arguments.AutoMake)
            {
                DownloadableContent = new DownloadableContent(arguments.ListFileOpen);
            }

            PackManager = new PackManager();

            // Hooks the native post-process begin and end notifications to the static forwarders,
            // which raise `BeginPostProcess` and `EndPostProcess`.
            SetOnBeginPostProcess_private(_OnBeginPostProcessDelegate);
            SetOnEndPostProcess_private(_OnEndPostProcessDelegate);

            // Attached before any play mode change made during start-up, so `FramerateLimit`
            // follows every later transition.
            PlayModeChanged += GameApplication_PlayModeChanged;

            if (Args.Server)
            {
                // For example, with `Args` {"game", "pvp.setup"} and `LocalServer` false the setup
                // file is "pvp.setup"; with `LocalServer` true or only one argument it is "".
                var pvpSetupFile = (!Args.LocalServer && Args.Args.Length > 1 ? Args.Args[1] : "");

                ServerManager.StartServer(pvpSetupFile, Args.Port, Args.Tunneling);
            }

            VoxManager.Init();

            if (Args.Watchdog)
                Watchdog.Start();

            // The handlers are attached before the first scene is added, so that add already goes
            // through the forwarding to `SceneAdded`.
            Scenes.ItemAdded += scenes_ItemAdded;
            Scenes.ItemRemoved += scenes_ItemRemoved;
            // This scene becomes `Scene`, the main scene updated each frame and used by the
            // loading menu code.
            Scenes.Add(new Scene(arguments.Headless, true, true));

            bool disableSaveTemplate = arguments.DisableSaveTemplate;
            
            // Standalone, non-headless, online runs always disable template saving, whatever
            // `DisableSaveTemplate` says.
            if (MainLoop.IsStandalone && !arguments.Headless && !arguments.Offline)
                disableSaveTemplate = true;

            if (disableSaveTemplate)
                Scene.AutoBreakAllTemplateInstances = true;

            TalrolinStream.Exists("game_object");

            // Subscribed only after all the objects the teardown disposes have been created.
            Disposing += GameApplication_Disposing;
            
            if (MainLoop.IsStandalone)
            {
                String scenePath = null;

                // An explicit scene argument also adds the download group variant to the pack
                // search path before the level is loaded.
                if (!String.IsNullOrEmpty(arguments.Scene))
                {
                    PackManager.AddGroupToSearchPath(PackManager.DownloadGroupVariant);
                    scenePath = arguments.Scene;
                }
                else if (GameDefinition != null)
                {
                    var levelsComponent = GameDefinition.GetComponent<LevelsComponent>();

                    // Falls back to the first level listed in the game definition when no scene
                    // argument was given.
                    if (levelsComponent != null && levelsComponent.Levels != null && levelsComponent.Levels.Any())
                        scenePath = levelsComponent.Levels.FirstOrDefault();
                }

                // With no path from either source, a new empty level is created instead of loading
                // a file.
                if (String.IsNullOrEmpty(scenePath))
                    Scene.CreateNewLevel(false);
                else
                    Scene.LoadLevelFromFile(scenePath, false);
                
                // A load that left the mode at `Loading` is kept, so `UpdateScene` finishes it and
                // restores `playModeAfterLoading`; any other mode is switched to `Playing`.
                if (PlayMode != PlayModeType.Loading)
                    PlayMode = PlayModeType.Playing;
            }

            // Created last. `PrepareLoadingMenuCapture` reads its `CustomRenderTargetSize3D`.
            postProcessManager = new PostProcessManager();
            AnonymousSharingMgr = new AnonymousSharingMgr();

        }

        /// <summary>
        /// Selects the framerate cap from the game definition settings. `Loading` uses the loading
        /// limit; every other mode uses the headless or normal limit depending on the main scene.
        /// </summary>
        void GameApplication_PlayModeChanged(object sender, PlayModeChangedEventArgs e)
        {
            var settings = GameDefinition.GetComponent<GameDefinitionComponent>();

            if (e.PlayMode == PlayModeType.Loading)
                FramerateLimit = settings.LoadingFramerateLimit;
            else
                FramerateLimit = Scene.Headless ? settings.HeadlessFramerateLimit : settings.FramerateLimit;
        }

        /// <summary>
        /// Re-raises the list event with this application as sender; nothing happens when there are
        /// no subscribers.
        /// </summary>
        void scenes_ItemAdded(IndexedListItemArgs<Scene> e)
        {
            if (SceneAdded != null)
                SceneAdded(this, new ItemEventArgs<Scene>(e.Item));
        }

        void scenes_ItemRemoved(IndexedListItemArgs<Scene> e)
        {
            if (SceneRemoved != null)
                SceneRemoved(this, new ItemEventArgs<Scene>(e.Item));
        }

        /// <summary>
        /// Can be called again to reload: any existing definition object is destroyed first, and
        /// the definition scene is created only once and reused.
        /// </summary>
        public void LoadGameDefinition()
        {
            if (GameDefinition != null)
                GameDefinition.Destroy();

            if (GameDefinitionScene == null)
                GameDefinitionScene = new Scene(true, false, true);

            // Takes the first `*.game` entry enumerated by `TalrolinStream` and strips its leading
            // '/'. No match yields "", which selects the fallback branch.
            var gamePath = (TalrolinStream.EnumerateFiles("", "*.game", false).FirstOrDefault() ?? "").TrimStart('/');

            if (String.IsNullOrEmpty(gamePath))
            {
                // Builds a minimal definition named "Game". For a root of C:\Games\Foo the game
                // name becomes "Foo", with an empty `LevelsComponent`.
                GameDefinition = GameDefinitionScene.CreateObject(null, "Game");
                GameDefinition.AddComponent<GameDefinitionComponent>().GameName = Path.GetFileName(RootPath);
                GameDefinition.AddComponent<LevelsComponent>();
            }
            else
            {
                GameDefinition = GameObject.CreateFromFile(GameDefinitionScene, gamePath);
                // A definition loaded from a template file has its top-level template link broken,
                // so it stands as its own object in the definition scene.
                if (GameDefinition.TemplateInstance != null)
                    GameDefinition.TemplateInstance.BreakTopLevelTemplate(true);
            }

            GameDefinition.IsSceneRoot = true;
        }

        /// <summary>
        /// Looks in `DataPath` on disk rather than through `TalrolinStream`. An existing `.game`
        /// file is overwritten; otherwise a new file named after `GameName` is made, for example
        /// DataPath/Foo.game.
        /// </summary>
        public void SaveGameDefinition()
        {
            var gamePath = Directory.GetFiles(DataPath, "*.game").FirstOrDefault();

            if (String.IsNullOrEmpty(gamePath))
                gamePath = Path.Combine(DataPath, GameName + ".game");
            
            Template.FromGameObjectRoot(GameDefinition).Save(gamePath);
        }

        LoadingParameters loadingParameters = new LoadingParameters();

        /// <summary>
        /// Setting this pushes the menu name to the native side and raises `LoadingMenuChanged`
        /// only when it differs from the current native value. The parameter object itself is
        /// always replaced.
        /// </summary>
        public LoadingParameters LoadingParameters
        {
            get
            {
                return loadingParameters;
            }
            set
            {
                loadingParameters = value;
                if (loadingParameters.Menu != LoadingMenu_private)
                {
                    LoadingMenu_private = loadingParameters.Menu;
                    if (LoadingMenuChanged != null)
                        LoadingMenuChanged(this, null);
                }
            }
        }

        public event EventHandler LoadingMenuChanged;

        /// <summary>
        /// The time spent so far is committed to the old state before the native state changes, so
        /// each interval is counted under the state that was active during it.
        /// </summary>
        public int LoadingState
        {
            get
            {
                return LoadingState_private;
            }
            set
            {
                CommitCurrentLoadingStateTime();
                LoadingState_private = value;
            }
        }

        /// <summary>
        /// Searches every component under the scene root and returns the first
        /// `LoadingMenuComponent`, or null when there is none.
        /// </summary>
        public static LoadingMenuComponent FindLoadingMenu(Scene scene)
        {
            return scene.Root.AllComponents.OfType<LoadingMenuComponent>().FirstOrDefault();
        }

        /// <summary>
        /// True means the next `StartLoadingTask` must reset the native loading menu and take a
        /// fresh capture itself. `ShowLoadingMenuInScene` clears it; hiding the menu and finishing
        /// a load set it again.
        /// </summary>
        bool loadingMenuNeedsInitialization = true;

        /// <summary>
        /// Chooses the loading parameters from the scene's global `LoadingParametersComponent`,
        /// falling back to the game defaults. It then resets the native menu, optionally captures
        /// the screen and starts loading-state timing via `IsInLoadingMenu`.
        /// </summary>
        public void ShowLoadingMenuInScene(Scene scene)
        {
            var parameters = scene.GetGlobalComponent<LoadingParametersComponent>();

            if (parameters != null)
                LoadingParameters = parameters.Parameters; 
            else
                LoadingParameters = Instance.DefaultGameLoadingParameters;

            ResetLoadingMenu_private();

            if (LoadingParameters.NeedsCapture)
                PrepareLoadingMenuCapture();

            loadingMenuNeedsInitialization = false;
            IsInLoadingMenu = true;

            var loadingMenu = FindLoadingMenu(scene);

            // When the scene has no loading menu yet, one is added on a new "Loading" object.
            // `CanSave` false keeps that object out of saved levels.
            if (loadingMenu == null)
            {
                loadingMenu = scene.Root.AddGameObject(name: "Loading").AddComponent<LoadingMenuComponent>();
                loadingMenu.GameObject.CanSave = false;
            }

            loadingMenu.Enabled = true;
        }

        /// <summary>
        /// Only disables the menu component and does not remove it. Leaving the loading menu
        /// commits the last timing interval and raises the finished events.
        /// </summary>
        public void HideLoadingMenuInScene(Scene scene)
        {
            var loadingMenu = FindLoadingMenu(scene);

            if (loadingMenu != null)
                loadingMenu.Enabled = false;

            loadingMenuNeedsInitialization = true;
            IsInLoadingMenu = false;
        }

        bool isInLoadingMenu = false;

        /// <summary>
        /// Only real transitions act. Entering starts a fresh timing dictionary and clock; leaving
        /// commits the final interval and hands the dictionary to both finished events.
        /// </summary>
        public bool IsInLoadingMenu
        {
            get
            {
                return isInLoadingMenu;
            }
            private set
            {
                if (isInLoadingMenu != value)
                {
                    if (value)
                    {
                        loadingTimesByState = new Dictionary<int, TimeSpan>();
                        loadingStateStartTime = DateTime.UtcNow;
                    }
                    else
                    {
                        // Committed while `isInLoadingMenu` is still true, because
                        // `CommitCurrentLoadingStateTime` does nothing once the flag is false.
                        CommitCurrentLoadingStateTime();
                    }

                    isInLoadingMenu = value;

                    if (isInLoadingMenu)
                    {
                        if (LoadingMenuStarted != null)
                            LoadingMenuStarted(this, null);
                    }
                    else
                    {
                        if (LoadingMenuFinished != null)
                            LoadingMenuFinished(this, loadingTimesByState);

                        if (LoadingMenuFinished_HACK != null)
                            LoadingMenuFinished_HACK(this, loadingTimesByState);
                    }
                }
            }
        }
    
        public event EventHandler<Dictionary<int, TimeSpan>> LoadingMenuFinished_HACK;

        /// <summary>
        /// Raises only `LoadingMenuFinished_HACK` with the current timings, without leaving the
        /// loading menu or committing time. The dictionary is null if the menu was never entered.
        /// </summary>
        public void ForceEndLoading()
        {
            if (LoadingMenuFinished_HACK != null)
                LoadingMenuFinished_HACK(this, loadingTimesByState);
        }

        public event EventHandler LoadingMenuStarted;
        public event EventHandler<Dictionary<int, TimeSpan>> LoadingMenuFinished;

        /// <summary>
        /// Keyed by the native loading state value, holding the total time spent in each state
        /// during the current loading menu session.
        /// </summary>
        Dictionary<int, TimeSpan> loadingTimesByState;
        DateTime loadingStateStartTime;

        /// <summary>
        /// Adds the time since the last commit to the current state and restarts the clock. For
        /// example: enter at 0 s in state 1, set state 2 at 3 s, leave at 5 s, and the result is
        /// {1: 3 s, 2: 2 s}. Returning to a state adds to its total.
        /// </summary>
        void CommitCurrentLoadingStateTime()
        {
            if (isInLoadingMenu)
            {
                var currentTime = DateTime.UtcNow;
                var index = LoadingState_private;

                if (!loadingTimesByState.ContainsKey(index))
                    loadingTimesByState.Add(index, TimeSpan.Zero);

                loadingTimesByState[index] += currentTime - loadingStateStartTime;
                loadingStateStartTime = currentTime;
            }
        }

        /// <summary>
        /// Created lazily by `PrepareLoadingMenuCapture` and reused until `UpdateScene` disposes it
        /// when a loading task completes.
        /// </summary>
        RenderTarget screenCaptureRenderTarget;

        public void PrepareLoadingMenuCapture()
        {
            if (screenCaptureRenderTarget == null)
            {
                int width = RenderTarget.ScreenRenderTarget.Width;
                int height = RenderTarget.ScreenRenderTarget.Height;

                // The capture target follows the 3D render scale: a 1920x1080 screen at 0.5 gives
                // 960x540, with fractions truncated by the int cast.
                if (postProcessManager.CustomRenderTargetSize3D != 1)
                {
                    width = (int)(width * postProcessManager.CustomRenderTargetSize3D);
                    height = (int)(height * postProcessManager.CustomRenderTargetSize3D);
                }

                screenCaptureRenderTarget = new RenderTarget(width, height, PixelFormat.R8G8B8A8, DepthFormat.Depth24Stencil8, false);
            }

            // Copies the current screen into the target, then publishes its color texture to the
            // native side.
            CaptureScreen(screenCaptureRenderTarget.Handle);

            UpdateScreenCaptureGlobalParameter(screenCaptureRenderTarget.ColorTexture.Handle);
        }

        Task loadingTask;
        Action loadingFinished;
        /// <summary>
        /// `totalTime` sums the `dt` of every frame that reached the scene updates; `time` holds
        /// the last such `dt`.
        /// </summary>
        double totalTime, time;

        /// <summary>
        /// Runs `task` on the thread pool while the loading menu is shown. `UpdateScene` polls for
        /// completion on later frames, then restores the previous play mode and calls
        /// `onLoadingFinished`.
        /// </summary>
        public void StartLoadingTask(Action<IProgress<float>> task, Action onLoadingFinished = null)
        {
            IsInLoadingMenu = true;

            if (loadingMenuNeedsInitialization)
            {
                ResetLoadingMenu_private();

                if (LoadingParameters.NeedsCapture)
                    PrepareLoadingMenuCapture();
            }
        
            // The mode to return to is remembered only when not already loading, so a load started
            // during another load keeps the original mode rather than `Loading`.
            if (PlayMode != PlayModeType.Loading)
                playModeAfterLoading = PlayMode;
            PlayMode = PlayModeType.Loading;

            loadingFinished = onLoadingFinished;

            float rangeMin = LoadingParameters.ProgressRange.Min;
            float rangeMax = LoadingParameters.ProgressRange.Max;

            // Maps task progress 0..1 into the configured range. With a range of 0.2..0.8 a report
            // of 0.5 sets `LoadingProgress` to 0.5, and 1 sets it to 0.8.
            IProgress<float> progress = new ActionProgress<float>((float X) =>
            {
                LoadingProgress = rangeMin + (rangeMax - rangeMin) * X;
            });

            progress.Report(0f);

            // An exception from `task` skips the final report and is stored in the task, where
            // `UpdateScene` rethrows it on the frame thread.
            loadingTask = Task.Run(() =>
            {
                task(progress);
                progress.Report(1f);
                // Without a loading menu component in the main scene, the loading menu is left
                // here on the worker thread, so `LoadingMenuFinished` subscribers run on that
                // thread.
                if (FindLoadingMenu(Scene) == null)
                    IsInLoadingMenu = false;
            });

        }

        /// <summary>
        /// Prefers the native root path. Otherwise it walks up from the current directory to the
        /// first folder that contains a `Data` directory, or returns null.
        /// </summary>
        public static String FindRootPath()
        {
            String result = MainLoop.GetTalrolinRootPath();
            char[] trimChars = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

            if (!String.IsNullOrEmpty(result))
                return result;

            result = Path.GetFullPath(Directory.GetCurrentDirectory());
            result = result.TrimEnd(trimChars);

            // A trimmed drive root such as "C:" ends the walk on Windows, and "/" trims to "" on
            // Unix, so the filesystem root itself is never tested.
            while (result != "" &&
                !result.EndsWith(Path.VolumeSeparatorChar.ToString()))
            {
                // Test for the root directory
                if (Directory.Exists(Path.Combine(result, "Data")))
                    return result;

                // Go up one directory
                result = Path.GetDirectoryName(result);
                result = result.TrimEnd(trimChars);
            }

            return null;
        }

        /// <summary>
        /// Native per-frame entry point, forwarded to the live instance. It returns false on frames
        /// where loading stopped the scene updates.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(UpdateSceneFunction))]
        static bool _UpdateScene(Double dt)
        {
            return Instance.UpdateScene(dt);
        }

        bool UpdateScene(Double dt)
        {
            // Signals the watchdog on every frame, including loading frames.
            Watchdog.GameLoopTimer.KeepAlive();

            if (PlayMode == PlayModeType.Loading)
            {
                // Completion is only noticed here, on the frame thread; until then every loading
                // frame returns false without updating scenes or advancing time.
                if (loadingTask != null && loadingTask.IsCompleted)
                {
                    DownloadProgress = "";

                    if (loadingTask.IsFaulted)
                        throw (loadingTask.Exception.InnerExceptions.Count == 1) ? loadingTask.Exception.InnerExceptions[0] : loadingTask.Exception;

                    loadingTask = null;

                    if (screenCaptureRenderTarget != null)
                    {
                        // The native capture parameter is given `IntPtr.Zero` before the target
                        // that owns the texture is disposed.
                        UpdateScreenCaptureGlobalParameter(IntPtr.Zero);
                        screenCaptureRenderTarget.Dispose();
                        screenCaptureRenderTarget = null;
                    }

                    loadingMenuNeedsInitialization = true;

                    if (loadingFinished != null)
                        loadingFinished();

                    // The previous mode is restored only if the callback did not start another
                    // loading task, which would have set `loadingTask` again.
                    if (loadingTask == null)
                        Instance.PlayMode = playModeAfterLoading;
                }

                return false;
            }
            else if (PlayMode == PlayModeType.Playing && interruptQueue.Count != 0)
            {
                foreach (var val in interruptQueue)
                {
                    if (val == true)
                    {
                        if (EnterForeground != null)
                            EnterForeground(true);
                    }
                    else
                    {
                        if (EnterBackground != null)
                            EnterBackground();
                    }
                }

                interruptQueue.Clear();
            }

            this.time = dt;

            totalTime += time;

            // Iterates a copy so scenes added or removed during an update do not break the loop.
            // If a scene switches to `Loading`, the remaining scenes skip this frame.
            foreach (var scene in Scenes.ToList())
            {
                if (PlayMode == PlayModeType.Loading)
                    return false;

                scene.Update(dt);
            }

            return true;
        }

        internal void UpdateAnimations(Double dt)
        {
            UpdateAnimations_private(dt);
        }

        /// <summary>
        /// `totalTime` is a double, but it is narrowed to float seconds here.
        /// </summary>
        public Time ApplicationTime
        {
            get
            {
                return Time.FromSeconds((float)totalTime);
            }
        }

        public Time ApplicationDeltaTime
        {
            get
            {
                return Time.FromSeconds((float)time);
            }
        }

        public delegate void PlayModeChangedDelegate(object sender, PlayModeChangedEventArgs e);
        public event PlayModeChangedDelegate PlayModeChanged;

        public class PlayModeChangedEventArgs : EventArgs
        {
            public PlayModeChangedEventArgs(PlayModeType previousPlayMode, PlayModeType playMode)
            {
                PreviousPlayMode = previousPlayMode;
                PlayMode = playMode;
            }

            public PlayModeType PreviousPlayMode { get; private set; }
            public PlayModeType PlayMode { get; private set; }
        }

        /// <summary>
        /// Stored natively. `PlayModeChanged` fires only on an actual change and carries the
        /// previous mode.
        /// </summary>
        public PlayModeType PlayMode
        {
            get
            {
                return PlayMode_private;
            }

            set
            {
                var previousPlayMode = PlayMode_private;

                if (value != previousPlayMode)
                {
                    PlayMode_private = value;
                    if (PlayModeChanged != null)
                        PlayModeChanged(this, new PlayModeChangedEventArgs(previousPlayMode, value));
                }
            }
        }

        /// <summary>
        /// Values cross the native boundary as-is through the `PlayMode` entry points, so they must
        /// keep these numbers.
        /// </summary>
        public enum PlayModeType
        {
            Playing = 0,
            PlayingPaused = 1,
            PlayingStep = 2,
            Loading = 3,
            Stopped = 4
        };

        PlayModeType playModeAfterLoading = PlayModeType.Playing;

        /// <summary>
        /// For example, `PlayingPaused` is running, and `Loading` is running unless the mode to
        /// return to after loading is `Stopped`.
        /// </summary>
        public bool IsRunning { get { return PlayMode != PlayModeType.Stopped && (PlayMode != PlayModeType.Loading || this.playModeAfterLoading != PlayModeType.Stopped); } }

        public delegate void DataChangedDelegate(object sender, DataChangedEventArgs e);

        public event DataChangedDelegate DataChanged;

        /// <summary>
        /// Wraps the path in event args and raises `DataChanged`; there is no effect without
        /// subscribers.
        /// </summary>
        public void OnDataChanged(AbsolutePath filePath)
        {
            if (DataChanged != null)
                DataChanged(this, new DataChangedEventArgs(filePath));
        }

        /// <summary>
        /// Static so it can be passed to native code. It forwards to the instance, which raises
        /// `BeginPostProcess`.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(OnBeginPostProcessFunction))]
        static void _OnBeginPostProcess()
        {
            Instance.OnBeginPostProcess();
        }

        void OnBeginPostProcess()
        {
            if (BeginPostProcess != null)
                BeginPostProcess();
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnEndPostProcessFunction))]
        static void _OnEndPostProcess()
        {
            Instance.OnEndPostProcess();
        }

        protected void OnEndPostProcess()
        {
            if (EndPostProcess != null)
                EndPostProcess();
        }

        public event Action BeginPostProcess;
        public event Action EndPostProcess;

        public class DataChangedEventArgs : EventArgs
        {
            public DataChangedEventArgs(AbsolutePath filePath)
            {
                FilePath = filePath;
            }

            public AbsolutePath FilePath { get; private set; }
        }

        PostProcessManager postProcessManager;
        
        public PostProcessManager PostProcessManager
        {
            get
            {
                return postProcessManager;
            }
        }

        /// <summary>
        /// Set on the first background notification and cleared on every foreground notification.
        /// It stops repeated background calls and unpaired foreground calls from raising events.
        /// </summary>
        bool isPaused;

        [MonoTouch.MonoPInvokeCallback(typeof(GameApplication.EnterBackgroundFunction))]
        static void _OnEnterBackground()
        {
            Instance.OnEnterBackground();
        }

        /// <summary>
        /// Acts only on the first background call after a foreground. While not `Playing`, the
        /// event is queued instead. The queue collapses to a single false once two falses
        /// accumulate, so [false, true, false] becomes [false].
        /// </summary>
        public void OnEnterBackground()
        {
            if (!isPaused)
            {
                isPaused = true;
                if (this.EnterBackground != null)
                {
                    if (this.PlayMode == PlayModeType.Playing)
                    {
                        this.EnterBackground();
                    }
                    else
                    {
                        interruptQueue.Add(false);
                        if (interruptQueue.Count(x => x == false) >= 2)
                        {
                            interruptQueue.Clear();
                            interruptQueue.Add(false);
                        }
                    }
                }
            }
        }

        public event Action EnterBackground;

        [MonoTouch.MonoPInvokeCallback(typeof(GameApplication.EnterForegroundFunction))]
        static void _OnEnterForeground(bool isEnterForeground)
        {
            Instance.OnEnterForeground(isEnterForeground);
        }

        protected void OnEnterForeground(bool isEnterForeground)
        {
            // Raises or queues only when paused and subscribed. Queued entries are later replayed
            // with true, whatever `isEnterForeground` was.
            if (EnterForeground != null && isPaused)
            {
                if (PlayMode == PlayModeType.Playing)
                {
                    EnterForeground(isEnterForeground);
                }
                else
                {
                    interruptQueue.Add(true);
                    if (interruptQueue.Count(x => x == true) >= 2)
                    {
                        interruptQueue.Clear();
                        interruptQueue.Add(true);
                    }
                }
            }

            // Cleared even when nothing was raised, so the next background call is handled again.
            isPaused = false;
        }

        public delegate void EnterForegroundFunc(bool isEnterForeground);

        public event EnterForegroundFunc EnterForeground;

        /// <summary>
        /// Pending interrupts in arrival order. `UpdateScene` drains it on the first `Playing`
        /// frame.
        /// </summary>
        List<bool> interruptQueue = new List<bool>();

        /// <summary>
        /// Signatures of the native callbacks; each has a static instance further down.
        /// </summary>
        public delegate void EnterBackgroundFunction();
        public delegate void EnterForegroundFunction(bool isEnterForeground);

        public delegate bool UpdateSceneFunction(Double dt);

        public delegate void OnBeginPostProcessFunction();
        public delegate void OnEndPostProcessFunction();

        public bool AutoMake
        {
            get;
            private set;
        }

        public DownloadableContent DownloadableContent
        {
            get;
            private set;
        }

        public PackManager PackManager
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Lazy, so `Scene` is read only when enumerated. The `Scene` type name yields the root
        /// name; the `GameObject` type name or an empty type yields every descendant; any other
        /// name yields descendants with a component of exactly that runtime type.
        /// </summary>
        public IEnumerable<string> GetInstancesList(string type)
        {
            if (type == typeof(Scene).FullName)
            {
                yield return Scene.Root.Name;
            }
            else if (type == typeof(GameObject).FullName || String.IsNullOrEmpty(type))
            {
                foreach (var instance in Scene.Root.AllChildren)
                    yield return instance.Name;
            }
            else
            {
                foreach (var instance in Scene.Root.AllChildren.Where(go => go.Components.Any(c => c.GetType().FullName == type)))
                    yield return instance.Name;
            }
        }

        public AnonymousSharingMgr AnonymousSharingMgr
        {
            get;
            private set;
        }

        /// <summary>
        /// Each named value is a single bit for `RenderFilterMask`; `All` sets every bit below the
        /// sign bit.
        /// </summary>
        public enum RenderFilter
        {
            ClearColor = 0x01,
            Scene3D = 0x02,
            Managers = 0x04,
            DrawDebug3D = 0x08,
            DrawDebug2D = 0x10,
            PostProcess = 0x20,
            DrawEditorOnly = 0x40,
            All = 0x7FFFFFFF
        }

        /// <summary>
        /// Filled by native code through a pointer, so the field order is part of the layout both
        /// sides share.
        /// </summary>
        public struct RenderStatsType
        {
            public Int32 DrawCalls;
            public Int32 Triangles;
            public Int32 FPS;
        }

        /// <summary>
        /// Native object pointer, set by `InitSelf` and reset to zero by `CloseHandle`.
        /// </summary>
        [DoNotSerialize]
        IntPtr self;

        bool disposed;

        [DoNotSerialize]
        IntPtr INativeReference.Self
        {
            get
            {
                return self;
            }
        }

        /// <summary>
        /// Raised only from `Dispose2(true)`, that is from an explicit `Dispose`, never from the
        /// finalizer.
        /// </summary>
        protected event Action Disposing;

        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// The zero check makes repeated calls harmless; the native destructor is called at most
        /// once per handle.
        /// </summary>
        void CloseHandle()
        {
            if (self != IntPtr.Zero)
            {
                GameApplication_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs full teardown and then suppresses the finalizer, since the native handle has
        /// already been released.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// The `disposed` flag makes later calls no-ops. Managed teardown runs only when
        /// `disposing` is true, while the native handle is released on both paths.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    var disposingHandler = Disposing;
                    if (disposingHandler != null)
                        disposingHandler();
                }

                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// Finalizer path: releases only the native handle and skips the `Disposing` teardown of
        /// managed objects.
        /// </summary>
        ~GameApplication()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Creates the native object with the per-frame and background/foreground callbacks and
        /// stores the returned pointer as `self`.
        /// </summary>
        protected virtual void ConstructNative(UpdateSceneFunction Update, EnterBackgroundFunction enterBackground, EnterForegroundFunction enterForeground, String rootPath, String dataPaths, String credentials, [MarshalAs(UnmanagedType.U1)] bool useMinimapPerformance)
        {
            InitSelf(GameApplication_Construct(Update, enterBackground, enterForeground, rootPath, dataPaths, credentials, useMinimapPerformance));
        }

        protected void UpdateAnimations_private(double dt)
        {
            GameApplication_UpdateAnimations_private(((INativeReference)this).Self, dt);
        }

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_OpenTALROLINDebugger(IntPtr /* struct NativeGameApplication * */ self);

		/// <summary>
		/// Forwards to the native debugger entry with this object's handle.
		/// </summary>
		public void OpenTALROLINDebugger()
		{
			GameApplication_OpenTALROLINDebugger(((INativeReference)this).Self);
		}
		

        /// <summary>
        /// Glue state bits for AddGlueState and RemoveGlueState, the bits of GlueGameState.
        /// </summary>
        public static class GlueState
        {
            /// <summary>
            /// Mirrors a `GlueGameState` bit as an int, so callers can pass it to `AddGlueState`
            /// and `RemoveGlueState`.
            /// </summary>
            public const int LoadingScene = (int)GlueGameState.GAME_LOADING;
            /// <summary>
            /// Set while the attack phase runs, so the native side holds its broadcasts back.
            /// </summary>
            public const int NoBroadcast = (int)GlueGameState.GAME_IN_ACTION_PHASE;
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameApplication_AddGlueState(IntPtr /* struct NativeGameApplication * */ self, int state);
        /// <summary>
        /// Forwards the state value to the native side; `RemoveGlueState` below is its counterpart.
        /// </summary>
        public void AddGlueState(int state)
        {
            GameApplication_AddGlueState(((INativeReference)this).Self, state);
        }
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameApplication_RemoveGlueState(IntPtr /* struct NativeGameApplication * */ self, int state);
        public void RemoveGlueState(int state)
        {
            GameApplication_RemoveGlueState(((INativeReference)this).Self, state);
        }

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetOnBeginPostProcess_private(IntPtr /* struct NativeGameApplication * */ self, OnBeginPostProcessFunction onBeginPostProcess);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetOnEndPostProcess_private(IntPtr /* struct NativeGameApplication * */ self, OnEndPostProcessFunction onEndPostProcess);

		/// <summary>
		/// Registers the managed forwarder that the native side calls when post-processing begins;
		/// the next method does the same for the end.
		/// </summary>
		protected void SetOnBeginPostProcess_private(OnBeginPostProcessFunction onBeginPostProcess)
		{
			GameApplication_SetOnBeginPostProcess_private(((INativeReference)this).Self, onBeginPostProcess);
		}

		protected void SetOnEndPostProcess_private(OnEndPostProcessFunction onEndPostProcess)
		{
			GameApplication_SetOnEndPostProcess_private(((INativeReference)this).Self, onEndPostProcess);
		}
		

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameApplication_ResetLoadingMenu_private(IntPtr /* struct NativeGameApplication * */ self);
        /// <summary>
        /// Called when a loading menu is shown or a loading task starts while
        /// `loadingMenuNeedsInitialization` is set.
        /// </summary>
        protected void ResetLoadingMenu_private()
        {
            GameApplication_ResetLoadingMenu_private(((INativeReference)this).Self);
        }
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameApplication_ForceRefreshLoadingState(IntPtr /* struct NativeGameApplication * */ self);
        public void ForceRefreshLoadingState()
        {
            GameApplication_ForceRefreshLoadingState(((INativeReference)this).Self);
        }


		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr /*char **/ GameApplication_GetCurrentPlatform(IntPtr /* struct NativeGameApplication * */ self);
		/// <summary>
		/// Copies the native ANSI string into a managed string on each read; a null native pointer
		/// gives null.
		/// </summary>
		public string CurrentPlatform
		{
			get
			{
				IntPtr __ret = GameApplication_GetCurrentPlatform(((INativeReference)this).Self);
				return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(__ret);
			}
		}
		


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameApplication_RemoveUnusedGlitchResources(IntPtr /* struct NativeGameApplication * */ self);
        public void RemoveUnusedGlitchResources()
        {
            GameApplication_RemoveUnusedGlitchResources(((INativeReference)this).Self);
        }
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameApplication_CaptureScreen(IntPtr /* struct NativeGameApplication * */ self, IntPtr /* struct NativeRenderTarget * */ renderTargetHandle);
        /// <summary>
        /// Takes a native render target handle; `PrepareLoadingMenuCapture` passes the capture
        /// target's handle.
        /// </summary>
        public void CaptureScreen(IntPtr renderTargetHandle)
        {
            GameApplication_CaptureScreen(((INativeReference)this).Self, renderTargetHandle);
        }
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameApplication_UpdateScreenCaptureGlobalParameter(IntPtr /* struct NativeGameApplication * */ self, IntPtr /* struct NativeTexture * */ screenCaptureTextureHandle);
        /// <summary>
        /// Takes a native texture handle, or `IntPtr.Zero` as `UpdateScene` passes before disposing
        /// the capture target.
        /// </summary>
        public void UpdateScreenCaptureGlobalParameter(IntPtr screenCaptureTextureHandle)
        {
            GameApplication_UpdateScreenCaptureGlobalParameter(((INativeReference)this).Self, screenCaptureTextureHandle);
        }

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 GameApplication_GetPlatformId_private(IntPtr /* struct NativeGameApplication * */ self);

		/// <summary>
		/// Raw native value, cast to `PlatformId` by `GetPlatformId`.
		/// </summary>
		protected int GetPlatformId_private()
		{
			return GameApplication_GetPlatformId_private(((INativeReference)this).Self);
		}
		

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameApplication_TALROLINDebuggerPushEvent(IntPtr /* struct NativeGameApplication * */ self, String name);
        /// <summary>
        /// Hands the event name to the native debugger; `TALROLINDebuggerPopEvent` below takes no
        /// name.
        /// </summary>
        public void TALROLINDebuggerPushEvent(String name)
        {
            GameApplication_TALROLINDebuggerPushEvent(((INativeReference)this).Self, name);
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameApplication_TALROLINDebuggerPopEvent(IntPtr /* struct NativeGameApplication * */ self);
        public void TALROLINDebuggerPopEvent()
        {
            GameApplication_TALROLINDebuggerPopEvent(((INativeReference)this).Self);
        }

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 GameApplication_GetReachabilityStatus_private(IntPtr /* struct NativeGameApplication * */ self);

		protected int GetReachabilityStatus_private()
		{
			return GameApplication_GetReachabilityStatus_private(((INativeReference)this).Self);
		}
		

		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr /*char **/ GameApplication_GetLoadingMenu_private(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetLoadingMenu_private(IntPtr /* struct NativeGameApplication * */ self, String menu/* char * */);
		/// <summary>
		/// Native copy of the current loading menu name. The `LoadingParameters` setter compares
		/// against it to decide whether to raise `LoadingMenuChanged`.
		/// </summary>
		protected string LoadingMenu_private
		{
			get
			{
				IntPtr __ret = GameApplication_GetLoadingMenu_private(((INativeReference)this).Self);
				return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(__ret);
			}
			set
			{
				GameApplication_SetLoadingMenu_private(((INativeReference)this).Self,value);
			}
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr /*char **/ GameApplication_GetDownloadProgress(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetDownloadProgress(IntPtr /* struct NativeGameApplication * */ self, String progress/* char * */);
		/// <summary>
		/// Native string, reset to "" at construction and whenever a loading task completes.
		/// </summary>
		public string DownloadProgress
		{
			get
			{
				IntPtr __ret = GameApplication_GetDownloadProgress(((INativeReference)this).Self);
				return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(__ret);
			}
			set
			{
				GameApplication_SetDownloadProgress(((INativeReference)this).Self,value);
			}
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 GameApplication_GetSkipRenderFrames(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetSkipRenderFrames(IntPtr /* struct NativeGameApplication * */ self, Int32 value/* int */);
		public int SkipRenderFrames
		{
			get
			{
				return GameApplication_GetSkipRenderFrames(((INativeReference)this).Self);
			}
			set
			{
				GameApplication_SetSkipRenderFrames(((INativeReference)this).Self,value);
			}
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float GameApplication_GetFramerateLimit(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetFramerateLimit(IntPtr /* struct NativeGameApplication * */ self, float value/* float */);
		/// <summary>
		/// Written by the `PlayModeChanged` handler from the game definition's framerate settings.
		/// </summary>
		public float FramerateLimit
		{
			get
			{
				return GameApplication_GetFramerateLimit(((INativeReference)this).Self);
			}
			set
			{
				GameApplication_SetFramerateLimit(((INativeReference)this).Self,value);
			}
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 GameApplication_GetLoadingState_private(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetLoadingState_private(IntPtr /* struct NativeGameApplication * */ self, Int32 value/* int */);
		/// <summary>
		/// Native loading state, used as the key of `loadingTimesByState` when time is committed.
		/// </summary>
		protected int LoadingState_private
		{
			get
			{
				return GameApplication_GetLoadingState_private(((INativeReference)this).Self);
			}
			set
			{
				GameApplication_SetLoadingState_private(((INativeReference)this).Self,value);
			}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float GameApplication_GetLoadingProgress(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetLoadingProgress(IntPtr /* struct NativeGameApplication * */ self, float value/* float */);
		/// <summary>
		/// Written by the progress callback of `StartLoadingTask`, which may run on the loading
		/// task's thread.
		/// </summary>
		public float LoadingProgress
		{
			get
			{
				return GameApplication_GetLoadingProgress(((INativeReference)this).Self);
			}
			set
			{
				GameApplication_SetLoadingProgress(((INativeReference)this).Self,value);
			}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool GameApplication_GetIsUsingMinimalPerformance(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetIsUsingMinimalPerformance(IntPtr /* struct NativeGameApplication * */ self, [MarshalAs(UnmanagedType.U1)] bool value/* bool */);
		/// <summary>
		/// Its initial native value comes from `Arguments.UseMinimalPerformance` passed to the
		/// native constructor.
		/// </summary>
		public bool IsUsingMinimalPerformance
		{
			get
			{
				return GameApplication_GetIsUsingMinimalPerformance(((INativeReference)this).Self);
			}
			set
			{
				GameApplication_SetIsUsingMinimalPerformance(((INativeReference)this).Self,value);
			}
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern GameApplication.PlayModeType GameApplication_GetPlayMode_private(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetPlayMode_private(IntPtr /* struct NativeGameApplication * */ self, GameApplication.PlayModeType value/* PlayMode */);
		/// <summary>
		/// Backing store for `PlayMode`; writing here directly does not raise `PlayModeChanged`.
		/// </summary>
		protected GameApplication.PlayModeType PlayMode_private
		{
			get
			{
				return GameApplication_GetPlayMode_private(((INativeReference)this).Self);
			}
			set
			{
				GameApplication_SetPlayMode_private(((INativeReference)this).Self,value);
			}
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_GetRenderStats(IntPtr /* struct NativeGameApplication * */ self, IntPtr /* RenderStatsType * */ ret);
		/// <summary>
		/// Passes the address of a local struct for native code to fill, then returns that struct
		/// by value.
		/// </summary>
		public unsafe GameApplication.RenderStatsType RenderStats
		{
			get
			{
				GameApplication.RenderStatsType ret;
				ret = new GameApplication.RenderStatsType();
				IntPtr ret_ = new IntPtr(&(ret)); 
				GameApplication_GetRenderStats(((INativeReference)this).Self, ret_);
				return ret;
			}
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_GetLoadingClearColor(IntPtr /* struct NativeGameApplication * */ self, IntPtr ret/* Color * */);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetLoadingClearColor(IntPtr /* struct NativeGameApplication * */ self, IntPtr clearColor/* Color * */);
		/// <summary>
		/// Both directions pass the address of a local `Color`: the getter lets native code fill
		/// it, and the setter passes its copy of `value`.
		/// </summary>
		public unsafe Color LoadingClearColor
		{
			get
			{
				Color ret;
				ret = new Color();
				IntPtr ret_ = new IntPtr(&(ret));
				GameApplication_GetLoadingClearColor(((INativeReference)this).Self, ret_);
				return ret;
			}
			set
			{
				IntPtr value_ = new IntPtr(&(value));
				GameApplication_SetLoadingClearColor(((INativeReference)this).Self, value_);
			}
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 GameApplication_GetRenderFilterMask(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetRenderFilterMask(IntPtr /* struct NativeGameApplication * */ self, Int32 value/* int */);
		/// <summary>
		/// Combine `RenderFilter` values with bitwise OR. For example, `ClearColor | Scene3D` gives
		/// 0x03.
		/// </summary>
		public int RenderFilterMask
		{
			get
			{
				return GameApplication_GetRenderFilterMask(((INativeReference)this).Self);
			}
			set
			{
				GameApplication_SetRenderFilterMask(((INativeReference)this).Self,value);
			}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float GameApplication_GetMaxDt(IntPtr /* struct NativeGameApplication * */ self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_SetMaxDt(IntPtr /* struct NativeGameApplication * */ self, float maxDt/* float */);
		public float MaxDt
		{
			get
			{
				return GameApplication_GetMaxDt(((INativeReference)this).Self);
			}
			set
			{
				GameApplication_SetMaxDt(((INativeReference)this).Self,value);
			}
		}
		
		/// <summary>
		/// Static fields keep these delegates reachable for as long as native code holds their
		/// function pointers. The constructor passes them to the native side.
		/// </summary>
		static UpdateSceneFunction _UpdateSceneDelegate = _UpdateScene;
		static OnBeginPostProcessFunction _OnBeginPostProcessDelegate = _OnBeginPostProcess;
		static OnEndPostProcessFunction _OnEndPostProcessDelegate = _OnEndPostProcess;
		static EnterBackgroundFunction _OnEnterBackgroundDelegate = _OnEnterBackground;
		static EnterForegroundFunction _OnEnterForegroundDelegate = _OnEnterForeground;
		/// <summary>
		/// Called only from `CloseHandle`, which then zeroes `self`.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_Destruct(IntPtr /* struct NativeGameApplication * */ self);
		
		/// <summary>
		/// Returns the native object pointer that `ConstructNative` stores through `InitSelf`.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr GameApplication_Construct(UpdateSceneFunction Update, EnterBackgroundFunction enterBackground, EnterForegroundFunction enterForeground, String rootPath, String dataPaths, String credentials, [MarshalAs(UnmanagedType.U1)] bool useMinimapPerformance);

		/// <summary>
		/// Called through `UpdateAnimations_private` with this object's handle and the frame delta.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameApplication_UpdateAnimations_private(IntPtr /* struct NativeGameApplication * */ self, double dt);
    }
}
#pragma warning restore 1591
