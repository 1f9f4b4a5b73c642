/*
 * Keeps the listed components disabled until the chosen animator starts a clip named
 * OnAnimationName. Whenever the clip changes, it enables them for that clip and disables them for
 * any other.
 */
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
    [Component("Game Specific/Utils/Enable On Animation Start", false)]
    public class EnableOnAnimationStartComponent : Component
    {
        private EmbeddedAnimatorComponent animator;
        private List<Component> componentsToActivate;
        private string onAnimationName;
        private string lastClip = "";

        public EmbeddedAnimatorComponent Animator
        {
            get { return animator; }
            set { animator = value; }
        }

        public List<Component> ComponentsToActivate
        {
            get { return componentsToActivate; }
            set { componentsToActivate = value; }
        }

        public string OnAnimationName
        {
            get { return onAnimationName; }
            set { onAnimationName = value; }
        }

        /// <summary>
        /// Resetting lastClip makes the first clip seen after start count as a change.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            this.lastClip = "";

            if (this.ComponentsToActivate != null)
            {
                foreach (Component component in this.ComponentsToActivate)
                {
                    component.Enabled = false;
                }
            }
        }

        public override void OnPostUpdate()
        {
            base.OnPostUpdate();

            // Nothing happens while CurrentClip is -1, and lastClip keeps its last value then.
            if (this.Animator != null && this.Animator.CurrentClip != -1)
            {
                string clipName = this.Animator.GetClipName(this.Animator.CurrentClip);

                // Acts only when the clip name changes: going from "" to the chosen clip enables
                // the components, and moving to another clip disables them. Replaying the same
                // clip without a different clip between does not trigger again.
                if (this.lastClip != clipName) // start state of animation
                {
                    if (this.ComponentsToActivate != null)
                    {
                        foreach (Component component in this.ComponentsToActivate)
                        {
                            component.Enabled = (clipName == this.OnAnimationName);
                        }
                    }
                }

                this.lastClip = clipName;
            }
        }

    }
}
