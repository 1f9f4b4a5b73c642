/*
 * Parses the fields of one overridden table into CRMTableFieldChanger objects. Each JSON key names
 * an index column and a changed column joined by '@'.
 */
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	public class CRMTableChanger
	{
		public string TableName { get; private set;}
		public List<CRMTableFieldChanger> FieldChangers { get; private set;}
		private Char fieldIndexSeparator;

		public CRMTableChanger(string tablename) 	
		{
			TableName = tablename;
			fieldIndexSeparator = '@';
			FieldChangers = new List<CRMTableFieldChanger>();
		}

		public bool Parse(JsonValue jsonTable)
		{
			foreach(string field in jsonTable.Keys())
			{
				string[] split = field.Split(fieldIndexSeparator);
				// "Level@Cost" splits into index "Level" and field "Cost"; a key with no '@', or
				// with two, fails the whole table.
				if(split.Length != 2)
				{
					return false;
				}
				CRMTableFieldChanger tableFieldChange = new CRMTableFieldChanger(split[0], split[1]); 
				bool succesfulParse = tableFieldChange.Parse(jsonTable[field]);
				if(!succesfulParse)
				{
					return false;
				}
				FieldChangers.Add (tableFieldChange);
			}	
			return true;
		}
	}
}
