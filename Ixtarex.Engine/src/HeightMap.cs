/*
 * Holds a square grid of heights, indexed [x, y], plus two grids derived from it: per-cell slopes
 * (size - 1 square) and their divergence (size - 2 square). Clear and LoadRawFile replace every
 * height and then rebuild gradients before divergences, because divergences are read from
 * gradients. SetHeight changes one height and leaves both derived grids as they were. The
 * GetLinear methods sample each grid bilinearly, shifting the point by half a cell per derivation
 * level to line up with where the derived values sit.
 */
namespace Ixtarex.Engine
{
	public class HeightMap
	{
		private int size;

		private float[, ] heights;

		private Vector2[, ] gradients;

		private float[, ] divergences;

		public HeightMap()
		{
			size = 0;
			heights = new float[0, 0];
		}

		public HeightMap(int size)
		{
			this.size = size;
			Clear();
		}

		public void LoadRawFile(string fileName)
		{
			// A missing or badly sized file leaves an empty map, as the default constructor does.
			size = 0;
			heights = new float[0, 0];

			if (!TalrolinStream.Exists(fileName))
			{
				return;
			}

			byte[] bytes = AssetStream.ReadAllBytes(fileName);

			// Check to see if the raw file is 8 bits or 16 bits
			float bytesL = bytes.Length;
			// The size comes from the byte count alone. 16 bits is tried first, as the square root
			// of half the length; 8 bits is used only if that is not whole within 0.01. E.g.
			// 131072 bytes give 256 at 16 bits, while 65536 bytes give 181.02 at 16 bits and so
			// 256 at 8 bits.
			float sqrt_bytesL_16 = GameMath.Sqrt(bytesL / 2);
			int bytesPerHeight = 2;

			if (GameMath.Abs(sqrt_bytesL_16 - GameMath.Round(sqrt_bytesL_16)) > 0.01f)
			{
				sqrt_bytesL_16 = GameMath.Sqrt(bytesL);
				bytesPerHeight = 1;
			}

			if (GameMath.Abs(sqrt_bytesL_16 - GameMath.Round(sqrt_bytesL_16)) > 0.01f)
			{
				// Bad number of bytes
				return;
			}

			int newSize = GameMath.RoundInt(sqrt_bytesL_16);

			heights = new float[newSize, newSize];
			int index = 0;
			// The file runs row by row, with the outer loop as row (y) and the inner as column
			// (x), so values are stored as heights[j, i].
			for (int i = 0; i < newSize; ++i)
			{
				for (int j = 0; j < newSize; ++j)
				{
					int nbBytes = bytesPerHeight;
					int value = 0;
					// The bytes of a sample are combined first byte high, so the 16-bit bytes 1
					// and 2 give 258.
					while (nbBytes-- > 0)
					{
						value <<= 8;
						value |= bytes[index++];
					}

					// Divided by the largest value for the detected bit depth.
					heights[j, i] = value / (bytesPerHeight == 1 ? 255.0f : 65535.0f);
				}
			}

			size = newSize;

			GenerateGradients();
			GenerateDivergences();
		}

		public void Clear()
		{
			heights = new float[size, size];

			for (int y = 0; y < size; ++y)
			{
				for (int x = 0; x < size; ++x)
				{
					heights[x, y] = 0.25f;
				}
			}

			GenerateGradients();
			GenerateDivergences();
		}

		/// <summary>
		/// There is no clamping, so x and y must lie in [0, size - 1) for all four neighbours to
		/// exist. E.g. (2.5, 3.0) averages heights[2,3] and heights[3,3].
		/// </summary>
		public float GetHeight(float x, float y)
		{
			int _x = (int)x;
			int _y = (int)y;

			float dx = x - GameMath.Floor(x);
			float dy = y - GameMath.Floor(y);

			float topLeft = GetHeight(_x, _y);
			float topRight = GetHeight(_x + 1, _y);
			float bottomLeft = GetHeight(_x, _y + 1);
			float bottomRight = GetHeight(_x + 1, _y + 1);

			return GameMath.Lerp(GameMath.Lerp(topLeft, topRight, dx), GameMath.Lerp(bottomLeft, bottomRight, dx), dy);
		}

		private void GenerateGradients()
		{
			// Each gradient belongs to the cell between four heights: dx is the right-edge average
			// minus the left, and dy the bottom minus the top. E.g. corners 0, 1 over 0, 1 give
			// (1, 0).
			gradients = new Vector2[size - 1, size - 1];

			for (int y = 0; y < size - 1; ++y)
			{
				for (int x = 0; x < size - 1; ++x)
				{
					float topLeft = GetHeight(x, y);
					float topRight = GetHeight(x + 1, y);
					float bottomLeft = GetHeight(x, y + 1);
					float bottomRight = GetHeight(x + 1, y + 1);

					float left = (topLeft + bottomLeft) * .5f;
					float right = (topRight + bottomRight) * .5f;
					float up = (topLeft + topRight) * .5f;
					float down = (bottomLeft + bottomRight) * .5f;

					float dx, dy;
					dx = (right - left);
					dy = (down - up);

					gradients[x, y] = new Vector2(dx, dy);
				}
			}
		}

		private void GenerateDivergences()
		{
			// This is the same scheme one level up: the X change of the 2 by 2 gradients' X parts
			// plus the Y change of their Y parts.
			divergences = new float[size - 2, size - 2];

			for (int y = 0; y < size - 2; ++y)
			{
				for (int x = 0; x < size - 2; ++x)
				{
					Vector2 topLeft = GetGradient(x, y);
					Vector2 topRight = GetGradient(x + 1, y);
					Vector2 bottomLeft = GetGradient(x, y + 1);
					Vector2 bottomRight = GetGradient(x + 1, y + 1);

					float left = (topLeft.X + bottomLeft.X) * .5f;
					float right = (topRight.X + bottomRight.X) * .5f;
					float up = (topLeft.Y + topRight.Y) * .5f;
					float down = (bottomLeft.Y + bottomRight.Y) * .5f;

					float dx, dy;
					dx = (right - left);
					dy = (down - up);

					divergences[x, y] = dx + dy;
				}
			}
		}

		public float GetLinearHeight(float x, float y)
		{
			if (size <= 0)
			{
				return 0;
			}

			// The base is clamped to size - 2 so its +1 neighbour stays inside the grid, while the
			// fraction uses the unclamped x. E.g. x = 3.25 takes 75% of column 3 and 25% of column
			// 4.
			int xb = (int)GameMath.Clamp(x, 0, size - 2);
			int yb = (int)GameMath.Clamp(y, 0, size - 2);

			float xLerp = x - GameMath.Floor(x);
			float yLerp = y - GameMath.Floor(y);

			float topLeft = GetHeight(xb, yb);
			float topRight = GetHeight(xb + 1, yb);
			float bottomLeft = GetHeight(xb, yb + 1);
			float bottomRight = GetHeight(xb + 1, yb + 1);

			return GameMath.Lerp(GameMath.Lerp(topLeft, topRight, xLerp), GameMath.Lerp(bottomLeft, bottomRight, xLerp), yLerp);
		}

		public Vector2 GetLinearGradient(float x, float y)
		{
			if (size <= 1)
			{
				return Vector2.Zero;
			}

			// Gradients sit at cell centres, half a unit past the heights, so the point moves back
			// 0.5. The base is clamped to size - 3 so base + 1 is still a gradient index.
			int xb = (int)GameMath.Clamp(x - 0.5f, 0, size - 3);
			int yb = (int)GameMath.Clamp(y - 0.5f, 0, size - 3);

			float xLerp = x - 0.5f - GameMath.Floor(x - 0.5f);
			float yLerp = y - 0.5f - GameMath.Floor(y - 0.5f);

			Vector2 topLeft = GetGradient(xb, yb);
			Vector2 topRight = GetGradient(xb + 1, yb);
			Vector2 bottomLeft = GetGradient(xb, yb + 1);
			Vector2 bottomRight = GetGradient(xb + 1, yb + 1);

			return GameMath.Lerp(GameMath.Lerp(topLeft, topRight, xLerp), GameMath.Lerp(bottomLeft, bottomRight, xLerp), yLerp);
		}

		public float GetLinearDivergence(float x, float y)
		{
			if (size <= 2)
			{
				return 0;
			}

			// Divergence i comes from heights i to i + 2 and is centred on i + 1, so the base is x
			// - 1, clamped to size - 4.
			int xb = (int)GameMath.Clamp(x - 1, 0, size - 4);
			int yb = (int)GameMath.Clamp(y - 1, 0, size - 4);

			float xLerp = x - GameMath.Floor(x);
			float yLerp = y - GameMath.Floor(y);

			float topLeft = GetDivergence(xb, yb);
			float topRight = GetDivergence(xb + 1, yb);
			float bottomLeft = GetDivergence(xb, yb + 1);
			float bottomRight = GetDivergence(xb + 1, yb + 1);

			return GameMath.Lerp(GameMath.Lerp(topLeft, topRight, xLerp), GameMath.Lerp(bottomLeft, bottomRight, xLerp), yLerp);
		}

		public float GetHeight(int x, int y)
		{
			return heights[x, y];
		}

		public Vector2 GetGradient(int x, int y)
		{
			return gradients[x, y];
		}

		public float GetDivergence(int x, int y)
		{
			return divergences[x, y];
		}

		public void SetHeight(int x, int y, float height)
		{
			heights[x, y] = height;
		}

		public int Size
		{
			get
			{
				return size;
			}

			private set
			{
				if (size != value)
				{
					size = value;
				}
			}
		}
	}
}
