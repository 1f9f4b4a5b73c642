/*
 * Adds a read-only AttackTarget to IAction for actions that are aimed at a target.
 */
namespace Game.Ai.Action
{
	internal interface ITargetAction : IAction
	{
		AttackTarget Target { get; }
	}
}
