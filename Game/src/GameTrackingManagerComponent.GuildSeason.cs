namespace Game
{
	/// <summary>
	/// Component that centralizes all tracking calls for specific Gameplay actions in the game
	/// </summary>
	partial class GameTrackingManagerComponent : Ixtarex.Engine.Component
	{
		/// <summary>
		/// Guild Season
		/// </summary>
		/// <param name="guildSeason">Guild season</param>
		/// <param name="isStarted">True if season has started, false if season has ended</param>
		void GuildSeason(GuildSeason guildSeason, bool isStarted)
		{
			// A null season still sends a GUILD_SEASON event, with id 0 and empty code and name,
			// so the start or end status is never lost.
			if (guildSeason != null)
				Ixtarex.Engine.BITrackingManager.TrackEvent("GUILD_SEASON", 
					new {
						SEASON_ID = guildSeason.SeasonNumber,
						SEASON_CODE = guildSeason.Id,
						SEASON_NAME = guildSeason.RawSeasonName,
						SEASON_STATUS = isStarted ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_SEASON_STATUS", "SEASON_STARTED") : Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_SEASON_STATUS", "SEASON_ENDED")
					});
			else
				Ixtarex.Engine.BITrackingManager.TrackEvent("GUILD_SEASON", 
					new {
						SEASON_ID = 0,
						SEASON_CODE = "",
						SEASON_NAME = "",
						SEASON_STATUS = isStarted ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_SEASON_STATUS", "SEASON_STARTED") : Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_SEASON_STATUS", "SEASON_ENDED")
					});
		}
	}
}
