/*
 * Runs the full-screen post-process chain each frame around the main scene render. At the start of
 * post-processing it gathers the scene's enabled IPostProcess components, folds the first run of
 * adjacent color table entries into one composed color table process, adds a pass-through step
 * when the 3D scale is not 1, and pushes the first of two offscreen targets so the scene renders
 * into it. At the end it pops that target and runs the chain, alternating between the two targets,
 * with the last process writing to the screen. The targets are created lazily at screen size times
 * CustomRenderTargetSize3D, rebuilt when that size changes, and handed to MenuManager each time
 * they are created or rebuilt.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static glitch.video;

namespace Ixtarex.Engine
{
    public class PostProcessManager : IDisposable
    {
        /// <summary>
        /// The chain alternates between exactly this many offscreen targets.
        /// </summary>
        private const int targetsCount = 2;
        private static int updtCount = 0;

        /// <summary>
        /// Set by BeginPostProcess and never cleared by this class, so EndPostProcess only throws
        /// if it runs before the first BeginPostProcess.
        /// </summary>
        private bool began;

        /// <summary>
        /// Target the scene renders into; always targets[0] after PrepareTargets.
        /// </summary>
        private RenderTarget mainTarget;
        private List<RenderTarget> targets;
        private List<IPostProcess> processes = new List<IPostProcess>();
        /// <summary>
        /// Set by BeginPostProcess; tells EndPostProcess whether a target was pushed that must now
        /// be popped.
        /// </summary>
        private bool hasActiveProcess;

        /// <summary>
        /// Created only when not headless; copies the scaled scene to the screen when no other
        /// process is active.
        /// </summary>
        private PassThroughPostProcess passThroughPostProcess;
        /// <summary>
        /// Created on first use and reused; its color table is swapped only when the composition
        /// key changes.
        /// </summary>
        private ComposedColorTablePostProcess composedColorTablePostProcess;

        [DllImport("nativeengine", EntryPoint = "PostProcessManager_PushRenderTarget_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PostProcessManager_PushRenderTarget_private(System.IntPtr target);
        [DllImport("nativeengine", EntryPoint = "PostProcessManager_PopRenderTarget_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PostProcessManager_PopRenderTarget_private();

        public PostProcessManager()
        {
            GameApplication.Instance.BeginPostProcess += new Action(Game_BeginPostProcess);
            GameApplication.Instance.EndPostProcess += new Action(Game_EndPostProcess);
            MenuManager.RenderEvent += new MenuManager.OnGameSwfRenderProc(OnMenuRender);

            // In headless mode the scale and pass-through step are never set up, so
            // CustomRenderTargetSize3D stays 0.
            if (!GameApplication.Instance.Args.Headless)
            {
                CustomRenderTargetSize3D = 1.0f;
                // A performance profile entry can override the default scale of 1.0.
                if (PerformanceProfileManager.IsEntryExist("CustomRenderTargetSize3D"))
                {
                    CustomRenderTargetSize3D = PerformanceProfileManager.GetFloat("CustomRenderTargetSize3D");
                }
                passThroughPostProcess = new PassThroughPostProcess();
            }
        }

        void OnMenuRender()
        {
            // Menu rendering also ensures the targets exist and match the current size before it
            // uses them.
            ValidateTargets();
        }

        void ResetGameSwfTargets()
        {
            int targetWidth, targetHeight;
            GetDimensions(out targetWidth, out targetHeight);
            // MenuManager receives both target handles, so it must be re-initialised whenever a
            // target is recreated.
            MenuManager.InitTargets(targets[0].Handle, targets[1].Handle);
        }

        void GetDimensions(out int targetWidth, out int targetHeight)
        {
            RenderTarget screen = RenderTarget.ScreenRenderTarget;

            // Example: a 1920x1080 screen at 0.5 gives 960x540; a scale small enough to truncate
            // to 0 is clamped to 1 pixel.
            if (CustomRenderTargetSize3D != 1.0f)
            {
                targetWidth = (int)(screen.Width * CustomRenderTargetSize3D);
                targetHeight = (int)(screen.Height * CustomRenderTargetSize3D);

                targetWidth = targetWidth == 0 ? 1 : targetWidth;
                targetHeight = targetHeight == 0 ? 1 : targetHeight;
            }
            else
            {
                targetWidth = screen.Width;
                targetHeight = screen.Height;
            }
        }

        void Game_BeginPostProcess()
        {
            BeginPostProcess();
        }

        void Game_EndPostProcess()
        {
            EndPostProcess();
        }

        public void BeginPostProcess()
        {
            processes.Clear();
            // Rebuilt each frame from the scene's active components, keeping their enumeration
            // order.
            processes.AddRange(GameApplication.Instance.Scene.EnumerateActiveComponents<IPostProcess>().Where(p => p.PostProcessEnabled));
            if (processes.Count > 1)
            {
                int currPos = 0;
                List<IColorTableComposerEntry> entries = null;
                // Collects the first run of adjacent color table entries and stops at the first
                // other process after it; currPos ends just past the run.
                foreach(IPostProcess pp in processes)
                {
                    if(pp is IColorTableComposerEntry && pp.PostProcessEnabled)
                    {
                        if(entries == null)
                        {
                            entries = new List<IColorTableComposerEntry>(2);
                        }
                        entries.Add(pp as IColorTableComposerEntry);
                    }
                    else if(entries != null)
                    {
                        break;
                    }
                    currPos++;
                }

                if(entries != null)
                {
                    // A single entry is left in place; only two or more are merged, and only when
                    // the scene has a color table composer.
                    if(entries.Count >= 2)
                    {
                        ColorTableComposerComponent composer = GameApplication.Instance.Scene.ColorTableComposer;
                        if(composer != null)
                        {
                            string compopsedTableName = ColorTableComposerComponent.GetCompositionKey(entries);
                            if (composedColorTablePostProcess == null)
                            {
                                var crt = new ComposedColorTablePostProcess.ComposedColorTable(compopsedTableName, entries);
                                composedColorTablePostProcess = new ComposedColorTablePostProcess(crt);
                            }
                            else if (composedColorTablePostProcess.ColorTable.Name != compopsedTableName)
                            {
                                var crt = new ComposedColorTablePostProcess.ComposedColorTable(compopsedTableName, entries);
                                composedColorTablePostProcess.ColorTable = crt;
                            }
                            // Example: [A, E1, E2, B] breaks at B with currPos 3 and 2 entries, so
                            // index 1 becomes the composed process and RemoveRange(2, 1) drops E2,
                            // giving [A, C, B].
                            processes[currPos - entries.Count] = composedColorTablePostProcess;
                            processes.RemoveRange(currPos - entries.Count + 1, entries.Count - 1);
                        }
                    }
                }
            }

            hasActiveProcess = processes.Count > 0;
            // With no active process but a scale other than 1, the scene still renders offscreen,
            // so the pass-through copies it to the screen.
            if (!hasActiveProcess && CustomRenderTargetSize3D != 1.0f)
            {
                processes.Add(passThroughPostProcess);
                hasActiveProcess = true;
            }
            if (hasActiveProcess)
            {
                // Targets are pushed only when something will consume them; otherwise the scene
                // renders straight to the current target.
                PrepareTargets();
            }

            began = true;
        }

        void ValidateTargets()
        {
            int targetWidth, targetHeight;
            GetDimensions(out targetWidth, out targetHeight);

            // First call creates both targets at the computed size and hands them to MenuManager.
            if (targets == null)
            {
                targets = new List<RenderTarget>();
                for (int i = 0; i < targetsCount; ++i)
                {
                    var t = new RenderTarget(targetWidth, targetHeight, PixelFormat.R8G8B8A8,
                                    DepthFormat.Depth24Stencil8, false);

                    targets.Add(t);
                    t.SetFullViewport();
                }
                ResetGameSwfTargets();
            }
            else
            {
                bool changed = false;
                for (int i = 0; i < targets.Count; ++i)
                {
                    // A target whose size no longer matches is disposed and replaced; MenuManager
                    // is re-initialised once if any changed.
                    if (targets[i].Width != targetWidth || targets[i].Height != targetHeight)
                    {
                        changed = true;
                        if (targets[i] != null)
                            targets[i].Dispose();
                        targets[i] = new RenderTarget(targetWidth, targetHeight,
                                                      PixelFormat.R8G8B8A8, DepthFormat.Depth24Stencil8, false);

                        targets[i].SetFullViewport();
                    }
                }

                if (changed)
                    ResetGameSwfTargets();
            }
        }

        public void PrepareTargets()
        {
            ValidateTargets();

            mainTarget = targets.First();
            // Scene rendering after this goes into mainTarget until EndPostProcess pops it.
            PushRenderTarget_private(mainTarget.Handle);
        }

        /// <summary>
        /// Call this method after the main scene has been rendered
        /// </summary>
        public void EndPostProcess()
        {
            if (!began)
            {
                // Guards against popping a target that was never pushed.
                throw new Exception("Invalid PostProcess state. EndPostProcess() called without BeginPostProcess().");
            }

            if (hasActiveProcess)
            {
                // The pop must come before ApplyProcesses so that the last process can draw to the
                // screen target.
                PopRenderTarget_private();
                ApplyProcesses();
            }
        }

        void ApplyProcesses()
        {
            // Runs only when hasActiveProcess is true, so the list has at least one entry.
            IPostProcess last = processes[processes.Count - 1];
            RenderTarget prev = null;
            RenderTarget curr = mainTarget;

            foreach (var proc in processes)
            {
                prev = curr;
                // Example with three processes: targets[0] to targets[1], targets[1] to
                // targets[0], then targets[0] to the screen.
                curr = GetNextTarget(curr);

                // The last process always writes to the screen instead of the next offscreen
                // target.
                if (proc == last)
                {
                    curr = RenderTarget.ScreenRenderTarget;
                }

                // Each process reads the previous step's color texture and renders into curr.
                proc.PostProcess(prev.ColorTexture, curr);
            }
        }

        RenderTarget GetNextTarget(RenderTarget target)
        {
            // Cycles through the list, so with two targets it alternates 0, 1, 0; a target not in
            // the list gives index 0.
            int idx = targets.IndexOf(target);
            ++idx;
            if (idx >= targets.Count)
            {
                idx = 0;
            }

            return targets[idx];
        }

        public void Dispose()
        {
            // Targets are disposed only if they were ever created, by menu rendering or
            // PrepareTargets.
            if (targets != null)
            {
                foreach (var t in targets)
                {
                    t.Dispose();
                }
            }

            if (passThroughPostProcess != null)
            {
                passThroughPostProcess.Dispose();
            }
            if (composedColorTablePostProcess != null)
            {
                composedColorTablePostProcess.Dispose();
            }
        }

        /// <summary>
        /// DEPRECATED
        /// </summary>
        public bool HalfRes3D { get; set; }

        /// <summary>
        /// Fraction of screen size used for the offscreen targets; 1.0 means full size and no
        /// pass-through step.
        /// </summary>
        public float CustomRenderTargetSize3D { get; set; }

        /// <summary>
        /// Native render target stack; every push in PrepareTargets is matched by the pop in
        /// EndPostProcess.
        /// </summary>
        protected static void PushRenderTarget_private(IntPtr target) { PostProcessManager_PushRenderTarget_private(target); }
        protected static void PopRenderTarget_private() { PostProcessManager_PopRenderTarget_private(); }
    }

}
