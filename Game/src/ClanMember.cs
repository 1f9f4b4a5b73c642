using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Util;

namespace Game
{
    /// <summary>
    /// Read-only view of one clan member, built from the nested dictionaries of a member record;
    /// missing keys fall back to empty strings, zero, false or DateTime.MinValue.
    /// </summary>
    public class ClanMember
    {
        /// <summary>
        /// Account Id for this member
        /// </summary>
        public string AccountId { get; private set; }
        /// <summary>
        /// Alias for this member
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Rank in the clan this member currently holds
        /// </summary>
        public GuildMemberRank Rank { get; private set; }
        /// <summary>
        /// Current level of member
        /// </summary>
        public int PlayerLevel { get; private set; }
        /// <summary>
        /// Member's gate level
        /// </summary>
        public int KeepLevel { get; private set; }
        /// <summary>
        /// Player massion trophy count
        /// </summary>
        public int MedalCount { get; private set; }
        /// <summary>
        /// Player castle trophy count
        /// </summary>
        public int RingsCount { get; private set; }
        /// <summary>
        /// Donator XP
        /// </summary>
        public int DonatorXP { get; private set; }
        /// <summary>
        /// Indicate if the player made his premium clan gift today
        /// </summary>
        public bool HasGifted { get; private set; }
        /// <summary>
        /// Clan join date
        /// </summary>
        public DateTime JoinDate { get; private set; }
        /// <summary>
        /// Indicate if the member did a troop request already today
        /// </summary>
        public TroopRequest RequestTroops { get; set; }
        /// <summary>
        /// Indicate if the member reveived a troop reinforcement from another member
        /// </summary>
        public TroopReceived ReceivedTroops { get; set; }
        /// <summary>
        /// Number of times this player donated troops
        /// </summary>
        public int NumDonations { get; set; }
        /// <summary>
        /// Number of times players donated to this member
        /// </summary>
        public int NumReceived { get; set; }
        /// <summary>
        /// Number of troop request
        /// </summary>
        public int NumRequests { get; set; }

        public ClanMember(string accountId, Dictionary<string, object> details)
        {
            AccountId = accountId;

            // The cast throws InvalidCastException if "UserInfo" holds anything other than a
            // Dictionary<string, object>; a missing key leaves every user field at its default.
            Dictionary<string, object> userInfo = (details.ContainsKey("UserInfo")) ? (Dictionary<string, object>)details["UserInfo"] : null;
            if (userInfo != null)
            {
                Name = userInfo.GetValueOrDefault("PlayerName", string.Empty).ToString();
                GuildMemberRank memberRank;
                // An absent or unparsable rank falls back to Member, so a member record never ends
                // up with no rank.
                if (userInfo.ContainsKey("Rank") && Enum.TryParse(userInfo["Rank"].ToString(), out memberRank))
                    Rank = memberRank;
                else Rank = GuildMemberRank.Member;
                PlayerLevel = Convert.ToInt32(userInfo.GetValueOrDefault("PlayerLevel", 0), CultureInfo.InvariantCulture);
                KeepLevel = Convert.ToInt32(userInfo.GetValueOrDefault("KeepLevel", 0), CultureInfo.InvariantCulture);
                MedalCount = Convert.ToInt32(userInfo.GetValueOrDefault("NumMedals", 0), CultureInfo.InvariantCulture);
                RingsCount = Convert.ToInt32(userInfo.GetValueOrDefault("NumRings", 0), CultureInfo.InvariantCulture);
                HasGifted = Convert.ToBoolean(userInfo.GetValueOrDefault("HasGifted", false), CultureInfo.InvariantCulture);
                // The default DateTime.MinValue keeps Kind Unspecified, so ToUniversalTime treats
                // it as local time; east of UTC that shift can underflow and throw.
                JoinDate = Convert.ToDateTime(userInfo.GetValueOrDefault("JoinDate", DateTime.MinValue), CultureInfo.InvariantCulture).ToUniversalTime();
            }

            // Without a "Troops" entry, the request and received troops stay null and the four
            // counters stay zero.
            Dictionary<string, object> troopInfo = (details.ContainsKey("Troops")) ? (Dictionary<string, object>)details["Troops"] : null;
            if (troopInfo != null)
            {
                Dictionary<string, object> request = (troopInfo.ContainsKey("Request")) ? (Dictionary<string, object>)troopInfo["Request"] : null;
                // An empty request dictionary counts as no request, so HasRequest() is false for
                // it as well as for a missing one.
                if (request != null && request.Count > 0)
                {
                    this.RequestTroops = new TroopRequest();
                    this.RequestTroops.Added = request.GetValueOrDefault("Added", string.Empty).ToString();
                    this.RequestTroops.Food = Convert.ToInt32(request.GetValueOrDefault("Food", 0), CultureInfo.InvariantCulture);
                    this.RequestTroops.Type = request.GetValueOrDefault("Type", string.Empty).ToString();
                }
                else {
                    this.RequestTroops = null;
                }

                Dictionary<string, object> received = (troopInfo.ContainsKey("Received")) ? (Dictionary<string, object>)troopInfo["Received"] : null;
                // The same empty-means-absent rule applies to received troops.
                if (received != null && received.Count > 0)
                {
                    this.ReceivedTroops = new TroopReceived();
                    this.ReceivedTroops.Added = received.GetValueOrDefault("Added", string.Empty).ToString();
                    this.ReceivedTroops.Food = Convert.ToInt32(received.GetValueOrDefault("Food", 0), CultureInfo.InvariantCulture);
                    this.ReceivedTroops.Type = received.GetValueOrDefault("Type", string.Empty).ToString();
                    this.ReceivedTroops.FromAccountId = received.GetValueOrDefault("From", string.Empty).ToString();
                    this.ReceivedTroops.Level = Convert.ToInt32(received.GetValueOrDefault("Level", 0), CultureInfo.InvariantCulture);
                }
                else {
                    this.ReceivedTroops = null;
                }

                this.NumDonations = Convert.ToInt32(troopInfo.GetValueOrDefault("NumDonations", 0), CultureInfo.InvariantCulture);
                this.NumRequests = Convert.ToInt32(troopInfo.GetValueOrDefault("NumRequests", 0), CultureInfo.InvariantCulture);
                // This key is lower camel case, unlike the other troop counters; renaming it on
                // one side only silently yields zero.
                this.DonatorXP = Convert.ToInt32(troopInfo.GetValueOrDefault("donatorXP", 0), CultureInfo.InvariantCulture);
                this.NumReceived = Convert.ToInt32(troopInfo.GetValueOrDefault("NumReceived", 0), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// True only when the last parse found a non-empty request, or when a caller has assigned
        /// RequestTroops since.
        /// </summary>
        public bool HasRequest()
        {
            return (RequestTroops != null);
        }

        /// <summary>
        /// Only a Leader may edit; any other rank, including the fallback Member, returns false.
        /// </summary>
        public bool CanEdit()
        {
            return (Rank == GuildMemberRank.Leader);
        }

        /// <summary>
        /// Add to rings count
        /// </summary>
        /// <param name="ringsToAdd">Ringscount to add</param>
        public void AddRings(int ringsToAdd)
        {
            // No bounds check, so a negative argument can take the count below zero and a large
            // one can overflow.
            RingsCount += ringsToAdd;
        }

        #region Nested Classes

        public class TroopRequest
        {
            public string Type;
            public int Food;
            public string Added;
        }

        /// <summary>
        /// Extends the request fields with the donor's account and the troop level.
        /// </summary>
        public class TroopReceived : TroopRequest
        {
            public int Level;
            public string FromAccountId;
        }

        #endregion
    }
}
