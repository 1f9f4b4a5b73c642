/*
 * Handles the client side of clan failures and updates for ClanComponent, and holds RaidStatus, a
 * raid record keyed by event id, config index, instance and guild id that carries per-mission
 * level status and crystal stats. A finished portal request reaches MemberInfosRequestDone, which
 * either hands the error header to HandleClanException or applies the member data and forwards it
 * through UpdateMemberInfosCompleted, which then redraws the HUD through ClanRefreshed.
 * HandleClanException maps a request name and an exception id to a localized message and one of
 * three display styles, and on kick or deletion errors clears the local guild state. GetClanMsgs
 * applies accepted, denied and kick messages to Id, Name, Emblem, Rank and rings, and saves the
 * profile after a kick or, when a hud exists, a denial. The three [RPC] methods return false
 * whenever this.RPC returns false; otherwise they do their work only on non-server or non-headless
 * scenes.
 */
using Ixtarex.Engine;
using Game.Components.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Ixtarex.Util;

namespace Game
{
    internal partial class ClanComponent : PropertyTableComponent
    {
        public partial class RaidStatus
        {
            /// <summary>
            /// Attempts starts as an empty dictionary only in this constructor and in the
            /// ForgottenCityEvent constructor, which chains to it.
            /// </summary>
            public RaidStatus()
            {
                Attempts = new Dictionary<string, int>();
            }

            /// <summary>
            /// Does not chain to the parameterless constructor, so Attempts stays null and Revision
            /// and RaidCannotAttackUntil keep their type defaults; only the four identifying fields
            /// are set.
            /// </summary>
            public RaidStatus(string raidId, int configIndex, int instance, string guildId)
            {
                EventId = raidId;
                ConfigIndex = configIndex;
                RaidInstance = instance;
                GuildId = guildId;
            }

            /// <summary>
            /// Chains to the parameterless constructor for an empty Attempts map, takes the event
            /// id and revision from the given raid, and sets RaidCannotAttackUntil to a fixed date
            /// in the year 2000 rather than DateTime.MinValue.
            /// </summary>
            public RaidStatus(ForgottenCityEvent raid, int configIndex, int instance, string guildId) : this()
            {
                EventId = raid.Id;
                Revision = raid.Revision;
                ConfigIndex = configIndex;
                RaidInstance = instance;
                GuildId = guildId;
                RaidCannotAttackUntil = new DateTime(2000, 1, 1);
            }

            /// <summary>
            /// A null or empty EventId makes the status invalid. The parameterless constructor
            /// leaves EventId null, so a status built that way stays invalid until EventId is
            /// assigned.
            /// </summary>
            public bool Valid
            {
                get { return !string.IsNullOrEmpty(EventId); }
            }

            /// <summary>
            /// Matches only when all four keys are equal; strings compare by value with ==, so a
            /// null GuildId matches only a null argument. Revision, WasStarted, Attempts and the
            /// per-level data are not compared.
            /// </summary>
            public bool IsSameRaid(string eventId, int configIndex, int instance, string guildId)
            {
                bool raidId = this.EventId == eventId;
                bool config = this.ConfigIndex == configIndex;
                bool instance_ = this.RaidInstance == instance;
                bool guild = this.GuildId == guildId;

                return raidId && config && instance_ && guild;
            }

            /// <summary>
            /// Looks the event up by EventId without the Valid check that TryGetEvent performs, so
            /// an empty id still reaches GetEventById.
            /// </summary>
            public ForgottenCityEvent GetEvent(Scene scene)
            {
                return scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(EventId);
            }

            /// <summary>
            /// Returns false for an invalid status, without touching the scene, or when the lookup
            /// yields null; raid is null in both cases.
            /// </summary>
            public bool TryGetEvent(Scene scene, out ForgottenCityEvent raid)
            {
                if (!Valid)
                {
                    raid = null;
                    return false;
                }

                raid = scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(EventId);
                return raid != null;
            }

            /// <summary>
            /// Replaces any earlier status for the level. Entries are stored as object and cast
            /// back to a dictionary in GetLevelStatus.
            /// </summary>
            public void SetLevelStatus(RaidMissionId level, Dictionary<string, object> status)
            {
                levelStatus[level] = status;
            }

            /// <summary>
            /// Returns null for a level with no stored status, so callers must check before reading
            /// entries.
            /// </summary>
            public Dictionary<string, object> GetLevelStatus(RaidMissionId level)
            {
                if (levelStatus.ContainsKey(level))
                    return (Dictionary<string, object>)levelStatus[level];

                return null;
            }

            /// <summary>
            /// Current and at-start crystal stats live in two separate maps, so setting one never
            /// changes the other; each setter overwrites the previous value for that level.
            /// </summary>
            public void SetCrystalRaidStats(RaidMissionId level, CrystalRaidMapStats data)
            {
                crystalStats[level] = data;
            }

            public void SetCrystalRaidStatsAtStart(RaidMissionId level, CrystalRaidMapStats data)
            {
                crystalStatsAtStart[level] = data;
            }

            /// <summary>
            /// Null when no current stats were stored for the level.
            /// </summary>
            public CrystalRaidMapStats GetCrystalStats(RaidMissionId level)
            {
                return crystalStats.ContainsKey(level) ? crystalStats[level] : null;
            }

            /// <summary>
            /// Reads the snapshot written by SetCrystalRaidStatsAtStart, null when none was stored
            /// for the level.
            /// </summary>
            public CrystalRaidMapStats GetCrystalStatsAtStart(RaidMissionId level)
            {
                return crystalStatsAtStart.ContainsKey(level) ? crystalStatsAtStart[level] : null;
            }

            public DateTime RaidCannotAttackUntil { get; set; }

            public string EventId { get; set; }

            public int ConfigIndex { get; set; }

            public int RaidInstance { get; set; }

            public string GuildId { get; set; }

            public Dictionary<string, int> Attempts { get; set; }

            public bool WasStarted { get; set; }

            [DoNotSerialize]
            public float CitiesPourcentageDestroyed { get; set; }

            /// <summary>
            /// These maps are created by field initializers, which run whichever constructor is
            /// used, so the level getters and setters always find a map to work on.
            /// </summary>
            private Dictionary<RaidMissionId, object> levelStatus = new Dictionary<RaidMissionId, object>();
            private Dictionary<RaidMissionId, CrystalRaidMapStats> crystalStats = new Dictionary<RaidMissionId, CrystalRaidMapStats>();
            private Dictionary<RaidMissionId, CrystalRaidMapStats> crystalStatsAtStart = new Dictionary<RaidMissionId, CrystalRaidMapStats>();

            [DoNotSerialize]
            public int Revision { get; set; }
        }

        /// <summary>
        /// Turns a clan error JSON into a localized HUD message. The message id and display type
        /// are first chosen from the request field, then the exceptionLocId switch may override
        /// either; an unknown exception keeps the request-based choice, and an unknown request
        /// keeps menu.GuildErrorTxt as an error popup. Nothing is shown on headless scenes or
        /// without a hud, though the call still returns true.
        /// </summary>
        [RPC]
        public bool HandleClanException(string jsonStr)
        {
            if (!this.RPC("HandleClanException", new object[] { jsonStr }))
            {
                return false;
            }


            if (!Scene.Headless)
            {
                JsonValue json = JsonValue.FromJSONString(jsonStr);
                string msg = "menu.GuildErrorTxt";

                // Kept for the TroopsDonationNoRequest case, which picks its wording by request
                // name.
                string requestValue = json["request"].ToString();
                // Defaults to a popup; only some cases switch to a red line or a two-button
                // confirm.
                ErrorDisplayType showInError = ErrorDisplayType.ERROR_POPUP;

                if (hud != null)
                {
                    if (json.Has("request"))
                    {
                        // Sets a fallback message per request. A display type chosen here carries
                        // into the exception switch unless that case sets its own:
                        // GSClaimGuildGift followed by ClanFullError shows menu.GuildFullTxt as a
                        // red line.
                        switch (json["request"].ToString())
                        {
                            case "GSGetClanById":
                                msg = "menu.GuildUnavailable";
                                break;
                            case "GSKickMember":
                                msg = "menu.ExileMemberFailTxt";
                                break;
                            case "GSChangeMemberRank":
                                msg = "menu.PromoteMemberFailTxt";
                                break;
                            case "GSEditClan":
                                msg = "menu.ClanEditFailTxt";
                                break;
                            case "JoinClan":
                                msg = "menu.GuildAlreadyIn";
                                break;
                            case "GSClaimGuildGift":
                                msg = "menu.ActivityFeedClaimed";
                                showInError = ErrorDisplayType.RED_ERROR_LINE;
                                break;
                            case "GSStartRaid":
                                msg = "menu.GenericErrorMsg";
                                break;
                            case "GSAcceptClanRequest":
                                msg = "menu.GenericErrorMsg";
                                break;
                        }
                    }

                    if (json.Has("exceptionLocId"))
                    {
                        switch (json["exceptionLocId"].ToString())
                        {
                            case "gamePortalExceptions.InsufficientClanPermissionError":
                                // Here the server supplies the message id itself; surrounding
                                // single or double quotes are trimmed so it can be resolved.
                                // Without exceptionValue the request-based message stays.
                                if (json.Has("exceptionValue"))
                                {
                                    string s = json["exceptionValue"].AsString();
                                    msg = s.Trim(new char[] { '\'', '\"' });
                                }
                                break;
                            case "gamePortalExceptions.ClanFullError":
                                // A full clan hit while accepting a request gets the leader
                                // wording; any other request, or none, gets the member wording.
                                if (json.Has("request"))
                                {
                                    if (json["request"].ToString() == "GSAcceptClanRequest")
                                    {
                                        msg = "menu.GuildFullLeaderTxt";
                                    }
                                    else
                                    {
                                        msg = "menu.GuildFullTxt";
                                    }
                                }
                                else
                                {
                                    msg = "menu.GuildFullTxt";
                                }
                                break;
                            case "gamePortalExceptions.RequirementNotMetError":
                                msg = "menu.GuildMedalTxt";
                                showInError = ErrorDisplayType.RED_ERROR_LINE;
                                break;
                            case "gamePortalExceptions.ProfileNotInClanError":
                            // Both exceptions clear the local guild, but only a kick raises the
                            // KickedOut action to OnClanAction listeners.
                            case "gamePortalExceptions.KickedFromClanError":
                                if (OnClanAction != null)
                                {
                                    if (json["exceptionLocId"].ToString() == "gamePortalExceptions.KickedFromClanError")
                                    {
                                        OnClanAction(this, new ClanActionArgs(MyGuild, ClanActionArgs.ClanActionType.KickedOut, "", ""));
                                    }
                                }
                                // Leaves the guild chat room while MyGuild still holds the id that
                                // names it, 'Siege.Guild.' followed by that id.
                                if (MyGuild != null)
                                    Scene.Social.LeaveChatRoom("Siege.Guild." + MyGuild.Id);

                                // Local guild, Id, Name and rings are cleared without a
                                // GUILD_DATA_CHANGE event.
                                MyGuild = null;

                                Id = "";
                                Name = "";
                                
                                ResetRings();

                                msg = "menu.GuildBannedMessage";
                                break;
                            // Clears the same local state as a kick, but neither leaves the chat
                            // room nor notifies OnClanAction. It is the only exception case here
                            // that dispatches GUILD_DATA_CHANGE.
                            case "gamePortalExceptions.MyClanDeletedError":
                                MyGuild = null;

                                Id = "";
                                Name = "";
                                
                                ResetRings();

                                hud.DispatchEvent("GUILD_DATA_CHANGE", null);
                                msg = "menu.GuildUnavailable";
                                break;
                            case "gamePortalExceptions.ClanDoesNotExistError":
                                msg = "menu.GuildSearchNoFindText";
                                break;
                            case "gamePortalExceptions.MaximumSentRequestError":
                                msg = "menu.GuildPending";
                                break;
                            case "gamePortalExceptions.TroopsDonationNoRequest":
                                // One exception, two wordings: GSDonateTroops gets the
                                // donation-full message, any other request the battle-camp-full
                                // message.
                                if (requestValue == "GSDonateTroops")
                                {
                                    msg = "menu.GuildTroopDonateFullMsg";
                                }
                                else
                                {
                                    msg = "menu.GuildBattleCampFullTxt";
                                }
                                break;
                            case "gamePortalExceptions.PlayerNotFoundError":
                                msg = "menu.GuildTroopDonateFullMsg";
                                break;
                            // The only case in this method that asks for the two-button confirm
                            // popup.
                            case "gamePortalExceptions.MyClanProfileVersionError":
                                msg = "menu.WarShipOldVersion";
                                showInError = ErrorDisplayType.TWO_BUTTONS_POPUP;
                                break;
                            case "gamePortalExceptions.ClanProfileVersionError":
                                msg = "menu.WarShipOldVersionNonMember";
                                break;
                            case "gamePortalExceptions.RaidAlreadyCreatedError":
                                msg = "menu.RaidAlreadyCreatedError";
                                showInError = ErrorDisplayType.RED_ERROR_LINE;
                                break;
                            case "gamePortalExceptions.NotEnoughMapPiecesError":
                                {
                                    // Reports the missing Map item through Scene.CRM before the
                                    // red-line message is shown.
                                    Scene.CRM.ItemNotEnough("Map");
                                    msg = "menu.NotEnoughMapPiecesError";
                                    showInError = ErrorDisplayType.RED_ERROR_LINE;
                                }
                                break;
                            case "menu.GuildStartRaidCooldownException":
                                {
                                    // Without exceptionValue the unformatted id
                                    // menu.CrystalRaid_WaitTimeLong is resolved and shown as it
                                    // is.
                                    msg = "menu.CrystalRaid_WaitTimeLong";
                                    if (json.Has("exceptionValue"))
                                    {
                                        // Quotes are stripped and the value is split on ';' into
                                        // two timestamps, read in order as the current time and
                                        // the next allowed attack time.
                                        string crlCooldowntTimes = json["exceptionValue"].ToString().Replace("'", "");
                                        string[] attackCooldowntTime = crlCooldowntTimes.Split(new char[] { ';' });

                                        // The T and Z in the pattern match as literal characters,
                                        // and a stamp in any other layout throws FormatException.
                                        // Both stamps get the same ToUniversalTime conversion, so
                                        // their difference does not depend on the machine's time
                                        // zone, except across a daylight-saving change.
                                        DateTime currentTime = DateTime.ParseExact(attackCooldowntTime[0],
                                            "yyyy-MM-ddTHH:mm:ssZ",
                                            CultureInfo.InvariantCulture).ToUniversalTime();

                                        DateTime raidNextAttackTime = DateTime.ParseExact(attackCooldowntTime[1],
                                            "yyyy-MM-ddTHH:mm:ssZ",
                                            CultureInfo.InvariantCulture).ToUniversalTime();

                                        // Yields the second timestamp minus the first, so it is
                                        // positive only when the second value in exceptionValue is
                                        // the later one. Example:
                                        // "'2020-01-01T10:00:00Z;2020-01-01T10:05:00Z'" gives 300
                                        // seconds. A value without a ';' throws
                                        // IndexOutOfRangeException on attackCooldowntTime[1].
                                        Time timeleft = Time.FromSeconds((float)(raidNextAttackTime - currentTime).TotalSeconds);
                                        // The remaining time, formatted by
                                        // DateTimeUtil.FormatTime, is inserted into the localized
                                        // wait message.
                                        msg = LocalizationManager.FormatString(msg, DateTimeUtil.FormatTime(timeleft, true));
                                    }
                                    showInError = ErrorDisplayType.RED_ERROR_LINE;
                                }
                                break;
                            default:
                                break;
                        }
                    }

                    // Each display type maps to one HUD event: ERROR_POPUP adds the guild error
                    // title, and TWO_BUTTONS_POPUP adds OK and CANCEL labels. Every message is
                    // resolved through LocalizationManager just before dispatch.
                    switch (showInError)
                    {
                        case ErrorDisplayType.ERROR_POPUP:
                            hud.DispatchEvent("ON_ERROR", new
                            {
                                msg = LocalizationManager.ResolveStringId(msg),
                                title = LocalizationManager.ResolveStringId("menu.GuildErrorTitle")
                            });
                            break;
                        case ErrorDisplayType.RED_ERROR_LINE:
                            hud.DispatchEvent("SHOW_ERROR_MESSAGE", new
                            {
                                msg = LocalizationManager.ResolveStringId(msg)
                            });
                            break;
                        case ErrorDisplayType.TWO_BUTTONS_POPUP:
                            hud.DispatchEvent("SHOW_CONFIRM", new
                            {
                                msg = LocalizationManager.ResolveStringId(msg),
                                confirm = LocalizationManager.ResolveStringId("menu.GenericLabelOK"),
                                cancel = LocalizationManager.ResolveStringId("menu.GenericLabelCANCEL")
                            });
                            break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Pushes the whole guild view to the HUD as GUILD_REFRESHED, and does nothing unless both
        /// hud and MyGuild are set. Members are sent highest RingsCount first. The player's own
        /// rank and edit right come from matching the player's credential against the member list.
        /// </summary>
        private void ClanRefreshed()
        {
            if (hud != null && MyGuild != null)
            {
                List<object> friends = new List<object>();
                // Sorting a copy leaves MyGuild.Members in its own order. The comparison puts y
                // before x, so ring counts 5, 12 and 8 come out as 12, 8, 5.
                List<ClanMember> sorted = new List<ClanMember>(MyGuild.Members);
                sorted.Sort((x, y) => y.RingsCount.CompareTo(x.RingsCount));

                for (int i = 0; i < MyGuild.Members.Count; i++)
                {
                    // The bound taken from MyGuild.Members.Count equals the copy's length, so
                    // every sorted member is sent once.
                    friends.Add(MemberToFlash(sorted[i], true));
                }


                string playerCredential = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
                // Only a credential starting with 'fed_id:' keeps its suffix, so 'fed_id:abc'
                // becomes 'abc'. Any other credential becomes empty, matches no member with a
                // non-empty AccountId, and leaves the player as Not_Member without edit rights.
                playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "";
                ClanMember my = MyGuild.Members.FirstOrDefault(mem => mem.AccountId == playerCredential);
                bool bCanEdit = false;
                GuildMemberRank RankMine = GuildMemberRank.Not_Member;
                if (my != null)
                {
                    bCanEdit = my.CanEdit();
                    RankMine = my.Rank;
                }

                List<object> members = new List<object>();

                // A null PendingRequests list still sends the event, with an empty pending list.
                // Each requester's donation count is turned into a donator level by
                // ComputeDonatorLevel before it is sent.
                if (MyGuild.PendingRequests != null)
                {
                    for (int i = 0; i < MyGuild.PendingRequests.Count; i++)
                    {
                        members.Add(new
                        {
                            id = MyGuild.PendingRequests[i].Id,
                            accountId = MyGuild.PendingRequests[i].RequesterCredential,
                            accountName = MyGuild.PendingRequests[i].RequesterName,
                            accountLvl = MyGuild.PendingRequests[i].RequesterLevel,
                            numMedals = MyGuild.PendingRequests[i].RequesterNumMedals,
                            numDonations = ComputeDonatorLevel(MyGuild.PendingRequests[i].RequesterNumDonations)
                        });
                    }
                }

                hud.DispatchEvent("GUILD_REFRESHED", new
                {
                    guildId = MyGuild.Id,
                    guildName = MyGuild.Name,
                    guildDesc = MyGuild.Description,
                    emblem = new
                    {
                        color = MyGuild.Emblem.Color,
                        pattern = MyGuild.Emblem.Pattern,
                        icon = MyGuild.Emblem.Icon
                    },
                    guildMembership = MyGuild.Membership.ToInt(),
                    guildMedalReq = MyGuild.MedalRequirement,
                    guildMembersCount = MyGuild.MemberCount,
                    guildMembersLimit = MyGuild.MemberLimit,
                    guildScore = MyGuild.Score,
                    myRank = RankMine.ToInt(),
                    myRankName = RankMine.ToString(),
                    friends = friends,
                    bCanEdit = bCanEdit,
                    pending = members,
                    donateTroopsPerk = HasPerk(GuildPerk.PerkDonateTroops)
                });
            }
        }

        /// <summary>
        /// Handles a finished portal request only when its name equals requestName; other requests
        /// pass through untouched. It unsubscribes GamePortal_RequestCompleted_Delegate first, so
        /// the handler is detached on both failure and success. A non-zero ResponseCode sends the
        /// response header to HandleClanException and stops. On success, response.data updates
        /// MyGuild, goes to tracking, and is forwarded through UpdateMemberInfosCompleted before
        /// the local Rank is refreshed.
        /// </summary>
        private void MemberInfosRequestDone(string requestName, GamePortalRequest request, string targetAccountId = "")
        {
            if (request.Request == requestName)
            {
                Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted_Delegate;

                if (request.ResponseCode != 0)
                {
                    HandleClanException(request.ResponseJson["header"].ToString());
                    return;
                }

                string memberInfosJson = request.ResponseJson["response"]["data"].ToString();

                MyGuild.UpdateMemberInfos(memberInfosJson);

                GameServerTrackingComponent scene_analytics = Scene.GetGlobalComponent<GameServerTrackingComponent>();
                // Tracking is optional; a scene without GameServerTrackingComponent skips only
                // this report.
                if (scene_analytics != null)
                {
                    scene_analytics.OnClanAction(new ClanActionArgs(MyGuild, ClanActionArgs.ClanActionType.NoneSpecified, requestName, targetAccountId));
                }

                UpdateMemberInfosCompleted(memberInfosJson, requestName, targetAccountId);

                // Same credential match as in ClanRefreshed; when the player is not in the member
                // list, Rank keeps its previous value.
                string playerCredential = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
                playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "";
                ClanMember my = MyGuild.Members.FirstOrDefault(member => member.AccountId == playerCredential);
                if (my != null)
                {
                    this.Rank = my.Rank.ToInt();
                }
            }
        }

		/// <summary>
		/// After the this.RPC gate, a non-server scene updates MyGuild from the JSON, refreshes
		/// Rank from the player's own entry, and redraws the HUD through ClanRefreshed. On the
		/// server nothing is applied here and the call returns true.
		/// </summary>
		[RPC]
		public bool UpdateMemberInfosCompleted(string memberInfosStr, string requestName = "", string targetAccountId = "")
		{
			if (!this.RPC("UpdateMemberInfosCompleted", new object[] { memberInfosStr, requestName, targetAccountId }))
			{
				return false;
			}

			if (!Scene.IsServer())
			{
				MyGuild.UpdateMemberInfos(memberInfosStr);

				string playerCredential = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
				playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "";
				ClanMember my = MyGuild.Members.FirstOrDefault(member => member.AccountId == playerCredential);
				if (my != null)
				{
					this.Rank = my.Rank.ToInt();
				}

                ClanRefreshed();
			}

			return true;
		}


		/// <summary>
		/// Processes a JSON array of clan messages on non-server scenes, after the this.RPC gate.
		/// Only entries whose _customType is clanRequest or clanKick do anything; other entries are
		/// skipped, and entries are handled in array order.
		/// </summary>
		[RPC]
		public bool GetClanMsgs(string clanMsgsJson)
		{
			if (!this.RPC("GetClanMsgs", new object[] { clanMsgsJson }))
			{
				return false;
			}

			if (!Scene.IsServer())
			{
				JsonValue json = JsonValue.FromJSONString(clanMsgsJson);

				foreach (JsonValue obj in json)
				{
					if (obj.Has("_customType"))
					{
						switch (obj["_customType"].ToString())
						{
							case "clanRequest":
								// Any body text other than exactly 'accepted' is handled as a
								// denial.
								bool accepted = obj["body"].ToString() == "accepted";

								if (accepted)
								{
									// Missing fields fall back to an empty id and name, and to 1
									// for each emblem part.
									Id = obj.SafeGetValue("clanId", "");
									Name = obj.SafeGetValue("clanName", "");
									Emblem = new ClanEmblem(obj.SafeGetValue("emblemColor", 1),
										obj.SafeGetValue("emblemPattern", 1),
										obj.SafeGetValue("emblemIcon", 1));
									if (hud != null)
                                    {
                                        hud.DispatchEvent("SHOW_GUILD_INFO_POPUP", new
                                        {
                                            title = LocalizationManager.ResolveStringId("menu.GuildJoinedTitle"),
                                            msg = LocalizationManager.ResolveStringId("menu.GuildJoinedShortTxt"),
                                            fullMsg = LocalizationManager.FormatString("menu.GuildJoinedTxt", new object[] { LocalizationManager.SelectFont(this.Name) }),
											clanName = this.Name,
											emblem = new
											{
												color = this.Emblem.Color,
												pattern = this.Emblem.Pattern,
												icon = this.Emblem.Icon
											},
											bIsKick = false,
                                        });
                                        hud.DispatchEvent("GUILD_DATA_CHANGE", null);
                                    }
								}
								else
								{
									if (hud != null)
									{
										string deniedClanName = obj.SafeGetValue("clanName", "");
										string msg = LocalizationManager.FormatString("menu.YouAreDeniedTxt", new object[] { deniedClanName });

										string title = LocalizationManager.ResolveStringId("menu.YouAreDeniedTitle");

										hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new
										{
											lbl_left = "",
											msg = msg,
											title = title,
											confirm = LocalizationManager.ResolveStringId("menu.GenericLabelOK")
										});

										// In the denial path the profile is saved only when a hud
										// exists, while the kick path below always saves.
										Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(disconnected: false);
									}
								}
								break;
							case "clanKick":
								// The chat room is left first, while MyGuild still holds the id
								// that names it.
								if (MyGuild != null)
									Scene.Social.LeaveChatRoom("Siege.Guild." + MyGuild.Id);

								Id = "";
								Name = "";
								Emblem = new ClanEmblem();
								ClanRaidManager.StopRaid(true);
								// Rank is reset to the Member value, not Not_Member.
								Rank = GuildMemberRank.Member.ToInt();
								
								ResetRings();

								Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(disconnected: false);

                                if (hud != null)
                                {
                                    string playerName = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().PlayerName;

                                    string msg = LocalizationManager.FormatString("menu.YouAreExiledTxt", new object[] { playerName });

                                    hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new
                                    {
										msg = msg,
										title = LocalizationManager.ResolveStringId("menu.YouAreExiledTitle"),
                                        confirm = LocalizationManager.ResolveStringId("menu.GenericLabelOK")
                                    });

                                    hud.DispatchEvent("GUILD_DATA_CHANGE", null);
                                }
								break;
						}
					}
				}
			}

			return true;
		}

        // Backing fields of RaidActivityFeed and raidActivity.
        private List<RaidActivity> raidActivityFeed;
        private RaidActivity currentRaidActivity;

        /// <summary>
        /// Readable from outside, but the list can be replaced only from within ClanComponent.
        /// </summary>
        [Browsable(false)]
        public List<RaidActivity> RaidActivityFeed
        {
            get { return raidActivityFeed; }
            private set { raidActivityFeed = value; }
        }

        [Browsable(false)]
        public RaidActivity raidActivity
        {
            get { return currentRaidActivity; }
            set { currentRaidActivity = value; }
        }

        /// <summary>
        /// GetValueOrDefault yields 0 for a difficulty with no entry, so a difficulty with no
        /// recorded completions reads as 0.
        /// </summary>
        public int NumberOfEasyRaidsCompleted
        {
            get
            {
                return NumberOfCompletedRaids.GetValueOrDefault(ForgottenCityEvent.DifficultyEnum.EASY);
            }
        }

        public int NumberOfNormalRaidsCompleted
        {
            get
            {
                return NumberOfCompletedRaids.GetValueOrDefault(ForgottenCityEvent.DifficultyEnum.NORMAL);
            }
        }

        public int NumberOfHardRaidsCompleted
        {
            get
            {
                return NumberOfCompletedRaids.GetValueOrDefault(ForgottenCityEvent.DifficultyEnum.HARD);
            }
        }

        public int NumberOfLegendaryRaidsCompleted
        {
            get
            {
                return NumberOfCompletedRaids.GetValueOrDefault(ForgottenCityEvent.DifficultyEnum.LEGENDARY);
            }
        }

        /// <summary>
        /// Sums every entry, so any difficulty key is counted, not only the four above; EASY 2 and
        /// HARD 3 give 5, and an empty map gives 0.
        /// </summary>
        public int NumberOfRaidsCompleted
        {
            get
            {
                return NumberOfCompletedRaids.Sum(x => x.Value);
            }
        }
    }
}
