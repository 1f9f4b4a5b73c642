/*
 * Runs a dragon spell that sweeps a thin strip across a box centred on the object and hits every
 * soldier and building the strip passes over. Fire hits do instant damage, add a burn and apply a
 * colour tint; ice hits freeze the target. Peasants inside the strip are killed on every tick.
 * OnStart resets the state, spawns the effect and sound, caches the tracker and population from
 * the gameplay object, and computes the box. OnConstantUpdate then steps a Waiting → Damaging →
 * Ending state machine, once per phase. Each entry in StartingDamageDelays is one phase, and
 * OnUpdate only copies the post-effect value while its transition runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Spells/Dragon Spell", false), KeepInHeadlessMode(true)]
    class DragonSpellComponent : SpellComponent
    {
        /// <summary>
        /// Units already hit in the current phase, so a unit the strip covers over several ticks is
        /// damaged only once. Each entry has OnSoldierDeath subscribed to its health. The list is
        /// cleared between phases and in OnStop.
        /// </summary>
        List<GameObject> damagedUnits = new List<GameObject>();

        /// <summary>
        /// Time spent in the current state. It is reset to zero on entering Damaging and on going
        /// back to Waiting, so the sweep formulas see 0..FullAreaCoveringTime.
        /// </summary>
        ConstantTime timer = ConstantTime.Zero;
        State state = State.Waiting;

        /// <summary>
        /// Drops a dead unit from damagedUnits and detaches this handler, so OnStop does not later
        /// try to unsubscribe from it.
        /// </summary>
        void OnSoldierDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            HealthComponent health = args.DeadGo.GetComponent<HealthComponent>();
            health.OnDeathEvent -= OnSoldierDeath;
            damagedUnits.Remove(args.DeadGo);
        }

        enum State
        {
            Waiting,
            Damaging,
            Ending,
        }

        public enum DamageType
        {
            Fire,
            Ice,
        }

        /// <summary>
        /// Width along world X (X) and depth along world Z (Y) of the box the sweep covers.
        /// </summary>
        Vector2 damageAreaSize;
        [DisplayableParameter("EffectAreaXY")]
        public Vector2 DamageAreaSize
        {
            get { return damageAreaSize; }
            // Recomputes the box from the current world position whenever the size changes.
            // OnStart recomputes it again, because the object may have moved since.
            set
            {
                damageAreaSize = value;
                CalculateDamageArea();
            }
        }
        public GameObject dragonVfx;


        [PrePoolAttack(1, 1)]
        public Template DragonEffectTemplate { get; set; }

     [Sound]
      public string DragonEffectSfx { get; set; }

      [Sound]
      public string DragonFirebreathSfx { get; set; }

      [DisplayableParameter("InstantDamage")]
      public float InitialDamage { get; set; }
        public float BurnDamage { get; set; }
        public float BurnDamageFrequency { get; set; }

        [DisplayableParameter("BurnDuration")]
      public float BurnTime{ get; set; }

      [DisplayableParameter("BurnDamage")]
      public float BurnDamagePerSecond { get; set; }

        [PassCheckSum, FileName("All", "*.*")]
      public string BurnColorTable{ get { return burnColorTable != null? burnColorTable.Name : string.Empty; }
            set
            {
                if (burnColorTable == null || burnColorTable.Name != value)
                {
                    burnColorTable = null;
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (Scene.ColorTableComposer != null)
                        {
                            burnColorTable = Scene.ColorTableComposer.GetColorTableFromFile(value);
                        }
                    }
                }
            }
        }

        public IColorTable burnColorTable;
        /// <summary>
        /// One sweep direction per phase. True, a null list or a missing entry sweeps from the
        /// box's max X toward its min X; false sweeps from min X to max X.
        /// </summary>
        public List<bool> DamageDirection{ get; set; }
           
        /// <summary>
        /// One delay per phase, and the count sets how many phases run. Entry 0 must exist, because
        /// OnStart reads it for ice and the first Waiting state reads it.
        /// </summary>
        public List<ConstantTime> StartingDamageDelays{ get; set; }

      /// <summary>
      /// Time the strip takes to cross the full box width in one phase.
      /// </summary>
      public ConstantTime FullAreaCoveringTime{ get; set; }

      public DamageType Damage{ get; set; }
        Rect damageArea;
           
        /// <summary>
        /// totalDuration is non-zero only for ice: first delay + covering time + freeze. With the
        /// defaults that is 2.5 + 2 + 10 = 14.5 s. For fire it stays zero, so Progress reports 1
        /// and Ending waits only on the fade.
        /// </summary>
        ConstantTime totalTimer, totalDuration;
        ObjectTrackerComponent objectTracker;
        PopulationComponent population;
        ColorTablePostProcess postEffect = null;

        [DisplayableParameter("Duration")]
      public float FreezeDuration{ get; set; }

      /// <summary>
      /// Drives the ColorTablePostProcess amount. When the last phase ends it is replaced by a
      /// transition from its current value down to 0.
      /// </summary>
      public Transition PostEffectTransition{ get; private set; }

      /// <summary>
      /// Index into StartingDamageDelays and DamageDirection for the phase now running.
      /// </summary>
      int currentPhase = 0;

      public DragonSpellComponent()
        {
            FullAreaCoveringTime = ConstantTime.FromSeconds(2.0f);
            StartingDamageDelays = new List<ConstantTime> { ConstantTime.FromSeconds(2.5f) };
            DamageDirection = new List<bool> { true };
            DamageAreaSize = new Vector2(300.0f, 100.0f);
            FreezeDuration = 10.0f;
            PostEffectTransition = new Transition(0.5f, 0.0f, 1.0f);
        }

        public override void OnStart()
        {
            base.OnStart();

            state = State.Waiting;
            timer = ConstantTime.Zero;

            totalTimer = ConstantTime.Zero;
            totalDuration = Damage == DamageType.Ice? StartingDamageDelays[0] + FullAreaCoveringTime + ConstantTime.FromSeconds(FreezeDuration) : ConstantTime.Zero;

            // The visual is spawned only when rendering exists, rotated 90° about Y at the spell's
            // position.
            if (!Scene.Headless && DragonEffectTemplate != null)
                dragonVfx = Scene.Root.AddGameObject(DragonEffectTemplate, GameObject.WorldPosition, Quaternion.FromEulerDeg(new Vector3(0.0f,90.0f, 0.0f)));

            if (!string.IsNullOrEmpty(DragonEffectSfx))
            {
                VoxManager.PlaySound(DragonEffectSfx);
            }

            GameObject gameplay = GameplaySceneExtentions.GetGameplay(Scene);
            this.objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            this.population = gameplay.GetComponent<PopulationComponent>();
            this.postEffect = GetComponent<ColorTablePostProcess>();

            // Restarts the post-effect ramp and the phase count, so a component that starts again
            // begins from the first phase.
            PostEffectTransition.CurrentTime = 0.0f;
            currentPhase = 0;

            CalculateDamageArea();
        }

        void CalculateDamageArea()
        {
            damageArea = GetDamageAreaAt(GameObject.WorldPosition);
        }
        /// <summary>
        /// Builds an axis-aligned rectangle on the XZ plane centred on position. For example,
        /// position (100, 0, 50) with size (300, 100) spans X −50..250 and Z 0..100.
        /// </summary>
        Rect GetDamageAreaAt(Vector3 position)
        {
            return new Rect(new Vector2(position.X - damageAreaSize.X / 2.0f, position.Z - damageAreaSize.Y / 2.0f), new Vector2(position.X + damageAreaSize.X / 2.0f, position.Z + damageAreaSize.Y / 2.0f));
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // Keeping the timer from before this tick lets the strip cover exactly the slice swept
            // since the last tick, so fast movement leaves no gaps.
            ConstantTime previousTimer = timer;
            timer += Scene.ConstantDeltaTime;
            totalTimer += Scene.ConstantDeltaTime;

            // The transition is advanced in the constant-rate update; OnUpdate only reads its
            // value.
            if (!PostEffectTransition.IsDone)
            {
                PostEffectTransition.CurrentTime += Scene.ConstantDeltaTime.Seconds;
            }

            switch (state)
            {
                case State.Waiting:
                    // After this phase's delay the sweep starts from timer zero and the breath
                    // sound plays.
                    if (timer >= StartingDamageDelays[currentPhase])
                    {
                        timer = ConstantTime.Zero;
                        state = State.Damaging;
                        if (!string.IsNullOrEmpty(DragonFirebreathSfx))
                        {
                            VoxManager.PlaySound(DragonFirebreathSfx);
                        }
                    }
                    break;
                case State.Damaging:
                    // Clamping stops the final slice at the box edge, and lets the phase-end check
                    // below fire on this tick.
                    if (timer > FullAreaCoveringTime)
                        timer = FullAreaCoveringTime;

                    Rect currentDamageArea;

                    if (DamageDirection == null || DamageDirection.Count <= currentPhase || DamageDirection[currentPhase])
                    {
                        // Sweeps from max X toward min X. With width 300, T = 2 s, previous 1.0 s
                        // and current 1.1 s, the slice lies 135..150 from the box's left edge.
                        currentDamageArea = new Rect(new Vector2(damageArea.X + (1 - timer / FullAreaCoveringTime) * (DamageAreaSize.X), damageArea.Y),
                            new Vector2(damageArea.X + (1 - previousTimer / FullAreaCoveringTime) * (DamageAreaSize.X), damageArea.YMax));
                    }
                    else
                    {
                        // Mirror of the case above: the slice advances from min X toward max X as
                        // the timer grows.
                        currentDamageArea = new Rect(new Vector2(damageArea.X + (timer / FullAreaCoveringTime) * (DamageAreaSize.X), damageArea.Y),
                            new Vector2(damageArea.X + (previousTimer / FullAreaCoveringTime) * (DamageAreaSize.X), damageArea.YMax));
                    }

                    // Non-deployed soldiers are excluded, so only units on the field are hit.
                    List<GameObject> soldiers = objectTracker.GetAll(TrackedObject.AllSoldiers, currentDamageArea, ObjectTrackerComponent.ExcludeFilter.NonDeployed).ToList();

                    foreach (GameObject unit in soldiers)
                    {
                        // Units already hit this phase, units without health, and dead units are
                        // skipped.
                        if (!damagedUnits.Contains(unit))
                        {
                            HealthComponent health = unit.GetComponent<HealthComponent>();
                            if (health != null && health.Alive)
                            {
                                damagedUnits.Add(unit);
                                // Subscribing here lets a unit that dies from this hit, or later,
                                // remove itself from damagedUnits.
                                health.OnDeathEvent += OnSoldierDeath;

                                if (Damage == DamageType.Fire)
                                {
                                    var burnDamage = new HealthComponent.BurnDamage();
                                    burnDamage.Damage = BurnDamage;
                                    burnDamage.BurnFrequency = ConstantTime.FromSeconds(BurnDamageFrequency);
                                    burnDamage.BurnTime = ConstantTime.FromSeconds(BurnTime);
                                    burnDamage.InflictorIsDefensive = false;
                                    // Fire deals InitialDamage at once and attaches a burn of
                                    // BurnDamage every BurnDamageFrequency seconds for BurnTime
                                    // seconds.
                                    health.Damage(InitialDamage, false, DamageOrigin.Card, null, burnDamage);
                                    ColorTableHandlerComponent colorTableHandler = unit.GetComponent<ColorTableHandlerComponent>();
                                    if (colorTableHandler != null && burnColorTable != null)
                                    {
                                        // The tint lasts as long as the burn.
                                        colorTableHandler.PushColorTable(burnColorTable, Time.FromSeconds(BurnTime), ColorTableHandlerComponent.TransitionType.Smooth);
                                    }
                                }
                                else if (Damage == DamageType.Ice)
                                {
                                    // Ice freezes soldiers for FreezeDuration and does no direct
                                    // damage.
                                    SoldierComponent soldier = unit.GetComponent<SoldierComponent>();
                                    if (soldier != null)
                                        soldier.Freeze(FreezeDuration, burnColorTable);
                                }
                            }
                        }
                    }

                    // Buildings get the same once-per-phase handling, but without the non-deployed
                    // filter.
                    List<GameObject> buildings = objectTracker.GetAll(TrackedObject.AllBuildings, currentDamageArea).ToList();

                    foreach (GameObject unit in buildings)
                    {
                        if (!damagedUnits.Contains(unit))
                        {
                            HealthComponent health = unit.GetComponent<HealthComponent>();
                            if (health != null && health.Alive)
                            {
                                damagedUnits.Add(unit);
                                health.OnDeathEvent += OnSoldierDeath;

                                if (Damage == DamageType.Fire)
                                {
                                    var burnDamage = new HealthComponent.BurnDamage();
                                    burnDamage.Damage = BurnDamage;
                                    burnDamage.BurnFrequency = ConstantTime.FromSeconds(BurnDamageFrequency);
                                    burnDamage.BurnTime = ConstantTime.FromSeconds(BurnTime);
                                    burnDamage.InflictorIsDefensive = false;
                                    health.Damage(InitialDamage, false, DamageOrigin.Card, null, burnDamage);
                                    
                                    if (burnColorTable != null)
                                    {
                                        // Unlike soldiers, the tint is applied through the static
                                        // recursive helper on the building object rather than a
                                        // handler looked up on the unit.
                                        ColorTableHandlerComponent.PushColorTableRecursively(unit, burnColorTable, Time.FromSeconds(BurnTime), ColorTableHandlerComponent.TransitionType.Smooth);
                                    }
                                }
                                else if (Damage == DamageType.Ice)
                                {
                                    BuildingComponent building = unit.GetComponent<BuildingComponent>();
                                    if (building != null)
                                        building.Freeze(FreezeDuration, burnColorTable);
                                }
                            }
                        }
                    }

                    // Peasants are killed in the current slice on every tick, with no per-phase
                    // bookkeeping.
                    if (population != null)
                        population.KillPeasants(currentDamageArea);

                    // At the end of a sweep, either move to the next phase or fade out. Clearing
                    // damagedUnits lets the same units be hit again in the next phase.
                    if (timer >= FullAreaCoveringTime)
                    {
                        currentPhase++;
                        if (StartingDamageDelays.Count > currentPhase)
                        {
                            timer = ConstantTime.Zero;
                            state = State.Waiting;
                            damagedUnits.Clear();
                        }
                        else
                        {
                            // Continues from the current time and value and heads to 0 with linear
                            // smoothing.
                            PostEffectTransition = new Transition(PostEffectTransition.CurrentTime, PostEffectTransition.Value, 0.0f, Transition.Smoothing.Linear, Transition.Smoothing.Linear, 0.5f);
                            state = State.Ending;
                        }
                    }
                    break;
                case State.Ending:
                    // Waits for the fade to finish and, for ice, for the freeze period covered by
                    // totalDuration.
                    if (PostEffectTransition.IsDone && totalTimer >= totalDuration)
                    {
                        if (postEffect != null)
                        {
                            // Writes the final value here, because OnUpdate stops writing once the
                            // transition is done.
                            postEffect.Amount = PostEffectTransition.Value;
                        }

                        if (dragonVfx != null)
                        {
                            // Asks the visual's first IVfxEndTrigger component to play its ending,
                            // then drops the reference before the spell destroys itself.
                            IVfxEndTrigger endTrigger = dragonVfx.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                            if (endTrigger != null)
                                endTrigger.TriggerEnd();
                            dragonVfx = null;
                        }

                        GameObject.Destroy();
                    }
                    break;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Headless mode has no post effect to drive.
            if (Scene.Headless)
                return;
            
            if (postEffect != null)
            {
                if (!PostEffectTransition.IsDone)
                {
                    postEffect.Amount = PostEffectTransition.Value;
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            // Detaches the death handler from units still tracked, skipping disposed ones, so no
            // subscription outlives the spell.
            foreach (GameObject go in damagedUnits)
            {
                if (!go.IsDisposed())
                {
                    HealthComponent health = go.GetComponent<HealthComponent>();
                    if (health != null)
                        health.OnDeathEvent -= OnSoldierDeath;
                }
            }

            damagedUnits.Clear();
        }

        public override float Progress
        {
            get
            {
                // Reports elapsed ice time over totalDuration, clamped; 7.25 s of 14.5 s gives
                // 0.5. Fire always reports 1.
                return totalDuration > ConstantTime.Zero ? GameMath.Clamp01(totalTimer / totalDuration) : 1.0f;
            }
        }

        public override void ScalePreview(GameObject preview)
        {
            // The preview is scaled to the box: width on X, depth on Z.
            preview.LocalScale = new Vector3(DamageAreaSize.X, 1.0f, DamageAreaSize.Y);
        }

        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            // Before OnStart the population is not cached, so it is taken from the tracker's
            // object. The whole box is used here, not a sweep slice.
            PopulationComponent population = this.population ?? objectTracker.GetComponent<PopulationComponent>();
            Rect affectedArea = new Rect(castPosition.X - damageAreaSize.X / 2.0f, castPosition.Z - damageAreaSize.Y / 2.0f, damageAreaSize.X, damageAreaSize.Y);

            return objectTracker.GetAll(TrackedObject.AllBuildings, affectedArea)
                .Concat(objectTracker.GetAll(TrackedObject.AllSoldiers, affectedArea, ObjectTrackerComponent.ExcludeFilter.NonDeployed))
                .Concat(population != null? population.GetPeasants(affectedArea) : Enumerable.Empty<GameObject>());
        }

        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // The cast is allowed only when the whole box lies on the pathfinding grid.
            Rect damageArea = GetDamageAreaAt(castPosition);

            return pathfinding.IsAreaOnGrid(damageArea);
        }
    }
}
