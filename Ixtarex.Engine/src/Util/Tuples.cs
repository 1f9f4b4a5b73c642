/*
 * Groups of two, three or five values of independent types, set once by the constructor and
 * readable through properties whose setters are private. Each generic class has a static class of
 * the same name whose Create infers the type arguments. None overrides Equals or GetHashCode, so
 * two instances holding equal values still compare unequal.
 */
namespace Ixtarex.Util
{
	/// <summary>
	/// Two values, e.g. the arguments of an event sent to a menu.
	/// </summary>
	public class Pair<T1, T2>
	{
		public Pair(T1 first, T2 second)
		{
			First = first;
			Second = second;
		}

		public T1 First { get; private set; }

		public T2 Second { get; private set; }
	}

	public static class Pair
	{
		/// <summary>
		/// Pair.Create(3, "x") gives a Pair&lt;int, string&gt; with First 3 and Second "x", with no
		/// type arguments written out.
		/// </summary>
		public static Pair<T1, T2> Create<T1, T2>(T1 first, T2 second)
		{
			return new Pair<T1, T2>(first, second);
		}
	}

	public class Triple<T1, T2, T3>
	{
		public Triple(T1 first, T2 second, T3 third)
		{
			First = first;
			Second = second;
			Third = third;
		}

		public T1 First { get; private set; }

		public T2 Second { get; private set; }

		public T3 Third { get; private set; }
	}

	public static class Triple
	{
		public static Triple<T1, T2, T3> Create<T1, T2, T3>(T1 first, T2 second, T3 third)
		{
			return new Triple<T1, T2, T3>(first, second, third);
		}
	}

	public class Quintuple<T1, T2, T3, T4, T5>
	{
		public Quintuple(T1 first, T2 second, T3 third, T4 fourth, T5 fifth)
		{
			First = first;
			Second = second;
			Third = third;
			Fourth = fourth;
			Fifth = fifth;
		}

		public T1 First { get; private set; }

		public T2 Second { get; private set; }

		public T3 Third { get; private set; }

		public T4 Fourth { get; private set; }

		public T5 Fifth { get; private set; }
	}

	public static class Quintuple
	{
		public static Quintuple<T1, T2, T3, T4, T5> Create<T1, T2, T3, T4, T5>(T1 first, T2 second, T3 third, T4 fourth, T5 fifth)
		{
			return new Quintuple<T1, T2, T3, T4, T5>(first, second, third, fourth, fifth);
		}
	}
}
