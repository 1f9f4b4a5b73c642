/*
 * Lets the player remove an obstacle by paying SalvageCost, carried in the first slot of a
 * four-entry cost array, and rewards AmountOfResource of ResourceType. ShowSalvageMenu checks the
 * keep level and sets a flag that makes OnUpdate redraw the options panel every frame and route
 * its button to ConfirmSalvage. ConfirmSalvage either salvages at once or, when resources fall
 * short, shows a gem payment popup whose answer reaches ConfirmSalvageWithGems. While the
 * profile's TriggeredMissingResourcesFirstTime flag is unset, a tutorial popup comes first.
 * Salvage pays with resources, or with resources plus gems, and ProcessResources grants the
 * reward, raises OnResourceSalvagedEvent and destroys the game object.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Globalization;
using System.Collections;


namespace Game
{
    /// <summary>
    /// Describes one salvage. Salvage holds the amount gained in its resource type's slot, Cost
    /// holds the full price, Paid holds the resources actually taken, and GemsPaid covers any
    /// shortfall.
    /// </summary>
    public class SalvagedResourceEventArgs : RoutedEventArgs
    {
        public int NumberOfSalvage { get; set; }

        public int[] Salvage { get; set; }

        public int[] Cost { get; set; }

        public int[] Paid { get; set; }

        public int GemsPaid { get; set; }
    }

    [Component("Game Specific/Resources/Salvageable Resource")]
    [KeepInHeadlessMode(true)]
    public class SalvageableResourceComponent : Component
    {
        ResourcesComponent resources;
        HUDComponent hud;
        BuildPhaseComponent buildPhase;
        GemConverterComponent converter;
        PlayerProfileComponent playerProfile;
        /// <summary>
        /// Backing field for showSalvageMenu. Write through the property so that hiding also closes
        /// the HUD panel.
        /// </summary>
        bool _showSalvageMenu = false;
        /// <summary>
        /// True from a button press on the panel until the salvage goes through or the gem offer is
        /// declined. It keeps ShowingSalvagePopup true after the panel itself is hidden.
        /// </summary>
        bool waitingForConfirmation = false;
        /// <summary>
        /// Handle of the tutorial popup listener, kept so the listener can remove itself.
        /// </summary>
        object popupListener = null;

        public static readonly RoutedEvent<SalvagedResourceEventArgs> OnResourceSalvagedEvent = new RoutedEvent<SalvagedResourceEventArgs>();


        public int SalvageCost { get; set; }

        public ResourcesComponent.ResourceType ResourceType { get; set; }

        public int AmountOfResource { get; set; }

        [PrePoolBuild(1, 1)]
        public Template SalvageVFX { get; set; }

        public int KeepLevelRequired { get; set; }

        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }

        private bool showSalvageMenu
        {
            get { return _showSalvageMenu; }
            set
            {
                // Hides the HUD popup only on a true-to-false transition, so repeated false writes
                // do not dispatch again.
                if (_showSalvageMenu != value && !value)
                {
                    HideSalvagePopup();
                }
                _showSalvageMenu = value;
            }
        }

        [PassCheckSum]
        public bool ShowingSalvagePopup { get { return showSalvageMenu || waitingForConfirmation; } }

        public override void OnStart()
        {
            GameObject gameplay = Scene.GetGameplay();
            resources = gameplay.GetComponent<ResourcesComponent>();
            hud = gameplay.GetComponent<HUDComponent>();
            buildPhase = gameplay.GetComponent<BuildPhaseComponent>();
            converter = gameplay.GetComponent<GemConverterComponent>();
            // The player may be absent, leaving playerProfile null. Paying with gems and the
            // tutorial popup then never happen.
            GameObject playerObj = Scene.GetPlayer(false);
			if (playerObj != null)
			{
				playerProfile = playerObj.GetComponent<PlayerProfileComponent>();
			}
            
            BuildingComponent buildingComponent = GetComponent<BuildingComponent>();
            buildingComponent.AttackInterest = 0;

            showSalvageMenu = false;
            waitingForConfirmation = false;
        }

        public void ShowSalvageMenu()
        {
            // Below the required keep level, shows a formatted error instead of opening the panel.
            if (HasRequiredKeepLevel())
            {
                showSalvageMenu = true;
            }
            else
            {
                if (hud != null)
                {
                    string message = LocalizationManager.FormatString(buildPhase.SalvageKeepLevelRequiredMsgId, KeepLevelRequired);
                    hud.DispatchEvent("SHOW_ERROR_MESSAGE", MultiReturn.Create(message));
                }
            }
        }

        public void HideSalvageMenu()
        {
            showSalvageMenu = false;
        }

        void HideSalvagePopup()
        {
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_OPTIONS_PANEL", Pair.Create(GetComponent<IdComponent>().ComponentId, false));
                hud.RemoveNativeFunctionOverride("NativeOptionPanelButtonReleased");
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
			
			if (Scene.Headless)
				return;

            // Re-dispatched every frame while open, so the screen position and the affordability
            // flag are recomputed each frame.
            if (showSalvageMenu)
            {
                if (hud != null)
                {
                    IList content = new List<object>() {
                        Pair.Create(LocalizationManager.ResolveStringId(buildPhase.SalvagePopupMsgId), Triple.Create(SalvageCost, "gold", resources.HasResources(new int[] { SalvageCost, 0, 0, 0 })))
                    };

                    // Anchors the panel at the minimum edge of the building's floor box, converted
                    // to a screen ratio.
                    Vector2 pos = Scene.MainCamera.WorldToScreenRatio(GetComponent<BuildingComponent>().FloorAxisBox.MinEdge);

                    hud.DispatchEvent("SHOW_OPTIONS_PANEL", MultiReturn.Create(
                        GetComponent<IdComponent>().ComponentId,
                        true,
                        pos.X,
                        pos.Y,
                        Pair.Create(ResourceType.ToString().ToLower(), AmountOfResource),
                        hud.GetElementScale(hud.ScaleSalvageablePopup),
                        content));

                    // A press on the panel's button now calls ConfirmSalvage with the button id.
                    hud.OverrideNativeFunction("NativeOptionPanelButtonReleased", (Action<int>)ConfirmSalvage);
                }
            }
        }

        void ConfirmSalvage(int id)
        {
            if (hud != null)
            {
                // Hides the panel but marks a confirmation as pending before the outcome is known.
                // The button override is then released.
                HideSalvageMenu();
                waitingForConfirmation = true;

                hud.RemoveNativeFunctionOverride("NativeOptionPanelButtonReleased");

                var costs = new int[] { SalvageCost, 0, 0, 0 };
                int[] missingResources;
                // missingResources is the per-slot shortfall, later used to price the gem offer.
                if(!resources.HasResources(costs, out missingResources))
                {
                    //If the menu has never been display nor interacted with
                    if (playerProfile != null && !playerProfile.TriggeredMissingResourcesFirstTime)
                    {
                        string event_display = "FIRST_MISSING_RESOURCES";
                        // The closure captures missingResources, so the gem popup shown after the
                        // tutorial uses the shortfall from this press.
                        popupListener = hud.AddEventListener(event_display, (Action<Dictionary<string, object>>)((answer) =>
                        {
                            playerProfile.SetMissingResourcesFirstTime(true);
                            DisplayMissingResourcePopup(missingResources);
                            hud.RemoveEventListener(popupListener);
                            popupListener = null;
                        }));
                        //Display the menu that enlight the missing resources
                        //Do it only once
                        hud.DispatchEvent("SHOW_COMING_SOON_POPUP", new Dictionary<string, object> {
                            { "title", hud.MissingResourcesTutorialPopupTitle },
                            { "img", hud.MissingResourcesTutorialPopupIcon },
                            { "name", hud.MissingResourcesTutorialPopupShort },
                            { "desc", hud.MissingResourcesTutorialPopupDescription },
                            { "confirmEvent", event_display }
                        });
                    }
                    else
                    {
                        DisplayMissingResourcePopup(missingResources);
                    }                    
                }
                else
                {
                    Salvage();
                }
            }
        }

        void DisplayMissingResourcePopup(int[] missingResources)
        {
            // With no player profile the gem balance is not checked, and the offer is shown as
            // affordable.
            var missingGems = converter.ConvertResourceToGem(missingResources);
            bool enoughGems = playerProfile != null ? playerProfile.Gems >= missingGems : true;

            List<object> data = new List<object>();
            // Lists only slots with a positive shortfall, each named after the resource at that
            // slot index.
            for (int i = 0; i < missingResources.Length; ++i)
            {
                if (missingResources[i] > 0)
                {
                    data.Add(Pair.Create(resources.GetResource((ResourcesComponent.ResourceType)i).Name, MultiReturn.Create(missingResources[i])));
                }
            }
            // The listener is registered before the dispatch, and ConfirmSalvageWithGems removes
            // it after either answer.
            hud.AddEventListener("PAYGEM_POPUP_PROMPT", (Action<Dictionary<string, object>>)ConfirmSalvageWithGems);
            hud.DispatchEvent("SHOW_PAYGEMS_POPUP", Quintuple.Create("menu.MissingResourcesTitle",
                                                                                        buildPhase.SalvageGemPopupMsgId,
                                                                                        Triple.Create("gem", missingGems, enoughGems),
                                                                                        "PAYGEM_POPUP_PROMPT",
                                                                                        data));
            resources.CRMResourcesItemNotEnough(missingResources);
        }

        void ConfirmSalvageWithGems(Dictionary<string, object> answer)
        {
            // A result of 1 accepts the offer. Any other value cancels and clears the pending
            // flag, so ShowingSalvagePopup can become false.
            if (Convert.ToInt32(answer["result"], CultureInfo.InvariantCulture) == 1)
                Salvage();
            else
                waitingForConfirmation = false;

            hud.RemoveEventListener((Action<Dictionary<string, object>>)ConfirmSalvageWithGems);
        }

        [RPC]
        public bool Salvage()
        {
            // The keep level is checked again here because this method can be invoked as an RPC as
            // well as from the confirm flow.
            if (!HasRequiredKeepLevel())
                return false;

            // Stops without changing any state when Command returns false.
            if (!this.Command("Salvage"))
                return false;

            waitingForConfirmation = false;
            bool bSalvaged = false;

            var cost = new int[] { SalvageCost, 0, 0, 0 };
            int gemsPaid = 0;
            int[] missingResources = null;
            if (resources.HasResources(cost, out missingResources))
            {
                resources.RemoveResources(cost);
                bSalvaged = true;
            }
            else // Use gems to pay missing resources
            {
                // Reduces cost to what the player actually holds. For example, a cost of 500 with
                // 200 missing becomes 300, and the 200 is converted to gems.
                for (int i = 0; i < cost.Length; ++i)
                {
                    cost[i] -= missingResources[i];
                }

                var gemCost = converter.ConvertResourceToGem(missingResources);
                // Requires a profile, enough gems and the reduced resource cost still on hand. The
                // resources and the gems are then removed together.
                if (playerProfile != null && playerProfile.Gems >= gemCost && resources.HasResources(cost))
                {
                    resources.RemoveResources(cost);
                    playerProfile.RemoveGems(gemCost);
                    bSalvaged = true;
                    gemsPaid = gemCost;
                }
                else if (playerProfile != null)
                {
                    // Reports only the gem shortfall: 40 gems needed with 25 held dispatches 15.
                    playerProfile.DispatchEventNoGems(gemCost - playerProfile.Gems);
                }
            }

            // salvaged
            if (bSalvaged)
            {
                // Paid is the reduced cost, so on the gem path it holds only the resource part.
                ProcessResources(cost, gemsPaid);
            }
            return bSalvaged;
        }

        /// <summary>
        /// Grants the reward and removes the object. Passing false for sendSalvageEvent skips only
        /// the routed event.
        /// </summary>
        public int ProcessResources(int[] paid, int gemsPaid, bool sendSalvageEvent = true)
        {
			// Sound and VFX are skipped when headless, but the counter, reward and destruction
			// still run.
			if (!Scene.Headless)
			{
				string voice = resources.GetResource(ResourceType).SalvageSound;
				if(!string.IsNullOrEmpty(voice))
					VoxManager.PlaySound(voice, GameObject.WorldPosition);
				
				if (SalvageVFX != null)
					Scene.Root.AddGameObject(SalvageVFX, GameObject.WorldPosition);
			}

            if (playerProfile != null)
                playerProfile.NumberOfClearedObstacles += 1;
            // The event and the return value carry what AddResources reports, not
            // AmountOfResource.
            int added = resources.AddResources(ResourceType, AmountOfResource, GameObject);

            // raise salvage event
            if (sendSalvageEvent)
            {
                // Four slots, matching the cost arrays. Only the slot for the salvaged type is
                // filled.
                int[] salvage = new int[4];
                salvage[(int)ResourceType] = added;
                RaiseEvent(OnResourceSalvagedEvent, new SalvagedResourceEventArgs()
                {
                    NumberOfSalvage = 1,
                    Salvage = salvage,
                    Cost = new int[] { SalvageCost, 0, 0, 0 },
                    Paid = paid,
                    GemsPaid = gemsPaid
                });
            }

            // update lock state
            var bComp = GetComponent<BuildingComponent>();
            // Clears the building's obstruction before the game object is destroyed.
            bComp.UpdateObstruction(false);

            // remove game object
            GameObject.Destroy();

            return added;
        }




        /// <summary>
        /// Uses the first active KeepComponent. With no keep, or no UpgradeComponent on it, the
        /// check fails even when KeepLevelRequired is 0.
        /// </summary>
        bool HasRequiredKeepLevel()
        {
            var keep = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
            if (keep == null)
                return false;

            var keepUpgrade = keep.GetComponent<UpgradeComponent>();
            if (keepUpgrade == null)
                return false;

            if (keepUpgrade.Level < KeepLevelRequired)
                return false;

            return true;
        }

    }
}
