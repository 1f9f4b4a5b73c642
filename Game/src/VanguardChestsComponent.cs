/*
 * Keeps a player's slot-limited list of vanguard chests and runs each one through locked,
 * unlocking and unlocked states, using Scene.Commander.TimeStamp as the clock. Spawn data (unlock
 * time and prices) and reward generators are rebuilt on demand from design tables, keyed by rarity
 * name and league, in the database loaded by OnStart. The RPC methods validate first, call
 * this.Command, and change state only when that call returns true. Collecting a chest draws
 * weighted random rewards, claims them, opens the HUD card-pack menu and raises events. The
 * Native* methods feed chest lists, timers and previews to the HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Game.Components.Utils;
using System.Globalization;

namespace Game
{
	/// <summary>
	/// A chest with a default UnlockEndTimestamp has never been started and counts as Locked;
	/// starting the timer stores start and end times; the chest is removed from Chests when
	/// collected.
	/// </summary>
	[KeepInHeadlessMode(true)]
	[Scriptable]
	public class VanguardChestsComponent : Component
	{
		/// <summary>
		/// Filled with rarity.ToString(), so Gold reads the table "VanguardGoldChestOpeningTime";
		/// renaming an enum member changes which tables are found.
		/// </summary>
		const string TABLE_FORMAT_CHEST_DATA = "Vanguard{0}ChestOpeningTime";
		const string TABLE_FORMAT_CHEST_CONTENT = "Vanguard{0}ChestContent";
		const string TABLE_FORMAT_CHEST_AMOUNTS = "Vanguard{0}ChestAmounts";
		const string TABLE_FORMAT_CHEST_REWARDS = "Vanguard{0}ChestRewards";

		/// <summary>
		/// Filled with a generator name, so "Token1" reads the column "RewardToken1Amount".
		/// </summary>
		const string ID_REWARD_AMOUNT = "Reward{0}Amount";
		const string ID_REWARD_ICON = "Reward{0}Icon";
		const string ID_REWARD_QUANTITY = "Reward{0}Quantity";
		const string ID_REWARD_TYPE = "Reward{0}Type";
		const string ID_REWARD_WEIGHT = "Reward{0}Weight";

		/// <summary>
		/// The ordinal indexes hud.VanguardChestData, and the name is used in table names and store
		/// ids, so both order and spelling matter.
		/// </summary>
		public enum VanguardChestRarity
		{
			Silver,
			Gold,
			Legendary,
			Tutorial
		}

		/// <summary>
		/// Set by OnPostStart and cleared by OnPostUpdate only once a listener is attached, so the
		/// event waits for a subscriber instead of being lost.
		/// </summary>
		bool shouldSendFirstVanguardChestReceived = false;
		[Scriptable] public event EventHandler OnFirstVanguardChestReceived;

		public class VanguardChestCollectedArgs : EventArgs
		{
			public List<Reward> CollectedRewards { get; set; }
		}
		/// <summary>
		/// Raised after every successful collect, headless or not, with the rewards already
		/// claimed.
		/// </summary>
		public event EventHandler<VanguardChestCollectedArgs> OnVanguardChestCollected;

		/// <summary>
		/// Null until OnStart, so every table read must happen after start.
		/// </summary>
		private Database database = null;

		/// <summary>
		/// League is captured when the chest is added, so its later prices and rewards follow the
		/// league it was earned in.
		/// </summary>
		public class VanguardChest {
			public int Id { get; set; }
			public VanguardChestRarity Rarity { get; set; }
			public DateTime UnlockEndTimestamp { get; set; }
			public DateTime UnlockStartTimestamp { get; set; }
			public int League { get; set; }
		}

		public class ChestCollectMenuClosedArgs : EventArgs
		{
			public string Rarity { get; set; }
		}

		/// <summary>
		/// Defaults to 4 in the constructor; forced adds ignore this limit.
		/// </summary>
		public int MaximumNumberOfChests { get; set; }
		public List<VanguardChest> Chests { get; set; }
		/// <summary>
		/// While false, SelectRandomVanguardChestReward picks Tutorial; the first call sets it.
		/// </summary>
		public bool HasAlreadyReceivedTutorialChest { get; set; }
		/// <summary>
		/// Uses &gt;= so that a list already above the limit also counts as full.
		/// </summary>
		public bool Full {
			get {
				return Chests.Count >= MaximumNumberOfChests;
			}
		}
		/// <summary>
		/// Set once by OnPostStart when a Tutorial chest is present, so the first-chest event is
		/// queued only once.
		/// </summary>
		public bool ReceivedTutorialChest { get; set; }

		[Scriptable] public event EventHandler<ChestCollectMenuClosedArgs> OnCollectMenuClosed;


		public VanguardChestsComponent()
		{
			Chests = new List<VanguardChest>();
			MaximumNumberOfChests = 4;
		}

		/// <summary>
		/// Sent to the HUD as an int, so Locked = 0, Unlocking = 1 and Unlocked = 2 must keep this
		/// order.
		/// </summary>
		public enum UnlockState
		{
			Locked,
			Unlocking,
			Unlocked
		}

		/// <summary>
		/// Both this and IsUnlocked return false for a default end time, which is how an unstarted
		/// chest reads as Locked; the two checks never overlap.
		/// </summary>
		public bool IsUnlocking(VanguardChest chest)
		{
			return chest.UnlockEndTimestamp != default(DateTime) && Scene.Commander.TimeStamp < chest.UnlockEndTimestamp;
		}

		public bool IsUnlocked(VanguardChest chest)
		{
			return chest.UnlockEndTimestamp != default(DateTime) && Scene.Commander.TimeStamp >= chest.UnlockEndTimestamp;
		}

		public UnlockState GetUnlockState(VanguardChest chest)
		{
			return IsUnlocked(chest) ? UnlockState.Unlocked : IsUnlocking(chest) ? UnlockState.Unlocking : UnlockState.Locked;
		}

		/// <summary>
		/// Returns zero unless the chest is unlocking; with an end time of 12:10:00 and a current
		/// time of 12:07:30 it gives 150 seconds.
		/// </summary>
		public Time GetTimeLeft(VanguardChest chest)
		{
			if (!IsUnlocking(chest)) return Time.Zero;
			return Time.FromSeconds((float)(chest.UnlockEndTimestamp - Scene.Commander.TimeStamp).TotalSeconds);
		}

		/// <summary>
		/// Any field whose table is missing keeps its default value.
		/// </summary>
		private class ChestSpawnData
		{
			public VanguardChestRarity  Rarity           { get; set; }
			public int                  UnlockTimeSec    { get; set; }
			public CurrencyAmount       SkipTimerPrice   { get; set; }
			public CurrencyAmount       PurchaseChestPrice   { get; set; }
		}

		/// <summary>
		/// Each of the Generations draws picks one reward type from PotentialRewards and creates
		/// QuantityPerGeneration of it.
		/// </summary>
		private class RewardGenerator
		{
			public int                  Generations            { get; set; }
			public int 					QuantityPerGeneration  { get; set; }
			public WeightedList<string> PotentialRewards      { get; set; }
			public string 				RewardIcon 				{ get; set; }
		}

		private class ChestGenerationData
		{
			public RewardGenerator RewardToken1 { get; set; }
			public RewardGenerator RewardToken2 { get; set; }
			public RewardGenerator RewardToken3 { get; set; }
			public RewardGenerator RewardCardToken1 { get; set; }
			public RewardGenerator RewardUltCardToken1 { get; set; }
			public RewardGenerator RewardRessource1 { get; set; }
			public RewardGenerator RewardRessource2 { get; set; }
		}

		/// <summary>
		/// Stores running totals instead of raw weights, so the last entry's total is the whole
		/// weight and lookup is a scan for the first total above the key.
		/// </summary>
		public class WeightedList<T>
		{
			public int TotalWeight
			{
				get
				{
					if (WeightedObjects.Count == 0) return 0;
					return WeightedObjects.Last().Item1;
				}
			}

			public List<Tuple<int, T>> WeightedObjects { get; private set; }

			public WeightedList()
			{
				WeightedObjects = new List<Tuple<int, T>>();
			}

			/// <summary>
			/// Weights of zero or less are dropped; adding A with 3 and then B with 5 stores (3, A)
			/// and (8, B).
			/// </summary>
			public void Add(T obj, int weight = 1)
			{
				if (weight > 0)
				{
					WeightedObjects.Add(new Tuple<int, T>(TotalWeight + weight, obj));
				}
			}

			/// <summary>
			/// The key is reduced modulo TotalWeight; with (3, A) and (8, B), keys 0 to 2 give A, 3
			/// to 7 give B, and 10 becomes 2 and gives A. A negative remainder is below every
			/// total, so it gives the first entry.
			/// </summary>
			public T this[int key]
			{
				get
				{
					if (WeightedObjects.Count == 0) return default(T);
					int value = key % TotalWeight;
					foreach (Tuple<int, T> e in WeightedObjects)
					{
						if (value < e.Item1) return e.Item2;
					}
					return WeightedObjects.Last().Item2;
				}
				private set { }
			}
		}

		/// <summary>
		/// The unlock time comes from the row with ID 1, so it is the same for every league; the
		/// skip and purchase prices come from the row for the given league.
		/// </summary>
		private ChestSpawnData GetSpawnData(VanguardChestRarity rarity, int league)
		{
			ChestSpawnData data = new ChestSpawnData();
			data.Rarity = rarity;

			Database.Table spawnTable;
			if (database.Tables.TryGetValue(string.Format(TABLE_FORMAT_CHEST_DATA, rarity.ToString()), out spawnTable))
			{
				data.UnlockTimeSec = Convert.ToInt32(spawnTable.GetCellByFieldValue<int>("ID", 1, "OpenTimer"), CultureInfo.InvariantCulture);
			}
			Database.Table spawnAmountTable;
			if (database.Tables.TryGetValue(string.Format(TABLE_FORMAT_CHEST_AMOUNTS, rarity.ToString()), out spawnAmountTable))
			{
				data.SkipTimerPrice = new CurrencyAmount {
					Amount   = Convert.ToInt32(spawnAmountTable.GetCellByFieldValue<int>("League", league, "SkipTimerPrice"), CultureInfo.InvariantCulture),
					Currency = spawnAmountTable.GetCellByFieldValue<int>("League", league, "SkipTimerCurrency") as string
				};
				data.PurchaseChestPrice = new CurrencyAmount {
					Amount   = Convert.ToInt32(spawnAmountTable.GetCellByFieldValue<int>("League", league, "PurchaseChestPrice"), CultureInfo.InvariantCulture),
					Currency = spawnAmountTable.GetCellByFieldValue<int>("League", league, "PurchaseChestCurrency") as string
				};
			}

			return data;
		}

		/// <summary>
		/// All three tables must exist; if any is missing, all seven generators stay null.
		/// </summary>
		private ChestGenerationData GetGenerationData(VanguardChestRarity rarity, int league)
		{
			ChestGenerationData data = new ChestGenerationData();

			Database.Table contentTable;
			Database.Table amountTable;
			Database.Table rewardTable;
			if (database.Tables.TryGetValue(string.Format(TABLE_FORMAT_CHEST_CONTENT, rarity.ToString()), out contentTable) &&
				database.Tables.TryGetValue(string.Format(TABLE_FORMAT_CHEST_AMOUNTS, rarity.ToString()), out amountTable) &&
				database.Tables.TryGetValue(string.Format(TABLE_FORMAT_CHEST_REWARDS, rarity.ToString()), out rewardTable))
			{
				data.RewardToken1 = CreateRewardGenerator(contentTable, amountTable, rewardTable, "Token1", league);
				data.RewardToken2 = CreateRewardGenerator(contentTable, amountTable, rewardTable, "Token2", league);
				data.RewardToken3 = CreateRewardGenerator(contentTable, amountTable, rewardTable, "Token3", league);
				data.RewardCardToken1= CreateRewardGenerator(contentTable, amountTable, rewardTable, "CardToken1", league);
				data.RewardUltCardToken1 = CreateRewardGenerator(contentTable, amountTable, rewardTable, "UltCardToken1", league);
				data.RewardRessource1 = CreateRewardGenerator(contentTable, amountTable, rewardTable, "Ressource1", league);
				data.RewardRessource2 = CreateRewardGenerator(contentTable, amountTable, rewardTable, "Ressource2", league);
			}

			return data;
		}

		/// <summary>
		/// Generations and the icon come from content row ID 1, and the quantity from the league
		/// row of the amount table. Types and weights are read as parallel columns of the reward
		/// table, so entry i of each column describes the same candidate.
		/// </summary>
		private RewardGenerator CreateRewardGenerator(Database.Table contentTable, Database.Table amountTable, Database.Table rewardTable, string name, int league)
		{
			RewardGenerator generator = new RewardGenerator();

			generator.Generations = Convert.ToInt32( contentTable.GetCellByFieldValue<int>("ID", 1, string.Format(ID_REWARD_AMOUNT, name)), CultureInfo.InvariantCulture);
			generator.QuantityPerGeneration = Convert.ToInt32( amountTable.GetCellByFieldValue<int>("League", league, string.Format(ID_REWARD_QUANTITY, name)), CultureInfo.InvariantCulture);
			generator.RewardIcon = contentTable.GetCellByFieldValue<int>("ID", 1, string.Format(ID_REWARD_ICON, name)) as string;

			generator.PotentialRewards = new WeightedList<string>();
			object[] type = rewardTable.GetColumnForField(string.Format(ID_REWARD_TYPE, name));
			object[] weight = rewardTable.GetColumnForField(string.Format(ID_REWARD_WEIGHT, name));
			for (int i = 0; i < type.Length; ++i)
			{
				if (!string.IsNullOrEmpty(type[i] as string))
				{
					string rewardType	= type[i] as string;
					int rewardWeight	= 0;
					try {
						// A weight that cannot be converted leaves rewardWeight at 0, and the row
						// is skipped below.
						rewardWeight = Convert.ToInt32(weight[i], CultureInfo.InvariantCulture); 
					} catch (Exception) { /* Don't add reward */ }
			
					if (rewardWeight > 0)
					{
						// A type is offered only if the player can store a whole generation's
						// quantity of it, so storage limits shrink the pool when the generator is
						// built.
						RewardInfos infos = Reward.GetInfos(Scene, rewardType, generator.QuantityPerGeneration, null);
						if (infos.CanStore(generator.QuantityPerGeneration, Scene, null))
						{
							generator.PotentialRewards.Add(rewardType, rewardWeight);
						}
					}
				}
			}

			return generator;
		}

		/// <summary>
		/// Returns the smallest non-negative id not in use; with ids 0, 1 and 3 it returns 2.
		/// </summary>
		private int FindUnusedId()
		{
			int i = 0;
			while (Chests.Any(x => x.Id == i)) ++i;
			return i;
		}

		/// <summary>
		/// The rarity is drawn here, and Reward.CreateRewards builds one reward named like
		/// "VanguardChest_SlotGold", or "VanguardChest_Gold" without useSlot. The result is empty
		/// when the VanguardChestRewarded table is missing, and the tutorial flag is left unchanged
		/// in that case.
		/// </summary>
		public IEnumerable<Reward> SelectRandomVanguardChestReward(bool useSlot = false)
		{
			Database.Table chestRewardTable;
			if (database.Tables.TryGetValue("VanguardChestRewarded", out chestRewardTable))
			{
				VanguardChestRarity rarity = VanguardChestRarity.Tutorial;

				if (HasAlreadyReceivedTutorialChest)
				{
					WeightedList<VanguardChestRarity> weightedList = new WeightedList<VanguardChestRarity>();
					weightedList.Add(VanguardChestRarity.Silver,    Convert.ToInt32(chestRewardTable.GetCellByFieldValue<string>("ChestType", "VanguardSilverChest", "ChestWeight"), CultureInfo.InvariantCulture));
					weightedList.Add(VanguardChestRarity.Gold,      Convert.ToInt32(chestRewardTable.GetCellByFieldValue<string>("ChestType", "VanguardGoldChest", "ChestWeight"), CultureInfo.InvariantCulture));
					weightedList.Add(VanguardChestRarity.Legendary, Convert.ToInt32(chestRewardTable.GetCellByFieldValue<string>("ChestType", "VanguardLegendayChest", "ChestWeight"), CultureInfo.InvariantCulture));
					// With weights 60, 30 and 10, keys 0 to 59 give Silver, 60 to 89 give Gold and
					// 90 to 99 give Legendary.
					rarity = weightedList[Scene.Commander.Random.Next(weightedList.TotalWeight)];
				}
				// Set even when Tutorial was just chosen, so the next call uses the weighted draw.
				HasAlreadyReceivedTutorialChest = true;
				
				// Create rewards
				return Reward.CreateRewards(1, "VanguardChest_" + (useSlot ? "Slot" : "") + rarity.ToString(), "", Reward.FromType.Loot, Scene, GameObject);
			}
			return Enumerable.Empty<Reward>();
		}

		/// <summary>
		/// Returns null when the list is full unless force is set. A forced chest is never stored:
		/// its rewards are claimed at once, and the returned object only describes it.
		/// </summary>
		public VanguardChest AddVanguardChest(VanguardChestRarity rarity, bool force = false)
		{
			if (Full && !force) return null;

			VanguardComponent vanguardComponent = GameObject.GetComponent<VanguardComponent>();
			int league = vanguardComponent.GetLeagueInfo().league;

			ChestSpawnData spawnData = GetSpawnData(rarity, league);

			VanguardChest resultData = new VanguardChest();

			// An id is assigned even on the forced path, where the chest never enters Chests.
			resultData.Id = FindUnusedId();
			resultData.Rarity = spawnData.Rarity;
			// Default timestamps make the new chest Locked.
			resultData.UnlockStartTimestamp = default(DateTime);
			resultData.UnlockEndTimestamp = default(DateTime);
			resultData.League = league;

			if (!force)
			{
				Chests.Add(resultData);
				UpdateHUD();
			}
			else
			{
				ClaimVanguardChest(resultData.Rarity, resultData.League);
			}

			return resultData;
		}

		private VanguardChest GetChestAt(int id)
		{
			return Chests.FirstOrDefault(x => x.Id == id);
		}

		/// <summary>
		/// The price scales with the time still to wait: Locked pays the full skip price, Unlocking
		/// pays the ratio of remaining seconds to the full unlock time, and Unlocked pays zero.
		/// </summary>
		private CurrencyAmount GetSkipCost(VanguardChest chest, out bool canPay)
		{
			UnlockState unlockState = GetUnlockState(chest);
			ChestSpawnData spawnData = GetSpawnData(chest.Rarity, chest.League);
			float percentageOfSkip = 0.0f;
			if (unlockState == UnlockState.Unlocking)
			{
				percentageOfSkip = GetTimeLeft(chest).Seconds / spawnData.UnlockTimeSec;
			}
			else if (unlockState == UnlockState.Locked)
			{
				percentageOfSkip = 1.0f;
			}

			// With a fraction of 0.5 and a price of 30, the cost is 15, in the currency from the
			// table.
			CurrencyAmount skipAmount = new CurrencyAmount{Currency = spawnData.SkipTimerPrice.Currency, Amount = GameMath.RoundInt(percentageOfSkip * spawnData.SkipTimerPrice.Amount)};
			CurrencyManagerComponent playerCurrencies = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
			canPay = playerCurrencies.HasCurrency(new List<CurrencyAmount>{ skipAmount }, null, false);
			return skipAmount;
		}

		/// <summary>
		/// All checks come before this.Command, and the chest is changed only after that call
		/// returns true.
		/// </summary>
		[RPC]
		public bool CollectVanguardChest(int id)
		{
			VanguardChest chest = GetChestAt(id);
			if (chest == null) return false;
			
			bool canPay;
			CurrencyAmount skipCost = GetSkipCost(chest, out canPay);
			// A chest that is not yet unlocked can only be collected by paying its skip cost; an
			// unlocked chest is collected for free.
			if (!IsUnlocked(chest) && !canPay) return false;

			if (!this.Command("CollectVanguardChest", id)) return false;

			// The cost computed before the command is the amount charged.
			if (!IsUnlocked(chest))
			{
				CurrencyManagerComponent playerCurrencies = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
				playerCurrencies.RemoveCurrency(new List<CurrencyAmount>{ skipCost });
				if (!Scene.Headless)
				{
					GameTrackingManagerComponent trackingManager = GetComponent<GameTrackingManagerComponent>();
					trackingManager.CurrencySpent("UNLOCK_VANGUARD_CHEST",
						new List<Tuple<string,int>> {
							new Tuple<string,int>(skipCost.TrackingName, skipCost.Amount),
						},
						"VANGUARD_CHEST", 1, skipCost.Amount, 0, 0, 0, 0
					);
				}
			}

			// Rewards are claimed before the chest is removed, and the chest is removed whatever
			// the claim returns.
			bool result = ClaimVanguardChest(chest.Rarity, chest.League);

			Chests.Remove(chest);
			UpdateHUD();
			return result;
		}

		private bool ClaimVanguardChest(VanguardChestRarity rarity, int league)
		{
			VanguardComponent vanguardComponent = GameObject.GetComponent<VanguardComponent>();
			ChestGenerationData data = GetGenerationData(rarity, league);
			return Collect(data, rarity);
		}

		/// <summary>
		/// Only a Locked chest can start its timer, and only while no other chest is unlocking;
		/// unlocked chests that are waiting to be collected do not block it.
		/// </summary>
		[RPC]
		public bool UnlockChest(int id)
		{
			VanguardChest chest = GetChestAt(id);
			if (chest == null) return false;
			if (GetUnlockState(chest) != UnlockState.Locked) return false;

			if (Chests.Any(x => x != chest && IsUnlocking(x))) return false;
			
			if (!this.Command("UnlockChest", id)) return false;

			ChestSpawnData spawnData = GetSpawnData(chest.Rarity, chest.League);
			chest.UnlockStartTimestamp = Scene.Commander.TimeStamp;
			// With an unlock time of 3600 the end is one hour after the start; with 0 the end
			// equals the start, and the chest reads as Unlocked at once.
			chest.UnlockEndTimestamp = chest.UnlockStartTimestamp + TimeSpan.FromSeconds(spawnData.UnlockTimeSec);

			UpdateHUD();

			return true;
		}

		/// <summary>
		/// Adds without force and returns true once the cheat command passes, whether or not the
		/// chest fit.
		/// </summary>
		[RPC]
		public bool CheatAddVanguardChest(VanguardChestRarity rarity)
		{
			if (!this.CheatCommand("CheatAddVanguardChest", rarity)) return false;

			AddVanguardChest(rarity);
			return true;
		}

		/// <summary>
		/// A lazy iterator, so the random draws happen when Collect enumerates it. It yields
		/// nothing if no reward type survived filtering.
		/// </summary>
		private IEnumerable<Reward> CreateRewards(RewardGenerator gen)
		{
			if (gen.PotentialRewards.TotalWeight > 0)
			{
				for(int i = 0; i < gen.Generations; ++i)
				{
					foreach (Reward current in Reward.CreateRewards(gen.QuantityPerGeneration, gen.PotentialRewards[Scene.Commander.Random.Next(gen.PotentialRewards.TotalWeight)], null, Reward.FromType.Loot, Scene, null))
					{
						yield return current;
					}
				}
			}
		}

		/// <summary>
		/// The generators are enumerated in a fixed order, which fixes the order of random draws.
		/// Rewards are claimed before the HUD menu is set up, so they are granted even when there
		/// is no HUD.
		/// </summary>
		private bool Collect(ChestGenerationData data, VanguardChestRarity rarity)
		{
			if (data == null) return false;

			List<Reward> rewards = new List<Reward>();
			rewards.AddRange(CreateRewards(data.RewardToken1));
			rewards.AddRange(CreateRewards(data.RewardToken2));
			rewards.AddRange(CreateRewards(data.RewardToken3));
			rewards.AddRange(CreateRewards(data.RewardCardToken1));
			rewards.AddRange(CreateRewards(data.RewardUltCardToken1));
			rewards.AddRange(CreateRewards(data.RewardRessource1));
			rewards.AddRange(CreateRewards(data.RewardRessource2));

			foreach (Reward reward in rewards)
			{
				reward.Claim(Scene, GameObject);
			}

			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud != null)
			{
				LootChestsComponent lootchestComponent = GameObject.GetComponent<LootChestsComponent>();
				lootchestComponent.MenuOverride = new LootChestsComponent.LootChestMenuOverride();
				// Called later by the menu; the closure captures the reward list and the rarity,
				// and (int)rarity indexes the HUD's per-rarity chest visuals.
				lootchestComponent.MenuOverride.NativeGetLootChestToClaim = () => {
					return new
					{
						rewards = lootchestComponent.LootChestToFlash(rewards),
						generateAnim = false,
						enableHole = false,
						thirdUIStep = true,
							
						chestModelName = hud.VanguardChestData[(int)rarity].LootChestModel,
						chestParticlesName = hud.VanguardChestData[(int)rarity].LootChestEffect,
						chestSoundId = hud.VanguardChestData[(int)rarity].LootChestSound,
						chestNbParticles = 12
					};
				};
				// Raised when the loot menu reports the chest collected; listeners get the
				// rarity's enum name.
				lootchestComponent.MenuOverride.NativeCollectLootChest = () => {
					if (OnCollectMenuClosed != null)
					{
						OnCollectMenuClosed(this, new ChestCollectMenuClosedArgs{Rarity = rarity.ToString()});
					}
				};
				hud.DispatchEvent("SHOW_CARD_PACK_MENU", new
				{
					disableCards = false,
					overrideScreen = true
				});
			}

			if (OnVanguardChestCollected != null)
			{
				OnVanguardChestCollected(this, new VanguardChestCollectedArgs{CollectedRewards = rewards});
			}

			return true;
		}

		/// <summary>
		/// The database must be loaded before any spawn or generation data is read. The HUD
		/// overrides are installed only during a VanguardBuild mission when a HUD exists.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();
			database = Database.GetDatabase("Design/Siege_Data.xls");

			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
			if (hud != null && phaseComponent.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
			{
				hud.OverrideNativeFunction("NativeGetVanguardChests",		new Func<object>(NativeGetVanguardChests), true, false);
				hud.OverrideNativeFunction("NativeGetVanguardChestTimer",	new Func<int, object>(NativeGetVanguardChestTimer), true, false);
				hud.OverrideNativeFunction("NativeUnlockChest",				new Action<int, bool>(NativeUnlockChest), true, false);
				hud.OverrideNativeFunction("NativeGetVanguardChestData",	new Func<string, object>(NativeGetVanguardChestData), true, false);
			}
		}

		/// <summary>
		/// Queues the first-chest event when a Tutorial chest is already held during a
		/// VanguardBuild mission and it has not been flagged before.
		/// </summary>
		public override void OnPostStart()
		{
			base.OnPostStart();
			PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
			if (phaseComponent.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild && !ReceivedTutorialChest && Chests.Count(x => x.Rarity == VanguardChestRarity.Tutorial) > 0)
			{
				ReceivedTutorialChest = true;
				shouldSendFirstVanguardChestReceived = true;
			}
		}

		/// <summary>
		/// Raises the event after the update pass, not during start, and clears the flag only when
		/// a handler is attached.
		/// </summary>
		public override void OnPostUpdate()
		{
			base.OnPostUpdate();
			if (shouldSendFirstVanguardChestReceived && OnFirstVanguardChestReceived != null)
			{
				shouldSendFirstVanguardChestReceived = false;
				OnFirstVanguardChestReceived(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The fresh delegates wrap the same instance methods, so they compare equal to those
		/// registered in OnStart. Removal runs whenever a HUD exists, even if nothing was
		/// registered.
		/// </summary>
		public override void OnStop()
		{
			base.OnStop();

			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud != null)
			{
				hud.RemoveNativeFunctionOverride(new Func<object>(NativeGetVanguardChests));
				hud.RemoveNativeFunctionOverride(new Func<int, object>(NativeGetVanguardChestTimer));
				hud.RemoveNativeFunctionOverride(new Action<int, bool>(NativeUnlockChest));
				hud.RemoveNativeFunctionOverride(new Func<string, object>(NativeGetVanguardChestData));
			}
		}

		private class ChestRewardFlashData
		{
			public string icon {get; set;}
			public int amount {get; set;}
		}

		/// <summary>
		/// Adds Generations × QuantityPerGeneration to the entry with the same icon, so generators
		/// sharing an icon merge; 2 × 5 and 1 × 10 give one entry of 20. The total comes from the
		/// counts alone, even if no reward type passed the storage filter.
		/// </summary>
		private void CollectChestHUDRewards(List<ChestRewardFlashData> hudReward, RewardGenerator generator)
		{
			int amount = generator.Generations * generator.QuantityPerGeneration;
			if (amount > 0)
			{
				ChestRewardFlashData chestRewardData = hudReward.FirstOrDefault(x => x.icon == generator.RewardIcon);
				if (chestRewardData == null)
				{
					chestRewardData = new ChestRewardFlashData();
					chestRewardData.icon = generator.RewardIcon;
					chestRewardData.amount = 0;
					hudReward.Add(chestRewardData);
				}

				chestRewardData.amount += amount;
			}
		}

		/// <summary>
		/// Builds a preview of fixed totals per icon, not a random draw, so it matches what a chest
		/// can hold rather than what it will give.
		/// </summary>
		private object GetChestHUDRewards(VanguardChestRarity rarity, int league)
		{
			List<ChestRewardFlashData> hudRewards = new List<ChestRewardFlashData>();
			ChestGenerationData data = GetGenerationData(rarity, league);

			CollectChestHUDRewards(hudRewards, data.RewardToken1);
			CollectChestHUDRewards(hudRewards, data.RewardToken2);
			CollectChestHUDRewards(hudRewards, data.RewardToken3);
			CollectChestHUDRewards(hudRewards, data.RewardCardToken1);
			CollectChestHUDRewards(hudRewards, data.RewardUltCardToken1);
			CollectChestHUDRewards(hudRewards, data.RewardRessource1);
			CollectChestHUDRewards(hudRewards, data.RewardRessource2);

			return hudRewards;		
		}

		/// <summary>
		/// Builds one object per chest for the HUD. timeLeft is the remaining time while unlocking,
		/// the full unlock time while locked, and zero once unlocked.
		/// </summary>
		private object NativeGetVanguardChests()
		{
			List<object> result = new List<object>();
			CurrencyManagerComponent playerCurrencies = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();

			foreach (VanguardChest e in Chests)
			{
				ChestSpawnData data = GetSpawnData(e.Rarity, e.League);
				UnlockState unlockState = GetUnlockState(e);
				bool canSkip;
				CurrencyAmount cost = GetSkipCost(e, out canSkip);
				Time timeLeft = Time.Zero;
				if (unlockState == UnlockState.Unlocking) timeLeft = GetTimeLeft(e);
				else if (unlockState == UnlockState.Locked) timeLeft = Time.FromSeconds(data.UnlockTimeSec);
				VanguardComponent vanguardComponent = GameObject.GetComponent<VanguardComponent>();
				result.Add(new
				{
					id								= e.Id,
					icon							= hud.VanguardChestData[(int)e.Rarity].Icon,
					title							= LocalizationManager.ResolveStringId(hud.VanguardChestData[(int)e.Rarity].TitleId),
					state							= (int)GetUnlockState(e),
					league							= vanguardComponent.GetLeagueInfo(e.League).name,
					timeLeft						= DateTimeUtil.FormatTime(timeLeft,true),
					instantOpenPrice				= playerCurrencies.CurrencyToFlashButton(cost, null),
					rewards							= GetChestHUDRewards(e.Rarity, e.League)
				});
			}
			return result;
		}

		/// <summary>
		/// Returns null for an unknown or Locked chest. timeLeft is empty once unlocked, and
		/// canOpen is true only then.
		/// </summary>
		private object NativeGetVanguardChestTimer(int chestId)
		{
			VanguardChest chest = GetChestAt(chestId);
			if (chest == null) return null;
			UnlockState unlockState = GetUnlockState(chest);
			if (unlockState == UnlockState.Locked) return null;
			ChestSpawnData spawnData = GetSpawnData(chest.Rarity, chest.League);
			CurrencyManagerComponent playerCurrencies = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
			bool canPay;
			CurrencyAmount skipAmount = GetSkipCost(chest, out canPay);

			return new
			{
				timeLeft		= unlockState == UnlockState.Unlocking ? DateTimeUtil.FormatTime(GetTimeLeft(chest), true) : "",
				canOpen			= unlockState == UnlockState.Unlocked,
				instantOpenPrice = playerCurrencies.CurrencyToFlashButton(skipAmount, null)
			};
		}

		/// <summary>
		/// A Locked chest without isTimeSkip starts its timer, or shows an error if another chest
		/// is unlocking. A Locked chest with isTimeSkip, or an Unlocking chest, is bought open if
		/// affordable. An Unlocked chest is collected for free.
		/// </summary>
		private void NativeUnlockChest(int id, bool isTimeSkip)
		{
			VanguardChest chest = GetChestAt(id);
			if (chest == null) return;
			UnlockState unlockState = GetUnlockState(chest);
			if (unlockState == UnlockState.Locked && !isTimeSkip)
			{
				if (Chests.Any(x => x != chest && IsUnlocking(x)))
				{
					HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
					if (hud != null)
					{
						hud.ShowErrorMessage("menu.ChestAlreadyUnlocking");
					}
				}
				else
				{
					UnlockChest(id);
				}
			}
			else if (unlockState == UnlockState.Locked || unlockState == UnlockState.Unlocking)
			{
				bool canPay;
				CurrencyAmount skipCost = GetSkipCost(chest, out canPay);
				if (canPay)
				{
					CollectVanguardChest(id);
				}
				else if (skipCost.Currency == "Gem")
				{
					PlayerProfileComponent playerProfileComponent = GameObject.GetComponent<PlayerProfileComponent>();
					CurrencyManagerComponent playerCurrencies = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
					CurrencyAmount playerGems = playerCurrencies.GetCurrencyAmount(skipCost.Currency);

					// Passes the gem shortage; a cost of 25 with 10 gems held passes 15. A
					// shortfall in any other currency does nothing.
					playerProfileComponent.DispatchEventNoGems(skipCost.Amount - playerGems.Amount);
				}
			}
			else if (unlockState == UnlockState.Unlocked)
			{
				CollectVanguardChest(id);
			}
		}

		/// <summary>
		/// The store id must exist in the offline store and contain "VanguardChest"; the text after
		/// the first underscore is parsed as a rarity, so "VanguardChest_Gold" gives Gold. Rewards
		/// are previewed for the player's current league.
		/// </summary>
		public object NativeGetVanguardChestData(string chestId)
		{
			OfflineStoreItem storeItem = null;
			if (Scene.OfflineStore.Data.Find(ref storeItem, chestId) && chestId.Contains("VanguardChest"))
			{
				string[] items = chestId.Split('_');
				VanguardChestRarity rarity;
				if (Enum.TryParse(items[1], out rarity))
				{
					HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
					HUDComponent.VanguardChestHUDData data = hud.VanguardChestData[(int)rarity];
					VanguardComponent vanguardComponent = GameObject.GetComponent<VanguardComponent>();
					return new
					{
						icon			= data.Icon,
						title			= LocalizationManager.ResolveStringId(data.TitleId),
						description		= LocalizationManager.ResolveStringId(data.DescriptionId),
						rewards			= GetChestHUDRewards(rarity, vanguardComponent.GetLeagueInfo().league)
					};
				}
			}
			return null;
		}

		/// <summary>
		/// Called after every change to the list or to a timer; it does nothing when there is no
		/// HUD.
		/// </summary>
		private void UpdateHUD()
		{
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud != null)
			{
				hud.DispatchEvent("UPDATE_VANGUARD_CHEST_INFO");
			}
		}
	}
}
