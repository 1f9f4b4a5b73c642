/*
 * Runs the player's battle cards and card collection from one component. OnStart builds card info
 * lists from the configured templates and binds the HUD native callbacks. A battle intro, or a
 * post-start inside an attack, then fills the battle hand from default cards, from both vanguard
 * decks in a duel, or from the regular card deck. A drag runs NativeCardMove, then
 * NativeCardDropped, then CastCardLocation or CastCardObject, then CastCard, then Card.Cast. RPC
 * commands gate each cast, and per-card use counts decide when a card leaves the hand. Joker cards
 * are priced and capped from database tables and counted per battle on the player profile. Rewards
 * that overflow the collection are queued in cardsToAdd, priced as temporary storage slots and
 * added after a HUD popup answer. The cards dictionary, baseId and attackOver are shared by all of
 * these paths, and OnStart must run first because it creates the dictionary and resolves the
 * sibling components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using System.Globalization;
using Game.Components.Utils;
using Table = Ixtarex.Engine.Database.Table;

namespace Game
{
    /// <summary>
    /// Manages the player cards
    /// </summary>
    [Component("Game Specific/Meta/Card Manager", false)]
    [Scriptable]
    [KeepInHeadlessMode(true)]
    internal class CardManagerComponent : PropertyTableComponent
    {
        /// <summary>
        /// Sibling component. When its OverridesCardDeck is set, SetupCards deals its fixed list
        /// instead of any player deck, and CanShowJokerCard hides the joker slot.
        /// </summary>
        private DefaultCardsComponent defaultCards;
        /// <summary>
        /// Regular deck of the player from Scene.GetPlayer(false), resolved in OnStart. It stays
        /// null when there is no player.
        /// </summary>
        private CardDeckComponent cardDeck;
        /// <summary>
        /// Vanguard decks, attack and defense, of the same local player. Vanguard card levels,
        /// collections and temporary storage are routed here.
        /// </summary>
        private VanguardComponent vanguard;

        /// <summary>
        /// Source templates for StandardCardInfos. InitializeCardInfos turns each non-null entry
        /// into one CardInfos.
        /// </summary>
        public List<Template> CardsTemplate
        { get; set; }
        
        /// <summary>
        /// Source templates for VanguardCardInfos. These are the cards used in duels and vanguard
        /// builds.
        /// </summary>
        public List<Template> VanguardTemplate
        { get; set; }
        
        /// <summary>
        /// Source templates for FriendCardInfos. GetCardInfos searches them only after the standard
        /// and vanguard lists.
        /// </summary>
        public List<Template> FriendCardsTemplate
        { get; set; }
        
        /// <summary>
        /// Source templates for outOfDeckCardInfos. GetCardInfos searches these last.
        /// </summary>
        public List<Template> OutOfDeckCardsTemplate
        { get; set; }
    
        /// <summary>
        /// Added to the HUD x and y of both drag and drop before projecting into the world, so the
        /// preview and the drop resolve to the same shifted point.
        /// </summary>
        [PassCheckSum]
        public Vector2 PreviewOffset
        { get; set; }

        /// <summary>
        /// Message id that NativeCardDropped shows when the dropped card has Locked set.
        /// </summary>
        [LocalizationString]
        public string InvalidCardLockedMsgId
        { get; set;}

        /// <summary>
        /// Message id that NativeCardDropped shows when the drop point fails the spell's validity
        /// check.
        /// </summary>
        [LocalizationString]
        public string InvalidLocationMsgId
        { get; set;}
        
        /// <summary>
        /// Played on a successful drop. An empty value plays nothing.
        /// </summary>
        [Sound]
        public string ValidLocationSFX
        { get; set;}
        
        /// <summary>
        /// Played when a drop is rejected, either because of the location or the duel phase. An
        /// empty value plays nothing.
        /// </summary>
        [Sound]
        public string InvalidLocationSFX
        { get; set;}
        
        /// <summary>
        /// Rebuilt by InitializeCardInfos. GetCardInfos searches this list first, so a card type
        /// found here shadows the same type in the other lists.
        /// </summary>
        public List<CardInfos> StandardCardInfos { get; private set; }
        /// <summary>
        /// Used for duel jokers, filtered by the DefensiveCard flag.
        /// </summary>
        public List<CardInfos> VanguardCardInfos { get; private set; }
        public List<CardInfos> FriendCardInfos { get; private set; }

        /// <summary>
        /// True while the battle hand holds at least one card.
        /// </summary>
        public bool HasCards
        {
            get { return cards.Count > 0; }
        }

        /// <summary>
        /// Supplies the overlay colours and fade times that Card.UpdateVisualObjectPos uses to
        /// highlight the objects a preview would affect.
        /// </summary>
        public SelectionOptionsComponent SelectOptions;

        /// <summary>
        /// Raised by TriggerCardUsedEvent at the start of CastCard, before the spell object is
        /// spawned.
        /// </summary>
        [Scriptable]
        public event EventHandler<CardUsedEventArgs> OnCardUsedEvent;
        /// <summary>
        /// Raised with Exited false and tracking tuples by ProcessTrackInfo, or with Exited true
        /// and a single UNUSED tuple by CancelDeckChanges.
        /// </summary>
        public event EventHandler<CardDeckManagedArgs> OnCardDeckManaged;
        /// <summary>
        /// Raised only from TemporaryStorageBought, with the slot count and the cost paid.
        /// </summary>
        public event EventHandler<BuyTemporaryStorageArgs> OnBuyTemporaryStorage;
        
        /// <summary>
        /// Played by OnUpdate once per batch of flying cards when none of the batch is legendary.
        /// </summary>
        [Sound]
        public string RegularCardCollectSound { get; set; }
        
        /// <summary>
        /// Played by OnUpdate once per batch of flying cards when at least one of the batch is
        /// legendary.
        /// </summary>
        [Sound]
        public string UltimateCardCollectSound { get; set; }

        /// <summary>
        /// Chosen by ShowCollectionFullMessage when the soft collection limit is hit.
        /// </summary>
        [LocalizationString]
        public string CardDeckFullMsg { get; set; }

        /// <summary>
        /// Chosen by ShowCollectionFullMessage when the hard card limit is hit.
        /// </summary>
        [LocalizationString]
        public string CardHardLimitReachedMsg { get; set; }

        /// <summary>
        /// Pre-pooled through PoolHelper.PrePool in OnCreate. CheckSpawnCollectVfx spawns at most
        /// one instance of it per call.
        /// </summary>
        [PrePoolBuild(1, 1)]
        public Template UltimateCardCollectFX { get; set; }

        /// <summary>
        /// Passed to every spell validity check during drag, drop and cast.
        /// </summary>
        private GamePathfindingComponent gamePathfinding = null;
        /// <summary>
        /// Forced targets set by script. While the list is non-empty, raycasts hit the Waypoint
        /// layer instead of Building, and only objects in the list count as valid drops.
        /// </summary>
        private readonly List<GameObject> targetFilter = new List<GameObject>();

        /// <summary>
        /// List of cards only available for out of deck
        /// </summary>
        private List<CardInfos> outOfDeckCardInfos = new List<CardInfos>();

        /// <summary>
        /// HUD on this game object. Every HUD dispatch in this class is guarded by a null check on
        /// it, because headless or menu-less scenes may lack one.
        /// </summary>
        private HUDComponent hud = null;
        private BuildPhaseComponent buildPhase = null;
        private AttackPhaseComponent attackPhase;
        private AttackPhaseControlsComponent attackPhaseControls;
        private ObjectTrackerComponent objectTracker;
        /// <summary>
        /// Battle hand keyed by card id. AddCard fills it and RemoveCard empties it; OnStart
        /// creates it, so members that touch it before OnStart would dereference null.
        /// </summary>
        private Dictionary<int, Card> cards = null;
        /// <summary>
        /// Next card id. SetupCards and OnStart reset it to 0, and AddCard increments it once per
        /// card, defensive or not.
        /// </summary>
        private int baseId = 0;
        /// <summary>
        /// Set when the battle reaches a result, retreat or surrender phase. It blocks drag, drop,
        /// cancel, and all casts except those arriving during DuelResults.
        /// </summary>
        private bool attackOver = false;
        /// <summary>
        /// Lets InitializeCardInfos skip rebuilding unless forced.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// cardTimer, cardPosition and cardTypes are parallel lists. Index i in each describes the
        /// same queued flying card; SpawnFlyingCard appends to all three and OnUpdate drains them
        /// together.
        /// </summary>
        private List<float> cardTimer = new List<float>();
        private List<Vector3> cardPosition = new List<Vector3>();
        private List<string> cardTypes = new List<string>();
        /// <summary>
        /// Cache for MaxNumberOfJokerCardUsePerBattle. Once set it is returned as is, and nothing
        /// in this class resets it.
        /// </summary>
        private int? MaxNumberOfJokerCardUsePerBattleValue = null;

        /// <summary>
        /// Maximum number of joker cards that can be bought in a single battle
        /// </summary>
        public int MaxNumberOfJokerCardUsePerBattle
        {
            get
            {
                // The first read computes and stores the limit. Later reads return the stored
                // value even if the duel state or card lists change.
                if (MaxNumberOfJokerCardUsePerBattleValue.HasValue)
                    return MaxNumberOfJokerCardUsePerBattleValue.Value;

                // The attack phase may be absent. In that case only the table value, or the
                // default of 1, applies.
                var attack = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<AttackPhaseComponent>();
                int maxUses = 1;
                // Duels read their limit from a separate table. The field used is
                // NumberPerBattlePurchase of the first row.
                string tableName = "PurchasePerBattle";
                if (attack != null && attack.IsPVPDuel)
                {
                    tableName = "PurchasePerLivePVPBattle";
                }

                Table table;
                if (Database.Tables.TryGetValue(tableName, out table))
                {
                    int purchaseIndex = table.GetFieldIndex("NumberPerBattlePurchase");
                    // A missing table, a missing column or an empty table leaves maxUses at the
                    // default of 1.
                    if (purchaseIndex >= 0 && table.Rows.Any())
                    {
                        maxUses = Convert.ToInt32(table.Rows[0][purchaseIndex], CultureInfo.InvariantCulture);
                    }
                }

                if (attack != null)
                {
                    List<CardInfos> jokerCards = null;
                    // In a duel the candidate jokers are the vanguard cards of the client's side:
                    // attack cards for the attacking client, defensive cards otherwise.
                    if (attack.IsPVPDuel)
                    {
                        if (Scene.Synchronization.IsAttackingClient)
                            jokerCards = VanguardCardInfos.Where(x => !x.DefensiveCard).ToList();
                        else
                            jokerCards = VanguardCardInfos.Where(x => x.DefensiveCard).ToList();
                    }
                    else
                    {
                        jokerCards = StandardCardInfos;
                    }

                    // A purchase amount of -1 on any candidate leaves the table value uncapped.
                    // Otherwise the limit is the smaller of the table value and the summed
                    // per-card amounts; for example, a table value of 3 with two cards allowing 1
                    // each gives min(3, 2) = 2.
                    if (!jokerCards.Any(x => x.CardSpellInfos.AmountOfPossiblePurchase == -1))
                    {
                        int totalPurchases = jokerCards.Sum(x => x.CardSpellInfos.AmountOfPossiblePurchase);
                        maxUses = GameMath.Min(maxUses, totalPurchases);
                    }
                }

                MaxNumberOfJokerCardUsePerBattleValue = maxUses;
                return maxUses;
            }
        }

        public List<UsedCard> UsedCards = null;

        public Action OnSpellEnded;

        public Template DefensiveCardLoadingFeedbackVFX { get; set; }
        public List<GameObject> DefensiveCardIdleVFX = null;

        private List<string> cardsToAdd = new List<string>();

        private List<string> cardsAdded = new List<string>();

        private object popupListener = null;

        public CardManagerComponent()
        {
            DatabasePath = "Design/Siege_Data.xls";
            StandardCardInfos = new List<CardInfos>();
            VanguardCardInfos = new List<CardInfos>();
            FriendCardInfos = new List<CardInfos>();
        }

        /// <summary>
        /// Called when scene created
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();

            PoolHelper.PrePool(this);
        }

        /// <summary>
        /// Called when scene started
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            baseId = 0;
            cards = new Dictionary<int, Card>();
            hud = GameObject.GetComponent<HUDComponent>();
            defaultCards = GetComponent<DefaultCardsComponent>();

            if (hud != null)
            {
                hud.OverrideNativeFunction("NativeCardMove", new Action<int, object>(NativeCardMove), true, false);
                hud.OverrideNativeFunction("NativeCardDropped", new Action<int, object>(NativeCardDropped), true, false);
                hud.OverrideNativeFunction("NativeCancelCardUse", new Action<int>(NativeCancelCardUse), true, false);
                hud.OverrideNativeFunction("NativeGetCardInfo", new Func<string, object>(NativeGetCardInfo), true, false);
                hud.OverrideNativeFunction("NativeGetCardShopInfos", new Func<object>(NativeGetCardShopInfos), true, false);
                hud.OverrideNativeFunction("NativeBuyJockerCard", new Action<string>(NativeBuyJockerCard), true, false);

                hud.OverrideNativeFunction("NativeGetCardDeckInfo", new Func<bool, object>(NativeGetCardDeckInfo), true, false);
                hud.OverrideNativeFunction("NativeSetDeckChanges", new Func<string[], string[], string[], string[], string[], bool, bool>(NativeSetDeckChanges), true, false);
                
                hud.AddEventListener("CANCEL_DECK_MENU", new Action<Dictionary<string, object>>(CancelDeckChanges));
            }

            attackOver = false;

            var gameplay = GameplaySceneExtentions.GetGameplay(Scene);
            attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
            attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
            attackPhaseControls = gameplay.GetComponent<AttackPhaseControlsComponent>();
            objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            buildPhase = gameplay.GetComponent<BuildPhaseComponent>();
            gamePathfinding = GameObject.GetComponent<GamePathfindingComponent>();

            //Load Player Deck
            var player = Scene.GetPlayer(false);
            if (player != null)
            {
                cardDeck = player.GetComponent<CardDeckComponent>();
                vanguard = player.GetComponent<VanguardComponent>();
            }

            InitializeCardInfos(true);

            SelectOptions = gameplay.GetComponent<SelectionOptionsComponent>();
        }

        /// <summary>
        /// Decides whether the HUD joker slot may appear. With an id, it also requires that the
        /// card has no more than one use left; CastCard relies on this to avoid reopening the slot
        /// while a multi-use joker is still usable.
        /// </summary>
        public bool CanShowJokerCard(int id = -1)
        {
            // Friend PvP missions never show jokers.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.FriendPvP)
                return false;

            var pComp = Scene.GetClientPlayer() != null ? Scene.GetClientPlayer().GetComponent<PlayerProfileComponent>() : null;
            // Without a client player profile the profile check passes by default.
            bool result = pComp != null ? pComp.CanShowJokerCard() : true;

            if (!result)
                return false;

            // With id -1 the per-card test passes. Otherwise a card with 2 or more uses left fails
            // it. cards[id] must exist here.
            bool isIdCheck = id == -1 || (id != -1 && !(cards[id].NumUsesLeft > 1));
            // When default cards override the deck, the result is always false. Otherwise the
            // per-card test decides.
            return !(defaultCards == null || !defaultCards.OverridesCardDeck) ? false : isIdCheck;
        }

        /// <summary>
        /// a list of all valid joker cards
        /// </summary>
        /// <param name="forMenu">if jocker card is generated in menu</param>
        /// <returns>list found</returns>
        public IEnumerable<CardInfos> GetValidJokerCards(bool forMenu)
        {
            // Builds the joker candidates the local player may still buy this battle. With no
            // player profile, the result is empty.
            var pComp = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
            var validList = new List<CardInfos>();
            
            if (pComp == null)
                return validList;

            // Outside duels the standard cards are candidates. In a duel, vanguard cards are
            // candidates and the menu prefix follows the client's side.
            var list = StandardCardInfos;

            // we only want one prefix check for all cards
            string prefix = "Card";
            if (attackPhase != null && attackPhase.IsPVPDuel)
            {
                list = VanguardCardInfos;
                if (Scene.Synchronization.IsDefendingClient)
                    prefix = "Def";
                else
                    prefix = "Atk";
            }

            // Each candidate needs a database table named after its CardType with the four battle
            // columns. Cards lacking either are silently skipped.
            foreach (var info in list)
            {
                Table table;
                if (!Database.Tables.TryGetValue(info.CardType, out table))
                    continue;

                int levelIndex = table.GetFieldIndex("Level");
                int cardBattleAvailabilityIndex = table.GetFieldIndex("CardBattleAvailability");
                int cardBattlePriceIndex = table.GetFieldIndex("CardBattlePrice");
                int cardBattleCurrencyIndex = table.GetFieldIndex("CardBattleCurrency");

                if (levelIndex == -1 || cardBattleAvailabilityIndex == -1 || cardBattlePriceIndex == -1 || cardBattleCurrencyIndex == -1)
                {
                    continue;
                }

                // The price row is matched on the card's current level for its owner, as computed
                // by GetCardLevel.
                int cardLevel = GetCardLevel(info);

                // SingleOrDefault yields null when no row has that level and throws when two rows
                // share it, so each table must hold at most one row per level.
                var row = table.Rows
                    .Where(c => Convert.ToInt32(c[levelIndex], CultureInfo.InvariantCulture) == cardLevel)
                    .Select(c => new
                        {
                            CardBattleAvailability = Convert.ToBoolean(c[cardBattleAvailabilityIndex], CultureInfo.InvariantCulture),
                            CardBattlePrice = Convert.ToInt32(c[cardBattlePriceIndex], CultureInfo.InvariantCulture),
                            CardBattleCurrency = c[cardBattleCurrencyIndex] as string
                        })
                    .SingleOrDefault();

                bool maxReached = false;
                // Negative purchase amounts mean no cap. Otherwise the count on the profile's
                // JokerCardTypeUsedThisBattle, which CastCard increments, is compared with the
                // per-card amount.
                if (info.CardSpellInfos.AmountOfPossiblePurchase >= 0 && pComp.JokerCardTypeUsedThisBattle.ContainsKey(info.CardType))
                    maxReached = pComp.JokerCardTypeUsedThisBattle[info.CardType] >= info.CardSpellInfos.AmountOfPossiblePurchase;

                // A card is kept when its level row marks it available, it is not capped, and, in
                // menu mode only, its CardType starts with the side prefix.
                if (row != null && row.CardBattleAvailability
                    && (!forMenu || info.CardType.StartsWith(prefix)) // if a card fit in this instance
                    && !maxReached)
                {
                    validList.Add(info);
                }
            }

            return validList;
        }

        // joker card shop native method
        private object NativeGetCardShopInfos()
        {
            // Builds the joker shop payload for the HUD. It holds resources, the counter
            // currencies flagged for display with the player's amounts, and cards, the valid
            // jokers with their first cost entry turned into a button.
            var shopInfos = new Dictionary<string, object>();
            List<string> displayedCurrencies = new List<string>();
            List<object> resources = new List<object>();
            PlayerProfileComponent pComp = Scene.GetClientPlayer().GetComponent<PlayerProfileComponent>();
            CurrencyManagerComponent currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();

            string countersTableName = "JokerCardCounters";
            // attackPhase is read here, so the shop can only be opened after OnStart.
            if (attackPhase.IsPVPDuel)
                countersTableName = "VanguardJokerCardCounters";

            Table countersTable;
            if (Database.Tables.TryGetValue(countersTableName, out countersTable))
            {
                int displayedCounterIndex = countersTable.GetFieldIndex("DisplayedCounter");
                int counterCurrencyIndex = countersTable.GetFieldIndex("CounterCurrency");

                // The DisplayedCounter flag selects which currencies appear. Each shown row
                // contributes its CounterCurrency string.
                displayedCurrencies = countersTable.Rows
                    .Where(row => Convert.ToBoolean(row[displayedCounterIndex], CultureInfo.InvariantCulture))
                    .Select(row => (string)row[counterCurrencyIndex])
                    .ToList();
            }

            foreach (string currency in displayedCurrencies)
            {
                resources.Add(new
                {
                    amount = currencyManager.GetCurrencyAmount(currency, pComp.GameObject).Amount,
                    currency
                });
            }

            shopInfos["resources"] = resources;

            List<object> shopCards = new List<object>();
            foreach (CardInfos info in GetValidJokerCards(true))
            {
                // GetJockerCardCost always returns at least one entry, so cardCost[0] is present
                // even when the price row is missing.
                List<CurrencyAmount> cardCost = GetJockerCardCost(info.CardType);
                shopCards.Add(new
                {
                    name = info.CardSpellInfos.CardNameStr,
                    cardRarity = (int)info.CardSpellInfos.CardRarity,
                    locked = false,
                    desc = info.CardSpellInfos.GetDescription(),
                    img = info.CardSpellInfos.CardImage,
                    icon = info.CardSpellInfos.CardIcon,
                    cardCategory = (int)info.CardSpellInfos.CardCategory,
                    cardType = info.CardType,
                    owned = false,
                    cost = currencyManager.CurrencyToFlashButton(cardCost[0], pComp.GameObject)
                });
            }

            shopInfos["cards"] = shopCards;

            return shopInfos;
        }

        /// <summary>
        /// The HUD buy button only forwards the card type to the player profile's purchase prompt;
        /// this component adds nothing here.
        /// </summary>
        private void NativeBuyJockerCard(string id)
        {
            PlayerProfileComponent pComp = Scene.GetClientPlayer().GetComponent<PlayerProfileComponent>();
            pComp.BuyJokerCardPrompt(id);
        }

        /// <summary>
        /// Adds a bought joker card to the battle deck
        /// </summary>
        public void AddJokerCard(GameObject player, string id)
        {
            // The deck that supplies the card level depends on the mode: the regular card deck
            // outside duels, the vanguard decks in a duel.
            IDeck deck;
            if (!attackPhase.IsPVPDuel)
                deck = player.GetComponent<CardDeckComponent>();
            else
                deck = player.GetComponent<VanguardComponent>();

            // The defensive flag comes from the card info. A defensive joker is therefore stored
            // under an id offset by 1000, like every defensive card.
            AddLeveledCardToDeck(id, deck.GetCardLevel(id), GetCardInfos(id).DefensiveCard, true);

            // The joker slot is hidden only for the client's own purchase, not when another
            // player's joker is added.
            if (player == Scene.GetClientPlayer())
            {
                RemoveJokerCardFromFlashDeck();
            }
        }

        /// <summary>
        /// Tells the HUD to hide the joker slot. SetupCards and CastCard dispatch ADD_JOCKERCARD to
        /// show it again.
        /// </summary>
        public void RemoveJokerCardFromFlashDeck()
        {
            if (hud != null)
            {
                hud.DispatchEvent("REMOVE_JOCKERCARD");
            }
        }

        /// <summary>
        /// Reads the battle price of a card at its current level from the card's own table. This is
        /// the same lookup that GetValidJokerCards uses to test availability.
        /// </summary>
        public List<CurrencyAmount> GetJockerCardCost(string id)
        {
            int cardLevel = GetCardLevel(id);

            Table table;
            if (Database.Tables.TryGetValue(id, out table))
            {
                int levelIndex = table.GetFieldIndex("Level");
                int cardBattleAvailabilityIndex = table.GetFieldIndex("CardBattleAvailability");
                int cardBattlePriceIndex = table.GetFieldIndex("CardBattlePrice");
                int cardBattleCurrencyIndex = table.GetFieldIndex("CardBattleCurrency");

                // If any of the four columns is missing, or no row matches the level, the code
                // falls through to the fixed Gem price below.
                if (levelIndex != -1 && cardBattleAvailabilityIndex != -1 && cardBattlePriceIndex != -1 && cardBattleCurrencyIndex != -1)
                {
                    var row = table.Rows
                        .Where(c => Convert.ToInt32(c[levelIndex], CultureInfo.InvariantCulture) == cardLevel)
                        .Select(c => new
                            {
                                CardBattleAvailability = Convert.ToBoolean(c[cardBattleAvailabilityIndex], CultureInfo.InvariantCulture),
                                CardBattlePrice = Convert.ToInt32(c[cardBattlePriceIndex], CultureInfo.InvariantCulture),
                                CardBattleCurrency = c[cardBattleCurrencyIndex] as string
                            })
                        .SingleOrDefault();

                    if (row != null)
                    {
                        return new List<CurrencyAmount>()
                        {
                            new CurrencyAmount() { Currency = row.CardBattleCurrency, Amount = row.CardBattlePrice }
                        };
                    }
                }
            }

            // Fallback single-currency price, returned so callers can always index the first
            // entry.
            return new List<CurrencyAmount>()
            {
                new CurrencyAmount() { Currency = "Gem", Amount = 999999 }
            };
        }

        /// <summary>
        /// Opens the deck menu in standard or vanguard mode. The profile is told that the deck was
        /// opened only when the HUD exists.
        /// </summary>
        public void ShowDeckMenu(bool vanguard)
        {
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_DECK_MENU", new { vanguard });

                var pComp = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
                if (pComp != null)
                    pComp.OnCardDeckOpened();
            }
        }

        /// <summary>
        /// Totals reward quantities into the three card pools. Rewards of any other category are
        /// ignored, and GetRealQuantityToReward supplies each amount.
        /// </summary>
        private CardInventory CreateCardInventory(IEnumerable<Reward> rewards)
        {
            CardInventory cardInventory = new CardInventory();

            foreach (Reward rw in rewards)
            {
                switch (rw.Infos.Category)
                {
                    case RewardInfos.RewardCategory.Card:
                        cardInventory.NormalCards += rw.GetRealQuantityToReward(Scene);
                        break;

                    case RewardInfos.RewardCategory.VanguardAtkCard:
                        cardInventory.VanguardAtkCards += rw.GetRealQuantityToReward(Scene);
                        break;

                    case RewardInfos.RewardCategory.VanguardDefCard:
                        cardInventory.VanguardDefCards += rw.GetRealQuantityToReward(Scene);
                        break;

                    default:
                        break;
                }
            }

            return cardInventory;
        }

        /// <summary>
        /// Classifies queued card types by substring. AtkCard and DefCard are tested before Card
        /// because both contain Card; for example, a type containing AtkCard counts only as a
        /// vanguard attack card. Types matching none of the three are not counted.
        /// </summary>
        private CardInventory CreateCardInventory(IEnumerable<string> cardTypes)
        {
            CardInventory cardInventory = new CardInventory();

            foreach (string cardType in cardTypes)
            {
                if (cardType.Contains("AtkCard"))
                {
                    cardInventory.VanguardAtkCards++;
                }
                else if (cardType.Contains("DefCard"))
                {
                    cardInventory.VanguardDefCards++;
                }
                else if (cardType.Contains("Card"))
                {
                    cardInventory.NormalCards++;
                }
            }

            return cardInventory;
        }

        /// <summary>
        /// Shows the storage popup for a reward list and returns whether slots were missing, the
        /// same value ShowExtraStoragePopup returns.
        /// </summary>
        public bool ShowExtraStoragePopupForRewardsList(IEnumerable<Reward> rewards, bool showCollect = true)
        {
            return ShowExtraStoragePopup(CreateCardInventory(rewards), showCollect);
        }

        /// <summary>
        /// Convenience overload that discards the per-pool counts and returns only the total.
        /// </summary>
        private int CalculateNumberOfMissingSlots(CardInventory cardsToAdd)
        {
            int missingSlotsForNormalCards = 0;
            int missingSlotsForVanguardAtkCards = 0;
            int missingSlotsForVanguardDefCards = 0;

            return CalculateNumberOfMissingSlots(cardsToAdd, 
                ref missingSlotsForNormalCards, 
                ref missingSlotsForVanguardAtkCards, 
                ref missingSlotsForVanguardDefCards);
        }

        /// <summary>
        /// Sums the missing slots per pool and reports each pool through the ref arguments. Pools
        /// with nothing to add, or whose owning component is null, leave their ref value untouched
        /// at whatever the caller passed, which every caller sets to 0.
        /// </summary>
        private int CalculateNumberOfMissingSlots(CardInventory cardsToAdd, 
            ref int missingSlotsForNormalCards,
            ref int missingSlotsForVanguardAtkCards,
            ref int missingSlotsForVanguardDefCards)
        {
            int missingSlots = 0;

            if (cardsToAdd.NormalCards > 0 && cardDeck != null)
            {
                missingSlotsForNormalCards = GetNumberOfMissingSlotsForNormalCards(cardsToAdd.NormalCards);
                missingSlots += missingSlotsForNormalCards;
            }

            if (vanguard != null)
            {
                if (cardsToAdd.VanguardAtkCards > 0)
                {
                    missingSlotsForVanguardAtkCards = GetNumberOfMissingSlotsForVanguardAtkCards(cardsToAdd.VanguardAtkCards);
                    missingSlots += missingSlotsForVanguardAtkCards;
                }

                if (cardsToAdd.VanguardDefCards > 0)
                {
                    missingSlotsForVanguardDefCards = GetNumberOfMissingSlotsForVanguardDefCards(cardsToAdd.VanguardDefCards);
                    missingSlots += missingSlotsForVanguardDefCards;
                }
            }

            return missingSlots;
        }

        /// <summary>
        /// Missing slots are the cards beyond collection capacity plus owned storage, with the
        /// total capped at the maximum allowed with temporary storage. For example, a maximum of 60
        /// with temporary storage, 45 in the collection, 5 in the deck and 8 new gives min(60, 58)
        /// = 58; against 50 capacity and 0 storage that is 8 missing. The result never goes below
        /// 0, and it is 0 whenever paid storage is disabled.
        /// </summary>
        private int GetNumberOfMissingSlotsForNormalCards(int numberOfNormalCards)
        {
            if (!cardDeck.EnablePaidTemporaryStorage)
                return 0;

            return GameMath.Max(0, GameMath.Min(cardDeck.MaximumNumberOfCardsWithTemporaryStorage, cardDeck.CardCollection.Count + cardDeck.CardDeck.Count + numberOfNormalCards) - (cardDeck.MaximumCardsInCollection + cardDeck.TemporaryStorage));
        }

        /// <summary>
        /// Same formula as the normal pool, applied to the vanguard attack collection and deck.
        /// </summary>
        private int GetNumberOfMissingSlotsForVanguardAtkCards(int numberOfVanguardAtkCards)
        {
            if (!vanguard.EnablePaidTemporaryStorage)
                return 0;

            return GameMath.Max(0, GameMath.Min(vanguard.MaximumNumberOfCardsWithTemporaryStorage, vanguard.AttackCards.Collection.Count + vanguard.AttackCards.Deck.Count + numberOfVanguardAtkCards) - (vanguard.AttackCards.MaximumCardsInCollection + vanguard.AttackCards.TemporaryStorage));
        }

        /// <summary>
        /// Same formula as the normal pool, applied to the vanguard defense collection and deck.
        /// </summary>
        private int GetNumberOfMissingSlotsForVanguardDefCards(int numberOfVanguardDefCards)
        {
            if (!vanguard.EnablePaidTemporaryStorage)
                return 0;

            return GameMath.Max(0, GameMath.Min(vanguard.MaximumNumberOfCardsWithTemporaryStorage, vanguard.DefenseCards.Collection.Count + vanguard.DefenseCards.Deck.Count + numberOfVanguardDefCards) - (vanguard.DefenseCards.MaximumCardsInCollection + vanguard.DefenseCards.TemporaryStorage));
        }

        /// <summary>
        /// Converts rewards to pool counts and buys storage for exactly the missing slots.
        /// </summary>
        public void AddTemporaryStorage(IEnumerable<Reward> rewards, bool free = false)
        {
            AddTemporaryStorage(CreateCardInventory(rewards), free);
        }

        private void AddTemporaryStorage(CardInventory cardsToAdd, bool free = false)
        {
            // Nothing to add means no storage is bought and no component is touched.
            if (cardsToAdd.NormalCards == 0
                && cardsToAdd.VanguardAtkCards == 0
                && cardsToAdd.VanguardDefCards == 0)
                return;

            int missingSlotsForNormalCards = 0;
            int missingSlotsForVanguardAtkCards = 0;
            int missingSlotsForVanguardDefCards = 0;
            CalculateNumberOfMissingSlots(cardsToAdd, 
                ref missingSlotsForNormalCards, 
                ref missingSlotsForVanguardAtkCards, 
                ref missingSlotsForVanguardDefCards);

            // Each pool gets exactly its computed shortfall, so a pool with no shortfall receives
            // 0 slots. The free flag is forwarded unchanged.
            cardDeck.AddTemporaryStorage(missingSlotsForNormalCards, free);

            vanguard.AddTemporaryStorage(vanguard.AttackCards, missingSlotsForVanguardAtkCards, free);
            vanguard.AddTemporaryStorage(vanguard.DefenseCards, missingSlotsForVanguardDefCards, free);
        }

        public List<CurrencyAmount> GetTemporaryStoragePrice(IEnumerable<Reward> rewards)
        {
            return GetTemporaryStoragePrice(CreateCardInventory(rewards));
        }

        /// <summary>
        /// Prices the missing slots. Normal slots use the card deck's per-slot cost, and both
        /// vanguard pools use the vanguard component's cost. Combine then merges entries of the
        /// same currency.
        /// </summary>
        private List<CurrencyAmount> GetTemporaryStoragePrice(CardInventory cardsToAdd)
        {
            int missingSlotsForNormalCards = 0;
            int missingSlotsForVanguardAtkCards = 0;
            int missingSlotsForVanguardDefCards = 0;
            CalculateNumberOfMissingSlots(cardsToAdd, 
                ref missingSlotsForNormalCards, 
                ref missingSlotsForVanguardAtkCards, 
                ref missingSlotsForVanguardDefCards);

            List<CurrencyAmount> cost = new List<CurrencyAmount>();
            cost.AddRange(cardDeck.CostPerTemporaryStorageSpace.Multiply(missingSlotsForNormalCards));
            cost.AddRange(vanguard.CostPerTemporaryStorageSpace.Multiply(missingSlotsForVanguardAtkCards));
            cost.AddRange(vanguard.CostPerTemporaryStorageSpace.Multiply(missingSlotsForVanguardDefCards));
            cost.Combine();

            return cost;
        }

        /// <summary>
        /// Reports a completed storage purchase to OnBuyTemporaryStorage listeners. Nothing else in
        /// this class calls it.
        /// </summary>
        public void TemporaryStorageBought(int slotsBought, List<CurrencyAmount> cost)
        {
            if (OnBuyTemporaryStorage != null)
            {
                OnBuyTemporaryStorage(this, new BuyTemporaryStorageArgs()
                {
                    NumberOfStorageSpaceBought = slotsBought,
                    Paid = cost,
                });
            }
        }

        /// <summary>
        /// Returns true whenever any slots are missing, even without a HUD to show the popup.
        /// Callers such as TryToAddAccumulatedCardsToCollection treat true as waiting for the popup
        /// answer and false as free to add at once.
        /// </summary>
        private bool ShowExtraStoragePopup(CardInventory cardsToAdd, bool showCollect = true)
        {
            int missingSlotsForNormalCards = 0;
            int missingSlotsForVanguardAtkCards = 0;
            int missingSlotsForVanguardDefCards = 0;
            int missingSlots = CalculateNumberOfMissingSlots(cardsToAdd, 
                ref missingSlotsForNormalCards, 
                ref missingSlotsForVanguardAtkCards, 
                ref missingSlotsForVanguardDefCards);

            // The popup shows only the first currency of the combined cost.
            if (missingSlots > 0)
            {
                if (hud != null)
                {
                    List<CurrencyAmount> cost = new List<CurrencyAmount>();
                    cost.AddRange(cardDeck.CostPerTemporaryStorageSpace.Multiply(missingSlotsForNormalCards));
                    cost.AddRange(vanguard.CostPerTemporaryStorageSpace.Multiply(missingSlotsForVanguardAtkCards));
                    cost.AddRange(vanguard.CostPerTemporaryStorageSpace.Multiply(missingSlotsForVanguardDefCards));
                    cost.Combine();

                    string buyStrLoc = "";
                    // Exactly one missing slot uses the singular message. Any other count uses the
                    // plural message, formatted with that count.
                    if (missingSlots == 1)
                    {
                        buyStrLoc = "menu.NotEnoughCardStorageSpaceConfirm";
                    }
                    else
                    {
                        buyStrLoc = "menu.NotEnoughCardStoragePlural";
                    }

                    CurrencyManagerComponent CurrComp = GetComponent<CurrencyManagerComponent>();
                    hud.DispatchEvent("SHOW_EXTRA_CARD_SPACE_POPUP", new
                                                                        {
                                                                            message = LocalizationManager.FormatString(buyStrLoc, missingSlots),
                                                                            cost = CurrComp.CurrencyToFlashButton(cost[0]),
                                                                            showCollect
                                                                        });
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Vanguard cards, detected from their type name, go to the vanguard component and all
        /// others to the regular deck. The return value is whatever that component's add reports.
        /// </summary>
        private bool AddCardToCollection(string cardType, GameObject source = null, bool showMessage = true)
        {
            CardInfos cardInfo = GetCardInfos(cardType);

            if (cardInfo.VanguardCard)
            {
                return vanguard.AddCardToCollection(cardInfo, source, showMessage);
            }

            return cardDeck.AddCardToCollection(cardType, source, showMessage);
        }

        /// <summary>
        /// Adds a reward card silently. A card that does not fit is queued in cardsToAdd for the
        /// storage popup, and one that fits is recorded in cardsAdded so it counts in the final
        /// total and collect effect.
        /// </summary>
        public bool AddOrAccumulateCards(string cardType, GameObject source = null)
        {
            bool added;

            if (AddCardToCollection(cardType, source, false))
            {
                cardsAdded.Add(cardType);
                added = true;
            }
            else
            {
                cardsToAdd.Add(cardType);
                added = false;
            }

            return added;
        }

        /// <summary>
        /// Both queues must be cleared between reward batches; otherwise the next
        /// TryToAddAccumulatedCardsToCollection re-adds and re-counts the old cards.
        /// </summary>
        public void ResetAccumulatedCards()
        {
            cardsToAdd.Clear();
            cardsAdded.Clear();
        }

        /// <summary>
        /// Finishes a reward batch. With no missing slots it adds the queued cards immediately,
        /// reports the total through result, and returns true. Otherwise it returns false and
        /// leaves a HUD listener waiting for the popup answer, which later calls result or wait.
        /// </summary>
        public bool TryToAddAccumulatedCardsToCollection(GameObject source = null, Action<int> result = null, Action wait = null)
        {
            if (hud != null)
            {
                PlayerProfileComponent playerProfile = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
                CurrencyManagerComponent currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
                // Missing slots and price are computed before the listener is registered, so the
                // answer is judged against the queue as it was when the popup opened.
                int numberOfMissingSlots = CalculateNumberOfMissingSlots(CreateCardInventory(cardsToAdd));
                List<CurrencyAmount> cost = GetTemporaryStoragePrice(CreateCardInventory(cardsToAdd));

                // The listener is registered before ShowExtraStoragePopup runs, so a popup answer
                // cannot arrive unheard. When no popup is needed, the listener is removed again
                // further below.
                popupListener = hud.AddEventListener("EXTRA_CARD_SPACE_POPUP_RESULT", new Action<Dictionary<string, object>>(answer =>
                    {
                        int storagePurchased = Convert.ToInt32(answer["result"], CultureInfo.InvariantCulture);
                        List<CurrencyAmount> missing;

                        // A paid answer the player cannot afford is turned into the not-enough
                        // case, and the missing gems are reported to the profile.
                        if (storagePurchased == 0 && !currencyManager.HasCurrency(cost, out missing))
                        {
                            storagePurchased = 3;

                            CurrencyAmount gem = missing.FirstOrDefault(x => x.Currency == "Gem");
                            if (gem != null && playerProfile != null)
                                playerProfile.DispatchEventNoGems(gem.Amount);
                        }

                        switch (storagePurchased) // 0 = OK, 1 = No, 2 = video, 3 = not enough
                        {
                            case 0:
                            case 1:
                                // Declining with answer 1 adds no queued card. It still reports
                                // the cards already added in cardsAdded.
                                bool isPaid = storagePurchased == 0;

                                if (isPaid)
                                {
                                    if (source != null)
                                    {
                                        AddAccumulatedCardsToCollectionWithSource(source, isPaid);
                                    }
                                    else
                                    {
                                        // Without a source, the RPC variant issues its own command
                                        // and then runs the sourceless body.
                                        AddAccumulatedCardsToCollectionWithoutSource(isPaid);
                                    }

                                    if (source != null)
                                        CheckSpawnCollectVfx(cardsAdded.Concat(cardsToAdd));
                                }

                                if (result != null)
                                {
                                    // On a paid answer the reported amount is the number of bought
                                    // slots plus the cards added earlier; for example, 2 missing
                                    // slots and 3 earlier cards report 5.
                                    int amount = (isPaid ? numberOfMissingSlots : 0) + cardsAdded.Count;

                                    result(amount);
                                }
                                break;

                            default: // 2 & 3
                                if (wait != null)
                                {
                                    wait();
                                }
                                break;
                        }

                        // The listener removes itself after a single answer, so each popup is
                        // handled once.
                        hud.RemoveEventListener(popupListener);
                        popupListener = null;
                    }));
            }

            // This is the no-popup path. Each queued card is tried once with messages enabled, and
            // only the successful adds are counted.
            if (!ShowExtraStoragePopup(CreateCardInventory(cardsToAdd), false))
            {
                int amount = 0;

                foreach (string cardType in cardsToAdd)
                {
                    if (AddCardToCollection(cardType, source))
                        amount++;
                }

                // The collect effect covers both the earlier and the queued cards, but only when a
                // source object is given.
                if (source != null)
                    CheckSpawnCollectVfx(cardsAdded.Concat(cardsToAdd));

                if (result != null)
                {
                    amount += cardsAdded.Count;

                    result(amount);
                }

                if (hud != null)
                {
                    hud.RemoveEventListener(popupListener);
                    popupListener = null;
                }

                return true;
            }

            return false;
        }

        [RPC]
        public bool AddAccumulatedCardsToCollectionWithSource(GameObject source, bool useTemporaryStorage)
        {
            CardInventory cardsToAddInv = CreateCardInventory(cardsToAdd);
            int missingSlots = CalculateNumberOfMissingSlots(cardsToAddInv);
            List<CurrencyAmount> cost = GetTemporaryStoragePrice(cardsToAddInv);

            CurrencyManagerComponent currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
            // Affordability is checked against the combined storage price before any command is
            // sent.
            if (useTemporaryStorage && !currencyManager.HasCurrency(cost))
            {
                return false;
            }

            // With a null source no command is sent here.
            // AddAccumulatedCardsToCollectionWithoutSource relies on this after issuing its own
            // command.
            if (source != null)
            {
                if (!this.Command("AddAccumulatedCardsToCollectionWithSource", source, useTemporaryStorage))
                {
                    return false;
                }
            }

            if (useTemporaryStorage)
            {
                // Storage is added first so the following collection adds find room for the queued
                // cards.
                AddTemporaryStorage(cardsToAddInv);
            }

            foreach (string cardType in cardsToAdd)
            {
                AddCardToCollection(cardType, source);
            }

            return true;
        }

        [RPC]
        public bool AddAccumulatedCardsToCollectionWithoutSource(bool useTemporaryStorage)
        {
            if (!this.Command("AddAccumulatedCardsToCollectionWithoutSource", useTemporaryStorage))
            {
                return false;
            }

            AddAccumulatedCardsToCollectionWithSource(null, useTemporaryStorage);

            return true;
        }

        /// <summary>
        /// Returns the text between the first and second underscore. For example, Card_Fire gives
        /// Fire and A_B_C gives B; a name with no underscore gives an empty string.
        /// </summary>
        public string ExtractCardName(string cardNameWithPrefix)
        {
            string[] tokenized = cardNameWithPrefix.Split('_');

            string prefix = tokenized[0];
            string cardType = tokenized.Length > 1 ? tokenized[1] : "";

            return cardType;
        }

        /// <summary>
        /// Tells the HUD that the deck was saved. Only this notification is sent; nothing is saved
        /// here.
        /// </summary>
        public void SendDeckSavedEvent()
        {
            if (hud != null)
            {
                hud.DispatchEvent("DECK_SAVED");
            }
        }

        /// <summary>
        /// Handles the HUD's CANCEL_DECK_MENU event. A missing isVanguard key means the standard
        /// deck. Listeners then get Exited true with a single UNUSED tracker.
        /// </summary>
        private void CancelDeckChanges(Dictionary<string, object> data)
        {
            bool isVanguard = data.ContainsKey("isVanguard") && Convert.ToBoolean(data["isVanguard"], CultureInfo.InvariantCulture);
            if (isVanguard)
            {
                vanguard.CancelDeckChanges(data);
            }
            else
            {
                cardDeck.CancelDeckChanges(data);
            }

            if (OnCardDeckManaged != null)
            {
                OnCardDeckManaged(this, new CardDeckManagedArgs()
                {
                    Exited = true,
                    TrackingResults = new List<Tuple<string, string>>()
                    {
                        new Tuple<string, string>("UNUSED", ""),
                    },
                });
            }
        }

        /// <summary>
        /// Level lookup by type name. The card info for the type must exist.
        /// </summary>
        private int GetCardLevel(string cardType)
        {
            return GetCardLevel(GetCardInfos(cardType));
        }

        /// <summary>
        /// Finds the level from the card's owner. In a duel, defensive vanguard cards use the
        /// opponent's vanguard from Scene.GetPlayer(true), and attack cards use the local vanguard.
        /// Outside duels, vanguard cards use the local vanguard and others the card deck.
        /// </summary>
        private int GetCardLevel(CardInfos infos)
        {
            if (attackPhase.IsPVPDuel && infos.VanguardCard)
            {
                if (infos.DefensiveCard)
                {
                    var def = Scene.GetPlayer(true) != null ? Scene.GetPlayer(true).GetComponent<VanguardComponent>() : null;
                    if (def != null)
                    {
                        return def.GetCardLevel(infos.CardType);
                    }
                }
                else
                {
                    return vanguard.GetCardLevel(infos.CardType);
                }
            }
            else
            {
                if (infos.VanguardCard)
                {
                    return vanguard.GetCardLevel(infos.CardType);
                }
                return cardDeck.GetCardLevel(infos.CardType);
            }

            // Reached only for a duel defensive card with no opposing vanguard, or a duel card
            // that is not a vanguard card; both fall back to level 1.
            return 1;
        }

        // info menu
        public void ShowCardInfos(string cardType)
        {
            var hudComp = GetComponent<HUDComponent>();
            if (hudComp == null)
                return;

            hudComp.OverrideNativeFunction("NativeGetInfoMenuData", new Func<object>(() => NativeGetInfoMenuData(cardType)), true, false);
            hudComp.DispatchEvent("SHOW_INFO_MENU");
        }

        /// <summary>
        /// Builds the info-menu payload from the card's shared example instance. If a blacksmith
        /// asset exists for the card, the example is first set to that asset's level.
        /// </summary>
        private object NativeGetInfoMenuData(string cardType)
        {
            ParameterHandlerComponent pHndlr = GetComponent<ParameterHandlerComponent>();

            // card lookup
            CardInfos info = GetCardInfos(cardType);
            if (info == null)
                return null;

            CardUpgradeComponent upgrade = info.CardUpgrade;
            SpellComponent spell = info.CardSpellInfos;

            // level the card with blacksmith level
            var blacksmith = Scene.EnumerateActiveComponents<VanguardBlacksmithComponent>().FirstOrDefault();
            var cardAsset = blacksmith != null ? blacksmith.GetCardAsset(info) : null;
            // Without a blacksmith asset the upgrade keeps whatever level it last had. CardInfos
            // objects are shared, so this is the level of the last update.
            if (cardAsset != null)
                upgrade.Level = cardAsset.Asset.GetComponent<UpgradeComponent>().Level;

            upgrade.ApplyCurrentLevel();
            var upg = upgrade.GetInfoParameters(pHndlr, true);

            return new Dictionary<string, object> {
                {"id", cardType},
                {"name", spell.CardNameStr},
                {"img", spell.CardImage},
                {"desc", spell.GetDescription()},
                {"canUpgrade", false},
                {"upgrades", upg}
            };
        }

        /// <summary>
        /// card upgrade menu handling
        /// </summary>
        /// <param name="cardType"></param>
        public void ShowCardUpgrade(string cardType)
        {
            var hudComp = GetComponent<HUDComponent>();
            if (hudComp == null)
                return;

            // card lookup
            CardInfos info = GetCardInfos(cardType);
            if (info == null)
                return;

            hudComp.OverrideNativeFunction("NativeUpgradeBuilding", new Func<int, bool>(NativeUpgradeCardWithBlacksmith), true, false);
            hudComp.OverrideNativeFunction("NativeInstantUpgrade", new Action<int>(NativeInstantUpgradeCardWithBlacksmith), true, false);
            hudComp.OverrideNativeFunction("NativeGetBuildingUpgradeInfo", new Func<object>(() => NativeGetBuildingUpgradeInfo(cardType)), true, false);

            hudComp.DispatchEvent("SHOW_BUILDING_MENU");
        }

        /// <summary>
        /// Builds the upgrade menu payload: per-currency costs marked when the player is short, a
        /// gem instant price, an upgrade flag with lock text, and the duration. It returns null
        /// when the card is unknown or no active blacksmith exists.
        /// </summary>
        private object NativeGetBuildingUpgradeInfo(string cardType)
        {
            var player = Scene.GetPlayer(false);
            CurrencyManagerComponent CurrComp = GetComponent<CurrencyManagerComponent>();
            ParameterHandlerComponent pHndlr = GetComponent<ParameterHandlerComponent>();

            // card lookup
            CardInfos info = GetCardInfos(cardType);
            if (info == null)
                return null;

            CardUpgradeComponent upgrade = info.CardUpgrade;
            SpellComponent spell = info.CardSpellInfos;

            // level the card with blacksmith level
            var blacksmith = Scene.EnumerateActiveComponents<VanguardBlacksmithComponent>().FirstOrDefault();
            if (blacksmith == null)
                return null;

            var cardAsset = blacksmith.GetCardAsset(info);
            bool upgrading = false;
            if (cardAsset != null)
            {
                // The shared example instance is set to the blacksmith asset's level, or to 1 when
                // the card has no asset. It stays at that level until the next
                // UpdateInfosForLevel.
                upgrade.Level = cardAsset.Asset.GetComponent<UpgradeComponent>().Level;
                upgrading = cardAsset.Asset.GetComponent<UpgradeComponent>().Upgrading;
            }
            else
                upgrade.Level = 1;

            upgrade.ApplyCurrentLevel();
            var upg = upgrade.GetUpgradeParameters(pHndlr);

            List<object> cost = new List<object>();
            List<CurrencyAmount> missingCurrency = null;
            // Fills missingCurrency with the currencies the player lacks. Each cost entry below is
            // flagged is_lower when its currency appears there.
            CurrComp.HasCurrency(upgrade.NextCost, out missingCurrency);

            // total cost of upgrade
            int totalCost = 0;

            foreach (CurrencyAmount currency in upgrade.NextCost)
            {
                // Zero-amount currencies are left out of the displayed cost list.
                if (currency.Amount > 0)
                {
                    cost.Add(new {
                        currency = currency.Currency,
                        cost = currency.Amount,

                        // this currency is not enough
                        is_lower = missingCurrency.FirstOrDefault(x=>x.Currency == currency.Currency) != null
                    });
                }

                ++totalCost;
            }

            //**************************************************
            //*** determine if the player can press instant ***
            //**************************************************

            object instantCost = null;
            bool instantMatch = false;
            bool instantBuildBooster = false;
            var gemConverter = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<GemConverterComponent>();
            // The instant price appears only when a player exists and the converter accepts the
            // next cost. The price in gems also reports whether a build booster applied.
            if (player != null && gemConverter.CanBeConverted(upgrade.NextCost))
            {
                var playerProfile = player.GetComponent<PlayerProfileComponent>();

                if (playerProfile != null && gemConverter != null)
                {
                    // instant cost in gems
                    int instantCostInGems = gemConverter.ConvertInstantBuildCostToGem(upgrade.NextCost, upgrade.NextUpgradeTime, upgrade.BoosterCategory, out instantBuildBooster);

                    // has gems
                    instantMatch = playerProfile.Gems >= instantCostInGems;

                    instantCost = new
                    {
                        currency = "gem",
                        cost = instantCostInGems,

                        // not enough gems
                        is_lower = !instantMatch,
                    };
                }
            }

            // can we actually upgrade
            bool canUpgrade = upgrade.CanUpgrade(UpgradeConditions.MaxLevelReached| UpgradeConditions.OwnedCard,  out var unlockConditions, false, Scene);
            // An upgrade already in progress blocks a new one and adds UpgradeInProgress to the
            // conditions used for the lock text.
            canUpgrade &= !upgrading;

            if (upgrading)
                unlockConditions |= UpgradeConditions.UpgradeInProgress;

            // lock text
            string lockText = blacksmith.GetUnlockConditionsString(unlockConditions, cardAsset != null ? cardAsset.Asset.GetComponent<AssetUpgradeComponent>() : null);
            string timeText = "";

            // A zero or negative upgrade time is shown with the instant-time string rather than a
            // formatted duration.
            if(upgrade.NextUpgradeTime <= ConstantTime.Zero)
            {
                timeText = LocalizationManager.ResolveStringId("menu.InstantUpgradeTime");
            }
            else
            {
                timeText = DateTimeUtil.FormatTime(upgrade.NextUpgradeTime);
            }

            return new Dictionary<string, object> {
                {"id", blacksmith.Assets.IndexOf(cardAsset)},
                {"name", info.CardSpellInfos.CardNameStr},
                {"img", info.CardSpellInfos.CardImage},
                {"desc", info.CardSpellInfos.GetDescription()},
                {"canUpgrade", canUpgrade},
                {"lockText", lockText},
                {"upgrades", upg},
                {"upgradeDuration", timeText},
                {"cost", cost},
                {"instantCost", instantCost},
                {"instantBuildCostBooster", instantBuildBooster}
            };
        }

        /// <summary>
        /// Drops both upgrade callbacks before delegating, so a second press in the same menu
        /// reaches no handler. The blacksmith's result is returned to the HUD.
        /// </summary>
        public bool NativeUpgradeCardWithBlacksmith(int id)
        {
            hud.RemoveNativeFunctionOverride("NativeInstantUpgrade");
            hud.RemoveNativeFunctionOverride("NativeUpgradeBuilding");

            var blacksmith = Scene.EnumerateActiveComponents<VanguardBlacksmithComponent>().FirstOrDefault();
            return blacksmith.NativeUpgradeTroop(false, id);
        }

        /// <summary>
        /// Same as NativeUpgradeCardWithBlacksmith, except that it discards the blacksmith's
        /// result.
        /// </summary>
        public void NativeInstantUpgradeCardWithBlacksmith(int id)
        {
            hud.RemoveNativeFunctionOverride("NativeInstantUpgrade");
            hud.RemoveNativeFunctionOverride("NativeUpgradeBuilding");

            var blacksmith = Scene.EnumerateActiveComponents<VanguardBlacksmithComponent>().FirstOrDefault();
            blacksmith.NativeUpgradeTroop(false, id);
        }

        // get current card deck native method
        private object NativeGetCardDeckInfo(bool isVanguard)
        {
            // A vanguard deck is served only during a VanguardBuild mission. A vanguard request at
            // any other time returns null.
            PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();

            bool isVanguardDeck = isVanguard && phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild;
            bool isStandardDeck = !isVanguard;

            if (isVanguardDeck)
            {
                return vanguard.NativeGetCardDeckInfo();
            }
            else if (isStandardDeck)
            {
                return cardDeck.NativeGetCardDeckInfo();
            }

            return null;
        }

        // deck info btn press native method
        private bool NativeSetDeckChanges(string[] _collection, string[] _deck, string[] _burned, string[] _fusioned, string[] _fusionResult, bool isVanguard)
        {
            IDeck comp = null;
            PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();

            bool isVanguardDeck = isVanguard && phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild;
            bool isStandardDeck = !isVanguard;

            if (isVanguardDeck)
            {
                comp = vanguard;
            }
            else if (isStandardDeck)
            {
                comp = cardDeck;
            }

            if (comp != null)
            {
                var player = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
                if (player != null)
                {
                    player.OnCardDeckClosed();
                }

                comp.RearrangeDeck(_collection, _deck, _burned, _fusioned, _fusionResult);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the edited lists with the current deck and collection, and reports per-card
        /// tracking tuples: EQUIPPED, REMOVED, BURNED, FUSIONED, or a single UNUSED when nothing
        /// changed. It must run before the edits are applied, because it reads the component's
        /// current lists as the old state.
        /// </summary>
        public void ProcessTrackInfo(string[] _collection, string[] _deck, string[] _burned, string[] _fusioned, string[] _fusionResult)
        {
            IDeck comp = null;
            PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();

            // Both vanguard builds and PvP duels use the vanguard component. Every other mission
            // uses the regular card deck.
            bool isVanguard = phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild 
                || phase.CurrentMissionType == PhaseComponent.MissionType.PVPDuel;

            if (isVanguard)
            {
                comp = vanguard;
            }
            else
            {
                comp = cardDeck;
            }

            if (comp != null)
            {
                var trackers = new List<Tuple<string, string>>();

                var allDeck = _collection.Concat(_deck).ToList();

                // Each list is reduced to counts per card type so old and new states can be
                // compared by count.
                var newFrequency = allDeck.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
                var equivalentFrequency = comp.FullCardCollection.Select(x => x.CardType).Concat(comp.FullCardDeck.Select(x => x.CardType)).ToList();
                var oldFrequency = equivalentFrequency.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
                var changeBurned = _burned.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
                var changeFusioned = _fusioned.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
                var changeFusionResult = _fusionResult.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());


                var oldDeck = comp.FullCardDeck.Select(x => x.CardType).GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
                var newDeck = _deck.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());

                var oldCollection = comp.FullCardCollection.Select(x => x.CardType).GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
                var newCollection = _collection.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());

                var removedInDeck = new Dictionary<string, int>();
                var gainedInDeck = new Dictionary<string, int>();

                // Candidate types are all currently owned types plus fusion results. A type first
                // seen in the new lists but not owned and not a fusion result is not examined.
                var allCardTypes = equivalentFrequency.Concat(_fusionResult.ToList());
                var allCandidates = allCardTypes.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());

                foreach (var key in allCandidates.Keys)
                {
                    var oldDeckCount = oldDeck.ContainsKey(key) ? oldDeck[key] : 0;
                    var newDeckCount = newDeck.ContainsKey(key) ? newDeck[key] : 0;
                    var oldCollectionCount = oldCollection.ContainsKey(key) ? oldCollection[key] : 0;
                    var newCollectionCount = newCollection.ContainsKey(key) ? newCollection[key] : 0;
                    var burnedCount = changeBurned.ContainsKey(key) ? changeBurned[key] : 0;
                    var fusionedCount = changeFusioned.ContainsKey(key) ? changeFusioned[key] : 0;
                    var fusionResultCount = changeFusionResult.ContainsKey(key) ? changeFusionResult[key] : 0;

                    // Burned and fused copies are taken off the old counts first, from the deck
                    // while the deck shrank, otherwise from the collection. They then do not look
                    // like removals. For example, with 2 old and 1 new in the deck and 1 burned,
                    // the old deck count drops to 1 and no REMOVED tuple is produced.
                    while (burnedCount > 0)
                    {
                        burnedCount--;
                        if (oldDeckCount > newDeckCount)
                            oldDeckCount--;
                        else if (oldCollectionCount > newCollectionCount)
                            oldCollectionCount--;
                    }

                    while (fusionedCount > 0)
                    {
                        fusionedCount--;
                        if (oldDeckCount > newDeckCount)
                            oldDeckCount--;
                        else if (oldCollectionCount > newCollectionCount)
                            oldCollectionCount--;
                    }
                    
                    // What remains of the deck difference becomes gained or removed counts.
                    // Collection-only changes produce no tuple.
                    if (newDeckCount > oldDeckCount)
                    {
                        gainedInDeck[key] = newDeckCount - oldDeckCount;
                    }
                    else if (oldDeckCount > newDeckCount)
                    {
                        removedInDeck[key] = oldDeckCount - newDeckCount;
                    }
                }

                // One tuple per copy, so equipping two copies of a type yields two EQUIPPED
                // entries.
                foreach (var kv in gainedInDeck)
                {
                    for (int i = 0; i < kv.Value; i++)
                        trackers.Add(new Tuple<string, string>("EQUIPPED", kv.Key));
                }

                foreach (var kv in removedInDeck)
                {
                    for(int i = 0; i < kv.Value; i++)
                        trackers.Add(new Tuple<string, string>("REMOVED", kv.Key));
                }

                // Burn and fusion tuples are reported from the raw edited lists, independent of
                // the deck diff.
                foreach (var kv in changeBurned.Where(x=>x.Value > 0))
                {
                    for (int i = 0; i < kv.Value; i++)
                        trackers.Add(new Tuple<string, string>("BURNED", kv.Key));
                }

                foreach (var kv in changeFusionResult.Where(x => x.Value > 0))
                {
                    for (int i = 0; i < kv.Value; i++)
                        trackers.Add(new Tuple<string, string>("FUSIONED", kv.Key));
                }

                if (trackers.Count == 0)
                    trackers.Add(new Tuple<string, string>("UNUSED", ""));

                if (OnCardDeckManaged != null)
                {
                    OnCardDeckManaged(this, new CardDeckManagedArgs()
                    {
                        Exited = false,
                        TrackingResults = trackers,
                    });

                }
            }
        }

        /// <summary>
        /// remove a card from current deck
        /// </summary>
        /// <param name="cardRef"></param>
        /// <param name="isFirstUse"></param>
        public void RemoveCardFromDeck(CardDeckComponent.Card cardRef, bool isFirstUse)
        {
            if (cardDeck != null && !attackPhase.IsFriendMission && !attackPhase.IsPVPDuel)
            {
                cardDeck.RemoveCardFromDeck(cardRef, isFirstUse);
            }
        }

        /// <summary>
        /// Rebuilds all four info lists from the templates, skipping null entries. OnStart always
        /// forces a rebuild; later calls without force do nothing once the lists exist.
        /// </summary>
        public void InitializeCardInfos(bool force = false)
        {
            if (initialized && !force)
                return;

            // Standard
            StandardCardInfos = new List<CardInfos>();

            if (CardsTemplate != null)
            {
                foreach (Template template in CardsTemplate)
                {
                    Template cardTemplate = template;

                    if (cardTemplate != null)
                    {
                        // Each CardInfos creates its own example instance of the template, which
                        // it uses for validity checks, snapping and previews.
                        CardInfos addInfo = new CardInfos(cardTemplate, Scene);
                        StandardCardInfos.Add(addInfo);
                    }
                }
            }

            // Vanguard
            VanguardCardInfos = new List<CardInfos>();

            if (VanguardTemplate != null)
            {
                foreach (Template template in VanguardTemplate)
                {
                    Template cardTemplate = template;

                    if (cardTemplate != null)
                    {
                        CardInfos addInfo = new CardInfos(cardTemplate, Scene);
                        VanguardCardInfos.Add(addInfo);
                    }
                }
            }

            // Friend Card
            FriendCardInfos = new List<CardInfos>();

            if (FriendCardsTemplate != null)
            {
                foreach (Template template in FriendCardsTemplate)
                {
                    Template cardTemplate = template;

                    if (cardTemplate != null)
                    {
                        CardInfos addInfo = new CardInfos(cardTemplate, Scene);
                        FriendCardInfos.Add(addInfo);
                    }
                }
            }

            // Out of deck Card
            outOfDeckCardInfos = new List<CardInfos>();

            if (OutOfDeckCardsTemplate != null)
            {
                foreach (Template template in OutOfDeckCardsTemplate)
                {
                    Template cardTemplate = template;

                    if (cardTemplate != null)
                    {
                        CardInfos addInfo = new CardInfos(cardTemplate, Scene);
                        outOfDeckCardInfos.Add(addInfo);
                    }
                }
            }

            initialized = true;
        }

        /// <summary>
        /// Called after OnStart all components
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
            {
                var gamePlay = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<AttackPhaseComponent>();

                if (gamePlay != null)
                {
                    if (gamePlay.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.Scout &&
                        gamePlay.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.Visit)
                    {
                        SetupCards();
                    }
                }
            }
        }

        /// <summary>
        /// Drains the flying-card queue filled by SpawnFlyingCard. Headless scenes never drain it.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            // headless mode handle here
            if (Scene.Headless)
                return;

            if (cardTimer.Count > 0 && hud != null)
            {
                // One collect sound plays per batch. A single legendary card in the batch selects
                // the ultimate sound.
                bool hasLegendaryCard = cardTypes.Any(x => GetCardInfos(x).CardSpellInfos.CardRarity == CardRarity.Legendary);
                if (hasLegendaryCard && !string.IsNullOrEmpty(UltimateCardCollectSound))
                    VoxManager.PlaySound(UltimateCardCollectSound);
                else if (!hasLegendaryCard && !string.IsNullOrEmpty(RegularCardCollectSound))
                    VoxManager.PlaySound(RegularCardCollectSound);

                for (int i = 0; i < cardTimer.Count; i++)
                {
                    var info = GetCardInfos(cardTypes[i]);
                    Template feedbackTemplate = null;

                    // The particle template depends on three things: vanguard or not, defensive or
                    // attack, and legendary or regular. The templates come from the build phase,
                    // and a null template spawns nothing for that card.
                    if (info.VanguardCard)
                    {
                        if (info.DefensiveCard)
                        {
                            feedbackTemplate = info.CardSpellInfos.CardRarity == CardRarity.Legendary ?
                                buildPhase.UltimateVanguardCardDefPointFeedbackTemplate : buildPhase.RegularVanguardCardDefPointFeedbackTemplate;
                        }
                        else
                        {
                            feedbackTemplate = info.CardSpellInfos.CardRarity == CardRarity.Legendary ?
                                buildPhase.UltimateVanguardCardAtkPointFeedbackTemplate : buildPhase.RegularVanguardCardAtkPointFeedbackTemplate;
                        }
                    }
                    else
                    {
                        feedbackTemplate = info.CardSpellInfos.CardRarity == CardRarity.Legendary ?
                            buildPhase.UltimateCardPointFeedbackTemplate : buildPhase.RegularCardPointFeedbackTemplate;
                    }

                    if (feedbackTemplate != null)
                    {
                        hud.SpawnParticles(new HUDComponent.SpawnInfo()
                        {
                            ParticleTemplate = feedbackTemplate,
                            Amount = 1,
                            Position = cardPosition[i],
                            SpawnInterval = cardTimer[i],
                        });
                    }
                }

                // All three parallel lists are cleared together to keep their indexes aligned.
                cardTimer.Clear();
                cardPosition.Clear();
                cardTypes.Clear();
            }
        }

        /// <summary>
        /// Called when component stopped
        /// </summary>
        public override void OnStop()
        {
            attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;

            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeCardMove");
                hud.RemoveNativeFunctionOverride("NativeCardDropped");
                hud.RemoveNativeFunctionOverride("NativeCancelCardUse");
                hud.RemoveNativeFunctionOverride("NativeGetBattleCards");
                hud.RemoveNativeFunctionOverride("NativeGetCardInfo");
                hud.RemoveNativeFunctionOverride("NativeGetCardShopInfos");
                hud.RemoveNativeFunctionOverride("NativeBuyJockerCard");
                hud.RemoveNativeFunctionOverride("NativeGetCardDeckInfo");
                hud.RemoveNativeFunctionOverride("NativeSetDeckChanges");

                hud.RemoveEventListener(new Action<Dictionary<string, object>>(CancelDeckChanges));
            }

            if (DefensiveCardIdleVFX != null)
            {
                foreach (var go in DefensiveCardIdleVFX)
                {
                    go.Destroy();
                }

                DefensiveCardIdleVFX.Clear();
            }

            var keys = cards.Keys.ToList();
            RemoveAllCards();
            cards.Clear();

            base.OnStop();
        }

        /// <summary>
        /// Called when a battle phase changes
        /// </summary>
        public void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase phase)
        {
            if (phase == AttackPhaseComponent.BattlePhase.Results
                || phase == AttackPhaseComponent.BattlePhase.DuelResults
                || phase == AttackPhaseComponent.BattlePhase.Retreat
                || phase == AttackPhaseComponent.BattlePhase.Surrender)
            {
                attackOver = true;

                // CancelCard only removes previews and does not remove entries, so enumerating the
                // dictionary here is allowed.
                foreach (KeyValuePair<int, Card> kv in cards)
                {
                    CancelCard(kv.Key);
                }
            }
            else if (phase == AttackPhaseComponent.BattlePhase.BattleIntro)
            {
                SetupCards();
            }
        }

        /// <summary>
        /// Clears the hand and deals a new one from baseId 0. Default cards win over everything;
        /// duels deal the local attack deck plus the opponent's defense deck; other attacks deal
        /// the regular deck.
        /// </summary>
        public void SetupCards()
        {
            var keys = cards.Keys.ToList();
            RemoveAllCards();

            baseId = 0;

            // default cards setup
            if (defaultCards != null && defaultCards.OverridesCardDeck)
            {
                foreach (string card in defaultCards.Cards)
                {
                    AddCard(card, defaultCards.CardsLevel);
                }
            }
            else if (attackPhase.IsPVPDuel)
            {
                var player = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<VanguardComponent>() : null;
                var enemy = Scene.GetPlayer(true) != null ? Scene.GetPlayer(true).GetComponent<VanguardComponent>() : null;

                if (player != null)
                {
                    foreach (CardDeckComponent.Card card in player.AttackCards.Deck)
                    {
                        // Duel attack cards keep a reference to their deck entry, so Card.Cast can
                        // remove the used card from that deck.
                        AddCard(card.CardType, player.GetCardLevel(card.CardType), true, true, card);
                    }
                }

                if (enemy != null)
                {
                    foreach (CardDeckComponent.Card card in enemy.DefenseCards.Deck)
                    {
                        // The opponent's defensive cards are added with the defensive flag, so
                        // their ids start at 1000 and AddCard shows them only on the defending
                        // client.
                        AddCard(card.CardType, enemy.GetCardLevel(card.CardType), true, true, null, true);
                    }
                }
            }
            else if (cardDeck != null) // regular attacks
            {
                // attack cards
                foreach (CardDeckComponent.Card card in cardDeck.CardDeck)
                {
                    // Regular deck cards all use the deck's single level, obtained from
                    // GetCardLevel without a card type.
                    AddCard(card.CardType, cardDeck.GetCardLevel(), true, true, card);
                }

                // defense cards
                if (attackPhase.IsPVPDuel)
                {
                    foreach (string card in defaultCards.DefensiveCards)
                    {
                        AddCard(card, defaultCards.DefensiveCardsLevel, true, true, null, true);
                    }
                }
            }

            // UsedCards is built only on the first deal. Later deals and cards added afterwards,
            // such as jokers, get no entries.
            if (UsedCards == null)
            {
                UsedCards = new List<UsedCard>();

                foreach (var key in cards.Keys)
                {
                    UsedCards.Add(new UsedCard
                    {
                        CardId = key,
                        CardType = cards[key].CardInfos.CardType,
                        CardUsed = false
                    });
                }
            }

            // The joker slot is shown after every deal when the client's profile and the deck
            // setup allow it.
            if (hud != null && CanShowJokerCard())
            {
                hud.DispatchEvent("ADD_JOCKERCARD");
            }
        }

        /// <summary>
        /// make all cards on the battle card unusable
        /// </summary>
        [Scriptable]
        public void LockAllCards()
        {
            cards.Keys.ForEach(x => LockCardUsage(x, true));
        }

        /// <summary>
        /// make all the cards in the battle deck usable again
        /// </summary>
        [Scriptable]
        public void UnlockAllCards()
        {
            cards.Keys.ForEach(x => LockCardUsage(x, false));
        }

        /// <summary>
        /// Marks a card as unavailable, making further usage impossible
        /// </summary>
        [Scriptable]
        public void LockCardUsage(int index, bool locked)
        {
            Card card;
            if (cards.TryGetValue(index, out card))
            {
                card.Locked = locked;
            }
        }

        /// <summary>
        /// Adds a card level 1 to the use decks
        /// </summary>
        [Scriptable]
        public void AddCardToDeck(string cardType)
        {
            AddCard(cardType, 1, true, false);
        }

        /// <summary>
        /// Adds a card to the use deck
        /// </summary>
        [Scriptable]
        public void AddLeveledCardToDeck(string cardType, int cardLevel, bool defensiveCard = false, bool isJoker = false)
        {
            AddCard(cardType, cardLevel, true, false, null, defensiveCard, isJoker);
        }

        /// <summary>
        /// Spawns a card without refreshing the UI
        /// </summary>
        [Scriptable]
        public void SpawnCard(string cardType, Vector3 pos, MethodBlock.EventOut spellOccured = null)
        {
            int cardId = AddCard(cardType, 1, false, false);
            if (cardId != -1)
            {
                CastCardLocation(cardId, pos);

                // SpellOccured is assigned after the cast, so the handler of that first spawned
                // spell reads it only when Occured fires later.
                cards[cardId].SpellOccured = spellOccured;
            }
        }

        [Scriptable]
        public void SpawnLeveledCard(string cardType, int cardLevel, Vector3 pos, MethodBlock.EventOut spellOccured = null)
        {
            int cardId = AddCard(cardType, cardLevel, false, false);
            if (cardId != -1)
            {
                CastCardLocation(cardId, pos);

                cards[cardId].SpellOccured = spellOccured;
            }
        }

        /// <summary>
        /// Looks up a card type in the standard, vanguard, friend and out-of-deck lists, in that
        /// order, and returns the first match. It returns null when no list has the type.
        /// </summary>
        public CardInfos GetCardInfos(string cardType)
        {
            CardInfos info = StandardCardInfos.FirstOrDefault(x => x.CardType == cardType);
            if (info == null)
            {
                info = VanguardCardInfos.FirstOrDefault(x => x.CardType == cardType);
                if (info == null)
                {
                    info = FriendCardInfos.FirstOrDefault(x => x.CardType == cardType);
                    if (info == null)
                    {
                        info = outOfDeckCardInfos.FirstOrDefault(x => x.CardType == cardType);
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Stores a new card in the hand and returns its id, or -1 for an unknown type. Level stats
        /// are applied to the shared card info first, so the HUD and pre-pooling see that level.
        /// </summary>
        public int AddCard(string cardType, int cardLevel, bool warnHud = true, bool initial = true, CardDeckComponent.Card cardRef = null, bool defensiveCard = false, bool isJoker = false)
        {
            CardInfos info = GetCardInfos(cardType);

            if (info != null)
            {
                info.UpdateInfosForLevel(Scene, cardLevel);

                var card = new Card(this, cardType, cardLevel, cardRef, isJoker);

                // Defensive cards are offset by 1000 while the counter stays shared. For example,
                // with baseId at 3 a defensive card gets 1003 and the next attack card gets 4.
                int cardId = baseId + (defensiveCard ? 1000 : 0);
                baseId++;

                cards[cardId] = card;

                if (warnHud && hud != null)
                {
                    // Outside duels every card goes to the HUD. In a duel, defensive cards go only
                    // to the defender's HUD and attack cards only to the attacker's.
                    if (!attackPhase.IsPVPDuel)
                    {
                        AddCardToVisualDeck(cardId, info, initial, isJoker);
                    }
                    else if (defensiveCard == (Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defender))
                    {
                        AddCardToVisualDeck(cardId, info, initial, isJoker);
                    }
                }
                
                PoolHelper.PrePool(info.CardSpellInfos, Scene);
                
                return cardId++;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Sends a new card to the HUD. The description appends the total uses when the card has
        /// more than one.
        /// </summary>
        private void AddCardToVisualDeck(int cardId, CardInfos infos, bool initial, bool isJoker)
        {
            hud.DispatchEvent("ADD_BATTLECARD", new
            {
                id = cardId,
                cardType = infos.CardType,
                cardCategory = infos.CardSpellInfos.CardCategory.ToInt(),
                cardRarity = infos.CardSpellInfos.CardRarity.ToInt(),
                firstTime = initial,
                icon = infos.CardSpellInfos.CardImage,
                cardIcon = infos.CardSpellInfos.CardIcon,
                name = infos.CardSpellInfos.CardNameStr,
                desc = infos.NumUses > 1 ? infos.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', infos.NumUses) : infos.CardSpellInfos.GetDescription(),
                uses = infos.NumUses,
                jockerCard = isJoker
            });
        }

        /// <summary>
        /// Removes every card without individual HUD notices and then clears the HUD in one event.
        /// That event also hides the joker slot.
        /// </summary>
        public void RemoveAllCards(bool warnHud = true)
        {
            // The ids are copied first because RemoveCard edits the dictionary during the loop.
            int[] cardKeys = cards.Keys.ToArray();
            for (int i = 0; i < cardKeys.Length; i++)
            {
                var key = cardKeys[i];
                RemoveCard(key, false);
            }

            if (warnHud && hud != null)
            {
                hud.DispatchEvent("REMOVE_ALL_BATTLECARDS", new { });
                hud.DispatchEvent("REMOVE_JOCKERCARD");
            }
        }

        /// <summary>
        /// Destroys the card's preview before removal. Unknown ids are ignored.
        /// </summary>
        public void RemoveCard(int cardId, bool warnHud = true)
        {
            if (cards.ContainsKey(cardId))
            {
                cards[cardId].RemoveVisualObject();
                cards.Remove(cardId);

                if (warnHud && hud != null)
                {
                    hud.DispatchEvent("REMOVE_BATTLECARD", new { id = cardId });
                }
            }
        }

        /// <summary>
        /// Re-applies the owner's current level to the shared info and sends the HUD an updated
        /// card. CastCard uses it after a use that leaves uses remaining.
        /// </summary>
        public void RefreshCardData(int cardId)
        {
            if (cards.ContainsKey(cardId))
            {
                CardInfos info = GetCardInfos(cards[cardId].CardInfos.CardType);
                info.UpdateInfosForLevel(Scene, GetCardLevel(info));

                if (hud != null) RefreshCardInfoOnVisualDeck(cardId, info, false, false);
            }
        }

        /// <summary>
        /// Unlike AddCardToVisualDeck, the description here shows the uses left on this card rather
        /// than the total.
        /// </summary>
        private void RefreshCardInfoOnVisualDeck(int cardId, CardInfos infos, bool initial, bool isJoker)
        {
            hud.DispatchEvent("REFRESH_BATTLECARD", new
            {
                id = cardId,
                cardType = infos.CardType,
                cardCategory = infos.CardSpellInfos.CardCategory.ToInt(),
                cardRarity = infos.CardSpellInfos.CardRarity.ToInt(),
                firstTime = initial,
                icon = infos.CardSpellInfos.CardImage,
                cardIcon = infos.CardSpellInfos.CardIcon,
                name = infos.CardSpellInfos.CardNameStr,
                desc = infos.NumUses > 1 ? infos.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cards[cardId].NumUsesLeft) : infos.CardSpellInfos.GetDescription(),
                uses = infos.NumUses,
                jockerCard = isJoker
            });
        }

        private bool CardSnapsToBuilding(int cardId)
        {
            return cards[cardId].CardInfos.CardSpellInfos.SnapsToBuilding;
        }

        /// <summary>
        /// UI function to drag a card from a side of the screen
        /// </summary>
        public void NativeCardMove(int cardId, object pos)
        {
            if (!cards.ContainsKey(cardId) || attackOver)
                return;

            if (attackPhase.IsPVPDuel)
            {
                // In a duel, dragging works only during DuelDeploy or DuelBattle, whether the card
                // is defensive or not.
                if (cards[cardId].CardInfos.DefensiveCard && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelDeploy && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelBattle
                    || !cards[cardId].CardInfos.DefensiveCard && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelDeploy && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelBattle)
                    return;
            }

            var interp = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();
            if (interp != null)
                interp.StopFollow();

            Dictionary<string, object> flashData = pos as Dictionary<string, object>;

            // Both coordinates must arrive as boxed floats. Any other payload, including other
            // numeric types, makes the call do nothing.
            if (flashData == null || flashData["x"].GetType() != typeof(float) || flashData["y"].GetType() != typeof(float))
                return;

            float screenX = (float)(flashData["x"]) + PreviewOffset.X;
            float screenY = (float)(flashData["y"]) + PreviewOffset.Y;

            // Forced targets are waypoints, so the ray tests that layer while the filter is in use
            // and buildings otherwise.
            int layerMask = targetFilter.Count > 0 ? Scene.Physics.NameToLayerMask("Waypoint") : Scene.Physics.NameToLayerMask("Building");

            Line3 cameraLine = Scene.MainCamera.ScreenRatioToWorld(new Vector2(screenX, screenY));
            var hit = Scene.LineIntersectCenterWeighted(cameraLine, layerMask);

            // The default preview point is where the camera ray meets the ground plane.
            Vector3 castLocation = Plane.XZ.IntersectWithLine(cameraLine);
            bool shouldSnap = false;
            GameObject target = null;

            if (hit.Collided)
            {
                target = hit.Collider.GameObject;

                // A hit snaps when the spell accepts the object and no filter is active, or when
                // the object is one of the forced targets.
                if ((targetFilter.Count == 0 && cards[cardId].ShouldSnapTo(target)) || targetFilter.Contains(target))
                {
                    castLocation = target.WorldPosition;
                    shouldSnap = true;
                }
            }

            //the card follows the mouse position if it is not particularly snapping to anything
            bool isValid = !cards[cardId].Locked && ((targetFilter.Count == 0 && cards[cardId].IsValid(castLocation, objectTracker, gamePathfinding)) || targetFilter.Contains(target));
            // Locked cards always show as invalid. With a filter active, validity means hitting a
            // forced target, regardless of the spell's own check.
            cards[cardId].UpdateVisualObjectPos(castLocation, objectTracker, shouldSnap, isValid);
        }

        /// <summary>
        /// UI function to drop card on scene
        /// </summary>
        public void NativeCardDropped(int cardId, object pos)
        {
            if (!cards.ContainsKey(cardId) || attackOver)
                return;

            // In a duel, drops are accepted only during DuelBattle. Outside it the preview is
            // removed and the player gets a waiting hint.
            if (attackPhase.IsPVPDuel && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelBattle)
            {
                CancelCard(cardId);
                hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.Vanguard_WaitToUseCards"), 2, 3);
                if (!string.IsNullOrEmpty(InvalidLocationSFX)) VoxManager.PlaySound(InvalidLocationSFX);
            }
            else
            {
                Dictionary<string, object> flashData = pos as Dictionary<string, object>;

                if (flashData == null || flashData["x"].GetType() != typeof(float) || flashData["y"].GetType() != typeof(float))
                    return;

                float screenX = (float)(flashData["x"]) + PreviewOffset.X;
                float screenY = (float)(flashData["y"]) + PreviewOffset.Y;

                GameObject target = null;
                BuildingComponent building = null;
                Vector3 castLocation = Vector3.Zero;

                Line3 cameraLine = Scene.MainCamera.ScreenRatioToWorld(new Vector2(screenX, screenY));
                int layerMask = targetFilter.Count > 0 ? Scene.Physics.NameToLayerMask("Waypoint") : Scene.Physics.NameToLayerMask("Building");
                var hit = Scene.LineIntersectCenterWeighted(cameraLine, layerMask);

                if (hit.Collided && (targetFilter.Count == 0 && cards[cardId].ShouldSnapTo(hit.Collider.GameObject) || targetFilter.Contains(hit.Collider.GameObject)))
                {
                    target = hit.Collider.GameObject;
                    building = target.GetComponent<BuildingComponent>();

                    // Buildings take their own position. Other snap targets keep the exact hit
                    // point unless they are forced targets.
                    castLocation = building != null ? target.WorldPosition : hit.CollisionResult.CollisionPoint;

                    if (targetFilter.Contains(target))
                    {
                        castLocation = target.WorldPosition;
                    }
                }

                // Without an accepted hit, the drop falls back to the ground plane point, as the
                // drag does.
                if (target == null)
                {
                    castLocation = Plane.XZ.IntersectWithLine(cameraLine);
                }

                bool isValid = !cards[cardId].Locked && ((targetFilter.Count == 0 && cards[cardId].IsValid(castLocation, objectTracker, gamePathfinding)) || targetFilter.Contains(target));

                if (isValid)
                {
                    // Object casts happen only without a filter. A drop on a forced target is cast
                    // at that target's position instead.
                    if (target != null && targetFilter.Count == 0) CastCardObject(cardId, target);
                    else CastCardLocation(cardId, castLocation);

                    if (!string.IsNullOrEmpty(ValidLocationSFX)) VoxManager.PlaySound(ValidLocationSFX);
                }
                else
                {
                    // The card stays in the hand after a rejected drop; only its preview goes.
                    // That lets the error check read Locked on the next line.
                    CancelCard(cardId);
                    if(hud != null) hud.ShowErrorMessage(cards[cardId].Locked ? InvalidCardLockedMsgId : InvalidLocationMsgId);
                    if (!string.IsNullOrEmpty(InvalidLocationSFX)) VoxManager.PlaySound(InvalidLocationSFX);
                }
            }
        }

        /// <summary>
        /// UI function to cancel a card usage
        /// </summary>
        public void NativeCancelCardUse(int cardId)
        {
            if (attackOver)
                return;

            CancelCard(cardId);
        }

        /// <summary>
        /// Cancels a card usage
        /// </summary>
        public void CancelCard(int cardId)
        {
            if (cards.ContainsKey(cardId))
            {
                cards[cardId].RemoveVisualObject();
            }
        }

        /// <summary>
        /// Casts a card on a location
        /// </summary>
        [RPC]
        public bool CastCardLocation(int cardId, Vector3 pos)
        {
            // After the battle ends, only casts arriving during DuelResults pass; unknown ids are
            // refused.
            if (attackOver && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelResults || !cards.ContainsKey(cardId))
                return false;

            if (cards[cardId].CardInfos.DefensiveCard)
            {
                // Defensive cards may be cast only in a duel, and only during DuelBattle or
                // DuelResults.
                if (!attackPhase.IsPVPDuel || attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelBattle && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelResults)
                {
                    return false;
                }

                bool useCard = false;

                if (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelBattle || attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelResults)
                {
                    // When DefenderCommand returns false, the call is treated as deferred rather
                    // than local. On the defending client the card leaves the HUD and a loading
                    // effect is placed at the drop point. Card.Cast later takes that effect in
                    // placement order.
                    if (!this.DefenderCommand("CastCardLocation", cardId, pos))
                    {
                        useCard = true;
                    }
                }

                if (useCard)
                {
                    if (Scene.Synchronization.IsDefendingClient)
                    {
                        if (hud != null)
                        {
                            hud.DispatchEvent("REMOVE_BATTLECARD", new
                            {
                                id = cardId
                            });
                        }

                        DefensiveSpellComponent def = (DefensiveSpellComponent)cards[cardId].CardInfos.CardSpellInfos;
                        if (def != null)
                        {
                            if (DefensiveCardIdleVFX == null)
                                DefensiveCardIdleVFX = new List<GameObject>();

                            DefensiveCardIdleVFX.Add(Scene.Root.AddGameObject(DefensiveCardLoadingFeedbackVFX, pos));
                        }
                    }

                    return false;
                }
            }
            else
            {
                // Attack cards cannot be cast while a duel is still deploying or waiting for
                // battle.
                if (attackPhase.IsPVPDuel
                    && (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy
                    || attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelWaitingBattle))
                    return false;

                if (!this.Command("CastCardLocation", cardId, pos))
                {
                    return false;
                }
            }

            // The spell check is repeated at cast time because the RPC may arrive after the world
            // changed since the drop.
            if (cards[cardId].IsValid(pos, objectTracker, gamePathfinding))
            {
                CastCard(cardId, () => cards[cardId].Cast(pos));
            }
            else if (attackPhase.IsPVPDuel && cards[cardId].CardInfos.DefensiveCard && Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defender)
            {
                if (hud != null)
                {
                    AddCardToVisualDeck(cardId, cards[cardId].CardInfos, false, cards[cardId].IsJoker);
                }
            }

            return true;
        }

        /// <summary>
        /// Casts a card on an object
        /// </summary>
        [RPC]
        public bool CastCardObject(int cardId, GameObject go)
        {
            if (attackOver && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelResults || !cards.ContainsKey(cardId))
                return false;

            if (cards[cardId].CardInfos.DefensiveCard)
            {
                if (!attackPhase.IsPVPDuel || attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelBattle && attackPhase.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelResults)
                {
                    return false;
                }

                bool useCard = false;

                if (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelBattle || attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelResults)
                {
                    if (!this.DefenderCommand("CastCardObject", cardId, go))
                    {
                        useCard = true;
                    }
                }

                if (useCard)
                {
                    if (Scene.Synchronization.IsDefendingClient)
                    {
                        if (hud != null)
                        {
                            hud.DispatchEvent("REMOVE_BATTLECARD", new
                            {
                                id = cardId
                            });
                        }

                        DefensiveSpellComponent def = (DefensiveSpellComponent)cards[cardId].CardInfos.CardSpellInfos;
                        if (def != null)
                        {
                            if (DefensiveCardIdleVFX == null)
                                DefensiveCardIdleVFX = new List<GameObject>();

                            // The loading effect is placed at the target object's position at the
                            // time of the drop.
                            DefensiveCardIdleVFX.Add(Scene.Root.AddGameObject(DefensiveCardLoadingFeedbackVFX, go.WorldPosition));
                        }

                    }

                    return false;
                }
            }
            else
            {
                if (attackPhase.IsPVPDuel
                    && (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy
                    || attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelWaitingBattle))
                    return false;

                if (!this.Command("CastCardObject", cardId, go))
                {
                    return false;
                }
            }

            if (!go.IsDisposed() && cards[cardId].IsValid(go.WorldPosition, objectTracker, gamePathfinding))
            {
                CastCard(cardId, () => cards[cardId].Cast(go));
            }
            else if (attackPhase.IsPVPDuel && cards[cardId].CardInfos.DefensiveCard && Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defender)
            {
                if (hud != null)
                {
                    AddCardToVisualDeck(cardId, cards[cardId].CardInfos, false, cards[cardId].IsJoker);
                }
            }

            return true;
        }

        /// <summary>
        /// Common tail of every cast. The order matters: notify listeners, mark the card used,
        /// count joker use, spawn the spell, log the item, then spend one use. The spend comes
        /// last, so Card.Cast still sees the full use count on a card's first use.
        /// </summary>
        private void CastCard(int cardId, Action cast)
        {
            TriggerCardUsedEvent(cardId);

            // Only cards dealt when UsedCards was first built have entries here; others are
            // skipped.
            var usedCard = UsedCards.FirstOrDefault(x => x.CardId == cardId);
            if (usedCard != null)
            {
                usedCard.CardUsed = true;
            }

            if (cards[cardId].IsJoker)
            {
                // Joker use is counted on the profile of Scene.GetPlayer(true) for defensive cards
                // and GetPlayer(false) otherwise. GetValidJokerCards reads this count to cap
                // purchases.
                var pComp = Scene.GetPlayer(cards[cardId].CardInfos.DefensiveCard).GetComponent<PlayerProfileComponent>();
                if (pComp != null)
                {
                    if (pComp.JokerCardTypeUsedThisBattle.ContainsKey(cards[cardId].CardInfos.CardType))
                        pComp.JokerCardTypeUsedThisBattle[cards[cardId].CardInfos.CardType]++;
                    else
                        pComp.JokerCardTypeUsedThisBattle.Add(cards[cardId].CardInfos.CardType, 1);

                    // The joker slot reopens only for the client's own joker, and only when
                    // CanShowJokerCard passes for this card. A card that will still have two or
                    // more uses left fails that test.
                    if (pComp.GameObject == Scene.GetClientPlayer() && CanShowJokerCard(cardId))
                    {
                        if (hud != null)
                        {
                            hud.DispatchEvent("ADD_JOCKERCARD");
                        }
                    }
                }
            }

            cast();

            Scene.CRM.ItemUsed("Card_" + cards[cardId].CardInfos.CardType);

            cards[cardId].NumUsesLeft--;
            // A card with uses left stays in the hand and its HUD copy is refreshed. For example,
            // a 3-use card cast once goes from 3 to 2 and is refreshed.
            if (cards[cardId].NumUsesLeft > 0)
            {
                RefreshCardData(cardId);
            }
            else
            {
                // On its last use a card may leave a follow-up card of its CardTypeSpawnedOnUse
                // type at the same level, added as non-initial.
                if (!string.IsNullOrEmpty(cards[cardId].CardInfos.CardTypeSpawnedOnUse))
                {
                    CardInfos spawnInfo = GetCardInfos(cards[cardId].CardInfos.CardTypeSpawnedOnUse);
                    AddCard(spawnInfo.CardType, cards[cardId].CardLevel, true, false);
                }

                // In a duel the HUD is told to remove the card only for attack cards on the
                // attacking client. The defender's HUD already removed defensive cards when the
                // cast was deferred.
                bool warnHUD = !attackPhase.IsPVPDuel || (!cards[cardId].CardInfos.DefensiveCard && Scene.Synchronization.IsAttackingClient);
                RemoveCard(cardId, warnHUD);
            }
        }

        /// <summary>
        /// Called when a card is used
        /// </summary>
        public void TriggerCardUsedEvent(int cardId)
        {
            if (OnCardUsedEvent != null)
            {
                CardUsedEventArgs args = new CardUsedEventArgs();
                args.Card = cards[cardId].CardInfos.CardType;

                OnCardUsedEvent(this, args);
            }
        }

        /// <summary>
        /// Gets the number of cards on deck
        /// </summary>
        public int GetCardCount()
        {
            return cards.Count;
        }

        /// <summary>
        /// Callback for when a spell has exited
        /// </summary>
        public void SpellEnded()
        {
            if (OnSpellEnded != null) OnSpellEnded();
        }

        [Scriptable]
        public void ForceTargetAdd(GameObject gameObject)
        {
            this.targetFilter.Add(gameObject);
        }

        [Scriptable]
        public void ClearForcedTargets()
        {
            this.targetFilter.Clear();
        }

        /// <summary>
        /// HUD lookup for a card description at the owner's current level. The shared info is
        /// re-levelled as a side effect.
        /// </summary>
        private object NativeGetCardInfo(string cardType)
        {
            CardInfos info = GetCardInfos(cardType);
            info.UpdateInfosForLevel(Scene, GetCardLevel(info));

            return new
            {
                cardType,
                name = info.CardSpellInfos.CardNameStr,
                desc = info.CardSpellInfos.GetDescription(),
                img = info.CardSpellInfos.CardImage,
                icon = info.CardSpellInfos.CardIcon,
                cardCategory = info.CardSpellInfos.CardCategory.ToInt(),
                cardRarity = info.CardSpellInfos.CardRarity.ToInt(),
                burn = info.CardSpellInfos.BurningValue
            };
        }

        /// <summary>
        /// Draws up to amount card types, each with probability proportional to its weight in the
        /// rarityWeightSet column. A type may appear at most maxDuplicates times, and a negative
        /// limit means unlimited. Only standard and vanguard cards accepted by selectionFunction
        /// take part. The result may be shorter than amount when every type hits the limit.
        /// </summary>
        public List<string> GenerateCards(int amount, string rarityWeightSet, Func<SpellComponent, bool> selectionFunction, int maxDuplicates = -1)
        {
            if (selectionFunction == null)
                return new List<string>();

            int cardTypeIndex = table.GetFieldIndex("CardType");
            int weightIndex = table.GetFieldIndex(rarityWeightSet);

            var cardsThatCanBeGenerated = StandardCardInfos.Concat(VanguardCardInfos);
            var infos = table.Rows.Select(x =>
            {
                // Table rows whose CardType has no info, whose weight is 0 or less, or whose spell
                // fails selectionFunction are dropped before any draw.
                CardInfos info = cardsThatCanBeGenerated.FirstOrDefault(y => y.CardType == x[cardTypeIndex] as string);
                int weight = Convert.ToInt32(x[weightIndex], CultureInfo.InvariantCulture);
                return new Tuple<CardInfos, int>(info, weight);
            }
            ).Where(x => x.Item2 > 0 && x.Item1 != null && selectionFunction(x.Item1.CardSpellInfos)).OrderBy(x => x.Item2).ToList();

            if (infos.Count == 0)
                return new List<string>();

            // The weight total is fixed before drawing. A type that reaches the duplicate limit
            // keeps its share of the range.
            int totalWeight = infos.Sum(x => x.Item2);

            List<string> cards = new List<string>();

            while (amount > 0)
            {
                // Stop once every eligible card type has reached maxDuplicates.
                if (maxDuplicates >= 0 && infos.All(x => cards.Count(y => y == x.Item1.CardType) >= maxDuplicates))
                    break;

                int currentWeight = 0;
                // toReach picks a point on the cumulative weight line. For example, weights 1 and
                // 3 give a total of 4, and a draw of 2 passes the first band (1 is not greater
                // than 2) and selects the second, whose running total 4 is greater than 2.
                int toReach = Scene.Commander.Random.Next(0, totalWeight);

                for (int i = 0; i < infos.Count; i++)
                {
                    CardInfos card = infos[i].Item1;
                    currentWeight += infos[i].Item2;

                    // A selected type already at its limit is passed over for the next higher
                    // band. If no later band qualifies, nothing is added and the loop draws again
                    // without decrementing amount.
                    if (currentWeight > toReach && (maxDuplicates < 0 || cards.Count(x => x == card.CardType) < maxDuplicates))
                    {
                        cards.Add(card.CardType);
                        --amount;

                        break;
                    }
                }
            }

            return cards;
        }

        /// <summary>
        /// Spawns the collect effect when a legendary card is among the given cards
        /// </summary>
        /// <param name="cards"></param>
        public void CheckSpawnCollectVfx(IEnumerable<string> cards)
        {
            if (!Scene.Headless && UltimateCardCollectFX != null)
            {
                CardInfos infos;
                foreach (string card in cards)
                {
                    infos = GetCardInfos(card);
                    if (infos != null && infos.CardSpellInfos.CardRarity == CardRarity.Legendary)
                    {
                        Scene.Root.AddGameObject(UltimateCardCollectFX, Vector3.Zero, options: CreateOptions.DoNotSave);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Spawns a particle effect starting on the position of the source that is sent to the hud
        /// </summary>
        /// <param name="source">A gameobject that's on screen. In case it is not onScreen the particles aren't triggered</param>
        public void SpawnFlyingCard(string cardType, GameObject source)
        {
            if (source == null)
                return;

            cardPosition.Add(source.WorldPosition);
            cardTimer.Add(buildPhase.CardFeedbackSpawnDelay * cardPosition.Count);

            cardTypes.Add(cardType);
        }

        /// <summary>
        /// Lets the player know that his card holder is full, will bring up the appropriate popup with the associated text. 
        /// </summary>
        public void ShowCollectionFullMessage(bool reachedCardHardLimit)
        {
            if (hud != null)
            {
                string message = reachedCardHardLimit ? CardHardLimitReachedMsg : CardDeckFullMsg;

                hud.ShowErrorMessage(message);
            }
        }

        /// <summary>
        /// Per-battle record of whether a dealt card was cast. SetupCards creates it with CardUsed
        /// false and CastCard sets it to true.
        /// </summary>
        public class UsedCard
        {
            private int cardId;
            public int CardId { get => cardId; set => cardId = value; }

            private string cardType;
            public string CardType { get => cardType; set => cardType = value; }
            
            private bool cardUsed;
            public bool CardUsed { get => cardUsed; set => cardUsed = value; }
        }

        /// <summary>
        /// Counts of pending cards per pool, used only to size and price temporary storage.
        /// </summary>
        private class CardInventory
        {
            public int NormalCards;
            public int VanguardAtkCards;
            public int VanguardDefCards;
        }

        /// <summary>
        /// Static description of one card type, built from an example instance of its template. One
        /// object is shared by every hand card of that type, so UpdateInfosForLevel changes what
        /// all of them report.
        /// </summary>
        public class CardInfos
        {
            public CardInfos(Template cardTemplate, Scene scene)
            {
                CardTemplate = cardTemplate;
                // The example instance is never cast. It serves validity, snapping,
                // affected-object queries and level-dependent text.
                ExampleInstance = CardTemplate.MakeExampleInstance();
                CardSpellInfos = ExampleInstance.RootObject.GetComponent<SpellComponent>();
                CardUpgrade = ExampleInstance.RootObject.GetComponent<CardUpgradeComponent>();

                // A template without a SpellComponent yields a null CardType, and GetCardInfos can
                // then never find it by type.
                CardType = CardSpellInfos != null ? CardSpellInfos.CardType : null;

                UpdateInfosForLevel(null, 1);
            }

            /// <summary>
            /// Sets and applies the level on the example's upgrade component. Cards without one
            /// keep their base stats.
            /// </summary>
            public void UpdateInfosForLevel(Scene currScene, int level)
            {
                if (CardUpgrade != null)
                {
                    CardUpgrade.Level = level;
                    CardUpgrade.ApplyCurrentLevel();
                }
            }
            
            public Template CardTemplate { get; set; }

            public TemplateInstance ExampleInstance { get; set; }

            public SpellComponent CardSpellInfos { get; set; }

            public CardUpgradeComponent CardUpgrade { get; set; }

            public string CardType { get; set; }

            public int NumUses
            {
                get { return CardSpellInfos.NumUses; }
            }

            public string CardTypeSpawnedOnUse
            {
                get { return CardSpellInfos.CardTypeSpawnedOnUse; }
            }

            /// <summary>
            /// card used on vanguard
            /// </summary>
            public bool VanguardCard
            {
                // Vanguard membership comes from the type name alone: AtkCard or DefCard in it
                // marks a vanguard card.
                get { return CardSpellInfos.CardType.Contains("AtkCard") || CardSpellInfos.CardType.Contains("DefCard"); }
            }

            public bool DefensiveCard
            {
                // Defensive means the spell component is a DefensiveSpellComponent, independent of
                // the type name.
                get { return CardSpellInfos is DefensiveSpellComponent; }
            }
        }

        /// <summary>
        /// One card in the battle hand. It holds its level, remaining uses, joker flag, optional
        /// deck entry, and the preview objects shown while it is dragged.
        /// </summary>
        public class Card
        {
            private CardManagerComponent manager = null;

            public CardInfos CardInfos;

            public bool Locked;

            private SelectionOverlay overlay;

            private GameObject _currentTarget = null;
            /// <summary>
            /// Setting a new target turns off the wiggle on the previous one, if it still exists,
            /// and turns it on for the new one. Assigning the same object again changes nothing.
            /// </summary>
            private GameObject currentTarget
            {
                get { return _currentTarget; }
                set
                {
                    if (value != _currentTarget)
                    {
                        if (_currentTarget != null)
                        {
                            if (!_currentTarget.IsDisposed())
                            {
                                if (_currentTarget.GetComponent<PrototypeWiggle>() != null)
                                {
                                    _currentTarget.GetComponent<PrototypeWiggle>().Enabled = false;
                                }
                            }
                        }

                        _currentTarget = value;

                        if (_currentTarget != null)
                        {
                            if (_currentTarget.GetComponent<PrototypeWiggle>() != null)
                            {
                                _currentTarget.GetComponent<PrototypeWiggle>().Enabled = true;
                            }
                        }
                    }
                }
            }
            public GameObject VisualObject { get; set; }
            public GameObject TriggerVisualObject { get; set; }

            /// <summary>
            /// Level given at creation. Card.Cast sets it on the spawned spell's upgrade component,
            /// so the cast uses this level rather than the shared info's current one.
            /// </summary>
            public int CardLevel;
            /// <summary>
            /// Starts at the card info's NumUses. CastCard decrements it after each cast and
            /// removes the card when it reaches 0.
            /// </summary>
            public int NumUsesLeft;
            public bool IsJoker;
            /// <summary>
            /// Deck entry to remove from the persistent deck when the card is cast. It is null for
            /// default, joker, spawned and enemy defensive cards.
            /// </summary>
            public CardDeckComponent.Card CardDeckRef;

            /// <summary>
            /// Optional event block, set by SpawnCard and SpawnLeveledCard. It is triggered
            /// whenever the spell spawned by this card reports Occured.
            /// </summary>
            public MethodBlock.EventOut SpellOccured;

            public Card(CardManagerComponent cardManager, string cardType, int cardLevel, CardDeckComponent.Card deckRef = null, bool isJoker = false)
            {
                CardInfos = cardManager.GetCardInfos(cardType);
                CardLevel = cardLevel;
                manager = cardManager;
                currentTarget = null;
                SpellOccured = null;
                CardDeckRef = deckRef;
                NumUsesLeft = CardInfos.NumUses;
                IsJoker = isJoker;
            }

            /// <summary>
            /// Spawns the card's template at the target position and hooks the spell's events.
            /// Non-defensive spells start the battle phase. Defensive spells take over the oldest
            /// loading effect on the defending client. Finally the preview is removed and the deck
            /// entry dropped.
            /// </summary>
            public void Cast(object castObject)
            {
                Vector3 position = castObject is GameObject ? (castObject as GameObject).WorldPosition : (Vector3)castObject;
                // Creation is paused with DoNotFinishCreate so the upgrade level can be set before
                // FinishCreate applies it.
                GameObject spawned = manager.Scene.Root.AddGameObject(CardInfos.CardTemplate, position, options: CreateOptions.DoNotFinishCreate);

                var upgrader = spawned.GetComponent<CardUpgradeComponent>();
                if(upgrader != null)
                {
                    upgrader.Level = CardLevel;
                }

                spawned.FinishCreate();

                var com = spawned.GetComponent<SpellComponent>();
                com.Occured += spellComponent_Occured;
                com.OnSpellEnded = manager.OnSpellEnded;

                var gameplay = GameplaySceneExtentions.GetGameplay(manager.Scene);

                if (!(com is DefensiveSpellComponent))
                {
                    gameplay.GetComponent<AttackPhaseComponent>().StartBattlePhase(false);
                }
                else
                {
                    // Loading effects are consumed in the order CastCardLocation or CastCardObject
                    // placed them, so each defensive spell takes the one placed first.
                    if (manager.Scene.Synchronization.IsDefendingClient && manager.DefensiveCardIdleVFX.Count > 0)
                    {
                        var defCom = (DefensiveSpellComponent)com;
                        var loadingGo = manager.DefensiveCardIdleVFX[0];
                        manager.DefensiveCardIdleVFX.RemoveAt(0);

                        // Spells with their own idle feedback keep the loading effect and manage
                        // it. For other spells it is ended through IVfxEndTrigger if present, or
                        // else destroyed.
                        if (defCom.IdleDefenderFeedbackVFX != null)
                        {
                            defCom.IdleLoadingFeedbackVFX = loadingGo;
                        }
                        else
                        {
                            // Some defensive spells like ShieldSpell will trigger VFX End on their own with a delay
                            // So we do this to kill the vfx that shows up right after They use a defensive card
                            var vfxEnd = loadingGo.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;

                            if (vfxEnd != null)
                                vfxEnd.TriggerEnd();
                            else
                                loadingGo.Destroy();

                            loadingGo = null;
                        }
                    }
                }

                RemoveVisualObject();

                if (CardDeckRef != null)
                {
                    // isFirstUse is true when no use has been spent yet. This holds on the first
                    // cast, because CastCard decrements NumUsesLeft only after calling Cast.
                    manager.RemoveCardFromDeck(CardDeckRef, CardInfos.NumUses == NumUsesLeft);
                }
            }

            /// <summary>
            /// Asks the example spell which objects a cast at the given position would affect. The
            /// result feeds the preview overlay.
            /// </summary>
            public IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
            {
                SpellComponent Spell = CardInfos.ExampleInstance.RootObject.GetComponent<SpellComponent>();
                return Spell.GetAffectedObjects(castPosition, objectTracker);
            }

            public bool ShouldSnapTo(GameObject target)
            {
                SpellComponent Spell = CardInfos.ExampleInstance.RootObject.GetComponent<SpellComponent>();
                return Spell.ShouldSnapTo(target);
            }

            /// <summary>
            /// Validity is judged by the example spell, not by a spawned one. It therefore reflects
            /// the shared info's current level.
            /// </summary>
            public bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
            {
                SpellComponent Spell = CardInfos.ExampleInstance.RootObject.GetComponent<SpellComponent>();
                return Spell.IsValid(castPosition, objectTracker, pathfinding);
            }

            private void spellComponent_Occured(object sender, EventArgs e)
            {
                if (SpellOccured != null)
                {
                    SpellOccured.Trigger();
                }
            }

            /// <summary>
            /// Keeps the drag preview in step with the pointer. It creates the preview and, for
            /// defensive cards, the trigger preview on first use; moves them; tints them valid or
            /// invalid; highlights affected objects; and wiggles the snapped target. Headless
            /// scenes skip it all.
            /// </summary>
            public void UpdateVisualObjectPos(Vector3 pos, ObjectTrackerComponent objectTracker, bool wiggleTarget, bool isValid)
            {
                if (!manager.Scene.Headless)
                {
                    if (VisualObject == null)
                    {
                        // A spell without a CardPreview never gets a preview object. The overlay
                        // and wiggle below still run.
                        var preview = CardInfos.CardSpellInfos.CardPreview;
                        if (preview != null)
                        {
                            VisualObject = manager.Scene.Root.AddGameObject(preview, pos, options: CreateOptions.DoNotSave);
                        }
                    }

                    if (TriggerVisualObject == null && CardInfos.DefensiveCard)
                    {
                        var def = CardInfos.CardSpellInfos as DefensiveSpellComponent;

                        if (def.TriggerPreview != null)
                        {
                            TriggerVisualObject = manager.Scene.Root.AddGameObject(def.TriggerPreview, pos, options: CreateOptions.DoNotSave);
                        }
                    }

                    if (VisualObject != null)
                    {
                        VisualObject.WorldPosition = pos;

                        if (VisualObject.GetComponent<BooleanSwitchEnablerComponent>() != null)
                        {
                            VisualObject.GetComponent<BooleanSwitchEnablerComponent>().Switch(isValid);

                            if (manager.hud != null)
                            {
                                // The HUD id is found by searching the hand for this card, so the
                                // card must still be in the manager's dictionary.
                                manager.hud.DispatchEvent("UPDATE_BATTLECARD_STATUS", new Dictionary<string, object>
                                {
                                    { "id", manager.cards.First(x => x.Value == this).Key },
                                    { "valid", isValid }
                                });
                            }
                        }

                        CardInfos.CardSpellInfos.ScalePreview(VisualObject);
                    }

                    if (TriggerVisualObject != null)
                    {
                        TriggerVisualObject.WorldPosition = pos;

                        if (TriggerVisualObject.GetComponent<BooleanSwitchEnablerComponent>() != null)
                        {
                            TriggerVisualObject.GetComponent<BooleanSwitchEnablerComponent>().Switch(isValid);
                        }

                        (CardInfos.CardSpellInfos as DefensiveSpellComponent).ScaleTriggerPreview(TriggerVisualObject);
                    }

                    // The overlay is created once per drag. Aid spells use the valid colour set
                    // and others the invalid set. RemoveVisualObject discards it so the next drag
                    // builds a fresh one.
                    overlay = overlay ?? new SelectionOverlay(() => new SimpleOverlay(
                            CardInfos.CardSpellInfos.CardEffect == CardEffect.Aid ? manager.SelectOptions.OverlayValidColor : manager.SelectOptions.OverlayInvalidColor,
                            CardInfos.CardSpellInfos.CardEffect == CardEffect.Aid ? manager.SelectOptions.OverlayValidMultiply : manager.SelectOptions.OverlayInvalidMultiply,
                            1f,
                            manager.SelectOptions.FadeInDuration,
                            manager.SelectOptions.FadeOutDuration));

                    if (overlay != null)
                    {
                        // Affected objects are highlighted only while the drop would be valid.
                        // Otherwise the highlight is cleared.
                        if (isValid)
                            overlay.UpdateSelection(GetAffectedObjects(pos, objectTracker));
                        else
                            overlay.Clear();
                    }

                    // The wiggle is applied only when the preview snapped and is valid. Any other
                    // state sets the target to null and stops the wiggle.
                    currentTarget = isValid && wiggleTarget ? objectTracker.GetObjectAt(pos) : null;
                }
            }

            /// <summary>
            /// Destroys both previews, clears the overlay and stops the wiggle. It is safe to call
            /// repeatedly, since each part is checked before cleanup.
            /// </summary>
            public void RemoveVisualObject()
            {
                if (VisualObject != null)
                {
                    VisualObject.Destroy();
                    VisualObject = null;
                }

                if (TriggerVisualObject != null)
                {
                    TriggerVisualObject.Destroy();
                    TriggerVisualObject = null;
                }

                if (overlay != null)
                {
                    overlay.Clear();
                    overlay = null;
                }

                currentTarget = null;
            }
        }

        /// <summary>
        /// Payload of OnCardUsedEvent, carrying the used card's type.
        /// </summary>
        public class CardUsedEventArgs : EventArgs
        {
            public string Card { get; set; }
        }

        /// <summary>
        /// Payload of OnCardDeckManaged. TrackingResults pairs an action name with a card type, and
        /// holds a single UNUSED entry when nothing changed.
        /// </summary>
        public class CardDeckManagedArgs : EventArgs
        {
            public bool Exited { get; set; }
            public List<Tuple<string, string>> TrackingResults { get; set; }
        }

        public enum CardCategory
        {
            Offense,
            Support,
            Ultimate,
        }

        public enum CardEffect
        {
            Destruction,
            Aid
        }

        public enum CardRarity
        {
            Common,
            Rare,
            Legendary
        }

        /// <summary>
        /// Bit flags. VanguardCard combines the two vanguard bits, 4 | 8 = 12, so it matches either
        /// vanguard kind.
        /// </summary>
        [Flags]
        public enum CardKind
        {
            Normal = 1,
            VanguardAtk = 4,
            VanguardDef = 8,
            VanguardCard = VanguardAtk | VanguardDef,
        }
    }
}
