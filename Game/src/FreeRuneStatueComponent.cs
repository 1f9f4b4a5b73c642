/*
 * Runs a daily-reward building that offers free runes. During build phase it shows a HUD collect
 * bubble over the building while rewards are pending. The HUD's resource-button release is
 * rerouted to GetFreeRune, which issues a "GetFreeRune" command, plays the collect sound and
 * claims every pending reward; the claimed rewards are then broadcast through OnFreeRuneCollected.
 * OnStart installs the button override and OnStop removes it again along with the bubble.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using Ixtarex.Engine;
using static Ixtarex.Engine.Database;
using Ixtarex.Util;

using Table = Ixtarex.Engine.Database.Table;

namespace Game
{
    #region Class FreeRuneStatueComponent

    [Component("Game Specific/Buildings/Free Rune Statue")]
    [KeepInHeadlessMode(true)]
    class FreeRuneStatueComponent : DailyRewardComponent
    {
        public static readonly RoutedEvent<MarketplaceComponent.DailyRewardArgs> OnFreeRuneCollected = new RoutedEvent<MarketplaceComponent.DailyRewardArgs>();

        public bool CanCollectFreeRune { get { return DailyRewards.Count > 0; } }
        [Sound]
        public string RuneCollectSFX { get; set; }

        [DoNotSerialize]
        [DisplayableParameter("TimeUntilNextRune")]
        public float TimeUntilNextRune 
        {
            // This is one day after LastRewardChecked minus the current commander time, in
            // seconds. It turns negative once the day has passed. For example, a check at 10:00
            // read at 16:00 the same day gives 18 h, which is 64800 s.
            get { DateTime timeStamp = LastRewardChecked + TimeSpan.FromDays(1); return Convert.ToSingle((timeStamp - Scene.Commander.TimeStamp).TotalSeconds, System.Globalization.CultureInfo.InvariantCulture); } 
            set {} 
        }

        BuildPhaseControlsComponent buildControls;
        HUDComponent hud;
        HUDComponent.FloatingElement bubble;

        public override void OnStart()
        {
            base.OnStart();

            // This names the reward source before the HUD and build controls are looked up.
            Init("FreeRuneStatue");

            buildControls = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>();
            hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            // The override is installed only when a HUD exists, so OnStop removes it under the
            // same check.
            if (hud != null)
            {
                // Override collect button behavior
                hud.OverrideNativeFunction("NativeRessourceButtonReleased", (Func<int, bool>)NativeRessourceButtonReleased);
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // refresh the button when returning to this phase - a day might have passed
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                // The bubble shows only if rewards are pending, this building is not the selected
                // target, no selected building is being moved and this building is not destroyed.
                // Otherwise it is hidden.
                if (DailyRewards.Count > 0 && buildControls != null && buildControls.TargetObject != GameObject && 
                    (buildControls.TargetObject == null || !buildControls.Target.TargetBuildingPlacement.IsMoving) && !GetComponent<BuildingComponent>().IsDestroyed)
                {
                    ShowRuneBubble();
                }
                else
                {
                    HideRuneBubble();
                }
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeRessourceButtonReleased");
            }

            HideRuneBubble();
        }

        protected override int GetChance(object[] reward, Table table)
        {
            int chance = 0;
            // This reads the reward row's "Chance" field. If the conversion fails, chance stays 0.
            Ixtarex.Engine.Database.TryConvert<int>(reward[table.GetFieldIndex("Chance")], ref chance);
            return chance;
        }

        protected override void OnRewardsCollected(List<Reward> collectedRewards)
        {
            // The collected rewards are forwarded so listeners of OnFreeRuneCollected can show
            // them.
            RaiseEvent(OnFreeRuneCollected, new MarketplaceComponent.DailyRewardArgs(collectedRewards));
        }

        protected override void OnRefreshDailyRewards()
        {
            base.OnRefreshDailyRewards();

            // The bubble is dropped on refresh. OnUpdate recreates it on a later build-phase frame
            // if rewards remain.
            HideRuneBubble();
        }

        /// <summary>
        /// Receive free rune, using bubble
        /// </summary>
        [RPC]
        public bool GetFreeRune()
        {
            // With nothing to collect, the method returns without sending the command.
            if(DailyRewards.Count == 0) return false;
            // If the command fails, no sound plays and nothing is claimed.
            if (!this.Command("GetFreeRune")) {
                return false;
            }
            else
            {
                // Play sound on collect - in the same time when we start the rewards popup
                if (!Scene.Headless)
                {
                    if (!string.IsNullOrEmpty(RuneCollectSFX))
                        VoxManager.PlaySound(RuneCollectSFX);
                }

                return ClaimRewards(DailyRewards, false, true);
            }
        }

        void ShowRuneBubble()
        {
            if (hud == null) return;

            // These conditions are checked again so that a direct call cannot show the bubble
            // while a building is being moved.
            if (DailyRewards.Count > 0 && (buildControls == null || buildControls.Target == null || !buildControls.Target.TargetBuildingPlacement.IsMoving))
            {
                Vector2 screenPos = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
                float scale = hud.GetElementScale(hud.ScaleResourceCollectBubble);

                // The bubble is created once. Later calls only move and rescale it to follow the
                // camera.
                if (bubble == null)
                {
                    int bubbleType = 0;

                    // NOTE - for bubble animation we're only checking for the type of the first of the "DailyReward"
                    // all possible Daily Rewards generated for this Free Rune MUST be in the same category !
                    Reward r = DailyRewards.FirstOrDefault();
                    // A category not listed here leaves bubbleType at 0.
                    switch (r.Infos.Category)
                    {
                        case RewardInfos.RewardCategory.Booster:
                            bubbleType = 18;
                            break;
                        case RewardInfos.RewardCategory.InstantBuildCost:
                            bubbleType = 17;
                            break;
                        case RewardInfos.RewardCategory.SkipCost:
                            bubbleType = 16;
                            break;

                    }

               
                    // The payload order is id, type, x, y, scale and show, matching the generic
                    // arguments given to CreateFloatingElement.
                    MultiReturn<int, int, float, float, float, bool> data = new MultiReturn<int, int, float, float, float, bool>(GetComponent<IdComponent>().ComponentId, bubbleType, screenPos.X, screenPos.Y, scale, true);
                    if (bubble == null)
                    {
                        bubble = hud.CreateFloatingElement<MultiReturn<int /*id*/, int /*type*/, float /*x*/, float /*y*/, float /*scale*/, bool /*show*/>>("SHOW_RESOURCE_BUBBLE", GetComponent<IdComponent>().ComponentId, data);
                    }
                    else
                    {
                        bubble.Data = data;
                    }
                }
                else
                {
                    bubble.Character.ScreenPosition = screenPos;
                    bubble.Character.Scale = new Vector2(scale, scale);
                }
            }
            else
            {
                HideRuneBubble();
            }
        }

        void HideRuneBubble()
        {
            if (bubble != null)
            {
                // The bubble is disposed and the field cleared, so the next ShowRuneBubble builds
                // a fresh element.
                bubble.Dispose();
                bubble = null;
            }
        }

        /// <summary>
        /// The HUD passes the id of the pressed bubble. A foreign id returns false without
        /// collecting.
        /// </summary>
        bool NativeRessourceButtonReleased(int id)
        {
            if (GetComponent<IdComponent>().ComponentId != id)
                return false;

            GetFreeRune();
            return true;
        }
    }
    #endregion
}
