/*
 * Makes a building non-defensive for a limited time. OnStart takes the first built, eligible
 * building whose area contains the spell's X/Z position and clears its ITakeover defensive flag.
 * When enhanced, it also powers the building up. It then adds a pulsing colour overlay and listens
 * for the building's death. A countdown starting at SpellDuration runs on constant updates; at
 * zero, EndTakeover restores the building and the spell destroys itself. The building's death
 * zeroes the countdown, and OnStop calls EndTakeover as well, to cover removal before expiry.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game {
[Ixtarex.Engine.KeepInHeadlessModeAttribute(true)]
[Ixtarex.Engine.ComponentAttribute("Game Specific/Spells/Takeover Spell", false)]
internal class TakeoverSpellComponent : SpellComponent
{
    private ITakeover takenOver;
    private IPowerable powerable;
    private HealthComponent takenOverHealth;
    private Ixtarex.Engine.GameObject castVfxObject;
    private PulsedOverlay overlay;
    /// <summary>
    /// Seconds remaining, counting down from SpellDuration.
    /// </summary>
    private Ixtarex.Engine.ConstantTime _timer;

    [DisplayableParameter("Duration")]
    public float SpellDuration { get; set; }

    [PrePoolAttack(1, 5)]
    public Ixtarex.Engine.Template CastVfx { get; set; }

    [PrePoolAttack(1, 2)]
    public Ixtarex.Engine.Template CastStartVfx { get; set; }

    [Ixtarex.Util.SoundAttribute]
    public string CastSfx { get; set; }

    public Ixtarex.Engine.Color OverlayColor { get; set; }
    public float OverlayMultiply { get; set; }
    public float OverlayPulseDuration { get; set; }
    public float OverlayFadeDuration { get; set; }
    public float PreviewRadius { get; set; }
    public float TakeOverBonusDamage_Enhanced { get; set; }

    public TakeoverSpellComponent()
    {
        SpellDuration = 20f;
        OverlayColor = new Ixtarex.Engine.Color(0f, 0f, 0.8f, 1f);
        OverlayMultiply = 1.5f;
        OverlayPulseDuration = 1.5f;
        OverlayFadeDuration = 0.25f;
        PreviewRadius = 10f;
        TakeOverBonusDamage_Enhanced = 1.15f;
    }

    public override void OnStart()
    {
        base.OnStart();
        // Only built buildings are considered. CanTakeover excludes buildings that are already
        // non-defensive, so two takeovers cannot stack on one building.
        IEnumerable<BuildingComponent> buildings = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt && CanTakeover(x.GameObject));
        foreach (BuildingComponent building in buildings)
        {
            // Area is tested in the horizontal plane: world X and Z become the X and Y of the
            // Vector2.
            if (building.Area.Contains(new Ixtarex.Engine.Vector2(GameObject.WorldPosition.X, GameObject.WorldPosition.Z)))
            {
                StartTakeover(building);
                // Only the first matching building is taken. If none matches, the timer and
                // effects still run with nothing taken over.
                break;
            }
        }
        _timer = Ixtarex.Engine.ConstantTime.FromSeconds(SpellDuration);
        if (!Scene.Headless)
        {
            if (CastVfx != null) castVfxObject = Scene.Root.AddGameObject(CastVfx, GameObject.WorldPosition, null, null, Ixtarex.Engine.CreateOptions.None, null);
            if (CastStartVfx != null) Scene.Root.AddGameObject(CastStartVfx, GameObject.WorldPosition, null, null, Ixtarex.Engine.CreateOptions.None, null);
            if (!string.IsNullOrEmpty(CastSfx)) Ixtarex.Engine.VoxManager.PlaySound(CastSfx, GameObject.WorldPosition);
        }
    }

    public override void OnConstantUpdate()
    {
        base.OnConstantUpdate();
        // The timer is decremented before the comparison. After the building dies, _timer is zero,
        // so the next tick pushes it below zero and ends the spell.
        if ((_timer -= Scene.ConstantDeltaTime) <= Ixtarex.Engine.ConstantTime.Zero)
        {
            EndTakeover();
            GameObject.Destroy();
        }
    }

    public override void OnStop()
    {
        base.OnStop();
        // EndTakeover nulls the vfx, overlay, takeover and health fields once released, so a call
        // here after expiry skips them.
        EndTakeover();
    }

    private void StartTakeover(BuildingComponent building)
    {
        // CanTakeover has already required an ITakeover component, so this lookup finds one.
        takenOver = building.GameObject.AllComponents.FirstOrDefault(x => x is ITakeover) as ITakeover;
        takenOver.IsDefensive = false;
        if (IsEnhanced)
        {
            powerable = building.GameObject.AllComponents.FirstOrDefault(x => x is IPowerable) as IPowerable;
            // The bonus is applied only when the building reports that it can currently be
            // powered.
            if (powerable != null && powerable.Powerable)
            {
                powerable.PowerUp(AttackModifier.Overload, TakeOverBonusDamage_Enhanced);
            }
        }
        var overlayHandler = building.GetComponent<ColorOverlayHandlerComponent>();
        if (!Scene.Headless && overlayHandler != null)
        {
            overlay = new PulsedOverlay(OverlayColor, OverlayMultiply, OverlayPulseDuration, OverlayFadeDuration);
            overlayHandler.AddOverlay(overlay);
        }
        takenOverHealth = building.GetComponent<HealthComponent>();
        takenOverHealth.OnDeathEvent += OnBuildingDeath;
    }

    private void EndTakeover()
    {
        if (castVfxObject != null)
        {
            castVfxObject.Destroy();
            castVfxObject = null;
        }
        if (overlay != null)
        {
            overlay.FadeOut();
            overlay = null;
        }
        if (takenOver != null)
        {
            takenOver.IsDefensive = true;
            takenOver = null;
        }
        if (takenOverHealth != null)
        {
            takenOverHealth.OnDeathEvent -= OnBuildingDeath;
            takenOverHealth = null;
        }
        // PowerDown is skipped if the building is no longer powerable at this point, and in that
        // case the field is kept.
        if (powerable != null && powerable.Powerable)
        {
            powerable.PowerDown(AttackModifier.Overload, TakeOverBonusDamage_Enhanced);
            powerable = null;
        }
    }

    /// <summary>
    /// Unhooks from the dying building's health and zeroes the countdown, so the spell then ends
    /// through its normal expiry path.
    /// </summary>
    private void OnBuildingDeath(object sender, HealthComponent.DeathEventArgs e)
    {
        (sender as HealthComponent).OnDeathEvent -= OnBuildingDeath;
        _timer = Ixtarex.Engine.ConstantTime.Zero;
    }

    public override float Progress
    {
        get
        {
            // Elapsed fraction of the duration: with 20 seconds total and 15 left, (20 - 15) / 20
            // = 0.25.
            return Ixtarex.Engine.GameMath.Clamp01((SpellDuration - _timer.Seconds) / SpellDuration);
        }
    }

    public override void ScalePreview(Ixtarex.Engine.GameObject preview)
    {
        preview.LocalScale = new Ixtarex.Engine.Vector3(PreviewRadius, 1, PreviewRadius);
    }

    private bool CanTakeover(Ixtarex.Engine.GameObject go)
    {
        // A building qualifies if any of its ITakeover components can be taken over and is still
        // defensive.
        return go.AllComponents.Any(x => x is ITakeover && ((ITakeover)x).CanBeTakenOver && ((ITakeover)x).IsDefensive);
    }

    /// <summary>
    /// This is a lazy iterator, so nothing is looked up until the result is enumerated. For an
    /// eligible building it yields each unit spawned by its outpost spawner, then the building
    /// itself.
    /// </summary>
    public override IEnumerable<Ixtarex.Engine.GameObject> GetAffectedObjects(Ixtarex.Engine.Vector3 castPosition, ObjectTrackerComponent objectTracker)
    {
        Ixtarex.Engine.GameObject ownerGameObject = objectTracker.GetObjectAt(castPosition);
        if (ownerGameObject != null)
        {
            BuildingComponent building = ownerGameObject.GetComponent<BuildingComponent>();
            if (building != null && CanTakeover(building.GameObject))
            {
                OutpostSoldierSpawnerComponent soldierSpawner = building.GetComponent<OutpostSoldierSpawnerComponent>();
                if (soldierSpawner != null)
                {
                    foreach (SoldierComponent component in soldierSpawner.SpawnedUnits)
                    {
                        yield return component.GameObject;
                    }
                }
                yield return ownerGameObject;
            }
        }
    }

    public override bool IsValid(Ixtarex.Engine.Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
    {
        Ixtarex.Engine.GameObject gameObject = objectTracker.GetObjectAt(castPosition);
        if (gameObject != null)
        {
            BuildingComponent component = gameObject.GetComponent<BuildingComponent>();
            if (component != null && CanTakeover(component.GameObject)) return true;
        }
        return false;
    }

    public override bool ShouldSnapTo(Ixtarex.Engine.GameObject target)
    {
        BuildingComponent component = target.GetComponent<BuildingComponent>();
        return component != null && CanTakeover(component.GameObject);
    }
}
}
