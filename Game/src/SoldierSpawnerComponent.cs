/*
 * Spawns and looks after a capped group of defending soldiers for a building. Battle phase events
 * from the attack phase component switch spawning on and off. While spawning is on,
 * OnConstantUpdate runs a check timer that works out how many soldiers are missing, then releases
 * them one at a time on a second timer; the speed modifier stack scales both timers. Each soldier
 * is kept in spawnedUnits with its mission flag and optional ordered position, and death and
 * arrival events unhook it and clear the feedback objects. In PVP duels an RPC sends the soldiers
 * to a chosen point within OuterRange, and attack power-ups are copied onto every tracked soldier.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode]
    [Component("Game Specific/Buildings/SoldierSpawner")]
    class SoldierSpawnerComponent : Component, ISlowDown, IOutpostWatch, IPowerable, IOuterRange
    {
        /// <summary>
        /// Pairs a spawned soldier with whether it has been sent walking to a patrol point and,
        /// after an order, the wait position near the commanded point that it patrols to.
        /// </summary>
        protected class UnitAndState
        {
            public SoldierComponent Unit { get; set; }
            public bool OnAMission { get; set; }
            public Vector3? forcedPosition { get; set; }
        }

        /// <summary>
        /// Soldiers currently owned by this spawner. Its Count against MaxActiveUnits decides how
        /// many more to spawn, and entries leave only through OnSoldierDeath or ClearSoldiers.
        /// </summary>
        protected List<UnitAndState> spawnedUnits = new List<UnitAndState>(32);

        public Template SpawnedTroop { get; set; }
        /// <summary>
        /// Seconds between soldiers within one wave; spawnTimer is reset to this after each spawn.
        /// </summary>
        public float SpawnUnitDelay { get; set; }
        /// <summary>
        /// Seconds between checks that top the group up to MaxActiveUnits; PVPSpawnCheckDelay
        /// replaces it while the attack phase reports a PVP duel.
        /// </summary>
        [DisplayableParameter("SpawnInterval")]
        public float SpawnCheckDelay { get; set; }
        public float PVPSpawnCheckDelay { get; set; }
        /// <summary>
        /// Commanded point kept when an order arrives with no soldiers alive, so the next spawned
        /// soldiers get wait positions near it. It is cleared when a wave ends and when the duel
        /// deploy phase starts.
        /// </summary>
        protected Vector3? forcedGoToPosition;
        [DisplayableParameter("UnitCapacity")]
        public int MaxActiveUnits { get; set; }
        [DisplayableParameter("TroopType")]
        public string SpawnedTroopName { get; set; }
        /// <summary>
        /// Written onto each spawned soldier's troop upgrade level, but only when both the soldier
        /// and this building have upgrade components.
        /// </summary>
        public int SpawnedTroopLevelOverride { get; set; }
        /// <summary>
        /// Local offset from the building's position to the spawn point; OnStart computes it from
        /// the building and tile sizes.
        /// </summary>
        protected Vector3 SpawnOffset { get; set; }
        /// <summary>
        /// Largest random distance of a wait position from the building, on top of the spawn offset
        /// length.
        /// </summary>
        public float MaxWaitDistance { get; set; }
        [PrePoolAttack(1, 4)]
        public Template SpawnFeedbackTemplate { get; set; }
        /// <summary>
        /// Seconds before the check timer runs out at which the spawn feedback effect appears.
        /// </summary>
        public float SpawnFeedbackBuffer { get; set; }
        /// <summary>
        /// Seconds after a wave's last spawn before the spawn feedback effect is ended.
        /// </summary>
        public float SpawnFeedbackDelay { get; set; }
        public float OutpostWatchRange { get; set; }

        /// <summary>
        /// Counts down between soldiers of a wave.
        /// </summary>
        ConstantTime spawnTimer;
        /// <summary>
        /// Counts down to the next check; when it reaches zero the number of missing soldiers is
        /// computed.
        /// </summary>
        ConstantTime spawnCheckTimer;
        /// <summary>
        /// Soldiers still to spawn in the current wave.
        /// </summary>
        int numToSpawn;
        /// <summary>
        /// True only between a battle phase start and its results phase, and only if the troop
        /// template is set and the building is built and not upgrading.
        /// </summary>
        bool isActive;
        
        private bool _isDefensive = true;

        [DoNotSerialize, Browsable(false)]
        public bool IsDefensive 
        {
            get
            {
                return _isDefensive;
            }
            set
            {
                // Pushes the new stance to every living soldier; soldiers spawned later copy it in
                // SpawnUnit.
                foreach (var unit in spawnedUnits)
                {
                    unit.Unit.IsDefensive = value;
                }

                _isDefensive = value;
            }
        }

        public virtual bool CanBeControlled { get { return true; } }

        [DisplayableParameter("CommandRange")]
        public float OuterRange { get; set; }

        /// <summary>
        /// Cost function built once from fixed arguments and used by RandomWaitPosition for both
        /// the validity and the reachability checks.
        /// </summary>
        Func<int, int> soldierCostFunc = GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, -1);
        protected HealthComponent health;
        protected AttackPhaseComponent attackPhase;
        ObjectTrackerComponent objectTracker;
        GamePathfindingComponent pathfinder;
        BuildingComponent building;
        /// <summary>
        /// This class never assigns these two feedback objects; it only destroys or ends them on
        /// building death and when a soldier reaches its destination.
        /// </summary>
        public CommandArrowComponent defenderSpawnCommandArrow;
        public GameObject defenderSpawnMoveFeedback;
        UpgradeComponent upgrade;
        GameObject spawnFeedbackObject;
        GameObject loadingFeedback;
        /// <summary>
        /// Adds up frame time after a wave has finished, until it passes SpawnFeedbackDelay.
        /// </summary>
        Time destroyFeedbackTimer;
        /// <summary>
        /// Set by every spawn and cleared when a new spawn feedback appears, so that feedback ends
        /// only after at least one soldier has spawned since it appeared.
        /// </summary>
        protected bool spawnedUnit;

        [DoNotSerialize]
        public SpeedModifierStack SpeedModifierStack { get; private set; }
        [DoNotSerialize]
        public ModifierStack<AttackModifier> AttackModifiers { get; private set; }

        /// <summary>
        /// Radius of the random spots that soldiers spread over around a commanded point.
        /// </summary>
        public float WaitDistanceForOrderedPosition { get; set; }
        /// <summary>
        /// Lazy projection over the live list, so each enumeration reflects the current soldiers.
        /// </summary>
        public IEnumerable<SoldierComponent> SpawnedUnits { get { return spawnedUnits.Select(x => x.Unit); } }

        public SoldierSpawnerComponent()
        {
            // Delays are in seconds and ranges in world units, matching how OnConstantUpdate and
            // the distance checks use them.
            SpawnUnitDelay = 2.0f;
            SpawnCheckDelay = 30.0f;
            PVPSpawnCheckDelay = 10.0f;
            MaxActiveUnits = 6;
            MaxWaitDistance = 25.0f;
            SpawnFeedbackBuffer = 1.5f;
            SpawnFeedbackDelay = 1.5f;
            OutpostWatchRange = 60.0f;
            SpeedModifierStack = new SpeedModifierStack();
            AttackModifiers = new ModifierStack<AttackModifier>();
            SpawnedTroopLevelOverride = 1;
            OuterRange = 50.0f;
            WaitDistanceForOrderedPosition = 25.0f;
        }

        protected override void OnCreate()
        {
            base.OnCreate();

            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();

            upgrade = GetComponent<UpgradeComponent>();

            GameObject gameplay = Scene.GetGameplay();
            objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            pathfinder = gameplay.GetComponent<GamePathfindingComponent>();
            attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
            // Subscribed here and removed in OnStop; attackPhase must be fetched first.
            attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
            health = GetComponent<HealthComponent>();
            PlacementGridComponent grid = gameplay.GetComponent<PlacementGridComponent>();
            // Pushes the spawn point along +Z by half the building's depth, minus half a
            // pathfinding tile. Example: placement tile 4, building Size.Y 3, pathfinding tile 1
            // gives 4*3/2 - 1/2 = 5.5.
            SpawnOffset = new Vector3(0, 0, grid.TileSize * GetComponent<BuildingComponent>().Size.Y / 2 - pathfinder.TileSize / 2);
            building = GetComponent<BuildingComponent>();

            upgrade = GetComponent<UpgradeComponent>();
            
            health.OnDeathEvent += health_OnDeathEvent;
        }

        /// <summary>
        /// Removes this spawner's feedback objects when the building dies. Soldiers are left alive,
        /// and spawning stops because OnConstantUpdate requires health.Alive.
        /// </summary>
        protected virtual void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            // kill those feedback
            if(spawnFeedbackObject != null)
            {
                spawnFeedbackObject.Destroy();
                spawnFeedbackObject = null;
            }
            if (defenderSpawnCommandArrow != null)
            {
                defenderSpawnCommandArrow.GameObject.Destroy();
                defenderSpawnCommandArrow = null;
            }
            if (defenderSpawnMoveFeedback != null)
            {
                defenderSpawnMoveFeedback.Destroy();
                defenderSpawnMoveFeedback = null;
            }
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            //if already in attack phase (eg: army camps upgrade), start army camp, unless we are in beginning of a duel! In that case never start army camp!
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack && 
                health.Alive && 
                building.IsBuilt && 
                (upgrade == null || !upgrade.Upgrading) && 
                SpawnedTroop != null &&
                attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelBattle)
            {
                // Fills the group at once with soldiers teleported to wait positions. isActive
                // stays false here, so timed respawning waits for the next battle phase change.
                SpawnAll();
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
            health.OnDeathEvent -= health_OnDeathEvent;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Everything below is visual feedback only; the spawning logic in OnConstantUpdate
            // still runs headless.
            if (Scene.Headless)
            {
                return;
            }

            // The feedback shows once the check timer is within SpawnFeedbackBuffer seconds of
            // running out and the group is not full. Example: a buffer of 1.5 and 1.2 seconds left
            // shows it.
            if (isActive && 
                health.Alive && 
                spawnFeedbackObject == null && 
                SpawnFeedbackTemplate != null &&
                spawnCheckTimer.Seconds - SpawnFeedbackBuffer <= 0 
                && MaxActiveUnits > spawnedUnits.Count)
            {
                spawnFeedbackObject = Scene.Root.AddGameObject(SpawnFeedbackTemplate, GameObject.WorldPosition, null, null, CreateOptions.ForcePooled, null);
                spawnedUnit = false;
            }

            // The timer only advances when the earlier conditions hold, because && short-circuits.
            // It therefore starts counting after the wave has finished spawning.
            if (spawnFeedbackObject != null && spawnedUnit && numToSpawn == 0  && (destroyFeedbackTimer += Scene.DeltaTime).Seconds > SpawnFeedbackDelay)
            {
                // An effect with an end trigger is allowed to play out; otherwise it is destroyed
                // at once.
                var vfxEndTrigger = spawnFeedbackObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vfxEndTrigger != null)
                {
                    vfxEndTrigger.TriggerEnd();
                }
                else
                {
                    spawnFeedbackObject.Destroy();
                }

                spawnFeedbackObject = null;
                destroyFeedbackTimer = Time.Zero;
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // Modifier stacks tick every constant step, even while inactive, so timed modifiers
            // still expire.
            SpeedModifierStack.Update(Scene.ConstantDeltaTime);
            AttackModifiers.Update(Scene.ConstantDeltaTime);

            if (isActive && 
                health.Alive && 
                (upgrade == null || !upgrade.Upgrading))
            {
                MoveUnits();

                // The stack value scales the countdown rate. A value of 0.5 halves it, so a 30
                // second check takes 60 seconds.
                spawnCheckTimer -= Scene.ConstantDeltaTime * SpeedModifierStack.Value;
            
                if (spawnCheckTimer <= ConstantTime.Zero)
                {
                    // Example: a cap of 6 with 4 alive starts a wave of 2. If the list is at or
                    // above the cap, the result is zero or less and nothing spawns.
                    numToSpawn = MaxActiveUnits - spawnedUnits.Count;

                    spawnCheckTimer = ConstantTime.FromSeconds(attackPhase.IsPVPDuel ? PVPSpawnCheckDelay : SpawnCheckDelay);
                }

                if (numToSpawn > 0)
                {
                    spawnTimer -= Scene.ConstantDeltaTime * SpeedModifierStack.Value;

                    if (spawnTimer <= ConstantTime.Zero)
                    {
                        SpawnUnit(false);
                        spawnTimer = ConstantTime.FromSeconds(SpawnUnitDelay);
                        --numToSpawn;
                    }

                    // The wave is done. If soldiers died during it, the check interval restarts
                    // from this moment, so replacements wait a full interval.
                    if (numToSpawn == 0)
                    {
                        if (spawnedUnits.Count < MaxActiveUnits)
                        {
                            spawnCheckTimer = ConstantTime.FromSeconds(attackPhase.IsPVPDuel ? PVPSpawnCheckDelay : SpawnCheckDelay);
                        }

                        // Only the wave that follows an order uses the stored point.
                        forcedGoToPosition = null;
                    }
                }
            }
        }

        /// <summary>
        /// Any soldier that is not attacking, not on a mission and farther from the building than
        /// its WalkingRange is sent to a fresh random wait spot. Ordered positions are ignored
        /// here.
        /// </summary>
        protected virtual void MoveUnits()
        {
            foreach (UnitAndState unit in spawnedUnits)
            {
                if (!unit.Unit.Attacking && !unit.OnAMission && Vector3.Distance(GameObject.WorldPosition, unit.Unit.GameObject.WorldPosition) > unit.Unit.WalkingRange)
                {
                    //We want a spread. Every time we receive a new destination we get a random one near our building, thus preserving our formation position instead of walking when "Go To Building" is called.
                    SendUnitOnPatrol(unit, false);
                }
            }
        }

        void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            if (newPhase == AttackPhaseComponent.BattlePhase.Battle || newPhase == AttackPhaseComponent.BattlePhase.DuelBattle)
            {
                if( newPhase == AttackPhaseComponent.BattlePhase.DuelBattle)
                {
                    //No delay for spawning at first duel battle.
                    SpawnAll();
                }
                
                // A check timer of zero makes the next active constant tick compute a full wave at
                // once. Starting spawnTimer at SpawnUnitDelay delays the first soldier of that
                // wave.
                spawnTimer = ConstantTime.FromSeconds(SpawnUnitDelay);
                isActive = SpawnedTroop != null && building.IsBuilt && (upgrade == null || !upgrade.Upgrading);
                spawnCheckTimer = ConstantTime.Zero;
            }
            else if (newPhase == AttackPhaseComponent.BattlePhase.Results || newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
            {
                isActive = false;
            }
            else if (newPhase == AttackPhaseComponent.BattlePhase.DuelDeploy)
            {
                // A new duel deploy discards any order stored from before.
                forcedGoToPosition = null;
            }
        }

        /// <summary>
        /// Unregisters each soldier from the tracker and unhooks both handlers before destroying
        /// it, then empties the list in one call.
        /// </summary>
        public void ClearSoldiers()
        {
            for (int i = (spawnedUnits.Count - 1); i >= 0; --i)
            {
                objectTracker.UnregisterDefendingSoldier(spawnedUnits[i].Unit.GameObject);

                spawnedUnits[i].Unit.GetComponent<HealthComponent>().OnDeathEvent -= OnSoldierDeath;
                spawnedUnits[i].Unit.DestinationReached -= OnSoldierReachedDestination;
                spawnedUnits[i].Unit.GameObject.Destroy();
            }

            spawnedUnits.Clear();
        }
        
        /// <summary>
        /// Picks a spot at distance*random + offset length from centerPosition. Example: 25*0.4 +
        /// 5.5 = 15.5. The direction points toward the average attacker position, turned by a
        /// random angle.
        /// </summary>
        protected Vector3 RandomWaitPosition(Vector3 centerPosition, float distance, Vector3 offset = default(Vector3))
        {
            float offsetLength = offset.Length;
            float localDistance = distance * (float)Scene.Commander.Random.NextDouble() + offsetLength;
            Vector3 normalized = (objectTracker.GetAverageAttackersPosition() - GameObject.WorldPosition).GetNormalized();

            // Up to three tries. A try is accepted only if the spot is walkable and can be reached
            // from centerPosition+offset within a path limit of 2.5 times distance, for example
            // 62.5 when distance is 25.
            for (int i = 0; i < 3; ++i)
            {
                // The random angle lies in [-90, 90) degrees around the up axis, so spots stay on
                // the half facing the attackers.
                Vector3 normalDir = Quaternion.FromAngleAxis(Angle.FromDegrees(((float)Scene.Commander.Random.NextDouble() - 0.5f) * 180.0f), Vector3.Up) * normalized;
                Vector3 waitPos = centerPosition + localDistance * normalDir;

                if (pathfinder.IsPositionValid(waitPos, soldierCostFunc) &&
                    pathfinder.IsReachable( centerPosition + offset, waitPos, soldierCostFunc, distance * 2.5f ) ) // the factor imposes that even the worst case scenario is still inside the perimeter (so anything inside perimeter is reachable)
                {
                    return waitPos;
                }
            }

            // fallback to perimeter but with big random chance
            if (centerPosition == GameObject.WorldPosition)
            {
                // fallback to perimeter or on top of the building
                return GetComponent<BuildingComponent>().LerpPerimeter((float)Scene.Commander.Random.NextDouble());
            }
            else
            {
                // An ordered point falls back to itself when all three tries fail.
                return centerPosition;
            }
        }
        
        /// <summary>
        /// The soldier's forced position is used only when usedForcedPosition is true and the
        /// soldier has one. Otherwise a random spot near the building is chosen.
        /// </summary>
        protected void SendUnitOnPatrol(UnitAndState unit, bool usedForcedPosition = true)
        {
            var pos = !usedForcedPosition || !unit.forcedPosition.HasValue
                ? RandomWaitPosition(GameObject.WorldPosition, MaxWaitDistance, SpawnOffset)
                : unit.forcedPosition.Value;
            var reachedPos = pos;

            unit.Unit.PatrolTo(reachedPos);
            unit.OnAMission = true;

            // Removing the handler before adding it keeps a single subscription when a soldier is
            // sent out again before it arrives.
            unit.Unit.DestinationReached -= OnSoldierReachedDestination;
            unit.Unit.DestinationReached += OnSoldierReachedDestination;
        }

        public void ForceSpawn()
        {
            // The next active constant tick recomputes the wave without waiting for the interval.
            spawnCheckTimer = ConstantTime.Zero;
        }

        void SpawnAll()
        {
            // The loop spawns every missing soldier in one call, bypassing spawnTimer.
            numToSpawn = MaxActiveUnits - spawnedUnits.Count;
            for (int i = 0; i < numToSpawn; ++i)
            {
                SpawnUnit(true);
            }
        }

        protected virtual void SpawnUnit(bool teleportToWaitPosition)
        {
            // Turns the soldier from the front axis toward the spawn offset direction, so it faces
            // outward from the building.
            Quaternion rotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, SpawnOffset, Vector3.Up), Vector3.Up);
            // Creation is suspended so that stance and outpost watch are set before FinishCreate
            // completes the object.
            GameObject unit = Scene.Root.AddGameObject(SpawnedTroop, GameObject.WorldPosition + SpawnOffset, rotation, null, CreateOptions.SuspendCreate, null);

            unit.GetComponent<HealthComponent>().OnDeathEvent += OnSoldierDeath;

            SoldierComponent soldier = unit.GetComponent<SoldierComponent>();
            soldier.IsDefensive = IsDefensive;
            soldier.OutpostWatch = this;

            unit.FinishCreate();
            
            TroopsUpgradeComponent troopsUpgradeComponent = unit.GetComponent<TroopsUpgradeComponent>();
            if (troopsUpgradeComponent != null && upgrade != null)
            {
				// Applied after FinishCreate.
				troopsUpgradeComponent.Level = SpawnedTroopLevelOverride;
            }

            // Each soldier gets its own random spot around the stored order, so a group spreads
            // out rather than stacking.
            UnitAndState unitAndState = new UnitAndState { Unit = soldier, OnAMission = false, forcedPosition = forcedGoToPosition.HasValue ? RandomWaitPosition( forcedGoToPosition.Value, WaitDistanceForOrderedPosition ) : default(Vector3?) };
            spawnedUnits.Add(unitAndState);

            // Copies the spawner's current attack modifiers with their durations, so new soldiers
            // match the earlier power-ups.
            foreach (var mod in AttackModifiers.Modifiers)
            {
                soldier.AttackModifiers.AddModifier(mod.Type, mod.Value, mod.Duration);
            }

            if (teleportToWaitPosition)
            {
                var waitPos = RandomWaitPosition(GameObject.WorldPosition, MaxWaitDistance, SpawnOffset);
                // The object and its pathfinding agent are both moved, so the agent does not keep
                // the spawn point. GoTo then settles the soldier at the new spot.
                soldier.GameObject.WorldPosition = waitPos;
                PathfindingAgentComponent pathfinder = soldier.GetComponent<PathfindingAgentComponent>();
                if (pathfinder != null)
                {
                    pathfinder.SetPosition(waitPos);
                }

                soldier.GoTo(waitPos, false);
            }
            else
            {
                SendUnitOnPatrol(unitAndState);
            }

            spawnedUnit = true;
        }

        /// <summary>
        /// The dead soldier is still in the list, so Count equal to the cap means the group was
        /// full. Example: a cap of 6 with 6 listed restarts the check at the full non-PVP
        /// SpawnCheckDelay. Unhooking happens before the entries for that soldier are removed.
        /// </summary>
        protected void OnSoldierDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            // when new units can spawn again, reset the time spawn check
            if (spawnedUnits.Count == MaxActiveUnits)
            {
                spawnCheckTimer = ConstantTime.FromSeconds(SpawnCheckDelay);
            }

            args.DeadGo.GetComponent<HealthComponent>().OnDeathEvent -= OnSoldierDeath;
            args.DeadGo.GetComponent<SoldierComponent>().DestinationReached -= OnSoldierReachedDestination;
            spawnedUnits.RemoveAll(x => x.Unit == args.DeadGo.GetComponent<SoldierComponent>());
        }

        /// <summary>
        /// The first soldier to arrive removes the command arrow and ends the move feedback. Each
        /// soldier unhooks itself on arrival.
        /// </summary>
        void OnSoldierReachedDestination(object sender, EventArgs e)
        {
            var soldier = sender as SoldierComponent;
            soldier.DestinationReached -= OnSoldierReachedDestination;

            if (defenderSpawnCommandArrow != null)
            {
                defenderSpawnCommandArrow.GameObject.Destroy();
                defenderSpawnCommandArrow = null;
            }

            //Stop spawn feedback.
            if (defenderSpawnMoveFeedback != null)
            {
                var vfxEndTrigger = defenderSpawnMoveFeedback.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vfxEndTrigger != null)
                {
                    vfxEndTrigger.TriggerEnd();
                }
                else
                {
                    defenderSpawnMoveFeedback.Destroy();
                }
                defenderSpawnMoveFeedback = null;
            }

        }

        /// <summary>
        /// Returns the red table only for defensive soldiers in the attack phase, and the blue
        /// table in every other case.
        /// </summary>
        string GetSoldierColorTable(PhaseComponent.Phase phase, bool isDefensive)
        {
            if (phase == PhaseComponent.Phase.Attack && isDefensive)
            {
                return "3d/Textures/ColorTables/Red.tga";
            }

            return "3d/Textures/ColorTables/Blue.tga";
        }

        public virtual void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
        {
            // The stack scales both spawn timers in OnConstantUpdate.
            SpeedModifierStack.AddModifier(type, speed, duration);
        }

        public virtual void EndSlowDown(SpeedModifier type, float speed)
        {
            SpeedModifierStack.RemoveModifier(type, speed);
        }

        public bool Powerable { get { return true; } }
        /// <summary>
        /// Added to the spawner's stack with no duration, so later spawns inherit it, and to every
        /// current soldier.
        /// </summary>
        public void PowerUp(AttackModifier type, float powerUpValue)
        {
            AttackModifiers.AddModifier(type, powerUpValue);

            foreach (var soldier in SpawnedUnits)
            {
                soldier.AttackModifiers.AddModifier(type, powerUpValue);
            }
        }
        public void PowerDown(AttackModifier type, float powerUpValue)
        {
            AttackModifiers.RemoveModifier(type, powerUpValue);

            foreach (var soldier in SpawnedUnits)
            {
                soldier.AttackModifiers.RemoveModifier(type, powerUpValue);
            }
        }

        /// <summary>
        /// Returns null while the building is dead. Otherwise it asks the tracker for soldiers of
        /// the given stance around the observer, bounded by OutpostWatchRange from this building
        /// and excluding unattackable or unreachable ones.
        /// </summary>
        public GameObject GetClosestAround(Vector3 observerPosition, bool defensive)
        {
			if (health.Alive) {
				return objectTracker.GetClosestSoldiersFromAroundPosition (defensive, observerPosition, GameObject.WorldPosition, OutpostWatchRange, ObjectTrackerComponent.NotAttackableFilters | ObjectTrackerComponent.ExcludeFilter.NonReachable);
			} else {
				return null;
			}
        }

        public bool IsInRange(Vector3 position)
        {
            // The range check is inclusive: a point exactly at OutpostWatchRange counts as in
            // range.
            return GameObject.WorldPosition.Distance(position) <= OutpostWatchRange;
        }
        
        /// <summary>
        /// Does nothing when the card manager or its effect is missing. Otherwise it replaces any
        /// existing loading feedback, so at most one is held.
        /// </summary>
        private void SpawnLoadingFeedback()
        {
            var manager = Scene.GetGameplay().GetComponent<CardManagerComponent>();

            if (manager != null && manager.DefensiveCardLoadingFeedbackVFX != null)
            {
                if (loadingFeedback != null)
                {
                    loadingFeedback.Destroy();
                }

                loadingFeedback = Scene.Root.AddGameObject(manager.DefensiveCardLoadingFeedbackVFX, GameObject.WorldPosition, null, null, CreateOptions.None, null);
            }
        }
        
        /// <summary>
        /// Ends the loading effect through its trigger when it has one, otherwise destroys it, then
        /// drops the reference.
        /// </summary>
        private void UnspawnLoadingFeedback()
        {
            if (loadingFeedback != null)
            {
                var vfxEndTrigger = loadingFeedback.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vfxEndTrigger != null)
                {
                    vfxEndTrigger.TriggerEnd();
                }
                else
                {
                    loadingFeedback.Destroy();
                }

                loadingFeedback = null;
            }
        }

        [RPC]
        public bool SendTroopsToPatrolPosition(Vector3 position)
        {
            //These RPCs are not disabled on Behaviour level since they are also needed by the defense outposts... ugly... 
            if (!attackPhase.IsPVPDuel || attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelBattle && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelResults && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelDeploy && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelWaitingBattle) return false;

            //Check outer range for the building we are trying to move the command to.
            if (position.DistanceSq(GameObject.WorldPosition) > OuterRange * OuterRange) return false;

            if (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy || attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelWaitingBattle)
            {
                // A refused deploy-phase command shows the loading feedback and rejects the order.
                if ( !this.DefenderCommandDeploy( "SendTroopsToPatrolPosition", position ) ) {
                    SpawnLoadingFeedback();
                    return false;
                }
            }

            if (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelBattle || attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelResults)
            {
                if (!this.DefenderCommand("SendTroopsToPatrolPosition", position))
                {
                    SpawnLoadingFeedback();
                    return false;
                }
            }

            if (defenderSpawnCommandArrow != null)
            {
                // Briefly shows hold progress on an existing command arrow as confirmation.
                defenderSpawnCommandArrow.FakeHoldProgress(Time.FromSeconds(1.0f));
            }

            if (spawnedUnits.Count > 0)
            {
                foreach (var unit in spawnedUnits)
                {
                    // Each soldier gets its own random spot within WaitDistanceForOrderedPosition
                    // of the order and walks there at once.
                    unit.forcedPosition = RandomWaitPosition(position, WaitDistanceForOrderedPosition);
                    SendUnitOnPatrol(unit);
                }
            }
            else
            {
                // No soldiers are alive, so the order is kept and applied to the next wave.
                forcedGoToPosition = position;
            }

            // A successful order removes any loading feedback left by an earlier refusal.
            UnspawnLoadingFeedback();
            
            return true;
        }

        /// <summary>
        /// StartControl and StopControl only toggle the attack range display, when that component
        /// exists.
        /// </summary>
        public void StartControl()
        {
            AttackRangeComponent compRange = GetComponent<AttackRangeComponent>();
            if (compRange != null)
            {
                compRange.DisplayRange(true);
            }
        }

        public void StopControl()
        {
            AttackRangeComponent compRange = GetComponent<AttackRangeComponent>();
            if (compRange != null)
            {
                compRange.DisplayRange(false);
            }
        }
    }
}
