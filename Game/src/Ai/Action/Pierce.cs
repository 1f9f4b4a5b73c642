/*
 * Runs one dash through a target building as a forward-only state machine: Waiting, Piercing,
 * Finishing, with Interrupted entered through IsBlocked. While Waiting and off cooldown, it checks
 * that the nearest perimeter point is within the min and max distance and reachable along a
 * walkable line. It then finds an exit point on the far side and validates it before calling
 * DoPierce. Piercing moves the object at PierceSpeed, keeps the pathfinding agent in step and
 * calls PierceDamage every frame. After the end is reached, Finishing waits
 * PierceFinishDurationTime and sets IsDone.
 */
using System;
using System.Linq;

using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class Pierce : ISpecialAttackAction
    {
        // Job: Go through a barricade

        public enum State
        {
            Waiting,

            Piercing,
            Finishing,

            Interrupted,
        }

        private readonly AttackTarget target;
        public AttackTarget Target { get { return this.target; } }

        private readonly IPiercer piercer;
        private readonly IDashAi ai;

        private readonly PathfindingAgentComponent agent;
        private readonly GamePathfindingComponent pathfinding;

        public State currentState { get; private set; }

        public float pierceProgress { get; private set; }

        public Vector3 pierceStart { get; private set; }
        public Vector3 pierceEnd { get; private set; }

        public float pierceProgressNecessaryForDamage { get; private set; }
        public bool damageApplied { get; private set; }
        public ConstantTime timer { get; private set; }

        public bool IsDone { get; private set; }


        /// <summary>
        /// Both cost functions are shared by all instances: one validates the exit point, the other
        /// tests the approach line.
        /// </summary>
        private static readonly Func<int, int> ValidPositionCostFunc = GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, 0);
        private static readonly Func<int, int> FreeLineOfSightCost = GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, 0);

        private bool _isBlocked;

        public Pierce(AttackTarget target, IPiercer piercer, IDashAi ai)
        {
            //! \note it's the caller's responsibility to make sure that target is not null
            this.target = target;
            this.piercer = piercer;
            this.ai = ai;

            this.agent = piercer.GameObject.GetComponent<PathfindingAgentComponent>();
            pathfinding = GameplaySceneExtentions.GetGameplay(piercer.GameObject.Scene).GetComponent<GamePathfindingComponent>();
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
                    if (piercer.CooldownRemainingTime <= ConstantTime.Zero)
                    {
                        // 1. find position
                        var start = piercer.GameObject.WorldPosition;
                        var end = target.Building.NearestPointOnPerimeterFrom(start);

                        // 2. check pos validity
                        var inRange = (end - start).Length;
                        if (inRange >= piercer.SpecialAttackMinDistance && inRange <= piercer.SpecialAttackMaxDistance)
                        {
                            if (HasClearLineOfSight(start, end))
                            {
                                // 2.1. find a point at the other end
                                var end2 = target.Position - start;
                                end2.Y = 0.0f;
                                var exitPoint = target.Building.NearestPointOnPerimeterFrom(start + end2*2);
                                end2 = exitPoint - start;
                                end2 = (end2.Length + piercer.AttackRange) * end2.GetNormalized();
                                exitPoint = start + end2;

                                //2.2. check pos valid at the other end
                                var isValid = pathfinding.IsPositionValid(exitPoint, ValidPositionCostFunc);
                                // If the exit spot is not valid, one retry moves it on by the
                                // lunge distance: a lunge of 3 takes (16,0,0) to (19,0,0). Without
                                // a positive lunge, a failed check leaves the state at Waiting to
                                // try again next frame.
                                if (!isValid && piercer.SpecialAttackLungeDistance > 0.0f)
                                {
                                    exitPoint = exitPoint + piercer.SpecialAttackLungeDistance * end2.GetNormalized();
                                    isValid = pathfinding.IsPositionValid(exitPoint, ValidPositionCostFunc);
                                }
                                if (isValid)
                                {
                                    DoPierce(start, exitPoint);
                                    currentState = State.Piercing;
                                }
                            }
                        }
                    }
                    break;

                case State.Piercing:
                    // Progress grows by the distance travelled over the path length: length 16,
                    // PierceSpeed 8 and dt 0.1 add 0.05, so the pass takes 20 frames, or 2 s.
                    pierceProgress = GameMath.Clamp01(pierceProgress + (dt.Seconds * piercer.PierceSpeed) / ((pierceStart - pierceEnd).Length));
                    piercer.GameObject.WorldPosition = Vector3.Lerp(pierceStart, pierceEnd, pierceProgress);

                    piercer.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, pierceEnd - pierceStart, Vector3.Up), Vector3.Up);

                    // Unlike the jump, the agent is synced on every frame of the pass.
                    agent.SetPosition(piercer.GameObject.WorldPosition);
                    // The flag turns true once progress reaches the fraction of the path where the
                    // target center lies.
                    piercer.PierceDamage(target, pierceProgress >= pierceProgressNecessaryForDamage);
                    
                    if (pierceProgress >= 1)
                    {
                        currentState = State.Finishing;
                        piercer.StopPierce();
                        ai.CurrentAction = Game.Ai.ActionType.Attack;
                        timer = ConstantTime.Zero;
                    }
                    break;
                case State.Finishing:
                    if ((timer += dt) >= piercer.PierceFinishDurationTime)
                        IsDone = true;
                    break;
            }
        }

        public void Stop()
        {
            // Finishing and Interrupted have already called StopPierce, so only an active pass
            // needs it.
            if (currentState == State.Piercing)
                piercer.StopPierce();

            this.ai.CurrentAction = Game.Ai.ActionType.Idle;
        }


        private bool HasClearLineOfSight(Vector3 from, Vector3 to)
        {
            return pathfinding.IsWakable(from, to, FreeLineOfSightCost);
        }

        private void DoPierce(Vector3 from, Vector3 to)
        {
            pierceStart = from;
            pierceEnd = to;
            // Fraction of the path at the target center: 10 / 16 = 0.625 in the example above.
            pierceProgressNecessaryForDamage = ((target.Position - pierceStart).Length/(pierceEnd - pierceStart).Length);
            agent.ResetTarget();
            ai.CurrentAction = Game.Ai.ActionType.Attack;
            piercer.StartPierce();
        }

        #region ISpecialAttackAction implementation

        public bool IsBlocking { get {return currentState != State.Waiting;} }

        public bool IsBlocked
        {
            get { return this._isBlocked; }
            set
            {
                // Acts only on a change of value. Blocking affects only an active pass, which
                // stops and becomes Interrupted, and unblocking an Interrupted pass ends the
                // action. Waiting and Finishing ignore blocking.
                if (value != this._isBlocked)
                {
                    if (value)
                    {
                        if (currentState == State.Piercing)
                        {
                            piercer.StopPierce();
                            currentState = State.Interrupted;
                        }
                    }
                    else
                    {
                        if (currentState == State.Interrupted)
                            this.IsDone = true;
                    }
                }
                this._isBlocked = value;
            }
        }

        public void TryToEndSpecialAttack()
        {
            // Only a pierce that has not started can be cut short.
            if (currentState == State.Waiting)
            {
                this.IsDone = true;
            }
        }

        #endregion
    }
}
