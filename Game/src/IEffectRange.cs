/*
 * Exposes a single read-only effect range value as a float.
 */
namespace Game
{
    interface IEffectRange
    {
        float EffectRange { get; }
    }
}
