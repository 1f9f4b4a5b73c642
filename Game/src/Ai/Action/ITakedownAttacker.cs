/*
 * Declares a takedown attacker with start, ally-command, pistol-shot start and per-step update,
 * and stop calls, plus a radius, a shoot range, and command and takedown timings.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface ITakedownAttacker : ISpecialAttacker
	{
		void StartTakedown();
		void CommandAllies(AttackTarget target);
		float SpecialAttackRadius { get; }
		float SpecialAttackShootRange { get; }
		void StartPistolShots(AttackTarget target);
		void UpdatePistolShots(AttackTarget target, ConstantTime dt);
		void StopTakedown();

		ConstantTime CommandDelayTime { get; }
		ConstantTime TakedownDurationTime { get; }

		GameObject GameObject { get; }
	}
}
