/*
 * Turns clan events into GUILD_STATUS events and records the guild-creation currency spend once.
 * Flags on globalTracking suppress repeats: creation is reported once until a disband or kick
 * clears it, a kick once until a create or join clears it, and the per-session refresh once. The
 * creation-spend flag is cleared on those same disband and kick paths, so the next guild's
 * creation spend is reported again. Clan data from a refresh that does not match the player's clan
 * is kept in localMyClan for a later join.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	partial class GameTrackingManagerComponent
	{
		void clanComponent_OnClanAction(object sender, ClanComponent.ClanActionArgs args)
		{
			ClanComponent clanComponent = GetComponent<ClanComponent>();

			if (clanComponent == null || globalTracking == null)
				return;

			string actionName = "";

			if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.Create)
			{
				if (globalTracking.GuildCreatedReceived)
					return;
				actionName = "CREATE_GUILD";
				globalTracking.KickedOutFromGuildReceived = false;
				globalTracking.GuildCreatedReceived = true;
			}
			else if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.Join)
			{
				// A join without clan data borrows the clan held from an unmatched refresh, only
				// once, and is skipped entirely when none is held.
				if (args.MyClan == null)
				{
					if(localMyClan != null)
					{
						args.MyClan = localMyClan;
						localMyClan = null;
					}
					else
						return;
				}
				actionName = "JOIN_GUILD";
				globalTracking.KickedOutFromGuildReceived = false;
			}
			else if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.Leave)
			{
				actionName = "LEAVE_GUILD";
				// A leave by the last member (count 1, or 0) is reported as a disband and resets
				// both creation flags.
				if (args.MyClan != null && (args.MyClan.MemberCount == 1 || args.MyClan.MemberCount == 0))
				{
					actionName = "DISBAND_GUILD";
					globalTracking.GuildCreatedReceived = false;
					globalTracking.GuildCreatedCurrencySpentReceived = false;
				}
			}
			else if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.Edit)
			{
				actionName = "CHANGE_GUILD_SETTINGS";
			}
			else if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.RefreshPerSession)
			{
				if (globalTracking.FirstClanInfoReadyReceived)
					return;
				
				// Only clan data whose id matches the player's clan is reported; anything else is
				// stored for a later join and nothing is sent.
				if (args.MyClan != null && args.MyClan.Id == clanComponent.Id)
				{
					actionName = "REFRESH_PER_SESSION";
					globalTracking.FirstClanInfoReadyReceived = true;
				}
				else
				{
					if (args.MyClan != null)
						localMyClan = args.MyClan;
					else
						localMyClan = null;
					return;
				}
				actionName = "REFRESH_PER_SESSION";
				globalTracking.FirstClanInfoReadyReceived = true;
			}
			else if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.DisbandGuild)
			{
				actionName = "DISBAND_GUILD";
				globalTracking.GuildCreatedReceived = false;
				globalTracking.GuildCreatedCurrencySpentReceived = false;
			}
			else if (args.ActionType == ClanComponent.ClanActionArgs.ClanActionType.KickedOut)
			{
				if(globalTracking.KickedOutFromGuildReceived)
					return;
				
				actionName = "KICKED_OUT_OF_GUILD";
				globalTracking.KickedOutFromGuildReceived = true;
				globalTracking.GuildCreatedReceived = false;
				globalTracking.GuildCreatedCurrencySpentReceived = false;
			}
			// Any other action type still reaches here with an empty action name. Without clan
			// data the name and code are empty and the counts 0; guilds that are not
			// owner_approved, and missing clan data, are typed ANYONE_CAN_JOIN.
			BITrackingManager.TrackEvent(
				"GUILD_STATUS",
				new
				{
					GUILD_ACTION = BITrackingManager.GetTrackingId("TRACKING_GUILD_ACTION", actionName),
					GUILD_NAME = args.MyClan != null ? args.MyClan.Name : "",
					GUILD_CODE = args.MyClan != null ? args.MyClan.Id : "",
					TROOPS_COUNT = args.MyClan != null ? args.MyClan.MemberCount : 0,
					GUILD_TYPE = args.MyClan != null && args.MyClan.Membership == GuildMembership.owner_approved ? BITrackingManager.GetTrackingId("TRACKING_GUILD_TYPE", "INVITE_ONLY") : BITrackingManager.GetTrackingId("TRACKING_GUILD_TYPE", "ANYONE_CAN_JOIN"),
					GUILD_LEADERBOARD = args.MyClan != null ? args.MyClan.LeaderboardPosition : 0,
					GUILD_POINTS = args.MyClan != null ? args.MyClan.Score : 0
				});
		}

		void clanComponent_OnClanCurrencySpent(object sender, ClanComponent.ClanCurrencySpentArgs args)
		{
			if (globalTracking != null && globalTracking.GuildCreatedCurrencySpentReceived)
				return;
			
			List<Tuple<string, int>> paid = new List<Tuple<string, int>>();
			// The currency name is the resource index plus one, e.g. index 0 gives
			// "SOFT_CURRENCY_1". Without globalTracking the spend is reported every time.
			paid.Add(new Tuple<string, int>("SOFT_CURRENCY_" + ((args.ResourceType.ToInt()) + 1).ToString(), args.Paid));
			CurrencySpent("GUILD", paid, "NEW_GUILD", 1, args.Cost, 0, 0, 0, args.GemsPaid);
			if (globalTracking != null)
			{
				globalTracking.GuildCreatedCurrencySpentReceived = true;
			}
		}
	}
}
