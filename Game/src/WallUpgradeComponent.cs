/*
 * A wall upgrade whose level follows the gate. On start, and after each completed gate upgrade, it
 * reads WallUpgradeLevel from the gate's upgrade values for the gate's current level. After a gate
 * upgrade it also upgrades the troops of this object's tower container, if it has one. The gate
 * upgrade is kept in a field so that OnStop unsubscribes from the same instance.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;

namespace Game
{
    [Component("Game Specific/Meta/Upgrade/Wall Upgrade", false)]
    public class WallUpgradeComponent : AssetUpgradeComponent
    {
        private BuildingUpgradeComponent gateUpgrade;
        private int numberOfWalls;

        public WallUpgradeComponent()
        {
            UpgradeChannel = (int)UpgradeChannels.WallUpgrade;
        }

        public override void OnStart()
        {
            base.OnStart();
            GateComponent gateComponent = Scene.EnumerateActiveComponents<GateComponent>().FirstOrDefault();

            if (gateComponent != null)
            {
                gateUpgrade = gateComponent.GetComponent<BuildingUpgradeComponent>();
                if (gateUpgrade != null)
                {
                    gateUpgrade.UpgradeCompleted += upgrade_UpgradeCompleted;
                    Level = gateUpgrade.GetValue<int>("WallUpgradeLevel", gateUpgrade.Level, 1);
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if (gateUpgrade != null)
                gateUpgrade.UpgradeCompleted -= upgrade_UpgradeCompleted;
        }

        void upgrade_UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            Level = gateUpgrade.GetValue<int>("WallUpgradeLevel", gateUpgrade.Level, 1);

            TowerContainerComponent containerComponent = GetComponent<TowerContainerComponent>();
            if (containerComponent != null)
                containerComponent.UpgradeTroops();


        }

        /// <summary>
        /// Marked as a displayable parameter named NumberOfWalls; the value is kept in a plain
        /// stored field.
        /// </summary>
        [DisplayableParameter("NumberOfWalls")]
        public int NumberOfWalls
        {
            get { return numberOfWalls; }
            set { numberOfWalls = value; }
        }
    }
}
