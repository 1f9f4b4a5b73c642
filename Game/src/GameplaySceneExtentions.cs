/*
 * Returns the scene root's child named "Gameplay".
 */
using Ixtarex.Engine;

namespace Game
{
    public static class GameplaySceneExtentions
    {
        public static GameObject GetGameplay(this Scene scene)
        {
            return scene.Root.GetChildByName("Gameplay");
        }
    }
}
