/*
 * Holds a 3D vector of Fix components, turned into a float Vector3 only by an explicit cast.
 * Length, Normalize and AngleBetween rest on GameMath's integer square root and CORDIC arccosine,
 * so results match on every machine.
 */
using System.Diagnostics;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Fixed-point 3D vector, same axes as Vector3 (X right, Y up, Z front). Members that divide
	/// by Length need a non-zero vector.
	/// </summary>
	[DebuggerDisplayAttribute("({X}, {Y}, {Z})")]
	public struct FixedVector3
	{
		public Fix X;
		public Fix Y;
		public Fix Z;

		public static readonly FixedVector3 Up;
		public static readonly FixedVector3 Right;
		public static readonly FixedVector3 Front;

		static FixedVector3()
		{
			Up		= new FixedVector3(Fix.Zero, Fix.One, Fix.Zero);
			Right	= new FixedVector3(Fix.One, Fix.Zero, Fix.Zero);
			Front	= new FixedVector3(Fix.Zero, Fix.Zero, Fix.One);
		}

		public FixedVector3(Fix x, Fix y, Fix z) : this()
		{
			X = x;
			Y = y;
			Z = z;
		}

		/// <summary>
		/// Rounded to the nearest step by GameMath.Sqrt; e.g. (3, 4, 0) has LengthSq 25 and Length
		/// exactly 5.
		/// </summary>
		public Fix Length { get { return GameMath.Sqrt(LengthSq); } }
		public Fix LengthSq { get { return X * X + Y * Y + Z * Z; } }

		public static FixedVector3 operator +(FixedVector3 lhs, FixedVector3 rhs) { return new FixedVector3(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z); }
		public static FixedVector3 operator *(FixedVector3 lhs, Fix rhs) { return new FixedVector3(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs); }

		public override string ToString() { return string.Concat("(", X, ", ", Y, ", ", Z, ")"); }

		public static explicit operator Vector3(FixedVector3 v) { return new Vector3((float)v.X, (float)v.Y, (float)v.Z); }

		public void Set(Fix x, Fix y, Fix z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public void Normalize()
		{
			// Taken once before any component changes, since each division alters what Length
			// would return; a zero vector throws DivideByZeroException from Fix division.
			Fix length = Length;
			X /= length;
			Y /= length;
			Z /= length;
		}

		public Fix Dot(FixedVector3 rhs) { return X * rhs.X + Y * rhs.Y + Z * rhs.Z; }

		public FixedVector3 Cross(FixedVector3 rhs)
		{
			return new FixedVector3(Y * rhs.Z - Z * rhs.Y, Z * rhs.X - X * rhs.Z, X * rhs.Y - Y * rhs.X);
		}

		public FixedAngle AngleBetween(FixedVector3 rhs)
		{
			// The clamp keeps rounding in Dot and Length from pushing the ratio past one, where
			// Acos would take the square root of a negative and throw.
			return GameMath.Acos(GameMath.Clamp(Dot(rhs) / (Length * rhs.Length), -Fix.One, Fix.One));
		}
	}
}
