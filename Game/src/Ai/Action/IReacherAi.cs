/*
 * Declares a reacher AI that issues GoToOrder moves and has a write-only current action.
 */
namespace Game.Ai.Action
{
	internal interface IReacherAi
	{
		SoldierComponent Character { get; }

		void GoToOrder(AttackTarget target);

		ActionType CurrentAction { set; }
	}
}
