/*
 * Manages a building whose upgradable sub-assets are kept in Assets, each with its own upgrade
 * component, from upgrade start through completion to player confirmation. OnPostStart fills the
 * list through the subclass's InitializeAssetList, but only when DefaultAsset is set, then
 * subscribes to each asset's upgrade events; OnStop unsubscribes and removes the HUD override. A
 * completed asset is flagged as awaiting confirmation, and OnPostUpdate then either confirms it at
 * once, if the building was selected, or spawns a looping ready effect and keeps a HUD bubble up.
 * Confirmation, from the HUD button override or the ConfirmUpgrade RPC, grants the reward, raises
 * UpgradeConfirmedEvent and swaps the ready effect for a one-shot completed effect. Separately,
 * OnUpdate shows a forge bubble each frame while an asset could upgrade apart from resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Buildings/Multi Upgrade Manager", true)]
	public abstract class MultiUpgradeManagerComponent	: Component
	{
		/// <summary>
		/// Taken from this object in OnStart, falling back to the gameplay object's; hidden when an
		/// upgrade completes or is cancelled.
		/// </summary>
		protected UpgradeProgressBarComponent progressBar;
		/// <summary>
		/// Single slot shared by SkipTimerPrompt and CancelPrompt for their HUD listener handle;
		/// each answer handler removes the listener and nulls this.
		/// </summary>
		protected object popupListener;
    	/// <summary>
    	/// Looping effect spawned in OnPostUpdate while an upgrade awaits confirmation; its null
    	/// check there keeps a second copy from spawning, and ConfirmUpgradeImmediately destroys
    	/// it.
    	/// </summary>
    	GameObject upgradeReadyEffect;
    	GameObject upgradeCompletedEffect;
		
		/// <summary>
		/// While true, OnPostUpdate re-dispatches the completed bubble every build-phase frame and
		/// OnUpdate keeps the forge bubble hidden; HideBubble clears it, but only when a HUD is
		/// found.
		/// </summary>
		public bool ShowUpgradeCompletedBubble;
		private HUDComponent hud;
		/// <summary>
		/// Token returned by the HUD override in OnStart; OnStop needs it to remove the override.
		/// </summary>
		private object nativeMultiUpgradeButtonReleasedOverride;
    	private BuildPhaseControlsComponent buildControls;
		private BuildingUpgradeComponent upgrade;
		/// <summary>
		/// Forge bubble handle; null means not shown, so ShowForgeBubble creates it once and
		/// afterwards only moves and rescales it.
		/// </summary>
		HUDComponent.FloatingElement bubble;
		
        #region Public data members
        public Template DefaultAsset { get; set; }
        /// <summary>
        /// Most members call GetComponent on each entry's Asset and use the result directly, so
        /// every entry is expected to carry an upgrade component.
        /// </summary>
        public List<AssetInfo> Assets { get; private set; }
		
		[LocalizationString]
        public string ForgeBubbleStringId { get; set; }
		
    	public Template UpgradeReadyEffect { get; set; }
    	public Template UpgradeCompletedEffect { get; set; }
		
    	public event RoutedEventHandler<UpgradeConfirmedEventArgs> UpgradeConfirmed { add { AddHandler(UpgradeConfirmedEvent, value); } remove { RemoveHandler(UpgradeConfirmedEvent, value); } }	
        #endregion

		#region Public properties
        public static readonly RoutedEvent<UpgradeConfirmedEventArgs> UpgradeConfirmedEvent = new RoutedEvent<UpgradeConfirmedEventArgs>();

        /// <summary>
        /// False with no scene or in headless mode; otherwise true while the bubble flag is set or
        /// either effect object is still referenced.
        /// </summary>
        [DoNotSerialize, PassCheckSum]
		public bool ShowingUpgradeCompletedEffect
		{
			get
			{
				return (Scene != null && !Scene.Headless) && 
					((ShowUpgradeCompletedBubble || upgradeReadyEffect != null || upgradeCompletedEffect != null));
			}
		}
		
        /// <summary>
        /// Reads the first upgrading asset's timer; the UpgradeInProgress check first ensures First
        /// finds a match, and zero is returned when nothing is upgrading.
        /// </summary>
        [DoNotSerialize]
        public ConstantTime TimeRemaining
        {
            get
            {
                if (UpgradeInProgress) {
                    return Assets.First(x => x.Asset.GetComponent<AssetUpgradeComponent>().Upgrading).Asset.GetComponent<AssetUpgradeComponent>().TimeRemaining;
                }
				return ConstantTime.Zero;
            }
        }
        
        /// <summary>
        /// Null, not empty, when nothing is upgrading, so callers must handle null.
        /// </summary>
        [DoNotSerialize]
        public IEnumerable<string> BoosterCategory
        {
            get
            {
                if (UpgradeInProgress) {
                    return Assets.First(x => x.Asset.GetComponent<AssetUpgradeComponent>().Upgrading).Asset.GetComponent<AssetUpgradeComponent>().BoosterCategory;
                }
				return null;
            }
        }
        
        /// <summary>
        /// True if any asset's AssetUpgradeComponent reports Upgrading; an empty list yields false.
        /// </summary>
        public bool UpgradeInProgress
        {
            get
            {
                return Assets.Any(x => x.Asset.GetComponent<AssetUpgradeComponent>().Upgrading);
            }
        }
		
        /// <summary>
        /// Flags are set in UpgradeCompleted and cleared one at a time in
        /// ConfirmUpgradeImmediately.
        /// </summary>
        public bool UpgradeToBeConfirmed
        {
            get
            {
                return Assets.Any(x => x.AssetUpgradeToBeConfirmed);
            }
        }
		#endregion

		#region Protected variables
		/// <summary>
		/// A subclass can set this to keep the progress bar after a completion; UpgradeCompleted
		/// resets it afterwards, so it covers one completion only.
		/// </summary>
		protected bool doNotHideProgressBarWhenCompleted = false;
        #endregion

		#region Private variables
		/// <summary>
		/// Set in UpgradeCompleted and consumed in the next OnPostUpdate, which then calls
		/// ConfirmUpgrade.
		/// </summary>
		private bool shouldConfirmAnUpgrade = false;
		#endregion

		#region Constructor/Destructor
		public MultiUpgradeManagerComponent()
		{
		    // Created here so Assets is never null even when DefaultAsset is null and
		    // InitializeAssetList never runs; OnStop and OnUpdate iterate it unconditionally.
		    Assets = new List<AssetInfo>();
		}
		#endregion

        #region events handling methods
        /// <summary>
        /// Hook with an empty base body; OnPostStart calls it with useTimeStamp true for an asset
        /// already upgrading when the component starts.
        /// </summary>
        protected virtual void ShowProgressBar(AssetInfo asset, bool useTimeStamp = false)
        {
        }
		
		protected virtual string GetAssetIcon(AssetInfo asset)
		{
			return "";
		}

        /// <summary>
        /// Must fill Assets; called once from OnPostStart before the upgrade events are subscribed.
        /// </summary>
        protected abstract void InitializeAssetList();
		
        protected override void OnCreate()
		{
            base.OnCreate();

            PoolHelper.PrePool(this);
		}
		
        /// <summary>
        /// Caches the HUD, build controls, progress bar and this building's
        /// BuildingUpgradeComponent for later frames, and routes the HUD's native multi-upgrade
        /// button to NativeMultiUpgradeButtonReleased.
        /// </summary>
        public override void OnStart()
		{
            base.OnStart();
			
			GameObject gameplay = Scene.GetGameplay();
			hud = gameplay.GetComponent<HUDComponent>();
			buildControls = gameplay.GetComponent<BuildPhaseControlsComponent>();
			progressBar = GetComponent<UpgradeProgressBarComponent>();
			if(progressBar == null)
			{
				progressBar = gameplay.GetComponent<UpgradeProgressBarComponent>();
			}
			
			upgrade = GetComponent<BuildingUpgradeComponent>();
			
			if (hud != null)
			{
				nativeMultiUpgradeButtonReleasedOverride = hud.OverrideNativeFunction("NativeMultiUpgradeButtonReleased", (Func<int, bool>)NativeMultiUpgradeButtonReleased);
			}
		}

		/// <summary>
		/// Runs after OnStart, so the asset list is built with the cached components already in
		/// place; with DefaultAsset null, Assets stays empty and no events are subscribed.
		/// </summary>
		public override void OnPostStart()
		{
			base.OnPostStart();
			
            if (DefaultAsset != null) {
                InitializeAssetList();
                foreach (var asset in Assets) {
                    var assetUpgrade = asset.Asset.GetComponent<UpgradeComponent>();
                    assetUpgrade.UpgradeStarted += UpgradeStarted;
                    assetUpgrade.UpgradeCompleted += UpgradeCompleted;
                }

                var assetBeingUpgraded = Assets.Where(x => x.Asset.GetComponent<UpgradeComponent>().Upgrading).FirstOrDefault();
                // Only in the build phase is an already running upgrade's progress bar shown.
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && assetBeingUpgraded != null) {
                    ShowProgressBar(assetBeingUpgraded, true);
                }
            }
		}
		
		/// <summary>
		/// Unsubscribes from the same entries OnPostStart subscribed to, then hides both bubbles.
		/// </summary>
		public override void OnStop()
		{
            foreach (var asset in Assets)
            {
                var assetUpgrade = asset.Asset.GetComponent<UpgradeComponent>();
                assetUpgrade.UpgradeStarted -= UpgradeStarted;
                assetUpgrade.UpgradeCompleted -= UpgradeCompleted;
            }
			
			if (hud != null)
			{
				hud.RemoveNativeFunctionOverride(nativeMultiUpgradeButtonReleasedOverride);
				nativeMultiUpgradeButtonReleasedOverride = null;
			}
			
			HideBubble();
			HideForgeBubble();
		}

		/// <summary>
		/// Skipped in headless mode. The forge bubble shows only if all hold: build controls exist;
		/// this building is not selected; nothing is selected or the selection is not moving; no
		/// asset is upgrading and no completed bubble is pending; it is build phase; the building
		/// is not destroyed; its BuildingUpgradeComponent exists, is idle and shows no effect; and
		/// some asset passes CanUpgrade with every condition except Resources. Otherwise it is
		/// hidden every frame.
		/// </summary>
		public override void OnUpdate()
		{
			base.OnUpdate();

		    if(Scene.Headless) return;
			
			if (buildControls != null
				&& buildControls.TargetObject != GameObject
				&& (buildControls.TargetObject == null
					|| (buildControls.Target.TargetBuildingPlacement.IsMoving == false))
			    && UpgradeInProgress == false 
			    && ShowUpgradeCompletedBubble == false
				&& Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build
				&& GetComponent<BuildingComponent>().IsDestroyed == false
				&& upgrade != null
				&& upgrade.Upgrading == false
				&& upgrade.ShowingUpgradeCompletedEffect == false
				&& Assets.Any(x => x.Asset.GetComponent<AssetUpgradeComponent>().CanUpgrade(UpgradeConditions.All & ~UpgradeConditions.Resources, out UpgradeConditions failingconditions, false, Scene)))
			{
				ShowForgeBubble();
			}
			else
			{
				HideForgeBubble();
			}
		}

		/// <summary>
		/// Because of the else-if, a frame that performs a pending confirmation does not also spawn
		/// the ready effect.
		/// </summary>
		public override void OnPostUpdate()
		{
			base.OnPostUpdate();

			if (ShowUpgradeCompletedBubble && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && !GetComponent<BuildingComponent>().IsDestroyed)
            {
                ShowBubble();
            }
            if (shouldConfirmAnUpgrade)
            {
                shouldConfirmAnUpgrade = false;
                ConfirmUpgrade();
            }
            else if (UpgradeToBeConfirmed)
            {
                // Spawns the ready effect once; the bubble flag is raised only here, so with no
                // UpgradeReadyEffect template the completed bubble never appears and confirmation
                // comes only from selection or an explicit call.
                if (!Scene.Headless && UpgradeReadyEffect != null && upgradeReadyEffect == null && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
                {
					ShowUpgradeCompletedBubble = true;
                    upgradeReadyEffect = Scene.Root.AddGameObject(UpgradeReadyEffect, GameObject.WorldPosition);
                    // Looping keeps it visible until ConfirmUpgradeImmediately destroys it.
                    upgradeReadyEffect.GetComponent<EmbeddedAnimatorComponent>().Loop = true;
                }
            }
		}

		/// <summary>
		/// Dispatches the resource-bubble event with false for this building's id to hide it.
		/// </summary>
		void HideBubble()
		{
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud != null)
			{
				hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new Pair<int, bool>(GetComponent<IdComponent>().ComponentId, false));

				ShowUpgradeCompletedBubble = false;
			}
		}
		
		/// <summary>
		/// Sends the building id, the icon of the first asset awaiting confirmation, the projected
		/// screen position, the HUD scale and a visibility flag that is false only while the
		/// selected building is being moved.
		/// </summary>
		void ShowBubble()
		{
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			BuildPhaseControlsComponent buildphasecontrols = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>();
			if (hud != null)
			{
				var upgradeToBeConfirmed = Assets.FirstOrDefault(x => x.AssetUpgradeToBeConfirmed);
				
				// Projects the building position plus its BubbleOffset into a screen ratio.
				var res = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);

				hud.DispatchEvent("SHOW_RESOURCE_BUBBLE", new MultiReturn<int, string, float, float, float, bool, bool>(GetComponent<IdComponent>().ComponentId, GetAssetIcon(upgradeToBeConfirmed),
					res.X, res.Y, hud.GetElementScale(hud.ScaleUpgradeCompletedBubble), 
				    buildphasecontrols == null || buildphasecontrols.Target == null || buildphasecontrols.Target.TargetBuildingPlacement.IsMoving == false, false));
			}
		}
		
		/// <summary>
		/// Called every qualifying frame: the first call creates the floating element and later
		/// calls follow camera movement and HUD scale.
		/// </summary>
		void ShowForgeBubble()
		{
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();		
			if (hud != null)
			{
				var res = Scene.MainCamera.WorldToScreenRatio(GameObject.WorldPosition + GetComponent<BuildingComponent>().BubbleOffset);
				
				float realscale = hud.GetElementScale(hud.ScaleForgeBubble);

				if (bubble == null)
				{
	            	var buildingId = GetComponent<IdComponent>().ComponentId;
	            	var parms = new MultiReturn<int, string, float, float, float, bool>(buildingId, ForgeBubbleStringId, res.X, res.Y, realscale, true);
					bubble = hud.CreateFloatingElement("SHOW_INFO_BUBBLE", buildingId, parms);
				}
				else
				{
					bubble.Character.ScreenPosition = res;
					bubble.Character.Scale = new Vector2(realscale, realscale);
				}
			}

		}

		/// <summary>
		/// Disposing and nulling lets the next ShowForgeBubble create a fresh element.
		/// </summary>
		void HideForgeBubble()
		{
			if (bubble != null)
			{
				bubble.Dispose();
				bubble = null;
			}
		}

		protected virtual void UpgradeStarted(object sender, UpgradeEventArgs args)
		{
		}
		
		/// <summary>
		/// Order matters: hide the bar unless held, reset the hold flag, then in a non-headless
		/// build phase play the sound and, if this building is selected, defer a confirmation; the
		/// asset flag set at the end is in place before OnPostUpdate consumes the deferral.
		/// </summary>
		protected virtual void UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
		{
            if (progressBar != null && !doNotHideProgressBarWhenCompleted)
            {
                progressBar.HideProgressBar();
            }
            doNotHideProgressBarWhenCompleted = false;
			
			if (!Scene.Headless && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
                var constructor = Scene.GetGameplay().GetComponent<ConstructorComponent>();
                if (constructor != null && !string.IsNullOrEmpty(constructor.ConstructionUpgradedSfx))
                    VoxManager.PlaySound(constructor.ConstructionUpgradedSfx);

                var buildphasecontrols = Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>();
                if (buildphasecontrols != null && buildphasecontrols.TargetObject == GameObject)
                {
					shouldConfirmAnUpgrade = true;
                }
			}
			
			// The sender is matched by reference to each asset's UpgradeComponent; an unmatched
			// sender changes no flag.
			var upgrade = sender as UpgradeComponent;
            var completedAsset = Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>() == upgrade);
            if (completedAsset != null)
            {
                completedAsset.AssetUpgradeToBeConfirmed = true;
            }
		}

        /// <summary>
        /// Returns false when the id belongs to another building, or while unlock popups show or
        /// the HUD blocks bubble taps; otherwise tries ConfirmUpgrade and returns true even if
        /// nothing was confirmed.
        /// </summary>
        bool NativeMultiUpgradeButtonReleased(int id)
        {
            if (GetComponent<IdComponent>().ComponentId != id)
                return false;
			
			var unlockComp = Scene.GetPlayer()?.GetComponent<UnlockNotificationComponent>();
        	if ((unlockComp != null && unlockComp.ShowingPopups) || (hud != null && hud.ShouldBlockTapOnBubbles))
 	   	        return false;
            
			ConfirmUpgrade();
            
			return true;
        }
		
		protected virtual string GetDisplayName(AssetInfo asset)
		{
			return "";
		}
		
		public virtual string GetUnlockConditionsString(UpgradeConditions failingConditions, AssetUpgradeComponent upgrade, int? level = null)
		{
			return "";
		}
		
		public bool HasAsset(Template template)
		{
			return Assets.Any(x => x.Reference == template);
		}
		
		/// <summary>
		/// Defaults to level 1 when no entry matches, the entry has no Asset, or it lacks an
		/// UpgradeComponent.
		/// </summary>
		public int GetAssetLevel(Template template)
		{
			var asset = Assets.Where(x => x.Reference == template).FirstOrDefault();
			return asset != null && asset.Asset != null && asset.Asset.GetComponent<UpgradeComponent>() != null ? asset.Asset.GetComponent<UpgradeComponent>().Level : 1;
		}
		
		public AssetInfo GetAssetByName(string name)
		{
			return Assets.FirstOrDefault(x => x.GetName() == name);
		}
		
		/// <summary>
		/// Null when no entry matches the template or the entry has no Asset.
		/// </summary>
		public AssetUpgradeComponent GetUpgradeComponent(Template template)
		{
			var asset = Assets.Where(x => x.Reference == template).FirstOrDefault();
			return asset != null && asset.Asset != null ? asset.Asset.GetComponent<AssetUpgradeComponent>() : null;
		}
		
		/// <summary>
		/// Maps the object to its base template, then looks it up by Reference.
		/// </summary>
		public int GetAssetLevel(GameObject asset)
		{
			return GetAssetLevel(asset.Template.GetTemplateFromBase());
		}
        #endregion
        
        #region UI Stuff
        public virtual void ShowImproveMenu()
        {
        }

        /// <summary>
        /// Registers the answer listener before showing the popup; a true result skips the first
        /// upgrading asset's timer, and the listener is removed either way.
        /// </summary>
        public void SkipTimerPrompt()
        {
            var gameplay = Scene.GetGameplay();
            var hud = gameplay.GetComponent<HUDComponent>();
            if (hud == null) return;

            popupListener = hud.AddEventListener("SKIP_TIMER_PROMPT", (System.Action<Dictionary<string, object>>)(answer =>
            {
                if ((bool)answer["result"])
                {
                    var skipAsset = Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>().Upgrading);
                    skipAsset?.Asset.GetComponent<UpgradeComponent>().SkipTimer();
                }
                var skipPopupHud = Scene.GetGameplay().GetComponent<HUDComponent>();
                skipPopupHud.RemoveEventListener(popupListener);
                popupListener = null;
            }));

            //show the skip timer popup
            var upgradeAsset = Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>().Upgrading);
            // When the HUD declines to show the popup, the listener is removed at once and the
            // timer is skipped without asking.
            if (!hud.ShowSkipTimerPopup(upgradeAsset.Asset.GetComponent<UpgradeComponent>().TimeRemaining, GetDisplayName(upgradeAsset), "menu.UpgradeWord", HUDComponent.SkipTimerType.Upgrade, upgradeAsset.Asset.GetComponent<UpgradeComponent>().BoosterCategory, "menu.SkipTimer"))
            {
                var skipPopupHud = Scene.GetGameplay().GetComponent<HUDComponent>();
                skipPopupHud.RemoveEventListener(popupListener);
                popupListener = null;
                upgradeAsset.Asset.GetComponent<UpgradeComponent>().SkipTimer();
            }
        }

        /// <summary>
        /// Needs both the HUD and a GemConverterComponent, else returns without a prompt. On
        /// confirmation the subclass Cancel hook runs before CancelUpgrade on the first upgrading
        /// asset, then the progress bar is hidden.
        /// </summary>
        public void CancelPrompt()
        {
            var gameplay = Scene.GetGameplay();
            if (gameplay is null)
                return;

            var hud = gameplay.GetComponent<HUDComponent>();
            var gemConverter = gameplay.GetComponent<GemConverterComponent>();
            if (hud == null || gemConverter == null) return;

            popupListener = hud.AddEventListener("CANCEL_UPGRADE_PROMPT", (System.Action<Dictionary<string, object>>)(answer =>
            {
                if ((bool)answer["confirmed"])
                {
                    var upgradeAsset = Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>().Upgrading);
                    if (upgradeAsset != null)
                    {
						Cancel(upgradeAsset);
                        upgradeAsset.Asset.GetComponent<UpgradeComponent>().CancelUpgrade();
                    }

                    // hide the progress bar if being displayed
                    if (progressBar != null)
                    {
                        progressBar.HideProgressBar();
                    }
                }

				var cancelhud2 = Scene.GetGameplay().GetComponent<HUDComponent>();
                cancelhud2.RemoveEventListener(popupListener);
                popupListener = null;
            }));

            string title = LocalizationManager.ResolveStringId("menu.CancelUpgradeTitle");
			var upgradeword_noun = LocalizationManager.ResolveStringId("menu.UpgradeWord_Noun");
			// GetDisplayName's result is treated as a string id and resolved here.
			var assetname = LocalizationManager.ResolveStringId(GetDisplayName(Assets.FirstOrDefault(x => x.Asset.GetComponent<UpgradeComponent>().Upgrading)));
            string message = LocalizationManager.FormatString("menu.CancelActionConfirm", upgradeword_noun, assetname);
            // The first value names the event the listener above waits for, linking the answer
            // back to this prompt.
            hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new Triple<string, string, string>("CANCEL_UPGRADE_PROMPT", message, title));
        }
		
		public virtual void Cancel(AssetInfo info)
		{
		}

		/// <summary>
		/// Returns false when nothing awaits confirmation or this.Command refuses; only otherwise
		/// is the confirmation applied locally.
		/// </summary>
		[RPC]
        public bool ConfirmUpgrade()
        {
            if (!UpgradeToBeConfirmed)
                return false;

            if (!this.Command("ConfirmUpgrade"))
                return false;

            ConfirmUpgradeImmediately();
            return true;
        }

        /// <summary>
        /// Callers must ensure UpgradeToBeConfirmed, as ConfirmUpgrade does. Only the first flagged
        /// asset is confirmed per call; the event args carry ActualUpgrader but leave Asset unset.
        /// </summary>
        public void ConfirmUpgradeImmediately()
        {
            var upgradeToBeConfirmed = Assets.FirstOrDefault(x => x.AssetUpgradeToBeConfirmed);
            upgradeToBeConfirmed.AssetUpgradeToBeConfirmed = false;
			var assetUpgradeComponent = upgradeToBeConfirmed.Asset.GetComponent<AssetUpgradeComponent>();
            assetUpgradeComponent.GiveUpgradeReward(GameObject);
            RaiseEvent(UpgradeConfirmedEvent, new UpgradeConfirmedEventArgs() { ActualUpgrader = assetUpgradeComponent });

            HideBubble();
            if (!Scene.Headless)
            {
                if (upgradeReadyEffect != null)
                {
                    upgradeReadyEffect.Destroy();
                    upgradeReadyEffect = null;
                }
                
                ShowUpgradeCompletedEffect();
            }
        }
		
    	/// <summary>
    	/// Spawns a non-looping effect at the building; does nothing without a template or in
    	/// headless mode.
    	/// </summary>
    	public void ShowUpgradeCompletedEffect()
    	{
			if (UpgradeCompletedEffect != null && !Scene.Headless)
			{
				upgradeCompletedEffect = Scene.Root.AddGameObject(UpgradeCompletedEffect, GameObject.WorldPosition);
				upgradeCompletedEffect.GetComponent<EmbeddedAnimatorComponent>().Loop = false;
			}
    	}
        #endregion

		#region Inner classes
		public class UpgradeConfirmedEventArgs : RoutedEventArgs
		{
			public UpgradeComponent ActualUpgrader { get; set; }
			public AssetInfo Asset { get; set; }		
		}
		
		/// <summary>
		/// Pairs a spawned asset object with the template Reference that HasAsset, GetAssetLevel
		/// and GetUpgradeComponent match on; subclasses override GetName for GetAssetByName.
		/// </summary>
		public class AssetInfo
		{
            public AssetInfo() { }

            public AssetInfo(GameObject asset, Template reference)
            {
                Asset = asset;
                Reference = reference;
            }

            public virtual string GetName()
            {
                return "";
            }
			
	        public GameObject Asset { get; set; }
	        public Template Reference { get; set; }
            public bool AssetUpgradeToBeConfirmed { get; set; }
		}
		#endregion

	}
}
