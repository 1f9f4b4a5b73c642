/*
 * Reads a guild season event from JSON. It keeps the season titles, the player's current ranks and
 * a list of reward tiers, where each tier covers a range of leaderboard positions. Initialize
 * first runs the base event setup, then fills the season fields and builds one Tier per
 * "milestones" entry. Each Tier in turn builds its own Reward list from its "award" entries. The
 * season reports itself as not playable.
 */
namespace Game
{
    using System.Collections.Generic;
    using Ixtarex.Engine;

    public class GuildSeason : TimeLimitedEvent
    {
        /// <summary>
        /// A band of leaderboard positions, from MinPosition to MaxPosition as read from "from" and
        /// "to", paired with the rewards listed for that band.
        /// </summary>
        public class Tier
        {
            public int MinPosition { get; set; }
            public int MaxPosition { get; set; }

            public List<Reward> Rewards { get; set; }

            public Tier()
            {

            }

            public Tier(JsonValue tier)
            {
                MinPosition = tier.SafeGetValue<int>("from", 0);
                MaxPosition = tier.SafeGetValue<int>("to", 0);
                Rewards = new List<Reward>();

                foreach (JsonValue jval in tier.GetValue("award"))
                {
                    // Award entries whose item is missing or empty are skipped, so Rewards can be
                    // shorter than the award array, or empty.
                    if (!string.IsNullOrEmpty(jval.SafeGetValue<string>("item", null)))
                    {
                        Rewards.Add(new Reward()
                        {
                            Item = jval.SafeGetValue<string>("item", null),
                            Quantity = jval.SafeGetValue<int>("quantity", 0)
                        });
                    }
                }
            }
        }

        public static readonly string TemplateType = "SEASON";

        public string NewSeasonTitle { get; set; }
        public string EndedSeasonTitle { get; set; }
        public string DescriptionSeasonEnded { get; set; }
        public string LeaderboardId { get; set; }
        public List<Tier> Tiers { get; private set; }
        public int CurrentRank { get; private set; }
        public int CurrentPVPRank { get; private set; }
        public string RawSeasonName { get; private set; }
        public int SeasonNumber { get; private set; }

        public override string GetTemplateType()
        {
            return TemplateType;
        }

        public override bool IsPlayable()
        {
            return false;
        }

        public override bool Initialize(JsonValue data, Scene scene)
        {
            bool ret = base.Initialize(data, scene);

            // Derived from the event id, so an id of "s3" gives "Leaderboard_s3".
            LeaderboardId = "Leaderboard_" + Id;

            NewSeasonTitle = data.SafeGetValue<string>("new_season", string.Empty);
            EndedSeasonTitle = data.SafeGetValue<string>("ended_season", string.Empty);
            DescriptionSeasonEnded = data.SafeGetValue<string>("description_ended", string.Empty);
            RawSeasonName = data.SafeGetValue<string>("raw_name", string.Empty);
            SeasonNumber = data.SafeGetValue<int>("season_number", 0);

            Tiers = new List<Tier>();
            foreach (JsonValue t in data.GetValue("milestones"))
            {
                Tiers.Add(new Tier(t));
            }

            CurrentRank = data.SafeGetValue<int>("currentRank", 0);
            CurrentPVPRank = data.SafeGetValue<int>("currentPVPRank",0);

            // The base result is returned unchanged, while the season fields are filled whether or
            // not the base setup succeeded.
            return ret;
        }
    }
}
