/*
 * Keeps a daily set of random rewards drawn from the inherited reward table and replaces it once a
 * day. During the Build phase, each constant update compares the commander timestamp with
 * LastRewardChecked. When more than a day has passed, RefreshDailyReward draws a new set and
 * resets the timestamp. ClaimRewards grants a list, clears the set and resets the timestamp too.
 * Subclasses react through OnRefreshDailyRewards and OnRewardsCollected.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{

    class DailyRewardComponent : RewardTableComponent
    {
        public DateTime LastRewardChecked { get; protected set; }
        public List<Reward> DailyRewards { get; private set; }
        public int NumberOfRewards { get; private set; }

        public DailyRewardComponent()
        {
            // MinValue makes the first Build-phase update see more than a day elapsed, so a set is
            // drawn at once.
            LastRewardChecked = DateTime.MinValue;
            DailyRewards = new List<Reward>();
        }

        public override void OnStart()
        {
            base.OnStart();

            if (DailyRewards != null)
            {
                DailyRewards.ForEach(x => x.ParseInfos(Scene));
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                if (this.Scene.Commander.TimeStamp - LastRewardChecked > TimeSpan.FromDays(1))
                {
                    RefreshDailyReward();
                }
            }
        }

        private void RefreshDailyReward()
        {
            if (DailyRewards != null) DailyRewards.Clear();
            // Passing false forbids two picks whose rows share a first-reward category.
            DailyRewards = GetRandomRewards(NumberOfRewards, false);

            ResetTimestamp();

            OnRefreshDailyRewards();
        }

        protected virtual void OnRefreshDailyRewards() { }

        protected bool ClaimRewards(List<Reward> rewardsToClaim, bool useCardTemporaryStorage, bool useSource)
        {
            if (rewardsToClaim.Count == 0) return false;

            else
            {
                // When requested, the rewards are also handed to the gameplay card manager's
                // temporary storage before each is claimed.
                if (useCardTemporaryStorage)
                {
                    var player = this.Scene.GetPlayer();
                    CardDeckComponent cardDeck = player.GetComponent<CardDeckComponent>();
                    CardManagerComponent cmComp = Scene.GetGameplay().GetComponent<CardManagerComponent>();

                    // Add to card temporary storage
                    cmComp.AddTemporaryStorage(rewardsToClaim, false);
                }

                // Collect Rewards
                foreach (var reward in rewardsToClaim)
                {
                    // With useSource the component's GameObject is passed as the claim source;
                    // otherwise null is passed.
                    reward.Claim(Scene, null, useSource ? GameObject : null);
                }

                OnRewardsCollected(rewardsToClaim);

                // Reset 
                DailyRewards.Clear();
                // DailyRewards is cleared here, not the list that was passed in.
                ResetTimestamp();

                return true;
            }
        }

        private void ResetTimestamp()
        {
            // Snaps to the most recent 06:00 at or before now. At 03:00 the same-day 06:00 is
            // still ahead, so a day is removed, and the next refresh comes once the timestamp is
            // more than a day past that mark, i.e. after today's 06:00.
            LastRewardChecked = Scene.Commander.TimeStamp.Date + TimeSpan.FromHours(6);
            if (this.Scene.Commander.TimeStamp < LastRewardChecked)
            {
                LastRewardChecked -= TimeSpan.FromDays(1);
            }
        }

        protected virtual void OnRewardsCollected(List<Reward> collectedRewards) { }

        [RPC]
        public bool CheatResetDailyRewards()
        {
            if (!ComponentExtentionsCheat.CheatCommand(this, "CheatResetDailyRewards"))
            {
                return false;
            }
            // Moving the mark back a day makes the next Build-phase update see more than a day
            // elapsed and refresh.
            LastRewardChecked -= TimeSpan.FromDays(1);
            return true;
        }
    }
}
