using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// 2D segment from Start to End.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Line2
	{
		public Vector2 Start;
		public Vector2 End;

		public Line2(Vector2 start, Vector2 end)
		{
			Start = start;
			End = end;
		}

		/// <summary>
		/// The point of the segment nearest to p.
		/// </summary>
		public Vector2 NearestPointToLine(Vector2 p)
		{
			Vector2 d = End - Start;
			float lengthSq = d.LengthSq;
			if (lengthSq == 0)
			{
				return Start;
			}
			return Start + d * GameMath.Clamp01((p - Start).Dot(d) / lengthSq);
		}
	}
}
