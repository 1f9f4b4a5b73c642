/*
 * Declares a targeted action that can be asked to end its special attack.
 */
namespace Game.Ai.Action
{
	internal interface ISpecialAttackAction : ITargetAction, IAction
	{
		void TryToEndSpecialAttack();
	}
}
