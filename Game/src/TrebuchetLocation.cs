/*
 * Empty marker component that is kept in headless mode.
 */
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Trebuchet Location")]
    public class TrebuchetLocation : Component { }
}
