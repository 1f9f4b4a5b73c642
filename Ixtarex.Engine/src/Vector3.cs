using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// 3D vector of three floats, laid out as the native engine expects (x, y, z). The axes are
	/// left-handed: X right, Y up, Z front.
	/// </summary>
	[DebuggerDisplayAttribute("({X}, {Y}, {Z})")]
	[StructLayout(LayoutKind.Sequential)]
	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;

		public static readonly Vector3 Zero = new Vector3(0, 0, 0);
		public static readonly Vector3 One = new Vector3(1, 1, 1);
		public static readonly Vector3 Up = new Vector3(0, 1, 0);
		public static readonly Vector3 Down = new Vector3(0, -1, 0);
		public static readonly Vector3 Right = new Vector3(1, 0, 0);
		public static readonly Vector3 Left = new Vector3(-1, 0, 0);
		public static readonly Vector3 Front = new Vector3(0, 0, 1);
		public static readonly Vector3 Back = new Vector3(0, 0, -1);

		public Vector3(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
		public float LengthSq { get { return X * X + Y * Y + Z * Z; } }
		public bool IsZero { get { return X == 0 && Y == 0 && Z == 0; } }
		public bool IsNaN { get { return float.IsNaN(X) || float.IsNaN(Y) || float.IsNaN(Z); } }

		public static bool operator ==(Vector3 lhs, Vector3 rhs) { return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z; }
		public static bool operator !=(Vector3 lhs, Vector3 rhs) { return !(lhs == rhs); }
		public static Vector3 operator +(Vector3 lhs, Vector3 rhs) { return new Vector3(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z); }
		public static Vector3 operator -(Vector3 lhs, Vector3 rhs) { return new Vector3(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z); }
		public static Vector3 operator -(Vector3 v) { return new Vector3(-v.X, -v.Y, -v.Z); }
		public static Vector3 operator *(Vector3 lhs, float rhs) { return new Vector3(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs); }
		public static Vector3 operator *(float lhs, Vector3 rhs) { return new Vector3(lhs * rhs.X, lhs * rhs.Y, lhs * rhs.Z); }
		/// <summary>
		/// Componentwise product and quotient, not a dot or cross product.
		/// </summary>
		public static Vector3 operator *(Vector3 lhs, Vector3 rhs) { return new Vector3(lhs.X * rhs.X, lhs.Y * rhs.Y, lhs.Z * rhs.Z); }
		public static Vector3 operator /(Vector3 lhs, float rhs) { return new Vector3(lhs.X / rhs, lhs.Y / rhs, lhs.Z / rhs); }
		public static Vector3 operator /(Vector3 lhs, Vector3 rhs) { return new Vector3(lhs.X / rhs.X, lhs.Y / rhs.Y, lhs.Z / rhs.Z); }

		public override bool Equals(object obj) { return obj is Vector3 && this == (Vector3)obj; }

		public override int GetHashCode()
		{
			int hash = 17;
			hash = hash * 23 + X.GetHashCode();
			hash = hash * 23 + Y.GetHashCode();
			hash = hash * 23 + Z.GetHashCode();
			return hash;
		}

		public override string ToString() { return string.Concat("(", X, ", ", Y, ", ", Z, ")"); }

		public void Set(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		/// <summary>
		/// A zero vector becomes NaN.
		/// </summary>
		public void Normalize()
		{
			float length = Length;
			X /= length;
			Y /= length;
			Z /= length;
		}

		public Vector3 GetNormalized()
		{
			float length = Length;
			return new Vector3(X / length, Y / length, Z / length);
		}

		/// <summary>
		/// Scales to the given length, keeping the direction.
		/// </summary>
		public void SetLength(float newLength)
		{
			float ratio = newLength / Length;
			X *= ratio;
			Y *= ratio;
			Z *= ratio;
		}

		public float Dot(Vector3 rhs) { return X * rhs.X + Y * rhs.Y + Z * rhs.Z; }

		public Vector3 Cross(Vector3 rhs)
		{
			return new Vector3(Y * rhs.Z - Z * rhs.Y, Z * rhs.X - X * rhs.Z, X * rhs.Y - Y * rhs.X);
		}

		public static Vector3 Cross(Vector3 lhs, Vector3 rhs) { return lhs.Cross(rhs); }

		public float Distance(Vector3 rhs) { return (this - rhs).Length; }
		public static float Distance(Vector3 lhs, Vector3 rhs) { return (lhs - rhs).Length; }
		/// <summary>
		/// Avoids the square root. Use it for comparisons.
		/// </summary>
		public float DistanceSq(Vector3 rhs) { return (this - rhs).LengthSq; }
		public static float DistanceSq(Vector3 lhs, Vector3 rhs) { return (lhs - rhs).LengthSq; }

		/// <summary>
		/// t is not clamped: values outside [0, 1] extrapolate.
		/// </summary>
		public static Vector3 Lerp(Vector3 lhs, Vector3 rhs, float t) { return (1 - t) * lhs + t * rhs; }

		/// <summary>
		/// Rotates from lhs toward rhs about their common normal while the length goes linearly
		/// from one to the other. Parallel or zero vectors fall back to Lerp.
		/// </summary>
		public static Vector3 Slerp(Vector3 lhs, Vector3 rhs, float t)
		{
			float lhsLength = lhs.Length;
			float rhsLength = rhs.Length;
			Vector3 axis = lhs.Cross(rhs);
			if (lhsLength == 0 || rhsLength == 0 || axis.IsZero)
			{
				return Lerp(lhs, rhs, t);
			}
			Angle angle = AngleBetween(lhs, rhs);
			Vector3 direction = Quaternion.FromAngleAxis(angle * t, axis.GetNormalized()) * (lhs / lhsLength);
			return direction * (lhsLength + (rhsLength - lhsLength) * t);
		}

		/// <summary>
		/// The projection of lhs on the direction of rhs.
		/// </summary>
		public static Vector3 Project(Vector3 lhs, Vector3 rhs) { return lhs.Dot(rhs) / rhs.LengthSq * rhs; }

		/// <summary>
		/// Unsigned angle in [0, pi].
		/// </summary>
		public static Angle AngleBetween(Vector3 lhs, Vector3 rhs)
		{
			// The clamp keeps rounding from pushing the cosine outside the domain of Acos.
			return Angle.FromRadians((float)Math.Acos(GameMath.Clamp(lhs.Dot(rhs) / (lhs.Length * rhs.Length), -1f, 1f)));
		}

		/// <summary>
		/// Signed angle in (-pi, pi] from from to to, both seen in the plane normal to axis.
		/// Quaternion.FromAngleAxis(result, axis) turns the direction of from into that of to:
		/// e.g. from Front to Right about Up is +90 degrees.
		/// </summary>
		public static Angle AngleAroundAxis(Vector3 from, Vector3 to, Vector3 axis)
		{
			Vector3 n = axis.GetNormalized();
			Vector3 a = from - Project(from, n);
			Vector3 b = to - Project(to, n);
			return Angle.FromRadians((float)Math.Atan2(n.Dot(a.Cross(b)), a.Dot(b)));
		}
	}
}
