/*
 * Keeps a player's profile state: statistics, recording and paying-user flags, usage trackers,
 * world-map positions, inventory, activity feeds and scene names. Inventory sync runs from
 * SetInventory(string) through InventoryToDictionary into SetInventory(Dictionary), which calls
 * GetInventoryDiff to work out what grew. It then turns the increases into rewards, claims or
 * stages them, and raises the IAP, payment and inventory events before it commits the new counts
 * to Inventory and PendingCollection. GetCrmTrackersAsJson builds one flat dictionary from the
 * trackers, statistics and helper methods, and from any sibling components present, then
 * serializes it to JSON. SetIsPAU and SetIsRecording change their flags only after the matching
 * command call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using System.ComponentModel;

namespace Game
{
    partial class PlayerProfileComponent : PropertyTableComponent
    {
        #region Statistics
        /// <summary>
        /// Reported under the same key "PctArmyLost" by GetCrmTrackersAsJson.
        /// </summary>
        public float PctArmyLost
        {
            get { return pctArmyLost; }
            set { pctArmyLost = value; }
        }

        public int PVEVictoryCount
        {
            get { return pveVictoryCount; }
            set { pveVictoryCount = value; }
        }

        public int PVEDefeatCount
        {
            get { return pveDefeatCount; }
            set { pveDefeatCount = value; }
        }

        public int TutorialGameplayTime
        {
            get { return tutorialGameplayTime; }
            set { tutorialGameplayTime = value; }
        }

        public int TotalGameplayTime
        {
            get { return totalGameplayTime; }
            set { totalGameplayTime = value; }
        }

        /// <summary>
        /// The setter is private; in this code the count grows only through
        /// Goblin_OnSendGoblinOnMission, and GetCrmTrackersAsJson reports it as "NbGoblinsUsed".
        /// </summary>
        public int NbGoblinsUsed
        {
            get { return nbGoblinsUsed; }
            private set { nbGoblinsUsed = value; }
        }

        public bool IsRecording
        {
            get { return isRecording; }
            set { isRecording = value; }
        }
        bool IsRecordingStateUpdateRequired
        {
            get { return isRecordingStateUpdateRequired; }
            set { isRecordingStateUpdateRequired = value; }
        }

        [DoNotSerialize]
        public bool IsReplaying
        {
            get { return isReplaying; }
            set { isReplaying = value; }
        }

        [DoNotSerialize]
        public int LastSelectedTabId
        {
            get { return lastSelectedTabId; }
            set { lastSelectedTabId = value; }
        }

        public bool IsPAU
		{
			get { return isPAU; }
            private set { isPAU = value; }
		}
		
		/// <summary>
		/// True only when the CRM reports ads disabled for paying users and this profile is marked
		/// PAU. The CRM check runs first, so it is evaluated even for non-paying profiles.
		/// </summary>
		public bool BlockAds
		{
			get { return Scene.CRM.AdsDisabledForPAU() && IsPAU;}
        }

        public int TargetKeepLevel
        {
            get { return targetKeepLevel; }
            set { targetKeepLevel = value; }
        }


        /// <summary>
        /// The flag is set only if the "SetIsPAU" command goes through; on failure it returns false
        /// and IsPAU stays as it was. Nothing shown here resets IsPAU to false.
        /// </summary>
        [RPC]
        bool SetIsPAU()
        {
            if ( !this.Command("SetIsPAU") )
            {
                return false;
            }

            IsPAU = true;

            return true;
        }

        /// <summary>
        /// Uses DefenderCommand when this component's GameObject is the player that
        /// GetPlayer(Scene, true) returns, and Command otherwise. The local IsRecording flag
        /// changes only after the chosen command returns true.
        /// </summary>
        [RPC]
        bool SetIsRecording(bool isRecording)
        {
            if (GameObject == PlayerProfileSceneExtentions.GetPlayer(Scene, true))
            {
                if (!this.DefenderCommand("SetIsRecording", isRecording))
                {
                    return false;
                }
            }
            else
            {
                if (!this.Command("SetIsRecording", isRecording))
                {
                    return false;
                }
            }
            IsRecording = isRecording;
            return true;
        }

        /// <summary>
        /// The event arguments are ignored, so any IAP purchase event marks the profile as a paying
        /// user.
        /// </summary>
        void CRM_OnIAPBuyEvent(object sender, JsonValue args)
        {
            SetIsPAU();
        }

        #region Session Time

        /// <summary>
        /// Adds up the durations of sessions that started between dayCount days before the
        /// commander timestamp and the timestamp itself, both ends included. A session counts in
        /// full even if it runs past the timestamp, and a session that started before the window
        /// counts not at all. Sessions with no Duration add nothing. For dayCount 1 with sessions
        /// of 30 and 15 minutes, the result is 2700 seconds, truncated to a whole number.
        /// </summary>
        public int GetTimePlayedInPrevDays(int dayCount)
        {
            TimeSpan result = TimeSpan.Zero;
            List<CGameTime.Session> sessionsInLastDays = Sessions.FindAll(
                s => { return s.StartTime >= Scene.Commander.TimeStamp.AddDays(-dayCount) && s.StartTime <= Scene.Commander.TimeStamp; });
            foreach (CGameTime.Session session in sessionsInLastDays)
            {
                if (session.Duration.HasValue)
                {
                    result += session.Duration.Value;
                }
            }

            return (int)result.TotalSeconds;
        }
        #endregion

        #region Trackers
        /// <summary>
        /// Creates a Tracker and stores it when the id is missing, so it never returns null and
        /// later calls with the same id return the same instance.
        /// </summary>
        public Tracker GetTracker(TrackerId id)
        {
            Tracker result = null;
            if (!Trackers.TryGetValue(id, out result))
            {
                result = new Tracker();
                Trackers.Add(id, result);
            }
            return result;
        }
        #endregion

        public List<Opponent> Opponents
        {
            get { return opponents; }
            private set { opponents = value; }
        }

        public List<Opponent> OpponentsWaitingList
        {
            get { return opponentsWaitingList; }
            private set { opponentsWaitingList = value; }
        }

        public List<string> DisabledNotificationGroups
        {
            get { return disabledNotificationGroups; }
            private set { disabledNotificationGroups = value; }
        }

        [DoNotSerialize]
        public Opponent LastInWaitingList
        {
            get { return lastInWaitingList; }
            set { lastInWaitingList = value; }
        }

        public int NumOpponentPositions
        {
            get { return numOpponentPositions; }
            set { numOpponentPositions = value; }
        }

        /// <summary>
        /// Positions held by listed opponents and by the current neutral PVE entries. A value of -1
        /// is filtered out, so entries carrying it hold no slot.
        /// </summary>
        private IEnumerable<int> OccupiedPositions
        {
            get
            {
                var opponentPositions = from x in Opponents select x.Position;
                var worldmapOpponentPositions = from x in CurrentNeutralPVEs select x.Value.Position;

                return Enumerable.Concat(opponentPositions, worldmapOpponentPositions).Where( x => x != -1 );
            }
        }

        /// <summary>
        /// Enumerable.Range takes a start and a count. Regular opponents draw from 0 through 19,
        /// and neutral PVEs from 20 through 20 + NumberOfConcurrentNeutralPVE - 1. Example: with
        /// opponents at 3 and 7, the regular pool is the 18 values 0–19 minus {3, 7}, and
        /// Random.Next picks one because its upper bound is exclusive. When the pool is empty,
        /// firstIndex is returned even though it is occupied.
        /// </summary>
        int GetRandomFreeWorldMapPosition( bool neutralPVE = false )
        {
            int neutralPveMin = 20;
            int firstIndex = neutralPVE ? neutralPveMin : 0;
            int lastIndexPlusOne = neutralPVE ? NumberOfConcurrentNeutralPVE : neutralPveMin;
            var resultSet = Enumerable.ToList(Enumerable.Except(Enumerable.Range(firstIndex, lastIndexPlusOne), OccupiedPositions));
            return resultSet.Count > 0
                ? resultSet[Scene.Commander.Random.Next(0, resultSet.Count)]
                : firstIndex;
        }

        #endregion

        #region Inventory

        public Dictionary<string, int> Inventory
        {
            get { return inventory; }
            private set { inventory = value; }
        }

        public Dictionary<string, int> PendingCollection
        {
            get { return pendingCollection; }
            private set { pendingCollection = value; }
        }

        public List<string> UnlockInventory
        {
            get { return unlockInventory; }
            private set { unlockInventory = value; }
        }
        /// <summary>
        /// Explicit accessors over the onInventorySet delegate; it is raised at the end of
        /// SetInventory and passes the updated Inventory.
        /// </summary>
        public event EventHandler<Dictionary<string, int>> OnInventorySet
        {
            add { onInventorySet += value; }
            remove { onInventorySet -= value; }
        }

        #region Unlockables
        public event EventHandler<string> OnUnlockInventoryChanged
        {
            add { onUnlockInventoryChanged += value; }
            remove { onUnlockInventoryChanged -= value; }
        }

        /// <summary>
        /// Duplicate keys are ignored, and the change event fires only when a key is actually
        /// added.
        /// </summary>
        public void AddUnlockKey(string key)
        {
            if (!UnlockInventory.Contains(key))
            {
                UnlockInventory.Add(key);
                if (onUnlockInventoryChanged != null)
                    onUnlockInventoryChanged(this, key);
            }
        }
        #endregion

        /// <summary>
        /// Raised from SetInventory for IAP syncs that produce at least one nonzero reward.
        /// </summary>
        public event OnIAPRewardsCollectedFunction OnIAPRewardsCollected
        {
            add { onIAPRewardsCollected += value; }
            remove { onIAPRewardsCollected -= value; }
        }

        /// <summary>
        /// Outside the VanguardBuild phase every item counts as collectable. Inside it, a single
        /// CRM reward of quantity 1 is built for the name and its CanClaim decides.
        /// </summary>
        public bool CanBeImmediatelyCollected(string name)
        {
            PhaseComponent.MissionType currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType;
            if( currentPhase == PhaseComponent.MissionType.VanguardBuild )
            {
                Reward reward = Enumerable.FirstOrDefault(Reward.CreateRewards(1, name, string.Empty, Reward.FromType.CRM, Scene));
                return reward.CanClaim(this.Scene);
            }
            return true;
        }

        /// <summary>
        /// For each collectable key, returns how much the new count exceeds Inventory, or the full
        /// count if the key is new; keys that stayed the same or dropped are omitted. Example:
        /// Inventory {Crown: 5} and new {Crown: 8, Key: 2} give {Crown: 3, Key: 2}. A null input
        /// returns null rather than an empty dictionary.
        /// </summary>
        public Dictionary<string, int> GetInventoryDiff(Dictionary<string, int> newInventory)
        {
            if (newInventory != null)
            {
                var result = new Dictionary<string, int>();
                foreach (var item in newInventory)
                {
                    if (CanBeImmediatelyCollected(item.Key))
                    {
                        int oldValueExists = 0;
                        if (Inventory.TryGetValue(item.Key, out oldValueExists))
                        {
                            if (oldValueExists < item.Value)
                            {
                                result.Add(item.Key, item.Value - oldValueExists);
                            }
                        }
                        else
                        {
                            result.Add(item.Key, item.Value);
                        }
                    }
                }
                return result;
            }

            return null;
        }

        /// <summary>
        /// Two diffs are built: currentNew, filtered by CanBeImmediatelyCollected, decides which
        /// Inventory entries are committed at the end; totalNew, not filtered that way, decides
        /// which rewards are created.
        /// </summary>
        public void SetInventory(Dictionary<string, int> newInventory, bool forIAP)
        {
            VIPComponent vip = GetComponent<VIPComponent>();
            var phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();

            var totalNew = new Dictionary<string, int>();
            var currentNew = GetInventoryDiff(newInventory);
            int newGems = 0;
            int newVal;
            int diffVal;
            foreach (KeyValuePair<string, int> item in newInventory)
            {
                // Gems are handled against GemsIAP rather than Inventory. With GemsIAP at 100 and
                // a new value of 130, newGems is 30 and GemsIAP becomes 130. Gems never enter
                // totalNew.
                if (item.Key == "Gem")
                {
                    newGems = item.Value - GemsIAP;
                    GemsIAP = item.Value;
                    continue;
                }

                //Guild Boss Item
                if (Reward.IsGuildGift(item.Key))
                {
                    // Guild gift keys create no rewards here, but they still reach
                    // PendingCollection below.
                    continue;
                }

                if (Inventory.TryGetValue(item.Key, out newVal))
                {
                    //Item modifed
                    if (newVal < item.Value)
                    {
                        diffVal = item.Value - newVal;
                        if ( item.Key == "Crown" )
                        {
                            // The VIP crown bonus is a percentage added to the increase and
                            // truncated by the int cast. An increase of 100 with a 10% bonus
                            // becomes 100 + 10 = 110. currentNew gets the boosted value only if
                            // the key is collectable now.
                            diffVal += (int)(diffVal * (vip.GetIAPCrownBonus() / 100f));
                            if (currentNew.ContainsKey("Crown"))
                            {
                                currentNew["Crown"] = diffVal;
                            }
                        }
                        else if ( item.Key == "VIXP" )
                        {
                            // Same percentage bonus as crowns, using the VIP XP bonus rate.
                            diffVal += (int)(diffVal * (vip.GetIAPVIXPBonus() / 100f));
                            if (currentNew.ContainsKey("VIXP"))
                            {
                                currentNew["VIXP"] = diffVal;
                            }
                        }
                        totalNew.Add(item.Key, diffVal);
                    }
                }
                else
                {
                    // A key missing from Inventory counts in full as new.
                    totalNew.Add(item.Key, item.Value);
                }
            }

            // Each entry becomes one or more IAP rewards. Every reward is handed to the card
            // manager's temporary storage before anything is claimed.
            var rewards = totalNew.SelectMany(x => Reward.CreateRewards(x.Value, x.Key, string.Empty, Reward.FromType.IAP, Scene)).ToList();

            if (rewards.Count > 0)
            {
                var gameplay = Scene.GetGameplay();
                var cardManager = gameplay.GetComponent<CardManagerComponent>();
                cardManager.AddTemporaryStorage(rewards, true);

                foreach (Reward reward in rewards)
                {
                    // Claimable rewards are claimed for this GameObject. Resource and capacity
                    // rewards that cannot be claimed instead overwrite the matching
                    // VanguardResources slot with their quantity; the value is not added. Other
                    // unclaimable categories are left in temporary storage only.
                    if (reward.CanClaim(Scene))
                    {
                        reward.Claim(Scene, this.GameObject);
                    }
                    else if (reward.Infos.Category == RewardInfos.RewardCategory.Resource || reward.Infos.Category == RewardInfos.RewardCategory.CapacityPercentage)
                    {
                        ResourceRewardInfos rewardInfos = (ResourceRewardInfos)reward.Infos.Infos;
                        VanguardResources[rewardInfos.type.ToInt()] = reward.GetRealQuantityToReward(Scene);
                    }
                }
            }

            // The IAP event fires only when this is an IAP sync and some reward has a nonzero
            // quantity. It runs before the gem rewards are appended, so its list holds no gems.
            if (forIAP && rewards.Any(x => x.GetRealQuantityToReward(Scene) != 0) )
            {
                if( onIAPRewardsCollected != null && rewards.Count > 0 )
                {
                    onIAPRewardsCollected(this, new IAPRewardsCollectedArgs(){Rewards = rewards});
                }
            }


            if (newGems > 0)
            {
                // Gem rewards are appended only after claiming and the IAP event, so they are not
                // claimed here and appear only in the payment-complete totals.
                rewards.AddRange(Reward.CreateRewards(newGems, "Gem", string.Empty, Reward.FromType.IAP, Scene));
            }

            // The HUD is refreshed when a scene is displayed and any vanguard resource slot is
            // positive, which the staging above may have set.
            if (!Scene.Headless && VanguardResources.Any(x => x > 0))
            {
                Scene.GetGameplay().GetComponent<ResourcesComponent>().UpdateHUD(false);
            }

            // The check is repeated after the gems are added, so a purchase of gems alone can
            // still reach onPaymentComplete.
            if (forIAP && rewards.Any(x => x.GetRealQuantityToReward(Scene) != 0))
            {
                if ((newGems != 0 || totalNew.Count() > 0) && onPaymentComplete != null)
                {
                    var resultDic = new Dictionary<string, int>();
                    // Quantities are summed by flash name with guild gifts left out. Two rewards
                    // with the same flash name, such as 5 and 3, give a single entry of 8.
                    foreach (var reward in rewards.Where(x => !Reward.IsGuildGift(x.Name)))
                    {
                        int tmpDicValue;
                        if (resultDic.TryGetValue(reward.GetFlashName(), out tmpDicValue))
                        {
                            resultDic[reward.GetFlashName()] = tmpDicValue + reward.GetRealQuantityToReward(Scene);
                        }
                        else
                        {
                            resultDic.Add(reward.GetFlashName(), reward.GetRealQuantityToReward(Scene));
                        }
                    }

                    onPaymentComplete(resultDic);
                }
            }

            // A pending boost message is set only when a scene is displayed, a
            // "KingdomBoost"-prefixed key increased, and the phase is not VanguardBuild.
            if (!Scene.Headless && totalNew.Any(x => x.Key.StartsWith("KingdomBoost")) && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType != PhaseComponent.MissionType.VanguardBuild)
            {
                Scene.GetGameplay().GetComponent<HUDComponent>().PendingBoostMessage = true;
            }

            // Only keys in currentNew are committed at their absolute new value. Keys that were
            // skipped or not collectable keep their old count, so the next sync compares against
            // that older count.
            foreach (KeyValuePair<string, int> item in currentNew)
            {
                Inventory[item.Key] = newInventory[item.Key];
            }
            //Update inventory & Add new item
            foreach (KeyValuePair<string, int> item in newInventory)
            {
                PendingCollection[item.Key] = item.Value;
            }
            if (onInventorySet != null) 
                onInventorySet(this, Inventory);
        }

        /// <summary>
        /// Every contributor, including the helper methods and the sibling components, adds to one
        /// dictionary with Dictionary.Add, which throws if two of them use the same key. Each
        /// tracker adds three keys: its id's string form followed by "LastDay", "LastWeek" or
        /// "LastMonth".
        /// </summary>
        public string GetCrmTrackersAsJson()
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            foreach (KeyValuePair<TrackerId, Tracker> tracker in Trackers)
            {
                TrackerId id = tracker.Key;
                Tracker value = tracker.Value;

                data.Add(id + "LastDay", value.LastDay);
                data.Add(id + "LastWeek", value.LastWeek);
                data.Add(id + "LastMonth", value.LastMonth);
            }

            // Data
            data.Add("PctArmyLost", PctArmyLost);
            data.Add("MedalCount", NumMedals);
            data.Add("KeepLevel", KeepLevel);
            data.Add("LastAmountSpent", LastAmountSpent);
            data.Add("TimePlayedLastDay", GetTimePlayedInPrevDays(1));
            data.Add("TimePlayedLastWeek", GetTimePlayedInPrevDays(7));
            data.Add("PVEWinRatio", GetRatio(PVEVictoryCount, PVEDefeatCount));
            data.Add("PVPDefenseWinRatio", GetRatio(NumberOfSuccessfulDefenses, NumberOfFailedDefenses));
            data.Add("PVPAttackWinRatio", GetRatio(NumberOfPvPBattlesWon, NumberOfPvPBattlesLost));
            data.Add("LivePVPAttackWinRatio", GetRatio(NumberOfLivePvPAttackWon, NumberOfLivePvPAttackLost));
            data.Add("LivePVPDefenseWinRatio", GetRatio(NumberOfLivePvPDefenseWon, NumberOfLivePvPDefenseLost));
            data.Add("LastChapterPlayed", LastChapterPlayed);
            data.Add("HeroCount", UnlockedHeroCount);
            data.Add("GemQuantity", Gems);
            data.Add("TavernTotalRefresh", TavernTotalRefresh);
            data.Add("TavernTotalOpenedChests", TavernTotalOpenedChests);
            data.Add("NbGoblinsUsed", NbGoblinsUsed);
            data.Add("NbLivePVPPlayed", NumberOfLivePvPPlayed);

            // The VIP values stay 0 when GetPlayer(Scene, false) finds no player or this object
            // has no VIPComponent.
            int vipLevel = 0;
            int vixp = 0;
            int crowns = 0;
            if (PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null)
            {
                VIPComponent vip = GetComponent<VIPComponent>();
                if (vip != null)
                {
                    vipLevel = vip.Level;
                    vixp = vip.VIXP.Count;
                    crowns = vip.Crowns;
                }
            }
            data.Add("VIPLevel", vipLevel);
            data.Add("VIXP", vixp);
            data.Add("CrownQuantity", crowns);

            GetResourcesTrackers(data);
            GetCardsTrackers(data);
            GetAchievementTrackers(data);

            // singlePlayerMaps is used without a null check, unlike the component lookups that
            // follow, which are skipped when absent.
            singlePlayerMaps.GetSinglePlayerMapsTrackers(data);

            ClanComponent clan = GetComponent<ClanComponent>();
            if (clan != null)
            {
                clan.GetClanTrackers(data);
            }

            PetManagerComponent petManager = GetComponent<PetManagerComponent>();
            if( petManager != null )
            {
                petManager.GetPetTrackers(data);
            }

            VanguardComponent vanguard = GetComponent<VanguardComponent>();
            if( vanguard != null )
            {
                vanguard.GetVanguardTrackers(data);
            }

            RuneComponent rune = GetComponent<RuneComponent>();
            if( rune != null )
            {
                rune.GetRuneTrackers(data);
            }

            // The whole flattened dictionary becomes one JSON object through JsonFx's JsonWriter.
            return JsonWriter.Serialize(data);
        }

        /// <summary>
        /// Adds the two counts only when an AchievementComponent exists; otherwise the keys are
        /// missing, not set to zero.
        /// </summary>
        void GetAchievementTrackers(Dictionary<string, object> data)
        {
            AchievementComponent achievements = GetComponent<AchievementComponent>();
            if (achievements != null)
            {
                data.Add("BuildingAchievementsCompleted", achievements.GetCompletedAchievementCount(AchievementCategory.Build));
                data.Add("AttackAchievementsCompleted", achievements.GetCompletedAchievementCount(AchievementCategory.Attack));
            }
        }

        void GetResourcesTrackers(Dictionary<string, object> data)
        {
            var res = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ResourcesComponent>();

            if (res != null)
            {
                foreach (var resource in res.Resources)
                {
                    // Float division, so a resource at 50 of 200 reports 0.25. A zero capacity
                    // yields infinity or NaN rather than an exception.
                    data.Add(resource.Name + "FillPct", ((float)resource.Count) / resource.Capacity);
                    data.Add("Available" + resource.Name + "Capacity", resource.AvailableCapacity);
                }
            }
        }

        /// <summary>
        /// The three keys are always written and default to 0 when the player, the gameplay object
        /// or the deck is missing.
        /// </summary>
        void GetCardsTrackers(Dictionary<string, object> data)
        {
            int legendaryCardCount = 0;
            int cardQuantity = 0;
            int shadowglueCount = 0;
            GameObject player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
            GameObject gameplay = GameplaySceneExtentions.GetGameplay(Scene);
            if (player != null && gameplay != null)
            {
                CardDeckComponent deck = player.GetComponent<CardDeckComponent>();
                if (deck != null)
                {
                    cardQuantity = deck.CardCollection.Count;
                    legendaryCardCount = deck.CardCountForRarity(CardManagerComponent.CardRarity.Legendary);
                    shadowglueCount = deck.ShadowGlue;
                }
            }
            data.Add("CardInventoryCount", cardQuantity);
            data.Add("UltimateCardCount", legendaryCardCount);
            data.Add("ShadowGlueCount", shadowglueCount);
        }

        #region Analytics

        /// <summary>
        /// Returns v1's share of the total, so 3 wins and 1 loss give 3 / 4 = 0.75. When both are
        /// zero it returns 0 instead of dividing by zero.
        /// </summary>
        private float GetRatio(float v1, float v2)
        {
            if (v1 != 0.0f || v2 != 0.0f)
            {
                return v1 / (v1 + v2);
            }
            else
            {
                return 0.0f;
            }
        }

        #endregion

        public event EventHandler StartAttack
        {
            add { startAttack += value; }
            remove { startAttack -= value; }
        }

        /// <summary>
        /// Each goblin mission event adds one to the count reported to the CRM.
        /// </summary>
        void Goblin_OnSendGoblinOnMission(object obj, RoutedEventArgs args)
        {
            NbGoblinsUsed++;
        }

        #region Conversion

        /// <summary>
        /// Keys whose JSON value cannot be read as an int are dropped, and no error is raised for
        /// them.
        /// </summary>
        public Dictionary<string, int> InventoryToDictionary(string jsonString)
        {
            var result = new Dictionary<string, int>();

            JsonValue value = JsonValue.FromJSONString(jsonString);
            int intValue;
            foreach (string key in value.Keys())
            {
                if (value.TryGetValue<int>(out intValue, key))
                {
                    result.Add(key, intValue);
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the JSON into counts and runs the dictionary overload with the same forIAP flag.
        /// </summary>
        public void SetInventory(string jsonString, bool forIAP)
        {
            SetInventory(InventoryToDictionary(jsonString), forIAP);
        }
        #endregion

        #endregion

        #region Activity Feed
        /// <summary>
        /// Browsable(false) from System.ComponentModel hides the property from property-grid style
        /// editors.
        /// </summary>
        [Browsable( false )]
        public List<Activity> ActivityFeed
        {
            get { return activityFeed; }
            private set { activityFeed = value; }
        }

        [Browsable( false )]
        public List<Activity> AttackActivityFeed
        {
            get { return attackActivityFeed; }
            private set { attackActivityFeed = value; }
        }

        [Browsable( false )]
        public List<Activity> ActivityFeedFromPN
        {
            get { return activityFeedFromPN; }
            set { activityFeedFromPN = value; }
        }

        /// <summary>
        /// The setter is private, so outside code can read the timestamp but not change it.
        /// </summary>
        public DateTime LastActivityFeedCheck
        {
            get { return lastActivityFeedCheck; }
            private set { lastActivityFeedCheck = value; }
        }

        public event OnActivityFeedRewardCollectedFunction OnActivityFeedRewardCollected
        {
            add { onActivityFeedRewardCollected += value; }
            remove { onActivityFeedRewardCollected -= value; }
        }

        public int CurrentRevenge
        {
            get { return currentRevenge; }
            private set { currentRevenge = value; }
        }
        #endregion

        #region Portal
        public int HighestRaidScore
        {
            get { return highestRaidScore; }
            set { highestRaidScore = value; }
        }

        public DateTime NextTreasureChestSpawnTime
        {
            get { return nextTreasureChestSpawnTime; }
            set { nextTreasureChestSpawnTime = value; }
        }

        /// <summary>
        /// The setter is private, so outside code can change the list's contents but cannot replace
        /// the list.
        /// </summary>
        public List<int> GiftedAppsEnhancedGame
        {
            get { return giftedAppsEnhancedGame; }
            private set { giftedAppsEnhancedGame = value; }
        }

        [DoNotSerialize]
        public List<int> PendingAppsToGift
        {
            get { return pendingAppsToGift; }
            private set { pendingAppsToGift = value; }
        }
        #endregion

        #region Night Raids
        /// <summary>The name of the build scene.</summary>
        public string BuildScene
        {
            get { return buildScene; }
            set { buildScene = value; }
        }

        /// <summary>The name of the vanguard scene.</summary>
        public string VanguardScene
        {
            get { return vanguardScene; }
            set { vanguardScene = value; }
        }

        /// <summary> XP earned during the battle. </summary>
        public int XPWonDuringBattle
        {
            get { return xpWonDuringBattle; }
            set { xpWonDuringBattle = value; }
        }
        #endregion
    }
}
