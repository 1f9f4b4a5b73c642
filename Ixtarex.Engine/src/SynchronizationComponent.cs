/*
 * Keeps networked scene state in step between a server and its room clients. It gives integer
 * network ids to game objects that carry synchronizable components, streams their [Sync] members
 * in unreliable snapshot packets, and relays command frames and RPCs between peers. Packets from
 * the raw network layer and from the room client and room server all go through PacketReceived,
 * which dispatches by packet type to Synchronize, RPC execution or AddFrame on the scene's
 * commander. Frames that finish come back through Commander_FrameSucceded, which appends checksum
 * commands, while OnConstantUpdate sends past frames out whenever this side controls the command
 * flow. In PVP duel rooms it also relays frames from the Attacking-mode client to the
 * Defending-mode client, paces the Defending client's playback, and exchanges ping offsets;
 * OnStart wires all of these events and OnStop unwires them.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Ixtarex.Util;
using JsonFx.Json;
using System.IO;

namespace Ixtarex.Engine
{
	[KeepInHeadlessMode(true)]
	[Component("Network/Synchronization", true)]
	public class SynchronizationComponent : Component
	{
		/*
		 * Synchronizable members must have the [Sync("Group","Name","Prefix")] attribute
		 * Synchronizable RPCs must have the [RPC] attribute
		 * 
		 * Variables can share a single packet by making them part of a sync group
		 * For example,
		 * -------------------
		 *  
		 *  public class TestComponent : Component
		 *  {
		 *      [Sync]
		 *      public int width;
		 *      [Sync]
		 *      public int height; <- Each of these is in different packets
		 *  
		 *      [Sync("Layout")]
		 *      public int top;
		 *      [Sync("Layout")]
		 *      public int left; 
		 *      [Sync("Layout")]
		 *      public int bottom;
		 *      [Sync("Layout")]
		 *      public int right; //<- Each of these is in the same packet, named "Layout"
		 *  }
		 *  
		 *   */
		private NetworkComponent network;
		/// <summary>
		/// Cached in OnStart and used whatever the role, so members that touch it
		/// (IsAttackingClient, IsDefendingClient, AddFrameChecksum) need OnStart to have run first.
		/// </summary>
		private RoomClientComponent roomClient;
		private RoomServerComponent roomServer;

		/// <summary>
		/// module carries an ErrorModules value and errorCode an Errors value, both as ints so they
		/// can travel inside the SetError RPC; disconnect tells listeners whether the session
		/// should end.
		/// </summary>
		public delegate void ErrorFunction(object sender, int module, int errorCode, string title, string message, string debugInfo, bool disconnect);
		public event ErrorFunction OnError;
		/// <summary>
		/// Holds the one-shot handler currently subscribed to Commander.FrameExecuted.
		/// SynchronizeTimestamp, SendServerSession and SetServerSession each assign it, and each
		/// handler removes itself by reading this field back, so only one such handler can be
		/// tracked at a time.
		/// </summary>
		private CommanderComponent.FrameFunction FrameExecuted;

		/// <summary>
		/// Id of the last frame that succeeded, set in Commander_FrameSucceded. Clients report it
		/// in reconnection RPCs and the server compares it with its own value to decide whether
		/// both sides stopped at the same frame.
		/// </summary>
		private int previousFrameId = 0;

		/// <summary>
		/// Set by AckClientPingTimeOffset; once set, SendClientPingTimeOffset no longer resends the
		/// offset to that side.
		/// </summary>
		private bool clientPingTimeOffsetAttackerAck;
		private bool clientPingTimeOffsetDefenderAck;
		/// <summary>
		/// While true, the server's OnUpdate resends the ping offsets every PingIntervalSec; it
		/// turns false only when both acknowledgements have arrived.
		/// </summary>
		private bool shouldSendPingTimeOffsetUntilAck;

		public enum SynchronizationState
		{
			OK = 0, Error = -1
		}

		public enum ErrorModules
		{
			NoError    = -1,
			Synchronization = 0,
			GamePortal = 1,
			Network    = 2,
			LivePVP   = 3,
			GameSpecific = 1000,
			ServerApp = 4,
			ColyseusApp = 5,
			Player = 6,
			GameLogic = 7,

			// Name other versions use for the value above.
			None = NoError,
			OnServerSendInvalidPacket = 8,
			Unknow = 9,
			INVALID_RESPONSE = 10
		}
		
		/// <summary>
		/// The last four members have no explicit value, so they follow OpponentNoSession = 10 and
		/// take 11, 12, 13 and 14; inserting a member before them shifts those numbers on the wire.
		/// </summary>
		public enum Errors
		{
			FrameFailed = 0,
			InvalidFrameId = 1,
			UserIsBanned = 2,
			PacketRejectedByServer = 3,
			ChecksumError = 4,
			LivePVPServerError = 5,
			LivePVPOpponentError = 6,
			OpponentDisconnected = 7,
			LivePVPDesynchronization = 8,
			TimeOut = 9,
			OpponentNoSession = 10,
			IS_LIVE_PVP_BUILD,
			IS_LIVE_PVP_ATTACK,
			INVALID_PACKET_BOOT_CRM,
			DESYNCH_JERK
		}

        /// <summary>
        /// DesyncReleaseProfile logs these codes as their int value followed by a dash and the
        /// extra text, for example SameClientMode with "3" gives "2-3".
        /// </summary>
        public enum LivePVPErrors
        {
            FrameFailed = 0,
            DeployCommand = 1,
            SameClientMode = 2,
            TimedoutDefenderRPC = 3,
            InvalidDefenderRPCFrame = 4,
            PlayersLeft = 5,
            ProcessLoadScene = 6,
            MutuallyExclusivePvP = 7,
            OpponentWaitingList = 8,

            // Name other versions use for the value above.
            OpponentLeft = PlayersLeft
        }

        public enum PacketType
        {
            Reliable = 0,
            Unreliable = 1
        }

        /// <summary>
        /// SendPacket routes TCP through the room connection every time; any other value uses the
        /// raw network layer when it is enabled and started.
        /// </summary>
        public enum Protocol
        {
            UDP = 0,
            TCP = 1,
            AUTO = 2,
            Client2Server = 3
        }

		/// <summary>
		/// Entry of the server's queue of DefenderRPCs relayed from the Defending-mode client,
		/// stamped with the UTC time of queuing so OnUpdate can expire stale entries.
		/// </summary>
		private struct DefendingClientRPC
		{
			public RPC command;
			public DateTime TimeStamp;
		}

		/// <summary>
		/// This map and byGameObject are inverse views of the same pairs and are only changed
		/// together through AddGameObject and RemoveGameObject. Ids are handed out from 0 in
		/// registration order, and snapshots identify objects only by id, so peers match up only if
		/// they register the same objects in the same order.
		/// </summary>
		private Dictionary<int, GameObject> byId = new Dictionary<int, GameObject>();
		private Dictionary<GameObject, int> byGameObject = new Dictionary<GameObject, int>();
		
		/// <summary>
		/// Filled by the ExecuteRPCOnLoad RPCs and drained in order by Scene_LoadedScene once the
		/// network ids of the newly loaded scene have been rebuilt.
		/// </summary>
		private Queue<RPC> RPCToExecuteOnLoad = new Queue<RPC>();

		private Queue<DefendingClientRPC> DefendingClientRPCQueue = new Queue<DefendingClientRPC>();
		/// <summary>
		/// Buffered through AddPendingDefendingClientRPC; SendPendingDefendingClientRPC sends every
		/// entry and then empties the list.
		/// </summary>
		public List<DefenderRPC> PendingDefendingClientRPC = new List<DefenderRPC>();
		/// <summary>
		/// Turned off when a duel client disconnects so OnUpdate stops expiring queued defender
		/// RPCs during the outage; RoomServer_ClientConnected turns it back on and restamps the
		/// queue.
		/// </summary>
		private bool canUpdatePendingDefendingClientRPC = true;
		/// <summary>
		/// Accumulates Scene.DeltaTime in the server's OnUpdate and is reset each time the ping
		/// offsets are sent.
		/// </summary>
		private Time pingTimeOffsetTimer = Time.Zero;

		/// <summary>
		/// Role used when the network layer cannot decide; set from the launch arguments and by
		/// StartServer.
		/// </summary>
		private bool isServer;

		[LocalizationString]
		public String SynchronizationErrorTitle { get; set; }
		[LocalizationString]
		public String SynchronizationErrorMsg { get; set; }

		public InitializationFrame InitFrame { get; private set; }

		public bool IsExecutingRPC { get; set; }

		/// <summary>
		/// Set to true in OnStart; SynchronizeTimestamp and Instance_EnterForeground only start a
		/// timestamp synchronization while it is true.
		/// </summary>
		[DoNotSerializeAttribute]
		public bool AllowTimeStampSynchronization { get; set; } 

		/// <summary>
		/// When false, clients send a checksum of 0, which the server treats as nothing to compare.
		/// </summary>
		public bool CompareChecksumOnReconnection { get; set; }
		
		public bool InDeterministicWorld
		{
			get
			{
				// True while the scene is in any of its lifecycle, loading or constant-update
				// phases, while the commander executes a frame, or while an RPC is running.
				return Scene.InConstantUpdate
						|| Scene.InCreate 
				        || Scene.InStart
				        || Scene.InPostStart
				        || Scene.InStop
				        || Scene.InDestroy
						|| Scene.Commander.IsExecutingFrame
						|| Scene.InLoading
				        || IsExecutingRPC;
			}
		}
		
		public bool EnsureDeterministic()
		{
			// Reads the flag from Scene.Synchronization, the scene's instance, not necessarily
			// this one; it only reports the value and enforces nothing.
			bool inDeterministicWorld = Scene.Synchronization.InDeterministicWorld;
			
			return inDeterministicWorld;
		}
		
		[Verb("Checksum")]
		public void ValidateChecksum()
		{
			// Called without a frame, so any checksum is queued on the commander as a fresh RPC
			// instead of being appended to a finished frame.
			AddFrameChecksum();
		}

		public bool IsServer { 
			get 
			{ 
				// The network layer decides only when it is enabled and exactly one of its
				// IsServer and IsClient flags is set; with both or neither set it falls back to
				// isServer.
				if (network != null && network.Enabled && network.IsServer != network.IsClient)
					return network.IsServer;
				
				return isServer; 
			}
		}
		public bool IsClient { 
			get
			{ 
				// Uses the same test as IsServer and falls back to !isServer, so outside that case
				// IsServer and IsClient are always opposite.
				if (network != null && network.Enabled && (network.IsServer != network.IsClient))
					return network.IsClient;
				
				return !isServer; 
			}
		}

		public bool IsAttackingClient
		{
			// Reads roomClient, so it needs OnStart to have cached it; servers get false from the
			// IsClient test first.
			get { return IsClient && roomClient.ClientModeType == RoomClient.ClientModeType.Attacking; }
		}

		public bool IsDefendingClient
		{
			get { return IsClient && roomClient.ClientModeType == RoomClient.ClientModeType.Defending; }
		}

		public bool StartServer(int connections, int port)
		{
			// With the network layer enabled the result is the layer's own; otherwise only the
			// fallback role flag is set and true is returned.
			if (network != null && network.Enabled)
				return network.StartServer(connections, port);

			isServer = true;
			return true;
		}

		/// <summary>
		/// Next id to hand out; after ReassignNetworkId it equals the number of objects registered
		/// since, because ids are never reused until the next rebuild.
		/// </summary>
		public int NextId { get; private set; }

		public delegate void SyncOffsetFunction(object sender, float syncPlayerOffset, float offset, float currentPing);
		public event SyncOffsetFunction OnSyncOffset;

		public delegate void ClientStateChangedFunction(object sender, string credential, RoomClient.ConnectionState state);
		public event ClientStateChangedFunction OnClientStateChanged;

		public event Action<Object, RoomClient> ClientReconnecting;
		public event Action<Object, RoomClient> ClientModeRefresh;
		public event Action<Object, RoomClient> ClientReconnectingAfterServerError;

		public event EventHandler OnInitialLoadingReplay;

		/// <summary>
		/// A server in Error drops incoming packets in PacketReceived (outside PVP duel rooms);
		/// SendFrame(InitializationFrame) puts it back to OK.
		/// </summary>
		public SynchronizationState State
		{
			get { return state; }
			set { state = value; }
		}

		public enum CommandFlowType
		{
			ServerControlled = 0,
			ClientControlled = 1,
            AttackingClientControlled = 2,
			Free = 3,
			UDP,
			/// <summary>
			/// A network test run: time stamp synchronization stays off.
			/// </summary>
			NetworkTest,
			/// <summary>
			/// The defending client after a duel: it plays back the frames it gets and controls no commands.
			/// </summary>
			REPLAY,
			/// <summary>
			/// A replay bot: only the frames fed from its replay run; it controls no commands.
			/// </summary>
			InputOnly
		}

		/// <summary>
		/// Changed at run time by the room connection events: ClientControlled, or
		/// AttackingClientControlled in PVP duel rooms.
		/// </summary>
		public CommandFlowType CommandFlow { get; set; }
		/// <summary>
		/// Allowed slack, in seconds, used by IsFrameIdValid when it judges whether a frame's time
		/// lies too far in the future.
		/// </summary>
		public int SecondsDeviationAllowedForFrameValidation { get; set; }

		private SynchronizationState state;

		[DoNotSerializeAttribute]
		public bool Paused { get; set; }

		public bool ControlsCommandFlow
		{
			get
			{
				// Decides whether this side produces frames (sent out by OnConstantUpdate) or
				// follows received ones. For example ServerControlled on a client gives false, and
				// UDP, NetworkTest, REPLAY and InputOnly never give true because none of the four
				// branches matches them.
				return (CommandFlow == CommandFlowType.Free
						|| (CommandFlow == CommandFlowType.ServerControlled && IsServer)
                        || (CommandFlow == CommandFlowType.ClientControlled && IsClient)
                        || (CommandFlow == CommandFlowType.AttackingClientControlled && IsAttackingClient));
			}
		}

		public bool IsPVPDuelPingComputed { get; set; }
		/// <summary>
		/// Seconds a relayed DefenderRPC may stay queued on the server before OnUpdate clears the
		/// whole queue.
		/// </summary>
		public float SynchronizationDefendingPlayerRPCDelay { get; set; }
		public float SynchronizationDefendingPlayerRPCDelayCHN { get; set; }
		/// <summary>
		/// Subtracted from the time elapsed on the Defending client in ClientReconnected, and sent
		/// to both clients by SendClientPingTimeOffset.
		/// </summary>
		public float SynchronizationDefendingPlayerOffset { get; set; }
		public float SynchronizationDefendingPlayerOffsetCHN { get; set; }
		/// <summary>
		/// Also subtracted in ClientReconnected when the replay delay of the Attacking-mode client
		/// is computed.
		/// </summary>
		public float SynchronizationPing { get; set; }
		/// <summary>
		/// Gate for paced playback in OnUpdate: while true, frames may run; it is flipped when
		/// PVPDuelSyncDelay counts down to zero and cleared when the received frames run out.
		/// </summary>
		public bool SyncPVPDuelCanUpdate { get; set; }
		/// <summary>
		/// Reset to false early in every OnUpdate and set again on the paths that hold back
		/// constant updates for that tick.
		/// </summary>
		public bool SkipConstantUpdateOnly { get; private set; }
		/// <summary>
		/// Seconds still to wait before duel playback may resume; OnUpdate subtracts the frame time
		/// and sets SyncPVPDuelCanUpdate once it reaches zero or below.
		/// </summary>
		public float PVPDuelSyncDelay { get; set; }
		public bool SyncPVPDuelSkipOneUpdate { get; set; }
		/// <summary>
		/// Frames a PVP duel server receives while fewer than two clients are connected;
		/// RoomServer_ClientConnected adds them to the commander and empties the queue.
		/// </summary>
		public Queue<CommanderComponent.Frame> DisconnectPendingFrames { get; private set; }
		public bool IsDisconnectNotificationDisabled { get; set; }

		public SynchronizationComponent()
		{
			NextId = 0;
			SecondsDeviationAllowedForFrameValidation = 30;
			// Headless runs start ClientControlled; other runs start Free only when launched
			// offline, ClientControlled otherwise.
			CommandFlow = (Scene.Headless ? CommandFlowType.ClientControlled : (GameApplication.Instance.Args.Offline ? CommandFlowType.Free : CommandFlowType.ClientControlled));
			State = SynchronizationState.OK;
			isServer = GameApplication.Instance.Args.Server;
			CachedServerData = new Dictionary<int, object>();
			SynchronizationDefendingPlayerRPCDelay = 5.0f;
			SynchronizationDefendingPlayerOffset = 5.0f;
			PVPDuelSyncDelay = 0;
			SyncPVPDuelCanUpdate = false;
			SkipConstantUpdateOnly = false;
			SyncPVPDuelSkipOneUpdate = false;
			DisconnectPendingFrames = new Queue<CommanderComponent.Frame>();
			IsPVPDuelPingComputed = false;
            IsDisconnectNotificationDisabled = false;
			SynchronizationPing = 0.0f;
		}

		public bool SendPacket(NetworkPacket packet, RoomClient client = null, NetworkComponent.PacketType type = NetworkComponent.PacketType.Reliable, Protocol protocol = Protocol.AUTO)
		{
			// The room connection is used when the raw network layer is missing, disabled or not
			// started, or when TCP is asked for; the role then picks roomServer (addressed to
			// client) or roomClient (client is ignored).
			if ((network == null || !network.Enabled || network.State == NetworkComponent.StateType.NotStarted) || protocol == Protocol.TCP)
			{
				if (IsServer && roomServer != null)
					return roomServer.SendPacket(packet, client);
				else if (IsClient && roomClient != null)
					return roomClient.SendPacket(packet);
			}
			else if (network != null && network.Enabled)
			{
				// With no client given, a server broadcasts to PeerId.All and a client addresses
				// PeerId.Server; otherwise the room client's own peer id is used.
				return network.SendPacket(packet, (client == null ? (IsServer ? NetworkComponent.PeerId.All.ToInt() : NetworkComponent.PeerId.Server.ToInt()) : client.PeerId), type);
			}

			// Reached when no route applies, for example the room fallback on a side whose room
			// component is missing.
			return false;
		}

		public void SendFrame(InitializationFrame frame)
		{
			// Only a server or a Free flow installs an initialization frame; other callers are
			// ignored without notice.
			if (IsServer || CommandFlow == CommandFlowType.Free)
			{
				// A new initialization frame starts a fresh session, so a previous Error state is
				// cleared.
				if (State == SynchronizationState.Error)
					State = SynchronizationState.OK;

				Scene.Commander.AddFrame(frame);

				// Only sides that do not control the command flow send it out here;
				// OnConstantUpdate never sends frame 0.
				if (!ControlsCommandFlow)
					SendFrame((CommanderComponent.Frame)frame);

				// Seeking to frame 0 executes the initialization commands right away.
				Scene.Commander.Seek(0);
			}
		}

		private void SendFrame(CommanderComponent.Frame frame, RoomClient client = null)
		{
			// A client sends frames only while its room connection is Handshaking or Connected;
			// servers always send.
			if (!Scene.IsServer() && roomClient != null && roomClient.State != RoomClientComponent.ConnectionState.Handshaking && roomClient.State != RoomClientComponent.ConnectionState.Connected)
				return;
			
			FramePacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.Frame) as FramePacket;

			packet.BitStream.Write(frame);

			SendPacket(packet, client, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
		}

		public void Commander_FrameSucceded(System.Object sender, CommanderComponent.Frame frame)
		{
			// Cached server data carried by the frame's commands is released once the frame has
			// run, since the values are no longer needed.
			foreach (RPC command in frame.Commands)
			{
				foreach (ServerData arg in command.Args.OfType<ServerData>())
				{
					arg.DeleteCachedData();
				}
			}
			
			// Checksums are appended before previousFrameId moves on, so they belong to this
			// frame.
			AddFrameChecksum(frame);

			// Frame 0 is kept as InitFrame so the session's initialization commands remain
			// available after it has run.
			if (frame.FrameId == 0) 
			{
				InitFrame = new InitializationFrame(frame);
			}

			previousFrameId = frame.FrameId;
		}

		private void AddFrameChecksum(CommanderComponent.Frame frame = null)
		{
			SceneCheckSumComponent sceneChecksum = this.Scene.SceneCheckSum;
			FastChecksumBaseComponent fastSceneChecksum = this.Scene.FastSceneCheckSum;
			if ((((sceneChecksum != null) && sceneChecksum.EnableCheckSum) || ((fastSceneChecksum != null) && fastSceneChecksum.EnableChecksum)) &&
			    (frame == null || (frame.Commands.Count != 1 && 
                    !(frame.Commands.Count == 2 && frame.Commands.Any(x => x.Name == "PVPDuelForwardFrameRPC") && frame.Commands.Any(x => x.Name == "ChecksumErrorDefender")))
				 || frame.Commands.First().Name != "PVPDuelForwardFrameRPC"))
			{
				// Only clients compute and append checksums; the server checks them when the
				// CheckSum or VerifiyChecksum commands run.
				if (IsClient)
				{
					// Defending-mode clients do not append checksums here; Normal clients and
					// Attacking-mode clients do.
					if ((roomClient.ClientModeType == RoomClient.ClientModeType.Normal) || IsAttackingClient)
					{
						// Checksums are only produced on Windows platforms.
						if (System.Environment.OSVersion.Platform == PlatformID.Win32Windows
							|| System.Environment.OSVersion.Platform == PlatformID.Win32NT)
						{
							if (sceneChecksum != null && sceneChecksum.EnableCheckSum)
							{
								// Computed with the debugger so its readable dump can be written
								// to CheckSumClientTmp plus the frame id; ChecksumErrorImmediately
								// reads that file back when a mismatch is reported.
								int clientCheckSum = sceneChecksum.Calculate(true);
								File.WriteAllText("CheckSumClientTmp" + (frame != null ? frame.FrameId : Scene.Commander.FrameId).ToString(), sceneChecksum.Debugger.GetPrettyResult());
								// With a finished frame the command joins that frame; without one
								// it is queued on the commander for a later frame.
								if (frame != null)
									frame.AddCommand("CheckSum", this, clientCheckSum, sceneChecksum.Debugger.Activated);
								else
									//cannot be deterministic
									Scene.Commander.AddCommand(new RPC("CheckSum", this, clientCheckSum, sceneChecksum.Debugger.Activated));
							}

							if (fastSceneChecksum != null && fastSceneChecksum.EnableChecksum)
							{
								// The fast checksum is sent together with the commander's current
								// FrameId, which VerifiyChecksum uses to look up the recorded
								// frame data.
								int clientCheckSum = fastSceneChecksum.Calculate();
								if (frame != null)
									frame.AddCommand("VerifiyChecksum", this, this.Scene.Commander.FrameId, clientCheckSum);
								else
									//cannot be deterministic
									Scene.Commander.AddCommand(new RPC("VerifiyChecksum", this, this.Scene.Commander.FrameId, clientCheckSum));
							}
						}
					}
				}
			}
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if (ControlsCommandFlow)
			{
				// Drains every past frame on each constant tick, so each frame is sent at most
				// once; frame 0 is skipped because initialization frames go out through
				// SendFrame(InitializationFrame) or session setup.
				while (Scene.Commander.PastFrames.Count > 0)
				{
					CommanderComponent.Frame frame = Scene.Commander.PastFrames.Dequeue();

					if (frame.FrameId != 0) 
					{
						SendFrame(frame);
					}
				}
			}
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

            // Without a network component nothing runs, including the client pacing below.
            if (network == null)
                return;

            if (IsServer)
            {
                SynchronizationPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.Synchronization) as SynchronizationPacket;
                // Synchronize returns true only when at least one registered object had sync
                // members written, so empty snapshots are not sent.
                if (Synchronize(packet.BitStream))
                {
                    SendPacket(packet, null, NetworkComponent.PacketType.Unreliable, Protocol.AUTO);
                }

                // Queued defender RPCs expire together: if any entry is older than
                // SynchronizationDefendingPlayerRPCDelay the whole queue is cleared. For example,
                // with the default 5 s, an entry queued 6 s ago clears every entry.
                if (Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.PVPDuelRoom
                    && canUpdatePendingDefendingClientRPC)
                {
                    bool shouldClearQueue = false;
                    foreach (DefendingClientRPC cmd in DefendingClientRPCQueue)
                    {
                        DateTime currTime = DateTime.UtcNow;
                        if ((currTime.Subtract(cmd.TimeStamp)).TotalSeconds > SynchronizationDefendingPlayerRPCDelay)
                        {
                            shouldClearQueue = true;
                            break;
                        }
                    }
                    
                    if (shouldClearQueue)
                    {
                        DefendingClientRPCQueue.Clear();
                    }
                }

                // Keeps resending the ping offsets every PingIntervalSec until both clients have
                // acknowledged them.
                if (shouldSendPingTimeOffsetUntilAck)
                {
                    pingTimeOffsetTimer += Scene.DeltaTime;
                    if (pingTimeOffsetTimer >= Time.FromSeconds(Scene.RoomServer.PingIntervalSec))
                    {
                        pingTimeOffsetTimer = Time.Zero;
                        SendClientPingTimeOffset();
                    }
                }
            }
			SkipConstantUpdateOnly = false;
			// Sides that follow someone else's frames, or that are paused, decide here how many
			// constant frames to run, unless a level replay is playing.
			if (!ControlsCommandFlow || Paused == true)
			{
                if (Scene.LevelReplay == null || Scene.LevelReplay.ReplayMode != ReplayComponent.ReplayModeType.Play)
                {
                    if ((IsClient && roomClient.ClientModeType == RoomClient.ClientModeType.Defending) )
                    {
                        // Counts the duel delay down by the frame time; on reaching zero or below,
                        // paced playback is allowed.
                        if (PVPDuelSyncDelay > 0.0f)
                        {
                            PVPDuelSyncDelay = PVPDuelSyncDelay - Scene.DeltaTime.Seconds;
                            if (PVPDuelSyncDelay <= 0.0f)
                            {
                                SyncPVPDuelCanUpdate = true;
                            }
                        }
                        if (SyncPVPDuelCanUpdate)
                        {
                            // Out of received frames while constant frames were scheduled: skip
                            // this update, stop playback and arm SyncPVPDuelSkipOneUpdate so
                            // playback resumes on the following update.
                            if (Scene.Commander.FutureFrames.Count == 0
                                && Scene.ConstantFramesInThisUpdate > 0)
                            {
                                SkipConstantUpdateOnly = true;
                                SyncPVPDuelCanUpdate = false;
                                SyncPVPDuelSkipOneUpdate = true;
                                return;
                            }
                            else
                            {
                                // Never runs more constant frames than frames received, for
                                // example 3 scheduled with 2 queued gives 2.
                                Scene.ConstantFramesInThisUpdate = Math.Min(Scene.Commander.FutureFrames.Count, Scene.ConstantFramesInThisUpdate);
                            }
                        }
                        else
                        {
                            // Second half of the one-update pause armed above: playback is allowed
                            // again on the next update.
                            if (SyncPVPDuelSkipOneUpdate)
                            {
                                SyncPVPDuelSkipOneUpdate = false;
                                SyncPVPDuelCanUpdate = true;
                            }
                            // While a delay is pending the Defending client skips the update
                            // entirely; otherwise it runs no constant frames of its own.
                            if (PVPDuelSyncDelay > 0.0f)
                            {
                                SkipConstantUpdateOnly = true;
                                return;
                            }
                            else
                            {
                                Scene.ConstantFramesInThisUpdate = 0;
                            }
                        }
                    }
                    else
                    {
					    // Other followers run no constant frames on their own; received frames are
					    // applied by AddFrame's Seek instead.
					    Scene.ConstantFramesInThisUpdate = 0;
                        return;
                    }
                }
			}

			// in live PVP, attacking client may need to skip a frame because of ping
			if (IsAttackingClient && !SyncPVPDuelCanUpdate)
			{
				if (Scene.Commander.FrameId >= 1)
				{
					SkipConstantUpdateOnly = true;
				}

				if (PVPDuelSyncDelay > 0.0f)
				{
					PVPDuelSyncDelay = PVPDuelSyncDelay - Scene.DeltaTime.Seconds;
					if (PVPDuelSyncDelay <= 0.0f)
					{
						SyncPVPDuelCanUpdate = true;
					}
				}
			}				
		}

		public override void OnStart()
		{
			// Synchronizable components added or removed later keep the id maps current.
			Scene.AnyComponentAdded += GameObject_AnyComponentAdded;
			Scene.AnyComponentRemoved += GameObject_AnyComponentRemoved;

            // Network and room components are cached here before any handler can run, because the
            // handlers and IsServer/IsClient read them.
            network = Scene.Network;
			network.PacketReceived += network_PacketReceived;
			network.ClientDisconnected += network_ClientDisconnected;
			network.FailedToConnect += network_FailedToConnect;
			network.ConnectedToServer += network_ConnectedToServer;
			network.DisconnectedFromServer += network_DisconnectedFromServer;
			roomClient = Scene.RoomClient;
			roomClient.DisconnectedFromServer += roomClient_DisconnectedFromServer;
			roomClient.ConnectionStateWillChange += roomClient_ConnectionStateWillChange;
			roomClient.PacketReceived += roomClient_PacketReceived;
			roomServer = Scene.RoomServer;
			Scene.RoomServer.ClientConnected += RoomServer_ClientConnected;
			Scene.RoomServer.ClientDisconnected += RoomServer_ClientDisconnected;
			Scene.RoomServer.PacketReceived += RoomServer_PacketReceived;

			GameApplication.Instance.EnterForeground += Instance_EnterForeground;
			Scene.LoadedScene += Scene_LoadedScene;

			Scene.Commander.FrameFailed += new CommanderComponent.FrameFunction(Commander_FrameFailed);
			Scene.Commander.FrameSucceded += new CommanderComponent.FrameFunction(Commander_FrameSucceded);

			// Ids are built for the objects already present when the component starts.
			ReassignNetworkId();

			AllowTimeStampSynchronization = true;

			// A Free flow has no peer to receive an initialization frame from, so it builds one
			// and runs the commander at once.
			if (CommandFlow == CommandFlowType.Free) 
			{
				SendFrame(new SynchronizationComponent.InitializationFrame(Scene));

				Scene.Commander.CommanderUpdate();
			}
		}

		private void Commander_FrameFailed(object sender, CommanderComponent.Frame frame)
		{
			if (IsServer)
			{
                // In PVP duel rooms a failed frame is only logged, listing the commands present
                // originally but missing after execution; elsewhere it is a fatal Synchronization
                // error that puts the server into Error state.
                if (roomServer.RoomCurrentType == RoomServerComponent.RoomType.PVPDuelRoom)
                {   
                    List<RPC> commands = frame != null ? frame.OriginalCommands.Except(frame.Commands).ToList() : new List<RPC>();
                    string commandNames = "";
                    // Joins the names with ", ", for example "A, B" for two dropped commands.
                    commands.ForEach((x) => { commandNames += (String.IsNullOrEmpty(commandNames) ? "" : ", ") + x.Name; });
                    SynchronizationLivePVPLog("Frame failed during LivePVP with commands : " + commandNames);
                }
                else
                {        
				    SetError(SynchronizationComponent.ErrorModules.Synchronization.ToInt(), SynchronizationComponent.Errors.FrameFailed.ToInt(),
                        SynchronizationErrorTitle, SynchronizationErrorMsg, null, true);
                }
			}		
		}

		public override void OnStop()
		{
			// Removes the handlers added in OnStart, using the same instances cached there.
			Scene.AnyComponentAdded -= GameObject_AnyComponentAdded;
			Scene.AnyComponentRemoved -= GameObject_AnyComponentRemoved;
			
			network.PacketReceived -= network_PacketReceived;
			network.ClientDisconnected -= network_ClientDisconnected;
			network.FailedToConnect -= network_FailedToConnect;
			network.ConnectedToServer -= network_ConnectedToServer;
			network.DisconnectedFromServer -= network_DisconnectedFromServer;
			roomClient.DisconnectedFromServer -= roomClient_DisconnectedFromServer;
			roomClient.ConnectionStateWillChange -= roomClient_ConnectionStateWillChange;
			roomClient.PacketReceived -= roomClient_PacketReceived;
			roomServer.ClientDisconnected -= RoomServer_ClientDisconnected;
			roomServer.PacketReceived -= RoomServer_PacketReceived;
			Scene.Commander.FrameFailed -= new CommanderComponent.FrameFunction(Commander_FrameFailed);
			Scene.Commander.FrameSucceded -= new CommanderComponent.FrameFunction(Commander_FrameSucceded);

			GameApplication.Instance.EnterForeground -= Instance_EnterForeground;
			Scene.LoadedScene -= Scene_LoadedScene;
		}

		/// <summary>
		/// Raised at the end of every scene load, after the queued RPCs have run.
		/// </summary>
		public event Action OnSynchronizationReady;

		private void Scene_LoadedScene(object sender, EventArgs e)
		{
			// A finished load releases any pause left from a reconnection or timestamp
			// synchronization.
			Paused = false;

			// Necessary if we load a level during a RPC, because byId, byGameObject and NextId may be stale.
			ReassignNetworkId();

			// Queued RPCs run only after the ids are rebuilt, so they see the new scene's objects.
			while (RPCToExecuteOnLoad.Count != 0)
				RPCToExecuteOnLoad.Dequeue().Execute();

			if (OnSynchronizationReady != null)
			{
				OnSynchronizationReady();
			}

		}

		private void ReassignNetworkId()
		{
			// Clearing both maps and NextId means ids restart at 0 on every rebuild.
			byId.Clear();
			byGameObject.Clear();
			NextId = 0;

			if (Scene != null && Scene.Root != null)
			{
				// Ids follow the order of AllChildren, one per object with at least one
				// synchronizable component. For example, with three children where only the second
				// has none, the first gets 0 and the third gets 1.
				foreach (GameObject go in Scene.Root.AllChildren)
				{
					bool hasSyncab = false;
					foreach (Component c in go.Components)
					{
						if (IsSynchronizable(c))
							hasSyncab = true;
					}

					if (hasSyncab)
						AddGameObject(go);
				}

			}
		}
		
		[Verb("Foreground")]
		public void Instance_EnterForeground_Verb()
		{
			// Debug command that runs the foreground handling as if the application had just
			// returned to the foreground.
			Instance_EnterForeground(true);
		}

		public void Instance_EnterForeground(bool isEnterForeground)
		{
			// In a Free flow the time stamp is reset to the current UTC time, and internet
			// availability is tested.
			if (CommandFlow == CommandFlowType.Free)
			{
				//Invalidate the time stamp, so if the device time was changed since the last
				//execution, we can update to the current time stamp
				Scene.Commander.SetTimeStamp(DateTime.UtcNow, null);

				//Test internet connection availability
				roomClient.TestInternetAvaibility();
			}

			//Check if a server reconnect is needed
			if (Scene.RoomClient.State == RoomClientComponent.ConnectionState.Error ||
			    (Scene.RoomClient.State == RoomClientComponent.ConnectionState.Disconnected &&
			     CommandFlow != CommandFlowType.Free))
			{
				Scene.RoomClient.ReconnectClient();
			}
			else
			{
				//Check if we can synchronize the time stamp
				if (AllowTimeStampSynchronization &&
					!Scene.RoomClient.ShouldReconnectClientOnEnterForeground)
				{
					SynchronizeTimestamp();
				}
			}
		}

		private void network_DisconnectedFromServer(object sender, EventArgs e)
		{
			// Releases any pause before dropping the room connection, so playback is not left
			// frozen.
			Paused = false;
			roomClient.Disconnect(true);
		}

		public int GetGameObjectNetworkId(GameObject go)
		{

			// Unregistered objects give -1; valid ids start at 0.
			if (!byGameObject.ContainsKey(go))
				return -1;

			return byGameObject[go];
		}

		public GameObject GetGameObjectByNetworkId(int id)
		{
			// Unknown ids give null.
			if (!byId.ContainsKey(id))
				return null;

			return byId[id];
		}

		private int GetNextId()
		{
			// Post-increment: the first call after a rebuild returns 0 and leaves NextId at 1.
			int r = NextId;

			NextId += 1;

			return r;
		}

		private void AddGameObject(GameObject go)
		{

			// The indexers overwrite any existing pair, so callers check registration first to
			// avoid giving one object two ids.
			int id = GetNextId();

			byId[id] = go;
			byGameObject[go] = id;
		}

		private void RemoveGameObject(GameObject go)
		{
			// The object must be registered, since the dictionary indexer throws otherwise; the
			// freed id is not reused before the next rebuild.
			int id = byGameObject[go];

			byGameObject.Remove(go);
			byId.Remove(id);
		}

		private void RemoveGameObject(int goId)
		{
			RemoveGameObject(byId[goId]);
		}


		private void RoomServer_PacketReceived(object sender, NetworkPacket packet, RoomClient client)
		{
			// The room server's client id is parsed as an int with the invariant culture and
			// treated as the peer.
			PacketReceived(sender, Convert.ToInt32(client.ClientId, CultureInfo.InvariantCulture), packet);
		}

		private void roomClient_PacketReceived(object sender, NetworkPacket packet)
		{
			// Everything reaching the room client comes from the server, so the peer is always
			// PeerId.Server.
			PacketReceived(sender, NetworkComponent.PeerId.Server.ToInt(), packet);
		}

		private void network_PacketReceived(object sender, Int32 peer, NetworkPacket packet)
		{
			PacketReceived(sender, peer, packet);
		}

		bool IsFrameValid(CommanderComponent.Frame frame)
		{
			return IsFrameIdValid(frame.FrameId);
		}

		bool IsFrameIdValid(int frameId)
		{
			DateTime currentTime = System.DateTime.UtcNow;
			// Projects the frame's time from the commander's TimeStamp by the frame difference
			// times ConstantDeltaTime.Milliseconds, then takes off the allowed deviation. For
			// example with 30 s allowed, 20 ms frames, the commander at frame 100 and frameId
			// 1600, the offset is 1500 × 20 ms = 30 s, so the result is the commander's own time
			// stamp.
			DateTime frameTimeStamp = Scene.Commander.TimeStamp.AddMilliseconds((frameId - Scene.Commander.FrameId) * Scene.ConstantDeltaTime.Milliseconds)
				.AddSeconds(SecondsDeviationAllowedForFrameValidation * -1);

			// Valid unless that projected time is at or after now, so frames from the past are
			// always accepted.
			return !(frameTimeStamp >= currentTime);
		}

		private void PacketReceived(object sender, Int32 peer, NetworkPacket packet)
		{
			// Any packet counts as network activity for the watchdog, even one dropped below.
			Watchdog.NetworkTimer.KeepAlive ();

			// In case the system, for some reason, rejects the packet because the client is UNAUTHENTICATED, BANNED
			// or the game/environment/vendorid/platform are invalid we close the connection until
			// client disconnects
			RoomClient client = Scene.RoomServer.GetClient(peer);
			// A server in Error state, outside PVP duel rooms, drops every packet from a known
			// client; packets other than pings raise ClientReconnectingAfterServerError.
			if (State == SynchronizationState.Error && IsServer && client != null && Scene.Synchronization.roomServer.RoomCurrentType != RoomServerComponent.RoomType.PVPDuelRoom)
			{
				if (packet.GetType() != typeof(PingPacket))
				{
					if(ClientReconnectingAfterServerError != null)
					{
						ClientReconnectingAfterServerError(this, client);
					}
				}
                return;
			}

			if (packet.GetType() == typeof(SynchronizationPacket))
			{
				Synchronize(packet.BitStream);
			}
			else if (packet.GetType() == typeof(RPCPacket))
			{
                // RPCs from a Defending-mode client are not run here if they are DefenderRPCs:
                // they are relayed to the Attacking-mode client and recorded with a time stamp;
                // other RPCs run on the server.
                if (client != null && client.ClientMode == RoomClient.ClientModeType.Defending)
                {   
                    RPC command = packet.BitStream.Read<RPC>();
                    if ( command is DefenderRPC)
                    {
                        // FirstOrDefault on the client dictionary yields a default pair whose
                        // Value is null when no Attacking-mode client exists, and then the RPC is
                        // neither queued nor relayed.
                        var attackingClient = RoomClient.AllClients.FirstOrDefault(C => C.Value.ClientMode == RoomClient.ClientModeType.Attacking);
                        RoomClient sendingClient = attackingClient.Value;
                        if (sendingClient != null)
                        {
                            DefendingClientRPC defendingClientRPCQueueItem;
                            defendingClientRPCQueueItem.TimeStamp = DateTime.UtcNow;
                            defendingClientRPCQueueItem.command = command;
                            DefendingClientRPCQueue.Enqueue(defendingClientRPCQueueItem);
                            SendPacket(packet, sendingClient);
                        }
                    } 
                    else
                    {
                        command.Execute(peer);
                    }
                }
                else
                {
				    packet.BitStream.Read<RPC>().Execute(peer);
                }
			}
			else if (packet.GetType() == typeof(FramePacket))
			{
				CommanderComponent.Frame frame = packet.BitStream.Read<CommanderComponent.Frame>();

				if (roomClient != null)
				{
					// Receiving any frame releases a pause and completes a pending handshake.
					Paused = false;
					if (roomClient.State == RoomClientComponent.ConnectionState.Handshaking)
						roomClient.State = RoomClientComponent.ConnectionState.Connected;
				}

				// A server never accepts frame 0 from a peer; initialization frames come only from
				// SendFrame(InitializationFrame).
				if (frame.FrameId == 0 && IsServer)
					return;
				
                // Frames from the Attacking-mode client are relayed to the Defending-mode client
                // when more than one client is known.
                if (client != null && client.ClientMode == RoomClient.ClientModeType.Attacking && RoomClient.AllClients.Count() > 1)
				{
                    var defendingClient = RoomClient.AllClients.FirstOrDefault(C => C.Value.ClientMode == RoomClient.ClientModeType.Defending);
                    RoomClient sendingClient = defendingClient.Value;
					if (sendingClient != null) 
					{
                        SendFrame(frame, sendingClient);
					}
				}

				// A Defending-mode client queues frames other than 0 without seeking, leaving
				// OnUpdate's pacing to play them from FutureFrames.
				bool seekToCurrentFrame = !(IsClient && roomClient.ClientModeType == RoomClient.ClientModeType.Defending && frame.FrameId != 0);

				bool waitForPlayersInPVPDuel = false;
				// A PVP duel server with fewer than two clients buffers the frame until a client
				// connects instead of adding it.
				if (IsServer && Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.PVPDuelRoom
				    && Scene.RoomServer.Clients.Count < 2)
				{
					waitForPlayersInPVPDuel = true;
					DisconnectPendingFrames.Enqueue(frame);
				}

				if (!waitForPlayersInPVPDuel)
					AddFrame(frame, seekToCurrentFrame);
			}
		}

        private bool IsDefenderRPCFrame (CommanderComponent.Frame frame)
        {
            // True when at least one command of the frame is a DefenderRPC.
            if (frame.Commands.FirstOrDefault(x => x is DefenderRPC) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Compares cmd with the head of DefendingClientRPCQueue without dequeuing, stopping at the
        /// first difference. It returns 0 on a match, 1 for an empty queue, 2 for another name, 3
        /// for another argument count, 4 for DefenderRPC lists of different lengths, 5 or 6 for a
        /// differing name or argument inside those lists, 7 when only cmd holds such a list, and 8
        /// when a plain argument differs by Equals.
        /// </summary>
        private int IsValidDefenderRPCCommand(RPC cmd)
        {

            if (DefendingClientRPCQueue.Count == 0)
            {
                return 1;
            }

            if (cmd.Name != DefendingClientRPCQueue.Peek().command.Name)
            {
                return 2;
            }

            object[] cmdArgs = cmd.Args.ToArray();
            object[] defCmdArgs = DefendingClientRPCQueue.Peek().command.Args.ToArray();

            if (cmdArgs.Count() != defCmdArgs.Count())
            {
                return 3;
            }

            for (int i = 0; i < cmdArgs.Count(); ++i)
            {
                if (cmdArgs[i] is List<DefenderRPC>)
                {
                    if (defCmdArgs[i] is List<DefenderRPC>)
                    {
                        List<DefenderRPC> defendingClientRPCList = (List<DefenderRPC>)defCmdArgs[i];
                        List<DefenderRPC> attackingClientRPCList = (List<DefenderRPC>)cmdArgs[i];

                        if (defendingClientRPCList.Count != attackingClientRPCList.Count)
                        {
                            return 4;
                        }
                        for (int j = 0; j < attackingClientRPCList.Count; ++j)
                        {
                            if (!attackingClientRPCList[j].Name.Equals(defendingClientRPCList[j].Name))
                            {
                                return 5;
                            }

                            // Inner arguments are compared position by position over the argument
                            // count of cmd's entry.
                            for (int k = 0; k < attackingClientRPCList[j].Args.Count(); ++k)
                            {
                                if (!attackingClientRPCList[j].Args.ToArray()[k].Equals(defendingClientRPCList[j].Args.ToArray()[k]))
                                {
                                    return 6;
                                }
                            }
                        }    
                    }
                    else
                    {
                        return 7;
                    }
                }
                else if (!defCmdArgs[i].Equals(cmdArgs[i]))
                {
                    return 8;
                }
            }

            return 0;
        }

		private bool AddFrame(CommanderComponent.Frame frame, bool Seek = true)
		{
			// Only the server checks frame timing; a rejected frame raises a fatal InvalidFrameId
			// error and returns false, which makes SetServerSession stop adding a reconnecting
			// client's frames.
			if (IsServer && !IsFrameValid(frame))
			{
				SetError(SynchronizationComponent.ErrorModules.Synchronization.ToInt(), SynchronizationComponent.Errors.InvalidFrameId.ToInt(),
                    SynchronizationErrorTitle, SynchronizationErrorMsg, null, true);
				return false;
			}

			Scene.Commander.AddFrame(frame);

			// Seeking executes the commander up to the new frame; the Defending client passes
			// false and lets OnUpdate play frames at its own pace.
			if (Seek)
				Scene.Commander.Seek(frame.FrameId);

			return true;
		}

		public void DesyncReleaseProfile(LivePVPErrors code, string extraInfo = "", string title = null)
		{
			GamePortalRequest request = new GamePortalRequest("GSDesyncReleaseProfile");
			
			// The code and the extra text appear together only in the log line; the request's
			// desyncType carries just extraInfo.
			string desync = code.ToInt().ToString() + "-" + extraInfo;
			if (!string.IsNullOrEmpty(title))
			{
				request.AddArgument("title", title);
			}
			request.AddArgument("desyncType", extraInfo);

			string allCredentialsToRelease = "";
			// Every known client's non-empty credential is joined with commas, for example "a", ""
			// and "b" give "a,b".
			foreach (var client in RoomClient.AllClients)
			{
				if (!string.IsNullOrEmpty(client.Value.Credential))
				{
					allCredentialsToRelease += (!string.IsNullOrEmpty(allCredentialsToRelease) ? "," : "") + client.Value.Credential;
				}
			}
			request.AddArgument("credentialsToRelease", allCredentialsToRelease);
			Scene.Synchronization.SynchronizationLivePVPLog(string.Format("DesyncReleaseProfile:{0} cred:{1}", desync, allCredentialsToRelease));
			request.SendSessionRequired = true;
			request.ReceiveSessionRequired = false;
			request.AddArgument("serverKey", Scene.RoomServer.ServerKey);
			
			Scene.GamePortal.SendRequest(request);	
		}
		
		private void GameObject_AnyComponentRemoved(ComponentListItemArgs e)
		{

			// Unregisters the object only when the removed component was synchronizable and none
			// of the remaining components makes it so.
			if (byGameObject.ContainsKey(e.GameObject) && IsSynchronizable(e.Component) && !IsSynchronizable(e.GameObject))
			{
				RemoveGameObject(e.GameObject);
			}
		}

		private void GameObject_AnyComponentAdded(ComponentListItemArgs e)
		{
            // Components added while the application is not running are ignored; ReassignNetworkId
            // picks such objects up when a scene loads or starts.
            if (!GameApplication.Instance.IsRunning)
                return;

			if (IsSynchronizable(e.Component) && !byGameObject.ContainsKey(e.GameObject))
			{
				AddGameObject(e.GameObject);
			}
		}

		private Dictionary<System.Type, SyncInfo> componentsSyncInfo = new Dictionary<System.Type, SyncInfo>();

		private bool Synchronize(BitStream stream)
		{
			bool shouldSerialize = false;

			//We are writing
			if (stream.IsWriting)
			{
				// Each registered object that has members to sync is written as its id followed by
				// its member values; objects with only RPCs are left out.
				foreach (KeyValuePair<int, GameObject> pair in byId)
				{
					//Cant sync RPC only GameObjects
					if (pair.Value.Components.Any(X => GetSyncMembers(X).Any()))
					{
						stream.Write(pair.Key);
						SyncGameObject(pair.Value, stream);
						shouldSerialize = true;
					}
				}
			}
			else //We are reading
			{
				// Reading stops at the first unknown id, because values carry no length and the
				// rest of the stream cannot be skipped.
				while (stream.CanRead<int>())
				{
					int id = stream.Read<int>();
					//Did we find the GameObject that this snapshot belongs to
					if (byId.ContainsKey(id))
					{
						SyncGameObject(byId[id], stream);
						shouldSerialize = true;
					}
					else
						break;
				}
			}

			return shouldSerialize;
		}

		private void SyncGameObject(GameObject go, BitStream stream)
		{
			// Members are written and read in component order and reflection member order, so both
			// peers need the same components in the same order for values to land in the right
			// members.
			foreach (Component comp in go.Components)
			{
				IEnumerable<FieldOrPropertyInfo> syncVariables = GetSyncMembers(comp);

				foreach (FieldOrPropertyInfo syncVar in syncVariables)
				{
					SyncAttribute syncAttr = syncVar.GetCustomAttribute<SyncAttribute>();

					if (stream.IsWriting)
					{
						// A non-zero Bits value on the Sync attribute packs the value in that many
						// bits; zero uses the type's default encoding.
						if (syncAttr.Bits != 0)
							stream.Write(syncVar.GetValue(comp), syncVar.FieldOrPropertyType, syncAttr.Bits);
						else
							stream.Write(syncVar.GetValue(comp), syncVar.FieldOrPropertyType);
					}
					else
					{
						if (syncAttr.Bits != 0)
							syncVar.SetValue(comp, stream.Read(syncVar.FieldOrPropertyType, syncAttr.Bits));
						else
							syncVar.SetValue(comp, stream.Read(syncVar.FieldOrPropertyType));
					}
				}
			}
		}
		
		private void network_ClientDisconnected(object sender, ItemEventArgs<int> e)
		{
            // Maps the dropped network peer to its room client and closes that room connection;
            // unknown peers are ignored.
            RoomClient rclient = Scene.RoomServer.GetClient(e.Item);
            if (rclient != null)
            {
			    roomServer.CloseConnection(rclient);
            }
		}

		private void network_FailedToConnect(object sender, EventArgs e)
		{
			// Releases any pause and drops the room connection when the raw network connection
			// cannot be made.
			Paused = false;

			roomClient.Disconnect(true);
		}

		private void RoomServer_ClientDisconnected(object sender, RoomClient client)
		{
			// Also drops the raw network peer of a room client that leaves, when it has one.
			if (client.PeerId != RoomClient.InvalidPeerId)
				network.Disconnect(client.PeerId);

            // In PVP duel rooms the other players are told about the disconnect unless
            // notifications are disabled, and relayed defender RPCs stop expiring while the client
            // is away.
            if (Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.PVPDuelRoom)
            {
                if (!IsDisconnectNotificationDisabled)
                {
                    SendClientStateChanged(client.Credential, RoomClient.ConnectionState.Disconnected);
                }
                canUpdatePendingDefendingClientRPC = false;
            }
		}

		private void RoomServer_ClientConnected(object sender, RoomClient client)
		{
			if (Scene.RoomServer.RoomCurrentType == RoomServerComponent.RoomType.PVPDuelRoom)
			{
                // A client joining a duel room makes the Attacking-mode client the source of
                // frames, and frames buffered while clients were missing are added in arrival
                // order.
                CommandFlow = CommandFlowType.AttackingClientControlled;
				foreach (CommanderComponent.Frame frame in DisconnectPendingFrames)
				{
					AddFrame(frame);
				}
				DisconnectPendingFrames.Clear();
                canUpdatePendingDefendingClientRPC = true;
                // Queue entries are restamped with the current time so the disconnected period
                // does not count toward their expiry.
                DefendingClientRPC[] defendingRPCArray = DefendingClientRPCQueue.ToArray();
                DefendingClientRPCQueue.Clear();
                for (int k = 0; k < defendingRPCArray.Length; ++k)
                {
                    defendingRPCArray[k].TimeStamp = System.DateTime.UtcNow;
                    DefendingClientRPCQueue.Enqueue(defendingRPCArray[k]);
                }
			}
			else
			{
				CommandFlow = CommandFlowType.ClientControlled;
			}
		}

		public void Social_ClientWillChangeCredential()
		{
			// Reads the isServer field, not the IsServer property, so the network layer's role
			// does not affect this.
			if (isServer)
				State = SynchronizationComponent.SynchronizationState.Error;
		}

        private void roomClient_ConnectionStateWillChange(object sender, RoomClientComponent.ConnectionState newState)
        {
            // The handshake goes over TCP through the room connection, because the raw network
            // port is only known from the ClientHandshake reply.
            if (newState == RoomClientComponent.ConnectionState.Handshaking)
			{
				RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;

				packet.BitStream.Write(new RPC("ServerHandshake", this));

                SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.TCP);
			}
			else if (newState == RoomClientComponent.ConnectionState.Connected)
			{ 
				// A connected client picks its command flow from the room type, as the server does
				// in RoomServer_ClientConnected.
				if (roomClient.RoomCurrentType == RoomClientComponent.RoomType.PVPDuelRoom)
				{
					CommandFlow = CommandFlowType.AttackingClientControlled;
                } 
				else
				{
					CommandFlow = CommandFlowType.ClientControlled;
				}	
			}
        }

		private void roomClient_DisconnectedFromServer(object sender)
		{
			// Losing the room connection also shuts down the raw network connection when one is
			// active.
			if (network != null && network.Enabled)
				network.DisconnectThenShutdown();
		}

		private void network_ConnectedToServer(object sender, EventArgs e)
		{
			// The session is sent once the raw network connection is up, but only while the room
			// connection is still handshaking.
			if (roomClient.State == RoomClientComponent.ConnectionState.Handshaking)
			{
				SendServerSession();
			}
		}

		[RPC]
		bool ExecuteRPCOnLoad(RPC rpc, RPCContext context = null)
		{
			// Servers & headless don't believe clients claiming to have levels.
			if (Scene.Headless && context != null)
				return false;

			// When this.Command returns false the RPC is not queued.
			if (!this.Command("ExecuteRPCOnLoad", rpc))
				return false;
			
			RPCToExecuteOnLoad.Enqueue(rpc);
			
			return true;
		}

		[RPC]
		bool ExecuteRPCsOnLoad(System.Collections.Generic.List<RPC> rpcList, RPCContext context = null)
		{
			// Servers & headless don't believe clients claiming to have levels.
			if (Scene.Headless && context != null)
				return false;
			
			if (!this.Command("ExecuteRPCOnLoad", rpcList))
				return false;

			foreach (RPC rpc in rpcList)
			{
				RPCToExecuteOnLoad.Enqueue(rpc);
			}
			
			return true;
		}

		public void SendServerCommandResponse(string commandName, Component component, params object[] args)
		{
			// Each argument is wrapped in ServerData, and the raw values travel alongside so the
			// receiver can fill them in by position.
			List<ServerData> serverArgs = new List<ServerData>(args.Count());
			foreach (object o in args)
			{
				serverArgs.Add(new ServerData(Scene, o));
			}

			RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;

			packet.BitStream.Write(new RPC("ServerCommandResponse", this, new RPC(commandName, component, serverArgs.ToArray()), args));

			SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
		}

		[RPC]
		public bool RequestServerCommand(RPC command)
		{			
			// When this.RPC returns false the command is not executed.
			if (!this.RPC("RequestServerCommand", command))
				return false;

			return command.Execute();
		}

		[RPC]
		public bool ServerCommandResponse(RPC command, List<object> args)
		{
			// Responses only matter on clients; a server ignores them.
			if (IsServer)
				return false;

			if (!this.RPC("ServerCommandResponse", command))
				return false;

			// The i-th raw value fills the i-th ServerData argument, relying on
			// SendServerCommandResponse having sent both lists in the same order.
			for (int i = 0; i < command.Args.Count(); ++i)
			{
				ServerData serverArg = command.Args.ElementAt(i) as ServerData;
				if (serverArg != null)
				{
					serverArg.Data = args[i];
				}
			}
			// after args are loaded, execute the command on frame
			if (command.Component != null)
			{
				// The command is not run here; it is queued on its component's commander so it
				// executes inside a frame.
				command.Component.Scene.Commander.AddCommand(command);
			}
			return true;
		}

		[DoNotSerialize]
		public System.Collections.Generic.Dictionary<int, object> CachedServerData
		{
			get;
			set;
		}

		[RPC]
		public bool SynchronizeTimestamp(int previousFrameId, int checksum, string clientChecksum, RPCContext context = null)
		{
			if (!this.Command("SynchronizeTimestamp", previousFrameId, checksum, clientChecksum))
				return false;

			if (IsServer)
			{
				SceneCheckSumComponent sceneChecksum = Scene.SceneCheckSum;
				bool useDebugger = !string.IsNullOrEmpty(clientChecksum);
				// A client checksum of 0 skips the server calculation, so 0 equals 0 and only the
				// previous frame ids decide.
				int serverChecksum = 0;
				if (checksum != 0)
					serverChecksum = sceneChecksum.Calculate(useDebugger);

				// Both sides must have stopped at the same frame and, when a checksum was sent,
				// agree on it.
				if (serverChecksum == checksum && previousFrameId == this.previousFrameId)
				{
					// The new time stamp is one second before now.
					DateTime timestamp = System.DateTime.UtcNow.AddSeconds(-1);
					Scene.Commander.SetTimeStampAfterReconnect(timestamp);
					RPC command = new RPC("SetTimeStamp", Scene.Commander, timestamp);
					// The SetTimeStamp command is appended to the last past frame so it travels
					// with the frames and reaches anyone replaying them.
					Scene.Commander.PastFrames.Last().Commands.Enqueue(command);

					RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
					// The client re-bases its own time stamp from this time and the server's
					// current FrameId.
					packet.BitStream.Write(new RPC("ClientReconnected", this, timestamp, Scene.Commander.FrameId, previousFrameId));
					SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
				}
				else
				{
					// A mismatch is fatal: the server goes into Error state and the client gets a
					// generic message.
					SetError(SynchronizationComponent.ErrorModules.Synchronization.ToInt(), SynchronizationComponent.Errors.ChecksumError.ToInt(),
					         null, "menu.GenericErrorMsg", null, true);
				}
			}

			return true;
		}

		public void SynchronizeTimestamp()
		{
			// Only an unpaused client starts one; the pause set below stops a second start until
			// the handler runs.
			if (IsClient && !Paused && AllowTimeStampSynchronization)
			{
				Paused = true;
				// Seeking one frame ahead and queuing DummyRPC makes sure a frame executes, so the
				// handler below fires.
				Scene.Commander.Seek(Scene.Commander.FrameId + 1);
				DummyRPC();

				// The previous frame id is captured before the frame runs, because
				// Commander_FrameSucceded updates it while the frame executes.
				int frameId = previousFrameId;
				FrameExecuted = delegate(object sender, CommanderComponent.Frame frame)
				{
					Scene.Commander.FrameExecuted -= FrameExecuted;

					int checksum = 0;
					if (CompareChecksumOnReconnection)
					{
						SceneCheckSumComponent sceneChecksum = Scene.SceneCheckSum;
						if (sceneChecksum != null)
							checksum = sceneChecksum.Calculate(false);
					}

					// The RPC is appended to the executed frame, so it reaches the server with
					// that frame.
					frame.AddCommand("SynchronizeTimestamp", this, frameId, checksum, "");
					Paused = false;
				};
				Scene.Commander.FrameExecuted += FrameExecuted;
			}
		}

		private void SendServerSession()
		{
			if (IsClient)
			{
				int checksum = 0;
				
				List<CommanderComponent.Frame> frames = new List<CommanderComponent.Frame>();
				
				if (roomClient.Reconnecting)
				{
					// While received frames that are not replays still wait to run, sending is put
					// off: playback resumes and the method calls itself again once that count
					// reaches zero.
					if (Scene.Commander.FutureFrames.Count(x => !x.Replay) != 0)
					{
						FrameExecuted = delegate(object sender, CommanderComponent.Frame frame)
						{
							if (Scene.Commander.FutureFrames.Count(x => !x.Replay) == 0)
							{
								Scene.Commander.FrameExecuted -= FrameExecuted;
								SendServerSession();
							}
						};
						Paused = false;
						Scene.Commander.FrameExecuted += FrameExecuted;
						return;
					}
					
					Paused = true;
					
					// Every past frame is taken out of the queue and sent along, so the server can
					// replay them.
					while (Scene.Commander.PastFrames.Count > 0)
						frames.Add(Scene.Commander.PastFrames.Dequeue());

					SceneCheckSumComponent sceneChecksum = Scene.SceneCheckSum;
					if (sceneChecksum != null && CompareChecksumOnReconnection) 
					{
						// The debugger is switched off so the reconnection checksum matches the
						// server's Calculate(false).
						sceneChecksum.Debugger.Activated = false;
						checksum = sceneChecksum.Calculate(false);
					}
				}
				
				RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
				
				// If we don't have a opponent credential, our state must be normal,
				// even if we're reconnecting after a responsive crash.
				if (roomClient.OpponentCredential == "")
				{
					roomClient.ClientModeType = RoomClient.ClientModeType.Normal;
				}
				
				// The session RPC carries the IsFromLivePVP value from before the update below.
				packet.BitStream.Write(new RPC
				                       (
					"SetServerSession",
					this,
					roomClient.Credential,
					roomClient.OpponentCredential,
					roomClient.ClientModeType,
					roomClient.ServerSession,
					Scene.Commander.FrameId,
					previousFrameId,
					frames,
					checksum,
                    roomClient.IsFromLivePVP
				));
				
				//Alter the state AFTER sending the RPC, so we dont send a second time a reconnect
				if (roomClient.OpponentCredential != "")
				{
					//We are doing a tranparent update of state, for now is just live PVP
					roomClient.IsFromLivePVP = true;
				}
				else
				{
					
					roomClient.IsFromLivePVP = false;
				}
				
				
				SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
			}
		}
		
		[RPC]
		private void ClientReconnected(DateTime timestamp, int originalFrameId, int previousFrameId)
		{
			if (IsClient)
			{
				// Shifts the server's time stamp by the frames run locally since the server's
				// reply. For example with the server at frame 500, the client now at 510 and 20 ms
				// frames, 200 ms are added.
				var offset = Scene.ConstantDeltaTime * (Scene.Commander.FrameId - originalFrameId);
                float milliseconds = offset.Milliseconds;
                Scene.Commander.SetTimeStampAfterReconnect(timestamp.AddMilliseconds(milliseconds));
				Paused = false;
				roomClient.State = RoomClientComponent.ConnectionState.Connected;

				// If client is attacking the time out of DefendingClient frame in LivePVP is
				// getting time elapsed in Defending Client frame
				if (IsAttackingClient) 
				{
                    if (!IsDisconnectNotificationDisabled)
                    {
                        // Time the Defending client spent playing frames since the reported
                        // previous frame. For example frames 400 to 1000 at 0.02 s give 12 s; with
                        // a 5 s offset and 0.5 s ping the delay becomes 6.5 s, and 0 lets playback
                        // resume at once.
                        float timeElapsedInDefendingClient = (Scene.ConstantDeltaTime * (Scene.Commander.FrameId - previousFrameId)).Seconds;
                        PVPDuelSyncDelay = GameMath.Max(0, timeElapsedInDefendingClient - SynchronizationDefendingPlayerOffset - SynchronizationPing);
                        SyncPVPDuelCanUpdate = (PVPDuelSyncDelay == 0.0f);
                        PVPDuelForwardFrameRPC();
                    }
                    else
                    {
                        SyncPVPDuelCanUpdate = true;
                    }
				}			
			}
		}

		[RPC]
		public bool DummyRPC()
		{
			// The result of Command is ignored; the call only gives a frame a command to execute.
			this.Command("DummyRPC");
			return true;
		}

        [RPC]
        public bool PVPDuelForwardFrameRPC()
        {
            // Only records the command; AddFrameChecksum checks for this command name when it
            // decides whether to add checksums.
            if (!this.Command("PVPDuelForwardFrameRPC"))
			{
				return false;
			}
			return true;
        }

		[RPC]
		private void SetServerSession(string credential, string opponentCredential, RoomClient.ClientModeType mode, string session, int frameId,
			int previousFrameId, List<CommanderComponent.Frame> frames, int checksum, bool isFromLivePVP, RPCContext context = null)
		{
			if (Scene.Synchronization.IsServer)
			{
				// Read before GetPendingClient so the count still includes this client.
				int pendingCount = roomServer.GetPendingCount();
				RoomClient client = roomServer.GetPendingClient(credential, true);
				if (client != null)
				{
					client.Session = session;
					client.PeerId = context.Peer;
					var _previousFrameId = this.previousFrameId;

					// The room type is fixed by the first session: a non-empty opponent credential
					// makes it a PVP duel room, otherwise a single-player room.
					if (roomServer.RoomCurrentType == RoomServerComponent.RoomType.Invalid)
					{
						roomServer.RoomCurrentType = (opponentCredential != "") ? RoomServerComponent.RoomType.PVPDuelRoom : RoomServerComponent.RoomType.SinglePlayerRoom;
						
					}

                    if (roomServer.RoomCurrentType == RoomServerComponent.RoomType.PVPDuelRoom)
					{
                        // A duel accepts a new, non-reconnecting client only while pending and
                        // connected clients add up to 2 or fewer; 2 connected plus 1 pending gives
                        // 3, and the profiles are released with that count.
                        if ((pendingCount + roomServer.Clients.Count) > 2 && !client.Reconnecting)
                        {
                            int clientMode = pendingCount + roomServer.Clients.Count;
                            Scene.Synchronization.SynchronizationLivePVPLog(String.Format("SetServerSession too many clients"));
                            Scene.Synchronization.DesyncReleaseProfile(LivePVPErrors.SameClientMode,clientMode.ToString());
                            return;
                        }

						client.TimeoutSec = roomServer.LivePVPTimeoutSec;
						client.PingIntervalSec = roomServer.LivePVPPingIntervalSec;
						// In a duel room the mode and opponent are only taken from sessions that
						// name an opponent.
						if (opponentCredential != "")
						{ 
							client.SetOpponentCredential(opponentCredential);
							client.ClientMode = mode;
						}						
					}
					else
					{
						client.ClientMode = mode;
						client.SetOpponentCredential(opponentCredential);
					}
					client.IsFromLivePVP = isFromLivePVP;

					FrameExecuted = delegate(object sender, CommanderComponent.Frame frame)
					{
						// Don't do anything if future frames are not processed
						if (Scene.Commander.FutureFrames.Count(x => !x.Replay) != 0)
						{
							return;
						}

						if (frame != null)
						{
							// Reaching the client's reported frame, or frame 0, ends the
							// subscription; frame 0 stops without connecting anyone.
							if (frame.FrameId == frameId || frame.FrameId == 0)
							{
								Scene.Commander.FrameExecuted -= FrameExecuted;

								if (frame.FrameId == 0)
									return;
							}
						} 

						if (client.Reconnecting == true && ClientReconnecting != null)
						{
							ClientReconnecting(this, client);
						}

						SceneCheckSumComponent sceneChecksum = Scene.SceneCheckSum;
						// A reconnection is resumed seamlessly only when the frame is the one the
						// client reported, the previous frame ids agree, the frame passes the
						// timing check, a checksum component exists, and a non-zero checksum
						// matches.
						if (frame != null && frame.FrameId == frameId && previousFrameId == _previousFrameId && IsFrameIdValid(frameId) &&
							sceneChecksum != null && client.Reconnecting &&
							(checksum == 0 || sceneChecksum.Calculate(false) == checksum))
						{
							DateTime currentTimestamp = System.DateTime.UtcNow;
							Scene.Commander.SetTimeStampAfterReconnect(currentTimestamp);
							RPC command = new RPC("SetTimeStamp", Scene.Commander, currentTimestamp);
							Scene.Commander.PastFrames.Last().Commands.Enqueue(command);

							RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
							packet.BitStream.Write(new RPC("ClientReconnected", this, currentTimestamp, Scene.Commander.FrameId, previousFrameId));
							SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
							// Connects the client with false as second argument, unlike the other
							// paths, which use the default.
							roomServer.ConnectClient(client, false);
						}
						else
						{
							// A duel reconnection that fails those checks still gets a mode
							// refresh and a ClientReconnected with the current time, and is
							// connected.
							if (roomServer.RoomCurrentType == RoomServerComponent.RoomType.PVPDuelRoom && client.Reconnecting == true)
							{
								ClientModeRefresh(this, client);
								RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
								packet.BitStream.Write(new RPC("ClientReconnected", this, DateTime.UtcNow,
								                               Scene.Commander.FrameId, previousFrameId));
								SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
								roomServer.ConnectClient(client);
							}
							else
							{
								roomServer.ConnectClient(client);

								// A fresh client receives all past frames so it can catch up from
								// the start.
								if (!client.Reconnecting)
								{
									foreach (CommanderComponent.Frame pastFrame in Scene.Commander.PastFrames)
									{
										SendFrame(pastFrame);
									}
								}
							}
						}
						client.Reconnecting = false;
					};

					//If we were reconnecting the client sends all past frames, the server seeks all frames and then calls FrameExecuted()
					if (frameId != 0 && client.Reconnecting == true && client.EnableReconnecting)
					{
						if (roomServer.RoomCurrentType == RoomServerComponent.RoomType.PVPDuelRoom)
						{
							ClientModeRefresh(this, client);
							RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
							packet.BitStream.Write(new RPC("ClientReconnected", this, DateTime.UtcNow,
							                               Scene.Commander.FrameId, previousFrameId));
							SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);


							roomServer.ConnectClient(client);

							// Ping offsets are sent again if the client is ready and not yet on
							// the live PVP ping.
							if (!client.canUseLivePVPPing && client.isClientReady)
							{
								SendClientPingTimeOffset();
							}
							// if the disconnected client is defender, we send RPCs
							if (client.ClientMode == RoomClient.ClientModeType.Defending)
							{
								foreach (CommanderComponent.Frame pastFrame in Scene.Commander.PastFrames)
								{
									if (pastFrame.FrameId > previousFrameId)
									{
										SendFrame(pastFrame, client);
									}
								}
							}
							client.Reconnecting = false;
						}
						else
						{
							// A reconnecting client's frames are replayed; the first rejected
							// frame aborts the session setup.
							foreach (CommanderComponent.Frame f in frames)
							{
								if (!AddFrame(f))
									return;
							}
							
							// A DummyRPC frame at the reported id is added when the client's
							// frames do not end there, so the Seek lands on that frame and the
							// handler fires.
							if (frames.Count == 0 || frames.Last().FrameId != frameId)
							{
								CommanderComponent.Frame frame = new CommanderComponent.Frame(frameId);
								frame.AddCommand("DummyRPC", this);
								if (!AddFrame(frame))
								{
									return;
								}
							}
							
							Scene.Commander.FrameExecuted += FrameExecuted;
							Scene.Commander.Seek(frameId);
						}
					}
					else
					{
						//Hack for the server to call FrameExecute() when there are no frames to execute
						if (FrameExecuted != null)
						{
							FrameExecuted(this, null);
						}
					}
				}
				else
				{
					// An unknown credential closes the room connection of whichever client sent
					// the RPC.
					if (context != null)
					{
						if (RoomClient.AllClients.Any(C => C.Value.PeerId == context.Peer))
							roomServer.CloseConnection(RoomClient.AllClients.First(C => C.Value.PeerId == context.Peer).Value);
					}
				}
			}
		}

		[RPC]
		private void ClientHandshake(int port)
		{
			// A port of 0 or less means the server runs no raw network, so the client disables its
			// own and sends its session over the room connection.
			if (port <= 0)
			{
				if (network != null && network.Enabled)
					network.Enabled = false;
				
				SendServerSession();
			}
			else 
			{
				// Otherwise the session is sent later, from network_ConnectedToServer; a failed
				// start drops the room connection.
				if (!network.StartClient(roomClient.Host, port))
				{
					roomClient.Disconnect(true);
				}
			}

		}

		[RPC]
		private void ServerHandshake(RPCContext context = null)
		{
			RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
			// Replies with the raw network port, or -1 when this side has no active network layer.
			packet.BitStream.Write(new RPC("ClientHandshake", this, (network != null && network.Enabled ? network.Port : -1)));

			if (context != null && RoomClient.AllClients.ContainsKey(Convert.ToUInt32(context.Peer, CultureInfo.InvariantCulture)))
			{
				RoomClient client = RoomClient.AllClients[Convert.ToUInt32(context.Peer, CultureInfo.InvariantCulture)];
				if (!SendPacket(packet, client, NetworkComponent.PacketType.Reliable, Protocol.TCP))
				{
					//We couldn't send the packet to the tcp socket, so the connection is closed
					roomServer.CloseConnection(client);
				}
			}
		}

		[RPC]
		public void SetError(Int32 module, Int32 errorCode, String title = null, String message = null, String debugInfo = null, Boolean disconnect = true)
		{
			// Nulls become empty strings before the RPC is recorded and before listeners see them.
			if (message == null) message = "";
			if (title == null) title = "";
			if (debugInfo == null) debugInfo = "";
			
			// A client stops here when this.RPC returns false; a server goes on in every case.
			if (!this.RPC("SetError", module, errorCode, title, message, debugInfo, disconnect) && IsClient) return;
			
			if (IsServer)
			{
				// A fatal server error puts the component into Error state, which makes
				// PacketReceived drop later packets outside PVP duel rooms.
				if (disconnect)
				{
					State = SynchronizationState.Error;
				}
			}
		
			if (OnError != null)
			{
				OnError(this, module, errorCode, title, message, debugInfo, disconnect);
			}
		}

		[RPC]
		public bool ChecksumError(Int32 correctChecksum, int frameId, string debugCheckSumServer)
		{
			if (!this.RPC("ChecksumError", correctChecksum, frameId, debugCheckSumServer))
				return false;
            ChecksumErrorImmediately(frameId, debugCheckSumServer, "CheckSumServer" + frameId.ToString());
            return true;
		}

        [RPC]
        public bool ChecksumErrorDefender(Int32 correctChecksum, int frameId, string debugCheckSumDefender)
        {
            // Only the Attacking-mode client writes the dumps; other sides accept the command and
            // do nothing more.
            if (!this.DefenderCommand("ChecksumErrorDefender", correctChecksum, frameId, debugCheckSumDefender))
                return false;
            if (IsAttackingClient)
            {
                ChecksumErrorImmediately(frameId, debugCheckSumDefender, "CheckSumDefenderClient" + frameId.ToString());
            }
            return true;
        }

        private void ChecksumErrorImmediately(int frameId, string debugCheckSumServer, string fileName)
        {
            // The remote dump is saved under fileName only when it was sent; an empty dump means
            // the sender wrote it to that file itself.
            if (!string.IsNullOrEmpty(debugCheckSumServer))
            {
                System.IO.File.WriteAllText(fileName, debugCheckSumServer);
            }

            // Copies the local dump written by AddFrameChecksum to a permanent name; this needs
            // that temporary file for frameId to exist.
            string debugCheckSumClient = System.IO.File.ReadAllText("CheckSumClientTmp" + frameId.ToString());
            System.IO.File.WriteAllText("CheckSumClient" + frameId.ToString(), debugCheckSumClient);
            SceneCheckSumComponent checkSum = Scene.SceneCheckSum;
            if (checkSum.EnableDiffCheckSum)
            {
                if (string.IsNullOrEmpty(debugCheckSumServer))
                {
                    // When the remote dump arrived empty it is read back from fileName, the file
                    // the sender wrote on the same machine.
                    debugCheckSumServer = System.IO.File.ReadAllText(fileName);
                }
				checkSum.Diff(debugCheckSumClient, debugCheckSumServer);
            }
        }

		[RPC]
		public void CheckSum(int checksum, bool useDebugger)
		{
			if (!this.Command("CheckSum", checksum, useDebugger))
				return;

			SceneCheckSumComponent sceneChecksum = Scene.SceneCheckSum;
			// Both the debugger and the checksum itself are switched on or off from the client's
			// flag.
			sceneChecksum.Debugger.Activated = useDebugger;
			sceneChecksum.EnableCheckSum = useDebugger;

			// Recomputes with the debugger to compare against the client's value and, on mismatch,
			// have a readable dump.
			if (sceneChecksum.Calculate(true) != checksum)
			{
				string debugCheckSumServer = sceneChecksum.Debugger.GetPrettyResult();
				if (System.Environment.OSVersion.Platform == PlatformID.Win32Windows
					|| System.Environment.OSVersion.Platform == PlatformID.Win32NT)
				{
					// On Windows, a headless server or a Defending client in a local PVP setup
					// writes the dump to a file and blanks the string, so the receiver reads the
					// file instead of getting the text.
					bool error = false;
					if (Scene.Headless)
					{
						System.IO.File.WriteAllText("CheckSumServer" + Scene.Commander.FrameId.ToString(), debugCheckSumServer);
                        error = true;
					}
                    else if ((Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)
                             && GameApplication.Instance.Args.LocalPVPServer)
                    {
                        System.IO.File.WriteAllText("CheckSumDefenderClient" + Scene.Commander.FrameId.ToString(), debugCheckSumServer);
                        error = true;
                    }
                    if (error)
					{
						debugCheckSumServer = "";
					}
				}
				// Headless sides report the error through the ChecksumError RPC; others send it as
				// a DefenderRPC.
				if (Scene.Headless)
				{
					ChecksumError(sceneChecksum.TotalHashCode, Scene.Commander.FrameId, debugCheckSumServer);
				}
				else
				{
                    RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
					packet.BitStream.Write(new DefenderRPC("ChecksumErrorDefender", this, sceneChecksum.TotalHashCode,
					                               Scene.Commander.FrameId, debugCheckSumServer));
					Scene.Synchronization.SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
				}
			}
		}
		
		public bool LoadReplay(Replay replay)
		{
			// A replay without frames is refused and returns false.
			if (replay.Frames.Any()) 
			{
				InitializationFrame frame = new InitializationFrame(replay.InitializationFrame);

				// Inserts InitialLoadingReplay as the second start command, and the packed replay
				// into the list of RPCs run after loading.
				if (frame.Commands.Count != 0)
				{
					frame.AddCommandOnStart("InitialLoadingReplay", this);
					frame.AddCommandOnLoad("LoadReplay", this, replay.Serialize(new BitStream(Scene.SceneSerializers)).Pack());
				}

				// SendFrame only acts on a server or a Free flow, so elsewhere the replay is not
				// started even though true is returned.
				SendFrame(frame);
				
				return true;
			}

			return false;
		}

		[RPC]
		public bool InitialLoadingReplay()
		{
			if (!this.RPC("InitialLoadingReplay"))
				return false;

			if (OnInitialLoadingReplay != null)
				OnInitialLoadingReplay(this, EventArgs.Empty);

			return true;
		}

		[RPC]
		public bool LoadReplay(byte[] replayData)
		{
			if (!this.RPC("LoadReplay", replayData))
				return false;

			// Only the side controlling the command flow loads the replay data.
			if (ControlsCommandFlow)
			{
				Scene.LevelReplay.LoadReplay(new Replay(new BitStream(replayData, Scene.SceneSerializers)));
			}

			return true;
		}

		[RPC]
		public void VerifiyChecksum(int frameId, int checksum)
		{
			if (!this.Command("VerifiyChecksum", frameId, checksum))
				return;
			
			FastChecksumBaseComponent fastSceneChecksum = Scene.FastSceneCheckSum;

			int hashCode = fastSceneChecksum.Calculate();
			bool validChecksum = (hashCode == checksum);
			// The frame dump is built only when the checksums differ.
			String frameStr = validChecksum ? "" : fastSceneChecksum.GetFrame(frameId).ToPrettyString();
			
			fastSceneChecksum.RemoveFrame(frameId);
			
			// Schedule a report for next update, so debugging code doesn't alter frame being checksum'd
			ReportChecksum(frameId, frameStr, validChecksum);
		}
		
		[RPC]
		public void ReportChecksum(int frameId, string frameStr, bool valid)
		{
			if (!this.RPC("ReportChecksum", frameId, frameStr, valid))
				return;

			FastChecksumBaseComponent fastSceneChecksum = Scene.FastSceneCheckSum;
			
			// Either way the frame data is removed; a mismatch first writes the local dump and the
			// one that came with the report.
			if (valid)
			{
				fastSceneChecksum.RemoveFrame(frameId);
			}
			else
			{
				System.IO.File.WriteAllText("FastCheckSumClient.json", fastSceneChecksum.GetFrame(frameId).ToPrettyString());
				System.IO.File.WriteAllText("FastCheckSumServer.json", frameStr);

				fastSceneChecksum.RemoveFrame(frameId);
			}
		}
		
		public void AddPendingDefendingClientRPC(DefenderRPC rpc)
		{
			PendingDefendingClientRPC.Add(rpc);
		}
		
		public void SendPendingDefendingClientRPC()
		{
			// Every buffered RPC is sent through its own component's scene.
			foreach (DefenderRPC rpc in PendingDefendingClientRPC)
			{
				RPCPacket packet = NetworkPacket.CreatePacket(rpc.Component.Scene, NetworkPacketType.RPC) as RPCPacket;
				packet.BitStream.Write(rpc);
				rpc.Component.Scene.Synchronization.SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
			}
			PendingDefendingClientRPC.Clear();
		}
		public void ClearPendingDefendingClientRPC()
		{
			PendingDefendingClientRPC.Clear();
		}

        [RPC]
        public void ClientIsReady(DateTime timestamp, RPCContext context = null)
        {
            // Only a server accepts this, and only from a known peer.
            if (IsServer && context != null && RoomClient.AllClients.ContainsKey(Convert.ToUInt32(context.Peer, CultureInfo.InvariantCulture)))
            {
                RoomClient client = RoomClient.AllClients[Convert.ToUInt32(context.Peer, CultureInfo.InvariantCulture)];
                client.isClientReady = true;
                // Half the difference between the server's time stamp and the client's is taken as
                // the one-way ping; a 0.3 s difference gives 0.15 s.
                client.syncPVPDuelPing = (float)((Scene.Commander.TimeStamp - timestamp).TotalSeconds / 2.0);
            }
        }

		public void SendClientIsReady()
		{
			// Clients in PVP duel rooms stop paced playback until the offsets arrive, whichever
			// mode they are in.
			if (!IsServer && roomClient.RoomCurrentType == RoomClientComponent.RoomType.PVPDuelRoom)
			{
				if (Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)
				{
					SyncPVPDuelCanUpdate = false;
				}
				else if (Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Attacking)
				{
					SyncPVPDuelCanUpdate = false;
				}

				// Send timestamp to server for one way ping
				RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
                packet.BitStream.Write(new RPC("ClientIsReady", this, Scene.Commander.TimeStamp));
				SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
			}
		}

		public void SendClientPingTimeOffset()
		{
			if (IsServer)
			{
				var attackerPair = RoomClient.AllClients.Where(X => X.Value.ClientMode == RoomClient.ClientModeType.Attacking).FirstOrDefault();
				RoomClient attacker = attackerPair.Value;
				var defenderPair =  RoomClient.AllClients.Where(X => X.Value.ClientMode == RoomClient.ClientModeType.Defending).FirstOrDefault();
				RoomClient defender = defenderPair.Value;
				// Nothing is sent until both an Attacking-mode and a Defending-mode client are
				// known.
				if (attacker != null && defender != null)
				{
					if (!clientPingTimeOffsetAttackerAck && !attacker.canUseLivePVPPing)
					{
						// The Attacking-mode client gets an offset of 0 and its own one-way ping.
						attacker.syncPVPDuelTimeOffset = 0.0f;
						RPCPacket packetAttacker = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
						packetAttacker.BitStream.Write(new RPC("SetClientPingTimeOffset", this, SynchronizationDefendingPlayerOffset, attacker.syncPVPDuelTimeOffset, attacker.syncPVPDuelPing));
						SendPacket(packetAttacker, attacker, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
						shouldSendPingTimeOffsetUntilAck = true;
						pingTimeOffsetTimer = Time.Zero;
					}

					if (!clientPingTimeOffsetDefenderAck && !defender.canUseLivePVPPing)
					{
						// The Defending-mode client's offset is the sum of both one-way pings, for
						// example 0.1 s plus 0.15 s gives 0.25 s.
						defender.syncPVPDuelTimeOffset = attacker.syncPVPDuelPing + defender.syncPVPDuelPing;
						RPCPacket packetDefender = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
						packetDefender.BitStream.Write(new RPC("SetClientPingTimeOffset", this, SynchronizationDefendingPlayerOffset, defender.syncPVPDuelTimeOffset, defender.syncPVPDuelPing));
						SendPacket(packetDefender, defender, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
						shouldSendPingTimeOffsetUntilAck = true;
						pingTimeOffsetTimer = Time.Zero;
					}
				}
			}
		}

		[RPC]
		public void SetClientPingTimeOffset(float syncPlayerOFfset, float timeOffset, float currentPing)
		{
			// Only clients apply offsets; the listener gets them first, then the server is told
			// which side acknowledged.
			if (IsServer)
			{
				return;
			}
			if (OnSyncOffset != null)
			{
				OnSyncOffset(this,syncPlayerOFfset, timeOffset, currentPing);
			}
			RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
			packet.BitStream.Write(new RPC("AckClientPingTimeOffset", this, IsAttackingClient));
			SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
		}

		[RPC]
		public bool AckClientPingTimeOffset(bool attacker)
		{
			if (!this.RPC("AckClientPingTimeOffset", attacker))
			{
				return false;
			}
            // The flag tells which of the two acknowledgements arrived; resending stops once both
            // are in.
            if (attacker)
            {
                clientPingTimeOffsetAttackerAck = true;
            }
            else
            {
                clientPingTimeOffsetDefenderAck = true;
            }

			if (clientPingTimeOffsetAttackerAck && clientPingTimeOffsetDefenderAck)
			{
				shouldSendPingTimeOffsetUntilAck = false;
			}
			return true;
		}

		public void SendClientStateChanged(string credential, RoomClient.ConnectionState state)
		{
			if (IsServer)
			{
				RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;

				packet.BitStream.Write(new RPC("ClientStateChanged", this, credential, state));

				// Sent to every client except the one whose state changed.
				foreach (RoomClient client in RoomClient.AllClients.Values.Where(X => X.Credential != credential))
				{
					SendPacket(packet, client, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
				}
			}
		}

		[RPC]
		public void ClientStateChanged(string credential, RoomClient.ConnectionState state)
		{
			if (IsServer)
			{
				return;
			}

			if (OnClientStateChanged != null)
			{
				OnClientStateChanged(this, credential, state);
			}
		}

		public void SendSwitchToLivePVPTimeout()
		{
			if (IsClient)
			{
				RPCPacket packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
				
				packet.BitStream.Write(new RPC("SwitchToLivePVPTimeout", this));
				
				SendPacket(packet, null, NetworkComponent.PacketType.Reliable, Protocol.AUTO);
				
				// The local room client switches to live PVP timeouts right after telling the
				// server.
				roomClient.EnableLivePVPTimeout(true);
			}
		}
		
		[RPC]
		public void SwitchToLivePVPTimeout(RPCContext context = null)
		{
			if (IsServer && context != null && RoomClient.AllClients.ContainsKey(Convert.ToUInt32(context.Peer, CultureInfo.InvariantCulture)))
			{
				RoomClient client = RoomClient.AllClients[Convert.ToUInt32(context.Peer, CultureInfo.InvariantCulture)];
				if (client != null)
				{
					client.canUseLivePVPPing = true;
					client.SecondsSinceLastPacketReceived = 0;
					//Cause on next update, the server to sent a ping
					client.SecondsSinceLastPacketSent = Scene.RoomServer.LivePVPPingIntervalSec + 1;
				}
			}
		}


		public void SynchronizationLivePVPLog(String message = "")
		{

		}

/* BEGIN Synchronizable information gathering and storing */

		private bool IsSynchronizable(GameObject go)
		{
			// An object is synchronizable as soon as any one of its components is.
			foreach (Component c in go.Components)
			{
				if (IsSynchronizable(c))
					return true;
			}

			return false;
		}

		private bool IsSynchronizable(Component component)
		{
			// An UnsynchronizableComponent on the object vetoes every component on it.
			if (component.GameObject.GetComponent<UnsynchronizableComponent>() != null)
				return false;

			return GetSyncInfo(component.GetType()).Synchronizable;
		}

		private SyncInfo GetSyncInfo(Type componentType)
		{
			SyncInfo syncInfo;
			
			//Get SyncInfo from cache, if few don't exist, create a new one
			if (!componentsSyncInfo.TryGetValue(componentType, out syncInfo))
			{
				syncInfo = GenerateSyncInfoForType(componentType);
				componentsSyncInfo[componentType] = syncInfo;
			}
			
			return syncInfo;
		}

		private SyncInfo GenerateSyncInfoForType(Type componentType)
		{
			var info = new SyncInfo();
			
			info.SyncMembers = GenerateSyncMembers(componentType).ToList();
			info.RPCs = GenerateRPC(componentType).ToList();
			// A type counts when it has Sync members, RPC methods, or the Synchronizable
			// attribute.
			info.Synchronizable = info.SyncMembers.Any() || info.RPCs.Any() || componentType.GetCustomAttributes<SynchronizableAttribute>().Any();
			
			return info;
		}
		
		private class SyncInfo
		{
			public bool Synchronizable { get; set; }
			public List<FieldOrPropertyInfo> SyncMembers { get; set; }
			public List<System.Reflection.MethodInfo> RPCs { get; set; }
		}

		private IEnumerable<System.Reflection.MethodInfo> GenerateRPC(Type type)
		{
			// Instance methods of any visibility count, and the RPC attribute is also found
			// through inherited declarations.
			System.Reflection.BindingFlags bindingFlags = System.Reflection.BindingFlags.Instance
				| System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic
				;

			IEnumerable<System.Reflection.MethodInfo> syncRPCs = type.GetMethods(bindingFlags);
			return syncRPCs.Where(X => (X.GetCustomAttributes(typeof(RPCAttribute), true).FirstOrDefault() as RPCAttribute) != null);

		}

		private IEnumerable<FieldOrPropertyInfo> GenerateSyncMembers(Type type)
		{
			System.Reflection.BindingFlags bindingFlags = System.Reflection.BindingFlags.Instance
				| System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic
				;
			 
			IEnumerable<FieldOrPropertyInfo> syncVariables = type.GetFieldsOrProperties(bindingFlags);
			// The Sync attribute is looked up without inheritance, and the order returned here is
			// the order values travel in snapshots.
			return syncVariables.Where(X => (X.MemberInfo.GetCustomAttributes(typeof(SyncAttribute), false).FirstOrDefault() as SyncAttribute) != null);
		}

		private IEnumerable<FieldOrPropertyInfo> GetSyncMembers(Type componentType)
		{
			return GetSyncInfo(componentType).SyncMembers;
		}

		private IEnumerable<FieldOrPropertyInfo> GetSyncMembers(Component component)
		{
			return GetSyncMembers(component.GetType());
		}

		public System.Reflection.MethodInfo GetRPC(String name, Type componentType)
		{
			// Returns the first method with that name, so a type with two RPC methods sharing a
			// name always resolves to the same one.
			return GetRPCs(componentType).FirstOrDefault(X => X.Name == name);
		}

		private IEnumerable<System.Reflection.MethodInfo> GetRPCs(Type componentType)
		{
			return GetSyncInfo(componentType).RPCs;
		}

		private IEnumerable<System.Reflection.MethodInfo> GetRPCs(Component component)
		{
			return GetRPCs(component.GetType());
		}

/* END Synchronizable information gathering and storing */

		public class InitializationFrame : CommanderComponent.Frame
		{
			public InitializationFrame(CommanderComponent.Frame frame) : base(0)
			{
				// Commands are copied only from frame 0; any other frame gives an empty
				// initialization frame.
				if (frame.FrameId == 0)
				{
					Commands = frame.Commands;
				}
			}

			public InitializationFrame(Scene scene) : base(0)
			{
				// Order matters: AddCommandOnLoad expects the on-load list as the last argument of
				// the first command, and AddCommandOnStart inserts after this first command.
				AddCommand("ExecuteRPCsOnLoad", scene.Synchronization, new List<RPC>());
				AddCommand("SetRandomSeed", scene.Commander, System.Environment.TickCount);
				AddCommand("SetTimeStamp", scene.Commander, System.DateTime.UtcNow);
				AddCommand("SetState", scene.Commander, 1);
			}
			
			public void AddCommandOnStart(String name, Component component, params object[] args)
			{
				//Copy command list, remove the first and append in our custom order
				List<RPC> initializationRPC = Commands.ToList();

				// An empty frame gets nothing added, since index 1 would be out of range.
				if (initializationRPC.Count > 0)
				{
					initializationRPC.Insert(1, new RPC(name, component, args));
				}

				this.Commands = new Queue<RPC>(initializationRPC);
			}

			public void AddCommandOnLoad(String name, Component component, params object[] args)
			{
				/*
				 * Premisses:
				 *  - There is always one Tigger
				 *  - The ExecutorRPC will be there for a while
				 *  - The ExecutorRPC has only one argument that is the RPC list
				 *  - The component and name are not sent on the packet they are hardcoded in c# code
				 */
				
				//Get the RPC list
				(this.Commands.First().Args.Last() as List<RPC>).Add(new RPC(name, component, args));
			}
		}
	}
}
