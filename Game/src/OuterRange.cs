/*
 * Finds the object tracker on the scene's "Gameplay" child and asks it for other players'
 * buildings within the source component's outer range.
 */
using Ixtarex.Engine;

namespace Game
{
    // method that need to be called
    public static partial class ComponentExtentions
    {
        public static GameObject[] GetObjectsInOuterRange<T>(this T src) where T : Component, IOuterRange
        {
            var tracker = src.GameObject.Scene.Root.GetChildByName("Gameplay").GetComponent<ObjectTrackerComponent>();
            return tracker.GetOtherPlayerBuildingsInOuterRange(src.GameObject, src.OuterRange);
        }
    }
}
