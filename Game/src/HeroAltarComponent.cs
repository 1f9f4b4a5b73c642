/*
 * Runs the hero altar. It keeps one asset entry per hero listed by TroopsTypeComponent, each
 * backed by an instance carrying that hero's upgrade table. It hands hero data and list selection
 * to the HUD through native function overrides, and it handles upgrade requests with condition
 * checks, a pay-gem prompt, timer skipping or instant upgrades. When an upgrade completes, the new
 * level is copied to every active upgrade that shares the same table. Upgrade starts and cancels
 * are announced through two static routed events that carry the hero template's file name.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using Game.Components.Utils;
using System.Linq;
using System.Collections.Generic;
using System;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Hero Altar")]
    class HeroAltarComponent : MultiUpgradeManagerComponent
    {
        /// <summary>
        /// Event data for the altar's routed events. AssetName holds the hero template's file name
        /// without directory or extension. It stays null for assets that are not heroes.
        /// </summary>
        public class UpgradeEventArgs : RoutedEventArgs
        {
            public string AssetName { get; set; }
        }

        /// <summary>
        /// Static, so one event instance serves every altar. It is raised from AssetUpgradeStarted.
        /// </summary>
        public static readonly RoutedEvent<UpgradeEventArgs> AnyUpgradeStartedEvent = new RoutedEvent<UpgradeEventArgs>();
        public static readonly RoutedEvent<UpgradeEventArgs> AnyUpgradeCancelledEvent = new RoutedEvent<UpgradeEventArgs>();

        /// <summary>
        /// Filled in OnStart from the gameplay object. It is the source of the hero list and of the
        /// info and upgrade screens.
        /// </summary>
        private TroopsTypeComponent TroopsType;

        /// <summary>
        /// TroopsType is assigned before base.OnStart because InitializeAssetList dereferences it.
        /// The HUD override is registered only when a HUDComponent is present.
        /// </summary>
        public override void OnStart()
        {
            var defaultComponent = Scene.GetGameplay();
            TroopsType = defaultComponent.GetComponent<TroopsTypeComponent>();
            base.OnStart();

            var hud = defaultComponent.GetComponent<HUDComponent>();
            if(hud != null)
            {
                hud.OverrideNativeFunction("NativeGetUpgradeHeroesInfo", new Func<object>(NativeGetUpgradeHeroesInfo));
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            var defaultComponent = Scene.GetGameplay();
            var hud = defaultComponent.GetComponent<HUDComponent>();
            if (hud != null)
            {
                // A fresh delegate to the same instance method compares equal to the one
                // registered in OnStart, which is how the override is matched for removal.
                hud.RemoveNativeFunctionOverride(new Func<object>(NativeGetUpgradeHeroesInfo));
            }
        }

        /// <summary>
        /// Looks up each hero by its template among the existing assets. An unknown hero gets a new
        /// instance of DefaultAsset, which takes the upgrade table from an example instance of the
        /// hero template and starts at level 1. A known entry only gets its Hero link restored,
        /// because Hero is not serialized.
        /// </summary>
        protected override void InitializeAssetList()
        {
            foreach (var troop in TroopsType.HeroInfos)
            {
                var assetInfo = Assets.Where(x => x is HeroInfo && x.Reference == troop.Template).FirstOrDefault() as HeroInfo;
                if (assetInfo == null)
                {
                    var heroInstance = GameObject.AddGameObject(DefaultAsset);
                    var heroUpgrade = troop.Template.MakeExampleInstance().RootObject.GetComponent<UpgradeComponent>();
                    heroInstance.GetComponent<UpgradeComponent>().Table = heroUpgrade.Table;
                    heroInstance.GetComponent<UpgradeComponent>().Level = 1;

                    Assets.Add(new HeroInfo(heroInstance, troop.Template, troop));
                }
                else
                {
                    assetInfo.Hero = troop;
                }
            }
        }

        /// <summary>
        /// Matches by the TroopInfos' Equals and skips entries whose Hero is unset. It returns null
        /// when no hero matches.
        /// </summary>
        public HeroInfo GetHeroAsset(TroopsTypeComponent.TroopInfos troop)
        {
            return Assets.Where(x => x is HeroInfo && (x as HeroInfo).Hero != null && (x as HeroInfo).Hero.Equals(troop)).FirstOrDefault() as HeroInfo;
        }

        protected override string GetDisplayName(AssetInfo asset)
        {
            return (asset as HeroInfo).Hero.NameLabel;
        }

        /// <summary>
        /// When no level is given, the conditions are evaluated for the next level. For example, a
        /// hero at level 3 is checked against level 4.
        /// </summary>
        public override string GetUnlockConditionsString(UpgradeConditions failingConditions, AssetUpgradeComponent upgrade, int? level = null)
        {
            if (!level.HasValue)
            {
                level = upgrade.Level + 1;
            }

            return upgrade.GetFailingConditionString(failingConditions, level.Value);
        }

        /// <summary>
        /// Opens the hero upgrade menu and routes list item selection in the HUD to
        /// NativeShowUpgradePrompt.
        /// </summary>
        public override void ShowImproveMenu()
        {
            var defaultComponent = Scene.GetGameplay();
            var hud = defaultComponent.GetComponent<HUDComponent>();
            if(hud != null)
            {
                hud.DispatchEvent("SHOW_UPGRADE_HEROES_MENU", null);
                hud.OverrideNativeFunction("NativeUpgradeTroopsListItemSelected",
                    new Action<int, int>(NativeShowUpgradePrompt));
            }
        }

        /// <summary>
        /// Builds the hero list that the HUD asks for. Entries whose Hero link is missing are
        /// skipped. The response is always marked Success, even when the list is empty.
        /// </summary>
        private object NativeGetUpgradeHeroesInfo()
        {
            var defaultComponent = Scene.GetGameplay();
            var currencyManager = defaultComponent.GetComponent<CurrencyManagerComponent>();
            var constructor = defaultComponent.GetComponent<ConstructorComponent>();
            List<object> ret = new List<object>();
			RuneComponent rune = null; 
			var player = this.Scene.GetPlayer(false);
			if (player != null)
				rune = player.GetComponent<RuneComponent>();
            foreach(HeroInfo heroInstance in Assets.Where(x => x is HeroInfo))
            {
                bool isTimeReduced;

                if (heroInstance.Hero != null)
                {
                    var upgrade = heroInstance.Asset.GetComponent<AssetUpgradeComponent>();
                    var troop = heroInstance.Hero;

                    object costs = null;
                    {
                        // Each cost entry carries the same HasCurrency value. That value reports
                        // whether the whole NextCost list is affordable, not just that one
                        // currency.
                        var retCost = new List<object>(upgrade.NextCost.Count);
                        foreach (var c in upgrade.NextCost)
                        {
                            retCost.Add(new { Currency = c.Currency, Amount = c.Amount, HasCurrency = currencyManager.HasCurrency(upgrade.NextCost, null) });
                        }

                        costs = retCost;
                    }

                    UpgradeConditions failingConditions = UpgradeConditions.None;
                    int level = upgrade.Level + 1;
                    // This check includes UpgradeInProgress, so a hero that is already upgrading
                    // is shown as not upgradable.
                    bool cannotUpgrade = !upgrade.CanUpgrade(
                        UpgradeConditions.KeepLevelRequired |
                        UpgradeConditions.MaxLevelReached |
                        UpgradeConditions.AltarLevelRequired |
                        UpgradeConditions.ChapterCompleted |
                        UpgradeConditions.UpgradeInProgress |
                        UpgradeConditions.GuildWarshipLevelRequired |
                        UpgradeConditions.VIPLevelRequired,
                        out failingConditions, false, Scene);

                    // A locked hero is checked against level 1 instead of the next level, and its
                    // conditions text is built for level 1.
                    if (troop.Locked)
                    {
                        level = 1;
                        failingConditions = UpgradeConditions.None;
                        cannotUpgrade = !upgrade.CanUpgradeToLevel(
                            UpgradeConditions.KeepLevelRequired |
                            UpgradeConditions.MaxLevelReached |
                            UpgradeConditions.AltarLevelRequired |
                            UpgradeConditions.ChapterCompleted |
                            UpgradeConditions.UpgradeInProgress |
                            UpgradeConditions.GuildWarshipLevelRequired |
                            UpgradeConditions.VIPLevelRequired,
                            out failingConditions, 1, false, Scene);
                    }


					// The upgrade time comes from the rune component, which may shorten it.
					// TimeReduced reports whether it did.
					ret.Add(new
					{
						Id = troop.Id.ToString(),
						Name = troop.NameLabel,
						Icon = troop.UnitIconOn,
						Upgrading = upgrade.Upgrading,
						CannotUpgrade = cannotUpgrade,
						Conditions = GetUnlockConditionsString(failingConditions, upgrade, level),
						Costs = costs,
						UpgradeTime = DateTimeUtil.FormatTime(rune.GetBoostedUpgradeTime(upgrade, RuneComponent.Type.ReduceHeroUpgrade, out isTimeReduced)),
						TimeReduced = isTimeReduced
					});
                }
            }


            object response = new { Success = true, Heroes = ret };
            return response;
        }

        /// <summary>
        /// Chooses the screen for the selected hero. A hero at its highest level gets the info
        /// screen, and any other hero gets the upgrade screen. Ids that match no hero are ignored.
        /// </summary>
        private void NativeShowUpgradePrompt(int type, int assetId)
        {
            var heroInstance = Assets.Where(x => x is HeroInfo && (x as HeroInfo).Hero != null && (x as HeroInfo).Hero.Id == assetId).FirstOrDefault() as HeroInfo;
            if (heroInstance != null)
            {
                if (heroInstance.Asset.GetComponent<UpgradeComponent>().Level == heroInstance.Hero.HighestLevel)
                {
                    TroopsType.ShowTroopInfo(assetId.ToString());
                }
                else
                {
                    TroopsType.ShowTroopUpgrade(assetId);
                }
            }
        }

        /// <summary>
        /// Starts a hero upgrade from the UI. When the pay-gem popup is shown, this method returns
        /// false and the actual start happens later in the popup listener. It returns true only
        /// when no popup was needed and the upgrade began directly.
        /// </summary>
        public bool NativeUpgradeHero(int heroId)
        {
            var asset = Assets.Where(x => x is HeroInfo && (x as HeroInfo).Hero != null && (x as HeroInfo).Hero.Id == heroId).FirstOrDefault() as HeroInfo;
            if (asset != null)
            {
                var upgrade = asset.Asset.GetComponent<AssetUpgradeComponent>();
                var currentGameplay = Scene.GetGameplay();
                var currentHud = currentGameplay.GetComponent<HUDComponent>();
                if (upgrade != null && currentGameplay != null && currentHud != null)
                {
                    UpgradeConditions failingConditions = UpgradeConditions.None;
                    // Unlike the list view, this check leaves out UpgradeInProgress, so an upgrade
                    // already running reaches the skip-timer branch below.
                    if (upgrade.CanUpgrade(
                        UpgradeConditions.KeepLevelRequired |
                        UpgradeConditions.MaxLevelReached |
                        UpgradeConditions.AltarLevelRequired |
                        UpgradeConditions.ChapterCompleted |
                        UpgradeConditions.GuildWarshipLevelRequired |
                        UpgradeConditions.VIPLevelRequired,
                        out failingConditions))
                    {
                        if (upgrade.Upgrading)
                        {
                            SkipTimerPrompt();
                            return false;
                        }
                        else
                        {
                            // The listener is stored in popupListener so that every exit path can
                            // remove it. These paths are a dismissed popup, any answered result,
                            // or a popup that was never shown.
                            this.popupListener = currentHud.AddEventListener("PAYGEM_POPUP_PROMPT", new Action<Dictionary<string, object>>((Dictionary<string, object> answer) =>
                            {
                                // A null answer means the popup closed without a choice, so only
                                // the listener is removed.
                                if (answer == null)
                                {
                                    currentGameplay.GetComponent<HUDComponent>().RemoveEventListener(this.popupListener);
                                    this.popupListener = null;
                                    return;
                                }

                                var result = Convert.ToInt32(answer["result"], System.Globalization.CultureInfo.InvariantCulture);
                                
                                // Finds an upgrade on the same channel that is currently running
                                // and would block this one. When there is none and the altar
                                // building itself is upgrading, the building's upgrade counts as
                                // the blocker.
                                var constructingUpgrade = Scene.EnumerateActiveComponents<UpgradeComponent>().FirstOrDefault(x => x.UpgradeChannel == upgrade.UpgradeChannel && x.Upgrading);
                                if(constructingUpgrade == null && GetComponent<BuildingUpgradeComponent>().Upgrading)
                                {
                                    constructingUpgrade = GetComponent<BuildingUpgradeComponent>();
                                }
                                else
                                {
                                    // When an active upgrade on the same channel is found and the
                                    // player did more than cancel, the progress bar is kept
                                    // visible after that upgrade finishes.
                                    if(constructingUpgrade != null && result != 0)
                                    {
                                        if(this.progressBar !=null)
                                            this.doNotHideProgressBarWhenCompleted = true;
                                    }
                                }

                                switch (result)
                                {
                                    case 0:
                                        break;
                                    case 1:
                                        // Result 1 means paying gems to clear the blocker and the
                                        // missing resources. The price is the gems for the
                                        // blocker's remaining time plus the gems for any missing
                                        // currency. For example, 30 gems of time plus 20 gems of
                                        // currency makes 50. A player with 40 gems is then told
                                        // about a shortfall of 10.
                                        var currencyManager = currentGameplay.GetComponent<CurrencyManagerComponent>();
                                        List<CurrencyAmount> missing;
                                        currencyManager.HasCurrency(upgrade.NextCost, out missing);

                                        var gemConverter = currentGameplay.GetComponent<GemConverterComponent>();
                                        var gemCost = constructingUpgrade != null ? gemConverter.ConvertTimeToGemWithCostReductionBooster(constructingUpgrade.TimeRemaining, BoosterType.Upgrading, constructingUpgrade.BoosterCategory, ConvertionType.Upgrades) : 0;
                                        gemCost += gemConverter.ConvertCurrencyToGem(missing);

                                        
                                        var playerProfile = this.Scene.GetPlayer(false) != null ? this.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
                                        if (playerProfile != null && gemCost > playerProfile.Gems)
                                        {
                                            playerProfile.DispatchEventNoGems(gemCost - playerProfile.Gems);
                                        }
                                        else
                                        {
                                            // The blocking timer is skipped before the hero
                                            // upgrade starts, so the two do not run on the same
                                            // channel at once.
                                            if (constructingUpgrade != null)
                                            {
                                                constructingUpgrade.SkipTimer();
                                            }
                                            upgrade.StartUpgrade();
                                        }
                                        break;
                                    // Result 2 finishes the upgrade at once and raises the started
                                    // event directly.
                                    case 2:
                                        upgrade.InstantUpgrade();
                                        AssetUpgradeStarted(asset);
                                        break;
                                }
                                currentGameplay.GetComponent<HUDComponent>().RemoveEventListener(this.popupListener);
                                this.popupListener = null;
                            }));

                            // When the HUD shows no popup, the listener is removed and the upgrade
                            // starts right away. The progress bar is restarted and shown for this
                            // hero.
                            if (!currentHud.ShowUpgradeHeroPayGemPopup(upgrade.NextCost, this.GetDisplayName(asset), "menu.UpgradeWord"))
                            {
                                Scene.GetGameplay().GetComponent<HUDComponent>().RemoveEventListener(this.popupListener);
                                this.popupListener = null;
                                upgrade.StartUpgrade();
                                AssetUpgradeStarted(asset);
                                if (this.progressBar != null)
                                {
                                    this.progressBar.OnStart();
                                    ShowProgressBar(asset);
                                }
                                return true;
                            }
                        }
                    }
                    else
                    {
                        currentHud.ShowErrorMessage(this.GetUnlockConditionsString(failingConditions, upgrade));
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reacts to upgrades started elsewhere. The hero's started event is raised only for a
        /// HeroUpgradeComponent that is actually upgrading. The progress bar is skipped when the
        /// start was paid with instant gems.
        /// </summary>
        protected override void UpgradeStarted(object sender, Game.UpgradeEventArgs args)
        {
            base.UpgradeStarted(sender, args);

            var heroUpgrade = args.Source as HeroUpgradeComponent;
            if (heroUpgrade != null && heroUpgrade.Upgrading)
            {
                // The lookup can return null. In that case the event is still raised with no asset
                // name, and ShowProgressBar does nothing.
                var asset = Assets.Where(x => x is HeroInfo && x.Asset.GetComponent<HeroUpgradeComponent>() == heroUpgrade).FirstOrDefault();
                AssetUpgradeStarted(asset);

                if (!args.UseInstantGems)
                {
                    ShowProgressBar(asset);
                }
            }
        }

        /// <summary>
        /// Upgrades a hero at once from the UI after the same condition checks as
        /// NativeUpgradeHero, and shows the failing conditions instead when the checks fail.
        /// </summary>
        public void NativeInstantUpgradeHero(int heroId)
        {
            var asset = Assets.Where(x => x is HeroInfo && (x as HeroInfo).Hero != null && (x as HeroInfo).Hero.Id == heroId).FirstOrDefault();
            if (asset != null)
            {
                var upgrade = asset.Asset.GetComponent<AssetUpgradeComponent>();
                var currentGameplay = Scene.GetGameplay();
                var currentHud = currentGameplay.GetComponent<HUDComponent>();
                if (upgrade != null && currentGameplay != null && currentHud != null)
                {
                    UpgradeConditions failingConditions = UpgradeConditions.None;
                    if (!upgrade.CanUpgrade(
                        UpgradeConditions.KeepLevelRequired |
                        UpgradeConditions.MaxLevelReached |
                        UpgradeConditions.AltarLevelRequired |
                        UpgradeConditions.ChapterCompleted |
                        UpgradeConditions.GuildWarshipLevelRequired |
                        UpgradeConditions.VIPLevelRequired,
                        out failingConditions))
                    {
                        currentHud.ShowErrorMessage(GetUnlockConditionsString(failingConditions, upgrade));
                    }
                    else
                    {
                        // While the altar building is upgrading, its progress bar is kept visible
                        // after the hero upgrade finishes.
                        if(this.GetComponent<BuildingUpgradeComponent>().Upgrading)
                        {
                            if (this.progressBar != null)
                                this.doNotHideProgressBarWhenCompleted = true;
                        }

                        upgrade.InstantUpgrade();
                        AssetUpgradeStarted(asset);
                    }
                }
            }
        }

        protected override string GetAssetIcon(AssetInfo asset)
        {
            return (asset as HeroInfo).Hero.UnitIconOn;
        }

        /// <summary>
        /// Does nothing without an asset or a progress bar. With useTimeStamp, the bar is anchored
        /// to the upgrade's recorded start time, which lets a running upgrade resume its progress.
        /// Otherwise the bar starts now with the full duration.
        /// </summary>
        protected override void ShowProgressBar(AssetInfo asset, bool useTimeStamp = false)
        {
            if (asset != null && progressBar != null)
            {
                var upgrade = asset.Asset.GetComponent<UpgradeComponent>();
                var duration = (Time)upgrade.NextUpgradeTime;
                var icon = this.GetAssetIcon(asset);
                if (useTimeStamp)
                {
                    progressBar.ShowProgressBar(this.GameObject, upgrade.UpgradeTimeStamp, duration, icon);
                }
                else
                {
                    progressBar.ShowProgressBar(this.GameObject, duration, icon);
                }
            }
        }

        /// <summary>
        /// Copies the completed level to every active UpgradeComponent that uses the same table as
        /// the source, so every instance of that hero shows the new level. Only then does the base
        /// handler run, with the source passed as the sender.
        /// </summary>
        protected override void UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            var source = args.Source as UpgradeComponent;
            var heroUpgrades = Scene.EnumerateActiveComponents<UpgradeComponent>().Where(x => x != null && x.Table != null && x.Table.Equals(source.Table));
            foreach (var heroUpgrade in heroUpgrades)
            {
                heroUpgrade.Level = source.Level;
            }

            base.UpgradeCompleted(source, args);
        }

        /// <summary>
        /// After the base cancel, the cancelled event is raised. Its AssetName is the template file
        /// name without directory or extension, and it stays null for assets that are not heroes.
        /// </summary>
        public override void Cancel(AssetInfo info)
        {
            base.Cancel(info);

            var eventArgs = new UpgradeEventArgs();
            if (info is HeroInfo)
            {
                eventArgs.AssetName = (info as HeroInfo).Reference.RelativePath;
            }

            if (!string.IsNullOrEmpty(eventArgs.AssetName))
                eventArgs.AssetName = System.IO.Path.GetFileNameWithoutExtension(eventArgs.AssetName);

            RaiseEvent(AnyUpgradeCancelledEvent, eventArgs);
        }

        /// <summary>
        /// Reduces the template's relative path to its file name. For example, a/b/c.x becomes c.
        /// The event is raised even when no name was found.
        /// </summary>
        private void AssetUpgradeStarted(AssetInfo asset)
        {
            var eventArgs = new UpgradeEventArgs();
            if (asset is HeroInfo)
            {
                eventArgs.AssetName = (asset as HeroInfo).Reference.RelativePath;
            }

            if (!string.IsNullOrEmpty(eventArgs.AssetName))
                eventArgs.AssetName = System.IO.Path.GetFileNameWithoutExtension(eventArgs.AssetName);

            RaiseEvent(AnyUpgradeStartedEvent, eventArgs);
        }

		/// <summary>
		/// An asset entry tied to one hero. The parameterless constructor leaves Hero null until
		/// InitializeAssetList links it.
		/// </summary>
		public class HeroInfo : AssetInfo
        {
            /// <summary>
            /// Not serialized, so loaded entries lack it until InitializeAssetList restores it.
            /// </summary>
            [DoNotSerialize]
            public TroopsTypeComponent.TroopInfos Hero;

            public HeroInfo()
            {
            }

            public HeroInfo(GameObject asset, Template reference, TroopsTypeComponent.TroopInfos troopInfo)
                : base(asset, reference)
            {
                Hero = troopInfo;
            }
        }
    }
}
