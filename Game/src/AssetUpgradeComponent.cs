/*
 * Adds per-level requirements read from the upgrade table to the base upgrade component: currency
 * cost, levels of other buildings (keep, blacksmith, altar, barrack, guild warship), chapter
 * completion, player level, VIP level and card ownership. The ApplyUpgradeConditions override
 * caches the values for Level+1 in the Next* properties. UpgradeConditionRespected and
 * GetConditionString use those cached values when asked about Level+1 and read the table again for
 * any other level. During a Build mission, building levels come from live scene components;
 * otherwise they come from the player profile's last known levels. A failed requirement for level
 * 1 still passes when the profile lists this object as already unlocked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Util;
using Ixtarex.Sequences;
using Enumerable = System.Linq.Enumerable;
    
namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Meta/Asset Upgrade")]
    public class AssetUpgradeComponent : UpgradeComponent
    {
        /// <summary>
        /// Routed event whose arguments describe a paid upgrade: the listed cost, what was paid,
        /// whether it was instant, gems spent and the upgrade component concerned.
        /// </summary>
        public static readonly RoutedEvent<AssetUpgradePaidEventArgs> AssetUpgradePaid = new RoutedEvent<AssetUpgradePaidEventArgs>();
        
        public class AssetUpgradePaidEventArgs : RoutedEventArgs
        {
            public List<CurrencyAmount> Cost { get;set; }
            public List<CurrencyAmount> Paid { get;set; }
            public bool Instant { get;set; }
            public int GemsPaid { get; set; }
            public AssetUpgradeComponent Upgrade { get; set; }
                
        }
        
        /// <summary>
        /// Requirement values for the next level (Level+1), filled by ApplyUpgradeConditions; they
        /// are not serialized, so they exist only after that method has run.
        /// </summary>
        [DoNotSerialize]
        public int NextKeepLevelRequired { get; protected set; }
        [DoNotSerialize]
        public int NextBlacksmithLevelRequired { get; protected set; }
        [DoNotSerialize]
        public int NextAltarLevelRequired { get; private set; }
        [DoNotSerialize]
        public int NextBarrackLevelRequired { get; private set; }
        [DoNotSerialize]
        public int NextChapterCompletionRequired { get; private set; }
        [DoNotSerialize]
        public int NextPlayerLevelRequired { get; private set; }
        [DoNotSerialize]
        public int NextGuildWarshipLevelRequired { get; private set; }
        [DoNotSerialize]
        public int NextVIPLevelRequired { get; private set; }
        [DoNotSerialize]
        public string NextItemNameRequired { get; protected set; }
        
        /// <summary>
        /// ForcedUpgradeCost, when set, wins over the cached table cost; the setter only writes the
        /// backing field, so assigning here cannot override a forced cost.
        /// </summary>
        [Browsable(false)]
        [DoNotSerialize]
        public List<CurrencyAmount> NextCost { get { return ForcedUpgradeCost != null ? ForcedUpgradeCost : nextCost;} protected set { nextCost = value; } }
		/// <summary>
		/// Half of each next-level cost entry, using integer division: 5 Gold refunds 2, and 1 Gold
		/// gives an entry of 0. The refund is based on NextCost, not on an amount actually paid.
		/// </summary>
		public List<CurrencyAmount> RefundAmount 
		{
			get
			{
				List<CurrencyAmount> refund = new List<CurrencyAmount>();
				foreach(CurrencyAmount cost in NextCost)
				{
					refund.Add( new CurrencyAmount(){ Currency=cost.Currency, Amount  = cost.Amount / 2 } );
				}				
				return refund;
			}
		}
        /// <summary>
        /// Starts as an empty list in the constructor, so NextCost is not null before the first
        /// ApplyUpgradeConditions call unless something assigns null.
        /// </summary>
        private List<CurrencyAmount> nextCost;


        /// <summary>
        /// Localization ids for the failure messages built by GetConditionString; the constructor
        /// sets the defaults, and the settable properties let an instance replace them.
        /// </summary>
        [PassCheckSum, LocalizationString] public string KeepLevelRequiredFailedConditionId { get; set; }
        [PassCheckSum, LocalizationString] public string BlacksmithLevelRequiredFailedConditionId { get; set; }
        [PassCheckSum, LocalizationString] public string AltarLevelRequiredFailedConditionId { get; set; }
        [PassCheckSum, LocalizationString] public string BarrackLevelRequiredFailedConditionId { get; set; }
        [PassCheckSum, LocalizationString] public string ResourcesFailedConditionId { get; set; }
        [PassCheckSum, LocalizationString] public string ChapterCompletedFailedConditionId { get; set; }
        [PassCheckSum, LocalizationString] public string PlayerLevelRequiredFailedConditionId { get; set; }
        [PassCheckSum, LocalizationString] public string GuildWarshipLevelRequiredFailedConditionId { get; set; }
        [PassCheckSum, LocalizationString] public string VIPLevelRequiredFailedConditionId { get; set; }
        [PassCheckSum, LocalizationString] public string OwnedCardFailedConditionId { get; set; }

        /// <summary>
        /// Reward type and amount used by GiveUpgradeReward; nothing is given unless the type is
        /// non-empty and the amount is above zero.
        /// </summary>
        public string UpgradeRewardType { get; set; }
        [DisplayableParameter(ParameterHandlerComponent.Selectors.UpgradeReward)]
        public int UpgradeRewardAmount { get; set; }
        /// <summary>
        /// When non-null, this list is returned for every level by CostForLevel and by NextCost,
        /// replacing all table cost columns.
        /// </summary>
        public List<CurrencyAmount> ForcedUpgradeCost { get; set; }

        /// <summary>
        /// During a Build mission, reads the level of the first active keep's UpgradeComponent, or
        /// 0 if there is none; otherwise uses the profile's last known keep level. A null scene,
        /// player or keep upgrade yields 0.
        /// </summary>
        private int GetCurrentKeepLevel(Scene scene)
        {

            if (scene?.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                var keep = scene?.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
                return keep?.GetComponent<UpgradeComponent>()?.Level ?? 0;
            }

            return scene?.GetPlayer()?.GetComponent<PlayerProfileComponent>().LastKnownKeepLevel ?? 0;
        }
        /// <summary>
        /// Same live-or-profile lookup as the keep, for the blacksmith.
        /// </summary>
        private int GetCurrentBlacksmithLevel(Scene scene)
        {
            if (scene?.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                var blacksmith = scene?.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
                return blacksmith != null ? blacksmith.GameObject.GetComponent<UpgradeComponent>().Level : 0;
            }

            return scene?.GetPlayer()?.GetComponent<PlayerProfileComponent>().LastKnownBlacksmithLevel ?? 0;
        }

        /// <summary>
        /// Same live-or-profile lookup, for the hero altar.
        /// </summary>
        private int GetCurrentHeroAltarLevel(Scene scene)
        {
            if (scene?.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                var altar = scene?.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
                return altar != null ? altar.GetComponent<UpgradeComponent>().Level : 0;
            }

            return scene?.GetPlayer()?.GetComponent<PlayerProfileComponent>().LastKnownHeroAltarLevel ?? 0;
        }

        /// <summary>
        /// Same live-or-profile lookup, for the barrack.
        /// </summary>
        private int GetCurrentBarrackLevel(Scene scene)
        {
            if (scene?.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                var barrack = scene?.EnumerateActiveComponents<BarrackComponent>().FirstOrDefault();
                return barrack != null ? barrack.GameObject.GetComponent<UpgradeComponent>().Level : 0;
            }

            return scene?.GetPlayer()?.GetComponent<PlayerProfileComponent>().LastKnownBarrackLevel ?? 0;
        }

        /// <summary>
        /// Same live-or-profile lookup, for the guild warship, stored on the profile as the guild
        /// boat level.
        /// </summary>
        private int GetCurrentGuildWarshipLevel(Scene scene)
        {
            if (scene?.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                var guildWarShip = scene?.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
                return guildWarShip != null ? guildWarShip.GameObject.GetComponent<UpgradeComponent>().Level : 0;
            }

            return scene?.GetPlayer()?.GetComponent<PlayerProfileComponent>().LastKnownGuildBoatLevel ?? 0;
        }

        /// <summary>
        /// Checks one condition for a target level. For the Level+1 case it uses the cached Next*
        /// value; for other levels it reads the table. For example, at Level 3, asking about level
        /// 4 uses NextKeepLevelRequired, while asking about level 6 reads
        /// KeepLevelRequiredForLevel(6). The optional scene falls back to this component's own
        /// Scene.
        /// </summary>
        protected override bool UpgradeConditionRespected(UpgradeConditions conditions, int level, Scene scene = null)
        {
            var properScene = scene ?? Scene;

            // With no scene at all, the build-phase check passes.
            if (conditions == UpgradeConditions.BuildPhase)
                return properScene == null || properScene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build;
            if (conditions == UpgradeConditions.KeepLevelRequired)
            {
                var keepLevel = GetCurrentKeepLevel(properScene);
                // The check is current >= required, so a requirement of 0 always passes for these
                // building checks. Keep level 5 against a requirement of 6 fails; for level 1, the
                // already-unlocked check can still turn that into a pass.
                var conditionMet = keepLevel >= (level == Level + 1 ? NextKeepLevelRequired : KeepLevelRequiredForLevel(level));
                if (!conditionMet && level == 1) return CheckAlreadyUnlocked(properScene);
                return conditionMet;
            }
            if (conditions == UpgradeConditions.BlacksmithLevelRequired)
            {
                var blacksmithLevel = GetCurrentBlacksmithLevel(properScene);
                var conditionMet = blacksmithLevel >= (level == Level + 1 ? NextBlacksmithLevelRequired : BlacksmithLevelRequiredForLevel(level));
                if (!conditionMet && level == 1) return CheckAlreadyUnlocked(properScene);
                return conditionMet;
            }
            if (conditions == UpgradeConditions.AltarLevelRequired)
            {
                var altarLevel = GetCurrentHeroAltarLevel(properScene);
                var conditionMet = altarLevel >= (level == Level + 1 ? NextAltarLevelRequired : AltarLevelRequiredForLevel(level));
                if (!conditionMet && level == 1) return CheckAlreadyUnlocked(properScene);
                return conditionMet;
            }
            if (conditions == UpgradeConditions.BarrackLevelRequired)
            {
                //If a barrack requirement is set for the first level, a building that is already unlocked passes.
                if (level == 1 && BarrackLevelRequiredForLevel(1) != 0 && properScene != null && properScene.GetPlayer() != null && GetComponent<BuildingComponent>() != null)
                {
                    // This early pass matches the BuildingComponent's BuildingName, whereas
                    // CheckAlreadyUnlocked below matches the GameObject's name.
                    var player = properScene.GetPlayer().GetComponent<PlayerProfileComponent>();
                    if (player != null && player.AlreadyUnlockedBuildings.Contains(GetComponent<BuildingComponent>().BuildingName))
                    {
                        return true;
                    }
                }

                var barrackLevel = GetCurrentBarrackLevel(properScene);
                var conditionMet = barrackLevel >= (level == Level + 1 ? NextBarrackLevelRequired : BarrackLevelRequiredForLevel(level));
                if (!conditionMet && level == 1) return CheckAlreadyUnlocked(properScene);
                return conditionMet;
            }
            if (conditions == UpgradeConditions.Resources)
            {
                // With a currency manager, this always tests NextCost whatever level is asked for.
                // Without one, the cost for the requested level must be all zeros, and an empty
                // cost list passes.
                var currencyManager = properScene?.GetGameplay().GetComponent<CurrencyManagerComponent>();
                return currencyManager != null ? currencyManager.HasCurrency(NextCost) : (level== Level+1 ? NextCost : CostForLevel(level)).All(x=>x.Amount==0);
            }
            if (conditions == UpgradeConditions.ChapterCompleted)
            {
                // A chapter requirement of 0 or less means none, so the check passes. A missing
                // player fails unless the target is level 1 and the object is already unlocked.
                var player = properScene !=null && properScene.GetPlayer() != null? properScene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                var chapter = level == Level + 1 ? NextChapterCompletionRequired : ChapterCompletionRequiredForLevel(level);
                if (chapter > 0)
                {
                    var conditionMet = player != null && player.IsChapterCompleted(chapter);
                    if (!conditionMet && level == 1) return CheckAlreadyUnlocked(properScene);
                    return conditionMet;
                }
                return true;
            }

            if (conditions == UpgradeConditions.PlayerLevelRequired)
            {
                var player = properScene !=null && properScene.GetPlayer() != null? properScene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                // Same threshold rule as chapters: no requirement passes, and a missing profile
                // fails apart from the level-1 unlock fallback.
                var playerLevel = level == Level + 1 ? NextPlayerLevelRequired : PlayerLevelRequiredForLevel(level);
                if (playerLevel > 0)
                {
                    var conditionMet = player != null && player.Level >= playerLevel;
                    if (!conditionMet && level == 1) return CheckAlreadyUnlocked(properScene);
                    return conditionMet;
                }
                return true;
            }

			if (conditions == UpgradeConditions.GuildWarshipLevelRequired)
			{
                // Same building-level comparison as keep and blacksmith, using the guild warship
                // level.
                var guildWarshipLevel = GetCurrentGuildWarshipLevel(properScene);
				var conditionMet = guildWarshipLevel >= (level == Level + 1 ? NextGuildWarshipLevelRequired : GuildWarshipLevelRequiredForLevel(level));
				if (!conditionMet && level == 1) return CheckAlreadyUnlocked(properScene);
				return conditionMet;
			}
            if (conditions == UpgradeConditions.VIPLevelRequired)
            {
                // VIP level is read from the player's VIPComponent rather than the profile; a
                // requirement of 0 or less passes.
                var vip = properScene !=null && properScene.GetPlayer() != null? properScene.GetPlayer().GetComponent<VIPComponent>() : null;
                var vipLevel = level == Level + 1 ? NextVIPLevelRequired : VIPLevelRequiredForLevel(level);
                if (vipLevel > 0)
                {
                    var conditionMet = vip != null && vip.Level >= vipLevel;
                    if (!conditionMet && level == 1) return CheckAlreadyUnlocked(properScene);
                    return conditionMet;
                }
                return true;
            }

            if (conditions == UpgradeConditions.OwnedCard)
            {
                // Looks for the card, standard or vanguard, whose upgrade table is this
                // component's Table. Only a matched vanguard card with a VanguardComponent present
                // is tested against the unlocked cards. Every other case passes: no manager, no
                // match, a standard card, or no vanguard component.
                var cardManager = properScene?.GetGameplay().GetComponent<CardManagerComponent>();
                if (cardManager != null)
                {
                    var cardInfos = (cardManager.StandardCardInfos.Concat(cardManager.VanguardCardInfos))
                        .FirstOrDefault(x => x.CardUpgrade.Table == Table);
                    if (cardInfos != null)
                    {
                        if (cardInfos.VanguardCard)
                        {
                            var vanguard =  properScene != null && properScene.GetPlayer() != null? properScene.GetPlayer().GetComponent<VanguardComponent>() : null;
                            if (vanguard != null)
                                return vanguard.AlreadyUnlockedCards.Contains(cardInfos.CardType);
                        }
                        
                    }
                }
                return true;
            }
                
            // Conditions not handled here are left to the base class, which receives the original
            // scene argument.
            return base.UpgradeConditionRespected(conditions, level, scene);
        }

        /// <summary>
        /// Default localization ids for each failure message; the empty next cost ensures NextCost
        /// starts as a list.
        /// </summary>
        public AssetUpgradeComponent()
        {
            nextCost = new List<CurrencyAmount>();
            KeepLevelRequiredFailedConditionId = "menu.KeepLevelRequired";
            BlacksmithLevelRequiredFailedConditionId = "menu.BlacksmithLevelRequired";
            AltarLevelRequiredFailedConditionId = "menu.AltarLevelRequired";
            BarrackLevelRequiredFailedConditionId = "menu.BarrackLevelRequired";
            ResourcesFailedConditionId = "menu.NotEnoughResourceMsg";
            ChapterCompletedFailedConditionId = "menu.ChapterCompletionRequiredNamed";
            PlayerLevelRequiredFailedConditionId = "menu.PlayerLevelRequired";
            GuildWarshipLevelRequiredFailedConditionId = "menu.GuildWarshipLevelRequired";
            VIPLevelRequiredFailedConditionId = "menu.VipLevelRequired";
            OwnedCardFailedConditionId = "menu.VanguardWorkshop_CardUnlockWarning";
        }

        /// <summary>
        /// Builds the message shown for a failed condition, using the same Level+1
        /// cached-versus-table rule as UpgradeConditionRespected. Build phase yields an empty
        /// string, and the resources and card messages take no arguments.
        /// </summary>
        protected override string GetConditionString(UpgradeConditions condition, int level)
        {
            if (condition == UpgradeConditions.BuildPhase)
                return string.Empty;
            if (condition == UpgradeConditions.KeepLevelRequired)
            {
                var keepLevel = level == Level + 1 ? NextKeepLevelRequired : KeepLevelRequiredForLevel(level);
                return LocalizationManager.FormatString(KeepLevelRequiredFailedConditionId, keepLevel);
            }
            if (condition == UpgradeConditions.BlacksmithLevelRequired)
            {
                var blacksmithLevel = level == Level + 1 ? NextBlacksmithLevelRequired : BlacksmithLevelRequiredForLevel(level);
                return LocalizationManager.FormatString(BlacksmithLevelRequiredFailedConditionId, blacksmithLevel);
            }
            if (condition == UpgradeConditions.AltarLevelRequired)
            {
                var altarLevel = level == Level + 1 ? NextAltarLevelRequired : AltarLevelRequiredForLevel(level);
                return LocalizationManager.FormatString(AltarLevelRequiredFailedConditionId, altarLevel);
            }
            if (condition == UpgradeConditions.BarrackLevelRequired)
            {
                var barrackLevel = level == Level + 1 ? NextBarrackLevelRequired : BarrackLevelRequiredForLevel(level);
                return LocalizationManager.FormatString(BarrackLevelRequiredFailedConditionId, barrackLevel);
            }
            if (condition == UpgradeConditions.Resources)
            {
                return LocalizationManager.ResolveStringId(ResourcesFailedConditionId);
            }
            if (condition == UpgradeConditions.ChapterCompleted)
            {
                var chapter = level == Level + 1 ? NextChapterCompletionRequired : ChapterCompletionRequiredForLevel(level);
                // The chapter name id is built by appending the number to a fixed prefix: chapter
                // 3 gives "menu.MAP_CHAPTER_03", while chapter 12 gives "menu.MAP_CHAPTER_012".
                return LocalizationManager.FormatString(ChapterCompletedFailedConditionId, LocalizationManager.ResolveStringId("menu.MAP_CHAPTER_0" + chapter));
            }
            if (condition == UpgradeConditions.PlayerLevelRequired)
            {
                var playerLevel = level == Level + 1 ? NextPlayerLevelRequired : PlayerLevelRequiredForLevel(level);
                return LocalizationManager.FormatString(PlayerLevelRequiredFailedConditionId, playerLevel);
            }

			if (condition == UpgradeConditions.GuildWarshipLevelRequired)
			{
				var guildWarshipLevel = level == Level + 1 ? NextGuildWarshipLevelRequired : GuildWarshipLevelRequiredForLevel(level);
				return LocalizationManager.FormatString(GuildWarshipLevelRequiredFailedConditionId, guildWarshipLevel);
			}
            if (condition == UpgradeConditions.VIPLevelRequired)
            {
                var vipLevel = level == Level + 1 ? NextVIPLevelRequired : VIPLevelRequiredForLevel(level);
                return LocalizationManager.FormatString(VIPLevelRequiredFailedConditionId, vipLevel);
            }
            if (condition == UpgradeConditions.OwnedCard)
            {
                return LocalizationManager.ResolveStringId(OwnedCardFailedConditionId);
            }

            return base.GetConditionString(condition, level);
        }

        /// <summary>
        /// Passes when the profile's unlocked buildings or unlocked troops contain this
        /// GameObject's name; false when there is no scene, player or profile.
        /// </summary>
        private bool CheckAlreadyUnlocked(Scene properScene)
        {
			var player = properScene !=null && properScene.GetPlayer() != null? properScene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
            if (player != null)
            {
                return player.AlreadyUnlockedBuildings.Contains(GameObject.Name) || player.AlreadyUnlockedTroops.Contains(GameObject.Name);
            }
            return false;
        }

        /// <summary>
        /// The base start runs first, and only active components apply their current level on
        /// start.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            if (Active)
            {
                ApplyCurrentLevel();
            }
        }

        /// <summary>
        /// Each table field whose name starts with "Cost" is read as a currency, named by the rest
        /// of the field name. A "CostGold" value of 150 at this level adds Gold 150. Values of 0 or
        /// below are skipped, and Combine runs on the list before it is returned.
        /// </summary>
        public List<CurrencyAmount> CostForLevel(int level)
        {
            // The forced list itself is returned, not a copy, so the same instance is handed out
            // for every level.
            if (ForcedUpgradeCost != null)
                return ForcedUpgradeCost;

            var result = new List<CurrencyAmount>();
            // With no table loaded, the result stays empty, so the level costs nothing.
            if (table != null)
            {
                foreach (string field in table.Fields.Where(x=>x.StartsWith("Cost")))
                {
                    var currency = field.Substring(4);
                    var amount = GetValue<int>(field, level);
                    if (amount > 0)
                    {
                        result.Add( new CurrencyAmount(){ Currency=currency, Amount  = amount } );
                    }
                }
            }
            result.Combine();
            return result;
        }

        /// <summary>
        /// Each of these lookups reads its named table column at the given level through GetValue.
        /// </summary>
        public int KeepLevelRequiredForLevel(int level)
        {
            return GetValue<int>("KeepLevelRequired", level);
        }

        public int BarrackLevelRequiredForLevel(int level)
        {
            return GetValue<int>("BarrackLevelRequired", level);
        }

        public int AltarLevelRequiredForLevel(int level)
        {
            return GetValue<int>("AltarLevelRequired", level);
        }

        public int BlacksmithLevelRequiredForLevel(int level)
        {
            return GetValue<int>("BlacksmithLevelRequired", level);
        }

        public int ChapterCompletionRequiredForLevel(int level)
        {
            return GetValue<int>("ChapterCompletionRequired", level);
        }

        public int PlayerLevelRequiredForLevel(int level)
        {
            return GetValue<int>("PlayerLevelRequired", level);
        }

		public int GuildWarshipLevelRequiredForLevel(int level)
		{
			return GetValue<int>("GuildWarshipLevelRequired", level);
		}

        public int VIPLevelRequiredForLevel(int level)
        {
            return GetValue<int>("VIPLevelRequired", level);
        }
        /// <summary>
        /// Same column lookup for the required item name, with an empty string as the explicit
        /// default.
        /// </summary>
        public string ItemNameRequiredForLevel(int level)
        {
            return GetValue<string>("ItemNameRequired", level, "");
        }

        /// <summary>
        /// Runs the base conditions first, then caches every requirement for Level+1. Level must
        /// already hold the current value, or every Next* property and NextCost describe the wrong
        /// level.
        /// </summary>
        protected override void ApplyUpgradeConditions()
        {
            base.ApplyUpgradeConditions();

            NextCost = CostForLevel(Level+1);
            NextKeepLevelRequired = KeepLevelRequiredForLevel(Level+1);
            NextBarrackLevelRequired = BarrackLevelRequiredForLevel(Level+1);
            NextBlacksmithLevelRequired = BlacksmithLevelRequiredForLevel(Level+1);
            NextAltarLevelRequired = AltarLevelRequiredForLevel(Level+1);
            NextChapterCompletionRequired = ChapterCompletionRequiredForLevel(Level+1);
            NextPlayerLevelRequired = PlayerLevelRequiredForLevel(Level+1);
            NextGuildWarshipLevelRequired = GuildWarshipLevelRequiredForLevel(Level+1);
            NextVIPLevelRequired = VIPLevelRequiredForLevel(Level+1);
            NextItemNameRequired = ItemNameRequiredForLevel(Level+1);
        }

        /// <summary>
        /// Creates loot rewards of the configured type and amount in this scene and claims each
        /// one, crediting the given source or, by default, this component's own GameObject.
        /// </summary>
        public void GiveUpgradeReward(GameObject source = null)
        {
            if (!String.IsNullOrEmpty(UpgradeRewardType) && UpgradeRewardAmount > 0)
            {
                var rewards = Reward.CreateRewards(UpgradeRewardAmount, UpgradeRewardType, "", Reward.FromType.Loot, Scene, null);
                foreach (var reward in rewards)
                {
                    reward.Claim(Scene, null, source ?? GameObject);
                }
            }
        }
    }
}
