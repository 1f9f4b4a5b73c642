using System.Diagnostics;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Fixed-point angle, stored in radians.
	/// </summary>
	[DebuggerDisplay("{Degrees} deg")]
	public struct FixedAngle
	{
		public Fix radians;

		public Fix Degrees { get { return radians * (Fix)180 / GameMath.PiFixed; } }

		public static FixedAngle FromRadians(Fix radians)
		{
			FixedAngle a;
			a.radians = radians;
			return a;
		}

		public static FixedAngle FromDegrees(Fix degrees)
		{
			return FromRadians(degrees * GameMath.PiFixed / (Fix)180);
		}

		/// <summary>
		/// Wraps the angle in place and returns it. AroundZero gives (-pi, pi], PositiveTurn
		/// [0, 2pi), NegativeTurn (-2pi, 0]. E.g. 270 degrees around zero is -90.
		/// </summary>
		public FixedAngle Normalize(AngleNormalizeMode mode)
		{
			Fix twoPi = GameMath.PiFixed + GameMath.PiFixed;
			Fix r = radians % twoPi;
			if (r < Fix.Zero)
			{
				r += twoPi;
			}
			// r is now in [0, 2pi).
			switch (mode)
			{
				case AngleNormalizeMode.AroundZero:
					if (r > GameMath.PiFixed)
					{
						r -= twoPi;
					}
					break;
				case AngleNormalizeMode.NegativeTurn:
					if (r > Fix.Zero)
					{
						r -= twoPi;
					}
					break;
			}
			radians = r;
			return this;
		}

		public static FixedAngle operator -(FixedAngle a) { return FromRadians(-a.radians); }
		public static FixedAngle operator +(FixedAngle lhs, FixedAngle rhs) { return FromRadians(lhs.radians + rhs.radians); }
		public static FixedAngle operator -(FixedAngle lhs, FixedAngle rhs) { return FromRadians(lhs.radians - rhs.radians); }
		public static FixedAngle operator *(FixedAngle lhs, Fix rhs) { return FromRadians(lhs.radians * rhs); }
	}
}
