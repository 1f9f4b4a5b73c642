/*
 * Builds a sorted list of the buildings that can be upgraded, hands it to the HUD through native
 * function overrides, and moves the camera to a building the HUD picks. OnStart looks up the HUD,
 * currency manager and build controls on the gameplay object and registers three callbacks, and
 * OnStop removes them. Each list request rebuilds the cached upgradables list from active
 * buildings other than traps and barricades, sorts it, and puts the keep last. NativeGoToBuilding
 * reads that cached list to report the tapped entry's position, so it relies on an earlier list
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Meta/UpgradeList", false), KeepInHeadlessMode(false)]
    public class UpgradeListComponent : Component
    {
        private HUDComponent hud = null;
        private CurrencyManagerComponent currencyManager = null;
        private BuildPhaseControlsComponent buildControls = null;
        /// <summary>
        /// NumUpgradableBuildings and the list builder pass the same mask to CanUpgrade, so the
        /// count and the list filter buildings by the same conditions.
        /// </summary>
        private UpgradeConditions upgradeCheckMask = UpgradeConditions.KeepLevelRequired | UpgradeConditions.BlacksmithLevelRequired | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.AltarLevelRequired | UpgradeConditions.ChapterCompleted | UpgradeConditions.ItemInInventory | UpgradeConditions.PlayerLevelRequired | UpgradeConditions.GuildWarshipLevelRequired | UpgradeConditions.VIPLevelRequired;
        /// <summary>
        /// Result of the last UpdateUpgradeListData call. It stays null until the HUD first asks
        /// for a list, and until then NativeGoToBuilding raises no event.
        /// </summary>
        private List<UpgradeListData> upgradables = null;

        /// <summary>
        /// Largest number of entries returned when the limited list is requested. It is set to 5 in
        /// OnStart.
        /// </summary>
        public int flashUpgradableBuildingLimitCount { get; private set; }

        /// <summary>
        /// The duration of the camera move to the selected building
        /// </summary>
        public float MoveToBuildingDuration { get; set; }

        /// <summary>
        /// The number of buildings that can currently be upgraded
        /// </summary>
        public int NumUpgradableBuildings
        {
            get
            {
                // Uses the same filter as UpdateUpgradeListData, keep included, so in the same
                // scene state the count equals the length of the full list.
                return Scene.EnumerateActiveComponents<BuildingUpgradeComponent>().Count(x =>
                    x.GetComponent<BuildingComponent>().BuildingType != BuildingComponent.Category.Barricade &&
                    x.GetComponent<BuildingComponent>().BuildingType != BuildingComponent.Category.Trap &&
                    !x.Upgrading && x.Level < x.HighestLevel && x.CanUpgrade(upgradeCheckMask));
            }
        }

        /// <summary>
        /// Creates a new instance of UpgradeListComponent
        /// </summary>
        public UpgradeListComponent()
        {
            MoveToBuildingDuration = 0.5f;
        }

        /// <summary>
        /// Called when the component is started
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            var gp = this.Scene.GetGameplay();

            hud = gp.GetComponent<HUDComponent>();
            currencyManager = gp.GetComponent<CurrencyManagerComponent>();
            buildControls = gp.GetComponent<BuildPhaseControlsComponent>();

            flashUpgradableBuildingLimitCount = 5;

            if (hud != null)
            {
                hud.OverrideNativeFunction("NativeGetUpgradeList", new Func<object>(NativeGetUpgradeList), true);
                hud.OverrideNativeFunction("NativeGetUpgradeListWithLimitation", new Func<object>(NativeGetUpgradeListWithLimitation), true);
                hud.OverrideNativeFunction("NativeGoToBuilding", new Action<int>(NativeGoToBuilding), true);
            }
        }

        /// <summary>
        /// Called when the component is stopped
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeGetUpgradeList");
                hud.RemoveNativeFunctionOverride("NativeGetUpgradeListWithLimitation");
                hud.RemoveNativeFunctionOverride("NativeGoToBuilding");
            }
        }

        public class UpgradeListArgs : EventArgs
        {
            public string Building { get; private set; }
            public int Index { get; private set; }

            public UpgradeListArgs(string building, int index)
            {
                this.Building = building;
                this.Index = index;
            }
        }

        public event EventHandler<UpgradeListArgs> OnUpgradeListButtonTapped;

        /// <summary>
        /// The id is an IdComponent's ComponentId, the same value the list puts in BuildingId. If
        /// no active object has that id, or it has no BuildingComponent, nothing happens.
        /// </summary>
        private void NativeGoToBuilding(int id)
        {
            var idComponent = Scene.EnumerateActiveComponents<IdComponent>().Where(x => x.ComponentId == id).FirstOrDefault();
            var building = idComponent != null ? idComponent.GetComponent<BuildingComponent>() : null;

            if (building != null)
            {
                if (Scene.MainCamera != null)
                {
                    var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();

                    var cameraTilt = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();
                    // The field of view is the minimum plus a third of the range. For example,
                    // FovMinMax of (30, 90) gives 30 + 60 / 3 = 50.
                    cameraTilt.LookAt(MoveToBuildingDuration, building.GameObject.WorldPosition, cameraControls.FovMinMax.X + (cameraControls.FovMinMax.Y - cameraControls.FovMinMax.X) / 3.0f);

                    buildControls.ForceSelectedTarget(building.GameObject);
                    buildControls.TargetObject = building.GameObject;
                }

                // Index is the building's position in the last built list, or -1 if the building
                // is not in it, because FirstOrDefault then yields null and the list never holds
                // null.
                if (OnUpgradeListButtonTapped != null && upgradables != null)
                {
                    var matchingData = upgradables.Where(x => x.BuildingId == id).FirstOrDefault();
                    var index = upgradables.IndexOf(matchingData);

                    OnUpgradeListButtonTapped(this, new UpgradeListArgs(building.ItemNameTrackingId, index));
                }
            }
        }

        #region UpgradeListData

        /// <summary>
        /// Rebuilds upgradables from scratch on each call. Only buildings that are not upgrading,
        /// are below their highest level and pass the mask are listed.
        /// </summary>
        private void UpdateUpgradeListData()
        {
            upgradables = new List<UpgradeListData>();

            var buildings = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.BuildingType != BuildingComponent.Category.Trap && x.BuildingType != BuildingComponent.Category.Barricade);
            var upgradableKeepData = default(UpgradeListData);

            foreach (var building in buildings)
            {
                var upgrade = building.GetComponent<BuildingUpgradeComponent>();
                if (upgrade != null && !upgrade.Upgrading && upgrade.Level < upgrade.HighestLevel && upgrade.CanUpgrade(upgradeCheckMask))
                {
                    // maxLevel starts at the next level. For buildings other than the keep, it
                    // climbs while each further level is allowed. For example, at Level 3 with
                    // level 5 allowed and level 6 not, maxLevel ends at 5, giving UpgradeDelta 2.
                    int maxLevel = upgrade.Level + 1;

                    // The keep is held aside rather than added, so the sort below cannot move it.
                    // It is appended at the end.
                    if (building.GetComponent<KeepComponent>() == null)
                    {
                        while (maxLevel < upgrade.HighestLevel && upgrade.CanUpgradeToLevel(upgradeCheckMask, maxLevel + 1, true))
                        {
                            ++maxLevel;
                        }

                        var cost = upgrade.NextCost;
                        List<CurrencyAmount> missingCurrency;
                        // The missing amounts are summed into UpgradeMissingCurrencies, where 0
                        // means the next upgrade is affordable now.
                        bool hasCost = currencyManager.HasCurrency(cost, out missingCurrency);

                        // BuildingSingular is true when exactly one listed building shares this
                        // BuildingName. The buildings query is re-run for each such count.
                        upgradables.Add(new UpgradeListData()
                        {
                            BuildingId = building.GetComponent<IdComponent>().ComponentId,
                            BuildingName = LocalizationManager.ResolveStringId(building.DisplayNameId),
                            BuildingIcon = building.MenuIcon,
                            BuildingSingular = buildings.Count(x => x.BuildingName == building.BuildingName) == 1 ? true : false,
                            UpgradeLevel = upgrade.Level + 1,
                            UpgradeDelta = maxLevel - upgrade.Level,
                            UpgradeCost = upgrade.NextCost.Sum(x => x.Amount),
                            UpgradeMissingCurrencies = missingCurrency.Sum(x => x.Amount)
                        });
                    }
                    else
                    {
                        upgradableKeepData = new UpgradeListData()
                        {
                            BuildingId = building.GetComponent<IdComponent>().ComponentId,
                            BuildingName = LocalizationManager.ResolveStringId(building.DisplayNameId),
                            BuildingIcon = building.MenuIcon,
                            BuildingSingular = true,
                            UpgradeLevel = upgrade.Level + 1
                        };
                    }
                }
            }

            // Entries with a larger UpgradeDelta come first. For example, delta 2 against delta 1
            // gives 1 - 2 = -1, so the delta 2 entry leads. On equal deltas, affordable entries
            // come before unaffordable ones, affordable ties are ordered by lower total cost, and
            // unaffordable ties by the smaller missing amount.
            upgradables.Sort((x, y) =>
            {
                int deltaDifference = y.UpgradeDelta - x.UpgradeDelta;

                if (deltaDifference == 0)
                {
                    // Despite the names, these flags are true when nothing is missing.
                    bool hasMissingResourcesX = x.UpgradeMissingCurrencies == 0;
                    bool hasMissingResourcesY = y.UpgradeMissingCurrencies == 0;

                    if (hasMissingResourcesX && hasMissingResourcesY)
                    {
                        return x.UpgradeCost - y.UpgradeCost;
                    }
                    else if (hasMissingResourcesX)
                    {
                        return -1;
                    }
                    else if (hasMissingResourcesY)
                    {
                        return 1;
                    }
                    else
                    {
                        return x.UpgradeMissingCurrencies - y.UpgradeMissingCurrencies;
                    }
                }

                return deltaDifference;
            });

            // The keep entry is appended after sorting, so when present it is always the last
            // item.
            if (upgradableKeepData != null)
                upgradables.Add(upgradableKeepData);
        }

        /// <summary>
        /// Rebuilds the data itself, so the returned list always reflects the scene at call time.
        /// </summary>
        private object GetUpgradeList(bool useLimitation = false)
        {
            UpdateUpgradeListData();

            int upgradableCount = upgradables.Count;

            // hardcoded flash limitation, the list has no scroll view
            if (useLimitation && upgradableCount > flashUpgradableBuildingLimitCount)
            {
                upgradableCount = flashUpgradableBuildingLimitCount;
            }

            // upgradableCount is at most upgradables.Count, so Take never runs short and Count
            // matches the list length.
            var upgradableList = new List<object>(upgradableCount);

            upgradableList.AddRange(upgradables.Take(upgradableCount).Select(x =>
            {
                // When BuildingSingular is true, the Specific format key is used, otherwise the
                // Singular key. Both receive the localized name and the next level.
                return new { BuildingId = x.BuildingId, IconUri = x.BuildingIcon, Message = x.BuildingSingular ? LocalizationManager.FormatString("menu.UpgradeList_Specific", x.BuildingName, x.UpgradeLevel) : LocalizationManager.FormatString("menu.UpgradeList_Singular", x.BuildingName, x.UpgradeLevel) };
            }));

            // The HUD receives an anonymous object whose List holds entries with BuildingId,
            // IconUri and Message.
            return new { List = upgradableList, Count = upgradableCount };
        }

        private object NativeGetUpgradeListWithLimitation()
        {
            // GetUpgradeList rebuilds the data again, and that second rebuild is what gets
            // returned.
            UpdateUpgradeListData();
            return GetUpgradeList(true);
        }

        private object NativeGetUpgradeList()
        {
            UpdateUpgradeListData();
            return GetUpgradeList();
        }

        /// <summary>
        /// One row per listed building. For the keep row, UpgradeDelta, UpgradeCost and
        /// UpgradeMissingCurrencies stay at 0, since it never takes part in the sort.
        /// </summary>
        private class UpgradeListData
        {
            public int BuildingId { get; set; }
            public string BuildingName { get; set; }
            public string BuildingIcon { get; set; }
            public bool BuildingSingular { get; set; }
            public int UpgradeLevel { get; set; }
            public int UpgradeDelta { get; set; }
            public int UpgradeCost { get; set; }
            public int UpgradeMissingCurrencies { get; set; }
        }

        #endregion
    }
}
