/*
 * Casts an area spell in stages, driven from OnConstantUpdate by a state field and a countdown.
 * After a start delay it spawns the casting effects. It then spawns the wyvern effect and fades in
 * a colour post effect, and after a second delay it ends the wyvern effect. Next it collects
 * attacking soldiers inside Radius, deals instant damage and applies acid visuals. It then damages
 * them repeatedly by a share of their current health until the acid duration runs out or no target
 * is left. Deaths remove targets through a subscribed handler, and OnStop undoes any sounds,
 * subscriptions and post effect still held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Spells/Wyvern Spell")]
    [KeepInHeadlessMode]
    class WyvernSpellComponent : DefensiveSpellComponent
    {
        private enum State
        {
            Wait,
            WyvernStart,
            WyvernAttack,
            WyvernFinish,
            InitializeAcid,
            AcidActive,
            Ending,
        }

        GameObject wyvernVfx = null;
        SoundEmitter effectEmitter;
        ObjectTrackerComponent objectTracker;
        ConstantTime damageInterval;
        SoundEmitter castingEmitter = null;
        /// <summary>
        /// Stays in Wait until SpellAction moves it on. OnStart calls SpellAction right away, so
        /// every later stage follows from there.
        /// </summary>
        State state = State.Wait;
        ConstantTime spellTimer;
        ConstantTime damageTimer;
        SelectionOverlay selectionOverlay;
        ColorTablePostProcess postEffect = null;
        /// <summary>
        /// Counts down every constant update in every state; only the start and finish stages read
        /// it.
        /// </summary>
        ConstantTime WyvernTimer = ConstantTime.Zero;

        /// <summary>
        /// Targets caught when the acid starts. Death events remove entries, so the list can shrink
        /// while the acid is active.
        /// </summary>
        readonly List<GameObject> affectedObjects = new List<GameObject>();

        public WyvernSpellComponent()
        {
            PostEffectTransition = new Transition(.5f, Value0: 0f, Value1: 1f);
            DelayBeforeFirstAttackDamage = 2;
            DelayBeforeStartingTheSpell = 1;
            Radius = 40.0f;
            DurationAcid = 8f;
            SpeedHandicap = .6f;
            DamagePerInterval = 20;
            // Default tick of three frames between acid hits. The DamageInterval property reads
            // and writes this value in seconds.
            damageInterval = ConstantTime.FromFrames(3);
            InstantDamage = 100;
            // Share of each target's current health taken per tick. At 0.15, 100 health becomes 85
            // and then 72.25, so each hit is smaller than the last.
            DamageAcidPercentage = .15f;
            OverlayColor = new Color(0, 0, 0, 1);
            OverlayMultiply = new Vector3(.75f, 1.3f, .75f);
        }

        public Time DurationWyvernAttack { get; set; }
        public float DelayBeforeFirstAttackDamage { get; set; }
        public float DelayBeforeStartingTheSpell { get; set; }

        [PrePoolAttack(1, 1)]
        public Template WyvernEffectTemplate { get; set; }

        public List<string> AttackSounds { get; set; }

        [DisplayableParameter("Duration")]
        public float DurationAcid { get; set; }

        public float InstantDamage { get; set; }

        public float DamagePerInterval { get; set; }

        [DisplayableParameter("PercentHealthDamage")]
        public float DamageAcidPercentage { get; set; }

        public float SpeedHandicap { get; set; }
        
        public float DamageInterval
        {
            get
            {
                return damageInterval.Seconds;
            }
            set
            {
                damageInterval = ConstantTime.FromSeconds(value);
            }
        }

        public Color OverlayColor { get; set; }
        public Vector3 OverlayMultiply { get; set; }

        /// <summary>
        /// Resets to Wait and immediately arms the start delay, so the spell begins counting as
        /// soon as it starts.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            state = State.Wait;
            SpellAction();
        }

        public override void OnStop()
        {
            base.OnStop();
            if (castingEmitter != null)
            {
                // Emitters already handed to the sound manager are set to null when the acid ends,
                // so only those still owned here are stopped and disposed.
                castingEmitter.Stop(-1f);
                castingEmitter.Dispose();
                castingEmitter = null;
            }

            if (effectEmitter != null)
            {
                effectEmitter.Stop(-1f);
                effectEmitter.Dispose();
                effectEmitter = null;
            }

            // Unsubscribes from targets still listed, so that none of them calls back into this
            // component after it stops.
            foreach (var go in affectedObjects)
            {
                var health = go.GetComponent<HealthComponent>();
                if (health != null)
                    health.OnDeathEvent -= health_OnDeathEvent;
            }
            affectedObjects.Clear();

            // Clears the post effect in case the spell stops partway through.
            if (postEffect != null)
            {
                postEffect.Amount = 0;
            }
        }

        void SpellAction()
        {
            spellTimer = ConstantTime.Zero;
            damageTimer = ConstantTime.Zero;
            GameObject gameplay = Scene.GetGameplay();
            objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();

            state = State.WyvernStart;
            // The countdown before the casting effects appear; OnConstantUpdate reduces it each
            // tick.
            WyvernTimer = ConstantTime.FromSeconds(DelayBeforeStartingTheSpell);

            // The overlay is built from a factory using the current overlay colour and multiply
            // values, and is only filled once the acid starts.
            selectionOverlay = new SelectionOverlay(() => new SimpleOverlay(OverlayColor, OverlayMultiply, 1f, 0.25f, 0.25f));
        }

        /// <summary>
        /// Returns the acid burn effect of a soldier, or of a building if the object has no soldier
        /// component, or null for anything else.
        /// </summary>
        Template GetVfx(GameObject go)
        {
            var soldier = go.GetComponent<SoldierComponent>();
            if (soldier != null)
                return soldier.AcidBurnVfx;
            var building = go.GetComponent<BuildingComponent>();
            if (building != null)
                return building.AcidBurnVfx;

            return null;
        }

        void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            // Removes the target from both the list and the overlay and detaches the handler, so a
            // second death event for the same object finds nothing to do.
            affectedObjects.Remove(e.DeadGo);
            selectionOverlay.Remove(e.DeadGo);
            (sender as HealthComponent).OnDeathEvent -= health_OnDeathEvent;
            // When the last target dies, the timer jumps to the full duration; this makes Progress
            // read 1 and lets AcidActive end on its next tick.
            if (affectedObjects.Count == 0)
                spellTimer = ConstantTime.FromSeconds(DurationAcid);
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // The transition advances on the fixed step, while OnUpdate only reads its value to
            // set the post effect.
            if (!PostEffectTransition.IsDone)
            {
                PostEffectTransition.CurrentTime += Scene.ConstantDeltaTime.Seconds;
            }

            WyvernTimer -= Scene.ConstantDeltaTime;

            switch (state)
            {
                case State.Wait:
                    break;

                case State.WyvernStart:
                    // Once the start delay has passed, the casting effects spawn (visual and sound
                    // only when not headless) and the state moves on. The game state advances the
                    // same way in headless mode.
                    if (WyvernTimer <= ConstantTime.Zero)
                    {
                        if (!Scene.Headless)
                        {
                            if (CastingVfx != null)
                                castingVfxObject = Scene.Root.AddGameObject(CastingVfx, GameObject.WorldPosition);
                             if (!string.IsNullOrEmpty(CastingSfx))
                             {
                                castingEmitter = VoxManager.CreateEmitter(CastingSfx, GameObject.WorldPosition);
                                castingEmitter.PlayVXN("introLoop", -1);
                             }
                        }
                        state = State.WyvernAttack;
                    }
                    break;

                case State.WyvernAttack:
                    // This stage runs for a single tick: it spawns the wyvern effect turned 90
                    // degrees about the up axis and restarts the fade transition from zero.
                    if (!Scene.Headless)
                    {
                        if (WyvernEffectTemplate != null)
                            wyvernVfx = Scene.Root.AddGameObject(WyvernEffectTemplate, GameObject.WorldPosition, Quaternion.FromEulerDeg(new Vector3(0, 90, 0)));
                        if (!string.IsNullOrEmpty(WyvernEffectSfx))
                        {
                            effectEmitter = VoxManager.CreateEmitter(WyvernEffectSfx, GameObject.WorldPosition);
                            effectEmitter.PlayVXN("introLoop", -1);
                        }

                        postEffect = GetComponent<ColorTablePostProcess>();
                        PostEffectTransition.CurrentTime = 0;
                    }
                    state = State.WyvernFinish;
                    // With the default 2 s delay, the 0.5 s fade has finished well before the next
                    // stage reads it.
                    WyvernTimer = ConstantTime.FromSeconds(DelayBeforeFirstAttackDamage);
                    break;

                case State.WyvernFinish:
                    if (WyvernTimer <= ConstantTime.Zero)
                    {
                        // Sets the final fade value here, because OnUpdate stops writing it once
                        // the transition is done.
                        if (postEffect != null)
                        {
                            postEffect.Amount = PostEffectTransition.Value;
                        }

                        if (wyvernVfx != null)
                        {
                            // The wyvern effect is asked to end through its end trigger if it has
                            // one; the reference is dropped either way.
                            var endTrigger = wyvernVfx.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                            if (endTrigger != null)
                                endTrigger.TriggerEnd();
                            wyvernVfx = null;
                        }
                        state = State.InitializeAcid;
                    }
                    break;

                // Runs once: targets are gathered only here, so soldiers entering the radius later
                // are not affected.
                case State.InitializeAcid:
                    spellTimer += Scene.ConstantDeltaTime;
                    damageTimer += Scene.ConstantDeltaTime;
                    affectedObjects.AddRange(objectTracker.GetAll(TrackedObject.AttackingSoldier, GameObject.WorldPosition, Radius));
                    foreach (var go in affectedObjects)
                    {
                        var affectedGo = go;
                        var health = affectedGo.GetComponent<HealthComponent>();
                        if (health != null)
                            health.OnDeathEvent += health_OnDeathEvent;
                        var vfx = affectedGo.GetComponent<VfxHandlerComponent>();
                        var vfxTemplate = GetVfx(affectedGo);
                        if (vfx != null && vfxTemplate != null)
                            vfx.Add(vfxTemplate, Time.FromSeconds(DurationAcid));
                    }

                    affectedObjects.Damage(InstantDamage, true, DamageOrigin.Card);
                    selectionOverlay.UpdateSelection(affectedObjects);

                    state = State.AcidActive;
                    break;

                case State.AcidActive:
                    spellTimer += Scene.ConstantDeltaTime;
                    damageTimer += Scene.ConstantDeltaTime;

                    // Deals at most one hit per tick. Subtracting the interval, rather than
                    // zeroing the timer, keeps any leftover time for the next hit.
                    if (damageTimer >= damageInterval)
                    {
                        // Iterates over a copy, because a killing hit raises the death event,
                        // which removes the target from affectedObjects during the loop.
                        var affectedObjectsCopy = affectedObjects.ToList();
                        foreach (var affectedGo in affectedObjectsCopy)
                        {
                            var health = affectedGo.GetComponent<HealthComponent>();
                            if (health != null)
                            {
                                float healthCurrent = health.Health;
                                // The damage is a share of the health at the moment of the hit, so
                                // a target's health shrinks geometrically and this damage alone
                                // never reaches exactly zero.
                                float damage = healthCurrent * DamageAcidPercentage;
                                health.Damage(damage, true, DamageOrigin.Card);
                            }
                        }
                        damageTimer -= damageInterval;
                    }

                    // Ends when the duration has passed or when every target has died.
                    if (spellTimer >= ConstantTime.FromSeconds(DurationAcid) || affectedObjects.Count == 0)
                    {
                        state = State.Ending;
                        if (castingEmitter != null)
                        {
                            // Sounds are switched to their outro and handed to the sound manager
                            // to dispose once finished; nulling them here keeps OnStop from
                            // cutting them short.
                            castingEmitter.SetVXNState("outro");
                            Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(castingEmitter);
                            castingEmitter = null;
                        }
                        if (effectEmitter != null)
                        {
                            effectEmitter.SetVXNState("outro");
                            Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(effectEmitter);
                            effectEmitter = null;
                        }
                        if (postEffect != null)
                        {
                            postEffect.Amount = PostEffectTransition.Value;
                        }
                        if (castingVfxObject != null)
                        {
                            // The casting effect ends through its end trigger if it has one, and
                            // is destroyed outright otherwise.
                            var endTrigger = castingVfxObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                            if (endTrigger != null)
                                endTrigger.TriggerEnd();
                            else
                                castingVfxObject.Destroy();
                            castingVfxObject = null;
                        }
                    }
                    break;

                // Clears the overlay and destroys the spell object on the tick after the acid
                // ends.
                case State.Ending:
                    selectionOverlay.Clear();
                    GameObject.Destroy();
                    break;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Only the visual post effect is handled per frame, so headless mode skips it.
            if (Scene.Headless)
                return;

            if (postEffect != null && !PostEffectTransition.IsDone)
            {
                postEffect.Amount = PostEffectTransition.Value;
            }
        }

        [RadiusAttribute]
        [DisplayableParameter("EffectArea")]
        public float Radius { get; set; }

        public override float Progress
        {
            get
            {
                // Acid progress: 4 s into an 8 s duration gives 0.5. The value is clamped to the 0
                // to 1 range.
                return GameMath.Clamp01(spellTimer.Seconds / DurationAcid);
            }
        }

        public override void ScalePreview(GameObject preview)
        {
            // Scales the preview by Radius on the ground plane and leaves height at 1.
            preview.LocalScale = new Vector3(Radius, 1, Radius);
        }

        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            return objectTracker.GetAll(TrackedObject.AttackingSoldier, castPosition, Radius);
        }

        Rect GetDamageAreaAt(Vector3 position)
        {
            return new Rect(new Vector2(position.X - Radius, position.Z - Radius), new Vector2(position.X + Radius, position.Z + Radius));
        }

        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // With Radius 40, length is about 28.3, so the checked square spans about 14.1 on each
            // side of the cast point. The cast is valid when more than 20 % of that square passes
            // the cost function.
            float length = Radius / 1.414f;
            return pathfinding.ValidAreaRatio(new Rect(castPosition.X - length / 2, castPosition.Z - length / 2, length, length), ValidPositionCostFunc) > .2f;
        }

        [Sound]
        public string WyvernEffectSfx { get; set; }

        public Transition PostEffectTransition { get; private set; }

        [PrePoolAttack(1, 2)]
        public Template CastingVfx { get; set; }

        [Sound]
        public string CastingSfx { get; set; }

        private GameObject castingVfxObject { get; set; }
    }
}
