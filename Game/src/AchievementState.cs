/*
 * Achievement progress values: NotCompleted, Completed, then Claimed, numbered 0 to 2.
 */
using Ixtarex.Engine;

namespace Game
{
    public enum AchievementState
    {
        NotCompleted,
        Completed,
        Claimed
    }
}
