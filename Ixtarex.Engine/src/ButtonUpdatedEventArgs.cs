/*
 * Pair of whether a button can be shown and its reward type, read-only from outside.
 */
namespace Ixtarex.Engine
{
	public struct ButtonUpdatedEventArgs
	{
		public bool CanShowButton { get; private set; }
		public string RewardType { get; private set; }

		public ButtonUpdatedEventArgs (bool canShow, string rewardType)
			: this ()
		{
			CanShowButton = canShow;
			RewardType = rewardType;
		}
	}
}
