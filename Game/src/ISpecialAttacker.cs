/*
 * Exposes the remaining cooldown time of a special attacker as read-only.
 */
using Ixtarex.Engine;

namespace Game
{
    interface ISpecialAttacker
    {
        ConstantTime CooldownRemainingTime { get; }
    }
}
