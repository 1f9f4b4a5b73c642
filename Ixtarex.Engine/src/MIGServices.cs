/*
 * Runs two components that wrap objects in the native engine library. The room server hands
 * packets to that library and gets incoming data back through a static callback that carries only
 * an integer instance id. A static id-to-instance map turns that id back into the managed
 * component. Connecting clients wait in a pending list after AddClient, move into Clients through
 * ConnectClient, and are removed from both when their state becomes Disconnected or Error. Each
 * OnUpdate pumps the native server and then pings and times out idle clients. The friends
 * component uses the same id map, native handle and dispose pattern to report when a friend list
 * is ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Room server component for handling connections to this server implementation should be considered as a sample.
	/// </summary>
	[Component("Network/Room Server")]
	[KeepInHeadlessMode(true)]
	public class RoomServerComponent : Component, IDisposable, INativeReference
	{
		public static Random PVPRandom = new Random();
		/// <summary>
		/// Values are Invalid = -1, SinglePlayerRoom = 0, PVPDuelRoom = 1 and Selectable = 2, and
		/// Battle is a second name for 1, so a native value of 1 compares equal to both PVPDuelRoom
		/// and Battle.
		/// </summary>
		public enum RoomType
		{
			Invalid = -1,
			SinglePlayerRoom = 0,
			PVPDuelRoom,
			/// <summary>
			/// A room whose players are still being matched for a live PvP battle.
			/// </summary>
			Selectable,

			// Name other versions use for the value above: the two-player battle room.
			Battle = PVPDuelRoom,
		}
		/// <summary>
		/// Occurs when a packet is received from a client.
		/// </summary>
		public event PacketReceivedFunction PacketReceived;
		public delegate void PacketReceivedFunction(object sender, NetworkPacket packet, RoomClient client);
		/// <summary>
		/// Occurs when a client connection becomes available.
		/// </summary>
		public event ClientConnectedFunction ClientConnected;
		public delegate void ClientConnectedFunction(object sender, RoomClient client);
		/// <summary>
		/// Occurs when a client gets disconnected.
		/// </summary>
		public event ClientDisconnectedFunction ClientDisconnected;
		public delegate void ClientDisconnectedFunction(object sender, RoomClient client);
		/// <summary>
		/// Occurs when a client times out.
		/// </summary>
		public event ClientTimedOutFunction ClientTimedOut;
		public delegate void ClientTimedOutFunction(object sender, RoomClient client);
		public delegate void OnClientEnteredRoomFunction(int instance, uint clientId, string credential);
		/// <summary>
		/// Static across all room servers, so ids only grow and are never reused within a process;
		/// the map lets the static native callback find its instance from the id alone.
		/// </summary>
		private static int nextInstanceId = 0;
		private int instanceId;
		private static Dictionary<int, RoomServerComponent> instancesIdMap = new Dictionary<int, RoomServerComponent>();
		/// <summary>
		/// Handle to the native room server, set once by ConstructNative and zeroed by CloseHandle;
		/// every native call passes it back as the first argument.
		/// </summary>
		[DoNotSerialize]
		private IntPtr self;
		private bool disposed;
		/// <summary>
		/// Gets or sets the clients.
		/// </summary>
		/// <value>The clients.</value>
		[DoNotSerialize]
		[PassCheckSum]
		public Dictionary<uint, RoomClient> Clients { get; private set; }
		/// <summary>
		/// True until the first OnUpdate has finished, so the server-tracking flag is set at most
		/// once.
		/// </summary>
		[DoNotSerialize]
		[PassCheckSum]
		bool FirstPass{ get; set;}
		/// <summary>
		/// Clients registered through AddClient but not yet moved into Clients; incoming data is
		/// still delivered to them.
		/// </summary>
		List<RoomClient> pendingClients = new List<RoomClient>();
		/// <summary>
		/// Gets or sets the ping interval in seconds for a room server.
		/// </summary>
		/// <value>The ping interval in sec.</value>
		public int PingIntervalSec { get; set; }
		/// <summary>
		/// Gets or sets the time in seconds after which a client is timed out .
		/// </summary>
		/// <value>The timeout in sec.</value>
		public int TimeoutSec { get; set; }
		/// <summary>
		/// Gets or sets the live PVP ping interval in seconds for a room server.
		/// </summary>
		/// <value>The ping interval in sec.</value>
		public int LivePVPPingIntervalSec { get; set; }
		/// <summary>
		/// Gets or sets the time in seconds after which a live PVP client is timed out .
		/// </summary>
		/// <value>The timeout in sec.</value>
		public int LivePVPTimeoutSec { get; set; }
		
		/// <summary>
		/// Id assignment and the Clients dictionary come before native construction so that a
		/// callback for this instance can already find the component and look up its clients.
		/// </summary>
		public RoomServerComponent ()
		{
			PingIntervalSec = 10;
			TimeoutSec = 60;
			LivePVPPingIntervalSec = 10;
			LivePVPTimeoutSec = 60;
			
			Clients = new Dictionary<uint, RoomClient> ();
			
			instanceId = AssignInstanceId (this);
			
			ConstructNative (instanceId, OnDataReceivedDelegate);
			
			Disposing += RoomServerComponent_Disposing;
			FirstPass = true;
		}
		
		void RoomServerComponent_Disposing ()
		{
			UnassignInstanceId (instanceId);
		}
		
		/// <summary>
		/// Handles the OnUpdate
		/// </summary>
		public override void OnUpdate ()
		{
			base.OnUpdate ();
			// The native server is pumped before the timeout check, so packets received in this
			// frame reset SecondsSinceLastPacketReceived before it is compared.
			UpdateServer ();
			UpdateTimeout ();
			// FirstPass is cleared after the first update whether or not the scene is a server, so
			// a scene that becomes a server later does not set the flag.
			if (FirstPass && Scene.IsServer())
				HttpTrackingRequestManager.SetIsServer(true);
			FirstPass = false;
		}
		
		/// <summary>
		/// Updates the timeout.
		/// </summary>
		void UpdateTimeout ()
		{
			// Iterates over a copy, since timeout handlers and CloseConnection may change the
			// client state and so remove entries from Clients while the loop runs.
			foreach (RoomClient rc in Clients.Values.ToArray()) {
				// The room type is read from the native object for every client; only PVPDuelRoom
				// rooms use the live PvP limits and close timed-out connections here.
				if (RoomType.PVPDuelRoom == RoomCurrentType)
				{
					// The client's own PingIntervalSec and TimeoutSec act only as on/off switches
					// (zero or negative disables both checks); the limits compared below are the
					// server's values.
					if ((RoomClient.ConnectionState.Connected == rc.State) && (0 < rc.PingIntervalSec) && (0 < rc.TimeoutSec))
					{
						// A live PvP client is pinged when either limit is passed, so the smaller
						// one wins; with LivePVPPingIntervalSec = 3 and PingIntervalSec = 10, a
						// ping goes out once more than 3 seconds have passed since the last send.
						if ((rc.canUseLivePVPPing && (rc.SecondsSinceLastPacketSent > LivePVPPingIntervalSec)) || (rc.SecondsSinceLastPacketSent > PingIntervalSec))
						{
							SendPacket(NetworkPacket.CreatePacket(Scene, NetworkPacketType.Ping), rc);
						}
		
						// The same either-limit rule applies to the timeout: with
						// LivePVPTimeoutSec = 20 and TimeoutSec = 60, a live PvP client times out
						// after more than 20 silent seconds.
						if ((rc.canUseLivePVPPing && (rc.SecondsSinceLastPacketReceived > LivePVPTimeoutSec)) || (rc.SecondsSinceLastPacketReceived > TimeoutSec))
						{
							if (ClientTimedOut != null)
							{
								ClientTimedOut(this, rc);
							}
							CloseConnection(rc);
							// Resetting the counter stops the timeout from firing again on the
							// next update while the close is still in progress.
							rc.SecondsSinceLastPacketReceived = 0;
						}
					}
				}
				else
				{
					if ((RoomClient.ConnectionState.Connected == rc.State) && (0 < rc.PingIntervalSec) && (0 < rc.TimeoutSec))
					{
						if (rc.SecondsSinceLastPacketSent > PingIntervalSec)
						{
							SendPacket(NetworkPacket.CreatePacket(Scene, NetworkPacketType.Ping), rc);
						}

						// Outside PvP duel rooms a timed-out client is not closed here;
						// ClientTimedOut is raised and the counter reset, so it fires again only
						// after another full TimeoutSec of silence.
						if (rc.SecondsSinceLastPacketReceived > TimeoutSec)
						{
							if (ClientTimedOut != null)
							{
								ClientTimedOut(this, rc);
							}
							rc.SecondsSinceLastPacketReceived = 0;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Unassigning also shuts the native server down; a later Dispose finds the id already gone
		/// and does nothing more to the map.
		/// </summary>
		public override void OnStop ()
		{
			UnassignInstanceId (instanceId);
			Scene.LoadedScene -= Scene_LoadedScene;
		}

		public override void OnStart ()
		{
			base.OnStart ();
			Scene.LoadedScene += Scene_LoadedScene;
		}
		
		/// <summary>
		/// After a scene load, every connected client's send counter restarts, so the next ping
		/// waits a full interval.
		/// </summary>
		void Scene_LoadedScene (object sender, EventArgs e)
		{
			Clients.Values.ForEach(x => x.SecondsSinceLastPacketSent = 0);
		}

		/// <summary>
		/// Gets the client by credential.
		/// </summary>
		/// <returns>The client.</returns>
		/// <param name="credential">Credential.</param>
		public RoomClient GetClient(string credential) {
			// Linear scan over all connected clients, returning the first match in dictionary
			// order, or null when none has that credential.
			if (Clients.Where (C => C.Value.Credential.CompareTo(credential) == 0).Any())
				return Clients.Where(C => C.Value.Credential.CompareTo(credential) == 0).First().Value;
			else
				return null;
		}
		
		/// <summary>
		/// Gets the client by user id
		/// </summary>
		/// <returns>The client.</returns>
		/// <param name="udpPeedId">Peer id.</param>
		public RoomClient GetClient(int udpPeedId) {
			// Matches on the peer id, not on the dictionary key (ClientId); returns null when no
			// connected client matches.
			if (Clients.Where (C => C.Value.PeerId == udpPeedId).Any())
				return Clients.Where(C => C.Value.PeerId == udpPeedId).First().Value;
			else
				return null;
		}
		
		/// <summary>
		/// With consume false the client stays pending, so a later call with the same credential
		/// finds it again; moving it into Clients is a separate ConnectClient call.
		/// </summary>
		public RoomClient GetPendingClient(string credential, bool consume = true)
		{
			var client = pendingClients.FirstOrDefault(C => C.Credential.CompareTo(credential) == 0);
			if (null != client)
			{
				if (consume)
				{
					pendingClients.Remove(client);
				}
			}
					
			return client;			
		}
		
		
		public int GetPendingCount()
		{
			return pendingClients.Count;			
		}
		
		/// <summary>
		/// Closes the connection with the provided credential..
		/// </summary>
		/// <param name="credential">Credential.</param>
		public void CloseConnection(string credential) {
			CloseConnection(GetClient(credential));
		}
		
		/// <summary>
		/// Closes the connection with the provided RoomClient.
		/// </summary>
		/// <param name="client">RoomClient.</param>
		public void CloseConnection(RoomClient client) {
			if (client != null) {
				CloseConnection(((INativeReference)client).Self);
			}
		}
		
		/// <summary>
		/// Registers the client with the native server, gives it the server's current ping and
		/// timeout settings, and places it in the pending list until ConnectClient is called.
		/// </summary>
		public void AddClient(RoomClient client)
		{
			client.StateWillChange += client_StateChanged;
			AddClient_private(((INativeReference)client).Self);
			client.TimeoutSec = TimeoutSec;
			client.PingIntervalSec = PingIntervalSec;
			pendingClients.Add(client);
		}

		/// <summary>
		/// Keyed by ClientId, so connecting a second client with the same id replaces the first
		/// without raising a disconnect for it.
		/// </summary>
		public void ConnectClient(RoomClient client, bool raiseEvent = true)
		{
			Clients[client.ClientId] = client;
			if (ClientConnected != null)
			{
				if (raiseEvent)
					ClientConnected(this, client);
			}
		}

		/// <summary>
		/// Hooked to StateWillChange in AddClient; Connected needs no action, because the move into
		/// Clients is done through ConnectClient.
		/// </summary>
		void client_StateChanged (object sender, RoomClient.ConnectionState state)
		{
			RoomClient client = (RoomClient)sender;
			switch (state) {
			case RoomClient.ConnectionState.Connected:
				break;
			case RoomClient.ConnectionState.Disconnected:
			case RoomClient.ConnectionState.Error:
				// Handlers run before removal, so they can still find the client through
				// GetClient.
				if (ClientDisconnected != null) {
					ClientDisconnected (this, client);
				}
				if (Clients.ContainsKey (client.ClientId)) {
					RemoveClient_private (((INativeReference)client).Self);
					Clients.Remove (client.ClientId);
				}
				// Checked separately because a client can be pending, connected, or both when it
				// was read with consume set to false.
				if (pendingClients.Contains (client)) {
					RemoveClient_private (((INativeReference)client).Self);
					pendingClients.Remove (client);
				}
				// Unhooking ends tracking for this client; re-adding it needs another AddClient.
				client.StateWillChange -= client_StateChanged;
				break;
			}
		}
		
		/// <summary>
		/// Sends a network packet to the specified client. If client is null send the packet to all clients.
		/// </summary>
		/// <param name="packet">Network packet.</param>
		/// <param name="client">Client.</param>
		public bool SendPacket(NetworkPacket packet, RoomClient client) {
			// The packet is packed once into a byte array, which is pinned so the garbage
			// collector cannot move it while native code reads the pointer.
			byte[] dataBuffer = packet.BitStream.Pack();
			
			// Pin the buffer in memory and retrieve a pointer to it
			GCHandle dataBufferHandle
				= GCHandle.Alloc(dataBuffer, GCHandleType.Pinned);
			IntPtr dataBufferPointer
				= dataBufferHandle.AddrOfPinnedObject();
			
			if (client != null)
			{
				client.SecondsSinceLastPacketSent = 0;
			}
			else
			{
				// A broadcast resets the send counter of every connected client, but not of
				// pending ones.
				Clients.Values.ForEach(x => x.SecondsSinceLastPacketSent = 0);
			}
			
			// IntPtr.Zero as the client handle tells the native side to send to all clients.
			var success = SendPacket(client != null ? ((INativeReference)client).Self : IntPtr.Zero, dataBufferPointer, dataBuffer.Length);
			
			// Free the previously pinned memory
			dataBufferHandle.Free();
			return success;
		}
		
		void OnDataReceived (RoomClient client, byte[] data)
		{
			if (client != null && data != null) {
				// The bytes are read with the scene's serializers before subscribers see the
				// packet.
				var packet = NetworkPacket.CreatePacket(new BitStream(data, Scene.SceneSerializers));
				if (PacketReceived != null) {
					PacketReceived(this, packet, client);
				}
			}
		}
		
		#region statics
		/// <summary>
		/// Stores the component before returning its id; for example, the first server gets 0 and
		/// the next gets 1.
		/// </summary>
		static int AssignInstanceId (RoomServerComponent roomServerComponent)
		{
			int assignedInstanceId = nextInstanceId;
			instancesIdMap [assignedInstanceId] = roomServerComponent;
			nextInstanceId++;
			return assignedInstanceId;
		}

		/// <summary>
		/// Safe to call twice, from OnStop and from the Disposing handler; only the first call
		/// shuts the native server down.
		/// </summary>
		static void UnassignInstanceId (int instanceId)
		{
			if (instancesIdMap.ContainsKey(instanceId))
			{
				//Ensure to cleanup memory before removing instance
				instancesIdMap [instanceId].Shutdown();
				instancesIdMap.Remove (instanceId);
			}
		}

		public delegate void OnDataReceivedFunction (int instance, uint clientId, IntPtr data, int dataLength);
		
		/// <summary>
		/// Kept in a static field so the delegate given to native code stays reachable and is not
		/// collected while the native object can still call it.
		/// </summary>
		static OnDataReceivedFunction OnDataReceivedDelegate = new OnDataReceivedFunction (OnDataReceived);
		
		/// <summary>
		/// The attribute marks this static method as a native callback for ahead-of-time compiled
		/// platforms, which is why routing goes through the instance id.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback(typeof(OnDataReceivedFunction))]
		static void OnDataReceived (int instance, uint clientId, IntPtr data, int dataLength)
		{
			// Copies the native buffer into managed memory, since the pointer is only used during
			// this call.
			var arr = new byte[dataLength];
			System.Runtime.InteropServices.Marshal.Copy(data, arr, 0, dataLength);
			RoomClient client;
			// Connected clients are searched first, then pending ones; data for a client id found
			// in neither list is dropped.
			if (instancesIdMap[instance].Clients.ContainsKey(clientId))
				client = instancesIdMap[instance].Clients[clientId];
			else
				client = instancesIdMap[instance].pendingClients.FirstOrDefault(X => X.ClientId == clientId);
			if (client != null)
			{
				// Any received data counts as activity and restarts the timeout before the packet
				// event is raised.
				client.SecondsSinceLastPacketReceived = 0;
				instancesIdMap[instance].OnDataReceived(client, arr);
			}
		}
		#endregion

		#region native
		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		protected event Action Disposing;

		protected void InitSelf (IntPtr _self)
		{
			self = _self;
		}

		/// <summary>
		/// Zeroing the handle makes the native destructor run at most once, even if CloseHandle is
		/// reached again.
		/// </summary>
		void CloseHandle ()
		{
			if (self != IntPtr.Zero)
			{
				RoomServerComponent_Destruct (self);
				self = IntPtr.Zero;
			}
		}

		/// <summary>
		/// An explicit dispose raises Disposing for managed cleanup; the finalizer path below only
		/// frees the native object.
		/// </summary>
		void IDisposable.Dispose ()
		{
			Dispose2 (true);
			GC.SuppressFinalize (this);
		}

		public void Dispose ()
		{
			((IDisposable)this).Dispose ();
		}

		/// <summary>
		/// The disposed flag makes repeated Dispose calls, and a finalizer after Dispose, do
		/// nothing.
		/// </summary>
		protected virtual void Dispose2 (bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					var handler = Disposing;
					if (handler != null)
						handler ();
				}
				CloseHandle ();
				disposed = true;
			}
		}

		~RoomServerComponent ()
		{
			Dispose2 (false);
		}

		/// <summary>
		/// Virtual so a subclass can create the native object in another way; it must still call
		/// InitSelf with the handle.
		/// </summary>
		protected virtual void ConstructNative (int instance, OnDataReceivedFunction onDataReceived)
		{
			InitSelf (RoomServerComponent_Construct (instance, onDataReceived));
		}

		public void UpdateServer ()
		{
			RoomServerComponent_UpdateServer (((INativeReference)this).Self);
		}

		public void Shutdown ()
		{
			RoomServerComponent_Shutdown (((INativeReference)this).Self);
		}

		public bool CloseConnection (IntPtr client)
		{
			return RoomServerComponent_CloseConnection (((INativeReference)this).Self, client);
		}

		public bool SendPacket (IntPtr client, IntPtr data, int dataLength)
		{
			return RoomServerComponent_SendPacket (((INativeReference)this).Self, client, data, dataLength);
		}

		protected bool AddClient_private (IntPtr client)
		{
			return RoomServerComponent_AddClient_private (((INativeReference)this).Self, client);
		}

		protected bool RemoveClient_private (IntPtr client)
		{
			return RoomServerComponent_RemoveClient_private (((INativeReference)this).Self, client);
		}

		[PassCheckSum]
		public RoomType RoomCurrentType
		{
			// Room type lives only in the native object, so each read and write crosses into
			// native code.
			get { return RoomServerComponent_GetRoomCurrentType (((INativeReference)this).Self); }
			set { RoomServerComponent_SetRoomCurrentType (((INativeReference)this).Self, value); }
		}

		[PassCheckSum]
		public string ServerKey
		{
			// Builds a new managed string from the ANSI text at the native pointer on every read.
			get { return Marshal.PtrToStringAnsi (RoomServerComponent_GetServerKey (((INativeReference)this).Self)); }
		}
		#endregion
		
		#region imports
		/// <summary>
		/// All imports take the native handle first and use the C calling convention; the bool
		/// results are marshalled as single bytes.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomServerComponent_Destruct (IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr RoomServerComponent_Construct (int instance, OnDataReceivedFunction onDataReceived);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomServerComponent_UpdateServer (IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomServerComponent_Shutdown (IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool RoomServerComponent_CloseConnection (IntPtr self, IntPtr client);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr RoomServerComponent_GetServerKey (IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool RoomServerComponent_SendPacket(IntPtr self, IntPtr client, IntPtr data, int dataLength);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool RoomServerComponent_AddClient_private(IntPtr self, IntPtr client);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool RoomServerComponent_RemoveClient_private(IntPtr self, IntPtr client);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern RoomType RoomServerComponent_GetRoomCurrentType (IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomServerComponent_SetRoomCurrentType (IntPtr self, RoomType type);
		#endregion
	}
	
	/// <summary>
	/// Friends component
	/// This component is used for creating the facebook game request popup and getting a list of friends
	/// </summary>
	public class FriendsComponent : Component, IDisposable, INativeReference
	{
		/// <summary>
		/// A separate id counter and map from the room server's, so ids of the two component types
		/// can overlap without clashing.
		/// </summary>
		private static int nextInstanceId = 0;
		private int instanceId;
		private static Dictionary<int, FriendsComponent> instancesIdMap = new Dictionary<int, FriendsComponent>();
		[DoNotSerialize]
		private IntPtr self;
		private bool disposed;
		
		public delegate void OnFriendListReady(int instance);
		/// <summary>
		/// Kept static so the delegate stays alive for as long as the native friends object may
		/// call it.
		/// </summary>
		static OnFriendListReady OnFriendListReadyDelegate = new OnFriendListReady(FriendListReadyStatic);
		public delegate void OnFriendListReadyInstance();
		public event OnFriendListReadyInstance OnFriendListReadyEvent;
		
		#region Statics
		static int AssignInstanceId (FriendsComponent friendsComponent)
		{
			int assignedInstanceId = nextInstanceId;
			instancesIdMap [assignedInstanceId] = friendsComponent;
			nextInstanceId++;
			return assignedInstanceId;
		}

		/// <summary>
		/// Unlike the room server, only removes the map entry; the native object is freed by
		/// CloseHandle during dispose.
		/// </summary>
		static void UnassignInstanceId (int instanceId)
		{
			instancesIdMap.Remove(instanceId);
		}
		
		/// <summary>
		/// Native code reports only the instance id; ids no longer in the map, such as after
		/// dispose, are ignored.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback(typeof(FriendsComponent.OnFriendListReady))]
		static void FriendListReadyStatic(int instance)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				FriendsComponent friendsComponent = instancesIdMap[instance];
				friendsComponent.FriendListReady();
			}
		}
		#endregion

		private void FriendListReady()
		{
			if (this.OnFriendListReadyEvent != null)
				OnFriendListReadyEvent();
		}

		/// <summary>
		/// The id is registered before the native object exists, so an early ready callback can
		/// already find this component.
		/// </summary>
		public FriendsComponent()
		{
			instanceId = AssignInstanceId(this);
			ConstructNative (instanceId, OnFriendListReadyDelegate);
			Disposing += FriendsComponent_Disposing;
		}

		private void FriendsComponent_Disposing ()
		{
			UnassignInstanceId (instanceId);
		}

#region native
		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		protected event Action Disposing;

		protected void InitSelf (IntPtr _self)
		{
			self = _self;
		}

		void CloseHandle ()
		{
			if (self != IntPtr.Zero)
			{
				FriendsComponent_Destruct (self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose ()
		{
			Dispose2 (true);
			GC.SuppressFinalize (this);
		}

		public void Dispose ()
		{
			((IDisposable)this).Dispose ();
		}

		protected virtual void Dispose2 (bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					var handler = Disposing;
					if (handler != null)
						handler ();
				}
				CloseHandle ();
				disposed = true;
			}
		}

		~FriendsComponent ()
		{
			Dispose2 (false);
		}

		protected virtual void ConstructNative (int instance, OnFriendListReady onFriendListReady)
		{
			InitSelf (FriendsComponent_Construct (instance, onFriendListReady));
		}

		public void SendFacebookGameRequest ()
		{
			FriendsComponent_SendFacebookGameRequest (((INativeReference)this).Self);
		}

		/// <summary>
		/// The credential string goes through default P/Invoke string marshalling, and the answer
		/// comes from the native friend list.
		/// </summary>
		public bool IsFriend (string credential)
		{
			return FriendsComponent_IsFriend (((INativeReference)this).Self, credential);
		}
#endregion
		
#region imports
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void FriendsComponent_Destruct (IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr FriendsComponent_Construct (int instance, OnFriendListReady onFriendListReady);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void FriendsComponent_SendFacebookGameRequest (IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool FriendsComponent_IsFriend(IntPtr self, string credential);
#endregion
	}
}
