using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	partial class PlayerProfileComponent : PropertyTableComponent
	{
		#region Missions

		/// <summary>
		/// Loads an attack, scout or visit of the given scene. The build phase infos are saved first
		/// when leaving the kingdom, and the cost is kept in AttackCostCurrency, which PayAttackCost
		/// charges once the battle starts.
		/// </summary>
		void LoadAttackMission(string scene, PhaseComponent.Phase phase, PhaseComponent.MissionType missionType, List<CurrencyAmount> attackCost,
			bool attackBot = false, string credential = "", string raidType = "", RaidMissionId raidMissionId = null)
		{
			PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
			if (phaseComponent.CurrentPhase == PhaseComponent.Phase.Build && phaseComponent.CurrentMissionType == PhaseComponent.MissionType.Build)
			{
				SaveBuildPhaseInfos();
			}

			AttackCostCurrency = attackCost;
			profile.LoadMission(scene, phase, missionType, attackBot, credential, raidType, raidMissionId);
		}

		/// <summary>
		/// Keeps the kingdom values that other phases read while the kingdom is not loaded. Only a
		/// build mission of the kingdom has them live; elsewhere this does nothing.
		/// </summary>
		void SaveBuildPhaseInfos()
		{
			PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
			if (phase.CurrentPhase != PhaseComponent.Phase.Build || phase.CurrentMissionType != PhaseComponent.MissionType.Build)
				return;

			Func<Component, int> levelOf = x => x != null && x.GetComponent<UpgradeComponent>() != null ? x.GetComponent<UpgradeComponent>().Level : 0;

			LastKnownKeepLevel = KeepLevel;
			LastKnownBarrackLevel = levelOf(Scene.EnumerateActiveComponents<BarrackComponent>().FirstOrDefault());
			LastKnownBlacksmithLevel = levelOf(Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault());
			LastKnownHeroAltarLevel = levelOf(Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault());
			LastKnownGuildBoatLevel = levelOf(Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault());
			LastSavedResourcesAmount = GetLastKnownResourcesAmount();
			LastSavedResourcesCapacity = GetLastKnownResourcesCapacity();
		}

		#endregion

		#region Campaign progression

		public float GetLevelForXP(int xp)
		{
			// The inverse of GetXPForLevel: the level is interpolated from the XP column, so the
			// fraction is the progress towards the next level.
			if (table == null)
				return 0;

			return table.LerpCellByFieldValue("XP", xp, "Level");
		}

		public int GetStarsCountForMission(string mapFile)
		{
			MapProgression progression;
			return SinglePlayerProgression.TryGetValue(mapFile, out progression) ? progression.Stars : 0;
		}

		public int GetStarsCountForPlayer()
		{
			return SinglePlayerProgression.Values.Sum(x => x.Stars);
		}

		public int GetHighScoreForMission(string mapFile)
		{
			MapProgression progression;
			return SinglePlayerProgression.TryGetValue(mapFile, out progression) ? progression.Score : 0;
		}

		/// <summary>
		/// Resources already collected on a campaign map, one entry per resource type; all zero for
		/// a map never played.
		/// </summary>
		public List<int> GetLootedResourceByMission(string mapFile)
		{
			MapProgression progression;
			return SinglePlayerProgression.TryGetValue(mapFile, out progression) ? progression.CollectedResource : new List<int> { 0, 0, 0, 0 };
		}

		/// <summary>
		/// A chapter is unlocked once one of its maps has a progression entry.
		/// </summary>
		public bool IsChapterUnlocked(int chapterNumber)
		{
			return singlePlayerMaps != null && singlePlayerMaps.GetAllMapsByChapter(chapterNumber).Any(x => SinglePlayerProgression.ContainsKey(x.MapFile));
		}

		/// <summary>
		/// Highest completed chapter number, 0 when none is completed.
		/// </summary>
		int GetLastCompletedChapter()
		{
			if (singlePlayerMaps == null)
				return 0;

			return singlePlayerMaps.GetChapterNumbers().Where(IsChapterCompleted).DefaultIfEmpty(0).Max();
		}

		#endregion

		#region Challenges

		/// <summary>
		/// Categories whose challenge maps are all won.
		/// </summary>
		HashSet<string> GetCompletedChallengeCategories()
		{
			var result = new HashSet<string>();
			if (singlePlayerMaps == null)
				return result;

			foreach (var category in singlePlayerMaps.ChallengeMapsInfo.GroupBy(x => x.ChallengeCategory))
			{
				ChallengeMapProgression progression;
				if (category.All(x => ChallengeMapsProgression.TryGetValue(x.MapFile, out progression) && progression.Won))
					result.Add(category.Key);
			}
			return result;
		}

		/// <summary>
		/// Unlocks every challenge map whose rules are met, with the same rules NativeGetChallenge
		/// reports as lock reasons: category completed, keep level reached, card or troop unlocked.
		/// </summary>
		void UnlockChallengeMissions()
		{
			if (singlePlayerMaps == null || singlePlayerMaps.ChallengeMapsInfo == null)
				return;

			var completedCategories = GetCompletedChallengeCategories();
			var cardDeck = GetComponent<CardDeckComponent>();
			var unlockedCards = new HashSet<string>(cardDeck != null ? cardDeck.AlreadyUnlockedCards.Union(AlreadyUnlockedTroops) : AlreadyUnlockedTroops);

			foreach (var map in singlePlayerMaps.ChallengeMapsInfo)
			{
				ChallengeMapProgression progression;
				if (ChallengeMapsProgression.TryGetValue(map.MapFile, out progression) && progression.UnlockTimestamp != DateTime.MinValue)
					continue;

				if (!string.IsNullOrEmpty(map.CategoryToComplete) && !completedCategories.Contains(map.CategoryToComplete))
					continue;
				if (map.KeepLevelRequired != 0 && map.KeepLevelRequired > KeepLevel)
					continue;
				if (!string.IsNullOrEmpty(map.UnlockCondition) && !unlockedCards.Contains(map.UnlockCondition))
					continue;

				if (progression == null)
				{
					progression = new ChallengeMapProgression();
					ChallengeMapsProgression[map.MapFile] = progression;
				}
				progression.UnlockTimestamp = Scene.Commander.TimeStamp;
			}
		}

		void SetAllChallengesAsSeen()
		{
			foreach (var progression in ChallengeMapsProgression.Values)
			{
				progression.IsNew = false;
			}
		}

		[RPC]
		public bool ResetChallenges()
		{
			if (!this.CheatCommand("ResetChallenges"))
				return false;

			ChallengeMapsProgression.Clear();
			UnlockChallengeMissions();
			return true;
		}

		#endregion

		#region Time limited events

		/// <summary>
		/// Drops the statuses of events that have ended and adds a status for each trial in
		/// progress that has none yet. Progress of the events still running is kept.
		/// </summary>
		void InitActiveTLEList()
		{
			ActiveTles.RemoveAll(x => x.EndDate < Scene.Commander.TimeStamp);

			foreach (var tle in Scene.TimeLimitedEvents.GetInProgressEvents<TrialOfChampionsEvent>())
			{
				if (ActiveTles.Any(x => x.EventId == tle.Id))
					continue;

				// Portals count cleared tiers and dragons count damage, so either way the last
				// tier's value completes the event.
				int completionThreshold = tle.Tiers.Count > 0 ? tle.Tiers.Max(x => x.ProgressionValue) : 0;
				ActiveTles.Add(new ActiveTleStatus(tle, completionThreshold));
			}
		}

		ActiveTleStatus CurrentTLE
		{
			get { return ActiveTles.FirstOrDefault(x => x.GetEvent(Scene) != null); }
		}

		public bool HasCurrentTLE
		{
			get { return CurrentTLE != null; }
		}

		public string GetCurrentTLETimer()
		{
			var tle = CurrentTLE;
			return tle != null ? NativeGetTLETimer(tle.EventId) : "";
		}

		/// <summary>
		/// Debug setting: 0 none, 1 the normal leaderboard, 2 the live PvP leaderboard. While set,
		/// visiting a leaderboard entry loads its replay instead.
		/// </summary>
		[DoNotSerialize]
		public int DesyncLeaderboard { get; set; }

		#endregion
	}
}
