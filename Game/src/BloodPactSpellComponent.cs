/*
 * Marks attacking soldiers inside a radius when cast, holds them invincible for the spell's
 * duration, then rolls a death chance for each one. Gameplay runs in OnConstantUpdate as a state
 * machine: Initialize gathers soldiers and subscribes to their death events, and SpellOn waits for
 * Duration and then resolves one soldier per tick. SpellOnEnhanced keeps the damage-reduction
 * window open for survivors, and Ending destroys the object. OnUpdate only drives the pulsing
 * overlay and is skipped in headless mode. OnStop undoes whatever is still held: invincibility,
 * death-event handlers, enhanced damage modifiers and the overlay.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Logs;

namespace Game
{
    /// <summary>
    /// A spell that will kill target soldiers with a given chance.
    /// </summary>
    [Component("Game Specific/Spells/Blood Pact", false)]
    [KeepInHeadlessMode(true)]
    class BloodPactSpellComponent : SpellComponent
    {
        /// <summary>
        /// Constant-tick phases, visited in declaration order; SpellOnEnhanced is skipped when the
        /// spell is not enhanced or no soldier survived its roll.
        /// </summary>
        private enum State
        {
            Initialize,
            SpellOn,
            SpellOnEnhanced,
            Ending
        }
        private State state;

        /// <inheritdoc/>
        public BloodPactSpellComponent()
        {
            // With these defaults, pulses shorten from 1 s to 0.1 s over 8 s, and three in four
            // affected soldiers die.
            Radius = 40;
            Duration = 8;
            DeathChance = 0.75f;
            PulseDurationStart = 1;
            PulseDurationEnd = 0.1f;
            PulseColorAdd = new Color(0.25f, 0.07f, 0, 1);
            PulseMultiply = new Vector3(1, 0.28f, 0.2f);
            DamageReduction_Enhanced = 0.1f;
            // Goes through the setter into DamageReductionTimer_Enhanced, so this sets the
            // countdown used by SpellOnEnhanced, here 10 s.
            DamageReductionDuractionSecs_Enhanced = 10;
        }

        /// <summary>
        /// Start spell
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            // Both timers restart at zero: spellTimer runs on the constant clock for gameplay and
            // Progress, and spellVisualTimer runs on the frame clock for the pulses.
            spellTimer = ConstantTime.Zero;
            spellVisualTimer = Time.Zero;

            GameObject root = Scene.GetGameplay();
            objectTracker = root.GetComponent<ObjectTrackerComponent>();
            if (!Scene.Headless)
            {
                // The overlay is only created outside headless mode, so every later use checks it
                // for null; each added soldier gets its own PulsedOverlay from this factory.
                selectionOverlay = new SelectionOverlay(() => new PulsedOverlay(PulseColorAdd, PulseMultiply, PulseDurationStart, 0.1f) { SplitPulses = true });
            }

            if (!Scene.Headless)
            {
                if (CastingVfx != null)
                {
                    Scene.Root.AddGameObject(CastingVfx, GameObject.WorldPosition, null, null, CreateOptions.None);
                }
            }
            // Soldiers are gathered on the first constant tick, not here.
            state = State.Initialize;
        }

        /// <summary>
        /// Updates time dependant stuff depending on the progress of the spell
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.Headless)
                return;

            // Pulse duration is interpolated by elapsed visual time: at 4 s of an 8 s spell t is
            // 0.5, giving 1 + (0.1 - 1) * 0.5 = 0.55 s; after Duration it stays at
            // PulseDurationEnd.
            spellVisualTimer += Scene.DeltaTime;

            if(selectionOverlay != null)
            {
                float newDuration = GameMath.Lerp(PulseDurationStart, PulseDurationEnd, GameMath.Clamp01(spellVisualTimer.Seconds / Duration));
                selectionOverlay.Overlays.ForEach((x) => (x as PulsedOverlay).SetDuration(newDuration));
            }
        }

        /// <summary>
        /// Updates time dependant stuff depending on the progress of the spell
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // Advanced before the switch, so SpellOn compares against a time that includes this
            // tick.
            spellTimer += Scene.ConstantDeltaTime;

            switch (state)
            {
                case State.Initialize:
                    // Uses the same query as GetAffectedObjects, but at the spell object's own
                    // position.
                    var affected = objectTracker.GetAll(TrackedObject.AttackingSoldier, GameObject.WorldPosition, Radius);

                    foreach (GameObject soldierGo in affected)
                    {
                        var health = soldierGo.GetComponent<HealthComponent>();
                        if (health != null)
                        {
                            // Raised as a counter, so it can be lowered again per soldier when the
                            // roll is made or in OnStop; soldiers without a HealthComponent are
                            // never tracked and only get the vfx.
                            health.TemporaryInvincibilityCount += 1;
                            affectedSoldiers.Add(soldierGo);
                            if (selectionOverlay != null)
                                selectionOverlay.Add(soldierGo);
                            // If a tracked soldier dies before its roll, this handler drops it
                            // from affectedSoldiers.
                            health.OnDeathEvent += health_OnDeathEvent;
                        }
                        var vfxHandler = soldierGo.GetComponent<VfxHandlerComponent>();
                        if (vfxHandler != null)
                            vfxHandler.Add(soldierGo.GetComponent<SoldierComponent>().BloodPactVfx, Time.FromSeconds(Duration));
                    }
                    state = State.SpellOn;
                    break;
                case State.SpellOn:
                    // After Duration, one soldier is resolved per constant tick from the front of
                    // the list; with five soldiers, the last roll happens four ticks after the
                    // first.
                    if (spellTimer >= ConstantTime.FromSeconds(Duration) && affectedSoldiers.Count > 0)
                    {
                        // A disposed object gives null here, so it is removed without a roll.
                        var health = affectedSoldiers[0].IsDisposed() ? null : affectedSoldiers[0].GetComponent<HealthComponent>();
                        // Unsubscribed before the damage, since otherwise the kill would fire
                        // health_OnDeathEvent, which removes index 0 itself, and the RemoveAt
                        // below would then drop the next soldier unrolled.
                        if (health != null)
                            health.OnDeathEvent -= health_OnDeathEvent;
                        if (health != null && health.Alive)
                        {
                            // Invincibility is lowered before Damage so that float.MaxValue damage
                            // can kill; a soldier that is already dead skips all of this.
                            health.TemporaryInvincibilityCount -= 1;

                            // With DeathChance 0.75, a roll of 0.6 kills and a roll of 0.8 spares;
                            // only spared soldiers can get the enhanced effect.
                            if (Scene.Commander.Random.NextDouble() < DeathChance)
                            {
                                health.Damage(float.MaxValue, false, DamageOrigin.Card, affectedSoldiers[0].WorldPosition);
                            }
                            else if (IsEnhanced)
                            {
                                // Enhance mode success
                                AddEnhancedEffect(affectedSoldiers[0]);
                                affectedSoldiersEnhanced.Add(affectedSoldiers[0]);
                            }
                        }
                        affectedSoldiers.RemoveAt(0);
                    }
                    else if(affectedSoldiers.Count == 0 )
                    {
                        // Reached once every soldier has been resolved or removed; survivors under
                        // the enhanced effect keep the spell alive until the damage-reduction
                        // countdown ends.
                        if (!IsEnhanced || affectedSoldiersEnhanced.Count == 0)
                        {
                            state = State.Ending;
                        }
                        else
                        {
                            state = State.SpellOnEnhanced;
                        }
                    }
                    break;
                case State.SpellOnEnhanced:
                    // Checked before the decrement, so Ending is entered on the tick after the
                    // timer reaches zero; with 10 s remaining, that is about 10 s plus one tick.
                    if (DamageReductionTimer_Enhanced <= ConstantTime.Zero)
                    {
                        state = State.Ending;
                    }
                    DamageReductionTimer_Enhanced -= Scene.ConstantDeltaTime;
                    break;
                case State.Ending:
                    // Enhanced modifiers and leftover invincibility are released in OnStop, not
                    // here.
                    GameObject.Destroy();
                    break;
            }
        }

        /// <summary>
        /// Unsubscribes itself and drops the dead soldier, so SpellOn never rolls for it.
        /// </summary>
        void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            (sender as HealthComponent).OnDeathEvent -= health_OnDeathEvent;
            affectedSoldiers.Remove(e.DeadGo);
        }

        /// <summary>
        /// Removes the modifier and handler from a soldier that dies during the enhanced window, so
        /// OnStop does not visit it again.
        /// </summary>
        void healthEnhanced_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            RemoveEnhancedEffect(e.DeadGo);
            affectedSoldiersEnhanced.Remove(e.DeadGo);
        }

        /// <summary>
        /// End of spell
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            // Soldiers still in this list never had their roll, so their invincibility count and
            // death handler are released here.
            foreach (var soldier in affectedSoldiers)
            {
                if (!soldier.IsDisposed())
                {
                    var health = soldier.GetComponent<HealthComponent>();
                    if (health != null)
                    {
                        health.OnDeathEvent -= health_OnDeathEvent;
                        health.TemporaryInvincibilityCount -= 1;
                    }
                }
            }
            affectedSoldiers.Clear();

            // Survivors lose the damage modifier and the enhanced death handler through
            // RemoveEnhancedEffect.
            foreach (var soldier in affectedSoldiersEnhanced)
            {
                RemoveEnhancedEffect(soldier);
            }
            affectedSoldiersEnhanced.Clear();

            if (selectionOverlay != null)
            {
                selectionOverlay.Clear();
                selectionOverlay = null;
            }
        }

        /// <summary>
        /// Current spell progress
        /// </summary>
        public override float Progress
        {
            get
            {
                // Constant-clock progress: 2 s into an 8 s spell gives 0.25, and it stays capped
                // at 1 while soldiers are being resolved.
                return GameMath.Clamp01(spellTimer.Seconds / Duration);
            }
        }

        /// <summary>
        /// How preview will be scaled
        /// </summary>
        /// <param name="preview"></param>
        public override void ScalePreview(GameObject preview)
        {
            // The preview is scaled by Radius on X and Z, keeping Y at 1.
            preview.LocalScale = new Vector3(Radius, 1.0f, Radius);
        }

        /// <summary>
        /// Return list of soldiers affected by spell
        /// </summary>
        /// <param name="castPosition"></param>
        /// <param name="objectTracker"></param>
        /// <returns></returns>
        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            return objectTracker.GetAll(TrackedObject.AttackingSoldier, castPosition, Radius);
        }

        /// <summary>
        /// Whether a spell can be casted at a given position
        /// </summary>
        /// <param name="castPosition"></param>
        /// <param name="objectTracker"></param>
        /// <param name="pathfinding"></param>
        /// <returns></returns>
        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // Validity depends only on pathfinding range around the cast position, not on whether
            // any soldiers are present.
            return pathfinding.IsInRange(castPosition, Radius, null);
        }

        #region Enhanced


        /// <summary>
        /// Runs for a spared soldier in enhanced mode; the vfx lasts for the remaining countdown,
        /// which is still full here because it only decreases in SpellOnEnhanced.
        /// </summary>
        protected void AddEnhancedEffect(GameObject soldier)
        {
            if (soldier == null || soldier.IsDisposed()) return;
            HealthComponent health = soldier.GetComponent<HealthComponent>();

            if (health != null && health.Alive)
            {
                health.OnDeathEvent += healthEnhanced_OnDeathEvent;
                health.DamageModifiers.AddModifier(DamageModifier.BloodPactEnhanced, DamageReduction_Enhanced);
                VfxHandlerComponent vfxHandler = soldier.GetComponent<VfxHandlerComponent>();
                if (vfxHandler != null)
                    vfxHandler.Add(soldier.GetComponent<SoldierComponent>().BloodPactVfx, (Time)DamageReductionTimer_Enhanced);
            }
        }

        /// <summary>
        /// Reverses AddEnhancedEffect using the same modifier kind and value.
        /// </summary>
        protected void RemoveEnhancedEffect(GameObject soldier)
        {
            if (soldier == null || soldier.IsDisposed()) return;

            HealthComponent health = soldier.GetComponent<HealthComponent>();
            if (health != null)
            {
                health.OnDeathEvent -= healthEnhanced_OnDeathEvent;
                health.DamageModifiers.RemoveModifier(DamageModifier.BloodPactEnhanced, DamageReduction_Enhanced);
            }
        }

        public float DamageReduction_Enhanced { get; set; }
        /// <summary>
        /// Once SpellOnEnhanced has started, this reads back the remaining countdown, not the
        /// configured value.
        /// </summary>
        public float DamageReductionDuractionSecs_Enhanced
        {
            get
            {
                return DamageReductionTimer_Enhanced.Seconds;
            }
            set
            {
                DamageReductionTimer_Enhanced = ConstantTime.FromSeconds(value);
            }
        }
        /// <summary>
        /// A single countdown shared by every survivor; OnStart does not reset it.
        /// </summary>
        private ConstantTime DamageReductionTimer_Enhanced;

        #endregion

        // Radius of spell effect
        [DisplayableParameter("EffectArea")]
        [Radius]
        public float Radius { get; set; }

        // Spell duration
        [DisplayableParameter("Duration")]
        public float Duration { get; set; }

        /// <summary>
        /// Chance that a soldier will die
        /// </summary>
        public float DeathChance { get; set; }

        /// <summary>
        /// Pulse duration at the start of spell
        /// </summary>
        public float PulseDurationStart { get; set; }

        /// <summary>
        /// Pulse duration at the end of spell
        /// </summary>
        public float PulseDurationEnd { get; set; }

        /// <summary>
        /// Color that will be added to affected soldiers
        /// </summary>
        public Color PulseColorAdd { get; set; }

        /// <summary>
        /// Color that will multiplied affected soldiers
        /// </summary>
        public Vector3 PulseMultiply { get; set; }

        /// <summary>
        /// Vfx that will play when casting.
        /// </summary>
        [PrePoolAttack(1, 2)]
        public Template CastingVfx { get; set; }

        /// <summary>
        /// Time from spell start
        /// </summary>
        private ConstantTime spellTimer;

        /// <summary>
        /// Visual time from spell start.
        /// </summary>
        private Time spellVisualTimer;

        /// <summary>
        /// Affected soldiers
        /// </summary>
        private readonly List<GameObject> affectedSoldiers = new List<GameObject>();

        /// <summary>
        /// Enhanced module - Remaining affected soldiers 
        /// </summary>
        private readonly List<GameObject> affectedSoldiersEnhanced = new List<GameObject>();

        /// <summary>
        /// Object tracker
        /// </summary>
        private ObjectTrackerComponent objectTracker;

        /// <summary>
        /// Overlay component spot affected soldiers
        /// </summary>
        private SelectionOverlay selectionOverlay;

        [DisplayableParameter("SurvivalChance")]
        public int PercentInfo { get; set; }
    }
}
