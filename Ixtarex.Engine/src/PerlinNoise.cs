using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// One-dimensional gradient (Perlin) noise: smooth, zero at every integer, within [-1, 1],
	/// and the same for the same input on every run.
	/// </summary>
	public static class PerlinNoise
	{
		public static float Generate(float x)
		{
			int i = (int)Math.Floor(x);
			float f = x - i;
			float g0 = Gradient(i);
			float g1 = Gradient(i + 1);
			float u = f * f * f * (f * (f * 6 - 15) + 10);
			// Each gradient contributes at most 0.5 at mid-cell, so the blend is doubled.
			return 2 * GameMath.Lerp(g0 * f, g1 * (f - 1), u);
		}

		/// <summary>
		/// Slope in [-1, 1] at lattice point i, from an integer hash.
		/// </summary>
		static float Gradient(int i)
		{
			uint h = (uint)i;
			h ^= h >> 16;
			h *= 0x7feb352d;
			h ^= h >> 15;
			h *= 0x846ca68b;
			h ^= h >> 16;
			return (h & 0xFFFF) / 32767.5f - 1;
		}
	}
}
