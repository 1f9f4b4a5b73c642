/*
 * Tags each scene node by kind; None, valued zero, is what an unset field holds.
 */
namespace Ixtarex.Engine
{
	public enum SceneNodeType
	{
		None,
		GameObject,
		EmbeddedAnimatorComponent,
		MeshComponent,
		PointLightComponent,
		DirectionalLightComponent,
		LightComponent,
		CameraComponent,
		BillboardComponent,
		ParticleSystemComponent,
		ForceComponent,
		SnapComponent
	}
}
