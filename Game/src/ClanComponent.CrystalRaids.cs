/*
 * Builds the anonymous objects returned by the crystal raid Native methods: map nodes, node
 * timers, activity feed entries, the raid list and end and attack timers. It also declares the
 * clan's events and properties, including donator level lookups. Map nodes combine the event
 * configuration for a config index with per-mission damage from RaidDataComponent, and add
 * regeneration for crystals that are still cooling down. The feed, node timer and attack timer
 * read ClanRaidManager.ActiveRaid, so they only return content while a raid is active. Missing
 * data gives empty strings or null slots rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Game.Components.Utils;

namespace Game
{
    internal partial class ClanComponent : PropertyTableComponent
    {
        /// <summary>
        /// Returns every crystal node followed by every city node. A single running index is shared
        /// by both loops, so city nodeIds continue after the last crystal. Outside the null checks,
        /// the method always triggers the raid tutorial and refreshes the HUD reinforcement
        /// buttons, even when the event or raid data is missing and the node list stays empty.
        /// </summary>
        private object NativeGetCrystalRaidMapInfo(string eventId, string sConfigIndex)
        {
            List<object> nodeList = new List<object>();

            ForgottenCityEvent timeLimitedEvent = Scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(eventId);
            // Parsed with the invariant culture, so a non-numeric string throws a FormatException
            // before any lookup is done.
            int configIndex = Convert.ToInt32(sConfigIndex, CultureInfo.InvariantCulture);            

            if (timeLimitedEvent != null)
            {
                RaidDataComponent raidDataComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<RaidDataComponent>();
                if (raidDataComponent != null && raidDataComponent.RaidInfo != null)
                {
                    List<ForgottenCityEvent.Crystal> crystals = timeLimitedEvent.Configurations[configIndex].Crystals;
                    List<ForgottenCityEvent.City> cities = timeLimitedEvent.Configurations[configIndex].Cities;

                    int index = 0;
                    int crystalDownCount = 0;
                    foreach (ForgottenCityEvent.Crystal crystal in crystals)
                    {
                        // Both values start at full (1). crystalDamageValue loses overallDamage.
                        // crystalPourcentageValue is replaced by the reported health ratio. If
                        // there is no mission info, the node keeps full health, a green tint and
                        // the default sprite and animation.
                        float crystalDamageValue = 1f;
                        float crystalPourcentageValue = 1f;
                        string crystalSpritePath = "2d/Buildings/Special11/Special11_01/Special11_Menu.tga";
                        string crystalUIAnimPath = "3d/Objects/Effect/Crystals/BuildingSpecial11_UI_FX_00_red.bdae";
                        Color32 tintColor = Color.Green;

                        JsonValue crystalDamageInfo = raidDataComponent.GetMissionInfo("crystals", index);
                        if (crystalDamageInfo != null)
                        {
                            if (crystalDamageInfo.Has("overallDamage"))
                                crystalDamageValue -= crystalDamageInfo.SafeGetValue<float>("overallDamage");

                            if (crystalDamageInfo.Has("crystalHealthRatio"))
                                crystalPourcentageValue = crystalDamageInfo.SafeGetValue<float>("crystalHealthRatio");

                            if (!crystal.IsRegenerationDisabled)
                            {
                                // Adding regeneration value
                                double remainingCooldownSec = GetRemainingRegenartionCooldown(eventId, index.ToString()).TotalSeconds;
                                float regenValue = 0f;
                                if (remainingCooldownSec > 0)
                                {
                                    // Regeneration is linear over Cooldown seconds and fills the
                                    // health that is currently missing. For example, Cooldown 100,
                                    // remaining 40 and health 0.5 give 60 seconds passed, 0.005
                                    // per second and a regen of 0.3, so health becomes 0.8. Both
                                    // values are capped at 1.
                                    float regenTimePassed = crystal.Cooldown - (float)remainingCooldownSec;
                                    float missingHealthRatio = 1f - crystalPourcentageValue;
                                    float regenPourcentagePerSecond = missingHealthRatio / crystal.Cooldown;
                                    regenValue = regenTimePassed * regenPourcentagePerSecond;

                                    crystalDamageValue += regenValue;
                                    if (crystalDamageValue > 1f)
                                        crystalDamageValue = 1f;

                                    crystalPourcentageValue += regenValue;
                                    if (crystalPourcentageValue > 1f)
                                        crystalPourcentageValue = 1f;
                                }
                                else
                                {
                                    // Once the cooldown has run out (remaining is zero or less),
                                    // the crystal counts as fully regenerated.
                                    crystalDamageValue = 1f;
                                    crystalPourcentageValue = 1f;
                                }
                            }

                            // CrystalDesactivation is a percentage. With 30, a health of 0.3 or
                            // less marks the crystal as down: it is counted, shown red with the
                            // down sprite and given no animation. Health of 0.5 or less turns
                            // yellow (30 + 20). Anything above that stays green.
                            if (crystalPourcentageValue <= timeLimitedEvent.Configurations[configIndex].CrystalDesactivation / 100f)
                            {
                                crystalDownCount++;
                                crystalSpritePath = "2d/Buildings/Special11/Special11_01/Special11_01_sp.tga";
                                tintColor = Color.Red;
                                crystalUIAnimPath = "";
                            }
                            else if (crystalPourcentageValue <= (timeLimitedEvent.Configurations[configIndex].CrystalDesactivation + 20) / 100f)
                                tintColor = Color.Yellow;
                        }

                        // P0 uses the current culture. A crystal that is not down but rounds to
                        // zero percent (for example 0.004) is shown as one percent, so "0" only
                        // ever appears for red crystals.
                        string strPourcentage = string.Format("{0:P0}", crystalPourcentageValue);
                        if (strPourcentage == string.Format("{0:P0}", 0) && tintColor != Color.Red)
                            strPourcentage = string.Format("{0:P0}", 0.01);

                        // energy is on a 0–100 scale. The fallback name is one-based, so index 0
                        // becomes "Crystal 1".
                        nodeList.Add(new
                        {
                            nodeId = index.ToString(),
                            nodeName = !string.IsNullOrWhiteSpace(crystal.OpponentName) ? crystal.OpponentName : "Crystal " + (index + 1),
                            iconPath = crystalSpritePath,
                            energy = crystalPourcentageValue * 100,
                            energyConverted = strPourcentage,
                            iconColor = tintColor.ToUInt(PixelFormat.B8G8R8A8),
                            uiAnimPath = crystalUIAnimPath,
                            isBossNode = false,
                        });

                        index++;
                    }

                    // Compares the down count with the full crystal count. With no crystals
                    // configured, both are 0, so this is true and cities show no shield animation.
                    bool areAllCrystalDown = crystalDownCount == timeLimitedEvent.Configurations[configIndex].Crystals.Count;

                    foreach (ForgottenCityEvent.City city in cities)
                    {
                        float cityDamageValue = 1f;
                        // Subtracting the crystal count turns the shared running index back into a
                        // zero-based city index for the "cities" mission lookup.
                        JsonValue cityDamageInfo = raidDataComponent.GetMissionInfo("cities", index - timeLimitedEvent.Configurations[configIndex].Crystals.Count);
                        if (cityDamageInfo != null)
                        {
                            if (cityDamageInfo.Has("overallDamage"))
                                cityDamageValue -= cityDamageInfo.SafeGetValue<float>("overallDamageWithoutTraps");      
                        }

                        // The thresholds are listed in ascending order, and the reverse loop below
                        // depends on that order to pick the tightest one.
                        List<HealthBarOptionsComponent.HealthColor> healthColors = new List<HealthBarOptionsComponent.HealthColor>
                        {
                            new HealthBarOptionsComponent.HealthColor {
                                HealthRatio = 0.45f,
                                RatioColor = Color.Red,
                            },
                            new HealthBarOptionsComponent.HealthColor {
                                HealthRatio = 0.6f,
                                RatioColor = Color.Yellow,
                            },
                            new HealthBarOptionsComponent.HealthColor {
                                HealthRatio = 1f,
                                RatioColor = Color.Green,
                            },
                        };

                        // The thresholds are checked in descending order, and the last one whose
                        // ratio is above the health wins. Because of this, the colour ends up
                        // coming from the first threshold the health falls below. Example: health
                        // 0.5 matches 1.0 and 0.6, and 0.6 is checked last, so the result is
                        // yellow. A health of exactly 1 keeps the default green.
                        Color32 color = Color.Green;
                        for (int i = healthColors.Count - 1; i >= 0; i--)
                            if (cityDamageValue < healthColors[i].HealthRatio)
                                color = healthColors[i].RatioColor;

                        // Cities are flagged as boss nodes. They keep the shield animation until
                        // every crystal counts as down.
                        nodeList.Add(new
                        {
                            nodeId = index.ToString(),
                            nodeName = !string.IsNullOrWhiteSpace(city.OpponentName) ? city.OpponentName : "City " + (index - crystals.Count + 1),
                            iconPath = "2d/Buildings/Building27/Building27_01/Building27_01_sp.tga",
                            energy = cityDamageValue * 100,
                            energyConverted = string.Format("{0:P0}", cityDamageValue),
                            iconColor = color.ToUInt(PixelFormat.B8G8R8A8),
                            uiAnimPath = areAllCrystalDown ? "" : "3d/Objects/Effect/Crystals/CrystalShield_Amber_FX_00.bdae",
                            isBossNode = true,
                        });

                        index++;
                    }

                }
            }

            TriggerRaidTutorial();

            HUDComponent gameplayHUD = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<HUDComponent>();
            if (gameplayHUD != null)
            {
                gameplayHUD.UpdateReinforceTroopsButtons(true);
            }


            // Reinforcement troops can be selected only while a raid is active and its
            // cannot-attack time has run out (zero or less).
            return new
            {
                nodes = nodeList,
                canSelectReinforcementsTroops = ClanRaidManager.HasActiveRaid ? ClanRaidManager.ActiveRaid.GetRaidCannotAttackUntil(Scene).TotalSeconds <= 0 : false,
            };
        }

        /// <summary>
        /// Returns the formatted regeneration cooldown for a node, or an empty string once it has
        /// elapsed. Crystal nodes with regeneration disabled are also blanked.
        /// </summary>
        private object NativeGetCrystalRaidNodeTimer(string eventId, string nodeId)
        {
            string cooldownLeft = "";

            double remainingCooldownSec = GetRemainingRegenartionCooldown(eventId, nodeId).TotalSeconds;

            if (remainingCooldownSec > 0)
            {
                cooldownLeft = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(remainingCooldownSec, CultureInfo.InvariantCulture)), true);
                ForgottenCityEvent timeLimitedEvent = Scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(eventId);

                if (timeLimitedEvent != null && ClanRaidManager.HasActiveRaid)
                {
                    // int.Parse throws on a non-numeric nodeId. Only ids inside the active
                    // config's crystal range are checked against IsRegenerationDisabled, so city
                    // nodes keep their timer.
                    int index = int.Parse(nodeId);
                    // The crystal list comes from the active raid's ConfigIndex, not from a config
                    // index passed in by the caller.
                    if (index >= 0 && index < timeLimitedEvent.Configurations[ClanRaidManager.ActiveRaid.ConfigIndex].Crystals.Count)  
                    {
                        if (timeLimitedEvent.Configurations[ClanRaidManager.ActiveRaid.ConfigIndex].Crystals[index].IsRegenerationDisabled)
                            cooldownLeft = "";
                    }
                }
            }

            return new
            {
                nodeTimer = cooldownLeft,
            };
        }

        /// <summary>
        /// Describes one RaidActivityFeed entry by its position in that list. An index at or past
        /// the end returns null.
        /// </summary>
        private object NativeGetCrystalRaidActivityById(int index)
        {
            if (index < RaidActivityFeed.Count)
            {
                RaidActivity feed = RaidActivityFeed[index];
                TroopsTypeComponent troopType = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<TroopsTypeComponent>();
                TroopsTypeComponent.TroopInfos heroInfo = troopType.GetTroopInfos(feed.Hero.ID);
                // An unknown hero ID gives an empty icon path instead of failing.
                string heroSkinIconPath = heroInfo != null ? heroInfo.GetIconForSkin(feed.Hero.SkinID) : "";

                // troops starts as an empty list that the loop below fills in place through
                // res.troops.
                var res = new
                {
                    feedId = index,
                    feedType = "Raid",
                    feedStatus = "",
                    feedAttackerName = LocalizationManager.SelectFont(feed.AttackerName),
                    feedPlayerLevel = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>().GetLevelForXP(feed.AttackerXP),
                    feedAttackerMedals = feed.AttackerMedals,
                    feedPlayerMarsRings = feed.Stars,
                    feedMedals = feed.Medals,
                    hoursAgo = LocalizationManager.FormatString("menu.ActivityFeedTimeAgo", new object[]
                        {
                            DateTimeUtil.FormatTime(Time.FromMilliseconds((float)(Scene.Commander.TimeStamp - feed.MomentOfAttack).TotalMilliseconds), true),
                        }),
                    hero = heroSkinIconPath,
                    heroLevel = feed.Hero.Level,
                    heroKO = feed.Hero.Killed == 1,
                    cardIcon = feed.CardsNumber,
                    cardLevel = feed.CardsLevel,
                    troops = new List<object>(),
                };
                // Units whose troop info can't be found are left out of the troop list.
                foreach (PlayerProfileComponent.Activity.Unit troop in feed.Army)
                {
                    var troopInfo = troopType.GetTroopInfos(troop.ID);
                    if (troopInfo != null)
                    {
                        res.troops.Add(new
                        {
                            troopIcon = troopInfo.GetIconForSkin(troop.SkinID),
                            troopLevel = troop.Level,
                            troopNumber = troop.Quantity,
                            troopKO = troop.Killed,
                        });
                    }
                }
                return res;
            }
            return null;
        }
        private void NativeCrystalRaidActivityReplay(int id)
        {
            LoadRaidReplay(id);
        }

        /// <summary>
        /// Builds the log for the active raid only. Entries from other raid instances are skipped,
        /// and numPlayers counts distinct credentials among the kept entries. Without an active
        /// raid, the result has zero players, a "0" city energy and no feeds.
        /// </summary>
        private object NativeGetCrystalRaidActivityFeed()
        {
            List<object> feedsArray = new List<object>();
            List<String> players = new List<String>();

            int index = 0;
            if (ClanRaidManager.HasActiveRaid)
            {
                float minPercentage = 0f;
                var timeLimitedEvent = Scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(ClanRaidManager.ActiveRaid.EventId);
                int configIndex = ClanRaidManager.ActiveRaid.ConfigIndex;
                if (timeLimitedEvent != null)
                {
                    // If the event can't be found, minPercentage stays 0. A crystal then counts as
                    // destroyed only when its damage reaches the whole crystal.
                    minPercentage = timeLimitedEvent.Configurations[configIndex].CrystalDesactivation;
                }                

                foreach (RaidActivity feed in RaidActivityFeed)
                {
                    if (feed.raidInstance == ClanRaidManager.ActiveRaid.RaidInstance)
                    {
                        if (!players.Contains(feed.credential))
                            players.Add(feed.credential);

                        string status = "";
                        string nodeName = "";
                        // Stays as the plain "0" when raidType is neither "crystals" nor "cities".
                        // Status and node name stay empty in that case too.
                        string crystalDamagePercentage = string.Format("{0}", 0f);

                        if (feed.raidType == "crystals")
                        {
                            // For example, damageDone 0.256 gives "25.6", with a dot whatever the
                            // user's culture.
                            crystalDamagePercentage = (feed.damageDone * 100).ToString("N1", CultureInfo.InvariantCulture);

                            // Remaining health is compared as a percentage. For example,
                            // damageDone 0.75 with a 30 deactivation threshold leaves 25, so the
                            // entry reads destroyCrystal.
                            status = ((1 - feed.damageDone) * 100) <= minPercentage  ? "destroyCrystal" : "attackCrystal";

                            // raidIndex indexes the configuration lists directly, so it must be
                            // within range for the active config. A missing event falls back to
                            // the default name.
                            if (timeLimitedEvent != null && !string.IsNullOrEmpty(timeLimitedEvent.Configurations[configIndex].Crystals[feed.raidIndex].OpponentName))
                                nodeName = timeLimitedEvent.Configurations[configIndex].Crystals[feed.raidIndex].OpponentName;
                            else
                                nodeName = LocalizationManager.FormatString("menu.CrystalBastion_Title", feed.raidIndex + 1);
                        }  
                        else if (feed.raidType == "cities")
                        {
                            crystalDamagePercentage = (feed.damageDoneWithoutTraps * 100).ToString("N1", CultureInfo.InvariantCulture);

                            // A city only counts as destroyed when its trap-excluded damage
                            // reaches 1 or more.
                            status = ((1 - feed.damageDoneWithoutTraps) * 100) <= 0f ? "destroyBoss" : "attackBoss";

                            if (timeLimitedEvent != null && !string.IsNullOrEmpty(timeLimitedEvent.Configurations[configIndex].Cities[feed.raidIndex].OpponentName))
                                nodeName = timeLimitedEvent.Configurations[configIndex].Cities[feed.raidIndex].OpponentName;
                            else
                                nodeName = LocalizationManager.ResolveStringId("menu.ForbiddenCity_Title");
                        }

                        string convertedDamages = LocalizationManager.FormatString("menu.RaidLog_Damage", crystalDamagePercentage);
                        string convertedAttack = LocalizationManager.FormatString("menu.RaidLog_Attack", nodeName);
                        TimeSpan timeSinceAttack = Scene.Commander.TimeStamp - feed.MomentOfAttack;
                        string strMoment = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(timeSinceAttack.TotalSeconds, CultureInfo.InvariantCulture)), true);
                        feedsArray.Add(new
                        {
                            feedId = index++,
                            feedType = status,
                            feedStatus = convertedAttack,
                            feedDamageDone = convertedDamages,
                            feedReplayButton = feed.isCityAttackable ? "menu.RaidLog_CrystalDeactived" : "menu.RaidLog_CrystalActive",
                            feedAttackerName = feed.AttackerName,
                            feedShowReplay = true,
                            hoursAgo = strMoment
                        });
                    }
                }
            }

            string citiesPercentage = string.Format("{0}", 0f);
            if (ClanRaidManager.HasActiveRaid)
            {
                citiesPercentage = (ClanRaidManager.ActiveRaid.CitiesPourcentageDestroyed * 100).ToString("N1", CultureInfo.InvariantCulture);
            }    
            object res = new
            {
                numPlayers = players.Count.ToString(),
                totalCityEnergy = citiesPercentage,
                feeds = feedsArray
            };
            return res;
        }

        /// <summary>
        /// Returns four slots, indexed by each in-progress event's IconPosition modulo 4. An event
        /// whose slot is already taken overwrites the earlier one, and empty slots stay null. All
        /// four stay null without a guild or during guild raid maintenance.
        /// </summary>
        private object NativeGetCrystalRaidList()
        {        
            object[] data = new object[]
            {
                null,
                null,
                null,
                null,
            };

            if (HasGuild() && !MaintenanceEvent.IsInMaintenance(Scene, MaintenanceEvent.Maintenancable.GuildRaid))
            {
                string eventId = "";
                string configIndex = "";
                string crystalTypeIconPath = "";
                if (ClanRaidManager.HasActiveRaid)
                {
                    eventId = ClanRaidManager.ActiveRaid.EventId;
                    configIndex = ClanRaidManager.ActiveRaid.ConfigIndex.ToString();
                }

                IEnumerable<ForgottenCityEvent> raidsList = Scene.TimeLimitedEvents.GetInProgressEvents<ForgottenCityEvent>();

                foreach (ForgottenCityEvent raidEvent in raidsList)
                {
                    // crystalTypeIconPath is declared outside the loop. A PetIcon that matches no
                    // case keeps the type from the previous event, or an empty string for the
                    // first one.
                    switch (raidEvent.PetIcon)
                    {
                        case "Pet01":
                            crystalTypeIconPath = "rock";
                            break;
                        case "Pet02":
                            crystalTypeIconPath = "water";
                            break;
                        case "Pet03":
                            crystalTypeIconPath = "fire";
                            break;
                        case "Pet04":
                            crystalTypeIconPath = "wind";
                            break;
                        case "Pet05":
                            crystalTypeIconPath = "light";
                            break;
                        case "Pet06":
                            crystalTypeIconPath = "dark";
                            break;
                    }

                    // Only the event matching the active raid gets isActive and its config index
                    // as instanceId.
                    data[raidEvent.IconPosition % 4] = new
                    {
                        eventId = raidEvent.Id,
                        iconPositionSlot = raidEvent.IconPosition % 4,
                        instanceId = raidEvent.Id == eventId ? configIndex : "",
                        eventName = raidEvent.Title,
                        timeLeft = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(raidEvent.TimeLeft.TotalSeconds, CultureInfo.InvariantCulture)), true),                 
                        isActive = raidEvent.Id == eventId,
                        crystalType = crystalTypeIconPath
                    };
                }
            }

            var res = new
            {
                list = data
            };

            return res;
        }

        /// <summary>
        /// Formats the time left until the raid data's EndDate. The result is empty when the
        /// component is missing, not valid, or already past its end date.
        /// </summary>
        public object NativeGetCrystalRaidEndTimer(string eventId)
        {
            string raidEndsIn = "";
            RaidDataComponent raidDataComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<RaidDataComponent>();
            if (raidDataComponent != null && raidDataComponent.IsValid)
            {
                TimeSpan timeLeft = raidDataComponent.EndDate - Scene.Commander.TimeStamp;
                if (timeLeft.TotalSeconds > 0)
                {
                    raidEndsIn = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(timeLeft.TotalSeconds, CultureInfo.InvariantCulture)), true);
                }
            }

            return new
            {
                raidEoL = raidEndsIn
            };
        }

        /// <summary>
        /// Formats the active raid's remaining cannot-attack time. The result is empty without an
        /// active raid or once that time is zero or less.
        /// </summary>
        public object NativeGetCrystalRaidAttackTimer(string eventId)
        {
            string raidEndsIn = "";
            if (ClanRaidManager.HasActiveRaid)
            {
                TimeSpan timeLeft = ClanRaidManager.ActiveRaid.GetRaidCannotAttackUntil(Scene);
                if (timeLeft.TotalSeconds > 0)
                {
                    raidEndsIn = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(timeLeft.TotalSeconds, CultureInfo.InvariantCulture)), true);
                }
            }

            return new
            {
                attackTimer = raidEndsIn
            };
        }

        /// <summary>
        /// Only the two season events carry the Scriptable attribute. The other clan events are
        /// plain events.
        /// </summary>
        [Scriptable]
        public event EventHandler<SeasonArgs> OnSeasonEnded;
        [Scriptable]
        public event EventHandler<SeasonArgs> OnSeasonChangesReceived;
        public event OnClanActionFunction OnClanAction;
        public event OnClanEarnedRingsFunction OnClanEarnedRings;
        public event OnClanEarnedMapPiecesFunction OnClanEarnedMapPieces;
        public event OnClanCurrencySpentFunction OnClanCurrencySpent;
        public event OnRaidsCurrencySpentFunction OnRaidsCurrencySpent;
        public event OnClanSeasonEndRewardsFunction OnClanSeasonEndRewards;

        #region Properties
       public string Name { get; set; }
       public string Id { get; private set; }
       public ClanEmblem Emblem { get; private set; }
       public int Rank { get; private set; }
       public Dictionary<ForgottenCityEvent.DifficultyEnum, int> NumberOfCompletedRaids { get; set; }
       public int Rings { get; private set; }       
       public RaidManager ClanRaidManager { get; private set; }
       public SeasonStatus ActiveSeason { get; private set; }
       public SeasonStatus PreviousSeason { get; private set; }
        /// <summary>
        /// Computed from ActiveSeason, so it is excluded from serialization. A season object that
        /// is present but not valid still reports false.
        /// </summary>
        [DoNotSerialize]
        public bool HasCurrentSeason
        {
            get
            {
                return ActiveSeason != null && ActiveSeason.IsValid;
            }
        }
        [DoNotSerialize]
        public bool HasPreviousSeason
        {
            get
            {
                return PreviousSeason != null && PreviousSeason.IsValid;
            }
        }

        public int MyGuildCacheInvalidationDelay { get; private set; }
        public int RecommendedGuildCacheInvalidationDelay { get; private set; }
        public bool JoinedGuildNotifShown { get; private set; }
        [DoNotSerialize]
        public bool FirstGetClanRequestDone { get; private set; }
        PlayerProfileComponent PlayerProfile { get; set; }

        public PlayerProfileComponent.XpResource DonatorXP { get; private set; }
        /// <summary>
        /// Finds the level for the current donator XP with LerpCellByFieldValue and floors it, so a
        /// looked-up 2.7 becomes level 2. Without a level table, the level is 0.
        /// </summary>
        public int DonatorLevel
        {
            get
            {
                if (donatorLevelTable == null)
                {
                    return 0;
                }
                return GameMath.FloorInt(donatorLevelTable.LerpCellByFieldValue("XP", DonatorXP.Count, "Level"));
            }
        }
        
        /// <summary>
        /// Does the same lookup as DonatorLevel, but for any XP amount instead of the stored
        /// DonatorXP count.
        /// </summary>
        public int ComputeDonatorLevel(int donatorXP)
        {
            if (donatorLevelTable == null)
            {
                return 0;
            }
            return GameMath.FloorInt(donatorLevelTable.LerpCellByFieldValue("XP", donatorXP, "Level"));
        }

        /// <summary>
        /// Reads the XP column of the row whose Level is one above the current DonatorLevel.
        /// Returns 0 when there is no table.
        /// </summary>
        public int NextDonatorLevelXP
        {
            get
            {
                if (donatorLevelTable == null)
                {
                    return 0;
                }
                return Convert.ToInt32(donatorLevelTable.GetCellByFieldValue<int>("Level", DonatorLevel + 1, "XP"), CultureInfo.InvariantCulture);
            }
        }

        public List<DateTime> GuildDonationsDates { get; private set; }
        public int NumberOfTroopsDonationDone { get; set; }
        public int TotalRank { get; private set; }
        public int TotalSeasons { get; private set; }
        public List<string> SeenRequests { get; private set; }
        #endregion
    }
}
