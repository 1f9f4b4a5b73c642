/*
 * Wires gameplay and profile events into the HUD menu and keeps the menu refreshed each frame.
 * Scene-wide routed events from upgrade, training, blacksmith, hero altar and card crafter
 * components reach private handlers, and most of these re-raise them as the HUD's own events.
 * Profile, VIP and vanguard changes funnel into UpdatePlayerInfos or UpdateGems, which push data
 * to the menu through DispatchEvent. OnUpdate drains work that the handlers and other callers left
 * behind, such as queued particle spawns, the stored building-confirmed args and a pending gem
 * refresh, and OnPostUpdate refreshes building options and collect texts. OnStop unsubscribes
 * these handlers and removes native function overrides, and the Needs...Button predicates decide
 * which action buttons a selected building gets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Logs;

namespace Game
{
	internal partial class HUDComponent : MenuComponent
	{
		/// <summary>
		/// Shows an error popup whose confirm action is the customer care listener registered just
		/// before it, under the same key that is passed as ConfirmButtonAction. The title and
		/// message arrive as string ids and are resolved only for display. Every call also records
		/// the ban tracking event.
		/// </summary>
		void ShowMessage(String title, String message)
		{
			AddEventListener("CUSTOMER_CARE", new Action<Dictionary<string, object>>(CustomerCare));
			DispatchEvent("ON_ERROR", new
			{
				ConfirmButtonAction = "CUSTOMER_CARE",
				Title = LocalizationManager.ResolveStringId(title),
				Message = LocalizationManager.ResolveStringId(message),
				ConfirmButtonText = "menu.CustomerCare"
			});

			// The raw ids are stored here, not the localized text that was shown.
			this.previousErrorTitle = title;
			this.previousErrorMessage = message;

			BITrackingManager.TrackBanEvent(true);
		}

		public void ShowReconnectingMessage(bool goToBuildPhase = true)
		{
			// The HUD is looked up on the scene's gameplay object rather than taken from this
			// instance; if none is found, nothing is shown and nothing is tracked.
			HUDComponent hud = GameplaySceneExtentions.GetGameplay(base.Scene).GetComponent<HUDComponent>();
			if (hud != null)
			{
				String messageToDisplay = "";
				// Two inputs pick the string: a timeout disconnect selects error wording and any
				// other disconnect selects a prompt, while goToBuildPhase false selects the
				// Vanguard variant. For example, a timeout with true gives
				// menu.Error_UnstableConnection, and no timeout with false gives
				// menu.Vanguard_ReturnTo.
				if (base.Scene.RoomClient.DisconnectedFromTimeout)
				{
					messageToDisplay = goToBuildPhase ? "menu.Error_UnstableConnection" : "menu.Error_VanguardConnection";
				}
				else
				{
					messageToDisplay = goToBuildPhase ? "menu.ReconnectPrompt" : "menu.Vanguard_ReturnTo";
				}
				
				// The hide-cancel event is dispatched after the loading overlay is shown, so it
				// applies to the overlay that was just opened.
				hud.DispatchEventShowLoading(new { Message = LocalizationManager.ResolveStringId(messageToDisplay) }, false);
				hud.DispatchEvent("HIDE_LOADING_CANCEL_BUTTON", new { });

				// Tracking is optional; a missing GameTrackingManagerComponent only skips the
				// notification.
				GameTrackingManagerComponent gameTracking = PlayerProfileSceneExtentions.GetPlayer(base.Scene).GetComponent<GameTrackingManagerComponent>();

				if (gameTracking != null)
				{
					gameTracking.OnShowReconnectingMessage();
				}
			}
		}

		/// <summary>
		/// On reconnect, the tracking context is reset to the build mission and phase before the
		/// prompt appears. In a PvP duel, the prompt is requested with goToBuildPhase false, which
		/// picks the Vanguard wording.
		/// </summary>
		void RoomClient_ReconnectToServer(object sender)
		{
			GlobalTrackingComponent globalTracking = base.Scene.GetGlobalComponent<GlobalTrackingComponent>();
			if (globalTracking != null)
			{
				globalTracking.ConnectAction_MissionType = PhaseComponent.MissionType.Build;
				globalTracking.ConnectAction_Phase = PhaseComponent.Phase.Build;
			}

			ShowReconnectingMessage(!this.attackPhase.IsPVPDuel);
		}

		void RoomClient_ServiceData(object sender, ServiceData ServiceData)
		{
			// A flashEvent payload is JSON with an event key and a data key, and the event name is
			// re-dispatched to the menu along with the data dictionary. If data is not a
			// dictionary, the as cast yields null and null is forwarded. A missing key throws
			// KeyNotFoundException from the dictionary indexer.
			if (ServiceData.GetName() == "flashEvent")
			{
				Dictionary<string, object> listParam = JsonFx.Json.JsonReader.Deserialize(ServiceData.GetValue()) as Dictionary<string, object>;
				DispatchEvent(listParam["event"].ToString(), listParam["data"] as Dictionary<String, Object>);
			}

			if (ServiceData.GetName() == "Matchmaking")
			{
				GlobalTrackingComponent globalTracking = base.Scene.GetGlobalComponent<GlobalTrackingComponent>();
				if (globalTracking != null)
				{
					// The value passes through null before it is set to true, so the property is
					// assigned a change even when it already held true.
					globalTracking.ConnectedToFedServices = null;
					globalTracking.ConnectedToFedServices = true;
				}
			}
		}

		/// <summary>
		/// Returns the touch from the Flash layer and reports true to the native caller in every
		/// case.
		/// </summary>
		private bool NativeReleaseTouchInput(int touchId)
		{
			InputManager.ReleaseFlashTouch(touchId);
			return true;
		}

		private bool NativeFlashStealAllTouches()
		{
			// The camera controls are reset before every currently pressed touch is locked to the
			// Flash layer; the method always returns true.
			base.Scene.MainCamera.GetComponent<CameraControlsComponent>().Reset();

			foreach (InputManager.touch t in InputManager.PressedTouches)
			{
				InputManager.LockTouchToFlash(t.touchId);
			}

			return true;
		}
		
		private void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
		{
			// OnDeployPhaseStart is raised only when entering a deploy phase, either regular or duel;
			// other phase changes are ignored.
			if (newPhase == AttackPhaseComponent.BattlePhase.Deploy || newPhase == AttackPhaseComponent.BattlePhase.DuelDeploy)
			{
				if (this.onDeployPhaseStart != null)
				{
					this.onDeployPhaseStart(this, EventArgs.Empty);
				}
			}
		}

		private void UpgradeComponent_AnyUpgradeStarted(object sender, UpgradeEventArgs args)
		{
			// The available building count is recomputed for every upgrade start, whatever the
			// source is. UPGRADE_PROCESSED is likewise dispatched for every start, including
			// sources that are not UpgradeComponent.
			UpdateAvailableBuildingCount();

			if (args.Source is UpgradeComponent)
			{
				UpgradeComponent upgrade = args.Source as UpgradeComponent;
				// Level 0 at upgrade start means a new construction, so BuildingStartedBuilding reports a building
				// being placed, not an upgrade.
				if (upgrade.Level == 0)
				{
					if (this.BuildingStartedBuilding != null)
					{
						this.BuildingStartedBuilding(this, new HUDComponent.BuildingEventArgs() { Building = upgrade.GameObject, BuildingName = upgrade.GetComponent<BuildingComponent>().BuildingName });
					}
				}
			}

			DispatchEvent("UPGRADE_PROCESSED");
		}

		private void UpgradeComponent_AnyUpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
		{
			// Every completion refreshes the available count, but only a completion reaching level
			// 1 raises buildingFinishedBuilding and passes the timer skipping infos along.
			UpdateAvailableBuildingCount();
			UpgradeComponent upgrade = args.Source as UpgradeComponent;

			// Level 0 == never built; Level 1 == the 1st upgrade
			if (upgrade.Level == 1)
			{
				if (this.buildingFinishedBuilding != null)
				{
					var buildingEventArgs = new HUDComponent.BuildingEventArgs();
					buildingEventArgs.Building = upgrade.GameObject;
					buildingEventArgs.BuildingName = upgrade.GetComponent<BuildingComponent>().BuildingName;
					buildingEventArgs.TimerSkippingInfos = args.TimerSkipping;

					this.buildingFinishedBuilding(this, buildingEventArgs);
				}
			}
		}

		private void UpgradeComponent_AnyUpgradeCancelled(object sender, UpgradeEventArgs args)
		{
			// Cancellation listeners are told about every UpgradeComponent source. The available
			// count is recomputed only when a BuildingUpgradeComponent cancels at level 0, which
			// means a construction that never finished.
			if (args.Source is UpgradeComponent)
			{
				UpgradeComponent upgrade = args.Source as UpgradeComponent;
				if (this.buildingCanceledBuilding != null)
				{
					var buildingEventArgs = new HUDComponent.BuildingEventArgs();
					buildingEventArgs.Building = upgrade.GameObject;
					buildingEventArgs.BuildingName = upgrade.GetComponent<BuildingComponent>().BuildingName;

					this.buildingCanceledBuilding(this, buildingEventArgs);
				}

				if (upgrade is BuildingUpgradeComponent && upgrade.Level == 0)
				{
					UpdateAvailableBuildingCount();
				}
			}
		}

		private void BuildingUpgradeComponent_AnyUpgradeConfirmed(object sender, RoutedEventArgs args)
		{
			UpgradeComponent upgrade = args.Source as UpgradeComponent;
			if (upgrade != null)
			{
				// A confirmation on an object that carries a KeepComponent raises
				// OnKeepLevelChanged with the upgrade itself.
				KeepComponent keepComponent = upgrade.GetComponent<KeepComponent>();
				if (keepComponent != null)
				{
					if (this.OnKeepLevelChanged != null)
					{
						this.OnKeepLevelChanged(this, new HUDComponent.KeepLevelChangedArgs() { Upgrade = upgrade });
					}
				}
			}

			if (upgrade.Level == 1)
			{
				if (this.buildingConfirmedBuilding != null)
				{
					// Only the args are captured here; OnUpdate raises BuildingConfirmedBuilding with them
					// and then clears them. A second confirm before the next update overwrites the
					// first, so only the latest one fires.
					this.buildingConfirmedBuildingEventArgs = new HUDComponent.BuildingEventArgs();
					this.buildingConfirmedBuildingEventArgs.Building = upgrade.GameObject;
					this.buildingConfirmedBuildingEventArgs.BuildingName = upgrade.GetComponent<BuildingComponent>().BuildingName;
				}
			}
		}

		/// <summary>
		/// This handler and the training, card crafting, blacksmith and hero altar handlers below
		/// it forward the scene event to the HUD's own event. They pass this HUD as the sender and
		/// the original args unchanged, and they raise nothing when no one is subscribed.
		/// </summary>
		private void AnyTrainingStarted(object sender, TrainingGroundComponent.TrainingStartedEventArgs args)
		{
			if (this.troopsStartedTraining != null)
			{
				this.troopsStartedTraining(this, args);
			}
		}

		private void AnyTrainingCompleted(object sender, TrainingGroundComponent.TrainingCompletedEventArgs args)
		{
			if (this.troopsFinishedTraining != null)
			{
				this.troopsFinishedTraining(this, args);
			}
		}

		private void AnyTrainingCancelled(object sender, TrainingGroundComponent.TrainingCancelledEventArgs args)
		{
			if (this.troopsCanceledTraining != null)
			{
				this.troopsCanceledTraining(this, args);
			}
		}

		private void CardCrafterComponent_OnCardsCraftingStarted(object sender, CardCraftingStartedEventArgs args)
		{
			if (this.onCardsCraftingStarted != null)
			{
				this.onCardsCraftingStarted(this, args);
			}
		}

		private void CardCrafterComponent_OnCardsCrafted(object sender, CardCraftedEventArgs args)
		{
			if (this.onCardsCrafted != null)
			{
				this.onCardsCrafted(this, args);
			}
		}

		private void CardCrafterComponent_OnCardsCollected(object sender, CardCraftingCollectedEventArgs args)
		{
			if (this.onCardsCollected != null)
			{
				this.onCardsCollected(this, args);
			}
		}

		private void BlacksmithComponent_AnyUpgradeStarted(object sender, BlacksmithComponent.UpgradeEventArgs args)
		{
			if (this.blacksmithStartedUpgrade != null)
			{
				this.blacksmithStartedUpgrade(this, args);
			}
		}

		private void BlacksmithComponent_AnyUpgradeCancelled(object sender, BlacksmithComponent.UpgradeEventArgs args)
		{
			if (this.blacksmithCancelledUpgrade != null)
			{
				this.blacksmithCancelledUpgrade(this, args);
			}
		}

		private void HeroAltarComponent_AnyUpgradeStarted(object sender, HeroAltarComponent.UpgradeEventArgs args)
		{
			if (this.heroAltarStartedUpgrade != null)
			{
				this.heroAltarStartedUpgrade(this, args);
			}
		}

		private void HeroAltarComponent_AnyUpgradeCancelled(object sender, HeroAltarComponent.UpgradeEventArgs args)
		{
			if (this.heroAltarCancelledUpgrade != null)
			{
				this.heroAltarCancelledUpgrade(this, args);
			}
		}

		private void playerProfile_LevelChanged(object sender, PlayerProfileComponent.LevelUpEventArgs e)
		{
			// Level changes refresh the player info with no XP animation delay. XP changes, by
			// contrast, pass the event's DelayAnimation through.
			UpdatePlayerInfos(false);
		}

		private void playerProfile_XPChanged(object sender, PlayerProfileComponent.ProgressEventArgs e)
		{
			UpdatePlayerInfos(e.DelayAnimation);
		}

		private void playerProfile_GemsChanged(object sender, PlayerProfileComponent.ProgressEventArgs e)
		{
			// Gems use the event's NewValue instead of rereading the profile.
			UpdateGems(e.NewValue, e.DelayAnimation);
		}

		private void playerProfile_MedalsChanged(object sender, PlayerProfileComponent.ProgressEventArgs e)
		{
			UpdatePlayerInfos();
		}

		private void vanguard_MedalsChanged(object sender, EventArgs e)
		{
			UpdatePlayerInfos();
		}

		private void vip_VIPLevelChanged(object sender, VIPComponent.VIPLevelUpEventArgs e)
		{
			// Besides the player info, a VIP level change also recomputes the available building
			// count.
			UpdatePlayerInfos(false);
			UpdateAvailableBuildingCount();
		}

		private void vip_VIXPChanged(object sender, PlayerProfileComponent.ProgressEventArgs e)
		{
			UpdatePlayerInfos();
		}

		private void keepUpgrade_UpgradeCompleted(object sender, UpgradeCompletedEventArgs e)
		{
			UpdatePlayerInfos();
		}

		private void UpdateGems(int gems, bool delayAnimation)
		{
			// Negative gem counts are dropped without any dispatch.
			if (gems < 0)
				return;

			PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();

			// Gems and MaxGems carry the same value. The buy button shows only in the build phase,
			// and only when the freemium bar buttons are clickable. For example, 120 gems during
			// another phase sends Gems 120, MaxGems 120 and ShowBuyButton false.
			DispatchEvent("UPDATE_RESOURCES", new
			{
				Resources = new
				{
					Gems = gems,
					MaxGems = gems,
					DelayAnimation = delayAnimation,
					ShowBuyButton = ((phaseComponent.CurrentPhase == PhaseComponent.Phase.Build) && this.ShouldFreemiumBarButtonsBeClickable)
				}
			});
		}

		/// <summary>
		/// Undoes the HUD's hooks source by source: native overrides, profile events, routed scene
		/// handlers, social, room client, CRM, menu listeners, replay, battle phase and lobby. For
		/// plain C# events, removing a handler that was never added does nothing.
		/// </summary>
		public override void OnStop()
		{
			base.RemoveNativeFunctionOverride("NativeShowSponsorSendButtons");
			base.RemoveNativeFunctionOverride("NativeGoToWorldMap");
			base.RemoveNativeFunctionOverride("NativeFormatChatTime");
			base.RemoveNativeFunctionOverride("NativeRefreshRessources");
			base.RemoveNativeFunctionOverride("NativePrepareLoadingMenuCapture");
			base.RemoveNativeFunctionOverride("NativeGetPromoIcon");
			base.RemoveNativeFunctionOverride("NativePromoIconRedirect");
			base.RemoveNativeFunctionOverride("NativeIsGeolocationEnabled");

			// Subscriptions owned by the profile are removed only when a profile is bound. The VIP
			// and vanguard components are looked up again here rather than cached.
			if (this.playerProfile != null)
			{
				// The new Action wrapper matches the one that was subscribed, because delegate
				// equality compares the target and method, not the reference.
				this.playerProfile.OnIAPBuyComplete -= new Action<Dictionary<string, int>>(this.IAP_OnBuyComplete);
				this.playerProfile.LevelChanged -= playerProfile_LevelChanged;
				this.playerProfile.XPChanged -= playerProfile_XPChanged;
				this.playerProfile.GemsChanged -= playerProfile_GemsChanged;
				this.playerProfile.MedalsChanged -= playerProfile_MedalsChanged;
				this.playerProfile.OnPlayerNameSet -= this.PlayerProfileComponent_OnPlayerNameSet;
				VIPComponent vip = this.playerProfile.GetComponent<VIPComponent>();
				if (vip != null)
				{
					vip.VIXPChanged -= vip_VIXPChanged;
					vip.VIPLevelChanged -= vip_VIPLevelChanged;
				}

				VanguardComponent vanguardComponent = this.playerProfile.GetComponent<VanguardComponent>();
				if (vanguardComponent != null)
				{
					vanguardComponent.VanguardMedalsChanged -= new EventHandler(vanguard_MedalsChanged);
				}
			}

			base.Scene.RoomClient.ReconnectToServer -= RoomClient_ReconnectToServer;

			base.Scene.RemoveHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_AnyUpgradeCompleted);
			base.Scene.RemoveHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeStartedEvent, UpgradeComponent_AnyUpgradeStarted);
			base.Scene.RemoveHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeCancelledEvent, UpgradeComponent_AnyUpgradeCancelled);
			base.Scene.RemoveHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(BuildingUpgradeComponent.UpgradeConfirmedEvent, BuildingUpgradeComponent_AnyUpgradeConfirmed);
			base.Scene.RemoveHandler<TrainingGroundComponent.TrainingCompletedEventArgs>(TrainingGroundComponent.TrainingCompletedEvent, AnyTrainingCompleted);
			base.Scene.RemoveHandler<TrainingGroundComponent.TrainingStartedEventArgs>(TrainingGroundComponent.TrainingStartedEvent, AnyTrainingStarted);
			base.Scene.RemoveHandler<TrainingGroundComponent.TrainingCancelledEventArgs>(TrainingGroundComponent.TrainingCancelledEvent, AnyTrainingCancelled);

			base.Scene.RemoveHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeStartedEvent, BlacksmithComponent_AnyUpgradeStarted);
			base.Scene.RemoveHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCancelledEvent, BlacksmithComponent_AnyUpgradeCancelled);

			base.Scene.RemoveHandler<HeroAltarComponent.UpgradeEventArgs>(HeroAltarComponent.AnyUpgradeStartedEvent, HeroAltarComponent_AnyUpgradeStarted);
			base.Scene.RemoveHandler<HeroAltarComponent.UpgradeEventArgs>(HeroAltarComponent.AnyUpgradeCancelledEvent, HeroAltarComponent_AnyUpgradeCancelled);

			base.Scene.RemoveHandler<CardCraftingCollectedEventArgs>(CardCrafterComponent.OnCardsCollectedEvent, CardCrafterComponent_OnCardsCollected);
			base.Scene.RemoveHandler<CardCraftedEventArgs>(CardCrafterComponent.OnCardsCraftedEvent, CardCrafterComponent_OnCardsCrafted);
			base.Scene.RemoveHandler<CardCraftingStartedEventArgs>(CardCrafterComponent.OnCardsCraftingStartedEvent, CardCrafterComponent_OnCardsCraftingStarted);

			base.Scene.Social.OnSocialLoginStateChangeEvent -= SocialComponent_OnSocialLoginStateChanged;
			base.Scene.Social.WillDisconnectForSocialConflictChange -= SocialComponent_WillDisconnectForSocialConflictChange;
			base.Scene.Social.OnFederationConflictEvent -= this.ShowFederationConflictPopUp;
			base.Scene.Social.OnSNSConflictEvent -= Social_OnSNSConflict;
			// This clears the pending reload flag that OnUpdate checks.
			this.mustReloadSceneFromSocial = false;

			base.Scene.RoomClient.ConnectionStateWillChange -= this.RoomClient_ConnectionStateWillChange;
			base.Scene.RoomClient.BadConnection -= this.RoomClient_BadConnection;
			GameApplication.Instance.EnterForeground -= Application_EnterForeground;
			base.Scene.RoomClient.InternetAvailabilityChanged -= RoomClient_InternetAvailabilityChanged;

			base.Scene.CRM.OnCRMDataSet -= this.CRM_SetData;
			base.Scene.CRM.RedirectionEvent -= this.RedirectionHandler;
			base.Scene.CRM.IAPUnavailableEvent -= this.IAP_OnItemUnavailable;
			base.Scene.CRM.IAPFailEvent -= this.IAP_OnFail;
			base.Scene.CRM.OnIAPBuyEvent -= this.IAP_OnBuy;
			base.Scene.CRM.IAPBuyRequestResponse -= this.IAP_OnBuyRequestResponse;
			
			// These listeners are removed with fresh delegate instances; the match depends on
			// delegate equality by target and method.
			base.RemoveEventListener(new Action<Dictionary<string, object>>(this.OnIAPMenuOpen));
			base.RemoveEventListener(new Action<Dictionary<string, object>>(this.CancelDeckChanges));

			this.constructor.BuildingBuilding -= this.constructor_BuildingBuilding;

			base.Scene.Synchronization.OnError -= this.Synchronization_OnError;

			// LevelReplay can be null, so it is checked before unsubscribing.
			if (base.Scene.LevelReplay!=null)
				base.Scene.LevelReplay.OnReplayStarted -= this.Replay_OnReplayStarted;

			base.Scene.RoomClient.ServiceData -= RoomClient_ServiceData;

			this.attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
			this.attackPhase.OnBattleFinished -= attackPhase_OnBattleFinished;

			base.Scene.Lobby.LobbyConnectionStateChange -= this.Lobby_LobbyConnectionStateChange;

			// Each collect text removes itself before the list is emptied.
			foreach (var resourceCollectText in this.resourceCollectTexts)
				resourceCollectText.Remove();
			this.resourceCollectTexts.Clear();

            _ErrorCodeRecordingCallbackEvent -= OnErrorCodeRecording;
            _RecordingStartedSuccessfullCallbackEvent -= OnRecordingStartedSuccessfull;
            _OnStopRecordingCallbackEvent -= OnStopRecording;

			if (this.keepUpgrade != null)
			{
				this.keepUpgrade.UpgradeCompleted -= this.keepUpgrade_UpgradeCompleted;
			}
		}

		void IAP_OnItemUnavailable(object sender, JsonValue args)
		{
			// An unavailable item ends the purchase flow in the menu: the transaction closes, the
			// pending loader hides, a denial sound plays and a generic failure message is shown.
			DispatchEvent("IAP_TRANSACTION_COMPLETE", null);
			DispatchEvent("HIDE_LOADING_PENDING");
			VoxManager.PlaySound("sfx_denied");

			string message = LocalizationManager.FormatString("crm.TransactionFailed", -1);
			DispatchEventOnError(new { Message = message });
		}

		public void SpawnParticles(SpawnInfo spawnInfo)
		{
			// Only queues the request; OnUpdate emits the particles over the following frames.
			this.ParticlesToSpawn.Add(spawnInfo);
		}

		public override void OnUpdate()
		{
			// Per-frame work runs in a fixed order: the transfer code countdown, the particle
			// queue, the social checks, the deferred flags and events, and finally the reinforce
			// troop buttons.
			base.OnUpdate();

			AnonymousSharingMgr anonTransferCode = GameApplication.Instance.AnonymousSharingMgr;

			// While an unexpired transfer code exists, the remaining time is formatted every
			// frame, then wrapped in the sentence template. For example, 4 min 7 s passes 4 and 7.
			// Minutes and Seconds are TimeSpan components, not totals.
			if (anonTransferCode.AnonymousTransferCodeResult != null && !anonTransferCode.AnonymousTransferCodeResult.IsExpired)
			{
				TimeSpan remainingTime = anonTransferCode.AnonymousTransferCodeResult.RemainingTime;
				string message = LocalizationManager.FormatString("menu.AnonSharing_ObtainedCodePopup_TimeFormat", remainingTime.Minutes, remainingTime.Seconds);

				message = LocalizationManager.FormatString("menu.AnonSharing_ObtainedCodePopup_TimeRemainingTxt", message);
				DispatchEvent("ON_REFRESH_ANONYMOUS_TRANSFER_CODE_EXPIRATION_TIME", new { Text = message });
			}

			// The flag is cleared after one run, so each request produces a single popup.
			// Ping.Send is synchronous, so the frame waits for the reply.
			if (this.testPing)
			{
				//Ping Example
				System.Net.NetworkInformation.Ping testConection = new System.Net.NetworkInformation.Ping();

				//Ping Example
				System.Net.NetworkInformation.PingReply pingReply = testConection.Send("8.8.8.8");
				DispatchEventOnError(new { Message = "Ping test succeded" });

				this.testPing = false;
			}

			// The queue is walked backwards, so RemoveAt(i) never shifts entries that have not
			// been visited yet.
			for (int i = this.ParticlesToSpawn.Count - 1; i >= 0; --i)
			{
				var spawnInfo = this.ParticlesToSpawn[i];

				// The full DeltaTime in seconds (Time.Seconds is the total), fractions included, is added
				// each frame.
				spawnInfo.Timer += (float)base.Scene.DeltaTime.Seconds;

				// One entry can spawn several particles in a frame when its timer holds more than
				// one interval. With SpawnInterval 0.1, Timer 0.25 and Amount 5, it spawns at
				// 0.25, 0.15 and 0.05, leaving Timer at -0.05 and Amount at 2, and the negative
				// timer delays the next spawn.
				while (spawnInfo.Timer > 0 && spawnInfo.Amount > 0)
				{
					// A null template still uses up Amount and time, so the entry drains without
					// spawning anything.
					if (spawnInfo.ParticleTemplate != null)
						base.Scene.Root.AddGameObject(spawnInfo.ParticleTemplate, spawnInfo.Position);
					spawnInfo.Amount--;
					spawnInfo.Timer -= spawnInfo.SpawnInterval;
				}
				// An entry that starts with Amount zero or below skips the loop and is removed on
				// its first update.
				if (spawnInfo.Amount <= 0)
					this.ParticlesToSpawn.RemoveAt(i);
			}

			// The social conflict and login state checks are polled every frame.
			base.Scene.Social.SocialConflictCheck();
			base.Scene.Social.SocialLoginStateChange();

			if (this.mustReloadSceneFromSocial)
			{
				// The flag is cleared before the loading message is dispatched, so each request
				// shows the message once.
				this.mustReloadSceneFromSocial = false;
				DispatchEvent("SHOW_LOADING_PENDING", new { Message = "crm.FederationSaveTransfer" });
			}

			if (this.timeLimitDisplayed)
			{
				// While timeLimitDisplayed stays set, the time limit is refreshed every frame.
				this.ShowTimeLimit();
			}
			// OnEnterName fires once. The flag stays set while nobody is subscribed, so the event goes out
			// on the first update that has a listener.
			if (this.dispatchOnEnterName && this.OnEnterName != null)
			{
				this.dispatchOnEnterName = false;
				this.OnEnterName(this, EventArgs.Empty);
			}

			if (this.shouldUpdateGems)
			{
				// The gem refresh waits until a profile exists; the flag is cleared only when the
				// refresh actually runs.
				if (this.playerProfile != null)
				{
					this.shouldUpdateGems = false;
					UpdateGems(playerProfile.Gems, false);
				}
			}
			
			// The confirmed-building args are stored by the confirm handler and fired here on the
			// next update, so listeners of BuildingConfirmedBuilding run from the update loop instead
			// of from inside the routed confirm event. The field is cleared even when nobody is
			// subscribed, so a stale event is never replayed.
			if (this.buildingConfirmedBuildingEventArgs != null)
			{
				if (buildingConfirmedBuilding != null)
				{
					this.buildingConfirmedBuilding(this, this.buildingConfirmedBuildingEventArgs);
				}
				this.buildingConfirmedBuildingEventArgs = null;
			}

			// Reinforce troop buttons are refreshed after the deferred events above.
			this.UpdateReinforceTroopsButtons();
		}

		public override void OnPostUpdate()
		{
			base.OnPostUpdate();

			// Building options and shortcut buttons are refreshed after the update pass.
			this.UpdateBuildingOptions();
			this.UpdateShortcutButtons();

			// The loop iterates over a ToList copy, so changes made to resourceCollectTexts during
			// Update do not break the enumeration.
			foreach (var resourceCollectText in this.resourceCollectTexts.ToList())
				resourceCollectText.Update();
		}

		void UpdatePlayerInfos(bool delayXPAnimation = false)
		{
			// The whole player info payload is sent in one dispatch, and with no profile nothing
			// is sent. An empty name is replaced by the localized default only while offline;
			// online, the empty name is sent unchanged.
			if (this.playerProfile != null)
			{
				string name = this.playerProfile.PlayerName;
				if (String.IsNullOrEmpty(name) && base.Scene.RoomClient.Offline)
				{
					name = LocalizationManager.ResolveStringId("menu.EnterNameDefault");
				}

				VIPComponent vip = this.playerProfile.GetComponent<VIPComponent>();
				VanguardComponent vanguard = this.playerProfile.GetComponent<VanguardComponent>();

				// KeepLevel prefers the live keep upgrade level and falls back to the profile's
				// last known keep level. LeagueId and LeaguePosition are always 0.
				// VIXPForNextLevel asks for level + 1, so VIP 3 sends the VIXP of level 4.
				// MedalsFull is true at or above the maximum.
				DispatchEvent("UPDATE_PLAYERINFOS", new
				{
					Name = name,
					MedalCount = this.playerProfile.NumMedals,
					MedalsFull = (this.playerProfile.NumMedals >= this.playerProfile.MaximumNumberOfMedals),
					LeagueId = 0,
					LeaguePosition = 0,
					Level = this.playerProfile.Level,
					LevelBarPercentage = this.playerProfile.LevelProgress,
					XPCount = this.playerProfile.XP.Count,
					XPForNextLevel = this.playerProfile.GetXPForNextLevel(),
					AnimateXP = delayXPAnimation,
					KeepLevel = (this.keepUpgrade != null ? this.keepUpgrade.Level : this.playerProfile.LastKnownKeepLevel),
					VIPLevel = vip.Level,
					VIXPCount = vip.VIXP.Count,
					VIXPForNextLevel = vip.GetVIXPForVIPLevel(vip.Level + 1),
					PvpWinningStreak = this.playerProfile.LivePvPWinningStreak,
					PvpWinningStreakMultiplier = this.playerProfile.LivePvPWinningStreakMultiplicator,
					VanguardMedalCount = vanguard.NumVanguardMedals,
					VanguardMedalsFull = (vanguard.NumVanguardMedals >= vanguard.MaximumNumberOfMedals)
				});
			}
		}

		public bool NeedsUpgradeButton(BuildingComponent building)
		{
			// No button appears when there is no UpgradeComponent or it cannot start an upgrade.
			// None appears for traps and barricades either, or for objects with keep-following,
			// guild boat following or guild boat components. Wall towers get the button only when
			// they have no WallUpgradeComponent, and every other building gets it.
			if (building.GetComponent<UpgradeComponent>() == null || !building.GetComponent<UpgradeComponent>().CanStartUpgrade)
			{
				return false;
			}
			else if (building.BuildingType == BuildingComponent.Category.Trap ||
				building.BuildingType == BuildingComponent.Category.Barricade ||
				building.GetComponent<KeepFollowingUpgradeComponent>() != null ||
				building.GetComponent<GuildBoatFollowingUpgradeComponent>() != null ||
				building.GetComponent<GuildBoatComponent>() != null)
			{
				return false;
			}
			else if (building.BuildingType == BuildingComponent.Category.WallTower)
			{
				return (building.GetComponent<WallUpgradeComponent>() == null);
			}
			return true;
		}

		bool NeedsKingSpecializationButton(BuildingComponent building)
		{
			return (building.GetComponent<KeepComponent>() != null);
		}

		bool NeedsHeroesButton(HeroPodiumComponent podium)
		{
			// A null podium gets no button; otherwise the button is hidden while the podium's
			// training ground is summoning.
			return podium != null && !podium.GetComponent<TrainingGroundComponent>().IsSummoning;
		}

		bool NeedsManageHeroesButton(BuildingComponent building)
		{
			return (building.GetComponent<HeroAltarComponent>() != null);
		}

		bool NeedsPotionButton(BuildingComponent building)
		{
			return false;
		}

		bool NeedsCardMenuButton(BuildingComponent building)
		{
			return (building.GetComponent<CardKeeperComponent>() != null);
		}

		bool NeedsImproveButton(BuildingComponent building)
		{
			return (building.GetComponent<BlacksmithComponent>() != null);
		}

		bool NeedsCollectRewardButton(BuildingComponent building, out bool active)
		{
			// The marketplace is checked before the tavern. The button is needed when either one
			// exists, and active mirrors that component's Enabled flag. With neither, active stays
			// false.
			active = false;

			MarketplaceComponent marketplaceComponent = building.GetComponent<MarketplaceComponent>();

			if (marketplaceComponent != null)
			{
				active = marketplaceComponent.Enabled;
				return true;
			}
			else
			{
				TavernComponent tavernComponent = building.GetComponent<TavernComponent>();

				if (tavernComponent != null)
				{
					active = tavernComponent.Enabled;
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		bool NeedsLeaderboardButton(BuildingComponent building)
		{
			// Only the object whose name is exactly Building17 gets this button.
			return building.GameObject.Name == "Building17";
		}

		bool NeedsRotateButton(BuildingComponent building)
		{
			// Only a ballista that has a BuildingUpgradeComponent and is not upgrading gets the
			// button; a ballista without that component returns false.
			if (building.GetComponent<BallistaComponent>() != null)
			{
				BuildingUpgradeComponent upgrade = building.GetComponent<BuildingUpgradeComponent>();
				if (upgrade != null) return !upgrade.Upgrading;
			}
			return false;
		}

		bool NeedsAddWallButton(BuildingComponent building, out bool builtMaximumAmountOfWalls)
		{
			// The out flag is set separately from the return value: it is true when the wall
			// maximum is built, or when an AcceptedAddWallBuilding list exists and does not hold
			// this name. A null list adds no restriction, and whether the button shows depends
			// only on CanBuildWall.
			builtMaximumAmountOfWalls = this.constructor.HasBuiltMaximumAmountOfWalls() || (AcceptedAddWallBuilding != null && !AcceptedAddWallBuilding.Contains(building.GameObject.Name));

			return this.constructor.CanBuildWall(building);
		}

		bool NeedsCardCraftingButton(BuildingComponent building)
		{
			return (building.GetComponent<CardCrafterComponent>() != null);
		}

		bool NeedsRemoveWallButton(BuildingComponent building)
		{
			// Removal is offered when the constructor can remove the tower. It is also offered in
			// a vanguard build mission for a demolishable building that is not upgrading, and
			// having no UpgradeComponent counts as not upgrading.
			return this.constructor.CanRemoveTower(building) || (phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild && building.CanBeDemolished && (building.GetComponent<UpgradeComponent>() == null || !building.GetComponent<UpgradeComponent>().Upgrading));
		}

		bool NeedsHireArcherButton(BuildingComponent building)
		{
			// Walls get this button only during a plain Build mission; VanguardBuild does not
			// qualify.
			return building.BuildingType == BuildingComponent.Category.Wall && phase.CurrentMissionType == PhaseComponent.MissionType.Build;
		}

		bool NeedsGuildBoatButton(BuildingComponent building)
		{
			return building.GetComponent<GuildBoatComponent>() != null || building.GetComponent<MerchantBoatComponent>() != null;
		}

		bool NeedsTroopDonationButton(BuildingComponent building)
		{
			// Requires the object named Building25, a player in the scene, and a clan holding the
			// donate troops perk.
			return building.GameObject.Name == "Building25" && PlayerProfileSceneExtentions.GetPlayer(base.Scene) != null && PlayerProfileSceneExtentions.GetPlayer(base.Scene).GetComponent<ClanComponent>().HasPerk(ClanComponent.GuildPerk.PerkDonateTroops);
		}

		bool NeedsRuneTempleButton(BuildingComponent building)
		{
			RuneTempleComponent runeTempleComponent = building.GetComponent<RuneTempleComponent>();
			// A rune temple that exists but is not opened gets no button.
			return runeTempleComponent != null && runeTempleComponent.IsOpened;
		}

		bool NeedsVanguardButton(BuildingComponent building)
		{
			var vanguardBalloon = building.GetComponent<VanguardBalloonComponent>();
			return vanguardBalloon != null;
		}
		
	}
}
