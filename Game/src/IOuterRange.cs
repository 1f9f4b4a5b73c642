/*
 * Exposes a single read-only outer range value as a float.
 */
namespace Game
{
    public interface IOuterRange
    {
        float OuterRange { get; }
    }
}
