/*
 * Drives one jump attack onto a target building as a state machine that only moves forward:
 * Waiting, Preparing, Jumping, Landing, with Interrupted entered through IsBlocked. While Waiting
 * and off cooldown, it takes the nearest perimeter point of the building and checks the distance
 * against the jumper's min and max. It then stops the jump AttackRange short, requires a walkable
 * line and calls DoJump. Preparing waits JumpDelayTime and Jumping moves the object along a
 * straight lerp. On arrival the pathfinding agent is synced, JumpHit and JumpStop run, and Landing
 * waits out the landing animation before setting IsDone. ai.IsJumping is raised for the flight and
 * lowered by Stop or an interruption.
 */
using System;
using System.Linq;

using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class JumpAttack : ISpecialAttackAction
    {
        // Job: Jump on a target, do AoE damage AND stick to the building



        public enum State
        {
            Waiting,

            Preparing,
            Jumping,
            Landing,

            Interrupted,
        }

        private readonly AttackTarget target;
        public AttackTarget Target { get { return this.target; } }

        private readonly IJumperAttacker jumper;
        private readonly IJumpAttackAi ai;

        private readonly PathfindingAgentComponent agent;
        private readonly GamePathfindingComponent pathfinding;

        public float jumpProgress { get; private set; }

        public Vector3 jumpStart { get; private set; }
        public Vector3 jumpEnd { get; private set; }

        public State currentState { get; private set; }
        public ConstantTime timer { get; private set; }

        public bool IsDone { get; private set; }
        /// <summary>
        /// Cost function handed to the walkability test in HasClearLineOfSight.
        /// </summary>
        private readonly Func<int, int> freeLineOfSightCost = GamePathfindingComponent.MakeCostFunc(0, -1, 0, -1, 0);

        private bool _isBlocked;

        public JumpAttack(AttackTarget target, IJumperAttacker jumper, IJumpAttackAi ai)
        {
            //! \note it's the caller's responsibility to make sure that target is not null
            this.target = target;
            this.jumper = jumper;
            this.ai = ai;

            this.agent = jumper.GameObject.GetComponent<PathfindingAgentComponent>();
            pathfinding = GameplaySceneExtentions.GetGameplay(jumper.GameObject.Scene).GetComponent<GamePathfindingComponent>();
        }

        public void Start()
        {
            currentState = State.Waiting;
        }

        public void Update(ConstantTime dt)
        {
            switch (currentState)
            {
                case State.Waiting:
                    // if cooldown available:
                    if (jumper.CooldownRemainingTime <= ConstantTime.Zero)
                    {
                        // 1. find position
                        var start = jumper.GameObject.WorldPosition;
                        // Nothing else in Waiting changes state, so this check is retried every
                        // frame until cooldown, range and line of sight all pass.
                        var end = target.Building.NearestPointOnPerimeterFrom(start);

                        // 2. check pos validity
                        var jumpVector = end - start;
                        var jumpDistance = jumpVector.Length;
                        var inMinMaxRange = jumpDistance >= jumper.JumpDistanceMin
                                            && jumpDistance <= jumper.JumpDistanceMax;
                        if (inMinMaxRange)
                        {
                            // Shortens the jump so it lands AttackRange before the perimeter
                            // point: a distance of 10 with AttackRange 2 gives a jump of 8 in the
                            // same direction.
                            jumpVector = (jumpDistance - jumper.AttackRange) * jumpVector.GetNormalized();
                            var lineOfSigth = HasClearLineOfSight(start, start + jumpVector);
                            if (lineOfSigth)
                            {
                                DoJump(start, start + jumpVector);
                                currentState = State.Preparing;
                                timer = ConstantTime.Zero;
                            }
                        }
                    }
                    break;

                case State.Preparing:
                    // timer was zeroed when the jump began, and the strict comparison needs it to
                    // exceed JumpDelayTime.
                    if ((timer += dt) > jumper.JumpDelayTime)
                    {
                        currentState = State.Jumping;
                        ai.IsJumping = true;
                    }
                    break;
                case State.Jumping:
                    // Flight time is JumpDuration minus the delay and landing times: 1.5 - 0.3 -
                    // 0.4 = 0.8 s, so dt 0.1 adds 0.125 and arrival takes eight frames. Progress
                    // is clamped to 1 and never reset, which fits the single jump each instance
                    // can make, since no state leads back to Waiting.
                    jumpProgress = GameMath.Clamp01(jumpProgress + (dt.Seconds / (jumper.JumpDuration - jumper.JumpDelayTime.Seconds - jumper.JumpLandingAnimDurationTime.Seconds)));
                    jumper.GameObject.WorldPosition = Vector3.Lerp(jumpStart, jumpEnd, jumpProgress);

                    jumper.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, jumpEnd - jumpStart, Vector3.Up), Vector3.Up);

                    if (jumpProgress >= 1)
                    {
                        // The lerp moved the object directly, so the pathfinding agent is told its
                        // new position before the hit.
                        agent.SetPosition(jumper.GameObject.WorldPosition);
                        jumper.JumpHit(target);
                        jumper.JumpStop();
                        currentState = State.Landing;
                        ai.CurrentAction = Game.Ai.ActionType.Attack;
                        timer = ConstantTime.Zero;                        
                    }
                    break;

                case State.Landing:
                    if ((timer += dt) >= jumper.JumpLandingAnimDurationTime)
                        this.IsDone = true;
                    break;
            }
        }

        public void Stop()
        {
            // Landing already ran JumpStop on arrival, so only Preparing and Jumping call it here;
            // an interruption has already lowered IsJumping.
            if (currentState == State.Preparing || currentState == State.Jumping || currentState == State.Landing)
            {
                if (currentState != State.Landing)
                    jumper.JumpStop();
                ai.IsJumping = false;
            }

            this.ai.CurrentAction = Game.Ai.ActionType.Idle;
        }


        private bool HasClearLineOfSight(Vector3 from, Vector3 to)
        {
            return pathfinding.IsWakable(from, to, freeLineOfSightCost);
        }

        private void DoJump(Vector3 from, Vector3 to)
        {
            jumpStart = from;
            jumpEnd = to;
            agent.ResetTarget();
            ai.CurrentAction = Game.Ai.ActionType.Attack;
            jumper.JumpStart();

            jumper.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, to - from, Vector3.Up), Vector3.Up);
        }

        #region ISpecialAttackAction implementation

        /// <summary>
        /// Once a jump is under way, the action blocks others.
        /// </summary>
        public bool IsBlocking { get { return currentState != State.Waiting; } }

        public bool IsBlocked
        {
            get { return this._isBlocked; }
            // Acts only on a change of value. Blocking during Jumping or Landing stops the jump
            // and marks it Interrupted; Preparing is left as it is. Unblocking an Interrupted jump
            // ends the action. Unblocking during Preparing restarts its delay, reissues JumpStart
            // and turns the jumper toward the landing point again.
            set
            {
                if (value != this._isBlocked)
                {
                    if (value)
                    {
                        if (currentState != State.Waiting && currentState != State.Preparing && currentState != State.Interrupted)
                        {
                            jumper.JumpStop();
                            currentState = State.Interrupted;
                            ai.IsJumping = false;
                        }
                    }
                    else
                    {
                        if (currentState == State.Interrupted)
                        {
                            this.IsDone = true;
                        }
                        else if (currentState == State.Preparing)
                        {
                            timer = ConstantTime.Zero;
                            ai.CurrentAction = Game.Ai.ActionType.Attack;
                            jumper.JumpStart();

                            jumper.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, jumpEnd - jumpStart, Vector3.Up), Vector3.Up);
                        }
                    }
                }
                this._isBlocked = value;
            }
        }

        /// <summary>
        /// Ends the action only if no jump has started; a jump in progress runs to its end.
        /// </summary>
        public void TryToEndSpecialAttack()
        {
            if (currentState == State.Waiting)
            {
                this.IsDone = true;
            }
        }

        #endregion
    }
}
