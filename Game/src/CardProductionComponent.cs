/*
 * Turns a building's accumulated production into random cards for the player's deck. Quantity from
 * the production base is the number of cards to draw. Collect rolls a rarity for each card from
 * the three chance weights, picks a random standard card of that rarity, and accumulates it in the
 * card manager. It then asks the manager to add the batch to the collection and zeroes Quantity in
 * the manager's callback. The building's upgrade level is copied into the deck's card level at
 * post-start and after each completed upgrade.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [Component("Game Specific/Resources/Card Production", false)]
    internal class CardProductionComponent : ProductionComponent
    {
        /// <summary>
        /// Floating HUD element for the collect bubble: null while hidden, created by ShowBubble,
        /// and disposed by HideBubble and OnStop.
        /// </summary>
        private HUDComponent.FloatingElement bubble = null;

        /// <summary>
        /// These are relative weights, not percentages, because Collect divides by their sum;
        /// 8/1.5/0.5 behaves like the 80/15/5 defaults set in the constructor.
        /// </summary>
        private float chanceCommon;
        public float ChanceCommon
        {
            get => chanceCommon;
            set => chanceCommon = value;
        }

        private float chanceRare;
        public float ChanceRare
        {
            get => chanceRare;
            set => chanceRare = value;
        }

        private float chanceLegendary;
        public float ChanceLegendary
        {
            get => chanceLegendary;
            set => chanceLegendary = value;
        }

        /// <summary>
        /// Follows the upgrade level and is pushed into the player's deck; the Browsable(false)
        /// attribute hides it from property browsing.
        /// </summary>
        private int cardLevel;
        [System.ComponentModel.Browsable(false)]
        public int CardLevel
        {
            get => cardLevel;
            set => cardLevel = value;
        }

        private float craftTime;
        [DisplayableParameter("CardCraftTime")]
        public float CraftTime
        {
            get => craftTime;
            set => craftTime = value;
        }

        [DisplayableParameter("CardCapacity")]
        public override int Capacity
        {
            get => base.Capacity;
            set => base.Capacity = value;
        }

        public override bool CanCollect
        {
            // After a collect made while the deck was full, the acknowledged flag hides the bubble
            // until the deck has room again; the base update then clears the flag once the bubble
            // is shown.
            get => Quantity > 0 && (!ProductionFullAcknowledged || !CollectFull);
        }

        public override bool CollectFull
        {
            // Full refers to the player's deck, not this building's capacity; cardDeck is only
            // assigned in the Build phase with a player present.
            get => cardDeck.CollectionFull;
        }
        public override bool ShowCollectBubble
        {
            get => Quantity > 0;
        }

        private CardDeckComponent cardDeck = null;
        private CardManagerComponent cardManager = null;

        public CardProductionComponent() : base()
        {
            ChanceCommon = 80f;
            ChanceRare = 15f;
            ChanceLegendary = 5f;
        }

        public override void OnStart()
        {
            base.OnStart();

            // The deck lookup and the card-level handler are wired only in the Build phase with a
            // player present; cardManager is fetched in every phase.
            var phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
            if (phaseComponent != null && phaseComponent.CurrentPhase == PhaseComponent.Phase.Build)
            {
                var player = Scene.GetPlayer(false);
                // Reassigns the component the base OnStart already stored; this handler is added
                // alongside the base's own UpgradeCompleted handler.
                upgrade = GetComponent<BuildingUpgradeComponent>();
                if (player != null)
                {
                    cardDeck = player.GetComponent<CardDeckComponent>();
                    upgrade.UpgradeCompleted += OnUpgradeCompleted;
                }
            }

            var gameplay = Scene.GetGameplay();
            if (gameplay != null)
                cardManager = gameplay.GetComponent<CardManagerComponent>();
        }

        public override void OnStop()
        {
            base.OnStop();
            // Removing a handler that was never added, as happens outside the Build phase, has no
            // effect on a C# event.
            if (upgrade != null)
                upgrade.UpgradeCompleted -= OnUpgradeCompleted;

            if (bubble != null)
            {
                bubble.Dispose();
                bubble = null;
            }
        }

        public override int GetHudIconType()
        {
            return (int)HUDComponent.CounterLogo.Card;
        }

        private void OnUpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            // Only a source that is an UpgradeComponent carries a level to copy; other sources are
            // ignored.
            if (args.Source is UpgradeComponent)
            {
                UpgradeMaxCardLevel(args.Source as UpgradeComponent);
            }
        }

        private void UpgradeMaxCardLevel(UpgradeComponent upg)
        {
            // CardLevel always follows the upgrade level, but the deck is updated only for level 1
            // and above, so level 0 leaves the deck's value as it is.
            CardLevel = upg.Level;
            if (upg.Level > 0)
            {
                UpdateCardDeck();
            }
        }

        private void UpdateCardDeck()
        {
            if (cardDeck != null)
            {
                cardDeck.CardLevel = CardLevel;
            }
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            if (upgrade != null)
            {
                // Applies the level already reached when the building loads, so a level gained
                // before this component started still reaches the deck.
                UpgradeMaxCardLevel(upgrade);
            }
        }

        public override void ShowBubble()
        {
            if (hud == null)
                return;

            // The screen position is recomputed from the bubble offset on every call, so an
            // existing bubble follows the camera.
            Ixtarex.Engine.Vector2 position = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
            // The bubble is hidden while the targeted placement is being moved; with no build
            // controls or no target it is shown.
            if (buildControls == null || buildControls.Target == null || !buildControls.Target.TargetBuildingPlacement.IsMoving)
            {
                if (bubble == null)
                {
                    // The payload carries the id, card icon, screen x and y, scale, a true flag
                    // and whether the deck is full; the full flag is captured only here, and later
                    // calls update just position and scale.
                    bubble = hud.CreateFloatingElement<MultiReturn<int, int, float, float, float, bool, bool> >("SHOW_RESOURCE_BUBBLE",
                        GetComponent<IdComponent>().ComponentId, new MultiReturn<int, int, float, float, float, bool, bool>(GetComponent<IdComponent>().ComponentId,
                        (int)HUDComponent.CounterLogo.Card, position.X, position.Y, hud.GetElementScale(hud.ScaleResourceCollectBubble), true, (cardDeck != null && cardDeck.CollectionFull)));
                }
                else
                {
                    bubble.Character.ScreenPosition = position;
                    float scale = hud.GetElementScale(hud.ScaleResourceCollectBubble);
                    bubble.Character.Scale = new Ixtarex.Engine.Vector2(scale, scale);
                }
                base.ShowBubble();
            }
            else
            {
                HideBubble();
            }
        }

        public override void HideBubble()
        {
            if (bubble != null)
            {
                bubble.Dispose();
                bubble = null;
            }
            base.HideBubble();
        }

        [Ixtarex.Engine.RPC]
        public override bool Collect()
        {
            // With nothing to draw, it returns before the acknowledged flag or the bubble are
            // touched.
            if (Quantity <= 0)
            {
                return false;
            }

            if (!this.Command("Collect"))
            {
                return false;
            }

            // Records deck-full before drawing, so a collect made with a full deck suppresses the
            // bubble through CanCollect.
            CheckProductionFullAcknowledge();

            base.Collect();

            // When the deck is already full and cards are waiting, the error is shown but the
            // method carries on, and the draw loop below ends at once.
            if (cardDeck.CollectionFull && Quantity > 0)
            {
                hud.ShowErrorMessage(cardManager.CardDeckFullMsg);
            }

            // Clears the manager's pending batch so that only the cards drawn below are submitted.
            cardManager.ResetAccumulatedCards();

            // get random card for each resources in base
            for (int i = 0; i != Quantity && !cardDeck.CollectionFull;)
            {
                // Thresholds are cumulative. With weights 80/15/5, a roll of 0.9 gives index 90,
                // which is above 80 but within 95, so the card is Rare. An index at or below 80 is
                // Common.
                float total = ChanceCommon + ChanceRare + ChanceLegendary;
                Tuple<float, CardManagerComponent.CardRarity>[] cardChances = {
                    new Tuple<float, CardManagerComponent.CardRarity>(ChanceCommon, CardManagerComponent.CardRarity.Common),
                    new Tuple<float, CardManagerComponent.CardRarity>(ChanceCommon + ChanceRare, CardManagerComponent.CardRarity.Rare),
                    new Tuple<float, CardManagerComponent.CardRarity>(ChanceCommon + ChanceRare + ChanceLegendary, CardManagerComponent.CardRarity.Legendary)
                };

                float rand = (float)Scene.Commander.Random.NextDouble();
                float index = rand * total;
                CardManagerComponent.CardRarity rarity = CardManagerComponent.CardRarity.Common; // By default
                foreach (var cardChance in cardChances)
                {
                    if (index <= cardChance.Item1)
                    {
                        rarity = cardChance.Item2;
                        break;
                    }
                }

                // Only standard card infos are candidates. If no card has the rolled rarity, i
                // does not advance and the pass repeats with a new roll; the loop also re-reads
                // Quantity and stops once the deck reports full.
                List<CardManagerComponent.CardInfos> csiFiltered = cardManager.StandardCardInfos.Where(x => x.CardSpellInfos.CardRarity == rarity).ToList();
                if (csiFiltered.Count > 0)
                {
                    // get random card from csiFiltered
                    CardManagerComponent.CardInfos csi = csiFiltered[Scene.Commander.Random.Next(csiFiltered.Count)];

                    // and memorize the type of the card
                    cardManager.AddOrAccumulateCards(csi.CardType, GameObject);
                    ++i;
                }
            }

            // Submits the batch; the callback zeroes Quantity through the ResetQuantity command
            // when the manager invokes it.
            cardManager.TryToAddAccumulatedCardsToCollection(GameObject, (numberOfCardsAdded) => ResetQuantity(), null);

            return true;
        }

        [Ixtarex.Engine.RPC]
        private bool ResetQuantity()
        {
            if (!this.Command("ResetQuantity"))
            {
                return false;
            }

            // Setting Quantity also restamps TimeStamp in the base class, so generation restarts
            // from zero at this moment.
            Quantity = 0;

            return true;
        }
    }
}
