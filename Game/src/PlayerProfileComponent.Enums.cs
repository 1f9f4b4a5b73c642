/*
 * Declares nested types for the player profile: callback signatures for reward-collection events,
 * a flag set of world map features, and identifiers for tracked statistics.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using System;
using Ixtarex.Logs;

namespace Game
{
    internal partial class PlayerProfileComponent : PropertyTableComponent
    {
        public delegate void OnIAPRewardsCollectedFunction(object sender, IAPRewardsCollectedArgs args);
        public delegate void OnActivityFeedRewardCollectedFunction(object sender, ActivityFeedRewardCollectedArgs args);


        /// <summary>
        /// Each feature takes its own bit, from 1 &lt;&lt; 1 (2) to 1 &lt;&lt; 6 (64), so features
        /// combine with bitwise OR, and None (0) means no feature.
        /// </summary>
        [Flags]
        public enum WorldMapFeatures
        {
            None = 0,
            PVE = 1 << 1,
            Challenge = 1 << 2,
            PVP = 1 << 3,
            NeutralPVE = 1 << 4,
            TLE = 1 << 5,
            Chapter3 = 1 << 6,
        }

        /// <summary>
        /// Members take implicit values from 0 in declaration order (TLELevelsCompleted is 11), so
        /// inserting or reordering members renumbers the later ones.
        /// </summary>
        public enum TrackerId
        {
            PVPDefenseConsecutiveWin,
            PVPDefenseConsecutiveLoss,
            PVPAttackConsecutiveWin,
            PVPAttackConsecutiveLoss,
            PVEConsecutiveWin,
            PVEConsecutiveLoss,

            MedalsLost,

            LivePVPAttackConsecutiveLoss,
            LivePVPAttackConsecutiveWin,
            LivePVPDefenseConsecutiveLoss,
            LivePVPDefenseConsecutiveWin,

            TLELevelsCompleted,

            GuildRaidsCompleted,

            TavernChestsOpened,
        }
    }
}
