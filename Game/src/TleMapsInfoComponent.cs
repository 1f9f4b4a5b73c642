/*
 * Loads TLE descriptions from two sheets of a siege design workbook. FillTleInfos points the
 * shared Table at TLETable and walks its TleName column, then repoints it at TLEMapTable and walks
 * its MapFile column. For each row key, GetValue reads another field of that same row and converts
 * it to the wanted type, falling back to a default. Both table names must be set before
 * FillTleInfos runs, because each pass reads table right after Table is assigned.
 */
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Meta/Tle Maps Info")]
	[KeepInHeadlessMode]
	public class TleMapsInfoComponent : PropertyTableComponent
	{
		public TleMapsInfoComponent()
			: base()
		{
			DatabasePath = "Design/Siege_Data.xls";
		}
		
		private string tleTable;
		public string TLETable 
		{ 
			get { return tleTable; }
			set { tleTable = value; }
		}
		private string tleMapTable;
		public string TLEMapTable
		{
			get { return tleMapTable; }
			set { tleMapTable = value; }
		}
		
		/// <summary>
		/// Finds the row whose baseParam column equals file, takes its field cell and converts it
		/// to the runtime type of defaultValue. It returns defaultValue when no table is loaded,
		/// when the cell is missing or when conversion gives null. The target type comes from
		/// defaultValue.GetType(), so the default must not be null.
		/// </summary>
		private T GetValue<T>(string baseParam, string field, string file, T defaultValue)
		{
			object value = table != null? table.GetCellByFieldValue<string>(baseParam, file, field) : null;
			if (value != null)
			{
				object convert = Ixtarex.Engine.Database.ForceConvert(defaultValue.GetType(), value);
				if (convert != null)
				{
					return (T)convert;
				}
			}

			return defaultValue;
		}
		
		public void FillTleInfos(out List<SinglePlayerMapsComponent.TleInfo> infos, out List<SinglePlayerMapsComponent.TleMapInfo> mapInfos)
		{
			infos = new List<SinglePlayerMapsComponent.TleInfo>();
			// Both passes share the one table field, so Table has to be switched before each
			// column is read.
			Table = TLETable;
			
			var fileColumn = table.GetColumnForField("TleName");
			for (int n = 0 ; n < fileColumn.Length ; n++)
			{
				SinglePlayerMapsComponent.TleInfo tleInfo = new SinglePlayerMapsComponent.TleInfo();
				tleInfo.Name = fileColumn[n] as string;
				tleInfo.Type = GetValue<string>("TleName", "TleType", tleInfo.Name, "");
				
				infos.Add(tleInfo);
			}

			mapInfos = new List<SinglePlayerMapsComponent.TleMapInfo>();
			Table = TLEMapTable;
			
			var fileTleMapColumn = table.GetColumnForField("MapFile");
			for (int n = 0 ; n < fileTleMapColumn.Length ; n++)
			{
				SinglePlayerMapsComponent.TleMapInfo tleMapInfo = new SinglePlayerMapsComponent.TleMapInfo();
				tleMapInfo.TleMapFile = fileTleMapColumn[n] as string;
				tleMapInfo.TleName = GetValue<string>("MapFile", "TleName", tleMapInfo.TleMapFile, "");
				tleMapInfo.TleMapNameId = GetValue<string>("MapFile", "MapNameId", tleMapInfo.TleMapFile, "");
				tleMapInfo.TleMapDescriptionId = GetValue<string>("MapFile", "MapDescriptionId", tleMapInfo.TleMapFile, "");
				// Loot holds four ints in the fixed order gold, wood, stone, iron, and missing
				// cells give 0; a row with only LootWood 50 yields [0, 50, 0, 0].
				tleMapInfo.TleLoot = new List<int>
				{
					GetValue<int>("MapFile", "LootGold", tleMapInfo.TleMapFile, 0),
					GetValue<int>("MapFile", "LootWood", tleMapInfo.TleMapFile, 0),
					GetValue<int>("MapFile", "LootStone", tleMapInfo.TleMapFile, 0),
					GetValue<int>("MapFile", "LootIron", tleMapInfo.TleMapFile, 0)
				};

				tleMapInfo.DefenderName = GetValue<string>("MapFile", "DefenderName", tleMapInfo.TleMapFile, "");
				tleMapInfo.DefenderLevel = GetValue<string>("MapFile", "DefenderLevel", tleMapInfo.TleMapFile, "");
				
				mapInfos.Add(tleMapInfo);
			}
		}
	}
}
