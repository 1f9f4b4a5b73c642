/*
 * Caches a statue template's bonus type, inventory cap and name by making one example instance and
 * reading its StatueComponent, so callers can look these values up without creating instances
 * themselves.
 */
using Ixtarex.Engine;
using System;

namespace Game
{
    class StatueInfo
    {
        public StatueInfo(Template template)
        {
            var sc = template.MakeExampleInstance().RootObject.GetComponent<StatueComponent>();
            Type = sc.Type;
            MaxInInventory = sc.MaxInInventory;
            Name = sc.GameObject.Name;
            Template = template;
        }

        public Template Template
        {
            get;
            private set;
        }

        public StatueBonusType Type
        {
            get;
            private set;
        }

        public int MaxInInventory
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }
    }
}
