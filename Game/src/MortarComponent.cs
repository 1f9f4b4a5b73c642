/*
 * Drives a mortar building's attack: it picks a target lying between an inner and an outer radius,
 * turns its aim toward it at a limited rate, and lobs projectiles through the
 * ProjectileManagerComponent at a randomly scattered point around that target. A small state
 * machine (Idle, Firing, Dead) runs in OnConstantUpdate, and death, revive and battle-phase
 * events, subscribed in OnStart and removed in OnStop, reset it. Speed modifiers scale every timer
 * and the turn rate, while attack modifiers scale damage. After MaxShotsBetweenCooldown shots it
 * drops its target and waits until CooldownDuration has passed since the last shot.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Game
{
    [Component("Game Specific/Buildings/Mortar")]
    [KeepInHeadlessMode]
    public class MortarComponent : Component, IInnerRange, IOuterRange, ITakeover, IStunnable, IInfluencable, ISlowDown, ITeam, IPowerable, IDPS
    {
        /// <summary>
        /// Together with RangeInnerRadius this forms an annulus: IsInRange accepts distances from
        /// inner to outer inclusive, 15 to 60 by default, so enemies standing closer than the inner
        /// radius are ignored.
        /// </summary>
        [Radius]
        public float RangeOuterRadius { get; set; }

        [Radius]
        public float RangeInnerRadius { get; set; }
        public float Damage { get; set; }
        public float DamageRadius { get; set; }
        public float DamageRatioAtRadius { get; set; }

        /// <summary>
        /// Stored as a ConstantTime; attackTimer must reach it between shots, and OnStart starts
        /// attackTimer at this value so the first shot only waits for aiming.
        /// </summary>
        public float AttackDelay
        {
            get
            {
                return attackDelay.Seconds;
            }
            set
            {
                attackDelay = ConstantTime.FromSeconds(value);
            }
        }

        public float ProjectileSpeed { get; set; }
        public float ProjectileTrajectoryHeightRatio { get; set; }

        public float RotationSpeed { get; set; }
        public float FirepointOffsetVertical { get; set; }
        public float FirepointOffsetAimDir { get; set; }
        /// <summary>
        /// Consulted before normal target acquisition, so a forced target overrides the
        /// nearest-enemy choice.
        /// </summary>
        readonly ForcedTarget _forcedTarget = new ForcedTarget();

        public float CooldownDuration
        {
            get
            {
                return cooldownDuration.Seconds;
            }
            set
            {
                cooldownDuration = ConstantTime.FromSeconds(value);
            }
        }

        // Max number of shots between calls to targetting
        public int MaxShotsBetweenCooldown { get; set; }

        // The radius of the circle on the projectile's landing surface where it can randomly land
        public float InaccuracyRadius { get; set; }

        // Bones to use for firing animations
        public List<GameObject> VisualFiringBones { get; set; }

        // In Damage per second
        [DisplayableParameter("DPS")]
        public float DPS { get; set; }

        /// <summary>
        /// Exposes the same stack as AttackModifierStack, so power-ups show up through either
        /// property.
        /// </summary>
        public ModifierStack<AttackModifier> DPSModifier
        {
            get
            {
                return AttackModifierStack;
            }
        }

        /// <summary>
        /// Whole seconds between random idle turns; the maximum is also the idle pause after a
        /// reset or a revive.
        /// </summary>
        public int MinIdleMovementDelay { get; set; }
        public int MaxIdleMovementDelay { get; set; }

        enum State
        {
            Idle,
            Firing,
            Dead
        }

        /// <summary>
        /// Current horizontal facing, rotated a bounded amount per tick by AimAt; idleAimDir is the
        /// direction the idle look-around turns toward.
        /// </summary>
        private Vector3 aimDir = Vector3.Back;
        private Vector3 idleAimDir = Vector3.Back;

        /// <summary>
        /// Set when the battle reaches its results; only OnStart clears it, so no targets are
        /// acquired for the rest of that battle.
        /// </summary>
        private bool attackOver = false;

        [PrePoolAttack(4, 10)]
        public Template ProjectileVisual { get; set; }
        [PrePoolAttack(4, 10)]
        public Template FiringVFX { get; set; }
        [Sound] public string FiringSFX { get; set; }
        public Template DamageVFX { get; set; }
        [Sound] public string DamageSFX { get; set; }

        public GameSpriteComponent AnimatedCannon { get; set; }

        private ConstantTime attackDelay;
        private ConstantTime cooldownDuration;
        private State state = State.Idle;
        /// <summary>
        /// timer throttles target searches to updateDelay, attackTimer and cooldownTimer both count
        /// time since the last shot, and numShotsWithoutCooldown counts shots since the last
        /// cooldown expired.
        /// </summary>
        private ConstantTime timer;
        private ConstantTime attackTimer;
        private ConstantTime cooldownTimer;
        private int numShotsWithoutCooldown = 0;
        private ConstantTime updateDelay;
        private Ai.AttackTarget target = null;
        /// <summary>
        /// Where the last shot landed; the mortar keeps shelling this spot after losing its target
        /// until the cooldown expires or shots run out.
        /// </summary>
        private Vector3? firePos = null;
        private ConstantTime nextIdleMoveDelay;
        private AttackPhaseComponent attackPhase = null;
        private ObjectTrackerComponent objectTracker = null;
        private ProjectileManagerComponent projectileManager = null;
        private BuildingComponent building = null;
        private UpgradeComponent upgrade = null;
        /// <summary>
        /// Backing field for IsDefensive: a defensive mortar searches for attacking objects, an
        /// attacking one for defending objects.
        /// </summary>
        public bool _isDefensive = true;

        public float InnerRange => RangeInnerRadius;
        public float OuterRange => RangeOuterRadius;

        public ForcedTarget ForcedTarget => _forcedTarget;

        public bool CanInfluence => true;
        [DoNotSerialize] public SpeedModifierStack SpeedModifierStack { get; private set; }
        [DoNotSerialize] public ModifierStack<AttackModifier> AttackModifierStack { get; private set; }

        public bool CanBeTakenOver => true;

        [System.ComponentModel.Browsable(false)]
        [DoNotSerialize] public bool IsDefensive
        {
            get
            {
                return _isDefensive;
            }
            // Changing sides invalidates the current target, so it is dropped unless the mortar is
            // dead.
            set
            {
                _isDefensive = value;
                if (state != State.Dead)
                    ResetTarget();
            }
        }
        
        public bool CanStun => true;

        public MortarComponent()
        {
            RangeOuterRadius = 60.0f;
            RangeInnerRadius = 15.0f;
            Damage = 50.0f;
            DamageRadius = 10.0f;
            DamageRatioAtRadius = 1.0f;
            AttackDelay = 2.0f; // 2 sec
            ProjectileSpeed = 50.0f;
            ProjectileTrajectoryHeightRatio = 0.75f;
            RotationSpeed = 360.0f; // 1 sec
            FirepointOffsetVertical = 15.0f;
            FirepointOffsetAimDir = 5.0f;
            MinIdleMovementDelay = 5;
            MaxIdleMovementDelay = 20;
            SpeedModifierStack = new SpeedModifierStack();
            AttackModifierStack = new ModifierStack<AttackModifier>();
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // Prepares pools for the templates marked with PrePoolAttack.
            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();
            GameObject gameplay = Scene.GetGameplay();
            attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
            attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
            objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            upgrade = GetComponent<UpgradeComponent>();
            projectileManager = gameplay.GetComponent<ProjectileManagerComponent>();
            state = State.Idle;
            updateDelay = ConstantTime.FromFrames(3);
            // A random fraction of the three-frame delay, so mortars started together spread their
            // target searches over different frames.
            timer = updateDelay * (float)Scene.Commander.Random.NextDouble();
            GetComponent<HealthComponent>().OnDeathEvent += OnDeath;
            GetComponent<HealthComponent>().OnReviveEvent += OnRevive;
            attackTimer = attackDelay;
            building = GetComponent<BuildingComponent>();
            attackOver = false;
            firePos = null;
            target = null;

            if (AnimatedCannon != null)
                AnimatedCannon.Direction = aimDir;

            // Damage effects are only pre-pooled when the mortar starts during the attack phase.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
            {
                PoolHelper.PrePoolTemplate(Scene, DamageVFX, 10, 4);
            }
        }

        private void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            // Once results are shown the mortar stops firing and stays idle.
            if(newPhase == AttackPhaseComponent.BattlePhase.Results || newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
            {
                attackOver = true;
                firePos = null;
                target = null;
                state = State.Idle;
            }
        }

        public override void OnConstantUpdate()
        {              
            base.OnConstantUpdate();
            // Modifier stacks advance every tick, even during an upgrade, so timed slows and
            // power-ups still run out.
            SpeedModifierStack.Update(Scene.ConstantDeltaTime);
            AttackModifierStack.Update(Scene.ConstantDeltaTime);

            // Returning before the timers advance freezes them for the whole upgrade.
            if(upgrade != null && upgrade.Upgrading)
            {
                //if upgrading stop whatever you're doing and go back to Idle state
                if (state != State.Idle)
                {
                    state = State.Idle;
                }
                return;
            }

            // Scaled by the speed modifier: with a value of 0.5 the 2-second AttackDelay takes 4
            // seconds of game time.
            timer += Scene.ConstantDeltaTime * SpeedModifierStack.Value;
            attackTimer += Scene.ConstantDeltaTime * SpeedModifierStack.Value;
            cooldownTimer += Scene.ConstantDeltaTime * SpeedModifierStack.Value;

            // Handle Cooldowns
            if (cooldownTimer >= cooldownDuration)
            {
                // Cooldown has passed since the last shot, so the shot count and the remembered
                // impact spot are cleared.
                firePos = null;
                numShotsWithoutCooldown = 0;
            }

            // Are we in cooldown
            bool isInCooldown = MaxShotsBetweenCooldown > 0 && numShotsWithoutCooldown >= MaxShotsBetweenCooldown;

            switch (state)
            {
                case State.Idle:
                    {
                        // Targets are only searched for while the scene is attacking and the
                        // battle has not reached its results.
                        if (Scene.GetGlobalComponent<PhaseComponent>().IsAttacking && !attackOver)
                        {
                            if (timer >= updateDelay && !isInCooldown)
                            {
                                // If a forcible target is set, we want to always target it.
                                var target = ForcedTarget.Get(GameObject.WorldPosition, RangeInnerRadius, RangeOuterRadius, targetIsDefensive: !IsDefensive);

                                // otherwise, we'll acquire one
                                if (target == null)
                                {
                                    // Candidates are enemy-side objects from the tracker that lie
                                    // inside the annulus; objects without a BuildingComponent
                                    // pass, while buildings must be Targetable.
                                    var gos = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : TrackedObject.DefendingSoldierOrBuilding, GameObject.WorldPosition, RangeOuterRadius, ObjectTrackerComponent.NotAttackableFilters).Where(x => IsInRange(x.WorldPosition) && (x.GetComponent<BuildingComponent>()?.Targetable ?? true));
                                    // Picks the nearest candidate, but an attacking mortar first
                                    // prefers objects that can be taken over or are soldiers: with
                                    // a building at 20 and a soldier at 50, the soldier wins.
                                    target = gos.Aggregate<GameObject, GameObject>(null, (best, x) => {
                                        if (best == null) return x;
                                        if (!IsDefensive)
                                        {
                                            bool aIsTakeover = best.Components.Any(c => c is ITakeover || c is SoldierComponent);
                                            bool bIsTakeover = x.Components.Any(c => c is ITakeover || c is SoldierComponent);
                                            if (aIsTakeover && !bIsTakeover)
                                                return best;
                                            if (!aIsTakeover && bIsTakeover)
                                                return x;
                                        }
                                        // default
                                        return x.WorldPosition.DistanceSq(GameObject.WorldPosition) < best.WorldPosition.DistanceSq(GameObject.WorldPosition) ? x : best;
                                    });
                                }

                                var go = target;

                                // Found a target: switch to Firing; the break skips the idle
                                // look-around this tick.
                                if (go != null)
                                {
                                    this.target = new Ai.AttackTarget(go);
                                    state = State.Firing;
                                    break;
                                }

                                // No target, so the next search waits another updateDelay.
                                timer = ConstantTime.Zero;
                                if (state != State.Idle)
                                    break;
                            }
                        }
                        // Idle look-around only runs once the building is built.
                        if (building.IsBuilt)
                        {
                            // Randomly look around
                            if ((nextIdleMoveDelay -= Scene.ConstantDeltaTime * SpeedModifierStack.Value) <= ConstantTime.Zero)
                            {
                                // Picks a new heading and a random pause drawn between the minimum
                                // and maximum idle delays.
                                idleAimDir = GetRandomAim();
                                nextIdleMoveDelay = ConstantTime.FromSeconds(Scene.Commander.Random.Next(MinIdleMovementDelay, MaxIdleMovementDelay));
                            }
                            // AimAt uses the direction from the mortar, so adding idleAimDir to
                            // its own position turns it along that heading.
                            AimAt(GameObject.WorldPosition + idleAimDir);
                        }
                        break;
                    }
                case State.Firing:
                    {
                        // The target stays valid while it is alive, on the other side, not a
                        // cloaked soldier and still inside the annulus.
                        if (target != null && target.IsAlive && target.IsDefensive != IsDefensive && (!target.IsSoldier || !target.Soldier.IsCloaked) && IsInRange(target.GameObject.WorldPosition))
                        {
                            AimAt(target.GameObject.WorldPosition);
                            // All builds have a small delay before firing after acquiring the target
                            if (attackTimer >= attackDelay && !isInCooldown && IsAimingAt(target.GameObject.WorldPosition))
                            {
                                // Remembered so the fallback branch below can keep shelling this
                                // spot if the target is lost.
                                firePos = target.GameObject.WorldPosition;
                                FireAt(firePos.Value);
                                numShotsWithoutCooldown++;

                                // Both timers restart, so the next shot and the cooldown are
                                // measured from this one.
                                cooldownTimer = ConstantTime.Zero;
                                attackTimer = ConstantTime.Zero;

                                // If Max shots between cooldown is 0, we ignore it and fire as fast as possible
                                if (numShotsWithoutCooldown >= MaxShotsBetweenCooldown)
                                    ResetTarget();
                            }
                        }
                        else if (firePos.HasValue && numShotsWithoutCooldown < MaxShotsBetweenCooldown)
                        {
                            // The target is gone, but shots remain before the cooldown, so the
                            // last impact spot keeps being shelled.
                            AimAt(firePos.Value);
                            if (attackTimer >= attackDelay && !isInCooldown && IsAimingAt(firePos.Value))
                            {
                                FireAt(firePos.Value);
                                numShotsWithoutCooldown++;

                                cooldownTimer = ConstantTime.Zero;
                                attackTimer = ConstantTime.Zero;
                            }
                        }
                        else
                        {
                            // No target and nothing to keep shelling, so the mortar returns to
                            // Idle.
                            ResetTarget();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Sets idleAimDir to the current aim so the cannon holds its heading, and delays the next
        /// idle turn by the full maximum.
        /// </summary>
        private void ResetTarget()
        {
            target = null;
            firePos = null;
            state = State.Idle;
            timer = ConstantTime.Zero;
            nextIdleMoveDelay = ConstantTime.FromSeconds(MaxIdleMovementDelay);
            idleAimDir = aimDir;
        }

        /// <summary>
        /// Turns only around the vertical axis, by at most RotationSpeed × tick × speed modifier
        /// degrees, with the direction taken from the sign of the cross product. At 360 and a 1/30
        /// s tick, that is 12 degrees per tick, and a target 5 degrees away is reached in one step.
        /// </summary>
        private void AimAt(Vector3 targetPos)
        {
            Vector3 dir = (targetPos - GameObject.WorldPosition);
            dir.Y = 0;
            dir.Normalize();

            Angle a = Vector3.AngleBetween(dir, aimDir);
            float cdir = Vector3.Cross(aimDir, dir).Y;
            float da = (a.Degrees < RotationSpeed * Scene.ConstantDeltaTime.Seconds * SpeedModifierStack.Value) ? a.Degrees : RotationSpeed * Scene.ConstantDeltaTime.Seconds * SpeedModifierStack.Value;
            Quaternion q = Quaternion.FromAngleAxis(Angle.FromDegrees((GameMath.Sign(cdir) * da)), Vector3.Up);
            aimDir = q * aimDir;

            if (AnimatedCannon != null)
                AnimatedCannon.Direction = aimDir;
        }

        /// <summary>
        /// Aim counts as on target within 0.05 radians, about 2.9 degrees; firing waits until this
        /// holds.
        /// </summary>
        private bool IsAimingAt(Vector3 targetPos)
        {
            Vector3 dir = (targetPos - GameObject.WorldPosition);
            dir.Y = 0;

            return Vector3.AngleBetween(dir, aimDir).Radians < 0.05f;
        }

        private bool IsInRange(Vector3 targetPos)
        {
            var dist = (targetPos - GameObject.WorldPosition).Length;
            return dist <= RangeOuterRadius && dist >= RangeInnerRadius;
        }

        /// <summary>
        /// The damage firepoint sits above the mortar and forward along its aim, while the
        /// projectile's visual start comes from a firing bone. Bones are chosen round-robin from
        /// the shot count before it is incremented: with two bones, shots alternate 0, 1, 0, and
        /// the sequence restarts at bone 0 after each cooldown.
        /// </summary>
        void FireAt(Vector3 targetPosition)
        {
            var pos = GameObject.WorldPosition + FirepointOffsetVertical * Vector3.Up + FirepointOffsetAimDir * aimDir;

            GameObject visual = GameObject;
            if (!Scene.Headless && VisualFiringBones != null && VisualFiringBones.Count > 0)
            {
                int index = numShotsWithoutCooldown % VisualFiringBones.Count;
                if (VisualFiringBones[index] != null)
                    visual = VisualFiringBones[index];
            }

            // Scatter: a random angle and a distance from 0 to InaccuracyRadius, drawn uniformly,
            // so impact points cluster toward the centre of the circle.
            Vector3 targetOffset = targetPosition + Quaternion.FromAngleAxis(Angle.FromDegrees(360.0f * (float)Scene.Commander.Random.NextDouble()), Vector3.Up) * ((float)Scene.Commander.Random.NextDouble() * InaccuracyRadius * Vector3.Front);
            var targetOrigin = visual.WorldPosition;
            projectileManager.ThrowProjectile(
                new ProjectileManagerComponent.TargetProjectile(
                    thrower: GameObject,
                    firepoint: pos,
                    visualTemplate: ProjectileVisual,
                    target: null, // Mortar shoots at a random spot, so no target object: no scatter is added on a building
                    isDefensive: IsDefensive,
                    damageOrigin: DamageOrigin.Mortar,
                    projectileSpeed: ProjectileSpeed,
                    projectileHeightRatio: ProjectileTrajectoryHeightRatio,
                    projectileDamage: (Damage * AttackModifierStack.Value),
                    damageRadius: DamageRadius,
                    damageRatioAtRadius: DamageRatioAtRadius,
                    projectileSound: DamageSFX,
                    damageVfx: DamageVFX,
                    targetPosition: targetOffset,
                    visualStartPosition: targetOrigin)
             );
            // Firing effects and sound are skipped in headless mode; the projectile itself is
            // always thrown.
            if (!Scene.Headless)
            {
                if (FiringVFX != null)
                {
                    Scene.Root.AddGameObject(FiringVFX, visual.WorldPosition);
                }
                if (!string.IsNullOrEmpty(FiringSFX))
                    VoxManager.PlaySound(FiringSFX, pos);
            }
        }

        /// <summary>
        /// No case in the update switch handles Dead, so the mortar does nothing until it is
        /// revived.
        /// </summary>
        private void OnDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            target = null;
            firePos = null;
            state = State.Dead;
        }

        private void OnRevive(GameObject go)
        {
            target = null;
            firePos = null;
            state = State.Idle;
            nextIdleMoveDelay = ConstantTime.FromSeconds(MaxIdleMovementDelay);
        }

        /// <summary>
        /// Unsubscribes every handler added in OnStart and clears the speed modifiers.
        /// </summary>
        public override void OnStop()
        {
            var health = GetComponent<HealthComponent>();
            health.OnDeathEvent -= OnDeath;
            health.OnReviveEvent -= OnRevive;
            attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
            SpeedModifierStack.Clear();
            target = null;
        }

        /// <summary>
        /// A heading within ±60 degrees of Vector3.Back.
        /// </summary>
        private Vector3 GetRandomAim()
        {
            return Quaternion.FromAngleAxis(Angle.FromDegrees((float)Scene.Commander.Random.NextDouble() * 120 - 60), Vector3.Up) * Vector3.Back;
        }

        /// <summary>
        /// The modifier counts toward SpeedModifierStack.Value, which scales the timers and the
        /// turn rate; a duration, if given, expires through the per-tick Update.
        /// </summary>
        public void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
        {
            SpeedModifierStack.AddModifier(type, speed, duration);
        }

        public void EndSlowDown(SpeedModifier type, float speed)
        {
            SpeedModifierStack.RemoveModifier(type, speed);
        }

        public bool Powerable => true;
        /// <summary>
        /// The added value scales Damage through AttackModifierStack.Value when each shot is fired.
        /// </summary>
        public void PowerUp(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.AddModifier(type, powerUpValue);
        }

        public void PowerDown(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.RemoveModifier(type, powerUpValue);
        }
    }
}
