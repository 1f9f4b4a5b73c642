/*
 * Character AI that turns orders into actions added to an ActionStack and advances that stack each
 * frame with time scaled by the character's speed handicap. CharacterAi holds shared state
 * (deployment, retreat, user control, current action) and the range tests used by actions, while
 * HealerAi and SoldierAi decide which actions an order adds. The first order given to an
 * undeployed character also adds its background action (FollowTeam for healers, Seek for soldiers)
 * and marks it deployed. Start looks up the gameplay pathfinding component that the path-cost
 * properties read.
 */
using System.Linq;
using Ixtarex.Engine;
using Game.Ai.Action;

namespace Game.Ai
{
  abstract class CharacterAi : IWalker, IWaiterAi, IRetreater, IReacherAi
  {
    protected GamePathfindingComponent pathfinder;

    public ActionStack Stack { get; protected set; }
    public SoldierComponent Character { get; private set; }
    public bool IsRetreated { get; set; }
    public bool IsDeployed { get; set; }
    public ActionType CurrentAction { get; set; }
    public bool IsMoving { get { return CurrentAction == ActionType.Move; } }
    public bool IsJumping { get; set; }
    public bool IsControlledByUser { get; set; }

    public AttackTarget CurrentTarget
    {
      get 
      {
        // The target comes from the first entry in the stack's list whose action is an
        // ITargetAction; null when there is none.
        ActionStack.ActionInfo actionInfo = Stack.Stack.FirstOrDefault(x => x.Action is ITargetAction);
        ITargetAction targetAction = (actionInfo != null) ? actionInfo.Action as ITargetAction : null;
        return (targetAction != null) ? targetAction.Target : null;
      }
    }

    public CharacterAi(SoldierComponent character)
    {
      Stack = new ActionStack();
      Character = character;
    }

    public virtual void Start()
    {
      GameObject gameplay = Character.Scene.GetGameplay();
      if (gameplay != null)
        pathfinder = gameplay.GetComponent<GamePathfindingComponent>();
    }

    public virtual int WallPathCost
    {
      get { return pathfinder.WallPathCost; }
    }

    public virtual int BarricadePathCost
    {
      get { return pathfinder.BarricadePathCost; }
    }

    public void RetreatTo(AttackTarget target)
    {
      // An undeployed character only records the retreat flag; a deployed one has its queued
      // actions dropped and a Retreat action added in their place.
      if (!IsDeployed)
        IsRetreated = true;
      else
      {
        Stack.Reset();
        Stack.Add(new Retreat(target, this));
      }
    }

    public void Update(ConstantTime dt)
    {
      // Scaling the step slows or speeds every action together: a 0.1 s frame with SpeedHandicap
      // 0.5 advances the stack by 0.05 s.
      ConstantTime dtSpeedHandicap = dt * Character.SpeedHandicap;
      Stack.Update(dtSpeedHandicap);
    }

    public void WaitFor(ConstantTime duration)
    {
      Stack.Add(new Action.Wait(this, Character, duration));
    }

    public void Block()
    {
      Stack.Add(new Action.Block(this, Character));
    }

    public float TargetApproachDistance(AttackTarget target)
    {
      float distanceSquared = target.Position.DistanceSq(Character.GameObject.WorldPosition);
      // Squared distances avoid a square root: with AttackRange 5, a target 6 away gives 36 >= 25
      // and returns 5, while one 3 away returns AttackInnerRange.
      return (distanceSquared >= Character.AttackRange * Character.AttackRange) ?
                Character.AttackRange : Character.AttackInnerRange;
    }

    public bool TargetIsInRange(AttackTarget target) { return TargetIsInRange(target, 1); }
    public bool TargetIsInRange(AttackTarget target, float rangeMultiplier)
    {
      // Ground locations and dead targets are never in range, whatever the distance.
      if (target == null || target.IsGroundLocation || !target.IsAlive)
        return false;
      else if (target.IsSoldier)
      {
        float targetHalfSize = GameMath.Max(target.Soldier.PhysicalSize.X, target.Soldier.PhysicalSize.Y) / 2.0f;
        float selfHalfSize = GameMath.Max(Character.PhysicalSize.X, Character.PhysicalSize.Y) / 2.0f;
        float distance = Vector3.Distance(target.Position, Character.GameObject.WorldPosition);
        // Center-to-center distance must be below the scaled attack range plus half the larger
        // footprint side of each body, and above the inner range divided by the multiplier; a 2x1
        // target (half 1), a 1x1 self (half 0.5) and AttackRange 4 at multiplier 1 give an upper
        // bound of 5.5.
        return distance < targetHalfSize + Character.AttackRange * rangeMultiplier + selfHalfSize && distance >
            Character.AttackInnerRange * (1 / rangeMultiplier);
      }
      else if (target.IsBuilding)
      {
        Vector3 nearestPoint = target.Building.NearestPointOnPerimeterFrom(Character.GameObject.WorldPosition);
        Vector3 farthestPoint = target.Building.FarthestPointOnPerimeterFrom(Character.GameObject.WorldPosition);
        // A building counts when its nearest perimeter point is within the scaled attack range and
        // its farthest point is at least the scaled inner range away, so a large building stays
        // attackable while the character stands close to one side.
        return nearestPoint.DistanceSq(Character.GameObject.WorldPosition) <= Character.AttackRange * rangeMultiplier * Character.AttackRange * rangeMultiplier &&
            farthestPoint.DistanceSq(Character.GameObject.WorldPosition) >= Character.AttackInnerRange * (1 / rangeMultiplier) * Character.AttackInnerRange * (1 / rangeMultiplier);
      }
      else
      {
        return target.Position.DistanceSq(Character.GameObject.WorldPosition) <= Character.AttackRange * rangeMultiplier * Character.AttackRange * rangeMultiplier &&
            target.Position.DistanceSq(Character.GameObject.WorldPosition) >= Character.AttackInnerRange * (1 / rangeMultiplier) * Character.AttackInnerRange * (1 / rangeMultiplier);
      }
    }

    public abstract void Stop();
    public abstract void GoToOrder(AttackTarget target);
    public abstract void GoTo(AttackTarget target);
    public abstract void OnObstacle(AttackTarget obstacle);
    public abstract void ResetAction();

    public void Reset()
    {
      // Unlike ResetAction, this also clears deployment and user control, so the next order adds
      // the background action again.
      Stack.Reset();       
      IsDeployed = false;
      IsControlledByUser = false;
      CurrentAction = ActionType.Idle;
    }
  }

  class HealerAi : CharacterAi, IHealerAi, IWoundedSeeker, IFollowerAi
  {
    private HealerComponent healer;
    public int NumAttacks { get; set; }
    /// <summary>
    /// A cost of -1 replaces the pathfinder's wall and barricade costs for healers.
    /// </summary>
    public override int WallPathCost { get { return -1; } }
    public override int BarricadePathCost { get { return -1; } }
    public AttackTarget CurrentHealTarget { get; set; }
    public GameObject FollowTarget { get; set; }
    public bool IsAttacking { get { return CurrentAction == ActionType.Heal; } }

    public HealerAi(HealerComponent character) : base(character) 
    { 
      healer = character;
    }

    public override void Start()
    {
      base.Start();
      // A healer already deployed, or set to start deployed, gets FollowTeam from the start.
      if (IsDeployed || Character.StartsDeployed)
        Stack.Add(new FollowTeam(this));
    }

    public override void Stop()
    {
      Reset();
    }

    public override void GoToOrder(AttackTarget target)
    {
      IsControlledByUser = true;
      GoTo(target);
    }

    public override void GoTo(AttackTarget target)
    {
      if (Character.HasCloak)
        Character.Recloak(ConstantTime.FromSeconds(IsDeployed ? Character.CloakDelay : 0));
      
      // FollowTeam is added only while undeployed, so repeated orders do not add it again.
      if (!IsDeployed)
        Stack.Add(new FollowTeam(this));
      IsDeployed = true;

      if (Character.Flying)
        Stack.Add(new Fly(target, this, true));
      else
        Stack.Add(new Walk(target, this, true));

      // Only AI-driven moves add SeekWounded with the destination target; a user order only moves.
      if (!IsControlledByUser)
        Stack.Add(new SeekWounded(target, this));
    }

    public void Follow(AttackTarget target)
    {
      if (Character.HasCloak)
        Character.Recloak(ConstantTime.FromSeconds(IsDeployed ? Character.CloakDelay : 0));
      
      if (!IsDeployed)
        Stack.Add(new FollowTeam(this));
      IsDeployed = true;

      if (Character.Flying)
        Stack.Add(new Fly(target, this, false));
      else
        Stack.Add(new Walk(target, this, false));

      // Following always adds SeekWounded, here with a null target.
      Stack.Add(new SeekWounded(null, this));
    }

    public override void OnObstacle(AttackTarget obstacle)
    {
      
    }

    public void Heal(AttackTarget target)
    {
      if (Character.HasCloak)
        Character.Recloak(ConstantTime.FromSeconds(IsDeployed ? Character.CloakDelay : 0));
      
      if (!IsDeployed)
        Stack.Add(new FollowTeam(this));
      IsDeployed = true;

      Stack.Add(new Heal(target, this, healer));

      // Movement is added only when the patient is out of range; ground locations and dead targets
      // are never in range, so they always get a move.
      if (!TargetIsInRange(target))
      {
        if (Character.Flying)
          Stack.Add(new Fly(target, this, true));
        else
          Stack.Add(new Walk(target, this, true));
      }
    }

    public override void ResetAction()
    {
      // Deployment is read before the stack is cleared and written back afterwards with FollowTeam
      // re-added; unlike SoldierAi, IsControlledByUser is left unchanged.
      bool isDeployed = IsDeployed;
      Stack.Reset();
      CurrentAction = ActionType.Idle;
      if (isDeployed)
      {
        Stack.Add(new FollowTeam(this));
        IsDeployed = true;
      }
    }
  }

  class SoldierAi : CharacterAi, ISeeker, IPatroller, IAttacker, IDashAi, IBeamCastAi, IJumpAttackAi, IFlameArrowShooterAi, ITakedownAttackAi, ICurseAi, IAquaSphereAi
  {
    public bool DoAttackAlt 
    { 
      // An alternate attack comes every NumAttacksBetweenAttackAlt attacks, with zero or less
      // turning it off: with 3, DoAttackAltNext is true at NumAttacks 2 and DoAttackAlt at 3 or
      // more.
      get { return Character.NumAttacksBetweenAttackAlt > 0 && NumAttacks >= Character.NumAttacksBetweenAttackAlt; }
    }

    public bool DoAttackAltNext
    {
      get { return Character.NumAttacksBetweenAttackAlt > 0 && NumAttacks + 1 == Character.NumAttacksBetweenAttackAlt; }
    }

    public int NumAttacks { get; set; }

    public bool IsAttacking
    {
      get { return CurrentAction == ActionType.Attack; }
    }

    public class GoToArgs : System.EventArgs
    {
      public Vector3 Position { get; set; }
      public bool IsControlledByUser { get; set; }
    }

    public class AttackTargetArgs : System.EventArgs
    {
      public GameObject Target { get; set; }
      public bool AutomaticAttack { get; set; }
      public bool IsControlledByUser { get; set; }
      public bool HeroControl { get; set; }
      public bool IsAttackingAnObstacle { get; set; }
      public bool PrimaryTarget { get; set; }
    }

    public event System.EventHandler<GoToArgs> OnGoTo;
    public event System.EventHandler<AttackTargetArgs> OnAttackTarget;

    public SoldierAi(SoldierComponent character) : base(character) { }
    
    public override void Start()
    {
      base.Start();
      if (IsDeployed || Character.StartsDeployed)
        Stack.Add(Character.GetStartDeployedAction());
    }

    public override void Stop()
    {
      Reset();
    }

    public override void OnObstacle(AttackTarget obstacle)
    {
      // Obstacles are attacked as automatic, non-primary and not hero-controlled, and go to the
      // destroy-obstacle action.
      Attack(obstacle, true, false, false, true);
    }

    public override void GoToOrder(AttackTarget target)
    {
      IsControlledByUser = true;
      GoTo(target);
    }

    public override void GoTo(AttackTarget target)
    {
      if (Character.HasCloak)
        Character.Recloak(ConstantTime.FromSeconds(IsDeployed ? Character.CloakDelay : 0));

      if (!IsDeployed)
        Stack.Add(new Seek(this, Character.CanTargetFlyingUnits));
      IsDeployed = true;

      if (Character.Flying)
        Stack.Add(new Fly(target, this, true));
      else
        Stack.Add(new Walk(target, this, true));

      if (!IsControlledByUser)
        Stack.Add(new Patrol(target, this));

      // Listeners get the destination and whether the move was a user order; with no subscribers
      // nothing is raised.
      if (OnGoTo != null)
        OnGoTo(this, new GoToArgs { Position = target.Position, IsControlledByUser = IsControlledByUser });
    }

    public void PatrolTo(AttackTarget target)
    {
      if (Character.HasCloak)
        Character.Recloak(ConstantTime.FromSeconds(IsDeployed ? Character.CloakDelay : 0));
      
      if (!IsDeployed)
        Stack.Add(new Seek(this, Character.CanTargetFlyingUnits));
      IsDeployed = true;

      if (Character.Flying)
        Stack.Add(new Fly(target, this, true));
      else
        Stack.Add(new Walk(target, this, true));

      // Unlike GoTo, Patrol is added even under user control.
      Stack.Add(new Patrol(target, this));
    }

    public void AttackOrder(AttackTarget target, bool heroControl)
    {
      IsControlledByUser = true;
      // A user attack order is non-automatic and primary, which on buildings lets
      // CanUseSpecialAttack enable a special attack.
      Attack(target, false, true, heroControl, false);
    }

    public void Attack(AttackTarget target, bool primaryTarget)
    {
      Attack(target, true, primaryTarget, false, false);
    }

    public virtual void Attack(AttackTarget target, bool automaticAttack, bool primaryTarget, bool heroControl = false, bool isAttackingAnObstacle = false)
    {
      if (Character.HasCloak)
        Character.Recloak(ConstantTime.FromSeconds(IsDeployed ? Character.CloakDelay : 0));

      if (!IsDeployed)
        Stack.Add(new Seek(this, Character.CanTargetFlyingUnits));
      IsDeployed = true;

      if (isAttackingAnObstacle)
      {
        // Obstacle attacks skip ReachTargetLocation and use the character's destroy-obstacle
        // action instead of its attack action.
        Stack.Add(Character.GetDestroyObstacleAction(target, this));        
      }
      else
      {      
        if (IsControlledByUser)
          Stack.Add(new ReachTargetLocation(target, this));
       
        Stack.Add(Character.GetAttackAction(target, this));
      }
      Stack.Add(new Patrol(target, this));

      // In range, no movement is added and the character is told the target is reached; out of
      // range, Fly or Walk is added, plus another Patrol for AI-driven attacks.
      if (!TargetIsInRange(target))
      {
        if (Character.Flying)
          Stack.Add(new Fly(target, this, true));
        else
          Stack.Add(new Walk(target, this, true));

        if (!IsControlledByUser)
          Stack.Add(new Patrol(target, this));
      }
      else
      {
        Character.OnTargetReached(target);
      }

      if (target.IsBuilding)
      {
        IDasher asDasher = Character as IDasher;
        // && binds tighter than ||: a special attack is added for a non-automatic order when
        // special attacks are available, or in every case for a dasher with AlwaysDash.
        if (!automaticAttack && Character.CanUseSpecialAttack || (asDasher != null && asDasher.AlwaysDash))
        {
          // Only the first matching capability is used, checked in this order, so a character that
          // is both a dasher and a beam caster dashes.
          if (asDasher != null)
            Stack.Add(new Dash(target, asDasher, this));
          else if (Character is IBeamCaster)
            Stack.Add(new CastBeam(target, Character as IBeamCaster, this));
          else if (Character is IJumperAttacker)
            Stack.Add(new JumpAttack(target, Character as IJumperAttacker, this));
          else if (Character is IFlameArrowShooter)
              Stack.Add(new ShootFlameArrow(target, Character as IFlameArrowShooter, this));
          else if (Character is ITakedownAttacker)
            Stack.Add(new TakedownAttack(target, Character as ITakedownAttacker, this, heroControl));
          else if (Character is ICurser)
            Stack.Add(new Curse(target, Character as ICurser, this));
          else if (Character is IAquaSphereCaster)
            Stack.Add(new AquaSphere(target, Character as IAquaSphereCaster, this));
          else if (Character is IPiercer)
              Stack.Add(new Pierce(target, Character as IPiercer, this));            
        }
      }
      // The event reports every option of this attack after all its actions have been added.
      if (OnAttackTarget != null)
      {
        OnAttackTarget(this, new AttackTargetArgs
        {
          Target = target.GameObject,
          IsControlledByUser = IsControlledByUser,
          AutomaticAttack = automaticAttack,
          HeroControl = heroControl,
          IsAttackingAnObstacle = isAttackingAnObstacle,
          PrimaryTarget = primaryTarget
        });
      }
    }

    public override void ResetAction()
    {
      bool isDeployed = IsDeployed;
      Stack.Reset();
      // Unlike HealerAi, this also drops user control, and restores the character's own
      // start-deployed action when it was deployed.
      IsControlledByUser = false;
      CurrentAction = ActionType.Idle;
      if (isDeployed)
      {
        Stack.Add(Character.GetStartDeployedAction());
        IsDeployed = true;
      }
    }
  }
}
