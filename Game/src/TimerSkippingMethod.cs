/*
 * How a timer was skipped, with NotSkipped as the default zero value.
 */
using Ixtarex.Engine;


namespace Game
{
    public enum TimerSkippingMethod
    {
        NotSkipped,
        Gems,
        InstantGems,
        SkipGift,
    }
}
