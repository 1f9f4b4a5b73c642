/*
 * Places this object on the screen-centre ray of the main camera, offset from the ray's floor
 * point back along the ray by a distance that grows linearly with the camera's field of view. The
 * FOV range comes from the camera's CameraControlsComponent and is re-read only when the main
 * camera changes. The position is recomputed only when the camera's position or FOV differs from
 * the values stored at the last recomputation.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
	[Component("Audio/Sound Listener Fake Position")]
	[Scriptable]
	public class SoundListenerFakePositionComponent : Component
	{
	    private CameraComponent currentCamera = null;
	    public float MaxDistanceFromFloor { get; set; }
        public float MinDistanceFromFloor { get; set; }
	    private float deltaFOV;
	    private float minFOV;

        private Vector3 lastCameraPosition;
	    private float lastCameraFOV;

	    public override void OnStart()
	    {
            lastCameraPosition = new Vector3(0, 0, 0);
            // -1 does not match a real FOV, so the first update that has a camera recomputes the
            // position.
            lastCameraFOV = -1.0f;

            base.OnStart();
	    }
        
        public override void OnUpdate()
        {
            if(currentCamera != Scene.MainCamera)
            {
                currentCamera = Scene.MainCamera;

                if (currentCamera != null)
                {
                    var cameraControllerComponent = currentCamera.GameObject.GetComponent<CameraControlsComponent>();
                    deltaFOV = cameraControllerComponent.FovMinMax.Y - cameraControllerComponent.FovMinMax.X;
                    minFOV = cameraControllerComponent.FovMinMax.X;
                }
            }
            
            if (currentCamera != null && (lastCameraPosition != currentCamera.GameObject.WorldPosition || lastCameraFOV != currentCamera.FOV.Degrees))
            {
                Line3 lineScreenCenter = currentCamera.ScreenRatioToWorld(new Vector2(0.5f, 0.5f));

                // Projects the linescreencenter onto the floor plane (easiest way i know)
                Plane floor = Plane.XZ;
                // Despite its name, normal holds the point where the screen-centre ray meets the
                // XZ plane.
                Vector3 normal = floor.IntersectWithLine(lineScreenCenter);


                // We use the camera line to know how far away from the plane we should be, based on the camera's inclination
                Vector3 dir = lineScreenCenter.Start - lineScreenCenter.End;
                dir.Normalize();
                float fov = currentCamera.FOV.Degrees;

                if (fov < minFOV)
                {
                    fov = minFOV;
                } else if (fov > (minFOV + deltaFOV))
                {
                    fov = (minFOV + deltaFOV);
                }
                // Linear map of the clamped FOV onto Min..MaxDistanceFromFloor, e.g. Min 10, Max
                // 30, FOV range 40..60, fov 50 gives 20 * 10 / 20 + 10 = 20.
                float distanceToOrigin = (MaxDistanceFromFloor - MinDistanceFromFloor) * (fov - minFOV) / deltaFOV + MinDistanceFromFloor;

                dir *= distanceToOrigin;

                GameObject.WorldPosition = normal + dir;

                // Stored after moving, so an unchanged camera skips the recomputation on later
                // frames.
                lastCameraPosition = currentCamera.GameObject.WorldPosition;
                lastCameraFOV = currentCamera.FOV.Degrees;
            }
        }
	}
}
