/*
 * Runs a hero unit through the build and attack phases. OnStart caches gameplay components and
 * shows the deploy indicator only in the attack phase. In the build phase it also scales the hero
 * from a podium wiggler's events. Attack and move commands must pass Command before they reach the
 * soldier, and each accepted one is counted. The first pet given to RegisterPet sets the template
 * id, skin and level used for every respawn. Each later pet death while the hero lives starts a
 * countdown that OnConstantUpdate ticks, reports to the HUD and ends by spawning a new pet aimed
 * at the hero's current target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using Game.Ai;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;

namespace Game
{
    [Component("Game Specific/Troops/Hero", false)]
    [KeepInHeadlessMode(true)]
    [Scriptable]
    class HeroComponent : Component, IDeployable
    {
        /// <summary>
        /// Set in OnStart from the first child holding a DeployNodeIndicatorComponent; it stays
        /// null when no child has one, so GetIndicator can return null.
        /// </summary>
        private DeployNodeIndicatorComponent indicator;
        private SoldierComponent soldier;
        private AxisBoxColliderComponent collider;

        public GameObject HeroGlow { get; set; }

        /// <summary>
        /// petSkin and petLevel are captured once from the first registered pet and copied onto
        /// every respawned pet.
        /// </summary>
        string petSkin;
        int petLevel;
        TroopsTypeComponent troopsType;
        GamePathfindingComponent pathfinding;
        HUDComponent hud;

        /// <summary>
        /// Looks up the collider on each access instead of using the cached field. It reads false
        /// when there is no collider, and the setter then does nothing.
        /// </summary>
        [Browsable(false), DoNotSerialize, Scriptable]
        public bool TouchControlEnabled {
            get {
                var col = GetComponent<AxisBoxColliderComponent>();
                return col != null && col.Enabled;
            }
            set {
                var col = GetComponent<AxisBoxColliderComponent>();
                if(col != null) col.Enabled = value;
            }
        }

        [Sound]
        public string BattleStartSfx { get; set; }

        /// <summary>
        /// Seconds used to restart PetRespawnDelay after a pet death and sent to the HUD as the
        /// total. OnStart overwrites it from the player profile when a player exists.
        /// </summary>
        public float PetRespawnTime { get; set; }
        /// <summary>
        /// Countdown to the next pet spawn. It only ticks while above zero, so the default zero
        /// means no respawn is pending.
        /// </summary>
        [DoNotSerialize]
        public ConstantTime PetRespawnDelay { get; private set; }

        /// <summary>
        /// -1 means no pet has been registered yet, and RegisterPet records the pet data only in
        /// that state.
        /// </summary>
        int petId = -1;

        public override void OnStart() {
            base.OnStart();
            troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
            pathfinding = Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
            hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            var phaseType = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            var indicatorGO = GameObject.AllChildren.FirstOrDefault(x => x.GetComponent<DeployNodeIndicatorComponent>() != null);
            if(indicatorGO != null) {
                indicator = indicatorGO.GetComponent<DeployNodeIndicatorComponent>();
                // The indicator is always marked valid, but its object is enabled only when the
                // scene starts in the attack phase.
                indicator.IsValid = true;
                indicator.GameObject.Enabled = phaseType == PhaseComponent.Phase.Attack;
            }
            soldier = GetComponent<SoldierComponent>();
            collider = GetComponent<AxisBoxColliderComponent>();
            if(phaseType == PhaseComponent.Phase.Build) {
    			HeroPodiumComponent heroPodium = Scene.EnumerateActiveComponents<HeroPodiumComponent>().FirstOrDefault();
    			if(heroPodium != null){
    			    var wiggler = heroPodium.GetComponent<PrototypeWiggle>();
    			    if(wiggler != null) {
    			        wiggler.OnWiggle += wiggler_OnWiggle;
    			    }
                    var podiumNodes = heroPodium.GetComponent<TrainingGroundComponent>();
                    if(podiumNodes != null) {
                        heroPodiumContainerNode = podiumNodes.TroopContainer;
                    }
                    // The starting scale is kept so that each wiggle multiplies this base. Scaling
                    // the current scale would compound across events.
                    baseWiggleScale = GameObject.LocalScale;
    			}
            }
            var pp = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
            if(pp != null) {
                this.PetRespawnTime = pp.LastKnownPetRespawnTime;
            }
            mumMovements = 0;
            // Paired with the removal in OnStop. The handler only sets stopRespawn.
            Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattleFinished += HeroComponent_OnBattleFinished;
        }

        private void HeroComponent_OnBattleFinished(object sender, AttackPhaseComponent.OnBattleFinishedArgs e)
        {
            // Nothing here clears the flag again, so once the battle ends no pet respawns, even if
            // a countdown is running.
            stopRespawn = true;
        }

        public override void OnConstantUpdate() {
            base.OnConstantUpdate();
            // Example: with PetRespawnTime 10 and a 0.1 second constant step, the HUD is updated
            // each tick and the pet spawns on the hundredth tick.
            if(PetRespawnDelay > ConstantTime.Zero && !stopRespawn) {
                PetRespawnDelay -= Scene.ConstantDeltaTime;
                if(hud != null) {
                    hud.DispatchEvent("UPDATE_PET_RESPAWN_TIME", new Dictionary<string, object>() { {
                            "time", PetRespawnDelay >= ConstantTime.Zero ? PetRespawnDelay.Seconds : 0
                        }, {
                            "total", PetRespawnTime
                        }
                    });
                }
                // The spawn leaves the delay at or below zero, so the countdown stays idle until
                // another registered pet dies.
                if(PetRespawnDelay <= ConstantTime.Zero) {
                    var pet = troopsType.GetTroopInfos(petId);
                    // The pet spawns at the hero's position. It is rotated about the up axis by
                    // the angle from world front to the reverse of the hero's facing.
                    var spawnedGo = Scene.Root.AddGameObject(pet.Template, GameObject.WorldPosition, Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, -GameObject.Front, Vector3.Up), Vector3.Up), null, CreateOptions.None);
                    var skinComp = spawnedGo.GetComponent<SkinComponent>();
                    if(skinComp != null) skinComp.CurrentSkin = petSkin;
                    var petComp = spawnedGo.GetComponent<AttackPetComponent>();
                    // These values are set before FinishCreate so they are in place when creation
                    // completes.
                    petComp.StartsDeployed = true;
                    petComp.SetValue("NodeIndex", -1); // set nodeIndex to -1 so the gameObject is deployed on the graph, in the hero's node before it is destroyed
                    spawnedGo.FinishCreate();
                    spawnedGo.SetValue("TemplateLayer", "SpawnedTroops");
                    spawnedGo.GetComponent<TroopsUpgradeComponent>().Level = petLevel;
                    // Subscribing lets this pet's death start the next countdown.
                    spawnedGo.GetComponent<HealthComponent>().OnDeathEvent += OnPetDeathEvent;
                    // The spawn point is moved to the nearest position the pathfinder accepts
                    // under ValidAreaCostFunc, searched from the pet's desired position.
                    spawnedGo.WorldPosition = pathfinding.ClosestValidPosition(petComp.DesiredPosition, ValidAreaCostFunc);
                    // The new pet takes over the hero's current target: it walks to a ground
                    // point, or attacks the target object if that object has not been disposed.
                    var target = soldier.AI.CurrentTarget;
                    var petAi = petComp.AI as PetAi;
                    if(target != null && petAi != null) {
                        if(target.IsGroundLocation) {
                            petAi.GoTo(new AttackTarget(target.Position));
                        }
                        else {
                            if(!target.GameObject.IsDisposed())
                                petAi.Attack(new AttackTarget(target.GameObject), true);
                        }
                    }
                }
            }
        }

        public override void OnStop() {
            base.OnStop();
            var heroPodium = Scene.EnumerateActiveComponents<HeroPodiumComponent>().FirstOrDefault();
            if(heroPodium != null) {
                var wiggler = heroPodium.GetComponent<PrototypeWiggle>();
                if(wiggler != null) {
                    wiggler.OnWiggle -= wiggler_OnWiggle;
                }
                heroPodiumContainerNode = null;
            }
            // Only the first active pet whose IsDefensive matches the hero's soldier is
            // unsubscribed.
            var currentPet = Scene.EnumerateActiveComponents<AttackPetComponent>().FirstOrDefault(x => x.IsDefensive == soldier.IsDefensive);
            if(currentPet != null) {
                currentPet.GetComponent<HealthComponent>().OnDeathEvent -= this.OnPetDeathEvent;
            }
            Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattleFinished -= HeroComponent_OnBattleFinished;
        }

        private GameObject heroPodiumContainerNode = null;
        private void wiggler_OnWiggle(object sender, PrototypeWiggle.WiggleEventArgs e) {
            GameObject.LocalScale = baseWiggleScale * e.Scale;
        }

        private Vector3 baseWiggleScale = Vector3.One;

        [RPC, Scriptable]
        public bool AttackTarget(GameObject target) {
            // When Command returns false, the soldier is not ordered, the counter does not change
            // and no sound plays.
            if(!this.Command("AttackTarget", target)) { return false; }

            mumMovements++;
            soldier.AttackTarget(target);
            if(!string.IsNullOrEmpty(soldier.AttackTargetSfx)) VoxManager.PlaySound(soldier.AttackTargetSfx, GameObject.WorldPosition);
            return true;
        }

        [RPC, Scriptable]
        public bool GoTo(Vector3 destination) {
            if(!this.Command("GoTo", destination)) { return false; }

            mumMovements++;
            soldier.GoTo(destination);
            // GoTo plays the soldier's AttackTargetSfx too, the same sound as AttackTarget.
            if(!string.IsNullOrEmpty(soldier.AttackTargetSfx)) VoxManager.PlaySound(soldier.AttackTargetSfx, GameObject.WorldPosition);
            return true;
        }

        int mumMovements = 0;

        public DeployNodeIndicatorComponent GetIndicator() {
            return indicator;
        }

        public int GetMovementsCount() {
            return mumMovements;
        }

        public void HideHeroGlow(bool hide) {
            if(HeroGlow != null) { 
                HeroGlow.Enabled = !hide;
            }
        }

        /// <summary>
        /// One cost function is built once and shared by every hero for the respawn position
        /// search.
        /// </summary>
        static Func<int, int> ValidAreaCostFunc = GamePathfindingComponent.MakeCostFunc(-1, -1, -1, -1, -1);
        bool stopRespawn = false;

        /// <summary>
        /// Every pet passed in is subscribed, but only the first one sets petId, petSkin and
        /// petLevel.
        /// </summary>
        public void RegisterPet(AttackPetComponent pet) {
            pet.GetComponent<HealthComponent>().OnDeathEvent += this.OnPetDeathEvent;
            if(petId == -1) {
                petId = troopsType.GetTroopIdByTemplate(pet.GameObject.Template as Template);
                // petSkin becomes null when the pet has no SkinComponent.
                petSkin = pet.GetComponent<SkinComponent>()?.CurrentSkin;
                petLevel = pet.GetComponent<UpgradeComponent>().Level;
            }
        }
        /// <summary>
        /// A death counts only while the hero is alive. Then the handler unsubscribes from the dead
        /// pet and restarts the countdown from PetRespawnTime. If the hero is dead, the handler
        /// stays attached and no respawn is scheduled.
        /// </summary>
        void OnPetDeathEvent(object sender, HealthComponent.DeathEventArgs e) {
            HealthComponent heroHealth = this.GetComponent<HealthComponent>();
            if(heroHealth.Alive) {
                HealthComponent healthComponent = sender as HealthComponent;
                healthComponent.OnDeathEvent -= OnPetDeathEvent;
                PetRespawnDelay = ConstantTime.FromSeconds(PetRespawnTime);
            }
        }
    }
}
