using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    /// <summary>
    /// Guild record built from a server dictionary. Clans shown while browsing are built without
    /// extraInit and get no gifts or leaderboard position.
    /// </summary>
    class Clan
    {
        /// <summary>
        /// A season tier whose "to" position holds this value has no upper bound.
        /// </summary>
        public const int MaxLeaderboardPosition = -1;

        private int mMapPieces;

        #region Properties
        public string Id
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public string Description
        {
            get;
            private set;
        }

        public GuildMembership Membership
        {
            get;
            private set;
        }

        public int MemberCount
        {
            get;
            private set;
        }

        public int MemberLimit
        {
            get;
            private set;
        }

        public int Score
        {
            get;
            private set;
        }
        
        public int MedalRequirement
        {
            get;
            private set;
        }

        public ClanEmblem Emblem
        {
            get;
            private set;
        }
        
        public int LeaderboardPosition
        {
            get;
            private set;
        }

        public ClanChatPinnedMessage PinnedChatMessage
        {
            get;
            private set;
        }

        /// <summary>
        /// This is required so we can send updates to the player profile
        /// when we retrieve map piece information.
        /// </summary>
        public ClanComponent ClanComponent
        {
            get;
            private set;
        }
        
        public int MapPieces
        {
            get
            {
                return mMapPieces;
            }
            // For the player's own guild, every assignment, including the one in the constructor, also copies
            // the value into the player's LastKnownMapPieces when a scene, player and profile are all reachable.
            private set
            {
                mMapPieces = value;

                var scene = ClanComponent != null && Id == ClanComponent.Id ? ClanComponent.Scene : null;
                var player = scene != null ? scene.GetPlayer() : null;
                var playerProfileComponent = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
                if (playerProfileComponent != null)
                {
                    // Also update last known map pieces, so that it is not overwritten with a
                    // stale value when we resume the app
                    playerProfileComponent.LastKnownMapPieces = value;
                }
            }
        }
        
        public int NumTop1
        {
            get;
            private set;
        }

        public int NumTop2
        {
            get;
            private set;
        }

        public int NumTop3
        {
            get;
            private set;
        }

        public List<ClanMember> Members
        {
            get;
            private set;
        }
        
        public List<ClanRequest> PendingRequests
        {
            get;
            private set;
        }

        public List<ClanGift> Gifts
        {
            get;
            private set;
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Missing string fields become empty strings and missing numbers become zero. Nested
        /// dictionaries are cast directly, so a present value of another type throws.
        /// </summary>
        public Clan(ClanComponent clanComponent, Dictionary<string, object> clan, Dictionary<string, object>[] pendingRequests = null, 
                    bool extraInit = false)
        {
            ClanComponent = clanComponent;

            // Properties Initialisation
            Id = clan.GetValueOrDefault("Id", string.Empty).ToString();
            Name = clan.GetValueOrDefault("Name", string.Empty).ToString();
            Description = clan.GetValueOrDefault("Description", string.Empty).ToString();

            GuildMembership newMembership;
            // An absent or unrecognised membership value falls back to open rather than failing.
            if (clan.ContainsKey("Membership") && Enum.TryParse(clan["Membership"].ToString(), out newMembership))
                Membership = newMembership;
            else
                Membership = GuildMembership.open;

            Score = Convert.ToInt32(clan.GetValueOrDefault("Score", 0), CultureInfo.InvariantCulture);
            // Assigning through the property here also pushes the server value to the player
            // profile when this is the player's own guild.
            MapPieces = Convert.ToInt32(clan.GetValueOrDefault("MapPieces", 0), CultureInfo.InvariantCulture);
            MedalRequirement = Convert.ToInt32(clan.GetValueOrDefault("MinimumMedalCount", 0), CultureInfo.InvariantCulture);

            // Initialise member count and member list
            Members = new List<ClanMember>();
            var memberInfos = clan.ContainsKey("MemberInfos") ? (Dictionary<string, object>)clan["MemberInfos"] : null;
            if (memberInfos != null)
            {
                UpdateMemberInfos(memberInfos);
            }

            // Initialise Emblem
            var emblemClan = clan.ContainsKey("Emblem") ? (Dictionary<string, object>)clan["Emblem"] : null;
            if (emblemClan != null)
            {
                // Each emblem part defaults to 1 when its key is missing, matching the full
                // default emblem below.
                var color = Convert.ToInt32(emblemClan.GetValueOrDefault("Color", 1), CultureInfo.InvariantCulture);
                var pattern = Convert.ToInt32(emblemClan.GetValueOrDefault("Pattern", 1), CultureInfo.InvariantCulture);
                var icon = Convert.ToInt32(emblemClan.GetValueOrDefault("Icon", 1), CultureInfo.InvariantCulture);
                Emblem = new ClanEmblem(color, pattern, icon);
            }
            else
            {
                // Default background if one is not present for some reason
                Emblem = new ClanEmblem(1, 1, 1);
            }

            // Initialise Pinned Chat Message
            // Perhaps not initially... Having this pre-loaded is useful to prevent latency
            // showing up when opening the clan chat view
            var pinMessageClan = clan.ContainsKey("PinnedChatMessage") ? clan["PinnedChatMessage"] as Dictionary<string, object> : null;
            // Always non-null, so callers never need a null check even when no message was sent.
            PinnedChatMessage = new ClanChatPinnedMessage();
            if (pinMessageClan != null)
            {
                var message = pinMessageClan.GetValueOrDefault("Message", "").ToString();
                var timestamp = pinMessageClan.GetValueOrDefault("Timestamp", "").ToString();
                PinnedChatMessage = new ClanChatPinnedMessage(message, timestamp);
            }
            
            // Initialise pending requests
            PendingRequests = new List<ClanRequest>();
            if (pendingRequests != null)
            {
                foreach (var requestInfo in pendingRequests)
                {
                    PendingRequests.Add(new ClanRequest(requestInfo));
                }
            }

            Gifts = new List<ClanGift>();
            
            var history = (Dictionary<string, object>)clan.GetValueOrDefault("History", (object)null);
            if (history != null)
            {
                // Expects at least three entries (top 1, top 2, top 3 counts). A History without
                // Medals, or a shorter array, throws here.
                int[] medals = (int[])history.GetValueOrDefault("Medals", null);
                NumTop1 = Convert.ToInt32(medals[0], CultureInfo.InvariantCulture);
                NumTop2 = Convert.ToInt32(medals[1], CultureInfo.InvariantCulture);
                NumTop3 = Convert.ToInt32(medals[2], CultureInfo.InvariantCulture);
            }


            //Clan Gifts are only relevant to My Clan, not other Clans that i might view as i browse guilds.
            if (extraInit)
            {
                LeaderboardPosition = 0;

                // A server-sent position wins. Otherwise the current season event's rank is used,
                // and 0 means no rank is known.
                if (clan.ContainsKey("leaderboardPosition"))
                    LeaderboardPosition = Convert.ToInt32(clan["leaderboardPosition"], CultureInfo.InvariantCulture);
                else if (clanComponent.HasCurrentSeason)
                {
                    var guildSeason = clanComponent.ActiveSeason.GetEvent(clanComponent.Scene);
                    LeaderboardPosition = guildSeason != null ? guildSeason.CurrentRank : 0;
                }


                var gifts = (Dictionary<string, object>) null;
                if (clan.ContainsKey("Gifts"))
                {
                    gifts = (Dictionary<string, object>)clan["Gifts"];
                }



                // Gifts are only collected when this record is the player's own guild.
                if (Id == clanComponent.Id && gifts != null)
                {
                    var myId = clanComponent.Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
                    // Only the part after the "fed_id:" prefix is compared with gift senders and
                    // claimers. Without the prefix the id becomes empty.
                    myId = myId.StartsWith("fed_id:") ? myId.Substring("fed_id:".Length) : "";

                    foreach (var item in gifts)
                    {
                        var iteminfos = (Dictionary<string, object>)item.Value;

                        if (iteminfos != null)
                        {
                            var claimedby = (object[])iteminfos.GetValueOrDefault("ClaimedBy", new object[] { });
                            var from = iteminfos.GetValueOrDefault("From", string.Empty).ToString();

                            // Lists only gifts the player neither sent nor has already claimed.
                            if (from != myId && !claimedby.Contains(myId))
                            {
                                Gifts.Add(new ClanGift(clanComponent.Scene, item.Key, iteminfos));
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Access Update

        /// <summary>
        /// An empty string, or JSON that is not an object, leaves the current members untouched.
        /// </summary>
        public void UpdateMemberInfos(string memberInfosStr)
        {
            // Likely not to be used outside of ClanComponent::ReceiveSingleClan, but let me add it for the sake of completeness
            Dictionary<string, object> memberInfos = null;
            if (!string.IsNullOrEmpty(memberInfosStr))
            {
                memberInfos = JsonFx.Json.JsonReader.Deserialize(memberInfosStr) as Dictionary<string, object>;
            }

            if (memberInfos != null)
            {
                UpdateMemberInfos(memberInfos);
            }
        }

        /// <summary>
        /// Replaces the member list rather than merging. Counts reset to 0 when their keys are
        /// absent.
        /// </summary>
        public void UpdateMemberInfos(Dictionary<string, object> memberInfos)
        {
            Members = new List<ClanMember>();

            MemberCount = Convert.ToInt32(memberInfos.GetValueOrDefault("MemberCount", 0), CultureInfo.InvariantCulture);
            MemberLimit = Convert.ToInt32(memberInfos.GetValueOrDefault("MemberLimit", 0), CultureInfo.InvariantCulture);
            var members = memberInfos.ContainsKey("Members") ? (Dictionary<string, object>)memberInfos["Members"] : null;
            if (members != null)
            {
                foreach(var memberpair in members)
                {
                    Members.Add(new ClanMember(memberpair.Key, (Dictionary<string, object>)memberpair.Value));
                }
            }
        }

        /// <summary>
        /// Leaves the count unchanged when the data or the MapPieces key is absent. The scene
        /// argument is not read here.
        /// </summary>
        public void UpdateMapPieces(JsonValue raidInfos, Scene scene)
        {
            if (raidInfos != null)
            {
                if(raidInfos.Has("MapPieces"))
                {
                    MapPieces = raidInfos["MapPieces"].AsInt();
                }
            }
        }


        public void RemoveRequest(string id)
        {
            PendingRequests.RemoveAll(request => request.Id == id);
        }

        /// <summary>
        /// Rings raise the guild score, and also raise the player's own member entry when it is
        /// found by account id.
        /// </summary>
        public void AddRingsFromRewards(int ringsToAdd, string myCredential)
        {
            Score += ringsToAdd;

            ClanMember me = Members.FirstOrDefault(x => x.AccountId == myCredential);
            if (me != null)
                me.AddRings(ringsToAdd);
        }

        /// <summary>
        /// Increment of the existing value of map pieces in the guild with the map pieces contributed by
        /// the player.
        /// </summary>
        public void AddMapPieces(int mapsToAdd)
        {
            MapPieces += mapsToAdd;
        }

        /// <summary>
        /// Reset the number of the map pieces to the stated input parameter value.
        /// </summary>
        public void ResetMapPieces(int maps)
        {
            MapPieces = maps;
        }

        #endregion
    }
}
