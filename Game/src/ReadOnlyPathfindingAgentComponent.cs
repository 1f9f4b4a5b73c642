/*
 * Component wrapper around a PathfindingAgent obtained from the gameplay object's
 * GamePathfindingComponent in OnStart. Every fixed step advances the agent by the constant delta
 * time and copies its position onto the game object. All members forward to the agent, so the
 * agent exists only after OnStart. The subclass is the same agent kept in headless mode.
 */
namespace Game
{
	using System;
	using System.ComponentModel;
	using Component = Ixtarex.Engine.Component;
	using Ixtarex.Engine;
	using Ixtarex.Util;

	[Component("Game Specific/Pathfinding/Worker Pathfinding Agent", false)]
	public class ReadOnlyPathfindingAgentComponent : Component
	{
		private PathfindingAgent _agent;

		[DoNotSerialize]
		[Browsable(false)]
		public Func<int, int> CostFunc
		{
			set
			{
				this._agent.CostFunc = value;
			}
		}

		[DoNotSerialize]
		[Browsable(false)]
		public float ObjectiveDistance
		{
			get
			{
				return this._agent.ObjectiveDistance;
			}
		}

		[DoNotSerialize]
		[Browsable(false)]
		public bool IsMoving
		{
			get
			{
				return this._agent.IsMoving;
			}
		}

		[DoNotSerialize]
		[Browsable(false)]
		public Vector3 Direction
		{
			get
			{
				return this._agent.Direction;
			}
		}

		[DoNotSerialize]
		[Browsable(false)]
		public Vector3 Target
		{
			get
			{
				// Target alone tolerates a missing agent: it reads Vector3.Zero and ignores writes
				// before OnStart.
				return this._agent != null ? this._agent.Target : Vector3.Zero;
			}
			set
			{
				if(this._agent != null)
					this._agent.Target = value;
			}
		}
		[Browsable(false)]
		[DoNotSerialize]
		public float Speed
		{
			set
			{
				this._agent.Speed = value;
			}
		}

		public void SetPosition(Vector3 pos)
		{
			this._agent.SetPosition(pos);
		}

		public override void OnStart()
		{
			base.OnStart();
			var gameplayObj = this.Scene.GetGameplay();
			var pathfinding = gameplayObj.GetComponent<GamePathfindingComponent>();
			// The agent starts from the object's world position but its local rotation.
			this._agent = pathfinding.CreateAgent(base.GameObject.WorldPosition, base.GameObject.LocalRotation);
		}

		public override void OnConstantUpdate()
		{
			_agent.Update(this.Scene.ConstantDeltaTime.Seconds);
			// The agent owns movement; the transform is overwritten from it each fixed step.
			base.GameObject.WorldPosition = _agent.Position;
		}

		public void ResetTarget()
		{
			this._agent.ResetTarget();
		}

		public bool GetFirstObstacle(Ai.Zone zones, out Vector3 obstaclePosition)
		{
			return this._agent.GetFirstObstacle((int)zones, out obstaclePosition);
		}
	}

	[Component("Game Specific/Pathfinding/Pathfinding Agent", false)]
	[KeepInHeadlessMode(true)]
	public class PathfindingAgentComponent : ReadOnlyPathfindingAgentComponent
	{
	}
}
