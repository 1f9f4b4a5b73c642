using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// The player's popup queue: unlocks, level ups, tutorial dialogues and other popups are
	/// queued with a priority and shown one at a time in the build phase, the most urgent first
	/// and, within a priority, in the order they were queued. Serializable popups are saved with
	/// the player and survive a restart; non-serializable ones (whose data holds live objects)
	/// do not. While blocked, nothing new is shown.
	/// </summary>
	[Component("Game Specific/Player/Unlock Notification")]
	public class UnlockNotificationComponent : Component
	{
		/// <summary>
		/// Lower values are shown first.
		/// </summary>
		public enum PopupPriority
		{
			EnterName,
			Tutorial,
			Unlock,
			WorldMapUnlock,
			LevelUp,
			Other,
			RateMe,
		}

		public class UnlockNotificationDisplayedArgs : EventArgs
		{
			/// <summary>
			/// What the shown popup unlocks (for a building, its BuildingName).
			/// </summary>
			public string Unlocked { get; set; }
		}

		/// <summary>
		/// One queued popup: the HUD event that shows it and the data sent with it.
		/// </summary>
		public class QueuedPopup
		{
			public string EventName { get; set; }
			public PopupPriority Priority { get; set; }
			public Dictionary<string, object> Data { get; set; }
			public string Unlocked { get; set; }
		}

		/// <summary>
		/// The HUD event of the dialogues, which report their end through DialogEnded rather than
		/// a popup close.
		/// </summary>
		private const string DialogueEvent = "SHOW_DIALOGUE";
		private const string LevelUpEvent = "SHOW_LEVEL_UP";

		private readonly List<QueuedPopup> nonSerializablePopups = new List<QueuedPopup>();
		private QueuedPopup currentPopup;
		private bool blocked;
		private bool? pendingBlocking;
		private PopupPriority? requiredPriority;
		private HUDComponent hud;
		private object popupClosedListener;

		public event EventHandler<UnlockNotificationDisplayedArgs> OnUnlockNotificationDisplayed;

		/// <summary>
		/// Saved with the player.
		/// </summary>
		public List<QueuedPopup> SerializablePopups { get; set; }

		public UnlockNotificationComponent()
		{
			SerializablePopups = new List<QueuedPopup>();
		}

		/// <summary>
		/// True while a queued popup is on screen; taps on the base are ignored meanwhile.
		/// </summary>
		public bool ShowingPopups
		{
			get { return currentPopup != null; }
		}

		public bool ShowingOrWillShowLevelUpPanel
		{
			get { return (currentPopup != null && currentPopup.EventName == LevelUpEvent) || AllQueued().Any(x => x.EventName == LevelUpEvent); }
		}

		public override void OnStart()
		{
			base.OnStart();

			var gameplay = Scene.GetGameplay();
			hud = gameplay != null ? gameplay.GetComponent<HUDComponent>() : null;
			if (hud != null)
				popupClosedListener = hud.AddEventListener("ON_POPUP_CLOSE", new Action<Dictionary<string, object>>(OnPopupClosed));
		}

		public override void OnStop()
		{
			base.OnStop();

			if (hud != null && popupClosedListener != null)
				hud.RemoveEventListener(popupClosedListener);
			popupClosedListener = null;
			hud = null;
			currentPopup = null;
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			if (pendingBlocking.HasValue)
			{
				blocked = pendingBlocking.Value;
				pendingBlocking = null;
			}

			ShowNext();
		}

		/// <summary>
		/// Takes effect on the next update.
		/// </summary>
		public void SetPopupBlocking(bool block)
		{
			pendingBlocking = block;
		}

		/// <summary>
		/// Takes effect at once; unblocking shows the next popup right away.
		/// </summary>
		public void SetPopupBlockingImmediately(bool block)
		{
			pendingBlocking = null;
			blocked = block;
			if (!block)
				ShowNext();
		}

		/// <summary>
		/// Announces that a popup of this priority is about to be queued: until one is shown,
		/// popups of lower priority wait.
		/// </summary>
		public void RequireQueuedEventBlocking(PopupPriority priority)
		{
			requiredPriority = priority;
		}

		public void QueueSerializablePopup(string eventName, PopupPriority priority, Dictionary<string, object> data)
		{
			SerializablePopups.Add(new QueuedPopup { EventName = eventName, Priority = priority, Data = data });
		}

		public void QueueSerializablePopupImmediately(string eventName, PopupPriority priority, Dictionary<string, object> data)
		{
			QueueSerializablePopup(eventName, priority, data);
			ShowNext();
		}

		/// <summary>
		/// OnUnlockNotificationDisplayed names unlocked when this popup is shown.
		/// </summary>
		public void QueueUnlockSerializablePopupImmediately(string unlocked, string eventName, PopupPriority priority, Dictionary<string, object> data)
		{
			SerializablePopups.Add(new QueuedPopup { EventName = eventName, Priority = priority, Data = data, Unlocked = unlocked });
			ShowNext();
		}

		public void QueueNonSerializablePopup(string eventName, PopupPriority priority, Dictionary<string, object> data)
		{
			nonSerializablePopups.Add(new QueuedPopup { EventName = eventName, Priority = priority, Data = data });
		}

		public void QueueNonSerializablePopupImmediately(string eventName, PopupPriority priority, Dictionary<string, object> data)
		{
			QueueNonSerializablePopup(eventName, priority, data);
			ShowNext();
		}

		public void ShowLevelUpPopup(int level)
		{
			QueueSerializablePopupImmediately(LevelUpEvent, PopupPriority.LevelUp, new Dictionary<string, object> { { "level", level } });
		}

		public void ShowUnlockBuilding(BuildingComponent building)
		{
			QueueUnlockSerializablePopupImmediately(building.BuildingName, "SHOW_COMING_SOON_POPUP", PopupPriority.Unlock, new Dictionary<string, object>
			{
				{ "title", building.DisplayNameId },
				{ "img", building.MenuIcon },
				{ "name", building.DisplayNameId },
				{ "desc", building.DescriptionId }
			});
		}

		/// <summary>
		/// The HUD reports the end of a queued dialogue; the next popup may follow.
		/// </summary>
		public void DialogEnded()
		{
			if (currentPopup != null && currentPopup.EventName == DialogueEvent)
				PopupDone();
		}

		private void OnPopupClosed(Dictionary<string, object> data)
		{
			if (currentPopup != null && currentPopup.EventName != DialogueEvent)
				PopupDone();
		}

		private void PopupDone()
		{
			currentPopup = null;
			ShowNext();
		}

		private IEnumerable<QueuedPopup> AllQueued()
		{
			return SerializablePopups.Concat(nonSerializablePopups);
		}

		private void ShowNext()
		{
			if (currentPopup != null || blocked || hud == null)
				return;
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build)
				return;

			// OrderBy is stable, so popups of one priority keep their queue order (serializable
			// ones first).
			var next = AllQueued()
				.Where(x => !requiredPriority.HasValue || x.Priority <= requiredPriority.Value)
				.OrderBy(x => x.Priority)
				.FirstOrDefault();
			if (next == null)
				return;

			if (!SerializablePopups.Remove(next))
				nonSerializablePopups.Remove(next);

			if (requiredPriority.HasValue && next.Priority == requiredPriority.Value)
				requiredPriority = null;

			currentPopup = next;
			hud.DispatchEvent(next.EventName, next.Data ?? new Dictionary<string, object>(), false);

			if (next.Unlocked != null && OnUnlockNotificationDisplayed != null)
				OnUnlockNotificationDisplayed(this, new UnlockNotificationDisplayedArgs { Unlocked = next.Unlocked });
		}
	}
}
