/*
 * On start in a level listed as a neutral PVE map, sets the level of every active building
 * upgrade. The level comes from the keep level saved in the player's profile for that map. Levels
 * in other maps are left alone.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Game
{
	[Component("Game Specific/Neutral PVE Init")]
	[KeepInHeadlessMode(true)]
	internal class NeutralPVEInitComponent : Component
	{
		public int KeepLevelOverride
		{
			get;
			set;
		}

		public NeutralPVEInitComponent()
		{
			this.KeepLevelOverride = 1;
		}

		public override void OnStart()
		{
			base.OnStart();
			GameObject gameplay = GameplaySceneExtentions.GetGameplay(base.Scene);
			SinglePlayerMapsComponent singlePlayerMaps = gameplay.GetComponent<SinglePlayerMapsComponent>();
			SinglePlayerMapsComponent.NeutralPVEMapInfo neutralPVEMapInfo = singlePlayerMaps.NeutralPVEMapsInfo.FirstOrDefault((SinglePlayerMapsComponent.NeutralPVEMapInfo x) => x.MapFile == base.Scene.CurrentLevelPath);
			if (neutralPVEMapInfo == null)
			{
				return;
			}
			GameObject player = PlayerProfileSceneExtentions.GetPlayer(base.Scene, false);
			PlayerProfileComponent playerProfile = (player != null) ? player.GetComponent<PlayerProfileComponent>() : null;
			PlayerProfileComponent.NeutralPVEInfo neutralPVEInfo = null;
			if (playerProfile != null)
			{
				playerProfile.CurrentNeutralPVEs.TryGetValue(neutralPVEMapInfo.MapFile, out neutralPVEInfo);
			}
			// Without a profile or a saved entry for this map, KeepLevelOverride is used, which is
			// 1 by default.
			int keepLevel = (neutralPVEInfo != null) ? neutralPVEInfo.KeepLevel : this.KeepLevelOverride;
			foreach (BuildingUpgradeComponent buildingUpgrade in base.Scene.EnumerateActiveComponents<BuildingUpgradeComponent>())
			{
				Database.Table table = buildingUpgrade.Database.Tables[buildingUpgrade.Table];
				// The keep requirement comes from KeepLevelRequired, or from
				// CorrespondingKeepLevel when the table lacks that column.
				int keepLevelRequiredIndex = table.GetFieldIndex("KeepLevelRequired");
				if (keepLevelRequiredIndex == -1)
				{
					keepLevelRequiredIndex = table.GetFieldIndex("CorrespondingKeepLevel");
				}
				int buildingLevelIndex = table.GetFieldIndex("Level");
				int minKeepLevel = table.Rows.Min((object[] x) => Convert.ToInt32(x[keepLevelRequiredIndex], CultureInfo.InvariantCulture));
				int maxKeepLevel = table.Rows.Max((object[] x) => Convert.ToInt32(x[keepLevelRequiredIndex], CultureInfo.InvariantCulture));
				// The keep level is clamped into the table's range, and the highest Level among
				// rows needing exactly that keep level is used, else 1. Example: requirements 2 to
				// 5 with keep level 1 clamp to 2, and rows (Level 1, keep 2) and (Level 2, keep 2)
				// give Level 2.
				int keepLevelToUse = keepLevel;
				if (keepLevelToUse < minKeepLevel)
				{
					keepLevelToUse = minKeepLevel;
				}
				else if (keepLevelToUse > maxKeepLevel)
				{
					keepLevelToUse = maxKeepLevel;
				}
				List<object[]> matchingRows = (from x in table.Rows
				where Convert.ToInt32(x[keepLevelRequiredIndex], CultureInfo.InvariantCulture) == keepLevelToUse
				select x).ToList<object[]>();
				if (matchingRows.Count > 0)
				{
					buildingUpgrade.Level = matchingRows.Max((object[] x) => Convert.ToInt32(x[buildingLevelIndex], CultureInfo.InvariantCulture));
				}
				else
				{
					buildingUpgrade.Level = 1;
				}
			}
		}
	}
}
