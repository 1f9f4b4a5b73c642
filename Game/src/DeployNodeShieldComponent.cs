/*
 * Keeps a deploy node shielded while a set of guard objects stays alive. At post-start it removes
 * duplicate shields, counts the live ones and subscribes to each shield's death event. It then
 * marks the node as shielded and, outside headless mode, spawns a beam from the ray origin to each
 * live shield. Each death removes that shield's beam and lowers the count, and the death that
 * brings it to zero unshields the node, hides the visual and plays the down sound. OnStop
 * unsubscribes and destroys the remaining beams.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Troops/Deploy Node Shield", false)]
    [KeepInHeadlessMode(true)]
    class DeployNodeShieldComponent : Component
    {
        public List<GameObject> Shields
        {
            get { return shields; }
            set { shields = value; }
        }
        public GameObject ShieldVisual
        {
            get { return shieldVisual; }
            set { shieldVisual = value; }
        }
        [Sound]
        public string ShieldDownSound
        {
            get { return shieldDownSound; }
            set { shieldDownSound = value; }
        }

        public Template RayTemplate
        {
            get { return rayTemplate; }
            set { rayTemplate = value; }
        }

        public GameObject RayOrigin
        {
            get { return rayOrigin; }
            set { rayOrigin = value; }
        }

        public string RayDestinationName
        {
            get { return rayDestinationName; }
            set { rayDestinationName = value; }
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            // Distinct makes a shield listed twice count and subscribe once, so its single death
            // lowers the count once; for example [A, A, B] becomes [A, B] with a count of 2.
            shields = Shields?.Distinct().ToList();

            if(shields != null)
            {
                // Null entries and shields already dead stay in the list but are not counted, so
                // the node unshields once every shield alive at start has died.
                numShieldsToDestroy = shields.Count(x => x != null && x.GetComponent<HealthComponent>().Alive);

                // Each non-null shield must carry a HealthComponent, because both the count above
                // and this subscription call it without a check.
                foreach(var currShield in shields.Where(x => x != null))
                {
                    currShield.GetComponent<HealthComponent>().OnDeathEvent += OnShieldDestroyed;
                }
            }

            // The node is looked up whether or not there are shields, because OnShieldDestroyed
            // writes to it later.
            deployNode = GetComponent<DeployNodeComponent>();
            // With no live shields the flag is left as it was rather than set to false.
            if(numShieldsToDestroy > 0)
            {
                deployNode.IsNodeShielded = true;
            }
            if(shieldVisual != null)
            {
                // The visual shows only while a live shield remains and the node can deploy.
                shieldVisual.Enabled = (numShieldsToDestroy > 0 && deployNode.CanDeploy);

                // Beams are only visual, so they are skipped in a headless scene or when the
                // origin or template is unset.
                if(!Scene.Headless && numShieldsToDestroy > 0 && deployNode.CanDeploy && rayOrigin != null && rayTemplate != null)
                {
                    foreach(var currShield in shields)
                    {
                        if(currShield != null && currShield.GetComponent<HealthComponent>().Alive)
                        {
                            GameObject ray = Scene.Root.AddGameObject(rayTemplate, rayOrigin.WorldPosition);
                            EnergyBeamComponent beam = ray.GetComponent<EnergyBeamComponent>();

                            var destination = currShield;
                            // With a destination name set, the beam aims at that named child of
                            // the shield instead of the shield itself, and it is destroyed if no
                            // such child exists.
                            if(!string.IsNullOrEmpty(rayDestinationName))
                                destination = currShield.GetChildByName(rayDestinationName);
                            if(destination != null)
                            {
                                beam.SetFromTo(rayOrigin.WorldPosition, destination.WorldPosition);
                                rays.Add(ray);
                            }
                            else
                            {
                                ray.Destroy();
                            }
                        }
                        else
                        {
                            // A null entry stands for a shield with no beam, so OnShieldDestroyed
                            // finds nothing to destroy at that shield's index.
                            rays.Add(null);
                        }
                    }
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            if(Shields != null)
            {
                // Unsubscribing stops later shield deaths from calling back into this stopped
                // component.
                foreach(var currShield in Shields.Where(x => x != null))
                {
                    currShield.GetComponent<HealthComponent>().OnDeathEvent -= OnShieldDestroyed;
                }
            }
            foreach(var ray in rays.Where(x => x != null))
                ray.Destroy();
        }

        void OnShieldDestroyed(object sender, HealthComponent.DeathEventArgs e)
        {
            // The beam is found by the dead shield's index in Shields. The bounds check covers
            // rays being shorter or empty, as it is in headless mode.
            int index = Shields.IndexOf(e.DeadGo);
            if(rays.Count > 0 && index >= 0 && index < rays.Count && rays[index] != null)
            {
                rays[index].Destroy();
                // Clearing the slot keeps OnStop from destroying this beam a second time.
                rays[index] = null;
            }
            // The countdown is set once at start from the live count, so a shield already dead at
            // start is not waited on.
            numShieldsToDestroy--;
            // The equality test runs the unshield steps once, on the death that takes the count
            // from 1 to 0.
            if(numShieldsToDestroy == 0)
            {
                deployNode.IsNodeShielded = false;
                if(shieldVisual != null)
                    shieldVisual.Enabled = false;
                if(!string.IsNullOrEmpty(ShieldDownSound))
                    VoxManager.PlaySound(ShieldDownSound);
            }
        }

        /// <summary>
        /// Counts the shields that were alive at start and have not died since.
        /// </summary>
        private int numShieldsToDestroy;
        private DeployNodeComponent deployNode;
        private List<GameObject> shields;
        private GameObject shieldVisual;
        private string shieldDownSound;
        private Template rayTemplate;
        private GameObject rayOrigin;
        private string rayDestinationName;
        /// <summary>
        /// Holds the beams spawned here, read by shield index. Null entries mean that shield has no
        /// beam.
        /// </summary>
        private List<GameObject> rays = new List<GameObject>();
    }
}
