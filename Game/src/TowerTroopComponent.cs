/*
 * A troop mounted on a tower that takes targets from its container and fires projectiles while the
 * attack phase runs. Constant updates advance the speed and attack modifier stacks, drop targets
 * the container rejects, and look for a target every few frames. They also count down an attack
 * timer: the attack animation starts when the timer crosses ProjectileVisualDelay, and the
 * projectile is thrown at zero. Frame updates only set the sprite's speed and return it to idle
 * after the attack clip. A results phase stops all attacking. The slow-down and power interfaces
 * feed the two stacks, which scale the timers, sprite speed and damage.
 */
using Ixtarex.Util;
using Ixtarex.Engine;
using System;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Tower Troop", false)]
    class TowerTroopComponent : Component, ISlowDown, IPowerable
    {
        public TowerContainerComponent Container;

        /// <summary>
        /// Interval between target checks; the speed modifier scales how fast the counter reaches
        /// it.
        /// </summary>
        ConstantTime updateTargetDelay = ConstantTime.FromFrames(5);
        ConstantTime attackDelay;
        Ai.AttackTarget Target;

        SpriteComponent sprite = null;
        ProjectileManagerComponent projectileManager = null;
        AttackPhaseComponent attackPhase = null;

        /// <summary>
        /// Counts down from attackDelay; the projectile is thrown when it reaches zero.
        /// </summary>
        ConstantTime attackTimer;
        /// <summary>
        /// Counts up toward updateTargetDelay; a target check runs when it gets there.
        /// </summary>
        ConstantTime updateTargetTimer;
        BuildingComponent building;

        /// <summary>
        /// Set by a results phase and cleared only in OnStart, so a troop stops attacking for the
        /// rest of that run.
        /// </summary>
        bool attackOver = false;

        public float AttackDamage { get; set; }

        public float AttackDelay
        {
            get { return attackDelay.Seconds; }
            set { attackDelay = ConstantTime.FromSeconds(value); }
        }

        [PrePoolAttack(1, 100)]
        public Template ProjectileVisual { get; set; }
        public float ProjectileSpeed { get; set; }
        public float ProjectileVisualDelay { get; set; }

        public string ColorTableEnemy { get; set; }
        public string ColorTablePlayer { get; set; }
        ColorTableHandlerComponent colorTableHandler;

        public float ProjectileSpawnVerticalOffset { get; set; }
        public float ProjectileTrajectoryHeightRatio { get; set; }

        [Sound]
        public string AttackSound { get; set; }

        [DoNotSerialize]
        public SpeedModifierStack SpeedModifierStack { get; private set; }

        [DoNotSerialize]
        public ModifierStack<AttackModifier> AttackModifierStack { get; private set; }

        [System.ComponentModel.Browsable(false)]
        [DoNotSerialize]
        public bool IsDefensive
        {
            get { return _isDefensive; }
            set
            {
                // The target is dropped before the new value is stored, and the color table is
                // then recomputed from that value.
                ResetTarget();
                _isDefensive = value;
                UpdateColorTable();
            }
        }
        bool _isDefensive = true;

        public TowerTroopComponent()
        {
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
            sprite = GetComponent<SpriteComponent>();
            if (sprite != null)
            {
                sprite.Animation = "idle";
                sprite.TimeScale = 1f;
                sprite.Loop = true;
                sprite.Direction = Vector3.Back;
            }
            GameObject gameplay = Scene.GetGameplay();
            attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
            attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
            projectileManager = gameplay.GetComponent<ProjectileManagerComponent>();
            // Starts the counter at a random point between zero and the five-frame delay, so
            // troops started together do not check targets on the same frames.
            updateTargetTimer = updateTargetDelay * (float)Scene.Commander.Random.NextDouble();
            building = GameObject.Parent.Parent.GetComponent<BuildingComponent>();
            attackOver = false;
            colorTableHandler = GetComponent<ColorTableHandlerComponent>();

            UpdateColorTable();
        }

        public override void OnStop()
        {
            attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
            SpeedModifierStack.Clear();

            base.OnStop();
        }

        private void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            // Either results phase ends the attack and drops the target.
            if (newPhase == AttackPhaseComponent.BattlePhase.Results ||
                newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
            {
                attackOver = true;
                Target = null;
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            SpeedModifierStack.Update(Scene.ConstantDeltaTime);
            AttackModifierStack.Update(Scene.ConstantDeltaTime);

            if (Scene.GetGlobalComponent<PhaseComponent>().IsAttacking && !attackOver)
            {
                if (!Container.IsTargetValid(Target)) Target = null;

                // The counter advances by delta times the speed modifier. At a modifier of 0.5 it
                // takes twice as many constant updates to reach the delay.
                if ((updateTargetTimer += Scene.ConstantDeltaTime * SpeedModifierStack.Value) >= updateTargetDelay)
                {
                    // A target that is still valid is kept. A newly grabbed one restarts the
                    // attack countdown at the full delay.
                    if (Target == null)
                    {
                        Target = Container.GrabTarget(GameObject.WorldPosition);
                        attackTimer = attackDelay;
                    }

                    updateTargetTimer = ConstantTime.Zero;
                }

                if (Target != null)
                {
                    if (sprite != null)
                    {
                        // Turns the sprite toward the target every constant update while one is
                        // held.
                        sprite.Direction = Target.GameObject.WorldPosition - GameObject.WorldPosition;
                    }

                    UpdateAttack();
                }
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.Headless) // HACK: if we don't return here, the sprite Update() method will trigger the asserts later..
                return;

            if (sprite != null)
            {
                // Sprite speed follows the same modifier that scales the timers.
                sprite.TimeScale = SpeedModifierStack.Value;
            }

            // Once the one-shot attack clip reaches its end, the looping idle clip is restored.
            if (sprite != null && sprite.NormalizedTime == 1.0f)
            {
                sprite.Animation = "idle";
                sprite.TimeScale = 1f;
                sprite.Loop = true;
            }
        }

        public void UpdateAttack()
        {
            // Read before the decrement, so startAttack holds only on the update where the timer
            // crosses from at or above ProjectileVisualDelay to below it. Example: with
            // AttackDelay 1 and ProjectileVisualDelay 0.3, a step from 0.31 to 0.28 starts the
            // animation, and the throw follows 0.28 seconds later at speed 1.
            bool startAttack = attackTimer.Seconds >= ProjectileVisualDelay;

            attackTimer -= Scene.ConstantDeltaTime * SpeedModifierStack.Value;
            startAttack &= attackTimer.Seconds < ProjectileVisualDelay;

            if (startAttack && sprite != null)
            {
                sprite.Animation = "attack";
                sprite.TimeScale = 1f;
                sprite.NormalizedTime = 0;
                sprite.Loop = false;
            }

            if (attackTimer <= ConstantTime.Zero)
            {
                if (!Scene.Headless && !string.IsNullOrEmpty(AttackSound))
                    VoxManager.PlaySound(AttackSound, GameObject.WorldPosition);

                if (projectileManager != null)
                {
                    // The projectile starts ProjectileSpawnVerticalOffset units above the troop.
                    Vector3 projectileSpawnPosition = GameObject.WorldPosition + ProjectileSpawnVerticalOffset * Vector3.Up;
                    projectileManager.ThrowProjectile(new ProjectileManagerComponent.TargetProjectile(
                                                           GameObject, // instigator.
                                                           projectileSpawnPosition, // projectlePosition
                                                           ProjectileVisual,
                                                           Target.GameObject,//target
                                                           IsDefensive,
                                                           DamageOrigin.TowerTroop, // damange origin
                                                           ProjectileSpeed, // speed
                                                           ProjectileTrajectoryHeightRatio, // heightRatio
                                                           AttackDamage * AttackModifierStack.Value));
                }

                // Setting the counter to the full delay makes the next constant update run the
                // target check at once. A valid target is kept and only the counter resets.
                updateTargetTimer = updateTargetDelay;
                attackTimer = attackDelay;
            }
        }

        public void ResetTarget()
        {
            Target = null;
        }

        /// <summary>
        /// Only tints the troop with the given color table for the duration; it changes no timers
        /// or modifiers.
        /// </summary>
        public void Freeze(float duration, IColorTable freezeColorTable = null)
        {
            if (freezeColorTable != null && colorTableHandler != null)
                colorTableHandler.PushColorTable(freezeColorTable, Time.FromSeconds(duration), ColorTableHandlerComponent.TransitionType.Smooth);
        }

        /// <summary>
        /// The enemy table is used when the troop is defensive during the Attack phase, and the
        /// player table otherwise.
        /// </summary>
        void UpdateColorTable()
        {
            if (sprite != null && colorTableHandler != null)
            {
                PhaseComponent.Phase gameplayState = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
                if (IsDefensive && gameplayState == PhaseComponent.Phase.Attack)
                    colorTableHandler.DefaultColorTable = ColorTableEnemy;
                else
                    colorTableHandler.DefaultColorTable = IsDefensive && gameplayState == PhaseComponent.Phase.Attack ?
                        ColorTableEnemy : ColorTablePlayer;
            }
        }

        #region ISlowDown Members

        /// <summary>
        /// Modifiers added here lower or raise SpeedModifierStack.Value, which scales both timers
        /// and the sprite speed.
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

        #region IPowerable implementation

        public bool Powerable { get { return true; } }

        public void PowerUp(AttackModifier type, float powerUpValue)
        {
            // Added with no duration. PowerDown removes it using the same type and value.
            AttackModifierStack.AddModifier(type, powerUpValue, null);
        }

        public void PowerDown(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.RemoveModifier(type, powerUpValue);
        }

        #endregion
    }
}
