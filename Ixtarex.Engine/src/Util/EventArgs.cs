using System;

namespace Ixtarex.Util
{
	/// <summary>
	/// Event data carrying one item, e.g. the scene that was added or the peer that connected.
	/// </summary>
	public class ItemEventArgs<T> : EventArgs
	{
		public ItemEventArgs(T item)
		{
			Item = item;
		}

		public T Item { get; private set; }
	}

	public delegate void ItemEventHandler<T>(object sender, ItemEventArgs<T> e);

	/// <summary>
	/// Event data for a value that was replaced: OldValue is the value before, NewValue after.
	/// </summary>
	public class ValueChangedEventArgs<T> : EventArgs
	{
		public ValueChangedEventArgs(T oldValue, T newValue)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}

		public T OldValue { get; private set; }

		public T NewValue { get; private set; }
	}

	public delegate void ValueChangedEventHandler<T>(object sender, ValueChangedEventArgs<T> e);
}
