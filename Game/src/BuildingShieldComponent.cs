/*
 * Keeps a building invincible and of no interest to attackers while any of its linked shield
 * objects are alive, and in non-headless scenes can draw one beam from an origin point to each
 * live shield. OnPostStart removes duplicate shields, counts the live ones and subscribes to each
 * one's death event; OnShieldDestroyed removes the matching beam and lowers the count. When the
 * count reaches zero it restores damage, sets attack interest to 1, hides the shield visual and
 * plays the shield-down sound. OnStop unsubscribes from every shield and destroys the remaining
 * beams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [KeepInHeadlessMode]
    [Component("Game Specific/Buildings/Building Shield", false)]
    public class BuildingShieldComponent : Component
    {
        public List<GameObject> Shields { get; set; }
        public GameObject ShieldVisual { get; set; }

        [Sound]
        public string ShieldDownSound { get; set; }

        public Template RayTemplate { get; set; }
        public GameObject RayOrigin { get; set; }
        public string RayDestinationName { get; set; }

        /// <summary>
        /// Built so that each entry has the same index as its shield in Shields, with null where no
        /// beam exists, so a dead shield's index finds its beam.
        /// </summary>
        List<GameObject> rays = new List<GameObject>();
        int numShieldsToDestroy;
        HealthComponent health;
        BuildingComponent building;

        public override void OnPostStart()
        {
            base.OnPostStart();
            // Duplicates are removed before counting so one shield is not subscribed or counted
            // twice, which would stop the count from ever reaching zero.
            if (Shields != null)
                Shields = Shields.Distinct().ToList();
            building = GetComponent<BuildingComponent>();
            health = GetComponent<HealthComponent>();
            bool buildingIsDeadAlready = false;
            if (!health.Alive)//Can happen at level load if there's ghost buildings
                buildingIsDeadAlready = true;

            if (!buildingIsDeadAlready && Shields != null)
            {
                // Counts non-null shields, then subtracts any already dead. For example, three
                // entries with one null and one dead give 2, then 1.
                numShieldsToDestroy = Shields.Count(x => x != null);
                foreach (var go in Shields.Where(x => x != null))
                {
                    var healthComp = go.GetComponent<HealthComponent>();
                    if (healthComp.Alive)
                        healthComp.OnDeathEvent += OnShieldDestroyed;
                    else
                        numShieldsToDestroy--;
                }
            }
            // Stays zero if the building was already dead or has no live shields, so the building
            // is left attackable.
            if (numShieldsToDestroy > 0)
            {
                health.Invincible = true;
                building.AttackInterest = 0;
            }
            if (ShieldVisual != null)
            {
                ShieldVisual.Enabled = numShieldsToDestroy > 0;

                if (!Scene.Headless && numShieldsToDestroy>0 && RayOrigin != null && RayTemplate != null)
                {
                    // Every Shields element, null or dead, adds one entry to rays, which keeps the
                    // indices aligned.
                    foreach (var go in Shields)
                    {
                        if (go != null && go.GetComponent<HealthComponent>().Alive)
                        {
                            var rayGo = Scene.Root.AddGameObject(RayTemplate, RayOrigin.WorldPosition);
                            var beam = rayGo.GetComponent<EnergyBeamComponent>();
                            var end = go;
                            if (!string.IsNullOrEmpty(RayDestinationName))
                                end = go.GetChildByName(RayDestinationName);
                            if (end != null)
                            {
                                beam.SetFromTo(RayOrigin.WorldPosition, end.WorldPosition);
                                rays.Add(rayGo);
                            }
                            else
                            {
                                rayGo.Destroy();
                                // The null placeholder keeps later beams at the same index as
                                // their shields.
                                rays.Add(null);
                            }
                        }
                        else
                            rays.Add(null);
                    }
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if(Shields!=null)
            {
                foreach(GameObject go in Shields.Where(x=>x!=null))
                    go.GetComponent<HealthComponent>().OnDeathEvent -= OnShieldDestroyed;
            }
            foreach (var rayGO in rays.Where(x=>x!=null))
                rayGO.Destroy();
        }

        void OnShieldDestroyed(object sender, HealthComponent.DeathEventArgs e)
        {
            var index = Shields.IndexOf(e.DeadGo);
            // Rays can be empty when no beams were built, for example in headless mode or without
            // a template, so the index is bounds-checked.
            if (rays.Count > 0 && index >= 0 && index < rays.Count && rays[index] != null)
            {
                rays[index].Destroy();
                rays[index] = null;
            }

            numShieldsToDestroy--;
            // Checks for exactly zero, so the shield-down steps run once, on the last live
            // shield's death.
            if (numShieldsToDestroy == 0)
            {
                health.Invincible = false;
                building.AttackInterest = 1f;
                if (ShieldVisual != null)
                    ShieldVisual.Enabled = false;
                if (!string.IsNullOrEmpty(ShieldDownSound))
                    VoxManager.PlaySound(ShieldDownSound);
            }
        }
    }
}
