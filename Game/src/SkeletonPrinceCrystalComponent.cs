/*
 * A crystal that acts as outpost watch for the troops its ReinforcementSpellComponent spawns. Each
 * spawned soldier is pointed back at this crystal, which answers closest-soldier queries around
 * its own position within OutpostWatchRange, for as long as it is alive.
 */
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Skeleton Prince Crystal", false)]
    class SkeletonPrinceCrystalComponent : Component, IOutpostWatch
    {
        public float OutpostWatchRange { get; set; }

        private ObjectTrackerComponent objectTracker;
        private HealthComponent health;

        public override void OnStart()
        {
            base.OnStart();

            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            health = GetComponent<HealthComponent>();
            // Removed again in OnStop. Both calls need a ReinforcementSpellComponent on the same
            // object.
            GetComponent<ReinforcementSpellComponent>().OnTroopSpawned += SkeletonPrinceCrystalComponent_OnTroopSpawned;
            
        }

        public override void OnStop()
        {
            base.OnStop();
            GetComponent<ReinforcementSpellComponent>().OnTroopSpawned -= SkeletonPrinceCrystalComponent_OnTroopSpawned;
        }

        void SkeletonPrinceCrystalComponent_OnTroopSpawned(object sender, GameObject e)
        {
            // Every spawned troop must carry a SoldierComponent.
            e.GetComponent<SoldierComponent>().OutpostWatch = this;
        }

        public GameObject GetClosestAround(Vector3 observerPosition, bool defensive)
        {
            // A dead crystal returns null, so its troops no longer get targets from it.
            if (!health.Alive)
                return null;

            return objectTracker.GetClosestSoldiersFromAroundPosition(
                defensive,
                observerPosition,
                GameObject.WorldPosition,
                OutpostWatchRange,
                ObjectTrackerComponent.NotAttackableFilters | ObjectTrackerComponent.ExcludeFilter.NonReachable);
        }

        public bool IsInRange(Vector3 position)
        {
            // Inclusive: a point exactly at OutpostWatchRange counts as in range.
            return GameObject.WorldPosition.Distance(position) <= OutpostWatchRange;
        }
    }
}
