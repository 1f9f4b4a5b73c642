/*
 * Runs a spike trap as a timed state machine. It cycles Ready, Triggered, Deployed, Resetting and
 * back to Ready, driven by OnConstantUpdate with a single updateTimer. In attack phase the trap
 * polls for attacking soldiers on its building area. After DeployDelay it damages and freezes
 * those soldiers, then plays its deployed and resetting animations before rearming. Slow-down
 * effects arrive through ISlowDown and scale how fast the timer advances. Death parks the trap in
 * Dead until a revive rearms it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Spike Trap")]
    public class SpikeTrapComponent : Component, ISlowDown
    {
        /// <summary>
        /// Each state waits for updateTimer to reach its own threshold, then resets the timer on
        /// transition.
        /// </summary>
        private enum State
        {
            Ready,
            Triggered,
            Deployed,
            Resetting,
            /// <summary>
            /// No case in OnConstantUpdate handles Dead, so a dead trap stays idle until OnRevive.
            /// </summary>
            Dead
        }

        private const string ReadyAnim      = "ready";
        /// <summary>
        /// The deployed state plays the "triggered" clip, and resetting plays "idle". The Triggered
        /// state keeps the ready clip.
        /// </summary>
        private const string DeployedAnim   = "triggered";
        private const string ResettingAnim  = "idle";

        [DisplayableParameter("TrapDamage")]
        public float Damage { get; set; }

        /// <summary>
        /// Seconds are stored as ConstantTime so comparisons use the fixed-step timer.
        /// </summary>
        public float DeployDelay
        {
            get { return deployDelay.Seconds; }
            set { deployDelay = ConstantTime.FromSeconds(value); }
        }

        public float DeployDuration
        {
            get { return deployDuration.Seconds; }
            set { deployDuration = ConstantTime.FromSeconds(value); }
        }

        [DisplayableParameter("TrapCooldown")]
        public float ResetDuration
        {
            get { return resetDuration.Seconds; }
            set { resetDuration = ConstantTime.FromSeconds(value); }
        }

        public float TroopFreezeDuration { get; set; }
        public GameSpriteComponent SpikeTrapSprite { get; set; }

        [Sound]
        public string TriggerSound { get; set; }

        private ConstantTime deployDelay;
        private ConstantTime deployDuration;
        private ConstantTime resetDuration;

        private BuildingComponent building;
        private ObjectTrackerComponent objectTracker;

        private ConstantTime updateTimer;
        /// <summary>
        /// Ready polls for soldiers at most once every 3 frames.
        /// </summary>
        private ConstantTime updateDelay = ConstantTime.FromFrames(3);
        private State state;

        /// <summary>
        /// This is captured only in OnStart, so a trap started outside attack phase never triggers.
        /// </summary>
        private bool isAttackPhase;

        [DoNotSerialize]
        public SpeedModifierStack SpeedModifierStack { get; private set; }

        private string SpriteAnimation
        {
            get { return SpikeTrapSprite != null ? SpikeTrapSprite.Animation : ""; }
            set { if (SpikeTrapSprite != null) SpikeTrapSprite.Animation = value; }
        }

        public SpikeTrapComponent()
        {
            Damage = 50;
            DeployDelay = 0.1f;
            DeployDuration = 1f;
            ResetDuration = 5f;
            TroopFreezeDuration = 1f;
            SpeedModifierStack = new SpeedModifierStack();
        }

        public override void OnStart()
        {
            base.OnStart();

            // A random fraction of the poll interval staggers traps so their first poll can
            // differ. For example, NextDouble 0.5 gives 1.5 frames.
            updateTimer = updateDelay * (float)Scene.Commander.Random.NextDouble();

            building = GetComponent<BuildingComponent>();
            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();

            SpriteAnimation = ReadyAnim;
            state = State.Ready;

            HealthComponent health = GetComponent<HealthComponent>();
            // These handlers are subscribed here and unsubscribed in OnStop.
            health.OnDeathEvent += OnDeath;
            health.OnReviveEvent += OnRevive;

            isAttackPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack;
        }

        public override void OnStop()
        {
            base.OnStop();

            HealthComponent health = GetComponent<HealthComponent>();
            health.OnDeathEvent -= OnDeath;
            health.OnReviveEvent -= OnRevive;

            // Active slow-downs are cleared so they do not carry over to a later start.
            SpeedModifierStack.Clear();
        }

        private void OnDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            state = State.Dead;
        }

        private void OnRevive(GameObject revivedGo)
        {
            // Revive rearms the trap with a fresh random poll offset.
            updateTimer = updateDelay * (float)Scene.Commander.Random.NextDouble();
            state = State.Ready;
            SpriteAnimation = ReadyAnim;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            SpeedModifierStack.Update(Scene.ConstantDeltaTime);
            // The timer advances by the fixed delta scaled by the stack's value. If the value is
            // 0.5, a 5 s reset would take about 10 s.
            updateTimer += Scene.ConstantDeltaTime * SpeedModifierStack.Value;

            switch (state)
            {
                case State.Ready:
                    // Check if there is any attacker on this building, in that case trigger the trap
                    if (isAttackPhase && updateTimer >= updateDelay)
                    {
                        // Cloaked, jumping and flying soldiers cannot trigger the trap. The timer
                        // resets after every poll, whether or not anyone was found.
                        if (objectTracker.GetAll(TrackedObject.AttackingSoldier, building.Area, ObjectTrackerComponent.ExcludeFilter.Cloacked | ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying).Any())
                            state = State.Triggered;
                        updateTimer = ConstantTime.Zero;
                    }
                    break;
                case State.Triggered:
                    // Deal damage to every attacker on this building
                    if (updateTimer >= deployDelay)
                    {
                        if (!string.IsNullOrEmpty(TriggerSound))
                            VoxManager.PlaySound(TriggerSound, GameObject.WorldPosition);

                        // The damage query excludes only jumping and flying soldiers, so cloaked
                        // soldiers standing on the trap are hit too.
                        List<GameObject> SoldiersInArea = objectTracker.GetAll(TrackedObject.AttackingSoldier, building.Area, ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying).ToList();
                        foreach (GameObject s in SoldiersInArea)
                        {
                            HealthComponent health = s.GetComponent<HealthComponent>();
                            health.Damage(Damage, true, DamageOrigin.SpikeTrap);

                            // Only survivors are frozen, for TroopFreezeDuration seconds.
                            if (health.Alive)
                                s.GetComponent<SoldierComponent>().WaitFor(ConstantTime.FromSeconds(TroopFreezeDuration));
                        }

                        SpriteAnimation = DeployedAnim;
                        state = State.Deployed;
                        updateTimer = ConstantTime.Zero;
                    }
                    break;
                case State.Deployed:
                    // reset sprite anim to "idle"
                    if (updateTimer >= deployDuration)
                    {
                        SpriteAnimation = ResettingAnim;
                        state = State.Resetting;
                        updateTimer = ConstantTime.Zero;
                    }
                    break;

                case State.Resetting:
                    // reset state to 0
                    if (updateTimer >= resetDuration)
                    {
                        SpriteAnimation = ReadyAnim;
                        state = State.Ready;
                        updateTimer = ConstantTime.Zero;
                    }
                    break;
            }
        }

        #region ISlowDown Members

        /// <summary>
        /// The modifier changes the trap's timing, not its damage.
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
    }
}
