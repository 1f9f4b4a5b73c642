/*
 * Lets the player drag from a living hero to order it to attack a building, walk to a waypoint or
 * walk to a ground point. OnUpdate rebuilds the arrow and DeployTarget each frame from the touch
 * ray, and OnTouchEnd issues the command from that state, or shows an error when the hero can't be
 * commanded. Start and Stop bracket the drag with StartControl and StopControl on the hero's
 * soldier, and this control queues no waiting orders.
 */
using Ixtarex.Engine;

namespace Game.Controls
{
	internal class HeroControl : AttackControl
	{
		private readonly HeroComponent hero;
		private readonly SoldierComponent heroSoldier;
		private readonly HealthComponent heroHealth;
		private readonly AxisBoxColliderComponent heroCollider;

		public HeroControl(HeroComponent hero, AttackPhaseControlsComponent manager) : base(manager)
		{
			this.hero = hero;
			heroSoldier = hero.GetComponent<SoldierComponent>();
			heroHealth = hero.GetComponent<HealthComponent>();
			heroCollider = hero.GetComponent<AxisBoxColliderComponent>();
		}

		public override void Start()
		{
			base.Start();

			// A dead hero gets no arrow setup and no StartControl, yet Stop still calls
			// StopControl.
			if (heroHealth.Alive)
			{
				commandArrow.SetPosition(hero.GameObject.WorldPosition, hero.GameObject.WorldPosition);
				heroSoldier.StartControl();
			}
		}

		protected override void OnUpdate()
		{
			base.OnUpdate();
			
			// In a duel room the update is skipped unless the profile says the client is
			// attacking; a missing profile does not skip it.
			if(Scene.RoomClient.RoomCurrentType == RoomClientComponent.RoomType.PVPDuelRoom)
			{
				var profile = Scene.GetGlobalComponent<ProfileComponent>();
				if(profile != null && profile.ClientMode != ProfileComponent.ClientModeType.Attacking)
				{
					return;
				}
			}

			// Death or disabled touch control during the drag ends the control without a command.
			if (!heroHealth.Alive || !hero.TouchControlEnabled)
			{
				IsDone = true;
				return;
			}

			var planeIntersect = Plane.XZ.IntersectWithLine(TouchRay);

			Scene.MainCamera.GetComponent<CameraControlsComponent>().TargetObject = commandArrow.GameObject;

			// Over a deploy node the arrow turns red but keeps its current visibility.
			if (GetTouchedDeployNode() != null)
			{
				DeployTarget = null;
				commandArrow.SetPosition(hero.GameObject.WorldPosition, planeIntersect);
				commandArrow.Valid = false;
				return;
			}

			// Touching the hero itself hides the arrow, so the release does nothing.
			if (heroCollider.CollideWithLine(TouchRay).Collided)
			{
				// Cancel
				DeployTarget = null;
				commandArrow.Valid = false;
				commandArrow.Visible = false;
				return;
			}

			// Get target
			var target = GetTouchedBuilding();
			if (target != null)
			{
				// Attack target
				DeployTarget = target.GameObject;
				commandArrow.SetPosition(hero.GameObject.WorldPosition, DeployTarget.WorldPosition);
				commandArrow.Valid = IsValid(target.GameObject);
			}
			else
			{
				// A waypoint has no BuildingComponent, so on release the hero walks to its
				// position instead of attacking.
				DeployTarget = GetTouchedWaypoint();
				if (DeployTarget != null)
				{
					// Move to position
					commandArrow.SetPosition(hero.GameObject.WorldPosition, DeployTarget.WorldPosition);
					commandArrow.Valid = IsValid(DeployTarget);
				}
				else
				{
					// Move to position
					commandArrow.SetPosition(hero.GameObject.WorldPosition, planeIntersect);
					commandArrow.Valid = IsValid(planeIntersect);
				}
			}

			// No hold-to-queue for heroes, so the ramp stays empty.
			commandArrow.HoldProgress = 0;

			commandArrow.Visible = true;
		}

		public override void Stop()
		{
			base.Stop();

			Scene.MainCamera.GetComponent<CameraControlsComponent>().TargetObject = null;

			heroSoldier.StopControl();
		}

		public override void OnTouchEnd()
		{
			if (commandArrow.Visible && heroHealth.Alive)
			{
				var soldier = hero.GetComponent<SoldierComponent>();
				if(soldier.CanBeCommanded)
				{
					// DeployTarget counts as a building only if it carries a BuildingComponent.
					var target = DeployTarget != null ? DeployTarget.GetComponent<BuildingComponent>() : null;
					if (target != null)
						AttackTarget(target.GameObject);
					else
						GoToPosition(DeployTarget == null
							? Plane.XZ.IntersectWithLine(TouchRay)
							: DeployTarget.WorldPosition, commandArrow.Valid);
				}
				else
				{
					AddCantBeCommandedFeedback(DeployTarget == null
							? Plane.XZ.IntersectWithLine(TouchRay)
							: DeployTarget.WorldPosition);
				}
			}

			IsDone = true;
		}

		private void AttackTarget(GameObject target)
		{
			AddAttackFeedback(target);

			hero.AttackTarget(target);

			if(!string.IsNullOrEmpty(controlsManager.SoundArrowEnd))
				VoxManager.PlaySound(controlsManager.SoundArrowEnd);
		}

		private void GoToPosition(Vector3 position, bool valid)
		{
			if (valid)
			{
				AddMoveFeedback(position);

				hero.GoTo(position);

				if(!string.IsNullOrEmpty(controlsManager.SoundArrowEnd))
					VoxManager.PlaySound(controlsManager.SoundArrowEnd);
			}
			else
				AddInvalidCommandFeedback(position);
		}

		protected override bool IsValid(Vector3 targetPosition)
		{
			return IsValid(targetPosition, heroSoldier.Flying ? GamePathfindingComponent.Flying : GamePathfindingComponent.LargeEmpty);
		}

		protected void AddCantBeCommandedFeedback(Vector3 position)
		{
			// Invalid marker at the spot plus a HUD error message.
			controlsManager.AddFeedback(null, position, controlsManager.TargetInvalidFeedbackTemplate, true, true);
			Scene.GetGameplay().GetComponent<HUDComponent>().ShowErrorMessage(controlsManager.HeroCannotBeCommandedMsgId);
		}
	}
}
