/*
 * Turns rows of a spreadsheet-backed reward table into weighted random rewards for subclasses. The
 * table comes from Init or from rewardTableOverride, and GetTableToUse maps its column positions
 * into the index lists. GetRandomRewards filters rows through GetChance and
 * CheckSpecificValidityConditions, builds a RewardRow per row, drops rows whose rewards can't be
 * stored and draws rows by cumulative weight. RewardRow computes each description's RewardName and
 * Category, and Category drives the rule against picking the same kind twice. Between OnStart and
 * OnDestroy the component listens to the database's TablesLoaded event and re-inits the table on
 * reload.
 */
using Ixtarex.Engine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Game
{
    class RewardTableComponent : Component
    {
        /// <summary>
        /// One table row: its ID, its draw weight and the rewards it gives.
        /// </summary>
        public class RewardRow
        {
            public class RewardDescription
            {
                #region Fields
                public string RewardType;
                public int Amount;
                public string CardRarity;
                public string CardType;
                public string CardID;

                public RewardInfos Infos; // Set when parsed

                public string Category; // Same as above, just in string format for categorization
                #endregion

                #region Properties
                /// <summary>
                /// Maps a description to the name passed to Reward.GetInfos. For card types, CardID
                /// wins, then a parsable CardType, then a parsable CardRarity, then a plain random
                /// card. RewardType "UltimateCard" with CardID "X" gives "Card_X"; with only
                /// CardRarity "Legendary" it gives "Card_RandomUltimate"; with nothing set it gives
                /// "Card_Random". A CardType or CardRarity that fails to parse falls through to
                /// RewardType itself, as do all other types.
                /// </summary>
                internal string RewardName
                {
                    get
                    {
                        string prefix = null;

                        // Add prefixes for previously different card types
                        if (RewardType == "Card" || RewardType == "UltimateCard" || RewardType == "EnhancedCard")
                        { prefix = "Card_"; }

                        else if (RewardType == "VanguardAtkCard" || RewardType == "VanguardUltimateAtkCard")
                        { prefix = "VanguardAtkCard_"; }

                        else if (RewardType == "VanguardDefCard" || RewardType == "VanguardUltimateDefCard")
                        { prefix = "VanguardDefCard_"; }

                        if (prefix != null)
                        {
                            if (!String.IsNullOrEmpty(CardID)) { return prefix + CardID; }

                            else if (!String.IsNullOrEmpty(CardType))
                            {
                                CardManagerComponent.CardCategory cardType;
                                if (Enum.TryParse(CardType, out cardType))
                                {
                                    return prefix + "Random" + CardType;
                                }
                            }
                            else if (!String.IsNullOrEmpty(CardRarity))
                            {
                                CardManagerComponent.CardRarity cardRarity;
                                if (Enum.TryParse(CardRarity, out cardRarity))
                                {
                                    if (cardRarity == CardManagerComponent.CardRarity.Legendary)
                                    {
                                        return prefix + "RandomUltimate";
                                    }
                                    else
                                    {
                                        return prefix + "Random" + CardRarity;
                                    }
                                }
                            }
                            else
                            {
                                return prefix + "Random";
                            }
                        }

                        return RewardType;
                    }
                }
                #endregion

                #region Constructors
                public RewardDescription(string rewardType, int amount, string cardRarity = "", string cardType = "", string cardID = "")
                {
                    RewardType = rewardType;
                    Amount = amount;

                    CardRarity = cardRarity;
                    CardType = cardType;
                    CardID = cardID;
                }
                #endregion
            }

            #region Fields
            public string ID;
            public int Weight;
            public List<RewardDescription> Rewards;
            #endregion

            #region Methods
            /// <summary>
            /// Must run before a row is weighed or compared: GetRandomRewards reads Infos for
            /// storage checks and Category for duplicate checks.
            /// </summary>
            public void CreateRewardInfos(Scene scene)
            {
                // Create RewardInfo
                foreach (var reward in Rewards)
                {
                    reward.Infos = Reward.GetInfos(scene, reward.RewardName, reward.Amount);

                    // Set Categories
                    reward.Category = reward.Infos.Category.ToString();
                    // Category is refined so ultimate cards count as MagicDust and resource or
                    // capacity rewards count by their resource type, so rewards of different
                    // resource types count as distinct kinds.
                    switch (reward.Infos.Category)
                    {
                        case RewardInfos.RewardCategory.Card:
                            CardRewardInfos cardInfo = reward.Infos.Infos as CardRewardInfos;
                            if (cardInfo.IsUltimateCard(scene))
                            {
                                reward.Category = RewardInfos.RewardCategory.MagicDust.ToString();
                            }
                            break;
                        case RewardInfos.RewardCategory.Resource:
                        case RewardInfos.RewardCategory.CapacityPercentage:
                            ResourceRewardInfos resInfo = reward.Infos.Infos as ResourceRewardInfos;
                            reward.Category = resInfo.type.ToString();
                            break;
                        default:
                            break;
                    }
                }
            }

            public List<Reward> CreateRewards(Scene scene, GameObject player = null)
            {
                // Each description may expand into several Reward objects; all are flattened into
                // one list tagged with the row ID as loot.
                return Rewards.SelectMany(x => Reward.CreateRewards(x.Amount, x.RewardName, ID, Reward.FromType.Loot, scene, player)).ToList();
            }
            #endregion
        }

        public class RewardTableOverride
        {
            public string OverrideTableName
            {
                get; set;
            }
        }

        #region Fields
        /// <summary>
        /// When set, GetTableToUse looks up the named table on every call instead of using
        /// rewardTable.
        /// </summary>
        protected RewardTableComponent.RewardTableOverride rewardTableOverride = null;
        protected Database database = null;

        protected Database.Table rewardTable = null;
        protected string tableName = "";

        /// <summary>
        /// Parallel lists: entry i holds the column positions for the i-th reward of a row, with -1
        /// where a column is absent.
        /// </summary>
        protected List<int> RewardTypeFieldIndexes = new List<int>();
        protected List<int> AmountFieldIndexes = new List<int>();
        protected List<int> CardRarityFieldIndexes = new List<int>();
        protected List<int> CardTypeFieldIndexes = new List<int>();
        protected List<int> CardIDFieldIndexes = new List<int>();

        protected int IDFieldIndex;
        protected int MinKeepLevelFieldIndex;
        protected int MaxKeepLevelFieldIndex;
        /// <summary>
        /// Selects numbered column sets (RewardType1, Amount1, ...) instead of single unnumbered
        /// columns; read in GetTableToUse.
        /// </summary>
        public bool GiveMultipleRewardsPerRow { get; set; }
        #endregion

        #region Constructors
        protected RewardTableComponent()
        {
            database = Database.GetDatabase("Design/Siege_Data.xls");
        }
        #endregion

        #region Methods

        public override void OnStart()
        {
            base.OnStart();
            if (database != null)
            {
                // Paired with the unsubscribe in OnDestroy, so a destroyed component is not called
                // on reload.
                database.TablesLoaded += OnUpdateDatabase;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (database != null)
            {
                database.TablesLoaded -= OnUpdateDatabase;
            }
        }

        protected void Init(string rewardTableName)
        {
            rewardTable = InitTable(rewardTableName);
        }

        private Database.Table InitTable(string rewardTableName)
        {
            Database.Table newRewardTable = null;
            // An unknown name leaves the result null, which makes GetRandomRewards return only map
            // pieces, if asked for.
            database.Tables.TryGetValue(rewardTableName, out newRewardTable);
            // The name is kept even when the lookup fails, so OnUpdateDatabase retries it after
            // tables reload; an override lookup also records its name here.
            tableName = rewardTableName;
            return newRewardTable;
        }

        private Database.Table GetTableToUse()
        {
            Database.Table currentRewardTable;
            if (rewardTableOverride == null)
            {
                currentRewardTable = rewardTable;
            }
            else
            {
                currentRewardTable = InitTable(rewardTableOverride.OverrideTableName);
            }


            // Column positions are recomputed on each call, so they describe the table just
            // returned.
            if (currentRewardTable != null)
            {
                IDFieldIndex = currentRewardTable.GetFieldIndex("ID");
                MinKeepLevelFieldIndex = currentRewardTable.GetFieldIndex("MinKeepLevelRequired");
                MaxKeepLevelFieldIndex = currentRewardTable.GetFieldIndex("MaxKeepLevelRequired");

                RewardTypeFieldIndexes.Clear();
                AmountFieldIndexes.Clear();
                CardRarityFieldIndexes.Clear();
                CardTypeFieldIndexes.Clear();
                CardIDFieldIndexes.Clear();

                if (GiveMultipleRewardsPerRow)
                {
                    // Finds out how many reward columns the table provides

                    int i = 1;

                    // Probes numbered sets while the next RewardType column exists. With
                    // RewardType1 to RewardType3 present, three entries are added, and the probe
                    // for RewardType4 returns -1 and stops the loop.
                    do
                    {
                        RewardTypeFieldIndexes.Add(currentRewardTable.GetFieldIndex("RewardType" + i.ToString()));
                        AmountFieldIndexes.Add(currentRewardTable.GetFieldIndex("Amount" + i.ToString()));
                        CardRarityFieldIndexes.Add(currentRewardTable.GetFieldIndex("CardRarity" + i.ToString()));
                        CardTypeFieldIndexes.Add(currentRewardTable.GetFieldIndex("CardType" + i.ToString()));
                        CardIDFieldIndexes.Add(currentRewardTable.GetFieldIndex("CardID" + i.ToString()));

                        ++i;
                    }
                    while (currentRewardTable.GetFieldIndex("RewardType" + i.ToString()) != -1);

                    // Finding only RewardType1 counts as a misconfigured multi-reward table.
                    if (GiveMultipleRewardsPerRow && RewardTypeFieldIndexes.Count <= 1)
                        throw new InvalidOperationException("Cannot give multiple resources because the table is not setup properly");
                }
                else
                {
                    RewardTypeFieldIndexes.Add(currentRewardTable.GetFieldIndex("RewardType"));
                    AmountFieldIndexes.Add(currentRewardTable.GetFieldIndex("Amount"));
                    CardRarityFieldIndexes.Add(currentRewardTable.GetFieldIndex("CardRarity"));
                    CardTypeFieldIndexes.Add(currentRewardTable.GetFieldIndex("CardType"));
                    CardIDFieldIndexes.Add(currentRewardTable.GetFieldIndex("CardID"));
                }
            }

            return currentRewardTable;
        }

        /// <summary>
        /// The base weight is 0, which the row filter excludes, so a table yields no rows unless a
        /// subclass supplies weights.
        /// </summary>
        protected virtual int GetChance(object[] reward, Database.Table table)
        {
            return 0;
        }

        /// <summary>
        /// Returns the rewards of numberOfRewards picks (one row may yield several Reward objects),
        /// plus map pieces when addMapPieces is set. Without a table, or without enough distinct
        /// kinds, only the map pieces, if any, are returned.
        /// </summary>
        public List<Reward> GetRandomRewards(int numberOfRewards, bool allowDuplicateRewardType, bool addMapPieces = false, GameObject player = null)
        {
            List<Reward> rewards = new List<Reward>();

            Database.Table table = GetTableToUse();
            if (table != null)
            {
                List<string> rewardTypes = new List<string>();

                // Get all rows that have chance > 0

                // Remove rows that player does not fulfill conditions
                IEnumerable<object[]> validRows = table.Rows.Where(x => GetChance(x, table) > 0 && !String.IsNullOrEmpty(Convert.ToString(x[IDFieldIndex])));

                if (player == null) player = this.Scene.GetPlayer();

                validRows = CheckSpecificValidityConditions(validRows, table, player);

                // Rows with no usable reward, or with any reward the player can't store at its
                // real quantity, are dropped, and the rest are sorted by ascending weight.
                List<RewardRow> rewardRows =
                    validRows.Select(row =>
                    {
                        RewardRow r = new RewardRow
                        {
                            ID = Convert.ToString(row[IDFieldIndex]).Trim(),
                            Weight = GetChance(row, table), // rows with chance > 0
                            Rewards = new List<RewardRow.RewardDescription>()
                        };

                        int i = 0;
                        for (; i < RewardTypeFieldIndexes.Count; ++i)
                        {
                            string t = (row[RewardTypeFieldIndexes[i]] as string).Trim();
                            // A missing Amount column means 1; a blank type or an amount of 0 or
                            // less skips that reward slot.
                            int amount = AmountFieldIndexes[i] != -1 ? Convert.ToInt32(row[AmountFieldIndexes[i]], CultureInfo.InvariantCulture) : 1;

                            if (!String.IsNullOrEmpty(t) && amount > 0)
                            {
                                r.Rewards.Add(new RewardRow.RewardDescription(
                                    t,
                                    amount,
                                    CardRarityFieldIndexes[i] != -1 ? (row[CardRarityFieldIndexes[i]] as string).Trim() : "",
                                    CardTypeFieldIndexes[i] != -1 ? (row[CardTypeFieldIndexes[i]] as string).Trim() : "",
                                    CardIDFieldIndexes[i] != -1 ? (row[CardIDFieldIndexes[i]] as string).Trim() : ""));
                            }
                        }
                        r.CreateRewardInfos(Scene);
                        return r;
                    })
                    .Where(x => x.Rewards.Any() && x.Rewards.All(y => y.Infos.CanStore(y.Infos.GetRealQuantityToReward(y.Amount, Scene), Scene, player))).OrderBy(x => x.Weight).ToList();

                // Calculate total weight
                int totalWeight = 0;
                for (int i = 0; i < rewardRows.Count; ++i)
                {
                    // totalWeight sums only the rows that survived filtering, so the random range
                    // matches the walk below.
                    totalWeight += rewardRows[i].Weight;
                }

                // Select rewards
                bool valid = true;
                // Without duplicates, every pick needs a different first-reward Category, so there
                // must be at least numberOfRewards distinct ones. Asking for 3 when the rows span
                // only 2 categories draws nothing.
                if (!allowDuplicateRewardType)
                {
                    var types = rewardRows.Select(x =>x.Rewards[0].Category).Distinct().ToList();
                    valid = types.Count >= numberOfRewards;
                }

                if ((rewardRows.Count > 0) && valid)
                {
                    for (int j = 0; j < numberOfRewards; )
                    {
                        int current = 0;
                        // Cumulative weight walk: with weights 10 and 30 (total 40), random 0-9
                        // selects the first row and 10-39 the second.
                        int random = Scene.Commander.Random.Next(0, totalWeight);
                        for (int i = 0; i < rewardRows.Count; ++i)
                        {
                            current += rewardRows[i].Weight;
                            if (current > random)
                            {
                                // Rewards are created before the duplicate check, even for a pick
                                // that is then rejected.
                                List<Reward> validRewards = rewardRows[i].CreateRewards(Scene, player);

                                // Check if matching reward type is already choosen, is so, try again
                                if (allowDuplicateRewardType || !rewardTypes.Contains(rewardRows[i].Rewards[0].Category))
                                {
                                    if (AreRewardsValid(validRewards, player, true))
                                    {
                                        rewards.AddRange(validRewards);

                                        ++j;
                                        rewardTypes.Add(rewardRows[i].Rewards[0].Category);
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }

            // Map pieces are added independently of the table, through a synthetic row whose Map
            // reward uses the drawn count.
            if (addMapPieces)
            {
                int mapPieces = CreateRandomNumberOfMapPieces();
                RewardRow fakeRow = new RewardRow()
                {
                    ID = "MapPieces",
                    Rewards = new List<RewardRow.RewardDescription>()
                  {
                      new RewardRow.RewardDescription(
                          "Map",
                          mapPieces)
                  }
                };
                rewards.AddRange(fakeRow.CreateRewards(Scene));
            }
            return rewards;
        }

        protected virtual IEnumerable<object[]> CheckSpecificValidityConditions(IEnumerable<object[]> validRows, Database.Table table, GameObject currentPlayer)
        {
            // Tables with neither keep-level column are not filtered.
            if (MinKeepLevelFieldIndex == -1 && MaxKeepLevelFieldIndex == -1)
            {
                return validRows;
            }
            else
            {
                var currentPlayerProfile = currentPlayer != null ? currentPlayer.GetComponent<PlayerProfileComponent>() : null;

                return validRows.Where(x =>
                                {
                                    // Missing bounds default to 1 and 20. For example, min 3 and
                                    // max 5 keep the row for keep level 4, and a missing profile
                                    // removes every row.
                                    int minLevel = 1;
                                    if (MinKeepLevelFieldIndex != -1) minLevel = Convert.ToInt32(x[MinKeepLevelFieldIndex], CultureInfo.InvariantCulture);

                                    int maxLevel = 20;
                                    if (MaxKeepLevelFieldIndex != -1) maxLevel = Convert.ToInt32(x[MaxKeepLevelFieldIndex], CultureInfo.InvariantCulture);

                                    return currentPlayerProfile != null && currentPlayerProfile.KeepLevel >= minLevel && currentPlayerProfile.KeepLevel <= maxLevel;
                                });
            }
        }

        public int CreateRandomNumberOfMapPieces()
        {
            Database.Table mapsTable;
            if (database.Tables.TryGetValue("PVPMaps", out mapsTable))
            {
                int mapAmountIndex = mapsTable.GetFieldIndex("MapAmount");
                int weightIndex = mapsTable.GetFieldIndex("WeightLoot");

                // Only rows with a positive WeightLoot take part; each offers its MapAmount as the
                // value to draw by weight.
                List<WeightObject<int>> weights = mapsTable.Rows
                    .Where(row => Convert.ToInt32(row[weightIndex], CultureInfo.InvariantCulture) > 0)
                    .Select(row => new WeightObject<int>
                    {
                        Value = Convert.ToInt32(row[mapAmountIndex], CultureInfo.InvariantCulture),
                        Weight = Convert.ToInt32(row[weightIndex], CultureInfo.InvariantCulture)
                    })
                    .ToList();

                if (weights.Any())
                {
                    return Ixtarex.Engine.WeightCalculator.GetWeight<int>(Scene, weights).Value;
                }
            }
            // Returns 0 when the PVPMaps table is missing or no row has weight.
            return 0;
        }

        protected List<Reward> ValidateRewardList(List<Reward> rewards, bool randomReward)
        {
            // The scene's player is fetched again for each reward in this filter.
            return rewards.Where(x => IsRewardValid(x, this.Scene.GetPlayer(), randomReward)).ToList();
        }

        protected bool AreRewardsValid(List<Reward> rewards, GameObject player, bool randomReward)
        {
            return rewards.All(x => IsRewardValid(x, player, randomReward));
        }

        protected bool IsRewardValid(Reward reward, GameObject player, bool randomReward)
        {
            // Non-random rewards always pass; random ones must fit the player's storage.
            return !randomReward || reward.CanStore(Scene, player);
        }

        protected virtual void OnUpdateDatabase(object sender, System.EventArgs e)
        {
            // Re-reads tableName from the reloaded tables, replacing rewardTable.
            Init(tableName);
        }
        #endregion
    }
}
