/*
 * A fixed-point axis-aligned rectangle stored as a minimum corner (X, Y) plus Width and Height. It
 * offers conversions to and from the float Rect, containment and overlap tests, scaling about the
 * center, and bounding unions. XMax and YMax are derived from the corner and size, so Contains,
 * Overlaps and Union assume Width and Height are non-negative. The two-corner constructor ensures
 * this with Min and Abs.
 */
using System;
using System.Linq;

namespace Ixtarex.Engine
{
	public struct FixedRect
	{
		public Fix X;
		public Fix Y;
		public Fix Width;
		public Fix Height;

		public FixedRect(Fix x, Fix y, Fix width, Fix height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		/// <summary>
		/// Takes the corners in any order: begin (3,5) and end (1,2) give X=1, Y=2, Width=2,
		/// Height=3.
		/// </summary>
		public FixedRect(FixedVector2 begin, FixedVector2 end)
		{
			X = GameMath.Min(begin.X, end.X);
			Y = GameMath.Min(begin.Y, end.Y);
			Width = GameMath.Abs(end.X - begin.X);
			Height = GameMath.Abs(end.Y - begin.Y);
		}

		public static explicit operator Rect(FixedRect r) { return new Rect((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height); }
		public static explicit operator FixedRect(Rect r) { return new FixedRect((Fix)r.X, (Fix)r.Y, (Fix)r.Width, (Fix)r.Height); }

		public Fix XMax { get { return X + Width; } }
		public Fix YMax {get { return Y + Height; }}

		public FixedVector2 Center { get { return new FixedVector2(X + Fix.Ratio(1, 2) * Width, Y + Fix.Ratio(1, 2) * Height); } }

		/// <summary>
		/// Edges are inclusive, so a point lying exactly on X, Y, XMax or YMax counts as inside.
		/// </summary>
		public bool Contains(FixedVector2 p) { return !(p.X < X) && !(p.Y < Y) && !(p.X > XMax) && !(p.Y > YMax); }
		/// <summary>
		/// Uses strict comparisons, so two rectangles that only share an edge do not overlap,
		/// unlike the inclusive Contains.
		/// </summary>
		public bool Overlaps(FixedRect r) { return X < r.XMax && XMax > r.X && Y < r.YMax && YMax > r.Y; }

		public bool Intersects(Line2 line)
		{
			throw new NotImplementedException("Need a FixedLine2 structure");
		}

		public static bool operator ==(FixedRect lhs, FixedRect rhs) { return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Width == rhs.Width && lhs.Height == rhs.Height; }
		public static bool operator !=(FixedRect lhs, FixedRect rhs) { return !(lhs == rhs); }

		public override bool Equals(object obj) { return obj != null && obj is FixedRect && this == (FixedRect)obj; }
		public bool Equals(FixedRect v) { return this == v; }

		public override int GetHashCode()
		{
			int hash = 17;
			hash = hash * 23 + X.GetHashCode();
			hash = hash * 23 + Y.GetHashCode();
			hash = hash * 23 + Width.GetHashCode();
			hash = hash * 23 + Height.GetHashCode();
			return hash;
		}

		public override string ToString() { return String.Format("(x={0}, y={1}, w={2}, h={3})", X, Y, Width, Height); }

		/// <summary>
		/// Keeps the center fixed: rect (0,0,4,2) has center (2,1), and scaling it by 2 gives
		/// (-2,-1,8,4).
		/// </summary>
		public static FixedRect ScaleFromCenter(FixedRect rect, Fix scale)
		{
			Fix scaledWidth = scale * rect.Width;
			Fix scaledHeight = scale * rect.Height;
			
			FixedVector2 rectCenter = rect.Center;

			return new FixedRect(
				rectCenter.X - scaledWidth / (Fix)2, rectCenter.Y - scaledHeight / (Fix)2,
				scaledWidth, scaledHeight);
		}

		public FixedRect Union(FixedRect rect)
		{
			return FixedRect.Union(this, rect);
		}

		/// <summary>
		/// Takes the smallest X and Y and the largest XMax and YMax over all inputs, giving the
		/// bounding box. An empty array makes the LINQ Min throw InvalidOperationException.
		/// </summary>
		public static FixedRect Union(params FixedRect[] rectangles)
		{
			Fix left = rectangles.Min(x => x.X);
			Fix right = rectangles.Max(x => x.XMax);
			Fix bottom = rectangles.Min(x => x.Y);
			Fix top = rectangles.Max(x => x.YMax);

			return new FixedRect(left, bottom, right - left, top - bottom);
		}

		public static FixedRect Unit {
			get {
			    return new FixedRect(Fix.Zero, Fix.Zero, Fix.One, Fix.One);
			}
		}
	}
}
