/*
 * Holds a fixed set of values in generic classes of one, four, six, seven, eight and ten type
 * parameters, each with read-only properties named First onwards that its constructor sets once.
 * The non-generic MultiReturn class builds the one- and seven-value forms by type inference, so
 * callers need not spell out the type arguments. Nothing is shared between instances; each is
 * built whole and not changed afterwards.
 */
namespace Game
{
	// The values that one event sends to a menu (HUDComponent.DispatchEvent, CreateFloatingElement):
	// the menu's ASValue writes an object as one dictionary entry per public property, so the menu
	// reads them as First, Second, ... as it does for Ixtarex.Util.Pair and Triple (used for two and three values).
	public class MultiReturn<T1>
	{
		public MultiReturn(T1 first)
		{
			First = first;
		}

		/// <summary>
		/// The private setter keeps the value fixed after construction; renaming the property
		/// changes the key the menu reads, so menu code and this name must change together.
		/// </summary>
		public T1 First { get; private set; }
	}

	public class MultiReturn<T1, T2, T3, T4>
	{
		/// <summary>
		/// Arguments map by position to the property of the same ordinal with no checks, so a null
		/// or default value passes through unchanged.
		/// </summary>
		public MultiReturn(T1 first, T2 second, T3 third, T4 fourth)
		{
			First = first;
			Second = second;
			Third = third;
			Fourth = fourth;
		}

		public T1 First { get; private set; }

		public T2 Second { get; private set; }

		public T3 Third { get; private set; }

		public T4 Fourth { get; private set; }
	}

	public class MultiReturn<T1, T2, T3, T4, T5, T6>
	{
		public MultiReturn(T1 first, T2 second, T3 third, T4 fourth, T5 fifth, T6 sixth)
		{
			First = first;
			Second = second;
			Third = third;
			Fourth = fourth;
			Fifth = fifth;
			Sixth = sixth;
		}

		public T1 First { get; private set; }

		public T2 Second { get; private set; }

		public T3 Third { get; private set; }

		public T4 Fourth { get; private set; }

		public T5 Fifth { get; private set; }

		public T6 Sixth { get; private set; }
	}

	public class MultiReturn<T1, T2, T3, T4, T5, T6, T7>
	{
		public MultiReturn(T1 first, T2 second, T3 third, T4 fourth, T5 fifth, T6 sixth, T7 seventh)
		{
			First = first;
			Second = second;
			Third = third;
			Fourth = fourth;
			Fifth = fifth;
			Sixth = sixth;
			Seventh = seventh;
		}

		public T1 First { get; private set; }

		public T2 Second { get; private set; }

		public T3 Third { get; private set; }

		public T4 Fourth { get; private set; }

		public T5 Fifth { get; private set; }

		public T6 Sixth { get; private set; }

		public T7 Seventh { get; private set; }
	}

	public class MultiReturn<T1, T2, T3, T4, T5, T6, T7, T8>
	{
		public MultiReturn(T1 first, T2 second, T3 third, T4 fourth, T5 fifth, T6 sixth, T7 seventh, T8 eighth)
		{
			First = first;
			Second = second;
			Third = third;
			Fourth = fourth;
			Fifth = fifth;
			Sixth = sixth;
			Seventh = seventh;
			Eighth = eighth;
		}

		public T1 First { get; private set; }

		public T2 Second { get; private set; }

		public T3 Third { get; private set; }

		public T4 Fourth { get; private set; }

		public T5 Fifth { get; private set; }

		public T6 Sixth { get; private set; }

		public T7 Seventh { get; private set; }

		public T8 Eighth { get; private set; }
	}

	/// <summary>
	/// Each property keeps its own type parameter, so Tenth can differ in type from First.
	/// </summary>
	public class MultiReturn<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>
	{
		public MultiReturn(T1 first, T2 second, T3 third, T4 fourth, T5 fifth, T6 sixth, T7 seventh, T8 eighth, T9 ninth, T10 tenth)
		{
			First = first;
			Second = second;
			Third = third;
			Fourth = fourth;
			Fifth = fifth;
			Sixth = sixth;
			Seventh = seventh;
			Eighth = eighth;
			Ninth = ninth;
			Tenth = tenth;
		}

		public T1 First { get; private set; }

		public T2 Second { get; private set; }

		public T3 Third { get; private set; }

		public T4 Fourth { get; private set; }

		public T5 Fifth { get; private set; }

		public T6 Sixth { get; private set; }

		public T7 Seventh { get; private set; }

		public T8 Eighth { get; private set; }

		public T9 Ninth { get; private set; }

		public T10 Tenth { get; private set; }
	}

	/// <summary>
	/// A static non-generic class may share the name of the generic ones because C# tells them
	/// apart by their count of type parameters.
	/// </summary>
	public static class MultiReturn
	{
		public static MultiReturn<T1> Create<T1>(T1 first)
		{
			return new MultiReturn<T1>(first);
		}

		/// <summary>
		/// Type arguments come from the arguments, so Create(1, "a", 2f, ...) yields a
		/// MultiReturn&lt;int, string, float, ...&gt; with First 1 and Second "a".
		/// </summary>
		public static MultiReturn<T1, T2, T3, T4, T5, T6, T7> Create<T1, T2, T3, T4, T5, T6, T7>(T1 first, T2 second, T3 third, T4 fourth, T5 fifth, T6 sixth, T7 seventh)
		{
			return new MultiReturn<T1, T2, T3, T4, T5, T6, T7>(first, second, third, fourth, fifth, sixth, seventh);
		}
	}
}
