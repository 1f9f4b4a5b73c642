/*
 * Tracks pet purchases as spirit unlocks, using the troop info named after the pet with an
 * "_Attack" suffix; pets without such troop info send nothing.
 */
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	partial class GameTrackingManagerComponent
	{
		void PetManagerComponent_OnPetBought(object sender, PetManagerComponent.PetBoughtArgs e)
		{
			var gamePlayScene = GameplaySceneExtentions.GetGameplay(Scene);
			var troopTypeComponent = gamePlayScene.GetComponent<TroopsTypeComponent>();
			var troopType = troopTypeComponent.GetTroopInfos(e.PetName + "_Attack");

			if (troopType != null)
			{
				// The currency spend is reported only when some paid amount is positive; the
				// unlock interaction is sent either way.
				if (e.Paid.Any(x => x.Amount > 0))
				{
					CurrencySpent("UNLOCK_SPIRIT", e.Paid, troopType.TrackingName, 1, e.Cost != null && e.Cost.Count == 1 ? e.Cost[0].Amount : 0, 0, 0, 1, 0);
				}
				TrackBuildPhaseInteraction(BuildAction.UNLOCK_SPIRIT, ActionStatus.INSTANT, TimerType.NORMAL, troopType.TrackingName, troopType.TrackingCategory);
			}
		}
	}
}
