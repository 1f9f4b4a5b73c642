/*
 * Turns touch input into building selection, dragging and release during the build phase, and
 * while scouting or visiting. OnUpdate tracks one locked finger. A short release calls Select,
 * which casts for goblins and then buildings, and either runs a collect or confirm action or makes
 * the hit building the selection. A still hold that crosses HoldTime also selects, and a touch on
 * a selected building marks the group as held so UpdateTargetObjectPosition drags it. Lifting the
 * finger releases held buildings in overlap order. Selection lives in Targets, whose first entry
 * is Target; AddTarget and RemoveTarget keep placement flags, camera follow and the selected and
 * deselected events in step with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using System.ComponentModel;

namespace Game
{
	/// <summary>
	/// OnStart turns the component off unless the phase allows it, and the battle-phase handler
	/// turns it off again once scouting or visiting ends.
	/// </summary>
	[Component("Game Specific/HUD/Build Phase Controls", false)]
	[Scriptable]
    class BuildPhaseControlsComponent : Ixtarex.Engine.Component
    {
		// Region: Public Members
		public class TargetedObject
		{
			GameObject targetObject;

			[Browsable(false)]
			public GameObject TargetObject
			{
				get { return targetObject; }
				set 
				{ 
					targetObject = value; 
				}
			}

			/// <summary>
			/// These components are looked up once, when the entry is built by the TargetObject
			/// setter or SelectList; any may be null if the object lacks it, and SelectList leaves
			/// Upgrade unset.
			/// </summary>
			public BuildPhaseControlsComponent BuildPhase { get; set; }
			public BuildingPlacementComponent TargetBuildingPlacement { get; set; }
			public UpgradeComponent Upgrade { get; set; }
            public BuildingComponent Building { get; set; }
		}

		/// <summary>
		/// During a drag, a ray hitting this object's AxisBoxColliderComponent, or a ground point
		/// within 15 units of it when it has no such collider, snaps the building onto this
		/// object's position.
		/// </summary>
		[DoNotSerialize]
		[Scriptable]
		[Browsable(false)]
		public GameObject ForceBuildPositionAtObject { get; set; }
		/// <summary>
		/// Select hides this goblin's panel when another goblin is tapped and clears it on a
		/// goblin-layer miss; Deselect also clears it.
		/// </summary>
		[DoNotSerialize]
		[Browsable(false)]
		public Goblin SelectedGoblin { get; set; }

		// Endregion: Public Members
        [DoNotSerialize]
        [Browsable(false)]
		public List<TargetedObject> Targets = new List<TargetedObject>();

		/// <summary>
		/// Target is Targets[0], or null when the list is empty. Setting it removes every entry
		/// through RemoveTarget so each placement is unflagged and announced and the camera follow
		/// is updated. It then adds the new value, leaving at most one target.
		/// </summary>
		[Browsable(false)]
		[DoNotSerialize]
		public TargetedObject Target
		{ get { return Targets.Count > 0 ? Targets[0] : null; }
			set
			{
				// Target is always Targets[0], so RemoveTarget finds it in the list and each pass
				// shortens the list by one.
				while (Target != null)
				{
					RemoveTarget(Target);
				}
				Targets.Clear();
                if (value != null)
                {
                    AddTarget(value);
                }
			}
		}

		/// <summary>
		/// The setter builds a fresh entry and replaces the whole selection through Target, so
		/// assigning the object already selected still deselects and reselects it, raising both
		/// events.
		/// </summary>
		[DoNotSerialize]
		[Browsable(false)]
        public GameObject TargetObject
        {
            get 
            {
                var tgt = Target;
                return tgt != null ? tgt.TargetObject : null;
            }
            set
            {
                if (value != null)
                {
                    var tgt = new TargetedObject();
                    tgt.TargetBuildingPlacement = value.GetComponent<BuildingPlacementComponent>();
                    tgt.Upgrade = value.GetComponent<UpgradeComponent>();
                    tgt.Building = value.GetComponent<BuildingComponent>();
                    tgt.BuildPhase = this;
                    tgt.TargetObject = value;
                    Target = tgt;
                }
                else
                {
                    Target = null;
                }
            }
        }
		/// <summary>
		/// A release counts as a tap only when the touch lasted more than zero and at most this
		/// many seconds.
		/// </summary>
		public float MaxTapTime { get; set; }
		/// <summary>
		/// A still touch tries a hold selection on the one frame in which touchTimer crosses this
		/// many seconds.
		/// </summary>
		public float HoldTime { get; set; }

        /// <summary>
        /// Raised by AddTarget and RemoveTarget, and only for targets that have a
        /// BuildingPlacementComponent.
        /// </summary>
        [Scriptable]
        public event EventHandler<HUDComponent.BuildingEventArgs> OnBuildingSelected;
        [Scriptable]
        public event EventHandler<HUDComponent.BuildingEventArgs> OnBuildingDeselected;

		public override void OnStart ()
		{
			base.OnStart ();
			// When this is false OnStart returns before caching anything, so cameraControls, hud
			// and the other fields stay null.
			Enabled = (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build || Scene.GetGlobalComponent<PhaseComponent>().IsScouting) || Scene.GetGlobalComponent<PhaseComponent>().IsVisiting;
			if (!Enabled) return;

			// The battle-phase handler is attached only while scouting or visiting, so the
			// component can switch itself off once the battle moves on.
			if (Scene.GetGlobalComponent<PhaseComponent>().IsScouting || Scene.GetGlobalComponent<PhaseComponent>().IsVisiting)
			{
				Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattlePhaseChange += attackPhase_OnBattlePhaseChange;
			}
			
			constructor = this.GetComponent<ConstructorComponent>();
			var gp = Scene.GetGameplay();
			buildArea = gp.GetComponent<BuildAreaStatusComponent>();
			placementGrid = gp.GetComponent<PlacementGridComponent>();
			hud = gp.GetComponent<HUDComponent>();
			// Opening the HUD build menu drops the current selection through Deselect.
			if (hud != null) hud.HudBuildMenuShowStart += hud_hudBuildMenuShowComplete;
			cameraControls = Scene.Root.GetChildByName("BuildCameraObject", false).GetChildByName("BuildCamera", false).GetComponent<CameraControlsComponent>();
			// Cached mask for the building layer, used when testing whether the first frame of a
			// touch lands on a selected building.
			buildingLayer = Scene.Physics.NameToLayerMask("Building");
			// Stays null when there is no player, and Select then skips its popup check.
			unlockNotif = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<UnlockNotificationComponent>() : null;
		}


		public override void OnStop()
		{
			base.OnStop();
			// Removing a handler that was never attached has no effect on a C# event, so this is
			// harmless in the build phase.
			Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattlePhaseChange -= attackPhase_OnBattlePhaseChange;
			// Clearing through Target runs RemoveTarget on each entry, so placements drop their
			// selected, moving and holding flags.
			Target = null;
			if (hud != null) hud.HudBuildMenuShowStart -= hud_hudBuildMenuShowComplete;
		}

		void hud_hudBuildMenuShowComplete (object sender, EventArgs e)
		{
			Deselect();
		}
		
		/// <summary>
		/// Any battle phase other than Scout or Visit clears the selection, disables the component
		/// and detaches this handler, so it acts once per subscription.
		/// </summary>
		void attackPhase_OnBattlePhaseChange (AttackPhaseComponent.BattlePhase newPhase)
		{
			if (newPhase != AttackPhaseComponent.BattlePhase.Scout && newPhase != AttackPhaseComponent.BattlePhase.Visit)
			{
				Target = null;
				Enabled = false;
				
				Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattlePhaseChange -= attackPhase_OnBattlePhaseChange;
			}
		}

		/// <summary>
		/// Seconds the current touch has lasted. Zero marks no touch or the first frame of one,
		/// which is when OnUpdate captures start positions.
		/// </summary>
		float touchTimer = 0;
		
		/// <summary>
		/// When set, Select ignores buildings whose template differs; an "as" cast that fails
		/// leaves it null and lifts the restriction.
		/// </summary>
		Template buildingSelectionTemplate = null;
		
		InputManager.touch[] touchesThisFrame;

		/// <summary>
		/// UInt64.MaxValue means no finger is being tracked.
		/// </summary>
		ulong firstFingerId = UInt64.MaxValue;
		/// <summary>
		/// Peak force seen on the tracked finger; above 3 on a still release it opens the upgrade
		/// info prompt.
		/// </summary>
		float firstFingerForce = 0;
		
		Vector2 startTouchPos;
		/// <summary>
		/// On release no touches remain, so this position from the last touched frame is used as
		/// the release point.
		/// </summary>
		Vector2 lastTouchPos;
		
		/// <summary>
		/// Set at touch start and cleared once the finger moves more than 0.05 (squared 0.0025)
		/// before HoldTime, which blocks hold selection.
		/// </summary>
		bool canTrySelect = false;
		/// <summary>
		/// Cleared once the finger strays more than about 0.0316 (squared 0.001) from the start
		/// point; on release it triggers TAP_NO_DRAG.
		/// </summary>
		bool isImmobileTouch = false;

		Vector3 targetStartTouchPos;
		
		/// <summary>
		/// Drag result is targetStartPos plus the ground-plane distance the finger moved since
		/// targetStartTouchPos.
		/// </summary>
		Vector3 targetStartPos;

		int buildingLayer;

		public override void OnUpdate()
		{
			var firstFriendTouchRemoved = false;
			touchesThisFrame = InputManager.PressedTouches;


			// When the tracked finger has gone, it is forgotten and its force is zeroed only at
			// the end of the frame, after the release branch below has read it.
			if (firstFingerId != UInt64.MaxValue
				&& touchesThisFrame.Count(x => x.touchId == firstFingerId) == 0)
			{
				firstFingerId = UInt64.MaxValue;
				firstFriendTouchRemoved = true;
			}

			if (touchesThisFrame.Any(x => x.touchId == firstFingerId))
			{
				firstFingerForce = Math.Max(firstFingerForce,
				                            touchesThisFrame.Single(x => x.touchId == firstFingerId).force);
			}

			var selectedSwitch = false;

			
			// Released
			if (touchesThisFrame.Length <= 0)
			{
				// The release point is lastTouchPos, since no touch is down on this frame.
				var rayEnd = Scene.MainCamera.ScreenRatioToWorld(lastTouchPos);
				var res = Scene.LineIntersectCenterWeighted(rayEnd, Scene.Physics.NameToLayerMask("Building"));

				var upgrade = Target != null ? Target.TargetObject.GetComponent<UpgradeComponent>() : null;

                // Tap test: for example, with MaxTapTime 0.2 a 0.15-second touch qualifies when
                // nothing is selected, the selection is built or it is upgrading. Excluded is a
                // tap that lands on a selected building that is moving.
                if ((Target == null || Target.Building.IsBuilt || (upgrade != null && upgrade.Upgrading)) && touchTimer > 0 && touchTimer <= MaxTapTime && !(Target != null && Target.TargetBuildingPlacement.IsMoving && res.Collided && res.Collider.GameObject == Target.TargetObject))
				{
					if (Select(lastTouchPos) == null)
					{
						var lockedTrainingGroundCast = Scene.LineIntersectCenterWeighted(rayEnd, Scene.Physics.NameToLayerMask("Building"));
						// When Select picks nothing, a locked training ground under the tap shows
						// its error, and selectedSwitch makes TAP_NO_DRAG report a hit.
						if (lockedTrainingGroundCast.Collided)
						{
							var ltg = lockedTrainingGroundCast.Collider.GameObject.GetComponent<LockedTrainingGroundComponent>();
							if (ltg != null && ltg.Enabled)
							{
								ltg.ShowErrorMsg();
								selectedSwitch = true;
							}
						}
						
						// Tower upgrade chance chest!

	                    if (!Scene.GetGlobalComponent<PhaseComponent>().IsScouting && !Scene.GetGlobalComponent<PhaseComponent>().IsVisiting)
	                    {
						    // Treasure chests are collected only outside scouting and visiting.
						    var tcCast = Scene.LineIntersectCenterWeighted(rayEnd, Scene.Physics.NameToLayerMask("TreasureChest"));
						    if (tcCast.Collided)
						    {
	                            var tc = tcCast.Collider.GameObject.GetComponent<TreasureChestComponent>();
							    if (tc != null)
							    {
								    tc.Collect();
								    selectedSwitch = true;
							    }
						    }
	                    }
					}
				}
			    // Put it down!
				else if (Target != null && Target.TargetBuildingPlacement != null && Target.TargetBuildingPlacement.IsHolding)
				{
	                // Validity is read for the whole group before any release, so every target is
	                // released with the same flag.
	                var allValid = Targets.All(x => x.TargetBuildingPlacement.CurrentPositionValid);

	                // Attempt to release all
				    var targetsToRelease = 
	                    Targets
	                        .Select(x => new {Target = x, LastArea = x.Building.AreaAtPosition(x.Building.LastValidPosition)})
	                        .ToList();
	                while (targetsToRelease.Count > 0)
	                {
	                    // Each pass releases the remaining target whose current Area overlaps the
	                    // fewest other remaining targets' last valid areas. OrderBy is stable, so
	                    // ties keep list order. For example, if A's Area overlaps B's last area
	                    // but not the reverse, B goes first.
	                    var next = targetsToRelease.OrderBy(x => targetsToRelease.Count(t => (t != x && x.Target.Building.Area.Overlaps(t.LastArea)))).FirstOrDefault();
	                    targetsToRelease.Remove(next);
	                    next.Target.TargetBuildingPlacement.Release(allValid);
	                }

					
					// After the drop the camera stops following any building.
					cameraControls.TargetObject = null;
	            }

				if (isImmobileTouch) 
				{
					isImmobileTouch = false;
					
					if (hud != null) 
					{
						// The event reports true when something is selected or a locked ground or
						// chest responded.
						hud.DispatchEvent("TAP_NO_DRAG", new MultiReturn<bool>(Target != null ? true: selectedSwitch));
						var upgradeComponent = TargetObject != null ? TargetObject.GetComponent<UpgradeComponent>() : null;

						if (upgradeComponent != null)
						{
							if (firstFingerForce > 3.0f)
							{
								upgradeComponent.InfoPrompt();
							}

							// The force is reset here only when an upgrade component exists;
							// otherwise the end-of-frame reset handles it.
							firstFingerForce = 0;
						}
					}
				}

				// Resetting the timer makes the next touch run the first-frame setup.
				touchTimer = 0;
			}
			else
			{
				if (firstFingerId == UInt64.MaxValue)
				{
					// Only the first touch of a gesture is tracked; other fingers are ignored
					// until it lifts.
					firstFingerId = touchesThisFrame[0].touchId;
					firstFingerForce = touchesThisFrame[0].force;
					firstFriendTouchRemoved = false;
					InputManager.LockTouch(firstFingerId);
				}
				// The id is present here, either just taken from this frame's touches or confirmed
				// at the top, so First finds it.
				var firstFingerPos = touchesThisFrame.First(x => x.touchId == firstFingerId).pos;
				
				if (touchTimer == 0)
				{
					startTouchPos = firstFingerPos;
					// The finger's ground-plane point is the origin for drag offsets.
					targetStartTouchPos = Plane.XZ.IntersectWithLine(Scene.MainCamera.ScreenRatioToWorld(firstFingerPos));
					canTrySelect = true;
					isImmobileTouch = true;
				}
				
				// On the first frame of a touch on an unheld selection, hitting any selected
				// building marks the whole group as held. The camera follows that building when
				// any target is movable, and its position becomes the drag origin.
				if (touchTimer == 0 && Target != null && Target.TargetBuildingPlacement != null && !Target.TargetBuildingPlacement.IsHolding)
				{

					foreach (var target in Targets)
					{
						var res = target.TargetObject.CollideWithLine(Scene.MainCamera.ScreenRatioToWorld(firstFingerPos), buildingLayer);
						

						if (res.Collided && target.TargetObject == res.Collider.GameObject)
						{
							foreach (var tgtObj in Targets)
								tgtObj.TargetBuildingPlacement.IsHolding = true;

							if (Targets.Any(x => x.TargetBuildingPlacement.Movable))
								cameraControls.TargetObject = target.TargetObject;

							targetStartPos = target.TargetObject.WorldPosition;

							break;
						}
					}
				}

	            var skipSelection = false;

				// Dragging starts only from the second frame of a held touch and never while
				// scouting or visiting; skipSelection stops a hold selection mid-drag.
				if (!Scene.GetGlobalComponent<PhaseComponent>().IsScouting && !Scene.GetGlobalComponent<PhaseComponent>().IsVisiting
					&& Target != null && Target.TargetBuildingPlacement != null && Target.TargetBuildingPlacement.Movable
					&& Targets.Any(x => x.TargetBuildingPlacement.IsHolding)
					&& touchTimer > 0)
				{
	                UpdateTargetObjectPosition(firstFingerPos);
	                skipSelection = true;
				}

				// canSelect ends true only on the frame the timer crosses HoldTime. For example,
				// with HoldTime 0.5 and 0.1-second frames, the step from 0.45 to 0.55 passes both
				// tests and the next frame fails the first.
				var canSelect = touchTimer < HoldTime;
				
				if (canSelect && canTrySelect)
				{
					if ((startTouchPos - firstFingerPos).LengthSq > 0.0025f)
					{
						canTrySelect = false;
					}
				}

				touchTimer += Scene.DeltaTime.Seconds;
				canSelect &= touchTimer >= HoldTime;
				
				// canCancel is true only when nothing placeable is selected, so a hold that misses
				// every building cannot drop a placeable selection.
				if (!skipSelection && canTrySelect && canSelect && (Target == null || Target.Building.IsBuilt)) 
				{
					var tgt = Select(firstFingerPos, Target == null || Target.TargetBuildingPlacement == null);
					
					// A building picked by a hold is held at once, so the same touch can drag it
					// without lifting.
					if (tgt != null && Target != null && Target.TargetBuildingPlacement != null)
					{
						Target.TargetBuildingPlacement.IsHolding = true;
						
						if (Target.TargetBuildingPlacement.Movable)
						{
							cameraControls.TargetObject = this.TargetObject;
						}
					}
				}
				
				lastTouchPos = firstFingerPos;
				
				// This threshold, about 0.0316, is tighter than the 0.05 one above, so a 0.04 move
				// can still hold-select but no longer counts as a still tap.
				if((firstFingerPos - startTouchPos).LengthSq > 0.001f)
					isImmobileTouch = false;
			}
			
			if (firstFriendTouchRemoved)
			{
				firstFingerForce = 0;
			}
		}

        [Scriptable]
        public void ForceSelectionOnTemplate(string building)
        {
            buildingSelectionTemplate = BaseTemplate.FromFile(building) as Template;

            // A selection of another template is dropped so it cannot stay selected under the
            // restriction.
            if (buildingSelectionTemplate != null && Target != null && ! Target.TargetObject.Template.Equals(buildingSelectionTemplate))
            {
                Target = null;
            }
        }

		[Scriptable]
        public void ClearCurrentSelection()
        {
            // Clearing through Target unflags each placement and raises deselection events.
            Target = null;
        }

        [Scriptable]
        public void ClearForcedSelectionOnTemplate()
        {
            buildingSelectionTemplate = null;
        }
		
		// Region: From Snap
		public void UpdateTargetObjectPosition(Vector2 touchPos)
		{
			// The lead target is found by the camera's follow object, so
			// cameraControls.TargetObject must be one of Targets or First throws.
			if (TargetObject == null)
				return;
			
			var touchTargetPointLine = Scene.MainCamera.ScreenRatioToWorld(touchPos);
			var touchWorldPos = Plane.XZ.IntersectWithLine(touchTargetPointLine);
			var touchDiff = touchWorldPos - targetStartTouchPos;
			
			var realTarget = Targets.First(x => x.TargetObject == this.cameraControls.TargetObject);
			// For example, a building that started at (10,0,10) with the finger moved (2,0,-1) on
			// the ground aims for (12,0,9) before snapping.
			var newBuildingPos = targetStartPos + touchDiff;
			
			if(ForceBuildPositionAtObject != null)
			{
				var collider = ForceBuildPositionAtObject.GetComponent<AxisBoxColliderComponent>();
				
				if(collider != null && collider.CollideWithLine(touchTargetPointLine).Collided 
				   || collider == null && touchWorldPos.Distance(ForceBuildPositionAtObject.WorldPosition) < 15.0f)
					newBuildingPos = ForceBuildPositionAtObject.WorldPosition;
			}
			
			// Only the lead building is snapped; its snapped delta moves every target, so the
			// group keeps its relative layout.
			var buildingDiffWorld = realTarget.TargetBuildingPlacement.GetSnappedPosition(newBuildingPos) - realTarget.TargetObject.WorldPosition;
			
			// Moves under about 0.0316 units are skipped, leaving validity untouched.
			if(buildingDiffWorld.LengthSq > 0.001)
			{
                // A wall tower group with no gate skips the build-area bookkeeping below.
                var canTakeInitialRect = realTarget.Building.BuildingType == BuildingComponent.Category.WallTower
                                         && Targets.All(x => x.TargetObject.GetComponent<GateComponent>() == null);

                // The group's old areas are unset before moving so the group is not blocked by its
                // own previous footprint.
                if (!canTakeInitialRect)
				    Targets.ForEach(x => buildArea.UnsetValidity(x.Building.Area));
                
			    foreach (var target in Targets)
			        target.TargetBuildingPlacement.UpdatePosition(target.TargetObject.WorldPosition + buildingDiffWorld, false);

                if (!canTakeInitialRect)
                {
                    buildArea.SetValidity(Targets.Select(x => x.Building.Area).ToList());

                    // Validity is all-or-nothing: one bad position marks every target invalid.
                    var allValid = Targets.All(x => x.TargetBuildingPlacement.IsPositionValid(x.TargetObject.WorldPosition));
                    Targets.ForEach(x => x.TargetBuildingPlacement.CurrentPositionValid = allValid);
                }
			}
		}
		
		GameObject Select(Vector2 tapPos, bool canCancel = true)
		{
			// While unlock popups show, taps select nothing.
			if (unlockNotif != null && unlockNotif.ShowingPopups) return null;
			
			var rayEnd = Scene.MainCamera.ScreenRatioToWorld(tapPos);
			// Goblins take precedence over buildings; a goblin hit shows its panel and returns
			// null.
			var res = Scene.LineIntersectCenterWeighted(rayEnd, Scene.Physics.NameToLayerMask("Goblins"));
			
			if (res.Collided) 
			{
				var g = res.Collider.GameObject.GetComponent<Goblin>();
				
				if (g != null)
				{
					if (g != this.SelectedGoblin && this.SelectedGoblin != null)
					{
						this.SelectedGoblin.HideOptionPanel();
					}

					g.StartShowOptionPannel();
				}
			}
			else
			{
				if (SelectedGoblin != null) 
				{
					SelectedGoblin.HideOptionPanel();
					SelectedGoblin = null;
				}
				
				res = Scene.LineIntersectCenterWeighted(rayEnd, Scene.Physics.NameToLayerMask("Building"));
				
				if (res.Collided) 
				{
					if (hud != null) 
						hud.DispatchEvent("OBJECT_SELECTED", null);
					
					var go = res.Collider.GameObject;
					
					// A hit on a gate's child is resolved to the gate object itself.
					if (go.Parent != null && go.Parent.GetComponent<GateComponent>() != null)
					{
						go = go.Parent;
                    }					
					
					if (go != null)
					{
						var b = go.GetComponent<BuildingComponent>();
						var prod = go.GetComponent<ProductionComponent>(); 
						var buu = go.GetComponent<BuildingUpgradeComponent>();
						var mu = go.GetComponent<MultiUpgradeManagerComponent>();
						var cc = go.GetComponent<CardCrafterComponent>(); 
						var gb = go.GetComponent<GuildBoatComponent>();
						var fr = go.GetComponent<FreeRuneStatueComponent>();
						var apd = go.GetComponent<AttackPetDenComponent>();
						var vg = go.GetComponent<VanguardBalloonComponent>();
						var isScouting = Scene.GetGlobalComponent<PhaseComponent>().IsScouting || Scene.GetGlobalComponent<PhaseComponent>().IsVisiting;

                        // Checks run in order and only the first match acts. Collect and confirm
                        // actions are skipped while scouting or visiting, but the free rune and
                        // locked messages are not. Only the BuildingComponent branch returns the
                        // object; the others end in null.
                        if (buildingSelectionTemplate != null && b != null && ! b.Template.Equals(buildingSelectionTemplate))
                        {
                            return null;
                        }
                        else if (buu != null && buu.ShowUpgradeCompletedBubble && !isScouting)
						{
							buu.ConfirmUpgrade();
						}
						else if (mu != null && mu.ShowUpgradeCompletedBubble && !isScouting)
						{
							mu.ConfirmUpgrade();
						}
						else if (cc != null && cc.CanCollect && !isScouting)
						{
							cc.ConfirmCrafting();

                            var gtm = Scene.GetPlayer(false).GetComponent<GameTrackingManagerComponent>();
                            if (gtm != null) 
                            {
                                gtm.OnTapToOpen(new Dictionary<string, object>());
                            }
						}
						else if (prod != null && prod.CanCollect && !isScouting)
						{
							prod.Collect();
						}
						else if (gb != null && gb.UpgradeRewardToBeCollected && !isScouting)
						{
							gb.CollectUpgradeRewards();
						}
						else if (fr != null && fr.CanCollectFreeRune)
						{
							fr.GetFreeRune();
						}
						else if (apd != null && !apd.Available)
						{
							apd.ShowLockedMessage();
						}
						else if (vg != null && !vg.Available)
						{
							vg.ShowLockedMessage();
						}
						else if (b != null)
						{
							// sameTarget is taken before the selection is cleared, so tapping the
							// selected building again deselects it.
							var sameTarget = go == this.TargetObject;

							if (Target != null)
							{
								if(TargetObject != null && TargetObject.GetComponent<SalvageableResourceComponent>() != null)
								{
									TargetObject.GetComponent<SalvageableResourceComponent>().HideSalvageMenu();
								}
								
								if (Target != null && Target.Building != null && Target.Building.BuildingType == BuildingComponent.Category.WallTower)
								{
									constructor.HideRemoveBuildingPopup();
								}

								Target = null;
							}

							// Salvageable resources cannot be selected while scouting or visiting.
							// The resolved object is assigned here, the gate parent for a gate child.
							if (!sameTarget && !(isScouting && res.Collider.GameObject.GetComponent<SalvageableResourceComponent>() != null)) 
							{
								TargetObject = go;
								
								startTouchPos = tapPos;
								targetStartTouchPos = Plane.XZ.IntersectWithLine(Scene.MainCamera.ScreenRatioToWorld(tapPos));
								targetStartPos = TargetObject.WorldPosition;
								canTrySelect = true;
								
								// A movable gate brings every built wall tower into the selection
								// through SelectNeighborTowers.
								if (TargetObject.GetComponent<GateComponent>() != null && Target.TargetBuildingPlacement.Movable) {
									SelectNeighborTowers();
								}

								// Building's Preview
								else if (TargetObject.GetComponent<BuildingPreview>() != null) {
									// Preview buildings only show a prompt and are deselected
									// straight away.
									TargetObject.GetComponent<BuildingPreview>().PreviewPrompt();
									TargetObject = null;
								}
							}
							
							// The hit object is returned even when the tap toggled it off, so
							// OnUpdate skips its training-ground and chest checks.
							return go;
						}
					}
				}
				else if (Target != null && Target.Building != null && canCancel) 
				{
					// A miss on every layer drops a building selection unless canCancel is false.
					Deselect();
				}
			}
			
			return null;
		}

		public void SelectConnected()
		{
			var go = TargetObject;
			
			if (go != null) 
			{
				var selected = new List<BuildingComponent>();
				var b = go.GetComponent<BuildingComponent>();
				
				if (b != null) 
				{
					var size = new Vector2(b.Area.Width, b.Area.Height);
					selected.Add(b);
					
					// Candidates are built buildings sharing the selected object's template,
					// excluding itself.
					var comps = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt && x.Template != null && x.Template == go.Template && x.GameObject != go).ToList();
					
					// The loop grows while iterating: each added building widens the search. For
					// example, an area X=10, Y=10, W=2, H=2 becomes the rect (8.95, 8.95, 4.1,
					// 4.1).
					for(int i = 0; i < selected.Count; ++i)
					{
						var area = selected[i].Area;
						area = new Rect(area.X - area.Width / 2.0f - 0.05f, area.Y - area.Height / 2.0f - 0.05f, area.Width * 2.0f + 0.1f, area.Height * 2.0f + 0.1f);
						
						// Iterating backward lets RemoveAt run without skipping the next
						// candidate, and each building is added at most once.
						for(int j = comps.Count - 1; j >= 0; --j) 
						{
							var foundGo = comps[j].GameObject.WorldPosition;
							
							if (area.Contains(new Vector2(foundGo.X, foundGo.Z)))
							{
								selected.Add(comps[j]);
								comps.RemoveAt(j);
							}
						}
					}
				}
				
				// A target without a BuildingComponent yields an empty list, which clears the
				// selection.
				SelectList(selected.Select(x => x.GameObject).ToList());
			}
		}

		public void Deselect()
		{
			if(TargetObject != null)
			{
				if(TargetObject.GetComponent<SalvageableResourceComponent>() != null)
				{
					TargetObject.GetComponent<SalvageableResourceComponent>().HideSalvageMenu();
				}
				else if (TargetObject.GetComponent<VanguardBalloonComponent>() != null)
				{
					TargetObject.GetComponent<VanguardBalloonComponent>().HideOptionsPanel();
				}
			}
			if (Target != null && Target.Building != null)
			{
				// Any building selection hides the constructor's remove popup, not only wall
				// towers.
				constructor.HideRemoveBuildingPopup();
			}
			
			Target = null;
			
			if (SelectedGoblin != null) 
			{
				SelectedGoblin.HideOptionPanel();
				SelectedGoblin = null;
			}
		}

		void SelectNeighborTowers()
		{
			var go = TargetObject;
			
			if (go != null) 
			{
				var goToSelect = new List<GameObject>(3);
				goToSelect.Add(go);
				
				// No distance check is made: every active built wall tower in the scene is
				// selected along with the gate.
				goToSelect.AddRange(Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt && x.BuildingType == Game.BuildingComponent.Category.WallTower).Select(x=>x.GameObject));
				
				SelectList(goToSelect);
			}
		}
		void SelectList(List<GameObject> goToSelect)
		{
			// The list replaces the whole selection.
			Target = null;

			foreach (var go in goToSelect)
			{
				var tgt = new TargetedObject();
				
				tgt.TargetBuildingPlacement = go.GetComponent<BuildingPlacementComponent>();
				tgt.Building = go.GetComponent<BuildingComponent>();
				tgt.BuildPhase = this;
				tgt.TargetObject = go;

				AddTarget(tgt);
			}
		}

		public void AddTarget(TargetedObject target)
		{
			// Only targets with a placement component are flagged and announced; the entry is
			// added either way, with no duplicate check.
			if (target.TargetBuildingPlacement != null)
			{
				target.TargetBuildingPlacement.Selected = true;

				if (OnBuildingSelected != null)
					OnBuildingSelected(this,
					                   new HUDComponent.BuildingEventArgs {
						Building = target.TargetObject,
						BuildingName = target.TargetObject.Name
					});
			}

			Targets.Add(target);
		}

		public void RemoveTarget(TargetedObject target)
		{
			// An entry not in the list is ignored, so removing twice is harmless.
			if (Targets.Count <= 0 || !Targets.Contains(target))
			{
				return;
			}

			if (target.TargetBuildingPlacement != null)
			{
				target.TargetBuildingPlacement.Selected = false;
				target.TargetBuildingPlacement.IsMoving = false;
				target.TargetBuildingPlacement.IsHolding = false;
				if (OnBuildingDeselected != null)
					OnBuildingDeselected(this,
					                   new HUDComponent.BuildingEventArgs {
						Building = target.TargetObject,
						BuildingName = target.TargetObject.Name
					});
			}
			
			// target.Building is dereferenced here, so every entry must have a BuildingComponent.
			var upgrade = target.Building.GetComponent<UpgradeComponent>();
			// An unbuilt building that is not upgrading has its construction cancelled when it is
			// deselected.
			if(!target.Building.IsBuilt && (upgrade == null || upgrade != null && !upgrade.Upgrading))
			{
				constructor.Cancel(false);
			}

			if (cameraControls != null && cameraControls.TargetObject == target.TargetObject)
			{
				// The camera moves to another selected building when one remains, so
				// UpdateTargetObjectPosition can still find a lead target.
				if (Targets.Count > 1)
				{
				    cameraControls.TargetObject = Targets.First(x => x.TargetObject != target.TargetObject).TargetObject;
				}
				else
				{
					cameraControls.TargetObject = null;
				}
			}
			
			Targets.Remove(target);
		}
		
		public void ForceSelectedTarget(GameObject gameObject)
		{
			gameObject.GetComponent<BuildingPlacementComponent>().IsHolding = true;
			cameraControls.TargetObject = gameObject;
			targetStartPos = gameObject.WorldPosition;
			// The drag origin is the building's own position, so the building jumps under the
			// finger. For example, at (5,0,5) with the finger at (7,0,5) it moves to (7,0,5).
			targetStartTouchPos = targetStartPos;
			
			// A nonzero timer skips OnUpdate's first-frame setup, which would overwrite these
			// origins, and lets the drag branch run at once.
			touchTimer = 0.01f;
		}
		// Endregion: From Snap

		CameraControlsComponent cameraControls;
		
		
		PlacementGridComponent placementGrid;
		BuildAreaStatusComponent buildArea;
		HUDComponent hud;
		/// <summary>
		/// Taken from this object rather than gameplay; used to hide the remove popup and cancel
		/// unfinished construction.
		/// </summary>
		[Browsable(false)]
		ConstructorComponent constructor;
		
		UnlockNotificationComponent unlockNotif;
	}
}
