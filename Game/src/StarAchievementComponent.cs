/*
 * Tracks three star objectives during an attack: every lootable resource taken, a main building
 * destroyed, and every targetable defense or prop building destroyed. OnStart caches the resources
 * and HUD components and leaves the component disabled. OnPostStart enables it only in the Attack
 * phase with IsActive set, snapshots the health components of the relevant buildings and builds
 * the goal list. OnConstantUpdate then polls each unmet goal; the first time a goal holds, it
 * marks the goal achieved and tells the HUD to show that goal's message.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [Component("Game Specific/Meta/Star Achievement", false)]
    public class StarAchievementComponent : Component
    {
        ResourcesComponent   resources;
        HUDComponent         hud;
        /// <summary>
        /// Set to true by the constructor; if it is false when OnPostStart runs, the component
        /// stays disabled even in the Attack phase.
        /// </summary>
        private bool isActive = false;

        public bool IsActive
        {
            get => isActive;
            set => isActive = value;
        }

        /// <summary>
        /// These lists are filled in OnPostStart, and the goal checks read them on each update
        /// instead of querying the scene again.
        /// </summary>
        List<HealthComponent> mainBuildingHealth         = new List<HealthComponent>(2);
        List<HealthComponent> allBuildingHealth          = new List<HealthComponent>(128);
        List<GoalStatus>       goals                     = new List<GoalStatus>(3);

        public enum Goal
        {
            AllResourcesLooted,
            MainBuildingDestroyed,
            AllBuildingsDestroyed,
        }
        public class GoalStatus
        {
            public bool Achieved;
            public Goal Goal;
            public string MsgId;
            public Func<bool> Func;
            public GoalStatus( Goal goal, Func<bool> achievementFunc, string msg )
            {
                Goal = goal;
                Func = achievementFunc;
                MsgId = msg;
            }
        }


        public StarAchievementComponent()
        {
            IsActive = true;
        }

        public bool IsGoalAchieved( Goal goal )
        {
            // Returns false for a goal that is not in the list, which is the case before
            // SetupGoals runs or after OnStop clears the goals.
            var status = goals.FirstOrDefault(x => x.Goal == goal);

            return ( status != null ) ? status.Achieved : false;
        }

        public override void OnStart()
        {
            base.OnStart();
            var gomeplayGO = this.Scene.GetGameplay();

            resources   = gomeplayGO.GetComponent<ResourcesComponent>();
            hud         = gomeplayGO.GetComponent<HUDComponent>();
            this.Enabled = false;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            foreach (var goal in goals)
            {
                // Achieved goals are skipped, so each HUD star message is sent at most once per
                // SetupGoals call.
                if (goal.Achieved == false)
                {
                    if ( goal.Func() )
                    {
                        goal.Achieved = true;
                        hud.DispatchEvent("SHOW_OBJECTIVE_STAR", new MultiReturn<string>(goal.MsgId) );
                    }
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            // Clears the main-building list and the goals; allBuildingHealth is instead cleared in
            // OnPostStart just before it is refilled.
            mainBuildingHealth.Clear();
            goals.Clear();
        }

        public override void OnPostStart()
        {
            base.OnPostStart();
            var phase = this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            if (phase == PhaseComponent.Phase.Attack && IsActive == true)
            {
                this.Enabled = true;
                mainBuildingHealth.Clear();
                // Only built main buildings count. The list can hold more than one, and
                // KeepDestroyed succeeds when any one of them dies.
                mainBuildingHealth.AddRange(this.Scene.EnumerateActiveComponents<BuildingComponent>()
                                                .Where(x => x.IsBuilt && x.IsMainBuilding)
                                                .Select(x => x.GetComponent<HealthComponent>()));

                // The query is only run when AddRange enumerates it. Main buildings, untargetable
                // buildings and categories other than Defense and Prop never count toward the
                // all-buildings goal.
                var allBuildingOfInterest = this.Scene.EnumerateActiveComponents<BuildingComponent>()
                                                .Where(x => x.IsBuilt
                                                        && (x.BuildingType == BuildingComponent.Category.Defense || x.BuildingType == BuildingComponent.Category.Prop)
                                                        && x.Targetable
                                                        && x.IsMainBuilding == false)
                                                .Select(x => x.GetComponent<HealthComponent>());

                allBuildingHealth.Clear();
                allBuildingHealth.AddRange(allBuildingOfInterest);
                SetupGoals();
            }
            else
            {
                this.Enabled = false;
            }
        }

        private void SetupGoals()
        {
            goals.Clear();
            goals.Add(new GoalStatus(Goal.AllResourcesLooted, AllResourcesLooted, "menu.AllResourcesLooted"));
            goals.Add(new GoalStatus(Goal.MainBuildingDestroyed, KeepDestroyed, "menu.KeepDestroyed"));
            goals.Add(new GoalStatus(Goal.AllBuildingsDestroyed, AllBuildingsDestroyed, "menu.AllBuildingsDestroyed"));
        }

        private bool AllResourcesLooted()
        {
            // Checks every ResourceType value; a single type with any nonzero lootable amount,
            // such as 1 left, makes the goal false.
            var resType = Enum.GetValues(typeof(ResourcesComponent.ResourceType)).Cast<ResourcesComponent.ResourceType>();
            foreach (var type in resType)
            {
                if ( resources.GetLootableResources(type) != 0 )
                {
                    return false;
                }
            }
            return true;
        }

        private bool KeepDestroyed()
        {
            // Succeeds as soon as one main building is no longer alive; with an empty list it
            // stays false.
            foreach (var destruct in mainBuildingHealth)
            {
                if (destruct.Alive == false)
                {
                    return true;
                }
            }

            return false;
        }

        private bool AllBuildingsDestroyed()
        {
            // With an empty list this returns true, so a base with no counted buildings meets the
            // goal on the first poll.
            foreach (var destruct in allBuildingHealth)
            {
                if (destruct.Alive == true)
                {
                    return false;
                }
            }

            return true;
        }
    }

}
