/*
 * Keeps a building's quota of workers filled during the build phase. OnStart caches the
 * pathfinder, building, upgrade and placement components and, if spawning is already allowed,
 * fills every empty slot at once. After that, OnUpdate adds one worker per SpawnDelay while the
 * count stays below NumWorkersToSpawn. Starting an upgrade destroys all workers; cancelling or
 * completing one destroys them and zeroes the timer so refilling starts on the next update.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	/// <summary>
	/// This building should spawn x amount of peasants that will work for it
	/// </summary>
    [ComponentAttribute("Game Specific/Buildings/Worker Spawner", false)]
	class WorkerSpawnerComponent : Component
	{
        /// <summary>
        /// Every worker this spawner created; its count against NumWorkersToSpawn decides whether
        /// more are needed.
        /// </summary>
        List<GameObject> spawnedWorkers = new List<GameObject>(3);

        public int NumWorkersToSpawn { get; set; }
		public Template WorkerTemplate { get; set; }

        /// <summary>
        /// Spawn delay between spawning agents
        /// </summary>
		public float SpawnDelay { get; set; } = 2.0f;

        public bool MovingWorkers { get; set; } = true;
        public Vector3 StaticWorkerSpawnOffset { get; set; }
        public Quaternion StaticWorkerSpawnRotation { get; set; } = Quaternion.Identity;
        public GameObject StaticWorkerNode { get; set; }

		private float spawnTimer;
		private Vector3 spawnOffset;

		private HealthComponent health = null;
        private GamePathfindingComponent pathfinder;
		private BuildingComponent building;
		private UpgradeComponent upgrade;
		private BuildingPlacementComponent buildingPlacement;
        
        public WorkerSpawnerComponent()
		{
			NumWorkersToSpawn = 2;
		}
		
        #region Overrides
        /// <summary>
        /// Overridden OnStart
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

			var gamePlay = this.Scene.GetGameplay();

			pathfinder = gamePlay.GetComponent<GamePathfindingComponent>();
			health = GetComponent<HealthComponent>();

			upgrade = GetComponent<UpgradeComponent>();
			if (upgrade != null)
			{
				upgrade.UpgradeStarted += UpgradeStarted;
				upgrade.UpgradeCancelled += UpgradeCancelled;
				upgrade.UpgradeCompleted += UpgradeCompleted;
			}

			PlacementGridComponent gridComponent = gamePlay.GetComponent<PlacementGridComponent>();
			this.building = GetComponent<BuildingComponent>();
			this.buildingPlacement = GetComponent<BuildingPlacementComponent>();
			// Moving workers appear at the building's +Z edge, pulled in by half a pathfinding
			// tile; e.g. grid tile 4, Size.Y 6 and path tile 2 give 4*6/2 - 1 = 11.
			if (MovingWorkers)
				spawnOffset = new Vector3(0, 0, gridComponent.TileSize * building.Size.Y / 2.0f - pathfinder.TileSize / 2.0f);
			else
				spawnOffset = StaticWorkerSpawnOffset;

			// Starting the timer full makes OnUpdate wait one SpawnDelay before its first gradual
			// spawn.
			this.spawnTimer = SpawnDelay; 
        
			if (this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build
				&& this.CanSpawn)
			{
				SpawnAllWorkers();
			}
		}

		public override void OnStop()
		{
            base.OnStop();

			if (upgrade != null)
			{
				upgrade.UpgradeStarted -= UpgradeStarted;
				upgrade.UpgradeCancelled -= UpgradeCancelled;
				upgrade.UpgradeCompleted -= UpgradeCompleted;
			}

			ClearWorkers();
		}
        
		public override void OnUpdate()
		{
			base.OnUpdate();
			// The decrement sits inside the && chain, so the timer only runs while below quota and
			// CanSpawn holds; otherwise it pauses.
			if (this.spawnedWorkers.Count < this.NumWorkersToSpawn && this.CanSpawn && (this.spawnTimer -= this.Scene.DeltaTime.Seconds) <= 0)
			{
				this.spawnTimer = SpawnDelay;
                this.SpawnWorker(true);
			}
		}

		void UpgradeStarted(object sender, UpgradeEventArgs args)
		{
			ClearWorkers();
		}

		void UpgradeCancelled(object sender, UpgradeEventArgs e)
		{
			ForceSpawn();
		}

		void UpgradeCompleted(object sender, UpgradeCompletedEventArgs e)
		{
			ForceSpawn();
		}

        #endregion

		/// <summary>
		/// Goes through all empty worker slots
		/// and spawns a worker in it
		/// </summary>
		private void SpawnAllWorkers()
		{
			for (var i = this.spawnedWorkers.Count; i < NumWorkersToSpawn; i++)
            {
                // Moving workers are teleported to a sampled position; static ones take the
                // atEntrance branch, which calls StopMoving.
                this.SpawnWorker(!MovingWorkers);
			}
		}

		/// <summary>
		/// Spawns a worker at a specified position
		/// </summary>
		/// <param name="atEntrance">If the worker should be spawned at the building entrance, else teleport to valid position</param>
		private void SpawnWorker(bool atEntrance)
		{
			if (this.WorkerTemplate != null)
			{
				var parent = MovingWorkers ? Scene.Root : StaticWorkerNode;
				var rot = MovingWorkers ? Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, this.spawnOffset, Vector3.Up), Vector3.Up) : StaticWorkerSpawnRotation;
				// Component creation is delayed so MovingWorker can be set before FinishCreate,
				// because WorkerComponent.OnStart reads it to choose the cost function and walk
				// speed.
				var toAdd = parent.AddGameObject(this.WorkerTemplate, this.GameObject.WorldPosition + this.spawnOffset, rot, options: CreateOptions.DelayComponentCreate);
 
				toAdd?.SetFlag(GameObject.FlagsType.CanSave, false);

				toAdd.GetComponent<WorkerComponent>().MovingWorker = MovingWorkers;
				toAdd.FinishCreate();
				
				spawnedWorkers.Add(toAdd);
				var workerCmp = toAdd.GetComponent<WorkerComponent>();
                // Makes the worker's GetNextPosition sample points around this building, including
                // for the Move call just below.
                workerCmp.StayAroundBuilding = this.building;

				if (atEntrance)
				{
					if (this.MovingWorkers) workerCmp.Move(); else workerCmp.StopMoving();
                }
				else
				{
					workerCmp.TeleportToNextPosition();
				}
			}
		}

		private void ClearWorkers()
		{
			foreach (var worker in spawnedWorkers)
                worker.Destroy();

            this.spawnedWorkers.Clear();

			this.spawnTimer = SpawnDelay;
		}

		public void ForceSpawn()
		{
			ClearWorkers();
			// With the timer at zero, the next OnUpdate spawns one worker at once if CanSpawn
			// holds, then one per SpawnDelay.
			this.spawnTimer = 0.0f;
		}

        private bool CanSpawn
		{
            // Spawning needs an enabled, built, undestroyed building that is neither upgrading nor
            // being moved, during the build phase.
            get { return this.Enabled && this.building.IsBuilt && !this.building.IsDestroyed
                    && (this.upgrade == null || !this.upgrade.Upgrading) 
                    && !buildingPlacement.IsMoving
				    && this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build; }
		}

        public void BuildingIsMoving(bool moving)
        {
            // Only static workers are hidden while the building moves; moving workers keep
            // walking.
            if (spawnedWorkers != null && !MovingWorkers)
            {
                foreach (var worker in spawnedWorkers)
                {
                    worker.Enabled = !moving;
                }
            }
        }
    }
}
