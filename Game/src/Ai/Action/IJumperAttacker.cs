/*
 * Declares a jumping special attacker with minimum and maximum jump distances, jump and landing
 * timing, start, hit and stop calls, and an attack range.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface IJumperAttacker : ISpecialAttacker
	{
		float JumpDistanceMin { get; }
		float JumpDistanceMax { get; }
		float JumpDuration { get; }
		ConstantTime JumpLandingAnimDurationTime { get; }
		ConstantTime JumpDelayTime { get; }

		void JumpStart();
		void JumpHit(AttackTarget target);
		void JumpStop();

		bool IsDefensive { get; }
		float AttackRange { get; }
		GameObject GameObject { get; }
	}
}
