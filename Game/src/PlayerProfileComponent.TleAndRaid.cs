/*
 * Supplies the player profile's default state and the members that deal with time-limited events,
 * raids, leagues and replays. The constructor fills every collection and tuning value, so members
 * read from the profile find an object rather than null. GetTLEAttackCost turns an active event's
 * progress into a single currency amount: the event design gives a raw cost, and reward infos
 * convert it to a real name and quantity. UpdateLeagueInfo caches the league row that matches the
 * medal count. LoadReplay checks the feed entry, passes through Command, and starts loading only
 * on the server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using static Ixtarex.Engine.Database;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System.Globalization;

namespace Game
{
	internal partial class PlayerProfileComponent : PropertyTableComponent
	{
		/// <summary>
		/// Sets the defaults each profile begins with; values loaded later replace them.
		/// </summary>
		public PlayerProfileComponent()
		{
			GameRating = new Rating();
			isReconnectingAfterServerError = false;
			Inventory = new Dictionary<string, int>();
			PendingCollection = new Dictionary<string, int>();
			NumOpponentPositions = 25;
			DatabasePath = "Design/Siege_Data.xls";
			Table = "Player";
			SinglePlayerProgression = new Dictionary<string, MapProgression>();
			ChallengeMapsProgression = new Dictionary<string, ChallengeMapProgression>();
			NewBuildingNotification = new List<string>();
			
			// These lists start with four zero entries, so positions 0 to 3 can be read before any
			// data is stored.
			LootedResources = new List<int> {0, 0, 0, 0};
			RewardsPerBattle = new List<BattleRewards>();
			ResourceAttackCostPaid = new List<int> {0, 0, 0, 0};
			PaidInNonBuildPhase = new List<CurrencyAmount>();
			TotalLootedResources = new List<int>{0, 0, 0, 0};
			ActiveTles = new List<ActiveTleStatus>();
			DisabledNotificationGroups = new List<string>();
			UnlockInventory = new List<string>();
			// The capacity of 4 matches the four zero entries added by the initializer.
			VanguardResources = new List<int>(4) {0, 0, 0, 0};

			XPWonDuringBattle = 0;

			FinishedAChapterDuringLastBattle = false;
			LastKeepLevelUnlockCheck = 1;

			Opponents = new List<Opponent>();
			OpponentsWaitingList = new List<Opponent>();

#region PvP
			// Default medal rating settings; the lost bounds are negative numbers, in step with a
			// medal decrease.
			MedalTrainingMatches = 50;
			MedalSpreadScore = true;
			MedalSpreadPower = 2.0f;
			MedalBracket = 400;
			MedalStartingKFactor = 35;
			MedalEndingKFactor = 10;
			MinimumNumberOfMedalsWon = 1;
			MinimumNumberOfMedalsLost = -1;
			MaximumNumberOfMedalsWon = 20;
			MaximumNumberOfMedalsLost = -20;
			MinimumNumberOfMedals = 100;
			MaximumNumberOfMedals = 999999;

			NumPvPMatches = 0;
#endregion


			ActivityFeed = new List<Activity>();
			AttackActivityFeed = new List<Activity>();
			// DateTime.MinValue comes before any real time, so every later timestamp compares as
			// newer.
			LastActivityFeedCheck = DateTime.MinValue;
			// -1 lies outside any list index.
			CurrentRevenge = -1;
			ActivityFeedFromPN = new List<Activity>();

			GiftedAppsEnhancedGame = new List<int>();
			PendingAppsToGift = new List<int>();

			NumberOfHoursBetweenNewNeutralPVE = 3.0f;
			NumberOfConcurrentNeutralPVE = 5;

			LastNewNeutralPVEAdded = DateTime.MinValue;
			CurrentNeutralPVEs = new Dictionary<string, NeutralPVEInfo>();

			#region Last saved state

			AttackCostCurrency	= new List<CurrencyAmount>();

			LastSavedResourcesAmount = new List<int> {0, 0, 0, 0};
			LastSavedResourcesCapacity = new List<int> {0, 0, 0, 0};
			LastSavedResourcesProtectedByKeep = new List<int> { 0, 0, 0, 0 };
			LastSavedResourcesProductionPerHour = new List<int> { 0, 0, 0, 0 };
			LastKnownTroopLevels = new Dictionary<Template, int>();
			LastNumberOfTrainingGrounds = 1;
			LastKnownKeepLevel = 1;
			#endregion
			AlreadyUnlockedTroops = new List<string>();
			AlreadyUnlockedBuildings = new List<string>();

#region Notification Centre

			Trackers = new Dictionary<TrackerId, Tracker>();
			// Creates one Tracker for every TrackerId value, so a lookup by any member of the enum
			// finds an entry.
			foreach (TrackerId t in Enum.GetValues(typeof(TrackerId)))
			{
				Trackers[t] = new Tracker();
			}

			Sessions = new List<CGameTime.Session>();

			OldBattlesTrackingInfos = new List<GameTrackingManagerComponent.BattleCompletedTrackingInfos>();
			
			TriggeredChapterMapOpenedFirstTime = new List<bool>();
			NumberOfFreeNameChangeAvailable = 1;
			NameChangePrice = 400;

			#region Storage tutorial popup + arrow
			IsSuggestedToDownloadHdData = false;
			#endregion

			IsRecording = false;
			LastInWaitingList = null;
			CustomMapGeneratorParams = new MapGeneratorParams();
#endregion
		}

		private bool isTimerReady = false;
		private int isTimerReadyTimer = 0;
		private EventHandler onTimerFinishedEventHandler = null;
		private float fadeBackToScouting = 0;

		public int NumOpponents = 20;

		#region Notification Centre

		/// <summary>
		/// These event accessors forward subscriptions to private delegate fields, so handlers are
		/// combined and removed there.
		/// </summary>
		[Scriptable]
		public event EventHandler<TLEArgs> OnReceivedNewTLE
		{
			add { onReceivedNewTLE += value; }
			remove { onReceivedNewTLE -= value; }
		}

		[Scriptable]
		public event EventHandler<TLEArgs> OnJoinedTLE
		{
			add { onJoinedTLE += value; }
			remove { onJoinedTLE -= value; }
		}

		#endregion

		[Scriptable]
		public event EventHandler<TLEArgs> OnProgressTLE
		{
			add { onProgressTLE += value; }
			remove { onProgressTLE -= value; }
		}

		[Scriptable]
		public event EventHandler<TLEArgs> OnReachedMilestoneTLE
		{
			add { onReachedMilestoneTLE += value; }
			remove { onReachedMilestoneTLE -= value; }
		}

		public event EventHandler<JokerCardArgs> OnBoughtJokerCard
		{
			add { this.onBoughtJokerCard += value; }
			remove { this.onBoughtJokerCard -= value; }
		}

		public bool HalfFinishedAChapterDuringLastBattle
		{
			get { return halfFinishedAChapterDuringLastBattle; }
			set { halfFinishedAChapterDuringLastBattle = value; }
		}

		public bool FinishedAChapterDuringLastBattle
		{
			get { return finishedAChapterDuringLastBattle; }
			set { finishedAChapterDuringLastBattle = value; }
		}

		[Scriptable]
		public event EventHandler<ChapterFinishedArgs> OnChapterFinishedInLastBattle
		{
			add { onChapterFinishedInLastBattle += value; }
			remove { onChapterFinishedInLastBattle -= value; }
		}

		[Browsable(false)]
		public List<ActiveTleStatus> ActiveTles
		{
			get { return activeTleStatus; }
			set { activeTleStatus = value; }
		}

		public string CurrentTLEId
		{
			get { return currentTLEId; }
			set { currentTLEId = value; }
		}

		public string CurrentRaidId
		{
			get { return currentRaidId; }
			set { currentRaidId = value; }
		}

		public string CurrentRaidMissionScene
		{
			get { return currentRaidMissionScene; }
			set { currentRaidMissionScene = value; }
		}

		public int CurrentRaidMissionIndex
		{
			get {
				return currentRaidMissionIndex;
			}
			set {
				currentRaidMissionIndex = value;
			}
		}

		public string CurrentRaidMissionType
		{
			get {
				return currentRaidMissionType;
			}
			set {
				currentRaidMissionType = value;
			}
		}

		#region ActiveTleStatus

		#region TLE

		/// <summary>
		/// Gets the first TLE with the given Id.
		/// </summary>
		/// <returns>The first TLE with the given Id.</returns>
		/// <param name="Id">Identifier.</param>
		public ActiveTleStatus GetTLE(string Id)
		{
			// With duplicate ids the earliest entry wins; with no match the result is null.
			return ActiveTles.FirstOrDefault(x => x.EventId == Id);
		}

		[RPC]
		public bool ClearTLEs()
		{
			// Returns false with the list untouched when CheatCommand refuses.
			if(!this.CheatCommand("ClearTLEs"))
			{
				return false;
			}

			ActiveTles.Clear();
			// Rebuilds the list after clearing, so ActiveTles is not left empty.
			InitActiveTLEList();

			return true;
		}

		public string GetActiveTLEsParameter()
		{
			// Serializes as a JSON array of ids every event that was started, plus the current one
			// even if it has not started yet.
			var parameter = new JsonValue(ActiveTles.Where(x => x.WasStarted || x.EventId == CurrentTLEId).Select(x => x.EventId).ToArray()).ToString();
			return parameter ?? "";
		}

		/// <summary>
		/// Gets the TLE attack cost.
		/// </summary>
		/// <returns>The TLE attack cost.</returns>
		/// <param name="tle">the active event for which we want the cost</param>
		public List<CurrencyAmount> GetTLEAttackCost(ActiveTleStatus tle)
		{
			var cost = new List<CurrencyAmount> ();

			// A null event or a missing design yields an empty cost list rather than an error.
			if (tle == null) 
			{
				return cost;
			}

			var design = tle.GetEvent (Scene);

			if (design == null) 
			{
				return cost;
			}

			// Types other than the two handled below keep progression 0 and so get the design's
			// cost for no progress.
			int progression = 0;

			if (design.Type == TrialOfChampionsEvent.TemplateType) 
			{
				progression = tle.Progression;
			} 
			else if (design.Type == "DRAGON") 
			{
				
				// Dragon progress is damage dealt: the threshold minus the remaining health. With
				// no "dragonHealth" entry, health equals the threshold and progression is 0.
				// Example: threshold 1000 and "750" give 250.
				var threshold = tle.CompletionThreshold;
				float health = threshold;
				string healthStr;

				if (tle.Data.TryGetValue ("dragonHealth", out healthStr)) 
				{
					// Invariant culture makes "750.5" parse the same on any device locale.
					health = Convert.ToSingle (healthStr, CultureInfo.InvariantCulture);
				}

				// The cast to int drops the fraction, so 249.6 becomes 249.
				progression = (int)(threshold - health);
			}
			Tuple<string, int> tupleCost = design.GetCost (progression);

			// The design's raw name and amount are mapped through reward infos. Orb rewards take
			// the orb's name, and other rewards take their real name; both take the real quantity.
			RewardInfos info = Reward.GetInfos(Scene, tupleCost.Item1, tupleCost.Item2, null);
			if (info.Category == RewardInfos.RewardCategory.Orb)
			{
				var infos = info.Infos as OrbRewardInfos;
				tupleCost = new Tuple<string, int>(infos.OrbName, info.GetRealQuantityToReward(tupleCost.Item2, this.Scene, null));
			}
			else
			{
				tupleCost = new Tuple<string, int>(info.GetRealName(tupleCost.Item1), info.GetRealQuantityToReward(tupleCost.Item2, this.Scene, null));
			}

			// The result always holds exactly one currency amount on this path.
			cost = new List<CurrencyAmount> () { new CurrencyAmount () { Currency = tupleCost.Item1, Amount = tupleCost.Item2 } };

			return cost;
		}

		#endregion TLE

		#region RAID

		[RPC]
		private bool SetPreviousProgressionOfTLE (string tleId) {
			// Nothing changes when Command returns false.
			if(!this.Command("SetPreviousProgressionOfTLE", tleId)) {
				return false;
			}

			// The id is expected to match an entry in ActiveTles; copying Progression marks the
			// current progress as already shown.
			ActiveTleStatus tle = ActiveTles.FirstOrDefault (x => x.EventId == tleId);
			tle.PreviousProgressionShown = tle.Progression;

			return true;
		}
		
		private void UpdateLeagueInfo()
		{
			Table leagueTable;
			// The table is searched only when no league is cached or NumMedals has left the cached
			// range [minMedals, maxMedals). Example: with 450 medals and a cached range of 400 to
			// 500, no lookup happens. The lookup is also skipped if the "Leagues" table is absent.
			if ((playerLeague == null || NumMedals < playerLeague.minMedals || NumMedals >= playerLeague.maxMedals) && Database.Tables.TryGetValue("Leagues", out leagueTable))
			{
				// Picks the first row where MinMedals <= NumMedals < MaxMedals. Ranges are
				// half-open, so 500 medals matches a 500–600 row and not a 400–500 one.
				var leagueRow = leagueTable.Rows.FirstOrDefault(x =>	NumMedals >= Convert.ToInt32(x[leagueTable.GetFieldIndex("MinMedals")], CultureInfo.InvariantCulture) && 
				                                                        NumMedals < Convert.ToInt32(x[leagueTable.GetFieldIndex("MaxMedals")], CultureInfo.InvariantCulture));
				
				// If no row matches, the previously cached league stays in place.
				if (leagueRow != null)
				{
					LeagueInfo info = new LeagueInfo();
					info.league = Convert.ToInt32(leagueRow[leagueTable.GetFieldIndex("League")], CultureInfo.InvariantCulture);
					info.division = Convert.ToInt32(leagueRow[leagueTable.GetFieldIndex("Division")], CultureInfo.InvariantCulture);
					info.minMedals = Convert.ToInt32(leagueRow[leagueTable.GetFieldIndex("MinMedals")], CultureInfo.InvariantCulture);
					info.maxMedals = Convert.ToInt32(leagueRow[leagueTable.GetFieldIndex("MaxMedals")], CultureInfo.InvariantCulture);
					playerLeague = info;
				}
			}
		}
		
		public LeagueInfo GetLeagueInfo()
		{
			return playerLeague;
		}
		
		[Verb]
		public void LoadReplay()
		{
			// Index 0 selects the first activity feed entry.
			LoadReplay(0);
		}

		[Verb ("RestartReplay")]
		public void NativeRestartReplay()
		{
			// -1 asks for a restart and skips the feed-entry checks in LoadReplay(int).
			LoadReplay(-1);
		}

		[RPC]
		public bool LoadReplay(int activityFeedIndex)
		{
			// Any index other than -1 must lie inside ActivityFeed. Otherwise the call fails
			// before Command runs.
			if (activityFeedIndex != -1 && (activityFeedIndex < 0 || ActivityFeed == null || activityFeedIndex >= ActivityFeed.Count))
			{
				return false;
			}

			// The entry's replay and profile versions must equal the current ones; any mismatch
			// rejects the replay.
			if (activityFeedIndex != -1 && (ActivityFeed[activityFeedIndex].ReplayVersion != ReplayVersion || ActivityFeed[activityFeedIndex].ProfileVersion != ProfileVersion))
			{
				return false;
			}

			if(!this.Command("LoadReplay", activityFeedIndex))
			{
				return false;
			}
				
			// Only the server starts the load. A restart passes an empty key instead of a feed
			// entry's ReplayKey.
			if (Scene.Synchronization.IsServer)
			{
				profile.LoadReplay(activityFeedIndex != -1 ? ActivityFeed[activityFeedIndex].ReplayKey : "", null);
			}

			return true;
		}
		#endregion RAID
		#endregion ActiveTleStatus

		#region Storage tutorial popup + arrow
		bool IsSuggestedToDownloadHdData
		{
			get { return isSuggestedToDownloadHdData; }
			set { isSuggestedToDownloadHdData = value; }
		}
		#endregion

		protected override void OnCreate()
		{
			// Runs after the base creation, so Scene is available for the phase and pooling calls.
			base.OnCreate();

			// Particles for XP are pre-pooled only in the build phase, and only when XP is set.
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
				if (XP != null)
				{
					// Prepares 15 instances of the XP particle template ahead of use.
					PoolHelper.PrePoolTemplate(Scene, XP.Particle, 15, 15);
				}
			}

			// Resets the commander's random seed from its temporary value as the last step of
			// creation.
			Scene.Commander.ResetRandomSeedFromTemporary();
		}

		private EventHandler onPopupEventHandler = null;
		private int sendLastTutorialStepReached = 0;
		private bool dispatchNotEnoughGemsPointcut = false;
		private object noGemsPopupListener = null;
		private object popupListener = null;

		private int shouldStartUnlockedWorldMapFeaturesShownInBuildPhaseFlowDelay = 0;
		private bool blockWorldMapMenusOpening = false;
		bool shouldCallOnResumeGame = false;
		
		/// <summary>
		/// These fields hold the counts from the previous check of active events and raids.
		/// </summary>
		private int lastCountActiveTOCs = 0;
		private int lastCountActiveRaids = 0;

		/// <summary>
		/// A flag that starts false, stored for a later pass over old battles.
		/// </summary>
		private bool checkClearOldBattles = false;
	}
}
