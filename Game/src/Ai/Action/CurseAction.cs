/*
 * Interfaces for curse casting: the AI only sets its current action, while the curser exposes
 * range, projectile delay, animation duration, and start and cast calls.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    interface ICurseAi
    {
        ActionType CurrentAction { set; }
    }

    interface ICurser : ISpecialAttacker
    {
        GameObject GameObject { get; }
        float SpecialAttackRange { get; }
        ConstantTime CurseProjectileDelayTime { get; }
        ConstantTime CurseAnimDurationTime { get; }
        void StartCurse();
        void CastCurse(AttackTarget target);
    }
}
