/*
 * Declares a patroller that exposes its SoldierComponent and can attack a target.
 */
namespace Game.Ai.Action
{
	internal interface IPatroller
	{
		SoldierComponent Character { get; }
		void Attack(AttackTarget target, bool primaryTarget);
	}
}
