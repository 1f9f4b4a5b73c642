/*
 * Serves the clan screens and gameplay with guild season data, season reward claims, rank and perk
 * checks, PvP bonus lookups, and guild creation or editing. Season methods pick the active or
 * previous SeasonStatus, resolve its GuildSeason through the Scene, and turn it into dictionaries
 * or anonymous objects carrying localized timer text. Status display and claiming choose a reward
 * tier from the clan's current rank in the same way. Perk checks compare the player's guild boat
 * level with the perk's integer value, and the PvP bonuses read rows of a keep-level table. Guild
 * creation checks the boat perk, membership and name, then either sends the request at once or
 * waits for a gem payment event first.
 */
using Ixtarex.Engine;
using static Ixtarex.Engine.Database;
using Ixtarex.Util;
using Game.Components.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Game
{
    internal partial class ClanComponent : global::Ixtarex.Engine.PropertyTableComponent
    {
        /// <summary>
        /// Builds the season summary for the UI from the active season when activeSeason is true,
        /// otherwise from the previous one. It returns null when that season slot is empty or its
        /// event cannot be resolved from the Scene.
        /// </summary>
        private object NativeGetSeason(bool activeSeason)
      {
				global::Game.ClanComponent.SeasonStatus season = activeSeason ? this.ActiveSeason : this.PreviousSeason;
            // Either a missing status or an unresolved event leaves guildSeason null, and both
            // cases lead to the null return below.
            GuildSeason guildSeason = season != null ? season.GetEvent(this.Scene) : null;
            
                if (guildSeason != null)
            {
                // "endDate" holds display text rather than a date. A finished season shows the
                // time elapsed since its end, taken as the commander timestamp minus EndDate; for
                // example, a season that ended two hours ago gives 7200 seconds. A running season
                // shows TimeLeft instead. In both cases the seconds are narrowed to float before
                // being formatted.
                var player = new Dictionary<string, object>
                {
                    { "leaderboardName", guildSeason.LeaderboardId },
                    { "title", guildSeason.Title },
                    { "description", guildSeason.Description },
                    { "ended", guildSeason.IsFinished },
                    { "id", guildSeason.Id },
                    {
                        "endDate",

                                guildSeason.IsFinished ? LocalizationManager.FormatString ("menu.GuildSeasonEndText", global::Game.Components.Utils.DateTimeUtil.FormatTime( global::Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle((Scene.Commander.TimeStamp- guildSeason.EndDate).TotalSeconds, CultureInfo.InvariantCulture)), true)) : LocalizationManager.FormatString ("menu.GuildSeasonTimer", global::Game.Components.Utils.DateTimeUtil.FormatTime( global::Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle(guildSeason.TimeLeft.TotalSeconds, CultureInfo.InvariantCulture)), true))

                       

                    }
                };

    

                return player;
            }

            return null;
        }
        /// <summary>
        /// Returns the localized countdown for the active season, or an empty string when there is
        /// no current season or its event cannot be resolved.
        /// </summary>
        private string NativeGetSeasonTimer(){
			if ( HasCurrentSeason && ActiveSeason.GetEvent(Scene) != null)
			{
				// GetEvent is called a second time here rather than reusing the result of the
				// check above.
				return LocalizationManager.FormatString ("menu.GuildSeasonTimer", global::Game.Components.Utils.DateTimeUtil.FormatTime( global::Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle(ActiveSeason.GetEvent(Scene).TimeLeft.TotalSeconds, CultureInfo.InvariantCulture)), true));
			}

			return "";
		}

        /// <summary>
        /// Lists every tier of the chosen season with its rank range and display rewards, for the
        /// tier overview. Unlike the status view, it does not filter rewards by whether they can be
        /// stored, and it returns null when there is no resolvable season.
        /// </summary>
        private object NativeGetSeasonRewards(bool activeSeason)
        {
				global::Game.ClanComponent.SeasonStatus season = activeSeason ? ActiveSeason : PreviousSeason;
            GuildSeason guildSeason = season != null ? season.GetEvent(Scene) : null;
          

            if (guildSeason != null)
            {
                List<object> tiers = new List<object>();

                foreach (GuildSeason.Tier tier in guildSeason.Tiers)
                {
                    List<object> rewards = new List<object>();

                    foreach (global::Ixtarex.Engine.TimeLimitedEvent.Reward reward in tier.Rewards)
                    {
                        // The category in RewardInfos decides how the quantity is shown.
                        // Time-based rewards become formatted durations, and all others become
                        // item counts.
                        RewardInfos infos = Reward.GetInfos(Scene, reward.Item, reward.Quantity,null);

                        switch (infos.Category)
                        {
                            

                            // A GateArchers quantity is read as hours, so a quantity of 2 is
                            // formatted from 7200 seconds. The raw item id is kept here instead of
                            // the flash name.
                            case RewardInfos.RewardCategory.GateArchers:

                                
                                rewards.Add( new { Item = reward.Item, Quantity = global::Game.Components.Utils.DateTimeUtil.FormatTime(Time.FromSeconds(reward.Quantity*3600), true) });
                               
                                break;

                            // Booster-like rewards multiply the per-unit time from
                            // BoosterRewardInfos by the quantity. For example, a per-unit time of
                            // 900 seconds with a quantity of 3 shows 2700 seconds. These
                            // categories depend on Infos being a BoosterRewardInfos.
                            case RewardInfos.RewardCategory.Booster:
                            case RewardInfos.RewardCategory.InstantBuildCost:
                            case RewardInfos.RewardCategory.SkipCost:
                            {
                                BoosterRewardInfos booster = (infos.Infos as BoosterRewardInfos);
                                string timeText = global::Game.Components.Utils.DateTimeUtil.FormatTime(Time.FromSeconds(booster.time * reward.Quantity), true);
                                rewards.Add(new { Item = reward.Item, Quantity = timeText });
                            }
                                break;

                            default:

                                // Other rewards use the display name from GetFlashName and the
                                // quantity as adjusted by GetRealQuantityToReward, rather than the
                                // raw values.
                                rewards.Add(new
                                {
                                    Item = infos.GetFlashName(reward.Item),
                                    Quantity = infos.GetRealQuantityToReward(reward.Quantity, Scene, null)
                                });
                               

                                break;
                        }
                    }

                    // StartRank and EndRank copy the tier's MinPosition and MaxPosition, so the UI
                    // can show which ranks earn each reward list.
                    tiers.Add(new
                    {
                        StartRank = tier.MinPosition,
                        EndRank = tier.MaxPosition,
                        Rewards = rewards
                    });
                }

                return tiers;
            }

            return null;
        }

        /// <summary>
        /// Describes the season whose event id matches seasonId. The active season is checked
        /// before the previous one, and only the previous season is marked as over. An unknown id,
        /// or an event that cannot be resolved, returns an empty dictionary rather than null.
        /// </summary>
        private object NativeGetSeasonStatus(string seasonId)
        {
			global::Game.ClanComponent.SeasonStatus status = null;
            bool ended = false;

            if (HasCurrentSeason && seasonId == ActiveSeason.EventId)
            {
                status = ActiveSeason;
                ended = false;
            }
            else if (HasPreviousSeason && seasonId == PreviousSeason.EventId)
            {
                status = PreviousSeason;
                ended = true;
            }

            GuildSeason season = status != null ? status.GetEvent(Scene) : null;

            Dictionary<string, object> player = new Dictionary<string,object>();
            if (season != null)
			{
                player["isOver"] = ended;
                player["newSeasonTitle"] = season.NewSeasonTitle;

                player["seasonEndedTitle"] = season.EndedSeasonTitle;
                player["guildRank"] = season.CurrentRank;
				// Medal counts come from the SeasonStatus, while the ranks come from the resolved
				// GuildSeason.
				player["pvpMedals"] = status.NumMedals;
                player["pvpRank"] = season.CurrentPVPRank;
                player["pvpMedalsRequired"] = status.MedalsRequired;

                if (ended)
                {
                    // A tier matches when the rank is at least MinPosition and either MaxPosition
                    // equals Clan.MaxLeaderboardPosition, which leaves the tier open-ended, or
                    // MaxPosition is at least the rank. For example, with tiers 1–10 and 11–50 and
                    // a rank of 23, the second tier matches and rewardIndex becomes 1. The first
                    // matching tier wins. ClaimSeasonRewards selects its tier with the same
                    // predicate.
                    GuildSeason.Tier tier = season.Tiers.FirstOrDefault(x => x.MinPosition <= season.CurrentRank && (x.MaxPosition == Clan.MaxLeaderboardPosition || x.MaxPosition >= season.CurrentRank));

                    if (tier != null)
                    {
                        player["rewardIndex"] = season.Tiers.IndexOf(tier);
                        // Each reward is paired with its RewardInfos once, so the filter and the
                        // projection below can share that lookup.
                        var rewards = tier.Rewards.Select(x => new Tuple<Ixtarex.Engine.TimeLimitedEvent.Reward, RewardInfos>(x, Reward.GetInfos(Scene, x.Item, x.Quantity,null))).ToList();

                        // Rewards that CanStore rejects for their quantity are left out of the
                        // list. Unlike NativeGetSeasonRewards, every branch here shows quantities
                        // after GetRealQuantityToReward.
                        player["rewards"] = rewards.Where(x => x.Item2.CanStore(x.Item1.Quantity, Scene, null)).Select<Tuple<Ixtarex.Engine.TimeLimitedEvent.Reward, RewardInfos>, object>(x =>
                            {
                                switch (x.Item2.Category)
                                {
                                    case RewardInfos.RewardCategory.GateArchers:
                                        
                                        // The adjusted GateArchers quantity is treated as hours
                                        // and multiplied by 3600 to give seconds.
                                        return new { Item = x.Item2.GetFlashName(x.Item1.Item), Quantity = Game.Components.Utils.DateTimeUtil.FormatTime(Time.FromSeconds((float)(x.Item2.GetRealQuantityToReward(x.Item1.Quantity, Scene, null) * 3600)), true) };
                                       
                                    case RewardInfos.RewardCategory.Booster:
                                    case RewardInfos.RewardCategory.InstantBuildCost:
                                    case RewardInfos.RewardCategory.SkipCost:
                                    {
                                        BoosterRewardInfos booster = (x.Item2.Infos as BoosterRewardInfos);
                                        string timeText = global::Game.Components.Utils.DateTimeUtil.FormatTime(Time.FromSeconds(booster.time * x.Item2.GetRealQuantityToReward(x.Item1.Quantity, Scene, null)), true);
                                        return new { Item = x.Item2.GetFlashName(x.Item1.Item), Quantity = timeText };
                                    }
                                    default:
                                    {
                                        return new { Item = x.Item2.GetFlashName(x.Item1.Item), Quantity = x.Item2.GetRealQuantityToReward(x.Item1.Quantity, Scene, null) };
                                    }
                                }
                            }).ToList();
                    }

                    // An ended season always gets its ended description, even when no tier matches
                    // its rank. In that case "rewardIndex" and "rewards" are absent.
                    player["descriptionText"] = season.DescriptionSeasonEnded;
                }
                else
                {
                    // A running season gets the countdown and its normal description in place of
                    // any reward data.
                    player["timeLeft"] = global::Game.Components.Utils.DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(season.TimeLeft.TotalSeconds, CultureInfo.InvariantCulture)), true);
                    player["descriptionText"] = season.Description;
                }
            }

            return player;
        }

		/// <summary>
		/// Only opens the season loot chest menu when the previous season matches seasonId and has
		/// finished. It grants nothing itself. The chest contents are added by ClaimSeasonRewards.
		/// </summary>
		private void NativeClaimSeasonRewards(string seasonId)
        {
			global::Game.ClanComponent.SeasonStatus status = null;

            // Only the previous season can be claimed, and only when one exists.
            if (PreviousSeason != null && seasonId == PreviousSeason.EventId)
            {
                status = PreviousSeason;
            }

            GuildSeason season = status != null ? status.GetEvent(Scene) : null;

            if (season != null && season.IsFinished)
            {
                LootChestsComponent lootChestsComponent = GetComponent<LootChestsComponent>();
                lootChestsComponent.ShowLootChestMenu(LootChestsComponent.LootChestType.Season);
            }
        }

        /// <summary>
        /// Grants the previous season's tier rewards as a season loot chest. It returns true when a
        /// claim was attempted, even if no tier matched, and false when the id does not match, the
        /// season is still running, or the rewards were already claimed.
        /// </summary>
        private bool ClaimSeasonRewards(string seasonId)
        {
			global::Game.ClanComponent.SeasonStatus status = null;

            if (PreviousSeason != null && seasonId == PreviousSeason.EventId)
            {
                status = PreviousSeason;
            }

            GuildSeason season = status != null ? status.GetEvent(Scene) : null;

                if (season != null && season.IsFinished && !status.ClaimedRewards)
            {
                GuildSeason.Tier tier = season.Tiers.FirstOrDefault(x => x.MinPosition <= season.CurrentRank && (x.MaxPosition == Clan.MaxLeaderboardPosition || x.MaxPosition >= season.CurrentRank));

                if (tier != null)
                {
                    // Each tier reward can expand into several Reward objects through
                    // CreateRewards, so SelectMany flattens them into one list for the chest.
                    List<Reward> rewards = tier.Rewards.SelectMany(x => Reward.CreateRewards(x.Quantity, x.Item, "", Reward.FromType.Loot, Scene, null)).ToList();

                    LootChestsComponent lootChestsComponent = GetComponent<LootChestsComponent>();
                    lootChestsComponent.AddLootChestWithRewardList(rewards, null, LootChestsComponent.LootChestType.Season, true, true);
                }

                // ClaimedRewards is set only when the rank is above zero. With a rank of zero, the
                // claim can therefore pass the check above again on a later call.
                if (season.CurrentRank > 0)
                {
                    status.ClaimedRewards = true;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Membership is taken to mean that the clan Id is non-empty.
        /// </summary>
        public bool HasGuild()
        {
            return !string.IsNullOrEmpty(Id);
        }

        /// <summary>
        /// Rank is stored as an int and is compared with the enum's integer value.
        /// </summary>
        public bool IsGuildLeader()
        {
            return Rank == GuildMemberRank.Leader.ToInt();
        }

        public bool IsGuildOfficer()
        {
            return Rank == GuildMemberRank.Officer.ToInt();
        }

        public bool IsPrivilegedGuildMember()
        {
            return IsGuildLeader() || IsGuildOfficer();
        }

        /// <summary>
        /// The perk's integer value serves as the guild boat level it needs. For example, a perk
        /// whose value is 3 is available once GuildBoatLevel is 3 or higher.
        /// </summary>
        public bool HasPerk(GuildPerk perk)
        {
            int boatLevel = GetComponent<PlayerProfileComponent>().GuildBoatLevel;

            if (boatLevel >= perk.ToInt())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sums KeepLevel over the guild members and divides by the member count. A missing member
        /// list is treated as an empty list.
        /// </summary>
        public float GetAverageKeepLevel()
        {
            float totalKeepLevel = 0;
            List<ClanMember> memberList = GetMemberList();
            if (memberList == null)
                memberList = new List<ClanMember>();
            foreach (ClanMember member in memberList)
            {
                totalKeepLevel += member.KeepLevel;
            }

            totalKeepLevel /= memberList.Count;
            return totalKeepLevel;
        }

        /// <summary>
        /// Returns the live member list of MyGuild, or null when there is no guild. Callers must
        /// handle null.
        /// </summary>
        public List<ClanMember> GetMemberList()
        {
            
            if(MyGuild != null)
            {
                return MyGuild.Members;
            }
            return null;
        }
        public IEnumerable<ClanGift> GetGuildGifts()
        {
            
            if(MyGuild != null && MyGuild.Gifts != null)
            {
                // The player's credential is compared with gift senders and claimers. Only the
                // part after the "fed_id:" prefix is kept, and a credential without that prefix
                // becomes an empty string.
                var myCredential = PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<PlayerProfileComponent>().Credential;
                myCredential = myCredential.StartsWith("fed_id:") ? myCredential.Substring("fed_id:".Length) : "";
                var myMember = MyGuild.Members.FirstOrDefault(x => x.AccountId == myCredential);
                // Lists gifts that still have days left, that were not sent by this player, and
                // that this player has not already claimed. The filter is lazy and reads
                // MyGuild.Gifts when enumerated.
                return MyGuild.Gifts.Where(x => !x.IsExpired(Scene) && x.From != myCredential && !x.ClaimedBy.Contains(myCredential));
            }
            return null;
        }

        /// <summary>
        /// Gives the bonus medals for a PvP win against a player from a different guild, when this
        /// player has the medal bonus perk. It scans the keep-level table in row order and returns
        /// the BonusMedal of the first row whose KeepLevel the enemy's keep reaches. For example,
        /// with rows at levels 10, 5 and 1 and an enemy keep of 7, the row at level 5 is used. Any
        /// other case returns 0.
        /// </summary>
        public int GetPVPMedalBonus()
        {
            int medalBonus = 0;
            AttackPhaseComponent attackPhase = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<AttackPhaseComponent>();

            if (attackPhase.IsPVP && HasPerk(GuildPerk.PerkMedalBonus))
            {
                // Passing true to GetPlayer fetches the opposing player, whose clan is compared
                // with this one.
                var enemyPlayer = PlayerProfileSceneExtentions.GetPlayer(Scene, true);
                ClanComponent enemyComp = enemyPlayer != null ? enemyPlayer.GetComponent<ClanComponent>() : null;

                if (enemyComp != null && enemyComp.HasGuild() && HasGuild() && (enemyComp.Id != Id))
                {
                    int enemyKeepLevel = enemyPlayer.GetComponent<PlayerProfileComponent>().KeepLevel;

                    int levelIndex = table.GetFieldIndex("KeepLevel");
                    int bonusMedal = table.GetFieldIndex("BonusMedal");

                    foreach (object[] row in table.Rows)
                    {
                        int keepLevel = Convert.ToInt32(row[levelIndex], CultureInfo.InvariantCulture);
                        if (enemyKeepLevel >= keepLevel)
                        {
                            return Convert.ToInt32(row[bonusMedal], CultureInfo.InvariantCulture);
                        }
                    }
                }
            }

            return medalBonus;
        }

        /// <summary>
        /// Returns four loot percentages indexed by ResourceType (gold, wood, stone and iron), all
        /// zero unless PvP is active, the loot bonus perk is held, and the two players are in
        /// different guilds.
        /// </summary>
        public List<int> GetPVPLootBonus()
        {
            List<int> lootPercentBonuses = new List<int>() { 0, 0, 0, 0 };
            AttackPhaseComponent attackPhase = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<AttackPhaseComponent>();

            if (attackPhase.IsPVP && HasPerk(GuildPerk.PerkLootBonus))
            {
                var enemyPlayer = PlayerProfileSceneExtentions.GetPlayer(Scene, true);
                ClanComponent enemyComp = enemyPlayer != null ? enemyPlayer.GetComponent<ClanComponent>() : null;

                if (enemyComp != null && enemyComp.HasGuild() && HasGuild() && (enemyComp.Id != Id))
                {
                    int enemyKeepLevel = enemyPlayer.GetComponent<PlayerProfileComponent>().KeepLevel;

                    int levelIndex = table.GetFieldIndex("KeepLevel");

                    int bonusGold = table.GetFieldIndex("BonusGold");
                    int bonusWood = table.GetFieldIndex("BonusWood");
                    int bonusStone = table.GetFieldIndex("BonusStone");
                    int bonusIron = table.GetFieldIndex("BonusIron");

                    // There is no early exit here. Every row whose KeepLevel the enemy reaches
                    // overwrites all four values, so the last such row in table order determines
                    // the result.
                    foreach (object[] row in table.Rows)
                    {
                        int keepLevel = Convert.ToInt32(row[levelIndex], CultureInfo.InvariantCulture);
                        if (enemyKeepLevel >= keepLevel)
                        {
                            lootPercentBonuses[ResourcesComponent.ResourceType.Gold.ToInt()] = Convert.ToInt32(row[bonusGold], CultureInfo.InvariantCulture);
                            lootPercentBonuses[ResourcesComponent.ResourceType.Wood.ToInt()] = Convert.ToInt32(row[bonusWood], CultureInfo.InvariantCulture);
                            lootPercentBonuses[ResourcesComponent.ResourceType.Stone.ToInt()] = Convert.ToInt32(row[bonusStone], CultureInfo.InvariantCulture);
                            lootPercentBonuses[ResourcesComponent.ResourceType.Iron.ToInt()] = Convert.ToInt32(row[bonusIron], CultureInfo.InvariantCulture);
                        }
                    }
                }
            }

            return lootPercentBonuses;
        }

        /// <summary>
        /// Reads RequestCooldownTime in seconds from the donator level table row whose Level equals
        /// DonatorLevel. It returns zero when the table is not loaded.
        /// </summary>
        public TimeSpan GetTroopsRequestWaitTimer()
        {
            if (donatorLevelTable != null)
            {
                return TimeSpan.FromSeconds(Convert.ToInt32(donatorLevelTable.GetCellByFieldValue<int>("Level", DonatorLevel, "RequestCooldownTime"), CultureInfo.InvariantCulture));
            }
            return TimeSpan.Zero;
        }
        /// <summary>
        /// Adds a flat amount of donator XP, read from the first row of the GuildDonationXP table,
        /// and returns that amount. When the table is absent, nothing is added and 0 is returned.
        /// </summary>
        public int AddDonatorXP(int foodDonated)
        {
            int donationPerUnit = 0;
            global::Ixtarex.Engine.Database.Table table;
            if (Database.Tables.TryGetValue("GuildDonationXP", out table))
            {
                donationPerUnit = Convert.ToInt32(table.Rows[0][table.GetFieldIndex("DonatorXP")],CultureInfo.InvariantCulture);
            }
            DonatorXP.Count += donationPerUnit;
            return donationPerUnit;
        }
        /// <summary>
        /// Turns the creation form dictionary into request arguments and sends them. A missing name
        /// or description becomes an empty string, missing emblem parts default to 1, and missing
        /// medal requirements default to 0.
        /// </summary>
        private void PrepareClanCreation(System.Collections.Generic.Dictionary<string, object> pendingClan)
        {
            string name = pendingClan.ContainsKey("guildName") ? pendingClan["guildName"].ToString() : "";
            string description = pendingClan.ContainsKey("guildDescription") ? pendingClan["guildDescription"].ToString() : "";

            int primary = 1;
            int secondary = 1;
            int symbol = 1;

            if (pendingClan.ContainsKey("guildEmblem"))
            {
                System.Collections.Generic.Dictionary<string, object> emblem = (System.Collections.Generic.Dictionary<string, object>)pendingClan["guildEmblem"];
                primary = emblem.ContainsKey("color") ? Convert.ToInt32(emblem["color"], CultureInfo.InvariantCulture) : 1;
                secondary = emblem.ContainsKey("pattern") ? Convert.ToInt32(emblem["pattern"], CultureInfo.InvariantCulture) : 1;
                symbol = emblem.ContainsKey("icon") ? Convert.ToInt32(emblem["icon"], CultureInfo.InvariantCulture) : 1;
            }

            // Approval is required only when guildRequestType equals owner_approved. Any other
            // value, or a missing key, leaves the guild open.
            bool approvalRequired = pendingClan.ContainsKey("guildRequestType") ? Convert.ToInt32(pendingClan["guildRequestType"], CultureInfo.InvariantCulture) == GuildMembership.owner_approved.ToInt() : false;
            int requiredMedals = pendingClan.ContainsKey("guildMedalRequirement") ? Convert.ToInt32(pendingClan["guildMedalRequirement"], CultureInfo.InvariantCulture) : 0;

            // The loading overlay is shown before the request is sent, so it covers the wait for
            // the portal's reply.
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_LOADING_PENDING",
                    new
                    {
                        ErrorText = "menu.LoadingState",
                    });
            }
            SendClanCreationRequestToGamePortal(name, description, approvalRequired,0, requiredMedals, primary, secondary, symbol);
        }
        /// <summary>
        /// Returns whether the boat perk is held. Without it, the "warship level required" error is
        /// shown only when a GuildBoatComponent with an UpgradeComponent exists in the Scene, but
        /// false is returned either way.
        /// </summary>
        private bool CheckHasBoat()
        {
            if (!HasPerk(GuildPerk.PerkBoat))
            {
                var GuildBoatComponent = global::System.Linq.Enumerable.FirstOrDefault(Scene.EnumerateActiveComponents<GuildBoatComponent>());
                if (GuildBoatComponent != null)
                {
                    UpgradeComponent upgrade = GuildBoatComponent.GetComponent<UpgradeComponent>();
                    if (upgrade != null)
                    {
                       // The level put into the message is the integer value of PerkBoat, which
                       // HasPerk uses as the required boat level.
                       string WarshipLevelRequired =  LocalizationManager.FormatString("menu.GuildWarshipLevelRequired",GuildPerk.PerkBoat.ToInt());
                       if (hud != null)
                        {
                            hud.DispatchEvent("SHOW_ERROR_MESSAGE",
                                            new
                                            {
                                                ErrorText = WarshipLevelRequired
                                            });
                        }
                    }
                }
                return false;
            }
            return true;
        }
        private bool NativeCanDonateTroops()
        {
            return HasPerk(GuildPerk.PerkDonateTroops);
        }
        /// <summary>
        /// Starts guild creation after checking the boat perk, that the player is not already in a
        /// guild, and that the name is not blank. If the cost is affordable, the request goes out
        /// at once. Otherwise a gem payment popup is shown, and creation waits for the
        /// ON_CLAN_CREATION_PAID event.
        /// </summary>
        public void NativeCreateGuild(Dictionary<string, object> clanInfo){
			if ( CheckHasBoat() )
			{
			
				if (HasGuild())
				{
					if (hud != null)
					{
						hud.DispatchEvent("ON_ERROR",
										  new
										  {
											  ErrorText = LocalizationManager.ResolveStringId("menu.GuildAlreadyIn"),
											  CancelText = LocalizationManager.ResolveStringId("menu.GuildErrorTitle")
											  
										  });
					}
					return;
				}

				string name = clanInfo.ContainsKey("guildName") ? clanInfo["guildName"].ToString() : "";

				if (string.IsNullOrWhiteSpace(name))
				{
					if (hud != null)
					{
						hud.DispatchEvent("SHOW_ERROR_MESSAGE",
										  new
										  {
											ErrorText = LocalizationManager.ResolveStringId("menu.EnterNameInvalid")
										  });
					}
					return;
				}

				CurrencyManagerComponent currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
				GemConverterComponent gemConverter = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<GemConverterComponent>();
				ResourcesComponent resources = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ResourcesComponent>();

				// Any earlier listener is removed before a new one is added, so repeated attempts
				// do not queue several creation callbacks.
				if (popupListener != null)
				{
					hud.RemoveEventListener(popupListener);
				}
				// The listener captures this call's clanInfo and removes itself after the first
				// payment event. This means one payment produces one creation request.
				popupListener = hud.AddEventListener("ON_CLAN_CREATION_PAID",
								(global::System.Action<System.Collections.Generic.Dictionary<string, object>>)( (listenerResult) =>
								{
									PrepareClanCreation(clanInfo);
									hud.RemoveEventListener(popupListener);
									popupListener = null;
								}));

				List<CurrencyAmount> cost = ClanCreationCost;

				// When the currency is already on hand, the listener registered just above is
				// dropped right away, because no payment event is needed.
				if (currencyManager.HasCurrency(cost))
				{
					PrepareClanCreation(clanInfo);
					hud.RemoveEventListener(popupListener);
					popupListener = null;
				}
				else
				{
					// Only the first cost entry is used for the shortfall. Its Currency string is
					// parsed case-insensitively into a ResourceType.
					ResourcesComponent.ResourceType resourceType = (ResourcesComponent.ResourceType)Enum.Parse(typeof(ResourcesComponent.ResourceType), ClanCreationCost[0].Currency, true);

					ProtectedInt currentAmount = resources.GetResource(resourceType).Count;

					List<object> cureenciesList = new List<object> { new {Type = resourceType.ToString().ToLower(), Cost = new { Needed = (int)(cost[0].Amount - currentAmount) } } };

					int[] resourcesNeeded = new int[4];
					// The shortfall goes into a four-slot array indexed by the resource type
					// before gem conversion. For example, a cost of 1000 with 400 held puts 600 in
					// that slot.
					resourcesNeeded[(int)resourceType] = (int)(cost[0].Amount - currentAmount);
					int gemCost = gemConverter.ConvertResourceToGem(resourcesNeeded);

					string create = LocalizationManager.ResolveStringId("menu.GuildCreateString");
					string guild = LocalizationManager.ResolveStringId("menu.GuildString");

					string notEnoughResourcesBody = LocalizationManager.FormatString("menu.NotEnoughResourcesConfirm", new object[] { create, guild, gemCost, HUDComponent.GetGemNameString(gemCost) });
					// The popup is given the same event name that the listener above waits on.
					// AllowConfirm compares the player's gems with the gem cost.
					hud.DispatchEvent("SHOW_PAYGEMS_POPUP", new
					{
						NotEnoughResourcesTitle = LocalizationManager.ResolveStringId("menu.MissingResourcesTitle"),
						NotEnoughResourcesBody = notEnoughResourcesBody,
						EventName = "ON_CLAN_CREATION_PAID",
						GemCost = new
						{
							Type = "gem",
							Cost = gemCost,
							AllowConfirm = (PlayerProfile.Gems > gemCost)
						},
						CureenciesList = cureenciesList,
						HasTransition = true,
						HasOverlay = false,
						IsHideButton = false
					});
				}
			}
        }
        /// <summary>
        /// Applies edited guild settings through EditClan. It parses the same fields as creation
        /// except the name, and it also passes guildMessage, which defaults to an empty string.
        /// </summary>
        public void NativeEditGuildInfo(System.Collections.Generic.Dictionary<string, object> clanInfo)
        {
            string description = clanInfo.ContainsKey("guildDescription") ? clanInfo["guildDescription"].ToString() : "";
            string minOfferList = clanInfo.GetValueOrDefault("guildMessage", string.Empty).ToString();

            int primary = 1;
            int secondary = 1;
            int symbol = 1;

            if (clanInfo.ContainsKey("guildEmblem"))
            {
                System.Collections.Generic.Dictionary<string, object> emblem = (System.Collections.Generic.Dictionary<string, object>)clanInfo["guildEmblem"];
                primary = emblem.ContainsKey("color") ? Convert.ToInt32(emblem["color"], CultureInfo.InvariantCulture) : 1;
                secondary = emblem.ContainsKey("pattern") ? Convert.ToInt32(emblem["pattern"], CultureInfo.InvariantCulture) : 1;
                symbol = emblem.ContainsKey("icon") ? Convert.ToInt32(emblem["icon"], CultureInfo.InvariantCulture) : 1;
            }

            bool approvalRequired = clanInfo.ContainsKey("guildRequestType") ? Convert.ToInt32(clanInfo["guildRequestType"], CultureInfo.InvariantCulture) == GuildMembership.owner_approved.ToInt() : false;
            int requiredMedals = clanInfo.ContainsKey("guildMedalRequirement") ? Convert.ToInt32(clanInfo["guildMedalRequirement"], CultureInfo.InvariantCulture) : 0;

            EditClan(description, approvalRequired, 0, requiredMedals, primary, secondary, symbol, minOfferList);
        }


    }
}
