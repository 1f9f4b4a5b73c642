/*
 * IAttacker lets an attack action check range with or without a multiplier, move toward a target,
 * count attacks and set the current action; IBlocker adds a blocked flag to IWaiter.
 */
using System;

namespace Game.Ai.Action
{
    interface IAttacker
    {
        SoldierComponent Character { get; } 
        bool TargetIsInRange(AttackTarget target, float rangeMultiplier);
        bool TargetIsInRange(AttackTarget target);
        void GoTo(AttackTarget target);
        ActionType CurrentAction { set; }
        bool DoAttackAlt { get; }
        bool DoAttackAltNext { get; }
        int NumAttacks { get; set; }
    }

    interface IBlocker : IWaiter
    {
        bool IsBlocked { get; }
    }
}
