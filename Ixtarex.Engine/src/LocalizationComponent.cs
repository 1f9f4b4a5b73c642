/*
 * Holds the folder that holds the localization tables.
 */
namespace Ixtarex.Engine
{
	using Ixtarex.Util;

	[KeepInHeadlessMode(true)]
	[Component("Game Definition/Localization", false)]
	public class LocalizationComponent : Component
	{
		[Ixtarex.Util.Folder]
		public string TablesLocation { get; set; }
	}
}
