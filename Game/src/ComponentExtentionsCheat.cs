/*
 * Runs an engine command only when the scene's local player profile is flagged as a developer, and
 * returns false otherwise.
 */
namespace Game
{
    using Ixtarex.Engine;

    public static class ComponentExtentionsCheat
    {
        public static bool CheatCommand(this Component component, string name, params object[] args)
        {
            if (!component.Scene.GetPlayer().GetComponent<PlayerProfileComponent>().IsDeveloper)
            {
                return false;
            }

            // For developers this behaves like a plain Command call, so its result is passed
            // straight back.
            return component.Command(name, args);
        }
    }
}
