using System;
using System.Diagnostics;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Angle, stored in radians (templates serialize the radians).
	/// </summary>
	[DebuggerDisplay("{Degrees} deg")]
	public struct Angle
	{
		float radians;

		public static readonly Angle Zero;

		public float Radians { get { return radians; } }
		public float Degrees
		{
			get { return (float)(radians * 180 / Math.PI); }
			set { radians = (float)(value * Math.PI / 180); }
		}

		public static Angle FromRadians(float radians)
		{
			Angle a;
			a.radians = radians;
			return a;
		}

		public static Angle FromDegrees(float degrees)
		{
			return FromRadians((float)(degrees * Math.PI / 180));
		}

		/// <summary>
		/// Wraps the angle in place and returns it. AroundZero gives (-pi, pi], PositiveTurn
		/// [0, 2pi), NegativeTurn (-2pi, 0]. E.g. 270 degrees around zero is -90.
		/// </summary>
		public Angle Normalize(AngleNormalizeMode mode)
		{
			double twoPi = 2 * Math.PI;
			double r = radians % twoPi;
			if (r < 0)
			{
				r += twoPi;
			}
			switch (mode)
			{
				case AngleNormalizeMode.AroundZero:
					if (r > Math.PI)
					{
						r -= twoPi;
					}
					break;
				case AngleNormalizeMode.NegativeTurn:
					if (r > 0)
					{
						r -= twoPi;
					}
					break;
			}
			radians = (float)r;
			// Float rounding of a value just under 2pi can land on 2pi itself.
			if (mode == AngleNormalizeMode.PositiveTurn && radians >= (float)twoPi)
			{
				radians = 0;
			}
			return this;
		}

		/// <summary>
		/// Compares the raw angles, without wrapping.
		/// </summary>
		public Angle Clamp(Angle min, Angle max)
		{
			return FromRadians(GameMath.Clamp(radians, min.radians, max.radians));
		}

		public static Angle operator -(Angle a) { return FromRadians(-a.radians); }
		public static Angle operator +(Angle lhs, Angle rhs) { return FromRadians(lhs.radians + rhs.radians); }
		public static Angle operator -(Angle lhs, Angle rhs) { return FromRadians(lhs.radians - rhs.radians); }
		public static Angle operator *(Angle lhs, float rhs) { return FromRadians(lhs.radians * rhs); }
		public static Angle operator *(float lhs, Angle rhs) { return FromRadians(lhs * rhs.radians); }
		public static Angle operator /(Angle lhs, float rhs) { return FromRadians(lhs.radians / rhs); }
		public static float operator /(Angle lhs, Angle rhs) { return lhs.radians / rhs.radians; }

		public override string ToString() { return Degrees + " deg"; }
	}
}
