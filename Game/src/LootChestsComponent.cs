/*
 * Keeps the player's list of loot chests: it builds chests from random reward tables, fixed reward
 * lists, server gift batches and CRM pointcut actions, holds them until they are collected or
 * expire, and serves them to the HUD menu through the native function overrides registered in
 * OnStart. Each chest this code creates enters the list through AddLootChest, which claims ring
 * rewards at once and keeps the chest only if some reward is left. The menu works on the chest at
 * currentChestIndex, which NativeGetLootChestToClaim, ShowLootChestMenu and UpdateLootChestIndex
 * set, and which CollectRewards and CloseLootChestMenu reset to 0. nextChestToExpire and
 * showExpirationWarning are recomputed when chests are added, collected or expired at start, and
 * they drive the expiry badge that OnUpdate polls.
 */
using Game.Components.Utils;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Scriptable]
    [Component("Game Specific/Meta/Loot Chest", false)]
    class LootChestsComponent : RewardTableComponent
    {
        /// <summary>
        /// Holds one chest's rewards, keyed by reward name in a sorted dictionary so that equal
        /// names merge into a single entry. It also holds the chest's type, origin, tracking text,
        /// optional id, claimed ring count, opened flag and the creation time used for expiry.
        /// </summary>
        public class LootChest
        {
            private SortedDictionary<String, Reward> mRewards;
            private LootChestType mChestType;
            private String mOrigin;
            private String mTrackingDetails;
            private String mChestId;
            private int mRings;
            private bool mOpened;
            private bool mShowCollectLater;
            private DateTime mCreationTimeStamp;

            public SortedDictionary<String, Reward> Rewards
            {
                get { return mRewards; }
                set { mRewards = value; }
            }

            public LootChestType ChestType
            {
                get { return mChestType; }
                set { mChestType = value; }
            }

            public String Origin
            {
                get { return mOrigin; }
                set { mOrigin = value; }
            }

            public String TrackingDetails
            {
                get { return mTrackingDetails; }
                set { mTrackingDetails = value; }
            }

            public String ChestId
            {
                get { return mChestId; }
                set { mChestId = value; }
            }

            public int Rings
            {
                get { return mRings; }
                set { mRings = value; }
            }

            public bool Opened
            {
                get { return mOpened; }
                set { mOpened = value; }
            }

            public bool ShowCollectLater
            {
                get { return mShowCollectLater; }
                set { mShowCollectLater = value; }
            }

            public DateTime CreationTimeStamp
            {
                get { return mCreationTimeStamp; }
                set { mCreationTimeStamp = value; }
            }

            /// <summary>
            /// These defaults leave CreationTimeStamp at default(DateTime). OnPostStart later
            /// stamps such chests with the current commander time, and Create sets the time
            /// directly.
            /// </summary>
            public LootChest()
            {
                Rewards = new SortedDictionary<string, Reward>();
                ChestType = LootChestType.Normal;
                ShowCollectLater = true;
                ChestId = null;
                Rings = 0;
            }

            /// <summary>
            /// Merges by name. The first time a name appears, a fresh Reward is built and its
            /// quantity is forced to 0; every call then adds amount. Example: adding 50 of a reward
            /// to an empty chest creates an entry of 0 and raises it to 50, and adding 30 more
            /// gives 80. It returns the stored entry so the caller can copy more fields onto it.
            /// </summary>
            private Reward AddReward(String rewardName, int amount, String message, Reward.FromType rewardFromType, Scene scene)
            {
                if (!Rewards.ContainsKey(rewardName))
                {
                    Reward reward = Reward.CreateRewards(1, rewardName, message, rewardFromType, scene).First();
                    reward.Qty = 0;
                    Rewards.Add(rewardName, reward);
                }

                Rewards[rewardName].Qty += amount;
                return Rewards[rewardName];
            }

            /// <summary>
            /// Stores the reward under its real name and real quantity, not its raw Qty, so two
            /// rewards that resolve to the same real name merge into one entry. The gift type is
            /// copied onto the stored entry after the merge, so the CcGiftType of the last reward
            /// added is the one kept.
            /// </summary>
            public void AddReward(Reward reward, Scene scene)
            {
                Reward rewardBuilt = AddReward(reward.GetRealName(), reward.GetRealQuantityToReward(scene), reward.Message, reward.From, scene);
                rewardBuilt.CcGiftType = reward.CcGiftType;
            }

            public List<Reward> GetCardRewards()
            {
                return Rewards.Values.Where(x => x.Infos.IsCard).ToList();
            }

            /// <summary>
            /// Measures the elapsed time since creation on the commander clock, subtracts it from
            /// the delay and clamps the result at zero. Example: with a delay of 3600 s and 1000 s
            /// elapsed, it returns 2600 s; with 4000 s elapsed the result is -400 s, which is
            /// returned as zero.
            /// </summary>
            public Time GetTimeUntilExpiration(Scene scene, Time expirationDelay)
            {
                Time timeRemaining = Time.FromSeconds((float) (scene.Commander.TimeStamp - CreationTimeStamp).TotalSeconds);
                Time timeUntilExpiration = expirationDelay - timeRemaining;
                if (timeUntilExpiration >= Time.Zero)
                {
                    return timeUntilExpiration;
                }

                return Time.Zero;
            }

            /// <summary>
            /// Stamps the chest with the commander clock at creation, which is the start point for
            /// every expiry calculation. The caller adds the rewards afterwards.
            /// </summary>
            public static LootChest Create(
                Scene scene, 
                String origin, 
                LootChestType type = LootChestType.Normal, 
                bool showCollectLater = true, 
                String chestId = null)
            {
                return new LootChest
                {
                    CreationTimeStamp = scene.Commander.TimeStamp,
                    Origin = origin,
                    ChestType = type,
                    ShowCollectLater = showCollectLater,
                    ChestId = chestId,
                };
            }
        }

        /// <summary>
        /// Each chest stores one of these values, and the HUD receives it as an integer through the
        /// (int) casts, so reordering the members changes the numbers the menu gets.
        /// </summary>
        public enum LootChestType
        {
            Normal,                   // Chests that can be earned through rewards and purchases
            LevelUp,                  // Lootchest given when a player levels up
            VIPLevelUp,               // Lootchest given when a player VIP levels up
            Gift,                     // Lootchest given by server-side pushed gifts
            StartResource,            // Lootchest given on game start
            WarshipUpgradeRewards,
            Tavern,
            Season,
            Sponsor,
            GuildRaid,
            Guild,
            PvPStar,
            VanguardChest,
        };

        /// <summary>
        /// When this is set as the reward table override, the random chest builder reads the number
        /// of rewards from the table named here instead of NumberOfRewardsPerRandomChest.
        /// </summary>
        public class LootChestOverride : RewardTableOverride
        {
            private String mOverrideTableName;

            public String NumberOfRewardsOverrideTableName
            {
                get => mOverrideTableName;
                set => mOverrideTableName = value;
            }

            public LootChestOverride() { }
        }

        /// <summary>
        /// Lets a caller replace the claim and collect handlers that the HUD calls. When a delegate
        /// is set, it runs instead of the default chest logic, and CloseLootChestMenu drops the
        /// whole override.
        /// </summary>
        public class LootChestMenuOverride
        {
            private Func<Object> mNatvGetChestToClaim;
            private Action mNativeCollect;
            public Func<Object> NativeGetLootChestToClaim { get => mNatvGetChestToClaim; set => mNatvGetChestToClaim = value; }
            public Action NativeCollectLootChest { get => mNativeCollect; set => mNativeCollect = value; }

            public LootChestMenuOverride() { }
        }

        /// <summary>
        /// Raised when a collect or a close ends the chest menu flow; both CollectRewards and
        /// CloseLootChestMenu raise it.
        /// </summary>
        [Scriptable]
        public event EventHandler OnFinishLootChestFlow;

        /// <summary>
        /// Raised from AddLootChest after the ring rewards have been claimed and summed into the
        /// chest's Rings, and before the rings are removed from its rewards.
        /// </summary>
        public event EventHandler<LootChest> OnAddRingsFromLootChest;
        
        /// <summary>
        /// Invoked when a chest is actually stored. It is not invoked for chests created with a
        /// tracking list, because AddLootChest treats those as coming from battle.
        /// </summary>
        public EventHandler<CollectRewardsArgs> OnAddLootChest;

        /// <summary>
        /// Raised in OnPostStart for each chest older than ExpirationDelay, just before those
        /// chests are removed from the list.
        /// </summary>
        public event EventHandler<LootChest> OnChestExpired;

        /// <summary>
        /// Raised by CollectRewards after the chosen chest's rewards have been claimed and before
        /// the chest is removed from the list.
        /// </summary>
        public event EventHandler<CollectRewardsArgs> OnCollectRewards;

        /// <summary>
        /// Raised by OnUpdate on the second update after OnPostStart found that the start resource
        /// chest had not been given.
        /// </summary>
        [Scriptable]
        public event EventHandler OnResourceStartLootChestNotGiven;

        // Triggered once when the start resource loot chest is collected
        [Scriptable]
        public event EventHandler OnLootChestCollectedFirstTime;

        // Used to set the "shouldSendLootChestCollectedFirstTimeEvent" flag to send OnLootChestCollectedFirstTime
        // when exiting the LootChest menu, to avoid opening VIP Gift Menu too fast.
        bool shouldSendLootChestCollectedFirstTimeEvent = false;

        /// <summary>
        /// Counts the updates left before OnResourceStartLootChestNotGiven fires, and 0 means
        /// nothing is pending. OnPostStart sets it to 2, so the event fires on the second OnUpdate:
        /// the first update turns 2 into 1, and the second turns 1 into 0 and fires.
        /// </summary>
        int shouldSendResourceStartLootChestNotGiven = 0;

        private Time expirationDelay;
        private Time timeRemainingBeforeWarning;
        private Time timeRemainingBeforeNotification;
        /// <summary>
        /// Holds the tier whose ChanceTier column GetChance reads.
        /// CreateRandomLootChestImmediatelyWithTier sets it before rewards are drawn and leaves it
        /// at that value afterwards.
        /// </summary>
        private int currentLootChestTier = 0;
        /// <summary>
        /// Index into Chests of the chest the menu is working on. It is reset to 0 after each
        /// collect or close, and 0 also acts as the default choice.
        /// </summary>
        private int currentChestIndex = 0;

        [DoNotSerialize]
        public LootChestMenuOverride MenuOverride { get; set; }

        /// <summary>
        /// Ordered list of the stored chests. New chests are appended, so the index order matches
        /// the order of arrival, and the HUD refers to chests by their index in this list.
        /// </summary>
        public List<LootChest> Chests { get; set; }

        /// <summary>
        /// Set when the start resource chest is granted. OnPostStart clears it again if that chest
        /// was still uncollected, so the chest can be granted once more.
        /// </summary>
        public bool ResourceStartLootChestGiven { get; private set; }

        /// <summary>
        /// Set the first time a StartResource chest is collected, so OnLootChestCollectedFirstTime
        /// is scheduled only once.
        /// </summary>
        public bool TriggeredLootChestCollectedFirstTime { get; private set; }

        /// <summary>
        /// Returns the chest at currentChestIndex when the index lies between 1 and Count - 1. For
        /// 0 or an out-of-range index, it falls back to the first chest, or to null when the list
        /// is empty. Example: with 3 chests, index 2 gives the third chest and index 5 gives the
        /// first.
        /// </summary>
        [DoNotSerialize]
        private LootChest CurrentChest
        {
            get
            {
                if (currentChestIndex > 0 && currentChestIndex < Chests.Count)
                {
                    return Chests[currentChestIndex];
                }

                return Chests.FirstOrDefault();
            }
        }

        // Controls how long the loot chests last before expiring
        [DoNotSerialize]
        public Time ExpirationDelay {
            // When the profile's CheatSkipTimer is on, chests expire after 10 minutes whatever the
            // table says.
            get {
                if(Scene.GetGlobalComponent<ProfileComponent>().CheatSkipTimer)
                    return Time.FromMinutes(10);
                else
                    return expirationDelay;
            }
            set {
                expirationDelay = value;
            }
        }

        // Controls how long before the expired a notification of imminent expiration
        [DoNotSerialize]
        public Time TimeRemainingBeforeWarning {
            // Under CheatSkipTimer the warning window is 5 minutes, so with the 10-minute cheat
            // delay a chest starts warning 5 minutes after it is created.
            get {
                if(Scene.GetGlobalComponent<ProfileComponent>().CheatSkipTimer)
                    return Time.FromMinutes(5);
                else
                    return timeRemainingBeforeWarning;
            }
            set {
                timeRemainingBeforeWarning = value;
            }
        }

        // Controls how long there is remains before expiration to send notification
        [DoNotSerialize]
        public Time TimeRemainingBeforeNotification {
            // Uses the same 5-minute cheat value as the warning window. Otherwise it returns the
            // stored value that UpdateExpirationParameters reads from the database.
            get {
                if(Scene.GetGlobalComponent<ProfileComponent>().CheatSkipTimer)
                    return Time.FromMinutes(5);
                else
                    return timeRemainingBeforeNotification;
            }
            set {
                timeRemainingBeforeNotification = value;
            }
        }

        public LootChestsComponent()
        {
            Chests = new List<LootChest>();
        }

        /// <summary>
        /// The startup order is: base start, Init with the LootChest name, HUD native function
        /// hooks, CRM pointcut subscription, ParseInfos on the stored chest rewards, and finally
        /// the expiry parameters read from the database.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            Init("LootChest");

            // OnStop removes the six HUD callbacks registered here by the same names. When there
            // is no HUD component, none of them is registered.
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.OverrideNativeFunction("NativeGetLootChestInventory", new Func<Object>(NativeGetLootChestInventory));
                hud.OverrideNativeFunction("NativeGetLootChestToClaim", new Func<int, Object>(NativeGetLootChestToClaim));
                hud.OverrideNativeFunction("NativeCollectLootChest", new Action(NativeCollectLootChest));
                hud.OverrideNativeFunction("NativeCloseLootChestWithoutCollect", new Action(NativeCloseLootChestWithoutCollect));
                hud.OverrideNativeFunction("NativeGetExpirationWarningForNotification", new Func<string>(NativeGetExpirationWarningForNotification));
                hud.OverrideNativeFunction("NativeGetExpirationWarningForMenu", new Func<string>(NativeGetExpirationWarningForMenu));
            }

            // CRM pointcut actions become gift chests through CRM_PointCutActionTriggered. OnStop
            // unsubscribes and turns pointcuts off again.
            Scene.CRM.OnPointCutActionTriggered += CRM_PointCutActionTriggered;
            Scene.CRM.PointCutsEnabled = true;

            // Runs ParseInfos against this scene on each stored reward, before later code reads
            // its Infos category and card flag.
            if (Chests != null)
            {
                Chests.ForEach(y =>
                {
                    y.Rewards.Values.ForEach(x =>
                    {
                        x.ParseInfos(Scene);
                    });
                });
            }

            UpdateExpirationParameters();
        }

        private bool showExpirationWarning;

        /// <summary>
        /// The housekeeping runs only in the Build phase. It drops an uncollected start resource
        /// chest, stamps chests that lack a creation time, expires old chests, picks the next chest
        /// to expire, schedules the not-given event and refreshes the HUD badge.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                // An uncollected start resource chest is removed and the given flag is cleared.
                // The not-given event then fires, and the chest can be granted again through
                // GiveResourceStartLootChest.
                LootChest startResourceLootChest = Chests.FirstOrDefault(x => x.ChestType == LootChestType.StartResource);
                if (startResourceLootChest != null)
                {
                    Chests.Remove(startResourceLootChest);
                    ResourceStartLootChestGiven = false;
                }

                // This must run before the expiry check, because a chest still holding
                // default(DateTime) would look centuries old and expire at once.
                Chests.Where(x => x.CreationTimeStamp == default(DateTime)).ForEach(x => x.CreationTimeStamp = Scene.Commander.TimeStamp);
                if (OnChestExpired != null)
                {
                    // The expiry test is a strict greater-than on seconds. Example: with a delay
                    // of 86400 s, a chest created 90000 s ago is reported and removed, while a
                    // chest created exactly 86400 s ago stays.
                    Chests.Where(x => (Scene.Commander.TimeStamp - x.CreationTimeStamp).TotalSeconds > ExpirationDelay.Seconds).ForEach(x => OnChestExpired.Invoke(this, x));
                }
                Chests.RemoveAll(x => (Scene.Commander.TimeStamp - x.CreationTimeStamp).TotalSeconds > ExpirationDelay.Seconds);

                // All chests share one delay, so the oldest chest by creation time is the next to
                // expire. The value is null when the list is empty.
                nextChestToExpire = Chests.MinByOrDefault(x => x.CreationTimeStamp);

                shouldSendResourceStartLootChestNotGiven = ResourceStartLootChestGiven ? 0 : 2;

                // The badge refresh is skipped while a level-up panel is showing or about to show.
                UnlockNotificationComponent unc = GetComponent<UnlockNotificationComponent>();
                if (unc == null || !unc.ShowingOrWillShowLevelUpPanel)
                {
                    UpdateNumberOfLootChestsNotification();
                }
            }
        }

        LootChest nextChestToExpire = null;

        /// <summary>
        /// In headless mode nothing runs beyond the base update, so the two event flags below are
        /// processed only when there is a display.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            if(Scene.Headless) return;
            // Refreshes the badge once when the oldest chest enters the warning window. The
            // refresh sets showExpirationWarning, which stops further refreshes here until a later
            // refresh clears it.
            if (!showExpirationWarning && nextChestToExpire != null
                  && nextChestToExpire.GetTimeUntilExpiration(Scene, ExpirationDelay) < TimeRemainingBeforeWarning)
            {
                // Will append expiration notification
                UpdateNumberOfLootChestsNotification();
            }

            // The flag is cleared before the event is raised, so the event fires once, on the
            // update after CollectRewards collected the first StartResource chest.
            if (shouldSendLootChestCollectedFirstTimeEvent)
            {
                shouldSendLootChestCollectedFirstTimeEvent = false;
                if (OnLootChestCollectedFirstTime != null)
                    OnLootChestCollectedFirstTime.Invoke(this, EventArgs.Empty);
            }

            if (shouldSendResourceStartLootChestNotGiven > 0)
            {
                shouldSendResourceStartLootChestNotGiven--;
                if (shouldSendResourceStartLootChestNotGiven == 0 && (OnResourceStartLootChestNotGiven != null))
                {
                    OnResourceStartLootChestNotGiven.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Undoes the HUD hooks and the CRM subscription made in OnStart, using the same names.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeGetLootChestInventory");
                hud.RemoveNativeFunctionOverride("NativeGetLootChestToClaim");
                hud.RemoveNativeFunctionOverride("NativeCollectLootChest");
                hud.RemoveNativeFunctionOverride("NativeCloseLootChestWithoutCollect");
                hud.RemoveNativeFunctionOverride("NativeGetExpirationWarningForNotification");
                hud.RemoveNativeFunctionOverride("NativeGetExpirationWarningForMenu");
            }

            Scene.CRM.OnPointCutActionTriggered -= CRM_PointCutActionTriggered;
            Scene.CRM.PointCutsEnabled = false;
        }

        /// <summary>
        /// Reads the chance from the column named ChanceTier followed by the current tier; for
        /// example, tier 2 reads ChanceTier2. chance starts at 0, which is the value returned if
        /// TryConvert does not set it.
        /// </summary>
        protected override int GetChance(object[] reward, Database.Table table)
        {
            int chance = 0;
            Database.TryConvert(reward[table.GetFieldIndex("ChanceTier" + currentLootChestTier)], ref chance);
            return chance;
        }

        /// <summary>
        /// Cheat entry point. The chest is created only when CheatCommand accepts the call with
        /// these arguments, and the method then returns true.
        /// </summary>
        [RPC]
        public bool CheatCreateRandomLootChest(int keepLevel, String origin)
        {
            if (!this.CheatCommand("CheatCreateRandomLootChest", keepLevel, origin))
                return false;

            CreateRandomLootChestImmediatelyWithKeepLevel(keepLevel, origin);
            return true;
        }

        /// <summary>
        /// Builds one random chest in four steps. It draws how many rewards the chest holds from a
        /// weighted table, draws that many rewards using the tier's chances, scales the resource
        /// rewards, and then stores the chest. When a tracking list is passed, the chest is also
        /// appended to it, and AddLootChest treats it as coming from battle, which suppresses
        /// OnAddLootChest.
        /// </summary>
        public void CreateRandomLootChestImmediatelyWithTier(int tier, String origin, 
            List<LootChest> lootChestsEarnedToTrack = null, double keepLevelDeltaResourcePercentage = 1)
        {
            String numRewardsPerChestTable = "NumberOfRewardsPerRandomChest";
            // When the override in place is a LootChestOverride, its table name replaces the count
            // table. Any other override type keeps the default name.
            if (rewardTableOverride != null && rewardTableOverride is LootChestOverride)
            {
                numRewardsPerChestTable = (rewardTableOverride as LootChestOverride).NumberOfRewardsOverrideTableName;
            }

            Database.Table numRewardsPerChestRandomTable;
            // 3 is used when the count table does not exist, or when no row's running sum passes
            // the random value, as happens when every probability is 0.
            int numberOfRewards = 3;
            if (database.Tables.TryGetValue(numRewardsPerChestTable, out numRewardsPerChestRandomTable))
            {
                int probabilityFieldIndex = numRewardsPerChestRandomTable.GetFieldIndex("Probability");

                double totalProbability = 0;
                foreach (object[] row in numRewardsPerChestRandomTable.Rows)
                {
                    totalProbability += Convert.ToDouble(row[probabilityFieldIndex], CultureInfo.InvariantCulture);
                }

                var allrows = numRewardsPerChestRandomTable.Rows;
                // The rows are walked in ascending order of probability, with a random value drawn
                // between zero and the total weight. Example: weights 10, 30 and 60 give a total
                // of 100. A draw of 35 gives running sums of 10 and then 40, so the second row's
                // NumberOfRewards is used.
                var rows = allrows.OrderBy(x => Convert.ToDouble(x[probabilityFieldIndex], CultureInfo.InvariantCulture)).ToArray();

                double probabilitiesSum = 0;
                double randValue = Scene.Commander.Random.NextDouble() * totalProbability;

                foreach (object[] row in rows)
                {
                    probabilitiesSum += Convert.ToDouble(row[probabilityFieldIndex], CultureInfo.InvariantCulture);
                    if (probabilitiesSum > randValue)
                    {
                        // Get the total number of rewards for this chest
                        numberOfRewards = Convert.ToInt32(row[numRewardsPerChestRandomTable.GetFieldIndex("NumberOfRewards")],
                            CultureInfo.InvariantCulture);

                        break;
                    }
                }
            }

            // Set before the rewards are drawn, so that GetChance reads this tier's column.
            currentLootChestTier = tier;

            // GetRandomRewards is asked for the count drawn from the weighted table above, or for
            // 3 when no row was picked.
            List<Reward> rewards = GetRandomRewards(numberOfRewards, true);
            LootChest chest = LootChest.Create(Scene, origin);

            foreach (Reward reward in rewards)
            {
                // Scaling applies only to values below 1 and only to resource rewards, and the
                // cast truncates. Example: 250 at 0.75 becomes 187.
                if (keepLevelDeltaResourcePercentage < 1
                    && reward.Infos.Category == RewardInfos.RewardCategory.Resource)
                {
                    reward.Qty = (int)(reward.Qty * keepLevelDeltaResourcePercentage);
                }
                chest.AddReward(reward, Scene);
            }

            // The chest is appended to the tracking list whether or not AddLootChest stored it.
            AddLootChest(chest, true, lootChestsEarnedToTrack != null);

            if (lootChestsEarnedToTrack != null)
            {
                lootChestsEarnedToTrack.Add(chest);
            }
        }

        /// <summary>
        /// Applies the override for a single chest, then sets the inherited override to null rather
        /// than back to any earlier value.
        /// </summary>
        public void CreateRandomLootChestImmediatelyWithOverride(LootChestOverride lootChestOverride, int tier, String origin)
        {
            rewardTableOverride = lootChestOverride;
            CreateRandomLootChestImmediatelyWithTier(tier, origin);
            rewardTableOverride = null;
        }

        /// <summary>
        /// Maps a keep level to a tier through the KeepLevel column of the PvPLootChestTier table.
        /// Tier 1 is used when that table is absent.
        /// </summary>
        public void CreateRandomLootChestImmediatelyWithKeepLevel(int keepLevel, String origin, 
            List<LootChest> lootChestsEarnedToTrack = null, double keepLevelDeltaResourcePercentage = 1)
        {
            int currentLootChestTier = 1;
            Database.Table keepLootChestDropTable;

            if (database.Tables.TryGetValue("PvPLootChestTier", out keepLootChestDropTable))
            {
                currentLootChestTier = Convert.ToInt32(keepLootChestDropTable.GetCellByFieldValue(
                    "KeepLevel", keepLevel, "LootChestTier"), CultureInfo.InvariantCulture);
            }

            CreateRandomLootChestImmediatelyWithTier(currentLootChestTier, origin, lootChestsEarnedToTrack, keepLevelDeltaResourcePercentage);
        }

        /// <summary>
        /// Returns true only when a chest was stored. The rewards are validated first and unlock
        /// rewards are claimed at once. If nothing is left after that, the method stops here
        /// without making a chest.
        /// </summary>
        public bool AddLootChestWithRewardList(List<Reward> rewards, String origin = null, LootChestType type = LootChestType.Normal,
            bool showCollectLater = true, bool showNotification = true, String trackingDetails = null, String raidId = null)
        {
            rewards = ValidateRewardList(rewards, false);

            // Unlock rewards are claimed right away and are not put in the chest
            rewards = rewards.Where(x =>
            {
                if (x.Infos.Infos is UnlockRewardInfos)
                {
                    x.Claim(Scene, GameObject);
                    return false;
                }

                return true;
            }).ToList();

            if (rewards.Count == 0)
                return false;

            // When no origin is given, it is derived from game state in this order: Build phase,
            // current TLE (guild or not), challenge map, single-player or neutral PVE map, and
            // then PVP when a player exists. If none of these matches, the origin stays null.
            if (origin == null)
            {
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
                {
                    origin = "BuildPhase";
                }
                else
                {
                    PlayerProfileComponent playerProfile = GetComponent<PlayerProfileComponent>();
                    if (!string.IsNullOrEmpty(playerProfile.CurrentTLEId))
                    {
                        origin = "TLE";
                        TrialOfChampionsEvent tle = Scene.TimeLimitedEvents.GetEventById<TrialOfChampionsEvent>(playerProfile.CurrentTLEId);
                        if (tle != null && tle.IsGuildTLE)
                            origin = "TLEForGuildMembers";
                    }
                    else if (playerProfile.ChallengeMapsProgression.ContainsKey(Scene.CurrentLevelPath))
                    {
                        origin = "Challenge";
                    }
                    else if (playerProfile.SinglePlayerProgression.ContainsKey(Scene.CurrentLevelPath)
                        || playerProfile.CurrentNeutralPVEs.ContainsKey(Scene.CurrentLevelPath))
                    {
                        origin = "PVE";
                    }
                    else if (Scene.GetPlayer(true) != null)
                    {
                        origin = "PVP";
                    }
                }
            }

            // raidId becomes the chest's ChestId, which FindRaidLootChest matches against.
            LootChest chest = LootChest.Create(Scene, origin, type, showCollectLater, raidId);

            PlayerProfileComponent profile = GetComponent<PlayerProfileComponent>();
            // For TLE, guild TLE and guild raid origins, the tracking text is the active TLE's id,
            // revision and progression, separated by spaces. An explicit trackingDetails argument,
            // applied below, replaces it.
            if ((origin == GameTrackingManagerComponent.GameMode.TLE.ToString()
                    || origin == GameTrackingManagerComponent.GameMode.TLEForGuildMembers.ToString()
                    || origin == GameTrackingManagerComponent.GameMode.GuildRaid.ToString())
                && profile != null)
            {
                PlayerProfileComponent.ActiveTleStatus activeTle = profile.ActiveTles.FirstOrDefault(x => x.EventId == profile.CurrentTLEId);
                if (activeTle != null)
                {
                    chest.TrackingDetails = activeTle.EventId + " " + activeTle.Revision + " " + activeTle.Progression;
                }
            }

            if (!string.IsNullOrEmpty(trackingDetails))
            {
                chest.TrackingDetails = trackingDetails;
            }

            foreach (Reward reward in rewards)
            {
                chest.AddReward(reward, Scene);
            }

            // The notification choice is passed through. isFromBattle is false, so OnAddLootChest
            // fires when the chest is stored.
            return AddLootChest(chest, showNotification, false);
        }

        /// <summary>
        /// Only give_object actions with a non-empty item and a positive quantity become rewards. A
        /// misconfigured item throws RewardException and is skipped on its own, so the other
        /// actions still count. All the resulting rewards go into one Gift chest.
        /// </summary>
        private void CRM_PointCutActionTriggered(List<PointCutAction> actions, String location, String jsonValue)
        {
            List<Reward> rewards = new List<Reward>();
            foreach (var action in actions)
            {
                if (action.type == "give_object" && action.item.Length > 0 && action.quantity > 0)
                {
                    try
                    {
                        rewards.AddRange(Reward.CreateRewards(action.quantity, action.item, "Gift from pointcut" + action.id,
                            Reward.FromType.CRM, Scene, null));
                    }
                    catch (RewardException)
                    {
                        // Avoid adding a wrongly configured reward
                    }
                }
            }

            if (rewards.Count > 0)
            {
                AddLootChestWithRewardList(rewards, null, LootChestType.Gift, true, true, null, null);
            }
        }

        /// <summary>
        /// Processes a JSON batch of server gifts keyed by gift id, skipping ids already in
        /// ClaimedGifts. Social and guild notices are handled and marked claimed at once. Raid end
        /// gifts are grouped per raid and settled after the loop. All other gifts are merged by
        /// reward name into one Gift chest. The method returns false only when a RewardException
        /// escapes, which abandons the rest of the batch.
        /// </summary>
        public bool AddNewGifts(String newGiftsJson)
        {
            // Get all the gifts from inbox
            var gifts = JsonValue.FromJSONString(newGiftsJson);

            // Use a dictionary to avoid querying the gifts database all the time
            var rewards = new Dictionary<String, Reward>();
            // Records the messageIds whose text is already in giftCombinedMessage, so each gift
            // message appears only once per messageId.
            var messageIdsMap = new Dictionary<String, bool>();

            String giftCombinedMessage = "";

            try
            {
                // These three maps share one key, the trimmed raid messageId, and are filled
                // together in the same branch. As a result, every key in raidsInfos is also
                // present in the other two maps when the raids are stopped below.
                var raidsGifts = new Dictionary<string, List<Reward>>();
                var raidsInfos = new Dictionary<string, JsonValue>();
                var raidsClaimedGifts = new Dictionary<string, List<string>>();
                // List all gifts
                foreach (var giftKey in gifts.Keys())
                {
                    if (Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Contains(giftKey))
                        continue;

                    // Parse individual gift
                    var gift = gifts[giftKey];

                    // A sponsored player is recorded once per name. The gift is marked claimed
                    // even when there is no SponsorComponent.
                    if (gift["ccGiftType"].AsString() == "new_sponsored_player")
                    {
                        Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Add(giftKey);
                        var playerName = gift["name"].AsString();

                        var sponsorComponent = Scene.GetPlayer().GetComponent<SponsorComponent>();
                        if (sponsorComponent != null && !sponsorComponent.SponsoredPlayers.Any(x => x == playerName))
                        {
                            sponsorComponent.AddSponsoredPlayer(playerName);
                        }
                    }
                    else if (gift["ccGiftType"].AsString() == "new_troop_request")
                    {
                        Scene.GetPlayer().GetComponent<ClanComponent>().RefreshTroopsRequests(gift);
                        Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Add(giftKey);
                    }
                    else if (gift["ccGiftType"].AsString() == "new_guild_member")
                    {
                        Scene.GetPlayer().GetComponent<ClanComponent>().AddNewGuildMember(gift);
                        Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Add(giftKey);
                    }
                    else if (gift["ccGiftType"].AsString() == "removed_guild_member")
                    {
                        Scene.GetPlayer().GetComponent<ClanComponent>().RemoveGuildMember(gift);
                        Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Add(giftKey);
                    }
                    else if (gift["ccGiftType"].AsString() == "new_donated_troops")
                    {
                        Scene.GetPlayer().GetComponent<ClanComponent>().TryRefreshCurrentGuild();
                        Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Add(giftKey);
                    }
                    else if (gift["ccGiftType"].AsString() == "new_guild_request")
                    {
                        // The gift is read as a dictionary and handed to the clan component. It is
                        // marked claimed whether or not that read succeeds.
                        if (gift.TryGetValue(out Dictionary<string, Object> newRequestInfos, ""))
                        {
                            Scene.GetPlayer().GetComponent<ClanComponent>().AddClanRequest(newRequestInfos);
                        }
                        Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Add(giftKey);
                    }
                    else if (gift["ccGiftType"].AsString() == "guild_membership_refused")
                    {
                        if (gift.TryGetValue(out Dictionary<string, Object> requestInfos, ""))
                        {
                            Scene.GetPlayer().GetComponent<ClanComponent>().UpdateJoinRequests(requestInfos);
                        }
                        Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Add(giftKey);
                    }
                    else if (gift["ccGiftType"].AsString() == "raidStarted")
                    {
                        // The clan data arrives as a JSON string inside _Clan and is parsed before
                        // it is processed. The active raid, if there is one, is then flagged as
                        // started.
                        var clan = Scene.GetPlayer().GetComponent<ClanComponent>();
                        if (gift.Has("_Clan"))
                        {
                            clan.ClanRaidManager.ProcessRaidDataInformation(
                                JsonValue.FromJSONString(gift["_Clan"].AsString()), false);
                            if (clan.ClanRaidManager.ActiveRaid != null)
                                clan.ClanRaidManager.ActiveRaid.WasStarted = true;
                        }
                        Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Add(giftKey);
                    }
                    else if (gift["ccGiftType"].AsString() == "raidEnded")
                    {
                        var messageId = "";
                        if (!gift.TryGetValue(out messageId, "messageId"))
                            messageId = "";
                        // The messageId is cut at its last space to form a key shared by all gifts
                        // of one raid. A messageId with no space is used whole.
                        int lastSpaceIndex = messageId.LastIndexOf(' ');
                        if (lastSpaceIndex >= 0)
                            messageId = messageId.Substring(0, lastSpaceIndex);
                        // Gifts whose name is not raidEnded carry rewards and add them to the
                        // raid's list. The raidEnded gift itself only makes sure the key exists.
                        // Example: the messageIds "r7 2" and "r7 3" both trim to "r7" and share
                        // one reward list.
                        if(gift["name"].AsString() != "raidEnded")
                        {
                            var giftRewards = Reward.CreateRewards(gift, Scene, Reward.FromType.Raid);

                            if (raidsGifts.ContainsKey(messageId))
                                raidsGifts[messageId].AddRange(giftRewards);
                            else
                                raidsGifts.Add(messageId, new List<Reward>(giftRewards));
                        }
                        else if (!raidsGifts.ContainsKey(messageId))
                        {
                            // An empty entry is made only when the raid key holds no rewards yet
                            // from an earlier gift in this batch.
                            raidsGifts.Add(messageId, new List<Reward> {});
                        }

                        // _Clan may hold either a JSON object or a JSON string, and a string is
                        // parsed. When several such gifts arrive for the same raid in one batch,
                        // the last one wins.
                        if (gift.Has("_Clan"))
                        {
                            var clanJson = gift["_Clan"];
                            if (clanJson.IsString())
                                clanJson = JsonValue.FromJSONString(clanJson.AsString());

                            if (raidsInfos.ContainsKey(messageId))
                                raidsInfos[messageId] = clanJson;
                            else
                                raidsInfos.Add(messageId, clanJson);
                        }

                        // Raid gift ids are only collected here, not marked claimed. They are
                        // marked claimed after StopRaid succeeds for that raid.
                        if (raidsClaimedGifts.ContainsKey(messageId))
                            raidsClaimedGifts[messageId].Add(giftKey);
                        else
                            raidsClaimedGifts.Add(messageId, new List<string> { giftKey });

                    }
                    else
                    {
                        var giftRewards = Reward.CreateRewards(gift, Scene);
                        bool giftAlreadyClaimed = Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Contains(giftKey);
                        foreach (var rew in giftRewards)
                        {
                            var giftClaimedList = Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts;
                            // The gift key is marked claimed with its first reward, and every
                            // reward of the same gift is still granted here.
                            if (!giftAlreadyClaimed)
                            {
                                if (!giftClaimedList.Contains(giftKey))
                                    Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.Add(giftKey);

                                // Reset, data center and chat warning rewards are consumed by
                                // their Claim calls, so they never reach the chest or the message
                                // text.
                                if (!rew.ClaimResetType(Scene) 
                                    && !rew.ClaimDataCenterType(Scene) 
                                    && !rew.ClaimChatWarningMessageType(Scene))
                                {
                                    if (rew.CcGiftType == "sponsor_gift")
                                    {
                                        // A storable sponsor gift becomes a pending reward in the
                                        // SponsorComponent, built from the gift's reason,
                                        // level_reached and player_name fields. A sponsor gift
                                        // that cannot be stored is skipped with continue, so its
                                        // message is not added either.
                                        if (rew.CanStore(Scene))
                                        {
                                            var sponsorComponent = Scene.GetPlayer().GetComponent<SponsorComponent>();
                                            if (sponsorComponent != null)
                                            {
                                                var reason = (SponsorComponent.PendingReward.Reasons) Enum.Parse(typeof(SponsorComponent.PendingReward.Reasons), gift["reason"].AsString());
                                                int level = gift["level_reached"].AsInt();
                                                string playerName = gift["player_name"].AsString();

                                                SponsorComponent.PendingReward pendingReward = new SponsorComponent.PendingReward
                                                (
                                                    reason,
                                                    level,
                                                    playerName,
                                                    rew
                                                );

                                                sponsorComponent.AddPendingReward(giftKey, pendingReward);
                                            }
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // Other rewards merge into the batch map by Name, summing
                                        // their quantities. The first Reward object seen for a
                                        // name is kept and its quantity is changed in place.
                                        if (rewards.ContainsKey(rew.Name))
                                        {
                                            rewards[rew.Name].Qty += rew.Qty;
                                        }
                                        else
                                        {
                                            rewards[rew.Name] = rew;
                                        }
                                    }

                                    // A message is appended at most once per messageId, and only
                                    // for gifts that carry both a messageId and a non-empty
                                    // message.
                                    if (rew.Message.Length > 0 && gift.TryGetValue(out String messageId, "messageId") && !messageIdsMap.ContainsKey(messageId))
                                    {
                                        bool messageAlreadyFormatted = false;
                                        String message = rew.Message;

                                        if (rew.CcGiftType == "sponsor_gift")
                                        {
                                            message = LocalizationManager.FormatString(rew.Message) as String;
                                            messageAlreadyFormatted = true;
                                        }
                                        
                                        // Messages other than sponsor messages are prefixed with
                                        // the gift's creationDate when it parses. The prefix uses
                                        // the current culture's default format, except for
                                        // Japanese, which uses the fixed format; when there is no
                                        // parsable date, the raw message is used.
                                        if (!messageAlreadyFormatted)
                                        {
                                            String giftCreationDateString;
                                            DateTime giftCreationDate;
                                            if (gift.TryGetValue(out giftCreationDateString, "creationDate"))
                                            {
                                                if (DateTime.TryParse(giftCreationDateString, out giftCreationDate))
                                                {
                                                    if (LocalizationManager.GetLanguageName() == "ja")
                                                    {
                                                        // Japan has no AM/PM system, which causes the hours to appear without AM/PM if use ToString()
                                                        giftCombinedMessage += giftCreationDate.ToString("yyyy'/'MM'/'dd HH':'mm':'ss") + " : " + rew.Message;
                                                    }
                                                    else
                                                    {
                                                        giftCombinedMessage += giftCreationDate + " : " + rew.Message;
                                                    }
                                                }
                                                else
                                                {
                                                    giftCombinedMessage += rew.Message;
                                                }
                                            }
                                            else
                                            {
                                                giftCombinedMessage += rew.Message;
                                            }
                                        }
                                        else
                                        {
                                            giftCombinedMessage += message;
                                        }
                                        
                                        giftCombinedMessage += "\n";

                                        messageIdsMap[messageId] = true;
                                    }
                                }
                            }
                        }
                    }
                }

                // Each raid that has clan info is stopped with its collected rewards. Its gift ids
                // become claimed only when StopRaid returns true, so after a failed stop they are
                // not skipped in a later batch.
                if(raidsInfos.Any())
                {
                    foreach (var kv in raidsInfos)
                    {
                        var clan = Scene.GetPlayer().GetComponent<ClanComponent>();
                        if (clan.ClanRaidManager.StopRaid(raidsGifts[kv.Key], kv.Value))
                            Scene.GetGlobalComponent<ProfileComponent>().ClaimedGifts.AddRange(raidsClaimedGifts[kv.Key]);
                    }
                }
                
                // Add gift message to profile notifications
                if (AddLootChestWithRewardList(new List<Reward>(rewards.Values), null, LootChestType.Gift, true, true, null, null))
                {
                    // The messages are dispatched only when the merged Gift chest was stored. When
                    // there are no rewards to merge, AddLootChestWithRewardList returns false and
                    // the combined text is not dispatched.
                    Scene.GetGlobalComponent<ProfileComponent>().DispatchGiftMessages(giftCombinedMessage);
                }
            }
            catch (RewardException)
            {
                // Probably wrong reward id was sent
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the rewards to the first VIPLevelUp chest while that chest is unopened. If it has
        /// been opened, or if there is none, a new chest is created with the BuildPhase origin and
        /// stored without a notification.
        /// </summary>
        public void AddVIPLevelUpLootChest(List<Reward> rewards)
        {
            rewards = ValidateRewardList(rewards, false);

            LootChest vipLevelUpLootChest = Chests.FirstOrDefault(x => x.ChestType == LootChestType.VIPLevelUp);

            if (vipLevelUpLootChest == null || vipLevelUpLootChest.Opened)
            {
                vipLevelUpLootChest = LootChest.Create(Scene, "BuildPhase", LootChestType.VIPLevelUp);

                foreach (Reward reward in rewards)
                {
                    vipLevelUpLootChest.AddReward(reward, Scene);
                }

                AddLootChest(vipLevelUpLootChest, false);
            }
            else
            {
                // The new rewards merge into the existing chest by name, so repeated VIP level-ups
                // accumulate in one chest until it is opened.
                foreach (Reward reward in rewards)
                {
                    vipLevelUpLootChest.AddReward(reward, Scene);
                }
            }
        }

        /// <summary>
        /// Follows the same reuse rule as the VIP chest and adds a gem reward. A new LevelUp chest
        /// starts with gemReward gems, while an unopened one has its Gem entry raised by gemReward.
        /// </summary>
        public void AddLevelUpLootChest(List<Reward> rewards, int gemReward)
        {
            rewards = ValidateRewardList(rewards, false);

            LootChest levelUpLootChest = Chests.FirstOrDefault(x => x.ChestType == LootChestType.LevelUp);

            if (levelUpLootChest == null || levelUpLootChest.Opened)
            {
                levelUpLootChest = LootChest.Create(Scene, "BuildPhase", LootChestType.LevelUp);

                levelUpLootChest.AddReward(Reward.CreateRewards(gemReward, "Gem", "", Reward.FromType.Loot, Scene).First(), Scene);

                foreach (Reward reward in rewards)
                {
                    levelUpLootChest.AddReward(reward, Scene);
                }

                AddLootChest(levelUpLootChest, false);
            }
            else
            {
                levelUpLootChest.Rewards["Gem"].Qty += gemReward;
                foreach (Reward reward in rewards)
                {
                    levelUpLootChest.AddReward(reward, Scene);
                }
            }

            // Points currentChestIndex at the last LevelUp chest, or at 0 when none was stored.
            UpdateLootChestIndex(LootChestType.LevelUp);
        }

        /// <summary>
        /// The single entry point for storing a chest. canStoreRewards is computed before the rings
        /// are stripped, so ring rewards count toward it, but the chest is kept only if some reward
        /// remains afterwards. Example: a chest holding only rings has them claimed and counted,
        /// but it ends up empty and is not stored.
        /// </summary>
        private bool AddLootChest(LootChest chest, bool showNotification, bool isFromBattle = false)
        {
            bool canStoreRewards = chest.Rewards.Any(x => x.Value.CanStore(Scene));
            // Check if the loot contains ring rewards
            bool containsRingReward = chest.Rewards.Any(x => x.Value.Infos.Category == RewardInfos.RewardCategory.Ring);
            // Rings are claimed immediately and summed into Rings, so they never wait for the
            // collect step. They are then removed by building a new dictionary, so the chest's
            // Rewards instance changes here.
            if (containsRingReward)
            {
                // Add rings
                foreach (Reward reward in chest.Rewards.Values.Where(x => x.Infos.Category == RewardInfos.RewardCategory.Ring))
                {
                    chest.Rings += reward.Qty;
                    reward.Claim(Scene, GameObject);
                }

                if (OnAddRingsFromLootChest != null)
                {
                    OnAddRingsFromLootChest.Invoke(this, chest);
                }

                // Remove rings from chest in the menu
                chest.Rewards = new SortedDictionary<string, Reward>(
                    chest.Rewards
                        .Where(x => !(x.Value.Infos.Category == RewardInfos.RewardCategory.Ring))
                        .ToDictionary(x => x.Key, v => v.Value));
            }

            if (canStoreRewards)
            {
                if (chest.Rewards.Count > 0)
                {
                    // Inserting at Count appends the chest, which keeps the existing indices valid
                    // for the HUD.
                    int chestIndex = Chests.Count;
                    Chests.Insert(chestIndex, chest);

                    // Find the next chest to expire.
                    nextChestToExpire = Chests.MinByOrDefault(x => x.CreationTimeStamp);

                    if (showNotification)
                    {
                        UpdateNumberOfLootChestsNotification();
                    }

                    if (OnAddLootChest != null && !isFromBattle)
                    {
                        OnAddLootChest.Invoke(this, new CollectRewardsArgs(chest));
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Marks one chest as opened once Command accepts the call. An out-of-range index changes
        /// nothing but still returns true.
        /// </summary>
        [RPC]
        private bool SetLootChestAsOpened(int chestIndex)
        {
            if (!this.Command("SetLootChestAsOpened", chestIndex))
                return false;

            if (chestIndex < Chests.Count && chestIndex >= 0)
            {
                Chests[chestIndex].Opened = true;
            }

            return true;
        }

        /// <summary>
        /// Collects the chest at chestIndex. With an empty list, it only refreshes the badge and
        /// closes the menu, before any Command call. Otherwise, once Command accepts, the chest's
        /// card rewards can go to temporary card storage, the storable rewards are claimed,
        /// OnCollectRewards fires, the HUD is notified and the chest is removed. Finally the expiry
        /// state, badge, popup blocking, flow event and first-time flag are updated, and the index
        /// is reset to 0.
        /// </summary>
        [RPC]
        public bool CollectRewards(bool useCardTemporaryStorage, int chestIndex)
        {
            if (Chests.Count == 0)
            {
                UpdateNumberOfLootChestsNotification();
                CloseLootChestMenu();
                return false;
            }

            if (!this.Command("CollectRewards", useCardTemporaryStorage, chestIndex))
                return false;

            CardManagerComponent cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();

            // CurrentChest resolves the index with its fallback, so an index of 0 or an
            // out-of-range index collects the first chest.
            currentChestIndex = chestIndex;
            LootChest currentChest = CurrentChest;

            if (currentChest != null)
            {
                List<Reward> cardRewards = currentChest.GetCardRewards();
                if (useCardTemporaryStorage)
                {
                    cardManager.AddTemporaryStorage(cardRewards, false);
                }
                // A RewardException ends the claiming loop early, and the chest is removed below
                // either way.
                try
                {
                    foreach (Reward reward in currentChest.Rewards.Values.Where(x => x.CanStore(Scene)))
                    {
                        reward.Claim(Scene, GameObject);
                    }
                }
                catch (RewardException)
                {
                    // Avoid broken chests
                }

                if (OnCollectRewards != null)
                {
                    OnCollectRewards.Invoke(this, new CollectRewardsArgs(currentChest));
                }
                
                if (!Scene.Headless)
                {
                    HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
                    if (hud != null)
                        hud.DispatchEvent("NOTIFY_CHEST_OPENED", null);
                }

                Chests.Remove(currentChest);
            }

            // The oldest remaining chest is recomputed even when no chest was removed.
            nextChestToExpire = Chests.MinByOrDefault(x => x.CreationTimeStamp);

            UpdateNumberOfLootChestsNotification();

            // Releases at once the popup blocking that ShowLootChestMenu set, now that the collect
            // has finished.
            UnlockNotificationComponent unc = GetComponent<UnlockNotificationComponent>();
            if (unc != null)
            {
                unc.SetPopupBlockingImmediately(false);
            }

            if (OnFinishLootChestFlow != null)
                OnFinishLootChestFlow.Invoke(this, EventArgs.Empty);

            // Only a StartResource chest schedules OnLootChestCollectedFirstTime, which OnUpdate
            // raises on its next run. TriggeredLootChestCollectedFirstTime makes sure this happens
            // only once.
            if (!TriggeredLootChestCollectedFirstTime)
            {
                if (currentChest != null && currentChest.ChestType == LootChestType.StartResource)
                {
                    TriggeredLootChestCollectedFirstTime = true;
                    shouldSendLootChestCollectedFirstTimeEvent = true;
                }
            }

            currentChestIndex = 0;

            return true;
        }

        /// <summary>
        /// Recomputes showExpirationWarning from the oldest chest even when there is no HUD. It
        /// then sends the chest count and that flag as UPDATE_LOOT_CHESTS_NOTIF.
        /// </summary>
        private void UpdateNumberOfLootChestsNotification()
        {
            int numChests = Chests.Count;

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();

            showExpirationWarning = nextChestToExpire != null
                                   && nextChestToExpire.GetTimeUntilExpiration(Scene, ExpirationDelay) < TimeRemainingBeforeWarning;

            if (hud != null)
            {
                hud.DispatchEvent("UPDATE_LOOT_CHESTS_NOTIF", new
                {
                    numChests                   = numChests,
                    timingForChestExpiration    = showExpirationWarning
                });
            }
        }

        /// <summary>
        /// Builds the menu data for one chest. It copies flags from the chest and, when getRewards
        /// is set, adds the storable rewards as flash entries. When setAsOpened is set, it marks
        /// the chest at currentChestIndex as opened.
        /// </summary>
        private Object GetLootChestToClaim(LootChest chest, bool getRewards = true, bool setAsOpened = true)
        {
            var data = new
            {
                rewards = new List<LootChestRewardFlashData>(),
                isVIPLevelUp = chest.ChestType == LootChestType.LevelUp,
                showCollectLater = chest.ShowCollectLater,
                isNew = !chest.Opened,
                chestType = (int) chest.ChestType,
            };

            if (getRewards)
                data.rewards.AddRange(LootChestToFlash(chest));

            if (setAsOpened)
            {
                SetLootChestAsOpened(currentChestIndex);
            }

            return data;
        }

        /// <summary>
        /// Only rewards that can be stored are shown.
        /// </summary>
        public List<LootChestRewardFlashData> LootChestToFlash(LootChest chest)
        {
            return LootChestToFlash(chest.Rewards.Where(x => x.Value.CanStore(Scene)).Select(x => x.Value));
        }

        /// <summary>
        /// Turns rewards into HUD entries. Boosters, skip costs and instant build costs get one
        /// entry per unit, each with an amount of 1. Every other reward merges into a single entry
        /// per flash name, whose amount sums the real quantities. Example: 3 boosters give three
        /// entries of amount 1, while 100 and 50 of one resource give a single entry of 150. The
        /// entries are then sorted by order.
        /// </summary>
        public List<LootChestRewardFlashData> LootChestToFlash(IEnumerable<Reward> givenRewards)
        {
            List<LootChestRewardFlashData> rewards = new List<LootChestRewardFlashData>();

            TokenComponent tokenComponent = GetComponent<TokenComponent>();

            foreach (Reward reward in givenRewards)
            {
                if (reward.Infos.Category == RewardInfos.RewardCategory.Booster || reward.Infos.Category == RewardInfos.RewardCategory.SkipCost || reward.Infos.Category == RewardInfos.RewardCategory.InstantBuildCost)
                {
                    string rewardFlashName = reward.GetFlashName();
                    int amount = reward.GetRealQuantityToReward(Scene);
                    bool isRare = reward.Infos.IsRare(Scene);

                    //Every single one goes
                    for (int i = 0; i < amount; ++i)
                    {
                        rewards.Add(new LootChestRewardFlashData()
                        {
                            reward = rewardFlashName,
                            amount = 1,
                            isRare = isRare,
                            order = 10
                        });
                    }
                }
                else
                {
                    //Single entry
                    LootChestRewardFlashData reee = rewards.FirstOrDefault(x => x.reward == reward.GetFlashName());

                    //Create it if for some reason doesn't exist in the rewards list already
                    if (reee == null)
                    {
                        reee = new LootChestRewardFlashData() { reward = reward.GetFlashName(), amount = 0, isRare = reward.Infos.IsRare(Scene) };

                        switch (reward.Infos.Category)
                        {
                            case RewardInfos.RewardCategory.Resource:
                            case RewardInfos.RewardCategory.CapacityPercentage:
                                ResourceRewardInfos resourceInfo = reward.Infos.Infos as ResourceRewardInfos;
                                // Resource and capacity rewards take their resource type value as
                                // their order, so they sort among themselves by type.
                                reee.order = resourceInfo.type.ToInt();
                                break;
                            case RewardInfos.RewardCategory.Card:
                            case RewardInfos.RewardCategory.VanguardAtkCard:
                            case RewardInfos.RewardCategory.VanguardDefCard:
                                reee.order = 11;
                                break;
                            case RewardInfos.RewardCategory.Token:
                                // Token entries also carry the token component's description for
                                // the reward name.
                                reee.description = tokenComponent.GetTokenDescription(reward.Name);
                                reee.order = 10;
                                break;
                            default:
                                reee.order = 10;
                                break;
                        }

                        rewards.Add(reee);
                    }

                    reee.amount += reward.GetRealQuantityToReward(Scene);
                }
            }

            // Resources sort by their type value, cards by 11, and every other entry by 10.
            rewards.Sort((LootChestsComponent.LootChestRewardFlashData x, LootChestsComponent.LootChestRewardFlashData y) => { return x.order.CompareTo(y.order); });

            return rewards;
        }

        /// <summary>
        /// Shows the localized time left, wrapped in red font when it falls inside the warning
        /// window. Once the chest has expired, a red expired-and-opened message is returned
        /// instead.
        /// </summary>
        private string GetLootChestTimer(LootChest currentChest)
        {
            Time timeRemaining = currentChest.GetTimeUntilExpiration(Scene, ExpirationDelay);
            if (timeRemaining > Time.Zero)
            {
                string availabililty = LocalizationManager.FormatString("menu.ChestExpires", Game.Components.Utils.DateTimeUtil.FormatTime(timeRemaining));
                if (timeRemaining < TimeRemainingBeforeWarning)
                {
                    availabililty = string.Format("<font color='#FD0D0D'>{0}</font>", availabililty);
                }

                return availabililty;
            }
            else
            {
                return LocalizationManager.FormatString("<font color='#FD0D0D'>{0}</font>", LocalizationManager.ResolveStringId("menu.LastChestExpiredOpened"));
            }
        }

        /// <summary>
        /// Lists every chest for the inventory, each with its real index. The current chest is
        /// moved to the front of the list while keeping that index. Example: three chests with
        /// currentChestIndex 2 come out in the order 2, 0, 1.
        /// </summary>
        public Object NativeGetLootChestInventory()
        {
            List<Object> chestsData = new List<Object>();
            for (int i = 0; i < Chests.Count; ++i)
            {
                LootChest chest = Chests[i];

                var chestData = new
                {
                    chestIndex = i,
                    isVIPChest = chest.ChestType == LootChestType.LevelUp,
                    isNew = !chest.Opened,
                    timingForChestExpiration = chest.GetTimeUntilExpiration(Scene, ExpirationDelay) < TimeRemainingBeforeWarning,
                    chestType = (int) chest.ChestType
                };
                
                if (currentChestIndex == i)
                    chestsData.Insert(0, chestData);
                else
                    chestsData.Add(chestData);
            }

            return new
            {
                chests = chestsData
            };
        }

        // If clicked on an item on the lootchest inventory, use it
        public Object NativeGetLootChestToClaim(int chestIndex)
        {
            // overrideFlashChestIndex is consumed on every call. After ShowLootChestMenu has
            // chosen a chest by type, the index from the HUD is ignored once, so the chosen chest
            // stays current.
            bool flashChestIndex = overrideFlashChestIndex;
            overrideFlashChestIndex = false;

            // A menu override answers instead when it is set. Otherwise an empty list returns
            // null.
            if (MenuOverride != null && MenuOverride.NativeGetLootChestToClaim != null)
            {
                return MenuOverride.NativeGetLootChestToClaim();
            }
            else if (Chests.Count > 0)
            {
                if (!flashChestIndex)
                    currentChestIndex = chestIndex;
                return GetLootChestToClaim(CurrentChest);
            }

            return null;
        }

        /// <summary>
        /// Handles the collect button. With a menu override, the override's collect runs and the
        /// menu closes. Otherwise, if every reward fits, the current chest is collected. If not,
        /// the player is asked first: when only cards overflow, the extra card storage popup opens
        /// directly; otherwise the resources full popup asks whether to go on to the card popup or
        /// close. With no current chest, the menu just closes.
        /// </summary>
        public void NativeCollectLootChest()
        {
            if (MenuOverride != null && MenuOverride.NativeCollectLootChest != null)
            {
                MenuOverride.NativeCollectLootChest();
                CloseLootChestMenu();
            }
            else if (CurrentChest != null)
            {
                if (Reward.CanCollectAllRewards(CurrentChest.Rewards.Values, Scene))
                {
                    CollectRewards(false, currentChestIndex);
                }
                else
                {
                    var hud = Scene.GetGameplay().GetComponent<HUDComponent>();

                    if (hud != null)
                    {
                        PlayerProfileComponent playerProfile = GetComponent<PlayerProfileComponent>();
                        CardManagerComponent cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
                        CurrencyManagerComponent currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();

                        // The listener is stored in popupListener so that the handler can remove
                        // itself on the first response.
                        Action displayCardStoragePopup = () =>
                        {
                            popupListener = hud.AddEventListener("EXTRA_CARD_SPACE_POPUP_RESULT", new Action<Dictionary<String, System.Object>>(response =>
                            {
                                hud.RemoveEventListener(popupListener);
                                popupListener = null;

                                // A result of 0 pays for temporary card storage, 1 (watch ad)
                                // collects without temporary storage, and 3 closes. Choosing to
                                // pay without enough currency reports the missing gems through the
                                // profile, refreshes the badge and returns, without collecting or
                                // closing.
                                int result = Convert.ToInt32(response["result"], CultureInfo.InvariantCulture);
                                List<CurrencyAmount> extraCardSpacePrice = cardManager.GetTemporaryStoragePrice(CurrentChest.Rewards.Values);
                                List<CurrencyAmount> missingCurrencies;
                                if (result == 0 && !currencyManager.HasCurrency(extraCardSpacePrice, out missingCurrencies))
                                {
                                    result = 3;
                                    CurrencyAmount missingGems = missingCurrencies?.FirstOrDefault(x => x.Currency == "Gem");
                                    if (missingCurrencies != null)
                                        playerProfile.DispatchEventNoGems(missingGems.Amount);
                                    UpdateNumberOfLootChestsNotification();
                                    return;
                                }

                                switch (result)
                                {
                                    case 0: // PAY
                                    case 1: // WATCH AD
                                        CollectRewards(result == 0, currentChestIndex);
                                        break;
                                    case 3: // close
                                        UpdateNumberOfLootChestsNotification();
                                        CloseLootChestMenu();
                                        break;
                                }
                            }));

                            // When the card manager does not show the popup, the waiting listener
                            // is dropped and the chest is collected without temporary storage.
                            if (!cardManager.ShowExtraStoragePopupForRewardsList(CurrentChest.Rewards.Values.Where(x => x.Infos.IsCard)))
                            {
                                hud.RemoveEventListener(popupListener);
                                popupListener = null;
                                CollectRewards(false, currentChestIndex);
                            }
                        };

                        // When every overflowing reward is a card, the resources full popup is
                        // skipped.
                        List<Reward> overflowingRewards = Reward.GetOverflowingRewards(CurrentChest.Rewards.Values, Scene);
                        if (overflowingRewards.Count > 0 && overflowingRewards.All(x => x.Infos.IsCard))
                        {
                            displayCardStoragePopup();
                        }
                        else
                        {
                            popupListener = hud.AddEventListener("RESOURCES_FULL_POPUP_RESPONSE", new Action<Dictionary<String, System.Object>>(
                                answer =>
                                {
                                    hud.RemoveEventListener(popupListener);
                                    popupListener = null;

                                    // A true answer continues to the card storage step, while
                                    // false refreshes the badge and closes the menu.
                                    if ((bool)answer["result"])
                                    {
                                        displayCardStoragePopup();
                                    }
                                    else
                                    {
                                        UpdateNumberOfLootChestsNotification();
                                        CloseLootChestMenu();
                                    }
                                }));
                            hud.DispatchEvent("SHOW_RESOURCES_FULL_POPUP", new
                            {
                                callback = "RESOURCES_FULL_POPUP_RESPONSE"
                            });
                        }
                    }
                }
            }
            else
            {
                CloseLootChestMenu();
            }
        }

        /// <summary>
        /// Handles the close button: it refreshes the badge and ends the flow without collecting,
        /// so the chest stays in the list.
        /// </summary>
        public void NativeCloseLootChestWithoutCollect()
        {
            UpdateNumberOfLootChestsNotification();
            CloseLootChestMenu();
        }

        /// <summary>
        /// Holds the one pending HUD popup listener so that its handler can unregister it.
        /// </summary>
        private object popupListener = null;

        /// <summary>
        /// Ends the menu flow. It releases popup blocking, raises OnFinishLootChestFlow, drops any
        /// menu override and resets the index to 0.
        /// </summary>
        private void CloseLootChestMenu()
        {
            UnlockNotificationComponent unc = GetComponent<UnlockNotificationComponent>();
            if (unc != null)
            {
                unc.SetPopupBlocking(false);
            }

            if (OnFinishLootChestFlow != null)
                OnFinishLootChestFlow.Invoke(this, EventArgs.Empty);

            MenuOverride = null;
            currentChestIndex = 0;
        }

        /// <summary>
        /// Returns the text for the expiry notification, based on the oldest chest. It gives the
        /// time left while that is positive, the expired message once it reaches zero, and null
        /// when there are no chests.
        /// </summary>
        private string NativeGetExpirationWarningForNotification()
        {
            if (nextChestToExpire != null)
            {
                Time timeUntilExpiration = nextChestToExpire.GetTimeUntilExpiration(Scene, ExpirationDelay);
                if (timeUntilExpiration > Time.Zero)
                    return LocalizationManager.FormatString("menu.LastChestExpiring", Game.Components.Utils.DateTimeUtil.FormatTime(timeUntilExpiration));
                else
                    return LocalizationManager.ResolveStringId("menu.LastChestExpired");
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the timer text for the chest currently selected in the menu, or null when the
        /// list is empty.
        /// </summary>
        private string NativeGetExpirationWarningForMenu()
        {
            if (CurrentChest != null)
            {
                return GetLootChestTimer(CurrentChest);
            }

            return null;
        }

        /// <summary>
        /// Script-callable wrapper; the result of the grant is discarded.
        /// </summary>
        [Scriptable]
        public void GiveDefaultResourcesLootChest()
        {
            GiveResourceStartLootChest();
        }

        /// <summary>
        /// Grants the start resource chest once. It stops when the chest was already given or when
        /// the DefaultLootChest table does not exist, and it then requires Command to accept the
        /// call. Rows with a positive Quantity become rewards. The chest is stored as StartResource
        /// without collect-later and without a notification, and the menu opens on it.
        /// </summary>
        [RPC]
        private bool GiveResourceStartLootChest()
        {
            Database.Table defaultRewardsTable;
            database.Tables.TryGetValue("DefaultLootChest", out defaultRewardsTable);

            if (ResourceStartLootChestGiven || defaultRewardsTable == null)
                return false;

            if (!this.Command("GiveResourceStartLootChest"))
                return false;

            ResourceStartLootChestGiven = true;

            List<Reward> rewards = new List<Reward>();

            int rewardFieldIndex = defaultRewardsTable.GetFieldIndex("Item");
            int quantityFieldIndex = defaultRewardsTable.GetFieldIndex("Quantity");

            foreach (object[] row in defaultRewardsTable.Rows)
            {
                string rewardName = Convert.ToString(row[rewardFieldIndex], CultureInfo.InvariantCulture);
                int quantity = Convert.ToInt32(row[quantityFieldIndex], CultureInfo.InvariantCulture);

                if (quantity > 0)
                    rewards.AddRange(Reward.CreateRewards(quantity, rewardName, "", Reward.FromType.Loot, Scene));
            }

            AddLootChestWithRewardList(rewards, "BuildPhase", LootChestType.StartResource, false, false);

            ShowLootChestMenu(LootChestType.StartResource);

            return true;
        }

        /// <summary>
        /// One-shot flag set by ShowLootChestMenu and cleared by the next
        /// NativeGetLootChestToClaim.
        /// </summary>
        private bool overrideFlashChestIndex = false;
        /// <summary>
        /// Opening with a type selects the last chest of that type and protects that choice from
        /// the HUD's index, while null keeps the current index. Popups are blocked immediately,
        /// before the HUD event is sent.
        /// </summary>
        public void ShowLootChestMenu(LootChestType? chestType)
        {
            if (chestType != null)
            {
                overrideFlashChestIndex = true;
                UpdateLootChestIndex(chestType);
            }

            UnlockNotificationComponent unc = GetComponent<UnlockNotificationComponent>();
            if (unc != null)
            {
                unc.SetPopupBlockingImmediately(true);
            }

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_LOOTCHEST_MENU", null);
            }
        }

        /// <summary>
        /// Null selects index 0. A type selects the last chest of that type, and the -1 returned
        /// when there is none is mapped to 0.
        /// </summary>
        private void UpdateLootChestIndex(LootChestType? chestType)
        {
            if (chestType == null)
            {
                currentChestIndex = 0;
            }
            else
            {
                currentChestIndex = Chests.FindLastIndex(chest => chest.ChestType == chestType.Value);
                if (currentChestIndex < 0)
                    currentChestIndex = 0;
            }
        }
        
        /// <summary>
        /// Reloads the expiry settings whenever the database changes.
        /// </summary>
        protected override void OnUpdateDatabase(object sender, EventArgs e)
        {
            base.OnUpdateDatabase(sender, e);
            UpdateExpirationParameters();
        }

        /// <summary>
        /// Reads the three timings, in whole seconds, from the row whose Index is 1. Without the
        /// table, the current values stay. Example: an ExpirationDelay of 86400 gives a one-day
        /// expiry.
        /// </summary>
        private void UpdateExpirationParameters()
        {
            Database.Table lootChestExpirationTable;
            if (database.Tables.TryGetValue("LootChestExpirationVariables", out lootChestExpirationTable))
            {
                // The setters store the table values, but the getters still return the cheat
                // values while CheatSkipTimer is on.
                ExpirationDelay             = Time.FromSeconds((float)Convert.ToInt32
                                                    (lootChestExpirationTable.GetCellByFieldValue("Index", 1, "ExpirationDelay")
                                                    , CultureInfo.InvariantCulture));
                
                TimeRemainingBeforeWarning  = Time.FromSeconds((float)Convert.ToInt32
                                                    (lootChestExpirationTable.GetCellByFieldValue("Index", 1, "TimeRemainingBeforeWarning")
                                                    , CultureInfo.InvariantCulture));
                
                TimeRemainingBeforeNotification = Time.FromSeconds((float)Convert.ToInt32
                                                    (lootChestExpirationTable.GetCellByFieldValue("Index", 1, "TimeRemainingBeforeNotification")
                                                    , CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Null gives the first chest. A type gives the most recently added chest of that type,
        /// which matches the index that UpdateLootChestIndex picks.
        /// </summary>
        public LootChest FindLootChest(LootChestType? chestType)
        {
            if (chestType == null)
                return Chests.FirstOrDefault();

            return Chests.LastOrDefault(chest => chest.ChestType == chestType.Value);
        }

        /// <summary>
        /// Returns the first GuildRaid chest whose ChestId equals chestId, or null when there is
        /// none.
        /// </summary>
        public LootChest FindRaidLootChest(String chestId)
        {
            foreach (var chest in Chests)
            {
                if (chest.ChestType == LootChestType.GuildRaid && chest.ChestId == chestId)
                {
                    return chest;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies each gift key that starts with an underscore into customParams without that
        /// prefix, overwriting any existing entry. Example: _Clan is stored as Clan.
        /// </summary>
        public void ExtractRaidEndedCustomParams(Dictionary<String, Object> customParams, JsonValue gift)
        {
            foreach (string miscKey in gift.Keys().Where(x => x.StartsWith("_")))
            {
                customParams[miscKey.Substring(1)] = gift[miscKey];
            }
        }

        /// <summary>
        /// Event arguments carrying the chest that was added or collected.
        /// </summary>
        public class CollectRewardsArgs : EventArgs
        {
            private LootChest mLootChest;

            public LootChest LootChest
            {
                get => mLootChest;
                private set => mLootChest = value;
            }

            public CollectRewardsArgs(LootChest lootChest)
            {
                LootChest = lootChest;
            }
        }

        /// <summary>
        /// One HUD row of a chest's rewards; order decides its position in the sort in
        /// LootChestToFlash.
        /// </summary>
        public class LootChestRewardFlashData
        {
            public string reward { get; set; }
            public int amount { get; set; }
            public bool isRare { get; set; }
            public int order;
            public string description { get; set; }
        }
    }
}
