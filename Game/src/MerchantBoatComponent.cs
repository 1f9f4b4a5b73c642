/*
 * Shows a tap bubble over the merchant boat during the build phase whenever the player's clan has
 * guild gifts or the sponsor has pending rewards, and opens the guild gift menu when that bubble
 * is released. OnStart caches gameplay and player components and registers
 * NativeGuildBubbleReleased as a HUD native-function override, which OnStop removes again. On each
 * non-headless update, while the collider is enabled, it calls ShowBubble or HideBubble, and both
 * send "SHOW_RESOURCE_BUBBLE" to the HUD keyed by this object's IdComponent id.
 */
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [Component("Game Specific/Buildings/Merchant Boat")]
    [KeepInHeadlessMode]
    class MerchantBoatComponent : Component
    {
        /// <summary>
        /// Cached once in OnStart; OnUpdate dereferences buildControls, clan, sponsor and collider
        /// directly, while hud is null-checked everywhere it is used.
        /// </summary>
        private BuildPhaseControlsComponent buildControls = null;
        private HUDComponent hud = null;
        private ClanComponent clan = null;
        private SponsorComponent sponsor = null;
        private AxisBoxColliderComponent collider = null;
        private GameObject visual = null;
                           
        public override void OnStart()
        {
            base.OnStart();

            GameObject gameplay = Scene.GetGameplay();

            buildControls = gameplay.GetComponent<BuildPhaseControlsComponent>();
            hud = gameplay.GetComponent<HUDComponent>();
            clan = Scene.GetPlayer().GetComponent<ClanComponent>();
            sponsor = Scene.GetPlayer().GetComponent<SponsorComponent>();        
            collider = GetComponent<AxisBoxColliderComponent>();
            visual = GameObject.GetChildByName("Visual");

            if (hud != null)
            {
                hud.OverrideNativeFunction("NativeGuildBubbleReleased", new Func<int, bool>(NativeGuildBubbleReleased), false);
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if (hud != null)
            {
                // A freshly built delegate is passed here; .NET delegate equality compares target
                // and method, so it matches the one registered in OnStart.
                hud.RemoveNativeFunctionOverride(new Func<int, bool>(NativeGuildBubbleReleased));
            }
        }

        /// <summary>
        /// Returns true only when the released bubble carries this object's IdComponent id and
        /// neither unlock popups nor the HUD's tap block is active, in which case the gift menu is
        /// requested.
        /// </summary>
        private bool NativeGuildBubbleReleased(int bubbleID)
        {
            if (bubbleID != GetComponent<IdComponent>().ComponentId)
            {
                return false;
            }

            // The player object can be absent here, so the lookup is guarded before reading its
            // popup state.
            UnlockNotificationComponent unlockNotification = (Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<UnlockNotificationComponent>() : null);
            if ((unlockNotification != null && unlockNotification.ShowingPopups) || (hud != null && hud.ShouldBlockTapOnBubbles))
            {
                return false;
            }
            
            ShowMenu();            
            return true;
        }

        /// <summary>
        /// Looks the HUD up afresh from the gameplay object instead of using the cached field.
        /// </summary>
        public void ShowMenu()
        {
            // dispatch event for menu popup to listen to.
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_GUILD_GIFT_MENU");
            }            
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // The bubble is purely visual, so headless runs skip it.
            if (Scene.Headless)
                return;

            // Bubble
            if (collider.Enabled)
            {            
                // A null gift list counts as no gifts; either source alone is enough to show the
                // bubble.
                IEnumerable<ClanGift> gifts = clan.GetGuildGifts();
                bool isGiftAvailable = (gifts != null && gifts.Count() > 0) || sponsor.PendingRewards.Count > 0;

                // Shown only in the build phase with a gift waiting, and hidden while this boat is
                // the build target or while any targeted building is being moved.
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && isGiftAvailable &&
                    !(buildControls.TargetObject == GameObject || (buildControls.TargetObject != null && buildControls.Target.TargetBuildingPlacement.IsMoving)))
                {
                    ShowBubble();
                }
                else
                {
                    HideBubble();
                }
            }
        }

        public void HideBubble()
        {
            if (hud == null)
                return;

            // Hiding sends only the id and false; showing sends the full position payload below.
            hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new Pair<int, bool>(GetComponent<IdComponent>().ComponentId, false));
        }

        public void ShowBubble()
        {
            if (hud == null)
                return;

            // The bubble sits at the building's BubbleOffset above its world position, converted
            // to a screen ratio by the main camera.
            Vector2 screenPos = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
            // The flag after the scale is true unless a targeted building is being moved.
            hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new MultiReturn<int, int, float, float, float, bool, bool>(GetComponent<IdComponent>().ComponentId, 23, screenPos.X, screenPos.Y, hud.GetElementScale(hud.ScaleUpgradeCompletedBubble), !(buildControls != null && buildControls.Target != null && buildControls.Target.TargetBuildingPlacement.IsMoving), false));
        }
    }
}
