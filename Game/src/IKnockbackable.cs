/*
 * Reports whether knockback is allowed, and applies one given a position.
 */
using Ixtarex.Engine;

namespace Game
{
    interface IKnockbackable
    {
        bool CanBeKnockbacked { get; }

        void Knockback(Vector3 position);
    }
}
