namespace Ixtarex.Sequences
{
    /// <summary>
    /// The component that runs a sequence, as the sequence sees it: its game object, that object's
    /// components, other objects by name, and the state machine of the sequence.
    /// </summary>
    public interface IScriptComponent
    {
        object[] GetGameObjectComponents();

        /// <summary>
        /// The first component of the own game object whose full type name is <paramref name="type"/>.
        /// </summary>
        object GetGameObjectComponent(string type);

        /// <summary>
        /// Like the single-argument form, on the object named <paramref name="instanceName"/>; an
        /// empty name means the own game object.
        /// </summary>
        object GetGameObjectComponent(string instanceName, string type);

        object GetGameObject();

        object GetOtherGameObject(string objectName);

        string GetGameObjectName();

        IStateMachine GetStateMachine();
    }
}
