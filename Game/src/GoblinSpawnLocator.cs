/*
 * Manages goblin spawning: each spawn point holds at most one goblin, and a manager decides when
 * and where a new goblin appears. GoblinSpawnLocator adopts a goblin found near it at startup or
 * one it spawns itself, and frees itself when that goblin is destroyed. GoblinSpawnLocatorManager
 * runs on the client during the Build phase. Each update it checks the spawn timer, free spots,
 * the goblin cap and the unlock rules, then sends a spawn command. That command picks a weighted
 * random row from the "Goblin" table, keeping only rows valid for the keep level with storable
 * rewards, and spawns the goblin through a free locator. The first spawn ever uses a fixed
 * tutorial row and queues an unlock event, which is raised on a later update. Global limits come
 * from row 0 of "GoblinGlobalParams", and the manager also plays an idle sound at a random goblin
 * on a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Logs;
using Ixtarex.Util;
using Ixtarex.Engine;

namespace Game
{
	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Goblins/Goblin Spawn Locator", false)]
	public class GoblinSpawnLocator : Component
	{
		/// <summary>
		/// Radius for adopting an existing goblin at startup, compared against the world distance
		/// between the two objects.
		/// </summary>
		private static readonly float MAX_DIST = 10f;

		[DoNotSerialize]
		public Goblin SelfGoblin {
			get { return selfGoblin; }
			// The setter subscribes to OnDestruction only for a non-null goblin, so that
			// destroying the goblin returns the locator to free.
			private set {
				selfGoblin = value;
				if(selfGoblin != null)
				{
					selfGoblin.OnDestruction += OnSelfGoblinDespawn;
				}
			}
		}
		public string RewardTable { get; set; }
		/// <summary>
		/// NumGoblins and NumGoblinsFreeSpots both count through this, so an invalid locator counts
		/// as neither free nor occupied.
		/// </summary>
		public bool IsFree { get { return SelfGoblin == null && !IsInvalid; } }
		[DoNotSerialize]
		public bool IsInvalid { get; private set; }

		private Goblin selfGoblin;

		public GoblinSpawnLocator()
			: base()
		{
			IsInvalid = false;
		}

		public override void OnPostStart()
		{
			// This takes the first active goblin within MAX_DIST in enumeration order, which is
			// not a nearest-distance search.
			Goblin closestGoblin = Scene.EnumerateActiveComponents<Goblin>().FirstOrDefault(x => x.GameObject.WorldPosition.Distance(this.GameObject.WorldPosition) < MAX_DIST);
			if(closestGoblin != null)
			{
				SelfGoblin = closestGoblin;
			}
		}

		/// <summary>
		/// Assumes the template carries a Goblin component. Init runs before FinishCreate, and
		/// SelfGoblin is claimed last, which makes the locator stop being free.
		/// </summary>
		public GameObject Spawn(BaseTemplate template, List<Reward> rewards, List<bool> displayed, string costType, int costAmount, int standByTime, int time)
		{
			GameObject go = Scene.Root.AddGameObject(template, GameObject.WorldPosition, null, null, CreateOptions.None);
			Goblin goblin = go.GetComponent <Goblin>();
			goblin.LocationId = this.RewardTable;
			goblin.Init(rewards, displayed, costType, costAmount, standByTime, time);
			go.FinishCreate();
			SelfGoblin = goblin;
			return go;
		}

		private void OnSelfGoblinDespawn(object sender, EventArgs args)
		{
			SelfGoblin = null;
		}
	}

	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Goblins/Goblin Spawn Manager", false)]
	[Ixtarex.Sequences.Scriptable]
	class GoblinSpawnLocatorManager : PropertyTableComponent
	{
		/// <summary>
		/// Filled in OnStart; the count and filter properties run over this sequence on every
		/// access.
		/// </summary>
		IEnumerable<GoblinSpawnLocator> mGoblinSpawnLocator;

		/// <summary>
		/// Stays null when the database has no "Goblin" table.
		/// </summary>
		Database.Table monkeysTable = null;
		ColumnsIds monkeysColumnIds = null;
		UpgradeComponent mKeepUpgradeComponent = null;
		PlayerProfileComponent playerProfile = null;
		bool IsOnWorldMap = false;
		/// <summary>
		/// Set after sending the spawn command so OnUpdate does not resend it every frame. It is
		/// cleared when the command finds spawning not ready, or when SpawnMonkey finishes.
		/// </summary>
		bool PendingSpawn = false;

		/// <summary>
		/// Indices into GoblinGlobalParams, resolved in the constructor; the properties below read
		/// them from row 0.
		/// </summary>
		int colMinSpawnDelay = -1;
		int colMaxSpawnDelay = -1;
		int colMaxGoblins = -1;
		int colRequiredKeepLevel = -1;

		[RPC]
		public bool SetIsOnWorldMap(bool isOnWorldMap)
		{
			// The flag changes only once Command returns true; on false the method returns with
			// IsOnWorldMap untouched.
			if(!this.Command("SetIsOnWorldMap", isOnWorldMap))
				return false;
			
			IsOnWorldMap = isOnWorldMap;
			return true;
		}
		
		public bool IsReadyToSpawn { get { 
				UnlockNotificationComponent unlockCompo = Scene.GetPlayer()?.GetComponent<UnlockNotificationComponent>();

				// Every condition must hold: the spawn time has passed, a locator is free, the cap
				// is not reached, goblins are unlocked, the player is not on the world map, and no
				// unlock popups are showing (a missing notification component counts as none
				// showing).
				return NextGoblinSpawnTime < Scene.Commander.TimeStamp && NumGoblinsFreeSpots > 0 && NumGoblins < MaxGoblins && IsUnlocked && !IsOnWorldMap && (unlockCompo == null || !unlockCompo.ShowingPopups); } }
		public int NumGoblins { get { return mGoblinSpawnLocator.Where(x => !x.IsFree).Count(); } }
		public int NumGoblinsFreeSpots { get { return mGoblinSpawnLocator.Where(x => x.IsFree).Count(); } }
		/// <summary>
		/// Table values are doubles, so the cast to int truncates; for example, 3.0 gives 3.
		/// </summary>
		public int MaxGoblins { get { return (int)(double)table.Columns[colMaxGoblins][0]; } }
		public double MinSpawnDelayInHours { get { return (double)table.Columns[colMinSpawnDelay][0]; } }
		public double MaxSpawnDelayInHours { get { return (double)table.Columns[colMaxSpawnDelay][0]; } }
		public int RequiredKeepLevel { get { return (int)(double)table.Columns[colRequiredKeepLevel][0]; } }
		public bool IsUnlocked { 
			get {
				if(mKeepUpgradeComponent != null && playerProfile != null)
				{
					// Needs both a keep level of at least RequiredKeepLevel and the first-launch
					// tutorial done. Returns false if OnStart found no keep upgrade component or
					// no player profile.
					return (mKeepUpgradeComponent.Level >= RequiredKeepLevel) && playerProfile.IsFirstLaunchTutorialDone();
				}
				return false;									
			}
		}
		public Template GoblinTemplate { get; set; }
		[Sound]
		public string MonkeyIdleSound { get; set; }
		public int MonkeySoundIntervalSeconds { get; set; }

		[System.ComponentModel.Browsable(false)]
		public DateTime NextGoblinSpawnTime { get; set; }
		[System.ComponentModel.Browsable(false)]
		public DateTime LastGoblinSoundTime { get; set; }
		[System.ComponentModel.Browsable(false)]
		public bool GoblinsTutorialTriggered { get; set; }

		[Ixtarex.Sequences.Scriptable]
		public event EventHandler<GoblinsUnlockedArg> GoblinsUnlocked;
		/// <summary>
		/// Set in SpawnGoblinCommand, then raised and cleared by OnUpdate on the client during the
		/// Build phase.
		/// </summary>
		GoblinsUnlockedArg GoblinsUnlockedEventPendingArgs = null;

		public GoblinSpawnLocatorManager()
			: base()
		{
			DatabasePath = "Design/Siege_Data.xls";
			Table = "GoblinGlobalParams";
			// The column lookups run right after the table is set, because they rely on it.
			colMinSpawnDelay = table.GetFieldIndex("GoblinSpawnIntervalMinHours");
			colMaxSpawnDelay = table.GetFieldIndex("GoblinSpawnIntervalMaxHours");
			colMaxGoblins = table.GetFieldIndex("MaxNumGoblins");
			colRequiredKeepLevel = table.GetFieldIndex("RequiredKeepLevel");
		}
		
		public override void OnStart()
		{
			base.OnStart();
			PhaseComponent.Phase phase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
			// The manager is enabled only if the scene starts in the Build phase.
			Enabled = phase == PhaseComponent.Phase.Build;
			mGoblinSpawnLocator = Scene.EnumerateActiveComponents<GoblinSpawnLocator>();

			if(Database.Tables.TryGetValue("Goblin", out monkeysTable))
			{
				monkeysColumnIds = new ColumnsIds(monkeysTable);
			}
			KeepComponent keep = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
			if(keep != null)
			{
				mKeepUpgradeComponent = keep.GetComponent<UpgradeComponent>();
			}
			if(Scene.GetPlayer() != null)
			{
				playerProfile = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
			}
			// A default DateTime means no time was stored yet. While goblins are locked, the time
			// is set to now so the first spawn can happen as soon as they unlock. Otherwise the
			// first spawn waits MinSpawnDelayInHours; for example, 2 hours gives now plus 2h.
			if(NextGoblinSpawnTime == new DateTime())
			{
				if(!IsUnlocked)
				{
					NextGoblinSpawnTime = Scene.Commander.TimeStamp;
				}
                else
                {
					NextGoblinSpawnTime = Scene.Commander.TimeStamp + TimeSpan.FromHours(MinSpawnDelayInHours);
				}
			}

			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			
			if(hud != null)
				hud.OverrideNativeFunction("NativeEnterWorldMap", new Action<bool>(NativeEnterWorldMap), true, true);

		}

		private void NativeEnterWorldMap(bool enter)
		{
			SetIsOnWorldMap(enter);
		}

		public override void OnStop()
		{
			base.OnStop();
		}
		
		public override void OnUpdate()
		{
			base.OnUpdate();

			// Only the client in the Build phase drives spawning and raises the queued unlock
			// event.
			if(Scene.Synchronization.IsClient && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
				if(IsReadyToSpawn && !PendingSpawn)
				{
					SpawnGoblinCommand();
					PendingSpawn = true;
				}

				if(GoblinsUnlockedEventPendingArgs != null)
				{
					if(GoblinsUnlocked != null)
					{
						GoblinsUnlocked(this, GoblinsUnlockedEventPendingArgs);
					}
					GoblinsUnlockedEventPendingArgs = null;
				}
			}
		}

		public override void OnConstantUpdate()
		{
			// The sound fires once LastGoblinSoundTime plus MonkeySoundIntervalSeconds is earlier
			// than the commander timestamp.
			if(Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && 
				LastGoblinSoundTime + TimeSpan.FromSeconds(MonkeySoundIntervalSeconds) < Scene.Commander.TimeStamp)
			{
				var goblins = Scene.EnumerateActiveComponents<Goblin>();
				int count = goblins.Count();
				if(count > 0)
				{
					// Next(0, count) picks an index from 0 to count-1; for example, count 3 gives
					// 0, 1 or 2. The timestamp resets even when no sound plays, so the next try
					// waits a full interval.
					var goblin = goblins.ElementAt(Scene.Commander.Random.Next(0, count));
					if(goblin != null && goblin.IsAvailable && !string.IsNullOrEmpty(MonkeyIdleSound)) VoxManager.PlaySound(MonkeyIdleSound, goblin.GameObject.WorldPosition);
					LastGoblinSoundTime = Scene.Commander.TimeStamp;
				}
			}
		}
		
		[RPC]
		private bool SpawnGoblinCommand()
		{
			if(!this.Command("SpawnGoblinCommand"))
				return false;

			// Readiness is checked again here; clearing PendingSpawn on failure lets OnUpdate send
			// the command again later.
			if(!IsReadyToSpawn)
			{
				PendingSpawn = false;
				return false;
			}
			
			// While GoblinsTutorialTriggered is false, this takes the tutorial path. The event
			// args are prepared only if a subscriber exists at that moment. The flag becomes true
			// even when nothing spawned, so the tutorial path runs once.
			GameObject goblinGo = SpawnMonkey(!GoblinsTutorialTriggered);
			if(goblinGo != null && !GoblinsTutorialTriggered)
			{
				if(GoblinsUnlocked != null)
				{
					GoblinsUnlockedEventPendingArgs = new GoblinsUnlockedArg();
					GoblinsUnlockedEventPendingArgs.Goblin = goblinGo;
				}
			}
			GoblinsTutorialTriggered = true;
			return true;
		}

		[RPC]
		public bool CheatSpawnGoblinCommand()
		{
			if(!this.CheatCommand("CheatSpawnGoblinCommand"))
                return false;
			
			// The cheat ignores the timer, the unlock rules and the world map, and checks only
			// capacity.
			if(NumGoblinsFreeSpots > 0 && NumGoblins < MaxGoblins)
			{
				SpawnMonkey();
			}

			return true;
		}

		private void CalculateNextSpawnTime()
		{
			if(Scene.GetGlobalComponent<ProfileComponent>().CheatSkipTimer)
			{
				// Skipping the timer sets the next spawn one minute ahead.
				NextGoblinSpawnTime = Scene.Commander.TimeStamp + TimeSpan.FromMinutes(1);
				return;
			}
			
			double ratio = Scene.Commander.Random.NextDouble();
			double delta = MaxSpawnDelayInHours - MinSpawnDelayInHours;
			// For example, min 4, max 8 and ratio 0.25 give 4 + 4 × 0.25 = 5 hours.
			double wait = MinSpawnDelayInHours + delta * ratio;
			NextGoblinSpawnTime = Scene.Commander.TimeStamp + TimeSpan.FromHours(wait);
		}
		
		List<bool> GetDisplayedRewards(object[] row)
		{
			// Slot 0 is always shown. Each later slot rolls its Chance column as a percent; for
			// example, 30 gives 0.3, so the slot shows when NextDouble() < 0.3.
			var resultList = new List<bool>() { true };
			for (int i = 1; i < monkeysColumnIds.AllRewardIds.Count; i++)
			{
				var rewardIds = monkeysColumnIds.AllRewardIds[i];

				double reward_chance = Convert.ToDouble(row[rewardIds.Probability], System.Globalization.CultureInfo.InvariantCulture) * 0.01;
				resultList.Add(Scene.Commander.Random.NextDouble() < reward_chance);
			}
			return resultList;
		}

		List<Reward> GetRewards(object[] row)
		{
			var resultList = new List<Reward>();
			for (int i = 0; i < monkeysColumnIds.AllRewardIds.Count; i++)
			{
				var rewardIds = monkeysColumnIds.AllRewardIds[i];
				
				string rewardString = row[rewardIds.Type].ToString();
				int rewardAmt = Convert.ToInt32(row[rewardIds.Amount], System.Globalization.CultureInfo.InvariantCulture);
				// The scan stops at the first empty slot, so slot 3 is ignored if slot 2 is empty.
				if(rewardAmt <= 0 || string.IsNullOrEmpty(rewardString))
				{
					//Stop looking if the reward in our row is empty or 0.
					return resultList;
				}
				
				// Each slot is wrapped in a one-entry RewardRow, and whatever its CreateRewards
				// returns is appended to the result.
				var rewards = new RewardTableComponent.RewardRow
				{
					ID = "",
					Rewards = new List<RewardTableComponent.RewardRow.RewardDescription>()
					{
						new RewardTableComponent.RewardRow.RewardDescription(rewardString.Trim(), rewardAmt, row[rewardIds.CardRarity].ToString().Trim(), row[rewardIds.CardType].ToString().Trim(), row[rewardIds.CardID].ToString().Trim())
					}
				};

				resultList.AddRange(rewards.CreateRewards(Scene));
			}
			return resultList;
		}

		bool IsValidRow(object[] row)
		{
			int min_level_required = Convert.ToInt32(row[monkeysColumnIds.MinKeepLevelRequired], System.Globalization.CultureInfo.InvariantCulture);
			int max_level_required = Convert.ToInt32(row[monkeysColumnIds.MaxKeepLevelRequired], System.Globalization.CultureInfo.InvariantCulture);

			int player_level = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().KeepLevel;

			// Both bounds are inclusive; for example, min 3 and max 5 accept keep levels 3, 4 and
			// 5.
			if(player_level < min_level_required || player_level > max_level_required)
				return false;

			List<Reward> reward_list = GetRewards(row);

			// A row needs at least one reward, and each reward must pass CanStore.
			return (reward_list.Count > 0 && reward_list.All(x => x.CanStore(Scene)));
		}

		List<int> GetValidRows()
		{
			var list = new List<int>();
			for(int i = 0; i < monkeysTable.Rows.Count(); ++i)
			{
				if(IsValidRow(monkeysTable.Rows[i]))
				{
					list.Add(i);
				}
			}
			return list;
		}

		public int PickRandomMonkey()
		{
			var validRows	= GetValidRows();
			var weights		= new List<int>(validRows.Count);
			if(validRows.Count == 0) //We have no rows to count on, can't continue.
				return -1;
			
			foreach(int row in validRows)
			{
				weights.Add(Convert.ToInt32(monkeysTable.Rows[row][monkeysColumnIds.Weight], System.Globalization.CultureInfo.InvariantCulture));
			}
			
			int total_weight = weights.Sum();
			int random_item = Scene.Commander.Random.Next(0, total_weight);

			int itemAt = 0;
			// Picks by cumulative weight. With weights [5,3,2], the total is 10. A roll of 6
			// passes index 0 (0+5≤6), then stops at index 1 (5+3>6). The bound weights.Count-1
			// keeps the index in range.
			for(int runningTotal = 0; itemAt < weights.Count - 1 && runningTotal + weights[itemAt] <= random_item; ++itemAt)
			{
				runningTotal += weights[itemAt];
			}

			return validRows[itemAt];
		}

		private GameObject SpawnMonkey(bool firstTime = false)
		{
			GameObject goblinGo = null;
			IEnumerable<GoblinSpawnLocator> availableSpawnLocator = null;
			
			int row = -1;
			// The first spawn takes the first locator whose RewardTable is "Goblin_KingdomGround",
			// without checking whether it is free, and finds the row whose ID matches
			// MonkeyTutoId.
			if(firstTime)
			{

				//Spawning at awesome position (first goblin spawn).
				// spawn the monkey of the tuto
				availableSpawnLocator =  mGoblinSpawnLocator.Where(x => x.RewardTable == "Goblin_KingdomGround").Take(1).ToList();
				int tutoMonkeyTableIndex = table.GetFieldIndex("MonkeyTutoId");
				// Without a positive column index, row 0 is used. If FindIndex matches no ID, it
				// gives -1, and spawning is skipped.
				if (tutoMonkeyTableIndex > 0)
				{
					row = Array.FindIndex(monkeysTable.Rows, X=> Convert.ToInt32(X[monkeysColumnIds.Id], System.Globalization.CultureInfo.InvariantCulture) == Convert.ToInt32(table.Rows[0][tutoMonkeyTableIndex], System.Globalization.CultureInfo.InvariantCulture));
				}
				else
				{
					row = 0;
				}
			}
			else
			{
				//Choosing a random spawn location.
				availableSpawnLocator = mGoblinSpawnLocator.Where(x => x.IsFree).ToList();
				// PickRandomMonkey returns -1 when no row is valid, which skips spawning below.
				row = PickRandomMonkey();
			}

			//Find a suitable spawn location.
			if(row >= 0 && goblinGo == null && availableSpawnLocator.Count() > 0)
			{
				var monkeyRow = monkeysTable.Rows[row];
				var location = monkeyRow[monkeysColumnIds.Location].ToString();

				//Look for a spawn location using the same reward table.
				GoblinSpawnLocator locator = availableSpawnLocator.FirstOrDefault(x => x.RewardTable == location);
				// Falls back to the first available locator when none uses the row's Location
				// value.
				if(locator == null)
				{
					locator = availableSpawnLocator.FirstOrDefault();
				}
				
				goblinGo = locator.Spawn(
					GoblinTemplate,
					GetRewards(monkeyRow),
					GetDisplayedRewards(monkeyRow),
					monkeyRow[monkeysColumnIds.CostType].ToString(),
					Convert.ToInt32(monkeyRow[monkeysColumnIds.CostAmount], System.Globalization.CultureInfo.InvariantCulture),
					Convert.ToInt32(monkeyRow[monkeysColumnIds.StandbyTime], System.Globalization.CultureInfo.InvariantCulture),
					Convert.ToInt32(monkeyRow[monkeysColumnIds.Time], System.Globalization.CultureInfo.InvariantCulture));
			}
			
			//Calculate next time the spawn will happen,
			// no valid row found will retry after the minimum delay.
			if(goblinGo == null)
			{
				// This branch also covers the case where no locator was available.
				NextGoblinSpawnTime = Scene.Commander.TimeStamp + TimeSpan.FromHours(MinSpawnDelayInHours);
			}
			else
			{
				CalculateNextSpawnTime();
			}
			// Cleared on every path so OnUpdate can send the next command once ready.
			PendingSpawn = false;

			return goblinGo;
		}

		/// <summary>
		/// Caches column indices for the "Goblin" table, including three reward slots whose column
		/// names end in 1, 2 and 3.
		/// </summary>
		private class ColumnsIds
		{
			static int NUM_REWARD_COL = 3;
			List<RewardIds> rewardIds;

			public readonly int Id;
			public readonly int CostType;
			public readonly int CostAmount;
			public readonly int Time;
			public readonly int StandbyTime;
			public readonly int Location;
			public readonly int Weight;
			public readonly int MinKeepLevelRequired;
			public readonly int MaxKeepLevelRequired;
			public List<RewardIds> AllRewardIds { get {
					return rewardIds;
				} 
			}

			public ColumnsIds(Database.Table table)
			{
				Id = table.GetFieldIndex("ID");
				CostType = table.GetFieldIndex("CostType");
				CostAmount = table.GetFieldIndex("CostAmount");
				Time = table.GetFieldIndex("Time");
				StandbyTime = table.GetFieldIndex("StandByTime");
				Location = table.GetFieldIndex("Location");
				Weight = table.GetFieldIndex("Weight");
				MinKeepLevelRequired = table.GetFieldIndex("MinKeepLevelRequired");
				MaxKeepLevelRequired = table.GetFieldIndex("MaxKeepLevelRequired");
				rewardIds = new List<RewardIds>();

				for(int i = 1; i <= NUM_REWARD_COL; ++i)
				{
					rewardIds.Add(new RewardIds(table, i));
				}
			}

			public class RewardIds
			{
				public readonly int Type;
				public readonly int Amount;
				public readonly int Probability;
					
				public readonly int CardType;
				public readonly int CardRarity;
				public readonly int CardID;

				public RewardIds(Database.Table table, int index)
				{
					// GetDisplayedRewards starts at slot index 1, so this -1 is never used as a
					// row index.
					if(index == 1)
					{
						Probability = -1;//First reward is always 100%
					}
					else
					{
						Probability		= table.GetFieldIndex("Chance" + index);
					}
					Type			= table.GetFieldIndex("RewardType" + index);
					Amount		= table.GetFieldIndex("Amount" + index);
					
					
					CardType		= table.GetFieldIndex("CardType" + index);
					CardRarity		= table.GetFieldIndex("CardRarity" + index);
					CardID			= table.GetFieldIndex("CardID" + index);
				}
			}
		}
		/// <summary>
		/// Carries the spawned goblin object to GoblinsUnlocked subscribers.
		/// </summary>
		public class GoblinsUnlockedArg : EventArgs
		{
			public GameObject Goblin { get; set; }
		}
	}
}
