/*
 * Reports guild-raid tracking: raid attack spending, raid configuration downloads, and the daily
 * progress, milestone and join events for the raid as a time-limited event with game mode
 * TLE_GUILD_RAID. Each player-level field falls back to 0 when GetComponent finds no
 * PlayerProfileComponent.
 */
using System;
using Ixtarex.Engine;

namespace Game
{
	partial class GameTrackingManagerComponent
	{
		void clanComponent_OnRaidsCurrencySpent(object sender, ClanComponent.RaidsCurrencySpentArgs args)
		{
			// Raid spending is always recorded in SOFT_CURRENCY_10, with the paid amount also
			// passed as the price.
			var paid = new System.Collections.Generic.List<Tuple<string, int>>() { 
				new Tuple<string, int>("SOFT_CURRENCY_10", args.Paid),
			};

			CurrencySpent("GUILD", paid, "ATTACK", 1, args.Paid, 0, 0, 0, 0, gameMode: GameMode.GuildRaid);
		}
		
		void clanComponent_OnRaidChangesReceived(object sender, ForgottenCityEvent raidEvent)
		{
			// A null raid event sends nothing; otherwise the downloaded configuration is reported
			// as eligible.
			if (raidEvent != null)
			{
				BITrackingManager.TrackEvent("TIME_LIMITED_EVENTS_ACTIONS_SEM_LIB", new
				{
					TLE_ACTION = BITrackingManager.GetTrackingId("TRACKING_TLE_ACTIONS", "DOWNLOAD_TLE_CONFIGURATION"),
					EVENT_CODE = raidEvent.Id,
					EVENT_REVISION = raidEvent.Revision,
					EVENT_ELIGIBLE = BITrackingManager.GetTrackingId("TRACKING_TLE_EVENT_STATUS", "ELIGIBLE"),
				});
			}
		}
		
		public void TrackRaidProgress(string eventId, int eventRevision)
		{
            PlayerProfileComponent playerProfileComponent = GetComponent<PlayerProfileComponent>();
            // Takes an explicit event id and revision, so callers decide which raid's daily
            // progress is sent.
            BITrackingManager.TrackOncePerDayTLE(eventId, eventRevision, BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE_GUILD_RAID"),
				playerProfileComponent != null ? playerProfileComponent.KeepLevel : 0, playerProfileComponent != null ? playerProfileComponent.Level : 0);
		}
		
		void clanComponent_OnRaidReachedMilestone(object sender, ClanComponent.RaidManager.RaidMilestoneArgs arg)
		{
            PlayerProfileComponent playerProfileComponent = GetComponent<PlayerProfileComponent>();
            ForgottenCityEvent raidEvent = arg.Raid;
            // Milestone reports take id and revision from the raid carried in the arguments rather
            // than from parameters.
            BITrackingManager.TrackReachedTLE(raidEvent.Id, raidEvent.Revision, arg.Milestone, BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE_GUILD_RAID"),
				playerProfileComponent != null ? playerProfileComponent.KeepLevel : 0, playerProfileComponent != null ? playerProfileComponent.Level : 0);
		}
		
		void clanComponent_OnRaidJoined(object sender, ClanComponent.RaidManager.RaidJoinedArgs args)
		{
            // Only manual joins are reported here, so the forwarded AutomaticJoin is always false;
            // TrackRaidJoined lets callers report either kind.
            if (!args.AutomaticJoin)
			{
                PlayerProfileComponent playerProfileComponent = GetComponent<PlayerProfileComponent>();
                BITrackingManager.TrackJoinedTLE(args.Raid.Id, args.Raid.Revision, BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE_GUILD_RAID"),
					playerProfileComponent != null ? playerProfileComponent.KeepLevel : 0, playerProfileComponent != null ? playerProfileComponent.Level : 0, args.AutomaticJoin);
			}
		}
		
		public void TrackRaidJoined(string eventId, int eventRevision, bool automatic)
		{
            PlayerProfileComponent playerProfileComponent = GetComponent<PlayerProfileComponent>();
            BITrackingManager.TrackJoinedTLE(eventId, eventRevision, BITrackingManager.GetTrackingId("TRACKING_GAME_MODE", "TLE_GUILD_RAID"),
				playerProfileComponent != null ? playerProfileComponent.KeepLevel : 0, playerProfileComponent != null ? playerProfileComponent.Level : 0, automatic);
		}
	}
}
