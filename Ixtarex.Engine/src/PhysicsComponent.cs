/*
 * Holds the scene's named collision layers, maps layer names to bit masks, and runs line casts
 * over groups of colliders. Each cast keeps a collider only if the caller's mask ANDed with the
 * collider's own mask is nonzero. The casts differ in which hits they return: the nearest hit, the
 * hit whose collider center lies nearest the line, or every hit.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
	[ComponentAttribute("Global Components/Physics", true), KeepInHeadlessMode(true)]
	public class PhysicsComponent : Component
	{
		/// <summary>
		/// Reserved names sit above the 24 game layers, so Default maps to bit 24 and Adorner to
		/// bit 25.
		/// </summary>
		private static readonly List<string> reservedLayers = new List<string>()
		{
			"Default",
			"Adorner"
		};

		private const int NumGameLayers = 24;
		public const int NoLayersMask = 0;
		public const int AllLayersMask = -1;
		public List<string> CollisionLayers { get; set; }

		public PhysicsComponent()
		{
			CollisionLayers = new List<string>();
		}

		public int DefaultLayerMask
		{
			get { return NameToLayerMask("Default"); }
		}

		/// <summary>
		/// A user layer's bit is its index in the list. Reserved names are tried only when the name
		/// is not in CollisionLayers. Example: with layers [Player, Enemy], Enemy gives 1 &lt;&lt;
		/// 1 = 2, Adorner gives 1 &lt;&lt; 25, and an unknown name gives 0, which no filter
		/// matches.
		/// </summary>
		public int NameToLayerMask(string name)
		{
			int idx = CollisionLayers.IndexOf(name);
			if (idx == -1)
			{
				int reservedLayerIdx = reservedLayers.IndexOf(name);
				idx = reservedLayerIdx != -1 ? reservedLayerIdx + NumGameLayers : -1;
			}
			if (idx == -1)
			{
				return 0;
			}
			return 1 << idx;
		}

		public struct SceneCollisionResult
		{
			public CollisionResult CollisionResult;
			public Component Collider;
			public bool Collided { get { return CollisionResult.Collided; } }
		}

		public static SceneCollisionResult CollideObjectWithLine(GameObject root, Line3 line, int layerMask = AllLayersMask)
		{
			IEnumerable<ICollider> colliders = root.AllActiveComponents.OfType<ICollider>();
            return CollideObjectsWithLine(colliders, line, layerMask);
        }
		/// <summary>
		/// Each hit moves line.End to the hit point, so later colliders are tested only against the
		/// shorter segment. The last stored hit is therefore the nearest one found. A zero-length
		/// segment ends the loop early. With no hit, Collider stays null.
		/// </summary>
		public static SceneCollisionResult CollideObjectsWithLine(IEnumerable<ICollider> colliders, Line3 line, int layerMask = AllLayersMask)
		{
            var sceneResult = new SceneCollisionResult();
			
			CollisionResult result;
			foreach (var collider in colliders)
			{
				if ((layerMask & collider.GetPhysicsLayerMask()) != 0)
				{
					result = collider.CollideWithLine(line);

					if (result.Collided)
					{
						sceneResult.CollisionResult = result;
						sceneResult.Collider = (Component)collider;
						line.End = result.CollisionPoint;
						if ((line.End - line.Start).LengthSq == 0)
							break;
					}
				}
			}

            return sceneResult;
        }

		public static SceneCollisionResult LineIntersectCenterWeighted(IEnumerable<ICollider> colliders, Line3 line, int layerMask)
		{
			SceneCollisionResult sceneResult = new SceneCollisionResult();
			// -1 marks that no hit has been kept yet.
			float minLineDistanceSq = -1;
			
			CollisionResult result;
			foreach(var collider in colliders)
			{
				if ((layerMask & collider.GetPhysicsLayerMask()) != 0)
				{
					// A collider is cast against only when its center is nearer the line than the
					// current best. The winner is the hit collider whose center is closest to the
					// line, not the nearest hit point.
					float lineDistanceSq = line.DistanceSqToPoint(collider.Center);
					if ((minLineDistanceSq < 0) || (lineDistanceSq < minLineDistanceSq))
					{
						result = collider.CollideWithLine(line);

						if (result.Collided)
						{
							sceneResult.CollisionResult = result;
							sceneResult.Collider = (Component)collider;
							minLineDistanceSq = lineDistanceSq;
						}
					}
				}
			}
			if (sceneResult.Collided)
				line.End = sceneResult.CollisionResult.CollisionPoint;
			return sceneResult;
		}

		public static IEnumerable<SceneCollisionResult> CollideAllObjectWithLine(GameObject root, Line3 line, int layerMask = AllLayersMask)
		{
			IEnumerable<ICollider> colliders = root.AllActiveComponents.OfType<ICollider>();
			return CollideAllObjectsWithLine(colliders, line, layerMask);
		}

		/// <summary>
		/// This is an iterator, so nothing runs until it is enumerated. Hits come out in collider
		/// order, and the line is never shortened.
		/// </summary>
		public static IEnumerable<SceneCollisionResult> CollideAllObjectsWithLine(IEnumerable<ICollider> colliders, Line3 line, int layerMask)
		{
			foreach(var collider in colliders)
			{
				if((layerMask & collider.GetPhysicsLayerMask()) != 0)
				{
					CollisionResult result = collider.CollideWithLine(line);

					if (result.Collided)
					{
						yield return new SceneCollisionResult()
						{
							CollisionResult = result,
							Collider = (Component)collider
						};
					}
				}
			}
			yield break;
		}
	}
}
