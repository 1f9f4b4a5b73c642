/*
 * Defines integer-backed enums that serve as tracking codes (game modes, reward states, tutorial
 * steps, attack outcomes, screens, build actions, timers, inventory triggers), plus a reward
 * record and a collector for those records. PushableReward holds either a set of currency and
 * resource amounts or one item identified by type and name. RewardCollector keeps an ordered list
 * of these records and either returns an existing entry or creates a new one, so callers can add
 * amounts into a single record instead of creating scattered ones.
 */
namespace Game
{
    using System.Collections.Generic;
    using Ixtarex.Engine;
    using System.Linq;

    partial class GameTrackingManagerComponent : Ixtarex.Engine.Component
    {
        /// <summary>
        /// Every member in these enums has an explicit integer value, so inserting or reordering
        /// members only keeps the existing codes if the written values stay the same.
        /// </summary>
        public enum GameMode : int
        {
            BuildPhase = 0,
            VanguardBuildPhase = 1,
            Challenge = 2,
            PVE = 3,
            NeutralPve = 4,
            PVP = 5,
            PVPBot = 6,
            PVPDuel = 7,
            TLE = 8,
            PVPAgainstGuildMember = 9,
            TLEForGuildMembers = 10,
            PVPFriends = 11,
            GuildRaid = 12,
            RandomlyGeneratedMap = 13,
        }

        public enum RewardStatus : int
        {
            Reward_Earned = 0,
            Reward_Received = 1,
        }

        public enum TutorialAction : int
        {
            TutoCompleted = 0,
            TutoInterrupted = 1,
            TutoStarted = 2,
        }

        public enum HeroStatus : int
        {
            Killed = 0,
            Alive = 1,
        }

        public enum TrackingAttackResult : int
        {
            Win = 0,
            WinRetreat = 1,
            LossKilled = 2,
            LossRetreat = 3,
            LossTimeExpired = 4,
        }

        public enum ScreenType : int
        {
            Menu = 0,
            Popup = 1,
            Element = 2,
            PushNotification = 3,
            PushNotificationLaunch = 4,
            PushNotificationResume = 5,
            WelcomeScreen = 6,
        }

        public enum BuildAction : int
        {
            ADD_TROOPS = 0,
            CLAIM_DAILY_REWARD = 1,
            CLAIM_LOOT_CHEST = 2,
            CLAIM_VANGUARD_CHEST = 3,
            COLLECT_RESOURCES = 4,
            CRAFT_CARDS = 5,
            MANAGE_CARD_DECK = 6,
            PLACE_NEW_BUILDING = 7,
            REINFORCE_ALL_TROOPS = 8,
            REMOVE_OBJECT = 9,
            SUMMON_HERO = 10,
            SWITCH_HERO = 11,
            SWITCH_TROOPS = 12,
            TRAIN_TROOPS = 13,
            UPGRADE_BUILDING = 14,
            UPGRADE_TROOPS = 15,
            UPGRADE_HERO = 16,
            UPGRADE_SPIRIT = 17,
            ACTIVATE_RUNE = 18,
            MONKEY_MISSION = 19,
            EARN_LOOT_CHEST = 20,
            SUMMON_SPIRIT_ATTACK = 21,
            SUMMON_SPIRIT_DEFENSE = 22,
            UNLOCK_SPIRIT = 23,
            EXPIRED_LOOT_CHEST = 24,
            REMOVE_BUILDING = 25,
            AUTOMATIC_SUMMON_SPIRIT = 26,
            LEVEL_UP_RUNE = 27,
            UPGRADE_CARD = 28,
        }

        public enum AttackTrigger : int
        {
            DirectAttack = 0,
            Revenge = 1,
            ScoutView = 2,
        }

        public enum TimerType : int
        {
            FREE_SKIP = 0,
            NORMAL = 1,
            PROMO_ACCELERATED = 2,
            SPEED_UP_USING_GEMS = 3,
        }

        public enum ActionStatus : int
        {
            CANCELLED = 0,
            COMPLETED = 1,
            INSTANT = 2,
            STARTED = 3,
        }

        public enum InventoryTriggerType : int
        {
            None = 0,
            FirstLaunch = 1,
            GameLaunch = 2,
            ProfileChange = 3,
            CCMessage = 4,
            SNSLogin = 5,
            ServerClientDifference = 6,
        }

        /// <summary>
        /// Unset amounts stay at zero and TokenEarned stays null until a caller assigns a
        /// dictionary.
        /// </summary>
        private class PushableReward
        {
            public int ItemAmount { get; set; }

            public int GemsEarned { get; set; }

            public uint ItemType { get; set; }

            public uint ItemName { get; set; }

            public int ItemLevel { get; set; }

            public int GoldEarned { get; set; }

            public int WoodEarned { get; set; }

            public int StoneEarned { get; set; }

            public int IronEarned { get; set; }

            public int MagicDustEarned { get; set; }

            public int XPEarned { get; set; }

            public int MedalEarned { get; set; }

            public int VIPXPEarned { get; set; }

            public int CrownsEarned { get; set; }

            public int RockOrbEarned { get; set; }

            public int WaterOrbEarned { get; set; }

            public int FireOrbEarned { get; set; }

            public int WindOrbEarned { get; set; }

            public int MapEarned { get; set; }

            public int VanguardDustEarned { get; set; }

            public int ShadowGlueEarned { get; set; }

            public int LightOrbEarned { get; set; }

            public int DarkOrbEarned { get; set; }

            public Dictionary<string, int> TokenEarned { get; set; }

            /// <summary>
            /// Only ItemName decides this, so an entry with an ItemType but an ItemName of 0 counts
            /// as a currency entry.
            /// </summary>
            public bool IsItem => ItemName != 0;

            /// <summary>
            /// Copies only the three item fields; currency amounts on the same entry do not appear
            /// in the returned TrackingItem.
            /// </summary>
            public TrackingItem GetTrackingItem()
            {
                return new TrackingItem()
                {
                    Category = ItemType,
                    Name = ItemName,
                    Quantity = ItemAmount
                };
            }
        }


        private class RewardCollector : IEnumerable<PushableReward>
        {
            /// <summary>
            /// Order matters: FirstCurrencyReward treats index 0 as the currency slot, and
            /// NewReward and NewRewardForItem append at the end.
            /// </summary>
            private List<PushableReward> list = new List<PushableReward>();

            public IEnumerator<PushableReward> GetEnumerator()
            {
                return list.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Checks only the first entry. If the list is [item A], the call inserts a new entry
            /// at index 0, giving [currency, item A], and returns it; a second call finds a
            /// non-item first entry and returns that same record. A currency entry added later
            /// through NewReward sits further back and is never found here.
            /// </summary>
            public PushableReward FirstCurrencyReward()
            {
                if (list.Count == 0)
                {
                    list.Add(new PushableReward());
                }
                else
                {
                    var first = list.First();
                    if (first.IsItem)
                        list.Insert(0, new PushableReward());
                    else
                        return first;
                }
                // Reached after an Add on an empty list or an Insert at 0, so index 0 is the
                // freshly created entry.
                return list.First();
            }

            /// <summary>
            /// An entry matches only if both ItemType and ItemName are equal. If no entry matches,
            /// this delegates to NewRewardForItem, which appends a new entry. If duplicates exist,
            /// the earliest one in list order is returned.
            /// </summary>
            public PushableReward FirstRewardForItem(uint itemType, uint itemName)
            {
                var allMatchingRewards = list.Where(x => x.ItemType == itemType && x.ItemName == itemName).ToArray();
                if (allMatchingRewards.Length == 0)
                    return NewRewardForItem(itemType, itemName);

                return allMatchingRewards.First();
            }

            /// <summary>
            /// Appends without checking for duplicates, so passing the same instance twice lists it
            /// twice and enumeration yields it twice.
            /// </summary>
            public PushableReward NewReward(PushableReward toAdd = null)
            {
                var nReward = toAdd ?? new PushableReward();
                list.Add(nReward);
                return nReward;
            }

            /// <summary>
            /// Always appends, even when an entry with the same type and name already exists;
            /// FirstRewardForItem is the call that reuses an existing entry.
            /// </summary>
            public PushableReward NewRewardForItem(uint itemType, uint itemName)
            {
                var nReward = new PushableReward();
                nReward.ItemType = itemType;
                nReward.ItemName = itemName;
                list.Add(nReward);
                return nReward;
            }
        }
    }
}
