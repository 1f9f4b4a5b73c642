/*
 * Sets off a timed TNT blast pattern. After each ExplosionDelay of fixed-step time, the first step
 * blows up at the spell's position, and each later step n sets off four blasts n*DamageAreaSize
 * away to the front, back, right and left. After NumExplosions steps the object destroys itself.
 * Each blast damages everything the tracker returns inside a DamageAreaSize square. A target that
 * survives a blast is recorded, so later blasts deal it only MultiHitDamageRatio of the damage,
 * and enhanced casts multiply damage to barricades, walls and wall towers. Preview and cast checks
 * use two long rectangles covering the arms of the cross.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode]
    [Component("Game Specific/Spells/TNT Spell")]
    internal class TntSpellComponent : SpellComponent
    { 
        /// <summary>
        /// Counts steps, not blasts: 4 steps give 1 + 3 * 4 = 13 blasts.
        /// </summary>
        public int NumExplosions { get; set; } = 4;

        private static readonly Vector3[] explosionDirs =
        {
            Vector3.Front,
            Vector3.Back,
            Vector3.Right,
            Vector3.Left
        };

        public float ExplosionDelay
        {
            get { return explosionDelay.Seconds; }
            set { explosionDelay = ConstantTime.FromSeconds(value); }
        }

        [DisplayableParameter("Damage")]
        public int ExplosionDamage { get; set; }

        public float DamageAreaSize { get; set; }

        public float MultiHitDamageRatio { get; set; }

        public float WallDamageModifier_Enhanced { get; set; }

        [PrePoolAttack(17, 34)]
        public Template ExplosionFX { get; set; }

        [DisplayableParameter("Explosions")]
        public int TotalExplosions { get; set; }


        /// <summary>
        /// Health of targets that survived an earlier blast from this spell; cleared in OnStop.
        /// </summary>
        private readonly List<HealthComponent> hitHealth = new List<HealthComponent>();
        private ConstantTime explosionDelay;

        private ObjectTrackerComponent objectTracker;
        private PopulationComponent population;

        /// <summary>
        /// Index of the next step. timer gathers fixed-step time toward explosionDelay.
        /// </summary>
        private int explosion;
        private ConstantTime timer;

        public TntSpellComponent()
        {
            NumExplosions = 4;
            ExplosionDelay = 0.5f;
            DamageAreaSize = 15.0f;
            ExplosionDamage = 1000;
            MultiHitDamageRatio = 0.5f;
            WallDamageModifier_Enhanced = 3.0f;
        }

        public override void OnStart()
        {
            base.OnStart();

            // Starting at zero means the first blast comes after one full delay, not at once.
            timer = ConstantTime.Zero;
            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            population = objectTracker.GetComponent<PopulationComponent>();
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (explosion < NumExplosions)
            {
                timer += Scene.ConstantDeltaTime;
                if (timer >= explosionDelay)
                {
                    if (explosion == 0)
                    {
                        CreateExplosion(GameObject.WorldPosition);
                        explosion++;
                    }
                    else
                    {
                        for (int i = 0; i < explosionDirs.Length; i++)
                            CreateExplosion(GameObject.WorldPosition + explosion * DamageAreaSize * explosionDirs[i]);
                        explosion++;
                    }
                    timer = ConstantTime.Zero;
                }
            }
            else
            {
                GameObject.Destroy();
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            hitHealth.Clear();
        }

        private void CreateExplosion(Vector3 position)
        {
            if (!Scene.Headless)
                Scene.Root.AddGameObject(ExplosionFX, position);
            // Builds a square of side DamageAreaSize centred on the blast, using X and Z as the
            // ground plane.
            var allUnits = objectTracker.GetAll(TrackedObject.All, new Rect(position.X - DamageAreaSize / 2,
                                                                            position.Z - DamageAreaSize / 2,
                                                                            DamageAreaSize, DamageAreaSize)).ToList();
            foreach (var unit in allUnits)
            {
                var health = unit.GetComponent<HealthComponent>();
                var alreadyHit = hitHealth.Contains(health);
                var damageModifier = 1.0f;
                // A target hit again by a later blast takes MultiHitDamageRatio, 0.5 by default,
                // of the damage.
                if (alreadyHit)
                {
                    damageModifier = MultiHitDamageRatio;
                }

                if (IsEnhanced)
                {
                    var building = unit.GetComponent<BuildingComponent>();
                    var isWall = building != null
                                 && (building.BuildingType == BuildingComponent.Category.Barricade
                                     || building.BuildingType == BuildingComponent.Category.Wall
                                     || building.BuildingType == BuildingComponent.Category.WallTower);

                    if (isWall)
                    {
                        // For example, an enhanced blast on a wall already hit deals 1000 * 0.5 *
                        // 3 = 1500.
                        damageModifier *= WallDamageModifier_Enhanced;
                    }
                }

                health.Damage(ExplosionDamage * damageModifier, false, DamageOrigin.Card, position);
                // Only targets that survive their first hit are recorded, and none is added twice.
                if (!alreadyHit && health.Alive)
                    hitHealth.Add(health);
            }
        }

        // Methods below are used for spell preview / casting

        public override void ScalePreview(GameObject preview)
        {
            var tntPreview = preview.GetComponent<TntPreviewComponent>();
            // Passes the step count and square size so the preview's markers line up with the
            // blast offsets.
            if (tntPreview != null)
                tntPreview.Setup(NumExplosions, DamageAreaSize);
        }

        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            // Two rectangles cover the arms of the cross. Peasants come from PopulationComponent,
            // falling back to the tracker's component when OnStart has not set population.
            Rect totalDimensionsX = GetTotalAreaX(castPosition);
            Rect totalDimensionsZ = GetTotalAreaZ(castPosition);
            var population = this.population ?? objectTracker.GetComponent<PopulationComponent>();
            return objectTracker.GetAll(TrackedObject.All, totalDimensionsX)
                .Union(objectTracker.GetAll(TrackedObject.All, totalDimensionsZ))
                .Union(population != null ? population.GetPeasants(totalDimensionsX) : Enumerable.Empty<GameObject>())
                .Union(population != null ? population.GetPeasants(totalDimensionsZ) : Enumerable.Empty<GameObject>());
        }

        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            Rect totalDimensionsX = GetTotalAreaX(castPosition); 
            Rect totalDimensionsZ = GetTotalAreaZ(castPosition);
            // The cast is valid when either arm of the cross lies on the grid.
            return pathfinding.IsAreaOnGrid(totalDimensionsX) || pathfinding.IsAreaOnGrid(totalDimensionsZ);
        }

        private Rect GetTotalAreaX(Vector3 position)
        {
            // With N=4 and size 15, the rectangle starts at X-52.5 and is 105 wide, reaching
            // X+52.5: the centre square plus three squares on each side.
            return new Rect(position.X - DamageAreaSize*(NumExplosions - 0.5f), position.Z - DamageAreaSize/2,
                            DamageAreaSize*(NumExplosions*2 - 1), DamageAreaSize);
        }

        private Rect GetTotalAreaZ(Vector3 position)
        {
            return new Rect(position.X - DamageAreaSize/2, position.Z - DamageAreaSize * (NumExplosions - 0.5f),
                            DamageAreaSize, DamageAreaSize * (2 * NumExplosions - 1));
        }
    }
}
