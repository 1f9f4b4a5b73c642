/*
 * Tracks a clan's guild raid and guild season progress on the player side.
 * RaidStatus.CalculateStats reads every building's health in the current scene and turns it into
 * per-building ratios and overall damage fractions, which it stores on the active raid, once at
 * raid start and again after an attempt. RaidManager owns the ActiveRaid and the ReceivedRaids
 * revision list, both checked against the in-progress ForgottenCityEvent set from the scene. It
 * starts, replaces and stops raids, checks incoming raid JSON and turns it into reward loot
 * chests. Stopping a raid stores its event so that the milestone notification fires on a later
 * OnConstantUpdate. SeasonStatus keeps medal and reward state for one GuildSeason, found again by
 * EventId.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine;
using System.Linq;
using Ixtarex.Sequences;

namespace Game
{
    internal partial class ClanComponent : PropertyTableComponent
    {
        public partial class RaidStatus
        {
            /// <summary>
            /// Returns early with no effect if there is no player, no ClanComponent or no active
            /// raid. After an attempt (isStartOfRaid false) it first restarts the attack cooldown
            /// and counts one more attempt for the current level path. Both cases then build health
            /// data and push it to the active raid, and only the after-attempt case reports
            /// progress to tracking.
            /// </summary>
            public void CalculateStats(Scene scene, RaidMissionId id, bool isStartOfRaid)
            {
                GameObject player = scene.GetPlayer(false);
                ClanComponent clanComponent = player != null ? player.GetComponent<ClanComponent>() : null;
                if (player == null)
                {
                    return;
                }
                if (clanComponent == null)
                {
                    return;
                }
                if (!clanComponent.ClanRaidManager.HasActiveRaid)
                {
                    return;
                }
                if (!isStartOfRaid)
                {
                    clanComponent.ClanRaidManager.ActiveRaid.UpdateRaidCannotAttackUntil(scene);
                    // Attempts are keyed by level path. The first attempt on a path inserts 0, and
                    // the increment below turns it into 1.
                    if (!clanComponent.ClanRaidManager.ActiveRaid.Attempts.ContainsKey(scene.CurrentLevelPath))
                    {
                        clanComponent.ClanRaidManager.ActiveRaid.Attempts.Add(scene.CurrentLevelPath, 0);
                    }
                    clanComponent.ClanRaidManager.ActiveRaid.Attempts[scene.CurrentLevelPath] += 1;
                }

                // Calculate overall damage
                JsonValue data = new JsonValue();
                int index = 0;
                // Keys are the building's position in buildingComponents as a string. index also
                // moves past buildings with no HealthComponent, so keys can skip numbers: if the
                // second building has none, the keys are "0", "2" and so on.
                Dictionary<string, object> buildingsHealth = new Dictionary<string, object>();
                double totalMaxHealth = 0;
                double totalCurrentHealth = 0;
                double totalMaxHealthNoTraps = 0;
                double totalCurrentHealthNoTraps = 0;
                List<BuildingComponent> buildingComponents = scene.Root.AllComponents.OfType<BuildingComponent>().ToList();
                foreach (BuildingComponent component in buildingComponents)
                {
                    HealthComponent healthComponent = component.GetComponent<HealthComponent>();
                    if (healthComponent != null)
                    {
                        buildingsHealth.Add(index.ToString(), isStartOfRaid ? healthComponent.StartHealthRatio : healthComponent.CurrentHealthRatio);
                        // At raid start, health is rebuilt from the start ratio and not read from
                        // Health. For example, ratio 0.5 and MaxHealth 200 give 100.
                        float currentBuildingCurrentHealth = isStartOfRaid ? healthComponent.StartHealthRatio * healthComponent.MaxHealth : healthComponent.Health;
                        totalMaxHealth += healthComponent.MaxHealth;
                        totalCurrentHealth += currentBuildingCurrentHealth;

                        // Check if the building counts for the points
                        if (component.RaidScore > 0)
                        {
                            // Only buildings with a positive RaidScore go into the no-traps
                            // totals. The overall totals above include every building that has
                            // health.
                            totalMaxHealthNoTraps += healthComponent.MaxHealth;
                            totalCurrentHealthNoTraps += currentBuildingCurrentHealth;
                        }
                    }
                    index++;
                }

                // Worked example: total max 1000 and current 750 give damage 250 and a fraction of
                // 0.25. With no health at all, the guard keeps the fraction at 0 instead of
                // dividing by zero.
                double overallDamage = totalMaxHealth - totalCurrentHealth;
                double overallDamagePct = 0f;
                if (totalMaxHealth > 0f)
                {
                    overallDamagePct = overallDamage / totalMaxHealth;
                }

                double overallDamageNoTraps = totalMaxHealthNoTraps - totalCurrentHealthNoTraps;
                double overallDamageNoTrapsPct = 0f;
                if (totalMaxHealthNoTraps > 0f)
                {
                    overallDamageNoTrapsPct = overallDamageNoTraps / totalMaxHealthNoTraps;
                }

                // The crystal fields stay null when no building matches the name below. Only the
                // two damage fractions are always set.
                CrystalRaidMapStats mapStats = new CrystalRaidMapStats();

                // Compute crystal health and index.
                BuildingComponent crystalBuilding = buildingComponents.FirstOrDefault(x => x.BuildingName == "Special11");
                mapStats.OverallDamage = (float)overallDamagePct;
                mapStats.OverallDamageWithoutTraps = (float)overallDamageNoTrapsPct;

                if (crystalBuilding != null)
                {
                    // This is the position in the same list that gave the buildingsHealth keys, so
                    // CrystalIndex matches the crystal's key in the level status.
                    int crystalIndex = buildingComponents.IndexOf(crystalBuilding);
                    // Like the per-building values above, this uses the start ratio at raid start.
                    HealthComponent crystalHealth = crystalBuilding.GetComponent<HealthComponent>();
                    mapStats.CrystalHealthRatio = isStartOfRaid ? crystalHealth.StartHealthRatio : crystalHealth.CurrentHealthRatio;
                    mapStats.CrystalIndex = crystalIndex;
                }

                // Update raid stats
                clanComponent.ClanRaidManager.ActiveRaid.SetLevelStatus(id, buildingsHealth);
                // Start stats and after-attempt stats are stored by separate calls, so a later
                // attempt does not overwrite the baseline taken at raid start.
                if (isStartOfRaid)
                {
                    clanComponent.ClanRaidManager.ActiveRaid.SetCrystalRaidStatsAtStart(id, mapStats);
                }
                else
                {
                    clanComponent.ClanRaidManager.ActiveRaid.SetCrystalRaidStats(id, mapStats);
                }

                GameTrackingManagerComponent analyticsManager = player.GetComponent<GameTrackingManagerComponent>();
                if (!isStartOfRaid && (analyticsManager != null))
                {
                    analyticsManager.TrackRaidProgress(clanComponent.ClanRaidManager.ActiveRaid.EventId, clanComponent.ClanRaidManager.ActiveRaid.Revision);
                }
            }

            /// <summary>
            /// Sets the cooldown deadline to the commander's timestamp plus AttackCooldown seconds
            /// from the configuration at ConfigIndex. If the event is no longer found, the old
            /// deadline stays as it is.
            /// </summary>
            public void UpdateRaidCannotAttackUntil(Scene scene)
            {
                ForgottenCityEvent raidEvent = GetEvent(scene);

                if (raidEvent != null)
                {
                    Int32 raidCooldown = raidEvent.Configurations[ConfigIndex].AttackCooldown;
                    RaidCannotAttackUntil = scene.Commander.TimeStamp.AddSeconds(raidCooldown);
                }
            }

            public void ClearRaidCannotAttackUntil(Scene scene)
            {
                // Setting the deadline to the current timestamp makes GetRaidCannotAttackUntil
                // return zero, so no cooldown remains.
                RaidCannotAttackUntil = scene.Commander.TimeStamp;
            }

            public TimeSpan GetRaidCannotAttackUntil(Scene scene)
            {
                // The result is positive while the cooldown is still running and zero or negative
                // once the deadline has passed.
                return RaidCannotAttackUntil - scene.Commander.TimeStamp;
            }

            /// <summary>
            /// Per-map result stored on the raid. The damage values are fractions from 0 to 1, not
            /// percentages.
            /// </summary>
            public class CrystalRaidMapStats
            {
                public Nullable<float> CrystalHealthRatio = null;
                public Nullable<int> CrystalIndex = null;
                public float OverallDamage = 0.0f;
                public float OverallDamageWithoutTraps = 0.0f;
            }
        }

        /// <summary>
        /// Holds the clan's current raid and the last revision seen for each raid event. It raises
        /// events when a raid is joined, ended, changed or reaches a milestone.
        /// </summary>
        public class RaidManager
        {
            [Scriptable]
            public event EventHandler<RaidEndedArgs> OnRaidEnded;

            [Scriptable]
            public event EventHandler<ForgottenCityEvent> OnRaidChangesReceived;

            [Scriptable]
            public event EventHandler<RaidMilestoneArgs> OnRaidReachedMilestone;

            [Scriptable]
            public event EventHandler<RaidJoinedArgs> OnRaidJoined;

            /// <summary>
            /// Set by StopRaid(bool) and cleared by OnConstantUpdate once a milestone listener has
            /// been told.
            /// </summary>
            private ForgottenCityEvent PreviousRaidEvent;

            private int PreviousRaidEventDifficulty;

            public RaidStatus ActiveRaid { get; set; }
            public List<RaidEventInfo> ReceivedRaids { get; set; }

            //Tutorial 
            public bool HasShownRaidTutorial { get; set; }

            //Tutorial 
            [DoNotSerialize]
            public bool HasTriggeredRaidTutorialOnClient { get; set; }

            [DoNotSerialize]
            public bool HasActiveRaid
            {
                get
                {
                    // A raid whose event has left the in-progress set no longer counts as active,
                    // even though ActiveRaid is still set.
                    return (ActiveRaid != null) && ActiveRaid.Valid && IsRaidAvailable(ActiveRaid.EventId);
                }
            }

            [DoNotSerialize]
            public ClanComponent ClanComponent { get; set; }

            [DoNotSerialize]
            public List<JsonValue> LastRaidEndedCustomParams { get; set; }

            [DoNotSerialize]
            public bool HasPendingRaidChanges { get; set; }

            public RaidManager()
            {
                ReceivedRaids = new List<RaidEventInfo>();
            }

            public void OnConstantUpdate()
            {
                // The milestone is sent on a later update, not during StopRaid. If no handler is
                // attached, PreviousRaidEvent is not cleared and the notice waits until one is.
                if ((PreviousRaidEvent != null) && (OnRaidReachedMilestone != null))
                {
                    OnRaidReachedMilestone(this,new RaidMilestoneArgs() { Raid = PreviousRaidEvent, Milestone = PreviousRaidEventDifficulty });
                    PreviousRaidEvent = null;
                }
            }

            /// <summary>
            /// A new raid can start only when no raid is active and the given id is among the
            /// in-progress events.
            /// </summary>
            public bool CanStartRaid(String raidId)
            {
                
                if (HasActiveRaid)
                    return false;
                if (!IsRaidAvailable(raidId))
                    return false;
                return true;
            }

            public bool StartOrUpdateRaid (String raidId, int configIndex, int instance, bool automatic)
            {
                return StartOrUpdateRaid(GetRaid(raidId), configIndex, instance, automatic);
            }

            /// <summary>
            /// Works only in the Build phase. If the active raid matches on raid id, config index,
            /// instance and clan id, the existing RaidStatus and its collected stats are kept and
            /// OnRaidJoined is not raised. Otherwise a new RaidStatus replaces the old one. It
            /// returns true in both cases.
            /// </summary>
            public bool StartOrUpdateRaid(ForgottenCityEvent raid, int configIndex, int instance, bool automatic)
            {
                if (raid == null)
                    return false;
                PhaseComponent phase = ClanComponent.Scene.GetGlobalComponent<PhaseComponent>();
                if (phase.CurrentPhase != PhaseComponent.Phase.Build)
                {
                    return false;
                }
                bool raidUnchanged = false;
                if (HasActiveRaid)
                    raidUnchanged = ActiveRaid.IsSameRaid(raid.Id, configIndex, instance, this.ClanComponent.Id);
                if (!raidUnchanged)
                    ActiveRaid = new RaidStatus(raid, configIndex, instance, this.ClanComponent.Id);
                if (!raidUnchanged && OnRaidJoined != null)
                    OnRaidJoined(this, new RaidJoinedArgs() { Raid = raid, AutomaticJoin = automatic });

                return true;
            }

            /// <summary>
            /// Works only in the Build phase and with customParams that pass
            /// ProcessRaidDataInformation, which here does not update map pieces. Each accepted
            /// payload is appended to LastRaidEndedCustomParams. The reward popup is queued
            /// whatever ClaimRaidRewards returns. This overload does not clear ActiveRaid;
            /// StopRaid(bool) does that.
            /// </summary>
            public bool StopRaid(List<Reward> rewards, JsonValue customParams)
            {
                PhaseComponent phase = ClanComponent.Scene.GetGlobalComponent<PhaseComponent>();
                if (phase.CurrentPhase != PhaseComponent.Phase.Build)
                    return false;

                // To grant rewards, valid raid information must be sent in.
                if (customParams == null)
                    return false;

                customParams = ProcessRaidDataInformation(customParams, false);
                // Invalid data sent in.
                if (customParams == null)
                    return false;
                if (LastRaidEndedCustomParams == null)
                {
                    LastRaidEndedCustomParams = new List<JsonValue>();
                }
                LastRaidEndedCustomParams.Add(customParams);

                ClaimRaidRewards(rewards, customParams);
                UnlockNotificationComponent unlockNotification = ClanComponent.GetComponent<UnlockNotificationComponent>();
                if (unlockNotification != null)
                {
                    unlockNotification.QueueNonSerializablePopupImmediately("SHOW_CRYSTALRAID_REWARD_MENU",
                        UnlockNotificationComponent.PopupPriority.Other,
                        new Dictionary<string, object>());
                }

                if (customParams.Has("GiftedRaid"))
                {
                    var giftedRaid = customParams["GiftedRaid"];
                    if (giftedRaid.Has("RaidCitiesDamage") && giftedRaid.Has("HighestTierRaidCitiesDamage") && giftedRaid.Has("difficulty"))
                    {
                        float raidCitiesDamage = (float)giftedRaid["RaidCitiesDamage"].AsFloat();
                        // The top-tier value is an integer divided by 100, so it compares on the
                        // same scale as RaidCitiesDamage. For example, 75 becomes 0.75, and a
                        // damage of 0.8 then counts as a completed raid.
                        float highestTierRaidCitiesDamage = giftedRaid["HighestTierRaidCitiesDamage"].AsInt() / 100.0f;
                        String difficulty = giftedRaid["difficulty"].AsString();
                        if (raidCitiesDamage >= highestTierRaidCitiesDamage)
                        {
                            var highestDifficulty = ForgottenCityEvent.GetRaidDifficultyEnum(difficulty);
                            // Completed raids are counted per difficulty enum. The first
                            // completion of a difficulty adds the key with 0, and the increment
                            // makes it 1.
                            if (!ClanComponent.NumberOfCompletedRaids.ContainsKey(highestDifficulty))
                                ClanComponent.NumberOfCompletedRaids.Add(highestDifficulty, 0);
                            ClanComponent.NumberOfCompletedRaids[highestDifficulty]++;
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Stores the ending raid's event and difficulty for the delayed milestone in
            /// OnConstantUpdate, then clears ActiveRaid before raising OnRaidEnded with the old
            /// status.
            /// </summary>
            public void StopRaid(bool mustDestroy)
            {
                if (ActiveRaid == null)
                    return;
                RaidStatus previousRaid = ActiveRaid;
                PreviousRaidEvent = ActiveRaid.GetEvent(ClanComponent.Scene);
                if (PreviousRaidEvent != null)
                {
                    // The difficulty is read from the configuration at the ending raid's
                    // ConfigIndex. It must be read before ActiveRaid is cleared.
                    PreviousRaidEventDifficulty = (int) PreviousRaidEvent.Configurations[ActiveRaid.ConfigIndex].Difficulty;
                }
                ActiveRaid = null;
                
                if (OnRaidEnded != null)
                    OnRaidEnded(this, new RaidEndedArgs() { Raid = previousRaid, WasDestroyed = mustDestroy });
            }

            public bool CanPlayRaidMission()
            {
                return HasActiveRaid;
            }

            /// <summary>
            /// Accepts either a guild object that has an "Id" or a wrapper with RaidInfos.Raid, or
            /// both. With both, the raid fields are merged into the object that was passed in. It
            /// returns the combined JSON, or null when neither part is present or the Id belongs to
            /// another clan. When a RaidDataComponent exists, it also receives the data.
            /// </summary>
            public JsonValue ProcessRaidDataInformation(JsonValue data, bool updateMapPieces = true)
            {
                if (data == null)
                    return null;
                // guildData is the same object as data, not a copy, so the merge below changes the
                // caller's JSON.
                JsonValue guildData = null;
                if (data.Has("Id"))
                {
                    guildData = data;
                }
                // raidData stays null unless both "RaidInfos" and its "Raid" child are present.
                JsonValue raidData = null;
                if (data.Has("RaidInfos"))
                {
                    if (data["RaidInfos"].Has("Raid"))
                        raidData = data["RaidInfos"]["Raid"];
                }
                // No information for guild nor raid, it is invalid.
                if (guildData == null && raidData == null)
                    return null;
                // merges json into the raid json
                if (guildData != null && raidData != null)
                    guildData.Merge(raidData);
                // If we did not have guild data, update it to be the raid data.
                if (guildData == null && raidData != null)
                    guildData = raidData;
                // IF the raid data we send belongs to a guild that is not ours, it is invalid
                if (guildData.Has("Id") && this.ClanComponent.Id != guildData["Id"].AsString())
                    return null;
                // Valid guild id? Update the guild's center map data.
                if (updateMapPieces && ClanComponent.MyGuild != null)
                    ClanComponent.MyGuild.UpdateMapPieces(guildData, ClanComponent.Scene);

                // Populate the raid data component with the data
                RaidDataComponent raidDataComponent =
                    ClanComponent.Scene.GetGameplay().GetComponent<RaidDataComponent>();
                if (raidDataComponent != null)
                {
                    raidDataComponent.SetData(guildData);
                }
                return guildData;
            }

            // Notifies listeners about new or changed revisions of the in-progress raid events.
            public void TrackRaidEvents()
            {
                // Without a guild, nothing is compared and the pending flag is set. The flag is
                // cleared only after a full pass with a guild.
                if (!ClanComponent.HasGuild())
                {
                    HasPendingRaidChanges = true;
                    return;
                }
                // Check for changes on the ongoing raid.
                foreach(ForgottenCityEvent raidEvent in RaidsAvailable)
                {
                    // An event seen for the first time counts as changed, so its first appearance
                    // raises OnRaidChangesReceived. A known event counts as changed only when its
                    // revision differs.
                    bool eventChanged = true;
                    RaidEventInfo raidEventInfo = ReceivedRaids.FirstOrDefault(x => x.EventId == raidEvent.Id);
                    if (raidEventInfo != null)
                    {
                        if (raidEventInfo.Revision != raidEvent.Revision)
                        {
                            raidEventInfo.Revision = raidEvent.Revision;
                            if (HasActiveRaid && (ActiveRaid.EventId == raidEventInfo.EventId))
                            {
                                // The active raid copies the new revision, so the revision it
                                // reports to tracking stays current.
                                ActiveRaid.Revision = raidEventInfo.Revision;
                            }
                        }
                        else
                            eventChanged = false;
                    }
                    else
                    {
                        RaidEventInfo newInfo = new RaidEventInfo() { EventId = raidEvent.Id, Revision = raidEvent.Revision };
                        ReceivedRaids.Add(newInfo);
                    }
                    // Notify that we have a change in a guild raid event.
                    if (eventChanged && OnRaidChangesReceived != null)
                    {
                        OnRaidChangesReceived(this, raidEvent);
                    }
                }
                HasPendingRaidChanges = false;
            }

            public class RaidStartedArgs : EventArgs
            {
                public RaidStatus Raid { get; set; }
                public bool IsNew { get; set; }
            }

            public class RaidEndedArgs : EventArgs
            {
                public RaidStatus Raid { get; set; }
                public bool WasDestroyed { get; set; }
            }

            public class RaidMilestoneArgs : EventArgs
            {
                public ForgottenCityEvent Raid { get; set; }
                public int Milestone { get; set; }
            }

            public class RaidJoinedArgs : EventArgs
            {
                public ForgottenCityEvent Raid { get; set; }
                public bool AutomaticJoin { get; set; }
            }

            /// <summary>
            /// The last revision seen for one raid event, used by TrackRaidEvents to spot changes.
            /// </summary>
            public class RaidEventInfo
            {
                public string EventId { get; set; }
                public int Revision { get; set; }
            }

            public IEnumerable<ForgottenCityEvent> RaidsAvailable
            {
                get
                {
                    // The in-progress events are read from the scene on every access, with no
                    // caching. Each call to GetRaid or IsRaidAvailable queries the scene again.
                    return ClanComponent.Scene.TimeLimitedEvents.GetInProgressEvents<ForgottenCityEvent>();
                }
            }

            /// <summary>
            /// An empty reward list returns false and creates no chest. Without a GiftedRaid
            /// section, the id, config, instance, revision and damage keep the defaults set below.
            /// </summary>
            private bool ClaimRaidRewards(List<Reward> rewards, JsonValue custom )
            {
                if (!rewards.Any())
                    return false;
                var raidId = "X";
                var configIndex = "";
                var raidInstance = "";
                var raidRevision = "0";
                var damagePercent = 0;
                if (custom.Has("GiftedRaid"))
                {
                    var giftedRaid = custom["GiftedRaid"];
                    if (giftedRaid.Has("raidId")) raidId = giftedRaid["raidId"].AsString();
                    if (giftedRaid.Has("configIndex")) configIndex = giftedRaid["configIndex"].AsString();
                    if (giftedRaid.Has("raidInstance")) raidInstance = giftedRaid["raidInstance"].AsString();
                    if (giftedRaid.Has("revision")) raidRevision = giftedRaid["revision"].AsString();
                    // The damage fraction becomes a whole percent by truncation. For example,
                    // 0.456 gives 45.
                    if (giftedRaid.Has("RaidCitiesDamage"))    damagePercent = (int)(giftedRaid["RaidCitiesDamage"].AsFloat() * 100);
                }
                String debugText =  raidId + " " + raidRevision + " " 
                    + damagePercent + " config:" + configIndex + " instance:" + raidInstance;
                LootChestsComponent loot = this.ClanComponent.Scene.GetPlayer(false).GetComponent<LootChestsComponent>();
                // The last argument joins raid id, config index, instance and clan id with no
                // separators.
                loot.AddLootChestWithRewardList(rewards, GameTrackingManagerComponent.GameMode.GuildRaid.ToString(), LootChestsComponent.LootChestType.GuildRaid
                    , true, true, debugText, raidId + configIndex + raidInstance + ClanComponent.Id);
                return true;
            }

            public bool IsRaidAvailable(String raidId)
            {
                // A raid counts as available only while its event is among the in-progress events.
                return GetRaid(raidId) != null;
            }

            public ForgottenCityEvent GetRaid(String raidId)
            {
                return RaidsAvailable.FirstOrDefault(x => x.Id == raidId);
            }
        }

        /// <summary>
        /// Saved guild season progress. It keeps only the season's EventId and finds the live
        /// GuildSeason again through GetEvent.
        /// </summary>
        public class SeasonStatus
        {
            public string EventId { get; private set; }
            public string LeaderboardId { get; set; }
            public int Revision { get; set;} 
            public int NumMedals { get; set; }
            public int MedalsRequired { get; set; }
            public bool ClaimedRewards { get; set; }
            public bool IsValid { get; set; }

            // This constructor is needed for serialization purposes
            public SeasonStatus()
            {
            }

            /// <summary>
            /// Copies the season's id, leaderboard and revision, starts at zero medals and marks
            /// the status valid.
            /// </summary>
            public SeasonStatus(GuildSeason season)
            {
                EventId = season.Id;
                LeaderboardId = season.LeaderboardId;
                Revision = season.Revision;
                NumMedals = 0;
                MedalsRequired = 3000;
                IsValid = true;
            }

            public GuildSeason GetEvent(Scene scene)
            {
                return scene.TimeLimitedEvents.GetEventById<GuildSeason>(EventId);
            }

            public bool IsFinished(Scene scene)
            {
                // A season whose event is no longer found counts as not finished.
                GuildSeason guildSeason = GetEvent(scene);
                if ((guildSeason != null) && guildSeason.IsFinished)
                {
                    return true;
                }
                return false;
            }
        }
    }
}
