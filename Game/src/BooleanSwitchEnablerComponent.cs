/*
 * Toggles two groups of game objects in opposite directions. Switch(true) enables TrueObjects and
 * disables FalseObjects, false does the reverse, a null list is skipped, and OnStart applies true.
 */
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
	[Component("Game Specific/Utils/Boolean Switch Enabler", false)]
	public class BooleanSwitchEnablerComponent : Component
	{
		public List<GameObject> TrueObjects { get; set; }
		public List<GameObject> FalseObjects { get; set; }

		public void Switch(bool switcher)
		{
			if (TrueObjects != null)
			{
				foreach(GameObject go in TrueObjects)
				{
					go.Enabled = switcher;
				}
			}
			if (FalseObjects != null)
			{
				foreach(GameObject go in FalseObjects)
				{
					go.Enabled = !switcher;
				}
			}
		}

		public override void OnStart ()
		{
			base.OnStart ();
			this.Switch(true);
		}


	}
}
