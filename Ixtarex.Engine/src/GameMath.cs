using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Math helpers for float, int and the deterministic fixed-point types. The Fix functions
	/// (Sqrt, Sin, Cos, Atan2, Asin, Acos) use integer arithmetic only (CORDIC), so they give the
	/// same bits on every machine.
	/// </summary>
	public static class GameMath
	{
		public static class Constants
		{
			public const double PI = Math.PI;
		}

		/// <summary>
		/// Pi rounded to the nearest Fix step.
		/// </summary>
		public static readonly Fix PiFixed = Fix.FromRaw(205887);

		#region float and int
		public static float Abs(float v) { return Math.Abs(v); }
		public static int Abs(int v) { return Math.Abs(v); }
		public static float Min(float a, float b) { return a < b ? a : b; }
		public static int Min(int a, int b) { return a < b ? a : b; }
		public static float Max(float a, float b) { return a > b ? a : b; }
		public static int Max(int a, int b) { return a > b ? a : b; }
		public static ConstantTime Max(ConstantTime a, ConstantTime b) { return a > b ? a : b; }
		public static float Clamp(float v, float min, float max) { return v < min ? min : (v > max ? max : v); }
		public static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
		public static float Clamp01(this float v) { return Clamp(v, 0f, 1f); }
		/// <summary>
		/// t is not clamped: values outside [0, 1] extrapolate.
		/// </summary>
		public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
		public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { return a + (b - a) * t; }
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * t; }
		public static float Sign(float v) { return Math.Sign(v); }
		public static float Floor(float v) { return (float)Math.Floor(v); }
		/// <summary>
		/// Halves go away from zero: 2.5 gives 3 and -2.5 gives -3.
		/// </summary>
		public static float Round(float v) { return (float)Math.Round(v, MidpointRounding.AwayFromZero); }
		public static int FloorInt(float v) { return (int)Math.Floor(v); }
		public static int CeilInt(this float v) { return (int)Math.Ceiling(v); }
		public static int RoundInt(this float v) { return (int)Math.Round(v, MidpointRounding.AwayFromZero); }
		public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
		public static float Pow(float x, float y) { return (float)Math.Pow(x, y); }
		public static float Log(float v) { return (float)Math.Log(v); }
		/// <summary>
		/// Splits v into its integral part (returned) and its fractional part, both with the sign
		/// of v. E.g. -2.75 gives -2 and -0.75.
		/// </summary>
		public static float Modf(float v, out float fraction)
		{
			float integral = (float)Math.Truncate(v);
			fraction = v - integral;
			return integral;
		}
		/// <summary>
		/// Equal within a relative tolerance of 1e-5 (absolute near zero).
		/// </summary>
		public static bool FPEqual(float a, float b)
		{
			return Math.Abs(a - b) <= 1e-5f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
		}
		public static float Sin(Angle a) { return (float)Math.Sin(a.Radians); }
		public static float Cos(Angle a) { return (float)Math.Cos(a.Radians); }
		public static float Tan(Angle a) { return (float)Math.Tan(a.Radians); }
		public static Angle Acos(float v) { return Angle.FromRadians((float)Math.Acos(v)); }
		public static Angle Atan2(float y, float x) { return Angle.FromRadians((float)Math.Atan2(y, x)); }
		#endregion

		#region Fix
		public static Fix Abs(Fix v) { return v < Fix.Zero ? -v : v; }
		public static Fix Min(Fix a, Fix b) { return a < b ? a : b; }
		public static Fix Max(Fix a, Fix b) { return a > b ? a : b; }
		public static Fix Clamp(Fix v, Fix min, Fix max) { return v < min ? min : (v > max ? max : v); }

		/// <summary>
		/// Square root rounded to the nearest step. Throws for a negative value.
		/// </summary>
		public static Fix Sqrt(Fix v)
		{
			if (v.Raw < 0)
			{
				throw new ArgumentOutOfRangeException("v", "Square root of a negative Fix.");
			}
			// sqrt(raw / 2^16) * 2^16 = sqrt(raw * 2^16).
			UInt128 n = (UInt128)(ulong)v.Raw << Fix.FractionalBits;
			UInt128 r = ISqrt(n);
			// Round to nearest: (r + 1/2)^2 = r^2 + r + 1/4.
			if (r * r + r < n)
			{
				r++;
			}
			return Fix.FromRaw((long)r);
		}

		static UInt128 ISqrt(UInt128 n)
		{
			UInt128 result = 0;
			UInt128 bit = (UInt128)1 << 126;
			while (bit > n)
			{
				bit >>= 2;
			}
			while (bit != 0)
			{
				if (n >= result + bit)
				{
					n -= result + bit;
					result = (result >> 1) + bit;
				}
				else
				{
					result >>= 1;
				}
				bit >>= 2;
			}
			return result;
		}

		// CORDIC works on 30 fractional bits. atan(2^-i) and the gain 1/prod(sqrt(1 + 2^-2i)),
		// rounded once and written out so every machine uses the same table.
		const int CordicBits = 30;
		const int CordicShift = CordicBits - Fix.FractionalBits;
		const long CordicPi = 3373259426L;
		const long CordicGain = 652032874L;
		static readonly long[] CordicAtan = {
			843314857, 497837829, 263043837, 133525159, 67021687, 33543516, 16775851, 8388437,
			4194283, 2097149, 1048576, 524288, 262144, 131072, 65536, 32768,
			16384, 8192, 4096, 2048, 1024, 512, 256, 128,
			64, 32, 16, 8, 4, 2, 1 };

		static Fix FromCordic(long v)
		{
			const long half = 1L << (CordicShift - 1);
			return Fix.FromRaw(v >= 0 ? (v + half) >> CordicShift : -((-v + half) >> CordicShift));
		}

		static void SinCos(FixedAngle a, out Fix sin, out Fix cos)
		{
			long twoPi = 2 * CordicPi;
			long z = (a.radians.Raw << CordicShift) % twoPi;
			if (z > CordicPi)
			{
				z -= twoPi;
			}
			else if (z < -CordicPi)
			{
				z += twoPi;
			}
			// Fold into [-pi/2, pi/2]: sin(pi - z) = sin z, cos(pi - z) = -cos z.
			bool negateCos = false;
			if (z > CordicPi / 2)
			{
				z = CordicPi - z;
				negateCos = true;
			}
			else if (z < -CordicPi / 2)
			{
				z = -CordicPi - z;
				negateCos = true;
			}
			long x = CordicGain, y = 0;
			for (int i = 0; i < CordicAtan.Length; i++)
			{
				long dx = y >> i, dy = x >> i;
				if (z >= 0)
				{
					x -= dx;
					y += dy;
					z -= CordicAtan[i];
				}
				else
				{
					x += dx;
					y -= dy;
					z += CordicAtan[i];
				}
			}
			sin = FromCordic(y);
			cos = FromCordic(negateCos ? -x : x);
		}

		public static Fix Sin(FixedAngle a)
		{
			Fix sin, cos;
			SinCos(a, out sin, out cos);
			return sin;
		}

		public static Fix Cos(FixedAngle a)
		{
			Fix sin, cos;
			SinCos(a, out sin, out cos);
			return cos;
		}

		/// <summary>
		/// Angle of (x, y) in (-pi, pi]; Atan2(0, 0) is zero.
		/// </summary>
		public static FixedAngle Atan2(Fix y, Fix x)
		{
			long ly = y.Raw, lx = x.Raw;
			if (ly == 0 && lx == 0)
			{
				return FixedAngle.FromRadians(Fix.Zero);
			}
			// Left half plane: turn by pi first, then add it back.
			long offset = 0;
			if (lx < 0)
			{
				offset = ly >= 0 ? CordicPi : -CordicPi;
				lx = -lx;
				ly = -ly;
			}
			// Scale up so the shifts below keep precision; 2^40 leaves room for the CORDIC growth.
			long m = Math.Max(Math.Abs(lx), Math.Abs(ly));
			while (m < (1L << 40))
			{
				lx <<= 1;
				ly <<= 1;
				m <<= 1;
			}
			while (m >= (1L << 41))
			{
				lx >>= 1;
				ly >>= 1;
				m >>= 1;
			}
			long z = 0;
			for (int i = 0; i < CordicAtan.Length; i++)
			{
				long dx = ly >> i, dy = lx >> i;
				if (ly > 0)
				{
					lx += dx;
					ly -= dy;
					z += CordicAtan[i];
				}
				else
				{
					lx -= dx;
					ly += dy;
					z -= CordicAtan[i];
				}
			}
			z += offset;
			if (z > CordicPi)
			{
				z -= 2 * CordicPi;
			}
			else if (z <= -CordicPi)
			{
				z += 2 * CordicPi;
			}
			return FixedAngle.FromRadians(FromCordic(z));
		}

		/// <summary>
		/// v must lie in [-1, 1].
		/// </summary>
		public static FixedAngle Asin(Fix v) { return Atan2(v, Sqrt(Fix.One - v * v)); }
		/// <summary>
		/// v must lie in [-1, 1].
		/// </summary>
		public static FixedAngle Acos(Fix v) { return Atan2(Sqrt(Fix.One - v * v), v); }
		#endregion
	}
}
