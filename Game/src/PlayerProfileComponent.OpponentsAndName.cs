/*
 * Handles the profile's teardown, its world-map opponents, first-time menu notifications, player
 * naming, rating flags, cheat resource commands and identity values. Methods marked RPC pass
 * through a gate first: this.Command, this.RPC or the cheat command. When the gate returns false
 * they return false and change nothing. Opponents arrive as JSON through SetOpponents and
 * SetOpponentsWaitingList. ReplaceOldActiveOpponentByOpponentFromWaitingList then swaps one active
 * opponent with the head of the waiting list and pushes the new map node to the HUD. A rename
 * starts at NativeFilterString, returns through the profanity verified event and ends in
 * SetPlayerName, which charges and reports its result code to the HUD.
 */
namespace Game
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;

	using Ixtarex.Engine;
	using Ixtarex.Util;
	using Ixtarex.Logs;
	using Ixtarex.Sequences;

	using JsonFx.Json;

	partial class PlayerProfileComponent : PropertyTableComponent
	{
		/// <summary>
		/// HUD native function names for this profile. OnStop removes the override for each of
		/// these names when in build phase or when this profile is not an opponent.
		/// </summary>
		static readonly string[] nativeFunctionOverrides = new string[]
		{
			"NativeCanPurchaseKingdomPack",
			"NativeGetSinglePlayerData",
			"NativeGetSPMapData",
			"NativeGetPVELootInfo",
			"NativeStartMission",
			"NativeStartMissionType",
			"NativeGetTLETimer",
			"NativeStartTleMission",
			"NativeAttackPlayer",
			"NativeAttackNeutralPVE",
			"NativeVisitPlayer",
			"NativeStartLivePVP",
			"NativeGetPlayerStats",
			"NativeEnterBuildMode",
			"NativeExitScoutingMode",
			"NativeSetPortraitLocation",
			"NativeGetMPMapData",
			"NativeGetLocalLeaderboardName",
			"NativeGetGlobalLeaderboardName",
			"NativeConfirmAttackFunded",
			"NativeConfirmPVEAttackFunded",
			"NativeEnableBattlePrep",
			"NativeGetChallenge",
			"NativeHasChallenge",
			"NativeStartChallenge",
			"NativeRetryChallenge",
			"NativeGetActivityFeed",
			"NativeGetActivityById",
			"NativeClaimActivityReward",
			"NativeActivityReplay",
			"NativeActivityRevenge",
			"NativePlayerWillRate",
			"NativeNeverRate",
			"NativeCanOpenMenu",
			"NativeGetNoSeasonMsg",
			"NativeGetPlayerNameInfo",
			"NativeFilterString",
			"NativeFindNewOpponent",
			"NativeGetLivePvPWinningStreak",
			"NativeEnterBuildPhase",
			"NativeExitBuildPhase"
		};

		/// <summary>
		/// Detaches this component's handlers from the scene, application, HUD and sibling
		/// components so that a stopped component stops receiving their callbacks.
		/// </summary>
		public override void OnStop()
		{
			HUDComponent gameplayHud = Scene.GetGameplay().GetComponent<HUDComponent>();
			// The offline listener is removed only when both it and the gameplay HUD exist.
			// Nulling it afterwards means a second stop skips the removal.
			if (goOfflineListener != null && gameplayHud != null)
			{
				gameplayHud.RemoveEventListener(goOfflineListener);
				goOfflineListener = null;
			}

			Scene.LoadedScene -= Scene_LoadedScene;
			Scene.CrossPromo.OnMatchedList -= CrossPromo_OnMatchedList;
			Scene.CRM.OnPointCutActionTriggered -= CRM_OnPointCutActionTriggered;
			Scene.CRM.OnIAPBuyEvent -= CRM_OnIAPBuyEvent;
			OnOldBattleTrackingInfosCleared -= PlayerProfileComponent_OnOldBattleTrackingInfosCleared;
			GameApplication.Instance.EnterForeground -= OnResumeGame;
			LocalizationManager.OnLanguageChanged -= OnLanguageChanged;
			Scene.TimeLimitedEvents.OnReceiveEvents -= TimeLimitedEvents_OnReceiveEvents;
			XPChanged -= PlayerProfileComponent_XPChanged;
			Scene.RoomClient.ConnectionStateWillChange -= RoomClient_ConnectionStateWillChange;
			Scene.Synchronization.ClientReconnecting -= Synchronization_ClientReconnecting;
			Scene.Synchronization.ClientReconnectingAfterServerError -= Synchronization_ClientReconnectingAfterServerError;

			// A new delegate is built for each removal. In .NET, delegates over the same method
			// and target compare equal, so the new instance can stand for the one that was added.
			Scene.RemoveHandler<ProfanityComponent.ProfanityArgs>(ProfanityComponent.OnStringVerifiedEvent, new RoutedEventHandler<ProfanityComponent.ProfanityArgs>(ProfanityComponent_OnStringVerifiedEvent));
			Scene.RemoveHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(BuildingUpgradeComponent.UpgradeConfirmedEvent, new RoutedEventHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(BuildingUpgradeComponent_AnyUpgradeConfirmed));
			Scene.RemoveHandler<MultiUpgradeManagerComponent.UpgradeConfirmedEventArgs>(MultiUpgradeManagerComponent.UpgradeConfirmedEvent, new RoutedEventHandler<MultiUpgradeManagerComponent.UpgradeConfirmedEventArgs>(MultiUpgraderComponent_AnyUpgradeConfirmed));
			Scene.RemoveHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, new RoutedEventHandler<UpgradeCompletedEventArgs>(UpgradeComponent_AnyUpgradeCompleted));
			Scene.RemoveHandler<RoutedEventArgs>(Goblin.OnSendGoblinOnMission, new RoutedEventHandler<RoutedEventArgs>(Goblin_OnSendGoblinOnMission));

			if (hud != null)
			{
				hud.LevelUpPanelClosed -= HUDComponent_LevelUpPanelClosed;

				PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
				// Build phase, or a profile that is not an opponent, drops every listed override.
				// An opponent in attack phase instead gets NativeRestartReplay bound. Any other
				// phase leaves the HUD overrides as they are.
				if (phase.CurrentPhase == PhaseComponent.Phase.Build || !IsOpponent())
				{
					foreach (string functionName in nativeFunctionOverrides)
					{
						hud.RemoveNativeFunctionOverride(functionName);
					}
				}
				else if (phase.CurrentPhase == PhaseComponent.Phase.Attack)
				{
					hud.OverrideNativeFunction("NativeRestartReplay", new Action(NativeRestartReplay), true, false);
				}

				hud.RemoveEventListener(new Action<object>(AchievementMenuClosed));
				hud.RemoveEventListener(new Action<object>(MapViewOpened));
				hud.RemoveEventListener(new Action<Dictionary<string, object>>(OnWorldMapClosed));
			}

			AchievementComponent achievements = GetComponent<AchievementComponent>();
			if (achievements != null)
			{
				achievements.OnAchievementMenuOpened -= AchievementMenuOpened;
			}

			if (profile != null)
			{
				profile.GameTime.OnSessionEnd -= profile_OnSessionEnd;
			}

			GameApplication.Instance.LoadingMenuFinished -= GameApplication_LoadingMenuFinished;
			// Unlike the achievement lookup above, the card deck, troop type and clan lookups are
			// not null-checked. They must exist at stop time, or a NullReferenceException is
			// thrown.
			GetComponent<CardDeckComponent>().OnUnlockCard -= PlayerProfileComponent_OnUnlockCard;
			Scene.GetGameplay().GetComponent<TroopsTypeComponent>().OnUnlockTroop -= PlayerProfileComponent_OnUnlockTroop;
			AdsComponent.OnVideoAdsButtonUpdatedEvent -= AdsComponent_DefeatTimerUpdate;

			ClanComponent clan = GetComponent<ClanComponent>();
			clan.ClanRaidManager.OnRaidEnded -= ClanComponent_OnRaidEnded;
		}

		[RPC]
		public bool SetLastAmountSpentCommand(int tier)
		{
			// Only after the command gate accepts is the tier stored as LastAmountSpent.
			if (!this.Command("SetLastAmountSpentCommand", tier))
			{
				return false;
			}

			LastAmountSpent = tier;
			return true;
		}

		//-----------------------------------
		// Events
		//-----------------------------------
		void AchievementMenuOpened(object sender, EventArgs e)
		{
			// The flag is set before the event is raised, so a handler that reopens the menu
			// during the callback does not raise the first-time event again.
			if (TriggeredQuestMenuOpenedFirstTime == false)
			{
				SetTriggeredQuestMenuOpenedFirstTime(true);

				if (OnQuestMenuOpenedFirstTime != null)
				{
					OnQuestMenuOpenedFirstTime(this, EventArgs.Empty);
				}
			}
		}

		void AchievementMenuClosed(object obj)
		{
			// Same once-only pattern as the open handler: set the flag first, then notify any
			// subscribers.
			if (TriggeredQuestMenuClosedFirstTime == false)
			{
				SetTriggeredQuestMenuClosedFirstTime(true);

				if (OnQuestMenuClosedFirstTime != null)
				{
					OnQuestMenuClosedFirstTime(this, EventArgs.Empty);
				}
			}
		}

		void MapViewOpened(object obj)
		{
			// Raised at most once while the persisted flag stays true; the setter runs before
			// notification.
			if (TriggeredMapViewOpenedFirstTime == false)
			{
				SetTriggeredMapViewOpenedFirstTime(true);

				if (OnMapViewOpenedFirstTime != null)
				{
					OnMapViewOpenedFirstTime(this, EventArgs.Empty);
				}
			}
		}

		void MapViewClosed(object obj)
		{
			if (TriggeredMapViewClosedFirstTime == false)
			{
				SetTriggeredMapViewClosedFirstTime(true);

				if (OnMapViewClosedFirstTime != null)
				{
					OnMapViewClosedFirstTime(this, EventArgs.Empty);
				}
			}
		}

		public void OnCardDeckOpened()
		{
			// The card deck open and close methods share the once-only flag pattern, using the
			// card keeper flags.
			if (TriggeredCardKeeperOpenedFirstTime == false)
			{
				SetTriggeredCardKeeperOpenedFirstTime(true);

				if (OnCardKeeperOpenedFirstTime != null)
				{
					OnCardKeeperOpenedFirstTime(this, EventArgs.Empty);
				}
			}
		}

		public void OnCardDeckClosed()
		{
			if (TriggeredCardKeeperClosedFirstTime == false)
			{
				SetTriggeredCardKeeperClosedFirstTime(true);

				if (OnCardKeeperClosedFirstTime != null)
				{
					OnCardKeeperClosedFirstTime(this, EventArgs.Empty);
				}
			}
		}

		public void CardCrafterOpened()
		{
			// Unlike the handlers above, this has no flag and raises on every call.
			if (OnCardCrafterOpened != null)
			{
				OnCardCrafterOpened(this, EventArgs.Empty);
			}
		}
		//-----------------------------------
		// World map
		//-----------------------------------
		[RPC]
		public void SetOpponents(string opponentsJson)
		{
			// Empty JSON, or JSON that is not an array of objects (the as cast yields null),
			// leaves the array null. Opponents then becomes an empty list.
			Dictionary<string, object>[] opponentsDictionary = null;
			if (!string.IsNullOrEmpty(opponentsJson))
				opponentsDictionary = JsonReader.Deserialize(opponentsJson) as Dictionary<string, object>[];
			List<Opponent> newOpponentsList = new List<Opponent>();
			if (opponentsDictionary != null)
			{
				foreach (var opponentInfo in opponentsDictionary)
				{
					// A fresh opponent expires one day after the command timestamp. If the
					// previous list held the same credential, its attempts, loot, position, expiry
					// and destroyed state carry over, so a refresh does not reset progress on a
					// known opponent.
					Opponent newOpponent = new Opponent(opponentInfo, Scene.Commander.TimeStamp + OpponentExpirationDelay());
                    // The lookup reads the previous Opponents list, which is replaced only after
                    // the loop finishes.
                    Opponent oldOpponent = Opponents.FirstOrDefault(o => o.Credential == newOpponent.Credential);
					if (oldOpponent != null)
					{
						newOpponent.Attempts = oldOpponent.Attempts;
						newOpponent.LootableResources = oldOpponent.LootableResources;
						newOpponent.Position = oldOpponent.Position;
						newOpponent.ExpirationDate = oldOpponent.ExpirationDate;
						newOpponent.DestroyedExpirationDate = oldOpponent.DestroyedExpirationDate;
						newOpponent.HasJustBeenDestroyed = oldOpponent.HasJustBeenDestroyed;
					}
					newOpponentsList.Add(newOpponent);			
				}
			}
			Opponents = newOpponentsList;

			// re-compute occupied positions
			foreach(Opponent opponent in Opponents)
			{
				// -1 marks an opponent without a map slot, either new or carried over unplaced.
				// Each one gets a random free position.
				if(opponent.Position == -1)
				{
					opponent.Position = GetRandomFreeWorldMapPosition(false);
				}
			}
		}

		[RPC]
		public void SetOpponentsWaitingList(string opponentsJson)
		{
			Dictionary<string, object>[] opponentsDictionary = null;
			if (!string.IsNullOrEmpty(opponentsJson))
				opponentsDictionary = JsonReader.Deserialize(opponentsJson) as Dictionary<string, object>[];
			List<Opponent> newOpponentsList = new List<Opponent>();
			if (opponentsDictionary != null)
			{
				foreach (var opponentInfo in opponentsDictionary)
				{
					// Waiting entries get the current timestamp as expiry, with no delay.
					// Promotion later resets it to one day from the promotion time.
					Opponent newOpponent = new Opponent(opponentInfo, Scene.Commander.TimeStamp);
					newOpponentsList.Add(newOpponent);		
				}
			}
            OpponentsWaitingList = newOpponentsList;

			// Removing any appearance of existing in-game opponents
			foreach (Opponent opponent in Opponents)
			{
				List<Opponent> opponentToErase = OpponentsWaitingList.FindAll(
					delegate (Opponent o)
					{
						return o.Credential == opponent.Credential;
					}
				);
				foreach (Opponent op in opponentToErase)
				{
					OpponentsWaitingList.Remove(op);
				}
			}
		}

		/// <summary>
		/// Sends a REFRESH_MAP_NODE event describing the new opponent. The attack cost button uses
		/// the first cost entry, or a default CurrencyAmount when the cost list is empty. Without a
		/// HUD it does nothing.
		/// </summary>
		private void NotifyFlash_ReplaceOpponent(Opponent newOpponent, int arrayPosition)
		{
			if (newOpponent == null || hud == null)
				return;
			List<CurrencyAmount> cost = GetAttackCost() ;

			hud.DispatchEvent("REFRESH_MAP_NODE", new
			{
				arrayId = arrayPosition,
				info = new
				{
					v = true,
					credential = newOpponent.Credential,
					n = newOpponent.Name,
					p = newOpponent.Position,
					l = newOpponent.PlayerLevel,
					m = newOpponent.Medals,
					t = "Enemy Player",
					u = new List<object>(),
					loot = newOpponent.LootableResources,
					vic = currencyManager.CurrencyToFlashButton(cost.Count > 0 ? cost[0] : new CurrencyAmount(), GameObject),
					iv = false
				}
			});
		}

		/// <summary>
		/// Fixed lifetime of one day for an active opponent, counted from when it is set or
		/// promoted.
		/// </summary>
		TimeSpan OpponentExpirationDelay()
		{
			return TimeSpan.FromDays(1);
		}

		[RPC]
		public bool ReplaceOldActiveOpponentByOpponentFromWaitingList(string oldOpponentCredential)
		{
			Opponent newOpponent = null;
            Opponent oldOpponent = null;

			// The waiting-list head and the matching active opponent are looked up before the
			// gate. If the gate rejects the call, both are discarded and nothing changes.
			if (OpponentsWaitingList != null && OpponentsWaitingList.Count > 0)
			{
				newOpponent = OpponentsWaitingList.First();
				oldOpponent = Opponents.FirstOrDefault(m => m.Credential == oldOpponentCredential);
			}

			if (!this.Command("ReplaceOldActiveOpponentByOpponentFromWaitingList", oldOpponentCredential))
			{
				return false;
			}
			// With an empty waiting list there is nothing to swap. A refresh is requested on the
			// player's own profile and the call still reports success.
			if (newOpponent==null)
			{
				Scene.GetPlayer().GetComponent<PlayerProfileComponent>().RefreshOpponentsWaitingList();
				return true;
			}

			// A credential no longer among the active opponents (the list was refreshed since)
			// has no slot to give, so nothing is replaced.
			if (oldOpponent == null)
			{
				return true;
			}

			// LastInWaitingList marks the tail at the start of a cycle. For example, with waiting
			// [A, B, C] the first swap marks C, and each swap appends the replaced opponent behind
			// it. When C reaches the head, the marker is cleared and a refresh is requested, while
			// C is still promoted.
			if (LastInWaitingList == null)
			{
				LastInWaitingList = OpponentsWaitingList.Last();
			}
			else if (LastInWaitingList.Credential == newOpponent.Credential)
			{
				LastInWaitingList = null;
				Scene.GetPlayer().GetComponent<PlayerProfileComponent>().RefreshOpponentsWaitingList();
			}

			// The new opponent takes over the old map slot, and its one-day expiry starts now.
			newOpponent.Position = oldOpponent.Position;
			newOpponent.ExpirationDate = Scene.Commander.TimeStamp + OpponentExpirationDelay();

			// Scans the first MaxPVPOpponents slots, skipping unnamed ones, and replaces the slot
			// holding the same instance as oldOpponent. Opponents must have at least that many
			// entries, or the indexer throws.
			int maxPVPOpponents = MaxPVPOpponents;
			for (int i = 0; i < maxPVPOpponents; i++)
            {
                Opponent op = Opponents[i];
                if (!string.IsNullOrEmpty(op.Name))
				{
					if (op == oldOpponent)
					{
                        Opponents[i] = newOpponent;
						break;
					}
				}
			}
			// The promoted opponent leaves the waiting list and the replaced one goes to its tail
			// unless already present, so it becomes the last candidate.
			OpponentsWaitingList.Remove(newOpponent);
			if (!OpponentsWaitingList.Contains(oldOpponent))
			{
				OpponentsWaitingList.Add(oldOpponent);
			}
			// The map position doubles as the HUD array id for the node being refreshed.
			NotifyFlash_ReplaceOpponent(newOpponent, newOpponent.Position);
			return true;
		}

		//-----------------------------------
		// Savegame
		//-----------------------------------
		[RPC]
		public bool ResetProfile()
		{
			// Gated by this.RPC rather than this.Command. On the client, level 0 is then reloaded.
			if (!this.RPC("ResetProfile"))
			{
				return false;
			}

			// Reload to account for everything that purposefully skipped serialization
			if (Scene.Synchronization.IsClient)
			{
				Scene.LoadLevelFromIndex(0, false, false);
			}
			
			return true;
		}

		//-----------------------------------
		// Recursive Commands
		//-----------------------------------
		[RPC]
		public bool NativePlayerWillRate(bool isRating)
		{
			// Exposed to the HUD through the override list; it records whether the player is
			// currently rating.
			if (!this.Command("NativePlayerWillRate", isRating))
			{
				return false;
			}

			GameRating.IsRating = isRating;
			return true;
		}

		[RPC]
		bool DisableRatingCommand()
		{
			if (!this.Command("DisableRatingCommand"))
			{
				return false;
			}

			GameRating.Enabled = false;
			return true;
		}

		public void NativeNeverRate()
		{
			// Routes through the gated DisableRatingCommand; its boolean result is discarded.
			DisableRatingCommand();
		}

		//-----------------------------------
		// World map menu lock
		//-----------------------------------

		bool NativeCanOpenMenu()
		{
			// Returns false while world map menus are blocked.
			return !blockWorldMapMenusOpening;
		}

		//-----------------------------------
		// App foreground / background
		//-----------------------------------

		public void OnResumeGame(bool isEnterForeground)
		{
			// Only records whether a resume should be handled: true unless an attack is in
			// progress. The foreground flag itself is ignored.
			shouldCallOnResumeGame = !Scene.GetGlobalComponent<PhaseComponent>().IsAttacking;
		}

		[RPC]
		public bool OnResumeGameCmd()
		{
			if (!this.Command("OnResumeGameCmd"))
			{
				return false;
			}

			// Runs the rating resume logic only after the command gate accepts.
			GameRating._OnResumeGame();

			return true;
		}

		//-----------------------------------
		// Cheat UI stuff
		//-----------------------------------
		[RPC]
		public bool CheatGiveGems(int count)
		{
			// Cheats use the cheat command gate instead of this.Command.
			if (!ComponentExtentionsCheat.CheatCommand(this, "CheatGiveGems", count))
			{
				return false;
			}

			AddGems(count);
			return true;
		}
		
		[RPC]
		public bool CheatFillResources()
		{
			if (!ComponentExtentionsCheat.CheatCommand(this, "CheatFillResources"))
			{
				return false;
			}

			ResourcesComponent resourceComp = Scene.GetGameplay().GetComponent<ResourcesComponent>();
			// Indexes 0 to 3 are cast to ResourceType and also used to index Resources. Each of
			// these four is topped up by its AvailableCapacity.
			for (int i = 0; i <= 3; i++)
				resourceComp.AddResources((ResourcesComponent.ResourceType)i, resourceComp.Resources[i].AvailableCapacity);

			return true;
		}
		
		[RPC]
		public bool CheatSetResourcesTo1()
		{
			if (!ComponentExtentionsCheat.CheatCommand(this, "CheatSetResourcesTo1"))
			{
				return false;
			}

			ResourcesComponent resourceComp = Scene.GetGameplay().GetComponent<ResourcesComponent>();
			// Resets each of the same four resource types to exactly 1.
			for (int i = 0; i <= 3; i++)
				resourceComp.ResetRessource((ResourcesComponent.ResourceType)i, 1);

			return true;
		}
		
		[RPC]
		public bool CheatFillProductionBuildings()
		{
			if (!ComponentExtentionsCheat.CheatCommand(this, "CheatFillProductionBuildings"))
			{
				return false;
			}

			// Sets every ResourceProductionComponent found under the scene root to its full
			// capacity.
			IEnumerable<ResourceProductionComponent> prodBuildings = Scene.Root.AllComponents.OfType<ResourceProductionComponent>();
			foreach (ResourceProductionComponent resProd in prodBuildings)
			{
				resProd.Quantity = resProd.Capacity;
			}
			
			return true;
		}

		//-----------------------------------
		// Name stuff
		//-----------------------------------
		public string PlayerName
		{
			get
			{
				return playerName;
			}
			// The private setter is used by SetPlayerName after validation and payment succeed.
			private set
			{
				playerName = value;
			}
		}
        /// <summary>
        /// Count of renames that cost no gems. SetPlayerName decrements it only when replacing an
        /// existing name.
        /// </summary>
        public int NumberOfFreeNameChangeAvailable
		{
			get
			{
				return numberOfFreeNameChangeAvailable;
			}
			set
			{
				numberOfFreeNameChangeAvailable = value;
			}
		}

		public int NameChangePrice
		{
			get
			{
				return nameChangePrice;
			}
			set
			{
				nameChangePrice = value;
			}
		}

		/// <summary>
		/// Wraps onPlayerNameSet, which SetPlayerName raises before storing the new name.
		/// </summary>
		public event EventHandler<PlayerNameSetArgs> OnPlayerNameSet
		{
			add
			{
				onPlayerNameSet += value;
			}
			remove
			{
				onPlayerNameSet -= value;
			}
		}

		Dictionary<string, object> NativeGetPlayerNameInfo()
        {
			// Name fallback chain: the stored name, then the social display name, then the
			// localized default. The result is cut to 16 characters, so a 20-character social name
			// shows only its first 16.
			Dictionary<string, object> result = new Dictionary<string, object>();
			string potentialName = PlayerName;
			if (string.IsNullOrEmpty(potentialName))
			{
                potentialName = Scene.Social.GetSocialDisplayName();
                if (string.IsNullOrEmpty(potentialName))
                    potentialName = LocalizationManager.ResolveStringId("menu.EnterNameDefault");
			}
			
			if(potentialName.Length > 16)
			{
				potentialName = potentialName.Substring(0, 16);	
			}
			result[ "name" ] = potentialName;

            string changes = NumberOfFreeNameChangeAvailable.ToString();
            // A zero free-change count is shown in red, and only then is a gem price entry added.
            // instantPurchase is true when current gems cover the price.
            if (NumberOfFreeNameChangeAvailable==0)
            {
                changes = "<font color='#FD0D0D'>" + changes + "</font>";
            }
            result[ "currentFreeChanges" ] = LocalizationManager.FormatString( "menu.FreeName", changes );
            result[ "changePrice" ] = LocalizationManager.FormatString( "menu.NextNameCost", "<img src='swc.html.Gems'style='vertical-align:middle;' height='" + hud.HoveringTextIconSize.X + "' width='" + hud.HoveringTextIconSize.Y + "'/>" + LocalizationManager.FormatNumber( NameChangePrice) );
            if (NumberOfFreeNameChangeAvailable == 0)
                result[ "price" ] = new  {currency = "gem", value = NameChangePrice, instantPurchase = Gems >= NameChangePrice };

            return result;
        }

		bool NativeFindNewOpponent(string oldOpponentCredential)
		{
			// Always reports true, whatever the replacement returns.
			ReplaceOldActiveOpponentByOpponentFromWaitingList(oldOpponentCredential);
			return true;
		}

		bool NativeFilterString(string playerName, string callbackId, bool hardFilter)
		{
			// Without a profanity component no verification starts, so no verified event follows
			// for this callback id.
			ProfanityComponent filter = Scene.GetGlobalComponent<ProfanityComponent>();
			if (filter != null)
			{
				filter.VerifyString(playerName, callbackId, hardFilter);
			}

			return true;
		}
		private void ProfanityComponent_OnStringVerifiedEvent(object sender, ProfanityComponent.ProfanityArgs e)
		{
			// The id "playerName" feeds SetPlayerName, which counts the name as valid only if
			// filtering left it unchanged. Any other id goes to the HUD. There, validity is
			// enforced only under the hard filter: input "abc" filtered to "a*c" gives v false
			// when hard and v true when soft.
			switch (e.Id)
			{
				case "playerName":
					SetPlayerName(e.Filtered, e.Input == e.Filtered);
					break;
				default:
					if (hud != null)
					{
						bool isValid;
						isValid = e.HardFilter ? (e.Filtered == e.Input) : true;
						hud.DispatchEvent("PROFANITY_FILTER", new
						{
							s = e.Filtered,
							v = isValid
						});
					}
					break;
			}
		}

		[RPC]
		/// <summary>
		/// 0 means Ok.
		/// 1 means filtering problem.
		/// 2 means not enough gems.
		/// </summary>
		public bool SetPlayerName(string playerName, bool isNameValid)
		{
			if (!this.Command("SetPlayerName", playerName, isNameValid))
			{
				return false;
			}			
			
			// errorId becomes the HUD's v value: 0 accepted, 1 rejected by a filter, 2 short of
			// gems. The method returns true only for 0.
			int errorId = 0;
			CurrencyAmount fromConsume = null;
			string fiteredString = LocalizationManager.FilterString(playerName);
			// Code 1 is set when the localization filter changes the name or the caller marked it
			// invalid.
			if (playerName != fiteredString || !isNameValid)
			{
				errorId = 1;
			}
			else if (isNameValid && playerName != PlayerName)
			{
				// With no free changes left, a shortfall dispatches the missing gem count and sets
				// code 2; for example, price 50 with 30 gems sends 20. Otherwise the price is
				// removed and recorded as the consumed currency.
				if (NumberOfFreeNameChangeAvailable == 0) { 
					 if (Gems < NameChangePrice)
						{
							DispatchEventNoGems(NameChangePrice - Gems);
							errorId = 2;
						}
						else
						{
							RemoveGems(NameChangePrice);
							fromConsume = new CurrencyAmount() { Currency = "Gem", Amount = NameChangePrice };
						}
				   }
				else
				{
					// A free change is spent only when replacing an existing name, so the first
					// name is free. Resubmitting the current name skips charging entirely.
					if (!string.IsNullOrEmpty(PlayerName)) 
						NumberOfFreeNameChangeAvailable--;
				}
			}
			if (errorId == 0)
			{
				// The event is raised before PlayerName is overwritten, so handlers receive the
				// new and old names. It fires only when the name actually changes.
				if (playerName != null && !playerName.Equals(PlayerName))
				{
					if(onPlayerNameSet != null)
                    {
						onPlayerNameSet.Invoke(this, new PlayerNameSetArgs(playerName, PlayerName, fromConsume));
                    }
				}
				PlayerName = playerName;
			}

			// Only non-server instances report the filtered string and result code to the HUD.
			if (!Scene.IsServer())
			{
				hud.DispatchEvent("PROFANITY_FILTER", new
				{
					s = fiteredString,
					v = errorId
				});
			}

			return errorId == 0;
		}

		//-----------------------------------
		// Identity
		//-----------------------------------
		public string Credential
		{
			get
			{
				return credential;
			}
			set
			{
				credential = value;
			}
		}

		[DoNotSerialize]
		public string AccountId
		{
			get
			{
				// Derived on each read from Credential: "fed_id:123" yields "123", and any other
				// prefix yields an empty string. A null Credential throws.
				return Credential.StartsWith("fed_id:") ? Credential.Substring("fed_id:".Length) : "";
			}
		}

		public int ProfileVersion
		{
			get
			{
				return profileVersion;
			}
			private set
			{
				profileVersion = value;
			}
		}

		public int ReplayVersion
		{
			get
			{
				return replayVersion;
			}
			private set
			{
				replayVersion = value;
			}
		}

		/// <summary>
		/// Wraps the levelChanged delegate field behind add and remove accessors.
		/// </summary>
		public event EventHandler<LevelUpEventArgs> LevelChanged
		{
			add
			{
				levelChanged += value;
			}
			remove
			{
				levelChanged -= value;
			}
		}

	}
}
