/*
 * Keeps a per-cell build status grid for the gameplay arena and draws it with colors that fade in
 * and out. On start it copies the placement grid's buildable cells and marks nearby non-buildable
 * cells that the attack grid allows as walkable only. It then sizes a parallel Overlap grid to the
 * same bounds. SetAreaObstruction tracks obstructions in Overlap and, for areas touching the
 * arena, switches cells between Buildable and Occupied. The validity methods paint and clear
 * placement overlays on Buildable cells, and every Field write is batched inside a BeginUpdate
 * scope.
 */
using System;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;

namespace Game
{
	[KeepInHeadlessMode(true)]
	[System.ComponentModel.Browsable(false)]
	[Ixtarex.Engine.Component("Game Specific/Pathfinding/Build Area Status", false)]
	public class BuildAreaStatusComponent : GridFieldComponent<BuildAreaStatus>
	{
		[DoNotSerialize, System.ComponentModel.Browsable(false)]
		public override bool Editable { get { return false; } }

		public Color ColorBuildable { get; set; }
		public Color ColorValid { get; set; }
		public Color ColorInvalid { get; set; }
		public Color ColorWalkableOnly { get; set; }
		/// <summary>
		/// Seconds for a full fade between alpha 0 and 1; UpdateAlpha divides each frame's delta by
		/// it, so 0.25 with a 0.05 s frame moves alpha by 0.2.
		/// </summary>
		public float FadeTransitionDuration { get; set; }

		/// <summary>
		/// Number of cells around the buildable zone in which cells that cannot be built on
		/// but can be walked on are marked as walkable only.
		/// </summary>
		public int WalkableOnlyMaxMargin { get; set; }

		/// <summary>
		/// Obstruction state of each cell, tracking where obstructions overlap.
		/// </summary>
		[DoNotSerialize, System.ComponentModel.Browsable(false)]
		public GridField<BuildAreaOverlapStatus> Overlap { get; private set; }


		public BuildAreaStatusComponent()
		{
			ColorBuildable = new Color(0.8f, 0.8f, 0.8f, 1.0f);
			ColorValid = Color.Green;
			ColorInvalid = Color.Red;
			ColorWalkableOnly = new Color(1.0f, 0.0f, 0.0f, 0.5f);
			FadeTransitionDuration = 0.25f;
			WalkableOnlyMaxMargin = 3;
			// A single Buildable cell at (0,0) gives the field content before OnStart replaces it
			// with the arena.
			using (BeginUpdate())
			{
				Field[0, 0] = BuildAreaStatus.Buildable;
			}

			// Initialize Overlap with a small default contents to allow others
			// to use it (ie: in the editor) even if the object was not started yet
			Overlap = new GridField<BuildAreaOverlapStatus>();
		}

		public override void OnStart()
		{
			GridFieldBounds arenaBounds;

			GridFieldBounds attackBounds;

			// Requires the gameplay root to carry both a PlacementGridComponent and an
			// AttackGridComponent, whose bounds drive everything below.
			GameObject gameRoot = GameplaySceneExtentions.GetGameplay(Scene);

			PlacementGridComponent placementGrid = gameRoot.GetComponent<PlacementGridComponent>();
			arenaBounds = placementGrid.Field.Bounds;
			AttackGridComponent attackGrid = gameRoot.GetComponent<AttackGridComponent>();
			attackBounds = attackGrid.Field.Bounds;

			using (BeginUpdate())
			{
				Field.Clear();
				Field.Reserve(arenaBounds);

				for (int x = arenaBounds.MinX; x <= arenaBounds.MaxX; x++)
				{
					for (int y = arenaBounds.MinY; y <= arenaBounds.MaxY; y++)
					{
						// BuildAreaStatus is binary but PlacementGridComponent could be overriden by a class
						// that contains more states
						Field[x, y] = placementGrid.Field[x, y] == PlacementState.Buildable ? BuildAreaStatus.Buildable : BuildAreaStatus.NonBuildable;
					}
				}

				// Adding a fake BuildArea that accounts for walkable areas on the outskirt of the playArea
				GridFieldBounds walkableBounds = new GridFieldBounds
				{
					MinX = GameMath.Max(attackBounds.MinX, arenaBounds.MinX - WalkableOnlyMaxMargin),
					MaxX = GameMath.Min(attackBounds.MaxX, arenaBounds.MaxX + WalkableOnlyMaxMargin),
					MinY = GameMath.Max(attackBounds.MinY, arenaBounds.MinY - WalkableOnlyMaxMargin),
					MaxY = GameMath.Min(attackBounds.MaxY, arenaBounds.MaxY + WalkableOnlyMaxMargin)
				};

				for (int x = walkableBounds.MinX; x <= walkableBounds.MaxX; x++)
				{
					for (int y = walkableBounds.MinY; y <= walkableBounds.MaxY; y++)
					{
						// Only NonBuildable cells the attack grid marks CanAttack change;
						// Buildable cells inside the margin keep their status.
						if (Field[x, y] == BuildAreaStatus.NonBuildable && attackGrid.Field[x, y] == Attackability.CanAttack)
						{
							Field[x, y] = BuildAreaStatus.NonBuildableAndWalkable;
						}
					}
				}
			}

			// Overlap reserves Field.Bounds after the margin pass, so it spans the same cells as
			// Field; it is a plain GridField, so it is batched with explicit Begin/EndUpdate.
			Overlap.BeginUpdate();
			Overlap.Reserve(Field.Bounds);
			Overlap.SizeLocked = true; // Needed since we use new Grid bounds
			Overlap.EndUpdate();
			// Starts fully transparent, and SetAlpha(0) disables the component until Visible is
			// set to true.
			SetAlpha(0.0f);
		}

		public override void OnUpdate()
		{
			base.OnUpdate();
			// The base update still runs in headless mode; only the fade is skipped.
			if (Scene.Headless)
				return;
			UpdateAlpha(Scene.DeltaTime.Seconds);
		}

		/// <summary>
		/// NonBuildable cells draw transparent, and Occupied cells share the Buildable color, so
		/// occupation is not shown in this palette.
		/// </summary>
		protected override Color GetValueColor(BuildAreaStatus value)
		{
			switch (value)
			{
				case BuildAreaStatus.NonBuildable:
					return Color.Clear;

				case BuildAreaStatus.Buildable:
				case BuildAreaStatus.Occupied:
					return ColorBuildable;

				case BuildAreaStatus.ValidPositionOverlay:
					return ColorValid;

				case BuildAreaStatus.InvalidPositionOverlay:
					return ColorInvalid;

				case BuildAreaStatus.NonBuildableAndWalkable:
					return ColorWalkableOnly;

				default:
					return Color.Magenta; // Invalid palette color
			}
		}

		/// <summary>
		/// Only the two placement overlays use a different texture from every other status.
		/// </summary>
		protected override string GetValueTexture(BuildAreaStatus value)
		{
			switch (value)
			{
				case BuildAreaStatus.ValidPositionOverlay:
				case BuildAreaStatus.InvalidPositionOverlay:
					return "3d/Objects/Textures/DefaultGridFilled.png";

				default:
					return "3d/Objects/Textures/DefaultGrid.png";
			}
		}

		/// <summary>
		/// True when no cell under the area is NonBuildable or walkable only; Occupied and overlay
		/// cells still count as inside. An area covering no cells returns true.
		/// </summary>
		public bool Contains(Rect area)
		{
			GridFieldBounds areaB = GetAreaBounds(area);
			for (int x = areaB.MinX; x < areaB.MaxX; ++x)
			{
				for (int y = areaB.MinY; y < areaB.MaxY; ++y)
				{
					var status = Field[x, y];
					if (status == BuildAreaStatus.NonBuildable || status == BuildAreaStatus.NonBuildableAndWalkable) return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Like Contains but also rejects Occupied cells; overlay cells pass, so a check made while
		/// overlays are painted still sees the underlying cells as free.
		/// </summary>
		public bool IsAreaFree(Rect area)
		{
			GridFieldBounds areaB = GetAreaBounds(area);
			for (int x = areaB.MinX; x < areaB.MaxX; ++x)
				for (int y = areaB.MinY; y < areaB.MaxY; ++y)
				{
					BuildAreaStatus status = Field[x, y];
					if (status == BuildAreaStatus.NonBuildable || status == BuildAreaStatus.Occupied || status == BuildAreaStatus.NonBuildableAndWalkable)
						return false;
				}
			return true;
		}

		/// <summary>
		/// Overlap is a three-state marker, not a count. A second obstruction makes a cell Overlap,
		/// and clearing moves Overlap cells back to Obstructed and Obstructed cells back to Open.
		/// </summary>
		public void SetAreaObstruction(Rect area, bool obstruct)
		{
			GridFieldBounds areaB = GetAreaBounds(area);

			for (int x = areaB.MinX; x < areaB.MaxX; ++x)
			{
				for (int y = areaB.MinY; y < areaB.MaxY; ++y)
				{
					if (obstruct)
					{
						// Any non-Open cell becomes Overlap. Example: after three obstructions a
						// cell is Overlap; one clear makes it Obstructed and a second makes it
						// Open.
						if (Overlap[x, y] == BuildAreaOverlapStatus.Open)
						{
							Overlap[x, y] = BuildAreaOverlapStatus.Obstructed;
						}
						else
						{
							Overlap[x, y] = BuildAreaOverlapStatus.Overlap;
						}
					}
					else
					{
						// Clearing an Open cell leaves it Open.
						if (Overlap[x, y] == BuildAreaOverlapStatus.Obstructed)
							Overlap[x, y] = BuildAreaOverlapStatus.Open;
						else if (Overlap[x, y] == BuildAreaOverlapStatus.Overlap)
							Overlap[x, y] = BuildAreaOverlapStatus.Obstructed;
					}
				}
			}

			// Only update the visual info if we actually affect this BuildArea
			// i.e. if an obstruction is generated outside of it, we don't want the cell to be occupied
			if (area.Overlaps(Area))
			{
				using (BeginUpdate())
				{
					for (int x = areaB.MinX; x < areaB.MaxX; ++x)
					{
						for (int y = areaB.MinY; y < areaB.MaxY; ++y)
						{
							BuildAreaStatus currentState = Field[x, y];
							// Cells that can never be built on are skipped, so obstructions never
							// mark them Occupied.
							if (currentState == BuildAreaStatus.NonBuildable ||
							    currentState == BuildAreaStatus.NonBuildableAndWalkable)
								continue;
							// Clearing sets Buildable only once Overlap shows no obstruction still
							// covers the cell.
							Field[x, y] = (obstruct || Overlap[x, y] != BuildAreaOverlapStatus.Open) ? BuildAreaStatus.Occupied : BuildAreaStatus.Buildable;
						}
					}
				}
			}
		}

		public Vector3 SnapPosition(Vector3 p)
		{
			// Rounds X and Z to the nearest multiple of TileSize and keeps Y; with TileSize 2, X
			// 3.2 becomes round(1.6) * 2 = 4.
			return new Vector3(GameMath.Round(p.X / TileSize) * TileSize, p.Y, GameMath.Round(p.Z / TileSize) * TileSize);
		}

		public Vector3 SnapPositionInsideGridArea(Vector3 p)
		{
			Vector3 v = SnapPosition(p);
			Rect arena = Area;
			v.X = GameMath.Clamp(v.X, arena.X, arena.XMax);
			// The Rect's Y axis maps to world Z.
			v.Z = GameMath.Clamp(v.Z, arena.Y, arena.YMax);
			return v;
		}

		public void SetValidity(Rect area)
		{
			SetValidity(new System.Collections.Generic.List<Rect> { area });
		}

		/// <summary>
		/// Paints the same overlays as SetValidity, but the caller chooses validity instead of
		/// having it checked with IsAreaFree.
		/// </summary>
		public void ForceValidity(System.Collections.Generic.List<Rect> areas, bool isValid)
		{
			using (BeginUpdate())
			{
				BuildAreaStatus newState = GetNewBuildAreaStatus(isValid);

				foreach (var area in areas)
				{
					GridFieldBounds areaB = GetAreaBounds(area);
					for (int x = areaB.MinX; x < areaB.MaxX; ++x)
						for (int y = areaB.MinY; y < areaB.MaxY; ++y)
							if (Field[x, y] == BuildAreaStatus.Buildable)
								Field[x, y] = newState;
				}
			}
		}

		public void SetValidity(System.Collections.Generic.List<Rect> areas)
		{
			// Validity is decided across all areas before any write, so one blocked area paints
			// every area with the invalid overlay.
			BuildAreaStatus newState = GetNewBuildAreaStatus(areas.TrueForAll(x => IsAreaFree(x)));

			using (BeginUpdate())
			{
				foreach (var area in areas)
				{
					GridFieldBounds areaB = GetAreaBounds(area);
					for (int x = areaB.MinX; x < areaB.MaxX; ++x)
						for (int y = areaB.MinY; y < areaB.MaxY; ++y)
							if (Field[x, y] == BuildAreaStatus.Buildable)
								Field[x, y] = newState;
				}
			}
		}

		public void UnsetValidity(Rect area)
		{
			UnsetValidity(new System.Collections.Generic.List<Rect> { area });
		}

		/// <summary>
		/// Only overlay cells revert to Buildable; because overlays are painted only on Buildable
		/// cells, Occupied cells are never touched.
		/// </summary>
		public void UnsetValidity(System.Collections.Generic.List<Rect> areas)
		{
			using (BeginUpdate())
			{
				foreach (var area in areas)
				{
					GridFieldBounds areaB = GetAreaBounds(area);
					for (int x = areaB.MinX; x < areaB.MaxX; ++x)
						for (int y = areaB.MinY; y < areaB.MaxY; ++y)
							if (Field[x, y] == BuildAreaStatus.ValidPositionOverlay || Field[x, y] == BuildAreaStatus.InvalidPositionOverlay)
								Field[x, y] = BuildAreaStatus.Buildable;
				}
			}
		}

		/// <summary>
		/// Min is the floor of the near edge and Max the ceiling of the far edge, used by callers
		/// as an exclusive limit. With TileSize 2, X 1 and width 4 give floor(0.5) = 0 and
		/// ceil(2.5) = 3, so cells 0 to 2.
		/// </summary>
		public GridFieldBounds GetAreaBounds(Rect area)
		{
			GridFieldBounds areaB;
			areaB.MinX = GameMath.FloorInt(area.X / TileSize);
			areaB.MinY = GameMath.FloorInt(area.Y / TileSize);
			areaB.MaxX = GameMath.CeilInt(area.XMax / TileSize);
			areaB.MaxY = GameMath.CeilInt(area.YMax / TileSize);
			return areaB;
		}

		private Rect Area
		{
			get
			{
				GridFieldBounds bounds = Field.Bounds;
				// Field.Bounds is inclusive, hence the +1: MinX 0, MaxX 9 and TileSize 2 give X 0
				// and width 20.
				return new Rect(bounds.MinX * TileSize, bounds.MinY * TileSize, ((bounds.MaxX - bounds.MinX) + 1) * TileSize, ((bounds.MaxY - bounds.MinY) + 1) * TileSize);
			}
		}

		static private BuildAreaStatus GetNewBuildAreaStatus(bool isValid)
		{
			return (isValid) ? BuildAreaStatus.ValidPositionOverlay : BuildAreaStatus.InvalidPositionOverlay;
		}

		#region ALPHA

		private float currentAlpha = 0.0f;
		private float targetAlpha = 0.0f;

		/// <summary>
		/// Reports the target, not the current alpha. Showing also enables the component so the
		/// fade can run; hiding leaves disabling to SetAlpha once alpha reaches 0.
		/// </summary>
		public bool Visible
		{
			get { return targetAlpha > 0.0f; }
			set
			{
				targetAlpha = value ? 1 : 0;
				if (value && !Enabled)
					Enabled = true;
			}
		}

		private void UpdateAlpha(float dt)
		{
			if (currentAlpha != targetAlpha)
			{
				// Steps toward the target by dt / FadeTransitionDuration; because targets are 0 or
				// 1, Clamp01 stops any overshoot on the last step.
				float newAlpha = GameMath.Clamp01(currentAlpha + GameMath.Sign(targetAlpha - currentAlpha) * dt / FadeTransitionDuration);
				SetAlpha(newAlpha);
			}
		}

		private void SetAlpha(float value)
		{
			// In headless mode nothing is rendered, but currentAlpha is still tracked so the
			// enable and disable logic behaves the same.
			if (!Scene.Headless)
				Alpha = value;
			currentAlpha = value;
			if (currentAlpha == 0.0f)
				Enabled = false;
		}

		#endregion

		/// <summary>
		/// Starts a batch of field changes that ends (EndUpdate) when the returned scope is
		/// disposed.
		/// </summary>
		new IDisposable BeginUpdate()
		{
			// Each scope pairs this BeginUpdate with one EndUpdate in Dispose, so a using block
			// always closes its batch.
			base.BeginUpdate();
			return new UpdateScope(this);
		}

		class UpdateScope : IDisposable
		{
			readonly BuildAreaStatusComponent owner;

			public UpdateScope(BuildAreaStatusComponent owner)
			{
				this.owner = owner;
			}

			public void Dispose()
			{
				owner.EndUpdate();
			}
		}
	}
}
