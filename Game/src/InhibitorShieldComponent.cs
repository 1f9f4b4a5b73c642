/*
 * Applies a damage reduction against card damage to the building at the spell's position, and only
 * while the spell runs. OnStart finds that building through the object tracker, registers the
 * modifier and subscribes to the building's death so the spell goes away with it. OnStop undoes
 * all of this and must remove the same modifier that OnStart added. Placement (IsValid,
 * ShouldSnapTo) and the affected set (GetAffectedObjects) use the same building lookup, and
 * CanProtect filters for defensive buildings that can be taken over. In headless scenes the
 * gameplay effect still applies, but the visual and sound work is skipped.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Spells/Inhibitor Shield", false)]
    [KeepInHeadlessMode(true)]
    class InhibitorShieldComponent : DefensiveSpellComponent
    {
        #region Parameters
        /// <summary>
        /// Holds the looping cast sound from OnStart until OnStop plays its outro and hands it off
        /// for disposal.
        /// </summary>
        private SoundEmitter castSfxEmitter;

        [PrePoolAttack(1, 10)]
        public Template CastVfx { get; set; }

        [PrePoolAttack(1, 2)]
        public Template CastStartVfx { get; set; }

        [Sound]
        public string CastSfx { get; set; }

        /// <summary>
        /// Holds the building's health between OnStart and OnStop so the modifier and death handler
        /// can be removed from the same object they were added to.
        /// </summary>
        private HealthComponent protectedHealth;
        /// <summary>
        /// Holds the persistent cast effect so OnStop can end or destroy it.
        /// </summary>
        private GameObject castVfxObject;

        public float PreviewRadius { get; set; }
        public float DamageReduction { get; set; }

        [DisplayableParameter("DamageReduction")]
        public int DamageReductionInfo { get; set; }

        public float VFXLocationSize { get; set; }
        #endregion

        public InhibitorShieldComponent()
        {
            PreviewRadius = 10.0f;
        }

        public override void OnStart()
        {
            base.OnStart();

            ObjectTrackerComponent objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            var buildingObject = objectTracker.GetObjectAt(GameObject.WorldPosition);
            protectedHealth = buildingObject.GetComponent<HealthComponent>();
            // OnStop removes this pair with the same DamageReduction value, so the value should
            // not change while the spell is active.
            protectedHealth.DamageOriginModifiers.AddModifier(DamageOrigin.Card, DamageReduction);
            // When the protected building dies, the spell's own object is destroyed, which leads
            // into OnStop's cleanup.
            protectedHealth.OnDeathEvent += OnBuildingDeath;

            if (!Scene.Headless)
            {
                if (CastVfx != null)
                {
                    castVfxObject = Scene.Root.AddGameObject(CastVfx, GameObject.WorldPosition);
                    var castVfxResizer = castVfxObject.GetComponent<ResizeableComponent>();
                    if (castVfxResizer != null)
                    {
                        if (buildingObject != null)
                        {
                            var buildingComponent = buildingObject.GetComponent<BuildingComponent>();
                            if (buildingComponent != null)
                            {
                                // The effect is fitted to the building's shorter side, so a 3 by 2
                                // building gives size 2.
                                var size = GameMath.Min(buildingComponent.Size.X, buildingComponent.Size.Y);
                                castVfxResizer.SetSize(size);
                            }
                            else
                                castVfxResizer.SetSize(VFXLocationSize);
                        }
                        else
                            castVfxResizer.SetSize(VFXLocationSize);
                    }
                }

                if (CastStartVfx != null)
                    Scene.Root.AddGameObject(CastStartVfx, GameObject.WorldPosition);

                if (!string.IsNullOrEmpty(CastSfx))
                {
                    castSfxEmitter = VoxManager.CreateEmitter(CastSfx, GameObject.WorldPosition);
                    // The intro loop plays until OnStop switches the same emitter to its outro.
                    castSfxEmitter.PlayVXN("introLoop");
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if (castVfxObject != null)
            {
                // An effect with an end trigger gets to finish on its own; one without it is
                // removed at once.
                var vfxEndTrigger = castVfxObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vfxEndTrigger != null)
                    vfxEndTrigger.TriggerEnd();
                else
                    castVfxObject.Destroy();
                castVfxObject = null;
            }

            if (protectedHealth != null)
            {
                // Each modifier added in OnStart must be matched by this removal, or the reduction
                // stays on the building after the spell ends.
                protectedHealth.DamageOriginModifiers.RemoveModifier(DamageOrigin.Card, DamageReduction);
                protectedHealth.OnDeathEvent -= OnBuildingDeath;
                protectedHealth = null;
            }

            if (castSfxEmitter != null) 
            {
                castSfxEmitter.PlayVXN("outro");
                // The emitter is passed to the sound manager so the outro can finish before it is
                // disposed, and the field is cleared so a second OnStop does not replay it.
                Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(castSfxEmitter);
                castSfxEmitter = null;
            }
        }

        /// <summary>
        /// A building counts as protectable when at least one of its components implements
        /// ITakeover and reports both CanBeTakenOver and IsDefensive.
        /// </summary>
        private bool CanProtect(GameObject go)
        {
            return go.AllComponents.Any(x =>
            {
                var takeover = x as ITakeover;
                return (takeover != null && takeover.CanBeTakenOver && takeover.IsDefensive);
            });
        }

        private void OnBuildingDeath(object sender, HealthComponent.DeathEventArgs e)
        {
            GameObject.Destroy();
        }

        /// <summary>
        /// Yields the soldiers spawned by the building's outpost spawner first and then the
        /// building itself. It yields nothing when no building stands at the position.
        /// </summary>
        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            var objectAt = objectTracker.GetObjectAt(castPosition);
            if (objectAt != null)
            {
                var building = objectAt.GetComponent<BuildingComponent>();
                if (building != null)
                {
                    var defensiveTower = building.GetComponent<OutpostSoldierSpawnerComponent>();
                    if (defensiveTower != null)
                    {
                        foreach (var soldier in defensiveTower.SpawnedUnits)
                            yield return soldier.GameObject;
                    }

                    yield return objectAt;
                }
            }
            yield break;
        }

        /// <summary>
        /// A cast is valid only on an object that has a building component and passes CanProtect.
        /// </summary>
        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            var objectAt = objectTracker.GetObjectAt(castPosition);
            if (objectAt != null)
            {
                var buildingComponent = objectAt.GetComponent<BuildingComponent>();
                if (buildingComponent != null)
                    if (CanProtect(buildingComponent.GameObject))
                        return true;
            }
            return false;
        }

        public override void ScalePreview(GameObject preview)
        {
            // The preview is scaled on X and Z by the radius and stays at height 1.
            preview.LocalScale = new Vector3(PreviewRadius, 1, PreviewRadius);
        }

        public override bool ShouldSnapTo(GameObject target)
        {
            return CanProtect(target);
        }
    }
}
