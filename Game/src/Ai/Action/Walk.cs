/*
 * Moves a soldier toward an AttackTarget through its pathfinding agent, and Fly changes only how
 * the route is chosen. Start arms a random start delay and subscribes to obstruction changes.
 * Update waits out the delay and calls GoToTarget to choose a cost table and set the agent's
 * destination. It then turns the character and sets its speed every frame. The walk ends on
 * arrival, when a soldier target comes into range, or when a defender's target leaves its area.
 * Blocking resets the walk to its start delay.
 */
using Ixtarex.Engine;
using System.Linq;
using System;

namespace Game.Ai.Action
{
    class Walk : ITargetAction
    {
        public AttackTarget Target { get { return target; } }
        public bool allowResume { get; private set; }
        public ConstantTime startDelayTimer { get; private set; }
        public ConstantTime startDelay { get; private set; }
        public ConstantTime updatePathDelay { get; private set; }
        public bool started { get; private set; }
        public ConstantTime approachRefreshTimer { get; private set; }

        /// <summary>
        /// Used only for soldier targets: after the approach point moves more than 1 unit the agent
        /// is re-aimed, then not again for one second. While the point stays within 1 unit the
        /// timer stays expired and the check runs every frame.
        /// </summary>
        readonly protected ConstantTime ApproachRefreshDelay = ConstantTime.FromSeconds(1);
        /// <summary>
        /// Range in seconds for the random re-plan delay after an obstruction change.
        /// </summary>
        readonly protected Range<float> ObstructionChangedUpdateDelay = new Range<float>(0.5F, 1.5F);
        protected readonly AttackTarget target;
        protected readonly SoldierComponent character;
        protected readonly IWalker ai;
        protected readonly PathfindingAgentComponent agent;
        protected readonly ObjectTrackerComponent objectTracker;
        protected readonly GamePathfindingComponent pathfinder;

        /// <summary>
        /// With allowResume false, any unblock ends the walk.
        /// </summary>
        public Walk(AttackTarget target, IWalker ai, bool allowResume = true)
        {
            this.target = target;
            this.character = ai.Character;
            this.ai = ai;
            this.allowResume = allowResume;
            this.agent = character.GetComponent<PathfindingAgentComponent>();
            var gameplay = character.Scene.GetGameplay();
            this.objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            this.pathfinder = gameplay.GetComponent<GamePathfindingComponent>();
        }
        public void Start()
        {
            approachRefreshTimer = ConstantTime.Zero;
            // Uniform between MinMoveDelay and MaxMoveDelay seconds: for 0.2 and 0.6 with a random
            // 0.5 the delay is 0.4 s.
            startDelay = ConstantTime.FromSeconds(character.MinMoveDelay + (float)character.Scene.Commander.Random.NextDouble() * (character.MaxMoveDelay - character.MinMoveDelay));
            startDelayTimer = startDelay;
            // Stop is the only place that unsubscribes this handler.
            pathfinder.ObstructionChangeEvent += OnObstructionChanged;
        }
        public void Update(ConstantTime dt)
        {
            if (!(target.IsAlive || target.IsGroundLocation))
            {
                IsDone = true;
            }
            else
            {
                // When a pending re-plan delay crosses zero, the walk is reset with a zero start
                // timer. The block below then calls GoToTarget on this same frame, because 0
                // passes the >= check and goes negative.
                if ((updatePathDelay > ConstantTime.Zero) && ((updatePathDelay -= dt) <= ConstantTime.Zero))
                {
                    started = false;
                    startDelayTimer = ConstantTime.Zero;
                }

                if (!started)
                {
                    // A failed GoToTarget re-arms the full start delay before the next try.
                    if ((startDelayTimer >= ConstantTime.Zero) && ((startDelayTimer -= dt) <= ConstantTime.Zero))
                    {
                        if (GoToTarget(target)) started = true;
                        else startDelayTimer = startDelay;
                    }

                    // Until a route is set nothing below runs, so the AI is not marked as moving
                    // during the delay.
                    if (!started) return;
                }

                ai.CurrentAction = ActionType.Move;

                // Facing follows the agent only when its direction has a squared length above 0.01
                // (length above 0.1); near-zero vectors keep the last rotation.
                if (agent.Direction.LengthSq > 0.01f)
                {
                    character.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, agent.Direction, Vector3.Up), Vector3.Up);
                }

                // Reapplied every frame, so handicap changes take effect mid-walk.
                agent.Speed = character.Speed * character.SpeedHandicap;

                // Once the agent stops, the walk ends. A ground destination triggers
                // OnDestinationReached, with defenders first turning toward the average attacker
                // position. A building triggers OnTargetReached, and a soldier target gets neither
                // callback.
                if (!agent.IsMoving)
                {
                    if (target.IsGroundLocation)
                    {
                        if (character.IsDefensive) character.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, objectTracker.GetAverageAttackersPosition() - character.GameObject.WorldPosition, Vector3.Up), Vector3.Up);
                        character.OnDestinationReached();
                    }
                    else if (target.IsBuilding)
                    {
                        character.OnTargetReached(target);
                    }

                    IsDone = true;
                }
                else if (target.IsSoldier && ai.TargetIsInRange(target))
                {
                    // A soldier target ends the walk as soon as it is in range, even while the
                    // agent is still moving.
                    IsDone = true;
                }
                else
                {
                    if (target.IsSoldier && (approachRefreshTimer -= dt) <= ConstantTime.Zero)
                    {
                        // A defender gives up on a soldier beyond its WalkingRange unless its
                        // outpost watch covers the target's position.
                        if (character.IsDefensive && Vector3.Distance(target.Position, character.GameObject.WorldPosition) > character.WalkingRange && (character.OutpostWatch == null || !character.OutpostWatch.IsInRange(target.Position)))
                        {
                            IsDone = true;
                        }
                        else
                        {
                            Vector3 pos = target.Position + target.GetApproachOffset(character.GameObject.WorldPosition);
                            if (Vector3.Distance(agent.Target, pos) > 1F)
                            {
                                agent.Target = pos;
                                approachRefreshTimer = ApproachRefreshDelay;
                            }
                        }
                    }
                }
            }
        }
        public void Stop()
        {
            agent.ResetTarget();
            pathfinder.ObstructionChangeEvent -= OnObstructionChanged;
            ai.CurrentAction = ActionType.Idle;
        }
        public bool IsDone { get; private set; }
        public bool IsBlocking
        {
            get
            {
                return true;
            }
        }
        public bool IsBlocked
        {
            set
            {
                // Unblocking ends the walk if the target is in range or resuming is not allowed.
                // Blocking resets it to not started with the full start delay, drops any pending
                // re-plan and releases a reserved building spot, so a resumed walk plans its route
                // afresh.
                if (!value)
                {
                    if (ai.TargetIsInRange(target) || !allowResume) IsDone = true;
                }
                else
                {
                    started = false;
                    startDelayTimer = startDelay;
                    updatePathDelay = ConstantTime.Zero;

                    if (target.IsBuilding) target.ReleaseAttackLocation(character);
                }
            }
        }

        void OnObstructionChanged()
        {
            // Only a walk already under way schedules a re-plan, after a random 0.5 to 1.5
            // seconds.
            if (started) updatePathDelay = ConstantTime.FromSeconds(ObstructionChangedUpdateDelay.Min + (float)character.Scene.Commander.Random.NextDouble() * (ObstructionChangedUpdateDelay.Max - ObstructionChangedUpdateDelay.Min));
        }
        /// <summary>
        /// Computes the destination and picks a path cost table, then points the agent there and
        /// looks for a blocking obstacle. For a building the destination is its reserved attack
        /// location, reserving one at TargetApproachDistance if none is held; for a soldier it is
        /// the position plus its approach offset. Returns true only when the route is set and no
        /// obstacle object lies on it.
        /// </summary>
        protected virtual bool GoToTarget(AttackTarget target)
        {
            Vector3 pos = target.Position;
            if (target.IsBuilding) pos = target.AttackLocationReserved ? target.ReservedAttackLocation : target.ReserveAttackLocation(character, ai.TargetApproachDistance(target));
            if (target.IsSoldier) pos += target.GetApproachOffset(character.GameObject.WorldPosition);

            Func<int, int> cost = null;

            // Defenders and healers always use this table, and a cloaked character uses it too
            // when the target is reachable with it.
            if (character.IsDefensive || ai is IHealerAi)
            {
                cost = GamePathfindingComponent.MakeCostFunc(
                    0,              // BUILDING
                    -1,             // WALL
                    -1,             // BARRICADE
                    -1,             // HIGHBUILDING_FLOOR
                    -1              // HIGHBUILDING_BASE
                );
            }
            else if (character.HasCloak && pathfinder.IsReachable(character.GameObject.WorldPosition, pos, GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, -1), float.MaxValue)) {
                cost = GamePathfindingComponent.MakeCostFunc(
                    0,              // BUILDING
                    -1,             // WALL
                    -1,             // BARRICADE
                    -1,             // HIGHBUILDING_FLOOR
                    -1              // HIGHBUILDING_BASE
                );
            }
            else if (pathfinder.IsReachable(character.GameObject.WorldPosition, pos, GamePathfindingComponent.MakeCostFunc(
                    character.CanGoBetweenBuildings ? 0 : -1,   // BUILDING
                    0,              // WALL
                    -1,             // BARRICADE
                    -1,             // HIGHBUILDING_FLOOR
                    0               // HIGHBUILDING_BASE
                ), float.MaxValue) &&
                    (
                        character.CanGoBetweenBuildings ||
                        pathfinder.IsReachable(character.GameObject.WorldPosition, pos, GamePathfindingComponent.MakeCostFunc(
                        character.CanGoBetweenBuildings ? 0 : -1,   // BUILDING
                        ai.WallPathCost * (character.HasCloak ? 2 : 1),              // WALL
                        -1,             // BARRICADE
                        -1,             // HIGHBUILDING_FLOOR
                        ai.BarricadePathCost * (character.HasCloak ? 2 : 1)               // HIGHBUILDING_BASE
                        ), float.MaxValue)
                    )
                )
            {
                // Reached when the target is reachable with walls and high-building bases at cost
                // 0. Characters that cannot go between buildings must also reach it with the AI's
                // wall and barricade costs, doubled when cloaked (a WallPathCost of 3 becomes 6).
                // The route then uses those same costs.
                cost = GamePathfindingComponent.MakeCostFunc(
                    character.CanGoBetweenBuildings ? 0 : -1,   // BUILDING
                    ai.WallPathCost * (character.HasCloak ? 2 : 1),              // WALL
                    -1,             // BARRICADE
                    -1,             // HIGHBUILDING_FLOOR
                    ai.BarricadePathCost * (character.HasCloak ? 2 : 1)               // HIGHBUILDING_BASE
                );

            }
            else if (ai is IAttacker)
            {
                // Fallback for any other attacker: every slot but the high-building floor gets a
                // non-negative cost, and buildings cost 2 unless the character can go between
                // them.
                cost = GamePathfindingComponent.MakeCostFunc(
                    character.CanGoBetweenBuildings ? 0 : 2,   // BUILDING
                    1,              // WALL
                    1,              // BARRICADE
                    -1,             // HIGHBUILDING_FLOOR
                    1               // HIGHBUILDING_BASE
                );

            }
            else
            {
                // Characters that are not attackers fail here, giving back any reserved building
                // spot.
                if (target.IsBuilding) target.ReleaseAttackLocation(character);
                return false;
            }
            agent.CostFunc = cost;

            agent.Target = pos;

            // For attacking non-defenders, the first wall, building, barricade or high building on
            // the planned route is looked up. If it maps to an object, the route and reservation
            // are dropped. A different object then goes to OnObstacle, while the target itself
            // leads to GoTo an approach position within attack range of the obstacle.
            if (!character.IsDefensive && ai is IAttacker)
            {
                Vector3 obstacle;
                if (agent.GetFirstObstacle(Zone.Wall | Zone.WallDamaged | Zone.WallAlmostDestroyed | Zone.Building | Zone.Barricade | Zone.HighBuilding, out obstacle))
                {
                    GameObject go = objectTracker.GetObjectAt(obstacle);
                    if (go != null)
                    {
                        agent.ResetTarget();

                        if (target.IsBuilding) target.ReleaseAttackLocation(character);
                        if (go != target.GameObject)
                        {
                            ai.OnObstacle(new AttackTarget(go));
                            return false;
                        }
                        else
                        {
                            ai.GoTo(new AttackTarget(pathfinder.GetApproachPosition(character.GameObject.WorldPosition, obstacle, character.AttackRange, cost)));
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Reuses Walk's update loop. For attackers it takes the Flying cost table without any
    /// reachability test and treats only high buildings as obstacles.
    /// </summary>
    class Fly : Walk
    {
        public Fly(AttackTarget target, IWalker ai, bool allowResume = true) : base(target, ai, allowResume) { }

        protected override bool GoToTarget(AttackTarget target)
        {
            Vector3 pos = target.Position;
            if (target.IsBuilding) pos = target.AttackLocationReserved ? target.ReservedAttackLocation : target.ReserveAttackLocation(character, ai.TargetApproachDistance(target));
            if (target.IsSoldier) pos += target.GetApproachOffset(character.GameObject.WorldPosition);

            Func<int, int> cost = null;

            if (character.IsDefensive || ai is IHealerAi)
            {
                cost = GamePathfindingComponent.MakeCostFunc(
                    0,              // BUILDING
                    -1,             // WALL
                    -1,             // BARRICADE
                    -1,             // HIGHBUILDING_FLOOR
                    -1              // HIGHBUILDING_BASE
                );
            }
            else if (ai is IAttacker)
            {
                cost = GamePathfindingComponent.Flying;
            }
            else
            {
                if (target.IsBuilding) target.ReleaseAttackLocation(character);
                return false;
            }
            agent.CostFunc = cost;

            agent.Target = pos;

            if (!character.IsDefensive && ai is IAttacker)
            {
                Vector3 obstacle;
                if (agent.GetFirstObstacle(Zone.HighBuilding, out obstacle))
                {
                    GameObject go = objectTracker.GetObjectAt(obstacle);
                    if (go != null)
                    {
                        agent.ResetTarget();

                        if (target.IsBuilding) target.ReleaseAttackLocation(character);
                        if (go != target.GameObject)
                        {
                            ai.OnObstacle(new AttackTarget(go));
                            return false;
                        }
                        else
                        {
                            ai.GoTo(new AttackTarget(pathfinder.GetApproachPosition(character.GameObject.WorldPosition, obstacle, character.AttackRange, cost)));
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}
