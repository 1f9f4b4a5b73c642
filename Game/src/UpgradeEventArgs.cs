/*
 * Event data for an upgrade: its time and whether instant gems were used.
 */
using Ixtarex.Util;
using System;

namespace Game
{
	public class UpgradeEventArgs : RoutedEventArgs
	{
		public DateTime UpgradeTime { get; set; }

		public bool UseInstantGems { get; set; }
	}
}
