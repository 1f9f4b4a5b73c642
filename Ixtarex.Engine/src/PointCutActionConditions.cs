/*
 * Parses one named group of conditions from JSON, requiring a "name" key and a parsable entry for
 * each element of "conditions".
 */
using System.Collections.Generic;
using Ixtarex.Logs;
using JsonFx.Json;


namespace Ixtarex.Engine
{
	/// <summary>
	/// Handles a set of conditions and evaluates them together.
	/// </summary>
	public class PointCutActionConditions {
		
		public string name { get; private set; }
		public List<PointCutCondition> conditions { get; private set; }

		public PointCutActionConditions () {
			conditions = new List<PointCutCondition>();
			name = "";
		}

		/// <summary>
		/// A failing condition returns false but keeps the name and the conditions parsed before
		/// it; the Clear at the start drops the previous Parse's results.
		/// </summary>
		public bool Parse(JsonValue jsonPointCut) {
			Clear();
			string pointCutName;
			if(jsonPointCut.TryGetValue (out pointCutName, "name")) {
				name = pointCutName;
				foreach(JsonValue jsonCondition in jsonPointCut.GetValue("conditions")) {
					PointCutCondition ptCondition = new PointCutCondition();
					if(!ptCondition.Parse(jsonCondition)) {
						return false;
					}
					conditions.Add(ptCondition);
				}
			}
			else {
				return false;
			}
			return true;
		}

		private void Clear() {
			name = "";
			conditions.Clear();
		}

	
	}

}
