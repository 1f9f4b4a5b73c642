/*
 * Reads an integer max and interval pair from JSON, resetting both to zero first.
 */
namespace Ixtarex.Engine
{
	public class PointCutLimit
	{
		public int max { get; private set;}
		public int interval { get; private set;}

		public PointCutLimit()
		{
			max = 0;
            interval = 0;
		}

		public bool Parse(JsonValue jsonRawLimit)
		{
			Clear();

			// If either key is missing, both stay zero; for example, {"interval": 5} alone returns
			// false with interval 0.
			if(!jsonRawLimit.TryGetValue(out int jsonInterval, "interval") || 
			   !jsonRawLimit.TryGetValue(out int jsonMax, "max")) {
				return false;
			}

			interval = jsonInterval;
			max = jsonMax;

			return true;
		}

		private void Clear()
		{
			max = 0;
			interval = 0;
		}
	}
}
