/*
 * Two internal statue bonus kinds: PVEDamageBoost (0) and XPBoost (1).
 */
using Ixtarex.Engine;

namespace Game
{
    internal enum StatueBonusType
    {
        PVEDamageBoost,
        XPBoost,
    }
}
