using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game.Ai.Action
{
	/// <summary>
	/// Keeps a healer's current heal target valid and periodically chooses a new one, calling Heal
	/// every tick while one is held. The chosen object lives in ai.CurrentHealTarget. Each Update
	/// drops it when it dies, reaches full health or its invalidate timer runs out. When it is
	/// empty, a search runs once per second. The search ranks damaged same-side soldiers in tiers
	/// by distance, health and whether another live healer already targets them, ordering each tier
	/// by HealerPriority and then health ratio. IsBlocking is true only while a heal target is
	/// held.
	/// </summary>
	internal class SeekWounded : IAction
	{
		private readonly AttackTarget target;
		private readonly SoldierComponent character;
		private readonly IWoundedSeeker ai;
		private readonly ObjectTrackerComponent objectTracker;
		private readonly PathfindingAgentComponent agent;
		private readonly Scene Scene;

		public AttackTarget Target { get { return target; } }

		public ConstantTime updateDelayTimer { get; private set; }
		public ConstantTime updateDelay { get; private set; }
		/// <summary>
		/// Counts down only while positive. On expiry it clears the current target so the next
		/// search can re-choose, even if that target is still hurt.
		/// </summary>
		public ConstantTime invalidateTargetTimer { get; private set; }

		/// <summary>
		/// Allies within AttackRange × 3 count as near.
		/// </summary>
		private readonly float NearRangeMultiplier = 3;
		private readonly ConstantTime InvalidateCurrentTargetDelay = ConstantTime.FromSeconds(5);
		private readonly ConstantTime TargetAlreadyHealedInvalidateDelay = ConstantTime.FromSeconds(1.5f);

		public SeekWounded(AttackTarget target, IWoundedSeeker ai)
		{
			this.target = target;
			character = ai.Character;
			this.ai = ai;
			Scene = character.Scene;
			GameObject gameplay = Scene.GetGameplay();
			objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
			agent = character.GetComponent<PathfindingAgentComponent>();
		}

		public void Start()
		{
			updateDelay = ConstantTime.FromSeconds(1);
			updateDelayTimer = updateDelay * (float)Scene.Commander.Random.NextDouble();
		}

		public void Update(ConstantTime dt)
		{
			// The positive check stops an expired timer from firing again on later ticks.
			if (invalidateTargetTimer > ConstantTime.Zero && (invalidateTargetTimer -= dt) <= ConstantTime.Zero)
				ai.CurrentHealTarget = null;
			if (ai.CurrentHealTarget != null && (!ai.CurrentHealTarget.IsAlive || ai.CurrentHealTarget.HealthComp.AtMaxHealth))
				ai.CurrentHealTarget = null;

			if ((updateDelayTimer -= dt) <= ConstantTime.Zero)
			{
				if (ai.CurrentHealTarget == null)
				{
					AttackTarget nextTarget = FindNextTarget();
					// A candidate that is the same object as the constructor's target is ignored.
					// With no constructor target, any candidate is accepted.
					if (nextTarget != null && (target == null || target.GameObject == null || nextTarget.GameObject != target.GameObject))
					{
						// Clears the agent's current destination before switching to the new heal
						// target.
						agent.ResetTarget();
						if (Scene.EnumerateActiveComponents<HealerComponent>().Any(x => x.HealTarget == nextTarget))
							invalidateTargetTimer = TargetAlreadyHealedInvalidateDelay;
						else
							invalidateTargetTimer = InvalidateCurrentTargetDelay;
						ai.CurrentHealTarget = nextTarget;
					}
				}
				updateDelayTimer = updateDelay;
			}

			if (ai.CurrentHealTarget != null)
			{
				ai.Heal(ai.CurrentHealTarget);
				// Blocking mirrors whether a heal target is held, so other actions may run while
				// this one is idle.
				IsBlocking = true;
			}
			else
			{
				IsBlocking = false;
			}
		}

		public void Stop() { }

		public bool IsDone { get { return false; } }
		public bool IsBlocking { get; private set; }
		public bool IsBlocked { get; set; }

		private AttackTarget FindNextTarget()
		{
			// Defensive healers look at defending soldiers, others at attacking ones.
			IEnumerable<GameObject> enumerable = character.IsDefensive ? objectTracker.DefendingSoldiers : objectTracker.AttackingSoldiers;

			var damagedAllies = enumerable.Where(x =>
				!x.GetComponent<HealthComponent>().AtMaxHealth &&
				x.GetComponent<SoldierComponent>().Deployed &&
				x != character.GameObject
			).ToList();
			// Damaged, deployed, non-jumping same-side soldiers within AttackRange, excluding the
			// healer itself.
			var damagedBuildingOccupants = objectTracker.GetAll(
				character.IsDefensive ? TrackedObject.DefendingSoldier : TrackedObject.AttackingSoldier,
				character.GameObject.WorldPosition, character.AttackRange, ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.Jumping
			).Where(x =>
				!x.GetComponent<HealthComponent>().AtMaxHealth &&
				x != character.GameObject
			).ToList();

			// Only healers that are alive and have a target count.
			var healersHealing = Scene.EnumerateActiveComponents<HealerComponent>().Where(x => x.HealTarget != null && x.GetComponent<HealthComponent>().Alive).ToList();
			// IsHealed(x) is true when no live healer's HealTarget object is x. The !IsHealed
			// filters below therefore keep allies that some live healer already targets.
			Func<GameObject, bool> IsHealed = x => !healersHealing.Any(healer => healer.HealTarget.GameObject == x);

			List<GameObject> unhealedForDangerousAllies = new List<GameObject>();
			List<GameObject> recentlyDamagedAllies = new List<GameObject>();
			List<GameObject> allDamagedAllies = new List<GameObject>();
			List<GameObject> unhealedHealers = new List<GameObject>();

			// Nearby candidates are split into non-healers and healers. Healers are only picked as
			// a last resort.
			foreach (var x in damagedBuildingOccupants)
			{
				if (x.GetComponent<HealerComponent>() == null)
					unhealedForDangerousAllies.Add(x);
				else
					unhealedHealers.Add(x);
			}
			// With AttackRange 4, nearRangeSq is 144, so allies within 12 units are near.
			// Comparing squared lengths avoids a square root.
			float nearRangeSq = GameMath.Pow(character.AttackRange * NearRangeMultiplier, 2);
			foreach (var x in damagedAllies)
			{
				// Allies already in the nearby list are not counted twice. Damaged healers outside
				// that list are never candidates.
				if (damagedBuildingOccupants.Contains(x))
					continue;
				if (x.GetComponent<HealerComponent>() == null)
				{
					if ((x.WorldPosition - character.GameObject.WorldPosition).LengthSq <= nearRangeSq)
						recentlyDamagedAllies.Add(x);
					else
						allDamagedAllies.Add(x);
				}
			}

			recentlyDamagedAllies = OrderTargets(recentlyDamagedAllies).ToList();
			unhealedForDangerousAllies = OrderTargets(unhealedForDangerousAllies).ToList();

			GameObject bestTarget = null;
			// Order of choice: first a near candidate already targeted by a live healer and below
			// half health, then any near candidate so targeted.
			bestTarget = OrderTargets(unhealedForDangerousAllies.Concat(recentlyDamagedAllies)).FirstOrDefault(x => !IsHealed(x) && x.GetComponent<HealthComponent>().CurrentHealthRatio < 0.5f);
			if (bestTarget == null)
				bestTarget = OrderTargets(unhealedForDangerousAllies.Concat(recentlyDamagedAllies)).FirstOrDefault(x => !IsHealed(x));
			if (bestTarget == null)
				allDamagedAllies = OrderTargets(allDamagedAllies).ToList();
			// Roughly one search in five tries a targeted far ally here.
			if (bestTarget == null && Scene.Commander.Random.NextDouble() < 0.2f)
				bestTarget = allDamagedAllies.FirstOrDefault(x => !IsHealed(x));
			// Next comes any near candidate, whatever its healing state.
			if (bestTarget == null)
				bestTarget = OrderTargets(unhealedForDangerousAllies.Concat(recentlyDamagedAllies)).FirstOrDefault();
			// A far ally is chosen only when no non-healer same-side soldier is within the near
			// range.
			if (bestTarget == null && allDamagedAllies.Count > 0 && !objectTracker.GetAll(
				character.IsDefensive ? TrackedObject.DefendingSoldier : TrackedObject.AttackingSoldier,
				character.GameObject.WorldPosition, character.AttackRange * NearRangeMultiplier, ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.Jumping
			).Any(x => x.GetComponent<HealerComponent>() == null))
				bestTarget = allDamagedAllies.FirstOrDefault();
			if (bestTarget == null)
				unhealedHealers = OrderTargets(unhealedHealers).ToList();
			// Damaged nearby healers are chosen last.
			if (bestTarget == null)
				bestTarget = unhealedHealers.FirstOrDefault();

			if (bestTarget != null)
			{
				AttackTarget attackTarget = new AttackTarget(bestTarget);
				if (attackTarget.IsSoldier)
					attackTarget.SetApproachOffset(character.AttackRange, () => (float)Scene.Commander.Random.NextDouble());
				return attackTarget;
			}

			return null;
		}

		private static IEnumerable<GameObject> OrderTargets(IEnumerable<GameObject> potentialTargets)
		{
			// A lower HealerPriority wins, and ties go to the lower health ratio.
			return potentialTargets.OrderBy(x => x.GetComponent<SoldierComponent>().HealerPriority).ThenBy(x => x.GetComponent<HealthComponent>().CurrentHealthRatio);
		}
	}
}
