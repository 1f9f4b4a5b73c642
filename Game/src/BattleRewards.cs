/*
 * Holds the rewards earned in one battle, keyed by a battle ID. Both constructors start with an
 * empty reward list, and the parameterless one leaves BattleID null.
 */
namespace Game
{
    using System.Collections.Generic;
    using Ixtarex.Engine;
    using Ixtarex.Logs;
    using Ixtarex.Util;

    internal class BattleRewards
    {
        private string battleID;

        /// <summary>
        /// Never null after construction, but the setter accepts any list, including null.
        /// </summary>
        private List<Reward> rewards;

        public string BattleID
        {
            get
            {
                return this.battleID;
            }
            set
            {
                this.battleID = value;
            }
        }

        public List<Reward> Rewards
        {
            get
            {
                return this.rewards;
            }
            set
            {
                this.rewards = value;
            }
        }

        public BattleRewards()
        {
            this.Rewards = new List<Reward>();
        }

        public BattleRewards(string battleID)
        {
            this.BattleID = battleID;
            this.Rewards = new List<Reward>();
        }
    }
}
