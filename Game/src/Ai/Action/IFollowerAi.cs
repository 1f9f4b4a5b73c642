/*
 * Declares a follower AI's range test, GoTo and Follow calls, a settable follow target, and
 * write-only action and user-control flags.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface IFollowerAi
	{
		bool TargetIsInRange(AttackTarget target);

		void GoTo(AttackTarget target);
		void Follow(AttackTarget target);

		GameObject FollowTarget { get; set; }
		ActionType CurrentAction { set; }
		bool IsControlledByUser { set; }
		SoldierComponent Character { get; }
	}
}
