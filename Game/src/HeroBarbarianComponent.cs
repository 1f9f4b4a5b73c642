/*
 * Gives a hero soldier a leap attack, cone-shaped melee damage and life steal on top of the base
 * soldier behaviour. JumpStart, JumpHit and JumpStop make up the leap. JumpStart restarts the
 * cooldown, raises the availability counter once and plays takeoff effects. JumpHit deals main and
 * area damage on landing and makes nearby defenders target this hero. JumpStop removes the takeoff
 * effect and lowers the counter again. OnConstantUpdate counts down the forced targeting and
 * resets each target when its time runs out, while OnStop resets them all at once; effects and
 * sounds are skipped in a headless scene.
 */
using System.Collections.Generic;
using Game.Ai;
using Game.Ai.Action;
using Ixtarex.Engine;
using System;
using System.Linq;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Troops/Hero Barbarian", false)]
    [KeepInHeadlessMode(true)]
    internal class HeroBarbarianComponent : SoldierComponent, IJumperAttacker, ISpecialAttacker, IAnimatedHero, IAnimatedSoldier
    {
        /// <summary>
        /// One forced-targeting record: the unit whose target was overridden, its VFX handler (null
        /// if it had none), and the time left before the override is reset.
        /// </summary>
        private class InfluencedTarget
        {
            public IInfluencable Influencable;
            public VfxHandlerComponent VfxHandler;
            public ConstantTime TimeRemaining;
        }

        /// <summary>
        /// Holds at most one record per influencable, because JumpHit checks for an existing record
        /// before adding one.
        /// </summary>
        private readonly List<InfluencedTarget> influencedTargets = new List<InfluencedTarget>(16);
        /// <summary>
        /// Set to JumpCooldownDuration seconds by JumpStart and lowered only while positive, so it
        /// can end up to one tick below zero.
        /// </summary>
        private ConstantTime coolDownTimer;
        /// <summary>
        /// Non-null while the takeoff effect exists, which stops a repeated JumpStart from adding a
        /// second one before JumpStop destroys it.
        /// </summary>
        private GameObject jumpVfxObject;
        public event Action DoVisualSpecialAttackEvent;
        public float JumpDistanceMin { get; set; }
        public float JumpDistanceMax { get; set; }
        public float JumpDuration { get; set; }
        public float JumpCooldownDuration { get; set; }
        /// <summary>
        /// Seconds view of JumpLandingAnimDurationTime; setting it converts the value to
        /// ConstantTime.
        /// </summary>
        public float JumpLandingAnimDuration { get { return JumpLandingAnimDurationTime.Seconds; } set { JumpLandingAnimDurationTime = ConstantTime.FromSeconds(value); } }
        public float JumpDamage { get; set; }
        public float JumpAoeDamage { get; set; }
        public float JumpDamageRadius { get; set; }
        public float JumpEffectRadius { get; set; }
        public float JumpEffectDuration { get; set; }
        /// <summary>
        /// Seconds view of JumpDelayTime, converted the same way.
        /// </summary>
        public float JumpDelay { get { return JumpDelayTime.Seconds; } set { JumpDelayTime = ConstantTime.FromSeconds(value); } }
        public float HealthStealPercent { get; set; }

        [PrePoolAttack(1, 1)]
        public Template JumpVfx { get; set; }
        [PrePoolAttack(1, 1)]
        public Template JumpLandingVfx { get; set; }
        [PrePoolAttack(1, 1)]
        public Template LifeStealVfx { get; set; }
        [PrePoolAttack(8, 8)]
        public Template InfluenceVfx { get; set; }

        public Color HealthStealGlowColor { get; set; }
        public Vector3 HealthStealGlowMultiply { get; set; }
        public float HealthStealGlowDuration { get; set; }
        public Angle DamageAngle { get; set; }
        [DoNotSerialize]
        public ConstantTime JumpLandingAnimDurationTime { get; set; }
        /// <summary>
        /// Once expired this may be zero or slightly negative, not exactly zero.
        /// </summary>
        public ConstantTime CooldownRemainingTime
        {
            get { return coolDownTimer; }
        }

        [DoNotSerialize]
        [System.ComponentModel.Browsable(false)]
        public bool JumpStarted { get; private set; }

        [Sound]
        public string JumpSFX { get; set; }
        [Sound]
        public string JumpHitSFX { get; set; }
        [DoNotSerialize]
        public ConstantTime JumpDelayTime { get; set; }
        GameObject IJumperAttacker.GameObject
        {
            get { return GameObject; }
        }

        /// <summary>
        /// JumpEffectDuration keeps its default of zero, so unless it is set, influence expires on
        /// the next update tick.
        /// </summary>
        public HeroBarbarianComponent()
        {
            JumpDistanceMin = 10;
            JumpDistanceMax = 50;
            JumpDuration = 2.333f;
            JumpCooldownDuration = 4;
            JumpDelay = 0.65f;
            JumpLandingAnimDuration = 1;
            JumpDamage = 200;
            JumpDamageRadius = 30;
            JumpAoeDamage = 100;
            JumpEffectRadius = 80;
            HealthStealPercent = 1;
            HealthStealGlowColor = Color.Green;
            HealthStealGlowMultiply = Vector3.One;
            HealthStealGlowDuration = 1;
            DamageAngle = Angle.FromDegrees(30);
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            // Walks backwards so RemoveAt(i) shifts only entries already visited.
            for (int i = influencedTargets.Count - 1; i >= 0; --i)
            {
                var t = influencedTargets[i];
                // Subtracts and tests in one step, so an entry expires on the tick its time
                // reaches zero or less.
                if ((t.TimeRemaining -= Scene.ConstantDeltaTime) <= ConstantTime.Zero)
                {
                    influencedTargets[i].Influencable.ForcedTarget.Reset();
                    if (influencedTargets[i].VfxHandler != null)
                        influencedTargets[i].VfxHandler.Remove(InfluenceVfx);
                    influencedTargets.RemoveAt(i);
                }
            }
            if (coolDownTimer > ConstantTime.Zero)
                coolDownTimer -= Scene.ConstantDeltaTime;
        }


        public override void OnStop()
        {
            base.OnStop();
            // Releases every forced target at once, whatever time it has left, then empties the
            // list.
            foreach (var it in influencedTargets)
            {
                it.Influencable.ForcedTarget.Reset();
                if (it.VfxHandler != null)
                    it.VfxHandler.Remove(InfluenceVfx);
            }
            influencedTargets.Clear();
        }

        public void JumpStart()
        {
            // The cooldown restarts on every call, even if a jump is already under way.
            coolDownTimer = ConstantTime.FromSeconds(JumpCooldownDuration);

            if (!Scene.Headless)
            {
                if (JumpVfx != null && jumpVfxObject == null)
                    jumpVfxObject = GameObject.AddGameObject(JumpVfx);
                if (!string.IsNullOrEmpty(JumpSFX))
                    VoxManager.PlaySound(JumpSFX, GameObject.WorldPosition);
                if (DoVisualSpecialAttackEvent != null)
                    DoVisualSpecialAttackEvent();
            }

            // With the JumpStarted guard, availability changes once per start and stop pair,
            // however often JumpStart is called.
            if (!JumpStarted)
            {
                JumpStarted = true;
                availability++;
            }
        }

        public void JumpHit(AttackTarget mainTarget)
        {
            AttackCameraShake();

            // Calls the base attack, bypassing this class's cone override, with multiplier
            // JumpDamage / Damage, e.g. 200 / 50 = 4; the Damage > 0 check prevents division by
            // zero.
            if (mainTarget.IsAlive && Damage > 0)
                base.DoAttack(mainTarget, JumpDamage / Damage, true);

            // Picks the opposing side according to IsDefensive, within JumpDamageRadius. It leaves
            // out undeployed, jumping and flying units, and leaves out the main target so it is
            // not hit twice.
            var aoeTargets = objectTracker.GetAll(
                IsDefensive ? TrackedObject.AttackingSoldier : TrackedObject.DefendingSoldierOrBuilding,
                GameObject.WorldPosition, JumpDamageRadius,
                ObjectTrackerComponent.ExcludeFilter.NonDeployed
                | ObjectTrackerComponent.ExcludeFilter.Jumping
                | ObjectTrackerComponent.ExcludeFilter.Flying)
                .Where(x => x != mainTarget.GameObject).ToList();

            foreach (var t in aoeTargets)
            {
                var health = t.GetComponent<HealthComponent>();
                if (health != null)
                    ApplyDamage(health, JumpAoeDamage, t.WorldPosition);
            }

            if (!Scene.Headless)
            {
                if (!string.IsNullOrEmpty(JumpHitSFX))
                    VoxManager.PlaySound(JumpHitSFX, GameObject.WorldPosition);
                if (JumpLandingVfx != null)
                    Scene.Root.AddGameObject(JumpLandingVfx, GameObject.WorldPosition, options: CreateOptions.None);
            }

            // Unlike the damage search, this always looks for defenders, uses the wider
            // JumpEffectRadius and applies no exclude filter.
            var influenceTargets = objectTracker.GetAll(TrackedObject.DefendingSoldierOrBuilding, GameObject.WorldPosition, JumpEffectRadius);
            foreach (var t in influenceTargets)
            {
                var influencable = t.Components.FirstOrDefault(x => x is IInfluencable) as IInfluencable;
                // Skipping units already influenced keeps their timer unchanged and avoids adding
                // their VFX twice.
                if (influencable != null
                    && influencable.CanInfluence
                    && !influencedTargets.Any(x => x.Influencable == influencable))
                {
                    // do influence
                    influencable.ForcedTarget.Set(GameObject);
                    var vfxHandler = t.GetComponent<VfxHandlerComponent>();
                    if (vfxHandler != null && InfluenceVfx != null)
                        vfxHandler.Add(InfluenceVfx);
                    influencedTargets.Add(new InfluencedTarget
                    {
                        Influencable = influencable,
                        TimeRemaining = ConstantTime.FromSeconds(JumpEffectDuration),
                        VfxHandler = vfxHandler
                    });
                }
            }
        }

        public void JumpStop()
        {
            // Both steps are guarded, so JumpStop is harmless without a matching JumpStart.
            if (jumpVfxObject != null)
            {
                jumpVfxObject.Destroy();
                jumpVfxObject = null;
            }

            if (JumpStarted)
            {
                JumpStarted = false;
                availability--;
            }
        }

        /// <summary>
        /// Ignores damageMultiplier and attackCompleted and always deals full Damage across a
        /// DamageAngle cone toward the target.
        /// </summary>
        public override void DoAttack(AttackTarget target, float damageMultiplier, bool attackCompleted)
        {
            DamageCone(target, DamageAngle, Damage);
            AttackCameraShake();
        }

        public override void DoAttackAlt(AttackTarget target)
        {
            // The heal is computed before the cone damage lands, so it is based on the target's
            // health before this hit.
            StealLife(target);
            DamageCone(target, DamageAngle, AttackAltDamage);
        }

        private void StealLife(AttackTarget target)
        {
            if (health.AtMaxHealth || !target.IsAlive)
                return;

            // For example, with HealthStealPercent 1, a target at 30 health and AttackAltDamage
            // 80, the heal is 1 * min(30, 80) = 30. A target without a health component gives 0,
            // so the method returns early.
            var healAmount = target.HealthComp != null
                ? HealthStealPercent * GameMath.Min(target.HealthComp.Health, AttackAltDamage)
                : 0;
            if (healAmount <= 0)
                return;

            health.Heal(healAmount);

            if (!Scene.Headless)
            {
                if (overlayHandler != null)
                    overlayHandler.AddOverlay(new SinglePulseOverlay(
                        HealthStealGlowColor, HealthStealGlowMultiply,
                        HealthStealGlowDuration));
                // Rotates about the up axis by the angle from world front to the hero's front, so
                // the effect faces the hero's heading.
                if (LifeStealVfx != null)
                    Scene.Root.AddGameObject(LifeStealVfx, GameObject.WorldPosition, Quaternion.FromAngleAxis(
                        Vector3.AngleAroundAxis(Vector3.Front, GameObject.Front, Vector3.Up), Vector3.Up),
                        options: CreateOptions.None);
            }
        }
    }
}
