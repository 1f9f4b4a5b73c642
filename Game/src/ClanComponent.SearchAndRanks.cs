/*
 * Keeps a player's guild state in step with a game portal service and pushes it to the HUD. It
 * handles accepted join requests, clan searches, pending requests, rank changes, and ring and
 * map-piece counts. Request methods do their portal work only when Scene.IsServer() is true: they
 * build a GamePortalRequest, subscribe a completion handler and send it. Result methods such as
 * NotifyClientRequestAccepted and SearchClansFinished parse JSON only on the client and store it
 * in MyGuild, clanByName or recommendationClans. The client then turns clans and members into
 * anonymous objects, sorted by score or rings, and sends them to the HUD with DispatchEvent.
 */
namespace Game
{
    using System;
    using System.Collections.Generic;
    using Ixtarex.Engine;
    using Ixtarex.Sequences;
    using Ixtarex.Util;
    using JsonFx.Json;
    using System.Linq;

    internal partial class ClanComponent : PropertyTableComponent
    {
        /// <summary>
        /// Carries the result of an accepted join request. clan is a JSON object describing the
        /// guild, requests is a JSON array of its pending requests, and id is the request to drop
        /// from that list.
        /// </summary>
        [RPC]
        public bool NotifyClientRequestAccepted(bool success, string clan, string requests, string id)
        {
            // When the RPC call returns false, nothing below runs and the caller gets false. The
            // same guard pattern, with RPC, Command or CheatCommand, opens every attributed method
            // here.
            if (!this.RPC("NotifyClientRequestAccepted", new object[] { success, clan, requests, id }))
            {
                return false;
            }

			// Only the client rebuilds its guild. On the server the method just returns true after
			// the RPC call.
			if (!this.Scene.IsServer())
            {
                if (success)
                {
                    Dictionary<string, object> dictionary = null;
                    if (!string.IsNullOrEmpty(clan))
                    {
                        // A string that is not a JSON object gives null through the as cast, so
                        // MyGuild is left as it was.
                        dictionary = (JsonReader.Deserialize(clan) as Dictionary<string, object>);
                    }
                    Dictionary<string, object>[] myRequests = null;
                    if (!string.IsNullOrEmpty(requests))
                    {
                        myRequests = (JsonReader.Deserialize(requests) as Dictionary<string, object>[]);
                    }
                    if (dictionary != null)
                    {
                        // The retrieval time is recorded together with the new MyGuild. Both
                        // happen only when the clan JSON parsed.
                        this.lastTimeMyGuildRetrieved = this.Scene.Commander.TimeStamp;
                        this.MyGuild = new Clan(this, dictionary, myRequests, true);

                        // The guild's id, name and emblem are copied into this component's own
                        // properties, so they follow the latest server data.
                        Id = this.MyGuild.Id;
                        Name = this.MyGuild.Name;
                        Emblem = this.MyGuild.Emblem;
                        string credential = this.Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
                        // For example, "fed_id:abc" becomes "abc". A credential without the prefix
                        // becomes the empty string.
                        credential = (credential.StartsWith("fed_id:") ? credential.Substring("fed_id:".Length) : "");

                        // When the player's account id, with the "fed_id:" prefix removed, is not
                        // in the member list the server returned, Rank and Rings keep their
                        // current values.
                        ClanMember clanMember = this.MyGuild.Members.FirstOrDefault(cm => cm.AccountId == credential);
                        if (clanMember != null)
                        {
                            Rank = clanMember.Rank.ToInt();
                            Rings = clanMember.RingsCount;
                        }
                    }
                    // An empty id skips the removal. A null id is not equal to "" and still
                    // reaches RemoveRequest.
                    if (id != "")
                    {
                        this.MyGuild.RemoveRequest(id);
                    }
                    // Runs whenever success is true, even when the clan JSON was empty or did not
                    // parse.
                    ClanRefreshed();
                }
                // The HUD gets the accept result for both success and failure. It gets nothing on
                // the server branch.
                if (hud != null)
                {
                    hud.DispatchEvent("GUILD_ACCEPT_REQUEST_RESULT", new
                    {
                        result = success
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// A verb entry point that runs the recommendation search with no arguments.
        /// </summary>
        [Verb]
        public void TestSearchingClan()
        {
            SearchRecommendationClans();
        }

        [RPC]
        public bool SearchRecommendationClans()
        {
            if (!this.Command("SearchRecommendationClans", new object[0]))
            {
                return false;
            }

			// Only the server talks to the portal. Elsewhere the method returns true after Command
			// succeeds.
			if (this.Scene.IsServer())
            {
                GamePortalRequest gamePortalRequest = new GamePortalRequest("GSSearchClans");
                // Asks for at most 10 clans. The limit is sent as the string "10".
                gamePortalRequest.AddArgument("limit", "10");
                // Each search adds GamePortal_RequestCompleted to RequestCompleted again; the
                // reply's handler removes one subscription, and each completion is handled once.
                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                Scene.GamePortal.SendRequest(gamePortalRequest);
            }

            return true;
        }


        /// <summary>
        /// Searches clans by name. Its reply reaches the client through SearchClansFinished.
        /// </summary>
        [RPC]
        public bool SearchClanByName(string name)
        {
            if (!this.Command("SearchClanByName", new object[] { name }))
            {
                return false;
            }

			if (this.Scene.IsServer())
            {
                GamePortalRequest gamePortalRequest = new GamePortalRequest("GSSearchClanByName");
                gamePortalRequest.AddArgument("Name", name);
                // Subscribes the same shared handler as SearchRecommendationClans, so the handler
                // has to tell name searches from recommendation searches by the request it
                // receives.
                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                Scene.GamePortal.SendRequest(gamePortalRequest);
            }

            return true;
        }


        /// <summary>
        /// Delivers a clan search result to the client. byName chooses whether the list replaces
        /// clanByName or recommendationClans.
        /// </summary>
        [RPC]
        public bool SearchClansFinished(bool success, string result, bool byName)
        {
            if (!this.RPC("SearchClansFinished", new object[] { success, result, byName }))
            {
                return false;
            }

			if (!this.Scene.IsServer())
            {
                // When success is false, no HUD event is sent and both stored lists keep their old
                // contents.
                if (success)
                {
                    Dictionary<string, object>[] dictionary = null;
                    if (!string.IsNullOrEmpty(result))
                    {
                        // The result must be a JSON array of objects. A single object, or any
                        // other shape, yields null and takes the empty-list branch below.
                        dictionary = (JsonReader.Deserialize(result) as Dictionary<string, object>[]);
                    }
                    
                    if (dictionary != null)
                    {
                        if (byName)
                        {
                            // A fresh list replaces the earlier name-search results rather than
                            // adding to them.
                            this.clanByName = new List<Clan>();
                            foreach(Dictionary<string, object> clanData in dictionary)
                            {
                                Clan clan = null;
                                try
                                {
                                    // Each clan is built on its own. Entries whose constructor
                                    // throws are skipped, so a search for 5 clans with one bad
                                    // entry shows 4.
                                    clan = new Clan(this, clanData, null, false);
                                }
                                catch(Exception e)
                                {
                                    // parsing exception, not supported clan
                                }
                                if (clan != null)
                                    this.clanByName.Add(clan);
                            }
                            
                            // Name results go to the same HUD path as recommendations, so the HUD
                            // gets GUILD_LIST_READY for both.
                            RecommendationClansReady(this.clanByName);
                        }
                        else
                        {
                            // Only recommendation results update the retrieval timestamp. Name
                            // searches leave it unchanged.
                            this.lastTimeRecommendedGuildRetrieved = this.Scene.Commander.TimeStamp;
                            this.recommendationClans = new List<Clan>();
                            foreach(Dictionary<string, object> clanData in dictionary)
                            {
                                Clan clan = null;
                                try
                                {
                                    clan = new Clan(this, clanData, null, false);
                                }
                                catch(Exception e)
                                {
                                    // parsing exception, not supported clan
                                }
                                if (clan != null)
                                    this.recommendationClans.Add(clan);
                            }
                            
                            RecommendationClansReady(this.recommendationClans);
                        }
                    }
                    else
                    {
                        // An empty or unparsable result still answers the HUD, with an empty list,
                        // so it is not left waiting.
                        RecommendationClansReady(new List<Clan>());
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Turns clans into HUD objects, highest Score first, and sends them as GUILD_LIST_READY.
        /// Nothing is sent when hud is null.
        /// </summary>
        public void RecommendationClansReady(List<Clan> clanList)
        {
            if (hud != null)
            {
                List<object> list = new List<object>();
                if (clanList != null)
                {
                    // Sorting a copy keeps the order of the caller's list, which may be the stored
                    // clanByName or recommendationClans field.
                    List<Clan> copyList = new List<Clan>(clanList);
                    // The comparer puts the larger score first, so scores 40, 90, 10 come out as
                    // 90, 40, 10.
                    copyList.Sort((x, y) => y.Score.CompareTo(x.Score));

                    for (int i = 0; i < copyList.Count; i++)
                    {
                        // Membership is sent as ToInt(). The emblem is nested with keys
                        // background_color, pattern and emblem.
                        list.Add(new { id = copyList[i].Id, name = copyList[i].Name, description = copyList[i].Description, membership = copyList[i].Membership.ToInt(), memberCount = copyList[i].MemberCount, memberLimit = copyList[i].MemberLimit, score_top1 = copyList[i].NumTop1, score_top2 = copyList[i].NumTop2, score_top3 = copyList[i].NumTop3, score = copyList[i].Score, min_medals = copyList[i].MedalRequirement, emblem = new { background_color = copyList[i].Emblem.Color, pattern = copyList[i].Emblem.Pattern, emblem = copyList[i].Emblem.Icon } });
                    }
                }
                // A null clanList still sends the event, with an empty myGuildList.
                hud.DispatchEvent("GUILD_LIST_READY", new { myGuildList = list });
            }
        }

        /// <summary>
        /// Maps a rank to display text. Officer uses the "menu.GuildCoLeader" string id. Not_Member
        /// and any other value give string.Empty.
        /// </summary>
        private string GetLocalizedRank(GuildMemberRank rank)
        {
            switch(rank)
            {
                case GuildMemberRank.Member:
                    return LocalizationManager.ResolveStringId("menu.GuildMember");
                case GuildMemberRank.Officer:
                    return LocalizationManager.ResolveStringId("menu.GuildCoLeader");
                case GuildMemberRank.Leader:
                    return LocalizationManager.ResolveStringId("menu.GuildLeader");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds the HUD object for one member. myClan only decides whether the player's own row
        /// is flagged per_session.
        /// </summary>
        public object MemberToFlash(ClanMember member, bool myClan)
        {
            string myCredential = this.Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
            myCredential = (myCredential.StartsWith("fed_id:") ? myCredential.Substring("fed_id:".Length) : "");

            string rank = GetLocalizedRank(member.Rank);
            int xp = 0;
            // For the player's own row the donator XP comes from the local DonatorXP.Count. Every
            // other member uses the value the server sent in ClanMember.
            if (member.AccountId == myCredential)
            {
                xp = DonatorXP.Count;
            }
            else
            {
                xp = member.DonatorXP;
            }

            // The donator level is derived from that XP by ComputeDonatorLevel, the same helper
            // used for pending requesters.
            int donatorLevel = ComputeDonatorLevel(xp);
            bool isInPerSessionList = false;
            if (myClan)
            {
                // per_session is true only when the member list belongs to the player's own clan
                // and this row is the player.
                isInPerSessionList = member.AccountId == myCredential;
            }

            return new { accountId = member.AccountId, fed_id = 0, level = member.PlayerLevel, name = member.Name, rank = rank, donator_level = donatorLevel, donations_count = member.NumReceived,
                            contribution = member.RingsCount, per_session = isInPerSessionList, hasGifted = member.HasGifted};
        }

        /// <summary>
        /// Sends the member list to the HUD, sorted by rings, highest first, as
        /// GUILD_MEMBER_LIST_READY.
        /// </summary>
        public void MemberListReady(List<ClanMember> members)
        {
            List<ClanMember> membersCopy = new List<ClanMember>(members);
            // Descending by RingsCount, so rings 30, 120, 75 come out as 120, 75, 30. The copy
            // keeps the caller's list order.
            membersCopy.Sort((x, y) => y.RingsCount.CompareTo(x.RingsCount));

            if (hud != null)
            {
                List<object> list = new List<object>();
                if (members != null)
                {
                    for (int i = 0; i < membersCopy.Count; i++)
                    {
                        // Every row is built with myClan set to true, so this path is for the
                        // player's own guild.
                        list.Add(MemberToFlash(membersCopy[i], true));
                    }
                }

                hud.DispatchEvent("GUILD_MEMBER_LIST_READY", new { memberList = list });
            }
        }

        [RPC]
        public bool PendingRequestReady(string requestStr)
        {
            if (!this.RPC("PendingRequestReady", new object[] { requestStr }))
            {
                return false;
            }

            if (!this.Scene.IsServer())
            {
                Dictionary<string, object> dictionary = null;
                if (!string.IsNullOrEmpty(requestStr))
                {
                    dictionary = (JsonReader.Deserialize(requestStr) as Dictionary<string, object>);
                    // A string that is not a JSON object leaves PendingRequest unchanged.
                    if (dictionary != null)
                    {
                        PendingRequest = new ClanRequest(dictionary);
                    }
                }
            }

            // The loading indicator is hidden whenever the string is non-empty, even if it did not
            // parse.
            if (hud != null)
            {
                if (!string.IsNullOrEmpty(requestStr))
                {
                     hud.DispatchEvent("HIDE_LOADING_PENDING", null);
                }
            }

            return true;
        }

        /// <summary>
        /// Marks every current pending request of MyGuild as seen by storing their ids in
        /// SeenRequests.
        /// </summary>
        [RPC]
        public bool UpdateSeenRequests()
        {
            if(!this.Command("UpdateSeenRequests", new object[0]))
            {
                return false;
            }

            // When there is no guild or no pending list, SeenRequests keeps its old contents.
            if (MyGuild != null && MyGuild.PendingRequests != null)
            {
                SeenRequests = MyGuild.PendingRequests.Select(x => x.Id).ToList();
            }

            return true;
        }

        /// <summary>
        /// Pushes one clan's details, or the no-guild state, to the HUD. isHudRequest chooses
        /// between the GUILD_HUD_DATA_READY and GUILD_DATA_READY events, and myClan turns on the
        /// player-specific fields.
        /// </summary>
        public void ClanInfoReady(Clan
            clan, bool isHudRequest = false, bool checkBoatUpgrade = false, bool myClan = false)
        {
            // LastShownClan is set before the hud check, so it is updated even when there is no
            // HUD and even when clan is null.
            LastShownClan = clan;
            if (hud != null)
            {
                if (clan == null)
                {
                    // With no clan, the HUD request gets a null payload. The other path still
                    // reports the guild boat flags.
                    if (isHudRequest)
                        hud.DispatchEvent("GUILD_HUD_DATA_READY", null);
                    else
                    {
                        bool hasBeenUpgraded = false;
                        bool hasBoatLvl = false;

                        var boatComponent = this.Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
                        if (boatComponent != null)
                        {
                            if (checkBoatUpgrade)
                            {
                                // JustUpgraded is read and then cleared, so a boat upgrade is
                                // reported in only one GUILD_DATA_READY event.
                                hasBeenUpgraded = boatComponent.JustUpgraded;
                                boatComponent.JustUpgraded = false;
                            }

                            // The boat level is checked even when checkBoatUpgrade is false, so
                            // hasBoatLvl can be true while hasBeenUpgradedPerSession stays false.
                            hasBoatLvl = boatComponent.GetComponent<UpgradeComponent>().Level > 0;
                        }
                        hud.DispatchEvent("GUILD_DATA_READY", new { hasBeenUpgradedPerSession = hasBeenUpgraded, hasBoatLvl = hasBoatLvl});
                    }
                }
                else
                {
                    List<object> members = new List<object>();
                    List<ClanMember> membersCopy = new List<ClanMember>(clan.Members);
                    membersCopy.Sort((x, y) => y.RingsCount.CompareTo(x.RingsCount));

                    // The loop bound is clan.Members.Count while the rows come from membersCopy.
                    // The copy has the same length, so members keep their descending-rings order.
                    for (int i = 0; i < clan.Members.Count; i++)
                    {
                        members.Add(MemberToFlash(membersCopy[i], myClan));
                    }

                    // Viewers who are not members, or who are looking at another clan, keep
                    // Not_Member and cannot remove pending requests.
                    GuildMemberRank rank = GuildMemberRank.Not_Member;
                    bool canRemovePending = false;
                    if (myClan)
                    {
                        string myCredential = this.Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
                        myCredential = (myCredential.StartsWith("fed_id:") ? myCredential.Substring("fed_id:".Length) : "");

                        ClanMember me = clan.Members.FirstOrDefault(cm => cm.AccountId == myCredential);
                        if (me != null)
                        {
                            // Whether the player may remove pending requests follows CanEdit on
                            // the player's own member entry.
                            canRemovePending = me.CanEdit();
                            rank = me.Rank;
                        }

                        // Only the player's own clan view joins the guild chat room. The room name
                        // is "Siege.Guild." followed by the clan id.
                        Scene.Social.JoinChatRoom("Siege.Guild." + clan.Id);
                    }

                    int notSeenCount = 0;
                    List<object> pendingRequests = new List<object>();
                    if (clan.PendingRequests != null)
                    {
                        for (int i = 0; i < clan.PendingRequests.Count; i++)
                        {
                            // Requests count as unseen only in the player's own clan view. For
                            // example, with pending ids A, B and C and only A in SeenRequests, B
                            // and C are flagged and notSeenCount is 2.
                            bool notSeenReq = myClan && !SeenRequests.Contains(clan.PendingRequests[i].Id);
                            pendingRequests.Add(new { requestId = clan.PendingRequests[i].Id, accountId = clan.PendingRequests[i].RequesterCredential, name = clan.PendingRequests[i].RequesterName, level = clan.PendingRequests[i].RequesterLevel, numMedals = clan.PendingRequests[i].RequesterNumMedals, donatorLevel = ComputeDonatorLevel(clan.PendingRequests[i].RequesterNumDonations), notSeen = notSeenReq });
                            if (notSeenReq)
                            {
                                notSeenCount++;
                            }
                        }
                    }

                    if (myClan)
                    {
                        // This runs after the loop, so this event still shows which requests were
                        // new. Once SeenRequests is updated, the next call with the same list
                        // counts 0.
                        UpdateSeenRequests();
                    }

                    if (isHudRequest)
                    {
                        hud.DispatchEvent("GUILD_HUD_DATA_READY",
                                          new { id = clan.Id, name = clan.Name, description = clan.Description, emblem = new { background_color = clan.Emblem.Color, pattern = clan.Emblem.Pattern, emblem = clan.Emblem.Icon },
                                              membership = clan.Membership.ToInt(), min_medals = clan.MedalRequirement, memberCount = clan.MemberCount, memberLimit = clan.MemberLimit, score = clan.Score, score_top1 = clan.NumTop1, score_top2 = clan.NumTop2, score_top3 = clan.NumTop3,
                                              role = rank.ToInt(), roleName = rank.ToString(), members = members, can_remove_pending = canRemovePending, 
                                              pendingRequests = pendingRequests, notSeenReq = notSeenCount, can_donate_ring = HasPerk(GuildPerk.PerkDonateTroops), mapPieces = clan.MapPieces, pinnedMessage = new { text = clan.PinnedChatMessage.Message, date = clan.PinnedChatMessage.GetStringTimestamp(Scene) } });
                    }
                    else
                    {
                        // On this path both boat flags are computed only when checkBoatUpgrade is
                        // true. show_donate_clan_notif only needs a boat component to exist.
                        var boatComponent = this.Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
                        bool hasBeenUpgrded = false;
                        bool hasBoatLvl = false;
                        if (boatComponent != null && checkBoatUpgrade)
                        {
                            hasBeenUpgrded = boatComponent.JustUpgraded;
                            boatComponent.JustUpgraded = false;
                            hasBoatLvl = boatComponent.GetComponent<UpgradeComponent>().Level > 0;
                        }

                        hud.DispatchEvent("GUILD_DATA_READY",
                                          new { id = clan.Id, name = clan.Name, description = clan.Description, emblem = new { background_color = clan.Emblem.Color, pattern = clan.Emblem.Pattern, emblem = clan.Emblem.Icon },
                                              membership = clan.Membership.ToInt(), min_medals = clan.MedalRequirement, memberCount = clan.MemberCount, memberLimit = clan.MemberLimit, score = clan.Score, score_top1 = clan.NumTop1, score_top2 = clan.NumTop2, score_top3 = clan.NumTop3,
                                              role = rank.ToInt(), roleName = rank.ToString(), members = members, can_remove_pending = canRemovePending, 
                                              pendingRequests = pendingRequests, can_donate_ring = HasPerk(GuildPerk.PerkDonateTroops), show_donate_clan_notif = boatComponent != null ? boatComponent.ShowDonateTroopsNotif: false, has_been_upgraded = hasBeenUpgrded, has_boat_lvl = hasBoatLvl, mapPieces = clan.MapPieces, pinnedMessage = new { text = clan.PinnedChatMessage.Message, date = clan.PinnedChatMessage.GetStringTimestamp(Scene) }});
                    }

                    // Listeners are told the clan view was refreshed only when a non-null clan was
                    // shown and a HUD exists.
                    if (OnClanAction != null)
                    {
                        OnClanAction(this, new ClanActionArgs(clan, ClanActionArgs.ClanActionType.RefreshPerSession, "", "", null));
                    }
                }
            }
        }

        /// <summary>
        /// Adds rings to the player and raises the earned-rings events. fromRewards also updates
        /// reward tracking and the player's entry in MyGuild.
        /// </summary>
        public void AddRings(int ringsToAdd, bool fromRewards = false, bool fromCCGifts = false)
        {
            // Rings are collected only when the player has a guild and HasCurrentSeason is true.
            if (!CanCollectRings)
                return;

            Rings += ringsToAdd;
            if (OnClanEarnedRings != null)
                OnClanEarnedRings(this, new ClanEarnedItemsArgs(ringsToAdd, fromCCGifts));

            var tracking = Scene.GetGlobalComponent<GameServerTrackingComponent>();
            // Server-side tracking always gets fromCCGifts as false, whatever the caller passed.
            if (Scene.IsServer() && tracking != null)
                tracking.OnClanEarnedRings(new ClanEarnedItemsArgs(ringsToAdd, false));

            if (fromRewards)
            {
                // On the server reward rings add up in wonRings. On the client the leaderboard
                // cache is cleared, so the next leaderboard read reflects the new total.
                if (Scene.IsServer())
                {
                    wonRings += ringsToAdd;
                }
                else if (Scene.Social != null)
                {
                    Scene.Social.ClearLeaderboardCache();
                }

                if (MyGuild != null)
                {
                    string credential = this.GetComponent<PlayerProfileComponent>().Credential;
                    credential = (credential.StartsWith("fed_id:") ? credential.Substring("fed_id:".Length) : "");
                    // Uses the same "fed_id:" stripping as above, so the guild can match the
                    // amount to the player's member entry.
                    MyGuild.AddRingsFromRewards(ringsToAdd, credential);
                }
            }
        }

        /// <summary>
        /// Like AddRings but for map pieces. It needs only a guild, and it changes no local counter
        /// of its own.
        /// </summary>
        public void AddMapPieces(int mapPiecesToAdd, bool fromRewards = false)
        {
            if (!CanCollectMapPieces)
                return;

            if (OnClanEarnedMapPieces != null)
                OnClanEarnedMapPieces(this, new ClanEarnedItemsArgs(mapPiecesToAdd, false));

            if (fromRewards)
            {
                if (Scene.IsServer())
                {
                    wonMapPieces += mapPiecesToAdd;
                }

                if(MyGuild != null)
                {
                    MyGuild.AddMapPieces(mapPiecesToAdd);
                }
            }
        }

        /// <summary>
        /// Sets the guild's map-piece count to an absolute value and records the difference as won
        /// pieces.
        /// </summary>
        public void ResetMapPieces(int mapPieces)
        {
            if (!CanCollectMapPieces)
                return;

            if (MyGuild != null)
            {
                // The difference is taken before MyGuild.ResetMapPieces runs, so it uses the
                // guild's count from before this call. For example, 12 with 9 stored gives 3, and
                // 5 with 9 stored gives -4.
                wonMapPieces = mapPieces - MyGuild.MapPieces;
                MyGuild.ResetMapPieces(mapPieces);
            }
        }

        /// <summary>
        /// Reports won rings and map pieces to the portal. Nothing is sent unless at least one of
        /// them is positive, so 0 rings and 3 pieces sends "0" and "3".
        /// </summary>
        private void AddWonItemsToClan(int rings = 0, int mapPieces = 0)
        {
            if (Scene.IsServer() && (rings > 0 || mapPieces > 0))
            {
                GamePortalRequest gamePortalRequest = new GamePortalRequest("GSAddWonItemsToClan");
                gamePortalRequest.AddArgument("ringsWon", rings.ToString());
                gamePortalRequest.AddArgument("mapsWon", mapPieces.ToString());
                Scene.GamePortal.SendRequest(gamePortalRequest);
            }
        }

        /// <summary>
        /// Server-only portal request with no arguments and no completion handler.
        /// </summary>
        private void ResetClanRings()
        {
            if (Scene.IsServer())
            {
                GamePortalRequest gamePortalRequest = new GamePortalRequest("GSResetRings");
                Scene.GamePortal.SendRequest(gamePortalRequest);
            }
        }

        /// <summary>
        /// Both conditions are needed. Map pieces, below, need only HasGuild().
        /// </summary>
        public bool CanCollectRings
        {
            get
            {
                return HasGuild() && HasCurrentSeason;
            }
        }

        public bool CanCollectMapPieces
        {
            get
            {
                return HasGuild();
            }
        }

        /// <summary>
        /// Asks the portal to remove a member by account id. The server sends the request, and any
        /// result reaches the client through other code.
        /// </summary>
        [RPC]
        public bool KickMember(string AccountId)
        {
            if (!this.Command("KickMember", new object[] { AccountId }))
            {
                return false;
            }

			if (this.Scene.IsServer())
            {
                GamePortalRequest gamePortalRequest = new GamePortalRequest("GSKickMember");
                gamePortalRequest.AddArgument("AccountId", AccountId);
                // The handler is kept in GamePortal_RequestCompleted_Delegate so the anonymous
                // method can unsubscribe itself. It unsubscribes on the first RequestCompleted
                // event it sees and does nothing else with the request.
                this.GamePortal_RequestCompleted_Delegate = delegate (GamePortalRequest request)
                {
                    this.Scene.GamePortal.RequestCompleted -= this.GamePortal_RequestCompleted_Delegate;
                };

                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted_Delegate;
                Scene.GamePortal.SendRequest(gamePortalRequest);
            }

            return true;
        }

        /// <summary>
        /// Same send-and-unsubscribe pattern as KickMember, using the GSPromoteToLeader request.
        /// </summary>
        [RPC]
        public bool PromoteToLeader(string accountId)
        {
            if (!this.Command("PromoteToLeader", new object[] { accountId }))
            {
                return false;
            }

			if (this.Scene.IsServer())
            {
                GamePortalRequest gamePortalRequest = new GamePortalRequest("GSPromoteToLeader");
                gamePortalRequest.AddArgument("accountId", accountId);

                this.GamePortal_RequestCompleted_Delegate = delegate (GamePortalRequest request)
                {
                    this.Scene.GamePortal.RequestCompleted -= this.GamePortal_RequestCompleted_Delegate;
                };

                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted_Delegate;
                Scene.GamePortal.SendRequest(gamePortalRequest);
            }
            return true;
        }

        /// <summary>
        /// Promotion and demotion share ChangeMemberRank and differ only in the promotion flag.
        /// </summary>
        [RPC]
        public bool PromoteMember(string accountId)
        {
            if (!this.Command("PromoteMember", new object[] { accountId }))
            {
                return false;
            }

            ChangeMemberRank(accountId, true);

            return true;
        }

        [RPC]
        public bool DemoteMember(string accountId)
        {
            if (!this.Command("DemoteMember", new object[] { accountId }))
            {
                return false;
            }

            ChangeMemberRank(accountId, false);

            return true;
        }

        /// <summary>
        /// Sends the rank change to the portal as the strings "true" or "false". Outside the server
        /// it does nothing.
        /// </summary>
        private void ChangeMemberRank(string accountId, bool promotion)
        {
            if (this.Scene.IsServer())
            {
                GamePortalRequest gamePortalRequest = new GamePortalRequest("GSChangeMemberRank");
                gamePortalRequest.AddArgument("accountId", accountId);
                gamePortalRequest.AddArgument("promotion", promotion ? "true" : "false");

                // This reuses the shared delegate field, so it replaces any handler a kick or
                // leader promotion stored there earlier.
                this.GamePortal_RequestCompleted_Delegate = delegate (GamePortalRequest request)
                {
                    this.Scene.GamePortal.RequestCompleted -= this.GamePortal_RequestCompleted_Delegate;
                };

                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted_Delegate;
                Scene.GamePortal.SendRequest(gamePortalRequest);
            }
        }

        /// <summary>
        /// Private RPC that clears the local ring count once Command returns true. It sends nothing
        /// to the portal.
        /// </summary>
        [RPC]
        private bool ResetRings()
        {
            if (!this.Command("ResetRings", new object[0]))
            {
                return false;
            }
            
            Rings = 0;
            
            return true;
        }

        /// <summary>
        /// Goes through CheatCommand and then AddRings with fromRewards set to true, so cheat rings
        /// follow the reward path. That path includes wonRings on the server and the guild member
        /// update.
        /// </summary>
        [RPC]
        public bool CheatAddRings(int amount)
        {
            if (!this.CheatCommand("CheatAddRings", new object[] { amount }))
            {
                return false;
            }

            AddRings(amount, true);

            return true;
        }
    }
}
