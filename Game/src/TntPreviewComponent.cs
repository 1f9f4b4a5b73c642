/*
 * Builds the TNT preview as square area markers laid out in a plus shape: one marker in the centre
 * and four more for each later explosion step. Setup adds or removes markers to reach the needed
 * count and copies each marker's boolean-switch object lists into this object's own
 * BooleanSwitchEnablerComponent, so one switch toggles every marker. It then rescales the markers
 * and places them.
 */
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Spells/TNT Preview")]
    public class TntPreviewComponent : Component
    {
        [PrePoolAttack(17, 17)]
        public Template AreaTemplate { get; set; }

        private static readonly Vector3[] offsetDirs =
        {
            Vector3.Front,
            Vector3.Back,
            Vector3.Right,
            Vector3.Left
        };

        private float currentDimension;

        private List<GameObject> areas = new List<GameObject>(17);

        private BooleanSwitchEnablerComponent booleanSwitch;

        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }

        public void Setup(int numExplosions, float areaDimension)
        {
            // For example, numExplosions 4 gives 1 + 3 * 4 = 13 markers, and 0 or a negative value
            // gives 1. The pre-pool count and list capacity of 17 match 5 steps.
            int areasNeeded = 1 + (GameMath.Max(numExplosions, 1) - 1) * 4;
            // Before the last marker is destroyed, its objects are taken out of the parent
            // switch's lists, so the switch never refers to destroyed objects.
            while (areas.Count > areasNeeded)
            {
                booleanSwitch = booleanSwitch ?? GetComponent<BooleanSwitchEnablerComponent>();
                areas[areas.Count - 1].GetComponent<BooleanSwitchEnablerComponent>()
                    .TrueObjects.ForEach(x => booleanSwitch.TrueObjects.Remove(x));
                areas[areas.Count - 1].GetComponent<BooleanSwitchEnablerComponent>()
                    .FalseObjects.ForEach(x => booleanSwitch.FalseObjects.Remove(x));
                areas[areas.Count - 1].Destroy();
                areas.RemoveAt(areas.Count - 1);
            }

            while (areas.Count < areasNeeded)
            {
                var area = GameObject.AddGameObject(AreaTemplate, GameObject.WorldPosition);
                areas.Add(area);
                area.LocalScale = areaDimension * Vector3.One;
                booleanSwitch = booleanSwitch ?? GetComponent<BooleanSwitchEnablerComponent>();
                // The parent switch's lists may start out null, so they are created before the
                // marker lists are appended.
                if (booleanSwitch.TrueObjects == null)
                    booleanSwitch.TrueObjects = new List<GameObject>();
                if (booleanSwitch.FalseObjects == null)
                    booleanSwitch.FalseObjects = new List<GameObject>();

                booleanSwitch.TrueObjects.AddRange(area.GetComponent<BooleanSwitchEnablerComponent>().TrueObjects);
                booleanSwitch.FalseObjects.AddRange(area.GetComponent<BooleanSwitchEnablerComponent>().FalseObjects);
            }

            // Markers created above already have the new scale, so a full rescale is needed only
            // when the dimension changes.
            if (currentDimension != areaDimension)
            {
                foreach (var area in areas)
                    area.LocalScale = areaDimension*Vector3.One;
                currentDimension = areaDimension;
            }

            for (int i = 1; i < numExplosions; i++)
            {
                for (int j = 0; j < 4; j++)
                    areas[(i - 1)*4 + j + 1].LocalPosition = (areaDimension*i)*offsetDirs[j];
            }
        }
    }
}
