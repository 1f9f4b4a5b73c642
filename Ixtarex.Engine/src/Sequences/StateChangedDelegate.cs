/*
 * Handler type for StateMachine's four state-switch events; the sender is the owning component.
 */
namespace Ixtarex.Sequences
{
    public delegate void StateChangedDelegate(object sender, StateChangedEventArgs e);
}
