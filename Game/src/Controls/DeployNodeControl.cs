/*
 * Handles a drag that starts on a single deploy node: it can respawn the node, send its troops to
 * attack a building or to a ground point, queue that command as a waiting order, or, by holding on
 * the node itself, hand over to commanding every node. Start reads the manager's flags once,
 * OnUpdate rebuilds the arrow each frame from the touch ray, and OnTouchEnd acts on the last state
 * and ends the control. Arrow validity drives both the hold ramp and the node indicator. When an
 * order is queued, the arrow and feedback pass to the manager.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game.Controls
{
	internal class DeployNodeControl : AttackControl
	{
		private DeployNodeComponent deployNode;
		/// <summary>
		/// Touching this collider either cancels the command or, when respawn is possible, keeps
		/// the respawn pending.
		/// </summary>
		private AxisBoxColliderComponent deployNodeCollider;
		/// <summary>
		/// May be null; each use checks it.
		/// </summary>
		private DeployNodeIndicatorComponent indicator;

		private GameObject commandFeedback;
		private bool isInFront;
		/// <summary>
		/// Set while the touch stays on a respawnable node; read by OnTouchEnd.
		/// </summary>
		private bool respawnOnTouchEnd;
		/// <summary>
		/// Fixed in Start: queuing is allowed when the manager has no target filter or forces
		/// waiting orders.
		/// </summary>
		private bool canWaitOrder;
		/// <summary>
		/// False when the manager forces waiting orders, which blocks the hold-on-node switch to
		/// commanding every node.
		/// </summary>
		private bool canCommandAll;
		
		/// <summary>
		/// If is true, we don't send the command directly, wait for the second step
		/// </summary>
		private bool forceWaitingOrder = false;

		public DeployNodeControl(DeployNodeComponent deployNode, AttackPhaseControlsComponent manager, bool forceWaitingOrder)
			: base(manager)
		{
			this.deployNode = deployNode;
			deployNodeCollider = deployNode.GetComponent<AxisBoxColliderComponent>();
			indicator = deployNode.GetIndicator();
			
			// This per-control flag is separate from controlsManager.ForceWaitingOrder, which
			// instead gates canWaitOrder, canCommandAll and immediate commands.
			this.forceWaitingOrder = forceWaitingOrder;
		}

		public override void Start()
		{
			base.Start();

			canWaitOrder = controlsManager.TargetFilter.Count == 0 || controlsManager.ForceWaitingOrder;
			canCommandAll = !controlsManager.ForceWaitingOrder;
			respawnOnTouchEnd = false; 

			commandArrow.SetPosition(deployNode.GameObject.WorldPosition, deployNode.GameObject.WorldPosition);

			if(indicator != null)
				indicator.IsSelected = true;
		}

		protected override void OnUpdate()
		{
			base.OnUpdate();
			
			// A defending client in a duel room skips the whole update, including the indicator
			// refresh, and IsDone stays unchanged.
			if(Scene.RoomClient.RoomCurrentType == RoomClientComponent.RoomType.PVPDuelRoom)
			{
				if(Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)
				{
					return;
				}
			}

			// Respawn takes priority over deploying: sliding off the node's collider ends the
			// control with no action.
			if (deployNode.CanRespawn)
			{
				if (!deployNodeCollider.CollideWithLine(TouchRay).Collided)
					IsDone = true;
				else
					respawnOnTouchEnd = true;
			}

			else if (deployNode.CanDeploy && !deployNode.IsNodeShielded)
			{
				var planeIntersect = Plane.XZ.IntersectWithLine(TouchRay);
				var arrowDir = (planeIntersect - deployNode.GameObject.WorldPosition)*new Vector3(1, 0, 1);
				// The same facing test as the group control, against this node's own backwards
				// direction; drags under 0.05 squared length give angle 0 and count as in front.
				float angle = arrowDir.LengthSq > 0.05f ? (GameMath.Acos(arrowDir.Dot(-deployNode.GameObject.Front)/arrowDir.Length)).Degrees : 0;

				// Hysteresis between 85 and 90 degrees: at 88 degrees the flag keeps its old
				// value.
				isInFront = (isInFront && angle < 90 || (!isInFront && angle < 85));
				// The node's own collider wins over any other node under the touch.
				var touchedDeployNode = deployNodeCollider.CollideWithLine(TouchRay).Collided
					? deployNode
					: GetTouchedDeployNode();

				Scene.MainCamera.GetComponent<CameraControlsComponent>().TargetObject =
					commandArrow.GameObject;

				// Drops this node's queued order each frame, so a new drag replaces it.
				controlsManager.CancelWaitingOrder(new List<GameObject> { deployNode.GameObject });

				// Deploying
				if (touchedDeployNode != null)
				{
					DeployTarget = null;

					// Cancel command
					if (touchedDeployNode.GameObject == deployNode.GameObject)
					{
						commandArrow.Valid = false;
						commandArrow.Visible = false;

						// Holding on the node itself hands over to commanding every node from the
						// last touch, unless the manager forces waiting orders.
						if(IsHolding && canCommandAll)
							controlsManager.CommandAllDeployNodes(LastTouch);
					}

					// Change respawn
					else
					{
						// Dragging onto another node shows a red arrow; on release that leads at
						// most to invalid feedback.
						commandArrow.SetPosition(deployNode.GameObject.WorldPosition, planeIntersect);
						commandArrow.Valid = false;
						commandArrow.Visible = true;
					}

					if(commandFeedback != null)
						RemoveCommandFeedback();
				}

				// Wait order or move or attack
				else
				{
					var target = GetTouchedBuilding();
					DeployTarget = target != null ? target.GameObject : null;

					if (target != null)
					{
						// Attack target
						commandArrow.SetPosition(deployNode.GameObject.WorldPosition, target.GameObject.WorldPosition);
						// ForceCommandAll makes every single-node command invalid.
						commandArrow.Valid = IsValid(target.GameObject) && !controlsManager.ForceCommandAll;
					}
					else
					{
						// Move to position
						commandArrow.SetPosition(deployNode.GameObject.WorldPosition, planeIntersect);
						commandArrow.Valid = (deployNode.CanOrderBehind || isInFront) && IsValid(planeIntersect) &&
							!controlsManager.ForceCommandAll;
					}

					// Wait for holding
					var holdingProgress = commandArrow.Valid && canWaitOrder && controlsManager.CanAddWaitingOrder
						? (2*ToIsHoldingProgress - 1).Clamp01()
						: 0;
					
					// The ramp above stays 0 until ToIsHoldingProgress passes 0.5 (0.75 gives
					// 0.5), and stays 0 when queuing isn't allowed. forceWaitingOrder only fills
					// the drawn arrow; feedback below still needs a real hold.
					if(forceWaitingOrder)
						commandArrow.HoldProgress = 1;
					else
						commandArrow.HoldProgress = holdingProgress;

					commandArrow.Visible = true;

					if(holdingProgress >= 1 && commandFeedback == null)
					{
						commandFeedback = controlsManager.AddFeedback(DeployTarget, commandArrow.Tip, controlsManager.TargetValidFeedbackTemplate, false, true);
						if(!string.IsNullOrEmpty(controlsManager.SoundCommandWait))
							VoxManager.PlaySound(controlsManager.SoundCommandWait);
					}

					else if(commandFeedback != null && holdingProgress < 1)
						RemoveCommandFeedback();
				}
			}
			else IsDone = true;

			// Update indicator
			if(indicator != null && commandArrow != null) indicator.IsValid = !commandArrow.Visible || commandArrow.Valid;
		}

		public override void Stop()
		{
			base.Stop();

			Scene.MainCamera.GetComponent<CameraControlsComponent>().TargetObject = null;
			RemoveCommandFeedback();

			if(indicator != null) indicator.IsSelected = false;
		}

		public override void OnTouchEnd()
		{
			var touchedNode = GetTouchedDeployNode();
			// Respawns only if the release is on this node and the touch stayed on it during
			// updates.
			if (touchedNode == deployNode && respawnOnTouchEnd)
			{
				deployNode.RespawnNode();
			}
			else if (!controlsManager.ForceCommandAll)
			{
				// Skipped when ForceCommandAll is set, so such a release only ends the control.
				if (DeployTarget != null && commandArrow.Valid)
				{
					if ((IsHolding && canWaitOrder && controlsManager.CanAddWaitingOrder) || forceWaitingOrder)
					{
						if(commandFeedback == null)
						{
							commandFeedback = controlsManager.AddFeedback(DeployTarget, commandArrow.Tip, controlsManager.TargetValidFeedbackTemplate, false, true);
							if(!string.IsNullOrEmpty(controlsManager.SoundCommandWait))
								VoxManager.PlaySound(controlsManager.SoundCommandWait);
						}

						// Local copy so the queued lambda attacks this target rather than whatever
						// DeployTarget holds when it runs.
						var target = DeployTarget;
						controlsManager.AddWaitingOrder(new WaitingOrder(new List<GameObject> {deployNode.GameObject}, () => deployNode.AttackTarget(target), commandArrow, commandFeedback));

						// Ownership passes to the waiting order; clearing the fields keeps Stop
						// from ending that feedback.
						commandArrow = null;
						commandFeedback = null;
					}
					else if (!controlsManager.ForceWaitingOrder && !controlsManager.IsInDuelDeploy())
					{
						// Sent at once only when the manager doesn't force waiting orders and the
						// game isn't in duel deploy.
						AttackTarget(DeployTarget);
					}
				}
				else if (commandArrow.Visible)
				{
					// Taken from the final touch ray, not the last update.
					var position = Plane.XZ.IntersectWithLine(TouchRay);

					if (commandArrow.Valid && ((IsHolding && canWaitOrder && controlsManager.CanAddWaitingOrder) || forceWaitingOrder))
					{
						if(commandFeedback == null)
						{
							commandFeedback = controlsManager.AddFeedback(DeployTarget, commandArrow.Tip, controlsManager.TargetValidFeedbackTemplate, false, true);
							if(!string.IsNullOrEmpty(controlsManager.SoundCommandWait))
								VoxManager.PlaySound(controlsManager.SoundCommandWait);
						}

						controlsManager.AddWaitingOrder(new WaitingOrder(new List<GameObject> { deployNode.GameObject }, () => deployNode.SendTroops(position), commandArrow, commandFeedback));

						commandArrow = null;
						commandFeedback = null;
					}
					else if (!controlsManager.ForceWaitingOrder && !controlsManager.IsInDuelDeploy())
						GoToPosition(position, commandArrow.Valid);
				}
			}

			IsDone = true;
		}


		private void AttackTarget(GameObject target)
		{
			AddAttackFeedback(target);

			deployNode.AttackTarget(target);

			if(!string.IsNullOrEmpty(controlsManager.SoundArrowEnd))
				VoxManager.PlaySound(controlsManager.SoundArrowEnd);

		}

		private void GoToPosition(Vector3 position, bool valid)
		{
			if (valid)
			{
				AddMoveFeedback(position);
				deployNode.SendTroops(position);
				if(!string.IsNullOrEmpty(controlsManager.SoundArrowEnd))
					VoxManager.PlaySound(controlsManager.SoundArrowEnd);
			}
			else
			{
				AddInvalidCommandFeedback(position);
			}
		}

		protected override bool IsValid(Vector3 targetPosition)
		{
			// True when any troop of this node flies; the flying pathfinding layer then decides
			// validity, otherwise LargeEmpty.
			bool anyFlying = deployNode.Troops.Any(x => x.GetComponent<SoldierComponent>().Flying);

			return IsValid(targetPosition, anyFlying ? GamePathfindingComponent.Flying : GamePathfindingComponent.LargeEmpty);
		}

		private void RemoveCommandFeedback()
		{
			if (commandFeedback != null)
			{
				// Effects with an IVfxEndTrigger end themselves; others are destroyed at once. The
				// field is cleared, so a repeat call does nothing.
				IVfxEndTrigger trigger = commandFeedback.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
				if (trigger != null)
					trigger.TriggerEnd();
				else
					commandFeedback.Destroy();

				commandFeedback = null;
			}
		}
	}
}
