/*
 * Casts a curse on a building target once the curser's cooldown has finished and the nearest point
 * on the building's perimeter is within special-attack range. Starting the cast plays the curse
 * and faces the target. The projectile is launched once after a delay, and the action ends when
 * the animation time has passed. It can be ended early only while it is still waiting for range.
 */
using System;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class Curse : ISpecialAttackAction
    {
        private readonly AttackTarget target;
        private readonly ICurser curser;
        private readonly ICurseAi ai;
        private readonly ObjectTrackerComponent objectTracker;
        private readonly PathfindingAgentComponent agent;
        private readonly GamePathfindingComponent pathfinding;
        
        /// <summary>
        /// Stored only for the IsBlocked property; blocking does not change the curse's state.
        /// </summary>
        private bool _isBlocked;

        public AttackTarget Target
        {
            get { return target; }
        }

        public State currentState { get; private set; }
        public ConstantTime timer { get; private set; }
        public bool CurseCasted { get; private set; }

        public Curse(AttackTarget target, ICurser curser, ICurseAi ai)
        {
            this.target = target;
            this.curser = curser;
            this.ai = ai;
            agent = curser.GameObject.GetComponent<PathfindingAgentComponent>();
            pathfinding = curser.GameObject.Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
            objectTracker = curser.GameObject.Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
        }

        public void Start()
        {
            currentState = State.WalkingToRange;
            timer = ConstantTime.Zero;
            CurseCasted = false;
        }

        public void Update(ConstantTime dt)
        {
            switch (currentState)
            {
                case State.WalkingToRange:
                {
                    // Range is checked only after the cooldown is over, measured from the curser's
                    // own position with no height offset to the nearest perimeter point.
                    if (curser.CooldownRemainingTime <= ConstantTime.Zero)
                    {
                        var startWorldPosition = curser.GameObject.WorldPosition;
                        var endWorldPosition = target.Building.NearestPointOnPerimeterFrom(startWorldPosition);
                        var targetOffset = endWorldPosition - startWorldPosition;
                        float targetDistance = targetOffset.Length;
                        if (targetDistance <= curser.SpecialAttackRange)
                        {
                            DoCurse();
                            timer = ConstantTime.Zero;
                            currentState = State.Curse;
                        }
                    }
                }
                    break;
                case State.Curse:
                    timer += dt;
                    // Because of the else, the end check is skipped on the frame the projectile
                    // launches. E.g. a 0.5s delay with a 1.2s animation casts after 0.5s and
                    // finishes after 1.2s; if the animation is shorter than the delay, the action
                    // finishes one Update after the cast.
                    if (!CurseCasted && timer > curser.CurseProjectileDelayTime)
                    {
                        CurseCasted = true;
                        curser.CastCurse(target);
                    } else if (timer > curser.CurseAnimDurationTime)
                    {
                        IsDone = true;
                    }
                    break;
            }
        }

        public void Stop()
        {
            ai.CurrentAction = ActionType.Idle;
        }

        public bool IsDone { get; private set; }

        public bool IsBlocking
        {
            // Blocking from the moment the curse starts until the action ends.
            get { return (currentState != State.WalkingToRange); }
        }

        public bool IsBlocked
        {
            get { return _isBlocked; }
            set
            {
                _isBlocked = value;
            }
        }

        public void TryToEndSpecialAttack()
        {
            // Once the curse has started, a request to end it is ignored so the cast completes.
            if (currentState == State.WalkingToRange)
            {
                IsDone = true;
            }
        }

        private void DoCurse()
        {
            agent.ResetTarget();

            ai.CurrentAction = ActionType.Attack;
            curser.StartCurse();

            // Turns about the up axis only, toward the target's position.
            curser.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, target.Position - curser.GameObject.WorldPosition , Vector3.Up), Vector3.Up);
        }

        public enum State
        {
            WalkingToRange,
            Curse
        }
    }
}
