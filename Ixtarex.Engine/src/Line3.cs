using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// 3D segment (or ray) from Start to End, laid out as the native line: Start (x, y, z), then
	/// End (x, y, z).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Line3
	{
		public Vector3 Start;
		public Vector3 End;

		public Line3(Vector3 start, Vector3 end)
		{
			Start = start;
			End = end;
		}

		/// <summary>
		/// The point of the segment nearest to p.
		/// </summary>
		public Vector3 NearestPointToLine(Vector3 p)
		{
			Vector3 d = End - Start;
			float lengthSq = d.LengthSq;
			if (lengthSq == 0)
			{
				return Start;
			}
			return Start + d * GameMath.Clamp01((p - Start).Dot(d) / lengthSq);
		}

		/// <summary>
		/// Squared distance from p to the segment.
		/// </summary>
		public float DistanceSqToPoint(Vector3 p)
		{
			return (NearestPointToLine(p) - p).LengthSq;
		}
	}
}
