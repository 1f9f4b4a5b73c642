namespace Ixtarex.Sequences
{
    /// <summary>
    /// The states of a sequence: the current one, and the switch to another.
    /// </summary>
    public interface IStateMachine
    {
        /// <summary>
        /// Name of the current state; null before the first switch.
        /// </summary>
        string State { get; }

        void ChangeState(string state);
    }
}
