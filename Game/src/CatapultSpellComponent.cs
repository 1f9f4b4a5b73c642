/*
 * Drops a projectile from a fire point onto the cast position and, when its flight time runs out,
 * deals explosion damage, kills peasants and plays effects. SpawnCatapult, called from OnStart,
 * fixes both endpoints and derives the flight time from distance and ProjectileSpeed.
 * OnConstantUpdate counts that time down on the constant clock and triggers the explosion and
 * self-destruction. OnUpdate moves the visual along an arc on the frame clock and is skipped in
 * headless mode. GetAffectedObjects and IsValid serve the preview before casting.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;
using Ixtarex.Logs;

namespace Game
{
    /// <summary>
    /// Object that will fall and explode on spell end.
    /// </summary>
    [Component("Game Specific/Spells/Catapult Spell", false)]
    [KeepInHeadlessMode(true)]
    internal class CatapultSpellComponent : SpellComponent
    {
        /// <inheritdoc/>
        public CatapultSpellComponent()
        {
            // By default, the arc peaks at 15% of the flight distance, and the projectile covers
            // 850 units per second.
            ProjectileTrajectoryHeightRatio = 0.15f;
            ProjectileSpeed = 850;
            CatapultDamageRatioAtRadius = 1.0f;
        }

        /// <inheritdoc/>
        public override void OnStart()
        {
            // Looked up before SpawnCatapult, so that SpawnExplosion and GetAffectedObjects can
            // use them.
            GameObject root = Scene.GetGameplay();
            objectTracker = root.GetComponent<ObjectTrackerComponent>();
            population = root.GetComponent<PopulationComponent>();
            SpawnCatapult();
        }

        /// <inheritdoc/>
        public override void OnUpdate()
        {
            base.OnUpdate();
            if (Scene.Headless)
                return;

            // Clamped at zero so the normalized time below stays at 1 after landing.
            visualTimeLeftBeforeExplosion -= Scene.DeltaTime;
            if (visualTimeLeftBeforeExplosion <= Time.Zero)
                visualTimeLeftBeforeExplosion = Time.Zero;
            if (visualObject != null)
            {
                // Normalized flight time goes from 0 to 1, and the height term peaks at 0.5: for
                // 1000 units and ratio 0.15, that is 150 units above the midpoint of the straight
                // line.
                float visualNormalizedTimer = GameMath.Clamp01(1 - visualTimeLeftBeforeExplosion / totalTime);
                visualObject.WorldPosition = Vector3.Lerp(startingPoint, explosionPoint, visualNormalizedTimer)
                    + ProjectileTrajectoryHeightRatio * Vector3.Distance(startingPoint, explosionPoint) * GameMath.Sin(Angle.FromRadians(visualNormalizedTimer * (float)Math.PI)) * Vector3.Up;

                Vector3 diffVector = visualObject.WorldPosition - lastPosition;
                // Rotates only after moving more than 0.1 units (0.01 squared), pointing the
                // model's down axis along its motion and avoiding a zero-length direction.
                if (diffVector.LengthSq > 0.01f)
                    visualObject.WorldRotation = Quaternion.FromToRotation(Vector3.Down, diffVector);
                lastPosition = visualObject.WorldPosition;
            }
        }

        /// <inheritdoc/>
        public override void OnConstantUpdate()
        {
            timeLeftBeforeExplosion -= Scene.ConstantDeltaTime;

            // The constant clock, not the visual one, decides the explosion, so headless runs
            // explode on the same tick.
            if (timeLeftBeforeExplosion <= ConstantTime.Zero)
            {
                SpawnExplosion(explosionPoint);

                if (visualObject != null)
                {
                    // A visual with an end trigger is allowed to finish its own effect; otherwise
                    // it is destroyed at once.
                    var vfxEndTrigger = visualObject.Components.FirstOrDefault(x => x is IVfxEndTrigger);
                    IVfxEndTrigger trigger = vfxEndTrigger as IVfxEndTrigger;
                    if (trigger != null)
                    {
                        trigger.TriggerEnd();
                    }
                    else
                        visualObject.Destroy();
                }

                // Destroy catapult component
                GameObject.Destroy();
            }
        }

        /// <summary>
        /// Spawn catapult and damage stuff around.
        /// </summary>
        public void SpawnCatapult()
        {
            // The target is wherever this spell object was placed.
            explosionPoint = GameObject.WorldPosition;

            // Compute starting point from firepoint
            GameObject firePoint = Scene.Root.GetChildByName("CatapultFirepoint");
            // Without a child named CatapultFirepoint, the projectile starts 1000 units straight
            // above the target.
            if (firePoint != null)
                startingPoint = firePoint.WorldPosition;
            else
                startingPoint = explosionPoint + 1000.0f * Vector3.Up;

            // Flight time is distance over speed, so 1000 units at 850 gives about 1.18 s; the
            // same value seeds both the constant and the visual countdowns.
            totalTime = ConstantTime.FromSeconds(Vector3.Distance(startingPoint, explosionPoint) / ProjectileSpeed);
            timeLeftBeforeExplosion = totalTime;
            visualTimeLeftBeforeExplosion = (Time)totalTime;

            if (!Scene.Headless && CatapultVisualTemplate != null)
            {
                visualObject = Scene.Root.AddGameObject(CatapultVisualTemplate, startingPoint, null, null, CreateOptions.None);
            }
            // Seeds rotation tracking so the first frame's motion is measured from the start
            // point.
            lastPosition = startingPoint;
        }

        /// <inheritdoc/>
        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            // Falls back to the tracker's PopulationComponent when OnStart has not run, as during
            // preview; without one, peasants are left out.
            PopulationComponent population = this.population ?? objectTracker.GetComponent<PopulationComponent>();
            return objectTracker.GetAll(TrackedObject.AllBuildings, castPosition, CatapultRadius)
                .Concat(objectTracker.GetAll(TrackedObject.AllSoldiers, castPosition, CatapultRadius))
                .Concat(population != null ? population.GetPeasants(castPosition, CatapultRadius) : Enumerable.Empty<GameObject>());

        }

        /// <summary>
        /// Spawn an explosion at the end of surround object position.
        /// </summary>
        public void SpawnExplosion(Vector3 explosionPoint)
        {
            // Damage stuff around
            objectTracker.GetAll(TrackedObject.All, explosionPoint, CatapultRadius)
                .ToList()
                .ExplosionDamage(explosionPoint, CatapultDamage, CatapultRadius, CatapultDamageRatioAtRadius, false, DamageOrigin.Card);

            // Damage peasants around
            if (population != null)
                population.KillPeasants(explosionPoint, CatapultRadius);

            // Effects, sound and camera shake only run outside headless mode and when an explosion
            // template is set; the damage above always runs.
            if (!Scene.Headless && CatapultExplosionTemplate != null)
            {
                Scene.Root.AddGameObject(CatapultExplosionTemplate, explosionPoint, null, null, CreateOptions.None);
                if (!String.IsNullOrEmpty(CatapultExplosionSFX))
                {
                    VoxManager.PlaySound(CatapultExplosionSFX, explosionPoint);
                }
                // The shake settings are copied from the HitShake properties into a fresh
                // CameraShake request.
                var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();
                var cameraShake = cameraControls.GameObject.GetComponent<CameraShakeComponent>();
                if (cameraShake != null)
                {
                    CameraShakeComponent.CameraShake cc = new CameraShakeComponent.CameraShake();
                    cc.DirectionalSpeed = HitShakeDirectionalSpeed;
                    cc.DirectionalAmplitude = HitShakeDirectionalAmplitude;
                    cc.TotalTime = HitShakeTotalTime;
                    cameraShake.Shake(cc);
                }
            }

            // Called only after damage and effects have been applied.
            OnOccured();
        }

        /// <inheritdoc/>
        public override void ScalePreview(GameObject preview)
        {
            // The preview is scaled by CatapultRadius on X and Z, keeping Y at 1.
            preview.LocalScale = new Vector3(CatapultRadius, 1.0f, CatapultRadius);
        }

        /// <inheritdoc/>
        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // Validity depends only on pathfinding range around the cast position.
            return pathfinding.IsInRange(castPosition, CatapultRadius, null);
        }

        /// <summary>
        /// Damage at explosion point
        /// </summary>
        [DisplayableParameter("Damage")]
        public float CatapultDamage { get; set; }

        /// <summary>
        /// Damage ratio at maximum radius
        /// </summary>
        [DisplayableParameter("MinimumDamage")]
        public float CatapultDamageRatioAtRadius { get; set; }

        /// <summary>
        /// Radius of effect
        /// </summary>
        [Radius, DisplayableParameter("EffectArea")]
        public float CatapultRadius { get; set; }

        /// <summary>
        /// Speed of projectile
        /// </summary>
        public float ProjectileSpeed { get; set; }

        /// <summary>
        /// Ratio of total distance that defines highest point.
        /// </summary>
        public float ProjectileTrajectoryHeightRatio { get; set; }

        /// <summary>
        /// Object that will fall from sky.
        /// </summary>
        [PrePoolAttack(1, 3)]
        public Template CatapultVisualTemplate { get; set; }

        /// <summary>
        /// Explosion effect
        /// </summary>
        [PrePoolAttack(1, 3)]
        public Template CatapultExplosionTemplate { get; set; }

        /// <summary>
        /// Sound that occurs at explosion (when visual is finished)
        /// </summary>
        [Sound]
        public String CatapultExplosionSFX { get; set; }

        /// <summary>
        /// Directional speed
        /// </summary>
        public Vector2 HitShakeDirectionalSpeed { get; set; }

        /// <summary>
        /// Directional amplitude.
        /// </summary>
        public Vector2 HitShakeDirectionalAmplitude { get; set; }

        /// <summary>
        /// Time the shake will last
        /// </summary>
        public Time HitShakeTotalTime { get; set; }

        /// <summary>
        /// Two countdowns for the same flight: the constant one triggers the explosion, and the
        /// frame one positions the visual.
        /// </summary>
        private Time visualTimeLeftBeforeExplosion = Time.Zero;
        private ConstantTime timeLeftBeforeExplosion = ConstantTime.Zero;
        private ConstantTime totalTime = ConstantTime.Zero;

        /// <summary>
        /// Stays null in headless mode or without a visual template, so both OnUpdate and the
        /// explosion skip it.
        /// </summary>
        private GameObject visualObject = null;

        private ObjectTrackerComponent objectTracker;
        private PopulationComponent population;

        private Vector3 startingPoint;
        private Vector3 explosionPoint;
        /// <summary>
        /// The visual's position from the previous frame, used to derive its rotation.
        /// </summary>
        private Vector3 lastPosition;
    }
}
