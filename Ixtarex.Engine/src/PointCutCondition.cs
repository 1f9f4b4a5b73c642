using System;
using Ixtarex.Logs;
using JsonFx.Json;


namespace Ixtarex.Engine
{
	//	{
	//		"name":"dps",
	//		"conditions":[{"dps > 10"}, {"dps <= 100"}]
	//	},
	//
	//	{
	//		"name":"leg",
	//		"conditions":[{"placement == leg"}]
	//	}
	//
	public class PointCutCondition {
		public string lvalueName { get; private set; }
		public string op { get; private set; }
		public string rvalueStr { get; private set; }

		public PointCutCondition() {
			lvalueName = "";
			op = "";
			rvalueStr = "";
		}

		/// <summary>
		/// Parse an action condition and return true if its well formed.
		/// </summary>
		/// <param name="rawCondition">Raw condition.</param>
		public bool Parse (JsonValue rawCondition) {

			Clear();
			string cond;
			if(!rawCondition.TryGetValue(out cond, "")) {
				return false;
			}

			string[] tokens = cond.Split(' ');
			if(tokens.Length < 3) {
				return false;
			}
			lvalueName = tokens[0];
			op         = tokens[1];
			rvalueStr  = tokens[2];

			return true;
		}

		/// <summary>
		/// Check if the condition is valid at a given data set.
		/// </summary>
		/// <returns><c>true</c> if this instance is condition met; otherwise, <c>false</c>.</returns>
		/// <param name="locationValue">Location value.</param>
		public bool Evaluate (JsonValue locationValue) {
			//
			//	Validate operands
			//
			System.IComparable lvalue;
			// A missing field in the event data makes the condition false, never an error.
			if (!locationValue.TryGetValue (out lvalue, lvalueName) || rvalueStr == null) {
				return false;
			}

			// The right operand is converted to the runtime type of the looked-up value, so "10"
			// compares as a number when the data holds a number and as a string when it holds a
			// string.
			System.IConvertible convertibleRvalue = rvalueStr;
			object rvalue = convertibleRvalue.ToType (lvalue.GetType (), null);
			if (rvalue == null || rvalue.GetType() != lvalue.GetType()) {
				return false;
			}

			// When the types line up, every operator reduces to the sign of this one comparison.
			int compStatus = lvalue.CompareTo (rvalue);

			switch(op) {
			case "==":
				if (compStatus == 0) {
					return true;
				}
				break;
			case "!=":
				if (compStatus != 0) {
					return true;
				}
				break;
			case ">":
				if (compStatus  > 0) {
					return true;
				}
				break;
			case ">=":
				if (compStatus >= 0) {
					return true;
				}
				break;
			case "<":
				if (compStatus <  0) {
					return true;
				}
				break;
			case "<=":
				if (compStatus <= 0) {
					return true;
				}
				break;
			// An unknown operator never matches, even when the comparison itself succeeded.
			default:
				return false;
			}
			return false;
		}

		private void Clear() {
			lvalueName = "";
			op = "";
			rvalueStr = "";
		}

	}

}
