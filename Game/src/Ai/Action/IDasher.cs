/*
 * Declares what a dashing unit must expose beyond ISpecialAttacker: dash start, damage, hit and
 * stop calls, stun display values, attack range and its GameObject.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface IDasher : ISpecialAttacker
	{
		Vector2 DashDistanceMinMax { get; }
		float DashSpeed { get; }
		ConstantTime DashHitDurationTime { get; }
		void StartDash();
		void DashAttackDamage(AttackTarget target, Vector3 damagePosition);
		void DashHit();
		void StopDash();

		float StunDuration { get; }
		Color StunOverlayColorAdd { get; }
		float StunOverlayMultiply { get; }
		Template StunVfx { get; }

		bool AlwaysDash { get; }
		float AttackRange { get; }
		GameObject GameObject { get; }
	}
}
