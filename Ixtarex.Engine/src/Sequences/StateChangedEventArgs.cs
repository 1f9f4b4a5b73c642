using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// A switch from <see cref="OldState"/> (null for the first state) to <see cref="NewState"/>.
    /// </summary>
    public class StateChangedEventArgs : EventArgs
    {
        public string OldState { get; private set; }
        public string NewState { get; private set; }

        public StateChangedEventArgs(string oldState, string newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
}
