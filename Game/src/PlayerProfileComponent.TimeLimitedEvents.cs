/*
 * Builds the data that the menus use to show time-limited events (trials, dragon and portal
 * events, guild raids), and runs the actions started from those menus: marking an event seen,
 * starting its mission, reading its timer and visiting another player. GetTimeLimitedEventInfo is
 * the core builder. It takes the base dictionary from the hub-event overload and adds
 * requirements, progress bars, milestone rewards and price, using the player's entry in ActiveTles
 * for per-player state. The Native* entry points gate on maintenance and then call it or the timer
 * helpers. Starting a mission goes through a fade and then the StartTleMission RPC, which must get
 * its Command accepted before local state changes.
 */
using Ixtarex.Engine;
using Game.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Sequences;
using Game.Components.Utils;

namespace Game
{
    partial class PlayerProfileComponent : PropertyTableComponent
    {
        /// <summary>
        /// Returns null when tle is null or the base overload returns null. status can be null, for
        /// example for upcoming events listed by NativeGetAllTimeLimitedEvents. In that case no
        /// progress, price or completion keys are written, and only DRAGON milestones are still
        /// listed, none of them reached, because eventProgression stays 0.
        /// </summary>
        private Dictionary<string, object> GetTimeLimitedEventInfo(TrialOfChampionsEvent tle)
        {
            if (tle == null)
            {
                return null;
            }
            // Per-player progress record for this event, looked up by id. It is read by the
            // progress switch, the milestone flags and the price block below.
            var status = ActiveTles.FirstOrDefault(x => x.EventId == tle.Id);

            // The cast selects the HubTimeLimitedEvent overload, which supplies the shared keys
            // (such as "id", read back by NativeGetAllTimeLimitedEvents). Without the cast this
            // method would call itself.
            var infos = GetTimeLimitedEventInfo((HubTimeLimitedEvent)tle);
            if (infos == null)
            {
                return null;
            }

            infos["isChallengeTLE"] = tle.TrialType == TrialOfChampionsEvent.TrialTypes.Challenges;
            var canStart = tle.HasRequirements;

            infos["infoCharacter"] = tle.DescriptionIcon;
            infos["eventImage"] = tle.Banner;

            infos["replayable"] = tle.IsReplayable;

            // The guild requirement takes precedence: a guild event seen by a player without a
            // guild always gets canStart false and the fixed three-entry guild panel, even if the
            // event's other requirements are met.
            if (tle.IsGuildTLE && !GetComponent<ClanComponent>().HasGuild())
            {
                canStart = false;
                infos["title"] = tle.GuildRequirementTitle;
                infos["requirements"] = new
                {
                    bgBase = new List<object>(3)
                    {
                        new
                        {
                            bg = "Menus/textures/SD/icon_Guild_square.png",
                            message = LocalizationManager.FormatString("menu.Perk01Description"),
                        },
                        new
                        {
                            bg = "Menus/textures/SD/Rings_square.png",
                            message = tle.GuildRequirementRingsText,
                        },
                        new
                        {
                            bg = "Menus/textures/SD/lootChest_final.png",
                            message = LocalizationManager.FormatString("menu.GuildWinTxt"),
                        },

                    }
                };
            }
            else if (!canStart)
            {
                string tleTitle;
                string frame;
                string message;
                string cardId;
                // The requirement panel and title are set only when GetRequirementInfo returns
                // true. Otherwise canStart is still false, but no "requirements" or "title" keys
                // are added.
                if (tle.GetRequirementInfo(out tleTitle, out frame, out message, out cardId))
                {
                    var requirements = new List<object>(3)
                    {
                        new
                        {
                            bg = frame,
                            message = message,
                        },
                        new
                        {
                            bg = tle.Icon,
                            message = tle.Type == "DRAGON" ? LocalizationManager.FormatString("menu.DragonItemDesc") : LocalizationManager.FormatString("menu.TrialOfChampionsItemDesc"),
                        },
                        new
                        {
                            bg = "Menus/textures/SD/lootChest_final.png",
                            message = LocalizationManager.FormatString("menu.RewardLockedDesc"),
                        },

                    };

                    // When the requirement names a card, the first panel entry (the frame/message
                    // pair) is swapped for a full card description. This needs a player, a
                    // CardManagerComponent and a CardDeckComponent; if any is missing, the frame
                    // entry stays.
                    if (cardId != null)
                    {
                        var player = Scene.GetPlayer();
                        if (player != null)
                        {
                            var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
                            var deck = player != null ? player.GetComponent<CardDeckComponent>() : null;
                            if (cardManager != null && deck != null)
                            {
                                var cardInfo = cardManager.GetCardInfos(cardId);
                                // Card stats are refreshed for the level the deck reports for a
                                // null card id before the spell infos are read, so that the
                                // description matches that level.
                                cardInfo.UpdateInfosForLevel(Scene, deck.GetCardLevel(null));
                                requirements[0] = new
                                {
                                    image = cardInfo.CardSpellInfos.CardImage,
                                    icon = cardInfo.CardSpellInfos.CardIcon,
                                    type = message,
                                    id = cardId,
                                    name = cardInfo.CardSpellInfos.CardNameStr,
                                    description = cardInfo.CardSpellInfos.GetDescription(),
                                    cardCategory = (int)cardInfo.CardSpellInfos.CardCategory,
                                    cardRarity = (int)cardInfo.CardSpellInfos.CardRarity,
                                };
                            }
                        }
                    }

                    infos["requirements"] = new { bgBase = requirements };
                    infos["title"] = tleTitle;
                }
            }
            infos["canStart"] = canStart;

            var milestones = new List<int>();
            var eventProgression = 0;

            // Kept as a float so that the PORTAL ratios below use float division. For example,
            // Progression 2 with 4 tiers gives 0.5 rather than 0.
            var milestonesCount = (float)tle.Tiers.Count;

            switch (tle.Type)
            {
                // In a portal, progress counts tiers cleared. Milestones are 1..Tiers.Count, and a
                // milestone is reached once Progression is at least its number.
                case "PORTAL":
                    {
                        if (status != null)
                        {
                            eventProgression = status.Progression;
                            infos["previousProgress"] = status.PreviousProgressionShown / milestonesCount;
                            infos["progress"] = eventProgression / milestonesCount;
                            infos["progressUnit"] = "menu.PortalTLEProgressUnit";
                            // Milestones here are tier indices, not ProgressionValues. The reward
                            // lookup further down matches tiers by ProgressionValue, so a
                            // milestone only shows rewards when some tier's ProgressionValue
                            // equals that index.
                            milestones = Enumerable.Range(1, tle.Tiers.Count).ToList();
                        }
                    }
                    break;
                // In a dragon event, progress is damage dealt. The event's CompletionThreshold is
                // taken as full health, and the stored "dragonHealth" string (parsed invariantly)
                // as current health. The difference is compared against the cumulative tier
                // ProgressionValues.
                case "DRAGON":
                    {
                        if (status != null)
                        {
                            var lastDragonProgress = status.CompletionThreshold;
                            // With no stored health, newProgress equals the threshold, so
                            // eventProgression is 0.
                            float newProgress = lastDragonProgress;
                            string storedDragonHealth;
                            if (status.Data.TryGetValue("dragonHealth", out storedDragonHealth))
                            {
                                newProgress = Convert.ToSingle(storedDragonHealth, System.Globalization.CultureInfo.InvariantCulture);
                            }

                            eventProgression = (int)(lastDragonProgress - newProgress);

                            // The bar holds whole tiers plus the fraction of the current tier.
                            // Example: tiers at 100/300/600, threshold 600, health 400,
                            // Progression 1. That gives damage 200, base 1/3, tierDamage
                            // 200-100=100, tierHp 300-100=200, so 1/3 + 100/200/3 = 0.5.
                            var progress = (float)status.Progression / tle.Tiers.Count;
                            // The fraction is skipped once every tier is passed, because
                            // Tiers[Progression] would then be out of range. The bar then stays at
                            // Progression/count, which is 1 when all tiers are done.
                            if (status.Progression < tle.Tiers.Count)
                            {
                                // The tier's lower bound is the previous tier's cumulative value,
                                // or 0 for the first tier.
                                float prevProgression = status.Progression > 0 ? tle.Tiers[status.Progression - 1].ProgressionValue : 0;
                                // eventProgression is an int and prevProgression a float, so this
                                // is float math and the division below is not truncated.
                                var tierDamage = (eventProgression - prevProgression);
                                var tierHp = tle.Tiers[status.Progression].ProgressionValue - prevProgression;
                                progress += tierDamage / tierHp / tle.Tiers.Count;
                            }
                            infos["progress"] = progress;

                            // Same formula for the "previous" bar, with the tier index taken from
                            // PreviousProgressionShown but the damage still taken from the current
                            // eventProgression. The two bars therefore differ only in the tier
                            // base and the tier range used.
                            progress = (float)status.PreviousProgressionShown / tle.Tiers.Count;
                            if (status.PreviousProgressionShown < tle.Tiers.Count)
                            {
                                float lastProgression = status.PreviousProgressionShown > 0 ? tle.Tiers[status.PreviousProgressionShown - 1].ProgressionValue : 0;
                                var tierDamage = (eventProgression - lastProgression);
                                var tierHp = tle.Tiers[status.PreviousProgressionShown].ProgressionValue - lastProgression;
                                progress += tierDamage / tierHp / tle.Tiers.Count;
                            }
                            infos["previousProgress"] = progress;
                            infos["progressUnit"] = "menu.DragonTLEProgressUnit";
                        }

                        // Set even when status is null, so dragon milestones are always listed as
                        // the cumulative damage thresholds of the tiers.
                        milestones = tle.Tiers.Select(x => x.ProgressionValue).ToList();
                    }
                    break;
                // For any other type the milestone list stays empty and no progress keys are
                // written.
                default:
                    break;
            }

            var milestonesObj = new List<object>();

            // One entry per milestone. "reached" compares eventProgression against the milestone,
            // which is a tier index for PORTAL and a damage threshold for DRAGON.
            foreach (var milestone in milestones)
            {
                var milestoneInfo = new
                {
                    currStar = milestone.ToString(),
                    reached = eventProgression >= milestone,
                    rewards = new List<object>(),
                    countedRewards = new List<object>(),
                };

                // Rewards come from the first tier whose ProgressionValue equals this milestone.
                // With no match, the entry is listed with empty rewards.
                var tier = tle.Tiers.FirstOrDefault(x => x.ProgressionValue == milestone);

                if (tier != null)
                {
                    // Card-like rewards are summed per kind and shown as one entry each after the
                    // loop, so the menu gets "Card x5" rather than one line per reward item.
                    var cardRandomCount = 0;
                    var legendRandomCount = 0;
                    var enhancedRandomCount = 0;
                    var attackCardCount = 0;
                    var defenseCardCount = 0;
                    var randomCardCount = 0;
                    foreach (var tierReward in tier.Rewards)
                    {
                        // Every count below uses GetRealQuantityToReward rather than the raw
                        // quantity, so the totals match what the player would actually receive.
                        var rewardInfos = Reward.GetInfos(Scene, tierReward.Item, tierReward.Quantity);
                        if (rewardInfos.Category == RewardInfos.RewardCategory.Card)
                        {
                            var cardReward = (CardRewardInfos)rewardInfos.Infos;

                            switch (cardReward.type)
                            {
                                case CardRewardInfos.RandomType.R_All:
                                case CardRewardInfos.RandomType.R_Common:
                                case CardRewardInfos.RandomType.R_Rare:
                                case CardRewardInfos.RandomType.R_Offense:
                                case CardRewardInfos.RandomType.R_Support:
                                    {
                                        cardRandomCount += rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene);
                                    }
                                    break;
                                case CardRewardInfos.RandomType.R_Legendary:
                                    {
                                        legendRandomCount += rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene);
                                    }
                                    break;
                                case CardRewardInfos.RandomType.R_Enhanced:
                                    {
                                        enhancedRandomCount += rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene);
                                    }
                                    break;
                                // A named card, not a random pool: it is looked up by name and
                                // counted with the ultimate pool if its category is Ultimate,
                                // otherwise with ordinary cards.
                                default:
                                    {
                                        var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
                                        var cardInfos = cardManager.GetCardInfos(cardReward.name);
                                        if (cardInfos.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate)
                                        {
                                            legendRandomCount += rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene);
                                        }
                                        else
                                        {
                                            cardRandomCount += rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene);
                                        }
                                    }
                                    break;
                            }
                        }
                        else if (rewardInfos.Category == RewardInfos.RewardCategory.VanguardAtkCard)
                        {
                            attackCardCount += rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene);
                        }
                        else if (rewardInfos.Category == RewardInfos.RewardCategory.VanguardDefCard)
                        {
                            defenseCardCount += rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene);
                        }
                        else if (rewardInfos.Category == RewardInfos.RewardCategory.VanguardCard)
                        {
                            randomCardCount += rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene);
                        }
                        else
                        {
                            switch (rewardInfos.Category)
                            {
                                // For this category, the quantity is treated as hours and
                                // multiplied by 3600 into seconds before formatting. For example,
                                // 2 becomes 7200 s.
                                case RewardInfos.RewardCategory.GateArchers:
                                    {
                                        milestoneInfo.rewards.Add(new
                                        {
                                            type = rewardInfos.Category.ToString(),
                                            value = DateTimeUtil.FormatTime(Time.FromSeconds(tierReward.Quantity * 3600)),
                                        });
                                    }
                                    break;
                                default:
                                    {
                                        // Other rewards are listed only if CanStore accepts the
                                        // real quantity, so items the player can't hold are left
                                        // out of the preview.
                                        if (rewardInfos.CanStore(rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene), Scene))
                                        {
                                            milestoneInfo.rewards.Add(new
                                            {
                                                type = rewardInfos.GetFlashName(tierReward.Item),
                                                value = rewardInfos.GetRealQuantityToReward(tierReward.Quantity, Scene),
                                            });
                                        }
                                    }
                                    break;
                            }
                        }
                    }

                    // The aggregated entries are appended after the individual ones, in a fixed
                    // order: Card, UltimateCard, EnhancedCard, then the three vanguard kinds. Zero
                    // counts are omitted.
                    if (cardRandomCount > 0)
                    {
                        milestoneInfo.rewards.Add(new
                        {
                            type = "Card",
                            value = cardRandomCount,
                        });
                    }
                    if (legendRandomCount > 0)
                    {
                        milestoneInfo.rewards.Add(new
                        {
                            type = "UltimateCard",
                            value = legendRandomCount,
                        });
                    }
                    if (enhancedRandomCount > 0)
                    {
                        milestoneInfo.rewards.Add(new
                        {
                            type = "EnhancedCard",
                            value = enhancedRandomCount,
                        });
                    }
                    if (attackCardCount > 0)
                    {
                        milestoneInfo.rewards.Add(new
                        {
                            type = "vanguardatkcard",
                            value = attackCardCount,
                        });
                    }
                    if (defenseCardCount > 0)
                    {
                        milestoneInfo.rewards.Add(new
                        {
                            type = "vanguarddefcard",
                            value = defenseCardCount,
                        });
                    }
                    if (randomCardCount > 0)
                    {
                        milestoneInfo.rewards.Add(new
                        {
                            type = "vanguardcard",
                            value = randomCardCount,
                        });
                    }
                }

                milestonesObj.Add(milestoneInfo);
            }

            infos["milestones"] = milestonesObj;

            if (status != null)
            {
                // Completed events show the completion text instead of a price.
                if (status.IsCompleted)
                {
                    infos["completeMessage"] = tle.CompletionText;
                }
                else
                {
                    var attackCost = GetTLEAttackCost(status);
                    // Only the first cost entry is shown. With no cost, a placeholder with an
                    // empty currency, amount 0 and red set is returned, so the menu still gets a
                    // "price" object.
                    if (attackCost.Count > 0)
                    {
                        infos["price"] = currencyManager.CurrencyToFlashButton(attackCost[0], GameObject);
                    }
                    else
                    {
                        infos["price"] = new { currency = "", amount = 0, red = true };
                    }
                }
                // Runs last, after previousProgress has already been computed from
                // PreviousProgressionShown, so the values built here reflect the status as it was
                // before this call.
                SetPreviousProgressionOfTLE(status.EventId);
            }

            return infos;
        }

        /// <summary>
        /// Adds at most one summary entry for the given trial type, taken from the first valid
        /// event of that type in the order given.
        /// </summary>
        private void AppendBasicTleStatus(List<object> lst, IEnumerable<TrialOfChampionsEvent> validTLEs,
            TrialOfChampionsEvent.TrialTypes trialType)
        {
            var tle = validTLEs.FirstOrDefault(x => x.TrialType == trialType);
            if (tle != null)
            {
                lst.Add(new { tleType = trialType.ToString(), tleId = tle.Id, tleTitle = tle.Title, });
            }
        }

        /// <summary>
        /// Returns an empty list under TLEHUB maintenance or while the TLE world-map feature is
        /// locked. Otherwise it returns one summary per trial type that has an active event.
        /// </summary>
        public List<object> NativeGetWorldMapTLEs()
        {
            var retVal = new List<object>();

            if (MaintenanceEvent.IsInMaintenance(Scene, MaintenanceEvent.Maintenancable.TLEHUB))
                return retVal;
            
            // A lazy LINQ query, so ActiveTles and GetEvent are evaluated again for each trial
            // type in the loop below. Statuses whose event no longer resolves are dropped.
            var validTLEs = ActiveTles
                .Select(x => x.GetEvent(Scene))
                .Where(x => x != null);

            if (UnlockedFeatures.HasFlag(WorldMapFeatures.TLE))
            {
                foreach (var trialType in Enum.GetValues(typeof(TrialOfChampionsEvent.TrialTypes)).Cast<TrialOfChampionsEvent.TrialTypes>())
                {
                    AppendBasicTleStatus(retVal, validTLEs, trialType);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the detail dictionary for one active event, or null under maintenance, when the
        /// id is not in ActiveTles, or when its event no longer resolves.
        /// </summary>
        public object NativeGetTimeLimitedEvents(string id)
        {
            if (MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.TLEHUB))
                return null;

            var itemStatus = ActiveTles.FirstOrDefault(x => x.EventId == id);
            if (itemStatus != null)
            {
                // Opening the detail view counts as seeing the event. The seen flag and the
                // tracking preview id are set before the info is built.
                SetTleSeen(id);
                if (GetComponent<GameTrackingManagerComponent>() != null)
                {
                    GetComponent<GameTrackingManagerComponent>().SetPreviewTleId(id);
                }
                return GetTimeLimitedEventInfo(itemStatus.GetEvent(Scene));
            }
            return null;
        }

        /// <summary>
        /// The list is built in a fixed order: active events first, then upcoming trials, then, for
        /// players in a guild, in-progress and upcoming guild raids. Each upcoming entry is skipped
        /// if its id is already present.
        /// </summary>
        public List<object> NativeGetAllTimeLimitedEvents()
        {
            var retVal = new List<object>();

            if (MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.TLEHUB))
                return retVal;

            foreach (var status in ActiveTles)
            {
                var tle = status.GetEvent(Scene);
                // Statuses whose event no longer resolves are skipped rather than added as null
                // entries.
                if (tle == null)
                {
                    continue;
                }

                var currTleInfo = GetTimeLimitedEventInfo(tle);
                retVal.Add(currTleInfo);
            }
            // Only events that start after the commander's current time are listed here, which
            // leaves out finished ones.
            foreach (var tle in Scene.TimeLimitedEvents.GetFutureAndFinishedEvents<TrialOfChampionsEvent>().Where(x => x.StartDate > Scene.Commander.TimeStamp))
            {
                var tleInfo = GetTimeLimitedEventInfo(tle);
                // Duplicates are found by the "id" key of the dictionaries already in the list, so
                // every earlier entry has to be a dictionary with that key.
                if (retVal.Any(x => (string)((Dictionary<string, object>)x)["id"] == tle.Id))
                {
                    continue;
                }
                retVal.Add(tleInfo);
            }

            var clan = GetComponent<ClanComponent>();
            // Raids are listed only for players in a guild and only when guild raids are not in
            // maintenance.
            if (clan != null && clan.HasGuild() && !MaintenanceEvent.IsInMaintenance(Scene, MaintenanceEvent.Maintenancable.GuildRaid))
            {
                var inProgressRaids = Scene.TimeLimitedEvents.GetInProgressEvents<ForgottenCityEvent>();
                if (inProgressRaids != null)
                {
                    foreach (var raid in inProgressRaids)
                    {
                        var raidInfo = GetTimeLimitedEventInfo(raid);
                        retVal.Add(raidInfo);
                    }
                    foreach (var raid in Scene.TimeLimitedEvents.GetFutureAndFinishedEvents<ForgottenCityEvent>().Where(x => x.StartDate > Scene.Commander.TimeStamp))
                    {
                        var raidInfo = GetTimeLimitedEventInfo(raid);
                        if (retVal.Any(x => (string)((Dictionary<string, object>)x)["id"] == raid.Id))
                        {
                            continue;
                        }
                        retVal.Add(raidInfo);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the remaining time formatted through DateTimeUtil, or an empty string for null.
        /// Once the time has run out it also tells the HUD with TLE_TIMER_OVER on each call, and
        /// still returns the formatted zero or negative value.
        /// </summary>
        private string GetTLETimer(HubTimeLimitedEvent tle)
        {
            if (tle != null && tle.TimeLeft.TotalSeconds <= 0)
            {
                hud.DispatchEvent("TLE_TIMER_OVER", new { eventId = tle.Id });
            }
            return tle != null ? DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(tle.TimeLeft.TotalSeconds, System.Globalization.CultureInfo.InvariantCulture))) : "";
        }

        /// <summary>
        /// Same behaviour as the hub-event overload, for guild seasons.
        /// </summary>
        private string GetTLETimer(GuildSeason tle)
        {
            if (tle != null && tle.TimeLeft.TotalSeconds <= 0)
            {
                hud.DispatchEvent("TLE_TIMER_OVER", new { eventId = tle.Id });
            }
            return tle != null ? DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(tle.TimeLeft.TotalSeconds, System.Globalization.CultureInfo.InvariantCulture))) : "";
        }
        
        /// <summary>
        /// When the player's guild is running this very raid and the raid data is valid, the
        /// countdown uses the raid's own end date instead of the event's remaining time.
        /// </summary>
        private string GetTLETimer(ForgottenCityEvent tle)
        {
            if (tle == null)
            {
                return "";
            }

            var raidComp = Scene.GetGameplay().GetComponent<RaidDataComponent>();
            var guildComp = GetComponent<ClanComponent>();
            // True only if the guild component exists, the guild has an active raid, and that
            // raid's event id matches this event.
            var raidInProgress = guildComp != null && guildComp.ClanRaidManager.HasActiveRaid && tle.Id == guildComp.ClanRaidManager.ActiveRaid.EventId;

            if (raidComp != null && raidComp.IsValid && raidInProgress)
            {
                var tleTime = raidComp.EndDate - Scene.Commander.TimeStamp;
                // Once the running raid's time is over, an empty string is returned.
                // TLE_TIMER_OVER is dispatched only if the event's own time has also run out.
                if (tleTime.TotalSeconds > 0)
                {
                    var result = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(tleTime.TotalSeconds, System.Globalization.CultureInfo.InvariantCulture)));
                    return result;
                }
                else if (tle != null && tle.TimeLeft.TotalSeconds <= 0)
                {
                    hud.DispatchEvent("TLE_TIMER_OVER", new { eventId = tle.Id });
                }
            }
            else
            {
                // With no running raid for this event, the event's remaining time is shown, with
                // no expiry dispatch.
                var result = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(tle.TimeLeft.TotalSeconds, System.Globalization.CultureInfo.InvariantCulture)));
                return result;
            }
            return "";
        }

        /// <summary>
        /// Resolves the id against each event kind in a fixed order (trial, raid, guild season) and
        /// uses the first match. Returns an empty string when nothing matches.
        /// </summary>
        public string NativeGetTLETimer(string id)
        {
            var trialEvent = Scene.TimeLimitedEvents.GetEventById<TrialOfChampionsEvent>(id);
            if (trialEvent != null)
            {
                return GetTLETimer(trialEvent);
            }
            var forgottenCityEvent = Scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(id);
            if (forgottenCityEvent != null)
            {
                return GetTLETimer(forgottenCityEvent);
            }
            var guildSeason = Scene.TimeLimitedEvents.GetEventById<GuildSeason>(id);
            if (guildSeason != null)
            {
                return GetTLETimer(guildSeason);
            }
            return "";
        }

        /// <summary>
        /// Checks everything locally, then fades the screen and calls the StartTleMission RPC, or
        /// calls it at once when there is no fader. Returns true as soon as the start is scheduled;
        /// the RPC's own result is not passed back.
        /// </summary>
        public bool NativeStartTleMission(string tleId, bool scouting)
        {
            if (singlePlayerMaps == null || !CanStartTle(tleId))
                return false;

            // The active list is refreshed before the lookup so that the status found below
            // reflects the current events.
            InitActiveTLEList();
            var status = ActiveTles.FirstOrDefault(x => x.EventId == tleId);

            var tle = status != null ? status.GetEvent(Scene) : null;
            // Challenge trials don't need troops; every other trial type must pass HasTroopsCheck
            // for the chosen mode.
            if (tle == null ||
                    (tle.TrialType != TrialOfChampionsEvent.TrialTypes.Challenges &&
                     !HasTroopsCheck(scouting, true)))
                return false;

            var faderManager = Scene.GetGlobalComponent<FaderManagerComponent>();

            if (faderManager != null)
            {
                faderManager.FadeOutWithAction(() =>
                {
                    StartTleMission(tleId, scouting);
                });
            }
            else
            {
                StartTleMission(tleId, scouting);          
            }

            return true;
        }

        /// <summary>
        /// Finds the status first and requires its event to still exist. The local WasSeen flag is
        /// set only after the "SetTleSeen" Command succeeds.
        /// </summary>
        [RPC]
        public bool SetTleSeen(string tleId)
        {
            var tleStatus = ActiveTles.Find(x => x.EventId == tleId);
            if (tleStatus == null || tleStatus.GetEvent(Scene) == null)
            {
                return false;
            }
            if (!this.Command("SetTleSeen", tleId))
            {
                return false;
            }
            tleStatus.WasSeen = true;
            return true;
        }

        /// <summary>
        /// Repeats the prerequisite, troop and maintenance checks, and adds the payment check, so a
        /// direct RPC call is gated the same way as NativeStartTleMission. All checks run before
        /// the Command, so a rejected start changes nothing locally.
        /// </summary>
        [RPC]
        public bool StartTleMission(string tleId, bool scouting)
        {
            if (singlePlayerMaps == null || !CanStartTle(tleId))
                return false;

            var tleStatus = ActiveTles.FirstOrDefault(x => x.EventId == tleId);

            // The cost is computed before the event checks because the same list is used both for
            // CanPayAttackCost and for LoadAttackMission.
            var attackCost = GetTLEAttackCost(tleStatus);

            var tle = tleStatus != null ? tleStatus.GetEvent(Scene) : null;
            if (tle == null ||
                (tle.TrialType != TrialOfChampionsEvent.TrialTypes.Challenges &&
                 !HasTroopsCheck(scouting, true)))
                return false;
            if (MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.TLEHUB))
                return false;
            // Scouting runs skip the payment check.
            if (!scouting && !CanPayAttackCost(attackCost))
                return false;
            if (!this.Command("StartTleMission", tleId, scouting))
                return false;

            // A completed event loads no map but is still marked started.
            if (tleStatus != null)
            {
                if (!tleStatus.IsCompleted)
                {
                    CurrentTLEId = tleId;
                    string level = tleStatus.GetNextMap(Scene);

                    // The phase follows the scouting flag. Challenge trials load as Challenge
                    // missions and all other types as PvE.
                    var scene = scouting ? PhaseComponent.Phase.Scout : PhaseComponent.Phase.Attack;
                    var missionType = tle.TrialType == TrialOfChampionsEvent.TrialTypes.Challenges ? PhaseComponent.MissionType.Challenge : PhaseComponent.MissionType.PvE;

                    // With no next map, nothing is loaded, but CurrentTLEId is already set.
                    if (level != null)
                        LoadAttackMission(level, scene, missionType, attackCost);
                }

                // onJoinedTLE fires only on the first start, because WasStarted is checked before
                // SetStarted sets it.
                if (!tleStatus.WasStarted && onJoinedTLE != null)
                {
                    onJoinedTLE(this, new TLEArgs
                    {
                        TLE = tleStatus.GetEvent(Scene),
                    });
                }
                tleStatus.SetStarted();
            }

            return true;
        }

        /// <summary>
        /// Gated by CheatCommand. It parses replayInfo as JSON with "display_name", "attacking" and
        /// "replayKey" entries, builds a defense activity that carries that replay key, and adds it
        /// to the player's activities.
        /// </summary>
        [RPC]
        public bool LoadDesyncReplay(string replayInfo)
        {
            if (!this.CheatCommand("LoadDesyncReplay", replayInfo))
            {
                return false;
            }

            var replayInfoJson = JsonValue.FromJSONString(replayInfo);
            
            var activity = new Activity();
            // The attacker name gets a "[Desync] " prefix; the unit, reward and medal values below
            // are fixed.
            activity.AttackerName = "[Desync] " + replayInfoJson["display_name"].AsString();
            activity.AttackerCredential = replayInfoJson["attacking"].AsString();
            activity.AttackerMedals = 34;
            activity.AttackerXP = 500;
            activity.DefenseSuccessful = true;
            activity.Hero = new Activity.Unit();
            activity.Hero.ID = 2048;
            activity.Hero.Level = 1;
            activity.Army.Add(new Activity.Unit() { ID = 1, Level = 1, Quantity = 4 });
            activity.CardsLevel = 3;
            activity.CardsNumber = 2;
            activity.Rewards.AddRange(Reward.CreateRewards(5, "Gem", "", Reward.FromType.Loot, Scene));
            activity.Medals = 4;
            // The attack is dated 12 h 45 min before the commander's current time.
            activity.MomentOfAttack = Scene.Commander.TimeStamp - new TimeSpan(12, 45, 0);
            activity.ProfileVersion = ProfileVersion;
            activity.ReplayVersion = ReplayVersion;
            activity.ReplayKey = replayInfoJson["replayKey"].AsString();
            AddActivity(activity);

            // The server also sends an ImportDesyncReplay request with its server key and the
            // replay key. The request does not require a receive session.
            if (Scene.IsServer())
            {
                var req = new GamePortalRequest("ImportDesyncReplay");
                req.AddArgument("serverKey", Scene.RoomServer.ServerKey);
                req.AddArgument("replayKey", replayInfoJson["replayKey"].AsString());
                req.ReceiveSessionRequired = false;
                Scene.GamePortal.SendRequest(req);
            }
            return true;
        }

        /// <summary>
        /// Returns false for a null or empty credential. Otherwise it returns true after either
        /// loading a desync replay or scheduling the visit, which runs after a fade-out when a
        /// fader exists.
        /// </summary>
        public bool NativeVisitPlayer(string credential)
        {
            if (!string.IsNullOrEmpty(credential))
            {
                // A credential with no colon is taken as a bare id and gets the "fed_id:" prefix.
                // For example, "abc" becomes "fed_id:abc".
                if (credential.IndexOf(":") == -1)
                {
                    credential = "fed_id:" + credential;
                }

                // In desync-leaderboard mode the first seven characters, the length of "fed_id:",
                // are dropped. The rest is passed to LoadDesyncReplay, which parses it as JSON,
                // and no visit happens.
                if (DesyncLeaderboard != 0)
                {
                    credential = credential.Substring(7);
                    LoadDesyncReplay(credential);
                    return true;
                }
                var faderManager = Scene.GetGlobalComponent<FaderManagerComponent>();

                if (faderManager != null)
                {
                    faderManager.FadeOutWithAction(() =>
                    {
                        VisitPvPPlayer(credential);
                    });
                }
                else
                {
                    VisitPvPPlayer(credential);
                }

                return true;
            }
            return false;
        }
    }
}
