/*
 * Declares a flame-breath attacker whose cooldown time and FireBreathState can both be read and
 * written, so callers can change its state from outside.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface IFlameBreathAttacker
	{
		ConstantTime AttackCooldown { get; set; }
		FireBreathState AttackerState { get; set; }

		float FlameBreathPreparationDuration { get; }
		float FlameBreathDuration { get; }
		float CooldownDuration { get; }

		void StartAttacking(AttackTarget target);
		void UpdateAttack(AttackTarget target, ConstantTime dt);
		void StartCooldown();
	}
}
