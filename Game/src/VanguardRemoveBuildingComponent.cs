using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// Answer of the remove-building popup for a Vanguard building: a confirmation demolishes the
	/// building through the constructor, which refuses outside Vanguard build missions.
	/// </summary>
	[Component("Game Specific/Vanguard/Vanguard Remove Building", false)]
	public class VanguardRemoveBuildingComponent : Component
	{
		public void ShowPrompt(bool confirmed)
		{
			var building = GetComponent<BuildingComponent>();
			var constructor = Scene.GetGameplay().GetComponent<ConstructorComponent>();
			if (confirmed && building != null && constructor != null)
				constructor.DemolishBuilding(building);
		}
	}
}
