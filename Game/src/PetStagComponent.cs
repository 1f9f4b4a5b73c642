/*
 * A pet troop that heals its master by a share of the damage it deals, slows whatever its
 * projectiles hit and, while defending, keeps checking for a better attacker to switch to.
 * OnConstantUpdate counts TargetSwitchTimer down and, when it expires, asks the object tracker for
 * the closest attacking soldier or building, passing 0 and AttackRange as the distance bounds. A
 * different result resets the AI and pushes the start-deployed action. ApplyDamage picks one of
 * two heal fractions depending on the victim, and GetProjectile attaches a hit callback that
 * applies the slow. Static defensive pets are kept out of the tracker's soldier registers.
 */
using Game.Ai;
using Ixtarex.Engine;
using Ixtarex.Util;
using System.ComponentModel;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Pet Stag")]
    class PetStagComponent : AttackPetComponent
    {
        /// <summary>
        /// Heal fraction that ApplyDamage uses when the victim can be taken over or is a soldier on
        /// the other side. The default of 1.0 heals the master by the full damage result.
        /// </summary>
        public float HeroHealTowerPercentage { get; set; }

        /// <summary>
        /// Heal fraction for every other victim.
        /// </summary>
        [DisplayableParameter("CernaugaHealPercentage")]
        public float HeroHealPercentage { get; set; }

        /// <summary>
        /// Slow strength, and its length in seconds, passed to SlowDown on each ISlowDown component
        /// of an object a projectile hits.
        /// </summary>
        public float ProjectileSpeedReduction { get; set; }
        public float SpeedReductionDuration { get; set; }

        /// <summary>
        /// Seconds between re-target checks while defending. The timer is rearmed to this value
        /// after each check.
        /// </summary>
        public float TargetSwitchCheckInterval { get; set; }

        /// <summary>
        /// Counted down only while the pet is defending with a target, so time spent without a
        /// target does not advance it.
        /// </summary>
        [Browsable(false)]
        [DoNotSerialize]
        public ConstantTime TargetSwitchTimer { get; set; }

        public PetStagComponent()
        {
            HeroHealTowerPercentage = 1.0f;
            HeroHealPercentage = 1.0f;
            TargetSwitchCheckInterval = 1.0f;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (IsDefensive)
            {
                AttackTarget currentTarget = AI.CurrentTarget;
                // Targets flagged IsGroundLocation don't count, so the timer runs only while the
                // pet is attacking an object.
                bool hasCurrentTarget = currentTarget != null && !currentTarget.IsGroundLocation;
                if (hasCurrentTarget)
                {
                    // Scaled by SpeedModifiers, so slowed pets check less often. For example, a
                    // 0.5 modifier stretches a 1 s interval to 2 s of scene time.
                    TargetSwitchTimer -= Scene.ConstantDeltaTime * SpeedModifiers.Value;
                    if (TargetSwitchTimer <= ConstantTime.Zero)
                    {
                        // Air units are excluded unless the pet can target flying units.
                        ObjectTrackerComponent.ExcludeFilter targetFlags = CanTargetFlyingUnits ? ObjectTrackerComponent.ExcludeFilter.None : ObjectTrackerComponent.ExcludeFilter.Flying;
                        // The soldier exclusion stays None, so only the flying filter can ever
                        // apply.
                        ObjectTrackerComponent.ExcludeFilter excludeSoldiers = ObjectTrackerComponent.ExcludeFilter.None;
                        GameObject newTarget = objectTracker.GetClosest(TrackedObject.AttackingSoldierOrBuilding,
                                                                            GameObject.WorldPosition, 0f, AttackRange,
                                                                            excludeSoldiers | targetFlags);
                        // A switch happens only when a different object is found. AI.Reset runs
                        // before the start-deployed action is pushed.
                        if (newTarget != null && newTarget != currentTarget.GameObject)
                        {
                            AI.Reset();
                            AI.Stack.Add(GetStartDeployedAction());
                        }

                        // Rearmed whether or not a switch happened, so a check runs at most once
                        // per interval.
                        TargetSwitchTimer = ConstantTime.FromSeconds(TargetSwitchCheckInterval);
                    }
                }
            }
        }

        protected override float ApplyDamage(HealthComponent health, float damage,
                                             Vector3? damagePosition = null, HealthComponent.BurnDamage burn = null)
        {
            // Takeover status comes from scanning all components for ITakeover. The victim's side
            // comes from its SoldierComponent, if it has one.
            ITakeover takeover = health.GameObject.AllComponents.FirstOrDefault(x => x is ITakeover) as ITakeover;
            SoldierComponent soldier = health.GetComponent<SoldierComponent>();
            // Because && binds tighter than ||, either condition selects the tower fraction. For
            // example, with a fraction of 0.5 and a base result of 40, ret is 20. The returned
            // value is the scaled one, so callers receive the heal amount rather than the raw
            // damage.
            float heal = ((takeover != null && takeover.CanBeTakenOver ||
                         (soldier != null && soldier.IsDefensive != IsDefensive)) ? HeroHealTowerPercentage : HeroHealPercentage);
            var ret = base.ApplyDamage(health, damage, damagePosition, burn) * heal;

            // Without a master nothing is healed, but the scaled value is still returned.
            if (Master != null)
            {
                Master.GetComponent<HealthComponent>().Heal(ret);
            }

            return ret;
        }

        protected override ProjectileManagerComponent.Projectile GetProjectile(
            AttackTarget target, float damageMultiplier, bool doCriticalHit,
            string impactSound, Template hitMark,
            Vector3 logicSpawnLocation, Vector3 visualSpawnLocation)
        {
            // Damage is the product of base damage, the caller's multiplier, the bonus, attack
            // modifiers, the critical multiplier (only when doCriticalHit) and the target-specific
            // modifier. Arc height is jittered by NextDouble−0.5, which lies in [-0.5, 0.5). For
            // example, a ratio of 0.3 with a variation of 0.2 gives heights in [0.2, 0.4).
            return new ProjectileManagerComponent.TargetProjectile(
                GameObject, logicSpawnLocation,
                AttackProjectileVisual, target.GameObject, IsDefensive, this.DamageOrigin,
                AttackProjectileSpeed,
                AttackProjectileHeightRatio + AttackProjectileHeightRatioVariation * ((float)Scene.Commander.Random.NextDouble() - 0.5f),
                Damage * damageMultiplier * DamageBonusMultiplier *
                AttackModifiers.Value *
                (doCriticalHit ? CriticalHitDamageMultiplier : 1.0f) *
                GetDamageModifier(target.GameObject), DamageRadius, DamageRatioAtRadius, impactSound,
                AttackProjectileDamageFX ?? hitMark, Vector3.Zero, visualSpawnLocation,
                x =>
                {
                    // Hit callback: every ISlowDown component on the hit object receives the
                    // DefenseWaterPet slow with the configured strength and duration.
                    x.Components.Where(c => c is ISlowDown)
                     .ForEach(y => (y as ISlowDown).SlowDown(SpeedModifier.DefenseWaterPet, ProjectileSpeedReduction, ConstantTime.FromSeconds(SpeedReductionDuration)));

                });
        }
        protected override void RegisterSoldier()
        {
            // Static defensive pets are removed from both the attacking and defending soldier
            // registers instead of being registered, so the tracker holds no soldier entry for
            // them.
            if (IsDefensive && this.StaticDefense)
            {
                objectTracker.UnregisterAttackingSoldier(this.GameObject);
                objectTracker.UnregisterDefendingSoldier(this.GameObject);
            }
            else
            {
                base.RegisterSoldier();
            }
        }
    }
}
