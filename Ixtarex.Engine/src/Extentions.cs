/*
 * Extension helpers that give scenes, game objects and components network identities. A game
 * object's id comes from the scene's synchronization, while a component's id is its position among
 * components of the exact same runtime type on its game object. GetComponentInstanceAt reverses
 * that index, as long as the component list has not changed in between.
 */
using System;
using System.Linq;

namespace Ixtarex.Engine
{
    public static class SceneExtentions
    {
        public static bool IsServer(this Scene scene)
        {
            return scene.Synchronization.IsServer;
        }
    }

    public static class GameObjectExtentions
    {
        public static int GetNetworkId(this GameObject go)
        {
            return go.Scene.Synchronization.GetGameObjectNetworkId(go);
        }

        public static int GetNetworkId(this Component component)
        {
            return component.GameObject.GetComponentInstanceIndex(component);
        }

        /// <summary>
        /// Counts the earlier components whose exact type matches. With components [A1, B, A2], A2
        /// gets index 1. A component that is not on the object gets the count of all its same-typed
        /// components.
        /// </summary>
        public static int GetComponentInstanceIndex(this GameObject go, Component component)
        {
            var index = 0;

            foreach (var x in go.Components)
            {
                if (x == component)
                    break;

                if (x.GetType() == component.GetType())
                    ++ index;
            }

            return index;
        }

        public static Component GetComponentInstanceAt(this GameObject go, Type componentType, int index)
        {
            var components = go.Components.Where(X => X.GetType() == componentType);
			return index < components.Count() ? components.ElementAt(index) : null;
        }
    }
}
