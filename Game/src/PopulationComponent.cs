/*
 * Spawns ambient peasants around ordinary buildings, sends some of them to help with an active
 * upgrade and hides them when a battle starts. The first OnUpdate optionally drops censored
 * templates, gathers upgrades, picks up an upgrade already in progress and spawns a population
 * sized from the building count. After that, until battle, it rechecks upgrades every 30 updates
 * and releases builders once the upgrade ends. OnPostStart subscribes to battle-phase and
 * obstruction events, and OnStop removes both subscriptions. spawnedPeasants is the shared roster
 * that spawning, building, hiding and the public query and kill methods all read or shrink.
 */
using Ixtarex.Engine;
using Random = System.Random;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [Component("Game Specific/Buildings/Population")]
    public class PopulationComponent : Component
    {
        /// <summary>
        /// A spawnable peasant template and its relative weight. Weights are divided by their sum,
        /// so weights of 1, 1 and 2 aim for 25%, 25% and 50% of spawns.
        /// </summary>
        public class Peasant
        {
            public Template Template { get; set; }
            public float PopulationRatio { get; set; }

            public Peasant()
            {
                PopulationRatio = 1f;
            }
        }

        /// <summary>
        /// Cached UpgradeComponents, refreshed on the first update and on obstruction changes.
        /// CheckUpgrade scans only this list.
        /// </summary>
        List<UpgradeComponent> upgrades = new List<UpgradeComponent>();
        /// <summary>
        /// Peasants this component spawned and still tracks. The first MaxBuilders entries are the
        /// ones sent to build.
        /// </summary>
        List<WorkerComponent> spawnedPeasants = new List<WorkerComponent>(32);
        bool battleStarted;
        /// <summary>
        /// Counts updates before battle so that CheckUpgrade runs on every 30th one.
        /// </summary>
        int upgradeCheckCounter;
        AttackPhaseComponent attackPhase;
        GamePathfindingComponent pathfinder;
        /// <summary>
        /// The upgrade the peasants are building, or null. It is set in CheckUpgrade and cleared in
        /// EndUpgrade.
        /// </summary>
        UpgradeComponent upgrading;
        Random random = new Random();
        /// <summary>
        /// False until the first OnUpdate has done the one-time setup. OnStop resets it.
        /// </summary>
        bool initialized;

        public List<PopulationComponent.Peasant> Peasants { get; set; }
        public List<string> CensoredCountries { get; set; }
        public List<string> CensoredTemplates { get; set; }

        public int NumPeasantPerBuilding { get; set; }
        public int MinPopulation { get; set; }
        public int MaxPopulation { get; set; }
        public int MaxBuilders { get; set; }

        /// <summary>
        /// True only when both censor lists are set and CensoredCountries contains the current
        /// language name in lower case, so entries must be lower case to match.
        /// </summary>
        [DoNotSerialize]
        public bool NoBreastMode
        {
            get
            {
                return CensoredTemplates != null && CensoredCountries != null && CensoredCountries.Contains(LocalizationManager.GetLanguageName().ToLower());
            }
        }

        [Sound]
        public string CrowdPanicSfx { get; set; }

        public PopulationComponent()
        {
            MinPopulation = 2;
            MaxPopulation = 30;
            MaxBuilders = 8;
            NumPeasantPerBuilding = 2;
            Peasants = new List<Peasant>();
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            var gameplay = Scene.GetGameplay();
            attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
            attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;

            pathfinder = gameplay.GetComponent<GamePathfindingComponent>();
            pathfinder.ObstructionChangeEvent += OnObstructionChanged;
        }

        public override void OnStop()
        {
            base.OnStop();

            attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
            pathfinder.ObstructionChangeEvent -= OnObstructionChanged;

            initialized = false;
            Peasants.Clear();
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Censoring runs before the first spawn, so removed templates are never chosen. Each
            // censored entry removes every template whose resource name ends with it.
            if (!initialized)
            {
                if (NoBreastMode)
                {
                    foreach (string censored in CensoredTemplates)
                    {
                        Peasants.RemoveAll(x => x.Template.ResourceName.EndsWith(censored));
                    }
                }

                // Order matters: the list must be filled before CheckUpgrade runs, and
                // CheckUpgrade must run before SpawnAll so new peasants are assigned to the
                // upgrade as they spawn.
                UpdateUpgradeList();
                CheckUpgrade();
                SpawnAll();
                initialized = true;
            }
            if (!battleStarted)
            {
                // Once battle starts these checks stop. Before that, every 30th update looks for a
                // new upgrade, and every update ends an upgrade whose Upgrading flag has cleared.
                if (++upgradeCheckCounter % 30 == 0) CheckUpgrade();
                if (upgrading != null && !upgrading.Upgrading) EndUpgrade();
            }
        }

        /// <summary>
        /// Battle phases stop obstruction-driven checks and hide the peasants. Result phases only
        /// stop the remaining peasants from moving.
        /// </summary>
        void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            if (newPhase == AttackPhaseComponent.BattlePhase.Battle ||
                newPhase == AttackPhaseComponent.BattlePhase.DuelBattle)
            {
                pathfinder.ObstructionChangeEvent -= OnObstructionChanged;
                HidePeasants();
                battleStarted = true;
            }
            else if (newPhase == AttackPhaseComponent.BattlePhase.Results || newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
            {
                foreach (var peasant in this.spawnedPeasants)
                    peasant.StopMoving();
            }
        }

        void SpawnAll()
        {
            int numBuildings = PeasantBuildings.Count();
            int numPeasants = 0;
            if (numBuildings > 0)
            {
                // For example, 5 buildings at 2 each give 10, and 20 buildings give 40, which is
                // clamped to 30. With no buildings nobody spawns, so MinPopulation does not apply
                // then.
                numPeasants = GameMath.Clamp(numBuildings * NumPeasantPerBuilding, MinPopulation, MaxPopulation);
            }
            for (int i = 0; i < numPeasants; i++) SpawnPeasant();
        }

        void SpawnPeasant()
        {
            // With no templates, nothing spawns.
            if (Peasants.Count > 0)
            {
                float totalRatio = Peasants.Sum(x => x.PopulationRatio);

                // Picks the template whose target share most exceeds its current share. For
                // example, with weights 1 and 3 and one peasant of each, A scores 0.25−0.5 and B
                // scores 0.75−0.5, so B is spawned.
                Template templateToSpawn = Peasants.MaxBy(x =>
                {
                    float totalProbabilityOfSpawning = x.PopulationRatio / totalRatio;
                    float currentPercentageOfSpawns = (float)spawnedPeasants.Count(y => y.Template == x.Template) / spawnedPeasants.Count;

                    return totalProbabilityOfSpawning - currentPercentageOfSpawns;
                }).Template;

                // Spawned at the origin with a random yaw about the up axis, before
                // TeleportToNextPosition is called.
                var rotation = Quaternion.FromAngleAxis(Angle.FromDegrees(360f * (float)random.NextDouble()), Vector3.Up);
                var gameObject = Scene.Root.AddGameObject(templateToSpawn, Vector3.Zero, rotation);
                var component = gameObject.GetComponent<WorkerComponent>();
                spawnedPeasants.Add(component);
                // Only peasants whose roster position is below MaxBuilders join an active upgrade,
                // matching the builders chosen in CheckUpgrade.
                if (upgrading != null && spawnedPeasants.Count <= MaxBuilders)
                    component.Build(upgrading.GetComponent<BuildingComponent>());
                component.TeleportToNextPosition();
            }
        }

        void UpdateUpgradeList()
        {
            upgrades = Scene.EnumerateActiveComponents<UpgradeComponent>().ToList();
        }

        void CheckUpgrade()
        {
            // Only one upgrade is tracked at a time. The first upgrading entry whose building
            // exists and is targetable wins, and up to MaxBuilders peasants from the front of the
            // roster are sent to it.
            if (upgrading == null)
            {
                foreach (var x in upgrades)
                {
                    if (x.Upgrading)
                    {
                        BuildingComponent building = x.GetComponent<BuildingComponent>();
                        if (building != null && building.Targetable)
                        {
                            upgrading = x;
                            for (int i = 0; i < spawnedPeasants.Count && i < MaxBuilders; i++)
                                spawnedPeasants[i].Build(building);
                            break;
                        }
                    }
                }
            }
        }

        void EndUpgrade()
        {
            // Every tracked peasant is told to stop building, not only the builders.
            foreach (var peasant in spawnedPeasants) peasant.StopBuilding();
            upgrading = null;
        }

        void OnObstructionChanged()
        {
            // Rebuilds the upgrade cache and rechecks. This handler is unsubscribed once battle
            // starts.
            UpdateUpgradeList();
            CheckUpgrade();
        }

        void HidePeasants()
        {
            // Peasants hide in main buildings, or in the peasant buildings when there are no main
            // buildings. Squared distance gives the same nearest building without a square root.
            var hideBuildings = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsMainBuilding).ToList();
            if(hideBuildings.Count == 0)
            {
                hideBuildings.AddRange(PeasantBuildings);
            }
            foreach (var peasant in spawnedPeasants)
            {
                var peasantHealth = peasant.GetComponent<HealthComponent>();
                if (peasant.IsAlive)
                {
                    var closestBuilding = hideBuildings.MinBy(x => Vector3.DistanceSq(peasant.GameObject.WorldPosition, x.GameObject.WorldPosition));
                    // A peasant leaves the roster only when the HideInto callback runs.
                    peasant.HideInto(closestBuilding, () => spawnedPeasants.Remove(peasant));
                }
            }

            // The panic sound is skipped in headless mode or when no sound is set.
            if (!Scene.Headless && !string.IsNullOrEmpty(CrowdPanicSfx)) VoxManager.PlaySound(CrowdPanicSfx);
        }

        /// <summary>
        /// Plain buildings (Category.Building) that are built, targetable, alive, store no resources and have no
        /// "tower" in their name.
        /// </summary>
        IEnumerable<BuildingComponent> PeasantBuildings => Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt && x.BuildingType == BuildingComponent.Category.Building && x.Targetable && x.GetComponent<HealthComponent>().Alive && x.GetComponent<ResourceStorageComponent>() == null && !x.GameObject.Name.ToLower().Contains("tower"));

        #region API

        /// <summary>
        /// A lazy view of the roster, evaluated each time it is enumerated.
        /// </summary>
        public IEnumerable<GameObject> AllPeasants => spawnedPeasants.Select(x => x.GameObject);

        /// <summary>
        /// Uses full 3D distance and includes peasants exactly at the radius.
        /// </summary>
        public IEnumerable<GameObject> GetPeasants(Vector3 position, float radius)
        {
            return spawnedPeasants
                    .Where(x => (x.GameObject.WorldPosition - position).Length <= radius)
                    .Select(x => x.GameObject);
        }

        /// <summary>
        /// Tests the X/Z ground-plane position against the rect and ignores height.
        /// </summary>
        public IEnumerable<GameObject> GetPeasants(Rect area)
        {
            return spawnedPeasants
                    .Where((x) =>
                               {
                                   Vector3 position = x.GameObject.WorldPosition;
                                   return area.Contains(new Vector2(position.X, position.Z));
                               })
                    .Select(x => x.GameObject);
        }

        public void KillPeasants(Vector3 position, float radius)
        {
            KillPeasants(x => (x - position).Length <= radius);
        }

        public void KillPeasants(Rect area)
        {
            KillPeasants((x) => area.Contains(new Vector2(x.X, x.Z)));
        }

        void KillPeasants(Func<Vector3, bool> shouldKill)
        {
            // Walks backwards so that RemoveAt doesn't shift entries that have not been visited
            // yet. Each match is killed and dropped from the roster.
            for (int i = spawnedPeasants.Count - 1; i >= 0; i--)
            {
                var peasant = spawnedPeasants[i];
                if (shouldKill(peasant.GameObject.WorldPosition))
                {
                    peasant.Kill();
                    spawnedPeasants.RemoveAt(i);
                }
            }
        }

        #endregion
    }
}
