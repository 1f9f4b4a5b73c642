/*
 * Asks the gameplay HUD to show a coming-soon popup with this component's icon, name and
 * description, and does nothing if the gameplay object or HUD is missing.
 */
using Ixtarex.Engine;
using System.Collections.Generic;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Buildings/Preview", false)]
	public class BuildingPreview : Component
	{
		public string Icon { get; set; }

		[LocalizationString]
		public string Name { get; set; }

		[LocalizationString]
		public string Description { get; set; }

		public void PreviewPrompt()
		{
			GameObject gameplay = Scene.GetGameplay();
			if (gameplay == null) return;
			HUDComponent hud = gameplay.GetComponent<HUDComponent>();
			if (hud == null) return;
			// The title is sent as a fixed localization key.
			hud.DispatchEvent("SHOW_COMING_SOON_POPUP", new Dictionary<string, object>() { { "title", "menu.PreviewPopupTitle" }, { "img", Icon }, { "name", Name }, { "desc", Description } });
		}
	}
}
