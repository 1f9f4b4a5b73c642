/*
 * Turns clan activity into server-side analytics events. Both handlers return early unless the
 * scene is the server and the local player has both a clan component and a profile component. The
 * profile's Credential is used both as the event's user key and in the payload's ID fields.
 * OnClanAction works in two steps: it first reduces the action type or request name to an internal
 * label, then a switch sends one or two TrackServerEvent calls built from args.MyClan. The
 * component keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using System.Globalization;


namespace Game
{
    [Component("Game Specific/Meta/Game Server Tracking", false)]
    [KeepInHeadlessMode(true)]
    class GameServerTrackingComponent : Component
    {
        
		/// <summary>
		/// Sends a GS_GROUP_ACTIVITY event for the local player's clan. The payload holds only the
		/// player credential, the clan id and a fixed activity code, because args is never read.
		/// </summary>
		public void OnClanEarnedRings(ClanComponent.ClanEarnedItemsArgs args) 
		{
			// Client instances return here, so only the server sends these events.
			if (!Scene.IsServer())
				return;

			ClanComponent clan = Scene.GetPlayer().GetComponent<ClanComponent>();
			PlayerProfileComponent currentPlayer = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();

			if (clan == null || currentPlayer == null)
				return;

			// The Alignment field is filled with the credential itself, the same value passed as
			// the event's user key.
			string playerAlignment = currentPlayer.Credential;

			BITrackingManager.TrackServerEvent("GS_GROUP_ACTIVITY", currentPlayer.Credential, new { Alignment = playerAlignment, GuildID = clan.Id, ActivityCode = "rings_earned" });
		}

        /// <summary>
        /// The if chain below picks an internal label, and the switch turns that label into the
        /// tracking call and its payload.
        /// </summary>
        public void OnClanAction(ClanComponent.ClanActionArgs args) 
        {
			if (!Scene.IsServer())
				return;

			ClanComponent clan = Scene.GetPlayer().GetComponent<ClanComponent>();
			PlayerProfileComponent currentPlayer = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();

			// If no branch matches, this stays empty, the switch matches no case and nothing is
			// sent.
			string eventType = "";

			if (clan == null || currentPlayer == null) return;

			string playerAlignment = currentPlayer.Credential;

			if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.Create)
			{
				eventType = "CREATE_GUILD";
			}
			else if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.Join)
			{
				eventType = "JOIN_GUILD";
			}
			else if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.Leave)
			{
				eventType = "LEAVE_GUILD";
				// A leave that leaves one member, or none if the leaver was already removed, is
				// reported as a deletion instead. For example, MemberCount 1 gives DISBAND_GUILD.
				if (args.MyClan != null && (args.MyClan.MemberCount == 1 || args.MyClan.MemberCount == 0))
				{
					eventType = "DISBAND_GUILD";
				}
			}
			else if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.Edit)
			{
				eventType = "CHANGE_GUILD_SETTINGS";
			}
			else if (args.RequestName == "GSKickMember")
			{
				eventType = "KICK_OUT_OF_GUILD";
			}
			else if (args.RequestName == "GSChangeMemberRank" || args.RequestName == "GSPromoteToLeader")
			{
				eventType = "MEMBER_UPDATE";
			}

			switch (eventType)
			{
				case "CREATE_GUILD":
					// Each payload puts "" for ids and names and 0 for counts when MyClan is null.
					BITrackingManager.TrackServerEvent("GS_CREATE_GROUP_CLAN", currentPlayer.Credential, new
						{
							cloudType = "clan",
							FBID = playerAlignment,
							GuildID = (args.MyClan == null ? "" : args.MyClan.Id),
							GuildName = (args.MyClan == null ? "" : (args.MyClan.Name)),
							MemberCount = (args.MyClan == null ? 0 : (args.MyClan.MemberCount)),
							MemberLimit = (args.MyClan == null ? 0 : (args.MyClan.MemberLimit))
						});
					break;

				case "JOIN_GUILD":
					BITrackingManager.TrackServerEvent("GS_JOIN_GROUP_ADD_MEMBER", currentPlayer.Credential, new
						{
							FBID = playerAlignment,
							GuildID = (args.MyClan == null ? "" : (args.MyClan.Id)),
						});

					// For example, with a limit of 30 and a count of 30 after the join, a second
					// event is sent after the join event.
					int memberCount = (args.MyClan == null ? 0 : (args.MyClan.MemberCount));
					int memberLimit = (args.MyClan == null ? 0 : (args.MyClan.MemberLimit));

					// The limit event fires only when the count equals a nonzero limit, which
					// excludes every join where MyClan is null.
					if (memberLimit == memberCount && memberLimit != 0)
					{
						BITrackingManager.TrackServerEvent("GS_MEMBERSHIP_LIMIT_REACHED", currentPlayer.Credential, new
						{
							cloudType = "clans",
							FBID = playerAlignment,
							GuildID = (args.MyClan == null ? "" : (args.MyClan.Id)),
							GuildName = (args.MyClan == null ? "" : (args.MyClan.Name)),
						});
					}
					break;

				case "LEAVE_GUILD":
					BITrackingManager.TrackServerEvent("GS_LEAVE_GROUP", currentPlayer.Credential, new
					{
						FBID = playerAlignment,
						GuildID = (args.MyClan == null ? "" : (args.MyClan.Id)),
						MemberCount = (args.MyClan == null ? 0 : (args.MyClan.MemberCount)),
						MemberLimit = (args.MyClan == null ? 0 : (args.MyClan.MemberLimit))
					});
					break;

				case "DISBAND_GUILD":
					BITrackingManager.TrackServerEvent("GS_DELETE_GROUP", currentPlayer.Credential, new
					{
						FBID = playerAlignment,
						GuildID = (args.MyClan == null ? "" : (args.MyClan.Id))
					});
					break;

				case "KICK_OUT_OF_GUILD":
					// The kicked member is identified by their target account id with the prefix
					// fed_id:.
					BITrackingManager.TrackServerEvent("GS_KICK_OUT_MEMBER", currentPlayer.Credential, new
					{
						FBID = playerAlignment,
						GuildID = (args.MyClan == null ? "" : (args.MyClan.Id)),
						MemberCount = (args.MyClan == null ? 0 : (args.MyClan.MemberCount)),
						MemberLimit = (args.MyClan == null ? 0 : (args.MyClan.MemberLimit)),
						MemeberFBID = ("fed_id:" + args.TargetAccountId),
					});
					break;

				case "MEMBER_UPDATE":
					// The rank is looked up in the local player's clan component, not in
					// args.MyClan. It stays empty when the list is null or has no member with the
					// target account id.
					List<ClanMember> members = clan.GetMemberList();
					ClanMember targetedMember = null;
					string targetMemberRank = "";

					if (members != null)
					{
						targetedMember = members.FirstOrDefault(x => x.AccountId == args.TargetAccountId);

						if (targetedMember != null)
						{
							targetMemberRank = targetedMember.Rank.ToString();
						}
					}

					BITrackingManager.TrackServerEvent("GS_MEMBER_UPDATE", currentPlayer.Credential, new
					{
						FBUserID = playerAlignment,
						GuildID = (args.MyClan == null ? "" : (args.MyClan.Id)),
						FBID = ("fed_id:" + args.TargetAccountId),
						Rank = targetMemberRank
					});
					break;

				case "CHANGE_GUILD_SETTINGS": // description, membership, min medals count, icon

					// Holds the names of changed fields as space-separated words with a trailing
					// space. For example, a changed description and emblem give "Description
					// Emblem ". If either snapshot is null it stays empty, and the event is still
					// sent.
					string modifiedFields = "";

					if (args.ClanBeforeEdit != null && args.MyClan != null)
						{

						if (args.ClanBeforeEdit.Description != args.MyClan.Description)
						{
							// A plain assignment is enough because this is the first field
							// checked.
							modifiedFields = "Description ";
						}

						if (args.ClanBeforeEdit.Membership != args.MyClan.Membership)
						{
							modifiedFields += "Membership ";
						}

						// The old requirement is turned into text and parsed back with the
						// invariant culture, then compared with the new value.
						if (Convert.ToInt32(args.ClanBeforeEdit.MedalRequirement.ToString(), CultureInfo.InvariantCulture) != args.MyClan.MedalRequirement)
						{
							modifiedFields += "MinimumMedalCount ";
						}

						// A difference in color, pattern or icon adds a single Emblem entry.
						if ((args.ClanBeforeEdit.Emblem.Color != args.MyClan.Emblem.Color) || 
							(args.ClanBeforeEdit.Emblem.Pattern != args.MyClan.Emblem.Pattern) || 
							(args.ClanBeforeEdit.Emblem.Icon != args.MyClan.Emblem.Icon))
						{
							modifiedFields += "Emblem ";
						}
					}

					BITrackingManager.TrackServerEvent("GS_UPDATE_GROUP_CONFIGURATION", currentPlayer.Credential, new
					{
						ModifiedFields = modifiedFields,
						FBUserID = playerAlignment,
						GuildID = (args.MyClan == null ? "" : (args.MyClan.Id))
					});
					break;
			}
        }
    }
}
