using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// The engine's general generator: a FastRandom that may also be seeded from the clock.
	/// </summary>
	public class Random : FastRandom
	{
		public Random() : base(Environment.TickCount)
		{
		}

		public Random(int seed) : base(seed)
		{
		}
	}
}
