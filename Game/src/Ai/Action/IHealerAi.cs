/*
 * Declares a healer AI with a read-write NumAttacks and two TargetIsInRange overloads, the second
 * of which also takes a range multiplier.
 */
namespace Game.Ai.Action
{
	internal interface IHealerAi
	{
		bool TargetIsInRange(AttackTarget target);
		bool TargetIsInRange(AttackTarget target, float rangeMultiplier);
		void GoTo(AttackTarget target);

		int NumAttacks { get; set; }

		ActionType CurrentAction { set; }
		SoldierComponent Character { get; }
	}
}
