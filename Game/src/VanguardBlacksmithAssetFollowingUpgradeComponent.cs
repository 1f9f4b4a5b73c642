/*
 * Keeps this upgrade level equal to the vanguard blacksmith's level for the asset table named in
 * TableToFollow. OnStart reads the current level, using 1 when the table has no entry, and listens
 * for every blacksmith upgrade completion in the scene. Only completions whose asset upgrade uses
 * the same table change the level.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;

namespace Game
{
	class VanguardBlacksmithAssetFollowingUpgradeComponent : UpgradeComponent
	{
		public string TableToFollow { get; set; }

		public override void OnStart()
		{
			base.OnStart();

			// If TableToFollow is empty or no vanguard blacksmith is active, no handler is added
			// and the level is not changed.
			if(!string.IsNullOrEmpty(TableToFollow))
			{
				VanguardBlacksmithComponent blacksmithComponent = Scene.EnumerateActiveComponents<VanguardBlacksmithComponent>().FirstOrDefault();

				if(blacksmithComponent != null)
				{
					Scene.AddHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCompletedEvent, AssetUpgradeCompleted);

					int currentLevel = blacksmithComponent.AssetsLevel.ContainsKey(TableToFollow) ? blacksmithComponent.AssetsLevel[TableToFollow] : 1;
					AdaptLevelToAssetLevel(currentLevel);
				}
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			Scene.RemoveHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCompletedEvent, AssetUpgradeCompleted);
		}

		void AssetUpgradeCompleted(object sender, BlacksmithComponent.UpgradeEventArgs args)
		{
			UpgradeComponent upgradeComponent = args.Asset.Asset.GetComponent<UpgradeComponent>();

			if(upgradeComponent != null && upgradeComponent.Table == TableToFollow)
			{
				AdaptLevelToAssetLevel(upgradeComponent.Level);
			}
		}

		private void AdaptLevelToAssetLevel(int assetLevel)
        {
            base.Level = assetLevel;
		}
	}
}
