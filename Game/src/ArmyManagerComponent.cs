/*
 * Keeps troop records for normal training grounds, one hero podium and one pet den, and turns them
 * into soldiers. In build missions it hooks profile serialization; each save copies every active
 * training ground's soldier type, skin, count and level into its matching record, or resets the
 * record when the type is locked and the ground is not a guild ground. After start, except in
 * vanguard build, PVP duel and challenge missions, it spawns each record's soldiers. In the attack
 * phase it tracks them per record and lowers the record's count on each death.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Troops/Army Manager", false)]
	[KeepInHeadlessMode(true)]
	internal class ArmyManagerComponent : Component
	{
		private TroopsTypeComponent troopsType;
		private TrainingGroundInstanceData heroPodium;
		private TrainingGroundInstanceData petDen;
		private List<TrainingGroundInstanceData> trainingGrounds;
		/// <summary>
		/// Filled only in the attack phase, mapping each record to its live soldiers so a death can
		/// be traced back to the record whose count it lowers.
		/// </summary>
		private Dictionary<TrainingGroundInstanceData, List<GameObject>> spawnedTroops;

		public TrainingGroundInstanceData HeroPodium
		{
			get => heroPodium;
			set => heroPodium = value;
		}

		public TrainingGroundInstanceData PetDen
		{
			get => petDen;
			set => petDen = value;
		}

		public List<TrainingGroundInstanceData> TrainingGrounds
		{
			get => trainingGrounds;
			set => trainingGrounds = value;
		}

		[DoNotSerialize]
		public Dictionary<TrainingGroundInstanceData, List<GameObject>> SpawnedTroops
		{
			get => spawnedTroops;
			set => spawnedTroops = value;
		}

		/// <summary>
		/// Both collections start empty so that CreateTroops and OnStop can enumerate them at once;
		/// HeroPodium and PetDen stay null until they are set or created by
		/// GetTrainingGroundInstanceData.
		/// </summary>
		public ArmyManagerComponent()
		{
			TrainingGrounds = new List<TrainingGroundInstanceData>();
			SpawnedTroops = new Dictionary<TrainingGroundInstanceData, List<GameObject>>();
		}

		public override void OnStart()
		{
			base.OnStart();

			troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();

			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
			{
				Scene.GetGlobalComponent<ProfileComponent>().OnSerializeProfile += OnSerializeProfile;
				// Attack-layer soldiers already in the scene move to the same ManagedAttack layer
				// that CreateTroops gives to spawned soldiers.
				Scene.EnumerateActiveComponents<SoldierComponent>().Where(x => x.GameObject.TemplateLayer == "Attack").ForEach(x => x.GameObject.SetValue("TemplateLayer", "ManagedAttack"));
			}
		}

		public override void OnPostStart()
		{
			base.OnPostStart();

			switch (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType)
			{
				case PhaseComponent.MissionType.VanguardBuild:
				case PhaseComponent.MissionType.PVPDuel:
				case PhaseComponent.MissionType.Challenge:
					return;
			}

			CreateTroops();
		}

		public override void OnStop()
		{
			base.OnStop();

			// This runs in every mission type; removing a handler that was never added leaves the
			// event unchanged.
			Scene.GetGlobalComponent<ProfileComponent>().OnSerializeProfile -= OnSerializeProfile;

			foreach (var kvp in SpawnedTroops)
			{
				foreach (var go in kvp.Value)
				{
					go.GetComponent<HealthComponent>().OnDeathEvent -= OnSoldierDeathEvent;
				}
			}

			SpawnedTroops.Clear();
		}

		private void CreateTroops()
		{
			// Union drops duplicate records, and a null podium or den still comes through as one
			// element, which the next line skips.
			foreach (var data in Enumerable.Union(this.TrainingGrounds.Union(Enumerable.Repeat(this.HeroPodium, 1)), Enumerable.Repeat(this.PetDen, 1)))
			{
				if (data == null) continue;
				// A troop type of -1 is skipped here, just as a CurrentSoldierType of -1 is
				// skipped when saving.
				if (data.TroopType == -1) continue;

				TroopsTypeComponent.TroopInfos troopInfos = troopsType.GetTroopInfos(data.TroopType);
				// A locked type spawns nothing and clears its record, unless the troops were
				// donated.
				if (troopInfos.Locked && !data.Donated)
				{
					data.Reset();
					continue;
				}

				// This snapshot is taken before any deaths: if 5 spawn and 2 die, NumberOfTroops
				// becomes 3 while MaxNumberOfTroops stays 5.
				data.MaxNumberOfTroops = data.NumberOfTroops;

				for (int i = 0; i < data.NumberOfTroops; i++)
				{
					GameObject go = Scene.Root.AddGameObject(troopInfos.Template);
					go.SetValue("TemplateLayer", "ManagedAttack");

					SoldierComponent soldier = go.GetComponent<SoldierComponent>();
					soldier.NodeIndex = data.NodeIndex;
					soldier.Donated = data.Donated;
					// This can only switch returning off, for donated troops; it never switches it
					// on.
					if (soldier.WillReturnAfterBattle)
						soldier.WillReturnAfterBattle = !data.Donated;

					var skin = go.GetComponent<SkinComponent>();
					if (skin != null)
						skin.CurrentSkin = data.TroopSkin;

					var level = go.GetComponent<UpgradeComponent>();
					if (level != null)
						level.Level = data.TroopLevel;

					// Skin and level are assigned before FinishCreate so that creation sees them.
					go.FinishCreate();

					if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
					{
						if (!SpawnedTroops.ContainsKey(data))
							SpawnedTroops[data] = new List<GameObject>();

						go.GetComponent<HealthComponent>().OnDeathEvent += OnSoldierDeathEvent;
						SpawnedTroops[data].Add(go);
					}
				}
			}

			// Only after every soldier exists do the HUD and the deploy nodes pick them up and
			// place them.
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
			{
				Scene.GetGameplay().GetComponent<AttackPhaseComponent>().InitializeHeroHUD();
				Scene.Root.AllComponents.OfType<DeployNodeComponent>().ForEach(x =>
				{
					x.GrabAndPlaceTroops(true);
					x.Ready = true;
				});
			}
		}

		private void OnSoldierDeathEvent(object sender, HealthComponent.DeathEventArgs e)
		{
			RemoveTroop(e.DeadGo);
		}

		public void RemoveTroop(GameObject troop)
		{
			// The handler is removed first, so a death after a direct call cannot decrement the
			// same record twice.
			troop.GetComponent<HealthComponent>().OnDeathEvent -= OnSoldierDeathEvent;

			foreach (var kvp in SpawnedTroops)
			{
				// A troop belongs to one record, so the search stops at the first match; an
				// untracked troop changes no count.
				if (kvp.Value.Contains(troop))
				{
					kvp.Key.NumberOfTroops -= 1;
					kvp.Value.Remove(troop);
					break;
				}
			}
		}

		/// <summary>
		/// The podium and den records are created on demand, while other grounds are matched by
		/// NodeIndex and get a blank record appended when no record matches.
		/// </summary>
		private TrainingGroundInstanceData GetTrainingGroundInstanceData(TrainingGroundComponent trainingGround)
		{
			TrainingGroundInstanceData data = null;

			if (trainingGround.GetComponent<HeroPodiumComponent>() != null)
			{
				if (this.HeroPodium == null) this.HeroPodium = new TrainingGroundInstanceData();
				data = this.HeroPodium;
			}
			else if (trainingGround.GetComponent<AttackPetDenComponent>() != null)
			{
				if (this.PetDen == null) this.PetDen = new TrainingGroundInstanceData();
				data = this.PetDen;
			}
			else
			{
				int index = this.TrainingGrounds.FindIndex(x => x.NodeIndex == trainingGround.NodeIndex);
				if (index == -1)
				{
					this.TrainingGrounds.Add(new TrainingGroundInstanceData());
					index = this.TrainingGrounds.Count - 1;
				}

				data = this.TrainingGrounds[index];
			}

			return data;
		}

		private void OnSerializeProfile(object sender, System.EventArgs e)
		{
			foreach (var trainingGroundComponent in Scene.EnumerateActiveComponents<TrainingGroundComponent>())
			{
				if (trainingGroundComponent.CurrentSoldierType == -1) continue;

				TrainingGroundInstanceData data = GetTrainingGroundInstanceData(trainingGroundComponent);
				if (data == null) continue;

				// Guild grounds are saved even for locked types, and they mark the record as
				// Donated.
				if (!troopsType.GetTroopInfos(trainingGroundComponent.CurrentSoldierType).Locked || trainingGroundComponent is GuildTrainingGroundComponent)
				{
					data.NodeIndex = trainingGroundComponent.NodeIndex;
					data.TroopType = trainingGroundComponent.CurrentSoldierType;
					data.TroopSkin = trainingGroundComponent.CurrentSoldierSkin;
					data.NumberOfTroops = trainingGroundComponent.NumberTroopsBuilt;
					data.Donated = trainingGroundComponent is GuildTrainingGroundComponent;
					var troopInfos = troopsType.GetTroopInfos(trainingGroundComponent.CurrentSoldierType);
					if (troopInfos != null)
						data.TroopLevel = troopInfos.Level;
				}
				else
				{
					data.Reset();
				}
			}
		}
	}
}
