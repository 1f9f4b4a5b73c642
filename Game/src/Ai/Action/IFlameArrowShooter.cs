/*
 * Pairs a flame-arrow shooter contract (range, arrow travel distance, shot and animation timing,
 * and start, spawn and end calls) with an AI-side interface that only lets callers set the current
 * action.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface IFlameArrowShooter : ISpecialAttacker
	{
		bool IsDefensive { get; }
		float AttackSpecialRange { get; }
		float AttackSpecialArrowTravelDistance { get; }

		GameObject GameObject { get; }
		ConstantTime AttackSpecialShotDelayTime { get; }
		ConstantTime AttackSpecialAnimDurationTime { get; }

		void StartFlameArrow();
		void SpawnFlameArrow(Vector3 target);
		void EndFlameArrow();
	}

	internal interface IFlameArrowShooterAi
	{
		ActionType CurrentAction { set; }
	}
}
