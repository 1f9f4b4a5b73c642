/*
 * Keeps a per-template count of statues available to build, capped by each statue's
 * MaxInInventory. OnStart builds a StatueInfo for every template in Statues and subscribes to the
 * constructor's BuildingBuilding event, and OnStop unsubscribes. AddStatue finds a template by
 * name and adds one to its count. Each building raised with a StatueComponent removes one from the
 * count of its base template.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    class StatuesManagerComponent : Component
    {
        public List<Template> Statues { get; set; }
        private Dictionary<Template, StatueInfo> StatueInfos = new Dictionary<Template, StatueInfo>();
        private Dictionary<Template, int> StatuesToBuildInventory = new Dictionary<Template, int>();

        public StatuesManagerComponent()
        {
            Statues = new List<Template>();
        }

        public override void OnStart()
        {
            base.OnStart();

            foreach (Template t in Statues)
                StatueInfos[t] = new StatueInfo(t);
            Scene.GetGameplay().GetComponent<ConstructorComponent>().BuildingBuilding += StatuesManagerComponent_BuildingBuilding;
        }

        public override void OnStop()
        {
            base.OnStop();
            Scene.GetGameplay().GetComponent<ConstructorComponent>().BuildingBuilding -= StatuesManagerComponent_BuildingBuilding;
        }

        /// <summary>
        /// Searches StatueInfos one entry at a time and returns null when no statue has the given
        /// name.
        /// </summary>
        Template TemplateFromName(string name)
        {
            foreach (var kp in StatueInfos)
            {
                if (kp.Value.Name == name)
                    return kp.Value.Template;
            }

            return null;
        }

        public void AddStatue(string name)
        {
            Template t = TemplateFromName(name);
            int current = StatuesToBuildInventory.GetValueOrDefault(t, 0);
            // At the cap the call does nothing; for example, with MaxInInventory 2 and a current
            // count of 2, the count stays 2.
            if (current < StatueInfos[t].MaxInInventory)
                StatuesToBuildInventory[t] = current + 1;
        }

        public bool HasInInventory(Template statue)
        {
            return StatuesToBuildInventory.GetValueOrDefault(statue, 0) > 0;
        }

        public void RemoveStatue(Template type)
        {
            var count = StatuesToBuildInventory.GetValueOrDefault(type, 0);
            // The count never drops below zero, and removing a template that has no entry stores
            // it with a count of 0.
            StatuesToBuildInventory[type] = GameMath.Max(count - 1, 0);
        }

        private void StatuesManagerComponent_BuildingBuilding(object sender, BuildingComponent building)
        {
            var sc = building.GetComponent<StatueComponent>();
            if (sc != null)
                RemoveStatue(sc.GameObject.Template.GetTemplateFromBase());
        }
    }
}
