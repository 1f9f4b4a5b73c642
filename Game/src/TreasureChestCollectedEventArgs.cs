/*
 * Routed event payload carrying only the amount collected from a treasure chest.
 */
using Ixtarex.Util;

namespace Game
{
    public class TreasureChestCollectedEventArgs : RoutedEventArgs
    {
        public int Amount { get; set; }
    }
}
