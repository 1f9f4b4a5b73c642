/*
 * Marks an object as a barrack; it holds no state or logic.
 */
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Buildings/Barrack")]
    [KeepInHeadlessMode]
    public class BarrackComponent:Component
    {
        public BarrackComponent()
        {
        }
    }
}
