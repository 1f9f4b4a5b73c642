/*
 * In the Build phase, spawns treasure chests at random locator objects when the start time has
 * reached the player's profile time NextTreasureChestSpawnTime, up to MaxNumChests chests in
 * total. Locators within 5 units of an existing chest are excluded, and each locator is used at
 * most once per start. Because the schedule is kept in the profile, several overdue chests can
 * spawn at one start.
 */
namespace Game
{
	using Ixtarex.Engine;
	using System;
	using System.Collections.Generic;
	using Ixtarex.Sequences;
	using System.Linq;
	using Ixtarex.Util;
	using System.ComponentModel;

	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Resources/Treasure Chest Distributor")]
	public class TreasureChestDistributorComponent : PropertyTableComponent
	{
		public float ChestSpawnIntervalMinHours { get; set; } = 3;
		public float ChestSpawnIntervalMaxHours { get; set; } = 24;
		public Template ChestTemplate { get; set; }
		public int MaxNumChests { get; set; } = 3;

		public TreasureChestDistributorComponent()
		{
			DatabasePath = "Design/Siege_Data.xls";
		}

		public override void OnStart()
		{
			base.OnStart();
			// Values from the table's first row overwrite the property defaults set above.
			ApplyPropertiesFromRow(table.Rows[0]);

			if(Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
				var basePlayerGo = Scene.GetPlayer();

				if(basePlayerGo != null)
				{
					var profile = basePlayerGo.GetComponent<PlayerProfileComponent>();

					List<TreasureChestComponent> chests = Scene.EnumerateActiveComponents<TreasureChestComponent>().ToList();
					List<TreasureChestLocatorComponent> locators = Scene.EnumerateActiveComponents<TreasureChestLocatorComponent>().Where(x => !chests.Any(c => c.GameObject.WorldPosition.Distance(x.GameObject.WorldPosition) < 5)).ToList();

					// An unset time schedules the first chest one interval from now instead of
					// spawning one immediately.
					if(profile.NextTreasureChestSpawnTime == default(DateTime))
						profile.NextTreasureChestSpawnTime = Scene.Commander.TimeStamp + TimeBeforeNextSpawn();

					while(Scene.Commander.TimeStamp >= profile.NextTreasureChestSpawnTime && MaxNumChests > chests.Count && locators.Count > 0)
					{
						var locator = locators[Scene.Commander.Random.Next(0, locators.Count)];
						locators.Remove(locator);

						chests.Add(SpawnChestAt(locator.GameObject));

						// Below the cap, the next time advances from the previous scheduled time
						// so overdue spawns can chain; at the cap the schedule restarts from now.
						if(chests.Count < MaxNumChests)
							profile.NextTreasureChestSpawnTime += TimeBeforeNextSpawn();
						else
							profile.NextTreasureChestSpawnTime = Scene.Commander.TimeStamp + TimeBeforeNextSpawn();
					}
				}
			}
		}

		TreasureChestComponent SpawnChestAt(GameObject spawnLocator)
		{
			var go = Scene.Root.AddGameObject(ChestTemplate, spawnLocator.WorldPosition);
			return go.GetComponent<TreasureChestComponent>();
		}

		TimeSpan TimeBeforeNextSpawn()
		{
			// Uniform between the min and max hours, e.g. 3 and 24 with a roll of 0.5 give 3 + 0.5
			// * 21 = 13.5 hours.
			return TimeSpan.FromHours(ChestSpawnIntervalMinHours + Scene.Commander.Random.NextDouble() * (ChestSpawnIntervalMaxHours - ChestSpawnIntervalMinHours));
		}
	}
}
