/*
 * Maps terrain heights to display colours through banded colour ramps, plus a seeded random colour
 * source.
 */
namespace Ixtarex.Engine
{
	using System;

	public static class TerrainUtil
	{
		/// <summary>
		/// With the fixed seed of 1, GetRandomHeightColor returns the same sequence on every run.
		/// </summary>
		private static Random random = new Random(1);

		public static Color GetRandomHeightColor()
		{
			return new Color((float)random.NextDouble(), (float)random.NextDouble(), (float)random.NextDouble(), 1);
		}

		public static Color GetColor(float height, Vector2 gradient, float divergence, float curl)
		{
			// Only height is used; gradient, divergence and curl have no effect.
			return GetHeightColorNoGreen(height);
		}

		public static Color GetHeightColorGreen(float height)
		{
			const int NumColors = 6;

			// This works like the ramp below but with six bands, one of which passes through
			// green.
			int colorId = (int)(height * NumColors);
			float lerp = height * NumColors - colorId;

			switch (colorId)
			{
				case 0:
					return new Color(0, 0, lerp, 1);
				case 1:
					return new Color(0, lerp, 1, 1);
				case 2:
					return new Color(0, 1, 1 - lerp, 1);
				case 3:
					return new Color(lerp, 1, 0, 1);
				case 4:
					return new Color(1, 1 - lerp, 0, 1);
				case 5:
					return new Color(1 - lerp, 0, 0, 1);
				case 6:
					return new Color(0, 0, 0, 1);
				default:
					return new Color(1, 0, 1, 1);
			}
		}

		public static Color GetHeightColorNoGreen(float height)
		{
			const int NumColors = 5;

			// Heights from 0 to 1 fall into five bands: black to blue, blue to cyan, cyan to
			// yellow, yellow to red, and red to black. E.g. 0.5 is band 2 at lerp 0.5, giving
			// (0.5, 1, 0.5). Exactly 1 gives black, and 1.2 or more gives magenta.
			int colorId = (int)(height * NumColors);
			float lerp = height * NumColors - colorId;

			switch (colorId)
			{
				case 0:
					return new Color(0, 0, lerp, 1);
				case 1:
					return new Color(0, lerp, 1, 1);
				case 2:
					return new Color(lerp, 1, 1 - lerp, 1);
				case 3:
					return new Color(1, 1 - lerp, 0, 1);
				case 4:
					return new Color(1 - lerp, 0, 0, 1);
				case 5:
					return new Color(0, 0, 0, 1);
				default:
					return new Color(1, 0, 1, 1);
			}
		}
	}
}
