/*
 * A Reward holds a named quantity together with its source, and can grant that quantity to the
 * player. GetInfos reads the text before the first underscore to choose a category, and can
 * rewrite the reward's Name or clamp its Qty. Claim sends reset, data-center and chat-warning
 * rewards to special handlers, and sends everything else to Give, which calls the matching player
 * or gameplay component. The CanCollect, CanStore and CanClaim checks, and the static checks over
 * lists of rewards, compare quantities against collection and resource capacities.
 * ToCCGiftJsonObject writes the same fields that RewardFromJson and CreateRewards read.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    /// <summary>
    /// Used to store and claim a reward (resource bonus, spell creation like medal, card or gem).
    /// </summary>
    public partial class Reward
    {
        public string Name { get; private set; } 
        /// <summary>
        /// Qty can be negative for generic resources: Give removes resources when Qty is not
        /// positive.
        /// </summary>
        public int Qty { get; set; }
        public string Message { get; private set; }
        public FromType From { get; private set; }
        public string CcGiftType { get; set; }
        public enum FromType
        {
            Loot,
            CCGift,
            CRM,
            Ads,
            IAP,
            Raid,
        }

        /// <summary>
        /// Carries the reset reward that ClaimResetType raises through AnyResetRewardReceivedEvent.
        /// </summary>
        public class ReceivedResetEventArgs : RoutedEventArgs
        {
            Reward resetReward;
            /// <summary>
            /// Accessor to the received reward
            /// </summary>
            public Reward ResetReward { get =>  resetReward; set => resetReward = value; }
        }

        /// <summary>
        /// Infos is not serialized, so it must be rebuilt with ParseInfos after loading. Claim
        /// throws while it is null, and the Can* checks dereference it.
        /// </summary>
        [DoNotSerialize]
        public RewardInfos Infos { get; set; }
        /// <summary>
        /// Set by Give and by ClaimResetType. For cards, it is the number of cards actually added.
        /// For resources, it is the amount the resources component reports, which can differ from
        /// Qty.
        /// </summary>
        public int QtyRewarded { get; set; }
        public bool Claimed { get; set; }
        /// <summary>
        /// Filled only by the card branch of Give, with the names the deck or vanguard component
        /// reports as added. It stays null for other categories.
        /// </summary>
        public List<string> CardsRewarded { get; private set; }
        /// <summary>
        /// Holds the handle returned by hud.AddEventListener, so that the confirmation callback can
        /// remove its own listener.
        /// </summary>
        object popupListener = null;
        public static readonly RoutedEvent<ReceivedResetEventArgs> AnyResetRewardReceivedEvent = new RoutedEvent<ReceivedResetEventArgs>();

        /// <summary>
        /// Initializes empty reward.
        /// </summary>
        public Reward()
        {
            // A parameterless reward has an empty Name and no Infos, so it cannot be claimed until
            // Name is set and ParseInfos runs.
            Qty = 0;
            Name = "";
            Message = "";
            From = FromType.Loot;
            CcGiftType = "";
        }

        /// <summary>
        /// Initializes explicit reward.
        /// </summary>
        /// <exception cref="RewardException">Thrown when type string is empty</exception>
        private Reward(int qty, string type, string message, FromType from, Scene scene)
        {
            Qty = qty;
            Message = message;
            Name = type;
            From = from;
            CcGiftType = "";
            
            // ParseInfos passes this reward to GetInfos, which may rewrite Name and Qty. For
            // example, "GuildRing" becomes "Ring", and "VipStar" with quantity -5 becomes "VIXP"
            // with quantity 0.
            ParseInfos(scene);
        }

        /// <summary>
        /// Fills the fields from a gift payload but does not call ParseInfos, so Infos stays unset
        /// until the caller parses it.
        /// </summary>
        private void RewardFromJson(JsonValue giftJson)
        {
            Qty = 0;
            Message = "";
            string name, message;
            int qty;

            if (!giftJson.TryGetValue(out name, "name") ||
                !giftJson.TryGetValue(out qty, "value"))
            {
                throw new RewardException("invalid name or value!");
            }
            Name = name;
            Qty = qty;

            if (giftJson.TryGetValue(out message, "message"))
                Message = message;

            string fromStr;
            FromType from;
            // When "from" is present but cannot be parsed, From keeps its previous value. This
            // differs from CreateRewards, where a failed parse yields Loot. Only a missing key
            // sets CCGift.
            if (giftJson.TryGetValue(out fromStr, "from"))
            {
                if (Enum.TryParse(fromStr, true, out from))
                    From = from;
            }
            else
            {
                From = FromType.CCGift;
            }

            string ccGiftType;
            if (giftJson.TryGetValue(out ccGiftType, "ccGiftType"))
                CcGiftType = ccGiftType;
            else
                CcGiftType = "";
        }

        public static bool IsGuildGift(string item)
        {
            // A null item gives false rather than throwing.
            return item != null && item.EndsWith("_Guild");
        }

        public void ParseInfos(Scene scene)
        {
            // GetInfos can change Name and Qty on this instance, so read those properties after
            // this call, not before.
            Infos = GetInfos(scene, Name, Qty, this);
        }

        public static RewardInfos GetInfos(Scene scene, string name, int qty, Reward rewardToCheck = null)
        {
            // Throws on an empty name. A null name would fail on the Length access instead.
            if (name.Length == 0)
                throw new RewardException("Empty reward type!");

            // This is checked before splitting, so any name that begins with "Reset" counts as a
            // reset, with or without an underscore.
            if (name.StartsWith("Reset"))
                return new RewardInfos(RewardInfos.RewardCategory.Reset, new ResetProfileRewardInfos(name));

            // parts[0] selects the category and parts[1] the subtype. Segments after the second
            // are read only by DataCenter, Orb and the booster parser, so "Card_X_Y" is treated as
            // card X.
            string[] parts = name.Split('_');
            string type = parts[0];
            string subType = parts.Length >= 2 ? parts[1] : "";

            switch (type)
            {
                case "DataCenter":
                    if (parts.Length < 3)
                        throw new RewardException("Invalid DataCenter reward format!");
                    return new RewardInfos(RewardInfos.RewardCategory.DataCenter, new DataCenterRewardInfos(parts[1], parts[2]));
                case "Gem":
                    return new RewardInfos(RewardInfos.RewardCategory.Gem, null);
                case "Xp":
                    if (qty < 0)
                        throw new RewardException("Negative qty of Xp is not supported!");
                    return new RewardInfos(RewardInfos.RewardCategory.XP, null);
                case "Medal":
                    return new RewardInfos(RewardInfos.RewardCategory.Medal, new RewardInfosSpecific("MEDAL", "SOCIAL_CURRENCY"));
                case "MagicDust":
                    return new RewardInfos(RewardInfos.RewardCategory.MagicDust, null);
                case "ShadowGlue":
                    return new RewardInfos(RewardInfos.RewardCategory.ShadowGlue, null);
                case "VanguardAtkCard":
                case "VanguardDefCard":
                case "VanguardCard":
                case "Card":
                    {
                        // The four card prefixes match RewardCategory member names, so TryParse
                        // maps the prefix text straight to its category.
                        RewardInfos.RewardCategory category;
                        if (!Enum.TryParse(type, out category))
                            return null;

                        // A random subtype returns at once without consulting the card manager,
                        // and Name is not rewritten. A named card continues below.
                        switch (subType)
                        {
                            case "RandomCommon":
                                return new RewardInfos(category, new CardRewardInfos(CardRewardInfos.RandomType.R_Common, "", "RANDOM_CARD_COMMON", "CC_MESSAGE"));
                            case "Random":
                                return new RewardInfos(category, new CardRewardInfos(CardRewardInfos.RandomType.R_All, "", "RANDOM_CARD_ALL", "CC_MESSAGE"));
                            case "RandomRare":
                                return new RewardInfos(category, new CardRewardInfos(CardRewardInfos.RandomType.R_Rare, "", "RANDOM_CARD_RARE", "CC_MESSAGE"));
                            case "RandomUltimate":
                                return new RewardInfos(category, new CardRewardInfos(CardRewardInfos.RandomType.R_Legendary, "", "RANDOM_CARD_ULTIMATE", "CC_MESSAGE"));
                            case "RandomOffense":
                                return new RewardInfos(category, new CardRewardInfos(CardRewardInfos.RandomType.R_Offense, "", "RANDOM_CARD_ALL", "CC_MESSAGE"));
                            case "RandomSupport":
                                return new RewardInfos(category, new CardRewardInfos(CardRewardInfos.RandomType.R_Support, "", "RANDOM_CARD_ALL", "CC_MESSAGE"));
                            case "RandomEnhanced":
                                return new RewardInfos(category, new CardRewardInfos(CardRewardInfos.RandomType.R_Enhanced, "", "RANDOM_CARD_ENHANCED", "CC_MESSAGE"));
                        }

                        // Named card
                        CardManagerComponent cardManager = scene.GetGameplay().GetComponent<CardManagerComponent>();
                        if (cardManager == null)
                            return null;

                        CardManagerComponent.CardInfos cardInfos = cardManager.GetCardInfos(subType);
                        if (cardInfos == null)
                            throw new RewardException("Card of type " + subType + " does not exist!");

                        // Rewrites Name to the canonical two-part form, dropping any later
                        // segments.
                        if (rewardToCheck != null)
                            rewardToCheck.Name = type + "_" + subType;
                        // Named cards take their tracking id and category from the card's spell
                        // infos, while random ones use the fixed tracking strings above.
                        return new RewardInfos(category, new CardRewardInfos(CardRewardInfos.RandomType.R_NotRandom, subType, cardInfos.CardSpellInfos.ItemNameTrackingId, cardInfos.CardSpellInfos.ItemCategoryTrackingId));
                    }
                case "Rune":
                    {
                        // The upper-cased "type_subType" becomes the rune id, while the full
                        // original name is stored as RuneName. CreateRewards uses RuneName as the
                        // new reward's name.
                        string runeId = type + "_" + subType;
                        return new RewardInfos(RewardInfos.RewardCategory.Rune, new RuneRewardInfos(name, runeId.ToUpper()));
                    }
                case "Unlock":
                    // Everything after "Unlock_" is kept, including any further underscores, as
                    // the unlock type.
                    return new RewardInfos(RewardInfos.RewardCategory.Unlock, new UnlockRewardInfos(name.Substring("Unlock_".Length)));
                case "Booster":
                    // The four booster-style prefixes differ only in the BoosterRewardType passed
                    // on. ParseBooster reads the category from parts[0].
                    return ParseBooster(parts, SkipRewardInfos.BoosterRewardType.BR_BOOSTER);
                case "Skip":
                    return ParseBooster(parts, SkipRewardInfos.BoosterRewardType.BR_SKIP);
                case "SkipCost":
                    return ParseBooster(parts, SkipRewardInfos.BoosterRewardType.BR_SKIPCOST);
                case "InstantBuildCost":
                    return ParseBooster(parts, SkipRewardInfos.BoosterRewardType.BR_INSTANTBUILDCOST);
                case "Statue":
                    return new RewardInfos(RewardInfos.RewardCategory.Statue, new StatueRewardInfos(parts[1]));
                case "RwdHeroSkipTimer":
                    return new RewardInfos(RewardInfos.RewardCategory.SkipHeroTimer, null);
                case "GateArchers":
                    return new RewardInfos(RewardInfos.RewardCategory.GateArchers, new RewardInfosSpecific("HIRED_ARCHER", "DEFENSE"));
                case "ChatWarningMessage":
                    return new RewardInfos(RewardInfos.RewardCategory.ChatWarningMessage, null);
                case "CapacityPercentage":
                    {
                        ResourcesComponent.ResourceType resourceType;
                        if (!Enum.TryParse(parts[1], out resourceType))
                            throw new RewardException("Resource of type " + parts[1] + " does not exist!");
                        return new RewardInfos(RewardInfos.RewardCategory.CapacityPercentage, new ResourceRewardInfos(resourceType));
                    }
                case "Ring":
                // Ring and GuildRing both normalise to the name "Ring".
                case "GuildRing":
                    if (rewardToCheck != null)
                        rewardToCheck.Name = "Ring";
                    return new RewardInfos(RewardInfos.RewardCategory.Ring, null);
                case "Map":
                    return new RewardInfos(RewardInfos.RewardCategory.Map, null);
                case "Crown":
                case "VipCrown":
                    if (rewardToCheck != null)
                        rewardToCheck.Name = "Crown";
                    return new RewardInfos(RewardInfos.RewardCategory.Crown, null);
                case "VIXP":
                // Both spellings normalise to "VIXP", and the stored quantity is clamped to 0 or
                // more. A plain static call without rewardToCheck changes neither.
                case "VipStar":
                    if (rewardToCheck != null)
                    {
                        rewardToCheck.Qty = GameMath.Max(0, qty);
                        rewardToCheck.Name = "VIXP";
                    }
                    return new RewardInfos(RewardInfos.RewardCategory.VIXP, null);
                case "Orb":
                    {
                        if (rewardToCheck != null)
                            rewardToCheck.Qty = GameMath.Max(0, qty);

                        bool wasRandom = false;
                        // Any subtype containing "RandomOrb" draws one random reward from the pet
                        // manager and takes that reward's orb name. If the draw comes back empty,
                        // subType keeps its RandomOrb text.
                        if (subType.Contains("RandomOrb"))
                        {
                            wasRandom = true;
                            List<Reward> randomRewards = scene.GetPlayer().GetComponent<PetManagerComponent>().GetRandomRewards(1, false, false, null);
                            if (randomRewards.Count > 0)
                            {
                                OrbRewardInfos orbInfos = (OrbRewardInfos)randomRewards[0].Infos.Infos;
                                subType = orbInfos.OrbName;
                            }
                            // Rewriting the name to "Orb_<name>_R" means that parsing it again
                            // takes the branch below and does not draw again.
                            if (rewardToCheck != null)
                                rewardToCheck.Name = type + "_" + subType + "_R";
                        }
                        else if (parts.Length >= 3 && parts[2] == "R")
                        {
                            wasRandom = true;
                        }
                        return new RewardInfos(RewardInfos.RewardCategory.Orb, new OrbRewardInfos(subType, wasRandom));
                    }
                case "VanguardDust":
                    if (rewardToCheck != null)
                        rewardToCheck.Qty = GameMath.Max(0, qty);
                    return new RewardInfos(RewardInfos.RewardCategory.VanguardDust, null);
                case "KingdomBoost":
                    return new RewardInfos(RewardInfos.RewardCategory.KingdomBoost, new KingdomBoostInfos(subType));
                case "GemsPerDay":
                    {
                        // GemsPerDay items carry their day count and daily gems in the name
                        // itself, so only a quantity of exactly 1 is accepted.
                        if (qty != 1)
                            throw new RewardException("Error [GemsPerDay-reward] : only a quantity == 1 is supported");

                        int numDays = 0;
                        int numGemsPerDay = 0;
                        // Returns null, not an exception, when the name does not hold the expected
                        // day and gem values.
                        if (GemsPerDayComponent.ExtractInfosFromItemName(name, out numDays, out numGemsPerDay))
                            return new RewardInfos(RewardInfos.RewardCategory.GemsPerDay, new GemsPerDayRewardInfos(numDays, numGemsPerDay));
                        return null;
                    }
                case "Token":
                    {
                        if (rewardToCheck != null)
                            rewardToCheck.Qty = GameMath.Max(0, qty);

                        TokenComponent tokens = scene.GetPlayer().GetComponent<TokenComponent>();
                        // The full name, not just the subtype, must be one of the player's
                        // possible tokens. Otherwise this throws.
                        if (tokens.PossibleTokens.Contains(name))
                            return new RewardInfos(RewardInfos.RewardCategory.Token, new TokenRewardInfos(name));
                        throw new RewardException("Token of type " + name + " does not exist!");
                    }
                case "VanguardChest":
                    {
                        if (rewardToCheck != null)
                            rewardToCheck.Qty = GameMath.Max(0, qty);

                        string rarityName = subType;
                        bool useSlot = false;
                        // A "Slot" prefix on the rarity sets useSlot and is removed before
                        // parsing. For example, subtype "SlotX" parses rarity "X" with useSlot
                        // true.
                        if (rarityName.StartsWith("Slot"))
                        {
                            useSlot = true;
                            rarityName = rarityName.Replace("Slot", "");
                        }

                        VanguardChestsComponent.VanguardChestRarity rarity;
                        if (Enum.TryParse(rarityName, out rarity))
                            return new RewardInfos(RewardInfos.RewardCategory.VanguardChest, new VanguardChestInfos(rarity, useSlot));
                        return null;
                    }
                default:
                    {
                        // Generic resource
                        ResourcesComponent.ResourceType resourceType;
                        // Any unlisted prefix must name a ResourceType member, or this throws. The
                        // rest of the name is ignored here.
                        if (!Enum.TryParse(type, out resourceType))
                            throw new RewardException("Resource of type " + type + " does not exist!");
                        return new RewardInfos(RewardInfos.RewardCategory.Resource, new ResourceRewardInfos(resourceType));
                    }
            }
        }

        /// <summary>
        /// Reads Type_Name, then a category (skipped when the type is "All"), then an optional
        /// duration in seconds, then an optional percent. For example, [Booster, T, C, 3600, 25]
        /// gives category C, duration 3600 and percentage 0.25. [Booster, All, 7200] gives an empty
        /// category, a duration of 7200 and the default 0.5.
        /// </summary>
        private static RewardInfos ParseBooster(string[] splittedName, SkipRewardInfos.BoosterRewardType boosterReward)
        {
            // At least three segments are required, even for "All", where the third segment is
            // read as the duration.
            if (splittedName.Length < 3)
                throw new RewardException("A booster should at least have the following format : Booster_<BoosterType>_<BoosterCategory> or Skip_<BoosterType>_<BoosterCategory>");

            float percentage = 0.5f;
            int duration = 86400;
            string boosterTypeName = splittedName[1];
            string boosterCategory;
            int index = 1;

            // index tracks the last segment consumed. Each ++index below moves to the next
            // optional field, so fields are read by position only.
            if (boosterTypeName != "All")
                boosterCategory = splittedName[++index];
            else
                boosterCategory = string.Empty;

            if (splittedName.Length > ++index)
                int.TryParse(splittedName[index], out duration);

            int percent;
            if (splittedName.Length > ++index)
            {
                if (int.TryParse(splittedName[index], out percent))
                    percentage = percent / 100f;
            }

            // The tracking name is the whole name rejoined with underscores and upper-cased.
            string trackingName = splittedName.Aggregate((x, y) => x + "_" + y).ToUpper();
            // Enum.Parse throws if the type segment does not name a BoosterType member. The
            // category parse below does the same for the prefix.
            BoosterType boosterType = (BoosterType)Enum.Parse(typeof(BoosterType), boosterTypeName);

            // Skip rewards get a SkipRewardInfos and the Skip category. The other prefixes get a
            // BoosterRewardInfos, which keeps the duration and percentage.
            if (boosterReward == SkipRewardInfos.BoosterRewardType.BR_SKIP)
                return new RewardInfos(RewardInfos.RewardCategory.Skip, new SkipRewardInfos(boosterCategory, boosterType, "SKIP", trackingName));

            RewardInfos.RewardCategory category = (RewardInfos.RewardCategory)Enum.Parse(typeof(RewardInfos.RewardCategory), splittedName[0]);
            return new RewardInfos(category, new BoosterRewardInfos(boosterCategory, boosterType, boosterReward, duration, percentage, "BOOSTER", trackingName));
        }

        /// <summary>
        /// The keys match those read by CreateRewards(JsonValue) and RewardFromJson, so a reward
        /// written here can be read back. Infos, QtyRewarded and Claimed are not included.
        /// </summary>
        public object ToCCGiftJsonObject()
        {
            Dictionary<string, object> json = new Dictionary<string, object>();
            json["name"] = Name;
            json["value"] = Qty;
            json["message"] = Message;
            json["from"] = From;
            json["ccGiftType"] = CcGiftType;
            return json;
        }

        /// <summary>
        /// Grants rewards associated to player profile.
        /// </summary>
        public void Claim(Scene scene, GameObject player=null, GameObject origin=null)
        {
			// A claimed reward is skipped, so repeated calls grant once. Only the reset path and
			// Give set Claimed; the data-center and chat-warning handlers leave it false.
			if (Claimed)
				return;

			if (Name.Length == 0 || Infos == null)
                throw new RewardException("Empty reward type!");
            // Each handler returns true only for its own category, and && stops at the first that
            // does. Give runs only when none of the three matched.
            if (!ClaimResetType(scene) && !ClaimDataCenterType(scene) && !ClaimChatWarningMessageType(scene))
            {
                if(player == null)
                    player = scene.GetPlayer();
                Give(scene, player, origin);
            }
        }
	
        public bool ClaimDataCenterType(Scene scene)
        {
            if (Infos.Category == RewardInfos.RewardCategory.DataCenter)
            {
                var dcInfos = (DataCenterRewardInfos)Infos.Infos;
                // The data-center name and country both come from the two name segments that
                // GetInfos parsed.
                scene.CRM.SetDataCenter(dcInfos.name, dcInfos.country);
                HUDComponent hud = scene.GetGameplay().GetComponent<HUDComponent>();
                if (hud != null)
                {
                    string formatedText = LocalizationManager.FormatString("menu.DataCenterGiftMessage", Message);
                    string warning = LocalizationManager.ResolveStringId("menu.GenericLabelWARNING");
                    hud.DispatchEventOnError(new { client_message = warning, message = formatedText });
                }
                return true;
            }
            return false;
        }

        public bool ClaimResetType(Scene scene)
        {
            GameObject player = scene.GetPlayer();
            // The player lookup and the message formatting run on every claim, including those
            // whose category is not Reset.
            string formatedText = LocalizationManager.FormatString("menu.ResetGiftMessage", Message);
            if (Infos.Category == RewardInfos.RewardCategory.Reset)
            {
				System.Action<Dictionary<string, object>> signal = null;
                
                var resetInfos = (ResetProfileRewardInfos)Infos.Infos;
                // perform RewardInfos.RewardCategory.Reset type
                switch (resetInfos.type)
                {
                    case ResetProfileRewardInfos.ResetType.Profile:
                        scene.GetGlobalComponent<ProfileComponent>().ResetProfile(Message);
                        break;
                    case ResetProfileRewardInfos.ResetType.Gem:
                        player.GetComponent<PlayerProfileComponent>().ResetGems(Qty);
                        break;
                    case ResetProfileRewardInfos.ResetType.MagicDust:
                        player.GetComponent<CardDeckComponent>().ResetMagicDust(Qty);
                        break;
                    case ResetProfileRewardInfos.ResetType.ShadowGlue:
                        player.GetComponent<CardDeckComponent>().ResetShadowGlue(Qty);
                        break; 
                    case ResetProfileRewardInfos.ResetType.Orb:
                        var specificInfos = (Infos.Infos as ResetProfileRewardInfos);
                        // Negative quantities are clamped to 0 before the orb reset.
                        player.GetComponent<PetManagerComponent>().ResetOrbs(new CurrencyAmount() { Currency = specificInfos.SubTypeName, Amount = GameMath.Max(Qty, 0) });
                        break;
                    case ResetProfileRewardInfos.ResetType.Age:
                        player.GetComponent<AdsProfileComponent>().ShowAgeGate();
                        break;
                    case ResetProfileRewardInfos.ResetType.VIXP:
                        VIPComponent vip = scene.GetPlayer().GetComponent<VIPComponent>();
                        vip.ResetVIXP(Qty);
                        break;
                        case ResetProfileRewardInfos.ResetType.Crowns:
                        vip = scene.GetPlayer().GetComponent<VIPComponent>();
                        vip.ResetCrown(Qty);
                        break;
					case ResetProfileRewardInfos.ResetType.Map:
						var comp = scene.GetPlayer().GetComponent<ClanComponent>();
                       	comp.ResetMapPieces (Qty);
						break;
                    case ResetProfileRewardInfos.ResetType.Medals:
						player.GetComponent<PlayerProfileComponent>().ResetMedals(Qty);
                        break;
                    case ResetProfileRewardInfos.ResetType.VanguardDust:
                        VanguardComponent vanguard = scene.GetPlayer().GetComponent<VanguardComponent>();
                        vanguard.ResetVanguardDustCmd(Qty);
                        break;
                    case ResetProfileRewardInfos.ResetType.Rune:
                        RuneComponent rc = scene.GetPlayer().GetComponent<RuneComponent>();
                        rc.ResetRune(resetInfos.SubTypeName, Qty);
                        break;
                    case ResetProfileRewardInfos.ResetType.Cards:
                        CardDeckComponent cc = scene.GetPlayer().GetComponent<CardDeckComponent>();
                        // Clears both the collection and the deck, so Qty is not used for this
                        // reset type, then refreshes the HUD.
                        cc.CardCollection.Clear();
                        cc.CardDeck.Clear();
                        cc.UpdateHUD(false);
                        break;
					default:
					{
     		            ResourcesComponent resourcesComponent = scene.GetGameplay().GetComponent<ResourcesComponent>();
    	                // Any reset type not listed falls back to resetting the resource named in
    	                // the reset infos.
    	                resourcesComponent.ResetRessource(resetInfos.resourceType, Qty);
					}
		            break;
                }

                HUDComponent hud = scene.GetGameplay().GetComponent<HUDComponent>();
                if (hud != null)
                {
                    // signal is always null at this point, so a fresh delegate is created on every
                    // reset claim.
                    if (signal == null)
                        signal = delegate (Dictionary<string, object> answer)
                    {
                        GameObject gameplayObj = scene.GetGameplay();
                        if (gameplayObj != null)
                        {
                            ResourcesComponent resourcesComponent = gameplayObj.GetComponent<ResourcesComponent>();
                            if (resourcesComponent != null)
                            {
                                resourcesComponent.UpdateHUD(false, false);
                            }
                            // When the player confirms the popup, the listener removes itself
                            // through popupListener. That field is assigned below, before the
                            // popup is dispatched.
                            hud.RemoveEventListener(this.popupListener);
                        }
                    };
                    popupListener = hud.AddEventListener(
                        "CONFIRM_RESET_GIFT",
                        signal
                    );

                    string warning = LocalizationManager.ResolveStringId("menu.GenericLabelWARNING");
                    hud.DispatchEventOnError(new
                    {
                        id = warning,
                        eventType = "CONFIRM_RESET_GIFT",
                        message = formatedText,
                        close_msg = false
                    });
                }
                // The reward is marked as granted and the event is raised even when no HUD exists,
                // so a headless claim still completes.
                QtyRewarded = Qty;
                Claimed = true;
                scene.RaiseEvent(AnyResetRewardReceivedEvent, new ReceivedResetEventArgs() { ResetReward = this });
                return true;
            }
            return false;
        }

        public bool ClaimChatWarningMessageType(Scene scene)
        {
            if (Infos.Category == RewardInfos.RewardCategory.ChatWarningMessage)
            {
                HUDComponent hud = scene.GetGameplay().GetComponent<HUDComponent>();
                if (hud != null)
                {
                    hud.DispatchEventOnError(new { message = Message });
                }
                return true;
            }
            return false;
        }

        private void Give(Scene scene, GameObject player, GameObject origin)
        {
            ResourcesComponent resources = scene.GetGameplay().GetComponent<ResourcesComponent>();
            PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
            ClanComponent clan = player.GetComponent<ClanComponent>();
            VIPComponent vip = player.GetComponent<VIPComponent>();
            PetManagerComponent pets = player.GetComponent<PetManagerComponent>();
            VanguardComponent vanguard = player.GetComponent<VanguardComponent>();
            TokenComponent tokens = player.GetComponent<TokenComponent>();
            #region give_reward
            // Claimed is set before the switch, so a component that throws below leaves the reward
            // marked as claimed.
            int qtyBeforeClaim = Qty;
            QtyRewarded = qtyBeforeClaim;
            Claimed = true;
            // perform type
            switch (Infos.Category)
            {
                case RewardInfos.RewardCategory.Gem:
                    playerProfile.AddGems(qtyBeforeClaim, origin);
                    break;
                case RewardInfos.RewardCategory.XP:
                    playerProfile.GainXp(qtyBeforeClaim);
                    break;
                case RewardInfos.RewardCategory.Medal:
                    playerProfile.AddNumMedals(qtyBeforeClaim);
                    break;
                case RewardInfos.RewardCategory.MagicDust:
                    scene.GetPlayer().GetComponent<CardDeckComponent>().AddMagicDust(qtyBeforeClaim, origin);
                    break;
                case RewardInfos.RewardCategory.ShadowGlue:
                    scene.GetPlayer().GetComponent<CardDeckComponent>().AddShadowGlue(qtyBeforeClaim);
                    break;
                case RewardInfos.RewardCategory.VanguardAtkCard:
                case RewardInfos.RewardCategory.VanguardDefCard:
                case RewardInfos.RewardCategory.VanguardCard:
                case RewardInfos.RewardCategory.Card:
                    {
                        // Each of the qty iterations requests one card and adds only what AddCards
                        // reports as added. QtyRewarded can therefore be lower than
                        // qtyBeforeClaim, for example 3 out of 5 if two cards are refused.
                        CardsRewarded = new List<string>();
                        string weightTable = "Default";
                        // Matches the weight-table choice in CreateRewards, so IAP rewards draw
                        // from the same table in both places.
                        if(From == FromType.IAP)
                        {
                            weightTable = "IAP";
                        }
                        
                        CardManagerComponent.CardKind cardKind = CardManagerComponent.CardKind.Normal;
                        switch (Infos.Category)
                        {
                            case RewardInfos.RewardCategory.VanguardAtkCard:
                            cardKind = CardManagerComponent.CardKind.VanguardAtk;
                            break;
                        case RewardInfos.RewardCategory.VanguardDefCard:
                            cardKind = CardManagerComponent.CardKind.VanguardDef;
                            break;
                        case RewardInfos.RewardCategory.VanguardCard:
                            cardKind = CardManagerComponent.CardKind.VanguardCard;
                            break;
                        case RewardInfos.RewardCategory.Card:
                            default:
                            cardKind = CardManagerComponent.CardKind.Normal;
                            break;
                    }


                    // VanguardCard rewards are handled here with the other card categories.
                    CardRewardInfos cri = (CardRewardInfos)Infos.Infos;
                    List<string> cardsToAdd;
                    switch (cri.type)
                    {
                        case CardRewardInfos.RandomType.R_Common:
                                QtyRewarded = 0;
                                for (int i = 0; i < qtyBeforeClaim; ++i)
                            { 
                                cardsToAdd = AddCards(scene, cardKind, Card_RandCommon(scene, cardKind, weightTable));
                                QtyRewarded += cardsToAdd.Count;
                                CardsRewarded.AddRange(cardsToAdd);
                            }
                            break;
                        case CardRewardInfos.RandomType.R_All:
                                QtyRewarded = 0;
                                for (int i = 0; i < qtyBeforeClaim; ++i)
                            {
                                cardsToAdd = AddCards(scene, cardKind, Card_Rand(scene, cardKind, weightTable));
                                QtyRewarded += cardsToAdd.Count;
                                CardsRewarded.AddRange(cardsToAdd);
                            }
                            break;
                        case CardRewardInfos.RandomType.R_Rare:
                            QtyRewarded = 0;
                                for (int i = 0; i < qtyBeforeClaim; ++i)
                            {
                                cardsToAdd = AddCards(scene, cardKind, Card_RandRare(scene, cardKind, weightTable));
                                QtyRewarded += cardsToAdd.Count;
                                CardsRewarded.AddRange(cardsToAdd);
                            }
                            break;
                        case CardRewardInfos.RandomType.R_Legendary:
                            QtyRewarded = 0;
                                for (int i = 0; i < qtyBeforeClaim; ++i)
                            {
                                cardsToAdd = AddCards(scene, cardKind, Card_RandLegendary(scene, cardKind, weightTable));
                                QtyRewarded += cardsToAdd.Count;
                                CardsRewarded.AddRange(cardsToAdd);
                            }
                            break;
                        case CardRewardInfos.RandomType.R_Offense:
                                QtyRewarded = 0;
                                for (int i = 0; i < qtyBeforeClaim; ++i)
                            {
                                cardsToAdd = AddCards(scene, cardKind, Card_RandOffense(scene, cardKind, weightTable));
                                QtyRewarded += cardsToAdd.Count;
                                CardsRewarded.AddRange(cardsToAdd);
                            }
                            break;
                        case CardRewardInfos.RandomType.R_Support:
                                QtyRewarded = 0;
                                for (int i = 0; i < qtyBeforeClaim; ++i)
                            {
                                cardsToAdd = AddCards(scene, cardKind, Card_RandSupport(scene, cardKind, weightTable));
                                QtyRewarded += cardsToAdd.Count;
                                CardsRewarded.AddRange(cardsToAdd);
                            }
                            break;
                        case CardRewardInfos.RandomType.R_Enhanced:
                                QtyRewarded = 0;
                                for (int i = 0; i < qtyBeforeClaim; ++i)
                            {
                                cardsToAdd = AddCards(scene, cardKind, Card_RandEnhanced(scene, cardKind, weightTable));
                                QtyRewarded += cardsToAdd.Count;
                                CardsRewarded.AddRange(cardsToAdd);
                            }
                            break;
                        default:
                                QtyRewarded = 0;
                                for (int i = 0; i < qtyBeforeClaim; ++i)
                            {
                                cardsToAdd = AddCards(scene, cardKind, Card_Named(scene, cri.name));
                                QtyRewarded += cardsToAdd.Count;
                                CardsRewarded.AddRange(cardsToAdd);
                            }
                            break;
                    }
                    // Also tell CRM if it's a random reward
                    if (cri.type != CardRewardInfos.RandomType.R_NotRandom)
                    {
                        // Only random card rewards report their name to CRM. Named cards do not.
                        scene.CRM.ItemUsed(Name);
                    }
                }
                break;
                case RewardInfos.RewardCategory.Booster:
                case RewardInfos.RewardCategory.SkipCost:
                case RewardInfos.RewardCategory.InstantBuildCost:
                    {
                        var booster = (BoosterRewardInfos)Infos.Infos;
                        // BoosterRewardInfos is passed where SkipRewardInfos is expected, so the
                        // booster infos type derives from the skip infos type. Only this path
                        // forwards origin.
                        AddPendingBooster(booster, qtyBeforeClaim, playerProfile, Name, origin);
                    }
                    break;
                case RewardInfos.RewardCategory.Skip:
                    {
                        var booster = (SkipRewardInfos)Infos.Infos;
                        AddPendingBooster(booster, qtyBeforeClaim, playerProfile, Name);
                    }
                    break;
                case RewardInfos.RewardCategory.Statue:
                    {
                        // Add statue
                        scene.GetPlayer().GetComponent<StatuesManagerComponent>().AddStatue(((StatueRewardInfos)Infos.Infos).StatueName);

                        // Also tell CRM if its a named reward
                        scene.CRM.ItemUsed(Name);
                    }
                    break;
                case RewardInfos.RewardCategory.GateArchers:
                    {
                        // Get than set info
                        GateComponent gate = scene.EnumerateActiveComponents<GateComponent>().FirstOrDefault(x => x.GetComponent<BuildingComponent>().IsBuilt);
                        if (gate != null)
                        {
                            // Qty is a number of hours. For example, 2 becomes 2 × 60 × 60 = 7200
                            // seconds.
                            int timeInSeconds = Qty * 60 * 60; // Qty means hours, convert that in seconds
                            gate.GetComponent<GateComponent>().HireArchersFor(timeInSeconds);
                        }
                    }
                    break;
                case RewardInfos.RewardCategory.SkipHeroTimer:
                    {
                        // A scene with no hero podium leaves ground null, and the timer is not
                        // skipped.
                        HeroPodiumComponent podium = scene.EnumerateActiveComponents<HeroPodiumComponent>().FirstOrDefault();
                        TrainingGroundComponent ground = podium != null ? podium.GameObject.GetComponent<TrainingGroundComponent>() : null;
                        if(ground != null)
                        {
                            ground.SkipTimerFree();
                        }
                    }
                    break;
                case RewardInfos.RewardCategory.CapacityPercentage:
                    {
                        ResourceRewardInfos resourceInfos = Infos.Infos as ResourceRewardInfos;
                        ResourcesComponent.Resource resource = resources.GetResource(resourceInfos.type);
                        // The quantity is converted from a percentage here, without a player
                        // argument. QtyRewarded becomes whatever AddResources returns.
                        int qtyToAdd = GetRealQuantityToReward(scene);
                        QtyRewarded = resources.AddResources(resourceInfos.type, qtyToAdd, origin);
                    }
                    break;
                case RewardInfos.RewardCategory.Ring:
                    clan.AddRings(qtyBeforeClaim);
                    break;
                case RewardInfos.RewardCategory.Map:
                    clan.AddMapPieces(qtyBeforeClaim);
                    break;			
                case RewardInfos.RewardCategory.Crown:
                    vip.AddCrowns(qtyBeforeClaim);
                    break;
                case RewardInfos.RewardCategory.VIXP:
                    vip.GainVIXP(qtyBeforeClaim);
                    break;
                case RewardInfos.RewardCategory.Orb:
                    {
                        OrbRewardInfos orbInfos = Infos.Infos as OrbRewardInfos;
                        CurrencyAmount orbAmount = null;
                            // Orbs use the raw Qty, which GetInfos clamped to 0 or more, and not
                            // GetRealQuantityToReward.
                            orbAmount = new CurrencyAmount() { Currency = orbInfos.OrbName, Amount = Qty };

                        pets.AddOrbs(orbAmount, origin);
                    }
                    break;
                case RewardInfos.RewardCategory.VanguardDust:
                    vanguard.AddVanguardDust(Qty, origin);
                    break;
                case RewardInfos.RewardCategory.KingdomBoost:
                    {
                        KingdomBoostInfos kbInfos = Infos.Infos as KingdomBoostInfos;
						KingdomBoostComponent kingdomBoostComp = scene.GetGameplay().GetComponent<KingdomBoostComponent>();
                        if(kingdomBoostComp != null)
                            kingdomBoostComp.UpgradeBaseToKeepLevel(kbInfos.KeepLevel, false, (From==FromType.IAP));
                    }
                    break;
                case RewardInfos.RewardCategory.GemsPerDay:
                    {
                        GemsPerDayRewardInfos gemsPerDayInfos = Infos.Infos as GemsPerDayRewardInfos;
                        GemsPerDayComponent gemsPerDayComp = scene.GetPlayer().GetComponent<GemsPerDayComponent>();
                        if(gemsPerDayComp != null)
                             gemsPerDayComp.AddGemsPerDayItem(gemsPerDayInfos.numDays, gemsPerDayInfos.numGemsPerDay);
                    }
                    break;
                case RewardInfos.RewardCategory.Rune:
                    {
                        RuneComponent rg = scene.GetPlayer().GetComponent<RuneComponent>();
                        rg.GiveRune(Name, Qty, true, origin);
                    }
                    break;
                case RewardInfos.RewardCategory.Unlock:
                    {
                        TroopsTypeComponent tt = scene.GetGameplay().GetComponent<TroopsTypeComponent>();
                        UnlockRewardInfos infos = Infos.Infos as UnlockRewardInfos;
                        tt.ForceUnlock(infos.UnlockType, true);
                        break;
                    }
                case RewardInfos.RewardCategory.Token:
                    // Tokens are the one case that passes the player to GetRealQuantityToReward,
                    // and they use GetRealName instead of Name.
                    tokens.AddTokens(new CurrencyAmount() { Currency = GetRealName(), Amount = GetRealQuantityToReward(scene, player) }, null);
                    break;
                case RewardInfos.RewardCategory.VanguardChest:
                    VanguardChestsComponent chests = scene.GetPlayer().GetComponent<VanguardChestsComponent> ();
                    VanguardChestInfos vanguardChestInfos = Infos.Infos as VanguardChestInfos;
                    // UseSlot is negated when passed to AddVanguardChest.
                    chests.AddVanguardChest(vanguardChestInfos.Rarity, !vanguardChestInfos.UseSlot);
                    break;
                /* ResourceRewardInfos is grouped with default */
                default:
                {
                    // Generic Resource case 
                    ResourceRewardInfos ressource = (ResourceRewardInfos)Infos.Infos;
                    // Positive quantities are added. Zero or negative quantities go to the removal
                    // branch, with the amount made positive.
                    if (qtyBeforeClaim > 0)
                        QtyRewarded = resources.AddResources(ressource.type, qtyBeforeClaim, origin);
                    else
                    {
                        // The four-slot array is indexed by the resource type's integer value, and
                        // only that slot is non-zero.
                        int[] toRemove = new int[4];
                        toRemove[(int)ressource.type] = -qtyBeforeClaim;
                        if (resources.RemoveResources (toRemove)) 
                            QtyRewarded = qtyBeforeClaim;
                        else {
                            // When RemoveResources returns false, the reward records the whole
                            // current stock as removed and resets the resource using Qty. For
                            // example, removing 50 from a stock of 30 records -30.
                            QtyRewarded = -(int)resources.Resources [(int)ressource.type].Count;
                            resources.ResetRessource(ressource.type, Qty);
                        }
                    }
                }
                break;
            }
            #endregion
        }

        private void AddPendingBooster(SkipRewardInfos infos, int qty, PlayerProfileComponent profile, string CRM_Name, GameObject source = null)
        {
            // Throws when the profile has no BoosterComponent, after Give has already set Claimed.
            BoosterComponent boosterComp = profile.GetComponent<BoosterComponent>();
            if (boosterComp == null)
                throw new RewardException("BoosterComponent does not exist!");
            boosterComp.AddPendingBooster(infos, qty, CRM_Name, From, source);
        }

        private List<string> AddCards(Scene scene, CardManagerComponent.CardKind cardKind, List<string> cardsToAdd)
        {
            List<string> cardsAdded = new List<string>();
            // Normal cards go to the card deck, and all three vanguard kinds go to the vanguard
            // component. Any other kind adds nothing and returns an empty list.
            switch (cardKind)
            {
                case CardManagerComponent.CardKind.Normal:
                    CardDeckComponent ccc = scene.GetPlayer().GetComponent<CardDeckComponent>();
                    cardsAdded.AddRange(ccc.AddCards(cardsToAdd));
                    break;
                case CardManagerComponent.CardKind.VanguardAtk:
                case CardManagerComponent.CardKind.VanguardDef:
                case CardManagerComponent.CardKind.VanguardCard:
                    VanguardComponent ccv = scene.GetPlayer().GetComponent<VanguardComponent>();
                    cardsAdded.AddRange(ccv.AddCards(cardsToAdd, null));
                    break;
                default:
                    break;
            }
           

            return cardsAdded;
        }

        // Generates one random common card of the given kind
        private static List<string> Card_RandCommon(Scene scene, CardManagerComponent.CardKind cardKind, string weightTable)
        {
            // The & test means the card kind is treated as a set of flags: a spell matches when it
            // shares at least one flag with the requested kind and has common rarity. Each
            // Card_Rand helper asks GenerateCards for one card.
            System.Func<SpellComponent,bool> filter = spell => (cardKind & spell.CardKind) != 0 && spell.CardRarity == CardManagerComponent.CardRarity.Common;

            CardManagerComponent ccm = scene.GetGameplay().GetComponent<CardManagerComponent>();
            return ccm.GenerateCards(1, weightTable, filter);
        }

        // Generates one random rare card of the given kind
        private static List<string> Card_RandRare(Scene scene, CardManagerComponent.CardKind cardKind, string weightTable)
        {
            System.Func<SpellComponent,bool> filter = spell => (cardKind & spell.CardKind) != 0 && spell.CardRarity == CardManagerComponent.CardRarity.Rare;

            CardManagerComponent ccm = scene.GetGameplay().GetComponent<CardManagerComponent>();
            return ccm.GenerateCards(1, weightTable, filter);
        }

        // Generates one random legendary card of the given kind
        private static List<string> Card_RandLegendary(Scene scene, CardManagerComponent.CardKind cardKind, string weightTable)
        {
            System.Func<SpellComponent, bool> filter = spell => (cardKind & spell.CardKind) != 0 && spell.CardRarity == CardManagerComponent.CardRarity.Legendary;

            CardManagerComponent ccm = scene.GetGameplay().GetComponent<CardManagerComponent>();
            return ccm.GenerateCards(1, weightTable, filter);
        }

        // Generates one random card of the given kind, any rarity
        private static List<string> Card_Rand(Scene scene, CardManagerComponent.CardKind cardKind, string weightTable)
        {
            CardManagerComponent.CardRarity[] rarities = { CardManagerComponent.CardRarity.Common, CardManagerComponent.CardRarity.Rare, CardManagerComponent.CardRarity.Legendary };
            // This covers the three listed rarities only. Spells with any other rarity value are
            // excluded.
            System.Func<SpellComponent, bool> filter = spell => (cardKind & spell.CardKind) != 0 && rarities.Contains(spell.CardRarity);

            CardManagerComponent ccm = scene.GetGameplay().GetComponent<CardManagerComponent>();
            return ccm.GenerateCards(1, weightTable, filter);
        }

        // Generates one random offense card of the given kind
        private static List<string> Card_RandOffense(Scene scene, CardManagerComponent.CardKind cardKind, string weightTable)
        {
            System.Func<SpellComponent, bool> filter = spell => (cardKind & spell.CardKind) != 0 && spell.CardCategory == CardManagerComponent.CardCategory.Offense;

            CardManagerComponent ccm = scene.GetGameplay().GetComponent<CardManagerComponent>();
            return ccm.GenerateCards(1, weightTable, filter);
        }

        // Generates one random support card of the given kind
        private static List<string> Card_RandSupport(Scene scene, CardManagerComponent.CardKind cardKind, string weightTable)
        {
            System.Func<SpellComponent, bool> filter = spell => (cardKind & spell.CardKind) != 0 && spell.CardCategory == CardManagerComponent.CardCategory.Support;

            CardManagerComponent ccm = scene.GetGameplay().GetComponent<CardManagerComponent>();
            return ccm.GenerateCards(1, weightTable, filter);
        }

        // Generates one random enhanced card of the given kind
        private static List<string> Card_RandEnhanced(Scene scene, CardManagerComponent.CardKind cardKind, string weightTable)
        {
            // The enhanced pool filters on IsEnhanced only, not on rarity or category.
            System.Func<SpellComponent, bool> filter = spell => (cardKind & spell.CardKind) != 0 && spell.IsEnhanced;

            CardManagerComponent ccm = scene.GetGameplay().GetComponent<CardManagerComponent>();
            return ccm.GenerateCards(1, weightTable, filter);
        }

        // Returns a list holding the named card
        private static List<string> Card_Named(Scene scene, string name)
        {
            // Returns the name as given. Whether the card exists was already checked in GetInfos.
            return new List<string>() { name };
        }

        /// <summary>
        /// Says if the reward can be stored (in one inventories !at least!). Does not return true is already claimed. If needed, use claimed before calling this function.
        /// </summary>
        /// <param name="scene"> The scene</param>
        /// <param name="player"> The player that will recieve the reward, it will take the local one if not given</param>
        /// <returns>If can be stored or not</returns>
        public bool CanStore(Scene scene, GameObject player = null)
        {
            // The quantity is converted before the check, and player can be null here.
            return Infos.CanStore(GetRealQuantityToReward(scene), scene, player);
        }

        /// <summary>
        /// Says if the reward can be collected now (To know if you can also store him to send it (in case you cannot claim it) use canStore)
        /// This does not check if it's overflowing
        /// </summary>
        /// <param name="scene">This scene</param>
        /// <returns>If can be collected or not</returns>
        public bool CanCollect(Scene scene)
        {
            // Only resource, capacity-percentage, normal card and vanguard attack and defense
            // categories are checked against capacity. VanguardCard and every other category
            // always report true.
            RewardInfos.RewardCategory category = Infos.Category;
            if(category == RewardInfos.RewardCategory.Resource || category == RewardInfos.RewardCategory.CapacityPercentage)
            {
                ResourceRewardInfos resourceInfos = Infos.Infos as ResourceRewardInfos;
                ResourcesComponent resourcesComponent = scene.GetGameplay().GetComponent<ResourcesComponent>();
                ResourcesComponent.Resource resource = resourcesComponent.GetResource(resourceInfos.type);
                // For example, a count of 900, a capacity of 1000 and a converted quantity of 150
                // give 1050 > 1000, so the reward cannot be collected.
                return ((int)(resource.Count + GetRealQuantityToReward(scene)) <= resource.Capacity);
            }
            else if(category == RewardInfos.RewardCategory.Card)
            {
                CardDeckComponent cardDeckComp = (scene.GetPlayer() != null) ? scene.GetPlayer().GetComponent<CardDeckComponent>() : null;
                // Both the collection and the deck count toward the maximum. If there is no player
                // or no deck component, the result is false.
                return (cardDeckComp != null) && (cardDeckComp.CardCollection.Count + cardDeckComp.CardDeck.Count + GetRealQuantityToReward(scene) <= cardDeckComp.MaximumCardsInCollection);
            }
            else if(category == RewardInfos.RewardCategory.VanguardAtkCard)
            {
                VanguardComponent vanguardComp = (scene.GetPlayer() != null) ? scene.GetPlayer().GetComponent<VanguardComponent>() : null;
                return (vanguardComp != null) && (vanguardComp.AttackCards.Collection.Count + vanguardComp.AttackCards.Deck.Count + GetRealQuantityToReward(scene) <= vanguardComp.AttackCards.MaximumCardsInCollection);
            }
             else if(category == RewardInfos.RewardCategory.VanguardDefCard)
            {
                VanguardComponent vanguardComp = (scene.GetPlayer() != null) ? scene.GetPlayer().GetComponent<VanguardComponent>() : null;
                return (vanguardComp != null) && (vanguardComp.DefenseCards.Collection.Count + vanguardComp.DefenseCards.Deck.Count + GetRealQuantityToReward(scene) <= vanguardComp.DefenseCards.MaximumCardsInCollection);
            }
            return true;
        }

        /// <summary>
        /// Says if the reward can be claimed (returns false if it's already claimed, otherwise check if it's reward type is actually claimable)
        /// </summary>
        /// <param name="scene">The scene</param>
        /// <returns>If can be Claimed or not</returns>
        public bool CanClaim(Scene scene)
        {
			// Claimed is checked first, so a claimed reward is never passed to Infos.
			if (Claimed)
				return false;

			return Infos.CanClaim(scene);
        }

        /// <summary>
        /// Return the real name of the reward (Name is not suffisent from c++ ATM) (Ex : Crystals => Gem, ItemCard_RandomCommon => RandomCommon) 
        /// </summary>
        /// <returns>
        /// The real name
        /// </returns>
        public string GetRealName()
        {
            return Infos.GetRealName(Name);
        }

        public string GetFlashName()
        {
            return Infos.GetFlashName(Name);
        }

        /// <summary>
        /// Return the real quantity of the reward: Magic dust multiplied by the multiplier given in the Rewards.json mostly.
        /// </summary>
		/// <param name="scene">The scene</param>
		/// <param name="player">The player concerned by this reward (will take the local one if not given)</param>
        /// <returns>
        /// The real quantity
        /// </returns>
        public int GetRealQuantityToReward(Scene scene, GameObject player = null)
        {
            return Infos.GetRealQuantityToReward(Qty, scene, player);
        }

        /// <summary>
        /// Says if all the rewards can be collected now and if there are no cards overflowing
        /// </summary>
        /// <param name="rewards">The list of rewards</param>
        /// <param name="scene">This scene</param>
        /// <returns>If all the rewards can be collected or none are overflowing</returns>
        public static bool CanCollectAllRewards(IEnumerable<Reward> rewards, Scene scene)
        {
            // &= evaluates every reward's CanCollect, with no early exit. The combined card check
            // runs only if all of them passed.
            bool ret = true;
            foreach(Reward reward in rewards)
            {
                ret &= reward.CanCollect(scene);
            }
            if(ret)
                ret = CanCollectAllCards(rewards, scene);
            return ret;
        }


        /// <summary>
        /// Says if all the rewards can be collected now and if there are no cards overflowing
        /// </summary>
        /// <param name="rewards">The list of rewards</param>
        /// <param name="scene">This scene</param>
        /// <returns>If all the cards can be collected</returns>
        public static bool CanCollectAllCards(IEnumerable<Reward> rewards, Scene scene)
        {
            // The per-reward checks in CanCollect look at one reward at a time, while this sums
            // the quantities of all card rewards for each pool. Several rewards that each fit
            // alone can still overflow together.
            List<Reward> cardRewards = rewards.Where(x => x.Infos.IsCard).ToList();

            // When the total card quantity is zero or less, the check passes without looking at
            // any components.
            if(cardRewards.Sum(x => x.GetRealQuantityToReward(scene)) > 0)
            {
                CardDeckComponent cardDeckComp = (scene.GetPlayer() != null) ? scene.GetPlayer().GetComponent<CardDeckComponent>() : null;
                VanguardComponent vanguardComp = (scene.GetPlayer() != null) ? scene.GetPlayer().GetComponent<VanguardComponent>() : null;
                
                // All three pools must fit. Because each clause also requires its component to
                // exist, any positive card total fails when the player lacks either the deck or
                // the vanguard component.
                if (!((cardDeckComp != null) && (cardDeckComp.CardCollection.Count + cardDeckComp.CardDeck.Count + cardRewards.Where(x => x.Infos.Category == RewardInfos.RewardCategory.Card).Sum(x => x.GetRealQuantityToReward(scene)) <= cardDeckComp.MaximumCardsInCollection) &&
                    ((vanguardComp != null) && (vanguardComp.AttackCards.Collection.Count + vanguardComp.AttackCards.Deck.Count + cardRewards.Where(x => x.Infos.Category == RewardInfos.RewardCategory.VanguardAtkCard).Sum(x => x.GetRealQuantityToReward(scene)) <= vanguardComp.AttackCards.MaximumCardsInCollection)) &&
                    ((vanguardComp != null) && (vanguardComp.DefenseCards.Collection.Count + vanguardComp.DefenseCards.Deck.Count + cardRewards.Where(x => x.Infos.Category == RewardInfos.RewardCategory.VanguardDefCard).Sum(x => x.GetRealQuantityToReward(scene)) <= vanguardComp.DefenseCards.MaximumCardsInCollection))))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gives a list of all rewards that cannot be stored
        /// </summary>
        /// <param name="rewards">List of rewards</param>
        /// <param name="scene">This scene</param>
        /// <returns>A list a rewards that will overflow</returns>
        public static List<Reward> GetOverflowingRewards(IEnumerable<Reward> rewards, Scene scene)
        {
            List<Reward> overflown = new List<Reward>();
            // Collects each reward that fails its own CanCollect.
            overflown.AddRange(rewards.Where(x => !x.CanCollect(scene)));

            // If cards can store, no rewards
            if (!CanCollectAllCards(rewards, scene))
                overflown.AddRange(rewards.Where(x => x.Infos.IsCard).Except(overflown));

            return overflown;
        }
    }
}
