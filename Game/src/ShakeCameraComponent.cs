/*
 * When started, builds one camera shake from this component's speed, amplitude and duration and
 * hands it to the CameraShakeComponent on the build or attack camera, chosen by the current phase.
 */
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component( "Game Specific/Camera/Shake Camera" )]
    public class ShakeCameraComponent : Component
    {
        public Vector2 DirectionalSpeed { get; set; }
        public Vector2 DirectionalAmplitude { get; set; }
        public Time TotalTime { get; set; }

        public ShakeCameraComponent()
        {
            // These defaults give 10 cycles per second sideways and 10.625 vertically over 0.3 s.
            DirectionalSpeed = new Vector2( 60.0f, 85.0f );
            DirectionalAmplitude = new Vector2( 1.5f, 2.0f );
            TotalTime = Time.FromSeconds( 0.3f );
        }

        public override void OnStart()
        {
            var global = Scene.GetGlobalComponent<PhaseComponent>();
            var phase = global.CurrentPhase;

            var cameraObjName = phase == PhaseComponent.Phase.Build ? "BuildCameraObject" : "AttackCameraObject";
            var cameraName = phase == PhaseComponent.Phase.Build ? "BuildCamera" : "AttackCamera";

            var camera = Scene.Root.GetChildByName( cameraObjName ).GetChildByName( cameraName ).GetComponent<CameraControlsComponent>();
            // Does nothing if the camera lacks a shake component or the duration is zero; if a
            // shake is already running there, Shake ignores this one.
            if( camera == null || camera.GameObject.GetComponent<CameraShakeComponent>() == null || TotalTime == Time.Zero )
                return;

            var shake = new CameraShakeComponent.CameraShake {
                DirectionalSpeed = DirectionalSpeed,
                DirectionalAmplitude = DirectionalAmplitude,
                TotalTime = TotalTime
            };
            camera.GameObject.GetComponent<CameraShakeComponent>().Shake( shake );
        }
    }
}
