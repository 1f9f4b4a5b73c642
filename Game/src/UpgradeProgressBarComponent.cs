/*
 * Shows a timed progress bar over a game object, choosing the build icon when the target's
 * UpgradeComponent is at level 0 and the upgrade icon otherwise, then passing the result to the
 * base ShowProgressBar overload.
 */
using Ixtarex.Util;
using Ixtarex.Engine;
using System;

namespace Game
{
	[Component("Game Specific/Meta/Upgrade/Upgrade progress bar", false)]
	public class UpgradeProgressBarComponent : ProgressBarComponent
	{

		#region Fields

		/// <summary>
		/// Icon file paths chosen in the editor; they are used only as the icon argument to the
		/// base overload.
		/// </summary>
		private string upgradeIconFile;
		private string buildIconFile;
		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the upgrade icon.
		/// </summary>
		/// <value>The upgrade icon.</value>
		[FileName("Upgrade Icon", "*.tga;*.png;*.jpg")]
		public string UpgradeIconFile
		{
			get { return upgradeIconFile; }
			set { upgradeIconFile = value; }
		}

		/// <summary>
		/// Gets or sets the Build icon.
		/// </summary>
		/// <value>The Build icon.</value>
		[FileName("Build Icon", "*.tga;*.png;*.jpg")]
		public string BuildIconFile
		{
			get { return buildIconFile; }
			set { buildIconFile = value; }
		}
		#endregion

		#region Methods

		public void ShowProgressBar(GameObject target, DateTime begin, Time duration)
		{
			// The target must carry an UpgradeComponent.
			ShowProgressBar(target, begin, duration, target.GetComponent<UpgradeComponent>().Level == 0 ? BuildIconFile : UpgradeIconFile, 1f);
		}

		public void ShowProgressBar(GameObject target, Time duration)
		{
			// The bar's begin time is Scene.Commander.TimeStamp.
			ShowProgressBar(target, Scene.Commander.TimeStamp, duration);
		}
		#endregion
	}
}
