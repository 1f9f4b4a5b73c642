using Ixtarex.Engine;

namespace Game
{
    /// <summary>
    /// Marks the object a trigger area belongs to; a TriggerComponent lists these in Groups.
    /// </summary>
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Triggers/Trigger Group")]
    class TriggerGroupComponent : Component
    {
    }
}
