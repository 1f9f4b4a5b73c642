/*
 * A shock tower that cycles through Idle, Charging and Rest on each constant update, and fires a
 * chain-lightning object whenever it reaches full charge. In Idle it polls every IdleUpdateDelay
 * during the attack phase, and any target it finds starts charging. Charge rises from 0 to 1 over
 * RechargeDuration. At full charge the tower spawns SparkTemplate with its damage scaled by
 * AttackModifierStack, then rests until AttackDelay has passed since charging began. Both timers
 * advance by delta time multiplied by SpeedModifierStack, so slow-downs stretch every phase.
 * OnStart must run before any update, because it resolves the health, tracker and phase state the
 * update loop reads.
 */
using System;
using Ixtarex.Engine;
using Ixtarex.Util;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Linq;


namespace Game
{
    [Component("Game Specific/Buildings/Shock Tower", false)]
    [KeepInHeadlessMode(true)]
	class ShockTowerComponent : Component, IOuterRange,ITakeover, IStunnable, IInfluencable, ISlowDown, ITeam,IPowerable, IDPS
	{
        private enum State
        {
            Charging,
            Idle,
            Rest,
            Dead,
        }

	    public float AttackDelay { get; set; }
	    public float InitialDamage { get; set; }
	    public int MaxHits { get; set; }

        [RadiusAttribute]
	    public float InitialRange { get; set; }
	    public float ReboundRange { get; set; }
	    public float ReductionByHit { get; set; }
	    public float StunDuration { get; set; }
        /// <summary>
        /// Charge progress from 0 to 1 while Charging. It is reset to 0 in OnStart and after each
        /// shot.
        /// </summary>
        public float Charge;

        /// <summary>
        /// Interval between target searches in Idle. It also bounds the random head start given to
        /// timer when Rest ends.
        /// </summary>
        private static readonly ConstantTime IdleUpdateDelay = ConstantTime.FromFrames(4);

	    public float RechargeDuration { get; set; }

        [PrePoolAttack(1, 5)]
        public Template SparkTemplate { get; set; }

        [PrePoolAttack(1, 5)]
        public Template ChargeTemplate { get; set; }

	    public float SparkVerticalOffset { get; set; }

        private AttackPhaseComponent attackPhase;
	    private ObjectTrackerComponent objectTracker;
        private BuildingComponent building;
        private UpgradeComponent upgrade;
        private HealthComponent health;
        private State state;

	    private readonly Vector3 MinGroundOffset = 5f * Vector3.Up;

        /// <summary>
        /// In Idle, timer counts time since the last target search. In Charging, it counts charge
        /// time. restTimer counts time since the last shot.
        /// </summary>
        private ConstantTime timer;
        private ConstantTime restTimer;
        /// <summary>
        /// Set only once, in OnStart, from the global phase. Later phase changes reach this class
        /// only through attackOver.
        /// </summary>
        private bool isAttackPhase = false;
        /// <summary>
        /// Set by the Results or DuelResults battle phase. It is never cleared here, so the tower
        /// stops searching for targets for good.
        /// </summary>
        private bool attackOver = false;

	    private readonly ForcedTarget _forcedTarget = new ForcedTarget();

        #region New Attack Calculation

        [DisplayableParameter("DPS")]
        public float DPS { get; set; }

        /// <summary>
        /// Returns the same stack as AttackModifierStack, so DPS modifiers and power-ups share one
        /// multiplier.
        /// </summary>
        public ModifierStack<AttackModifier> DPSModifier { get { return AttackModifierStack; }}
        #endregion

        #region IOuterRange

        public float OuterRange { get { return InitialRange; } }

        #endregion


        public ForcedTarget ForcedTarget
        {
            get { return _forcedTarget; }
        }

        #region IInfluencable

        public bool CanInfluence
        {
            get { return true; }
        }

        #endregion

        #region ISlowDown

        [DoNotSerialize]
        public SpeedModifierStack SpeedModifierStack { get; private set; }

        #endregion

        #region IDamageAttenuation

        [DoNotSerialize]
        public ModifierStack<AttackModifier> AttackModifierStack { get; private set; }

        #endregion

        #region ITakeover Members

        public bool CanBeTakenOver { get { return true; } } 

        #endregion

        #region ITeam Members

        [Browsable(false)]
        [DoNotSerialize]
        public bool IsDefensive { get; set; } 

        #endregion

        #region IStunneable Members

        public bool CanStun { get { return true; } } 

        #endregion 

        /// <summary>
        /// With these defaults the tower charges for 2 s and then rests for 4 − 2 = 2 s, so one
        /// shot comes about every 4 s plus the wait for the next search.
        /// </summary>
        public ShockTowerComponent()
        {
            IsDefensive = true;
            InitialDamage = 100f;
            MaxHits = 3;
            InitialRange = 60f;
            ReboundRange = 30f;
            ReductionByHit = 0.8f;
            StunDuration = 2f;
            RechargeDuration = 2f;
            SparkVerticalOffset = 20f;
            AttackDelay = 4f;
            SpeedModifierStack = new SpeedModifierStack();
            AttackModifierStack = new ModifierStack<AttackModifier>();
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // Done at creation, so it happens before any attack spawns SparkTemplate or
            // ChargeTemplate.
            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();

            GameObject gameplay = Scene.GetGameplay();
            attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
            // Unsubscribed in OnStop. Without that, the gameplay object would keep calling into
            // this stopped component.
            attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
            objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            upgrade = GetComponent<UpgradeComponent>();
            health = GetComponent<HealthComponent>();
            building = GetComponent<BuildingComponent>();
            isAttackPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack;

            Charge = 0;
            state = State.Idle;
        }

        public override void OnStop()
        {
            base.OnStop();
            attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
            // Clears slow-downs so none carry over if the component restarts.
            SpeedModifierStack.Clear();
        }

        public void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            if (newPhase == AttackPhaseComponent.BattlePhase.Results || newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
                attackOver = true;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            // The stacks update before the alive and upgrade checks, so timed modifiers still
            // expire while the tower is dead or upgrading.
            SpeedModifierStack.Update(Scene.ConstantDeltaTime);
            AttackModifierStack.Update(Scene.ConstantDeltaTime);

            if (!health.Alive)
                return;

            // upgrade is optional. While an upgrade runs, both timers freeze and no state changes.
            if (upgrade != null && upgrade.Upgrading)
                return;

            // With a speed value of 0.5, the default 2 s charge takes 4 s of game time.
            timer += Scene.ConstantDeltaTime * SpeedModifierStack.Value;
            restTimer += Scene.ConstantDeltaTime * SpeedModifierStack.Value;
            switch (state)
            {
                case State.Idle:
                    if (isAttackPhase && !attackOver && timer >= IdleUpdateDelay)
                    {
                        // The forced target is searched within ReboundRange rather than
                        // InitialRange, passing !IsDefensive.
                        GameObject target = ForcedTarget.Get(GameObject.WorldPosition, 0, ReboundRange, !IsDefensive);
                        if (target == null)
                        {
                            // A defensive tower targets attacking soldiers or buildings, and the
                            // opposite side targets defenders. Non-deployed, cloaked, resource and
                            // jumping objects are skipped.
                            target = objectTracker.GetClosest(IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : TrackedObject.DefendingSoldierOrBuilding,
                                              GameObject.WorldPosition, 0,
                                              InitialRange,
                                              ObjectTrackerComponent.ExcludeFilter.NonDeployed |
                                              ObjectTrackerComponent.ExcludeFilter.Cloacked |
                                              ObjectTrackerComponent.ExcludeFilter.Resources |
                                              ObjectTrackerComponent.ExcludeFilter.Jumping);
                        }

                        if (target != null)
                        {
                            state = State.Charging;

                            // The charge effect is visual only, so it is skipped in headless mode.
                            // The spark below is spawned in every mode because it deals the
                            // damage.
                            if (!Scene.Headless && ChargeTemplate != null)
                                Scene.Root.AddGameObject(ChargeTemplate, GameObject.WorldPosition);
                        }

                        // Reset whether or not a target was found. A miss waits another
                        // IdleUpdateDelay, and a hit starts charging from zero.
                        timer = ConstantTime.Zero;
                    }
                    break;

                case State.Charging:
                    // The target found in Idle is kept nowhere. The spark searches for its own
                    // targets, and the tower fires even if the enemy has left. Example:
                    // RechargeDuration 2 and timer 1.5 s give Charge 0.75.
                    Charge = GameMath.Clamp01((float)timer.Seconds/RechargeDuration);
                    if (Charge >= 1f)
                    {
                        // Fire
                        if (SparkTemplate != null)
                        {
                            // SuspendCreate lets every field below be set before FinishCreate
                            // completes the object's creation.
                            ChainLightningComponent chainLightning =
                                Scene.Root.AddGameObject(SparkTemplate, GameObject.WorldPosition, null, null, CreateOptions.SuspendCreate)
                                    .GetComponent<ChainLightningComponent>();
                            // Power-ups apply at fire time. An AttackModifierStack value of 1.5
                            // turns the default 100 into 150.
                            chainLightning.InitialDamage = InitialDamage * AttackModifierStack.Value;
                            chainLightning.NumberOfRebounds = MaxHits;
                            chainLightning.ReboundRange = ReboundRange;
                            chainLightning.ReductionByHit = ReductionByHit;
                            chainLightning.StunDuration = StunDuration;
                            chainLightning.TargetObjects = IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : TrackedObject.DefendingSoldierOrBuilding;
                            chainLightning.ExcludeOnFirstHit = ObjectTrackerComponent.ExcludeFilter.Cloacked;
                            chainLightning.DoChainOnly = true;
                            chainLightning.InitialHeight = SparkVerticalOffset;
                            chainLightning.InitialRange = InitialRange;
                            chainLightning.GameObject.Parent = Scene.Root;
                            chainLightning.IsDefensive = IsDefensive;
                            chainLightning.DamageOrigin = DamageOrigin.ShockTower;
                            chainLightning.GameObject.FinishCreate();
                        }

                        // Runs even when SparkTemplate is null, so the cycle continues without
                        // firing.
                        Charge = 0;

                        restTimer = ConstantTime.Zero;
                        state = State.Rest;
                    }

                    break;

                case State.Rest:
                    // The rest lasts AttackDelay − RechargeDuration, clamped at zero. If
                    // RechargeDuration exceeds AttackDelay, Rest ends on the next update.
                    if (restTimer >= GameMath.Max(ConstantTime.FromSeconds(AttackDelay - RechargeDuration), ConstantTime.Zero))
                    {
                        state = State.Idle;
                        // Starts the next search at a random fraction of the interval, so the
                        // first poll after rest comes earlier by that amount.
                        timer = IdleUpdateDelay * (float) Scene.Commander.Random.NextDouble();
                    }
                    break;
            }
        }

	    #region ISlowDown Members

        public void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
        {
            // Entries are keyed by type and speed. EndSlowDown must pass the same pair to remove
            // the entry.
            SpeedModifierStack.AddModifier(type, speed, duration, null);
        }

        public void EndSlowDown(SpeedModifier type, float speed)
        {
            SpeedModifierStack.RemoveModifier(type, speed);
        } 

	    #endregion

	    #region IPowerable

        public bool Powerable
        {
            get { return true; }
        }

        public void PowerUp(AttackModifier type, float powerUpValue)
        {
            // Only sparks fired after this call are affected, because damage is read when the
            // spark spawns.
            AttackModifierStack.AddModifier(type, powerUpValue, null, null);
        }

        public void PowerDown(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.RemoveModifier(type, powerUpValue);
        }

	    #endregion
	}
}
