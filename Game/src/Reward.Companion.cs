/*
 * Turns a reward name and quantity into a list of concrete Reward objects that can be claimed
 * later. GetInfos first classifies the name into a category. Card categories resolve their random
 * draws right away, so each stored reward names a specific card. Capacity-percentage and orb
 * rewards get their final quantity and name. The JSON overload reads a gift payload, calls the
 * main overload, and stamps the gift type on each result. Every result is built through the
 * private constructor, which parses the name again into Infos.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    /// <summary>
    /// Reward Methods that gives you a list of rewards from what you want.
    /// </summary>
    public partial class Reward
    {
        /// <summary>
        /// Used to store multiple rewards from different sources.
        /// </summary>
        /// <param name="qty"></param>
        /// <param name="name"></param>
        /// <param name="message"></param>
        /// <param name="from"></param>
        /// <param name="scene"></param>
        /// <param name="player"></param>
        /// <returns></returns>
        public static IEnumerable<Reward> CreateRewards(int qty, string name, string message, FromType from, Scene scene, GameObject player=null)
        {
            // This runs before GetInfos and before any card generation, because both can draw
            // random results from the scene: GetInfos draws for random orb names, and the
            // Card_Rand helpers draw cards.
            scene.Synchronization.EnsureDeterministic();
            List<Reward> ret = new List<Reward>();

            // GetInfos throws RewardException for empty names, unknown resources, unknown cards or
            // tokens, and a GemsPerDay quantity other than 1. It can also return null, for example
            // when no CardManagerComponent exists or a VanguardChest rarity is not recognised.
            RewardInfos infos = GetInfos(scene, name, qty);
            switch (infos.Category)
            {
                case RewardInfos.RewardCategory.VanguardCard:
                case RewardInfos.RewardCategory.Card:
                case RewardInfos.RewardCategory.VanguardAtkCard:
                case RewardInfos.RewardCategory.VanguardDefCard:
                {
                    // Collects one card name per draw, so after the switch the list holds qty
                    // entries or more, depending on what GenerateCards returns.
                    List<string> cards = new List<string>();
                    CardManagerComponent.CardKind cardKind = CardManagerComponent.CardKind.Normal;
                    switch (infos.Category)
                    {
                        case RewardInfos.RewardCategory.Card:
                            cardKind = CardManagerComponent.CardKind.Normal;
                            break;
                        case RewardInfos.RewardCategory.VanguardAtkCard:
                            cardKind = CardManagerComponent.CardKind.VanguardAtk;
                            break;
                        case RewardInfos.RewardCategory.VanguardDefCard:
                            cardKind = CardManagerComponent.CardKind.VanguardDef;
                            break;
                        case RewardInfos.RewardCategory.VanguardCard:
                            cardKind = CardManagerComponent.CardKind.VanguardCard;
                            break;
                        default:
                            break;
                    }

                    // Only IAP rewards use the "IAP" weight table. Every other source draws with
                    // "Default".
                    string weightTable = "Default";
                    if(from == FromType.IAP)
                        weightTable = "IAP";
                    // The card branch of GetInfos always attaches a CardRewardInfos, so this cast
                    // holds for all four card categories. Its type says which pool to draw from.
                    CardRewardInfos navi = (CardRewardInfos)infos.Infos;
                    switch (navi.type)
                    {
                        case CardRewardInfos.RandomType.R_Common:
                            for (int i = 0; i < qty; ++i)
                                cards.AddRange(Card_RandCommon(scene, cardKind, weightTable));
                            break;
                        case CardRewardInfos.RandomType.R_All:
                            for (int i = 0; i < qty; ++i)
                                cards.AddRange(Card_Rand(scene, cardKind, weightTable));
                            break;
                        case CardRewardInfos.RandomType.R_Rare:
                            for (int i = 0; i < qty; ++i)
                                cards.AddRange(Card_RandRare(scene, cardKind, weightTable));
                            break;
                        case CardRewardInfos.RandomType.R_Legendary:
                            for (int i = 0; i < qty; ++i)
                                cards.AddRange(Card_RandLegendary(scene, cardKind, weightTable));
                            break;
                        case CardRewardInfos.RandomType.R_Offense:
                            for (int i = 0; i < qty; ++i)
                                cards.AddRange(Card_RandOffense(scene, cardKind, weightTable));
                            break;
                        case CardRewardInfos.RandomType.R_Support:
                            for (int i = 0; i < qty; ++i)
                                cards.AddRange(Card_RandSupport(scene, cardKind, weightTable));
                            break;
                        case CardRewardInfos.RandomType.R_Enhanced:
                            for (int i = 0; i < qty; ++i)
                                cards.AddRange(Card_RandEnhanced(scene, cardKind, weightTable));
                            break;
                        default:
                            // Any type not listed, in practice R_NotRandom, repeats the named card
                            // qty times, so a named reward of 3 becomes three identical entries
                            // that are grouped again below.
                            for (int i = 0; i < qty; ++i)
                                cards.AddRange(Card_Named(scene, navi.name));
                            break;
                    }
                    
                    // Create reward for each type of cards with the good quantity
                    CardManagerComponent ccm = scene.GetGameplay().GetComponent<CardManagerComponent>();
                    // Identical names are merged and sorted by name. For example, draws [B, A, B]
                    // give Reward(1, "Card_A") and Reward(2, "Card_B"), in that order.
                    foreach (var card in cards.GroupBy(x => x).OrderBy(x => x.Key))
                    {
                        string pref = "";

                        // The prefix comes from the drawn card's own infos, not from the requested
                        // category. A VanguardCard request therefore yields VanguardAtkCard_ or
                        // VanguardDefCard_ rewards.
                        CardManagerComponent.CardInfos infos_c =  ccm.GetCardInfos(card.Key);
                        if (infos_c.VanguardCard)
                        {
                            if (infos_c.DefensiveCard)
                            {
                                pref = "VanguardDefCard_";
                            }
                            else
                            { 
                                pref = "VanguardAtkCard_";
                            }
                        }
                        else
                        {
                            pref = "Card_"; 
                        }
                                            
                        
                        // The constructor parses "prefix_cardName" through GetInfos again, as a
                        // named card. This throws if the card manager does not know the card.
                        ret.Add(new Reward(card.Count(), pref + card.Key, message, from, scene));
                    }
                }
                break;
                case RewardInfos.RewardCategory.CapacityPercentage:
                {
                    ResourceRewardInfos resourceInfos = infos.Infos as ResourceRewardInfos;
                    // The converted amount is stored as the new reward's quantity, and the bare
                    // resource type is used as its name. The new reward then parses as a plain
                    // Resource, so the percentage is not applied a second time.
                    int qtyToAdd = infos.GetRealQuantityToReward(qty, scene, player);
                    ret.Add(new Reward(qtyToAdd, resourceInfos.type.ToString(), message, from, scene));
                }
                break;
                case RewardInfos.RewardCategory.Orb:
                {
                    OrbRewardInfos orbInfos = infos.Infos as OrbRewardInfos;
                	// The name records the orb that GetInfos picked, plus "_R" when it was random.
                	// When the constructor re-parses the name, it sees the trailing R and keeps
                	// wasRandom set without drawing another orb.
                	ret.Add(new Reward(infos.GetRealQuantityToReward(qty, scene, player), "Orb_" + orbInfos.OrbName + (orbInfos.WasRandom ? "_R" : ""), message, from, scene));
                }
                break;
                case RewardInfos.RewardCategory.Rune:
                {
                    RuneRewardInfos runeInfos = infos.Infos as RuneRewardInfos;
                    // The quantity is used unchanged, and the name is the one that RuneRewardInfos
                    // was built with.
                    ret.Add(new Reward(qty, runeInfos.RuneName, message, from, scene));
                }
                break;
                default:
                    // Every other category keeps its original name and receives the quantity after
                    // GetRealQuantityToReward has adjusted it.
                    ret.Add(new Reward(infos.GetRealQuantityToReward(qty, scene, player), name, message, from, scene));
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Used to store multiple rewards from different sources.
        /// </summary>
        /// <param name="giftJson"></param>
        /// <param name="scene"></param>
        /// <param name="from"></param>
        /// <returns></returns>
        public static IEnumerable<Reward> CreateRewards(JsonValue giftJson, Scene scene, FromType? from = null)
        {
            // qty and name are only meaningful if both mandatory lookups below succeed. Otherwise
            // the method throws before using them.
            int qty = 0;
            string name, message = "";
            FromType fromType = FromType.CCGift;
            string ccGiftType = "";

            // first parse mandatory fields
            if (!giftJson.TryGetValue(out name, "name") ||
                !giftJson.TryGetValue(out qty, "value"))
            {
                throw new RewardException("invalid name or value!");
            }

            // now optional fields
            giftJson.TryGetValue(out message, "message");

            string fromStr;
            if (giftJson.TryGetValue(out fromStr, "from"))
            {
                // TryParse ignores case. On a string it cannot parse, it overwrites fromType with
                // the enum default, which is Loot, not CCGift.
                Enum.TryParse(fromStr, true, out fromType);
            }

            giftJson.TryGetValue(out ccGiftType, "ccGiftType");

            // An explicit from argument takes priority over the "from" value in the JSON.
            var rewards = CreateRewards(qty, name, message, from.HasValue ? from.Value : fromType, scene);
            // Every reward produced from this one gift gets the same ccGiftType, including each
            // separate card reward produced by grouping.
            rewards.ForEach(x => x.CcGiftType = ccGiftType);

            return rewards;
        }
    }
}
