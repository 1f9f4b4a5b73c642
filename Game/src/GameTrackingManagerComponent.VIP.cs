/*
 * A VIP level change triggers TrackProgression; the event arguments go unused.
 */
using Ixtarex.Engine;

namespace Game
{
	partial class GameTrackingManagerComponent
	{
		void VIPComponent_VIPLevelChanged(object sender, VIPComponent.VIPLevelUpEventArgs args)
		{
			TrackProgression();
		}
	}
}
