/*
 * A tower building that, during the attack phase, picks a target within range, fires a damaging
 * projectile through the gameplay projectile manager, and then recharges for AttackDelay seconds.
 * A fixed-step update drives a cycle of three states. Idle looks for a target every few frames and
 * fires. StartCharging resets the charge and switches to the other sound emitter. Charging raises
 * Charge from 0 to 1 and then returns to Idle. Speed modifiers scale the timer, attack modifiers
 * scale the damage, and upgrade, death and battle-phase events reset the cycle or clear the charge
 * visual. OnStart subscribes to these events and OnStop unsubscribes, so OnStop relies on the
 * references OnStart stored.
 */
#region

using System;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Util;

#endregion

namespace Game
{
    [Component("Game Specific/Buildings/Shadow Tower")]
    [KeepInHeadlessMode]
    class ShadowTowerComponent : Component, IOuterRange, ITakeover, IStunnable, IInfluencable, ISlowDown, ITeam, IPowerable, IDPS
    {
        #region Parameters

        /// <summary>
        /// Base damage per shot, multiplied by AttackModifierStack.Value when a projectile is
        /// thrown: the default 1000 with a stack value of 1.5 deals 1500.
        /// </summary>
        public float AttackDamage { get; set; }

        [Radius]
        public float AttackRange { get; set; }

        /// <summary>
        /// Seconds of scaled time spent in Charging, since Charge is timer seconds divided by this
        /// value: with the default 5, 2.5 seconds gives Charge 0.5.
        /// </summary>
        public float AttackDelay { get; set; }

        /// <summary>
        /// Height above the tower's position where projectiles and the firing visual start.
        /// </summary>
        public float FirepointOffsetVertical { get; set; }

        [PrePoolAttack(1, 5)]
        public Template ProjectileVisual { get; set; }

        [PrePoolAttack(1, 5)]
        public Template FiringVFX { get; set; }

        [Sound]
        public string ChargeAndFiringSFX { get; set; }

        public float ProjectileSpeed { get; set; }

        public float ProjectileTrajectoryHeightRatio { get; set; }

        [Sound]
        public string DamageSFX { get; set; }

        [PrePoolAttack(1, 5)]
        public Template DamageVFX { get; set; }

        [PrePoolAttack(1, 5)]
        public Template ChargingVfx { get; set; }

        public GameObject ChargingVfxParent { get; set; }

        [DisplayableParameter("DPS")]
        public float DPS { get; set; }

        /// <summary>
        /// Returns the same stack object as AttackModifierStack, so PowerUp and PowerDown show
        /// through both properties.
        /// </summary>
        public ModifierStack<AttackModifier> DPSModifier => AttackModifierStack;

        #endregion

        /// <summary>
        /// Kept between shots and replaced only when a forced target exists or the current target
        /// is no longer among the tracked candidates.
        /// </summary>
        public GameObject currentTarget;
        private AttackPhaseComponent attackPhase;
        private ObjectTrackerComponent objectTracker;
        private BuildingComponent building;
        private UpgradeComponent upgrade;
        private HealthComponent health;
        private ProjectileManagerComponent projectileManager;
        private State state;
        /// <summary>
        /// Accumulates fixed time scaled by speed. It serves both as the Idle polling interval and
        /// as charge progress, and is reset on each state change.
        /// </summary>
        private ConstantTime timer;

        private GameObject chargeVfx;
        /// <summary>
        /// There are two emitters, so the next charge's intro loop starts on the other emitter
        /// instead of cutting off the outro that was just played.
        /// </summary>
        private SoundEmitter[] chargeAndFireVxn;
        private int currentSoundIndex;
        /// <summary>
        /// Read once in OnStart. Nothing in this class updates it afterwards.
        /// </summary>
        private bool isAttackPhase;
        /// <summary>
        /// Set when the battle reaches a results phase, after which Idle never fires again.
        /// </summary>
        private bool attackOver;

        public float OuterRange => AttackRange;
        private readonly Vector3 MinGroundOffset = 5 * Vector3.Up;
        private readonly ForcedTarget _forcedTarget = new ForcedTarget();

        public ForcedTarget ForcedTarget => _forcedTarget;

        public bool CanInfluence
        {
            get { return true; }
        }

        [DoNotSerialize]
        public SpeedModifierStack SpeedModifierStack { get; private set; }

        [DoNotSerialize]
        public ModifierStack<AttackModifier> AttackModifierStack { get; private set; }

        public bool CanBeTakenOver
        {
            get { return true; }
        }

        /// <summary>
        /// True targets attacking soldiers and buildings, false targets defending ones. The
        /// forced-target query receives the inverse.
        /// </summary>
        [DoNotSerialize, System.ComponentModel.Browsable(false)]
        public bool IsDefensive { get; set; }

        public bool CanStun
        {
            get { return true; }
        }

        /// <summary>
        /// Charge progress from 0 to 1. It is 1 when the tower starts ready, and 0 while stopped or
        /// freshly charging.
        /// </summary>
        public float Charge { get; private set; }

        public ShadowTowerComponent()
        {
            IsDefensive = true;
            AttackDamage = 1000;
            AttackRange = 60;
            AttackDelay = 5;
            FirepointOffsetVertical = 10;
            ProjectileSpeed = 600;
            ProjectileTrajectoryHeightRatio = .1f;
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

            var gamePlay = Scene.GetGameplay();

            attackPhase = gamePlay.GetComponent<AttackPhaseComponent>();
            // Unsubscribed in OnStop, which dereferences attackPhase, health and upgrade and so
            // needs OnStart to have run first.
            attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
            objectTracker = gamePlay.GetComponent<ObjectTrackerComponent>();

            upgrade = GetComponent<UpgradeComponent>();
            upgrade.UpgradeStarted += upgrade_UpgradeStarted;
            upgrade.UpgradeCompleted += upgrade_UpgradeStopped;
            upgrade.UpgradeCancelled += upgrade_UpgradeCancelled;

            projectileManager = gamePlay.GetComponent<ProjectileManagerComponent>();

            // The timer starts at a random fraction of the four-frame poll interval, so towers
            // started on the same frame are staggered. For example, a draw of 0.5 makes the first
            // target check come after two frames instead of four.
            timer = IdleUpdateDelay * (float)Scene.Commander.Random.NextDouble();
            building = GetComponent<BuildingComponent>();
            health = GetComponent<HealthComponent>();
            health.OnDeathEvent += health_OnDeathEvent;
            attackOver = false;

            isAttackPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack;

            chargeAndFireVxn = new SoundEmitter[2]
            {
                VoxManager.CreateEmitter(ChargeAndFiringSFX, GameObject.WorldPosition),
                VoxManager.CreateEmitter(ChargeAndFiringSFX, GameObject.WorldPosition),
            };

            state = State.Idle;

            // Unless upgrading, the tower starts fully charged in state Idle, ready to fire on the
            // first poll. Outside the attack phase it also has to be built, and only the attack
            // phase starts the intro sound.
            if (isAttackPhase)
            {
                if (!upgrade.Upgrading)
                {
                    SpawnChargingVfx(true);
                    Charge = 1;

                    if (chargeAndFireVxn[currentSoundIndex] != null && isAttackPhase) chargeAndFireVxn[currentSoundIndex].PlayVXN("introLoop");
                }
            }
            else
            {
                if (building.IsBuilt && !upgrade.Upgrading)
                {
                    SpawnChargingVfx(true);
                    Charge = 1;
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            // Stops both emitters before they are disposed below, then drops the array.
            for (var i = 0; i < chargeAndFireVxn.Length; i++)
                if (chargeAndFireVxn[i] != null)
                    chargeAndFireVxn[i].Stop();

            attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
            SpeedModifierStack.Clear();
            RemoveChargeVfx();

            health.OnDeathEvent -= health_OnDeathEvent;

            upgrade.UpgradeStarted -= upgrade_UpgradeStarted;
            upgrade.UpgradeCompleted -= upgrade_UpgradeStopped;
            upgrade.UpgradeCancelled -= upgrade_UpgradeCancelled;

            if (chargeAndFireVxn != null)
                chargeAndFireVxn.Where(x => x != null).ForEach(x => x.Dispose());

            chargeAndFireVxn = null;
        }

        /// <summary>
        /// Idle searches for a target at most once per this interval.
        /// </summary>
        private static readonly ConstantTime IdleUpdateDelay = ConstantTime.FromFrames(4);
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            SpeedModifierStack.Update(Scene.ConstantDeltaTime);
            AttackModifierStack.Update(Scene.ConstantDeltaTime);

            // When the tower is dead or its speed value is zero, it drops to StartCharging with
            // Charge 0. Once speed returns, it has to recharge through the full AttackDelay before
            // firing again.
            if (health.Alive == false || SpeedModifierStack.Value == 0)
            {
                RemoveChargeVfx();
                StopSounds();

                Charge = 0;
                state = State.StartCharging;

                return;
            }

            // An upgrade freezes the timer and the state. The charge visual is removed by the
            // upgrade-started handler.
            if (upgrade.Upgrading == true)
                return;

            // A speed value of 0.5 makes the default 5-second charge take 10 seconds of fixed
            // time.
            timer += Scene.ConstantDeltaTime * SpeedModifierStack.Value;

            switch (state)
            {
                case State.Idle:
                    // If no target is found, the timer still resets below and the tower stays in
                    // Idle, retrying after another interval.
                    if (isAttackPhase && attackOver == false && timer >= IdleUpdateDelay)
                    {
                        GameObject forcedTarget = ForcedTarget.Get(
                            GameObject.WorldPosition,
                            minRange: 0,
                            maxRange: AttackRange,
                            targetIsDefensive: IsDefensive == false);

                        if (forcedTarget != null)
                        {
                            currentTarget = forcedTarget;
                        }
                        else
                        {
                            // Candidates are within AttackRange of the tower. Non-deployed,
                            // cloaked, resource and jumping objects are excluded.
                            var candidates = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : TrackedObject.DefendingSoldierOrBuilding,
                                GameObject.WorldPosition, AttackRange,
                                ObjectTrackerComponent.ExcludeFilter.NonDeployed |
                                ObjectTrackerComponent.ExcludeFilter.Cloacked |
                                ObjectTrackerComponent.ExcludeFilter.Resources | ObjectTrackerComponent.ExcludeFilter.Jumping).ToList();

                            // The current target is kept while it is still a candidate. Otherwise
                            // the nearest one is chosen by squared distance: candidates 10 and 40
                            // units away compare 100 against 1600, so the first is picked. No
                            // candidates gives null.
                            if (currentTarget == null || candidates.Contains(currentTarget) == false)
                            {
                                var towerPos = GameObject.WorldPosition;

                                currentTarget = candidates.Count > 0 ? candidates.MinBy(x => x.WorldPosition.DistanceSq(towerPos)) : null;
                            }
                        }

                        if (currentTarget != null)
                        {
                            var firePoint = GameObject.WorldPosition + FirepointOffsetVertical * Vector3.Up;
                            // Damage is fixed at throw time from the attack modifier value at that
                            // moment.
                            projectileManager.ThrowProjectile(new ProjectileManagerComponent.TargetProjectile(
                                GameObject,
                                firePoint,
                                ProjectileVisual,
                                currentTarget,
                                IsDefensive,
                                DamageOrigin.ShadowTower,
                                ProjectileSpeed,
                                ProjectileTrajectoryHeightRatio,
                                AttackDamage * AttackModifierStack.Value,
                                projectileSound: DamageSFX,
                                damageVfx: DamageVFX));

                            // Headless scenes skip visuals and sound, but the projectile above is
                            // still fired.
                            if (!Scene.Headless)
                            {
                                if (FiringVFX != null)
                                    Scene.Root.AddGameObject(FiringVFX, firePoint);

                                // play fire xvn
                                if (chargeAndFireVxn[currentSoundIndex] != null)
                                    chargeAndFireVxn[currentSoundIndex].PlayVXN("outro");

                                if (chargeVfx != null)
                                {
                                    // A visual with an end trigger finishes by itself, otherwise
                                    // it is destroyed. The field is cleared either way, so
                                    // SpawnChargingVfx can create a new one.
                                    var endTrigger = chargeVfx.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                                    if (endTrigger != null)
                                        endTrigger.TriggerEnd();
                                    else
                                        chargeVfx.Destroy();
                                    
                                    chargeVfx = null;
                                }
                            }

                            // Only a shot that was fired leaves Idle.
                            state = State.StartCharging;
                        }

                        timer = ConstantTime.Zero;
                    }
                    break;
                // This state lasts one update: it sets up the charge and hands over to Charging
                // immediately.
                case State.StartCharging:
                    // No loop animation here, since charging starts from zero. Nothing is spawned
                    // if a visual already exists.
                    SpawnChargingVfx(false);
                    Charge = 0;
                    timer = ConstantTime.Zero;
                    state = State.Charging;
                    // Alternates the emitter index 0, 1, 0, and so on, so the intro loop plays on
                    // the emitter that did not just play the outro.
                    currentSoundIndex = (currentSoundIndex + 1) % chargeAndFireVxn.Length;
                    if (isAttackPhase && chargeAndFireVxn[currentSoundIndex] != null) chargeAndFireVxn[currentSoundIndex].PlayVXN("introLoop");
                    break;
                case State.Charging:
                    // Clamp01 caps Charge at 1 even when the timer overshoots the delay.
                    Charge = GameMath.Clamp01(timer.Seconds / AttackDelay);
                    // On reaching full charge, the tower enters Idle with Charge and timer reset
                    // to 0.
                    if (Charge >= 1)
                    {
                        Charge = 0;
                        timer = ConstantTime.Zero;
                        state = State.Idle;
                    }
                    break;
            }
        }

        void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            // Results phases stop any further shots. Forcing Idle also stops the charge cycle,
            // because only firing leaves Idle.
            if (newPhase == AttackPhaseComponent.BattlePhase.Results || newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
            {
                attackOver = true;
                state = State.Idle;
            }
        }

        /// <summary>
        /// The stack's value multiplies the timer increment, and a value of zero halts the tower in
        /// OnConstantUpdate.
        /// </summary>
        public void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
        {
            SpeedModifierStack.AddModifier(type, speed, duration);
        }

        public void EndSlowDown(SpeedModifier type, float speed)
        {
            SpeedModifierStack.RemoveModifier(type, speed);
        }

        public bool Powerable { get { return true; } }

        /// <summary>
        /// Raises the damage multiplier used for the next projectile thrown.
        /// </summary>
        public void PowerUp(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.AddModifier(type, powerUpValue);
        }

        public void PowerDown(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.RemoveModifier(type, powerUpValue);
        }

        /// <summary>
        /// Clears the visual and sound at once. OnConstantUpdate also resets the charge state for
        /// as long as health is not alive.
        /// </summary>
        private void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            RemoveChargeVfx();

            StopSounds();
        }

        enum State
        {
            StartCharging,
            Charging,
            Idle,
            Rest,
            Dead
        }

        /// <summary>
        /// Destroys the visual only if it still exists and is not disposed, and clears the field
        /// either way, so repeated calls do nothing more.
        /// </summary>
        void RemoveChargeVfx()
        {
            if (chargeVfx != null && !chargeVfx.IsDisposed())
                chargeVfx.Destroy();

            chargeVfx = null;
        }

        void StopSounds()
        {
            foreach (var emitter in chargeAndFireVxn)
            {
                if (emitter != null)
                    emitter.Stop();
            }
        }

        void SpawnChargingVfx(bool startLooping)
        {
            // At most one charge visual exists at a time. It is attached to ChargingVfxParent, or
            // to the tower when that is null.
            if (!Scene.Headless && ChargingVfx != null && chargeVfx == null)
            {
                chargeVfx = (ChargingVfxParent ?? GameObject).AddGameObject(ChargingVfx, GameObject.WorldPosition);

                // Only the fully charged start in OnStart plays the loop animation.
                if (startLooping)
                {
                    var loopable = chargeVfx.Components.FirstOrDefault(x => x is IVfxLoopable) as IVfxLoopable;
                    if (loopable != null)
                        loopable.PlayLoopAnim();
                }
            }
        }
        #region Upgrade Events
        /// <summary>
        /// Removes the charge visual while the update loop is frozen for the upgrade.
        /// </summary>
        void upgrade_UpgradeStarted(object sender, UpgradeEventArgs e)
        {
            RemoveChargeVfx();
        }

        void upgrade_UpgradeStopped(object sender, UpgradeCompletedEventArgs e)
        {
            OnUpgradeStopped();
        }

        void upgrade_UpgradeCancelled(object sender, UpgradeEventArgs e)
        {
            OnUpgradeStopped();
        }

        /// <summary>
        /// Both completion and cancellation restart the cycle, so the tower recharges from zero
        /// after any upgrade.
        /// </summary>
        void OnUpgradeStopped()
        {
            state = State.StartCharging;
        }
        #endregion
    }
}
