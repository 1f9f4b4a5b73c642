/*
 * Crafts vanguard card packs split into attack and defense cards, and saves and restores crafting
 * progress. The deck it uses is the player's VanguardComponent. GenerateCards draws attack cards
 * first, in a count set by the current pack type, then fills the rest of the total with defense
 * cards using the same weight set and rarity filter. GetData and SetData move the crafting state
 * into and out of a CardCrafterVanguardData.
 */
namespace Game
{
    using System.Collections.Generic;
    using System.Linq;
    using Ixtarex.Engine;
    using System;

    [Component("Game Specific/Buildings/Vanguard Card Crafter", false)]
    [KeepInHeadlessMode(true)]
    internal class VanguardCardCrafterComponent : CardCrafterComponent, IVanguardDataUser
    {
        public class CardCrafterVanguardData : VanguardData
        {
            public bool Crafting { get; set; }
            public int CurrentCraftingPack { get; set; }
            public DateTime CurrentCraftingTimeStamp { get; set; }
            public List<string> CraftedCards { get; set; }
        }

        public int RegularPackNumberOfAttackCards { get; set; }
        public int UltimatePackNumberOfAttackCards { get; set; }
        public int BoostedPackNumberOfAttackCards { get; set; }
        
        protected override void SetCardDeckToUse()
        {
            // When no player is found, the null-conditional leaves cardDeck null.
            cardDeck = PlayerProfileSceneExtentions.GetPlayer(Scene, false)?.GetComponent<VanguardComponent>();
        }

        protected override List<string> GenerateCards(int totalToCraft, string rarityWeightSet, List<CardManagerComponent.CardRarity> rarities)
        {
            // This default covers pack types the switch does not match, so every card is an attack
            // card and the defense count is zero.
            int attackCards = totalToCraft;

            switch (CurrentCraftingPack)
            {
                case (int)CraftingType.Regular:
                    attackCards = RegularPackNumberOfAttackCards;
                    break;
                case (int)CraftingType.Ultimate:
                    attackCards = UltimatePackNumberOfAttackCards;
                    break;
                case (int)CraftingType.Boosted:
                    attackCards = BoostedPackNumberOfAttackCards;
                    break;
            }

            List<string> craftedCards = cardManager.GenerateCards(attackCards, rarityWeightSet,
                (SpellComponent spell) => (spell.CardKind == CardManagerComponent.CardKind.VanguardAtk) && rarities.Contains(spell.CardRarity), MaxCardsDuplicate);

            // Max keeps the defense count from going negative. For example, a total of 5 with 7
            // attack cards draws 0 defense cards.
            craftedCards.AddRange(cardManager.GenerateCards(GameMath.Max(0, totalToCraft - attackCards), rarityWeightSet,
                (SpellComponent spell) => (spell.CardKind == CardManagerComponent.CardKind.VanguardDef) && rarities.Contains(spell.CardRarity), MaxCardsDuplicate));
            return craftedCards;
        }

        ///<inheritdoc />
        public VanguardData GetData()
        {
            // The snapshot holds the component's own CraftedCards list instance, not a copy.
            return new CardCrafterVanguardData()
            {
                Crafting = Crafting,
                CurrentCraftingPack = CurrentCraftingPack,
                CurrentCraftingTimeStamp = CurrentCraftingTimeStamp,
                CraftedCards = CraftedCards
            };
        }

        ///<inheritdoc />
        public void SetData(List<VanguardData> data)
        {
            var raidData = data.FirstOrDefault(x => x is CardCrafterVanguardData) as CardCrafterVanguardData;
            // If no entry of this type is present, the current state is left unchanged.
            if (raidData != null)
            {
                Crafting = raidData.Crafting;
                CurrentCraftingPack = raidData.CurrentCraftingPack;
                CurrentCraftingTimeStamp = raidData.CurrentCraftingTimeStamp;
                // Copying the list means later changes to the component's list do not alter the
                // loaded data object.
                CraftedCards = new List<string>(raidData.CraftedCards);
            }
        }
    }
}
