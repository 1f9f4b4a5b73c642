/*
 * Runs a rune temple building that counts as opened only while the player's VIP component has the
 * "RuneShop" perk unlocked. OnStart caches the VIP, build controls, upgrade and HUD components,
 * hooks VIP level changes and the HUD rune-shop open/close events, and spawns a perk-dependent
 * visual effect. OnUpdate fires a delayed tutorial-not-completed event and, each frame, either
 * shows and positions a floating HUD info bubble or hides it. OnStop hides the bubble and unhooks
 * the listeners. Two RPC methods gated by Command grant a one-time tutorial loot chest from a
 * database table and mark the tutorial finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

using Ixtarex.Logs;
using Ixtarex.Util;
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
    [Component("Game Specific/Buildings/Rune Temple", false)]
    [Scriptable]
    [KeepInHeadlessMode(true)]
    class RuneTempleComponent : Component
    {
        /// <summary>
        /// Set only by GiveTutorialCrownLootChest after a chest is granted; once true, later calls
        /// return false without granting anything.
        /// </summary>
        public bool GaveRuneTempleTutorialReward { get; set; }
        /// <summary>
        /// Set only by SetTutorialEnded; if it is still false when OnStart runs on an opened
        /// temple, the tutorial-not-completed event is scheduled.
        /// </summary>
        public bool FinishedRuneTempleTutorial { get; set; }

        /// <summary>
        /// CreateVFX picks only among entries whose PerkID the VIP component reports as unlocked.
        /// </summary>
        public class VFXByPerk
        {
            public Template VFX { get; set; }
            public string PerkID { get; set; }
        }
        [LocalizationString]
        public string RuneTempleBubbleStringId { get; set; }

        public List<VFXByPerk> VFXByPerks { get; set; }

        /// <summary>
        /// Returns false when OnStart found no player or no VIP component, which turns off the
        /// effect, the bubble, the menu and the tutorial event.
        /// </summary>
        public bool IsOpened
        {
            get
            {
                return vip != null && vip.IsPerkUnlocked("RuneShop");
            }
        }

        [DoNotSerialize]
        [DisplayableParameter("RuneTempleUpgrade")]
        public int RuneTempleUpgrade { get; private set; }

        private GameObject templeVFX;

        private VIPComponent vip;

        [Scriptable]
        public event EventHandler OnRuneShopTutorialNotCompleted;
        [Scriptable]
        public event EventHandler OnRuneShopMenuOpened;
        [Scriptable]
        public event EventHandler OnRuneShopMenuClosed;

        /// <summary>
        /// Frame countdown: OnStart sets 2, the first OnUpdate lowers it to 1, and the second
        /// lowers it to 0 and raises the event, so it fires on the second update rather than during
        /// OnStart.
        /// </summary>
        private int shouldSendRuneTutorialNotCompleted = 0;

        public override void OnStart()
        {
            base.OnStart();

            vip = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<VIPComponent>() : null;
            if (vip != null)
                vip.VIPLevelChanged += vip_VIPLevelChanged;

            // Either may be null; in OnUpdate a null buildControls or upgrade makes the bubble
            // condition false, so the bubble stays hidden.
            buildControls = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>();
            upgrade = GetComponent<BuildingUpgradeComponent>();

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.AddEventListener("RUNE_SHOP_OPEN", new System.Action<Dictionary<string, object>>(RuneShopMenuOpened));
                hud.AddEventListener("RUNE_SHOP_CLOSE", new System.Action<Dictionary<string, object>>(RuneShopMenuClosed));
            }

            if (IsOpened && !FinishedRuneTempleTutorial)
            {
                shouldSendRuneTutorialNotCompleted = 2;
            }

            if (!Scene.Headless && IsOpened)
            {
                CreateVFX();
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (shouldSendRuneTutorialNotCompleted > 0)
            {
                --shouldSendRuneTutorialNotCompleted;
                if (shouldSendRuneTutorialNotCompleted == 0 && OnRuneShopTutorialNotCompleted != null)
                {
                    OnRuneShopTutorialNotCompleted(this, EventArgs.Empty);
                }
            }

            // The bubble shows only in the Build phase while this building is not the build
            // target, any other target is not being moved, and the upgrade component exists with
            // no upgrade running and no completion bubble shown; otherwise HideInfoBubble disposes
            // it.
            if (IsOpened && buildControls != null && buildControls.TargetObject != GameObject && (buildControls.TargetObject == null || !buildControls.Target.TargetBuildingPlacement.IsMoving)
                && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && (upgrade != null && !upgrade.Upgrading && !upgrade.ShowUpgradeCompletedBubble))
            {
                ShowInfoBubble();
            }
            else
            {
                HideInfoBubble();
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            // Disposes any live bubble so the floating HUD element does not outlive the component.
            HideInfoBubble();

            if (vip != null)
                vip.VIPLevelChanged -= vip_VIPLevelChanged;

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.RemoveEventListener(new System.Action<Dictionary<string, object>>(RuneShopMenuOpened));
                hud.RemoveEventListener(new System.Action<Dictionary<string, object>>(RuneShopMenuClosed));
            }
        }

        public void ShowMenu()
        {
            // The HUD event is sent only when the temple is opened and the maintenance check
            // returns false.
            if (IsOpened && !MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.RuneTemple))
            {
                HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
                if (hud != null)
                {
                    hud.DispatchEvent("SHOW_RUNE_MENU", null);
                }
            }
        }

        private void CreateVFX()
        {
            // vip is used without a null check; both callers run this only when IsOpened is true,
            // and that implies vip is set. An empty list leaves any current effect untouched.
            List<Template> templates = VFXByPerks.Where(x => vip.IsPerkUnlocked(x.PerkID)).Select(x => x.VFX).ToList();
            if (templates.Count > 0)
            {
                // Next(templates.Count) gives an index from 0 to Count - 1; with three unlocked
                // perks it picks one of three templates, and picking the template already shown
                // causes no respawn.
                FastRandom random = new FastRandom(Environment.TickCount);
                Template currentTemplate = templates[random.Next(templates.Count)];
                if (templeVFX == null || templeVFX.Template != currentTemplate)
                {
                    if (templeVFX != null)
                    {
                        // Effects with an IVfxEndTrigger component are asked to end; any other
                        // effect is destroyed at once.
                        var endTrigger = templeVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                        if (endTrigger != null)
                            endTrigger.TriggerEnd();
                        else
                            templeVFX.Destroy();
                        templeVFX = null;
                    }
                    
                    templeVFX = GameObject.GetChildByName("GameSprites").AddGameObject(currentTemplate, GameObject.WorldPosition);
                    // Cleared CanSave flag keeps the spawned effect out of saved data; OnStart
                    // recreates it instead.
                    templeVFX.SetFlag(GameObject.FlagsType.CanSave, false);
                }
            }
        }

        /// <summary>
        /// A VIP level change can unlock further perks, so the effect is picked again from the
        /// current list.
        /// </summary>
        private void vip_VIPLevelChanged(object sender, VIPComponent.VIPLevelUpEventArgs e)
        {
            if (!Scene.Headless && IsOpened)
            {
                CreateVFX();
            }
        }

        private void ShowInfoBubble()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud == null) return;

            // Recomputed on every call from the building's world position plus its
            // BuildingComponent bubble offset, so the bubble follows the camera.
            var screenPos = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
            float forgeScale = hud.GetElementScale(hud.ScaleForgeBubble);

            // The element is created once per show, keyed by the building's component id; later
            // calls only move and rescale it.
            if (bubble == null)
            {
                int buildingId = GetComponent<IdComponent>().ComponentId;
                bubble = hud.CreateFloatingElement("SHOW_INFO_BUBBLE", buildingId, new { BuildingID = buildingId, StringID = RuneTempleBubbleStringId, PosX = screenPos.X, PosY = screenPos.Y, Scale = forgeScale, IsTemple = true });
            }
            else
            {
                bubble.Character.ScreenPosition = screenPos;
                bubble.Character.Scale = new Vector2(forgeScale, forgeScale);
            }
        }

        private void HideInfoBubble()
        {
            if (bubble != null)
            {
                bubble.Dispose();
                bubble = null;
            }
        }

        [Scriptable]
        public void GiveTutorialCrownChest()
        {
            GiveTutorialCrownLootChest();
        }

        private BuildPhaseControlsComponent buildControls;
        private BuildingUpgradeComponent upgrade;
        private HUDComponent.FloatingElement bubble;

        [RPC]
        private bool GiveTutorialCrownLootChest()
        {
            Database database = Database.GetDatabase("Design/Siege_Data.xls");
            Database.Table table;
            database.Tables.TryGetValue("RuneShopTutorialLootChest", out table);
            // A missing table or an already given reward returns false before Command is called; a
            // false Command also returns false.
            if (GaveRuneTempleTutorialReward || table == null) { return false; }
            if (!this.Command("GiveTutorialCrownLootChest"))
            {
                return false;
            }
            List<Reward> rewards = new List<Reward>();
            int columnNameIndex = table.GetFieldIndex("Item");
            int columnRewardIndex = table.GetFieldIndex("Quantity");

            // Each row gives an item name and an integer quantity read with the invariant culture;
            // a row with Item "X" and Quantity 3 adds CreateRewards(3, "X", ...), and rows with
            // quantity zero or less are skipped.
            foreach (object[] row in table.Rows)
            {
                string columnName = Convert.ToString(row[columnNameIndex], CultureInfo.InvariantCulture);
                int rewardValue = Convert.ToInt32(row[columnRewardIndex], CultureInfo.InvariantCulture);
                if (rewardValue > 0)
                rewards.AddRange(Reward.CreateRewards(rewardValue, columnName, "", Reward.FromType.Loot, Scene, null));
            }
            LootChestsComponent loot = Scene.GetPlayer().GetComponent<LootChestsComponent>();
            // All rows' rewards go into a single Normal chest, the chest menu is shown, and only
            // then is the reward flag set.
            loot.AddLootChestWithRewardList(rewards, "BuildPhase", LootChestsComponent.LootChestType.Normal, false, false
                , null, null);
            loot.ShowLootChestMenu(LootChestsComponent.LootChestType.Normal);
            GaveRuneTempleTutorialReward = true;
            return true;
        }

        /// <summary>
        /// The HUD payload is ignored; the event is just raised again to script listeners.
        /// </summary>
        private void RuneShopMenuOpened(Dictionary<string, object> data)
        {
            if (OnRuneShopMenuOpened != null)
            {
                OnRuneShopMenuOpened(this, EventArgs.Empty);
            }
        }

        private void RuneShopMenuClosed(Dictionary<string, object> data)
        {
            if (OnRuneShopMenuClosed != null)
            {
                OnRuneShopMenuClosed(this, EventArgs.Empty);
            }
        }

        [RPC]
        public bool SetTutorialEnded()
        {
            if (!this.Command("SetTutorialEnded"))
            {
                return false;
            }
            FinishedRuneTempleTutorial = true;
            return true;
        }

    }
}
