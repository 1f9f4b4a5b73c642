/*
 * Records into a Replay every frame the scene's commander executes, including frames it ran before
 * this component started. LoadReplay switches the component to Play mode and queues a replay's
 * frames into the commander, either at once or on the next update if the game is not running.
 * During playback, OnReplayCompleted fires once an executed frame leaves the commander with no
 * future frames. Tags and saving to a file act on currentReplay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Replay", true), KeepInHeadlessMode(true)]
    public class ReplayComponent : Component
    {
        public enum ReplayModeType
        {
            Record,
            Play,

            // Name other versions use for the value above.
            Commands = Play
        }

        public ReplayModeType ReplayMode { get; private set; }

        public delegate void ReplayEvent(object sender);

        public event ReplayEvent OnReplayStarted;
        public event ReplayEvent OnReplayCompleted;

        [PassCheckSum]
        public ConstantTime TimeLeft
        {
            get
            {
                var commander = Scene.Commander;
                if (commander.FutureFrames.Count > 0)
                {
                    var lastFrameId = commander.FutureFrames.Last().FrameId;
                    // Counts frames from the current frame to the last queued frame, times the
                    // constant step. With the last future frame at 120 and the current frame at
                    // 100, this gives 20 steps; a negative difference clamps to 0.
                    return GameMath.Max(0, lastFrameId - commander.FrameId)*Scene.ConstantDeltaTime;
                }

                return ConstantTime.Zero;
            }
        }

        private Replay currentReplay;
        private Replay replayToPlay;

        public override void OnStart()
        {
            base.OnStart();
            ReplayMode = ReplayModeType.Record;
            currentReplay = new Replay();
            // Passes frames that were already executed through the normal handler, so the
            // recording also covers the time before this component started.
            foreach (var frame in Scene.Commander.PastFrames)
            {
                Commander_FrameExecuted(Scene.Commander, frame);
            }
            Scene.Commander.FrameExecuted += Commander_FrameExecuted;
            Scene.LoadedScene += Scene_LoadedScene;
        }

        private void Scene_LoadedScene(object sender, EventArgs e)
        {
            // Skipped while nothing has been recorded yet.
            if (currentReplay != null && currentReplay.Frames.Any() && Scene.Synchronization.InitFrame != null)
            {
                // the scene has been reloaded, we need to add the init frame to our replay
                Commander_FrameExecuted(Scene.Commander, Scene.Synchronization.InitFrame);
            }
        }

        public override void OnStop()
        {
            Scene.Commander.FrameExecuted -= Commander_FrameExecuted;
            Scene.LoadedScene -= Scene_LoadedScene;
        }

        private void Commander_FrameExecuted(object sender, CommanderComponent.Frame frame)
        {
            if (ReplayMode == ReplayModeType.Record)
            {
                // A frame 0 run by the commander restarts it (a new level's init frame), so the
                // recording starts again with it.
                if (frame.FrameId == 0 && Scene.Commander.IsExecutingFrame)
                    currentReplay = new Replay();
                currentReplay.AddFrame(frame);
            }
            else if (ReplayMode == ReplayModeType.Play &&
                     (sender as CommanderComponent).FutureFrames.Count == 0 &&
                     OnReplayCompleted != null)
            {
                OnReplayCompleted(this);
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Queues a replay that LoadReplay deferred because the game was not running.
            if (ReplayMode == ReplayModeType.Play && replayToPlay != null)
            {
                InitReplay(replayToPlay);
                replayToPlay = null;  
            }
        }

        public void SaveReplayToFile(string path)
        {
            using (var fs = new FileStream(path, FileMode.Create))
            {
				// Uses the scene's serializers, so the file can be read back with FromFile given
				// the same serializers.
				var data = currentReplay.Serialize(new BitStream(Scene.SceneSerializers)).Pack();
                fs.Write(data, 0, data.Length);
            }
        }

        public Replay GetReplay()
        {
            return currentReplay;
        }

        public void LoadReplay(Replay replay)
        {
            ReplayMode = ReplayModeType.Play;
            // Until InitReplay runs, tag queries see this empty replay.
            currentReplay = new Replay();

            if (GameApplication.Instance.IsRunning)
            {
                //The game is running, so the replay frames are queued right away
                InitReplay(replay);
            }
            else
            {
				//The game's not running, so the replay is queued on the next update
                replayToPlay = replay;
            }

            if (OnReplayStarted != null)
            {
                OnReplayStarted(this);
            }
        }

        private void InitReplay(Replay replay)
        {
            foreach (var frame in replay.Frames)
            {
                // Only Frames are queued; the replay's InitializationFrame is not given to the
                // commander.
                frame.Replay = true;
                Scene.Commander.AddFrame(frame);
            }

            currentReplay = replay;
        }

        public void AddTagAtCurrentFrame(string tag)
        {
            // Outside Record mode the call is ignored; the tag stores the commander's current
            // frame id.
            if (ReplayMode == ReplayModeType.Record)
            {
                currentReplay.AddTag(tag, Scene.Commander.FrameId);
            }
        }

        public bool HasTag(string tag)
        {
            return currentReplay.HasTag(tag);
        }

        public IEnumerable<int> GetTaggedFrames(string tag)
        {
            return currentReplay.GetTaggedFrames(tag);
        }
    }
}
