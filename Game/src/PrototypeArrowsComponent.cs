using System;
using System.Collections.Generic;
using Ixtarex.Engine;
using System.Linq;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Buildings/Prototype Arrows")]
    class PrototypeArrowsComponent : Component
    {
        GameObject[] Arrows = new GameObject[4];
        List<BuildingComponent> buildings = new List<BuildingComponent>();

        int tileSize;

        public List<Vector3> Offsets { get; set; }

        public override void OnStart()
        {
            base.OnStart();

            Arrows[0] = GameObject.GetChildByName("Left", true);
            Arrows[1] = GameObject.GetChildByName("Right", true);
            Arrows[2] = GameObject.GetChildByName("Up", true);
            Arrows[3] = GameObject.GetChildByName("Down", true);

            var gameplay = Scene.GetGameplay();
            var grid =  gameplay.GetComponent<PlacementGridComponent>();
            tileSize = grid.TileSize;

            UpdateSelectionArrows();
        }

        public override void OnUpdate()
        {
            // I don't like updating it every frame but selection deselection is called via events
            // and if there is more than 1 frame of difference between arguments it generates weird results
            // that will require a general fix that is out of the scope of the fix

            UpdateSelectionArrows();
        }

        public void UpdateSelectionArrows()
        {
            // Needs one offset per arrow, in the order left, right, up, down. With fewer than four
            // offsets or no selection, the whole arrow group is hidden.
            if (buildings.Count == 0 || Offsets == null || Offsets.Count < 4)
            {
                GameObject.Enabled = false;
            }
            else
            {
                // updating position and scale of each arrow individually to provide a generic solution for different buildings sizes
                var r = Rect.Union(buildings.Select(x => x.Area).ToArray());
                var center = r.Center;

                Arrows[0].LocalPosition = Offsets[0] - new Vector3(r.Width/2.0f, 0, 0);
                Arrows[1].LocalPosition = Offsets[1] + new Vector3(r.Width/2.0f, 0, 0);
                Arrows[2].LocalPosition = Offsets[2] - new Vector3(0, 0, r.Height/2.0f);
                Arrows[3].LocalPosition = Offsets[3] + new Vector3(0, 0, r.Height/2.0f);

                // Only X and Z follow the selection; the group's current height is kept.
                GameObject.WorldPosition = new Vector3(center.X, GameObject.WorldPosition.Y, center.Y);

                GameObject.Enabled = true;
            }
        }

        public void AddBuildingSelection(BuildingComponent building)
        {
            // Selection changes made outside the build phase are ignored, so the arrows keep their
            // last state.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                if (building == null || buildings.Contains(building))
                    return;

                buildings.Add(building);
                UpdateSelectionArrows();
            }
        }

        public void RemoveBuildingSelection(BuildingComponent building)
        {
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                if (building == null || !buildings.Contains(building))
                    return;

                buildings.Remove(building);
                UpdateSelectionArrows();
            }
        }

        public bool HasMovableBuilding()
        {
            // Throws if a selected building lacks a BuildingPlacementComponent.
            return buildings.FirstOrDefault(x => x.GetComponent<BuildingPlacementComponent>().Movable) != null;
        }
    }
}
