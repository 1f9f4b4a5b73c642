using System;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Linq;
using System.Collections.Generic;
using Ixtarex.Engine;
using Random = System.Random;
using Ixtarex.Util;
using Game;

namespace Game
{
	/// <summary>
	/// Peasant like stuff who work in buildings
	/// </summary>
	[ComponentAttribute("Game Specific/Troops/Worker")]
	class WorkerComponent : Component
	{
		private const float FadeDuration = 0.2f;

		private ReadOnlyPathfindingAgentComponent agent = null;
		private GamePathfindingComponent pathfinder;
		private PopulationComponent population;

		public BuildingComponent StayAroundBuilding = null;
		private Vector3 buildingLastPosition = new Vector3();
		private Vector3 upgradeLastPosition = new Vector3();

		private BuildingComponent buildingToUpgrade = null;

		private BuildingComponent hideIntoBuilding;
		private Action onHidden;

		private bool stopped = false;

		private static int randomSeed = 0;
		private Random random;

		public bool IsAlive;
		
		[Browsable(false), DoNotSerialize]
		public bool MovingWorker { get; set; } = true;

        /// <summary>
        /// The minimum delay between position changes for worker
        /// </summary>
        public int ChangePosDelayMin { get; set; } = 10;

        /// <summary>
        /// The maximum delay between position changes for a worker
        /// </summary>
        public int ChangePosDelayMax { get; set; } = 25;

        /// <summary>
        /// Minimum time a peasant animation should play when working
        /// </summary>
		public int WorkingMinAnimPlayTime { get; set; } = 10;

        /// <summary>
        /// Maxium time a peasant animation should play when working
        /// </summary>
		public int WorkingMaxAnimPlayTime { get; set; } = 25;
		
		/// <summary>
		/// Walk speed for the worker
		/// </summary>
		public float WorkerWalkSpeed { get; set; } = 12;

        /// <summary>
        /// Speed that the worker will run at when attacked
        /// </summary>
        public float AttackedRunSpeed { get; set; } = 24;

        /// <summary>
        /// Maximum distance that the peasant will wander away from outside of the building to which it is allocated.
        /// Pesants tend to move further away when they become max speed; however this sets the maximum that
        /// they will wander away.
        /// </summary>
		public float MaxDistFromBuilding { get; set; } = 20;

		[PrePoolAttack(1, 20)]
		public Template DeathVfx { get; set; } = null;

		/// <summary>
		/// Cost functions return -1 for cells that must be refused. This one accepts only open
		/// ground and narrow streets and is used to test where a worker may stand or stop.
		/// </summary>
		private readonly Func<int, int> validPositionFunc =
			GamePathfindingComponent.MakeCostFunc(
				narrowCost: 0,
				wallCost: -1,
				buildingCost: -1,
				wallTowerCost: -1,
				barricadeCost: -1
			);

		/// <summary>
		/// Normal walking: a path may cross walls (cost 5) or barricades (cost 10) at a price, but
		/// never buildings or wall towers.
		/// </summary>
		private readonly Func<int, int> walkToFunc =
			GamePathfindingComponent.MakeCostFunc(
				narrowCost: 1,
				wallCost: 5,
				buildingCost: -1,
				wallTowerCost: -1,
				barricadeCost: 10
			);

		/// <summary>
		/// Same as walkToFunc except building cells cost 2 instead of being refused, so a fleeing
		/// worker can path into a building to reach shelter.
		/// </summary>
		private readonly Func<int, int> hideIntoFunc =
			GamePathfindingComponent.MakeCostFunc(
				narrowCost: 1,
				wallCost: 5,
				buildingCost: 2,
				wallTowerCost: -1,
				barricadeCost: 10
			);

		/// <summary>
		/// Like validPositionFunc but also accepts walls at cost 0, so a worker already walking is
		/// not pushed aside just for crossing them.
		/// </summary>
		private readonly Func<int, int> validWalkPositionFunc =
			GamePathfindingComponent.MakeCostFunc(
				narrowCost: 0,
				wallCost: 0,
				buildingCost: -1,
				wallTowerCost: -1,
				barricadeCost: -1
			);

		private float MinBuildingMoveDistance = 20;
		public bool IsWorking { get
		{
			// Working means standing still within 10 units of the upgraded building's perimeter
			// (100 is the squared distance).
			return !this.agent.IsMoving && this.buildingToUpgrade != null && this.buildingToUpgrade.NearestPointOnPerimeterFrom(this.GameObject.WorldPosition).DistanceSq(this.GameObject.WorldPosition) < 100;
		} }

		public float AnimSpeed { get
		{
			// While fleeing, the animation plays faster in proportion to speed; with the defaults
			// 24 / 12 gives 2.
			return this.hideIntoBuilding != null ? AttackedRunSpeed / (float)this.WorkerWalkSpeed : 1;
		} }

		readonly List<MeshComponent> fadableMeshes = new List<MeshComponent>();
		float currentAlpha = 1.0f;
		float targetAlpha = 1.0f;

        /// <summary>
        /// Timer for workers waiting for their next position change
        /// </summary>
        private float changePosTimer = 0.0f;

		public WorkerComponent()
		{
			this.MovingWorker = true;
		}

        #region Overrides
        protected override void OnCreate()
		{
            base.OnCreate();

			// Ensure we have the necessary pool entities available
			PoolHelper.PrePool(this);
		}
		/// <summary>
		/// Overridden OnStart method
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();

			GameObject gamePlay = this.Scene.GetGameplay();
			pathfinder = gamePlay.GetComponent<GamePathfindingComponent>();
			pathfinder.ObstructionChangeEvent += OnObstructionChange;
			population = gamePlay.GetComponent<PopulationComponent>();
            agent = GameObject.GetComponent<ReadOnlyPathfindingAgentComponent>();
            
			if (this.MovingWorker == true)
			{
                agent.CostFunc = walkToFunc;
				this.agent.Speed = (float)WorkerWalkSpeed;
			}

			// The static counter makes the seed differ between workers started in the same tick at
			// the same spot.
			this.random = new Random((int)DateTime.Now.Ticks + (int)this.GameObject.WorldPosition.LengthSq + randomSeed++);

			// Drawn in milliseconds, then converted, so the delay gets sub-second resolution;
			// 10..25 gives 10.000 to 24.999 seconds, since the upper bound of Random.Next is
			// exclusive.
			this.changePosTimer = this.random.Next(this.ChangePosDelayMin * 1000, this.ChangePosDelayMax * 1000) / 1000.0f; // min-max

			if (this.StayAroundBuilding != null)
				this.buildingLastPosition = this.StayAroundBuilding.GameObject.WorldPosition;

			fadableMeshes.Clear();
			fadableMeshes.AddRange(GameObject.AllActiveComponents.OfType<MeshComponent>());

			this.IsAlive = true;
		}

        public override void OnStop()
        {
            base.OnStop();

            fadableMeshes.Clear();
			// Unsubscribe so the pathfinder no longer calls back into a stopped worker.
			this.pathfinder.ObstructionChangeEvent -= OnObstructionChange;
			this.IsAlive = false;
        }

		public override void OnUpdate()
		{
			// Static workers and workers after StopMoving never wander, fade or react to building
			// moves.
			if (this.stopped || this.MovingWorker == false)
				return;

			if (this.agent.IsMoving && this.agent.Direction.LengthSq > 0.01f)
			{
				this.GameObject.LocalRotation = Quaternion.FromToRotation(Vector3.Front, this.agent.Direction);
				if (!this.pathfinder.IsPositionValid(this.GameObject.WorldPosition, validPositionFunc))
				{
					var originalPos = this.GameObject.WorldPosition;
					var closestValidPos = this.pathfinder.ClosestValidPosition(originalPos, validPositionFunc);

					// Only reduce alpha if we are at least one tile away from the closest valid position
					bool xInvalid = GameMath.Abs(closestValidPos.X - originalPos.X) > 0.8f * pathfinder.TileSize;
					// 0.8 of a tile stops the worker fading out for sub-tile drift off the valid
					// grid.
					bool zInvalid = GameMath.Abs(closestValidPos.Z - originalPos.Z) > 0.8f * pathfinder.TileSize;
					this.targetAlpha = (xInvalid || zInvalid) ? 0 : 1;
				}
				else
				{
					this.targetAlpha = 1.0f;
				}

				if (StayAroundBuilding != null)
					agent.Speed = GameMath.Lerp(WorkerWalkSpeed, 1.5f * WorkerWalkSpeed, GameMath.Clamp01((GameObject.WorldPosition.Distance(StayAroundBuilding.GameObject.WorldPosition) - MaxDistFromBuilding) / (2.0f * MaxDistFromBuilding)));
			}
			
			if (this.StayAroundBuilding != null && this.StayAroundBuilding.GameObject.WorldPosition != this.buildingLastPosition
				&& this.buildingLastPosition.Distance(this.StayAroundBuilding.GameObject.WorldPosition) > this.MinBuildingMoveDistance)
			{
				this.Move();
				this.buildingLastPosition = StayAroundBuilding.GameObject.WorldPosition;
			}

			// Any movement of the upgraded building re-targets, however small.
			if (this.buildingToUpgrade != null && this.buildingToUpgrade.GameObject.WorldPosition != this.upgradeLastPosition)
			{
				this.Move();
				this.upgradeLastPosition = this.buildingToUpgrade.GameObject.WorldPosition;
			}

			// Nice rotation
			if (!this.agent.IsMoving && this.buildingToUpgrade != null)
			{
				var localDir = this.buildingToUpgrade.GameObject.WorldPosition - this.GameObject.WorldPosition;
				this.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, localDir, Vector3.Up), Vector3.Up);
			}

			if (!this.agent.IsMoving && this.hideIntoBuilding != null)
			{
				// The hide callback runs before Destroy, while the worker still exists.
				this.onHidden();

				// Destroy
				this.GameObject.Destroy();
			}
			else
			{
				// When the change position timer has expired we should move to a new position
				if (!this.agent.IsMoving && (this.changePosTimer -= this.Scene.DeltaTime.Seconds) <= 0)
				{
					Move();
				}

				UpdateAlpha(Scene.DeltaTime.Seconds);
			}
		}

		private void OnObstructionChange()
		{
			// Fleeing workers keep their route; only wandering or working ones are corrected.
			if (this.hideIntoBuilding == null && this.MovingWorker)
			{
				var targetPos = agent.Target;

				var isWalking = agent.IsMoving;

				if (!this.pathfinder.IsPositionValid(this.GameObject.WorldPosition, isWalking ? validWalkPositionFunc : validPositionFunc))
				{
					var pos = new Vector2(this.GameObject.WorldPosition.X, this.GameObject.WorldPosition.Z);
					// A worker stranded inside a built building's footprint is snapped to that
					// building's perimeter. Traps and salvageable resources are skipped.
					var building = this.Scene.EnumerateActiveComponents<BuildingComponent>().FirstOrDefault(x => x.IsBuilt && x.BuildingType != BuildingComponent.Category.Trap && x.GetComponent<SalvageableResourceComponent>() == null && x.Area.Contains(pos));

					if (building != null)
					{
						var newPos = building.NearestPointOnPerimeterFrom(this.GameObject.WorldPosition);
						this.agent.SetPosition(newPos);
					}
				}

				// Try to reset target pos only if we were walking
				if (isWalking)
				{
					// The old target is kept if it is still standable; otherwise a new one is
					// picked.
					if (this.pathfinder.IsPositionValid(targetPos, validPositionFunc))
						this.agent.Target = targetPos;
					else
						this.Move();
				}
			}
		}


		#endregion

		public void Move()
		{
			// Working pauses use the animation play times instead of the wander delays.
			if (this.buildingToUpgrade != null)
				this.changePosTimer = this.random.Next(this.WorkingMinAnimPlayTime*1000, this.WorkingMaxAnimPlayTime*1000) / 1000.0f; // min-max
			else
				this.changePosTimer = this.random.Next(this.ChangePosDelayMin*1000, this.ChangePosDelayMax*1000) / 1000.0f; // min-max

			var nextPos = this.GetNextPosition();
			// Setting the current position as target is skipped, which leaves the agent idle.
			if (nextPos != this.GameObject.WorldPosition)
				this.agent.Target = nextPos;

			if (StayAroundBuilding != null)
				this.buildingLastPosition = this.StayAroundBuilding.GameObject.WorldPosition;
		}

		public void TeleportToNextPosition()
		{
			var nextPos = GetNextPosition();

			this.agent.SetPosition(nextPos);
			this.GameObject.WorldPosition = nextPos;

			// Immediately after a teleport, about a quarter of workers move at once and the rest
			// wait a random part of ChangePosDelayMax, so spawned groups do not move in step.
			this.changePosTimer = random.Next(100) < 25 ? 0 : (float)random.NextDouble() * ChangePosDelayMax;

			SetAlpha(1.0f);
		}

		public void Build(BuildingComponent toBuild)
		{
			// Targets lie on the first half of the perimeter only, matching the 0.5 scale
			// GetNextPosition uses while upgrading.
			this.agent.Target = toBuild.LerpPerimeter(0.5f * (float) random.NextDouble());
			this.buildingToUpgrade = toBuild;
		}

        /// <summary>
        /// Stop the worker from building the component we assigned to
        /// normally used when ForceSpawn invoked by the WorkerBuildingComponent
        /// </summary>
		public void StopBuilding()
		{
			this.buildingToUpgrade = null;
			this.Move();
		}

		public void HideInto(BuildingComponent building, Action onHide)
		{
			this.buildingToUpgrade = null;

			this.hideIntoBuilding = building;
			
			agent.CostFunc = hideIntoFunc;
			// Aims at a point behind the building's centre, one tile short of the back half-depth,
			// scaled by tile size.
			this.agent.Target = building.GameObject.WorldPosition + Vector3.Back * (building.Size.Y / 2.0f - 1) * pathfinder.TileSize * 2.0f;
			this.agent.Speed = AttackedRunSpeed;

			onHidden = onHide;
		}

		public void StopMoving()
		{
			this.buildingToUpgrade = null;
			this.hideIntoBuilding = null;

			this.agent.ResetTarget();

			this.onHidden = null;

			// Stopped is never cleared here, so the worker stays idle in OnUpdate from then on.
			this.stopped = true;
		}

		/// <summary>
		/// Priority: the home building, then the upgrade target with no wander distance, then any
		/// built, targetable generic, prop or statue building. With none of these, the current
		/// position is returned.
		/// </summary>
		private Vector3 GetNextPosition()
		{
			List<BuildingComponent> buildings = new List<BuildingComponent>();
			float maxDist = 0;
			if (this.StayAroundBuilding != null)
			{
				buildings.Add(this.StayAroundBuilding);
				maxDist = MaxDistFromBuilding;
			}
			else if (this.buildingToUpgrade != null)
			{
				buildings.Add(this.buildingToUpgrade);
				maxDist = 0;
			}
			else
			{
				buildings.AddRange(this.Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt &&
					(x.BuildingType == BuildingComponent.Category.Generic 
						|| x.BuildingType == BuildingComponent.Category.Prop 
						|| x.BuildingType == BuildingComponent.Category.Statue)
						&& x.Targetable));
				maxDist = MaxDistFromBuilding;
			}
			if (buildings.Count == 0)
				return this.GameObject.WorldPosition;
			// Get a random building
			var building = buildings[this.random.Next(0, buildings.Count)];
			var possiblePositions = new List<Vector3>(3);
			// Sample N points
			const int positionsToTest = 3;
			for (int i = 0; i < positionsToTest; ++i)
			{
				// Direction to a random perimeter point, pushed outward by up to maxDist.
				Vector3 direction = building.LerpPerimeter((float)random.NextDouble() * (this.buildingToUpgrade != null ? 0.5f : 1f)) - building.GameObject.WorldPosition;
				float dist = direction.Length;
				float newDistance = dist + maxDist * (float) random.NextDouble();

				// Point should be within max distance
				var nextPos = building.GameObject.WorldPosition + newDistance * direction.GetNormalized();

				// This point should be reachable, and be more than/equal to the distance radius away from the building
				if (this.pathfinder.IsPositionValid(nextPos, validPositionFunc) &&
					 (this.StayAroundBuilding == null ||
					  this.pathfinder.IsReachable(building.LerpPerimeter(0), nextPos, validPositionFunc, float.MaxValue)))
				{
					// A wanderer takes the first valid sample; an upgrader gathers all three and
					// picks the least crowded one.
					if (this.buildingToUpgrade != null)
						possiblePositions.Add(nextPos);
					else
						return nextPos;
				}
			}

			// Finds the position with the least amount of other peasants around it,
			// if we find none, then give a point on the building perimeter
			var finalRes = possiblePositions.Count == 0 ? building.LerpPerimeter((float)random.NextDouble()) : possiblePositions.MaxByOrDefault(x =>
			{
				// The nearest other peasant is found; with no others, the default is this worker
				// itself, which still gives a distance.
				var other = population.AllPeasants.Where(p => p != this.GameObject)
				  .MinByOrDefault(p => p.WorldPosition.DistanceSq(x)) ?? this.GameObject;

				return other.WorldPosition.DistanceSq(x);
			});

			return finalRes;
		}

		public void Kill()
		{
            this.IsAlive = false;
			if (DeathVfx != null)
				this.Scene.Root.AddGameObject(DeathVfx, this.GameObject.WorldPosition, options: CreateOptions.InstantiateAll);

			this.GameObject.Destroy();
		}

		void UpdateAlpha(float dt)
		{
			if (currentAlpha == targetAlpha)
				return;

			// Alpha moves linearly and reaches its target over FadeDuration: 0.2 s for a full
			// fade.
			var newAlpha = GameMath.Clamp01(currentAlpha + GameMath.Sign(targetAlpha - currentAlpha) * dt / FadeDuration);
			SetAlpha(newAlpha);
		}

		void SetAlpha(float value)
		{
			if (currentAlpha == value)
				return;

			foreach (var mesh in this.fadableMeshes)
			{
				foreach (var mat in mesh.NativeMaterials)
				{
					// Materials without the parameter return ushort.MaxValue and are skipped.
					var id = mat.GetParameterID("Alpha_Mult");
					if (id != ushort.MaxValue)
						mat.SetParameterValue(id, value);
				}
			}

			currentAlpha = value;
		}
	}
}
