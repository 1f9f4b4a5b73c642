/*
 * Links an object's health to the other buildings during the attack phase. Whenever a tracked
 * building finishes dying, this object takes a share of damage proportional to its remaining
 * health. The damage never kills it. Tracking is rebuilt by InitializeTrackedHealthList and
 * released in OnStop.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Buildings/Influenced Health")]
    [KeepInHeadlessMode(true)]
    class InfluencedHealthComponent : Component
    {
        /// <summary>
        /// Total damage this component has dealt through influence. It is used to tell that damage
        /// apart from damage from other sources.
        /// </summary>
        float influencedHealthLoss = 0f;

        HealthComponent health;

        /// <summary>
        /// The fraction of health that all buildings together can remove. It defaults to 0.5 in the
        /// constructor.
        /// </summary>
        public float InfluencedHealthRatio { get; set; }

        /// <summary>
        /// The building count taken when tracking began. It is not lowered when a building dies, so
        /// each death costs the same share.
        /// </summary>
        int NumBuildings = 0;

        public InfluencedHealthComponent()
        {
            InfluencedHealthRatio = 0.5f;
        }

        /// <summary>
        /// Health components whose death events are subscribed to. They are kept so that every
        /// subscription can be removed.
        /// </summary>
        private readonly List<HealthComponent> trackedHealth = new List<HealthComponent>();

        /// <summary>
        /// Health is looked up and tracking starts only when the scene starts in the attack phase.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
            {
                health = GetComponent<HealthComponent>();
                InitializeTrackedHealthList();
            }
        }

        /// <summary>
        /// Clears the previous tracking first, so calling this again does not subscribe any
        /// building twice. Outside the attack phase it does nothing.
        /// </summary>
        public void InitializeTrackedHealthList()
        {
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
            {
                ClearTrackedHealthList();

                foreach (BuildingComponent building in Buildings)
                {

                    NumBuildings++;
                    var bHealth = building.GetComponent<HealthComponent>();
                    bHealth.OnDeathEvent += OnBuildingDeath;
                    trackedHealth.Add(bHealth);
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            ClearTrackedHealthList();
        }

        private void ClearTrackedHealthList()
        {
            foreach (var buildingHealth in trackedHealth)
                buildingHealth.OnDeathEvent -= OnBuildingDeath;

            trackedHealth.Clear();
            NumBuildings = 0;
        }

        /// <summary>
        /// Runs when a tracked building dies. Whether or not damage is applied, the building is
        /// unsubscribed and dropped afterwards, so each building triggers this at most once.
        /// </summary>
        private void OnBuildingDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            if (!args.OnStartDeath)
            {
                // The damage taken from other sources, found by removing the influence damage
                // already dealt from the total damage.
                float influencedDamageTaken = health.MaxHealth - health.Health - influencedHealthLoss;

                // The damage works out to InfluencedHealthRatio times the health left after other
                // damage, divided by the building count. For example, with max health 1000, no
                // other damage, 4 buildings and a ratio of 0.5, this gives ceil(1000 × 0.125) =
                // 125.
                float ratio = 1f / NumBuildings *
                    InfluencedHealthRatio *                            // assumes that every building is only worth 1
                    (health.MaxHealth - influencedDamageTaken) / health.MaxHealth;

                int dmg = GameMath.CeilInt(health.MaxHealth * ratio);

                // Damage is skipped when it would bring health to zero or below, so influence
                // alone never destroys this object.
                if (dmg > 0 && health.Health - dmg > 0f)
                {
                    health.Damage(dmg, false, DamageOrigin.Other, GameObject.WorldPosition, null, HealthComponent.DamageType.Influenced);
                    health.Blink();
                    influencedHealthLoss += dmg;
                }
            }
            ((HealthComponent)sender).OnDeathEvent -= OnBuildingDeath;
            trackedHealth.Remove((HealthComponent)sender);
        }


        /// <summary>
        /// Counts only built, targetable buildings and props that have health and are not a keep.
        /// This object itself is excluded.
        /// </summary>
        private IEnumerable<BuildingComponent> Buildings
        {
            get
            {
                return Scene.EnumerateActiveComponents<BuildingComponent>().Where(
                    x => x.IsBuilt && x.GameObject != this.GameObject && (x.BuildingType == BuildingComponent.Category.Building || x.BuildingType == BuildingComponent.Category.Prop) && x.Targetable &&
                x.GetComponent<HealthComponent>() != null && x.GetComponent<KeepComponent>() == null);
            }
        }

    }

}
