/*
 * Component that only stores a DestroyOnPhase phase value; its start and stop hooks do nothing.
 */
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Utils/Unspawn/Destroy After Exit Mode", false)]
	public class DestroyAfterExitModeComponent : Component
	{
		public PhaseComponent.Phase DestroyOnPhase { get; set; }

        public override void OnStart()
        {
        }

        public override void OnStop()
        {
        }
	}
}
