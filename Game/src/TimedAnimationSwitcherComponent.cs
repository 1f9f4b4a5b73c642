/*
 * Plays a sequence of animation clips, each after its own delay, where WaitingTimes[i] is the wait
 * before Animations[i]. OnUpdate counts the delay down and starts the clip when it reaches zero.
 * OnPostUpdate moves to the next phase once the animator's Time reaches 1. When either list runs
 * out, the object destroys itself.
 */
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Utils/Timed Animation Switcher")]
	public class TimedAnimationSwitcherComponent : Component
	{
        /// <summary>
        /// Index into both WaitingTimes and Animations.
        /// </summary>
        int currentPhase = 0;
        Time currentDelay = Time.Zero;
        EmbeddedAnimatorComponent animator;
        List<Time> waitingTimes;
        List<string> animations;

		#region Properties

        public EmbeddedAnimatorComponent Animator
		{
            get { return animator; }
            set { animator = value; }
		}
        
        public List<Time> WaitingTimes
		{
            get { return waitingTimes; }
            set { waitingTimes = value; }
		}

        public List<string> Animations
		{
            get { return animations; }
            set { animations = value; }
		}

		#endregion

		#region Overrider
        
        public override void OnStart()
		{
            currentPhase = 0;
            StartTimer();
		}

        void StartTimer()
        {
            // With waits [0, 2s] and clips ["a", "b"], "a" starts at once; after it ends, "b"
            // starts 2 seconds later; after that there is no wait left and the object is
            // destroyed. WaitingTimes must not be null.
            if (WaitingTimes.Count > currentPhase)
            {
                currentDelay = WaitingTimes[currentPhase];
                if (currentDelay <= Time.Zero)
                    StartAnimation();
            }
            else
            {
                SelfDestroy();
            }
        }

        void StartAnimation()
        {
            if (Animator != null && Animations.Count > currentPhase)
            {
                int clipIndex = Animator.GetClipIndex(Animations[currentPhase]);
                // An unknown clip name leaves the animator as it was instead of destroying the
                // object.
                if (clipIndex == -1)
                    return;

                Animator.CurrentClip = clipIndex;
                // Looping is turned off so the clip can reach the end that OnPostUpdate checks
                // for.
                Animator.Loop = false;                
            }
            else
            {
                SelfDestroy();
            }
        }
        
        public override void OnUpdate()
        {
            if (currentDelay > Time.Zero)
            {
                currentDelay -= Scene.DeltaTime;
                if (currentDelay <= Time.Zero)
                {
                    StartAnimation();
                }
            }
        }
        
        public override void OnPostUpdate()
        {
            // The end check only runs while no delay is pending, and it requires Animator to be
            // set.
            if (currentDelay <= Time.Zero)
            {
                if (Animator.Time >= 1)
                {
                    currentPhase++;
                    StartTimer();
                }
            }
        }

        void SelfDestroy()
        {
            GameObject.Destroy();
        }

		#endregion
	}
}
