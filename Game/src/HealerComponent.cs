/*
 * Runs a healer troop as a soldier whose AI is a HealerAi, and reads its attacking state, follow
 * target and heal target from that AI. DoAttack launches a projectile that carries HealingAmount
 * negated as its damage value, with optional spawn and cast effects. AttackTargetImpl turns a
 * target into a reachable standing spot and orders the AI to walk there, while PatrolTo keeps the
 * healer where it stands.
 */
using Ixtarex.Engine;

namespace Game
{
  [KeepInHeadlessMode]
  [Component("Game Specific/Troops/Healer")]
  class HealerComponent : SoldierComponent, Ai.Action.IHealer
  {
    public float HealingAmount { get; set; }
    public float HealingRadius { get; set; }
    public float HealingRatioAtRadius { get; set; }
    public float HealingProjectileSpeed { get; set; }
    public float HealingProjectileHeightRatio { get; set; }
    public float HealingProjectileHeightRatioVariation { get; set; }
    public float BuildingApproachDistance { get; set; }
    /// <summary>
    /// Seconds view of HealAnimDurationTime. The setter rebuilds the ConstantTime, so the
    /// constructor's 1.75 sets both values.
    /// </summary>
    public float HealAnimDuration {
      get { return HealAnimDurationTime.Seconds; }
      set { HealAnimDurationTime = ConstantTime.FromSeconds(value); }
    }
    [DoNotSerialize]
    public ConstantTime HealAnimDurationTime { get; set; }
    [DisplayableParameter("HPS")]
    public float HPS { get; set; }
    [PrePoolAttack(2, 50)]
    public Template HealingProjectileVisual { get; set; }
    [PrePoolAttack(2, 50)]
    public Template HealingProjectileImpactFX { get; set; }
    [PrePoolAttack(2, 50)]
    public Template HealingCastFX { get; set; }

    /// <summary>
    /// Each of these getters casts AI to HealerAi, which is the type CreateAi builds.
    /// </summary>
    public override bool Attacking {
      get { return (AI as Ai.HealerAi).IsAttacking; }
    }

    [DoNotSerialize, System.ComponentModel.Browsable(false)]
    public GameObject FollowTarget {
      get { return (AI as Ai.HealerAi).FollowTarget; }
    }
    [PassCheckSum]
    public Ai.AttackTarget HealTarget {
      get { return (AI as Ai.HealerAi).CurrentHealTarget; }
    }

    public HealerComponent()
    {
      HealingAmount = 60.0f;
      HealingRadius = 10.0f;
      HealingRatioAtRadius = 0.5f;
      HealingProjectileSpeed = 100.0f;
      HealingProjectileHeightRatio = 0.3f;
      HealingProjectileHeightRatioVariation = 0.2f;
      BuildingApproachDistance = 30.0f;
      HealAnimDuration = 1.75f;
    }

    protected override void CreateAi()
    {
      AI = new Ai.HealerAi(this);
    }

    public override void DoAttack(Ai.AttackTarget target, float damageMultiplier, bool attackCompleted)
    {  
      // The logical start is the healer's position raised by AttackProjectileSpawnHeightOffset.
      // The visual start and both effects use AttackProjectileSpawnLocation when it is set, and
      // otherwise that same point.
      var projectilePosition = GameObject.WorldPosition + AttackProjectileSpawnHeightOffset * Vector3.Up;
      var projectileDestination = AttackProjectileSpawnLocation != null ? AttackProjectileSpawnLocation.WorldPosition : projectilePosition;
      // The arc height ratio is jittered around HealingProjectileHeightRatio. With the defaults
      // 0.3 and 0.2 and NextDouble in [0,1), it falls in [0.2, 0.4).
      projectileManager.ThrowProjectile(new ProjectileManagerComponent.TargetProjectile(
        GameObject,
        projectilePosition,
        HealingProjectileVisual,
        target.GameObject,
        IsDefensive,
        DamageOrigin,
        HealingProjectileSpeed,
        HealingProjectileHeightRatio + HealingProjectileHeightRatioVariation * ((float)projRnd.NextDouble() - 0.5f),
        -HealingAmount,
        HealingRadius,
        HealingRatioAtRadius,
        damageVfx: HealingProjectileImpactFX,
        visualStartPosition: projectileDestination
      ));
      // Both effects are skipped in headless scenes.
      if (!Scene.Headless && AttackProjectileSpawnVfx != null)
      {
        Scene.Root.AddGameObject(AttackProjectileSpawnVfx, projectileDestination);
      }

      if (!Scene.Headless && HealingCastFX != null)
      {
        Scene.Root.AddGameObject(HealingCastFX, projectileDestination);
      }
    }

    protected override void AttackTargetImpl(GameObject t, bool commandSpell)
    {
      var healPosition = Vector3.Zero;
      var building = t.GetComponent<BuildingComponent>();
      if (building != null)
      {
        // Barricades, walls and wall towers have their nearest perimeter point snapped to the
        // closest valid SmallEmpty position. Other buildings use the raw perimeter point.
        if (building.BuildingType == BuildingComponent.Category.Barricade ||
            building.BuildingType == BuildingComponent.Category.Wall ||
            building.BuildingType == BuildingComponent.Category.WallTower)
        {
          healPosition = gamePathfinder.ClosestValidPosition(building.NearestPointOnPerimeterFrom(GameObject.WorldPosition), GamePathfindingComponent.SmallEmpty);
        }
        else
          healPosition = building.NearestPointOnPerimeterFrom(GameObject.WorldPosition);
        // In both cases the healer's position, that spot and BuildingApproachDistance (30 by
        // default) go to GetApproachPosition, which gives the final standing spot.
        healPosition = gamePathfinder.GetApproachPosition(GameObject.WorldPosition, healPosition, BuildingApproachDistance, GamePathfindingComponent.SmallEmpty);
      }
      else
        healPosition = gamePathfinder.ClosestValidPosition(t.WorldPosition, GamePathfindingComponent.SmallEmpty);

      // The AI is reset before the new order. The order is a position, not the target object.
      AI.Reset();
      AI.GoToOrder(new Ai.AttackTarget(healPosition));
    }

    /// <summary>
    /// Ignores destination: a patrol becomes a go-to at the healer's current position.
    /// </summary>
    public override void PatrolTo(Vector3 destination)
    {
      SetDeployed();
    }

    private void SetDeployed()
    {
      AI.GoToOrder(new Ai.AttackTarget(GameObject.WorldPosition));
    }
  }
}
