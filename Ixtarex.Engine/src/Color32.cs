using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// RGBA colour of four bytes, laid out as the native engine expects (r, g, b, a).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Color32
	{
		public byte R;
		public byte G;
		public byte B;
		public byte A;

		/// <summary>
		/// Channels are clamped to [0, 1] and rounded to the nearest of 0..255.
		/// </summary>
		public static implicit operator Color32(Color c)
		{
			return new Color32 { R = ToByte(c.R), G = ToByte(c.G), B = ToByte(c.B), A = ToByte(c.A) };
		}

		public static implicit operator Color(Color32 c)
		{
			return new Color(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
		}

		static byte ToByte(float v)
		{
			return (byte)GameMath.RoundInt(GameMath.Clamp01(v) * 255);
		}

		/// <summary>
		/// Packs the channels into one word, the first channel of the format's name in the high
		/// byte: A8R8G8B8 gives 0xAARRGGBB, R8G8B8A8 0xRRGGBBAA, B8G8R8A8 0xBBGGRRAA.
		/// </summary>
		public uint ToUInt(PixelFormat format)
		{
			switch (format)
			{
				case PixelFormat.A8R8G8B8:
					return Pack(A, R, G, B);
				case PixelFormat.B8G8R8A8:
					return Pack(B, G, R, A);
				default:
					return Pack(R, G, B, A);
			}
		}

		static uint Pack(byte b3, byte b2, byte b1, byte b0)
		{
			return ((uint)b3 << 24) | ((uint)b2 << 16) | ((uint)b1 << 8) | b0;
		}
	}
}
