/*
 * Gives a hero soldier two attacks: a continuous beam and an alternate attack that launches a
 * missile spell. The beam is used in a fixed order. StartBeamCast spawns the beam visual.
 * UpdateBeamCast stores each new target. Every post-update re-aims the beam from the fire point to
 * the stored target. EndBeamCast destroys the visual and moves the sound to its outro. DoAttackAlt
 * creates an object from AltAttackTemplate at an offset spawn point and copies damage, count,
 * radius, targeting and visual overrides into its ArcaneMissilesSpellComponent. Only then does it
 * finish creation. The beam sound emitter exists from OnStart to OnStop, and only when BeamSFX is
 * set.
 */
using System;
using System.Linq;
using Ixtarex.Engine;
using Game.Ai;
using Game.Ai.Action;

namespace Game
{
  [Component("Game Specific/Troops/Hero Sorceress")]
  [KeepInHeadlessMode]
  internal class HeroSorceressComponent : SoldierComponent, IBeamCaster, IAnimatedHero
  {
    /// <summary>
    /// Cached "BeamVisual" entry from vfxOverride, filled the first time BeamVfx is read while
    /// vfxOverride exists.
    /// </summary>
    VFXOverrideComponent.VFXOverride beamVFXOverride;

    /**
     * Beam Attack
     */
    [PrePoolAttack(1, 1)]
    public Template BeamVfx
    {
      get
      {
        // The lookup repeats only while nothing is cached; a found override then replaces beamVfx
        // on every later read.
        if (vfxOverride != null && beamVFXOverride == null)
          beamVFXOverride = vfxOverride.VFXOverrides.FirstOrDefault(x => x.ID == "BeamVisual");

        return beamVFXOverride != null ? beamVFXOverride.VFX : beamVfx;
      }
      set => beamVfx = value;
    }
    Template beamVfx;


    [Ixtarex.Util.Sound]
    public string BeamSFX { get; set; }
    public SoundEmitter beamEmitter;

    EnergyBeamComponent energyBeam
    {
      get; set;
    }
    public Vector2 BeamCastingRange { get; set; }
    public Vector2 BeamDamagePerTickMinMax { get; set; }
    /// <summary>
    /// Seconds view over BeamDamageTickIntervalTime: setting 0.5 stores
    /// ConstantTime.FromSeconds(0.5), and reading returns its Seconds.
    /// </summary>
    public float BeamDamageTickInterval
    {
      get
      {
        return BeamDamageTickIntervalTime.Seconds;
      }
      set
      {
        BeamDamageTickIntervalTime = ConstantTime.FromSeconds(value);
      }
    }
    public float BeamTimeToMaxDamage { get; set; }

    /**
     * Lightning Weapon
     */
    public string BeamFirePointName { get; set; }
    /// <summary>
    /// Last target given to StartBeamCast or UpdateBeamCast; OnPostUpdate aims the live beam at it.
    /// </summary>
    Vector3 beamTarget;
    GameObject beamFirePoint;

    

    Vector3 BeamStartPosition
    {
      get
      {
        // The child search repeats until the named child is found, after which the cached object
        // is reused.
        if (BeamFirePointName != null && beamFirePoint == null)
          beamFirePoint = GameObject.GetChildByName(BeamFirePointName, true);

        if (beamFirePoint != null)
          return beamFirePoint.WorldPosition;
        else
          return GameObject.WorldPosition + 10f * Vector3.Up;
      }
    }

    public event Action DoVisualSpecialAttackEvent;

    /**
     * Arcane Missiles activated ability
     */

    public int NumMissilesToLaunch { get; set; }

    /// <summary>
    /// Do not create directly on the target position. Create it at a certain X Y offset,
    /// this way slow projectiles look like they are avoiding the target initially
    /// </summary>
    public Vector2 ArcaneMissilesSpawnOffset { get; set; }

    /// <summary>
    /// X moves along the hero's facing and Y straight up, so the default (7, 15) spawns 7 units
    /// ahead and 15 above.
    /// </summary>
    Vector3 ArcaneMissileSpawnPosition
    {
      get
      {
        return GameObject.WorldPosition +
          ArcaneMissilesSpawnOffset.X * GameObject.Front +
          ArcaneMissilesSpawnOffset.Y * Vector3.Up;
      }
    }

    /**
     * Blizzard Activated ability
     */
    [PrePoolAttack(1, 1)]
    public Template AltAttackTemplate { get; set; }

    /**
     * Default Constructor
     */
    public HeroSorceressComponent()
    {
      BeamCastingRange = new Vector2(0f, 65);
      BeamDamagePerTickMinMax = new Vector2(50f, 500f);
      // Goes through the setter, so BeamDamageTickIntervalTime starts at 0.5 seconds.
      BeamDamageTickInterval = 0.5f;
      BeamTimeToMaxDamage = 5f;
      NumMissilesToLaunch = 5;
      ArcaneMissilesSpawnOffset = new Vector2(7f, 15f);

      DoExhaustiveLongRangePlacementAnalysis = true;
    }

    protected override void OnCreate()
    {
      base.OnCreate();
      // Runs after base creation; the PrePoolAttack members here are BeamVfx and
      // AltAttackTemplate.
      PoolHelper.PrePool(this);
    }

    public override void OnStart()
    {
      base.OnStart();

      // With no sound name, beamEmitter stays null, and every later use checks for that.
      if (!string.IsNullOrEmpty(BeamSFX))
        beamEmitter = VoxManager.CreateEmitter(BeamSFX, GameObject.WorldPosition);
    }

    public override void OnPostUpdate()
    {
      base.OnPostUpdate();

      // Re-sets both ends each frame so the beam follows the moving fire point and the latest
      // target.
      if (energyBeam != null)
        energyBeam.SetFromTo(BeamStartPosition, beamTarget);

      // The sound follows the hero's position, not the fire point.
      if (beamEmitter != null && beamEmitter.IsPlaying())
        beamEmitter.SetPosition(GameObject.WorldPosition);
    }

    public override void OnStop()
    {
      base.OnStop();

      // Stopped, disposed and nulled so later beam calls skip the emitter.
      if (beamEmitter != null)
      {
        beamEmitter.Stop();
        beamEmitter.Dispose();
        beamEmitter = null;
      }
    }

    public void StartBeamCast(Vector3 target)
    {
      // In headless mode nothing is spawned and no event or sound fires, though UpdateBeamCast
      // still records targets.
      if (!Scene.Headless)
      {
        if (BeamVfx != null)
        {
          GameObject go = Scene.Root.AddGameObject(BeamVfx, position: BeamStartPosition, options: CreateOptions.None);
          energyBeam = go.GetComponent<EnergyBeamComponent>();

          // A template without EnergyBeamComponent is destroyed, leaving energyBeam null; the
          // event and sound below still run.
          if (energyBeam == null)
          {
            go.Destroy();
          }
          else
          {
            energyBeam.SetFromTo(BeamStartPosition, target);
            beamTarget = target;
          }
        }

        if (DoVisualSpecialAttackEvent != null)
          DoVisualSpecialAttackEvent();

        if (beamEmitter != null) beamEmitter.PlayVXN("introLoop");
      } 
    }

    public void UpdateBeamCast(Vector3 target)
    {
      beamTarget = target;
      // Each beam update clears the cloak, so the hero stays visible while casting.
      IsCloaked = false;
    }

    public void EndBeamCast()
    {
      if (energyBeam != null)
      {
        energyBeam.GameObject.Destroy();
        energyBeam = null;
      }

      // The emitter is not stopped here but moved to its outro state; OnStop disposes it.
      if (beamEmitter != null) beamEmitter.SetVXNState("outro");
    }

    /// <summary>
    /// Special long-range spell
    /// </summary>
    /// <param name="target"></param>
    public override void DoAttackAlt(AttackTarget target)
    {
      if (AltAttackTemplate != null)
      {
        ArcaneMissilesSpellComponent spell = Scene.Root.AddGameObject(AltAttackTemplate, position: ArcaneMissileSpawnPosition, options: CreateOptions.None).GetComponent<ArcaneMissilesSpellComponent>();

        if (vfxOverride != null)
        {
          if (vfxOverride.AttackProjectileVisual != null)
            spell.MissileVisualTemplate = vfxOverride.AttackProjectileVisual;
          if (vfxOverride.HitMarkWood != null)
            spell.MissileExplosionTemplate = vfxOverride.HitMarkWood;
          if (vfxOverride.AttackProjectileSpawnVfx != null)
            spell.MissileSpawnVfx = vfxOverride.AttackProjectileSpawnVfx;
        }

        spell.ForcedTarget = target.GameObject;
        // Example: AttackAltDamage 100, DamageBonusMultiplier 1.5 and modifier value 1.2 give 180
        // per missile.
        spell.DamagePerMissile = AttackAltDamage * DamageBonusMultiplier * AttackModifiers.Value;
        spell.NumMissilesToLaunch = NumMissilesToLaunch;
        // The alternate attack's range is reused as each missile's area radius.
        spell.AOERadius = AttackAltRange;
        // Defensive heroes hit the attackers; attacking heroes hit the defenders' troops and buildings.
        spell.TargetObjects = IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : (TrackedObject.DefendingSoldier | TrackedObject.DefendingBuilding);
        spell.IsDefensive = IsDefensive;
        spell.DamageOrigin = DamageOrigin;
        spell.TargetFortifications = true;
        // Creation is completed only after every spell field above is set.
        spell.GameObject.FinishCreate();
      }
    }

    /// <summary>
    /// Real beam dmg depends on modifiers
    /// </summary>
    public Vector2 RealBeamDamagePerTickMinMax
    {
      get
      {
        // Example: default (50, 500) with multiplier 2 and modifier 1 gives (100, 1000).
        return BeamDamagePerTickMinMax * DamageBonusMultiplier * AttackModifiers.Value;
      }
    }

    [DoNotSerialize]
    public ConstantTime BeamDamageTickIntervalTime { get; set; }

    GameObject IBeamCaster.GameObject
    {
      get
      {
        return GameObject;
      }
    }
  }
}
