/*
 * Spawns a weighted random mix of troops around the spell's position until a food budget is used
 * up, then, if set, destroys the spell object. Each round, SpawnTroops draws from the entries
 * whose food cost still fits the budget. It places each troop with the sampler that Pattern
 * selects (circle or cone). Troops are created disabled, marked as summons, given a level, then
 * finished and announced through OnTroopSpawned. The samplers read pathfinding, which SpawnTroops
 * assigns, so they depend on SpawnTroops having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Util;

namespace Game
{
	[KeepInHeadlessMode( true ), Component( "Game Specific/Spells/Reinforcement Spell", false )]
	class ReinforcementSpellComponent : SpellComponent
	{
		public class SpawnProbability
		{
			
			public Template Template { get; set; }
			public float Probability { get; set; }
		}

		public enum SpawnPattern
		{
			Circle,
			Cone
		}
		
		public event EventHandler<GameObject> OnTroopSpawned;
		
		private GamePathfindingComponent pathfinding;
		
		/// <summary>
		/// Maps each pattern to its position sampler. SpawnTroops returns early if Pattern has no
		/// entry here.
		/// </summary>
		private Dictionary<SpawnPattern, Func<Vector3>> spawnFunctions = new Dictionary<SpawnPattern, Func<Vector3>>();
		
		[Radius]
		public float Radius { get; set; }
		[Radius]
		public float MinRadius { get; set; }
		public float SpawnAngle { get; set; }

		[PrePoolAttack( 1, 2 )]
		public Template CastingVfx { get; set; }
		[PrePoolAttack( 8, 16 )]
		public Template SpawnVfx { get; set; }
		public List<SpawnProbability> SoldierProbabilities { get; set; }
		[DisplayableParameter( ParameterHandlerComponent.Selectors.ReinforcementFoodToSpawn )]
		public int FoodToSpawn { get; set; }
		public int TroopsLevelOverride { get; set; }
		public bool DestroyAfterSpawn { get; set; }
		public bool SpawnImmediately { get; set; }
		public SpawnPattern Pattern { get; set; }
		
		public ReinforcementSpellComponent()
		{
			FoodToSpawn = 5;
			Radius = 30.0f;
			DestroyAfterSpawn = true;
			SpawnImmediately = true;
			Pattern = SpawnPattern.Circle;
			spawnFunctions.Add( SpawnPattern.Circle, GetCircleRandomSpawnPosition );
			spawnFunctions.Add( SpawnPattern.Cone, GetConeRandomSpawnPosition );
		}

		public override void OnStart()
		{
			if( SpawnImmediately )
				SpawnTroops();
		}

		/// <summary>
		/// With DestroyAfterSpawn set, the object is destroyed on a constant update, so troops must
		/// be spawned in OnStart (SpawnImmediately) or by an earlier call.
		/// </summary>
		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();
			if( DestroyAfterSpawn )
				GameObject.Destroy();
		}

		public void SpawnTroops()
		{
			if( SoldierProbabilities == null || SoldierProbabilities.Count == 0 || !spawnFunctions.ContainsKey( Pattern ) )
				return;
			
			var battlePhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>().CurrentBattlePhase;
			// Spawning is allowed only in the deploy and battle phases, including their duel
			// variants.
			if( battlePhase != AttackPhaseComponent.BattlePhase.Deploy &&
				battlePhase != AttackPhaseComponent.BattlePhase.DuelDeploy &&
				battlePhase != AttackPhaseComponent.BattlePhase.Battle &&
				battlePhase != AttackPhaseComponent.BattlePhase.DuelBattle )
				return;
			
			pathfinding = Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
			var player = Scene.GetPlayer( false )?.GetComponent<PlayerProfileComponent>();

			var troopTypes = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
			// A template's food cost is the UnitSize of its troop info.
			Func<Template, int> FoodCost = t => troopTypes.GetTroopInfos( troopTypes.GetTroopIdByTemplate( t ) ).UnitSize;

			int foodLeft = FoodToSpawn;
			
			// Spawning continues while any entry still fits. For example, with a budget of 5 and
			// costs of 1 and 3, after a cost-3 pick 2 food is left, so only cost-1 entries stay
			// eligible.
			while( SoldierProbabilities.Any( x => FoodCost( x.Template ) <= foodLeft ) )
			{
				var soldierProbabilities = SoldierProbabilities.Where( x => FoodCost( x.Template ) <= foodLeft ).ToList();
				var totalProb = soldierProbabilities.Sum( x => x.Probability );
				var spawnProb = totalProb * ( float )Scene.Commander.Random.NextDouble();
				var cumulProb = 0.0f;
				
				// Roulette selection over the eligible entries. With weights 0.2 and 0.8 and a
				// draw of 0.5, the running sum 0.2 is below 0.5 and is skipped, then 1.0 reaches
				// it and that entry is picked. Falling back to the last entry covers float
				// rounding that keeps the sum below the draw.
				var spawnSoldierProb = soldierProbabilities.SkipWhile( x => ( cumulProb += x.Probability ) < spawnProb ).FirstOrDefault() ??
							  soldierProbabilities.Last();
				
				// The troop is created disabled so its summon flags, node index and level are set
				// before FinishCreate.
				var soldier = Scene.Root.AddGameObject(
					spawnSoldierProb.Template,
					spawnFunctions[Pattern](),
					options: CreateOptions.Disabled );
				
				soldier.SetValue( "TemplateLayer", "SpawnedTroops" );
				var soldierComponent = soldier.GetComponent<SoldierComponent>();
				soldierComponent.IsSummon = true;
				soldierComponent.StartsDeployed = true;
				soldierComponent.SetValue( "NodeIndex", -1 );

				// A positive TroopsLevelOverride wins. Otherwise the player's last known level for
				// the template is used, except in PVP duels. The default is 1.
				int troopLevel = 1;
				if( TroopsLevelOverride > 0 )
					troopLevel = TroopsLevelOverride;
				// If there's a player, override the level with the player profile level for this troop, unless it's a duel
				else if( player != null && player.LastKnownTroopLevels != null && !Scene.GetGameplay().GetComponent<AttackPhaseComponent>().IsPVPDuel )
					troopLevel = player.LastKnownTroopLevels.GetValueOrDefault( spawnSoldierProb.Template, 1 );
				
				soldier.GetComponent<TroopsUpgradeComponent>().Level = troopLevel;
				soldier.FinishCreate();
				
				OnTroopSpawned?.Invoke( this, soldier );
				
				foodLeft -= FoodCost( spawnSoldierProb.Template );
				
				if( !Scene.Headless && SpawnVfx != null )
					Scene.Root.AddGameObject(
						SpawnVfx,
						soldier.WorldPosition,
						options: CreateOptions.None );
			}
			
			if( !Scene.Headless && CastingVfx != null )
				Scene.Root.AddGameObject(
					CastingVfx,
					GameObject.WorldPosition,
					options: CreateOptions.None );
		}

		/// <summary>
		/// One cost function is shared by position sampling and IsValid, so both judge the same
		/// terrain as valid.
		/// </summary>
		private static Func<int, int> ValidAreaCostFunc = GamePathfindingComponent.MakeCostFunc( -1, -1, -1, -1, -1 );
		
		private Vector3 GetCircleRandomSpawnPosition()
		{
			var position1 = new Vector3( GameObject.WorldPosition.X, 0.0f, GameObject.WorldPosition.Z );
			var position2 = position1;
			
			for( int i = 0; i < 15; i++ )
			{
				// The radius is uniform between MinRadius and Radius, and the angle is uniform
				// over the full circle around the up axis.
				var spawnRadius = MinRadius + ( Radius - MinRadius ) * ( float )Scene.Commander.Random.NextDouble();
				var spawnAngle = Angle.FromDegrees( 360 * ( float )Scene.Commander.Random.NextDouble() );
				
				position2 = position1 + Quaternion.FromAngleAxis( spawnAngle, Vector3.Up ) * ( spawnRadius * Vector3.Front );
				
				if( pathfinding.IsPositionValid( position2, ValidAreaCostFunc ) )
					return position2;
			}
			
			// After 15 invalid samples, the last sample is moved to the closest valid position.
			return pathfinding.ClosestValidPosition( position2, ValidAreaCostFunc );
		}
		
		private Vector3 GetConeRandomSpawnPosition()
		{
			var position1 = new Vector3( GameObject.WorldPosition.X, 0.0f, GameObject.WorldPosition.Z );
			var position2 = position1;
			
			for( int i = 0; i < 15; i++ )
			{
				var spawnAngleCone = Angle.FromDegrees( SpawnAngle );
				
				float spawnRadius = MinRadius + ( Radius - MinRadius ) * ( float )Scene.Commander.Random.NextDouble();
				// The angle is uniform in plus or minus half of SpawnAngle, measured from
				// Vector3.Front and not from the object's facing. For example, a SpawnAngle of 90
				// gives -45 to 45 degrees.
				var spawnAngle = spawnAngleCone * ( float )Scene.Commander.Random.NextDouble() - spawnAngleCone / 2.0f;
				
				position2 = position1 + Quaternion.FromAngleAxis( spawnAngle, Vector3.Up ) * ( spawnRadius * Vector3.Front );
				
				if( pathfinding.IsPositionValid( position2, ValidAreaCostFunc ) )
					return position2;
			}
			
			return pathfinding.ClosestValidPosition( position2, ValidAreaCostFunc );
		}
		
		public override void ScalePreview( GameObject preview )
		{
			preview.LocalScale = new Vector3( Radius, 1, Radius );
		}

		public override IEnumerable<GameObject> GetAffectedObjects( Vector3 castPosition, ObjectTrackerComponent objectTracker )
		{
			// No existing objects are affected, because the spell only adds new troops.
			return Enumerable.Empty<GameObject>();
		}

		public override bool IsValid( Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding )
		{
			// Radius / 1.414 is used as the side of a square centred on the cast point; a Radius
			// of 30 gives a side of about 21.2. A cast is valid when more than 20% of that square
			// is valid area.
			var size = Radius / 1.414f;
			
			var ratio = pathfinding.ValidAreaRatio( new Rect( castPosition.X - size / 2, castPosition.Z - size / 2, size, size ), ValidAreaCostFunc );
			
			return ratio > 0.2f;
		}
	}
}
