/*
 * Bridges a native CRM object and the scene. It parses config JSON handed to SetCRMData, keeps the
 * point-cut actions, tags, campaign info and per-action firing timestamps, and matches game events
 * against them. Game calls such as LevelUp or EnterSection queue a PointCutTrigger in
 * delayedPointcuts. OnConstantUpdate counts each trigger down and, while the config is current,
 * point cuts are enabled and the CRM is ready, calls PointCut, which checks conditions, frequency
 * and time limits and forwards matches to the native object. Native callbacks arrive through
 * static delegates carrying an integer instance id, which instancesIdMap resolves to the live
 * component; several callbacks only set flags that the update methods act on later. Expiry is
 * tracked against the commander's timestamp, and the native handle is released through Dispose2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

using JsonFx.Json;

using MonoTouch;

namespace Ixtarex.Engine
{
	/// <summary>
	/// This component allows us to keep track of Point cuts and crm config
	/// </summary>
	[KeepInHeadlessMode(true)]
	public class CRMComponent : Component, IDisposable, INativeReference
	{
		/// <summary>
		/// Five-minute window used to seed ExpiryDate from the commander clock and to move it
		/// forward after each expiry, so while no config arrives the expiry handler runs again five
		/// minutes after the previous run.
		/// </summary>
		private static readonly TimeSpan STD_EXPIRATION_DELAY = TimeSpan.FromMinutes(5);
		/// <summary>
		/// Markers searched for inside each config tag in SetCRMData; a tag containing "_IAP_",
		/// "_RET_" and so on yields a CRMCampaignInfo stored under that marker.
		/// </summary>
		private readonly string[] categories = new[] { "IAP", "RET", "ADS", "GAME", "LOG" };
		/// <summary>
		/// Integer handed to native code instead of a managed reference; the static callbacks
		/// resolve it back to this component through instancesIdMap.
		/// </summary>
		private int instanceId;
		/// <summary>
		/// Only ever incremented by AssignInstanceId, so an id is not reused after its component is
		/// disposed.
		/// </summary>
		static int nextInstanceId = 0;
		/// <summary>
		/// Holds each component from construction until its Disposing handler removes the entry;
		/// callbacks for ids no longer in the map are ignored.
		/// </summary>
		static Dictionary<int, CRMComponent> instancesIdMap = new Dictionary<int, CRMComponent>();
		/// <summary>
		/// The callback delegates live in static fields so they stay reachable for as long as
		/// native code may call the function pointers made from them; a collected delegate would
		/// leave native code calling freed code. All instances share them and are told apart by the
		/// instance id argument.
		/// </summary>
		static OnIAPBuyRequestResponseFunction OnIAPBuyRequestResponseDelegate = new OnIAPBuyRequestResponseFunction(OnIAPBuyRequestResponse);
		static OnIAPBuyFunction OnIAPBuyDelegate = new OnIAPBuyFunction(OnIAPBuy);
		static OnIAPFailFunction OnIAPFailDelegate = new OnIAPFailFunction(OnIAPFail);
		static OnIAPUnavailableFunction OnIAPUnavailableDelegate = new OnIAPUnavailableFunction(OnIAPUnavailable);
		static OnCRMConfigReadyFunction OnCRMReadyDelegate = new OnCRMConfigReadyFunction(OnCRMReady);
		static OnTriggerPointCutFunction OnTriggerPointCutDelegate = new OnTriggerPointCutFunction(OnTriggerPointCut);
		static OnPointCutActionFunction OnPointCutActionDelegate = new OnPointCutActionFunction(OnPointCutAction);
		static OnRedirectEventFunction OnRedirectDelegate = new OnRedirectEventFunction(OnRedirectAction);
		static OnMustRefreshConfigFunction OnMustRefreshConfigDelegate = new OnMustRefreshConfigFunction(OnMustRefresh);
		/// <summary>
		/// Trimmed copy of the last changed config: SetCRMData sets the value of every key except
		/// "iap" and "pointcut_actions" to null.
		/// </summary>
		public JsonValue RawConfig;

		/// <summary>
		/// Indicates whether the CRM config has been received.
		/// </summary>
		[DoNotSerialize]
		public bool IsCRMReady { get; private set; }
		/// <summary>
		/// Cleared whenever a scene loads and set by SetCRMReady, so a queued ready flag does not
		/// run SetCRMReady a second time within the same scene.
		/// </summary>
		[DoNotSerialize]
		public bool HasSetCRMReadyThisScene { get; private set; }

		/// <summary>
		/// Date at which the current CRM config expires.
		/// </summary>
		[DoNotSerialize, PassCheckSum]
		public DateTime ExpiryDate { get; private set; }

		/// <summary>
		/// Stays true until SetCRMData finishes applying a config whose ConfigChanged is true; read
		/// through HasLaunch.
		/// </summary>
		bool launch = true;
		/// <summary>
		/// Boolean indicating if we know current CRMConfig expired
		/// </summary>
		/// <value><c>true</c> if this instance is crm expired config; otherwise, <c>false</c>.</value>
		[DoNotSerialize, PassCheckSum]
		public bool ConfigExpired { get; private set; }
		/// <summary>
		/// Keyed by point-cut action id. Each entry holds the unix-second times at which that
		/// action fired, kept in ascending order, plus the interval after which a time is dropped
		/// by DeleteExpiredLimits.
		/// </summary>
		[DoNotSerialize]
		public Dictionary<string, CRMLimit> CRMLimits { get; private set; }
		/// <summary>
		/// Rebuilt from the tags on every changed config and read by GetCampaignInfoByType.
		/// </summary>
		Dictionary<string, CRMCampaignInfo> campaignNames;
		/// <summary>
		/// Actions parsed from "pointcut_actions" in the current config; VerifyPointCutAction tests
		/// each of them against every point cut.
		/// </summary>
		List<PointCutAction> pointCutActions;
		/// <summary>
		/// Queue of point cuts waiting for their delay to run out; filled by the game-event methods
		/// and drained in OnConstantUpdate.
		/// </summary>
		List<PointCutTrigger> delayedPointcuts;
		[DoNotSerialize]
		public OfflineStoreData OfflineStore { get; private set; }
		[DoNotSerialize]
		public bool PointCutsEnabled { get; set; }
		[DoNotSerialize]
		public string[] Tags { get; private set; }
		CRMGameParameters gameParameters;

		/// <summary>
		/// Set from the native ready callback and consumed by OnConstantUpdate, so SetCRMReady runs
		/// in the update loop rather than inside the callback.
		/// </summary>
		bool mustSetCRMReady = false;
		/// <summary>
		/// Set from the native refresh callback and consumed by OnUpdate once no transactions are
		/// pending.
		/// </summary>
		bool mustUpdateCrmConfig = false;

		/// <summary>
		/// Gets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		[DoNotSerialize]
		public string ClientId { get; private set; }

		[DoNotSerialize]
		public bool IsGeolocationEnabled { get; private set; }

		public bool HasLaunch { get { return launch; } }

		public delegate void CRMExpiryEvent(CRMComponent component);

		CRMExpiryEvent crmExpiryHandler;
		/// <summary>
		/// Fired when the CRM config is expired.
		/// </summary>
		public event CRMExpiryEvent OnCRMExpiry
		{
			// Lock-free subscribe: read the current delegate, combine the new handler into it,
			// then swap it in only if the field still holds what was read; otherwise retry with
			// the newer value. Every event accessor in this class follows this pattern.
			add
			{
				CRMExpiryEvent crmExpiryEvent = crmExpiryHandler;
				CRMExpiryEvent previous;
				do
				{
					previous = crmExpiryEvent;
					CRMExpiryEvent updated = (CRMExpiryEvent)Delegate.Combine(previous, value);
					crmExpiryEvent = System.Threading.Interlocked.CompareExchange<CRMExpiryEvent>(ref crmExpiryHandler, updated, previous);
				}
				while (crmExpiryEvent != previous);
			}
			// Same retry loop with Delegate.Remove; removing a handler that was never added leaves
			// the list unchanged.
			remove
			{
				CRMExpiryEvent crmExpiryEvent = crmExpiryHandler;
				CRMExpiryEvent previous;
				do
				{
					previous = crmExpiryEvent;
					CRMExpiryEvent updated = (CRMExpiryEvent)Delegate.Remove(previous, value);
					crmExpiryEvent = System.Threading.Interlocked.CompareExchange<CRMExpiryEvent>(ref crmExpiryHandler, updated, previous);
				}
				while (crmExpiryEvent != previous);
			}
		}

		public delegate void CRMDataEvent(CRMComponent component);

		CRMDataEvent crmDataSetHandler;
		/// <summary>
		/// Fired when the CRM config is received or updated.
		/// </summary>
		public event CRMDataEvent OnCRMDataSet
		{
			add
			{
				CRMDataEvent crmdataEvent = crmDataSetHandler;
				CRMDataEvent previous;
				do
				{
					previous = crmdataEvent;
					CRMDataEvent updated = (CRMDataEvent)Delegate.Combine(previous, value);
					crmdataEvent = System.Threading.Interlocked.CompareExchange<CRMDataEvent>(ref crmDataSetHandler, updated, previous);
				}
				while (crmdataEvent != previous);
			}
			remove
			{
				CRMDataEvent crmdataEvent = crmDataSetHandler;
				CRMDataEvent previous;
				do
				{
					previous = crmdataEvent;
					CRMDataEvent updated = (CRMDataEvent)Delegate.Remove(previous, value);
					crmdataEvent = System.Threading.Interlocked.CompareExchange<CRMDataEvent>(ref crmDataSetHandler, updated, previous);
				}
				while (crmdataEvent != previous);
			}
		}

		/// <summary>
		/// Receives the actions that passed matching and time limits, the point-cut location and
		/// the JSON string the point cut was raised with.
		/// </summary>
		public delegate void PointCutActionTriggered(List<PointCutAction> actions, string location, string jsonValue);

		PointCutActionTriggered pointCutActionTriggeredHandler;
		/// <summary>
		/// Called when point-cut actions have been triggered.
		/// </summary>
		public event PointCutActionTriggered OnPointCutActionTriggered
		{
			add
			{
				PointCutActionTriggered pointCutActionTriggered = pointCutActionTriggeredHandler;
				PointCutActionTriggered previous;
				do
				{
					previous = pointCutActionTriggered;
					PointCutActionTriggered updated = (PointCutActionTriggered)Delegate.Combine(previous, value);
					pointCutActionTriggered = System.Threading.Interlocked.CompareExchange<PointCutActionTriggered>(ref pointCutActionTriggeredHandler, updated, previous);
				}
				while (pointCutActionTriggered != previous);
			}
			remove
			{
				PointCutActionTriggered pointCutActionTriggered = pointCutActionTriggeredHandler;
				PointCutActionTriggered previous;
				do
				{
					previous = pointCutActionTriggered;
					PointCutActionTriggered updated = (PointCutActionTriggered)Delegate.Remove(previous, value);
					pointCutActionTriggered = System.Threading.Interlocked.CompareExchange<PointCutActionTriggered>(ref pointCutActionTriggeredHandler, updated, previous);
				}
				while (pointCutActionTriggered != previous);
			}
		}

		public delegate void PointCutFunction(string location, string value);

		PointCutFunction pointCutHandler;
		/// <summary>
		/// Called whenever a point cut is fired.
		/// </summary>
		public event PointCutFunction OnPointCut
		{
			add
			{
				PointCutFunction pointCutFunction = pointCutHandler;
				PointCutFunction previous;
				do
				{
					previous = pointCutFunction;
					PointCutFunction updated = (PointCutFunction)Delegate.Combine(previous, value);
					pointCutFunction = System.Threading.Interlocked.CompareExchange<PointCutFunction>(ref pointCutHandler, updated, previous);
				}
				while (pointCutFunction != previous);
			}
			remove
			{
				PointCutFunction pointCutFunction = pointCutHandler;
				PointCutFunction previous;
				do
				{
					previous = pointCutFunction;
					PointCutFunction updated = (PointCutFunction)Delegate.Remove(previous, value);
					pointCutFunction = System.Threading.Interlocked.CompareExchange<PointCutFunction>(ref pointCutHandler, updated, previous);
				}
				while (pointCutFunction != previous);
			}
		}

		public delegate void EnterSectionFunction(string location);

		EnterSectionFunction enterSectionHandler;
		/// <summary>
		/// Called when a section is entered.
		/// </summary>
		public event EnterSectionFunction OnEnterSection
		{
			add
			{
				EnterSectionFunction enterSectionFunction = enterSectionHandler;
				EnterSectionFunction previous;
				do
				{
					previous = enterSectionFunction;
					EnterSectionFunction updated = (EnterSectionFunction)Delegate.Combine(previous, value);
					enterSectionFunction = System.Threading.Interlocked.CompareExchange<EnterSectionFunction>(ref enterSectionHandler, updated, previous);
				}
				while (enterSectionFunction != previous);
			}
			remove
			{
				EnterSectionFunction enterSectionFunction = enterSectionHandler;
				EnterSectionFunction previous;
				do
				{
					previous = enterSectionFunction;
					EnterSectionFunction updated = (EnterSectionFunction)Delegate.Remove(previous, value);
					enterSectionFunction = System.Threading.Interlocked.CompareExchange<EnterSectionFunction>(ref enterSectionHandler, updated, previous);
				}
				while (enterSectionFunction != previous);
			}
		}

		EnterSectionFunction exitSectionHandler;
		/// <summary>
		/// Called when a section is exited.
		/// </summary>
		public event EnterSectionFunction OnExitSection
		{
			add
			{
				EnterSectionFunction enterSectionFunction = exitSectionHandler;
				EnterSectionFunction previous;
				do
				{
					previous = enterSectionFunction;
					EnterSectionFunction updated = (EnterSectionFunction)Delegate.Combine(previous, value);
					enterSectionFunction = System.Threading.Interlocked.CompareExchange<EnterSectionFunction>(ref exitSectionHandler, updated, previous);
				}
				while (enterSectionFunction != previous);
			}
			remove
			{
				EnterSectionFunction enterSectionFunction = exitSectionHandler;
				EnterSectionFunction previous;
				do
				{
					previous = enterSectionFunction;
					EnterSectionFunction updated = (EnterSectionFunction)Delegate.Remove(previous, value);
					enterSectionFunction = System.Threading.Interlocked.CompareExchange<EnterSectionFunction>(ref exitSectionHandler, updated, previous);
				}
				while (enterSectionFunction != previous);
			}
		}

		/// <summary>
		/// Called when an IAP buy is reported.
		/// </summary>
		public EventHandler<JsonValue> OnIAPBuyEvent;

		/// <summary>
		/// Raised by RedirectAction with the native payload parsed as JSON.
		/// </summary>
		Action<JsonValue> redirectionHandler;
		/// <summary>
		/// Called when a redirection is requested.
		/// </summary>
		public event Action<JsonValue> RedirectionEvent
		{
			add
			{
				Action<JsonValue> action = redirectionHandler;
				Action<JsonValue> previous;
				do
				{
					previous = action;
					Action<JsonValue> updated = (Action<JsonValue>)Delegate.Combine(previous, value);
					action = System.Threading.Interlocked.CompareExchange<Action<JsonValue>>(ref redirectionHandler, updated, previous);
				}
				while (action != previous);
			}
			remove
			{
				Action<JsonValue> action = redirectionHandler;
				Action<JsonValue> previous;
				do
				{
					previous = action;
					Action<JsonValue> updated = (Action<JsonValue>)Delegate.Remove(previous, value);
					action = System.Threading.Interlocked.CompareExchange<Action<JsonValue>>(ref redirectionHandler, updated, previous);
				}
				while (action != previous);
			}
		}

		/// <summary>
		/// Raised from OnUpdate after the native side asked for a refresh and
		/// HasPendingTransactions has become false.
		/// </summary>
		Action mustRefreshConfigHandler;
		public event Action MustRefreshConfigEvent
		{
			add
			{
				Action action = mustRefreshConfigHandler;
				Action previous;
				do
				{
					previous = action;
					Action updated = (Action)Delegate.Combine(previous, value);
					action = System.Threading.Interlocked.CompareExchange<Action>(ref mustRefreshConfigHandler, updated, previous);
				}
				while (action != previous);
			}
			remove
			{
				Action action = mustRefreshConfigHandler;
				Action previous;
				do
				{
					previous = action;
					Action updated = (Action)Delegate.Remove(previous, value);
					action = System.Threading.Interlocked.CompareExchange<Action>(ref mustRefreshConfigHandler, updated, previous);
				}
				while (action != previous);
			}
		}
		/// <summary>
		/// When set, the next OnConstantUpdate clears it and calls EnterForeground, which queues a
		/// resumed launch point cut.
		/// </summary>
		[DoNotSerialize]
		public bool ExecuteResumePointCut { get; set; }
		[PassCheckSum]
		public DateTime UnsynchronizedTimesamp
		{
			get
			{
				// Reads GlueTimestamp as whole seconds since 1970-01-01; for example 86400 gives
				// 1970-01-02 00:00. The result has an unspecified DateTimeKind.
				return new DateTime(1970, 1, 1) + TimeSpan.FromSeconds((double)GlueTimestamp);
			}
		}



		/// <summary>
		/// Returns null before any config with tags has been applied, or when no tag carried the
		/// requested marker.
		/// </summary>
		public CRMCampaignInfo? GetCampaignInfoByType(string type)
		{
			CRMCampaignInfo crmCampaignInfo;
			if (campaignNames != null && campaignNames.TryGetValue(type, out crmCampaignInfo))
			{
				return new CRMCampaignInfo?(crmCampaignInfo);
			}
			return null;
		}

		/// <returns><c>true</c>, if client identifier was set, <c>false</c> otherwise.</returns>
		/// <param name="str">String.</param>
		[RPC]
		bool SetClientId(string str)
		{
			// checks if this can be called 
			if (!this.Command(("SetClientId"), new object[] { str }))
				return false;

			// This line and the next run only when this.Command returned true.
			ClientId = str;
			return true;
		}

		/// <summary>
		/// This function is called at start.
		/// </summary>
		public override void OnStart()
		{
			// OnStop removes the same three handlers; the two methods must stay paired so that no
			// handler stays attached to the GameApplication instance or the scene after the
			// component stops.
			base.OnStart();
			GameApplication.Instance.EnterForeground += GameApplication_EnterForeground;
			GameApplication.Instance.LoadingMenuStarted += GameApplication_LoadingMenuStarted;
			this.Scene.LoadedScene += Scene_LoadedScene;
		}

		/// <summary>
		/// This function is called at stop.
		/// </summary>
		public override void OnStop()
		{
			base.OnStop();
			GameApplication.Instance.EnterForeground -= GameApplication_EnterForeground;
			GameApplication.Instance.LoadingMenuStarted -= GameApplication_LoadingMenuStarted;
			this.Scene.LoadedScene -= Scene_LoadedScene;
		}

		/// <summary>
		/// Listeners run while ExpiryDate still lies in the past; ExpiryDate is then moved five
		/// minutes ahead of the commander time so OnConstantUpdate does not call this again on the
		/// next tick. ConfigExpired stays true until SetCRMData clears it.
		/// </summary>
		void SetExpired()
		{
			ConfigExpired = true;
			if (crmExpiryHandler != null)
			{
				crmExpiryHandler(this);
			}
			ExpiryDate = Scene.Commander.TimeStamp + STD_EXPIRATION_DELAY;
		}

		bool IsDisconnected
		{
			get
			{
				// Headless scenes never count as disconnected here, so they keep processing point
				// cuts regardless of room client state.
				return this.Scene.Headless == false && Scene.RoomClient.State != RoomClientComponent.ConnectionState.Connected;
			}
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();
			// ExpiryDate stays default until the commander reports a non-default time; the first
			// such tick seeds it to that time plus five minutes.
			if (ExpiryDate == default(DateTime))
			{
				if (Scene.Commander.TimeStamp != default(DateTime))
				{
					ExpiryDate = Scene.Commander.TimeStamp + STD_EXPIRATION_DELAY;
				}
			}
			// A negative difference means the expiry moment has passed; with both values still
			// default the difference is zero and nothing expires.
			if ((ExpiryDate - Scene.Commander.TimeStamp).TotalSeconds < 0)
			{
				SetExpired();
			}

			// Expiry is still checked while disconnected, but queued point cuts, the resume launch
			// and the ready flag wait until the connection returns.
			if (IsDisconnected)
				return;
			// The queue only drains while the config is current, point cuts are enabled and the
			// CRM is ready; otherwise entries keep their remaining delay.
			if (ConfigExpired == false && PointCutsEnabled && IsCRMReady && delayedPointcuts.Any())
			{
				bool firedAny = false;
				// Each qualifying tick decrements Delay, and an entry fires once the result is
				// zero or below; an entry queued with delay 1 fires on its first qualifying tick,
				// while Launch queues with a larger delay. After a removal, i is stepped back so
				// the entry that shifts into slot i is not skipped.
				for (int i = 0; i < delayedPointcuts.Count; i++)
				{
					var x = delayedPointcuts[i];
					if ((--x.Delay) <= 0)
					{
						PointCut(delayedPointcuts[i].Location, delayedPointcuts[i].Data);
						delayedPointcuts.RemoveAt(i);
						firedAny = true;
						--i;
					}
				}

				// On a non-server scene, any tick that fired at least one point cut also issues
				// the DummyCRMRPC command.
				if (!Scene.IsServer() && firedAny)
				{
					DummyCRMRPC();
				}
			}
			if (ExecuteResumePointCut)
			{
				ExecuteResumePointCut = false;
				EnterForeground();
			}
			if (mustSetCRMReady)
			{
				mustSetCRMReady = false;
				// A ready flag that arrives after SetCRMReady already ran in this scene is
				// dropped.
				if (!HasSetCRMReadyThisScene)
					SetCRMReady();
			}
		}


		public CRMComponent()
		{
			// The id must be assigned before ConstructNative, because native code receives it and
			// callbacks may look it up in instancesIdMap.
			instanceId = AssignInstanceId(this);
			OfflineStore = new OfflineStoreData(Scene);
			pointCutActions = new List<PointCutAction>();
			delayedPointcuts = new List<PointCutTrigger>();
			PointCutsEnabled = false;
			CRMLimits = new Dictionary<string, CRMLimit>();
			ConstructNative(instanceId, OnCRMReadyDelegate, OnPointCutActionDelegate, OnTriggerPointCutDelegate, OnIAPBuyDelegate, OnRedirectDelegate, OnIAPFailDelegate, OnIAPUnavailableDelegate, OnIAPBuyRequestResponseDelegate, OnMustRefreshConfigDelegate);
			// The component subscribes itself so that matched actions are forwarded to the native
			// object through AddPointCut_private.
			OnPointCutActionTriggered += CRMPointCutActionTriggered;
			gameParameters = new CRMGameParameters();

			// Disposing is raised from Dispose2, which runs this handler to remove the map entry.
			Disposing += CRMComponent_Disposing;
			Tags = new string[0];
			ExecuteResumePointCut = false;
			IsCRMReady = false;
			mustSetCRMReady = false;
		}


		void CRMComponent_Disposing()
		{
			// After removal, native callbacks carrying this id fail the ContainsKey check and are
			// ignored.
			UnassignInstanceId(instanceId);
		}

		/// <summary>
		/// CRM point cut action triggered.
		/// </summary>
		/// <param name="actions">Actions.</param>
		/// <param name="location">Location.</param>
		/// <param name="jsonValue">Json value.</param>
		private void CRMPointCutActionTriggered(List<PointCutAction> actions, string location, string jsonValue)
		{
			// Headless scenes still evaluate actions, but forward nothing to the native object.
			if (this.Scene.Headless)
				return;
			if (location == "close_popup")
				return; // no need to trigger popup_closed

			// Each matched action produces one native call with the same location and JSON, and
			// only the first of them asks for trigger logging; three matched actions give calls
			// flagged true, false, false.
			bool enableTriggerLog = true;
			foreach (PointCutAction action in actions)
			{
				AddPointCut_private(location, jsonValue, enableTriggerLog);
				enableTriggerLog = false;
			}
		}

		/// <summary>
		/// Sets the CRM data command.
		/// </summary>
		/// <returns><c>true</c>, if CR mD ata command was set, <c>false</c> otherwise.</returns>
		/// <param name="crmJson">Crm json.</param>
		/// <param name="context">RPC context.</param>
		[RPC]
		public bool SetCRMDataCommand(string crmJson, RPCContext context = null)
		{
			// A headless scene refuses the call when it arrives as an RPC, that is, with a
			// context, but accepts a direct call.
			if (this.Scene.Headless && context != null)
				return false;

			if (!this.Command(("SetCRMDataCommand"), new object[] { crmJson }))
				return false;

			return SetCRMData(crmJson);
		}

		/// <summary>
		/// Merges new firing times into CRMLimits. For an existing key, the union of both timestamp
		/// arrays is sorted ascending and keeps the old LimitMaxInterval; old [10, 20] and new [20,
		/// 30] give [10, 20, 30]. A new key takes the incoming entry as is.
		/// </summary>
		private void MergeLimits(Dictionary<string, CRMLimit> newLimits)
		{
			//using keys because it is expected that the number of keys will be very small
			foreach (var pair in newLimits)
			{
				if (CRMLimits.ContainsKey(pair.Key))
				{
					var oldLimits = CRMLimits[pair.Key];
					var newTimes = oldLimits.TimeStamps.Union(pair.Value.TimeStamps).Distinct().OrderBy(x => x).ToArray();
					CRMLimits[pair.Key] = new CRMLimit(newTimes, oldLimits.LimitMaxInterval);
				}
				else
				{
					CRMLimits[pair.Key] = pair.Value;
				}
			}
		}
		/// <summary>
		/// Sets the CRM data.
		/// </summary>
		/// <returns><c>true</c>, if CR mD ata was set, <c>false</c> otherwise.</returns>
		/// <param name="crmJson">Crm json.</param>
		public bool SetCRMData(string crmJson)
		{
			// A null or empty payload counts as success: it clears the expired flag and leaves the
			// config, actions and limits untouched.
			if (string.IsNullOrEmpty(crmJson))
			{
				ConfigExpired = false;
				return true;
			}
			CRMData crmData;
			try
			{
				// A CRMDataException leaves all state unchanged and returns false; other
				// exceptions propagate to the caller.
				crmData = new CRMData(JsonValue.FromJSONString(crmJson));
			}
			catch (CRMDataException)
			{
				return false;
			}

			// From here on the payload counts as received: ConfigExpired is cleared and limits are
			// merged even if the config itself did not change.
			ConfigExpired = false;
			MergeLimits(crmData.NewCRMLimits);
			if (!crmData.ConfigChanged)
			{
				DeleteExpiredLimits();
				return true;
			}

			JsonValue value = JsonValue.FromJSONString(crmData.JsonCRMConfig);
			// Returning here happens after the expired flag was cleared and limits were merged.
			if (value.IsNull()) return false;

			string isoDateTime;
			DateTime start;

			// The "expiry" value is parsed with invariant culture and converted to UTC. The
			// earlier of it and the current ExpiryDate is kept, so a config can bring expiry
			// forward but never push it back; a local 12:05 against a config 12:03 gives 12:03.
			if (value.TryGetValue(out isoDateTime, "expiry")
				&& DateTime.TryParse(isoDateTime, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AdjustToUniversal, out start))
			{
				// In case the client is not synchronized we could expire the config too soon if we don't check against current date.
				ExpiryDate = new DateTime(Math.Min(start.Ticks, ExpiryDate.Ticks));
			}

			// The action list is replaced wholesale; entries whose Parse returns false are dropped
			// silently.
			pointCutActions.Clear();
			foreach (JsonValue c in value.GetValue("pointcut_actions"))
			{
				PointCutAction pointCutAction = new PointCutAction();
				if (pointCutAction.Parse(c))
				{
					pointCutActions.Add(pointCutAction);
				}
			}

			OfflineStore.Parse(value.GetValue("offline_store"));

			// Geolocator "enabled" flag ready to be used
			IsGeolocationEnabled = false;

			// Game parameters are applied only when the "game" object passes HasKeyContain("_").
			// Geolocation was reset to false just above, so a config without
			// game.geolocation.enabled set to true leaves it disabled.
			JsonValue game = value.GetValue("game");
			if (!game.IsNull())
			{
				if (game.HasKeyContain("_"))
				{
					gameParameters.SetGameParameters(game, crmData.Etag);
				}
				if (!game["geolocation"].IsNull() && game["geolocation"]["enabled"].AsBool())
					IsGeolocationEnabled = true;
			}

		

			// The campaign map is recreated even when the config has no "tags", while Tags is only
			// replaced when "tags" is present, so the previous tags remain in that case.
			campaignNames = new Dictionary<string, CRMCampaignInfo>();
			string[] tags;

			if (value.TryGetValue(out tags, "tags"))
			{
				this.Tags = tags;

				foreach (string tag in tags)
				{
					foreach (string type in categories)
					{
						// Example: tag "summer_IAP_offer1" split on "_IAP_" gives ["summer",
						// "offer1"], stored as CRMCampaignInfo("summer", "offer1") under "IAP". A
						// later tag with the same marker overwrites it, and any pieces after the
						// second are ignored.
						string[] splits = tag.Split(new string[] { "_" + type + "_" }, StringSplitOptions.None);
						if (splits.Length > 1)
						{
							CRMCampaignInfo campaignInfo = new CRMCampaignInfo(splits[0], splits[1]);
							campaignNames[type] = campaignInfo;
						}
					}
				}
			}

			//clear old limits to avoid infinite growth
			DeleteExpiredLimits();

			// Reset crm 
			SetCRMConfig_private(crmData.JsonCRMConfig, crmData.Etag);
			// RawConfig is parsed again from the string rather than reusing value. ToArray copies
			// the keys before the loop, because the loop writes into RawConfig.
			RawConfig = JsonValue.FromJSONString(crmData.JsonCRMConfig);
			foreach (var key in RawConfig.Keys().Where(x => x != "iap" && x != "pointcut_actions").ToArray())
			{
				RawConfig[key] = null;// Loose memory ..
			}
			// Listeners run only after actions, limits, tags and the native config are all
			// updated, so they see a consistent state.
			if (crmDataSetHandler != null)
			{
				crmDataSetHandler(this);
			}
			launch = false;
			return true;
		}

		public bool IsPopupValid(string popupId)
		{
			// A popup id is valid only while the current config holds an action of type "popup"
			// with that id.
			if (pointCutActions.Find(X => X.type == "popup" && X.popupId == popupId) == null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// VerifyPointCutAction.
		/// </summary>
		/// <param name="location">Location.</param>
		/// <param name="jsonValue">Json value.</param>
		void VerifyPointCutAction(string location, string jsonValue)
		{
			// Unparsable JSON or a missing commander ends the check with no effect. The commander
			// check keeps GetCurrentUnixTime from throwing in the limit checks below.
			JsonValue option = JsonValue.FromJSONString(jsonValue);
			if (option.IsNull())
				return;
			if (Scene.Commander == null)
			{
				return;
			}

			List<PointCutAction> list = new List<PointCutAction>();
			foreach (PointCutAction item in pointCutActions)
			{
				// The time limit is only checked after the action has triggered. AddTimeLimit then
				// records the firing before listeners run, so each accepted action counts against
				// its own limit straight away.
				if (!PointCutTriggered(item, location, option) || !TimeLimitSatisfied(item))
				{
					continue;
				}
				AddTimeLimit(item);
				list.Add(item);
			}
			if (list.Count > 0 && pointCutActionTriggeredHandler != null)
			{
				pointCutActionTriggeredHandler(list, location, jsonValue);
			}
		}

		/// <summary>
		/// Alls the conditions met.
		/// </summary>
		/// <returns><c>true</c>, if conditions met was alled, <c>false</c> otherwise.</returns>
		/// <param name="condition">Condition.</param>
		/// <param name="locationValue">Location value.</param>
		bool AllConditionsMet(PointCutActionConditions condition, JsonValue locationValue)
		{
			// Returns true for an empty condition list; otherwise returns false at the first
			// condition whose Evaluate fails.
			foreach (PointCutCondition c in condition.conditions)
			{
				if (!c.Evaluate(locationValue))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Points the cut triggered.
		/// </summary>
		/// <returns><c>true</c>, if cut triggered was pointed, <c>false</c> otherwise.</returns>
		/// <param name="pointCutAction">Point cut action.</param>
		/// <param name="location">Location.</param>
		/// <param name="locationValue">Location value.</param>
		bool PointCutTriggered(PointCutAction pointCutAction, string location, JsonValue locationValue)
		{
			// An action with no condition groups never matches. Among the groups named after the
			// location, the first that matches decides: a group with no conditions matches
			// outright, and a group whose conditions fail is skipped so the next group with that
			// name can be tried.
			bool matched = false;
			if (pointCutAction.conditions.Count > 0)
			{
				foreach (PointCutActionConditions c in from X in pointCutAction.conditions
													   where X.name == location
													   select X)
				{
					if (c.conditions.Count > 0)
					{
						if (!AllConditionsMet(c, locationValue))
						{
							continue;
						}
						matched = true;
					}
					else
					{
						matched = true;
					}
					break;
				}
			}
			if (!matched)
			{
				return false;
			}
			// Frequency 0 never fires and 1 always fires. Any other value draws from the
			// commander's Random: with frequency 0.3, a draw of 0.25 fires and a draw of 0.4 does
			// not.
			if (pointCutAction.frequency == 0.0)
			{
				return false;
			}
			if (pointCutAction.frequency == 1.0)
			{
				return true;
			}
			double num = Scene.Commander.Random.NextDouble();
			return num <= pointCutAction.frequency;
		}

		/// <summary>
		/// Determines if Time limit is satisfied
		/// </summary>
		/// <returns><c>true</c>, if can be launch was in, <c>false</c> otherwise.</returns>
		/// <param name="pointCutAction">Point cut action.</param>
		bool TimeLimitSatisfied(PointCutAction pointCutAction)
		{
			// Passes at once when the action has no limits or no recorded firings. Otherwise, for
			// each limit whose max is at or below the recorded count, the oldest timestamp must be
			// at least interval seconds old. With max 2, interval 3600, stamps [1000, 2000] and
			// now 4000, the gap is 3000, so the check fails; at 4700 the gap is 3700 and it
			// passes.
			if (pointCutAction.limits.Count == 0 || !CRMLimits.ContainsKey(pointCutAction.id) || CRMLimits[pointCutAction.id].TimeStamps.Length == 0)
			{
				return true;
			}

			var timestamps = CRMLimits[pointCutAction.id].TimeStamps;

			double currentTime = GetCurrentUnixTime();

			// all limits needs to be validated
			foreach (PointCutLimit currrentLimit in pointCutAction.limits)
			{
				//the limit's maximum number of events has been reached
				if (currrentLimit.max <= timestamps.Length)
				{
					//NOTE: values must be ordered
					for (int i = 0; i < timestamps.Length; i++)
					{
						double currentTimestamp = timestamps[i];
						double timeDif = currentTime - currentTimestamp;
						if (i == 0 && timeDif < currrentLimit.interval)
						{
							return false;
						}
					}
				}
			}

			// Old timestamps are pruned only after a successful check.
			DeleteExpiredLimits();
			return true;
		}

		/// <summary>
		/// Deletes Expired limits
		/// </summary>
		void DeleteExpiredLimits()
		{
			// Counts the timestamps older than LimitMaxInterval and drops that many from the
			// front, which relies on the ascending order kept by MergeLimits and AddTimeLimit.
			// Example: stamps [100, 200, 900], interval 500, now 1000 gives ages 900, 800 and 100;
			// two are expired and [900] remains. A key whose stamps all expire is removed, and the
			// keys are copied first because entries change during the loop.
			double currentTime = GetCurrentUnixTime();
			foreach (var pair in CRMLimits.Keys.ToArray())
			{
				var crmLimit = CRMLimits[pair];
				int expiredCount = 0;
				for (int i = 0; i < crmLimit.TimeStamps.Length; i++)
				{
					double timeDif = currentTime - crmLimit.TimeStamps[i];
					if (timeDif > crmLimit.LimitMaxInterval)
					{
						++expiredCount;
					}
				}
				if (expiredCount > 0)
				{
					int newLength = crmLimit.TimeStamps.Length - expiredCount;
					double[] updatedTimestamps = new double[newLength];
					int updatedIndex = 0;
					for (int i = expiredCount; i < crmLimit.TimeStamps.Length; i++)
					{
						updatedTimestamps[updatedIndex] = (double)crmLimit.TimeStamps.GetValue(i);
						++updatedIndex;
					}

					if (updatedTimestamps.Length > 0)
					{
						var newEntry = new CRMLimit(updatedTimestamps, crmLimit.LimitMaxInterval);
						CRMLimits[pair] = newEntry;
					}
					else
					{
						CRMLimits.Remove(pair);
					}
				}
			}
		}

		/// <summary>
		/// Adds the time limit.
		/// </summary>
		/// <param name="pointCutAction">Point cut action.</param>
		void AddTimeLimit(PointCutAction pointCutAction)
		{
			// Actions without limits leave no record, so TimeLimitSatisfied passes them at once.
			if (pointCutAction.limits.Count == 0)
			{
				return;
			}

			//update limits
			double currentTime = GetCurrentUnixTime();

			// Builds a copy of the existing stamps with the current time appended; since the
			// commander time moves forward, the array stays ascending.
			double[] newTimeStamps = new double[1];
			int currentMaxLimit = 0;
			if (!CRMLimits.ContainsKey(pointCutAction.id))
			{
				newTimeStamps.SetValue(currentTime, 0);
			}
			else
			{
				newTimeStamps = new double[CRMLimits[pointCutAction.id].TimeStamps.Length + 1];
				for (int i = 0; i < CRMLimits[pointCutAction.id].TimeStamps.Length; i++)
				{
					newTimeStamps.SetValue(CRMLimits[pointCutAction.id].TimeStamps.GetValue(i), i);
				}
				newTimeStamps.SetValue(currentTime, CRMLimits[pointCutAction.id].TimeStamps.Length);
			}

			// The stored interval is the largest among the action's limits, for example 3600 from
			// intervals 60 and 3600. It replaces any interval stored earlier for this id.
			foreach (PointCutLimit currrentLimit in pointCutAction.limits)
			{
				currentMaxLimit = currentMaxLimit == 0 ? currrentLimit.interval : Math.Max(currentMaxLimit, currrentLimit.interval);
			}

			CRMLimit updatedEntry = new CRMLimit(newTimeStamps, currentMaxLimit);
			CRMLimits[pointCutAction.id] = updatedEntry;
		}

		public void EnableGeolocator()
		{
			// Geolocation is turned on only if the current config enabled it; DisableGeolocator
			// below acts regardless of the config.
			if (IsGeolocationEnabled)
				BITrackingManager.EnableGeoLocator();
		}

		public void DisableGeolocator()
		{
			BITrackingManager.DisableGeoLocator();
		}

		/// <summary>
		/// OnLevelUp.
		/// </summary>
		/// <param name="level">Level.</param>
		public void LevelUp(int level)
		{
			// Each game-event method below queues a trigger rather than firing at once, so
			// matching happens on a later OnConstantUpdate tick under its enable, ready and expiry
			// checks. This one sends {"level": level} with delay 1.
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary["level"] = level;
			delayedPointcuts.Add(new PointCutTrigger("level_up", dictionary, 1));
		}

		/// <summary>
		/// Items the used.
		/// </summary>
		/// <param name="item">Item.</param>
		public void ItemUsed(string item)
		{
			ResourceInventoryPointCut(item, "use");
		}

		/// <summary>
		/// Items the acquired.
		/// </summary>
		/// <param name="item">Item.</param>
		public void ItemAcquired(string item)
		{
			ResourceInventoryPointCut(item, "acquire");
		}

		/// <returns><c>true</c>, if not enough was itemed, <c>false</c> otherwise.</returns>
		/// <param name="item">Item.</param>
		[RPC]
		public bool ItemNotEnough(string item)
		{
			// checks if this can be called 
			if (!this.Command(("ItemNotEnough"), new object[] { item }))
				return false;

			// Unlike ItemUsed, ItemAcquired and ItemEmpty, this runs only after this.Command
			// accepts the call.
			ResourceInventoryPointCut(item, "not_enough_resources");
			return true;
		}

		/// <summary>
		/// Items the empty.
		/// </summary>
		/// <param name="item">Item.</param>
		public void ItemEmpty(string item)
		{
			ResourceInventoryPointCut(item, "resource_empty");
		}

		/// <summary>
		/// Resources the inventory point cut.
		/// </summary>
		/// <param name="item">Item.</param>
		/// <param name="pointCutName">Point cut name.</param>
		private void ResourceInventoryPointCut(string item, string pointCutName)
		{
			// Shared by the item methods above: the point-cut name varies and the payload is a
			// single "item" entry.
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary["item"] = item;
			delayedPointcuts.Add(new PointCutTrigger(pointCutName, dictionary, 1));
		}

		/// <summary>
		/// Launch the specified firstLaunch and resumed.
		/// </summary>
		/// <param name="firstLaunch">If set to <c>true</c> first launch.</param>
		/// <param name="resumed">If set to <c>true</c> resumed.</param>
		public void Launch(bool firstLaunch, bool resumed = false)
		{
			// Launch uses a delay of 15 ticks, longer than the delay of 1 used by the other
			// triggers, and sends first_launch and resumed flags.
			delayedPointcuts.Add(new PointCutTrigger("launch", new { first_launch = firstLaunch, resumed = resumed }, 15));
		}

		/// <summary>
		/// Pause.
		/// </summary>
		public void Pause()
		{
			// Queued with null data.
			delayedPointcuts.Add(new PointCutTrigger("pause", null, 1));
		}

		/// <summary>
		/// Items the unlocked.
		/// </summary>
		/// <param name="item">Item.</param>
		public void ItemUnlocked(string item)
		{
			// Uses the same "acquire" location as ItemAcquired, with the item carried by an
			// anonymous object instead of a dictionary.
			delayedPointcuts.Add(new PointCutTrigger("acquire", new { item = item }, 1));
		}

		/// <summary>
		/// OnMission finish.
		/// </summary>
		/// <param name="success">If set to <c>true</c> success.</param>
		/// <param name="missionid">Missionid.</param>
		public void MissionFinish(bool success, string missionid)
		{
			delayedPointcuts.Add(new PointCutTrigger("finish_mission", new { success = success, mission_id = missionid }, 1));
		}

		/// <summary>
		/// OnMission start.
		/// </summary>
		/// <param name="missionid">Missionid.</param>
		public void MissionStart(string missionid)
		{
			delayedPointcuts.Add(new PointCutTrigger("start_mission", new { mission_id = missionid }, 1));
		}

		/// <summary>
		/// Missions the aborted.
		/// </summary>
		/// <param name="missionid">Missionid.</param>
		public void MissionAborted(string missionid)
		{
			delayedPointcuts.Add(new PointCutTrigger("abort_mission", new { mission_id = missionid }, 1));
		}

		/// <summary>
		/// Missions the unlocked.
		/// </summary>
		/// <param name="missionid">Missionid.</param>
		public void MissionUnlocked(string missionid)
		{
			delayedPointcuts.Add(new PointCutTrigger("unlock_mission", new { mission_id = missionid }, 1));
		}

		public override void OnUpdate()
		{
			base.OnUpdate();
			// The refresh request stays pending across frames until native code reports no pending
			// transactions, and it is raised once.
			if (mustUpdateCrmConfig && !HasPendingTransactions)
			{
				mustUpdateCrmConfig = false;
				if (mustRefreshConfigHandler != null)
				{
					mustRefreshConfigHandler();
				}
			}
		}
		/// <summary>
		/// Nots the enough resource.
		/// </summary>
		/// <param name="item">Item.</param>
		public void NotEnoughResource(string item)
		{
			delayedPointcuts.Add(new PointCutTrigger("not_enough_resources", new { item = item }, 1));
		}

		/// <summary>
		/// Unlocks the achievement.
		/// </summary>
		/// <param name="id">Identifier.</param>
		/// <param name="firstTime">If set to <c>true</c> first time.</param>
		public void UnlockAchievement(string id, bool firstTime)
		{
			delayedPointcuts.Add(new PointCutTrigger("unlock_achievement", new { id = id, first_time = firstTime }, 1));
		}

		/// <summary>
		/// Resources the empty.
		/// </summary>
		/// <param name="resourceType">Resource type.</param>
		public void ResourceEmpty(string resourceType)
		{
			delayedPointcuts.Add(new PointCutTrigger("resource_empty", new { resource = resourceType }, 1));
		}

		/// <summary>
		/// Purchases the pointcut.
		/// </summary>
		/// <param name="store">Store.</param>
		/// <param name="item">Item.</param>
		/// <param name="quantity">Quantity.</param>
		private void PurchasePointcut(string store, string item, int quantity)
		{
			// Payload for "purchase": item, store and quantity. IapPurchase passes "online" and
			// OfflinePurchase passes "offline".
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary["item"] = item;
			dictionary["store"] = store;
			dictionary["quantity"] = quantity;
			delayedPointcuts.Add(new PointCutTrigger("purchase", dictionary, 1));
		}

		/// <summary>
		/// Iaps the purchase.
		/// </summary>
		/// <param name="item">Item.</param>
		/// <param name="quantity">Quantity.</param>
		public void IapPurchase(string item, int quantity)
		{
			PurchasePointcut("online", item, quantity);
		}

		/// <summary>
		/// Offlines the purchase.
		/// </summary>
		/// <param name="item">Item.</param>
		/// <param name="quantity">Quantity.</param>
		public void OfflinePurchase(string item, int quantity)
		{
			PurchasePointcut("offline", item, quantity);
		}

		/// <summary>
		/// Enters any section.
		/// </summary>
		/// <param name="section">Section.</param>
		public void EnterSection(string section)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary["section"] = section;
			delayedPointcuts.Add(new PointCutTrigger("enter_section", dictionary, 1));
			// Section listeners run right away, while the queued "enter_section" point cut is
			// matched on a later tick.
			if (enterSectionHandler != null)
			{
				enterSectionHandler(section);
			}
		}

		/// <summary>
		/// Exits any section.
		/// </summary>
		/// <param name="section">Section.</param>
		public void ExitSection(string section)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary["section"] = section;
			// Same as EnterSection, with "exit_section" and the OnExitSection listeners.
			delayedPointcuts.Add(new PointCutTrigger("exit_section", dictionary, 1));
			if (exitSectionHandler != null)
			{
				exitSectionHandler(section);
			}
		}

		/// <summary>
		/// Trigger a point cut.
		/// </summary>
		/// <param name="location">Location.</param>
		/// <param name="locationValue">Location value.</param>
		public void PointCut(string location, object locationValue)
		{
			// Serializes the value with JsonWriter and skips the point cut when serialization
			// yields null.
			string json = JsonWriter.Serialize(locationValue);
			if (json != null)
			{
				PointCut(location, json);
			}
		}

		/// <summary>
		/// Trigger a point cut with a jsonvalue string.
		/// </summary>
		/// <param name="location">location name of the point cut.</param>
		/// <param name="locationValue">locationvalue in a string format json compatible.</param>
		public void PointCut(string location, string locationValue)
		{
			// Actions are matched before OnPointCut listeners run. Listeners receive the raw
			// string even when it did not parse and nothing was matched.
			VerifyPointCutAction(location, locationValue);
			if (pointCutHandler != null)
			{
				pointCutHandler(location, locationValue);
			}
		}

		/// <summary>
		/// Hides any CRM popup when the loading menu starts.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		void GameApplication_LoadingMenuStarted(object sender, EventArgs e)
		{
			// Loading menu start forces any native popup to hide.
			ForceHidePopUp();
		}

		void Scene_LoadedScene(object sender, EventArgs e)
		{
			// Clearing the flag lets a ready state that is still set be applied once more in the
			// new scene.
			HasSetCRMReadyThisScene = false;
			if (Scene.Synchronization.IsClient)
			{
				// On clients, the native client id is sent through the SetClientId command, and an
				// already-ready CRM calls SetCRMReady again for this scene.
				SetClientId(GetClientId());
				if (IsCRMReady)
					SetCRMReady();
			}

		}

		/// <returns>The current unix time.</returns>
		double GetCurrentUnixTime()
		{
			// Every limit calculation depends on this method, so SetCRMData, TimeLimitSatisfied,
			// AddTimeLimit and DeleteExpiredLimits all throw while the scene has no commander.
			if (this.Scene.Commander == null)
			{
				throw new Exception("Server is not yet synchronize, it is called to soon!");
			}
			// Fractional seconds since 1970-01-01; a commander time of 1970-01-01 01:00 gives
			// 3600.
			return this.Scene.Commander.TimeStamp.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
		}



		public delegate void IAPBuyPointcutFunction(JsonValue jsonValue);
		IAPBuyPointcutFunction buyDelegate;

		[DoNotSerialize, PassCheckSum]
		public IAPBuyPointcutFunction BuyPointcutDelegate
		{
			get
			{
				// Falls back to DefaultIAPBuyPointcut while no delegate is set; assigning null
				// restores the default.
				if (buyDelegate == null) return DefaultIAPBuyPointcut;
				else return buyDelegate;
			}
			set
			{
				buyDelegate = value;
			}
		}

		void DefaultIAPBuyPointcut(JsonValue jsonValue)
		{
			// Reads "quantity" and "type" from the buy payload and queues an online purchase point
			// cut with the type as the item.
			int quantity = jsonValue["quantity"].AsInt();
			string text = jsonValue["type"].AsString();

			IapPurchase(text, quantity);
		}

		public void IAPBuy(JsonValue jsonValue)
		{
			// The purchase point cut is queued before OnIAPBuyEvent runs. OnIAPBuyEvent is a
			// public delegate field, not an event, so outside code can also replace it.
			BuyPointcutDelegate(jsonValue);
			if (OnIAPBuyEvent != null)
			{
				OnIAPBuyEvent(this, jsonValue);
			}
		}

		EventHandler<IAPBuyRequestResponseArgs> iapBuyRequestResponseHandler;
		/// <summary>
		/// Occurs when on IAP buy request response.
		/// </summary>
		public event EventHandler<IAPBuyRequestResponseArgs> IAPBuyRequestResponse
		{
			add
			{
				EventHandler<IAPBuyRequestResponseArgs> eventHandler = iapBuyRequestResponseHandler;
				EventHandler<IAPBuyRequestResponseArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<IAPBuyRequestResponseArgs> value2 = (EventHandler<IAPBuyRequestResponseArgs>)Delegate.Combine(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<IAPBuyRequestResponseArgs>>(ref iapBuyRequestResponseHandler, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler<IAPBuyRequestResponseArgs> eventHandler = iapBuyRequestResponseHandler;
				EventHandler<IAPBuyRequestResponseArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<IAPBuyRequestResponseArgs> value2 = (EventHandler<IAPBuyRequestResponseArgs>)Delegate.Remove(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<IAPBuyRequestResponseArgs>>(ref iapBuyRequestResponseHandler, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		/// <summary>
		/// Native callbacks are static methods marked MonoPInvokeCallback, which ahead-of-time
		/// compiled iOS builds require for reverse P/Invoke. Each one ignores instance ids that are
		/// not in instancesIdMap.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback(typeof(OnIAPBuyRequestResponseFunction))]
		static void OnIAPBuyRequestResponse(int instance, int responseCode, string str)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				CRMComponent crmComponent = instancesIdMap[instance];
				var args = new IAPBuyRequestResponseArgs();
				// The native integer is cast directly to ResponseCode.
				args.responseCode = (ResponseCode)(responseCode);
				args.errorMessage = str;
				if (crmComponent.iapBuyRequestResponseHandler != null)
				{
					crmComponent.iapBuyRequestResponseHandler(crmComponent, args);
				}
			}
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnIAPBuyFunction))]
		static void OnIAPBuy(int instance, string jsonStr)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				CRMComponent cRMComponent = instancesIdMap[instance];
				cRMComponent.IAPBuy(JsonValue.FromJSONString(jsonStr));
			}
		}

		EventHandler<IAPFailEventArgs> iapFailHandler;
		/// <summary>
		/// Occurs when on IAP fail event
		/// </summary>
		public event EventHandler<IAPFailEventArgs> IAPFailEvent
		{
			add
			{
				EventHandler<IAPFailEventArgs> eventHandler = iapFailHandler;
				EventHandler<IAPFailEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<IAPFailEventArgs> value2 = (EventHandler<IAPFailEventArgs>)Delegate.Combine(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<IAPFailEventArgs>>(ref iapFailHandler, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler<IAPFailEventArgs> eventHandler = iapFailHandler;
				EventHandler<IAPFailEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<IAPFailEventArgs> value2 = (EventHandler<IAPFailEventArgs>)Delegate.Remove(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<IAPFailEventArgs>>(ref iapFailHandler, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		public void IAPFail(IAPFailEventArgs args)
		{
			if (iapFailHandler != null)
			{
				iapFailHandler(this, args);
			}
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnIAPFailFunction))]
		static void OnIAPFail(int instance, string jsonStr)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				// The JSON must contain "transaction_error" and "response_code" as values that
				// cast to int, or the key lookup or cast throws; "transaction_limit_msg" is
				// optional.
				Dictionary<string, object> dictionary = JsonReader.Deserialize<Dictionary<string, object>>(jsonStr);
				IAPFailEventArgs args = new IAPFailEventArgs();
				args.errorCode = (int)dictionary["transaction_error"];
				args.responseCode = (ResponseCode)((int)dictionary["response_code"]);
				if (dictionary.ContainsKey("transaction_limit_msg"))
				{
					args.transactionLimitMessage = (string)dictionary["transaction_limit_msg"];
				}
				instancesIdMap[instance].IAPFail(args);
			}
		}

		EventHandler<JsonValue> iapUnavailableHandler;
		/// <summary>
		/// Occurs when on IAP unavailable event
		/// </summary>
		public event EventHandler<JsonValue> IAPUnavailableEvent
		{
			add
			{
				EventHandler<JsonValue> eventHandler = iapUnavailableHandler;
				EventHandler<JsonValue> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<JsonValue> value2 = (EventHandler<JsonValue>)Delegate.Combine(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<JsonValue>>(ref iapUnavailableHandler, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler<JsonValue> eventHandler = iapUnavailableHandler;
				EventHandler<JsonValue> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<JsonValue> value2 = (EventHandler<JsonValue>)Delegate.Remove(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<JsonValue>>(ref iapUnavailableHandler, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnIAPUnavailableFunction))]
		static void OnIAPUnavailable(int instance, string jsonStr)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				CRMComponent crmComponent = instancesIdMap[instance];
				if (crmComponent.iapUnavailableHandler != null)
				{
					crmComponent.iapUnavailableHandler(crmComponent, JsonValue.FromJSONString(jsonStr));
				}
			}
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnCRMConfigReadyFunction))]
		static void OnCRMReady(int instance, bool hasChanged)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				instancesIdMap[instance].CRMReadyFromGlue(hasChanged);
			}
		}

		public void CRMReadyFromGlue(bool hasChanged)
		{
			// Only sets the flag; OnConstantUpdate calls SetCRMReady on a later tick while
			// connected.
			mustSetCRMReady = true;
		}

		/// <returns><c>true</c>, if crmready was set, <c>false</c> otherwise.</returns>
		[RPC]
		public bool SetCRMReady()
		{
			if (!this.Command(("SetCRMReady")))
				return false;

			// Both flags are set only after the command passes.
			IsCRMReady = true;
			HasSetCRMReadyThisScene = true;
			return true;
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnPointCutActionFunction))]
		static void OnTriggerPointCut(int instance, string jsonStr)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				CRMComponent cRMComponent = instancesIdMap[instance];
				cRMComponent.TriggerPointCut(jsonStr);
			}
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnPointCutActionFunction))]
		static void OnPointCutAction(int instance, string action)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				CRMComponent cRMComponent = instancesIdMap[instance];
				cRMComponent.PointCutAction(action);
			}
		}

		public void PointCutAction(string action)
		{
		}

		public void TriggerPointCut(string jsonStr)
		{
			// Only a "close_popup" payload with a non-empty popup_id has an effect; any other
			// payload is parsed and ignored.
			JsonValue jsonValue = JsonValue.FromJSONString(jsonStr);
			if (jsonValue["name"].AsString() == "close_popup" && !string.IsNullOrEmpty(jsonValue["popup_id"].AsString()))
			{
				ClosePopupCommand(jsonValue["popup_id"].AsString());
			}
		}

		[RPC]
		public bool ClosePopupCommand(string popupId)
		{
			if (!this.Command(("ClosePopupCommand"), new object[] { popupId }))
				return false;

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary["popup_id"] = popupId;
			// The queued "close_popup" point cut is still matched against actions and passed to
			// OnPointCut listeners, but CRMPointCutActionTriggered does not forward it to native
			// code.
			delayedPointcuts.Add(new PointCutTrigger("close_popup", dictionary, 1));
			return true;
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnPointCutActionFunction))]
		static void OnRedirectAction(int instance, string action)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				instancesIdMap[instance].RedirectAction(action);
			}
		}

		public void RedirectAction(string action)
		{
			if (redirectionHandler != null)
			{
				// Listeners receive the native payload after FromJSONString parses it.
				redirectionHandler(JsonValue.FromJSONString(action));
			}
		}

		[MonoTouch.MonoPInvokeCallback(typeof(OnMustRefreshConfigFunction))]
		static void OnMustRefresh(int instance)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				instancesIdMap[instance].RefreshConfigAction();
			}
		}

		public void RefreshConfigAction()
		{
			// Deferred to OnUpdate, which raises MustRefreshConfigEvent once no transactions are
			// pending.
			mustUpdateCrmConfig = true;
		}
		/// <summary>
		/// Determines whether this instance is ads active.
		/// </summary>
		/// <returns><c>true</c> if this instance is ads active; otherwise, <c>false</c>.</returns>
		public bool AdsActive()
		{
			return gameParameters.AdsActive;
		}
		/// <summary>
		/// Determines whether this instance is ads disabled for PAU.
		/// </summary>
		/// <returns><c>true</c> if this instance is ads disabled for PAU; otherwise, <c>false</c>.</returns>
		public bool AdsDisabledForPAU()
		{
			return gameParameters.AdsDisabledForPAU;
		}
		static int AssignInstanceId(CRMComponent crmComponent)
		{
			// Ids start at 0 and grow by one per constructed component; the map entry stays until
			// disposal.
			int result = nextInstanceId;
			instancesIdMap[result] = crmComponent;
			nextInstanceId++;
			return result;
		}

		static void UnassignInstanceId(int instanceId)
		{
			instancesIdMap.Remove(instanceId);
		}

		private void GameApplication_EnterForeground(bool isEnterForeground)
		{
		}

		[RPC]
		public bool EnterForeground()
		{
			// After the command passes, this queues a resumed, non-first launch point cut with the
			// longer launch delay.
			if (!this.Command(("EnterForeground")))
				return false;

			Launch(false, true);
			return true;
		}

		/// <summary>
		/// Enter any section.
		/// </summary>
		/// <param name="sectionName">Section name.</param>
		[RPC]
		public bool EnterSectionCommand(string sectionName)
		{
			if (!this.Command(("EnterSectionCommand"), new object[] { sectionName }))
				return false;

			EnterSection(sectionName);
			return true;
		}

		/// <summary>
		/// Exit any section.
		/// </summary>
		/// <param name="sectionName">Section name.</param>
		[RPC]
		public bool ExitSectionCommand(string sectionName)
		{
			if (!this.Command(("ExitSectionCommand"), new object[] { sectionName }))
				return false;

			ExitSection(sectionName);
			return true;
		}

		public string GetCRMInfos()
		{
			// The native string is copied before DestroyNativeString frees it, so the order of
			// these lines matters. The result reads like "Ready True\nIAP : ..." and takes its IAP
			// section from Scene.CRM rather than from this instance.
			string infos = "Ready " + IsCRMReady_private() + "\n";
			IntPtr nativeIapSection = Scene.CRM.GetIAPSection();
			string iapSection = MoreMarshal.NativeStringToString(nativeIapSection);
			infos = infos + "IAP : " + iapSection;
			MoreMarshal.DestroyNativeString(nativeIapSection);
			return infos;
		}

		/// <summary>
		/// Dummys the CRMRPC.
		/// </summary>
		/// <returns>Always <c>true</c>.</returns>
		[RPC]
		bool DummyCRMRPC()
		{
			// The command's result is ignored and true is returned regardless.
			this.Command(("DummyCRMRPC"));
			return true;
		}

		public void ResetPointcuts()
		{
			// Only the queue is cleared; actions, limits and the ready state are kept.
			delayedPointcuts.Clear();
		}

		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get
			{
				// The handle passed to every native call below; CloseHandle sets it to zero.
				return self;
			}
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CRMComponent_Destruct(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "CRMComponent_GetJson", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CRMComponent_GetJson();

		[DoNotSerialize]
		IntPtr self;

		protected event global::System.Action Disposing
		{
			add
			{
				Action action = disposingHandler;
				Action previous;
				do
				{
					previous = action;
					Action updated = (Action)Delegate.Combine(previous, value);
					action = System.Threading.Interlocked.CompareExchange<Action>(ref disposingHandler, updated, previous);
				}
				while (action != previous);
			}
			remove
			{
				Action action = disposingHandler;
				Action previous;
				do
				{
					previous = action;
					Action updated = (Action)Delegate.Remove(previous, value);
					action = System.Threading.Interlocked.CompareExchange<Action>(ref disposingHandler, updated, previous);
				}
				while (action != previous);
			}
		}

		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}

		/// <summary>
		/// Destroys the native object at most once: the handle is zeroed after the call, so a
		/// second call does nothing.
		/// </summary>
		private void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				CRMComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			// Runs the Disposing listeners, which also remove the map entry, releases the native
			// object, and stops the finalizer from running afterwards.
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		Action disposingHandler;
		bool disposed;

		/// <summary>
		/// The disposed flag makes repeat calls no-ops. When called from the finalizer (disposing
		/// false), the Disposing listeners are skipped and only the native handle is released.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (disposed == false)
			{
				if (disposing)
				{
					Action action = disposingHandler;
					if (action != null)
					{
						action();
					}
				}
				CloseHandle();
				disposed = true;
			}
		}

		~CRMComponent()
		{
			Dispose2(false);
		}

		public static string GetJson()
		{
			// Static call that needs no instance handle; the returned ANSI string is copied into a
			// managed string.
			return Marshal.PtrToStringAnsi(CRMComponent_GetJson());
		}

		/// <summary>
		/// Delegate types whose signatures must match what native code calls; instances of them are
		/// passed to CRMComponent_Construct.
		/// </summary>
		public delegate void OnCRMConfigReadyFunction(int instance, bool hasChange);

		public delegate void OnIAPBuyFunction(int instance, string jsonStr);

		public delegate void OnIAPBuyRequestResponseFunction(int instance, int responseCode, string errorMessage);

		public delegate void OnIAPFailFunction(int instance, string jsonStr);

		public delegate void OnIAPUnavailableFunction(int instance, string jsonStr);

		public delegate void OnMustRefreshConfigFunction(int instance);

		public delegate void OnPointCutActionFunction(int instance, string action);

		public delegate void OnRedirectEventFunction(int instance, string action);

		public delegate void OnTriggerPointCutFunction(int instance, string jsonStr);

		[DllImport("nativeengine", EntryPoint = "CRMComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CRMComponent_Construct(int instance, OnCRMConfigReadyFunction onCRMReady, OnPointCutActionFunction onPointCutAction, OnTriggerPointCutFunction onTriggerPointCut, OnIAPBuyFunction onIAPBuy, OnRedirectEventFunction onRedirectEvent, OnIAPFailFunction onIAPFail, OnIAPUnavailableFunction onIAPUnavailable, OnIAPBuyRequestResponseFunction onIAPBuyRequestResponse, OnMustRefreshConfigFunction onMustRefreshConfig);

		/// <summary>
		/// Virtual so a subclass can replace native creation; the pointer returned by native code
		/// becomes the handle through InitSelf.
		/// </summary>
		protected virtual void ConstructNative(int instance, OnCRMConfigReadyFunction onCRMReady, OnPointCutActionFunction onPointCutAction, OnTriggerPointCutFunction onTriggerPointCut, OnIAPBuyFunction onIAPBuy, OnRedirectEventFunction onRedirectEvent, OnIAPFailFunction onIAPFail, OnIAPUnavailableFunction onIAPUnavailable, OnIAPBuyRequestResponseFunction onIAPBuyRequestResponse, OnMustRefreshConfigFunction onMustRefreshConfig)
		{
			InitSelf(CRMComponent_Construct(instance, onCRMReady, onPointCutAction, onTriggerPointCut, onIAPBuy, onRedirectEvent, onIAPFail, onIAPUnavailable, onIAPBuyRequestResponse, onMustRefreshConfig));
		}

		/// <summary>
		/// The native bool is marshalled as a single byte, while the default bool marshalling uses
		/// a four-byte value.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "CRMComponent_IsCRMReady_private", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool CRMComponent_IsCRMReady_private(IntPtr self);

		protected bool IsCRMReady_private()
		{
			return CRMComponent_IsCRMReady_private(((INativeReference)this).Self);
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_AddPointCut_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CRMComponent_AddPointCut_private(IntPtr self, string location, string dataJson, [MarshalAs(UnmanagedType.U1)] bool enableTriggerLog);

		protected void AddPointCut_private(string location, string dataJson, [MarshalAs(UnmanagedType.U1)] bool enableTriggerLog)
		{
			CRMComponent_AddPointCut_private(((INativeReference)this).Self, location, dataJson, enableTriggerLog);
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_SetCRMConfig_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CRMComponent_SetCRMConfig_private(IntPtr self, string newCRMConfig, string etag);

		protected void SetCRMConfig_private(string newCRMConfig, string etag)
		{
			CRMComponent_SetCRMConfig_private(((INativeReference)this).Self, newCRMConfig, etag);
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_SetDataCenter", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CRMComponent_SetDataCenter(IntPtr self, string dataCenterName, string dataCenterCountry);

		public void SetDataCenter(string dataCenterName, string dataCenterCountry)
		{
			CRMComponent_SetDataCenter(((INativeReference)this).Self, dataCenterName, dataCenterCountry);
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_GetDataCenter", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CRMComponent_GetDataCenter(IntPtr self);

		public string GetDataCenter()
		{
			// PtrToStringAnsi copies the native string and returns null for a zero pointer.
			return Marshal.PtrToStringAnsi(CRMComponent_GetDataCenter(((INativeReference)this).Self));
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_GetClientId", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CRMComponent_GetClientId(IntPtr self);

		public string GetClientId()
		{
			return Marshal.PtrToStringAnsi(CRMComponent_GetClientId(((INativeReference)this).Self));
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_CheckForGameVersionUpdate", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CRMComponent_CheckForGameVersionUpdate(IntPtr self);

		public IntPtr CheckForGameVersionUpdate()
		{
			// Returns the raw native pointer; interpreting it is left to the caller.
			return CRMComponent_CheckForGameVersionUpdate(((INativeReference)this).Self);
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_IsVersionUpdateRequired", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool CRMComponent_IsVersionUpdateRequired(IntPtr self);

		public bool IsVersionUpdateRequired()
		{
			return CRMComponent_IsVersionUpdateRequired(((INativeReference)this).Self);
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_IsVersionUpdateOptional", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool CRMComponent_IsVersionUpdateOptional(IntPtr self);

		public bool IsVersionUpdateOptional()
		{
			return CRMComponent_IsVersionUpdateOptional(((INativeReference)this).Self);
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_SetVersionUpdateStatus", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CRMComponent_SetVersionUpdateStatus(IntPtr self, string status);

		public void SetVersionUpdateStatus(string status)
		{
			CRMComponent_SetVersionUpdateStatus(((INativeReference)this).Self, status);
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_SetVersionUpdateStatusMessage", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CRMComponent_SetVersionUpdateStatusMessage(IntPtr self, string newMessage);

		public void SetVersionUpdateStatusMessage(string newMessage)
		{
			CRMComponent_SetVersionUpdateStatusMessage(((INativeReference)this).Self, newMessage);
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_GetUpdateStatusMessage", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CRMComponent_GetUpdateStatusMessage(IntPtr self);

		public string GetUpdateStatusMessage()
		{
			return Marshal.PtrToStringAnsi(CRMComponent_GetUpdateStatusMessage(((INativeReference)this).Self));
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_GetIAPSection", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CRMComponent_GetIAPSection(IntPtr self);

		public IntPtr GetIAPSection()
		{
			// Returns a raw native string pointer; GetCRMInfos copies it and then frees it with
			// MoreMarshal.DestroyNativeString.
			IntPtr result = default(IntPtr);
			result = CRMComponent_GetIAPSection(((INativeReference)this).Self);
			return result;
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_AreIAPLimitationsActive", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool CRMComponent_AreIAPLimitationsActive(IntPtr self);

		public bool AreIAPLimitationsActive()
		{
			bool result = false;
			result = CRMComponent_AreIAPLimitationsActive(((INativeReference)this).Self);
			return result;
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_GetHasPendingTransactions", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool CRMComponent_GetHasPendingTransactions(IntPtr self);

		[PassCheckSum]
		public bool HasPendingTransactions
		{
			get
			{
				// Queried from native code on each read; OnUpdate reads it every frame while a
				// refresh is pending.
				return CRMComponent_GetHasPendingTransactions(((INativeReference)this).Self);
			}
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_GetGlueTimestamp", CallingConvention = CallingConvention.Cdecl)]
		private static extern uint CRMComponent_GetGlueTimestamp(IntPtr self);

		[PassCheckSum]
		public uint GlueTimestamp
		{
			get
			{
				// Raw native seconds value, converted to a date by UnsynchronizedTimesamp.
				return CRMComponent_GetGlueTimestamp(((INativeReference)this).Self);
			}
		}

		[DllImport("nativeengine", EntryPoint = "CRMComponent_ForceHidePopUp", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CRMComponent_ForceHidePopUp(IntPtr self);

		public void ForceHidePopUp()
		{
			CRMComponent_ForceHidePopUp(((INativeReference)this).Self);
		}
	}
}
