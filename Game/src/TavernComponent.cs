/*
 * Runs a daily chest lottery on a tavern building. The player opens six chest slots one by one,
 * and each opening draws a grand, second, basic or event promo prize. Costs, prize weights and
 * reward counts come from database tables that loadSiegeData reads. OpenChest combines these
 * tables with the slot, free-opening and prize flags and the pre-rolled grand and second rewards
 * to charge the player, pick a prize and pass the rewards to the loot chest flow. ResetGacha
 * rebuilds that state on a daily timer, after the sixth opening, or on a paid refresh. The HUD
 * reaches the component through native functions registered in OnStart and removed in OnStop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Ixtarex.Sequences;
using Ixtarex.Engine;
using static Ixtarex.Engine.Database;

namespace Game
{
    using Components.Utils;

    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Tavern", false)]
    class TavernComponent : RewardTableComponent
    {
        /// <summary>
        /// Payload for OnRefreshLottery. ResetGacha fills Cost from the first reset price entry and
        /// sets IsRefreshButtonPushed only when the reset came from the paid refresh.
        /// </summary>
        public class RefreshLotteryArgs : EventArgs
        {
            public int Cost;
            public bool IsRefreshButtonPushed;

            public RefreshLotteryArgs(int cost, bool isRefreshButtonPushed = false)
            {
                Cost = cost;
                IsRefreshButtonPushed = isRefreshButtonPushed;
            }
        }

        /// <summary>
        /// Payload for OnLotteryPromoChangesReceived, raised by InitPromoChest with the promo event
        /// id and revision it has just stored.
        /// </summary>
        public class LotteryPromoArgs : EventArgs
        {
            string m_EventId;
            int m_Revision;

            public string EventId { get { return m_EventId; } private set { m_EventId = value; } }
            public int Revision { get { return m_Revision; } set { m_Revision = value; } }

            public LotteryPromoArgs(string eventID, int revision)
            {
                EventId = eventID;
                Revision = revision;
            }
        }

        /// <summary>
        /// Raised by ResetGacha on non-daily resets outside headless mode; the last argument is the
        /// number of chests that were open before the slots were cleared.
        /// </summary>
        public delegate void OnRefreshLotteryFuntion(Object sender, RefreshLotteryArgs args, int nbOpenedChests);
        /// <summary>
        /// Gérer l'ouverture des chests.
        /// </summary>
        /// <param name="sender"></param>
        public delegate void OnChestOpenedFuntion(Object sender, ChestOpenedArgs args);

        /// <summary>
        /// Payload for OnChestOpened; Cost is null when the opening used the day's free opening,
        /// and nbChestOpened counts the chest just opened.
        /// </summary>
        public class ChestOpenedArgs : EventArgs
        {
            public List<CurrencyAmount> Cost;
            public int nbChestOpened;

            public ChestOpenedArgs(List<CurrencyAmount> cost, int nbChestOpened_)
            {
                Cost = cost;
                nbChestOpened = nbChestOpened_;
            }
        }

        /// <summary>
        /// The first three values index prizesNames, which names both the chance column read by
        /// GetChance and the ChestName row read by ChooseNumberOfRewards.
        /// </summary>
        public enum PrizeType
        {
            GrandPrize,
            SecondPrize,
            BasicPrize,
            PromoPrize,
        }

        /// <summary>
        /// Entries follow the order of PrizeType so (int)iPrizeType selects one; PromoPrize has no
        /// entry here.
        /// </summary>
        static readonly string[] prizesNames = new[] { "GrandPrizeChest", "SecondaryPrizeChest", "BasicChest"}; 

        /// <summary>
        /// Shared between GetNewPrize, OpenChest and GetChance; it must hold the prize being
        /// generated before the base class draws rows, so GetChance reads the matching column.
        /// </summary>
        PrizeType iPrizeType = PrizeType.BasicPrize;

        /// <summary>
        /// ChestContent holds per-opening-number weights used by ChooseChestType;
        /// NumberOfRewardsPerChest holds the reward count for each chest name.
        /// </summary>
        Table prizeTypePercentageTable;
        Table numberOfPrizeTable;

        /// <summary>
        /// Parallel lists built from the OpeningCost rows: index n gives the description key and
        /// price of the opening made when n chests are already open.
        /// </summary>
        List<string> ChestOpeningDescriptionKey = new List<string>();
        List<List<CurrencyAmount>> ChestOpeningPrice = new List<List<CurrencyAmount>>();
        /// <summary>
        /// Rows of ResetChestCost; the refresh checks and charges the whole list, while displays
        /// and events use entry 0 only.
        /// </summary>
        List<CurrencyAmount> ChestsResetPrice = new List<CurrencyAmount>();

        CurrencyManagerComponent currencyManager;
        BuildingUpgradeComponent upgrade;

        /// <summary>
        /// Set by the CRM expiry path; ResetGacha reloads the tables while it is set, and
        /// loadSiegeData clears it.
        /// </summary>
        bool reloadSiegeDataOnNextReset = false;

        [Scriptable]
        public event EventHandler<LotteryPromoArgs > OnLotteryPromoChangesReceived;
        public event OnRefreshLotteryFuntion OnRefreshLottery;
        public event OnChestOpenedFuntion OnChestOpened;
        public Action OnResetGachaDaily;

        /// <summary>
        /// Column indexes cached by CheckSpecificValidityConditions; -1 means not looked up or not
        /// found.
        /// </summary>
        int minTavernLevelFieldIndex = -1, maxTavernLevelFieldIndex = -1;
        
        HUDComponent hud = null;
        HUDComponent.FloatingElement infoBubble, promoBubble;

        BuildPhaseControlsComponent buildControls = null;

        /// <summary>
        /// Promo event id and revision last seen by InitPromoChest, compared with the current event
        /// to decide whether to re-arm PromoPrizeOpened and notify listeners.
        /// </summary>
        public string PromoChestEventId { get; set; }
        public int PromoChestEventRevision { get; set; }
        TavernPromoChest PromoChest { get; set; }

        /// <summary>
        /// Rewards rolled at each reset for the grand and second prize, so the menu can show them
        /// before they are won.
        /// </summary>
        public List<Reward> GrandPrizeReward { get; set; }
        public List<Reward> SecondPrizeReward { get; set; }
        public List<bool> OpenedChests { get; set; }
        public DateTime LastResetTimestamp { get; set; }

        /// <summary>
        /// Size of the slot list; OpenChest rejects positions outside 0 to 5, and the sixth opening
        /// triggers a reset.
        /// </summary>
        public int MaxNumberOfChests { get { return 6; } }
        public bool HasPromoChest { get { return PromoChest != null; } }

        /// <summary>
        /// Counts the true entries, e.g. [true,false,true,false,false,false] gives 2; this count
        /// indexes the price and description lists and the weight rows.
        /// </summary>
        public int NumberOfChestsOpened
        {
            get
            {
                int nb = 0;
                for (int i = 0; i < OpenedChests.Count; ++i)
                {
                    if (OpenedChests[i] == true)
                        ++nb;
                }
                return nb;
            }
        }
        /// <summary>
        /// One day after the last reset, which ResetGacha places on a 06:00 boundary.
        /// </summary>
        public DateTime NextRefreshTime { get { return LastResetTimestamp + TimeSpan.FromDays(1); } }
        /// <summary>
        /// Null once the commander's timestamp reaches NextRefreshTime, and
        /// NativeGetTavernRemainingTime then returns an empty string.
        /// </summary>
        public TimeSpan? getRemainingTime
        {
            get {
                if (Scene.Commander.TimeStamp < NextRefreshTime)
                {
                    return NextRefreshTime - Scene.Commander.TimeStamp;
                }
                return null;
            }
        }

        /// <summary>
        /// Cleared only by a daily reset, so after a paid refresh or a six-chest reset the next
        /// opening is charged.
        /// </summary>
        public bool UsedFreeOpeningToday { get; set; }
        public bool GrandPrizeOpened { get; set; }
        public bool SecondPrizeOpened { get; set; }
        public bool PromoPrizeOpened { get; set; }

        [DisplayableParameter("TavernUpgrade")]
        [DoNotSerialize]
        public int TavernUpgrade { get; private set; }

        /// <summary>
        /// Starts with six closed slots so NumberOfChestsOpened and OpenChest work on a full list.
        /// </summary>
        public TavernComponent()
        {
            // C'est nécessaire pour quand le composant est lancé dans le editeur.
            if (OpenedChests == null || OpenedChests.Count != MaxNumberOfChests)
            {
                OpenedChests = new List<bool>();
                for (int i = 0; i < MaxNumberOfChests; i++)
                    OpenedChests.Add(false);
            }
        }

		/// <summary>
		/// One aggregated reward line for the lottery menu: reward is the flash name, amount the
		/// summed quantity, order the sort key and runesApply the booster menu icon.
		/// </summary>
		public class TavernRewardFlashData
		{
			public int order;
			public string reward { get; set; }
			public int amount { get; set; }
			public string runesApply { get; set; }
            public bool isRare { get; set; }
		}
        
        /// <summary>
        /// Merges one reward into l by looking for an entry whose reward equals the flash name
        /// (random orbs look up "RandomOrb"), creating one if none matches, then adding the real
        /// quantity. Example: two rewards sharing a flash name and resolving to 100 and 50 give one
        /// entry with amount 150.
        /// </summary>
        private void addRewardToList(List<TavernRewardFlashData> l, string name, int qty, RewardInfos rewardInfo)
        {
            var flashName = rewardInfo.GetFlashName(name);
            if (rewardInfo.Category == RewardInfos.RewardCategory.Orb)
            {
                var info = rewardInfo.Infos as OrbRewardInfos;
                if (info.WasRandom)
                    flashName = "RandomOrb";
            }

            var current = l.FirstOrDefault(x => x.reward == flashName);
            if (current == null)
            {
                current = new TavernRewardFlashData()
                {
                    reward = rewardInfo.GetFlashName(name),
                    amount = 0,
                    isRare = rewardInfo.IsRare(Scene)
                };

                // Booster, skip-cost and instant-build rewards take their menu icon from
                // BoosterInfoComponent.
                if (rewardInfo.Category == RewardInfos.RewardCategory.Booster || rewardInfo.Category == RewardInfos.RewardCategory.SkipCost || rewardInfo.Category == RewardInfos.RewardCategory.InstantBuildCost)
                {
                    var boosterInfoComp = Scene.GetGameplay().GetComponent<BoosterInfoComponent>();
                    current.runesApply = boosterInfoComp.GetMenuIcon(name);
                }

                // Sort key: resources use their type's integer value, cards use 11 and all other
                // categories use 10; callers sort ascending on it.
                switch (rewardInfo.Category)
                {
                    case RewardInfos.RewardCategory.Resource:
                    case RewardInfos.RewardCategory.CapacityPercentage:
                        var uInfo = rewardInfo.Infos as ResourceRewardInfos;
                        current.order = uInfo.type.ToInt();
                        break;
                    case RewardInfos.RewardCategory.Card:
                    case RewardInfos.RewardCategory.VanguardAtkCard:
                    case RewardInfos.RewardCategory.VanguardDefCard:
                        current.order = 11;
                        break;
                    default:
                        current.order = 10;
                        break;
                }
                l.Add(current);
            }

            // Runs for both new and existing entries, so a new entry starts at 0 and ends with
            // this reward's quantity.
            current.amount += rewardInfo.GetRealQuantityToReward(qty, Scene);
        }

        /// <summary>
        /// Reloads every table the lottery reads; Init passes the reward table name to the base
        /// class. The cost lists are cleared only when their table exists, so a missing table keeps
        /// the previous rows, and row order decides which opening each price applies to.
        /// </summary>
        private void loadSiegeData()
        {
            Init("ChestRewards");
            
            database.Tables.TryGetValue("ChestContent", out prizeTypePercentageTable);
            database.Tables.TryGetValue("NumberOfRewardsPerChest", out numberOfPrizeTable);

            Table openTable;
            if (database.Tables.TryGetValue("OpeningCost", out openTable))
            {
                ChestOpeningDescriptionKey.Clear();
                ChestOpeningPrice.Clear();
                foreach (object[] row in openTable.Rows)
                {
                    var Description = (row[openTable.GetFieldIndex("Description")] as string).Trim();
                    ChestOpeningDescriptionKey.Add(Description);
                    var price = new List<CurrencyAmount>();
                    // InvariantCulture keeps the number parsing independent of the device locale;
                    // each row yields a single-currency price.
                    price.Add(new CurrencyAmount() { Currency = (row[openTable.GetFieldIndex("Currency")] as string).Trim(), Amount = Convert.ToInt32(row[openTable.GetFieldIndex("OpeningCost")], System.Globalization.CultureInfo.InvariantCulture) });
                    ChestOpeningPrice.Add(price);
                }
            }

            Table resetTable;
            if (database.Tables.TryGetValue("ResetChestCost", out resetTable))
            {
                ChestsResetPrice.Clear();
                foreach (object[] row in resetTable.Rows)
                {
                    ChestsResetPrice.Add(new CurrencyAmount() { Currency = (row[resetTable.GetFieldIndex("Currency")] as string).Trim(), Amount = Convert.ToInt32(row[resetTable.GetFieldIndex("Amount")], System.Globalization.CultureInfo.InvariantCulture) });
                }
            }

            // Cleared so later resets stop reloading until the flag is set again.
            reloadSiegeDataOnNextReset = false;
        }

        /// <summary>
        /// Sets the reload flag; returns false without setting it when this.Command refuses the
        /// call.
        /// </summary>
        [RPC]
        bool setReloadSiegeDataOnNextReset()
        {
            if (!this.Command("setReloadSiegeDataOnNextReset"))
                return false;

            reloadSiegeDataOnNextReset = true;
            return true;
        }

        /// <summary>
        /// On CRM expiry outside headless mode, defers the table reload to the next reset, so
        /// prices and weights change only at a reset.
        /// </summary>
        private void CRM_OnExpiry(CRMComponent crmComponent)
        {
            if (!Scene.Headless)
            {
                setReloadSiegeDataOnNextReset();
            }
        }

        /// <summary>
        /// Tables must load before InitPromoChest and before any opening reads the price lists.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();
            loadSiegeData();
            InitPromoChest();
        }

        /// <summary>
        /// Resolves collaborators, registers the HUD callbacks and subscribes to event and CRM
        /// notifications. PromoChest and blockDone are cleared so a restart begins with no stale
        /// promo or popup block. ParseInfos rebuilds the reward infos, and ?. skips lists that are
        /// still null before the first reset.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            var gameplay = Scene.GetGameplay();
            hud = gameplay.GetComponent<HUDComponent>();
            buildControls = gameplay.GetComponent<BuildPhaseControlsComponent>();
            PromoChest = null;
            blockDone = false;
            currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
            upgrade = GetComponent<BuildingUpgradeComponent>();

            if (hud != null)
            {
                hud.OverrideNativeFunction("NativeGetLotteryInfos", new Func<object>(this.NativeGetLotteryInfos), true);
                hud.OverrideNativeFunction("NativeLotteryOpenChest", new Action<int>(this.NativeLotteryOpenChest), true);
                hud.OverrideNativeFunction("NativeLotteryRefresh", new Action(this.NativeLotteryRefresh), true);
                hud.OverrideNativeFunction("NativeLotteryClose", new Action(this.NativeLotteryClose), true);
                hud.OverrideNativeFunction("NativeGetTavernRemainingTime", new Func<string>(this.NativeGetTavernRemainingTime), true);
                hud.OverrideNativeFunction("NativeGetTavernPromoTimer", new Func<string>(this.NativeGetTavernPromoTimer), true);
                hud.OverrideNativeFunction("NativeGuildBubbleReleased", new Func<int, bool>(this.NativeGuildBubbleReleased), false);

                var lootChests = PlayerProfileSceneExtentions.GetPlayer(Scene, false)?.GetComponent<LootChestsComponent>();
                if (lootChests != null)
                    lootChests.OnFinishLootChestFlow += lootChests_OnFinishLootChestFlow;
            }

            // Every new batch of time-limited events re-runs InitPromoChest to pick up a promo
            // chest that started or changed.
            Scene.TimeLimitedEvents.OnReceiveEvents += TimeLimitedEvents_OnReceiveEvents;

            if (Scene != null && Scene.CRM != null)
                Scene.CRM.OnCRMExpiry += CRM_OnExpiry;

            GrandPrizeReward?.ForEach(x => x.ParseInfos(Scene));
            SecondPrizeReward?.ForEach(x => x.ParseInfos(Scene));
        }

        /// <summary>
        /// Undoes OnStart: hides the bubbles, removes the HUD overrides and detaches the handlers.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            HideBubble();
            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeGetLotteryInfos");
                hud.RemoveNativeFunctionOverride("NativeLotteryOpenChest");
                hud.RemoveNativeFunctionOverride("NativeLotteryRefresh");
                hud.RemoveNativeFunctionOverride("NativeLotteryClose");
                hud.RemoveNativeFunctionOverride("NativeGetTavernRemainingTime");
                hud.RemoveNativeFunctionOverride("NativeGetTavernPromoTimer");
                // This override is removed by delegate rather than by name.
                hud.RemoveNativeFunctionOverride(new Func<int, bool>(this.NativeGuildBubbleReleased));

                var lootChests = PlayerProfileSceneExtentions.GetPlayer(Scene, false)?.GetComponent<LootChestsComponent>();
                if (lootChests != null)
                    lootChests.OnFinishLootChestFlow -= lootChests_OnFinishLootChestFlow;

                if (Scene != null && Scene.CRM != null)
                    Scene.CRM.OnCRMExpiry -= CRM_OnExpiry;
            }

            Scene.TimeLimitedEvents.OnReceiveEvents -= TimeLimitedEvents_OnReceiveEvents;
        }

        /// <summary>
        /// Runs the daily reset only in the build phase, once more than a day has passed since
        /// LastResetTimestamp; after a reset at 06:00 it fires after 06:00 the next day.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                //If chests are not reset after 24 hr pause, reset the chests.
                if (Scene.Commander.TimeStamp - LastResetTimestamp > TimeSpan.FromDays(1.0))
                {
                    ResetGacha(true);
                }
            }
        }

        /// <summary>
        /// In the build phase a bubble is shown when the building is not the selected target and is
        /// neither upgrading nor showing its upgrade-complete bubble; otherwise it is hidden.
        /// Outside the build phase the bubbles are left as they are.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && hud != null)
            {
                if (buildControls.TargetObject != GameObject && upgrade != null && !upgrade.Upgrading && !upgrade.ShowUpgradeCompletedBubble)
                    ShowBubble();
                else
                    HideBubble();
            }
        }

        /// <summary>
        /// HUD handler for bubble taps. It returns false for another building's bubble id, while
        /// unlock popups are showing, or while the HUD blocks bubble taps; otherwise it opens the
        /// menu.
        /// </summary>
        private bool NativeGuildBubbleReleased(int bubbleID)
        {
            if (bubbleID != GetComponent<IdComponent>().ComponentId)
                return false;

            var unlockNotification = PlayerProfileSceneExtentions.GetPlayer(Scene, false)?.GetComponent<UnlockNotificationComponent>();
			
            if ((unlockNotification != null && unlockNotification.ShowingPopups) || (hud != null && hud.ShouldBlockTapOnBubbles))
                return false;
			
            ShowMenu();

            return true;
        }

        public void HideBubble()
        {
            HidePromoBubble();
            HideInfoBubble();
        }

        /// <summary>
        /// Shows one of two bubbles above the building: the promo bubble while a promo chest
        /// exists, otherwise the info bubble. Each is created once and then moved and rescaled on
        /// later calls, and the other one is disposed.
        /// </summary>
        public void ShowBubble()
        {
            var screenPos = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
            if (HasPromoChest)
            {
                var elementScale = hud.GetElementScale(hud.ScaleUpgradeCompletedBubble);
                if (promoBubble == null)
                {
                    var id = GetComponent<IdComponent>().ComponentId;
                    // isClickable is false while the selected building is being moved.
                    promoBubble = hud.CreateFloatingElement("SHOW_RESOURCE_BUBBLE", id, new { id = GetComponent<IdComponent>().ComponentId, resourceIndex = 23, x = screenPos.X, y = screenPos.Y, scale = elementScale, isClickable = (buildControls == null || buildControls.Target == null || !buildControls.Target.TargetBuildingPlacement.IsMoving), flag = false });
                }
                else
                {
                    promoBubble.Character.ScreenPosition = screenPos;
                    promoBubble.Character.Scale = new Vector2(elementScale, elementScale);
                }
                HideInfoBubble();
            }
            else
            {
                var elementScale = hud.GetElementScale(hud.ScaleForgeBubble);
                if (infoBubble == null)
                {
                    var id = GetComponent<IdComponent>().ComponentId;
                    infoBubble = hud.CreateFloatingElement("SHOW_INFO_BUBBLE", id, new { id = id, text = "menu.Tavern_Prompt", x = screenPos.X, y = screenPos.Y, scale = elementScale, is_promo = true });
                }
                else
                {
                    infoBubble.Character.ScreenPosition = screenPos;
                    infoBubble.Character.Scale = new Vector2(elementScale, elementScale);
                }
                HidePromoBubble();
            }
        }

        /// <summary>
        /// Disposing and nulling the bubble makes the next ShowBubble create it again.
        /// </summary>
        void HideInfoBubble() { if (infoBubble != null) { infoBubble.Dispose(); infoBubble = null; } }
        void HidePromoBubble() { if (promoBubble != null) { promoBubble.Dispose(); promoBubble = null; } }
        
        /// <summary>
        /// Takes the first in-progress TavernPromoChest, or null. A different event id re-arms
        /// PromoPrizeOpened, a new revision of the same event only updates the revision, and both
        /// cases notify listeners. The same id and revision change nothing and send no
        /// notification. With no event the stored id and revision are kept.
        /// </summary>
        void InitPromoChest()
        {
            PromoChest = Scene.TimeLimitedEvents.GetInProgressEvents<TavernPromoChest>().FirstOrDefault();
            if (PromoChest != null)
            {
                bool notif = true;
                if (PromoChestEventId != PromoChest.Id)
                {
                    PromoPrizeOpened = false;
                }
                else
                {
                    if (PromoChestEventRevision != PromoChest.Revision)
                    {
                        PromoChestEventRevision = PromoChest.Revision;
                    }
                    else
                    {
                        notif = false;
                    }
                }
                PromoChestEventId = PromoChest.Id;
                PromoChestEventRevision = PromoChest.Revision;
                if (notif)
                {
                    if (OnLotteryPromoChangesReceived != null)
                    {
                        OnLotteryPromoChangesReceived(this, new LotteryPromoArgs(PromoChestEventId, PromoChestEventRevision));
                    }
                }
            }
        }

        void TimeLimitedEvents_OnReceiveEvents(object sender, EventArgs arg)
        {
            InitPromoChest();
        }

        /// <summary>
        /// Releases the lock OpenChest takes, allowing the next opening once the loot chest flow
        /// has finished.
        /// </summary>
        private void lootChests_OnFinishLootChestFlow(object sender, EventArgs e)
        {
            lockChest = false;
        }

        /// <summary>
        /// Formats the time left until the next reset for the HUD.
        /// </summary>
        public string NativeGetTavernRemainingTime()
        {
            var timeLeft = getRemainingTime;
            if (timeLeft.HasValue)
            {
                return DateTimeUtil.FormatTime(Time.FromSeconds((float)timeLeft.Value.TotalSeconds), true);
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// While the promo's time left is zero or less, every poll dispatches TLE_TIMER_OVER and
        /// still returns the formatted time.
        /// </summary>
        public string NativeGetTavernPromoTimer()
        {
            if (HasPromoChest)
            {
                if (PromoChest.TimeLeft.TotalSeconds <= 0d)
                {
                    hud.DispatchEvent("TLE_TIMER_OVER", new { id = PromoChest.Id });
                }
                return DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToSingle(PromoChest.TimeLeft.TotalSeconds, CultureInfo.InvariantCulture)), true);
            }
            return string.Empty;
        }

        public void NativeLotteryOpenChest(int chest) { OpenChest(chest); }

        public void NativeLotteryRefresh() { refreshButtonPushed(); }        
        
        public void NativeLotteryClose() { BlockPopups(false); }

        /// <summary>
        /// lockChest stops new openings while the loot flow is shown; blockDone records that popups
        /// are already blocked.
        /// </summary>
        bool lockChest = false;
        bool blockDone = false;
        /// <summary>
        /// Blocks or unblocks unlock popups. A second block while already blocked returns false
        /// without calling the notification component, while unblocking always goes through and
        /// clears blockDone.
        /// </summary>
        [RPC]
        private bool BlockPopups(bool block)
        {
            if (!this.Command("BlockPopups", block))
                return false;

            if (block && blockDone)
                return false;

            PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<UnlockNotificationComponent>()?.SetPopupBlockingImmediately(block);
            blockDone = block;
            return true;
        }

        /// <summary>
        /// Paid refresh. Currency is checked before Command, so a failed check sends no command. It
        /// blocks popups and reports the shortfall as the first reset amount minus gems, e.g. a
        /// price of 50 with 20 gems gives 30. On success it charges the whole reset list, runs a
        /// non-daily reset and counts the refresh.
        /// </summary>
        [RPC]
        private bool refreshButtonPushed()
        {
            if (currencyManager == null || !currencyManager.HasCurrency(ChestsResetPrice))
            {
                var player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
                if (player != null)
                {
                    var playerProfile = player.GetComponent<PlayerProfileComponent>();
                    int howMuch = ChestsResetPrice[0].Amount - playerProfile.Gems;
                    PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<UnlockNotificationComponent>()?.SetPopupBlockingImmediately(true);
                    playerProfile.DispatchEventNoGems(howMuch);
                }
                return false;
            }

            if (!this.Command("refreshButtonPushed"))
                return false;

            currencyManager.RemoveCurrency(ChestsResetPrice);
            ResetGacha(false, true);

            PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>().TavernTotalRefresh++;

            return true;
        }

        /// <summary>
        /// Builds the menu object and returns null during tavern maintenance. Price and description
        /// come from row NumberOfChestsOpened, so OpeningCost needs a row for every count from 0 to
        /// 5 and ResetChestCost at least one row. The grand and second reward lists must already
        /// have been set by a reset.
        /// </summary>
        public Object NativeGetLotteryInfos()
        {
            if (MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.Tavern))
                return null;

            var unlockToBeDisplayed = new List<object>();
            List<TavernRewardFlashData> listGrand = new List<TavernRewardFlashData>();
            List<TavernRewardFlashData> listSecond = new List<TavernRewardFlashData>();
            List<TavernRewardFlashData> promoList = new List<TavernRewardFlashData>();

            for (int i = 0; i < OpenedChests.Count; ++i)
            {
                // One entry per slot; possible is true for a closed slot.
                unlockToBeDisplayed.Add(new { possible = !OpenedChests[i], chestNumber = i });
            }

            foreach (var rwd in GrandPrizeReward)
            {
                addRewardToList(listGrand, rwd.Name, rwd.Qty, rwd.Infos);
            }
            listGrand.Sort((x, y) => x.order.CompareTo(y.order));

            foreach (var rwd in SecondPrizeReward)
            {
                addRewardToList(listSecond, rwd.Name, rwd.Qty, rwd.Infos);
            }
            listSecond.Sort((x, y) => x.order.CompareTo(y.order));

            if (HasPromoChest)
            {
                foreach (var rwd in PromoChest.Items)
                {
                    addRewardToList(promoList, rwd.Item1, rwd.Item2, Reward.GetInfos(Scene, rwd.Item1, rwd.Item2));
                }
                promoList.Sort((x, y) => x.order.CompareTo(y.order));
            }

            int nbChestOpened = NumberOfChestsOpened;

            List<CurrencyAmount> price = ChestOpeningPrice[nbChestOpened];

            bool hasOpeningCurrency = currencyManager != null && currencyManager.HasCurrency(price);
            bool hasRefreshCurrency = currencyManager != null && currencyManager.HasCurrency(ChestsResetPrice);

            var lootDescKey = ChestOpeningDescriptionKey[nbChestOpened];

            // Localization key is "menu." plus the row's description key, formatted with the
            // amount of the price's first currency.
            var refreshDesc = LocalizationManager.FormatString("menu." + lootDescKey, price[0].Amount);

            return new
            {
                Gems = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>().Gems : 0,
                refreshDesc = refreshDesc,
                openCost = new { hasCurrency = hasOpeningCurrency, price = price },
                resetCost = new { currency = ChestsResetPrice[0].Currency, amount = ChestsResetPrice[0].Amount, hasCurrency = hasRefreshCurrency },
                unlockToBeDisplayed = unlockToBeDisplayed,
                grandPrize = new { opened = GrandPrizeOpened, unlocks = listGrand },
                secondPrize = new { opened = SecondPrizeOpened, unlocks = listSecond },
                promotitle = (HasPromoChest ? PromoChest.Title : ""),
                promodescription = (HasPromoChest ? PromoChest.Description : ""),
                promoUnlocksBg = promoList,
                promoOpened = PromoPrizeOpened,
                promoOneTimeInformation = (HasPromoChest ? PromoChest.OneTimeText : "")
            };
        }

        /// <summary>
        /// Sets iPrizeType first so GetChance reads this prize's column during the draw, then asks
        /// the base class for the number of random rewards given by ChooseNumberOfRewards.
        /// </summary>
        public List<Reward> GetNewPrize(PrizeType pt)
        {
            iPrizeType = pt;
            bool rareEffect = false;
            int nbRewards = ChooseNumberOfRewards(pt);
            return GetRandomRewards(nbRewards, rareEffect);
        }

        private bool rewardContainsRandomOrbs(List<Reward> l)
        {
            return l.Any(x => x.Name == "Orb_RandomOrb");
        }

        /// <summary>
        /// Chance weight of a reward row for the current prize type, read from the column named in
        /// prizesNames; it stays 0 unless TryConvert writes a value.
        /// </summary>
        protected override int GetChance(object[] reward, Table table)
        {
            int chance = 0;
            Database.TryConvert<int>(reward[table.GetFieldIndex(prizesNames[(int)iPrizeType])], ref chance);
            return chance;
        }

        /// <summary>
        /// Adds a tavern-level filter to the base validity check. A row is kept when upgrade.Level
        /// lies between its min and max; the defaults are 1 and HighestLevel when a column is
        /// absent. A row for levels 3 to 5 is kept at level 4 and dropped at level 6. Indexes are
        /// taken from the first table seen and reused.
        /// </summary>
        protected override IEnumerable<object[]> CheckSpecificValidityConditions(IEnumerable<object[]> validRows, Table table, GameObject currentPlayer)
        {
            if (minTavernLevelFieldIndex == -1)
                minTavernLevelFieldIndex = table.GetFieldIndex("MinTavernLevelRequired");

            if (maxTavernLevelFieldIndex == -1)
                maxTavernLevelFieldIndex = table.GetFieldIndex("MaxTavernLevelRequired");

            return base.CheckSpecificValidityConditions(validRows, table, currentPlayer)
                .Where(x =>
                {
                    var minLevel = 1;
                    if (minTavernLevelFieldIndex != -1)
                        minLevel = Convert.ToInt32(x[minTavernLevelFieldIndex], System.Globalization.CultureInfo.InvariantCulture);

                    var maxLevel = upgrade.HighestLevel;
                    if (maxTavernLevelFieldIndex != -1)
                        maxLevel = Convert.ToInt32(x[maxTavernLevelFieldIndex], System.Globalization.CultureInfo.InvariantCulture);

                    return upgrade.Level >= minLevel && upgrade.Level <= maxLevel;
                });
        }

        /// <summary>
        /// Opens one slot, rejecting out-of-range or already-open positions, missing currency once
        /// the free opening is used, and any opening while the lock is held. The price row is the
        /// number of chests already open: if the first chest used the free opening, the second
        /// costs row 1. After a paid refresh the free flag stays set, so even the first chest costs
        /// row 0.
        /// </summary>
        [RPC]
		public bool OpenChest(int chestPosition)
		{
			if (chestPosition < 0 || chestPosition >= MaxNumberOfChests)
				return false;

			if (OpenedChests[chestPosition] == true)
				return false;

			// Check resources
			int nbChestsOpened = NumberOfChestsOpened;
			// The free opening skips this check; the shortfall shown is the first price amount
			// minus the player's gems.
			if (UsedFreeOpeningToday == true && !currencyManager.HasCurrency(ChestOpeningPrice[nbChestsOpened]))
			{
                var player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
                if (player != null)
                {
                    var playerProfile = player.GetComponent<PlayerProfileComponent>();
                    int howMuch = ChestOpeningPrice[nbChestsOpened][0].Amount - playerProfile.Gems;
                    playerProfile.DispatchEventNoGems(howMuch);
                }
                return false;
			}

			if (lockChest == true)
				return false;

			if (!this.Command("OpenChest", chestPosition))
				return false;

            // Only non-headless scenes take the lock, and lootChests_OnFinishLootChestFlow
            // releases it.
            if(!Scene.Headless)
                lockChest = true;
            BlockPopups(true);

            List<CurrencyAmount> cost = null;
			if (UsedFreeOpeningToday == true)
			{
				cost = ChestOpeningPrice[nbChestsOpened];
				currencyManager.RemoveCurrency(cost);
			}
			else
				UsedFreeOpeningToday = true;

			// The prize is chosen before the chest is marked open, so ChooseChestType reads the
			// same count that was used for the price.
			iPrizeType = ChooseChestType();
			OpenedChests[chestPosition] = true;

			// A promo can only replace a basic prize, and unless it is rewinnable only until it
			// has been won once for the current event. A PromoChance of 30 wins when the roll is
			// below 30.
			if (HasPromoChest && PromoChest.PromoChance > 0 && iPrizeType == PrizeType.BasicPrize)
			{
				if ((PromoChest.IsRewinable == true || !PromoPrizeOpened) && PromoChest.PromoChance > Scene.Commander.Random.Next(0, 100))
				{
					iPrizeType = PrizeType.PromoPrize;
				}
			}

			// These flags are cleared only by a reset, so a won grand or second prize drops out of
			// ChooseChestType for the rest of the cycle.
			GrandPrizeOpened |= (iPrizeType == PrizeType.GrandPrize);
			SecondPrizeOpened |= (iPrizeType == PrizeType.SecondPrize);
			PromoPrizeOpened |= (iPrizeType == PrizeType.PromoPrize);
			//grab rewards from type
			List<Reward> rewards = null;
			// Grand and second prizes hand out the lists rolled at the last reset, the promo
			// builds rewards from the event items, and a basic prize rolls new rewards now.
			if (iPrizeType == PrizeType.GrandPrize)
				rewards = GrandPrizeReward;
			else if (iPrizeType == PrizeType.SecondPrize)
				rewards = SecondPrizeReward;
			else if (iPrizeType == PrizeType.PromoPrize)
				rewards = PromoChest.Items.SelectMany(x => Reward.CreateRewards(x.Item2, x.Item1, "", Reward.FromType.Loot, Scene)).ToList();
			else
				rewards = GetNewPrize(PrizeType.BasicPrize);
			//present rewards in flash

			var lootChests = PlayerProfileSceneExtentions.GetPlayer(Scene, false)?.GetComponent<LootChestsComponent>();
			if (lootChests != null)
			{
				lootChests.AddLootChestWithRewardList(rewards, null, LootChestsComponent.LootChestType.Tavern, true, false, null, null);
				lootChests.ShowLootChestMenu(LootChestsComponent.LootChestType.Tavern);
			}

			//busy until everything is resolved
			if (OnChestOpened != null)
				OnChestOpened(this, new ChestOpenedArgs(cost, NumberOfChestsOpened));

			// Release when all the chests are opened
			if (NumberOfChestsOpened >= MaxNumberOfChests)
			{
				// This reset runs after OnChestOpened, so its handlers see a count of 6, and being
				// non-daily it leaves the free-opening flag set.
				ResetGacha(false);
			}

			// Achievements
			PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<AchievementComponent>().RefreshAchievement(false);

			// Update player stats
			var profile = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>();
			// Lifetime counters on the player profile, updated for every successful opening, paid
			// or free.
			profile.TavernTotalOpenedChests++;
			profile.GetTracker(PlayerProfileComponent.TrackerId.TavernChestsOpened).Register();

			return true;
		}


		/// <summary>
		/// Candidates are grand, second and basic in that order, skipping prizes already won, with
		/// weights from the ChestContent row whose OpeningNumber equals NumberOfChestsOpened. Each
		/// candidate gets its own roll, and the first weight above its roll wins. With weights 5
		/// and 20, grand wins on a roll below 5, otherwise second wins on its own roll below 20,
		/// otherwise basic. Basic is also the fallback.
		/// </summary>
		PrizeType ChooseChestType()
		{
			List<Tuple<PrizeType, int>> pts = new List<Tuple<PrizeType, int>>();
			if (!GrandPrizeOpened)
			{
				pts.Add(new Tuple<PrizeType, int>(PrizeType.GrandPrize, Convert.ToInt32(prizeTypePercentageTable.GetCellByFieldValue<int>("OpeningNumber", NumberOfChestsOpened, "WeightGrandChest"), CultureInfo.InvariantCulture)));
			}
			if (!SecondPrizeOpened)
			{
				pts.Add(new Tuple<PrizeType, int>(PrizeType.SecondPrize, Convert.ToInt32(prizeTypePercentageTable.GetCellByFieldValue<int>("OpeningNumber", NumberOfChestsOpened, "WeightSecondaryChest"), CultureInfo.InvariantCulture)));
			}
			pts.Add(new Tuple<PrizeType, int>(PrizeType.BasicPrize, Convert.ToInt32(prizeTypePercentageTable.GetCellByFieldValue<int>("OpeningNumber", NumberOfChestsOpened, "WeightBasicChest"), CultureInfo.InvariantCulture)));

			for (int m_chest_Counter = 0; m_chest_Counter < pts.Count; m_chest_Counter++)
			{
				int m_chest_Weight = pts[m_chest_Counter].Item2;
				int randomWeight = Scene.Commander.Random.Next(0, 100);
				if (m_chest_Weight > randomWeight)
				{
					return pts[m_chest_Counter].Item1;
				}
			}

			return PrizeType.BasicPrize;
		}

        /// <summary>
        /// Reward count from the NumberOfRewardsPerChest row whose ChestName matches the prize's
        /// name.
        /// </summary>
        int ChooseNumberOfRewards(PrizeType pt)
        {
            return Convert.ToInt32(numberOfPrizeTable.GetCellByFieldValue<string>("ChestName", prizesNames[(int)pt], "NumberOfRewards"), System.Globalization.CultureInfo.InvariantCulture);
        }

		/// <summary>
		/// A daily reset re-arms the free opening; other resets notify the HUD instead. Both clear
		/// the slots and roll new grand and second rewards. OnRefreshLottery fires only for
		/// non-daily resets and OnResetGachaDaily only for daily ones, neither in headless mode.
		/// </summary>
		public void ResetGacha(bool dailyReset, bool isRefreshButtonPushed = false)
		{
			if (dailyReset)
			{
				UsedFreeOpeningToday = false;
			}
			else
			{
				if (!Scene.Headless)
				{
					if (hud != null)
						hud.DispatchEvent("NOTIFY_LOTTERY_REFRESHED");
				}
			}
			
			// Reloading replaces the rows of the price and description lists with the rows read
			// again, so the newly loaded rows are used from then on.
			if (reloadSiegeDataOnNextReset)
                loadSiegeData();

            // Anchors to 06:00 of the timestamp's date, stepping back a day when earlier: at 03:00
            // this gives 06:00 of the previous day, and at 14:00 it gives 06:00 of the same day.
            LastResetTimestamp = Scene.Commander.TimeStamp.Date + TimeSpan.FromHours(6);
			if (Scene.Commander.TimeStamp < LastResetTimestamp)
			{
				LastResetTimestamp -= TimeSpan.FromDays(1);
			}

			// Captured before the slots are cleared so OnRefreshLottery reports the count from
			// before the reset.
			int nbChestsOpenedBeforeReset = NumberOfChestsOpened;
			for (int i = 0; i < OpenedChests.Count; i++)
			{
				OpenedChests[i] = false;
			}

			GrandPrizeReward = GetNewPrize(PrizeType.GrandPrize);
			SecondPrizeReward = GetNewPrize(PrizeType.SecondPrize);

            if (OnRefreshLottery != null && !Scene.Headless && !dailyReset)
                OnRefreshLottery(this, new RefreshLotteryArgs(ChestsResetPrice[0].Amount, isRefreshButtonPushed), nbChestsOpenedBeforeReset);

            if (OnResetGachaDaily != null && !Scene.Headless && dailyReset)
                OnResetGachaDaily();

            // Cleared after GetNewPrize and the events, so handlers still see the previous cycle's
            // flags.
            GrandPrizeOpened = false;
			SecondPrizeOpened = false;
		}

		/// <summary>
		/// Opens the lottery menu through the HUD, except in headless mode or during tavern
		/// maintenance.
		/// </summary>
		public void ShowMenu()
		{
			if (!Scene.Headless && !MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.Tavern))
			{
				if (hud != null)
					hud.DispatchEvent("SHOW_LOTTERY_MENU");
			}
		}

        /// <summary>
        /// Runs a daily reset at once, re-arming the free opening; returns false when this.Command
        /// refuses the call.
        /// </summary>
        [RPC]
        public bool cheatResetGacha()
        {
            if (!this.Command("cheatResetGacha"))
                return false;

            ResetGacha(true);
            return true;
        }
    }
}
