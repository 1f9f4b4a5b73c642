/*
 * Reports through a read-only flag whether the object can be stunned.
 */
namespace Game
{
    interface IStunnable
    {
        bool CanStun { get; }
    }
}
