/*
 * Drives a three-part effect made of fade-in, loop and fade-out child animators by switching their
 * game objects on and off. OnStart switches the parts off, enables the fade-in and enters
 * FadeInLoop. OnUpdate then starts the loop when it is due, or, with no loop, moves to the
 * fade-out once the fade-in ends. TriggerEnd, called directly or after a SetDuration limit, hands
 * off to the particle stopper or the fade-out, and destroys the object when neither exists.
 */
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Utils/Vfx Sequence")]
    public class VFXSequenceComponent : Component, IVfxEndTrigger, IVfxLoopable
    {
        /// <summary>
        /// Not serialized and hidden from property browsers; true by default. When false, OnStart,
        /// OnUpdate and PlayLoopAnim never touch the loop part.
        /// </summary>
        [DoNotSerialize]
        [System.ComponentModel.Browsable(false)]
        public bool LoopEnabled
        {
            get { return loopEnabled; }
            set { loopEnabled = value; }
        }

        public EmbeddedAnimatorComponent FadeIn
        {
            get { return fadeIn; }
            set { fadeIn = value; }
        }

        public EmbeddedAnimatorComponent Loop
        {
            get { return loop; }
            set { loop = value; }
        }

        public EmbeddedAnimatorComponent FadeOut
        {
            get { return fadeOut; }
            set { fadeOut = value; }
        }

        public DestroyWhenNoMoreParticles LoopParticlesStopper
        {
            get { return loopParticlesStopper; }
            set { loopParticlesStopper = value; }
        }

        /// <summary>
        /// When true and a fade-in exists, the loop starts StartLoopDelay seconds after OnStart
        /// instead of waiting for the fade-in clip to end.
        /// </summary>
        public bool StartLoopDuringFadeIn
        {
            get { return startLoopDuringFadeIn; }
            set { startLoopDuringFadeIn = value; }
        }

        public float StartLoopDelay
        {
            get { return startLoopDelay; }
            set { startLoopDelay = value; }
        }

        private State currentState;
        /// <summary>
        /// Zero by default, and zero turns the automatic end off.
        /// </summary>
        private Time totalDuration;
        /// <summary>
        /// Time elapsed since OnStart, advanced by Scene.DeltaTime each update; PlayLoopAnim does
        /// not reset it.
        /// </summary>
        private Time time;
        private EmbeddedAnimatorComponent fadeIn;
        private EmbeddedAnimatorComponent loop;
        private EmbeddedAnimatorComponent fadeOut;
        private DestroyWhenNoMoreParticles loopParticlesStopper;
        private bool startLoopDuringFadeIn;
        private float startLoopDelay;
        private bool loopEnabled;

        public VFXSequenceComponent()
        {
            LoopEnabled = true;
        }

        /// <summary>
        /// Example: SetDuration(2 s) makes the first update after more than 2 s of elapsed time
        /// call TriggerEnd, but only while still in FadeInLoop.
        /// </summary>
        public void SetDuration(Time duration)
        {
            totalDuration = duration;
        }

        public void TriggerEnd()
        {
            // A fade-out already running means the end is under way, so repeated calls do nothing.
            if (currentState == State.FadeOut)
                return;

            if (FadeIn != null)
                FadeIn.GameObject.Enabled = false;

            // With a particle stopper, the loop object stays enabled and the stopper is told to
            // end; without one, the loop is switched off at once.
            if (LoopParticlesStopper != null)
            {
                LoopParticlesStopper.TriggerEnd();
                currentState = State.WaitEmissionToStop;
            }
            else if (Loop != null)
            {
                Loop.GameObject.Enabled = false;
            }
            // A fade-out overrides WaitEmissionToStop, so with both present the state ends as
            // FadeOut and OnUpdate destroys the object when the fade-out finishes.
            if (FadeOut != null)
            {
                FadeOut.GameObject.Enabled = true;
                currentState = State.FadeOut;
            }
            // Nothing is left to play out, so the object is destroyed right away.
            if (LoopParticlesStopper == null && FadeOut == null)
                GameObject.Destroy();
        }


        public override void OnStart()
        {
            base.OnStart();

            time = Time.Zero;

            if (FadeIn != null)
                FadeIn.GameObject.Enabled = false;
            // With LoopEnabled false, the loop keeps whatever enabled state it already had.
            if (LoopEnabled && Loop != null)
                Loop.GameObject.Enabled = false;
            if (FadeOut != null)
                FadeOut.GameObject.Enabled = false;

            if (FadeIn != null)
                FadeIn.GameObject.Enabled = true;
            currentState = State.FadeInLoop;
        }

        /// <summary>
        /// FadeInLoop covers both the fade-in and the loop; only TriggerEnd sets
        /// WaitEmissionToStop.
        /// </summary>
        private enum State
        {
            FadeInLoop,
            FadeOut,
            WaitEmissionToStop,
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            time += Scene.DeltaTime;
            // The duration check runs before the switch, so a TriggerEnd here changes the state
            // that is handled below in the same update.
            if (totalDuration > Time.Zero && time > totalDuration)
            {
                if (currentState == State.FadeInLoop)
                    TriggerEnd();
            }
            switch (currentState)
            {
                case State.FadeInLoop:
                    if (LoopEnabled && Loop != null)
                    {
                        if (!Loop.GameObject.Enabled)
                        {
                            if (FadeIn == null)
                            {
                                Loop.GameObject.Enabled = true;
                            }
                            else if (StartLoopDuringFadeIn)
                            {
                                // Fires within one frame of the delay. Example: a 0.5 s delay with
                                // 16 ms frames enables the loop once time reaches 0.484 s.
                                if (Time.FromSeconds(StartLoopDelay) - time <= Scene.DeltaTime)
                                    Loop.GameObject.Enabled = true;
                            }
                            else
                            {
                                // Compares the fade-in's remaining clip time with the frame, both
                                // in milliseconds. Example: clip 1000, TimeMS 990 and a 16 ms
                                // frame give 10 < 16, so the loop starts this frame; the fade-in
                                // itself stays enabled.
                                if (FadeIn.CurrentClipLength - FadeIn.TimeMS < Scene.DeltaTime.Milliseconds)
                                    Loop.GameObject.Enabled = true;
                            }
                        }
                    }
                    else if (FadeIn == null || FadeIn.CurrentClipLength - FadeIn.TimeMS < Scene.DeltaTime.Milliseconds)
                    {
                        // Reached with no active loop once the fade-in is absent or about to end:
                        // the fade-out plays if it exists, otherwise the object is destroyed.
                        if (FadeOut != null)
                        {
                            FadeOut.GameObject.Enabled = true;
                            currentState = State.FadeOut;
                        }
                        else
                            GameObject.Destroy();
                    }
                    break;
                case State.FadeOut:
                    if (FadeOut != null && FadeOut.Time >= 1.0f)
                        GameObject.Destroy();
                    break;
                // OnUpdate takes no action in this state, and its duration check fires only from
                // FadeInLoop.
                case State.WaitEmissionToStop:
                    break;
            }
        }

        /// <summary>
        /// Switches off the fade-in and fade-out and returns to FadeInLoop, so TriggerEnd or a
        /// duration limit can still end the sequence afterwards.
        /// </summary>
        public void PlayLoopAnim()
        {
            if (FadeIn != null)
                FadeIn.GameObject.Enabled = false;
            if (LoopEnabled && Loop != null)
                Loop.GameObject.Enabled = true;
            if (FadeOut != null)
                FadeOut.GameObject.Enabled = false;

            currentState = State.FadeInLoop;
        }
    }
}
