/*
 * Runs the daily-reward logic of a marketplace building on top of DailyRewardComponent. Reward
 * table rows are filtered by the building's upgrade level, weighted by a "Weight" column, and
 * claimed through an RPC that adds VIP bonus rewards and a rune boost. While the build phase is
 * active, a floating HUD bubble is shown when rewards are pending. OnStart must run before the
 * other members: it fetches the upgrade and build-control components and registers the HUD native
 * functions and menu listeners, which OnStop removes again. A confirmed upgrade moves the reward
 * timer back one day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using Game.Components.Utils;

namespace Game
{
    [Component("Game Specific/Buildings/Marketplace", false)]
    [KeepInHeadlessMode(true)]
    class MarketplaceComponent : DailyRewardComponent
    {
        /// <summary>
        /// Fetched in OnStart. The level filter, OnUpdate and OnStop all read it, so the building
        /// is expected to carry a BuildingUpgradeComponent.
        /// </summary>
        private BuildingUpgradeComponent upgrade;
        /// <summary>
        /// Build controls of the gameplay object; while this is null, OnUpdate always hides the
        /// claim bubble.
        /// </summary>
        private BuildPhaseControlsComponent buildControls = null;

        [LocalizationString]
        public string InfoBubbleStringId { get; set; }

        [LocalizationString]
        public string NewRewardTimerStringId { get; set; }

        public static readonly string NOTIFICATION_DAILY_REWARD = "notification_daily_reward";

        /// <summary>
        /// Raised by OnRewardsCollected with the list of rewards that were just claimed.
        /// </summary>
        public event EventHandler<DailyRewardArgs> OnDailyRewardCollect;

        [DisplayableParameter("MarketplaceUpgrade")]
        [DoNotSerialize]
        public int MarketplaceUpgrade { get; private set; }

        /// <summary>
        /// One day after the last reward check; for example, a check at 10:00 gives 10:00 on the
        /// next day.
        /// </summary>
        public DateTime NextVideoTime
        {
            get
            {
                return LastRewardChecked + TimeSpan.FromDays(1.0);
            }
        }

        /// <summary>
        /// Time left before NextVideoTime, measured against the commander timestamp, or null once
        /// that time has been reached. For example, at 16:00 with NextVideoTime at 10:00 tomorrow,
        /// the result is 18 hours.
        /// </summary>
        public TimeSpan? NextVideoIn
        {
            get
            {
                if (Scene.Commander.TimeStamp < NextVideoTime)
                {
                    return NextVideoTime - Scene.Commander.TimeStamp;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Carries the collected rewards to OnDailyRewardCollect subscribers; it keeps the given
        /// sequence reference as is.
        /// </summary>
        public class DailyRewardArgs : RoutedEventArgs
        {
            public IEnumerable<Reward> Rewards { get; private set; }

            public DailyRewardArgs(IEnumerable<Reward> rewards)
            {
                Rewards = rewards;
            }
        }

        /// <summary>
        /// The base start runs first, then the reward setup; the HUD registrations come last.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            Init("DailyRewards");

            buildControls = Scene.GetGameplay()
                .GetComponent<BuildPhaseControlsComponent>();

            upgrade = GetComponent<BuildingUpgradeComponent>();
            // Paired with the unsubscription in OnStop.
            upgrade.UpgradeConfirmed += OnUpgradeConfirmed;

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            // Without a HUD component, none of the native functions or menu listeners are
            // registered.
            if (hud != null)
            {
                hud.OverrideNativeFunction("NativeGetDailyRewards", new Func<object>(NativeGetDailyRewards), true, false);
                hud.OverrideNativeFunction("NativeClaimDailyRewards", new Action<string>(NativeClaimDailyRewards), true, false);
                hud.OverrideNativeFunction("NativeGetRemainingTimeForRewardsTimer", new Func<string>(NativeGetRemainingTimeForRewardsTimer), true, false);
                hud.AddEventListener("REWARDS_MENU_OPEN", new Action<Dictionary<string, object>>(RewardsMenuOpened));
                hud.AddEventListener("REWARDS_MENU_CLOSED", new Action<Dictionary<string, object>>(RewardsMenuClosed));
            }
        }

        /// <summary>
        /// Undoes the OnStart subscription and registrations.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            upgrade.UpgradeConfirmed -= OnUpgradeConfirmed;

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeGetDailyRewards");
                hud.RemoveNativeFunctionOverride("NativeClaimDailyRewards");
                hud.RemoveNativeFunctionOverride("NativeGetRemainingTimeForRewardsTimer");
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(RewardsMenuOpened));
                hud.RemoveEventListener(new Action<Dictionary<string, object>>(RewardsMenuClosed));
            }

            // Disposes any visible bubble so it does not remain after the component stops.
            HideClaimRewardText();
        }

        /// <summary>
        /// Decides the bubble only during the Build phase. In any other phase the bubble keeps
        /// whatever state it had, and headless scenes never touch it.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.Headless)
                return;

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                // The bubble shows when rewards are pending, this building is not the selected
                // target, no selected building is being moved, this building is not destroyed, and
                // the upgrade component exists, is not upgrading and is not showing its completed
                // bubble.
                bool showText =
                    DailyRewards.Count > 0
                    && buildControls != null
                    && buildControls.TargetObject != GameObject
                    && (buildControls.TargetObject == null || !buildControls.Target.TargetBuildingPlacement.IsMoving)
                    && !GetComponent<BuildingComponent>().IsDestroyed
                    && !(upgrade == null || upgrade.Upgrading || upgrade.ShowUpgradeCompletedBubble);
                if (showText)
                {
                    ShowClaimRewardText();
                }
                else
                {
                    HideClaimRewardText();
                }
            }
        }

        /// <summary>
        /// The weight comes from the row's "Weight" column. The value starts at 0, and that 0 is
        /// returned if TryConvert does not set it.
        /// </summary>
        protected override int GetChance(object[] reward, Ixtarex.Engine.Database.Table table)
        {
            int chance = 0;
            Ixtarex.Engine.Database.TryConvert(reward[table.GetFieldIndex("Weight")], ref chance);
            return chance;
        }

        /// <summary>
        /// Cached column indices; -1 means not yet looked up. A missing column keeps -1, so the
        /// lookup is repeated and the default bound is used instead.
        /// </summary>
        int minMarketplaceLevelFieldIndex = -1;
        int maxMarketplaceLevelFieldIndex = -1;

        /// <summary>
        /// Keeps base-valid rows whose level range contains the current level. The default bounds
        /// are 1 to HighestLevel. For example, at level 3 a row with range 2–4 is kept and a row
        /// with a minimum of 4 is dropped. Where is lazy, so upgrade.Level is read when the result
        /// is enumerated.
        /// </summary>
        protected override IEnumerable<object[]> CheckSpecificValidityConditions(IEnumerable<object[]> validRows, Ixtarex.Engine.Database.Table table, GameObject currentPlayer)
        {
            if (minMarketplaceLevelFieldIndex == -1)
                minMarketplaceLevelFieldIndex = table.GetFieldIndex("MinMarketplaceLevelRequired");
            if (maxMarketplaceLevelFieldIndex == -1)
                maxMarketplaceLevelFieldIndex = table.GetFieldIndex("MaxMarketplaceLevelRequired");
            return base.CheckSpecificValidityConditions(validRows, table, currentPlayer)
                .Where(x =>
                {
                    int minMarketplaceLevel = 1;
                    if (minMarketplaceLevelFieldIndex != -1)
                        minMarketplaceLevel = Convert.ToInt32(x[minMarketplaceLevelFieldIndex], System.Globalization.CultureInfo.InvariantCulture);
                    int maxMarketplaceLevel = upgrade.HighestLevel;
                    if (maxMarketplaceLevelFieldIndex != -1)
                        maxMarketplaceLevel = Convert.ToInt32(x[maxMarketplaceLevelFieldIndex], System.Globalization.CultureInfo.InvariantCulture);
                    return upgrade.Level >= minMarketplaceLevel && upgrade.Level <= maxMarketplaceLevel;
                });
        }

        /// <summary>
        /// Claims every pending reward whose Message equals id. It returns false when no such
        /// reward exists or the command fails; otherwise it returns the result of ClaimRewards.
        /// </summary>
        [RPC]
        protected bool GetDailyRewards(string id, bool useCardTemporaryStorage)
        {
            if (DailyRewards.Count == 0 || !DailyRewards.Any(x => x.Message == id))
                return false;

            // A false result from this.Command stops the claim before any reward is collected.
            if (!this.Command("GetDailyRewards", id, useCardTemporaryStorage))
            {
                return false;
            }

            // Several rewards may share one Message id, and all of them are claimed together.
            List<Reward> rewards = DailyRewards.Where(x => x.Message == id).ToList();

            // Apply VIP bonus
            VIPComponent vip = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<VIPComponent>() : null;
            if (vip != null)
            {
                rewards.AddRange(vip.GetDailyRewardsBonus());
            }

            // The boost is applied after the VIP bonus is added, so the bonus rewards are boosted
            // too. Qty is written back onto the same Reward objects that DailyRewards holds.
            RuneComponent playerRuneComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<RuneComponent>();
            RuneComponent.Rune rune = playerRuneComponent.GetRune(RuneComponent.Type.IncreaseDailyRewardContent);

            foreach (Reward reward in rewards)
            {
                bool isBoosted;
                reward.Qty = rune.GetBoostedValue(reward.Qty, out isBoosted);
            }

            return ClaimRewards(rewards, useCardTemporaryStorage, false);
        }

        /// <summary>
        /// Notifies C# subscribers first, then the HUD, when a HUD exists.
        /// </summary>
        protected override void OnRewardsCollected(List<Reward> collectedRewards)
        {
            if (OnDailyRewardCollect != null)
            {
                OnDailyRewardCollect(this, new DailyRewardArgs(collectedRewards));
            }

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.DispatchEvent("DAILY_REWARD_CLAIMED", null);
            }
        }

        /// <summary>
        /// The floating claim bubble; it is created on first show and set back to null when hidden.
        /// </summary>
        private HUDComponent.FloatingElement bubble;

        /// <summary>
        /// Called on every build-phase update: it creates the element once, then repositions and
        /// rescales it each frame so it follows the camera.
        /// </summary>
        private void ShowClaimRewardText()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud == null)
                return;

            // The building's world position plus its bubble offset, converted to a screen ratio.
            Vector2 bubblePosition = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
            float scale = hud.GetElementScale(hud.ScaleClaimRewardBubble);

            if (bubble == null)
            {
                int componentID = GetComponent<IdComponent>().ComponentId;
                // The element is keyed by the building's component id, which also serves as its
                // position value.
                bubble = hud.CreateFloatingElement("SHOW_INFO_BUBBLE", componentID, new { position = componentID, text = InfoBubbleStringId, x = bubblePosition.X, y = bubblePosition.Y, scale = scale, noZoom = true });
            }
            else
            {
                bubble.Character.ScreenPosition = bubblePosition;
                bubble.Character.Scale = new Vector2(scale, scale);
            }
        }

        private void HideClaimRewardText()
        {
            if (bubble != null)
            {
                bubble.Dispose();
                bubble = null;
            }
        }

        /// <summary>
        /// Asks the HUD to open the rewards menu; without a HUD it does nothing.
        /// </summary>
        public void ShowMenu()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_REWARDS_MENU", null);
            }
        }

        /// <summary>
        /// Returns the formatted time until NextVideoTime, or an empty string once it has passed.
        /// </summary>
        public string NativeGetRemainingTimeForRewardsTimer()
        {
            TimeSpan? timeSpan = NextVideoIn;
            if (timeSpan.HasValue)
            {
                return Components.Utils.DateTimeUtil.FormatTime(Time.FromSeconds((float)timeSpan.Value.TotalSeconds), true);
            }

            return "";
        }

        /// <summary>
        /// Builds the data the HUD uses for its rewards menu. "rewards" is always set, "bonus" only
        /// when the VIP component has bonus rewards, and "rewardTimer" only when nothing is
        /// pending. "video" is always set, either to an object or to null.
        /// </summary>
        public System.Object NativeGetDailyRewards()
        {
            Dictionary<string, System.Object> result = new Dictionary<string, System.Object>();

            RuneComponent playerRuneComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<RuneComponent>();
            RuneComponent.Rune rune = playerRuneComponent.GetRune(RuneComponent.Type.IncreaseDailyRewardContent);
            bool isBoosted = false;

            if (DailyRewards.Count > 0)
            {
                List<System.Object> resultRewardArray = new List<Object>();

                List<String> messageList = DailyRewards.Select(x => x.Message).Distinct().ToList();

                // Produces one entry per Message id, so rewards that share an id are shown as one
                // item.
                foreach (var item in DailyRewards.GroupBy(x => x.Message))
                {
                    List<Reward> groupRewards = item.ToList();
                    // A group counts as a card group if any one of its rewards is a card.
                    if (!groupRewards.Any(x => x.Infos.IsCard))
                    {
                        //------------
                        // Non-Card Reward
                        //------------
                        if (groupRewards[0].CanStore(Scene) == false)
                            continue;
                        string flashname = groupRewards[0].GetFlashName();
                        int quantity = groupRewards[0].GetRealQuantityToReward(Scene);
                        // The displayed quantity has the rune boost applied.
                        resultRewardArray.Add(new { message = item.Key, type = flashname, quantity = rune.GetBoostedValue(quantity, out isBoosted), rare = groupRewards[0].Infos.IsRare(Scene) });
                    }
                    else
                    {
                        //------------
                        // Card Reward
                        //------------          
                        CardManagerComponent cardManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CardManagerComponent>();
                        // Card groups sum their quantities. When every card is ultimate, the
                        // ultimate type is used and rare is true. For example, 3 cards with 1
                        // ultimate give "Card", while 3 ultimates give "UltimateCard".
                        int ultimateCount = groupRewards.Count(x => (x.Infos.Infos as CardRewardInfos).IsUltimateCard(Scene));
                        if (ultimateCount != groupRewards.Count())
                        {
                            String type = "";

                            // Categories other than these three leave the type empty.
                            switch (groupRewards[0].Infos.Category)
                            {
                                case RewardInfos.RewardCategory.Card:                             type = "Card";                     break;
                                case RewardInfos.RewardCategory.VanguardAtkCard: type = "VanguardCardAtk"; break;
                                case RewardInfos.RewardCategory.VanguardDefCard: type = "VanguardCardDef"; break;
                            }
                            resultRewardArray.Add(new { message = item.Key, type = type, quantity = rune.GetBoostedValue(groupRewards.Sum(x=>x.GetRealQuantityToReward(Scene)), out isBoosted), rare = false });
                        }
                        else
                        {
                            String type = "";
                            switch (groupRewards[0].Infos.Category)
                            {
                                case RewardInfos.RewardCategory.Card: type = "UltimateCard"; break;
                                case RewardInfos.RewardCategory.VanguardAtkCard: type = "VanguardCardAtkUltimate"; break;
                                case RewardInfos.RewardCategory.VanguardDefCard: type = "VanguardCardDefUltimate"; break;
                            }
                            resultRewardArray.Add(new { message = item.Key, type = type, quantity = rune.GetBoostedValue(groupRewards.Sum(x => x.GetRealQuantityToReward(Scene)), out isBoosted), rare = true });
                        }
                    }
                }

                result["rewards"] = resultRewardArray;

                // Apply VIP bonus
                VIPComponent vip = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<VIPComponent>() : null;
                if (vip != null)
                {
                    List<Reward> bonus = vip.GetDailyRewardsBonus();
                    if (bonus.Count > 0)
                    {
                        result["bonus"] = bonus.Select(x => new
                        {
                            type = x.GetFlashName(),
                            quantity = rune.GetBoostedValue(x.GetRealQuantityToReward(Scene), out isBoosted),
                            rare = x.Infos.IsRare(Scene),
                        }).ToList();
                    }
                }
            }
            else
            {
                List<System.Object> resultRewardArray = new List<Object>();
                result["rewards"] = resultRewardArray;

                // Calculate timer value when "no reward"
                DateTime nextTimer = LastRewardChecked + TimeSpan.FromDays(1.0);
                Ixtarex.Engine.Time t = Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle((nextTimer - Scene.Commander.TimeStamp).TotalSeconds, System.Globalization.CultureInfo.InvariantCulture));
                result["rewardTimer"] = Components.Utils.DateTimeUtil.FormatTime(t, new string[] {
                            Ixtarex.Engine.LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedDay"),
                            Ixtarex.Engine.LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedHour"),
                            Ixtarex.Engine.LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedMinute")
                        }, true);
            }

            // The video entry appears only when a player ads component exists and allows the
            // free-cash button.
            AdsProfileComponent adsComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<AdsProfileComponent>() : null;
            if (adsComponent != null && adsComponent.CanShowFreeCashButton)
            {
                // While a video cannot be shown, the ads timer text is sent; otherwise the timer
                // is empty.
                if (!adsComponent.CanShowVideo())
                {
                    string remainingTime = adsComponent.NativeGetRemainingTimeForVideoAdsTimer();
                    result["videoTimer"] = remainingTime;
                }
                else
                {
                    result["videoTimer"] = "";
                }
                // The offer always has quantity 1 and uses the marketplace timer id.
                result["video"] = new
                {
                    timerID = AdsProfileComponent.TimerID.MarketplaceTime.ToString(),
                    type = adsComponent.RewardType,
                    quantity = 1,
                };
            }
            else
            {
                result["video"] = null;
            }

            return result;
        }

        /// <summary>
        /// Handle of the popup listener that is currently pending. The nested delegates set it and
        /// clear it, so only one popup flow is tracked at a time.
        /// </summary>
        object popupListener = null;

        /// <summary>
        /// Claims at once when every reward with this id fits. Otherwise it runs a popup flow that
        /// ends either in GetDailyRewards or in no claim at all.
        /// </summary>
        public void NativeClaimDailyRewards(string id)
        {
            List<Reward> rewards = DailyRewards.Where(x => x.Message == id).ToList();

            if (Reward.CanCollectAllRewards(rewards, Scene))
            {
                GetDailyRewards(id, false);
            }
            else
            {
                GameObject playerObject = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
                PlayerProfileComponent playerProfile = playerObject.GetComponent<PlayerProfileComponent>();
                HUDComponent hud = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<HUDComponent>();
                CardManagerComponent cardManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CardManagerComponent>();
                CurrencyManagerComponent currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
                // Registers the storage-popup listener before asking the card manager to show the
                // popup, so the answer cannot be missed.
                Action displayCardStoragePopup = delegate
                {
                    popupListener = hud.AddEventListener("EXTRA_CARD_SPACE_POPUP_RESULT", new Action<Dictionary<string, object>>(delegate (Dictionary<string, object> result)
                    {
                        // Choosing to buy temporary storage without enough currency is turned into
                        // OpenCardStorage. When gems are among the missing currencies, the player
                        // profile is told the missing gem amount.
                        int resultPopup = Convert.ToInt32(result["result"], System.Globalization.CultureInfo.InvariantCulture);

                        List<CurrencyAmount> amounts = cardManager.GetTemporaryStoragePrice(rewards);
                        List<CurrencyAmount> missingCurrencies;
                        if (resultPopup == (int)ExtraCardSpacePopupType.BuyTemporaryStorage && !currencyManager.HasCurrency(amounts, out missingCurrencies))
                        {
                            resultPopup = (int)ExtraCardSpacePopupType.OpenCardStorage;
                            CurrencyAmount gems = missingCurrencies.FirstOrDefault(x => x.Currency == "Gem");
                            if (gems != null)
                                playerProfile.DispatchEventNoGems(gems.Amount);
                        }
                        // Only the buy and collect-without-storage answers claim anything, and
                        // only the buy answer uses temporary storage. Every answer removes the
                        // listener.
                        switch (resultPopup)
                        {
                            case (int)ExtraCardSpacePopupType.BuyTemporaryStorage:
                            case (int)ExtraCardSpacePopupType.CollectWithoutTemporaryStorage:
                                GetDailyRewards(id, resultPopup == (int)ExtraCardSpacePopupType.BuyTemporaryStorage);
                                break;
                        }
                        hud.RemoveEventListener(popupListener);
                        popupListener = null;
                    }));
                    // When the card manager shows no popup, the listener is dropped and the
                    // rewards are claimed without temporary storage.
                    if (!cardManager.ShowExtraStoragePopupForRewardsList(rewards.Where(x => x.Infos.IsCard), true))
                    {
                        // there is no card reward in the list of rewards, we don't need a storage popup.
                        hud.RemoveEventListener(popupListener);
                        popupListener = null;
                        GetDailyRewards(id, false);
                    }

                };
                // For example, if only cards overflow, the storage popup opens directly. If a
                // non-card reward overflows, or the overflow list is empty, the resources-full
                // popup is shown first.
                List<Reward> overflowingRewards = Reward.GetOverflowingRewards(rewards, Scene);
                if (overflowingRewards.Count > 0 && overflowingRewards.All(x => x.Infos.IsCard))
                {
                    // Only card rewards are overflowing, so we only need a storage popup.
                    displayCardStoragePopup();
                }
                else
                {
                    // The listener removes itself before acting. A false answer ends the flow
                    // without claiming anything.
                    popupListener = hud.AddEventListener("RESOURCES_FULL_POPUP_RESPONSE", new Action<Dictionary<string, object>>(delegate (Dictionary<string, object> answer)
                        {
                            hud.RemoveEventListener(popupListener);
                            popupListener = null;
                            if ((bool)answer["result"])
                            {
                                displayCardStoragePopup();
                            }
                        }));
                    // The popup is given the event name it must reply on.
                    hud.DispatchEvent("SHOW_RESOURCES_FULL_POPUP", new { type = "RESOURCES_FULL_POPUP_RESPONSE" });
                }
            }
        }

        /// <summary>
        /// Blocks unlock notification popups while the rewards menu is open; RewardsMenuClosed
        /// lifts the block.
        /// </summary>
        private void RewardsMenuOpened(Dictionary<string, object> data)
        {
            UnlockNotificationComponent unlock = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<UnlockNotificationComponent>();
            if (unlock != null)
            {
                unlock.SetPopupBlocking(true);
            }
        }

        private void RewardsMenuClosed(Dictionary<string, object> data)
        {
            UnlockNotificationComponent unlock = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<UnlockNotificationComponent>();
            if (unlock != null)
            {
                unlock.SetPopupBlocking(false);
            }
        }

        /// <summary>
        /// When rewards are pending, moving LastRewardChecked back one day pulls NextVideoTime a
        /// day earlier. For example, a check at 08:00 yesterday makes NextVideoTime 08:00 yesterday
        /// instead of 08:00 today.
        /// </summary>
        private void OnUpgradeConfirmed(object sender, BuildingUpgradeComponent.UpgradeConfirmedEventArgs args)
        {
            if (DailyRewards.Any())
            {
                LastRewardChecked -= TimeSpan.FromDays(1);
            }
        }
    }
}
