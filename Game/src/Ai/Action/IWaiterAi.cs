/*
 * Lets callers set, but not read, a waiter AI's current action.
 */
namespace Game.Ai.Action
{
	internal interface IWaiterAi
	{
		ActionType CurrentAction { set; }
	}
}
