/*
 * Performs a dash attack. The unit waits until its cooldown is over and the target lies within the
 * dash distance window, then moves in a straight line at a fixed speed. It sets its position
 * directly and keeps the pathfinding agent in step. On arrival it damages a living target and may
 * stun a stunnable building, then holds a hit phase for a set time before finishing. Becoming
 * blocked mid-dash stops the dash and marks it Interrupted, and unblocking afterwards ends the
 * action.
 */
using System;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game.Ai.Action
{
    class Dash : ISpecialAttackAction
    {
        private readonly AttackTarget target;
        private readonly IDashAi ai;
        private readonly PathfindingAgentComponent agent;
        private readonly GamePathfindingComponent pathfinding;
        /// <summary>
        /// Cost function for the pathfinding line check along the dash path; its arguments differ
        /// from the beam's.
        /// </summary>
        private readonly Func<int, int> freeLineOfSightCost = GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, -1);
        private readonly IDasher dasher;
        
        private bool _isBlocked;

        public AttackTarget Target
        {
            get { return target; }
        }

        public float dashProgress { get; private set; }
        public Vector3 dashStart { get; private set; }
        public Vector3 dashEnd { get; private set; }

        public State currentState { get; private set; }
        public ConstantTime timer { get; private set; }

        public Dash(AttackTarget target, IDasher dasher, IDashAi ai)
        {
            this.target = target;
            this.ai = ai;
            this.dasher = dasher;
            agent = dasher.GameObject.GetComponent<PathfindingAgentComponent>();
            pathfinding = dasher.GameObject.Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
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
                {
                    if (dasher.CooldownRemainingTime <= ConstantTime.Zero)
                    {
                        Vector3 startWorldPosition = dasher.GameObject.WorldPosition;
                        // A reserved attack location is used as the exact destination; otherwise
                        // the nearest point on the target building's perimeter is used.
                        var endWorldPosition = target.AttackLocationReserved ? target.ReservedAttackLocation : target.Building.NearestPointOnPerimeterFrom(startWorldPosition);
                        Vector3 delta = endWorldPosition - startWorldPosition;
                        float dist = delta.Length;
                        if (dist >= dasher.DashDistanceMinMax.X && dist <= dasher.DashDistanceMinMax.Y)
                        {
                            // Without a reservation, the dash is shortened so it stops at attack
                            // range; e.g. a distance of 10 with AttackRange 2 gives an 8-unit dash
                            // in the same direction. The distance window is checked on the full
                            // distance, before this shortening.
                            if (!target.AttackLocationReserved)
                                delta = (dist - dasher.AttackRange)*delta.GetNormalized();

                            // The line check runs on the shortened segment, so the dash starts
                            // only if that straight path passes.
                            if (HasClearLineOfSight(startWorldPosition, startWorldPosition + delta))
                            {
                                DoDash(startWorldPosition, startWorldPosition + delta);
                                currentState = State.Dashing;
                            }
                        }
                    }
                }
                    break;
                case State.Dashing:
                    // Progress grows by speed × dt divided by dash length, clamped to 1; e.g.
                    // speed 20, length 8 and dt 0.1s add 0.25 per Update, so the dash takes four
                    // Updates.
                    dashProgress = GameMath.Clamp01(dashProgress + dasher.DashSpeed *
                                                    dt.Seconds/dashStart.Distance(dashEnd));
                    dasher.GameObject.WorldPosition = Vector3.Lerp(dashStart, dashEnd, dashProgress);
                    dasher.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, dashEnd - dashStart, Vector3.Up), Vector3.Up);
                    // Keeps the agent's position in step with the object that is moved directly.
                    agent.SetPosition(dasher.GameObject.WorldPosition);
                    if (dashProgress >= 1.0f)
                    {
                        // Damage and stun apply only to a living target, but the hit phase runs
                        // either way.
                        if (target.IsAlive)
                        {
                            dasher.DashAttackDamage(target, dashEnd);
                            
                            if (target.Building != null)
                            {
                                // The stun needs an IStunnable component on the target object that
                                // allows stunning; the stun itself is applied through the
                                // building.
                                var stunnableComp = (target.GameObject.Components.FirstOrDefault(x => x is IStunnable) as IStunnable);
                                if (stunnableComp != null && stunnableComp.CanStun)
                                    target.Building.Stun(ConstantTime.FromSeconds(dasher.StunDuration), dasher.StunVfx,
                                        new SimpleOverlay(dasher.StunOverlayColorAdd, dasher.StunOverlayMultiply, 1f,
                                            0.25f, 0.25f));
                            }
                        }

                        dasher.DashHit();
                        dasher.StopDash();
                        currentState = State.DashHit;
                        ai.CurrentAction = ActionType.Attack;
                        timer = ConstantTime.Zero;
                    }
                    break;
                case State.DashHit:
                    // The timer counts from the hit, and the action ends once DashHitDurationTime
                    // has elapsed.
                    if ((timer += dt) >= dasher.DashHitDurationTime)
                        IsDone = true;
                    break;
            }
        }

        public void Stop()
        {
            if (currentState == State.Dashing)
                dasher.StopDash();
            ai.CurrentAction = ActionType.Idle;
        }

        private bool HasClearLineOfSight(Vector3 from, Vector3 to)
        {
            return pathfinding.IsWakable(from, to, freeLineOfSightCost);
        }

        private void DoDash(Vector3 from, Vector3 to)
        {
            dashStart = from;
            dashEnd = to;
            agent.ResetTarget();
            ai.CurrentAction = ActionType.Attack;
            dasher.StartDash();
        }

        public bool IsDone { get; private set; }

        public bool IsBlocking
        {
            get { return (currentState != State.Waiting); }
        }

        public bool IsBlocked
        {
            get { return _isBlocked; }
            set
            {
                if (value != _isBlocked)
                {
                    if (value)
                    {
                        // Only a dash in motion can be interrupted; the waiting and hit phases
                        // ignore blocking.
                        if (currentState == State.Dashing)
                        {
                            dasher.StopDash();
                            currentState = State.Interrupted;
                        }
                    }
                    else
                    {
                        // Unblocking after an interruption ends the action instead of resuming the
                        // dash.
                        if (currentState == State.Interrupted)
                            IsDone = true;
                    }
                }
                _isBlocked = value;
            }
        }

        public void TryToEndSpecialAttack()
        {
            // Units set to always dash cannot cancel while waiting, and a dash already under way
            // is never cancelled this way.
            if (!dasher.AlwaysDash && currentState == State.Waiting)
            {
                IsDone = true;
            }
        }

        public enum State
        {
            Waiting,
            Dashing,
            DashHit,
            Interrupted
        }
    }
}
