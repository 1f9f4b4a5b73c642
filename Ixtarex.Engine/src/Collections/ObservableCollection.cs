using System;
using System.Collections;
using System.Collections.Generic;

namespace Ixtarex.Collections
{
	/// <summary>
	/// Receives the changes of an ObservableCollection, before and after each one. index is the
	/// position the item is inserted at or removed from.
	/// </summary>
	public interface ICollectionObserver<T>
	{
		void OnBeforeItemAdded(ObservableCollection<T> sender, T item, int index);

		void OnItemAdded(ObservableCollection<T> sender, T item, int index);

		void OnBeforeItemRemoved(ObservableCollection<T> sender, T item, int index);

		void OnItemRemoved(ObservableCollection<T> sender, T item, int index);
	}

	/// <summary>
	/// Event data for an item added to or removed from a list, with the index it had there.
	/// </summary>
	public class IndexedListItemArgs<T> : Ixtarex.Util.ItemEventArgs<T>
	{
		public IndexedListItemArgs(T item, int index)
			: base(item)
		{
			Index = index;
		}

		public int Index { get; private set; }
	}

	/// <summary>
	/// A list that tells its observer of every insertion and removal. Each change is made one item
	/// at a time, so Clear and replacing an item through the indexer report every item they
	/// remove or add.
	/// </summary>
	public abstract class ObservableCollection<T> : IList<T>, IReadOnlyList<T>
	{
		private readonly List<T> items = new List<T>();
		private readonly ICollectionObserver<T> observer;

		protected ObservableCollection()
		{
		}

		protected ObservableCollection(ICollectionObserver<T> observer)
		{
			this.observer = observer;
		}

		public int Count
		{
			get { return items.Count; }
		}

		bool ICollection<T>.IsReadOnly
		{
			get { return false; }
		}

		public T this[int index]
		{
			get { return items[index]; }
			set
			{
				RemoveAt(index);
				Insert(index, value);
			}
		}

		public void Add(T item)
		{
			Insert(items.Count, item);
		}

		public void Insert(int index, T item)
		{
			if (index < 0 || index > items.Count)
				throw new ArgumentOutOfRangeException("index");

			if (observer != null)
				observer.OnBeforeItemAdded(this, item, index);

			items.Insert(index, item);

			if (observer != null)
				observer.OnItemAdded(this, item, index);
			OnItemAdded(item, index);
		}

		public bool Remove(T item)
		{
			var index = items.IndexOf(item);
			if (index < 0)
				return false;

			RemoveAt(index);
			return true;
		}

		public void RemoveAt(int index)
		{
			var item = items[index];

			if (observer != null)
				observer.OnBeforeItemRemoved(this, item, index);

			items.RemoveAt(index);

			if (observer != null)
				observer.OnItemRemoved(this, item, index);
			OnItemRemoved(item, index);
		}

		/// <summary>
		/// Removes the items from the last to the first, so each reported index is still valid.
		/// </summary>
		public void Clear()
		{
			for (var i = items.Count - 1; i >= 0; i--)
				RemoveAt(i);
		}

		public int IndexOf(T item)
		{
			return items.IndexOf(item);
		}

		public bool Contains(T item)
		{
			return items.Contains(item);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			items.CopyTo(array, arrayIndex);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		protected virtual void OnItemAdded(T item, int index)
		{
		}

		protected virtual void OnItemRemoved(T item, int index)
		{
		}
	}

	/// <summary>
	/// An ObservableCollection that also raises ItemAdded and ItemRemoved after its observer has
	/// been told.
	/// </summary>
	public class ObservableList<T> : ObservableCollection<T>
	{
		public ObservableList()
		{
		}

		public ObservableList(ICollectionObserver<T> observer)
			: base(observer)
		{
		}

		public event Action<IndexedListItemArgs<T>> ItemAdded;

		public event Action<IndexedListItemArgs<T>> ItemRemoved;

		protected override void OnItemAdded(T item, int index)
		{
			var handler = ItemAdded;
			if (handler != null)
				handler(new IndexedListItemArgs<T>(item, index));
		}

		protected override void OnItemRemoved(T item, int index)
		{
			var handler = ItemRemoved;
			if (handler != null)
				handler(new IndexedListItemArgs<T>(item, index));
		}
	}
}
