/*
 * Manages build-phase placement of buildings, walls and towers. On start it creates one disabled
 * preview prototype for each construction, wall and tower template and strips gameplay components
 * from it; a prototype's index in Constructions is the building id that later calls pass around.
 * SpawnConstruction enables one prototype as CurrentConstruction. Build() then goes through a
 * payment popup and ends in the RPC Build(int, Vector3, bool), which either spawns a real object
 * from the prototype's template or hands the position to the WallBuilder. Per-name building counts
 * and the active building-upgrade lookup are cached and invalidated by scene-wide upgrade events,
 * and buildings registered for reconstruction are restarted one at a time by a timer.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    /// <summary>
    /// Several paths below check Scene.Headless and skip previews, sounds and prototype spawning
    /// when it is set, so this component is expected to run without a viewer too.
    /// </summary>
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/HUD/Constructor", false)]
    class ConstructorComponent : Component
    {
        /// <summary>
        /// Passed to hud.ShowBuildingPayPopup as the action label, next to the selected building's
        /// DisplayNameId.
        /// </summary>
        [LocalizationString]
        public string BuildActionId { get; set; }
        /// <summary>
        /// The prototype being previewed. It is one of the objects in Constructions, not a new
        /// object. SpawnConstruction sets it only when it is null, and Cancel disables and clears
        /// it.
        /// </summary>
        public GameObject CurrentConstruction = null;
        /// <summary>
        /// Each entry becomes one prototype at the front of Constructions, in list order, so its
        /// list index is the buildingId given to Build and SpawnConstruction. It is not created in
        /// the constructor and must be set before OnStart.
        /// </summary>
        public List<Template> ConstructionTemplates { get; set; }
        /// <summary>
        /// These prototypes are appended after the construction prototypes, and their indexes are
        /// recorded in wallIds. That array has four slots, so at most four entries fit.
        /// </summary>
        public List<Template> WallTemplates { get; set; }
        /// <summary>
        /// Used for the tower prototype appended last (towerId) and for the two extra tower objects
        /// placed beside each gate prototype.
        /// </summary>
        public Template TowerTemplate { get; set; }
        /// <summary>
        /// Queued on the global sound queue when a non-gate building starts construction without
        /// instant gems, and when an upgrade of a building already above level 0 starts.
        /// </summary>
        [Sound]
        public string ConstructionStartSfx { get; set; }
        /// <summary>
        /// Played when a non-gate building's upgrade completes at level 1. It is skipped for a
        /// timer that was skipped and paid, and for completion while away from the Kingdom.
        /// </summary>
        [Sound]
        public string ConstructionFinishedSfx { get; set; }
        /// <summary>
        /// Played under the same conditions as ConstructionFinishedSfx, but for completions at any
        /// level above 1.
        /// </summary>
        [Sound]
        public string ConstructionUpgradedSfx { get; set; }
        [Sound]
        public string InConstructionSfx { get; set; }
        [Sound]
        public string TrapBuiltSfx { get; set; }
        /// <summary>
        /// Played by SpawnConstruction each time a prototype is enabled as the preview.
        /// </summary>
        [Sound]
        public string SpawnConstructionPrototypeSfx { get; set; }
        /// <summary>
        /// Played by RemoveTower after the wall builder removes the tower.
        /// </summary>
        [Sound]
        public string RemoveWallSound { get; set; }
        /// <summary>
        /// Played by the RPC Build after a wall or tower is built. Unlike the other sounds, it is
        /// not checked for an empty value.
        /// </summary>
        [Sound]
        public string AddWallSound { get; set; }

        /// <summary>
        /// Only its TileSize is read, by SpawnNextConstruction, to turn a building's footprint into
        /// world offsets.
        /// </summary>
        private PlacementGridComponent PlacementGrid { get; set; }

        // List of all the constructions, including the walls and tower
        private int[] wallIds = new int[4]; // Index inside Constructions of the wall pieces
        /// <summary>
        /// Order is construction prototypes, then wall prototypes, then the tower, so wallIds and
        /// towerId point into the tail. Example: five construction templates put the walls at 5 to
        /// 8 and the tower at 9. After OnStart every entry is disabled, and at most one is enabled
        /// at a time as CurrentConstruction.
        /// </summary>
        public List<GameObject> Constructions = new List<GameObject>();
        /// <summary>
        /// Fetched from the gameplay object in OnStart and null-checked before most uses.
        /// </summary>
        private HUDComponent hud = null;

        /// <summary>
        /// Keyed by BuildingName. Item1 counts buildings that are built above level 0 plus any
        /// currently upgrading; Item2 counts only the built ones above level 0. Each entry is
        /// rewritten by RefreshBuildingCount, and the Get methods compute an entry when none is
        /// cached yet.
        /// </summary>
        public Dictionary<string, Tuple<int, int>> buildingCounts = new Dictionary<string, Tuple<int, int>>();

        /// <summary>
        /// This component subscribes itself in OnStart, to add gate towers and refresh counts. It
        /// is raised only from the non-wall branch of the RPC Build, after the new object's Build
        /// call succeeds.
        /// </summary>
        public event EventHandler<BuildingComponent> BuildingBuilding; // Called when a player chose to build a building. Will be called before OnWallTowerBuilt.
        /// <summary>
        /// Raised only when BuildingComponent.Move returns true.
        /// </summary>
        public event EventHandler<GameObject> MovedBuilding; // Called when a player choses to move a building and moves it.
        /// <summary>
        /// Raised before the building's GameObject is destroyed, so handlers can still read it.
        /// </summary>
        public event EventHandler<BuildingComponent> DemolishedBuilding; // Called when a player chose to demolish a building.

        /// <summary>
        /// Raised from the wall branch of the RPC Build, after wallBuilder.Build and the add-wall
        /// sound.
        /// </summary>
        [Scriptable]
        public event EventHandler OnWallTowerBuilt; // Called when a tower is built

        /// <summary>
        /// Returns the first active BuildingUpgradeComponent on the given channel that is
        /// Upgrading, or null if none is. It rescans the scene only while
        /// activeBuildingUpgradeDirty is set. OnStart and the three upgrade handlers set that flag,
        /// so the scan runs again after any upgrade starts, completes or is cancelled.
        /// </summary>
        public BuildingUpgradeComponent GetActiveBuildingUpgrade(int upgradeChannel)
        {
            if (activeBuildingUpgradeDirty)
            {
                activeBuildingUpgrade = Scene.EnumerateActiveComponents<BuildingUpgradeComponent>().FirstOrDefault(x => x.UpgradeChannel == upgradeChannel && x.Upgrading);
                activeBuildingUpgradeDirty = false;
            }

            return activeBuildingUpgrade;
        }

        // Buildings that can be reconstructed (see ReconstructionStart)
        private List<BuildingComponent> BuildingsToReconstruct = new List<BuildingComponent>(); // List of buildings to remake (refill death keep style)
        /// <summary>
        /// Total seconds over which all registered reconstructions start, split evenly. Example: 6
        /// s with 3 buildings starts one every 2 s.
        /// </summary>
        public float TimeBeforeAllReconstructStarted { get; set; }
        /// <summary>
        /// Duration handed to each building's ReconstructionShowRebuildPhase.
        /// </summary>
        public float TimeForReconstruction { get; set; }

        /// <summary>
        /// The countdown itself: OnConstantUpdate decreases it by the constant delta each tick and
        /// starts one reconstruction each time it reaches zero.
        /// </summary>
        private ConstantTime reconstructionTimer;           // Timer used to know when to restart a building's reconstruction
        /// <summary>
        /// The fixed interval computed in OnPostStart, added back to reconstructionTimer after each
        /// reconstruction start.
        /// </summary>
        private ConstantTime reconstructionStartingTimer;   // One building will be reconstructed each time reconstructionTimer goes below zero

        /// <summary>
        /// Starts true so the first GetActiveBuildingUpgrade call scans the scene.
        /// </summary>
        private bool activeBuildingUpgradeDirty = true;
        private BuildingUpgradeComponent activeBuildingUpgrade = null;
        /// <summary>
        /// The building SpawnNextConstruction last continued from, so the next row placement can
        /// prefer the side next to it.
        /// </summary>
        private BuildingComponent lastRepeatableBuilding = null;
        /// <summary>
        /// Created in OnStart and advanced every OnPostUpdate; the remove-building popup methods go
        /// through it.
        /// </summary>
        private RemoveBuildingConfirmation removeBuildingConfirmation;

        /// <summary>
        /// The capacity of 4 matches the four slots in wallIds.
        /// </summary>
        public ConstructorComponent()
        {
            WallTemplates = new List<Template>(4);
        }

        BuildPhaseControlsComponent buildControls;
        ResourcesComponent resources;
        /// <summary>
        /// Index into Constructions of the current preview. SpawnConstruction sets it, and Build()
        /// and SpawnNextConstruction read it.
        /// </summary>
        int currentBuildingId;
        /// <summary>
        /// Index of the tower prototype in Constructions, used by GetTowerPrototype,
        /// SpawnTowerPrototype and PrototypePositionUpdated.
        /// </summary>
        int towerId;
        /// <summary>
        /// Created in OnStart only when the build phase is active. Several public wrappers below
        /// check it for null and return a neutral value.
        /// </summary>
        public WallBuilder wallBuilder;     // Controls the building of walls once you have the first two towers built
        /// <summary>
        /// Handle returned by hud.AddEventListener for the pay popup. Both Build() and canBuild
        /// store it here, and each answer handler removes it and nulls the field after handling the
        /// result.
        /// </summary>
        object popupListener;
        /// <summary>
        /// Holds an object[] of buildingId and position captured when canBuild opens the popup. The
        /// answer handler builds that choice even though the preview has been cancelled by then.
        /// </summary>
        object popupContext;

        public override void OnStart()
        {
            // Outside the build phase nothing below runs, so no prototypes, wall builder or
            // handlers are created. OnPostStart returns early on the same flag.
            Enabled = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build;
            if (!Enabled)
                return;

            GameObject gameplay = Scene.GetGameplay();

            buildControls = gameplay.GetComponent<BuildPhaseControlsComponent>();
            resources = gameplay.GetComponent<ResourcesComponent>();
            PlacementGrid = gameplay.GetComponent<PlacementGridComponent>();
            hud = gameplay.GetComponent<HUDComponent>();

            // Rebuilds the already-unlocked list each time the profile is serialized; OnStop
            // removes this handler.
            Scene.GetGlobalComponent<ProfileComponent>().OnSerializeProfile += ConstructorComponent_OnSerializeProfile;

            // Create all buildings and walls prefabs
            foreach (Template c in ConstructionTemplates)
                Constructions.Add(GameObject.AddGameObject(c));
            // Walls are appended after the construction prototypes, and each index is stored in
            // wallIds.
            for (int i = 0; i < WallTemplates.Count; ++i)
            {
                var w = GameObject.AddGameObject(WallTemplates[i]);
                w.StaticBatchingHint = StaticBatchingHintEnum.Static; // need to set this here; w.Start() is already done
                Constructions.Add(w);
                wallIds[i] = Constructions.Count - 1;
            }

            // The tower prototype is appended last, so towerId is always the final index.
            var newTower = GameObject.AddGameObject(TowerTemplate);
            newTower.StaticBatchingHint = StaticBatchingHintEnum.Static; // need to set this here; w.Start() is already done
            Constructions.Add(newTower);
            towerId = Constructions.Count - 1;

            // This is used to create prefab for enemy walls and tower, which should not have scripts that expect their Component to be there
            // but instead a Component that does nothing. Since we cannot remove the non existent Building Component, then the Start function will fail (Property no found)
            foreach (GameObject construction in Constructions)
            {
                GameObject go = construction;
                var buildingCompo = go.GetComponent<BuildingComponent>();
                // Prototypes start unbuilt, and any upgrade level is pushed to 1 and then back to
                // 0.
                if (buildingCompo != null)
                {
                    buildingCompo.IsBuilt = false;
                    var upgradeCompo = buildingCompo.GetComponent<UpgradeComponent>();
                    if (upgradeCompo != null)
                    {
                        upgradeCompo.Level = 1;

                        // Silently set the class back to 0 for both AISetGateAttackable scripts to trigger correctly
                        upgradeCompo.Level = 0;
                    }
                }

                // Gate prototypes do not get default archers. Instead they get two tower children,
                // one on each side of the gate.
                var gateCompo = go.GetComponent<GateComponent>();
                if (gateCompo != null)
                {

                    gateCompo.AddDefaultArchers = false;

                    // Create the two towers next to each door
                    BuildAreaStatusComponent areaStatus = gameplay.GetComponent<BuildAreaStatusComponent>();
                    float sizeMult = areaStatus.TileSize;

                    // The x offsets scale with tile size. Example: TileSize 2 gives -11 and +11
                    // world units from the gate.
                    Vector3[] deltaPosition =
                    {
                        new Vector3(-5.5f * sizeMult, 0, 0.0f), // Adjust gate towers' position with the following formula: deltaPosition = 5.5 * (Keep's x-axis scale) * (tileSize)
                        new Vector3(5.5f * sizeMult, 0, 0.0f)
                    };
                    for (int i = 0; i < deltaPosition.Length; ++i)
                    {
                        // SkipFinishCreate lets IsBuilt be cleared on the clone before
                        // FinishCreate runs, so the towers start unbuilt like their parent.
                        var newObject = go.AddGameObject(TowerTemplate, go.WorldPosition + deltaPosition[i], null, null, CreateOptions.SkipFinishCreate);
                        var buildingClone = newObject.GetComponent<BuildingComponent>();
                        buildingClone.IsBuilt = false;
                        newObject.FinishCreate();
                        newObject.SetValue("TemplateLayer", "Construction");
                    }
                }
            }

            // Second pass: removes production, storage, card keeper, multi-upgrade, guild boat,
            // training ground, pet den and balloon components from each prototype, so the preview
            // object carries none of them.
            foreach (GameObject construction in Constructions)
            {
                GameObject go = construction;
                var remove = go.GetComponent<ProductionComponent>();
                if (remove != null)
                {
                    go.RemoveComponent<ProductionComponent>();
                }

                var removeStorage = go.GetComponent<ResourceStorageComponent>();
                if (removeStorage != null)
                {
                    go.RemoveComponent<ResourceStorageComponent>();
                }

                var removeCardKeeper = go.GetComponent<CardKeeperComponent>();
                if (removeCardKeeper != null)
                {
                    go.RemoveComponent<CardKeeperComponent>();
                }

                var removeMultiUpgradeManager = go.GetComponent<MultiUpgradeManagerComponent>();
                if (removeMultiUpgradeManager != null)
                {
                    go.RemoveComponent<MultiUpgradeManagerComponent>();
                }

                var removeGuildBoat = go.GetComponent<GuildBoatComponent>();
                if (removeGuildBoat != null)
                {
                    // The guild boat's Database is cleared before the component is removed.
                    go.GetComponent<GuildBoatComponent>().Database = null;
                    go.RemoveComponent<GuildBoatComponent>();
                }

                var removeTrainingGround = go.GetComponent<TrainingGroundComponent>();
                if (removeTrainingGround != null)
                {
                    go.RemoveComponent<TrainingGroundComponent>();
                }

                var removeDefensePetDen = go.GetComponent<DefensePetDenComponent>();
                if (removeDefensePetDen != null)
                {
                    go.RemoveComponent<DefensePetDenComponent>();
                }

                var removeAttackPetDen = go.GetComponent<AttackPetDenComponent>();
                if (removeAttackPetDen != null)
                {
                    go.RemoveComponent<AttackPetDenComponent>();
                }

                var removeVanguardBalloon = go.GetComponent<VanguardBalloonComponent>();
                if (removeVanguardBalloon != null)
                {
                    go.RemoveComponent<VanguardBalloonComponent>();
                }
            }

            // Update the buildings counts
            Scene.AddHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeCancelledEvent, UpgradeComponent_AnyUpgradeCancelled);
            // Scene-wide handlers for every UpgradeComponent keep buildingCounts and the
            // active-upgrade cache current. OnStop removes all three.
            Scene.AddHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_AnyUpgradeCompleted);
            Scene.AddHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeStartedEvent, UpgradeComponent_AnyUpgradeStarted);
            activeBuildingUpgradeDirty = true;

            // Iterate through each construction just to add unsyncronizable components and collider components, disables gameObject, etc
            foreach (GameObject construction in Constructions)
            {
                // Third pass: tags each prototype with the Construction layer, resets its level to
                // 0, marks it and all its children unsynchronizable, and disables it until
                // SpawnConstruction enables it.
                GameObject go = construction;

                go.SetValue("TemplateLayer", "Construction");

                var upgradeComp = go.GetComponent<UpgradeComponent>();
                if (upgradeComp != null)
                {
                    upgradeComp.Level = 0;
                }

                go.AddComponent<UnsynchronizableComponent>();
                foreach (GameObject tmpGO in go.AllChildren)
                {
                    tmpGO.AddComponent<UnsynchronizableComponent>();
                }

                go.Enabled = false;
            }

            // The wall builder gets this component back, so it can reach the wall and tower
            // prototypes through the accessors below.
            wallBuilder = new WallBuilder(Scene, gameplay.GetComponent<BuildAreaStatusComponent>(), this);
            removeBuildingConfirmation = new RemoveBuildingConfirmation(hud);

            // Seeds buildingCounts with one entry per distinct BuildingName among active buildings
            // in the scene.
            foreach (string buildingName in Scene.EnumerateActiveComponents<BuildingComponent>().Select(X => X.BuildingName).Distinct())
            {
                RefreshBuildingCount(buildingName);
            }

            // Subscribing here means the RPC Build's own event also adds gate towers and refreshes
            // counts.
            BuildingBuilding += ConstructorComponent_BuildingBuilding;
                            
            // Replaces two HUD native callbacks with methods of this class. OnStop removes both
            // overrides by name.
            if (hud != null)
            {
                hud.OverrideNativeFunction("NativeOnBuildMenuOpened", new Action(OnBuildMenuOpened));
                hud.OverrideNativeFunction("NativeOnBuildMenuTabOpened", new Action<string>(OnBuildMenuTabOpened));
            }
        }

        /// <summary>
        /// Buildings registered through RegisterForReconstruction before this point are switched to
        /// their destroyed look, and both timers are set to the even share of the total time.
        /// Example: 10 s and 4 buildings gives 2.5 s each.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();
            
            if (!Enabled)
                return;

            if (BuildingsToReconstruct.Count > 0)
            {
                // Reconstruct each building
                foreach (var building in BuildingsToReconstruct)
                {
                    building.ReconstructionShowDestroyedPhase();
                }
                reconstructionTimer = reconstructionStartingTimer = ConstantTime.FromSeconds(TimeBeforeAllReconstructStarted) / BuildingsToReconstruct.Count;
            }

            // Runs after all OnStart calls, so every prototype exists when the unlock list is
            // filled.
            FillAlreadyUnlockedBuildingsList();
        }

        /// <summary>
        /// Rebuilds the player's AlreadyUnlockedBuildings only in the build phase of a Build
        /// mission. A prototype's BuildingName is added when its upgrade can reach level 1 under
        /// just the keep, blacksmith, barrack and VIP level requirements. Prototypes lacking either
        /// an UpgradeComponent or a BuildingComponent are skipped.
        /// </summary>
        private void FillAlreadyUnlockedBuildingsList()
        {
            if ((Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build) && (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build))
            {
                PlayerProfileComponent playerProfile = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null ;

                if (playerProfile != null)
                {

                    // Cleared first, so names of buildings that no longer qualify drop out.
                    playerProfile.AlreadyUnlockedBuildings.Clear();
                    foreach (GameObject constructionObject in Constructions)
                    {
                        UpgradeComponent uc = constructionObject.GetComponent<UpgradeComponent>();
                        BuildingComponent bc = constructionObject.GetComponent<BuildingComponent>();
                        if (uc != null && bc != null)
                        {
                            if (uc.CanUpgradeToLevel(UpgradeConditions.KeepLevelRequired | UpgradeConditions.BlacksmithLevelRequired | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.VIPLevelRequired, 1))
                            {
                                playerProfile.AlreadyUnlockedBuildings.Add(bc.BuildingName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts down the reconstruction timer. It may start several buildings in one tick when
        /// the delta exceeds the interval.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (BuildingsToReconstruct.Count > 0)
            {
                reconstructionTimer -= Scene.ConstantDeltaTime;

                // Example: interval 2 s, timer 0.5 s, delta 3 s. The timer drops to -2.5, the
                // first start brings it to -0.5, the second to 1.5, and the loop stops with two
                // buildings started.
                while (BuildingsToReconstruct.Count > 0 && reconstructionTimer <= ConstantTime.Zero)
                {
                    reconstructionTimer += reconstructionStartingTimer; // Store any negative overflow into the next reconstruction's timer.
                    
                    // Choose a random building to start its reconstruction
                    BuildingComponent randomBuilding = BuildingsToReconstruct[Scene.Commander.Random.Next(BuildingsToReconstruct.Count)];
                    // Removed before starting, so each building is reconstructed once and the
                    // countdown stops when the list is empty.
                    BuildingsToReconstruct.Remove(randomBuilding);
                    randomBuilding.ReconstructionShowRebuildPhase(ConstantTime.FromSeconds(TimeForReconstruction));
                }
            }
        }

        // Building counts
        private void UpgradeComponent_AnyUpgradeCancelled(object sender, UpgradeEventArgs args)
        {
            // Args.Source is cast directly, so the source is expected to be an UpgradeComponent.
            // Objects without a BuildingComponent only mark the upgrade cache dirty.
            var building = ((UpgradeComponent)args.Source).GameObject.GetComponent<BuildingComponent>();
            if (building != null)
            {
                RefreshBuildingCount(building.BuildingName);
            }

            activeBuildingUpgradeDirty = true;
        }
        /// <summary>
        /// On completion it plays the finished or upgraded sound, marks the upgrade cache dirty and
        /// refreshes the building's count.
        /// </summary>
        private void UpgradeComponent_AnyUpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            UpgradeComponent upgradeCompo = args.Source as UpgradeComponent;

            var buildingCompo = upgradeCompo.GetComponent<BuildingComponent>();
			var hc = buildingCompo?.GetComponent<HealthComponent>();
			// Sounds play only with a HUD that wants an upgrade button for this building and a
			// HealthComponent that is Active.
			if (hud != null && buildingCompo != null && hud.NeedsUpgradeButton(buildingCompo) && hc != null && hc.Active)
            {
                // Must play a different sound depending on if upgrading a building or if the timer just finished simulating an upgrade (was away from the Kingdom)
                if ((!args.TimerSkipping.Skipped || !args.TimerSkipping.Paid) && !args.CompletedWhileAwayFromKingdom)
                {
					// Level 1 without a gate plays the finished sound, any level above 1 plays the
					// upgraded sound, and level 0 plays nothing.
					if (upgradeCompo.Level == 1 && upgradeCompo.GetComponent<GateComponent>() == null && !string.IsNullOrEmpty(ConstructionFinishedSfx))
						VoxManager.PlaySound(ConstructionFinishedSfx);
					else if (upgradeCompo.Level > 1 && !string.IsNullOrEmpty(ConstructionUpgradedSfx))
						VoxManager.PlaySound(ConstructionUpgradedSfx);
				}
			}

            activeBuildingUpgradeDirty = true;
            
            if (buildingCompo != null)
            {
                RefreshBuildingCount(buildingCompo.BuildingName);
            }
        }
        /// <summary>
        /// Queues the start sound for upgrades of buildings already above level 0 that were not
        /// paid with instant gems, then marks the upgrade cache dirty.
        /// </summary>
        private void UpgradeComponent_AnyUpgradeStarted(object sender, UpgradeEventArgs args)
        {
            var upgradeCompo = args.Source as UpgradeComponent;

            var buildingCompo = upgradeCompo.GetComponent<BuildingComponent>();
			var hc = buildingCompo?.GetComponent<HealthComponent>();
			if (!args.UseInstantGems && upgradeCompo.Level > 0 && hud != null && buildingCompo != null && buildingCounts != null && hud.NeedsUpgradeButton(buildingCompo) && hc != null && hc.Active)
            {
                if (!string.IsNullOrEmpty(ConstructionStartSfx))
					MoreSoundQueue.GetGlobalSoundQueue(Scene).QueueSound(ConstructionStartSfx);
            }

            activeBuildingUpgradeDirty = true;
        }

        /// <summary>
        /// Returns Item1 (upgrading plus built above level 0). An uncached name is computed on
        /// first use.
        /// </summary>
        public int GetBuildingCount(string buildingName)
        {
            Tuple<int, int> counts;
            if (buildingCounts.TryGetValue(buildingName, out counts))
            {
                return counts.Item1; // Total
            }
            return RefreshBuildingCount(buildingName).Item1; ;
        }
        /// <summary>
        /// Returns Item2 (built above level 0 only). An uncached name is computed on first use.
        /// </summary>
        public int GetBuiltBuildingCount(string buildingName)
        {
            Tuple<int, int> counts;
            if (buildingCounts.TryGetValue(buildingName, out counts))
            {
                return counts.Item2; // Built Only
            }
            return RefreshBuildingCount(buildingName).Item2; ;
        }
        /// <summary>
        /// Counts active buildings with this name and stores the pair. Example: barracks built at
        /// level 2, built at level 1 while upgrading, and a new one upgrading at level 0 unbuilt
        /// give total 3 and built 2. Buildings without an UpgradeComponent count in neither number.
        /// </summary>
        private Tuple<int, int> RefreshBuildingCount(string buildingName)
        {
            var buildings = Scene.EnumerateActiveComponents<BuildingComponent>().Where(X => X.BuildingName == buildingName).ToList();
            int total = buildings.Count(X =>
            {
                var upgradeCompo = X.GetComponent<UpgradeComponent>();
                return (X.IsBuilt && upgradeCompo != null && upgradeCompo.Level > 0) ||
                        (upgradeCompo != null && upgradeCompo.Upgrading);
            });
            int built = buildings.Count(X =>
            {
                var upgradeCompo = X.GetComponent<UpgradeComponent>();
                return X.IsBuilt && upgradeCompo != null && upgradeCompo.Level > 0;
            });

            buildingCounts[buildingName] = new Tuple<int, int>(total, built);
            return buildingCounts[buildingName];
        }    
        
        // Server Handler
        private void ConstructorComponent_BuildingBuilding(object sender, BuildingComponent e)
        {
            // For a gate, two real towers are created through the wall builder at the same
            // ±5.5-tile offsets used for the gate prototype, and named with suffixes _0 and _1.
            if (e.GetComponent<GateComponent>() != null)
            {
                // Build the two towers next to each door
                BuildAreaStatusComponent areaStatus = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<BuildAreaStatusComponent>();
                float sizeMult = areaStatus.TileSize;
                var position = e.GameObject.WorldPosition;

                Vector3[] deltaPosition =
                {
                    new Vector3(-5.5f * sizeMult, 0, 0.0f), // Adjust gate towers' position with the following formula: deltaPosition = 5.5 * (Keep's x-axis scale) * (tileSize)
                    new Vector3(5.5f * sizeMult, 0, 0.0f)
                };
                for (int i = 0; i < deltaPosition.Length; ++i)
                {
                    var newObject = wallBuilder.CreateTowerAt(position + deltaPosition[i]);
                    newObject.Name = newObject.Name + "_" + i;
                }
            }
            // Refreshing here makes the new building count as soon as it starts building.
            string buildingName = e.BuildingName;
            RefreshBuildingCount(buildingName);
        }

        /// <summary>
        /// Keeps the unlock list current whenever the profile is written.
        /// </summary>
        private void ConstructorComponent_OnSerializeProfile(object sender, EventArgs e)
        {
            FillAlreadyUnlockedBuildingsList();
        }

        /// <summary>
        /// Undoes each hook added in OnStart and destroys all prototypes, leaving Constructions
        /// empty.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeOnBuildMenuOpened");
                hud.RemoveNativeFunctionOverride("NativeOnBuildMenuTabOpened");
            }

            Scene.GetGlobalComponent<ProfileComponent>().OnSerializeProfile -= ConstructorComponent_OnSerializeProfile;

            Scene.RemoveHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeCancelledEvent, UpgradeComponent_AnyUpgradeCancelled);
            Scene.RemoveHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_AnyUpgradeCompleted);
            Scene.RemoveHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeStartedEvent, UpgradeComponent_AnyUpgradeStarted);

            BuildingBuilding -= ConstructorComponent_BuildingBuilding;

            foreach (var construction in Constructions)
            {
                construction.Destroy();
            }
            Constructions.Clear();
        }

        /// <summary>
        /// Advances the remove-building confirmation dialog each frame.
        /// </summary>
        public override void OnPostUpdate()
        {
            base.OnPostUpdate();

            removeBuildingConfirmation.Update();
        }

        /// <summary>
        /// Opening the build window with a preview active cancels that preview and clears the
        /// build-control target.
        /// </summary>
        private void OnBuildMenuOpened()
        {
            // If the player just clicked the 'Open Build Window' button, use that to cancel the selected building/wall

            if (CurrentConstruction != null)
            {
                Cancel();
            }
        }

        /// <summary>
        /// For each prototype in the opened category whose name is not yet in
        /// NewBuildingNotification, it calls SelectBuildingForTheFirstTime when the prototype has
        /// no UpgradeComponent or can upgrade under the listed conditions, and no built building in
        /// the scene shares its GameObject name.
        /// </summary>
        private void OnBuildMenuTabOpened(string categoryNameId)
        {
            var playerObject = Scene.GetPlayer();
            if (playerObject != null)
            {
                var profile = playerObject.GetComponent<PlayerProfileComponent>();
                if (profile != null)
                {
                    // Snapshot of every scene object with a built BuildingComponent. Matching
                    // against it is by GameObject name, not BuildingName.
                    var builtBuildings = Scene.Root.AllChildren.Where(x => x.GetComponent<BuildingComponent>() != null && x.GetComponent<BuildingComponent>().IsBuilt).ToList();

                    // Every prototype is expected to carry a BuildingComponent here; prototypes
                    // with an empty CategoryNameId never match.
                    foreach (var construction in Constructions.Where(X => !string.IsNullOrEmpty(X.GetComponent<BuildingComponent>().CategoryNameId) && X.GetComponent<BuildingComponent>().CategoryNameId.CompareTo(categoryNameId) == 0))
                    {
                        if (!profile.NewBuildingNotification.Contains(construction.Name))
                        {
                            // if building is not upgradeable OR can be upgraded, and none of it has been built yet
                            UpgradeConditions conditions = UpgradeConditions.None;
                            if ((construction.GetComponent<UpgradeComponent>() == null ||
                                 construction.GetComponent<UpgradeComponent>().CanUpgrade(UpgradeConditions.KeepLevelRequired |
                                                                                            UpgradeConditions.BlacksmithLevelRequired |
                                                                                            UpgradeConditions.BarrackLevelRequired |
                                                                                            UpgradeConditions.BuildingCountMaxLimit |
                                                                                            UpgradeConditions.BuildingCountLimit |
                                                                                            UpgradeConditions.ItemInInventory |
                                                                                            UpgradeConditions.PlayerLevelRequired |
                                                                                            UpgradeConditions.VIPLevelRequired,
                                                                                            out conditions)) &&
                                !builtBuildings.Where(X => X.Name == construction.Name).Any()
                               )
                            {
                                profile.SelectBuildingForTheFirstTime(construction.Name);
                            }
                        }
                    }
                }
            }
        }

        // Build the building, prompting for payment if applicable 
        public void Build()
        {
            // When the pay popup is shown, canBuild returns false; the preview is cancelled and
            // the build happens later from the popup answer, using the id and position saved in
            // popupContext. When no popup is shown, the build continues below right away.
            if (CurrentConstruction != null)
            {
                if (!this.canBuild(currentBuildingId, CurrentConstruction.WorldPosition))
                {
                    Cancel();
                    return;
                }

                // Wall towers may need existing walls removed. The amount sums their SalvageCost,
                // and gemCost counts the walls found.
                if (CurrentConstruction.GetComponent<BuildingComponent>().BuildingType == BuildingComponent.Category.WallTower)
                {
                    // Pay for removing walls
                    int amount = 0;
                    int gemCost = 0;

                    var playerObject = Scene.GetPlayer();
                    if (playerObject != null)
                    {
                        var profile = playerObject.GetComponent<PlayerProfileComponent>();
                        if (profile != null)
                        {
	                        List<SalvageableResourceComponent> wallsToRemove = wallBuilder.GetSalvageableToRemove(CurrentConstruction.WorldPosition).ToList();
                            foreach (SalvageableResourceComponent walls in wallsToRemove)
                            {
                                amount += walls.SalvageCost; gemCost++;
                            }
                        }
                    }

                    // With at least one wall to remove and a HUD, the salvage popup is shown and
                    // only answer 1 builds. Otherwise the build goes ahead directly.
                    if (gemCost > 0 && hud != null)
                    {
                        // Prompt for payment after saving position
                        popupListener = hud.AddEventListener("PAYGEM_POPUP_PROMPT", new Action<Dictionary<string, object>>(answer =>
                        {
                            switch (Convert.ToInt32(answer["result"], System.Globalization.CultureInfo.InvariantCulture))
                            {
                                case 1: // Yes pay
                                    // Build + Remove (cost/gem)
                                    Build(currentBuildingId, CurrentConstruction.WorldPosition, false);
                                    break;
                            }
                            hud.RemoveEventListener(popupListener);
                            popupListener = null;
                        }));
                        // Only the first of the four resource slots carries the salvage amount.
                        hud.ShowSalvageResourcesPopup(new int[] { amount, 0, 0, 0 }, gemCost);
                    }
                    else
                    {
                        // Not allowed to pay, just build normaly
                        Build(currentBuildingId, CurrentConstruction.WorldPosition, false);
                    }
                }
                else
                {
                    // Non-wall buildings build directly once canBuild has allowed it.
                    Build(currentBuildingId, CurrentConstruction.WorldPosition, false);
                }
            }
        }

        // Shows the payment popup for the passed building and registers the handler for the player's answer.
        // Returns true if no payment popup was shown.
        bool canBuild(int buildingId, Vector3 position)
        {
            // Saved before the popup opens so the answer handler can build this exact id and
            // position.
            popupContext = new object[] { buildingId, position };

            // Registered before ShowBuildingPayPopup. If the popup does not show, the listener is
            // removed again below.
            popupListener = hud.AddEventListener("PAYGEM_POPUP_PROMPT", new Action<Dictionary<string, object>>(answer =>
            {
                int paidType = Convert.ToInt32(answer["result"], System.Globalization.CultureInfo.InvariantCulture); // 0 = cancel, 1 = upgrade, 2 = instant
                var @params = (object[])popupContext;
                switch (paidType)
                {
                    case 0:
                        Cancel();
                        break;
                    // Buys the build with gems. The price is the gem value of the missing currency
                    // plus, when another upgrade on the same channel is running and this building
                    // has a build time, the gem value of that upgrade's remaining time. Example:
                    // 30 gems of currency and 20 gems of time cost 50, so a player with 40 gets a
                    // no-gems event for 10.
                    case 1:
                        var ConstructionUpgrade = @params != null ? Constructions[(int)@params[0]].GetComponent<BuildingUpgradeComponent>() : null;
                        var activeBuildingUpgrade = ConstructionUpgrade != null ? GetActiveBuildingUpgrade(ConstructionUpgrade.UpgradeChannel) : null;
                        
                        CurrencyManagerComponent currency = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
                        List<CurrencyAmount> remaining = new List<CurrencyAmount>();
                        if (ConstructionUpgrade != null)
                            currency.HasCurrency(ConstructionUpgrade.NextCost, out remaining);
                        
                        GemConverterComponent converter = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<GemConverterComponent>();
                        var gems = activeBuildingUpgrade != null && ConstructionUpgrade != null && ConstructionUpgrade.NextUpgradeTime != ConstantTime.Zero ?
                                        converter.ConvertTimeToGemWithCostReductionBooster(activeBuildingUpgrade.TimeRemaining, BoosterType.Upgrading, activeBuildingUpgrade.BoosterCategory, ConvertionType.Upgrades) : 0;
                        gems += converter.ConvertCurrencyToGem(remaining);
                        
                        var playerProfile = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                        if (playerProfile != null && gems > playerProfile.Gems)
                        {
                            playerProfile.DispatchEventNoGems(gems - playerProfile.Gems);
                        }
                        else
                        {
                            // Finishing the blocking upgrade's timer first lets the RPC Build pass
                            // its check on the active upgrade.
                            if (activeBuildingUpgrade != null && ConstructionUpgrade != null && ConstructionUpgrade.NextUpgradeTime != ConstantTime.Zero)
                            {
                                // We could not pay for the building upgrade but we bought the upgrade using gems!
                                activeBuildingUpgrade.SkipTimer();
                            }

                            if (@params != null)
                            {
                                Build((int)@params[0], (Vector3)@params[1], false);
                            }
                        }
                        break;
                    // Answer 2 builds with useInstantGems set, which skips the active-upgrade
                    // check in the RPC Build.
                    case 2:
                        if (@params != null)
                        {
                            Build((int)@params[0], (Vector3)@params[1], true);
                        }
                        break;
                }
                // Runs after any answer, including unknown codes, so the listener and context
                // never outlive one popup.
                popupContext = null;
                GameplaySceneExtentions.GetGameplay(Scene).GetComponent<HUDComponent>().RemoveEventListener(popupListener);
                popupListener = null;
            }));

            // Pricing comes from the prototype's BuildingUpgradeComponent at level 1. Wall towers
            // without one are priced from the first wall prototype's AssetUpgradeComponent. Other
            // buildings fall back to empty costs, zero time and channel 0.
            var selectedConstruction = Constructions[buildingId].GetComponent<BuildingComponent>();
            List<CurrencyAmount> currencyAmounts = new List<CurrencyAmount>();
            ConstantTime constructionTime = ConstantTime.Zero;
            List<string> boosterCategories = new List<string>();
            int upgradableId = 0;

            var buildingUpgrade = selectedConstruction.GetComponent<BuildingUpgradeComponent>();
            if (buildingUpgrade != null)
            {
                currencyAmounts = buildingUpgrade.CostForLevel(1);
                constructionTime = buildingUpgrade.NextUpgradeTime;
                boosterCategories = buildingUpgrade.BoosterCategory;
                upgradableId = buildingUpgrade.UpgradeChannel;
            }
            else if (selectedConstruction.BuildingType == BuildingComponent.Category.WallTower)
            {
                var wallUpgrade = GetWallPrototype(0).GetComponent<AssetUpgradeComponent>();
                currencyAmounts = wallUpgrade.CostForLevel(1);
                constructionTime = wallUpgrade.NextUpgradeTime;
                boosterCategories = wallUpgrade.BoosterCategory;
                upgradableId = wallUpgrade.UpgradeChannel;
            }
			
	        // A false result from the HUD means no popup is showing, so the listener is undone and
	        // the caller may build at once.
	        if (!hud.ShowBuildingPayPopup(currencyAmounts, constructionTime, selectedConstruction.DisplayNameId, BuildActionId, boosterCategories, upgradableId))
            {
                popupContext = null;
                GameplaySceneExtentions.GetGameplay(Scene).GetComponent<HUDComponent>().RemoveEventListener(popupListener);
                popupListener = null;
		        return true;
	        }
	        return false;
        }

        // The server handler
        [RPC]
        public bool Build(int buildingId, Vector3 position, bool useInstantGems)
        {
            // Ids outside Constructions are refused. The rest of the method runs only when
            // this.Command returns true for the same arguments.
            if (buildingId < 0 || buildingId >= Constructions.Count)
                return false;

            if (!this.Command("Build", buildingId, position, useInstantGems))
                return false;

            var building = Constructions[buildingId].GetComponent<BuildingComponent>();
            // Every prototype passed here needs an UpgradeComponent, since its UpgradeChannel is
            // read unconditionally below.
            var upgradeCompo = Constructions[buildingId].GetComponent<UpgradeComponent>();

            // We cannot build a building if:
            //   - we don't have enough resources
            //   - a resource building is upgrading (we allow to build walls because there is another button to instant build the wall when using the context menu)
            //   - a resource building is already constructing (we allow to build walls because there is another button to instant build the wall when using the context menu)
            var activeUpgrade = GetActiveBuildingUpgrade(upgradeCompo.UpgradeChannel);

            // Unless instant gems are used, a non-wall building that has a build time is refused
            // while another upgrade on its channel is running.
            if (!useInstantGems && activeUpgrade != null && upgradeCompo.NextUpgradeTime != ConstantTime.Zero && building.BuildingType != BuildingComponent.Category.WallTower)
            {
                return false;
            }

            BuildingComponent buildingScript = null;
            if (building.BuildingType != BuildingComponent.Category.WallTower)
            {
                // Building a building

                if (!building.IsPositionValid(position))
                {
                    return false; // Don't even tell the client, this should only happen if the client lied.
                }

                // Spawn an actual construction from the selected prototype
                var constructionObj = Scene.Root.AddGameObject(Constructions[buildingId].Template, position, null, null, CreateOptions.SkipFinishCreate);
                // The real object is created from the prototype's template rather than the
                // stripped prototype, and IsBuilt is cleared before FinishCreate, as in OnStart.
                buildingScript = constructionObj.GetComponent<BuildingComponent>();
                buildingScript.IsBuilt = false;
                constructionObj.FinishCreate();

                // The new object's own Build call decides success; on failure no event is raised
                // and no sound plays.
                if (!buildingScript.Build(false, useInstantGems))
                {
                    return false;
                }

                var gateCompo = constructionObj.GetComponent<GateComponent>();

                // When a building is built, let everyone know
                if (BuildingBuilding != null)
                {
                    // Raised before selection and repeat placement, so listeners such as the
                    // gate-tower handler run first.
                    BuildingBuilding(this, buildingScript);
                }

                if (!Scene.Headless)
                {
                    // Gates and instant-gem builds play no start sound.
                    if (hud != null && hud.NeedsUpgradeButton(buildingScript) && gateCompo == null && !useInstantGems)
                    {
                        if (!string.IsNullOrEmpty(ConstructionStartSfx))
	                        MoreSoundQueue.GetGlobalSoundQueue(Scene).QueueSound(ConstructionStartSfx);
                    }
                }
            }
            else
            {
                // Spawn a wall or tower from the selected prototype
                
                // Pay for the removal of any walls
                var playerObject = Scene.GetPlayer();
                // Wall branch: removing walls in the way is paid for before the wall builder is
                // called, and only when a player with a profile exists.
                if (playerObject != null)
                {
                    var profile = playerObject.GetComponent<PlayerProfileComponent>();
                    if (profile != null)
                    {
                        int amount = 0;
                        List<SalvageableResourceComponent> salvageables = wallBuilder.GetSalvageableToRemove(position).ToList();
                        if (salvageables.Count > 0)
                        {
                            foreach (SalvageableResourceComponent salvageable in salvageables)
                            {
                                // A single wall the player's keep level cannot remove aborts the
                                // whole build before anything is charged.
                                if (salvageable.KeepLevelRequired > profile.KeepLevel) return false;
                                amount += salvageable.SalvageCost;
                            }

                            int[] cost = { amount, 0, 0, 0 };
                            int[] paid;
                            int gemPaid = 0;

                            // We changed the resources paying to pay first from keep resources and then if missing from outpost resources.
                            if (!resources.HasResources(cost, out paid))
                            {
                                // The part reported in paid is converted to gems and taken off
                                // cost, and the rest of cost is then charged as resources.
                                // Example: cost 100 with paid 30 leaves 70 taken from resources
                                // plus the gem price of 30.
                                for (int i = 0; i < cost.Length; ++i)
                                    cost[i] -= paid[i];

                                var gameplay = Scene.GetGameplay();
                                var converter = gameplay.GetComponent<GemConverterComponent>();
                                gemPaid = converter.ConvertResourceToGem(paid); // Convert resources needed into gems

                                if (profile.Gems >= gemPaid && resources.HasResources(cost))
                                {
                                    resources.RemoveResources(cost);
                                    profile.RemoveGems(gemPaid);
                                }
                                else
                                {
                                    // The shortfall is reported and nothing is removed from either
                                    // resources or gems.
                                    profile.DispatchEventNoGems(gemPaid - profile.Gems);
                                    return false;
                                }
                            }
                            else if (!resources.RemoveResources(cost)) // We can all the resources from the first placed building (keep)
                            {
                            }

                            // Count how many resources the removed walls give us back
                            var salvaged = new int[4];
                            // Salvage is summed per resource type index, and the per-wall result
                            // buffer is not kept.
                            for (int i = 0; i < salvageables.Count; ++i)
                            {
                                int[] result = new int[4];
                                int sum = salvageables[i].ProcessResources(result, 0);
                                salvaged[salvageables[i].ResourceType.ToInt()] += sum;
                            }

                            // Paid carries the resource part after the gem share was subtracted,
                            // while Cost keeps the full amount.
                            RaiseEvent(SalvageableResourceComponent.OnResourceSalvagedEvent, new SalvagedResourceEventArgs()
                                                                                                    { NumberOfSalvage = salvageables.Count, Salvage = salvaged, Cost = new int[] { amount, 0, 0, 0 }, Paid = cost, GemsPaid = gemPaid });
                        }
                    }
                }

                // The wall position is checked only after the payment steps above.
                if (!wallBuilder.IsPositionValid(position))
                    return false; // Don't even tell the client, this should only happen if the client lied.

                // Remove all the wall that might be blocking the building
                var newConstruction = wallBuilder.Build(position);
                buildingScript = newConstruction.GetComponent<BuildingComponent>();

                // Play a little sound the player can hear when building a new wall
                VoxManager.PlaySound(AddWallSound);

                if (OnWallTowerBuilt != null)
                {
                    OnWallTowerBuilt(this, EventArgs.Empty);
                }
            }

            // The new building becomes the build controls' selected target, placed and not moving.
            if (buildControls != null)
            {
                buildControls.TargetObject = buildingScript.GameObject;
                buildControls.Target.TargetBuildingPlacement.Selected = true;
                buildControls.Target.TargetBuildingPlacement.IsMoving = false;
            }

            var buildingPlacementCompo = buildingScript.GetComponent<BuildingPlacementComponent>();
            var buildingUpgradeCompo = buildingScript.GetComponent<BuildingUpgradeComponent>();
            if (buildingUpgradeCompo != null)
            {
                int totalCount, built, limit;
                buildingUpgradeCompo.GetBuildingCounts(out totalCount, out built, out limit);

                // Repeat placement needs the prototype to allow repeat builds and the counts
                // reported by the new building's upgrade component to satisfy totalCount < built.
                if (buildingPlacementCompo.RepeateBuild && totalCount < built)
                {
                    SpawnNextConstruction(buildingScript);
                    // The next preview starts in moving mode so the player can adjust it straight
                    // away.
                    if (CurrentConstruction != null) 
                        CurrentConstruction.GetComponent<BuildingPlacementComponent>().IsMoving = true;
                }
            }

            return true;
        }

        // Move selected building to its new position
        public void Move()
        {
            // Uses the selected object's LocalPosition as the target, whereas the GameObject
            // overload uses its WorldPosition.
            if (buildControls != null && buildControls.TargetObject != null)
                Move(buildControls.TargetObject, buildControls.TargetObject.LocalPosition);
        }

        /// <summary>
        /// Commits the building at the position it already occupies.
        /// </summary>
        public void Move(GameObject building)
        {
            Move(building, building.WorldPosition);
        }
        
        // The server handler
        [RPC]
        public bool Move(GameObject building, Vector3 position)
        {
            if (!this.Command("Move", building, position))
                return false;

            // Any BuildingComponent.Move result is returned as is; MovedBuilding fires only on
            // success.
            bool result = building.GetComponent<BuildingComponent>().Move(position);

            if (result && this.MovedBuilding != null)
                MovedBuilding(this, building);

            return result;
        }
        
        // Cancel the building preview and remove the prototype in the scene
        public void Cancel(bool removeTarget = true)
        {
            // Clears the wall builder's validity display. Passing false keeps the build-controls
            // target selected.
            wallBuilder.UnsetPositionValidity();

            if (removeTarget)
                buildControls.TargetObject = null;

            if (CurrentConstruction != null)
            {
                // The prototype is only disabled, so it stays in Constructions for the next
                // preview.
                CurrentConstruction.Enabled = false;
                CurrentConstruction = null;
            }
        }


        /// <summary>
        /// Returns null when headless. When a preview is already active, it returns that preview
        /// unchanged and ignores id and pos. A null pos leaves the prototype wherever it last was.
        /// </summary>
        public GameObject SpawnConstruction(int id, Vector3? pos)
        {
            if (Scene.Headless)
                return null;

            if (CurrentConstruction == null)
            {
                CurrentConstruction = Constructions[id];
                if (pos != null)
                    CurrentConstruction.WorldPosition = pos.Value;
                CurrentConstruction.Enabled = true;
                CurrentConstruction.GetComponent<BuildingPlacementComponent>().PrototypeInit(pos);
                currentBuildingId = id;

                if (!string.IsNullOrEmpty(SpawnConstructionPrototypeSfx))
                    VoxManager.PlaySound(SpawnConstructionPrototypeSfx);
            }

            return CurrentConstruction;
        }

        /// <summary>
        /// Tries to place the next copy in a row. Offsets are one footprint in each of four
        /// directions. Example: size 2x3 and TileSize 4 give (8,0,0), (0,0,12), (-8,0,0) and
        /// (0,0,-12).
        /// </summary>
        void SpawnNextConstruction(BuildingComponent currentBuilding)
        {
            var lastBuilding = lastRepeatableBuilding;
            lastRepeatableBuilding = currentBuilding;

            Vector2 size = currentBuilding.Size;
            Vector3 maxPosition = currentBuilding.GameObject.WorldPosition;
            Vector3[] delta =
            {
                new Vector3(size.X * PlacementGrid.TileSize, 0, 0),
                new Vector3(0, 0, size.Y * PlacementGrid.TileSize),
                new Vector3(-size.X * PlacementGrid.TileSize, 0, 0),
                new Vector3(0, 0, -size.Y * PlacementGrid.TileSize),
            };

            var completedBuildingComponents = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt);

            bool hasPlacedYetDone = false;
            Vector3 PlacedPosition = Vector3.Zero;

            foreach (var anotherBuilding in completedBuildingComponents)
            {
                BuildingPlacementComponent BP = anotherBuilding.GameObject.GetComponent<BuildingPlacementComponent>();
                if (BP != null && BP.RepeateBuild)
                {
                    // When a built repeatable building covers the spot one step in direction i,
                    // the spot one step the opposite way, (i+2)%4, is a candidate, so the row
                    // grows away from that neighbour.
                    for (int i = 0; i < 4; ++i)
                    {
                        Vector3 anotherWorldPosition = maxPosition + delta[i];
                        Vector3 worldPosition = maxPosition + delta[(i + 2) % 4];

                        if (anotherBuilding.Area.Contains(new Vector2(anotherWorldPosition.X, anotherWorldPosition.Z)) &&
                            currentBuilding.IsPositionValid(worldPosition))
                        {
                            // A neighbour that is the previously repeated building wins at once.
                            // Any other match keeps only the last candidate found.
                            if (anotherBuilding == lastBuilding)
                            {
                                SpawnConstruction(currentBuildingId, worldPosition);
                                return;
                            }

                            PlacedPosition = worldPosition;
                            hasPlacedYetDone = true;
                        }
                    }
                }
            }
            
            if (hasPlacedYetDone)
            {
                SpawnConstruction(currentBuildingId, PlacedPosition);
            }
            else
            {
                // With no neighbour match, it picks the direction with the most consecutive valid
                // steps, and on ties the earlier direction stays. Example: steps 0, 3, 3, 1 pick
                // direction 1. With no valid step at all, the preview spawns without a position.
                int maxDirection = 0;
                int step = 0;
                for (int dir = 0; dir < 4; ++dir)
                {
                    int _step = 0;
                    while (currentBuilding.IsPositionValid(maxPosition + (_step + 1) * delta[dir]))
                    {
                        ++_step;
                    }

                    if (_step > step)
                    {
                        step = _step;
                        maxDirection = dir;
                    }
                }

                SpawnConstruction(currentBuildingId, step > 0 ? maxPosition + delta[maxDirection] : null);
            }
        }

        /// <summary>
        /// Allowed only in a VanguardBuild mission for buildings that can be demolished, and those
        /// checks run before Command. The preview is cancelled, listeners are told, and then the
        /// object is destroyed.
        /// </summary>
        [RPC]
        public bool DemolishBuilding(BuildingComponent building)
        {
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType != PhaseComponent.MissionType.VanguardBuild || !building.CanBeDemolished)
                return false;
            if (!this.Command("DemolishBuilding", building))
            {
                return false;
            }

            // Stop building the selected item
            if (!Scene.Headless)
                Cancel();

            if (this.DemolishedBuilding != null)
            {
                this.DemolishedBuilding(this, building);
            }

            // Destroy the building
            building.GameObject.Destroy();

            return true;
        }

        #region Wall Builder handlers

        /// <summary>
        /// Refused while the wall builder is removing a wall. The tower is always set, but the
        /// validity display and tower preview are skipped when headless.
        /// </summary>
        [RPC]
        public bool SetupWallBuilder(BuildingComponent tower)
        {
            if (wallBuilder.IsRemovingWall)
                return false;

            if (!this.Command("SetupWallBuilder", tower))
            {
                return false;
            }

            wallBuilder.SetTower(tower);
            if (!Scene.Headless)
            {
                wallBuilder.SetPositionValidity();
                wallBuilder.SpawnTowerPrototype();
            }

            return true;
        }

        /// <summary>
        /// The wall builder is pointed at this tower before removing it.
        /// </summary>
        [RPC]
        public bool RemoveTower(BuildingComponent tower)
        {
            if (!this.Command("RemoveTower", tower))
            {
                return false;
            }

            wallBuilder.SetTower(tower);
            wallBuilder.RemoveTower(tower);

            // Play a little sound the player can hear when playing removing a wall
            VoxManager.PlaySound(RemoveWallSound);

            return true;
        }

        /// <summary>
        /// The index is 0 to 3, into wallIds. canBuild prices walls from index 0.
        /// </summary>
        public BuildingComponent GetWallPrototype(int i)
        {
            return Constructions[wallIds[i]].GetComponent<BuildingComponent>();
        }

        public BuildingComponent GetTowerPrototype()
        {
            return Constructions[towerId].GetComponent<BuildingComponent>();
        }

        public void SpawnTowerPrototype(Vector3 position)
        {
            SpawnConstruction(towerId, position);
        }

        public Vector3 SnapTowerPosition(Vector3 currentPosition, Vector3 newPosition)
        {
            return wallBuilder.SnapTowerPosition(currentPosition, newPosition);
        }

        public bool IsWallPositionValid(Vector3 position)
        {
            return wallBuilder.IsPositionValid(position);
        }

        /// <summary>
        /// Non-wall building types are never allowed to build walls.
        /// </summary>
        public bool CanBuildWall(BuildingComponent building)
        {
            if (building.BuildingType == BuildingComponent.Category.WallTower)
                return wallBuilder.CanBuildWall(building);
            return false;
        }

        public bool HasBuiltMaximumAmountOfWalls()
        {
            if (wallBuilder != null)
                return wallBuilder.HasBuiltMaximumNumberOfWalls();
            return false;
        }

        /// <summary>
        /// Returns -1 when no wall builder exists, meaning outside the build phase.
        /// </summary>
        public int NextKeepLevelToAddMoreWalls()
        {
            if (wallBuilder != null)
                return wallBuilder.KeepLevelRequiredToAddMoreWalls();
            return -1;
        }

        /// <summary>
        /// Only wall towers can be removed through the wall builder.
        /// </summary>
        public bool CanRemoveTower(BuildingComponent tower)
        {
            if (tower.BuildingType == BuildingComponent.Category.WallTower)
                return wallBuilder.CanRemoveTower(tower);
            return false;
        }

        public void RemoveTowerPrompt(BuildingComponent tower)
        {
            wallBuilder.RemoveTowerPrompt(tower);
        }

        public void ShowRemoveBuildingPopup(BuildingComponent building, Action<bool> confirmAction)
        {
            if (removeBuildingConfirmation != null)
                removeBuildingConfirmation.ShowDialog(building, confirmAction);
        }

        public void HideRemoveBuildingPopup()
        {
            if (removeBuildingConfirmation != null && removeBuildingConfirmation.IsVisible)
                removeBuildingConfirmation.HideDialog();
        }

        public bool ShowingRemoveWallPopup
        {
            get { return removeBuildingConfirmation != null && removeBuildingConfirmation.IsVisible; }
        }

        /// <summary>
        /// The tower position is forwarded only while the tower prototype is enabled as the
        /// preview.
        /// </summary>
        public void PrototypePositionUpdated()
        {
            if (Constructions[towerId].Enabled)
                wallBuilder.UpdateTowerPosition();
        }

        /// <summary>
        /// Forces a count refresh for the given building's name.
        /// </summary>
        public void DebugWasBuilt(BuildingComponent building)
        {
            RefreshBuildingCount(building.BuildingName);
        }

        /// <summary>
        /// Editor-only check, skipped when a HUD exists. Each overlapping pair of built buildings
        /// is drawn once as two red boxes 25 units tall, with area X/Y mapped to world X/Z.
        /// </summary>
        public override void OnEditorUpdate()
        {
            base.OnEditorUpdate();

            if (hud != null)
                return;

            // Draw overlapping rectangles (for debugging purpose)

            var buildingComponentss = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt).ToList();
            for (int i = 0; i < buildingComponentss.Count; ++i)
            {
                Rect area = buildingComponentss[i].Area;
                for (int j = i + 1; j < buildingComponentss.Count; ++j)
                {
                    Rect otherArea = buildingComponentss[j].Area;

                    if (area.Overlaps(otherArea))
                    {
                        DrawDebug.DrawAABB(new Vector3(area.X, 0, area.Y), new Vector3(area.XMax, 25, area.YMax), Color.Red);
                        DrawDebug.DrawAABB(new Vector3(otherArea.X, 0, otherArea.Y), new Vector3(otherArea.XMax, 25, otherArea.YMax), Color.Red);
                    }
                }
            }
        }

        /// <summary>
        /// Resource buildings are never queued. Buildings added before OnPostStart get their
        /// destroyed phase shown and set the pacing interval there.
        /// </summary>
        public void RegisterForReconstruction(BuildingComponent building)
        {
            if (building.BuildingType != BuildingComponent.Category.Resource)
                BuildingsToReconstruct.Add(building);
        }

        #endregion // Wall Builder handler

        #region Sequence accessible functions

        /// <summary>
        /// Entries must be strings; empty ones are dropped before being passed on.
        /// </summary>
        [Scriptable]
        public void SetValidWallDir(List<object> dirs)
        {
            if (wallBuilder != null)
                wallBuilder.SetValidWallDir(dirs.Cast<string>().Where(x => !string.IsNullOrEmpty(x)).ToList());
        }

        [Scriptable]
        public void ClearValidWallDir()
        {
            if (wallBuilder != null)
                wallBuilder.ClearValidWallDir();
        }

        /// <summary>
        /// Returns 0 when no wall builder exists.
        /// </summary>
        public int GetCurrentNumberOfWalls()
        {
            if (wallBuilder != null)
            {
                return wallBuilder.GetNumberOfWalls();
            }
            return 0;
        }
        /// <summary>
        /// Returns 0 when no wall builder exists.
        /// </summary>
        public int GetCurrentMaximumNumberOfWalls()
        {
            if (wallBuilder != null)
            {
                return wallBuilder.GetMaximumWalls();
            }
            return 0;
        }

        /// <summary>
        /// Returns false when no wall builder exists; otherwise the wall builder's own result is
        /// returned.
        /// </summary>
        public bool BuildRandomWall(BuildingComponent tower)
        {
            if (wallBuilder != null)
                return wallBuilder.BuildRandomWall(tower);
            return false;
        }


        #endregion // Sequence accessible function
    }
}
