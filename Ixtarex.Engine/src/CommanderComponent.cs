/*
 * Runs commands in numbered frames so that every peer applies the same commands at the same frame
 * count. Commands and frames go into the FutureFrames queue through AddCommand and AddFrame. Each
 * CommanderUpdate call drops stale frames, runs the head frame if its id matches FrameId, and then
 * advances FrameId and TimeStamp once State is Initialized. The RPC setters share one gate: they
 * return false when a headless scene receives a call with an RPCContext, or when this.Command
 * rejects it, and only otherwise apply their change. Frame.Execute brackets each command with
 * BeginCommand and EndCommand, and IsSubCommand reads the state those calls set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    [KeepInHeadlessMode(true), Component("Commander", true)]
    public class CommanderComponent : Component
    {
        private FastRandom random;
        public Queue<Frame> FutureFrames { get; private set; }
        public Queue<Frame> PastFrames { get; private set; }

        public int FrameId { get; private set; }
        public bool IsExecutingFrame
        { 
            get
            {
                return (FrameInExecution != null);
            }
        }
        public Frame FrameInExecution { get; private set; }
        /// <summary>
        /// The getter calls EnsureDeterministic before handing out the generator.
        /// </summary>
        public FastRandom Random { get { this.EnsureDeterministic(); return random; } private set { random = value; } }

        public DateTime TimeStamp { get; private set; }
        public StateType State { get; private set; }
        public bool IsInitialized
        {
            get
            {
                return (State == StateType.Initialized);
            }
        }

        public CommanderComponent()
        {
            State = StateType.Uninitialized;
            // Seeding with 0 here makes Random usable before any SetRandomSeed call.
            Random = new FastRandom(0);
            FutureFrames = new Queue<Frame>();
            PastFrames = new Queue<Frame>();
        }

        [RPC]
        public bool LoadLevel(string path, bool additive, string[] layerFilter, Dictionary <string, byte[]> namedStreams, RPCContext context = null)
        {
            // A call that arrives with a context on a headless scene is refused, but a local call,
            // where context is null, goes ahead.
            if (Scene.Headless && context != null)
                return false;
    
            // The level is loaded only after this.Command returns true.
            if(!this.Command("LoadLevel", path, additive, layerFilter, namedStreams))
                return false;
            
            var settings = new Template.DeSerializerSettings(true, true);
            // layerFilter must not be null, because Contains runs on it. An empty array lets every
            // name through.
            settings.Filter = (x) => { return !layerFilter.Contains(x);};
            foreach(var key in namedStreams.Keys)
            {
                // Each byte array is exposed as a MemoryStream and paired with its key, so the
                // loader can look streams up by name.
                settings.NamedStreams.Add(new Tuple < string, System.IO.Stream>(key, new System.IO.MemoryStream(namedStreams[key])));
            }

            Scene.LoadLevelFromFile(path, additive, settings);
            return true; 
        }

        [RPC]
        public bool LoadLevelFromFile(string path, bool additive, string[] layerFilter, RPCContext context = null)
        {
            if (Scene.Headless && context != null)
                return false;

            if(!this.Command("LoadLevelFromFile", path, additive, layerFilter))
                return false;
            
            var settings = new Template.DeSerializerSettings(true, true);
            settings.Filter = (x) => { return !layerFilter.Contains(x);};
            Scene.LoadLevelFromFile(path, additive, settings);
            return true; 
        }

        [RPC]
        public bool LoadLevelFromStream(byte[] data, bool additive, RPCContext context = null)
        {
            if (Scene.Headless && context != null)
                return false;

            if(!this.Command("LoadLevelFromStream", data, additive))
                return false;
            // The stream is disposed as soon as LoadLevelFromStream returns.
            using(var s = new System.IO.MemoryStream(data))
            {
                Scene.LoadLevelFromStream(s, additive);
            }
            return true; 
        }

        [RPC]
        public bool SetRandomSeed(int seed, RPCContext context = null)
        {
            if (Scene.Headless && context != null)
                return false;

            if(!this.Command("SetRandomSeed", seed))
                return false;
            
            Random = new FastRandom(seed);
            // temporarySeed remembers the seed so ResetRandomSeedFromTemporary can rebuild the
            // generator. Before the first SetRandomSeed it is 0, which matches the constructor's
            // seed.
            temporarySeed = seed;
            return true; 
        }
        private int temporarySeed;

        //I don't know why Random is being destroyed, must be related to checksum checking on migration, rather then clean it up outside we clean it up at the first
        //call of Random after migrate
        public void ResetRandomSeedFromTemporary()
        {
            // This builds a fresh generator from the remembered seed instead of continuing the
            // current one.
            Random = new FastRandom(temporarySeed);
        }

        public bool SetTimeStampAfterReconnect(DateTime time)
        {
            // Unlike SetTimeStamp, this skips both the headless check and this.Command.
            TimeStamp = time;
            return true;
        }
        [RPC]
        public bool SetTimeStamp(DateTime time, RPCContext context = null)
        {
            if (Scene.Headless && context != null)
                return false;

            if(!this.Command("SetTimeStamp", time))
                return false;
            
            TimeStamp = time;
            return true; 
        }

        [RPC]
        public bool SetState(StateType state, RPCContext context = null)
        {
            if (Scene.Headless && context != null)
                return false;

            if(!this.Command("SetState", state))
                return false;
            
            State = state;
            return true;
        }

        public delegate void FrameFunction(object sender, Frame frame);
        public event FrameFunction ExecutingFrame;
        public event FrameFunction FrameExecuted;
        public event FrameFunction FrameSucceded;
        public event FrameFunction FrameFailed;
        public event FrameFunction FrameAdded;

        public void Seek(int frameId)
        {
            // Seek only moves forward. For example, with FrameId 10, Seek(14) raises
            // MinConstantFramesInOneUpdate to at least 5, so the scene can run frames 10 to 14 in
            // one update. A target below FrameId is ignored.
            if(frameId >= FrameId)
            {
                Scene.MinConstantFramesInOneUpdate = Math.Max(Scene.MinConstantFramesInOneUpdate, (frameId - FrameId) + 1);
                Scene.EnsureTotalTimeValidity = true;
            }
        }

        //A command added by a client for execution at the server
        public void AddCommand(RPC command)
        {
            // When a frame is already pending, the command joins the frame at the head of the
            // queue, whatever its id.
            if(FutureFrames.Count > 0)
            {
                //We add commands one frame ahead so that the server is thighter
                FutureFrames.Peek().Commands.Enqueue(command);
            }
            else
            {
                // With nothing pending, a new frame is built for FrameId + 1 and goes through
                // AddFrame, so FrameAdded fires for it.
                Frame f = new Frame(FrameId + 1);
                f.Commands.Enqueue(command);
                AddFrame(f);
            }
        }

        //A frame received from the server for execution at clients
        public void AddFrame(Frame frame)
        {
            if (frame.FrameId == 0)
            {
                // Frame id 0 resets the commander: FrameId returns to 0, State becomes
                // Uninitialized, and any pending frames are dropped before this frame is queued.
                Reset();
            }
            else if (frame.FrameId <= FrameId)
            {
                //Ignore already executed frames from the server
                if(frame.FrameId != FrameId)
                    return;
                else if(FutureFrames.Count > 0 && FutureFrames.Peek().FrameId == FrameId)
                    return;
            }

            // The queue keeps arrival order and CommanderUpdate only looks at its head, so frames
            // must arrive in ascending id.
            FutureFrames.Enqueue(frame);

            if (FrameAdded != null)
                FrameAdded(this, frame);
        }

        public override void OnStart()
        {
            base.OnStart();
            Reset();
        }

        public void Reset()
        {
            FrameId = 0;
            State = StateType.Uninitialized;
            FutureFrames = new Queue<Frame>();
            PastFrames = new Queue<Frame>();
        }

        public void CommanderUpdate()
        {
            // An inactive commander neither runs frames nor advances FrameId.
            if(!Active)
                return;
            
            if(FutureFrames.Count > 0)
            {
                //Remove all frames from the past just in case we missed any
                while(FutureFrames.Count > 0 && FutureFrames.Peek().FrameId < FrameId)
                {
                    FutureFrames.Dequeue();
                }
                //Execute all frames with our current frameId
                if(FutureFrames.Count > 0 && FutureFrames.Peek().FrameId == FrameId)
                {
                    ExecuteFrame(FutureFrames.Dequeue());
                }
            }

            //Count the frame only when initialized
            if(IsInitialized)
            {
                FrameId++;
                // TimeStamp moves by Scene.ConstantDeltaTime.Seconds for each frame that is
                // counted.
                TimeStamp = TimeStamp.AddSeconds(Scene.ConstantDeltaTime.Seconds);
            }
        }
        /// <summary>
        /// Each call raises the depth. The result is true only inside a command and after the first
        /// call since BeginCommand. For example, after BeginCommand the first call gives depth 1
        /// and false, and the second gives 2 and true. Outside a command the result is always
        /// false.
        /// </summary>
        public bool IsSubCommand(string name)
        {
            commandDepht++;
            bool res = isExecutingCommand && commandDepht != 1;
            previousCommandName = name;
            return res;
        }

        bool isExecutingCommand;
        int commandDepht;
        string previousCommandName;

        /// <summary>
        /// BeginCommand resets the depth. EndCommand does not, so the depth counts from the last
        /// BeginCommand.
        /// </summary>
        public void BeginCommand()
        {
            isExecutingCommand = true;
            commandDepht = 0;
        }

        public void EndCommand()
        {
            isExecutingCommand = false;
        }

        void ExecuteFrame(Frame frame)
        {
            // Setting FrameInExecution first makes IsExecutingFrame true for the ExecutingFrame
            // handlers and for the commands themselves.
            FrameInExecution = frame;
            if (ExecutingFrame != null)
                ExecutingFrame(this, frame);

            bool success = frame.Execute(this);

            if (FrameExecuted != null)
                FrameExecuted(this, frame);

            // Only frames left with at least one successful command are kept in PastFrames.
            if(frame.Commands.Count > 0)
                PastFrames.Enqueue(frame);

            // Exactly one of FrameSucceded and FrameFailed fires, after FrameExecuted and after
            // PastFrames is updated.
            if (success && FrameSucceded != null)
                FrameSucceded(this, frame);

            if (!success && FrameFailed != null)
                FrameFailed(this, frame);

            FrameInExecution = null;
        }
        public enum StateType : int
        {
            Uninitialized,
            Initialized
        }

        public class Frame
        {
            /// <summary>
            /// Filled by Execute with a copy of the queue taken before any commands run.
            /// </summary>
            private Queue<RPC> originalCommands;
            public bool Replay;
            public Frame(int frameId)
            {
                FrameId = frameId;
                Commands = new Queue<RPC>();
            }

            public void AddCommand(string name, Component component, params object[] args)
            {
                Commands.Enqueue(new RPC(name, component, args));
            }

            public int FrameId { get; set; }
            public Queue<RPC> OriginalCommands
            {
                get
                {
                    // Until Execute has run, this returns the live Commands queue itself.
                    return originalCommands != null ? originalCommands : Commands;
                }
                private set
                {
                    // Copying into a new queue keeps this snapshot unchanged by the dequeues that
                    // follow.
                    originalCommands = new Queue<RPC>(value);
                }
            }
            public Queue<RPC> Commands { get; set; }

            public bool Execute(CommanderComponent commander)
            {
                bool success = true;
                // The snapshot is taken on every call, so a second Execute would snapshot only the
                // commands that survived the first.
                OriginalCommands = Commands;

                // The count is fixed at the starting size, so each original command is tried
                // exactly once, and the successful ones return to the back in their original
                // order. For example, [a, b, c] where b fails ends as [a, c], and the method
                // returns false.
                for (int i = Commands.Count; i > 0; i--)
                {
                    RPC command = Commands.Dequeue();
                    commander.BeginCommand();
                    if (command.Execute())
                    {
                        //We only keep successfull ones
                        Commands.Enqueue(command);
                    }
                    else
                    {
                        success = false;
                    }
                    commander.EndCommand();
                }

                return success;
            }
        }
    }
}
