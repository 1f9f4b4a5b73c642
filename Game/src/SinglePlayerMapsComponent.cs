/*
 * Builds the single player map catalogue when the scene starts and answers lookups over it.
 * OnStart reads one MapInfo per row of the inherited property table, pulling each field through
 * GetValue with a fallback default. It then asks the TleMapsInfoComponent,
 * ChallengeMapsInfoComponent and NeutralPVEMapsInfoComponent on the gameplay object, when present,
 * to fill their lists through out parameters. The chapter, map and TLE queries read these lists,
 * so queries over Maps and TleMapInfos only see data once OnStart has run.
 */
using Ixtarex.Util;
using Ixtarex.Engine;
using System.ComponentModel;
using System.Collections.Generic;
using System;
using System.Linq;
namespace Game
{
    /// <summary>
    /// Component that handles the single player levels and data.
    /// </summary>
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Meta/Single Player Maps", false)]
    public class SinglePlayerMapsComponent : PropertyTableComponent
    {
        /// <summary>
        /// Chapters, Maps and MultiMapInfoHack start empty so that Add, Count and LINQ queries work
        /// at once, while TleInfos and TleMapInfos stay null until OnStart assigns them.
        /// </summary>
        public SinglePlayerMapsComponent()
        {
            DatabasePath = @"Design/Siege_Data.xls";
            Chapters = new List<ChapterInfo>();
            Maps = new List<MapInfo>();
            MultiMapInfoHack = new List<HackMultiMapInfo>();
        }

        #region Public Properties
        [PassCheckSum()]
        public List<ChapterInfo> Chapters { get; set; }

        /// <summary>
        /// Not serialized and hidden from the property grid, since OnStart fills it from the table
        /// rows.
        /// </summary>
        [PassCheckSum()]
        [DoNotSerialize()]
        [Browsable(false)]
        public List<MapInfo> Maps { get; set; }

        [PassCheckSum()]
        public List<HackMultiMapInfo> MultiMapInfoHack { get; set; }

        /// <summary>
        /// Stays null when no TleMapsInfoComponent is found in OnStart.
        /// </summary>
        [PassCheckSum()]
        [DoNotSerialize()]
        [Browsable(false)]
        public List<TleInfo> TleInfos { get; set; }

        [PassCheckSum()]
        [DoNotSerialize()]
        [Browsable(false)]
        public List<TleMapInfo> TleMapInfos { get; set; }

        [PassCheckSum()]
        public List<ChallengeMapInfo> ChallengeMapsInfo { get; set; }

        [PassCheckSum()]
        public NeutralPVELootInfo NeutralPVELoot { get; set; }

        [PassCheckSum()]
        public List<NeutralPVEMapInfo> NeutralPVEMapsInfo { get; set; }
        #endregion
        /// <summary>
        /// Finds the row whose MapFile cell equals file and reads its field column. The cell is
        /// converted to the runtime type of defaultValue, so defaultValue must not be null; every
        /// caller passes 0, "", 1 or false. The default comes back when there is no table, the cell
        /// is null or the conversion yields null. For example, GetValue("LootChestTier", file, 1)
        /// returns 1 for an empty cell.
        /// </summary>
        private T GetValue<T>(string field, string file, T defaultValue)
        {
            object cellValue = this.table?.GetCellByFieldValue<string>("MapFile", file, field);
            if (cellValue != null)
            {
                object newVal = Ixtarex.Engine.Database.ForceConvert(defaultValue.GetType(), cellValue);
                if (newVal != null)
                {
                    defaultValue = (T)newVal;
                }
            }

            return defaultValue;
        }

        public override void OnStart()
        {
            // Runs the base start first, and the rest of the method reads this.table afterwards.
            base.OnStart();

            if (this.table != null)
            {
                // Each entry of the MapFile column is one map row, and its value is also the key
                // GetValue uses to look up the other cells of that row.
                object[] file = this.table.GetColumnForField("MapFile");
                for (int i = 0; i < file.Length; i++)
                {
                    MapInfo mapInfo = new MapInfo();
                    // The as cast gives null for a cell that is not a string, and that null is
                    // then passed as the lookup key.
                    mapInfo.MapFile = file[i] as string;

                    mapInfo.ChapterNumber = GetValue("ChapterNumber", mapInfo.MapFile, 0);
                    mapInfo.MapNameId = GetValue("MapNameId", mapInfo.MapFile, "");
                    mapInfo.MapDescriptionId = GetValue("MapDescriptionId", mapInfo.MapFile, "");
                    // The loot amounts are stored by position, gold, wood, stone, iron, so readers
                    // of Loot depend on this order.
                    mapInfo.Loot = new List<int>() {
                        GetValue("LootGold", mapInfo.MapFile, 0),
                        GetValue("LootWood", mapInfo.MapFile, 0),
                        GetValue("LootStone", mapInfo.MapFile, 0),
                        GetValue("LootIron", mapInfo.MapFile, 0)
                    };
                    mapInfo.DefenderName = GetValue("DefenderName", mapInfo.MapFile, "");
                    mapInfo.DefenderLevel = GetValue("DefenderLevel", mapInfo.MapFile, "");
                    mapInfo.LootChestTier = GetValue("LootChestTier", mapInfo.MapFile, 1);
                    // The AttackCost column holds only an amount, so the cost is always a single
                    // entry in gold.
                    mapInfo.AttackCost = new List<CurrencyAmount>() { new CurrencyAmount() { Currency = "Gold", Amount = GetValue("AttackCost", mapInfo.MapFile, 0) } };
                    mapInfo.RequireHero = GetValue("RequireHero", mapInfo.MapFile, false);

                    Maps.Add(mapInfo);
                }
            }

            // Each of the three optional components below fills its data through out parameters.
            // When a component is absent, the matching properties keep whatever value they already
            // had.
            var tleComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<TleMapsInfoComponent>();
            if (tleComponent != null)
            {
                List<TleInfo> tleInfos;
                List<TleMapInfo> mapInfos;
                tleComponent.FillTleInfos(out tleInfos, out mapInfos);
                TleInfos = tleInfos;
                TleMapInfos = mapInfos;
            }

            var challengeMapsComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ChallengeMapsInfoComponent>();
            if (challengeMapsComponent != null)
            {
                List<ChallengeMapInfo> challengeMapsInfo;
                challengeMapsComponent.FillChallengeInfos(out challengeMapsInfo);
                ChallengeMapsInfo = challengeMapsInfo;
            }

            var pveMapsComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<NeutralPVEMapsInfoComponent>();
            if (pveMapsComponent != null)
            {
                NeutralPVELootInfo neutralPVELootInfo;
                List<NeutralPVEMapInfo> neutralPVEMapsInfo;
                pveMapsComponent.FillNeutralPVEInfos(out neutralPVELootInfo, out neutralPVEMapsInfo);
                NeutralPVELoot = neutralPVELootInfo;
                NeutralPVEMapsInfo = neutralPVEMapsInfo;
            }
        }

        /// <summary>
        /// Picks one entry at random using the scene commander's generator. Next(n) returns 0 to
        /// n-1, so every index is valid. With three entries, an index of 0, 1 or 2 is drawn.
        /// Returns null when the list is empty instead of calling Next(0).
        /// </summary>
        public string HackGetRandomMultiplayerMap()
        {
            return (MultiMapInfoHack.Count > 0) ? MultiMapInfoHack[Scene.Commander.Random.Next(MultiMapInfoHack.Count)].MapFile : null;
        }

        /// <summary>
        /// Gets all the maps in specific chapter.
        /// </summary>
        /// <param name="chapterNumber">Selected chapter.</param>
        public IEnumerable<MapInfo> GetAllMapsByChapter(int chapterNumber)
        {
            // The query is deferred, so it runs over Maps as they are at enumeration time, not at
            // call time.
            return Maps.Where(x => x.ChapterNumber == chapterNumber);
        }

        /// <summary>
        /// Returns a list of all available chapter numbers.
        /// </summary>
        public IEnumerable<int> GetChapterNumbers()
        {
            // Keeps the order of the Chapters list, including any duplicates.
            return Chapters.Select(x => x.ChapterNumber);
        }

        /// <summary>
        /// Gets the PvE map by by file name.
        /// </summary>
        /// <param name="name">Name of the pve map.</param>
        public MapInfo GetPvEMapByName(string name)
        {
            // Matches MapFile case-insensitively with the invariant culture, so "Maps/A.scene"
            // finds "maps/a.SCENE". Returns the first match, or null when none matches.
            return Maps.FirstOrDefault(x => string.Equals(x.MapFile, name, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Gets the Tle Map by by file name.
        /// </summary>
        /// <param name="mapFile">Name of the tle map.</param>
        public TleMapInfo GetTleMap(string mapFile)
        {
            // Uses the same case-insensitive first-match rule as GetPvEMapByName, over the TLE map
            // list that OnStart takes from TleMapsInfoComponent.
            return TleMapInfos.FirstOrDefault(x => string.Equals(x.TleMapFile, mapFile, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Writes a single "ChaptersCompleted" entry into the caller's dictionary. Dictionary.Add
        /// throws if the key is already present, so data must not yet hold it.
        /// </summary>
        public void GetSinglePlayerMapsTrackers(Dictionary<string, object> data)
        {
            PlayerProfileComponent profile = PlayerProfileSceneExtentions.GetPlayer(Scene, false)?.GetComponent<PlayerProfileComponent>();
            int chaptersCompleted = 0;

            // With no player or no profile component, the count stays 0 and is still reported.
            if (profile != null)
            {
                // Only chapters listed in Chapters are counted, so a completed chapter missing
                // from the list adds nothing.
                foreach (ChapterInfo chapterInfo in Chapters)
                {
                    if (profile.IsChapterCompleted(chapterInfo.ChapterNumber))
                        chaptersCompleted++;
                }
            }

            data.Add("ChaptersCompleted", chaptersCompleted);
        }

        #region Local classes
        /// <summary>
        /// Contains the information about the chapter index.
        /// </summary>
        public class ChapterInfo
        {
            public int ChapterNumber { get; set; }
            public string ChapterNameId { get; set; }
            public string ChapterTitleId { get; set; }
        }

        /// <summary>
        /// Contains information about a single player map.
        /// </summary>
        public class MapInfo
        {
            public int ChapterNumber { get; set; }
            [FileName("*.scene", "*.*")]
            public string MapFile { get; set; }
            [LocalizationString]
            public string MapNameId { get; set; }
            [LocalizationString]
            public string MapDescriptionId { get; set; }
            /// <summary>
            /// Four amounts in the order gold, wood, stone, iron, as built in OnStart.
            /// </summary>
            public List<int> Loot { get; set; }
            [LocalizationString]
            public string DefenderName { get; set; }
            public string DefenderLevel { get; set; }
            /// <summary>
            /// Defaults to 1 when the table cell is missing.
            /// </summary>
            public int LootChestTier { get; set; }
            public List<CurrencyAmount> AttackCost { get; set; }
            public bool RequireHero { get; set; }
            /// <summary>
            /// Returns the file name without its folder and extension. Both '/' and '\' count as
            /// separators. For example, "Maps/Ch1/Keep.scene" has its last slash at 8 and its dot
            /// at 13, giving Substring(9, 4) = "Keep". If either a separator or a dot is missing,
            /// the whole MapFile is returned unchanged.
            /// </summary>
            public string CromMissionId
            {
                get
                {
                    int lastSlashPos = MapFile.LastIndexOfAny(new char[] { '/', '\\' });
                    int lastOfDotPos = MapFile.LastIndexOf('.');

                    if (lastSlashPos == -1 || lastOfDotPos == -1)
                        return MapFile;

                    return MapFile.Substring(lastSlashPos + 1, lastOfDotPos - lastSlashPos - 1);
                }
            }
        }

        /// <summary>
        /// Contains information about the TLEs.
        /// </summary>
        public class TleInfo
        {
            public string Name { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// Contains information about a TLE map.
        /// </summary>
        public class TleMapInfo
        {
            public string TleName { get; set; }
            [FileName("*.scene", "*.*")]
            public string TleMapFile { get; set; }
            [LocalizationString]
            public string TleMapNameId { get; set; }
            [LocalizationString]
            public string TleMapDescriptionId { get; set; }
            /// <summary>
            /// Filled by TleMapsInfoComponent, not by this component's table.
            /// </summary>
            public List<int> TleLoot { get; set; }
            [LocalizationString]
            public string DefenderName { get; set; }
            public string DefenderLevel { get; set; }
        }

        /// <summary>
        /// Entries come from ChallengeMapsInfoComponent.FillChallengeInfos during OnStart.
        /// </summary>
        public class ChallengeMapInfo
        {
            [FileName("*.scene", "*.*")]
            public string MapFile { get; set; }
            public string UnlockCondition { get; set; }
            public string CategoryToComplete { get; set; }
            public int KeepLevelRequired { get; set; }
            public string NameCondition { get; set; }
            [LocalizationString]
            public string ChallengeName { get; set; }
            [LocalizationString]
            public string ChallengeDescription { get; set; }
            public string ChallengeIcon { get; set; }
            public string ChallengeCategory { get; set; }
            [LocalizationString]
            public string DefenderName { get; set; }
            public string DefenderLevel { get; set; }
            public int LootChestTier { get; set; }
        }

        public class NeutralPVELootInfo
        {
            /// <summary>
            /// Keyed by keep level. The constructor creates it empty so callers can add to it
            /// without a null check.
            /// </summary>
            public Dictionary<int, List<int>> LootByKeepLevel { get; set; }

            public NeutralPVELootInfo()
            {
                LootByKeepLevel = new Dictionary<int, List<int>>();
            }
        }

        /// <summary>
        /// Entries come from NeutralPVEMapsInfoComponent.FillNeutralPVEInfos during OnStart,
        /// together with the shared NeutralPVELootInfo.
        /// </summary>
        public class NeutralPVEMapInfo
        {
            [FileName("*.scene", "*.*")]
            public string MapFile { get; set; }
            [LocalizationString]
            public string MapNameId { get; set; }
            [LocalizationString]
            public string MapDescriptionId { get; set; }
            public int MinKeepLevel { get; set; }
            public int MaxKeepLevel { get; set; }
            [LocalizationString]
            public string DefenderName { get; set; }
            public string DefenderLevel { get; set; }
            public int LootChestTier { get; set; }
        }

        /// <summary>
        /// Only MapFile is kept, because HackGetRandomMultiplayerMap returns nothing but the chosen
        /// file.
        /// </summary>
        public class HackMultiMapInfo
        {
            [FileName("*.scene", "*.*")]
            public string MapFile { get; set; }
        }
        #endregion
    }
}
