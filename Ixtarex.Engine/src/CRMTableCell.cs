/*
 * Parses one override cell value into an operator and an operand. A leading '+', '-' or '*' in a
 * string selects add, add of the negated number, or multiply. Any other string, a JSON integer or
 * JSON null sets the value outright.
 */
using System.Globalization;

namespace Ixtarex.Engine
{
	public class CRMTableCell
	{
		public enum CellValueOperator{
			SET = 0,
			ADD = 1,
			MUL = 2
		}
		public object CellNewValue { get; private set;}
		public string CellRefValue{ get; private set;}
		public CellValueOperator Operator {get; private set;}

		public CRMTableCell(string refValue) 
		{
			// Until Parse runs, the value is a boxed integer 0 and the operator is ADD.
			CellNewValue = 0; 
			CellRefValue = string.Intern(refValue);
			Operator = CellValueOperator.ADD;
		}

		/// <summary>
		/// Returns false only for a JSON value that is neither null, a string nor an integer; a
		/// string that is not a number still succeeds.
		/// </summary>
		public bool Parse(JsonValue jsonTableCell)
		{
			if(jsonTableCell.IsNull ())
			{
				CellNewValue = "";
				Operator = CellValueOperator.SET;
			}
			else
			{
				string jsonString; 
				if( jsonTableCell.TryGetValue<string>(out jsonString, ""))
				{
					double number;
					int start = 1;
					bool negativeValue = false;
					// The first character picks the operator; an empty string has no first
					// character and falls to the default case.
					switch (jsonString.Length > 0 ? jsonString[0] : '\0')
					{
						case '+':
							Operator = CellValueOperator.ADD;
							break;
						case '-':
							negativeValue = true;
							Operator = CellValueOperator.ADD;
							break;
						case '*':
							Operator = CellValueOperator.MUL;
							break;
						default:
							Operator = CellValueOperator.SET;
							start = 0;
							break;
					}

					// For example, "-2.5" gives ADD with -2.5, "*3" gives MUL with 3.0, "12" gives
					// SET with 12.0, and "red" gives SET with the text "red".
					if(!double.TryParse(jsonString.Substring(start), 
						                NumberStyles.Float, 
						                CultureInfo.InvariantCulture, 
						                out number)) {
						CellNewValue = jsonString;
						return true;
					}
                    if (negativeValue)
                    {
                        CellNewValue = -number;
                    }
                    else
                    {
                        CellNewValue = number;
                    }
				}
				else if (jsonTableCell.TryGetValue<int>(out int jsonInt, ""))
				{
					CellNewValue = (double)jsonInt;
					Operator = CellValueOperator.SET;
				}
				else
				{
					return false;
				}
			}
			return true;
        }
    }
}
