/*
 * Runs a card-crafting building: the player pays currency, waits out a timer, and then collects
 * the generated card ids into a deck. OnStart registers HUD callbacks. NativeCraftCards leads to
 * StartCardCrafting, which charges the price and records Crafting, CurrentCraftingPack and
 * CurrentCraftingTimeStamp. OnConstantUpdate calls CraftPack once CraftingTimeRemaining reaches
 * zero, which fills CraftedCards. GiveCraftedCards then opens a loot-chest style menu whose
 * collect callback runs CollectCardsCmd, and the card manager answers with EndCrafting or
 * WaitingToCollectOverflowingCards. The RPC methods call this.Command first and change state only
 * when it returns true.
 */
using Game.Components.Utils;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Globalization;
using System.Linq;

namespace Game
{
    #region CardCrafterComponent

    /// <summary>
    /// When Scene.Headless is set, OnUpdate returns before any progress bar, text or VFX work,
    /// while OnConstantUpdate still finishes packs when their timer runs out.
    /// </summary>
    [Component("Game Specific/Buildings/Card Crafter", false)]
    [KeepInHeadlessMode(true)]
    class CardCrafterComponent : Component
    {
        #region Public variables
        /// <summary>
        /// Number of cards a regular pack yields. CraftPack passes it to GenerateCards, and the
        /// started, cancelled, crafted and collected events report it as NumberOfCards.
        /// </summary>
        [DisplayableParameter("CardsPerCraft")]
        public int RegularPackAmount { get; set; } = 3;

        /// <summary>
        /// Base duration in seconds. CurrentCraftingTime runs it through the ReduceCardCrafting
        /// rune, and a forced pack time replaces it entirely.
        /// </summary>
        [DisplayableParameter("RegularCraftTime")]
        public float RegularPackCraftingTime { get; set; } = 60.0f;

        /// <summary>
        /// Currency name paired with GetRegularPackCost in RegularPackCurrencyAmount.
        /// </summary>
        public string RegularPackCurrencyType { get; set; } = "Gold";

        /// <summary>
        /// Regular price, read through GetRegularPackCost, so it is ignored whenever
        /// ForcedRegularPackCost is not -1.
        /// </summary>
        [DisplayableParameter("RegularCraft", Selector = ParameterHandlerComponent.Selectors.CardCraftingCost)]
        public int RegularPackCost { get; set; } = 100;

        /// <summary>
        /// -1 means no override. Any other value, including 0, replaces RegularPackCost, so 0 makes
        /// the regular pack free.
        /// </summary>
        public int ForcedRegularPackCost { get; set; } = -1;

        /// <summary>
        /// Icon sent to the crafting menu and to the info menu for the regular pack.
        /// </summary>
        [FileName("All", "*.*")]
        public string RegularPackIcon { get; set; } = null;

        /// <summary>
        /// Icon that OnUpdate hands to the progress bar while a regular pack is crafting.
        /// </summary>
        [FileName("All", "*.*")]
        public string RegularPackProgressBarIcon { get; set; } = null;

        /// <summary>
        /// Localization id used as the pack name in NativeGetInfoMenuData.
        /// </summary>
        [LocalizationString]
        public string RegularPackNameId { get; set; }

        [LocalizationString]
        public string RegularPackDescId { get; set; }

        /// <summary>
        /// Template that UpdateCraftingVFX spawns under this object while a regular pack crafts.
        /// When it is null, no effect is spawned.
        /// </summary>
        public Template RegularPackCraftingVFX { get; set; } = null;

        /// <summary>
        /// Name of the rarity weight set that GenerateCards passes on to the card manager.
        /// </summary>
        public string RegularPackRarityWeightSet { get; set; } = "Default";

        /// <summary>
        /// Only Normal cards whose rarity is in this list pass the GenerateCards filter, so an
        /// empty list lets no card through. CraftPack skips generation only when the list is null.
        /// </summary>
        public List<CardManagerComponent.CardRarity> RegularPackRarities { get; set; } = new List<CardManagerComponent.CardRarity>();

        /// <summary>
        /// Builds a new CurrencyAmount on every read, so changes to the type or cost apply at once.
        /// Unlike the ultimate and boosted packs, the amount goes through GetRegularPackCost and so
        /// honours ForcedRegularPackCost.
        /// </summary>
        public CurrencyAmount RegularPackCurrencyAmount
        {
            get
            {
                CurrencyAmount currency = new CurrencyAmount();
                currency.Currency = RegularPackCurrencyType;
                currency.Amount = GetRegularPackCost();
                return currency;
            }
        }

        /// <summary>
        /// Cards yielded by an ultimate pack; the default is 1.
        /// </summary>
        public int UltimatePackAmount { get; set; } = 1;

        /// <summary>
        /// Base ultimate duration in seconds, subject to the rune and a forced pack time in the
        /// same way as the regular one.
        /// </summary>
        [DisplayableParameter("UltimateCraftTime")]
        public float UltimatePackCraftingTime { get; set; } = 90.0f;

        public string UltimatePackCurrencyType { get; set; } = "MagicDust";

        /// <summary>
        /// Ultimate price, used as is; there is no forced override for it.
        /// </summary>
        [DisplayableParameter("UltimateCraft", Selector = ParameterHandlerComponent.Selectors.CardCraftingCost)]
        public int UltimatePackCost { get; set; } = 1;

        [FileName("All", "*.*")]
        public string UltimatePackIcon { get; set; } = null;

        [FileName("All", "*.*")]
        public string UltimatePackProgressBarIcon { get; set; } = null;

        [LocalizationString]
        public string UltimatePackNameId { get; set; }

        [LocalizationString]
        public string UltimatePackDescId { get; set; }

        /// <summary>
        /// Effect spawned while an ultimate pack crafts; a null value means no effect.
        /// </summary>
        public Template UltimatePackCraftingVFX { get; set; } = null;

        public string UltimatePackRarityWeightSet { get; set; } = "Default";

        public List<CardManagerComponent.CardRarity> UltimatePackRarities { get; set; } = new List<CardManagerComponent.CardRarity>();

        /// <summary>
        /// Rebuilt on each read from UltimatePackCurrencyType and UltimatePackCost.
        /// </summary>
        public CurrencyAmount UltimatePackCurrencyAmount
        {
            get
            {
                CurrencyAmount currency = new CurrencyAmount();
                currency.Currency = UltimatePackCurrencyType;
                currency.Amount = UltimatePackCost;

                return currency;
            }
        }

        /// <summary>
        /// Defaults to 0, so unless it is configured, a boosted pack asks GenerateCards for no
        /// cards.
        /// </summary>
        public int BoostedPackAmount { get; set; } = 0;

        [DisplayableParameter("BoostedCraftTime")]
        public float BoostedPackCraftingTime { get; set; } = 90.0f;

        public string BoostedPackCurrencyType { get; set; } = "MagicDust";

        [DisplayableParameter("BoostedCraft", Selector = ParameterHandlerComponent.Selectors.CardCraftingCost)]
        public int BoostedPackCost { get; set; } = 1;

        [FileName("All", "*.*")]
        public string BoostedPackIcon { get; set; } = null;

        [FileName("All", "*.*")]
        public string BoostedPackProgressBarIcon { get; set; } = null;

        [LocalizationString]
        public string BoostedPackNameId { get; set; }

        [LocalizationString]
        public string BoostedPackDescId { get; set; }

        /// <summary>
        /// Effect spawned while a boosted pack crafts; a null value means no effect.
        /// </summary>
        public Template BoostedPackCraftingVFX { get; set; } = null;

        public string BoostedPackRarityWeightSet { get; set; } = "Default";

        public List<CardManagerComponent.CardRarity> BoostedPackRarities { get; set; } = new List<CardManagerComponent.CardRarity>();

        /// <summary>
        /// Rebuilt on each read from BoostedPackCurrencyType and BoostedPackCost.
        /// </summary>
        public CurrencyAmount BoostedPackCurrencyAmount
        {
            get
            {
                CurrencyAmount currency = new CurrencyAmount();
                currency.Currency = BoostedPackCurrencyType;
                currency.Amount = BoostedPackCost;

                return currency;
            }
        }

        /// <summary>
        /// Passed as the last argument of cardManager.GenerateCards. It is excluded from
        /// serialization and defaults to -1.
        /// </summary>
        [DoNotSerialize]
        public int MaxCardsDuplicate { get; set; } = -1;

        /// <summary>
        /// Holds a CraftingType value as an int. It is set at start and reset to CraftingType.None
        /// on cancel or after full collection. It keeps its value between CraftPack and collection,
        /// so the bubble and the collected event still know the pack. The switches over it have no
        /// default branch, so any other value gives zero time, no price, no cards and empty icons.
        /// </summary>
        [Browsable(false)]
        public int CurrentCraftingPack { get; set; } = -1;

        /// <summary>
        /// Scene.Commander.TimeStamp taken when crafting starts; all elapsed time is measured from
        /// it. It is reset to DateTime.MinValue when crafting ends.
        /// </summary>
        [Browsable(false)]
        public DateTime CurrentCraftingTimeStamp { get; set; } = DateTime.MinValue;

        /// <summary>
        /// True from a successful StartCardCrafting until CraftPack or CancelCrafting. Only this
        /// class can set it.
        /// </summary>
        public bool Crafting { get; protected set; } = false;

        /// <summary>
        /// Message and title ids resolved by CancelCraftingPrompt for the confirmation popup.
        /// </summary>
        [LocalizationString]
        public string CancelCraftingId { get; set; }

        [LocalizationString]
        public string CancelCraftingTitleId { get; set; }

        /// <summary>
        /// Text id for the idle bubble that ShowCraftText shows over the building.
        /// </summary>
        [LocalizationString]
        public string CraftBubbleStringId { get; set; }

        /// <summary>
        /// Popup contents that OnUpgradeConfirmed shows the first time the building passes level 1.
        /// </summary>
        [LocalizationString]
        public string UpgradeCardTutorialTitleStringId { get; set; }

        public string UpgradeCardTutorialIcon { get; set; } = null;

        [LocalizationString]
        public string UpgradeCardTutorialShortStringId { get; set; }

        [LocalizationString]
        public string UpgradeCardTutorialDescStringId { get; set; }

        /// <summary>
        /// Popup contents that ShowCardCraftingMenu shows on the first opening during a Build
        /// mission.
        /// </summary>
        [LocalizationString]
        public string UltimateCardTutorialTitleStringId { get; set; }

        public string UltimateCardTutorialIcon { get; set; } = null;

        [LocalizationString]
        public string UltimateCardTutorialShortStringId { get; set; }

        [LocalizationString]
        public string UltimateCardTutorialDescStringId { get; set; }

        /// <summary>
        /// Sound played when a craft starts; null or empty plays nothing.
        /// </summary>
        [Sound]
        public string StartCraftingSFX { get; set; } = null;

        /// <summary>
        /// Equal to NeedCollecting. OnPostUpdate uses it to drive the resource bubble while crafted
        /// cards wait.
        /// </summary>
        public bool ShowCraftingCompletedBubble { get { return (CraftedCards.Count > 0); } }

        /// <summary>
        /// Copied from the global ProfileComponent when crafting starts. While it is true,
        /// CurrentCraftingTime returns SmallTimer.NbSeconds instead of the pack duration.
        /// </summary>
        public bool CheatSkipTimer { get; private set; } = false;

        /// <summary>
        /// Set from the upgrade level by UpgradeMaxCardLevel and copied to the deck when that level
        /// is above 0.
        /// </summary>
        [Browsable(false)]
        public int CardLevel { get; set; } = 0;

        /// <summary>
        /// Total duration minus the time elapsed since the start stamp. Once the end passes, the
        /// value goes negative: with 60 s total, 45 s elapsed gives 15 s, and 70 s elapsed gives
        /// -10 s. The total is recomputed on every read, so a rune change or a forced time
        /// mid-craft moves the end.
        /// </summary>
        public ConstantTime CraftingTimeRemaining
        {
            get
            {
                if (Crafting)
                {
                    ConstantTime craftingEndTime = CurrentCraftingTime;
                    ConstantTime elapsedTime = ConstantTime.FromSeconds((float)(Scene.Commander.TimeStamp - CurrentCraftingTimeStamp).TotalSeconds);
                    return craftingEndTime - elapsedTime;
                }
                else
                    return ConstantTime.Zero;
            }
        }

        /// <summary>
        /// Set by ForceNextCardsToBeCrafted. CraftPack uses it once in place of generation and then
        /// clears it.
        /// </summary>
        private List<string> forcedCards = null;
        /// <summary>
        /// Seconds that replace the rune-boosted duration while set. CraftPack clears it when a
        /// pack finishes; CancelCrafting leaves it in place.
        /// </summary>
        private float? forcedCardPackTime = null;
        #endregion

        #region Public events
        /// <summary>
        /// Event raised when the cards crafting started.
        /// </summary>
        public event RoutedEventHandler<CardCraftingStartedEventArgs> OnCardsCraftingStarted
        {
            // Handlers are stored through AddHandler and RemoveHandler, keyed by the static routed
            // event, not in a delegate field. The three events below work the same way.
            add
            {
                AddHandler(OnCardsCraftingStartedEvent, value);
            }
            remove
            {
                RemoveHandler(OnCardsCraftingStartedEvent, value);
            }
        }
        /// <summary>
        /// Event raised when the cards crafting got cancelled.
        /// </summary>
        public event RoutedEventHandler<CardCraftingCancelledEventArgs> OnCardsCraftingCancelled
        {
            add
            {
                AddHandler(OnCardsCraftingCancelledEvent, value);
            }
            remove
            {
                RemoveHandler(OnCardsCraftingCancelledEvent, value);
            }
        }
        /// <summary>
        /// Event raised when the cards were crafted.
        /// </summary>
        public event RoutedEventHandler<CardCraftedEventArgs> OnCardsCrafted
        {
            add
            {
                AddHandler(OnCardsCraftedEvent, value);
            }
            remove
            {
                RemoveHandler(OnCardsCraftedEvent, value);
            }
        }
        /// <summary>
        /// Event raised when the crafted cards goes to collection.
        /// </summary>
        public event RoutedEventHandler<CardCraftingCollectedEventArgs> OnCardsCollected
        {
            add
            {
                AddHandler(OnCardsCollectedEvent, value);
            }
            remove
            {
                RemoveHandler(OnCardsCollectedEvent, value);
            }
        }
        #endregion

        /// <summary>
        /// Static keys shared by every instance. The started, crafted and collected events are
        /// raised through the component's RaiseEvent; the cancelled event is raised through
        /// Scene.RaiseEvent.
        /// </summary>
        public static readonly RoutedEvent<CardCraftingStartedEventArgs>    OnCardsCraftingStartedEvent    = new RoutedEvent<CardCraftingStartedEventArgs>();
        public static readonly RoutedEvent<CardCraftingCancelledEventArgs>  OnCardsCraftingCancelledEvent  = new RoutedEvent<CardCraftingCancelledEventArgs>();
        public static readonly RoutedEvent<CardCraftedEventArgs>            OnCardsCraftedEvent            = new RoutedEvent<CardCraftedEventArgs>();
        public static readonly RoutedEvent<CardCraftingCollectedEventArgs>  OnCardsCollectedEvent          = new RoutedEvent<CardCraftingCollectedEventArgs>();

        /// <summary>
        /// Assigned by SetCardDeckToUse during OnStart. It stays null when OnStart skips its init
        /// branch.
        /// </summary>
        protected IDeck cardDeck;
        /// <summary>
        /// This field and the next ones are cached only in OnStart's Build phase branch, so outside
        /// it they stay null. The null checks on hud, progressBar, buildControls and upgrade rely
        /// on that.
        /// </summary>
        private CurrencyManagerComponent currencyManager;
        protected CardManagerComponent cardManager;
        private ProgressBarComponent progressBar;
        private HUDComponent hud;
        private BuildPhaseControlsComponent buildControls;
        private BuildingUpgradeComponent upgrade;
        /// <summary>
        /// True from CollectCardsCmd until EndCrafting or WaitingToCollectOverflowingCards clears
        /// it. It stops GiveCraftedCards from opening a second collection, and both of those RPCs
        /// require it.
        /// </summary>
        private bool InCardCollectingFlow = false;
        /// <summary>
        /// Snapshot of CollectionFull taken when cards are handed over. OnPostUpdate clears it once
        /// the deck has room, and while it is set, waiting cards hide the bubble instead of showing
        /// it.
        /// </summary>
        private bool deckFullAcknowledged = false;
        private GameObject craftingVfx = null;
        /// <summary>
        /// Idle text element created once by ShowCraftText. It is disposed when its conditions fail
        /// or in OnStop.
        /// </summary>
        private HUDComponent.FloatingElement bubble;
        /// <summary>
        /// CollectCardsCmd splits CraftedCards into these two lists. The overflow and end paths
        /// read them afterwards.
        /// </summary>
        private List<string> notAddedCards = new List<string>();
        private List<string> addedCards = new List<string>();
        /// <summary>
        /// Handle for the FIRST_OPENING listener, kept in a field so the listener can remove
        /// itself.
        /// </summary>
        private object popupListener = null;

        /// <summary>
        /// Ids of generated cards waiting to be collected. While it is non-empty, StartCardCrafting
        /// refuses a new craft.
        /// </summary>
        public List<string> CraftedCards { get; set; } = new List<string>();

        public bool NeedCollecting
        {
            get { return (CraftedCards.Count > 0); }
        }

        public bool CanCollect
        {
            get { return NeedCollecting; }
        }

        /// <summary>
        /// Reset to 0 when crafting is cancelled or fully collected.
        /// </summary>
        public float CraftingSpeedUp { get; set; } = 0.0f;

        /// <summary>
        /// Checks in order: not crafting gives zero; the cheat gives SmallTimer.NbSeconds; a forced
        /// time gives that many seconds; otherwise the pack's base time goes through the player's
        /// ReduceCardCrafting rune. The RuneComponent is fetched before the forced-time check, so
        /// the player must have one on every crafting read.
        /// </summary>
        public ConstantTime CurrentCraftingTime
        {
            get
            {
                if (Crafting)
                {            
                    if(CheatSkipTimer)
                        return ConstantTime.FromSeconds(SmallTimer.NbSeconds);
                    else
                    {
                        ConstantTime craftingTime = ConstantTime.Zero;
                        switch (CurrentCraftingPack)
                        {
                            case (int)CraftingType.Regular:
                                craftingTime = ConstantTime.FromSeconds(RegularPackCraftingTime);
                                break;
                            case (int)CraftingType.Ultimate:
                                craftingTime = ConstantTime.FromSeconds(UltimatePackCraftingTime);
                                break;
                            case (int)CraftingType.Boosted:
                                craftingTime = ConstantTime.FromSeconds(BoostedPackCraftingTime);
                                break;
                        }

                        bool runeBoostActive;
                        RuneComponent rune = Scene.GetPlayer().GetComponent<RuneComponent>();
                        
                        return forcedCardPackTime == null ? rune.GetBoostedValue(RuneComponent.Type.ReduceCardCrafting, craftingTime, out runeBoostActive) : ConstantTime.FromSeconds(forcedCardPackTime.Value);
                    }
                }
                else
                    return ConstantTime.Zero;
            }
        }

        #region Methods
        /// <summary>
        /// Example: RegularPackCost 100 with ForcedRegularPackCost -1 gives 100;
        /// ForcedRegularPackCost 0 gives 0.
        /// </summary>
        private int GetRegularPackCost()
        {
            if (ForcedRegularPackCost != -1) return ForcedRegularPackCost;
            
            return RegularPackCost;
        }

        /// <summary>
        /// Initialization runs only in the Build phase and not when the template layer is
        /// "Construction". Otherwise no HUD callback is registered and the cached components,
        /// including cardDeck, stay null.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            //Panel initialization is skipped when this component is on the construction bar.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && GameObject.TemplateLayer != "Construction")
            {
                #region Init
                currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
                cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
                progressBar = GetComponent<ProgressBarComponent>();
                hud = Scene.GetGameplay().GetComponent<HUDComponent>();
                buildControls = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>();

                if (hud != null)
                {
                    // Registers the five HUD native functions by name. OnStop removes the same
                    // five names.
                    hud.OverrideNativeFunction("NativeShowCardCrafting", (Func<string>)NativeShowCardCrafting, true);
                    hud.OverrideNativeFunction("NativeShowCardPackInfo", (Action<int>)NativeShowCardPackInfo, true);
                    hud.OverrideNativeFunction("NativeCardCrafterButtonRelease", (Func<int, bool>)NativeCardCrafterButtonRelease, true);
                    hud.OverrideNativeFunction("NativeGetCardCraftingInfo", (Func<object>)NativeGetCardCraftingInfo, true);
                    hud.OverrideNativeFunction("NativeCraftCards", (Func<int, bool>)NativeCraftCards, true);
                }

                GameObject player = Scene.GetPlayer();

                // Subscribes to the upgrade events; OnStop unsubscribes them.
                upgrade = GetComponent<BuildingUpgradeComponent>();
                if (upgrade != null)
                {
                    upgrade.UpgradeCompleted += OnUpgradeCompleted;
                    upgrade.UpgradeConfirmed += OnUpgradeConfirmed;
                }

                // Runs last so that subclasses overriding SetCardDeckToUse can rely on the
                // components cached above.
                SetCardDeckToUse();
                #endregion
            }
        }

        /// <summary>
        /// By default this is the player's CardDeckComponent, or null when there is no player.
        /// Subclasses can supply another IDeck.
        /// </summary>
        protected virtual void SetCardDeckToUse()
        {
            cardDeck = Scene.GetPlayer()?.GetComponent<CardDeckComponent>();
        }

        /// <summary>
        /// Applies the current upgrade level once at start, so the deck's card level matches the
        /// building even before any upgrade completes.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            if (upgrade != null)
                UpgradeMaxCardLevel(upgrade);
        }

        /// <summary>
        /// Undoes the OnStart registrations and disposes the idle text bubble.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeShowCardCrafting");
                hud.RemoveNativeFunctionOverride("NativeCardCrafterButtonRelease");
                hud.RemoveNativeFunctionOverride("NativeShowCardPackInfo");
                hud.RemoveNativeFunctionOverride("NativeGetCardCraftingInfo");
                hud.RemoveNativeFunctionOverride("NativeCraftCards");
            }

            if (upgrade != null)
            {
                upgrade.UpgradeCompleted -= OnUpgradeCompleted;
                upgrade.UpgradeConfirmed -= OnUpgradeConfirmed;
            }
            
            if (bubble != null)
            {
                bubble.Dispose();
                bubble = null;
            }
        }

        /// <summary>
        /// Opens the menu and returns null only when the building is idle with nothing to collect.
        /// Otherwise it returns a string id instead: "menu.RessourceCardPlus" while crafting, and
        /// "menu.RessourceCardNo" while cards wait.
        /// </summary>
        private string NativeShowCardCrafting()
        {
            if (!Crafting && (NeedCollecting == false)) 
            {
                ShowCardCraftingMenu();
                return null;
            }
            else if (Crafting == true)
                return "menu.RessourceCardPlus";
            else if (NeedCollecting == true)
                return "menu.RessourceCardNo";

            return null;
        }

        /// <summary>
        /// Handles a tap on a resource bubble. The id is compared with this building's IdComponent
        /// id, which ShowBubble sends as buildingIdC. The tap is refused when nothing was crafted,
        /// unlock popups are showing, or the HUD blocks bubble taps. It returns true once
        /// ConfirmCrafting has been called, whatever that returns.
        /// </summary>
        private bool NativeCardCrafterButtonRelease(int bubbleID)
        {
            if (bubbleID != GetComponent<IdComponent>().ComponentId || CraftedCards.Count == 0)
                return false;

            UnlockNotificationComponent uc = Scene.GetPlayer()?.GetComponent<UnlockNotificationComponent>();
            if ((uc != null && uc.ShowingPopups) || (hud != null && hud.ShouldBlockTapOnBubbles))
                return false;
            
            ConfirmCrafting();

            return true;
        }

        /// <summary>
        /// Uses a local HUD lookup rather than the cached field, so it works even when OnStart
        /// skipped initialization.
        /// </summary>
        public void ShowCardCraftingMenu()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if(hud == null)
                return;

            // The profile's CardCrafterOpened is called on every opening, not only on the first
            // one.
            Action displayMenu = () => {
                hud.DispatchEvent("SHOW_CARD_CRAFTING_MENU", null);
                
                GameObject player = Scene.GetPlayer();
                if (player != null)
                {
                    PlayerProfileComponent profile = player.GetComponent<PlayerProfileComponent>();
                    profile.CardCrafterOpened();
                }
            };
            PlayerProfileComponent playerProfile = Scene.GetPlayer()?.GetComponent<PlayerProfileComponent>();

            // The first opening in a Build mission shows the tutorial popup and defers the menu
            // until the popup is confirmed.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build &&
                playerProfile != null && !playerProfile.TriggeredCardCrafterOpenedFirstTime)
            {
                // The listener sets the profile flag, opens the menu and removes itself. After
                // that, the popup never shows again for this profile.
                popupListener = hud.AddEventListener("FIRST_OPENING", (Action<Dictionary<string, object>>)((Dictionary<string, object> answer) =>
                {
                    playerProfile.SetTriggeredCardCrafterOpenedFirstTime(true);

                    displayMenu();

                    hud.RemoveEventListener(popupListener);
                    this.popupListener = null;
                }));
                hud.DispatchEvent("SHOW_COMING_SOON_POPUP", new Dictionary<string, object>
                    {
                        { "title", UltimateCardTutorialTitleStringId },
                        { "img",   UltimateCardTutorialIcon },
                        { "name",  UltimateCardTutorialShortStringId },
                        { "desc",  UltimateCardTutorialDescStringId },
                        { "confirmEvent", "FIRST_OPENING"}
                    });
                return;
            }

            displayMenu();
        }

        /// <summary>
        /// Builds the dictionary for the crafting menu under the keys normalPack, ultimatePack and
        /// extraPack. Each craftTime shows the instant-time text when the duration is zero or less,
        /// and a formatted time otherwise.
        /// </summary>
        private object NativeGetCardCraftingInfo()
        {
            RuneComponent runeManager = Scene.GetPlayer().GetComponent<RuneComponent>();
            RuneComponent.Rune rune = runeManager.GetRune(RuneComponent.Type.ReduceCardCrafting);
            bool runeBoostActive = false;
            Dictionary<string, object> ret = new Dictionary<string, object>();

            // A forced pack time affects only the regular entry. Because the rune is not asked
            // then, runeBoostActive stays false and isReduced reports false.
            ConstantTime regularCraftTime = forcedCardPackTime != null ? ConstantTime.FromSeconds(forcedCardPackTime.Value) : rune.GetBoostedValue(ConstantTime.FromSeconds(RegularPackCraftingTime), out runeBoostActive);
            ret["normalPack"] = new
            {
                amount      = RegularPackAmount,
                craftTime   = regularCraftTime <= ConstantTime.Zero ? LocalizationManager.ResolveStringId("menu.InstantUpgradeTime") : DateTimeUtil.FormatTime(regularCraftTime),
                currency    = currencyManager.CurrencyToFlashButton(RegularPackCurrencyAmount),
                isReduced   = runeBoostActive,
                icon        = RegularPackIcon
            };

            // Each GetBoostedValue call overwrites runeBoostActive, so every pack reports its own
            // reduction flag.
            ConstantTime ultimateCraftTime = rune.GetBoostedValue(ConstantTime.FromSeconds(UltimatePackCraftingTime), out runeBoostActive);
            ret["ultimatePack"] = new
            {
                amount      = UltimatePackAmount,
                craftTime   = ultimateCraftTime <= ConstantTime.Zero ? LocalizationManager.ResolveStringId("menu.InstantUpgradeTime") : DateTimeUtil.FormatTime(ultimateCraftTime),
                currency    = currencyManager.CurrencyToFlashButton(UltimatePackCurrencyAmount),
                isReduced   = runeBoostActive,
                icon        = UltimatePackIcon
            };

            ConstantTime boostedCraftTime = rune.GetBoostedValue(ConstantTime.FromSeconds(BoostedPackCraftingTime), out runeBoostActive);
            ret["extraPack"] = new
            {
                amount      = BoostedPackAmount,
                craftTime   = boostedCraftTime <= ConstantTime.Zero ? LocalizationManager.ResolveStringId("menu.InstantUpgradeTime") : DateTimeUtil.FormatTime(boostedCraftTime),
                currency    = currencyManager.CurrencyToFlashButton(BoostedPackCurrencyAmount),
                isReduced   = runeBoostActive,
                icon        = BoostedPackIcon
            };

            ret["magicDust"] = currencyManager.CurrencyToFlashButton(cardDeck.Dust);
            // With no HUD, the info buttons are reported as visible.
            ret["infoVisible"] = hud == null ? true : !hud.DisableInfoButtons;

            return ret;
        }
        
        /// <summary>
        /// Rebinds NativeGetInfoMenuData to the requested pack before opening the info menu, so the
        /// menu reads the pack that was asked for last.
        /// </summary>
        private void NativeShowCardPackInfo(int cardPack)
        {
            GameObject gameplayObject = Scene.GetGameplay();
            HUDComponent hud = gameplayObject.GetComponent<HUDComponent>();
            if (gameplayObject == null || hud == null)
                return;

            hud.OverrideNativeFunction("NativeGetInfoMenuData", (Func<object>)(() => NativeGetInfoMenuData(cardPack)), true);
            hud.DispatchEvent("SHOW_INFO_MENU");
        }

        /// <summary>
        /// Returns name, icon and description for the pack. Boosted packs use fixed string ids, and
        /// an unknown pack gives empty strings. Upgrading is always reported as unavailable, with
        /// an empty list.
        /// </summary>
        private object NativeGetInfoMenuData(int cardPack)
        {
            BuildingComponent building = GetComponent<BuildingComponent>();
            IdComponent idC = GetComponent<IdComponent>();

            List<object> upgrades = new List<object>();

            string description = "";
            string iconPath = "";
            string packName = "";

            switch (cardPack)
            {
                case (int)CraftingType.Regular:
                    description = RegularPackDescId;
                    iconPath = RegularPackIcon;
                    packName = RegularPackNameId;
                    break;
                case (int)CraftingType.Ultimate:
                    description = UltimatePackDescId;
                    iconPath = UltimatePackIcon;
                    packName = UltimatePackNameId;
                    break;
                case (int)CraftingType.Boosted:
                    description = "menu.BoostedCardDescription";
                    packName = "menu.BoostedPackName";
                    iconPath = BoostedPackIcon;
                    break;
            }
            return new Dictionary<string, object>
            {
                { "id", idC.ComponentId },
                { "name", packName },
                { "img", iconPath },
                { "desc", description },
                { "canUpgrade", false },
                { "upgrades", upgrades }
            };
        }

        /// <summary>
        /// Handles the craft button. It returns false when there is no HUD or a craft is running.
        /// It registers a pay-gem answer listener, and if the HUD shows no pay-gem popup, it drops
        /// the listener and starts at once. When the popup is shown, the craft starts only on a
        /// positive answer, and the return value says whether the shortfall can be covered with
        /// gems.
        /// </summary>
        private bool NativeCraftCards(int pack)
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                if (Crafting == false)
                {
                    #region Prompt GEMS to start the crafting
                    List<CurrencyAmount> rawCurrencies = new List<CurrencyAmount>();
                    switch (pack)
                    {
                        case (int)CraftingType.Regular:
                            {
                                rawCurrencies.Add(RegularPackCurrencyAmount);
                            }
                            break;
                        case (int)CraftingType.Ultimate:
                            {
                                rawCurrencies.Add(UltimatePackCurrencyAmount);
                            }
                            break;
                        case (int)CraftingType.Boosted:
                            {
                                rawCurrencies.Add(BoostedPackCurrencyAmount);
                            }
                            break;
                    }

                    // Declared before it is assigned so the lambda can capture its own handle and
                    // remove itself.
                    object del = null;
                    del = hud.AddEventListener("PAYGEM_POPUP_PROMPT", (Action<Dictionary<string, object>>)(answer =>
                    {
                        // Only a result of 1 starts the craft; any other answer just removes the
                        // listener.
                        if (Convert.ToInt32(answer["result"], CultureInfo.InvariantCulture) == 1)
                        {
                            StartCardCrafting(pack);
                        }

                        hud.RemoveEventListener(del);
                        del = null;
                    }));

                    if (hud.ShowCardCraftingPayGemPopup(rawCurrencies) == false)
                    {
                        hud.RemoveEventListener(del);
                        del = null;

                        StartCardCrafting(pack);
                        return true;
                    }
                   
                    // Only the missing list is used here; the boolean result is ignored.
                    List<CurrencyAmount> missingCurrencies;
                    currencyManager.HasCurrency(rawCurrencies, out missingCurrencies);

                    // Can the missing currencies be paid with gems
                    GemConverterComponent gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
                    // Example: if the only shortfall is in "Gem", the check passes even when the
                    // converter refuses it.
                    if (gemConverter.CanBeConverted(missingCurrencies) || missingCurrencies.All(x => x.Currency == "Gem"))
                    {
                        return true;
                    }
                    #endregion
                }
            }

            return false;
        }

        /// <summary>
        /// Guards come first: a running craft, uncollected cards or an invalid pack return false
        /// before this.Command is called. After the command is accepted, the price is paid in full
        /// from storage, or partly from storage with the shortfall converted to gems. When neither
        /// succeeds, it returns false and changes no state.
        /// </summary>
        [RPC]
        protected bool StartCardCrafting(int pack)
        {
            if (Crafting == true) return false;
            if (CraftedCards.Count != 0) return false;
            if (pack != (int)CraftingType.Regular && pack != (int)CraftingType.Ultimate && pack != (int)CraftingType.Boosted) return false;

            if (!this.Command("StartCardCrafting", pack))
            {
                return false;
            }

            bool enoughCurrency = false;
            List<CurrencyAmount> paidCurrencies = new List<CurrencyAmount>();

            #region Check if we have the currency to start crafting
            List<CurrencyAmount> priceCurrencies = new List<CurrencyAmount>();
            int numberOfCards = 0;
            switch (pack)
            {
                case (int)CraftingType.Regular:
                    {
                        priceCurrencies.Add(RegularPackCurrencyAmount);
                        numberOfCards = RegularPackAmount;
                    }
                    break;
                case (int)CraftingType.Ultimate:
                    {
                        priceCurrencies.Add(UltimatePackCurrencyAmount);
                        numberOfCards = UltimatePackAmount;
                    }
                    break;
                case (int)CraftingType.Boosted:
                    {
                        priceCurrencies.Add(BoostedPackCurrencyAmount);
                        numberOfCards = BoostedPackAmount;
                    }
                    break;
            }

            // Stays 0 when storage covers the whole price. It is reported as PaidGems.
            int paygemCost = 0;
            if (priceCurrencies.Count > 0)
            {
                List<CurrencyAmount> missingCurrencies;
                if (currencyManager.HasCurrency(priceCurrencies, out missingCurrencies))
                {
                    currencyManager.RemoveCurrency(priceCurrencies);
                    enoughCurrency = true;
                    paidCurrencies = priceCurrencies;
                }
                else
                {
                    // Example: a price of 100 Gold with 70 in storage gives 30 Gold missing. The
                    // remaining part of the price is removed from storage, and the gem equivalent
                    // of the 30 is charged.
                    GemConverterComponent gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
                    if (gemConverter.CanBeConverted(missingCurrencies))
                    {
                        List<CurrencyAmount> missingPrice = priceCurrencies.Substract(missingCurrencies);

                        paygemCost = gemConverter.ConvertCurrencyToGem(missingCurrencies);

                        PlayerProfileComponent playerProfile = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();

                        // With enough gems, both parts are removed. Otherwise the profile is told
                        // the gem shortfall and nothing is charged.
                        if (playerProfile != null && playerProfile.Gems >= paygemCost)
                        {
                            currencyManager.RemoveCurrency(missingPrice);
                            playerProfile.RemoveGems(paygemCost);

                            enoughCurrency = true;
                            paidCurrencies = missingPrice;
                        }
                        else playerProfile.DispatchEventNoGems(paygemCost - playerProfile.Gems);
                    }
                }
            }
            #endregion

            if (enoughCurrency)
            {
                PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
                bool isBuildingOrMissionPlacement = phaseComponent.CurrentPhase == PhaseComponent.Phase.Build;
                bool isVanguardMission = phaseComponent.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild;

                // State is set before the started event is raised, so handlers already see
                // Crafting true and the start stamp.
                Crafting = true;
                CurrentCraftingPack = pack;
                CurrentCraftingTimeStamp = Scene.Commander.TimeStamp;
                // The cheat flag is captured once per craft, so changing it mid-craft does not
                // alter the duration source.
                CheatSkipTimer = Scene.GetGlobalComponent<ProfileComponent>().CheatSkipTimer;

                // Price is the full pack price. Paid is what actually left storage, either the
                // full price or the part left after the gem conversion.
                RaiseEvent(OnCardsCraftingStartedEvent, new CardCraftingStartedEventArgs { 
                    Type = pack, 
                    NumberOfCards = numberOfCards, 
                    CardLevel = cardDeck.GetCardLevel(),
                    Price = priceCurrencies,
                    Paid = paidCurrencies,
                    PaidGems = paygemCost,
                    IsVanguardCrafting = isBuildingOrMissionPlacement && isVanguardMission
                });

                // A null sound yields a null length, and comparing that with 0 is false, so
                // nothing plays.
                if (StartCraftingSFX?.Length > 0)
                    VoxManager.PlaySound(StartCraftingSFX);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shows a confirmation popup tagged "CANCEL_CRAFTING_PROMPT". The listener cancels only
        /// when "confirmed" is true and removes itself after any answer. It does not check
        /// Crafting; CancelCrafting refuses itself when idle.
        /// </summary>
        public void CancelCraftingPrompt()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud == null)
                return;

            object popupListener = null;
            popupListener = hud.AddEventListener("CANCEL_CRAFTING_PROMPT", (Action<Dictionary<string, object>>)(answer =>
            {
                if ((bool)answer["confirmed"])
                    CancelCrafting();
                Scene.GetGameplay().GetComponent<HUDComponent>().RemoveEventListener(popupListener);
            }));
            var cancelCraftingMessage = LocalizationManager.ResolveStringId(CancelCraftingId);
            var cancelCraftingTitle = LocalizationManager.ResolveStringId(CancelCraftingTitleId);

            hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new
            {
                userData = (Object)"CANCEL_CRAFTING_PROMPT",
                text = cancelCraftingMessage,
                title = cancelCraftingTitle
            }); 
        }

        /// <summary>
        /// Refunds the full price of the current pack type, as far as the storages have room.
        /// The cancel event is raised before the state reset, so CompletionPercentage still uses
        /// the live timer. Example: 60 s total with 45 s left gives 0.25.
        /// </summary>
        [RPC]
        protected bool CancelCrafting()
        {
            // Nothing to cancel when idle. The refund and the event need the live pack and timer.
            if (Crafting == false)
                return false;

            if (!this.Command("CancelCrafting"))
            {
                return false;
            }

            if (progressBar != null)
            {
                progressBar.HideProgressBar();
            }

            List<CurrencyAmount> crafrtingCurrencies = new List<CurrencyAmount>();

            int numberOfCards = 0;
            switch (CurrentCraftingPack)
            {
                case (int)CraftingType.Regular:
                    crafrtingCurrencies.Add(RegularPackCurrencyAmount);
                    numberOfCards = RegularPackAmount;
                    break;
                case (int)CraftingType.Ultimate:
                    crafrtingCurrencies.Add(UltimatePackCurrencyAmount);
                    numberOfCards = UltimatePackAmount;
                    break;
                case (int)CraftingType.Boosted:
                    crafrtingCurrencies.Add(BoostedPackCurrencyAmount);
                    numberOfCards = BoostedPackAmount;
                    break;
            }

            // Whatever AddCurrency returns is kept in the list and reported as Refund in the
            // event.
            crafrtingCurrencies = currencyManager.AddCurrency(crafrtingCurrencies, null); // Cancel crafting gives the currencies back, as far as the storages have room.

            Scene.RaiseEvent(OnCardsCraftingCancelledEvent, new CardCraftingCancelledEventArgs {
                Type = CurrentCraftingPack,
                NumberOfCards = numberOfCards,
                CardLevel = cardDeck.GetCardLevel(),
                CompletionPercentage = (CurrentCraftingTime - CraftingTimeRemaining) / CurrentCraftingTime,
                Refund = crafrtingCurrencies
            });

            // Resets only the timer state. forcedCards and forcedCardPackTime stay set for the
            // next craft.
            CurrentCraftingPack = (int)CraftingType.None;
            Crafting = false;
            CurrentCraftingTimeStamp = DateTime.MinValue;
            CraftingSpeedUp = 0;
            return true;
        }

        /// <summary>
        /// Offers to skip the remaining time with a popup. If the HUD shows no popup, the listener
        /// is dropped and the skip runs directly.
        /// </summary>
        public void SkipTimerPrompt()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud == null || Crafting == false)
                return;

            object popupListener = null;
            popupListener = hud.AddEventListener("SKIP_TIMER_PROMPT", (Action<Dictionary<string, object>>)(answer =>
            {
                // The answer's "result" is cast to bool here, while NativeCraftCards converts its
                // "result" to an int.
                if ((bool)answer["result"])
                {
                    SkipTimerCommand();
                }
                hud.RemoveEventListener(popupListener);
            }));

            if (hud.ShowSkipTimerPopup(CraftingTimeRemaining, "menu.CardPackLabel", "menu.CraftWord", HUDComponent.SkipTimerType.Craft, new string[] { "CardCrafter" }, "menu.SkipTimer") == false)
            {
                hud.RemoveEventListener(popupListener);
                SkipTimerCommand();
            }
        }

        /// <summary>
        /// The gem cost comes from the time remaining at the moment of the call, with the
        /// CardCrafting cost booster applied. A shortfall raises the no-gems event and changes
        /// nothing; otherwise the gems are removed and the pack completes at once.
        /// </summary>
        [RPC]
        public bool SkipTimerCommand()
        {
            if (Crafting == false) return false;

            if (!this.Command("SkipTimerCommand"))
            {
                return false;
            }

            GameObject gameplay = Scene.GetGameplay();

            if (gameplay == null) return false;

            GameObject player = Scene.GetPlayer();

            if (player == null)
                return false; 

            PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();

            if (playerProfile == null) return false;

            GemConverterComponent gemConverter = gameplay.GetComponent<GemConverterComponent>();

            int gemCost = gemConverter.ConvertTimeToGemWithCostReductionBooster(CraftingTimeRemaining, BoosterType.CardCrafting, new[] { "CardCrafter" }, ConvertionType.Crafting);

            if (playerProfile.Gems < gemCost)
            {
                playerProfile.DispatchEventNoGems(gemCost - playerProfile.Gems);
                return false;
            }
            else
            {
                playerProfile.RemoveGems(gemCost);

                SkipTimer(gemCost);

                return true;
            }          
        }

        /// <summary>
        /// Completes the pack immediately, marking it as gem-skipped with the given cost, and then
        /// opens the collection menu.
        /// </summary>
        public void SkipTimer(int gemCost = 0)
        {
            CraftPack(true, gemCost);
            GiveCraftedCards();
        }

        /// <summary>
        /// Handles only visuals, and only in the Build phase. Crafting completion happens in
        /// OnConstantUpdate.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.Headless)
                return;

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                // progress bar
                if (progressBar != null)
                {
                    // The bar starts once with the remaining time as its duration and then runs by
                    // itself, so it is not restarted while Progressing. It is hidden when crafting
                    // stops or the remaining time turns negative.
                    if (Crafting == true && (CraftingTimeRemaining >= ConstantTime.Zero) && (!progressBar.Progressing))
                    {
                        string progressBarIcon = "";
                        switch (CurrentCraftingPack)
                        {
                            case (int)CraftingType.Regular:
                                progressBarIcon = RegularPackProgressBarIcon;
                                break;
                            case (int)CraftingType.Ultimate:
                                progressBarIcon = UltimatePackProgressBarIcon;
                                break;
                            case (int)CraftingType.Boosted:
                                progressBarIcon = BoostedPackProgressBarIcon;
                                break;
                        }

                        progressBar.ShowProgressBar(GameObject, (Time)CraftingTimeRemaining, progressBarIcon);
                    }
                    else if ((Crafting == false || (CraftingTimeRemaining < ConstantTime.Zero)) && progressBar.Progressing)
                    {
                        progressBar.HideProgressBar();
                    }
                }

                ShowCraftText();
                UpdateCraftingVFX();
            }
        }

        /// <summary>
        /// A pack completes only in the Build phase, so a timer that runs out in another phase
        /// completes when Build resumes. The collection opens at once only if this building is the
        /// current build-controls target; otherwise OnPostUpdate shows the bubble.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (Crafting)
            {
                if (CraftingTimeRemaining <= ConstantTime.Zero && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
                {
                    CraftPack();

                    if (buildControls != null && buildControls.TargetObject == GameObject)
                    {
                        GiveCraftedCards();
                    }
                }
            }
        }

        /// <summary>
        /// Hides the bar, updates the deck's craft counters and raises the crafted event. It then
        /// fills CraftedCards and clears Crafting. CurrentCraftingPack is kept for the bubble and
        /// the collected event.
        /// </summary>
        private void CraftPack(bool skipTimer = false, int gemCost = 0)
        {
            if (progressBar != null)
            {
                progressBar.HideProgressBar();
            }

            // Only regular and ultimate crafts are counted, on the player's CardDeckComponent,
            // looked up here rather than through cardDeck.
            CardDeckComponent MyCardDeckComp = Scene.GetPlayer().GetComponent<CardDeckComponent>();
            switch (CurrentCraftingPack)
            {
                case (int)CraftingType.Regular:
                    MyCardDeckComp.NumberOfCardPacksCrafted++;
                    break;
                case (int)CraftingType.Ultimate:
                    MyCardDeckComp.NumberOfUltimateCardsCrafted++;
                    break;
            }

            int numberOfCards = 0;
            string rarityWeightSet = "";
            List<CardManagerComponent.CardRarity> rarities = null;
            int totalCardCrafted = 0;

            switch (CurrentCraftingPack)
            {
                case (int)CraftingType.Regular:
                    {
                        numberOfCards = RegularPackAmount;
                        rarityWeightSet = RegularPackRarityWeightSet;
                        rarities = RegularPackRarities;
                        totalCardCrafted = RegularPackAmount;
                    }
                    break;
                case (int)CraftingType.Ultimate:
                    {
                        numberOfCards = UltimatePackAmount;
                        rarityWeightSet = UltimatePackRarityWeightSet;
                        rarities = UltimatePackRarities;
                        totalCardCrafted = UltimatePackAmount;
                    }
                    break;
                case (int)CraftingType.Boosted:
                    {
                        numberOfCards = BoostedPackAmount;
                        rarityWeightSet = BoostedPackRarityWeightSet;
                        rarities = BoostedPackRarities;
                        totalCardCrafted = BoostedPackAmount;
                    }
                    break;
            }

            // Raised while Crafting is still true, so CraftingTimeRemaining here is the time that
            // was left: positive for a skip, zero or less for a natural finish.
            RaiseEvent(OnCardsCraftedEvent, new CardCraftedEventArgs
            {
                Type = CurrentCraftingPack,
                NumberOfCards = totalCardCrafted,
                CardLevel = cardDeck.GetCardLevel(),
                TimerSkipping = new TimerSkippingInfos((skipTimer ? TimerSkippingMethod.Gems : TimerSkippingMethod.NotSkipped), CraftingTimeRemaining, (skipTimer ? gemCost : 0))
            });

            // Forced cards take precedence and are used exactly once, whatever the pack size.
            // Otherwise CraftedCards is replaced only when the rarity list is not null.
            if (forcedCards == null)
            {
                if (rarities != null)
                {
                    // With the defaults, a regular pack asks for 3 cards from the "Default" weight
                    // set.
                    CraftedCards = GenerateCards(numberOfCards, rarityWeightSet, rarities);
                }
            }
            else
            {
                CraftedCards = forcedCards;
                forcedCards = null;
            }

            // Cleared so the next pack uses the normal duration again.
            forcedCardPackTime = null;

            Crafting = false;
        }

        /// <summary>
        /// The filter admits only Normal cards whose rarity is in the pack's list. Subclasses can
        /// override how cards are produced.
        /// </summary>
        protected virtual List<string> GenerateCards(int totalToCraft, string rarityWeightSet, List<CardManagerComponent.CardRarity> rarities)
        {
            return cardManager.GenerateCards(totalToCraft, rarityWeightSet, spell => spell.CardKind == CardManagerComponent.CardKind.Normal && rarities.Contains(spell.CardRarity), MaxCardsDuplicate);
        }

        /// <summary>
        /// Clears the full-deck acknowledgement once the deck has room. It shows the bubble while
        /// cards wait and the building is neither selected nor destroyed. Otherwise it hides the
        /// bubble when the building is destroyed, or when cards wait and the full deck was
        /// acknowledged, since &amp;&amp; binds tighter than ||.
        /// </summary>
        public override void OnPostUpdate()
        {
            base.OnPostUpdate();

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                if (deckFullAcknowledged && cardDeck != null && !cardDeck.CollectionFull)
                {
                    deckFullAcknowledged = false;
                }
                bool isBuildingDestroyed = GetComponent<BuildingComponent>().IsDestroyed;
                if (ShowCraftingCompletedBubble && buildControls != null && buildControls.TargetObject != GameObject && !isBuildingDestroyed)
                {
                    ShowBubble();
                }
                else if (ShowCraftingCompletedBubble && deckFullAcknowledged || isBuildingDestroyed)
                {
                    HideBubble();
                }
            }
        }

        /// <summary>
        /// Addresses the bubble by this building's IdComponent id.
        /// </summary>
        private void HideBubble()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud == null)
                return;

            hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new { buildingIdC = GetComponent<IdComponent>().ComponentId, visible = false });
        }

        /// <summary>
        /// Recomputes the screen position on every call. A regular pack uses the CardPackType1
        /// bubble, and any other pack uses CardPackType2. The value sent as isBuildingMoving is
        /// negated: it is true unless a placement target exists and is moving.
        /// </summary>
        private void ShowBubble()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            BuildPhaseControlsComponent buildPhaseControls = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>();

            if (hud == null)
                return;

            Vector2 screenPos = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
            hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new
            {
                buildingIdC = GetComponent<IdComponent>().ComponentId,
                resource = CurrentCraftingPack == (int)CraftingType.Regular ? (int)HUDComponent.ResourceBubbleTypes.CardPackType1 : (int)HUDComponent.ResourceBubbleTypes.CardPackType2,
                coordX = screenPos.X,
                coordY = screenPos.Y,
                scale = hud.GetElementScale(hud.ScaleResourceCollectBubble),
                isBuildingMoving = !(buildPhaseControls != null && buildPhaseControls.Target != null && buildPhaseControls.Target.TargetBuildingPlacement.IsMoving),
                deckFull = cardDeck != null && cardDeck.CollectionFull,
                showPlusSign = true
            });

        }

        /// <summary>
        /// Needs crafted cards and an accepted command. GiveCraftedCards then opens the collection,
        /// unless a collection is already in progress.
        /// </summary>
        [RPC]
        public bool ConfirmCrafting()
        {
            if (CraftedCards.Count == 0) return false;

            if (!this.Command("ConfirmCrafting"))
            {
                return false;
            }

            GiveCraftedCards();

            return true;
        }

        /// <summary>
        /// Records whether the deck was full when the cards were handed over.
        /// </summary>
        protected void CheckDeckFullAcknowledge()
        {
            deckFullAcknowledged = cardDeck.CollectionFull;
        }

        /// <summary>
        /// Reuses the loot chest menu. A new override object supplies the crafted cards as contents
        /// and routes the collect action to CollectCards, and then the card pack menu is shown.
        /// </summary>
        private void ShowFakeLootchest()
        {
            if (hud != null)
            {
                LootChestsComponent lootchests = Scene.GetPlayer().GetComponent<LootChestsComponent>();

                lootchests.MenuOverride = new LootChestsComponent.LootChestMenuOverride();

                lootchests.MenuOverride.NativeGetLootChestToClaim += GetFakeLootchestContent;
                lootchests.MenuOverride.NativeCollectLootChest += CollectCards;

                hud.DispatchEvent("SHOW_CARD_PACK_MENU", new { mustBlockARMenu = false, showCaseTutorial = true });
            }
        }

        /// <summary>
        /// Builds one reward of amount 1 per crafted card. The id is a prefix plus CardType: a
        /// vanguard defensive card of type X becomes "VanguardDefCard_X", and a non-vanguard card
        /// becomes "Card_X". Rare and Legendary cards are flagged isRare.
        /// </summary>
        private object GetFakeLootchestContent()
        {
            var lootchestContent = new
            {
                rewards = new List<LootChestsComponent.LootChestRewardFlashData>(),
                canCollect = false,
                lookAtConst = true,
                showCaseTutorial = true,
                uiChestType = 0
            };

            foreach (string cardId in CraftedCards)
            {
                CardManagerComponent.CardInfos card = cardManager.GetCardInfos(cardId);

                string flashObjectID = "Card_";
                if (card.VanguardCard)
                {
                    if (card.DefensiveCard)
                    {
                        flashObjectID = "VanguardDefCard_";
                    }
                    else
                    {
                        flashObjectID = "VanguardAtkCard_";
                    }
                }
                lootchestContent.rewards.Add(new LootChestsComponent.LootChestRewardFlashData
                {
                    reward = flashObjectID + card.CardType,
                    amount = 1,
                    isRare = card.CardSpellInfos.CardRarity == CardManagerComponent.CardRarity.Rare || card.CardSpellInfos.CardRarity == CardManagerComponent.CardRarity.Legendary
                });
            }

            return lootchestContent;
        }

        /// <summary>
        /// Enters the collecting flow and tries to add each crafted card, sorting them into added
        /// and not added. It then lets the card manager finish. The success callback passes a count
        /// to EndCrafting, and the overflow callback runs WaitingToCollectOverflowingCards; both
        /// leave the flow.
        /// </summary>
        [RPC]
        protected bool CollectCardsCmd()
        {
            if (!this.Command("CollectCardsCmd"))
            {
                return false;
            }

            InCardCollectingFlow = true;

            // Clears the card manager's accumulation before this batch is added or accumulated.
            cardManager.ResetAccumulatedCards();

            notAddedCards.Clear();
            addedCards.Clear();

            foreach (string cardId in CraftedCards)
            {
                bool added = cardManager.AddOrAccumulateCards(cardId, GameObject);

                if (!added)
                {
                    notAddedCards.Add(cardId);
                }                
                else
                {
                    addedCards.Add(cardId);

                    // Each Legendary card that is actually added tries to trigger the game rating
                    // prompt.
                    if (cardManager.GetCardInfos(cardId).CardSpellInfos.CardRarity == CardManagerComponent.CardRarity.Legendary)
                    {
                        Scene.GetPlayer().GetComponent<PlayerProfileComponent>().GameRating.TryTrigger();
                    }
                }
            }

            cardManager.TryToAddAccumulatedCardsToCollection(GameObject, numberOfCardsAdded => EndCrafting(numberOfCardsAdded), () => WaitingToCollectOverflowingCards());

            return true;
        }

        /// <summary>
        /// Parameterless adapter for the loot chest menu's collect hook.
        /// </summary>
        private void CollectCards()
        {
            CollectCardsCmd();
        }

        /// <summary>
        /// Does nothing when no cards wait or a collection is already running. When the deck has
        /// hit its hard card limit, it shows an error instead, and the cards stay in CraftedCards.
        /// </summary>
        private void GiveCraftedCards()
        {
            if (CraftedCards.Count == 0 || InCardCollectingFlow) 
                return;

            CheckDeckFullAcknowledge();

            if (!cardDeck.ReachedCardHardLimit)
            {
                ShowFakeLootchest();
            }
            else if (hud != null)
            {
                hud.ShowErrorMessage(cardManager.CardHardLimitReachedMsg);
            }            
        }

        /// <summary>
        /// Overflow path: reports the added cards as collected and keeps the rest waiting in
        /// CraftedCards. New lists replace both fields because CraftedCards now refers to the old
        /// notAddedCards list, and the next CollectCardsCmd clears notAddedCards before it loops
        /// over CraftedCards.
        /// </summary>
        [RPC]
        protected bool WaitingToCollectOverflowingCards()
        {
            if (!InCardCollectingFlow)
                return false;

            if (!this.Command("WaitingToCollectOverflowingCards"))
            {
                return false;
            }

            SendCardCollectedEvent(addedCards);

            CraftedCards = notAddedCards;

            notAddedCards = new List<string>();
            addedCards = new List<string>();

            InCardCollectingFlow = false;

            return true;
        }

        /// <summary>
        /// Reports the first numberOfCardsAdded crafted cards as collected. Example: with 3 crafted
        /// and 2 added, the first two are reported and the third stays waiting. A count larger than
        /// CraftedCards.Count makes GetRange throw ArgumentException.
        /// </summary>
        [RPC]
        protected bool EndCrafting(int numberOfCardsAdded)
        {
            if (!InCardCollectingFlow)
                return false;

            if (CraftedCards.Count == 0 || Crafting)
                return false;

            if (!this.Command("EndCrafting", numberOfCardsAdded))
            {
                return false;
            }

            SendCardCollectedEvent(CraftedCards.GetRange(0, numberOfCardsAdded));

            // When every card went in, the pack, timer, bubble and lists are all reset, so the
            // building is idle again.
            if (CraftedCards.Count == numberOfCardsAdded)
            {
                HideBubble();
                deckFullAcknowledged = false;
                CurrentCraftingPack = (int)CraftingType.None;
                Crafting = false;
                CraftingSpeedUp = 0;

                CraftedCards.Clear();
                addedCards.Clear();
                notAddedCards.Clear();

                CurrentCraftingTimeStamp = DateTime.MinValue;
            }
            else
            {
                // Otherwise only the cards past the collected count remain waiting for a later
                // collection.
                CraftedCards = CraftedCards.GetRange(numberOfCardsAdded, CraftedCards.Count - numberOfCardsAdded);

                notAddedCards = new List<string>();
                addedCards = new List<string>();
            }
            
            InCardCollectingFlow = false;

            return true;
        }

        /// <summary>
        /// Skipped when no card was collected. NumberOfCards is the pack size, not the collected
        /// count; the collected ids go in CollectedCards.
        /// </summary>
        private void SendCardCollectedEvent(List<string> collectedCards, bool overflow = false)
        {
            if (collectedCards.Count > 0)
            {
                int numberOfCards = 0;
                switch (CurrentCraftingPack)
                {
                    case (int)CraftingType.Regular:
                        numberOfCards = RegularPackAmount;
                        break;
                    case (int)CraftingType.Ultimate:
                        numberOfCards = UltimatePackAmount;
                        break;
                    case (int)CraftingType.Boosted:
                        numberOfCards = BoostedPackAmount;
                        break;
                }
                PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
                bool isBuildingOrMissionPlacement = phaseComponent.CurrentPhase == PhaseComponent.Phase.Build;
                bool isVanguardMission = phaseComponent.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild;

                RaiseEvent(OnCardsCollectedEvent, new CardCraftingCollectedEventArgs
                {
                    Type = CurrentCraftingPack,
                    NumberOfCards = numberOfCards,
                    CardLevel = cardDeck.GetCardLevel(),
                    CollectedCards = collectedCards,
                    Overflowed = overflow,
                    IsVanguardCrafting = isVanguardMission
                });
            }
        }

        /// <summary>
        /// Every element must be a string, because Cast&lt;string&gt; throws InvalidCastException
        /// otherwise. The next CraftPack uses this list as is.
        /// </summary>
        public void ForceNextCardsToBeCrafted(List<object> cards)
        {
            forcedCards = cards.Cast<string>().ToList();
        }

        /// <summary>
        /// Takes effect immediately, because CurrentCraftingTime reads it on every call. Example:
        /// forcing 5 s on a pack started 10 s ago gives -5 s remaining, so the pack completes on
        /// the next constant update.
        /// </summary>
        public void ForceNextCardPackTime(float timeSeconds)
        {
            forcedCardPackTime = timeSeconds;
        }

        /// <summary>
        /// Only sources that are UpgradeComponent instances update the card level.
        /// </summary>
        private void OnUpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            if (args.Source is UpgradeComponent)
            {
                UpgradeMaxCardLevel(args.Source as UpgradeComponent);
            }
        }

        /// <summary>
        /// CardLevel always follows the upgrade level, but the deck is updated only for levels
        /// above 0.
        /// </summary>
        private void UpgradeMaxCardLevel(UpgradeComponent upg)
        {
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

        /// <summary>
        /// The first time a confirmed upgrade reaches a level above 1, this sets the profile flag
        /// and shows the upgrade tutorial. The flag is set even without a HUD, so the popup is then
        /// never shown.
        /// </summary>
        private void OnUpgradeConfirmed(object sender, BuildingUpgradeComponent.UpgradeConfirmedEventArgs args)
        {
            BuildingUpgradeComponent buildingUpgradeComponent = args.Source as BuildingUpgradeComponent;
            PlayerProfileComponent playerProfile = Scene.GetPlayer()?.GetComponent<PlayerProfileComponent>();

            if (buildingUpgradeComponent.Level > 1 && playerProfile != null && !playerProfile.TriggeredCardCrafterUpgradeFirstTime)
            {
                playerProfile.TriggeredCardCrafterUpgradeFirstTime = true;
                if (hud != null)
                {
                    this.hud.DispatchEvent("SHOW_COMING_SOON_POPUP", new Dictionary<string, object>
                    {
                        { "title", UpgradeCardTutorialTitleStringId },
                        { "img",   UpgradeCardTutorialIcon },
                        { "name",  UpgradeCardTutorialShortStringId },
                        { "desc",  UpgradeCardTutorialDescStringId }
                    });
                }
            }
        }
        #endregion

        #region Text used to show over the building
        /// <summary>
        /// Shows the idle text only when nothing is crafting or waiting, the building is not
        /// selected, nothing is being moved, the building stands, and an upgrade component exists
        /// that is neither upgrading nor showing its own bubble. In every other case the element is
        /// disposed.
        /// </summary>
        private void ShowCraftText()
        {
            if (hud == null)
                return;

            if (//Is this building functionnal
                Crafting == false
                && ShowCraftingCompletedBubble == false
                && buildControls != null
                && buildControls.TargetObject != GameObject
                && (buildControls.TargetObject == null || !buildControls.Target.TargetBuildingPlacement.IsMoving)
                && !GetComponent<BuildingComponent>().IsDestroyed
                && (upgrade != null && upgrade.Upgrading == false && !upgrade.ShowUpgradeCompletedBubble))
            {
                Vector2 screenPos = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);

                float textScale = hud.GetElementScale(hud.ScaleCardKeeperEmptyText);

                //We need to create only one element
                if (bubble == null)
                {
                    // The element is keyed by this building's component id, and input on it is
                    // forwarded.
                    int cardCraftID = GetComponent<IdComponent>().ComponentId;

                    bubble = hud.CreateFloatingElement("SHOW_INFO_BUBBLE",
                        cardCraftID,
                        new { cardCrafterIdC = cardCraftID, vc = CraftBubbleStringId, coordX = screenPos.X, coordY = screenPos.Y, scale = textScale, forwardCommands = true }
                    );
                }
                else
                {
                    //We need to update the scale and position of our element.
                    bubble.Character.ScreenPosition = screenPos;
                    // Scale is uniform, taken from the HUD's empty-text scale.
                    bubble.Character.Scale = new Vector2(textScale, textScale);
                }
            }
            else
            {
                if (bubble != null)
                {
                    bubble.Dispose();
                    bubble = null;
                }
            }
        }
        #endregion

        #region Crafting VFX
        /// <summary>
        /// Spawns the pack's effect once while crafting, when a template is set. The effect is
        /// excluded from saving and destroyed as soon as Crafting turns false, whether the pack was
        /// completed or cancelled. Without a template, the lookup repeats on each update and spawns
        /// nothing.
        /// </summary>
        private void UpdateCraftingVFX()
        {
            if (craftingVfx == null)
            {
                if (Crafting)
                {
                    if (CurrentCraftingPack == (int)CraftingType.Regular && RegularPackCraftingVFX != null)
                    {
                        craftingVfx = GameObject.AddGameObject(RegularPackCraftingVFX, null, null, null, CreateOptions.AsProcedural);
                    }
                    else if (CurrentCraftingPack == (int)CraftingType.Ultimate && UltimatePackCraftingVFX != null)
                    {
                        craftingVfx = GameObject.AddGameObject(UltimatePackCraftingVFX, null, null, null, CreateOptions.AsProcedural);
                    }
                    else if (CurrentCraftingPack == (int)CraftingType.Boosted && BoostedPackCraftingVFX != null)
                    {
                        craftingVfx = GameObject.AddGameObject(BoostedPackCraftingVFX, null, null, null, CreateOptions.AsProcedural);
                    }

                    if (craftingVfx != null)
                    {
                        craftingVfx.SetFlag(GameObject.FlagsType.CanSave, false);
                    }
                }
            }
            else
            {
                if (!Crafting)
                {
                    craftingVfx.Destroy();
                    craftingVfx = null;
                }
            }
        }
        #endregion

    }
    #endregion
}
