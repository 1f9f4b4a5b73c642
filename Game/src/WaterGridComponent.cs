/*
 * A pathfinding grid of WaterStatus cells, shown in the editor as blue for Water, clear for
 * NotWater and magenta for any other value.
 */
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Pathfinding/Water Grid")]
	[KeepInHeadlessMode]
	public class WaterGridComponent : GridFieldComponent<WaterStatus>
	{
		/// <summary>
		/// Starts as all water. The bounds are inclusive, so -15 to +14 gives 30 by 30 cells. The
		/// fill runs between BeginUpdate and EndUpdate, and the finally block makes sure EndUpdate
		/// still runs if the fill throws.
		/// </summary>
		public WaterGridComponent()
		{
			GridFieldBounds gridFieldBounds = new GridFieldBounds();
			gridFieldBounds.MinX = -15;
			gridFieldBounds.MaxX = +14;
			gridFieldBounds.MinY = -15;
			gridFieldBounds.MaxY = +14;
			this.BeginUpdate();
			try
			{
				this.Field.Reserve(gridFieldBounds);
				for (int i = gridFieldBounds.MinY; i <= gridFieldBounds.MaxY; i++)
				{
					for (int j = gridFieldBounds.MinX; j <= gridFieldBounds.MaxX; j++)
					{
						this.Field[j, i] = WaterStatus.Water;
					}
				}
			}
			finally
			{
				this.EndUpdate();
			}
			this.SetAsOverriden("SerializationData");
		}

		protected override Color GetValueColor(WaterStatus value)
		{
			Color result;
			if (value == WaterStatus.NotWater)
			{
				result = Color.Clear;
			}
			else if (value == WaterStatus.Water)
			{
				result = Color.Blue;
			}
			else
			{
				result = Color.Magenta;
			}
			return result;
		}

		protected override string GetValueTexture(WaterStatus value)
		{
			// Every value uses the same texture; only GetValueColor tells the values apart.
			return "3d/Objects/Textures/DefaultGridFilled.png";
		}
	}
}
