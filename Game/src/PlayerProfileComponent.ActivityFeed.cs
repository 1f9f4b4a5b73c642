/*
 * Turns the list of attacks against the player into data for the Flash HUD, and builds analytics
 * records when a battle ends. The Native* methods read ActivityFeed by index. They return
 * anonymous objects for display, mark every entry as seen, and pass claim, replay and revenge
 * requests on to other members of this class. A claim registers a temporary HUD listener, so
 * rewards are claimed only after an optional extra-card-storage popup has closed.
 * TrackCurrentBattle fills a BattleCompletedTrackingInfos for this profile, plus a mirrored one
 * for a PvP opponent. It appends each record to OldBattlesTrackingInfos unless a record with the
 * same battle id is already there. ClearOldBattlesTrackingInfos empties that list and raises the
 * cleared event.
 */
namespace Game
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Ixtarex.Engine;
	using Ixtarex.Logs;
	using System.Diagnostics;
	using Ixtarex.Sequences;
	using Game.Components.Utils;
	using Game.Components;

    /// <summary>
    /// Holds info about the player's progression and rewards
    /// </summary>
	partial class PlayerProfileComponent:PropertyTableComponent
	{
        /// <summary>
		/// Flash requests the attack feed from C#.
		/// This can be used if the number of visible entries has changed,
		/// or if the feed was updated locally. 
		/// </summary>
		object NativeGetActivityFeed()
		{
			// The feed is built in reverse ActivityFeed order. Each entry keeps its original
			// position in `index`, so later calls such as NativeGetActivityById,
			// NativeClaimActivityReward or NativeActivityRevenge can address the same Activity.
			var result = new { feed = new List<object>() };
			bool hasUnseenEvents = false;
			for (int activityFeedIndex = ActivityFeed.Count - 1; activityFeedIndex >= 0; activityFeedIndex--)
			{
				Activity attack = ActivityFeed[activityFeedIndex];
				
				hasUnseenEvents |= (!attack.Seen);

				// These defaults, an empty name and a quantity of 0, are sent when the activity
				// carries no rewards.
				string nameOfReward = "";
				int quantityOfReward = 0;

				// Take first reward for display in the list -> this is the most common case
				if (attack.Rewards.Count > 0)
				{
					// Only the first reward is shown in the list. Its quantity is resolved against
					// the current scene rather than read as a raw stored value.
					nameOfReward = attack.Rewards[0].GetFlashName();
					quantityOfReward = attack.Rewards[0].GetRealQuantityToReward(this.Scene);
				}

                // Check if attack is from the player's clan
                var attackerCredential = attack.AttackerCredential;
                // The clan lookup feeds canTakeRevenge below, so that a lost raid by a clanmate
                // does not offer revenge.
                var playerClanComponent = GetComponent<ClanComponent>();
                var attackedFromSameClan = playerClanComponent.IsFromMyGuild(attackerCredential);
				string attackMessage;
				// The localized message depends on two flags. Hostile attacks use the defense/raid
				// keys, and friendly attacks use the win/lost keys.
				if (!attack.AttackWasFriendly)
				{
					attackMessage = ((attack.DefenseSuccessful) ? LocalizationManager.ResolveStringId("menu.ActivityFeedDefense") : LocalizationManager.ResolveStringId("menu.ActivityFeedRaid"));
				}
				else
				{
					attackMessage = ((attack.DefenseSuccessful) ? LocalizationManager.ResolveStringId("menu.FiendAttackWin") : LocalizationManager.ResolveStringId("menu.FiendAttackLost"));
				}

				// Friendly takes precedence in `type`: a friendly attack that was defended reports
				// "Friendly" while isDefense is still true. hasReplay needs a non-empty replay key
				// and both the replay version and the profile version to match this profile.
				// canTakeRevenge needs a failed defense and no completed revenge, and a
				// non-friendly attacker must not be in the player's clan. The time label is the
				// commander timestamp minus the attack moment, passed on as float milliseconds.
				result.feed.Add (new
                {
                    index = activityFeedIndex,
                    type = attack.AttackWasFriendly ? "Friendly" : attack.DefenseSuccessful ? "Defense" : "Raid",
                    isDefense = attack.DefenseSuccessful,
                    message = attackMessage,
                    playerName = LocalizationManager.SelectFont(attack.AttackerName),
                    hasReplay = (!string.IsNullOrEmpty(attack.ReplayKey) && attack.ReplayVersion == this.ReplayVersion) &&
                    (attack.ProfileVersion == this.ProfileVersion),
                    canTakeRevenge = ((!attack.DefenseSuccessful && !attack.RevengeCompleted) && (!attackedFromSameClan || attack.AttackWasFriendly)),
                    level = this.GetLevelForXP(attack.AttackerXP),
                    claimed = attack.RewardsClaimed ? 1 : 0,
					reward_name = nameOfReward,
					reward_quantity = quantityOfReward,
					medals = attack.Medals,
					time = LocalizationManager.FormatString ("menu.ActivityFeedTimeAgo", DateTimeUtil.FormatTime((Ixtarex.Engine.Time.FromMilliseconds((float)((this.Scene.Commander.TimeStamp - attack.MomentOfAttack).TotalMilliseconds)))))
				});
			}

			// Building the feed has a side effect: every activity is marked as seen, even though
			// the HUD may show only some entries.
			SetAllActivitiesAsSeen();
			return result;
		}

		/// <summary>
		/// The index is the position in ActivityFeed, as sent in the feed's `index` field. Only the
		/// upper bound is checked, and an index at or past the end returns null.
		/// </summary>
		object NativeGetActivityById(int index)
		{
			if (index >= ActivityFeed.Count)
				return null;

			var activity = ActivityFeed[index];
			var troopsTypeComponent = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();

			// When no troop infos exist for the hero, heroPath stays an empty string instead of an
			// icon path.
			TroopsTypeComponent.TroopInfos heroInfos = troopsTypeComponent.GetTroopInfos(activity.Hero.ID);
			var heroPath = heroInfos != null ? heroInfos.GetIconForSkin(activity.Hero.SkinID) : "";

			// Unlike the feed, `type` here ignores the friendly flag and is only "Defense" or
			// "Raid". heroStatus is true only when Killed equals 1.
			var result = new
			{
				index = index,
				type = activity.DefenseSuccessful ? "Defense" : "Raid",
				title = (activity.DefenseSuccessful) ? LocalizationManager.ResolveStringId("menu.ActivityFeedDetailsDefense") : LocalizationManager.ResolveStringId("menu.ActivityFeedDetailsRaid"),
				username = LocalizationManager.SelectFont(activity.AttackerName),
				level = GetLevelForXP(activity.AttackerXP),
				attackerMedals = activity.AttackerMedals,
				stars = activity.Stars,
				medals = activity.Medals,
				time = LocalizationManager.FormatString ("menu.ActivityFeedTimeAgo", DateTimeUtil.FormatTime ((Ixtarex.Engine.Time.FromMilliseconds ((float)((this.Scene.Commander.TimeStamp - activity.MomentOfAttack).TotalMilliseconds))))),

				heroPath = heroPath,
				heroLevel = activity.Hero.Level,
				heroStatus = (activity.Hero.Killed == 1),

				cardsNumber = activity.CardsNumber,
				cardsLevel = activity.CardsLevel,

				troops = new List<object>(),
				results = new List<object>()
			};

			// Create Troops info list
			if (activity.Pet != null && troopsTypeComponent.IsAttackPet(activity.Pet.ID))
			{
				// The pet goes first in the troops list. It is added only when it is an attack pet
				// and its troop infos resolve.
				TroopsTypeComponent.TroopInfos troopInfos = troopsTypeComponent.GetTroopInfos(activity.Pet.ID);
				if (troopInfos != null)
				{
					result.troops.Add(new
					{
						path = troopInfos.GetIconForSkin(activity.Pet.SkinID),
						level = activity.Pet.Level,
						quantity = activity.Pet.Quantity,
						status = activity.Pet.Killed
					});
				}
			}

			foreach (var unit in activity.Army)
			{
				// Army units whose troop type has no troop infos are skipped, so the troops list
				// can be shorter than the army.
				TroopsTypeComponent.TroopInfos troopInfos = troopsTypeComponent.GetTroopInfos(unit.ID);
				if (troopInfos != null)
				{
					result.troops.Add(new
					{
						path = troopInfos.GetIconForSkin(unit.SkinID),
						level = unit.Level,
						quantity = unit.Quantity,
						status = unit.Killed
					});
				}
			}

			// Create results list
			ResourcesComponent resources = Scene.GetGameplay().GetComponent<ResourcesComponent>();
			// Every ResourceType enum value is checked. A resource is listed only when the
			// player's storage for it has capacity above 0 and this activity looted more than 0 of
			// it. LootedResources is indexed by resource.ToInt().
			foreach (ResourcesComponent.ResourceType resource in System.Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
			{
				if (resources.GetResource(resource).Capacity > 0 && activity.LootedResources[resource.ToInt()] > 0)
				{
					result.results.Add(new
					{
						text = resource.ToString(),
						value = activity.LootedResources[resource.ToInt()]
					});
				}
			}

			return result;
		}

		/// <summary>
		/// Returns without doing anything when the index is past the end of the feed or the rewards
		/// are already claimed.
		/// </summary>
		void NativeClaimActivityReward(int index)
		{
			if (index >= ActivityFeed.Count)
				return;

			if (ActivityFeed[index].RewardsClaimed)
				return;

			// Check if the rewards are cards, need to show extra storage popup before claiming them
			CardManagerComponent cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();

			// The listener is registered before the popup can be shown, so its result event cannot
			// be missed. When the event fires, the listener unregisters itself, clears the shared
			// popupListener field and requests the claim.
			popupListener = this.hud.AddEventListener("EXTRA_CARD_SPACE_POPUP_RESULT", (System.Action<System.Collections.Generic.Dictionary<string, object>>)(obj => {
				this.hud.RemoveEventListener(this.popupListener);
				this.popupListener = null;

				// After popup received, request claim rewards from server
				ClaimActivityFeedRewards(index, false);
			}));

			// Only card rewards are passed to the popup check. When it returns false, no result
			// event will come, so the listener is removed here and the claim is made directly.
			// Either way, ClaimActivityFeedRewards runs with false once the popup question is
			// settled.
			if (!cardManager.ShowExtraStoragePopupForRewardsList(ActivityFeed[index].Rewards.Where(x => x.Infos.IsCard), true))
			{
				// No popup needs to be shown; remove the temp listener and
				// request claim rewards from the server
				this.hud.RemoveEventListener(this.popupListener);
				this.popupListener = null;

				ClaimActivityFeedRewards (index, false);
			}
		}

		/// <summary>
		/// The user wants to see the replay of the given attack
		/// </summary>
		void NativeActivityReplay(int index)
		{
			// The feed index is passed straight on to LoadReplay, with no range check here.
			LoadReplay(index);
		}

		/// <summary>
		/// The user wants to launch a revenge attack.
		/// </summary>
		bool NativeActivityRevenge(int index)
		{
			// HasTroopsCheck(true, true) is evaluated first, before singlePlayerMaps and the index
			// bounds are checked. A negative index, an index past the end or a missing
			// singlePlayerMaps returns false.
			if (!HasTroopsCheck(true, true) || singlePlayerMaps == null || index <= -1 || index >= ActivityFeed.Count)
				return false;

			var activity = ActivityFeed[index];
			// These are the same defense and revenge-completed conditions that make canTakeRevenge
			// false in the feed.
			if (activity.DefenseSuccessful || activity.RevengeCompleted)
				return false;

			// With a fader, the revenge attack starts only after the fade-out. The method still
			// returns true at once, before the attack begins.
			var faderManager = Scene.GetGlobalComponent<FaderManagerComponent>();
			if (faderManager != null)
				faderManager.FadeOutWithAction(() => AttackPvPOpponentForRevenge(index, true));
			else
				AttackPvPOpponentForRevenge(index, true);
			return true;
		}

		/// <summary>
		/// The player leaves myst world
		/// </summary>
		void LeaveWorldMap(bool useFade)
		{
			var faderManager = Scene.GetGlobalComponent<FaderManagerComponent>();
			// Disconnects the room client with true. The burn fade is used only when a fader
			// exists and useFade is set, and otherwise the disconnect runs immediately.
			Action action = () => Scene.RoomClient.Disconnect(true);
			if (faderManager != null && useFade)
				faderManager.FadeThenDoAction(FaderManagerComponent.Fade.Burn, action);
			else
			{
				action();
			}
		}
		
		public bool IsOpponent()
		{
			// True when the owning game object's template layer is exactly "BuildProfile".
			return GameObject.TemplateLayer.Equals("BuildProfile");
		}


        /// <summary>
        /// The getter returns the backing list itself, so callers such as TrackCurrentBattle add to
        /// the same list that ClearOldBattlesTrackingInfos empties.
        /// </summary>
        public List<GameTrackingManagerComponent.BattleCompletedTrackingInfos> OldBattlesTrackingInfos
        {
            get { return battleCompletedInfos; }
            set { battleCompletedInfos = value; }
        }

        /// <summary>
        /// Commands the player profile to clear info referring to performed battles.
        /// </summary>
		public void CheckClearOldBattlesTrackingInfos()
        {
			// Only sets the checkClearOldBattles flag. Nothing is cleared by this call.
			checkClearOldBattles = true;
        }

		/// <summary>
		/// Event occurs when the battle profile is cleared.
		/// </summary>
        public event EventHandler OnOldBattleTrackingInfosCleared
        {
            // Subscriptions go to the private onOldBattleTrackingInfosCleared delegate, which
            // ClearOldBattlesTrackingInfos invokes.
            add { onOldBattleTrackingInfosCleared += value; }
            remove { onOldBattleTrackingInfosCleared -= value; }
        }

        [RPC]
        public bool ClearOldBattlesTrackingInfos()
        {
            // When Command returns false, the list is left untouched and no event is raised.
            if (!this.Command("ClearOldBattlesTrackingInfos"))
                return false;

            // On server and client, clear the battle profile
            OldBattlesTrackingInfos.Clear();
            // The null check covers the case where no handler is subscribed.
            if (onOldBattleTrackingInfosCleared != null)
                onOldBattleTrackingInfosCleared(this, EventArgs.Empty);

            return true;
        }

		/// <summary>
		/// Clears the old battles rewards.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">The e parameter.</param>
		void PlayerProfileComponent_OnOldBattleTrackingInfosCleared(object sender, EventArgs e)
		{
			// Matches the EventHandler signature of the cleared event, and empties
			// RewardsPerBattle along with the tracking records.
			RewardsPerBattle.Clear();
		}
        
        /// <summary>
        /// path becomes MissionPlayed, score becomes RaidScore and stars becomes StarsEarned. The
        /// first four entries of defenderResourcesLost go to the opponent record. resources is
        /// stored as ResourcesStolen and, outside friend missions, added into LootedResources and
        /// TotalLootedResources.
        /// </summary>
        public void TrackCurrentBattle(string path, int score, int stars, List<int> defenderResourcesLost, List<LootChestsComponent.LootChest> lootChestsEarnedToTrack, List<int> resources)
        {
            // GetPlayer with true gives the other player. opponent stays null when there is none,
            // and every opponent-dependent field below then falls back to 0 or is skipped.
            var otherPlayer = PlayerProfileSceneExtentions.GetPlayer(Scene, true);
            var opponent = otherPlayer != null ? otherPlayer.GetComponent<PlayerProfileComponent>() : null;
            var clan = GetComponent<ClanComponent>();
            var playerProfileComponentTracking = new GameTrackingManagerComponent.BattleCompletedTrackingInfos();
            var opponentProfileComponentTracking = new GameTrackingManagerComponent.BattleCompletedTrackingInfos();

            bool trackingExistedPreviouslyPlayer = false;

            // When a record for the current battle id already exists, it is reused and overwritten
            // in place. trackingExistedPreviouslyPlayer then stops it from being appended a second
            // time at the end.
            if (this.OldBattlesTrackingInfos.Where(x => x.BattleId == this.Scene.GetGameplay().GetComponent<AttackPhaseComponent>().BattleId).FirstOrDefault() != null)
            {
                playerProfileComponentTracking = this.OldBattlesTrackingInfos.Where(x => x.BattleId == this.Scene.GetGameplay().GetComponent<AttackPhaseComponent>().BattleId).FirstOrDefault();
                trackingExistedPreviouslyPlayer = true;
            }

            bool trackingExistedPreviouslyOpponent = false;

            // The same reuse rule applies to the opponent's own list, keyed by this scene's battle
            // id.
            if (opponent != null && opponent.OldBattlesTrackingInfos.Where(x => x.BattleId == this.Scene.GetGameplay().GetComponent<AttackPhaseComponent>().BattleId).FirstOrDefault() != null)
            {
                opponentProfileComponentTracking = opponent.OldBattlesTrackingInfos.Where(x => x.BattleId == this.Scene.GetGameplay().GetComponent<AttackPhaseComponent>().BattleId).FirstOrDefault();
                trackingExistedPreviouslyOpponent = true;
            }

            playerProfileComponentTracking.AttackerKeepLevel = LastKnownKeepLevel;
            playerProfileComponentTracking.AttackerPVEMissionsDone = NumberOfPvEBattlesWon;
            playerProfileComponentTracking.AttackerXPLevel = Level;
            playerProfileComponentTracking.IsAttacker = true;
            playerProfileComponentTracking.IsRecording = IsRecording;
            // The VIP level is read from the local player (GetPlayer with false) and stays 0 when
            // that player or its VIPComponent is missing.
            int vipLevel = 0;
            if(PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null)
            {
                var VIPComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<VIPComponent>();
                if(VIPComponent != null)
                {
                    vipLevel = VIPComponent.Level;
                }
            }
            playerProfileComponentTracking.AttackerVIPLevel = vipLevel;

            var attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();

			// Later assignments overwrite earlier ones, so Revenge beats ScoutView and ScoutView
			// beats DirectAttack.
			playerProfileComponentTracking.Trigger = GameTrackingManagerComponent.AttackTrigger.DirectAttack;

			if (attackPhase.AttackedFromScout)
				playerProfileComponentTracking.Trigger = GameTrackingManagerComponent.AttackTrigger.ScoutView;

			if (CurrentRevenge != -1)
                playerProfileComponentTracking.Trigger = GameTrackingManagerComponent.AttackTrigger.Revenge;

			playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.BuildPhase;

			// Modes are tested in order and the first matching flag wins, so a guild TLE never
			// reaches the plain TLE branch. With 2 stored attempts on the current TLE,
			// AttemptNumber is 3. With no matching TLE, it is 1.
			if (attackPhase.IsGuildTLE)
			{
				playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.TLEForGuildMembers;
				ActiveTleStatus tle = this.ActiveTles.FirstOrDefault (x => x.EventId == CurrentTLEId);
				playerProfileComponentTracking.AttemptNumber = tle != null ? tle.Attempts + 1 : 1;
			}
			else if (attackPhase.IsTLE)
            {
				playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.TLE;
				ActiveTleStatus tle = this.ActiveTles.FirstOrDefault (x => x.EventId == CurrentTLEId);
                playerProfileComponentTracking.AttemptNumber = tle != null ? tle.Attempts + 1 : 1;
            }
            else if (attackPhase.IsChallengeMission)
            {
				playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.Challenge;
                if (this.ChallengeMapsProgression.ContainsKey(this.Scene.CurrentLevelPath))
                {
                    playerProfileComponentTracking.AttemptNumber = this.ChallengeMapsProgression[this.Scene.CurrentLevelPath].Attempts + 1;
                }
                else
                {
                    playerProfileComponentTracking.AttemptNumber = 1;
                }
            }
            else if (attackPhase.IsNeutralPVE)
            {
				playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.NeutralPve;
				// The attempt number is the stored attempts for the current level path plus one.
				playerProfileComponentTracking.AttemptNumber = this.CurrentNeutralPVEs[this.Scene.CurrentLevelPath].Attempts + 1;
			}
  			else if (attackPhase.IsGuildRaid)
            {
				playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.GuildRaid;

				// For guild raids the stored attempt count is used without adding one.
				// AttemptNumber stays at its default when there is no clan or no active raid.
				if (clan != null && clan.ClanRaidManager.HasActiveRaid)
				{
					if (clan.ClanRaidManager.ActiveRaid.Attempts.ContainsKey (this.Scene.CurrentLevelPath))
					{
						playerProfileComponentTracking.AttemptNumber = clan.ClanRaidManager.ActiveRaid.Attempts [this.Scene.CurrentLevelPath];
					}
					else
					{
						playerProfileComponentTracking.AttemptNumber = 1;
					}
				}
            }
            else if (attackPhase.IsPVE)
            {
                playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.PVE;
                // The mission count is raised only when the level has not been won before.
                if (!this.HasWonPreviously(this.Scene.CurrentLevelPath))
                {
                    playerProfileComponentTracking.AttackerPVEMissionsDone += 1; // It is important to track the number of completed missions exclusively, to measure the pace of players.
                }
				if (this.SinglePlayerProgression.ContainsKey(this.Scene.CurrentLevelPath))
				{
					playerProfileComponentTracking.AttemptNumber = this.SinglePlayerProgression[this.Scene.CurrentLevelPath].Attempts + 1;
                }
				else
				{
					playerProfileComponentTracking.AttemptNumber = 1;
				}
            }
            else if (attackPhase.IsPVPDuel)
            {
                playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.PVPDuel;
                playerProfileComponentTracking.LivePVPStreak = LivePvPWinningStreak;
                // In a duel, IsAttacker is true only when this profile belongs to the local
                // player's game object.
                playerProfileComponentTracking.IsAttacker = this.GameObject == PlayerProfileSceneExtentions.GetPlayer(this.Scene, false);
                var betManagerComponent = PlayerProfileSceneExtentions.GetPlayer(this.Scene, false).GetComponent<BetManagerComponent>();
                if (betManagerComponent != null)
                {
                    playerProfileComponentTracking.HasBetActive = betManagerComponent.IsBetActive;
                    playerProfileComponentTracking.SuggestedBet = (betManagerComponent.SuggestedBet != null) ? betManagerComponent.SuggestedBet.Rewards : null;
                }

                if (opponent != null)
                {
                    playerProfileComponentTracking.DefenderStreak = opponent.LivePvPWinningStreak;
                }
            }
			else if (attackPhase.IsPVP || attackPhase.IsFriendMission)
            {
				// The mode is PVP only for a real PvP fight that is not a friend mission, and
				// PVPFriends otherwise. Later checks may still change it to PVPBot or
				// PVPAgainstGuildMember.
				playerProfileComponentTracking.Mode = attackPhase.IsPVP && !attackPhase.IsFriendMission ? GameTrackingManagerComponent.GameMode.PVP : GameTrackingManagerComponent.GameMode.PVPFriends;

				if (playerProfileComponentTracking.Trigger == GameTrackingManagerComponent.AttackTrigger.Revenge)
				{
					playerProfileComponentTracking.AttemptNumber = 1;

					if (CurrentRevenge != -1)
					{
						// For revenge, the attempt count is the feed activity's Attempts as
						// stored, without adding one.
						playerProfileComponentTracking.AttemptNumber = ActivityFeed[CurrentRevenge].Attempts;
					}
				}
				else
				{
					if (opponent != null)
					{
						// The opponent is matched by credential in Opponents. A known opponent
						// with 4 attempts gives AttemptNumber 5, and an unknown one gives 1.
						var opponentInfos = Opponents.FirstOrDefault(x => x.Credential == opponent.Credential);
						playerProfileComponentTracking.AttemptNumber = opponentInfos != null ? opponentInfos.Attempts + 1 : 1;

						bool equalIdOpponent = false;
						if (opponentInfos != null)
						{
							// A credential with the "anonymous:" prefix whose remaining part has
							// at most 25 characters is tracked as PVPBot, and the guild-member
							// check is skipped. For example, the prefix followed by 20 characters
							// qualifies.
							if (opponentInfos.Credential.StartsWith("anonymous:"))
							{
                                var strNoPrefix = opponentInfos.Credential.Substring("anonymous:".Length);
                                if(strNoPrefix.Length <= 25){
                                    playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.PVPBot;
                                    equalIdOpponent = true;
                                }
							}
						}

						if (!equalIdOpponent)
						{
							var otherPlayerClan = otherPlayer != null ? otherPlayer.GetComponent<ClanComponent>() : null;

							// The mode becomes PVPAgainstGuildMember only when the other player
							// belongs to a guild and this is not a friend mission.
							if (otherPlayerClan != null && otherPlayerClan.HasGuild() && !attackPhase.IsFriendMission)
							{
								playerProfileComponentTracking.Mode = GameTrackingManagerComponent.GameMode.PVPAgainstGuildMember;
							}
						}
					}
				}

                if (opponent != null)
                {
                    playerProfileComponentTracking.DefenderStreak = opponent.PvPBattleStreak;
					var gate = Scene.EnumerateActiveComponents<GateComponent>().FirstOrDefault();

					int timeArchers = 0;

					// This is the tower archers' remaining time in whole seconds, or 0 once it has
					// expired. For example, an expiration 90.4 seconds ahead gives 90.
					if (gate != null)
						timeArchers = gate.TowerArchersExpirationTime > Scene.Commander.TimeStamp ? GameMath.RoundInt ((float)(gate.TowerArchersExpirationTime - Scene.Commander.TimeStamp).TotalSeconds) : 0;

					playerProfileComponentTracking.TimeArchers = timeArchers;
                }
            }
            else
            {
                playerProfileComponentTracking.AttemptNumber = 1;
            }

            // TleEventId is filled only when IsTLE is set, and is an empty string otherwise.
            playerProfileComponentTracking.TleEventId = attackPhase.IsTLE ? CurrentTLEId : "";

            // The battle time is elapsed frames times the fixed frame length. For example, 1800
            // frames at 1/30 s each gives 60 seconds. A result of 0 or less falls back to the sum
            // of the battle and preparation phase lengths.
            var numberOfFrames = Scene.Commander.FrameId - attackPhase.trackingDeployStartFrameId;
            var totalBattleTime = GameMath.RoundInt(numberOfFrames * Scene.ConstantDeltaTime.Seconds);
			totalBattleTime = totalBattleTime > 0 ? totalBattleTime : (int)(attackPhase.BattlePhaseLength + attackPhase.PreparationPhaseLength); //Multiplayer sync is having issues (# number of ticks is less for the server == somehow measured only for the client phase)

			// On the client, the stored attack frame data for this battle is deleted once the
			// battle time has been derived.
			if (!SceneExtentions.IsServer (Scene) && attackPhase.BattleId != null)
			{
				BITrackingManager.DeleteAttackFrameIdData (attackPhase.BattleId);
			}

            var gameplay = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            // Only buildings with a RaidScore above 0 form the denominator. For example, 7
            // destroyed out of 20 gives 35. The percentage is truncated, and it is 0 when no such
            // buildings exist.
            var buildingCount = gameplay.AllBuildings.Where(x => x.RaidScore > 0).Count();

            playerProfileComponentTracking.BattleId = attackPhase.BattleId;
            playerProfileComponentTracking.BattleTime = totalBattleTime;
            playerProfileComponentTracking.DefenderDefense = GameTrackingManagerComponent.DefenseTrackingInfos.FromScene(Scene,playerProfileComponentTracking);
            playerProfileComponentTracking.DefenderKeepLevel = opponent != null ? opponent.KeepLevel : 0;
            // The defender medal count uses vanguard medals in a duel and regular medals
            // otherwise. It is 0 without an opponent.
            playerProfileComponentTracking.DefenderMedalCount = opponent != null ? attackPhase.IsPVPDuel ? opponent.GetComponent<VanguardComponent>().NumVanguardMedals : opponent.NumMedals : 0;
            playerProfileComponentTracking.DefenderXPLevel = opponent != null ? opponent.Level : 0;
            playerProfileComponentTracking.FoodEarned = attackPhase.trackingFoodEarned;
            playerProfileComponentTracking.FoodUsed = attackPhase.trackingFoodUsed;
            playerProfileComponentTracking.MedalCount = this.NumMedals;
            playerProfileComponentTracking.VanguardMedalCount = this.GetComponent<VanguardComponent>().NumVanguardMedals;
            playerProfileComponentTracking.MissionPlayed = path;
            playerProfileComponentTracking.PercentBuildingsDestroyed = buildingCount != 0 ? (int)((float)attackPhase.trackingBuildingDestroyed / buildingCount * 100) : 0;
            playerProfileComponentTracking.NumOfTroopsRespawned = attackPhase.trackingTroopsRespawned;
            playerProfileComponentTracking.RaidScore = score;
            playerProfileComponentTracking.Result = attackPhase.trackingResult;
            playerProfileComponentTracking.StarsEarned = stars;
            playerProfileComponentTracking.ResourcesStolen = resources;
            playerProfileComponentTracking.LootChestsRewardsFromBattle = lootChestsEarnedToTrack;
			if (attackPhase.IsGuildRaid && clan != null && clan.ClanRaidManager.HasActiveRaid)
			{
				var raid = new RaidMissionId(this.CurrentRaidMissionScene, this.CurrentRaidMissionIndex);
				var raidStatsEnd = clan.ClanRaidManager.ActiveRaid.GetCrystalStats(raid);
				var raidStatsStart = clan.ClanRaidManager.ActiveRaid.GetCrystalStatsAtStart(raid);
				// Damage is 1 minus the crystal health ratio when a crystal index is set, and the
				// overall damage otherwise, scaled to a percentage. For example, a ratio of 0.375
				// gives 62.5, which Math.Round's to-even default turns into 62. Missing stats give
				// 0.
				playerProfileComponentTracking.DamageEnd = raidStatsEnd != null ? (int)Math.Round((raidStatsEnd.CrystalIndex.HasValue ? 1f - (float)raidStatsEnd.CrystalHealthRatio : raidStatsEnd.OverallDamage) * 100) : 0;
				playerProfileComponentTracking.DamageStart = raidStatsStart != null ? (int)Math.Round((raidStatsStart.CrystalIndex.HasValue ? 1f - (float)raidStatsStart.CrystalHealthRatio : raidStatsStart.OverallDamage) * 100) : 0;
			}

			var TroopsTypeComponent = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
			playerProfileComponentTracking.TroopsStatus = new List<GameTrackingManagerComponent.TroopTrackingInfos>();
			var deployNodes = Scene.EnumerateActiveComponents<DeployNodeComponent>().ToList();
			DeployNodeComponent heroNode = null;
			// Nodes with TroopType -1 are ignored. A hero node is remembered, and the last one
			// found wins if there are several. Every other node adds an entry whose remaining
			// count includes units respawned after the battle.
			foreach (var deploynode in deployNodes)
			{
				if (deploynode.TroopType == -1)
				{
					continue;
				}
				if (TroopsTypeComponent.IsHero(deploynode.TroopType))
				{
					heroNode = deploynode;
				}
				else
				{
					var troopTracking = new GameTrackingManagerComponent.TroopTrackingInfos();
					troopTracking.TroopItemName = TroopsTypeComponent.GetTroopInfos(deploynode.TroopType).TrackingName;
					troopTracking.StartingTroops = deploynode.GetStartingUnitsCount();
					troopTracking.RemainingTroops = deploynode.GetRemainingUnitsCount() + deploynode.GetRespawnedUnitsAfterBattleCount();
					playerProfileComponentTracking.TroopsStatus.Add(troopTracking);
				}
			}
			var chosenHeroName = "";
			if (heroNode != null)
			{
				var heroInfos = TroopsTypeComponent.GetTroopInfos(heroNode.TroopType);
				// The hero's tracking name comes from the skin whose SkinID matches the deployed
				// node.
				chosenHeroName = heroInfos.Skins.FirstOrDefault(skin => skin.SkinID == heroNode.SkinID).ItemNameTrackingId;
				var pet = TroopsTypeComponent.GetTroopInfos(heroNode.PetType);
				if (pet != null)
				{
					playerProfileComponentTracking.PetName = pet.TrackingName;
					playerProfileComponentTracking.PetLevel = pet.Level;
				}
			}
			// Without a hero node, the level is 0 and the status is Killed. With one, the hero
			// counts as alive when remaining plus respawned units is above 0.
			playerProfileComponentTracking.HeroLevel = heroNode != null ? TroopsTypeComponent.GetTroopInfos(heroNode.TroopType).Level : 0;
			playerProfileComponentTracking.HeroName = chosenHeroName;
			playerProfileComponentTracking.HeroStatus = heroNode != null ? (heroNode.GetRemainingUnitsCount() + heroNode.GetRespawnedUnitsAfterBattleCount() > 0 ? GameTrackingManagerComponent.HeroStatus.Alive : GameTrackingManagerComponent.HeroStatus.Killed) : GameTrackingManagerComponent.HeroStatus.Killed;

            var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
            playerProfileComponentTracking.CardsStatus = new List<GameTrackingManagerComponent.BattleCardTrackingInfos>();
            opponentProfileComponentTracking.CardsStatus = new List<GameTrackingManagerComponent.BattleCardTrackingInfos>();
            // Used cards are split by side. Defensive cards go to the opponent's record and all
            // others to this player's record.
            if (cardManager != null && cardManager.UsedCards != null)
            {
                foreach (var card in cardManager.UsedCards)
                {
                    var infos = cardManager.GetCardInfos(card.CardType);
                    var battleCardTracking = new GameTrackingManagerComponent.BattleCardTrackingInfos();
                    battleCardTracking.CardUsed = card.CardUsed;
                    battleCardTracking.CardItemName = infos.CardSpellInfos.ItemNameTrackingId;
                    if (!infos.DefensiveCard)
                        playerProfileComponentTracking.CardsStatus.Add(battleCardTracking);
                    else
                        opponentProfileComponentTracking.CardsStatus.Add(battleCardTracking);
                }
            }

			// Loot is accumulated element by element, so resources[i] lines up with
			// LootedResources[i] and TotalLootedResources[i]. Friend missions add nothing.
			if (!attackPhase.IsFriendMission && resources != null)
			{
				for (int i = 0; i < resources.Count; ++i)
				{					
					LootedResources[i] = (LootedResources [i] + resources [i]);
					TotalLootedResources [i] = (TotalLootedResources [i] + resources [i]);
				}
			}

			playerProfileComponentTracking.RawLootedRessources = LootedResources;

			// Only a new record is appended, and only then is fromBattle set. A reused record was
			// already updated in place above.
			if (!trackingExistedPreviouslyPlayer)
			{
				OldBattlesTrackingInfos.Add(playerProfileComponentTracking);
				GameApplication.Instance.fromBattle = true;
			}

			// The mirrored defender record is built only for PvP, duel or friend-mission battles
			// with an opponent present. It copies the shared fields from the player's record and
			// marks itself as not the attacker.
			if ((attackPhase.IsPVP || attackPhase.IsPVPDuel || attackPhase.IsFriendMission) && opponent != null)
			{
				opponentProfileComponentTracking.BattleId = playerProfileComponentTracking.BattleId;

				// A duel copies the vanguard medal count, and any other mode copies the regular
				// medal count.
				if (attackPhase.IsPVPDuel)
				{
					opponentProfileComponentTracking.VanguardMedalCount = playerProfileComponentTracking.VanguardMedalCount;
				}
				else
				{
					opponentProfileComponentTracking.MedalCount = playerProfileComponentTracking.MedalCount;
				}

				opponentProfileComponentTracking.DefenderKeepLevel = playerProfileComponentTracking.DefenderKeepLevel;
				opponentProfileComponentTracking.DefenderXPLevel = playerProfileComponentTracking.DefenderXPLevel;
				opponentProfileComponentTracking.BattleTime = playerProfileComponentTracking.BattleTime;
				opponentProfileComponentTracking.DefenderMedalCount = playerProfileComponentTracking.DefenderMedalCount;
				opponentProfileComponentTracking.DefenderStreak = playerProfileComponentTracking.DefenderStreak;
				opponentProfileComponentTracking.AttackerKeepLevel = playerProfileComponentTracking.AttackerKeepLevel;
				opponentProfileComponentTracking.AttackerXPLevel = playerProfileComponentTracking.AttackerXPLevel;
				// The first four entries of defenderResourcesLost are copied, and each is 0 when
				// the list is null.
				opponentProfileComponentTracking.ResourcesStolen[0] = defenderResourcesLost != null ? defenderResourcesLost[0] : 0;
				opponentProfileComponentTracking.ResourcesStolen[1] = defenderResourcesLost != null ? defenderResourcesLost[1] : 0;
				opponentProfileComponentTracking.ResourcesStolen[2] = defenderResourcesLost != null ? defenderResourcesLost[2] : 0;
				opponentProfileComponentTracking.ResourcesStolen[3] = defenderResourcesLost != null ? defenderResourcesLost[3] : 0;
				opponentProfileComponentTracking.TimeArchers = playerProfileComponentTracking.TimeArchers;
				opponentProfileComponentTracking.Result = playerProfileComponentTracking.Result;
				opponentProfileComponentTracking.Mode = playerProfileComponentTracking.Mode;
				opponentProfileComponentTracking.DefenderDefense = playerProfileComponentTracking.DefenderDefense;
				opponentProfileComponentTracking.PetTowers = playerProfileComponentTracking.PetTowers;
				opponentProfileComponentTracking.IsAttacker = false;
				opponentProfileComponentTracking.IsRecording = opponent.IsRecording;

				opponentProfileComponentTracking.PercentBuildingsDestroyed = playerProfileComponentTracking.PercentBuildingsDestroyed;
				if (attackPhase.IsPVPDuel)
				{
					// The bet state for the opponent record comes from the other player (GetPlayer
					// with true), matching the local-player bet state used above.
					var otherBetManagerComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, true).GetComponent<BetManagerComponent>();
					if (otherBetManagerComponent != null)
					{
						opponentProfileComponentTracking.HasBetActive = otherBetManagerComponent.IsBetActive;
						opponentProfileComponentTracking.SuggestedBet = (otherBetManagerComponent.SuggestedBet != null) ? otherBetManagerComponent.SuggestedBet.Rewards : null;
					}
				}

				// Appended to the opponent's list only when no record for this battle id existed
				// there before.
				if (!trackingExistedPreviouslyOpponent)
				{
					opponent.OldBattlesTrackingInfos.Add(opponentProfileComponentTracking);
				}
			}
        }
	}
}
