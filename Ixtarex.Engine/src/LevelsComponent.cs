/*
 * Holds the scene files that make up the game's levels and returns a level's name as its file name
 * without folder or extension.
 */
namespace Ixtarex.Engine
{
	using Ixtarex.Util;
	using System.Collections.Generic;
	using System.IO;

	[KeepInHeadlessMode(true)]
	[Component("Game Definition/Levels", false)]
	public class LevelsComponent : Component
	{
		[FileName("Scene", "*.scene")]
		public List<string> Levels { get; set; }

		public string GetLevelName(int i)
		{
			return System.IO.Path.GetFileNameWithoutExtension(Levels[i]);
		}
	}

}
