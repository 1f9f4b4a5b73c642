/*
 * Runs a sequence file as a per-frame state-machine script attached to a game object, and exposes
 * the object and its components to that script by type name. OnUpdate drives everything: the first
 * call loads the file into a SequenceHost and starts the state machine, and each later call
 * advances StateTime, updates the host and raises UpdateState. The state machine's EnterState
 * resets StateTime and redraws StateRandomNumber. If a debug context exists, breakpoints pause the
 * scene, and its Continue and Step events resume play.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Gameplay/Sequence", false)]
    [Scriptable]
    public class SequenceComponent : Component, IScriptComponent, IDisposable
    {
        [FileName("Sequence", "*.seq")]
        public string SequencePath { get; set; }

        /// <summary>
        /// Set on the first OnUpdate, so the state machine is started once and that frame skips the
        /// update work.
        /// </summary>
        bool stateMachineStarted = false;

        Random random;

        /// <summary>
        /// Null until LoadSequence runs, and reset to null when loading or updating throws, after
        /// which OnUpdate skips the sequence.
        /// </summary>
        SequenceHost host;
        StateMachine stateMachine;
        /// <summary>
        /// Handlers for UpdateState, raised by OnUpdateSequence once per frame after the host
        /// update.
        /// </summary>
        event EventHandler updateStateHandler;


        [Scriptable]
        [Browsable(false)]
        public int stateNum { get; set; }

        /// <summary>
        /// Seconds since the last state entry: OnUpdate adds each frame's delta, and
        /// stateMachine_EnterState sets it back to 0.
        /// </summary>
        [Browsable(false)]
        [DoNotSerialize]
        [Scriptable]
        public float StateTime { get; private set; }

        /// <summary>
        /// An integer from 0 to 99 drawn on each state entry, so it stays fixed while a state
        /// lasts.
        /// </summary>
        [DoNotSerialize]
        [Browsable(false)]
        [Scriptable]
        public float StateRandomNumber { get; private set; }

        [DoNotSerialize]
        [Browsable(false)]
        [Scriptable]
        public float RandomNumber
        {
            // Draws a new integer from 0 to 99 on every read, unlike StateRandomNumber.
            get { return random.Next(0, 100); }
        }

        public SequenceComponent()
        {
            random = new Random();

            stateMachine = new StateMachine(this);
            // Subscribed here so that every state entry resets the per-state timer and random
            // number.
            stateMachine.EnterState += stateMachine_EnterState;
            sequence = null;
        }
        bool isLoaded = false;

        Sequence sequence;

        /// <summary>
        /// A null path leaves the component unloaded without error. A failing load clears host and
        /// rethrows as SequenceException; since OnUpdate then skips setting isLoaded, the next
        /// frame tries again.
        /// </summary>
        private void LoadSequence()
        {
            if (SequencePath == null) return;

            try 
            {
            	host = new SequenceHost(this, stateMachine);
                // A missing file returns after the host exists but before any sequence is set, so
                // OnUpdate still calls the host.
                if(!TalrolinStream.Exists(SequencePath)) return;
            	using (var stream = AssetStream.Open(SequencePath, false))
                {
                    sequence = SequenceLoader.FromStream(stream, host, true, false, false, true, System.IO.Path.GetFullPath(System.IO.Path.Combine(GameApplication.Instance.DataPath, SequencePath)) );         	
                }
                host.SetSequence(sequence);
            }
            catch(Exception e)
            {
            	host = null;
                throw new SequenceException("Could not load sequence " + SequencePath, e);
            }
            
            // Debug hooks are wired only when the loaded sequence carries a debug context.
            if(host.Sequence.DebugContext != null)
            {
                host.Sequence.BreakpointReached += host_BreakpointReached;
                host.Sequence.DebugContext.Continue += Sequence_Continue;
                host.Sequence.DebugContext.Step += Sequence_Step;
            }
        }

        void host_BreakpointReached(object sender, InstanceEventArgs e)
        {
            // Resume is passed as the callback so the host continues when the scene pauses at the
            // breakpoint.
            Scene.PauseNow(Resume);
        }
        void Sequence_Continue(object sender, EventArgs e)
        {
            GameApplication.Instance.PlayMode = GameApplication.PlayModeType.Playing;
        }
        void Sequence_Step(object sender, EventArgs e)
        {
            // Play resumes and Continue is signalled only when the host reports that the step went
            // through.
            if(host.Step())
            {
                GameApplication.Instance.PlayMode = GameApplication.PlayModeType.Playing;
                if(sequence.DebugContext != null)
                {
                    sequence.DebugContext.OnContinue();
                }
            }
        }

        public void Resume()
        {
            host.Resume();
        }

        /// <summary>
        /// Removes the debug handlers before disposing the host. Clearing isLoaded makes a later
        /// OnUpdate load the sequence again.
        /// </summary>
        public void Dispose()
        {
            if (host != null)
            {
                if (host.Sequence != null && host.Sequence.DebugContext != null)
                {
                    host.Sequence.DebugContext.Continue -= Sequence_Continue;
                    host.Sequence.DebugContext.Step -= Sequence_Step;
                }
                host.Dispose();
                host = null;
                isLoaded = false;
            }

            if (sequence != null)
            {
                sequence.Dispose();
                sequence = null;
            }
        }

        void stateMachine_EnterState(object sender, StateChangedEventArgs e)
        {
            StateTime = 0;
            StateRandomNumber = random.Next(0, 100);
        }

        [Scriptable]
        public void Log(string message)
        {
        }

        [Scriptable]
        public void PlaySound(string label)
        {
            VoxManager.PlaySound(label);
        }
        
        /// <summary>
        /// First call: load. Second call: start the state machine and return. From the third call
        /// on: advance time, update the host and raise UpdateState.
        /// </summary>
        public override void OnUpdate()
        {
            if (!isLoaded)
            {
                LoadSequence();
                isLoaded = true;
            }

            if (!stateMachineStarted)
            {
                OnStart();
                stateMachineStarted = true;
                return;
            }

            StateTime += Scene.DeltaTime.Seconds;

            if (host != null)
            {
                try
                {
                    host.Update(Scene.DeltaTime.Seconds);
                }
                catch (Exception e)
                {
                    // Dropping the host stops later frames from repeating the failing update;
                    // StateTime and UpdateState continue.
                    host = null;
                    throw new SequenceException("Error while updating sequence " + SequencePath, e);
                }
            }

            OnUpdateSequence();
        }
        
        protected virtual void OnStart()
        {
            if (stateMachine != null)
            {
                stateMachine.Start();
            }
        }

        protected virtual void OnUpdateSequence()
        {
            if (updateStateHandler != null)
            {
                updateStateHandler(this, EventArgs.Empty);
            }
        }
        
        #region State events

       
        /// <summary>
        /// Handlers are stored on the state machine, not on this component, so removal has to pass
        /// through the same accessor.
        /// </summary>
        public event StateChangedDelegate EnterState
        {
            add
            {
                if (stateMachine != null)
                {
                    stateMachine.EnterState += value;
                }
            }
            remove
            {
                if (stateMachine != null)
                {
                    stateMachine.EnterState -= value;
                }
            }
        }

        public event StateChangedDelegate PostEnterState
        {
            add
            {
                if (stateMachine != null)
                {
                    stateMachine.PostEnterState += value;
                }
            }
            remove
            {
                if (stateMachine != null)
                {
                    stateMachine.PostEnterState -= value;
                }
            }
        }
        public event StateChangedDelegate ChangingState
        {
            add
            {
                if (stateMachine != null)
                {
                    stateMachine.ChangingState += value;
                }
            }
            remove
            {
                if (stateMachine != null)
                {
                    stateMachine.ChangingState -= value;
                }
            }
        }
        public event StateChangedDelegate ExitState
        {
            add
            {
                if (stateMachine != null)
                {
                    stateMachine.ExitState += value;
                }
            }
            remove
            {
                if (stateMachine != null)
                {
                    stateMachine.ExitState -= value;
                }
            }
        }
        public event EventHandler SequenceStart
        {
            add
            {
                if (stateMachine != null)
                {
                    stateMachine.SequenceStart += value;
                }
            }
            remove
            {
                if (stateMachine != null)
                {
                    stateMachine.SequenceStart -= value;
                }
            }
        }

        [Browsable(false)]
        [Scriptable]
        [DoNotSerialize]
        public string State
        {
            get
            {
                return stateMachine.State;
            }
        }

        [Scriptable]
        public event EventHandler UpdateState
        {
            // Reads the current delegate, builds the combined one, and stores it only if the field
            // is still unchanged; otherwise it retries, so concurrent adds or removes are not
            // lost.
            add
            {
                EventHandler original, newState;
                do
                {
                    original = updateStateHandler;
                    newState = (EventHandler)Delegate.Combine(original, value);
                } while (System.Threading.Interlocked.CompareExchange(ref updateStateHandler, newState, original) != original);
            }
            remove
            {
                EventHandler original, newState;
                do
                {
                    original = updateStateHandler;
                    newState = (EventHandler)Delegate.Remove(original, value);
                } while (System.Threading.Interlocked.CompareExchange(ref updateStateHandler, newState, original) != original);
            }
        }

        #endregion // State events

        #region IScriptComponent Members

        public object[] GetGameObjectComponents()
        {
            return GameObject.Components.ToArray();
        }

        public object GetGameObjectComponent(string type)
        {
            return GetGameObjectComponent(GameObject, type);
        }

        /// <summary>
        /// An empty instance name means this component's own object; any other name is looked up
        /// from Scene.Root, and a name that is not found yields null.
        /// </summary>
        public object GetGameObjectComponent(string instanceName, string type)
        {
            GameObject go = GameObject;
            if (instanceName != "")
                go = Scene.Root.GetChildByName(instanceName, true);
            if (go == null)
                return null;
            return GetGameObjectComponent(go, type);
        }

        /// <summary>
        /// The Scene and GameObject full type names return the scene or the object itself. Any
        /// other name returns the first component whose exact runtime type has that full name, so
        /// base types and interfaces never match.
        /// </summary>
        private object GetGameObjectComponent(GameObject gameObject, string type)
        {
            if (type == typeof(Scene).FullName)
            {
                return gameObject.Scene;
            }
            if (type == typeof(GameObject).FullName)
            {
                return gameObject;
            }
            return gameObject.Components.FirstOrDefault(c => c.GetType().FullName == type);
        }

        public object GetGameObject()
        {
            return GameObject;
        }

        public object GetOtherGameObject(string objectName)
        {
            // Reuses the named lookup with the GameObject type name, so "" returns this object and
            // an unknown name returns null.
            return GetGameObjectComponent(objectName, typeof(GameObject).FullName);
        }

        public string GetGameObjectName()
        {
            return GameObject.Name;
        }

        public IStateMachine GetStateMachine()
        {
            return stateMachine;
        }

        #endregion
    }
}
