/*
 * Adds two abilities to the soldier. The alternate attack is a growing whirlpool: DoAttackAlt
 * stores a center, a countdown and an empty hit list, and each constant update widens the circle
 * and damages what the object tracker returns for TrackedObject.DefendingSoldierOrBuilding that
 * has just come inside. The aqua sphere takes two calls: StartAquaSphere arms the cooldown and
 * plays sound and visuals, then CastAquaSphere spawns the sphere object, aims it and gives it this
 * hero's bubble stats with scaled damage. The same update that drives the whirlpool also counts
 * the sphere cooldown down, and CooldownRemainingTime reads it.
 */
namespace Game
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JsonFx.Json;
    using Ixtarex.Engine;
    
    [KeepInHeadlessMode(true)]
    [Ixtarex.Engine.Component("Game Specific/Troops/Hero Water Elemental", false)]
    internal class HeroWaterElementalComponent : SoldierComponent, Game.Ai.Action.IAquaSphereCaster, ISpecialAttacker, IAnimatedHero, IAnimatedSoldier
    {
        /// <summary>
        /// Subscribers are raised by StartAquaSphere only outside headless mode, and the field is
        /// null when nobody is subscribed.
        /// </summary>
        private System.Action doVisualSpecialAttackEvent;
        /// <summary>
        /// Holds the aqua sphere cooldown that is left. StartAquaSphere sets it, and each constant
        /// update lowers it by one scene step while it is positive, so it can end slightly below
        /// zero.
        /// </summary>
        private Ixtarex.Engine.ConstantTime coolDownTimer;
        private float altAttackRadius;
        private float altAttackDuration;
        private Ixtarex.Engine.Template feedbackTemplate;
        private float specialAttackRange;
        private float aquaSphereCooldownDuration;
        private Ixtarex.Engine.ConstantTime aquaSphereAnimDurationTime;
        private Ixtarex.Engine.Template aquaSphereTemplate;
        private float specialAttackBubbleRadius;
        private float specialAttackDamage;
        private float specialAttackBubbleSpeed;
        private float specialAttackBubbleHP;
        private float specialAttackBubbleDuration;
        private string specialAttackSFX;
        /// <summary>
        /// Whirlpool state is written by DoAttackAlt and used tick by tick in OnConstantUpdate, and
        /// none of it is serialized.
        /// </summary>
        private Ixtarex.Engine.Vector3 whirlpoolCenter;
        private Ixtarex.Engine.ConstantTime whirlpoolTimeRemaining;
        /// <summary>
        /// Holds the targets that were inside the whirlpool on the previous tick, so each target is
        /// hit once per entry rather than once per tick.
        /// </summary>
        private List<Ixtarex.Engine.GameObject> whirlpoolDamagedTargets;
        public float AltAttackRadius
        {
            get => this.altAttackRadius;

            set => this.altAttackRadius = value;
        }
        
        public float AltAttackDuration
        {
            get => this.altAttackDuration;

            set => this.altAttackDuration = value;
        }
        
        public Ixtarex.Engine.Template FeedbackTemplate
        {
            get => this.feedbackTemplate;

            set => this.feedbackTemplate = value;
        }
        
        public float SpecialAttackRange
        {
            get => this.specialAttackRange;

            set => this.specialAttackRange = value;
        }
        
        public float AquaSphereCooldownDuration
        {
            get => this.aquaSphereCooldownDuration;

            set => this.aquaSphereCooldownDuration = value;
        }
        
        public Ixtarex.Engine.ConstantTime AquaSphereAnimDurationTime
        {
            get => this.aquaSphereAnimDurationTime;

            set => this.aquaSphereAnimDurationTime = value;
        }
        
        /// <summary>
        /// Gives a seconds view of AquaSphereAnimDurationTime. Setting it converts through
        /// ConstantTime.FromSeconds, so both properties share one field.
        /// </summary>
        public float AquaSphereAnimDuration
        {
            get
            {
                return this.AquaSphereAnimDurationTime.Seconds;
            }
            
            set
            {
                this.AquaSphereAnimDurationTime = Ixtarex.Engine.ConstantTime.FromSeconds(value);
            }
        }
        
        public Ixtarex.Engine.Template AquaSphereTemplate
        {
            get => this.aquaSphereTemplate;

            set => this.aquaSphereTemplate = value;
        }
        
        public float SpecialAttackBubbleRadius
        {
            get => this.specialAttackBubbleRadius;

            set => this.specialAttackBubbleRadius = value;
        }
        
        public float SpecialAttackDamage
        {
            get => this.specialAttackDamage;

            set => this.specialAttackDamage = value;
        }
        
        public float SpecialAttackBubbleSpeed
        {
            get => this.specialAttackBubbleSpeed;

            set => this.specialAttackBubbleSpeed = value;
        }
        
        [DisplayableParameter("BubbleShieldHealth")]
        public float SpecialAttackBubbleHP
        {
            get => this.specialAttackBubbleHP;

            set => this.specialAttackBubbleHP = value;
        }
        
        public float SpecialAttackBubbleDuration
        {
            get => this.specialAttackBubbleDuration;

            set => this.specialAttackBubbleDuration = value;
        }
        
        [Ixtarex.Util.Sound]
        public string SpecialAttackSFX
        {
            get => this.specialAttackSFX;

            set => this.specialAttackSFX = value;
        }

        /// <summary>
        /// Subscription is lock-free: the delegate is combined with or removed from a snapshot and
        /// swapped in with CompareExchange. The loop retries when another thread changed the field
        /// in between, so no subscription is lost.
        /// </summary>
        public event System.Action DoVisualSpecialAttackEvent
        {
            add
            {
                System.Action a = this.doVisualSpecialAttackEvent;
                System.Action b;
                do
                {
                    b = a;
                    System.Action c = (System.Action)System.Delegate.Combine(b, value);
                    a = System.Threading.Interlocked.CompareExchange<System.Action> (ref this.doVisualSpecialAttackEvent, c, b);
                }
                while (a != b);
            }

            remove
            {
                System.Action a = this.doVisualSpecialAttackEvent;
                System.Action b;
                do
                {
                    b = a;
                    System.Action c = (System.Action)System.Delegate.Remove(b, value);
                    a = System.Threading.Interlocked.CompareExchange<System.Action> (ref this.doVisualSpecialAttackEvent, c, b);
                }
                while (a != b);
            }
        }
        
        public Ixtarex.Engine.ConstantTime CooldownRemainingTime
        {
            get {
                return this.coolDownTimer;
            }
        }
        
        [DoNotSerialize]
        public Ixtarex.Engine.Vector3 WhirlpoolCenter
        {
            get => this.whirlpoolCenter;

            set => this.whirlpoolCenter = value;
        }
        
        [DoNotSerialize]
        public Ixtarex.Engine.ConstantTime WhirlpoolTimeRemaining
        {
            get => this.whirlpoolTimeRemaining;

            set => this.whirlpoolTimeRemaining = value;
        }
        
        [DoNotSerialize]
        public List<Ixtarex.Engine.GameObject> WhirlpoolDamagedTargets
        {
            get => this.whirlpoolDamagedTargets;

            set => this.whirlpoolDamagedTargets = value;
        }

        /// <summary>
        /// The hit list must exist before the first whirlpool, because DoAttackAlt, OnStop and
        /// OnConstantUpdate use it without null checks. Bubble duration starts at 5 unless data
        /// overrides it.
        /// </summary>
        public HeroWaterElementalComponent()
        {
            this.WhirlpoolDamagedTargets = new List<Ixtarex.Engine.GameObject>();
            this.SpecialAttackBubbleDuration = 5f;
            this.DoExhaustiveLongRangePlacementAnalysis = true;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // The cooldown keeps running whatever the health. The whirlpool below only advances
            // while the hero is alive.
            if (this.coolDownTimer > Ixtarex.Engine.ConstantTime.Zero)
                this.coolDownTimer -= this.Scene.ConstantDeltaTime;

            if (this.health.Alive && this.WhirlpoolTimeRemaining > Ixtarex.Engine.ConstantTime.Zero)
            {
                // Gives the fraction of the whirlpool that has passed, 0 on the first tick and
                // near 1 at the end. With AltAttackDuration 2 and 1.5 s left, t is 0.25 and the
                // radius is a quarter of AltAttackRadius. A zero duration never reaches this
                // division, because the countdown then starts at zero and the branch is skipped.
                float t = (this.AltAttackDuration - this.WhirlpoolTimeRemaining.Seconds) / this.AltAttackDuration;
                float radius = this.AltAttackRadius * t;

                var allTargets = this.objectTracker.GetAll(TrackedObject.DefendingSoldierOrBuilding, this.WhirlpoolCenter, radius).ToList();

                // Only targets missing from last tick's list are hit, each for AttackAltDamage.
                foreach (var newTarget in allTargets.Except(WhirlpoolDamagedTargets).Select(x => x.GetComponent<HealthComponent>()))
                {
                    this.ApplyDamage(newTarget, this.AttackAltDamage);
                }

                // The list is replaced rather than extended, so a target that leaves the circle
                // and comes back inside is damaged again.
                this.WhirlpoolDamagedTargets = allTargets;

                // The countdown moves after damage is dealt, so the first update after DoAttackAlt
                // runs with radius zero.
                this.WhirlpoolTimeRemaining -= this.Scene.ConstantDeltaTime;

                // On expiry the hit list is emptied, so the next whirlpool starts fresh.
                if (this.WhirlpoolTimeRemaining <= Ixtarex.Engine.ConstantTime.Zero)
                {
                    WhirlpoolDamagedTargets.Clear();
                }

            }
        }
        public override void OnStop()
        {
            base.OnStop();

            // Stopping empties the hit list but leaves the whirlpool countdown as it is.
            WhirlpoolDamagedTargets.Clear();
        }


        public override void DoAttackAlt(Game.Ai.AttackTarget target)
        {
            // Restarts the whirlpool at the target's position and replaces any that is still
            // running. The damage itself is dealt later, in OnConstantUpdate.
            WhirlpoolCenter = target.Position;
            WhirlpoolTimeRemaining = Ixtarex.Engine.ConstantTime.FromSeconds(AltAttackDuration);
            WhirlpoolDamagedTargets.Clear();

            // The feedback object is skipped in headless mode, so headless runs work out whirlpool
            // damage without it.
            if (!this.Scene.Headless && this.FeedbackTemplate != null)
                this.Scene.Root.AddGameObject(this.FeedbackTemplate, target.Position);
        }

        public void StartAquaSphere()
        {
            // The cooldown is set before the headless check, so runs without visuals still track
            // it.
            this.coolDownTimer = Ixtarex.Engine.ConstantTime.FromSeconds(this.AquaSphereCooldownDuration);

            if (!this.Scene.Headless)
            {
                if (!string.IsNullOrEmpty(this.SpecialAttackSFX))
                    Ixtarex.Engine.VoxManager.PlaySound(this.SpecialAttackSFX, this.GameObject.WorldPosition);

                // The null check covers the case where nothing has subscribed.
                if (this.doVisualSpecialAttackEvent != null)
                    this.doVisualSpecialAttackEvent();
            }
        }
        public void CastAquaSphere(Game.Ai.AttackTarget target)
        {
            // Without a template the cast does nothing, so no sphere and no damage result.
            if (this.AquaSphereTemplate != null)
            {
                Ixtarex.Engine.Vector3 direction;
                // A dead target gives no position to aim at, so the sphere follows the hero's
                // current facing instead.
                if (target.IsAlive)
                    direction = target.Position - this.GameObject.WorldPosition;
                else
                    direction = this.GameObject.Front;

                // Zeroing Y keeps the sphere level, so a target above or below only changes the
                // horizontal heading.
                direction.Y = 0f;

                Ixtarex.Engine.Quaternion rotation = new Ixtarex.Engine.Quaternion();
                // A flat direction with squared length of 0.01 or less, such as (0.05, 0, 0.05)
                // giving 0.005, is not normalized. The rotation then keeps its default-constructed
                // value.
                if (direction.LengthSq > 0.01f)
                    rotation = Ixtarex.Engine.Quaternion.FromToRotation(Ixtarex.Engine.Vector3.Front, direction.GetNormalized());

                // The object is created with CreateOptions.None and finished below, so the sphere
                // component is set up in between.
                Ixtarex.Engine.GameObject castObject =  this.Scene.Root.AddGameObject(this.AquaSphereTemplate, this.GameObject.WorldPosition, rotation, null, Ixtarex.Engine.CreateOptions.None);

                AquaSphereComponent aquaSphere = castObject.GetComponent<AquaSphereComponent>();

                if (aquaSphere != null)
                {
                    aquaSphere.Target = target;
                    aquaSphere.SpecialAttackBubbleRadius = this.SpecialAttackBubbleRadius;
                    // Damage is fixed at cast time: a base of 100 with a bonus multiplier of 1.5
                    // and attack modifiers of 1.2 gives 180. The other bubble stats are copied
                    // unscaled.
                    aquaSphere.SpecialAttackDamage = this.SpecialAttackDamage * this.DamageBonusMultiplier * this.AttackModifiers.Value;
                    aquaSphere.SpecialAttackBubbleSpeed = this.SpecialAttackBubbleSpeed;
                    aquaSphere.SpecialAttackBubbleHP = this.SpecialAttackBubbleHP;
                    aquaSphere.SpecialAttackBubbleDuration = this.SpecialAttackBubbleDuration;
                }

                // FinishCreate runs even when the spawned object has no AquaSphereComponent.
                castObject.FinishCreate();
            }
        }
        
        /// <summary>
        /// Meets IAquaSphereCaster by returning this component's own GameObject.
        /// </summary>
        Ixtarex.Engine.GameObject Game.Ai.Action.IAquaSphereCaster.GameObject
        {
            get => this.GameObject;
        }
    }
}
