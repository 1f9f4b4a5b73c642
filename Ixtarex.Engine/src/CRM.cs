/*
 * Turns a JsonValue payload into a CRMData record holding the config text, etag, a changed flag
 * and named CRMLimit entries. The JsonValue constructor does all the parsing. The parameterless
 * constructor yields an empty record instead.
 */
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	/// <summary>
	/// CRM Campaign Information
	/// </summary>
	public struct CRMCampaignInfo
	{
		/// <summary>
		/// Set only by the constructor.
		/// </summary>
		public readonly string Segment;
		public readonly string Name;

		public CRMCampaignInfo(string segment, string name)
		{
			this.Segment = segment;
			this.Name = name;
		}
	}

	public class CRMDataException : Exception
	{
		public CRMDataException() : base() { }
		public CRMDataException(string message) : base(message) { }
		public CRMDataException(string message, Exception inner) : base(message, inner) { }
	}

	public class CRMData
	{
		public string JsonCRMConfig
		{
			get;
			set;
		}

		public Dictionary<string, CRMLimit> NewCRMLimits
		{
			get;
			set;
		}

		public string Etag
		{
			get;
			set;
		}

		public bool ConfigChanged
		{
			get;
			set;
		}

		/// <summary>
		/// Clear leaves JsonCRMConfig and Etag empty and NewCRMLimits an empty dictionary;
		/// ConfigChanged keeps the bool default, false.
		/// </summary>
		public CRMData()
		{
			Clear();
		}

		public CRMData(JsonValue newCRMData)
		{
			string cfg = "";
			string etag = "";
			bool changed = false;
			// Each lookup is tried on its own, so one missing key does not stop the others from
			// being read.
			bool success_cfg = newCRMData.TryGetValue<string>(out cfg, "crmconfig");
			bool success_etag = newCRMData.TryGetValue<string>(out etag, "crmetag");
			bool success_changed = newCRMData.TryGetValue<bool>(out changed, "crmChanged");

			// The payload is rejected only when none of the three keys can be read. For example,
			// data carrying just "crmetag" passes, and the config and changed flag then take
			// whatever their failed lookups left in cfg and changed.
			if (!success_cfg && !success_etag && !success_changed)
			{
				throw new CRMDataException("Invalid set of incomming crm data!");
			}

			JsonCRMConfig = cfg;
			Etag = etag;
			ConfigChanged = changed;

			// NewCRMLimits is always a non-null dictionary, empty when "crmlimits" is absent.
			NewCRMLimits = new Dictionary<string, CRMLimit>();
			Dictionary<string, object> temp;
			if (newCRMData.TryGetValue<Dictionary<string, object>>(out temp, "crmlimits"))
			{
				foreach (var name in temp.Keys)
				{
					JsonValue limit = new JsonValue(temp[name]);
					double[] timestamps;
					int maxinterval;
					// An entry missing either "TimeStamps" or "LimitMaxInterval" is skipped
					// silently rather than failing the whole payload.
					if (limit.TryGetValue<double[]>(out timestamps, "TimeStamps") && limit.TryGetValue<int>(out maxinterval, "LimitMaxInterval"))
					{
						NewCRMLimits[name] = new CRMLimit(timestamps , maxinterval);
					}
				}
			}
		}

		/// <summary>
		/// Clear the data
		/// </summary>
		private void Clear()
		{
			JsonCRMConfig = "";
			NewCRMLimits = new Dictionary<string, CRMLimit>();			
			Etag = "";
		}
	}


	public class CRMLimit
	{
		/// <summary>
		/// Recorded timestamps - update only if this is the most recent event (maybe we need two sets of timestamps, to discard sudden jumps of local timer forwrad)
		/// </summary>
		public double[] TimeStamps
		{
			get;
			private set;
		}

		/// <summary>
		/// Current Limit Max Interval
		/// </summary>
		public int LimitMaxInterval
		{
			get;
			private set;
		}

		/// <summary>
		/// Stores the array reference it is given, so later changes to the caller's array show
		/// through TimeStamps.
		/// </summary>
		public CRMLimit(double[] timeStamps, int maxInterval)
		{
			TimeStamps = timeStamps;
			LimitMaxInterval = maxInterval;
		}
	}
}
