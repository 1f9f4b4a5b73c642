/*
 * Holds the configuration of a siege-style time-limited event read from JSON and checks whether
 * the player meets its entry requirements. Initialize fills the display texts, the requirement
 * list and the milestone tiers, and each Tier parses one milestone with its progression value,
 * cost, mission and rewards. HasRequirements and GetRequirementInfo share a set of private checks
 * that read the scene's hero, training ground and card deck state. GetCost picks the next tier's
 * price from a progression value. Requirements are plain strings classified by their prefix: hero,
 * card or unit.
 */
using Ixtarex.Engine;
using System.Collections.Generic;
using System.Linq;
using System;
using Ixtarex.Logs;

namespace Game
{
	public class SiegeTimeLimitedEvent : TimeLimitedEvent
	{
        /// <summary>
        /// Returned by GetTemplateType as the identifier for this event kind.
        /// </summary>
        public static readonly string TemplateType = "PORTAL";

        /// <summary>
        /// One milestone entry: its progression value, entry cost, mission and opponent names, and
        /// reward list.
        /// </summary>
        public class Tier
        {
            public int ProgressionValue { get; set; }
            public Reward Cost { get; set; }
            public string Mission { get; set; }
			public string OpponentName { get; set; }
            public List<Reward> Rewards { get; set; }

            public Tier()
            {

            }

            /// <summary>
            /// Missing scalar fields fall back to 0 or null through SafeGetValue; the cost and
            /// award objects are read with GetValue.
            /// </summary>
            public Tier(JsonValue reward)
            {
                ProgressionValue = reward.SafeGetValue<int>("progression", 0);
                Mission = reward.SafeGetValue<string>("mission", null);
                OpponentName = reward.SafeGetValue<string>("opponent", null);
                Rewards = new List<Reward>();

                var cost = reward.GetValue("event_cost");
                Cost = new Reward
                {
                    Item = cost.SafeGetValue<string>("item", null),
                    Quantity = cost.SafeGetValue<int>("quantity", 0)
                };

                var rewards = reward.GetValue("award");
                foreach (var r in rewards)
                {
                    // Award entries with a null or empty item are skipped, so Rewards may hold
                    // fewer entries than the JSON list.
                    if (!string.IsNullOrEmpty(r.SafeGetValue<string>("item", null)))
                    {
                        Rewards.Add(new Reward
                        {
                            Item = r.SafeGetValue<string>("item", null),
                            Quantity = r.SafeGetValue<int>("quantity", 0)
                        });
                    }
                }
            }

            static readonly string RANDOM_TOC = "random_toc";

            /// <summary>
            /// A mission set to the random_toc marker counts as random; any other value, including
            /// null, does not.
            /// </summary>
            public bool IsRandomMission()
            {
                return Mission == RANDOM_TOC;
            }
        }

        public enum Requirement
        {
            Hero,
            Card,
            Unit
        }

        public string Icon { get; private set; }
        public string Banner { get; private set; }
        public string DescriptionIcon { get; private set; }
        public string CompletionText { get; private set; }
        public string LevelCompletionText { get; private set; }
        public List<string> Requirements { get; private set; }
        public List<Tier> Tiers { get; private set; }
        public bool IsReplayable { get; private set; }
        public bool IsGuildTLE { get; private set; }
        public string GuildRequirementTitle { get; private set; }
        public string GuildRequirementRingsText { get; private set; }
        public string EndingNotificationText { get; private set; }
        public string EndedNotificationText { get; private set; }

        /// <summary>
        /// True when no requirements are configured; otherwise a required hero must be both
        /// unlocked and on the podium, and every required card and unit must be present.
        /// </summary>
        public bool HasRequirements
        {
            get
            {
                // Because && binds tighter than ||, the hero check applies only when a hero
                // requirement exists, while the card and unit checks always run. The unit check
                // passes when no unit is required, and the card check passes likewise as long as a
                // player exists.
                if (Requirements == null || Requirements.Count == 0)
                    return true;
                else if (!String.IsNullOrEmpty(RequiredHero) && !(IsHeroUnlocked && IsHeroEquipped) || !HasRequiredCards || !HasRequiredUnits)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Requirement strings are classified by a case-insensitive prefix; only the first hero
        /// entry is used, while all card and unit entries are checked.
        /// </summary>
        private string RequiredHero => Requirements.FirstOrDefault(x => x.StartsWith("hero", StringComparison.CurrentCultureIgnoreCase));
        private IEnumerable<string> RequiredCards => Requirements.Where(x => x.StartsWith("card", StringComparison.CurrentCultureIgnoreCase));
        private IEnumerable<string> RequiredUnits => Requirements.Where(x => x.StartsWith("unit", StringComparison.CurrentCultureIgnoreCase));

        /// <summary>
        /// Looks up the required hero among the hero infos by exact case-insensitive code name; a
        /// missing hero counts as locked.
        /// </summary>
        private bool IsHeroUnlocked
        {
            get
            {
                var troopComponent = scene.GetGameplay().GetComponent<TroopsTypeComponent>();
                var targetHero = troopComponent.HeroInfos.FirstOrDefault(x => x.UnitCodeName.Equals(RequiredHero, StringComparison.InvariantCultureIgnoreCase));
                return targetHero == null ? false : targetHero.Locked == false;
            }
        }

        private bool IsHeroEquipped
        {
            get
            {
                var troopComponent = scene.GetGameplay().GetComponent<TroopsTypeComponent>();

                // The hero podium is the first active training ground that also has a
                // HeroPodiumComponent. The hero counts as equipped only if that podium holds a
                // troop that is not still training and whose code name matches the required hero.
                TrainingGroundComponent heroTraining = scene.EnumerateActiveComponents<TrainingGroundComponent>().FirstOrDefault(x => x.GetComponent<HeroPodiumComponent>() != null);

                if (heroTraining != null && heroTraining.HasTroop && !heroTraining.InTraining)
                {
                    var podiumHeroInfos = troopComponent.GetTroopInfos(heroTraining.CurrentSoldierType);

                    if (podiumHeroInfos != null && podiumHeroInfos.UnitCodeName.Equals(RequiredHero, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        private bool HasRequiredCards
        {
            get
            {
                var player = scene.GetPlayer(false);
                if (player != null)
                {
                    var deck = player.GetComponent<CardDeckComponent>();
                    var cardsDeck = deck != null ? deck.CardDeck.Select(y => y.CardType) : new List<string>();
                    // A player without a deck component has an empty deck, so any card requirement
                    // then fails; card types are compared case-insensitively against the full
                    // requirement string.
                    return RequiredCards.Count() == 0 || RequiredCards.All(x => cardsDeck.Contains(x, StringComparer.InvariantCultureIgnoreCase));
                }
                // With no player the check fails even when no card is required.
                return false;
            }
        }

        private bool HasCard(string card, IEnumerable<string> cardsDeck)
        {
            return cardsDeck.Contains(card, StringComparer.InvariantCultureIgnoreCase);
        }

        private bool HasRequiredUnits
        {
            get
            {
                var training = scene.EnumerateActiveComponents<TrainingGroundComponent>();
                var troops = scene.GetGameplay().GetComponent<TroopsTypeComponent>();
                foreach (var unit in RequiredUnits)
                {
                    if (!HasUnit(unit, training, troops))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// A unit is present when some active training ground has built at least one troop whose
        /// code name starts with the requirement string, e.g. requirement unit_arch matches code
        /// name unit_archer.
        /// </summary>
        private bool HasUnit(string unit, IEnumerable<TrainingGroundComponent> training, TroopsTypeComponent troops)
        {
            if (troops != null)
            {
                foreach (var pod in training)
                {
                    var t = troops.GetTroopInfos(pod.CurrentSoldierType);

                    if (pod.NumberTroopsBuilt > 0 && t != null && t.UnitCodeName.StartsWith(unit, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the texts for the first unmet requirement category, checked in the order hero,
        /// units, cards; the outputs stay empty, with cardId null, when everything is met. Returns
        /// false only when the gameplay scene has no HUD or no requirements are configured.
        /// </summary>
        public bool GetRequirementInfo(out string title, out string img, out string desc, out string cardId)
        {
            var gameplayScene = scene.GetGameplay();

            var hud = gameplayScene.GetComponent<HUDComponent>();

            title = img = desc = "";
            cardId = null;

            if (hud != null)
            {
                var troopComponent = gameplayScene.GetComponent<TroopsTypeComponent>();

                if (Requirements != null)
                {
                    bool unlocked = IsHeroUnlocked;
                    bool equipped = IsHeroEquipped;
                    // Title and description use unlock wording when the hero is locked, and equip
                    // wording when it is unlocked but not on the podium.
                    if (RequiredHero != null && !(unlocked && IsHeroEquipped))
                    {
                        var info = troopComponent.HeroInfos.FirstOrDefault(x => x.UnitCodeName.Equals(RequiredHero, StringComparison.InvariantCultureIgnoreCase));
                        if (info != null)
                        {
                            var name = LocalizationManager.FormatString(info.NameLabel);

                            img = info.UnitIconOn;
                            if (!unlocked)
                            {
                                title = string.Format(LocalizationManager.FormatString("menu.NeedUnlockHero", name));
                                desc = string.Format(LocalizationManager.FormatString("menu.NeedUnlock", name));
                            }
                            else
                            {
                                title = string.Format(LocalizationManager.FormatString("menu.NeedEquippedHero", name));
                                desc = string.Format(LocalizationManager.FormatString("menu.NeedEquip", name));
                            }
                        }
                    }
                    else if (!HasRequiredUnits)
                    {

                        var training = scene.EnumerateActiveComponents<TrainingGroundComponent>();
                        // Every missing unit overwrites the outputs, so the last missing one in
                        // requirement order is what gets shown.
                        foreach (var unit in RequiredUnits)
                        {
                            if (!HasUnit(unit, training, troopComponent))
                            {
                                // Soldier infos are matched by the same prefix rule as HasUnit.
                                var info = troopComponent.SoldierInfos.FirstOrDefault(x => x.UnitCodeName.StartsWith(unit, StringComparison.InvariantCultureIgnoreCase));
                                if (info != null)
                                {
                                    var name = LocalizationManager.FormatString(info.NameLabel);

                                    img = info.UnitIconOn;
                                    title = string.Format(LocalizationManager.FormatString("menu.NeedTrainedUnit", name));
                                    desc = string.Format(LocalizationManager.FormatString("menu.NeedTrain", name));
                                }
                            }
                        }
                    }
                    else if (!HasRequiredCards)
                    {
                        var cardManager = gameplayScene.GetComponent<CardManagerComponent>();
                        if (cardManager != null)
                        {
                            var player = scene.GetPlayer(false);
                            if (player != null)
                            {
                                var deck = player.GetComponent<CardDeckComponent>();
                                var cardsDeck = deck != null ? deck.CardDeck.Select(y => y.CardType) : new List<string>();
                                foreach (var card in RequiredCards)
                                {
                                    if (!HasCard(card, cardsDeck))
                                    {
                                        // The lowercase card prefix becomes Card to form the card
                                        // manager's codename, e.g. cardFireball becomes
                                        // CardFireball. Replace is case-sensitive and changes
                                        // every occurrence, and cardId is set even when no card
                                        // info is found.
                                        string cardCodename = card.Replace("card", "Card");
                                        var info = cardManager.GetCardInfos(cardCodename);
                                        cardId = cardCodename;

                                        if (info != null && info.CardSpellInfos != null)
                                        {
                                            var name = LocalizationManager.FormatString(info.CardSpellInfos.CardNameStr);

                                            img = info.CardSpellInfos.CardImage;
                                            title = string.Format(LocalizationManager.FormatString("menu.NeedEquippedCard", name));
                                            desc = string.Format(LocalizationManager.FormatString("menu.NeedEquip", name));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the item and quantity of the first tier, in milestone order, whose progression
        /// value exceeds currentTier. With tiers at 1, 2 and 3 and currentTier 1, the tier at 2
        /// supplies the cost; past the last tier it returns an empty item and 0.
        /// </summary>
        public Tuple<string, int> GetCost(int currentTier)
        {
            var nextTier = Tiers.FirstOrDefault(x => x.ProgressionValue > currentTier);
            if (nextTier != null)
            {
                return new Tuple<string, int>(nextTier.Cost.Item, nextTier.Cost.Quantity);
            }

            return new Tuple<string, int>("", 0);
        }

        public override string GetTemplateType()
        {
            return TemplateType;
        }

        public override bool IsPlayable()
        {
            return true;
        }

        /// <summary>
        /// Runs the base initialization first and returns its result, then reads the display fields
        /// with empty-string or false defaults.
        /// </summary>
        public override bool Initialize(JsonValue data, Scene scene)
        {
            var ret = base.Initialize(data, scene);

            Icon = data.SafeGetValue<string>("event_icon", string.Empty);
            Banner = data.SafeGetValue<string>("event_banner", string.Empty);
            DescriptionIcon = data.SafeGetValue<string>("description_icon", string.Empty);
            CompletionText = data.SafeGetValue<string>("completion", string.Empty);
            LevelCompletionText = data.SafeGetValue<string>("level_completion", string.Empty);
            IsGuildTLE = data.SafeGetValue<bool>("is_guild", false);
            GuildRequirementTitle = data.SafeGetValue<string>("guild_req_title", string.Empty);
            GuildRequirementRingsText = data.SafeGetValue<string>("guild_rings_info", string.Empty);
            IsReplayable = data.SafeGetValue<bool>("is_replayable", false);
            EndingNotificationText = data.SafeGetValue<string>("ending_text", string.Empty);
            EndedNotificationText = data.SafeGetValue<string>("ended_text", string.Empty);

            var event_require = data.GetValue("event_require");

            // Without event_require the list stays null, which HasRequirements treats as no
            // requirements and GetRequirementInfo reports by returning false.
            if(event_require != null)
            {
                Requirements = new List<string>(event_require.Select(x => x.AsString()));
            }

            // Tiers are rebuilt from scratch in milestone order; GetCost depends on that order.
            Tiers = new List<Tier>();
            var rewards = data.GetValue("milestones");
            foreach(var r in rewards)
            {
                Tiers.Add(new Tier(r));
            }

            return ret;
        }
    }
}
