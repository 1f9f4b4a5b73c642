/*
 * Declares four single-bit flags for soldiers and buildings on the attacking or defending side,
 * plus combined masks such as AllSoldiers (1 | 2 = 3) and All (15). ITeam exposes only an
 * IsDefensive flag.
 */
using System;

namespace Game
{
    /// <summary>
    /// Bitflags for tracked objects
    /// </summary>
    [Flags]
    public enum TrackedObject
    {
        AttackingSoldier = (1 << 0),
        DefendingSoldier = (1 << 1),
        AttackingBuilding = (1 << 2),
        DefendingBuilding = (1 << 3),

        AllSoldiers = AttackingSoldier | DefendingSoldier,
        AllBuildings = AttackingBuilding | DefendingBuilding,
        DefendingSoldierOrBuilding = DefendingSoldier | DefendingBuilding,
        AttackingSoldierOrBuilding = AttackingSoldier | AttackingBuilding,
        All = AttackingSoldier | DefendingSoldier | AttackingBuilding | DefendingBuilding,
    };

    public interface ITeam
    {
        bool IsDefensive { get; }
    }
}
