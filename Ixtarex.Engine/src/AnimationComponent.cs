/*
 * Plays a list of animation tracks against a clock. Start resets the clock and turns playback on,
 * and Stop resets it and turns playback off. On each editor update, null track entries are
 * replaced, and while started the clock advances and its total is handed to every track, which
 * writes the resulting values into properties.
 */
using System.Collections.Generic;

using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Animation", false)]
    public class AnimationComponent : Component
    {
        bool started;
        /// <summary>
        /// Total time since Start, not a per-frame delta.
        /// </summary>
        Time time = Time.Zero;

        public AnimationComponent()
        {
            TimeSpeed = 1.0f;
            Tracks = new List<AnimationTrack>();
            this.started = false;
        }

        [Verb(ShowInContext=false)]
        public void Start()
        {
            time = Time.Zero;
            started = true;
        }

        [Verb(ShowInContext=false)]
        public void Stop()
        {
            time = Time.Zero;
            started = false;
        }

        public override void OnEditorUpdate()
        {
            // The track list can contain null entries, for example when edited as a list, so each
            // one is replaced with a default track before any track is updated.
            for (int i = 0; i < Tracks.Count; ++i)
            {
                if (Tracks[i] == null)
                    Tracks[i] = new AnimationTrack();
            }

            // While playing, the clock follows the scene's delta time; otherwise it follows the
            // application's delta time.
            if (started)
            {
                if(GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Playing)
                    time += Scene.DeltaTime;
                else
                    time += GameApplication.Instance.ApplicationDeltaTime;

                // Each track gets the accumulated time: after three frames of 0.1 s, tracks
                // evaluate at 0.3 s.
                UpdateTracks(time);
            }
            
            base.OnEditorUpdate();
        }

        void UpdateTracks(Time curvedTime)
        {
            foreach (AnimationTrack track in Tracks)
                track.Update(this, curvedTime);
        }
        
        /// <summary>
        /// Setting this moves the clock, so the next update evaluates the tracks at that point; for
        /// example 2.5 becomes Time.FromSeconds(2.5).
        /// </summary>
        public float CurrentTime
        {
            get { return time.Seconds; }
            set { time = Time.FromSeconds(value); }
        }

        public float TimeSpeed { get; set; }

        [AllowNull(false)]
        public List<AnimationTrack> Tracks { get; set; }
    }
}
