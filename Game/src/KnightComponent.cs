/*
 * Adds a dash special attack, life steal on normal hits and immunity to slowdowns to the soldier.
 * A dash runs in order: StartDash arms the cooldown, attaches the dash VFX and raises the start
 * event; DashAttackDamage and DashHit handle each impact; StopDash removes the VFX and raises the
 * stop event. The VFX object is tracked in one field, so StartDash creates it only when none is
 * attached, and StopDash must run before a new one can appear. Regular attacks heal the knight,
 * based on its damage, before the base attack runs with fixed arguments.
 */
namespace Game
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JsonFx.Json;
    using Ixtarex.Engine;
    
    [KeepInHeadlessMode(true)]
    [Ixtarex.Engine.Component("Game Specific/Troops/Knight", false)]
    internal class KnightComponent : SoldierComponent, Game.Ai.Action.IDasher, ISpecialAttacker, IAnimatedSpecialAttacker
    {
        /// <summary>
        /// StartDash and StopDash raise these two events, in headless mode as well.
        /// </summary>
        private System.Action startSpecialAttackEvent;
        private System.Action stopSpecialAttackEvent;
        /// <summary>
        /// Holds the dash VFX child that is attached now, or null when no dash is showing.
        /// </summary>
        private GameObject dashVfxObject;
        /// <summary>
        /// Holds the dash cooldown that is left. StartDash sets it, and each constant update lowers
        /// it while it is positive.
        /// </summary>
        private Ixtarex.Engine.ConstantTime coolDownTimer;
        private float dashSpeed;
        private Ixtarex.Engine.Vector2 dashDistanceMinMax;
        private float dashDamage;
        private float dashCooldownDuration;
        private Ixtarex.Engine.Template dashVfx;
        private Ixtarex.Engine.Template stunVfx;
        private Ixtarex.Engine.Color stunOverlayColorAdd;
        private float stunOverlayMultiply;
        private float healthStealPercent;
        private Ixtarex.Engine.Color healthStealGlowColor;
        private Ixtarex.Engine.Vector3 healthStealGlowMultiply;
        private float healthStealGlowDuration;
        private Ixtarex.Engine.ConstantTime dashHitDurationTime;
        private float stunDuration;
        private string dashSFX;
        private string dashHitSFX;
        public float DashSpeed
        {
            get => this.dashSpeed;

            set => this.dashSpeed = value;
        }
        
        public Ixtarex.Engine.Vector2 DashDistanceMinMax
        {
            get => this.dashDistanceMinMax;

            set => this.dashDistanceMinMax = value;
        }
        
        public float DashDamage
        {
            get => this.dashDamage;

            set => this.dashDamage = value;
        }
        
        public float DashHitDuration
        {
            get
            {
                return this.DashHitDurationTime.Seconds;
            }
            
            set
            {
                this.DashHitDurationTime = Ixtarex.Engine.ConstantTime.FromSeconds(value);
            }
        }
        
        public float DashCooldownDuration
        {
            get => this.dashCooldownDuration;

            set => this.dashCooldownDuration = value;
        }
        
        /// <summary>
        /// DashVfx and StunVfx both carry PrePoolAttack marks, and OnCreate passes this component
        /// to PoolHelper.PrePool.
        /// </summary>
        [PrePoolAttack(1, 20)]
        public Ixtarex.Engine.Template DashVfx
        {
            get => this.dashVfx;

            set => this.dashVfx = value;
        }
        
        [PrePoolAttack(1, 20)]
        public Ixtarex.Engine.Template StunVfx
        {
            get => this.stunVfx;

            set => this.stunVfx = value;
        }
        
        public Ixtarex.Engine.Color StunOverlayColorAdd
        {
            get => this.stunOverlayColorAdd;

            set => this.stunOverlayColorAdd = value;
        }
        
        public float StunOverlayMultiply
        {
            get => this.stunOverlayMultiply;

            set => this.stunOverlayMultiply = value;
        }
        
        /// <summary>
        /// Always returns true and has no setter, so no data can turn it off.
        /// </summary>
        public bool AlwaysDash
        {
            get {
                return true;
            }
        }
        
        /// <summary>
        /// Used as a plain multiplier in StealLife: 1 heals the full computed amount and 0.5 heals
        /// half.
        /// </summary>
        [DisplayableParameter("LifeSteal")]
        public float HealthStealPercent
        {
            get => this.healthStealPercent;

            set => this.healthStealPercent = value;
        }
        
        public Ixtarex.Engine.Color HealthStealGlowColor
        {
            get => this.healthStealGlowColor;

            set => this.healthStealGlowColor = value;
        }
        
        public Ixtarex.Engine.Vector3 HealthStealGlowMultiply
        {
            get => this.healthStealGlowMultiply;

            set => this.healthStealGlowMultiply = value;
        }
        
        public float HealthStealGlowDuration
        {
            get => this.healthStealGlowDuration;

            set => this.healthStealGlowDuration = value;
        }
        
        /// <summary>
        /// Both this property and the seconds-based DashHitDuration read and write the same field,
        /// and only DashHitDuration lacks the DoNotSerialize mark.
        /// </summary>
        [DoNotSerialize]
        public Ixtarex.Engine.ConstantTime DashHitDurationTime
        {
            get => this.dashHitDurationTime;

            set => this.dashHitDurationTime = value;
        }

        /// <summary>
        /// Uses the same lock-free compare-and-swap subscription as StopSpecialAttackEvent. A
        /// snapshot is combined or reduced and swapped in, and the loop retries if another thread
        /// changed the field meanwhile.
        /// </summary>
        public event System.Action StartSpecialAttackEvent
        {
            add
            {
                System.Action current = this.startSpecialAttackEvent;
                System.Action expected;
                do
                {
                    expected = current;
                    System.Action updated = (System.Action)System.Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<System.Action> (ref this.startSpecialAttackEvent, updated, expected);
                }
                while (current != expected);
            }

            remove
            {
                System.Action current = this.startSpecialAttackEvent;
                System.Action expected;
                do
                {
                    expected = current;
                    System.Action updated = (System.Action)System.Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<System.Action> (ref this.startSpecialAttackEvent, updated, expected);
                }
                while (current != expected);
            }
        }
        
        public event System.Action StopSpecialAttackEvent
        {
            add
            {
                System.Action current = this.stopSpecialAttackEvent;
                System.Action expected;
                do
                {
                    expected = current;
                    System.Action updated = (System.Action)System.Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<System.Action> (ref this.stopSpecialAttackEvent, updated, expected);
                }
                while (current != expected);
            }

            remove
            {
                System.Action current = this.stopSpecialAttackEvent;
                System.Action expected;
                do
                {
                    expected = current;
                    System.Action updated = (System.Action)System.Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<System.Action> (ref this.stopSpecialAttackEvent, updated, expected);
                }
                while (current != expected);
            }
        }
        
        public Ixtarex.Engine.ConstantTime CooldownRemainingTime
        {
            get {
                return this.coolDownTimer;
            }
        }
        
        public float StunDuration
        {
            get => this.stunDuration;

            set => this.stunDuration = value;
        }
        
        [Ixtarex.Util.Sound]
        public string DashSFX
        {
            get => this.dashSFX;

            set => this.dashSFX = value;
        }
        
        [Ixtarex.Util.Sound]
        public string DashHitSFX
        {
            get => this.dashHitSFX;

            set => this.dashHitSFX = value;
        }

        /// <summary>
        /// Sets data defaults such as a dash distance range of 5 to 45, a stun of 1.5 and a heal
        /// multiplier of 1. The zero hit duration goes through DashHitDuration, so the ConstantTime
        /// field is set too.
        /// </summary>
        public KnightComponent()
        {
            this.DashSpeed = 175f;
            this.DashDistanceMinMax = new Ixtarex.Engine.Vector2(5f, 45f);
            this.DashDamage = 200f;
            this.DashHitDuration = 0f;
            this.DashCooldownDuration = 1f;
            this.StunDuration = 1.5f;
            this.StunOverlayColorAdd = Ixtarex.Engine.Color.Black;
            this.StunOverlayMultiply = 0.5f;
            this.HealthStealPercent = 1f;
            this.HealthStealGlowColor = Ixtarex.Engine.Color.Green;
            this.HealthStealGlowDuration = 1f;
            this.HealthStealGlowMultiply = Ixtarex.Engine.Vector3.One;
        }
        protected override void OnCreate()
        {
            base.OnCreate();

            // Pre-pooling happens once per component at creation, after the base class has run its
            // own OnCreate.
            PoolHelper.PrePool(this);
        }
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // The cooldown counts down by whole scene steps, so it can end slightly below zero.
            if (this.coolDownTimer > Ixtarex.Engine.ConstantTime.Zero)
                this.coolDownTimer -= this.Scene.ConstantDeltaTime;
        }

        public void StartDash()
        {
            // The cooldown is set when the dash starts, not when it ends, so the cooldown overlaps
            // the dash itself.
            this.coolDownTimer = Ixtarex.Engine.ConstantTime.FromSeconds(this.DashCooldownDuration);

            if (!this.Scene.Headless)
            {
                // The null check on dashVfxObject stops VFX from stacking when a dash starts again
                // before StopDash. In headless mode no VFX is created, and StopDash's null check
                // covers that case.
                if (this.DashVfx != null && this.dashVfxObject == null)
                    this.dashVfxObject = this.GameObject.AddGameObject(this.DashVfx);

                if (!string.IsNullOrEmpty(this.DashSFX))
                    Ixtarex.Engine.VoxManager.PlaySound(this.DashSFX, this.GameObject.WorldPosition);
            }

            // Unlike the sound and the VFX, the start event fires in headless mode too.
            if (this.startSpecialAttackEvent != null)
                this.startSpecialAttackEvent();
        }
        public void DashAttackDamage(Game.Ai.AttackTarget target, Ixtarex.Engine.Vector3 damagePosition)
        {
            // A dead target takes no dash damage. The given position is passed to ApplyDamage with
            // the damage.
            if (target.IsAlive)
            {
                this.ApplyDamage(target.HealthComp, this.DashDamage, damagePosition);
            }
        }
        public void DashHit()
        {
            // Camera shake is called before the headless check, so it runs in every mode.
            this.AttackCameraShake();

            if (!this.Scene.Headless)
            {
                if (!string.IsNullOrEmpty(this.DashHitSFX))
                    Ixtarex.Engine.VoxManager.PlaySound(this.DashHitSFX, this.GameObject.WorldPosition);
            }
            
            // Any dash hit ends cloaking.
            this.IsCloaked = false;
        }
        public void StopDash()
        {
            // Destroys and clears the dash VFX so the next StartDash can create a new one.
            if (this.dashVfxObject != null)
            {
                this.dashVfxObject.Destroy();
                this.dashVfxObject = null;
            }

            if (this.stopSpecialAttackEvent != null)
                this.stopSpecialAttackEvent();
        }

        /// <summary>
        /// Every slowdown request is thrown away, whatever its type, speed or duration, null
        /// included.
        /// </summary>
        public override void SlowDown(SpeedModifier type, float speed, Ixtarex.Engine.ConstantTime? duration)
        {
            //Does not slow down, STUN only
        }
        public override void DoAttack(Game.Ai.AttackTarget target, float damageMultiplier, bool attackCompleted)
        {
            // Healing is computed before base.DoAttack deals the hit, so it reads the target's
            // health as it was before this attack.
            this.StealLife(target);
            // The passed multiplier and completion flag are ignored: the base attack always runs
            // with multiplier 1 and marked as completed.
            base.DoAttack(target, 1f, true);
        }
        private void StealLife(Game.Ai.AttackTarget target)
        {
            // Nothing is healed when the knight is at full health or the target is dead.
            if (!this.health.AtMaxHealth && target.IsAlive)
            {
                // The heal is the smaller of the target's current health and Damage divided by
                // AttackNDamageDelay[0].Count, times HealthStealPercent. For example, Damage 120
                // over 3 gives 40, a target with 25 health caps it at 25, and multiplier 1 heals
                // 25. A target without HealthComp heals nothing.
                float healAmount = (target.HealthComp != null) ? this.HealthStealPercent * Ixtarex.Engine.GameMath.Min(target.HealthComp.Health, this.Damage / this.AttackNDamageDelay[0].Count) : 0;

                if (healAmount > 0)
                {
                    this.health.Heal(healAmount);

                    // The glow pulse is shown only when an overlay handler exists, but the heal
                    // applies either way.
                    if (this.overlayHandler != null)
                        this.overlayHandler.AddOverlay(new SinglePulseOverlay(this.HealthStealGlowColor, this.HealthStealGlowMultiply, this.HealthStealGlowDuration));
                }
            }
        }
        
        /// <summary>
        /// Meets IDasher by returning this component's own GameObject.
        /// </summary>
        Ixtarex.Engine.GameObject Game.Ai.Action.IDasher.GameObject
        {
            get => this.GameObject;
        }
    }
}
