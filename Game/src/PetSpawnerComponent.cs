/*
 * Spawns pet units for an outpost spawner, handling pets flagged as static defenses differently
 * from roaming ones. SpawnUnit creates a pet, adds it to spawnedUnits, and then either pins it
 * under StaticPetNode or places it or sends it on patrol. MoveUnits sends idle non-static pets
 * back on patrol when they stray past their walking range. The spawner's death, slow-down and end
 * of slow-down are passed on to its static pets, and a revive during the duel battle phase forces
 * a new spawn.
 */
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Util;
using Game;

namespace Game
{
    [KeepInHeadlessMode]
    [Ixtarex.Engine.Component("Game Specific/Buildings/Pet Spawner")]
    class PetSpawnerComponent : OutpostSoldierSpawnerComponent, IStunnable
    {    
        /// <summary>
        /// Overwritten on every spawn from the newest pet, so it reflects only the last spawned
        /// pet's StaticDefense flag; it stays false until the first spawn.
        /// </summary>
        private bool canBeControlled = false;


        public Vector3 StaticPetSpawnOffset { get; set; }
        public GameObject StaticPetNode { get; set; }
        
        public bool CanStun
        {
            get
            {
                // True when at least one tracked pet is a static defense; an empty spawnedUnits
                // gives false.
                return spawnedUnits.Select(x => x.Unit as AttackPetComponent).Any(x => x.StaticDefense);
            }
        }
        
        public override bool CanBeControlled
        {
            get
            {
                return canBeControlled;
            }
        }
        
        public override void OnStart()
        {
            base.OnStart();
            // The same handler is added here and removed in OnStop, so start/stop cycles do not
            // stack subscriptions; a missing health component skips both.
            if(health != null) health.OnReviveEvent += PetSpawnerComponent_OnReviveEvent;
        }

        public override void OnStop()
        {
            base.OnStop();
            if(health != null) health.OnReviveEvent -= PetSpawnerComponent_OnReviveEvent;
        }

        protected override void SpawnUnit(bool teleportToWaitPosition)
        {
            if (SpawnedTroop == null)
                return;

            // Rotation about the up axis by the angle from Vector3.Front to SpawnOffset, so the
            // unit faces the direction it is offset in.
            var rot = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, SpawnOffset, Vector3.Up), Vector3.Up);

            var unit = Scene.Root.AddGameObject(SpawnedTroop, GameObject.WorldPosition + SpawnOffset, rot, null, CreateOptions.None);
            
            // The death handler and the pet's IsDefensive and OutpostWatch values are all set
            // before FinishCreate is called.
            unit.GetComponent<HealthComponent>().OnDeathEvent += OnSoldierDeath;
            var pet = unit.GetComponent<AttackPetComponent>();
            pet.IsDefensive = IsDefensive;
            pet.OutpostWatch = this;
            unit.FinishCreate();

            var upgrade = unit.GetComponent<TroopsUpgradeComponent>();
            if (upgrade != null)
            {
                upgrade.Level = SpawnedTroopLevelOverride;
            }

            // When a forced go-to position exists, the unit's forcedPosition is a random point
            // within WaitDistanceForOrderedPosition of it; otherwise it is null.
            var state = new UnitAndState()
            {
                Unit = pet,
                OnAMission = false,
                forcedPosition = forcedGoToPosition.HasValue ?
                    RandomWaitPosition(forcedGoToPosition.Value, WaitDistanceForOrderedPosition) : null,
            };

            spawnedUnits.Add(state);

            canBeControlled = !pet.StaticDefense;

            if (pet.StaticDefense)
            {
                var pos = GameObject.WorldPosition + StaticPetSpawnOffset;

                // set static pet in the right position
                pet.GameObject.SetFlag(GameObject.FlagsType.CanSave, false);
                // World position is assigned after reparenting, so the pet ends at the spawner's
                // position plus StaticPetSpawnOffset whatever the node's transform.
                pet.GameObject.Parent = StaticPetNode;
                pet.GameObject.WorldPosition = pos;
                // The pathfinding agent, if present, is moved to the same point so it matches the
                // object.
                var agent = pet.GetComponent<PathfindingAgentComponent>();
                if (agent != null)
                    agent.SetPosition(pos);
            }
            else
            {
                if (teleportToWaitPosition)
                {
                    // set pet in a random position around the spawner, and order him to wait there
                    var pos = RandomWaitPosition(GameObject.WorldPosition, MaxWaitDistance, SpawnOffset);
                    pet.GameObject.WorldPosition = pos;
                    var agent = pet.GetComponent<PathfindingAgentComponent>();
                    if (agent != null)
                        agent.SetPosition(pos);
                    // The pet is ordered to the point it was just placed at, so it waits there
                    // instead of moving off.
                    pet.GoTo(pos, false);
                }
                else
                {
                    // Without teleporting, the pet starts at the spawn point and is sent on patrol
                    // at once.
                    SendUnitOnPatrol(state, true);
                }
            }

            // Reached only when a troop was spawned; the early return on a null SpawnedTroop
            // leaves this flag unchanged.
            spawnedUnit = true;
        }

        protected override void MoveUnits()
        {
            foreach (var unit in spawnedUnits)
            {
                var pet = unit.Unit as AttackPetComponent;
                if (!pet.StaticDefense && !pet.Attacking && !unit.OnAMission)
                {
                    // With WalkingRange 10, a pet 12 units from the spawner is sent on patrol, and
                    // one 8 units away is left alone; attacking pets and pets on a mission are
                    // skipped whatever their distance.
                    if (Vector3.Distance(GameObject.WorldPosition, pet.GameObject.WorldPosition) > pet.WalkingRange)
                        SendUnitOnPatrol(unit, false);
                }
            }
        }

        protected override void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            // Only static pets are killed after the base handling; mobile pets keep fighting.
            base.health_OnDeathEvent(sender, e);

            // if this spawner is killed, kill all its static defences
            var pets = spawnedUnits.Select(x => x.Unit as AttackPetComponent).ToList();
            foreach(AttackPetComponent pet in pets)
            {
                if(pet.StaticDefense)
                    pet.GetComponent<HealthComponent>().Kill();
            }
        }
        
        public override void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
        {
            base.SlowDown(type, speed, duration);

            // slow static defences as well
            var pets = spawnedUnits.Select(x => x.Unit as AttackPetComponent).ToList();
            // Static pets receive the same type, speed and duration as the spawner; mobile pets
            // keep their own speed.
            foreach (AttackPetComponent pet in pets)
            {
                if (pet.StaticDefense)
                    pet.SlowDown(type, speed, duration);
            }
        }

        public override void EndSlowDown(SpeedModifier type, float speed)
        {
            base.EndSlowDown(type, speed);

            // end the slow down of static defences as well
            var pets = spawnedUnits.Select(x => x.Unit as AttackPetComponent).ToList();
            // Mirrors SlowDown, so every static pet slowed with the spawner is released with it.
            foreach (AttackPetComponent pet in pets)
            {
                if (pet.StaticDefense)
                    pet.EndSlowDown(type, speed);
            }
        }

        private void PetSpawnerComponent_OnReviveEvent(GameObject obj)
        {
            // A revive outside the DuelBattle phase spawns nothing.
            if (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelBattle)
            {
                ForceSpawn();
            }
        }
    }
}
