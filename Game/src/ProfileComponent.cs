/*
 * Keeps a player's profile in step between game clients, the authoritative server and the remote
 * game portal. On the server, load, save, lock-refresh, reset, inventory and CRM requests go out
 * through Scene.GamePortal. GamePortal_RequestCompleted, or a one-shot handler stored in
 * GamePortalRequestsCompleted, hands each reply to ProcessLoadScene, ProcessSaveProfile,
 * ProcessError or a similar method, which turns the portal data into initialization-frame commands
 * sent through Synchronization. Handlers subscribed in OnStart and removed in OnStop drive
 * autosave, the inactivity timeout, desync replay upload, credential switches and the two-client
 * live PVP duel room, sharing flags such as SaveRequired, profileLoaded, finishBattleThenSave and
 * the live PVP booleans with the per-frame OnUpdate. Most RPC methods first relay themselves with
 * Command, RPC, ServerCommand or CheatCommand and run their body only when that call returns true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using JsonFx.Json;
using System.Reflection;

namespace Game
{
	/// <summary>
	/// This component is also fetched as a global component (EnableCheatSkipTimer reaches it
	/// through Scene.GetGlobalComponent&lt;ProfileComponent&gt;()), so its fields act as scene-wide
	/// profile state. Code that only makes sense on one side tests Scene.Headless, Scene.IsServer()
	/// or Synchronization.IsServer before it runs.
	/// </summary>
	[KeepInHeadlessMode(true)]
	public class ProfileComponent : Component
	{
		/// <summary>
		/// Portal response codes. ProcessError picks the dialog text and whether to disconnect by
		/// comparing request.ResponseCode with several of these. Synchronization_OnError tests the
		/// raw numbers 1003 and 109, which equal OpponentProfileLockError and UserBannedFromGame
		/// here.
		/// </summary>
		public enum GamePortalError
		{
			Success = 0,
			InvalidHost = 102, // 0x00000066
			UserBannedFromGame = 109, // 0x0000006D
			UserBannedFromGamePermissionRemoved = 110, // 0x0000006E
			CustomError = 1000, // 0x000003E8
			ProfileLockError = 1001, // 0x000003E9
			NoOpponentFound = 1002, // 0x000003EA
			OpponentProfileLockError = 1003, // 0x000003EB
			AgeNotFoundError = 1004, // 0x000003EC
			CannotLoadReplayError = 1005, // 0x000003ED
			NameNotUniqueError = 1006, // 0x000003EE
			PlayerNotFoundError = 1007, // 0x000003EF
			SocialProfileLockError = 1008, // 0x000003F0
			ProfileMessageOld = 1009, // 0x000003F1
			CannotVisitProfileLock = 1010, // 0x000003F2
			BannedFromChatError = 1011, // 0x000003F3
			ClanProfileVersionError = 1012, // 0x000003F4
			ClanFullError = 1013, // 0x000003F5
			RequirementNoMetError = 1014, // 0x000003F6
			OpponentProfileNotFoundError = 1015, // 0x000003F7
			CrystalsAreNotDestroyedException = 1029, // 0x00000405
			CrystalIsDestroyedException = 1030, // 0x00000406
			OpponentRaidLockException = 1031, // 0x00000407
			CrystalUnderAttackError = 1033, // 0x00000409
			CityUnderAttackError = 1034, // 0x0000040A
		}

		/// <summary>
		/// Converted to and from RoomClient.ClientModeType by plain numeric casts in
		/// SetClientlModeType and RoomServer_ClientConnected, so the order of these members has to
		/// match that enum.
		/// </summary>
		public enum ClientModeType
		{
			Normal,
			Attacking,
			Defending,
			Spectator,
		}

		/// <summary>
		/// Cache of the last replay downloaded in ProcessLoadReplay. LoadReplay plays Data again
		/// without a portal round trip when the requested key matches Key.
		/// </summary>
		private struct ReplayData
		{
			public byte[] Data;

			public string Key;

			public ReplayData(byte[] data, string key)
			{
				this.Data = data;
				this.Key = key;
			}
		}

		/// <summary>
		/// UTC moment at which one of the two duel clients dropped. OnUpdate subtracts it from
		/// DateTime.UtcNow and compares the seconds with LivePVPAutoWinDisconnectIntervalSeconds.
		/// </summary>
		[DoNotSerialize]
		private DateTime livePVPClientTimeout = new DateTime();

		/// <summary>
		/// Set when SaveProfile ends the GameTime session because the client disconnected;
		/// CloseSession clears it after rebuilding the session times.
		/// </summary>
		[DoNotSerialize]
		public bool SessionClosedAfterDisconnect;

		/// <summary>
		/// True once ProcessLoadScene has sent the initialization frame for a loaded profile. The
		/// autosave countdown and the real save branch of SaveProfile require it. Reset, credential
		/// change and client disconnect clear it, so no save goes out for a profile that is being
		/// replaced.
		/// </summary>
		private bool profileLoaded;

		/// <summary>
		/// Asks attackPhase_OnBattleFinished to reload the build scene, which is the request that
		/// uploads the profile, once the battle ends. FinishBattle and Commander_FrameFailed set
		/// it; the end of ProcessLoadScene clears it.
		/// </summary>
		private bool finishBattleThenSave;

		/// <summary>
		/// Milliseconds left before the next autosave on the main server. Example:
		/// AutoSaveIntervalSeconds 60 gives 60000; after loading an Attack or Scout scene
		/// ProcessLoadScene sets ten times that, 600000, so the timer rarely fires during a fight.
		/// </summary>
		private float nextSave;

		/// <summary>
		/// Raised by Commander_FrameExecuted when a frame carries a command outside
		/// AutomaticCommands and read by CanSave. It is lowered after each save and when a frame
		/// fails, so a desynced state is not uploaded.
		/// </summary>
		private bool SaveRequired;

		/// <summary>
		/// Frame 0 does not normally mark the profile dirty. ProcessLoadScene sets this when the
		/// portal sent newGifts, so the first executed frame with real commands still forces a save
		/// of those gifts.
		/// </summary>
		private bool SaveRequiredOnFrameZero;

		/// <summary>
		/// Local time of the last player activity. It is refreshed by frames with real commands, by
		/// connection state changes and by the server-side timeout warning; OnUpdate measures
		/// inactivity from it.
		/// </summary>
		private DateTime lastFrameTime;

		/// <summary>
		/// One-shot portal reply handlers keyed by operation name. Each lambda is stored before
		/// being added to GamePortal.RequestCompleted, so the lambda can later remove that same
		/// delegate instance from the event once its own request name comes back.
		/// </summary>
		private Dictionary<string, GamePortalComponent.RequestCompletedFunction> GamePortalRequestsCompleted;

		/// <summary>
		/// Build layer text kept by LoadMissionOffline while an offline attack, scout or visit
		/// scene is loaded; it is handed back as the Build stream when the default branch reloads
		/// the home scene.
		/// </summary>
		private static string offlineBuildLayer;

		/// <summary>
		/// Attack layer kept by LoadMissionOffline during an offline visit, challenge or friend
		/// PvP. The next home load gives it back once and then sets it to null.
		/// </summary>
		private static string offlineAttackLayer;

		/// <summary>
		/// Last coordinates relayed by SynchronizeLocation. Latitude and longitude both zero means
		/// none has been stored yet, which gates the one-time setlocation request and the Location
		/// argument of SaveProfile.
		/// </summary>
		private BITrackingManager.LocationInfos currentLocation;

		/// <summary>
		/// Resolution string waiting for a save to finish before the credential switch.
		/// SetReadyForCredentialSwitch replays it after a successful save or lock refresh, and
		/// Social_ResolveFederationConflict clears it on the server.
		/// </summary>
		private string storedSNSResolution;

		/// <summary>
		/// Duel-room flag. Once set, the auto-win check stops firing and the disconnection that
		/// leaves a single client stops the main loop, provided no lock release is pending.
		/// </summary>
		[DoNotSerialize]
		private bool canKillPVPDuelServer = false;

		/// <summary>
		/// Set when GSLoadPVPScene succeeds. While true, a client leaving the duel room or a
		/// disconnecting error goes through DesyncReleaseProfile instead of simply stopping the
		/// server; SendStartGSConnection and a successful GSDesyncReleaseProfile clear it.
		/// </summary>
		[DoNotSerialize]
		private bool isPVPDuelNeedLockRelease = false;

		/// <summary>
		/// Set on the main server when clients are sent to the duel server, so the disconnect that
		/// follows stops MainLoop instead of saving the profile.
		/// </summary>
		[DoNotSerialize]
		private bool canKillServer = false;

		/// <summary>
		/// True between one duel client dropping and a client connecting again; the auto-win
		/// timeout in OnUpdate runs only while it is set.
		/// </summary>
		[DoNotSerialize]
		private bool livePVPIsWaitingForReconnect = false;

		/// <summary>
		/// Seconds left for the second duel client to join, counted down in OnUpdate from
		/// LivePVPWaitForSecondPlayerIntervalSeconds.
		/// </summary>
		[DoNotSerialize]
		private float livePVPWaitForSecondClientTimeout = 0;

		/// <summary>
		/// True from the first duel client's arrival until the second one joins;
		/// RoomServer_ClientDisconnected uses it to tell a lone leaver apart from a real opponent
		/// loss.
		/// </summary>
		[DoNotSerialize]
		private bool livePVPIsWaitingForSecondPlayer = false;

		/// <summary>
		/// Set when GSSaveReleaseProfile succeeds in a selectable room. It starts the
		/// CanLaunchLivePVPTimeout countdown and lets LobbyComponent_CanLaunchLivePVP start the
		/// duel connection; building a new release save clears it.
		/// </summary>
		[PassCheckSum()]
		[DoNotSerialize]
		private bool isSaveReleaseForLivePVPDone = false;

		/// <summary>
		/// Set as soon as a release save request is built. From then on SaveProfile returns true at
		/// once, so no later save overwrites the released profile.
		/// </summary>
		[PassCheckSum()]
		[DoNotSerialize]
		private bool isLivePVPSaveReleaseDoneOrInProgress = false;

		/// <summary>
		/// Seconds allowed for the lobby to report CanLaunchLivePVP after the release save, set to
		/// 8 in the reply handler. Going below zero shows the no-opponent error and leaves the
		/// room.
		/// </summary>
		[DoNotSerialize]
		[PassCheckSum()]
		private float CanLaunchLivePVPTimeout = 0;

		/// <summary>
		/// Identifier of the local notification that clients cancel in OnStart.
		/// </summary>
		private static readonly string NOTIFICATION_CONNECTION_REMINDER = "notification_connection_reminder";

		/// <summary>
		/// 24 * 60 * 60 = 86400 seconds, sent as guildGiftDuration with a guild member's purchase
		/// in IAP_NotifyTransactionComplete.
		/// </summary>
		private static readonly int guildGiftDurationSeconds = 24 * 60 * 60; // 1 day in seconds

		/// <summary>
		/// Turned on by EnableCheatSkipTimer and turned back off by Scene_LoadedScene on every
		/// scene load.
		/// </summary>
		[DoNotSerialize]
		public bool CheatSkipTimer { get; private set; }

		[DoNotSerialize]
		[PassCheckSum()]
		public bool IsDev { get; set; }

		/// <summary>
		/// Raised in SerializeProfile and LoadMissionOffline before layers are captured, so
		/// subscribers run before the scene objects are serialized.
		/// </summary>
		public event System.EventHandler OnSerializeProfile;

		/// <summary>
		/// Gift ids claimed since the last upload. SaveProfile or SerializeProfile sends them as a
		/// JSON array under claimedGiftsIds and empties the list, so each id is sent with one
		/// request.
		/// </summary>
		[DoNotSerialize]
		public List<string> ClaimedGifts { get; set; }

		public JsonValue RaidData { get; set; }

		/// <summary>
		/// Save gate used by SerializeProfile, SaveProfile and the save argument of LoadMission. It
		/// is false while this component or either player's PlayerProfileComponent is replaying,
		/// while visiting, or when no frame has set SaveRequired since the last save.
		/// </summary>
		private bool CanSave
		{
			get
			{
				PlayerProfileComponent myProfileComponent = (Scene.GetPlayer(false) != null) ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null; 
				PlayerProfileComponent oppProfileComponent = (Scene.GetPlayer(true) != null) ? Scene.GetPlayer(true).GetComponent<PlayerProfileComponent>() : null; 
				bool profileComponentIsReplaying = (myProfileComponent != null && myProfileComponent.IsReplaying) || (oppProfileComponent != null && oppProfileComponent.IsReplaying);
				return !InReplayMode && !profileComponentIsReplaying && SaveRequired && !Scene.GetGlobalComponent<PhaseComponent>().IsVisiting;
			}
		}

		public bool AttackedFromScout { get; set; }

		[DoNotSerialize]
		[PassCheckSum()]
		public bool IsLivePVPUnlocked { get; set; }

		/// <summary>
		/// Changed only by SetClientlModeType, which the server sends to a client as a command
		/// packet.
		/// </summary>
		[PassCheckSum()]
		public ClientModeType ClientMode { get; private set; }

		[DoNotSerialize]
		public int LivePVPAutoWinDisconnectIntervalSeconds { get; set; }

		[DoNotSerialize]
		public int LivePVPWaitForSecondPlayerIntervalSeconds { get; set; }

		[DoNotSerialize]
		[PassCheckSum()]
		public bool IsLivePVPOver { get; set; }

		[PassCheckSum()]
		[DoNotSerialize]
		public bool PendingPointcut { get; set; }

		/// <summary>
		/// On the headless server a call arriving with an RPCContext is refused, so the server
		/// alone decides a client's mode; clients receive it as a command packet from
		/// RoomServer_ClientConnected or Synchronization_ClientModeRefresh. The value is copied
		/// into RoomClient by numeric cast.
		/// </summary>
		[RPC()]
		private bool SetClientlModeType(ClientModeType type, RPCContext context = null)
		{
			if (Scene.Headless && context != null) { // Command RPC
				return false;
			}

			ClientMode = type;
			Scene.RoomClient.ClientModeType = (RoomClient.ClientModeType)type;
			return true;
		}

		/// <summary>
		/// ProcessLoadScene schedules this with a fresh Guid as a load command. After relaying with
		/// RPC, the id is stored on the gameplay object's AttackPhaseComponent.
		/// </summary>
		[RPC()]
		public bool SetBattleGuid(string battleId, RPCContext context = null)
		{
			if (Scene.Headless && context != null) { // Command RPC
				return false;
			}

			if (!this.RPC("SetBattleGuid", battleId))
			{
				return false;
			}

			Scene.GetGameplay().GetComponent<AttackPhaseComponent>().BattleId = battleId;
			return true;
		}
		
		/// <summary>
		/// Online, the change goes through CheatCommand and stops if that call refuses it; offline
		/// (Args.Offline) it applies directly. Turning it on also tops up every ProductionComponent
		/// found under Scene.Root.
		/// </summary>
		[RPC()]
		public bool EnableCheatSkipTimer(bool value)
		{
			if (!(GameApplication.Instance.Args.Offline))
			{
				if (!this.CheatCommand("EnableCheatSkipTimer", value))
				{
					return false;
				}
			}
			
			Scene.GetGlobalComponent<ProfileComponent>().CheatSkipTimer = value;
			
			if (value)
			{
				IEnumerable<ProductionComponent> productionComponents = Scene.Root.AllComponents.OfType<ProductionComponent>();
				foreach (var productionComponent in productionComponents)
				{
					// Tops storage up to one minute of production short of capacity. Example:
					// Capacity 500 and 150 per hour gives 500 - 2.5 = 497.5, truncated to 497; a
					// Quantity below 497 is raised to 497 and a higher one is left alone.
					int productionExceedingCapacity = (int) (productionComponent.Capacity - (productionComponent.NumGeneratedResourcesPerHour / 60f));
					if (productionComponent.Quantity < productionExceedingCapacity)
					{
						productionComponent.Quantity = productionExceedingCapacity;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Session clock: started on scene load and on return to foreground, ended on background
		/// and on a disconnect save; CloseSession rebuilds it from explicit times.
		/// </summary>
		[PassCheckSum()]
		[DoNotSerialize()]
		public CGameTime GameTime { get; private set; }

		public int AutoSaveIntervalSeconds { get; set; }

		/// <summary>
		/// When set, the next SaveProfile call with disconnected true returns true without saving
		/// and clears the flag. The portal reply handlers set it after a release, so the disconnect
		/// that follows does not save over the released profile.
		/// </summary>
		[DoNotSerialize()]
		[PassCheckSum()]
		public bool DontSaveOnDisconnect { get; set; }

		/// <summary>
		/// Skips SerializeProfile on the next GSLoadProfile request and is cleared there; it is set
		/// when clients are sent to the duel server, so that returning connection sends no layers.
		/// </summary>
		[DoNotSerialize()]
		public bool DontSerializeOnNextConnect { get; set; }

		public int NoActivityTimeoutMinutes { get; set; }

		public int ServerNoActivityTimeoutBuffer { get; set; }

		/// <summary>
		/// The server adds ServerNoActivityTimeoutBuffer. With the defaults 5 and 3 the client
		/// disconnects itself after 5 idle minutes while the server waits 8 before raising its own
		/// error.
		/// </summary>
		[DoNotSerialize()]
		[PassCheckSum()]
		public int AjustedNoActivityTimeoutMinutes
		{
			get
			{
				return Scene.IsServer() ? NoActivityTimeoutMinutes + ServerNoActivityTimeoutBuffer : NoActivityTimeoutMinutes;
			}
		}

		private bool activityCheckActivated;

		/// <summary>
		/// Command names that do not count as player activity: a frame made only of these leaves
		/// SaveRequired and lastFrameTime unchanged in Commander_FrameExecuted.
		/// </summary>
		public List<string> AutomaticCommands
		{
			get
			{
				return automaticCommands;
			}
		}

		/// <summary>
		/// True after a replay loads. It blocks saving (SaveProfile then only refreshes the lock)
		/// and skips desync uploads; ProcessLoadScene clears it.
		/// </summary>
		[DoNotSerialize()]
		public bool InReplayMode
		{
			get;
			private set;
		}

		[DoNotSerialize()]
		[DisplayableParameter("PVP Name")]
		public string PvpName { get; set; }

		/// <summary>
		/// Layers written to disk by CreatePVP; the constructor fills it with Profile and Build.
		/// </summary>
		public List<string> PvpLayers { get; set; }

		[DoNotSerialize()]
		public bool FirstTimeTutorialCompleted { get; set; }

		[DoNotSerialize()]
		public bool TutorialCompleted { get; private set; }

		[DoNotSerialize()]
		public bool ExitBattle { get; set; }

		[DoNotSerialize()]
		public bool IsAlertsEnabled { get;private set; }

		[PassCheckSum()]
		[DoNotSerialize()]
		public bool IsAlertErrorReceived { get; private set; }
		
		[PassCheckSum()]
		[DoNotSerialize()]
		public bool IsAlertMessageReceived { get; private set; }

		public string LivePVPScene { get; set; }

		public int RandomSequenceId
		{
			get
			{
				return Scene.Commander.Random.SequenceId;
			}
		}

		/// <summary>
		/// Backing list for AutomaticCommands.
		/// </summary>
		private List<string> automaticCommands = new List<string>(new[] { "DummyCRMRPC", "ResetSEMEvents", "SetIsAlertsEnabled", "RefreshCRMData", "setReloadSiegeDataOnNextReset" });

		/// <summary>
		/// Hash of the trackers JSON last sent. FillTrackersIfChanged sends trackers only when the
		/// current hash differs, and SaveProfile updates it each time it sends trackers.
		/// </summary>
		private int previousTrackingHashCode = -1;

		/// <summary>
		/// Set when the app returns to foreground outside an attack and consumed by
		/// OnConstantUpdate, which then runs StartSessionCommand on the fixed step.
		/// </summary>
		private bool shouldStartSession = false;
		
		/// <summary>
		/// Makes the welcome screen dispatch once per component after PendingSpecialPromo is set.
		/// </summary>
		private bool SpecialPromoDisplayed = false;

		public bool PendingSpecialPromo = false;

		/// <summary>
		/// Set on a client by a LivePVPDesynchronization error; after the next scene load in Build
		/// phase, OnUpdate restarts the opponent search and clears it.
		/// </summary>
		private bool shouldRestartSearchAfterLoading = false;
		/// <summary>
		/// Set by Scene_LoadedScene and cleared at the end of every OnUpdate, so it marks only the
		/// first update after a load.
		/// </summary>
		private bool loadingOccured = false;

		/// <summary>
		/// Gift text waiting for Build phase; Scene_LoadedScene retries it after each load.
		/// </summary>
		private string storedGiftMessage = "";

		/// <summary>
		/// Set on the server after a language change; the next GSRefreshCRMData request sends it
		/// and resets it.
		/// </summary>
		private bool forceRefreshConfig = false;

		/// <summary>
		/// Set by DisconnectAndSave so RoomServer_ClientDisconnected saves with releaseLock,
		/// producing GSSaveReleaseProfile instead of GSSaveProfile.
		/// </summary>
		private bool forceReleaseLock = false;

		/// <summary>
		/// Defaults give a client timeout of 5 idle minutes and a server timeout of 5 + 3; alerts
		/// and the inactivity check start enabled.
		/// </summary>
		public ProfileComponent()
		{
			PvpLayers = new List<string>();
			ClaimedGifts = new List<string>();
			PvpLayers.Add("Profile");
			PvpLayers.Add("Build");
			FirstTimeTutorialCompleted = false;
			TutorialCompleted = false;
			GameTime = new CGameTime();
			GamePortalRequestsCompleted = new Dictionary<string, GamePortalComponent.RequestCompletedFunction>();
			storedSNSResolution = null;
			lastFrameTime = DateTime.Now;
			NoActivityTimeoutMinutes = 5;
			ServerNoActivityTimeoutBuffer = 3;
			SaveRequiredOnFrameZero = false;
			IsAlertsEnabled = true;
			IsAlertErrorReceived = false;
			IsAlertMessageReceived = false;
			activityCheckActivated = true;
			LivePVPScene = "Scenes/Vanguard.scene";
			IsLivePVPOver = false;
		}

		/// <summary>
		/// Editor action that writes each layer of PvpLayers to
		/// Scenes/PVP/&lt;PvpName&gt;/&lt;PvpName&gt;.&lt;layer&gt;.scene. Example: PvpName "Demo"
		/// with the default layers produces Demo.Profile.scene and Demo.Build.scene in that folder,
		/// formatted with the default serializer settings rather than the compact ones used for
		/// saves.
		/// </summary>
		[Verb("Create PVP")]
		public void CreatePVP()
		{
			string pvpName = PvpName;
			// Create directory if it doesn't exist
			string dirname = System.IO.Path.GetDirectoryName(GameApplication.GetAbsolutePath(string.Format("Scenes/PVP/{0}/", pvpName)));
			if (dirname.Length > 0 && !Directory.Exists(dirname))
			{
				Directory.CreateDirectory(dirname);
			}

			// Empty layers come back as the empty skeleton document, since no removal list is
			// passed.
			Dictionary<string, string> serializedLayers = SerializeLayers(PvpLayers, true, null);

			foreach (var layer in serializedLayers.Keys)
			{
				string path = string.Format("{0}/{1}.{2}.scene", dirname, pvpName, layer);
				var buffer = System.Text.Encoding.UTF8.GetBytes(serializedLayers[layer]);
				using (var file = new System.IO.FileStream(path, FileMode.Create, FileAccess.Write))
				{
					file.Write(buffer, 0, buffer.Length);
				}
			}
		}

		/// <summary>
		/// Per-frame driver. It shows a pending welcome screen; on the server it runs either the
		/// duel-room timers (auto-win after a disconnect, waiting for the second player) or the
		/// main-room timers (autosave, live PVP launch timeout); then both sides run the inactivity
		/// check, and a client may restart an opponent search right after a load.
		/// </summary>
		public override void OnUpdate()
		{
			base.OnUpdate();

			//Source of problem, the welcome back screen was apearing before the loading pnale was opened
			if(PendingSpecialPromo && !SpecialPromoDisplayed && !Scene.Headless && !Scene.InLoading)
			{
				// SpecialPromoDisplayed flips only once the HUD exists, so the check is retried
				// each frame until it does.
				var hudGameObject = Scene.GetGameplay();
				if(hudGameObject != null)
				{
					var hud = hudGameObject.GetComponent<HUDComponent>();
					if(hud != null) {
						hud.DispatchEvent("SHOW_UI_WELCOME_SCREEN");
						SpecialPromoDisplayed = true;
					}
				}
			}

			if (Scene.Synchronization.IsServer)
			{
				if (Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.Battle) // Two clients only in the room
				{
					// Auto-win: after a client has been gone for
					// LivePVPAutoWinDisconnectIntervalSeconds and only one remains, the battle is
					// forced to end unless it is already at DuelResults; the bool tells whether
					// the remaining client is the attacker. Setting canKillPVPDuelServer stops
					// this from firing again.
					DateTime now  = DateTime.UtcNow;
					if (livePVPIsWaitingForReconnect && ((now.Subtract(livePVPClientTimeout).TotalSeconds >= LivePVPAutoWinDisconnectIntervalSeconds)) && !canKillPVPDuelServer)
					{
						if (Scene.GetGameplay() != null)
						{
							if (Scene.RoomServer.Clients.Count == 1)
							{
								var attackPhaseComponent = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
								if (attackPhaseComponent != null && attackPhaseComponent.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelResults)
								{
									attackPhaseComponent.SendForceBattleEnd(Scene.RoomServer.Clients.FirstOrDefault().Value.ClientMode == RoomClient.ClientModeType.Attacking);
								}
								canKillPVPDuelServer = true;
							}
						}
						
					}

					// Second-player wait in seconds. Example: 20 s with a 0.5 s step reaches zero
					// after 40 updates; a disconnecting desync error is then raised and
					// canKillPVPDuelServer lets the next disconnect stop the server.
					if (livePVPIsWaitingForSecondPlayer && (livePVPWaitForSecondClientTimeout > 0))
					{
						livePVPWaitForSecondClientTimeout -= Scene.DeltaTime.Seconds;
						if (livePVPWaitForSecondClientTimeout <= 0)
						{
							Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.ServerApp, 
								(int)SynchronizationComponent.Errors.LivePVPDesynchronization, "menu.SearchingForOpponent", "menu.OpponentHasLeft", null, true);

							canKillPVPDuelServer = true;
						}
					}
				}
				else // main server connection, connection is not created for PVPDuel server profiles
				{
					// Main-room autosave; nextSave counts milliseconds, so it is decreased by the
					// step's milliseconds, and SaveProfile resets it when it runs.
					if (profileLoaded && (nextSave > 0.0f))
					{
						nextSave -= Scene.DeltaTime.Milliseconds;

						if (nextSave <= 0.0f)
						{
							SaveProfile(false);
						}
					}

					// After a release save, waits CanLaunchLivePVPTimeout seconds for the lobby;
					// if the launch is still not allowed, a non-disconnecting error is shown and
					// the room is left.
					if (isSaveReleaseForLivePVPDone && (CanLaunchLivePVPTimeout >= 0))
					{
						if (!Scene.Lobby.CanLaunchLivePVP)
						{
							CanLaunchLivePVPTimeout -= Scene.DeltaTime.Seconds;
							if (CanLaunchLivePVPTimeout < 0)
							{
								Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.ServerApp, 
									(int)SynchronizationComponent.Errors.LivePVPDesynchronization, "menu.SearchingForOpponent", "menu.Error_NoOpponent", null, false);

								Scene.Lobby.LeaveRoom();
							}
						}
					}
				}
			}

			// Inactivity check, skipped offline (free command flow), while paused and during an
			// Attack phase. Example with defaults: a client idle for more than 5 minutes pauses
			// and disconnects, while the server waits 8 minutes.
			bool isCurrentPhaseAttackPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack;
			if (activityCheckActivated &&
				(Scene.Synchronization.CommandFlow != SynchronizationComponent.CommandFlowType.Free) &&//Offline mode
				!Scene.Synchronization.Paused &&
			    (DateTime.Now.Subtract(lastFrameTime)).TotalMinutes > (AjustedNoActivityTimeoutMinutes) &&//elapsed time is more than the timeout
					(!isCurrentPhaseAttackPhase)) //Not during an attack phase
			{
				//Disconnect from game
				if (!Scene.IsServer() && Scene.RoomClient.State == RoomClientComponent.ConnectionState.FullyConnected)
				{
					//Pause the game and show the disconnect error.
					Scene.Synchronization.Paused = true;
					// Client side: the HUD is flagged with DisconnectNoActivityTimeout before the
					// error is shown and the connection dropped.
					var hudGameObject = Scene.GetGameplay();
					if (hudGameObject != null)
					{
						var hud = hudGameObject.GetComponent<HUDComponent>();
						if (hud != null)
						{
							hud.DisconnectNoActivityTimeout = true;
							hud.ShowError(this, (int)SynchronizationComponent.ErrorModules.None,
								            0, "menu.DisconnectTutorialTitle",
								            "menu.DisconnectTutorialShort", null, true, "menu.DisconnectTutorialButton");
						}
					}

					Scene.RoomClient.Disconnect(false);
				}
				else if (Scene.IsServer() && (Scene.RoomServer.Clients.Any(x => x.Value.State == RoomClient.ConnectionState.Connected)))
				{
					// The server raises the error only while some client is still Connected, and
					// moving lastFrameTime forward makes it repeat at most once per timeout period
					// instead of every frame.
					Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.None,
						0, "menu.DisconnectTutorialTitle",
						"menu.DisconnectTutorialShort", null, true);
					lastFrameTime = DateTime.Now;//Gives additional minutes on server until further activity
				}
			}

			// Runs only on the first update after a load (loadingOccured) in Build phase; the HUD
			// popup text is set before LobbyFindRooms starts a battle room search.
			if (Scene.Synchronization.IsClient &&
				Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build &&
					shouldRestartSearchAfterLoading && loadingOccured)//Client coming fresh out of a loading, restart search
			{
				shouldRestartSearchAfterLoading = false;
				var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
				if(hud != null) hud.LivePVPOpponentSearchPopupMessage = LocalizationManager.ResolveStringId("menu.Error_RestartingSearch");
				LobbyFindRooms(LobbyComponent.LobbyRoomType.Battle);
			}
			// Cleared each frame so the restart condition above can only match right after
			// Scene_LoadedScene.
			loadingOccured = false;
		}

		/// <summary>
		/// Relayed command that closes the GameTime session when the app goes to background; new
		/// DateTime() is the default DateTime value, unlike the explicit times CloseSession uses.
		/// </summary>
		[RPC()]
		private bool EndSessionCommand()
		{
			if(!this.Command("EndSessionCommand"))
			{
				return false;
			}
			GameTime.EndSession(new DateTime());
			return true;
		}

		/// <summary>
		/// Relayed command that opens a GameTime session; OnConstantUpdate calls it after a return
		/// to foreground.
		/// </summary>
		[RPC()]
		private bool StartSessionCommand()
		{
			if(!this.Command("StartSessionCommand"))
			{
				return false;
			}
			GameTime.StartSession(Scene);
			return true;
		}

		/// <summary>
		/// Subscribes the handlers that OnStop removes; message and QA events are hooked only when
		/// not headless, matching the unhooking there. The login listener feeds
		/// RoomClient_ServiceData.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();
			storedSNSResolution = null;
			Scene.CRM.OnIAPBuyEvent += IAP_OnBuyComplete;
			Scene.CRM.BuyPointcutDelegate = IAP_HandleBuyPointcut;
			Scene.CRM.OnCRMExpiry += CRM_OnExpiry;
			Scene.CRM.MustRefreshConfigEvent += CRM_MustRefreshConfig;
			Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
			Scene.RoomServer.ClientConnected += RoomServer_ClientConnected;
			Scene.RoomServer.ClientDisconnected += RoomServer_ClientDisconnected;
			Scene.Synchronization.OnError += Synchronization_OnError;
			Scene.RoomClient.ServiceData += RoomClient_ServiceData;
			Scene.RoomClient.AddListener("login");
			Scene.LoadedScene += Scene_LoadedScene;
			Scene.LoadingScene += Scene_LoadingScene;
			Scene.Commander.FrameExecuted += Commander_FrameExecuted;
			Scene.CRM.OnCRMDataSet += CRM_OnCRMDataSet;
			Scene.CRM.IAPFailEvent += CRM_IAPFailed;
			Scene.Commander.FrameFailed += Commander_FrameFailed;
			Scene.Synchronization.ClientModeRefresh += Synchronization_ClientModeRefresh;
			if (!Scene.Headless)
			{
				Scene.Message.OnAlertMessageSecureEvent += Message_OnAlertMessageSecureEvent;
				Scene.Message.OnAlertErrorEvent += Message_OnAlertErrorEvent;
				Scene.QAAutomation.PopulateActiveEventsListEvent += QAAutomation_PopulateActiveEventsListEvent;
			}
			GameApplication.Instance.EnterBackground += Application_EnterBackground;
			GameApplication.Instance.EnterForeground += Application_EnterForeground;
			if(Scene.Synchronization.IsClient)
			{
				Scene.Notification.CancelLocalNotification(NOTIFICATION_CONNECTION_REMINDER);
			}
			Scene.RoomServer.ClientTimedOut += RoomServer_ClientTimedOut;
			Scene.RoomClient.ConnectionStateWillChange += RoomClient_ConnectionStateWillChange;
			Scene.Lobby.RoomIsFull += LobbyComponent_RoomIsFull;
			Scene.Lobby.CanLaunchLivePVPEvent += LobbyComponent_CanLaunchLivePVP;
			LocalizationManager.OnLanguageChanged += Loc_OnLanguageChanged;	
			Watchdog.OnWatchdogTimedOut += Watchdog_OnWatchdogTimedOut;
		}

		/// <summary>
		/// Uploads the current level replay for a failed frame as SaveDesyncReplay, without a reply
		/// handler. The replay is tagged with the phase (0 for Build, 1 otherwise), serialized,
		/// packed and base64-encoded; when asked, the failed frame is added only for that
		/// serialization and removed afterwards.
		/// </summary>
		public void SaveDesyncReplay(CommanderComponent.Frame frame, string commandName = null, string componentName = null, bool addFrameToReplay = false, bool isLivePVP = false)
		{
			GamePortalRequest request = new GamePortalRequest("SaveDesyncReplay");
			string replayKey = Guid.NewGuid().ToString();
			request.AddArgument("replayKey", replayKey);
			Replay replay = Scene.LevelReplay.GetReplay();
			if (addFrameToReplay)
				replay.AddFrame(frame);
			replay.AddTag("Phase", Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build ? 0 : 1);
			replay.AddTag("DesyncReplay", 0);

			// Use failedFrameSerializer
			Dictionary<Type, BitStream.Serializer> serializerCopy = new Dictionary<Type, BitStream.Serializer>(Scene.SceneSerializers);
			// A copy of the serializer table is changed so Frame uses FailedFrameSerializer here
			// while Scene.SceneSerializers stays as it was for everything else.
			serializerCopy[typeof(CommanderComponent.Frame)] = new BitStream.FailedFrameSerializer();

			var replayString = Convert.ToBase64String(replay.Serialize(new BitStream(serializerCopy)).Pack());

			request.AddArgument("replay", replayString);
			if (addFrameToReplay)
				replay.RemoveFrame(frame);

			// The replay name comes from the first command that was in the frame but did not
			// survive execution. Example: OriginalCommands {A, B} and Commands {A} gives
			// "B(<component type>)"; with nothing dropped and only commandName given,
			// "Name(UnknownComponent)"; otherwise the random key.
			List<RPC> failedCommands = frame.OriginalCommands.Except(frame.Commands).ToList();
			string replayName = replayKey;
			if (failedCommands.Count > 0)
			{
				replayName = failedCommands.First().Name + "(" + failedCommands.First().ComponentType.ToString() + ")";
			}
			else if (commandName != null || componentName != null)
			{
				replayName = (commandName != null ? commandName : "UnknownCommand") + "(" + (componentName != null ? componentName : "UnknownComponent") + ")";
			}
			request.AddArgument("commandName", replayName);
			
			request.AddArgument("isLivePVP", isLivePVP.ToString());
			request.AddArgument("serverKey", Scene.RoomServer.ServerKey);
			request.ReceiveSessionRequired = false;
			Scene.GamePortal.SendRequest(request);
		}

		/// <summary>
		/// Server reaction to a failed frame: the desync replay is uploaded unless replaying, and
		/// SaveRequired is cleared so CanSave is false and the reload below sends no layers. Duels
		/// stop here; other sessions reload the player's build scene with finishBattleThenSave set.
		/// </summary>
		private void Commander_FrameFailed(object sender, CommanderComponent.Frame frame)
		{
			if (Scene.IsServer())
			{
				if (!InReplayMode)
				{
					SaveDesyncReplay(frame, null, null, false, Scene.GetGameplay() != null && Scene.GetGameplay().GetComponent<AttackPhaseComponent>().IsPVPDuel);
				}
				SaveRequired = false;

				if (Scene.GetGameplay() != null && Scene.GetGameplay().GetComponent<AttackPhaseComponent>().IsPVPDuel)
				{
					return;
				}

				finishBattleThenSave = true;
				PlayerProfileComponent playerProfileComponent = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
				LoadMission(playerProfileComponent.BuildScene, PhaseComponent.Phase.Build, PhaseComponent.MissionType.Build, false, "", "");
			}
		}

		/// <summary>
		/// A watchdog timeout ends the main loop outright.
		/// </summary>
		private void Watchdog_OnWatchdogTimedOut(int id)
		{
			MainLoop.Stop();
		}

		/// <summary>
		/// Any connection state change counts as activity, so a fresh reconnect does not
		/// immediately trip the inactivity check.
		/// </summary>
		private void RoomClient_ConnectionStateWillChange(object sender, RoomClientComponent.ConnectionState newState)
		{
			lastFrameTime = DateTime.Now;
		}

		/// <summary>
		/// Only Build-phase sessions outside a duel room are saved when a client times out.
		/// </summary>
		private void RoomServer_ClientTimedOut(object sender, RoomClient client)
		{
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && Scene.RoomServer.RoomCurrentType != RoomServerComponent.RoomType.Battle)
			{
				SaveProfile(false);
			}
		}

		/// <summary>
		/// Only non-headless instances start a refresh on CRM expiry.
		/// </summary>
		private void CRM_OnExpiry(CRMComponent crmComponent)
		{
			if(!Scene.Headless) {
				RefreshCRMData();
			}
		}

		/// <summary>
		/// Both the new session and the resume pointcut are skipped while attacking; the session
		/// itself starts on the next OnConstantUpdate.
		/// </summary>
		private void Application_EnterForeground(bool isEnterForeground)
		{
			if(isEnterForeground)
			{
				shouldStartSession = !Scene.GetGlobalComponent<PhaseComponent>().IsAttacking;
				Scene.CRM.ExecuteResumePointCut = !Scene.GetGlobalComponent<PhaseComponent>().IsAttacking;
			}
		}

		private void Application_EnterBackground()
		{
			EndSessionCommand();
		}

		/// <summary>
		/// Consumed by OnConstantUpdate, which calls RefreshGiftsData once connected.
		/// </summary>
		private void Message_OnAlertMessageSecureEvent()
		{
			IsAlertMessageReceived = true;
		}

		/// <summary>
		/// When true, OnConstantUpdate turns alerts off through SetIsAlertsEnabled(false) once
		/// connected.
		/// </summary>
		private void Message_OnAlertErrorEvent(bool isOnError)
		{
			IsAlertErrorReceived = isOnError;
		}

		/// <summary>
		/// Decides whether a frame needs saving. Example: a frame holding only RefreshCRMData and
		/// SetIsAlertsEnabled changes nothing; one that also holds SetChannel sets SaveRequired and
		/// refreshes lastFrameTime. A frame with no commands changes nothing.
		/// </summary>
		private void Commander_FrameExecuted(object sender, CommanderComponent.Frame frame)
		{
			bool isFrameOnlySavableCommands = true;
			foreach (var command in frame.Commands)
			{
				if (!AutomaticCommands.Contains(command.Name))
				{
					isFrameOnlySavableCommands = false;
					break;
				}
			}
			
			if(!isFrameOnlySavableCommands)
			{
				// Frame 0 counts only when SaveRequiredOnFrameZero was set, and the first frame
				// with real commands spends that flag. The assignment overwrites, so a frame 0
				// with real commands but without the flag clears SaveRequired.
				SaveRequired = (frame.FrameId != 0) || SaveRequiredOnFrameZero;
				SaveRequiredOnFrameZero = false;
				lastFrameTime = DateTime.Now;
			}
		}

		/// <summary>
		/// On clients a finished purchase is relayed as IAP_PrepareTransactionComplete with the
		/// pack name from the event.
		/// </summary>
		private void IAP_OnBuyComplete(object sender, JsonValue args)
		{
			if (Scene.Synchronization.IsClient)
			{
				IAP_PrepareTransactionComplete(args.SafeGetValue<string>("name", ""));
			}
		}

		/// <summary>
		/// Looks in the bundle array for the first entry whose item is Gem and relays its quantity;
		/// without a bundle, a Gem entry or a quantity nothing happens.
		/// </summary>
		private void IAP_HandleBuyPointcut(JsonValue value)
		{
			if (value.Has("bundle")) // client retro compatibility
			{
				JsonValue gemOffer = value["bundle"].Where(x => x.Has("item") && x["item"].AsString() == "Gem").FirstOrDefault();
				if (gemOffer != null)
				{
					if (gemOffer.Has("quantity"))
					{
						int quantity = gemOffer["quantity"].AsInt();
						IAP_HandleBuyPointcutCmd(quantity);
					}
				}
			}
		}

		/// <summary>
		/// Relayed command that records the bundle gem purchase through Scene.CRM.IapPurchase.
		/// </summary>
		[RPC()]
		bool IAP_HandleBuyPointcutCmd(int gemQuantity)
		{
			if(!this.Command("IAP_HandleBuyPointcutCmd", gemQuantity))
			{
				return false;
			}

			Scene.CRM.IapPurchase("bundleable", gemQuantity);

			return true;
		}

		/// <summary>
		/// Detaches the battle handler from the outgoing gameplay object; Scene_LoadedScene
		/// attaches it to the new one, so one subscription is kept per loaded scene.
		/// </summary>
		private void Scene_LoadingScene(object sender, EventArgs e)
		{
			Scene.setCurrentPath(Scene.CurrentLevelPath);
			if(Scene.GetGameplay() != null)
			{
				Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattleFinished -= attackPhase_OnBattleFinished;
			}

			Scene.isLoadingScene(true);
		}

		/// <summary>
		/// After a load: restarts the session, hooks battle end, stores path, tutorial flag and
		/// battle phase on the scene, flushes a waiting gift message, refreshes the alert flag,
		/// clears CheatSkipTimer and marks loadingOccured for OnUpdate.
		/// </summary>
		private void Scene_LoadedScene(object sender, EventArgs e)
		{
			GameTime.StartSession(Scene);
			if(Scene.GetGameplay() != null) {
				Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattleFinished += attackPhase_OnBattleFinished;
				Scene.setCurrentPath(Scene.CurrentLevelPath);
				Scene.storeProfileTutorial(this.TutorialCompleted);
				Scene.storeCurrentPhase(Scene.GetGameplay().GetComponent<AttackPhaseComponent>().CurrentBattlePhase.ToInt());
			}

			// The stored text is cleared before dispatch because DispatchGiftMessages stores it
			// again when the phase is not Build.
			if (!Scene.Headless && storedGiftMessage.Length > 0) {
				string currentGiftMessage = storedGiftMessage;
				storedGiftMessage = "";
				DispatchGiftMessages(currentGiftMessage);
			}

			if (!Scene.Headless) {
				SetIsAlertsEnabled(Scene.Message.IsKairosEnabled());
			}
			
			Scene.isLoadingScene(false);
			
			CheatSkipTimer = false;
			
			loadingOccured = true;
		}

		/// <summary>
		/// Headless instances drop the message. In Build phase it is shown through the HUD with the
		/// narrator image; in other phases it is kept for the next scene load. An empty message in
		/// Build phase shows nothing.
		/// </summary>
		public void DispatchGiftMessages(string giftMessages) {
			if (Scene.Headless) {
				return;
			} else if ( Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build) {
				HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
				if (hud != null && giftMessages.Length > 0) {
					string giftString = LocalizationManager.FormatString("menu.GiftMessage", giftMessages);
					hud.DispatchEvent("SHOW_GIFT", new { gift = new { image = "Menus/textures/SD/Characters/Narrator.png", message = giftString, count = 0 } });
				}
			} else {
				storedGiftMessage = giftMessages;
			}
		}

		/// <summary>
		/// Mirrors OnStart's subscriptions. On the server the last step saves as a disconnect,
		/// which DontSaveOnDisconnect or a release in progress can turn into a no-op.
		/// </summary>
		public override void OnStop()
		{
			storedSNSResolution = null;
			Scene.CRM.OnIAPBuyEvent -= IAP_OnBuyComplete;
			Scene.CRM.OnCRMExpiry -= CRM_OnExpiry;
			Scene.CRM.BuyPointcutDelegate = null;
			Scene.CRM.MustRefreshConfigEvent -= CRM_MustRefreshConfig;
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;
			Scene.RoomServer.ClientConnected -= RoomServer_ClientConnected;
			Scene.RoomServer.ClientDisconnected -= RoomServer_ClientDisconnected;
			Scene.Synchronization.OnError -= Synchronization_OnError;
			Scene.RoomClient.ServiceData -= RoomClient_ServiceData;
			Scene.CRM.OnCRMDataSet -= CRM_OnCRMDataSet;
			Scene.CRM.IAPFailEvent -= CRM_IAPFailed;
			Scene.Commander.FrameFailed -= Commander_FrameFailed;
			Scene.Synchronization.ClientModeRefresh -= Synchronization_ClientModeRefresh;
			Scene.LoadedScene -= Scene_LoadedScene;
			Scene.LoadingScene -= Scene_LoadingScene;
			Scene.Commander.FrameExecuted -= Commander_FrameExecuted;
			Scene.RoomServer.ClientTimedOut -= RoomServer_ClientTimedOut;
			if (!Scene.Headless)
			{
				Scene.Message.OnAlertMessageSecureEvent -= Message_OnAlertMessageSecureEvent;
				Scene.Message.OnAlertErrorEvent -= Message_OnAlertErrorEvent;
				Scene.QAAutomation.PopulateActiveEventsListEvent -= QAAutomation_PopulateActiveEventsListEvent;
			}
			GameApplication.Instance.EnterBackground -= Application_EnterBackground;
			GameApplication.Instance.EnterForeground -= Application_EnterForeground;
			Scene.RoomClient.ConnectionStateWillChange -= RoomClient_ConnectionStateWillChange;
			Scene.Lobby.RoomIsFull -= LobbyComponent_RoomIsFull;
			Scene.Lobby.CanLaunchLivePVPEvent -= LobbyComponent_CanLaunchLivePVP;
			LocalizationManager.OnLanguageChanged -= Loc_OnLanguageChanged;
			Watchdog.OnWatchdogTimedOut -= Watchdog_OnWatchdogTimedOut;

			if (Scene.Synchronization.IsServer)
			{
				SaveProfile(true);
			}
		}

		/// <summary>
		/// Relayed on language change; only the server marks that the next CRM refresh must reload
		/// the configuration.
		/// </summary>
		[RPC()]
		private bool Loc_LanguageChanged(string lang)
		{
			if(!this.Command("Loc_LanguageChanged", lang))
			{
				return false;
			}

			if (Scene.IsServer())
			{
				forceRefreshConfig = true;
			}

			return true;
		}

		/// <summary>
		/// Forwards the localization event into the relayed command so server and client see the
		/// same change.
		/// </summary>
		private void Loc_OnLanguageChanged(string lang)
		{
			Loc_LanguageChanged(lang);
		}

		/// <returns>Returns a Dictionary with layer's name as keys and serialized output as values</returns>
		public Dictionary<string, string> SerializeLayers(List<string> layers,
			bool userDefaultSerializationSettings = false, List<string> layersToRemoveIfEmpty = null)
		{
			// Serializes the scene objects whose EffectiveTemplateLayer is listed into one
			// MemoryStream per layer, then reads each back as text. Empty results are dropped when
			// named in layersToRemoveIfEmpty and otherwise replaced by an empty
			// Instances/GameObjects/Components document. Example: layers {Profile, Build}, removal
			// list {Profile}, both empty: the result holds only Build with the skeleton.
			var outputStreams = new Dictionary<string, Stream>();
			foreach (var layer in layers)
			{
				outputStreams[layer] = new MemoryStream();
			}

			var objectsToSave = Scene.Root.AllChildren.Where(x => layers.Contains(x.EffectiveTemplateLayer)).ToList();
			var componentsToSave = objectsToSave.SelectMany(x => x.Components).ToList();

			// AutoDiff gets false on headless and true elsewhere; that flag is the only difference
			// between the two branches.
			if (Scene.Headless)
			{
				TemplateInstance.AutoDiff(objectsToSave, componentsToSave, false);
			}
			else
			{
				TemplateInstance.AutoDiff(objectsToSave, componentsToSave, true);
			}

			// Default settings are used for editor files; saves use compact JSON with no tab or
			// newline text.
			var serializerSettings = userDefaultSerializationSettings
				? new SerializerJson.JsonSerializerSettings(true)
				: new SerializerJson.JsonSerializerSettings(true, new JsonWriterSettings {PrettyPrint = false, Tab = "", NewLine = ""});

			// Filter keeps the serializer to the requested layers and StreamGetter routes each
			// layer's output to its own stream.
			serializerSettings.Filter = (string l) => layers.Contains(l);
			serializerSettings.StreamGetter = (string s) => outputStreams[s];
			Scene.SaveToStream(serializerSettings);

			var result = new Dictionary<string, string>();
			foreach (var layer in layers)
			{
				outputStreams[layer].Position = 0;
				using (var reader = new StreamReader(outputStreams[layer]))
				{
					result[layer] = reader.ReadToEnd();
				}
				outputStreams[layer].Close();
			}

			var layersToRemove = new List<string>();
			var layersToRemoveCopy = new List<string>();
			// Removals are collected first and applied afterwards because a dictionary cannot be
			// changed while its keys are enumerated.
			foreach (var layer in result.Keys)
			{
				if (String.IsNullOrEmpty(result[layer]))
				{
					if (layersToRemoveIfEmpty != null && layersToRemoveIfEmpty.Contains(layer))
					{
						layersToRemoveCopy.Add(layer);
					}
					else
					{
						layersToRemove.Add(layer);
					}
				}
			}

			foreach (var layer in layersToRemoveCopy)
			{
				result.Remove(layer);
			}
			
			foreach (var layer in layersToRemove)
			{
				result[layer] = @"{""Instances"":[],""GameObjects"":[],""Components"":[]}";
			}

			return result;
		}

		/// <summary>
		/// Joins items with commas. Example: {"a", "b"} gives "a,b"; an empty list gives "".
		/// </summary>
		private string FormatListArgument(List<string> list)
		{
			string argument = "";
			if (list.Any())
			{
				foreach (var str in list)
				{
					argument += str + ',';
				}
				argument = argument.Remove(argument.Length - 1);
			}

			return argument;
		}

		/// <summary>
		/// On the server (except PVP duels) builds GSLoadScene with scene, phase, mission, CRM
		/// limits, notifications, battle results, replay, raid status and the serialized profile;
		/// the reply reaches ProcessLoadScene. Offline (free command flow) LoadMissionOffline
		/// rebuilds the scene locally. Both paths then record tracking data and, on clients, show
		/// the loading screen and fade out.
		/// </summary>
		public void LoadMission(string scene, PhaseComponent.Phase phase, PhaseComponent.MissionType missionType, bool attackBot = false, string credential = "", string raidType = "", RaidMissionId raidMissionId = null)
		{
			if (Scene.Synchronization.IsServer && missionType != PhaseComponent.MissionType.PVPDuel)//On the PVP duel the loading is processed by the LivePVP service
			{
				GamePortalRequest request = new GamePortalRequest("GSLoadScene");

				if (attackBot)
				{
					request.AddArgument("attackBot", "true");
				}

				request.SendSessionRequired = true;
				request.AddArgument("scene", scene);
				request.AddArgument("opponentCredential", credential);
				request.AddArgument("phase", phase.ToString());
				// The save argument carries CanSave, which is false after a failed frame or while
				// replaying or visiting.
				request.AddArgument("save", CanSave.ToString());
				request.AddArgument("missionType", missionType.ToString());
				request.AddArgument("persistentTLEs", Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().GetActiveTLEsParameter());
				if (raidMissionId != null)
				{
					request.AddArgument("raidMissionId", raidMissionId.MissionId);
				}
				// Clan and raid type are added only when the clan has an active raid whose event
				// can be found.
				if (missionType == PhaseComponent.MissionType.Raid)
				{
					ClanComponent clan = Scene.GetPlayer().GetComponent<ClanComponent>();
					if (clan != null && clan.ClanRaidManager.HasActiveRaid)
					{
						ForgottenCityEvent clanEvent = clan.ClanRaidManager.ActiveRaid.GetEvent(Scene);
						if (clanEvent != null)
						{
							request.AddArgument("clanId", clan.Id);
							request.AddArgument("raidType", raidType);
						}
					}
				}

				SerializeCRMLimits(request);
				GameNotificationComponent gameNotification = Scene.GetPlayer().GetComponent<GameNotificationComponent>();
				gameNotification.FillSaveRequest(ref request);
				if (!InReplayMode)
				{
					PlayerProfileComponent playerProfile = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
					if (phase == PhaseComponent.Phase.Build)
					{
						AttackPhaseComponent attackPhaseComponent = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
						PhaseComponent.Phase currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;

						// Returning to Build while the battle is still in one of these phases ends
						// it first: FinishBattle seeks past it and sets finishBattleThenSave, so
						// attackPhase_OnBattleFinished calls LoadMission again. This return also
						// skips tracking and the loading screen.
						if (Scene.GetGlobalComponent<PhaseComponent>().IsAttacking && (
							attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Fade ||
							attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.BattleIntro ||
							attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Battle ||
							attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelBattle ||
							attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Retreat ||
							attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Surrender ||
							attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Deploy ||
							attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy))
						{
							FinishBattle();
							return;
						}

						// Fill replay
						if (Scene.GetPlayer(true) != null)
						{
							PlayerProfileComponent opponentProfileComponent = Scene.GetPlayer(true).GetComponent<PlayerProfileComponent>();
							// The replay is attached under the key of the newest entry in the
							// opponent's activity feed.
							if (opponentProfileComponent.ActivityFeed.Any())
							{
								string replayKey = opponentProfileComponent.ActivityFeed[opponentProfileComponent.ActivityFeed.Count - 1].ReplayKey;
								request.AddArgument("replayKey", replayKey);

								var serializedReplay = Scene.LevelReplay.GetReplay().Serialize(new BitStream(Scene.SceneSerializers));
								var replayString = Convert.ToBase64String(serializedReplay.Pack());
								request.AddArgument("replay", replayString);
							}
							if (playerProfile.CurrentRevenge != -1)
							{
								request.AddArgument("revenge", "True");
							}
						}

						// These come from attackPhase_OnBattleFinished; rings and map pieces are
						// reset once sent, while battleVictory keeps its value until the next
						// battle ends.
						request.AddArgument("victory", battleVictory.ToString());
						request.AddArgument("ringsWon", battleRings.ToString());
						request.AddArgument("mapsWon", battleMapPieces.ToString());
						battleRings = 0;
						battleMapPieces = 0;

						// Raid-level status for a non-scouting raid, built by hand. Example:
						// status {a:1, b:2} and damage 40/30 gives {"levelStatus":{"a":1,"b":2},
						// "overallDamage":40, "overallDamageWithoutTraps":30}, with crystal health
						// and index appended only when present.
						if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Raid && !Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
						{
							ClanComponent clan = Scene.GetPlayer().GetComponent<ClanComponent>();
							if (clan != null)
							{
								if (clan.ClanRaidManager.HasActiveRaid)
								{
									string scenePath = Scene.CurrentLevelPath;
									Dictionary<string, object> levelStatus = clan.ClanRaidManager.ActiveRaid.GetLevelStatus(raidMissionId);
									if (levelStatus != null)
									{
										var levelStatusJson = new System.Text.StringBuilder(4 * 1024); // 4 Kb
										levelStatusJson.Append("{\"levelStatus\":{");
										foreach (var kvpStatus in levelStatus)
										{
											levelStatusJson.Append("\"" + kvpStatus.Key + "\":" + kvpStatus.Value.ToString() + ",");
										}
										// remove the last comma
										levelStatusJson.Remove(levelStatusJson.Length - 1, 1);

										levelStatusJson.Append("}");

										var crystalStats = clan.ClanRaidManager.ActiveRaid.GetCrystalStats(raidMissionId);
										if (crystalStats != null)
										{
											levelStatusJson.Append(", \"overallDamage\":" + crystalStats.OverallDamage);
											levelStatusJson.Append(", \"overallDamageWithoutTraps\":" + crystalStats.OverallDamageWithoutTraps);
											if (crystalStats.CrystalHealthRatio.HasValue)
											{
												levelStatusJson.Append(", \"crystalHealthRatio\":" + crystalStats.CrystalHealthRatio.Value);
											}
											if (crystalStats.CrystalIndex.HasValue)
											{
												levelStatusJson.Append(", \"crystalIndex\":" + crystalStats.CrystalIndex.Value);
											}
										}

										levelStatusJson.Append("}");


										request.AddArgument("levelStatus", levelStatusJson.ToString());
										request.AddArgument("level", scenePath.ToLower());

										string replayKey = clan.raidActivity.ReplayKey;
										if (replayKey != null)
										{
											request.AddArgument("replayKey", replayKey);

											var serializedReplay = Scene.LevelReplay.GetReplay().Serialize(new BitStream(Scene.SceneSerializers));
											var replayString = Convert.ToBase64String(serializedReplay.Pack());
											request.AddArgument("replay", replayString);
										}

										request.AddArgument("raidType", Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().CurrentRaidMissionType);
										request.AddArgument("raidMissionIndex", Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().CurrentRaidMissionIndex.ToString());
									}
								}
							}
						}
					}
					InReplayMode = false;

					SerializeProfile(request);
				}

				request.AddArgument("serverKey", Scene.RoomServer.ServerKey);
				request.ReceiveSessionRequired = false;

				// Own trackers are attached only when changed since last sent; opponent trackers
				// whenever there is an opponent.
				FillTrackersIfChanged(request);
				Scene.GamePortal.SendRequest(request);
			}
			else if (Scene.Synchronization.CommandFlow == SynchronizationComponent.CommandFlowType.Free)
			{
				LoadMissionOffline(scene, phase, missionType);
			}

			// Tracking gets phase and mission on every path that reaches here, including one where
			// nothing was sent.
			GlobalTrackingComponent globalTrackingComponent = Scene.GetGlobalComponent<GlobalTrackingComponent>();
			if (globalTrackingComponent != null)
			{
				globalTrackingComponent.ConnectAction_MissionType = missionType;
				globalTrackingComponent.ConnectAction_Phase = phase;
			}

			// Clients show the loading menu, fade the HUD out and hide the game pad cursor while
			// the new scene is prepared.
			if (!Scene.Headless)
			{
				GameApplication.Instance.LoadingState = 1;

				GameApplication.Instance.ShowLoadingMenuInScene(Scene);

				if (Scene.GetGameplay().GetComponent<HUDComponent>() != null)
				{
					Scene.GetGameplay().GetComponent<HUDComponent>().DispatchEvent("FADE_OUT", new MultiReturn<int>(1));
					var gamePadControllerComponent = Scene.GetGlobalComponent<GamePadControllerComponent>();
					if (gamePadControllerComponent != null)
					{
						if (gamePadControllerComponent.gameCursor.cursorGfx != null)
						{
							gamePadControllerComponent.gameCursor.cursorGfx.IsVisible = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Offline level switch. It sets the player's template layer, serializes the layers that
		/// should survive, keeps aside Build or Attack layers the next scene must not load, chooses
		/// the active layers, and queues phase, mission and LoadLevel commands in one
		/// initialization frame.
		/// </summary>
		private void LoadMissionOffline(string scene, PhaseComponent.Phase phase, PhaseComponent.MissionType missionType)
		{
			var initializationFrame = new SynchronizationComponent.InitializationFrame(Scene);
			var layersToSerialize = new Dictionary<string, string>(); //key layer name, value scene serialized string
			var outputStreams = new Dictionary<string, byte[]>();
			string[] activeLayers;

			var playerProfileComponent = Scene.GetPlayer(false);
			// Attack, scout and visit use the AttackProfile layer for the player object; every
			// other phase uses Profile. That layer name is serialized below.
			switch (phase)
			{
				case PhaseComponent.Phase.Attack:
				case PhaseComponent.Phase.Scout:
				case PhaseComponent.Phase.Visit:
					playerProfileComponent.TemplateLayer = "AttackProfile";
					break;
				default:
					playerProfileComponent.TemplateLayer = "Profile";
					break;
			}

			if (OnSerializeProfile != null)
				OnSerializeProfile(this, EventArgs.Empty);

			// Reloading the current level keeps all five layers active and serializes all five
			// from the live scene.
			if (scene.CompareTo(Scene.CurrentLevelPath) == 0)
			{
				activeLayers = new[] {"Profile", "AttackProfile", "BuildProfile", "Attack", "Build"};

				var serializeLayers = new List<string>();
				serializeLayers.Add("Profile");
				serializeLayers.Add("Build");
				serializeLayers.Add("Attack");
				serializeLayers.Add("BuildProfile");
				serializeLayers.Add("AttackProfile");
				layersToSerialize = SerializeLayers(serializeLayers);
			}
			else
			{
				var missionTypeChallenge = missionType == PhaseComponent.MissionType.Challenge;
				var missionTypeFriendPvp = missionType == PhaseComponent.MissionType.FriendPvP;
				var serializeLayers = new List<string>();

				if (scene.CompareTo(Scene.CurrentLevelPath) == 0)
				{
					activeLayers = new[] {"Profile", "AttackProfile", "BuildProfile", "Attack", "Build"};
				}
				else
				{
					// Active layers for a different level: attack or scout (not challenge or
					// friend PvP) get Profile, AttackProfile, Attack; visit or challenge get
					// Profile, AttackProfile; friend PvP only Profile; VanguardBuild Profile and
					// Attack; anything else, such as returning home to Build, gets Profile, Attack
					// and Build.
					if ((phase == PhaseComponent.Phase.Attack || phase == PhaseComponent.Phase.Scout) && !missionTypeChallenge && !missionTypeFriendPvp)
					{
						activeLayers = new[] {"Profile", "AttackProfile", "Attack"};
					}
					else if (phase == PhaseComponent.Phase.Visit || missionTypeChallenge)
					{
						activeLayers = new[] {"Profile", "AttackProfile"};
					}
					else if (missionTypeFriendPvp)
					{
						activeLayers = new[] {"Profile"};
					}
					else if (missionType == PhaseComponent.MissionType.VanguardBuild)
					{
						activeLayers = new[] {"Profile", "Attack"};
					}
					else
					{
						// Going home, the Build stream comes from the text kept when leaving, and
						// a kept Attack layer is restored once and forgotten.
						activeLayers = new[] {"Profile", "Attack", "Build"};
						outputStreams["Build"] = System.Text.Encoding.UTF8.GetBytes(offlineBuildLayer);
						if (!string.IsNullOrEmpty(offlineAttackLayer))
						{
							outputStreams["Attack"] = System.Text.Encoding.UTF8.GetBytes(offlineAttackLayer);
							offlineAttackLayer = null;
						}
					}
				}

				// The player's profile layer is serialized, plus Attack unless the current scene
				// is a visit, challenge or friend PvP.
				serializeLayers.Add(playerProfileComponent.TemplateLayer);
				if (!Scene.GetGlobalComponent<PhaseComponent>().IsVisiting && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType != PhaseComponent.MissionType.Challenge && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType != PhaseComponent.MissionType.FriendPvP)
				{
					serializeLayers.Add("Attack");
				}

				// False when leaving home (attack, scout, visit) or entering VanguardBuild.
				// Example: home to Attack gives false, so Build is serialized below, kept in
				// offlineBuildLayer and left out of the new scene's streams.
				bool buildLayerRestored;
				switch (phase)
				{
					case PhaseComponent.Phase.Attack:
					case PhaseComponent.Phase.Scout:
					case PhaseComponent.Phase.Visit:
						buildLayerRestored = false;
						break;
					default:
						buildLayerRestored = !(phase == PhaseComponent.Phase.Build && missionType == PhaseComponent.MissionType.VanguardBuild);
						break;
				}

				if (!buildLayerRestored && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType != PhaseComponent.MissionType.VanguardBuild)
				{
					serializeLayers.Add("Build");
				}

				layersToSerialize = SerializeLayers(serializeLayers);

				// Keeping Build aside only happens when leaving for a different level from a
				// non-VanguardBuild mission.
				if (!buildLayerRestored &&
					Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType != PhaseComponent.MissionType.VanguardBuild &&
					scene.CompareTo(Scene.CurrentLevelPath) != 0)
				{
					offlineBuildLayer = layersToSerialize["Build"];
					layersToSerialize.Remove("Build");
				}
				// Visit, challenge or friend PvP keep the Attack layer aside the same way so the
				// home load can restore it.
				if (phase == PhaseComponent.Phase.Visit || missionTypeChallenge || missionTypeFriendPvp)
				{
					offlineAttackLayer = layersToSerialize["Attack"];
					layersToSerialize.Remove("Attack");
				}
			}

			foreach (var key in layersToSerialize.Keys)
			{
				outputStreams[key] = System.Text.Encoding.UTF8.GetBytes(layersToSerialize[key]);
			}

			// The frame is sent only when the room client is offline.
			initializationFrame.AddCommand("SetNextPhase", Scene.GetGlobalComponent<PhaseComponent>(), phase);
			initializationFrame.AddCommand("SetCurrentMissionType", Scene.GetGlobalComponent<PhaseComponent>(), missionType);
			initializationFrame.AddCommand("LoadLevel", Scene.Commander, scene, false, activeLayers, outputStreams);
			if (Scene.RoomClient.Offline)
			{
				Scene.Synchronization.SendFrame(initializationFrame);
			}
		}

		/// <summary>
		/// Adds keep level, medal count and display name in Build phase; attack and scout add
		/// nothing.
		/// </summary>
		private void UpdatePlayerDetails(GamePortalRequest request)
		{
			PlayerProfileComponent playerProfile = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
			switch (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase)
			{
				case PhaseComponent.Phase.Build:
					KeepComponent keep = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
					if (keep != null)
					{
						request.AddArgument("KeepLevel", keep.GameObject.GetComponent<UpgradeComponent>().Level.ToString());
					}

					request.AddArgument("Medals", playerProfile.NumMedals.ToString());
					request.AddArgument("DisplayName", playerProfile.PlayerName);
					break;
				case PhaseComponent.Phase.Attack:
				case PhaseComponent.Phase.Scout:
					break;

			}

		}

		/// <summary>
		/// Adds the profile layers to a portal request when CanSave allows. Scouting sends only
		/// AttackProfile, dropped if empty; otherwise the layers depend on phase and mission,
		/// followed by a snapshot summary. Claimed gifts are added unless SaveProfile already put
		/// them on the request.
		/// </summary>
		private void SerializeProfile(GamePortalRequest request)
		{
			if (!CanSave)
				return ;

			if (OnSerializeProfile != null)
				OnSerializeProfile(this, EventArgs.Empty);

			if (ClaimedGifts.Count > 0 && !request.HasArgument("claimedGiftsIds"))
			{
				string serializableArray = (new JsonValue(ClaimedGifts.ToArray())).ToString();
				request.AddArgument("claimedGiftsIds", serializableArray);
				
				ClaimedGifts.Clear();
			}
			
			if (Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
			{
				var layers = new List<string>();
				layers.Add("AttackProfile");
				Dictionary<string, string> layerToJson = SerializeLayers(layers, false, layers);
				foreach (var layer in layerToJson.Keys)
				{
					request.AddArgument(layer, layerToJson[layer]);
				}
			}
			else
			{
				PlayerProfileComponent playerProfile = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
				// Whatever UpdateActivityFeedPN changes is captured in the layers, and afterwards
				// the property is set back to the copy taken before that update.
				var activityFeedToSave = playerProfile.ActivityFeedFromPN.Clone().ToList();
				GameNotificationComponent gameNotificationComponent = Scene.GetPlayer().GetComponent<GameNotificationComponent>();
				gameNotificationComponent.UpdateActivityFeedPN();
				UpdatePlayerDetails(request);

				var layers = new List<string>();
				bool missionTypeChallenge = Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Challenge;
				bool missionTypeFriendPvp = Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.FriendPvP;
				bool missionTypeVanguard = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild;
				bool missionTypePvpDuel = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.PVPDuel;

				// Examples: Build phase with a Build mission gives Attack, Build, Profile; a
				// normal attack gives Attack, Build, BuildProfile, AttackProfile; friend PvP
				// attack or a PVP duel gives BuildProfile, AttackProfile.
				if (!Scene.GetGlobalComponent<PhaseComponent>().IsVisiting && !missionTypeChallenge && !missionTypeFriendPvp && !missionTypePvpDuel)
					layers.Add("Attack");
				if (!missionTypeVanguard && !missionTypePvpDuel)
					layers.Add("Build");
				switch (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase)
				{
					case PhaseComponent.Phase.Build:
						layers.Add("Profile");
						break;
					case PhaseComponent.Phase.Attack:
						layers.Add("BuildProfile");
						layers.Add("AttackProfile");
						if (missionTypeFriendPvp)
						{
							layers.Remove("Build");
						}
						break;

				}

				// Empty Profile, BuildProfile, AttackProfile or Build layers are left out; an
				// empty Attack layer is sent as the skeleton document.
				Dictionary<string, string> json = SerializeLayers(layers, false, new List<string>() { "Profile", "BuildProfile", "AttackProfile", "Build" });
				foreach (var key in json.Keys)
				{
					request.AddArgument(key, json[key]);
				}

				playerProfile.ActivityFeedFromPN = activityFeedToSave;
				request.AddArgument("snapshot", GetSaveSnapShot());
			}
		}

		/// <summary>
		/// Fast-forwards the commander beyond the end of the current battle. Example: phase lengths
		/// 120 + 30 + 5 + 2 plus the extra 30 make 187 seconds; with ConstantDeltaTime 0.1 s that
		/// is 1870 frames ahead. With needSave, the battle-end handler then reloads and saves the
		/// build scene.
		/// </summary>
		public void FinishBattle(bool needSave = true)
		{
			if (Scene.GetGameplay() != null && Scene.GetGameplay().GetComponent<AttackPhaseComponent>() != null)
			{
				AttackPhaseComponent attackPhaseComponent = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
				int framesToSkip = (int)((attackPhaseComponent.BattlePhaseLength +
										  attackPhaseComponent.PreparationPhaseLength +
										  attackPhaseComponent.BattleIntroPhaseLength +
										  attackPhaseComponent.FadePhaseLength +
										  30) / Scene.ConstantDeltaTime.Seconds); //Skip a few seconds more to make sure the battle is really finished

				Scene.Commander.Seek(Scene.Commander.FrameId + framesToSkip);
				if (needSave)
					finishBattleThenSave = true;
			}
		}

		/// <summary>
		/// True on a client that is not fully connected; false on headless instances.
		/// </summary>
		private bool IsDisconnected
		{
			get
			{
				return !Scene.Headless && Scene.RoomClient.State != RoomClientComponent.ConnectionState.FullyConnected;
			}
		}

		/// <summary>
		/// Fixed-step work: starts a pending session, applies alert flags while connected, and
		/// relays location changes from clients.
		/// </summary>
		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if (shouldStartSession)
			{
				shouldStartSession = false;
				StartSessionCommand();
			}

			if (!IsDisconnected)
			{
				if (IsAlertErrorReceived)
				{
					IsAlertErrorReceived = false;
					SetIsAlertsEnabled(false);
				}

				if (IsAlertMessageReceived)
				{
					IsAlertMessageReceived = false;
					RefreshGiftsData();
				}
			}
			
			//Synchronize location with all clients
			if(Scene.Synchronization.IsClient)
			{
				// Relays only when the location differs from the last synchronized one, not on
				// every step.
				if(BITrackingManager.IsLocationValid())
				{
					BITrackingManager.LocationInfos location = BITrackingManager.GetLocation();
					if((location.longitude != currentLocation.longitude) || (location.latitude != currentLocation.latitude))
					{
						SynchronizeLocation(location.longitude, location.latitude);
					}
				}
			}
		}

		/// <summary>
		/// Relayed location. The first fix on a client while the stored value is 0,0 also sends a
		/// setlocation request; each peer then stores the coordinates, which SaveProfile later
		/// sends as Location.
		/// </summary>
		[RPC()]
		bool SynchronizeLocation(double longitude, double latitude)
		{
			if(!this.Command("SynchronizeLocation", longitude, latitude))
			{
				return false;
			}

			if(Scene.Synchronization.IsClient && (currentLocation.latitude == 0 && currentLocation.longitude == 0))
			{
				string json = JsonWriter.Serialize(new {
					coordinates = new {
						latitude = latitude,
						longitude = longitude
					}
				});
				GamePortalRequest request = new GamePortalRequest("setlocation");
				request.AddArgument("location", json);
				Scene.GamePortal.SendRequest(request);
			}

			currentLocation.longitude = longitude;
			currentLocation.latitude = latitude;

			return true;
		}

		/// <summary>
		/// Battle outcome captured by attackPhase_OnBattleFinished and consumed by the next Build
		/// LoadMission.
		/// </summary>
		private bool battleVictory;
		private int battleRings;
		private int battleMapPieces;

		/// <summary>
		/// Records the outcome; on victory clears lootable resources of the beaten opponent in the
		/// player's opponent list, matched by credential. With finishBattleThenSave it reloads the
		/// build scene, carrying the current raid mission when one is set.
		/// </summary>
		private void attackPhase_OnBattleFinished(object sender, AttackPhaseComponent.OnBattleFinishedArgs e)
		{
			battleVictory = e.Victory;
			battleRings = e.RingsWon;
			battleMapPieces = e.MapPiecesWon;

			if (battleVictory)
			{
				GameObject owner = Scene.GetPlayer(true);
				if (owner != null)
				{
					PlayerProfileComponent opponentProfile = owner.GetComponent<PlayerProfileComponent>();
					string opponentCredential = opponentProfile.Credential;
					PlayerProfileComponent playerProfile = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
					PlayerProfileComponent.Opponent opponent =
						playerProfile.Opponents.FirstOrDefault(x => x.Credential.CompareTo(opponentCredential) == 0);
					if (opponent != null)
					{
						opponent.LootableResources.Clear();
					}
				}
			}

			if (finishBattleThenSave)
			{
				PlayerProfileComponent playerProfile = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
				RaidMissionId raidMissionId = null;
				if (playerProfile.CurrentRaidMissionScene != null)
					raidMissionId = new RaidMissionId(playerProfile.CurrentRaidMissionScene, playerProfile.CurrentRaidMissionIndex);
				LoadMission(playerProfile.BuildScene, PhaseComponent.Phase.Build, PhaseComponent.MissionType.Build, false, "", "", raidMissionId);
			}
		}
		
		/// <summary>
		/// Once CRM data arrives and a launch is pending, launches it with the first-time tutorial
		/// state.
		/// </summary>
		private void CRM_OnCRMDataSet(CRMComponent component)
		{
			if (Scene.CRM.HasLaunch)
			{
				Scene.CRM.Launch(FirstTimeTutorialCompleted);
			}
		}

		/// <summary>
		/// Relayed command that marks the first-time tutorial done and enters the Tutorial CRM
		/// section; ProcessLoadScene schedules it when the portal reports it.
		/// </summary>
		[RPC()]
		public bool SetFirstTimeTutorialCompleted(RPCContext context = null)
		{
			if (Scene.Headless && context != null) { // Command RPC
				return false;
			}

			if (!this.Command("SetFirstTimeTutorialCompleted"))
			{
				return false;
			}
			FirstTimeTutorialCompleted = true;
			Scene.CRM.EnterSection("Tutorial");
			return true;
		}

		/// <summary>
		/// Relayed notice; only non-server instances show the battle disconnect error on the HUD.
		/// </summary>
		[RPC()]
		public bool DisconnectedDuringBattle(RPCContext context = null)
		{
			if (Scene.Headless && context != null) { // Command RPC
				return false;
			}

			if (!this.RPC("DisconnectedDuringBattle"))
			{
				return false;
			}

			if (!Scene.IsServer())
			{
				HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
				if (hud != null)
				{
					hud.DispatchEventOnError(new Pair<string, string>("menu.BattleDiscTitle", "menu.DisconnectBattle"), false);	// Forcing button on here is NOT an error, do NOT close victory screen
				}
			}
			return true;
		}

		/// <summary>
		/// Non-server instances resolve title and msg through LocalizationManager and show them as
		/// an ON_ERROR HUD event.
		/// </summary>
		[RPC()]
		public bool ShowPopup(string title = "", string msg = "")
		{
			if (!this.RPC("ShowPopup"))
			{
				return false;
			}

			if (!Scene.IsServer())
			{
				HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
				if (hud != null)
				{
					hud.DispatchEvent("ON_ERROR", new Pair<string, string>(LocalizationManager.ResolveStringId(title), LocalizationManager.ResolveStringId(msg)));
				}
			}
			return true;
		}

		/// <summary>
		/// Server-originated; stores the opponents JSON on the local player's profile.
		/// ProcessLoadScene schedules it as a load command.
		/// </summary>
		[RPC()]
		public bool SetOpponents(string opponentsJson, RPCContext context = null)
		{
			if (Scene.Headless && context != null) {	// Command RPC
				return false;
			}

			if (!this.RPC("SetOpponents", opponentsJson))
			{
				return false;
			}

			Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().SetOpponents(opponentsJson);
			return true;
		}

		/// <summary>
		/// Same as SetOpponents for the waiting list.
		/// </summary>
		[RPC()]
		public bool SetOpponentsWaitingList(string opponentsJson, RPCContext context = null)
		{
			if (Scene.Headless && context != null) {	// Command RPC
				return false;
			}

			if (!this.RPC("SetOpponentsWaitingList", opponentsJson))
			{
				return false;
			}

			Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().SetOpponentsWaitingList(opponentsJson);
			return true;
		}

		/// <summary>
		/// Cached replay bytes and key; see ReplayData.
		/// </summary>
		private ReplayData replay;

		/// <summary>
		/// Plays from the cache when the key is non-empty and equals the cached key, or when no key
		/// is given and cached data exists. Otherwise it asks the portal with GSLoadReplay,
		/// including the profile if CanSave allows, and ProcessLoadReplay handles the reply.
		/// </summary>
		public void LoadReplay(string replayKey, string credential = null)
		{
			if ((!String.IsNullOrEmpty(replay.Key) && replay.Key.Equals(replayKey)) || String.IsNullOrEmpty(replayKey) && replay.Data != null && replay.Data.Length != 0)
			{
				InReplayMode = Scene.Synchronization.LoadReplay(new Replay(new BitStream(replay.Data, Scene.SceneSerializers)));
			}
			else
			{
				GamePortalRequest request = new GamePortalRequest("GSLoadReplay");
				request.AddArgument("replayKey", replayKey);
				if (credential != null)
				{
					request.AddArgument("replayCredential", credential);
				}
				SerializeProfile(request);
				Scene.GamePortal.SendRequest(request);
			}
		}

		/// <summary>
		/// Server-issued command; clients load level index 0 on receipt. ResetProfile issues it
		/// when the reset carries no message.
		/// </summary>
		[RPC()]
		public bool LoadTutorial(ServerData tutorialData = null)
		{
			if (!this.ServerCommand("LoadTutorial", tutorialData))
			{
				return false;
			}

			if (Scene.Synchronization.IsClient)
			{
				Scene.LoadLevelFromIndex(0, false, true);
			}

			return true;
		}

		/// <summary>
		/// Cheat reset: clients also forget the stored tutorialProgress value; the reset request
		/// itself is sent only by the server in ResetProfile.
		/// </summary>
		[RPC()]
		public void ResetProfileCommand()
		{
			if (!this.CheatCommand("ResetProfileCommand"))
			{
				return ;
			}
			if(Scene.Synchronization.IsClient)
			{
				BITrackingManager.RemoveLocalStorageSavedNumber("tutorialProgress");
			}
			ResetProfile("");
		}

		/// <summary>
		/// Server only: marks the profile as not loaded and asks the portal to reset it. The reply
		/// reports an error, loads the returned profile when a reset message was sent, or sends
		/// LoadTutorial.
		/// </summary>
		public void ResetProfile(string fromCCGiftMessage)
		{
			if (Scene.Synchronization.IsServer)
			{
				profileLoaded = false;

				GamePortalRequest request = new GamePortalRequest("GSResetProfile");
				request.SendSessionRequired = true;
				request.ReceiveSessionRequired = false;
				request.AddArgument("resetMessage", fromCCGiftMessage);
				request.AddArgument("serverKey", Scene.RoomServer.ServerKey);
				// The handler ignores replies with other request names and removes itself on its
				// own; the captured request lets it read back resetMessage.
				GamePortalRequestsCompleted["ResetProfile"] = requestDone =>
					{
						if (requestDone.Request == "GSResetProfile")
						{
							Scene.GamePortal.RequestCompleted -= GamePortalRequestsCompleted["ResetProfile"];
							if (requestDone.ResponseCode != 0)
							{
								ProcessError(requestDone);
							}
							else
							{
								if (!string.IsNullOrEmpty(request.GetArgument("resetMessage")))
								{
									ProcessLoadScene(requestDone);
								}
								else
								{
									this.ServerCommand("LoadTutorial", "loadTutorial");
								}
							}
						}
					};
				Scene.GamePortal.RequestCompleted += GamePortalRequestsCompleted["ResetProfile"];
				Scene.GamePortal.SendRequest(request);
			}
		}

		/// <summary>
		/// Gem, MagicDust and VanguardDust wrappers, and the enum one below, each wrap one resource
		/// name in a JSON array for ResetIAPRessources.
		/// </summary>
		public void ResetIAPGems()
		{
			string[] ressource = { "Gem" };
			JsonValue ressourceJson = new JsonValue(ressource);
			ResetIAPRessources(ressourceJson);
		}

		public void ResetIAPMagicDust()
		{
			string[] ressource = { "MagicDust" };
			JsonValue ressourceJson = new JsonValue(ressource);
			ResetIAPRessources(ressourceJson);
		}

		public void ResetIAPVanguardDust()
		{
			string[] ressource = { "VanguardDust" };
			JsonValue ressourceJson = new JsonValue(ressource);
			ResetIAPRessources(ressourceJson);
		}

		public void ResetIAPRessource(ResourcesComponent.ResourceType ressourceToReset)
		{
			string[] ressource = { ressourceToReset.ToString() };
			JsonValue ressourceJson = new JsonValue(ressource);
			ResetIAPRessources(ressourceJson);
		}

		/// <summary>
		/// Server only: saves first so pending changes reach the portal, then asks it to reset the
		/// named resources. A reply carrying inventory is sent on as NotifiyResetResource.
		/// </summary>
		private void ResetIAPRessources(JsonValue ressourcesToReset)
		{
			if (Scene.Synchronization.IsServer)
			{
                SaveProfile(false);
				GamePortalRequest resetRequest = new GamePortalRequest("GSResetRessources");
				resetRequest.SendSessionRequired = true;
				resetRequest.ReceiveSessionRequired = false;
				resetRequest.AddArgument("Ressources", ressourcesToReset.ToString());
				resetRequest.AddArgument("serverKey", Scene.RoomServer.ServerKey);
				GamePortalRequestsCompleted["ResetIAPRessources"] = requestDone =>
					{
						if (requestDone.Request == "GSResetRessources")
						{
							Scene.GamePortal.RequestCompleted -= GamePortalRequestsCompleted["ResetIAPRessources"];
							JsonValue responseData = requestDone.ResponseJson["response"]["data"];
							if (responseData.Has("inventory"))
							{
								string inventory = responseData["inventory"].ToString();
								this.ServerCommand("NotifiyResetResource", inventory);
							}
						}
					};
				Scene.GamePortal.RequestCompleted += GamePortalRequestsCompleted["ResetIAPRessources"];
				Scene.GamePortal.SendRequest(resetRequest);
			}
		}

		/// <summary>
		/// Cheat command that flips the inactivity check used in OnUpdate.
		/// </summary>
		[RPC()]
		public bool ToggleActivityCheck()
		{
			if (!this.CheatCommand("ToggleActivityCheck"))
			{
				return false;
			}
				
			activityCheckActivated = !activityCheckActivated;
			return true;
		}
		
		/// <summary>
		/// Applies the server's inventory after a reset (forIAP false) and refreshes the resources
		/// HUD on clients.
		/// </summary>
		[RPC()]
		public bool NotifiyResetResource(ServerData inventory = null)
		{
			if (!this.ServerCommand("NotifiyResetResource", inventory))
			{
				return false;
			}

			SetInventory(inventory.Data as string, false);
			ResourcesComponent resources = Scene.GetGameplay().GetComponent<ResourcesComponent>();
			if (!Scene.Headless && resources != null)
			{
				resources.UpdateHUD(false, false);
			}
			return true;
		}

		/// <summary>
		/// Relays the gift JSON to the player's LootChestsComponent; returns false when there is no
		/// local player.
		/// </summary>
		[RPC()]
		public bool AddNewGifts(string newGiftsJson, RPCContext context = null)
		{
			if (Scene.Headless && context != null) {	// Command RPC
				return false;
			}

			if (!this.RPC("AddNewGifts", newGiftsJson))
			{
				return false;
			}
			GameObject player = Scene.GetPlayer(false);
			if (player != null)
			{
				return player.GetComponent<LootChestsComponent>().AddNewGifts(newGiftsJson);
			}
			return false;
		}

		/// <summary>
		/// Each key of the settings object is resolved to property references, its value converted
		/// with Database.TryConvert and assigned. Unresolved, unconvertible or throwing entries are
		/// skipped silently, so one bad setting does not stop the rest.
		/// </summary>
		[RPC()]
		public bool ApplyServerSettings(string settingsStr, RPCContext context = null)
		{
			if (Scene.Headless && context != null) {	// Command RPC
				return false;
			}

			if (!this.RPC("ApplyServerSettings", settingsStr))
			{
				return false;
			}

			var settings = JsonValue.FromJSONString(settingsStr);
			foreach (string key in settings.Keys())
			{
				var propsRef = CreatePropertyReferences(key);

				foreach (var propRef in propsRef)
				{
					if (propRef != null && propRef.IsResolved)
					{
						object converted = null;
						if (Database.TryConvert(propRef.PropertyType, settings[key].GetValue<object>(""),
								ref converted))
						{
							try
							{
								propRef.SetValue(converted);
							}
							catch
							{
							}
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Relays the ads inventory JSON to the player's AdsProfileComponent; false without a local
		/// player.
		/// </summary>
		[RPC()]
		public bool SetAdsInventory(string adsInventoryJson, RPCContext context = null)
		{
			if (Scene.Headless && context != null) {	// Command RPC
				return false;
			}

			if (!this.RPC("SetAdsInventory", adsInventoryJson))
			{
				return false;
			}
			GameObject player = Scene.GetPlayer(false);
			if (player != null)
			{
				return player.GetComponent<AdsProfileComponent>().SetAdsInventory(adsInventoryJson);
			}
			return false;
		}

		/// <summary>
		/// Relayed first inventory of a loaded profile, applied with forIAP true.
		/// </summary>
		[RPC()]
		public bool InitInventory(string inventoryJson, RPCContext context = null)
		{
			if (Scene.Headless && context != null) {	// Command RPC
				return false;
			}

			if(!this.RPC("InitInventory", inventoryJson))
			{
				return false;
			}
			return SetInventory(inventoryJson, true);
		}

		/// <summary>
		/// Relayed raid data, parsed into RaidData.
		/// </summary>
		[RPC()]
		public bool SetRaidData(string raidData, RPCContext context = null)
		{
			if (Scene.Headless && context != null) {	// Command RPC
				return false;
			}

			if (!this.RPC("SetRaidData", raidData))
			{
				return false;
			}

			RaidData = JsonValue.FromJSONString(raidData);
			return true;
		}

		/// <summary>
		/// Relays the pack name, keeps it in LastBoughPackName, then starts the inventory refresh.
		/// </summary>
		[RPC()]
		private bool IAP_PrepareTransactionComplete(string name)
		{
			if(!this.RPC("IAP_PrepareTransactionComplete", name))
			{
				return false;
			}
			
			//Save the IAP name of the pack bought so we can keep track
			LastBoughPackName = name;
			IAP_NotifyTransactionComplete(null, null);
			return true;
		}
		/// <summary>
		/// Pack name waiting to be sent with the next GSGetInventory request.
		/// </summary>
		string LastBoughPackName = null;

		/// <summary>
		/// Two-pass command. The first call has no data and ServerCommand fails; the server then
		/// asks the portal for the inventory, and the reply handler calls ServerCommand again with
		/// inventory and CRM data, which passes and applies both. Non-server instances return false
		/// on the first pass.
		/// </summary>
		[RPC()]
		public bool IAP_NotifyTransactionComplete(ServerData inventory = null, ServerData crmData = null)
		{
			if(!this.ServerCommand("IAP_NotifyTransactionComplete", inventory, crmData))
			{
				if(Scene.Synchronization.IsServer)
				{
					GamePortalRequest request = new GamePortalRequest("GSGetInventory");
					request.SendSessionRequired = true;
					request.ReceiveSessionRequired = false;
					request.AddArgument("serverKey", Scene.RoomServer.ServerKey);
					GameObject player = Scene.GetPlayer(false);
					if (player != null)
					{
						if (player.GetComponent<ClanComponent>() != null)
						{
							if (player.GetComponent<ClanComponent>().HasGuild())
							{
								PlayerProfileComponent playerProfileComponent = player.GetComponent<PlayerProfileComponent>();
								request.AddArgument("packBought", LastBoughPackName);
								request.AddArgument("guildGiftDuration", guildGiftDurationSeconds.ToString());
								// Guild purchase details are sent only for a player in a guild;
								// the pack name is then cleared so it is sent with one request.
								request.AddArgument("inventory", new JsonValue(
										playerProfileComponent.Inventory.ToDictionary(x => x.Key, x => (object) x.Value))
									.ToString());
								LastBoughPackName = null;
							}
						}
					}

					GamePortalRequestsCompleted["IAP_NotifyTransactionComplete"] = requestDone =>
						{
							if (requestDone.Request == "GSGetInventory")
							{
								Scene.GamePortal.RequestCompleted -=
									GamePortalRequestsCompleted["IAP_NotifyTransactionComplete"];
								if (requestDone.ResponseCode != 0)
								{
									ProcessError(requestDone);
								}
								else
								{
									JsonValue responseData = requestDone.ResponseJson["response"]["data"];
									string inventory = "";
									string crmData = "";
									if (responseData.Has("inventory"))
									{
										inventory = responseData["inventory"].ToString();
									}

									if (responseData.Has("crmData"))
									{
										crmData = responseData["crmData"].ToString();
									}

									this.ServerCommand("IAP_NotifyTransactionComplete", inventory, crmData);
								}
							}
						};
					Scene.GamePortal.RequestCompleted += GamePortalRequestsCompleted["IAP_NotifyTransactionComplete"];
					Scene.GamePortal.SendRequest(request);
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				SetInventory(inventory.Data as string, true);
				Scene.CRM.SetCRMData(crmData.Data as string);
				return true;
			}
		}

		/// <summary>
		/// Returns false when there is no local player.
		/// </summary>
		private bool SetInventory(string inventoryJson, bool forIAP)
		{
			GameObject player = Scene.GetPlayer(false);
			if (player != null)
			{
				PlayerProfileComponent playerProfileComponent = player.GetComponent<PlayerProfileComponent>();
				playerProfileComponent.SetInventory(inventoryJson, forIAP);
				return true;
			}
			return false;
		}

		private void CRM_IAPFailed(object sender, IAPFailEventArgs args)
		{
			if(args.responseCode != ResponseCode.PAYMENT_CANCELED)//An IAP in cancelled if player has a kairos SNS error meanwhile
			{
				RefreshCRMData();
			}
		}

		private void CRM_MustRefreshConfig()
		{
			RefreshCRMData();
		}
		
		/// <summary>
		/// Relayed command. Scene_LoadedScene sets it from the message service state and
		/// OnConstantUpdate turns it off after an alert error; while false, the next CRM refresh
		/// also asks for gifts.
		/// </summary>
		[RPC()]
		public bool SetIsAlertsEnabled(bool isAlertsEnabled = false)
		{
			if(!this.Command("SetIsAlertsEnabled", isAlertsEnabled))
			{
				return false;
			}

			IsAlertsEnabled = isAlertsEnabled;
			return true;
		}

		/// <summary>
		/// Same two-pass pattern as IAP_NotifyTransactionComplete, refused during Attack, scouting
		/// or visiting. The first call fails ServerCommand and the server requests
		/// GSRefreshCRMData; ProcessCrmResponse calls again with data, which applies CRM data and
		/// new gifts. The result is false when either apply fails.
		/// </summary>
		[RPC()]
		public bool RefreshCRMData(ServerData crmJson = null, ServerData newGiftsData = null)
		{
			bool isScouting = Scene.GetGlobalComponent<PhaseComponent>().IsScouting;
			bool isVisiting = Scene.GetGlobalComponent<PhaseComponent>().IsVisiting;
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack || isScouting || isVisiting)
			{
				return false;
			}

			if (!this.ServerCommand("RefreshCRMData", crmJson, newGiftsData))
			{
				if (Scene.Synchronization.IsServer)
				{
					GamePortalRequest request = new GamePortalRequest("GSRefreshCRMData");
					request.SendSessionRequired = true;
					request.ReceiveSessionRequired = false;
					request.AddArgument("serverKey", Scene.RoomServer.ServerKey);
					request.AddArgument("persistentTLEs", Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().GetActiveTLEsParameter());
					request.AddArgument("forceRefreshConfig", forceRefreshConfig.ToString());
					forceRefreshConfig = false;
					if (!IsAlertsEnabled)
					{
						request.AddArgument("isWithGifts", "true"); //To make sure gifts on the device are sync with the server  
					}
					SerializeCRMLimits(request);
					GamePortalRequestsCompleted["RefreshCRMData"] = crmRequest =>
						{
							if (crmRequest.Request == "GSRefreshCRMData")
							{
								Scene.GamePortal.RequestCompleted -= GamePortalRequestsCompleted["RefreshCRMData"];
								ProcessCrmResponse(crmRequest);
							}
						};
					Scene.GamePortal.RequestCompleted += GamePortalRequestsCompleted["RefreshCRMData"];
					Scene.GamePortal.SendRequest(request);
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				bool isSucceed = true;
				isSucceed = Scene.CRM.SetCRMData(crmJson.Data as string);
				if ((newGiftsData.Data as string).Length > 0)
				{
					GameObject player = Scene.GetPlayer(false);
					if (player != null)
					{
						return !player.GetComponent<LootChestsComponent>().AddNewGifts(newGiftsData.Data as string) ? false : isSucceed;
					}
				}
				return isSucceed;
			}
		}

		/// <summary>
		/// Same pattern for gifts only; the data pass returns the LootChestsComponent result and
		/// false when the data is empty.
		/// </summary>
		[RPC()]
		public bool RefreshGiftsData(ServerData newGiftsData = null)
		{
			bool isScouting = Scene.GetGlobalComponent<PhaseComponent>().IsScouting;
			bool isVisiting = Scene.GetGlobalComponent<PhaseComponent>().IsVisiting;
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack || isScouting || isVisiting)
			{
				return false;
			}

			if (!this.ServerCommand("RefreshGiftsData", newGiftsData))
			{
				if (Scene.Synchronization.IsServer)
				{
					GamePortalRequest request = new GamePortalRequest("GSRefreshGiftsData");
					request.SendSessionRequired = true;
					request.ReceiveSessionRequired = false;
					request.AddArgument("serverKey", Scene.RoomServer.ServerKey);
					GamePortalRequestsCompleted["RefreshGiftsData"] = giftsRequest =>
					{
						if (giftsRequest.Request == "GSRefreshGiftsData")
						{
							Scene.GamePortal.RequestCompleted -= GamePortalRequestsCompleted["RefreshGiftsData"];
							ProcessGiftResponse(giftsRequest);
						}
					};
					Scene.GamePortal.RequestCompleted += GamePortalRequestsCompleted["RefreshGiftsData"];
					Scene.GamePortal.SendRequest(request);
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				if ((newGiftsData.Data as string).Length > 0)
				{
					GameObject player = Scene.GetPlayer(false);
					if (player != null)
					{
						return player.GetComponent<LootChestsComponent>().AddNewGifts(newGiftsData.Data as string);
					}
				}
				return false;
			}			
		}
		

		/// <summary>
		/// Handles refresh, save and lock replies. CRM data is forwarded only when crmChanged is
		/// true, SEM events are reset directly, and RefreshCRMData is relayed only if some data is
		/// non-empty. Example: crmChanged false and no newGifts relays nothing.
		/// </summary>
		private void ProcessCrmResponse(GamePortalRequest crmRequest)
		{
			if (crmRequest.ResponseCode != 0)
			{
				ProcessError(crmRequest);
			}
			else
			{
				JsonValue responseData = crmRequest.ResponseJson["response"]["data"];
				string crmData = "";
				string giftsData = "";
				if (responseData.Has("crmData") && responseData["crmData"]["crmChanged"].AsBool())
				{
					crmData = responseData["crmData"].ToString();
				}
				if (responseData.Has("semEvents"))
				{
					string semEvents = responseData["semEvents"].ToString();
					Scene.TimeLimitedEvents.ServerCommand("ResetSEMEvents", semEvents);
				}
				if (responseData.Has("newGifts"))
				{
					giftsData = responseData["newGifts"].ToString();
				}
				if (!String.IsNullOrEmpty(crmData) || !String.IsNullOrEmpty(giftsData))
				{
					this.ServerCommand("RefreshCRMData", crmData, giftsData);
				}	
			}
		}

		/// <summary>
		/// Relays new gifts from a refresh reply, or reports the error.
		/// </summary>
		private void ProcessGiftResponse(GamePortalRequest giftRequest)
		{
			if (giftRequest.ResponseCode != 0)
			{
				ProcessError(giftRequest);
			}
			else
			{
				JsonValue responseData = giftRequest.ResponseJson["response"]["data"];
				string giftsData = "";
				if (responseData.Has("newGifts"))
				{
					giftsData = responseData["newGifts"].ToString();
				}
				if (!String.IsNullOrEmpty(giftsData))
				{
					this.ServerCommand("RefreshGiftsData", giftsData);
				}	
			}			
		}

		/// <summary>
		/// Cheat command whose result is true on clients and false on the server.
		/// </summary>
		[RPC()]
		public bool DoVoluntaryDesync()
		{
			if (!this.CheatCommand("DoVoluntaryDesync"))
			{
				return false;
			}
			return !Scene.IsServer();
		}

		/// <summary>
		/// Cheat command that sets the matchmaking channel; the server also tells the portal and
		/// resets the opponent list, and the HUD shows the new channel.
		/// </summary>
		[RPC()]
		public bool SetChannel(int channel)
		{
			if (!this.CheatCommand("SetChannel", channel))
			{
				return false;
			}

			PlayerProfileComponent playerProfile = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
			playerProfile.MatchmakingChannel = channel;
			if (Scene.Synchronization.IsServer)
			{
				GamePortalRequest request = new GamePortalRequest("SetChannel");
				request.AddArgument("channel", channel.ToString());
				Scene.GamePortal.SendRequest(request);
				Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().ResetOpponentsNow();
			}

			if (Scene.GetGameplay().GetComponent<HUDComponent>() != null)
			{
				Scene.GetGameplay().GetComponent<HUDComponent>().ShowErrorMessage(string.Format("Matchmaking channel : {0}", playerProfile.MatchmakingChannel));
			}
			return true;
		}

		/// <summary>
		/// Relays session times so each peer rebuilds the same GameTime history.
		/// </summary>
		[RPC()]
		public bool SyncCloseSession(DateTime sessionStart, DateTime sessionEnd, DateTime currentSessionStart)
		{
			if (!this.RPC("SyncCloseSession", sessionStart, sessionEnd, currentSessionStart))
				return false;

			return CloseSession(sessionStart, sessionEnd, currentSessionStart);
		}

		/// <summary>
		/// Rebuilds the clock: a session from sessionStart closed at sessionEnd, then a new one
		/// opened at currentSessionStart.
		/// </summary>
		public bool CloseSession(DateTime sessionStart, DateTime sessionEnd, DateTime currentSessionStart)
		{
			SessionClosedAfterDisconnect = false;
			GameTime.StartSession(Scene, sessionStart);
			GameTime.EndSession(sessionEnd);
			GameTime.StartSession(Scene, currentSessionStart);
			return true;
		}

		/// <summary>
		/// Returns true only when the player's own trackers were added; opponent trackers do not
		/// affect the result.
		/// </summary>
		public bool FillTrackersIfChanged(GamePortalRequest request)
		{
			bool changed = false;

			PlayerProfileComponent playerProfile = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
			string trackers = playerProfile.GetCrmTrackersAsJson();
			if (!(trackers.GetHashCode() == previousTrackingHashCode))
			{
				previousTrackingHashCode = trackers.GetHashCode();
				request.AddArgument("Trackers", trackers);
				changed = true;
			}

			if (Scene.GetPlayer(true) != null)
			{
				PlayerProfileComponent opponentProfile = Scene.GetPlayer(true).GetComponent<PlayerProfileComponent>();
				string opponentTrackers = opponentProfile.GetCrmTrackersAsJson();
				request.AddArgument("OpponentTrackers", opponentTrackers);
			}
			
			return changed;
		}

		//This method released the PVPDuel local server and warns the phone to connect to the main server
		[RPC()]
		public bool DisconnectAndSave()
		{
			// The server sets forceReleaseLock before DisconnectRPC, so when the client drops,
			// RoomServer_ClientDisconnected saves with releaseLock true and sends
			// GSSaveReleaseProfile.
			if(!this.Command("DisconnectAndSave"))
			{
				return false;
			}

			if (Scene.Synchronization.IsServer)
			{
				//IMPORTANT bypass the pointcut check wich would reject the releaselock handling due to the attack started
				forceReleaseLock = true;
				DisconnectRPC();
			}

			return true;
		}
		
		/// <summary>
		/// Clients turn off reconnection before disconnecting, so they do not come back to this
		/// server on their own.
		/// </summary>
		[RPC()]
		private bool DisconnectRPC()
		{
			if(!this.RPC("DisconnectRPC"))
			{
				return false;
			}

			if (!Scene.Synchronization.IsServer)
			{
				Scene.RoomClient.EnableReconnection = false;
				Scene.RoomClient.Disconnect(false);
			}

			return true;
		}

		/// <summary>
		/// Central save. Returns true when it sends a save or lock refresh, or skips because of
		/// DontSaveOnDisconnect or a release in progress; returns false when the server has no
		/// loaded profile or a battle had to be finished first. PrepareToChangeCredential and
		/// PrepareForAnonymousSharing act on that result.
		/// </summary>
		public bool SaveProfile(bool disconnected, bool releaseLock = false)
		{
			if (DontSaveOnDisconnect)
			{
				if (disconnected)
				{
					DontSaveOnDisconnect = false;
					return true;
				}
			}

			if (isLivePVPSaveReleaseDoneOrInProgress)
			{
				return true;
			}

			// Reads as (!CanSave && !disconnected) || InReplayMode. Example: the autosave timer
			// with nothing changed refreshes the lock; a disconnect saves even if nothing changed;
			// a replay only refreshes the lock.
			if (!CanSave && !disconnected || InReplayMode)//If in replay mode, no save occurs and only the lock is refreshed
			{
				GamePortalRequest releaseRequest = new GamePortalRequest("GSRefreshLock");
				releaseRequest.AddArgument("serverKey", Scene.RoomServer.ServerKey);
				SerializeCRMLimits(releaseRequest);
				Scene.GamePortal.SendRequest(releaseRequest);
				nextSave = AutoSaveIntervalSeconds * 1000.0f;
			}
			else
			{
				if (Scene.Synchronization.IsServer && profileLoaded)
				{
					GamePortalRequest request = null;
					// A release save marks the release in progress so later calls return early,
					// and clears the done flag until the reply arrives.
					if (releaseLock)
					{
						request = new GamePortalRequest("GSSaveReleaseProfile");
						request.AddArgument("postInVanguardLeaderboard", true.ToString());//Only needed for SNS case, to let the SNS know the player has forfeit or finished the game. SNS will push the player to the vanguard lb when he is the looser
						isSaveReleaseForLivePVPDone = false;
						isLivePVPSaveReleaseDoneOrInProgress = true;
					}
					else
					{
						request = new GamePortalRequest("GSSaveProfile");
					}

					request.SendSessionRequired = true;
					request.ReceiveSessionRequired = false;
					if (ClaimedGifts.Count > 0)
					{
						string serializableArray = (new JsonValue(ClaimedGifts.ToArray())).ToString();
						request.AddArgument("claimedGiftsIds", serializableArray);
						ClaimedGifts.Clear();
					}

					// Scouting sends only the AttackProfile layer; a disconnect also ends the
					// GameTime session.
					if (Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
					{
						request.AddArgument("Disconnected", disconnected.ToString());
						
						SerializeProfile(request);

						SaveRequired = false;

						if (disconnected)
						{
							GameObject player = Scene.GetPlayer(false);
							SessionClosedAfterDisconnect = true;
							GameTime.EndSession(new DateTime());
						}
					}
					else
					{
						// A save requested in the middle of a battle finishes it instead; the
						// build-scene reload after the battle performs the save.
						if (Scene.GetGameplay() != null && Scene.GetGameplay().GetComponent<AttackPhaseComponent>() != null)
						{
							AttackPhaseComponent attackPhaseComponent = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
							PhaseComponent.Phase currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
							if (currentPhase == PhaseComponent.Phase.Attack && (
									attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Fade ||
									attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.BattleIntro ||
									attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Battle ||
									attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Retreat ||
									attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Surrender ||
									attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Deploy ||
									attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy))
							{
								FinishBattle();
								return false;
							}
						}

						request.AddArgument("Disconnected", disconnected.ToString());

						GameNotificationComponent gameNotificationComponent = Scene.GetPlayer(false).GetComponent<GameNotificationComponent>();
						gameNotificationComponent.FillSaveRequest(ref request);

						PlayerProfileComponent playerProfile = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
						// Trackers are sent on each full save and the hash updated, so
						// FillTrackersIfChanged skips them if unchanged.
						string trackers = playerProfile.GetCrmTrackersAsJson();
						previousTrackingHashCode = trackers.GetHashCode();
						request.AddArgument("Trackers", trackers);
						if (currentLocation.latitude != 0 || currentLocation.longitude != 0)
						{
							string location = JsonWriter.Serialize(new
								{
									longitude = currentLocation.longitude,
									latitude = currentLocation.latitude
								});
							request.AddArgument("Location", location);
						}

						//Inform the profile it's saving an sattack
						if (Scene.GetGlobalComponent<PhaseComponent>().IsAttacking)
						{
							AttackPhaseComponent attackPhaseComponent = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
							request.AddArgument("victory", attackPhaseComponent.IsAttackerVictory.ToString());
							request.AddArgument("ringsWon", attackPhaseComponent.RingsWon.ToString());
							request.AddArgument("mapsWon", attackPhaseComponent.MapPiecesWon.ToString());
						}

						if (disconnected)
						{
							GameObject player = Scene.GetPlayer(false);
							SessionClosedAfterDisconnect = true;
							GameTime.EndSession(new DateTime());
						}

						// SerializeProfile must run before SaveRequired is cleared, since its
						// CanSave check reads that flag.
						SerializeProfile(request);
						SaveRequired = false;


						SerializeCRMLimits(request);
					}
					request.AddArgument("serverKey", Scene.RoomServer.ServerKey);
					Scene.GamePortal.SendRequest(request);
				}
				else
				{
					return false;
				}

				// Both the lock refresh and a sent save restart the autosave timer.
				nextSave = AutoSaveIntervalSeconds * 1000.0f;
			}

			return true;
		}

		/// <summary>
		/// Attaches the CRM limits as JSON under crmlimits.
		/// </summary>
		private void SerializeCRMLimits(GamePortalRequest request)
		{
			var limits = Scene.CRM.CRMLimits;
			string serializedLimits = JsonWriter.Serialize(limits);
			request.AddArgument("crmlimits", serializedLimits);
		}

		/// <summary>
		/// Offline only: login service data carrying crmData is applied directly.
		/// </summary>
		private void RoomClient_ServiceData(object sender, ServiceData ServiceData)
		{
			if ((GameApplication.Instance.Args.Offline) && (ServiceData.GetName() == "login"))
			{
				JsonValue serviceData = JsonValue.FromJSONString(ServiceData.GetValue());
				if (serviceData.Has("crmData"))
				{
					Scene.CRM.SetCRMDataCommand(serviceData["crmData"].ToString(), null);
				}
			}
		}

		/// <summary>
		/// Duel room: when one client is left, the server stops if allowed and no release is
		/// pending, raises an error while still waiting for a second player, or else releases the
		/// profiles. Otherwise the reconnect wait starts unless stopping is already allowed. Main
		/// room: canKillServer stops the loop; otherwise the profile is saved as a disconnect.
		/// </summary>
		private void RoomServer_ClientDisconnected(object sender, RoomClient client)
		{
			if(Scene.Synchronization.IsServer)
			{
				if (Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.Battle)  // Two clients only in the room
				{
					if (Scene.RoomServer.Clients.Count == 1)
					{
						if (canKillPVPDuelServer && !isPVPDuelNeedLockRelease)
						{
							MainLoop.Stop();
						}
						else if (!isPVPDuelNeedLockRelease && livePVPIsWaitingForSecondPlayer)
						{
							Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.ServerApp,
								(int)SynchronizationComponent.Errors.LivePVPDesynchronization, "menu.SearchingForOpponent", "menu.OpponentHasLeft", null, true);
						}
						else
						{
							Scene.Synchronization.DesyncReleaseProfile(SynchronizationComponent.LivePVPErrors.OpponentLeft, "menu.OpponentHasLeft", "menu.SearchingForOpponent");
						}
					}
					else if (!canKillPVPDuelServer)
					{
						livePVPClientTimeout = DateTime.UtcNow;
						livePVPIsWaitingForReconnect = true;
					}
				}
				else
				{
					if (canKillServer) // Client disconnected inside a battle and may reconnect (ignore events)
					{
						MainLoop.Stop();
					}
					else
					{
						SaveProfile(true, forceReleaseLock);
						profileLoaded = false;
					}
				}
			}
		}

		/// <summary>
		/// Resends a client's mode as a command; any mode other than Attacking is sent as
		/// Defending.
		/// </summary>
		private void Synchronization_ClientModeRefresh(object sender, RoomClient client)
		{
			RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPCPacket) as RPCPacket;
			packet.BitStream.Write(new RPC("SetClientlModeType", this, 
				client.ClientMode == RoomClient.ClientModeType.Attacking ? ProfileComponent.ClientModeType.Attacking : ProfileComponent.ClientModeType.Defending)
			);

			Scene.Synchronization.SendPacket(packet, client, NetworkComponent.PacketType.Command);
		}

		/// <summary>
		/// An SNS conflict is resolved with the fixed "switch" resolution.
		/// </summary>
		public void Social_OnSNSConflict()
		{
			PrepareToChangeCredential("switch");
		}

		public void Social_OnFederationConflict(string resolution)
		{
			PrepareToChangeCredential(resolution);
		}

		/// <summary>
		/// On a non-headless client with the tutorial unfinished, resolves at once without relaying
		/// or saving. Otherwise the server stores the resolution and saves as a disconnect; if
		/// SaveProfile returns false the switch proceeds immediately, else the save reply calls
		/// SetReadyForCredentialSwitch.
		/// </summary>
		[RPC()]
		private bool PrepareToChangeCredential(string resolution)
		{
			//When the tutorial is not completed, don't save the profile to confirm the sns link
			if (!TutorialCompleted && !Scene.Headless)
			{
				Scene.Social.ResolveFederationConflict(resolution);
				return true;
			}

			if(!this.Command("PrepareToChangeCredential", resolution))
			{
				return false;
			}

			if (Scene.Synchronization.IsServer)
			{
				storedSNSResolution = resolution;
				if (!SaveProfile(true))
				{
					Social_ResolveFederationConflict(storedSNSResolution);
				}
				profileLoaded = false;
			}
			return true;
		}

		/// <summary>
		/// The server clears the stored resolution before relaying so it is not replayed twice, and
		/// tells Synchronization the client will change credential; non-headless instances perform
		/// the resolution.
		/// </summary>
		[RPC()]
		private bool Social_ResolveFederationConflict(string resolution)
		{
			if (Scene.Synchronization.IsServer)
			{
				Scene.Synchronization.Social_ClientWillChangeCredential();
				storedSNSResolution = null;
			}

			if (!this.RPC("Social_ResolveFederationConflict", resolution))
			{
				return false;
			}

			if (!Scene.Headless) {
				Scene.Social.ResolveFederationConflict(resolution);
			}
			return true;
		}

		public void AnonymousSharing_OnPrepareForAnonymousSharing()
		{
			PrepareForAnonymousSharing();
		}

		/// <summary>
		/// Raised on the client with whether the server's save succeeded before linking
		/// credentials.
		/// </summary>
		public delegate void OnAnonymousSharingProfileSaveDoneFunction(bool isSuccessfulSave);

		public event OnAnonymousSharingProfileSaveDoneFunction OnAnonymousSharingProfileSaveDone;

		/// <summary>
		/// A client with the tutorial unfinished reports success at once without saving. Otherwise
		/// the server saves and relays the result through
		/// AnonymousSharing_ReadyForCredentialLinking.
		/// </summary>
		[RPC()]
		private bool PrepareForAnonymousSharing()
		{
			//When the tutorial is not completed, don't save the profile
			if (!TutorialCompleted && !Scene.Synchronization.IsServer)
			{
				if (OnAnonymousSharingProfileSaveDone != null)
				{
					OnAnonymousSharingProfileSaveDone(true);
				}
				return true;
			}

			if(!this.Command("PrepareForAnonymousSharing"))
			{
				return false;
			}

			if (Scene.Synchronization.IsServer)
			{
				bool isProfileSaved = SaveProfile(false);
				AnonymousSharing_ReadyForCredentialLinking(isProfileSaved);
			}

			return true;
		}

		/// <summary>
		/// Relayed result; only clients raise OnAnonymousSharingProfileSaveDone.
		/// </summary>
		[RPC()]
		private bool AnonymousSharing_ReadyForCredentialLinking(bool isProfileSaved)
		{
			if (!this.RPC("AnonymousSharing_ReadyForCredentialLinking", isProfileSaved))
			{
				return false;
			}

			if (!Scene.Synchronization.IsServer && OnAnonymousSharingProfileSaveDone != null)
			{
				OnAnonymousSharingProfileSaveDone(isProfileSaved);
			}

			return true;
		}

		/// <summary>
		/// Cheat command that forwards its arguments to SaveProfile.
		/// </summary>
		[RPC()]
		public bool CheatSaveProfile(bool disconnected, bool releaseLock = false)
		{
			if (!this.CheatCommand("CheatSaveProfile", disconnected, releaseLock))
			{
				return false;
			}

			// Force to perform the save
			SaveProfile(disconnected, releaseLock);

			return true;
		}

		/// <summary>
		/// Server only; restarts the autosave timer. Duel room before gameplay: assigns modes and
		/// starts the duel once two clients are in. Duel room with gameplay: handles a reconnect.
		/// Other rooms: asks the portal for the profile with GSLoadProfile.
		/// </summary>
		private void RoomServer_ClientConnected(object sender, RoomClient client)
		{
			if (Scene.Synchronization.IsServer)
			{
				nextSave = AutoSaveIntervalSeconds * 1000.0f;
				if (Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.Battle)  // Two clients only in the room
				{
					bool isLivePVPProfileHasGameplay = false;
					if (Scene.GetGameplay() != null)
					{
						isLivePVPProfileHasGameplay = Scene.GetGameplay().GetComponent<AttackPhaseComponent>() != null;
					}

					if (!isLivePVPProfileHasGameplay)
					{
						if (client.ClientMode == RoomClient.ClientModeType.Normal)
						{
							if (Scene.RoomServer.Clients.Count == 1)
							{
								// Next(2) + 1 gives 1 or 2, so the first client gets a random
								// non-Normal mode; the second client takes the opposite of the
								// other one.
								client.ClientMode = (RoomClient.ClientModeType)(RoomServerComponent.PVPRandom.Next(2) + 1);
							}
							else
							{
								var pClientMode = Scene.RoomServer.Clients.First((x) => (x.Value != client)).Value.ClientMode;
								client.ClientMode = (pClientMode == RoomClient.ClientModeType.Attacking) ? RoomClient.ClientModeType.Defending : RoomClient.ClientModeType.Attacking;
							}
							Scene.Synchronization.SynchronizationLivePVPLog(string.Format("Profile component : clientConnected {0} mode {1} count {2}",
								client.Credential, client.ClientMode, Scene.RoomServer.Clients.Count));
						}
						else
						{
							// A reconnecting client already holding a mode: if two are present
							// with the same mode, the duel is abandoned.
							if (Scene.RoomServer.Clients.Count == 2)
							{
								if (Scene.RoomServer.Clients.Where((x) => (x.Value.Credential != client.Credential)).First().Value.ClientMode == client.ClientMode)
								{
									Scene.Synchronization.DesyncReleaseProfile(SynchronizationComponent.LivePVPErrors.SameClientMode);
									return;//No more PvP reconection possible if "bad luck" in client mode
								}
							}
						}

						RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPCPacket) as RPCPacket;
						packet.BitStream.Write(new RPC("SetClientlModeType", this,
							(ProfileComponent.ClientModeType) //cast is performed so the SetClientlModeType RPC is accepted
							(client.ClientMode == RoomClient.ClientModeType.Attacking
								? ProfileComponent.ClientModeType.Attacking
								: ProfileComponent.ClientModeType.Defending)));

						Scene.Synchronization.SendPacket(packet, client, NetworkComponent.PacketType.Command);

						//When every body is here, trigger the PVP start
						if (Scene.RoomServer.Clients.Count == 2)
						{
							livePVPIsWaitingForSecondPlayer = false;

							// The attacker's session loads the duel scene, and the credentials are
							// cross-set so each client knows its opponent.
							RoomClient clientAttacker = Scene.RoomServer.Clients.FirstOrDefault(x => x.Value.ClientMode == RoomClient.ClientModeType.Attacking).Value;
							RoomClient clientDefender = Scene.RoomServer.Clients.FirstOrDefault(x => x.Value.ClientMode == RoomClient.ClientModeType.Defending).Value;
							if (clientAttacker != null)
							{
								GamePortalRequest request = new GamePortalRequest("GSLoadPVPScene");
								request.SendSessionRequired = true;
								request.Session = clientAttacker.Session;
								request.AddArgument("scene", LivePVPScene);

								if (clientDefender != null)
								{
									clientAttacker.SetOpponentCredential(clientDefender.Credential);
									clientDefender.SetOpponentCredential(clientAttacker.Credential);
								}

								Scene.Synchronization.SynchronizationLivePVPLog(string.Format("GSLoadPVPScene {0}:{1}",
									clientAttacker.Credential, clientDefender.Credential));

								request.AddArgument("opponentCredential", clientAttacker.OpponentCredential);
								request.AddArgument("phase", PhaseComponent.Phase.Attack.ToString());
								request.AddArgument("save", true.ToString());
								request.AddArgument("missionType", PhaseComponent.MissionType.PVPDuel.ToString());
								SerializeProfile(request);
								request.AddArgument("serverKey", Scene.RoomServer.ServerKey);
								request.ReceiveSessionRequired = false;

								Scene.GamePortal.SendRequest(request);
							}
						}
						else
						{
							// The first client starts the second-player countdown checked in
							// OnUpdate.
							livePVPWaitForSecondClientTimeout = LivePVPWaitForSecondPlayerIntervalSeconds;
							livePVPIsWaitingForSecondPlayer = true;
						}
					}
					else
					{
						// On a reconnect, peers are told the client is back unless that notice is
						// disabled; at DuelResults the battle end is forced for that client and
						// the server may then stop.
						if (livePVPIsWaitingForReconnect)
						{
							if (Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.Battle && !Scene.Synchronization.IsDisconnectNotificationDisabled)
							{
								Scene.Synchronization.SendClientStateChanged(client.Credential, RoomClient.ConnectionState.Connected);
							}
							livePVPIsWaitingForReconnect = false;
							if (Scene.GetGameplay() != null)
							{
								AttackPhaseComponent attackPhaseComponent = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
								if (attackPhaseComponent != null && attackPhaseComponent.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelResults)
								{
									attackPhaseComponent.SendForceBattleEnd(client.ClientMode == RoomClient.ClientModeType.Defending, client, false);
									canKillPVPDuelServer = true;
								}
							}
						}
					}
				}
				else
				{
					// Main room: loads the connecting client's profile, adding the current one
					// unless the flag set before a duel launch says not to.
					Scene.Synchronization.SynchronizationLivePVPLog(string.Format("GSLoadProfile {0}:{1}:{2}", 
						client.Credential, Scene.RoomServer.Clients.Count, client.IsFromLivePVP.ToString()));

					GamePortalRequest request = new GamePortalRequest("GSLoadProfile");
					request.SendSessionRequired = true;
					request.Session = client.Session;
					request.AddArgument("clientCredential", client.Credential);
					request.AddArgument("serverKey", ((Component)sender).Scene.RoomServer.ServerKey);
					request.AddArgument("loadVanguard", client.IsFromLivePVP.ToString());
					request.ReceiveSessionRequired = false;
					if (!DontSerializeOnNextConnect) 
						SerializeProfile(request);
					DontSerializeOnNextConnect = false;
					Scene.GamePortal.SendRequest(request);
				}
			}
		}
		
		/// <summary>
		/// Disconnecting errors: the duel server may release profiles and becomes stoppable, the
		/// main server reports a fatal error, and a client clears the host, reconnects or does
		/// nothing by module and code. Any error then sets the tracking connect error.
		/// </summary>
		private void Synchronization_OnError(object sender, int module, int errorCode, string title, string message, string debugInfo, bool disconnect)
		{
			if (disconnect)
			{
				if (Scene.Synchronization.IsServer)
				{
					if (Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.Battle) // Two clients only in the room
					{
						// The release runs unless the error is a TimeOut or
						// LivePVPDesynchronization from the module tested here, and only when the
						// lock release is still pending.
						if (module != SynchronizationComponent.ErrorModules.ColyseusApp.ToInt() ||
								(errorCode != SynchronizationComponent.Errors.TimeOut.ToInt() &&
								 errorCode != SynchronizationComponent.Errors.LivePVPDesynchronization.ToInt()))
						{
							if (isPVPDuelNeedLockRelease)
							{
								Scene.Synchronization.DesyncReleaseProfile(SynchronizationComponent.LivePVPErrors.MutuallyExclusivePvP, "menu.OpponentHasLeft", "menu.Error_OpponentLeftTitle");
							}
						}
						canKillPVPDuelServer = true;
					}
					else
					{
						GamePortalRequest request = new GamePortalRequest("GSFatalError");
						request.SendSessionRequired = true;
						request.AddArgument("serverKey", ((Component)sender).Scene.RoomServer.ServerKey);
						request.AddArgument("module", module.ToString());
						request.AddArgument("errorCode", errorCode.ToString());
						request.ReceiveSessionRequired = false;
						Scene.GamePortal.SendRequest(request);
					}
				}
				else
				{
					if (errorCode == SynchronizationComponent.Errors.LivePVPDesynchronization.ToInt())
					{
						shouldRestartSearchAfterLoading = true;
					}


					// A client clears the host and disconnects unless the error comes from that
					// module or is OpponentNoSession. In those cases it reconnects, except for a
					// TimeOut or LivePVPDesynchronization from that module, which leaves the
					// connection as it is.
					if (module != SynchronizationComponent.ErrorModules.ColyseusApp.ToInt() &&
					    errorCode != SynchronizationComponent.Errors.OpponentNoSession.ToInt())
					{
						Scene.RoomClient.ClearHost();
						Scene.RoomClient.Disconnect(false);
					}
					else if (module != SynchronizationComponent.ErrorModules.ColyseusApp.ToInt() ||
							 (errorCode != SynchronizationComponent.Errors.TimeOut.ToInt() &&
							  errorCode != SynchronizationComponent.Errors.LivePVPDesynchronization.ToInt()))
					{
						Scene.RoomClient.ReconnectClient();
					}
				}
			}
			
			// 1003 is recorded as ProfileLocked, 109 as Banned, anything else as Failed.
			GlobalTrackingComponent globalTrackingComponent = Scene.GetGlobalComponent<GlobalTrackingComponent>();
			if (globalTrackingComponent != null)
			{
				if (errorCode == 1003)
				{
					globalTrackingComponent.ConnectError = GlobalTrackingComponent.ConnectErrorType.ProfileLocked;
				}
				else if (errorCode == 109)
				{
					globalTrackingComponent.ConnectError = GlobalTrackingComponent.ConnectErrorType.Banned;
				}
				else
				{
					globalTrackingComponent.ConnectError = GlobalTrackingComponent.ConnectErrorType.Failed;
				}
			}
		}

		/// <summary>
		/// Summary of name, medals, resources, cards, levels and gems; each missing component
		/// contributes 0 or an empty name.
		/// </summary>
		public string GetSaveSnapShot()
		{
			var snapshot = new Dictionary<string, object>();

			PlayerProfileComponent playerProfileComponent = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
			ResourcesComponent resourcesComponent = Scene.GetGameplay().GetComponent<ResourcesComponent>();
			CardDeckComponent cardDeckComponent = Scene.GetPlayer(false).GetComponent<CardDeckComponent>();
			VIPComponent VIPComponent = Scene.GetPlayer(false).GetComponent<VIPComponent>();

			snapshot["PlayerName"] = playerProfileComponent != null ? playerProfileComponent.PlayerName : "";
			snapshot["NumMedals"] = playerProfileComponent != null ? playerProfileComponent.NumMedals : 0;
			snapshot["Gold"] = resourcesComponent != null ? (int)resourcesComponent.GetResource(ResourcesComponent.ResourceType.Gold).Count : 0;
			snapshot["Wood"] = resourcesComponent != null ? (int)resourcesComponent.GetResource(ResourcesComponent.ResourceType.Wood).Count : 0;
			snapshot["Stone"] = resourcesComponent != null ? (int)resourcesComponent.GetResource(ResourcesComponent.ResourceType.Stone).Count : 0;
			snapshot["Iron"] = resourcesComponent != null ? (int)resourcesComponent.GetResource(ResourcesComponent.ResourceType.Iron).Count : 0;
			// Cards counts collection plus deck, e.g. 40 + 8 = 48.
			snapshot["Cards"] = cardDeckComponent != null ? (cardDeckComponent.CardCollection != null ? cardDeckComponent.CardCollection.Count : 0) + (cardDeckComponent.CardDeck != null ? cardDeckComponent.CardDeck.Count : 0) : 0;
			snapshot["PlayerLevel"] = playerProfileComponent != null ? playerProfileComponent.Level : 0;
			snapshot["VipLevel"] = VIPComponent != null ? VIPComponent.Level : 0;
			snapshot["Gem"] = playerProfileComponent != null ? playerProfileComponent.Gems : 0;

			return JsonWriter.Serialize(snapshot);
		}

		/// <summary>
		/// Server-side dispatcher for every portal reply, including those one-shot handlers also
		/// receive. Failures of listed requests go to ProcessError; a failed GSDesyncReleaseProfile
		/// raises an error and stops the loop. Successes are routed by request name.
		/// </summary>
		private void GamePortal_RequestCompleted(GamePortalRequest request)
		{
			if (Scene.Synchronization.IsServer)
			{
				if (request.ResponseCode != 0)
				{
					switch (request.Request)
					{
						case "GSLoadProfile":
						case "GSLoadScene":
						case "GSSaveProfile":
						case "GSLoadPVPScene":
						case "GSSaveReleaseProfile":
						case "GSLockOpponentProfile":
						case "GSLoadReplay":
						case "LoadDesyncReplay":
						case "GSFatalError":
						case "GSRefreshLock":
							ProcessError(request);
							break;
						case "GSDesyncReleaseProfile":
							{
								JsonValue response = request.ResponseJson["response"];
								string title = @"menu.ActionFindNew", desyncType = "GSDesyncReleaseProfileError";
								if (!(response["data"].IsNull()))
								{
									if (!(response["data"]["title"].IsNull()))
									{
										title = response["data"]["title"].AsString();
									}

									if (!(response["data"]["desyncType"].IsNull()))
									{
										desyncType = response["data"]["desyncType"].AsString();
									}
								}

								Scene.Synchronization.SetError((int) SynchronizationComponent.ErrorModules.ServerApp,
									(int) SynchronizationComponent.Errors.TimeOut, title, desyncType);
								Scene.Synchronization.SynchronizationLivePVPLog(string.Format("GSDesyncReleaseProfileError"));

								canKillPVPDuelServer = true;
								MainLoop.Stop();
							}
							break;
					}
				}
				else
				{
					switch (request.Request)
					{
						case "GSLoadProfile":
						case "GSLoadScene":
						case "GSLoadPVPScene":
							if (request.Request == "GSLoadPVPScene")
							{
								isPVPDuelNeedLockRelease = true;
							}

							ProcessLoadScene(request);
							break;
						case "GSSaveProfile":
							ProcessSaveProfile(request);
							break;
						case "GSSaveReleaseProfile":
							// In a selectable room a successful release launches the duel
							// connection if the lobby already allows it, else waits up to 8 s for
							// LobbyComponent_CanLaunchLivePVP. In a duel room, clients are sent
							// back to the main server.
							if (
								Scene.Synchronization.IsServer && 
								Scene.RoomServer.RoomCurrentType ==
								RoomServerComponent.RoomType.Selectable)
							{
								if (Scene.Lobby.CanLaunchLivePVP)
								{
									if (!Scene.Lobby.IsLivePVPLaunched)
									{
										SendStartPVPGSConnection();
										DontSerializeOnNextConnect = true;
										Scene.Lobby.IsLivePVPLaunched = true;
									}
								}
								isSaveReleaseForLivePVPDone = true;
								CanLaunchLivePVPTimeout = 8f;
							}
							else if (Scene.Synchronization.IsServer &&
							         Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.Battle)
							{
								SendStartGSConnection(); //Releasing GS profile from PVP server, launching the connection to GS
								//Waiting for player to connect to profile or the profile connection timeout
							}
							// Set so the disconnect that follows the release does not save again.
							DontSaveOnDisconnect = true;
							break;
						case "GSLockOpponentProfile":
							if (request.ResponseJson.Has("profile"))
							{
								ProcessLoadScene(request);
							}
							break;
						case "GSLoadReplay":
						case "LoadDesyncReplay":
							ProcessLoadReplay(request);
							break;
						case "GSFatalError":
							ProcessFatalError();
							break;
						case "GSRefreshLock":
							ProcessRefreshLock(request);
							break;
						case "GSDesyncReleaseProfile":
							// With no clients left the server stops; otherwise clients see the
							// error and are sent back to the main server.
							if (Scene.Synchronization.IsServer)
							{
								if (Scene.RoomServer.Clients.Count == 0)
								{
									MainLoop.Stop();
								}
								else
								{
									JsonValue response = request.ResponseJson["response"];
									string title = @"menu.ActionFindNew", desyncType = "";
									if (!(response["data"].IsNull()))
									{
										if (!(response["data"]["title"].IsNull()))
										{
											title = response["data"]["title"].AsString();
										}

										if (!(response["data"]["desyncType"].IsNull()))
										{
											desyncType = response["data"]["desyncType"].AsString();
										}
									}

									isPVPDuelNeedLockRelease = false;
									Scene.Synchronization.SetError((int) SynchronizationComponent.ErrorModules.ServerApp,
										(int) SynchronizationComponent.Errors.TimeOut, title, desyncType);
									SendStartGSConnection();
								}

								DontSaveOnDisconnect = true;
								Scene.Synchronization.SynchronizationLivePVPLog(string.Format("GSDesyncReleaseProfile Sucess"));
							}

							break;
					}
				}
			}
		}

		private void ProcessFatalError()
		{

		}

		/// <summary>
		/// Decodes and caches the replay, then loads it; InReplayMode takes the result of
		/// LoadReplay. Failure raises a disconnecting error.
		/// </summary>
		private void ProcessLoadReplay(GamePortalRequest request)
		{
			if (request.ResponseCode == 0)
			{
				byte[] data = Convert.FromBase64String(request.ResponseJson["response"]["data"]["replay"].AsString());
				replay = new ReplayData(data, request.GetArgument("replayKey"));
				InReplayMode = Scene.Synchronization.LoadReplay(new Replay(new BitStream(replay.Data, Scene.SceneSerializers)));
			}
			else
			{
				string credential = request.GetArgument("clientCredential");
				string locId = "menu.CannotLoadReplay";

				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, null, null, true);
			}
		}

		/// <summary>
		/// Failure shows exceptionLocId from the request when set, else a generic message; success
		/// processes CRM data in the reply and continues a pending credential switch.
		/// </summary>
		private void ProcessSaveProfile(GamePortalRequest request)
		{
			if (request.ResponseCode != 0)
			{
				string locId = "menu.GenericErrorMsg";
				if (request.HasArgument("exceptionLocId"))
				{
					locId = request.GetArgument("exceptionLocId");
				}
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, null, locId, null, true);
			}
			else
			{
				ProcessCrmResponse(request);
				SetReadyForCredentialSwitch();
			}
		}

		/// <summary>
		/// Same handling as ProcessSaveProfile for lock refresh replies.
		/// </summary>
		private void ProcessRefreshLock(GamePortalRequest request)
		{
			if (request.ResponseCode != 0)
			{
				string credential = request.GetArgument("clientCredential");
				string locId = "menu.GenericErrorMsg";
				if (request.HasArgument("exceptionLocId"))
				{
					locId = request.GetArgument("exceptionLocId");
				}

				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, null, locId, null, true);
			}
			else
			{
				ProcessCrmResponse(request);
				SetReadyForCredentialSwitch();
			}
		}

		/// <summary>
		/// Continues a credential switch waiting on a save, if any.
		/// </summary>
		private void SetReadyForCredentialSwitch()
		{
			if (!string.IsNullOrEmpty(storedSNSResolution))
			{
				Social_ResolveFederationConflict(storedSNSResolution);
			}
		}

		/// <summary>
		/// ProcessLoadScene adds this to each frame built from a profile reply.
		/// </summary>
		[RPC()]
		private bool SetTutorialCompleted()
		{
			if (!this.Command("SetTutorialCompleted"))
			{
				return false;
			}
			TutorialCompleted = true;

			return true;
		}

		/// <summary>
		/// Turns a profile reply into an initialization frame: each key of profile becomes a layer
		/// stream, phase and mission are parsed, and commands are added as immediate, on-load or
		/// on-start. It then sends the frame, marks the profile loaded, sets nextSave and notifies
		/// PlayerProfileComponent. Without a profile in a duel room, it releases and retries the
		/// search.
		/// </summary>
		private void ProcessLoadScene(GamePortalRequest request)
		{
			JsonValue response = request.ResponseJson["response"];
			InReplayMode = false;
			if (response.Has("profile"))
			{
				var outputStreams = new Dictionary<string, byte[]>();
				JsonValue data = response["data"];
				string scene = data["scene"].ToString();
				string phaseString = data["phase"].ToString();
				string missionString = data["missionType"].ToString();
				string[] activeLayers = data["layerFilter"].SafeGetValue<string[]>("", null);
				JsonValue profile = response["profile"];
				foreach (string key in profile.Keys())
				{
					outputStreams.Add(key, System.Text.Encoding.UTF8.GetBytes(profile[key].ToString()));
				}

				PhaseComponent.Phase phase;
				// A string that does not parse leaves the enum at its default, value 0.
				Enum.TryParse(phaseString, out phase);

				PhaseComponent.MissionType mission;
				Enum.TryParse(missionString, out mission);

				var initFrame = new SynchronizationComponent.InitializationFrame(Scene);
				initFrame.AddCommand("SetNextPhase", Scene.GetGlobalComponent<PhaseComponent>(), phase);
				initFrame.AddCommand("SetCurrentMissionType", Scene.GetGlobalComponent<PhaseComponent>(), mission);
				initFrame.AddCommand("LoadLevel", Scene.Commander, scene, false, activeLayers, outputStreams);
				initFrame.AddCommandOnLoad("SetBattleGuid", this, Guid.NewGuid().ToString());
				initFrame.AddCommand("SetTutorialCompleted", this);
				if (data.Has("firstTimeTutorialCompleted"))
				{
					bool firstTimeTutorialCompleted = data["firstTimeTutorialCompleted"].SafeGetValue<bool>("", false);
					if (firstTimeTutorialCompleted)
					{
						initFrame.AddCommand("SetFirstTimeTutorialCompleted", this);
					}
				}

				if (data.Has("crmData"))
				{
					initFrame.AddCommand("SetCRMDataCommand", Scene.CRM, data["crmData"].ToString());
				}

				if (data.Has("semEvents"))
				{
					initFrame.AddCommand("SetSEMEvents", Scene.TimeLimitedEvents, data["semEvents"].ToString());
				}

				if (data.Has("adsInventory"))
				{
					string adsInventoryJson = data["adsInventory"].ToString();
					initFrame.AddCommandOnLoad("SetAdsInventory", this, adsInventoryJson);
				}

				if (data.Has("opponents"))
				{
					initFrame.AddCommandOnLoad("SetOpponents", this, data["opponents"].ToString());
				}
				
				if (data.Has("opponentsWaitingList"))
				{
					initFrame.AddCommandOnLoad("SetOpponentsWaitingList", this, data["opponentsWaitingList"].ToString());
				}

				if (data.Has("inventory"))
				{
					string inventoryJson = data["inventory"].ToString();
					initFrame.AddCommandOnLoad("InitInventory", this, inventoryJson);
				}

				if (data.Has("appListEnhancedGame"))
				{
					string inventoryJson = data["appListEnhancedGame"].ToString();
					initFrame.AddCommand("SetAppListEnhancedGame", Scene.CrossPromo, inventoryJson);
				}

				if (data.Has("RaidData"))
				{
					string inventoryJson = data["RaidData"].ToString();
					initFrame.AddCommandOnStart("SetRaidData", this, inventoryJson);
				}

				// Gifts just restored on the portal are not in the layers yet, so frame zero must
				// count as a save.
				if (data.Has("newGifts"))
				{
					SaveRequiredOnFrameZero = true;//Because gifts have just been revert serveSide, they are not saved yet we need to save them at least once
					initFrame.AddCommandOnLoad("AddNewGifts", this, data["newGifts"].ToString());
				}
				else
				{
					SaveRequiredOnFrameZero = false;
				}

				if (data.Has("serverSettings"))
				{
					initFrame.AddCommandOnLoad("ApplyServerSettings", this, data["serverSettings"].AsString());
				}

				Scene.Synchronization.SendFrame(initFrame);
				profileLoaded = true;
				// Example with AutoSaveIntervalSeconds 60: Attack or Scout gives 600000 ms, other
				// phases 60000 ms.
				if (phaseString.CompareTo("Attack") == 0 || phaseString.CompareTo("Scout") == 0)
				{
					nextSave = AutoSaveIntervalSeconds * 1000.0f * 10;
				}
				else
				{
					nextSave = AutoSaveIntervalSeconds * 1000.0f;
				}

				GameObject player = Scene.GetPlayer(false);
				if (player != null)
				{
					PlayerProfileComponent profileComponent = player.GetComponent<PlayerProfileComponent>();
					if (profileComponent != null)
					{
						profileComponent.OnLoadProfile();
					}
				}
				//Set DataCenter
				if (!HttpTrackingRequestManager.IsDataCenterSet() && data.Has("dataCenter") && data.Has("clientId") && data.Has("host") && request.Request == "GSLoadProfile")
				{
					string dataCenter = data["dataCenter"].ToString();
					string clientId = data["clientId"].ToString();
					string host = data["host"].ToString();
					HttpTrackingRequestManager.SetInitialParameters(dataCenter, clientId, host);
				}
				//Specific tuned latency from China
				if (Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.Battle)
				{
					if (data["dataCenter"].ToString() == "chn")
					{
						Scene.Synchronization.SynchronizationDefendingPlayerOffset = Scene.Synchronization.SynchronizationDefendingPlayerOffsetCHN;
						Scene.Synchronization.SynchronizationDefendingPlayerRPCDelay = Scene.Synchronization.SynchronizationDefendingPlayerRPCDelayCHN;
					}
				}
			}
			else
			{
				if (Scene.IsServer() && Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.Battle)
				{
					Scene.Synchronization.DesyncReleaseProfile(SynchronizationComponent.LivePVPErrors.OpponentWaitingList);//No opponent found, let's retry a findRoom (after having released our profile)
				}
			}

			// Cleared on both branches, so a pending post-battle save does not trigger a second
			// reload.
			finishBattleThenSave = false;
		}

		/// <summary>
		/// Builds the dialog from the response header's exceptionLocId and, when exceptionValue is
		/// present, a debug line. Most listed codes keep the connection;
		/// OpponentProfileNotFoundError and any unlisted code disconnect. Example: 1002 stays
		/// connected; an unlisted 1016 disconnects with debug info.
		/// </summary>
		public void ProcessError(GamePortalRequest request)
		{
			JsonValue response = request.ResponseJson["response"];
			JsonValue exception = request.ResponseJson["header"];
			string locId = LocalizationManager.ResolveStringId("menu.GenericErrorMsg");
			string errorLoc = "";
			string debug = "";
			if (exception.Has("exceptionLocId"))
			{
				errorLoc = LocalizationManager.ResolveStringId(exception["exceptionLocId"].ToString());
			}
			if (exception.Has("exceptionValue"))
			{
				debug = "\nDebug info (" + exception["request"].ToString() + ") : " + exception["exceptionValue"].ToString();
			}

			if (request.ResponseCode == (int)GamePortalError.NoOpponentFound)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, false);
			}
			else if (request.ResponseCode == (int)GamePortalError.OpponentProfileLockError)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, false);
			}
			else if (request.ResponseCode == (int)GamePortalError.OpponentProfileNotFoundError)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, true);
			}
			else if (request.ResponseCode == (int)GamePortalError.CannotLoadReplayError)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, false);
			}
			else if (request.ResponseCode == (int)GamePortalError.UserBannedFromGame)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, false);
			}
			else if (request.ResponseCode == (int)GamePortalError.CannotVisitProfileLock)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, false);
			}
			else if (request.ResponseCode == (int)GamePortalError.CrystalsAreNotDestroyedException)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode,
					"menu.ForbiddenCity_Title",
					"menu.CrystalsAreNotDestroyedException", null, false);
			}
			else if (request.ResponseCode == (int)GamePortalError.OpponentRaidLockException)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, false);
			}
			else if (request.ResponseCode == (int)GamePortalError.CrystalUnderAttackError)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, false);
			}
			else if (request.ResponseCode == (int)GamePortalError.CityUnderAttackError)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, false);
			}
			else if (request.ResponseCode == (int)GamePortalError.CrystalIsDestroyedException)
			{
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, null, false);
			}
			else
			{
				string credential = request.GetArgument("clientCredential");
				Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.GamePortal, request.ResponseCode, locId, errorLoc, debug, true);
			}
		}

		/// <summary>
		/// Reports in-progress trial events to QA automation as a JSON array.
		/// </summary>
		private void QAAutomation_PopulateActiveEventsListEvent()
		{
			var trialOfChampionsEvents = Scene.TimeLimitedEvents.GetInProgressEvents<TrialOfChampionsEvent>();
			
			var val = new JsonValue(trialOfChampionsEvents.ToArray());			
			Scene.QAAutomation.SetMethodInfoData(val.ToString());
		}
		
		/// <summary>
		/// Relayed command that starts a lobby search with the player's live PVP matchmaking score;
		/// nothing happens without a VanguardComponent.
		/// </summary>
		[RPC()]
		public bool LobbyFindRooms(LobbyComponent.LobbyRoomType type = LobbyComponent.LobbyRoomType.Invalid, int roomMatcher = -1, int retryCount = 0)
		{
			if (!this.Command("LobbyFindRooms", type, roomMatcher, retryCount))
			{
				return false;
			}

			VanguardComponent vanguardComponent = Scene.GetPlayer(false).GetComponent<VanguardComponent>();
			if (vanguardComponent != null)
			{
				Scene.Lobby.FindRooms(type, vanguardComponent.LivePVPMatchmakingScore, roomMatcher, retryCount);
			}
			return true;
		}

		/// <summary>
		/// When the room fills, a client starts the duel attack against the lobby's opponent.
		/// </summary>
		private void LobbyComponent_RoomIsFull(object sender, bool isRoomFull)
		{
			if (isRoomFull)
			{
				if (!Scene.IsServer())
				{
					PlayerProfileComponent profileComponent = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
					if (profileComponent != null)
					{
						profileComponent.AttackPvPOpponentDuel(Scene.Lobby.OpponentCredential);
					}
				}
			}
		}

		/// <summary>
		/// Launches only after the release save is done; the GSSaveReleaseProfile handler covers
		/// the opposite order, and IsLivePVPLaunched stops a second launch.
		/// </summary>
		private void LobbyComponent_CanLaunchLivePVP()
		{
			if (Scene.Lobby.CanLaunchLivePVP)
			{
				if (!Scene.Lobby.IsLivePVPLaunched)
				{
					if (isSaveReleaseForLivePVPDone)
					{
						SendStartPVPGSConnection();
						DontSerializeOnNextConnect = true;
						Scene.Lobby.IsLivePVPLaunched = true;
					}
				}
			}
		}

		/// <summary>
		/// Broadcasts the duel host and port and makes the next disconnect stop this server.
		/// </summary>
		private void SendStartPVPGSConnection()
		{
			RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPCPacket) as RPCPacket;
			packet.BitStream.Write(new RPC("StartPVPGSConnection", this, 
				Scene.Lobby.RoomHost, Scene.Lobby.RoomPort));
			Scene.Synchronization.SendPacket(packet, null, NetworkComponent.PacketType.Command);
			canKillServer = true;
			Scene.Lobby.IsLivePVPLaunched = true;
		}

		/// <summary>
		/// The server refuses; clients connect to the duel server and reset IsLivePVPOver.
		/// </summary>
		[RPC()]
		private bool StartPVPGSConnection(string roomHost, int roomPort)
		{
			if (
				Scene.IsServer())
				return false;
			if(!this.RPC("StartPVPGSConnection"))
			{
				return false;
			}
			Scene.Lobby.ConnectToServer(roomHost, roomPort);
			IsLivePVPOver = false;
			return true;
		}

		/// <summary>
		/// Broadcasts the return to the main server and marks that no lock release is pending.
		/// </summary>
		private void SendStartGSConnection()
		{
			RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPCPacket) as RPCPacket;
			packet.BitStream.Write(new RPC("StartGSConnection", this));
			Scene.Synchronization.SendPacket(packet, null, NetworkComponent.PacketType.Command);
			canKillPVPDuelServer = true;
			isPVPDuelNeedLockRelease = false;
		}

		/// <summary>
		/// The server refuses; clients mark the live PVP as over.
		/// </summary>
		[RPC()]
		private bool StartGSConnection()
		{
			if (
				Scene.IsServer())
				return false;
			if(!this.RPC("StartGSConnection"))
			{
				return false;
			}
			IsLivePVPOver = true;
			return true;
		}

		/// <summary>
		/// Lets other code mark the profile dirty without a frame, so the next save uploads it.
		/// </summary>
		public void ForceSaveRequired()
		{
			SaveRequired = true;
		}
	}
}
