/*
 * Gives a hero soldier three attacks: a cone melee hit, a battle-cry damage buff, and a lunge
 * "pierce" that can chain up to SpecialAttackUses times. StartPierce counts each use and opens a
 * reset window on the first use. PierceDamage hits nearby opponents once per pierce, with damage
 * picked by the use number from SpecialAttackDamages. StopPierce clears that hit list. Once the
 * chain reaches its use limit, it starts the cooldown. It also grants a short damage modifier with
 * a visual. OnConstantUpdate counts both timers down, and when the window expires the use count is
 * reset. SpecialAttackDamages is rebuilt from upgrade values in OnPostStart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Game.Ai;
using Game.Ai.Action;

namespace Game
{
  [Component("Game Specific/Troops/Hero Tiger Warrior")]
  [KeepInHeadlessMode]
  internal class HeroTigerWarriorComponent : SoldierComponent, IAnimatedHero, IPiercer, ISpecialAttacker
  {
    /// <summary>
    /// Width of the cone that DoAttack passes to DamageCone.
    /// </summary>
    public Angle DamageAngle { get; set; }

    public float AltAttackDamageBoost { get; set; }
    public float AltAttackDuration { get; set; }

    [PrePoolAttack(1, 1)]
    public Template AltAttackVFX { get; set; }
    public string AltAttackVFXBoneName { get; set; }

    /// <summary>
    /// One damage value per pierce use; use n reads index n - 1.
    /// </summary>
    public List<float> SpecialAttackDamages { get; set; }
    public float SpecialAttackLungeDistance { get; set; }
    public float SpecialAttackMinDistance { get; set; }
    public float SpecialAttackMaxDistance { get; set; }

    [DisplayableParameter("TigerMaxLunge")]
    public int SpecialAttackUses { get; set; }

    /// <summary>
    /// Seconds in the window opened by the first pierce; its expiry resets the use count.
    /// </summary>
    public float SpecialAttackUseResetTimer { get; set; }

    public float SpecialAttackInvincibleDuration { get; set; }

    /// <summary>
    /// Cooldown for pierce, after SpecialAttackUses uses
    /// </summary>
    public float PierceCooldownDuration { get; set; }

    public float PierceSpeed { get; set; }
    public float PierceDamageRadius { get; set; }
    public float PierceFinishDuration
    {
      get
      {
        return PierceFinishDurationTime.Seconds;
      }
      set
      {
        PierceFinishDurationTime = ConstantTime.FromSeconds(value);
      }
    }

    [Ixtarex.Util.Sound]
    public string PierceSFX
    {
      get;
      set;
    }

    [PrePoolAttack(1, 10)]
    public Template PierceVFX
    {
      get;
      set;
    }

    [PrePoolAttack(1, 1)]
    public Template SpecialAttackInvincibilityVFX
    {
      get;
      set;
    }

    /// <summary>
    /// Remaining pierce cooldown, lowered by ConstantDeltaTime while positive, so it can end
    /// slightly below zero.
    /// </summary>
    public ConstantTime CooldownRemainingTime
    {
      get
      {
        return coolDownTimer;
      }
    }

    [DoNotSerialize]
    public bool PierceStarted { get; private set; }

    [DoNotSerialize]
    public ConstantTime PierceFinishDurationTime
    {
      get;
      set;
    }

    [DoNotSerialize]
    public int NumberOfPierceDoneSinceLastCooldown { get; private set; }

    [DoNotSerialize]
    public ConstantTime SpecialAttackUseTimer { get; private set; }

    /// <summary>
    /// Objects already hit during the current pierce, so each is damaged at most once; cleared in
    /// StopPierce and OnStop.
    /// </summary>
    [DoNotSerialize]
    public List<GameObject> DamagedObjects { get; set; }
    public event Action DoVisualSpecialAttackEvent;

    public HeroTigerWarriorComponent()
    {
      SpecialAttackDamages = new List<float>();
      DamagedObjects = new List<GameObject>();
      PierceDamageRadius = 5f;
    }

    ConstantTime coolDownTimer;
    VfxHandlerComponent vfxHandler;

    public override void OnStart()
    {
      base.OnStart();
      vfxHandler = GetComponent<VfxHandlerComponent>();
    }

    public override void OnPostStart()
    {
      base.OnPostStart();
      UpgradeComponent upgrade = GetComponent<UpgradeComponent>();

      // Cleared first so a repeated post-start does not append a second set.
      SpecialAttackDamages.Clear();

      // Reads one key per use at the current upgrade level; with SpecialAttackUses 3 that is
      // suffixes 1, 2 and 3.
      for (int i = 1; i <= SpecialAttackUses; ++i)
      {
        SpecialAttackDamages.Add(upgrade.GetValue<float>("HeroTigerWarrior.SpecialAttackLungeDamage" + i, upgrade.Level));
      }
    }

    public override void OnConstantUpdate()
    {
      base.OnConstantUpdate();

      if (coolDownTimer > ConstantTime.Zero)
        coolDownTimer -= Scene.ConstantDeltaTime;

      if (SpecialAttackUseTimer > ConstantTime.Zero)
      {
        SpecialAttackUseTimer -= Scene.ConstantDeltaTime;

        if (SpecialAttackUseTimer <= ConstantTime.Zero)
        {
          // On expiry the count drops to 0, or to 1 while a pierce is in progress so that pierce
          // keeps its first-use damage.
          NumberOfPierceDoneSinceLastCooldown = PierceStarted ? 1 : 0;
        }
      }
    }

    public override void OnStop()
    {
      base.OnStop();
      DamagedObjects.Clear();
    }

    /// <summary>
    /// Deals the damage in a cone in front of the hero (cleave)
    /// </summary>
    /// <param name="target"></param>
    /// <param name="damageMultiplier"></param>
    /// <param name="attackCompleted"></param>
    public override void DoAttack(AttackTarget target, float damageMultiplier, bool attackCompleted)
    {
      DamageCone(target, DamageAngle, Damage * damageMultiplier);
    }

    /// <summary>
    /// Battle cry: applies a damage boost to the hero for AltAttackDuration seconds
    /// </summary>
    /// <param name="target"></param>
    public override void DoAttackAlt(AttackTarget target)
    {
      // The boost lasts AltAttackDuration seconds through the attack modifiers that also scale
      // other damage.
      AttackModifiers.AddModifier(AttackModifier.BattleCry, AltAttackDamageBoost, ConstantTime.FromSeconds(AltAttackDuration));

      if (!Scene.Headless && vfxHandler != null && AltAttackVFX != null)
      {
        // The visual, attached to the named bone, uses Time rather than ConstantTime for the same
        // duration.
        vfxHandler.Add(AltAttackVFX, Time.FromSeconds(AltAttackDuration), attachmentName: AltAttackVFXBoneName);
      }
    }

    public void StartPierce()
    {
      NumberOfPierceDoneSinceLastCooldown++;

      // Only the first use of a chain starts the window, so all later uses share it.
      if (NumberOfPierceDoneSinceLastCooldown == 1)
      {
        SpecialAttackUseTimer = ConstantTime.FromSeconds(SpecialAttackUseResetTimer);
      }

      if (!Scene.Headless)
      {
        if (PierceVFX != null && vfxHandler != null) vfxHandler.Add(PierceVFX);
        if (!string.IsNullOrEmpty(PierceSFX)) VoxManager.PlaySound(PierceSFX, GameObject.WorldPosition);
        if (DoVisualSpecialAttackEvent != null) DoVisualSpecialAttackEvent();
      }

      // The flag keeps availability raised at most once per start and stop pair, even if
      // StartPierce repeats.
      if (!PierceStarted)
      {
        PierceStarted = true;
        availability++;
      }
    }

    public void PierceDamage(AttackTarget mainTarget, bool canDamageMainTarget)
    {
      // A count of 0, or one beyond the loaded damage entries, deals no damage.
      if (NumberOfPierceDoneSinceLastCooldown >= 1 && NumberOfPierceDoneSinceLastCooldown <= SpecialAttackDamages.Count)
      {
        // Opposing objects within PierceDamageRadius of the hero, skipping non-deployed, jumping
        // and flying ones, the main target, and anything already hit.
        List<GameObject> gameObjects = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : (TrackedObject.DefendingSoldier | TrackedObject.DefendingBuilding), GameObject.WorldPosition, PierceDamageRadius, ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying).Where(x => x != mainTarget.GameObject).Except(DamagedObjects).ToList();

        foreach (GameObject go in gameObjects)
        {
          HealthComponent healthComp = go.GetComponent<HealthComponent>();
          if (healthComp != null && healthComp.Alive)
          {
            BuildingComponent bc = go.GetComponent<BuildingComponent>();
            // Non-buildings and traps take the use's damage, barricades are killed outright, and
            // other buildings are left untouched.
            if (bc == null || bc.BuildingType == BuildingComponent.Category.Trap)
              ApplyDamage(healthComp, SpecialAttackDamages[NumberOfPierceDoneSinceLastCooldown - 1]);
            else if (bc != null && bc.BuildingType == BuildingComponent.Category.Barricade)
              healthComp.Kill();
          }
          // Recorded even when dead or undamaged, so later calls in the same pierce skip it.
          DamagedObjects.Add(go);
        }

        // The main target is hit only when the caller allows it and it was not already hit this
        // pierce.
        if (canDamageMainTarget && mainTarget.GameObject != null && !DamagedObjects.Contains(mainTarget.GameObject) &&
            mainTarget.HealthComp != null && mainTarget.HealthComp.Alive)
        {
          if (!mainTarget.IsBuilding || mainTarget.Building.BuildingType != BuildingComponent.Category.Barricade)
            ApplyDamage(mainTarget.HealthComp, SpecialAttackDamages[NumberOfPierceDoneSinceLastCooldown - 1]);
          else
            mainTarget.HealthComp.Kill();
          DamagedObjects.Add(mainTarget.GameObject);
        }
      }
    }

    public void StopPierce()
    {
      // Example: with SpecialAttackUses 3, the third StopPierce resets the count, cancels the
      // window and starts the cooldown.
      if (NumberOfPierceDoneSinceLastCooldown >= SpecialAttackUses)
      {
        NumberOfPierceDoneSinceLastCooldown = 0;
        SpecialAttackUseTimer = ConstantTime.Zero;
        coolDownTimer = ConstantTime.FromSeconds(PierceCooldownDuration);
      }

      DamagedObjects.Clear();

      if (PierceVFX != null && vfxHandler != null)
      {
        vfxHandler.Remove(PierceVFX);
      }

      if (PierceStarted)
      {
        PierceStarted = false;
        availability--;

        // Adds a Pierce damage modifier of 0 for SpecialAttackInvincibleDuration seconds, only
        // when a pierce was actually running.
        health.DamageModifiers.AddModifier(DamageModifier.Pierce, 0f, ConstantTime.FromSeconds(SpecialAttackInvincibleDuration));

        if (!Scene.Headless && vfxHandler != null && SpecialAttackInvincibilityVFX != null)
        {
          vfxHandler.Add(SpecialAttackInvincibilityVFX, Time.FromSeconds(SpecialAttackInvincibleDuration));
        }
      }
    }

    GameObject IPiercer.GameObject
    {
      get
      {
        return GameObject;
      }
    }
  }
}
