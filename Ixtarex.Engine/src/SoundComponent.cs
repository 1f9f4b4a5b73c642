/*
 * Plays a positioned sound for its game object through an emitter. OnStart creates the emitter
 * once, as a Vox ambience or as an emitter with optional distance overrides. The sound is
 * triggered on start or activation, when the scene's current listener enters Radius, or by calls
 * to PlaySound and StopSound. While CanMove is set, OnUpdate moves the emitter along with the
 * object plus Offset. OnStop fades the sound out and disposes the emitter, so the next OnStart
 * builds a new one.
 */
using Ixtarex.Util;
using System.ComponentModel;

namespace Ixtarex.Engine
{
    [Component("Audio/Sound", false)]
    public class SoundComponent : Component
    {
        public SoundComponent()
        {
            CanMove = true;
            lastPosition = new Vector3(0, 0, 0);
        }

        public enum SoundTriggeringType
        {
            OnStart,
            OnEnterRadius,
            Manually
        }

        [Description("The sound will move with the game object. Use this only for long or looping sounds.")]
        public bool CanMove { get; set; }

        public SoundTriggeringType TriggerSound { get; set; }
        [SoundAttribute]
        public string Sound { get; set; }
        public bool IsVoxAmbience { get; set; }

        [Category("Override distances")]
        public bool EnableOverrideDistances { get; set; }

        [Category("Override distances")]
        public float RefDistance { get; set; }

        [Category("Override distances")]
        public float MaxDistance { get; set; }

        public Vector3 Offset { get; set; }

        ISound soundEmitter;

        float radius;
        [RadiusAttribute]
        public float Radius { get => radius; set { radius = value; radiusSQ = value * value; } }
        float radiusSQ;

        public override void OnActivate()
        {
            base.OnActivate();
            if (TriggerSound == SoundTriggeringType.OnStart)
            {
                // If this runs before OnStart has created the emitter, PlaySound does nothing;
                // OnStart then plays the sound if the component is Active.
                PlaySound();
            }
            // Resetting this lets an OnEnterRadius sound play again if the listener is already
            // inside after reactivation.
            isInsideRadius = false;
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();
            StopSound(1.5f);
        }
        public override void OnStart()
        {
            base.OnStart();

            // The emitter is created only once per start/stop cycle. An empty Sound leaves it
            // null, and then every play, stop and move call does nothing.
            if (soundEmitter == null)
            {
                if (!string.IsNullOrEmpty(Sound))
                {
                    if (IsVoxAmbience)
                    {
                        soundEmitter = VoxManager.CreateAmbience(Sound, GameObject.WorldPosition);
                    }
                    else
                    {
                        // -1 is passed through when distances are not overridden.
                        float refDistance = -1f;
                        float maxDistance = -1f;
                        if (EnableOverrideDistances)
                        {
                            refDistance = RefDistance;
                            maxDistance = MaxDistance;
                        }
                        soundEmitter = VoxManager.CreateEmitter(Sound, GameObject.WorldPosition, refDistance, maxDistance);
                    }
                }
            }

            if (TriggerSound == SoundTriggeringType.OnStart)
            {
                if (Active)
                {
                    PlaySound();
                }
            }

            isInsideRadius = false;
        }
        public override void OnStop()
        {
            base.OnStop();

            StopSound(1.5f);

            if (soundEmitter != null)
            {
                soundEmitter.Dispose();
                soundEmitter = null;
            }
        }

        Vector3 lastPosition;

        bool isInsideRadius;

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (!string.IsNullOrEmpty(Sound) && soundEmitter != null)
            {
                // lastPosition skips SetPosition calls while the object is still. The emitter is
                // only moved when CanMove is set.
                if (CanMove && GameObject.WorldPosition + Offset != lastPosition)
                {
                    soundEmitter.SetPosition(GameObject.WorldPosition + Offset);
                    lastPosition = GameObject.WorldPosition + Offset;
                }

                if (TriggerSound == SoundTriggeringType.OnEnterRadius)
                {
                    // The distance is taken from the object's position without Offset, and the
                    // check is skipped while no listener is current.
                    if (Scene.CurrentSoundListener != null &&
                            Vector3.DistanceSq(Scene.CurrentSoundListener.GameObject.WorldPosition, GameObject.WorldPosition) < radiusSQ)
                    {
                        // isInsideRadius makes play and stop fire once per entry and exit, not
                        // every frame.
                        if (!isInsideRadius)
                        {
                            PlaySound();
                            isInsideRadius = true;
                        }
                    }
                    else if (isInsideRadius)
                    {
                        // No fade value is given here, unlike the 1.5 used on deactivate and stop.
                        StopSound();
                        isInsideRadius = false;
                    }
                }
            }
        }

        public void UpdatePosition()
        {
            if (!string.IsNullOrEmpty(Sound) && soundEmitter != null)
            {
                soundEmitter.SetPosition(GameObject.WorldPosition + Offset);
                lastPosition = GameObject.WorldPosition + Offset;
            }
        }

        public void PlaySound()
        {
            if (!string.IsNullOrEmpty(Sound) && soundEmitter != null)
            {
                // The position is set before Play, so a non-moving sound starts where the object
                // is now.
                soundEmitter.SetPosition(GameObject.WorldPosition + Offset);
                soundEmitter.Play();
                lastPosition = GameObject.WorldPosition + Offset;
            }
        }
        public void StopSound(float fadeOut = -1)
        {
            if (!string.IsNullOrEmpty(Sound) && soundEmitter != null)
            {
                soundEmitter.Stop(fadeOut);
            }
        }
    }
}
