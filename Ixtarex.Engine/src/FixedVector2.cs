/*
 * A fixed-point 2D vector with component-wise arithmetic, length and normalization helpers, angle
 * and projection queries, and explicit conversions to and from the float Vector2. Normalize, Set,
 * SetLength and ClampLength mutate the struct in place, so they change only the variable they are
 * called on. GetNormalized and the static helpers return new values instead.
 */
using System.Diagnostics;

namespace Ixtarex.Engine
{
	[DebuggerDisplayAttribute("({X}, {Y})")]
	public struct FixedVector2
	{
		public Fix X;
		public Fix Y;

		public static readonly FixedVector2 Zero;
		public static readonly FixedVector2 One;
		public static readonly FixedVector2 Up;
		public static readonly FixedVector2 Down;
		public static readonly FixedVector2 Right;
		public static readonly FixedVector2 Left;

		/// <summary>
		/// Runs once before first use of the type, so these read-only vectors are fixed afterwards;
		/// Up is +Y and Down is -Y.
		/// </summary>
		static FixedVector2()
		{
			Zero	= new FixedVector2(Fix.Zero, Fix.Zero);
			One		= new FixedVector2(Fix.One, Fix.One);
			Up		= new FixedVector2(Fix.Zero, Fix.One);
			Down	= new FixedVector2(Fix.Zero, -Fix.One);
			Right	= new FixedVector2(Fix.One, Fix.Zero);
			Left	= new FixedVector2(-Fix.One, Fix.Zero);
		}
		public Fix Length { get { return GameMath.Sqrt(X * X + Y * Y); } }
		public Fix LengthSq { get { return X * X + Y * Y; } }

		public bool IsZero { get { return X == Fix.Zero && Y == Fix.Zero; } }
		public bool IsUnit { get { return LengthSq == Fix.One; } }



		public FixedVector2(Fix x, Fix y) : this()
		{
			X = x;
			Y = y;
		}

		/// <summary>
		/// Drops the Z component, keeping only X and Y of the 3D vector.
		/// </summary>
		public FixedVector2(FixedVector3 v) : this()
		{
			X = v.X;
			Y = v.Y;
		}

		public static bool operator ==(FixedVector2 lhs, FixedVector2 rhs) { return lhs.X == rhs.X && lhs.Y == rhs.Y; }
		public static bool operator !=(FixedVector2 lhs, FixedVector2 rhs) { return lhs.X != rhs.X || lhs.Y != rhs.Y; }
		public static FixedVector2 operator +(FixedVector2 lhs, FixedVector2 rhs) { return new FixedVector2(lhs.X + rhs.X, lhs.Y + rhs.Y); }
		public static FixedVector2 operator -(FixedVector2 lhs, FixedVector2 rhs) { return new FixedVector2(lhs.X - rhs.X, lhs.Y - rhs.Y); }
		public static FixedVector2 operator -(FixedVector2 rhs) { return new FixedVector2(-rhs.X, -rhs.Y); }
		public static FixedVector2 operator *(FixedVector2 lhs, Fix rhs) { return new FixedVector2(rhs * lhs.X, rhs * lhs.Y); }
		public static FixedVector2 operator *(Fix lhs, FixedVector2 rhs) { return new FixedVector2(lhs * rhs.X, lhs * rhs.Y); }
		/// <summary>
		/// Multiplies component by component rather than taking a dot product: (2,3)*(4,5) gives
		/// (8,15). Dot returns the scalar instead.
		/// </summary>
		public static FixedVector2 operator *(FixedVector2 lhs, FixedVector2 rhs) { return new FixedVector2(lhs.X * rhs.X, lhs.Y * rhs.Y); }
		public static FixedVector2 operator /(FixedVector2 lhs, Fix rhs) { return new FixedVector2(lhs.X / rhs, lhs.Y / rhs); }
		public static FixedVector2 operator /(FixedVector2 lhs, FixedVector2 rhs) { return new FixedVector2(lhs.X / rhs.X, lhs.Y / rhs.Y); }

		public override bool Equals(object obj) { return obj != null && obj is FixedVector2 && this == (FixedVector2)obj; }
		public bool Equals(FixedVector2 v) { return this == v; }

		/// <summary>
		/// Folds the components in order with the 17/23 multipliers, so swapped components such as
		/// (1,2) and (2,1) usually hash differently.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = 17;
			hash = hash*23 + X.GetHashCode();
			hash = hash*23 + Y.GetHashCode();				
			return hash;
		}

		public override string ToString() { return string.Concat("(", X, ", ", Y, ")"); }

		public static explicit operator Vector2(FixedVector2 v) { return new Vector2((float)v.X, (float)v.Y); }
		public static explicit operator FixedVector2(Vector2 v) { return new FixedVector2((Fix)v.X, (Fix)v.Y); }

		public void Normalize()
		{
			var lengthValue = Length;
			X /= lengthValue;
			Y /= lengthValue;
		}

		public FixedVector2 GetNormalized()
		{
			var lengthValue = Length;
			return new FixedVector2(X / lengthValue, Y / lengthValue);
		}

		public void Set(Fix x, Fix y)
		{
			X = x;
			Y = y;
		}

		/// <summary>
		/// Scales both components by newLength divided by the current length. For example, (3,4)
		/// has length 5, so SetLength(10) uses ratio 2 and gives (6,8).
		/// </summary>
		public void SetLength(Fix newLength)
		{
			var currentLength = Length;
			var ratio = newLength / currentLength;
			X *= ratio;
			Y *= ratio;
		}

		/// <summary>
		/// Only ever shrinks the vector: (3,4) with maxLength 2.5 gets ratio 0.5 and becomes
		/// (1.5,2). Vectors already within the limit are left unchanged.
		/// </summary>
		public void ClampLength(Fix maxLength)
		{
			Fix currentLength = Length;
			if (currentLength > maxLength)
			{
				Fix ratio = maxLength / currentLength;
				X *= ratio;
				Y *= ratio;
			}
		}

		/// <summary>
		/// Divides the dot product by both lengths and clamps it to [-1,1], so rounding in
		/// fixed-point arithmetic cannot push Acos out of its domain.
		/// </summary>
		public FixedAngle AngleBetween(FixedVector2 rhs)
		{
			return GameMath.Acos(GameMath.Clamp(Dot(rhs) / (Length * rhs.Length), -Fix.One, Fix.One));
		}

		/// <summary>
		/// Skips the division by the lengths, so the angle is correct only when both vectors
		/// already have unit length.
		/// </summary>
		public FixedAngle AngleBetweenUnit(FixedVector2 rhs)
		{
			return GameMath.Acos(GameMath.Clamp(Dot(rhs), -Fix.One, Fix.One));
		}

		public Fix Dot(FixedVector2 rhs) { return X * rhs.X + Y * rhs.Y; }

		public static Fix Distance(FixedVector2 lhs, FixedVector2 rhs) { return (lhs - rhs).Length; }
		public Fix DistanceSq(FixedVector2 rhs) { return (this - rhs).LengthSq; }

		/// <summary>
		/// t is not clamped: t=0 gives lhs and t=1 gives rhs, while values outside that range
		/// extrapolate along the line.
		/// </summary>
		public static FixedVector2 Lerp(FixedVector2 lhs, FixedVector2 rhs, Fix t) { return (Fix.One - t) * lhs + t * rhs; }
		/// <summary>
		/// Normalizes rhs first, so only its direction matters: projecting (3,4) onto (10,0) gives
		/// (3,0).
		/// </summary>
		public static FixedVector2 Project(FixedVector2 lhs, FixedVector2 rhs) { var n = rhs.GetNormalized(); return lhs.Dot(n) * n; }

		public static FixedVector2 Abs(FixedVector2 v) { return new FixedVector2(GameMath.Abs(v.X), GameMath.Abs(v.Y)); }
	}

}
