/*
 * Wraps a native lobby object that matches players for live PVP and relays its state and callbacks
 * into the managed scene. The constructor registers the instance under an integer id and hands
 * static callback delegates to the native constructor. The native side later calls those statics
 * with the id, and each forwards to the matching instance method. On the server, FindRooms sends
 * an HTTPS matchmaking request, the portal response connects the native lobby to the returned
 * room, and UpdateRoom polls room info, cancelling and retrying with a wider score range when the
 * wait runs too long. Server and clients keep in step through RPCs, and most room state lives in
 * the native object behind P/Invoke property calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using Ixtarex.Util;
using MonoTouch;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Holds a native handle for its whole life. Dispose or the finalizer destroys the native
    /// object and zeroes the handle, and every native-backed property or method passes that handle,
    /// so after disposal they pass a zero pointer.
    /// </summary>
    [Component("LobbyComponent", false)]
    [KeepInHeadlessMode(true)]
    public class LobbyComponent : Component, IDisposable, INativeReference
    {
        /// <summary>
        /// Backing delegates for the public events. Each is swapped by the compare-and-swap loops
        /// below and read directly when raised, so a null value means no subscribers.
        /// </summary>
        private LobbyComponentRoomFullEvent RoomIsFullEvent;
        private LobbyComponentConnectionStateEvent LobbyConnectionStateEvent;
        private System.Action CanLaunchLivePVPEventAction;
        /// <summary>
        /// Key under which this object sits in instancesIdMap; native callbacks carry it back so
        /// the static trampolines can find this instance.
        /// </summary>
        private int instanceId;

        /// <summary>
        /// Number of times the current search has been restarted. FindRooms stores its retryCount
        /// argument here, and the upper score bound grows with it.
        /// </summary>
        public int FindRoomsRetryCount { get; set; }
        #region LobbySetting

        #region LivePVP
        /// <summary>
        /// Matcher name sent for Random searches. The constructor sets the defaults for all five of
        /// these settings.
        /// </summary>
        public string LivePVPMatcher { get; set; }
        public int LivePVPScoreMinRange { get; set; }
        public int LivePVPScoreMaxRange { get; set; }
        /// <summary>
        /// Added to LivePVPScoreMaxRange once per retry. With the defaults 50 and 50, retry 0 asks
        /// for a maximum of 50, retry 1 for 100 and retry 3 for 200.
        /// </summary>
        public int LivePVPScoreMaxRangeIncrementPerRetry { get; set; }
        /// <summary>
        /// Seconds a server waits in a lobby room before it cancels the search and retries.
        /// UpdateRoom accumulates frame deltas against it.
        /// </summary>
        public float LivePVPFindRoomRetryInterval { get; set; }
        /// <summary>
        /// Set to true only when the native side reports that the room can be joined. While it is
        /// false in ConnectToPVPGSRoom, UpdateRoom keeps polling and the timeout still applies.
        /// FindRooms clears it.
        /// </summary>
        public bool CanLaunchLivePVP;
        /// <summary>
        /// FindRooms resets this to false at the start of each server search.
        /// </summary>
        public bool IsLivePVPLaunched;
        /// <summary>
        /// Score sent with the matchmaking request and reused for retries. It is forced to 0 when
        /// RoomMatcher is above 1 or the room type is NeedAttacking or NeedDefending.
        /// </summary>
        private int currentLivePVPScore;

        /// <summary>
        /// Set when the search timer expires. Cleared once the resulting LeftLobbyRoom state has
        /// been handled, or when a CancelSearchRoom RPC arrives. While it is set, the
        /// ConnectedToLobbyRoom branch of UpdateRoom stops timing, so the timeout cannot fire again
        /// before the restart.
        /// </summary>
        private bool needSearchRoomRetry;
        /// <summary>
        /// Client-side flag raised by the SetAutomatcherRoomInfo RPC and consumed by the next
        /// UpdateRoom. This moves the RoomIsFull event out of RPC handling and into the frame
        /// update.
        /// </summary>
        private bool needRoomIsFullCall;
        #endregion
        #endregion

        #region Events

        /// <summary>
        /// Add and remove replace the backing delegate with a compare-and-swap loop. Each pass
        /// reads the field and builds the combined or reduced delegate. Interlocked.CompareExchange
        /// installs it only if the field still holds the value read; if another thread changed it
        /// meanwhile, the loop retries with the new value. Delegates are immutable, so no lock is
        /// needed.
        /// </summary>
        public event LobbyComponentRoomFullEvent RoomIsFull
        {
            add
            {
                LobbyComponentRoomFullEvent prev = RoomIsFullEvent;
                LobbyComponentRoomFullEvent current;
                do
                {
                    current = prev;
                    // Combining with a null current yields value alone, so the first subscriber
                    // needs no special case.
                    LobbyComponentRoomFullEvent next = (LobbyComponentRoomFullEvent)Delegate.Combine(current, value);
                    // CompareExchange returns the value it found. When that equals current, the
                    // new delegate was stored and the loop ends.
                    prev = System.Threading.Interlocked.CompareExchange(ref RoomIsFullEvent, next, current);
                } while (prev != current);
            }
            remove
            {
                LobbyComponentRoomFullEvent prev = RoomIsFullEvent;
                LobbyComponentRoomFullEvent current;
                do
                {
                    current = prev;
                    // Removing a handler that was never added leaves the delegate unchanged, so
                    // the swap succeeds without effect.
                    LobbyComponentRoomFullEvent next = (LobbyComponentRoomFullEvent)Delegate.Remove(current, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref RoomIsFullEvent, next, current);
                } while (prev != current);
            }
        }

        /// <summary>
        /// Same lock-free add and remove as RoomIsFull, over the connection-state delegate.
        /// OnLobbyConnectionStateChange raises it for every native state report.
        /// </summary>
        public event LobbyComponentConnectionStateEvent LobbyConnectionStateChange
        {
            add
            {
                LobbyComponentConnectionStateEvent prev = LobbyConnectionStateEvent;
                LobbyComponentConnectionStateEvent current;
                do
                {
                    current = prev;
                    LobbyComponentConnectionStateEvent next = (LobbyComponentConnectionStateEvent)Delegate.Combine(current, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref LobbyConnectionStateEvent, next, current);
                } while (prev != current);
            }
            remove
            {
                LobbyComponentConnectionStateEvent prev = LobbyConnectionStateEvent;
                LobbyComponentConnectionStateEvent current;
                do
                {
                    current = prev;
                    LobbyComponentConnectionStateEvent next = (LobbyComponentConnectionStateEvent)Delegate.Remove(current, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref LobbyConnectionStateEvent, next, current);
                } while (prev != current);
            }
        }

        /// <summary>
        /// Same pattern again. Handlers run from OnUpdateCanJointRoom on the server, after the
        /// native connection is initialized and CanLaunchLivePVP is set.
        /// </summary>
        public event System.Action CanLaunchLivePVPEvent
        {
            add
            {
                System.Action prev = CanLaunchLivePVPEventAction;
                System.Action current;
                do
                {
                    current = prev;
                    System.Action next = (System.Action)Delegate.Combine(current, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref CanLaunchLivePVPEventAction, next, current);
                } while (prev != current);
            }
            remove
            {
                System.Action prev = CanLaunchLivePVPEventAction;
                System.Action current;
                do
                {
                    current = prev;
                    System.Action next = (System.Action)Delegate.Remove(current, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref CanLaunchLivePVPEventAction, next, current);
                } while (prev != current);
            }
        }

        #endregion

        public LobbyComponent() : base()
        {
            // The instance is registered in the map before the native object exists, so a callback
            // fired during LobbyComponent_Construct can already find it.
            instanceId = AssignInstanceId(this);

            // The delegates passed are static fields, so they stay reachable while the class is
            // loaded and the native side can keep calling them. The returned native pointer is
            // stored through InitSelf.
            ConstructNative(instanceId,
                            OnQuitGameDelegate,
                            OnConnectToGSDelegate,
                            OnRoomFullEventDelegate,
                            OnLobbyConnectionStateEventDelegate,
                            OnUpdateCanJoinRoomEventDelegate,
                            OnNeedEncryptAccessTokenDelegate,
                            OnNeedCredentialDelegate);

            // Defaults: match with the named matcher, accept scores 0 to 50, widen the upper bound
            // by 50 per retry, and retry after 90 seconds.
            LivePVPMatcher = "live_pvp";
            LivePVPScoreMinRange = 0;
            LivePVPScoreMaxRange = 50;
            LivePVPScoreMaxRangeIncrementPerRetry = 50;
            LivePVPFindRoomRetryInterval = 90f;
        }

        #region Component methods

        /// <summary>
        /// Subscribes to portal completions only while the component is running. Responses that
        /// arrive before OnStart or after OnStop are not processed by this component.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
        }

        /// <summary>
        /// Removes the portal handler added in OnStart, so a stopped component no longer reacts to
        /// matchmaking or token responses.
        /// </summary>
        public override void OnStop()
        {
            Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;
        }

        /// <summary>
        /// Pumps the native lobby first, so state it changed this frame is already visible when
        /// UpdateRoom reads it.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            UpdateLobby();
            UpdateRoom();
        }

        #endregion

        /// <summary>
        /// Seconds since the last GetRoomInfo poll; reset each time a poll goes out.
        /// </summary>
        private float refreshRoomTimer;
        /// <summary>
        /// Seconds spent waiting in the current lobby room; reset by FindRooms and when the timeout
        /// fires.
        /// </summary>
        private float searchRoomTimer;
        /// <summary>
        /// Counts failed can-join reports since the last FindRooms and drives the three retries in
        /// OnUpdateCanJointRoom.
        /// </summary>
        private int updateCanjoinRetryCount;
        private string currentAutoMatchRoomInfo = "";

        /// <summary>
        /// On the server, times the wait in a room and polls room info. On a client, delivers the
        /// room-full notice deferred by the RPC.
        /// </summary>
        public void UpdateRoom()
        {
            if (Scene.IsServer())
            {
                // && binds tighter than ||. The timers therefore run either in
                // ConnectedToLobbyRoom with no retry pending and no cancel in progress, or in
                // ConnectToPVPGSRoom until CanLaunchLivePVP turns true.
                if (LobbyState == LobbyConnectionState.ConnectedToLobbyRoom && !needSearchRoomRetry && !IsCancellingRoomSearch ||
                    LobbyState == LobbyConnectionState.ConnectToPVPGSRoom && !CanLaunchLivePVP)
                {
                    searchRoomTimer += Scene.DeltaTime.Seconds;
                    if (searchRoomTimer >= LivePVPFindRoomRetryInterval)
                    {
                        searchRoomTimer = 0;
                        // Cancelling and marking the retry lets OnLobbyConnectionStateChange
                        // restart the search when the native side reports LeftLobbyRoom. Returning
                        // skips this frame's poll.
                        CancelRoomSearch();
                        needSearchRoomRetry = true;
                        return;
                    }

                    refreshRoomTimer += Scene.DeltaTime.Seconds;
                    // The timer must exceed 0.2 seconds, and it restarts from 0 rather than
                    // keeping the remainder. At 60 frames per second (about 0.0167 s each), a poll
                    // goes out after 12 or 13 frames.
                    if (refreshRoomTimer > 0.2f)
                    {
                        refreshRoomTimer = 0;
                        GetRoomInfo();
                    }
                }
            }
            else // Client
            {
                // The client runs OnRoomFull itself here. On a client that only raises RoomIsFull,
                // since the forwarding branch in OnRoomFull is server-only.
                if (needRoomIsFullCall)
                {
                    needRoomIsFullCall = false;
                    OnRoomFull(true);
                }
            }
        }

        /// <summary>
        /// Starts or restarts a matchmaking search. The defaults mean no room type, score 0, keep
        /// the current RoomMatcher (-1), and a first attempt (retryCount 0).
        /// </summary>
        public void FindRooms(LobbyRoomType type = LobbyRoomType.Invalid, int score = 0, int roomMatcher = -1, int retryCount = 0)
        {
            if (Scene.IsServer())
            {
                // A fresh call while a cancel is in progress only clears the cancel flag and sends
                // nothing. Retries, with retryCount above 0, skip this check.
                if (retryCount == 0 && IsCancellingRoomSearch)
                {
                    IsCancellingRoomSearch = false;
                    return;
                }
                // Guards against a second request while a search is still outstanding.
                if (LobbyState == LobbyConnectionState.SearchingLobbyRoom)
                    return;

                GamePortalRequest request = null;

                // Resets per-search state, so results and counters from a previous search cannot
                // carry into this one.
                updateCanjoinRetryCount = 0;
                currentAutoMatchRoomInfo = "";
                CanLaunchLivePVP = false;
                IsLivePVPLaunched = false;

                RoomHost = "";

                RoomType = type;
                currentLivePVPScore = score;
                FindRoomsRetryCount = retryCount;

                request = new GamePortalRequest("matchmakingLivePVP");

                // -1 keeps whatever RoomMatcher the native object already holds.
                if (roomMatcher != -1)
                    RoomMatcher = roomMatcher;
                // Matchers above 1 search without score, so the score argument is sent as 0.
                if (RoomMatcher > 1)
                    currentLivePVPScore = 0;
                // The upper score bound widens with each retry. With the defaults and retryCount
                // 2, it is 50 + 2 * 50 = 150, while the lower bound stays at LivePVPScoreMinRange.
                int currentScoreRange = LivePVPScoreMaxRange + FindRoomsRetryCount * LivePVPScoreMaxRangeIncrementPerRetry;
                // Random uses the configurable matcher. The two role types use a fixed matcher
                // plus a roomType argument and zero score. Invalid adds no matcher argument at
                // all.
                if (type == LobbyRoomType.Random)
                    request.AddArgument("matcher", LivePVPMatcher);
                else if (type == LobbyRoomType.NeedAttacking)
                {
                    currentLivePVPScore = 0;
                    request.AddArgument("matcher", "test_pvp_live");
                    request.AddArgument("roomType", "NeedAttacker");
                }
                else if (type == LobbyRoomType.NeedDefending)
                {
                    currentLivePVPScore = 0;
                    request.AddArgument("matcher", "test_pvp_live");
                    request.AddArgument("roomType", "NeedDefender");
                }
                // Every request carries the score window, the score and the channel matcher as
                // strings.
                request.AddArgument("scoreMinRange", LivePVPScoreMinRange.ToString());
                request.AddArgument("scoreMaxRange", currentScoreRange.ToString());
                request.AddArgument("score",currentLivePVPScore.ToString());
                request.AddArgument("roomChannelMatcher",RoomMatcher.ToString());
                if (request != null)
                {
                    // The request goes over HTTPS. Its answer returns through
                    // GamePortal_RequestCompleted, matched by the request name.
                    request.Type = GamePortalRequest.RequestType.Https;
                    Scene.GamePortal.SendRequest(request);
                }
                // Leaves any room still held from the previous attempt before the state switches
                // to searching.
                if (LobbyState == LobbyConnectionState.ConnectedToLobbyRoom || LobbyState == LobbyConnectionState.ConnectToPVPGSRoom)
                    DisconnectFromLobby();

                // Setting SearchingLobbyRoom arms the duplicate-call guard above, and the timeout
                // count restarts from zero.
                LobbyState = LobbyConnectionState.SearchingLobbyRoom;
                searchRoomTimer = 0;
                FindRoomsRetryCount = retryCount;
            }
            else//Client
            {
                // Clients send no request. They only mirror the search state and clear the room
                // host and opponent credential until the server's RPC supplies new room info.
                LobbyState = LobbyConnectionState.SearchingLobbyRoom;
                RoomType = type;
                if (roomMatcher != -1)
                    RoomMatcher = roomMatcher;

                RoomHost = "";

                OpponentCredential = "";
            }
        }

        #region RPC
        [RPC]
        public void FoundAvailableRoom(string roomInfos)
        {
            JsonValue roomInfosJson = JsonValue.FromJSONString(roomInfos);
        }

        /// <summary>
        /// Broadcasts the raw room JSON to peers as a FoundAvailableRoom RPC that names this
        /// component as its target.
        /// </summary>
        public void SendFoundAvailableRoom(string roomInfos)
        {
            // Creates an RPC packet for this scene and writes the method name, target and argument
            // array into its bit stream. The argument order follows the RPC method's parameters.
            RPCPacket pkg = (RPCPacket)NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC);
            pkg.BitStream.Write(new RPC("FoundAvailableRoom", this, new object[]{ roomInfos }));

            Scene.Synchronization.SendPacket(pkg, null);
        }

        /// <summary>
        /// Receives room info and the server session. When Command returns false, the method stops
        /// and reports false. Otherwise the server keeps its own values, while a client stores them
        /// in the native object, derives the room id and ownership, and defers the room-full notice
        /// to UpdateRoom.
        /// </summary>
        [RPC]
        public bool SetAutomatcherRoomInfo(string roomInfo, string serverSession)
        {
            if (!this.Command("SetAutomatcherRoomInfo", roomInfo, serverSession))
                return false;

            if (!Scene.IsServer())
            {
                CurrentRoomInfo = roomInfo;
                ServerSession = serverSession;
                JsonValue roomInfoJson = JsonValue.FromJSONString(roomInfo);
                LobbyRoomID = roomInfoJson["id"].AsString();
                // A client owns the room when the owner credential inside the room JSON equals its
                // own RoomClient credential.
                IsRoomOwner = roomInfoJson["owner"]["credential"].AsString() == Scene.RoomClient.Credential;
                needRoomIsFullCall = true;
            }
            
            return true;
        }

        /// <summary>
        /// Called from OnRoomFull on the server, so clients receive the room info and session once
        /// the room is full.
        /// </summary>
        public void SendSetAutomatcherRoomInfo(string roomInfoJson, string serverSession)
        {
            RPCPacket pkg = (RPCPacket)NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC);
            pkg.BitStream.Write(new RPC("SetAutomatcherRoomInfo", this, new object[]{ roomInfoJson, serverSession}));

            Scene.Synchronization.SendPacket(pkg, null);
        }

        [RPC]
        public bool CancelSearchRoom(bool fromClient = false)
        {
            if (!this.Command("CancelSearchRoom", fromClient))
                return false;

            if (Scene.IsServer())
            {
                // The server cancels natively and drops any pending timeout retry, so the
                // LeftLobbyRoom report that follows does not start a new search.
                CancelRoomSearch();
                needSearchRoomRetry = false;
            }
            else
            {
                // Clients turn the flag into a state: true gives SearchingLobbyRoomCancel, false
                // gives SearchingLobbyRoomError.
                LobbyState = fromClient ? LobbyConnectionState.SearchingLobbyRoomCancel : LobbyConnectionState.SearchingLobbyRoomError;
            }

            return true;
        }

        /// <summary>
        /// Always sends fromClient = false, so receiving clients show SearchingLobbyRoomError. It
        /// is sent when the native side reports Error and when can-join retries run out.
        /// </summary>
        public void SendCancelSearchRoom()
        {
            RPCPacket pkg = (RPCPacket)NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC);
            pkg.BitStream.Write(new RPC("CancelSearchRoom", this, new object[] {false}));

            Scene.Synchronization.SendPacket(pkg, null);
        }
        #endregion

        /// <summary>
        /// Handles only the two portal requests this component issues. ResponseCode 0 counts as
        /// success, and any other request name is ignored.
        /// </summary>
        private void GamePortal_RequestCompleted(GamePortalRequest request)
        {
            if (request.ResponseCode == 0)
            {
                if (request.Request == "matchmakingLivePVP")
                {
                    // The room data is turned back into a JSON string and parsed again. The same
                    // string goes to clients by RPC and to the native lobby with isAutomatch set.
                    JsonValue roomInfo = JsonValue.FromJSONString(request.ResponseJson["response"]["data"].ToString());

                    // On the server, ownership compares the room owner credential with the
                    // credential of the first entry in RoomServer.Clients.
                    IsRoomOwner = roomInfo["owner"]["credential"].AsString() == Scene.RoomServer.Clients.FirstOrDefault().Value.Credential;
                    RoomHost = roomInfo["controller_host"].AsString();
                    RoomPort = roomInfo["controller_tcp_port"].AsInt();

                    SendFoundAvailableRoom(request.ResponseJson["response"]["data"].ToString());
                    // ConnectToLobby runs after RoomHost and RoomPort are stored and the RPC has
                    // been handed to Synchronization.
                    ConnectToLobby(request.ResponseJson["response"]["data"].ToString(), true);
                }
                else if (request.Request == "encryptAccessToken")
                {
                    // Second half of the token round trip started by OnNeedEncryptAccessToken: the
                    // portal's data is handed back to the native lobby.
                    ProcessEncryptTokenResponse(request.ResponseJson["response"]["data"].ToString());
                }
            }
            else
            {
                // A failed matchmaking or token request puts the lobby into Error.
                if (request.Request == "matchmakingLivePVP" ||
                    request.Request == "encryptAccessToken")
                    LobbyState = LobbyConnectionState.Error;
            }
        }

        #region Native Callbacks

        /// <summary>
        /// Native request to leave live PVP. It clears the opponent, restores normal mode and
        /// reconnects the room client to a single-player room with empty room info.
        /// </summary>
        void OnQuitGame()
        {
            Scene.RoomClient.OpponentCredential = "";
            Scene.RoomClient.ClientModeType = RoomClient.ClientModeType.Normal;
            Scene.RoomClient.ConnectToServer("", RoomClientComponent.RoomType.SinglePlayerRoom);
        }

        /// <summary>
        /// Native signal to join the match server. Builds the connection JSON from native state and
        /// hands it to the room client as a PVP duel room.
        /// </summary>
        void OnConnectToGS()
        {
            LobbyState = LobbyConnectionState.ConnectingToPVPGSRoom;

            JsonValue roomInfo = new JsonValue(new Dictionary<string, object>());

            // A local-server launch option sets the host to loopback, or to the given IP when one
            // is set, and uses the default local PVP port. Otherwise the host and port stored from
            // the matchmaking response are used.
            if (GameApplication.Instance.Args.LocalPVPServer)
            {
                roomInfo["controller_host"] = new JsonValue("127.0.0.1");
                if (!System.String.IsNullOrEmpty(GameApplication.Instance.Args.LocalPVPServerIP))
                {
                    roomInfo["controller_host"] = new JsonValue(GameApplication.Instance.Args.LocalPVPServerIP);
                }
                roomInfo["controller_port"] = new JsonValue(ServerManager.DefaultPVPLocalPort);
            }
            else
            {
                roomInfo["controller_host"] = new JsonValue(RoomHost);
                roomInfo["controller_port"] = new JsonValue(RoomPort);
            }
            // On a client, the room id and server session were stored by SetAutomatcherRoomInfo.
            roomInfo["id"] = new JsonValue(LobbyRoomID);
            roomInfo["serverSession"] = new JsonValue(ServerSession);
            
            Scene.RoomClient.OpponentCredential = OpponentCredential;

            // NeedAttacking and NeedDefending select the matching client mode. Random, Invalid and
            // any other value fall back to Normal.
            switch (RoomType)
            {
                case LobbyRoomType.NeedAttacking:
                    Scene.RoomClient.ClientModeType = RoomClient.ClientModeType.Attacking;
                    break;
                case LobbyRoomType.NeedDefending:
                    Scene.RoomClient.ClientModeType = RoomClient.ClientModeType.Defending;
                    break;
                default:
                    Scene.RoomClient.ClientModeType = RoomClient.ClientModeType.Normal;
                    break;
            }

            Scene.RoomClient.ConnectToServer(roomInfo.ToString(), RoomClientComponent.RoomType.PVPDuelRoom);
        }

        void OnRoomFull(bool isRoomFull)
        {
            if (Scene.IsServer())
            {
                // The server forwards the room info and session to clients before raising its own
                // event. Each client then raises RoomIsFull from UpdateRoom.
                SendSetAutomatcherRoomInfo(CurrentRoomInfo,ServerSession);
            }

            // Subscribers receive this component as sender, along with the full flag.
            if (RoomIsFullEvent != null)
                RoomIsFullEvent(this, isRoomFull);
        }

        /// <summary>
        /// Sends the native nonce to the portal for encryption. GamePortal_RequestCompleted routes
        /// the reply to ProcessEncryptTokenResponse.
        /// </summary>
        void OnNeedEncryptAccessToken(string token)
        {
            GamePortalRequest request = new GamePortalRequest("encryptAccessToken");
            request.Type = GamePortalRequest.RequestType.Https;
            request.AddArgument("nonce", token);
            Scene.GamePortal.SendRequest(request);
        }

        /// <summary>
        /// Only the server answers, with the credential of its first connected client. On a client
        /// the request gets no answer from this method.
        /// </summary>
        void OnNeedCredential()
        {
            if (Scene.IsServer())
                SetCredential(Scene.RoomServer.Clients.FirstOrDefault().Value.Credential);
        }

        /// <summary>
        /// On the server, a failure is retried while the counter is 0, 1 or 2, giving three
        /// retries. The fourth failure, at counter 3, leaves the room, tells clients, sets a
        /// LivePVP error and raises the counter to 4. After that, further failures do nothing until
        /// FindRooms resets the counter.
        /// </summary>
        void OnUpdateCanJointRoom(bool sucess)
        {
            if (Scene.IsServer())
            {
                if (sucess)
                {
                    // Initializing before setting the flag and raising the event means handlers
                    // already find the connection set up.
                    InitializeConnection();
                    CanLaunchLivePVP = true;
                    if (CanLaunchLivePVPEventAction != null)
                        CanLaunchLivePVPEventAction();
                }
                else
                {
                    if (updateCanjoinRetryCount < 3)
                    {
                        // Asks the native side again, passing false.
                        UpdateCanJoinRoom(false);
                        updateCanjoinRetryCount++;
                    }
                    else if (updateCanjoinRetryCount == 3)
                    {
                        LeaveRoom();
                        SendCancelSearchRoom();
                        // The casts turn the module and error enums into the integers SetError
                        // takes. The two strings are passed as they stand.
                        Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.LivePVP, (int)SynchronizationComponent.Errors.LivePVPOpponentError, "menu.SearchingForOpponent", "menu.Error_NoOpponent");
                        updateCanjoinRetryCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Raises the public event for every native state report before acting on it.
        /// </summary>
        void OnLobbyConnectionStateChange(LobbyConnectionState newState, string message)
        {
            if (LobbyConnectionStateEvent != null)
                LobbyConnectionStateEvent(this, newState, message);

            // LeftLobbyRoom restarts only when the timeout set needSearchRoomRetry, while
            // RetrySearchLobbyRoom always restarts. For example, after the first timeout the count
            // goes from 0 to 1, and FindRooms asks for scores up to 100. The room type and score
            // stay the same, and -1 keeps RoomMatcher.
            if (newState == LobbyConnectionState.LeftLobbyRoom ||newState == LobbyConnectionState.RetrySearchLobbyRoom)
            {
                if (needSearchRoomRetry || newState == LobbyConnectionState.RetrySearchLobbyRoom)
                {
                    FindRoomsRetryCount += 1;
                    // A retryCount above 0 also bypasses the cancel-in-progress check in
                    // FindRooms.
                    FindRooms(RoomType, currentLivePVPScore,-1,FindRoomsRetryCount);
                }
                // Cleared for both states, so a later, unrelated LeftLobbyRoom does not trigger a
                // restart.
                needSearchRoomRetry = false;
            }
            else
            {
                // A native Error becomes a cancel RPC, so clients leave the searching state.
                if (newState == LobbyConnectionState.Error)
                    SendCancelSearchRoom();
            }
        }

        /// <summary>
        /// Ids start at 0 and grow by one per constructed component. The map holds a strong
        /// reference to each registered instance.
        /// </summary>
        private static int AssignInstanceId(LobbyComponent lobbyComponent)
        {
            int id = nextInstanceId;
            instancesIdMap[id] = lobbyComponent;
            nextInstanceId++;
            return id;
        }

        /// <summary>
        /// After removal, a callback carrying this id fails on the dictionary lookup with
        /// KeyNotFoundException.
        /// </summary>
        private static void UnassignInstanceId(int instanceId)
        {
            instancesIdMap.Remove(instanceId);
        }

        /// <summary>
        /// Static trampolines called from native code through the delegate type named in each
        /// attribute. Each one looks up the instance by id and forwards to the instance method of
        /// the same name. An unknown id throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        [MonoPInvokeCallback(typeof(OnQuitGameFunction))]
        private static void OnQuitGame(int instance)
        {
            instancesIdMap[instance].OnQuitGame();
        }

        [MonoPInvokeCallback(typeof(OnConnectToGSFunction))]
        private static void OnConnectToGS(int instance)
        {
            instancesIdMap[instance].OnConnectToGS();
        }

        [MonoPInvokeCallback(typeof(OnRoomFullEvent))]
        private static void OnRoomFull(int instance, bool isRoomFull)
        {
            instancesIdMap[instance].OnRoomFull(isRoomFull);
        }

        [MonoPInvokeCallback(typeof(OnNeedEncryptAccessTokenEvent))]
        private static void OnNeedEncryptAccessToken(int instance, string token)
        {
            instancesIdMap[instance].OnNeedEncryptAccessToken(token);
        }

        [MonoPInvokeCallback(typeof(OnNeedCredentialEvent))]
        private static void OnNeedCredential(int instance)
        {
            instancesIdMap[instance].OnNeedCredential();
        }

        [MonoPInvokeCallback(typeof(OnUpdateCanJoinRoomEvent))]
        private static void OnUpdateCanJointRoom(int instance, bool sucess)
        {
            instancesIdMap[instance].OnUpdateCanJointRoom(sucess);
        }

        [MonoPInvokeCallback(typeof(OnConnectionStateEvent))]
        private static void OnLobbyConnectionStateChange(int instance, LobbyConnectionState newState, string message)
        {
            instancesIdMap[instance].OnLobbyConnectionStateChange(newState, message);
        }

        #endregion

        #region Native

        /// <summary>
        /// Pointer to the native object. It is zero after disposal and is excluded from
        /// serialization, since it is only meaningful in this process.
        /// </summary>
        [DoNotSerialize]
        private IntPtr self;
        /// <summary>
        /// Handlers run from Dispose2 only on explicit disposal, never from the finalizer.
        /// </summary>
        private System.Action DisposingAction;
        /// <summary>
        /// Guards Dispose2, so the native object is destroyed and the handlers run at most once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Every native call reads the handle through this explicit interface member.
        /// </summary>
        [DoNotSerialize]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Same lock-free pattern as the public events, exposed only to derived types.
        /// </summary>
        protected event System.Action Disposing
        {
            add
            {
                System.Action prev = DisposingAction;
                System.Action current;
                do
                {
                    current = prev;
                    System.Action next = (System.Action)Delegate.Combine(current, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref DisposingAction, next, current);
                } while (prev != current);
            }
            remove
            {
                System.Action prev = DisposingAction;
                System.Action current;
                do
                {
                    current = prev;
                    System.Action next = (System.Action)Delegate.Remove(current, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref DisposingAction, next, current);
                } while (prev != current);
            }
        }

        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// Zero is the not-owned marker. Checking and resetting it keeps LobbyComponent_Destruct
        /// from being called twice or with a zero pointer.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero)
            {
                LobbyComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Explicit disposal runs the Disposing handlers and frees the native object, then
        /// suppresses the finalizer so the work is not repeated.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// disposing is true for explicit Dispose and false from the finalizer. In the finalizer,
        /// other managed objects may already be finalized, so the handlers are skipped there. The
        /// native handle is released in both cases.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    System.Action handler = DisposingAction;
                    if (handler != null)
                        handler();
                }
                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// Covers instances never disposed explicitly, releasing only the native object.
        /// </summary>
        ~LobbyComponent()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Virtual, so a derived type can create its native object differently. The base version
        /// creates it and keeps the returned pointer.
        /// </summary>
        protected virtual void ConstructNative(int instance, OnQuitGameFunction onQuitGame, OnConnectToGSFunction onConnecToGSFunction, OnRoomFullEvent onRoomFull, OnConnectionStateEvent onConnectionState, OnUpdateCanJoinRoomEvent onUpdateCanJoinRoom, OnNeedEncryptAccessTokenEvent onNeedEncryptAccessToken, OnNeedCredentialEvent onNeedCredential)
        {
            InitSelf(LobbyComponent_Construct(instance, onQuitGame, onConnecToGSFunction, onRoomFull, onConnectionState, onUpdateCanJoinRoom, onNeedEncryptAccessToken, onNeedCredential));
        }

        /// <summary>
        /// Connects using the room JSON from matchmaking; GamePortal_RequestCompleted passes
        /// isAutomatch as true.
        /// </summary>
        public void ConnectToLobby(string roomInfo, bool isAutomatch)
        {
            LobbyComponent_ConnectToLobby(((INativeReference)this).Self, roomInfo, isAutomatch);
        }

        /// <summary>
        /// Overload taking an explicit host and port, mapped to a separate native entry point.
        /// </summary>
        public void ConnectToLobby(string host, int port)
        {
            LobbyComponent_ConnectToLobby0(((INativeReference)this).Self, host, port);
        }

        /// <summary>
        /// Passes the buffer pointer and length through unchanged and returns the native result.
        /// The caller keeps ownership of the buffer.
        /// </summary>
        public bool SendPacket(IntPtr data, int dataLength)
        {
            return LobbyComponent_SendPacket(((INativeReference)this).Self, data, dataLength);
        }

        /// <summary>
        /// Called every frame from OnUpdate.
        /// </summary>
        public void UpdateLobby()
        {
            LobbyComponent_UpdateLobby(((INativeReference)this).Self);
        }

        /// <summary>
        /// Polled roughly every 0.2 seconds by UpdateRoom while a server waits in a room.
        /// </summary>
        public void GetRoomInfo()
        {
            LobbyComponent_GetRoomInfo(((INativeReference)this).Self);
        }

        public void LeaveRoom()
        {
            LobbyComponent_LeaveRoom(((INativeReference)this).Self);
        }

        public void DeleteRoom()
        {
            LobbyComponent_DeleteRoom(((INativeReference)this).Self);
        }

        public void UpdateCanJoinRoom(bool canJoin)
        {
            LobbyComponent_UpdateCanJoinRoom(((INativeReference)this).Self, canJoin);
        }

        public void UpdateRoomInfo()
        {
            LobbyComponent_UpdateRoomInfo(((INativeReference)this).Self);
        }

        public void InitializeConnection()
        {
            LobbyComponent_InitializeConnection(((INativeReference)this).Self);
        }

        public void QuitGame()
        {
            LobbyComponent_QuitGame(((INativeReference)this).Self);
        }

        public void ConnectToServer(string roomHost, int roomPort)
        {
            LobbyComponent_ConnectToServer(((INativeReference)this).Self, roomHost, roomPort);
        }

        /// <summary>
        /// Used by the search timeout in UpdateRoom and by the server side of the CancelSearchRoom
        /// RPC.
        /// </summary>
        public void CancelRoomSearch()
        {
            LobbyComponent_CancelRoomSearch(((INativeReference)this).Self);
        }

        public void SetCredential(string credential)
        {
            LobbyComponent_SetCredential(((INativeReference)this).Self, credential);
        }

        public bool IsGameStarted()
        {
            return LobbyComponent_IsGameStarted(((INativeReference)this).Self);
        }

        public bool IsCurrentRoomFull()
        {
            return LobbyComponent_IsCurrentRoomFull(((INativeReference)this).Self);
        }

        public void DisconnectFromLobby()
        {
            LobbyComponent_DisconnectFromLobby(((INativeReference)this).Self);
        }

        public void FindLobby()
        {
            LobbyComponent_FindLobby(((INativeReference)this).Self);
        }

        public void ProcessEncryptTokenResponse(string encryptedToken)
        {
            LobbyComponent_ProcessEncryptTokenResponse(((INativeReference)this).Self, encryptedToken);
        }

        /// <summary>
        /// Room type lives in the native object and crosses the boundary as its int value.
        /// </summary>
        [PassCheckSum]
        public LobbyRoomType RoomType
        {
            get { return LobbyComponent_GetRoomType(((INativeReference)this).Self); }
            set { LobbyComponent_SetRoomType(((INativeReference)this).Self, value); }
        }

        /// <summary>
        /// Reads copy the native ANSI string into a managed string with Marshal.PtrToStringAnsi,
        /// which gives null for a zero pointer. Writes pass the managed string to the native
        /// setter.
        /// </summary>
        [PassCheckSum]
        public string CurrentRoomInfo
        {
            get { return Marshal.PtrToStringAnsi(LobbyComponent_GetCurrentRoomInfo(((INativeReference)this).Self)); }
            set { LobbyComponent_SetCurrentRoomInfo(((INativeReference)this).Self, value); }
        }

        /// <summary>
        /// FindRooms sends this as roomChannelMatcher, and values above 1 make it drop the score.
        /// </summary>
        public int RoomMatcher
        {
            get { return LobbyComponent_GetRoomMatcher(((INativeReference)this).Self); }
            set { LobbyComponent_SetRoomMatcher(((INativeReference)this).Self, value); }
        }

        [PassCheckSum]
        public int RoomPort
        {
            get { return LobbyComponent_GetRoomPort(((INativeReference)this).Self); }
            set { LobbyComponent_SetRoomPort(((INativeReference)this).Self, value); }
        }

        /// <summary>
        /// A fresh FindRooms call consumes a true value, and UpdateRoom stops timing while it is
        /// true.
        /// </summary>
        [PassCheckSum]
        public bool IsCancellingRoomSearch
        {
            get { return LobbyComponent_GetIsCancellingRoomSearch(((INativeReference)this).Self); }
            set { LobbyComponent_SetIsCancellingRoomSearch(((INativeReference)this).Self, value); }
        }

        [PassCheckSum]
        public bool IsRoomOwner
        {
            get { return LobbyComponent_GetIsRoomOwner(((INativeReference)this).Self); }
            set { LobbyComponent_SetIsRoomOwner(((INativeReference)this).Self, value); }
        }

        /// <summary>
        /// Stored in the native object, so managed code and native callbacks read and write the
        /// same state.
        /// </summary>
        [PassCheckSum]
        public LobbyConnectionState LobbyState
        {
            get { return LobbyComponent_GetLobbyState(((INativeReference)this).Self); }
            set { LobbyComponent_SetLobbyState(((INativeReference)this).Self, value); }
        }

        [PassCheckSum]
        public string RoomHost
        {
            get { return Marshal.PtrToStringAnsi(LobbyComponent_GetRoomHost(((INativeReference)this).Self)); }
            set { LobbyComponent_SetRoomHost(((INativeReference)this).Self, value); }
        }

        [PassCheckSum]
        public string LobbyRoomID
        {
            get { return Marshal.PtrToStringAnsi(LobbyComponent_GetLobbyRoomID(((INativeReference)this).Self)); }
            set { LobbyComponent_SetLobbyRoomID(((INativeReference)this).Self, value); }
        }

        [PassCheckSum]
        public string ServerSession
        {
            get { return Marshal.PtrToStringAnsi(LobbyComponent_GetServerSession(((INativeReference)this).Self)); }
            set { LobbyComponent_SetServerSession(((INativeReference)this).Self, value); }
        }

        [PassCheckSum]
        public string OpponentCredential
        {
            get { return Marshal.PtrToStringAnsi(LobbyComponent_GetOpponentCredential(((INativeReference)this).Self)); }
            set { LobbyComponent_SetOpponentCredential(((INativeReference)this).Self, value); }
        }

        /// <summary>
        /// Static initializers run before the first instance constructor, so the map and callback
        /// delegates exist when the constructor uses them.
        /// </summary>
        private static int nextInstanceId = 0;
        private static Dictionary<int, LobbyComponent> instancesIdMap = new Dictionary<int, LobbyComponent>();
        /// <summary>
        /// Held in static fields for the class's lifetime, so the delegates given to native code
        /// are not collected while native code can still call them.
        /// </summary>
        private static OnQuitGameFunction OnQuitGameDelegate = new OnQuitGameFunction(OnQuitGame);
        private static OnConnectToGSFunction OnConnectToGSDelegate = new OnConnectToGSFunction(OnConnectToGS);
        private static OnRoomFullEvent OnRoomFullEventDelegate = new OnRoomFullEvent(OnRoomFull);
        private static OnNeedEncryptAccessTokenEvent OnNeedEncryptAccessTokenDelegate = new OnNeedEncryptAccessTokenEvent(OnNeedEncryptAccessToken);
        private static OnNeedCredentialEvent OnNeedCredentialDelegate = new OnNeedCredentialEvent(OnNeedCredential);
        private static OnUpdateCanJoinRoomEvent OnUpdateCanJoinRoomEventDelegate = new OnUpdateCanJoinRoomEvent(OnUpdateCanJointRoom);
        private static OnConnectionStateEvent OnLobbyConnectionStateEventDelegate = new OnConnectionStateEvent(OnLobbyConnectionStateChange);

        /// <summary>
        /// Every import uses the cdecl convention and takes the native object pointer first. Bool
        /// parameters and results marshal as one byte through U1.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "LobbyComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_Destruct(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LobbyComponent_Construct(int instance, OnQuitGameFunction onQuitGame, OnConnectToGSFunction onConnecToGSFunction, OnRoomFullEvent onRoomFull, OnConnectionStateEvent onConnectionState, OnUpdateCanJoinRoomEvent onUpdateCanJoinRoom, OnNeedEncryptAccessTokenEvent onNeedEncryptAccessToken, OnNeedCredentialEvent onNeedCredential);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_ConnectToLobby", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_ConnectToLobby(IntPtr self, string roomInfo, [MarshalAs(UnmanagedType.U1)] bool isAutomatch);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_ConnectToLobby0", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_ConnectToLobby0(IntPtr self, string host, int port);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SendPacket", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LobbyComponent_SendPacket(IntPtr self, IntPtr data, int dataLength);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_UpdateLobby", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_UpdateLobby(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetRoomInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_GetRoomInfo(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_LeaveRoom", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_LeaveRoom(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_DeleteRoom", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_DeleteRoom(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_UpdateCanJoinRoom", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_UpdateCanJoinRoom(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool canJoin);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_UpdateRoomInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_UpdateRoomInfo(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_InitializeConnection", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_InitializeConnection(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_QuitGame", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_QuitGame(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_ConnectToServer", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_ConnectToServer(IntPtr self, string roomHost, int roomPort);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_CancelRoomSearch", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_CancelRoomSearch(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetCredential", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetCredential(IntPtr self, string credential);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_IsGameStarted", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LobbyComponent_IsGameStarted(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_IsCurrentRoomFull", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LobbyComponent_IsCurrentRoomFull(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_DisconnectFromLobby", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_DisconnectFromLobby(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_FindLobby", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_FindLobby(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetLobbyState", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetLobbyState(IntPtr self, LobbyConnectionState state);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetLobbyState", CallingConvention = CallingConvention.Cdecl)]
        private static extern LobbyConnectionState LobbyComponent_GetLobbyState(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetRoomType", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetRoomType(IntPtr self, LobbyRoomType type);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetRoomType", CallingConvention = CallingConvention.Cdecl)]
        private static extern LobbyRoomType LobbyComponent_GetRoomType(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetRoomMatcher", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetRoomMatcher(IntPtr self, int roomMatcher);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetRoomMatcher", CallingConvention = CallingConvention.Cdecl)]
        private static extern int LobbyComponent_GetRoomMatcher(IntPtr self);

        /// <summary>
        /// String getters return a raw pointer that the properties copy. This class does not free
        /// that pointer.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetLobbyRoomID", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LobbyComponent_GetLobbyRoomID(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetLobbyRoomID", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetLobbyRoomID(IntPtr self, string roomID);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetOpponentCredential", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LobbyComponent_GetOpponentCredential(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetOpponentCredential", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetOpponentCredential(IntPtr self, string opponent);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetRoomHost", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LobbyComponent_GetRoomHost(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetRoomHost", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetRoomHost(IntPtr self, string roomHost);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetRoomPort", CallingConvention = CallingConvention.Cdecl)]
        private static extern int LobbyComponent_GetRoomPort(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetRoomPort", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetRoomPort(IntPtr self, int port);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetIsRoomOwner", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LobbyComponent_GetIsRoomOwner(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetIsRoomOwner", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetIsRoomOwner(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool isOwner);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetServerSession", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LobbyComponent_GetServerSession(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetServerSession", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetServerSession(IntPtr self, string serverSession);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetIsCancellingRoomSearch", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LobbyComponent_GetIsCancellingRoomSearch(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetIsCancellingRoomSearch", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetIsCancellingRoomSearch(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_SetCurrentRoomInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_SetCurrentRoomInfo(IntPtr self, string value);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_GetCurrentRoomInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LobbyComponent_GetCurrentRoomInfo(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "LobbyComponent_ProcessEncryptTokenResponse", CallingConvention = CallingConvention.Cdecl)]
        private static extern void LobbyComponent_ProcessEncryptTokenResponse(IntPtr self, string encryptedToken);

        #endregion

        #region Types

        /// <summary>
        /// Managed event signatures. Every raise in this class passes this component as sender.
        /// </summary>
        public delegate void LobbyComponentConnectionStateEvent(object sender, LobbyConnectionState newState, string message);
        public delegate void LobbyComponentRoomFullEvent(object sender, bool isFull);

        /// <summary>
        /// The numbers cross the native boundary as ints, so renumbering a state changes what it
        /// means to the native side.
        /// </summary>
        public enum LobbyConnectionState : int
        {
            Error = -1,
            Disconnected = 0,
            SearchingLobbyRoom = 1,
            SearchingLobbyRoomError = 2,
            SearchingLobbyRoomCancel = 3,
            LeftLobbyRoom = 4,
            RetrySearchLobbyRoom = 5,
            ConnectingToLobby = 6,
            ConnectedToLobby = 7,
            ConnectingToLobbyRoom = 8,
            ConnectedToLobbyRoom = 9,
            ConnectToPVPGSRoom = 10,
            ConnectingToPVPGSRoom = 11,
            ConnectedToPVPGSRoom = 12,
        }

        /// <summary>
        /// Invalid (-1) is the FindRooms default and adds no matcher argument to the request.
        /// </summary>
        public enum LobbyRoomType : int
        {
            Invalid = -1,
            Random = 0,
            NeedAttacking = 1,
            NeedDefending = 2,

            // Names other versions use for the values above.
            Attacker = NeedAttacking,
            /// <summary>
            /// Aliases share numbers with the names above. A switch case on NeedDefending therefore
            /// also matches a value written as Defender, and ToString may return either name.
            /// </summary>
            Defender = NeedDefending,
            Opponent = Random,
            Battle = Random,
        }

        /// <summary>
        /// Signatures the native side calls. Each starts with the instance id used to find the
        /// component in instancesIdMap.
        /// </summary>
        public delegate void OnConnectToGSFunction(int instance);
        public delegate void OnConnectionStateEvent(int instance, LobbyConnectionState newState, string message);
        public delegate void OnNeedCredentialEvent(int instance);
        public delegate void OnNeedEncryptAccessTokenEvent(int instance, string message);
        public delegate void OnQuitGameFunction(int instance);
        public delegate void OnRoomFullEvent(int instance, bool isRoomFull);
        public delegate void OnUpdateCanJoinRoomEvent(int instance, bool sucess);

        #endregion
    }
}
