/*
 * Drives one drag that commands several deploy nodes at once, drawing a wide arrow from their mean
 * position. Each OnUpdate frame turns the touch ray into a ground point, picks a building to
 * attack or a spot to move to, sets the arrow's validity and hold progress, and copies that
 * validity onto every node's indicator. OnTouchEnd either queues the command as a WaitingOrder,
 * handing over the arrow and feedback object, or sends it at once through AttackTarget or
 * GoToPosition. Start must run before updates, and Stop clears the camera target, the pending
 * feedback and the node selection.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game.Controls
{
	internal class DeployAllControl : AttackControl
	{
		private readonly List<DeployNodeComponent> deployNodes = new List<DeployNodeComponent>(3);

		/// <summary>
		/// Mean world position of all nodes, fixed at construction; it is the arrow's tail and the
		/// origin for the facing angle.
		/// </summary>
		private Vector3 averagePosition;
		/// <summary>
		/// Backwards of the first node's Front; every node is judged against this one direction.
		/// </summary>
		private Vector3 deployDir;
		/// <summary>
		/// Taken from the first node only: half its MinimumTouchAreaDiameter.
		/// </summary>
		private float minValidDistance;

		private GameObject commandFeedback;
		/// <summary>
		/// Kept between frames so the front test in OnUpdate has hysteresis.
		/// </summary>
		private bool isInFront;
		
		/// <summary>
		/// If is true, we don't send the command directly, wait for the second step
		/// </summary>
		private bool forceWaitingOrder = false;

		public DeployAllControl(IEnumerable<DeployNodeComponent> deployNodes, AttackPhaseControlsComponent manager,
			bool forceWaitingOrder)
			: base(manager)
		{
			// Indexing the first node below throws on an empty list, so callers must pass at least
			// one node.
			this.deployNodes.AddRange(deployNodes);

			averagePosition = this.deployNodes.Average(x => x.GameObject.WorldPosition);
			deployDir = -this.deployNodes[0].GameObject.Front;
			minValidDistance = this.deployNodes[0].MinimumTouchAreaDiameter/2;
			
			this.forceWaitingOrder = forceWaitingOrder;
		}

		public override void Start()
		{
			base.Start();

			commandArrow.SetWide(true);
			// Zero-length arrow at the mean point until the first update moves its tip.
			commandArrow.SetPosition(averagePosition, averagePosition);

			// Only nodes with an indicator are marked selected; Stop clears the same flag.
			deployNodes.Where(x => x.GetIndicator() != null).ForEach(x => x.GetIndicator().IsSelected = true);
		}

		protected override void OnUpdate()
		{
			base.OnUpdate();

			// The control keeps running while at least one node can deploy and isn't shielded;
			// otherwise it ends itself.
			if(deployNodes.Any(x => x.CanDeploy && !x.IsNodeShielded))
			{
				var planeIntersect = Plane.XZ.IntersectWithLine(TouchRay);

				Scene.MainCamera.GetComponent<CameraControlsComponent>().TargetObject = commandArrow.GameObject;

				// From when deployment is valid to touch input
				if (deployNodes.All(x => (planeIntersect - x.GameObject.WorldPosition).Length > minValidDistance))
				{
					// A valid drag cancels every queued waiting order in the manager, not just
					// those of these nodes.
					controlsManager.CancelAllWaitingOrders();

					// Multiplying by (1,0,1) drops the vertical part so the angle is measured on
					// the ground plane.
					var arrowDir = (planeIntersect - averagePosition)*new Vector3(1, 0, 1);
					// Under 0.05 squared length the direction is too short to trust, so the angle
					// is 0 and counts as in front.
					float angle = arrowDir.LengthSq > 0.05f ? (GameMath.Acos(arrowDir.Dot(deployDir)/arrowDir.Length)).Degrees : 0;

					// Entering the front needs under 85 degrees, staying needs under 90; at 87
					// degrees the flag keeps its previous value, so it does not flicker at the
					// border.
					isInFront = (isInFront && angle < 90 || (!isInFront && angle < 85));

					// Get target
					var target = GetTouchedBuilding();
					// A building that CanTarget rejects gives a red arrow to the ground point with
					// no hold progress, and DeployTarget keeps last frame's value.
					if (target != null && !CanTarget(target.GameObject))
					{
						// Can't target building
						commandArrow.SetPosition(averagePosition, planeIntersect);
						commandArrow.HoldProgress = 0;
						commandArrow.Visible = true;
						commandArrow.Valid = false;
					}
					else
					{
						DeployTarget = target != null ? target.GameObject : null;

						if (target != null)
						{
							// Attack target
							commandArrow.SetPosition(averagePosition, target.GameObject.WorldPosition);
							commandArrow.Valid = IsValid(target.GameObject);
						}
						else
						{
							// Move to position
							commandArrow.SetPosition(averagePosition, planeIntersect);
							// Moving behind the group is allowed only when every node allows it;
							// otherwise the point must be in front.
							commandArrow.Valid = (deployNodes.All(x => x.CanOrderBehind) || isInFront) &&
								IsValid(planeIntersect);
						}

						// Wait for holding
						var holdingProgress = commandArrow.Valid && controlsManager.CanAddWaitingOrder
							? (2*ToIsHoldingProgress - 1).Clamp01()
							: 0;
						
						// The hold ramp above stays 0 until ToIsHoldingProgress passes 0.5, then
						// rises: 0.75 gives 0.5, 1 gives 1. forceWaitingOrder only fills the drawn
						// arrow; feedback below still follows the real holdingProgress.
						if(forceWaitingOrder)
							commandArrow.HoldProgress = 1;
						else
							commandArrow.HoldProgress = holdingProgress;

						commandArrow.Visible = true;

						// Feedback is spawned once when the hold completes, and removed if the
						// hold drops back below 1.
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

				else
				{
					DeployTarget = null;
					commandArrow.Valid = false;
					commandArrow.Visible = false;
				}
			}
			else IsDone = true;

			// A node shows invalid only when the arrow is visible and invalid.
			deployNodes.Where(x => x.GetIndicator() != null).ForEach(x => x.GetIndicator().IsValid = !commandArrow.Visible || commandArrow.Valid);
		}

		public override void Stop()
		{
			base.Stop();

			Scene.MainCamera.GetComponent<CameraControlsComponent>().TargetObject = null;
			RemoveCommandFeedback();

			deployNodes.Where(x => x.GetIndicator() != null).ForEach(x => x.GetIndicator().IsSelected = false);
		}

		public override void OnTouchEnd()
		{
			if (DeployTarget != null && commandArrow.Valid)
			{
				if ((IsHolding && controlsManager.CanAddWaitingOrder) || forceWaitingOrder)
				{
					if(commandFeedback == null)
					{
						commandFeedback = controlsManager.AddFeedback(DeployTarget, commandArrow.Tip, controlsManager.TargetValidFeedbackTemplate, false, true);
						if(!string.IsNullOrEmpty(controlsManager.SoundCommandWait))
							VoxManager.PlaySound(controlsManager.SoundCommandWait);
					}

					// Local copy so the queued lambda attacks this target, not whatever
					// DeployTarget holds when it runs.
					var target = DeployTarget;
					controlsManager.AddWaitingOrder(new WaitingOrder(deployNodes.Select(x => x.GameObject).ToList(), () => SendTroopsToAttack(target), commandArrow, commandFeedback));

					// The arrow and feedback now belong to the waiting order; clearing the fields
					// keeps Stop's RemoveCommandFeedback from ending that feedback.
					commandArrow = null;
					commandFeedback = null;
				}
				else if (!controlsManager.IsInDuelDeploy())
				{
					// Reached only outside duel deploy; there, a release that doesn't queue sends
					// nothing.
					AttackTarget(DeployTarget);
				}
			}

			else if (commandArrow.Visible)
			{
				// Recomputed from the final touch ray rather than reused from the last update.
				var position = Plane.XZ.IntersectWithLine(TouchRay);

				if (commandArrow.Valid && ((IsHolding && controlsManager.CanAddWaitingOrder) || forceWaitingOrder))
				{
					if(commandFeedback == null)
					{
						commandFeedback = controlsManager.AddFeedback(DeployTarget, commandArrow.Tip, controlsManager.TargetValidFeedbackTemplate, false, true);
						if(!string.IsNullOrEmpty(controlsManager.SoundCommandWait))
							VoxManager.PlaySound(controlsManager.SoundCommandWait);
					}

					controlsManager.AddWaitingOrder(new WaitingOrder(deployNodes.Select(x => x.GameObject).ToList(), () => SendTroopsToPosition(position), commandArrow, commandFeedback));

					commandArrow = null;
					commandFeedback = null;
				}
				else if (!controlsManager.IsInDuelDeploy())
				{
					// An invalid arrow still gets here, and GoToPosition then only shows invalid
					// feedback.
					GoToPosition(position, commandArrow.Valid);
				}
			}

			// The control ends after each release, whichever branch ran.
			IsDone = true;
		}

		private void AttackTarget(GameObject target)
		{
			AddAttackFeedback(target);

			SendTroopsToAttack(target);

			if(!string.IsNullOrEmpty(controlsManager.SoundArrowEnd))
				VoxManager.PlaySound(controlsManager.SoundArrowEnd);
		}

		private void SendTroopsToAttack(GameObject target)
		{
			foreach (var deployNode in deployNodes)
				deployNode.AttackTarget(target);
		}

		private void GoToPosition(Vector3 position, bool valid)
		{
			if (valid)
			{
				AddMoveFeedback(position);
				SendTroopsToPosition(position);

				if(!string.IsNullOrEmpty(controlsManager.SoundArrowEnd))
					VoxManager.PlaySound(controlsManager.SoundArrowEnd);
			}
			else
			{
				AddInvalidCommandFeedback(position);
			}
		}

		private void SendTroopsToPosition(Vector3 position)
		{
			foreach(var deployNode in deployNodes)
				deployNode.SendTroops(position);
		}

		protected override bool IsValid(Vector3 targetPosition)
		{
			// True only when every node has at least one flying troop; then the flying pathfinding
			// layer decides, otherwise LargeEmpty.
			bool anyFlying = deployNodes.All(x => x.Troops.Any(y => y.GetComponent<SoldierComponent>().Flying));

			return IsValid(targetPosition, anyFlying ? GamePathfindingComponent.Flying : GamePathfindingComponent.LargeEmpty);
		}

		private void RemoveCommandFeedback()
		{
			if (commandFeedback != null)
			{
				// Feedback with an IVfxEndTrigger ends its own effect; any other is destroyed at
				// once. The field is cleared, so a second call does nothing.
				var trigger = commandFeedback.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
				if (trigger != null)
					trigger.TriggerEnd();
				else
					commandFeedback.Destroy();

				commandFeedback = null;
			}
		}
	}
}
