/*
 * Plays a VFX object through intro, loop and outro clips of an embedded animator and destroys the
 * object when done. OnStart resolves the three clip names to indices, with -1 for an empty name,
 * and starts at the first stage it can, enabling only that stage's GameObject. OnUpdate moves from
 * intro to loop or outro when less than one frame of the intro is left, and from outro to Done
 * when Time reaches 1. It destroys the object once in Done. The loop stage lasts until TriggerEnd.
 * TriggerStart, TriggerEnd, PlayLoopAnim and ChangeLoopAnim let other code restart or jump stages.
 */
using Ixtarex.Engine;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;

namespace Game
{
    [Component("Game Specific/Utils/Vfx Animator", false)]
    public class VFXAnimatorComponent : Component, IVfxStartTrigger, IVfxLoopable, IVfxEndTrigger
    {
        enum State { Intro, Loop, Outro, Done, };
        /// <summary>
        /// Holds Intro, the first enum value, until OnStart picks a stage.
        /// </summary>
        private State currentState;

        public EmbeddedAnimatorComponent Animator { get; set; }

        public string IntroAnimName { get; set; }
        public string LoopAnimName { get; set; }
        public string OutroAnimName { get; set; }

        public GameObject IntroGameObject { get; set; }
        public GameObject LoopGameObject { get; set; }
        public GameObject OutroGameObject { get; set; }

        /// <summary>
        /// Stay -1 until OnStart resolves them, so stage methods called before it find no clips.
        /// </summary>
        private int IntroClipIdx = -1;
        private int LoopClipIdx = -1;
        private int OutroClipIdx = -1;

        /// <summary>
        /// Not saved or shown in the editor; when false, the loop stage is skipped and the intro
        /// goes straight to the outro.
        /// </summary>
        [DoNotSerialize]
        [Browsable(false)]
        public bool LoopEnabled { get; set; }

        public VFXAnimatorComponent()
        {
            
            this.LoopEnabled = true;
            this.IntroAnimName = "start";
            this.LoopAnimName = "loop";
            this.OutroAnimName = "end";
        }

        public void TriggerStart()
        {
            SetEnabled(LoopGameObject, false);
            SetEnabled(OutroGameObject, false);
            // Without an intro clip, only the loop and outro objects are hidden and the state is
            // left unchanged.
            if (this.IntroClipIdx != -1)
            {
                SetEnabled(IntroGameObject, true);
                this.Animator.CurrentClip = this.IntroClipIdx;
                this.Animator.Loop = false;
                this.currentState = State.Intro;
            }
        }

        public void TriggerEnd()
        {
            // Repeated calls during the outro are ignored, so the outro clip is not restarted.
            if (this.currentState != State.Outro)
            {
                SetEnabled(IntroGameObject, false);
                SetEnabled(LoopGameObject, false);
                // With no outro clip, the state goes straight to Done and the next update destroys
                // the object.
                if (this.OutroClipIdx != -1)
                {
                    SetEnabled(OutroGameObject, true);
                    this.Animator.CurrentClip = this.OutroClipIdx;
                    this.Animator.Loop = false;
                    this.currentState = State.Outro;
                }
                else
                    this.currentState = State.Done;
            }
        }

        public override void OnStart()
        {
            base.OnStart();
            SetEnabled(IntroGameObject, false);
            SetEnabled(LoopGameObject, false);
            SetEnabled(OutroGameObject, false);
            this.IntroClipIdx = !string.IsNullOrEmpty(IntroAnimName) ? this.Animator.GetClipIndex(IntroAnimName) : -1;
            this.LoopClipIdx = !string.IsNullOrEmpty(LoopAnimName) ? this.Animator.GetClipIndex(LoopAnimName) : -1;
            this.OutroClipIdx = !string.IsNullOrEmpty(OutroAnimName) ? this.Animator.GetClipIndex(OutroAnimName) : -1;
            //Play first animation found.
            if (this.IntroClipIdx != -1)
            {
                SetEnabled(IntroGameObject, true);
                this.Animator.CurrentClip = this.IntroClipIdx;
                this.Animator.Loop = false;
                this.currentState = State.Intro;
            }
            else
            if (LoopEnabled && this.LoopClipIdx != -1)
            {
                SetEnabled(LoopGameObject, true);
                this.Animator.CurrentClip = this.LoopClipIdx;
                this.Animator.Loop = true;
                this.currentState = State.Loop;
            }
            else
            if (this.OutroClipIdx != -1)
            {
                SetEnabled(OutroGameObject, true);
                this.Animator.CurrentClip = this.OutroClipIdx;
                this.Animator.Loop = false;
                this.currentState = State.Outro;
            }
            else
                this.currentState = State.Done;
        }


        public override void OnUpdate()
        {
            base.OnUpdate();
            switch (this.currentState)
            {
                case State.Intro:
                    // Switches one frame early: for a 1000 ms intro at TimeMS 984 with a 16 ms
                    // frame, 16 <= 16, so the next stage starts on the frame the intro would end.
                    if (this.Animator.CurrentClipLength - this.Animator.TimeMS <= this.Scene.DeltaTime.Milliseconds)
                    {
                        SetEnabled(IntroGameObject, false);
                        if (LoopEnabled && this.LoopClipIdx != -1)
                        {
                            SetEnabled(LoopGameObject, true);
                            this.Animator.CurrentClip = this.LoopClipIdx;
                            this.Animator.Loop = true;
                            this.currentState = State.Loop;
                        }
                        else
                        if (this.OutroClipIdx != -1)
                        {
                            SetEnabled(OutroGameObject, true);
                            this.Animator.CurrentClip = this.OutroClipIdx;
                            this.Animator.Loop = false;
                            this.currentState = State.Outro;
                        }
                        else
                        {
                            this.currentState = State.Done;
                        }
                    }
                break;
                // The loop state has no case, so a looping clip keeps running until TriggerEnd or
                // PlayLoopAnim changes the state.
                case State.Outro:
                    if (this.Animator.Time >= 1f)
                        this.currentState = State.Done;
                break;
                case State.Done:
				    this.GameObject.Destroy();
                break;
            }
        }

        /// <summary>
        /// Ignores null, so any of the three stage objects can be left unassigned.
        /// </summary>
        private void SetEnabled(GameObject go, bool enabled)
        {
            if(go != null)
                go.Enabled = enabled;
        }

        /// <summary>
        /// Hides all stage objects and, when looping is allowed and a loop clip exists, plays it
        /// from any state; otherwise everything stays hidden and the state is unchanged.
        /// </summary>
        public void PlayLoopAnim()
        {
            SetEnabled(IntroGameObject, false);
            SetEnabled(LoopGameObject, false);
            SetEnabled(OutroGameObject, false);
            if (LoopEnabled && this.LoopClipIdx != -1)
            {
                SetEnabled(LoopGameObject, true);
                this.Animator.CurrentClip = this.LoopClipIdx;
                this.Animator.Loop = true;
                this.currentState = State.Loop;
            }
        }

        public void ChangeLoopAnim(string newClipName)
        {
            // Resolves the new name right away and restarts the loop stage, even if the effect was
            // in its intro or outro.
            LoopAnimName = newClipName;
            this.LoopClipIdx = !string.IsNullOrEmpty(LoopAnimName) ? this.Animator.GetClipIndex(LoopAnimName) : -1;
            PlayLoopAnim();
        }
    }
}
