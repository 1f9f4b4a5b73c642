/*
 * Runs a flame wall attack in stages. PrepareFlameWall plays the attack animation and, outside
 * headless mode, spawns a ground-level effect and a looping sound. StartFlameWall zeroes
 * DelayTimer, and each UpdateFlameWall counts it down; when it expires, every enemy soldier within
 * AttackRange takes direct damage plus a burn, and the timer is pushed back by DamageTickDelay.
 * StopFlameWall ends the effect and sound and returns the pet to idle. The deployed action that
 * drives the attack comes from GetStartDeployedAction.
 */
using Game.Ai;
using Game.Ai.Action;
using Ixtarex.Engine;
using Ixtarex.Util;
using System.ComponentModel;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Pet Defense Red Drake", false)]
    class PetDefenseRedDrakeComponent : AttackPetComponent, IFlameWallAttacker
    {
        /// <summary>
        /// Seconds between damage ticks while the wall is active.
        /// </summary>
        public float DamageTickDelay { get; set; }

        public float FlameWallDuration { get; set; }

        public float CooldownDuration { get; set; }

        public float SecondaryFireBurnDamagePerTick { get; set; }

        public float SecondaryFireBurnTickDelay { get; set; }

        public float SecondaryFireBurnDuration { get; set; }
        


        
        GameObject flameWallVFX;

        SoundEmitter emitter;

        
        
        /// <summary>
        /// Taken from the first delay entry of the first attack.
        /// </summary>
        public float FlameWallPreparationDuration
        {
            get { return AttackNDamageDelay[0][0]; }
        }

        [DoNotSerialize, Browsable(false)]
        public ConstantTime DelayTimer { get; set; }

        [PrePoolAttack(1, 2)]
        public Template FlameWallVFX { get; set; }

        [Sound]
        public string FireSFX { get; set; }

        public override void OnStop()
        {
            base.OnStop();

            if (emitter != null)
            {
                // On stop the sound is cut and disposed at once, so the StopFlameWall call below
                // finds no emitter and only handles the visual effect.
                emitter.Stop(-1f);
                emitter.Dispose();
                emitter = null;
            }

            StopFlameWall();
        }

        public override IAction GetStartDeployedAction()
        {
            // The seeker argument is null when AI does not implement ISeeker.
            return new FlameWallAttack(AI as ISeeker, CanTargetFlyingUnits);
        }
        protected override void RegisterSoldier()
        {
            //Don't add static defenses to tracker
            if (IsDefensive && StaticDefense)
            {
                objectTracker.UnregisterAttackingSoldier(base.GameObject);
                objectTracker.UnregisterDefendingSoldier(base.GameObject);
            }
        }

        public void PrepareFlameWall()
        {
            PlayVisualAttack();

            if (!Scene.Headless)
            {
                if (FlameWallVFX != null)
                {
                    // Any previous effect is destroyed first, so at most one is tracked at a time.
                    if (flameWallVFX != null)
                        flameWallVFX.Destroy();

                    // Placed at height zero, under the pet's horizontal position.
                    flameWallVFX = Scene.Root.AddGameObject(FlameWallVFX, new Vector3(GameObject.WorldPosition.X, 0, GameObject.WorldPosition.Z));
                }

                if (!string.IsNullOrEmpty(FireSFX))
                {
                    emitter = VoxManager.CreateEmitter(FireSFX, GameObject.WorldPosition);
                    emitter.PlayVXN("introLoop", -1f);
                }
                
            }
        }

        public void StartFlameWall()
        {
            // Starting at zero makes the first update deal damage immediately.
            DelayTimer = ConstantTime.Zero;
        }

        public void UpdateFlameWall(ConstantTime dt)
        {
            // Example: with DamageTickDelay 0.5 and dt 0.1, the first update ticks and leaves 0.4;
            // four more updates bring it to 0, and the next tick comes on the fifth update. Adding
            // the delay back, instead of resetting the timer, carries any overshoot forward. At
            // most one tick happens per update.
            DelayTimer -= dt;

            if (DelayTimer <= ConstantTime.Zero)
            {
                // Targets the opposite side; flying units are excluded unless CanTargetFlyingUnits
                // is set.
                var targetHealths = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldier : TrackedObject.DefendingSoldier,
                    GameObject.WorldPosition, AttackRange,
                    CanTargetFlyingUnits ? ObjectTrackerComponent.ExcludeFilter.None : ObjectTrackerComponent.ExcludeFilter.Flying
                    ).Select(x => x.GetComponent<HealthComponent>()).ToList();

                foreach (HealthComponent targetHealth in targetHealths)
                {
                    // Deals the pet's Damage now and attaches a burn with its own per-tick damage,
                    // tick interval and duration in seconds.
                    ApplyDamage(targetHealth, Damage, null, new HealthComponent.BurnDamage
                    {
                        Damage = SecondaryFireBurnDamagePerTick,
                        BurnFrequency = ConstantTime.FromSeconds(SecondaryFireBurnTickDelay),
                        BurnTime = ConstantTime.FromSeconds(SecondaryFireBurnDuration),
                        InflictorIsDefensive = IsDefensive
                    });
                }

                DelayTimer += ConstantTime.FromSeconds(DamageTickDelay);
            }
        }

        public void StopFlameWall()
        {
            if (!Scene.Headless)
            {

                if (flameWallVFX != null)
                {
                    // An effect with an end trigger is allowed to play its ending; otherwise it is
                    // destroyed at once.
                    var trigger = flameWallVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;

                    if (trigger != null)
                        trigger.TriggerEnd();
                    else
                        flameWallVFX.Destroy();

                    flameWallVFX = null;
                }

                if (emitter != null)
                {
                    // The sound switches to its outro and is handed to the sound manager, which
                    // disposes it when it finishes.
                    emitter.SetVXNState("outro");
                    Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(emitter);
                    emitter = null;
                }
            }

            // Returns to idle even in headless mode.
            PlayIdle();
        }
    }
}
