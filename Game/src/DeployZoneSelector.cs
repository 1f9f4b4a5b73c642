/*
 * Spawns one deploy-zone template as a child of its object, but only in the attack phase or while
 * scouting. It picks the template by the player's last number of training grounds, from the
 * donated-troops list when a training ground holds donated troops and from the regular list
 * otherwise. In the editor it draws a white box from the zone size and offset.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Troops/Deploy Zone Selector", false)]
    [KeepInHeadlessMode(true)]
    class DeployZoneSelector : Component
    {
        public List<Template> DeployZones
        {
            get { return deployZones; }
            set { deployZones = value; }
        }

        public List<Template> DeployZonesWithDonatedTroops
        {
            get { return deployZonesWithDonatedTroops; }
            set { deployZonesWithDonatedTroops = value; }
        }

        public Vector3 DeployZoneSize
        {
            get { return deployZoneSize; }
            set { deployZoneSize = value; }
        }

        public Vector3 DeployZoneOffset
        {
            get { return deployZoneOffset; }
            set { deployZoneOffset = value; }
        }

		public DeployZoneSelector()
        {
			DeployZones = new List<Template>();
			DeployZonesWithDonatedTroops = new List<Template>();
            // By default the box is 180 wide and 100 deep, centred 20 units forward along z.
            DeployZoneSize = new Vector3(180f, 0f, 100f);
            DeployZoneOffset = new Vector3(0f, 0f, 20f);
        }
		
		public override void OnStart()
        {
			base.OnStart();

			PlayerProfileComponent player = Scene.GetPlayer()?.GetComponent<PlayerProfileComponent>();
			var armyManager = Scene.EnumerateActiveComponents<ArmyManagerComponent>().FirstOrDefault();
			PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
			// A PhaseComponent must exist globally, because it is read without a null check.
			bool activateForGamePhase = phaseComponent.CurrentPhase == PhaseComponent.Phase.Attack || phaseComponent.IsScouting;
			if(player != null && activateForGamePhase)
			{
				// With no army manager, the regular list is used.
				bool hasDonatedTroops = armyManager != null ? armyManager.TrainingGrounds.Any(x => x.NumberOfTroops > 0 && x.Donated) : false;

				CreateDeployZone(player.LastNumberOfTrainingGrounds, hasDonatedTroops);
			}
		}

		public void CreateDeployZone(int zoneID, bool hasDonatedTroops)
		{
			List<Template> deployZoneList = hasDonatedTroops ? deployZonesWithDonatedTroops : deployZones;
			// zoneID starts at 1, so zoneID 3 picks element 2. Zero, or a value above the list's
			// count, makes the List indexer throw ArgumentOutOfRangeException.
			GameObject.AddGameObject(deployZoneList[zoneID-1]);
		}

        public override void OnEditorUpdate()
        {
            base.OnEditorUpdate();
            // a is the half-extent. Size (180, 0, 100) gives a = (90, 0, 50), so the box spans 90
            // either side in x and 50 either side in z around position plus offset.
            Vector3 a = deployZoneSize / 2f;
            DrawDebug.DrawAABB(GameObject.WorldPosition + deployZoneOffset - a, GameObject.WorldPosition + deployZoneOffset + a, Color.White);
        }

        private List<Template> deployZones;
        private List<Template> deployZonesWithDonatedTroops;
        private Vector3 deployZoneSize;
        private Vector3 deployZoneOffset;
    }
}
