/*
 * Keeps a grid of attackable and non-attackable cells. The grid starts as a fully attackable
 * square and can be replaced from the placement grid. ParseIslands copies the field into flat
 * arrays, labels each connected run of equal cells with a scanline flood fill, and finds the
 * largest attackable island. Deletion turns every attackable cell outside that island
 * non-attackable. Drawing marks those same cells, plus small enclosed non-attackable pockets, with
 * debug boxes.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;

namespace Game
{
	[KeepInHeadlessMode(true), Component("Game Specific/Pathfinding/Attack Grid")]
	public class AttackGridComponent : GridFieldComponent<Attackability>
	{
		/// <summary>
		/// A pocket touching the border weighs at least 1000, so only enclosed non-attackable
		/// islands smaller than 12 cells get drawn.
		/// </summary>
		private const int MinCannotAttackIsland = 12;

		private Stack<AttackGridComponent.Span> spanStack = new Stack<AttackGridComponent.Span>(200);

		public AttackGridComponent()
		{
			GridFieldBounds maxBounds = new GridFieldBounds
			{
				MinX = -15,
				MaxX = 14,
				MinY = -15,
				MaxY = 14
			};
			// Fills the 30 by 30 square from -15 to 14 on both axes; the finally block keeps
			// EndUpdate paired with BeginUpdate even if a write throws.
			base.BeginUpdate();
			try
			{
				base.Field.Reserve(maxBounds);
				for (int i = maxBounds.MinY; i <= maxBounds.MaxY; i++)
				{
					for (int j = maxBounds.MinX; j <= maxBounds.MaxX; j++)
					{
						base.Field[j, i] = Attackability.CanAttack;
					}
				}
			}
			finally
			{
				base.EndUpdate();
			}
			base.SetAsOverriden("SerializationData");
		}

		protected override Color GetValueColor(Attackability value)
		{
			switch (value)
			{
			case Attackability.CanNotAttack:
				return Color.Clear;
			case Attackability.CanAttack:
				return Color.Orange;
			default:
				return Color.Magenta;
			}
		}

		protected override string GetValueTexture(Attackability value)
		{
			return "3d/Objects/Textures/DefaultGridFilled.png";
		}

		public string ImportName
		{
			get
			{
				return "Copy Placement Grid";
			}
		}

		public void ImportGrid()
		{
			GameObject gameplay = GameplaySceneExtentions.GetGameplay(base.Scene);
			PlacementGridComponent component = gameplay.GetComponent<PlacementGridComponent>();
			GridFieldBounds bounds = component.Field.Bounds;
			base.BeginUpdate();
			try
			{
				// Buildable placement cells become CanAttack and every other state becomes
				// CanNotAttack, over the placement grid's bounds.
				base.Field.Clear();
				for (int i = bounds.MinX; i <= bounds.MaxX; i++)
				{
					for (int j = bounds.MinY; j <= bounds.MaxY; j++)
					{
						base.Field[i, j] = ((component.Field[i, j] == PlacementState.Buildable) ? Attackability.CanAttack : Attackability.CanNotAttack);
					}
				}
			}
			finally
			{
				base.EndUpdate();
			}
		}

		public void DrawIsolatedIslands()
		{
			this.ParseIslands(true, false);
		}

		public void DeleteIsolatedIslands()
		{
			this.ParseIslands(false, true);
		}

		private void ParseIslands(bool draw, bool delete)
		{
			GridFieldBounds bounds = base.Field.Bounds;
			// The flat index is (x - MinX) + width * (y - MinY). With bounds -15..14 the width is
			// 30, so (-15, -15) maps to 0 and (14, 14) maps to 899.
			int width = bounds.MaxX - bounds.MinX + 1;
			int cellCount = width * (bounds.MaxY - bounds.MinY + 1);
			bool[] attackable = new bool[cellCount];
			for (int i = bounds.MinX; i <= bounds.MaxX; i++)
			{
				for (int j = bounds.MinY; j <= bounds.MaxY; j++)
				{
					attackable[i - bounds.MinX + width * (j - bounds.MinY)] = (base.Field[i, j] == Attackability.CanAttack);
				}
			}
			int[] islands = new int[attackable.Length];
			int islandCount = 0;
			int largestSize = 0;
			int largestIsland = -1;
			for (int k = 0; k < attackable.Length; k++)
			{
				// Label 0 means unvisited and labels start at 1, so each unvisited index starts a
				// new island of whichever value it holds.
				if (islands[k] == 0)
				{
					islandCount++;
					int islandSize = this.FloodFillIsland(attackable, islands, width, k, islandCount);
					if (draw && !attackable[k] && islandSize < MinCannotAttackIsland)
					{
						int drawn = 0;
						for (int l = 0; l < attackable.Length; l++)
						{
							if (islands[l] == islandCount)
							{
								this.DrawIndicator(l % width + bounds.MinX, l / width + bounds.MinY, false);
								if (++drawn >= islandSize)
								{
									break;
								}
							}
						}
					}
					// Only attackable islands compete, and the first one found wins ties. The
					// value stays -1 when nothing is attackable, which skips both drawing and
					// deletion.
					if (attackable[k] && islandSize > largestSize)
					{
						largestSize = islandSize;
						largestIsland = islandCount;
					}
				}
			}
			if (draw && largestIsland != -1)
			{
				for (int m = 0; m < attackable.Length; m++)
				{
					if (attackable[m] && islands[m] != largestIsland)
					{
						this.DrawIndicator(m % width + bounds.MinX, m / width + bounds.MinY, true);
					}
				}
			}
			if (delete && largestIsland != -1)
			{
				base.Field.BeginUpdate();
				for (int n = 0; n < attackable.Length; n++)
				{
					if (attackable[n] && islands[n] != largestIsland)
					{
						base.Field[n % width + bounds.MinX, n / width + bounds.MinY] = Attackability.CanNotAttack;
					}
				}
				base.Field.EndUpdate();
			}
		}

		/// <summary>
		/// Each popped span is a column range in one row. Unlabelled runs equal to the start value
		/// are labelled in full, and the same range in the rows above and below is pushed. Returns
		/// the summed weight: 1 per cell, or 1000 for a non-attackable border cell.
		/// </summary>
		private int FloodFillIsland(bool[] grid, int[] islands, int gridWidth, int startIndex, int fillValue)
		{
			int size = 0;
			bool value = grid[startIndex];
			this.spanStack.Push(new AttackGridComponent.Span(startIndex, startIndex));
			while (this.spanStack.Count > 0)
			{
				AttackGridComponent.Span span = this.spanStack.Pop();
				int rowStart = span.Min - span.Min % gridWidth;
				int rowEnd = rowStart + gridWidth - 1;
				// If the span's first cell still needs filling, the scan walks left to the start
				// of its run; otherwise it skips right past cells that are already labelled or
				// hold the other value.
				bool startUnfilled = islands[span.Min] != fillValue && grid[span.Min] == value;
				int i = span.Min;
				if (startUnfilled)
				{
					while (i - 1 >= rowStart && grid[i - 1] == value)
					{
						i--;
					}
				}
				else
				{
					while (i + 1 <= span.Max && (islands[i] == fillValue || grid[i] != value))
					{
						i++;
					}
				}
				while (islands[i] != fillValue && grid[i] == value)
				{
					islands[i] = fillValue;
					size += ((!value && this.IsOnEdge(i, gridWidth, grid.Length)) ? 1000 : 1);
					int right = i;
					while (right + 1 <= rowEnd && grid[right + 1] == value)
					{
						right++;
						islands[right] = fillValue;
						size += ((!value && this.IsOnEdge(right, gridWidth, grid.Length)) ? 1000 : 1);
					}
					if (right + gridWidth < grid.Length)
					{
						this.spanStack.Push(new AttackGridComponent.Span(i + gridWidth, right + gridWidth));
					}
					if (i - gridWidth >= 0)
					{
						this.spanStack.Push(new AttackGridComponent.Span(i - gridWidth, right - gridWidth));
					}
					i = right;
					while (i + 1 <= span.Max && (islands[i] == fillValue || grid[i] != value))
					{
						i++;
					}
				}
			}
			return size;
		}

		private bool IsOnEdge(int index, int gridWidth, int gridSize)
		{
			int column = index % gridWidth;
			int row = index / gridWidth;
			// row >= gridSize - gridWidth matches the last row.
			return (column == 0 || column == gridWidth - 1 || row == 0 || row >= gridSize - gridWidth);
		}

		private void DrawIndicator(int fieldX, int fieldY, bool canAttack)
		{
			// Draws a box one tile wide centred on the cell, 100 units tall for attackable cells
			// and 20 otherwise.
			Vector3 vector = new Vector3(fieldX * base.TileSize, 0f, fieldY * base.TileSize) - TileSize / 2f * new Vector3(1f, 0f, 1f);
			Vector3 to = new Vector3(fieldX * base.TileSize, canAttack ? 100 : 20, fieldY * base.TileSize) + TileSize / 2f * new Vector3(1f, 0f, 1f);
			DrawDebug.DrawAABB(vector, to, canAttack ? Color.Red : Color.Orange);
		}

		private struct Span
		{
			public int Min;

			public int Max;

			public Span(int min, int max)
			{
				this.Min = min;
				this.Max = max;
			}
		}
	}
}
