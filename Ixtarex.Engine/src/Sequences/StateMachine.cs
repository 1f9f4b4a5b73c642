using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Named states of a sequence. Each switch raises, in this order, ChangingState, ExitState (only
    /// when a state was current), EnterState after State holds the new name, then PostEnterState.
    /// Events are sent with the owner as sender, since the owner hands them out as its own.
    /// </summary>
    public class StateMachine : IStateMachine
    {
        public IScriptComponent Owner { get; private set; }

        public string State { get; private set; }

        public event StateChangedDelegate ChangingState;
        public event StateChangedDelegate ExitState;
        public event StateChangedDelegate EnterState;
        public event StateChangedDelegate PostEnterState;
        public event EventHandler SequenceStart;

        public StateMachine(IScriptComponent owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Raises SequenceStart; the sequence picks its first state from there.
        /// </summary>
        public void Start()
        {
            var handler = SequenceStart;
            if (handler != null)
                handler(Owner, EventArgs.Empty);
        }

        /// <summary>
        /// Switches to <paramref name="state"/>. Switching to the current state leaves and enters it
        /// again, so its handlers restart it.
        /// </summary>
        public void ChangeState(string state)
        {
            var args = new StateChangedEventArgs(State, state);

            Raise(ChangingState, args);
            if (State != null)
                Raise(ExitState, args);

            State = state;

            Raise(EnterState, args);
            Raise(PostEnterState, args);
        }

        void Raise(StateChangedDelegate handler, StateChangedEventArgs args)
        {
            if (handler != null)
                handler(Owner, args);
        }
    }
}
