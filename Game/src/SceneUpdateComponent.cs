/*
 * When the scene starts, applies a fixed set of placement changes to one named level, but only if
 * that level is the current one and the global phase is Build. Each template in GameObjectsToAdd
 * is either kept as a single root object at its position or, for building templates in the live
 * PVP scene, stored as building instance data on the player's VanguardComponent. Afterwards each
 * listed existing object is moved to its configured position. All of this work happens once, in
 * OnStart.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
	[Component("Game Specific/Scene Update", false)]
	[KeepInHeadlessMode(true)]
	class SceneUpdateComponent : Component
	{
		public string AffectedScene { get; set; }

		public class TemplateAndPosition
		{
			public Template Template { get; set; }
			public Vector3 Position { get; set; }
		}

		public class GameObjectAndPosition
		{
			public GameObject GameObject { get; set; }
			public Vector3 Position { get; set; }
		}

		/// <summary>
		/// Objects that will be created if not there already
		/// </summary>
		public List<TemplateAndPosition> GameObjectsToAdd { get; set; }

		/// <summary>
		/// Objects that already exist, that will be moved to the specified positions
		/// </summary>
		public List<GameObjectAndPosition> ExistingGameObjectsToMove { get; set; }

		public SceneUpdateComponent()
		{
			GameObjectsToAdd = new List<TemplateAndPosition>();
			ExistingGameObjectsToMove = new List<GameObjectAndPosition>();
		}

		public override void OnStart()
		{
			base.OnStart();

			if(Scene.CurrentLevelPath == AffectedScene && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase ==
				PhaseComponent.Phase.Build)
			{
				VanguardComponent liveVanguard = null;
				// liveVanguard stays null unless the current level is the profile's LivePVPScene
				// and a player exists, and that null sends every template down the plain
				// scene-object path below.
				if (Scene.CurrentLevelPath == Scene.GetGlobalComponent<ProfileComponent>().LivePVPScene) { liveVanguard = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<VanguardComponent>() : null; }
				foreach (var template in GameObjectsToAdd)
				{
					bool containsBuildingComponent = template.Template.Components.Any(x => x.ComponentType == typeof(BuildingComponent)); 
					// A building template the player already has is not duplicated: only its first
					// recorded instance is repositioned, and if it has no instances nothing
					// changes.
					if (liveVanguard != null && containsBuildingComponent && liveVanguard.Buildings.Any(x => x.Template == template.Template))
					{
						VanguardComponent.BuildingData data = liveVanguard.Buildings.FirstOrDefault(x => x.Template == template.Template);
						if (data.Instances.Count > 0)
						{
							data.Instances[0].Position = template.Position;
						}
					}
					else
					{
						// Only direct children of the root are searched, matched by template, so
						// an object nested deeper counts as missing and a new one is added.
						var existingGo = Scene.Root.Children.FirstOrDefault(x => template.Template == x.Template);

						if (existingGo == null)
						{
							// In the live PVP scene, building templates become instance data
							// instead of scene objects, which leaves existingGo null so the
							// reposition below is skipped.
							if (liveVanguard == null || !containsBuildingComponent)
							{
								existingGo = Scene.Root.AddGameObject(template.Template, template.Position);
							}
							else
							{
								var data = liveVanguard.GetBuildingData(template.Template);
								data.Instances.Add(new VanguardComponent.BuildingInstanceData()
								{
									Position = template.Position
								});
							}
						}
						
						// Also moves an object that already existed, so a template already present
						// is repositioned rather than added a second time.
						if (existingGo != null)
						{
							existingGo.WorldPosition = template.Position;
						}
					}

				}

				foreach (var goAndPosition in ExistingGameObjectsToMove)
				{
					if (goAndPosition.GameObject != null)
					{
						goAndPosition.GameObject.WorldPosition = goAndPosition.Position;
					}
				}
			}
		}
	}
}
