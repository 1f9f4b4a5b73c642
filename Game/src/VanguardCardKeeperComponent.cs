namespace Game
{
    using Ixtarex.Engine;

    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Vanguard Card Keeper", false)]
    internal class VanguardCardKeeperComponent : CardKeeperComponent
    {
        public int MaximumCardsInDefenseDeck { get; set; }
        public int MaximumCardsInDefenseCollection { get; set; }

        protected override void SetCardDeck()
        {
            var player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
            if (player != null)
            {
                cardDeck = player.GetComponent<VanguardComponent>();
            }
        }

        protected override void UpdateCardDeck()
        {
            if (cardDeck != null)
            {
                // Assumes the player is present whenever a deck was set, and that it carries a
                // rune component.
                var runeComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<RuneComponent>();

                var vanguardCardDeck = cardDeck as VanguardComponent;
                if (vanguardCardDeck != null)
                {
                    var extraCardSlotRune = runeComponent.GetRune(RuneComponent.Type.ExtraCardSlots);
                    // Storage must be clamped while MaximumCardsInCollection still holds the old
                    // limit. Cards over the new boosted limit go to storage, never below zero or
                    // above the current storage: old limit 30, storage 5, new limit 28 gives 7,
                    // clamped to 5.
                    vanguardCardDeck.AttackCards.TemporaryStorage = GameMath.Clamp(vanguardCardDeck.AttackCards.MaximumCardsInCollection + vanguardCardDeck.AttackCards.TemporaryStorage - extraCardSlotRune.GetBoostedValue(MaximumCardsInCollection, out var unusedIsBoosted), 0, vanguardCardDeck.AttackCards.TemporaryStorage);
                    // The stored limit includes the rune boost, as does the limit the overflow
                    // above is measured against.
                    vanguardCardDeck.AttackCards.MaximumCardsInCollection = extraCardSlotRune.GetBoostedValue(MaximumCardsInCollection, out unusedIsBoosted);
                    vanguardCardDeck.AttackCards.MaximumCardsInDeck = MaximumCardsInDeck;

                    // Defence cards follow the same order with their own limits.
                    vanguardCardDeck.DefenseCards.TemporaryStorage = GameMath.Clamp(vanguardCardDeck.DefenseCards.MaximumCardsInCollection + vanguardCardDeck.DefenseCards.TemporaryStorage - extraCardSlotRune.GetBoostedValue(MaximumCardsInDefenseCollection, out unusedIsBoosted), 0, vanguardCardDeck.DefenseCards.TemporaryStorage);
                    vanguardCardDeck.DefenseCards.MaximumCardsInCollection = extraCardSlotRune.GetBoostedValue(MaximumCardsInDefenseCollection, out unusedIsBoosted);
                    vanguardCardDeck.DefenseCards.MaximumCardsInDeck = MaximumCardsInDefenseDeck;
                    vanguardCardDeck.UpdateHUD(false);
                }
            }
        }
    }
}
