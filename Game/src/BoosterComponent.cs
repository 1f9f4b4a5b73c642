/*
 * Keeps the player's timed boosts in three lists (speed boosters, skip-cost reductions and
 * instant-build-cost reductions), plus a list of pending rewards the player has not yet activated.
 * Rewards arrive through AddPendingBooster or the Create* RPCs. Activating a pending unit either
 * skips running timers at once or goes through CreateBoosterToGivenList, which extends a matching
 * entry or adds a new one. Gameplay code reads the strongest live entry through GetApplicable* and
 * GetBoostedUpgradeTime. The HUD pulls formatted rows through native functions that OnStart
 * registers and OnStop removes. Expiry is measured against Scene.Commander.TimeStamp, and flags
 * set by RPCs or the tutorial trigger become events on a later OnUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Sequences;
using Game.Components.Utils;
using JsonFx.Json;
using System.Globalization;

namespace Game
{
    /// <summary>
    /// This component handles a running list of boosters that apply to the current player.
    /// </summary>
    [Scriptable]
    [Component("Game Specific/Meta/Booster")]
    [KeepInHeadlessMode()]
    internal class BoosterComponent : Component
    {
        /// <summary>
        /// This class holds a description of the improvements given by a Booster.
        /// </summary>
        public class Booster
        {
            /// <summary>
            /// The time when this booster was acquired.
            /// </summary>
            public DateTime StartTimeStamp { get; set; }

            /// <summary>
            /// The duration of the booster, in seconds.
            /// </summary>
            public int DurationSeconds { get; set; }

            /// <summary>
            /// The affected (or boosted) type of process (Crafting, Training or Upgrading).
            /// </summary>
            public BoosterType Type { get; set; }

            /// <summary>
            /// The affected category (batiment category for training/upgrading, card color for crafting).
            /// </summary>
            public string Category { get; set; }

            /// <summary>
            /// The percentage of speedup given by the boost.
            /// </summary>
            public float SpeedUpPercent { get; set; }

            /// <summary>
            /// Returns the remaining time until the indicated booster expires.
            /// </summary>
            /// <param name="scene">The scene.</param>
            /// <returns>A time span.</returns>
            public TimeSpan GetTimeleft(Scene scene)
            {
                // End time is start plus duration, and the commander's clock is subtracted from
                // it, so the span turns zero or negative once the entry has expired. Example: a
                // start of 10:00:00 with 600 seconds, read at 10:04:00, leaves 6 minutes.
                return (StartTimeStamp + TimeSpan.FromSeconds(DurationSeconds)) - scene.Commander.TimeStamp;
            }
        }

        /// <summary>
        /// A reward held in reserve until the player activates it; qty counts how many identical
        /// uses are left.
        /// </summary>
        public class PendingBooster
        {
            /// <summary>
            /// infos is not serialized. OnStart rebuilds it from CRM_Name and qty through
            /// Reward.GetInfos, so a stored entry has no infos until then.
            /// </summary>
            [DoNotSerialize()]
            public SkipRewardInfos infos { get; set; }
            public int qty { get; set; }
            public string CRM_Name { get; set; }
            public Reward.FromType From { get; set; }

            public PendingBooster() { }

            public PendingBooster(SkipRewardInfos infos_, int qty_, string CRM_Name_, Reward.FromType From_)
            {
                infos = infos_;
                qty = qty_;
                CRM_Name = CRM_Name_;
                From = From_;
            }
        }

        /// <summary>
        /// These three flags are set by RPC handlers and by TryToTriggerBoosterTutorial, and
        /// cleared in OnUpdate only when the matching event has a subscriber. An event raised with
        /// nobody listening therefore waits rather than being lost.
        /// </summary>
        private bool MustPropagateFirstTimeBoosterReceived { get; set; }
        private bool MustPropagateBoosterMenuClosed;
        private bool MustPropagateBoosterMenuOpened;

        /// <summary>
        /// A list of boosters that are currently active.
        /// </summary>
        public List<Booster> Boosters { get; set; }
        /// <summary>
        /// Stored, merged and expired exactly like Boosters, but kept in its own list so lookups
        /// never mix the kinds.
        /// </summary>
        public List<Booster> SkipCostReductions { get; set; }
        public List<Booster> InstantBuildCostReductions { get; set; }
        /// <summary>
        /// Unlike the other lists, the constructor does not create this one. It stays null until
        /// AddPendingBooster runs, so every reader checks for null.
        /// </summary>
        public List<PendingBooster> PendingBoosters { get; set; }

        /// <summary>
        /// A list of boosterPacks and the associated boosters in the UI.
        /// </summary>
        BoosterInfoComponent boosterInfo;

        /// <summary>
        /// Tells listeners whether the reward that started the first-time booster flow came from an
        /// in-app purchase.
        /// </summary>
        public class FirstTimeReceivedBoosterEventArgs : EventArgs
        {
            public bool BoosterWasBought { get; set; }
        }

        /// <summary>
        /// Raised by ActivateBooster with the reward's CRM name before the reward's effects are
        /// applied; the shown code always passes true for IsActivate.
        /// </summary>
        public class ActivateBoosterEventArgs : EventArgs
        {
            public string BoosterName { get; set; }
            public bool IsActivate { get; set; }

            public ActivateBoosterEventArgs(string boosterName, bool isActivate)
            {
                BoosterName = boosterName;
                IsActivate = isActivate;
            }
        }

        public delegate void ActivateBoosterEventFunc(object sender, ActivateBoosterEventArgs args);

        public event ActivateBoosterEventFunc OnActivateBooster = null;
        [Scriptable]
        public event EventHandler<FirstTimeReceivedBoosterEventArgs> OnFirstTimeReceivedBooster = null;

        [Scriptable]
        public event EventHandler OnBoosterMenuOpened = null;
        [Scriptable]
        public event EventHandler OnBoosterMenuClosed = null;

        /// <summary>
        /// Creates the three timed lists so they are never null; PendingBoosters is left null on
        /// purpose.
        /// </summary>
        public BoosterComponent()
        {
            Boosters = new List<BoosterComponent.Booster>();
            SkipCostReductions = new List<BoosterComponent.Booster>();
            InstantBuildCostReductions = new List<BoosterComponent.Booster>();
        }

        public override void OnStart()
        {
            base.OnStart();
            // The HUD may be absent; in that case no native functions or listeners are registered,
            // but cleanup and counting below still run.
            HUDComponent globalhud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (globalhud != null)
            {
                // The HUD script calls these handlers by name. OnStop removes the same names, so
                // any name added here must also be removed there.
                globalhud.OverrideNativeFunction("NativeGetBoosterText", (Func<string , System.Object>)NativeGetBoosterText);
                globalhud.OverrideNativeFunction("NativeOnBoosterClose", (Action)FirstTimeMenuExit);
                globalhud.OverrideNativeFunction("NativeGetBoosters", (Func<System.Object>)NativeGetBoosters);
                globalhud.OverrideNativeFunction("NativeActivatePendingBooster", (Action<int>)NativeActivatePendingBooster);
                globalhud.OverrideNativeFunction("NativeGetPendingBoosters", (Func<System.Object>)NativeGetPendingBoosters);
                globalhud.AddEventListener("RUNES_MENU_OPEN", (Action<Dictionary<string, System.Object>>)FirstTimeMenuEnter);
            }
            // Cached for icon and pack lookups in AddBoosterToMenuList, NativeGetPendingBoosters
            // and CreateBoosterToGivenList. It must exist before those run.
            boosterInfo = Scene.GetGameplay().GetComponent<BoosterInfoComponent>();

            // Drops entries whose end time passed while the game was not running, before the HUD
            // counter is refreshed. The strict comparison keeps an entry that ends exactly now;
            // OnConstantUpdate's <= check removes it later.
            RemoveExpiredBoosters(Boosters);
            RemoveExpiredBoosters(SkipCostReductions);
            RemoveExpiredBoosters(InstantBuildCostReductions);
            // Loaded pending entries carry no infos, so it is rebuilt from the CRM name. If
            // GetInfos returns null, infos keeps its current value. If GetInfos returns infos of
            // another type, the "as" cast sets infos to null.
            if(PendingBoosters != null)
            {
                PendingBoosters.ForEach(x => {
                    RewardInfos infos = Reward.GetInfos(Scene, x.CRM_Name, x.qty);
                    if(infos != null)
                        x.infos = infos.Infos as SkipRewardInfos;
                });
            }

            UpdateGUI();
            // Counts list entries, not pending units. Example: 2 boosters, 1 skip-cost reduction,
            // no instant-build reduction and 3 pending entries give 6. Any count above zero tries
            // the tutorial with bought set to false.
            int countBoosters = Boosters.Count + SkipCostReductions.Count + InstantBuildCostReductions.Count;
            if (PendingBoosters != null)
            {
                countBoosters += PendingBoosters.Count;
            }
            if (countBoosters > 0)
            {
                TryToTriggerBoosterTutorial(false);
            }
        }

        /// <summary>
        /// Empties all four lists directly. Unlike ClearBoosters, it also clears pending rewards,
        /// has no RPC gate, and does not refresh the HUD.
        /// </summary>
        public void ClearRunes()
        {
            InstantBuildCostReductions.Clear();
            SkipCostReductions.Clear();
            Boosters.Clear();
            if(PendingBoosters != null)
            {
                PendingBoosters.Clear();
            }
        }


        /// <summary>
        /// Set by SetTutorialEnded. Once true, TryToTriggerBoosterTutorial no longer starts the
        /// first-time flow.
        /// </summary>
        public bool TriggeredFirstTimeBoosterReceived { get; set; }

        /// <summary>
        /// Set when the first-time flow starts. It gates the menu enter and exit RPCs and blocks
        /// any second trigger; nothing in this class resets it.
        /// </summary>
        bool boosterTutorialTriggered = false;
        public override void OnUpdate()
        {
            base.OnUpdate();
            // Bought was captured when the flow was triggered, so the event reports the source of
            // that first reward, not the most recent one.
            if (MustPropagateFirstTimeBoosterReceived && OnFirstTimeReceivedBooster != null)
            {
                MustPropagateFirstTimeBoosterReceived = false;
                OnFirstTimeReceivedBooster(this, new FirstTimeReceivedBoosterEventArgs { BoosterWasBought = Bought });
            }

            if(MustPropagateBoosterMenuClosed && OnBoosterMenuClosed != null)
            {
                MustPropagateBoosterMenuClosed = false;
                OnBoosterMenuClosed(this, EventArgs.Empty);
            }

            if(MustPropagateBoosterMenuOpened && OnBoosterMenuOpened != null)
            {
                MustPropagateBoosterMenuOpened = false;
                OnBoosterMenuOpened(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Expiry runs only during the Build phase. In other phases expired entries stay in the
        /// lists, although the GetApplicable* lookups still skip them by time.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            PhaseComponent.Phase currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            if (currentPhase == PhaseComponent.Phase.Build)
            {
                HUDComponent globalhud = Scene.GetGameplay().GetComponent<HUDComponent>();
                bool removedAny = false;
                // Only the timed lists are scanned; pending rewards have no clock.
                List<Booster>[] list = { Boosters, SkipCostReductions, InstantBuildCostReductions };
                foreach (List<Booster> boosters in list)
                {
                    // The <= test also removes an entry whose remaining time is exactly zero.
                    if (boosters.RemoveAll(x => x.GetTimeleft(Scene).TotalSeconds <= 0) > 0)
                        removedAny = true;
                }
                // BOOSTER_END is sent once per tick however many entries were removed. Without a
                // HUD the removal still happens, but UpdateGUI is skipped.
                if (removedAny && globalhud != null)
                {
                    globalhud.DispatchEvent("BOOSTER_END");
                    UpdateGUI();
                }
            }
        }

        #region Events

        /// <summary>
        /// Leaving boosters
        /// </summary>
        /// <returns></returns>
        [RPC]
        bool FirstTimeMenuEnterCmd()
        {
            // When Command returns false, the flag is not set and the caller gets false; otherwise
            // the flag is raised as OnBoosterMenuOpened on a later OnUpdate.
            if (!this.Command("FirstTimeMenuEnterCmd", new object[0]))
            {
                return false;
            }
            MustPropagateBoosterMenuOpened = true;
            return true;
        }

        [RPC]
        bool FirstTimeMenuExitCmd()
        {
            // Same pattern as the enter RPC; the flag becomes OnBoosterMenuClosed on a later
            // OnUpdate.
            if (!this.Command("FirstTimeMenuExitCmd", new object[0]))
            {
                return false;
            }
            MustPropagateBoosterMenuClosed = true;
            return true;
        }

        /// <summary>
        /// Listener for RUNES_MENU_OPEN. It forwards only while the first-time booster flow is
        /// active, so ordinary menu openings raise no event.
        /// </summary>
        private void FirstTimeMenuEnter(Dictionary<string, object> dic)
        {
            if(boosterTutorialTriggered)
                FirstTimeMenuEnterCmd();
        }

        /// <summary>
        /// Registered as NativeOnBoosterClose, with the same tutorial gate as the enter handler.
        /// </summary>
        private void FirstTimeMenuExit()
        {
            if(boosterTutorialTriggered)
                FirstTimeMenuExitCmd();
        }

        #endregion

        public override void OnStop()
        {
            base.OnStop();

            // Mirrors the registrations in OnStart so the HUD keeps no handlers pointing at a
            // stopped component.
            HUDComponent globalhud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (globalhud != null)
            {
                globalhud.RemoveNativeFunctionOverride("NativeGetBoosterText");
                globalhud.RemoveNativeFunctionOverride("NativeOnBoosterClose");
                globalhud.RemoveNativeFunctionOverride("NativeGetBoosters");
                globalhud.RemoveNativeFunctionOverride("NativeGetPendingBoosters");
                globalhud.RemoveNativeFunctionOverride("NativeActivatePendingBooster");
                // The listener is removed by delegate alone, without the event name used when it
                // was added.
                globalhud.RemoveEventListener((Action<Dictionary<string, System.Object>>)FirstTimeMenuEnter);
            }
        }

        /// <summary>
        /// One row of the active-boosters menu. timer holds the seconds left; it is used to pick
        /// the row to keep and to sort the rows, but it is not sent to the HUD.
        /// </summary>
        class BoosterFlashInfo
        {
            public string rune;
            public string detail;
            public string time;
            public string image;
            public double timer;
        }

        /// <summary>
        /// A menu row that also carries the position of its pending entry.
        /// </summary>
        class BoosterFlashInfoPending : BoosterFlashInfo
        {
            public int index;

            public BoosterFlashInfoPending(string rune_, string detail_, string time_, string image_, double timer_, int index_)
            {
                rune = rune_;
                detail = detail_;
                time = time_;
                image = image_;
                timer = timer_;
                index = index_;
            }
        }

        /// <summary>
        /// Collapses entries into one row per key, where the key is rune plus category plus type,
        /// and the row with the most time left wins. Example: rune "Booster", category "Infantry"
        /// and type Training give "BoosterInfantryTraining". For type All the category is dropped,
        /// so every All entry in one list shares the key "BoosterAll".
        /// </summary>
        void AddBoosterToMenuList(Booster booster, string rune, BoosterApplyType applyType, Dictionary<string, BoosterFlashInfo> data)
        {
            double approxTiming = booster.GetTimeleft(Scene).TotalSeconds;
            string thisBooster = (booster.Type == BoosterType.All ? "" : booster.Category) + booster.Type.ToString();
            string key = rune + thisBooster;
            BoosterFlashInfo dataInfo;
            // A new key is stored; an existing key is replaced only by an entry that lasts longer.
            // The kept row's tooltip therefore shows that entry's percentage.
            if (!data.TryGetValue(key, out dataInfo) || approxTiming > dataInfo.timer)
            {
                data[key] = new BoosterFlashInfo
                {
                    rune = rune,
                    timer = approxTiming,
                    image = boosterInfo.GetMenuIcon(thisBooster, booster, null),
                    time = DateTimeUtil.FormatTime(Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle(approxTiming, CultureInfo.InvariantCulture)), true),
                    detail = GetTooltip(booster, applyType)
                };
            }
        }

        /// <summary>
        /// intTime and category are read only to order the rows in NativeGetPendingBoosters.
        /// </summary>
        private class PendingBoosterFlashData
        {
            public string rune { get; set; }
            public string time { get; set; }
            public string icon { get; set; }
            public int index { get; set; }
            public string detail { get; set; }
            public int intTime;
            public string category;
        }
        /// <summary>
        /// Builds one row per pending unit. Every row from the same entry carries that entry's
        /// position in PendingBoosters as index, so the HUD can hand the index back to
        /// NativeActivatePendingBooster. Example: entries [A qty 2, B qty 1] give rows with indexes
        /// 0, 0 and 1. Sorting later reorders the rows, but each index still names its list slot.
        /// </summary>
        public object NativeGetPendingBoosters()
        {
            int index = 0;
            var list = new List<PendingBoosterFlashData>();
            if (PendingBoosters != null)
            {
                for (int i = 0; i < PendingBoosters.Count; i++)
                {
                    var x = PendingBoosters[i];
                    // Built the same way as the key in AddBoosterToMenuList. There is no Booster
                    // instance yet, so the category is passed to GetMenuIcon separately.
                    string thisBooster = (x.infos.type == BoosterType.All ? "" : x.infos.category) + x.infos.type.ToString();
                    // BR_SKIP keeps this default, so its tooltip uses the timer-reduction text.
                    BoosterApplyType applyType = BoosterApplyType.Booster;
                    string rune = "";
                    string time = "";
                    string icon = boosterInfo.GetMenuIcon(thisBooster, null, x.infos.category);
                    // bInfos is null when infos is a plain SkipRewardInfos. The skip case leaves
                    // time empty and does not read bInfos; the other cases read bInfos.time.
                    BoosterRewardInfos bInfos = x.infos as BoosterRewardInfos;
                    switch (x.infos.boosterRewardType)
                    {
                        case SkipRewardInfos.BoosterRewardType.BR_BOOSTER:
                            applyType = BoosterApplyType.Booster;
                            rune = "Booster";
                            time = DateTimeUtil.FormatTime(Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle(bInfos.time, CultureInfo.InvariantCulture)), true);
                            break;
                        case SkipRewardInfos.BoosterRewardType.BR_SKIP:
                            rune = "Skip";
                            break;
                        case SkipRewardInfos.BoosterRewardType.BR_INSTANTBUILDCOST:
                            applyType = BoosterApplyType.InstantBuildCostReduction;
                            time = DateTimeUtil.FormatTime(Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle(bInfos.time, CultureInfo.InvariantCulture)), true);
                            rune = "InstantBuildCost";
                            break;
                        case SkipRewardInfos.BoosterRewardType.BR_SKIPCOST:
                            applyType = BoosterApplyType.SkipCostReduction;
                            time = DateTimeUtil.FormatTime(Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle(bInfos.time, CultureInfo.InvariantCulture)), true);
                            rune = "SkipCost";
                            break;
                    }
                    // A temporary Booster used only to build the tooltip and the duration used for
                    // sorting. Without BoosterRewardInfos, boost and time fall back to zero.
                    Booster booster = new Booster
                    {
                        Type = x.infos.type,
                        Category = x.infos.category,
                        SpeedUpPercent = bInfos != null ? bInfos.boost : 0.0f,
                        DurationSeconds = bInfos != null ? bInfos.time : 0
                    };
                    // A qty of zero or below adds no rows, but index still advances so later rows
                    // keep their true list positions.
                    for (int j = 0; j < x.qty; j++)
                    {
                        list.Add(new PendingBoosterFlashData
                        {
                            rune = rune,
                            time = time,
                            icon = icon,
                            index = index,
                            detail = GetTooltip(booster, applyType),
                            intTime = booster.DurationSeconds,
                            category = x.infos.category
                        });
                    }
                    index++;
                }
            }

            // Rows sort by rune name, then category, then duration ascending, so units of one kind
            // appear together with the shortest first.
            return list.OrderBy(x => x.rune).ThenBy(x => x.category).ThenBy(x => x.intTime).ToList();
        }

        /// <summary>
        /// HUD entry point; i is the index value from a NativeGetPendingBoosters row.
        /// </summary>
        public void NativeActivatePendingBooster(int i)
        {
            ActivateBooster(i);
        }

        /// <summary>
        /// Merges the live entries of all three lists into one dictionary. The rune prefix keeps
        /// keys from different lists apart. Rows are sorted by seconds left, soonest first, and
        /// each is returned as rune, icon, formatted time and tooltip.
        /// </summary>
        public object NativeGetBoosters()
        {

            List<Booster> applicableBoosters = GetAllApplicableBoosters();
            List<Booster> applicableSpeedups = GetAllApplicableSkipCostReductions();
            List<Booster> applicableInstantBuildCostReductions = GetAllApplicableInstantBuildCostReduction();
            // Capacity is the total entry count, which is an upper bound because entries with
            // equal keys collapse.
            Dictionary<string, BoosterFlashInfo> data = new Dictionary<string, BoosterFlashInfo>(applicableSpeedups.Count +
                applicableInstantBuildCostReductions.Count + applicableBoosters.Count);
            foreach (var booster in applicableBoosters)
            {
                AddBoosterToMenuList(booster, "Booster", BoosterApplyType.Booster, data);
            }
            foreach (var booster in applicableSpeedups)
            {
                AddBoosterToMenuList(booster, "SkipCost", BoosterApplyType.SkipCostReduction, data);
            }
            foreach (var booster in applicableInstantBuildCostReductions)
            {
                AddBoosterToMenuList(booster, "InstantBuildCost", BoosterApplyType.InstantBuildCostReduction, data);
            }

            List<MultiReturn<string, string, string, string>> toReturn = data.Values.OrderBy(x => x.timer)
                .Select(x => new MultiReturn<string, string, string, string>(x.rune, x.image, x.time, x.detail)).ToList();
            return toReturn;
        }


        public object NativeGetBoosterText(string booster)
        {
            // Looks up the reward by name with a quantity of 1. If it is unknown or not a
            // BoosterRewardInfos, all three strings stay empty.
            RewardInfos infos = Reward.GetInfos(Scene, booster, 1);
            string title = "";
            string detail = "";
            string appliesTo = "";

            if (infos != null && infos.Infos != null)
            {
                BoosterRewardInfos bInfos = infos.Infos as BoosterRewardInfos;
                if (bInfos != null)
                {

                    // Only Type and Category of this temporary Booster are read below.
                    Booster tempBooster = new Booster { Category = bInfos.category, DurationSeconds = bInfos.time, 
                        SpeedUpPercent = bInfos.boost, StartTimeStamp = System.DateTime.Now, Type = bInfos.type };
                    // Uses the same key mapping as GetAppliesTo, e.g. category "Infantry" with
                    // Training reads "menu.InfantryTraining".
                    switch (tempBooster.Type)
                    {
                        case BoosterType.CardCrafting:
                            appliesTo = LocalizationManager.FormatString("menu.CardCrafting");
                            break;
                        case BoosterType.Training:
                            appliesTo = LocalizationManager.FormatString("menu." + tempBooster.Category + "Training");
                            break;
                        case BoosterType.Upgrading:
                            appliesTo = LocalizationManager.FormatString("menu." + tempBooster.Category + "Upgrade");
                            break;
                        case BoosterType.All:
                            appliesTo = LocalizationManager.FormatString("menu.BoosterEverything");
                            break;
                        default:
                            break;
                    }

                    // Title and detail follow the reward category, not the booster type. The
                    // detail text gets no percentage argument here, unlike in GetTooltip.
                    switch(infos.Category)
                    {
                        case RewardInfos.RewardCategory.Booster:
                            title =  LocalizationManager.FormatString("menu.ReduceTimerName");
                            detail = LocalizationManager.FormatString("menu.ReduceTimer");
                            break;
                        case RewardInfos.RewardCategory.SkipCost:
                            title =  LocalizationManager.FormatString("menu.ReduceGemSkipName");
                            detail = LocalizationManager.FormatString("menu.ReduceGemSkip");
                            break;
                        case RewardInfos.RewardCategory.InstantBuildCost:
                            title =  LocalizationManager.FormatString("menu.ReduceInstaUseName");
                            detail = LocalizationManager.FormatString("menu.ReduceInstaUse");
                            break;
                        default:
                            break;
                    }
                }
            }
            return new Triple<string, string, string>(title, detail, appliesTo);
        }

        /// <summary>
        /// Returns the number of boosters acquired by the player.
        /// </summary>
        /// <returns>An integer.</returns>
        public int GetBoostersCount()
        {
            // Counts pending units, not entries: qty 2 and qty 3 give 5. Active timed entries are
            // not included.
            return PendingBoosters != null ? PendingBoosters.Sum(x => x.qty) : 0;
        }

        /// <summary>
        /// Returns the best booster in categories for specific type.
        /// </summary>
        /// <param name="type">Type of booster (Card Crafting, Training, Upgrading).</param>
        /// <param name="categories">A list of categories (for Training and Upgrading, e.g. "Infantry").</param>
        /// <returns></returns>
        public Booster GetApplicableBooster(BoosterType type, IEnumerable<string> categories)
        {
            return GetApplicableBoosterFromList(type, categories, Boosters);
        }

        public Booster GetApplicableInstantBuildCostReduction(BoosterType type, IEnumerable<string> categories)
        {
            return GetApplicableBoosterFromList(type, categories, InstantBuildCostReductions);
        }

        public Booster GetApplicableSkipCostReductions(BoosterType type, IEnumerable<string> categories)
        {
            return GetApplicableBoosterFromList(type, categories, SkipCostReductions);
        }

        /// <summary>
        /// Keeps entries that are live (start &lt;= now &lt; end) and either of type All or of the
        /// requested type with a category in the given list. It returns the one with the highest
        /// SpeedUpPercent, or null when none qualify. Example: Infantry Training at 0.2 and All at
        /// 0.5 both match, and the All entry is returned. With null categories only All entries can
        /// match.
        /// </summary>
        private Booster GetApplicableBoosterFromList(BoosterType type, IEnumerable<string> categories, List<Booster> listToApply)
        {
            var TheList = listToApply.Where(x => x.StartTimeStamp <= Scene.Commander.TimeStamp
                                              && x.StartTimeStamp + TimeSpan.FromSeconds(x.DurationSeconds) > Scene.Commander.TimeStamp
                                              && (x.Type == BoosterType.All || (x.Type == type && categories != null && categories.Contains(x.Category)))
                                              ).ToList();
            // OrderBy is stable, so among equal percentages the entry that comes last in the list
            // wins.
            return TheList.OrderBy(x => x.SpeedUpPercent).LastOrDefault();
        }

        public List<Booster> GetAllApplicableBoosters()
        {
            return GetAllApplicableBoosterFromList(Boosters);
        }

        public List<Booster> GetAllApplicableInstantBuildCostReduction()
        {
            return GetAllApplicableBoosterFromList(InstantBuildCostReductions);
        }

        public List<Booster> GetAllApplicableSkipCostReductions()
        {
            return GetAllApplicableBoosterFromList(SkipCostReductions);
        }


        /// <summary>
        /// Uses the same live window as above, with no type or category filter.
        /// </summary>
        private List<Booster> GetAllApplicableBoosterFromList(List<Booster> listToApply)
        {
            return listToApply.Where(x => x.StartTimeStamp <= Scene.Commander.TimeStamp
                                   && x.StartTimeStamp + TimeSpan.FromSeconds(x.DurationSeconds) > Scene.Commander.TimeStamp).ToList();
        }


        /// <summary>
        /// Returns the remaining time for the upgrade specified, taking into account all the boosts that apply to the upgrade.
        /// </summary>
        /// <param name="upgrade">The upgrade component.</param>
        /// <returns>A time span.</returns>
        public int GetBoostedUpgradeTime(UpgradeComponent upgrade)
        {
            // Overload for callers that do not need the boosted flag.
            bool temp;
            return GetBoostedUpgradeTime(upgrade, out temp);
        }

        /// <summary>
        /// Returns the remaining time for the upgrade specified, taking into account all the boosts that apply to the upgrade.
        /// </summary>
        /// <param name="upgrade">The upgrade component.</param>
        /// <returns>A time span.</returns>
        public int GetBoostedUpgradeTime(UpgradeComponent upgrade, out bool isBoosted)
        {
            // The cheat flag bypasses boosts entirely and reports the fixed SmallTimer duration as
            // boosted.
            if (upgrade.CheatSkipTimer)
            {
                isBoosted = true;
                return SmallTimer.NbSeconds;
            }

            Booster booster = GetApplicableBooster(BoosterType.Upgrading, upgrade.BoosterCategory);
            float boost = 0.0f;
            if (booster != null)
            {
                boost = booster.SpeedUpPercent;
            }
            // Requires a remaining time above zero, so a finished upgrade is not reported as
            // boosted even when a booster applies.
            isBoosted = booster != null && upgrade.NextUpgradeTime > ConstantTime.Zero;
            // SpeedUpPercent is applied as a fraction. Example: 1000 seconds remaining with a
            // boost of 0.25 gives 750 seconds.
            return (int)(upgrade.NextUpgradeTime * (1.0f - boost)).Seconds;
        }

        /// <summary>
        /// Builds localization keys from the category; an unlisted type gives an empty string.
        /// </summary>
        public string GetAppliesTo(BoosterType type, string category)
        {
            switch (type)
            {
                case BoosterType.CardCrafting:
                    return LocalizationManager.FormatString("menu.CardCrafting");
                case BoosterType.Training:
                    return LocalizationManager.FormatString("menu." + category + "Training");
                case BoosterType.Upgrading:
                    return LocalizationManager.FormatString("menu." + category + "Upgrade"); ;
                case BoosterType.All:
                    return LocalizationManager.FormatString("menu.BoosterEverything");
                default:
                    return "";
            }
        }
        /// <summary>
        /// Joins the effect line, formatted with SpeedUpPercent, to a spacer and a "bonus applies
        /// to" line naming the target. An unlisted apply type leaves the effect line empty but
        /// still appends the rest.
        /// </summary>
        public string GetTooltip(Booster booster, BoosterApplyType type)
        {
            string toReturn = string.Empty;
            switch (type)
            {
                case BoosterApplyType.Booster:
                    toReturn = LocalizationManager.FormatString("menu.ReduceTimer", booster.SpeedUpPercent);
                    break;
                case BoosterApplyType.SkipCostReduction:
                    toReturn = LocalizationManager.FormatString("menu.ReduceGemSkip", booster.SpeedUpPercent);
                    break;
                case BoosterApplyType.InstantBuildCostReduction:
                    toReturn = LocalizationManager.FormatString("menu.ReduceInstaUse", booster.SpeedUpPercent);
                    break;
            }

            // The markup is passed to the HUD text as-is: a line break, a small-font blank line,
            // then the heading and the target.
            toReturn += "<br/><font size='10'><br/></font>" +
                LocalizationManager.FormatString("menu.BonusApply") + "<br/>" +
                GetAppliesTo(booster.Type, booster.Category);
            return toReturn;
        }

        /////////////////
        //Admin Functions
        /////////////////
        
        /// <summary>
        /// Removes expired boosters from the running list.
        /// </summary>
        /// <returns>True if at least one booster was removed, false otherwise.</returns>
        private bool RemoveExpiredBoosters (List<Booster> listToApply)
        {
            // The strict comparison keeps an entry whose end equals the current time.
            return listToApply.RemoveAll(x => x.StartTimeStamp + TimeSpan.FromSeconds(x.DurationSeconds) < Scene.Commander.TimeStamp) > 0;
        }

        /////////////////
        //Global Server
        /////////////////
        #region Server RPCs
        [RPC]
        public bool CreateBooster(BoosterType type, string category, int durationSeconds, float speedUpPercent, bool bought = false)
        {
            // Runs only when CheatCommand returns true; otherwise nothing is created and the
            // caller gets false.
            if (!ComponentExtentionsCheat.CheatCommand(this, "CreateBooster", new object[] { type, category, durationSeconds, speedUpPercent, bought })) return false;
            CreateBoosterImmediately(type, category, durationSeconds, speedUpPercent, bought);
            return true;
        }

        /// <summary>
        /// Creates an instant build cost reduction.
        /// </summary>
        /// <param name="type">The type of booster (Crafting, Training or Upgrading).</param>
        /// <param name="category">The category of boosted buildings (Infantry...).</param>
        /// <param name="durationSeconds">The duration of the booster, in seconds.</param>
        /// <param name="speedUpPercent">The percentage of speedup given by this booster.</param>
        [RPC]
        public bool CreateInstantBuildCostReduction(BoosterType type, string category, int durationSeconds, float speedUpPercent, bool bought = false)
        {
            if (!ComponentExtentionsCheat.CheatCommand(this, "CreateInstantBuildCostReduction", new object[] { type, category, durationSeconds, speedUpPercent, bought })) return false;
            CreateInstantBuildCostReductionImmediately(type, category, durationSeconds, speedUpPercent, bought);
            return true;
        }

        /// <summary>
        /// Creates a skip cost reduction.
        /// </summary>
        /// <param name="type">The type of booster (Crafting, Training or Upgrading).</param>
        /// <param name="category">The category of boosted buildings (Infantry...).</param>
        /// <param name="durationSeconds">The duration of the booster, in seconds.</param>
        /// <param name="speedUpPercent">The percentage of speedup given by this booster.</param>
        [RPC]
        public bool CreateSkipCostReduction(BoosterType type, string category, int durationSeconds, float speedUpPercent, bool bought = false)
        {
            if (!ComponentExtentionsCheat.CheatCommand(this, "CreateSkipCostReduction", new object[] { type, category, durationSeconds, speedUpPercent, bought })) return false;
            CreateSkipCostReductionImmediately(type, category, durationSeconds, speedUpPercent, bought);
            return true;
        }

        /// <summary>
        /// The Immediately variants skip the RPC gate and are the ones used by reward activation.
        /// </summary>
        public void CreateBoosterImmediately(BoosterType type, string category, int durationSeconds, float speedUpPercent, bool bought)
        {
            CreateBoosterToGivenList(type, category, durationSeconds, speedUpPercent, Boosters, bought);
        }

        public void CreateInstantBuildCostReductionImmediately(BoosterType type, string category, int durationSeconds, float speedUpPercent, bool bought)
        {
            CreateBoosterToGivenList(type, category, durationSeconds, speedUpPercent, InstantBuildCostReductions, bought);
        }
        public void CreateSkipCostReductionImmediately(BoosterType type, string category, int durationSeconds, float speedUpPercent, bool bought)
        {
            CreateBoosterToGivenList(type, category, durationSeconds, speedUpPercent, SkipCostReductions, bought);
        }

        #endregion
        /// <summary>
        /// Sends UPDATE_RESOURCES with three values: the pending unit count; whether the booster
        /// button is usable (Build phase, freemium bar buttons allowed, and no tutorial running or
        /// the BOOSTERS tutorial); and whether a source object was given. With a source, it also
        /// spawns one collect particle at that object.
        /// </summary>
        public void UpdateGUI(Ixtarex.Engine.GameObject source = null, BoosterApplyType type = BoosterApplyType.Booster)
        {
            HUDComponent globalhud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (globalhud != null)
            {
                int boostersCount = GetBoostersCount();
                // Only the first active tutorial component is checked.
                var tutorialComp = Scene.EnumerateActiveComponents<TutorialOrderingComponent>().FirstOrDefault();
                globalhud.DispatchEvent("UPDATE_RESOURCES", 
                    new MultiReturn<Triple<int, bool, bool>>(
                        new Triple<int, bool, bool>(
                            boostersCount,
                            Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build
                                    && globalhud.CanTapFreemiumBarButtons
                                    && (tutorialComp == null || string.IsNullOrEmpty(tutorialComp.CurrentTutorial)
                                    || tutorialComp.CurrentTutorial == "BOOSTERS"),
                            source != null)));

                if (source != null)
                {
                    // A fresh lookup that hides the cached field of the same name.
                    BoosterInfoComponent boosterInfo = Scene.GetGameplay().GetComponent<BoosterInfoComponent>();
                    if (boosterInfo != null)
                    {
                        // The particle template is chosen by apply type from
                        // BoosterInfoComponent's table.
                        BoosterInfoComponent.BoosterTypeInfo boosterTypeInfo = boosterInfo.BoosterTypeInfos.Find(x => x.Type == type);
                        globalhud.SpawnParticles(new HUDComponent.SpawnInfo
                        {
                            ParticleTemplate = boosterTypeInfo.CollectParticle,
                            Amount = 1,
                            Position = source.WorldPosition,
                            SpawnInterval = 0.05f
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Adds duration to a list in three steps. First, any entries named by the booster pack for
        /// the new key are extended. Second, an identical entry is extended, or else a new entry is
        /// added that inherits the longest duration among entries whose pack covers it. Last, the
        /// HUD and the tutorial check are updated.
        /// </summary>
        private void CreateBoosterToGivenList(BoosterType type, string category, int durationSeconds,
            float speedUpPercent, List<Booster> listToApply, bool bought, Ixtarex.Engine.GameObject source = null)
        {
            // The list is identified by reference; any list other than Boosters and
            // SkipCostReductions maps to "InstantBuildCost".
            string rune = (listToApply == Boosters ? "Booster" : listToApply == SkipCostReductions ? "SkipCost" : "InstantBuildCost");
            // Unlike the menu key, this key always includes the category, even for type All.
            string thisBooster = category + type.ToString();
            BoosterInfoComponent.BoosterPack pack = boosterInfo.BoosterPacks.FirstOrDefault(x => x.BoosterKey == rune  + thisBooster);
            if (pack != null)
            {
                // Each key the pack lists extends the first entry in this list whose category plus
                // type matches it. Example: a pack "BoosterAll" listing "InfantryTraining" means
                // adding 3600 seconds of All also adds 3600 seconds to an existing Infantry
                // Training entry.
                foreach (var booster in pack.AffectedBoosters)
                {
                    Booster b = listToApply.FirstOrDefault(x => booster == x.Category + x.Type);
                    if (b != null)
                        b.DurationSeconds += durationSeconds;
                }
            }
            // Entries merge only on equal type, category and exact float speed. The start time is
            // kept, so the remaining time grows by durationSeconds.
            Booster theBooster = listToApply.FirstOrDefault(x => x.Type == type && x.Category == category && x.SpeedUpPercent == speedUpPercent);
            if (theBooster != null)
            {
                theBooster.DurationSeconds += durationSeconds;
            }
            else
            {
                // Takes the largest total duration, not the remaining time, among entries whose
                // pack covers the new key. Example: an All entry of 7200 seconds whose pack lists
                // "InfantryTraining", plus a new Infantry Training entry of 1800 seconds, gives
                // the new entry 9000 seconds.
                int shorterBooster = 0;
                foreach(Booster b in listToApply)
                {
                    string key = rune + b.Category + b.Type.ToString();
                    BoosterInfoComponent.BoosterPack pack_ = boosterInfo.BoosterPacks.FirstOrDefault(x => x.BoosterKey == key);
                    if (pack_ != null && pack_.AffectedBoosters.Contains(thisBooster) && b.DurationSeconds > shorterBooster)
                        shorterBooster = b.DurationSeconds;
                }

                listToApply.Add(new Booster
                {
                    StartTimeStamp = Scene.Commander.TimeStamp,
                    DurationSeconds = durationSeconds + shorterBooster,
                    Type = type,
                    Category = category,
                    SpeedUpPercent = speedUpPercent
                });
            }
            // Picks the first apply-type name containing the rune text, e.g. "SkipCost" matches
            // SkipCostReduction, so the particles fit the list.
            string applyTypeName = Enum.GetNames(typeof(BoosterApplyType)).First(x => x.Contains(rune));
            if (!string.IsNullOrEmpty(applyTypeName))
            {
                BoosterApplyType applyType = (BoosterApplyType)Enum.Parse(typeof(BoosterApplyType), applyTypeName);
                UpdateGUI(source, applyType);
            }

            // Every creation gives the first-time flow a chance to start, passing on whether the
            // reward was bought.
            TryToTriggerBoosterTutorial(bought);
        }

        /// <summary>
        /// Holds the bought flag from the trigger until OnUpdate raises the first-time event.
        /// </summary>
        private bool Bought;
        /// <summary>
        /// Starts the first-time flow at most once per component: only if it has not started and
        /// the tutorial has not been marked ended.
        /// </summary>
        private void TryToTriggerBoosterTutorial(bool bought)
        {
            if(boosterTutorialTriggered)
                return;
            
            if (!TriggeredFirstTimeBoosterReceived)
            {
                boosterTutorialTriggered = true; 
                MustPropagateFirstTimeBoosterReceived = true;
                Bought = bought;
            }
                
        }
        #region RPC


        /// <summary>
        /// Marks the tutorial as done only after Command succeeds; from then on the first-time flow
        /// cannot start.
        /// </summary>
        [RPC]
        public bool SetTutorialEnded()
        {
            if (!this.Command("SetTutorialEnded", new object[0]))
            {
                return false;
            }
            TriggeredFirstTimeBoosterReceived = true;
            return true;
        }

        #endregion

        /// <summary>
        /// Applies an immediate skip instead of a timed entry. For Training, "Hero" skips only the
        /// first hero training ground with troops queued, and any other category skips every
        /// non-hero ground with troops queued. For CardCrafting every active crafter is skipped,
        /// and for Upgrading only upgraders whose categories contain the given one. Other types
        /// skip nothing, but the tutorial check still runs.
        /// </summary>
        public void SkipTimer(BoosterType type, string category, bool bought)
        {
            switch (type)
            {
                case BoosterType.Training:
                    TroopsTypeComponent troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
                    if (category == "Hero")
                    {
                        var theTroop = Scene.EnumerateActiveComponents<TrainingGroundComponent>().Where(X => troopsType.IsHero(X.CurrentSoldierType) && X.NumberOfTroopsToBuild > 0).FirstOrDefault();
                        if (theTroop != null)
                        {
                            theTroop.SkipTimerFree();
                        }
                    }
                    else
                    {
                        var Troops = Scene.EnumerateActiveComponents<TrainingGroundComponent>().Where(X => !troopsType.IsHero(X.CurrentSoldierType) && X.NumberOfTroopsToBuild > 0);
                        if (Troops != null)
                        {
                            foreach (TrainingGroundComponent TGC in Troops)
                            {
                                TGC.SkipTimerFree();
                            }
                        }

                    }
                    break;
                case BoosterType.CardCrafting:
                    var CCCRs = Scene.EnumerateActiveComponents<CardCrafterComponent>().Where(X => X.Crafting);
                    if (CCCRs != null)
                    {
                        foreach (CardCrafterComponent CCCR in CCCRs)
                        {
                            CCCR.SkipTimer();
                        }
                    }
                    break;
                case BoosterType.Upgrading:
                    var upgraders = Scene.EnumerateActiveComponents<UpgradeComponent>().Where(X => X.Upgrading && X.BoosterCategory.Contains(category));
                    if (upgraders != null)
                    {
                        foreach (UpgradeComponent upgrader in upgraders)
                        {
                            upgrader.SkipTimerFromSkipGift();
                        }
                    }
                    break;
            }
            TryToTriggerBoosterTutorial(bought);
        }

        #region Admin
        /// <summary>
        /// Admin reset behind the cheat gate. It clears the three timed lists but leaves pending
        /// rewards, then refreshes the HUD.
        /// </summary>
        [RPC]
        public bool ClearBoosters()
        {
            if (!ComponentExtentionsCheat.CheatCommand(this, "ClearBoosters", new object[0]))
            {
                return false;
            }
            Boosters.Clear();
            SkipCostReductions.Clear();
            InstantBuildCostReductions.Clear();
            UpdateGUI();
            return true;
        }

        #endregion

        /// <summary>
        /// Each call appends a new entry, even when one with the same CRM name exists. A reward
        /// counts as bought when it comes from an in-app purchase.
        /// </summary>
        public void AddPendingBooster(SkipRewardInfos infos, int qty, string CRM_Name, Reward.FromType From, Ixtarex.Engine.GameObject source)
        {
            if (PendingBoosters == null)
                PendingBoosters = new List<PendingBooster>();
            PendingBoosters.Add(new PendingBooster(infos, qty, CRM_Name, From));
            TryToTriggerBoosterTutorial(From == Reward.FromType.IAP);
            DisplayParticles(infos, qty, source);
        }
        #region client gui

        /// <summary>
        /// The index is checked before Command so a bad index is rejected locally. Each call
        /// consumes one unit, and an entry that reaches zero is removed, which shifts the indexes
        /// of later entries; the HUD has to fetch the rows again.
        /// </summary>
        [RPC]
        bool ActivateBooster(int i)
        {
            if (PendingBoosters == null || PendingBoosters.Count == 0 ||
                i < 0 || i >= PendingBoosters.Count)
                return false;

            if (!this.Command("ActivateBooster", new object[] { i }))
            {
                return false;
            }

            var p= PendingBoosters[i];
            // Always one unit per call, whatever qty the entry holds.
            ActivateBooster(p.infos, 1, p.CRM_Name, p.From);
            p.qty -= 1;
            if (p.qty <= 0)
                PendingBoosters.RemoveAt(i);
			
            UpdateGUI();
            HUDComponent globalhud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (globalhud != null)
            {
                globalhud.DispatchEvent("RUNE_ACTIVATION_COMPLETE");
            }

            return true;
        }

        /// <summary>
        /// Calling UpdateGUI with a source is what spawns the particle, so each call sends one
        /// UPDATE_RESOURCES and one particle.
        /// </summary>
        void AnimateParticles(string rune, Ixtarex.Engine.GameObject source)
        {
            string applyTypeName = Enum.GetNames(typeof(BoosterApplyType)).First(x => x.Contains(rune));
            if (!string.IsNullOrEmpty(applyTypeName))
            {
                BoosterApplyType applyType = (BoosterApplyType)Enum.Parse(typeof(BoosterApplyType), applyTypeName);
                UpdateGUI(source, applyType);
            }
        }

        /// <summary>
        /// With no source the HUD is refreshed once and no particles are shown. Otherwise there is
        /// one particle and one refresh per unit, e.g. qty 3 gives three calls. Plain skips use the
        /// SkipCost particle.
        /// </summary>
        void DisplayParticles(SkipRewardInfos infos, int qty, Ixtarex.Engine.GameObject source)
        {
            if (source == null)
            {
                UpdateGUI();
                return;
            }

            for (int i = 0; i < qty; i++)
            {
                switch (infos.boosterRewardType)
                {
                    case SkipRewardInfos.BoosterRewardType.BR_BOOSTER:
                        AnimateParticles("Booster", source);
                        break;
                    case SkipRewardInfos.BoosterRewardType.BR_SKIP:
                        AnimateParticles("SkipCost", source);
                        break;
                    case SkipRewardInfos.BoosterRewardType.BR_INSTANTBUILDCOST:
                        AnimateParticles("InstantBuildCost", source);
                        break;
                    case SkipRewardInfos.BoosterRewardType.BR_SKIPCOST:
                        AnimateParticles("SkipCost", source);
                        break;
                }
            }
        }

        /// <summary>
        /// Needs a PlayerProfileComponent on the same object; without one it returns before raising
        /// the event, applying effects or reporting use. The event fires before the effects, and
        /// ItemUsed is reported once however large qty is.
        /// </summary>
        void ActivateBooster(SkipRewardInfos infos, int qty, string CRM_Name, Reward.FromType From)
        {
            PlayerProfileComponent profileComp = GetComponent<PlayerProfileComponent>();
            if (profileComp == null)
                return;
            if (OnActivateBooster != null)
                OnActivateBooster(this, new ActivateBoosterEventArgs(CRM_Name, true));

            for (int i = 0; i < qty; i++)
            {
                switch (infos.boosterRewardType)
                {
                    case SkipRewardInfos.BoosterRewardType.BR_BOOSTER:
                        // Duration and strength come from the BoosterRewardInfos subtype; the
                        // bought flag is true only for in-app purchase rewards.
                        BoosterRewardInfos bInfos = (BoosterRewardInfos)infos;
                        {
                            CreateBoosterImmediately(bInfos.type, bInfos.category, bInfos.time, bInfos.boost, From == Reward.FromType.IAP);
                        }
                        break;
                    case SkipRewardInfos.BoosterRewardType.BR_SKIP:
                        {
                            // Plain skips apply at once through SkipTimer and add no timed entry.
                            SkipTimer(infos.type, infos.category, From == Reward.FromType.IAP);
                        }
                        break;
                    case SkipRewardInfos.BoosterRewardType.BR_INSTANTBUILDCOST:
                        BoosterRewardInfos brInfos2 = (BoosterRewardInfos)infos;
                        {
                            CreateInstantBuildCostReductionImmediately(brInfos2.type, brInfos2.category, brInfos2.time, brInfos2.boost, From == Reward.FromType.IAP);
                        }
                        break;
                    case SkipRewardInfos.BoosterRewardType.BR_SKIPCOST:
                        BoosterRewardInfos brInfos3 = (BoosterRewardInfos)infos;
                        {
                            CreateSkipCostReductionImmediately(brInfos3.type, brInfos3.category, brInfos3.time, brInfos3.boost, From == Reward.FromType.IAP);
                        }
                        break;
                }
            }

            // Reports the CRM name once after all units have been applied.
            Scene.CRM.ItemUsed(CRM_Name);
        }

        #endregion

    }
}
