/*
 * Holds a colour that crosses to the native engine as four sequential floats. It provides named
 * constants, a per-channel linear blend, and component-wise equality with a matching hash.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// RGBA colour of four floats in [0, 1], laid out as the native engine expects (r, g, b, a).
	/// </summary>
	[DebuggerDisplayAttribute("({R}, {G}, {B}, {A})")]
	[StructLayout(LayoutKind.Sequential)]
	public struct Color
	{
		/// <summary>
		/// The sequential layout maps these fields in declaration order, so reordering them changes
		/// what the native side reads.
		/// </summary>
		public float R;
		public float G;
		public float B;
		public float A;

		public static readonly Color Clear = new Color(0, 0, 0, 0);
		public static readonly Color Black = new Color(0, 0, 0, 1);
		public static readonly Color White = new Color(1, 1, 1, 1);
		public static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f, 1);
		public static readonly Color Red = new Color(1, 0, 0, 1);
		public static readonly Color Green = new Color(0, 1, 0, 1);
		public static readonly Color Blue = new Color(0, 0, 1, 1);
		public static readonly Color Yellow = new Color(1, 1, 0, 1);
		public static readonly Color Cyan = new Color(0, 1, 1, 1);
		public static readonly Color Magenta = new Color(1, 0, 1, 1);
		public static readonly Color Orange = new Color(1, 0.5f, 0, 1);
		public static readonly Color Pink = new Color(1, 0.75f, 0.8f, 1);
		public static readonly Color Purple = new Color(0.5f, 0, 0.5f, 1);
		public static readonly Color Maroon = new Color(0.5f, 0, 0, 1);
		public static readonly Color Navy = new Color(0, 0, 0.5f, 1);
		public static readonly Color Olive = new Color(0.5f, 0.5f, 0, 1);

		public Color(float r, float g, float b, float a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}

		/// <summary>
		/// Linear blend of every channel, alpha included: t = 0 gives a, t = 1 gives b.
		/// </summary>
		public static Color Mix(Color a, Color b, float t)
		{
			// Each channel is a + (b - a) * t. For example, Black to White at t = 0.25 gives
			// (0.25, 0.25, 0.25, 1). t is not clamped, so t = 1.5 gives 1.5 per colour channel.
			return new Color(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
		}

		/// <summary>
		/// Floats are compared exactly, so colours that differ only by rounding after Mix are
		/// unequal.
		/// </summary>
		public static bool operator ==(Color lhs, Color rhs) { return lhs.R == rhs.R && lhs.G == rhs.G && lhs.B == rhs.B && lhs.A == rhs.A; }
		public static bool operator !=(Color lhs, Color rhs) { return !(lhs == rhs); }

		public override bool Equals(object obj) { return obj is Color && this == (Color)obj; }
		/// <summary>
		/// The channel hashes are folded in R, G, B, A order with multiplier 23, so swapping two
		/// channels usually changes the hash.
		/// </summary>
		public override int GetHashCode() { return ((R.GetHashCode() * 23 + G.GetHashCode()) * 23 + B.GetHashCode()) * 23 + A.GetHashCode(); }
		public override string ToString() { return string.Concat("(", R, ", ", G, ", ", B, ", ", A, ")"); }
	}
}
