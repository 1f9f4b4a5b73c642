/*
 * Carries a terrain collision test's outcome: a hit flag, position and terrain UV.
 */
namespace Ixtarex.Engine
{
	public struct TerrainCollisionResult
	{
		public bool Collided;

		public Vector3 Position;

		public Vector2 TerrainUV;
	}
}
