/*
 * Mesh component whose binding ignores the given node and creates a cube node on its GameObject.
 */
using System;

namespace Ixtarex.Engine
{
	[Component("Graphics/Cube Mesh", false)]
	public class CubeMeshComponent : MeshComponent
	{
		protected override void BindToSceneNode(IntPtr sceneNode)
		{
			this.BindToNewSceneNodeCube(((INativeReference)this.GameObject).Self);
		}
	}
}
