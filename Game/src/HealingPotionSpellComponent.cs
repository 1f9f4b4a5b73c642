/*
 * Heals attacking soldiers around the cast point in two stages through a small state machine. In
 * Starting it waits TimeBeforeImpact, then applies InstantHealing once. In Healing it applies
 * HealingPerInterval every HealingInterval until Duration has passed. It then moves to Ending,
 * switches the looping sound to its outro and ends the VFX, and Ending destroys the object on the
 * following update. Each heal queries the gameplay ObjectTrackerComponent afresh, and the sound
 * emitter is released either at the outro or in OnStop.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [Component("Game Specific/Spells/Healing Potion")]
    [KeepInHeadlessMode(true)]
    class HealingPotionSpellComponent : SpellComponent
    {
        #region ATTRIBUTES

        [DisplayableParameter("EffectArea"), Radius]
        public float HealingRadius { get; set; }

        [DisplayableParameter("Duration")]
        public float Duration { get; set; }

        public float HealingPerInterval { get; set; }

        private ConstantTime healingInterval;
        public float HealingInterval
        {
            get
            {
                return healingInterval.Seconds;
            }
            set
            {
                healingInterval = ConstantTime.FromSeconds(value);
            }
        }

        [DisplayableParameter("InstantHeal")]
        public float InstantHealing { get; set; }

        [DisplayableParameter("HealPerSecond")]
        public float HealingPerSecond { get; set; }

        public ConstantTime TimeBeforeImpact { get; set; }

        [PrePoolAttack(1,2)]
        public Template HealingPotionVfx { get; set; }

        [Sound]
        public string HealingPotionSfx { get; set; }

        #endregion
        #region CUSTOM
        /// <summary>
        /// First component of the spawned VFX that implements IVfxEndTrigger, or null; used once to
        /// end the effect when healing finishes.
        /// </summary>
        private IVfxEndTrigger vfxDestroyTrigger;
        #endregion
        #region CUSTOM PROPERTIES

        private enum State
        {
            Starting,
            Healing,
            Ending
        }

        /// <summary>
        /// Counts toward TimeBeforeImpact in Starting, then is reset and counts toward Duration in
        /// Healing.
        /// </summary>
        private ConstantTime spellTimer;
        /// <summary>
        /// Runs from OnStart and is not reset at impact, so time spent in Starting carries into the
        /// first healing intervals.
        /// </summary>
        private ConstantTime healingTimer;
        private State state;
        private ObjectTrackerComponent objectTracker;
        private SoundEmitter emitter;
        #endregion
        /// <summary>
        /// Defaults heal 20 every 0.25 s, about 80 per second, for 8 s within radius 40, after a
        /// 150 instant heal.
        /// </summary>
        public HealingPotionSpellComponent()
        {
            this.HealingRadius = 40;
            this.Duration = 8;
            this.HealingPerInterval = 20;
            this.HealingInterval = 0.25f;
            this.InstantHealing = 150;
        }

        public override void OnStart()
        {
            base.OnStart();

            this.spellTimer = ConstantTime.Zero;
            this.healingTimer = ConstantTime.Zero;
            this.state = State.Starting;
            
            var objectTrackerHolder = this.Scene.GetGameplay();
            this.objectTracker = objectTrackerHolder.GetComponent<ObjectTrackerComponent>();

            if (!this.Scene.Headless)
            {
                if (!string.IsNullOrEmpty(this.HealingPotionSfx))
                {
                    this.emitter = VoxManager.CreateEmitter(this.HealingPotionSfx, this.GameObject.WorldPosition);
                    this.emitter.PlayVXN("introLoop");
                }

                if (this.HealingPotionVfx != null)
                {
                    GameObject vfx = this.Scene.Root.AddGameObject(this.HealingPotionVfx, this.GameObject.WorldPosition);
                    this.vfxDestroyTrigger = vfx.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                }
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            this.spellTimer += this.Scene.ConstantDeltaTime;
            this.healingTimer += this.Scene.ConstantDeltaTime;

            switch(this.state)
            {
                case State.Starting:
                    {
                        if( this.spellTimer >= this.TimeBeforeImpact)
                        {
                            this.Heal(this.InstantHealing);
                            // Resetting here makes Duration count from impact, not from cast.
                            this.spellTimer = ConstantTime.Zero;
                            this.state = State.Healing;
                        }
                    }
                    break;
                case State.Healing:
                    {
                        // At most one tick per update: with TimeBeforeImpact 1 s and interval 0.25
                        // s, about four intervals have built up at impact, and they are paid out
                        // one per update until the timer falls below the interval.
                        if (this.healingTimer >= this.healingInterval)
                        {
                            this.Heal(this.HealingPerInterval);
                            // Subtracting rather than zeroing keeps the leftover fraction, so the
                            // average rate stays one tick per interval.
                            this.healingTimer -= ConstantTime.FromSeconds(this.HealingInterval);
                        }

                        if (this.spellTimer >= ConstantTime.FromSeconds(this.Duration))
                        {
                            this.state = State.Ending;

                            if (this.emitter != null)
                            {
                                this.emitter.SetVXNState("outro");
								// Ownership of the emitter passes to the sound manager so the
								// outro can finish; nulling it stops OnStop from stopping and
								// disposing it.
								this.Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(this.emitter);
                                this.emitter = null;
                            }

                            if (this.vfxDestroyTrigger != null)
                            {
                                this.vfxDestroyTrigger.TriggerEnd();
                                this.vfxDestroyTrigger = null;
                            }
                        }
                    }
                    break;
                case State.Ending:
                    {
                        // Ending is reached one update after Healing finishes, so the object
                        // lingers for a single step.
                        this.GameObject.Destroy();
                    }
                    break;
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if(this.emitter != null)
            {
                // Reached only when the object stops before the outro handed the emitter off,
                // cutting the sound immediately.
                this.emitter.Stop();
                this.emitter.Dispose();
                this.emitter = null;
            }
        }

        private void Heal(float amount)
        {
            foreach (GameObject obj in this.objectTracker.GetAll(TrackedObject.AttackingSoldier, this.GameObject.WorldPosition, this.HealingRadius))
            {
                HealthComponent health = obj.GetComponent<HealthComponent>();
                // Tracked objects without a HealthComponent are skipped.
                if (health != null)
                    health.Heal(amount);
            }
        }

        public override float Progress
        {
            get
            {
                // Because spellTimer is reset at impact, this rises during the wait and drops to 0
                // at impact: with TimeBeforeImpact 1 s and Duration 8 s it reaches about 0.125,
                // then restarts.
                return GameMath.Clamp01((this.spellTimer.Seconds / this.Duration));
            }
        }

        public override void ScalePreview(GameObject preview)
        {
            preview.LocalScale = new Vector3(this.HealingRadius, 1, this.HealingRadius);
        }

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			return objectTracker.GetAll(TrackedObject.AttackingSoldier, castPosition, this.HealingRadius);
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			return pathfinding.IsInRange(castPosition, this.HealingRadius);
		}
	}
}
