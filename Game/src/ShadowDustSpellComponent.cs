/*
 * Cloaks attacking soldiers around the cast point for a limited time. OnStart gathers uncloaked
 * attacking soldiers within Radius, and AddSoldier cloaks each one and hooks its death and
 * cloak-change events. When enhanced, AddSoldier also grants a speed boost and a critical-hit
 * multiplier. A timer counts up on each constant update, and the spell ends once the timer reaches
 * MaxDuration or the list of held soldiers empties. Before destroying itself, it uncloaks the
 * soldiers that lack a cloak of their own. A death or a lost cloak releases a soldier through
 * RemoveSoldier, and OnStop releases every soldier still held.
 */
using System.Collections.Generic;

namespace Game {
[Ixtarex.Engine.ComponentAttribute("Game Specific/Spells/Shadow Dust Spell", false)]
[Ixtarex.Engine.KeepInHeadlessModeAttribute(true)]
internal class ShadowDustSpellComponent : SpellComponent
{
    /// <summary>
    /// Kept as ConstantTime. MaxDuration converts seconds in and out, so setting 5 stores
    /// FromSeconds(5).
    /// </summary>
    private Ixtarex.Engine.ConstantTime maxDuration;
    private Ixtarex.Engine.ConstantTime timer;

    [Ixtarex.Util.RadiusAttribute]
    [DisplayableParameter("EffectArea")]
    public float Radius { get; set; }

    [PrePoolAttack(1, 2)]
    public Ixtarex.Engine.Template CastVfx { get; set; }

    [DisplayableParameter("Duration")]
    public float MaxDuration
    {
        get
        {
            return maxDuration.Seconds;
        }
        set
        {
            maxDuration = Ixtarex.Engine.ConstantTime.FromSeconds(value);
        }
    }

    public float SpeedBoost_Enhanced { get; set; }
    public float CriticalHitDamageMultiplier_Enhanced { get; set; }

    /// <summary>
    /// Fraction of the duration that has passed, clamped to 0..1. With a duration of 5 seconds and
    /// 2.5 seconds elapsed, it reports 0.5.
    /// </summary>
    public override float Progress
    {
        get
        {
            return Ixtarex.Engine.GameMath.Clamp01(timer / maxDuration);
        }
    }

    public ShadowDustSpellComponent()
    {
        Radius = 30f;
        MaxDuration = 5f;
        SpeedBoost_Enhanced = 3f;
        CriticalHitDamageMultiplier_Enhanced = 5f;
    }

    /// <summary>
    /// Soldiers this spell has cloaked and subscribed to. Each entry keeps its handlers attached
    /// until RemoveSoldier runs for it.
    /// </summary>
    private readonly List<Ixtarex.Engine.GameObject> soldiersUnderSpell = new List<Ixtarex.Engine.GameObject>();

    public override void OnStart()
    {
        base.OnStart();
        if (!Scene.Headless && CastVfx != null) Scene.Root.AddGameObject(CastVfx, GameObject.WorldPosition, null, null, Ixtarex.Engine.CreateOptions.None, null);
        soldiersUnderSpell.Clear();
        // Soldiers that are already cloaked are excluded, so the spell only claims soldiers that
        // it cloaks itself.
        IEnumerable<Ixtarex.Engine.GameObject> soldiers = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>().GetAll(TrackedObject.AttackingSoldier, GameObject.WorldPosition, Radius, ObjectTrackerComponent.ExcludeFilter.Cloacked);
        foreach (Ixtarex.Engine.GameObject soldier in soldiers) AddSoldier(soldier);
        timer = Ixtarex.Engine.ConstantTime.Zero;
    }

    public override void OnConstantUpdate()
    {
        base.OnConstantUpdate();
        // An empty list also ends the spell, so a cast that finds no soldiers is destroyed on its
        // first constant update.
        if ((timer += Scene.ConstantDeltaTime) >= maxDuration || soldiersUnderSpell.Count == 0)
        {
            // Iterating from the end keeps indices valid if the list shrinks while soldiers are
            // uncloaked. Soldiers with HasCloak keep their cloak.
            for (int i = soldiersUnderSpell.Count - 1; i >= 0; --i)
            {
                if (!soldiersUnderSpell[i].IsDisposed() && !soldiersUnderSpell[i].GetComponent<SoldierComponent>().HasCloak)
                {
                    soldiersUnderSpell[i].GetComponent<SoldierComponent>().IsCloaked = false;
                }
            }
            GameObject.Destroy();
        }
    }

    /// <summary>
    /// The loop releases soldier 0 repeatedly, and each call removes that entry, so the loop ends.
    /// It unhooks events and ends enhancements but leaves the cloak state as it is.
    /// </summary>
    public override void OnStop()
    {
        base.OnStop();
        while (soldiersUnderSpell.Count > 0) RemoveSoldier(soldiersUnderSpell[0]);
    }

    private void OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
    {
        RemoveSoldier(e.DeadGo);
        // Setting the timer to the full duration makes Progress report 1 at once, and the spell
        // ends on the next constant update.
        if (soldiersUnderSpell.Count == 0) timer = Ixtarex.Engine.ConstantTime.FromSeconds(MaxDuration);
    }

    private void OnCloakStateChanged(Ixtarex.Engine.GameObject go, bool cloaked)
    {
        if (!cloaked)
        {
            RemoveSoldier(go);
            if (soldiersUnderSpell.Count == 0) timer = Ixtarex.Engine.ConstantTime.FromSeconds(MaxDuration);
        }
    }

    private void AddSoldier(Ixtarex.Engine.GameObject go)
    {
        SoldierComponent soldier = go.GetComponent<SoldierComponent>();
        soldier.IsCloaked = true;
        soldier.OnCloakStateChanged += OnCloakStateChanged;
        if (IsEnhanced)
        {
            soldier.SpeedUp(SpeedBoost_Enhanced, Ixtarex.Engine.ConstantTime.FromSeconds(MaxDuration), SpeedModifier.ShadowDustEnhanced);
            soldier.EnableShadowDustCriticalHit(CriticalHitDamageMultiplier_Enhanced);
        }
        go.GetComponent<HealthComponent>().OnDeathEvent += OnDeathEvent;
        soldiersUnderSpell.Add(go);
    }

    private void RemoveSoldier(Ixtarex.Engine.GameObject go)
    {
        // Components of disposed objects are not touched; such objects are only dropped from the
        // list.
        if (!go.IsDisposed())
        {
            SoldierComponent soldier = go.GetComponent<SoldierComponent>();
            if (IsEnhanced)
            {
                soldier.EndSpeedUp(SpeedModifier.ShadowDustEnhanced, SpeedBoost_Enhanced);
                soldier.DisableShadowDustCriticalHit();
            }
            soldier.OnCloakStateChanged -= OnCloakStateChanged;
            go.GetComponent<HealthComponent>().OnDeathEvent -= OnDeathEvent;
        }
        soldiersUnderSpell.Remove(go);
    }

    public override void ScalePreview(Ixtarex.Engine.GameObject preview)
    {
        preview.LocalScale = new Ixtarex.Engine.Vector3(Radius, 1, Radius);
    }

    public override IEnumerable<Ixtarex.Engine.GameObject> GetAffectedObjects(Ixtarex.Engine.Vector3 castPosition, ObjectTrackerComponent objectTracker)
    {
        return objectTracker.GetAll(TrackedObject.AttackingSoldier, castPosition, Radius, ObjectTrackerComponent.ExcludeFilter.Cloacked);
    }

    public override bool IsValid(Ixtarex.Engine.Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
    {
        return pathfinding.IsInRange(castPosition, Radius, null);
    }
}
}
