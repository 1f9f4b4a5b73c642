/*
 * Runs a hero soldier that summons short-lived troops and curses enemies. DoAttackAlt asks a
 * sibling ReinforcementSpellComponent to spawn units, and OnTroopSpawned tracks each one with a
 * lifetime, culling the front entry when the cap is reached. For the curse, StartCurse starts the
 * cooldown and plays feedback, and CastCurse throws a CurseProjectile. When the projectile is
 * destroyed it calls AddCurse back on this component, which refreshes, evicts or creates a
 * CurseEffect that applies and later reverts damage, slow, colour and VFX changes.
 * OnConstantUpdate ticks the cooldown, curse timers and summon lifetimes, and OnStop unsubscribes
 * and ends every curse.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using Game.Ai;
using Game.Ai.Action;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Hero Skeleton Prince", false)]
    class HeroSkeletonPrinceComponent : SoldierComponent, ICurser, ISpecialAttacker, IAnimatedHero, IAnimatedSoldier
    {
        /// <summary>
        /// Backing delegate for DoVisualSpecialAttackEvent, raised only by StartCurse and only
        /// outside headless mode.
        /// </summary>
        Action doVisualSpecialAttackEvent;

        /// <summary>
        /// Set from CurseCooldownDuration in StartCurse and decremented only while above zero, so
        /// it can end slightly negative: 0.01 s left minus a 0.033 s step gives -0.023 s, which
        /// CooldownRemainingTime exposes as is.
        /// </summary>
        ConstantTime coolDownTimer = ConstantTime.Zero;
        /// <summary>
        /// OnStart reloads this only when it is null or its Name differs from
        /// SpecialAttackCurseColorTable, and OnStop nulls it to force a reload on the next start.
        /// </summary>
        IColorTable curseColorTable = null;
        /// <summary>
        /// Fetched in OnStart; DoAttackAlt and OnStop dereference it, so OnStart must have run
        /// first.
        /// </summary>
        private ReinforcementSpellComponent reinforcementSpell;

        /// <summary>
        /// OnTroopSpawned compares the tracked count against this with equality, not greater-than.
        /// </summary>
        [DisplayableParameter("MaxSummons")]
        public int MaxSpawnedUnit { get; set; }
        /// <summary>
        /// Seconds, converted to ConstantTime per spawned unit; the constructor defaults it to 900.
        /// </summary>
        public float SpawnedUnitLifetime { get; set; }

        #region Increment

        [DisplayableParameter("KuhlahnSpecialRange")]
        public float SpecialAttackRange { get; set; }

        /// <summary>
        /// When a new target arrives with this many curses active, AddCurse evicts the curse with
        /// the least time left.
        /// </summary>
        public int MaximumNumberOfCurses { get; set; }

        [DisplayableParameter("KuhlahnCurseDuration")]
        public float CurseDuration { get; set; }

        public float CurseCooldownDuration { get; set; }

        public float CurseBonusDamage { get; set; }

        public float CurseAttackSpeedReduction { get; set; }

        /// <summary>
        /// Float-seconds view over CurseAnimDurationTime, so both stay in step whichever one is
        /// set.
        /// </summary>
        public float CurseAnimDuration { get { return CurseAnimDurationTime.Seconds; } set { CurseAnimDurationTime = ConstantTime.FromSeconds(value); } }

        public float CurseProjectileDelay { get { return CurseProjectileDelayTime.Seconds; } set { CurseProjectileDelayTime = ConstantTime.FromSeconds(value); } }

        public string SpecialAttackCurseColorTable { get; set; }

        [PrePoolAttack(2, 2)]
        public Template CurseVFX { get; set; }
        
        [PrePoolAttack(1, 2)]
        public Template AttackSpecialProjectileVisual { get; set; }

        public float AttackSpecialProjectileSpeed { get; set; }

        [Sound]
        public string SpecialAttackSFX { get; set; }
        #endregion Increment

        #region ISpecialAttack
        public ConstantTime CooldownRemainingTime { get { return coolDownTimer; } }

        [DoNotSerialize]
        public List<CurseEffect> CurrentCurses { get; set; }

        [DoNotSerialize]
        public ConstantTime CurseProjectileDelayTime { get; set; }

        [DoNotSerialize]
        public ConstantTime CurseAnimDurationTime { get; set; }
        #endregion ISpecialAttack

        #region IAnimatedHero
        public event Action DoVisualSpecialAttackEvent
        {
            add { doVisualSpecialAttackEvent += value; }
            remove { doVisualSpecialAttackEvent -= value; }
        }
        #endregion IAnimatedHero
        #region Ai.Action.ICurser
        GameObject ICurser.GameObject { get { return GameObject; } }
        #endregion Ai.Action.ICurser

        [DoNotSerialize]
        public List<SpawnedUnitWithLifetime> SpawnedTroops { get; private set; }

        /// <summary>
        /// Pairs a summoned unit with its remaining lifetime, which OnConstantUpdate counts down.
        /// </summary>
        public class SpawnedUnitWithLifetime
        {
            public GameObject SpawnedUnit { get; set; }
            public ConstantTime Lifetime { get; set; }

            public SpawnedUnitWithLifetime(GameObject unit, ConstantTime lifetime)
            {
                this.SpawnedUnit = unit;
                this.Lifetime = lifetime;
            }
        }

        #region Init
        public HeroSkeletonPrinceComponent()
        {
            MaxSpawnedUnit = 1;
            SpawnedUnitLifetime = 900;

            MaximumNumberOfCurses = 1;
            CurrentCurses = new List<CurseEffect>();
            SpawnedTroops = new List<SpawnedUnitWithLifetime>();

            DoExhaustiveLongRangePlacementAnalysis = true;
        }

        public override void OnStart()
        {
            base.OnStart();

            reinforcementSpell = GetComponent<ReinforcementSpellComponent>();
            reinforcementSpell.OnTroopSpawned += OnTroopSpawned;

            // If the name is empty or the scene has no ColorTableComposer, the table stays null
            // and curses apply no colour change.
            if(curseColorTable == null || curseColorTable.Name != SpecialAttackCurseColorTable)
            {
                curseColorTable = null;
                if (!string.IsNullOrEmpty(SpecialAttackCurseColorTable))
                    if(Scene.ColorTableComposer != null)
                        curseColorTable = Scene.ColorTableComposer.GetColorTableFromFile(SpecialAttackCurseColorTable);
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if(coolDownTimer > ConstantTime.Zero)
                coolDownTimer -= Scene.ConstantDeltaTime;

            // Iterates backward because RemoveCurse deletes from CurrentCurses during the loop.
            for (int i = CurrentCurses.Count - 1; i >= 0; i--)
            {
                CurseEffect curse = CurrentCurses[i];
                // TimeLeft is nullable, but curses created by AddCurse always receive
                // CurseDuration, so the subtraction has a value here.
                curse.TimeLeft = curse.TimeLeft - Scene.ConstantDeltaTime;
                if (curse.TimeLeft <= ConstantTime.Zero)
                {
                    RemoveCurse(CurrentCurses[i]);
                }
            }

            //Extra prevention for summons to not play die/despawn anim at the end of battle-scene.
            if(attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.Results)
                for (int i = SpawnedTroops.Count - 1; i >= 0 ; --i)
                {
                    // Skipped during the Results phase, so summons stop ageing there; iterating
                    // backward keeps indexes valid if the death handler removes the current entry
                    // during Kill.
                    SpawnedTroops[i].Lifetime -= Scene.ConstantDeltaTime;
                    if(SpawnedTroops[i].Lifetime <= ConstantTime.Zero)
                    {
                        SpawnedTroops[i].SpawnedUnit.GetComponent<HealthComponent>().Kill();
                    }
                }
        }

        public override void OnStop()
        {
            base.OnStop();

            reinforcementSpell.OnTroopSpawned -= OnTroopSpawned;

            // Unsubscribes before clearing; a later death would otherwise reach the handler,
            // FindIndex would return -1, and RemoveAt(-1) throws.
            foreach (var unit in SpawnedTroops.Select(x => x.SpawnedUnit))
            {
                unit.GetComponent<HealthComponent>().OnDeathEvent -= HeroSkeletonPrinceComponent_OnDeathEvent;
            }
            SpawnedTroops.Clear();

            // Backward because RemoveCurse removes from the list; each call also unsubscribes the
            // death handler and reverts the effect.
            for (int i = CurrentCurses.Count - 1; i >= 0; i--)
            {
                RemoveCurse(CurrentCurses[i]);
            }
            curseColorTable = null;
        }

        #endregion Init

        #region HeroSkeletonPrince Methods

        #region IAttacker

        public override void DoAttackAlt(AttackTarget target)
        {
            // Spawned units come back through the OnTroopSpawned subscription rather than a return
            // value.
            reinforcementSpell.SpawnTroops();
        }

        #endregion IAttacker

        /// <summary>
        /// With MaxSpawnedUnit 1 and one summon alive, a new spawn kills the front (earliest
        /// tracked) unit and still adds the new entry; the killed one leaves the list only through
        /// the death handler. The summon also copies this hero's IsDefensive.
        /// </summary>
        private void OnTroopSpawned(object sender, GameObject e)
        {
            if (SpawnedTroops.Count == MaxSpawnedUnit)
            {
                SpawnedTroops.First().SpawnedUnit.GetComponent<HealthComponent>().Kill();
            }
            e.GetComponent<HealthComponent>().OnDeathEvent += HeroSkeletonPrinceComponent_OnDeathEvent;

            e.GetComponent<SoldierComponent>().IsDefensive = IsDefensive;

            SpawnedTroops.Add(new SpawnedUnitWithLifetime(e, ConstantTime.FromSeconds(SpawnedUnitLifetime)));
        }

        /// <summary>
        /// Unsubscribes from the dead unit and removes its entry, matched by GameObject.
        /// </summary>
        private void HeroSkeletonPrinceComponent_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            e.DeadGo.GetComponent<HealthComponent>().OnDeathEvent -= HeroSkeletonPrinceComponent_OnDeathEvent;
            SpawnedTroops.RemoveAt(SpawnedTroops.FindIndex(x => x.SpawnedUnit == e.DeadGo));
        }

        #region ISpecialAttack
        /// <summary>
        /// Only starts the cooldown and feedback; the projectile and the curse itself come from
        /// CastCurse.
        /// </summary>
        public void StartCurse()
        {
            coolDownTimer = ConstantTime.FromSeconds(CurseCooldownDuration);

            if (!Scene.Headless)
            {
                if (!string.IsNullOrEmpty(SpecialAttackSFX))
                    VoxManager.PlaySound(SpecialAttackSFX, GameObject.WorldPosition);

                if (doVisualSpecialAttackEvent != null)
                    doVisualSpecialAttackEvent();
            }
        }

        public void CastCurse(AttackTarget target)
        {
            // Without a projectile manager or visual nothing is thrown, and since AddCurse is
            // reached only through projectile destruction, no curse is applied.
            if (projectileManager != null && AttackSpecialProjectileVisual != null)
            {
                Vector3 attackHeightStartPos = GameObject.WorldPosition + AttackProjectileSpawnHeightOffset * Vector3.Up;
                // The visual starts at AttackProjectileSpawnLocation if set. Flight time is
                // measured from the offset hero position: a distance of 12 at speed 6 gives 2 s.
                Vector3 end = AttackProjectileSpawnLocation != null ? AttackProjectileSpawnLocation.WorldPosition : attackHeightStartPos;

                projectileManager.ThrowProjectile(new CurseProjectile(GameObject, end, target, AttackSpecialProjectileVisual, ConstantTime.FromSeconds(target.Position.Distance(attackHeightStartPos) / AttackSpecialProjectileSpeed)));
            }
        }

        public void AddCurse(AttackTarget target)
        {
            // Targets are matched by GameObject, so recasting on a cursed target only resets its
            // duration and stacks no second effect.
            CurseEffect curse = CurrentCurses.FirstOrDefault(x => x.Target.GameObject == target.GameObject);
            if (curse != null)
            {
                curse.TimeLeft = ConstantTime.FromSeconds(CurseDuration);
            }
            else if (CurrentCurses.Count == MaximumNumberOfCurses)
            {
                // Eviction example: max 1, A cursed with 3 s left, new target B; A is removed,
                // then B is created below. The cast to Time needs TimeLeft to have a value.
                var firstcurse = MoreLinq.MinBy(CurrentCurses, x => (Time)x.TimeLeft.Value);

                //This curse has the least time left. Replace with the new one.
                RemoveCurse(firstcurse);
            }

            if(curse == null)
            {
                curse = new CurseEffect(target, CurseBonusDamage, CurseAttackSpeedReduction, curseColorTable, CurseVFX, ConstantTime.FromSeconds(CurseDuration));
                // Subscribing lets a dying target drop its curse at once instead of waiting for
                // the timer.
                curse.Target.HealthComp.OnDeathEvent += HealthComp_OnDeathEvent;
                curse.StartCurse();

                CurrentCurses.Add(curse);
            }
        }

        /// <summary>
        /// FirstOrDefault may return null; RemoveCurse ignores null.
        /// </summary>
        private void HealthComp_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            RemoveCurse(CurrentCurses.FirstOrDefault(x => x.Target.GameObject == e.DeadGo));
        }

        /// <summary>
        /// Unsubscribes, reverts the effect, then removes from the list, keeping the subscription
        /// count matched with AddCurse.
        /// </summary>
        private void RemoveCurse(CurseEffect curseToRemove)
        {
            if(curseToRemove != null)
            {
                curseToRemove.Target.HealthComp.OnDeathEvent -= HealthComp_OnDeathEvent;
                curseToRemove.EndCurse();
                CurrentCurses.Remove(curseToRemove);
            }
        }

        #endregion ISpecialAttack

        #endregion
    }

    /// <summary>
    /// Applies modifiers in StartCurse and removes the same values in EndCurse, so DamageBonus and
    /// SpeedReduction must not change between the two calls.
    /// </summary>
    class CurseEffect
    {
        IColorTable curseColorTable;
        List<uint> colorValueIds;
        Template curseVFXTemplate;
        GameObject curseVFXGO;

        public AttackTarget Target { get; private set; }

        public float DamageBonus { get; private set; }
        public float SpeedReduction { get; private set; }
        /// <summary>
        /// Nullable; StartCurse reads TimeLeft.Value when a colour table is set, which requires a
        /// duration.
        /// </summary>
        public ConstantTime? TimeLeft { get; set; }
        public bool BlockSpecialAttack { get; private set; }

        public CurseEffect(AttackTarget target, float damageBonus, float speedReduction, IColorTable curseColorTable, Template curseVFX, ConstantTime? duration = null, bool blockSpecialAttack = false)
        {
            Target = target;
            DamageBonus = damageBonus;
            SpeedReduction = speedReduction;
            this.curseColorTable = curseColorTable;
            curseVFXTemplate = curseVFX;

            TimeLeft = duration;
            BlockSpecialAttack = blockSpecialAttack;
        }

        public void StartCurse()
        {
            //Apply damage bonus
            Target.HealthComp.DamageModifiers.AddModifier(DamageModifier.Curse, DamageBonus);

            //Apply attack speed reduction
            Target.GameObject.Components.Where(c => c is ISlowDown).ForEach(x => (x as ISlowDown).SlowDown(SpeedModifier.Curse, SpeedReduction, null));

            // Colour tables and VFX are visual only and are skipped headless, while damage and
            // slow always apply.
            if(!Target.GameObject.Scene.Headless)
            {
                //Apply curse color table and overlay
                if (curseColorTable != null)
                    colorValueIds = ColorTableHandlerComponent.PushColorTableRecursively(Target.GameObject, curseColorTable, (Time)TimeLeft.Value, ColorTableHandlerComponent.TransitionType.Smooth);

                if(curseVFXTemplate != null)
                    curseVFXGO = Target.GameObject.AddGameObject(curseVFXTemplate, Target.Position);
            }

            // Only effects built with blockSpecialAttack set touch the soldier; EndCurse restores
            // it under the same test.
            if (BlockSpecialAttack && Target.IsSoldier)
                Target.Soldier.CanUseSpecialAttack = false;
        }

        public void EndCurse()
        {
            //Remove damage bonus
            Target.HealthComp.DamageModifiers.RemoveModifier(DamageModifier.Curse, DamageBonus);

            //Remove attack speed reduction
            Target.GameObject.Components.Where(c => c is ISlowDown).ForEach(x => (x as ISlowDown).EndSlowDown(SpeedModifier.Curse, SpeedReduction));

            if (!Target.GameObject.Scene.Headless)
            {
                //Remove curse color table and overlay
                if(!(TimeLeft <= ConstantTime.Zero))
                {
                    // The enclosing !(TimeLeft <= Zero) is true when time remains or TimeLeft is
                    // null (a lifted comparison with null is false). Tables are removed explicitly
                    // only when the curse ends early, since they were pushed with the curse's
                    // duration.
                    if (curseColorTable != null && colorValueIds != null)
                        ColorTableHandlerComponent.RemoveColorTableRecursively(Target.GameObject, colorValueIds);
                }

                if(curseVFXGO != null)
                {
                    // Prefers a graceful end trigger and destroys outright only when none exists;
                    // nulling the reference stops a repeat.
                    IVfxEndTrigger endtrigger = curseVFXGO.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                    if (endtrigger != null)
                        endtrigger.TriggerEnd();

                    else
                        curseVFXGO.Destroy();

                    curseVFXGO = null;
                }
            }

            if (BlockSpecialAttack && Target.IsSoldier)
                Target.Soldier.CanUseSpecialAttack = true;
        }
    }

    /// <summary>
    /// Runs two clocks: UpdateVisual moves the visual by frame Time, while UpdateLogic counts
    /// ConstantTime that decides destruction. DestroyProjectile then applies the curse through the
    /// shooter's component.
    /// </summary>
    class CurseProjectile : ProjectileManagerComponent.Projectile
    {
        private readonly Vector3 visualStart;
        private readonly Vector3 end;
        private readonly Time totalFlightDuration;

        private readonly AttackTarget target;

        private readonly ObjectTrackerComponent objectTracker;
        private readonly HeroSkeletonPrinceComponent skeletonPrince;

        private Time visualTimeLeft;

        private ConstantTime logicTimeLeft;

        public CurseProjectile(GameObject shooter, Vector3 visualStart, AttackTarget target, Template visual, ConstantTime flightDuration) :
            base(shooter, visualStart, visual)
        {
            this.visualStart = visualStart;

            this.target = target;
            // The end point is captured once, so the visual flies to where the target was at
            // launch.
            this.end = target.Position;

            this.logicTimeLeft = flightDuration;
            this.totalFlightDuration = this.visualTimeLeft = (Time)flightDuration;

            // Null if the shooter lacks this component, in which case destruction applies no
            // curse.
            skeletonPrince = shooter.GetComponent<HeroSkeletonPrinceComponent>();
            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();

            Vector3 direction = target.Position - visualStart;
            // Skips orienting when the direction length is 0.1 or less, so a near-zero vector is
            // never normalized.
            if(VisualObject != null && direction.LengthSq > 0.01f)
                VisualObject.WorldRotation = Quaternion.FromToRotation(Vector3.Front, direction.GetNormalized());
        }

        public override void UpdateVisual(Time deltaTime)
        {
            if (VisualObject != null)
            {
                visualTimeLeft -= deltaTime;

                if (visualTimeLeft <= Time.Zero)
                    visualTimeLeft = Time.Zero;

                // With a 2 s flight and 0.5 s left the visual sits 75% of the way; a zero-length
                // flight jumps straight to the end.
                float percentage = totalFlightDuration.Milliseconds > 1e-6f ? (1.0f - visualTimeLeft / totalFlightDuration) : 1f;
                VisualObject.WorldPosition = Vector3.Lerp(visualStart, end, percentage);
            }
        }

        public override void UpdateLogic(ConstantTime deltaTime)
        {
            logicTimeLeft -= deltaTime;

            // Clamped at zero so ShouldBeDestroyed stays true once reached.
            if (logicTimeLeft <= ConstantTime.Zero)
                logicTimeLeft = ConstantTime.Zero;
        }

        public override bool ShouldBeDestroyed()
        {
            return logicTimeLeft <= ConstantTime.Zero;
        }

        public override void DestroyProjectile()
        {
            if (VisualObject != null)
            {
                var endTrigger = VisualObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (endTrigger != null)
                    endTrigger.TriggerEnd();
                
                else
                    VisualObject.Destroy();

                VisualObject = null;
            }

            // Applying the curse here ties it to the projectile's logic timer, not to the visual's
            // arrival.
            if (skeletonPrince != null)
                skeletonPrince.AddCurse(target);
        }
    }
}
