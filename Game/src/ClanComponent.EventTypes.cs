/*
 * Defines the payload classes, enums and delegate signatures used by the clan component's events,
 * nested in the partial ClanComponent so callers name them as ClanComponent members. Each args
 * class only holds data; its constructor copies parameters into public fields with no checks. Each
 * delegate pairs an object sender with one of these args types.
 */
using Ixtarex.Engine;
using Ixtarex.Logs;
using System;
using System.Collections.Generic;

namespace Game
{
    partial class ClanComponent : PropertyTableComponent
    {
        public class SeasonArgs : EventArgs
        {
            /// <summary>
            /// Season has no initializer, so it is null until a caller sets it.
            /// </summary>
            public SeasonStatus Season { get; set; }
            public bool IsNew { get; set; }
        }

        public enum GuildRequest
        {
            GuildRequest,
            TroopsDonationRequest,
            HudRequest,
            GiftsRequest
        }
        /// <summary>
        /// The guild setting or status the menu reports as changed, sent as "id" to
        /// NativeGuildStatusChange.
        /// </summary>
        enum ClanStatusEnum
        {
            /// <summary>
            /// Members take implicit values from 0 in declaration order, so inserting or reordering
            /// members changes the number of every later member.
            /// </summary>
            Approval,
            Privacy,
            HelpRequiredSlider,
            HelpRequiredText,
            ExclusiveRegionSlider,
            ClanDescription,
            RemovedFromClan,
            Disband
        }
        public enum GuildPerk
        {
            /// <summary>
            /// Numbering starts at 1, which makes PerkMedalBonus 5; default(GuildPerk) is 0 and
            /// matches no named member.
            /// </summary>
            PerkBoat = 1,
            PerkDonateTroops,
            PerkNewHero,
            PerkLootBonus,
            PerkMedalBonus
        }

        public class ClanActionArgs : EventArgs
        {
            public enum ClanActionType
            {
                NoneSpecified,
                Create,
                Join,
                Leave,
                Edit,
                RefreshPerSession,
                DisbandGuild,
                KickedOut,
                Kickout
            }
            /// <summary>
            /// The only constructor assigns all five fields, so these initializers are always
            /// overwritten and serve only as documentation.
            /// </summary>
            public ClanActionType ActionType = ClanActionType.NoneSpecified;
            public Clan MyClan = null;
            public string TargetAccountId = string.Empty;
            public string RequestName = string.Empty;
            public Clan ClanBeforeEdit = null;

            /// <summary>
            /// Only clan is required; the string defaults match the field initializers, but an
            /// explicit null argument is stored as null.
            /// </summary>
            public ClanActionArgs(Clan clan, ClanActionType actionType = ClanActionType.NoneSpecified, string requestName = "", string targetAccountId = "", Clan clanBeforeEdit = null)
            {
                ActionType = actionType;
                MyClan = clan;
                TargetAccountId = targetAccountId;
                RequestName = requestName;
                ClanBeforeEdit = clanBeforeEdit;
            }
        }

        public class ClanEarnedItemsArgs : EventArgs
        {
            public int AmountEarned;
            public bool IsFromCCGift;

            /// <summary>
            /// Amount is stored unchecked, so zero or negative values pass through as given.
            /// </summary>
            public ClanEarnedItemsArgs(int earned, bool isFromCCGift = false)
            {
                AmountEarned = earned;
                IsFromCCGift = isFromCCGift;
            }
        }

        public class ClanCurrencySpentArgs : EventArgs
        {
            public ResourcesComponent.ResourceType ResourceType;
            public int Cost;
            public int Paid;
            public int GemsPaid;

            /// <summary>
            /// No relation between cost, paid and gemsPaid is enforced; the values are stored
            /// exactly as passed.
            /// </summary>
            public ClanCurrencySpentArgs(ResourcesComponent.ResourceType resourceType, int cost, int paid, int gemsPaid)
            {
                ResourceType = resourceType;
                Cost = cost;
                Paid = paid;
                GemsPaid = gemsPaid;
            }
        }

        public class RaidsCurrencySpentArgs : EventArgs
        {
            public int Paid; 

            public RaidsCurrencySpentArgs(int paid)
            {
                Paid = paid;
            }
        }

        public class ClanSeasonEndRewardArgs : EventArgs
        {
            /// <summary>
            /// There is no initializer, so Rewards is null until assigned.
            /// </summary>
            public List<Reward> Rewards { get; set; }
        }

        // Activity
        public class RaidActivity : PlayerProfileComponent.Activity
        {
            /// <summary>
            /// Each added property is an auto-property that starts at 0, null or false until set.
            /// </summary>
            public int raidInstance { get; set; }
            public string credential { get; set; }
            public string raidType { get; set; }
            public int raidIndex { get; set; }
            public float damageDoneWithoutTraps { get; set; }
            public float damageDone { get; set; }
            public bool isCityAttackable { get; set; }
        }


        public delegate void OnClanActionFunction(object sender, ClanActionArgs args);
        /// <summary>
        /// The rings and map-pieces delegates share ClanEarnedItemsArgs, so which event was raised
        /// is the only thing telling the two kinds of earning apart.
        /// </summary>
        public delegate void OnClanEarnedRingsFunction(object sender, ClanEarnedItemsArgs args);
        public delegate void OnClanEarnedMapPiecesFunction(object sender, ClanEarnedItemsArgs args);
        public delegate void OnClanCurrencySpentFunction(object sender, ClanCurrencySpentArgs args);
        public delegate void OnRaidsCurrencySpentFunction(object sender, RaidsCurrencySpentArgs args);
        public delegate void OnClanSeasonEndRewardsFunction(object sender, ClanSeasonEndRewardArgs args);
    }
}
