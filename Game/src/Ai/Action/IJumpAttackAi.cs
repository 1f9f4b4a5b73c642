/*
 * Lets callers set, but not read, a jump-attack AI's jumping flag and current action.
 */
namespace Game.Ai.Action
{
	internal interface IJumpAttackAi
	{
		bool IsJumping { set; }
		ActionType CurrentAction { set; }
	}
}
