/*
 * Placement grid data that defaults to a 30 by 30 field, -15 to 14 on both axes, with every cell
 * Buildable. The pathfinding component reads it to mark non-buildable open tiles as Surroundings.
 */
namespace Game
{
	using Ixtarex.Engine;

	[Component("Game Specific/Pathfinding/Placement Grid", false)]
	[KeepInHeadlessMode(true)]
	public class PlacementGridComponent : GridFieldComponent<PlacementState>
	{
		public PlacementGridComponent()
		{
			var defaultFieldSize = new GridFieldBounds
			{
				MinX = -15,
				MaxX = 14,
				MinY = -15,
				MaxY = 14
			};
			// The fill sits between BeginUpdate and EndUpdate; the finally block closes the update
			// even if a write throws.
			this.BeginUpdate();
			try
			{
				this.Field.Reserve(defaultFieldSize);
				for(int i = defaultFieldSize.MinY; i <= defaultFieldSize.MaxY; i++)
					for(int j = defaultFieldSize.MinX; j <= defaultFieldSize.MaxX; j++)
						this.Field[j, i] = PlacementState.Buildable;
			}
			finally
			{
				this.EndUpdate();
			}
			this.SetAsOverriden("SerializationData");
		}

		protected override Color GetValueColor(PlacementState value)
		{
			switch(value)
			{
				case PlacementState.NonBuildable:
					return Color.Clear;
				case PlacementState.Buildable:
					return Color.Blue;
			}
			return Color.Magenta;
		}

		protected override string GetValueTexture(PlacementState value)
		{
			return "3d/Objects/Textures/DefaultGridFilled.png";
		}
	}
}
