/*
 * Shows a building's inner, outer and effect range rings only while the building is selected or
 * previewed for placement. OnStart subscribes to the sibling BuildingPlacementComponent's
 * selection and preview events and starts with the rings hidden, and OnStop unsubscribes. Each
 * time the rings are shown, ResizeRange rescales them from the components on the same object that
 * expose the matching range interface.
 */
using System;
using Ixtarex.Engine;
using System.Linq;


namespace Game
{
	[Component("Game Specific/Buildings/Attack Range", false)]
	public class AttackRangeComponent : Component
	{
		public GameObject InnerRangeVisual { get; set; }
		public GameObject OuterRangeVisual { get; set; }
		public GameObject EffectRangeVisual { get; set; }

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

		/// <summary>
		/// Selection shows the rings and deselection hides them; the selected object passed in is
		/// not compared with this building.
		/// </summary>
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
			if (display == true)
				this.ResizeRange();

			if (InnerRangeVisual != null)
				InnerRangeVisual.Enabled = display;

			if (OuterRangeVisual != null)
				OuterRangeVisual.Enabled = display;

			if (EffectRangeVisual != null)
				EffectRangeVisual.Enabled = display;
		}

		public void ResizeRange()
		{
			if (InnerRangeVisual != null)
			{
				// Only the first component implementing IInnerRange on this object is read.
				IInnerRange innerRange = this.GameObject.Components.FirstOrDefault(x => x is IInnerRange) as IInnerRange;
				// The range value becomes the ring's X and Z scale while Y stays 1, so a range of
				// 6 gives a scale of (6, 1, 6). Without an IInnerRange component, the scale falls
				// back to 1.
				float scale = innerRange != null ? innerRange.InnerRange : 1.0f;
				InnerRangeVisual.LocalScale = new Vector3(scale, 1.0f, scale);
			}

			if (OuterRangeVisual != null)
			{
				IOuterRange outerRange = this.GameObject.Components.FirstOrDefault(x => x is IOuterRange) as IOuterRange;
				// Same rule as the inner ring, using the first IOuterRange component or a scale of
				// 1.
				float scale = outerRange != null ? outerRange.OuterRange : 1.0f;
				OuterRangeVisual.LocalScale = new Vector3(scale, 1.0f, scale);
			}

			if (EffectRangeVisual != null)
			{
				IEffectRange effectRange = this.GameObject.Components.FirstOrDefault(x => x is IEffectRange) as IEffectRange;
				// Same rule again, using the first IEffectRange component or a scale of 1.
				float scale = effectRange != null ? effectRange.EffectRange : 1.0f;
				EffectRangeVisual.LocalScale = new Vector3(scale, 1.0f, scale);
			}
		}
	}
}
