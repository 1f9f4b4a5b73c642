/*
 * Lays a temporary tar patch that slows nearby soldiers, run by a three-step state machine that
 * OnConstantUpdate advances. OnStart picks a random scan phase and finds the gameplay object
 * tracker. On the first constant update the component spawns the visual effects and looping sound
 * unless the scene is headless, then moves to Playing. While Playing, it scans every three frames
 * and slows each tracked soldier within Radius that is not cloaked, jumping or flying. After
 * Duration seconds it ends the visuals, hands the sound over for its outro and moves to Ending,
 * where the object destroys itself.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode]
    [Component ("Game Specific/Buildings/Tar Carpet", false)]
    class TarCarpetComponent : Component
    {
        // ------------------------------------------------------------------------------------------------------
        // Parameters
        // ------------------------------------------------------------------------------------------------------
        public float SpeedHandicap { get; set; }
        public float HandicapPersistenceDuration { get; set; }
        public float Radius { get; set; }
        public float Duration { get; set; }

        [PrePoolAttack (1, 5)]
        public Template TarImpactVfxTemplate { get; set; }

        [PrePoolAttack (2, 6)]
        public Template TarVfxTemplate { get; set; }

        [Sound]
        public string TarSfx { get; set; }

        // ------------------------------------------------------------------------------------------------------
        // Code
        // ------------------------------------------------------------------------------------------------------
        private SoundEmitter emitter;
        /// <summary>
        /// Scan interval; the slowdown lasts HandicapPersistenceDuration (1.5 s by default), much
        /// longer than three frames, so soldiers in range stay slowed between scans.
        /// </summary>
        private readonly ConstantTime UpdateDelay = ConstantTime.FromFrames (3);

        /// <summary>
        /// Stays null when headless, when TarVfxTemplate is null, or when the spawned effect has no
        /// IVfxEndTrigger component.
        /// </summary>
        public IVfxEndTrigger destroyTrigger;

        public TarCarpetComponent ()
        {
            SpeedHandicap = 0.55f;
            HandicapPersistenceDuration = 1.5f;
            Radius = 35;
            Duration = 5;
        }

        protected override void OnCreate ()
        {
            base.OnCreate ();
            PoolHelper.PrePool (this);
        }

        private ObjectTrackerComponent objectTracker;
        private ConstantTime updateTimer;
        private ConstantTime effectTimer;

        enum State
        {
            Starting,
            Playing,
            Ending,
        }

        private State state;

        public override void OnStart ()
        {
            base.OnStart ();
            // Starts the scan timer at a random fraction of the delay, so the first scan comes
            // sooner than three frames; with NextDouble returning 0.5 it starts at 1.5 frames'
            // worth.
            updateTimer = UpdateDelay * (float) Scene.Commander.Random.NextDouble ();

            GameObject gameplay = Scene.GetGameplay ();
            this.objectTracker = gameplay.GetComponent<ObjectTrackerComponent> ();

            this.effectTimer = ConstantTime.Zero;
            this.state = State.Starting;
        }            

        public override void OnConstantUpdate ()
        {
            base.OnConstantUpdate ();

            switch (this.state) {
            case State.Starting:
                if (!Scene.Headless) {
                    GameObject sceneLayer = Scene.Root;

                    if (TarVfxTemplate != null)
                        destroyTrigger = (IVfxEndTrigger) sceneLayer.AddGameObject (TarVfxTemplate, GameObject.WorldPosition).Components.FirstOrDefault (x => x is IVfxEndTrigger);

                    if (TarImpactVfxTemplate != null)
                        sceneLayer.AddGameObject (TarImpactVfxTemplate, GameObject.WorldPosition);

                    if (!String.IsNullOrEmpty (TarSfx)) {
                        this.emitter = VoxManager.CreateEmitter (TarSfx, GameObject.WorldPosition);
                        this.emitter.PlayVXN ("introLoop");
                    }
                }
                // Reached in headless mode too, so the slowing logic runs even without visuals or
                // sound.
                this.state = State.Playing;
                break;

            case State.Playing:
                this.updateTimer += Scene.ConstantDeltaTime;
                this.effectTimer += Scene.ConstantDeltaTime;

                if (updateTimer >= UpdateDelay) {
                    // Subtracting keeps any overshoot, so scans keep a steady three-frame rhythm
                    // instead of drifting.
                    updateTimer -= UpdateDelay;

                    foreach (GameObject gameObject in this.objectTracker.GetAll (
                            TrackedObject.AllSoldiers, 
                            GameObject.WorldPosition, 
                            Radius,
                            ObjectTrackerComponent.ExcludeFilter.Cloacked |
                            ObjectTrackerComponent.ExcludeFilter.Jumping |                    
                            ObjectTrackerComponent.ExcludeFilter.Flying
                        )
                    ) {
                        SoldierComponent soldier = gameObject.GetComponent<SoldierComponent> ();
                        if (soldier != null) {
                            // SpeedHandicap is passed unchanged here (0.55 by default).
                            soldier.SlowDown (SpeedModifier.Tar, SpeedHandicap, ConstantTime.FromSeconds (HandicapPersistenceDuration));
                        }
                    }
                }

                // With the default Duration of 5, this fires on the first update where the
                // accumulated time reaches 5 seconds; the scan above has already run in that same
                // update.
                if (effectTimer >= ConstantTime.FromSeconds (Duration)) {
                    if (destroyTrigger != null)
                        destroyTrigger.TriggerEnd ();

                    if (this.emitter != null) {
                        this.emitter.SetVXNState ("outro");
                        Scene.GetGlobalComponent<SoundManagerComponent> ().AddEmitterToBeDisposedWhenOver (this.emitter);
                        // Cleared so OnStop does not dispose the emitter while the sound manager
                        // still holds it for the outro.
                        this.emitter = null;
                    }

                    this.state = State.Ending;
                }
                break;

            case State.Ending:
                // Destruction happens one update after the end effects are triggered.
                GameObject.Destroy ();
                break;
            }
        }

        public override void OnStop ()
        {
            base.OnStop ();

            // Only reached with a live emitter if the component stops before the Playing phase has
            // handed it over.
            if (this.emitter != null) {
                this.emitter.Dispose ();
                this.emitter = null;
            }
        }
    }
}
