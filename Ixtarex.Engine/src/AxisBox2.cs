using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Axis-aligned 2D box, laid out as the native rectangle: MinEdge (x, y), then MaxEdge (x, y).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AxisBox2
	{
		public Vector2 MinEdge;
		public Vector2 MaxEdge;

		/// <summary>
		/// The size, MaxEdge - MinEdge.
		/// </summary>
		public Vector2 Extent { get { return MaxEdge - MinEdge; } }

		/// <summary>
		/// Corners may be given in any order.
		/// </summary>
		public static AxisBox2 FromPoints(Vector2 a, Vector2 b)
		{
			AxisBox2 box;
			box.MinEdge = new Vector2(GameMath.Min(a.X, b.X), GameMath.Min(a.Y, b.Y));
			box.MaxEdge = new Vector2(GameMath.Max(a.X, b.X), GameMath.Max(a.Y, b.Y));
			return box;
		}
	}
}
