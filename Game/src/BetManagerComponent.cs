/*
 * Offers each player a wager before a PVP duel and pays its rewards after a win. SuggestBet picks
 * a row by weight from the "Bet" table, using only rows that fit the player's keep level, and
 * turns it into a cost and a list of rewards. The HUD reads and answers the offer through native
 * functions overridden in OnStart. UpdateCountdownTimer, driven by OnConstantUpdate, moves the
 * flow along once both players have decided or time runs out, starts the battle phase, and later
 * shows the bet widget. OnAttackResults records won rewards per battle. At the next build phase
 * OnPostStart claims those rewards and resets the state and timers, using the table, multiplier
 * and components that OnStart loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Game.Components.Utils;
using Ixtarex.Engine;
using static Ixtarex.Engine.Database;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Game
{
    /// <summary>
    /// Runs in headless mode as well. A player object can carry one of these components, and each
    /// one reads the other player's IsBetActive and IsBetDeclined to decide when the countdown ends
    /// and whether the multiplier applies.
    /// </summary>
    [Component("Game Specific/Bet Manager")]
    [KeepInHeadlessMode(true)]
    [Scriptable]
    class BetManagerComponent : PropertyTableComponent
    {
        /// <summary>
        /// Holds the column indices of the given table
        /// </summary>
        class ColumnsIds
        {
            /// <summary>
            /// Column indices for one reward slot. Slot n reads the columns named with n appended,
            /// so slot 2 uses "RewardType2", "Amount2", "CardType2" and so on.
            /// </summary>
            public class RewardIds
            {
                public readonly int Type;
                public readonly int Amount;
                public readonly int CardType;
                public readonly int CardRarity;
                public readonly int CardID;

                public RewardIds(Ixtarex.Engine.Database.Table table, int index)
                {
                    Type = table.GetFieldIndex("RewardType" + index);
                    Amount = table.GetFieldIndex("Amount" + index);
                    CardType = table.GetFieldIndex("CardType" + index);
                    CardRarity = table.GetFieldIndex("CardRarity" + index);
                    CardID = table.GetFieldIndex("CardID" + index);
                }
            }

            /// <summary>
            /// Reward slots are numbered 1 to 3 as column-name suffixes.
            /// </summary>
            private static readonly int NUM_REWARD_COL = 3;
            private List<RewardIds> rewardIds;
            public List<RewardIds> AllRewardIds { get { return rewardIds; } }

            public readonly int Id;
            public readonly int CostType;
            public readonly int CostAmount;
            public readonly int Weight;
            public readonly int MinKeepLevelRequired;
            public readonly int MaxKeepLevelRequired;

            /// <summary>
            /// Resolves every index once so rows can later be read by position. The slots are added
            /// in order, so AllRewardIds[0] holds suffix 1.
            /// </summary>
            public ColumnsIds(Ixtarex.Engine.Database.Table table)
            {
                Id = table.GetFieldIndex("ID");
                CostType = table.GetFieldIndex("CostType");
                CostAmount = table.GetFieldIndex("CostAmount");
                Weight = table.GetFieldIndex("Weight");
                MinKeepLevelRequired = table.GetFieldIndex("MinKeepLevelRequired");
                MaxKeepLevelRequired = table.GetFieldIndex("MaxKeepLevelRequired");

                rewardIds = new List<RewardIds>();
                for (int i = 1; i <= NUM_REWARD_COL; i++)
                {
                    rewardIds.Add(new RewardIds(table, i));
                }
            }
        }

        /// <summary>
        /// The cost and rewards of one offer. Reward quantities stay at their base table amounts,
        /// and scaling by the multiplier happens only on temporary copies.
        /// </summary>
        public class BetInfo
        {
            public CurrencyAmount Cost { get; set; }
            public List<Reward> Rewards { get; set; }

            public BetInfo(CurrencyAmount cost, List<Reward> rewards)
            {
                Cost = cost;
                Rewards = rewards;
            }

            public BetInfo() {}
        }

        /// <summary>
        /// The shape sent to the HUD: value is the base real quantity and bonusValue is the
        /// quantity after the multiplier is applied.
        /// </summary>
        public class FlashBetReward
        {
            public string type { get; set; }
            public int value { get; set; }
            public int bonusValue { get; set; }
        }

        private AttackPhaseComponent attackPhase;

        [DoNotSerialize]
        [PassCheckSum]
        public State CurrentState { get; set; }

        /// <summary>
        /// Stays null until SuggestBet finds a valid row in a PVP duel attack phase. Every accept,
        /// display and reward path checks it first.
        /// </summary>
        [DoNotSerialize]
        public BetInfo SuggestedBet { get; set; } // Current bet info suggested to players

        /// <summary>
        /// Set true only in BetCommand after the cost is removed. The other player's component
        /// reads it through GetIsOpponentBetActive and UpdateCountdownTimer.
        /// </summary>
        public bool IsBetActive { get; set; }
        public bool IsBetDeclined { get; set; }
        /// <summary>
        /// Won rewards grouped by battle id. The list is emptied when the profile raises its
        /// old-tracking-cleared event.
        /// </summary>
        public List<BattleRewards> BetRewardsPerBattle { get; set; }
        /// <summary>
        /// Evaluated lazily, so each enumeration reflects the current contents of
        /// BetRewardsPerBattle.
        /// </summary>
        public IEnumerable<Reward> AllBetRewards { get { return BetRewardsPerBattle.SelectMany(x => x.Rewards); } }

        /// <summary>
        /// Filled on every rewarded victory, even without an active bet, and emptied once the
        /// public GetRewardsInfoToDisplay hands the rewards to the HUD.
        /// </summary>
        private List<Reward> pendingRewardsToDisplay { get; set; }

        private Ixtarex.Engine.Database.Table betsTable = null;
        private ColumnsIds betsColumnIds = null;
        private PlayerProfileComponent playerProfile = null;
        private CurrencyManagerComponent currencyManager = null;

        [PassCheckSum]
        [DoNotSerialize]
        public ConstantTime CountdownTimer { get; private set; }

        /// <summary>
        /// Set to 5 seconds at the build phase and counted down only in DelayBeforeWidget.
        /// </summary>
        [PassCheckSum]
        [DoNotSerialize]
        public Time WidgetDelayTimer { get; private set; }

        public bool CheatDisableBet { get; private set; }

        /// <summary>
        /// Defaults to 1.0 unless the BetMultiplier table provides a value in OnStart.
        /// </summary>
        public float BetMultiplier { get; private set; }

        /// <summary>
        /// The collections start empty so that AllBetRewards and OnAttackResults can run before any
        /// reward exists.
        /// </summary>
        public BetManagerComponent()
        {
            DatabasePath = "Design/Siege_Data.xls";
            Table = "Bet";

            SuggestedBet = null;

            BetRewardsPerBattle = new List<BattleRewards>();
            pendingRewardsToDisplay = new List<Reward>();

            CountdownTimer = ConstantTime.FromSeconds(10);
            CheatDisableBet = false;
        }

        public override void OnStart()
        {
            base.OnStart();

            // Column indices are resolved only when the Bet table is present.
            if (Database.Tables.TryGetValue("Bet", out betsTable))
                betsColumnIds = new ColumnsIds(betsTable);

            BetMultiplier = 1.0f;
            Ixtarex.Engine.Database.Table multipliersTable;
            if (Database.Tables.TryGetValue("BetMultiplier", out multipliersTable))
            {
                // The MultiplierValue cell of row ID 1 is read as an int and then converted, so it
                // carries whole numbers only; a cell of 2 gives 2.0f.
                BetMultiplier = Convert.ToSingle(multipliersTable.GetCellByFieldValue<int>("ID", 1, "MultiplierValue"), CultureInfo.InvariantCulture);
            }

            // The profile hook is made only when GetPlayer(false) returns a player. Otherwise
            // playerProfile stays null, and NativeGetBetInfo then reports a streak of 0.
            if (Scene.GetPlayer(false) != null)
            {
                playerProfile = GetComponent<PlayerProfileComponent>();
                playerProfile.OnOldBattleTrackingInfosCleared += OnOldBattleTrackingInfosCleared;
            }

            var gameplayObj = Scene.GetGameplay();
            currencyManager = gameplayObj.GetComponent<CurrencyManagerComponent>();

            var hudcomp = gameplayObj.GetComponent<HUDComponent>();
            if (hudcomp != null)
            {
                // The five HUD functions are bound only on the client player's own object. OnStop
                // removes the same five.
                if (Scene.GetClientPlayer() == GameObject)
                {
                    hudcomp.OverrideNativeFunction("NativeGetBetInfo", new Func<object>(NativeGetBetInfo), true);
                    hudcomp.OverrideNativeFunction("NativeAcceptBet", new Func<bool>(NativeAcceptBet), true);
                    hudcomp.OverrideNativeFunction("NativeDeclineBet", new Func<bool>(NativeDeclineBet), true);
                    hudcomp.OverrideNativeFunction("NativeGetBetCountdownTimer", new Func<object>(NativeGetBetCountdownTimer), true);
                    hudcomp.OverrideNativeFunction("NativeGetBetWidgetInfo", new Func<object>(NativeGetBetWidgetInfo), true);
                }
            }

            attackPhase = gameplayObj.GetComponent<AttackPhaseComponent>();
            // Only the client player listens for battle phase changes, and the handler checks this
            // again.
            if (attackPhase != null && Scene.GetClientPlayer() == GameObject)
            {
                attackPhase.OnBattlePhaseChange += attackPhase_OnBattlePhaseChange;
            }

            //In the server OnPostStart will never be called
            AllBetRewards.ForEach(x => x.ParseInfos(Scene));
        }

        /// <summary>
        /// Keeps the stored battle rewards in step with the profile tracking list that OnPostStart
        /// copies them into.
        /// </summary>
        private void OnOldBattleTrackingInfosCleared(object sender, System.EventArgs e)
        {
            BetRewardsPerBattle.Clear();
        }

        /// <summary>
        /// In the build phase this claims the stored rewards before the reset below. Claimed
        /// rewards stay in BetRewardsPerBattle.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            var currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            var currentMissionType = Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType;

            if (currentPhase == PhaseComponent.Phase.Build)
            {
                if (AllBetRewards.Any())
                {
                    //Claim all previous betrewards immediately, to avoid desynchs
                    foreach (var reward in AllBetRewards.Where(x => x.CanClaim(Scene)))
                    {
                        reward.Claim(Scene, GameObject);
                    }

					// For Build missions, each battle's reward list is attached to the tracking
					// entry with the same battle id. Entries with no match are skipped.
					if(currentMissionType == PhaseComponent.MissionType.Build)
					{
						foreach (var betReward in BetRewardsPerBattle)
						{
							var tracking = playerProfile.OldBattlesTrackingInfos.FirstOrDefault(x => x.BattleId == betReward.BattleID);
							if (tracking != null)
							{
								tracking.BetRewards = betReward.Rewards;
							}
						}
					}
                }
            }

            // Only the attack phase of a PVP duel draws a new offer. The rewards are parsed so
            // that display code has their infos.
            if (currentPhase == PhaseComponent.Phase.Attack && currentMissionType == PhaseComponent.MissionType.PVPDuel)
            {
                SuggestBet();

                if (SuggestedBet != null)
                {
                    SuggestedBet.Rewards.ForEach(x => x.ParseInfos(Scene));
                }
            }

            // Returns to Idle, because StartBetFlow acts only from Idle. Resetting the flags and
            // timers keeps the previous duel's decision from carrying into the next one.
            if (currentPhase == PhaseComponent.Phase.Build)
            {
                IsBetActive = false;
                CurrentState = State.Idle;
                IsBetDeclined = false;
                CountdownTimer = ConstantTime.FromSeconds(10);
                WidgetDelayTimer = Time.FromSeconds(5);
            }
        }

        /// <summary>
        /// Unhooks what OnStart bound and resets the state. If the phase handler already removed
        /// itself, removing it again from the event has no effect.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            var gameplayObj = Scene.GetGameplay();

            var hudcomp = gameplayObj.GetComponent<HUDComponent>();
            if (hudcomp != null)
            {
                hudcomp.RemoveNativeFunctionOverride(new Func<object>(NativeGetBetInfo));
                hudcomp.RemoveNativeFunctionOverride(new Func<bool>(NativeAcceptBet));
                hudcomp.RemoveNativeFunctionOverride(new Func<bool>(NativeDeclineBet));
                hudcomp.RemoveNativeFunctionOverride(new Func<object>(NativeGetBetCountdownTimer));
                hudcomp.RemoveNativeFunctionOverride(new Func<object>(NativeGetBetWidgetInfo));
            }

            if (attackPhase != null)
            {
                attackPhase.OnBattlePhaseChange -= attackPhase_OnBattlePhaseChange;
            }

            if (playerProfile != null)
            {
                playerProfile.OnOldBattleTrackingInfosCleared -= OnOldBattleTrackingInfosCleared;
            }


            CurrentState = State.Idle;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
        }

        /// <summary>
        /// The countdown runs on the fixed-step update and subtracts ConstantDeltaTime.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            UpdateCountdownTimer();
        }

        /// <summary>
        /// Chooses the next state from whether an offer exists. Countdown leads StartBetFlow to
        /// show the menu, and WaitForBattleStart leads it to start the battle directly. It returns
        /// true in both cases.
        /// </summary>
        public bool SuggestBetCommand()
        {
            bool isLocalDefender = (GameObject == Scene.GetPlayer(true));

            if (SuggestedBet != null)
            {
                CurrentState = State.Countdown;
            }
            else
            {
                CurrentState = State.WaitForBattleStart;
            }

            return true;
        }

        /// <summary>
        /// Checks for an offer and checks that the player can pay before sending the command. The
        /// command goes through Command or DefenderCommand depending on whether this object is
        /// GetPlayer(true). The cost is removed and the bet marked active only after that call
        /// succeeds; any failure returns false and leaves the state as it was.
        /// </summary>
        [RPC]
        public bool BetCommand()
        {
            if (SuggestedBet == null)
                return false;

            bool isLocalDefender = (GameObject == Scene.GetPlayer(true));

            // The currency calls take a list, so the single cost is wrapped in one.
            var betCost = new List<CurrencyAmount>() { SuggestedBet.Cost };
            if (!currencyManager.HasCurrency(betCost, GameObject, false))
                return false;

            if (!isLocalDefender)
            {
                if (!this.Command("BetCommand"))
                    return false;
            }
            else
            {
                if (!this.DefenderCommand("BetCommand"))
                    return false;
            }

            // Tracking is reported only for the client's own player and not in headless mode.
            if (!Scene.Headless && this.GameObject == Scene.GetClientPlayer())
            {
                GetComponent<GameTrackingManagerComponent>().OnPlaceBet(betCost);
            }

            currencyManager.RemoveCurrency(betCost, GameObject, false);
            IsBetActive = true;

            CurrentState = State.BetAccepted;

            return true;
        }

        [RPC]
        public bool BetDeclineCommand()
        {
            bool isLocalDefender = (GameObject == Scene.GetPlayer(true));

            if (!isLocalDefender)
            {
                if (!this.Command("BetDeclineCommand"))
                    return false;
            }
            else
            {
                if (!this.DefenderCommand("BetDeclineCommand"))
                    return false;
            }

            CurrentState = State.BetDeclined;
            IsBetDeclined = true;

            return true;
        }

        /// <summary>
        /// The multiplier applies only when the other player's bet is active. For example, Qty 100
        /// with multiplier 2 creates rewards for 200, and the cast truncates, so 15 times 1.5 gives
        /// 22. A battle entry is created on any rewarded victory, even when this bet is inactive,
        /// so that the display call below can find it.
        /// </summary>
        public void OnAttackResults(bool isVictory)
        {
            var streakMultiplier = GetIsOpponentBetActive() ? BetMultiplier : 1f;
            var battleReward = BetRewardsPerBattle.FirstOrDefault(x => x.BattleID == attackPhase.BattleId);
            if (isVictory && SuggestedBet != null && SuggestedBet.Rewards.Count > 0)
            {
                if (battleReward == null)
                {
                    battleReward = new BattleRewards(attackPhase.BattleId);
                    BetRewardsPerBattle.Add(battleReward);
                }

                foreach (var reward in SuggestedBet.Rewards)
                {
                    // Qty is scaled for this battle and then restored, so SuggestedBet keeps its
                    // base amounts for display and for any later result call; the rewards stored
                    // and displayed are made anew at the scaled amount.
                    var backupQty = reward.Qty;

                    reward.Qty = (int)(reward.Qty * streakMultiplier);
                    var wonRewards = Reward.CreateRewards(reward.Qty, reward.Name, reward.Message, reward.From, Scene, GameObject).ToList();
                    if (IsBetActive)
                    {
                        battleReward.Rewards.AddRange(wonRewards);
                    }
                    pendingRewardsToDisplay.AddRange(wonRewards);

                    reward.Qty = backupQty;
                }
            }
        }

        /// <summary>
        /// Converts the row's cost type and amount into a real currency name and quantity through
        /// the reward infos, and reads the rewards from the same row. When no row is valid,
        /// SuggestedBet is left unchanged and false is returned.
        /// </summary>
        private bool SuggestBet()
        {
            int rowIndex = PickRandomBet();
            if (rowIndex >= 0)
            {
                var row = betsTable.Rows[rowIndex];

                var costType = row[betsColumnIds.CostType].ToString();
                var costAmount = Convert.ToInt32(row[betsColumnIds.CostAmount], CultureInfo.InvariantCulture);

                var rewardInfos = Reward.GetInfos(Scene, costType, costAmount);
                SuggestedBet = new BetInfo(
                    new CurrencyAmount()
                    {
                        Currency = rewardInfos.GetRealName(costType),
                        Amount = rewardInfos.GetRealQuantityToReward(costAmount, Scene, GameObject),
                    },
                    GetRewards(row));
            }

            return rowIndex >= 0;
        }

        /// <summary>
        /// Makes a weighted pick and returns an index into betsTable.Rows, or -1 when no row is
        /// valid. With weights [3,5,2] the total is 10: a draw of 0 to 2 picks the first row, 3 to
        /// 7 the second, and 8 to 9 the third. When the total is above 0, a row of weight 0 is
        /// never picked.
        /// </summary>
        public int PickRandomBet()
        {
            var validRows = GetValidRows();
            // weights[i] belongs to validRows[i].
            var weights = new List<int>(validRows.Count);
            if (validRows.Count == 0)
                return -1;

            foreach (var row in validRows)
                weights.Add(Convert.ToInt32(betsTable.Rows[row][betsColumnIds.Weight], CultureInfo.InvariantCulture));


            int totalWeight = weights.Sum();

            var chosenValue = Scene.Commander.Random.Next(0, totalWeight);

            var index = 0;

            var cumulativeWeight = 0;

            // The loop stops at the last index, so the index can never run past the list.
            while (index < weights.Count - 1 && cumulativeWeight + weights[index] <= chosenValue)
            {
                cumulativeWeight = cumulativeWeight + weights[index];
                ++index;
            }

            return validRows[index];
        }

        /// <summary>
        /// The level range is inclusive: min 3 and max 5 accept levels 3, 4 and 5. The row also
        /// needs at least one reward, and every reward must be storable for this player.
        /// </summary>
        private bool IsValidRow(object[] row)
        {
            int minKeepLevelRequired = Convert.ToInt32(row[betsColumnIds.MinKeepLevelRequired], CultureInfo.InvariantCulture);
            int maxKeepLevelRequired = Convert.ToInt32(row[betsColumnIds.MaxKeepLevelRequired], CultureInfo.InvariantCulture);
            int keepLevel = GameObject.GetComponent<PlayerProfileComponent>().KeepLevel;

            //Is in range?
            if (keepLevel < minKeepLevelRequired || keepLevel > maxKeepLevelRequired)
                return false;

            var rewards = GetRewards(row);
            return rewards.Count > 0 && rewards.All(x => x.CanStore(Scene, GameObject));
        }

        /// <summary>
        /// Builds reward objects for every row it checks, and returns table indices in table order.
        /// </summary>
        private List<int> GetValidRows()
        {
            List<int> validRows = new List<int>();
            for (int i = 0; i < betsTable.Rows.Length; ++i)
            {
                if (IsValidRow(betsTable.Rows[i]))
                {
                    validRows.Add(i);
                }
            }
            return validRows;
        }

        /// <summary>
        /// Skips a slot whose amount is 0 or less, or whose type is empty or "null" in any case.
        /// Slots with the same type are merged when the created reward's category text equals the
        /// type. For example, Gold 50 in slot 1 and Gold 25 in slot 3 become one reward of 75.
        /// </summary>
        private List<Reward> GetRewards(object[] row)
        {
            var rewards = new List<Reward>();
            for (int i = 0; i < betsColumnIds.AllRewardIds.Count; i++)
            {
                var rewardIds = betsColumnIds.AllRewardIds[i];
                var rewardType = row[rewardIds.Type].ToString();
                var rewardAmount = Convert.ToInt32(row[rewardIds.Amount], CultureInfo.InvariantCulture);
                if (rewardAmount <= 0 || string.IsNullOrEmpty(rewardType) || rewardType.ToLower() == "null")
                    continue;

                {
                    var reward = rewards.Where(x => x.Infos.Category.ToString() == rewardType).FirstOrDefault();
                    if (reward != null)
                    {
                        reward.Qty += rewardAmount;
                    }
                    else
                    {
                        // A one-entry RewardRow with an empty ID, so creation goes through
                        // RewardTableComponent. Card rarity, type and id are passed as text.
                        var rewardRow = new RewardTableComponent.RewardRow()
                        {
                            ID = "",
                            Rewards = new List<RewardTableComponent.RewardRow.RewardDescription>() { new RewardTableComponent.RewardRow.RewardDescription(rewardType, rewardAmount,
                            row[rewardIds.CardRarity].ToString(), row[rewardIds.CardType].ToString(), row[rewardIds.CardID].ToString()) },
                        };

                        rewards.AddRange(rewardRow.CreateRewards(Scene, GameObject));
                    }
                }
            }

            return rewards;
        }

        /// <summary>
        /// Returns null when there is no offer. The streak shown is the next win: 2 current wins
        /// display as 3. The bonus always uses BetMultiplier, whether or not the opponent has bet.
        /// </summary>
        private object NativeGetBetInfo()
        {
            var gameplayObj = Scene.GetGameplay();

            if (SuggestedBet == null)
            {
                return null;
            }

            var streak = playerProfile != null ? playerProfile.LivePvPWinningStreak + 1 : 0;
            var ret = new
            {
                rewards = new List<FlashBetReward>(),
                cost = currencyManager.CurrencyToFlashButton(SuggestedBet.Cost, GameObject),
                betMultiplier = BetMultiplier,
                streak = streak
            };

            GetRewardsInfoToDisplay(SuggestedBet.Rewards, ret.rewards, BetMultiplier);
            return ret;
        }

        /// <summary>
        /// Acts only once a battle entry exists for the current battle. The pending rewards were
        /// already scaled in OnAttackResults, so the multiplier is 1. Clearing the list afterwards
        /// means each won reward is listed once.
        /// </summary>
        public void GetRewardsInfoToDisplay(List<FlashBetReward> outRewards)
        {
            var battleReward = BetRewardsPerBattle.FirstOrDefault(x => x.BattleID == attackPhase.BattleId);
            if (battleReward != null)
            {
                GetRewardsInfoToDisplay(pendingRewardsToDisplay, outRewards, 1f);
                pendingRewardsToDisplay.Clear();
            }
        }

        /// <summary>
        /// Finds the other player by passing whether this object is GetPlayer(false), the same
        /// lookup UpdateCountdownTimer uses. Returns false when that player or its component is
        /// missing.
        /// </summary>
        public bool GetIsOpponentBetActive()
        {
            var defender = Scene.GetPlayer((GameObject == Scene.GetPlayer(false)));
            var defenderBetComp = defender?.GetComponent<BetManagerComponent>();
            bool isDefenderBetActive = defenderBetComp?.IsBetActive ?? false;
            return isDefenderBetActive;
        }




        /// <summary>
        /// Scales Qty temporarily and restores it, as OnAttackResults does. With Qty 10 and
        /// multiplier 1.5, value comes from 10 and bonusValue from 15.
        /// </summary>
        private void GetRewardsInfoToDisplay(List<Reward> inRewards, List<FlashBetReward> outRewards, float streakMultiplier = 1f)
        {
            foreach (var defenderReward in inRewards)
            {
                var rewardAmount = defenderReward.GetRealQuantityToReward(Scene, null);
                var backupQty = defenderReward.Qty;
                defenderReward.Qty = (int)(defenderReward.Qty * streakMultiplier);
                var rewardAmountWithStreak = defenderReward.GetRealQuantityToReward(Scene, null);
                defenderReward.Qty = backupQty;
                var flashReward = new FlashBetReward()
                {
                    type = defenderReward.GetFlashName(),
                    value = rewardAmount,
                    bonusValue = rewardAmountWithStreak
                };
                outRewards.Add(flashReward);
            }
        }


        // Native methods

        private bool NativeAcceptBet()
        {
            if (CurrentState == State.Countdown)
            {
                BetCommand();
            }

            return IsBetActive;
        }

        /// <summary>
        /// Mirrors NativeAcceptBet for a decline.
        /// </summary>
        private bool NativeDeclineBet()
        {
            if (CurrentState == State.Countdown)
            {
                BetDeclineCommand();
            }

            return IsBetDeclined;
        }

        /// <summary>
        /// The state turns "red" once CountdownTimer.Seconds is 3 or less.
        /// </summary>
        private object NativeGetBetCountdownTimer()
        {
            //Display the time left before going to the battle
            return new
            {
                time = Game.Components.Utils.DateTimeUtil.FormatTime(CountdownTimer),
                state = CountdownTimer.Seconds > 3 ? "normal" : "red"
            };
        }

        /// <summary>
        /// Gives the widget both players' active flags.
        /// </summary>
        private object NativeGetBetWidgetInfo()
        {
            bool isOpponentBetActive = GetIsOpponentBetActive();
            var ret = new
            {
                playerHasActiveBet = IsBetActive,
                opponentHasActiveBet = isOpponentBetActive
            };

            return ret;
        }

        /// <summary>
        /// On the DuelBattle phase, moves from WaitForBattleStart to DelayBeforeWidget and then
        /// unsubscribes, so the widget delay starts at most once per start. In other phases or
        /// states the handler stays subscribed.
        /// </summary>
        private void attackPhase_OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            if (Scene.GetClientPlayer() != GameObject)
                return;

            if (newPhase == AttackPhaseComponent.BattlePhase.DuelBattle)
            {
                if (CurrentState == State.WaitForBattleStart)
                {
                    CurrentState = State.DelayBeforeWidget;
                    attackPhase.OnBattlePhaseChange -= attackPhase_OnBattlePhaseChange;
                }
            }
        }

        public enum BetStatusEnum
        {
            None,
            Accepted,
            Declined,
            NoDecision
        }

        /// <summary>
        /// The usual path is Idle, then Countdown or WaitForBattleStart, then BetAccepted or
        /// BetDeclined, then WaitForBattleStart, DelayBeforeWidget and Finished.
        /// </summary>
        public enum State
        {
            Idle,
            SearchBetInfo,
            Countdown,
            BetAccepted,
            BetDeclined,
            WaitForBattleStart,
            DelayBeforeWidget,
            Finished
        }

        /// <summary>
        /// Updates the UI countdown timer and if expired forces attack to start
        /// </summary>
        private void UpdateCountdownTimer()
        {
            // Only the client's own player runs the timers.
            if (Scene.GetClientPlayer() != GameObject)
                return;

            // The timer keeps running after this player decides, until the other player also
            // decides or time runs out.
            if (CurrentState == State.Countdown || CurrentState == State.BetAccepted || CurrentState == State.BetDeclined)
            {
                // Reference updated countdown timer
                CountdownTimer -= Scene.ConstantDeltaTime;

                // Get opponent BetManager
                var serverPlayer = (GameObject == Scene.GetPlayer(opponent: false));
                // Finds the other player with the same lookup as GetIsOpponentBetActive.
                var serverPlayerObject = Scene.GetPlayer(opponent: serverPlayer);
                var serverBetManager = serverPlayerObject?.GetComponent<BetManagerComponent>();

                var isServerBetAccepted = serverBetManager?.IsBetActive ?? false;
                var isServerBetDeclined = serverBetManager?.IsBetDeclined ?? false;

                // Ends early when both sides have decided with time still left. If both accept
                // with 6 seconds remaining, the battle starts without waiting.
                if ((isServerBetAccepted || isServerBetDeclined) && (IsBetActive || IsBetDeclined) && CountdownTimer >= ConstantTime.Zero)
                {
                    CurrentState = State.WaitForBattleStart;
                    if (!Scene.IsServer() && Scene.GetClientPlayer() == GameObject)
                    {
                        var hudcomp = Scene.GetGameplay().GetComponent<HUDComponent>();
                        hudcomp.DispatchEvent("HIDE_BET_MENU");
                        if (attackPhase != null)
                        {
                            attackPhase.StartBattlePhase();
                        }
                    }
                    return;
                }

                // On expiry an undecided player moves on with neither IsBetActive nor
                // IsBetDeclined set.
                if (CountdownTimer.Seconds <= 0)
                {
                    CurrentState = State.WaitForBattleStart;
                    if (!Scene.IsServer() && Scene.GetClientPlayer() == GameObject)
                    {
                        var hudcomp = Scene.GetGameplay().GetComponent<HUDComponent>();
                        hudcomp.DispatchEvent("HIDE_BET_MENU");
                        if (attackPhase != null)
                        {
                            attackPhase.StartBattlePhase();
                        }
                    }
                    return;
                }
            }
            else if (CurrentState == State.DelayBeforeWidget)
            {
                // The cast converts the ConstantTime delta into the Time type of this timer.
                WidgetDelayTimer -= (Time)Scene.ConstantDeltaTime;

                // After 5 seconds the state becomes Finished, which no branch handles, so these
                // timers stop.
                if (WidgetDelayTimer.Seconds <= 0)
                {
                    CurrentState = State.Finished;

                    var hudcomp = Scene.GetGameplay().GetComponent<HUDComponent>();
                    if (hudcomp != null && Scene.GetClientPlayer() == GameObject)
                    {
                        hudcomp.DispatchEvent("SHOW_BET_WIDGET");
                    }
                }
            }
        }

        /// <summary>
        /// From Idle this draws the next state and shows the menu only for Countdown. When there is
        /// no offer, the client's own player starts the battle phase and sends a decline, so the
        /// other player's countdown sees this side as decided. A later call while in
        /// WaitForBattleStart repeats the start and the decline.
        /// </summary>
        public bool StartBetFlow(bool isDefender = false)
        {
            // Set states and change UI
            if (CurrentState == State.Idle)
            {
                SuggestBetCommand();
                var hudcomp = Scene.GetGameplay().GetComponent<HUDComponent>();

                if (hudcomp != null && Scene.GetClientPlayer() == GameObject)
                {
                    if (CurrentState == State.Countdown)
                    {
                        hudcomp.HideTextHint();
                        hudcomp.DispatchEvent("SHOW_BET_MENU");
                    }
                }
            }

            if (CurrentState == State.WaitForBattleStart)
            {
                // The server and non-client objects stop after the state update.
                if (Scene.IsServer() | Scene.GetClientPlayer() != GameObject)
                    return true;

                if (attackPhase != null)
                {
                    attackPhase.StartBattlePhase();
                }
                BetDeclineCommand();
            }
            return true;
        }

        /// <summary>
        /// Uses the same routing as BetCommand. The flag changes only after the command succeeds.
        /// </summary>
        [RPC]
        public bool SetCheatDisableBetCommand(bool isDisable)
        {
            bool isLocalDefender = (GameObject == Scene.GetPlayer(true));

            if (!isLocalDefender)
            {
                if (!this.Command("SetCheatDisableBetCommand", isDisable))
                    return false;
            }
            else
            {
                if (!this.DefenderCommand("SetCheatDisableBetCommand", isDisable))
                    return false;
            }
            
            CheatDisableBet = isDisable;
            return true;
        }
    }
}
