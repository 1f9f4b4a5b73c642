using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ixtarex.Logs;
using Ixtarex.Util;
using MonoTouch;

namespace Ixtarex.Engine
{
    [Component("Network/Network", true)]
	[KeepInHeadlessMode(true)]
    public partial class NetworkComponent : Component
    {
        /// <summary>
        /// Server error codes.
        /// </summary>
        public enum ErrorCode
        {
			/// <summary>
			/// Indicates operation success.
			/// </summary>
            Success = 0,
			/// <summary>
			/// The client received an invalid frame containing a fatal error.
			/// </summary>
            InvalidFrame,
			/// <summary>
			/// The client received an invalid command.
			/// </summary>
            InvalidCommand
        }

        /// <summary>
        /// The client or server state.
        /// </summary>
        public enum StateType
        {
			/// <summary>
			/// No connection has been done.
			/// </summary>
			NotStarted,
			/// <summary>
			/// Server has started.
			/// </summary>
            Server,
			/// <summary>
			/// Client is connecting to a server.
			/// </summary>
            ClientConnecting,
			/// <summary>
			/// Client is connected to a server.
			/// </summary>
            ClientConnected,
			/// <summary>
			/// Server encountered an error.
			/// </summary>
            ServerError
        }

        /// <summary>
        /// Peers IDs.
        /// </summary>
        public enum PeerId
        {
			/// <summary>
			/// The server peer ID;
			/// </summary>
            Server = 0,
			/// <summary>
			/// All peers ID;
			/// </summary>
            All = -1
        }

        /// <summary>
        /// Type of network transmission.
        /// </summary>
        public enum PacketType
        {
            /// <summary>
            /// Reliable is the default transmission for SendPacket; the value is passed unchanged
            /// to the native send call, so these numbers must match what the native side expects.
            /// </summary>
            Reliable = 0,
            Unreliable = 1,

            // Name other versions use for the value above: commands go reliably.
            Command = Reliable
        };

        public event EventHandler ConnectedToServer;
        public event EventHandler FailedToConnect;
        public event EventHandler DisconnectedFromServer;
        public event EventHandler ServerStarted;
        public event EventHandler ServerStopped;
        public event ItemEventHandler<int> ClientConnected;
        public event ItemEventHandler<int> ClientDisconnected;
        public delegate void PacketReceivedFunction(object sender, int peer, NetworkPacket packet);
        public event PacketReceivedFunction PacketReceived;
        public delegate void ServerErrorTriggered(ErrorCode errorCode, RoomServerComponent server, RoomClientComponent client);
        public event ServerErrorTriggered OnServerErrorTriggered;
        /// <summary>
        /// Key into instancesIdMap; the native side gets this integer instead of an object
        /// reference and passes it back in every callback.
        /// </summary>
        private int instanceId;
        /// <summary>
        /// Only ever incremented, so an id is never reused while the process runs, even after its
        /// instance is unassigned.
        /// </summary>
        private static int nextInstanceId = 0;
		private static Dictionary<int, NetworkComponent> instancesIdMap = new Dictionary<int, NetworkComponent>();
		/// <summary>
		/// The delegates are held in static fields so they stay reachable for as long as native
		/// code may call them; a delegate that was only a local could be collected while native
		/// code still holds its pointer.
		/// </summary>
		private static OnConnectionFunction OnConnectedDelegate = OnConnected;
		private static OnConnectionFunction OnDisconnectedDelegate = OnDisconnected;
		private static OnPacketReceivedFunction OnPacketReceivedDelegate = OnPacketReceived;

        /// <summary>
        /// Gets the network state.
        /// </summary>
        public StateType State { get; private set; }

        /// <summary>
        /// Indicates whether the local host is a client and is connecting to a server or is connected to a server.
        /// </summary>
        public bool IsClient
        {
            get
            {
                // True while connecting as well as once connected, so this is not the same as
                // IsConnected.
                return this.State == StateType.ClientConnecting || this.State == StateType.ClientConnected;
            }
        }

        /// <summary>
        /// Indicates whether the local host is a server.
        /// </summary>
        public bool IsServer
        {
            get
            {
                // A server that has hit an error still counts as a server, so ServerError can be
                // triggered again and IsServer stays true.
                return this.State == StateType.Server || this.State == StateType.ServerError;
            }
        }

        /// <summary>
        /// Indicates whether the local host is a client and is connected to an actual server or is a server. 
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // ServerError is excluded, so a server in error reads as not connected even though
                // IsServer is true.
                return this.State == StateType.Server || this.State == StateType.ClientConnected;
            }
        }

        /// <summary>
        /// Constructs the <cref see="NetworkComponent"/> class.
        /// </summary>
        public NetworkComponent()
            : base()
        {
            // The id must be registered before ConstructNative, because the native side may call
            // back with it and the static callbacks look it up in instancesIdMap.
            instanceId = AssignInstanceId(this);
			ConstructNative (instanceId, OnConnectedDelegate, OnDisconnectedDelegate, OnPacketReceivedDelegate);
            // Removes the map entry on dispose, so the static dictionary does not keep a disposed
            // component alive.
            this.Disposing += NetworkComponent_Disposing;
        }

		/// <summary>
		/// Start this component. Overridable member.
		/// </summary>
        public override void OnStart()
        {
            base.OnStart();
        }

        /// <summary>
        /// Called when the component is releasing itself.
        /// </summary>
        private void NetworkComponent_Disposing()
        {
            UnassignInstanceId(instanceId);
        }

		/// <summary>
		/// Update this component.
		/// </summary>
        public override void OnUpdate()
        {
            UpdateNetwork();
        }	

		/// <summary>
		/// Starts a server connection.
		/// </summary>
		/// <param name="connections">The number of connections to allow.</param>
		/// <param name="listenPort">The port to listen to.</param>
		/// <returns><c>True</c> if the server started successfully.</returns>
		public bool StartServer (int connections, int listenPort) 
		{
			var ret = StartServer_private(connections, listenPort);
			if (ret) 
			{
				// State only changes on success; if the native start fails it stays as it was and
				// ServerStarted is not raised.
				State = StateType.Server;

                if (ServerStarted != null)
                {
					ServerStarted(this, EventArgs.Empty);
                }
			}
			return ret;
		}	

		/// <summary>
		/// Starts a client connection and tries to connect to the indicated IP and port.
		/// </summary>
		/// <param name="ip">IP.</param>
		/// <param name="port">Port.</param>
		/// <returns><c>True</c> if the process started successfully.</returns>
		public bool StartClient (string ip, int port) 
		{
			var ret = StartClient_private (ip, port);
			if (ret) 
			{
				// Only reaches ClientConnected later, when OnConnected arrives; no event is raised
				// here.
				State = StateType.ClientConnecting;
			}
			return ret;
		}

        /// <summary>
        /// Triggers a server error.
        /// </summary>
        /// <param name="errCode">Error code.</param>
        public void ServerError(ErrorCode errCode)
        {
            // Does nothing on a client or an unstarted host.
            if (!this.IsServer)
            {
                return;
            }

            // State is set before the notification, so OnPacketReceived drops incoming packets
            // from this point on.
            this.State = StateType.ServerError;
            this.Scene.RoomServer.Enabled = false;
            this.Scene.RoomClient.Enabled = false;
            FatalErrorToClient(errCode);
            if (this.OnServerErrorTriggered != null)
            {
                this.OnServerErrorTriggered(errCode, this.Scene.RoomServer, this.Scene.RoomClient);
            }
        }

        /// <summary>
        /// Notifies a client that the server had a fatal error.
        /// </summary>
        /// <returns><c>True</c> if the RPC executed successfully.</returns>
        /// <param name="errorCode">Error code.</param>
        [RPC]
        public bool FatalErrorToClient(ErrorCode errorCode)
        {
            // If the RPC call returns false, this returns before RoomClient.Disconnect, so the
            // local room client stays connected.
            if (!this.RPC("FatalErrorToClient", errorCode))
            {
                return false;
            }

            this.Scene.RoomClient.Disconnect(false);

            return true;
        }
	
		/// <summary>
		/// Instance handler reached through the static native callback; what a connect means
		/// depends on State.
		/// </summary>
		private void OnConnected(int peer) 
		{
            // For a connecting client the peer argument is not used; only the state change
            // matters.
            if (this.State == StateType.ClientConnecting)
            {
                this.State = StateType.ClientConnected;
                if (this.ConnectedToServer != null)
                {
					this.ConnectedToServer(this, EventArgs.Empty);
                }
            }
            else if (this.State == StateType.Server)
            {
                if (this.ClientConnected != null)
                {
                    this.ClientConnected(this, new ItemEventArgs<int>(peer));
                }
            }
		}

		/// <summary>
		/// What a disconnect means depends on State: a failed connect, a lost server, or a client
		/// leaving a server.
		/// </summary>
		private void OnDisconnected(int peer) 
		{
            if (this.State == StateType.ClientConnecting)
            {
                this.State = StateType.NotStarted;
                if (this.FailedToConnect != null)
                {
					this.FailedToConnect(this, EventArgs.Empty);
                }
            }
            else if (this.State == StateType.ClientConnected)
            {
                this.State = StateType.NotStarted;
                if (this.DisconnectedFromServer != null)
                {
					this.DisconnectedFromServer(this, EventArgs.Empty);
                }
            }
            else if (this.State == StateType.Server)
            {
                if (this.ClientDisconnected != null)
                {
                    this.ClientDisconnected(this, new ItemEventArgs<int>(peer));
                }
            }

            // Runs after the state change above, so a client that lost its server is already
            // NotStarted; ServerStopped is raised only when State is still Server.
            if (this.ConnectedPeers == 0 && this.ShutdownAfterDisconnect)
            {
                if (this.State == StateType.Server && this.ServerStopped != null)
                {
                    this.ServerStopped(this, EventArgs.Empty);
                }
                Shutdown();
            }
		}

		private void OnPacketReceived(int peer, byte[] data) 
		{
            // Null data and packets arriving while the server is in error are dropped without any
            // event.
            if (data != null && this.State != StateType.ServerError)
            {
                // CreatePacket returns null for an unknown type id, so handlers can be passed a
                // null packet.
                var packet = NetworkPacket.CreatePacket(new BitStream(data, this.Scene.SceneSerializers));
                if (this.PacketReceived != null)
                {
					this.PacketReceived(this, peer, packet);
                }
            }
		}		

        /// <summary>
        /// Sends a network packet.
        /// </summary>
        /// <returns><c>True</c> if the data is successfully sent.</returns>
        /// <param name="packet">The packet to send.</param>
        /// <param name="peerId">Destination peer.</param>
        /// <param name="type">Type of network transmission.</param>
        public bool SendPacket(NetworkPacket packet, int peerId = (int) PeerId.All, PacketType type = PacketType.Reliable)
        {
            byte[] data = packet.BitStream.Pack();
            // The array is pinned so the GC cannot move it while native code reads through ptr.
            GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr ptr = gch.AddrOfPinnedObject();
			bool res = SendPacket (ptr, data.Length, peerId, type);
            // If the native send throws, Free is skipped and the array stays pinned.
            gch.Free();
            return res;
        }

        private static int AssignInstanceId(NetworkComponent networkComponent)
        {
            var ret = nextInstanceId;
            // Uses the indexer rather than Add, so an existing key would be overwritten instead of
            // throwing.
            instancesIdMap[ret] = networkComponent;
            nextInstanceId++;
            return ret;
        }

        private static void UnassignInstanceId(int instanceId)
        {
            instancesIdMap.Remove(instanceId);
        }

        [MonoPInvokeCallback(typeof(OnConnectionFunction))]
		private static void OnConnected(int instance, int peer) 
		{
            // Throws KeyNotFoundException if a callback arrives for an id that has already been
            // unassigned.
            instancesIdMap[instance].OnConnected(peer);
		}

        [MonoPInvokeCallback(typeof(OnConnectionFunction))]
		private static void OnDisconnected(int instance, int peer) 
		{
            instancesIdMap[instance].OnDisconnected(peer);
		}

        [MonoPInvokeCallback(typeof(OnPacketReceivedFunction))]
		private static void OnPacketReceived(int instance, int peer, IntPtr data, int dataLength) 
		{
            // The native buffer is copied into a managed array so it can be used after the
            // callback returns.
            byte[] dataArray = new byte[dataLength];
            Marshal.Copy(data, dataArray, 0, dataLength);
            instancesIdMap[instance].OnPacketReceived(peer, dataArray);
		}
    }
}
