/*
 * Wraps a native cross-promotion object and reports which apps it matched to game code. Each
 * instance registers in a static id map before its native object is built, so the static native
 * callback can route a matched-apps string back to its component by id. The callback stores the
 * parsed list and marks it verified. OnUpdate then raises OnMatchedList once, after scene
 * synchronization is ready, on a connected client that is not headless. Disposal removes the id
 * from the map and destroys the native object.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	[KeepInHeadlessMode(true)]
	public class CrossPromoComponent : Component, IDisposable, INativeReference
	{
		private int instanceId;
		private static int nextInstanceId = 0;
		private static Dictionary<int, CrossPromoComponent> instancesIdMap = new Dictionary<int, CrossPromoComponent>();
		/// <summary>
		/// Holding the delegate in a static field keeps the callback passed to native code
		/// reachable for the lifetime of the type.
		/// </summary>
		private static OnMatchAppsLists OnMatchAppsListsDelegate = new OnMatchAppsLists(MatchAppsListsStatic);
		public delegate void MatchedListsEvent(List<int> matchedApps, bool conditions);
		public delegate void OnMatchAppsLists(int instance, string matchAppsLists);
		public event MatchedListsEvent OnMatchedList;

		[DoNotSerialize]
		private IntPtr self;
		private bool disposed;

		[PassCheckSum]
		[DoNotSerialize]
		public bool IsAppsVerified { get; private set; }
		[DoNotSerialize]
		[PassCheckSum]
        public List<int> MatchedApps { get; private set; }
		[DoNotSerialize]
		[PassCheckSum]
		public bool MatchedAppsVerified { get; private set; }
		[PassCheckSum]
		[DoNotSerialize]
		public bool SynchronisationEstablished { get; private set; }

		public CrossPromoComponent() 
		{
			// Registering first means that any callback made during native construction already
			// finds this instance in the map.
			instanceId = AssignInstanceId(this);
			Disposing += CrossPromoComponent_Disposing;
            ConstructNative(instanceId, OnMatchAppsListsDelegate);
			IsAppsVerified = false;
			MatchedApps = new List<int>();
			MatchedAppsVerified = false;
			SynchronisationEstablished = false;
		}

		/// <summary>
		/// True only on a client whose room connection is not Connected; a headless scene never
		/// counts as disconnected.
		/// </summary>
		bool IsDisconnected {
			get {
				return !Scene.Headless && (Scene.RoomClient.State != RoomClientComponent.ConnectionState.Connected);
			}
		}
        
		void CrossPromoComponent_Disposing(){
			UnassignInstanceId(instanceId);
        }

		void Synchronization_OnSynchronizationReady ()
		{
			SynchronisationEstablished = true;
        }

		public override void OnStart ()
		{
			Scene.Synchronization.OnSynchronizationReady += new Action (Synchronization_OnSynchronizationReady);
		}

		public override void OnStop ()
		{
			// Removing a new Action works because delegates over the same method and target
			// compare equal.
			Scene.Synchronization.OnSynchronizationReady -= new Action (Synchronization_OnSynchronizationReady);
		}

		public override void OnUpdate ()
		{
			base.OnUpdate ();

			// IsAppsVerified latches to true, so the event fires at most once; conditions is true
			// when at least one app matched.
			if(SynchronisationEstablished && !IsAppsVerified && 
			   OnMatchedList != null &&
				!this.Scene.Headless &&
			    !IsDisconnected && MatchedAppsVerified) {
				
				bool conditions = MatchedApps.Count > 0;
                
				OnMatchedList (MatchedApps, conditions);
				
				IsAppsVerified = true;
			}
		}
		[RPC]
		public bool SetAppListEnhancedGame(string json, RPCContext context = null)
		{
			if(Scene.Headless && context != null){
				return false;
			}
			if(!this.Command("SetAppListEnhancedGame", json)) {
				return false;
			}

			// This call resolves to the one-argument overload, which sends the list to the native
			// object; headless scenes skip it.
			if(!Scene.Headless){
				SetAppListEnhancedGame(json);
			}
			return true;
		}

		#region NATIVE_STUBS

		[DllImport("nativeengine", EntryPoint = "CrossPromoComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CrossPromoComponent_Destruct(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CrossPromoComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CrossPromoComponent_Construct(int instance, OnMatchAppsLists onMatchAppsLists);

		[DllImport("nativeengine", EntryPoint = "CrossPromoComponent_SetAppListEnhancedGame", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CrossPromoComponent_SetAppListEnhancedGame(IntPtr self, string enhancedGameAppList);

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

		private void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				CrossPromoComponent_Destruct(self);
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

		/// <summary>
		/// With disposing false, as from the finalizer, the Disposing handlers are skipped and only
		/// the native object is released. The disposed flag stops a second run.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					Action handler = Disposing;
					if (handler != null)
					{
						handler();
					}
				}
				CloseHandle();
				disposed = true;
			}
		}

		~CrossPromoComponent()
		{
			Dispose2(false);
		}

		protected virtual void ConstructNative(int instance, OnMatchAppsLists onMatchAppsLists)
		{
			InitSelf(CrossPromoComponent_Construct(instance, onMatchAppsLists));
		}

		public void SetAppListEnhancedGame(string enhancedGameAppList)
		{
			CrossPromoComponent_SetAppListEnhancedGame(((INativeReference)this).Self, enhancedGameAppList);
		}

		private static int AssignInstanceId(CrossPromoComponent messageComponent)
		{
			int id = nextInstanceId;
			instancesIdMap[id] = messageComponent;
			nextInstanceId++;
			return id;
		}

		private static void UnassignInstanceId(int instanceId)
		{
			instancesIdMap.Remove(instanceId);
		}
		
		[MonoTouch.MonoPInvokeCallback (typeof (OnMatchAppsLists))]
		private static void MatchAppsListsStatic ( int instance, string matchAppsList)
		{

			if(instancesIdMap.ContainsKey(instance))
			{
				// Verified is set before the empty check, so a null or empty list still lets
				// OnUpdate fire, with conditions false.
				instancesIdMap[instance].MatchedAppsVerified = true;
                
				// For example, "[3, 7]\n" trims to "3, 7" and parses to 3 and 7. int.Parse accepts
				// the space before 7, but any other non-numeric entry throws.
				matchAppsList = matchAppsList.Trim (new char[] {'[', ']', '\n', ' '});

				if (matchAppsList == "null" || matchAppsList.Length == 0) return;

				string[] matchedAppList = matchAppsList.Split(new char[]{','});

                List<int> result = new List<int>();

				foreach(string str in matchedAppList){
					result.Add (int.Parse(str));
				}

				instancesIdMap[instance].MatchedApps = result;
            }
		}
		#endregion

	}
}
