using System;

namespace Ixtarex.Util
{
	public static class MathHelper
	{
		/// <summary>
		/// A full turn in radians, 2π.
		/// </summary>
		public const float TAU = (float)(2.0 * Math.PI);
	}
}
