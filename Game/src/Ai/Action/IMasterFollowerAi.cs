/*
 * Declares a master-follower AI whose Character is an AttackPetComponent rather than a
 * SoldierComponent.
 */
namespace Game.Ai.Action
{
	internal interface IMasterFollowerAi
	{
		void Follow(AttackTarget target);
		void Attack(AttackTarget target, bool primaryTarget);

		bool IsControlledByUser { set; }
		AttackPetComponent Character { get; }
	}
}
