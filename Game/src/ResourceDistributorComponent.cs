/*
 * Fills the scene's resource storages and production buildings with lootable amounts when an
 * attack phase starts. OnPostStart collects storage and production components from root children
 * not named "Gameplay". It then picks a branch by matching the current level path against the
 * campaign, TLE and neutral PvE map lists, or by the PvP check. PvE branches give one total per
 * resource type to DistributeResourcesPvE, which spreads it by capacity. The PvP branch derives
 * storage and production totals from the keep-level table, caps or tops them up, and gives them to
 * DistributeResourcesPvP; the amounts added by the top-up are read back through the public
 * getters.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Game
{
    [Component("Game Specific/Resources/ResourceDistributor")]
    [KeepInHeadlessMode(true)]
    public class ResourceDistributorComponent : PropertyTableComponent
    {
        /// <summary>
        /// Per-type lists indexed by the enum's integer value, each built with four entries;
        /// PvPLootLimit caps storage plus production per type before the lootable percentage is
        /// applied.
        /// </summary>
        public List<int> PvPLootLimit { get; set; }
        /// <summary>
        /// Subtracted from PvPLootLimit to get the cap, and returned by GetLootBonus only while in
        /// PvP.
        /// </summary>
        public List<int> PvPLootBonus { get; set; }
        /// <summary>
        /// Floor per type: a smaller PvP total is raised to it when the gameplay capacity for that
        /// type is positive, and the added amount is recorded as unstealable.
        /// </summary>
        public List<int> PvPMinimalLoot { get; set; }

        public ResourceDistributorComponent()
        {
            // The PvP branch reads its per-keep-level percentages from the property table loaded
            // from this path.
            DatabasePath = "Design/Siege_Data.xls";

            PvPLootLimit = new List<int> { 200000, 200000, 200000, 200000 };
            PvPLootBonus = new List<int> { 0, 0, 0, 0 };
            PvPMinimalLoot = new List<int> { 100, 100, 100, 100 };
        }

        /// <summary>
        /// Filled in OnPostStart; both distribution methods read them, so they must not run before
        /// it.
        /// </summary>
        private List<ResourceStorageComponent> AllStorages;
        private List<ResourceProductionComponent> AllProductions;

        /// <summary>
        /// Sizes the per-type factor and unstealable arrays.
        /// </summary>
        private static readonly int ResourceTypeCount = Enum.GetNames(typeof(ResourcesComponent.ResourceType)).Length;

        /// <summary>
        /// Written with +=, not assigned, during the PvP minimum-loot top-up.
        /// </summary>
        private int[] unstealablePvpStorageRes = new int[ResourceTypeCount];
        private int[] unstealablePvpProductionRes = new int[ResourceTypeCount];

        public override void OnPostStart()
        {
            base.OnPostStart();
            // Components under the root child named "Gameplay" are left out of both lists, so
            // distribution never touches them.
            AllStorages = Scene.Root.Children.Where(x => x.Name != "Gameplay").SelectMany(x => x.AllComponents).OfType<ResourceStorageComponent>().ToList();
            AllProductions = Scene.Root.Children.Where(x => x.Name != "Gameplay").SelectMany(x => x.AllComponents).OfType<ResourceProductionComponent>().ToList();

            // All distribution happens only in the Attack phase; in any other phase the buildings
            // keep their values.
            PhaseComponent.Phase currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            if (currentPhase == PhaseComponent.Phase.Attack)
            {
                GameObject gameplayObj = Scene.GetGameplay();
                SinglePlayerMapsComponent singlePlayerMaps = gameplayObj.GetComponent<SinglePlayerMapsComponent>();
                // The three lookups are tested in the order campaign, TLE, neutral, so a level
                // found in several lists uses the first match, and the PvP check runs only when
                // none match.
                SinglePlayerMapsComponent.MapInfo mapInfo = singlePlayerMaps.Maps.FirstOrDefault(x => x.MapFile == Scene.CurrentLevelPath);
                SinglePlayerMapsComponent.TleMapInfo tleMapInfo = singlePlayerMaps.TleMapInfos.FirstOrDefault(x => x.TleMapFile == Scene.CurrentLevelPath);
                SinglePlayerMapsComponent.NeutralPVEMapInfo neutralMapInfo = singlePlayerMaps.NeutralPVEMapsInfo.FirstOrDefault(x => x.MapFile == Scene.CurrentLevelPath);

                if (mapInfo != null)
                {
                    GameObject player = Scene.GetPlayer();
                    // With no player the looted amounts stay zero; otherwise each type gets the
                    // map's loot minus the profile's value for this map file, and a negative
                    // result is clamped to 0 in DistributeResourcesPvE.
                    List<int> lootedResources = new List<int>() { 0, 0, 0, 0 };

                    if (player != null)
                    {
                        PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
                        lootedResources = playerProfile.GetLootedResourceByMission(mapInfo.MapFile);
                    }

                    foreach (var type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))                    
                        DistributeResourcesPvE((ResourcesComponent.ResourceType)type, mapInfo.Loot[(int)type] - lootedResources[(int)type]);
                }
                else if (tleMapInfo != null)
                {
                    foreach (var type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))                    
                        DistributeResourcesPvE((ResourcesComponent.ResourceType)type, tleMapInfo.TleLoot[(int)type]);
                }
                else if (neutralMapInfo != null)
                {
                    // A neutral map is filled only when a player profile exists and holds an entry
                    // for this map file; that entry's KeepLevel selects the row of
                    // LootByKeepLevel.
                    PlayerProfileComponent playerProfile = (Scene.GetPlayer() != null) ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                    if (playerProfile != null)
                    {
                        if (playerProfile.CurrentNeutralPVEs.ContainsKey(neutralMapInfo.MapFile))
                        {
                            int keepLevel = playerProfile.CurrentNeutralPVEs[neutralMapInfo.MapFile].KeepLevel;
                            foreach (var type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
                                DistributeResourcesPvE((ResourcesComponent.ResourceType)type, singlePlayerMaps.NeutralPVELoot.LootByKeepLevel[keepLevel][(int)type]);
                        }
                    }
                }
                else if (IsInPvp())
                {
                    KeepComponent myKeep = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
                    // This keep level selects the table row for all three percentage columns
                    // below.
                    int keepLevel = myKeep.GetComponent<UpgradeComponent>().Level;

                    float[] productionResourcesFactorFromStats = new float[ResourceTypeCount];
                    float[] storageResourcesFactorFromStats = new float[ResourceTypeCount];
                    float[] PvPDistributionKeepFactorFromStats = new float[ResourceTypeCount];

                    foreach (ResourcesComponent.ResourceType type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
                    {
                        // Column names join the type name and a suffix, so a type named T reads
                        // TProductionBuildingPercentage, TStorageBuildingPercentage and
                        // TKeepPercentage from the row whose KeepLevel matches.
                        productionResourcesFactorFromStats[type.ToInt()] = Convert.ToSingle(table.GetCellByFieldValue<int>("KeepLevel", keepLevel, type.ToString() + "ProductionBuildingPercentage"), CultureInfo.InvariantCulture);
                        storageResourcesFactorFromStats[type.ToInt()] = Convert.ToSingle(table.GetCellByFieldValue<int>("KeepLevel", keepLevel, type.ToString() + "StorageBuildingPercentage"), CultureInfo.InvariantCulture);
                        PvPDistributionKeepFactorFromStats[type.ToInt()] = Convert.ToSingle(table.GetCellByFieldValue<int>("KeepLevel", keepLevel, type.ToString() + "KeepPercentage"), CultureInfo.InvariantCulture);
                    }

                    // Storages on the keep's object are left out of the storage sum.
                    List<ResourceStorageComponent> ConvertedAllStorages = AllStorages.Where(x => x.GetComponent<KeepComponent>() == null).ToList();
                    List<int> storageResourcesCount = new List<int>();
                    List<int> productionResourcesCount = new List<int>();

                    //lootable factors
                    double lootablePercentageFactor = 1.0;

                    // The factor stays 1.0 unless both the attacker profile and the one from
                    // GetPlayer(true) exist; then it comes from the defender's keep level.
                    PlayerProfileComponent attackerPlayerProfile = (Scene.GetPlayer() != null) ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                    if (attackerPlayerProfile != null)
                    {
                        PlayerProfileComponent defenderPlayerProfile = (Scene.GetPlayer(true) != null) ? Scene.GetPlayer(true).GetComponent<PlayerProfileComponent>() : null;
                        if (defenderPlayerProfile != null)
                        {
                            lootablePercentageFactor = attackerPlayerProfile.GetPvPResourcePercentage(defenderPlayerProfile.KeepLevel);
                        }
                    }

                    foreach (var type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
                    {
                        // Example: factor 0.25 with storages holding 1000 and 600 gives floor(0.25
                        // * 1600) = 400.
                        storageResourcesCount.Add(GameMath.FloorInt(storageResourcesFactorFromStats[(int)type] * ConvertedAllStorages.Where(x => x.Type == (ResourcesComponent.ResourceType)type).Sum(x => x.Quantity)));
                        // LINQ's int Sum throws OverflowException when the total exceeds int; in
                        // that case the production capacities are summed instead of the
                        // quantities.
                        try
                        {
                            int production = AllProductions.Where(x => x.ResourceType == (ResourcesComponent.ResourceType)type).Sum(x => x.Quantity);
                            productionResourcesCount.Add(GameMath.FloorInt(productionResourcesFactorFromStats[(int)type] * production));
                        }
                        catch (OverflowException)
                        {
                            int production = AllProductions.Where(x => x.ResourceType == (ResourcesComponent.ResourceType)type).Sum(x => x.Capacity);
                            productionResourcesCount.Add(GameMath.FloorInt(productionResourcesFactorFromStats[(int)type] * production));
                        }
                    }

                    foreach (var type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
                    {
                        uint totalRes = (uint)(storageResourcesCount[(int)type] + productionResourcesCount[(int)type]);
                        // Example: limit 200000, bonus 0, storage 150000, production 100000 gives
                        // total 250000 over the cap of 200000. The storage share 0.6 yields
                        // ceil(120000) = 120000, and production gets the remaining 80000, so the
                        // two always add up to the cap exactly.
                        Int32 maxRes = PvPLootLimit[(int)type] - PvPLootBonus[(int)type];
                        if (totalRes > maxRes)
                        {
                            float storageRes = storageResourcesCount[(int)type] / (float)totalRes;
                            storageResourcesCount[(int)type] = GameMath.CeilInt(storageRes * maxRes);
                            productionResourcesCount[(int)type] = maxRes - storageResourcesCount[(int)type];
                        }
                        else
                        {
                            totalRes = (uint)(storageResourcesCount[(int)type] + productionResourcesCount[(int)type]);
                            int capacity = Scene.GetGameplay().GetComponent<ResourcesComponent>().GetResource((ResourcesComponent.ResourceType)type).Capacity;
                            // The top-up happens only when the gameplay ResourcesComponent has a
                            // positive capacity for this type.
                            if(capacity>0 && totalRes < PvPMinimalLoot[(int)type])
                            {
                                // Example: minimum 100, total 37 gives delta 63; storage gets
                                // floor(31.5) = 31 and production gets 32, and both amounts are
                                // added to the unstealable arrays as well.
                                int delta = PvPMinimalLoot[(int)type] - (int)totalRes;
                                int storageDelta = GameMath.FloorInt(delta / 2.0f);
                                unstealablePvpStorageRes[(int)type] += storageDelta;
                                storageResourcesCount[(int)type] += storageDelta;
                                unstealablePvpProductionRes[(int)type] += delta - storageDelta;
                                productionResourcesCount[(int)type] += delta - storageDelta;
                            }
                        }

                        // The lootable percentage is applied after the cap and top-up, and the int
                        // cast truncates; for example, 120000 at 0.5 gives 60000.
                        DistributeResourcesPvP((ResourcesComponent.ResourceType)type, (int)(storageResourcesCount[(int)type] * lootablePercentageFactor), (int)(productionResourcesCount[(int)type] * lootablePercentageFactor), PvPDistributionKeepFactorFromStats[(int)type]);
                    }                        
                }               
                
                // These refreshes run at every Attack-phase start, including when no branch
                // matched.
                Scene.GetGameplay().GetComponent<ResourcesComponent>().UpdateLootableResources();
                Scene.GetGameplay().GetComponent<AttackPhaseComponent>().UpdateOpponentDetails();
            }
        }

        private bool IsInPvp()
        {
            PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
            // PvP means the Attack phase on the level "Scenes/User.scene".
            return phaseComponent.CurrentPhase == PhaseComponent.Phase.Attack && Scene.CurrentLevelPath.Equals("Scenes/User.scene");
        }

        public bool ShouldSaveStolenResources()
        {
            PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
            // True in PvP except for the FriendPvP mission type.
            return IsInPvp() && !(phaseComponent.CurrentMissionType == PhaseComponent.MissionType.FriendPvP);
        }

        public int GetPvPUnstealableStorageResource(ResourcesComponent.ResourceType type)
        {
            // Outside PvP this returns 0 whatever the array holds.
            if(IsInPvp())
            {
                return unstealablePvpStorageRes[(int)type];
            }
            return 0;
        }

        public int GetPvPUnstealableProductionResource(ResourcesComponent.ResourceType type)
        {
            // Outside PvP this returns 0 whatever the array holds.
            if (IsInPvp())
            {
                return unstealablePvpProductionRes[(int)type];
            }
            return 0;
        }

        public int GetLootBonus(ResourcesComponent.ResourceType type)
        {
            // Outside PvP this returns 0 whatever the list holds.
            if (IsInPvp())
            {
                return PvPLootBonus[(int)type];
            }
            return 0;
        }

        /// <summary>
        /// Fills every storage and production of the type in proportion to capacity and sets both
        /// LootableQuantity and Quantity. It then hands out whatever truncation or skipped storages
        /// left over.
        /// </summary>
        private void DistributeResourcesPvE(ResourcesComponent.ResourceType type, int count)
        {
            int storageCount = AllStorages.Count(x => x.Type == type);
            int productionCount = AllProductions.Count(x => x.ResourceType == type);

            // The total includes storages protected against PvE distribution, but the first pass
            // skips them, so their share stays in remainingFill and can land on them in the second
            // pass.
            int total = AllStorages.Where(x => x.Type == type).Sum(x => x.Capacity) +
                        AllProductions.Where(x => x.ResourceType == type).Sum(x => x.Capacity);

            count = GameMath.Clamp(count, 0, total);
            // Example: count 7 and three buildings of capacity 4 give total 12 and fill 0.583.
            // Each building gets (int)2.33 = 2, filling 6, so 1 remains for the second pass.
            float fillAmount = (float)count / total;
            int totalResourcesFilled = 0;

            AllStorages.Where(x => x.Type == type && !x.PvEProtectedAgainstPillageDistribution).ForEach(x =>
            {
                x.LootableQuantity = (int)(x.Capacity * fillAmount);
                x.Quantity = x.LootableQuantity;
                totalResourcesFilled += x.LootableQuantity;
            });
            AllProductions.Where(x => x.ResourceType == type).ForEach(x =>
            {
                x.LootableQuantity = (int)(x.Capacity * fillAmount);
                x.Quantity = x.LootableQuantity;
                totalResourcesFilled += x.LootableQuantity;
            });

            // Storages are topped up before productions, each only up to its capacity, until the
            // remainder reaches 0.
            var remainingFill = count - totalResourcesFilled;

            if (remainingFill != 0)
            {
                foreach (var storage in AllStorages.Where(x => x.Type == type))
                {
                    if (remainingFill == 0)
                        break;

                    // Only the amount actually added, which is limited by the clamp to capacity,
                    // is taken off the remainder.
                    int newFill = GameMath.Clamp(storage.LootableQuantity + remainingFill, 0, storage.Capacity);
                    remainingFill -= newFill - storage.LootableQuantity;
                    storage.LootableQuantity = newFill;
                    storage.Quantity = storage.LootableQuantity;
                }

                foreach (var production in AllProductions.Where(x => x.ResourceType == type))
                {
                    if (remainingFill == 0)
                        break;

                    int newFill = GameMath.Clamp(production.LootableQuantity + remainingFill, 0, production.Capacity);
                    remainingFill -= newFill - production.LootableQuantity;
                    production.LootableQuantity = newFill;
                    production.Quantity = production.LootableQuantity;
                }
            }
        }

        /// <summary>
        /// Splits the given amounts among non-protected storages and productions of the type.
        /// Unlike the PvE method, it sets only LootableQuantity and leaves Quantity as it is.
        /// </summary>
        private void DistributeResourcesPvP(ResourcesComponent.ResourceType type, int storageCount, int productionCount, float PvPDistributionKeepFactor)
        {
            List<ResourceStorageComponent> AllStoragesByType = AllStorages.Where(x => (x.Type == type) && !x.PvPProtectedAgainstPillageDistribution).ToList();
            List<ResourceStorageComponent> AllStoragesByTypeWithoutKeep = AllStoragesByType.Where(x => x.GetComponent<KeepComponent>() == null).ToList();

            List<ResourceProductionComponent> AllProductionsByType = AllProductions.Where(x => x.ResourceType == type).ToList();

            //destroyed storages
            if (AllProductionsByType.Count == 0 && AllStoragesByType.Count > 0)
            {
                // With no production building for this type, its amount moves to storage, so
                // nothing is dropped.
                storageCount += productionCount;
                productionCount = 0;
            }
            else if (AllStoragesByType.Count == 0 && AllProductionsByType.Count > 0)
            {
                // With no storage left for this type, its amount moves to production.
                productionCount += storageCount;
                storageCount = 0;
            }

            //keep should be saved unless it is destroyed
            int keepSavedCount = GameMath.CeilInt(storageCount * PvPDistributionKeepFactor);

            //if the keep is the only storage left, it holds all storage resources
            if (AllStoragesByTypeWithoutKeep.Count == 0 && AllStoragesByType.Count > 0)
            {
                // Example of the normal case: storageCount 1000 and keep factor 0.3 give 300 for
                // the keep and 700 for the other storages.
                keepSavedCount = storageCount;
            }

            //the keep's share is taken out of the other storages
            storageCount -= keepSavedCount;

            // When no keep storage of this type exists, its share goes back to the other storages.
            ResourceStorageComponent keepStorage = AllStoragesByType.FirstOrDefault(x=>x.GetComponent<KeepComponent>() != null);
            if (keepStorage != null)
            {
                keepStorage.LootableQuantity = keepSavedCount;

            }
            else
            {
                storageCount += keepSavedCount;
                keepSavedCount = 0;
            }

            int countResourcePerStorage, countResourcePerProduction, remainingStorageResource;
            //distribution of storage resources
            if (AllStoragesByTypeWithoutKeep.Count > 0)
            {
                // Integer split with the remainder spread one unit at a time from the front.
                // Example: 700 over 3 storages gives 234, 233 and 233.
                countResourcePerStorage = storageCount / AllStoragesByTypeWithoutKeep.Count;
                remainingStorageResource = storageCount % AllStoragesByTypeWithoutKeep.Count;
                for (int i = 0; i < AllStoragesByTypeWithoutKeep.Count; i++)
                {
                    AllStoragesByTypeWithoutKeep[i].LootableQuantity = countResourcePerStorage;
                    if (remainingStorageResource > 0)
                    {
                        AllStoragesByTypeWithoutKeep[i].LootableQuantity += 1;
                        remainingStorageResource--;
                    }
                }
            }

            //distribution of production resources
            if (AllProductionsByType.Count > 0)
            {
                // Productions are split the same way, reusing remainingStorageResource for their
                // remainder.
                countResourcePerProduction = productionCount / AllProductionsByType.Count;
                remainingStorageResource = productionCount % AllProductionsByType.Count;
                for (int i = 0; i < AllProductionsByType.Count; i++)
                {
                    AllProductionsByType[i].LootableQuantity = countResourcePerProduction;
                    if (remainingStorageResource > 0)
                    {
                        AllProductionsByType[i].LootableQuantity += 1;
                        remainingStorageResource--;
                    }
                }
            }
        }
    }
}
