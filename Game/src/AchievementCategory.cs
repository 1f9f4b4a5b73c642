/*
 * Groups achievements into Build (0) and Attack (1) by default numbering.
 */
using Ixtarex.Engine;

namespace Game
{
    public enum AchievementCategory
    {
        Build,
        Attack
    }
}
