/*
 * Keeps a floating timer bubble over a mailbox building during the build phase while the player
 * has a current time-limited event, and opens the event menu on request. OnStart caches the build
 * controls and the player's profile. OnUpdate then creates, moves or disposes the bubble each
 * frame depending on the phase and the current targeting, and OnStop disposes any bubble still
 * left.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Sequences;

namespace Game
{
    [Component("Game Specific/Buildings/Mailbox", false)]
    [KeepInHeadlessMode(true)]
    class MailboxComponent : Component

    {
        private BuildPhaseControlsComponent buildControls = null;
        private PlayerProfileComponent playerProfile = null;

        private HUDComponent.FloatingElement bubble;

        public override void OnStart()
        {
            base.OnStart();

            buildControls = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>();
            // The profile stays null when there is no player, which suppresses both the bubble and
            // the menu.
            playerProfile = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
        }

        public override void OnStop()
        {
            if (bubble != null)
            {
                bubble.Dispose();
                bubble = null;
            }
        }
        
        public override void OnUpdate()
        {
            base.OnUpdate();

            // Headless scenes skip all bubble handling.
            if (Scene.Headless)
                return;

            if(Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                UpdateEventTimerBubble();
            }
            else if (bubble != null)
            {
                bubble.Dispose();
                bubble = null;
            }
        }

        private void UpdateEventTimerBubble()
        {
            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud == null)
                return;

            // The bubble shows only while the mailbox itself is not the selected building and no
            // selected building is being moved, so it stays out of the way during placement.
            if (playerProfile != null && playerProfile.HasCurrentTLE && buildControls != null && buildControls.TargetObject != GameObject && 
                (buildControls.TargetObject == null || !buildControls.Target.TargetBuildingPlacement.IsMoving))
            {
                // Anchored at the building's bubble offset and recomputed every frame, so the
                // bubble follows the camera.
                Vector2 pos = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
                float scale = hud.GetElementScale(hud.ScaleTLETimerBubble);

                // The element is created once, keyed and tagged by the component id, with the
                // timer text; later frames change only its position and scale.
                if (bubble == null)
                {
                    int id = this.GetComponent<IdComponent>().ComponentId;
                    bubble = hud.CreateFloatingElement("SHOW_INFO_BUBBLE", id, new { data = id, text = playerProfile.GetCurrentTLETimer(), x = pos.X, y = pos.Y, scale = scale, show = true });
                }
                else
                {
                    bubble.Character.ScreenPosition = pos;
                    bubble.Character.Scale = new Vector2(scale, scale);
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

        public void ShowTLEMenu()
        {
            if (playerProfile == null || !playerProfile.HasCurrentTLE)
                return;

            HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_TLE_MENU", null);
            }
        }
    }
}
