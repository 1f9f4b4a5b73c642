/*
 * Appends one CSV row to a per-day playtest file each time a battle finishes or a building upgrade
 * completes. When enabled, the component resets its per-battle counters in OnStart, subscribes to
 * battle, phase, death, card and upgrade events in OnPostStart, and unsubscribes in OnStop.
 * Between those calls the handlers build up battle time, hero deaths and moves, respawns per
 * deploy node, and cards selected and used. At a row-writing event, a nested stream object is
 * opened, the Fill methods store values under PlayTestKey entries, and Close writes them out in
 * enum order. Building count, level and upgrade state are cached in static fields, so the cache
 * outlives any one instance.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
	// This component keeps track of data on the player and the level.
	// It only writes data for playtests if enabled.
	// For all other uses, it knows nothing of this and continues to work normally.

	[Component("Gameplay/PlayTest", false)]
	public class PlayTestComponent : Component
	{
		// Static members

		// Player level tests.
		private enum PlayTestKey
		{
			// Mission.
			Timestamp,
			/// <summary>
			/// Column order in the file follows declaration order here, because both the header and
			/// each row are produced by iterating Enum.GetValues over this type.
			/// </summary>
			MissionType,
			MissionNumber,
			MissionStatus,
			MissionTime,
			MissionAttempts,
			MissionStars,
			MissionLootedWood,
			MissionLootedGold,
			MissionLootedStone,
			MissionLootedIron,
			MissionNumOpponentsLeft,
			MissionNumBuildingsLeft,
			MissionBuildingsHealthLeft,

			// Soldiers.
			TroopSlot_01_Type,
			/// <summary>
			/// Each troop slot has exactly six consecutive members in the same order, and
			/// FillUnitsData depends on that by reaching slot N as TroopSlot_01_x + 6*(N-1).
			/// Inserting or reordering members here shifts every slot.
			/// </summary>
			TroopSlot_01_Level,
			TroopSlot_01_NumUnits,
			TroopSlot_01_Used,
			TroopSlot_01_Left,
			TroopSlot_01_RespawnCount,

			TroopSlot_02_Type,
			TroopSlot_02_Level,
			TroopSlot_02_NumUnits,
			TroopSlot_02_Used,
			TroopSlot_02_Left,
			TroopSlot_02_RespawnCount,

			TroopSlot_03_Type,
			TroopSlot_03_Level,
			TroopSlot_03_NumUnits,
			TroopSlot_03_Used,
			TroopSlot_03_Left,
			TroopSlot_03_RespawnCount,

			TroopSlot_04_Type,
			TroopSlot_04_Level,
			TroopSlot_04_NumUnits,
			TroopSlot_04_Used,
			TroopSlot_04_Left,
			TroopSlot_04_RespawnCount,

			TroopSlot_05_Type,
			TroopSlot_05_Level,
			TroopSlot_05_NumUnits,
			TroopSlot_05_Used,
			TroopSlot_05_Left,
			TroopSlot_05_RespawnCount,

			TroopSlot_06_Type,
			TroopSlot_06_Level,
			TroopSlot_06_NumUnits,
			TroopSlot_06_Used,
			TroopSlot_06_Left,
			TroopSlot_06_RespawnCount,

			// Spell.
			CardsData, // "cardType_selected,cardType_used,cardType_left" x number of cards
			
			// Heroes.
			HeroType,
			/// <summary>
			/// The members from HeroType onward are written by FillHeroData. None of them is
			/// indexed by arithmetic.
			/// </summary>
			HeroMoves,
			HeroFirstDeathTime,
			HeroDeathCount,
			HeroRespawnCount,
			HeroState,
			HeroHealth,

			// Player ressources.
			PlayerLevel,
			PlayerWood,
			PlayerGold,
			PlayerStone,
			PlayerIron,
			PlayerGems,
			PlayerKeepLevel,
			
			// Player buildings.
			PlayerTrainingGroundCount,
			/// <summary>
			/// Each building has three consecutive members, Count, MaxLevel/Level and Upgrading, in
			/// that order. HelperFillBuildingData receives only the Count member and reaches the
			/// other two as key+1 and key+2.
			/// </summary>
			PlayerTrainingGroundMaxLevel,
			PlayerTrainingGroundUpgrading,
			PlayerBlacksmithCount,
			PlayerBlacksmithMaxLevel,
			PlayerBlacksmithUpgrading,
			PlayerAltarCount,
			PlayerAltarMaxLevel,
			PlayerAltarUpgrading,
			PlayerBarrackCount,
			PlayerBarrackMaxLevel,
			PlayerBarrackUpgrading,
			PlayerCardCrafterCount,
			PlayerCardCrafterMaxLevel,
			PlayerCardCrafterUpgrading,
			PlayerCardKeeperCount,
			PlayerCardKeeperMaxLevel,
			PlayerCardKeeperUpgrading,
			PlayerFarmCount,
			PlayerFarmMaxLevel,
			PlayerFarmUpgrading,
			PlayerSawmillCount,
			PlayerSawmillMaxLevel,
			PlayerSawmillUpgrading,
			PlayerGoldStorageCount,
			PlayerGoldStorageLevel,
			PlayerGoldStorageUpgrading,
			PlayerWoodStorageCount,
			PlayerWoodStorageLevel,
			PlayerWoodStorageUpgrading,

		}

		/// <summary>
		/// The file name is built from the local time as year, day, then month. Every row written
		/// on the same local day is appended to one file.
		/// </summary>
		private const string playTestFile = "playtest_{0}.csv"; // Format string, DateTime.

		/// <summary>
		/// Maps a building name to (count, highest level, upgrading). The dictionary is static, so
		/// it is shared by every instance of this component. Entries are cleared when a battle
		/// finishes and replaced individually when an upgrade completes.
		/// </summary>
		private static Dictionary<string, Tuple<int,int,bool>> buildingStates = new Dictionary<string, Tuple<int,int,bool>>(); //In the case we update a building before the end of the battle, to not be impacted by this change in battle, we keep the state of the buildings.
		/// <summary>
		/// Holds the phase most recently reported to OnPhaseChange. It is static so that a
		/// Build-to-Attack transition is still detected across instances.
		/// </summary>
		private static PhaseComponent.Phase previousPhase = PhaseComponent.Phase.None;
		/// <summary>
		/// While this is true and the global phase is Build, OnConstantUpdate fills the
		/// building-state cache on every tick.
		/// </summary>
		private static bool buildingStatesNeedRefresh = true;
		
		// Properties
		public bool KeepRessourceBuildings
		{
			// When true, FormatBuildings also lists Resource-category buildings in the
			// surviving-buildings column.
			get { return keepRessourceBuildings; }
			set { keepRessourceBuildings = value; }
		}

		// Variables

		private AttackPhaseComponent attackPhase;
		/// <summary>
		/// These references are set in OnStart and OnPostStart only when the component is enabled.
		/// They stay null otherwise, which is what the null check on attackPhase in
		/// OnConstantUpdate relies on.
		/// </summary>
		private GameObject gameplay;
		private ObjectTrackerComponent objectTracker;
		private TroopsTypeComponent troopsType;
		private CardManagerComponent cardManager;

		/// <summary>
		/// Holds battle time that accumulates only in the Battle and DuelBattle phases. It is reset
		/// to zero each time one of those phases begins.
		/// </summary>
		private ConstantTime phaseTimer;
		private ConstantTime heroDeathTime;
		/// <summary>
		/// Counts respawns of units that carry a HeroComponent. OnUnitRespawn increments it, and it
		/// is reported as the hero respawn count only when a hero deploy node exists.
		/// </summary>
		private int nbHeroSpawns = 0; //Number of hero spawn (death counter)
		private int heroDeathCount = 0;
		private int heroMoves = 0;
		private bool didRetreat = false;
		private bool didSurrender = false;
		/// <summary>
		/// The list keeps one entry per card in the deck, captured at BattleIntro, so duplicate
		/// card types count more than once.
		/// </summary>
		private List<string> cardsBefore;
		private List<string> cardsUsed;
		/// <summary>
		/// Keyed by deploy node instance, this holds how many respawns each node has raised since
		/// OnStart.
		/// </summary>
		private Dictionary<DeployNodeComponent, int> numRespawns;
		private bool keepRessourceBuildings = false; //In some case, design need to know the % of remaining ressources buildings, for in BG.

		// PlayStream
		class PlayTestStream
		{
			// Constants
			private const string SEPARATOR = ",";
			/// <summary>
			/// Values that contain any of these characters are wrapped in quotes by Escape.
			/// </summary>
			private const string QUOTE = "\"";
			private readonly char[] CHARS_WE_MUST_ESCAPE = { ',', '"', '\n' };

			// Variables
			private SaveStream stream;
			/// <summary>
			/// Values for the current row, keyed by column. Keys never set become empty cells.
			/// </summary>
			private Dictionary<PlayTestKey, string> data = new Dictionary<PlayTestKey, string>();
			
			/// <summary>
			/// Holds one (selected, used, left) triple per entry of cardTypes, in the same order.
			/// NextLine flattens the triples into the CardsData column.
			/// </summary>
			public List<Tuple<int, int, int>> cardsData = new List<Tuple<int, int, int>>();
			/// <summary>
			/// These are the distinct standard card types, sorted. The same list drives both the
			/// header expansion and FillCardsData, which keeps card columns and values aligned.
			/// </summary>
			public List<string> cardTypes = new List<string>();
			
			/// <summary>
			/// Opening the stream appends to the file and gathers the card types before any header
			/// is written. The enclosing component's troopsType must already be set, which OnStart
			/// ensures.
			/// </summary>
			public PlayTestStream(PlayTestComponent component, string relativePath)
			{
				// Open the file.
				stream = SaveStream.OpenAppend(relativePath);

				// Get the troop types name.
				component.troopsType.InitializeTroopInfos(false);

				// If there is no card manager, cardTypes stays empty and the header gets no card
				// columns.
				if (component.cardManager != null)
				{
					foreach(CardManagerComponent.CardInfos info in component.cardManager.StandardCardInfos)
					{
						if (!cardTypes.Contains(info.CardType))
						{
							cardTypes.Add(info.CardType);
						}
					}
				}
				// Sorting gives a stable column order that does not depend on the manager's
				// enumeration order.
				cardTypes.Sort();

				// Write the headers if necessary.
				if(stream.IsOpen && stream.Length <= 0)
					WriteHeaders();
			}

			// Properties
			public bool IsOpen
			{
				// Callers check IsOpen and CanWrite before filling values, and skip the row if
				// either is false.
				get { return stream.IsOpen; }
			}

			public bool CanWrite
			{
				get { return stream.CanWrite; }
			}

			// Escape a value for CSV.
			public string Escape(string s)
			{
				// Embedded quotes are doubled first, which the CSV convention requires. For
				// example, a"b,c becomes a""b,c and is then wrapped as "a""b,c".
				if (s.Contains(QUOTE))
					s = s.Replace(QUOTE, "\"\"");

				// Quoting happens after the doubling, so a value that contained a quote is always
				// wrapped as well.
				if (s.IndexOfAny(CHARS_WE_MUST_ESCAPE) > -1)
					s = QUOTE + s + QUOTE;
				return s;
			}

			/// <summary>
			/// WriteHeaders runs only when the file is empty, so a header appears once at the top
			/// of each day's file.
			/// </summary>
			private void WriteHeaders()
			{
				string headers = string.Empty;

				foreach (PlayTestKey key in Enum.GetValues(typeof(PlayTestKey)))
				{
					// CardsData expands into three columns per card type, Selected, Used and Left,
					// in sorted type order. This matches the triples that NextLine writes.
					if (key == PlayTestKey.CardsData)
					{
						foreach (string type in cardTypes)
						{
							headers += type + "_Selected,";
							headers += type + "_Used,";
							headers += type + "_Left,";
						}
					}
					else
					{
						// Every other key's column name is its enum member name.
						headers += key.ToString() + ",";
					}
				}

				// Remove last comma.
				headers = headers.Remove(headers.Length - 1, 1);

				stream.Write(headers + "\n");
			}

			// Go to the next line and save the data.
			private void NextLine()
			{
				// When nothing has been added, no line is written, not even an empty one.
				if(data.Count > 0)
				{
					bool first = true;

					// The triples are joined with commas, so this one cell spans 3 × N columns.
					// Because it does not go through Escape, it stays unquoted. For two types with
					// (2,1,1) and (0,0,0), the cell is 2,1,1,0,0,0.
					data[PlayTestKey.CardsData] = string.Join(SEPARATOR, cardsData.Select(x => x.Item1.ToString() + SEPARATOR + x.Item2.ToString() + SEPARATOR + x.Item3.ToString()));

					// Every key is visited in enum order and a separator is written between cells.
					// This keeps the row's columns aligned with the header even when values are
					// missing.
					foreach (PlayTestKey key in Enum.GetValues(typeof(PlayTestKey)))
					{
						if (!first)
							stream.Write(SEPARATOR);
						else
							first = false;

						string o = "";
						if (data.TryGetValue(key, out o))
							stream.Write(o);
						else
							stream.Write("");
					}
					stream.Write("\n");
					// The buffers are emptied after writing, so a second NextLine call on the same
					// stream writes nothing.
					data.Clear();
					cardsData.Clear();
				}
			}

			// Add data
			public void AddValue(PlayTestKey key, object o)
			{
				// CardsData is filled only through cardsData in NextLine, so any direct value for
				// it is ignored.
				if(key == PlayTestKey.CardsData)
					return;

				JsonValue jvalue = null;

				// Strings are IEnumerable but not IEnumerable<object>, because char is a value
				// type. They therefore fall to the else branch and are stored whole.
				if (o is System.Collections.IEnumerable)
				{
					// A List of dictionaries, such as the output of FormatBuildings, matches this
					// cast through covariance. A List<int> does not match it.
					IEnumerable<object> enumerable = o as IEnumerable<object>;
					if (enumerable != null)
					{
						// A one-element sequence is unwrapped and stored as its single element.
						// For example, a list holding one building dictionary is stored as that
						// dictionary, not as an array.
						if (enumerable.Count() == 1)
						{
							AddValue(key, enumerable.First());
							return;
						}
						// Sequences with zero or several elements are stored as an array.
						jvalue = new JsonValue(enumerable.ToArray());
					}
					else
					{
						jvalue = new JsonValue(o);
					}
				}
				else
				{
					jvalue = new JsonValue(o);
				}

				// The JsonValue text is escaped for CSV, and the latest value for a key overwrites
				// any earlier one.
				data[key] = Escape(jvalue.ToString());
			}

			// Close the stream
			public void Close()
			{
				// Close writes the buffered row before closing the stream, so Close is the only
				// point where a row reaches the file.
				NextLine();
				stream.Close();
			}
		};

		/// <summary>
		/// Per-battle counters and lists are reset here. The static building cache and
		/// previousPhase are not reset here.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();
			// When the component is disabled, no references are fetched and no events are
			// subscribed. Later handlers are then never called.
			if (!Enabled)
				return;

			// Get important scene data.
			gameplay = Scene.GetGameplay();
			objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
			troopsType = gameplay.GetComponent<TroopsTypeComponent>();
			cardManager = gameplay.GetComponent<CardManagerComponent>();

			// Initialise Time
			nbHeroSpawns = heroDeathCount = 0;
			// Resetting heroDeathTime to zero matters because OnAttackerDeath treats a zero time
			// as meaning no hero has died yet.
			phaseTimer = heroDeathTime = ConstantTime.Zero;
			heroMoves = 0;
			didRetreat = false;
			didSurrender = false;
			cardsBefore = new List<string>();
			cardsUsed = new List<string>();
			numRespawns = new Dictionary<DeployNodeComponent, int>();
		}

		// For events
		public override void OnPostStart()
		{
			// Subscriptions are made in OnPostStart rather than OnStart, after gameplay has been
			// resolved in OnStart.
			base.OnPostStart();
			if (!Enabled)
				return;

			// The attack phase component is stored here, and OnConstantUpdate and FillPlayerData
			// read it afterwards.
			attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
			attackPhase.OnBattleFinished += OnBattleFinished;
			attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
			objectTracker.OnAttackerDeath += OnAttackerDeath;
			// A completed upgrade both refreshes the building cache and writes a row without
			// battle data.
			Scene.AddHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_UpgradeCompleted);

			PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
			phase.EnterPhase += OnPhaseChange;

			if(cardManager != null)
			{
				cardManager.OnCardUsedEvent += OnCardUsedEvent;
			}
		}

		/// <summary>
		/// OnStop reverses every subscription made in OnPostStart and in OnBattlePhaseChange.
		/// </summary>
		public override void OnStop()
		{
			base.OnStop();
			if (!Enabled)
				return;

			// The attack phase is fetched again here so the same component that was subscribed to
			// is unsubscribed from.
			attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
			attackPhase.OnBattleFinished -= OnBattleFinished;
			attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
			objectTracker.OnAttackerDeath -= OnAttackerDeath;
			Scene.RemoveHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_UpgradeCompleted);

			PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
			phase.EnterPhase -= OnPhaseChange;

			if (cardManager != null)
			{
				cardManager.OnCardUsedEvent -= OnCardUsedEvent;
			}

			// Enumerate deploy nodes to unregister respawn events.
			var deploys = Scene.EnumerateActiveComponents<DeployNodeComponent>();
			// Only nodes that are still active are unsubscribed from respawn events.
			foreach (DeployNodeComponent deploy in deploys)
			{
				deploy.OnRespawnEvent -= OnUnitRespawn;
			}
		}

		/// <summary>
		/// OnConstantUpdate advances the battle timer and records whether a retreat or surrender
		/// phase was ever reached.
		/// </summary>
		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if (attackPhase != null)
			{
				// Time is added only in the Battle and DuelBattle phases. With a constant delta of
				// 1/30 second, 300 ticks in Battle add 10 seconds.
				if (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Battle || attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelBattle)
				{
					phaseTimer += Scene.ConstantDeltaTime;
				}
				else if (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Retreat)
				{
					// The retreat and surrender flags stay set until the next OnStart. The retreat
					// flag decides the mission status.
					didRetreat = true;
				}
				else if (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Surrender)
				{
					didSurrender = true;
				}
			}

			// Keep the building states while in build phase.
			if (buildingStatesNeedRefresh && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
				// GetBuildingState returns an existing cache entry unchanged, so these assignments
				// only add names that are not yet cached. Existing entries keep their value until
				// removed or cleared.
				buildingStates["Building02"] = GetBuildingState("Building02");
				buildingStates["Building04"] = GetBuildingState("Building04");
				buildingStates["Building05"] = GetBuildingState("Building05");
				buildingStates["Building08"] = GetBuildingState("Building08");
				buildingStates["Building09"] = GetBuildingState("Building09");
				buildingStates["Building16"] = GetBuildingState("Building16");
				buildingStates["Building13"] = GetBuildingState("Building13");
				buildingStates["Building12"] = GetBuildingState("Building12");
				buildingStates["Building14"] = GetBuildingState("Building14");
				buildingStates["Building15"] = GetBuildingState("Building15");
				// The flag remains true after filling, so this block runs on every tick spent in
				// the Build phase.
				buildingStatesNeedRefresh = true;
			}
		}

		/// <summary>
		/// OnPhaseChange compares each new global phase with the previous one held in the static
		/// field.
		/// </summary>
		private void OnPhaseChange(object sender, PhaseComponent.Phase newPhase)
		{
			// The flag is set only for a Build-to-Attack transition. Other transitions just update
			// previousPhase.
			if (newPhase == PhaseComponent.Phase.Attack && previousPhase == PhaseComponent.Phase.Build)
			{
				buildingStatesNeedRefresh = true;
			}
			previousPhase = newPhase;
		}

		/// <summary>
		/// This handler writes an upgrade-time row that contains only card and player data.
		/// </summary>
		private void UpgradeComponent_UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
		{
			// Only the upgraded building's entry is refreshed from the scene. The cached entry is
			// removed first so GetBuildingState reads the live buildings.
			Component component = args.Source as Component;
			// If the source is not a component with a named BuildingComponent, the cache is left
			// untouched, but a row is still written.
			if (component != null)
			{
				BuildingComponent b = component.GetComponent<BuildingComponent>();
				if (b != null && b.BuildingName != null)
				{
					buildingStates.Remove(b.BuildingName);
					buildingStates[b.BuildingName] = GetBuildingState(b.BuildingName);
				}
			}
			
			// Write playtest data.
			var saveStream = new PlayTestStream(this, string.Format(playTestFile, DateTime.Now.ToString("yyyy-dd-M")));
			// When the stream is in the Build phase, FillPlayerData skips the mission columns, so
			// this row carries player, resource and building data only.
			if(saveStream.IsOpen && saveStream.CanWrite)
			{
				FillCardsData(saveStream);
				FillPlayerData(saveStream);
				saveStream.Close();
			}
		}

		/// <summary>
		/// OnCardUsedEvent appends one entry per use, so using the same card type twice counts as
		/// two in FillCardsData.
		/// </summary>
		private void OnCardUsedEvent(object sender, CardManagerComponent.CardUsedEventArgs e)
		{
			cardsUsed.Add(e.Card);
		}

		/// <summary>
		/// Only dead objects that carry a HeroComponent change the counters. Other attacker deaths
		/// are ignored.
		/// </summary>
		private void OnAttackerDeath(GameObject obj)
		{
			// If a hero has died count it.
			if (obj == null)
				return;

			if (obj.GetComponent<HeroComponent>() != null)
			{
				// The movements of each dead hero are added here. FillHeroData later adds the
				// movements of a hero that is still alive.
				heroMoves += obj.GetComponent<HeroComponent>().GetMovementsCount();

				// Get the time when the first hero dies.
				if (heroDeathTime <= ConstantTime.Zero)
				{
					heroDeathTime = phaseTimer;
				}

				// Every hero death is counted, including deaths of heroes that later respawn.
				heroDeathCount++;
			}
		}

		/// <summary>
		/// Respawns arrive only from deploy nodes subscribed in OnBattlePhaseChange. The sender is
		/// assumed to be the node.
		/// </summary>
		private void OnUnitRespawn(object sender, DeployNodeComponent.RespawnEventArgs e)
		{
			DeployNodeComponent deploy = (DeployNodeComponent)sender;
			if (e.Respawned.GetComponent<HeroComponent>() != null)
			{
				nbHeroSpawns++;
			}
			// TryGetValue leaves count at 0 for a node seen for the first time, so that node's
			// first respawn stores 1.
			int count = 0;
			numRespawns.TryGetValue(deploy, out count);
			numRespawns[deploy] = count+1;
		}

		/// <summary>
		/// OnBattlePhaseChange captures the deck at the intro and starts timing and respawn
		/// tracking when battle begins.
		/// </summary>
		void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
		{
			// At BattleIntro the deck's card types are appended to cardsBefore, which gives the
			// selected counts.
			if (newPhase == AttackPhaseComponent.BattlePhase.BattleIntro)
			{
				GameObject player = Scene.GetPlayer(false);
				CardDeckComponent deckComponent = player != null ? player.GetComponent<CardDeckComponent>() : null;
				if (deckComponent != null)
				{
					foreach (CardDeckComponent.Card card in deckComponent.CardDeck)
					{
						cardsBefore.Add(card.CardType);
					}
				}
			}
			else if(newPhase == AttackPhaseComponent.BattlePhase.Battle || newPhase == AttackPhaseComponent.BattlePhase.DuelBattle)
			{
				// The timer restarts at each Battle or DuelBattle entry. A battle that passes
				// through both phases therefore reports only the time since the later one began.
				phaseTimer = ConstantTime.Zero;

				// Enumerate deploy nodes to register on respawn events.
				var deploys = Scene.EnumerateActiveComponents<DeployNodeComponent>();
				foreach (DeployNodeComponent deploy in deploys)
				{
					// Respawn handlers are detached before being attached at every Battle or
					// DuelBattle start, so each node holds a single handler.
					deploy.OnRespawnEvent -= OnUnitRespawn;
					deploy.OnRespawnEvent += OnUnitRespawn;
				}
			}
		}

		/// <summary>
		/// A finished battle writes the full row: units, cards, hero and player data.
		/// </summary>
		void OnBattleFinished(object sender, AttackPhaseComponent.OnBattleFinishedArgs e)
		{
			// Write playtest stream
			var saveStream = new PlayTestStream(this, string.Format(playTestFile, DateTime.Now.ToString("yyyy-dd-M")));

			// If the file cannot be opened or written, nothing is recorded and the building cache
			// is kept.
			if(!saveStream.IsOpen || !saveStream.CanWrite)
			{
				return;
			}

			// The fill order does not affect column order, because NextLine writes by enum order.
			FillUnitsData(saveStream);
			FillCardsData(saveStream);
			FillHeroData(saveStream);
			FillPlayerData(saveStream);
			
			// Reset tmp data
			buildingStates.Clear();

			// Ready to go to next line.
			saveStream.Close();
		}

		void FillPlayerData(PlayTestStream saveStream)
		{
			// The global phase selects the kind of row. In Build, only player, resource, card and
			// building columns are filled.
			bool isBuild = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build;

			if(!isBuild)
			{
				int stars = 0;
				string oppName = attackPhase.GetOpponentName();
				string oppLevel = attackPhase.GetOpponentLevel();
				// Retreat takes precedence over the other outcomes, and HasWon is not called in
				// that case, so stars stays 0. Otherwise the outcome is Won or Lost, with stars
				// taken from HasWon.
				string status = didRetreat ? "Retreat" : attackPhase.HasWon(out stars) ? "Won" : "Lost";
				// The mission identifier joins opponent name, opponent level and level path with "
				// - ".
				string missionNum = oppName + " - " + oppLevel + " - " + Scene.CurrentLevelPath;

				saveStream.AddValue(PlayTestKey.MissionNumber, missionNum);
				saveStream.AddValue(PlayTestKey.MissionStatus, status);
				saveStream.AddValue(PlayTestKey.MissionTime, phaseTimer.Seconds);
				saveStream.AddValue(PlayTestKey.MissionStars, stars);
				saveStream.AddValue(PlayTestKey.MissionType, attackPhase.IsPVE ? "PVE" : "PVP");
				// This is the number of defending soldiers still tracked at the time of writing.
				saveStream.AddValue(PlayTestKey.MissionNumOpponentsLeft, objectTracker.DefendingSoldiers.Count());
				
				// The list holds only surviving buildings of the kinds kept by FormatBuildings, so
				// its count is the number of buildings left.
				var missionBuildings = FormatBuildings(objectTracker.AllBuildings);

				saveStream.AddValue(PlayTestKey.MissionNumBuildingsLeft, missionBuildings.Count);
				saveStream.AddValue(PlayTestKey.MissionBuildingsHealthLeft, missionBuildings);
			}

			GameObject player = Scene.GetPlayer(false);
			PlayerProfileComponent profile = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
			int attempts = 0;

			// Without a profile, fixed defaults are written: level 1, keep level 1, 0 gems and 0
			// attempts.
			if(profile != null)
			{
				saveStream.AddValue(PlayTestKey.PlayerLevel, profile.Level);
				saveStream.AddValue(PlayTestKey.PlayerKeepLevel, profile.KeepLevel);
				saveStream.AddValue(PlayTestKey.PlayerGems, profile.Gems);
				// Attempts are read only outside Build and only when the progression holds the
				// current level path. Otherwise 0 is written.
				if(!isBuild && profile.SinglePlayerProgression != null && profile.SinglePlayerProgression.ContainsKey(Scene.CurrentLevelPath))
				{
					attempts = profile.SinglePlayerProgression[Scene.CurrentLevelPath].Attempts;
				}
				saveStream.AddValue(PlayTestKey.MissionAttempts, attempts);
			}
			else
			{
				// These defaults fill the profile columns when no player or profile is found.
				saveStream.AddValue(PlayTestKey.PlayerLevel, 1);
				saveStream.AddValue(PlayTestKey.PlayerKeepLevel, 1);
				saveStream.AddValue(PlayTestKey.PlayerGems, 0);
				saveStream.AddValue(PlayTestKey.MissionAttempts, 0);
			}

			// Get resources info.
			ResourcesComponent resources = gameplay.GetComponent<ResourcesComponent>();

			// When there is no resource component, all resource and loot columns are 0, even in a
			// build-phase row.
			if(resources != null)
			{
				saveStream.AddValue(PlayTestKey.PlayerWood, resources.GetResource(ResourcesComponent.ResourceType.Wood).Count);
				saveStream.AddValue(PlayTestKey.PlayerGold, resources.GetResource(ResourcesComponent.ResourceType.Gold).Count);
				saveStream.AddValue(PlayTestKey.PlayerStone, resources.GetResource(ResourcesComponent.ResourceType.Stone).Count);
				saveStream.AddValue(PlayTestKey.PlayerIron, resources.GetResource(ResourcesComponent.ResourceType.Iron).Count);
				
				if(!isBuild)
				{
					// The distributor is looked up on this component's own object, not on
					// gameplay. When it is missing, the loot bonus is 0.
					ResourceDistributorComponent distributor = GetComponent<ResourceDistributorComponent>();

					// Each looted total is stealable loot plus other looted resources plus the
					// distributor bonus. For example, 100 + 40 + 10 gives 150.
					int Wood = resources.GetLootedStealableResources(ResourcesComponent.ResourceType.Wood);
					Wood += resources.GetLootedResources(ResourcesComponent.ResourceType.Wood);
					Wood += distributor != null ? distributor.GetLootBonus(ResourcesComponent.ResourceType.Wood) : 0;
					int Gold = resources.GetLootedStealableResources(ResourcesComponent.ResourceType.Gold);
					Gold += resources.GetLootedResources(ResourcesComponent.ResourceType.Gold);
					Gold += distributor != null ? distributor.GetLootBonus(ResourcesComponent.ResourceType.Gold) : 0;
					int Stone = resources.GetLootedStealableResources(ResourcesComponent.ResourceType.Stone);
					Stone += resources.GetLootedResources(ResourcesComponent.ResourceType.Stone);
					Stone += distributor != null ? distributor.GetLootBonus(ResourcesComponent.ResourceType.Stone) : 0;
					int Iron = resources.GetLootedStealableResources(ResourcesComponent.ResourceType.Iron);
					Iron += resources.GetLootedResources(ResourcesComponent.ResourceType.Iron);
					Iron += distributor != null ? distributor.GetLootBonus(ResourcesComponent.ResourceType.Iron) : 0;

					saveStream.AddValue(PlayTestKey.MissionLootedWood, Wood);
					saveStream.AddValue(PlayTestKey.MissionLootedGold, Gold);
					saveStream.AddValue(PlayTestKey.MissionLootedStone, Stone);
					saveStream.AddValue(PlayTestKey.MissionLootedIron, Iron);
				}
			}
			else
			{
				saveStream.AddValue(PlayTestKey.PlayerWood, 0);
				saveStream.AddValue(PlayTestKey.PlayerGold, 0);
				saveStream.AddValue(PlayTestKey.PlayerStone, 0);
				saveStream.AddValue(PlayTestKey.PlayerIron, 0);
				saveStream.AddValue(PlayTestKey.MissionLootedWood, 0);
				saveStream.AddValue(PlayTestKey.MissionLootedGold, 0);
				saveStream.AddValue(PlayTestKey.MissionLootedStone, 0);
				saveStream.AddValue(PlayTestKey.MissionLootedIron, 0);
			}

			// The timestamp uses UTC in the sortable "s" pattern with the invariant culture, so it
			// does not vary with machine locale.
			saveStream.AddValue(PlayTestKey.Timestamp, DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture));

			// Each call writes three consecutive columns starting at the given Count key, taken
			// from the cached or live state of the named building.
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerTrainingGroundCount, "Building02");
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerBlacksmithCount, "Building16");
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerAltarCount, "Building13");
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerBarrackCount, "Building12");
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerCardCrafterCount, "Building14");
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerCardKeeperCount, "Building15");
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerFarmCount, "Building04");
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerSawmillCount, "Building05");
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerGoldStorageCount, "Building08");
			HelperFillBuildingData(saveStream, PlayTestKey.PlayerWoodStorageCount, "Building09");
		}

		/// <summary>
		/// FillHeroData describes the attacking hero, whether it is dead or alive, and what
		/// happened to it during the battle.
		/// </summary>
		void FillHeroData(PlayTestStream saveStream)
		{
			// The hero slot is the first active deploy node whose troop type counts as a hero.
			DeployNodeComponent heroDeployedSlot = Scene.EnumerateActiveComponents<DeployNodeComponent>().Where(x => troopsType.IsHero(x.TroopType)).FirstOrDefault();
			string heroType = "None";
			int respawnCount = 0;
			string heroState = "Dead";
			float heroHealth = 0;

			// With a hero slot, the type comes from troop infos or from the forced template's
			// resource name. Without one, it comes from a live hero's object name, or stays
			// "None".
			if (heroDeployedSlot != null)
			{
				TroopsTypeComponent.TroopInfos info = troopsType.GetTroopInfos(heroDeployedSlot.TroopType);
				if (info != null)
					heroType = info.UnitCodeName;
				else if (heroDeployedSlot.ForcedTroopTemplate != null)
					heroType = heroDeployedSlot.ForcedTroopTemplate.ResourceName;

				// The respawn total is reported only when a hero deploy node exists. Otherwise it
				// stays 0.
				respawnCount = nbHeroSpawns;

				// A live attacking hero is the first non-defensive HeroComponent with a
				// SoldierComponent. If none is found, the state remains "Dead" with 0 health.
				HeroComponent heroComponent = Scene.EnumerateActiveComponents<HeroComponent>().Where(x => x.GetComponent<SoldierComponent>() != null && !x.GetComponent<SoldierComponent>().IsDefensive).FirstOrDefault();
				if(heroComponent != null)
				{
					HealthComponent healthComponent = heroComponent.GameObject.GetComponent<HealthComponent>();
					// Health is reported as a percentage of maximum health, and the "%" sign is
					// appended when the value is written.
					heroHealth = (healthComponent.Health / healthComponent.MaxHealth) * 100.0f;
					heroMoves += heroComponent.GetMovementsCount();
					heroState = "Alive";
				}
			}
			else
			{
				// This repeats the live-hero search for the case where no hero deploy node is
				// found.
				HeroComponent heroComponent = Scene.EnumerateActiveComponents<HeroComponent>().Where(x => x.GetComponent<SoldierComponent>() != null && !x.GetComponent<SoldierComponent>().IsDefensive).FirstOrDefault();
			
				if (heroComponent != null)
				{
					HealthComponent healthComponent = heroComponent.GameObject.GetComponent<HealthComponent>();
					heroHealth = (healthComponent.Health / healthComponent.MaxHealth) * 100.0f;
					heroMoves += heroComponent.GetMovementsCount();
					heroType = heroComponent.GameObject.Name;
					heroState = "Alive";
				}
			}

			saveStream.AddValue(PlayTestKey.HeroType, heroType);
			saveStream.AddValue(PlayTestKey.HeroMoves, heroMoves);
			saveStream.AddValue(PlayTestKey.HeroDeathCount, heroDeathCount);
			saveStream.AddValue(PlayTestKey.HeroFirstDeathTime, heroDeathTime.Seconds);
			saveStream.AddValue(PlayTestKey.HeroRespawnCount, respawnCount);
			saveStream.AddValue(PlayTestKey.HeroState, heroState);
			// The value is formatted with the current culture and a "%" suffix, so it is written
			// as text, not as a number.
			saveStream.AddValue(PlayTestKey.HeroHealth, heroHealth.ToString() + "%");
		}

		/// <summary>
		/// FillCardsData produces one triple per known card type, selected, used and left, in the
		/// order used by the header.
		/// </summary>
		void FillCardsData(PlayTestStream saveStream)
		{
			// Get player final cards list.
			GameObject player = Scene.GetPlayer(false);
			CardDeckComponent deckComponent = player != null ? player.GetComponent<CardDeckComponent>() : null;
			List<string> cardsAfter = new List<string>();

			if (deckComponent != null)
			{
				foreach (CardDeckComponent.Card card in deckComponent.CardDeck)
				{
					if (cardsBefore.Contains(card.CardType))
						cardsAfter.Add(card.CardType);
				}
			}

			// Get number selected
			foreach (string type in saveStream.cardTypes)
			{
				// Occurrences are counted per type, so a deck with two cards of one type reports 2
				// selected.
				int selectedCount = cardsBefore.Count(x => x == type);
				int usedCount = cardsUsed.Count(x => x == type);

				// Save data chain selected-used-left
				//  with Left = max(Selected - Used,0)
				saveStream.cardsData.Add(new Tuple<int, int, int>(selectedCount, usedCount, Math.Max((selectedCount - usedCount), 0)));
			}
		}

		/// <summary>
		/// FillUnitsData writes the six columns for up to six deploy nodes and pads any unused
		/// slots with "Not Used" values.
		/// </summary>
		void FillUnitsData(PlayTestStream saveStream)
		{
			// Battle Information
			int slotIndex = 0;
			var activeDeployNodes = Scene.EnumerateActiveComponents<DeployNodeComponent>();

			foreach (DeployNodeComponent deployNode in activeDeployNodes)
			{
				TroopsTypeComponent.TroopInfos info = troopsType.GetTroopInfos(deployNode.TroopType);

				string unitType = "";
				// The level comes directly from the node, whether or not troop infos are found.
				int unitLevel = deployNode.GetTroopLevel();

				if (info != null)
				{
					unitType = info.UnitCodeName;
				}
				else
				{
					//Detect unit type
					unitType = deployNode.GameObject.Name;
				}

				// The NumUnits column is units lost plus units remaining. For example, 3 lost and
				// 2 remaining gives 5.
				int unitLeft = deployNode.GetUnitLostCount() + deployNode.GetRemainingUnitsCount();

				// Check if there's any respawn.
				int respawnCount = 0;
				// A node with no recorded respawn leaves respawnCount at 0.
				numRespawns.TryGetValue(deployNode, out respawnCount);

				// Adding slotIndex, a multiple of 6, to a TroopSlot_01 key selects the same column
				// for slot slotIndex/6 + 1. For example, slotIndex 6 turns TroopSlot_01_Type into
				// TroopSlot_02_Type.
				saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_RespawnCount + slotIndex), respawnCount);
				saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_Type + slotIndex), unitType);
				saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_Level + slotIndex), unitLevel);
				saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_NumUnits + slotIndex), unitLeft);
				// The Used column assumes each respawn redeploys the full count. With 5 units and
				// 2 respawns it gives 5 + 2×5 = 15.
				saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_Used + slotIndex), unitLeft + (respawnCount * unitLeft));
				saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_Left + slotIndex), deployNode.Troops.Count());
				slotIndex += 6;

				// 6 slots max
				if (slotIndex >= 6 * 6)
				{
					break;
				}
			}

			// Fewer than six active nodes means some slots are left. The loop continues from the
			// current slotIndex and writes "Not Used" with zeros in each remaining slot.
			if(activeDeployNodes.Count() < 6)
			{
				// With four nodes, slotIndex starts at 24, so the loop fills slots 5 and 6.
				for (; slotIndex < 6 * 6; slotIndex += 6)
				{
					saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_RespawnCount + slotIndex), 0);
					saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_Type + slotIndex), "Not Used");
					saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_Level + slotIndex), 0);
					saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_NumUnits + slotIndex), 0);
					saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_Used + slotIndex), 0);
					saveStream.AddValue((PlayTestKey)((int)PlayTestKey.TroopSlot_01_Left + slotIndex), 0);
				}
			}
		}

		/// <summary>
		/// FormatBuildings returns one single-key dictionary per kept building, which allows two
		/// buildings with the same name to appear as separate entries.
		/// </summary>
		List<Dictionary<string, string>> FormatBuildings(IEnumerable<BuildingComponent> buildings)
		{
			List<Dictionary<string, string>> buildingsList = new List<Dictionary<string, string>>(buildings.Count());

			foreach (BuildingComponent building in buildings)
			{
				HealthComponent health = building.GetComponent<HealthComponent>();
				string buildingName = building.BuildingName != null ? building.BuildingName : "unknownBuilding";
				// The fraction is computed in float and truncated to an int. For example, 45 of 60
				// gives 75, and anything below 1% gives 0, so that building is left out.
				int percentage = (int)((health.Health / (float)health.MaxHealth) * 100.0f);

				// No need to log destroyed buildings (i.e 0% lef)
				// We don't care for buildings such as walls & props. neither do we care for lost resources
				if (percentage != 0
					&& building.BuildingType != BuildingComponent.Category.Prop
					&& building.BuildingType != BuildingComponent.Category.Wall
					&& building.BuildingType != BuildingComponent.Category.Trap
					&& building.BuildingType != BuildingComponent.Category.Barricade
					&& (building.BuildingType != BuildingComponent.Category.Resource || KeepRessourceBuildings))
				{
					// Each dictionary has a single entry mapping the building's name, or
					// "unknownBuilding", to a text percentage such as "75%".
					Dictionary<string, string> data = new Dictionary<string,string>(1);
					data[buildingName] = percentage.ToString() + "%";
					buildingsList.Add(data);
				}
			}
			return buildingsList;
		}
		/// <summary>
		/// GetBuildingState returns the cached state for the name if there is one. Otherwise it
		/// computes the state from active buildings without storing it, and the callers decide
		/// whether to cache the result.
		/// </summary>
		Tuple<int, int, bool> GetBuildingState(string buildingName)
		{
			Tuple<int, int, bool> buildingState = null;
			if(!buildingStates.TryGetValue(buildingName, out buildingState))
			{
				// Name matching is exact, and a name with no active building gives (0, 0, false).
				var components = Scene.EnumerateActiveComponents<BuildingComponent>().Where(X => X.BuildingName == buildingName);
				int buildingCount = components.Count();
				int buildingMaxLevel = 0;
				bool buildingUpgrading = false;

				foreach (BuildingComponent component in components)
				{
					var upgradeComponent = component.GetComponent<UpgradeComponent>();
					// Upgrading is OR-ed in only when a building raises the running maximum. For
					// example, levels 3 (not upgrading) then 2 (upgrading) yield (2, 3, false).
					if (upgradeComponent != null && upgradeComponent.Level > buildingMaxLevel)
					{
						buildingMaxLevel = upgradeComponent.Level;
						buildingUpgrading = buildingUpgrading || upgradeComponent.Upgrading;
					}
				}

				return new Tuple<int, int, bool>(buildingCount, buildingMaxLevel, buildingUpgrading);
			}
			else
				return buildingState;
		}

		/// <summary>
		/// HelperFillBuildingData writes one building's count, maximum level and upgrading state
		/// into three adjacent columns.
		/// </summary>
		private void HelperFillBuildingData(PlayTestStream stream, PlayTestKey key, string buildingName)
		{
			Tuple<int, int, bool> result = GetBuildingState(buildingName);
			
			// The values are written as text: the count and level as digits, and the flag as True
			// or False, before JSON and CSV encoding.
			stream.AddValue(key, result.Item1.ToString());
			stream.AddValue(key+1, result.Item2.ToString());
			stream.AddValue(key+2, result.Item3.ToString());
		}
	}
}
