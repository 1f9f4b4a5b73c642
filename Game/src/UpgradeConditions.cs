using System;
using Ixtarex.Engine;

namespace Game
{
    /// <summary>
    ///     All the available conditions that must be satisfied for an upgrade to be allowed, some may block ongoing upgrades too.
    /// </summary>
    [Flags]
    public enum UpgradeConditions
    {
        /// <summary>
        /// None is 0, meaning no condition blocks the upgrade.
        /// </summary>
        None = 0,

        /// <summary>
        ///     Upgrading is allowed only in the Build phase and when all attackers are dead.
        /// </summary>
        BuildPhase = 1 << 0,

        /// <summary>
        /// These three require a building level.
        /// </summary>
        KeepLevelRequired = 1 << 1,
        BlacksmithLevelRequired = 1 << 2,
        BarrackLevelRequired = 1 << 3,

        /// <summary>
        ///     Upgrading needs resources.
        /// </summary>
        Resources = 1 << 4,

        /// <summary>
        /// Limits on building counts and on parallel upgrades.
        /// </summary>
        BuildingCountMaxLimit = 1 << 5,
        BuildingCountLimit = 1 << 6,
        SimultaneousUpgrade = 1 << 7,

        /// <summary>
        ///     The unit has reached its maximum level.
        /// </summary>
        MaxLevelReached = 1 << 8,

        AltarLevelRequired = 1 << 9,

        /// <summary>
        ///     The player needs to complete a chapter before being able to upgrade.
        /// </summary>
        ChapterCompleted = 1 << 10,

        /// <summary>
        ///     Upgrading requires inventory item(s).
        /// </summary>
        ItemInInventory = 1 << 11,

        /// <summary>
        /// Further level requirements.
        /// </summary>
        PlayerLevelRequired = 1 << 12,
        UpgradeInProgress = 1 << 13,
        GuildWarshipLevelRequired = 1 << 14,
        VIPLevelRequired = 1 << 15,

        /// <summary>
        ///     Upgrading requires card ownership.
        /// </summary>
        OwnedCard = 1 << 16,

        /// <summary>
        /// Equals 131071, which sets bits 0 to 16, every condition above.
        /// </summary>
        All = (1 << 17) - 1,

        /// <summary>
        ///     The tutorial must have reached the step that allows the construction. It lies outside
        ///     All, and is cleared from the conditions of every upgrade past level zero.
        /// </summary>
        TutorialStep = 1 << 17
    }
}
