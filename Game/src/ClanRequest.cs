using System;
using System.Collections.Generic;
using System.Globalization;
using Ixtarex.Util;

namespace Game
{
    /// <summary>
    /// A pending request to join the clan, built from a flat dictionary with defaults for missing
    /// fields.
    /// </summary>
    public class ClanRequest
    {
        /// <summary>
        /// Clan request key id
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// Account id of this request
        /// </summary>
        public string RequesterCredential { get; private set; }
        /// <summary>
        /// A name/alias of this request
        /// </summary>
        public string RequesterName { get; private set; }
        /// <summary>
        /// Number of trophies this request has
        /// </summary>
        public int RequesterNumMedals { get; private set; }
        /// <summary>
        /// The level of the gate of the player at the time the request was created
        /// </summary>
        public int RequesterLevel { get; private set; }
        /// <summary>
        /// The total member donations answered up to the time the request was created
        /// </summary>
        public int RequesterNumDonations { get; private set; }
        /// <summary>
        /// The total of donations this account received up to the time the request was created
        /// </summary>
        public int RequesterNumReceived { get; private set; }
        /// <summary>
        /// The number of donation requests this account has posted
        /// </summary>
        public int RequesterNumRequests { get; private set; }
        /// <summary>
        /// The device id that created this request
        /// </summary>
        public string ConnectorId { get; private set; }

        /// <summary>
        /// Keys here are "id" and "connector" in lower case, unlike the other fields.
        /// </summary>
        public ClanRequest(Dictionary<string, object> request)
        {
            this.Id = request.GetValueOrDefault("id", string.Empty).ToString();
            this.RequesterCredential = request.GetValueOrDefault("AccountId", string.Empty).ToString();
            this.RequesterName = request.GetValueOrDefault("PlayerName", string.Empty).ToString();
            this.RequesterNumMedals = Convert.ToInt32(request.GetValueOrDefault("NumMedals", 0), CultureInfo.InvariantCulture);
            this.RequesterLevel = Convert.ToInt32(request.GetValueOrDefault("PlayerLevel", 0), CultureInfo.InvariantCulture);
            this.RequesterNumDonations = Convert.ToInt32(request.GetValueOrDefault("NumDonations", 0), CultureInfo.InvariantCulture);
            this.RequesterNumReceived = Convert.ToInt32(request.GetValueOrDefault("NumReceived", 0), CultureInfo.InvariantCulture);
            this.RequesterNumRequests = Convert.ToInt32(request.GetValueOrDefault("NumRequests", 0), CultureInfo.InvariantCulture);

            Dictionary<string, object> connector = null;
            // A missing "connector" leaves ConnectorId null; an entry of any other type makes the
            // cast throw.
            if (request.ContainsKey("connector"))
                connector = (Dictionary<string, object>)request["connector"];
            if (connector != null) {
                string credential = connector.GetValueOrDefault("credential", string.Empty).ToString();
                // Anonymous credentials lose their prefix, so "anonymous:abc" gives "abc"; any
                // other credential is kept whole.
                if (credential.StartsWith("anonymous:"))
                    this.ConnectorId = credential.Substring("anonymous:".Length);
                else this.ConnectorId = credential;
            }
        }
    }
}
