using System;
using System.Collections.Generic;
using JsonFx.Json;
using System.Runtime.InteropServices;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System.Linq;


namespace Ixtarex.Engine
{
    /// <summary>
    /// Server manager.
    /// </summary>
	public class ServerManager
	{
		private struct ClientData { 
			public string Credential, Slot; 
			public ClientData(string credential, string slot) { Credential = credential; Slot = slot; }
		};

		public class Room {
			public string Slot;
			public Scene Scene;
			public Room(string slot, Scene scene) { Slot = slot; Scene = scene; }
		};
		private static List<Room> rooms = new List<Room>();
		
		#region OnConnectionClosed
		
		public delegate void OnConnectionClosedFunction();
		
	    static OnConnectionClosedFunction OnConnectionClosedDelegate = new OnConnectionClosedFunction(OnConnectionClosed);
		
		/// <summary>
		/// Raises the connection closed event.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback(typeof(OnConnectionClosedFunction))]
		static void OnConnectionClosed()
		{
			private_Shutdown();
			MainLoop.Stop();
		}
#endregion // OnConnectionClosed

#region OnClientConnected

		public delegate void OnClientConnectedFunction(string clientData, int socket);
		
        static OnClientConnectedFunction OnClientConnectedDelegate = new OnClientConnectedFunction(OnClientConnected);

		/// <summary>
		/// Raises the client connected event.
		/// </summary>
		/// <param name="clientData">Client data.</param>
		/// <param name="socket">Socket.</param>
		[MonoTouch.MonoPInvokeCallback(typeof(OnClientConnectedFunction))]
		static void OnClientConnected(string clientData, int socket)
        {
			ClientData data = ExtractClientData(clientData);

			RoomClient.ConnectionState state = LocalServer ? RoomClient.ConnectionState.Connected : RoomClient.ConnectionState.Connecting;

			Scene scene = null;

			// any open rooms match this client's slot? use their scene
			if (rooms.Any(r => r.Slot.CompareTo(data.Slot) == 0)) {
				scene = rooms.Where(r => r.Slot.CompareTo(data.Slot) == 0).First().Scene;
			}
			// otherwise create a scene and new room for this client
			else {
				scene = new Scene(true, true, true);
				rooms.Add(new Room(data.Slot, scene));
			}
			
			// see if we have any existing RoomClient with matching Credential (ignore case)
			RoomClient client = null;
			bool pvpServer = false;
			// When running as a local PVP server on Windows, existing clients are not reused
			if (System.Environment.OSVersion.Platform == System.PlatformID.Win32Windows
			    || System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
			{
				if (GameApplication.Instance.Args.LocalPVPServer)
				{
					pvpServer = true;
				}
			}
			// normal case, see if we have already have a client with the credential we've got
			if (RoomClient.AllClients.Any( x => x.Value.Credential.Equals(data.Credential, StringComparison.OrdinalIgnoreCase)) && !pvpServer)
			{
				var match = RoomClient.AllClients.Where( x => x.Value.Credential.Equals(data.Credential, StringComparison.OrdinalIgnoreCase)).First();
				client = match.Value;
			}
			// we had a connection, and it was lost and closed and now it's reconnecting, the credential will be empty
			// since Matchmaker generates a new ClientID when a client gets disconnected.
			// In this case, pick the first (and hopefully only) RoomClient in the list
			if (clientData == "" && RoomClient.AllClients.Count != 0 && !pvpServer)
			{
				client = RoomClient.AllClients.First().Value;
				scene = client.Scene;
			}

			// If we found a matching RoomClient, then this client is reconnecting, don't add it to a new scene, simply use the existing one it
			// was already in and only update properties that might have changed. NOTE: The client socket will generaly be different since you are opening
			// a new TCP connection.
			if ((client != null) && (client.Scene == scene))
			{
				client.Socket = socket;
				client.State = state;
				client.Reconnecting = true;

				// if server isn't already started, need to start server in scene first
				if (!client.Scene.Synchronization.IsServer && !client.Scene.Synchronization.StartServer(32, 0))
				{ // failed
				}
				else 
				{ // success
					client.Scene.RoomServer.AddClient(client);
				}

				// we just set it as connected above, since the Matchmaker has passed us a socket for it
				// later (after loading) it will get a mmclientid, verify it on the Matchmaker, and then be ready
			}
			// otherwise create a new RoomClient
			else 
			{    		
				client = new RoomClient(data.Credential, socket, scene, state);
				
				// if server isn't already started, need to start server in scene first
				if (!client.Scene.Synchronization.IsServer && !client.Scene.Synchronization.StartServer(32, 0))
				{ // failed
				}
				else 
				{ // success
					if (!GameApplication.Instance.Scenes.Contains(client.Scene))
						GameApplication.Instance.Scenes.Add(client.Scene);
					client.Scene.RoomServer.AddClient(client);
				}
			}

        }

        /// <summary>
        /// Starts the server.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="localPort">Local port.</param>
        /// <param name="tunneling">If set to <c>true</c> tunneling.</param>
		public static void StartServer(string path, int localPort, bool tunneling)
		{
			Port = private_StartServer(path, OnClientConnectedDelegate, OnConnectionClosedDelegate, localPort, tunneling);

			if (Port <= 0)
			{
				StopServer(); // kick everyone out
			}
			
		}

		/// <summary>
		/// Stops the server.
		/// </summary>
		public static void StopServer()
		{
			foreach (RoomClient client in RoomClient.AllClients.Values)
			{
				client.State = RoomClient.ConnectionState.Disconnected;
			}
			RoomClient.AllClients.Clear();
			
			rooms.Clear();
			private_Shutdown();
		}

        /// <summary>
        /// Gets the port of the server.
        /// </summary>
        /// <value>The port.</value>
		public static int Port { get; private set; }
#endregion // OnClientConnected

		#region Imports
		/// <summary>
		/// Imports the native private start server.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern int ServerManager_private_StartServer( string path, OnClientConnectedFunction onClientConnected, OnConnectionClosedFunction onConnectionClosed, int localPort, [MarshalAs(UnmanagedType.U1)] bool tunneling );
		
        /// <summary>
        /// Imports the native private shutdown.
        /// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void ServerManager_private_Shutdown();

        /// <summary>
        /// Imports the native is local server.
        /// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool ServerManager_IsLocalServer();
		#endregion // Imports

		#region Public Methods
        /// <summary>
        /// Starts the server.
        /// </summary>
        /// <returns>The port the server started on.</returns>
        /// <param name="path">Path.</param>
        /// <param name="onClientConnected">On client connected.</param>
        /// <param name="onConnectionClosed">On connection closed.</param>
        /// <param name="localPort">Local port.</param>
		/// <param name="tunneling">If set to <c>true</c> tunneling.</param>
		public static int private_StartServer( string path, OnClientConnectedFunction onClientConnected, OnConnectionClosedFunction onConnectionClosed, int localPort, [MarshalAs(UnmanagedType.U1)] bool tunneling )
		{
			return ServerManager_private_StartServer( path, onClientConnected, onConnectionClosed, localPort, tunneling );
		}

        /// <summary>
        /// Shutdown this instance.
        /// </summary>
		public static void private_Shutdown()
		{
			ServerManager_private_Shutdown();
		}

        /// <summary>
        /// Determines whether this instance is the local server.
        /// </summary>
        /// <returns><c>true</c> if this instance is a local server; otherwise, <c>false</c>.</returns>
		public static bool IsLocalServer()
		{
			return ServerManager_IsLocalServer();
		}

		public const int DefaultLocalPort = 51736;
		public const int DefaultPVPLocalPort = 51737;
		/// <summary>
		/// Gets a value indicating whether this <see cref="Ixtarex.Engine.ServerManager"/> is local server.
		/// </summary>
		/// <value><c>true</c> if local server; otherwise, <c>false</c>.</value>
		public static bool LocalServer {
			get { return IsLocalServer(); }
		}
		#endregion // Public Methods
		
        /// <summary>
        /// Extract the client data from the data received on client connected
        /// </summary>
        /// <returns>The client data.</returns>
        /// <param name="data">Data.</param>
		private static ClientData ExtractClientData(string data) {
			var credential = "";
			var slot = "";
			if (data != "") {
				var obj = JsonFx.Json.JsonReader.Deserialize(data) as System.Collections.Generic.Dictionary<string, object>;
				// will we ever not have a credential here? if so, the default "" won't lead anywhere that works
				if (obj.ContainsKey("credential"))
				{
					credential = obj["credential"].ToString();
				}
				// if we don't have a slot available, default it to "" and hope for the best!
				if (obj.ContainsKey("slot"))
				{
					slot = obj["slot"].ToString();
				}
			}
			return new ClientData(credential, slot);
		}

	}
}
