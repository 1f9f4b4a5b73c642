/*
 * Runs a lightning spell that strikes buildings near its position. OnStart collects defending
 * buildings within AOERadius, leaving out traps, resources, barricades, walls and wall towers with
 * no troops, and it must run first because it fills targetBuildings. Each fixed step counts down a
 * delay, then hits a random living target, spawning a bolt, a sound and a camera shake outside
 * headless mode. PostEffectTransition is advanced in OnConstantUpdate and copied to the
 * color-table effect in OnUpdate. After the last bolt it is rebuilt to fade toward zero, and the
 * object destroys itself when no targets remain or the fade is done.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Spells/Thunderstorm Spell")]
    [KeepInHeadlessMode]
    internal class ThunderstormSpellComponent : SpellComponent
    {
        [DisplayableParameter("EffectArea")]
        public float AOERadius { get; set; } = 60.0f;

        [DisplayableParameter("NumHits")]
        public int AmountOfLightningBolts { get; set; } = 5;

        [DisplayableParameter("Damage")]
        public float DamagePerLightningBolt { get; set; } = 2000.0f;

        public Vector2 LightningIntervalMinMax { get; set; } = new Vector2(0.4f, 0.7f);

        public ConstantTime DelayBeforeFirstLightning { get; set; } = ConstantTime.FromFrames(5);

        public ConstantTime DelayAfterLastLightning { get; set; } = ConstantTime.FromFrames(5);

        [PrePoolAttack(4, 8)]
        public Template LightningBoltTemplate { get; set; }

        [Sound]
        public string LightningBoltSFX { get; set; }

        public Vector2 HitShakeDirectionalSpeed { get; set; } = new Vector2(60, 85);

        public Vector2 HitShakeDirectionalAmplitude { get; set; } = new Vector2(1.5f, 2.0f);

        public Time HitShakeTotalTime { get; set; } = Time.FromSeconds(0.3f);

        /// <summary>
        /// Reset in OnStart and swapped for a fade-out transition after the last bolt, which is why
        /// the setter is private.
        /// </summary>
        public Transition PostEffectTransition { get; private set; } = new Transition(0.5f, 0.0f, 1.0f, Transition.Smoothing.Linear, Transition.Smoothing.Linear, 0.0f);

        private int NumLightningBoltsToFire { get { return AmountOfLightningBolts - numLightningBoltsFired; } }

        /// <summary>
        /// Filled once in OnStart, then stripped of dead buildings before each bolt and right after
        /// a kill.
        /// </summary>
        private List<GameObject> targetBuildings;
        private ConstantTime nextLightningDelay;
        private int numLightningBoltsFired;
        private ObjectTrackerComponent objectTracker;
        private ColorTablePostProcess postEffect;

        public override void OnStart()
        {
            var gameplayObject = Scene.GetGameplay();
            objectTracker = gameplayObject.GetComponent<ObjectTrackerComponent>();

            postEffect = GetComponent<ColorTablePostProcess>();

            // Rewinds the transition so each start begins its fade-in from the start.
            PostEffectTransition.CurrentTime = 0;

            // A WallTower counts only while its TowerContainerComponent holds at least one troop.
            // GetAffectedObjects repeats this filter, so change both together.
            targetBuildings = objectTracker.GetAll(TrackedObject.DefendingBuilding, GameObject.WorldPosition, AOERadius)
                .Where(x =>
                {
                    var building = x.GetComponent<BuildingComponent>();
                    return (building != null
                            && building.BuildingType != BuildingComponent.Category.Trap
                            && building.BuildingType != BuildingComponent.Category.Resource
                            && building.BuildingType != BuildingComponent.Category.Barricade
                            && building.BuildingType != BuildingComponent.Category.Wall
                            && (building.BuildingType != BuildingComponent.Category.WallTower
                                || building.GetComponent<TowerContainerComponent>().NumTroops > 0));
                }).ToList();
            // The first bolt waits DelayBeforeFirstLightning, 5 frames by default, instead of a
            // random interval.
            nextLightningDelay = DelayBeforeFirstLightning;
            numLightningBoltsFired = 0;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Headless runs skip only the visual post effect; damage and the transition clock
            // advance in OnConstantUpdate either way.
            if (Scene.Headless)
                return;

            if (postEffect != null && !PostEffectTransition.IsDone)
            {
                postEffect.Amount = PostEffectTransition.Value;
            }
        }

        public override void OnConstantUpdate()
        {
            if (!PostEffectTransition.IsDone)
            {
                PostEffectTransition.CurrentTime += Scene.ConstantDeltaTime.Seconds;
            }

            // Because of short-circuiting, the delay is decremented only while bolts remain, and
            // the countdown stops once all have fired.
            if (NumLightningBoltsToFire > 0 && (nextLightningDelay -= Scene.ConstantDeltaTime) <= ConstantTime.Zero)
            {
                // Drops buildings killed by other sources since the last bolt; each target is
                // expected to carry a HealthComponent.
                targetBuildings = targetBuildings.Where(x => x.GetComponent<HealthComponent>().Alive).ToList();
                if (targetBuildings.Count > 0)
                {
                    var target = targetBuildings[Scene.Commander.Random.Next(targetBuildings.Count)];
                    if (!Scene.Headless)
                    {
                        if (LightningBoltTemplate != null)
                            Scene.Root.AddGameObject(LightningBoltTemplate, target.WorldPosition);
                        if (!string.IsNullOrEmpty(LightningBoltSFX))
                            VoxManager.PlaySound(LightningBoltSFX, target.WorldPosition);

                        var cam = Scene.MainCamera.GetComponent<CameraControlsComponent>();
                        var camShake = cam.GameObject.GetComponent<CameraShakeComponent>();
                        if (camShake != null)
                        {
                            var shake = new CameraShakeComponent.CameraShake
                                        {
                                            DirectionalSpeed = HitShakeDirectionalSpeed,
                                            DirectionalAmplitude = HitShakeDirectionalAmplitude,
                                            TotalTime = HitShakeTotalTime
                                        };
                            camShake.Shake(shake);
                        }
                    }

                    var health = target.GetComponent<HealthComponent>();
                    health.Damage(DamagePerLightningBolt, false, DamageOrigin.Card, target.WorldPosition);
                    if (!health.Alive)
                        targetBuildings.Remove(health.GameObject);

                    // With the default 0.4 and 0.7, a random value r in [0,1) gives 0.4 + r * 0.3,
                    // so the wait falls between 0.4 and 0.7 seconds.
                    nextLightningDelay = ConstantTime.FromSeconds(LightningIntervalMinMax.X + (float)Scene.Commander.Random.NextDouble() * (LightningIntervalMinMax.Y - LightningIntervalMinMax.X));
                    numLightningBoltsFired++;
                }

                // With nothing left to hit, all bolts are marked fired so the sequence ends early.
                if (targetBuildings.Count == 0)
                    numLightningBoltsFired = AmountOfLightningBolts;

                if (NumLightningBoltsToFire == 0)
                {
                    // Builds a transition from the effect's current value toward 0, using
                    // DelayAfterLastLightning's seconds, so the effect fades after the final bolt.
                    PostEffectTransition = new Transition(PostEffectTransition.CurrentTime, PostEffectTransition.Value, 0.0f,
                        Transition.Smoothing.Linear, Transition.Smoothing.Linear, DelayAfterLastLightning.Seconds);
                }
            }

            // With no targets, including none found at start, the object is destroyed at once
            // without waiting for the fade. Otherwise it waits until all bolts have fired and the
            // fade is done. The last value is written to the effect first.
            if (targetBuildings.Count == 0 || (NumLightningBoltsToFire == 0 && PostEffectTransition.IsDone))
            {
                if (postEffect != null)
                {
                    postEffect.Amount = PostEffectTransition.Value;
                }

                GameObject.Destroy();
                return;
            }
        }

        // Methods below are used for spell preview / casting

        public override void ScalePreview(GameObject preview)
        {
            // The preview is scaled by the radius on X and Z, with Y left at 1.
            preview.LocalScale = new Vector3(AOERadius, 1, AOERadius);
        }

        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            // Uses AllBuildings around the cast position, where OnStart uses DefendingBuilding,
            // but applies the same type filter.
            return objectTracker.GetAll(TrackedObject.AllBuildings, castPosition, AOERadius).Where(x =>
            {
                var building = x.GetComponent<BuildingComponent>();
                return (building != null
                        && building.BuildingType != BuildingComponent.Category.Trap
                        && building.BuildingType != BuildingComponent.Category.Resource
                        && building.BuildingType != BuildingComponent.Category.Barricade
                        && building.BuildingType != BuildingComponent.Category.Wall
                        && (building.BuildingType != BuildingComponent.Category.WallTower
                            || building.GetComponent<TowerContainerComponent>().NumTroops > 0));
            });
        }

        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // Whether a cast is allowed depends only on the pathfinding range check for AOERadius.
            return pathfinding.IsInRange(castPosition, AOERadius);
        }
    }
}
