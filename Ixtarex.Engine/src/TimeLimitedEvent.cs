/*
 * Base for scheduled events. Initialize reads the shared metadata and the start and end dates from
 * JSON and keeps the scene, whose commander timestamp drives the status properties. Subclasses
 * supply the template type and the playability check.
 */
using System;
using Ixtarex.Engine;

namespace Ixtarex.Engine 
{
	public abstract class TimeLimitedEvent 
	{
		public int TemplateVersion { get; private set; } 
		public int Revision { get; private set; }
		public string Id { get; private set; }
		public string Type { get; private set; }
		public string Lang { get; private set; }
		public string Title { get; private set; }
		public string Description { get; private set; }
		public string Summary { get; private set; }
		public DateTime StartDate { get; private set; }
		public DateTime EndDate { get; private set; }
		public bool IsInProgress { 
			get {
				if (scene == null || scene.Commander == null) {
					return false;
				}
				// Finished means strictly after EndDate, so at exactly EndDate the event is still
				// in progress.
				return StartDate <= scene.Commander.TimeStamp && !IsFinished;
			}
		}
		public bool IsFinished {
			get {
				if (scene == null || scene.Commander == null) {
					return false;
				}
				return EndDate < scene.Commander.TimeStamp;
			}
		}
		public TimeSpan TimeLeft
		{
			get
			{
				// Without a scene or commander, the status properties report not in progress, not
				// finished and zero time left.
				if (scene == null || scene.Commander == null)
					return TimeSpan.Zero;
                
				TimeSpan timeLeft;
				// Before the start, this counts down to StartDate; while in progress, it counts
				// down to EndDate. After the end, StartDate minus now is negative, and the clamp
				// below returns zero.
				if (IsInProgress)
				{
					timeLeft = EndDate - scene.Commander.TimeStamp;
				}
				else {
					timeLeft = StartDate - scene.Commander.TimeStamp;
				}
				
				if (timeLeft < TimeSpan.Zero) {
					timeLeft = TimeSpan.Zero;
				}
				return timeLeft;
			}
		}
		protected Scene scene;

		public abstract string GetTemplateType();

		public abstract bool IsPlayable();

		public virtual bool Initialize(JsonValue value, Scene currentScene)
		{
			SerializerJson serializer = new SerializerJson();

			Type = value.SafeGetValue<string>("event_type", string.Empty);
			TemplateVersion = value.SafeGetValue<int>("template_version",0);
			Revision = value.SafeGetValue<int>("version", 0);
			Id = value.SafeGetValue<string>("id", null);
			// Missing fields default to an empty type, zero versions, language "en" and null for
			// the text fields.
			Lang = value.SafeGetValue<string>("lang", "en");
			Title = value.SafeGetValue<string>("title", null);
			Description = value.SafeGetValue<string>("description", null);
			Summary = value.SafeGetValue<string>("summary", null);
			
			StartDate = (DateTime)serializer.ReadValue(value.SafeGetValue<string>("start_date",null), Template.dateTimeType);
			EndDate = (DateTime)serializer.ReadValue(value.SafeGetValue<string>("end_date", null), Template.dateTimeType);
			scene = currentScene;

			return true;
		}

		public struct Reward
		{
			public string Item { get; set; }
			public int Quantity { get; set; }
		}
	}
}
