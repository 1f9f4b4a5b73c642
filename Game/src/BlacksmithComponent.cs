/*
 * Manages the blacksmith's upgrade list of traps, troops and attack pets. Each one is tracked as
 * an AssetInfo whose Asset is a spawned object with its own UpgradeComponent. InitializeAssetList
 * builds or relinks these entries from the TroopsTypeComponent and ConstructorComponent that
 * OnStart takes from the gameplay object. The HUD reaches the component through native function
 * overrides registered in OnStart and ShowImproveMenu. Through them it reads the menu data, opens
 * prompts and starts normal, gem-paid or instant upgrades, by list index or by troop id. Started,
 * cancelled and completed upgrades are sent on through three static routed events that carry the
 * entry and its template path.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Util;
using System.IO;
using Game.Components.Utils;

namespace Game
{
    [Component("Game Specific/Buildings/Blacksmith"), KeepInHeadlessMode]
    class BlacksmithComponent : MultiUpgradeManagerComponent
    {
        /// <summary>
        /// Both are set in OnStart from the gameplay object; the initializers read them to list the
        /// soldier, pet and trap definitions.
        /// </summary>
        protected TroopsTypeComponent TroopsType;
        protected ConstructorComponent Constructor;

        /// <summary>
        /// Template spawned for each new attack pet entry in InitializePetList, used instead of the
        /// DefaultAsset that troops and traps use.
        /// </summary>
        public Template DefaultPetAsset { get; set; }

        /// <summary>
        /// Flags passed to CanUpgrade by every upgrade path and by the menu data builder, so an
        /// override changes which requirements block an upgrade everywhere in this class.
        /// </summary>
        protected virtual UpgradeConditions UpgradeConditionsToCheck
        {
            get { return UpgradeConditions.BlacksmithLevelRequired | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.MaxLevelReached | UpgradeConditions.ItemInInventory | UpgradeConditions.UpgradeInProgress; }
        }

        #region AssetInfo
        /// <summary>
        /// Ties an upgrade entry to a troop definition; Troop is marked DoNotSerialize, so
        /// InitializeTroopList sets it again on existing entries.
        /// </summary>
        public class TroopInfo : AssetInfo
        {
            [DoNotSerialize]
            public TroopsTypeComponent.TroopInfos Troop;

            /// <summary>
            /// Leaves Troop null until an initializer assigns it, and GetName reads Troop without a
            /// check.
            /// </summary>
            public TroopInfo()
            {

            }

            public TroopInfo(GameObject asset, Template reference, TroopsTypeComponent.TroopInfos troopInfo)
                : base(asset, reference)
            {
                Troop = troopInfo;
            }

            public override string GetName()
            {
                return Troop.UnitCodeName;
            }
        }

        /// <summary>
        /// Same pattern for traps: Trap points at the placed construction whose upgrade Table the
        /// entry copied.
        /// </summary>
        public class TrapInfo : AssetInfo
        {
            [DoNotSerialize]
            public GameObject Trap;

            public TrapInfo()
            {
            }

            public TrapInfo(GameObject asset, Template reference, GameObject trap) : base(asset, reference)
            {
                Trap = trap;
            }

            public override string GetName()
            {
                return Trap.Name;
            }
        }

        /// <summary>
        /// A pet entry is also a TroopInfo, so troop lookups and the menu's troop loop include
        /// pets. DefensiveTroop is the matching defensive variant and is null when no defensive
        /// entry has the same AttackId.
        /// </summary>
        public class PetInfo : TroopInfo
        {
            [DoNotSerialize]
            public TroopsTypeComponent.TroopInfos DefensiveTroop;
            public PetInfo()
            {

            }

            public PetInfo(GameObject asset, Template reference, TroopsTypeComponent.TroopInfos troopInfo, TroopsTypeComponent.TroopInfos defensiveTroopInfo) : base(asset, reference, troopInfo)
            {
                DefensiveTroop = defensiveTroopInfo;
            }
        }
        #endregion

        #region Event Args
        /// <summary>
        /// Event arguments for this blacksmith upgrade asset being upgrade.  
        /// </summary>
        public class UpgradeEventArgs : RoutedEventArgs
        {
            public string AssetName { get; set; }

            public MultiUpgradeManagerComponent.AssetInfo Asset { get; set; }

        }
        /// <summary>
        /// Static, so a single listener covers every blacksmith. The Started event sends the file
        /// name without its extension as AssetName, while Cancelled and Completed send the full
        /// template RelativePath.
        /// </summary>
        public static readonly RoutedEvent<UpgradeEventArgs> AnyUpgradeStartedEvent = new RoutedEvent<UpgradeEventArgs>();
        public static readonly RoutedEvent<UpgradeEventArgs> AnyUpgradeCancelledEvent = new RoutedEvent<UpgradeEventArgs>();
        public static readonly RoutedEvent<UpgradeEventArgs> AnyUpgradeCompletedEvent = new RoutedEvent<UpgradeEventArgs>();
         #endregion
        /// <summary>
        /// New trap entries are appended before new troop and pet entries; trap entries are later
        /// addressed by their index in Assets.
        /// </summary>
        protected override void InitializeAssetList()
        {
            InitializeTrapList();
            InitializeTroopList();
            InitializePetList();
        }

        private void InitializeTrapList()
        {
            // Only constructions whose BuildingComponent reports IsTrap get an entry, and every
            // construction is read as having a BuildingComponent.
            var traps = Constructor.Constructions.Where(x => x.GetComponent<BuildingComponent>().IsTrap);
            foreach (var trap in traps)
            {
                // Matching is by base template, so traps built from the same base share one entry,
                // and the last one enumerated ends up as its Trap link.
                var trapInfo = Assets.Where(x => x is TrapInfo && x.Reference == trap.Template.GetTemplateFromBase()).FirstOrDefault() as TrapInfo;
                if (trapInfo == null)
                {
                    var upgrade = trap.GetComponent<UpgradeComponent>();
                    // A new entry spawns DefaultAsset and copies the trap's upgrade Table at level
                    // 1, so the blacksmith upgrades the entry's own UpgradeComponent rather than
                    // the placed trap.
                    var asset = GameObject.AddGameObject(DefaultAsset);
                    asset.GetComponent<UpgradeComponent>().Table = upgrade.Table;
                    asset.GetComponent<UpgradeComponent>().Level = 1;
                    // The reference is the base template, which the lookup above also compares
                    // against.
                    Assets.Add(new TrapInfo(asset, trap.Template.GetTemplateFromBase(), trap));
                }
                else
                {
                    // Trap is not serialized, so an existing entry only needs its link to the
                    // current construction set again.
                    trapInfo.Trap = trap;
                }
            }
        }

        private void InitializeTroopList()
        {
            foreach (var assetInfo in TroopsType.SoldierInfos)
            {
                // Entries are keyed by a Reference equal to the soldier's template; an existing
                // entry keeps its upgrade object and only has Troop relinked.
                var assetTroopInfo = Assets.Where(x => x is TroopInfo && x.Reference == assetInfo.Template).FirstOrDefault() as TroopInfo;

                if (assetTroopInfo == null)
                {
                    var asset = GameObject.AddGameObject(DefaultAsset);
                    // The table comes from an example instance of the troop's template, not from a
                    // placed object as it does for traps.
                    var upgrade = assetInfo.Template.MakeExampleInstance().RootObject.GetComponent<UpgradeComponent>();
                    asset.GetComponent<UpgradeComponent>().Table = upgrade.Table;
                    asset.GetComponent<UpgradeComponent>().Level = 1;

                    Assets.Add(new TroopInfo(asset, assetInfo.Template, assetInfo));
                }
                else
                {
                    assetTroopInfo.Troop = assetInfo;
                }
            }
        }

        private void InitializePetList()
        {
            foreach (var assetInfo in TroopsType.AttackPetInfos)
            {
                // Pets are matched only against PetInfo entries, keyed by the attack pet's
                // template.
                var assetPetInfo = Assets.Where(x => x is PetInfo && x.Reference == assetInfo.Template).FirstOrDefault() as PetInfo;

                if (assetPetInfo == null)
                {
                    var asset = GameObject.AddGameObject(DefaultPetAsset);
                    var upgrade = assetInfo.Template.MakeExampleInstance().RootObject.GetComponent<UpgradeComponent>();
                    asset.GetComponent<UpgradeComponent>().Table = upgrade.Table;
                    asset.GetComponent<UpgradeComponent>().Level = 1;

                    // The defensive counterpart is the DefensePetInfos entry whose AttackId equals
                    // this pet's Id; FirstOrDefault gives null when there is none.
                    var defenseTroopPetInfo = TroopsType.DefensePetInfos.FirstOrDefault(x => x.AttackId == assetInfo.Id);

                    Assets.Add(new PetInfo(asset, assetInfo.Template, assetInfo, defenseTroopPetInfo));
                }
                else
                {
                    assetPetInfo.Troop = assetInfo;
                    // Found again for existing entries too, because DefensiveTroop is also marked
                    // DoNotSerialize.
                    assetPetInfo.DefensiveTroop = TroopsType.DefensePetInfos.FirstOrDefault(x => x.AttackId == assetInfo.Id);
                }

            }
        }

        /// <summary>
        /// Trap entries use the placed building's menu icon; every other entry is cast to
        /// TroopInfo, which includes pets.
        /// </summary>
        protected override string GetAssetIcon(AssetInfo asset)
        {
            var backgroundIcon = string.Empty;
            if (asset is TrapInfo)
            {
                backgroundIcon = ((asset as TrapInfo).Trap.GetComponent<BuildingComponent>().MenuIcon);
            }
            else
            {
                backgroundIcon = ((asset as TroopInfo).Troop.UnitIconOn);
            }

            return backgroundIcon;
        }

        /// <summary>
        /// With useTimeStamp the bar is drawn from the stored UpgradeTimeStamp; otherwise it gets
        /// only the NextUpgradeTime duration.
        /// </summary>
        protected override void ShowProgressBar(AssetInfo asset, bool useTimeStamp = false)
        {
            if (asset != null && progressBar != null)
            {
               var upgrade= asset.Asset.GetComponent<UpgradeComponent>();
               
                Time time = (Time)upgrade.NextUpgradeTime;
                string backgroundIcon = GetAssetIcon(asset);
                if (useTimeStamp)
                {
                    progressBar.ShowProgressBar(GameObject, upgrade.UpgradeTimeStamp, time, backgroundIcon);
                }
                else
                {
                    progressBar.ShowProgressBar(GameObject, time, backgroundIcon);
                }
            }
        }

        public override void OnStart()
        {
            base.OnStart();

            //troops
            GameObject gameplay = Scene.GetGameplay();
            // TroopsType and Constructor are set after base.OnStart and are used later by the list
            // initializers and the troop and trap lookups.
            TroopsType = gameplay.GetComponent<TroopsTypeComponent>();
            Constructor = gameplay.GetComponent<ConstructorComponent>();
            HUDComponent hud = gameplay.GetComponent<HUDComponent>();

            if (hud != null)
            {
                // Registers HUD callbacks by name. OnStop removes them with new delegates for the
                // same methods, which compare equal because they have the same target and method.
                hud.OverrideNativeFunction("NativeShowTrapInfos", new Action<int>(NativeShowTrapInfos), true);
                hud.OverrideNativeFunction("NativeGetUpgradeTroopsInfo", new Func<object>(NativeGetUpgradeTroopsInfo), true);
            }

        }

        public override void OnStop()
        {
            base.OnStop();
            GameObject gameplay = Scene.GetGameplay();
            HUDComponent hud = gameplay.GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride(new Action<int>(NativeShowTrapInfos));
                hud.RemoveNativeFunctionOverride(new Func<object>(NativeGetUpgradeTroopsInfo));
            }
        }

        /// <summary>
        /// Passes a completed level on to every active UpgradeComponent that shares the source's
        /// Table. For example, a trap entry that finishes level 3 sets each built trap of that kind
        /// to level 3. It then calls the base class and raises AnyUpgradeCompletedEvent for the
        /// matching entry.
        /// </summary>
        protected override void UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            UpgradeComponent source = args.Source as UpgradeComponent;
           
            foreach (var upgrade in Scene.EnumerateActiveComponents<UpgradeComponent>().Where(x => x.Table != null && x.Table.Equals(source.Table)))
            {
                //cant level up if building is traps and not already built
                if (upgrade.GameObject.GetComponent<BuildingComponent>() == null || upgrade.GameObject.GetComponent<BuildingComponent>().IsBuilt)
                {
                    upgrade.Level = source.Level;
                }
            }

            base.UpgradeCompleted(source, args);

            // The entry is found by its upgrade object, so completions from objects outside Assets
            // raise no blacksmith event.
            AssetInfo asset = Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>() == source);

            if (asset != null)
            {
                var blacksmithArgs = new UpgradeEventArgs();
                blacksmithArgs.AssetName = asset.Reference.RelativePath; 
                blacksmithArgs.Asset = asset;
                RaiseEvent(AnyUpgradeCompletedEvent, blacksmithArgs);
            }
        }

        /// <summary>
        /// Label used for the popup title: the trap building's DisplayNameId, or the troop's
        /// NameLabel for troops and pets.
        /// </summary>
        protected override string GetDisplayName(AssetInfo asset)
        {
            if (asset is TrapInfo)
            {
                return (asset as TrapInfo).Trap.GetComponent<BuildingComponent>().DisplayNameId;
            }
            else
                return (asset as TroopInfo).Troop.NameLabel;
        }

        /// <summary>
        /// HUD entry point: when isTroop is false, assetId is an index into Assets; when it is
        /// true, assetId is a troop Id. Returns true only when the upgrade started at once. When
        /// the pay-gem popup is shown, the method returns false and the answer is handled later by
        /// the listener.
        /// </summary>
        public bool NativeUpgradeTroop(bool isTroop, int assetId)
        {
            AssetInfo asset;
            if (!isTroop)
            {
                asset = Assets[assetId];
            }
            else
            {
                asset = GetTroopAssetById(assetId);
            }

            AssetUpgradeComponent upgrade = asset.Asset.GetComponent<AssetUpgradeComponent>();
            GameObject gameplay = Scene.GetGameplay();
            HUDComponent hud = gameplay.GetComponent<HUDComponent>();
            if (upgrade != null && gameplay != null && hud != null)
            {
                UpgradeConditions failingConditions;
                // A blocked upgrade shows the localised reason for the next level and stops here.
                if (!upgrade.CanUpgrade(UpgradeConditionsToCheck, out failingConditions))
                {
                    hud.ShowErrorMessage(GetUnlockConditionsString(failingConditions, upgrade));
                    return false;
                }
                else
                {
                    // If this entry is already upgrading, the request becomes the skip-timer
                    // prompt.
                    if (upgrade.Upgrading)
                    {
                        SkipTimerPrompt();
                        return false;
                    }
                    else
                    {
                        // The listener is kept in popupListener so that both the callback and the
                        // no-popup branch below can remove it; it clears itself after handling one
                        // answer.
                        popupListener = hud.AddEventListener("PAYGEM_POPUP_PROMPT", new Action<Dictionary<string, object>>(delegate(Dictionary<string, object> answer)
                        {
                            int result = Convert.ToInt32(answer["result"],CultureInfo.InvariantCulture);
                            // Looked up when the answer arrives: the first active UpgradeComponent
                            // on the same UpgradeChannel that is upgrading. If there is none and
                            // the blacksmith building itself is upgrading, the building becomes
                            // the timer to skip.
                            UpgradeComponent constructor = Scene.EnumerateActiveComponents<Game.UpgradeComponent>().Where(x => x.UpgradeChannel == upgrade.UpgradeChannel).Where(x => x.Upgrading).FirstOrDefault();
                            if (constructor == null && GetComponent<BuildingUpgradeComponent>().Upgrading )
                            {
                                constructor = GetComponent<BuildingUpgradeComponent>();
                            }
                            else if (constructor != null && result != 0)
                            {
                                // Set only when the channel lookup found a running upgrade and the
                                // answer was not cancel; the building-upgrade case above leaves it
                                // unchanged.
                                if (progressBar != null)
                                    doNotHideProgressBarWhenCompleted = true;
                            }
                            switch (result)
                            {
                                case 0: // cancel
                                    break;
                                case 1: //pay gems and upgrade
                                    GameObject gameplayObj = Scene.GetGameplay();
                                    CurrencyManagerComponent currencyManager = gameplayObj.GetComponent<CurrencyManagerComponent>();
                                    List<CurrencyAmount> currenciesToDeduct;
                                    // The returned bool is ignored; the out list holds the
                                    // currency amounts that are converted to gems below.
                                    currencyManager.HasCurrency(upgrade.NextCost, out currenciesToDeduct);
                                    GemConverterComponent gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
                                    // The gem price is the skip cost of the running timer, if any,
                                    // plus the converted currencies. For example, 30 for the timer
                                    // and 20 for currencies gives 50; a player holding 40 gets
                                    // DispatchEventNoGems(10) and nothing starts.
                                    int gems = (constructor != null ? gemConverter.ConvertTimeToGemWithCostReductionBooster((constructor as AssetUpgradeComponent).TimeRemaining, BoosterType.Upgrading, (constructor as AssetUpgradeComponent).BoosterCategory, ConvertionType.Upgrades) : 0);
                                    gems += gemConverter.ConvertCurrencyToGem(currenciesToDeduct);

                                    PlayerProfileComponent playerProfileSource = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                                    if (playerProfileSource != null && gems > playerProfileSource.Gems)
                                        playerProfileSource.DispatchEventNoGems(gems - playerProfileSource.Gems);
                                    else
                                    {
                                        // The running timer is finished before StartUpgrade is
                                        // called.
                                        if (constructor != null)
                                        {
                                            (constructor as AssetUpgradeComponent).SkipTimer();
                                        }
                                        upgrade.StartUpgrade();
                                    }
                                    break;
                                // The instant path raises AnyUpgradeStartedEvent directly through
                                // AssetUpgradeStarted.
                                case 2: //instant upgrade
                                    upgrade.InstantUpgrade();
                                    AssetUpgradeStarted(asset);
                                    break;
                            }
                            // Gets the HUD again instead of using the captured one, then clears
                            // the field so that the next popup registers a new listener.
                            Scene.GetGameplay().GetComponent<HUDComponent>().RemoveEventListener(popupListener);
                            popupListener = null;
                        }));

                        // A false return means no popup was shown, so the listener is removed and
                        // the upgrade starts at once, with the started event and the progress bar.
                        if (!hud.ShowUpgradeTroopPayGemPopup(upgrade.NextCost, GetDisplayName(asset), "menu.UpgradeWord", upgrade.BoosterCategory))
                        {
                            Scene.GetGameplay().GetComponent<HUDComponent>().RemoveEventListener(popupListener);
                            popupListener = null;
                            upgrade.StartUpgrade();

                            AssetUpgradeStarted(asset);

                            if (progressBar != null)
                            {
                                progressBar.OnStart();
                                ShowProgressBar(asset);
                            }

                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only TroopsUpgradeComponent sources are handled. The entry is found by its upgrade
        /// object, and no progress bar is shown for upgrades completed with instant gems.
        /// </summary>
        protected override void UpgradeStarted(object sender, Game.UpgradeEventArgs args)
        {
            base.UpgradeStarted(sender, args);

            if (args.Source is TroopsUpgradeComponent)
            {
                var troopsUpgrade = args.Source as TroopsUpgradeComponent;
                AssetInfo asset = Assets
                    .Where(x => x.Asset.GetComponent<TroopsUpgradeComponent>() == troopsUpgrade)
                    .FirstOrDefault();

                AssetUpgradeStarted(asset);

                if (!args.UseInstantGems && progressBar != null)
                {
                    progressBar.OnStart();
                    ShowProgressBar(asset);
                }
            }
        }

        /// <summary>
        /// Uses the same index-or-Id addressing as NativeUpgradeTroop, but applies InstantUpgrade
        /// with no prompt once CanUpgrade passes.
        /// </summary>
        public void NativeInstantUpgradeTroop(bool isTroop, int assetId)
        {
            AssetInfo asset;
            if (!isTroop)
            {
                asset = Assets[assetId];
            }
            else
            {
                asset = Assets.Where(x => x is TroopInfo && (x as TroopInfo).Troop.Id == assetId).FirstOrDefault();
            }

            AssetUpgradeComponent upgrade = asset.Asset.GetComponent<AssetUpgradeComponent>();
            GameObject gameplay = Scene.GetGameplay();
            HUDComponent hud = gameplay.GetComponent<HUDComponent>();

            if (upgrade != null && gameplay != null && hud != null)
            {
                UpgradeConditions failingConditions;
                if (!upgrade.CanUpgrade(UpgradeConditionsToCheck, out failingConditions))
                {
                    hud.ShowErrorMessage(GetUnlockConditionsString(failingConditions, upgrade));
                    return;
                }
                else
                {
                    // If the blacksmith building is upgrading at the same time,
                    // doNotHideProgressBarWhenCompleted is set before the instant upgrade.
                    if (GetComponent<BuildingUpgradeComponent>().Upgrading)
                    {
                        if (progressBar != null)
                            doNotHideProgressBarWhenCompleted = true;
                    }
                    upgrade.InstantUpgrade();
                    AssetUpgradeStarted(asset);
                }
            }
        }

        /// <summary>
        /// By default it describes the next level: an upgrade at level 4 reports the conditions for
        /// level 5.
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
        /// id is an index into Assets, and non-trap entries are ignored.
        /// </summary>
        public virtual void NativeShowTrapInfos(int id)
        {
            var trapInfo = Assets[id] as TrapInfo;
            if (trapInfo == null) return;
            var upgradeComponent = trapInfo.Trap.GetComponent<AssetUpgradeComponent>();
            // The placed trap's level is overwritten with the entry's level while its object is
            // briefly enabled, so InfoPrompt shows the blacksmith's level. The object ends up
            // disabled whatever its earlier state was.
            upgradeComponent.GameObject.Enabled = true;
            upgradeComponent.Level = trapInfo.Asset.GetComponent<TroopsUpgradeComponent>().Level;
            upgradeComponent.GameObject.Enabled = false;

            upgradeComponent.InfoPrompt();
        }

        /// <summary>
        /// Returns the entry whose Troop equals the given definition, or null; entries without a
        /// Troop link are skipped.
        /// </summary>
        public TroopInfo GetTroopAsset(TroopsTypeComponent.TroopInfos troop)
        {
            return Assets.Where(x => x is TroopInfo && ((x as TroopInfo).Troop != null) && (x as TroopInfo).Troop.Equals(troop)).FirstOrDefault() as TroopInfo;
        }

        public virtual AssetInfo GetTroopAssetById(int id)
        {
            return Assets.Where(x => x is TroopInfo && ((x as TroopInfo).Troop != null) && (x as TroopInfo).Troop.Id == id).FirstOrDefault();
        }

        public TrapInfo GetTrapAsset(GameObject trap)
        {
            // Trap lookups by object or by object name give null when no entry links to that trap.
            return Assets.Where(x => x is TrapInfo && ((x as TrapInfo).Trap != null) && ((x as TrapInfo).Trap).Equals(trap)).FirstOrDefault() as TrapInfo;
        }

        public TrapInfo GetTrapAssetByName(string trapName)
        {
            return Assets.Where(x => x is TrapInfo && ((x as TrapInfo).Trap != null) && (x as TrapInfo).Trap.Name == trapName).FirstOrDefault() as TrapInfo;
        }

        /// <summary>
        /// Name used to find the placed construction. TroopInfo is tested first, so pets return
        /// their UnitCodeName.
        /// </summary>
        public virtual string GetGameObjectName(AssetInfo asset)
        {
            if (asset is TroopInfo)
            {
                return (asset as TroopInfo).Troop.UnitCodeName;
            } else if (asset is TrapInfo)
            {
                return (asset as TrapInfo).Trap.Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Opens the upgrade menu and sends list selections to NativeShowUpgradePrompt as a type
        /// and an asset id.
        /// </summary>
        public override void ShowImproveMenu()
        {
            GameObject gameplay = Scene.GetGameplay();
            HUDComponent hud = gameplay.GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_UPGRADE_TROOPS_MENU", null);
                hud.OverrideNativeFunction("NativeUpgradeTroopsListItemSelected", new Action<int, int>(NativeShowUpgradePrompt), true);
            }
        }

        /// <summary>
        /// Builds the menu payload: one row per troop, pet and trap entry, grouped into tabs and
        /// returned as a list of tab and unitsList pairs.
        /// </summary>
        protected virtual object NativeGetUpgradeTroopsInfo()
        {
            GameObject gameplay = Scene.GetGameplay();
            HUDComponent hud = gameplay.GetComponent<HUDComponent>();
            CurrencyManagerComponent currenciesManager = gameplay.GetComponent<CurrencyManagerComponent>();
            GameObject player = Scene.GetPlayer(false);
            RuneComponent runes = player != null ? player.GetComponent<RuneComponent>() : null;
            ConstructorComponent constructor = gameplay.GetComponent<ConstructorComponent>();
            var data = new List<object>();
            var soldiers = new List<Tuple<int, string, object>>();

            // Troops
            foreach (
                TroopInfo troop in
                    Assets.Where(x => x is TroopInfo))
            {
                UpgradeConditions failingConditions = UpgradeConditions.None;
                AssetUpgradeComponent upgrade = troop.Asset.GetComponent<AssetUpgradeComponent>();
                var id = troop.Troop;
                // Rows are sorted by this value below; 1 is passed as the fallback.
                var neededBarrackLevel = upgrade.GetValue<int>("BarrackLevelRequired", 1);
                object listToSend = null;
                var nextUpgradeCost =new List<object>(upgrade.NextCost.Count);
                // Every cost line gets the same enough flag, computed for the whole NextCost
                // rather than for that single currency.
                foreach(var cost in upgrade.NextCost)
                {
                    nextUpgradeCost.Add(new { type = cost.Currency,value=cost.Amount,enough=currenciesManager.HasCurrency(upgrade.NextCost)});
                }
                listToSend = nextUpgradeCost;

                var isSpirit = troop is PetInfo;
                // Pets use the spirit rune reduction and other troops use the troop one; without a
                // player RuneComponent the plain NextUpgradeTime is shown.
                var troopRunetype = isSpirit ? RuneComponent.Type.ReduceSpiritUpgrade : RuneComponent.Type.ReduceTroopUpgrade;
                bool isBoosted;

                // Member initializers run in order, so localizedReqs fills failingConditions
                // before button1Active and description read it. button1Active is false only when
                // nothing is running and the failing conditions are exactly MaxLevelReached.
                // assetId is the troop Id.
                soldiers.Add(new Tuple<int, string, object>(neededBarrackLevel,isSpirit?"menu.Spirits":"menu.Troops", new
                {
                    assetId = id.Id.ToString(),
                    name = id.NameLabel,
                    icon = id.UnitIconOn,
                    inProgress = upgrade.Upgrading,
                    localizedReqs = !upgrade.CanUpgrade(UpgradeConditionsToCheck, out failingConditions),
                    button1Active = upgrade.Upgrading || failingConditions != UpgradeConditions.MaxLevelReached,
                    description = GetUnlockConditionsString(failingConditions, upgrade),
                    cost = listToSend,
                    upgradeTime = DateTimeUtil.FormatTime(runes != null ? runes.GetBoostedUpgradeTime(upgrade, troopRunetype, out isBoosted) : upgrade.NextUpgradeTime),
                    counter=0
                }));
            }

            // Traps
            foreach (
                TrapInfo trap in
                    Assets.Where(x => x is TrapInfo))
            {
                UpgradeConditions failingConditions = UpgradeConditions.None;
                BuildingComponent boostedTrap = trap.Trap.GetComponent<BuildingComponent>();
                AssetUpgradeComponent upgrade = trap.Asset.GetComponent<AssetUpgradeComponent>();
                var neededBarrackLevel = upgrade.GetValue<int>("BarrackLevelRequired", 1);
                bool isBaseTrap=false;
                object listToSend=null;
                var nextUpgradeCost = new List<object>(upgrade.NextCost.Count);
                foreach (var cost in upgrade.NextCost)
                {
                    nextUpgradeCost.Add(new { type = cost.Currency, value = cost.Amount, enough = currenciesManager.HasCurrency(upgrade.NextCost) });
                }
                listToSend = nextUpgradeCost;
                // Trap rows use their index in Assets as assetId and counter 1, the same index and
                // type value that NativeShowUpgradePrompt tests for traps. Trap times are not
                // rune-adjusted.
                soldiers.Add(new Tuple<int, string, object>(neededBarrackLevel,"menu.Traps", new
                {
                    assetId = Assets.FindIndex(x => x.Equals(trap)).ToString(),
                    name = boostedTrap.DisplayNameId,
                    icon = boostedTrap.MenuIcon,
                    inProgress = upgrade.Upgrading,
                    localizedReqs = !upgrade.CanUpgrade(UpgradeConditionsToCheck, out failingConditions),
                    button1Active = upgrade.Upgrading || failingConditions != UpgradeConditions.MaxLevelReached,
                    description = GetUnlockConditionsString(failingConditions, upgrade),
                    cost = listToSend,
                    upgradeTime = DateTimeUtil.FormatTime(upgrade.NextUpgradeTime),
                    isBaseTrap,
                    counter=1
                }));
            }

            // OrderBy is stable, so rows with equal levels keep troops ahead of traps. Tabs follow
            // their first appearance after sorting: a troop at 1, a trap at 1, a troop at 2 and a
            // pet at 3 give the tabs Troops, Traps, Spirits.
            soldiers = soldiers.OrderBy(x => x.Item1).ToList();
            foreach (string tab in soldiers.Select(x => x.Item2).Distinct())
                data.Add(new { tab = tab, unitsList = soldiers.Where(x => x.Item2 == tab).Select(x => x.Item3).ToList() });
            var returnToAS = new {
               list = data
            };
            return returnToAS;
        }

        /// <summary>
        /// For type 1, assetId is an Assets index for a trap; for any other type, it is a troop Id.
        /// </summary>
        protected virtual void NativeShowUpgradePrompt(int type, int assetId)
        {
            if (type == 1) //traps
            {
                var trapInfo = Assets[assetId];
                if (trapInfo != null)
                {
                    var constructionName = GetGameObjectName(trapInfo);
                    GameObject gameplayObj = Scene.GetGameplay();
                    if (gameplayObj != null)
                    {
                        ConstructorComponent constructorComponent = gameplayObj.GetComponent<ConstructorComponent>();
                        if (constructorComponent != null)
                        {
                            // The placed construction is found by the name from GetGameObjectName,
                            // so its BuildingUpgradeComponent can show the trap prompts.
                            GameObject constructionBuilding = constructorComponent.Constructions.FirstOrDefault(x => x.Name.Equals(constructionName));
                            if (constructionBuilding != null)
                            {
                                BuildingUpgradeComponent building = constructionBuilding.GetComponent<BuildingUpgradeComponent>();
                                building.GameObject.Enabled = true;
                                // The level is copied from the entry while the object is briefly
                                // enabled; at the highest level only the info prompt is shown, and
                                // below it the upgrade prompt.
                                building.Level = trapInfo.Asset.GetComponent<TroopsUpgradeComponent>().Level;
                                building.GameObject.Enabled = false;
                                if (building.Level == building.HighestLevel)
                                    building.InfoPrompt();
                                else
                                    building.UpgradeTrapPrompt();
                            }
                        }
                    }
                }
            }
            else
            {
                var trap = GetTroopAssetById(assetId);
                if (trap != null)
                {
                    var troopUpgradeComponent = trap.Asset.GetComponent<UpgradeComponent>();
                    // A troop at its highest level gets the info screen; any other gets the
                    // upgrade screen.
                    if (troopUpgradeComponent.Level == troopUpgradeComponent.HighestLevel)
                    {
                        TroopsType.ShowTroopInfo(assetId.ToString());
                    }
                    else
                        TroopsType.ShowTroopUpgrade(assetId);
                }
            }
        }

        public override void Cancel(AssetInfo info)
        {
            // The event is raised after base.Cancel, with the full template RelativePath as
            // AssetName.
            base.Cancel(info);
            var blacksmithArgs = new UpgradeEventArgs();
            blacksmithArgs.AssetName = info.Reference.RelativePath;
            blacksmithArgs.Asset = info;

            RaiseEvent(AnyUpgradeCancelledEvent, blacksmithArgs);
        }

        private void AssetUpgradeStarted(AssetInfo asset)
        {
            var blacksmithArgs = new UpgradeEventArgs();
            blacksmithArgs.AssetName = asset.Reference.RelativePath;
            blacksmithArgs.Asset = asset;
            if (!string.IsNullOrEmpty(blacksmithArgs.AssetName))
            {
                // Strips the directory and the extension, so a path like units/archer.tpl becomes
                // archer; a null or empty path is passed through unchanged.
                blacksmithArgs.AssetName = System.IO.Path.GetFileNameWithoutExtension(blacksmithArgs.AssetName);
            }

            RaiseEvent(AnyUpgradeStartedEvent, blacksmithArgs);
        }
    }
}
