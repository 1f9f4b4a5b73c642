/*
 * Sets up the player profile component when the scene starts and exposes its data and actions to
 * the HUD and to network commands. OnStart subscribes to scene, CRM, reconnection and HUD events,
 * registers HUD native functions according to the current phase, resolves the stored rewards of
 * battle and activity feeds against the scene, and loads tuning values from database tables. Each
 * [RPC] method first calls Command and changes local state only when that call returns true, so
 * the same method serves as both request and replicated handler. The cross-promotion gifting flow
 * runs from OnMatchedList through ProcessMatchedList, a CRM mission finish and the point-cut
 * handler to SetGiftedAppsEnhancedGame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Util;

using JsonValue = Ixtarex.Engine.JsonValue;

namespace Game
{
	partial class PlayerProfileComponent : PropertyTableComponent
	{
		public override void OnStart()
		{
			// The phase read here decides which HUD functions are registered below and whether the
			// geolocator and pending point-cut steps run later in this method.
			var phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
			IsRecordingStateUpdateRequired = true;
			IsReplaying = phaseComponent.IsInReplay;
			GameRating.Scene = Scene;
			GameApplication.Instance.EnterForeground += OnResumeGame;
			profile = Scene.GetGlobalComponent<ProfileComponent>();
			redirection = Scene.GetGlobalComponent<RedirectionComponent>();
			Scene.RoomClient.ConnectionStateWillChange += RoomClient_ConnectionStateWillChange;
			Scene.Synchronization.ClientReconnecting += Synchronization_ClientReconnecting;
			Scene.Synchronization.ClientReconnectingAfterServerError += Synchronization_ClientReconnectingAfterServerError;
			Scene.TimeLimitedEvents.OnReceiveEvents += TimeLimitedEvents_OnReceiveEvents;
			LocalizationManager.OnLanguageChanged += OnLanguageChanged;
			Scene.LoadedScene += Scene_LoadedScene;
			Scene.CrossPromo.OnMatchedList += CrossPromo_OnMatchedList;
			Scene.CRM.OnPointCutActionTriggered += CRM_OnPointCutActionTriggered;
			Scene.CRM.OnIAPBuyEvent += CRM_OnIAPBuyEvent;
			OnOldBattleTrackingInfosCleared += PlayerProfileComponent_OnOldBattleTrackingInfosCleared;
			// Check for profanity
			Scene.AddHandler<ProfanityComponent.ProfanityArgs>(ProfanityComponent.OnStringVerifiedEvent, ProfanityComponent_OnStringVerifiedEvent);
			// Register for all upgrade confirmed/completed
			Scene.AddHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(BuildingUpgradeComponent.UpgradeConfirmedEvent, BuildingUpgradeComponent_AnyUpgradeConfirmed);
			Scene.AddHandler<MultiUpgradeManagerComponent.UpgradeConfirmedEventArgs>(MultiUpgradeManagerComponent.UpgradeConfirmedEvent, MultiUpgraderComponent_AnyUpgradeConfirmed);
			Scene.AddHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_AnyUpgradeCompleted);
			Scene.AddHandler<RoutedEventArgs>(Goblin.OnSendGoblinOnMission, Goblin_OnSendGoblinOnMission);
			// Register and initialize events
			this.XPChanged += PlayerProfileComponent_XPChanged;
			GameObject gameplay = Scene.GetGameplay();
			singlePlayerMaps = gameplay.GetComponent<SinglePlayerMapsComponent>();
			currencyManager = gameplay.GetComponent<CurrencyManagerComponent>();
			hud = gameplay.GetComponent<HUDComponent>();
			// Without a HUD none of the menu functions are registered, but the rest of startup
			// still runs.
			if (hud != null)
			{
				// Menu functions are registered in the build phase, or in any phase when this
				// profile is not the opponent's, so an opponent profile loaded for an attack does
				// not take over the HUD.
				if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build || !IsOpponent())
				{
					hud.OverrideNativeFunction("NativeCanPurchaseKingdomPack", (Func<string, bool>)NativeCanPurchaseKingdomPack);
					hud.OverrideNativeFunction("NativeGetSinglePlayerData", (Func<object>)NativeGetSinglePlayerData);
					hud.OverrideNativeFunction("NativeGetSPMapData", (Func<int, object>)NativeGetSPMapData);
					hud.OverrideNativeFunction("NativeGetPVELootInfo", (Func<int, int, object>)NativeGetPVELootInfo);
					hud.OverrideNativeFunction("NativeStartMission", (Action<int, int>)NativeStartMission);
					hud.OverrideNativeFunction("NativeStartMissionType", (Func<int, int, bool, bool>)NativeStartMissionType);
					hud.OverrideNativeFunction("NativeGetWorldMapTLEs", (Func<List<object>>)NativeGetWorldMapTLEs);
					hud.OverrideNativeFunction("NativeGetTimeLimitedEvents", (Func<string, object>)NativeGetTimeLimitedEvents);
					hud.OverrideNativeFunction("NativeGetAllTimeLimitedEvents", (Func<List<object>>)NativeGetAllTimeLimitedEvents);
					hud.OverrideNativeFunction("NativeGetTLETimer", (Func<string, string>)NativeGetTLETimer);
					hud.OverrideNativeFunction("NativeStartTleMission", (Func<string, bool, bool>)NativeStartTleMission);
					hud.OverrideNativeFunction("NativeAttackPlayer", (Func<string, bool, bool>)NativeAttackPlayer);
					hud.OverrideNativeFunction("NativeAttackFriend", (Func<string, bool, bool>)NativeAttackFriend);
					hud.OverrideNativeFunction("NativeAttackNeutralPVE", (Func<string, bool, bool>)NativeAttackNeutralPVE);
					hud.OverrideNativeFunction("NativeVisitPlayer", (Func<string, bool>)NativeVisitPlayer);
					hud.OverrideNativeFunction("NativeStartLivePVP", (Func<string, bool>)NativeStartLivePVP);
					hud.OverrideNativeFunction("NativeGetPlayerStats", (Func<object>)NativeGetPlayerStats);
					hud.OverrideNativeFunction("NativeEnterBuildMode", (Action)NativeEnterBuildMode);
					hud.OverrideNativeFunction("NativeEnterBuildModeFromReplay", (Action)NativeEnterBuildModeFromReplay);
					hud.OverrideNativeFunction("NativeExitScoutingMode", (Action)NativeExitScoutingMode);
					hud.OverrideNativeFunction("NativeSetPortraitLocation", (Func<Dictionary<string, object>, bool>)NativeSetPortraitLocation);
					hud.OverrideNativeFunction("NativeGetMPMapData", (Func<object>)NativeGetMPMapData);
					hud.OverrideNativeFunction("NativeGetLocalLeaderboardName", (Func<string>)NativeGetLocalLeaderboardName);
					hud.OverrideNativeFunction("NativeGetGlobalLeaderboardName", (Func<bool, string>)NativeGetGlobalLeaderboardName);
					hud.OverrideNativeFunction("NativeConfirmAttackFunded", (Func<int, string, int>)NativeConfirmAttackFunded);
					hud.OverrideNativeFunction("NativeConfirmPVEAttackFunded", (Func<int, int, int>)NativeConfirmPVEAttackFunded);
					hud.OverrideNativeFunction("NativeEnableBattlePrep", (Func<bool>)NativeEnableBattlePrep);
					hud.OverrideNativeFunction("NativeGetNoSeasonMsg", (Func<string>)NativeGetNoSeasonMsg);
					hud.OverrideNativeFunction("NativeGetChallenge", (Func<object>)NativeGetChallenge);
					hud.OverrideNativeFunction("NativeHasChallenge", (Func<Dictionary<string, object>>)NativeHasChallenge);
					hud.OverrideNativeFunction("NativeStartChallenge", (Func<string, bool, bool>)NativeStartChallenge);
					hud.OverrideNativeFunction("NativeRetryChallenge", (Action)NativeRetryChallenge);
					hud.OverrideNativeFunction("NativeGetActivityFeed", (Func<object>)NativeGetActivityFeed);
					hud.OverrideNativeFunction("NativeGetActivityById", (Func<int, object>)NativeGetActivityById);
					hud.OverrideNativeFunction("NativeClaimActivityReward", (Action<int>)NativeClaimActivityReward);
					hud.OverrideNativeFunction("NativeActivityReplay", (Action<int>)NativeActivityReplay);
					hud.OverrideNativeFunction("NativeActivityRevenge", (Func<int, bool>)NativeActivityRevenge);
					hud.OverrideNativeFunction("NativePlayerWillRate", (Func<bool, bool>)NativePlayerWillRate);
					hud.OverrideNativeFunction("NativeNeverRate", (Action)NativeNeverRate);
					hud.OverrideNativeFunction("NativeCanOpenMenu", (Func<bool>)NativeCanOpenMenu);
					hud.AddEventListener("ACHIEVEMENT_MENU_CLOSED", (Action<object>)AchievementMenuClosed);
					hud.AddEventListener("MAP_VIEW_OPENED", (Action<object>)MapViewOpened);
					hud.AddEventListener("WORLD_MAP_CLOSED", (Action<object>)MapViewClosed);
					// In a Vanguard build mission WORLD_MAP_CLOSED gets a second listener, so both
					// MapViewClosed and OnWorldMapClosed run when the map closes.
					if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
					{
						hud.AddEventListener("WORLD_MAP_CLOSED", (Action<Dictionary<string,object>>)OnWorldMapClosed);
					}
					hud.OverrideNativeFunction("NativeGetPlayerNameInfo", (Func<Dictionary<string, object>>)NativeGetPlayerNameInfo);
					hud.OverrideNativeFunction("NativeFilterString", (Func<string, string, bool, bool>)NativeFilterString);

					hud.OverrideNativeFunction("NativeFindNewOpponent", (Func<string, bool>)NativeFindNewOpponent);

					hud.OverrideNativeFunction("NativeGetPlayerId", (Func<string>)NativeGetPlayerId);

					hud.OverrideNativeFunction("NativeEnableNotificationGroup", (Action<string, bool>)NativeEnableNotificationGroup);
					hud.OverrideNativeFunction("NativeIsNotificationGroupEnabled", (Func<string, bool>)NativeIsNotificationGroupEnabled);

					hud.OverrideNativeFunction("NativeGetLivePvPWinningStreak", (Func<object>)NativeGetLivePvPWinningStreak);
					hud.OverrideNativeFunction("NativeGetLivePVPAttackCost", (Func<object>)NativeGetLivePVPAttackCost);

					hud.OverrideNativeFunction("NativeEnterBuildPhase", (Action)NativeEnterBuildPhase);
					hud.OverrideNativeFunction("NativeExitBuildPhase", (Action)NativeExitBuildPhase);

					hud.LevelUpPanelClosed += HUDComponent_LevelUpPanelClosed;

				}

				// Replay restart is offered only in the attack phase, and only when this profile
				// is the opponent's or the mission is a raid.
				if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack
					&& (IsOpponent() || Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Raid))
				{
					hud.OverrideNativeFunction("NativeRestartReplay", (Action)NativeRestartReplay);
				}
			}

			// Stored rewards are resolved against the current scene with ParseInfos before any
			// menu reads them; the feed lists are skipped when null.
			if (OldBattlesTrackingInfos != null)
			{
				foreach (var battleInfo in OldBattlesTrackingInfos)
				{
					battleInfo.LootChestsRewardsFromBattle.ForEach(y => y.Rewards.Values.ForEach(x => { x.ParseInfos(Scene); }));
				}
			}

			if (ActivityFeed != null)
			{
				foreach (var activity in ActivityFeed)
				{
					activity.Rewards.ForEach(x => { x.ParseInfos(Scene); });
				}
			}

			if (AttackActivityFeed != null)
			{
				foreach (var activity in AttackActivityFeed)
				{
					activity.Rewards.ForEach(x => { x.ParseInfos(Scene); });
				}
			}

			if (ActivityFeedFromPN != null)
			{
				foreach (var activity in ActivityFeedFromPN)
				{
					activity.Rewards.ForEach(x => { x.ParseInfos(Scene); });
				}
			}

			// Unlike the feed lists, AllBattleRewards is iterated without a null check here.
			AllBattleRewards.ForEach(x => { x.ParseInfos(Scene); });

			GetComponent<CardDeckComponent>().OnUnlockCard += PlayerProfileComponent_OnUnlockCard;

			gameplay.GetComponent<TroopsTypeComponent>().OnUnlockTroop += PlayerProfileComponent_OnUnlockTroop;

			// CheckUnlockPve runs once the card deck and troop unlock handlers are attached.
			CheckUnlockPve();

			//Remove old feed if too old
			if (LastActivityFeedCheck == DateTime.MinValue)
			{
				// On a first run the check time is set to the commander's clock, so older entries
				// do not count as new.
				LastActivityFeedCheck = Scene.Commander.TimeStamp;
			}

			RemoveOldActivityFeed();
				
			// ActivityFeed takes priority: its newest entry alone decides, and AttackActivityFeed
			// is consulted only when ActivityFeed is empty. For example, with ActivityFeed empty
			// and the last attack entry one hour after LastActivityFeedCheck, the result is true.
			bool hasNewActivities = ActivityFeed.Count > 0 ? ActivityFeed.Last().MomentOfAttack > LastActivityFeedCheck : (AttackActivityFeed.Count > 0 ? AttackActivityFeed.Last().MomentOfAttack > LastActivityFeedCheck : false);
			UpdateActivityFeedNotification(hasNewActivities);

			var achievements = GetComponent<AchievementComponent>();
			if (achievements != null)
			{
				achievements.OnAchievementMenuOpened += AchievementMenuOpened;
			}

			UpdateLeagueInfo();

			// Each tracker gets the scene through its own OnStart before it can register values,
			// as ClanComponent_OnRaidEnded does.
			foreach (var tracker in Trackers)
			{
				tracker.Value.OnStart(Scene);
			}
			if (profile != null)
			{
				profile.GameTime.OnSessionEnd += profile_OnSessionEnd;
			}
			
			// A pending reset reason shows a warning popup; the reason is cleared only by
			// AcknoledgeResetMessage, so the popup appears again on each start until then.
			if (!string.IsNullOrEmpty(ResetProfileReason) && hud != null)
			{
				var header = LocalizationManager.ResolveStringId("menu.GenericLabelWARNING");
				var messageBody = LocalizationManager.FormatString("menu.ResetGiftMessage", ResetProfileReason);
				var okCmd = "ON_PROFILE_RESET_ACK";
				// The variable is declared before the assignment so the delegate can capture it
				// and remove its own listener on the first ON_PROFILE_RESET_ACK.
				object popupListener = null;
				popupListener = hud.AddEventListener(okCmd, new Action<Dictionary<string, object>>(delegate(Dictionary<string, object> x)
				{
					hud.RemoveEventListener(popupListener);
				}));
				hud.DispatchEventOnError(new Tuple<string, string, string>(header, messageBody, okCmd));
			}

			// Get the price for a name change from DB
			Ixtarex.Engine.Database.Table nameChangeCostTable;
			// A missing table leaves NameChangePrice unchanged; only the first row is read, with
			// invariant culture so decimal and grouping marks do not depend on the device locale.
			if(Database.Tables.TryGetValue("NameChangeCost", out nameChangeCostTable))
			{
				var index = nameChangeCostTable.GetFieldIndex("NameChangeGemCost");
				NameChangePrice = Convert.ToInt32(nameChangeCostTable.Rows[0][index],CultureInfo.InvariantCulture);
			}

			// Get medal variables from DB
			Ixtarex.Engine.Database.Table medalVariablesTable;
			// All six medal limits come from the first row of the table; when the table is absent
			// the fields keep their previous values.
			if (Database.Tables.TryGetValue("MedalVariables", out medalVariablesTable))
			{
				MinimumNumberOfMedalsWon = Convert.ToInt32(medalVariablesTable.Rows[0][medalVariablesTable.GetFieldIndex("MinimumNumberOfMedalsWon")], CultureInfo.InvariantCulture);
				MinimumNumberOfMedalsLost = Convert.ToInt32(medalVariablesTable.Rows[0][medalVariablesTable.GetFieldIndex("MinimumNumberOfMedalsLost")], CultureInfo.InvariantCulture);
				MaximumNumberOfMedalsWon = Convert.ToInt32(medalVariablesTable.Rows[0][medalVariablesTable.GetFieldIndex("MaximumNumberOfMedalsWon")], CultureInfo.InvariantCulture);
				MaximumNumberOfMedalsLost = Convert.ToInt32(medalVariablesTable.Rows[0][medalVariablesTable.GetFieldIndex("MaximumNumberOfMedalsLost")], CultureInfo.InvariantCulture);
				MinimumNumberOfMedals = Convert.ToInt32(medalVariablesTable.Rows[0][medalVariablesTable.GetFieldIndex("MinimumNumberOfMedals")], CultureInfo.InvariantCulture);
				MaximumNumberOfMedals = Convert.ToInt32(medalVariablesTable.Rows[0][medalVariablesTable.GetFieldIndex("MaximumNumberOfMedals")], CultureInfo.InvariantCulture);
			}

			// Get neutral PvE parameters from DB
			Ixtarex.Engine.Database.Table neutralPVETable;
			// The hour spacing is read as a float and the other neutral PvE values as integers;
			// the respawn time comes from the PVENodeRespawn column.
			if (Database.Tables.TryGetValue("NeutralPVEParameters", out neutralPVETable))
			{
				NumberOfConcurrentNeutralPVE = Convert.ToInt32(neutralPVETable.Rows[0][neutralPVETable.GetFieldIndex("NumberOfConcurrentNeutralPVE")], CultureInfo.InvariantCulture);
				NumberOfHoursBetweenNewNeutralPVE = Convert.ToSingle(neutralPVETable.Rows[0][neutralPVETable.GetFieldIndex("NumberOfHoursBetweenNewNeutralPVE")], CultureInfo.InvariantCulture);
				NumberOfPreviousKeepLevelsToConsider	= Convert.ToInt32(neutralPVETable.Rows[0][neutralPVETable.GetFieldIndex("NumberOfPreviousKeepLevelsToConsider")], CultureInfo.InvariantCulture);
				NumberOfNextKeepLevelsToConsider	= Convert.ToInt32(neutralPVETable.Rows[0][neutralPVETable.GetFieldIndex("NumberOfNextKeepLevelsToConsider")], CultureInfo.InvariantCulture);
				NeutralPvERespawnTime = Convert.ToInt32(neutralPVETable.Rows[0][neutralPVETable.GetFieldIndex("PVENodeRespawn")], CultureInfo.InvariantCulture);
				
			}

			// The geolocator is enabled only after the loading menu finishes, and only in the
			// build phase with location turned on.
			if (phaseComponent.CurrentPhase == PhaseComponent.Phase.Build && IsLocationEnabled)
			{
				GameApplication.Instance.LoadingMenuFinished += GameApplication_LoadingMenuFinished;
			}

			// Developers use a matchmaking channel of at least 2 (0 becomes 2, 5 stays 5);
			// everyone else is forced to channel 0.
			if (IsDeveloper)
			{
				MatchmakingChannel = GameMath.Max(2,MatchmakingChannel);
			}
			else
			{
				MatchmakingChannel = 0;
			}

			// Joker card use counts start empty for every scene start.
			JokerCardTypeUsedThisBattle = new Dictionary<string, int>();

			// The pending flag is cleared before the section exit, so it is handled once; any
			// build mission other than Build exits the Vanguard section.
			if (profile.PendingPointcut)
			{
				profile.PendingPointcut = false;
				if (phaseComponent.CurrentPhase == PhaseComponent.Phase.Build)
				{
					if (phaseComponent.CurrentMissionType == PhaseComponent.MissionType.Build)
					{
						Scene.CRM.ExitSection("BuildPhase");
					}
					else
					{
						Scene.CRM.ExitSection("VanguardBuildPhase");
					}
				}
			}

			var clanComponent = GetComponent<ClanComponent>();
			// Each raid end counts one completed guild raid through the tracker.
			clanComponent.ClanRaidManager.OnRaidEnded += ClanComponent_OnRaidEnded;

		}

		private void ClanComponent_OnRaidEnded(object sender, ClanComponent.RaidManager.RaidEndedArgs args)
		{
			GetTracker(TrackerId.GuildRaidsCompleted).Register(1);
		}

		private void GameApplication_LoadingMenuFinished(object sender, Dictionary<int, TimeSpan> args)
		{
			Scene.CRM.EnableGeolocator();
		}

		private string NativeGetPlayerId()
		{
			// The player id is the second colon-separated part of the credential: "a:42:b" gives
			// "42"; a credential without a colon gives an empty string.
			var credential = Credential.Split(':');
			if(credential.Length > 1)
			{
				return credential[1];
			}
			else
			{
				return "";
			}
		}
		#region RPCs

		[RPC]
		public bool EnableNotificationGroup(string id, bool action)
		{
			// A false result from Command leaves the disabled list untouched.
			if(!this.Command("EnableNotificationGroup", id, action))
			{
				return false;
			}
			else
			{
				// Enabling removes the id from the disabled list; disabling adds it only if
				// absent, so the list holds no duplicates.
				if(action)
				{
					DisabledNotificationGroups.Remove(id);
				}
				else
				{
					if(!DisabledNotificationGroups.Contains(id))
					{
						DisabledNotificationGroups.Add(id);
					}
				}
				return true;
			}
		}

		public bool IsNotificationGroupEnabled(string id)
		{
			// Ids never disabled count as enabled, so unknown groups report true.
			return !DisabledNotificationGroups.Contains(id);
		}

		private void NativeEnableNotificationGroup(string id, bool action)
		{
			EnableNotificationGroup(id, action);
		}

		private bool NativeIsNotificationGroupEnabled(string id)
		{
			return IsNotificationGroupEnabled(id);
		}

		private void Scene_LoadedScene(object sender, EventArgs e)
		{
			var phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();

			// Outside the build phase the IAP menu is not refreshed after a scene load.
			if (phaseComponent.CurrentPhase == PhaseComponent.Phase.Build)
			{
				if (hud != null)
					hud.DispatchEvent("REFRESH_IAPMENU");
			}
		}

		private void NativeExitBuildPhase()
		{
			var phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
			// Only Build and VanguardBuild missions map to a CRM section; any other mission type
			// in the build phase does nothing. NativeEnterBuildPhase mirrors this with the enter
			// command.
			if( phaseComponent.CurrentPhase == PhaseComponent.Phase.Build)
			{
				if(phaseComponent.CurrentMissionType == PhaseComponent.MissionType.Build)
				{
					Scene.CRM.ExitSectionCommand("BuildPhase");
				}
				else if(phaseComponent.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
				{
					Scene.CRM.ExitSectionCommand("VanguardBuildPhase");
				}
			}
		}
		private void NativeEnterBuildPhase()
		{
			var phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
			if( phaseComponent.CurrentPhase == PhaseComponent.Phase.Build)
			{
				if(phaseComponent.CurrentMissionType == PhaseComponent.MissionType.Build)
				{
					Scene.CRM.EnterSectionCommand("BuildPhase");
				}
				else if(phaseComponent.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
				{
					Scene.CRM.EnterSectionCommand("VanguardBuildPhase");
				}
			}
		}

		private void CrossPromo_OnMatchedList(List<int> matchedApps, bool conditions)
		{
			var lastSession = Sessions.LastOrDefault();
			// Both branches need conditions to be true. With a previous session, its end must be
			// at most 48 hours before the commander's time (30 hours passes, 50 fails unless this
			// is a first launch); with no session at all the list is processed as a first launch.
			if (lastSession != null && conditions
				&& ((Scene.Commander.TimeStamp - lastSession.EndTime).TotalHours <= 48.0
				|| BITrackingManager.IsInFirstLaunch())
				|| lastSession == null && conditions)
			{
				ProcessMatchedList(matchedApps, lastSession == null);
			}
		}

		[RPC]
		bool ProcessMatchedList(List<int> matchedApps, bool isFirstLaunch)
		{
			if(!this.Command("ProcessMatchedList", matchedApps, isFirstLaunch))
			{
				return false;
			}
			else
			{
				foreach (var matchedApp in matchedApps)
				{
					// Find returns default(int), 0, when the app is not in the gifted list, so
					// only apps not gifted before are queued.
					if(GiftedAppsEnhancedGame.Find(x=>x == matchedApp) == default(int))
					{
						PendingAppsToGift.Add(matchedApp);
					}
				}

				// Outside a first launch the gift waits for the CRM mission "EnhancedGame_Gift" to
				// finish, which CRM_OnPointCutActionTriggered turns into
				// SetGiftedAppsEnhancedGame; on a first launch the pending apps are marked gifted
				// at once.
				if(PendingAppsToGift.Count > 0 && !isFirstLaunch)
				{
					Scene.CRM.MissionFinish(true, "EnhancedGame_Gift");
				}
				else if (PendingAppsToGift.Count > 0 && isFirstLaunch)
				{
					GiftedAppsEnhancedGame.AddRange(PendingAppsToGift);
					PendingAppsToGift.Clear();
				}
				return true;
			}
		}

		void CRM_OnPointCutActionTriggered(List<PointCutAction> actions, string location, string jsonValue)
		{
			// The JSON payload is parsed for every point cut, although only the finish_mission
			// location with the gift mission leads to an action.
			JsonValue json = JsonValue.FromJSONString(jsonValue);

			if(location == "finish_mission" && json["mission"].AsString() == "EnhancedGame_Gift")
			{
				SetGiftedAppsEnhancedGame();
			}
		}
		
		[RPC]
		bool SetGiftedAppsEnhancedGame()
		{
			if(!this.Command("SetGiftedAppsEnhancedGame"))
			{
				return false;
			}
			else
			{
				// Pending apps are moved across, so a later finish of the mission gifts nothing
				// twice.
				GiftedAppsEnhancedGame.AddRange(PendingAppsToGift);
				PendingAppsToGift.Clear();
				return true;
			}
		}

		[RPC]
		bool AcknoledgeResetMessage()
		{
			if(!this.Command("AcknoledgeResetMessage"))
			{
				return false;
			}
			else
			{
				// Clearing the reason stops the reset popup from being shown on later starts.
				ResetProfileReason = null;
				return true;
			}
		}

		[RPC]
		bool SetupTLE(string language)
		{
			if(!this.Command("SetupTLE", language))
			{
				return false;
			}
			else
			{
				// The language is saved to the profile right away with SaveProfile, so
				// time-limited events use it on the next load.
				Language = language;
				profile.SaveProfile(false, false);
				return true;
			}
		}

		void OnLanguageChanged(string language)
		{
			SetupTLE(language);
		}

		void Synchronization_ClientReconnectingAfterServerError(object sender, RoomClient client)
		{
			// The flag makes this handler act only once; a PvP duel keeps running instead of
			// switching to build mode.
			if (!isReconnectingAfterServerError)
			{
				if (!Scene.GetGameplay().GetComponent<AttackPhaseComponent>().IsPVPDuel) EnterBuildModeImmediately();			
				isReconnectingAfterServerError = true;
			}
		}

		void Synchronization_ClientReconnecting(object sender, RoomClient client)
		{
			// when the client reconnects at the moment we close a session, we're sending the
			// close session order to the server for it to record the
			// close session in the timeline of multiplayer server
			if (Scene.Synchronization.IsServer)
			{
				if (profile.SessionClosedAfterDisconnect)
				{
					// The session closed by the disconnect is removed and a new session is started
					// from its start time, so the time before the disconnect joins the resumed
					// session.
					profile.SessionClosedAfterDisconnect = false;
					var lastSession = Sessions.Last();
					Sessions.RemoveAt(Sessions.Count-1);
					profile.GameTime.StartSession(Scene, lastSession.StartTime);
					// The closed session's start and end and the new session's start are kept,
					// then sent in a SyncCloseSession RPC so the multiplayer server timeline
					// records the close.
					temporarySession = new TemporarySession(
						lastSession.StartTime, lastSession.EndTime,
						profile.GameTime.CurrentSession.StartTime);
					var p = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
					p.BitStream.Write(new RPC("SyncCloseSession", profile,
						temporarySession.SessionStart, temporarySession.SessionEnd, temporarySession.CurrentSessionStart));
					Scene.Synchronization.SendPacket(p);
				}
			}
		}
	 	#endregion

		/// <summary>
		/// A kingdom pack boosts the keep to the level of the CRM's "KingdomBoost_N" bundle, so the
		/// menu offers one while the keep is below that level and no boost is running.
		/// </summary>
		bool NativeCanPurchaseKingdomPack(string packId)
		{
			var kingdomBoost = Scene.GetGameplay().GetComponent<KingdomBoostComponent>();
			// All three must hold: a KingdomBoostComponent exists, no boost is running, and the
			// keep is below the boost's keep level; packId plays no part in the result.
			return kingdomBoost != null && !KingdomBoostComponent.IsBoostingKingdom(Scene) && KeepLevel < kingdomBoost.KingdomBoostKeepLevel;
		}

		/// <summary>
		/// One entry per chapter with its name ids and the stars won on its missions.
		/// </summary>
		object NativeGetSinglePlayerData()
		{
			var chapters = new List<object>();
			if (singlePlayerMaps != null)
			{
				for (int i = 0; i < singlePlayerMaps.Chapters.Count; i++)
				{
					var chapter = singlePlayerMaps.Chapters[i];
					// "id" is the list index, while stars are gathered by ChapterNumber; a chapter
					// whose maps have 3, 2 and 0 stars reports 5.
					chapters.Add(new Dictionary<string, object>()
					{
						{ "id", i },
						{ "name", chapter.ChapterNameId },
						{ "title", chapter.ChapterTitleId },
						{ "stars", singlePlayerMaps.GetAllMapsByChapter(chapter.ChapterNumber).Sum(x => GetStarsCountForMission(x.MapFile)) },
					});
				}
			}
			return new Dictionary<string, object>() { { "chapterData", chapters } };
		}

		object NativeGetMPMapData()
		{
			// The leaderboard name is always taken from the active season.
			return new Dictionary<string, object>()
			{
				{ "medals", NumMedals },
				{ "leaderboardName", NativeGetGlobalLeaderboardName(true) },
			};
		}

		string NativeGetLocalLeaderboardName()
		{
			// The local name is the same value as the global name for the active season.
			return NativeGetGlobalLeaderboardName(true);
		}

		/// <summary>
		/// The leaderboard of the guild season, the running one or the last finished; "" when there is none.
		/// </summary>
		string NativeGetGlobalLeaderboardName(bool activeSeason)
		{
			ClanComponent clan = GetComponent<ClanComponent>();
			// A missing clan, season or season event each lead to an empty string instead of an
			// error.
			ClanComponent.SeasonStatus season = clan == null ? null : (activeSeason ? clan.ActiveSeason : clan.PreviousSeason);
			GuildSeason guildSeason = season != null ? season.GetEvent(Scene) : null;
			return guildSeason != null ? guildSeason.LeaderboardId : "";
		}

		string NativeGetNoSeasonMsg()
		{
			return LocalizationManager.ResolveStringId("menu.NoSeasonMsg");
		}
	}
}
