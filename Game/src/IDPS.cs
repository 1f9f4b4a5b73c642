/*
 * Exposes a DPS value and its stack of AttackModifier adjustments.
 */
namespace Game
{
    public interface IDPS
    {
        float DPS { get; }
        ModifierStack<AttackModifier> DPSModifier { get; }
    }
}
