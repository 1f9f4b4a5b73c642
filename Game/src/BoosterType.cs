/*
 * What a booster targets; All is a plain value, not a combined mask.
 */
namespace Game
{
    public enum BoosterType
    {
        Upgrading,
        Training,
        CardCrafting,
        All,
    }
}
