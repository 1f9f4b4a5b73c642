/*
 * Pairs a reward category with a details object (a RewardInfosSpecific subclass) and answers
 * questions about that reward against the current scene and player. The methods cast Infos to the
 * subclass the category implies, such as CardRewardInfos for card categories and
 * ResourceRewardInfos for resource ones. Category and details must therefore be built to match: a
 * mismatched pair makes the `as` cast yield null, and the next member access throws.
 * GetRealQuantityToReward turns a configured amount into the amount actually granted, CanStore and
 * CanClaim check whether the player or the game phase allows the reward, and GetRealName and
 * GetFlashName choose display names.
 */
using System.Collections.Generic;
using System.Text;
using Ixtarex.Engine;
using Ixtarex.Logs;

namespace Game
{
    public class RewardInfos
    {
        private RewardCategory m_category;
        private RewardInfosSpecific m_infos;

        public RewardCategory Category { get { return m_category; } private set { m_category = value; } }
        public RewardInfosSpecific Infos
        {
            get { return m_infos; }
            private set { m_infos = value; }
        }

        /// <summary>
        /// MagicDust is always rare. For Card, a specific card (R_NotRandom) is looked up in the
        /// gameplay CardManagerComponent and counts as rare only when its CardCategory is Ultimate,
        /// while a random card counts only for R_Legendary. Every other category, the Vanguard card
        /// categories included, is not rare. IsUltimateCard on CardRewardInfos tests CardRarity
        /// instead of CardCategory.
        /// </summary>
        public bool IsRare(Scene scene)
        {
            if (Category == RewardCategory.MagicDust)
                return true;

            if (Category == RewardCategory.Card)
            {
                CardRewardInfos cardInfos = Infos as CardRewardInfos;
                if (cardInfos.type == CardRewardInfos.RandomType.R_NotRandom)
                {
                    CardManagerComponent cardManagerComp = scene.GetGameplay().GetComponent<CardManagerComponent>();
                    CardManagerComponent.CardInfos card = cardManagerComp.GetCardInfos(cardInfos.name);
                    return card.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate;
                }
                
                return cardInfos.type == CardRewardInfos.RandomType.R_Legendary;
            }
            
            return false;
        }

        public bool IsCard
        {
            // VanguardCard is not included; only these three categories count as cards here.
            get { return Category == RewardCategory.Card || Category == RewardCategory.VanguardAtkCard || Category == RewardCategory.VanguardDefCard; }
        }

        /// <summary>
        /// The categories used below expect these details types: Resource and CapacityPercentage
        /// use ResourceRewardInfos, Card and the two Vanguard card categories use CardRewardInfos,
        /// Orb uses OrbRewardInfos and Token uses TokenRewardInfos.
        /// </summary>
        public enum RewardCategory
        {
            Resource,
            Gem,
            XP,
            Medal,
            MagicDust,
            Card,
            Booster,
            Skip,
            DataCenter,
            Reset,
            SkipCost,
            InstantBuildCost,
            Statue,
            GateArchers,
            SkipHeroTimer,
            ChatWarningMessage,
            Error,
            CapacityPercentage,
            Ring,
            Crown,
            VIXP,
            Orb,
            Map,
            VanguardDust,
            VanguardAtkCard,
            VanguardDefCard,
            VanguardCard,
            KingdomBoost,
            GemsPerDay,
            Rune,
            ShadowGlue,
            Unlock,
            Token,
            VanguardChest,
        };

        public RewardInfos(RewardCategory cat, RewardInfosSpecific infs)
        {
            Category = cat;
            Infos = infs;
        }

        /// <summary>
        /// Gives an Error-category reward with null details, so no method below should cast Infos
        /// for it; Error reaches no such case.
        /// </summary>
        public RewardInfos()
        {
            Category = RewardCategory.Error;
            Infos = null;
        }

        /// <summary>
        /// Only CapacityPercentage replaces the caller's name, with the resource type's enum name;
        /// every other category passes the name through unchanged.
        /// </summary>
        public string GetRealName(string name)
        {
            switch (Category)
            {
                case RewardCategory.CapacityPercentage:
                    ResourceRewardInfos res = Infos as ResourceRewardInfos;
                    return res.type.ToString();
            }

            return name;
        }

        /// <summary>
        /// Specific cards (R_NotRandom) keep the caller's name. Random cards map to generic names:
        /// for Card, R_Legendary gives "UltimateCard", R_Enhanced gives "EnhancedCard" and any
        /// other type, for example R_Common, gives "Card". The Vanguard card categories only tell
        /// Legendary apart from the rest.
        /// </summary>
        public string GetFlashName(string name)
        {
            switch (Category)
            {
                case RewardCategory.CapacityPercentage:
                    {
                        ResourceRewardInfos res = Infos as ResourceRewardInfos;
                        return res.type.ToString();
                    }

                case RewardCategory.Orb:
                    {
                        OrbRewardInfos orb = Infos as OrbRewardInfos;
                        return orb.OrbName;  
                    }

                case RewardCategory.GateArchers:
                    return RewardCategory.GateArchers.ToString();

                case RewardCategory.Card:
                    {
                        CardRewardInfos card = Infos as CardRewardInfos;
                        if (card.type == CardRewardInfos.RandomType.R_NotRandom)
                            return name;
                        else if (card.type == CardRewardInfos.RandomType.R_Legendary)
                            return "UltimateCard";
                        else if (card.type == CardRewardInfos.RandomType.R_Enhanced)
                            return "EnhancedCard";
                        return "Card";
                    }

                case RewardCategory.VanguardAtkCard:
                    {
                        CardRewardInfos card = Infos as CardRewardInfos;
                        if (card.type == CardRewardInfos.RandomType.R_NotRandom)
                            return name;
                        else if (card.type == CardRewardInfos.RandomType.R_Legendary)
                            return "VanguardCardAtkUltimate";
                        return "VanguardCardAtk";
                    }

                case RewardCategory.VanguardDefCard:
                    {
                        CardRewardInfos card = Infos as CardRewardInfos;
                        if (card.type == CardRewardInfos.RandomType.R_NotRandom)
                            return name;
                        else if (card.type == CardRewardInfos.RandomType.R_Legendary)
                            return "VanguardCardDefUltimate";
                    return "VanguardCardDef";
                    }
            }

            return name;
        }

        /// <summary>
        /// For CapacityPercentage, qty is read as hundredths of a percent of the player's last
        /// known capacity for the resource, then rounded to the nearest multiple of 50, with 50 as
        /// the minimum. Example: qty 1234 with capacity 10000 gives 1234, then (1234+25)/50 = 25,
        /// so 1250. Every other category returns qty unchanged.
        /// </summary>
        public int GetRealQuantityToReward(int qty, Scene scene, GameObject player = null)
        {
            switch (Category)
            {
                case RewardCategory.CapacityPercentage:
                    if (player == null)
                        player = scene.GetPlayer(false);

                    // With no player, all capacities are zero, so the result falls to the 50
                    // minimum. This fallback has four entries, so the resource type index must be
                    // below 4.
                    List<int> lastCapacities = player != null ? player.GetComponent<PlayerProfileComponent>().GetLastKnownResourcesCapacity() : new List<int>{ 0, 0, 0, 0 };
                    ResourceRewardInfos gemsPerDayRewardInfos = Infos as ResourceRewardInfos;
                    // The float product is truncated by the int cast before rounding, so qty 500
                    // with capacity 20000 gives exactly 1000.
                    int realQty = (int)(qty * (lastCapacities[gemsPerDayRewardInfos.type.ToInt()] / 10000f));
                    return realQty < 50 ? 50 : 50 * ((realQty + 25) / 50);
                default:
                    return qty;
            }
        }

        /// <summary>
        /// A missing player is looked up from the scene first. Resource categories need a positive
        /// last known capacity, card categories need realQty within the matching collection
        /// maximum, Map needs a non-empty clan Id, and Token needs the token name already present
        /// as a key in the player's Tokens. With no player, all of these checks fail. Categories
        /// not listed can always be stored.
        /// </summary>
        public bool CanStore(int realQty, Scene scene, GameObject player = null)
        {
            if (player == null)
                player = scene.GetPlayer(false);

            switch (Category)
            {
                case RewardCategory.Resource:
                case RewardCategory.CapacityPercentage:
                    ResourceRewardInfos resInfo = Infos as ResourceRewardInfos;
                    ResourcesComponent resourcesComponent = scene.GetGameplay().GetComponent<ResourcesComponent>();
                    PlayerProfileComponent profileComponent = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
                    List<int> lastCapacity = profileComponent != null ? profileComponent.GetLastKnownResourcesCapacity() : new List<int>{ 0, 0, 0, 0 };
                    return lastCapacity[resInfo.type.ToInt()] > 0;
                case RewardCategory.Card:
                    CardDeckComponent cardComponent = player != null ? player.GetComponent<CardDeckComponent>() : null;
                    return cardComponent != null && realQty <= cardComponent.MaximumCardsInCollection;
                case RewardCategory.VanguardAtkCard:
                    VanguardComponent vgAtkCardComponent = player != null ? player.GetComponent<VanguardComponent>() : null;
                    return vgAtkCardComponent != null && realQty <= vgAtkCardComponent.AttackCards.MaximumCardsInCollection;
                case RewardCategory.VanguardDefCard:
                    VanguardComponent vgDefCardComponent = player != null ? player.GetComponent<VanguardComponent>() : null;
                    return vgDefCardComponent != null && realQty <= vgDefCardComponent.DefenseCards.MaximumCardsInCollection;
                case RewardCategory.Map:
                    ClanComponent clanComponent = player != null ? player.GetComponent<ClanComponent>() : null;
                    if (clanComponent != null)
                    {
                        return !string.IsNullOrEmpty(clanComponent.Id);
                    }
                    return false;
                case RewardCategory.Token:
                    TokenComponent tokenComponent = player != null ? player.GetComponent<TokenComponent>() : null;
                    TokenRewardInfos tokenRewardInfos = Infos as TokenRewardInfos;
                    if (tokenComponent != null)
                    {
                        return tokenComponent.Tokens.ContainsKey(tokenRewardInfos.TokenName);
                    }
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Resource, CapacityPercentage and KingdomBoost can be claimed only while both the mission
        /// type and the current phase are Build; all other categories can always be claimed.
        /// </summary>
        public bool CanClaim(Scene scene)
        {
            switch (Category)
            {
                case RewardCategory.Resource:
                case RewardCategory.CapacityPercentage:
                case RewardCategory.KingdomBoost:
                    PhaseComponent phase = scene.GetGlobalComponent<PhaseComponent>();
                    return phase.CurrentMissionType == PhaseComponent.MissionType.Build && phase.CurrentPhase == PhaseComponent.Phase.Build;
            }
            return true;
        }
    };
}
