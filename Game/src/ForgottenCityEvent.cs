/*
 * Models a playable hub event with template type "FORTRESS". Initialization reads event-wide
 * display settings, then builds one Configuration per entry of "configurations", parsing that
 * entry's difficulty string into DifficultyEnum. Each Configuration reads crystals, cities, a
 * single cost, timing values and reward tiers keyed by completion percentage. Crystal extends City
 * with a cooldown and a regeneration flag, so both share the mission, opponent and bonus fields.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;

namespace Game
{
    public class ForgottenCityEvent : HubTimeLimitedEvent
    {
        public enum DifficultyEnum
        {
            EASY,
            NORMAL,
            HARD,
            LEGENDARY
        }

        /// <summary>
        /// The template type string differs from the class name; code matching on TemplateType must
        /// compare against "FORTRESS".
        /// </summary>
        public static readonly string TemplateType = "FORTRESS";

        public int GuildLeaderCooldown { get; private set; }

        public string Banner { get; private set; }

        public string PetIcon { get; private set; }

        public int IconPosition { get; private set; }

        public string EndingNotificationText { get; private set; }

        public override string GetTemplateType()
        {
            return TemplateType;
        }

        public override bool IsPlayable()
        {
            return true;
        }

        public List<Configuration> Configurations { get; private set; }

        public override bool Initialize(JsonValue data, Scene scene)
        {
            bool toReturn = base.Initialize(data, scene);

            this.GuildLeaderCooldown    = data.SafeGetValue<int>( "guild_cooldown", 0 );
            this.Banner                 = data.SafeGetValue<string>("event_banner", string.Empty);
            this.PetIcon                = data.SafeGetValue<string>("event_icon", string.Empty);
            this.IconPosition           = data.SafeGetValue<int>("icon_position", 0);
            this.EndingNotificationText = data.SafeGetValue<string>("ending_text", string.Empty);

            // The capacity of 32 only presizes the list; more configurations still fit.
            this.Configurations         = new List<Configuration>(32);
            foreach ( var configData in data.GetValue("configurations") )
            {
                // A configuration without a "difficulty" key defaults to "easy", which parses to
                // EASY because GetRaidDifficultyEnum ignores case.
                this.Configurations.Add(new Configuration(configData, GetRaidDifficultyEnum( configData.SafeGetValue<string>( "difficulty" , "easy" ) )));
            }

            return toReturn;
        }

        /// <summary>
        /// Matching ignores case, so "hard", "Hard" and "HARD" all give HARD; a string that names
        /// no member makes Enum.Parse throw ArgumentException.
        /// </summary>
        public static DifficultyEnum GetRaidDifficultyEnum( string difficulty )
        {
            return (DifficultyEnum) Enum.Parse( typeof(DifficultyEnum) , difficulty , true );
        }

        public class City
        {
            public string Mission { get; set; }
            public string OpponentName { get; set; }
            public float AttackBonusPercentage { get; set; }
            public float HealthBonusPercentage { get; set; }

            /// <summary>
            /// Leaves every property at its type default: null strings and zero bonuses, unlike the
            /// JSON constructor, where a missing bonus defaults to 1.
            /// </summary>
            public City()
            {

            }

            public City(JsonValue data)
            {
                this.Mission = data.SafeGetValue<string>("mission", null);
                this.OpponentName = data.SafeGetValue<string>("opponent", null);
                // Both bonuses fall back to 1 when their key is absent, while the string fields
                // fall back to null.
                this.AttackBonusPercentage = data.SafeGetValue<float>("attack_bonus", 1f);
                this.HealthBonusPercentage = data.SafeGetValue<float>("health_bonus", 1f);
            }
        }

        public class Crystal : City
        {
            public int Cooldown { get; set; }
            public bool IsRegenerationDisabled { get; set; }

            public Crystal()
            {

            }

            /// <summary>
            /// Fills the shared City fields through the base constructor first, then reads the
            /// crystal-only cooldown and regeneration flag from the same JSON object.
            /// </summary>
            public Crystal(JsonValue data)
                : base(data)
            {
                this.Cooldown = data.SafeGetValue<int>("cooldown", 0);
                this.IsRegenerationDisabled = data.SafeGetValue<bool>("is_regeneration_disabled", false);
            }
        }

        public class Configuration
        {
            public DifficultyEnum Difficulty { get; private set; }
            public TimeLimitedEvent.Reward Cost { get; set; }
            public Dictionary<int, List<TimeLimitedEvent.Reward>> CompletionsRewards { get; set; }
            public List<Crystal> Crystals { get; private set; }
            public List<City> Cities { get; private set; }
            public int SuggestedKeepLevel { get; private set; }
            public int CrystalDesactivation { get; private set; }
            public int AttackCooldown { get; private set; }
            public int RaidDuration { get; private set; }

            /// <summary>
            /// Leaves Crystals, Cities, Cost and CompletionsRewards null; only the JSON constructor
            /// creates them.
            /// </summary>
            public Configuration()
            {

            }

            public Configuration(JsonValue data, DifficultyEnum difficulty)
            {
                this.Difficulty = difficulty;

                this.CompletionsRewards = new Dictionary<int, List<TimeLimitedEvent.Reward>>();

                this.Crystals = new List<Crystal>();
                var crystals = data.GetValue("crystals");
                foreach (var item in crystals)
                {
                    this.Crystals.Add(new Crystal(item));
                }

                this.Cities = new List<City>();
                var cities = data.GetValue("cities");
                foreach (var item in cities)
                {
                    this.Cities.Add(new City(item));
                }

                // Only the first entry of "event_cost" becomes the Cost; any later entries are
                // ignored.
                var costs = data.GetValue("event_cost");
                this.Cost = new TimeLimitedEvent.Reward()
                {
                    Item = costs[0].SafeGetValue<string>("item", null),
                    Quantity = costs[0].SafeGetValue<int>("quantity", 0)
                };

                this.SuggestedKeepLevel = data.SafeGetValue<int>("suggested_keep_level", 0);
                this.CrystalDesactivation = data.SafeGetValue<int>("crystal_desactivation", 0);
                this.AttackCooldown = data.SafeGetValue<int>("attack_cooldown", 0);
                this.RaidDuration = data.SafeGetValue<int>("raid_duration", 0);

                // Each tier becomes one dictionary entry keyed by its completion percentage; for
                // example, a tier with completion_percentage 50 and two named awards maps 50 to a
                // two-reward list.
                var tiers = data.GetValue("tier");
                foreach (var tier in tiers)
                {
                    var awards = tier.GetValue("award");
                    int percentage = tier.SafeGetValue<int>("completion_percentage", 0);

                    var completionRewards = new List<TimeLimitedEvent.Reward>();
                    foreach (var reward in awards)
                    {
                        // Awards whose item is missing or empty are dropped, so a tier can map to
                        // an empty list.
                        if (!string.IsNullOrEmpty(reward.SafeGetValue<string>("item", null)))
                        {
                            completionRewards.Add(new TimeLimitedEvent.Reward()
                            {
                                Item = reward.SafeGetValue<string>("item", null),
                                Quantity = reward.SafeGetValue<int>("quantity", 0)
                            });
                        }
                    }

                    // Dictionary.Add throws ArgumentException when two tiers share a percentage,
                    // and this includes two tiers that both lack the key and so both default to 0.
                    this.CompletionsRewards.Add(percentage, completionRewards);
                }
            }
        }
    }
}
