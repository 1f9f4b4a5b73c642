/*
 * Places a temporary decoy building after a delay and keeps sending attacking soldiers in range at
 * it until it dies. A small state machine, advanced in OnConstantUpdate, runs from Beginning
 * through Affecting to Ending. Once the timer passes the delay, the update spawns the building
 * from its template, sets its health and registers it with the object tracker. From then on, each
 * update forces soldiers that have newly entered EffectRadius to attack it. When the decoy dies,
 * the spell destroys its own object, and OnStop removes the death subscription.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Spells/Irresistible illusion", false)]
    class IrresistibleIllusionSpellComponent : DefensiveSpellComponent
    {
        private enum State
        {
            Beginning,
            Affecting,
            Ending
        }
        #region Parameters
        public Template BuildingTemplate { get; private set; }
        /// <summary>
        /// The timer must go strictly past this value, so with the default of 1.5 the building
        /// appears on the first constant update after 1.5 seconds.
        /// </summary>
        public float DelayBeforeStartingEffectSecs = 1.5f;

        [DisplayableParameter("EffectArea")]
        public float EffectRadius { get; private set; }

        [DisplayableParameter(ParameterHandlerComponent.Selectors.Health)]
        public float Health { get; private set; }

        [DoNotSerialize]
        public List<GameObject> AffectedTroops { get; set; }

        #endregion

        #region Fields
        private GameObject m_building;
        private ObjectTrackerComponent objectTracker;
        /// <summary>
        /// Nothing in the update acts in Ending, so the component does nothing until its object is
        /// removed.
        /// </summary>
        private State m_currentState = State.Beginning;
        private ConstantTime m_timer = ConstantTime.Zero;
        #endregion

        public IrresistibleIllusionSpellComponent()
        {
            AffectedTroops = new List<GameObject>();
        }

        public override void OnStart()
        {
            base.OnStart();
            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
        }

        public override void OnStop()
        {
            base.OnStop();
            if (m_building != null)
            {
                var health = m_building.GetComponent<HealthComponent>();
                health.OnDeathEvent -= Health_OnDeathEvent;
            }
         }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            m_timer += Scene.ConstantDeltaTime;

            if (m_currentState == State.Affecting)
            {
                if (m_building != null)
                {
                    // Each update queries attacking soldiers within EffectRadius of the spell's
                    // position again.
                    var targets = GetAffectedObjects(GameObject.WorldPosition, objectTracker).ToList();

                    // Only soldiers absent from the last update's list are redirected. With a
                    // previous list {A, B} and current targets {B, C}, only C is forced, and the
                    // list becomes {B, C}.
                    var newTroops = targets.Except(AffectedTroops);
                    foreach (var target in newTroops)
                    {
                        var soldier = target.GetComponent<SoldierComponent>();
                        soldier.ForceAttackTarget(m_building, soldier.IrresistibleIllusionVfx);
                    }
                    // The list is replaced instead of merged, so a soldier that leaves the radius
                    // and comes back is redirected again.
                    AffectedTroops = targets;
                }
            }
            else if (m_currentState == State.Beginning && m_timer > ConstantTime.FromSeconds(DelayBeforeStartingEffectSecs))
            {
                m_currentState = State.Affecting;
                m_building = Scene.Root.AddGameObject(BuildingTemplate, GameObject.WorldPosition);
                var health = m_building.GetComponent<HealthComponent>();
                // MaxHealth is set before FinishCreate, so the building is finalized with the
                // configured health.
                health.MaxHealth = Health;
                m_building.FinishCreate();
                // The object tracker is told to rebuild its building data so the new decoy can be
                // found by tracker lookups.
                Scene.GetGameplay().GetComponent<ObjectTrackerComponent>().InitializeBuildings();

                health.OnDeathEvent += Health_OnDeathEvent;

                // The inherited feedback effect is started only if it exposes a start trigger.
                if (null != feedbackVFX)
                {
                    var vfxStartTrigger = feedbackVFX.Components.FirstOrDefault(x => x is IVfxStartTrigger) as IVfxStartTrigger;
                    if (vfxStartTrigger != null)
                    {
                        vfxStartTrigger.TriggerStart();
                    }
                }
            }
        }

        private void Health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs args)
        {
            // Moving to Ending stops the redirection even before the destroyed object stops
            // updating.
            m_currentState = State.Ending;
            GameObject.Destroy();
        }

        private Rect GetRect(Vector3 castPosition, Scene scene)
        {
            // Get effect area as specified in xml.
            BuildingComponent buildingComponent = BuildingTemplate.MakeExampleInstance().RootObject.GetComponent<BuildingComponent>();
            return buildingComponent.GetRect(castPosition, scene);
        }

        public override void ScalePreview(GameObject preview)
        {
            preview.LocalScale = new Vector3(EffectRadius, 1, EffectRadius);
        }

        public override void ScaleTriggerPreview(GameObject preview)
        {
            var instance = BuildingTemplate.MakeExampleInstance();

            var building = instance.RootObject.GetComponent<BuildingComponent>();
            var tileSize = preview.Scene.GetGameplay().GetComponent<BuildAreaStatusComponent>().TileSize;
            // The footprint is in tiles and is converted to world units, so a 2 by 3 building with
            // tile size 4 gives a preview of 8 by 12.
            preview.LocalScale = new Vector3(building.Size.X * tileSize, 1.0f, building.Size.Y * tileSize);
        }

        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            return objectTracker.GetAll(
                TrackedObject.AttackingSoldier,
                castPosition,
                EffectRadius,
                0
                );
        }

        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            var buildAreaStatus = objectTracker.Scene.GetGameplay().GetComponent<BuildAreaStatusComponent>();
            var rect = GetRect(castPosition, objectTracker.Scene);
            // The footprint must lie on the pathfinding grid under the spell's cost function and
            // also be free of other buildings.
            return pathfinding.IsAreaOnGrid(rect, ValidPositionCostFunc) && buildAreaStatus.IsAreaFree(rect);
        }
    }
}
