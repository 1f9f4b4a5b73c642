/*
 * While started and blocking, marks a rectangle around the object as obstructed in both the
 * build-area status and the pathfinding zones, and opens it again on stop.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Game.Ai;

namespace Game
{
	[Scriptable]
	[Component("Game Specific/Pathfinding/Blocker"), KeepInHeadlessMode(true)]
	public class BlockerComponent : Component
	{
		private GamePathfindingComponent pathfinder;

		private BuildAreaStatusComponent buildArea;

		private bool isStarted;

		private bool isBlocking;

		public Vector2 Size
		{
			get;
			set;
		}

		[Scriptable]
		public bool IsBlocking
		{
			get
			{
				return this.isBlocking;
			}
			set
			{
				// Before OnStart the value is only stored; OnStart applies it.
				if (this.isStarted && value != this.isBlocking)
				{
					this.UpdateObstruction(value);
				}
				this.isBlocking = value;
			}
		}

		public BlockerComponent()
		{
			this.isBlocking = true;
		}

		public override void OnStart()
		{
			base.OnStart();
			GameObject gameplay = GameplaySceneExtentions.GetGameplay(base.Scene);
			this.pathfinder = gameplay.GetComponent<GamePathfindingComponent>();
			this.buildArea = gameplay.GetComponent<BuildAreaStatusComponent>();
			this.UpdateObstruction(this.isBlocking);
			this.isStarted = true;
		}

		public override void OnStop()
		{
			base.OnStop();
			this.UpdateObstruction(false);
			this.isStarted = false;
		}

		private void UpdateObstruction(bool obstruct)
		{
			// Skipped until both components are found, which also keeps Area from reading a null
			// buildArea.
			if (this.buildArea != null && this.pathfinder != null)
			{
				this.buildArea.SetAreaObstruction(this.Area, obstruct);
				this.pathfinder.SetZoneArea(this.Area, obstruct ? Ai.Zone.Obstructed : Ai.Zone.Open);
			}
		}

		public Rect Area
		{
			get
			{
				// Centred on the object: Size (2, 3) with tile size 4 gives an 8 by 12 rect
				// starting 4 units below the position in X and 6 in Z.
				float tileSize = this.buildArea.TileSize;
				Vector3 vector = base.GameObject.WorldPosition - new Vector3(tileSize * this.Size.X * 0.5f, 0f, tileSize * this.Size.Y * 0.5f);
				return new Rect(vector.X, vector.Z, this.Size.X * tileSize, this.Size.Y * tileSize);
			}
		}
	}
}
