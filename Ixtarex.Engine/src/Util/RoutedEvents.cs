using System;
using System.Collections.Generic;

namespace Ixtarex.Util
{
	/// <summary>
	/// Identifies a routed event. Instances are compared by reference, so each event is declared
	/// once as a static readonly field and shared by everyone who raises or handles it.
	/// </summary>
	public class RoutedEvent<T> where T : RoutedEventArgs
	{
	}

	/// <summary>
	/// Base of all routed event data. Source is the node the event was raised on; it is set by
	/// RoutedEvents.RaiseEvent before any handler runs.
	/// </summary>
	public class RoutedEventArgs : EventArgs
	{
		/// <summary>
		/// Shared instance for events that carry no data. Its Source is overwritten on each raise.
		/// </summary>
		public static readonly new RoutedEventArgs Empty = new RoutedEventArgs();

		public object Source { get; set; }
	}

	/// <summary>
	/// Handles a routed event. sender is the node the handler was added to, which is the raising
	/// node or one of its ancestors.
	/// </summary>
	public delegate void RoutedEventHandler<in T>(object sender, T args) where T : RoutedEventArgs;

	/// <summary>
	/// A node of the route a raised event travels: the event goes from the raising node up through
	/// each Parent until a node has none.
	/// </summary>
	public interface IRoutedEventNode
	{
		IRoutedEventNode Parent { get; }

		/// <summary>
		/// Returns the handler table of this node. When create is false and the node has no table
		/// yet, null is returned.
		/// </summary>
		IRoutedEventNodeHandlers GetRoutedEventNodeHandlers(bool create);
	}

	/// <summary>
	/// Handlers of one node, per routed event.
	/// </summary>
	public interface IRoutedEventNodeHandlers
	{
		void AddHandler(object routedEvent, Delegate handler);

		void RemoveHandler(object routedEvent, Delegate handler);

		/// <summary>
		/// A copy of the handlers registered for the event, in the order they were added, or null
		/// if there are none.
		/// </summary>
		Delegate[] GetHandlers(object routedEvent);
	}

	/// <summary>
	/// Handlers are kept in lists, not combined delegates, because a handler for a base args type
	/// may be added under a derived event type (RoutedEventHandler is contravariant) and
	/// Delegate.Combine refuses delegates of different runtime types.
	/// </summary>
	public class RoutedEventNodeHandlers : IRoutedEventNodeHandlers
	{
		private readonly Dictionary<object, List<Delegate>> handlers = new Dictionary<object, List<Delegate>>();

		public void AddHandler(object routedEvent, Delegate handler)
		{
			List<Delegate> list;
			if (!handlers.TryGetValue(routedEvent, out list))
			{
				list = new List<Delegate>();
				handlers[routedEvent] = list;
			}
			list.Add(handler);
		}

		/// <summary>
		/// Removes the last registration equal to handler, as removing from an event does.
		/// </summary>
		public void RemoveHandler(object routedEvent, Delegate handler)
		{
			List<Delegate> list;
			if (!handlers.TryGetValue(routedEvent, out list))
				return;

			var index = list.LastIndexOf(handler);
			if (index >= 0)
				list.RemoveAt(index);
			if (list.Count == 0)
				handlers.Remove(routedEvent);
		}

		public Delegate[] GetHandlers(object routedEvent)
		{
			List<Delegate> list;
			if (!handlers.TryGetValue(routedEvent, out list))
				return null;
			return list.ToArray();
		}
	}

	/// <summary>
	/// Adds, removes and raises routed events on IRoutedEventNode objects. A raised event bubbles:
	/// the handlers of the raising node run first, then those of its parent, and so on up to the
	/// root (for the engine: component, game object, parent objects, scene).
	/// </summary>
	public static class RoutedEvents
	{
		public static void AddHandler<T>(IRoutedEventNode node, RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs
		{
			if (routedEvent == null)
				throw new ArgumentNullException("routedEvent");
			if (handler == null)
				return;

			node.GetRoutedEventNodeHandlers(true).AddHandler(routedEvent, handler);
		}

		public static void RemoveHandler<T>(IRoutedEventNode node, RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs
		{
			if (routedEvent == null || handler == null)
				return;

			var handlers = node.GetRoutedEventNodeHandlers(false);
			if (handlers != null)
				handlers.RemoveHandler(routedEvent, handler);
		}

		public static void RaiseEvent<T>(IRoutedEventNode node, RoutedEvent<T> routedEvent, T args) where T : RoutedEventArgs
		{
			if (routedEvent == null)
				throw new ArgumentNullException("routedEvent");
			if (args == null)
				throw new ArgumentNullException("args");

			args.Source = node;

			for (var current = node; current != null; current = current.Parent)
			{
				var handlers = current.GetRoutedEventNodeHandlers(false);
				if (handlers == null)
					continue;

				// The handlers are copied once per node, so handlers added or removed by a running
				// handler take effect from the next raise on.
				var nodeHandlers = handlers.GetHandlers(routedEvent);
				if (nodeHandlers == null)
					continue;

				foreach (var handler in nodeHandlers)
					((RoutedEventHandler<T>)handler)(current, args);
			}
		}
	}
}
