/*
 * Turns an object into a trap. At start it finds the tracked object under its own position and
 * listens for that object's death. When the death fires, it damages every object the tracker
 * returns in the AllSoldiers category within ExplosionRadius of the dead object, spawns the
 * explosion effect outside headless mode, and destroys its own game object. IsValid,
 * GetAffectedObjects and ShouldSnapTo all accept only a target that has a BuildingComponent.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game {
[Ixtarex.Engine.KeepInHeadlessModeAttribute(true)]
[Ixtarex.Engine.ComponentAttribute("Game Specific/Spells/Sabotage", false)]
internal class SabotageSpellComponent : DefensiveSpellComponent
{
    /// <summary>
    /// Health of the object found under the spell at start. It stays null when nothing was there,
    /// and then no death handler is attached.
    /// </summary>
    private HealthComponent m_healthComponent;

    [Ixtarex.Util.RadiusAttribute]
    [DisplayableParameter("EffectArea")]
    public float ExplosionRadius { get; set; }

    [DisplayableParameter("Damage")]
    public float ExplosionDamages { get; set; }

    /// <summary>
    /// Scales the placement preview on X and Z, separately from ExplosionRadius, so the preview is
    /// 10 by default whatever the blast size.
    /// </summary>
    public float PreviewRadius { get; set; }

    [PrePoolAttack(1, 5)]
    public Ixtarex.Engine.Template ExplosionVFX { get; set; }

    public SabotageSpellComponent()
    {
        PreviewRadius = 10f;
    }

    public override void OnStart()
    {
        base.OnStart();
        var gameplay = Scene.GetGameplay();
        var tracker = gameplay.GetComponent<ObjectTrackerComponent>();
        // The lookup uses the spell's own world position, so the spell must sit on the target
        // object for the subscription to happen.
        Ixtarex.Engine.GameObject obj = tracker.GetObjectAt(GameObject.WorldPosition);
        if (obj != null)
        {
            m_healthComponent = obj.GetComponent<HealthComponent>();
            m_healthComponent.OnDeathEvent += HealthComponent_OnDeath;
        }
    }

    public override void OnStop()
    {
        base.OnStop();
        if (m_healthComponent != null)
        {
            m_healthComponent.OnDeathEvent -= HealthComponent_OnDeath;
        }
    }

    private void HealthComponent_OnDeath(object sender, HealthComponent.DeathEventArgs args)
    {
        // Unsubscribing first means the explosion runs at most once, even if the death event is
        // raised again.
        m_healthComponent.OnDeathEvent -= HealthComponent_OnDeath;
        var gameplay = Scene.GetGameplay();
        var tracker = gameplay.GetComponent<ObjectTrackerComponent>();
        // ToList fixes the set of victims before any damage is dealt, so soldiers killed by the
        // blast do not change the sequence being iterated. The blast centres on the dead object,
        // not on the spell.
        var enemies = tracker.GetAll(TrackedObject.AllSoldiers, m_healthComponent.GameObject.WorldPosition, ExplosionRadius, ObjectTrackerComponent.ExcludeFilter.None).ToList();
        foreach (var enemy in enemies)
        {
            var enemyHealth = enemy.GetComponent<HealthComponent>();
            enemyHealth.Damage(ExplosionDamages, true, DamageOrigin.Card, null, null, HealthComponent.DamageType.Normal);
        }
        if (!Scene.Headless && ExplosionVFX != null)
        {
            GameObject.AddGameObject(ExplosionVFX, null, null, null, default(Ixtarex.Engine.CreateOptions), null);
        }
        GameObject.Destroy();
    }

    public override void ScalePreview(Ixtarex.Engine.GameObject preview)
    {
        preview.LocalScale = new Ixtarex.Engine.Vector3(PreviewRadius, 1, PreviewRadius);
    }

    public override IEnumerable<Ixtarex.Engine.GameObject> GetAffectedObjects(Ixtarex.Engine.Vector3 castPosition, ObjectTrackerComponent objectTracker)
    {
        // The result is empty unless a building sits at the cast position; in that case the
        // building is the single affected object.
        Ixtarex.Engine.GameObject gameObject = objectTracker.GetObjectAt(castPosition);
        List<Ixtarex.Engine.GameObject> result = new List<Ixtarex.Engine.GameObject>();
        if (gameObject != null)
        {
            BuildingComponent component = gameObject.GetComponent<BuildingComponent>();
            if (component != null)
            {
                result.Add(gameObject);
            }
        }
        return result;
    }

    public override bool IsValid(Ixtarex.Engine.Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
    {
        Ixtarex.Engine.GameObject gameObject = objectTracker.GetObjectAt(castPosition);
        if (gameObject != null)
        {
            BuildingComponent component = gameObject.GetComponent<BuildingComponent>();
            if (component != null) return true;
        }
        return false;
    }

    public override bool ShouldSnapTo(Ixtarex.Engine.GameObject target)
    {
        BuildingComponent component = target.GetComponent<BuildingComponent>();
        return component != null;
    }
}
}
