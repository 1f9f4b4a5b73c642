/*
 * Runs two flame attacks as per-frame state machines. FlameBreath keeps its phase and countdown on
 * the attacker object (AttackerState and AttackCooldown) and moves it through preparation, breath
 * and cooldown, while holding one target. FlameWallAttack keeps its own phase and timer. It polls
 * the object tracker for nearby non-flying enemies and then prepares, burns and cools down. Both
 * report IsBlocking as true.
 */
using Ixtarex.Engine;
using System.Linq;

namespace Game.Ai.Action
{
    /// <summary>
    /// The countdown and phase live on the attacker, so this action only reads and resets
    /// AttackCooldown and never counts it down itself. A new action built for the same character
    /// picks up whatever phase is already stored there.
    /// </summary>
    class FlameBreath : ITargetAction
    {
        public AttackTarget Target { get { return target; } }
        public bool attacking { get; private set; }
        public Time damageDelayTimer { get; private set; }
        public bool doDamage { get; private set; }

        private readonly AttackTarget target;
        private readonly SoldierComponent character;
        private readonly IFlameBreathAttacker attacker;
        private readonly IAttacker ai;
        protected bool isDone = false;

        public FlameBreath(AttackTarget target, IAttacker ai)
        {
            this.target = target;
            this.character = ai.Character;
            // The character must implement IFlameBreathAttacker: for any other type the `as` cast
            // gives null, and every later use of attacker depends on it.
            this.attacker = character as IFlameBreathAttacker;
            this.ai = ai;
        }

        public virtual void Start()
        {
            // Start only acts while a countdown is still running. Mid-breath it restarts the
            // attack on this target, and mid-cooldown it restores the idle pose and the cooldown.
            // Any other phase, or an expired countdown, is left for Update.
            if (attacker.AttackCooldown > ConstantTime.Zero)
            {
                switch (attacker.AttackerState)
                {
                    case FireBreathState.FlameBreath:
                        attacker.StartAttacking(target);
                        break;
                    case FireBreathState.Cooldown:
                        character.PlayIdle();
                        attacker.StartCooldown();
                        break;
                }

            }
        }

        public void Update(ConstantTime dt)
        {
            // Set on every frame, including preparation and cooldown, so the AI reads as attacking
            // for the whole cycle.
            ai.CurrentAction = ActionType.Attack;
            // Example cycle: CanFlameBreath calls StartPreparation, which sets the preparation
            // countdown and WillFlameBreath. When that runs out, StartAttacking loads the breath
            // duration, and then StartCooldown follows. When the cooldown ends the loop goes
            // straight to StartPreparation, never back to CanFlameBreath.
            switch (attacker.AttackerState)
            {
                case FireBreathState.CanFlameBreath:
                    StartPreparation();
                    break;
                case FireBreathState.WillFlameBreath:
                    if (attacker.AttackCooldown <= ConstantTime.Zero)
                    {
                        StartAttacking();
                    }

                    break;

                case FireBreathState.FlameBreath:
                    // The attack is updated before the expiry check, so the frame on which the
                    // breath ends still gets an attack update.
                    attacker.UpdateAttack(target, dt);

                    if (attacker.AttackCooldown <= ConstantTime.Zero)
                    {
                        StartCooldown();
                    }

                    break;

                case FireBreathState.Cooldown:
                    if (attacker.AttackCooldown <= ConstantTime.Zero)
                    {
                        StartPreparation();
                    }

                    break;
            }
        }

        public virtual void Stop()
        {
            ai.CurrentAction = ActionType.Idle;
            target.ReleaseAttackLocation(character);
            attacker.StartCooldown();
            // A stop during preparation rolls the state back to CanFlameBreath, so the next action
            // prepares again instead of breathing as soon as the old countdown ends.
            if (attacker.AttackerState == FireBreathState.WillFlameBreath) attacker.AttackerState = FireBreathState.CanFlameBreath;
        }

        public bool IsDone
        {
            get
            {
                var visibleTarget = character.ForcedTarget.Get(character.GameObject.WorldPosition, character.AttackInnerRange, character.AttackRange, !character.IsDefensive);
                // Done when the target is neither a ground location nor alive, is on the same side
                // (equal IsDefensive), or is a cloaked soldier. It is also done when ForcedTarget
                // reports a visible object other than this target between the inner and outer
                // attack range.
                return isDone || !(target.IsGroundLocation || target.IsAlive) || target.IsDefensive == character.IsDefensive || (target.IsSoldier && target.Soldier.IsCloaked) || (visibleTarget != null && visibleTarget != target.GameObject);
            }
        }
        public bool IsBlocking
        {
            get
            {
                return true;
            }
        }

        public bool IsBlocked
        {
            set
            {
                // Only unblocking has an effect, clearing attacking; setting true changes nothing.
                if (!value)
                {
                    attacking = false;
                }
            }
        }

        void StartPreparation()
        {
            attacker.AttackCooldown = ConstantTime.FromSeconds(attacker.FlameBreathPreparationDuration);
            attacker.AttackerState = FireBreathState.WillFlameBreath;
            character.PlayVisualAttack();
        }
        void StartAttacking()
        {
            attacker.AttackerState = FireBreathState.FlameBreath;
            attacker.AttackCooldown = ConstantTime.FromSeconds(attacker.FlameBreathDuration);
            attacker.StartAttacking(target);
        }
        void StartCooldown()
        {
            attacker.AttackerState = FireBreathState.Cooldown;
            attacker.AttackCooldown = ConstantTime.FromSeconds(attacker.CooldownDuration);
            character.PlayIdle();
            attacker.StartCooldown();
        }
    }

    /// <summary>
    /// Unlike FlameBreath, the phase and timer live in this action. They start from their defaults
    /// for each new instance and survive Stop and Start on the same one.
    /// </summary>
    class FlameWallAttack : IAction
    {
        public bool CanTargetFlyingUnits { get; private set; }
        public State currentState { get; private set; }
        public ConstantTime timer { get; private set; }
        public ConstantTime updateDelay { get; private set; }

        public enum State
        {
            CanFlameWall,
            WillFlameWall,
            FlameWall,
            Cooldown,
        }

        private readonly IFlameWallAttacker attacker;
        private readonly ISeeker ai;
        private readonly ObjectTrackerComponent objectTracker;

        public FlameWallAttack(ISeeker ai, bool canTargetFlyingUnits)
        {
            this.attacker = ai.Character as IFlameWallAttacker;
            this.ai = ai;
            var gameplay = ai.Character.Scene.GetGameplay();
            var objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            this.objectTracker = objectTracker;
            this.CanTargetFlyingUnits = canTargetFlyingUnits;
        }
        /// <summary>
        /// Start sets only the 0.5 second polling interval; it resets neither the timer nor the
        /// phase.
        /// </summary>
        public void Start()
        {
            updateDelay = Ixtarex.Engine.ConstantTime.FromSeconds(0.5F);
        }
        public void Update(ConstantTime dt)
        {
            timer -= dt;
            switch (currentState)
            {
                case State.CanFlameWall:
                    if (timer <= ConstantTime.Zero)
                    {
                        // Searches the opposing side: a defensive attacker looks for attacking
                        // soldiers or buildings, any other looks for defending ones.
                        var targeted = attacker.IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : TrackedObject.DefendingSoldierOrBuilding;
                        // Flying units are always excluded.
                        var excluded = ObjectTrackerComponent.ExcludeFilter.Flying;
                        // Only presence matters: Any() stops at the first tracked object within
                        // attack range.
                        bool lowTargetAround = objectTracker.GetAll(targeted, ai.Character.GameObject.WorldPosition, attacker.AttackRange, excluded).Any();
                        if (lowTargetAround)
                        {
                            currentState = State.WillFlameWall;
                            timer = ConstantTime.FromSeconds(attacker.FlameWallPreparationDuration);
                            attacker.PrepareFlameWall();
                        }
                        else
                        {
                            timer = updateDelay;
                        }
                    }

                    break;
                case State.WillFlameWall:
                    if (timer <= ConstantTime.Zero)
                    {
                        currentState = State.FlameWall;
                        timer = ConstantTime.FromSeconds(attacker.FlameWallDuration);
                        // The AI is reported as attacking only during the burning phase and is set
                        // back to Idle when it ends.
                        ai.Character.AI.CurrentAction = ActionType.Attack;
                        attacker.StartFlameWall();
                    }

                    break;
                case State.FlameWall:
                    attacker.UpdateFlameWall(dt);
                    if (timer <= ConstantTime.Zero)
                    {
                        currentState = State.Cooldown;
                        ai.Character.AI.CurrentAction = ActionType.Idle;
                        timer = ConstantTime.FromSeconds(attacker.CooldownDuration);
                        attacker.StopFlameWall();
                    }

                    break;
                case State.Cooldown:
                    if (timer <= ConstantTime.Zero)
                    {
                        currentState = State.CanFlameWall;
                        // After the cooldown, the next search waits one more updateDelay.
                        timer = updateDelay;
                    }
                    break;
            }
        }

        public void Stop()
        {
            // Only a burning wall is stopped; a stop during preparation or cooldown leaves the
            // phase and timer as they are.
            if (currentState == State.FlameWall) attacker.StopFlameWall();
        }

        public bool IsDone
        {
            get
            {
                // Never finishes by itself; it runs until its owner stops it.
                return false;
            }
        }
        public bool IsBlocking
        {
            get
            {
                return true;
            }
        }
        public bool IsBlocked { get; set; }
    }
}
