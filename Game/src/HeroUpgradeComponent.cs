/*
 * A troops upgrade that swaps in the ReduceHeroUpgrade booster category and the hero upgrade
 * channel in place of the troops defaults.
 */
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
    [Component("Game Specific/Meta/Upgrade/Hero Upgrade", false), KeepInHeadlessMode(true)]
    public class HeroUpgradeComponent : TroopsUpgradeComponent
    {
        public HeroUpgradeComponent()
        {
            BoosterCategory = new List<string>() { "ReduceHeroUpgrade" };
            UpgradeChannel = (int)UpgradeChannels.HeroUpgrade;
        }
    }
}
