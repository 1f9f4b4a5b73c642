/*
 * Holds the details types that RewardInfos reads according to its category, each derived from
 * RewardInfosSpecific, which carries a tracking item id and a tracking category id. Most
 * subclasses have a full constructor and a parameterless one that leaves fields at their defaults,
 * and most properties have private setters, so values are fixed once constructed.
 * ResetProfileRewardInfos is the only one that parses its input: it turns a reset name into a
 * reset type, sub-name and tracking id, and throws RewardException for names it does not
 * recognise. BoosterRewardInfos extends SkipRewardInfos and overrides the booster reward type that
 * the base constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Game
{
    /// <summary>
    /// Unlike most subclass properties, both tracking ids have public setters. The parameterless
    /// constructor leaves them null. The two-argument constructor takes the item id first and the
    /// category id second.
    /// </summary>
    public class RewardInfosSpecific
    {
        private string m_TrackingItemId;
        private string m_TrackingCategoryId;

        public string TrackingItemId { get { return m_TrackingItemId; } set { m_TrackingItemId = value; } }
        public string TrackingCategoryId { get { return m_TrackingCategoryId; } set { m_TrackingCategoryId = value; } }

        public RewardInfosSpecific()
        { }
        public RewardInfosSpecific(string trackingItemId, string trackingCategId)
        {
            TrackingItemId = trackingItemId;
            TrackingCategoryId = trackingCategId;
        }
    }

    public class ResetProfileRewardInfos : RewardInfosSpecific
    {
        public enum ResetType
        {
            Profile,
            Gem,
            Age,
            MagicDust,
            Resource,
            VIXP,
            Crowns,
            Orb,
            Medals,
            Bricks,
            VanguardDust,
            Map,
            ShadowGlue,
            Rune,
            Cards,
        };

        private ResetType m_type;
        private ResourcesComponent.ResourceType m_resourceType;
        private string m_SubTypeName;

        public ResetType type { get { return m_type; } private set { m_type = value; } }
        public ResourcesComponent.ResourceType resourceType { get { return m_resourceType; } private set { m_resourceType = value; } }
        public string SubTypeName { get { return m_SubTypeName; } private set { m_SubTypeName = value; } }

        /// <summary>
        /// resetName must start with a five-character prefix, which Substring drops unchecked, so a
        /// shorter string throws. The remainder is tested in order: an "Orb" suffix, then a "Rune_"
        /// prefix, then exact names, then a ResourceType name. For example, "ResetFireOrb" gives
        /// type Orb, SubTypeName "FireOrb" and tracking id "FIRE_ORB_RESET". resourceType stays
        /// Gold unless a resource reset sets it.
        /// </summary>
        public ResetProfileRewardInfos(string resetName)
        {
            string value = resetName.Substring("Reset".Length);
            m_resourceType = ResourcesComponent.ResourceType.Gold;
            TrackingCategoryId = "RESET";
            if (value.EndsWith("Orb"))
            {
                type = ResetType.Orb;
                // Everything from the last "Orb" onward is removed before upper-casing, and
                // TrackingCategoryId is already set, so the suffix becomes "_ORB_RESET".
                TrackingItemId = value.Remove(value.LastIndexOf("Orb")).ToUpper() + "_ORB_" + TrackingCategoryId;
                SubTypeName = value;
            }
            else if (value.StartsWith("Rune_"))
            {
                type = ResetType.Rune;
                // Rune resets get an empty tracking id, and SubTypeName keeps what follows
                // "Rune_", so "ResetRune_X" gives "X".
                TrackingItemId = "";
                SubTypeName = value.Substring("Rune_".Length);
            }
            else
            {
                // Every recognised case returns, so only a name that fails the enum parse reaches
                // the throw below. VipStar and VIXP are aliases, and so are VipCrown and Crowns.
                switch (value)
                {
                    case "Profile":
                        type = ResetType.Profile;
                        TrackingItemId = "PROFILE_RESET";
                        return;

                    case "Gem":
                        type = ResetType.Gem;
                        TrackingItemId = "GEM_RESET";
                        return;

                    case "MagicDust":
                        type = ResetType.MagicDust;
                        TrackingItemId = "MAGIC_DUST_RESET";
                        return;

                    case "Age":
                        type = ResetType.Age;
                        TrackingItemId = "AGE_RESET";
                        return;

                    case "VipStar":
                    case "VIXP":
                        type = ResetType.VIXP;
                        TrackingItemId = "VIP_STAR_RESET";
                        return;

                    case "VipCrown":
                    case "Crowns":
                        type = ResetType.Crowns;
                        TrackingItemId = "VIP_CROWN_RESET";
                        return;

                    case "Medals":
                        type = ResetType.Medals;
                        TrackingItemId = "MEDAL";
                        return;

                    case "VanguardDust":
                        type = ResetType.VanguardDust;
                        TrackingItemId = "VANGUARD_DUST_RESET";
                        return;

                    case "Map":
                        type = ResetType.Map;
                        TrackingItemId = "MAP_PIECES_RESET";
                        return;

                    case "ShadowGlue":
                        type = ResetType.ShadowGlue;
                        TrackingItemId = "SHADOW_GLUE";
                        return;

                    case "Cards":
                        type = ResetType.Cards;
                        TrackingItemId = "CARDS_RESET";
                        return;

                    default:
                        type = ResetType.Resource;
                        ResourcesComponent.ResourceType resType;
                        // This Enum.TryParse overload is case-sensitive and also accepts numeric
                        // strings, so a number parses as a resource type.
                        if (Enum.TryParse(value, out resType))
                        {
                            resourceType = resType;
                            TrackingItemId = resType.ToString().ToUpper() + "_RESET";
                            return;
                        }
                        break;
                }

                throw new RewardException("Reset resource of type " + value + " doesnt exists!");
            }
        }

        public ResetProfileRewardInfos()
        { }
    }

    public class DataCenterRewardInfos : RewardInfosSpecific
    {
        private string m_name;
        private string m_country;

        public string name { get { return m_name; } private set { m_name = value; } }
        public string country { get { return m_country; } private set { m_country = value; } }

        public DataCenterRewardInfos(string dcname, string dccountry)
        {
            name = dcname;
            country = dccountry;
        }
        public DataCenterRewardInfos()
        { }
    }

    /// <summary>
    /// boosterRewardType separates plain skips from boosters and costs. This constructor sets
    /// BR_SKIP, and subclasses change it through the protected setter.
    /// </summary>
    public class SkipRewardInfos : RewardInfosSpecific
    {
        public enum BoosterRewardType
        {
            BR_BOOSTER,
            BR_SKIP,
            BR_INSTANTBUILDCOST,
            BR_SKIPCOST
        }

        private string m_category = null;
        private BoosterType m_type;
        private BoosterRewardType m_boosterRewardType;

        public string category { get { return m_category; } private set { m_category = value; } }
        public BoosterType type { get { return m_type; } private set { m_type = value; } }
        public BoosterRewardType boosterRewardType { get { return m_boosterRewardType; } protected set { m_boosterRewardType = value; } }

        /// <summary>
        /// The base constructor takes the item id first, so trackingName becomes TrackingItemId and
        /// trackingCategory becomes TrackingCategoryId, in the reverse order of these parameters.
        /// </summary>
        public SkipRewardInfos(string cat, BoosterType t, string trackingCategory, string trackingName) : base(trackingName, trackingCategory)
        {
            category = cat;
            type = t;
            boosterRewardType = BoosterRewardType.BR_SKIP;
        }

        public SkipRewardInfos() : base()
        { }
    }

    public class BoosterRewardInfos : SkipRewardInfos
    {
        private int m_time;
        private float m_boost;

        public int time { get { return m_time; } private set { m_time = value; } }
        public float boost { get { return m_boost; } private set { m_boost = value; } }

        public BoosterRewardInfos(string cat, BoosterType type, BoosterRewardType rewardType, int boosterTime, float boosterBoost, string trackingCategory, string trackingName) : base(cat, type, trackingCategory, trackingName)
        {
            time = boosterTime;
            boost = boosterBoost;
            // This must follow the base constructor, which has just set BR_SKIP; here the caller's
            // rewardType replaces it.
            boosterRewardType = rewardType;
        }
        public BoosterRewardInfos() : base()
        { }
    }

    public class RuneRewardInfos : RewardInfosSpecific
    {
        private string m_RuneName;

        public string RuneName { get { return m_RuneName; } set { m_RuneName = value; } }

        /// <summary>
        /// The tracking category is always the empty string, and trackingName becomes the item id.
        /// There is no parameterless constructor.
        /// </summary>
        public RuneRewardInfos(string name, string trackingName) : base(trackingName, "")
        {
            RuneName = name;
        }
    }

    public class UnlockRewardInfos : RewardInfosSpecific
    {
        private string m_UnlockType;

        public string UnlockType { get { return m_UnlockType; } set { m_UnlockType = value; } }

        public UnlockRewardInfos(string type)
        {
            UnlockType = type;
        }
    }

    /// <summary>
    /// R_NotRandom means name identifies one specific card. Every other RandomType describes a
    /// random pool, and name can stay null.
    /// </summary>
    public class CardRewardInfos : RewardInfosSpecific
    {
        public enum RandomType
        {
            R_All,
            R_Common,
            R_Rare,
            R_Legendary,
            R_Offense,
            R_Support,
            R_Enhanced,

            R_NotRandom,
        }

        private RandomType setType;
        private string m_name = null;
        
        public RandomType type { get { return setType; } private set { setType = value; } }
        public string name { get { return m_name; } private set { m_name = value; } }
        public CardRewardInfos(RandomType rType, string cardName, string trackingNameId, string trackingCategoryId) : base(trackingNameId, trackingCategoryId)
        {
            type = rType;
            name = cardName;
        }
        public CardRewardInfos() : base()
        { }
        /// <summary>
        /// A random R_Legendary card always counts. A specific card is looked up by name in the
        /// gameplay CardManagerComponent and counts when its CardRarity is Legendary. Any other
        /// random type returns false without a lookup.
        /// </summary>
        public bool IsUltimateCard(Ixtarex.Engine.Scene scene)
        {
            if(type == RandomType.R_Legendary)
            {
                return true;
            }
            else if(type == RandomType.R_NotRandom)
            {
                CardManagerComponent cardManagerComp = scene.GetGameplay().GetComponent<CardManagerComponent>();
                CardManagerComponent.CardInfos card = cardManagerComp.GetCardInfos(name);
                return card.CardSpellInfos.CardRarity == CardManagerComponent.CardRarity.Legendary;
            }
            return false;
        }
    }

    public class ResourceRewardInfos : RewardInfosSpecific
    {
        private ResourcesComponent.ResourceType m_type;

        /// <summary>
        /// RewardInfos uses this type's ToInt value to index the player's last known capacity list.
        /// </summary>
        public ResourcesComponent.ResourceType type { get { return m_type; ; } private set { m_type = value; } }
        public ResourceRewardInfos(ResourcesComponent.ResourceType t)
        {
            type = t;
        }

        public ResourceRewardInfos()
        { }
    }

    class StatueRewardInfos : RewardInfosSpecific
    {
        private string m_StatueName;

        public string StatueName { get { return m_StatueName; } private set { m_StatueName = value; } }

        public StatueRewardInfos(string name)
        {
            StatueName = name;
        }

        public StatueRewardInfos()
        { }
    }


    /// <summary>
    /// GetFlashName returns OrbName as the display name for Orb rewards.
    /// </summary>
    class OrbRewardInfos : RewardInfosSpecific
    {
        private string m_OrbName;
        private bool m_WasRandom;

        public string OrbName { get { return m_OrbName; } private set { m_OrbName = value; } }
        public bool WasRandom { get { return m_WasRandom; } private set { m_WasRandom = value; } }

        public OrbRewardInfos(string name, bool wasRandom)
        {
            OrbName = name;
            WasRandom = wasRandom;
        }

        public OrbRewardInfos()
        { }
    }

    class KingdomBoostInfos : RewardInfosSpecific
    {
        private int m_KeepLevel;

        public int KeepLevel { get { return m_KeepLevel;} private set { m_KeepLevel = value;}}

        /// <summary>
        /// The level string is parsed with the invariant culture. Convert.ToInt32 returns 0 for
        /// null and throws for text that is not an integer or is out of range.
        /// </summary>
        public KingdomBoostInfos(string level)
        {
            KeepLevel = Convert.ToInt32(level, System.Globalization.CultureInfo.InvariantCulture);
        }

        public KingdomBoostInfos()
        { }
        
    }

    class GemsPerDayRewardInfos : RewardInfosSpecific
    {
        private int m_numGemsPerDay;
        private int m_numDays;

        public int numGemsPerDay { get { return m_numGemsPerDay; } private set { m_numGemsPerDay = value; } }
        public int numDays { get { return m_numDays; } private set { m_numDays = value; } }

        /// <summary>
        /// The parameter order is days first and then gems per day, the reverse of the property
        /// order. `this.` is needed because the parameters share the property names.
        /// </summary>
        public GemsPerDayRewardInfos(int numDays, int numGemsPerDay)
        {
            this.numGemsPerDay = numGemsPerDay;
            this.numDays = numDays;
        }

        public GemsPerDayRewardInfos() : base()
        { }
    }

    class VanguardChestInfos : RewardInfosSpecific
    {
        private VanguardChestsComponent.VanguardChestRarity m_rarity;
        private bool m_useSlot;

        public VanguardChestsComponent.VanguardChestRarity Rarity { get { return m_rarity; } private set { m_rarity = value; } }
        public bool UseSlot { get { return m_useSlot; } private set { m_useSlot = value; } }

        public VanguardChestInfos(VanguardChestsComponent.VanguardChestRarity rarity, bool useSlot)
        {
            Rarity = rarity;
            UseSlot = useSlot;
        }

        public VanguardChestInfos() : base()
        { }
    }

    /// <summary>
    /// CanStore allows a Token reward only when TokenName is already a key in the player's
    /// TokenComponent Tokens.
    /// </summary>
    class TokenRewardInfos : RewardInfosSpecific
    {
        private string m_TokenName;

        public string TokenName { get { return m_TokenName; } private set { m_TokenName = value; } }

        public TokenRewardInfos(string name)
        {
            TokenName = name;
        }
        public TokenRewardInfos() : base()
        { }
    }
}
