using Ixtarex.Engine;
namespace Game
{
	/// <summary>
	/// This component can be used to force a certain phase
	/// </summary>
	[Component("Game Specific/Meta/Force Phase")]
	public class ForcePhaseComponent : Component
	{
		private PhaseComponent.Phase phase;
		public PhaseComponent.Phase Phase
		{
			get
			{
				return phase;
			}
			set
			{
				phase = value;

				// Before the component is attached there is no scene, so the value is only stored
				// and not applied.
				if(Scene != null)
				{
					PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();

					// The phase is not changed while scouting or visiting, so those modes keep
					// their own phase.
					if(!phaseComponent.IsScouting && !phaseComponent.IsVisiting)
					{
						phaseComponent.CurrentPhase = phase;
					}
				}
			}
		}
	}
}
