/*
 * Drives a breath attack that deals repeated damage plus a burn to one target and shows flame
 * visuals and sound while it lasts. GetAttackAction returns a FlameBreath action, and the
 * IFlameBreathAttacker members carry the attack through its steps: StartAttacking resets the
 * damage timer, UpdateAttack runs on each update, and StartCooldown ends the effects. The visual
 * object and sound emitter are created lazily in UpdateAttack and only outside headless mode. They
 * are released either gently in StartCooldown or at once in OnStop.
 */
using System.ComponentModel;
using System.Linq;
using Game.Ai;
using Game.Ai.Action;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Troops/Pet Attack Red Drake", false)]
    [KeepInHeadlessMode(true)]
    class PetAttackRedDrakeComponent : AttackPetComponent, IFlameBreathAttacker
    {
        /// <summary>
        /// Sound states used with the emitter: the intro-and-loop state plays while breathing, and
        /// the outro state plays once it ends.
        /// </summary>
        private const string c_vxnStartKey = "introLoop";
        private const string c_vxnEndKey = "outro";

        private GameObject fireVfxObject;
        private GameObject firePoint;
        private SoundEmitter emitter;

        public float DamageTickDelay { get; set; }
        public float FlameBreathDuration { get; set; }
        public float CooldownDuration { get; set; }
        /// <summary>
        /// The burn settings are converted to ConstantTime and attached to every damage tick as a
        /// BurnDamage.
        /// </summary>
        public float SecondaryFireBurnDamagePerTick { get; set; }
        public float SecondaryFireBurnTickDelay { get; set; }
        public float SecondaryFireBurnDuration { get; set; }

        /// <summary>
        /// Read from the first entry of the inherited attack delay table rather than stored
        /// separately.
        /// </summary>
        public float FlameBreathPreparationDuration
        {
            get { return this.AttackNDamageDelay[0][0]; }
        }

        [DoNotSerialize]
        public FireBreathState AttackerState { get; set; }

        [DoNotSerialize]
        [Browsable(false)]
        public ConstantTime DelayTimer { get; set; }

        [PrePoolAttack(1, 2)]
        public Template FireVfx { get; set; }

        [Ixtarex.Util.Sound]
        public string FireSFX { get; set; }

        public string FirePointName { get; set; }

        /// <summary>
        /// Looks up the child by name once and caches it, and returns null when FirePointName is
        /// empty.
        /// </summary>
        public GameObject Firepoint
        {
            get
            {
                if (firePoint == null && !string.IsNullOrEmpty(FirePointName))
                    this.firePoint = GameObject.GetChildByName(FirePointName, true);

                return this.firePoint;
            }
        }

        public PetAttackRedDrakeComponent()
        {
            this.AttackerState = FireBreathState.CanFlameBreath;
            this.DoExhaustiveLongRangePlacementAnalysis = true;
        }

        /// <summary>
        /// Stops and disposes any live emitter and destroys any live flame object immediately,
        /// because StartCooldown may not have run.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            if (emitter != null)
            {
                this.emitter.Stop(-1);
                this.emitter.Dispose();
                this.emitter = null;
            }

            if (this.fireVfxObject != null)
            {
                this.fireVfxObject.Destroy();
                this.fireVfxObject = null;
            }
        }

        public override IAction GetAttackAction(AttackTarget target, SoldierAi ai)
        {
            return new FlameBreath(target, ai);
        }

        #region Flame Breather Attack Delegates
        /// <summary>
        /// A zero timer makes the first UpdateAttack deal damage at once.
        /// </summary>
        public void StartAttacking(AttackTarget target)
        {
            this.DelayTimer = ConstantTime.Zero;
        }

        public void UpdateAttack(AttackTarget target, ConstantTime dt)
        {
            // Recomputed every update so the flames and the body keep following a moving target.
            var fireDirection = target.Position - this.GameObject.WorldPosition;

            if (!this.Scene.Headless)
            {
                // The flame object is spawned once per breath at the fire point and rotated so its
                // local Right axis points at the target.
                if (this.FireVfx != null && this.fireVfxObject == null)
                {
                    this.fireVfxObject = this.Scene.Root.AddGameObject(this.FireVfx, this.Firepoint.WorldPosition, Quaternion.FromToRotation(Vector3.Right, fireDirection));
                }

                if (this.emitter == null && !string.IsNullOrEmpty(FireSFX))
                {
                    this.emitter = VoxManager.CreateEmitter(FireSFX, this.GameObject.WorldPosition);
                    this.emitter.PlayVXN(c_vxnStartKey, -1);
                }

                if (this.fireVfxObject != null)
                {
                    this.fireVfxObject.WorldPosition = this.Firepoint.WorldPosition;
                    this.fireVfxObject.WorldRotation = Quaternion.FromToRotation(Vector3.Right, fireDirection);
                }
            }

            // Turns the drake only around the Up axis, by the angle between Front and the fire
            // direction, so it faces the target horizontally.
            this.GameObject.LocalRotation = Quaternion.FromAngleAxis(
                Vector3.AngleAroundAxis(Vector3.Front, fireDirection, Vector3.Up),
                Vector3.Up);

            // One tick of damage per update at most, even if dt spans several delays.
            this.DelayTimer -= dt;
            if (this.DelayTimer <= ConstantTime.Zero)
            {
                ApplyDamage(
                    target.HealthComp,
                    Damage,
                    null,
                    new HealthComponent.BurnDamage()
                    {
                        Damage = this.SecondaryFireBurnDamagePerTick,
                        BurnFrequency = ConstantTime.FromSeconds(this.SecondaryFireBurnTickDelay),
                        BurnTime = ConstantTime.FromSeconds(this.SecondaryFireBurnDuration),
                        InflictorIsDefensive = IsDefensive
                    });

                // Adding the delay keeps any overshoot: at 0.1 left with dt 0.3 the timer reaches
                // -0.2, damage is dealt, and a 0.5 delay leaves 0.3.
                this.DelayTimer += ConstantTime.FromSeconds(this.DamageTickDelay);
            }
        }

        public void StartCooldown()
        {
            if (!this.Scene.Headless)
            {
                if (this.fireVfxObject != null)
                {
                    // A flame object with an end trigger is left to finish its own ending;
                    // otherwise it is destroyed at once.
                    var notif = this.fireVfxObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                    if (notif != null)
                        notif.TriggerEnd();
                    else
                        this.fireVfxObject.Destroy();
                    this.fireVfxObject = null;
                }

                if (this.emitter != null)
                {
                    // The emitter is handed to the SoundManagerComponent to dispose after the
                    // outro, and the field is cleared so OnStop does not cut the sound off.
                    this.emitter.SetVXNState(c_vxnEndKey);
                    this.Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(this.emitter);
                    this.emitter = null;
                }
            }
        }
        #endregion
    }
}
