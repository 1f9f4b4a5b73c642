using Ixtarex.Engine;

namespace Game.Controls
{
	/// <summary>
	/// Base of the attack-phase drag controls: owns the command arrow drawn while dragging, finds
	/// what is under the touch (building, deploy node, waypoint), checks targets and positions,
	/// and drops the move, attack and invalid markers.
	/// </summary>
	internal abstract class AttackControl : GameControl
	{
		protected CommandArrowComponent commandArrow;

		/// <summary>
		/// When set, only targetable buildings are returned by GetTouchedBuilding. A control
		/// aimed at destroyed buildings clears it.
		/// </summary>
		protected bool needsTargetable = true;

		private GameObject deployTarget;

		private readonly int deployNodeLayer;
		private readonly int buildingLayer;
		private readonly int waypointLayer;

		protected AttackControl(AttackPhaseControlsComponent manager)
			: base(manager)
		{
			deployNodeLayer = Scene.Physics.NameToLayerMask("DeployNode");
			buildingLayer = Scene.Physics.NameToLayerMask("Building");
			waypointLayer = Scene.Physics.NameToLayerMask("Waypoint");
		}

		/// <summary>
		/// The building or waypoint the arrow points at; null for a move to the ground. Pointing
		/// at a new target plays the hover sound.
		/// </summary>
		protected GameObject DeployTarget
		{
			get { return deployTarget; }
			set
			{
				if (value != null && value != deployTarget && !string.IsNullOrEmpty(controlsManager.SoundArrowHover))
					VoxManager.PlaySound(controlsManager.SoundArrowHover);
				deployTarget = value;
			}
		}

		public override void Start()
		{
			base.Start();

			deployTarget = null;
			commandArrow = CreateCommandArrow();

			if (!string.IsNullOrEmpty(controlsManager.SoundArrowStart))
				VoxManager.PlaySound(controlsManager.SoundArrowStart);
		}

		/// <summary>
		/// The arrow is destroyed unless a waiting order took it over (the control then holds
		/// null).
		/// </summary>
		public override void Stop()
		{
			base.Stop();

			if (commandArrow != null)
			{
				commandArrow.GameObject.Destroy();
				commandArrow = null;
			}
		}

		protected override void OnUpdate()
		{
		}

		protected virtual bool IsValid(Vector3 targetPosition)
		{
			return IsValid(targetPosition, GamePathfindingComponent.LargeEmpty);
		}

		/// <summary>
		/// A target is valid when it may be targeted and is still alive.
		/// </summary>
		protected bool IsValid(GameObject target)
		{
			if (target == null || !CanTarget(target))
				return false;

			var health = target.GetComponent<HealthComponent>();
			return health == null || health.Alive;
		}

		/// <summary>
		/// A position is valid when the units can stand there; while forced targets are set
		/// (tutorials), no position is.
		/// </summary>
		protected bool IsValid(Vector3 targetPosition, System.Func<int, int> costFunc)
		{
			if (controlsManager.TargetFilter.Count > 0)
				return false;

			return pathfinder != null && pathfinder.IsInBounds(targetPosition) && pathfinder.IsPositionValid(targetPosition, costFunc);
		}

		/// <summary>
		/// With forced targets set, only those may be targeted.
		/// </summary>
		protected bool CanTarget(GameObject target)
		{
			return controlsManager.TargetFilter.Count == 0 || controlsManager.TargetFilter.Contains(target);
		}

		protected BuildingComponent GetTouchedBuilding()
		{
			var hit = Scene.LineIntersectCenterWeighted(TouchRay, buildingLayer);
			if (!hit.Collided)
				return null;

			var building = hit.Collider.GameObject.GetComponent<BuildingComponent>();
			if (building == null || (needsTargetable && !building.Targetable))
				return null;

			return building;
		}

		protected DeployNodeComponent GetTouchedDeployNode()
		{
			var hit = Scene.LineIntersectCenterWeighted(TouchRay, deployNodeLayer);
			return hit.Collided ? hit.Collider.GameObject.GetComponent<DeployNodeComponent>() : null;
		}

		protected GameObject GetTouchedWaypoint()
		{
			var hit = Scene.LineIntersectCenterWeighted(TouchRay, waypointLayer);
			return hit.Collided ? hit.Collider.GameObject : null;
		}

		protected void AddAttackFeedback(GameObject target)
		{
			controlsManager.AddFeedback(target, target.WorldPosition, controlsManager.TargetValidFeedbackTemplate, true, true);
		}

		protected virtual void AddMoveFeedback(Vector3 position)
		{
			controlsManager.AddFeedback(null, position, controlsManager.TargetValidFeedbackTemplate, true, true);
		}

		protected void AddInvalidCommandFeedback(Vector3 position)
		{
			controlsManager.AddFeedback(null, position, controlsManager.TargetInvalidFeedbackTemplate, true, true);

			if (!string.IsNullOrEmpty(controlsManager.InvalidTargetMsgId))
				Scene.GetGameplay().GetComponent<HUDComponent>().ShowErrorMessage(controlsManager.InvalidTargetMsgId);
		}

		/// <summary>
		/// Returns null when no arrow template is set.
		/// </summary>
		protected virtual CommandArrowComponent CreateCommandArrow()
		{
			if (controlsManager.TapAndDragArrowTemplate == null)
				return null;

			GameObject go = controlsManager.GameObject.AddGameObject(controlsManager.TapAndDragArrowTemplate, null, null, "CommandArrow");
			// The arrow starts hidden; the controls show it through Visible.
			go.Enabled = false;
			return go.GetComponent<CommandArrowComponent>();
		}
	}
}
