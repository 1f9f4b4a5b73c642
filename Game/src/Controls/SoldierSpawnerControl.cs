/*
 * Lets the player drag a command arrow from a soldier spawner to a ground point. On release, a
 * point that passes the pathfinding check and lies within the spawner's outer range sends the
 * troops there to patrol. The spawner then keeps a persistent arrow and move feedback, and any
 * other release point only shows invalid feedback. The constructor clears the arrow and feedback
 * left by the previous command. Start and Stop bracket the drag with the spawner's
 * StartControl/StopControl and point the main camera at the arrow, then release it.
 */
using System;
using Ixtarex.Engine;

namespace Game.Controls
{
	class SoldierSpawnerControl : AttackControl
	{
		SoldierSpawnerComponent soldierSpawner;
		AxisBoxColliderComponent soldierSpawnerCollider;
		float commandRange;
		GameObject moveFeedback;

		public SoldierSpawnerControl(SoldierSpawnerComponent soldierSpawner, AttackPhaseControlsComponent manager) : base(manager)
		{
			this.soldierSpawner = soldierSpawner;
			soldierSpawnerCollider = soldierSpawner.GetComponent<AxisBoxColliderComponent>();
			// Squared so IsValid can compare against DistanceSq directly; an OuterRange of 10
			// gives 100.
			commandRange = soldierSpawner.OuterRange * soldierSpawner.OuterRange;

			// Removing the previous command's arrow and feedback here means a new drag starts
			// clean, and the spawner holds at most one persistent set.
			if (soldierSpawner.defenderSpawnCommandArrow != null)
			{
				soldierSpawner.defenderSpawnCommandArrow.GameObject.Destroy();
				soldierSpawner.defenderSpawnCommandArrow = null;
			}

			if (soldierSpawner.defenderSpawnMoveFeedback != null)
			{
				soldierSpawner.defenderSpawnMoveFeedback.Destroy();
				soldierSpawner.defenderSpawnMoveFeedback = null;
			}
		}

		public override void Start()
		{
			base.Start();
			commandArrow.SetPosition(soldierSpawner.GameObject.WorldPosition, soldierSpawner.GameObject.WorldPosition);
			soldierSpawner.StartControl();
		}
		
		protected override void OnUpdate()
		{
			base.OnUpdate();

			Vector3 targetPosition = Plane.XZ.IntersectWithLine(TouchRay);

			// Set every frame while dragging, so the camera follows the arrow until Stop clears
			// it.
			Scene.MainCamera.GetComponent<CameraControlsComponent>().TargetObject = commandArrow.GameObject;

			// A touch over the spawner's own box hides the arrow, and OnTouchEnd skips hidden
			// arrows, so releasing there issues no command.
			if (soldierSpawnerCollider.CollideWithLine(TouchRay).Collided)
			{
				DeployTarget = null;
				commandArrow.Valid = false;
				commandArrow.Visible = false;
			}
			else
			{
				DeployTarget = null;
				commandArrow.SetPosition(soldierSpawner.GameObject.WorldPosition, targetPosition);
				// The arrow colour updates live, and the same validity is re-read on release to
				// choose between sending troops and invalid feedback.
				commandArrow.Valid = IsValid(targetPosition);
				commandArrow.HoldProgress = 0;
				commandArrow.Visible = true;
			}
		}

		public override void Stop()
		{
			base.Stop();
			Scene.MainCamera.GetComponent<CameraControlsComponent>().TargetObject = null;
			soldierSpawner.StopControl();
		}

		public override void OnTouchEnd()
		{
			if (commandArrow.Visible)
			{
				Vector3 targetPosition = Plane.XZ.IntersectWithLine(TouchRay);
				GoToPosition(targetPosition, commandArrow.Valid);

				if (commandArrow.Valid)
				{
					// An existing persistent arrow is reused and repositioned instead of creating
					// another.
					if (soldierSpawner.defenderSpawnCommandArrow == null)
					{
						soldierSpawner.defenderSpawnCommandArrow = CreateCommandArrow();
					}

					// CreateCommandArrow returns null when no arrow template is configured, so
					// this check is needed.
					if (soldierSpawner.defenderSpawnCommandArrow != null)
					{
						soldierSpawner.defenderSpawnCommandArrow.SetPosition(soldierSpawner.GameObject.WorldPosition, targetPosition);
						soldierSpawner.defenderSpawnCommandArrow.Valid = true;
						soldierSpawner.defenderSpawnCommandArrow.Visible = true;
						soldierSpawner.defenderSpawnCommandArrow.SetLowProfile(false);
					}

					soldierSpawner.defenderSpawnMoveFeedback = moveFeedback;
				}
			}

			// Set on every release, whether or not a command was sent, ending the control.
			IsDone = true;
		}

		private void GoToPosition(Vector3 position, bool valid)
		{
			if (valid)
			{
				AddMoveFeedback(position);
				soldierSpawner.SendTroopsToPatrolPosition(position);

				if (!String.IsNullOrEmpty(controlsManager.SoundArrowEnd))
					VoxManager.PlaySound(controlsManager.SoundArrowEnd);
			}
			else
			{
				AddInvalidCommandFeedback(position);
			}
		}

		protected override bool IsValid(Vector3 targetPosition)
		{
			// Both conditions must hold: the point passes the LargeEmpty pathfinding check and
			// lies within the squared command range.
			return IsValid(targetPosition, GamePathfindingComponent.LargeEmpty) && targetPosition.DistanceSq(soldierSpawner.GameObject.WorldPosition) <= commandRange;
		}

		protected override void AddMoveFeedback(Vector3 position)
		{
			moveFeedback = controlsManager.AddFeedback(null, position, controlsManager.SoldierSpawnerControlTargetValidFeedbackTemplate, false, true);
		}

		protected override CommandArrowComponent CreateCommandArrow()
		{
			CommandArrowComponent result = null;
			if (controlsManager.SoldierSpawnerControlTapAndDragArrowTemplate != null)
			{
				GameObject go = controlsManager.GameObject.AddGameObject(controlsManager.SoldierSpawnerControlTapAndDragArrowTemplate, null, null, "CommandArrow", CreateOptions.None);
				result = go.GetComponent<CommandArrowComponent>();
				// Created disabled; OnTouchEnd makes it visible only after positioning it.
				go.Enabled = false;
			}

			return result;
		}
	}
}
