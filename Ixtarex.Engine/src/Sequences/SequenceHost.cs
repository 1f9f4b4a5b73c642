using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Runs one sequence for a script component and its state machine. Play stops when the
    /// sequence reaches a breakpoint and goes on after Resume or Step.
    /// </summary>
    public class SequenceHost : IDisposable
    {
        public IScriptComponent Component { get; private set; }
        public IStateMachine StateMachine { get; private set; }
        public Sequence Sequence { get; private set; }

        /// <summary>
        /// True from a breakpoint until Resume or Step.
        /// </summary>
        public bool Paused { get; private set; }

        /// <summary>
        /// Seconds of play since the sequence was set, not counting time spent paused.
        /// </summary>
        public float Time { get; private set; }

        public SequenceHost(IScriptComponent component, IStateMachine stateMachine)
        {
            Component = component;
            StateMachine = stateMachine;
        }

        /// <summary>
        /// Hosts <paramref name="sequence"/> in place of the previous one, from time 0 and not paused.
        /// </summary>
        public void SetSequence(Sequence sequence)
        {
            if (Sequence != null)
                Sequence.BreakpointReached -= Sequence_BreakpointReached;

            Sequence = sequence;
            Time = 0;
            Paused = false;

            if (Sequence != null)
                Sequence.BreakpointReached += Sequence_BreakpointReached;
        }

        void Sequence_BreakpointReached(object sender, InstanceEventArgs e)
        {
            Paused = true;
        }

        public void Update(float deltaTime)
        {
            if (Sequence == null || Sequence.IsDisposed || Paused)
                return;
            Time += deltaTime;
        }

        public void Resume()
        {
            Paused = false;
        }

        /// <summary>
        /// Leaves the breakpoint for one step. Returns true when a sequence is hosted, so play may
        /// go on; false when there is nothing to step.
        /// </summary>
        public bool Step()
        {
            if (Sequence == null || Sequence.IsDisposed)
                return false;
            Paused = false;
            return true;
        }

        /// <summary>
        /// Lets go of the sequence; the sequence itself is disposed by its owner.
        /// </summary>
        public void Dispose()
        {
            SetSequence(null);
            Component = null;
            StateMachine = null;
        }
    }
}
