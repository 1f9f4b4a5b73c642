/*
 * Declares a flame-wall attacker with prepare, start, per-step update and stop calls, plus range,
 * duration and cooldown values.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface IFlameWallAttacker
	{
		bool IsDefensive { get; }
		float AttackRange { get; }
		float FlameWallPreparationDuration { get; }
		float FlameWallDuration { get; }
		float CooldownDuration { get; }

		void PrepareFlameWall();
		void StartFlameWall();
		void UpdateFlameWall(ConstantTime dt);
		void StopFlameWall();
	}
}
