/*
 * Keeps the Sorceress hero as an invincible, non-controllable guard on this tower and unregisters
 * her as a defending soldier. When the tower dies, a living Sorceress is dropped to height zero
 * and has her state reset.
 */
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Sorceress Tower", false)]
    public class SorceressTowerComponent : Component
    {
        HealthComponent health;
        HealthComponent sorceressHealth;
        public GameObject Sorceress { get; set; }

        /// <summary>
        /// Sorceress must be set before this runs and must carry HealthComponent, HeroComponent and
        /// HeroSorceressComponent.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            sorceressHealth = Sorceress.GetComponent<HealthComponent>();
            sorceressHealth.Invincible = true;
            Sorceress.GetComponent<HeroComponent>().TouchControlEnabled = false;
            Sorceress.GetComponent<HeroComponent>().HideHeroGlow(true);

            Scene.GetGameplay().GetComponent<ObjectTrackerComponent>().UnregisterDefendingSoldier(Sorceress);

            health = GetComponent<HealthComponent>();
            health.OnDeathEvent += OnTowerDestroyed;
        }

        public override void OnStop()
        {
            base.OnStop();
            health.OnDeathEvent -= OnTowerDestroyed;
        }

        void OnTowerDestroyed(object sender, HealthComponent.DeathEventArgs e)
        {
            if (sorceressHealth.Alive)
            {
                // Vector3.Down.Dot(p) equals −p.y, so adding it along Up moves her to height zero.
                Sorceress.WorldPosition += Vector3.Down.Dot(Sorceress.WorldPosition) * Vector3.Up;
                Sorceress.GetComponent<HeroSorceressComponent>().ResetState(true);
            }
        }
    }

}
