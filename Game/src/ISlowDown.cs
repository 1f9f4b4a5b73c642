/*
 * Starts a typed slow-down with an optional nullable duration, and ends it by type.
 */
using Ixtarex.Engine;

namespace Game
{
    interface ISlowDown
    {
        void SlowDown(SpeedModifier type, float speed, ConstantTime? duration);

        void EndSlowDown(SpeedModifier type, float speed);
    }
}
