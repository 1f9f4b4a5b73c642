using System;
using System.Collections;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Piecewise curve y(x) through keys kept sorted by x. A key's interpolation shapes the segment
	/// that starts at it. Outside the keys, BeforeWrapMode and AfterWrapMode clamp, loop or
	/// mirror x back into the keyed span.
	/// </summary>
	public class Curve : IEnumerable<CurveKey>
	{
		readonly List<CurveKey> keys = new List<CurveKey>();

		public CurveWrapMode BeforeWrapMode { get; set; }
		public CurveWrapMode AfterWrapMode { get; set; }

		public IEnumerable<CurveKey> Keys { get { return keys; } }

		public void Add(Vector2 value, CurveInterpolation interpolation)
		{
			Add(new CurveKey { Value = value, Interpolation = interpolation });
		}

		/// <summary>
		/// Inserted after any key with the same x.
		/// </summary>
		public void Add(CurveKey key)
		{
			int index = keys.Count;
			while (index > 0 && keys[index - 1].Value.X > key.Value.X)
			{
				index--;
			}
			keys.Insert(index, key);
		}

		/// <summary>
		/// Zero without keys; the key's y with one key.
		/// </summary>
		public float Evaluate(float x)
		{
			if (keys.Count == 0)
			{
				return 0;
			}
			float first = keys[0].Value.X;
			float last = keys[keys.Count - 1].Value.X;
			if (x < first)
			{
				x = Wrap(x, first, last, BeforeWrapMode);
			}
			else if (x > last)
			{
				x = Wrap(x, first, last, AfterWrapMode);
			}
			int i = 0;
			while (i < keys.Count - 2 && x > keys[i + 1].Value.X)
			{
				i++;
			}
			if (keys.Count == 1 || x <= first)
			{
				return keys[0].Value.Y;
			}
			if (x >= last)
			{
				return keys[keys.Count - 1].Value.Y;
			}
			CurveKey k1 = keys[i];
			CurveKey k2 = keys[i + 1];
			float width = k2.Value.X - k1.Value.X;
			float t = width > 0 ? (x - k1.Value.X) / width : 1;
			float y1 = k1.Value.Y, y2 = k2.Value.Y;
			switch (k1.Interpolation)
			{
				case CurveInterpolation.Step:
					return y1;
				case CurveInterpolation.SmoothStep:
					return GameMath.Lerp(y1, y2, t * t * (3 - 2 * t));
				case CurveInterpolation.SmootherStep:
					return GameMath.Lerp(y1, y2, t * t * t * (t * (6 * t - 15) + 10));
				case CurveInterpolation.Cubic:
					{
						// Catmull-Rom through the neighbouring keys; an end key stands in for a
						// missing neighbour.
						float y0 = i > 0 ? keys[i - 1].Value.Y : y1;
						float y3 = i + 2 < keys.Count ? keys[i + 2].Value.Y : y2;
						float t2 = t * t, t3 = t2 * t;
						return 0.5f * (2 * y1 + (y2 - y0) * t + (2 * y0 - 5 * y1 + 4 * y2 - y3) * t2 + (3 * y1 - y0 - 3 * y2 + y3) * t3);
					}
				default:
					return GameMath.Lerp(y1, y2, t);
			}
		}

		static float Wrap(float x, float first, float last, CurveWrapMode mode)
		{
			float span = last - first;
			if (span <= 0 || mode == CurveWrapMode.Clamp)
			{
				return GameMath.Clamp(x, first, last);
			}
			float offset = x - first;
			if (mode == CurveWrapMode.Loop)
			{
				return first + (offset - span * (float)Math.Floor(offset / span));
			}
			// Mirror: every other period runs backwards.
			float period = offset - 2 * span * (float)Math.Floor(offset / (2 * span));
			return first + (period <= span ? period : 2 * span - period);
		}

		public IEnumerator<CurveKey> GetEnumerator() { return keys.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return keys.GetEnumerator(); }
	}
}
