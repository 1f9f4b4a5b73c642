/*
 * Declares a wounded seeker that can check range, heal a target, and read or replace its current
 * heal target.
 */
namespace Game.Ai.Action
{
	internal interface IWoundedSeeker
	{
		bool TargetIsInRange(AttackTarget target);

		SoldierComponent Character { get; }
		void Heal(AttackTarget target);
		AttackTarget CurrentHealTarget { get; set; }
	}
}
