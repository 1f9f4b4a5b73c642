/*
 * Ways a booster applies: as a booster or as a cost reduction.
 */
using Ixtarex.Engine;

namespace Game
{
    public enum BoosterApplyType
    {
        Booster,
        SkipCostReduction,
        InstantBuildCostReduction,
    }
}
