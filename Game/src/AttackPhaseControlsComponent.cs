/*
 * Turns touch input during the attack phase into game controls and queues the orders they produce
 * until a battle phase begins. Each update, when no control is active and input isn't blocked, the
 * first pressed touch is locked and tested against deploy nodes, then characters, then buildings,
 * and the first match creates a control. That control gets the touch position every update until
 * it reports done or the touch lifts. HUD native functions can also start hero or deploy-all
 * controls directly. Battle phase changes toggle input blocking and order queuing, and entering a
 * battle phase sends the queued orders on the next constant update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;

using Template = Ixtarex.Engine.Template;
using Game.Controls;

namespace Game
{
	[Ixtarex.Engine.Component("Game Specific/HUD/Attack Phase Controls", false)]
	[Scriptable]
	public class AttackPhaseControlsComponent : Ixtarex.Engine.Component
	{
		[Scriptable]
		public event EventHandler WaitingOrderAdded;

		private SelectionOptionsComponent selectionOptions;
		/// <summary>
		/// When true, OnUpdate stops any active control and ignores touches; only
		/// OnBattlePhaseChange sets it.
		/// </summary>
		private bool blockInput;

		/// <summary>
		/// Layer masks resolved by name in OnStart and passed to the scene line tests in OnUpdate.
		/// </summary>
		private int deployNodeLayer;
		private int buildingLayer;
		private int characterLayer;
		private int waypointLayer;

		/// <summary>
		/// Id of the touch driving currentControl; OnUpdate follows only this touch and treats its
		/// absence from the pressed touches as the touch ending.
		/// </summary>
		private ulong trackedTouchId = 0;
		/// <summary>
		/// At most one control is active; every path that replaces an existing control stops it
		/// first.
		/// </summary>
		private GameControl currentControl;

		public Time HoldTime { get; set; } // Time to consider a touch a hold touch
		public float HoldMaxScreenDistance { get; set; } // How much should the touch move to cancel the deploy from an node

		/// <summary>
		/// Set true in the Deploy and DuelDeploy phases and false in Battle and DuelBattle; other
		/// phases leave it unchanged.
		/// </summary>
		public bool CanAddWaitingOrder;
		/// <summary>
		/// Pairs of feedback object and the target it marks, which may be null; only auto-destroy
		/// feedbacks are kept here.
		/// </summary>
		private readonly List<Tuple<GameObject, GameObject>> feedbacks = new List<Tuple<GameObject, GameObject>>(64);
		/// <summary>
		/// Because AddWaitingOrder first cancels older orders sharing a sender, a sender belongs to
		/// at most one queued order.
		/// </summary>
		private readonly List<WaitingOrder> waitingOrders = new List<WaitingOrder>();

		/// <summary>
		/// Set when a battle phase starts; OnConstantUpdate clears it and sends the queued orders
		/// once.
		/// </summary>
		public bool sendWaitingOrdersOnNextUpdate;

		[LocalizationString]
		public string InvalidTargetMsgId { get; set; }

		[LocalizationString]
		public string HeroCannotBeCommandedMsgId { get; set; }

		[PrePoolAttack(7, 7)]
		public Template TapAndDragArrowTemplate { get; set; }
		[PrePoolAttack(7, 7)]
		public Template SoldierSpawnerControlTapAndDragArrowTemplate { get; set; }
		[PrePoolAttack(7, 7)]
		public Template TargetValidFeedbackTemplate { get; set; }
		[PrePoolAttack(7, 7)]
		public Template TargetInvalidFeedbackTemplate { get; set; }
		[PrePoolAttack(7, 7)]
		public Template SoldierSpawnerControlTargetValidFeedbackTemplate { get; set; }
		public float TargetFeedbackLocationSize { get; set; }

		/// <summary>
		/// Targets set by the scriptable Force methods; ClearForcedCommandTargets empties it
		/// together with both force flags.
		/// </summary>
		public readonly List<GameObject> TargetFilter = new List<GameObject>();

		public bool ForceWaitingOrder;
		public bool ForceCommandAll;

		[Sound]
		public string SoundArrowStart { get; set; }
		[Sound]
		public string SoundArrowHover { get; set; }
		[Sound]
		public string SoundArrowEnd { get; set; }
		[Sound]
		public string SoundCommandAll { get; set; }
		[Sound]
		public string SoundCommandWait { get; set; }

		/// <summary>
		/// Last phase passed to OnBattlePhaseChange, assigned after its switch; IsInDuelDeploy
		/// reads it.
		/// </summary>
		AttackPhaseComponent.BattlePhase CurrentAttackPhase;

		public bool IsInDuelDeploy()
		{
			return CurrentAttackPhase == AttackPhaseComponent.BattlePhase.DuelDeploy;
		}

		public AttackPhaseControlsComponent()
		{
			HoldTime = Time.FromSeconds(1);
			HoldMaxScreenDistance = 0.01f;

			TargetFeedbackLocationSize = 2;

			TargetFilter = new List<GameObject>();
		}

		protected override void OnCreate()
		{
			base.OnCreate();

			PoolHelper.PrePool(this);
		}

		public override void OnStart()
		{
			base.OnStart();

			// The component runs only in the attack phase; when disabled here nothing below is set
			// up, and OnStop skips teardown.
			Enabled = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack;

			if (!Enabled)
				return;

			deployNodeLayer = Scene.Physics.NameToLayerMask("DeployNode");
			buildingLayer = Scene.Physics.NameToLayerMask("Building");
			characterLayer = Scene.Physics.NameToLayerMask("Character");
			waypointLayer = Scene.Physics.NameToLayerMask("Waypoint");

			var gameplay = Scene.GetGameplay();
			selectionOptions = gameplay.GetComponent<SelectionOptionsComponent>();

			var hudComponent = gameplay.GetComponent<HUDComponent>();
			// Registers handlers the HUD calls by name, so HUD actions can start a hero control, a
			// deploy-all control or the attack.
			hudComponent.OverrideNativeFunction("NativeCommandHero", new Func<int, object, bool>(NativeCommandHero));
			hudComponent.OverrideNativeFunction("NativeCommandAllNonDeployed", new Func<int, object, bool>(NativeCommandAllNonDeployed));
			hudComponent.OverrideNativeFunction("NativeStartAttack", new Action(NativeStartAttack));

			attackPhase = this.GetComponent<AttackPhaseComponent>();
			attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;

			if (Scene.LevelReplay != null)
			{
				Scene.LevelReplay.OnReplayStarted += Replay_OnReplayStarted;
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			if (!Enabled)
				return;

			// Unhooked only when enabled, matching OnStart, which subscribes only when enabled.
			attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;

			if (Scene.LevelReplay != null)
			{
				Scene.LevelReplay.OnReplayStarted -= Replay_OnReplayStarted;
			}

			var hudComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
			hudComponent.RemoveNativeFunctionOverride("NativeExecuteAllOrders");
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			// While blocked, a control left running is stopped and touches are ignored.
			if (blockInput)
			{
				if (currentControl != null)
				{
					// End current action if any
					currentControl.Stop();
					currentControl = null;
				}
			}
			else
			{
				// Update Controls
				var touches = InputManager.PressedTouches;
				if (currentControl == null)
				{
					if (touches.Any())
					{
						// Only the first pressed touch starts a control; it is locked through
						// InputManager and its id is kept for later updates.
						trackedTouchId = touches[0].touchId;
						InputManager.LockTouch(trackedTouchId);

						var touchLine = Scene.MainCamera.ScreenRatioToWorld(touches[0].pos);
						var deployHit = Scene.LineIntersectCenterWeighted(touchLine, deployNodeLayer);
						// Stays true until a control is created, so the test order is deploy node,
						// then character, then building.
						bool tryBuildingControl = true;

						if (deployHit.Collided)
						{
							var deployNode = deployHit.Collider.GameObject.GetComponent<DeployNodeComponent>();
							// && binds tighter than ||, so this reads as (can deploy and not
							// shielded) or can respawn.
							if (deployNode.CanDeploy && !deployNode.IsNodeShielded || deployNode.CanRespawn)
							{
								// The third argument is true only in a PVP duel during DuelDeploy.
								currentControl = new DeployNodeControl(deployNode, this, attackPhase.IsPVPDuel && attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy);

								currentControl.Start();
								currentControl.UpdateTouch(touches[0].pos);

								tryBuildingControl = false;
							}
						}

						if (tryBuildingControl)
						{
							var heroHit = Scene.LineIntersectCenterWeighted(touchLine, characterLayer);

							if (heroHit.Collided)
							{
								var hero = heroHit.Collider.GameObject.GetComponent<HeroComponent>();
								// A character without a HeroComponent falls through to the
								// building test.
								if (hero != null)
								{
									currentControl = new HeroControl(hero, this);

									currentControl.Start();
									currentControl.UpdateTouch(touches[0].pos);

									tryBuildingControl = false;
								}
							}
						}

						// Only the attacking client can use these feature
						if (tryBuildingControl && Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Attacking)
						{
							var buildingHit = Scene.LineIntersectCenterWeighted(touchLine, buildingLayer);
						
							if (buildingHit.Collided)
							{
								// Building controls exist only in duel phases: a building whose
								// health is not alive gets a revive control, otherwise a
								// controllable spawner gets a spawner control.
								if (attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy || attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelBattle)
								{
									var healthComponent = buildingHit.Collider.GameObject.GetComponent<HealthComponent>();
									if (healthComponent != null && !healthComponent.Alive)
									{
										currentControl = new ReviveControl(healthComponent.GetComponent<BuildingComponent>(), this);
										
										currentControl.Start();
										currentControl.UpdateTouch(touches[0].pos);
										
										tryBuildingControl = false;
									}
									else
									{
										var spawnerComponent = buildingHit.Collider.GameObject.GetComponent<SoldierSpawnerComponent>();
										if(spawnerComponent != null && spawnerComponent.CanBeControlled)
										{
											currentControl = new SoldierSpawnerControl(spawnerComponent, this);

											currentControl.Start();
											currentControl.UpdateTouch(touches[0].pos);

											tryBuildingControl = false;
										}
									}
								}
							}
						}
					}
				}
				else
				{
					// A control that finishes on its own is stopped without OnTouchEnd; one whose
					// tracked touch lifts gets OnTouchEnd and then Stop.
					if (currentControl.IsDone)
					{
						currentControl.Stop();
						currentControl = null;
					}
					else if (touches.Any(x => x.touchId == trackedTouchId))
					{
						var pos = touches.First(x => x.touchId == trackedTouchId).pos;
						currentControl.UpdateTouch(pos);
					}
					else
					{
						currentControl.OnTouchEnd();
						currentControl.Stop();
						currentControl = null;
					}
				}
			}
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if (sendWaitingOrdersOnNextUpdate)
			{
				sendWaitingOrdersOnNextUpdate = false;
				SendOrders();
			}
		}

		private void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase battlePhase)
		{
			// Deploy phases open input and allow queuing; battle phases keep input open, stop
			// queuing and schedule sending; DuelWaitingBattle blocks input and clears feedback but
			// keeps the queued orders; any other phase also cancels every waiting order.
			switch (battlePhase)
			{
				case AttackPhaseComponent.BattlePhase.Deploy:
				{
					blockInput = false;
					CanAddWaitingOrder = true;
				}
				break;

				case AttackPhaseComponent.BattlePhase.DuelDeploy:
				{
					blockInput = false;
					CanAddWaitingOrder = true;
				}
				break;

				case AttackPhaseComponent.BattlePhase.Battle:
				case AttackPhaseComponent.BattlePhase.DuelBattle:
				{
					blockInput = false;
					// The orders are sent from OnConstantUpdate, not from inside this handler.
					sendWaitingOrdersOnNextUpdate = true;
					CanAddWaitingOrder = false;
				}
				break;

				case AttackPhaseComponent.BattlePhase.DuelWaitingBattle:
				{
					if (currentControl != null && !currentControl.IsDone)
					{
						currentControl.Stop();
						currentControl = null;
					}

					blockInput = true;
					ClearFeedbacks();
				}
				break;

				default:
				{
					// End current action if any
					if (currentControl != null && !currentControl.IsDone)
					{
						currentControl.Stop();
						currentControl = null;
					}

					blockInput = true;
					ClearFeedbacks();
					CancelAllWaitingOrders();
				}
				break;
			}

			CurrentAttackPhase = battlePhase;
		}

		/// <summary>
		/// A new order replaces any queued order with an overlapping sender: with order A from s1
		/// and s2 queued, adding B from s2 and s3 cancels A and leaves only B. Subscribers and the
		/// HUD are notified on every add.
		/// </summary>
		public void AddWaitingOrder(WaitingOrder order)
		{
			CancelWaitingOrder(order.OrderSenders);
			waitingOrders.Add(order);

			if (WaitingOrderAdded != null)
				WaitingOrderAdded(this, EventArgs.Empty);

			activateBattleStartButton();
		}

		public void CancelWaitingOrder(List<GameObject> senders)
		{
			bool removed = false;
			// Every older order sharing a sender is removed in one call.
			for (int i = 0; i < waitingOrders.Count; i++)
			{
				var orderSenders = waitingOrders[i].OrderSenders;
				if (orderSenders.Any(x => senders.Contains(x)))
				{
					waitingOrders[i].CancelOrder();
					// remove order from the list
					waitingOrders.RemoveAt(i);
					removed = true;
					// Step back after RemoveAt so the element shifted into slot i is checked too.
					i--;
				}
			}

			// The HUD event fires only when this call emptied the list, not when it was already
			// empty.
			if (waitingOrders.Count == 0 && removed)
				deactivateBattleStartButton();
		}

		public void CancelAllWaitingOrders()
		{
			// Captured before clearing so the HUD event fires only if orders were actually
			// cancelled.
			bool removed = waitingOrders.Count > 0;

			foreach (var order in waitingOrders)
				order.CancelOrder();

			// remove all orders
			waitingOrders.Clear();

			if (removed)
				deactivateBattleStartButton();
		}

		private void activateBattleStartButton()
		{
			var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			hud.DispatchEvent("ON_BATTLE_STARTED", null);
		}

		private void deactivateBattleStartButton()
		{
			var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			hud.DispatchEvent("BATTLE_START", null);				
		}
		
		private void NativeStartAttack()
		{
			// PVP duels go through the bet flow instead of sending orders; the argument is true
			// when this client is not the attacking one.
			if (attackPhase.IsPVPDuel)
			{
				//start bet flow
				attackPhase.StartBetFlow(!Scene.Synchronization.IsAttackingClient);
			}
			else
			{
				SendOrders();
			}
		}

		/// <summary>
		/// Sends each order in queue order, then empties the list without dispatching any HUD
		/// event.
		/// </summary>
		private void SendOrders()
		{
			waitingOrders.ForEach(x => x.SendOrder());
			waitingOrders.Clear();
		}

		/// <summary>
		/// Needs more than one deployable, unshielded node; with one or none it returns false and
		/// leaves the current control alone. Otherwise it plays the command-all sound if set,
		/// wiggles each node's indicators, replaces the current control with a deploy-all control
		/// and feeds it the start position.
		/// </summary>
		public bool CommandAllDeployNodes(Vector2 startTouchPos)
		{
			var DeploymentNodes = Scene.EnumerateActiveComponents<DeployNodeComponent>()
				.Where(x => x.CanDeploy && !x.IsNodeShielded)
				.ToList();

			if (DeploymentNodes.Count > 1)
			{
				if(!string.IsNullOrEmpty(SoundCommandAll))
					VoxManager.PlaySound(SoundCommandAll);

				DeploymentNodes.ForEach(
					x => x.GameObject.AllComponents.OfType<DeployNodeIndicatorComponent>().ForEach(indicator => indicator.Wiggle()));

				// in the case that the player had another control set up, we need to kill that one
				if (currentControl != null)
					currentControl.Stop();

				currentControl = new DeployAllControl(DeploymentNodes, this, attackPhase.IsPVPDuel && attackPhase.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy);
				currentControl.Start();
				currentControl.UpdateTouch(startTouchPos);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Picks the first active non-defensive soldier with a HeroComponent; pos must be a
		/// dictionary with x and y entries. Returns false, with no state changed, when input is
		/// blocked, the phase isn't Attack or no such soldier exists.
		/// </summary>
		private bool NativeCommandHero(int touchId, object pos)
		{
			if (!blockInput && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
			{
				var soldier = Scene.EnumerateActiveComponents<SoldierComponent>().FirstOrDefault(x => !x.IsDefensive && x.GetComponent<HeroComponent>() != null);
				if (soldier != null)
				{
					trackedTouchId = (ulong)touchId;
					var dictPos = pos as Dictionary<string, object>;
					Vector2 touchPos = new Vector2((float)dictPos["x"], (float)dictPos["y"]);

					// in the case that the player had another control set up, we need to kill that one
					if (currentControl != null)
						currentControl.Stop();

					currentControl = new HeroControl(soldier.GetComponent<HeroComponent>(), this);
					currentControl.Start();
					currentControl.UpdateTouch(touchPos);

					return true;
				}
			}

			return false;
		}

		private bool NativeCommandAllNonDeployed(int touchId, object pos)
		{
			if (!blockInput && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
			{
				var dictPos = pos as Dictionary<string, object>;
				Vector2 touchPos = new Vector2((float)dictPos["x"], (float)dictPos["y"]);

				// The touch id is taken only when a deploy-all control was actually created.
				if (CommandAllDeployNodes(touchPos))
				{
					trackedTouchId = (ulong)touchId;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns null for a null template. With a target, disposed entries are pruned and, when
		/// unique, feedback already marking that target is destroyed first. The new object keeps
		/// the location's X and Z with Y forced to 0. A resizeable one takes the shorter side of a
		/// building's size, so a 3 by 5 building gives 3, otherwise TargetFeedbackLocationSize.
		/// Non-auto-destroy feedback loops and is not tracked, so ClearFeedbacks never removes it.
		/// </summary>
		public GameObject AddFeedback(GameObject target, Vector3 targetLocation, Template feedbackTemplate, bool autoDestroy = true, bool unique = true)
		{
			if (feedbackTemplate == null)
				return null;

			// Clear invalid feedbacks
			if (target != null)
			{
				// Walks backwards so RemoveAt doesn't skip the next entry.
				for (var i = feedbacks.Count - 1; i >= 0; i--)
				{
					if (feedbacks[i].Item1.IsDisposed())
						feedbacks.RemoveAt(i);
					else if (unique && feedbacks[i].Item2 == target) // Update existing feedback
					{
						feedbacks[i].Item1.Destroy();
						feedbacks.RemoveAt(i);
					}
				}
			}

			// Add feedback
			var gameObject = Scene.Root.AddGameObject(feedbackTemplate, options: CreateOptions.None);
			gameObject.WorldPosition = new Vector3(targetLocation.X, 0, targetLocation.Z);
			var resizeable = gameObject.GetComponent<ResizeableComponent>();
			if (resizeable != null)
			{
				if (target != null)
				{
					var building = target.GetComponent<BuildingComponent>();
					if (building != null)
					{
						var size = GameMath.Min(building.Size.X, building.Size.Y);
						resizeable.SetSize(size);
					}
					else
						resizeable.SetSize(TargetFeedbackLocationSize);
				}
				else
					resizeable.SetSize(TargetFeedbackLocationSize);
			}
			var vfxLoopableComponent = gameObject.Components.FirstOrDefault(x => x is IVfxLoopable) as IVfxLoopable;
			if(vfxLoopableComponent!=null)
			{
				vfxLoopableComponent.LoopEnabled = !autoDestroy;
			}

			if (autoDestroy)
				feedbacks.Add(new Tuple<GameObject, GameObject>(gameObject, target));

			return gameObject;
		}

		/// <summary>
		/// Destroys the tracked feedbacks that still exist and forgets all entries, disposed or
		/// not.
		/// </summary>
		private void ClearFeedbacks()
		{
			foreach (var feedback in feedbacks)
			{
				if (!feedback.Item1.IsDisposed())
					feedback.Item1.Destroy();
			}

			feedbacks.Clear();
		}

		[Scriptable]
		public void ForceCommandTargetAdd(GameObject gameObject)
		{
			TargetFilter.Add(gameObject);
		}

		/// <summary>
		/// Each ForceTo method clears earlier targets and flags first, so one forced mode with a
		/// single target holds; ForceCommandTargetAdd appends without clearing.
		/// </summary>
		[Scriptable]
		public void ForceWaitingOrderTo(GameObject gameObject)
		{
			ClearForcedCommandTargets();

			ForceWaitingOrder = true;
			TargetFilter.Add(gameObject);
		}

		[Scriptable]
		public void ForceCommandAllTo(GameObject gameObject)
		{
			ClearForcedCommandTargets();

			ForceCommandAll = true;
			TargetFilter.Add(gameObject);
		}

		[Scriptable]
		public void ClearForcedCommandTargets()
		{
			TargetFilter.Clear();

			ForceWaitingOrder = false;
			ForceCommandAll = false;
		}

		private void Replay_OnReplayStarted(object sender)
		{
			// Starting a replay disables the component.
			Enabled = false;
		}

		/// <summary>
		/// Assigned in OnStart; the phase checks and command paths use it, so they rely on OnStart
		/// having run while enabled.
		/// </summary>
		private AttackPhaseComponent attackPhase;
	}
}
