using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    /// <summary>
    /// A spell that make troops go to a certain location
    /// </summary>
    [Component("Game Specific/Spells/Command Spell")]
    [KeepInHeadlessMode]
    class CommandSpellComponent : SpellComponent
    {
        //
        // Class variables
        //

        public CommandSpellComponent()
        {
            SpellDuration = 10;
			GoToRadius = 5f;
			PreviewRadius = 10f;
			CanOverrideForcedTarget = true;
        }

		/// <summary>
		/// The time after which the spell will end.
		/// </summary>
		private ConstantTime spellDuration;

		/// <summary>
		/// The duration (in seconds) of the spell before it will end.
		/// </summary>
		[DisplayableParameter("Duration")]
		public float SpellDuration
		{
			get
			{
				return spellDuration.Seconds;
			}
			set
			{
				spellDuration = ConstantTime.FromSeconds(value);
			}
		}

		/// <summary>
		/// The radius around the spell's target in which the troops can be for the spell's target to be reached.
		/// </summary>
		[Radius]
		public float GoToRadius { get; set; }

		/// <summary>
		/// The feedback to instanciate for each troops that goes to attack a building.
		/// </summary>
		[PrePoolAttack(2, 3)]
		public Template AttackBuildingFeedback { get; set; }

		/// <summary>
		/// The feedback to instanciate for each troop going to a location.
		/// </summary>
		[PrePoolAttack(2, 3)]
		public Template GoToLocationFeedback { get; set; }

		/// <summary>
		/// The radius of this spell.
		/// </summary>
		public float PreviewRadius { get; set; }

		/// <summary>
		/// The feedback to create when commanding the target soldiers.
		/// </summary>
		private GameObject commandFeedback;

		/// <summary>
		/// If set, the spell will target this building.
		/// </summary>
		public BuildingComponent targetBuilding;

		/// <summary>
		/// If there is no targeted building, this is the position to reach.
		/// </summary>
		private Vector3 targetPos;

		/// <summary>
		/// If not null, the command will only be applied to these soldiers instead of every soldiers that are not defensive.
		/// </summary>
		public List<SoldierComponent> SoldiersToCommandOverride { get; set; }

		/// <summary>
		/// Soldiers affected by the command.
		/// </summary>
		private readonly List<SoldierComponent> soldiersCommanded = new List<SoldierComponent>();

		/// <summary>
		/// Soldiers affected by the command.
		/// </summary>
		public List<SoldierComponent> SoldiersCommanded
		{
			get
			{
				return soldiersCommanded;
			}
		}

		/// <summary>
		/// If set, the spell will never end.
		/// </summary>
		public bool Infinite { get; set; }

		/// <summary>
		/// A function to compute the cost of the pathfinding based on the state of the target location.
		/// </summary>
		readonly Func<int, int> commandToCostFunc = GamePathfindingComponent.MakeCostFunc(0, -1, 0, -1, 0);

		/// <summary>
		/// The health component of the target of the spell if there is one.
		/// </summary>
		HealthComponent targetHealth;

		/// <summary>
		/// Timer to the end of the spell.
		/// </summary>
		private ConstantTime _timer;

		/// <summary>
		/// The priority of the command. If hit by a higher-priority command, goes to the new target instead.
		/// </summary>
		public int CommandPriority { get; set; }

		/// <summary>
		/// True if this command can override forced targets.
		/// </summary>
		public bool CanOverrideForcedTarget { get; set; }

		/// <summary>
		/// When the spell ends.
		/// </summary>
		public event EventHandler OnEndCommand;

		//
		// Component methods
		//

		public override void OnStart()
		{
			base.OnStart();

			IEnumerable<BuildingComponent> buildings = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt);

			// Any other active command spell whose priority is equal to or lower than this one's
			// is ended here, so one spell cast never leaves two such commands driving the same
			// troops. Higher-priority commands are left running.
			this.Scene.EnumerateActiveComponents<CommandSpellComponent>()
				.Where(x => x.CommandPriority <= this.CommandPriority && x != this)
				.ForEach(x => x.EndCommand());

			// Only the first built building whose area contains the cast point decides the target.
			// If that building is not targetable, the loop still stops and the spell falls back to
			// a random nearby spot.
			targetBuilding = null;
			foreach(BuildingComponent building in buildings)
			{
				if (building.Area.Contains(new Vector2(GameObject.WorldPosition.X, GameObject.WorldPosition.Z)))
				{
					if (building.Targetable)
						targetBuilding = building;
					break;
				}
			}

			if (targetBuilding != null)
			{
				targetPos = targetBuilding.GameObject.WorldPosition;
			}
			else
			{
				// The random spot is a uniform angle of 0 to 360 degrees and a distance of 0 to
				// GoToRadius from the cast point. With GoToRadius 5, the troops head somewhere
				// within 5 units of where the spell landed.
				Quaternion randomRot = Quaternion.FromAngleAxis(Angle.FromDegrees((float)Scene.Commander.Random.NextDouble() * 360f), Vector3.Up);
				Vector3 randomHorizontalDir = GoToRadius * (float)Scene.Commander.Random.NextDouble() * Vector3.Front;
				Vector3 tempTargetPos = GameObject.WorldPosition + randomRot * (randomHorizontalDir);

				targetPos = tempTargetPos;
			}

			// The override list is copied, so later changes to the caller's list do not affect who
			// this spell commands.
			if (SoldiersToCommandOverride != null)
			{
				soldiersCommanded.AddRange(SoldiersToCommandOverride);
			}
			else
			{
				soldiersCommanded.AddRange(Scene.EnumerateActiveComponents<SoldierComponent>().Where(x => !x.IsDefensive && x.Deployed));
			}

			// Listening for the target's death ends the command as soon as the building falls, not
			// when the timer runs out.
			if (targetBuilding != null)
			{
				targetHealth = targetBuilding.GetComponent<HealthComponent>();
				targetHealth.OnDeathEvent += OnTargetDeath;

				// Troops sent against a building do not subscribe to DestinationReached. They stay
				// commanded until the spell ends.
				Command(x => x.AttackTarget(targetBuilding.GameObject, heroControl: false, CanOverrideForcedTarget));
			}
			else
			{
				Command(x =>
				{
					x.DestinationReached += OnDestinationReached;
					x.GoTo(targetPos, CanOverrideForcedTarget);
				});
			}

			// The timer is set from SpellDuration on every start, so a change made before starting
			// takes effect.
			_timer = ConstantTime.FromSeconds(SpellDuration);
		}

		public override void OnStop()
		{
			base.OnStop();

			// This undoes every subscription made in OnStart, so a stopped spell receives no more
			// death or arrival events.
			if (targetHealth != null)
			{
				targetHealth.OnDeathEvent -= OnTargetDeath;
				targetHealth = null;
			}

			foreach (SoldierComponent commandedSoldier in soldiersCommanded)
			{
				commandedSoldier.DestinationReached -= OnDestinationReached;
			}
			soldiersCommanded.Clear();

			// TriggerEnd is preferred so the effect can finish its own ending. It is destroyed
			// outright only when it has no end trigger.
			if (commandFeedback != null)
			{
				IVfxEndTrigger vfx = commandFeedback.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
				if (vfx != null)
					vfx.TriggerEnd();
				else
					commandFeedback.Destroy();

				commandFeedback = null;
			}
		}

		/// <summary>
		/// Called when the target of the command is destroyed.
		/// </summary>
		void OnTargetDeath(object sender, HealthComponent.DeathEventArgs e)
		{
			EndCommand();
		}

		/// <summary>
		/// Called when a command has reached its destination.
		/// </summary>
		void OnDestinationReached(object sender, EventArgs args)
		{
			SoldierComponent soldier = sender as SoldierComponent;

			// Arrival counts within twice GoToRadius of the target, so with GoToRadius 5 a soldier
			// stopping 10 units away is released. Soldiers that stop farther away stay commanded
			// and subscribed.
			if (soldier != null && soldier.GameObject.WorldPosition.Distance(targetPos) <= 2 * GoToRadius)
			{
				soldier.DestinationReached -= OnDestinationReached;

				soldiersCommanded.Remove(soldier);
			}
		}

		/// <summary>
		/// Override a command's destination.
		/// </summary>
		/// <param name="commandFunc">The new destination function.</param>
		private void Command(Action<SoldierComponent> commandFunc)
		{
			foreach(SoldierComponent soldier in soldiersCommanded)
				commandFunc(soldier);
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			// The timer only counts down when the spell is not infinite, so an infinite command
			// ends only through EndCommand calls from elsewhere.
			if (!Infinite && (_timer -= Scene.ConstantDeltaTime) <= ConstantTime.Zero)
				EndCommand();
		}

		/// <summary>
		/// End the command and make every soldiers finish their actions
		/// </summary>
		public void EndCommand()
		{
			if (targetHealth != null)
			{
				targetHealth.OnDeathEvent -= OnTargetDeath;
				targetHealth = null;
			}

			foreach (SoldierComponent commandedSoldier in soldiersCommanded)
			{
				commandedSoldier.DestinationReached -= OnDestinationReached;

				// Disposed or dead soldiers are skipped. Soldiers already attacking keep their
				// current action instead of being reset.
				if (!commandedSoldier.GameObject.IsDisposed() && commandedSoldier.GetComponent<HealthComponent>().Alive)
				{
					if(!commandedSoldier.Attacking)
					    commandedSoldier.ResetAction();
				}
			}

			// The event is raised before the list is cleared, so handlers can still read
			// SoldiersCommanded.
			if (OnEndCommand != null)
				OnEndCommand(this, EventArgs.Empty);

			soldiersCommanded.Clear();

			GameObject.Destroy();
		}

        public override float Progress
        {
            // With a duration of 10 and 4 seconds left on the timer, progress is 0.6. The result
            // is clamped to the 0 to 1 range.
            get { return GameMath.Clamp01((SpellDuration - _timer.Seconds) / SpellDuration); }
        }

        public override void ScalePreview(GameObject preview)
		{
			preview.LocalScale = new Vector3(PreviewRadius, 1, PreviewRadius);
		}

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{			
			var target = objectTracker.GetObjectAt(castPosition);
			if (target != null)
			{
				var building = target.GetComponent<BuildingComponent>();
				if (building != null && building.Targetable)
					yield return target;
			}
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            var target = objectTracker.GetObjectAt(castPosition);
            var building = target != null ? target.GetComponent<BuildingComponent>() : null;
            // With no building under the cast point, the point itself must be on the grid. Traps
            // are accepted even when not targetable and are checked at the building's own
            // position.
            if (building == null)
                return pathfinding.IsOnGrid(castPosition);
            else if (building.Targetable || building.BuildingType == BuildingComponent.Category.Trap)
                return pathfinding.IsOnGrid(building.GameObject.WorldPosition);
            else
                return false;
        }

		public override bool ShouldSnapTo(GameObject target)
		{
			var building = target.GetComponent<BuildingComponent>();
			return building != null && building.Targetable;
		}
	}
}
