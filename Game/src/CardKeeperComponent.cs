/*
 * Links a building to the player's card deck. During the build phase it subscribes to the
 * building's upgrade completion and to the player's rune level-ups. Post-start and each of those
 * events push this building's deck and collection limits into the player's CardDeckComponent. Each
 * non-headless update in the build phase enables one card visual per filled deck slot and toggles
 * the full-deck effect. It also shows, moves or removes a HUD bubble when the collection or deck
 * is empty. OnStop unsubscribes and disposes the bubble.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Buildings/Card Keeper", false)]
    [KeepInHeadlessMode(true)]
    class CardKeeperComponent : Component
    {
        BuildingUpgradeComponent upgrade;
        /// <summary>
        /// Set only by SetCardDeck, which runs only when the component starts in the build phase;
        /// while null, UpdateCardDeck and the per-frame work in OnUpdate do nothing.
        /// </summary>
        protected IDeck cardDeck;
        BuildPhaseControlsComponent buildControls;
        HUDComponent.FloatingElement bubble;

        [DisplayableParameter("DeckSlot")]
        public int MaximumCardsInDeck { get; set; }

        [DisplayableParameter("CardStorage")]
        public int MaximumCardsInCollection { get; set; }

        public List<GameObject> CardDeckVisuals { get; set; }
        public GameObject FriendCardVisual { get; set; }

        [Ixtarex.Util.LocalizationString]
        public string EmptyDeckStringId { get; set; }
        [Ixtarex.Util.LocalizationString]
        public string EmptyCollectionStringId { get; set; }

        /// <summary>
        /// Text id the current bubble was built with, compared each frame to decide whether the
        /// bubble's data must be replaced.
        /// </summary>
        string bubbleChosenText = null;

        public GameObject FullCardKeeperVFX { get; set; }

        HUDComponent hud { get; set; }

        public CardKeeperComponent()
        {
            MaximumCardsInDeck = 2;
            MaximumCardsInCollection = 10;

            CardDeckVisuals = new List<GameObject>();
        }

        public override void OnStart()
        {
            base.OnStart();

            var phase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;

            // Upgrade and deck are looked up only in the build phase, so outside it upgrade stays
            // null; OnStop's null check and the bubble condition in OnUpdate both allow for that.
            Enabled = phase == PhaseComponent.Phase.Build;

            if (phase == PhaseComponent.Phase.Build)
            {
                upgrade = GetComponent<BuildingUpgradeComponent>();
                upgrade.UpgradeCompleted += OnUpgradeCompleted;

                SetCardDeck();
            }

            var gameplayGO = Scene.GetGameplay();
            if (gameplayGO != null)
            {
                hud = gameplayGO.GetComponent<HUDComponent>();
                buildControls = gameplayGO.GetComponent<BuildPhaseControlsComponent>();
            }

            var playerRuneComponent = Scene.GetPlayer()?.GetComponent<RuneComponent>();
            if(playerRuneComponent != null)
            {
                playerRuneComponent.OnRuneLevelUp += RuneComponent_OnRuneLevelUp;
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if (upgrade != null) { upgrade.UpgradeCompleted -= OnUpgradeCompleted; }

            var playerRuneComponent = Scene.GetPlayer()?.GetComponent<RuneComponent>();
            if (playerRuneComponent != null)
            {
                playerRuneComponent.OnRuneLevelUp -= RuneComponent_OnRuneLevelUp;
            }

            HideDeckEmptyText();
        }

        public override void OnPostStart()
        {
            base.OnPostStart();
            UpdateCardDeck();
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.Headless)
            {
                return;
            }

            if (cardDeck != null && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                if (CardDeckVisuals != null)
                {
                    var deckAsList = cardDeck.FullCardDeck.ToList();

                    for (int i = 0; i < CardDeckVisuals.Count; ++i)
                    {
                        if(CardDeckVisuals[i] != null)
                        { 
                            // Slot i shows only when the deck has an entry at index i that is
                            // non-null with a non-empty CardType; with three visuals and a deck of
                            // one typed card, only visual 0 is on.
                            CardDeckVisuals[i].Enabled = deckAsList.Count > i
                            && deckAsList[i] != null
                            && !string.IsNullOrEmpty(deckAsList[i].CardType);
                        }
                    }
                }

                if(FriendCardVisual != null)
                {
                    FriendCardVisual.Enabled = false;
                }

                // The bubble needs an empty collection or deck, existing build controls, and a
                // target that is not this building. Either nothing may be targeted or the target's
                // placement must not be moving. The upgrade must exist, not be upgrading, and not
                // be showing its completion bubble.
                bool showDeckEmptyText = (cardDeck.CollectionEmpty || cardDeck.DeckEmpty)
                                         && buildControls != null
                                         && buildControls.TargetObject != GameObject && (buildControls.TargetObject == null || !buildControls.Target.TargetBuildingPlacement.IsMoving)
                                         && !((upgrade == null || upgrade.Upgrading) || upgrade.ShowUpgradeCompletedBubble);

                if (showDeckEmptyText)
                    ShowDeckEmptyText();
                else
                    HideDeckEmptyText();


                if(FullCardKeeperVFX != null)
                {
                    FullCardKeeperVFX.Enabled = cardDeck.DeckFull;
                }
            }
        }

        /// <summary>
        /// Base version takes the player's CardDeckComponent, leaving cardDeck null when there is
        /// no player; UpdateCardDeck applies limits only when the deck really is a
        /// CardDeckComponent.
        /// </summary>
        protected virtual void SetCardDeck()
        {
            var player = Scene.GetPlayer();
            if (player != null) { cardDeck = player.GetComponent<CardDeckComponent>(); }
        }

        void ShowDeckEmptyText()
        {
            if (hud == null)
                return;

            var screenPosition = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
            var scale = hud.GetElementScale(hud.ScaleCardKeeperEmptyText);

            // Collection-empty wins over deck-empty; the empty-string branch is not reached from
            // OnUpdate, which calls this only when one of the two is true.
            var textId = cardDeck.CollectionEmpty ? EmptyCollectionStringId :
                         cardDeck.DeckEmpty ? EmptyDeckStringId : "";

            // A new or changed text rebuilds the creation data, which carries the position and
            // scale too; otherwise only position and scale are refreshed below.
            if (bubble == null || textId != bubbleChosenText)
            {
                var idCom = GetComponent<IdComponent>();
                var elementCreationData = new { Creator = idCom.ComponentId, StringID = textId, ScreenPosX = screenPosition.X, ScreenPosY = screenPosition.Y, ScaleX = scale, isLarge = true };

                if (bubble == null)
                {
                    bubble = hud.CreateFloatingElement("SHOW_INFO_BUBBLE", idCom.ComponentId, elementCreationData);
                }
                else
                {
                    bubble.Data = elementCreationData;
                }
                // Remembered so the next frame with the same text takes the cheaper reposition
                // branch.
                bubbleChosenText = textId;
            }
            else
            {
                // If we already have a bubble and he still shows the right text, we need to update the position if it moved
                bubble.Character.ScreenPosition = screenPosition;
                bubble.Character.Scale = new Vector2(scale, scale);
            }
        }

        void HideDeckEmptyText()
        {
            if (bubble != null)
            {
                bubble.Dispose();
                // Cleared so the next ShowDeckEmptyText creates a fresh element instead of
                // touching the disposed one.
                bubble = null;
            }
        }

        void OnUpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            // Only upgrade sources at level above zero recompute the limits; other senders are
            // ignored.
            if (args.Source is UpgradeComponent && (args.Source as UpgradeComponent).Level > 0)
            {
                UpdateCardDeck();
            }
        }

        protected virtual void UpdateCardDeck()
        {
            if (cardDeck != null)
            {
                var runeComponent = Scene.GetPlayer().GetComponent<RuneComponent>();

                var deck = cardDeck as CardDeckComponent;
                if (deck != null)
                {
                    //Note : Clamp temporary storage to avoid temporary storage not being integrated if maximum cards in collection goes down.
                    bool boosted;
                    // The collection limit comes from the rune's boosted value, and the temporary
                    // storage clamp must run before it is assigned because it reads the previous limit still
                    // held by the deck.
                    var boostedMaximumCardsInCollection = runeComponent.GetRune(RuneComponent.Type.ExtraCardSlots)
                                                                 .GetBoostedValue(MaximumCardsInCollection, out boosted);

                    // Storage shrinks by the amount the limit grew, kept between zero and its
                    // current value. With an old limit of 10 and storage 3, a new limit of 12
                    // gives clamp(1,0,3)=1, a new limit of 8 gives clamp(5,0,3)=3, and 13 or more
                    // gives 0.
                    deck.TemporaryStorage = GameMath.Clamp(deck.MaximumCardsInCollection + deck.TemporaryStorage - boostedMaximumCardsInCollection, 0, deck.TemporaryStorage);

                    deck.MaximumCardsInCollection = boostedMaximumCardsInCollection;

                    // The deck size is copied as-is; only the collection limit is boosted by the
                    // rune.
                    deck.MaximumCardsInDeck = MaximumCardsInDeck;
                }
            }
        }

        void RuneComponent_OnRuneLevelUp(object sender, RuneComponent.LevelUpEvtArgs e)
        {
            // Level-ups of other rune types leave the limits untouched.
            if (e.RuneType == RuneComponent.Type.ExtraCardSlots)
            {
                UpdateCardDeck();
            }
        }
    }
}
