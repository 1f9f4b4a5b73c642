/*
 * Moves an agent over a Pathfinding map toward a target point. Setting Target computes a path and
 * picks an immediate objective. Each Update then steps the position by Speed*dt toward that
 * objective, choosing a new objective when it would be reached this step, and snaps to the target
 * once close enough. With no active target and a CostFunc that rejects the current spot, Update
 * instead walks the agent to the closest allowed position. _reachability is the shared switch:
 * ResetTarget sets it Unreachable, which stops path movement.
 */
using System;

namespace Ixtarex.Engine
{
    public class PathfindingAgent
    {
        Vector3 _pos;
        Vector3 _targetPos;
        Vector3 _lastDirection;
        Vector3 _immediateObjectivePosition;
        Vector3 _closestValidPosition; // In case _pos is outside valid area
        Pathfinding.Reachability _reachability;
        Pathfinding _pathfinding;
        Pathfinding.Path _path = new Pathfinding.Path();

        public float Speed { get; set; }
        public Func<int, int> CostFunc { get; set; } // Result indicates zone reachability, zero is reachable and all others are unreachable

        public float ObjectiveDistance { get; private set; }

        /// <summary>
        /// True exactly while a reachable objective is set; Speed is not checked, so a zero-speed
        /// agent still reports moving.
        /// </summary>
        public bool IsMoving { get { return IsObjectiveReachable; } }
        public Vector3 Direction { get { return _lastDirection; } }
        public Vector3 Position { get { return _pos; } }

        public void SetPosition(Vector3 pos)
        {
            // Teleporting clears any target, so the agent stays put until Target is assigned
            // again.
            ResetTarget();
            _pos = pos;
            _targetPos = pos;
        }

        bool IsObjectiveReachable { get { return _reachability != Pathfinding.Reachability.Unreachable; } }

        public PathfindingAgent(Pathfinding pathfinder, Vector3 position, Quaternion rotation)
        {
            _pathfinding = pathfinder;
            _pos = position;
            _targetPos = position;
            // The initial facing is the rotation applied to the front vector and is kept until the
            // first movement step.
            _lastDirection = rotation * Vector3.Front;
        }

        /// <summary>
        /// Updates the position. Has no effect if no target has been assigned.
        /// </summary>
        /// <param name="dt">Delta time</param>
        public void Update(float dt)
        {
            Vector3 diff;
            float moveDist;

            if (IsObjectiveReachable)
            {
                diff = (_immediateObjectivePosition - _pos);
                moveDist = Speed * dt;
                // Squared lengths avoid a square root: with Speed 2 and dt 0.5, moveDist is 1, so
                // an objective under 1 unit away counts as reached this step and
                // RefreshPathFinding picks the next one.
                if (diff.LengthSq < (moveDist * moveDist))
                {
                    RefreshPathFinding();
                    diff = (_immediateObjectivePosition - _pos);
                    moveDist = Speed * dt;
                }

                // Checked again after the refresh; if the new objective is also within this step's
                // reach, the agent lands on it instead of overshooting.
                if (diff.LengthSq < (moveDist * moveDist))
                {
                    // Arrived at next node, advance to the next one!
                    _pos = _immediateObjectivePosition;
                    // 0.5 is a squared distance, so the snap happens within about 0.71 units of
                    // the target.
                    if ((_targetPos - _pos).LengthSq < 0.5f)
                    {
                        // Close enough, snap to position!
                        _pos = _targetPos;
                        ResetTarget();
                    }
                }
                else
                {
                    // Normalizing a zero vector is avoided; the previous direction is reused for
                    // the step.
                    if (!diff.IsZero)
                    {
                        _lastDirection = diff.GetNormalized();
                    }
                    _pos += _lastDirection * moveDist;
                }
                // While following a path, the current position is taken as the last known valid
                // position for the fallback branch.
                _closestValidPosition = _pos;

                // Calc objective distance as Euclidian distance between target node and current position
                float xDiff = _targetPos.X - _pos.X;
                // Only X and Z are used, so height differences do not add to the reported
                // distance.
                float zDiff = _targetPos.Z - _pos.Z;
                ObjectiveDistance = GameMath.Sqrt(xDiff * xDiff + zDiff * zDiff);
            }
            else if (CostFunc != null && !_pathfinding.IsPositionAllowed(_pos, CostFunc))
            {
                // The closest valid position is searched again only when the cached one is not
                // allowed.
                if (!_pathfinding.IsPositionAllowed(_closestValidPosition, CostFunc))
                {
                    _closestValidPosition = _pathfinding.GetClosestValidPosition(_pos, CostFunc);
                }
                diff = _closestValidPosition - _pos;
                moveDist = Speed * dt;
                if (diff.LengthSq < (moveDist * moveDist))
                {
                    // On arrival the agent is placed at _closestValidPosition.
                    _pos = _closestValidPosition;
                    ResetTarget();
                }
                else
                {
                    if (!diff.IsZero)
                    {
                        _lastDirection = diff.GetNormalized();
                    }
                    _pos += _lastDirection * moveDist;
                }
            }
            else
            {
                _closestValidPosition = _pos;
            }
        }

        public void ResetTarget()
        {
            _reachability = Pathfinding.Reachability.Unreachable;
        }

        public Vector3 Target
        {
            get
            {
                return _targetPos;
            }
            set
            {
                _path.Reset();
                // The path is computed from the current position under CostFunc; if the result is
                // Unreachable, the old target position is kept and the agent stays stopped.
                _reachability = _pathfinding.ComputePath(_pos, value, _path, CostFunc);
                if (IsObjectiveReachable)
                {
                    // Y is forced to 0, so the stored target lies on the ground plane whatever
                    // height was given.
                    _targetPos = new Vector3(value.X, 0, value.Z);
                    // false skips a second ComputePath, since the path was computed just above.
                    RefreshPathFinding(false);
                }
            }
        }

        bool RefreshPathFinding(bool recalculatePath = true)
        {
            // With a clear straight line, the stored path is bypassed and the target itself
            // becomes the immediate objective.
            if (_pathfinding.IsPathClear(_pos, _targetPos, CostFunc))
            {
                var diff = _targetPos - _pos;
                _immediateObjectivePosition = _targetPos;
                ObjectiveDistance = GameMath.Sqrt(diff.X * diff.X + diff.Z * diff.Z);
                _reachability = Pathfinding.Reachability.Reachable;
            }
            else
            {
                if (recalculatePath)
                {
                    _reachability = _pathfinding.ComputePath(_pos, _targetPos, _path, CostFunc);
                }
                if (_path.NumNodes > 0)
                {
                    if (_reachability == Pathfinding.Reachability.Approachable || _reachability == Pathfinding.Reachability.CloselyReachable)
                    {
                        // For partial reachability, the target is moved to the last path node, so
                        // the agent heads for the nearest point it can reach rather than the
                        // requested one.
                        _targetPos = _pathfinding.GetNodePosition(_path.Nodes[_path.NumNodes - 1]);
                    }
                }
                if (IsObjectiveReachable)
                {
                    Pathfinding.PathNode farNode = _pathfinding.FindFarthestClearNode(_pos, _path, CostFunc);
                    // When no clear node is found, the previous immediate objective is kept.
                    if (farNode != null)
                    {
                        _immediateObjectivePosition = _pathfinding.GetNodePosition(farNode);
                    }
                    // Here the distance is the length along the path, unlike the straight XZ
                    // distance computed in Update.
                    ObjectiveDistance = _pathfinding.GetPathLength(_path);
                }
            }

            return IsObjectiveReachable;
        }

        public bool GetFirstObstacle(int obstacleZones, out Vector3 obstaclePosition)
        {
            // Queries the stored path, so the result reflects the most recent ComputePath.
            return _pathfinding.FirstObstaclePosition(_path, out obstaclePosition, obstacleZones);
        }
    }
}
