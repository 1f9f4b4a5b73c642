/*
 * Holds an int whose backing field stores a rotated and XORed form instead of the plain number. A
 * private property decodes that form on each read and encodes on each write. The arithmetic and
 * comparison operators decode their operands and work on plain ints; arithmetic results are
 * wrapped in a new instance, while ++ and -- re-encode in place and return the same object.
 * Implicit conversions both ways let an instance stand in wherever an int is expected.
 */
namespace Game.Components.Utils
{
    public class ProtectedInt
    {
        /// <summary>
        /// Rotation count shared by getter and setter; the getter's right rotation undoes the
        /// setter's left rotation only because both use this value and 32 minus it.
        /// </summary>
        static int s_EncodeRotateBits = 7;
        static int s_EncodeXorKey = 196796400;

        /// <summary>
        /// Encoded form only; reading this field directly yields a scrambled number, so all access
        /// goes through ProtectedValue.
        /// </summary>
        int _protectedValue;

        int ProtectedValue
        {
            get
            {
                // Decoding reverses the setter's steps in the opposite order, XOR first and then
                // rotate right; doing them in the setter's order would return wrong values.
                int actual = _protectedValue;
                actual ^= s_EncodeXorKey;
                // The unsigned cast makes the right shift logical, so the sign bit is not copied
                // into the high bits and the rotation stays exact for negative numbers.
                actual = (int)((uint)actual >> s_EncodeRotateBits) | (actual << (32 - s_EncodeRotateBits));
                return actual;
            }
            set
            {
                // Rotates left by 7 bits before the XOR, e.g. 1 becomes 128; for a negative value
                // the top 7 bits wrap around to the bottom.
                value = (value << s_EncodeRotateBits) | (int)((uint)value >> (32 - s_EncodeRotateBits));
                value ^= s_EncodeXorKey;
                _protectedValue = value;
            }
        }

        public ProtectedInt(int value)
        {
            ProtectedValue = value;
        }
        
        /// <summary>
        /// Sums follow plain int rules, so overflow wraps in an unchecked context; a null operand
        /// throws NullReferenceException when it is decoded.
        /// </summary>
        public static ProtectedInt operator + (ProtectedInt a, ProtectedInt b)
        {
            return new ProtectedInt(a.ProtectedValue + b.ProtectedValue);
        }
        
        public static ProtectedInt operator + (int a, ProtectedInt b)
        {
            return new ProtectedInt(a + b.ProtectedValue);
        }
        
        public static ProtectedInt operator + (ProtectedInt a, int b)
        {
            return new ProtectedInt(a.ProtectedValue + b);
        }

		/// <summary>
		/// Changes the operand itself and returns it, so every reference to this instance sees the
		/// new value, unlike + which allocates a new instance.
		/// </summary>
		public static ProtectedInt operator ++(ProtectedInt a)
		{
			a.ProtectedValue = a.ProtectedValue + 1;
			return a;
		}

		public static ProtectedInt operator -(ProtectedInt a, ProtectedInt b)
		{
			return new ProtectedInt(a.ProtectedValue - b.ProtectedValue);
		}

		public static ProtectedInt operator -(int a, ProtectedInt b)
		{
			return new ProtectedInt(a - b.ProtectedValue);
		}

		public static ProtectedInt operator -(ProtectedInt a, int b)
		{
			return new ProtectedInt(a.ProtectedValue - b);
		}

		public static ProtectedInt operator --(ProtectedInt a)
		{
			a.ProtectedValue = a.ProtectedValue - 1;
			return a;
		}

		public static ProtectedInt operator *(ProtectedInt a, ProtectedInt b)
		{
			return new ProtectedInt(a.ProtectedValue * b.ProtectedValue);
		}

		public static ProtectedInt operator *(int a, ProtectedInt b)
		{
			return new ProtectedInt(a * b.ProtectedValue);
		}

		public static ProtectedInt operator *(ProtectedInt a, int b)
		{
			return new ProtectedInt(a.ProtectedValue * b);
		}

		/// <summary>
		/// Integer division truncates toward zero, and a zero divisor throws DivideByZeroException
		/// as with int.
		/// </summary>
		public static ProtectedInt operator /(ProtectedInt a, ProtectedInt b)
		{
			return new ProtectedInt(a.ProtectedValue / b.ProtectedValue);
		}

		public static ProtectedInt operator /(int a, ProtectedInt b)
		{
			return new ProtectedInt(a / b.ProtectedValue);
		}

		public static ProtectedInt operator /(ProtectedInt a, int b)
		{
			return new ProtectedInt(a.ProtectedValue / b);
		}

		public static bool operator <(ProtectedInt a, int b)
		{
			return a.ProtectedValue < b;
		}

		public static bool operator <(int a, ProtectedInt b)
		{
			return a < b.ProtectedValue;
		}

		public static bool operator <(ProtectedInt a, ProtectedInt b)
		{
			return a.ProtectedValue < b.ProtectedValue;
		}

		public static bool operator >(ProtectedInt a, int b)
		{
			return a.ProtectedValue > b;
		}

		public static bool operator >(int a, ProtectedInt b)
		{
			return a > b.ProtectedValue;
		}

		public static bool operator >(ProtectedInt a, ProtectedInt b)
		{
			return a.ProtectedValue > b.ProtectedValue;
		}

		/// <summary>
		/// Every int assigned to a ProtectedInt allocates a fresh instance and encodes it.
		/// </summary>
		public static implicit operator ProtectedInt(int value)
		{
			return new ProtectedInt(value);
		}

		/// <summary>
		/// Converting a null instance throws, because the getter dereferences it.
		/// </summary>
		public static implicit operator int(ProtectedInt value)
		{
			return value.ProtectedValue;
		}

		public override string ToString()
		{
			return ProtectedValue.ToString();
		}
    }
}
