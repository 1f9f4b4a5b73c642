/*
 * Reads neutral PVE loot and map data from spreadsheet tables into SinglePlayerMapsComponent's
 * info types. FillNeutralPVEInfos sets Table to the loot table and reads it, then sets it to the
 * map table and reads that. GetValue, which reads whichever table is current, finds one cell by a
 * key column and value and converts it to the type of its default.
 */
using System.Collections.Generic;
using System.Globalization;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Meta/Neutral PVE Maps Info", false)]
    [KeepInHeadlessMode(true)]
    class NeutralPVEMapsInfoComponent : PropertyTableComponent
    {
        public string NeutralPVELootTable { get; set; }
        public string NeutralPVEMapTable { get; set; }
               
        /// <summary>
        /// Points the base component's DatabasePath at the workbook before any table is used.
        /// </summary>
        public NeutralPVEMapsInfoComponent()
            : base()
        {
            DatabasePath = "Design/Siege_Data.xls";
        }

        /// <summary>
        /// Passes the key column baseParam, the key value file and the wanted column field to
        /// GetCellByFieldValue, as the callers use it. The cell is converted to defaultValue's
        /// runtime type, so defaultValue must be non-null; every call here passes 0, 1 or an empty
        /// string. The default is returned when there is no table or cell, or when the conversion
        /// yields null.
        /// </summary>
        T GetValue<T>(string baseParam, string field, string file, T defaultValue)
        {
            object cell = table != null ? (object)table.GetCellByFieldValue<string>(baseParam, file, field) : null;

            if (cell != null)
            {
                var value = Database.ForceConvert(defaultValue.GetType(), cell);

                if (value != null)
                    return (T)value;
            }

            return defaultValue;
        }

        public void FillNeutralPVEInfos(out SinglePlayerMapsComponent.NeutralPVELootInfo lootInfos, out List<SinglePlayerMapsComponent.NeutralPVEMapInfo> mapInfos)
        {
            lootInfos = new SinglePlayerMapsComponent.NeutralPVELootInfo();

            // Table must be set before table is read, because the loop reads whichever sheet was
            // set last.
            Table = NeutralPVELootTable;

            lootInfos = new SinglePlayerMapsComponent.NeutralPVELootInfo();
            foreach (var row in table.Rows)
            {
                // KeepLevel is parsed with the invariant culture. Each row adds one entry keyed by
                // keep level holding gold, wood, stone and iron loot in that order, each 0 when
                // missing.
                var keepLevel = System.Convert.ToInt32(row[table.GetFieldIndex("KeepLevel")], System.Globalization.CultureInfo.InvariantCulture);
                lootInfos.LootByKeepLevel.Add(keepLevel, new List<int>()
                {
                    GetValue<int>("KeepLevel", "LootGold", keepLevel.ToString(), 0)
                    , GetValue<int>("KeepLevel", "LootWood", keepLevel.ToString(), 0)
                    , GetValue<int>("KeepLevel", "LootStone", keepLevel.ToString(), 0)
                    , GetValue<int>("KeepLevel", "LootIron", keepLevel.ToString(), 0)
                });
            }

            mapInfos = new List<SinglePlayerMapsComponent.NeutralPVEMapInfo>();

            Table = NeutralPVEMapTable;
            // One map info is built per MapFile cell. MaxKeepLevel and LootChestTier default to 1,
            // MinKeepLevel to 0, and the strings to empty.
            var mapFiles = table.GetColumnForField("MapFile");
            foreach (var mapFile in mapFiles)
            {
                var mapInfo = new SinglePlayerMapsComponent.NeutralPVEMapInfo();

                mapInfo.MapFile = mapFile as string;
                mapInfo.MapNameId = GetValue<string>("MapFile", "MapNameId", mapInfo.MapFile, "");
                mapInfo.MapDescriptionId = GetValue<string>("MapFile", "MapDescriptionId", mapInfo.MapFile, "");
                mapInfo.MinKeepLevel = GetValue<int>("MapFile", "MinKeepLevel", mapInfo.MapFile, 0);
                mapInfo.MaxKeepLevel = GetValue<int>("MapFile", "MaxKeepLevel", mapInfo.MapFile, 1);
                mapInfo.DefenderName = GetValue<string>("MapFile", "DefenderName", mapInfo.MapFile, "");
                mapInfo.DefenderLevel = GetValue<string>("MapFile", "DefenderLevel", mapInfo.MapFile, "");
                mapInfo.LootChestTier = GetValue<int>("MapFile", "LootChestTier", mapInfo.MapFile, 1);

                mapInfos.Add(mapInfo);
            }
        }
    }
}
