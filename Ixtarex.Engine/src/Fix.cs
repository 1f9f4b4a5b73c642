using System;
using System.Diagnostics;
using System.Globalization;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Fixed-point number with 16 fractional bits in a 64-bit integer. All arithmetic is done on
	/// integers, so lock-step peers get bit-identical results. Products and quotients are rounded
	/// to the nearest step (1/65536), halves away from zero; division by zero throws
	/// DivideByZeroException.
	/// </summary>
	[DebuggerDisplay("{ToString()}")]
	public struct Fix : IComparable, IComparable<Fix>, IEquatable<Fix>
	{
		public const int FractionalBits = 16;
		const long OneRaw = 1L << FractionalBits;

		/// <summary>
		/// The raw value, i.e. the number times 65536.
		/// </summary>
		public long Raw;

		public static readonly Fix Zero = FromRaw(0);
		public static readonly Fix One = FromRaw(OneRaw);
		/// <summary>
		/// The smallest step, 1/65536.
		/// </summary>
		public static readonly Fix Epsilon = FromRaw(1);

		public static Fix FromRaw(long raw)
		{
			Fix f;
			f.Raw = raw;
			return f;
		}

		/// <summary>
		/// numerator / denominator, rounded to the nearest step. E.g. Ratio(1, 3) is 21845/65536.
		/// </summary>
		public static Fix Ratio(int numerator, int denominator)
		{
			return FromRaw(DivideRounded((Int128)numerator << FractionalBits, denominator));
		}

		static long DivideRounded(Int128 numerator, Int128 denominator)
		{
			if (denominator == 0)
			{
				throw new DivideByZeroException();
			}
			bool negative = (numerator < 0) != (denominator < 0);
			Int128 n = Int128.Abs(numerator);
			Int128 d = Int128.Abs(denominator);
			long q = (long)((n + d / 2) / d);
			return negative ? -q : q;
		}

		public static Fix operator +(Fix lhs, Fix rhs) { return FromRaw(lhs.Raw + rhs.Raw); }
		public static Fix operator -(Fix lhs, Fix rhs) { return FromRaw(lhs.Raw - rhs.Raw); }
		public static Fix operator -(Fix v) { return FromRaw(-v.Raw); }

		public static Fix operator *(Fix lhs, Fix rhs)
		{
			Int128 p = (Int128)lhs.Raw * rhs.Raw;
			const long half = OneRaw / 2;
			return FromRaw(p >= 0 ? (long)((p + half) >> FractionalBits) : -(long)((-p + half) >> FractionalBits));
		}

		public static Fix operator /(Fix lhs, Fix rhs)
		{
			return FromRaw(DivideRounded((Int128)lhs.Raw << FractionalBits, rhs.Raw));
		}

		public static Fix operator %(Fix lhs, Fix rhs) { return FromRaw(lhs.Raw % rhs.Raw); }

		public static bool operator ==(Fix lhs, Fix rhs) { return lhs.Raw == rhs.Raw; }
		public static bool operator !=(Fix lhs, Fix rhs) { return lhs.Raw != rhs.Raw; }
		public static bool operator <(Fix lhs, Fix rhs) { return lhs.Raw < rhs.Raw; }
		public static bool operator >(Fix lhs, Fix rhs) { return lhs.Raw > rhs.Raw; }
		public static bool operator <=(Fix lhs, Fix rhs) { return lhs.Raw <= rhs.Raw; }
		public static bool operator >=(Fix lhs, Fix rhs) { return lhs.Raw >= rhs.Raw; }

		public static explicit operator Fix(int v) { return FromRaw((long)v << FractionalBits); }
		/// <summary>
		/// Rounded to the nearest step, halves away from zero.
		/// </summary>
		public static explicit operator Fix(float v) { return FromRaw((long)Math.Round((double)v * OneRaw, MidpointRounding.AwayFromZero)); }
		public static explicit operator float(Fix v) { return (float)((double)v.Raw / OneRaw); }

		public int CompareTo(Fix other) { return Raw.CompareTo(other.Raw); }
		public int CompareTo(object obj) { return obj is Fix ? CompareTo((Fix)obj) : 1; }
		public bool Equals(Fix other) { return Raw == other.Raw; }
		public override bool Equals(object obj) { return obj is Fix && Raw == ((Fix)obj).Raw; }
		public override int GetHashCode() { return Raw.GetHashCode(); }

		/// <summary>
		/// The exact decimal value, invariant culture. E.g. Ratio(1, 2) prints "0.5".
		/// </summary>
		public override string ToString()
		{
			return ((decimal)Raw / OneRaw).ToString(CultureInfo.InvariantCulture);
		}

		public static Fix Parse(string s, IFormatProvider provider)
		{
			return FromDecimal(decimal.Parse(s, NumberStyles.Float, provider));
		}

		public static bool TryParse(string s, NumberStyles style, IFormatProvider provider, out Fix result)
		{
			decimal d;
			if (decimal.TryParse(s, style, provider, out d))
			{
				result = FromDecimal(d);
				return true;
			}
			result = Zero;
			return false;
		}

		static Fix FromDecimal(decimal d)
		{
			return FromRaw((long)Math.Round(d * OneRaw, MidpointRounding.AwayFromZero));
		}
	}
}
