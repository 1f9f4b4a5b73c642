/*
 * Tracks how many runes of each type the player owns and treats that count as XP, mapping it to a
 * level through a per-type table named "Rune_<Type>" in a design database. Runes are granted one
 * type at a time or as packs drawn by weighted random choice. Each grant raises collection events,
 * and crossing a level threshold raises a level-up event and queues a popup. Boost lookups read
 * the rune for the current count. At start, pending boosters are converted into loot-chest rewards
 * and two HUD native functions are registered; OnStop removes them again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
	[KeepInHeadlessMode(true)]	// to keep the Rune_Level tracker in SIM 
	[Scriptable]
	[Component("Game Specific/Meta/Rune", false)]
	public partial class RuneComponent : Component
	{
		#region Types (Runes, Colors), LevelUpEvtArgs, RunesEvtArgs

		/// <summary>
		/// The member names build table names, localization keys, icon paths and colors, so
		/// renaming a member changes all of these lookups.
		/// </summary>
		public enum Type {
			ReduceTroopRecruitment = 0,                 //DO NOT TOUCH !!! To keep the correlation between database tables & Type, the order MUST be the one from the crm
			ReduceTroopUpgrade = 1,
			ReduceHeroSummon = 2,
			ReduceHeroUpgrade = 3,
			ReduceSpiritUpgrade = 4,
			ReduceBuildingUpgrade = 5,
			ReduceCardCrafting = 6,

			IncreaseGoldProduction = 7,
			IncreaseStoneProduction = 8,
			IncreaseWoodProduction = 9,
			IncreaseIronProduction = 10,
			IncreaseFreeTimerSkip = 11,

			ReduceMonkeyMissionTimer = 12,
			ReduceDonationTimer = 13,
			IncreaseGuildGifts = 14,
			IncreaseDailyRewardContent = 15,
			ExtraCardSlots = 16,
		}

		/// <summary>
		/// Chosen by GetRuneColor from the type name. Its name selects the collect FX template, and
		/// its ToInt value is the HUD ColorIndex.
		/// </summary>
		public enum RuneColor { Blue, Yellow, Purple }

		public class LevelUpEvtArgs : EventArgs
		{
			public readonly Type RuneType;
			public readonly int FormerLevel;
			public readonly int NewLevel;

			public LevelUpEvtArgs(Type runeType, int formerLevel, int newLevel)
			{
				this.RuneType = runeType;
				this.FormerLevel = formerLevel;
				this.NewLevel = newLevel;
			}
		}

		public class RunesEvtArgs : EventArgs
		{
			/// <summary>
			/// The keys are names as passed to GiveRune and may be pack names rather than rune
			/// types.
			/// </summary>
			public readonly Dictionary<String, int> Runes;
			public RunesEvtArgs(Dictionary<String, int> runes)
			{
				this.Runes = runes;
			}
		}
		#endregion

		#region Events
		public event EventHandler<LevelUpEvtArgs> OnRuneLevelUp;
		public event EventHandler<RunesEvtArgs> OnRunesCollected;
		#endregion

		#region Attributes & Properties

		Database database;

		/// <summary>
		/// A type with no entry counts as 0 runes.
		/// </summary>
		Dictionary<Type, int> ownedRunes;

		public IEnumerable<Type> ValidRunesTypes
		{
			// Lazily keeps every enum value whose level 1 rune passes IsValid, and the filter is
			// re-run on each enumeration.
			get { return ((IEnumerable<Type>)Enum.GetValues(typeof(Type))).Cast<Type>().Where((x) => GetRuneForLevel(x, 1).IsValid); }
		}

		public Dictionary<Type, int> OwnedRunes
		{ 
			get { return ownedRunes; }
			set { ownedRunes = value; }
		}

		bool dontShowRuneLevelUp = false;	// Fast fix for the problem of SIM notif when changing Rune level
		/// <summary>
		/// Only suppresses the popup; OnRuneLevelUp still fires.
		/// </summary>
		[DoNotSerialize]
		public bool DontShowRuneLevelUp
		{
			get { return dontShowRuneLevelUp; }
			set { dontShowRuneLevelUp = value; }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Looks up the rune at the new level so that the popup shows that level's description and
		/// icon.
		/// </summary>
		private void ShowRuneLevelUp(LevelUpEvtArgs args)
		{
			if (DontShowRuneLevelUp)
				return;

			var notifComp = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<UnlockNotificationComponent>();
			var rune = GetRuneForLevel(args.RuneType, args.NewLevel);
			notifComp.QueueNonSerializablePopup("SHOW_RUNE_LEVEL_UP", UnlockNotificationComponent.PopupPriority.LevelUp, new Dictionary<String, object> {
				{ "level", args.NewLevel },
				{ "title", LocalizationManager.ResolveStringId("menu.RuneLvlUpPopupTitle") },
				{ "desc", rune.GetRuneDesc() },
				{ "rune", rune.GetRuneIconPath() },
			});
		}

		/// <summary>
		/// Draws qty runes at random from pack table rows allowed for the current rune temple
		/// level, with the bounds inclusive. With weights 1 and 3 (sum 4), a draw of 0 picks the
		/// first row and a draw of 1 to 3 picks the second. It returns an empty result when there
		/// is no temple or the temple has no UpgradeComponent. A missing table is swallowed, and
		/// whatever was gathered so far is returned.
		/// </summary>
		private Dictionary<string, int> GiveRandomRunes(string tableName, int qty, GameObject source)
		{
			Dictionary<String, int> givenRunes = new Dictionary<String, int>();
			try
			{
				RuneTempleComponent runeTemple = Scene.EnumerateActiveComponents<RuneTempleComponent>().FirstOrDefault();
				if (runeTemple == null)
				{
					return givenRunes;
				}
				UpgradeComponent upgradeTemple = runeTemple.GetComponent<UpgradeComponent>();
				if (upgradeTemple == null)
				{
					return givenRunes;
				}

				var table = database.Tables[tableName];
				
				//Get index of values for readability further on
				var weightIndex = table.GetFieldIndex("Weight");
				var runeIndex = table.GetFieldIndex("Rune");
				var minLevelIndex = table.GetFieldIndex("MinRuneTempleLevel");
				var maxLevelIndex = table.GetFieldIndex("MaxRuneTempleLevel");
				// The temple level bounds are stored as doubles, hence the double cast before int.
				var runes = table.Rows.Where(x => upgradeTemple.Level >= (int)(double)x[minLevelIndex] && upgradeTemple.Level <= (int)(double)x[maxLevelIndex]);

				int count = runes.Count();
				int weightSum = runes.Sum(x => Convert.ToInt32(x[weightIndex], CultureInfo.InvariantCulture));

				//Loop for qty
				for (int i = 0; i < qty; ++i)
				{
					//Generate random number
					int rnd = Scene.Commander.Random.Next(0, weightSum);

					int partialSum = 0;
					foreach (var rune in runes)
					{
						int weight = Convert.ToInt32(rune[weightIndex], CultureInfo.InvariantCulture);
						partialSum += weight;
						// Takes the first row whose running weight passes the draw. Rows with zero
						// weight are never picked.
						if (partialSum > rnd && weight != 0)
						{
							string runeName = (String)rune[runeIndex];			// "Rune_Type" type in table

							int count2 = 0;
							givenRunes.TryGetValue(runeName, out count2);
							givenRunes[runeName] = count2 + 1;
							break;
						}
					}
				}

				//Give rune and make notification
				foreach (KeyValuePair<String, int> pair in givenRunes)
				{
					// Notification is off here so that the calling GiveRune raises a single event
					// for the whole pack; source is still passed so that collect FX spawn.
					GiveRune(pair.Key, pair.Value, false, source);
				}

			}
			catch (KeyNotFoundException)
			{ } //ignore
			return givenRunes;
		}

		/// <summary>
		/// Sets the count outright and raises a level-up only when the level rises. Despite the
		/// local names, the event gets the level at the old count as FormerLevel and the level at
		/// qty as NewLevel.
		/// </summary>
		public void ResetRune(string runeName, int qty)		// debug purpose only
		{
			if (runeName.StartsWith(Rune.RUNE_NAME_PREFIX))
			{
				runeName = runeName.Substring(Rune.RUNE_NAME_PREFIX.Length);
			}

			Type rune;
			if (Enum.TryParse<Type>(runeName, out rune))
			{
				int oldCount = 0;
				OwnedRunes.TryGetValue(rune, out oldCount);

				{
					OwnedRunes[rune] = qty;

					Rune formerRune = GetRune(rune, qty);
					if (oldCount < formerRune.RequiredXP)
					{
						Rune newRune = GetRune(rune, oldCount);
						var evtArgs = new LevelUpEvtArgs(rune, newRune.Level, formerRune.Level);

						if (OnRuneLevelUp != null)
						{
							OnRuneLevelUp(this, evtArgs);
						}
						ShowRuneLevelUp(evtArgs);
					}
				}
			}
		}

		/// <summary>
		/// Strips a leading "Rune_", then treats "RunePack&lt;id&gt;_&lt;n&gt;" as a pack. For
		/// example, "Rune_RunePack3_5" with qty 2 draws 10 runes from table "RunePack3". Any other
		/// name must parse as a Type, or nothing happens.
		/// </summary>
		public void GiveRune(string runeName, int qty, bool notify = true, GameObject source = null)
		{
			if (runeName.StartsWith(Rune.RUNE_NAME_PREFIX))
			{
				runeName = runeName.Substring(Rune.RUNE_NAME_PREFIX.Length);
			}
			if (runeName.StartsWith(Rune.RUNEPACK_NAME_PREFIX))
			{
				string[] subparts = runeName.Split('_');
				string packName = subparts[0];
				int count = 1;
				if (subparts.Length > 1)
				{
					string countStr = subparts[1];
					if (!Int32.TryParse(countStr, out count))
						count = 1;
				}
				Dictionary<String, int> actualRunesToGive = GiveRandomRunes(packName, count * qty, source);
				// The pack name itself is reported alongside the runes drawn from it.
				actualRunesToGive.Add(runeName, qty);
				// notify for pack
				if (notify && OnRunesCollected != null)
				{
					OnRunesCollected(this, new RunesEvtArgs(actualRunesToGive));
				}
				return;
			}

			Type rune;
			if (Enum.TryParse<Type>(runeName, out rune))
			{
				int oldCount = 0;
				int newCount = qty;
				if (OwnedRunes.TryGetValue(rune, out oldCount))
				{
					newCount += oldCount;
				}

				OwnedRunes[rune] = newCount;

				// notify
				if (notify && OnRunesCollected != null)
				{
					OnRunesCollected(this, new RunesEvtArgs(new Dictionary<string, int>
					{
						{ runeName, qty }
					}));
				}

				Rune newRune = GetRune(rune, newCount);
				// Rows ascend by RequiredXP, so a level rise shows as the old count being below
				// the reached level's threshold. With thresholds 0, 10 and 25, going from 8 runes
				// to 13 reaches the row needing 10, and 8 < 10 raises a level-up from 1 to 2.
				if (oldCount < newRune.RequiredXP)
				{
					Rune oldRune = GetRune(rune, oldCount);
					var evtArgs = new LevelUpEvtArgs(rune, oldRune.Level, newRune.Level);

					if (OnRuneLevelUp != null)
					{
						OnRuneLevelUp(this, evtArgs);
					}
					ShowRuneLevelUp(evtArgs);
				}

				// Collect FX spawn only in a scene that renders and only when there is a world
				// position to spawn at.
				if (!Scene.Headless && source != null)
				{
					InstantiateRuneCollectFX(rune, source);
				}
			}
		}

		private void InstantiateRuneCollectFX(Type rune, GameObject source)
		{
			string filename = String.Format("Templates/VFX/Runes/RuneCollect_FX_{0}_00.template", (GetRuneColor(rune)).ToString());
			var template = BaseTemplate.FromFile(filename);
			Scene.Root.AddGameObject(template, source.WorldPosition);
		}
		#endregion

		#region Getters

		/// <summary>
		/// Only the first name is used, and an empty sequence makes First throw. A name that does
		/// not parse yields a default Rune.
		/// </summary>
		public Rune GetRune(IEnumerable<String> types)
		{
			//just get the first one...
			String runeTypeStr = types.First();
			Type runeType;
			if (Enum.TryParse<Type>(runeTypeStr, out runeType))
			{
				return GetRune(runeType);
			}
			else { return new Rune(); }
		}

		/// <summary>
		/// forXp overrides the owned count. The loop keeps the last row whose RequiredXP is at or
		/// below xp and stops at the first higher one, so rows must ascend. XP below the first
		/// threshold gives a rune with no row.
		/// </summary>
		public Rune GetRune(Type type, int? forXp = null)
		{
			//Get db content
			Database.Table tab = GetTable(type);

			Object[] foundRow = null;
			if (tab != null)
			{
				//Get number of runes (qty)
				int xp = 0;
				if (forXp != null)
				{
					xp = forXp.Value;
				}
				else
				{
					OwnedRunes.TryGetValue(type, out xp);
				}

				//Find line in which levels requirement correspond
				foreach (var row in tab.Rows)
				{
					if (xp >= Convert.ToInt32(row[tab.GetFieldIndex("RequiredXP")], CultureInfo.InvariantCulture))
					{
						foundRow = row;
					}
					else
						break;
				}
			}

			return new Rune(type, tab, foundRow);
		}
		//(Generik) Rune from type and exact level
		public Rune GetRuneForLevel(Type type, int level)
		{
			Database.Table tab = GetTable(type);

			Object[] foundRow = null;
			if (tab != null)
				foundRow = tab.GetRowByFieldValue<Int32>(tab.GetFieldIndex("Level"), level);

			return new Rune(type, tab, foundRow);
		}

		//(Generik) Max rune level for given type
		public int GetMaxLevelForRune(Type type)
		{
			Database.Table tab = GetTable(type);

			if (tab != null)
			{
				return tab.Rows.Length;
			}
			return -1; // ERROR
		}

		/// <summary>
		/// These overloads apply the boost for the currently owned count.
		/// </summary>
		public float GetBoostedValue(Type type, float value, out bool isBoosted)
		{
			Rune rune = GetRune(type);

			return rune.GetBoostedValue(value, out isBoosted);
		}

		public int GetBoostedValue(Type type, int value, out bool isBoosted)
		{
			Rune rune = GetRune(type);

			return rune.GetBoostedValue(value, out isBoosted);
		}

		public ConstantTime GetBoostedValue(Type type, ConstantTime time, out bool isBoosted)
		{
			Rune rune = GetRune(type);

			return rune.GetBoostedValue(time, out isBoosted);
		}

		public ConstantTime GetBoostedUpgradeTime(UpgradeComponent upgrade, Type type, out bool isBoosted)
		{
			return GetBoostedValue(type, upgrade.NextUpgradeTime, out isBoosted);
		}

		//(Generik) Rune trackers
		public void GetRuneTrackers(Dictionary<String, object> obj)
		{
			foreach (Type runeType in ValidRunesTypes)
			{
				Rune rune = GetRune(runeType);
				obj.Add(runeType.ToString(), rune.Level);
			}
		}

		/// <summary>
		/// A "Production" suffix is checked before a "Reduce" prefix. IncreaseGoldProduction gives
		/// Yellow, ReduceDonationTimer gives Blue, and ExtraCardSlots gives Purple.
		/// </summary>
		public static RuneColor GetRuneColor(Type runeType)
		{
			String name = runeType.ToString();
			if (name.EndsWith("Production"))
			{
				return RuneColor.Yellow;
			}
			else if (name.StartsWith("Reduce"))
			{
				return RuneColor.Blue;
			}
			else return RuneColor.Purple;
		}

		#endregion

		#region Native functions
		/// <summary>
		/// Builds one HUD entry per valid type. XpRequired and DescCurrent come from the next
		/// level's row; at the top level that row is absent, so they show 0.
		/// </summary>
		public object NativeGetRuneList()
		{
			List<object> l = new List<object>();
			foreach (var i in ValidRunesTypes)
			{
				int count;
				ownedRunes.TryGetValue(i, out count);
				Rune currentRune = GetRune(i);
				Rune maxRune = GetRuneForLevel(i, GetMaxLevelForRune(i));
				Rune nextRune = GetRuneForLevel(i, currentRune.Level + 1);
				l.Add(new
					{
						Name = currentRune.GetRuneShortName(),
						Level = currentRune.Level,
						MaxLevel = maxRune.Level,
						Xp = count,
						XpRequired = nextRune.RequiredXP,
						Icon = currentRune.GetRuneIconPath(),
						Desc = currentRune.GetRuneDesc(),
						DescCurrent = nextRune.GetBonusString(),
						DescMax = maxRune.GetBonusString(),
						ColorIndex = GetRuneColor(i).ToInt()
					});
			}
			return l;
		}

		/// <summary>
		/// Reads the last underscore-separated part: "Rune_RunePack2_5" gives 5, and a part that is
		/// not numeric gives 1.
		/// </summary>
		private int GetQuantityFromName(string name)
		{
			string[] subparts = name.Split('_');
			int count;
			if (!Int32.TryParse(subparts[subparts.Length - 1], out count))
			{
				count = 1;
			}
			return count;
		}

		private int GetActualQuantityForRunePack(OfflineStoreItem data)
		{
			return (GetQuantityFromName(data.Name) * data.Quantity);
		}

		/// <summary>
		/// Expects "Rune_RunePack&lt;ID&gt;_&lt;n&gt;". The first prefix is removed by length
		/// without checking it. "Rune_RunePack3_5" yields ID 3, and the description is formatted
		/// with 5 times the store quantity. Returns null when the item, ID or row is not found.
		/// </summary>
		public object NativeGetRunePackData(string runePack)
		{
			OfflineStoreItem data = null;
			if (Scene.OfflineStore.Data.Find(ref data, runePack))
			{
				string[] subparts = runePack.Substring(Rune.RUNE_NAME_PREFIX.Length).Split('_');
				string name = subparts[0];
				name = name.Substring(Rune.RUNEPACK_NAME_PREFIX.Length);
				int index;
				if (Int32.TryParse(name, out index))
				{
					Database.Table tab = database.Tables["RunePacks"];
					var foundRow = tab.GetRowByFieldValue<Int32>(tab.GetFieldIndex("ID"), index);
					if (foundRow != null)
					{
						string icon = (string)foundRow[tab.GetFieldIndex("PathIcon")];
						string title = (string)foundRow[tab.GetFieldIndex("PackTitle")];		//MenuDataTexts
						string desc = (string)foundRow[tab.GetFieldIndex("PackDescription")];	//MenuDataTexts
						return new {
							Icon = icon,
							Title = LocalizationManager.ResolveStringId(title),
							Desc = LocalizationManager.FormatString(desc, GetActualQuantityForRunePack(data))
						};
					}
				}
			}
			return null;
		}
		#endregion

		#region Tools
		/// <summary>
		/// Returns null when the database has no "Rune_&lt;Type&gt;" table, which callers turn into
		/// a rune with no row.
		/// </summary>
		private Database.Table GetTable(Type type)
		{
			Database.Table tab = null;
			if (database.Tables.TryGetValue(Rune.RUNE_NAME_PREFIX + type.ToString(), out tab))
			{
				return tab;
			}
			return null;
		}

		#endregion

		#region COnstructor

		public RuneComponent()
		{
			database = Database.GetDatabase("Design/Siege_Data.xls");

			//initialization
			this.OwnedRunes = new Dictionary<Type, int>();	    // may be overridden by the engine later

		}
		#endregion

		#region Old runes conversion
		/// <summary>
		/// For each pending booster, finds its Runeshop row by ItemName and reads every later
		/// column headed "Rune_...". A cell of 3 with a booster qty of 2 yields rewards for 6
		/// runes. All rewards go into one loot chest. Boosters are cleared even when there are no
		/// pending ones, so this runs on every start.
		/// </summary>
		private void ConvertOldToNewRunes()
		{
			BoosterComponent booster = GetComponent<BoosterComponent>();
			LootChestsComponent chest = GetComponent<LootChestsComponent>();
			Database.Table table = database.Tables["Runeshop"];
			int nameIndex = table.GetFieldIndex("ItemName");
			
			if (booster.PendingBoosters != null)
			{
				List<Reward> rewards = new List<Reward>();
				foreach (BoosterComponent.PendingBooster pb in booster.PendingBoosters)
				{
					object[] row = table.GetRowByFieldValue<string>(nameIndex, pb.CRM_Name);
					if (row != null)
					{
						for (int i = nameIndex + 1; i < table.Fields.Length; ++i)		// Line reading
						{
							string field = table.Fields[i];
							if (field.StartsWith(Rune.RUNE_NAME_PREFIX))
							{
								int convertQty = Convert.ToInt32(row[i], CultureInfo.InvariantCulture);
								if (convertQty != 0)
								{
									rewards.AddRange(Reward.CreateRewards(convertQty * pb.qty, field, "Rune conversion", Reward.FromType.CRM, Scene, null));
								}
							}
						}
					}
				}
				// give new rewards
				chest.AddLootChestWithRewardList(rewards);
			}
			booster.ClearRunes();
		}

		#endregion

		#region Overrides - OnStart & OnStop
		/// <summary>
		/// The conversion runs before the HUD functions are registered.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();
			ConvertOldToNewRunes();

			// native functions
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud != null)
			{
				hud.OverrideNativeFunction("NativeGetRuneList", (Func<object>)(NativeGetRuneList));
				hud.OverrideNativeFunction("NativeGetRunePackData", (Func<string, object>)(NativeGetRunePackData));
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			// remove native functions
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud != null)
			{
				hud.RemoveNativeFunctionOverride("NativeGetRuneList");
				hud.RemoveNativeFunctionOverride("NativeGetRunePackData");
			}
		}
		#endregion
	}

}
