/*
 * Event arguments for a card burn: the names of the burned cards and the rewards earned. Both
 * lists are null until assigned, and each setter stores the reference it is given.
 */
using System;
using System.Collections.Generic;

namespace Game
{
    public class CardsBurnedEventArgs : EventArgs
    {
        List<String> mBurnedCards;
        List<Reward> mRewardsEarned;

        public List<String> BurnedCards
        {
            get
            {
                return mBurnedCards;
            }
            set
            {
                mBurnedCards = value;
            }
        }

        public List<Reward> RewardsEarned
        {
            get
            {
                return mRewardsEarned;
            }
            set
            {
                mRewardsEarned = value;
            }
        }
    }
}
