/*
 * Reports goblin ("MONKEYS") mission activity: a currency spend opens a MONKEY_MISSION build
 * interaction as STARTED, a separate call closes it as COMPLETED, and received rewards are sent as
 * MONKEY_MISSION rewards. Spend and interaction calls name the goblin through ExtractGoblinId,
 * upper-cased.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;

namespace Game
{
    partial class GameTrackingManagerComponent
    {
         public void GoblinCurrencySpent(List<CurrencyAmount> cost, List<CurrencyAmount> paid, int gemsPaid, string goblinId)
        {
            // The base price is sent only when the cost has exactly one currency entry; with
            // several or none it is 0.
            CurrencySpent("MONKEYS", paid, ExtractGoblinId(goblinId).ToUpper(), 1, cost.Count == 1 ? cost[0].Amount : 0, 0, 0, 0, gemsPaid);
            TrackBuildPhaseInteraction(BuildAction.MONKEY_MISSION, ActionStatus.STARTED, TimerType.NORMAL, ExtractGoblinId(goblinId).ToUpper());
        }
        
        public void GoblinInteractionEnd(string goblinId)
        {
            TrackBuildPhaseInteraction(BuildAction.MONKEY_MISSION, ActionStatus.COMPLETED, TimerType.NORMAL, ExtractGoblinId(goblinId).ToUpper());
        }
        
        public void GoblinRewardsReceived(List<Reward> rewards)
        {
            var clan = Scene.GetPlayer().GetComponent<ClanComponent>();
            bool isGuild = clan != null && clan.HasGuild();

            RewardsAndCurrenciesReceived("MONKEY_MISSION", ExtractRewards(rewards, true, true, true, isGuild), null, RewardStatus.Reward_Received);
        }
        
        /// <summary>
        /// Null maps to the kingdom-ground name; a name with no underscore, or nothing after the
        /// first one, gives an empty string. Example: "Goblin_Forest" has '_' at index 6, so the
        /// suffix "Forest" yields "MONKEY_Forest", which callers upper-case.
        /// </summary>
        public string ExtractGoblinId(string goblinId)
        {
            if (goblinId == null) return "MONKEY_KINGDOM_GROUND";
            var suffixStart = goblinId.IndexOf('_') + 1;
            if (suffixStart >= goblinId.Length || suffixStart <= 0) return "";
            return goblinId == "Goblin_KingdomGround" ? "MONKEY_KINGDOM_GROUND" : "MONKEY_" + goblinId.Substring(suffixStart, goblinId.Length - suffixStart);
        }
    }
}
