/*
 * Runs a beam attack against a building target in two phases. While waiting, it measures from a
 * point raised above the caster to the nearest point on the building's perimeter. It starts the
 * beam only when that distance is within the casting range and the pathfinding line check between
 * the two points passes. While casting, it deals damage in fixed ticks that ramp from a minimum to
 * a maximum over time until the target dies. Becoming blocked mid-cast interrupts the beam, and
 * unblocking afterwards finishes the action.
 */
using System;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class CastBeam : ISpecialAttackAction
    {
        private readonly AttackTarget target;
        private readonly IBeamCastAi ai;
        private readonly PathfindingAgentComponent agent;
        private readonly IBeamCaster beamCaster;
        private readonly GamePathfindingComponent pathfinding;
        /// <summary>
        /// Cost function passed to the pathfinding line check; Dash builds its own with different
        /// arguments.
        /// </summary>
        private readonly Func<int, int> freeLineOfSightCost = GamePathfindingComponent.MakeCostFunc(0, -1, 0, -1, 0);

        private bool _isBlocked;

        public AttackTarget Target
        {
            get { return target; }
        }

        public State currentState { get; private set; }
        public ConstantTime beamTimer { get; private set; }
        public ConstantTime damageTimer { get; private set; }
        public Vector3 beamEnd { get; private set; }
        public Vector3 beamTargetOffset { get; private set; }

        public CastBeam(AttackTarget target, IBeamCaster beamCaster, IBeamCastAi ai)
        {
            this.target = target;
            this.ai = ai;
            this.beamCaster = beamCaster;
            agent = beamCaster.GameObject.GetComponent<PathfindingAgentComponent>();
            pathfinding = beamCaster.GameObject.Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
            // Beam origin height above the caster; the beam aims at half this height above the
            // target.
            beamTargetOffset = new Vector3(0, 11, 0);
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
                    Vector3 startWorldPosition = beamCaster.GameObject.WorldPosition + beamTargetOffset;
                    // Requires a building target, since target.Building is dereferenced here.
                    Vector3 endWorldPosition = target.Building.NearestPointOnPerimeterFrom(startWorldPosition);
                    Vector3 targetOffset = endWorldPosition - startWorldPosition;
                    float targetDistance = targetOffset.Length;
                    if (targetDistance >= beamCaster.BeamCastingRange.X && targetDistance <= beamCaster.BeamCastingRange.Y 
                        && HasClearLineOfSight(startWorldPosition, endWorldPosition))
                    {
                        DoCast(target.GameObject.WorldPosition + beamTargetOffset/2.0f);
                        currentState = State.Casting;
                        beamTimer = ConstantTime.Zero;
                        damageTimer = ConstantTime.Zero;

                        beamCaster.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, endWorldPosition-startWorldPosition, Vector3.Up), Vector3.Up);
                    }
                    break;
                case State.Casting:
                {
                    beamTimer += dt;

                    // Damage ramps linearly; e.g. with min 2, max 10 and BeamTimeToMaxDamage 4s,
                    // the ratio at 1s is 0.25 and a tick deals 4, and after 4s every tick deals
                    // 10.
                    float damageRatio = GameMath.Clamp01(beamTimer.Seconds / beamCaster.BeamTimeToMaxDamage);
                    if (target.IsAlive)
                    {
                        beamCaster.UpdateBeamCast(beamEnd);
                        damageTimer += dt;
                        if (damageTimer >= beamCaster.BeamDamageTickIntervalTime)
                        {
                            float damage = GameMath.Lerp(beamCaster.RealBeamDamagePerTickMinMax.X,
                                beamCaster.RealBeamDamagePerTickMinMax.Y, damageRatio);
                            target.HealthComp.Damage(damage, beamCaster.IsDefensive, beamCaster.DamageOrigin, beamEnd);
                            // Subtracting the interval keeps the remainder so tick spacing stays
                            // even, but at most one tick is dealt per Update.
                            damageTimer -= beamCaster.BeamDamageTickIntervalTime;
                        }
                    }
                    else
                    {
                        // Once the target dies, the beam stops and the action finishes on its own.
                        beamCaster.EndBeamCast();
                        IsDone = true;
                    }
                }
                    break;
            }
        }

        public void Stop()
        {
            // The beam is ended only if one is running; nothing needs stopping while still
            // waiting.
            if (currentState == State.Casting || currentState == State.CastingEnd)
                beamCaster.EndBeamCast();
            ai.CurrentAction = ActionType.Idle;
        }

        private bool HasClearLineOfSight(Vector3 from, Vector3 to)
        {
            return pathfinding.IsWakable(from, to, freeLineOfSightCost);
        }

        private void DoCast(Vector3 to)
        {
            // The agent's path target is cleared before the beam starts.
            beamEnd = to;
            agent.ResetTarget();

            beamCaster.StartBeamCast(to);

            ai.CurrentAction = ActionType.Attack;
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
                // Acts only on a change. Becoming blocked mid-cast stops the beam and marks it
                // Interrupted, and unblocking while Interrupted ends the action, so an interrupted
                // beam is never resumed.
                if (value != _isBlocked)
                {
                    if (value)
                    {
                        if (currentState != State.Waiting && currentState != State.Interrupted)
                        {
                            beamCaster.EndBeamCast();
                            currentState = State.Interrupted;
                        }
                    }
                    else
                    {
                        if (currentState == State.Interrupted)
                            IsDone = true;
                    }
                }
                _isBlocked = value;
            }
        }

        public void TryToEndSpecialAttack()
        {
            // Ends the action in any state, including mid-cast; Stop then ends a running beam.
            IsDone = true;
        }

        public enum State
        {
            Waiting,
            Casting,
            CastingEnd,
            Interrupted
        }
    }
}
