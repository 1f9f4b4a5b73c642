/*
 * Ties a build-phase building to the vanguard feature: it unlocks the feature by keep level and
 * drives a two-option panel in the gameplay HUD. OnStart disables the object outside the Build
 * phase. In Build missions it checks the first active keep's upgrade level and listens for upgrade
 * completions so it can check again. It caches the player's vanguard and profile components and,
 * when not headless, wires the HUD events and building deselection. A HUD button toggles mustShow,
 * and while it is set OnUpdate resends the panel every frame; choosing an option or deselecting
 * the building clears it.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using JsonFx.Json;

namespace Game
{
    [KeepInHeadlessMode(true)]
	[Component("Game Specific/Buildings/Vanguard balloon", false)]
	internal class VanguardBalloonComponent : Component
	{
		public string Icon
		{
			get;
			set;
		}

		[LocalizationString]
		public string Name
		{
			get;
			set;
		}

		[LocalizationString]
		public string Description
		{
			get;
			set;
		}

		[LocalizationString]
		public string LockedVanguardStringId { get; set; }

        /// <summary>
        /// Set only by CheckAvailability and not serialized, so it starts false on each load until
        /// a keep check runs.
        /// </summary>
        [DoNotSerialize]
        [System.ComponentModel.Browsable(false)]
		public bool Available
		{
			get;
			private set;
		}

		public bool TutorialShown
		{
			get;
			private set;
		}

		public bool OptionPanelVisible 
		{
			get 
			{
				return mustShow;
			}
		}	

		/// <summary>
		/// Keep level at which one of these buildings becomes available; it stays 0 until
		/// CheckAvailability runs and is the format argument of the locked message.
		/// </summary>
		private int keepLevelRequired;
        private bool mustShow = false; /*Telling whether the panel must or must not show its options.*/
        
		private VanguardComponent vanguard;
		private PlayerProfileComponent playerProfile;
		
		public override void OnStart()
		{
			base.OnStart();
			
			PhaseComponent gamePhaseComponent = base.Scene.GetGlobalComponent<PhaseComponent>();
            // Outside the Build phase the object is disabled and OnStart returns before any
            // handler is attached, so no panel or availability logic runs.
            this.GameObject.Enabled = gamePhaseComponent.CurrentPhase == PhaseComponent.Phase.Build;

            if (!this.GameObject.Enabled)
            {
                return;
            }
            
            // Availability is tracked only in Build missions; in other mission types Available
            // stays false.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build
                && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                KeepComponent keepComponent = base.Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
                if ((object)keepComponent != null)
                {
                    UpgradeComponent keepUpgrade = keepComponent.GetComponent<UpgradeComponent>();
                    CheckAvailability(keepUpgrade);
                    // Every upgrade completion in the scene reaches the handler, which keeps only
                    // those from a keep.
                    Scene.AddHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_UpgradeCompleted);
                }
            }

            if(base.Scene.GetPlayer(false) != null)            
            {
                // ShowOptionsPannel reads vanguard.TutorialCompleted, so the panel relies on a
                // player having been present here.
                this.vanguard = Scene.GetPlayer(false).GetComponent<VanguardComponent>();
                this.playerProfile = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
            }	
            if (!Scene.Headless )
            {
                if (gamePhaseComponent.CurrentPhase == PhaseComponent.Phase.Build)
                {
                    var gameplayHUDComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
                    gameplayHUDComponent.AddEventListener("ON_SHOW_VANGUARD_OPTIONS_BUTTON_CLICKED", new System.Action<Dictionary<string, object>>(OnShowVanguardOptionsButtonClicked));
                    gameplayHUDComponent.AddEventListener("ON_SWITCH_VANGUARD_REQUESTED", new System.Action<Dictionary<string, object>>(OnOptionSelected));
                    gameplayHUDComponent.AddEventListener("ON_RANDOM_VANGUARD_REQUESTED", new System.Action<Dictionary<string, object>>(OnOptionSelected));              
                    (Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>()).OnBuildingDeselected += OnBuildingDeselected;
                }
            }
		}
        private void OnOptionSelected(Dictionary<string, object> obj)
        {
            // Either option request only clears mustShow, which stops OnUpdate from sending the
            // panel again.
            mustShow = false;
        }
		public override void OnUpdate ()
		{       
			base.OnUpdate();

            // The panel event is resent every frame with a freshly computed screen position for as
            // long as mustShow is true.
            if (mustShow)
            {
                ShowOptionsPannel();
            }                
		}
		
		public override void OnStop()
		{
			base.OnStop ();

			base.Scene.RemoveHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_UpgradeCompleted);

            if (!Scene.Headless)
            {
                var gameplayHUDComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
                gameplayHUDComponent.RemoveEventListener(new System.Action<Dictionary<string, object>>(OnShowVanguardOptionsButtonClicked));
                gameplayHUDComponent.RemoveEventListener(new System.Action<Dictionary<string, object>>(OnOptionSelected));
                gameplayHUDComponent.RemoveEventListener(new System.Action<Dictionary<string, object>>(OnOptionSelected));               
                (Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>()).OnBuildingDeselected -= OnBuildingDeselected;
            }
		}
		
		public void CheckAvailability(UpgradeComponent keepUpgrade)
		{
			// Once Available is true this is skipped, so a later check never locks the feature
			// again.
			if (Available == false)
			{
				keepLevelRequired = keepUpgrade.GetComponent<KeepComponent>().GetKeepLevelForNumAvailable (GameObject.Name, 1);
                // The comparison is written both to Available and to the global live PVP flag.
                // With a required level of 3, keep level 2 leaves both false, and finishing the
                // upgrade to 3 sets both to true.
                Scene.GetGlobalComponent<ProfileComponent>().IsLivePVPUnlocked = Available = (keepUpgrade.Level >= keepLevelRequired);
			}
		}
		public void ShowLockedMessage()
		{
			
			HUDComponent gameplayHUDComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
			// The error shows only in the Build phase, with keepLevelRequired put into the
			// localized format string.
			if (gameplayHUDComponent != null && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{

                gameplayHUDComponent.ShowErrorMessage(LocalizationManager.FormatString(LockedVanguardStringId, keepLevelRequired));
			}
		}

		private void UpgradeComponent_UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
		{
			UpgradeComponent keepUpgrade = args.Source as UpgradeComponent;
			// Only an upgrade whose object also carries a KeepComponent counts as a keep upgrade.
			if (keepUpgrade != null && keepUpgrade.GetComponent<KeepComponent>() != null)
			{
				CheckAvailability(keepUpgrade);
			}
		}

		private void ShowOptionsPannel()
		{
			var gameplayHUDComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (gameplayHUDComponent != null)
			{
				PhaseComponent gamePhaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
				PlayerProfileComponent playerProfile = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
				string switchStringId = "";
				// The first option's label depends on the mission type; its action is the same in
				// both cases.
				if (gamePhaseComponent.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
				{
					switchStringId = "menu.ScoutPhaseRevengeReturnButtonLabel";
				}
				else
				{
					switchStringId = "menu.Vanguard_AccessButton";
				}
				// The anonymous objects are sent to the HUD as they are. The second one shows the
				// attack cost and is enabled only when the vanguard tutorial is done and vanguard
				// is not in maintenance.
				var optionsList = new List<object>
				{
					new
					{
						isEnabled = true,
						text = LocalizationManager.ResolveStringId(switchStringId),
						color = "blue",
						functionName = "ON_SWITCH_VANGUARD_REQUESTED", //Name of function to call in HUD
					},
					new
					{
						value = playerProfile.NativeGetLivePVPAttackCost(),
						text = LocalizationManager.ResolveStringId("menu.Vanguard_StartButton"),
						isEnabled = vanguard.TutorialCompleted
						              		&& !MaintenanceEvent.IsInMaintenance(base.Scene, MaintenanceEvent.Maintenancable.Vanguard),
						functionName = "ON_RANDOM_VANGUARD_REQUESTED", //Name of function to call in HUD
					}
				};
    			// The panel is anchored at the minimum edge of the building's floor box, converted
    			// to a screen ratio.
    			Vector2 screenBoxCenter = base.Scene.MainCamera.WorldToScreenRatio(base.GetComponent<BuildingComponent>().FloorAxisBox.MinEdge);
                gameplayHUDComponent.DispatchEvent("SHOW_OPTIONS_PANEL", new
				{
                    show = true,
                    buildingId = this.GetComponent<IdComponent>().ComponentId,
                    isSwitchOption = true,
    				x = screenBoxCenter.X,
    				y = screenBoxCenter.Y,
    				scale = gameplayHUDComponent.GetElementScale(gameplayHUDComponent.ScaleSalvageablePopup), 
					options = optionsList
				});
			}
   		}
        public void HideOptionsPanel()
        {
            var gameplayHUDComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
            if(gameplayHUDComponent != null)
            {
                // Hiding sends only the building id and show = false, so the HUD can match the
                // panel it opened.
                gameplayHUDComponent.DispatchEvent("SHOW_OPTIONS_PANEL", new 
                {
    				buildingId = this.GetComponent<IdComponent>().ComponentId,
                    show = false
                });
            }
        }

        private void OnBuildingDeselected(object sender, HUDComponent.BuildingEventArgs args)
        {
            mustShow = false;
            HideOptionsPanel();            
        }

        private void OnShowVanguardOptionsButtonClicked(Dictionary<string, object> obj)
        {
            // The first click sets mustShow and OnUpdate shows the panel from the next frame; the
            // second click clears it and hides the panel at once.
            mustShow = !mustShow;
            if(!mustShow){
                HideOptionsPanel();
            }
        }
    }
}
