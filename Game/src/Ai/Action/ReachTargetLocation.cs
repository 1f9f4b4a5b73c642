/*
 * Sends the character toward a target building when it is far from it, then ends. If the nearest
 * perimeter point is more than 1.2 times MaxAttackRange away, Update tries eight random points
 * around a spot just outside the building on the character's side. It takes the first valid point
 * that is closer to the building than the character, or else the closest valid position to that
 * spot. It then issues GoToOrder and sets destroyOnNextUpdate. The next Update skips all of this
 * and sets IsDone, as does any Update where the target is near, has no building or is within one
 * unit.
 */
using System;
using System.Linq;

using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class ReachTargetLocation : IAction
    {
        private readonly IReacherAi ai;
        private readonly AttackTarget target;

        public AttackTarget Target { get { return this.target; } }

        public bool destroyOnNextUpdate { get; private set; }

        public ReachTargetLocation(AttackTarget target, IReacherAi ai)
        {
            //! \note it's the caller's responsibility to make sure that target is not null
            this.ai = ai;
            this.target = target;
        }

        public void Start()
        {
        }

        public void Update(ConstantTime dt)
        {

            //! \note if the target is far
            if (false == this.destroyOnNextUpdate && this.target.Building != null)
            {
                var pos = this.ai.Character.GameObject.WorldPosition;
                var end = this.target.Building.NearestPointOnPerimeterFrom(pos);
                var dist = end.Distance(pos);
                // Example: a MaxAttackRange of 5 gives a threshold of 6.
                if (dist > 1.2 * this.ai.Character.MaxAttackRange)
                {
                    // Move towards the item at around (attackRange)
                    // At mid distance go at the targetPosition - (attackRange) but if too close take path closest too target or further

                    var offsetDir = pos - this.target.GameObject.WorldPosition;
                    if (offsetDir.Length > 1.0f)
                    {
                        // The perimeter point, moved AttackRange out along the direction from the
                        // target center toward the character.
                        var endDir = end + offsetDir.GetNormalized() * this.ai.Character.AttackRange;

                        // Got behind target
                        var half = GameMath.Min(15.0f, pos.Distance(endDir)/2);

                        var scene = this.ai.Character.Scene;
                        var pathfinding = GameplaySceneExtentions.GetGameplay(scene).GetComponent<GamePathfindingComponent>();

                        for(int i = 0; i < 8; i++)
                        {
                            var newTarget = endDir + Quaternion.FromAngleAxis(Angle.FromDegrees(360.0f * (float)scene.Commander.Random.NextDouble()), Vector3.Up) * Vector3.Front * half * (float)scene.Commander.Random.NextDouble();

                            if (pathfinding.IsPositionValid(newTarget, GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, -1))
                                    && newTarget.DistanceSq(this.target.Building.NearestPointOnPerimeterFrom(newTarget)) < dist * dist)
                            {
                                this.ai.GoToOrder(new AttackTarget(newTarget));
                                this.destroyOnNextUpdate = true;
                                return;
                            }
                        }
                        var validPosition = pathfinding.ClosestValidPosition(endDir, GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, -1));
                        this.ai.GoToOrder( new AttackTarget(validPosition));
                        this.destroyOnNextUpdate = true;
                        return;
                    }
                }
            }
            // Not worth passing through, don't bother
           
            this.IsDone = true;
        }

        public void Stop()
        {
        }

        public bool IsDone {get; private set; }

        public bool IsBlocking { get { return true; } }
        public bool IsBlocked { get; set; }
    }
}
