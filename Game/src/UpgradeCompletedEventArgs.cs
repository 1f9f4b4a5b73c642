/*
 * Event data for a finished upgrade: when it finished, whether and how its timer was skipped, and
 * whether it finished while the player was away from the kingdom.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;

namespace Game
{
	public class UpgradeCompletedEventArgs : RoutedEventArgs
	{
		public DateTime UpgradeTime { get; set; }

		public TimerSkippingInfos TimerSkipping { get; set; }

		/// <summary>
		/// Is it because the user actually closed the game or popped up to another place in the kingdom ?
		/// </summary>
		public bool CompletedWhileAwayFromKingdom { get; set; }
	}

	public class TimerSkippingInfos
	{
		public TimerSkippingMethod Method { get; private set; }

		public int Cost { get; private set; }

		public Ixtarex.Engine.ConstantTime TimeRemaining { get; private set; }

		public TimerSkippingInfos() { }

		public TimerSkippingInfos(TimerSkippingMethod method, int cost = 0)
		{
			Method = method;
			Cost = cost;
			TimeRemaining = ConstantTime.Zero;
		}

		public TimerSkippingInfos(TimerSkippingMethod method, ConstantTime timeRemaining, int cost = 0)
		{
			Method = method;
			Cost = cost;
			TimeRemaining = timeRemaining;
		}

		/// <summary>
		/// Skipped is true for any method other than NotSkipped. Paid also needs a cost above 0, so
		/// new TimerSkippingInfos(TimerSkippingMethod.InstantGems) with no cost counts as skipped
		/// but not paid.
		/// </summary>
		public bool Skipped { get { return Method != TimerSkippingMethod.NotSkipped; } }

		public bool Paid { get { return Skipped && Cost > 0; } }
	}
}
