/*
 * Declares a retreater that issues GoToOrder moves and can be marked retreated, though that flag
 * cannot be read back.
 */
namespace Game.Ai.Action
{
	internal interface IRetreater
	{
		SoldierComponent Character { get; }

		void GoToOrder(AttackTarget target);

		bool IsRetreated { set; }
	}
}
