/*
 * Adds a live raid score label to the info bar during the attack phase, and keeps the bar shown
 * whenever ShowRaidScore is on. OnUpdate runs the base update first, then, if a GUI exists,
 * creates the label once and caches its index in raidScoreLabel. Each frame it rewrites the label
 * with the final score from the gameplay's raid score manager. Reset sets the index back to -1 so
 * the label is created again.
 */
using Game;
using Ixtarex.Engine;
using Game.Components.Utils;

namespace Game
{
	[Component("Global Components/Game Info Bar", true)]
	public class GameInfoBarComponent : InfoBarComponent
	{
		private int raidScoreLabel = -1;
		public bool ShowRaidScore { get; set; }

		public override bool Show
		{
			get
			{
				return base.Show || ShowRaidScore;
			}
		}

		protected override void Reset()
		{
			raidScoreLabel = -1;
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			if (activeGUI == null) return;

			// raid score label
			if (ShowRaidScore && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
			{
				if (raidScoreLabel == -1)
				{
					raidScoreLabel = activeGUI.AddLabel("");
				}

				if (raidScoreLabel != -1)
				{
					var raidScoreManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<RaidScoreManagerComponent>();
					if (raidScoreManager != null)
					{
						int targetViewMax;
						int finalScore = raidScoreManager.CalculateFinalScore(true, out targetViewMax);
						activeGUI.UpdateLabel(raidScoreLabel, "Raid Score: " + finalScore, LabelScale, Ixtarex.Engine.Color.White, Ixtarex.Engine.Color.Black);
					}
				}
			}

		}
	}
}
