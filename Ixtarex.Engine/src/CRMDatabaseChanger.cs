/*
 * Holds the table overrides parsed from a JSON object of tables, and raises an event when callers
 * report that they changed. Parse rebuilds TableChangers from scratch, with one CRMTableChanger
 * for each key.
 */
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	public class CRMDatabaseChanger
	{
		public List<CRMTableChanger> TableChangers { get; private set;}

		private string databasePath;
        
		public event Action OnCRMDatabaseChange;

		public CRMDatabaseChanger(string dbPath) 
		{ 
			databasePath = dbPath;
			TableChangers = new List<CRMTableChanger>(); 
		}

		public bool Parse(JsonValue overrideTables)
		{
			TableChangers.Clear ();
			foreach(string table in overrideTables.Keys())
			{
				CRMTableChanger tableChange = new CRMTableChanger(table);
				bool successfulparse = tableChange.Parse(overrideTables[table]);
				if(!successfulparse)
				{
					// Tables added before the failing one stay in the list, so callers must Clear
					// after a false result.
					return false;
				}
				TableChangers.Add(tableChange);
			}
			return true;
		}

		public void TriggerDataBaseChange()
		{
			if(OnCRMDatabaseChange != null)
			{
				OnCRMDatabaseChange();
			}
		}
		public void Clear(){
			TableChangers.Clear();
		}
	}
}
