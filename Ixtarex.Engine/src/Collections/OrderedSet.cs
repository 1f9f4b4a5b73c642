using System.Collections;
using System.Collections.Generic;

namespace Ixtarex.Collections
{
	/// <summary>
	/// A set kept sorted by a comparer. Items are placed by binary search when added; membership
	/// and removal go by equality, so an item can still be removed after its sort key changed.
	/// </summary>
	public class OrderedSet<T> : IEnumerable<T>
	{
		private readonly List<T> items = new List<T>();
		private readonly HashSet<T> members = new HashSet<T>();
		private readonly IComparer<T> comparer;

		public OrderedSet(IEnumerable<T> items, IComparer<T> comparer)
		{
			this.comparer = comparer ?? Comparer<T>.Default;
			AddRange(items);
		}

		/// <summary>
		/// Returns false, and changes nothing, if the item is already in the set.
		/// </summary>
		public bool Add(T item)
		{
			if (!members.Add(item))
				return false;

			var index = items.BinarySearch(item, comparer);
			// Equal keys go after the existing ones, so items that compare equal keep the order
			// they were added in.
			if (index < 0)
				index = ~index;
			else
				while (index < items.Count && comparer.Compare(items[index], item) == 0)
					index++;
			items.Insert(index, item);
			return true;
		}

		public void AddRange(IEnumerable<T> items)
		{
			if (items == null)
				return;
			foreach (var item in items)
				Add(item);
		}

		public bool Remove(T item)
		{
			if (!members.Remove(item))
				return false;
			items.Remove(item);
			return true;
		}

		/// <summary>
		/// Walks a copy, so items may be added or removed meanwhile: added ones come on the next
		/// walk, removed ones are skipped.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			foreach (var item in items.ToArray())
				if (members.Contains(item))
					yield return item;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
