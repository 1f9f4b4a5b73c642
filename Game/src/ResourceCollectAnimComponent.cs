/*
 * Moves this game object between a point in front of the camera and a HUD item's screen location,
 * then destroys it. OnStart reads its tuning from the gameplay ResourcesComponent and places the
 * start point at a fixed depth along the camera-to-object ray. It also picks a random outward push
 * inside a cone around the camera's up axis. Each OnUpdate blends a push path with a direct path
 * to the HUD using curves over the duration. With ReverseAnimation set, the object travels from
 * the HUD out to that point instead, and the HUD feedback plays at the start rather than at the
 * end.
 */
using System;
using Ixtarex.Engine;
using Random = System.Random;

namespace Game
{
    [Component("Game Specific/Resources/Resource Collect Anim")]
    class ResourceCollectAnimComponent : Component
    {
        static int CurrentEmitRegion;
        /// <summary>
        /// Consecutive spawns cycle through the first, third, second and fourth quarter of the
        /// cone, so back-to-back emissions spread apart.
        /// </summary>
        static readonly int[] EmitRegions = { 0, 2, 1, 3 };
        Vector3 worldPosition;
        Vector3 repulsionDistance;
        Vector2 screenSpacePosition;
        /// <summary>
        /// Both the start point and the HUD point are placed at this depth from the camera.
        /// </summary>
        float distanceFromCamera;
        HUDComponent hud;
        static Random random = new Random();
        public ResourcesComponent resources;

        public HUDComponent.HudItem HudItem { get; set; }
        public bool ReverseAnimation { get; set; }
        float Timer { get; set; }

        public ResourceCollectAnimComponent()
        {
            distanceFromCamera = 1000;
        }

        public override void OnStart()
        {
            GameObject gameplay = Scene.GetGameplay();
            hud = gameplay.GetComponent<HUDComponent>();
            resources = gameplay.GetComponent<ResourcesComponent>();

            worldPosition = Scene.MainCamera.GameObject.WorldPosition +
                distanceFromCamera * (GameObject.WorldPosition - Scene.MainCamera.GameObject.WorldPosition).GetNormalized();

            // Stratified value in [0,1). For example, region 2 with a draw of 0.5 gives (0.5+2)/4
            // = 0.625. The next line maps this to 0.625*90-45 = 11.25 degrees for a 90-degree
            // cone.
            float distributedRandom = ((float)random.NextDouble() + EmitRegions[CurrentEmitRegion++ % EmitRegions.Length]) / EmitRegions.Length;
            Angle angle = Angle.FromDegrees(distributedRandom * resources.CollectAnimConeAngle.Degrees - resources.CollectAnimConeAngle.Degrees / 2);
            Vector3 repulsionDirection = Quaternion.FromAngleAxis(angle,Scene.MainCamera.GameObject.Front) *
                (ReverseAnimation ? -Scene.MainCamera.GameObject.Up : Scene.MainCamera.GameObject.Up);
            float magnitude = (float)random.NextDouble() * (resources.CollectAnimSpawnSpeedMinMax.Y - resources.CollectAnimSpawnSpeedMinMax.X) + resources.CollectAnimSpawnSpeedMinMax.X;
            // Speed times duration gives the full push offset. ZoomScale keeps the offset in step
            // with the object's scale.
            this.repulsionDistance = magnitude * ZoomScale.X * repulsionDirection * resources.CollectAnimDuration;

            Timer = 0;
            screenSpacePosition = hud.GetHudLocation(HudItem);
            GameObject.WorldPosition = ReverseAnimation ? HudPosition : worldPosition;
            GameObject.LocalScale = ZoomScale;

            if (ReverseAnimation)
                PlayHudFeedback();
        }

        public override void OnStop()
        {
            hud = null;
            resources = null;
        }

        public override void OnUpdate()
        {
            Timer += Scene.DeltaTime.Seconds;
            // Forward animations trigger the HUD feedback on arrival. Reverse ones already did so
            // in OnStart.
            if (Timer >= resources.CollectAnimDuration)
            {
                if (!ReverseAnimation)
                    PlayHudFeedback();
                GameObject.Destroy();
            }
            else
            {
                float t = Timer / resources.CollectAnimDuration;

                Vector3 repulsion = GameMath.Lerp(StartPosition, StartPosition + repulsionDistance, resources.CollectAnimRepulsion.Evaluate(t));
                Vector3 attraction = GameMath.Lerp(StartPosition, StopPosition, resources.CollectAnimAttraction.Evaluate(t));

                // A mix value of 0 follows the push path, and 1 follows the direct path to
                // StopPosition.
                GameObject.WorldPosition = GameMath.Lerp(repulsion, attraction, resources.CollectAnimMix.Evaluate(t));

                GameObject.LocalScale = resources.CollectAnimScale.Evaluate(t) * ZoomScale;
            }
        }

        Vector3 StartPosition { get { return ReverseAnimation ? HudPosition : worldPosition; } }
        Vector3 StopPosition { get { return ReverseAnimation ? worldPosition : HudPosition; } }

        Vector3 ZoomScale
        {
            get
            {
                // Example: an FOV of 60 gives sqrt of about 7.75 degrees, a tan of about 0.136,
                // and a scale of about 0.82.
                return 6 * GameMath.Tan(Angle.FromDegrees(GameMath.Sqrt(Scene.MainCamera.FOV.Degrees))) * Vector3.One;
            }
        }
        Vector3 HudPosition
        {
            get
            {
                Line3 line = Scene.MainCamera.ScreenRatioToWorld(screenSpacePosition);
                // Recomputed on every read from the screen point captured in OnStart, so the
                // position follows camera movement.
                return line.Start + distanceFromCamera * (line.End - line.Start).GetNormalized();
            }
        }

        void PlayHudFeedback()
        {
            // hud is cleared in OnStop, so after stopping this does nothing.
            if (hud != null)
                hud.PlayItemFeedback(HudItem);
        }
    }
}
