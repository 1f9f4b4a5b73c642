/*
 * Disables its game object when its embedded animator reaches Time 1. If no animator is assigned,
 * it takes the one on the same object, and looping is turned off at start so that point is
 * reached.
 */
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Utils/Unspawn/Disable After Anim", false)]
    public class DisableAfterAnimComponent : Component
    {
        public EmbeddedAnimatorComponent EmbeddedAnimator;

        public override void OnStart()
        {
            if (this.EmbeddedAnimator == null)
            {
                this.EmbeddedAnimator = this.GameObject.GetComponent<EmbeddedAnimatorComponent>();
            }
            if (this.EmbeddedAnimator != null)
            {
                this.EmbeddedAnimator.Loop = false;
            }
        }
        public override void OnUpdate()
        {
            base.OnUpdate();
            if (this.EmbeddedAnimator != null && this.EmbeddedAnimator.Time >= 1f)
            {
                //anim finished playing
                this.EmbeddedAnimator.Time = 0f;
                // Rewinding Time just before this keeps a re-enabled object from being disabled
                // again on its next update.
                this.GameObject.Enabled = false;
            }
        }
    }
}
