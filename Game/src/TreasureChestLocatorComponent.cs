/*
 * Empty marker component whose object's position serves as a chest spawn point for the
 * distributor.
 */
namespace Game
{
	using Ixtarex.Engine;
	using Ixtarex.Util;
	using Ixtarex.Sequences;

	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Resources/Treasure Chest Locator",false)]
	public class TreasureChestLocatorComponent : Component
	{
	}
}
