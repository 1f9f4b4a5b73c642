/*
 * Runs the profile component's per-frame and constant-update logic, plus its world map, medal and
 * activity feed helpers. OnUpdate drains one-shot flags and countdowns such as the session close,
 * HUD popups, the scouting fade, and tutorial and gem events. OnConstantUpdate handles build-phase
 * triggers, rating prompts and the world map refresh. It also runs client-side checks that call
 * the Command-guarded RPC methods. RefreshWorldMapPvPAndNeutralPvENodes expires and adds neutral
 * camps and opponents, then signals the HUD once if anything changed. CalculateMedalVariation
 * turns a match result into a bounded medal change, and the activity feed methods cap, prune, mark
 * and claim entries.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;

namespace Game
{
	partial class PlayerProfileComponent : PropertyTableComponent
	{
		public override void OnUpdate()
		{
			base.OnUpdate();

			// Close session on signout
			if (Scene.Synchronization.IsServer && temporarySession != null)
			{
				// The pending session is reported to the profile and then cleared, so it is closed
				// once and not again on later frames.
				profile.CloseSession(temporarySession.SessionStart, temporarySession.SessionEnd, temporarySession.CurrentSessionStart);
				temporarySession = null;
			}

			// Check if client has reconnected to the room
			if (Scene.Synchronization.IsClient)
			{
				// This runs on every update while the client is in the build phase and connected,
				// so TrySetLanguage is called repeatedly, not just once after a reconnect.
				if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
				{
					if (Scene.RoomClient.State == RoomClientComponent.ConnectionState.Connected)
					{
						TrySetLanguage(LocalizationManager.GetLanguageName());
					}
				}
			}

			if (IsSuggestedToDownloadHdData)
			{
				var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
				if (hud != null)
				{
					// The flag is cleared only once a HUD exists, so the download popup waits for
					// the HUD instead of being dropped.
					IsSuggestedToDownloadHdData = false;
					hud.ShowDownloadHdPopupFromTutorial();
				}
			}

			if (isTimerReady)
			{
				// The countdown is in update calls, not seconds: a value of 3 shows the free card
				// popup on the third update after the flag is set.
				isTimerReadyTimer--;
				if (isTimerReadyTimer == 0)
				{
					isTimerReady = false;
					HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
					if(hud != null)
					{
						hud.DispatchEvent("SHOW_FREE_CARD_POPUP");
					}
				}
			}



			if (fadeBackToScouting > 0)
			{
				// Unlike the frame counters around it, this one counts down in seconds of scene
				// time; the fade-in starts on the update where it first reaches zero or below.
				fadeBackToScouting -= Scene.DeltaTime.Seconds;
				if(fadeBackToScouting <= 0)
				{
					var faderManager = Scene.GetGlobalComponent<FaderManagerComponent>();
					if(faderManager!=null)
					{
						faderManager.FadeThenDoAction(FaderManagerComponent.Fade.In, null);
					}
				}
			}

			GameRating.Update();

			if(shouldStartUnlockedWorldMapFeaturesShownInBuildPhaseFlowDelay > 0)
			{
				// This is a frame countdown: the world map unlock flow starts on the update where
				// the value drops from 1 to 0.
				shouldStartUnlockedWorldMapFeaturesShownInBuildPhaseFlowDelay--;
				if (shouldStartUnlockedWorldMapFeaturesShownInBuildPhaseFlowDelay == 0)
				{
					StartUnlockedWorldMapFeaturesShownInBuildPhaseFlow();
				}
			}

			if (sendLastTutorialStepReached > 0)
			{
				sendLastTutorialStepReached--;
				// The event is raised with the value of LastTutorialStepReached at the moment the
				// countdown ends, not when the countdown was set.
				if (sendLastTutorialStepReached == 0 && OnLastTutorialStepReached != null)
				{
					OnLastTutorialStepReached(this, new PlayerProfileComponent.TutorialStepReachEventsArgs
					{
						LastStep = LastTutorialStepReached
					});
				}
			}

			if(dispatchNotEnoughGemsPointcut)
			{
				// Clearing before the call keeps the not-enough-gems notice to a single dispatch
				// per request.
				dispatchNotEnoughGemsPointcut = false;
				Scene.CRM.ItemNotEnough("Gem");
			}
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if (shouldCallOnResumeGame)
			{
				// The flag is cleared before OnResumeGameCmd runs, so a resume request is handled
				// once even if the command sets other state.
				shouldCallOnResumeGame = false;
				OnResumeGameCmd();
			}

			// Check for changes in recording state
			if (!Scene.Headless && IsRecordingStateUpdateRequired && this.GameObject == PlayerProfileSceneExtentions.GetClientPlayer(Scene))
				SetIsRecording(RecordingManager.IsRecording());
			// The request is consumed on every constant update, even when headless or for a
			// non-client player, so a stale request never fires later.
			IsRecordingStateUpdateRequired = false;

			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
				// FirstConnectionTime is stamped with the commander time only the first time the
				// build scene is seen, guarded by TriggeredFirstTimeUserScene.
				if (!TriggeredFirstTimeUserScene && string.Equals(Scene.CurrentLevelPath, BuildScene))
				{
					FirstConnectionTime = Scene.Commander.TimeStamp;
					TriggeredFirstTimeUserScene = true;
					if (OnEnterUserSceneFirstTime != null)
					{
						OnEnterUserSceneFirstTime(this, EventArgs.Empty);
					}
				}

				if (!TriggeredDefenseDefeatFirstTime && NumberOfFailedDefenses > 0)
				{
					TriggeredDefenseDefeatFirstTime = true;
					if (OnFirstDefenseDefeat != null)
					{
						OnFirstDefenseDefeat(this, EventArgs.Empty);
					}
				}

				// Once NumberOfFailedDefenses reaches the threshold the hint flag is set even if
				// no UnlockNotificationComponent exists, so the popup is then never queued.
				if (!TriggeredHireArchersHint && NumberOfFailedDefenses >= NumberOfDefeatToDisplayHireArchersPopup)
				{
					TriggeredHireArchersHint = true;
					var unlockNotification = GetComponent<UnlockNotificationComponent>();
					if (unlockNotification != null)
					{
						unlockNotification.QueueSerializablePopupImmediately("SHOW_COMING_SOON_POPUP", UnlockNotificationComponent.PopupPriority.Unlock, new Dictionary<string, object>
						{
							{ "title", ExtraDefensePopupTitle },
							{ "img", ExtraDefensePopupIcon },
							{ "name", ExtraDefensePopupShort },
							{ "desc", ExtraDefensePopupDescription }
						});
					}
				}

				// Rating is tried after a full or half chapter. If the chapter flag is set but onChapterFinishedInLastBattle
				// is null, the else branch runs instead and the full-chapter flag stays set.
				if (FinishedAChapterDuringLastBattle && onChapterFinishedInLastBattle != null)
				{
					FinishedAChapterDuringLastBattle = false;
					onChapterFinishedInLastBattle(this, new PlayerProfileComponent.ChapterFinishedArgs { FinishedChapter = GetLastCompletedChapter() });
					GameRating.TryTrigger();
				}
				else if (HalfFinishedAChapterDuringLastBattle)
				{
					HalfFinishedAChapterDuringLastBattle = false;
					GameRating.TryTrigger();
				}

				// In the build phase this refresh runs on every constant update; it only changes
				// data when expirations or the spawn interval have passed.
				RefreshWorldMapPvPAndNeutralPvENodes();

				if (checkClearOldBattles)
				{
					checkClearOldBattles = false;
					ClearOldBattlesTrackingInfos();
				}

				// When several PvE wins arrive between checks, the event fires once and the
				// tracker jumps straight to the current count.
				if (TrackLastPveWonIndex < NumberOfPvEBattlesWon)
				{
					if (OnPveBattleIndexChanged != null)
					{
						OnPveBattleIndexChanged(this, EventArgs.Empty);
					}
					TrackLastPveWonIndex = NumberOfPvEBattlesWon;
				}
			}
			
			// clients only
			if (Scene.Synchronization.IsClient && !this.IsLocationEnabled)
			{
				// IsLocationEnabled is set only through the server command, so this check repeats
				// each update until that command has taken effect.
				if (BITrackingManager.IsLocationValid())
				{
					EnableGeolocationCommand();
				}
			}

			// Check for TLEs unlockable
			if(Scene.Synchronization.IsClient)
			{
				// A refresh is requested whenever the number of in-progress events of either kind
				// differs from the last check; the counts are then stored again for the next
				// comparison.
				if (lastCountActiveTOCs != Scene.TimeLimitedEvents.GetInProgressEvents<TrialOfChampionsEvent>().Count() ||
				lastCountActiveRaids != Scene.TimeLimitedEvents.GetInProgressEvents<ForgottenCityEvent>().Count())
				{
					this.RefreshTLEList();
				}
				lastCountActiveTOCs = Scene.TimeLimitedEvents.GetInProgressEvents<TrialOfChampionsEvent>().Count();
				lastCountActiveRaids = Scene.TimeLimitedEvents.GetInProgressEvents<ForgottenCityEvent>().Count();
			}
		}


		[RPC]
		private bool RefreshTLEList()
		{
			// Server only
			if (!this.Command("RefreshTLEList")) return false;

			// The active list is rebuilt before the HUD event, so the hub reads the refreshed list
			// when it handles REFRESH_TLE_HUB.
			InitActiveTLEList();

			var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud != null)
				hud.DispatchEvent("REFRESH_TLE_HUB");

			return true;
		}


		[RPC]
		private bool EnableGeolocationCommand()
		{
			// Server only
			if (!this.Command("EnableGeolocationCommand")) return false;

			// Once true, the client-side check in OnConstantUpdate stops calling this command.
			IsLocationEnabled = true;

			return true;
		}

		public void RefreshWorldMapPvPAndNeutralPvENodes()
		{
			var mapDataHasBeenRefreshed = false;

			if (IsFeatureUnlocked(WorldMapFeatures.NeutralPVE))
			{
				// A default DateTime marks a camp that has not been destroyed; other camps expire
				// once commander time reaches their date. The list is materialised so entries can
				// be removed from the dictionary while looping.
				var neutralPveToKill = CurrentNeutralPVEs
					.Where(kv => kv.Value.DestroyedExpirationDate != new DateTime() && Scene.Commander.TimeStamp >= kv.Value.DestroyedExpirationDate)
					.ToList();
				
				foreach (var kv in neutralPveToKill)
				{
					CurrentNeutralPVEs.Remove(kv.Key);
					mapDataHasBeenRefreshed = true;
				}

				// A new camp is considered only when the interval has elapsed and the concurrent
				// cap is not reached.
				if (Scene.Commander.TimeStamp - LastNewNeutralPVEAdded > TimeSpan.FromHours(NumberOfHoursBetweenNewNeutralPVE) && CurrentNeutralPVEs.Count < NumberOfConcurrentNeutralPVE)
				{
					
					var possibleNewMaps = singlePlayerMaps.NeutralPVEMapsInfo
						.Where(x => KeepLevel >= x.MinKeepLevel && KeepLevel <= x.MaxKeepLevel && !CurrentNeutralPVEs.ContainsKey(x.MapFile))
						.ToList();
						
					if (possibleNewMaps.Count > 0)
					{
						// Each full interval elapsed earns one camp: with a 4-hour interval and 10
						// hours elapsed, up to 2 camps are added, still limited by the concurrent
						// cap.
						var numNewCampsToAdd = (int)((Scene.Commander.TimeStamp - LastNewNeutralPVEAdded).TotalHours / NumberOfHoursBetweenNewNeutralPVE);
						var newPlayerLevelsPool = new List<int>();
						// The level pool spans keep levels around the player's, clamped to 1..20:
						// with KeepLevel 5, 2 previous and 3 next levels, the pool is 3 through 8.
						for (int level = GameMath.Max(1, KeepLevel - NumberOfPreviousKeepLevelsToConsider); level <= GameMath.Min(20, KeepLevel + NumberOfNextKeepLevelsToConsider); level++)
						{
							newPlayerLevelsPool.Add(level);
						}
						for (int i = 0; i < numNewCampsToAdd && CurrentNeutralPVEs.Count < NumberOfConcurrentNeutralPVE; i++)
						{
							var mapInfo = possibleNewMaps[Scene.Commander.Random.Next(0, possibleNewMaps.Count)];
							var nPVEInfo = new NeutralPVEInfo();
							nPVEInfo.Position = GetRandomFreeWorldMapPosition(true);							
							nPVEInfo.KeepLevel = (newPlayerLevelsPool.Count > 0) ? newPlayerLevelsPool[Scene.Commander.Random.Next(0, newPlayerLevelsPool.Count)] : KeepLevel;							
							CurrentNeutralPVEs.Add(mapInfo.MapFile, nPVEInfo);
							mapDataHasBeenRefreshed = true;
							// Removing the chosen map keeps one map file from being picked twice
							// in the same pass, matching the dictionary's one-entry-per-map-file
							// key.
							possibleNewMaps.Remove(mapInfo);
						}
					}
					
					// The timestamp resets whenever the interval check passes, even if no map was
					// eligible, so any elapsed time beyond whole intervals is not carried over.
					LastNewNeutralPVEAdded = Scene.Commander.TimeStamp;
				}
			}
			
			if (IsFeatureUnlocked(WorldMapFeatures.PVP))
			{
				var numberOfOpponentsBeforeRefresh = Opponents.Count;
				// Opponents follow the same expiry rule as neutral camps; the count before and
				// after tells whether any were removed.
				Opponents.RemoveAll(x => x.DestroyedExpirationDate != new DateTime() && Scene.Commander.TimeStamp >= x.DestroyedExpirationDate);
				mapDataHasBeenRefreshed |= numberOfOpponentsBeforeRefresh != Opponents.Count;

				numberOfOpponentsBeforeRefresh = Opponents.Count;
				if (Opponents.Transfill(OpponentsWaitingList, NumOpponents) > 0)
				{
					mapDataHasBeenRefreshed = true;
					if (Opponents.GroupBy(x => x.Position).Any(x => x.Count() >= 2))
					{
						// In each group of opponents sharing a position, every member after the
						// first is marked with -1.
						Opponents.GroupBy(x => x.Position).Where(g => g.Count() >= 2).SelectMany(g => g.Skip(1)).ToList().ForEach(x => x.Position = -1);
					}
					// Every opponent at -1, whether just marked or already unplaced, gets a new
					// random free map position.
					Opponents.Where(x => x.Position == -1).ForEach(x => x.Position = GetRandomFreeWorldMapPosition(false));
				}
			}

			if (mapDataHasBeenRefreshed)
			{
				// The gameplay lookup is null-conditional here, so a missing gameplay object skips
				// the HUD event instead of throwing.
				var hud = Scene.GetGameplay()?.GetComponent<HUDComponent>();
				if (hud != null)
				{
					hud.DispatchEvent("MAP_DATA_REFRESHED");
				}
			}
		}

		public bool IsLocationEnabled { get { return isLocationEnabled; } set { isLocationEnabled = value; } }

		#region MedalBehavior

		/// <summary>
		/// These properties hold the tuning values read by CalculateMedalVariation below.
		/// </summary>
		public int MedalTrainingMatches { get { return medalTrainingMatches; } set { medalTrainingMatches = value; } }
		public bool MedalSpreadScore { get { return medalSpreadScore; } set { medalSpreadScore = value; } }
		public float MedalSpreadPower { get { return medalSpreadPower; } set { medalSpreadPower = value; } }
		public int MedalBracket { get { return medalBracket; } set { medalBracket = value; } }
		public int MedalStartingKFactor { get { return medalStartingKFactor; } set { medalStartingKFactor = value; } }
		public int MedalEndingKFactor { get { return medalEndingKFactor; } set { medalEndingKFactor = value; } }
		public int MinimumNumberOfMedalsWon { get { return minimumNumberOfMedalsWon; } set { minimumNumberOfMedalsWon = value; } }
		public int MinimumNumberOfMedalsLost { get { return minimumNumberOfMedalsLost; } set { minimumNumberOfMedalsLost = value; } }
		public int MaximumNumberOfMedalsWon { get { return maximumNumberOfMedalsWon; } set { maximumNumberOfMedalsWon = value; } }
		public int MaximumNumberOfMedalsLost { get { return maximumNumberOfMedalsLost; } set { maximumNumberOfMedalsLost = value; } }

		public int MinimumNumberOfMedals { get { return minimumNumberOfMedals; } set { minimumNumberOfMedals = value; } }
		public int MaximumNumberOfMedals { get { return maximumNumberOfMedals; } set { maximumNumberOfMedals = value; } }


		/// <summary>
		/// Compute the number of medal won when
		/// the player winning against an opponent
		/// whose medal count is victorious pts higher or lower.
		/// </summary>
		/// <returns></returns>
		/// <param name="victorious">If set to <c>true</c> victorious.</param>
		/// <param name="opponent">Opponent.</param>
		public int CalculateMedalVariation(bool victorious, PlayerProfileComponent opponent, bool includeBonus)
		{
			var medals = this.NumMedals;
			var opponentMedals = opponent.NumMedals;

			// During training matches k moves linearly from the starting to the ending factor in
			// integer math: start 40, end 20, 10 training matches and 5 played give 40 - 5*20/10 =
			// 30.
			var k = NumPvPMatches < MedalTrainingMatches ?
				MedalStartingKFactor - NumPvPMatches * (MedalStartingKFactor - MedalEndingKFactor) / MedalTrainingMatches :
				MedalEndingKFactor;

			var a = (float)GameMath.Min(medals, opponentMedals);
			var b = (float)GameMath.Max(medals, opponentMedals);
			// With spread scoring, a win is scaled by the higher count over the lower, and a loss
			// by the lower over the higher raised to MedalSpreadPower. For 1000 vs 1200 medals, a
			// win gives f = 1.2, and a loss with power 1 gives f ≈ 0.833.
			var f = GameMath.Pow(MedalSpreadScore ? (victorious ? b / a : a / b) : 1.0f, victorious ? 1.0f : MedalSpreadPower);
			// This is the Elo-style expected-score term. For 1000 medals against 1200 with a
			// bracket of 400, the expected score is 1/(1+10^0.5) ≈ 0.240, so a1 is 0.760 on a win
			// and -0.240 on a loss.
			var a1 = (victorious ? 1.0f : 0.0f) - 1.0f / (1.0f + GameMath.Pow(10.0f, (opponentMedals - medals) / (float)MedalBracket));

			// With k 30, the example rounds 1.2*30*0.760 to 27 for a win and 0.833*30*-0.240 to -6
			// for a loss.
			var medalVariation = GameMath.RoundInt(f * k * a1);
			
			if (medalVariation == 0)
				medalVariation = victorious ? MinimumNumberOfMedalsWon : MinimumNumberOfMedalsLost;

			// MaximumNumberOfMedalsLost is the lower clamp bound and MaximumNumberOfMedalsWon the
			// upper one.
			medalVariation = GameMath.Clamp(medalVariation, MaximumNumberOfMedalsLost, MaximumNumberOfMedalsWon);
			
			if(victorious && includeBonus)
			{
				// The clan bonus is added after the clamp, so a win plus bonus can exceed
				// MaximumNumberOfMedalsWon.
				var clanManager = GetComponent<ClanComponent>();

				if(clanManager != null)
					medalVariation += clanManager.GetPVPMedalBonus();
			}

			// These last checks bound the resulting total rather than the change: if NumMedals is
			// 5 and MinimumNumberOfMedals is 0, a -9 change becomes -5.
			if (NumMedals + medalVariation < MinimumNumberOfMedals)
			{
				medalVariation = MinimumNumberOfMedals - NumMedals;
			}
			if (NumMedals + medalVariation > MaximumNumberOfMedals)
			{
				medalVariation = MaximumNumberOfMedals - NumMedals;
			}

			return medalVariation;
		}


		#endregion


		#region Activity Log

		/// <summary>
		/// Adds a new activity to the corresponding feed list (defense or attack).
		/// Makes sure the feed never contains more than maxActivityFeedActivities
		/// </summary>
		/// <param name="newActivity">New activity.</param>
		public void AddActivity(Activity newActivity)
		{
			// Activities without push notification info go to the capped main feed; the others go
			// to the separate notification feed.
			if (newActivity.ActivityPNInfo == null)
			{
				if (ActivityFeed.Count >= maxActivityFeedActivities)
				{
					// Entries are dropped from the front so that after the add the count equals
					// the cap: with a cap of 20 and 20 entries, one is removed, leaving 19, then
					// the add makes 20.
					ActivityFeed.RemoveRange(0, ActivityFeed.Count - maxActivityFeedActivities + 1);
				}
			
				ActivityFeed.Add(newActivity);
				UpdateActivityFeedNotification(true);
			}
			else
			{
				foreach (Activity activity in ActivityFeedFromPN)
				{
					// A notification with a known header replaces the stored info in place and
					// returns, so the feed never holds two entries with the same header.
					if (activity.ActivityPNInfo.Header == newActivity.ActivityPNInfo.Header)
					{
						activity.ActivityPNInfo = newActivity.ActivityPNInfo;
						return;
					}
				}

				// The notification feed holds at most 5 entries. When it is full, the entry with
				// the oldest timestamp is removed, the first one if several tie.
				if (ActivityFeedFromPN.Count >= 5)
				{	
					var oldestTimeStamp = ActivityFeedFromPN.Min(x => x.ActivityPNInfo.TimeStamp);
					ActivityFeedFromPN.Remove(ActivityFeedFromPN.Where(x => x.ActivityPNInfo.TimeStamp == oldestTimeStamp).FirstOrDefault());
				}

				ActivityFeedFromPN.Add(newActivity);
			}
		}

		/// <summary>
		/// Adds a new activity to the corresponding feed list (defense or attack).
		/// Makes sure the feed never contains more than maxActivityFeedActivities
		/// </summary>
		/// <param name="attackActivity">New activity.</param>
		public void AddAttackActivity(Activity attackActivity)
		{
			if (AttackActivityFeed.Count >= maxActivityFeedActivities)
			{
				// Same front-trimming rule as the main feed, so the attack feed also ends at most
				// at maxActivityFeedActivities after the add.
				AttackActivityFeed.RemoveRange(0, AttackActivityFeed.Count - maxActivityFeedActivities + 1);
			}
			
			AttackActivityFeed.Add(attackActivity);
			UpdateActivityFeedNotification(true);

		}

		/// <summary>
		/// Removes all activities older than 30 days
		/// </summary>
		private void RemoveOldActivityFeed()
		{
			var toRemoveList = new List<Activity>();
			Activity activity;
			foreach (var tmpActivity in ActivityFeed)
			{
				activity = tmpActivity;
				if (Scene.Commander.TimeStamp - activity.MomentOfAttack > TimeSpan.FromDays(30))
				{
					toRemoveList.Add(activity);
				}
			}

			// Except builds a new list that replaces the field, so any code still holding the old
			// list reference keeps the unpruned entries.
			ActivityFeed = ActivityFeed.Except(toRemoveList).ToList();

			toRemoveList.Clear ();

			foreach (var tmpActivity in AttackActivityFeed)
			{
				activity = tmpActivity;
				if (Scene.Commander.TimeStamp - activity.MomentOfAttack > TimeSpan.FromDays(30))
				{
					toRemoveList.Add(activity);
				}
			}
			
			AttackActivityFeed = AttackActivityFeed.Except(toRemoveList).ToList();
		}

		[RPC]
		public bool ClaimActivityFeedRewards(int index, bool useCardTemporaryStorage)
		{
			// Validation happens before the Command guard, so an out-of-range or already claimed
			// entry is rejected without running the command.
			if (index >= ActivityFeed.Count || ActivityFeed[index].RewardsClaimed) return false;
			if (!this.Command("ClaimActivityFeedRewards", index, useCardTemporaryStorage)) return false;

			var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
			if (useCardTemporaryStorage)
			{
				// Rewards go into temporary storage before each one is claimed, so the storage is
				// filled before the claims run.
				cardManager.AddTemporaryStorage(ActivityFeed[index].Rewards);
			}

			foreach (var reward in ActivityFeed[index].Rewards)
			{
				reward.Claim(Scene, GameObject);
			}

			if(onActivityFeedRewardCollected != null)
			{
				// Listeners are notified before RewardsClaimed is set, so during the event the
				// entry still reads as unclaimed.
				onActivityFeedRewardCollected(this, new PlayerProfileComponent.ActivityFeedRewardCollectedArgs { Rewards = ActivityFeed[index].Rewards });
			}

			ActivityFeed[index].RewardsClaimed = true;
			UpdateActivityFeedNotification(true);

			return true;
		}

		[RPC]
		private bool SetAllActivitiesAsSeen()
		{
			if (!this.Command("SetAllActivitiesAsSeen")) return false;

			foreach (Activity tmpActivity in this.ActivityFeed)
			{
				// Only the main feed is marked; the attack feed and notification feed keep their
				// Seen state.
				tmpActivity.Seen = true;
			}

			this.LastActivityFeedCheck = Scene.Commander.TimeStamp;

			UpdateActivityFeedNotification(true);

			return true;			
		}

		private void UpdateActivityFeedNotification(bool changed)
		{
			// An entry counts if it is unseen, or if it is unclaimed and has any reward with a
			// positive real quantity. Two unseen entries plus one seen entry holding unclaimed
			// gems give a count of 3.
			int count = ActivityFeed.Count(x => !x.Seen || x.Rewards.Any(y => y.GetRealQuantityToReward(Scene) > 0 && !x.RewardsClaimed));
			if (hud != null)
			{
				hud.DispatchEvent("UPDATE_ACTIVITY_FEED_NOTIF", new Pair<int, bool>(count, changed), true);
			}
		}

		[RPC]
		public bool CheatActivityFeed()
		{
			if (!this.CheatCommand("CheatActivityFeed")) return false;

			// Three sample activities are built and passed through AddActivity, so the same
			// routing and feed caps apply as for real ones. Their attack times are set hours in
			// the past, inside the 30-day pruning window.
			Activity testActivity = new Activity();
			testActivity.AttackerName = "Evil king";
			testActivity.AttackerMedals = 34;
			testActivity.AttackerXP = 500;
			testActivity.DefenseSuccessful = true;
			testActivity.Hero = new Activity.Unit();
			testActivity.Hero.ID = 2048;
			testActivity.Hero.Level = 1;
			testActivity.Army.Add(new Activity.Unit { ID = 1, Level = 1, Quantity = 4 });
			testActivity.CardsLevel = 3;
			testActivity.CardsNumber = 2;
			testActivity.Rewards.AddRange(Reward.CreateRewards(5, "Gem", "", Reward.FromType.Loot, Scene, null));
			testActivity.Medals = 4;
			testActivity.MomentOfAttack = Scene.Commander.TimeStamp - new TimeSpan(12, 45, 00);
			testActivity.ProfileVersion = this.ProfileVersion;
			testActivity.ReplayVersion = this.ReplayVersion;
			testActivity.ReplayKey = Guid.NewGuid().ToString();

			AddActivity(testActivity);

			Activity testActivity2 = new Activity();
			testActivity2.AttackerName = "Rekt Friend";
			testActivity2.AttackerMedals = 34;
			testActivity2.AttackerXP = 500;
			testActivity2.DefenseSuccessful = true;
			testActivity2.Hero = new Activity.Unit();
			testActivity2.Hero.ID = 2048;
			testActivity2.Hero.Level = 1;
			testActivity2.AttackWasFriendly = true;
			testActivity2.Army.Add(new Activity.Unit { ID = 1, Level = 1, Quantity = 4 });
			testActivity2.CardsLevel = 3;
			testActivity2.CardsNumber = 2;
			testActivity2.Medals = 4;
			testActivity2.MomentOfAttack = Scene.Commander.TimeStamp - new TimeSpan(12, 45, 00);
			testActivity2.ProfileVersion = this.ProfileVersion;
			testActivity2.ReplayVersion = this.ReplayVersion;
			testActivity2.ReplayKey = Guid.NewGuid().ToString();
			AddActivity(testActivity2);

			Activity testActivity3 = new Activity();
			testActivity3.AttackerName = "Another Evil king";
			testActivity3.AttackerMedals = 500;
			testActivity3.AttackerXP = 2000;
			testActivity3.DefenseSuccessful = false;
			testActivity3.Hero = new Activity.Unit();
			testActivity3.Hero.ID = 2048;
			testActivity3.Hero.Level = 3;
			testActivity3.Army.Add(new Activity.Unit { ID = 1, Level = 1, Quantity = 4 });
			testActivity3.Army.Add(new Activity.Unit { ID = 1, Level = 4, Quantity = 2 });
			testActivity3.Army.Add(new Activity.Unit { ID = 2, Level = 2, Quantity = 2 });
			testActivity3.CardsLevel = 2;
			testActivity3.CardsNumber = 4;
			// This sample is a failed defense with a negative medal change and looted resources,
			// to show the loss layout next to the two successful defenses.
			testActivity3.Medals = -9;
			testActivity3.MomentOfAttack = Scene.Commander.TimeStamp - new TimeSpan(24, 30, 7);
			testActivity3.LootedResources[0] = 400;
			testActivity3.LootedResources[1] = 200;
			testActivity3.ProfileVersion = this.ProfileVersion;
			testActivity3.ReplayVersion = this.ReplayVersion;
			testActivity3.ReplayKey = Guid.NewGuid().ToString();
			AddActivity(testActivity3);

			return true;
		}
		#endregion
	}
}
