/*
 * Bit flags naming where damage comes from, one bit per source from Card (1) to Other (16384).
 * Army and DefensiveStructure group sources, and All ORs them with the traps and Other, so it sets
 * all fifteen bits.
 */
using System;

namespace Game
{
    [Flags]
    public enum DamageOrigin
    {
        Card = 1 << 0,
        Troop = 1 << 1,
        TowerTroop = 1 << 2,
        Ballista = 1 << 3,
        Mortar = 1 << 4,
        Outpost = 1 << 5,
        FlameThrower = 1 << 6,
        ShadowTower = 1 << 7,
        ShockTower = 1 << 8,
        PetDen = 1 << 9,
        SpikeTrap = 1 << 10,
        ExplosiveTrap = 1 << 11,
        Hero = 1 << 12,
        Pet = 1 << 13,
        Other = 1 << 14,
        Army = Card | Troop | TowerTroop | Hero | Pet,
        DefensiveStructure = Ballista | Mortar | FlameThrower | ShadowTower | ShockTower | Outpost | PetDen,
        All = Army | DefensiveStructure | SpikeTrap | ExplosiveTrap | Other,
    }
}
