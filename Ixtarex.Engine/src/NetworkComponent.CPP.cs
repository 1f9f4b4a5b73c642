/*
 * Wraps a native network object held as an IntPtr handle. ConstructNative hands the native side an
 * instance number and three callback delegates. Each wrapper method then passes the stored handle
 * to an exported cdecl function in "nativeengine". Disposal runs once: Disposing is raised only on
 * an explicit Dispose, then the native object is destroyed and the handle zeroed, so Dispose and
 * the finalizer cannot both destroy it.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public partial class NetworkComponent : IDisposable, INativeReference
    {
		public delegate void OnConnectionFunction(int instance, int peerId);
		#pragma warning disable 649 //never assigned to...
		/// <summary>
		/// The data pointer is only read for dataLength bytes; the static receiver copies it into a
		/// managed array with Marshal.Copy rather than keeping the pointer.
		/// </summary>
		public delegate void OnPacketReceivedFunction(int instance, int peerId, IntPtr data, int dataLength);

		[DoNotSerialize]
		private IntPtr self;
		/// <summary>
		/// Set after the first Dispose2 run, so later calls from Dispose or the finalizer do
		/// nothing.
		/// </summary>
		private bool disposed;

		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		/// <summary>
		/// Raised only on an explicit Dispose. The constructor in the other half of this class
		/// subscribes to it to remove the instance from the static id map.
		/// </summary>
		protected event Action Disposing;

		protected void InitSelf (IntPtr _self)
		{
			self = _self;
		}

		private void CloseHandle ()
		{
			// The zero check keeps repeated calls, or a handle that was never set, from reaching
			// NetworkComponent_Destruct.
			if (self != IntPtr.Zero)
			{
				NetworkComponent_Destruct (self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose ()
		{
			Dispose2 (true);
			// Cleanup has already run, so the finalizer is suppressed to avoid a second pass.
			GC.SuppressFinalize (this);
		}

		public void Dispose ()
		{
			((IDisposable)this).Dispose ();
		}

		/// <summary>
		/// disposing is true from Dispose and false from the finalizer. Handlers run only when it
		/// is true, and they run before CloseHandle, so they still see a live handle.
		/// </summary>
		protected virtual void Dispose2 (bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					var handler = Disposing;
					if (handler != null)
					{
						handler ();
					}
				}
				CloseHandle ();
				disposed = true;
			}
		}

		~NetworkComponent ()
		{
			Dispose2 (false);
		}

		/// <summary>
		/// The delegates stay reachable because the caller passes static fields. Otherwise they
		/// could be collected while native code still holds them.
		/// </summary>
		protected virtual void ConstructNative (int instance, OnConnectionFunction OnConnected, OnConnectionFunction OnDisconnected, OnPacketReceivedFunction OnPacketReceived)
		{
			InitSelf (NetworkComponent_Construct (instance, OnConnected, OnDisconnected, OnPacketReceived));
		}

		/// <summary>
		/// Returns only the native result; the public StartServer sets State and raises
		/// ServerStarted when this is true.
		/// </summary>
		protected bool StartServer_private (int connections, int listenPort)
		{
			return NetworkComponent_StartServer_private (this.self, connections, listenPort);
		}

		/// <summary>
		/// The public StartClient moves State to ClientConnecting only when this returns true.
		/// </summary>
		protected bool StartClient_private (string ip, int port)
		{
			return NetworkComponent_StartClient_private (this.self, ip, port);
		}

		public bool Disconnect (int peerId)
		{
			return NetworkComponent_Disconnect (this.self, peerId);
		}

		public bool Shutdown ()
		{
			return NetworkComponent_Shutdown (this.self);
		}

		public bool DisconnectThenShutdown ()
		{
			return NetworkComponent_DisconnectThenShutdown (this.self);
		}

		/// <summary>
		/// data must stay valid for dataLength bytes during the call; the managed overload pins its
		/// packed array until this returns.
		/// </summary>
		public bool SendPacket (IntPtr data, int dataLength, int peerId, PacketType type)
		{
			return NetworkComponent_SendPacket (this.self, data, dataLength, peerId, type);
		}

		/// <summary>
		/// Called from OnUpdate once per component update.
		/// </summary>
		public bool UpdateNetwork ()
		{
			return NetworkComponent_UpdateNetwork (this.self);
		}

		/// <summary>
		/// Gets a value indicating whether the network shuts down once no peer is left.
		/// </summary>
		public bool ShutdownAfterDisconnect
		{
			get { return NetworkComponent_GetShutdownAfterDisconnect (this.self); }
		}

		/// <summary>
		/// Gets a value indicating how many connected peers there are.
		/// </summary>
		public int ConnectedPeers 
		{
			get { return NetworkComponent_GetConnectedPeers (this.self); }
		}

		/// <summary>
		/// Gets a value indicating this port in use.
		/// </summary>
		public int Port
		{
			get { return NetworkComponent_GetPort (this.self); }
		}

		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_Destruct")]
		private static extern void NetworkComponent_Destruct (IntPtr self);
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_Construct")]
		private static extern IntPtr NetworkComponent_Construct (int instance, OnConnectionFunction OnConnected, OnConnectionFunction OnDisconnected, OnPacketReceivedFunction OnPacketReceived);
		/// <summary>
		/// Native bool results are marshalled as one byte (I1) instead of the default four-byte
		/// Win32 BOOL.
		/// </summary>
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_StartServer_private")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool NetworkComponent_StartServer_private (IntPtr self, int connections, int listenPort);
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_StartClient_private")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool NetworkComponent_StartClient_private (IntPtr self, string ip, int port);
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_Disconnect")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool NetworkComponent_Disconnect (IntPtr self, int peerId);
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_Shutdown")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool NetworkComponent_Shutdown (IntPtr self);
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_DisconnectThenShutdown")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool NetworkComponent_DisconnectThenShutdown (IntPtr self);
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_SendPacket")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool NetworkComponent_SendPacket (IntPtr self, IntPtr data, int dataLength, int peerId, PacketType type);
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_UpdateNetwork")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool NetworkComponent_UpdateNetwork (IntPtr self);
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_GetShutdownAfterDisconnect")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool NetworkComponent_GetShutdownAfterDisconnect (IntPtr self);
		/// <summary>
		/// The int getters need no return marshalling attribute.
		/// </summary>
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_GetPort")]
		private static extern int NetworkComponent_GetPort (IntPtr self);
		[DllImport ("nativeengine", CallingConvention=CallingConvention.Cdecl ,EntryPoint="NetworkComponent_GetConnectedPeers")]
		private static extern int NetworkComponent_GetConnectedPeers (IntPtr self);

	}
}
