/*
 * Starts every kind of attack the player can launch from the world map: friend and PvP opponents,
 * revenge targets, bots, challenge maps, neutral PvE nodes and live Vanguard PvP. It also builds
 * the challenge list data and holds the cheat and server-side opponent resets. The Native* entry
 * points check troops, maps and maintenance first. If the scout phase is already showing the same
 * target, they switch to the attack or leave the world map. Otherwise they fade out, or run
 * directly when no fader exists, and call an RPC method. That method checks cost and Command, then
 * calls LoadAttackMission. Server-only opponent resets go through GamePortal requests whose
 * completions are handled in GamePortal_RequestCompleted.
 */
namespace Game
{
	using System;
	using System.Linq;
	using Ixtarex.Engine;
	using System.Collections.Generic;

	partial class PlayerProfileComponent : PropertyTableComponent
	{
		private bool NativeAttackFriend(string credential, bool scouting)
		{
			// The target must be a friend or a member of the player's guild; a missing
			// ClanComponent only rules out the guild route.
			ClanComponent friendClan = base.GetComponent<ClanComponent>();
			if (!HasTroopsCheck(scouting, true) || (!Scene.Friends.IsFriend(credential) && !(friendClan is object && friendClan.IsFromMyGuild(credential))))
				return false;

			// While the scout view of this same player's base is open, no new mission is loaded.
			// The call either fades from scouting into the attack or leaves the world map.
			if (Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
			{
				var player = Scene.GetPlayer(true);
				if (player != null && player.GetComponent<PlayerProfileComponent>().Credential.Equals(credential))
				{
					if (!scouting)
						Scene.GetGameplay().GetComponent<AttackPhaseComponent>().FadeToAttackFromScoutMode();
					else
						LeaveWorldMap(scouting);

					return true;
				}
			}

			var faderComponent = Scene.GetGlobalComponent<FaderManagerComponent>();
			if (faderComponent is object)
			{
				// The attack starts only once the fade-out has finished, so the world map is
				// hidden before the mission loads.
				faderComponent.FadeOutWithAction(() => {
					// The final true marks this as a friend attack, so AttackPvPOpponent skips the
					// attack cost check.
					AttackPvPOpponent(credential, scouting, true);
				});
			}
			else
			{
				AttackPvPOpponent(credential, scouting, true);
			}

			return true;
		}

		private bool NativeAttackPlayer(string credential, bool scouting)
		{
			// Unlike the friend path, this path also fails when PvP maintenance is active or no
			// single-player map data is loaded.
			if (!HasTroopsCheck(scouting, true) || singlePlayerMaps is null || MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.PVP))
				return false;

			if (Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
			{
				var player = Scene.GetPlayer(true);
				if (player != null && player.GetComponent<PlayerProfileComponent>().Credential.Equals(credential))
				{
					if (!scouting)
						Scene.GetGameplay().GetComponent<AttackPhaseComponent>().FadeToAttackFromScoutMode();
					else
						LeaveWorldMap(scouting);

					return true;
				}
			}

			var faderComponent = Scene.GetGlobalComponent<FaderManagerComponent>();
			if (faderComponent is object)
			{
				faderComponent.FadeOutWithAction(() => {
					// With isFriend false, AttackPvPOpponent charges the attack cost and requires
					// the credential to be in Opponents.
					AttackPvPOpponent(credential, scouting, false);
				});
			}
			else
			{
				AttackPvPOpponent(credential, scouting, false);
			}

			return true;
		}

		private object NativeGetChallenge()
		{
			if (!IsFeatureUnlocked(WorldMapFeatures.Challenge))
				return null;

			// Completed categories decide which "CategoryToComplete" locks are lifted and whether
			// the advanced group shows its prompt.
			var completedChallengesCategories = GetCompletedChallengeCategories();
			var cardDeck = base.GetComponent<CardDeckComponent>();
			// Cards and troops are merged into one set, so an UnlockCondition can name either
			// kind.
			var canUseForChallengeCards = new HashSet<string>(cardDeck.AlreadyUnlockedCards.Union(AlreadyUnlockedTroops));
			var classicChallengesData = new List<Dictionary<string, object>>();
			var advancedChallengesData = new List<Dictionary<string, object>>();

			if (singlePlayerMaps != null)
			{
				foreach (var x in singlePlayerMaps.ChallengeMapsInfo)
				{
					ChallengeMapProgression startedMap = null;
					// status is 0 for untouched, 1 for started but not won, and 2 for won. order
					// is 0 for started, 1 for won and 3 for untouched, so after the ascending sort
					// in-progress maps come first.
					int status = 0;
					int order = 3;
					bool isNew = false;

					// A progression entry whose UnlockTimestamp is still DateTime.MinValue counts
					// as not started and keeps status 0.
					if (ChallengeMapsProgression.TryGetValue(x.MapFile, out startedMap) && startedMap.UnlockTimestamp != DateTime.MinValue)
					{
						status = startedMap.Won ? 2 : 1;
						order = startedMap.Won ? 1 : 0;
						isNew = startedMap.IsNew;
					}

					var cardName = "";
					var cardManager = GameplaySceneExtentions.GetGameplay(base.Scene).GetComponent<CardManagerComponent>();
					// NameCondition is looked up as a card first and then as a troop. If neither
					// matches, cardName stays empty in the formatted name.
					var cardInfo = cardManager.GetCardInfos(x.NameCondition);
					if (cardInfo != null)
					{
						cardName = LocalizationManager.ResolveStringId(cardInfo.CardSpellInfos.CardNameStr);
					}
					else
					{
						var troopComponent = GameplaySceneExtentions.GetGameplay(base.Scene).GetComponent<TroopsTypeComponent>();
						var troopInfo = troopComponent.GetTroopInfos(x.NameCondition);
						if (troopInfo != null)
							cardName = LocalizationManager.ResolveStringId(troopInfo.NameLabel);
					}

					var locked = "";
					// Only untouched maps get a lock reason, and only the first failing check sets
					// it. For example, with KeepLevelRequired 5 at keep level 3 and the category
					// already done, the text is "menu.KeepLevelRequired" formatted with 5.
					if (status == 0)
					{
						if (!string.IsNullOrEmpty(x.CategoryToComplete) && !completedChallengesCategories.Contains(x.CategoryToComplete))
							locked = LocalizationManager.ResolveStringId("menu.ChallengeRequirement");
						else if (x.KeepLevelRequired != 0 && x.KeepLevelRequired > this.KeepLevel)
							locked = LocalizationManager.FormatString("menu.KeepLevelRequired", x.KeepLevelRequired);
						else if (!string.IsNullOrEmpty(x.UnlockCondition) && !canUseForChallengeCards.Contains(x.UnlockCondition))
							locked = LocalizationManager.FormatString(x.ChallengeDescription, cardName);
					}

					var challengeData = new Dictionary<string, object>() {
						{ "id", x.MapFile },
						{ "status", status },
						{ "name", LocalizationManager.FormatString(x.ChallengeName, cardName) },
						{ "description", locked },
						{ "icon", x.ChallengeIcon },
						{ "isNew", isNew },
						{ "order", order },
					};

					// Maps in any category other than "Classic" or "Advanced" are left out of the
					// result.
					switch (x.ChallengeCategory)
					{
						case "Classic":
							classicChallengesData.Add(challengeData);
							break;
						case "Advanced":
							advancedChallengesData.Add(challengeData);
							break;
						default:
							break;
					}
				}
			}

			// The advanced group asks for a prompt until the "Classic" category is in the
			// completed list.
			var advancedNeedsPrompt = !completedChallengesCategories.Contains("Classic");
			var retVal = new
			{
				classic = new
				{
					challenges = classicChallengesData.OrderBy(x => Convert.ToInt32(x["order"], System.Globalization.CultureInfo.InvariantCulture)).ToList(),
					needsPrompt = false,
					prompt = "",
				},
				advanced = new
				{
					challenges = advancedChallengesData.OrderBy(x => Convert.ToInt32(x["order"], System.Globalization.CultureInfo.InvariantCulture)).ToList(),
					needsPrompt = advancedNeedsPrompt,
					prompt = advancedNeedsPrompt ? Ixtarex.Engine.LocalizationManager.ResolveStringId("menu.ChallengeRequirement") : "",
				},
			};

			// Maps are marked as seen only after the isNew flags have been copied into the result,
			// so this call still reports them as new.
			SetAllChallengesAsSeen();
			return retVal;
		}

		private Dictionary<string, object> NativeHasChallenge()
		{
			var ret = new Dictionary<string, object>();
			ret["unlocked"] = IsFeatureUnlocked(WorldMapFeatures.Challenge);
			// Counts the progression entries still flagged new, which NativeGetChallenge clears.
			ret["newCount"] = ChallengeMapsProgression.Count(x => x.Value.IsNew);
			return ret;
		}

		private bool NativeStartChallenge(string id, bool scouting)
		{
			if (singlePlayerMaps == null)
				return false;

			// The id must match a MapFile in ChallengeMapsInfo; unknown ids fail before any fade.
			var challengeMap = singlePlayerMaps.ChallengeMapsInfo.FirstOrDefault(i => i.MapFile.Equals(id));
			if (challengeMap == null)
				return false;

			if (Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
			{
				// Here the scout view is matched by the current level path, not by a credential.
				if (challengeMap.MapFile == Scene.CurrentLevelPath)
				{
					if (!scouting)
						Scene.GetGameplay().GetComponent<AttackPhaseComponent>().FadeToAttackFromScoutMode();
					LeaveWorldMap(scouting);

					return true;
				}
			}

			var faderComponent = Scene.GetGlobalComponent<FaderManagerComponent>();
			if (faderComponent is object)
			{
				faderComponent.FadeOutWithAction(() => {
					StartChallengeMission(challengeMap.MapFile, scouting);
				});
			}
			else
			{
				StartChallengeMission(challengeMap.MapFile, scouting);
			}

			return true;
		}

		private void NativeRetryChallenge()
		{
			// Reuses the loaded level path as the challenge id and always restarts in attack mode.
			NativeStartChallenge(Scene.CurrentLevelPath, false);
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool StartChallengeMission(string mapFile, bool scouting)
		{
			// Only maps that already have a progression entry can be started.
			if (!ChallengeMapsProgression.ContainsKey(mapFile))
				return false;

			// The expense list is empty, so the same empty list goes to both the cost check and
			// LoadAttackMission.
			var expenses = new List<CurrencyAmount>();
			if (!scouting && !CanPayAttackCost(expenses))
				return false;

			// Nothing is loaded unless Command returns true for this call and its arguments.
			if (!this.Command("StartChallengeMission", mapFile, scouting))
				return false;

			LoadAttackMission(mapFile, scouting ? PhaseComponent.Phase.Scout : PhaseComponent.Phase.Attack, PhaseComponent.MissionType.Challenge, expenses);
			return true;
		}

		private bool NativeAttackNeutralPVE(string mapFile, bool scouting)
		{
			if (!HasTroopsCheck(scouting, true) || singlePlayerMaps == null)
				return false;

			if (Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
			{
				var neutralPVE = singlePlayerMaps.NeutralPVEMapsInfo.Where(x => x.MapFile == mapFile).FirstOrDefault();
				if (neutralPVE != null && neutralPVE.MapFile == Scene.CurrentLevelPath)
				{
					if (!scouting)
						Scene.GetGameplay().GetComponent<AttackPhaseComponent>().FadeToAttackFromScoutMode();

					LeaveWorldMap(scouting);
					return true;
				}
			}

			var faderComponent = Scene.GetGlobalComponent<FaderManagerComponent>();
			if (faderComponent is object)
			{
				faderComponent.FadeOutWithAction(() => {
					StartNeutralPVEMission(mapFile, scouting);
				});
			}
			else
			{
				StartNeutralPVEMission(mapFile, scouting);
			}

			return true;
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool StartNeutralPVEMission(string mapFile, bool scouting)
		{
			if (!HasTroopsCheck(scouting, true) || !CurrentNeutralPVEs.ContainsKey(mapFile))
				return false;

			// The cost comes from this node's own entry in CurrentNeutralPVEs.
			var expenses = GetNeutralPVEAttackCost(CurrentNeutralPVEs[mapFile]);
			if (!scouting && !CanPayAttackCost(expenses))
				return false;

			if (!this.Command("StartNeutralPVEMission", mapFile, scouting))
				return false;

			if (redirection is object)
			{
				// Returning from the mission puts the world map back on this neutral node.
				redirection.ReturnToWorldMap.WorldMapNodePosition = CurrentNeutralPVEs[mapFile].Position;
			}

			LoadAttackMission(mapFile, scouting ? PhaseComponent.Phase.Scout : PhaseComponent.Phase.Attack, PhaseComponent.MissionType.PvE, expenses);
			return true;
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool ResetOpponents()
		{
			if (!this.CheatCommand("ResetOpponents"))
				return false;

			return ResetOpponentsNow();
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool ReduceOpponentExpiration()
		{
			if (!this.CheatCommand("ReduceOpponentExpiration"))
				return false;

			return ReduceOpponentExpirationNow();
		}

		public bool ReduceOpponentExpirationNow()
		{
			for (int i = 0; i < Opponents.Count; i++)
			{
				// Every opponent now expires 120 seconds after the commander's current timestamp.
				Opponents[i].ExpirationDate = this.Scene.Commander.TimeStamp + TimeSpan.FromSeconds(120.0);
			}
			return true;
		}

		public bool ResetOpponentsNow()
		{
			//We need to call this from the live PvP server if want to reset the opponents
			if (this.Scene.Synchronization.IsServer)
			{
				// The handler is added once per request sent and removed in the handler when the
				// matching reply arrives.
				this.Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
				GamePortalRequest request = new GamePortalRequest("GSResetOpponents");
				request.AddArgument("serverKey", this.Scene.RoomServer.ServerKey);
				// The request is sent with ReceiveSessionRequired set to false.
				request.ReceiveSessionRequired = false;
				this.Scene.GamePortal.SendRequest(request);
			}
			// Returns true even on a client, where no request is sent.
			return true;
		}

		public void RefreshOpponentsWaitingList()
		{
			if (this.Scene.Synchronization.IsServer)
			{
				this.Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
				GamePortalRequest request = new GamePortalRequest("GSRefreshOpponentsWaitingList");
				this.Scene.GamePortal.SendRequest(request);
			}
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool ResetAllTLEs()
		{
			if (!this.CheatCommand("ResetAllTLEs"))
				return false;

			foreach (ActiveTleStatus activeTle in ActiveTles)
			{
				activeTle.Reset();
			}

			return true;
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool ResetNeutralPvEs()
		{
			if (!this.CheatCommand("ResetNeutralPvEs"))
				return false;

			CurrentNeutralPVEs.Clear();
			// This moves the last-added time back so the next timing check finds the interval long
			// over. For example, with NumberOfHoursBetweenNewNeutralPVE at 2, it goes back 25
			// hours.
			LastNewNeutralPVEAdded = Scene.Commander.TimeStamp - TimeSpan.FromHours(12 * NumberOfHoursBetweenNewNeutralPVE + 1);
			return true;
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool CompleteClassicChallenges()
		{
			if (!this.CheatCommand("CompleteClassicChallenges"))
				return false;

			if (singlePlayerMaps != null)
			{
				foreach (var challengeMap in singlePlayerMaps.ChallengeMapsInfo.Where(x => x.ChallengeCategory == "Classic"))
				{
					var levelPath = challengeMap.MapFile;
					var won = true;
					var stars = 0;
					var officers = 3;
					// Each Classic map is reported as won with 0 stars and 3 officers. The call
					// goes through the normal results path so progression updates as if played.
					var heroesOK = new List<int> { 0, 0, 0, 0 };
					OnSceneResults(levelPath, won, stars, officers, heroesOK, true, new List<int> { 0, 0, 0, 0 }, null);
				}
			}

			// Runs after all Classic maps are recorded as won, so unlocks see the completed
			// category.
			UnlockChallengeMissions();
			return true;
		}

		void GamePortal_RequestCompleted(GamePortalRequest request)
		{
			// The handler is subscribed once per request in flight, so one completion calls it
			// once per subscription with the same request; only the first call handles it.
			if (request == lastCompletedRequest)
				return;
			lastCompletedRequest = request;

			if (this.Scene.Synchronization.IsServer)
			{
				if (request.Request == "GSResetOpponents")
				{
					this.Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;
					var p = NetworkPacket.CreatePacket(this.Scene, NetworkPacketType.RPCPacket) as RPCPacket;
					// Reads response.data from the reply JSON.
					var data = request.ResponseJson["response"]["data"];
					var opponentsJson = data["opponents"].ToString();
					// The opponent list is sent to the other side by RPC and then applied locally,
					// so both ends hold the same data.
					p.BitStream.Write(new RPC("SetOpponents", this, opponentsJson));
					this.Scene.Synchronization.SendPacket(p, null, Ixtarex.Engine.NetworkComponent.PacketType.Unreliable, Ixtarex.Engine.SynchronizationComponent.Protocol.Client2Server);
					this.SetOpponents(opponentsJson);

					var opponentsWaitingListJson = data["opponentsWaitingList"].ToString();
					if (opponentsWaitingListJson != null)
					{
						p.BitStream.Write(new RPC("SetOpponentsWaitingList", this, opponentsWaitingListJson));
						this.Scene.Synchronization.SendPacket(p, null, Ixtarex.Engine.NetworkComponent.PacketType.Unreliable, Ixtarex.Engine.SynchronizationComponent.Protocol.Client2Server);
						this.SetOpponentsWaitingList(opponentsWaitingListJson);
					}
				}
				else if (request.Request == "GSRefreshOpponentsWaitingList")
				{
					this.Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;
					var data = request.ResponseJson["response"]["data"];
					// The waiting list is applied only when the reply includes it.
					if (data.Has("opponentsWaitingList"))
					{
						var p = NetworkPacket.CreatePacket(this.Scene, NetworkPacketType.RPCPacket) as RPCPacket;
						var opponentsWaitingListJson = data["opponentsWaitingList"].ToString();
						if (opponentsWaitingListJson != null)
						{
							p.BitStream.Write(new RPC("SetOpponentsWaitingList", this, opponentsWaitingListJson));
							this.Scene.Synchronization.SendPacket(p, null, Ixtarex.Engine.NetworkComponent.PacketType.Unreliable, Ixtarex.Engine.SynchronizationComponent.Protocol.Client2Server);
							this.SetOpponentsWaitingList(opponentsWaitingListJson);
						}
					}
				}
			}
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool AttackBot()
		{
			if (!HasTroopsCheck(false, true))
				return false;

			if (singlePlayerMaps == null)
				return false;

			var attackCost = GetAttackCost();

			if (!CanPayAttackCost(attackCost))
				return false;

			if (!this.CheatCommand("AttackBot"))
				return false;

			var buildScene = BuildScene;
			// A client that is not connected to a room attacks a random multiplayer map instead of
			// the stored BuildScene.
			if (!Scene.Synchronization.IsServer && Scene.RoomClient.State != RoomClientComponent.ConnectionState.Connected)
			{
				buildScene = singlePlayerMaps.HackGetRandomMultiplayerMap();
			}
			LoadAttackMission(buildScene, PhaseComponent.Phase.Attack, PhaseComponent.MissionType.PvP, attackCost, true);
			return true;
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool AttackPvPOpponent(string opponentCredential, bool scouting, bool isFriend)
		{
			if (!HasTroopsCheck(scouting, true) || singlePlayerMaps == null)
				return false;

			if (MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.PVP))
				return false;

			if (isFriend)
			{
				ClanComponent friendClan = base.GetComponent<ClanComponent>();
				// An empty credential is refused outright for friend attacks, as is one that is
				// neither a friend nor a guild member.
				if (string.IsNullOrEmpty(opponentCredential) || (!Scene.Friends.IsFriend(opponentCredential) && !(friendClan is object && friendClan.IsFromMyGuild(opponentCredential))))
					return false;
			}

			List<CurrencyAmount> attackCost;
			if (!isFriend)
			{
				attackCost = GetAttackCost();
			}
			else
			{
				// Friend attacks use a single default CurrencyAmount as their cost, and the check
				// below skips paying for friends and for scouting.
				attackCost = new List<CurrencyAmount>() { new CurrencyAmount() };
			}

			if (!scouting && !isFriend && !CanPayAttackCost(attackCost))
				return false;

			if (!this.Command("AttackPvPOpponent", opponentCredential, scouting, isFriend))
				return false;

			var buildScene = BuildScene;
			if (!Scene.Synchronization.IsServer && Scene.RoomClient.State != RoomClientComponent.ConnectionState.Connected)
			{
				buildScene = singlePlayerMaps.HackGetRandomMultiplayerMap();
			}
			var op = Opponents.FirstOrDefault(o => o.Credential.Equals(opponentCredential));
			// && binds tighter than ||, so a friend attack goes on even when the credential is not
			// in Opponents. Any other attack needs a matching opponent.
			if (!string.IsNullOrEmpty(opponentCredential) && op != null || isFriend)
			{
				// Only opponents found in the list have a world map position to return to.
				if (op != null && redirection is object)
				{
					redirection.ReturnToWorldMap.WorldMapNodePosition = op.Position;
				}

				LoadAttackMission(buildScene, scouting ? PhaseComponent.Phase.Scout : PhaseComponent.Phase.Attack, isFriend ? PhaseComponent.MissionType.FriendPvP : PhaseComponent.MissionType.PvP, attackCost, false, opponentCredential);
			}
			else
			{
				if (Scene.IsServer())
					Scene.Synchronization.SetError(SynchronizationComponent.ErrorModules.GameLogic.ToInt(), 1011, null, "menu.OpponentProfileLockException", null, false);

				return false;
			}

			return true;
		}

		[Ixtarex.Engine.RPCAttribute]
		public bool AttackPvPOpponentForRevenge(int activityIndex, bool scouting)
		{
			// activityIndex must be a valid index into ActivityFeed, from 0 to Count - 1.
			if (!HasTroopsCheck(scouting, true) || singlePlayerMaps == null || activityIndex < 0 || activityIndex >= ActivityFeed.Count)
				return false;

			var activity = ActivityFeed[activityIndex];
			// An activity where the defense held, or that was already avenged, cannot be attacked.
			if (activity.DefenseSuccessful || activity.RevengeCompleted)
				return false;

			var attackCost = new List<CurrencyAmount>();

			// Revenge against a friendly attack is allowed only as a scout. Other revenge attacks
			// must pass the check on an empty cost list.
			if (!scouting && (activity.AttackWasFriendly || !CanPayAttackCost(attackCost)))
				return false;

			if (!this.Command("AttackPvPOpponentForRevenge", activityIndex, scouting))
				return false;

			var buildScene = BuildScene;
			if (!Scene.Synchronization.IsServer && Scene.RoomClient.State != RoomClientComponent.ConnectionState.Connected)
			{
				buildScene = singlePlayerMaps.HackGetRandomMultiplayerMap();
			}
			if (!string.IsNullOrEmpty(activity.AttackerCredential))
			{
				// CurrentRevenge records which feed entry this mission avenges.
				CurrentRevenge = activityIndex;
				LoadAttackMission(buildScene, scouting ? PhaseComponent.Phase.Scout : PhaseComponent.Phase.Attack, activity.AttackWasFriendly ? PhaseComponent.MissionType.FriendPvP : PhaseComponent.MissionType.PvP, attackCost, false, activity.AttackerCredential);
				return true;
			}

			// When the activity has no attacker credential, no mission loads, even though Command
			// has already run.
			return false;
		}

		public bool NativeStartLivePVP(string type)
		{
			if (!HasVanguardTroopsCheck(false, true))
				return false;

			if (MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.Vanguard))
				return false;

			var vanguard = base.GetComponent<VanguardComponent>();
			// Live PvP needs at least one Vanguard visit and a brick count of 0 or more.
			if (!vanguard.VisitedOnce)
			{
				this.hud.ShowErrorMessage(LocalizationManager.FormatString("menu.VanguardNotReady"));
				return false;
			}
			else if (vanguard.Bricks < 0)
			{
				this.hud.ShowErrorMessage(LocalizationManager.ResolveStringId("menu.Vanguard_NegativeBricksWarning"));
				return false;
			}

			// An unrecognised type keeps the value -1 cast to LobbyRoomType, and that value is
			// passed on to LobbyFindRooms.
			LobbyComponent.LobbyRoomType roomType = (LobbyComponent.LobbyRoomType)(-1);
			if (type == "defender")
				roomType = LobbyComponent.LobbyRoomType.Defender;
			else if (type == "attacker")
				roomType = LobbyComponent.LobbyRoomType.Attacker;
			else if (type == "random")
				roomType = LobbyComponent.LobbyRoomType.Opponent;

			var missingCurrencies = GetLivePVPAttackCost();

			// The same variable is reused: after this call it holds only the currencies still
			// missing.
			currencyManager.HasCurrency(missingCurrencies, out missingCurrencies, base.GameObject);
			var gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
			if (gemConverter.CanBeConverted(missingCurrencies))
			{
				// The listener handles the IAP popup answer. When confirmed and still convertible,
				// it starts matchmaking; any other IAP answer shows "menu.ConversionCancelled".
				popupListener = hud.AddEventListener("PAYGEM_POPUP_PROMPT", new Action<System.Collections.Generic.Dictionary<string, object>>(
					(p) => {
						if (p["popupId"].Equals("IAP"))
						{
							if (p.ContainsKey("response") && p["response"].Equals("Confirmed"))
							{
								var missingAmount = missingCurrencies.Where(x => x.Currency == "Gem").Sum(x => x.Amount);
								var convertDict = new Dictionary<string, int>();
								convertDict.Add("Gem", missingAmount);
								if (gemConverter.CanBeConverted(missingCurrencies))
								{
									if (vanguard is object)
									{
										Scene.GetGlobalComponent<ProfileComponent>().LobbyFindRooms(roomType, vanguard.LivePVPMatchmakingChannel, 0);
										return;
									}
								}
							}
							hud.ShowErrorMessage(LocalizationManager.ResolveStringId("menu.ConversionCancelled"));
						}
					}));

				// When the popup shows, the method returns false and the listener goes on to
				// matchmaking. When it does not show, the listener is removed and matchmaking
				// starts below.
				if (!hud.ShowPayAttackCostPopup(missingCurrencies))
				{
					hud.RemoveEventListener(popupListener);
					popupListener = null;
				}
				else
				{
					return false;
				}
			}
			else
			{
				// If gems are missing, the no-gems event gets the summed gem shortfall; otherwise
				// a generic not-enough-resources message is shown.
				if (missingCurrencies.Any(x => x.Currency == "Gem"))
					DispatchEventNoGems(missingCurrencies.Where(x => x.Currency == "Gem").Sum(x => x.Amount));
				else
					hud.ShowErrorMessage("menu.NotEnoughResourceMsg");

				return false;
			}

			if (vanguard is object)
			{
				// Searches for a lobby of the chosen room type on the Vanguard matchmaking
				// channel, with 0 as the last argument.
				this.Scene.GetGlobalComponent<ProfileComponent>().LobbyFindRooms(roomType, vanguard.LivePVPMatchmakingChannel, 0);
			}
			return true;
		}
	}
}
