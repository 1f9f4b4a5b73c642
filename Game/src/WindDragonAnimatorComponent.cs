/*
 * Drives the animation clip of a wind dragon troop's embedded animator from its soldier's events
 * and its attacking flag. OnStart gives each configured animation a power-of-two state id, maps
 * ids to clip indices and subscribes to the soldier's events. OnUpdate then moves the state each
 * frame. While attacking, the chain runs from a transition out of idle, to the attack clip, then
 * back to idle once each clip's normalized time reaches 1. Every state change goes through the
 * CurrentAnim setter, which shares the id-to-clip map and the looping bitmask that AddAnim fills.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using Game;
using Component = Ixtarex.Engine.Component;

namespace Game
{
    [Component("Game Specific/Troops/Wind Dragon Animator")]
    internal class WindDragonAnimatorComponent : Component
    {
        /// <summary>
        /// Each entry's (Start, End] window is tested against the current clip's normalized time.
        /// Attack-side entries are checked while an idle-like clip plays, and idle-side entries
        /// while the attack or an attack transition plays.
        /// </summary>
        public List<AnimRange> PossibleTransitionToAttackAnims { get; set; }
        public List<AnimRange> PossibleTransitionToIdleAnims { get; set; }

        public string IdleAnim { get; set; }
        public string BuildPhaseIdleAnim { get; set; }


        public string AttackAnim { get; set; }


        public string BattleIntroIdleAnim { get; set; }
        public string BattleIntroAnim { get; set; }
        public string VictoryAnim { get; set; }

        public string VictoryIdleAnim { get; set; }


        public bool AttackAnimIsLooping { get; set; }

        public EmbeddedAnimatorComponent EmbeddedAnimator { get; set; }

        /// <summary>
        /// Optional ids stay -1 when their animation name is empty. SetIdle, DoBattleIntro and
        /// DoVictory test for -1 and skip the missing states.
        /// </summary>
        protected int AttackId = -1;
        protected int IdleId = -1;
        protected int BuildPhaseIdleId = -1;
        protected int BattleIntroIdleId = -1;
        protected int BattleIntroId = -1;
        protected int VictoryId = -1;
        protected int VictoryIdleId = -1;


        /// <summary>
        /// Setting the id always stores it, but the animator changes only when the id has a mapped
        /// clip. With no EmbeddedAnimator, or an id AddAnim never mapped, only the id changes.
        /// </summary>
        [Browsable(false), DoNotSerialize]
        protected int CurrentAnim
        {
            get
            {
                return _currentAnimId;
            }
            set
            {
                _currentAnimId = value;
                if (EmbeddedAnimator != null)
                {
                    int rawAnimIdx = clipIds.GetValueOrDefault(value, -1);
                    if (rawAnimIdx != -1)
                    {
                        EmbeddedAnimator.CurrentClip = rawAnimIdx;
                        // State ids are single bits, so a nonzero AND means the state is looping.
                        // For example, idle as 2 (looping) and attack as 4 (not looping) give
                        // loopingStates 2, so 4 & 2 is 0 and the attack clip plays once.
                        EmbeddedAnimator.Loop = (value & loopingStates) != 0;
                        // Each switch resets speed to 1, but OnUpdate overwrites it with the
                        // soldier's SpeedHandicap every frame.
                        EmbeddedAnimator.TimeScale = 1.0f;
                    }
                }
            }
        }


        /// <summary>
        /// Maps state id to the animator's clip index. It is filled only when EmbeddedAnimator is
        /// set at OnStart.
        /// </summary>
        protected Dictionary<int, int> clipIds = new Dictionary<int, int>();
        private int _currentAnimId;

        private IAnimatedSoldier soldier;

        private bool battleIntroPlayed = false;
        private bool victoryPlayed = false;
        private PhaseComponent phaseComponent;

        [Browsable(false), DoNotSerialize]
        public float AnimationSpeed
        {
            get
            {
                return EmbeddedAnimator != null ? EmbeddedAnimator.TimeScale : 1;
            }
            set
            {
                if (EmbeddedAnimator != null)
                    EmbeddedAnimator.TimeScale = value;
            }
        }

        /// <summary>
        /// AddAnim shifts before using the value, so the first id handed out is 2, then 4, 8 and so
        /// on. 0 and -1 never collide with a real id.
        /// </summary>
        private int stateIdCounter = 1;
        protected int loopingStates;

        public class AnimRange
        {
            public string AnimName { get; set; }
            public bool IsLooping { get; set; }
            public float Start { get; set; }
            public float End { get; set; }

            /// <summary>
            /// Holds the state id returned by AddAnim, not a raw clip index, so it can be compared
            /// directly with CurrentAnim.
            /// </summary>
            public int ClipId;
        }

        protected int AddAnim(string clipName, bool looping)
        {
            // The shift updates the counter and yields the new id in one step. For example, with
            // the counter at 4 this returns 8 and leaves 8 for the next call.
            int state = stateIdCounter <<= 1;
            if (looping)
                loopingStates |= state;

            if (EmbeddedAnimator != null)
                clipIds.Add(state, EmbeddedAnimator.GetClipIndex(clipName));

            return state;
        }

        public WindDragonAnimatorComponent()
        {
            PossibleTransitionToAttackAnims = new List<AnimRange>();
            PossibleTransitionToIdleAnims = new List<AnimRange>();
        }

        public override void OnStart()
        {
            base.OnStart();

            phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
            // The soldier is looked up on this object first, then on each parent in order,
            // stopping at the first match.
            soldier = GameObject.AllComponents.FirstOrDefault(x => x is IAnimatedSoldier) as IAnimatedSoldier;

            if (soldier == null)
            {
                foreach (var got in GameObject.Parents)
                {
                    soldier = got.Components.FirstOrDefault(x => x is IAnimatedSoldier) as IAnimatedSoldier;
                    if (soldier != null)
                        break;
                }

            }

            // The intro counts as already played in the build phase, after the battle intro has
            // ended, or for defensive soldiers. SetIdle then never picks the intro idle for them.
            if (phaseComponent.CurrentPhase == PhaseComponent.Phase.Build || Scene.GetGameplay().GetComponent<AttackPhaseComponent>().BattleIntroOver || soldier.IsDefensive)
            {
                battleIntroPlayed = true;
            }

            IdleId = AddAnim(IdleAnim, true); // always present
            AttackId = AddAnim(AttackAnim, AttackAnimIsLooping); // always present

            soldier.DoVisualAttackNEvent += DoVisualAttackN;

            if (!string.IsNullOrEmpty(BattleIntroIdleAnim))
            {
                BattleIntroIdleId = AddAnim(BattleIntroIdleAnim, true);

            }
            if (!string.IsNullOrEmpty(BattleIntroAnim))
            {
                BattleIntroId = AddAnim(BattleIntroAnim, false);
                soldier.DoBattleIntroEvent += DoBattleIntro;

            }
            if (!string.IsNullOrEmpty(VictoryAnim))
            {
                VictoryId = AddAnim(VictoryAnim, false);
                soldier.DoVictoryEvent += DoVictory;

            }

            if (!string.IsNullOrEmpty(VictoryIdleAnim))
            {
                VictoryIdleId = AddAnim(VictoryIdleAnim, true);

            }

            if (!string.IsNullOrEmpty(BuildPhaseIdleAnim))
            {
                BuildPhaseIdleId = AddAnim(BuildPhaseIdleAnim, true);

            }
            soldier.DoIdleEvent += DoIdle;

            // Transition entries get ids after the named animations, so their ids sit above every
            // fixed state.
            foreach (var transition in PossibleTransitionToAttackAnims)
            {
                transition.ClipId = AddAnim(transition.AnimName, transition.IsLooping);
            }

            foreach (var transition in PossibleTransitionToIdleAnims)
            {
                transition.ClipId = AddAnim(transition.AnimName, transition.IsLooping);
            }

            // SetIdle chooses the starting idle by phase and flags before the first update runs.
            SetIdle();
            if (EmbeddedAnimator != null)
                EmbeddedAnimator.CurrentClip = clipIds[CurrentAnim];
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            AnimationSpeed = soldier.SpeedHandicap;

            if (soldier.Attacking)
            {
                UpdateAttackAnimation();
            }
            else
            {
                UpdateIdleAnimation();
            }
        }

        public override void OnStop()
        {
            soldier.DoVisualAttackNEvent -= DoVisualAttackN;
            soldier.DoIdleEvent -= DoIdle;
            soldier.DoBattleIntroEvent -= DoBattleIntro;
            soldier.DoVictoryEvent -= DoVictory;
            base.OnStop();
        }

        /// <summary>
        /// A transition into idle that finishes while attacking jumps to an attack transition. An
        /// attack transition that finishes starts the attack clip. A finished attack clip returns
        /// to idle through SetIdle. Time of 1 or more is treated as the clip having ended.
        /// </summary>
        protected virtual void UpdateAttackAnimation()
        {
            if (PossibleTransitionToIdleAnims.Any(x => x.ClipId == CurrentAnim))
            {
                if (EmbeddedAnimator != null && EmbeddedAnimator.Time >= 1)
                {
                    CurrentAnim = SelectTransitionToAttackAnim();
                }
            }
            else if (PossibleTransitionToAttackAnims.Any(x => x.ClipId == CurrentAnim))
            {
                if (EmbeddedAnimator != null && EmbeddedAnimator.Time >= 1)
                {
                    CurrentAnim = AttackId;
                }
            }
            else if (IsAttackAnim(CurrentAnim))
            {
                if (EmbeddedAnimator != null && EmbeddedAnimator.Time >= 1)
                {
                    // Called with Time at 1 or more, so SetIdle's window lookup only matches an
                    // idle transition whose range covers that end time.
                    SetIdle();
                }
            }
            else if (CurrentAnim == IdleId)
                SetIdle();
        }

        /// <summary>
        /// The battle intro and victory clips are not in this test, so they keep playing until
        /// DoIdle, an attack or another event replaces them.
        /// </summary>
        private void UpdateIdleAnimation()
        {
            if (
                PossibleTransitionToIdleAnims.Any(x => x.ClipId == CurrentAnim) ||
                PossibleTransitionToAttackAnims.Any(x => x.ClipId == CurrentAnim) ||
                IsAttackAnim(CurrentAnim))
            {
                if (EmbeddedAnimator != null && EmbeddedAnimator.Time >= 1)
                {
                    SetIdle();
                }
            }
        }

        public void DoVisualAttackN(int n)
        {
            CurrentAnim = SelectTransitionToAttackAnim();
        }

        /// <summary>
        /// From an idle-like clip, the transition whose window holds the idle's current time is
        /// chosen. For example, Time 0.4 against a (0.3, 0.6] entry picks that entry. With no
        /// match, it goes straight to the attack clip.
        /// </summary>
        private int SelectTransitionToAttackAnim()
        {
            if (IsIdleAnim(CurrentAnim))
            {
                var time = EmbeddedAnimator != null ? EmbeddedAnimator.Time : 0;

                var transition = PossibleTransitionToAttackAnims.FirstOrDefault(x => time > x.Start && time <= x.End);
                return transition != null ? transition.ClipId : AttackId;
            }
            else
            {
                // From any other state, the first listed transition is used regardless of time.
                // With an empty list, the attack clip is used.
                var transition = PossibleTransitionToAttackAnims.FirstOrDefault();

                return transition != null ? transition.ClipId : AttackId;
            }
        }


        protected bool IsAttackAnim(int anim)
        {
            return anim == AttackId;
        }

        /// <summary>
        /// Priority runs build-phase idle first, then intro idle before the intro has played, then
        /// victory idle after victory. Next comes a time-matched idle transition when leaving an
        /// attack or attack transition, and plain idle last.
        /// </summary>
        protected void SetIdle()
        {
            if (phaseComponent.CurrentPhase == PhaseComponent.Phase.Build && BuildPhaseIdleId != -1)
            {
                CurrentAnim = BuildPhaseIdleId;
            }
            else if (!battleIntroPlayed && BattleIntroIdleId != -1)
            {
                CurrentAnim = BattleIntroIdleId;
            }
            else if (victoryPlayed && VictoryIdleId != -1)
            {
                CurrentAnim = VictoryIdleId;
            }
            else if (IsAttackAnim(CurrentAnim) || PossibleTransitionToAttackAnims.Any(x => x.ClipId == CurrentAnim))
            {
                // For example, an attack clip at Time 1.0 with an idle entry of (0.9, 1.1] selects
                // that entry. No match falls back to IdleId.
                var time = EmbeddedAnimator != null ? EmbeddedAnimator.Time : 0;
                var transition = PossibleTransitionToIdleAnims.FirstOrDefault(x => time > x.Start && time <= x.End);
                CurrentAnim = transition != null ? transition.ClipId : IdleId;
            }
            else
            {
                CurrentAnim = IdleId;
            }
        }

        /// <summary>
        /// Optional ids left at -1 never equal a real state id, so missing idle variants add no
        /// false matches.
        /// </summary>
        protected bool IsIdleAnim(int anim)
        {
            return PossibleTransitionToIdleAnims.Any(x => x.ClipId == anim) || anim == IdleId || anim == BuildPhaseIdleId || anim == BattleIntroIdleId || anim == VictoryIdleId;
        }

        public void DoIdle()
        {
            SetIdle();
        }

        public void DoBattleIntro()
        {
            if (BattleIntroId != -1)
                CurrentAnim = BattleIntroId;

            // Set even when no intro clip exists, so SetIdle stops choosing the intro idle after
            // this event.
            battleIntroPlayed = true;
        }

        public void DoVictory()
        {
            if (VictoryId != -1)
                CurrentAnim = VictoryId;

            // This flag lets SetIdle switch to the victory idle once the victory clip hands back
            // to idle.
            victoryPlayed = true;
        }

        private bool IsLooping(int StateId)
        {
            return (CurrentAnim & loopingStates) != 0;
        }
    }

}
