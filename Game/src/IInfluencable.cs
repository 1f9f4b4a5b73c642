/*
 * Reports a ForcedTarget and whether the object can be influenced.
 */
namespace Game
{
    interface IInfluencable
    {
        ForcedTarget ForcedTarget { get; }
        bool CanInfluence { get; }
    }
}
