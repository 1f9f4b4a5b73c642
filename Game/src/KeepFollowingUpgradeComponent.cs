/*
 * Keeps this upgrade level in step with the building upgrade of the first active keep. OnStart
 * copies the keep's current level and subscribes to UpgradeCompleted; each completion copies the
 * new level from the event's Source. OnStop finds the keep again to unsubscribe. If there is no
 * active keep, or it has no building upgrade, the level is left as the base component sets it.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;

namespace Game
{
    public class KeepFollowingUpgradeComponent : UpgradeComponent
	{
		public override void OnStart()
		{
			base.OnStart();

			KeepComponent keepComponent = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();

			if(keepComponent != null)
			{
				BuildingUpgradeComponent keepUpgradeComponent = keepComponent.GetComponent<BuildingUpgradeComponent>();
				if(keepUpgradeComponent != null)
				{
					keepUpgradeComponent.UpgradeCompleted += KeepUpgradeCompleted;

					AdaptLevelToKeepLevel(keepUpgradeComponent.Level);
				}
			}
		}

		public override void OnStop()
		{
			KeepComponent keepComponent = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();

			if(keepComponent != null)
			{
				BuildingUpgradeComponent keepUpgradeComponent = keepComponent.GetComponent<BuildingUpgradeComponent>();
				if(keepUpgradeComponent != null)
				{
					keepUpgradeComponent.UpgradeCompleted -= KeepUpgradeCompleted;
				}
			}

			base.OnStop();
		}

		void KeepUpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
		{
			UpgradeComponent upgradeComponent = args.Source as UpgradeComponent;

			if(upgradeComponent != null)
			{
				AdaptLevelToKeepLevel(upgradeComponent.Level);
			}
		}

		private void AdaptLevelToKeepLevel(int keepLevel)
		{
            base.Level = keepLevel;
		}
	}
}
