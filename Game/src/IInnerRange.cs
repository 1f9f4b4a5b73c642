/*
 * Exposes a single read-only inner range value as a float.
 */
namespace Game
{
    interface IInnerRange
    {
        float InnerRange { get; }
    }
}
