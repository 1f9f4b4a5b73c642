/*
 * Turns lobby, connectivity, purchase and synchronization events into named UI events for the
 * HUD's menu layer. Most handlers use one pattern: register a listener under a callback name,
 * dispatch a popup that carries that name, and when the popup answers the listener removes itself
 * and runs the follow-up, such as reconnecting, searching again, quitting live PVP or rechecking
 * disk space. Shared state includes showingOpponentPopup, the one-shot opponent-popup title and
 * message, the IAP time-limit flags and a cache of floating element managers keyed by event ID.
 * The three dispatch helpers near the end hide any scene loading animation and fade the HUD in
 * before showing their popup.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Game.Components.Utils;
using JsonFx.Json;

namespace Game
{
	partial class HUDComponent : MenuComponent
	{	
		/// <summary>
		/// The event data is ignored; opening the menu only triggers a maintenance check for the
		/// IAP shop.
		/// </summary>
		private void OnIAPMenuOpen(Dictionary<string, object> obj)
		{			
			MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.IAPShop);
		}


		/// <summary>
		/// Any chest opening refreshes the free lottery chest count; the event arguments are not
		/// inspected.
		/// </summary>
		private void tavern_OnChestOpened(object sender, TavernComponent.ChestOpenedArgs args)
		{
			UpdateAvailableFreeLotteryChestCount();
		}


		private void Lobby_LobbyConnectionStateChange(object sender, LobbyComponent.LobbyConnectionState newState, string message)
		{
			// Branch order matters: an Error that arrives while the lobby reports
			// SearchingLobbyRoom is handled here as a failed search and never reaches the later
			// Error branch. Servers ignore it, and clients search again with the same room type.
			if (Scene.Lobby.LobbyState == LobbyComponent.LobbyConnectionState.SearchingLobbyRoom && newState == LobbyComponent.LobbyConnectionState.Error)
			{
				if (!Scene.IsServer())
				{
					// The incremented counter goes to LobbyFindRooms, so each retry carries its
					// attempt number; after three failed searches the call passes 3.
					Scene.Lobby.FindRoomsRetryCount += 1;
					// try again to find an opponent like you
					Scene.GetGlobalComponent<ProfileComponent>().LobbyFindRooms(
						Scene.Lobby.RoomType,
						-1,
						Scene.Lobby.FindRoomsRetryCount);
				}
			}
			else if (newState == LobbyComponent.LobbyConnectionState.ConnectedToLobbyRoom)
			{
				// The flag keeps a repeated ConnectedToLobbyRoom from stacking popups. It is reset
				// when the room is left, when a PVP room connection starts, or on an Error that
				// does not follow leaving the room.
				if (!showingOpponentPopup)
				{
					showingOpponentPopup = true;
				
					Dictionary<string, object> eventData = new Dictionary<string, object>();
					// The pending title and message are used once and then cleared, so the next
					// popup falls back to default text unless something sets them again, as
					// ShowError and AutoFindNewOpponent do.
					if (LivePVPOpponentSearchPopupTitle != null)
					{
						eventData["title"] = LivePVPOpponentSearchPopupTitle;
						LivePVPOpponentSearchPopupTitle = null;
					}
					if (LivePVPOpponentSearchPopupMessage != null)
					{
						eventData["text"] = LivePVPOpponentSearchPopupMessage;
						LivePVPOpponentSearchPopupMessage = null;
					}
					DispatchEvent("SHOW_OPPONENT_POPUP", eventData);
					DispatchEvent("UPDATE_OPPONENT_BUTTON_VISIBILITY", new { showOpponentButton = true });
				}
			}
			else if ( newState == LobbyComponent.LobbyConnectionState.LeftLobbyRoom ||
					  newState == LobbyComponent.LobbyConnectionState.ConnectedToPVPGSRoom ||
					  newState == LobbyComponent.LobbyConnectionState.ConnectToPVPGSRoom ||
				      newState == LobbyComponent.LobbyConnectionState.ConnectingToPVPGSRoom )
			{
				DispatchEvent("HIDE_OPPONENT_POPUP");
				showingOpponentPopup = false;
			}
			else if (newState == LobbyComponent.LobbyConnectionState.Error)
			{
				// An error after leaving the lobby room shows a connection popup, and dismissing
				// it starts AutoFindNewOpponent. Only developer profiles see the raw message
				// appended below the localized text.
				if (Scene.Lobby.LobbyState == LobbyComponent.LobbyConnectionState.LeftLobbyRoom)
				{
					AddEventListener("ON_ERROR_DISCONNECT", AutoFindNewOpponent);
					DispatchEvent("HIDE_LOADING_PENDING");
					PlayerProfileComponent profileComp = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
					if( profileComp != null && profileComp.IsDeveloper ){
						DispatchEventOnError(new { callback = "ON_ERROR_DISCONNECT", title = LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle"), text = LocalizationManager.ResolveStringId("menu.ConnectionTryAgain") + "\n" + message });
					}else{
						DispatchEventOnError(new { callback = "ON_ERROR_DISCONNECT", title = LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle"), text = LocalizationManager.ResolveStringId("menu.ConnectionTryAgain") });
					}
				}
				else
				{
					DispatchEvent("HIDE_OPPONENT_POPUP");
					showingOpponentPopup = false;
				}
			}
			else if (newState == LobbyComponent.LobbyConnectionState.SearchingLobbyRoom)
			{
				// show search button on search status
				DispatchEvent("UPDATE_OPPONENT_BUTTON_VISIBILITY", new { showOpponentButton = true });
			}
		}


		/// <summary>
		/// The handler unsubscribes itself first because ShowNoInternetMessage subscribes it again
		/// before each test, so every test gets exactly one response.
		/// </summary>
		private void RoomClient_InternetAvailabilityUpdated(object sender)
		{
			Scene.RoomClient.InternetAvailabilityUpdated -= RoomClient_InternetAvailabilityUpdated;
			ManageInternetAvailabilityPopup(Scene.RoomClient.InternetAvailable);
		}


		private void RoomClient_InternetAvailabilityChanged(object sender, bool internetAvailable)
		{
			ManageInternetAvailabilityPopup(internetAvailable);
		}


		/// <summary>
		/// This does nothing unless the command flow is client controlled. Loading is hidden
		/// whether or not the connection is up, but the error appears only when it is down.
		/// Dismissing the error runs ShowNoInternetMessage, which tests again, so the cycle repeats
		/// until internet is available.
		/// </summary>
		private void ManageInternetAvailabilityPopup(bool internetAvailable)
		{
			if (Scene.Synchronization.CommandFlow == SynchronizationComponent.CommandFlowType.ClientControlled)
			{
				DispatchEvent("HIDE_LOADING", new { });
				if (!internetAvailable)
				{
					DispatchEvent("HIDE_ALL_POPUPS");
					AddEventListener("ON_ERROR_DISCONNECT", ShowNoInternetMessage);
					DispatchEventOnError(new { callback = "ON_ERROR_DISCONNECT", title = LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle"), text = LocalizationManager.ResolveStringId("menu.ConnectionFailed") });
				}
			}
		}


		/// <summary>
		/// Colour of a text hint, passed as the side argument of ShowTextHint.
		/// </summary>
		public enum HUDTextHintColor
		{
			RED = 3,
		}

		/// <summary>
		/// The arguments are forwarded unchanged as fields of a SHOW_TEXT_HINT event, and no
		/// validation happens here.
		/// </summary>
		public void ShowTextHint(string Text, int Seconds, int Side, string Image = null, bool SkipForceHide = false)
		{
			DispatchEvent("SHOW_TEXT_HINT", new {txt = Text, sec = Seconds, side = Side, img = Image, skip = SkipForceHide } );
		}


		/// <summary>
		/// This runs after the no-internet popup is dismissed and shows a loading screen with no
		/// cancel button. The availability handler is subscribed before the test starts, so a
		/// result raised during TestInternetAvaibility is not missed.
		/// </summary>
		void ShowNoInternetMessage(Dictionary<string, object> result)
		{
			RemoveEventListener(ShowNoInternetMessage);
			DispatchEventShowLoading(new { text = LocalizationManager.ResolveStringId("menu.ReconnectPrompt") });
			DispatchEvent("HIDE_LOADING_CANCEL_BUTTON", new { });
			Scene.RoomClient.InternetAvailabilityUpdated += RoomClient_InternetAvailabilityUpdated;
			Scene.RoomClient.TestInternetAvaibility();
		}


		/// <summary>
		/// The cached managers are disposed before the base unloading runs.
		/// </summary>
		protected override void OnMenuUnloading()
		{
			DisposeFloatingElementManagers();
			base.OnMenuUnloading();
		}


		/// <summary>
		/// Managers are fetched lazily through a static script call and cached per event ID. A null
		/// result is cached too, so getManager is not called again for that ID until the cache is
		/// cleared.
		/// </summary>
		private ASCharacter GetFloatingElementManager(string eventID)
		{
			ASCharacter asc;
			if (!floatingElementManagers.TryGetValue(eventID, out asc))
			{
				asc = InvokeStaticMethod<ASCharacter>("managers", "FloatingElementManager", "getManager", eventID);
				floatingElementManagers[eventID] = asc;
			}
			return asc;
		}


		/// <summary>
		/// Null entries are skipped. Clearing the cache afterwards makes later lookups fetch new
		/// managers instead of returning disposed ones.
		/// </summary>
		private void DisposeFloatingElementManagers()
		{
			foreach (ASCharacter asc in floatingElementManagers.Values)
			{
				if (asc != null)
				{
					asc.Dispose();
				}
			}
			floatingElementManagers.Clear();
		}


		// this method exists because "new" is not allowed in scripting
		public FloatingElement CreateFloatingElement(string eventID, int id, object data)
		{
			return new FloatingElement(eventID, id, data, this);
		}


		// this method exists because "new" is not allowed in scripting and because generics are abused
		public FloatingElement<T> CreateFloatingElement<T>(string eventID, int id, T data)
		{
			return new FloatingElement<T>(eventID, id, data, this);
		}


		/// <summary>
		/// The OnRemove callback removes the popup from the list, so the list holds only popups
		/// that are still showing. Adding the same popup twice subscribes it twice.
		/// </summary>
		public void AddCollectText(ResourceCollectTextPopup text)
		{
			text.OnRemove += () => resourceCollectTexts.Remove(text);
			resourceCollectTexts.Add(text);
		}


		/// <summary>
		/// It returns true when the message was shown, so callers can stop their own flow.
		/// </summary>
		private bool TryShowNotEnoughSpaceMessage()
		{
			if (!PlatformInfo.HasEnoughDiskSpace())
			{
				ShowNotEnoughSpaceMessage();
				return true;
			}
			return false;
		}


		/// <summary>
		/// Title and text are passed raw with localize set, instead of being resolved here like the
		/// other popups. Dismissing the popup runs NotEnoughSpace, which shows it again while disk
		/// space is still short.
		/// </summary>
		private void ShowNotEnoughSpaceMessage()
		{
			AddEventListener("NOT_ENOUGH_SPACE", NotEnoughSpace);
			DispatchEventOnError(
				new { callback = "NOT_ENOUGH_SPACE",
				title = "Error",
				text = "menu.NoSpaceDevice",
				localize = true });
		}


		private void NotEnoughSpace(Dictionary<string, object> result)
		{
			RemoveEventListener(NotEnoughSpace);
			if (!PlatformInfo.HasEnoughDiskSpace())
			{
				ShowNotEnoughSpaceMessage();
			}
		}


		/// <summary>
		/// It returns true when an optional update prompt was shown.
		/// </summary>
		private bool TryShowUpdateMessage()
		{
			if (Scene.CRM.IsVersionUpdateOptional())
			{
				ShowUpdateMessage();
				return true;
			}
			return false;
		}


		private void ShowUpdateMessage()
		{
			AddEventListener("UPDATE_GAME", UpdateGame);
			DispatchEvent("SHOW_CONFIRM",
				new { callback = "UPDATE_GAME",
				title = LocalizationManager.ResolveStringId("notifications.Notification_UpdateTitle"),
				text = LocalizationManager.SelectFont(Scene.CRM.GetUpdateStatusMessage()),
				localize = true,
				ok = "menu.GenericLabelOK",
				cancel = "menu.GenericLabelCANCEL" });
		}


		/// <summary>
		/// The update status is cleared whether the player confirmed or cancelled. A missing
		/// "confirmed" key throws KeyNotFoundException, and any value other than a boxed true
		/// counts as a cancel.
		/// </summary>
		private void UpdateGame(Dictionary<string, object> result)
		{
			Scene.CRM.SetVersionUpdateStatus("");
			RemoveEventListener(UpdateGame);
			if (result["confirmed"].Equals(true))
			{	
				MenuManager.IGBShowGameUpdate();
			}
		}


		/// <summary>
		/// After a purchase completes, this plays the reward animation with the per-resource diff,
		/// closes the transaction and pending UI, blocks unlock popups immediately, and clears the
		/// pending item.
		/// </summary>
		private void IAP_OnBuyComplete(Dictionary<string, int> diff)
		{
			DispatchEvent("SHOW_IAPMENU_ANIMATION", diff);
			DispatchEvent("IAP_TRANSACTION_COMPLETE");
			DispatchEvent("HIDE_LOADING_PENDING");
			if (Scene.GetPlayer(false) != null)
			{
				UnlockNotificationComponent unlockNotification = Scene.GetPlayer(false).GetComponent<UnlockNotificationComponent>();
				if (unlockNotification != null)
				{
					unlockNotification.SetPopupBlockingImmediately(true);
				}
			}
			
			m_pendingIapItem = null;
		}
		
		/// <summary>
		/// The cast unboxes m_tier, so the stored value must be a boxed float; it is then truncated
		/// to int, so 4.9 becomes 4.
		/// </summary>
		private void IAP_OnBuy(object sender, JsonValue eventValue)
		{
			PlayerProfileComponent playerProfile = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
			if(m_pendingIapItem != null && playerProfile != null)
			{
				float tier = (float)m_pendingIapItem["m_tier"];
				playerProfile.SetLastAmountSpentCommand((int)tier);
			}
		}
		
		/// <summary>
		/// The first-frame flag lets ShowTimeLimit animate the popup only on its first dispatch.
		/// </summary>
		private void StartTimeLimitDisplayed()
		{
			timeLimitDisplayed = true;
			timeLimitFirstFrameDisplayed = true;
			AddEventListener("END_LIM_DISPLAY", EndLimDisplay);
		}
		
		/// <summary>
		/// The optional argument lets ShowTimeLimit call this directly as well as through the
		/// END_LIM_DISPLAY listener. Clearing cheatLimitation makes later lookups fall back to
		/// MenuManager's expiration.
		/// </summary>
		private void EndLimDisplay(Dictionary<string, object> args = null)
		{
			cheatLimitation = null;
			timeLimitDisplayed = false;
			RemoveEventListener(EndLimDisplay);
		}

		/// <summary>
		/// cheatLimitation, when set, overrides the IAP limit expiration. With an expiration of
		/// 12:00:30 and a timestamp of 12:00:00 this returns 30 seconds; at or after the expiration
		/// it returns null.
		/// </summary>
		private Time? GetLimitRemainingTime()
		{
			DateTime expiration;
			if (cheatLimitation.HasValue)
			{
				expiration = cheatLimitation.Value;
			}
			else
			{
				expiration = MenuManager.GetIAPLimitExpiration();
			}

            if (Scene.CRM.UnsynchronizedTimesamp < expiration)
			{
                return Time.FromSeconds((float)(expiration - Scene.CRM.UnsynchronizedTimesamp).TotalSeconds);
			}

			return null;
		}
		
		private void ShowTimeLimit()
		{
			// Each call dispatches the popup again with the current remaining time, and
			// skipAnimation is set on every call after the first. When the time is up, all popups
			// are hidden and the display ends.
			if (GetLimitRemainingTime().HasValue)
			{
				bool first = timeLimitFirstFrameDisplayed;
				timeLimitFirstFrameDisplayed = false;
				
				string remainingTime = DateTimeUtil.FormatTime(GetLimitRemainingTime().Value);

				// we need to do FormatString first because there are still mods which require it (e.g. SC)
				// then call ResolveStringId again because the string ID likely contains a parameter of its own
				string message = LocalizationManager.ResolveStringId(LocalizationManager.FormatString("crm.IapDescription", remainingTime));
				string title = LocalizationManager.ResolveStringId(LocalizationManager.FormatString("crm.IapLimitTitle"));
				DispatchEventOnError(new { text = message,
					title,
					callback = "END_LIM_DISPLAY",
					skipAnimation = !first });
			}
			else
			{
				DispatchEvent("HIDE_ALL_POPUPS");
				EndLimDisplay();
			}
		}
		
		/// <summary>
		/// A success leaves everything as it is. Every failure closes the loading and transaction
		/// UI and then picks a message by response code; the generic and not-delivered messages
		/// include the numeric code.
		/// </summary>
		private void IAP_OnBuyRequestResponse(object sender, IAPBuyRequestResponseArgs args)
		{
			if (args.responseCode != ResponseCode.SUCCESS)
			{
				DispatchEvent("HIDE_LOADING_PENDING");
				DispatchEvent("IAP_TRANSACTION_COMPLETE");
				if (args.responseCode == ResponseCode.RESULT_FAIL_ITEM_ALREADY_OWNED)
				{
					DispatchEventOnError(new { text = LocalizationManager.ResolveStringId("menu", "GuildTroopTimerMsg") });
				}
				else if (args.responseCode == ResponseCode.EUserBail)
				{
					DispatchEventOnError(new { text = LocalizationManager.ResolveStringId("crm", "TransactionCancelled") });
				}
				else if (args.responseCode == ResponseCode.ENotInitialized)
				{
					DispatchEventOnError(new { text = LocalizationManager.FormatString("crm.TransactionNotDelivered", (int)args.responseCode) });
				}
				else
				{
					string message = LocalizationManager.FormatString("crm.TransactionFailed", (int)args.responseCode);
					DispatchEventOnError(new { text = message });
				}
			}
		}
		
		/// <summary>
		/// A non-empty limit message only starts the time-limit display; ShowTimeLimit builds its
		/// own text instead of showing this message.
		/// </summary>
		private void IAP_OnFail(object sender, IAPFailEventArgs args)
		{
			DispatchEvent("IAP_TRANSACTION_COMPLETE");
			DispatchEvent("HIDE_LOADING_PENDING");
			if (! string.IsNullOrEmpty(args.transactionLimitMessage))
			{
				StartTimeLimitDisplayed();
			}
		}


		/// <summary>
		/// The restart button is offered only for replays in command mode.
		/// </summary>
		void attackPhase_OnBattleFinished(object sender, AttackPhaseComponent.OnBattleFinishedArgs e)
		{
			if (Scene.LevelReplay != null && Scene.LevelReplay.ReplayMode == ReplayComponent.ReplayModeType.Commands)
			{
				DispatchEvent("SHOW_REPLAY_RESTART");
			}
		}
		
		void constructor_BuildingBuilding(object sender, BuildingComponent e)
		{
			UpdateAvailableBuildingCount();
		}


		void RoomClient_ConnectionStateWillChange(object sender, RoomClientComponent.ConnectionState newState)
		{
            // An error is shown on a rejection, or on a disconnection unless the client is already
            // Rejected, so a rejection is not followed by a second popup when the disconnection
            // arrives.
            if (newState == RoomClientComponent.ConnectionState.Rejected && newState != RoomClientComponent.ConnectionState.Disconnected ||
                newState == RoomClientComponent.ConnectionState.Disconnected && Scene.RoomClient.State != RoomClientComponent.ConnectionState.Rejected)
			{
				// The social-conflict and no-activity flags each suppress one occurrence and are
				// reset as they are used.
				if (socialWillDisconnectForSocialConflictChange)
				{
					socialWillDisconnectForSocialConflictChange = false;
					return;
				}
                
				if (DisconnectNoActivityTimeout)
				{
					DisconnectNoActivityTimeout = false;
					return;
				}

                // During anonymous sharing, only a rejection shows the popup, and the
                // transfer-code handler is unsubscribed first.
                if (IsDisconnectedForAnonymousSharing && newState != RoomClientComponent.ConnectionState.Rejected) 
                    return;

                if (IsDisconnectedForAnonymousSharing && newState == RoomClientComponent.ConnectionState.Rejected)
                    GameApplication.Instance.AnonymousSharingMgr.OnAnonymousTransferCodeResult -= AnonymousTransferCodeResultHandler;

                DispatchEvent("HIDE_LOADING", new { });
                AddEventListener("ON_ERROR_DISCONNECT", Disconnect);
			    DispatchEventOnError(new { callback = "ON_ERROR_DISCONNECT", title = LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle"), text = LocalizationManager.ResolveStringId("menu.ConnectionFailed") });
			}
		}


		void RoomClient_BadConnection(object sender, bool isBadConnection)
		{
			DispatchEvent("BAD_CONNECTION", new { isBadConnection });
		}
		
		/// <summary>
		/// A desync replay jumps to its last frame when its first Phase-tagged value equals Attack;
		/// FirstOrDefault gives 0 when no frame is tagged. Other replays switch the HUD to Attack
		/// and then Replay, so Replay is the last mode applied.
		/// </summary>
		void Replay_OnReplayStarted(object sender)
		{
			if(((ReplayComponent)sender).GetReplay().HasTag("DesyncReplay"))
			{
				int index = ((ReplayComponent)sender).GetReplay().Frames.Last().FrameId;
				if (((ReplayComponent)sender).GetReplay().GetTaggedFrames("Phase").FirstOrDefault() == (int)PhaseComponent.Phase.Attack)
				{
					Scene.Commander.Seek(index);
				}
			}
			else
			{
				DispatchEvent("ON_MODE_CHANGE", new { mode = HudMode.Attack.ToInt() });
				DispatchEvent("ON_MODE_CHANGE", new { mode = HudMode.Replay.ToInt() });
			}
		}


		private string NativeReplayTimeLeft()
		{
			// Calculs are done in native when replaying through relay, so in that case the result may be negative since replay end tick is overridden by the relay
			// Just return an empty string, that way the native code will keep the previous value and won't affect the countdown's clock
			if (attackPhase.ReplayTimeLeft() == Time.Zero)
				return "";
			else
				return DateTimeUtil.FormatTime(attackPhase.ReplayTimeLeft());
		}


		/// <summary>
		/// Each return to the foreground rechecks disk space; the isEnterForeground flag is not
		/// read.
		/// </summary>
		private void Application_EnterForeground(bool isEnterForeground)
		{
			if (!PlatformInfo.HasEnoughDiskSpace())
			{
				ShowNotEnoughSpaceMessage();
			}
		}


		/// <summary>
		/// After the counters refresh, a pending menu redirection is pushed once and cleared so it
		/// is not pushed again, and the world-map return is reset. Without one, the redirection
		/// component decides whether to show the world map.
		/// </summary>
		public override void OnPostStart()
		{
			UpdatePlayerInfos(false);
			UpdateAvailableBuildingCount();
			UpdateAvailableFreeLotteryChestCount();

			RedirectionComponent redirection = Scene.GetGlobalComponent<RedirectionComponent>();
			if (redirection != null)
			{
				if (redirection.FlashMenuRedirection != null)
				{
					DispatchEvent("PUSH_MENU", new { menu = redirection.FlashMenuRedirection });
					redirection.FlashMenuRedirection = null;

					redirection.ReturnToWorldMap.Reset();
				}
				else
				{
					redirection.ShowWorldMapIfNecessary();
				}
			}
		}

		
		void Synchronization_OnError(object sender, int module, int errorCode, string title, string message, string debugInfo, bool disconnect)
		{
			ShowError(sender, module, errorCode, title, message, debugInfo, disconnect);
		}


		/// <summary>
		/// With disconnect set, live-PVP invalid-packet errors end by quitting the live game. Other
		/// errors clear the host and offer a reconnect, unless the error is a desync jerk. Without
		/// disconnect, the errors are bans, raid or attack locks shown as a red line, a live-PVP
		/// attack that restarts the search, and a default popup.
		/// </summary>
		public void ShowError(object sender, int module, int errorCode, string title, string message, string debugInfo, bool disconnect, string button = null)
		{
			if (disconnect)
			{
				if (module == SynchronizationComponent.ErrorModules.OnServerSendInvalidPacket.ToInt() && (errorCode == SynchronizationComponent.Errors.IS_LIVE_PVP_BUILD.ToInt() || errorCode == SynchronizationComponent.Errors.IS_LIVE_PVP_ATTACK.ToInt()))
				{
					AddEventListener("ON_ERROR_DISCONNECT", DisconnectFromLivePVP);
					
					string debugString = "";
					// The debug suffix is added only for known modules other than
					// INVALID_RESPONSE. For module 3 and code 12 it is two newlines, the
					// error-code label, "3-12" and then any debug info.
					if (module != SynchronizationComponent.ErrorModules.Unknow.ToInt() && module != SynchronizationComponent.ErrorModules.INVALID_RESPONSE.ToInt())
					{
						debugString = string.Format("\n\n{0} {1}-{2} {3}", LocalizationManager.ResolveStringId("menu.ErrorCodeMsg"), module, errorCode, (string.IsNullOrEmpty(debugInfo) ? "" : debugInfo));
					}

					// The message is resolved only when it is non-empty; otherwise the text is a
					// space followed by the debug suffix.
					DispatchEventOnError(new { callback = "ON_ERROR_DISCONNECT", button, title = LocalizationManager.ResolveStringId(title), text = string.Format("{0} {1}", (string.IsNullOrEmpty(message) ? "" : LocalizationManager.ResolveStringId(message)), debugString) });
				}
				else
				{
					// The host is kept only for INVALID_PACKET_BOOT_CRM invalid packets.
					if (module != SynchronizationComponent.ErrorModules.OnServerSendInvalidPacket.ToInt() || errorCode != SynchronizationComponent.Errors.INVALID_PACKET_BOOT_CRM.ToInt())
					{
						Scene.RoomClient.ClearHost();
					}
					
					if (module != SynchronizationComponent.ErrorModules.OnServerSendInvalidPacket.ToInt() || errorCode != SynchronizationComponent.Errors.DESYNCH_JERK.ToInt()) // Do not show error for jerks
					{
						AddEventListener("ON_ERROR_DISCONNECT", Disconnect);
						
						string debugString = "";

						// When the opponent leaves during build or vanguard build, the message is
						// replaced with already-resolved text, which the dispatch below passes
						// through ResolveStringId again.
						if (module == SynchronizationComponent.ErrorModules.INVALID_RESPONSE.ToInt()
						    && errorCode == SynchronizationComponent.Errors.IS_LIVE_PVP_ATTACK.ToInt()
						    && (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build || Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild))
						{
							message = LocalizationManager.ResolveStringId("menu.Error_OpponentLeftBattleRestart");
						}
						
						if (module != SynchronizationComponent.ErrorModules.Unknow.ToInt() && module != SynchronizationComponent.ErrorModules.INVALID_RESPONSE.ToInt())
						{
							debugString = string.Format("\n\n{0} {1}-{2} {3}", LocalizationManager.ResolveStringId("menu.ErrorCodeMsg"), module, errorCode, (string.IsNullOrEmpty(debugInfo) ? "" : debugInfo));
						}
						
						DispatchEventOnError(new { callback = "ON_ERROR_DISCONNECT", button, title = LocalizationManager.ResolveStringId(title), text = string.Format("{0} {1}", (string.IsNullOrEmpty(message) ? "" : LocalizationManager.ResolveStringId(message)), debugString) });
					}
				}
			}
			else
			{
				if (errorCode == ProfileComponent.GamePortalError.UserBannedFromGame.ToInt() || errorCode == ProfileComponent.GamePortalError.UserBannedFromGamePermissionRemoved.ToInt())
				{
					DispatchEvent("HIDE_LOADING", new { });
					string msgTitle = LocalizationManager.ResolveStringId("menu.ConnectionFailedTitle");
					ShowMessage(msgTitle, message);
				}
				else if (errorCode == ProfileComponent.GamePortalError.OpponentRaidLockException.ToInt() || errorCode == ProfileComponent.GamePortalError.CrystalUnderAttackError.ToInt() || errorCode == ProfileComponent.GamePortalError.CityUnderAttackError.ToInt())
				{
					DispatchRedLineOnError(message);
				}
				else if (errorCode == SynchronizationComponent.Errors.IS_LIVE_PVP_ATTACK.ToInt())
				{
					// This sets the message that the next ConnectedToLobbyRoom popup consumes. The
					// search restarts only if the profile has a VanguardComponent.
					LivePVPOpponentSearchPopupMessage = LocalizationManager.ResolveStringId("menu.Error_RestartingSearch");
					VanguardComponent vanguard = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().GetComponent<VanguardComponent>();
					if (vanguard != null)
					{
						// try again to find an opponent like you
						Scene.GetGlobalComponent<ProfileComponent>().LobbyFindRooms(
							LobbyComponent.LobbyRoomType.Random,
							-1,
							0);
					}
				}
				else
				{
					// For a destroyed crystal, the crystal data is refreshed before the popup
					// appears.
					if (errorCode == ProfileComponent.GamePortalError.CrystalIsDestroyedException.ToInt())
					{
						ClanComponent clanComponent = Scene.GetPlayer().GetComponent<ClanComponent>();
						clanComponent.Hack_NativeSetCrystalData();
					}
					
					DispatchEventOnError(new { title = LocalizationManager.ResolveStringId(title), text = LocalizationManager.ResolveStringId(message) });
				}
			}
		}


		/// <summary>
		/// When queue is true, the flag is passed to DispatchEvent and HIDE_LOADING_PENDING is
		/// skipped. Otherwise pending loading is hidden with the same data and the error is shown
		/// at once.
		/// </summary>
		public void DispatchEventOnError(object data, bool queue = false)
		{			
            GameApplication.Instance.HideLoadingMenuInScene(Scene);// In case a loading looping animation/thingie is being shown, hide it			

			DispatchEvent("FADE_IN", new { value = 1 });
			
			if (queue)
			{
				DispatchEvent("ON_ERROR", data, queue);
			}
			else
			{
				DispatchEvent("HIDE_LOADING_PENDING", data);
				DispatchEvent("ON_ERROR", data);
			}
		}


		/// <summary>
		/// This follows the same queue pattern as DispatchEventOnError but shows the localized
		/// message as a red-line error message.
		/// </summary>
		public void DispatchRedLineOnError(string message, bool queue = false)
		{
            GameApplication.Instance.HideLoadingMenuInScene(Scene);//This call is required to hide the loading so the popup comes up
			DispatchEvent("FADE_IN", new { value = 1 });
			
			if (queue)
			{
				DispatchEvent("SHOW_ERROR_MESSAGE", new { text = LocalizationManager.ResolveStringId(message) }, queue);
			}
			else
			{
				DispatchEvent("HIDE_LOADING_PENDING", new { text = LocalizationManager.ResolveStringId(message) });
				DispatchEvent("SHOW_ERROR_MESSAGE", new { text = LocalizationManager.ResolveStringId(message) });
			}
		}

		/// <summary>
		/// The queue flag is forwarded, and unlike the two error helpers neither path hides pending
		/// loading.
		/// </summary>
		public void DispatchEventShowLoading(object data, bool queue = false)
		{
            GameApplication.Instance.HideLoadingMenuInScene(Scene);// In case a loading looping animation/thingie is being shown, hide it	
			DispatchEvent("FADE_IN", new { value = 1 });
			
			if (queue)
			{
				DispatchEvent("SHOW_LOADING", data, queue);
			}
			else
			{
				DispatchEvent("SHOW_LOADING", data);
			}
		}


		/// <summary>
		/// It unpauses synchronization and clears the federated-services tracking flag. A client
		/// that is still connected goes back to build mode instead of reconnecting, and the
		/// reconnecting message is shown in both cases.
		/// </summary>
		private void Disconnect(Dictionary<string, object> result)
		{   
			Scene.Synchronization.Paused = false;
			
			RemoveEventListener(Disconnect);

			GlobalTrackingComponent tracking = Scene.GetGlobalComponent<GlobalTrackingComponent>();
			if (tracking != null)
				tracking.ConnectedToFedServices = null;

			if (Scene.RoomClient.State == RoomClientComponent.ConnectionState.Connected)
			{	
				Scene.GetPlayer().GetComponent<PlayerProfileComponent>().EnterBuildMode();
			}
			else
			{
				Scene.RoomClient.ReconnectClient();
			}
			
			ShowReconnectingMessage(true);
		}


		/// <summary>
		/// It quits the lobby game and asks the gameplay scene's HUD, which may be a different
		/// instance, to show its reconnecting message with false.
		/// </summary>
		private void DisconnectFromLivePVP(Dictionary<string, object> result)
		{
			RemoveEventListener(DisconnectFromLivePVP);
			Scene.Lobby.QuitGame();

			GameObject gameObject = GameplaySceneExtentions.GetGameplay(Scene);
			if (gameObject != null)
			{
				HUDComponent gameplayComponent = gameObject.GetComponent<HUDComponent>();
				if (gameplayComponent != null)
					gameplayComponent.ShowReconnectingMessage(false);
			}
		}


		/// <summary>
		/// This does what ShowError's live-PVP attack branch does, searching Random rooms with
		/// retry count 0. The lobby-error retry instead keeps the room type and the counter.
		/// </summary>
		private void AutoFindNewOpponent(Dictionary<string, object> result)
		{
			RemoveEventListener(AutoFindNewOpponent);
			LivePVPOpponentSearchPopupMessage = LocalizationManager.ResolveStringId("menu.Error_RestartingSearch");
			VanguardComponent vanguard = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().GetComponent<VanguardComponent>();
			if (vanguard != null)
			{
				// try again to find an opponent like you
				Scene.GetGlobalComponent<ProfileComponent>().LobbyFindRooms(
					LobbyComponent.LobbyRoomType.Random,
					-1,
					0);
			}
		}

		/// <summary>
		/// Customer care opens first, and the previous error is then shown again so the player
		/// returns to it.
		/// </summary>
		private void CustomerCare(Dictionary<string, object> result) 
		{
			MenuManager.IGBShowCustomerCare(1);
			RemoveEventListener(CustomerCare);
			ShowMessage(previousErrorTitle, previousErrorMessage);
		}
	}
}
