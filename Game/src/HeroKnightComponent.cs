/*
 * Drives a hero soldier with three attacks: a melee cone, an alternate area attack that hits
 * nearby defending buildings and soldiers, and a dash with a cooldown. The dash AI calls
 * StartDash, then DashAttackDamage and DashHit, then StopDash. StartDash raises availability once
 * and StopDash lowers it once, so the two calls should come in pairs. OnConstantUpdate counts the
 * cooldown down. OnStart and OnStop hook and unhook the battle intro sound. Effects and sounds are
 * skipped in headless scenes.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ixtarex.Util;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Hero Knight")]
    class HeroKnightComponent : SoldierComponent, Ai.Action.IDasher, ISpecialAttacker, IAnimatedHero, IAnimatedSoldier
    {
        /// <summary>
        /// Holds the one live dash effect instance, or null when no dash effect is showing.
        /// </summary>
        GameObject dashVfxObject;

        /// <summary>
        /// Set to the full cooldown by StartDash and reduced on each constant update while it is
        /// positive. CooldownRemainingTime reads it.
        /// </summary>
        ConstantTime coolDownTimer;

        public event Action DoVisualSpecialAttackEvent;

        /// <summary>
        /// Guards availability so that repeated StartDash or StopDash calls change it by at most
        /// one in each direction.
        /// </summary>
        [Browsable(false), DoNotSerialize]
        public bool DashStarted { get; private set; } = false;

        [DoNotSerialize]
        public ConstantTime DashHitDurationTime { get; set; }

        public Angle DamageAngle { get; set; }
        public float DashSpeed { get; set; }

        public Vector2 DashDistanceMinMax { get; set; }
        public float DashDamage { get; set; }

        /// <summary>
        /// Seconds view of DashHitDurationTime; the setter converts seconds into a ConstantTime.
        /// </summary>
        public float DashHitDuration
        {
            get { return DashHitDurationTime.Seconds; }
            set { DashHitDurationTime = ConstantTime.FromSeconds(value); }
        }

        [DisplayableParameter("TerenDashCooldown")]
        public float DashCooldownDuration { get; set; }
        public GameObject SwordFireVfx { get; set; }
        public ConstantTime CooldownRemainingTime { get { return coolDownTimer; } }
        [PrePoolAttack(1, 10)]
        public Template DashVfx { get; set; }

        [PrePoolAttack(1, 10)]
        public Template StunVfx { get; set; }

        public Color StunOverlayColorAdd { get; set; }
        public float StunOverlayMultiply { get; set; }
        public bool AlwaysDash { get { return false; } }
        public float StunDuration { get; set; }

        [Sound]
        public string DashSFX { get; set; }

        [Sound]
        public string DashHitSFX { get; set; }
        
        [Sound]
        public string ReadyToBattleSFX { get; set; }

        /// <summary>
        /// Defaults, for example a 1 second dash cooldown, a 120 degree melee cone and a dash
        /// distance range from 5 to 60.
        /// </summary>
        public HeroKnightComponent()
        {
            DamageAngle = Angle.FromDegrees(120);
            DashSpeed = 175.0f;
            DashDistanceMinMax = new Vector2(5, 60);
            DashDamage = 500;
            DashHitDuration = 0;
            DashCooldownDuration = 1;
            StunDuration = 1.5f;
            StunOverlayColorAdd = Color.Black;
            StunOverlayMultiply = .5f;
        }

        public override void OnStart()
        {
            base.OnStart();

            if (SwordFireVfx != null)
                SwordFireVfx.Enabled = false;

            // This class itself implements IAnimatedHero, so the lookup may return this component.
            // OnStop repeats the same lookup so that it unhooks from the same component.
            var animatedHero = GameObject.AllComponents.FirstOrDefault(x => x is IAnimatedHero) as IAnimatedHero;
            animatedHero.DoBattleIntroEvent += DoBattleIntro;
        }

        public override void OnStop()
        {
            base.OnStop();

            var animatedHero = GameObject.AllComponents.FirstOrDefault(x => x is IAnimatedHero) as IAnimatedHero;
            animatedHero.DoBattleIntroEvent -= DoBattleIntro;
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // Can end slightly below zero. With 0.01 s left and a 0.0167 s step, the timer drops
            // to about -0.0067 and then stops changing.
            if (coolDownTimer > ConstantTime.Zero)
                coolDownTimer -= Scene.ConstantDeltaTime;
        }

        public void StartDash()
        {
            // The cooldown restarts on every call, even when a dash is already running.
            coolDownTimer = ConstantTime.FromSeconds(DashCooldownDuration);

            if (!Scene.Headless)
            {
                // A second StartDash does not spawn another effect until StopDash has cleared the
                // first one.
                if (DashVfx != null && dashVfxObject == null)
                    dashVfxObject = GameObject.AddGameObject(DashVfx);

                if(!string.IsNullOrEmpty(DashSFX))
                    VoxManager.PlaySound(DashSFX, GameObject.WorldPosition);


                if (DoVisualSpecialAttackEvent != null)
                    DoVisualSpecialAttackEvent();
            }

            if (!DashStarted)
            {
                DashStarted = true;

                availability++;
            }
        }

        public void DashAttackDamage(Ai.AttackTarget target, Vector3 damagePosition)
        {
            // Dead targets take no dash damage.
            if (target.IsAlive)
            {
                ApplyDamage(target.HealthComp, DashDamage, damagePosition);
            }
        }

        public void DashHit()
        {
            AttackCameraShake();

            if (!Scene.Headless)
            {
                if(!string.IsNullOrEmpty(DashHitSFX))
                    VoxManager.PlaySound(DashHitSFX, GameObject.WorldPosition);
            }

            // Landing the dash hit ends the cloak.
            IsCloaked = false;
        }

        public void StopDash()
        {
            // Destroys the effect and clears the field so that the next StartDash can spawn a
            // fresh one.
            if (dashVfxObject != null)
            {
                dashVfxObject.Destroy();
                dashVfxObject = null;
            }

            if (DashStarted)
            {
                DashStarted = false;

                availability--;
            }
        }

        public override void DoAttack(Ai.AttackTarget target, float damageMultiplier, bool attackCompleted)
        {
            // Damages targets inside DamageAngle around the target, with base Damage scaled by the
            // multiplier.
            DamageCone(target, DamageAngle, Damage * damageMultiplier);
            AttackCameraShake();
        }

        public override void DoAttackAlt(Ai.AttackTarget target)
        {
            IsCloaked = false;

            // Gathers every defending building within AttackAltRange of the hero.
            List<GameObject> defendingBuildings = objectTracker.GetAll(TrackedObject.DefendingBuilding, GameObject.WorldPosition, AttackAltRange).ToList();

            foreach (GameObject defendingBuildingObject in defendingBuildings)
            {
                var building = defendingBuildingObject.GetComponent<BuildingComponent>();

                // Damage lands halfway between the building's centre and the point on its
                // perimeter nearest the hero.
                Vector3 damagePosition = Vector3.Lerp(building.NearestPointOnPerimeterFrom(GameObject.WorldPosition), defendingBuildingObject.WorldPosition, .5f);

                var health = defendingBuildingObject.GetComponent<HealthComponent>();
                if (health != null)
                {
                    Vector3 hitDir = building.NearestPointOnPerimeterFrom(GameObject.WorldPosition) - defendingBuildingObject.WorldPosition;
                    // Normalizes only when the length is above zero, which avoids a zero division
                    // when the nearest perimeter point equals the centre.
                    if (hitDir.Length > 0)
                        hitDir.Normalize();

                    Vector3 hitMarkPosition = GameObject.WorldPosition + (HitMarkOffset.X * hitDir) + HitMarkOffset.Y * Vector3.Up;
                    ApplyDamage(health, AttackAltDamage * GetDamageModifier(defendingBuildingObject), damagePosition);

                    if (!Scene.Headless)
                    {
                        
                        Template hitMarkTemplate = GetHitMark(building.BuildingStructure);

                        if (hitMarkTemplate != null)
                            Scene.Root.AddGameObject(hitMarkTemplate, damagePosition);
                    }
                }
            }

            // Jumping and flying defenders are excluded, so they escape the alternate attack.
            List<GameObject> defendingSoldiers = objectTracker.GetAll(TrackedObject.DefendingSoldier, GameObject.WorldPosition, AttackAltRange,
                ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying).ToList();

            foreach (GameObject defendingSoldierObject in defendingSoldiers)
            {
                ApplyDamage(defendingSoldierObject.GetComponent<HealthComponent>(), AttackAltDamage * GetDamageModifier(defendingSoldierObject));
            }

            // Picks the sound by the target building's structure index. It is null when there is
            // no building, no list, or a list that is too short. For example, structure 2 needs at
            // least 3 entries.
            string sound = target.Building != null && AttackSounds != null && AttackSounds.Count > (int)target.Building.BuildingStructure ? AttackSounds[(int)target.Building.BuildingStructure] : null;

            if (!string.IsNullOrEmpty(sound))
                VoxManager.PlaySound(sound, GameObject.WorldPosition);

            AttackCameraShake();
        }

        public void DoBattleIntro()
        {
            // Plays without a world position, unlike the dash sounds.
            if (!string.IsNullOrEmpty(ReadyToBattleSFX))
                VoxManager.PlaySound(ReadyToBattleSFX);
        }

        /// <summary>
        /// Explicit implementation that gives the dash AI this component's GameObject.
        /// </summary>
        GameObject Ai.Action.IDasher.GameObject
        {
            get { return GameObject; }
        }
    }
}
