/*
 * Interfaces an AI uses to set its current action, and a caster uses to start and cast an aqua
 * sphere at a target.
 */
using System;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    interface IAquaSphereAi
    {
        ActionType CurrentAction { set; }
    }

    interface IAquaSphereCaster : ISpecialAttacker
    {
        GameObject GameObject { get; }
        float SpecialAttackRange { get; }
        ConstantTime AquaSphereAnimDurationTime { get; }
        void StartAquaSphere();
        void CastAquaSphere(AttackTarget target);
    }
}
