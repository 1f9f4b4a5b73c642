/*
 * Turns the JSON object under one index@field key into a list of CRMTableCell entries, one per
 * cell reference key, and stops at the first cell that fails to parse.
 */
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	public class CRMTableFieldChanger
	{
		public string FieldToChange  { get; private set;}
		public string IndexField { get; private set;}
		public List<CRMTableCell> TableCells { get; private set;}

		/// <summary>
		/// The arguments come in index-then-field order, the reverse of the order in which the
		/// properties are declared.
		/// </summary>
		public CRMTableFieldChanger(string idxField, string fieldChange) 
		{ 
			FieldToChange = fieldChange; 
			IndexField = idxField;
			TableCells = new List<CRMTableCell>();
		}

		public bool Parse(JsonValue jsonTableCells)
		{
			foreach(string cellRef in jsonTableCells.Keys())
			{
				CRMTableCell tableCell = new CRMTableCell(cellRef);
				bool successfulparse = tableCell.Parse(jsonTableCells[cellRef]);
				if(!successfulparse)
				{
					return false;
				}
				TableCells.Add(tableCell);
			}
			return true;
		}
	}
}
