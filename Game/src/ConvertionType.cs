/*
 * Kinds of conversion: training, crafting and upgrades, numbered 0 to 2.
 */
using Ixtarex.Engine;

namespace Game
{
    public enum ConvertionType
    {
        Training,
        Crafting,
        Upgrades,
    }
}
