/*
 * Declares a seeker with a range test, an attack call and a write-only user-control flag.
 */
namespace Game.Ai.Action
{
	internal interface ISeeker
	{
		SoldierComponent Character { get; }

		bool TargetIsInRange(AttackTarget target);
		void Attack(AttackTarget target, bool primaryTarget);

		bool IsControlledByUser { set; }
	}
}
