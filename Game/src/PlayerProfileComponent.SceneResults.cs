/*
 * Records the outcome of a finished battle on the player profile and answers whether a battle may
 * start. OnSceneResults first adjusts the PvP streak, then passes the raw results to
 * TrackCurrentBattle. It then matches the map path against the single-player, challenge, neutral
 * PvE and timed-event lists in that order, updates the first match's progression and sets
 * LootLocation. UpdateTLEProgression separately advances the active timed event, grants newly
 * reached tiers and builds the result-screen data. The troop and start checks read scene
 * components and may show a HUD error; the RPC cheat setters change counters and then refresh
 * achievements.
 */
namespace Game
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using Ixtarex.Engine;
	using Ixtarex.Util;

	partial class PlayerProfileComponent : PropertyTableComponent
	{
        /// <summary>
        /// The PvP streak keeps wins negative and losses positive. A result in the same direction
        /// grows the magnitude by one, and a change of direction restarts at -1 or 1.
        /// </summary>
        public void OnSceneResults(string path, bool victory, int score, int stars, List<int> resources, bool allResourcesLooted, List<int> defenderResourcesLost, List<LootChestsComponent.LootChest> lootChestsEarnedToTrack = null)
		{
			var attackComponent = this.Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
			// Only non-friend PvP changes the streak. The profile updated is the one on the
			// scene's player object, not necessarily this instance.
			if( attackComponent != null && attackComponent.IsPVP && !attackComponent.IsFriendMission )
			{

				var myPlayerGo = this.Scene.GetPlayer();
				if( myPlayerGo != null )
				{
					var myPlayerProfile = myPlayerGo.GetComponent<PlayerProfileComponent>();
					if( myPlayerProfile != null )
					{
						if( victory )
						{
							// Example: a streak of 2 followed by a win becomes -1, and a streak of
							// -1 followed by a win becomes -2. After that, a loss gives 1.
							myPlayerProfile.PvPBattleStreak = myPlayerProfile.PvPBattleStreak >= 0 ? -1 : myPlayerProfile.PvPBattleStreak - 1;
						}
						else
						{
							myPlayerProfile.PvPBattleStreak = myPlayerProfile.PvPBattleStreak <= 0 ? 1 : myPlayerProfile.PvPBattleStreak + 1;
						}
					}
				}
			}

			// Tracking runs for every battle before any progression change, whatever kind of map
			// the path belongs to.
			TrackCurrentBattle(path, score, stars, defenderResourcesLost, lootChestsEarnedToTrack, resources);
			// With no single-player map data, nothing after tracking runs and LootLocation keeps
			// its previous value.
			if(singlePlayerMaps != null){
				// Lookups use exact path equality. The branches below are tested in order, so a
				// path present in several lists only updates the first matching kind.
				var map = singlePlayerMaps.Maps.FirstOrDefault(x => x.MapFile == path);
				var challengeMap = singlePlayerMaps.ChallengeMapsInfo.FirstOrDefault (x => x.MapFile == path);
				var npveMap = singlePlayerMaps.NeutralPVEMapsInfo.FirstOrDefault (x => x.MapFile == path);
				var tleMap = singlePlayerMaps.TleMapInfos.FirstOrDefault (x => x.TleMapFile == path);

				if (map != null) 
				{
					var firstTimeWon = false;
					LastPlayed = map.MapFile;
					// Cleared so that NewlyUnlocked only holds a value when this battle's victory
					// produced a next map.
					NewlyUnlocked = null;

					// A missing entry is created first so the first attempt on a map is still
					// recorded.
					if (!SinglePlayerProgression.ContainsKey(map.MapFile)) {
						SinglePlayerProgression[map.MapFile] = new MapProgression ();
					}

					if (SinglePlayerProgression.ContainsKey(map.MapFile)) {
						// Read before Won is updated below, so this is true whenever the map had
						// not been won before this battle. It is only consulted in the victory
						// branch, where it means "first win".
						firstTimeWon = !SinglePlayerProgression[map.MapFile].Won;

						// Attempts counts losses too. Stars and score keep the best value seen,
						// while HasRemainingResources reflects only the latest battle.
						SinglePlayerProgression[map.MapFile].Attempts += 1;
						SinglePlayerProgression [map.MapFile].Won |= victory;
						SinglePlayerProgression [map.MapFile].Stars = GameMath.Max (SinglePlayerProgression [map.MapFile].Stars, stars);
						SinglePlayerProgression [map.MapFile].Score = GameMath.Max (SinglePlayerProgression [map.MapFile].Score, score);
						SinglePlayerProgression [map.MapFile].HasRemainingResources = !allResourcesLooted;

						// Resources are added by position, so CollectedResource needs at least
						// resources.Count slots. Example: stored [10, 0] plus [5, 3] gives [15,
						// 3].
						for (int i = 0; i < resources.Count; ++i) {
							SinglePlayerProgression [map.MapFile].CollectedResource [i] += resources [i];
						}
					}

					if (victory) {
						// Update completed chapters status if won
						List<SinglePlayerMapsComponent.MapInfo> allMapsByChapter = singlePlayerMaps.GetAllMapsByChapter(map.ChapterNumber).ToList();
						// Position of this map in its chapter's order; it decides whether a next
						// map exists in the same chapter.
						int mapNumberInChapter = allMapsByChapter.FindIndex (x => x == map);


						SinglePlayerMapsComponent.MapInfo nextMap = null;
						// Winning the last map of a chapter unlocks the first map of the next
						// higher chapter number. After the highest chapter, nextMap stays null.
						if (mapNumberInChapter == allMapsByChapter.Count - 1) {
							List<int> chapterNumbers = singlePlayerMaps.GetChapterNumbers().ToList();
							chapterNumbers.Sort();
							int currentChapterIndex = chapterNumbers.FindIndex (x => x == map.ChapterNumber);

							if (currentChapterIndex < chapterNumbers.Count - 1) {
								int nextChapterNumber = chapterNumbers [currentChapterIndex + 1];
								nextMap = singlePlayerMaps.GetAllMapsByChapter (nextChapterNumber).FirstOrDefault ();
							}
							// Passed a chapter
							if (firstTimeWon) {
								// Set only on the first win of a chapter's last map, so replaying
								// that map does not raise the flag again.
								FinishedAChapterDuringLastBattle = true;
							}
						} else {
							nextMap = allMapsByChapter [mapNumberInChapter + 1];

							// Passed half a chapter
							if (mapNumberInChapter + 1 == allMapsByChapter.Count / 2) {
								HalfFinishedAChapterDuringLastBattle = true;
							}
						}

						if (nextMap != null) {
							NewlyUnlocked = nextMap.MapFile;
							// The mission-unlocked notice and the new entry happen only when the
							// next map has no progression entry yet. NewlyUnlocked is still set on
							// every victory.
							if (!SinglePlayerProgression.ContainsKey (nextMap.MapFile)) {
								this.Scene.CRM.MissionUnlocked(nextMap.CromMissionId);
								SinglePlayerProgression [nextMap.MapFile] = new MapProgression ();
							}
						}
					}
				
					LootLocation = GameTrackingManagerComponent.GameMode.PVE;
				} 
				else if (challengeMap != null) 
				{
					// The unlock timestamp is stored only when the entry is first created, on the
					// first result for that challenge map.
					if (!ChallengeMapsProgression.ContainsKey(challengeMap.MapFile)) {
						ChallengeMapsProgression [challengeMap.MapFile] = new ChallengeMapProgression ();
						ChallengeMapsProgression [challengeMap.MapFile].UnlockTimestamp = this.Scene.Commander.TimeStamp;
					}

					if (ChallengeMapsProgression.ContainsKey (challengeMap.MapFile)) {
						ChallengeMapsProgression [challengeMap.MapFile].Won |= victory;
						ChallengeMapsProgression [challengeMap.MapFile].Attempts += 1;
					}
				
					LootLocation = GameTrackingManagerComponent.GameMode.Challenge;
				} 
				else if (npveMap != null) 
				{
					// Increment attempts
					this.CurrentNeutralPVEs [npveMap.MapFile].Attempts += 1;

					// If it was destroyed, start the system to calculate the next time he is available
					if (victory) {
						// When the concurrent neutral PvE slots are full, a victory restarts the
						// timer stored in LastNewNeutralPVEAdded from the current commander time.
						if (this.CurrentNeutralPVEs.Count == this.NumberOfConcurrentNeutralPVE) {
							LastNewNeutralPVEAdded = this.Scene.Commander.TimeStamp;
						}

						NeutralPVEInfo info = this.CurrentNeutralPVEs [npveMap.MapFile];
						info.HasJustBeenDestroyed = true;
						// Example: with a respawn time of 30, the base becomes available again 30
						// minutes after this battle's timestamp.
						info.DestroyedExpirationDate = this.Scene.Commander.TimeStamp + TimeSpan.FromMinutes (NeutralPvERespawnTime);
					}
				
					LootLocation = GameTrackingManagerComponent.GameMode.NeutralPve;
				}
                else if (attackComponent != null && attackComponent.IsGuildRaid)
                {
                    LootLocation = GameTrackingManagerComponent.GameMode.GuildRaid;
                }
                else if (tleMap != null && !string.IsNullOrEmpty(CurrentTLEId))
                {
                    // If the event cannot be resolved, neither branch below applies and
                    // LootLocation keeps its previous value.
                    var tle = GetTLE(CurrentTLEId);
                    var evt = tle != null ? tle.GetEvent(this.Scene) : null;
                    
					if (evt != null && !evt.IsGuildTLE)
                    {
                        LootLocation = GameTrackingManagerComponent.GameMode.TLE;
                    }
                    else if (evt != null && evt.IsGuildTLE)
                    {
                        LootLocation = GameTrackingManagerComponent.GameMode.TLEForGuildMembers;
                    }
                }
				else if (attackComponent != null && attackComponent.IsPVP) 
				{
					LootLocation = GameTrackingManagerComponent.GameMode.PVP;

					// The opponent is taken from the scene's player object, and its credential is
					// used to find the matching Opponent entry.
					GameObject opponentPlayer = this.Scene.GetPlayer();
					if (opponentPlayer != null)
					{
						var opponentPlayerProfile = opponentPlayer.GetComponent<PlayerProfileComponent>();
						if (opponentPlayerProfile != null)
						{
							// Attempts are counted on the first entry with that credential,
							// whatever the outcome.
							Opponent lastOpponent = Opponents.FirstOrDefault(x => x.Credential == opponentPlayerProfile.Credential);
							if (lastOpponent != null)
							{
								lastOpponent.Attempts += 1;
							}

							if (victory)
							{
								// SingleOrDefault throws if more than one entry shares the
								// credential. With no match, no respawn timer is set.
								Opponent opponent = Opponents.SingleOrDefault(x => x.Credential == opponentPlayerProfile.Credential);
								if (opponent != null)
								{
									opponent.DestroyedExpirationDate = this.Scene.Commander.TimeStamp + TimeSpan.FromMinutes(PvPRespawnTime);
									opponent.HasJustBeenDestroyed = true;
								}
							}
						}


						// track that it was an attack against a player of his guild
						var clanComponent = opponentPlayer.GetComponent<ClanComponent>();
						// An opponent who belongs to a guild replaces the plain PVP loot location.
						if ( clanComponent != null && clanComponent.HasGuild() )
						{
							LootLocation = GameTrackingManagerComponent.GameMode.PVPAgainstGuildMember;
						}

						
					}
				}
			}
		}

        /// <summary>
        /// This builds the key/value data for the timed-event result screen. It also advances
        /// progression and grants every tier reward whose value is above the stored progression and
        /// at or below the new one.
        /// It returns an empty dictionary when there is no active event or it has no definition.
        /// </summary>
        public Dictionary<string, object> UpdateTLEProgression(string path, bool victory)
        {
            var resultScreen = new Dictionary<string, object>();
            var activeTLE = ActiveTles.FirstOrDefault(x => x.EventId == CurrentTLEId);
            var evt = activeTLE != null ? activeTLE.GetEvent(this.Scene) : null;
            if (activeTLE != null && evt != null)
            {
                if (victory)
                    resultScreen.Add("title", evt.LevelCompletionText);
                else
                    resultScreen.Add("title", "TLE.TLEResultScreenDefeatTitle");

                bool isLevelComplete = false;
                activeTLE.Attempts += 1;
                // Stored value before this battle; the cases below may replace the local copy with
                // the new progression.
                int progressionNumber = activeTLE.Progression; // tier number in a portal type, previous percent before hit in a dragon type
				switch (evt.Type)
				{

					case "DRAGON":
						// Parsed with the invariant culture so the stored value reads the same
						// under any locale.
						float dragonHealth = Convert.ToSingle(activeTLE.Data["dragonHealth"], System.Globalization.CultureInfo.InvariantCulture);
                        float maxDragonHealth = evt.Tiers.Max(x => x.ProgressionValue);
                        // Example: the highest tier value is 100 and the remaining health is 35,
                        // so the progression becomes 65.
                        progressionNumber = (int)(maxDragonHealth - dragonHealth); // milestones for dragons are actually just percentages
                        resultScreen.Add("milestoneDescription", "TLE.DragonMilestoneDescription");
						resultScreen.Add("milestones", evt.Tiers.Select(x => new { t = x.ProgressionValue.ToString() }));
						break;
					case "PORTAL":
						// Example: progression 2 of 5 tiers gives a start of 0.4. Winning the
						// event's next map raises it to 3, so the end becomes 0.6.
						resultScreen.Add("progressStart", (float)progressionNumber / evt.Tiers.Count);
						if (activeTLE.GetNextMap(this.Scene) == path && victory) 
						{
                            progressionNumber = activeTLE.Progression + 1;
							// Attempts restart at zero once a level is cleared, so they count
							// tries on the current level only.
							activeTLE.Attempts = 0;
							isLevelComplete = true;
                            GetTracker(TrackerId.TLELevelsCompleted).Register(1);
                        }
						resultScreen.Add("progressEnd", (float)progressionNumber / evt.Tiers.Count);
						resultScreen.Add("milestoneDescription", "TLE.PortalMilestoneDescription");
                        resultScreen.Add("milestones", Enumerable.Range(1, evt.Tiers.Count).Select(x => new { t = x.ToString() }).ToList());
						break;
					// Unknown types leave the progression unchanged, so no tier matches below and
					// no reward is granted.
					default:
						// ignore
						break;
				}
                resultScreen.Add("milestoneNumber", progressionNumber.ToString());

                bool rewardsAvailable = false;

                int totalRings = 0;

                var lootChestsComponent = GetComponent<LootChestsComponent>();
                // Only tiers above the stored progression and at or below the new progression
                // match, so tiers reached in earlier battles are not granted again.
                int previousProgression = activeTLE.Progression;
                // Example (portal): the previous value is 2 and the new value is 3, so only the
                // tier valued 3 matches. Example (dragon): the previous value is 40, the new value
                // is 65, and the tiers are 25/50/75/100, so only tier 50 matches.
                var result = Enumerable.Where(evt.Tiers, (x)=>x.ProgressionValue > previousProgression && x.ProgressionValue <= progressionNumber );
                foreach (TrialOfChampionsEvent.Tier evt_Tier in result)
                {
                    List<Reward> rewards = Enumerable.SelectMany(evt_Tier.Rewards, x => Reward.CreateRewards(x.Quantity, x.Item, "", Reward.FromType.Loot, this.Scene)).ToList();

                    // Ring quantities are summed across every granted tier; the total is shown
                    // only if the player's clan can collect rings.
                    totalRings += rewards.Sum(x => x.Infos.Category == RewardInfos.RewardCategory.Ring ? x.GetRealQuantityToReward(this.Scene) : 0);

                    // Each matching tier becomes its own loot chest, tagged with the guild or solo
                    // event mode.
                    lootChestsComponent.AddLootChestWithRewardList(rewards, evt.IsGuildTLE ? GameTrackingManagerComponent.GameMode.TLEForGuildMembers.ToString() : GameTrackingManagerComponent.GameMode.TLE.ToString(), LootChestsComponent.LootChestType.Normal, true, true);
                    if (onReachedMilestoneTLE != null)
						onReachedMilestoneTLE(this, new TLEArgs() { TLE = evt, Rewards = rewards, Milestone = evt_Tier.ProgressionValue });

					rewardsAvailable = true;
                }

                if (totalRings > 0)
                {
                    ClanComponent clanComponent = this.Scene.GetPlayer(false) != null ? this.Scene.GetPlayer(false).GetComponent<ClanComponent>() : null;
                    if( clanComponent != null && clanComponent.CanCollectRings )
                    {
                        resultScreen.Add("rewardRings", totalRings);
                    }
                }

                string rewardDescription = "";
                if (rewardsAvailable)
                    rewardDescription = "TLE.TLEResultScreenRewardGotten";
                else
                {
                    // Takes the first tier in list order whose value is still above the new
                    // progression; its value is shown as the next reward target.
                    TrialOfChampionsEvent.Tier next = evt.Tiers.FirstOrDefault(x => (x.ProgressionValue > progressionNumber));
                    if (next != null)
                    {
                        rewardDescription = LocalizationManager.FormatString("TLE.TLEResultScreenNextRewardAt", next.ProgressionValue);
                    }
                }
                resultScreen.Add("rewardDescription", rewardDescription);
                resultScreen.Add("hasReward", rewardsAvailable);

                // Saved only after the tier range is computed, because that range relies on the
                // stored value still being the old one.
                activeTLE.SetProgression(progressionNumber);
                if (activeTLE.IsCompleted && evt.IsReplayable)
                {
                    // A replayable event that has just completed is reset so it can be played
                    // again.
                    activeTLE.Reset();
                }

                if (isLevelComplete)
                {
                    // Only a completed portal level sets isLevelComplete, so dragon hits never
                    // send this notice.
                    this.Scene.CRM.MissionUnlocked(GetCromMissionId());
                }

                if (onProgressTLE != null)
                    onProgressTLE(this, new TLEArgs() { TLE = evt });
                resultScreen.Add("buttonLabel", "menu.ContinueLabel");
            }
            return resultScreen;
        }

        public List<string> NewBuildingNotification
        {
            get { return newBuildingNotification; }
            private set { newBuildingNotification = value; }
        }

		[RPC]
		public bool SelectBuildingForTheFirstTime(string buildingName)
		{
			// The name is added locally only when the command is accepted; on false the list is
			// left unchanged.
			if (!this.Command("SelectBuildingForTheFirstTime", buildingName))
			{
				return false;
			}
			NewBuildingNotification.Add(buildingName);
			return true;
		}

		public bool DisableTroopCheck
		{
			get { return disableTroopCheck; }
			set { disableTroopCheck = value; }
		}

		/// <summary>
		/// Returns true without inspecting troops when checks are disabled or the battle is a
		/// scouting run.
		/// </summary>
		public bool HasTroopsCheck(bool scouting, bool showErrorMsg = true)
		{
			if( DisableTroopCheck || scouting ) return true;

			bool hasTroops = false;
			PhaseComponent phaseComponent = this.Scene.GetGlobalComponent<PhaseComponent>();
			// Source of troops by state: in the build phase on a build mission, any non-empty
			// training ground counts. In the build phase on another mission, the attack army's
			// grounds and hero podium count. Outside the build phase, any deploy node that can
			// deploy counts.
			if ( phaseComponent.CurrentPhase == PhaseComponent.Phase.Build )
			{
				if ( phaseComponent.CurrentMissionType == PhaseComponent.MissionType.Build )
				{
					hasTroops = this.Scene.EnumerateActiveComponents<TrainingGroundComponent>()
						.Where(x => x.GetComponent<AttackPetDenComponent>() == null) // Ignore BG tgs
						.Where(x => !x.Empty).Any();
				}
				else
				{
					ArmyManagerComponent attackArmy = this.Scene.EnumerateActiveComponents<ArmyManagerComponent>().FirstOrDefault();

					hasTroops = attackArmy.TrainingGrounds
						.Concat(Enumerable.Repeat(attackArmy.HeroPodium, 1)) // add podium to the list of training grounds in a convenient way
						.Any(x => x.NumberOfTroops > 0);
				}
			}
			else
			{
				hasTroops = this.Scene.EnumerateActiveComponents<DeployNodeComponent>().Any(x => x.CanDeploy);
			}

			// The error is shown only when there are no troops, a HUD exists and the caller asked
			// for messages.
			if ( !hasTroops && hud != null && showErrorMsg )
			{
				hud.ShowErrorMessage("menu.NeedTroopsForBattleMsg");
			}

			return hasTroops;
		}

        public bool HasVanguardTroopsCheck(bool scouting, bool showErrorMsg = true)
		{
			if( DisableTroopCheck || scouting ) return true;

            var vgcomp = GetComponent<VanguardComponent>();
            // A missing vanguard component counts as having no troops; otherwise any troop in its
            // grounds or hero podium is enough.
            bool hasTroops = vgcomp != null && (vgcomp.TrainingGrounds.Any(x => x.NumberOfTroops > 0) || vgcomp.HeroPodium.NumberOfTroops > 0);
			if ( !hasTroops && hud != null && showErrorMsg )
			{
				hud.ShowErrorMessage("menu.NeedTroopsForBattleMsg");
			}

			return hasTroops;
		}

		bool CanStartMap(int chapterID, int missionID, bool scouting, bool showErrorMsg = true)
		{
			// chapterID is a position in the Chapters list and is converted to that chapter's
			// number. missionID is a position within the chapter's map list.
			var chapterMapList = singlePlayerMaps.GetAllMapsByChapter (singlePlayerMaps.Chapters[chapterID].ChapterNumber).ToList();
			if (chapterMapList.Count > missionID)
			{
				string mapFile = chapterMapList [missionID].MapFile;
				// A map is startable only if it has a progression entry, meaning it has been
				// unlocked. Scouting then skips the hero requirement.
				if (this.SinglePlayerProgression.ContainsKey (mapFile)) {
					if( scouting ) return true;
					var troopsTypeComponent = GameplaySceneExtentions.GetGameplay(this.Scene).GetComponent<TroopsTypeComponent>();
					var attackArmy = this.Scene.EnumerateActiveComponents<ArmyManagerComponent>()
						.FirstOrDefault();

					// training ground switching between deployables
					bool hasHero = this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && this.Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build ?
						this.Scene.EnumerateActiveComponents<TrainingGroundComponent>()
						.Where(x => x.GetComponent<HeroPodiumComponent>() != null)
						.Any(x => !x.Empty) 
						: attackArmy.HeroPodium.NumberOfTroops > 0;
				
					if ( chapterMapList [missionID].RequireHero && !hasHero && hud != null && showErrorMsg )
					{
						hud.ShowErrorMessage("menu.NoHeroSelect");
					}

					// A map that does not require a hero can start even without one.
					return chapterMapList [missionID].RequireHero ? hasHero : true;
				}
			}
			// Reached when missionID is out of range or the map has no progression entry yet.
			return false;
		}

		bool CanStartTle(string tleId)
		{
			// The checks run from cheapest to the event definition: an active entry, a next map,
			// not completed, a resolvable event, met requirements, and guild membership for guild
			// events.
			var activeTLE = ActiveTles.FirstOrDefault(x => x.EventId == tleId);
			if (activeTLE == null) return false;

			if (this.singlePlayerMaps == null || activeTLE.GetNextMap(this.Scene) == null) return false;

            if (activeTLE.IsCompleted) return false;

            TrialOfChampionsEvent ev = activeTLE.GetEvent(this.Scene);
            if (ev == null) {
                return false;
            }

            if (!ev.HasRequirements) {
                return false;
            }

            if (ev.IsGuildTLE && !this.GetComponent<ClanComponent>().HasGuild())
            {
                return false;
            }

            return true;
        }

		/// <summary>
		/// Adds an empty progression entry for every map in every chapter, which makes all of them
		/// startable; existing entries are kept as they are.
		/// </summary>
		public void UnlockProgression()
		{
			var chapterNumbers = this.singlePlayerMaps.GetChapterNumbers();

			foreach (var chapterNumber in chapterNumbers)
			{
				var maps = this.singlePlayerMaps.GetAllMapsByChapter(chapterNumber);

				foreach (var map in maps)
				{
					if (!this.SinglePlayerProgression.ContainsKey(map.MapFile))
					{
						SinglePlayerProgression[map.MapFile] = new MapProgression();
					}
				}
			}
		}

		/// <summary>
		/// Browsable(false) hides this flag from property grids and designers.
		/// </summary>
		[DoNotSerialize, Browsable(false)]
		public bool IsPlaytest
		{
			get { return isPlaytest; }
			set { isPlaytest = value; }
		}

		[RPC]		
		public bool CheatCompleteChapter(int chapterNumber)
		{
			if (!ComponentExtentionsCheat.CheatCommand(this, "CheatCompleteChapter", chapterNumber))
			{
				return false;
			}
			
			// Maps are processed in chapter order, so each simulated win unlocks the next map, and
			// the last one marks the chapter as finished.
			var maps = singlePlayerMaps.GetAllMapsByChapter(chapterNumber).ToList();
			
			foreach (var map in maps)
			{
				string genericMapName = map.MapFile;
                bool success = true;
                int score = 0;
                int stars = 3;
                List<int> resources = new List<int> { 0, 0, 0, 0 };
                List<int> defenderResourcesLost = new List<int> { 0, 0, 0, 0 };

				// Each map is recorded as a 3-star victory with zero score and resources. Because
				// allResourcesLooted is false, every map keeps HasRemainingResources set.
				OnSceneResults(genericMapName, success, score, stars, resources, false, defenderResourcesLost, null);
			}

			var ac = this.GetComponent<AchievementComponent>();
			ac.RefreshAchievement(false);

            // we want to make sure we don't track passing levels in failed chapters
            OldBattlesTrackingInfos.Clear();
			return true;
		}

		[RPC]		
		public bool SetWonPvPBattles(int num)
		{
			// On a rejected cheat command, nothing changes and false is returned. Otherwise the
			// counter is overwritten and achievements are re-evaluated.
			if (!ComponentExtentionsCheat.CheatCommand(this, "SetWonPvPBattles", num))
			{
				return false;
			}

			this.NumberOfPvPBattlesWon = num;
			var ac = this.GetComponent<AchievementComponent>();
			ac.RefreshAchievement(false);
			return true;
		}

		[RPC]		
		public bool SetLostPvPBattles(int num)
		{
			// Same pattern as the other setters: the counter is only overwritten after the cheat
			// command is accepted.
			if (!ComponentExtentionsCheat.CheatCommand(this, "SetLostPvPBattles", num))
			{
				return false;
			}
			
			this.NumberOfPvPBattlesLost = num;
			var ac = this.GetComponent<AchievementComponent>();
			ac.RefreshAchievement(false);
			return true;
		}

		[RPC]		
		public bool SetSuccessfulDefenses(int num)
		{
			// The defense counter is replaced, not added to, and achievements are refreshed right
			// after.
			if (!ComponentExtentionsCheat.CheatCommand(this, "SetSuccessfulDefenses", num))
			{
				return false;
			}
			
			this.NumberOfSuccessfulDefenses = num;
			var ac = this.GetComponent<AchievementComponent>();
			ac.RefreshAchievement(false);
			return true;
		}

		[RPC]		
		public bool SetStolenResources(ResourcesComponent.ResourceType type, int num)
		{
			if (!ComponentExtentionsCheat.CheatCommand(this, "SetStolenResources", type, num))
			{
				return false;
			}
			
			// The enum's integer value is used as the index into the looted-resource totals.
			this.TotalLootedResources[(int)type] = num;
			var ac = this.GetComponent<AchievementComponent>();
			ac.RefreshAchievement(false);
			return true;
		}

        public bool HasWonPreviously(string map)
        {
			MapProgression mapProgression = null;
			// SinglePlayerProgression can be null when PlayerProfile has not received the server result yet
			// Eg: WelcomeScene, MapResultScene
			if (this.SinglePlayerProgression != null)
				SinglePlayerProgression.TryGetValue(map, out mapProgression);
            // Returns false when progression is missing, the map has no entry, or the map was
            // never won.
            return mapProgression != null && mapProgression.Won;
        }
	}
}
