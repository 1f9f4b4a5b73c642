/*
 * A state machine drives a takedown special attack on a building. Once the cooldown is ready, it
 * starts the takedown and, if requested, commands allies after CommandDelayTime. It then waits
 * until the attacker is within SpecialAttackShootRange of the building perimeter and has a clear
 * line of sight. At that point it stops the agent, faces the target and fires pistol shots every
 * tick until TakedownDurationTime passes. It blocks only while commanding or shooting, and
 * TryToEndSpecialAttack can end it in any state except Takedown. Stop always ends the takedown and
 * idles the AI.
 */
using System;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	class TakedownAttack : ISpecialAttackAction, ITargetAction
	{
		public enum State
		{
			Waiting,
			Commanding,
			WalkingToShootingRange,
			Takedown
		}

		private readonly AttackTarget target;
		private readonly ITakedownAttacker takedownAttacker;
		private readonly ITakedownAttackAi ai;
		private readonly ObjectTrackerComponent objectTracker;
		private readonly PathfindingAgentComponent agent;
		private readonly GamePathfindingComponent pathfinding;

		public AttackTarget Target { get { return target; } }

		public State currentState { get; private set; }
		public bool shouldCommandTroops { get; private set; }

		public ConstantTime timer { get; private set; }

		/// <summary>
		/// A cost function handed to IsWakable for the line-of-sight test.
		/// </summary>
		private readonly Func<int, int> freeLineOfSightCost = GamePathfindingComponent.MakeCostFunc(0, -1, 0, -1, 0);

		public TakedownAttack(AttackTarget target, ITakedownAttacker takedownAttacker, ITakedownAttackAi ai, bool shouldCommandTroops)
		{
			this.target = target;
			this.takedownAttacker = takedownAttacker;
			this.ai = ai;

			// Commanding is done only if it was requested and the cooldown was already ready when
			// the action was built.
			this.shouldCommandTroops = shouldCommandTroops && takedownAttacker.CooldownRemainingTime <= ConstantTime.Zero;

			agent = takedownAttacker.GameObject.GetComponent<PathfindingAgentComponent>();
			pathfinding = takedownAttacker.GameObject.Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
			objectTracker = takedownAttacker.GameObject.Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
		}

		public void Start()
		{
			currentState = State.Waiting;
			timer = ConstantTime.Zero;
		}

		public void Update(ConstantTime dt)
		{
			switch (currentState)
			{
				case State.Waiting:
					if (takedownAttacker.CooldownRemainingTime <= ConstantTime.Zero)
					{
						if (shouldCommandTroops)
							currentState = State.Commanding;
						else
							currentState = State.WalkingToShootingRange;

						// From now on, any later pass through Waiting, after Start resets the
						// state, commands troops.
						shouldCommandTroops = true;
						takedownAttacker.StartTakedown();
					}
					break;
				case State.Commanding:
					timer += dt;
					// The timer here counts from Start's zero.
					if (timer > takedownAttacker.CommandDelayTime)
					{
						takedownAttacker.CommandAllies(target);
						currentState = State.WalkingToShootingRange;
					}
					break;
				// This state does not move the attacker. It waits until other movement brings it
				// within range and line of sight.
				case State.WalkingToShootingRange:
					Vector3 position = takedownAttacker.GameObject.WorldPosition;
					Vector3 buildingCenter = target.Building.NearestPointOnPerimeterFrom(position);
					Vector3 toBuilding = buildingCenter - position;
					float distance = toBuilding.Length;

					if (distance <= takedownAttacker.SpecialAttackShootRange)
					{
						if (HasClearLineOfSight(position, position + toBuilding))
						{
							DoTakedown();
							currentState = State.Takedown;
							// The timer is restarted so the takedown duration is measured from the
							// first shot.
							timer = ConstantTime.Zero;
						}
					}
					break;
				case State.Takedown:
					timer += dt;
					if (timer > takedownAttacker.TakedownDurationTime)
					{
						IsDone = true;
					}
					else
					{
						// On the tick the duration is exceeded, no shots are updated.
						takedownAttacker.UpdatePistolShots(target, dt);
					}
					break;
			}
		}

		public void Stop()
		{
			takedownAttacker.StopTakedown();
			ai.CurrentAction = ActionType.Idle;
		}

		public bool IsDone { get; private set; }
		public bool IsBlocking { get { return currentState != State.WalkingToShootingRange && currentState != State.Waiting; } }

		private bool _isBlocked;
		public bool IsBlocked { get { return _isBlocked; } set { _isBlocked = value; } }

		public void TryToEndSpecialAttack()
		{
			if (currentState != State.Takedown)
			{
				IsDone = true;
			}
		}

		private bool HasClearLineOfSight(Vector3 from, Vector3 to)
		{
			return pathfinding.IsWakable(from, to, freeLineOfSightCost);
		}

		private void DoTakedown()
		{
			agent.ResetTarget();
			ai.CurrentAction = ActionType.Attack;
			takedownAttacker.StartPistolShots(target);
			takedownAttacker.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, target.Position - takedownAttacker.GameObject.WorldPosition, Vector3.Up), Vector3.Up);
		}
	}
}
