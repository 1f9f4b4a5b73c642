/*
 * Keeps the Skeleton Prince hero on this tower as an invincible, non-controllable guard, and
 * drives a set of troop-spawning crystals. Each update, once TimeIntervalBetweenCrystalTroopSpawn
 * has passed on the commander's clock, every crystal with an attacking soldier within
 * CrystalDetectionRange spawns troops, and those troops are marked defensive. Dead crystals
 * unsubscribe and leave the list. When the tower dies, a living prince is dropped to ground height
 * and reset. Troops the prince spawns use this tower as their outpost watch.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Skeleton Prince Tower", false)]
    class SkeletonPrinceTowerComponent : Component, IOutpostWatch
    {
        HealthComponent health;
        HealthComponent princeHealth;
        ObjectTrackerComponent objectTracker;
        public GameObject SkeletonPrince { get; set; }
        public float OutpostWatchRange { get; set; }
        public List<GameObject> TroopSpawningCrystals { get; set; }
        public float TimeIntervalBetweenCrystalTroopSpawn { get; set; }
        public float CrystalDetectionRange { get; set; }

        /// <summary>
        /// Starts at the default DateTime, its minimum value, so the first check passes on the
        /// first update.
        /// </summary>
        [DoNotSerialize]
        public DateTime LastTroopSpawnedTimestamp { get; set; }

        public SkeletonPrinceTowerComponent()
        {
            TroopSpawningCrystals = new List<GameObject>();
        }

        /// <summary>
        /// SkeletonPrince must be set before this runs. Every crystal needs both a HealthComponent
        /// and a ReinforcementSpellComponent.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            princeHealth = SkeletonPrince.GetComponent<HealthComponent>();
            princeHealth.Invincible = true;
            SkeletonPrince.GetComponent<HeroComponent>().TouchControlEnabled = false;
            SkeletonPrince.GetComponent<HeroComponent>().HideHeroGlow(true);
            SkeletonPrince.GetComponent<ReinforcementSpellComponent>().OnTroopSpawned += SkeletonPrinceTowerComponent_OnTroopSpawned;
            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            // Removing the prince from the defending soldiers keeps tracker queries for defenders
            // from returning him.
            objectTracker.UnregisterDefendingSoldier(SkeletonPrince);

            health = GetComponent<HealthComponent>();
            health.OnDeathEvent += OnTowerDestroyed;

            foreach (var crystal in TroopSpawningCrystals)
            {
                crystal.GetComponent<HealthComponent>().OnDeathEvent += OnCrystalDeathEvent;
                crystal.GetComponent<ReinforcementSpellComponent>().OnTroopSpawned += OnCrystalTroopSpawned;
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // Example: with a 10 s interval and a last spawn at 0 s, crystals are checked again
            // from just after 10 s.
            if (Scene.Commander.TimeStamp - LastTroopSpawnedTimestamp > TimeSpan.FromSeconds(TimeIntervalBetweenCrystalTroopSpawn))
            {
                var spawned = false;
                foreach (var crystal in TroopSpawningCrystals)
                {
                    if (objectTracker.GetClosest(TrackedObject.AttackingSoldier, crystal.WorldPosition, 0, CrystalDetectionRange,
                        ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.Cloacked) != null)
                    {
                        crystal.GetComponent<ReinforcementSpellComponent>().SpawnTroops();
                        spawned = true;
                    }
                }

                // The timestamp moves only when some crystal spawned, so the crystals react to the
                // first attacker that comes near.
                if(spawned)
                    LastTroopSpawnedTimestamp = Scene.Commander.TimeStamp;
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            health.OnDeathEvent -= OnTowerDestroyed;
            SkeletonPrince.GetComponent<ReinforcementSpellComponent>().OnTroopSpawned -= SkeletonPrinceTowerComponent_OnTroopSpawned;

            foreach (var crystal in TroopSpawningCrystals)
            {
                crystal.GetComponent<HealthComponent>().OnDeathEvent -= OnCrystalDeathEvent;
                crystal.GetComponent<ReinforcementSpellComponent>().OnTroopSpawned -= OnCrystalTroopSpawned;
            }
            // The list is emptied only after all handlers are detached, so no subscription is left
            // behind.
            TroopSpawningCrystals.Clear();
        }

        void OnTowerDestroyed(object sender, HealthComponent.DeathEventArgs e)
        {
            if (princeHealth.Alive)
            {
                // Vector3.Down.Dot(p) is −p.y, so this sets the prince's height to zero. Example:
                // y 12 adds −12 × Up.
                SkeletonPrince.WorldPosition += Vector3.Down.Dot(SkeletonPrince.WorldPosition) * Vector3.Up;
                SkeletonPrince.GetComponent<HeroSkeletonPrinceComponent>().ResetState(true);
            }
        }

        void SkeletonPrinceTowerComponent_OnTroopSpawned(object sender, GameObject e)
        {
            e.GetComponent<SoldierComponent>().OutpostWatch = this;
        }

        public GameObject GetClosestAround(Vector3 observerPosition, bool defensive)
        {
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
            return GameObject.WorldPosition.Distance(position) <= OutpostWatchRange;
        }

        /// <summary>
        /// Detaches both handlers before removal, so the update loop no longer asks this crystal to
        /// spawn.
        /// </summary>
        void OnCrystalDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            e.DeadGo.GetComponent<HealthComponent>().OnDeathEvent -= OnCrystalDeathEvent;
            e.DeadGo.GetComponent<ReinforcementSpellComponent>().OnTroopSpawned -= OnCrystalTroopSpawned;
            TroopSpawningCrystals.Remove(e.DeadGo);
        }

        void OnCrystalTroopSpawned(object sender, GameObject e)
        {
            // Crystal troops fight for the defending side.
            e.GetComponent<SoldierComponent>().IsDefensive = true;
        }

    }

}
