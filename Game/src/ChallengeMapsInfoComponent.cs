/*
 * Reads challenge map rows from a property table into ChallengeMapInfo records. FillChallengeInfos
 * points the base table at ChallengeMapTable and takes every value of the MapFile column. For each
 * value it looks up the other fields of that row through GetValue, which falls back to a per-field
 * default when a cell is missing or cannot be converted.
 */
namespace Game
{
    using Ixtarex.Engine;
    using System.Collections.Generic;

    [Component("Game Specific/Meta/Challenge Maps Info", false), KeepInHeadlessMode(true)]
    public class ChallengeMapsInfoComponent : PropertyTableComponent
    {
        /// <summary>
        /// Name of the table that FillChallengeInfos selects; it is empty until it is set through
        /// ChallengeMapTable.
        /// </summary>
        private string challengeMapTable = "";

        public ChallengeMapsInfoComponent()
        {
            base.DatabasePath = "Design/Siege_Data.xls";
        }

        public void FillChallengeInfos(out List<SinglePlayerMapsComponent.ChallengeMapInfo> mapInfos)
        {
            mapInfos = new List<SinglePlayerMapsComponent.ChallengeMapInfo>();
            // This must be set before the column is read, because every lookup below goes through
            // the table selected here.
            base.Table = this.ChallengeMapTable;
            object[] columnForField = table.GetColumnForField("MapFile");
            for (int i = 0; i < columnForField.Length; i++)
            {
                SinglePlayerMapsComponent.ChallengeMapInfo item = new SinglePlayerMapsComponent.ChallengeMapInfo();
                // The MapFile value serves as the row key for every lookup that follows; a cell
                // that is not a string gives null here.
                item.MapFile = columnForField[i] as string;
                item.NameCondition = GetValue<string>("MapFile", "NameCondition", item.MapFile, "");
                item.ChallengeName = GetValue<string>("MapFile", "ChallengeName", item.MapFile, "");
                item.ChallengeDescription = GetValue<string>("MapFile", "ChallengeDescription", item.MapFile, "");
                item.ChallengeIcon = GetValue<string>("MapFile", "ChallengeIcon", item.MapFile, "");
                item.ChallengeCategory = GetValue<string>("MapFile", "ChallengeCategory", item.MapFile, "");
                item.DefenderName = GetValue<string>("MapFile", "DefenderName", item.MapFile, "");
                item.DefenderLevel = GetValue<string>("MapFile", "DefenderLevel", item.MapFile, "");
                item.UnlockCondition = GetValue<string>("MapFile", "UnlockCondition", item.MapFile, "");
                // Missing numeric cells default to 0 for the keep level and to 1 for the loot
                // chest tier, while text fields default to an empty string.
                item.KeepLevelRequired = GetValue<int>("MapFile", "KeepLevelRequired", item.MapFile, 0);
                item.CategoryToComplete = GetValue<string>("MapFile", "CategoryToComplete", item.MapFile, "");
                item.LootChestTier = GetValue<int>("MapFile", "LootChestTier", item.MapFile, 1);
                mapInfos.Add(item);
            }
        }

        /// <summary>
        /// Finds the row whose baseParam column equals file and returns that row's field cell,
        /// converted to the runtime type of defaultValue. A null table, an absent cell or a failed
        /// conversion each return defaultValue.
        /// </summary>
        private T GetValue<T>(string baseParam, string field, string file, T defaultValue)
        {
            object cellByFieldValue = table?.GetCellByFieldValue<string>(baseParam, file, field);
            if (cellByFieldValue != null)
            {
                object converted = Ixtarex.Engine.Database.ForceConvert(defaultValue.GetType(), cellByFieldValue);
                if (converted != null)
                {
                    return (T)converted;
                }
            }
            return defaultValue;
        }

        public string ChallengeMapTable
        {
            get => 
                this.challengeMapTable;
            set => 
                this.challengeMapTable = value;
        }
    }
}
