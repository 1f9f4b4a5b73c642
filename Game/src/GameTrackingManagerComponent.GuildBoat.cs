/*
 * Reports guild-boat activity: troop donations, receipts and requests, earned rings, and completed
 * warship upgrades. Troop info for requests arrives through GuildBoat_OnGuildTroopInfo and is kept
 * in pendingGuildTroopInfo, so that handler must run before a RequestedTroop interaction for the
 * request to carry a troop type and amount. Receipts and ring earnings are throttled to one per
 * three seconds using timestamps on globalTracking. Interaction and rank enums are mapped to
 * tracking ids, with 0 for unmapped values.
 */
using System;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
namespace Game
{
	partial class GameTrackingManagerComponent
	{
		/// <summary>
		/// Holds the last troop info from GuildBoat_OnGuildTroopInfo; it is not cleared after use,
		/// so later requests reuse it until it is replaced.
		/// </summary>
		GuildBoatComponent.GuildTroopInfoArgs TroopInfosGuildBoat
		{
			set { pendingGuildTroopInfo = value; }
			get { return pendingGuildTroopInfo; }
		}
		void GuildBoat_OnGuildInteraction(object sender, GuildBoatComponent.GuildInteractionArgs args)
		{
			Game.ClanComponent clanComponent = GetComponent<Game.ClanComponent>();

			if (clanComponent == null || globalTracking == null)
				return;

			var members = clanComponent.GetMemberList();

			ClanMember clanMember = null;

			if (members != null)
			{
				PlayerProfileComponent playerProfileComponent = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
				string playerCredential = playerProfileComponent.Credential;
				// Member account ids are compared with the credential minus its "fed_id:" prefix;
				// a credential without that prefix becomes empty, so no member matches and ring
				// count and rank are sent as 0.
				playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "";
				clanMember = members.FirstOrDefault(x => x.AccountId == playerCredential);
			}

			TroopsTypeComponent.TroopInfos troopInfos = null; int quantity = 0;

			switch (args.InteractionType)
			{
				case GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.DonatedTroop:
				case GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.ReceivedTroop:
					troopInfos = args.TroopInfos;
					quantity = args.Amount;

					// Donations and receipts share one timestamp, so a receipt within 3 seconds of
					// the last donation or receipt is dropped. Example: donate at 0 s, receive at
					// 2 s; 2 < 3, so the receipt is not tracked.
					double secondsPassed = (DateTime.Now - globalTracking.TimeStampLastReceivedTroop).TotalSeconds;

					if (args.InteractionType == GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.ReceivedTroop && secondsPassed < 3)
						return;

					globalTracking.TimeStampLastReceivedTroop = DateTime.Now;

					break;

				case GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.RequestedTroop:
					// Requests take troop and amount from the stored info; without it they report
					// amount 0 and the item id for an empty name.
					if (TroopInfosGuildBoat != null)
					{
						troopInfos = TroopInfosGuildBoat.TroopInfos;
						quantity = TroopInfosGuildBoat.Amount;
					}
					break;
				default:
					break;
			}

			BITrackingManager.TrackEvent(
				"GUILD_INTERACTION",
                new
                {
					GUILD_CODE = clanComponent.Id != null ? clanComponent.Id : "",
					GUILD_INTERACTION_ACTION = GetGuildInteractionTrackingId(args.InteractionType),
					TROOP_RINGS_AMOUNT = quantity,
					TROOP_TYPE = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", troopInfos != null ? troopInfos.TrackingName : ""),
					TOTAL_RINGS = clanMember != null ? clanMember.RingsCount : 0,
					TROOP_RANK = clanMember != null ? GetGuildRankTrackingId(clanMember.Rank) : 0,
                    DONATOR_LEVEL = clanComponent.DonatorLevel
                });
		}

		void clanComponent_OnClanEarnedRings(object sender, ClanComponent.ClanEarnedItemsArgs args)
		{
			Game.ClanComponent clanComponent = GetComponent<Game.ClanComponent>();

			if (clanComponent == null || globalTracking == null)
				return;

			// Ring earnings use their own timestamp; one arriving less than 3 seconds after the
			// last tracked one is dropped, not added to it.
			double secondsPassed = (DateTime.Now - globalTracking.TimeStampLastEarnedGuildRings).TotalSeconds;

			if (secondsPassed < 3)
				return;

			globalTracking.TimeStampLastEarnedGuildRings = DateTime.Now;

			BITrackingManager.TrackEvent(
				"GUILD_INTERACTION",
				new
				{
                    GUILD_CODE = clanComponent.Id != null ? clanComponent.Id : "",
					GUILD_INTERACTION_ACTION = GetGuildInteractionTrackingId(GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.EarnedRings),
					TROOP_RINGS_AMOUNT = args.AmountEarned,
					TROOP_TYPE = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", "RING"),
					TOTAL_RINGS = clanComponent.Rings,
					TROOP_RANK = GetGuildRankTrackingId((Game.GuildMemberRank)clanComponent.Rank),
                    DONATOR_LEVEL = clanComponent.DonatorLevel
				});
		}
		
		void GuildBoat_OnGuildTroopInfo(object sender, GuildBoatComponent.GuildTroopInfoArgs args)
		{
			TroopInfosGuildBoat = args;
		}
		
		uint GetGuildInteractionTrackingId(GuildBoatComponent.GuildInteractionArgs.GuildInteractionType guildInteraction)
		{
			switch(guildInteraction)
			{
				case GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.DonatedTroop:
					return BITrackingManager.GetTrackingId("TRACKING_GUILD_INTERACTIONS", "DONATED_TROOP");
				case GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.EarnedRings:
					return BITrackingManager.GetTrackingId("TRACKING_GUILD_INTERACTIONS", "EARNED_RINGS");
				case GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.ReceivedTroop:
                    return BITrackingManager.GetTrackingId("TRACKING_GUILD_INTERACTIONS", "RECEIVED_TROOP");
				case GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.RequestedTroop:
					return BITrackingManager.GetTrackingId("TRACKING_GUILD_INTERACTIONS", "REQUESTED_TROOP");
				default:
					return 0;
			}
		}
		
		uint GetGuildRankTrackingId(Game.GuildMemberRank memberRank)
		{
			switch(memberRank)
			{
				case Game.GuildMemberRank.Member:
					return BITrackingManager.GetTrackingId("TRACKING_GUILD_RANK", "MEMBER");
				case Game.GuildMemberRank.Officer:
					return BITrackingManager.GetTrackingId("TRACKING_GUILD_RANK", "OFFICER");
				case Game.GuildMemberRank.Leader:
					return BITrackingManager.GetTrackingId("TRACKING_GUILD_RANK", "LEADER");
				default:
					return 0;
			}
		}
		
		void GuildBoat_OnGuildWarshipUpgradeConfirmed(object sender, EventArgs args)
		{
            // The sender must be the GuildBoatComponent: a null sender returns without tracking,
            // and any other type makes the cast throw.
            GuildBoatComponent guildBoat = (GuildBoatComponent)sender;
			if (guildBoat == null)
				return;
			
            Game.RuneComponent runeComponent = GetComponent<Game.RuneComponent>();
            Game.RuneComponent.Rune rune = runeComponent.GetRune(Game.RuneComponent.Type.ReduceBuildingUpgrade);
            TimerType timerType = TimerType.NORMAL;
            // An active boost on the ReduceBuildingUpgrade rune marks the timer as
            // PROMO_ACCELERATED.
            if (rune.IsBoost)
            {
                timerType = TimerType.PROMO_ACCELERATED;
			}

			int level = guildBoat.GetComponent<UpgradeComponent>().Level;
			int buildingIndex = guildBoat.GetComponent<BuildingComponent>().BuildingIndex;

			// A level of 1 is reported as placing a new building, any higher level as an upgrade,
			// together with the building index and level.
			TrackBuildPhaseInteraction(level == 1 ? BuildAction.PLACE_NEW_BUILDING : BuildAction.UPGRADE_BUILDING, ActionStatus.COMPLETED, timerType, 
				"GUILD_BOAT", "", buildingIndex, level);
		}
	}
}
