/*
 * Contract for a card collection and deck: full and empty checks, card level, dust and paid
 * temporary storage costs. RearrangeDeck takes five string arrays and returns a bool, and
 * GetCardLevel takes an optional cardId that defaults to null.
 */
using System.Collections.Generic;

namespace Game
{
    interface IDeck
    {
        IEnumerable<CardDeckComponent.Card> FullCardCollection { get; }

        IEnumerable<CardDeckComponent.Card> FullCardDeck { get; }

        bool CollectionFull { get; }

        bool CollectionEmpty { get; }

        bool DeckFull { get; }

        bool DeckEmpty { get; }

        bool ReachedCardHardLimit { get; }

        int CardLevel { get; set; }

        CurrencyAmount Dust { get; }

        bool EnablePaidTemporaryStorage { get; }

        List<CurrencyAmount> CostPerTemporaryStorageSpace { get; }

        bool RearrangeDeck(string[] collection, string[] deck, string[] burned, string[] fusioned, string[] fusionResult);
        int GetCardLevel(string cardId = null);
    }
}
