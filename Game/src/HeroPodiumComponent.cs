/*
 * An empty marker component for hero podium buildings.
 */
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Buildings/Hero Podium")]
    [KeepInHeadlessMode(true)]
    public class HeroPodiumComponent: Component
    {
    }
}
