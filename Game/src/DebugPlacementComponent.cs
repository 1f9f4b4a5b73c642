/*
 * Shows the build area's Overlap grid for debugging, with obstructed cells in yellow and
 * overlapping cells in red. On start it finds the BuildAreaStatusComponent on the gameplay root
 * and copies its Overlap once. It then copies again on every Overlap Changed event until OnStop
 * unsubscribes.
 */
using System;
using Ixtarex.Engine;

namespace Game {
	/// <summary>
	/// Debug For BuildCursor, which shows overlapping Buildings and their Movement blockers.
	/// </summary>
	[Ixtarex.Engine.Component("Game Specific/Pathfinding/Placement Grid Debug", false)]
	public class DebugPlacementComponent : GridFieldComponent<BuildAreaOverlapStatus> {
		private BuildAreaStatusComponent buildArea;

		[DoNotSerialize, System.ComponentModel.Browsable(false)]
		public override bool Editable {
			get {
				return false;
			}
		}

		public DebugPlacementComponent() {
			base.BeginUpdate();
			// try/finally keeps Begin and EndUpdate paired even if the write throws.
			try {
				base.Field[0, 0] = BuildAreaOverlapStatus.Open;
			}
			finally {
				base.EndUpdate();
			}
		}

		public override void OnStart() {
			base.OnStart();
			GameObject gameRoot = GameplaySceneExtentions.GetGameplay(base.Scene);

			buildArea = gameRoot.GetComponent<BuildAreaStatusComponent>();

			RebuildOverlapMesh();

			buildArea.Overlap.Changed += OnBuildAreaChanged;
		}

		/// <summary>
		/// Relies on OnStart having set buildArea.
		/// </summary>
		public override void OnStop() {
			buildArea.Overlap.Changed -= OnBuildAreaChanged;

			base.OnStop();
		}

		protected override Color GetValueColor(BuildAreaOverlapStatus value) {
			switch (value) {
				case BuildAreaOverlapStatus.Open:
					return Color.Clear;

				case BuildAreaOverlapStatus.Obstructed:
					return Color.Yellow;

				case BuildAreaOverlapStatus.Overlap:
					return Color.Red;

				default:
					return Color.Magenta; // Invalid palette color
			}
		}

		protected override string GetValueTexture(BuildAreaOverlapStatus value) {
			return "3d/Objects/Textures/DefaultGridFilled.png";
		}

		public void OnBuildAreaChanged(object caller, EventArgs args) {
			RebuildOverlapMesh();
		}

		private void RebuildOverlapMesh() {
			GridFieldBounds bounds;

			base.BeginUpdate();
			try {
				bounds = buildArea.Overlap.Bounds;
				// The whole Overlap grid is copied on each change, and the size is locked to its
				// inclusive bounds.
				base.Field.Reserve(bounds);
				base.Field.SizeLocked = true;

				for (int y = bounds.MinY; y <= bounds.MaxY; ++y) {
					for (int x = bounds.MinX; x <= bounds.MaxX; ++x) {
						base.Field[x, y] = buildArea.Overlap[x, y];
					}
				}
			}
			finally {
				base.EndUpdate();
			}
		}
	}
}
