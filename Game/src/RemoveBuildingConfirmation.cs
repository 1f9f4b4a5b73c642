/*
 * Shows a building-removal confirmation through the HUD's options panel. ShowDialog stores the
 * building, its id and a callback, routes the panel's button-release native function to Confirm,
 * and dispatches the panel. Update re-sends the panel while it is visible, so it tracks the
 * building's screen position. Confirm reports true and hides the panel; HideDialog closes the
 * panel, removes the override and calls Cancel, which reports false only if the callback was not
 * already used.
 */
using System;
using System.Collections.Generic;

using Ixtarex.Engine;
using Ixtarex.Util;
using Game;

namespace Game
{
    class RemoveBuildingConfirmation
    {
        BuildingComponent target;
        int targetId;
        HUDComponent hud;

        Action<bool> confirm;

        public bool IsVisible { get; private set; }

        public RemoveBuildingConfirmation(HUDComponent hudComponent)
        {
            hud = hudComponent;
        }

        public void ShowDialog(BuildingComponent building, Action<bool> confirmAction)
        {
            target = building;
            targetId = building.GetComponent<IdComponent>().ComponentId;
            confirm = confirmAction;

            // The button id is ignored, so any option button confirms.
            hud.OverrideNativeFunction("NativeOptionPanelButtonReleased", (Action<int>)((int id) => Confirm()), true);

            UpdateDialog();
            IsVisible = true;
        }

        void Confirm()
        {
            if (confirm != null)
                confirm(true);

            // Clearing the callback before HideDialog means the Cancel inside HideDialog finds
            // null and does not report false after true.
            confirm = null;

            HideDialog();
        }

        void Cancel()
        {
            if (confirm != null)
                confirm(false);

            confirm = null;
        }

        public void HideDialog()
        {
            hud.DispatchEvent("SHOW_OPTIONS_PANEL", new { targetId = this.targetId, isVisible = false });
            hud.RemoveNativeFunctionOverride("NativeOptionPanelButtonReleased");

            Cancel();
            IsVisible = false;
        }

        public void Update()
        {
            if (IsVisible)
                UpdateDialog();
        }

        void UpdateDialog()
        {
            var camera = hud.Scene.MainCamera;
            // The panel is anchored at the screen ratio of the minimum corner of the building's
            // floor box.
            var pos = camera.WorldToScreenRatio(target.FloorAxisBox.MinEdge);

            var options = new List<object>();

            options.Add(new { desc = LocalizationManager.ResolveStringId("menu.RemoveWall") });

            object button = null;
            // A cost button appears only in VanguardBuild missions. Wall towers are priced from
            // wall prototype 0 at level 1, and other buildings from their own level 1 cost. Only
            // the first currency amount is shown.
            if (hud.Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
            {
                var forgeComponent = hud.GetComponent<CurrencyManagerComponent>();

                List<CurrencyAmount> amounts = null;

                if (target.BuildingType == BuildingComponent.Category.WallTower)
                {
                    amounts = hud.GetComponent<ConstructorComponent>().GetWallPrototype(0).GetComponent<AssetUpgradeComponent>().CostForLevel(1);
                }
                else
                {
                    amounts = target.GetComponent<AssetUpgradeComponent>().CostForLevel(1);
                }

                if (amounts != null && amounts.Count > 0)
                    button = forgeComponent.CurrencyToFlashButton(amounts[0]);
            }

            hud.DispatchEvent("SHOW_OPTIONS_PANEL", new { targetId = this.targetId, isVisible = true, X = pos.X, Y = pos.Y,
                                                        scale = hud.GetElementScale(hud.ScaleSalvageablePopup), button = button, options = options});
        }
    }
}
