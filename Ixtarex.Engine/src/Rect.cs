using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Axis-aligned rectangle from (X, Y) with size Width × Height, four floats. The float twin of
	/// FixedRect.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Rect
	{
		public float X;
		public float Y;
		public float Width;
		public float Height;

		public Rect(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		/// <summary>
		/// Corners may be given in any order.
		/// </summary>
		public Rect(Vector2 begin, Vector2 end)
		{
			X = Math.Min(begin.X, end.X);
			Y = Math.Min(begin.Y, end.Y);
			Width = Math.Abs(end.X - begin.X);
			Height = Math.Abs(end.Y - begin.Y);
		}

		public float XMax { get { return X + Width; } }
		public float YMax { get { return Y + Height; } }
		public Vector2 Center { get { return new Vector2(X + 0.5f * Width, Y + 0.5f * Height); } }

		public static Rect Unit { get { return new Rect(0, 0, 1, 1); } }

		/// <summary>
		/// Inclusive on all four edges, so points on the border count as inside.
		/// </summary>
		public bool Contains(Vector2 p) { return !(p.X < X) && !(p.Y < Y) && !(p.X > XMax) && !(p.Y > YMax); }

		/// <summary>
		/// Strict comparisons: rectangles that only share an edge do not overlap.
		/// </summary>
		public bool Overlaps(Rect r) { return X < r.XMax && XMax > r.X && Y < r.YMax && YMax > r.Y; }

		/// <summary>
		/// The bounding box of all inputs, including any gap between them.
		/// </summary>
		public static Rect Union(params Rect[] rectangles)
		{
			float left = rectangles.Min(x => x.X);
			float right = rectangles.Max(x => x.XMax);
			float bottom = rectangles.Min(x => x.Y);
			float top = rectangles.Max(x => x.YMax);
			return new Rect(left, bottom, right - left, top - bottom);
		}

		/// <summary>
		/// True when the segment touches the rectangle (edges included): an end inside, or the
		/// segment crossing an edge.
		/// </summary>
		public bool Intersects(Line2 line)
		{
			if (Contains(line.Start) || Contains(line.End))
			{
				return true;
			}
			Vector2 a = new Vector2(X, Y), b = new Vector2(XMax, Y), c = new Vector2(XMax, YMax), d = new Vector2(X, YMax);
			return SegmentsCross(line.Start, line.End, a, b) || SegmentsCross(line.Start, line.End, b, c)
				|| SegmentsCross(line.Start, line.End, c, d) || SegmentsCross(line.Start, line.End, d, a);
		}

		static bool SegmentsCross(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2)
		{
			float d1 = Side(q1, q2, p1), d2 = Side(q1, q2, p2), d3 = Side(p1, p2, q1), d4 = Side(p1, p2, q2);
			if (d1 == 0 && d2 == 0)
			{
				// Collinear: they meet only if their spans overlap.
				return Math.Max(p1.X, p2.X) >= Math.Min(q1.X, q2.X) && Math.Max(q1.X, q2.X) >= Math.Min(p1.X, p2.X)
					&& Math.Max(p1.Y, p2.Y) >= Math.Min(q1.Y, q2.Y) && Math.Max(q1.Y, q2.Y) >= Math.Min(p1.Y, p2.Y);
			}
			return ((d1 <= 0 && d2 >= 0) || (d1 >= 0 && d2 <= 0)) && ((d3 <= 0 && d4 >= 0) || (d3 >= 0 && d4 <= 0));
		}

		static float Side(Vector2 a, Vector2 b, Vector2 p)
		{
			return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
		}

		public static bool operator ==(Rect lhs, Rect rhs) { return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Width == rhs.Width && lhs.Height == rhs.Height; }
		public static bool operator !=(Rect lhs, Rect rhs) { return !(lhs == rhs); }

		public override bool Equals(object obj) { return obj is Rect && this == (Rect)obj; }
		public override int GetHashCode() { return ((X.GetHashCode() * 23 + Y.GetHashCode()) * 23 + Width.GetHashCode()) * 23 + Height.GetHashCode(); }
		public override string ToString() { return String.Format("(x={0}, y={1}, w={2}, h={3})", X, Y, Width, Height); }
	}
}
