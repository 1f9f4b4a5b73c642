/*
 * Drives a special attack against a building in two states. First it waits until the caster's
 * cooldown is over, the nearest point of the building's perimeter is within special attack range
 * and the straight path to that point passes a walkability check. Then it faces the caster toward
 * the target, starts the cast and waits for the cast animation to finish before firing. Once the
 * cast begins the action reports itself as blocking, and a request to end early is honoured only
 * before that point.
 */
using System;
using System.Linq;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class AquaSphere : ISpecialAttackAction
    {
        public enum State
        {
            WalkingToRange,
            CastAquaSphere,
        }

        public AttackTarget Target
        {
            get { return target; }
        }

        readonly AttackTarget target;
        readonly IAquaSphereCaster caster;
        readonly IAquaSphereAi ai;
        readonly System.Func<int, int> freeLineOfSightCost = GamePathfindingComponent.MakeCostFunc(0, -1, 0, -1, 0);
        readonly ObjectTrackerComponent objectTracker;
        readonly PathfindingAgentComponent agent;
        readonly GamePathfindingComponent pathfinding;

        bool _isBlocked;
        public State currentState { get; private set; }

        public ConstantTime timer { get; private set; }

        public AquaSphere(AttackTarget target, IAquaSphereCaster caster, IAquaSphereAi ai)
        {
            this.target = target;
            this.caster = caster;
            this.ai = ai;

            agent = caster.GameObject.GetComponent<PathfindingAgentComponent>();
            pathfinding = caster.GameObject.Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
            objectTracker = caster.GameObject.Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
        }

        public void Start()
        {
            this.currentState = State.WalkingToRange;
            this.timer = ConstantTime.Zero;
        }

        public void Update(ConstantTime dt)
        {
            switch (currentState)
            {
                case State.WalkingToRange:
                    // If any check fails, the action stays in this state and tries again on the
                    // next update.
                    if (caster.CooldownRemainingTime <= ConstantTime.Zero)
                    {
                        var position = caster.GameObject.WorldPosition;
                        var closestPoint = target.Building.NearestPointOnPerimeterFrom(position);
                        var distance = closestPoint - position;
                        var dist = distance.Length;
                        if (dist <= caster.SpecialAttackRange)
                        {
                            if (HasClearLineOfSight(position, position + distance))
                            {
                                StartAquaSphere();
                                // Restarts the timer so the animation wait below counts from the
                                // moment the cast began.
                                this.timer = ConstantTime.Zero;
                                this.currentState = State.CastAquaSphere;
                            }
                        }
                    }
                    break;

                case State.CastAquaSphere:

                    // Adds the step first, then compares with a strict greater-than. With a 1 s
                    // animation and 0.4 s steps, the cast fires on the third update, at 1.2 s.
                    if ((this.timer += dt) > caster.AquaSphereAnimDurationTime)
                    {
                        caster.CastAquaSphere(target);
                        this.IsDone = true;
                    }
                    break;
            }
        }

        public void Stop()
        {

        }

        public bool IsDone { get; private set; }
        /// <summary>
        /// From the start of the cast on, actions lower in an action stack are held back.
        /// </summary>
        public bool IsBlocking { get { return this.currentState != State.WalkingToRange; } }
        public bool IsBlocked { get { return _isBlocked; } set { _isBlocked = value; } }

        /// <summary>
        /// Once casting has begun this request is ignored, and the action runs until the sphere is
        /// cast.
        /// </summary>
        public void TryToEndSpecialAttack()
        {
            if (this.currentState == State.WalkingToRange)
            {
                this.IsDone = true;
            }
        }

        bool HasClearLineOfSight(Vector3 from, Vector3 to)
        {
            // The cost function built in the field decides what counts as a clear line here.
            return pathfinding.IsWakable(from, to, freeLineOfSightCost);
        }

        void StartAquaSphere()
        {
            // Clears the agent's pathfinding target before the attack starts.
            agent.ResetTarget();
            ai.CurrentAction = ActionType.Attack;
            caster.StartAquaSphere();
            // Turns the caster about the up axis by the angle between the front axis and the
            // direction to the target.
            caster.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, target.Position - caster.GameObject.WorldPosition, Vector3.Up), Vector3.Up);
        }
    }
}
