/*
 * Event arguments that carry the type string of an unlocked card, which is null until it is set.
 */
using System;

namespace Game
{
    public class UnlockCardArgs : EventArgs
    {
        String mUnlockedCardType;

        public String UnlockedCardType
        {
            get
            {
                return mUnlockedCardType;
            }
            set
            {
                mUnlockedCardType = value;
            }
        }
    }
}
