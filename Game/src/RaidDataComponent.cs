/*
 * Holds the raid JSON for the scene, taken from ProfileComponent at creation or passed to SetData.
 * Its typed accessors return defaults when the data or a key is absent. ProcessRaidData runs on
 * start and after each data change: it syncs the clan's raid manager, pre-damages scene buildings
 * from the mission's level status in the attack phase, and reports a raid join once. Clan and HUD
 * are only resolved in OnStart, so processing before then still pre-damages buildings but leaves
 * the raid manager untouched.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Game;
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Utils/Raid Data")]
    class RaidDataComponent : Component
    {
        /// <summary>
        /// Null until OnCreate or SetData runs; the accessors check it before reading.
        /// </summary>
        JsonValue raidInfo;

        #region Properties

        public JsonValue RaidInfo
        {
            get { return raidInfo; }
            private set { raidInfo = value; }
        }

        public bool IsValid
        {
            // Returns false when there is no data or no IsValid key.
            get { return RaidInfo != null && RaidInfo.Has("IsValid") ? RaidInfo["IsValid"].AsBool() : false; }
        }

        public bool IsFinished
        {
            get { return RaidInfo != null && RaidInfo.Has("IsFinished") ? RaidInfo["IsFinished"].AsBool() : false; }
        }

		/// <summary>
		/// Returns 0 when there is no data or no such key.
		/// </summary>
		public float CitiesPourcentageDestroyed
		{
			get { return RaidInfo != null && RaidInfo.Has("CitiesPourcentageDestroyed") ? RaidInfo["CitiesPourcentageDestroyed"].AsFloat() : 0; }
		}
        
		public string RaidMissionId
        {
            get { return RaidInfo != null && RaidInfo.Has("RaidMissionId") ? RaidInfo["RaidMissionId"].AsString() : null; }
        }

        /// <summary>
        /// Splits RaidMissionId at its last underscore, so "abc_2" gives mission "abc" and index 2.
        /// The index runs across crystals first and then cities as one sequence: with 3 crystal
        /// entries, index 4 is the second city. The entry must also name the same mission and
        /// contain stats.levelStatus.
        /// </summary>
        public JsonValue LevelStatus
        {
            get
            {
                // An underscore at position 0 is rejected, and a non-numeric suffix makes
                // int.Parse throw.
                if (RaidInfo != null && RaidMissionId != null && RaidMissionId.LastIndexOf('_') > 0)
                {
                    string raidId = RaidMissionId.Substring(0, RaidMissionId.LastIndexOf('_'));
                    int raidIndex = int.Parse(RaidMissionId.Substring(RaidMissionId.LastIndexOf('_') + 1));

                    // This counter is not reset between the crystals and cities loops, which is
                    // what joins them into one index range.
                    int indexMission = 0;
                    if (RaidInfo.Has("crystals"))
                    {
                        foreach (JsonValue crystalMission in RaidInfo["crystals"])
                        {
                            if (raidIndex == indexMission && crystalMission.Has("mission") && crystalMission["mission"].AsString() == raidId
                                && crystalMission.Has("stats") && crystalMission["stats"].Has("levelStatus"))
                            {
                                return crystalMission["stats"]["levelStatus"];
                            }
                            indexMission++;
                        }
                    }

                    if (RaidInfo.Has("cities"))
                    {
                        foreach (JsonValue cityMission in RaidInfo["cities"])
                        {
                            if (raidIndex == indexMission && cityMission.Has("mission") && cityMission["mission"].AsString() == raidId
                                && cityMission.Has("stats") && cityMission["stats"].Has("levelStatus"))
                            {
                                return cityMission["stats"]["levelStatus"];
                            }
                            indexMission++;
                        }
                    }
                }

                return null;
            }
        }
        
        public string RaidId
		{
            get { return RaidInfo != null && RaidInfo.Has("raidId") ? RaidInfo["raidId"].AsString() : null; }
		}

        public int ConfigIndex
		{
            get { return RaidInfo != null && RaidInfo.Has("configIndex") ? RaidInfo["configIndex"].AsInt() : 0; }
		}
        
		public int RaidInstance
        {
            get { return RaidInfo != null && RaidInfo.Has("raidInstance") ? RaidInfo["raidInstance"].AsInt() : 0; }
        }
        
		public string GuildId
        {
            get { return RaidInfo != null && RaidInfo.Has("Id") ? RaidInfo["Id"].AsString() : null; }
        }

        /// <summary>
        /// Nullable, so a missing count can be told apart from a count of 0.
        /// </summary>
        public int? MapPieces
        {
            get { return RaidInfo != null && RaidInfo.Has("MapPieces") ? new int?(RaidInfo["MapPieces"].AsInt()) : null; }
        }
        
		/// <summary>
		/// Returns DateTime.MinValue when there is no data or no key, the same as EndDate.
		/// </summary>
		public DateTime StartDate
        {
            get { return RaidInfo != null && RaidInfo.Has("startDate") ? RaidInfo["startDate"].AsDateTime() : DateTime.MinValue; }
        }

        public DateTime EndDate
        {
            get { return RaidInfo != null && RaidInfo.Has("endDate") ? RaidInfo["endDate"].AsDateTime() : DateTime.MinValue; }
        }

		/// <summary>
		/// Requires RaidInfo to be set. Returns the stats of the mission at raidIndex inside the
		/// raidType array, or null when the type, the entry or its stats are missing.
		/// </summary>
		public JsonValue GetMissionInfo(string raidType, int raidIndex)
		{
			if (RaidInfo.Has(raidType))
			{
				JsonValue mission = RaidInfo.GetValue(raidType).GetValueAtIndex(raidIndex);
				if (mission != null && mission.Has("stats"))
				{
					return mission.GetValue("stats");
				}
			}

            return null;
		}

        /// <summary>
        /// Resolved in OnStart from the player object; null when the scene has no player.
        /// </summary>
        public ClanComponent Clan { get; private set; }
        public HUDComponent HUD { get; private set; }
        public PlayerProfileComponent PlayerProfile { get; private set; }

        #endregion

        public RaidDataComponent()
        {
        }

        /// <summary>
        /// Replaces the whole data set, then reprocesses it.
        /// </summary>
        public void SetData(JsonValue raidInfo)
        {
            RaidInfo = raidInfo;
            ProcessRaidData();
        }

        /// <summary>
        /// Copies only the entry under id.MissionId from raidInfo into the existing data, so
        /// RaidInfo must already be set.
        /// </summary>
        public void SetHackData(RaidMissionId id, JsonValue raidInfo )
        {
            RaidInfo[id.MissionId] = raidInfo[id.MissionId];
            ProcessRaidData();
        }

        /// <summary>
        /// Takes the profile's raid data and clears it there, so the same data is not handed out
        /// again.
        /// </summary>
        protected override void OnCreate()
        {
            ProfileComponent profile = Scene.GetGlobalComponent<ProfileComponent>();
            RaidInfo = profile.RaidData;
            profile.RaidData = null;
        }
        
		/// <summary>
		/// References are resolved before ProcessRaidData because UpdateRaid and the tracking code
		/// depend on Clan and HUD.
		/// </summary>
		public override void OnStart()
        {
            GameObject player = Scene.GetPlayer();
            GameObject gameplayGO = Scene.GetGameplay();
            
            PlayerProfile = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
            Clan = player != null ? player.GetComponent<ClanComponent>() : null;
            HUD = gameplayGO != null ? gameplayGO.GetComponent<HUDComponent>() : null;
            ProcessRaidData();
        }

        void ProcessRaidData()
        {
            GameObject player = Scene.GetPlayer();
            GameObject gameplayGO = Scene.GetGameplay();

            // Runs before the IsValid check, so invalid data can still stop an active raid.
            UpdateRaid();

            if (IsValid)
            {
                // Requires a PhaseComponent in the scene.
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
                {
                    JsonValue levelStatus = LevelStatus; 
                    if (levelStatus == null)
                    {
                        return;
                    }

                    // The order of buildings in AllComponents defines the indexes used as
                    // levelStatus keys.
                    List<BuildingComponent> sceneBuildings = Scene.Root.AllComponents.OfType<BuildingComponent>().ToList();
                                        
                    int index = 0;
                    // Keys are building indexes as decimal strings and values are health ratios;
                    // {"0":0.5} sets building 0's start health ratio to 0.5. At most as many keys
                    // as there are buildings are read, and out-of-range indexes are skipped.
                    foreach (string id in levelStatus.Keys())
                    {
                        if ( index >= sceneBuildings.Count )
                        {
                            break;
                        }

                        int buildingId = Convert.ToInt32(id, System.Globalization.CultureInfo.InvariantCulture);
                        float healthPct = levelStatus[id].AsFloat();
                        HealthComponent healthComponent = buildingId >= 0 && buildingId < sceneBuildings.Count ? sceneBuildings[buildingId].GetComponent<HealthComponent>() : null;
                        if (healthComponent != null)
                        {
                            healthComponent.StartHealthRatio = healthPct;
                            healthComponent.PreDamageBuilding();
                        }
                        index++;
                    }
                }

                // Once tracked, the raid's WasStarted flag is cleared, so the join is reported
                // only once per started raid.
                if (Clan != null && Clan.ClanRaidManager.ActiveRaid != null)
                {
                    AttackPhaseComponent attackpc = gameplayGO != null ? gameplayGO.GetComponent<AttackPhaseComponent>() : null;
                    if (attackpc != null && attackpc.IsGuildRaid && Clan != null && Clan.ClanRaidManager.HasActiveRaid)
                    {
                        if (Clan.ClanRaidManager.ActiveRaid.WasStarted)
                        {
                            GameTrackingManagerComponent gtmc = player.GetComponent<GameTrackingManagerComponent>();
                            if (gtmc != null )
                            {
                                gtmc.TrackRaidJoined(Clan.ClanRaidManager.ActiveRaid.EventId, Clan.ClanRaidManager.ActiveRaid.Revision, true);
                            }
                            Clan.ClanRaidManager.ActiveRaid.WasStarted = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For a guild raid with an active raid, recomputes the stats of the profile's current raid
        /// mission after all components have started.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();
            GameObject gameplayGO = Scene.GetGameplay();
            GameObject player = Scene.GetPlayer();

            PlayerProfileComponent profile = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
            ClanComponent clan = player != null ? player.GetComponent<ClanComponent>() : null;
            AttackPhaseComponent attackpc = gameplayGO != null ? gameplayGO.GetComponent<AttackPhaseComponent>() : null;

            if (attackpc != null && attackpc.IsGuildRaid && clan != null  && clan.ClanRaidManager.HasActiveRaid)
            {
                RaidMissionId id = new RaidMissionId(profile.CurrentRaidMissionScene, profile.CurrentRaidMissionIndex);
                clan.ClanRaidManager.ActiveRaid.CalculateStats(Scene, id, true);
            }
        }

        /// <summary>
        /// Handles three cases: invalid data stops any active raid; finished data stops it only if
        /// it is the same raid by id, config index, instance and guild id; otherwise an available
        /// raid is started or updated, given the destruction percentage, and the HUD is notified.
        /// </summary>
        private void UpdateRaid()
        {
            if (Clan == null)
            {
                return;
            }

            if (!IsValid)
            {
                Clan.ClanRaidManager.StopRaid(false);
            }
            else if (IsFinished)
            {
                if (Clan.ClanRaidManager.HasActiveRaid && Clan.ClanRaidManager.ActiveRaid.IsSameRaid(RaidId, ConfigIndex, RaidInstance, GuildId))
                {
                    Clan.ClanRaidManager.StopRaid(false);
                }
            }
            else if (Clan.ClanRaidManager.IsRaidAvailable(RaidId))
            {
                ForgottenCityEvent raid = Clan.ClanRaidManager.GetRaid(RaidId); 
                Clan.ClanRaidManager.StartOrUpdateRaid(raid, ConfigIndex, RaidInstance, true);
				// Relies on StartOrUpdateRaid having set ActiveRaid.
				Clan.ClanRaidManager.ActiveRaid.CitiesPourcentageDestroyed = CitiesPourcentageDestroyed;

                if (HUD != null)
                    HUD.DispatchEvent("RAID_DATA_REFRESHED", null);
            }
        }
    }
}
