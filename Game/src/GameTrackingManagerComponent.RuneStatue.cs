/*
 * Free rune collections from the rune statue are reported as PRODUCTION_BUILDING_COLLECT rewards,
 * with all four ExtractRewards flags set.
 */
using Ixtarex.Util;
using Ixtarex.Engine;

namespace Game
{
    partial class GameTrackingManagerComponent
    {
        void RuneStatue_OnFreeRuneCollected(object sender, MarketplaceComponent.DailyRewardArgs e)
        {
            RewardsAndCurrenciesReceived("PRODUCTION_BUILDING_COLLECT", ExtractRewards(e.Rewards, true, true, true, true), null, RewardStatus.Reward_Received);
        }
	}
}
