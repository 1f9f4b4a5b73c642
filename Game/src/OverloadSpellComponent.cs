/*
 * Boosts the attack of powerable defending buildings within a radius of the spell while it runs,
 * and rewards the attacker when a boosted building dies. OnStart picks the targets once, powers
 * them up, subscribes to their deaths and spawns an effect for each. The death handler undoes one
 * target, and OnStop undoes whatever is left. AffectedObjects and castVfxObjects are kept
 * index-aligned, so slots are nulled rather than removed. GetAffectedObjects and IsValid run the
 * same area query from a cast position, for targeting before the spell starts.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode(true), Component("Game Specific/Spells/Overload", false)]
    internal class OverloadSpellComponent : DefensiveSpellComponent
    {
        [DisplayableParameter("EffectArea"), Radius]
        public float OverloadRadius { get; set; }
        public float AttackBonusPercentage { get; set; }
        public int FoodBonus { get; set; }
        public int BrickBonus { get; set; }
        [DisplayableParameter("DamageBoost")]
        public int AttackBonusInfo { get; set; }
        [PrePoolAttack(1,5)]
        public Template CastVfx { get; set; }
        [Sound]
        public string OverloadSfx { get; set; }
        [DoNotSerialize]
        private List<GameObject> AffectedObjects { get; set; }

        private SoundEmitter overloadEmitter;
        private ObjectTrackerComponent objectTracker;
        private AttackPhaseComponent attackPhase;

        public override void OnStart()
        {
            base.OnStart();
            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
            // Targets are fixed here, so buildings that enter the radius later get no boost.
            // Resources are excluded, and only buildings with a component reporting Powerable are
            // kept.
            AffectedObjects = objectTracker.GetAll(TrackedObject.DefendingBuilding, GameObject.WorldPosition, OverloadRadius, ObjectTrackerComponent.ExcludeFilter.Resources)
                           .Where(x => x.AllComponents.Any(y => y is IPowerable && (y as IPowerable).Powerable))
                           .ToList();

            foreach (GameObject go in AffectedObjects)
            {
                IPowerable powerable = go.AllComponents.FirstOrDefault(x => x is IPowerable) as IPowerable;
                if (powerable != null && powerable.Powerable)
                {
                    // PowerDown later receives the same AttackBonusPercentage, so changing it
                    // while the spell runs would make the two calls disagree.
                    powerable.PowerUp(AttackModifier.Overload, AttackBonusPercentage);
                    go.GetComponent<HealthComponent>().OnDeathEvent += OverloadSpellComponent_OnDeathEvent;
                    if (!Scene.Headless)
                    {
                        if (CastVfx != null)
                        {
                            castVfxObjects.Add(Scene.Root.AddGameObject(CastVfx, go.WorldPosition, null, null, CreateOptions.None));
                        }
                        else
                        {
                            // A null slot keeps castVfxObjects aligned with AffectedObjects when
                            // no effect template is set, so index lookups in the death handler
                            // still match.
                            castVfxObjects.Add(null);
                        }
                    }
                }
            }
            if (!Scene.Headless && !string.IsNullOrEmpty(OverloadSfx))
            {
                overloadEmitter = VoxManager.CreateEmitter(OverloadSfx, GameObject.WorldPosition);
                overloadEmitter.PlayVXN("introLoop");
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            // Slots nulled by the death handler are skipped, so a building that already died is
            // not powered down a second time.
            foreach (GameObject go in AffectedObjects)
            {
                if (go != null)
                {
                    IPowerable powerable = go.AllComponents.FirstOrDefault(x => x is IPowerable) as IPowerable;
                    if (powerable != null)
                    {
                        powerable.PowerDown(AttackModifier.Overload, AttackBonusPercentage);
                        go.GetComponent<HealthComponent>().OnDeathEvent -= OverloadSpellComponent_OnDeathEvent;
                    }
                }
            }
            foreach (GameObject vfxGO in castVfxObjects)
            {
                if (vfxGO != null)
                    vfxGO.Destroy();
            }
            castVfxObjects.Clear();

            // The emitter is already null here if the last target died, because the death handler
            // handed it to the sound manager.
            if (overloadEmitter != null)
            {
                overloadEmitter.Stop();
                overloadEmitter.Dispose();
                overloadEmitter = null;
            }
        }

        /// <summary>
        /// Runs on the death of each boosted building. It grants FoodBonus respawns and BrickBonus
        /// bricks at the death position, each only when the attack phase allows it, then releases
        /// that building's boost and effect.
        /// </summary>
        private void OverloadSpellComponent_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            if (attackPhase.CanAddRespawn())
            {
                attackPhase.AddRespawns(FoodBonus, false, e.DeadGo.WorldPosition);
            }

            if (attackPhase.CanAddBricks())
            {
                attackPhase.AddBricks(BrickBonus, false, e.DeadGo.WorldPosition);
            }

            int index = AffectedObjects.IndexOf(e.DeadGo);
            if (index != -1)
            {
                IPowerable powerable = AffectedObjects[index].AllComponents.FirstOrDefault(x => x is IPowerable) as IPowerable;
                if (powerable != null)
                {
                    powerable.PowerDown(AttackModifier.Overload, AttackBonusPercentage);
                    AffectedObjects[index].GetComponent<HealthComponent>().OnDeathEvent -= OverloadSpellComponent_OnDeathEvent;
                }
                // The slot is nulled rather than removed, so later indexes still line up with
                // castVfxObjects and OnStop skips this building.
                AffectedObjects[index] = null;
                if (!Scene.Headless)
                {
                    if (index >= 0 && index < castVfxObjects.Count && castVfxObjects[index] != null)
                    {
                        castVfxObjects[index].Destroy();
                        castVfxObjects[index] = null;
                    }
                }
            }

            // Once every target is gone, the loop sound plays its outro and is passed to the sound
            // manager for disposal when it finishes. Clearing the field keeps OnStop from stopping
            // it early.
            if (!AffectedObjects.Any(x => x != null))
            {
                if (overloadEmitter != null)
                {
                    overloadEmitter.PlayVXN("outro");
                    Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(overloadEmitter);
                    overloadEmitter = null;
                }
            }
        }

        public override void ScalePreview(GameObject preview)
        {
            // The radius scales X and Z only, so a radius of 6 gives a preview scale of (6, 1, 6).
            preview.LocalScale = new Vector3(OverloadRadius, 1, OverloadRadius);
        }

        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            // Evaluated lazily, with the same filter as OnStart but centred on castPosition.
            return objectTracker.GetAll(TrackedObject.DefendingBuilding, castPosition, OverloadRadius, ObjectTrackerComponent.ExcludeFilter.Resources)
                                .Where(x => x.AllComponents.Any(y => y is IPowerable && (y as IPowerable).Powerable));
        }

        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // A cast is valid only if at least one powerable building lies in range.
            return GetAffectedObjects(castPosition, objectTracker).Any();
        }

        /// <summary>
        /// Holds one effect object per target, at the same index as in AffectedObjects. It stays
        /// empty in headless mode.
        /// </summary>
        private List<GameObject> castVfxObjects = new List<GameObject>();
    }
}
