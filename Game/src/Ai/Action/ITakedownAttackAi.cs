/*
 * Lets callers set, but not read, a takedown-attack AI's current action.
 */
namespace Game.Ai.Action
{
	internal interface ITakedownAttackAi
	{
		ActionType CurrentAction { set; }
	}
}
