/*
 * Records a booster's kind, multiplier and expiry time; it counts as active only strictly before
 * expiry.
 */
using System;

namespace Game
{
	internal class BoosterInfo
	{
		public StatueBoostType BoosterType { get; set; }

		public float Multiplier { get; set; }

		public DateTime ExpirationTime { get; set; }

		public bool IsActive(DateTime now)
		{
			return now < ExpirationTime;
		}
	}
}
