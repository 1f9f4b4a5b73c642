/*
 * A state machine drives a single flame-arrow special attack at a building. It waits for the
 * cooldown and for the shooter to come within AttackSpecialRange of the building's nearest
 * perimeter point. Then it stops the agent, faces the shot and starts the animation. After the
 * shot delay it spawns the arrow once, and it finishes with EndFlameArrow once the animation time
 * has passed. Blocking starts when Waiting ends, so TryToEndSpecialAttack can only cancel before
 * the shot begins.
 */
using System;
using System.Linq;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	class ShootFlameArrow : ISpecialAttackAction, ITargetAction
	{
		public enum State
		{
			Waiting,
			Preparing,
			Shooting,
			Finishing
		}

		private readonly AttackTarget target;
		private readonly IFlameArrowShooter shooter;
		private readonly IFlameArrowShooterAi ai;
		private readonly PathfindingAgentComponent agent;
		private readonly GamePathfindingComponent pathfinding;

		public AttackTarget Target { get { return target; } }

		public Vector3 targetPos { get; private set; }
		public State currentState { get; private set; }
		public ConstantTime timer { get; private set; }

		public ShootFlameArrow(AttackTarget target, IFlameArrowShooter shooter, IFlameArrowShooterAi ai)
		{
			this.target = target;
			this.shooter = shooter;
			this.ai = ai;

			targetPos = target.Position;
			agent = shooter.GameObject.GetComponent<PathfindingAgentComponent>();
			pathfinding = shooter.GameObject.Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
		}

		public void Start()
		{
			currentState = State.Waiting;
		}

		public void Update(ConstantTime dt)
		{
			switch (currentState)
			{
				case State.Waiting:
					if (shooter.CooldownRemainingTime <= ConstantTime.Zero)
					{
						Vector3 position = shooter.GameObject.WorldPosition;
		
						// Distance is measured to the nearest perimeter point, not the building's
						// middle. This needs a building target.
						Vector3 buildingCenter = target.Building.NearestPointOnPerimeterFrom(position);
						Vector3 toBuilding = buildingCenter - position;
						float distance = toBuilding.Length;

						if (distance <= shooter.AttackSpecialRange)
						{
						    Shoot(position, GetArrowDestination(target));
							currentState = State.Preparing;
							// A single timer runs from here through Finishing.
							timer = ConstantTime.Zero;
						}
					}
					break;
				case State.Preparing:
					timer += dt;
					if (timer > shooter.AttackSpecialShotDelayTime)
						currentState = State.Shooting;
					break;
				case State.Shooting:
					timer += dt;
					// Shooting lasts one update. With shot delay 0.3 s and animation 1.0 s, the
					// arrow spawns after about 0.3 s and the attack ends once the timer reaches
					// 1.0 s.
					shooter.SpawnFlameArrow(GetArrowDestination(target));
					currentState = State.Finishing;
					break;
				case State.Finishing:
					timer += dt;
					if (timer >= shooter.AttackSpecialAnimDurationTime)
					{
						shooter.EndFlameArrow();
						IsDone = true;
					}
					break;
			}
		}

		public void Stop()
		{
			// Stopping always returns the AI to Idle, including after cancellation.
			ai.CurrentAction = ActionType.Idle;
		}

		private void Shoot(Vector3 from, Vector3 to)
		{
			agent.ResetTarget();
			ai.CurrentAction = ActionType.Attack;
			shooter.StartFlameArrow();
			// Only yaw is set, turning from Vector3.Front toward the destination about the Up
			// axis.
			shooter.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, to - from, Vector3.Up), Vector3.Up);
		}

		private Vector3 GetArrowDestination(AttackTarget target)
		{
			Vector3 position = shooter.GameObject.WorldPosition;
			Vector3 dif = target.GameObject.WorldPosition - position;
			// When the shooter stands on the target, the shooter's facing is used so a zero vector
			// is never normalized.
			if (dif.Length <= 0.000001f)
			{
				dif = shooter.GameObject.Front;
			}
			// The arrow always flies a fixed distance along the aim line. With the shooter at the
			// origin, the target at (3,0,4) and a travel distance of 10, it lands at (6,0,8).
			return position + shooter.AttackSpecialArrowTravelDistance * dif.GetNormalized();
		}

		public bool IsDone { get; private set; }
		public bool IsBlocking { get { return currentState != State.Waiting; } }
		public bool IsBlocked { get; set; }

		public void TryToEndSpecialAttack()
		{
			if (currentState == State.Waiting)
			{
				IsDone = true;
			}
		}
	}
}
