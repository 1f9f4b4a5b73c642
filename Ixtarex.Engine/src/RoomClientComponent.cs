using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Client side of the room connection: logs in, joins a room on the room server and exchanges
	/// network packets and service data with it. The socket work is done by the native client;
	/// this component tracks the connection state, raises the events, keeps the connection alive
	/// with pings and times it out when the server goes silent.
	/// </summary>
	[Component("Network/Room Client")]
	[KeepInHeadlessMode(true)]
	public class RoomClientComponent : Component, IDisposable, INativeReference
	{
		public enum ConnectionState
		{
			Disconnected,
			Connecting,
			Handshaking,
			Connected,
			FullyConnected,
			Error,
			Rejected,
			AUTHENTICATED,
		}

		/// <summary>
		/// Same values as RoomServerComponent.RoomType, so both ends name a room alike.
		/// </summary>
		public enum RoomType
		{
			Invalid = -1,
			SinglePlayerRoom = 0,
			PVPDuelRoom,
			Selectable,

			// Names other versions use for the value above.
			PVP = PVPDuelRoom,
			AttackingRoom = PVPDuelRoom,
		}

		public delegate void ConnectionStateWillChangeFunction(object sender, ConnectionState newState);
		public delegate void DisconnectedFromServerFunction(object sender);
		public delegate void PacketReceivedFunction(object sender, NetworkPacket packet);
		public delegate void ServiceDataFunction(object sender, ServiceData serviceData);
		public delegate void SenderFunction(object sender);
		public delegate void SenderFlagFunction(object sender, bool value);
		public delegate void LoginStateChangedFunction(object sender, LoginState newState);

		/// <summary>
		/// Raised before State takes a new value; State still holds the old one.
		/// </summary>
		public event ConnectionStateWillChangeFunction ConnectionStateWillChange;
		/// <summary>
		/// Raised when an established connection is lost or closed.
		/// </summary>
		public event DisconnectedFromServerFunction DisconnectedFromServer;
		public event PacketReceivedFunction PacketReceived;
		/// <summary>
		/// Raised for service data pushed by the server to a token added with AddListener.
		/// </summary>
		public event ServiceDataFunction ServiceData;
		/// <summary>
		/// Raised when InternetAvailable changes.
		/// </summary>
		public event SenderFlagFunction InternetAvailabilityChanged;
		/// <summary>
		/// Raised after every internet availability test, changed or not.
		/// </summary>
		public event SenderFunction InternetAvailabilityUpdated;
		/// <summary>
		/// Raised when the client starts reconnecting to the server.
		/// </summary>
		public event SenderFunction ReconnectToServer;
		/// <summary>
		/// Raised with true when the server has been silent for longer than the ping interval,
		/// and with false when it is heard again.
		/// </summary>
		public event SenderFlagFunction BadConnection;
		public event LoginStateChangedFunction LoginStateChanged;

		private static int nextInstanceId = 0;
		private static Dictionary<int, RoomClientComponent> instancesIdMap = new Dictionary<int, RoomClientComponent>();
		private int instanceId;
		[DoNotSerialize]
		private IntPtr self;
		private bool disposed;

		private ConnectionState state = ConnectionState.Disconnected;
		private LoginState loginState = LoginState.LoggedOut;
		private bool started;
		private ClientMode startMode;
		private int startPort;
		private string startLocalServerIp;
		private string roomInfo;
		private bool reconnectPending;
		private bool badConnection;
		private bool livePVPTimeout;
		private DateTime lastPacketSentTime = DateTime.Now;
		private DateTime lastPacketReceiveTime = DateTime.Now;

		/// <summary>
		/// Seconds without sending after which a ping is sent.
		/// </summary>
		public int PingIntervalSec { get; set; }
		/// <summary>
		/// Seconds without hearing the server after which the connection is closed.
		/// </summary>
		public int TimeoutSec { get; set; }
		/// <summary>
		/// Timeout used instead of TimeoutSec while EnableLivePVPTimeout(true) is in force.
		/// </summary>
		public int LivePVPTimeoutSec { get; set; }

		/// <summary>
		/// When false, a lost connection is not reconnected.
		/// </summary>
		[DoNotSerialize]
		public bool EnableReconnection { get; set; }

		public RoomClientComponent()
		{
			PingIntervalSec = 10;
			TimeoutSec = 60;
			LivePVPTimeoutSec = 60;
			EnableReconnection = true;
			InternetAvailable = true;
			ClientModeType = RoomClient.ClientModeType.Normal;
			OpponentCredential = "";
			RoomCurrentType = RoomType.Invalid;

			instanceId = AssignInstanceId(this);
			ConstructNative(instanceId, OnDataReceivedDelegate, OnStateChangedDelegate, OnServiceDataDelegate, OnInternetAvailabilityDelegate);
			Disposing += RoomClientComponent_Disposing;
		}

		void RoomClientComponent_Disposing()
		{
			UnassignInstanceId(instanceId);
		}

		#region State
		[DoNotSerialize]
		[PassCheckSum]
		public ConnectionState State
		{
			get { return state; }
			set
			{
				if (state == value)
					return;
				if (ConnectionStateWillChange != null)
					ConnectionStateWillChange(this, value);
				var previous = state;
				state = value;

				if (value == ConnectionState.Connected || value == ConnectionState.FullyConnected)
				{
					Reconnecting = false;
					DisconnectedFromTimeout = false;
					lastPacketSentTime = DateTime.Now;
					lastPacketReceiveTime = DateTime.Now;
				}
				else if ((value == ConnectionState.Disconnected || value == ConnectionState.Error || value == ConnectionState.Rejected)
					&& (previous == ConnectionState.Handshaking || previous == ConnectionState.Connected || previous == ConnectionState.FullyConnected))
				{
					if (DisconnectedFromServer != null)
						DisconnectedFromServer(this);
				}
			}
		}

		[DoNotSerialize]
		public LoginState LoginState
		{
			get { return loginState; }
			private set
			{
				if (loginState == value)
					return;
				loginState = value;
				if (LoginStateChanged != null)
					LoginStateChanged(this, value);
			}
		}

		/// <summary>
		/// The mode this client plays in the room (normal, attacking, defending).
		/// </summary>
		[DoNotSerialize]
		public RoomClient.ClientModeType ClientModeType { get; set; }

		[DoNotSerialize]
		public string Credential
		{
			get
			{
				string credential = Marshal.PtrToStringAnsi(RoomClientComponent_GetCredential(self));
				if (string.IsNullOrEmpty(credential) && GameApplication.Instance != null)
					credential = GameApplication.Instance.Args.Credential;
				return credential ?? "";
			}
		}

		/// <summary>
		/// Credential of the opponent in a live PVP room; empty otherwise.
		/// </summary>
		[DoNotSerialize]
		public string OpponentCredential { get; set; }

		/// <summary>
		/// Session the server gave this client; sent back when reconnecting.
		/// </summary>
		[DoNotSerialize]
		public string ServerSession
		{
			get { return Marshal.PtrToStringAnsi(RoomClientComponent_GetServerSession(self)) ?? ""; }
		}

		/// <summary>
		/// Address of the room server, empty when none is known (see ClearHost).
		/// </summary>
		[DoNotSerialize]
		public string Host
		{
			get { return Marshal.PtrToStringAnsi(RoomClientComponent_GetHost(self)) ?? ""; }
		}

		[DoNotSerialize]
		public RoomType RoomCurrentType { get; private set; }

		[DoNotSerialize]
		public bool IsFromLivePVP { get; set; }

		/// <summary>
		/// True from ReconnectClient until the connection is back.
		/// </summary>
		[DoNotSerialize]
		public bool Reconnecting { get; private set; }

		/// <summary>
		/// True when the last connection was closed because the server went silent.
		/// </summary>
		[DoNotSerialize]
		public bool DisconnectedFromTimeout { get; private set; }

		/// <summary>
		/// Result of the last internet availability test.
		/// </summary>
		[DoNotSerialize]
		public bool InternetAvailable { get; private set; }

		/// <summary>
		/// True when the game runs without a server: started offline, or no internet.
		/// </summary>
		[DoNotSerialize]
		public bool Offline
		{
			get
			{
				bool offlineArgument = GameApplication.Instance != null && GameApplication.Instance.Args.Offline;
				return offlineArgument || !InternetAvailable;
			}
		}

		/// <summary>
		/// True when the connection was lost while the game was away and should be made again on
		/// return to the foreground.
		/// </summary>
		[DoNotSerialize]
		public bool ShouldReconnectClientOnEnterForeground
		{
			get
			{
				return EnableReconnection && started && (state == ConnectionState.Disconnected || state == ConnectionState.Error);
			}
		}
		#endregion

		#region Connection
		/// <summary>
		/// Starts the native client for the given mode and port; localServerIp, when given, is
		/// used instead of the address the mode selects.
		/// </summary>
		public void StartClient(ClientMode mode, int port, string localServerIp)
		{
			started = true;
			startMode = mode;
			startPort = port;
			startLocalServerIp = localServerIp;
			LoginState = LoginState.LoggingIn;
			State = ConnectionState.Connecting;
			RoomClientComponent_StartClient(self, mode, port, localServerIp);
		}

		/// <summary>
		/// Logs in again with the mode and port of the last StartClient.
		/// </summary>
		public void Login()
		{
			LoginState = LoginState.LoggingIn;
			RoomClientComponent_Login(self);
		}

		/// <summary>
		/// Joins a room described by roomInfo (empty for a single player room).
		/// </summary>
		public void ConnectToServer(string roomInfo, RoomType roomType)
		{
			this.roomInfo = roomInfo ?? "";
			RoomCurrentType = roomType;
			State = ConnectionState.Handshaking;
			RoomClientComponent_ConnectToServer(self, this.roomInfo, roomType);
		}

		/// <summary>
		/// Closes the connection. With reconnect set (and EnableReconnection), the client
		/// reconnects on the next update.
		/// </summary>
		public void Disconnect(bool reconnect)
		{
			RoomClientComponent_Disconnect(self);
			State = ConnectionState.Disconnected;
			reconnectPending = reconnect && EnableReconnection && started;
		}

		/// <summary>
		/// Makes the connection again: the client is restarted as it was last started and the
		/// last room is joined again.
		/// </summary>
		public void ReconnectClient()
		{
			reconnectPending = false;
			if (!started)
				return;
			Reconnecting = true;
			if (ReconnectToServer != null)
				ReconnectToServer(this);
			RoomClientComponent_Disconnect(self);
			state = ConnectionState.Disconnected;
			StartClient(startMode, startPort, startLocalServerIp);
			if (roomInfo != null && RoomCurrentType != RoomType.Invalid)
				ConnectToServer(roomInfo, RoomCurrentType);
		}

		/// <summary>
		/// Forgets the room server address, so the next start looks it up again.
		/// </summary>
		public void ClearHost()
		{
			RoomClientComponent_ClearHost(self);
		}

		/// <summary>
		/// Asks the native client to test the internet connection; the result comes back through
		/// InternetAvailabilityUpdated.
		/// </summary>
		public void TestInternetAvaibility()
		{
			RoomClientComponent_TestInternetAvailability(self);
		}

		/// <summary>
		/// Uses LivePVPTimeoutSec instead of TimeoutSec while enabled.
		/// </summary>
		public void EnableLivePVPTimeout(bool enable)
		{
			livePVPTimeout = enable;
			lastPacketReceiveTime = DateTime.Now;
		}

		public void AddListener(string token)
		{
			RoomClientComponent_AddListener(self, token);
		}

		public void RemoveListener(string token)
		{
			RoomClientComponent_RemoveListener(self, token);
		}

		/// <summary>
		/// Sends a packet to the room server; false when it could not be sent.
		/// </summary>
		public bool SendPacket(NetworkPacket packet)
		{
			byte[] dataBuffer = packet.BitStream.Pack();
			GCHandle dataBufferHandle = GCHandle.Alloc(dataBuffer, GCHandleType.Pinned);
			bool success;
			try
			{
				success = RoomClientComponent_SendPacket(self, dataBufferHandle.AddrOfPinnedObject(), dataBuffer.Length);
			}
			finally
			{
				dataBufferHandle.Free();
			}
			if (success)
				lastPacketSentTime = DateTime.Now;
			return success;
		}
		#endregion

		#region Update
		public override void OnUpdate()
		{
			base.OnUpdate();
			RoomClientComponent_UpdateClient(self);

			if (reconnectPending)
			{
				ReconnectClient();
				return;
			}

			if (state == ConnectionState.Connected || state == ConnectionState.FullyConnected)
			{
				UpdateTimeout();
			}
		}

		/// <summary>
		/// Pings the server after PingIntervalSec without sending; reports a bad connection after
		/// PingIntervalSec without hearing from it, and closes the connection after the timeout.
		/// Intervals of zero or below turn the matching check off.
		/// </summary>
		void UpdateTimeout()
		{
			var now = DateTime.Now;
			if (PingIntervalSec > 0 && (now - lastPacketSentTime).TotalSeconds > PingIntervalSec)
			{
				SendPacket(NetworkPacket.CreatePacket(Scene, NetworkPacketType.Ping));
			}

			double silentSeconds = (now - lastPacketReceiveTime).TotalSeconds;
			if (PingIntervalSec > 0)
				SetBadConnection(silentSeconds > PingIntervalSec);

			int timeout = livePVPTimeout ? LivePVPTimeoutSec : TimeoutSec;
			if (timeout > 0 && silentSeconds > timeout)
			{
				DisconnectedFromTimeout = true;
				Disconnect(true);
			}
		}

		void SetBadConnection(bool value)
		{
			if (badConnection != value)
			{
				badConnection = value;
				if (BadConnection != null)
					BadConnection(this, value);
			}
		}

		public override void OnStop()
		{
			UnassignInstanceId(instanceId);
			base.OnStop();
		}
		#endregion

		#region Native callbacks
		void OnDataReceived(byte[] data)
		{
			lastPacketReceiveTime = DateTime.Now;
			SetBadConnection(false);
			if (data == null || Scene == null)
				return;
			var packet = NetworkPacket.CreatePacket(new BitStream(data, Scene.SceneSerializers));
			if (PacketReceived != null)
				PacketReceived(this, packet);
		}

		void OnStateChanged(ConnectionState newState)
		{
			if (newState == ConnectionState.AUTHENTICATED)
				LoginState = LoginState.LoggedIn;
			else if ((newState == ConnectionState.Error || newState == ConnectionState.Rejected) && loginState == LoginState.LoggingIn)
				LoginState = LoginState.LoggedOut;
			State = newState;
		}

		void OnServiceData(ServiceData serviceData)
		{
			if (ServiceData != null)
				ServiceData(this, serviceData);
		}

		void OnInternetAvailability(bool available)
		{
			bool changed = InternetAvailable != available;
			InternetAvailable = available;
			if (changed && InternetAvailabilityChanged != null)
				InternetAvailabilityChanged(this, available);
			if (InternetAvailabilityUpdated != null)
				InternetAvailabilityUpdated(this);
		}
		#endregion

		#region statics
		static int AssignInstanceId(RoomClientComponent component)
		{
			int assignedInstanceId = nextInstanceId;
			instancesIdMap[assignedInstanceId] = component;
			nextInstanceId++;
			return assignedInstanceId;
		}

		static void UnassignInstanceId(int instanceId)
		{
			// Both OnStop and Disposing reach here; the key check makes the second call do nothing.
			if (instancesIdMap.ContainsKey(instanceId))
			{
				instancesIdMap[instanceId].Shutdown();
				instancesIdMap.Remove(instanceId);
			}
		}

		public delegate void OnDataReceivedFunction(int instance, IntPtr data, int dataLength);
		public delegate void OnStateChangedFunction(int instance, ConnectionState newState);
		public delegate void OnServiceDataFunction(int instance, IntPtr serviceData);
		public delegate void OnInternetAvailabilityFunction(int instance, [MarshalAs(UnmanagedType.U1)] bool available);

		/// <summary>
		/// Held in static fields so the delegates handed to native code are never collected.
		/// </summary>
		static OnDataReceivedFunction OnDataReceivedDelegate = new OnDataReceivedFunction(OnDataReceived);
		static OnStateChangedFunction OnStateChangedDelegate = new OnStateChangedFunction(OnStateChanged);
		static OnServiceDataFunction OnServiceDataDelegate = new OnServiceDataFunction(OnServiceData);
		static OnInternetAvailabilityFunction OnInternetAvailabilityDelegate = new OnInternetAvailabilityFunction(OnInternetAvailability);

		[MonoTouch.MonoPInvokeCallback(typeof(OnDataReceivedFunction))]
		static void OnDataReceived(int instance, IntPtr data, int dataLength)
		{
			RoomClientComponent component;
			if (!instancesIdMap.TryGetValue(instance, out component))
				return;
			// Copied before any handler runs, so handlers never hold the native pointer.
			var arr = new byte[dataLength];
			if (dataLength > 0)
				Marshal.Copy(data, arr, 0, dataLength);
			component.OnDataReceived(arr);
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnStateChangedFunction))]
		static void OnStateChanged(int instance, ConnectionState newState)
		{
			RoomClientComponent component;
			if (instancesIdMap.TryGetValue(instance, out component))
				component.OnStateChanged(newState);
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnServiceDataFunction))]
		static void OnServiceData(int instance, IntPtr serviceData)
		{
			RoomClientComponent component;
			if (instancesIdMap.TryGetValue(instance, out component) && serviceData != IntPtr.Zero)
			{
				using (var data = new ServiceData(serviceData))
					component.OnServiceData(data);
			}
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnInternetAvailabilityFunction))]
		static void OnInternetAvailability(int instance, bool available)
		{
			RoomClientComponent component;
			if (instancesIdMap.TryGetValue(instance, out component))
				component.OnInternetAvailability(available);
		}
		#endregion

		#region native
		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		protected event Action Disposing;

		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}

		void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				RoomClientComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		protected virtual void Dispose2(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					var handler = Disposing;
					if (handler != null)
						handler();
				}
				CloseHandle();
				disposed = true;
			}
		}

		~RoomClientComponent()
		{
			Dispose2(false);
		}

		protected virtual void ConstructNative(int instance, OnDataReceivedFunction onDataReceived, OnStateChangedFunction onStateChanged, OnServiceDataFunction onServiceData, OnInternetAvailabilityFunction onInternetAvailability)
		{
			InitSelf(RoomClientComponent_Construct(instance, onDataReceived, onStateChanged, onServiceData, onInternetAvailability));
		}

		public void Shutdown()
		{
			RoomClientComponent_Shutdown(self);
		}
		#endregion

		#region imports
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr RoomClientComponent_Construct(int instance, OnDataReceivedFunction onDataReceived, OnStateChangedFunction onStateChanged, OnServiceDataFunction onServiceData, OnInternetAvailabilityFunction onInternetAvailability);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_Destruct(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_Shutdown(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_UpdateClient(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_StartClient(IntPtr self, ClientMode mode, int port, string localServerIp);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_Login(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_ConnectToServer(IntPtr self, string roomInfo, RoomType roomType);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_Disconnect(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_ClearHost(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_TestInternetAvailability(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_AddListener(IntPtr self, string token);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void RoomClientComponent_RemoveListener(IntPtr self, string token);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool RoomClientComponent_SendPacket(IntPtr self, IntPtr data, int dataLength);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr RoomClientComponent_GetCredential(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr RoomClientComponent_GetServerSession(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr RoomClientComponent_GetHost(IntPtr self);
		#endregion
	}
}
