/*
 * Shows a single-button options panel next to a tower offering wall removal, and reports the
 * player's choice through a callback. ShowDialog hooks the panel's button, Update must be called
 * each frame to keep the panel positioned, and HideDialog tears everything down.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;

namespace Game
{
    class RemoveWallConfirmation
    {
        private BuildingComponent targetTower;
        private int targetTowerId;
        private HUDComponent hud;
        private Action<bool> confirm;

        public bool IsVisible { get; private set; } = false;

        public RemoveWallConfirmation(HUDComponent hudComponent)
        {
            hud = hudComponent;
        }

        public void ShowDialog(BuildingComponent tower, Action<bool> confirmAction)
        {
            targetTower = tower;
            targetTowerId = tower.GetComponent<IdComponent>().ComponentId;
            confirm = confirmAction;

            // Any button release confirms; the id is ignored, since the panel has one button.
            hud.OverrideNativeFunction("NativeOptionPanelButtonReleased", new Action<int>((id) => Confirm()));

            UpdateDialog();
            IsVisible = true;
        }

        private void Confirm()
        {
            if (confirm != null)
                confirm(true);
            // Cleared before HideDialog so that its Cancel does not fire the callback a second
            // time with false.
            confirm = null;
            HideDialog();
        }

        private void Cancel()
        {
            if (confirm != null)
                confirm(false);
            confirm = null;
        }

        public void HideDialog()
        {
            hud.DispatchEvent("SHOW_OPTIONS_PANEL", new { data = targetTowerId, show = false });
            hud.RemoveNativeFunctionOverride("NativeOptionPanelButtonReleased");
            // Hiding without confirming reports false to a still-pending callback.
            Cancel();

            IsVisible = false;
        }

        public void Update()
        {
            if (IsVisible)
                UpdateDialog();
        }
        private void UpdateDialog()
        {
            // Re-sent each frame anchored at the floor box's minimum edge, so the panel tracks
            // camera movement.
            Vector2 towerScreenPos = hud.Scene.MainCamera.WorldToScreenRatio(targetTower.FloorAxisBox.MinEdge);

            var buttons = new List<object>() { new { label = LocalizationManager.ResolveStringId("menu.RemoveWall") } };

            hud.DispatchEvent("SHOW_OPTIONS_PANEL", new { data = targetTowerId, show = true, x = towerScreenPos.X, y = towerScreenPos.Y, scale = hud.GetElementScale(hud.ScaleSalvageablePopup), buttons = buttons });
        }
    }

}
