/*
 * Builds a checksum of the scene state on clients and adds it to each succeeded commander frame as
 * a verification command. Calculate walks every HealthComponent, hashes its object's world
 * position, rotation and max health, and stores a JSON snapshot of those values plus the food
 * count under the current frame id. OnStart subscribes the frame handler and OnStop removes it.
 * The handler calculates only when EnableChecksum and EnableRealTimeChecksum are both set and the
 * scene is not the server.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Ixtarex.Engine;
using Ixtarex.Logs;

namespace Game
{
    [Component("Network/Scene Checksum (fast)", false), KeepInHeadlessMode(true)]
    public class FastSceneCheckSumComponent : FastChecksumBaseComponent
    {         
        protected enum GameObjectType
        {
            UNKNOWN, FOOTMAN, BUILDING
        }
        
        
        /// <summary>
        /// Parallel lists: index i of framesIntValue is the id of the snapshot at index i of
        /// framesJsonValue, so every change must touch both at the same index.
        /// </summary>
        protected List<int> framesIntValue = new List<int>();
        protected List<JsonValue> framesJsonValue = new List<JsonValue>();

        public bool EnableRealTimeChecksum { get; set; }

        public FastSceneCheckSumComponent()
        {
            EnableRealTimeChecksum = false;
        }

        /// <summary>
        /// Duplicate ids are appended rather than replaced, so GetFrame and RemoveFrame act on the
        /// earliest entry with that id.
        /// </summary>
        public override void SaveFrame(int frameId, JsonValue value)
        {
            framesIntValue.Add(frameId);
            framesJsonValue.Add(value);
        }

        public override JsonValue GetFrame(int frameId)
        {
            // For an unknown id IndexOf returns -1 and the indexer throws
            // ArgumentOutOfRangeException.
            return framesJsonValue[framesIntValue.IndexOf(frameId)];
        }

        public override void RemoveFrame(int frameId)
        {
            // The index is taken before Remove changes the id list; Remove then drops the first
            // match, the same index. An unknown id throws here before either list changes.
            framesJsonValue.RemoveAt(framesIntValue.IndexOf(frameId));
            framesIntValue.Remove(frameId);
        }

        public override void ClearFrames()
        {
            framesIntValue.Clear();
            framesJsonValue.Clear();
        }

        protected GameObjectType GetGameObjectType(GameObject go)
        {
            var components = go.Components;
            // Soldier is tested first, so an object with both components counts as FOOTMAN.
            if (components.OfType<SoldierComponent>().Any())
                return GameObjectType.FOOTMAN;
            if ((components.OfType<BuildingComponent>()).Any()) 
                return GameObjectType.BUILDING;
            return GameObjectType.UNKNOWN;
        }

        protected static class JsonHelper
        {
            public static JsonValue NewObject()
            {
                return new JsonValue(new Dictionary<string, object>());
            }

            public static JsonValue NewArray()
            {
                return new JsonValue(new object[0]);
            }
        }

        public override int Calculate()
        {
            var framejson = JsonHelper.NewArray();

            var list = new List<int>();

            // One entry per HealthComponent, in the order AllComponents yields them, so an object
            // carrying two is hashed twice.
            foreach (var component in Scene.Root.AllComponents.OfType<HealthComponent>())
            {
                JsonValue json;
                int hashcode = ComputeFootman(component.GameObject, out json);

                if(json!=null)
                {
                    framejson.Add(json);
                    list.Add(hashcode);
                    json["HashCode"] = new JsonValue(hashcode);
                }                
            }

            var attackComp = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
            var resourcejson = JsonHelper.NewObject();
            // Food count is only stored in the snapshot as the last array element; it does not
            // feed the returned hash.
            resourcejson["FoodCount"] = new JsonValue(attackComp.FoodCount);

            framejson.Add(resourcejson);

            SaveFrame(Scene.Commander.FrameId, framejson);

            // Hashes are joined as decimal text with no separator, so 12 and 345 give "12345", the
            // same text as 1 and 2345.
            string total = string.Join("", list.ToArray());
            int hash = CreateHashCode(total);

            return hash;
        }

        protected int ComputeFootman(GameObject go, out JsonValue goValue)
        {
            goValue = JsonHelper.NewObject();

            // First throws if the object has no HealthComponent; Calculate only passes objects
            // that have one.
            var health = go.Components.OfType<HealthComponent>().First();

            goValue["Name"] = new JsonValue(go==Scene.Root?"Root":go.Name);
            goValue["Transform"] = new JsonValue(String.Format("{0},{1},{2},{3},{4},{5},{6}", go.WorldPosition.X.ToString(), go.WorldPosition.Y.ToString(), go.WorldPosition.Z.ToString(), go.WorldRotation.X.ToString(), go.WorldRotation.Y.ToString(), go.WorldRotation.Z.ToString(), go.WorldRotation.W.ToString()));
            goValue["MaxHealth"] = new JsonValue(health.MaxHealth);

            // Same seven values as the Transform string plus max health, joined without separators
            // by CreateHashCode.
            return CreateHashCode(go.WorldPosition.X.ToString(), go.WorldPosition.Y.ToString(), go.WorldPosition.Z.ToString(), go.WorldRotation.X.ToString(), go.WorldRotation.Y.ToString(), go.WorldRotation.Z.ToString(), go.WorldRotation.W.ToString(), health.MaxHealth);
        }

        public override void OnConstantUpdate()
        {
            // Clients with both flags set issue DummyRPC on every constant update.
            if (EnableChecksum)
                if (EnableRealTimeChecksum)
                    if (!Scene.IsServer())
                        Scene.Synchronization.DummyRPC();
        }

        public void Commander_FrameSucceded(object sender, CommanderComponent.Frame frame)
        {
            if (EnableChecksum)
                if (EnableRealTimeChecksum)
                    if (!Scene.IsServer())
                    {
                        var checksum = Calculate();
                        frame.AddCommand("VerifiyChecksum", Scene.Synchronization, Scene.Commander.FrameId, checksum);
                    }            
        }

        protected int CreateHashCode(params object[] list)
        {
            // Joins each argument's ToString text; the hash is taken over the characters of that
            // string.
            var cleanbytes = String.Join("", list);

            int hash = 23;
            foreach (var c in cleanbytes)
            {
                // Example for "ab": 23*31+97 = 810, then 810*31+98 = 25208. Empty input returns
                // 23; large inputs wrap around on overflow in the default unchecked context.
                hash = (hash * 31) + c;
            }
            return hash;
        }

        #region FrameAPI
        public override void OnStart()
        {
            // Must be paired with the unsubscribe in OnStop, or the handler keeps running after
            // the component stops.
            Scene.Commander.FrameSucceded += Commander_FrameSucceded;
        }

        public override void OnStop()
        {
            Scene.Commander.FrameSucceded -= Commander_FrameSucceded;
        }
        #endregion

        #region headless
        protected IEnumerable<Component> headlessComponents
        {
            get
            {
                foreach (var c in Scene.Root.AllComponents)
                {
                    // Inherited attributes count too; a component without the attribute is kept,
                    // one with it only when Keep is true.
                    var keepInHeadlessMode = c.GetType().GetCustomAttributes(true).OfType<KeepInHeadlessModeAttribute>().FirstOrDefault();
                    if (keepInHeadlessMode != null)
                    {
                        if (keepInHeadlessMode.Keep)
                        {
                            yield return c;
                        }
                    }
                    else
                    {
                        yield return c;
                    }
                }
            }
        }

        protected IEnumerable<GameObject> headlessGameObjects
        {
            get
            {
                // Each object in the Parents of a kept component is returned once.
                return headlessComponents.SelectMany(X => X.Parents).Distinct();
            }
        }
        #endregion
    }
}
