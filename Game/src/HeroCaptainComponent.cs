/*
 * Drives a hero soldier through three attacks: a melee cone hit, an alternate attack that fires a
 * pistol projectile and starts a timed aura, and a special takedown that fires a burst of pistol
 * shots and can send nearby troops after a building. DoAttackAlt sets FrenzyTimeRemaining.
 * OnConstantUpdate then counts it down, boosting the speed of allied attacking soldiers inside the
 * aura radius and releasing those that leave. StartTakedown sets the cooldown that
 * OnConstantUpdate counts down, and StartControl and OnUpdate read it to decide when to show the
 * radius preview. StartPistolShots resets the shot state that UpdatePistolShots then advances once
 * per call.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Ai;
using Game.Ai.Action;
using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Util;
#endregion

namespace Game
{
    [Component("Game Specific/Troops/Hero Knight")]
    [KeepInHeadlessMode]
    class HeroCaptainComponent : SoldierComponent, ITakedownAttacker, ISpecialAttacker, IAnimatedHero, IAnimatedSoldier
    {
        public Angle DamageAngle { get; set; }

        /// <summary>
        /// Reports the special-attack shooting range as the maximum attack range, instead of a
        /// melee reach.
        /// </summary>
        public override float MaxAttackRange
        {
            get
            {
                return SpecialAttackShootRange;
            }
        }

        /// <summary>
        /// Raised only by StartPistolShots, and only outside headless mode, so listeners can play
        /// the shooting animation and effects.
        /// </summary>
        public event Action DoVisualSpecialAttackEvent;
        [DoNotSerialize]
        public ConstantTime FrenzyTimeRemaining { get; set; }
        /// <summary>
        /// Soldiers that had the frenzy speed modification after the previous tick, kept so the
        /// next tick can tell which units are new and which have left.
        /// </summary>
        [DoNotSerialize]
        public List<GameObject> UnitsAffectedByFrenzy { get; set; }

        public float AltAttackAuraDuration { get; set; }
        public float AltAttackRadius { get; set; }
        public float AltAttackSpeedBoost { get; set; }
        public float AltAttackSpeedDuration { get; set; }
        public float AltAttackProjectileSpeed { get; set; }
        public float SpecialAttackRadius { get; set; }
        public float SpecialAttackShootRange { get; set; }
        public float TakedownCooldownDuration { get; set; }
        public float CommandDelay { get; set; }
        public Template CommandAlliesTemplate { get; set; }

        /// <summary>
        /// Stored as a ConstantTime in TakedownDurationTime, so a value of 2.5 becomes
        /// ConstantTime.FromSeconds(2.5) and reads back as its Seconds.
        /// </summary>
        public float TakedownDuration
        {
            get
            {
                return TakedownDurationTime.Seconds;
            }
            set
            {
                TakedownDurationTime = ConstantTime.FromSeconds(value);
            }
        }
        public int SpecialAttackNumberOfShots { get; set; }
        public float SpecialAttackTimeBeforeFirstShot { get; set; }
        public float SpecialAttackTimeBetweenShots { get; set; }
        public float SpecialAttackDamage { get; set; }
        [SoundAttribute]
        public string SpecialAttackSFX { get; set; }
        [SoundAttribute]
        public string SpecialAttackPistolShotSFX { get; set; }
        [PrePoolAttack(1, 2)]
        public Template AttackAltProjectileVisual { get; set; }
        [PrePoolAttack(1, 2)]
        public Template AttackAltAuraVFX { get; set; }
        [PrePoolAttack(20, 40)]
        public Template AttackAltFrenzyVFX { get; set; }
        [PrePoolAttack(1, 2)]
        public Template AltAttackGunshotVFX { get; set; }
        [PrePoolAttack(1, 2)]
        public Template SpecialAttackTargetFeedback { get; set; }
        [PrePoolAttack(1, 2)]
        public Template SpecialAttackRadiusPreview { get; set; }
        public Color SpecialAttackUnitCommandOverlayColor { get; set; }
        public Curve SpecialAttackUnitCommandOverlayCurve { get; set; }
        public float SpecialAttackUnitCommandOverlayDuration { get; set; }
        [DoNotSerialize]
        public ConstantTime TakedownDurationTime { get; set; }
        [DoNotSerialize]
        public ConstantTime CommandDelayTime { get; set; }
        /// <summary>
        /// The timer can end slightly below zero, because the countdown only checks that it is
        /// positive before subtracting: 0.1 s left minus a 0.3 s step leaves -0.2 s, and it stays
        /// there.
        /// </summary>
        public ConstantTime CooldownRemainingTime
        {
            get
            {
                return coolDownTimer;
            }
        }

        [DoNotSerialize]
        public ConstantTime NextShotDelay { get; private set; }
        [DoNotSerialize]
        public int NumShotsFired { get; private set; }

        private GameObject attackAltAuraVFX;
        private GameObject takedownTargetFeedback;
        private GameObject commandPreviewFeedback;
        private ConstantTime coolDownTimer;
        /// <summary>
        /// The command spell spawned by the latest CommandAllies call; StopTakedown reads it and
        /// then clears it.
        /// </summary>
        private CommandSpellComponent commandSpell;

        //Check checkToAddControl status for start/resume control
        private bool checkToAddControl = false;

        public HeroCaptainComponent()
            : base()
        {
            // Starting empty means the first aura tick treats every soldier in range as newly
            // affected.
            UnitsAffectedByFrenzy = new List<GameObject>();
        }

        public override void OnConstantUpdate()
        {
            List<GameObject> unitsAffectedByAura;

            base.OnConstantUpdate();

            if (coolDownTimer > ConstantTime.Zero)
                coolDownTimer -= Scene.ConstantDeltaTime;

            // The aura only ticks while the hero is alive. If the hero dies, the aura ends at once
            // and the speed boost is removed.
            if (FrenzyTimeRemaining > ConstantTime.Zero)
            {
                // The aura effect is spawned once, on the first tick of a frenzy, and marked as
                // not saveable so it is left out of saved games.
                if (!Scene.Headless && AttackAltAuraVFX != null && attackAltAuraVFX == null && health.Alive)
                {
                    attackAltAuraVFX = GameObject.AddGameObject(AttackAltAuraVFX, options: CreateOptions.None);
                    if (attackAltAuraVFX != null)
                    {
                        attackAltAuraVFX.SetFlag(GameObject.FlagsType.CanSave, false);
                    }
                }

                FrenzyTimeRemaining = health.Alive ? FrenzyTimeRemaining - Scene.ConstantDeltaTime : ConstantTime.Zero;

                // The hero is left out, so the aura only ever buffs other troops. A dead hero (already
                // stopped, without its tracker) buffs none.
                unitsAffectedByAura = health.Alive ? objectTracker.GetAll(TrackedObject.AttackingSoldier, GameObject.WorldPosition, AltAttackRadius, ObjectTrackerComponent.ExcludeFilter.None).Where(x => x != GameObject).ToList() : new List<GameObject>();

                // Except leaves only soldiers not already boosted, so each soldier receives the
                // unlimited modification once per stay in the aura, however many ticks it remains
                // inside. Any earlier speed effect on the soldier is destroyed before the frenzy
                // effect replaces it.
                foreach (var soldier in unitsAffectedByAura.Except(UnitsAffectedByFrenzy).Select(x => x.GetComponent<SoldierComponent>()))
                {
                    soldier.StartUnlimitedSpeedModification(SpeedModifier.Frenzy, AltAttackSpeedBoost);

                    if (!Scene.Headless && AttackAltFrenzyVFX != null)
                    {
                        if (soldier.speedModificationVFX != null)
                        {
                            soldier.speedModificationVFX.Destroy();
                            soldier.speedModificationVFX = null;
                        }

                        soldier.speedModificationVFX = soldier.GameObject.AddGameObject(AttackAltFrenzyVFX, options: CreateOptions.None);
                        if (soldier.speedModificationVFX != null)
                        {
                            soldier.speedModificationVFX.SetFlag(GameObject.FlagsType.CanSave, false);
                        }
                    }
                }

                // Clearing the list on expiry makes the release loop below treat every previously
                // boosted soldier as having left.
                if (FrenzyTimeRemaining <= ConstantTime.Zero)
                {
                    unitsAffectedByAura.Clear();

                    // A dead hero's aura effect, its child, was destroyed with it; only the
                    // reference is dropped then.
                    if (attackAltAuraVFX != null && health.Alive)
                    {
                        // An effect with an end trigger is allowed to play out its ending; one
                        // without it is destroyed at once.
                        var endTrigger = attackAltAuraVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                        if (endTrigger != null)
                            endTrigger.TriggerEnd();
                        else
                            attackAltAuraVFX.Destroy();
                    }
                    attackAltAuraVFX = null;
                }

                // Soldiers present last tick but missing now, because they walked out or the aura
                // ended, lose the unlimited boost. Disposed objects are skipped, since they have
                // no component left to update.
                foreach (var soldier in UnitsAffectedByFrenzy.Except(unitsAffectedByAura).Where(x => !x.IsDisposed()).Select(x => x.GetComponent<SoldierComponent>()))
                {
                    soldier.EndUnlimitedSpeedModification(SpeedModifier.Frenzy, AltAttackSpeedBoost);

                    //We don't end the frenzy VFX, we let it end naturally
                    if (!Scene.Headless && soldier.speedModificationVFX != null)
                    {
                        // Assumes the frenzy effect carries a TriggerAnimEndAfterTime, and
                        // stretches it to match the length of the tail boost applied below.
                        soldier.speedModificationVFX.GetComponent<TriggerAnimEndAfterTime>().Duration = AltAttackSpeedDuration;
                        soldier.speedModificationVFX = null;
                    }

                    //Give the soldier a speed boost for a short time, as a tail
                    soldier.SpeedUp(AltAttackSpeedBoost, ConstantTime.FromSeconds(AltAttackSpeedDuration), SpeedModifier.Frenzy);
                }

                // Stores this tick's set as the baseline for the next tick's comparison.
                UnitsAffectedByFrenzy = unitsAffectedByAura;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            //Start control if stop control was called whilst playing the command animation
            if (checkToAddControl && CooldownRemainingTime <= ConstantTime.Zero)
            {
                StartControl();
            }
        }

        public override void DoAttack(AttackTarget target, float damageMultiplier, bool attackCompleted)
        {
            // The cone uses DamageAngle as its width; damageMultiplier scales the base Damage
            // before it is applied.
            DamageCone(target, DamageAngle, Damage * damageMultiplier);
        }

        public override void DoAttackAlt(AttackTarget target)
        {
            // cancel cloak when the action executed
            IsCloaked = false;

            // Passing false marks this as a non-special shot, so the special pistol sound is not
            // played. Resetting the timer restarts a running aura at its full duration.
            ShootPistol(target, AttackAltDamage, false);
            FrenzyTimeRemaining = ConstantTime.FromSeconds(AltAttackAuraDuration);

            AttackCameraShake();
        }

        void ShootPistol(AttackTarget target, float damage, bool specialAttack)
        {
            if (projectileManager != null)
            {
                var shootPosition = GameObject.WorldPosition + AttackProjectileSpawnHeightOffset * Vector3.Up;
                // An optional spawn point moves the visual origin, but flight time and aiming are
                // measured from shootPosition above the hero.
                var projectileSpawnPosition = AttackProjectileSpawnLocation != null ? AttackProjectileSpawnLocation.WorldPosition : shootPosition;

                // A dead target gets no projectile, yet the gunshot effect below still plays.
                if (target.IsAlive)
                {
                    // Flight time is distance over speed: a target 12 units away with a speed of
                    // 24 is hit after 0.5 s. Damage is multiplied by DamageBonusMultiplier and the
                    // current AttackModifiers value.
                    projectileManager.ThrowProjectile(
                        new BulletProjectile(
                            GameObject,
                            projectileSpawnPosition,
                            shootPosition,
                            AttackAltProjectileVisual,
                            target.GameObject,
                            ConstantTime.FromSeconds(target.Position.Distance(shootPosition) / AltAttackProjectileSpeed),
                            damage * DamageBonusMultiplier * AttackModifiers.Value, IsDefensive, DamageOrigin));
                }

                if (!Scene.Headless)
                {
                    if (AltAttackGunshotVFX != null)
                    {
                        var direction = (target.IsAlive) ? (target.Position - projectileSpawnPosition) : GameObject.Front;
                        // Flattening to the ground plane keeps the muzzle effect from tilting; a
                        // direction shorter than 0.1 keeps the default rotation rather than
                        // normalizing a near-zero vector.
                        direction.Y = 0;

                        var quat = new Quaternion();
                        if (direction.LengthSq > 0.01f)
                            quat = Quaternion.FromToRotation(Vector3.Front, direction.GetNormalized());

                        Scene.Root.AddGameObject(AltAttackGunshotVFX, projectileSpawnPosition, quat, null, CreateOptions.None);
                    }
                    if (specialAttack && !string.IsNullOrEmpty(SpecialAttackPistolShotSFX))
                        VoxManager.PlaySound(SpecialAttackPistolShotSFX);
                }
            }
        }

        public void StartTakedown()
        {
            // Starting a takedown only arms the cooldown; the shots and the command are started by
            // separate calls.
            coolDownTimer = ConstantTime.FromSeconds(TakedownCooldownDuration);
        }

        public void CommandAllies(AttackTarget target)
        {
            // Troops are commanded only against a targetable building. Eligible troops are
            // deployed attacking soldiers within SpecialAttackRadius, with the hero left out.
            if (CommandAlliesTemplate != null && target.IsBuilding && target.Building.Targetable)
            {
                var soldiersInRange =
                    objectTracker.GetAll(TrackedObject.AttackingSoldier, GameObject.WorldPosition, SpecialAttackRadius, ObjectTrackerComponent.ExcludeFilter.None)
                        .Where(x => x != GameObject)
                        .Select(x => x.GetComponent<SoldierComponent>())
                        .Where(x => x.Deployed)
                        .ToList();

                // Creation is suspended so the soldier list and the end handler are in place
                // before FinishCreate completes the spell.
                commandSpell = Scene.Root.AddGameObject(CommandAlliesTemplate, target.Position, options: CreateOptions.SuspendCreate).GetComponent<CommandSpellComponent>();
                commandSpell.SoldiersToCommandOverride = soldiersInRange;
                commandSpell.OnEndCommand += HeroCaptainComponent_OnEndCommand;

                commandSpell.GameObject.FinishCreate();
                if (!Scene.Headless)
                {
                    //Set overlay for fleeting soldiers
                    foreach (var soldier in soldiersInRange)
                    {
                        ColorOverlayHandlerComponent overlayHandler = soldier.GetComponent<ColorOverlayHandlerComponent>();
                        if (overlayHandler != null)
                        {
                            overlayHandler.AddOverlay(new PulseCurveOverlay(SpecialAttackUnitCommandOverlayColor, SpecialAttackUnitCommandOverlayCurve, SpecialAttackUnitCommandOverlayDuration));
                        }
                    }
                }
            }
            if (!Scene.Headless)
            {
                // The marker is shown only when the target is out of range. Whichever of
                // TargetReached, the target's death or the command's end fires first removes it
                // along with both subscriptions.
                if (SpecialAttackTargetFeedback != null && !AI.TargetIsInRange(target))
                {
                    takedownTargetFeedback = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<AttackPhaseControlsComponent>().AddFeedback(target.GameObject, target.Position, SpecialAttackTargetFeedback, false, false);
                    TargetReached += HeroCaptainComponent_TargetReached;
                    target.GameObject.GetComponent<HealthComponent>().OnDeathEvent += HeroCaptainComponent_OnTargetDeathEvent;
                }
            }
        }

        void HeroCaptainComponent_TargetReached(object sender, GameObject target)
        {
            RemoveTargetFeedback(target);
        }

        void HeroCaptainComponent_OnTargetDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            RemoveTargetFeedback(e.DeadGo);
        }

        void HeroCaptainComponent_OnEndCommand(object sender, EventArgs e)
        {
            // The spell is taken from the sender, because the field may already have been cleared
            // by StopTakedown.
            var commandSpell = sender as CommandSpellComponent;
            commandSpell.OnEndCommand -= HeroCaptainComponent_OnEndCommand;
            RemoveTargetFeedback(commandSpell.targetBuilding.GameObject);
        }

        /// <summary>
        /// Removing a handler that was never added does nothing in C#, so this is safe to reach
        /// from any of the three triggers.
        /// </summary>
        void RemoveTargetFeedback(GameObject target)
        {
            TargetReached -= HeroCaptainComponent_TargetReached;
            target.GetComponent<HealthComponent>().OnDeathEvent -= HeroCaptainComponent_OnTargetDeathEvent;

            if (takedownTargetFeedback != null)
            {
                var endTrigger = takedownTargetFeedback.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (endTrigger != null)
                    endTrigger.TriggerEnd();
                else
                    takedownTargetFeedback.Destroy();

                takedownTargetFeedback = null;
            }
        }

        public void StartPistolShots(AttackTarget target)
        {
            IsCloaked = false;
            // The first shot waits SpecialAttackTimeBeforeFirstShot, and the shot count restarts
            // at zero for each burst.
            NextShotDelay = ConstantTime.FromSeconds(SpecialAttackTimeBeforeFirstShot);
            NumShotsFired = 0;

            if (!Scene.Headless)
            {
                if (!string.IsNullOrEmpty(SpecialAttackSFX))
                    VoxManager.PlaySound(SpecialAttackSFX, GameObject.WorldPosition);
                //play the shoot animation and VFX
                if (DoVisualSpecialAttackEvent != null)
                    DoVisualSpecialAttackEvent();
            }
        }

        public void UpdatePistolShots(AttackTarget target, ConstantTime dt)
        {
            if (NumShotsFired < SpecialAttackNumberOfShots)
            {
                // At most one shot fires per call, whatever the size of dt.
                if ((NextShotDelay -= dt) <= ConstantTime.Zero)
                {
                    ShootPistol(target, SpecialAttackDamage, true);

                    // Adding the interval instead of assigning it carries the overshoot forward:
                    // with 0.5 s before the first shot, 0.3 s between shots and 0.2 s steps, the
                    // first shot fires when the delay reaches -0.1, and the next waits 0.2 s.
                    NextShotDelay += ConstantTime.FromSeconds(SpecialAttackTimeBetweenShots);
                    NumShotsFired++;
                }
            }
        }

        public void StopTakedown()
        {
            if (commandSpell != null && !commandSpell.GameObject.IsDisposed())
            {
                // A command that already has soldiers committed is left running, and only an empty
                // one is ended here. The reference is dropped in both cases.
                if (commandSpell.SoldiersCommanded.Count == 0)
                {
                    commandSpell.EndCommand();
                }
            }
            commandSpell = null;
        }

        public override void StartControl()
        {
            base.StartControl();
            checkToAddControl = false;

            // The preview is shown only once the takedown is ready; during a cooldown the flag
            // below defers it to OnUpdate.
            if (CooldownRemainingTime <= ConstantTime.Zero)
            {
                if (SpecialAttackRadiusPreview != null && commandPreviewFeedback == null)
                {
                    commandPreviewFeedback = GameObject.AddGameObject(SpecialAttackRadiusPreview);
                    // The preview is a child of the hero, so dividing by the hero's scale keeps
                    // its world size equal to SpecialAttackRadius: a radius of 6 with a hero scale
                    // of 2 gives a local scale of 3.
                    commandPreviewFeedback.LocalScale = new Vector3(SpecialAttackRadius, SpecialAttackRadius, SpecialAttackRadius) / GameObject.LocalScale;
                }
            }
            else
            {
                checkToAddControl = true;
            }
        }

        public override void StopControl()
        {
            base.StopControl();
            // Clearing the flag stops OnUpdate from restoring control after it has been released.
            checkToAddControl = false;
            if (commandPreviewFeedback != null)
            {
                var endTrigger = commandPreviewFeedback.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (endTrigger != null)
                    endTrigger.TriggerEnd();
                else
                    commandPreviewFeedback.Destroy();
                commandPreviewFeedback = null;
            }
        }

        /// <summary>
        /// Explicit implementation so the takedown interface exposes this component's owning
        /// object.
        /// </summary>
        GameObject ITakedownAttacker.GameObject
        {
            get { return GameObject; }
        }
    }
}
