/*
 * Picks a worker sprite animation each frame from the worker's state: working takes priority over
 * moving, and moving over idle. Changing State swaps the animation and resets playback speed to 1,
 * and while walking the speed then follows the worker's AnimSpeed. OnStart must run before
 * OnUpdate, because it resolves the sprite, the pathfinding agent and the worker.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Troops/Worker Animator", false)]
    public class WorkerAnimatorComponent : Component
    {
        public enum CurrentState
        {
            Idle,
            Walk,
            Work
        };

        private CurrentState state = CurrentState.Idle;

        const string idleAnim = "idle";
        const string workAnim = "work";
        const string moveAnim = "walk";

        /// <summary>
        /// Covers every CurrentState value, so the State setter's lookup finds each defined state.
        /// </summary>
        static Dictionary<CurrentState, string> stateAnims = new Dictionary<CurrentState, string>()
        {
            {CurrentState.Idle, idleAnim},
            {CurrentState.Walk, moveAnim},
            {CurrentState.Work, workAnim},
        };

        ReadOnlyPathfindingAgentComponent agent;

        WorkerComponent worker;

        [DoNotSerialize]
        [Browsable(false)]
        public CurrentState State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
                // Each assignment resets speed to 1, even for the same state, which is why
                // OnUpdate assigns only when the state changes.
                Sprite.Animation = stateAnims[state];
                Sprite.TimeScale = 1f;
            }
        }

        [Browsable(false)]
        [DoNotSerialize]
        public float AnimationSpeed
        {
            get
            {
                return Sprite != null ? Sprite.TimeScale : 1f;
            }
            set
            {
                if (Sprite != null) Sprite.TimeScale = value;
            }
        }

        public GameSpriteComponent Sprite { get; set; }

        public override void OnStart()
        {
            // A sprite set beforehand is kept; otherwise the one on the same object is used.
            if (Sprite == null) Sprite = GetComponent<GameSpriteComponent>();
            agent = GetComponent<ReadOnlyPathfindingAgentComponent>();
            worker = GetComponent<WorkerComponent>();
            Sprite.Animation = idleAnim;
            Sprite.Direction = GameObject.Front;
            State = CurrentState.Idle;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (worker.IsWorking)
            {
                if (State != CurrentState.Work) State = CurrentState.Work;
            }
            else if (agent.IsMoving)
            {
                if (State != CurrentState.Walk) State = CurrentState.Walk;

                // Applied on every walking frame after any state change, so the State setter's
                // reset to 1 is overwritten in the same frame.
                AnimationSpeed = worker.AnimSpeed;
            }
            else
            {
                if (State != CurrentState.Idle) State = CurrentState.Idle;
            }

            // Facing is refreshed every frame so the sprite follows the object's front as it
            // turns.
            Sprite.Direction = GameObject.Front;
        }
    }
}
