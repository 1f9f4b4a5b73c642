/*
 * Keeps part of a player profile: snapshots of last-known building levels, resources and troop
 * levels, PvP limits read from database tables, neutral PvE settings, and one-time tutorial
 * trigger flags with their scriptable events. The table-backed getters look up a row keyed by the
 * player's KeepLevel and fall back to a fixed default when the table is absent. Every RPC setter
 * calls this.Command with its own method name and argument first, and applies the new value
 * locally only when that call returns true. Tutorial progress is the one value guarded so it can
 * only move forward.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using Game;

namespace Game
{
    partial class PlayerProfileComponent : PropertyTableComponent
    {
        public int MapPiecesWonDuringBattle { get; set; } = 0;
        /// <summary>
        /// Starts at -1 and, because its setter is private, changes only through
        /// SetLastKeepLevelUnlockCheck.
        /// </summary>
        public int LastKeepLevelUnlockCheck { get; private set; } = -1;
        public List<CurrencyAmount> AttackCostCurrency { get; set; } = new List<CurrencyAmount>();
        public int LastNumberOfTrainingGrounds { get; set; } = 0;

        /// <summary>
        /// Marked DoNotSerialize and starts as null, so readers must cope with a null list.
        /// </summary>
        [DoNotSerialize]
        public List<int> VanguardResources { get; private set; } = null;
        public int LastKnownKeepLevel { get; set; } = 0;
        public int LastKnownBarrackLevel { get; set; } = 0;
        public int LastKnownBlacksmithLevel { get; set; } = 0;
        public int LastKnownHeroAltarLevel { get; set; } = 0;
        public int LastKnownGuildBoatLevel { get; set; } = 0;
        public List<int> LastSavedResourcesAmount { get; set; } = new List<int>();
        public List<int> LastSavedResourcesCapacity { get; set; } = new List<int>();
        public List<int> LastSavedResourcesProtectedByKeep { get; set; } = new List<int>();
        public List<int> LastSavedResourcesProductionPerHour { get; set; } = new List<int>();
        public Dictionary<Template, int> LastKnownTroopLevels { get; set; } = new Dictionary<Template, int>();
        public bool LastKnownCanHavePets { get; set; } = false;
        public float LastKnownPetRespawnTime { get; set; } = 0.0f;

        /// <summary>
        /// Browsable(false) hides these two lists from property grids that honour
        /// System.ComponentModel attributes.
        /// </summary>
        [Browsable(false)]
        public List<string> AlreadyUnlockedTroops { get; set; } = new List<string>();
        [Browsable(false)]
        public List<string> AlreadyUnlockedBuildings { get; set; } = new List<string>();

        /// <summary>
        /// Starts as null, unlike the other lists here, which start empty.
        /// </summary>
        public List<BonusInfo> Bonus { get; set; } = null;

        public int NumberOfDefeatToDisplayHireArchersPopup { get; set; } = 2;
        [LocalizationString]
        public string ExtraDefensePopupTitle { get; set; } = "";
        public string ExtraDefensePopupIcon { get; set; } = "";
        [LocalizationString]
        public string ExtraDefensePopupShort { get; set; } = "";
        [LocalizationString]
        public string ExtraDefensePopupDescription { get; set; } = "";

        /// <summary>
        /// Reads NumberOfPVPOpponents from the PVPOpponentsPerKeepLevel row whose KeepLevel matches
        /// this profile, then caps it by Opponents.Count. Example: the table gives 5 and Opponents
        /// holds 3, so the result is 3. Without the table the result is 0.
        /// </summary>
        public int MaxPVPOpponents
        {
            get 
            {
                int maximumNumberOfOpponents = 0;

                var phase = Scene.GetGlobalComponent<PhaseComponent>();

                Database.Table pvpOpponentsPerKeepLevelTable;
                if (Database.Tables.TryGetValue("PVPOpponentsPerKeepLevel", out pvpOpponentsPerKeepLevelTable))
                {
                    int maxPvpOpponents = Convert.ToInt32(pvpOpponentsPerKeepLevelTable.GetCellByFieldValue("KeepLevel", KeepLevel,
                        "NumberOfPVPOpponents"), CultureInfo.InvariantCulture);
                    maximumNumberOfOpponents = GameMath.Min(Opponents.Count, maxPvpOpponents);
                }

                return maximumNumberOfOpponents; 
            }
        }

        /// <summary>
        /// Seconds or units as stored in the PVPNodeRespawn column of the row for the current
        /// KeepLevel; 0 when the table is absent.
        /// </summary>
        public int PvPRespawnTime
        {
            get
            {
                int respawnTime = 0;

                var phase = Scene.GetGlobalComponent<PhaseComponent>();

                Database.Table pvpOpponentsPerKeepLevelTable;
                if (Database.Tables.TryGetValue("PVPOpponentsPerKeepLevel", out pvpOpponentsPerKeepLevelTable))
                {
                    respawnTime = Convert.ToInt32(pvpOpponentsPerKeepLevelTable.GetCellByFieldValue("KeepLevel", KeepLevel,
                            "PVPNodeRespawn"), CultureInfo.InvariantCulture);
                }

                return respawnTime;
            }
        }

        /// <summary>
        /// Always reads the row with ID 1, so the threshold does not depend on keep level; 0 when
        /// the table is absent.
        /// </summary>
        public int EndOfSeasonMedalThreshold
        {
            get
            {
                int endOfSeasonMedalThreshold = 0;

                Database.Table endOfSeasonMedalThresholdTable;
                if (Database.Tables.TryGetValue("EndOfSeasonMedalThreshold", out endOfSeasonMedalThresholdTable))
                {
                    endOfSeasonMedalThreshold = Convert.ToInt32(endOfSeasonMedalThresholdTable.GetCellByFieldValue("ID", 1,
                        "Threshold"), CultureInfo.InvariantCulture);
                }

                return endOfSeasonMedalThreshold;
            }
        }

        /// <summary>
        /// The table is a grid: the row is chosen by the opponent's keep level and the column is
        /// named by this player's own KeepLevel as text. Example: own level 4 against opponent
        /// level 6 reads row ID 6, column "4". Returns 1.0 when the table is absent.
        /// </summary>
        public double GetPvPResourcePercentage(int opponentKeepLevel)
        {
            double percentage = 1.0;

            Database.Table keeplevelMedalTrophyTable;
            if (Database.Tables.TryGetValue("MedalDropPrevention", out keeplevelMedalTrophyTable))
            {
                percentage = Convert.ToDouble(keeplevelMedalTrophyTable.GetCellByFieldValue("ID", opponentKeepLevel,
                    KeepLevel.ToString()), CultureInfo.InvariantCulture);
            }

            return percentage;    
        }

        public float NumberOfHoursBetweenNewNeutralPVE { get; set; } = 12.0f;
        public int NumberOfConcurrentNeutralPVE { get; set; } = 2;
        public int NumberOfPreviousKeepLevelsToConsider { get; set; } = 1;
        public int NumberOfNextKeepLevelsToConsider { get; set; } = 1;
        public int NeutralPvERespawnTime { get; set; } = 120;
        /// <summary>
        /// Initialised to the local clock time when the component is constructed.
        /// </summary>
        public DateTime LastNewNeutralPVEAdded { get; private set; } = DateTime.Now;
        public Dictionary<string, NeutralPVEInfo> CurrentNeutralPVEs { get; private set; } = new Dictionary<string, NeutralPVEInfo>();

        public bool TriggeredFirstTimeUserScene { get; set; } = false;
        public bool TriggeredQuestMenuOpenedFirstTime { get; set; } = false;
        public bool TriggeredQuestMenuClosedFirstTime { get; set; } = false;
        public bool TriggeredMapViewOpenedFirstTime { get; set; } = false;
        public bool TriggeredMapViewClosedFirstTime { get; set; } = false;
        public bool TriggeredCardKeeperOpenedFirstTime { get; set; } = false;
        public bool TriggeredCardKeeperClosedFirstTime { get; set; } = false;
        public bool TriggeredCardCrafterOpenedFirstTime { get; set; } = false;
        public bool TriggeredDefenseDefeatFirstTime { get; set; } = false;
        public bool TriggeredHireArchersHint { get; set; } = false;
        /// <summary>
        /// Indexed by chapter ID; SetChapterMapOpenedFirstTime grows it on demand, so its length
        /// can be shorter than the number of chapters.
        /// </summary>
        public List<bool> TriggeredChapterMapOpenedFirstTime { get; set; } = new List<bool>();
        public bool TriggeredMissingResourcesFirstTime { get; set; } = false;
        public bool TriggeredCardCrafterUpgradeFirstTime { get; set; } = false;
        /// <summary>
        /// Only moves forward, because SetLastTutorialStepReachedCommand rejects smaller steps.
        /// </summary>
        public int LastTutorialStepReached { get; private set; } = 0;
        /// <summary>
        /// -1 is the starting value before any PvE win index has been tracked.
        /// </summary>
        public int TrackLastPveWonIndex { get; set; } = -1;

        public event EventHandler OnPveBattleIndexChanged;

        /// <summary>
        /// Command runs before the local assignment; when it returns false the method returns false
        /// and LastKeepLevelUnlockCheck keeps its old value.
        /// </summary>
        [RPC]
        public bool SetLastKeepLevelUnlockCheck(int lastLevel)
        {
            if (!this.Command("SetLastKeepLevelUnlockCheck", lastLevel))
                return false;

            LastKeepLevelUnlockCheck = lastLevel;
            return true;
        }

        /// <summary>
        /// The flag setters below repeat the same Command-then-assign pattern; only the property
        /// written differs.
        /// </summary>
        [RPC]
        private bool SetTriggeredQuestMenuOpenedFirstTime(bool value)
        {
            if (!this.Command("SetTriggeredQuestMenuOpenedFirstTime", value))
                return false;

            TriggeredQuestMenuOpenedFirstTime = value;
            return true;
        }

        [RPC]
        private bool SetTriggeredQuestMenuClosedFirstTime(bool value)
        {
            if (!this.Command("SetTriggeredQuestMenuClosedFirstTime", value))
                return false;

            TriggeredQuestMenuClosedFirstTime = value;
            return true;
        }

        [RPC]
        private bool SetTriggeredMapViewOpenedFirstTime(bool value)
        {
            if (!this.Command("SetTriggeredMapViewOpenedFirstTime", value))
                return false;

            TriggeredMapViewOpenedFirstTime = value;
            return true;
        }

        [RPC]
        private bool SetTriggeredMapViewClosedFirstTime(bool value)
        {
            if (!this.Command("SetTriggeredMapViewClosedFirstTime", value))
                return false;

            TriggeredMapViewClosedFirstTime = value;
            return true;
        }

        [RPC]
        private bool SetTriggeredCardKeeperOpenedFirstTime(bool value)
        {
            if (!this.Command("SetTriggeredCardKeeperOpenedFirstTime", value))
                return false;

            TriggeredCardKeeperOpenedFirstTime = value;
            return true;
        }

        [RPC]
        private bool SetTriggeredCardKeeperClosedFirstTime(bool value)
        {
            if (!this.Command("SetTriggeredCardKeeperClosedFirstTime", value))
                return false;

            TriggeredCardKeeperClosedFirstTime = value;
            return true;
        }

        [RPC]
        public bool SetTriggeredCardCrafterOpenedFirstTime(bool value)
        {
            if (!this.Command("SetTriggeredCardCrafterOpenedFirstTime", value))
                return false;

            TriggeredCardCrafterOpenedFirstTime = value;
            return true;
        }

        /// <summary>
        /// Unlike the other setters it takes a chapter ID rather than a bool, and can only set a
        /// flag to true.
        /// </summary>
        [RPC]
        private bool SetChapterMapOpenedFirstTime(int chapterID)
        {
            if (!this.Command("SetChapterMapOpenedFirstTime", chapterID))
                return false;

            // Pads with false until chapterID is a valid index. Example: Count 1 and chapterID 3
            // adds three entries, making Count 4, then index 3 is set true. A negative ID skips
            // the loop and the indexer throws ArgumentOutOfRangeException.
            while (TriggeredChapterMapOpenedFirstTime.Count <= chapterID)
            {
                TriggeredChapterMapOpenedFirstTime.Add(false);
            }
            TriggeredChapterMapOpenedFirstTime[chapterID] = true;

            return true;
        }

        [RPC]
        public bool SetMissingResourcesFirstTime(bool value)
        {
            if (!this.Command("SetMissingResourcesFirstTime", value))
                return false;

            TriggeredMissingResourcesFirstTime = value;
            return true;
        }

        /// <summary>
        /// Entry point for scripts; the bool result of the command is discarded, so a rejected step
        /// is silent.
        /// </summary>
        [Scriptable]
        public void SetLastTutorialStepReached(int step)
        {
            SetLastTutorialStepReachedCommand(step);            
        }

        [RPC]
        private bool SetLastTutorialStepReachedCommand(int step)
        {
            // Checked before Command, so a smaller step is never sent; an equal step passes and is
            // sent again.
            if (step < LastTutorialStepReached) return false; // Block setting back steps

            if (!this.Command("SetLastTutorialStepReachedCommand", step))
                return false;
            
            LastTutorialStepReached = step;
            return true;
        }

        /// <summary>
        /// True only when the stored step equals finalTutorialStep exactly; a step past it returns
        /// false.
        /// </summary>
        public bool IsFirstLaunchTutorialDone()
        {
            return LastTutorialStepReached == finalTutorialStep;
        }

        /// <summary>
        /// Events that scripts can subscribe to for first-time interface moments; most carry plain
        /// EventArgs, while the tutorial-step and chapter-map events carry typed arguments.
        /// </summary>
        [Scriptable]
        public event EventHandler OnEnterUserSceneFirstTime;

        [Scriptable]
        public event EventHandler OnQuestMenuOpenedFirstTime;

        [Scriptable]
        public event EventHandler OnQuestMenuClosedFirstTime;

        [Scriptable]
        public event EventHandler OnMapViewOpenedFirstTime;

        [Scriptable]
        public event EventHandler OnMapViewClosedFirstTime;

        [Scriptable]
        public event EventHandler OnCardKeeperOpenedFirstTime;

        [Scriptable]
        public event EventHandler OnCardKeeperClosedFirstTime;

        [Scriptable]
        public event EventHandler OnCardCrafterOpened;

        [Scriptable]
        public event EventHandler OnShowResultScreenEnded; 

        [Scriptable]
        public event EventHandler OnFirstDefenseDefeat;

        [Scriptable]
        public event EventHandler<TutorialStepReachEventsArgs> OnLastTutorialStepReached;

        [Scriptable]
        public event EventHandler<ChapterMapViewOpened> OnChapterMapViewOpenedFirstTime;

        /// <summary>
        /// Created with the profile and replaceable only from inside the class, because its setter
        /// is private.
        /// </summary>
        public Rating GameRating { get; private set; } = new Rating();
    }
}
