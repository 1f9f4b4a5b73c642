using System;
using Ixtarex.Engine;

namespace Game
{
    /// <summary>
    /// A two-state flag used in place of a bool.
    /// </summary>
    public enum Attackability
    {
        CanNotAttack,
        CanAttack
    }

    /// <summary>
    /// !! WARNING !!
    /// 
    /// The order of the enum should not be changed since it's used in the XML Scripts.
    /// We should add new modifiers to the bottom of the enum
    /// </summary>
    [Serializable]
    public enum AttackModifier
    {
        /// <summary>
        /// Scripts store these by position, so new values go at the end.
        /// </summary>
        AttackBoostCrystal, // used to initiate troop with higher attack damage and attack speed.
        Overload,
        BloodRage,
        BattleCry
    }

    /// <summary>
    /// A two-state placement result.
    /// </summary>
    public enum PlacementState
    {
        NonBuildable,
        Buildable
    }

    public class GameDll
    {
    }

} //namespace Game
