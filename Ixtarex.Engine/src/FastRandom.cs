using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Seeded xorshift128 generator. The same seed gives the same sequence on every machine (only
	/// integer operations), which lock-step peers rely on. SequenceId counts the values drawn, so
	/// peers can tell where their sequences parted.
	/// </summary>
	public class FastRandom
	{
		const double RealUnitInt = 1.0 / (int.MaxValue + 1.0);
		const uint Y = 842502087, Z = 3579807591, W = 273326509;

		uint x, y, z, w;

		public FastRandom(int seed)
		{
			x = (uint)seed;
			y = Y;
			z = Z;
			w = W;
		}

		/// <summary>
		/// How many values have been drawn since the seed was set.
		/// </summary>
		public int SequenceId { get; private set; }

		uint NextUInt()
		{
			SequenceId++;
			uint t = x ^ (x << 11);
			x = y;
			y = z;
			z = w;
			w = (w ^ (w >> 19)) ^ (t ^ (t >> 8));
			return w;
		}

		/// <summary>
		/// In [0, int.MaxValue).
		/// </summary>
		public int Next()
		{
			uint r;
			// int.MaxValue itself is excluded, as with System.Random.
			do
			{
				r = NextUInt() & 0x7FFFFFFF;
			}
			while (r == 0x7FFFFFFF);
			return (int)r;
		}

		/// <summary>
		/// In [0, maxValue); 0 when maxValue is 0.
		/// </summary>
		public int Next(int maxValue)
		{
			if (maxValue < 0)
			{
				throw new ArgumentOutOfRangeException("maxValue");
			}
			return (int)(RealUnitInt * (NextUInt() & 0x7FFFFFFF) * maxValue);
		}

		/// <summary>
		/// In [minValue, maxValue); minValue when they are equal.
		/// </summary>
		public int Next(int minValue, int maxValue)
		{
			if (minValue > maxValue)
			{
				throw new ArgumentOutOfRangeException("maxValue");
			}
			return minValue + (int)(RealUnitInt * (NextUInt() & 0x7FFFFFFF) * ((long)maxValue - minValue));
		}

		/// <summary>
		/// In [0, 1).
		/// </summary>
		public double NextDouble()
		{
			return RealUnitInt * (NextUInt() & 0x7FFFFFFF);
		}

		/// <summary>
		/// In [0, int.MaxValue], the upper bound included.
		/// </summary>
		public int NextInt()
		{
			return (int)(NextUInt() & 0x7FFFFFFF);
		}
	}
}
