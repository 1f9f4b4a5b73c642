using System;
using System.Collections.Generic;

namespace Ixtarex.Util
{
	/// <summary>
	/// Sequence helpers that System.Linq lacks.
	/// </summary>
	public static class MoreLinq
	{
		public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
		{
			foreach (var item in source)
				action(item);
		}

		/// <summary>
		/// The first item with the smallest key. Not an extension method, so it never competes
		/// with System.Linq's Enumerable.MinBy. Throws on an empty sequence.
		/// </summary>
		public static T MinBy<T, TKey>(IEnumerable<T> source, Func<T, TKey> keySelector)
		{
			T result;
			if (!TryGetBy(source, keySelector, -1, out result))
				throw new InvalidOperationException("Sequence contains no elements");
			return result;
		}

		/// <summary>
		/// The first item with the smallest key, or default(T) for an empty sequence.
		/// </summary>
		public static T MinByOrDefault<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
		{
			T result;
			TryGetBy(source, keySelector, -1, out result);
			return result;
		}

		/// <summary>
		/// The first item with the largest key, or default(T) for an empty sequence.
		/// </summary>
		public static T MaxByOrDefault<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
		{
			T result;
			TryGetBy(source, keySelector, 1, out result);
			return result;
		}

		/// <summary>
		/// A shallow copy of the list.
		/// </summary>
		public static List<T> Clone<T>(this List<T> list)
		{
			return new List<T>(list);
		}

		/// <summary>
		/// Groups runs of equal items: A,A,B becomes (A,2),(B,1).
		/// </summary>
		public static IEnumerable<Tuple<T, int>> RunLengthEncode<T>(this IEnumerable<T> source)
		{
			var comparer = EqualityComparer<T>.Default;
			var count = 0;
			var current = default(T);
			foreach (var item in source)
			{
				if (count > 0 && comparer.Equals(item, current))
				{
					count++;
					continue;
				}
				if (count > 0)
					yield return Tuple.Create(current, count);
				current = item;
				count = 1;
			}
			if (count > 0)
				yield return Tuple.Create(current, count);
		}

		/// <summary>
		/// Expands runs: (A,2),(B,1) becomes A,A,B.
		/// </summary>
		public static IEnumerable<T> RunLengthDecode<T>(this IEnumerable<Tuple<T, int>> source)
		{
			foreach (var run in source)
				for (var i = 0; i < run.Item2; i++)
					yield return run.Item1;
		}

		/// <summary>
		/// sign -1 keeps the smallest key, 1 the largest; on ties the earlier item stays.
		/// </summary>
		private static bool TryGetBy<T, TKey>(IEnumerable<T> source, Func<T, TKey> keySelector, int sign, out T result)
		{
			var comparer = Comparer<TKey>.Default;
			var found = false;
			var bestKey = default(TKey);
			result = default(T);
			foreach (var item in source)
			{
				var key = keySelector(item);
				if (!found || comparer.Compare(key, bestKey) * sign > 0)
				{
					found = true;
					bestKey = key;
					result = item;
				}
			}
			return found;
		}
	}
}
