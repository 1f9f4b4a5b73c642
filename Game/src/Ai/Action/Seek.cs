/*
 * Runs as a never-finishing, always-blocking AI action that periodically picks an enemy for a
 * soldier and hands it to the seeker's Attack call. Start must run before Update, because it sets
 * the search delay and the staggered first timer. Each search first asks the character's
 * ForcedTarget, then falls back to ranged queries on the scene's ObjectTrackerComponent, and
 * defensive and non-defensive units query opposite tracked groups. A found object is wrapped in an
 * AttackTarget, and soldiers get a random approach offset.
 */
using System;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game.Ai.Action
{
	internal class Seek : IAction
	{
		private readonly SoldierComponent character;
		private readonly ISeeker ai;
		private readonly ObjectTrackerComponent objectTracker;

		/// <summary>
		/// Backing field for IsBlocked, whose setter also changes the seeker's IsControlledByUser.
		/// </summary>
		private bool _blocked;

		public ConstantTime updateDelayTimer { get; private set; }
		public ConstantTime updateDelay { get; private set; }

		public bool CanTargetFlyingUnits { get; private set; }

		public Seek(ISeeker ai, bool canTargetFlyingUnits)
		{
			character = ai.Character;
			this.ai = ai;
			GameObject gameplay = character.Scene.GetGameplay();
			objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
			CanTargetFlyingUnits = canTargetFlyingUnits;
		}

		public void Start()
		{
			// Defensive units search once per second. Others have a zero delay, so the timer is
			// reset to zero and every Update searches.
			updateDelay = character.IsDefensive ? ConstantTime.FromSeconds(1) : ConstantTime.Zero;
			// Starting at a random fraction of the delay keeps units started together from
			// searching on the same tick. With a zero delay this is zero, so the first Update
			// searches at once.
			updateDelayTimer = updateDelay * (float)character.Scene.Commander.Random.NextDouble();
		}

		public void Update(ConstantTime dt)
		{
			if ((updateDelayTimer -= dt) <= ConstantTime.Zero)
			{
				AttackTarget defaultTarget = FindNextTarget();
				// A unit waiting for move orders only takes a target already in range, so the
				// search never sends it walking.
				if (character.WaitOrdersToMove && defaultTarget != null && !ai.TargetIsInRange(defaultTarget))
					defaultTarget = null;
				if (defaultTarget != null)
					ai.Attack(defaultTarget, true);
				// The timer is reset only after a search, so a large dt still gives at most one
				// search per Update.
				updateDelayTimer = updateDelay;
			}
		}

		public void Stop() { }

		public bool IsDone { get { return false; } }
		public bool IsBlocking { get { return true; } }

		public bool IsBlocked
		{
			get { return _blocked; }
			set
			{
				_blocked = value;
				// Clearing the block also hands the unit back from user control.
				if (!value)
					ai.IsControlledByUser = false;
			}
		}

		private AttackTarget FindNextTarget()
		{
			// A forced target, when Get returns one, wins over every tracker query below.
			// Defensive units limit it to WalkingRange, and the last argument passes whether the
			// unit is non-defensive.
			GameObject gameObject = character.ForcedTarget.Get(
				character.GameObject.WorldPosition,
				character.AttackInnerRange,
				character.IsDefensive ? character.WalkingRange : float.MaxValue,
				!character.IsDefensive);

			if (gameObject == null)
			{
				if (!character.IsDefensive)
				{
					// Jumping objects are always excluded here, and flying ones unless
					// CanTargetFlyingUnits is set.
					ObjectTrackerComponent.ExcludeFilter filters = ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying;
					if (CanTargetFlyingUnits)
						filters &= ~ObjectTrackerComponent.ExcludeFilter.Flying;
					// Without AttackUnits only buildings are considered.
					TrackedObject trackedObject = character.AttackUnits ? TrackedObject.DefendingSoldier | TrackedObject.DefendingBuilding : TrackedObject.DefendingBuilding;
					// With no walking range the unit searches by its attack band.
					if (character.WalkingRange <= 0f)
					{
						if (character.AttackInnerRange == 0f)
							gameObject = objectTracker.GetClosest(trackedObject,
								character.GameObject.WorldPosition,
								0f,
								float.MaxValue,
								filters,
								character.AttackInterests);
						else
						{
							// With inner range 2 and attack range 10, the unit tries 2–10 first,
							// then 0–2, then anything beyond 10.
							gameObject = objectTracker.GetClosest(trackedObject,
								character.GameObject.WorldPosition,
								character.AttackInnerRange,
								character.AttackRange,
								filters,
								character.AttackInterests);
							if (gameObject == null && character.AttackInnerRange > 0f)
								gameObject = objectTracker.GetClosest(trackedObject,
									character.GameObject.WorldPosition,
									0f,
									character.AttackInnerRange,
									filters,
									character.AttackInterests);
							if (gameObject == null)
								gameObject = objectTracker.GetClosest(trackedObject,
									character.GameObject.WorldPosition,
									character.AttackRange,
									float.MaxValue,
									filters,
									character.AttackInterests);
						}
					}
					else
						gameObject = objectTracker.GetClosest(trackedObject,
							character.GameObject.WorldPosition,
							0f,
							character.WalkingRange,
							filters,
							character.AttackInterests);
				}
				else
				{
					// Defensive units start from the tracker's NotAttackableFilters and ignore
					// AttackInterests (null).
					ObjectTrackerComponent.ExcludeFilter filters = ObjectTrackerComponent.NotAttackableFilters;
					if (CanTargetFlyingUnits)
						filters &= ~ObjectTrackerComponent.ExcludeFilter.Flying;
					TrackedObject trackedObject = character.AttackUnits ? TrackedObject.AttackingSoldier | TrackedObject.AttackingBuilding : TrackedObject.AttackingBuilding;
					gameObject = objectTracker.GetClosest(trackedObject,
						character.GameObject.WorldPosition,
						character.AttackInnerRange,
						character.AttackRange,
						filters,
						null);
					if (gameObject == null && character.AttackInnerRange > 0f)
					{
						gameObject = objectTracker.GetClosest(trackedObject,
							character.GameObject.WorldPosition,
							0f,
							character.AttackInnerRange,
							filters,
							null);
					}
					// This fallback is limited to WalkingRange, so a defensive unit does not chase
					// beyond its area. The OutpostWatch is consulted only after that.
					if (gameObject == null)
						gameObject = objectTracker.GetClosest(trackedObject,
							character.GameObject.WorldPosition,
							0f,
							character.WalkingRange,
							filters,
							null);
					if (gameObject == null && character.OutpostWatch != null)
						gameObject = character.OutpostWatch.GetClosestAround(character.GameObject.WorldPosition, !character.IsDefensive);
				}
			}
			if (gameObject != null)
			{
				AttackTarget attackTarget = new AttackTarget(gameObject);
				if (attackTarget.IsSoldier)
					attackTarget.SetApproachOffset(character.AttackRange, () => (float)character.Scene.Commander.Random.NextDouble());
				return attackTarget;
			}
			return null;
		}
	}
}
