/*
 * Declares a piercing special attacker with range, distance and lunge limits, pierce speed and
 * finish time; PierceDamage takes a flag saying whether the main target may be damaged.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface IPiercer : ISpecialAttacker
	{
		GameObject GameObject { get; }

		float AttackRange { get; }
		float SpecialAttackMinDistance { get; }
		float SpecialAttackMaxDistance { get; }
		float SpecialAttackLungeDistance { get; }

		float PierceSpeed { get; }
		ConstantTime PierceFinishDurationTime { get; }

		void StartPierce();
		void PierceDamage(AttackTarget mainTarget, bool canDamageMainTarget);
		void StopPierce();
	}
}
