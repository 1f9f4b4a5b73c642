/*
 * A building component with no fields or behavior, only its registration attributes.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
    [KeepInHeadlessMode]
    [Component("Game Specific/Buildings/Food Decoy")]
    class FoodDecoyComponent : Component
    {
        public FoodDecoyComponent()
        {
        }
    }
}
