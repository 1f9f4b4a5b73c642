/*
 * Samples the unit's position at a fixed interval and, when it has moved, spawns a footstep effect
 * and plays a sound chosen by whether the pathfinder reports water there. In looping mode,
 * emitters created at start are moved along, switched between ground and water, and stopped when
 * the unit stands still. In one-shot mode, a positioned sound plays at each step instead. OnStop
 * halts and disposes the emitters and resets sampling so the next start re-seeds the position.
 */
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Troops/Footsteps", false)]
    public class FootstepsComponent : Component
    {
        [PrePoolAttack(4, 100)]
        public Template WaterFootstepVFX
        {
            get { return waterFootstepVFX; }
            set { waterFootstepVFX = value; }
        }
        [PrePoolAttack(4, 100)]
        public Template GroundFootstepVFX
        {
            get { return groundFootstepVFX; }
            set { groundFootstepVFX = value; }
        }
        public bool FootstepSoundIsLooping
        {
            get { return footstepSoundIsLooping; }
            set { footstepSoundIsLooping = value; }
        }
        [Sound]
        public string WaterFootstepSFX
        {
            get { return waterFootstepSFX; }
            set { waterFootstepSFX = value; }
        }
        [Sound]
        public string GroundFootstepSFX
        {
            get { return groundFootstepSFX; }
            set { groundFootstepSFX = value; }
        }

        public float FootstepDelay
        {
            get { return footstepDelay; }
            set { footstepDelay = value; }
        }

        public FootstepsComponent()
        {
            // By default movement is checked every 0.3 seconds.
            FootstepDelay = 0.3f;
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // Pooling is set up at creation, before OnUpdate can spawn any footstep effect.
            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();
            // Footstep calls the pathfinder without a null check, so the gameplay object must
            // carry a GamePathfindingComponent.
            pathfinder = Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
            // Emitters exist only in looping mode and only for a sound name that is set, so in
            // one-shot mode both stay null.
            if (FootstepSoundIsLooping && !string.IsNullOrEmpty(GroundFootstepSFX))
                groundFootstepEmitter = VoxManager.CreateEmitter(GroundFootstepSFX, GameObject.WorldPosition);
            if (FootstepSoundIsLooping && !string.IsNullOrEmpty(WaterFootstepSFX))
                waterFootstepEmitter = VoxManager.CreateEmitter(WaterFootstepSFX, GameObject.WorldPosition);
        }

        public override void OnStop()
        {
            base.OnStop();
            // Looping sounds are stopped before their emitters are disposed.
            StopFootstep();
            if (groundFootstepEmitter != null)
            {
                groundFootstepEmitter.Dispose();
                groundFootstepEmitter = null;
            }
            if (waterFootstepEmitter != null)
            {
                waterFootstepEmitter.Dispose();
                waterFootstepEmitter = null;
            }
            // Resetting started makes the next run re-seed lastPosition instead of comparing
            // against the position from before the stop.
            started = false;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Time piles up until it reaches the delay and is then reset to 0, with any excess
            // dropped. With a delay of 0.3 and frames of 0.1, a check happens every third frame.
            footstepTimer += Scene.DeltaTime.Seconds;
            if (footstepTimer >= FootstepDelay)
            {
                if (!started)
                {
                    // Seeding with the current position makes the first check see zero distance,
                    // which counts as standing still.
                    lastPosition = GameObject.WorldPosition;
                    started = true;
                }
                Vector3 position = GameObject.WorldPosition;
                // Moving 0.01 units or less in one interval counts as standing, which stops
                // looping sounds.
                if (Vector3.Distance(lastPosition, position) > 0.01f)
                {
                    Footstep();
                }
                else
                {
                    StopFootstep();
                }

                footstepTimer = 0;
                // Updating each sample makes the distance measure one interval only, not the total
                // since start.
                lastPosition = position;
            }
        }

        private void Footstep()
        {
            // The surface is checked at each step, so walking into water switches the effect and
            // sound on the next sample.
            if (pathfinder.IsWater(GameObject.WorldPosition))
            {
                SpawnFootstep(WaterFootstepVFX);

                if (FootstepSoundIsLooping)
                {
                    // The ground loop is stopped first, so only one loop plays at a time.
                    if (groundFootstepEmitter != null && groundFootstepEmitter.IsPlaying()) groundFootstepEmitter.Stop();

                    if (waterFootstepEmitter != null)
                    {
                        waterFootstepEmitter.SetPosition(GameObject.WorldPosition);
                        // Play is called only when the emitter is silent, so a running loop is not
                        // restarted each step.
                        if (!waterFootstepEmitter.IsPlaying()) waterFootstepEmitter.Play();
                    }
                }
                else if (!string.IsNullOrEmpty(WaterFootstepSFX))
                {
                    VoxManager.PlaySound(WaterFootstepSFX, GameObject.WorldPosition);
                }
            }
            else
            {
                SpawnFootstep(GroundFootstepVFX);

                if (FootstepSoundIsLooping)
                {
                    // The water loop is stopped first, so only one loop plays at a time.
                    if (waterFootstepEmitter != null && waterFootstepEmitter.IsPlaying()) waterFootstepEmitter.Stop();

                    if (groundFootstepEmitter != null)
                    {
                        groundFootstepEmitter.SetPosition(GameObject.WorldPosition);
                        if (!groundFootstepEmitter.IsPlaying()) groundFootstepEmitter.Play();
                    }
                }
                else if (!string.IsNullOrEmpty(GroundFootstepSFX))
                {
                    VoxManager.PlaySound(GroundFootstepSFX, GameObject.WorldPosition);
                }
            }
        }

        private void StopFootstep()
        {
            // One-shot sounds are left to finish, so there is nothing to stop in that mode.
            if (FootstepSoundIsLooping)
            {
                if (groundFootstepEmitter != null && groundFootstepEmitter.IsPlaying()) groundFootstepEmitter.Stop();
                if (waterFootstepEmitter != null && waterFootstepEmitter.IsPlaying()) waterFootstepEmitter.Stop();
            }
        }

        private void SpawnFootstep(Template template)
        {
            if (template != null)
            {
                // The effect is spawned under the scene root with the unit's rotation, so it stays
                // where the step was taken.
                Scene.Root.AddGameObject(template, GameObject.WorldPosition, GameObject.LocalRotation);
            }
        }

        private Vector3 lastPosition;
        /// <summary>
        /// Seconds gathered since the last movement check.
        /// </summary>
        private float footstepTimer;
        private GamePathfindingComponent pathfinder;
        private SoundEmitter groundFootstepEmitter;
        private SoundEmitter waterFootstepEmitter;
        private bool started = false;
        private Template waterFootstepVFX;
        private Template groundFootstepVFX;
        private bool footstepSoundIsLooping;
        private string waterFootstepSFX;
        private string groundFootstepSFX;
        private float footstepDelay;
    }
}
