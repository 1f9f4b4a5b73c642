using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	/// <summary>
	/// A spell component affecting DeployNodes, allowing them to spawn units faster for a certain time
	/// </summary>
	[Component("Game Specific/Spells/RapidRespawn Spell"), KeepInHeadlessMode(true)]
	internal class RapidRespawnSpellComponent : SpellComponent
	{
		[PrePoolAttack(1, 5)]
		public Template CastVfx { get; set; }
		[PrePoolAttack(1, 2)]
		public Template CastStartVfx { get; set; }
		[Sound]
		public string CastSfx { get; set; }
		/// <summary>
		/// The color on the overlay when the card is played and we want to stand out some buildings
		/// </summary>
		public Color OverlayColor { get; set; }
		/// <summary>
		/// The multiply of the color on the overlay
		/// </summary>
		public float OverlayMultiply { get; set; }
		/// <summary>
		/// How long it takes for full effect of the overlay
		/// </summary>
		public float OverlayPulseDuration { get; set; }
		/// <summary>
		/// How long it takes to have zero overlay
		/// </summary>
		public float OverlayFadeDuration { get; set; }
		[DisplayableParameter("EffectArea")]
		/// <summary>
		/// The radius of the spell
		/// </summary>
		public float PreviewRadius { get; set; }
		/// <summary>
		/// How many points we remove from the spawner level
		/// </summary>
		public int LevelReduction { get; set; }
		[DisplayableParameter("RespawnReduction")]
		/// <summary>
		/// How many food we remove from the cost of spawning an unit
		/// </summary>
		public int FoodReduction { get; set; }

		/// <summary>
		/// Holds the nodes found at cast time; later casts do not re-query the area.
		/// </summary>
		private IEnumerable<DeployNodeComponent> deploiements = null;
		private List<GameObject> castVfxObjectList;

		/// <summary>
		/// Only one overlay reference is kept: with several nodes in range each call replaces it,
		/// so EndRapidRespawn fades out only the last node's overlay.
		/// </summary>
		private PulsedOverlay overlay;

		/// <summary>
		/// Constructor for the spell. 
		/// </summary>
		public RapidRespawnSpellComponent() : base()
		{
			OverlayColor = new Color(0f, 0f, 0.8f, 1f);
			OverlayMultiply = 1.5f;
			OverlayPulseDuration = 1.5f;
			OverlayFadeDuration = 0.25f;
			PreviewRadius = 20f;
			FoodReduction = 3;
			LevelReduction = 1;
		}

		public override void OnStart()
		{
			base.OnStart();
			// Height is zeroed so the range search is done on the ground plane.
			Vector3 casterPosition = new Vector3(GameObject.WorldPosition.X, 0, GameObject.WorldPosition.Z);
			ObjectTrackerComponent objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();

			deploiements = objectTracker.GetDeployNodesInRange(casterPosition, PreviewRadius);

			castVfxObjectList = new List<GameObject>();
			foreach (DeployNodeComponent depl in deploiements)
			{
				// The cost change is applied even headless; only effects and sound are
				// client-side.
				StartRapidRespawn(depl);
				//Spawn vfx
				if (!Scene.Headless)
					if (CastVfx != null)
						castVfxObjectList.Add(Scene.Root.AddGameObject(CastVfx, depl.GameObject.WorldPosition, options: CreateOptions.None));
			}
			//Spawn area effect
			if (!Scene.Headless)
			{
				if (CastStartVfx != null)
					Scene.Root.AddGameObject(CastStartVfx, GameObject.WorldPosition, options: CreateOptions.None);
				//Spawn SFX
				if (!String.IsNullOrEmpty(CastSfx))
					VoxManager.PlaySound(CastSfx, GameObject.WorldPosition);
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			// Ends visuals only; nothing here restores CostOffset or oldRespawnCost on the nodes.
			EndRapidRespawn();
		}

		//Reduce the respawn cost of the deploy node and add an overlay on its building
		private void StartRapidRespawn(DeployNodeComponent depl)
		{
			if (depl == null)
			{
				return;
			}

			// The current cost is saved on the node before the offset is applied, so the node can
			// go back to it later.
			depl.oldRespawnCost = depl.RespawnCost;
			depl.startTransition();
			// The offset is set to FoodReduction rather than added to, so overlapping casts on one
			// node do not stack.
			depl.CostOffset = FoodReduction;
			ColorOverlayHandlerComponent overlayHandler = depl.GetComponent<ColorOverlayHandlerComponent>();
			if (!Scene.Headless && overlayHandler != null)
			{
				overlay = new PulsedOverlay(OverlayColor, OverlayMultiply, OverlayPulseDuration, OverlayFadeDuration);
				overlayHandler.AddOverlay(overlay);
			}
		}

		//Remove vfx, and fade out overlay on building.
		private void EndRapidRespawn()
		{
			if (castVfxObjectList != null)
			{
				foreach (GameObject obj in castVfxObjectList)
					obj.Destroy();
				castVfxObjectList.Clear();
				// Nulled so a second OnStop does not destroy the same objects again.
				castVfxObjectList = null;
			}
			if (overlay != null)
			{
				// FadeOut is used instead of removing the overlay outright, so the highlight fades
				// over OverlayFadeDuration.
				overlay.FadeOut();

				overlay = null;
			}
		}

		public override void ScalePreview(GameObject preview)
		{
			preview.LocalScale = new Vector3(PreviewRadius, 1f, PreviewRadius);
		}

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			IEnumerable<GameObject> result = objectTracker.GetDeployNodesInRange(castPosition, PreviewRadius).Select(value => value.GameObject);
			return result;
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			IEnumerable<DeployNodeComponent> res = objectTracker.GetDeployNodesInRange(castPosition, PreviewRadius);
			// Casting is allowed only when at least one deploy node lies within PreviewRadius.
			return res.Count() > 0;
		}

		public override bool ShouldSnapTo(GameObject target)
		{
			DeployNodeComponent depl = target.GetComponent<DeployNodeComponent> ();
			return depl != null;
		}
	}
}
