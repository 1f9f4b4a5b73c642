using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Holds the time limited events sent by the server. Each event's "event_type" picks the
	/// TimeLimitedEvent subclass (engine or game) whose GetTemplateType returns it; events of an
	/// unknown type, or that fail to initialize, are dropped.
	/// </summary>
	[Component("Global Components/Time Limited Events", true)]
	[KeepInHeadlessMode(true)]
	public class TimeLimitedEventsComponent : Component
	{
		/// <summary>
		/// Raised each time a new list of events has been received.
		/// </summary>
		public event EventHandler OnReceiveEvents;

		private List<TimeLimitedEvent> events = new List<TimeLimitedEvent>();

		private static Dictionary<string, Type> eventTypes;

		[DoNotSerialize]
		public IReadOnlyList<TimeLimitedEvent> Events { get { return events.AsReadOnly(); } }

		/// <summary>
		/// Replaces the events with the ones in semEvents (a JSON array of events, or an object
		/// holding them), through the server command flow so every peer gets the same list.
		/// </summary>
		[RPC]
		public bool ResetSEMEvents(ServerData semEvents = null)
		{
			if (!this.ServerCommand("ResetSEMEvents", semEvents))
			{
				return false;
			}

			SetEvents(semEvents != null ? semEvents.Data as string : null);
			return true;
		}

		/// <summary>
		/// Replaces the events with the ones in the JSON text and raises OnReceiveEvents.
		/// </summary>
		private void SetEvents(string json)
		{
			var received = new List<TimeLimitedEvent>();
			if (!string.IsNullOrEmpty(json))
			{
				foreach (JsonValue value in JsonValue.FromJSONString(json))
				{
					var timeLimitedEvent = CreateEvent(value);
					if (timeLimitedEvent != null)
						received.Add(timeLimitedEvent);
				}
			}
			events = received;

			if (OnReceiveEvents != null)
				OnReceiveEvents(this, EventArgs.Empty);
		}

		public List<T> GetInProgressEvents<T>() where T : TimeLimitedEvent
		{
			return events.OfType<T>().Where(x => x.IsInProgress).ToList();
		}

		/// <summary>
		/// The events not in progress: those yet to start and those finished.
		/// </summary>
		public List<T> GetFutureAndFinishedEvents<T>() where T : TimeLimitedEvent
		{
			return events.OfType<T>().Where(x => !x.IsInProgress).ToList();
		}

		/// <summary>
		/// The event of type T with the id, or null.
		/// </summary>
		public T GetEventById<T>(string id) where T : TimeLimitedEvent
		{
			return events.OfType<T>().FirstOrDefault(x => x.Id == id);
		}

		private TimeLimitedEvent CreateEvent(JsonValue value)
		{
			string type = value.SafeGetValue<string>("event_type", string.Empty);
			Type eventType;
			if (!EventTypes.TryGetValue(type, out eventType))
				return null;

			var timeLimitedEvent = (TimeLimitedEvent)Activator.CreateInstance(eventType);
			return timeLimitedEvent.Initialize(value, Scene) ? timeLimitedEvent : null;
		}

		/// <summary>
		/// Template type to class, over the concrete TimeLimitedEvent classes with a parameterless
		/// constructor in the engine and game assemblies; built once.
		/// </summary>
		private static Dictionary<string, Type> EventTypes
		{
			get
			{
				if (eventTypes == null)
				{
					var types = new Dictionary<string, Type>();
					var assemblies = new List<Assembly> { typeof(TimeLimitedEvent).Assembly };
					if (ComponentAssemblies.GameAssembly != null)
						assemblies.Add(ComponentAssemblies.GameAssembly);
					foreach (var assembly in assemblies.Distinct())
					{
						foreach (var type in assembly.GetTypes())
						{
							if (type.IsAbstract || !typeof(TimeLimitedEvent).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
								continue;
							var instance = (TimeLimitedEvent)Activator.CreateInstance(type);
							var templateType = instance.GetTemplateType();
							if (!string.IsNullOrEmpty(templateType) && !types.ContainsKey(templateType))
								types[templateType] = type;
						}
					}
					eventTypes = types;
				}
				return eventTypes;
			}
		}
	}
}
