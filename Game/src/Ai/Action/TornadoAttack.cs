/*
 * Runs one tornado attack against a single target as a state machine: Waiting turns the character
 * toward the target until it is within a widened range, StartCasting counts up to the attacker's
 * delay, and Casting steers the tornado until the target dies. Start resets the state and, for
 * obstacle destruction, hooks the pathfinding obstruction event. Stop releases an active tornado
 * and unhooks that event. IsBlocked can interrupt the cast.
 */
using System;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
  class TornadoAttack : ITargetAction
  {
    public enum State
    {
      Waiting,
      StartCasting,
      Casting,
      Interrupted
    }

    public AttackTarget Target { get { return target; } }
    public bool destroyObstacle { get; private set; }
    public State currentState { get; private set; }
    public ConstantTime timer { get; private set; }

    private readonly IAttacker ai;
    private readonly AttackTarget target;
    private readonly ITornadoAttacker attacker;
    private readonly GamePathfindingComponent pathfinder;
    private bool _isBlocked;

    private bool isDone = false;

    public TornadoAttack(AttackTarget target, IAttacker ai, bool destroyObstacle = false)
    {
      this.target = target;
      this.ai = ai;
      this.attacker = ai.Character as ITornadoAttacker;
      this.destroyObstacle = destroyObstacle;

      GameObject gameplay = ai.Character.Scene.GetGameplay();
      pathfinder = gameplay.GetComponent<GamePathfindingComponent>();
    }

    public void Start()
    {
      currentState = State.Waiting;
      if (destroyObstacle)
        pathfinder.ObstructionChangeEvent += OnObstructionChanged;
    }

    public void Update(ConstantTime dt)
    {
      switch (currentState)
      {
        case State.Waiting:
          Vector3 from = ai.Character.GameObject.WorldPosition;
          Vector3 to = target.Position;
          // Only yaw is set: the angle from the world front axis to the target direction, measured
          // around the up axis, so the character turns to face the target without tilting.
          ai.Character.GameObject.LocalRotation = Quaternion.FromAngleAxis(
            Vector3.AngleAroundAxis(Vector3.Front, to - from, Vector3.Up), Vector3.Up);

          // With CharacterAi's range test, multiplier 1.1 widens the outer range and shrinks the
          // inner one: AttackRange 10 and AttackInnerRange 2 accept a plain point target between
          // about 1.82 and 11.
          if (ai.TargetIsInRange(target, 1.1f))
          {
            timer = ConstantTime.Zero;
            ai.Character.PlayVisualAttack();
            currentState = State.StartCasting;
          }
          break;

        case State.StartCasting:
          timer += dt;
          if (timer >= attacker.AttackDelayTime)
          {
            CreateTornado();
            currentState = State.Casting;
          }
          break;

        case State.Casting:
          if (target.IsAlive)
          {
            attacker.UpdateTornado(target);
          }
          else
          {
            attacker.ReleaseTornado();
            isDone = true;
          }
          break;
      }
    }

    public void Stop()
    {
      if (currentState == State.Casting)
      {
        attacker.ReleaseTornado();
      }
      ai.CurrentAction = ActionType.Idle;
      // Removing a handler that was never added leaves the event unchanged, so this also holds
      // when destroyObstacle was false.
      pathfinder.ObstructionChangeEvent -= OnObstructionChanged;
    }

    private void CreateTornado()
    {
      attacker.StartTornado(target);
      ai.CurrentAction = ActionType.Attack;
    }

    private void OnObstructionChanged()
    {
      isDone = true;
    }

    public bool IsDone
    {
      get
      {
        GameObject forcedTarget = ai.Character.ForcedTarget.Get(
            ai.Character.GameObject.WorldPosition, 
            ai.Character.AttackInnerRange, 
            ai.Character.AttackRange, 
            !ai.Character.IsDefensive);

        // Any one condition ends the action: the cast finished or an obstruction changed, a
        // non-location target died, the target's IsDefensive equals the character's, a soldier
        // target is cloaked, or a forced target exists that is not this target.
        return (isDone || (!target.IsGroundLocation && !target.IsAlive) || target.IsDefensive == ai.Character.IsDefensive ||
                (target.IsSoldier && target.Soldier.IsCloaked) || (forcedTarget != null && forcedTarget != target.GameObject));
      }
    }

    public bool IsBlocking { get { return true; } }

    public bool IsBlocked
    {
      get { return _isBlocked; }
      set
      {
        if (value != _isBlocked)
        {
          if (value)
          {
            // StartCasting is released too, before the tornado exists; Interrupted has no Update
            // case, so the action idles until unblocking marks it done.
            if (currentState != State.Waiting && currentState != State.Interrupted)
            {
              attacker.ReleaseTornado();
              currentState = State.Interrupted;
            }
          }
          else
          {
            if (currentState == State.Interrupted)
              isDone = true;
          }
        }

        _isBlocked = value;
      }
    }
  }
}
