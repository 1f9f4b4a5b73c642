/*
 * Finds the closest object around a position for one side, and checks range.
 */
using Ixtarex.Engine;

namespace Game
{
    interface IOutpostWatch
    {
        GameObject GetClosestAround(Vector3 observerPosition, bool defensive);
        bool IsInRange(Vector3 position);
    }
}
