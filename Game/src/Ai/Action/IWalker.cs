/*
 * Declares a walker AI with range and approach-distance queries, obstacle and GoTo handling, and
 * integer path costs for walls and barricades.
 */
namespace Game.Ai.Action
{
	internal interface IWalker
	{
		SoldierComponent Character { get; }

		ActionType CurrentAction { set; }

		bool TargetIsInRange(AttackTarget target);
		float TargetApproachDistance(AttackTarget target);

		void OnObstacle(AttackTarget obstacle);
		void GoTo(AttackTarget target);

		int WallPathCost { get; }
		int BarricadePathCost { get; }
	}
}
