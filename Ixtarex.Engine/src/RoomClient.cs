/*
 * Wraps a native room client object in a managed class. The constructor asks the native library to
 * build the object with a fresh client id, keeps the returned pointer, and registers the instance
 * in a static table keyed by id. Native code reports state changes through one static callback,
 * which looks the client up by id and raises the managed StateWillChange event. Most properties
 * forward to native getters and setters through the stored pointer, while ping and timeout timing
 * lives in managed fields. Dispose removes the client from the table and destroys the native
 * object.
 */
#define UNITY3D_SUPPORT
#define UNITY3D_BUILD

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Ixtarex.Engine
{
	public class RoomClient : IDisposable, INativeReference
	{
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void RoomClient_Destruct(IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr RoomClient_Construct(uint clientid, int inSocket, string credential, ConnectionState state, OnStateWillChangeFunction onStateWillChange);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern ConnectionState RoomClient_GetState(IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void RoomClient_SetState(IntPtr self, ConnectionState state);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern uint RoomClient_GetClientId(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr RoomClient_GetCredential(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr RoomClient_GetOpponentCredential(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void RoomClient_SetOpponentCredential(IntPtr self, string opponentCredential);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int RoomClient_GetSocket(IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void RoomClient_SetReconnecting(IntPtr self, [MarshalAs(UnmanagedType.U1)]bool reconnecting);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)] 
		private static extern bool RoomClient_GetReconnecting(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void RoomClient_SetSocket(IntPtr self, int socket);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern ClientModeType RoomClient_GetClientMode(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void RoomClient_SetClientMode(IntPtr self, ClientModeType value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void RoomClient_SetIsFromLivePVP(IntPtr self, [MarshalAs(UnmanagedType.U1)]bool value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool RoomClient_GetIsFromLivePVP(IntPtr self);

		
		/// <summary>
		/// Values cross to and from native code as their underlying integers (Disconnected 0
		/// through Connecting 3), so the order here fixes the numbers native code sees.
		/// </summary>
		public enum ConnectionState {
			Disconnected,
			Connected,
			Error,
			Connecting
		};
		
		public enum ClientModeType {
			Normal,
			Attacking,
			Defending,
			Spectator,

			// Names other versions use for Defending, the client that follows the attacker's frames.
			Defender = Defending,
			Slave = Defending
		};
		
		/// <summary>
		/// Backing list for StateWillChange; the add and remove accessors change it only through
		/// compare-exchange loops.
		/// </summary>
		private StateWillChangeFunction stateWillChange;
		/// <summary>
		/// The shape native code calls back with: it passes the numeric client id, not the object,
		/// which is why AllClients exists.
		/// </summary>
		public delegate void OnStateWillChangeFunction(uint clientId, ConnectionState newState);
		public delegate void StateWillChangeFunction(object sender, ConnectionState newState);
		public Scene Scene;
		public string Session;
		/// <summary>
		/// Set to true by OnStateWillChange when a client reaches Connected and has at least one
		/// handler.
		/// </summary>
		public bool EnableReconnecting;
		public event StateWillChangeFunction StateWillChange
		{
			add
			{
				// Combine onto a snapshot and publish only if the field still holds that snapshot.
				// If another thread changed it in between, CompareExchange returns the newer value
				// and the loop retries with it, so no concurrent subscription is lost.
				StateWillChangeFunction handler = stateWillChange;
				StateWillChangeFunction comparand;
				
				do {
					comparand = handler;
					StateWillChangeFunction combined = (StateWillChangeFunction)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange<StateWillChangeFunction>(ref stateWillChange, combined, comparand);
				}
				while((handler != comparand));
			}
			remove
			{
				// Same compare-exchange loop as add. Removing a handler that was never added
				// leaves the list as it was and ends after one pass.
				StateWillChangeFunction handler = stateWillChange;
				StateWillChangeFunction comparand;
				
				do {
					comparand = handler;
					StateWillChangeFunction removed = (StateWillChangeFunction)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange<StateWillChangeFunction>(ref stateWillChange, removed, comparand);
				}
				while((handler != comparand));
			}
		}
		
		private int pingIntervalSec;
		public int PingIntervalSec
		{
			get
			{
				return pingIntervalSec;
			} 
			set
			{
				// Setting the interval also restarts the sent-time clock, so
				// SecondsSinceLastPacketSent counts from this moment.
				pingIntervalSec = value;
				lastPacketSentTime = DateTime.Now;
			}
		}
		
		private int timeoutSec;
		public int TimeoutSec
		{
			get
			{
				return timeoutSec;
			}
			set
			{
				// Setting the timeout also restarts the receive clock, so
				// SecondsSinceLastPacketReceived counts from this moment.
				timeoutSec = value;
				lastPacketReceiveTime = DateTime.Now;
			}
		}
		
		private DateTime lastPacketSentTime;
		public int SecondsSinceLastPacketSent
		{
			get
			{
				// Local clock difference truncated toward zero: 2.9 seconds reads as 2.
				return (int)((DateTime.Now - lastPacketSentTime).TotalSeconds);
			}
			set
			{
				// Back-dates the timestamp. Assigning 5 makes the getter return 5 at once and keep
				// counting up from there.
				lastPacketSentTime = DateTime.Now.AddSeconds(value * -1);
			}
		}
		public DateTime lastPacketReceiveTime;
		public int SecondsSinceLastPacketReceived
		{
			get
			{
				return (int)((DateTime.Now - lastPacketReceiveTime).TotalSeconds);
			}
			set
			{
				// Same back-dating as for sent packets, applied to the receive timestamp.
				lastPacketReceiveTime = DateTime.Now.AddSeconds(value * -1);
			}
		}
		
		public bool isClientReady;
		public float syncPVPDuelPing;
		public float syncPVPDuelTimeOffset;
		public bool canUseLivePVPPing;

		/// <summary>
		/// PeerId starts at this value until something assigns a real peer.
		/// </summary>
		public const int InvalidPeerId = -2;
		private static uint nextId = 1;
		
		private static uint GetNextClientId()
		{
			// After uint.MaxValue is returned, the increment wraps nextId to 0. This check bumps
			// it to 1, so 0 is never handed out.
			if (nextId == 0)
			{
				nextId++;
			}
			
			var retVal = nextId;

			nextId++;
			
			return retVal;
		}
		/// <summary>
		/// Maps client ids to instances so the static native callback can find its client. It also
		/// holds a strong reference, keeping each client alive until it is disposed.
		/// </summary>
		public static Dictionary<uint, RoomClient> AllClients = new Dictionary<uint, RoomClient>();
		
		public int PeerId = InvalidPeerId;
		
		public RoomClient(string credential, int socket, Scene scene, ConnectionState state)
		{
			// The generated id goes to the native object, and ClientId later reads it back from
			// there.
			ConstructNative(GetNextClientId(), socket, credential, state, OnStateWillChangeDelegate);
			
			Scene = scene;

			// Registering here is what lets OnStateWillChange deliver events to this instance.
			AllClients[ClientId] = this;
			// Removal from AllClients happens only on an explicit Dispose, because Disposing is
			// raised only when Dispose2 runs with disposing true.
			Disposing += () => OnDispose(this, EventArgs.Empty);
		}
		
		private void OnDispose(object o, EventArgs a)
		{
			AllClients.Remove(ClientId);
		}
		
		/// <summary>
		/// Holding the delegate in a static field keeps it reachable for as long as native code may
		/// call it. The native side keeps only a function pointer, which does not stop collection.
		/// </summary>
		private static OnStateWillChangeFunction OnStateWillChangeDelegate = OnStateWillChange;

		/// <summary>
		/// Marks the static method so ahead-of-time compilation can produce a native entry point
		/// for it.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback(typeof(OnStateWillChangeFunction))]
		private static void OnStateWillChange(uint clientId, ConnectionState newState)
		{
		    // Ids not in the table, such as a client already disposed, are ignored.
		    if (AllClients.ContainsKey(clientId))
			{
				var sender = AllClients[clientId];

			    if (sender.stateWillChange != null)
				{
					sender.stateWillChange(sender, newState);
					
					// EnableReconnecting is set only after the handlers have run, and only if at
					// least one was subscribed.
					if (newState == ConnectionState.Connected)
					{
						sender.EnableReconnecting = true;
					}
				}
			}
		}

		
		//----
		// INativeReference implementation
		[DoNotSerializeAttribute] private IntPtr self;
		[DoNotSerializeAttribute] IntPtr INativeReference.Self { get { return self; } }
		protected event Action Disposing;
		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}
		/// <summary>
		/// Zeroing the pointer after destruction makes later calls do nothing.
		/// </summary>
		private void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				RoomClient_Destruct(self);
				self = IntPtr.Zero;
			}
		}
		// IDisposable implementation
		private bool disposed;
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
		/// Managed Disposing handlers run only on explicit disposal, because during finalization
		/// other managed objects may already be gone. The native handle is released on both paths,
		/// and the disposed flag limits that to once.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if(!disposed)
			{
				if (disposing)
				{
					if(Disposing != null) Disposing();
				}
				CloseHandle();
				disposed = true;
			}
		}
		~RoomClient()
		{
			Dispose2(false);
		}
		//----


		protected virtual void ConstructNative(uint clientid, int inSocket, string credential, ConnectionState state, OnStateWillChangeFunction onStateWillChange)
		{
			// Stores the pointer returned by the native constructor; every property below depends
			// on it.
			InitSelf(RoomClient_Construct(clientid, inSocket, credential, state, onStateWillChange));
		}

		public void SetOpponentCredential(string opponentCredential)
		{
			RoomClient_SetOpponentCredential( ((INativeReference)this).Self, opponentCredential );
		}
	

		/// <summary>
		/// PtrToStringAnsi copies the native text into a managed string and gives null for a zero
		/// pointer.
		/// </summary>
		public string Credential { get { return Marshal.PtrToStringAnsi(RoomClient_GetCredential( ((INativeReference)this).Self )); } }
		public ClientModeType ClientMode { get { return RoomClient_GetClientMode( ((INativeReference)this).Self ); } set { RoomClient_SetClientMode( ((INativeReference)this).Self, value ); } }
		public int Socket { get { return RoomClient_GetSocket( ((INativeReference)this).Self ); } set { RoomClient_SetSocket( ((INativeReference)this).Self, value ); } }
		public string OpponentCredential { get { return Marshal.PtrToStringAnsi(RoomClient_GetOpponentCredential( ((INativeReference)this).Self )); } }
		public uint ClientId { get { return RoomClient_GetClientId( ((INativeReference)this).Self ); } }
		public ConnectionState State { get { return RoomClient_GetState( ((INativeReference)this).Self ); } set { RoomClient_SetState( ((INativeReference)this).Self, value ); } }
		public bool Reconnecting { get { return RoomClient_GetReconnecting( ((INativeReference)this).Self ); } set { RoomClient_SetReconnecting( ((INativeReference)this).Self, value ); } }
		public bool IsFromLivePVP { get { return RoomClient_GetIsFromLivePVP( ((INativeReference)this).Self ); } set { RoomClient_SetIsFromLivePVP( ((INativeReference)this).Self, value ); } }
	}
}
