/*
 * Bit flags that classify map areas and combine with bitwise OR. Nothing is 0, and All, (2 << 14)
 * - 1 = 32767, sets every bit from Empty (1) through Trap (16384).
 */
using System;
using Ixtarex.Engine;

namespace Game.Ai
{
    [Flags]
    public enum Zone
    {
        Nothing = 0,
        Empty = 1 << 0,
        Open = 1 << 1,
        Obstructed = 1 << 2,
        Narrow = 1 << 3,
        Wall = 1 << 4,
        WallDamaged = 1 << 5,
        WallAlmostDestroyed = 1 << 6,
        Building = 1 << 7,
        WallTower = 1 << 8,
        Water = 1 << 9,
        Resources = 1 << 10,
        Barricade = 1 << 11,
        HighBuilding = 1 << 12,
        Surroundings = 1 << 13,
        Trap = 1 << 14,
        All = (2 << 14) - 1
    }
}
