/*
 * Destroys its game object after an end clip has played. OnStart looks up the clip named by
 * EndAnimName. If the clip exists, the animator loops until TriggerEnd switches to that clip
 * without looping and hides the HideWhenEnding objects; if it is missing, the component counts as
 * already triggered. OnUpdate then destroys the object once the animator's Time reaches 1. OnStop
 * re-enables the hidden objects and restores the clip that was playing at start.
 */
using System.Collections.Generic;
using Ixtarex.Engine;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;

namespace Game
{
    [Component("Game Specific/Utils/Unspawn/Destroy After Anim", false)]
    public class DestroyAfterAnimComponent : Component, IVfxEndTrigger
    {
        public string EndAnimName { get; set; }

        int startClip;
        bool triggered; // We need to keep track if anim was already played
        public EmbeddedAnimatorComponent EmbeddedAnimator { get; set; }
        public List<GameObject> HideWhenEnding { get; set; }

        public DestroyAfterAnimComponent()
        {
            this.EndAnimName = "end";
        }
        public override void OnStart()
        {
            if (this.EmbeddedAnimator != null)
            {
                int clip = this.EmbeddedAnimator.GetClipIndex(EndAnimName);
                this.triggered = clip < 0; // if end anim not found consider it has already triggered
                //Enable looping if no end anim found
                this.EmbeddedAnimator.Loop = !triggered;
                // Remembered so OnStop can put the animator back on the clip it started with.
                this.startClip = this.EmbeddedAnimator.CurrentClip;
            }
        }
        public override void OnUpdate()
        {
            base.OnUpdate();
            if (this.triggered && this.EmbeddedAnimator != null && this.EmbeddedAnimator.Time >= 1f)
            {
                this.GameObject.Destroy(); //DESTROY
            }
        }
        public override void OnStop()
        {
            base.OnStop();
            if (HideWhenEnding != null)
            {
                foreach (GameObject go in HideWhenEnding) go.Enabled = true;
            }
            if(this.EmbeddedAnimator != null) this.EmbeddedAnimator.CurrentClip = this.startClip;
        }
        public void TriggerEnd()
        {
            if (!this.triggered)
            {
                if (this.EmbeddedAnimator != null)
                {
                    this.EmbeddedAnimator.CurrentClip = this.EmbeddedAnimator.GetClipIndex(EndAnimName);
                    this.EmbeddedAnimator.Loop = false;
                }
                if (HideWhenEnding != null)
                {
                    foreach (GameObject go in HideWhenEnding) go.Enabled = false;
                }
            }
            // Set even when already triggered, so only the first call switches the clip and hides
            // objects, and later calls change nothing.
            this.triggered = true;
        }
    }
}
