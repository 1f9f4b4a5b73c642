using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Axis-aligned 3D box, laid out as the native box: MinEdge (x, y, z), then MaxEdge (x, y, z).
	/// Empty has MinEdge above MaxEdge, so a union with it gives the other box.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AxisBox3
	{
		public Vector3 MinEdge;
		public Vector3 MaxEdge;

		public static readonly AxisBox3 Empty = new AxisBox3(
			new Vector3(float.MaxValue, float.MaxValue, float.MaxValue),
			new Vector3(float.MinValue, float.MinValue, float.MinValue));

		AxisBox3(Vector3 minEdge, Vector3 maxEdge)
		{
			MinEdge = minEdge;
			MaxEdge = maxEdge;
		}

		public Vector3 Center { get { return (MinEdge + MaxEdge) * 0.5f; } }
		public Vector3 Extent { get { return MaxEdge - MinEdge; } }
		public bool IsEmpty { get { return MinEdge.X > MaxEdge.X || MinEdge.Y > MaxEdge.Y || MinEdge.Z > MaxEdge.Z; } }

		/// <summary>
		/// Corners may be given in any order.
		/// </summary>
		public static AxisBox3 FromPoints(Vector3 a, Vector3 b)
		{
			return new AxisBox3(Min(a, b), Max(a, b));
		}

		/// <summary>
		/// The smallest box holding every point; Empty for no points.
		/// </summary>
		public static AxisBox3 FromPoints(IEnumerable<Vector3> points)
		{
			AxisBox3 box = Empty;
			foreach (Vector3 p in points)
			{
				box = new AxisBox3(Min(box.MinEdge, p), Max(box.MaxEdge, p));
			}
			return box;
		}

		public static AxisBox3 Union(AxisBox3 a, AxisBox3 b)
		{
			return new AxisBox3(Min(a.MinEdge, b.MinEdge), Max(a.MaxEdge, b.MaxEdge));
		}

		/// <summary>
		/// The eight corners.
		/// </summary>
		public Vector3[] Points
		{
			get
			{
				Vector3[] points = new Vector3[8];
				for (int i = 0; i < 8; i++)
				{
					points[i] = new Vector3((i & 1) == 0 ? MinEdge.X : MaxEdge.X, (i & 2) == 0 ? MinEdge.Y : MaxEdge.Y, (i & 4) == 0 ? MinEdge.Z : MaxEdge.Z);
				}
				return points;
			}
		}

		/// <summary>
		/// Scales the extent per axis about the center. E.g. a scale of (2, 2, 2) doubles each side.
		/// </summary>
		public AxisBox3 Scale(Vector3 scale)
		{
			Vector3 center = Center;
			Vector3 half = Extent * 0.5f * scale;
			return FromPoints(center - half, center + half);
		}

		public AxisBox3 Translate(Vector3 offset)
		{
			return new AxisBox3(MinEdge + offset, MaxEdge + offset);
		}

		/// <summary>
		/// Slab test of the infinite line through line.Start and line.End. On a hit, p0 and p1 are
		/// where the line enters and leaves the box, in the order from Start to End.
		/// </summary>
		public bool IntersectsWithRay(Line3 line, out Vector3 p0, out Vector3 p1)
		{
			Vector3 d = line.End - line.Start;
			float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
			float[] start = { line.Start.X, line.Start.Y, line.Start.Z };
			float[] dir = { d.X, d.Y, d.Z };
			float[] min = { MinEdge.X, MinEdge.Y, MinEdge.Z };
			float[] max = { MaxEdge.X, MaxEdge.Y, MaxEdge.Z };
			for (int i = 0; i < 3; i++)
			{
				if (dir[i] == 0)
				{
					if (start[i] < min[i] || start[i] > max[i])
					{
						p0 = p1 = Vector3.Zero;
						return false;
					}
					continue;
				}
				float t0 = (min[i] - start[i]) / dir[i];
				float t1 = (max[i] - start[i]) / dir[i];
				tMin = Math.Max(tMin, Math.Min(t0, t1));
				tMax = Math.Min(tMax, Math.Max(t0, t1));
			}
			if (tMin > tMax)
			{
				p0 = p1 = Vector3.Zero;
				return false;
			}
			p0 = line.Start + d * tMin;
			p1 = line.Start + d * tMax;
			return true;
		}

		static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)); }
		static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)); }
	}
}
