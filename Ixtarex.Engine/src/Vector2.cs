using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// 2D vector of two floats, laid out as the native engine expects (x, y).
	/// </summary>
	[DebuggerDisplayAttribute("({X}, {Y})")]
	[StructLayout(LayoutKind.Sequential)]
	public struct Vector2
	{
		public float X;
		public float Y;

		public static readonly Vector2 Zero = new Vector2(0, 0);
		public static readonly Vector2 One = new Vector2(1, 1);

		public Vector2(float x, float y)
		{
			X = x;
			Y = y;
		}

		public float Length { get { return (float)Math.Sqrt(X * X + Y * Y); } }
		public float LengthSq { get { return X * X + Y * Y; } }
		public bool IsZero { get { return X == 0 && Y == 0; } }

		public static Vector2 operator +(Vector2 lhs, Vector2 rhs) { return new Vector2(lhs.X + rhs.X, lhs.Y + rhs.Y); }
		public static Vector2 operator -(Vector2 lhs, Vector2 rhs) { return new Vector2(lhs.X - rhs.X, lhs.Y - rhs.Y); }
		public static Vector2 operator *(Vector2 lhs, float rhs) { return new Vector2(lhs.X * rhs, lhs.Y * rhs); }
		public static Vector2 operator *(float lhs, Vector2 rhs) { return new Vector2(lhs * rhs.X, lhs * rhs.Y); }
		public static Vector2 operator /(Vector2 lhs, float rhs) { return new Vector2(lhs.X / rhs, lhs.Y / rhs); }

		public override string ToString() { return string.Concat("(", X, ", ", Y, ")"); }

		/// <summary>
		/// A zero vector becomes NaN.
		/// </summary>
		public void Normalize()
		{
			float length = Length;
			X /= length;
			Y /= length;
		}

		/// <summary>
		/// Scales to the given length, keeping the direction. E.g. (3, 4) set to 10 becomes (6, 8).
		/// </summary>
		public void SetLength(float newLength)
		{
			float ratio = newLength / Length;
			X *= ratio;
			Y *= ratio;
		}

		public float Dot(Vector2 rhs) { return X * rhs.X + Y * rhs.Y; }

		public static float Distance(Vector2 lhs, Vector2 rhs) { return (lhs - rhs).Length; }
	}
}
