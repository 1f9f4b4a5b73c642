/*
 * Spawns a batch of defensive soldiers around the spell's position when it starts. If
 * DestroyAfterSpawn is set, it destroys itself on the next constant update. SpawnTroops draws
 * weighted random templates from SoldierProbabilities while the food budget allows. It places each
 * one at a point chosen by the pattern's function in spawnFunctions, sets its level and flags,
 * finishes its creation and raises OnTroopSpawned. The circle and cone helpers read the
 * pathfinding field, which SpawnTroops assigns before it calls them. IsValid checks the cast site
 * through the pathfinding component passed to it instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Game
{
	[KeepInHeadlessMode]
	[Component("Game Specific/Spells/Resistance")]
	class ResistanceSpellComponent : DefensiveSpellComponent
	{
		public class SpawnProbability
		{
			public Template Template
			{
				get;
				set;
			}

			public float Probability
			{
				get;
				set;
			}
		}

		public enum SpawnPattern
		{
			Circle, Cone
		}

		/// <summary>
		/// Shared by both spawn-position helpers for their IsPositionValid and ClosestValidPosition
		/// calls.
		/// </summary>
		static Func<int, int> ValidAreaCostFunc = GamePathfindingComponent.MakeCostFunc(-1, -1, -1, -1, -1);

		public event EventHandler<GameObject> OnTroopSpawned;

		/// <summary>
		/// Assigned in SpawnTroops; null until then, so the position helpers depend on that call
		/// having run first.
		/// </summary>
		GamePathfindingComponent pathfinding;

		/// <summary>
		/// Outer spawn distance from the cast position; it also scales the preview and sizes the
		/// square checked in IsValid.
		/// </summary>
		[Radius]
		public float Radius
		{
			get;
			set;
		}

		/// <summary>
		/// Inner spawn distance; distances are drawn uniformly between MinRadius and Radius, and
		/// with the default of 0 a troop can land at the centre.
		/// </summary>
		[Radius]
		public float MinRadius
		{
			get;
			set;
		}

		/// <summary>
		/// Full width in degrees of the Cone pattern, centred on world Front; 90 gives offsets from
		/// -45 to +45 degrees.
		/// </summary>
		public float SpawnAngle
		{
			get;
			set;
		}

		[PrePoolAttack(1, 2)]
		public Template CastingVfx
		{
			get;
			set;
		}

		[PrePoolAttack(8, 16)]
		public Template SpawnVfx
		{
			get;
			set;
		}

		public List<SpawnProbability> SoldierProbabilities
		{
			get;
			set;
		}

		/// <summary>
		/// Budget that each spawned troop's UnitSize uses up; spawning continues while any template
		/// still fits the remaining budget.
		/// </summary>
		[DisplayableParameter("FoodSpawn")]
		public int FoodToSpawn
		{
			get;
			set;
		}

		/// <summary>
		/// A positive value replaces the attacker's known troop level for every spawned troop.
		/// </summary>
		public int TroopsLevelOverride
		{
			get;
			set;
		}

		public bool DestroyAfterSpawn
		{
			get;
			set;
		}

		public bool SpawnImmediately
		{
			get;
			set;
		}

		public SpawnPattern Pattern
		{
			get;
			set;
		}

		/// <summary>
		/// Maps each pattern to its position generator; SpawnTroops returns early for a pattern
		/// with no entry here.
		/// </summary>
		Dictionary<SpawnPattern, Func<Vector3>> spawnFunctions = new Dictionary<SpawnPattern, Func<Vector3>>();

		public ResistanceSpellComponent()
		{
			FoodToSpawn = 5;
			Radius = 30.0f;
			DestroyAfterSpawn = true;
			SpawnImmediately = true;

			Pattern = SpawnPattern.Circle;
			spawnFunctions.Add(SpawnPattern.Circle, GetCircleRandomSpawnPosition);
			spawnFunctions.Add(SpawnPattern.Cone, GetConeRandomSpawnPosition);
		}

		public Template ResistanceSpell
		{
			get;
			set;
		}

		public override void OnStart()
		{
			base.OnStart();

			// Without SpawnImmediately, OnStart spawns nothing and SpawnTroops has to be called
			// elsewhere.
			if (SpawnImmediately)
				SpawnTroops();
		}

		public override void OnStop()
		{
			base.OnStop();
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			// Runs on the first constant update, after OnStart has already spawned the troops.
			if (DestroyAfterSpawn)
				GameObject.Destroy();
		}

		public override void ScalePreview(GameObject preview)
		{
			preview.LocalScale = new Vector3(Radius, 1.0f, Radius);
		}

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			return Enumerable.Empty<GameObject>();
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			// Side length is Radius divided by about sqrt(2); Radius 30 gives a square about 21.2
			// units wide centred on the cast position, and more than 20% of it must be valid.
			float sizeOfWalkableArea = Radius / 1.414f;

			return pathfinding.ValidAreaRatio(new Rect(castPosition.X - (sizeOfWalkableArea / 2.0f), castPosition.Z - (sizeOfWalkableArea / 2.0f), sizeOfWalkableArea, sizeOfWalkableArea), ValidPositionCostFunc) > 0.2f;
		}

		protected virtual Vector3 GetCircleRandomSpawnPosition()
		{
			Vector3 castPosition = new Vector3(GameObject.WorldPosition.X, 0, GameObject.WorldPosition.Z);
			Vector3 testPosition = castPosition;

			// Makes up to 15 random tries; if none is valid, it falls back to the closest valid
			// position to the last point tried.
			for (int i = 0; i < 15; i++)
			{
				// Uniform distance in [MinRadius, Radius); with MinRadius 10, Radius 30 and a draw
				// of 0.5 the distance is 20.
				float random = MinRadius + ((Radius - MinRadius) * (float)Scene.Commander.Random.NextDouble());
				Angle angle = Angle.FromDegrees(360.0f * (float)Scene.Commander.Random.NextDouble());

				// Rotates Front about Up by the angle and scales it by the distance, so the point
				// stays at Y 0 around the cast position.
				testPosition = castPosition + (Quaternion.FromAngleAxis(angle, Vector3.Up) * (random * Vector3.Front));
				if (pathfinding.IsPositionValid(testPosition, ValidAreaCostFunc))
					return testPosition;
			}

			return pathfinding.ClosestValidPosition(testPosition, ValidAreaCostFunc);
		}

		protected virtual Vector3 GetConeRandomSpawnPosition()
		{
			Vector3 castPosition = new Vector3(GameObject.WorldPosition.X, 0, GameObject.WorldPosition.Z);
			Vector3 testPosition = castPosition;

			for(int i = 0; i < 15; i++ )
			{
				Angle spawnAngle = Angle.FromDegrees(SpawnAngle);
				float random = MinRadius + ((Radius - MinRadius) * (float)Scene.Commander.Random.NextDouble());
				// Gives an angle in [-SpawnAngle/2, SpawnAngle/2); SpawnAngle 60 with a draw of
				// 0.25 gives -15 degrees from world Front.
				Angle angle = (spawnAngle * (float)Scene.Commander.Random.NextDouble()) - (spawnAngle / 2.0f);

				testPosition = castPosition + (Quaternion.FromAngleAxis(angle, Vector3.Up) * (random * Vector3.Front));
				if (pathfinding.IsPositionValid(testPosition, ValidAreaCostFunc))
					return testPosition;
			}

			return pathfinding.ClosestValidPosition(testPosition, ValidAreaCostFunc);
		}

		protected void SpawnTroops()
		{
			if (SoldierProbabilities == null)
				return;

			if (SoldierProbabilities.Count == 0)
				return;

			if (!spawnFunctions.ContainsKey(Pattern))
				return;

			var attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
			// Troops spawn only in the deploy and battle phases, duel variants included; any other
			// phase spawns nothing.
			if (attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.Deploy &&
			    attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelDeploy &&
			    attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.Battle &&
			    attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelBattle)
				return;

			pathfinding = Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
			var attacker = Scene.GetPlayer();
			var attackerProfile = attacker != null ? attacker.GetComponent<PlayerProfileComponent>() : null;

			var troopTypes = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
			// A template's food cost is its troop's UnitSize, looked up on every use.
			Func<Template, int> FoodCost = t => troopTypes.GetTroopInfos(troopTypes.GetTroopIdByTemplate(t)).UnitSize;

			int foodLeft = FoodToSpawn;

			while(SoldierProbabilities.Any(x => FoodCost(x.Template) <= foodLeft))
			{
				var validTroops = SoldierProbabilities.Where(x => FoodCost(x.Template) <= foodLeft).ToList();

				float totalProbability = validTroops.Sum(x => x.Probability);
				float spawnProb = totalProbability * (float)Scene.Commander.Random.NextDouble();
				float cumulProb = 0;

				// Weighted pick: with weights 1 and 3 the total is 4, and a draw of 0.5 gives
				// spawnProb 2; the first entry brings the sum to 1, which is below 2, so it is
				// skipped and the second entry is chosen.
				var defenderInfo = validTroops.SkipWhile(x => (cumulProb += x.Probability) < spawnProb).FirstOrDefault();

				// Covers the case where the running sum stays below spawnProb, for example through
				// float rounding.
				if (defenderInfo == null)
				{
					defenderInfo = validTroops.Last();
				}                                                                                               

				// SPAWN DEFENDER
				var go = Scene.Root.AddGameObject(defenderInfo.Template, spawnFunctions[Pattern](), Quaternion.FromAngleAxis(Angle.FromDegrees(180.0f), Vector3.Up));
				go.SetValue("TemplateLayer", "SpawnedTroops");

				// DEFENDER GAMEPLAY
				var defendingSoldier = go.GetComponent<SoldierComponent>();
				defendingSoldier.StartsDeployed = true;

				defendingSoldier.SetValue("NodeIndex", -1);
				defendingSoldier.IsDefensive = true;

				int troopLevel = 1;

				// Level order: the override if it is positive, else the attacker's last known
				// level for this template, else 1.
				if(TroopsLevelOverride > 0)
					troopLevel = TroopsLevelOverride;
				else if(attackerProfile != null && attackerProfile.LastKnownTroopLevels != null)
					troopLevel = attackerProfile.LastKnownTroopLevels.GetValueOrDefault(defenderInfo.Template, 1);
				
				go.GetComponent<TroopsUpgradeComponent>().Level = troopLevel;

				// Creation finishes only after every setting above has been applied.
				go.FinishCreate();

				if (OnTroopSpawned != null)
					OnTroopSpawned(this, go);

				// With FoodToSpawn 5, a cost-2 troop leaves 3, so any template costing up to 3 can
				// still be drawn.
				foodLeft -= FoodCost(defenderInfo.Template);
				if (!Scene.Headless && SpawnVfx != null)
					Scene.Root.AddGameObject(SpawnVfx, position: go.WorldPosition, options: CreateOptions.ForcePooled);
			}

			//Spawn particle
			if (!Scene.Headless && CastingVfx != null)
				Scene.Root.AddGameObject(CastingVfx, position: GameObject.WorldPosition, options: CreateOptions.ForcePooled);
		}
	}
}
