/*
 * Spawns troops from TroopTemplate into the objects in TroopSlots, keeps them in the troops list,
 * and passes combat, status and targeting calls on to them. OnStart subscribes to upgrade, health
 * and building events, and spawns only when the building is built, not destroyed and not
 * upgrading. When an upgrade starts, every troop is removed; when it completes or is cancelled, or
 * the building is reconstructed, the missing troops are spawned and their levels set. OnStop
 * removes those subscriptions and destroys every troop. isStarted stops the TroopTemplate and
 * NumTroops setters from respawning before OnStart or after OnStop.
 */
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using Game.Ai;
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;
using EventArgs = System.EventArgs;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Tower Container")]
    internal class TowerContainerComponent : Component, IOuterRange, ITakeover, IStunnable, IInfluencable, ISlowDown, ITeam, IPowerable, IDPS
    {
        private Template troopTemplate;
        public Template TroopTemplate 
        {
            get
            {
                return troopTemplate;
            }
            set
            {
                // Troops are rebuilt only after OnStart, and only when a previous template existed
                // and its RelativePath differs from the new one. Setting the first template, or
                // one with the same path, just stores it.
                bool worthDestroyingTroops = isStarted && troopTemplate != null && troopTemplate.RelativePath.CompareTo(value.RelativePath) != 0;
                troopTemplate = value;
                if (worthDestroyingTroops)
                {
                    foreach (var troop in troops)
                        troop.Destroy();
                    troops.Clear();

                    Spawn();
                }
            }
        }

        // back up
        private float dps;

        [DisplayableParameter("DPS")]
        public float DPS 
        {
            get
            {
                // With any troops, this sums AttackDamage / AttackDelay over those that have a
                // TowerTroopComponent. For example, two troops each dealing 10 every 0.5 give 20 +
                // 20 = 40. With no troops, it returns the value stored through the setter.
                if (Troops.Any())
                {
                    float dps = 0;
                    TowerTroopComponent towerTroop;
                    foreach (GameObject troop in Troops)
                    {
                        towerTroop = troop.GetComponent<TowerTroopComponent>();
                        if (towerTroop != null)
                            dps += towerTroop.AttackDamage / towerTroop.AttackDelay;
                    }
                    return dps;
                }
                else
                {
                    return dps;
                }
            }
            set
            {
                dps = value;
            }
        }

        public ModifierStack<AttackModifier> DPSModifier 
        {
            get
            {
                // The first troop's stack stands for all of them. With no troops, a fresh empty
                // stack is returned, so changes made to it are not kept.
                if (troops.Count > 0)
                {
                    return troops[0].GetComponent<TowerTroopComponent>().AttackModifierStack;
                }
                else
                {
                    return new ModifierStack<AttackModifier>();
                }
            }
        }

        private int numTroops = 0;
        public int NumTroops
        {
            get
            {
                return numTroops;
            }
            set
            {
                BuildingComponent building = GetComponent < BuildingComponent>();
				// A respawn needs all of these: the component has started, a template is set, the
				// count changes or differs from the live troops, the parent is not the gameplay
				// object, no upgrade is running, and any building is not destroyed. The new value
				// is stored in every case.
				bool shouldRespawn = isStarted && troopTemplate != null	&& (numTroops != value || troops.Count != value) && GameObject.Parent != Scene.GetGameplay() && (upgrade == null || !upgrade.Upgrading) && (building == null ||!building.IsDestroyed);
				numTroops = value;
				
                if (shouldRespawn)
                {
                    //should destroy troops because where are index based
                    if (numTroops < troops.Count)
                    {
                        foreach (var troop in troops)
                            troop.Destroy();
                        troops.Clear();
                    }
                    
                    Spawn();
                }
            }			
        }

        [DisplayableParameter("TroopType")]
        public string SpawnedTroopName { get; set; }

        /// <summary>
        /// Level given to each spawned troop's TroopsUpgradeComponent, and by UpgradeTroops to each
        /// troop's UpgradeComponent. It defaults to 1.
        /// </summary>
        public int SpawnedTroopLevelOverride
        {
            get; 
            set;
        }

        UpgradeComponent upgrade;
        bool isStarted;
        ObjectTrackerComponent objectTracker;

        public TowerContainerComponent()
        {
            SpawnedTroopLevelOverride = 1;
        }

        public override void OnStart()
        {
            isStarted = true;

            var health = GetComponent<HealthComponent>();
			upgrade = GetComponent<UpgradeComponent>();
			
			if (upgrade != null)
			{
				upgrade.UpgradeStarted += upgrade_UpgradeStarted;
				upgrade.UpgradeCancelled += upgrade_UpgradeStopped;
				upgrade.UpgradeCompleted += upgrade_UpgradeCompleted;
				// Troops that already exist stay enabled only while no upgrade is running.
				troops.ForEach(x => x.Enabled = !upgrade.Upgrading);
			}

            health.OnDeathEvent += OnTowerDeath;
            health.OnReviveEvent += OnTowerRevive;
            
            var building = GetComponent<BuildingComponent>();

            // This spawns when there is no BuildingComponent, or it is built and not destroyed,
            // and no upgrade is running. Otherwise the completion or reconstruction handlers spawn
            // the troops later.
            if ((building == null || building.IsBuilt && !building.IsDestroyed) && (upgrade == null || !upgrade.Upgrading))
            {
                Spawn();
            }

            if (building != null)
            {
                building.OnReconstructionFinished += building_OnReconstructionFinished;
            }

            // objectTracker is set only here, so GrabTarget depends on OnStart having run.
            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
        }

        /// <summary>
        /// After an upgrade completes, this refills the missing slots and sets each troop's level
        /// to SpawnedTroopLevelOverride, unless the building is destroyed.
        /// </summary>
        void upgrade_UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            var building = GetComponent<BuildingComponent>();
            
            if (building == null || !building.IsDestroyed)
            {
                Spawn();
                UpgradeTroops();
            }
        }

        /// <summary>
        /// Cancelling an upgrade restores the troops the same way completing it does.
        /// </summary>
        void upgrade_UpgradeStopped(object sender, UpgradeEventArgs args)
        {
            // A cancelled upgrade restores troops the same way a finished one does.
            var building = GetComponent<BuildingComponent>();

            if (building == null || !building.IsDestroyed)
            {
                Spawn();
                UpgradeTroops();
            }
        }

        /// <summary>
        /// All troops are removed while upgrading; the completed or cancelled handlers bring them
        /// back.
        /// </summary>
        private void upgrade_UpgradeStarted(object sender, UpgradeEventArgs args)
        {
            foreach (var troop in troops)
            {
                troop.Destroy();
            }
            troops.Clear();
        }

        /// <summary>
        /// This skips spawning while an upgrade runs, because the upgrade handlers spawn once the
        /// upgrade ends.
        /// </summary>
        void building_OnReconstructionFinished(object sender, EventArgs e)
        {
            if (upgrade == null || !upgrade.Upgrading)
            {
                Spawn();
                UpgradeTroops();
            }
        }


        /// <summary>
        /// The handlers removed here match those OnStart added. All troops are destroyed, so a
        /// restart spawns from scratch.
        /// </summary>
        public override void OnStop()
        {
			if (upgrade != null)
			{
				upgrade.UpgradeStarted -= upgrade_UpgradeStarted;
				upgrade.UpgradeCancelled -= upgrade_UpgradeStopped;
				upgrade.UpgradeCompleted -= upgrade_UpgradeCompleted;
			}
			
            var health = GetComponent<HealthComponent>();
            health.OnDeathEvent -= OnTowerDeath;
            health.OnReviveEvent -= OnTowerRevive;
            
            BuildingComponent building = GetComponent<BuildingComponent>();
            if (building != null)
            {
                building.OnReconstructionFinished -= building_OnReconstructionFinished;
            }
            
            foreach (var troop in troops)
            {
                troop.Destroy();
            }
            troops.Clear();

            isStarted = false;
        }

        List<GameObject> troops = new List<GameObject>();
        public IEnumerable<GameObject> Troops { get { return troops; } }

        /// <summary>
        /// Ordered spawn points: troop i goes into slot i. A null slot inside the range is skipped
        /// and still counted, so fewer than NumTroops troops can exist.
        /// </summary>
        public List<GameObject> TroopSlots { get; set; }

        public bool _isDefensive = true;

        [DoNotSerialize]
        [Browsable(false)]
        public bool IsDefensive
        {
            get
            {
                return _isDefensive;
            }
            set
            {
                // Only the troops alive now receive the flag.
                _isDefensive = value;
                foreach (var troop in troops)
                    troop.GetComponent<TowerTroopComponent>().IsDefensive = value;
            }
        }

        /// <summary>
        /// Death disables troops instead of destroying them, so OnTowerRevive can re-enable the
        /// same objects.
        /// </summary>
        public void OnTowerDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            foreach (var troop in troops)
            {
                troop.Enabled = false;
            }
        }

        void OnTowerRevive(GameObject obj)
        {
            foreach (var troop in troops)
            {
                troop.Enabled = true;
            }
        }

        [Radius]
        public float TowerRange { get; set; }
        /// <summary>
        /// The outer range is the same as TowerRange.
        /// </summary>
        public float OuterRange { get { return TowerRange; } }

        [DisplayableParameter("TowerAttackRange")]
        public string ParameterTowerRange { get; set; }

        [PrePoolAttack(8, 16)]
        public Template SpawnVfx { get; set; }

        public void Spawn(bool spawnWithVFX = false)
        {
            // Only missing troops are created: this skips as many slots as there are live troops
            // and takes NumTroops minus that count. For example, NumTroops 4 with 1 live troop
            // uses slots 1 to 3. Each new troop is marked DoNotSave and told this is its
            // container.
            if (TroopTemplate != null && NumTroops - (troops.Count) > 0)
            {
                foreach (var troopSlot in TroopSlots.Skip(troops.Count).Take(NumTroops - troops.Count))
                {
                    if (troopSlot != null)
                    {
                        GameObject troop = troopSlot.AddGameObject(TroopTemplate, troopSlot.WorldPosition);
                        troop.SetValue("TemplateLayer", "DoNotSave");
                        (troop.GetComponent<TowerTroopComponent>()).Container = this;

                        TroopsUpgradeComponent ugComp = troop.GetComponent<TroopsUpgradeComponent>();
                        // The level is applied only when this tower has its own UpgradeComponent.
                        if (ugComp != null && upgrade != null)
                        {
                            ugComp.Level = SpawnedTroopLevelOverride;
                        }

                        troops.Add(troop);

                        // The effect is created pooled at the scene root, only when requested and
                        // never in headless mode.
                        if (spawnWithVFX && !Scene.Headless && SpawnVfx != null)
							Scene.Root.AddGameObject(SpawnVfx, troop.WorldPosition, null, null, CreateOptions.ForcePooled);
                    }
                }
            }
        }



        public void SpawnTroopsWithVFX(int numberOfTroops, bool useVFX, Template troopsTemplate)
        {
            // This writes the field directly, skipping the NumTroops setter's checks. A smaller
            // count destroys all troops first. A new template can rebuild the troops through its
            // setter before the final Spawn adds any remainder.
            numTroops = numberOfTroops;
            if (numTroops < troops.Count)
            {
                foreach (var troop in troops)                
                    troop.Destroy();

                troops.Clear();
            }

            if (troopsTemplate != null)
                TroopTemplate = troopsTemplate;

            Spawn(useVFX);
        }

        public ForcedTarget ForcedTarget
        {
            get
            {
                return _forcedTarget;
            }
        }
        readonly ForcedTarget _forcedTarget = new ForcedTarget();
		
        public AttackTarget GrabTarget(Vector3 attackerPosition)
        {
            // A forced target within TowerRange always wins. Otherwise a defensive tower takes the
            // closest attacker, ignoring non-deployed, cloaked, resource and jumping objects.
            var forcedTarget = ForcedTarget.Get(attackerPosition, 0, TowerRange, !IsDefensive);
            if (forcedTarget != null) //attack target for range display
                return new AttackTarget(forcedTarget);
            else if (IsDefensive)//default
            {
                var target = objectTracker.GetClosest(TrackedObject.AttackingSoldierOrBuilding, attackerPosition, 0, TowerRange, ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.Cloacked | ObjectTrackerComponent.ExcludeFilter.Resources|ObjectTrackerComponent.ExcludeFilter.Jumping);
                return target!=null? new AttackTarget(target):null;
            }
            else
            {
                var massTarget = objectTracker.GetAll(TrackedObject.DefendingSoldierOrBuilding, attackerPosition, TowerRange, ObjectTrackerComponent.ExcludeFilter.Resources);
                // Reduces the defenders in range to one. An object with an ITakeover or
                // SoldierComponent beats one without, and between equals the nearer one wins by
                // squared distance.
                var target = massTarget.Any() ? massTarget.Aggregate((best, x) =>
                    {
                        if (best == null)
                            return x;
                        if (!IsDefensive)
                        {
                            bool bBest = best.Components.Any(c => c is ITakeover || c is SoldierComponent);
                            bool bX = x.Components.Any(c => c is ITakeover || c is SoldierComponent);
                            if (bBest && !bX)
                                return best;
                            else if (!bBest && bX)
                                return x;
                        }
                        return x.WorldPosition.DistanceSq(attackerPosition) < best.WorldPosition.DistanceSq(attackerPosition) ?
                            x : best;

                    }) : null;
                return target != null ? new AttackTarget(target) : null;
            }
        }

        public bool IsTargetValid(AttackTarget target)
        {
            // A target is rejected if it is null, dead, on this tower's side, or a cloaked
            // soldier.
            if (target == null
                || !target.IsAlive
                || target.IsDefensive == IsDefensive
                || (target.IsSoldier && target.Soldier.IsCloaked))
                return false;

            var forcedTarget = ForcedTarget.Get(GameObject.WorldPosition, 0, TowerRange, !IsDefensive);
            // While a forced target is in range, only that object is valid. Range is measured from
            // the tower itself, not from a troop.
            if (forcedTarget != null && forcedTarget != target.GameObject)
                return false;
            return target != null && target.GameObject.WorldPosition.Distance(GameObject.WorldPosition) <= TowerRange;
        }

		/// <summary>
		/// Moving the building disables troops, and stopping enables them again.
		/// </summary>
		public void BuildingIsMoving(bool moving)
        {
            if (troops != null)
            {
                foreach (var troop in troops)
                {
                    troop.Enabled = !moving;
                }
            }
        }

        /// <summary>
        /// Influence, takeover, stun and power all need at least one live troop.
        /// </summary>
        public bool CanInfluence { get { return troops.Count > 0; } }
        public bool CanBeTakenOver { get { return troops.Count > 0; } }
        public void FreezeTroops(float duration, IColorTable freezeColorTable = null)
        {
            foreach (var troop in troops)
                troop.GetComponent<TowerTroopComponent>().Freeze(duration, freezeColorTable);
        }
		public bool CanStun{get{return troops.Count>0;}}

		public void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
		{
		    // This reaches every ISlowDown component on each live troop, and EndSlowDown undoes it
		    // with the same type and speed.
		    Troops.ForEach(t => t.Components.Where(c=>c is ISlowDown)
                .ForEach(s=> (s as ISlowDown).SlowDown(type, speed, duration)));
		}

		public void EndSlowDown(SpeedModifier type, float speed)
		{
		    Troops.ForEach(t => t.Components.Where(c=>c is ISlowDown)
                .ForEach(s=> (s as ISlowDown).EndSlowDown(type, speed)));
		}

        public void UpgradeTroops()
        {
            foreach (var troop in troops)
            {
                UpgradeComponent troopUpgradeComp = troop.GetComponent<UpgradeComponent>();
                // Troops without an UpgradeComponent keep their level.
                if (troopUpgradeComp != null)
                    troopUpgradeComp.Level = SpawnedTroopLevelOverride;
            }
            
        }

        public bool Powerable 
        {
            get{ return Troops.Count() > 0; }
        }
        public void PowerUp(AttackModifier type, float powerUpValue)
        {
            // Only troops alive now are powered, and PowerDown reverses the change through each
            // IPowerable component.
            Troops.ForEach(t => t.Components.Where(c=>c is IPowerable)
                .ForEach(s=> (s as IPowerable).PowerUp(type, powerUpValue)));

        }
        public void PowerDown(AttackModifier type, float powerUpValue)
        {
            Troops.ForEach(t => t.Components.Where(c => c is IPowerable)
                .ForEach(s => (s as IPowerable).PowerDown(type, powerUpValue)));
        }
    }
}
