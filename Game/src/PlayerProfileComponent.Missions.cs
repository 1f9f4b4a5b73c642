/*
 * Builds the data the single-player and event screens display, and starts PvE and clan-raid attack
 * missions. Map data and loot info read the chapter and map lists in singlePlayerMaps and the
 * player's SinglePlayerProgression, addressing missions by chapter index and position within the
 * chapter. Starting a PvE mission goes from NativeStartMissionType through an optional fade into
 * StartMission, which checks again, issues a Command and loads the map. Raid missions use one
 * combined index over a raid configuration's crystal missions followed by its city missions.
 * GetNextRaidMap and GetNextRaidIndex convert between that index and a scene, and StartRaidMission
 * stores the result in the CurrentRaid fields before loading.
 */
using System;
using JsonFx.Json;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Game.Components.Utils;

namespace Game
{
    partial class PlayerProfileComponent : PropertyTableComponent
    {
        /// <summary>
        /// Returns a dictionary whose "mapData" list holds one entry per mission of the chapter; a
        /// null map table or an out-of-range chapterID leaves that list empty rather than failing.
        /// </summary>
        public object NativeGetSPMapData( int chapterID)
        {
             // The list goes into the result dictionary before it is filled, so entries added in
             // the loop below show up in the returned "mapData".
             List<object> arrChapterDetails = new List<object>();
             Dictionary<string, object> resDictionary = new Dictionary<string, object>()
             {
                { "mapData",arrChapterDetails}
             };
             if (singlePlayerMaps != null && chapterID >= 0 && chapterID < singlePlayerMaps.Chapters.Count())
             {
                 // Fires the first-open handling when the flag list is too short to hold this
                 // chapter or its flag is false; for example, a list of 2 flags and chapterID 3
                 // gives Count 2 <= 3, so it triggers.
                 if(TriggeredChapterMapOpenedFirstTime.Count <= chapterID || !TriggeredChapterMapOpenedFirstTime[chapterID]){
                    SetChapterMapOpenedFirstTime(chapterID);
                    if (OnChapterMapViewOpenedFirstTime != null)
                    {
                        OnChapterMapViewOpenedFirstTime(this, new ChapterMapViewOpened() { ChapterID = chapterID});
                    }
                 }

                // j is the mission's position within the chapter; it becomes the entry "id" and is
                // the missionID the start and loot methods expect.
                int j = 0;
                // chapterID is an index into Chapters, while maps are grouped by ChapterNumber, so
                // the index is turned into the chapter's number before looking maps up.
                int chapterNumber = singlePlayerMaps.Chapters[chapterID].ChapterNumber;
                foreach (var mission in singlePlayerMaps.GetAllMapsByChapter(chapterNumber))
                {
                    // The cost is looked up by chapter index and position; only the first payment
                    // is shown, and an empty CurrencyAmount stands in when the list is empty.
                    List<CurrencyAmount> lstPayments = GetPVEAttackCost(chapterID, j);
                    // A mission without a progression entry is reported as locked, not completed
                    // and not fully looted.
                    var progression = (SinglePlayerProgression != null && SinglePlayerProgression.ContainsKey(mission.MapFile)) ? SinglePlayerProgression[mission.MapFile] : null;
                    arrChapterDetails.Add(new Dictionary<string, object>()
                    {
                        { "id", j},
                        { "name", mission.MapNameId},
                        { "stars",  GetStarsCountForMission(mission.MapFile)},
                        { "locked",  (progression == null)},
                        { "type", 1},
                        { "completed", progression != null && progression.Won},
                        { "allLooted", progression != null && !progression.HasRemainingResources},
                        { "attackCost", currencyManager.CurrencyToFlashButton(lstPayments.Count > 0 ?  lstPayments [0]: new CurrencyAmount(), GameObject) },
                    });
                        
                   // These keys are present only when some mission's file matches; otherwise the
                   // UI receives no "lastPlayed" or "newlyUnlocked" key at all.
                   if(mission.MapFile == LastPlayed) resDictionary.Add("lastPlayed", j);
                   if(mission.MapFile == NewlyUnlocked) resDictionary.Add("newlyUnlocked", j);

                    j++;
                }
             }
             // Runs even when the chapter was out of range, so the reinforcement buttons are
             // refreshed on every call.
             HUDComponent hud = this.Scene.GetGameplay().GetComponent<HUDComponent>();
             if (hud != null)
             {
                 if (hud != null)
                 {
                     hud.UpdateReinforceTroopsButtons(true);
                 }
             }
             return resDictionary;
        }

        /// <summary>
        /// Returns an empty dictionary when missionID is not below the chapter's map count;
        /// chapterID is used directly as an index into Chapters, so it must already be in range.
        /// </summary>
        public Dictionary<string, object> NativeGetPVELootInfo(int chapterID, int missionID)
        {
            Dictionary<string, object> lootInfo = new Dictionary<string, object>();
            
            var chapterMaps = singlePlayerMaps.GetAllMapsByChapter(singlePlayerMaps.Chapters[chapterID].ChapterNumber).ToArray();
            
            if ( chapterMaps.Length > missionID )
            {
                var map = chapterMaps[missionID];
                List<int> lootedResources = GetLootedResourceByMission(map.MapFile);
                
                // "act" carries the raw chapter index, while the mission name is 1-based:
                // missionID 0 is formatted with 1.
                lootInfo["act"] = chapterID;
                lootInfo["mission"] = LocalizationManager.FormatString("menu.MissionName", missionID+1);
    
                var loot = new List<object>();
                var resComp = this.Scene.GetGameplay().GetComponent<ResourcesComponent>();
                List<int> lastKnownResCapacity = GetLastKnownResourcesCapacity();
                // Each loot slot index is also a resource type and indexes the looted and capacity
                // lists, which therefore need at least map.Loot.Count entries; with Loot[i] 500
                // and 200 already looted, 300 is listed.
                for (int i = 0; i < map.Loot.Count; i++)
                {
                    var availableToLoot = map.Loot[i] - lootedResources[i];
                    // Resources that the player's last known capacity for that type does not
                    // exceed zero for are left out even when loot remains.
                    if (availableToLoot > 0 && lastKnownResCapacity[i] > 0)
                    {
                        loot.Add(new
                        {
                            type = resComp.GetResource((ResourcesComponent.ResourceType)i).Name,
                            value = availableToLoot
                        });
                    }
                }
                
                lootInfo["loot"] = loot;
                // A map with no progression entry reports allLooted as false.
                lootInfo["allLooted"] = SinglePlayerProgression.ContainsKey(map.MapFile) ? !SinglePlayerProgression[map.MapFile].HasRemainingResources : false;
                lootInfo["name"] = map.DefenderName;
                lootInfo["level"] = map.DefenderLevel;
            }
            
            return lootInfo;
        }
        /// <summary>
        /// Starts a non-scouting mission and discards the success result.
        /// </summary>
        public void NativeStartMission(int chapterID, int missionID)
        {
            NativeStartMissionType(chapterID, missionID);
        }
        /// <summary>
        /// Returns false when the troop, map or map-table checks fail; otherwise returns true once
        /// the start is handled or scheduled, even though the deferred StartMission can still
        /// refuse later.
        /// </summary>
        public bool NativeStartMissionType(int chapterID, int missionID, bool scouting = false)
        {
            if (!HasTroopsCheck(scouting)||!CanStartMap(chapterID, missionID,scouting) || singlePlayerMaps == null)
                return false;

            // While already scouting the requested map, switches out of scout view instead of
            // loading the map again.
            if (Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
            {
                SinglePlayerMapsComponent.MapInfo[] maps = singlePlayerMaps.GetAllMapsByChapter( singlePlayerMaps.Chapters[chapterID].ChapterNumber ).ToArray();
                if (maps != null && maps.Length > missionID)
                {
                    SinglePlayerMapsComponent.MapInfo MapInfo = maps[missionID];
                    // The requested mission counts as the one being scouted only when its map file
                    // equals the scene's current level path.
                    if (MapInfo != null && MapInfo.MapFile.Equals(Scene.CurrentLevelPath))
                    {
                        // Only a real attack fades from scout mode into the attack phase; a
                        // repeated scouting request just leaves the world map.
                        if (!scouting)
                            Scene.GetGameplay().GetComponent<AttackPhaseComponent>().FadeToAttackFromScoutMode();
                        LeaveWorldMap(scouting);
                        return true;
                    }
                }
            }
            {
                FaderManagerComponent fader = Scene.GetGlobalComponent<FaderManagerComponent>();

                if (fader != null)
                {
                    // The mission starts after the fade-out finishes; StartMission repeats its own
                    // checks because it runs later and is also an RPC entry point.
                    fader.FadeOutWithAction(() =>
                    {
                        StartMission(chapterID, missionID, scouting);
                    });
                }
                else
                {
                    StartMission(chapterID, missionID, scouting);
                }
            }
            return true;
        }
        
        /// <summary>
        /// Checks troops, map availability and the map table, then the attack cost, which scouting
        /// skips, and only then the Command; nothing is recorded or loaded unless every step
        /// passes.
        /// </summary>
        [RPC]
        public bool StartMission(int chapterID, int missionID, bool scouting)
        {
            if (!HasTroopsCheck(scouting) || !CanStartMap(chapterID, missionID,scouting) || singlePlayerMaps == null)
                return false;
            
            List<CurrencyAmount> lstPayments = GetPVEAttackCost(chapterID, missionID);
            if (!scouting && !CanPayAttackCost(lstPayments))
                return false;
            
            // A false Command result stops the start before the return target is stored or
            // anything is loaded.
            if (!this.Command("StartMission", chapterID, missionID, scouting))
                return false;


            
            // Copies the chapter's maps into a list so the mission can be picked by position.
            List<SinglePlayerMapsComponent.MapInfo> maps = new List<SinglePlayerMapsComponent.MapInfo>(singlePlayerMaps.GetAllMapsByChapter( singlePlayerMaps.Chapters[chapterID].ChapterNumber ));
            if (maps.Count > missionID)
            {
                // Stores chapter and mission so leaving the mission can bring the world map back
                // to the same place.
                if (redirection != null)
                {
                    redirection.ReturnToWorldMap.ChapterId = chapterID;
                    redirection.ReturnToWorldMap.MissionId = missionID;
                }

                // Scouting loads the Scout phase and attacks load the Attack phase, both as PvE
                // with the computed payments; a missionID past the map count loads nothing, yet
                // true is still returned.
                LoadAttackMission(maps[missionID].MapFile, scouting ? PhaseComponent.Phase.Scout : PhaseComponent.Phase.Attack, PhaseComponent.MissionType.PvE, lstPayments, false, "", "");

            }
            
            return true;
        }
        /// <summary>
        /// Resolves a combined raid index, crystals first and then cities, into a scene and sets
        /// missionType; with 3 crystals and 4 cities, index 2 gives crystals[2], index 5 gives
        /// cities[2], and index 7 matches neither, leaving the scene empty and missionType
        /// unchanged.
        /// </summary>
        public string GetNextRaidMap(ref int missionIndex,ref string missionType)
        {
            ClanComponent clan = GetComponent<ClanComponent>();
            try
            {
                ForgottenCityEvent evt = clan.ClanRaidManager.ActiveRaid.GetEvent(Scene);
                // The active raid's ConfigIndex selects which event configuration supplies the
                // crystal and city lists.
                int difficulty = clan.ClanRaidManager.ActiveRaid.ConfigIndex;
                
                string scene = "";

                int crystalCount = evt.Configurations[difficulty].Crystals.Count;
                int cityCount = evt.Configurations[difficulty].Cities.Count;

                if (missionIndex >= 0 && missionIndex < crystalCount)
                {
                    missionType = "crystals";
                    scene = evt.Configurations[difficulty].Crystals[missionIndex].Mission;
                }
                else if (missionIndex - crystalCount >= 0 && missionIndex - crystalCount < cityCount)
                {
                    missionType = "cities";
                    scene = evt.Configurations[difficulty].Cities[missionIndex - crystalCount].Mission;
                }

                // This local shadows the singlePlayerMaps field and is fetched fresh from the
                // gameplay scene.
                SinglePlayerMapsComponent singlePlayerMaps = Scene.GetGameplay().GetComponent<SinglePlayerMapsComponent>();
                // The raid mission name is resolved through the time-limited-event map table; any
                // exception here or above returns null.
                SinglePlayerMapsComponent.TleMapInfo map = singlePlayerMaps.GetTleMap(scene);
                return map.TleMapFile;
            }
            catch(Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Inverse of GetNextRaidMap: returns the combined index of the first crystal whose mission
        /// contains the scene, otherwise the first matching city offset by the crystal count, or -1
        /// when nothing matches.
        /// </summary>
        public int GetNextRaidIndex(string scene)
        {
            // Only the argument is lowercased; mission names are searched as they are stored.
            scene = scene.ToLower();
            ClanComponent clan = GetComponent<ClanComponent>();
            try
            {
                ForgottenCityEvent evt = clan.ClanRaidManager.ActiveRaid.GetEvent(Scene);
                int difficulty = clan.ClanRaidManager.ActiveRaid.ConfigIndex;
                int idx = evt.Configurations[difficulty].Crystals.FindIndex( 
                    x =>
                    {
                        if(x.Mission.IndexOf(scene) >=0 || x.Mission.IndexOf(scene) >=0)
                        {
                            return true;
                        }
                        return false;
                    }); 

                if(idx == -1)
                {
                    idx = evt.Configurations[difficulty].Cities.FindIndex( 
                    x =>
                    {
                        if(x.Mission.IndexOf(scene) >=0 || x.Mission.IndexOf(scene) >=0)
                        {
                            return true;
                        }
                        return false;
                    }); 
                    if (idx != -1)
                    {                                            
                        // With 3 crystals, a match on city 1 returns 1 + 3 = 4, the index
                        // GetNextRaidMap turns back into that city.
                        idx += evt.Configurations[difficulty].Crystals.Count;
                    }
                }
                return idx;
            }
            catch(ArgumentException ex)
            {
                return -1;
            }
        }
        /// <summary>
        /// Guards run in order: clan and raid permission, troops and map table, raid maintenance,
        /// the attack cooldown, then the Command; only then is raid state recorded and the mission
        /// loaded.
        /// </summary>
        [RPC]
        public bool StartRaidMission( int missionIndex, bool scouting)
        {
            var clanComp = GetComponent<ClanComponent>();
            if (clanComp == null || !clanComp.ClanRaidManager.CanPlayRaidMission())
                return false;

            if (!HasTroopsCheck(scouting) || singlePlayerMaps == null)
                return false;

            if (MaintenanceEvent.IsInMaintenance(Scene, MaintenanceEvent.Maintenancable.GuildRaid))
                return false;

            if (clanComp.ClanRaidManager.HasActiveRaid)
            {
                var time = clanComp.ClanRaidManager.ActiveRaid.GetRaidCannotAttackUntil(Scene) ;
                // The cooldown blocks only attacks; scouting is allowed while the remaining time
                // is positive.
                if (!scouting && time.TotalSeconds > 0 )
                {
                    return false;
                }
            }


            if (!this.Command("StartRaidMission", missionIndex, scouting))
                return false;
            
            try
            {
                string missionType = "";
                // The index and type are stored before the scene is known, so they are already
                // updated when resolution fails and false is returned.
                CurrentRaidMissionIndex = missionIndex;
                CurrentRaidMissionScene = GetNextRaidMap(ref missionIndex,ref missionType);
                CurrentRaidMissionType = missionType;
                if (CurrentRaidMissionScene != null)
                {
                    CurrentRaidId = clanComp.ClanRaidManager.ActiveRaid.EventId;
                    RaidMissionId raidMissionId = new RaidMissionId(CurrentRaidMissionScene, missionIndex);
                    // Raid attacks load with no payment list, the raid mission type and an id
                    // built from the resolved scene and index.
                    LoadAttackMission(CurrentRaidMissionScene, scouting ? PhaseComponent.Phase.Scout : PhaseComponent.Phase.Attack, PhaseComponent.MissionType.Raid,new List<CurrencyAmount>(), false, "", missionType, raidMissionId);
                    return true;
                }
                return false;
            }
            catch(ArgumentException)
            {
                return false;
            }
        }
        /// <summary>
        /// Converts a hub event into the dictionary the hub UI reads, or returns null for a null
        /// event; the player's status entry sets isNew, isStarted and isAvailable, and all three
        /// are false without one.
        /// </summary>
        private Dictionary<string, object> GetTimeLimitedEventInfo(HubTimeLimitedEvent tle)
        {
            if (tle == null)
                return null;

            Dictionary<string, object> tleInfo = new Dictionary<string, object>();
            ActiveTleStatus tleStatus = ActiveTles.FirstOrDefault(a => a.EventId == tle.Id);
            
            tleInfo["id"] = tle.Id;
            // Both flags start false; the raid overload sets isRaidTLE afterwards.
            tleInfo["isChallengeTLE"] = false;
            tleInfo["isRaidTLE"] = false;

            if (tleStatus != null)
            {
                tleInfo["isNew"] = !tleStatus.WasSeen;
                tleInfo["isStarted"] = tleStatus.WasStarted;
                tleInfo["isAvailable"] = tle.IsInProgress;
            }
            else
            {
                tleInfo["isNew"] = false;
                tleInfo["isStarted"] = false;
                tleInfo["isAvailable"] = false;
            }

            tleInfo["hubBanner"] = tle.HubBanner;
            tleInfo["hubEventType"] = LocalizationManager.ResolveStringId(tle.HubTypeLocalized);

            // A featured icon takes precedence; only without one is the featured item list built.
            if (!string.IsNullOrEmpty(tle.HubFeaturedIcon))
            {
                tleInfo["hubFeaturedIcon"] = tle.HubFeaturedIcon;
            }
            else
            {
                // Non-card items are appended in reward order, and card rewards are counted and
                // appended afterwards in a fixed group order, so a random legendary card, a
                // booster and a plain card give "timerBonus", "Card", "UltimateCard".
                List<string> lstItems = new List<string>(3);
                int CardReward = 0;
                int LegendaryCardReward = 0;
                int EnhancedCardReward = 0;
                int DefCardReward = 0;
                int UltimateCardDefReward = 0;
                int AtkCardReward = 0;
                int UltimateCardAtkReward = 0;
                foreach (var item in tle.HubFeaturedItems)
                {
                    // Items whose reward infos come back null are skipped.
                    RewardInfos reward = Reward.GetInfos(Scene, item, 0, null);

                    if (reward != null)
                    {
                        if (reward.Category == RewardInfos.RewardCategory.Card)
                        {
                            CardRewardInfos cardReward = (CardRewardInfos)reward.Infos;
                            // A fixed card is classified from its card data, as Ultimate first,
                            // then enhanced, then plain; a random card is classified by its random
                            // type.
                            if (cardReward.type == CardRewardInfos.RandomType.R_NotRandom)
                            {
                                CardManagerComponent cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
                                CardManagerComponent.CardInfos c = cardManager.GetCardInfos(cardReward.name);
                                if (c.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate)
                                    LegendaryCardReward++;
                                else if (c.CardSpellInfos.IsEnhanced)
                                    EnhancedCardReward++;
                                else
                                    CardReward++;
                            }
                            else if (cardReward.type == CardRewardInfos.RandomType.R_Legendary)
                                LegendaryCardReward++;
                            else if (cardReward.type == CardRewardInfos.RandomType.R_Enhanced)
                                EnhancedCardReward++;
                            else
                                CardReward++;
                        }
                        else if (reward.Category == RewardInfos.RewardCategory.VanguardAtkCard || reward.Category == RewardInfos.RewardCategory.VanguardCard)
                        {
                            // Both vanguard card categories count as attack cards, split into
                            // ultimate and plain the same way.
                            CardRewardInfos cardReward = (CardRewardInfos)reward.Infos;
                            if (cardReward.type == CardRewardInfos.RandomType.R_NotRandom)
                            {
                                CardManagerComponent cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
                                CardManagerComponent.CardInfos c = cardManager.GetCardInfos(cardReward.name);
                                if (c.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate)
                                    UltimateCardAtkReward++;
                                else
                                    AtkCardReward++;
                            }
                            else if (cardReward.type == CardRewardInfos.RandomType.R_Legendary)
                                UltimateCardAtkReward++;
                            else
                                AtkCardReward++;
                        }
                        else if (reward.Category == RewardInfos.RewardCategory.VanguardDefCard)
                        {
                            CardRewardInfos cardReward = (CardRewardInfos)reward.Infos;
                            if (cardReward.type == CardRewardInfos.RandomType.R_NotRandom)
                            {
                                CardManagerComponent cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
                                CardManagerComponent.CardInfos c = cardManager.GetCardInfos(cardReward.name);
                                if (c.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate)
                                    UltimateCardDefReward++;
                                else
                                    DefCardReward++;
                            }
                            else if (cardReward.type == CardRewardInfos.RandomType.R_Legendary)
                                UltimateCardDefReward++;
                            else
                                DefCardReward++;
                        }
                        else if (reward.Category == RewardInfos.RewardCategory.SkipCost)
                        {
                            lstItems.Add("gemBonus");
                        }
                        else if (reward.Category == RewardInfos.RewardCategory.Booster)
                        {
                            lstItems.Add("timerBonus");
                        }
                        else if (reward.Category == RewardInfos.RewardCategory.InstantBuildCost)
                        {
                            lstItems.Add("instantBonus");
                        }
                        else
                        {
                            // Any other category is listed under its flash name.
                            lstItems.Add(reward.GetFlashName(item));
                        }
                    }
                }
                for (int i = 0; i < CardReward; i++)
                {
                    lstItems.Add("Card");
                }
                for (int i = 0; i < LegendaryCardReward; i++)
                {
                    lstItems.Add("UltimateCard");
                }
                for (int i = 0; i < EnhancedCardReward; i++)
                {
                    lstItems.Add("EnhancedCard");
                }
                for (int i = 0; i < DefCardReward; i++)
                {
                    lstItems.Add("cardDef");
                }
                for (int i = 0; i < UltimateCardDefReward; i++)
                {
                    lstItems.Add("ultimateCardDef");
                }
                for (int i = 0; i < AtkCardReward; i++)
                {
                    lstItems.Add("cardAtk");
                }
                for (int i = 0; i < UltimateCardAtkReward; i++)
                {
                    lstItems.Add("ultimateCardAtk");
                }
                tleInfo["hubFeaturedItems"] = lstItems;
            }
            // Both "id" and "ID" carry the event id.
            tleInfo["ID"] = tle.Id;
            tleInfo["name"] = tle.Title;
            tleInfo["description"] = tle.Description;
            // Remaining time is converted to float seconds with the invariant culture before
            // formatting.
            tleInfo["timeLeft"] = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(tle.TimeLeft.TotalSeconds, System.Globalization.CultureInfo.InvariantCulture)), true);
            tleInfo["title"] = tle.Summary;
            
            return tleInfo;
        }
        /// <summary>
        /// Starts from the hub dictionary and, only when the player's clan has a guild, adds raid
        /// fields; without a guild the hub fields are returned unchanged.
        /// </summary>
        private Dictionary<string, object> GetTimeLimitedEventInfo(ForgottenCityEvent tle)
        {
            if (tle == null)
                return null;
            
            
            Dictionary<string, object> tleInfo = GetTimeLimitedEventInfo((HubTimeLimitedEvent)tle);
            if (tleInfo == null) return null;

            ClanComponent clanComp = GetComponent<ClanComponent>();
            RaidDataComponent currentRaidData = Scene.GetGameplay().GetComponent<RaidDataComponent>();

            if(clanComp.HasGuild())
            {
                tleInfo["isRaidTLE"] = true;
                // The icon position wraps at 4, so IconPosition 6 gives 2.
                tleInfo["position"] = tle.IconPosition % 4;
                bool thisIsActiveRaid = (clanComp != null) && clanComp.ClanRaidManager.HasActiveRaid && tle.Id == clanComp.ClanRaidManager.ActiveRaid.EventId;
                if (thisIsActiveRaid)
                {
                    ClanComponent.RaidStatus raidStatus = clanComp.ClanRaidManager.ActiveRaid;

                    tleInfo["difficulty"] = raidStatus.ConfigIndex.ToString();
                    tleInfo["isNew"] = false;
                    tleInfo["isStarted"] = true;
                    tleInfo["isAvailable"] = true;
                    int totalBuildings = tle.Configurations[raidStatus.ConfigIndex].Cities.Count + tle.Configurations[raidStatus.ConfigIndex].Crystals.Count;
                    int j = 0;
                    int destroyedCount = 0;
                    // j runs across crystals and then cities, and the city lookup subtracts the
                    // crystal count so city indices restart at 0.
                    foreach (var island in tle.Configurations[raidStatus.ConfigIndex].Crystals)
                    {
                        var currIsland = currentRaidData.GetMissionInfo("crystals", j++);
                        if(currIsland != null){
                            // A crystal counts as destroyed below 1% health; a missing value
                            // defaults to 1.0, which means intact.
                            if (currIsland.SafeGetValue<float>("crystalHealthRatio", 1.0f) < 0.01f)
                            {
                                destroyedCount++;
                            }
                        }
                    }
                    foreach (var city in tle.Configurations[raidStatus.ConfigIndex].Cities)
                    {
                        var currCity = currentRaidData.GetMissionInfo("cities", j++ -  tle.Configurations[raidStatus.ConfigIndex].Crystals.Count);
                        if(currCity != null){
                            // A city counts as destroyed above 99% overall damage; a missing value
                            // defaults to 0, which means undamaged.
                            if (currCity.SafeGetValue<float>("overallDamage", 0) > 0.99f)
                            {
                                destroyedCount++;
                            }
                        }
                    }
                    // The float cast keeps the ratio fractional: with 2 crystals and 3 cities, 3
                    // destroyed gives 3 / 5 = 0.6; zero buildings gives NaN.
                    tleInfo["progress"] = (float)destroyedCount/totalBuildings;
                    // Milestones are one zero per building.
                    tleInfo["milestones"] = Enumerable.Repeat<int>(0, totalBuildings).ToList();
                }
                else
                {
                    tleInfo["isNew"] = false;
                    tleInfo["isStarted"] = false;
                    tleInfo["isAvailable"] = tle.IsInProgress;
                }

                // For the active raid, the remaining time comes from the raid data's end date
                // minus the commander timestamp; when that is not positive, the hub value stays.
                if (currentRaidData != null && currentRaidData.IsValid && thisIsActiveRaid)
                {
                    TimeSpan timeLeft = currentRaidData.EndDate - Scene.Commander.TimeStamp;
                    if (timeLeft.TotalSeconds > 0)
                    {
                        string tleTimeLeft = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(timeLeft.TotalSeconds, System.Globalization.CultureInfo.InvariantCulture)), true);
                        tleInfo["timeLeft"] = tleTimeLeft;
                    }
                }
                else
                {
                    tleInfo["timeLeft"] = DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(tle.TimeLeft.TotalSeconds, System.Globalization.CultureInfo.InvariantCulture)), true);
                }
            }
            
            return tleInfo;

        }

    }
}
