/*
 * Wraps a native game-portal object and routes its request completions back to managed listeners.
 * The constructor gives each instance an integer id, records it in a static map, and builds the
 * native side with that id, a static callback and the server flag. Native code reports a finished
 * request through the static callback, which finds the instance by id and raises RequestCompleted.
 * OnUpdate pumps the native side each frame. Explicit disposal removes the id from the map and
 * destroys the native handle.
 */
using System;
using System.Collections.Generic;
using JsonFx.Json;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	[KeepInHeadlessMode(true)]
	[Component("Network/Game Portal", false)]
	public class GamePortalComponent : Component, IDisposable, INativeReference
	{
		public delegate void OnRequestComlpetedFunction (int instance, IntPtr request);
		public delegate void RequestCompletedFunction (GamePortalRequest request);

		public event RequestCompletedFunction RequestCompleted;

		private int instanceId;

		private static int nextInstanceId = 0;
		private static Dictionary<int, GamePortalComponent> instancesIdMap = new Dictionary<int, GamePortalComponent> ();

		/// <summary>
		/// Held in a static field so the delegate passed to native code stays reachable while the
		/// type is loaded; a collected delegate would leave native code calling a dead pointer.
		/// </summary>
		private static OnRequestComlpetedFunction OnRequestComlpetedDelegate = new OnRequestComlpetedFunction (OnRequestComlpeted);

        public GamePortalComponent()
        {
            // The id is assigned before ConstructNative, so the native side gets the same key the
            // callback later uses to find this instance.
            instanceId = AssignInstanceId(this);

            ConstructNative(instanceId, OnRequestComlpetedDelegate, GameApplication.Instance.Args.Server);

			// Explicit disposal removes this instance from the static map through this handler,
			// because Dispose2 raises Disposing only when disposing is true.
			Disposing += GamePortalComponent_Disposing;
        }

		public override void OnUpdate()
		{
			base.OnUpdate();

			UpdateGamePortal();
		}

		private void GamePortalComponent_Disposing ()
		{
			UnassignInstanceId(instanceId);
		}

		public void OnRequestCompleted (GamePortalRequest request)
		{
			if (RequestCompleted != null) {
				RequestCompleted (request);
			}
		}

		public void SendRequest (GamePortalRequest request)
		{
			// On the server the request type is forced to Embedded before it is handed on; clients
			// send it with whatever type it already has.
			if (Scene.Synchronization.IsServer) 
			{
				request.Type = GamePortalRequest.RequestType.Embedded;
			}

            SendRequest(((INativeReference)request).Self);
		}

        /// <summary>
        /// Ids come from a counter that only increases, so a removed id is not handed out again;
        /// after ids 0 and 1 are assigned and 0 is removed, the next id is still 2.
        /// </summary>
        private static int AssignInstanceId(GamePortalComponent gamePortalComponent)
        {
            int id = nextInstanceId;
            instancesIdMap[id] = gamePortalComponent;
            nextInstanceId++;
            return id;
        }

        private static void UnassignInstanceId(int instanceId)
        {
            instancesIdMap.Remove(instanceId);
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnRequestComlpetedFunction))]
        private static void OnRequestComlpeted(int instance, IntPtr request)
        {
			// The wrapper is built before the lookup, so a completion for an id no longer in the
			// map is dropped without raising any event.
			GamePortalRequest gamePortalRequest = new GamePortalRequest (request);

			if (instancesIdMap.ContainsKey(instance))
			{
				instancesIdMap[instance].OnRequestCompleted(gamePortalRequest);
			}
		}

		#region Native

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GamePortalComponent_Destruct")] private static extern
		void GamePortalComponent_Destruct (IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GamePortalComponent_Construct")] private static extern
		IntPtr GamePortalComponent_Construct (int instance, OnRequestComlpetedFunction onRequestCompleted, [MarshalAs(UnmanagedType.U1)] bool isServer);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GamePortalComponent_SendRequest")] private static extern
		void GamePortalComponent_SendRequest (IntPtr self, IntPtr request);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GamePortalComponent_UpdateGamePortal")] private static extern
		void GamePortalComponent_UpdateGamePortal (IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GamePortalComponent_RefreshProxy")] private static extern
		void GamePortalComponent_RefreshProxy (IntPtr self, [MarshalAs(UnmanagedType.U1)] bool useProxy);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GamePortalComponent_InitGamePortalComponent")] private static extern
		void GamePortalComponent_InitGamePortalComponent (IntPtr self, string clientID, string pid, string dataCenter);

		#endregion

		#region Proxy
        [DoNotSerializeAttribute]
		IntPtr INativeReference.Self
		{
            get { return self; }
		}

		protected event Action Disposing;

		protected void InitSelf (IntPtr _self)
		{
			self = _self;
		}

		private void CloseHandle()
		{
			// A zero handle means none was created or it was already destroyed, so a second call
			// does nothing.
			if (self != IntPtr.Zero)
			{
				GamePortalComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose ()
		{
			Dispose2 (true);
			// The handle is already closed at this point, so the finalizer has nothing left to do.
			GC.SuppressFinalize (this);
		}

		public void Dispose ()
		{
			(this as IDisposable).Dispose ();
		}

		protected virtual void Dispose2 (bool disposing)
		{
			// The disposed flag makes every call after the first do nothing.
			if (!disposed)
			{
				if (disposing)
				{
					if (Disposing != null)
					{
						Disposing();
					}
				}

				CloseHandle();

				disposed = true;
			}
		}

		~GamePortalComponent ()
		{
			Dispose2 (false);
		}

		#endregion

		#region Cloning
		 [DoNotSerializeAttribute]
		 private IntPtr self = IntPtr.Zero;
		 private bool disposed = false;
		#endregion

		#region Constructors / private methods
		/// <summary>
		/// Runs from the constructor, so an override executes before the subclass constructor body
		/// has run.
		/// </summary>
		protected virtual void ConstructNative (int instance, OnRequestComlpetedFunction onRequestCompleted, [MarshalAs(UnmanagedType.U1)] bool isServer)
		{
			InitSelf(GamePortalComponent_Construct(instance, onRequestCompleted, isServer));
		}
		#endregion

		#region Public
		/// <summary>
		/// The result is not returned here; it arrives later through OnRequestComlpeted.
		/// </summary>
		public void SendRequest (IntPtr request) {
			GamePortalComponent_SendRequest (self, request);
		}

		public void UpdateGamePortal () {
			GamePortalComponent_UpdateGamePortal (self);
		}

		public void RefreshProxy ([MarshalAs(UnmanagedType.U1)] bool useProxy) {
			GamePortalComponent_RefreshProxy (self, useProxy);
		}

		public void InitGamePortalComponent (string clientID, string pid, string dataCenter) {
			GamePortalComponent_InitGamePortalComponent (self, clientID, pid, dataCenter);
		}
		#endregion
	}
}
