using System;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    /// <summary>
    /// Health of a building or unit. Damage is scaled by the modifier stacks and lowers the health;
    /// healing raises it up to MaxHealth. When the health reaches zero the object dies once and
    /// OnDeathEvent is raised; Revive brings it back at full health.
    /// </summary>
    [Component("Game Specific/Health")]
    [KeepInHeadlessMode(true)]
    public class HealthComponent : Component
    {
        public enum DamageType
        {
            Normal,
            Burning,
            Influenced,
        }

        /// <summary>
        /// Damage over time left by a hit: Damage is dealt every BurnFrequency for BurnTime.
        /// </summary>
        public class BurnDamage
        {
            public float Damage { get; set; }
            public ConstantTime BurnTime { get; set; }
            public ConstantTime BurnFrequency { get; set; }
            public bool InflictorIsDefensive { get; set; }
        }

        public class DeathEventArgs : EventArgs
        {
            public GameObject DeadGo { get; private set; }

            /// <summary>
            /// True when the object was already dead as the battle started (pre-damaged to zero),
            /// rather than killed during it.
            /// </summary>
            public bool OnStartDeath { get; private set; }

            public DeathEventArgs(GameObject deadGo, bool onStartDeath)
            {
                DeadGo = deadGo;
                OnStartDeath = onStartDeath;
            }
        }

        public class DamageEventArgs : EventArgs
        {
            /// <summary>
            /// The damage as it was dealt, before the modifiers of this health were applied.
            /// </summary>
            public float OriginalDamage { get; private set; }
            public bool InflictorIsDefensive { get; private set; }
            public DamageOrigin Origin { get; private set; }
            public Vector3? DamagePos { get; private set; }
            public BurnDamage Burn { get; private set; }
            public DamageType Type { get; private set; }

            public DamageEventArgs(float originalDamage, bool inflictorIsDefensive, DamageOrigin origin, Vector3? damagePos, BurnDamage burn, DamageType type)
            {
                OriginalDamage = originalDamage;
                InflictorIsDefensive = inflictorIsDefensive;
                Origin = origin;
                DamagePos = damagePos;
                Burn = burn;
                Type = type;
            }
        }

        public class HealthChangedEventArgs : EventArgs
        {
            public float PreviousHealth { get; private set; }
            public float NewHealth { get; private set; }

            public HealthChangedEventArgs(float previousHealth, float newHealth)
            {
                PreviousHealth = previousHealth;
                NewHealth = newHealth;
            }
        }

        /// <summary>
        /// Gives where the health bar is drawn and the id of the component that owns it.
        /// </summary>
        public delegate void GetHealthBarInfos(out Vector3 pos, out int componentId);

        private float maxHealth = 100f;
        private float health;
        private bool started;
        private bool dead;
        private bool criticalRaised;

        private BurnDamage burn;
        private ConstantTime burnTimeLeft;
        private ConstantTime burnTick;

        private ColorOverlayHandlerComponent overlayHandler;
        private readonly BlinkOverlay blinkOverlay = new BlinkOverlay(2);

        public event EventHandler<DeathEventArgs> OnDeathEvent;
        public event EventHandler<DamageEventArgs> OnDamage;
        public event EventHandler<HealthChangedEventArgs> OnHealthChangeEvent;
        /// <summary>
        /// Raised once when a hit would kill the object while someone listens; the object is then
        /// kept at the lowest health if a listener makes it invincible.
        /// </summary>
        public event EventHandler OnCriticalHealth;
        public event Action<GameObject> OnReviveEvent;

        public HealthComponent()
        {
            DamageModifiers = new ModifierStack<DamageModifier>();
            DamageOriginModifiers = new ModifierStack<DamageOrigin>();
            StartHealthRatio = 1f;
            HealthBarScaling = 1f;
        }

        /// <summary>
        /// Before the start this is the configured health; later changes (boosts) keep the current
        /// health ratio.
        /// </summary>
        public float MaxHealth
        {
            get { return maxHealth; }
            set
            {
                if (started && maxHealth > 0f && !dead)
                    health = health / maxHealth * value;
                maxHealth = value;
                if (!started)
                    OriginalMaxHealth = value;
            }
        }

        /// <summary>
        /// MaxHealth as configured, without the boosts applied during play.
        /// </summary>
        [DoNotSerialize]
        public float OriginalMaxHealth { get; private set; }

        [DoNotSerialize]
        public float Health
        {
            get { return started ? health : maxHealth * StartHealthRatio; }
        }

        /// <summary>
        /// Share of MaxHealth the object has when the battle starts (a building damaged in an
        /// earlier raid); applied by PreDamageBuilding.
        /// </summary>
        [DoNotSerialize]
        public float StartHealthRatio { get; set; }

        public Vector3 HealthBarDisplacement { get; set; }
        public float HealthBarScaling { get; set; }

        [DoNotSerialize]
        public bool Invincible { get; set; }

        /// <summary>
        /// While above zero the object takes no damage; each user adds one and removes it again.
        /// </summary>
        [DoNotSerialize]
        public int TemporaryInvincibilityCount { get; set; }

        [DoNotSerialize]
        public ModifierStack<DamageModifier> DamageModifiers { get; private set; }
        [DoNotSerialize]
        public ModifierStack<DamageOrigin> DamageOriginModifiers { get; private set; }

        [DoNotSerialize]
        public GetHealthBarInfos GetHealthBarInfosDel { get; set; }

        public bool Alive { get { return !dead; } }
        public bool Dying { get { return dead; } }
        public bool AtMaxHealth { get { return Health >= MaxHealth; } }
        public float CurrentHealthRatio { get { return MaxHealth > 0f ? Health / MaxHealth : 0f; } }

        public override void OnStart()
        {
            base.OnStart();
            if (!started)
            {
                started = true;
                health = maxHealth;
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            DamageModifiers.Update(Scene.ConstantDeltaTime);
            DamageOriginModifiers.Update(Scene.ConstantDeltaTime);

            if (burn != null)
            {
                if (dead || burnTimeLeft <= ConstantTime.Zero)
                {
                    burn = null;
                    return;
                }

                burnTimeLeft -= Scene.ConstantDeltaTime;
                burnTick -= Scene.ConstantDeltaTime;
                if (burnTick <= ConstantTime.Zero)
                {
                    burnTick += burn.BurnFrequency;
                    var current = burn;
                    ApplyDamage(current.Damage, current.InflictorIsDefensive, DamageOrigin.Other, null, DamageType.Burning);
                }
            }
        }

        /// <summary>
        /// Deals damage scaled by DamageModifiers and DamageOriginModifiers and returns the health
        /// actually taken. A burn restarts the damage over time. Listeners of OnDamage get the
        /// unscaled damage.
        /// </summary>
        public float Damage(float damage, bool damageFriendlyFire, DamageOrigin origin = DamageOrigin.Other, Vector3? damagePos = null, BurnDamage burn = null, DamageType type = DamageType.Normal)
        {
            if (dead)
                return 0f;

            if (OnDamage != null)
                OnDamage(this, new DamageEventArgs(damage, damageFriendlyFire, origin, damagePos, burn, type));

            if (burn != null && burn.BurnFrequency > ConstantTime.Zero)
            {
                this.burn = burn;
                burnTimeLeft = burn.BurnTime;
                burnTick = burn.BurnFrequency;
            }

            return ApplyDamage(damage, damageFriendlyFire, origin, damagePos, type);
        }

        private float ApplyDamage(float damage, bool inflictorIsDefensive, DamageOrigin origin, Vector3? damagePos, DamageType type)
        {
            if (dead || Invincible || TemporaryInvincibilityCount > 0 || damage <= 0f)
                return 0f;

            float scaled = damage * DamageModifiers.Value * DamageOriginModifiers.GetValueFor(origin);
            if (scaled <= 0f)
                return 0f;

            float previous = Health;
            float next = previous - scaled;

            if (next <= 0f && OnCriticalHealth != null && !criticalRaised)
            {
                criticalRaised = true;
                OnCriticalHealth(this, EventArgs.Empty);
                if (Invincible || TemporaryInvincibilityCount > 0)
                    next = GameMath.Min(previous, 1f);
            }

            SetHealth(GameMath.Max(next, 0f));

            if (health <= 0f)
                Die(false);

            return previous - health;
        }

        /// <summary>
        /// Gives back health, never above MaxHealth. The dead are not healed.
        /// </summary>
        public void Heal(float amount, Vector3? healPos = null)
        {
            if (dead || amount <= 0f)
                return;

            SetHealth(GameMath.Min(Health + amount, MaxHealth));
        }

        /// <summary>
        /// Kills at once, whatever the invincibility.
        /// </summary>
        public void Kill()
        {
            if (dead)
                return;

            SetHealth(0f);
            Die(false);
        }

        /// <summary>
        /// Brings a dead object back at full health.
        /// </summary>
        public void Revive()
        {
            if (!dead)
                return;

            dead = false;
            criticalRaised = false;
            burn = null;
            SetHealth(MaxHealth);

            if (OnReviveEvent != null)
                OnReviveEvent(GameObject);
        }

        /// <summary>
        /// Applies StartHealthRatio: the object starts the battle with that share of its health,
        /// and one at zero starts dead.
        /// </summary>
        public void PreDamageBuilding()
        {
            started = true;
            dead = false;
            SetHealth(GameMath.Max(MaxHealth * StartHealthRatio, 0f));

            if (health <= 0f)
                Die(true);
        }

        /// <summary>
        /// Blinks the object's color overlay, as on a hit.
        /// </summary>
        public void Blink()
        {
            if (Scene.Headless)
                return;

            if (overlayHandler == null)
                overlayHandler = GameObject.AllComponents.OfType<ColorOverlayHandlerComponent>().FirstOrDefault();

            if (overlayHandler != null)
            {
                blinkOverlay.AddBlink();
                overlayHandler.AddOverlay(blinkOverlay);
            }
        }

        private void SetHealth(float value)
        {
            float previous = Health;
            health = value;
            started = true;

            if (previous != value && OnHealthChangeEvent != null)
                OnHealthChangeEvent(this, new HealthChangedEventArgs(previous, value));
        }

        private void Die(bool onStartDeath)
        {
            if (dead)
                return;

            dead = true;
            burn = null;

            if (OnDeathEvent != null)
                OnDeathEvent(this, new DeathEventArgs(GameObject, onStartDeath));
        }
    }
}
