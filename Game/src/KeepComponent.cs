/*
 * Enables a keep's battle camps up to AvailableCamps and, outside headless mode, places locked
 * training-ground objects at the disabled ones. UpdateLockedBattleCamps runs after start and
 * whenever AvailableCamps changes. It numbers each camp, toggles it, positions the placeholder
 * objects held in lockedBattleCamps and destroys any extras. Each placeholder gets the keep level
 * whose BuildingUpgradeComponent camp count matches its slot. LockedTrainingGroundComponent shows
 * that level as a Build-phase error message.
 */
using Ixtarex;
using Ixtarex.Engine;
using System;
using System.Collections.Generic;

namespace Game
{
    [Ixtarex.Engine.Component("Game Specific/Buildings/Keep", false)]
    [Ixtarex.Engine.KeepInHeadlessMode(true)]
    public class KeepComponent : Ixtarex.Engine.Component
    {
        public Template LockedTrainingCamps { get; set; }

        private int availableCamps = 0;
        public int AvailableCamps
        {
            get
            {
                return availableCamps;
            }

            set
            {
                // Only a real change re-runs the update, so assigning the same count does nothing.
                if (availableCamps != value)
                {
                    availableCamps = value;
                    UpdateLockedBattleCamps();
                }
            }
        }

        public List<GameObject> BattleCamps { get; set; }

        private List<GameObject> lockedBattleCamps = new List<GameObject>(4);

        public override void OnPostStart()
        {
            base.OnPostStart();

            UpdateLockedBattleCamps();
        }

        private void UpdateLockedBattleCamps()
        {
            if (BattleCamps != null)
            {
                int lockedBattleCampsCount = 0;
                for (int i = 0; i < BattleCamps.Count; i++)
                {
                    if (BattleCamps[i] != null)
                    { 
                        // Initialize index
                        BuildingComponent comp = BattleCamps[i].GetComponent<BuildingComponent>();
                        if (comp != null)
                        {
                            // Indexes are 1-based: the first camp in the list gets 1.
                            comp.BuildingIndex = i + 1;
                        }

                        // Enable or disable
                        BattleCamps[i].Enabled = (i < AvailableCamps);

                        // Instantiate locked training ground if needed
                        if (!Scene.Headless && LockedTrainingCamps != null && !BattleCamps[i].Enabled)
                        {
                            // The counter is raised before the compare. When the list holds no
                            // more entries than the new count, a new placeholder is added;
                            // otherwise the existing one at that slot is moved. With
                            // AvailableCamps 2 and four camps, camps at indexes 2 and 3 are
                            // disabled and get placeholders.
                            if (lockedBattleCamps.Count <= ++lockedBattleCampsCount)
                            {
                                lockedBattleCamps.Add(Scene.Root.AddGameObject(LockedTrainingCamps, BattleCamps[i].WorldPosition));
                            }
                            else
                            {
                                lockedBattleCamps[lockedBattleCampsCount - 1].WorldPosition = BattleCamps[i].WorldPosition;
                            }
                            // The camp at index 2 asks for the level where Keep.AvailableCamps
                            // equals 3.
                            lockedBattleCamps[lockedBattleCampsCount - 1].GetComponent<LockedTrainingGroundComponent>().KeepLevelRequired = GetKeepLevelForNumAvailable("Keep.AvailableCamps", i + 1);
                        }
                    }
                }

                // Placeholders beyond those used in this pass are destroyed from the end, e.g.
                // after AvailableCamps rises.
                while (lockedBattleCamps.Count > lockedBattleCampsCount)
                {
                    lockedBattleCamps[lockedBattleCamps.Count - 1].Destroy();
                    lockedBattleCamps.RemoveAt(lockedBattleCamps.Count - 1);
                }
            }
        }

        public int GetKeepLevelForNumAvailable(string columnName, int numAvailable)
        {
            BuildingUpgradeComponent buc = GetComponent<BuildingUpgradeComponent>();
            // Scans level indexes from 0 up to HighestLevel and returns the first whose column
            // value equals numAvailable, or -1 if none matches.
            for (int i = 0; i < buc.HighestLevel; i++)
            {
                var lvl = buc.GetValue<int>(columnName, i);
                if (lvl == numAvailable)
                {
                    return i++;
                }
            }
            return -1;
        }
    }

    [Component("Game Specific/Buildings/Locked Training Ground", false)]
    public class LockedTrainingGroundComponent : Ixtarex.Engine.Component
    {
        public int KeepLevelRequired;

        /// <summary>
        /// Stays null until OnStart, so ShowErrorMsg does nothing before then.
        /// </summary>
        private HUDComponent hud = null;

        public override void OnStart()
        {
            base.OnStart();

            hud = Scene.GetGameplay().GetComponent<HUDComponent>();
        }

        public void ShowErrorMsg()
        {
            if (hud != null && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                hud.ShowErrorMessage(
                    LocalizationManager.FormatString("menu.TrainingGroundKeepLevelRequired", KeepLevelRequired));
            }
        }
    }


}
