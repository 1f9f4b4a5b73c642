/*
 * Event argument types for the card crafting flow. A shared base carries the crafting type, card
 * count, card level and vanguard flag. Subclasses add data for each stage: price and payment when
 * crafting starts, timer skipping when a card is crafted, the collected cards and an overflow flag
 * on collection, and a completion percentage and refund on cancellation.
 */
using System.Collections.Generic;
using Ixtarex.Util;

namespace Game
{
    public class CardCraftingEventArgs : RoutedEventArgs
    {
        public int Type { get; set; }
        public int NumberOfCards { get; set; }
        public int CardLevel { get; set; }
        public bool IsVanguardCrafting { get; set; }
    }
    
    public class CardCraftingStartedEventArgs : CardCraftingEventArgs
    {
        public List<CurrencyAmount> Price { get; set; }
        public List<CurrencyAmount> Paid { get; set; }
        public int PaidGems { get; set; }
    }

    public class CardCraftedEventArgs : CardCraftingEventArgs
    {
        public TimerSkippingInfos TimerSkipping { get; set; }
    }

    public class CardCraftingCollectedEventArgs : CardCraftingEventArgs
    {
        public List<string> CollectedCards { get; set; }
        public bool Overflowed { get; set; }
    }

    public class CardCraftingCancelledEventArgs : CardCraftingEventArgs
    {
        public float CompletionPercentage { get; set; }
        public List<CurrencyAmount> Refund { get; set; }
    }
}
