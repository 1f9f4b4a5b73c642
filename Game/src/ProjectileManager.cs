/*
 * Runs projectiles as plain objects owned by one manager component rather than as scene
 * components. ThrowProjectile adds them to a list. OnConstantUpdate advances their fixed-step
 * logic timers and destroys the ones that have finished. OnUpdate moves their visuals each
 * rendered frame unless the scene is headless. Logic and visuals keep separate timers of the same
 * starting length, so hits and damage depend only on the constant step while the visual
 * interpolates per frame. TargetProjectile arcs toward a target or a point and deals a direct hit,
 * area damage or area healing on arrival. BulletProjectile flies straight and damages one target.
 */
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;
using System;

namespace Game {
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Projectile Manager", false)]
    public class ProjectileManagerComponent : Component {
        /// <summary>
        /// Stays null until OnStart, so ThrowProjectile and the update methods need OnStart to have
        /// run first.
        /// </summary>
        private List<Projectile> projectiles = null;
        /// <summary>
        /// Raised once per finished projectile, after its DestroyProjectile and before it leaves
        /// the list.
        /// </summary>
        public event EventHandler<Projectile> OnProjectileDestruction;

        /// <summary>
        /// Subclasses supply the visual step, the logic step, the end test and the arrival effect;
        /// the manager calls them in that order each tick.
        /// </summary>
        public abstract class Projectile {
            public Scene Scene;
            public GameObject VisualObject = null;
            public GameObject Thrower = null;
            public abstract void UpdateVisual(Time deltaTime);
            public abstract void UpdateLogic(ConstantTime deltaTime);
            public abstract bool ShouldBeDestroyed();
            public abstract void DestroyProjectile();
            /// <summary>
            /// A visual object is created only outside headless mode and only when a template is
            /// given. Every subclass must therefore handle a null VisualObject.
            /// </summary>
            public Projectile(GameObject thrower, Vector3 firepoint, Template visualTemplate) {
                Thrower = thrower;
                Scene = thrower.Scene;
                if(!Scene.Headless && visualTemplate != null) VisualObject = Scene.Root.AddGameObject(visualTemplate, firepoint);
            }
        }

        /// <summary>
        /// Works in one of two modes. In point mode, used when damageRadius &gt; 0 or there is no
        /// target, it lands at a fixed endPosition. In homing mode it follows Target, watches that
        /// target's death and deals a direct hit on arrival.
        /// </summary>
        public class TargetProjectile : Projectile {
            public GameObject Target;
            public GameObject TargetVisual;
            public Time TotalTime;
            public float ProjectileDamage;
            public float DamageRadius;
            public float DamageRatioAtRadius;

            private Vector3 startingPosition;
            private Vector3 endPosition;
            /// <summary>
            /// Random landing spread used only against buildings; it stays zero for every other
            /// target.
            /// </summary>
            private Vector3 endPosOffset = Vector3.Zero;
            private Time visualTimeLeft;
            private ConstantTime logicTimeLeft;
            private HealthComponent targetHealth;

            private SpriteComponent spriteVisual;
            private string attackSound;
            private float maxHeightOffset;
            private Template damageVfx;
            private bool isDefensive;
            private DamageOrigin damageOrigin;
            private Action<GameObject> effectOnTarget;

            public TargetProjectile(GameObject thrower, Vector3 firepoint, Template visualTemplate, GameObject target,
                                    bool isDefensive, DamageOrigin damageOrigin, 
                                    float projectileSpeed, float projectileHeightRatio, float projectileDamage, float damageRadius = 0f, float damageRatioAtRadius = 1.0f,
                                    string projectileSound = null, Template damageVfx = null, Vector3 targetPosition = new Vector3(), Vector3? visualStartPosition = null,
                                    Action<GameObject> effectOnTarget = null)
                              : base(thrower, visualStartPosition.HasValue ? visualStartPosition.Value : firepoint, visualTemplate) {
                if(VisualObject != null) {
                    spriteVisual = VisualObject.GetComponent<SpriteComponent>();
                }
                this.damageVfx = damageVfx;
                startingPosition = firepoint;
                Vector3 targetPos = target == null ? targetPosition : target.WorldPosition;
                float distance = (targetPos - startingPosition).Length;
                // Flight time is distance divided by speed; example: 12 units at speed 4 gives 3
                // seconds.
                logicTimeLeft = ConstantTime.FromSeconds(distance / projectileSpeed);
                // The visual timer starts at the same length as the logic timer, so both reach the
                // end together at matching rates.
                visualTimeLeft = TotalTime = (Time)logicTimeLeft;
                ProjectileDamage = projectileDamage;
                this.isDefensive = isDefensive;
                this.damageOrigin = damageOrigin;
                if(damageRadius > 0 || target == null) {
                    endPosition = targetPos;
                    DamageRadius = damageRadius;
                    DamageRatioAtRadius = damageRatioAtRadius;
                }
                else {
                    Target = target;
                    SoldierComponent tsoldier = Target.GetComponent<SoldierComponent>();
                    if(tsoldier != null)
                        TargetVisual = tsoldier.VisualObjectOverride;
                    targetHealth = target.GetComponent<HealthComponent>();
                    if(targetHealth != null) {
                        // If the target dies in flight, OnTargetDeath switches the projectile to
                        // point mode at the death position.
                        targetHealth.OnDeathEvent += OnTargetDeath;
                    }
                }

                if(target != null) {
                    BuildingComponent building = target.GetComponent<BuildingComponent>();
                    if(building != null) {
                        Rect buildingArea = building.Area;
                        FastRandom rv = Scene.Commander.Random;
                        // Averaging two uniform draws gives a value in [-0.5, 0.5) that clusters
                        // near 0. Times 0.9 of the building size, a building 4 wide gets an X
                        // offset within about ±1.8.
                        float endOffsetMultiplierX = ((float)(rv.NextDouble() + rv.NextDouble()) / 2.0f - 0.5f);
                        float endOffsetMultiplierZ = ((float)(rv.NextDouble() + rv.NextDouble()) / 2.0f - 0.5f);
                        endPosOffset = new Vector3(endOffsetMultiplierX * buildingArea.Width * 0.9f, 0, endOffsetMultiplierZ * buildingArea.Height * 0.9f);
                    }
                }

                attackSound = projectileSound;
                // The arc height is the distance times the height ratio clamped to 0..5; example:
                // distance 10 and ratio 0.3 give an apex 3 units up.
                maxHeightOffset = distance * GameMath.Clamp(projectileHeightRatio, 0, 5);
                // This swap happens after the distance and timing are computed, so flight time
                // comes from firepoint while the visual arc starts at visualStartPosition.
                if(visualStartPosition.HasValue) startingPosition = visualStartPosition.Value;
                // The initial facing points from the start toward the arc's midpoint raised by the
                // apex height, roughly along the rising part of the arc.
                SetDirection(0.5f * (targetPos - startingPosition) + Vector3.Up * maxHeightOffset, false);
                this.effectOnTarget = effectOnTarget;
            }

            public override void UpdateVisual(Time deltaTime) {
                if(VisualObject != null) {
                    visualTimeLeft -= deltaTime;
                    if(visualTimeLeft <= Time.Zero) {
                        visualTimeLeft = Time.Zero;
                    }
                    // amount goes from 0 to 1 over the flight. A near-zero TotalTime jumps
                    // straight to 1.
                    float amount = TotalTime.Milliseconds > 1e-06f ? 1.0f - visualTimeLeft / TotalTime : 1.0f;
                    Vector3 desiredPosition;
                    if(Target != null) {
                        // A homing projectile tracks the target's visual override when the soldier
                        // has one, so it lands on what is drawn.
                        desiredPosition = (TargetVisual != null ? TargetVisual.WorldPosition : Target.WorldPosition) + endPosOffset;
                    }
                    else {
                        desiredPosition = endPosition + endPosOffset;
                    }
                    Vector3 previous = VisualObject.WorldPosition;
                    // The sine term is 0 at both ends and peaks at amount 0.5; example: at amount
                    // 0.25 the lift is about 0.71 of maxHeightOffset.
                    VisualObject.WorldPosition = Vector3.Lerp(startingPosition, desiredPosition, amount) + maxHeightOffset * GameMath.Sin(Angle.FromDegrees(amount * 180.0f)) * Vector3.Up;
                    // Facing follows this frame's movement and is turned smoothly.
                    SetDirection(VisualObject.WorldPosition - previous, true);
                }
            }

            void SetDirection(Vector3 dir, bool smooth) {
                // Movements shorter than 0.01 units are ignored, so a stalled visual keeps its
                // last facing.
                if(dir.LengthSq > 0.0001f) {
                    if(spriteVisual != null) {
                        spriteVisual.Direction = dir;
                    }
                    else if(VisualObject != null) {
                        dir.Normalize();
                        Quaternion DeltaRotation = Quaternion.FromToRotation(VisualObject.Front, dir);
                        if(smooth) {
                            Angle angleDiff = Vector3.AngleBetween(dir, VisualObject.Front);
                            // With smoothing, each call turns at most about 5 degrees; example: a
                            // 20 degree gap is interpolated a quarter of the way.
                            if(angleDiff.Degrees > 5.0f)
                                DeltaRotation = Quaternion.Slerp(Quaternion.Identity, DeltaRotation, 5.0f / angleDiff.Degrees);
                        }
                        VisualObject.WorldRotation = DeltaRotation * VisualObject.WorldRotation;
                    }
                }
            }

            public override void UpdateLogic(ConstantTime deltaTime) {
                logicTimeLeft -= deltaTime;
                // The timer is clamped at zero so ShouldBeDestroyed stays true once reached.
                if(logicTimeLeft <= ConstantTime.Zero) {
                    logicTimeLeft = ConstantTime.Zero;
                }
            }
            public override bool ShouldBeDestroyed() {
                return logicTimeLeft <= ConstantTime.Zero;
            }
            public override void DestroyProjectile() {
                if(VisualObject != null)
                {
                    // A visual with an end trigger is handed off to finish its effect; otherwise
                    // it is destroyed at once.
                    var vfxHandler = VisualObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                    if(vfxHandler != null)
                        vfxHandler.TriggerEnd();
                    else
                        VisualObject.Destroy();
                    VisualObject = null;
                }

                // Only point-mode projectiles with a positive radius take this branch, centered on
                // the offset landing point.
                if(DamageRadius > 0)
                {
                    Vector3 endPosOffsetPosition = endPosition + endPosOffset;

                    ObjectTrackerComponent objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();

                    // If there is no damage, then it's a Heal Pray!
                    if(ProjectileDamage > 0)
                    {
                        // Gathers tracked objects within DamageRadius, with a selection that
                        // depends on isDefensive. Non-deployed, jumping and flying objects are
                        // excluded. ExplosionDamage then applies the damage using the radius and
                        // DamageRatioAtRadius.
                        var listTrackedByRadius = objectTracker.GetAll((TrackedObject)(isDefensive ? 5 : 10), endPosOffsetPosition, DamageRadius,
                            ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying);
                        listTrackedByRadius.ToList().ExplosionDamage(endPosOffsetPosition, ProjectileDamage, DamageRadius, DamageRatioAtRadius, isDefensive, damageOrigin);
                    }
                    else
                    {
                        // ObjectTracker filters by team, so heal on opposite team
                        var listTrackedByRadius = objectTracker.GetAll((TrackedObject)(isDefensive ? 2 : 1), endPosOffsetPosition, DamageRadius);

                        // Note the negative value of the projectile damage
                        listTrackedByRadius.ToList().HealRadius(endPosOffsetPosition, -ProjectileDamage, DamageRadius, DamageRatioAtRadius);
                    }

                    if(!Scene.Headless && !string.IsNullOrEmpty(attackSound)) {
                        VoxManager.PlaySound(attackSound, endPosition);
                    }
                }

                // targetHealth is non-null only in homing mode with the target still alive. The
                // death subscription is dropped before the damage call, which could kill the
                // target.
                if(targetHealth != null) {
                    targetHealth.OnDeathEvent -= OnTargetDeath;
                    targetHealth.Damage(ProjectileDamage, isDefensive, damageOrigin, (Target != null ? Target.WorldPosition : endPosition) + endPosOffset);
                    if(!Scene.Headless && !string.IsNullOrEmpty(attackSound)) {
                        VoxManager.PlaySound(attackSound, Target.WorldPosition);
                    }
                    // The extra effect runs after the direct damage, and only on a hit target.
                    if(effectOnTarget != null) effectOnTarget(targetHealth.GameObject);
                }

                if(!Scene.Headless && damageVfx != null) {
                    // The impact effect appears at the live target, or else at the end point, plus
                    // the same building offset.
                    Scene.Root.AddGameObject(damageVfx, (Target != null ? Target.WorldPosition : endPosition) + endPosOffset);
                }
            }

            public void OnTargetDeath(object sender, HealthComponent.DeathEventArgs args) {
                targetHealth.OnDeathEvent -= OnTargetDeath;
                targetHealth = null;
                Target = null;
                // After the target dies, the projectile finishes at the death position without
                // dealing direct damage.
                endPosition = args.DeadGo.WorldPosition;
            }
        }

        public override void OnStart() {
            projectiles = new List<Projectile>();
        }

        public override void OnConstantUpdate() {
            // Finished projectiles are collected first and removed afterwards, because removing
            // from the list inside the foreach would break the enumeration.
            List<Projectile> toDestroy = new List<Projectile>();
            foreach(Projectile proj in projectiles) {
                proj.UpdateLogic(Scene.ConstantDeltaTime);
                if(proj.ShouldBeDestroyed()) {
                    proj.DestroyProjectile();
                    toDestroy.Add(proj);
                }
            }
            foreach(Projectile proj in toDestroy)
            {
                if(OnProjectileDestruction != null) OnProjectileDestruction(this, proj);
                projectiles.Remove(proj);
            }
            toDestroy.Clear();
        }

        public override void OnUpdate() {
            base.OnUpdate();
            // In headless mode only the logic loop runs.
            if(Scene.Headless) return;
            foreach(Projectile proj in projectiles) {
                proj.UpdateVisual(Scene.DeltaTime);
            }
        }

        public void ThrowProjectile(Projectile proj) {
            projectiles.Add(proj);
        }
    }

    /// <summary>
    /// Flies in a straight line to where the target stood at launch and damages it on arrival
    /// wherever it has moved. The flight time is given by the caller rather than computed from
    /// speed.
    /// </summary>
    public class BulletProjectile : ProjectileManagerComponent.Projectile {
        GameObject target;
        Vector3 visualStart;
        Vector3 logicStart, end;
        Time totalFlightDuration;
        Time visualTimeLeft;
        ConstantTime logicTimeLeft;
        float damage;
        bool isDefensive;
        DamageOrigin damageOrigin;

        public BulletProjectile(GameObject thrower, Vector3 visualStart, Vector3 logicStart, Template visualTemplate, GameObject target, ConstantTime flightDuration, float damage, bool isDefensive, DamageOrigin damageOrigin)
            : base(thrower, visualStart, visualTemplate) {
            this.target = target;
            this.visualStart = visualStart;
            this.logicStart = logicStart;
            // The end point is captured once, so the visual does not follow a moving target.
            end = target.WorldPosition;
            logicTimeLeft = flightDuration;
            totalFlightDuration = visualTimeLeft = (Time)flightDuration;
            this.damage = damage;
            this.isDefensive = isDefensive;
            this.damageOrigin = damageOrigin;
            Vector3 fromOriginToTarget = target.WorldPosition-visualStart;
            // The visual is aimed once at launch, and only when the target is more than 0.1 units
            // away.
            if(VisualObject != null && fromOriginToTarget.LengthSq > 0.01f)
                VisualObject.WorldRotation = Quaternion.FromToRotation(Vector3.Front, fromOriginToTarget.GetNormalized());
        }

        public override void UpdateVisual(Time deltaTime) {
            if(VisualObject != null) {
                visualTimeLeft -= deltaTime;
                if(visualTimeLeft <= Time.Zero) visualTimeLeft = Time.Zero;
                // Same timing as TargetProjectile: linear progress from 0 to 1, jumping to 1 when
                // the duration is near zero.
                float amount = totalFlightDuration.Milliseconds > 1e-06f ? 1.0f - visualTimeLeft / totalFlightDuration : 1.0f;
                VisualObject.WorldPosition = Vector3.Lerp(visualStart, end, amount);
            }
        }

        public override void UpdateLogic(ConstantTime deltaTime) {
            logicTimeLeft -= deltaTime;
            if(logicTimeLeft <= ConstantTime.Zero) logicTimeLeft = ConstantTime.Zero;
        }

        public override void DestroyProjectile() {
            // Damage is applied before the visual is ended, and only when the target has a
            // HealthComponent.
            HealthComponent health = target.GetComponent<HealthComponent>();
            if(health != null) {
                health.Damage(damage, isDefensive, damageOrigin);
            }
            if(VisualObject != null) {
                var vfxHandler = VisualObject.Components.FirstOrDefault(x => x is IVfxEndTrigger)as IVfxEndTrigger;
                if(vfxHandler != null)
                    vfxHandler.TriggerEnd();
                else
                    VisualObject.Destroy();
                VisualObject = null;
            }
        }

        public override bool ShouldBeDestroyed() {
            return logicTimeLeft <= ConstantTime.Zero;
        }
    }
}
