/*
 * Turns connection, synchronization, lobby, scene-loading and command-frame events into analytics
 * events sent through BITrackingManager, and holds tracking state that other code reads and
 * writes. OnStart subscribes the handlers and resets the timestamps, and OnStop detaches the same
 * handlers. For connect tracking, other code sets ConnectError, ConnectAction_Phase and
 * ConnectAction_MissionType before the loading menu finishes; Instance_LoadingMenuFinished reads
 * them, sends CONNECT_TO_GAME_SERVICE and resets ConnectError. Every disconnect event passes
 * through TrackDisconnectAction, which drops events that come less than three seconds apart. The
 * frame handler records whether the latest command frame touched cards, and the error handler uses
 * that to classify a desync.
 */
using System;
using System.Linq;
using Ixtarex.Engine;
using JsonFx.Json;

namespace Game
{
    [Component("Game Specific/Meta/Global Tracking", false)]
    class GlobalTrackingComponent : Component
    {
        /// <summary>
        /// Instance_LoadingMenuFinished maps Failed, ProfileLocked and Banned to their own result
        /// ids. None, Success and any other value all report SUCCESS, and the field is reset to
        /// None after each report.
        /// </summary>
        public enum ConnectErrorType
        {
            None,
            Success,
            Failed,
            ProfileLocked,
            Banned
        }

        /// <summary>
        /// Member names are passed through ToString() as keys to GetTrackingId under
        /// TRACKING_DISCONNECT_ACTIONS, so renaming a member changes the key that is looked up and
        /// sent.
        /// </summary>
        public enum DisconnectAction
        {
            DE_SYNC_GENERAL,
            DESYNC_DURING_BATTLE,
            DESYNC_DURING_CARD_CRAFTING,
            CLIENT_INTERNET_CONNECTION_LOST,
            SERVER_DISCONNECTED
        }

        /// <summary>
        /// One-shot gates read through ShouldCheckInventory and ShouldCheckLaunchMainMenu and
        /// cleared by CheckedInventory and CheckedLaunchMainMenu; nothing in this class sets them
        /// back to true.
        /// </summary>
        public bool firstLaunchCheckInventory = true;
        public bool firstLaunchCheckMainMenu = true;

        public ConnectErrorType ConnectError = ConnectErrorType.None;
        /// <summary>
        /// Stays true until a loading finishes on a level whose index is not 0, so the connect
        /// action is reported as initial until then.
        /// </summary>
        public bool FirstLoading = true;
        /// <summary>
        /// These two are read only by Instance_LoadingMenuFinished, and only once FirstLoading is
        /// false; they are not reset after use, so a stale value carries into the next report.
        /// </summary>
        public PhaseComponent.Phase ConnectAction_Phase;
        public PhaseComponent.MissionType ConnectAction_MissionType;

        /// <summary>
        /// Backing field of ConnectedToFedServices, where null means not yet known. Writing this
        /// public field directly skips the TrackConnectToFed call that the property setter makes.
        /// </summary>
        public bool? connectedToFedServices = null;
        public DateTime TimeStampLastDisconnectFromGameTrackingSent { get; set; }
        /// <summary>
        /// Overwritten by every executed frame and cleared after each desync error, so it only
        /// reflects the last frame before the error.
        /// </summary>
        private bool containsCardDeckOrCardCrafting = false;
        public DateTime TimeStampLastInventoryStatusProfileChangeTrackingSent { get; set; }

        /// <summary>
        /// Once true, later ReconnectToServer events start no new reconnect tracking until
        /// something sets it back to false.
        /// </summary>
        public bool IsReconnecting = false;

        /// <summary>
        /// Start listening events
        /// </summary>
        public override void OnStart()
        {
            // The handler expects the dictionary to hold durations under keys 0, 1 and 2.
            GameApplication.Instance.LoadingMenuFinished_HACK += new EventHandler<System.Collections.Generic.Dictionary<int,TimeSpan>>(Instance_LoadingMenuFinished);
            FirstClanInfoReadyReceived = false;
            WasReloadSceneFromSocial = false;
            WasReloadSceneFromSocialGameCenter = false;
            // new DateTime() is DateTime.MinValue, so the troop and guild-ring timestamps begin as
            // far in the past as possible.
            DateTime dateTime = new DateTime();
            TimeStampLastEarnedGuildRings = dateTime;
            TimeStampLastReceivedKingdomTroop = dateTime;
            TimeStampLastReceivedTroop = dateTime;
            // The chained assignment puts the current time into both this timestamp and the
            // disconnect timestamp, so a disconnect within three seconds of OnStart is dropped by
            // TrackDisconnectAction.
            TimeStampLastInventoryStatusProfileChangeTrackingSent = dateTime = DateTime.Now;
            TimeStampLastDisconnectFromGameTrackingSent = dateTime;

            // Each subscription here has a matching removal in OnStop; a handler added here
            // without one keeps firing after the component stops.
            Scene.GetGlobalComponent<SynchronizationComponent>().OnError += GlobalTrackingComponent_OnError;
            Scene.GetGlobalComponent<CommanderComponent>().FrameExecuted += GlobalTrackingComponent_FrameExecuted;
            Scene.GetGlobalComponent<RoomClientComponent>().InternetAvailabilityChanged += GlobalTrackingComponent_InternetAvailabilityChanged;
            Scene.GetGlobalComponent<RoomClientComponent>().DisconnectedFromServer += GlobalTrackingComponent_DisconnectedFromServer;
            Scene.GetGlobalComponent<RoomClientComponent>().ReconnectToServer += GlobalTrackingComponent_ReconnectToServer;

            Scene.Lobby.LobbyConnectionStateChange += Lobby_LobbyConnectionStateChange;
        }

        /// <summary>
        /// Must detach from the same global components as OnStart so a stopped component stops
        /// receiving callbacks. The LoadingMenuFinished handler is detached here as well.
        /// </summary>
        public override void OnStop()
        {
            Scene.GetGlobalComponent<CommanderComponent>().FrameExecuted -= GlobalTrackingComponent_FrameExecuted;
            Scene.GetGlobalComponent<SynchronizationComponent>().OnError -= GlobalTrackingComponent_OnError;
            Scene.GetGlobalComponent<RoomClientComponent>().InternetAvailabilityChanged -= GlobalTrackingComponent_InternetAvailabilityChanged;
            Scene.GetGlobalComponent<RoomClientComponent>().DisconnectedFromServer -= GlobalTrackingComponent_DisconnectedFromServer;
            Scene.GetGlobalComponent<RoomClientComponent>().ReconnectToServer -= GlobalTrackingComponent_ReconnectToServer;

            Scene.Lobby.LobbyConnectionStateChange -= Lobby_LobbyConnectionStateChange;
            // Removing a freshly created delegate still detaches the handler, because delegates
            // compare equal by target and method.
            GameApplication.Instance.LoadingMenuFinished_HACK -= new EventHandler<System.Collections.Generic.Dictionary<int,TimeSpan>>(Instance_LoadingMenuFinished);
            base.OnStop();
        }

        public bool ShouldCheckInventory()
        {
            return firstLaunchCheckInventory;
        }

        public void CheckedInventory()
        {
            firstLaunchCheckInventory = false;
        }

        public bool ShouldCheckLaunchMainMenu()
        {
            return firstLaunchCheckMainMenu;
        }

        public void CheckedLaunchMainMenu()
        {
            firstLaunchCheckMainMenu = false;
        }

        /// <summary>
        /// Stores the scouting flag for Scene_LoadedScene and starts the action-phase loading timer
        /// only when not scouting. The LoadedScene handler removes itself, so each call ends the
        /// timing once, on the next load of this scene.
        /// </summary>
        public void StartAttackLoadingTimer(bool isScouting)
        {
            IsScouting = isScouting;
            if (!IsScouting)
            {
                BITrackingManager.StartTrackingActionPhaseLoading();
            }
            Scene.LoadedScene += Scene_LoadedScene;
        }

        /// <summary>
        /// Key 0 is the load duration, key 1 the init duration and key 2 the fade-out duration. A
        /// missing key leaves 0, and the int cast truncates, so 1234.9 ms is sent as 1234.
        /// </summary>
        void Instance_LoadingMenuFinished(object sender, System.Collections.Generic.Dictionary<int, TimeSpan> e)
        {
            int loadingMenu_LoadScene_Duration_msec = 0;
            int loadingMenu_InitScene_Duration_msec = 0;
            int loadingMenu_FadeOut_Duration_msec = 0;

            TimeSpan value;
            if (e.TryGetValue(0, out value))
                loadingMenu_LoadScene_Duration_msec = (int)value.TotalMilliseconds;
            if (e.TryGetValue(1, out value))
                loadingMenu_InitScene_Duration_msec = (int)value.TotalMilliseconds;
            if (e.TryGetValue(2, out value))
                loadingMenu_FadeOut_Duration_msec = (int)value.TotalMilliseconds;


            // No player means a null playerComponent, which the build-scene and TLE checks below
            // allow for.
            var player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
            var playerComponent = player != null ? player.GetComponent<PlayerProfileComponent>() : null;

            uint connectAction = 0U;
            // On first loading, a banned user or a current level that equals the player's build
            // scene counts as going to the build phase, and anything else counts as going to the
            // tutorial. With no player, buildScene stays null and only matches a null level path.
            if (FirstLoading)
            {
                string buildScene = null;
                if (playerComponent != null)
                {
                    buildScene = playerComponent.BuildScene;
                }
                if (Scene.CurrentLevelPath == buildScene || GameApplication.Instance.UserBanned)
                {
                    connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "INITIAL_TO_BUILD_PHASE");
                }
                else
                {
                    connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "INITIAL_TO_TUTORIAL");
                }
                // A load that ends on level index 0 leaves FirstLoading true, so the next load is
                // reported as initial again.
                if (Scene.CurrentLevelIndex != 0)
                {
                    FirstLoading = false;
                }
            }
            else if (ConnectAction_MissionType == PhaseComponent.MissionType.Build)
            {
                connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "BACK_TO_BUILD_PHASE");
            }
            else if ((ConnectAction_MissionType == PhaseComponent.MissionType.PvP || ConnectAction_MissionType == PhaseComponent.MissionType.FriendPvP) && (ConnectAction_Phase != PhaseComponent.Phase.Visit && ConnectAction_Phase != PhaseComponent.Phase.Scout))
            {
                connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "ATTACK_PVP");
            }
            else if (ConnectAction_MissionType == PhaseComponent.MissionType.PvP && ConnectAction_Phase == PhaseComponent.Phase.Visit)
            {
                connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "VISIT");
            }
            else if (ConnectAction_Phase == PhaseComponent.Phase.Scout)
            {
                connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "SCOUT");
            }
            else if (ConnectAction_MissionType == PhaseComponent.MissionType.PVPDuel)
            {
                connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "ATTACK_LIVE_PVP");
            }
            else if (ConnectAction_MissionType == PhaseComponent.MissionType.VanguardBuild)
            {
                connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "VANGUARD_BUILD_PHASE");
            }
            else if (ConnectAction_MissionType == PhaseComponent.MissionType.Raid || (playerComponent != null && !string.IsNullOrEmpty(playerComponent.CurrentTLEId)))
            {
                connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "ATTACK_TLE");
            }
            else
            {
                connectAction = BITrackingManager.GetTrackingId("TRACKING_CONNECT_ACTION", "ATTACK_PVE");
            }

            uint connectResult = 0U;
            switch (ConnectError)
            {
                case ConnectErrorType.Failed:
                    connectResult = BITrackingManager.GetTrackingId("TRACKING_CONNECT_RESULT", "FAILED");
                    break;
                case ConnectErrorType.ProfileLocked:
                    connectResult = BITrackingManager.GetTrackingId("TRACKING_CONNECT_RESULT", "PROFILE_LOCKED");
                    break;
                case ConnectErrorType.Banned:
                    connectResult = BITrackingManager.GetTrackingId("TRACKING_CONNECT_RESULT", "BANNED");
                    break;
                case ConnectErrorType.None:
                default:
                    connectResult = BITrackingManager.GetTrackingId("TRACKING_CONNECT_RESULT", "SUCCESS");
                    break;
            }
            // The anonymous object's property names become the payload keys, so renaming them
            // changes the fields of the sent event.
            BITrackingManager.TrackEvent("CONNECT_TO_GAME_SERVICE", new
            {
                ConnetAction = connectAction,
                ConnetResult = connectResult,
                LoadingMenu_LoadScene_Duration_msec = loadingMenu_LoadScene_Duration_msec,
                LoadingMenu_InitScene_Duration_msec = loadingMenu_InitScene_Duration_msec,
                LoadingMenu_FadeOut_Duration_msec = loadingMenu_FadeOut_Duration_msec,
            });
            // Reset so the next report is a success unless other code sets an error again first.
            ConnectError = ConnectErrorType.None;
        }

        /// <summary>
        /// Loads of other scenes are ignored. The handler unsubscribes itself, so the end of the
        /// timing is reported once per StartAttackLoadingTimer call.
        /// </summary>
        private void Scene_LoadedScene(object sender, EventArgs args)
        {
            Scene scene = sender as Scene;
            if (scene == Scene)
            {
                Scene.LoadedScene -= Scene_LoadedScene;
                if (!IsScouting)
                {
                    BITrackingManager.EndTrackingActionPhaseLoading();
                }
            }
        }

        [DoNotSerialize]
        public bool? ConnectedToFedServices
        {
            get
            {
                return connectedToFedServices;
            }
            // Tracking is sent only when the value actually changes to true or false. Setting the
            // same value again, or setting null, sends nothing.
            set
            {
                if (connectedToFedServices != value)
                {
                    connectedToFedServices = value;
                    if (connectedToFedServices.HasValue)
                    {
                        BITrackingManager.TrackConnectToFed(connectedToFedServices.Value);
                    }
                }
            }
        }

        /// <summary>
        /// True when any command in the latest frame targets CardDeckComponent or
        /// CardCrafterComponent. A null frame leaves the previous value in place.
        /// </summary>
        void GlobalTrackingComponent_FrameExecuted(object sender, CommanderComponent.Frame frame)
        {
            if (frame == null)
                return;
            containsCardDeckOrCardCrafting = frame.Commands.Any(x => x.ComponentType != null && (x.ComponentType == typeof(CardDeckComponent) || x.ComponentType == typeof(CardCrafterComponent)));
        }

        /// <summary>
        /// The module 0 and errorCode 0 pair is the case handled here as a desync. It counts as a
        /// battle desync in the Attack or Scout phase, otherwise as a card-crafting desync if the
        /// last frame touched cards, and otherwise as a general desync. Other errors are tracked as
        /// a server disconnect only when disconnect is set, but every error reports connectivity as
        /// lost.
        /// </summary>
        void GlobalTrackingComponent_OnError(object sender, int module, int errorCode, string title, string message, string debugInfo, bool disconnect)
        {
            if (module == 0 && errorCode == 0)
            {
                DisconnectAction disconnectAction = DisconnectAction.DE_SYNC_GENERAL;
                PhaseComponent.Phase phase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
                if (phase == PhaseComponent.Phase.Attack || phase == PhaseComponent.Phase.Scout)
                {
                    disconnectAction = DisconnectAction.DESYNC_DURING_BATTLE;
                }
                else if (containsCardDeckOrCardCrafting)
                {
                    disconnectAction = DisconnectAction.DESYNC_DURING_CARD_CRAFTING;
                }
                containsCardDeckOrCardCrafting = false;
                TrackDisconnectAction(disconnectAction);

                // For battle and card-crafting desyncs, the client's balances are stored in
                // ClientBalancesData and flagged as pending, so they can be compared later.
                if (disconnectAction == DisconnectAction.DESYNC_DURING_BATTLE || disconnectAction == DisconnectAction.DESYNC_DURING_CARD_CRAFTING)
                {
                    PendingBalancesComparison = true;
                    SetBalancesData(ref ClientBalancesData);
                }
            }
            else if (disconnect)
            {
                TrackDisconnectAction(DisconnectAction.SERVER_DISCONNECTED);
            }

            // PVPDuel counts as multiplayer, and every other mission type counts as single player.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType != PhaseComponent.MissionType.PVPDuel)
            {
                BITrackingManager.TrackSinglePlayerConnectivity(false);
            }
            else
            {
                BITrackingManager.TrackMultiPlayerConnectivity(false);
            }
        }

        /// <summary>
        /// Matchmaking time starts when the lobby connects, and stops when a lobby room is joined
        /// or on disconnect or leave. Connectivity is reported true only when a room is joined, and
        /// all other states are ignored.
        /// </summary>
        void Lobby_LobbyConnectionStateChange(object sender, LobbyComponent.LobbyConnectionState newState, string message)
        {
            switch (newState)
            {
                case LobbyComponent.LobbyConnectionState.Disconnected:
                case LobbyComponent.LobbyConnectionState.LeftLobbyRoom:
                    BITrackingManager.TrackMatchmakingConnectivity(false);
                    BITrackingManager.TrackMatchmakingTime(false);
                    break;
                case LobbyComponent.LobbyConnectionState.ConnectedToLobby:
                    BITrackingManager.TrackMatchmakingTime(true);
                    break;
                case LobbyComponent.LobbyConnectionState.ConnectedToLobbyRoom:
                    BITrackingManager.TrackMatchmakingConnectivity(true);
                    BITrackingManager.TrackMatchmakingTime(false);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Counts cards per CardType over CardCollection and CardDeck together and returns the
        /// counts as JSON. For example, two A in the collection plus one A and one B in the deck
        /// give A 3 and B 1. With no player or no deck it returns an empty string.
        /// </summary>
        public string GetCardInventory()
        {
            var cardDeckComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<CardDeckComponent>() : null;
            if (cardDeckComponent == null)
            {
                return "";
            }
            else 
            {
                var fullCollection = cardDeckComponent.CardCollection.Concat(cardDeckComponent.CardDeck).ToList();
                var cardCount = fullCollection.GroupBy(x => x.CardType).ToDictionary(x => x.Key, x => x.Count());

                return JsonWriter.Serialize(cardCount);
            }
        }
        /// <summary>
        /// A snapshot of a player's currencies and card counts, filled by SetBalancesData, which
        /// decides which resource goes into each numbered slot.
        /// </summary>
        public struct InventoryBalanceData
        {
            public int SoftCurrency1Balance { get; set; }
            public int SoftCurrency2Balance { get; set; }
            public int SoftCurrency3Balance { get; set; }
            public int SoftCurrency4Balance { get; set; }
            public int SoftCurrency5Balance { get; set; }
            public int SoftCurrency6Balance { get; set; }
            public int SoftCurrency7Balance { get; set; }
            public int SoftCurrency8Balance { get; set; }
            public int SoftCurrency9Balance { get; set; }
            public int SoftCurrency10Balance { get; set; }
            public int HardCurrencyBalance { get; set; }
            public string CardsOwned { get; set; }

            /// <summary>
            /// Equal only when all eleven balances match and CardsOwned is the same string, so a
            /// different card order in the JSON counts as a difference.
            /// </summary>
            public bool Equals(InventoryBalanceData other)
            {

                if (ReferenceEquals(other, null))
                {
                    return false;
                }

                return this.SoftCurrency1Balance == other.SoftCurrency1Balance &&
                    this.SoftCurrency2Balance == other.SoftCurrency2Balance &&
                    this.SoftCurrency3Balance == other.SoftCurrency3Balance &&
                    this.SoftCurrency4Balance == other.SoftCurrency4Balance &&
                    this.SoftCurrency5Balance == other.SoftCurrency5Balance &&
                    this.SoftCurrency6Balance == other.SoftCurrency6Balance &&
                    this.SoftCurrency7Balance == other.SoftCurrency7Balance &&
                    this.SoftCurrency8Balance == other.SoftCurrency8Balance &&
                    this.SoftCurrency9Balance == other.SoftCurrency9Balance &&
                    this.SoftCurrency10Balance == other.SoftCurrency10Balance &&
                    this.HardCurrencyBalance == other.HardCurrencyBalance &&
                    this.CardsOwned == other.CardsOwned;
            }

            /// <summary>
            /// Writes JSON whose keys are the same as the property names.
            /// </summary>
            public string Serialize()
            {
                return JsonWriter.Serialize(new
                {
                    SoftCurrency1Balance = SoftCurrency1Balance,
                    SoftCurrency2Balance = SoftCurrency2Balance,
                    SoftCurrency3Balance = SoftCurrency3Balance,
                    SoftCurrency4Balance = SoftCurrency4Balance,
                    SoftCurrency5Balance = SoftCurrency5Balance,
                    SoftCurrency6Balance = SoftCurrency6Balance,
                    SoftCurrency7Balance = SoftCurrency7Balance,
                    SoftCurrency8Balance = SoftCurrency8Balance,
                    SoftCurrency9Balance = SoftCurrency9Balance,
                    SoftCurrency10Balance = SoftCurrency10Balance,
                    HardCurrencyBalance = HardCurrencyBalance,
                    CardsOwned = CardsOwned
                });
            }
        }

        /// <summary>
        /// Filled by the error handler on a battle or card-crafting desync.
        /// PendingBalancesComparison marks that this snapshot is waiting to be compared; nothing in
        /// this class reads the snapshot or clears the flag.
        /// </summary>
        public InventoryBalanceData ClientBalancesData;
        public bool PendingBalancesComparison;

        /// <summary>
        /// Sets the balances data.
        /// </summary>
        public void SetBalancesData(ref InventoryBalanceData data)
        {
            // With no player or no CardDeckComponent, the method returns without writing, so data
            // keeps its previous value. Otherwise the whole struct is replaced, written straight
            // into the caller's variable through ref.
            GameObject player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
            if (player != null)
            {
                PlayerProfileComponent playerProfileComponent = player.GetComponent<PlayerProfileComponent>();

                var cardDeckComponent = player.GetComponent<CardDeckComponent>();
                if (cardDeckComponent == null)
                    return;
                // Indexed by ResourceType.ToInt(), so the list must have an entry for each of the
                // Gold, Wood, Stone and Iron indexes.
                System.Collections.Generic.List<int> amounts = playerProfileComponent.GetLastKnownResourcesAmount();

                VIPComponent vipComponent = player.GetComponent<VIPComponent>();
                PetManagerComponent petManagerComponent = player.GetComponent<PetManagerComponent>();
                ClanComponent clanComponent = player.GetComponent<ClanComponent>();

                // A missing VIP, pet or clan component gives 0 for its slots, and so does an orb
                // name that is not in Orbs. Gems go into the hard-currency slot, and the card JSON
                // comes from GetCardInventory.
                data = new InventoryBalanceData
                {
                    SoftCurrency1Balance = amounts[ResourcesComponent.ResourceType.Gold.ToInt()],
                    SoftCurrency2Balance = amounts[ResourcesComponent.ResourceType.Wood.ToInt()],
                    SoftCurrency3Balance = amounts[ResourcesComponent.ResourceType.Stone.ToInt()],
                    SoftCurrency4Balance = amounts[ResourcesComponent.ResourceType.Iron.ToInt()],
                    SoftCurrency5Balance = cardDeckComponent.MagicDust,
                    SoftCurrency6Balance = vipComponent != null ? vipComponent.Crowns : 0,
                    SoftCurrency7Balance = petManagerComponent != null ? (petManagerComponent.Orbs.ContainsKey("FireOrb") ? petManagerComponent.Orbs["FireOrb"] : 0) : 0,
                    SoftCurrency8Balance = petManagerComponent != null ? (petManagerComponent.Orbs.ContainsKey("WaterOrb") ? petManagerComponent.Orbs["WaterOrb"] : 0) : 0,
                    SoftCurrency9Balance = petManagerComponent != null ? (petManagerComponent.Orbs.ContainsKey("RockOrb") ? petManagerComponent.Orbs["RockOrb"] : 0) : 0,
                    SoftCurrency10Balance = clanComponent != null ? clanComponent.GetMapPieces() : 0,
                    HardCurrencyBalance = playerProfileComponent.Gems,
                    CardsOwned = GetCardInventory()
                };
            }
        }

        /// <summary>
        /// Reports the same connectivity loss as the error handler, split by whether the mission is
        /// a live duel.
        /// </summary>
        void GlobalTrackingComponent_DisconnectedFromServer(object sender)
        {
            TrackDisconnectAction(DisconnectAction.SERVER_DISCONNECTED);
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType != PhaseComponent.MissionType.PVPDuel)
            {
                BITrackingManager.TrackSinglePlayerConnectivity(false);
            }
            else
            {
                BITrackingManager.TrackMultiPlayerConnectivity(false);
            }
        }

        /// <summary>
        /// Only losing the internet is tracked; its return sends nothing.
        /// </summary>
        void GlobalTrackingComponent_InternetAvailabilityChanged(object sender, bool internetAvailable)
        {
            if (!internetAvailable)
                TrackDisconnectAction(DisconnectAction.CLIENT_INTERNET_CONNECTION_LOST);
        }

        /// <summary>
        /// The timestamp is updated even when the event is dropped, so a steady stream keeps itself
        /// quiet. With events at 0 s, 2 s and 4 s, only the first can be sent, because each later
        /// one is 2 s after the one before it. A desync and a server disconnect from the same
        /// failure therefore produce a single event.
        /// </summary>
        public void TrackDisconnectAction(DisconnectAction action)
        {
            TimeSpan totalTime = DateTime.Now - TimeStampLastDisconnectFromGameTrackingSent;
            TimeStampLastDisconnectFromGameTrackingSent = DateTime.Now;
            if (totalTime.TotalSeconds < 3)
                return;

            BITrackingManager.TrackEvent("DISCONNECT_FROM_GAME", new
            {
                Action = BITrackingManager.GetTrackingId("TRACKING_DISCONNECT_ACTIONS", action.ToString())
            });
        }

        /// <summary>
        /// Reconnect tracking starts only on the first reconnect event while IsReconnecting is
        /// false.
        /// </summary>
        void GlobalTrackingComponent_ReconnectToServer(object sender)
        {
            if (!IsReconnecting)
            {
                BITrackingManager.StartTrackingActionReconnect();
                IsReconnecting = true;
            }
        }

        /// <summary>
        /// These three start at DateTime.MinValue, set in OnStart; this class only stores them.
        /// </summary>
        public DateTime TimeStampLastReceivedTroop { get; set; }
        public DateTime TimeStampLastReceivedKingdomTroop { get; set; }
        public DateTime TimeStampLastEarnedGuildRings { get; set; }
        public bool PendingInventoryEventActive { get; set; }
        public GameTrackingManagerComponent.InventoryTriggerType PendingInventoryEventTriggerType { get; set; }

        /// <summary>
        /// Wrapped in Nullable, so PendingInventoryEventArgs must be a value type, and null means
        /// no pending event.
        /// </summary>
        public Nullable<PendingInventoryEventArgs> PendingInventoryEvent { get; set; }

        /// <summary>
        /// Only the first three flags are reset in OnStart; the others keep whatever value was last
        /// assigned.
        /// </summary>
        public bool FirstClanInfoReadyReceived { get; set; }
        public bool WasReloadSceneFromSocial { get; set; }
        public bool WasReloadSceneFromSocialGameCenter { get; set; }
        public bool KickedOutFromGuildReceived { get; set; }
        public bool GuildCreatedReceived { get; set; }
        public bool GuildCreatedCurrencySpentReceived { get; set; }
        /// <summary>
        /// Location and redirection ids are stored here for other code and not interpreted.
        /// </summary>
        public uint CurrentLocation { get; set; }
        public uint CurrentRedirection { get; set; }
        public uint PreviousRedirection { get; set; }
        public uint PreviousLocation { get; set; }
        public uint RedirectionUpgradeKeep { get; set; }
        public uint RedirectionWelcomeScreen { get; set; }
        public uint CurrentMenuOnBackground { get; set; }
        public uint TapLocation { get; set; }
        public uint TapRedirection { get; set; }

        /// <summary>
        /// Not stored here; reads and writes the purchase location on the player's profile. The
        /// player is not null-checked, so it must exist. The cast between int and uint wraps, so -1
        /// reads as 4294967295.
        /// </summary>
        public uint ShopLocation
        {
            get
            {
                return (uint)PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>().PurchaseLocation;
            }
            set
            {
                PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>().SetPurchaseLocation((int)value);
            }
        }

        /// <summary>
        /// Same forwarding and int-to-uint cast as ShopLocation, applied to the purchase
        /// redirection.
        /// </summary>
        public uint ShopRedirection
        {
            get
            {
                return (uint)PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>().PurchaseRedirection;
            }
            set
            {
                PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>().SetPurchaseRedirection((int)value);
            }
        }
        public uint CurrentMenu { get; set; }
        public string LastShowBuildingScreenID { get; set; }
        /// <summary>
        /// Set by StartAttackLoadingTimer and read by Scene_LoadedScene to skip ending the timer
        /// that was never started for scouting.
        /// </summary>
        bool IsScouting { get; set; }
    }

}
