/*
 * During the attack phase, this building component picks a target within range and line of sight,
 * turns toward it at a limited rate, and applies cone-shaped damage with a burn effect on a fixed
 * tick. OnConstantUpdate drives all of it. It advances the aim and damage timers, scaled by the
 * speed modifier stack, and picks a new target whenever the aim timer runs out. Then it either
 * fires or drifts toward a random idle direction. The IsFiring setter starts and stops the fire
 * effect and firing sound and resets the timers, so death, upgrades, phase changes and OnStop only
 * need to set it to false. Handlers subscribed in OnStart are removed in OnStop.
 */
using System;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using Ixtarex.Engine;
using System.Linq;
using Ixtarex.Util;
using System.Collections.Generic;
using Ixtarex.Sequences;

namespace Game
{
    [KeepInHeadlessMode]
    [Component("Game Specific/Buildings/Flame Thrower")]
    public class FlameThrowerComponent : Component, IOuterRange, ITakeover, IStunnable, IInfluencable, ISlowDown, ITeam, IPowerable, IDPS
    {
        #region IOuterRange

        /// <summary>
        /// Serves as both the target search radius and the damage radius, and is exposed as
        /// OuterRange.
        /// </summary>
        [Radius]
        public float DamageRadius { get; set; }
        /// <summary>
        /// Full width of the damage cone: Damage hits objects within half of it on each side of
        /// AimDir, so the default 30 degrees means 15 degrees either way.
        /// </summary>
        public Angle DamageAngle { get; set; }

        public float DamagePerTick { get; set; }
        /// <summary>
        /// Seconds between damage ticks; the default 0.25 gives four ticks per second, each dealing
        /// DamagePerTick times AttackModifierStack.Value.
        /// </summary>
        public float DamageTickDelay { get; set; }

        /// <summary>
        /// Degrees per second; AimAt caps each frame's turn at this times the frame time times the
        /// speed modifier.
        /// </summary>
        public float RotationSpeed { get; set; }

        /// <summary>
        /// Firepoint lifts the building position by this amount and pushes it forward along AimDir
        /// by FirepointOffsetAimDir.
        /// </summary>
        public float FirepointOffsetVertical { get; set; }
        public float FirepointOffsetAimDir { get; set; }
        
        /// <summary>
        /// These three values make up the burn effect sent with every hit; the defaults are 2
        /// damage every 0.25 s for 2 s.
        /// </summary>
        public float SecondaryFireBurnDamagePerTick { get; set; }
        public float SecondaryFireBurnTickDelay { get; set; }
        public float SecondaryFireBurnDuration { get; set; }
        
        /// <summary>
        /// X is the shortest and Y the longest time in seconds before choosing again after a target
        /// is found; the default is 0.3 to 1.
        /// </summary>
        public Vector2 TargetSwitchMinMaxInterval { get; set; }

        /// <summary>
        /// Read on every target scan; a forced target that passes the path check wins over the
        /// random pick.
        /// </summary>
        readonly ForcedTarget _forcedTarget = new ForcedTarget();

        #region IDPS

        [DisplayableParameter("DPS")]
        public float DPS { get; set; }
        public ModifierStack<AttackModifier> DPSModifier => AttackModifierStack;

        #endregion

        public float OuterRange { get => DamageRadius; }
        public ForcedTarget ForcedTarget
        {
            get => _forcedTarget;
        }
        #endregion

        #region IInfluencable
        public bool CanInfluence => true;
        #endregion

        /// <summary>
        /// Whole seconds between idle direction changes; the max value is also the wait after
        /// firing stops or after a revive.
        /// </summary>
        public int MinIdleMovementDelay { get; set; }
        public int MaxIdleMovementDelay { get; set; }

        [PrePoolAttack(1, 5)]
        public Ixtarex.Engine.Template FireVfx { get; set; }
        [Sound]
        public string FiringSFX { get; set; }

        public GameSpriteComponent AnimatedCannon { get; set; }
        
        [DoNotSerialize]
        public SpeedModifierStack SpeedModifierStack { get; private set; }

        [DoNotSerialize]
        public ModifierStack<AttackModifier> AttackModifierStack { get; private set; }

        public Vector3 AimDir { get; private set; }
        public Vector3 IdleAimDir { get; private set; }

        Vector3 Firepoint => GameObject.WorldPosition + FirepointOffsetVertical * Vector3.Up + FirepointOffsetAimDir * AimDir;

        /// <summary>
        /// Seconds between target scans when nothing was found, and the lower bound of the default
        /// target switch interval.
        /// </summary>
        private const float IdleUpdateDelay = 0.3f;

        private GameObject fireVfxObject;
        private IVfxEndTrigger fireVfxDestroyTrigger;

        /// <summary>
        /// Counts down to the next target scan; damageTimer counts down to the next damage tick,
        /// and both run slower or faster with SpeedModifierStack.Value.
        /// </summary>
        private ConstantTime aimTimer;
        private ConstantTime damageTimer;
        /// <summary>
        /// Normalized direction to the last chosen target, kept until the next scan.
        /// </summary>
        private Vector3 targetDir;
        private ConstantTime nextIdleMoveDelay;

        AttackPhaseComponent attackPhase;
        bool attackOver = false;
        ObjectTrackerComponent objectTracker;
        BuildingComponent building;
        UpgradeComponent upgrade;
        
        SoundEmitter fireEmitter;
        GamePathfindingComponent pathfinder;
        /// <summary>
        /// Cost function passed to every IsWakable check when filtering targets.
        /// </summary>
        readonly Func<int, int> freeLineOfSightCost = GamePathfindingComponent.MakeCostFunc(0, -1, 0, -1, 0);

        bool isAttackPhase;
        bool isDead;
        /// <summary>
        /// True while the last AimAt call could not reach the wanted direction within its per-frame
        /// turn limit.
        /// </summary>
        bool isAiming;
        bool _isFiring;
        /// <summary>
        /// Chooses the side being shot at: when true the building targets attackers, otherwise
        /// defenders.
        /// </summary>
        public bool _isDefensive = true;

        /// <summary>
        /// Assigning the current value does nothing, so the per-frame false assignments are cheap.
        /// Starting spawns the pooled fire effect and the reused sound emitter outside headless
        /// mode, and resets the damage timer to a full tick. Stopping ends the effect, plays the
        /// sound outro and keeps the current aim as the idle aim, so the turret does not snap away.
        /// </summary>
        bool IsFiring
        {
            get => _isFiring;
            set
            {
                if (value == _isFiring)
                {
                    return;
                }

                if (value)
                {
                    if (!Scene.Headless)
                    {
                        if (fireVfxDestroyTrigger == null && FireVfx != null)
                        {
                            fireVfxObject = Scene.Root.AddGameObject(FireVfx, Firepoint,
                                Quaternion.FromToRotation(Vector3.Right, AimDir), options: CreateOptions.ForcePooled);
                            fireVfxDestroyTrigger =
                                fireVfxObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                        }

                        if (!string.IsNullOrEmpty(FiringSFX) && fireEmitter == null)
                            fireEmitter = VoxManager.CreateEmitter(FiringSFX, GameObject.WorldPosition, -1, -1);

                        if (fireEmitter != null)
                            fireEmitter.PlayVXN("introLoop", -1);
                    }

                    // The first hit lands one full DamageTickDelay after firing starts.
                    damageTimer = ConstantTime.FromSeconds(DamageTickDelay);
                }
                else
                {
                    if (fireVfxDestroyTrigger != null)
                    {
                        fireVfxDestroyTrigger.TriggerEnd();
                        fireVfxDestroyTrigger = null;
                        fireVfxObject = null;
                    }
                    
                    if (fireEmitter != null)
                        fireEmitter.SetVXNState("outro");

                    // After firing, the turret holds its aim for the full max idle delay before
                    // drifting.
                    nextIdleMoveDelay = ConstantTime.FromSeconds(MaxIdleMovementDelay);
                    IdleAimDir = AimDir;
                }

                _isFiring = value;
            }
        }
        #region ITakeover
        public bool CanBeTakenOver => true;
        #endregion

        #region ITakeover
        [Browsable(false), DoNotSerialize] 
        public bool IsDefensive
        {
            get => _isDefensive;
            // Switching sides stops firing and schedules a new scan after IdleUpdateDelay.
            set
            {
                _isDefensive = value;
                IsFiring = false;
                aimTimer = ConstantTime.FromSeconds(IdleUpdateDelay);
            }
        }
        #endregion

        #region IStunnable
        public bool CanStun => true;
        #endregion

        public FlameThrowerComponent()
        {
            DamageRadius = 35;
            DamageAngle = Angle.FromDegrees(30);
            DamagePerTick = 10;
            DamageTickDelay = 0.25f;

            RotationSpeed = 180;

            FirepointOffsetVertical = 5;
            FirepointOffsetAimDir = 10;

            MinIdleMovementDelay = 5;
            MaxIdleMovementDelay = 20;
            
            SecondaryFireBurnDamagePerTick = 2;
            SecondaryFireBurnTickDelay = 0.25f;
            SecondaryFireBurnDuration = 2;
            
            TargetSwitchMinMaxInterval = new Vector2(IdleUpdateDelay, 1);

            // Both aims start facing Back, and GetRandomAim also picks idle directions around
            // Back.
            AimDir = Vector3.Back;
            IdleAimDir = Vector3.Back;
            
            SpeedModifierStack = new SpeedModifierStack();
            
            AttackModifierStack = new ModifierStack<AttackModifier>();
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();

            var gameplay = Scene.GetGameplay();
            attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
            attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
            objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            pathfinder = gameplay.GetComponent<GamePathfindingComponent>();
            upgrade = GetComponent<UpgradeComponent>();
            building = GetComponent<BuildingComponent>();

            // The first scan waits a random fraction of IdleUpdateDelay, so buildings started
            // together scan on different frames.
            aimTimer = ConstantTime.FromSeconds(IdleUpdateDelay * (float)Scene.Commander.Random.NextDouble());

            GetComponent<HealthComponent>().OnDeathEvent += OnDeath;
            GetComponent<HealthComponent>().OnReviveEvent += OnRevive;

            attackOver = false;
            if (AnimatedCannon != null)
                AnimatedCannon.Direction = AimDir;

            // Read only here; a component started outside the attack phase never scans for
            // targets.
            isAttackPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack;
        }

        private void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            // Reaching the results stops firing for good, because attackOver is reset only in
            // OnStart.
            if (newPhase == AttackPhaseComponent.BattlePhase.Results ||
                newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
            {
                attackOver = true;
                IsFiring = false;
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // The modifier stacks update before the dead and upgrading early returns, so timed
            // modifiers keep running out during them.
            SpeedModifierStack.Update(Scene.ConstantDeltaTime);
            AttackModifierStack.Update(Scene.ConstantDeltaTime);

            if (isDead)
            {
                IsFiring = false;
                return;
            }

            if (upgrade != null && upgrade.Upgrading)
            {
                IsFiring = false;
                return;
            }

            aimTimer -= Scene.ConstantDeltaTime * SpeedModifierStack.Value;
            damageTimer -= Scene.ConstantDeltaTime * SpeedModifierStack.Value;

            if (isAttackPhase && !attackOver && aimTimer <= ConstantTime.Zero)
            {
                // A forced target is dropped when no free path leads to it.
                var forcedTarget = ForcedTarget.Get(GameObject.WorldPosition, 0, DamageRadius, !IsDefensive);
                if (forcedTarget != null && !pathfinder.IsWakable(GameObject.WorldPosition, forcedTarget.WorldPosition, freeLineOfSightCost))
                    forcedTarget = null;

                // Candidates are objects of the opposing side within DamageRadius that have a free
                // path from the building.
                var toTargetItems = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : TrackedObject.DefendingSoldierOrBuilding, GameObject.WorldPosition, DamageRadius, ObjectTrackerComponent.NotAttackableFilters | ObjectTrackerComponent.ExcludeFilter.Resources).Where(x => pathfinder.IsWakable(GameObject.WorldPosition, x.WorldPosition, freeLineOfSightCost));

                // When not defensive, soldiers and objects that can be taken over are preferred,
                // and the code falls back to all candidates only if none exist.
                if (!IsDefensive)
                {
                    var enemyToTargetItems = toTargetItems.Where(x => x.Components.Any(c => c is ITakeover || c is SoldierComponent));
                    if (enemyToTargetItems.Any())
                        toTargetItems = enemyToTargetItems;
                }

                var objectsCount = toTargetItems.Count();
                if (objectsCount > 0 || forcedTarget != null)
                {
                    // A forced target wins; otherwise one candidate is chosen at random.
                    GameObject targetObject = forcedTarget ?? toTargetItems.ElementAt(Scene.Commander.Random.Next(objectsCount));

                    targetDir = targetObject.WorldPosition - GameObject.WorldPosition;
                    // A target standing on the building gives a near-zero vector, so Front is used
                    // instead of normalizing it.
                    targetDir = (targetDir.Length < 0.001f) ? Vector3.Front : targetDir.GetNormalized();

                    IsFiring = true;
                    // Random delay between X and Y; for example, with 0.3 and 1 and a random value
                    // of 0.5, this gives 0.65 s.
                    aimTimer = ConstantTime.FromSeconds(((float)Scene.Commander.Random.NextDouble() * (TargetSwitchMinMaxInterval.Y - TargetSwitchMinMaxInterval.X)) + TargetSwitchMinMaxInterval.X);
                }
                else
                {
                    IsFiring = false;
                    aimTimer = ConstantTime.FromSeconds(IdleUpdateDelay);
                }
            }

            if (IsFiring)
            {
                AimAt(GameObject.WorldPosition + targetDir);

                if (damageTimer <= ConstantTime.Zero)
                {
                    // When a tick hits nothing and the turret has finished turning, the next scan
                    // is moved to at most 2 frames away so it retargets quickly; a shorter timer
                    // is kept.
                    if (!Damage() && !isAiming)
                        aimTimer = aimTimer.Frames <= 2 ? aimTimer : ConstantTime.FromFrames(2);
                    // Adding instead of resetting keeps the cadence even; for example, an
                    // overshoot to -0.02 becomes 0.23 rather than 0.25.
                    damageTimer += ConstantTime.FromSeconds(DamageTickDelay);
                }

                // Update fire vfx
                if (fireVfxObject != null)
                {
                    fireVfxObject.WorldPosition = Firepoint;
                    fireVfxObject.LocalRotation = Quaternion.FromToRotation(Vector3.Right, AimDir);
                }
            }
            else
            {
                if (building.IsBuilt)
                {
                    // The idle timer is lowered and tested in one step; when it runs out, a new
                    // idle direction and wait are chosen.
                    if ((nextIdleMoveDelay -= Scene.ConstantDeltaTime * SpeedModifierStack.Value) <= ConstantTime.Zero)
                    {
                        IdleAimDir = GetRandomAim();
                        nextIdleMoveDelay = ConstantTime.FromSeconds(Scene.Commander.Random.Next(MinIdleMovementDelay, MaxIdleMovementDelay));
                    }
                    AimAt(GameObject.WorldPosition + IdleAimDir);
                }
            }
        }

        /// <summary>
        /// Hits every opposing object in range that lies inside the cone around the current AimDir
        /// and has health, passing the burn effect along. Returns whether anything was hit. Because
        /// the cone follows AimDir and not targetDir, ticks during a turn can miss.
        /// </summary>
        bool Damage()
        {
            List<GameObject> inRangeObjects = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : TrackedObject.DefendingSoldierOrBuilding, GameObject.WorldPosition, DamageRadius, ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.Resources | ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying).ToList();
            bool didDamage = false;

            foreach (var inRangeObject in inRangeObjects)
            {
                // With the default 30 degrees, an object 10 degrees off the aim is hit and one 20
                // degrees off is not.
                if (Vector3.AngleBetween(inRangeObject.WorldPosition - GameObject.WorldPosition, AimDir).Degrees <= DamageAngle.Degrees / 2f)
                {
                    var healthComp = inRangeObject.GetComponent<HealthComponent>();
                    if (healthComp != null)
                    {
                        healthComp.Damage(DamagePerTick * AttackModifierStack.Value, 
                            IsDefensive, 
                            DamageOrigin.FlameThrower,
                            inRangeObject.WorldPosition,
                            new HealthComponent.BurnDamage
                            {
                                Damage = SecondaryFireBurnDamagePerTick,
                                BurnFrequency = ConstantTime.FromSeconds(SecondaryFireBurnTickDelay),
                                BurnTime = ConstantTime.FromSeconds(SecondaryFireBurnDuration),
                                InflictorIsDefensive = IsDefensive
                            },
                            HealthComponent.DamageType.Burning
                            );
                        didDamage = true;
                    }
                }
            }

            return didDamage;
        }

        /// <summary>
        /// Rotates AimDir about the up axis toward the horizontal direction of targetPos, by at
        /// most the per-frame limit. For example, at 180 degrees per second, 1/60 s frames and
        /// speed 1, the turret turns 3 degrees per frame, so a 45 degree turn takes 15 frames.
        /// </summary>
        void AimAt(Vector3 targetPos)
        {
            Vector3 delta = targetPos - GameObject.WorldPosition;
            // Dropping Y keeps the aim and the rotation in the horizontal plane.
            delta.Y = 0;
            delta.Normalize();

            var angle = Vector3.AngleBetween(delta, AimDir);
            var cross = Vector3.Cross(AimDir, delta);

            var result = GameMath.Min(angle.Degrees, RotationSpeed * Scene.ConstantDeltaTime.Seconds * SpeedModifierStack.Value);

            // The sign of the cross product's Y picks the turn direction, so the turret always
            // takes the shorter way.
            var rotation = Quaternion.FromAngleAxis(Angle.FromDegrees(GameMath.Sign(cross.Y) * result), Vector3.Up);

            AimDir = rotation * AimDir;

            if (AnimatedCannon != null)
                AnimatedCannon.Direction = AimDir;

            // Being clamped below the full angle means the turret is still turning.
            isAiming = result != angle.Degrees;
        }

        void OnDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            IsFiring = false;
            isDead = true;
        }

        void OnRevive(GameObject go)
        {
            isDead = false;
            // After a revive, the turret waits the full max delay before its next idle move.
            nextIdleMoveDelay = ConstantTime.FromSeconds(MaxIdleMovementDelay);
        }

        public override void OnStop()
        {
            // Stopping fire first ends the effect and plays the sound outro, before the emitter is
            // disposed below.
            IsFiring = false;

            var healthComponent = GetComponent<HealthComponent>();
            healthComponent.OnDeathEvent -= OnDeath;
            healthComponent.OnReviveEvent -= OnRevive;

            attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;

            if (fireEmitter != null)
            {
                fireEmitter.Dispose();
                fireEmitter = null;
            }

            SpeedModifierStack.Clear();
        }

        Vector3 GetRandomAim()
        {
            // Picks a random idle direction between 60 degrees either side of Back.
            return Quaternion.FromAngleAxis(Angle.FromDegrees(((float)Scene.Commander.Random.NextDouble() * 120) - 60), Vector3.Up) * Vector3.Back;
        }

        #region ISlowDown
        /// <summary>
        /// Added speed modifiers scale both timers and the turn rate through
        /// SpeedModifierStack.Value.
        /// </summary>
        public void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
        {
            SpeedModifierStack.AddModifier(type, speed, duration);
        }

        public void EndSlowDown(SpeedModifier type, float speed)
        {
            SpeedModifierStack.RemoveModifier(type, speed);
        }
        #endregion
        
        #region IPowerable
        public bool Powerable => true;

        /// <summary>
        /// AttackModifierStack.Value multiplies DamagePerTick only; the burn damage per tick is not
        /// scaled.
        /// </summary>
        public void PowerUp(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.AddModifier(type, powerUpValue);
        }

        public void PowerDown(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.RemoveModifier(type, powerUpValue);
        }
        #endregion
    }
}
