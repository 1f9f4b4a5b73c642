using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// A deploy point of an attack level. It takes the attacking troops trained for its slot
	/// (soldiers whose NodeIndex matches; a hero's node also takes the attack pet), lines them up
	/// beside itself, and passes the player's orders on to all of them: the first order deploys
	/// them. When every troop of the node is dead, the node can respawn the whole group for
	/// RespawnCost food, which rises with each respawn.
	/// </summary>
	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Troops/Deploy Node")]
	class DeployNodeComponent : Component
	{
		public class RespawnEventArgs : EventArgs
		{
			public SoldierComponent Respawned { get; private set; }

			public RespawnEventArgs(SoldierComponent respawned)
			{
				Respawned = respawned;
			}
		}

		private readonly List<GameObject> troops = new List<GameObject>();
		private DeployNodeIndicatorComponent indicator;
		private TroopsTypeComponent troopsType;
		private AttackPhaseComponent attackPhase;

		private int startingUnits;
		private int unitsLost;
		private int respawnCount;
		private int baseRespawnCost;
		private int respawnCostIncrement;
		private int troopLevel = 1;
		private bool petWasGrabbed;
		private float costTransitionTime;

		/// <summary>
		/// Raised for each troop brought back by RespawnNode.
		/// </summary>
		public event EventHandler<RespawnEventArgs> OnRespawnEvent;

		/// <summary>
		/// The training-ground slot whose troops this node deploys.
		/// </summary>
		public int NodeIndex { get; set; }

		/// <summary>
		/// When set, the node spawns ForcedTroopCount troops of this template itself instead of
		/// taking trained troops (scripted levels).
		/// </summary>
		public Template ForcedTroopTemplate { get; set; }
		public int ForcedTroopCount { get; set; }

		/// <summary>
		/// Whether a move order may point behind the node (away from the direction it faces).
		/// </summary>
		public bool CanOrderBehind { get; set; }
		/// <summary>
		/// Whether the node stays in use after its troops are gone (it can respawn them).
		/// </summary>
		public bool IsNodeReusable { get; set; }
		public bool IsRespawnEnabled { get; set; }
		public float MinimumTouchAreaDiameter { get; set; }
		public float NodeTouchCircleRadius { get; set; }
		/// <summary>
		/// Spacing of the troops lined up beside the node.
		/// </summary>
		public float TroopSpacing { get; set; }
		/// <summary>
		/// How long the shown respawn cost takes to move from oldRespawnCost to RespawnCost.
		/// </summary>
		public float CostTransitionDuration { get; set; }

		[DoNotSerialize]
		public bool IsNodeShielded { get; set; }
		[DoNotSerialize]
		public bool Ready { get; set; }
		/// <summary>
		/// Taken off the respawn cost (rapid respawn spell).
		/// </summary>
		[DoNotSerialize]
		public int CostOffset { get; set; }
		/// <summary>
		/// The cost before the last change, kept for the cost transition.
		/// </summary>
		[DoNotSerialize]
		public int oldRespawnCost;

		[DoNotSerialize]
		public int TroopType { get; private set; }
		[DoNotSerialize]
		public string TroopSkin { get; private set; }
		[DoNotSerialize]
		public Template TroopTemplate { get; private set; }
		[DoNotSerialize]
		public int PetType { get; private set; }
		[DoNotSerialize]
		public string PetSkin { get; private set; }
		[DoNotSerialize]
		public Template PetTroopTemplate { get; private set; }

		public string SkinID
		{
			get { return TroopSkin; }
		}

		/// <summary>
		/// The living troops of the node, deployed or not.
		/// </summary>
		public IEnumerable<GameObject> Troops
		{
			get { return troops.Where(IsAlive); }
		}

		public bool CanDeploy
		{
			get { return Ready && Enabled && troops.Any(x => IsAlive(x) && !x.GetComponent<SoldierComponent>().Deployed); }
		}

		public bool CanRespawn
		{
			get
			{
				return Ready && Enabled && IsRespawnEnabled && startingUnits > 0 && GetRemainingUnitsCount() == 0
					&& attackPhase != null && attackPhase.CanRespawn(RespawnCost);
			}
		}

		/// <summary>
		/// Never below zero.
		/// </summary>
		public int RespawnCost
		{
			get { return Math.Max(0, baseRespawnCost + respawnCount * respawnCostIncrement - CostOffset); }
		}

		public DeployNodeComponent()
		{
			TroopType = -1;
			PetType = -1;
			TroopSkin = "Default";
			PetSkin = "Default";
			IsRespawnEnabled = true;
			IsNodeReusable = true;
			MinimumTouchAreaDiameter = 4f;
			NodeTouchCircleRadius = 2f;
			TroopSpacing = 1.5f;
			CostTransitionDuration = 0.5f;
		}

		public override void OnStart()
		{
			base.OnStart();

			indicator = GameObject.AllComponents.OfType<DeployNodeIndicatorComponent>().FirstOrDefault();
			var gameplay = Scene.GetGameplay();
			troopsType = gameplay.GetComponent<TroopsTypeComponent>();
			attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
		}

		public override void OnStop()
		{
			base.OnStop();

			foreach (var troop in troops)
			{
				var health = troop.GetComponent<HealthComponent>();
				if (health != null)
					health.OnDeathEvent -= Troop_OnDeathEvent;
			}
			troops.Clear();
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			if (costTransitionTime > 0f)
				costTransitionTime -= Scene.DeltaTime.Seconds;
		}

		public DeployNodeIndicatorComponent GetIndicator()
		{
			return indicator;
		}

		/// <summary>
		/// Takes the troops of this node's slot (or spawns the forced ones) and, when place is
		/// set, lines them up beside the node.
		/// </summary>
		public void GrabAndPlaceTroops(bool place)
		{
			if (ForcedTroopTemplate != null && troops.Count == 0)
			{
				for (int i = 0; i < ForcedTroopCount; i++)
					AddTroop(Scene.Root.AddGameObject(ForcedTroopTemplate));
			}
			else
			{
				var soldiers = Scene.EnumerateActiveComponents<SoldierComponent>()
					.Where(x => !x.IsDefensive && x.NodeIndex == NodeIndex && x.GetComponent<AttackPetComponent>() == null && !troops.Contains(x.GameObject))
					.ToList();
				soldiers.ForEach(x => AddTroop(x.GameObject));

				// The attack pet follows the hero, so it goes with the hero's node.
				if (!petWasGrabbed && troops.Any(x => x.GetComponent<HeroComponent>() != null))
				{
					var pet = Scene.EnumerateActiveComponents<AttackPetComponent>().FirstOrDefault(x => !x.IsDefensive);
					if (pet != null && !troops.Contains(pet.GameObject))
					{
						AddTroop(pet.GameObject);
						petWasGrabbed = true;
					}
				}
			}

			startingUnits = troops.Count(x => x.GetComponent<AttackPetComponent>() == null);
			ReadTroopInfos();

			if (place)
				PlaceTroops(troops);
		}

		/// <summary>
		/// Called when the attack proper starts: the indicator is shown only for a node that has
		/// troops.
		/// </summary>
		public void InitializeNode()
		{
			if (indicator != null)
				indicator.GameObject.Enabled = troops.Count > 0;
		}

		/// <summary>
		/// Drops the troops that no longer exist.
		/// </summary>
		public void UpdateUnitReference()
		{
			troops.RemoveAll(x => x == null || x.GetComponent<SoldierComponent>() == null);
		}

		[RPC]
		public bool AttackTarget(GameObject target)
		{
			if (!this.Command("AttackTarget", target))
				return false;

			foreach (var troop in Troops.ToList())
				troop.GetComponent<SoldierComponent>().AttackTarget(target);
			return true;
		}

		[RPC]
		public bool SendTroops(Vector3 position)
		{
			if (!this.Command("SendTroops", position))
				return false;

			foreach (var troop in Troops.ToList())
				troop.GetComponent<SoldierComponent>().GoTo(position);
			return true;
		}

		/// <summary>
		/// Pays RespawnCost and brings back the node's whole group (and the pet of a hero node),
		/// lined up beside the node, ready to be deployed again.
		/// </summary>
		[RPC]
		public bool RespawnNode()
		{
			if (!CanRespawn)
				return false;

			if (!this.Command("RespawnNode"))
				return false;

			int cost = RespawnCost;
			var respawned = new List<GameObject>();

			Template template = ForcedTroopTemplate ?? TroopTemplate;
			if (template != null)
			{
				for (int i = 0; i < startingUnits; i++)
					respawned.Add(CreateTroop(template, TroopSkin));
			}
			if (PetTroopTemplate != null)
				respawned.Add(CreateTroop(PetTroopTemplate, PetSkin));

			attackPhase.UseRespawn(cost, GameObject.WorldPosition, respawned.Count);
			respawnCount++;

			troops.RemoveAll(x => !IsAlive(x));
			respawned.ForEach(AddTroop);
			PlaceTroops(respawned);

			foreach (var troop in respawned)
			{
				if (OnRespawnEvent != null)
					OnRespawnEvent(this, new RespawnEventArgs(troop.GetComponent<SoldierComponent>()));
			}

			return true;
		}

		/// <summary>
		/// Starts moving the shown cost from oldRespawnCost to the current one.
		/// </summary>
		public void startTransition()
		{
			costTransitionTime = CostTransitionDuration;
		}

		public int GetStartingUnitsCount()
		{
			return startingUnits;
		}

		/// <summary>
		/// Living troops of the node, not counting the pet.
		/// </summary>
		public int GetRemainingUnitsCount()
		{
			return troops.Count(x => IsAlive(x) && x.GetComponent<AttackPetComponent>() == null);
		}

		/// <summary>
		/// Troops of the node killed in this battle, over all respawns.
		/// </summary>
		public int GetUnitLostCount()
		{
			return unitsLost;
		}

		/// <summary>
		/// Troops of this node's slot that the victory refill gives back after the battle.
		/// </summary>
		public int GetRespawnedUnitsAfterBattleCount()
		{
			if (attackPhase == null || attackPhase.NodesToRespawnTroopsAfterBattle == null)
				return 0;

			return attackPhase.NodesToRespawnTroopsAfterBattle
				.Where(x => x.Data != null && x.Data.NodeIndex == NodeIndex && x.Data.TroopType == TroopType)
				.Sum(x => x.Amount);
		}

		public int GetTroopLevel()
		{
			return troopLevel;
		}

		private void AddTroop(GameObject troop)
		{
			troops.Add(troop);

			var health = troop.GetComponent<HealthComponent>();
			if (health != null)
				health.OnDeathEvent += Troop_OnDeathEvent;
		}

		private GameObject CreateTroop(Template template, string skin)
		{
			GameObject go = Scene.Root.AddGameObject(template, options: CreateOptions.SuspendCreate);

			var soldier = go.GetComponent<SoldierComponent>();
			if (soldier != null)
				soldier.NodeIndex = NodeIndex;

			var skinComponent = go.GetComponent<SkinComponent>();
			if (skinComponent != null)
				skinComponent.CurrentSkin = skin;

			var upgrade = go.GetComponent<UpgradeComponent>();
			if (upgrade != null)
				upgrade.Level = troopLevel;

			go.FinishCreate();
			return go;
		}

		private void Troop_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
		{
			e.DeadGo.GetComponent<HealthComponent>().OnDeathEvent -= Troop_OnDeathEvent;

			if (e.DeadGo.GetComponent<AttackPetComponent>() == null)
				unitsLost++;
		}

		/// <summary>
		/// Reads type, skin, template, level and respawn costs from the troops held.
		/// </summary>
		private void ReadTroopInfos()
		{
			var troop = troops.FirstOrDefault(x => x.GetComponent<AttackPetComponent>() == null);
			if (troop != null)
			{
				TroopTemplate = troop.Template as Template;
				TroopType = troopsType != null && TroopTemplate != null ? troopsType.GetTroopIdByTemplate(TroopTemplate) : -1;
				TroopSkin = SkinOf(troop);

				var upgrade = troop.GetComponent<UpgradeComponent>();
				troopLevel = upgrade != null ? upgrade.Level : 1;

				var soldier = troop.GetComponent<SoldierComponent>();
				baseRespawnCost = soldier.RespawnCost;
				respawnCostIncrement = soldier.RespawnCostIncrement;
			}

			var pet = troops.FirstOrDefault(x => x.GetComponent<AttackPetComponent>() != null);
			if (pet != null)
			{
				PetTroopTemplate = pet.Template as Template;
				PetType = troopsType != null && PetTroopTemplate != null ? troopsType.GetTroopIdByTemplate(PetTroopTemplate) : -1;
				PetSkin = SkinOf(pet);
			}
		}

		private static string SkinOf(GameObject troop)
		{
			var skin = troop.GetComponent<SkinComponent>();
			return skin != null ? skin.CurrentSkin : "Default";
		}

		/// <summary>
		/// Lines the troops up in rows of four behind the node, facing where the node faces.
		/// </summary>
		private void PlaceTroops(List<GameObject> toPlace)
		{
			Vector3 front = -GameObject.Front;
			Vector3 side = new Vector3(front.Z, 0f, -front.X);

			for (int i = 0; i < toPlace.Count; i++)
			{
				int row = i / 4;
				float column = (i % 4) - 1.5f;
				toPlace[i].WorldPosition = GameObject.WorldPosition - front * (row * TroopSpacing) + side * (column * TroopSpacing);
			}
		}

		private static bool IsAlive(GameObject troop)
		{
			var health = troop.GetComponent<HealthComponent>();
			return health == null || health.Alive;
		}
	}
}
