/*
 * Shows a building's attack-area visual only while the building is selected or being previewed for
 * placement, and lets callers move, scale and turn that visual through the write-only Center, Size
 * and Direction properties. OnStart subscribes to the sibling BuildingPlacementComponent's events
 * and hides the visual, and OnStop unsubscribes. Every setter does nothing while AreaVisual is
 * null.
 */
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Buildings/Attack Area", false)]
	public class AttackAreaComponent : Component
	{
		public GameObject AreaVisual { get; set; }
		public Vector2 AreaVisualSize { get; set; }
		public Angle InitialRotation { get; set; }

		public AttackAreaComponent()
		{
			// The default of one makes the Size setter pass sizes through unchanged until the
			// visual's own size is set.
			this.AreaVisualSize = Vector2.One;
		}

		public Vector2 Size
		{
			set
			{
				if (this.AreaVisual != null)
					this.AreaVisual.LocalScale = new Vector3(value.Y / this.AreaVisualSize.Y, 1.0f, value.X / this.AreaVisualSize.X);
			}
		}

		public Vector3 Center
		{
			set
			{
				if (this.AreaVisual != null)
					this.AreaVisual.WorldPosition = value;
			}
		}

		public Vector3 Direction
		{
			set
			{
				if (this.AreaVisual != null)
					this.AreaVisual.LocalRotation = Quaternion.FromAngleAxis(this.InitialRotation + GameMath.Atan2(value.Z, value.X), Vector3.Up);
			}
		}

		public override void OnStart()
		{
			base.OnStart();

			BuildingPlacementComponent buildingPlacement = this.GameObject.GetComponent<BuildingPlacementComponent>();
			if (buildingPlacement != null)
			{
				buildingPlacement.OnSelectChangedEvent += OnSelectChanged;
				buildingPlacement.OnStartPreviewEvent += OnStartPreview;
			}

			this.DisplayRange(false);
		}

		public override void OnStop()
		{
			BuildingPlacementComponent buildingPlacement = this.GameObject.GetComponent<BuildingPlacementComponent>();
			if (buildingPlacement != null)
			{
				buildingPlacement.OnSelectChangedEvent -= OnSelectChanged;
				buildingPlacement.OnStartPreviewEvent -= OnStartPreview;
			}
		}

		public void OnSelectChanged(GameObject selectedGo, bool selected)
		{
			this.DisplayRange(selected);
		}

		public void OnStartPreview(GameObject previewedGo)
		{
			this.DisplayRange(true);
		}

		public void DisplayRange(bool display)
		{
			if (AreaVisual != null)
				AreaVisual.Enabled = display;
		}
	}
}
