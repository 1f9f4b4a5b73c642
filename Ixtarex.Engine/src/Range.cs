namespace Ixtarex.Engine
{
	/// <summary>
	/// A pair of bounds. Templates read and write the public fields Min and Max by reflection
	/// (as {min, max} in JSON).
	/// </summary>
	public struct Range<T>
	{
		public T Min;
		public T Max;

		public Range(T min, T max)
		{
			Min = min;
			Max = max;
		}

		public override string ToString() { return "[" + Min + ", " + Max + "]"; }
	}
}
