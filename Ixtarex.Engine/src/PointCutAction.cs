/*
 * Builds one point-cut action from a JSON object. It needs frequency, type and id, holds the
 * condition groups under "pointcuts" and the limits under "limit", and may carry the reward fields
 * item, quantity and popup_id.
 */
using System.Collections.Generic;
using JsonFx.Json;
using Ixtarex.Logs;

namespace Ixtarex.Engine {
	/// <summary>
	/// Handles a single action for a point cut and evaluates in what conditions the action is to be fulfilled
	/// </summary>
	public class PointCutAction {

		public List<PointCutLimit>          limits      { get; private set; }
		public List<PointCutActionConditions> conditions { get; private set; }
		public double frequency { get; private set; }
		public string type      { get; private set; }
		public string id        { get; private set; }

		// Used for rewards

		public string item      { get; private set; }
		public int quantity     { get; private set; }
		public string popupId   { get; private set; }

		public PointCutAction () {
			limits     = new List<PointCutLimit>();
			conditions = new List<PointCutActionConditions>();
			frequency  = 0;
			type       = "";
			id         = "";
			item       = "";
			quantity   = 0;
			popupId    = "";
		}

		/// <summary>
		/// Missing any of frequency, type or id fails with everything cleared. A bad condition
		/// group clears and fails, but a bad limit fails while keeping what was parsed. Reward
		/// fields change only when present, and Clear does not reset them, so a reparse without
		/// them keeps the previous values.
		/// </summary>
		public bool Parse(JsonValue jsonPtCutAction) {
			Clear ();

			double  actFreq;
			string  actType, actId;
			if(!jsonPtCutAction.TryGetValue (out actFreq, "frequency") || !jsonPtCutAction.TryGetValue (out actType, "type") || !jsonPtCutAction.TryGetValue (out actId, "id")) {
				return false;
			}
			type = actType;
			id = actId;
			frequency = actFreq;

			foreach(JsonValue jsonPointCuts in jsonPtCutAction.GetValue("pointcuts")) {
				PointCutActionConditions ptCondition = new PointCutActionConditions();
				if(!ptCondition.Parse(jsonPointCuts)) {
					Clear();
					return false;
				}
				conditions.Add(ptCondition);
			}

			foreach(JsonValue jsonPtCutActionLimit in jsonPtCutAction.GetValue("limit")) {
				PointCutLimit ptCutActLim = new PointCutLimit();
				if(!ptCutActLim.Parse(jsonPtCutActionLimit)) {
					return false;
				}
				limits.Add(ptCutActLim);
			}


			string itemId;
			int qun;
			string pupId;

			if(jsonPtCutAction.TryGetValue (out itemId, "item")) {
				item = itemId;
			}
			if(jsonPtCutAction.TryGetValue (out qun, "quantity")) {
				quantity = qun;
			}
			if(jsonPtCutAction.TryGetValue (out pupId, "popup_id")) {
				popupId = pupId;
			}


			return true;
		}

		/// <summary>
		/// Resets only the required fields and both lists; item, quantity and popupId are left as
		/// they are.
		/// </summary>
		private void Clear() {
			frequency  = 0;
			type       = "";
			id         = "";
			limits.Clear ();
			conditions.Clear ();
		}
	}

}
