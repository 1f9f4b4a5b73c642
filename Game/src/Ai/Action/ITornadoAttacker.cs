/*
 * Declares a tornado attacker with start and update calls that take a target, a release call and
 * an attack delay.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface ITornadoAttacker
	{
		void StartTornado(AttackTarget target);
		void UpdateTornado(AttackTarget target);
		void ReleaseTornado();

		ConstantTime AttackDelayTime { get; }
	}
}
