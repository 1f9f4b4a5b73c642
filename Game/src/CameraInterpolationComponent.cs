/*
 * Drives a camera object toward a target position, rotation and field of view over a set time, and
 * can instead make it track a moving object. The move calls (GotoObject, MoveToCamera, MoveCamera,
 * LookAt, ChangeFov) record an origin and target and reset the clock. OnUpdate then advances that
 * clock and eases toward the target each frame. While an object is being followed, OnUpdate moves
 * the camera itself from a short history of positions that would centre that object, and
 * interpolation only changes the field of view. Follow state and interpolation fields are shared,
 * so StopFollow reconciles them before a new move starts.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Ixtarex.Sequences.Scriptable]
    [Component( "Game Specific/Camera/Camera Interpolation" )]
    public class CameraInterpolationComponent : Component
    {      
        private Angle yaw = Angle.Zero;
        private Angle pitch = Angle.Zero;

        private CameraComponent camera;
        public bool Interpolating = false;
        private float interpolationDuration;
        private Vector3 originPosition;
        private Vector3 targetPosition;
        private Quaternion originRotation;
        private Quaternion targetRotation;
        private Angle originFov;
        private Angle targetFov;
        private float interTime;
        private GameObject followTarget;
        private CameraComponent initialCameraTarget;
        /// <summary>
        /// Age limit for recorded follow positions; older entries are dropped each frame before
        /// averaging.
        /// </summary>
        private readonly Time smoothingFollowTime = Time.FromSeconds( 0.35f );
        private float interpolationDurationMultiplier;
        /// <summary>
        /// Pairs of a centring camera position and the scene time it was recorded, oldest first;
        /// filled by FollowObject and OnUpdate, emptied by StopFollow.
        /// </summary>
        private Queue<KeyValuePair<Vector3, Time>> positionQueue = new Queue<KeyValuePair<Vector3, Time>>( 20 );

        public CameraComponent InitialCameraTarget
        {
            get
            {
                return initialCameraTarget;
            }
            set
            {
                initialCameraTarget = value;
            }
        }

        /// <summary>
        /// Seconds that GotoObject and MoveToCamera copy into interpolationDuration; MoveCamera,
        /// LookAt and ChangeFov take their time as an argument instead.
        /// </summary>
        public float InterpolationDuration
        {
            get
            {
                return interpolationDurationMultiplier;
            }
            set
            {
                interpolationDurationMultiplier = value;
            }
        }

        public override void OnStart()
        {
            base.OnStart();
            // Most methods read this camera's FOV or screen rays, so they rely on OnStart having
            // run first.
            camera = GetComponent<CameraComponent>();
        }

        public override void OnPostStart()
        {
            base.OnPostStart();
            // A disabled object or component skips the redirect, leaving the pending override
            // unconsumed.
            if( !GameObject.Enabled || !Enabled )
                return;
            RedirectionComponent redirection = Scene.GetGlobalComponent<RedirectionComponent>();
            if( redirection != null && redirection.HasOverride )
            {
                if( InitialCameraTarget != null )
                {
                    // Snapping here first means the LookAt offset below is computed from the
                    // initial target's spot.
                    GameObject.WorldPosition = InitialCameraTarget.GameObject.WorldPosition;
                }
                LookAt( redirection.TransitionTime, redirection.TargetPosition, redirection.TargetFov );
                redirection.UseOverride();
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            if( followTarget != null && !followTarget.IsDisposed() )
            {
                Time now = Scene.TotalTime;
                // Records the position that would put the followed object at screen centre: the
                // current position plus the horizontal offset from the screen-centre ground point
                // to the target.
                positionQueue.Enqueue( new KeyValuePair<Vector3, Time>( GameObject.WorldPosition + HorizontalDeltaToTarget( followTarget.WorldPosition ), now ) );
                // The entry just added is never older than the window, so the queue stays
                // non-empty and Average below always has data.
                while( positionQueue.Count > 0 && positionQueue.Peek().Value < now - smoothingFollowTime )
                    positionQueue.Dequeue();
                var averagedPosition = positionQueue.Average( x => x.Key );
                // Moves half the remaining distance per frame on top of the averaging; e.g. 10
                // units from the average, the camera moves 5 this frame.
                GameObject.WorldPosition = GameMath.Lerp( GameObject.WorldPosition, averagedPosition, 0.5f );
            }

            if( Interpolating )
            {
                interTime += Scene.DeltaTime.Seconds;
                // Clamping lets the last frame land exactly on the target values before
                // Interpolating turns off.
                if( interTime > interpolationDuration )
                {
                    interTime = interpolationDuration;
                    Interpolating = false;
                }
                // A zero duration jumps straight to the target values.
                float g = interpolationDuration > 0f ? interTime / interpolationDuration : 1f;
                // Quartic ease-out, fast at first and slow near the end; at half time g = 1 -
                // 0.5^4 = 0.9375.
                g = 1 - GameMath.Pow( 1 - g, 4f );
                // While following, the follow code owns position and rotation, so only the field
                // of view is blended.
                if( followTarget == null )
                {
                    GameObject.WorldPosition = Vector3.Lerp( originPosition, targetPosition, g );
                    GameObject.WorldRotation = Quaternion.Slerp( originRotation, targetRotation, g );
                }
                targetRotation.ToYawPitch( out yaw, out pitch );
                camera.FOV = Angle.FromRadians( GameMath.Lerp( originFov.Radians, targetFov.Radians, g ) );
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            StopFollow();
        }

        public void GotoObject( GameObject targetObject )
        {
            if( targetObject == null )
                return;
            StopFollow();
            // Yaw and pitch come from the reversed front vector; e.g. a reversed front of (0, 0,
            // 1) gives yaw 0 and pitch 0. Target FOV equals the current FOV, so only the pose
            // changes.
            var forward = -targetObject.Front;
            var yaw = GameMath.Atan2( -forward.X, forward.Z );
            var h = GameMath.Sqrt( forward.X * forward.X + forward.Z * forward.Z );
            var pitch = GameMath.Atan2( -forward.Y, h );

            Interpolating = true;
            interpolationDuration = InterpolationDuration;
            interTime = 0f;
            targetPosition = targetObject.WorldPosition;
            originPosition = GameObject.WorldPosition;
            targetRotation = Quaternion.FromYawPitch( yaw, pitch );
            originRotation = GameObject.WorldRotation;
            originFov = camera.FOV;
            targetFov = camera.FOV;
        }

        public void MoveToCamera( CameraComponent destCamera )
        {
            if( destCamera == null )
                return;
            StopFollow();
            // Same yaw and pitch derivation as GotoObject, but the field of view also blends to
            // the destination camera's.
            var forward = -destCamera.GameObject.Front;
            var yaw = GameMath.Atan2( -forward.X, forward.Z );
            var h = GameMath.Sqrt( forward.X * forward.X + forward.Z * forward.Z );
            var pitch = GameMath.Atan2( -forward.Y, h );

            Interpolating = true;
            interpolationDuration = InterpolationDuration;
            interTime = 0f;
            targetPosition = destCamera.GameObject.WorldPosition;
            originPosition = GameObject.WorldPosition;
            targetRotation = Quaternion.FromYawPitch( yaw, pitch );
            originRotation = GameObject.WorldRotation;
            originFov = camera.FOV;
            targetFov = destCamera.FOV;
        }

        /// <summary>
        /// Target rotation equals the current rotation, so these moves only translate and change
        /// FOV; callers decide whether following stops first.
        /// </summary>
        private void MoveCameraNonSequence( Time transitionTime, Vector3 targetPosition, Angle targetFov )
        {
            Interpolating = true;
            interpolationDuration = transitionTime.Seconds;
            interTime = 0f;
            this.targetPosition = targetPosition;
            originPosition = GameObject.WorldPosition;
            targetRotation = GameObject.WorldRotation;
            originRotation = GameObject.WorldRotation;
            this.targetFov = targetFov;
            originFov = camera.FOV;
        }

        /// <summary>
        /// For each corner of the box, takes the larger of the horizontal angle and the vertical
        /// angle scaled by the aspect ratio, then returns the largest such value over all corners.
        /// </summary>
        public Angle MinFovNeeded( Vector3 cameraPosition, AxisBox3 observableArea )
        {
            // Corner offsets are taken from cameraPosition, but the axes come from the attached
            // camera's current orientation.
            float fov = observableArea.Points
                    .Select( x => x - cameraPosition )
                    .Max( x =>
                            GameMath.Max(
                                GameMath.Abs( Vector3.AngleAroundAxis( camera.GameObject.Front, x, camera.GameObject.Up ).Degrees ),
                                GameMath.Abs( Vector3.AngleAroundAxis( camera.GameObject.Front, x, camera.GameObject.Right ).Degrees ) * camera.AspectRatio ) );
            return Angle.FromDegrees( fov );
        }

        private Vector3 HorizontalDeltaToTarget( Vector3 target )
        {
            // Intersects the screen-centre ray with the horizontal plane through the target;
            // moving the camera by the offset from that hit point to the target, at unchanged
            // rotation, centres the target.
            var plane = Plane.FromPointNormal( target, Vector3.Up );
            var eye = plane.IntersectWithLine( camera.ScreenRatioToWorld( new Vector2( 0.5f, 0.5f ) ) );
            var delta = target - eye;
            return delta;
        }

        #region Sequence functions
        [Ixtarex.Sequences.Scriptable]
        public void MoveCamera( float transitionTime, Vector3 targetPosition, float targetFov )
        {
            StopFollow();
            MoveCameraNonSequence( Time.FromSeconds( transitionTime ), targetPosition, Angle.FromDegrees( targetFov ) );
        }

        [Ixtarex.Sequences.Scriptable]
        public void MoveCamera( float transitionTime, CameraComponent destCamera )
        {
            StopFollow();
            // Only the destination's position and FOV are used; unlike MoveToCamera, its rotation
            // is not copied.
            MoveCameraNonSequence( Time.FromSeconds( transitionTime ), destCamera.GameObject.WorldPosition, destCamera.FOV );
        }

        [Ixtarex.Sequences.Scriptable]
        public void LookAt( float transitionTime, Vector3 targetPosition, float targetFov )
        {
            StopFollow();
            // The target position is chosen so the given point sits at screen centre under the
            // camera's current rotation.
            MoveCameraNonSequence( Time.FromSeconds( transitionTime ), GameObject.WorldPosition + HorizontalDeltaToTarget( targetPosition ), Angle.FromDegrees( targetFov ) );
        }

        [Ixtarex.Sequences.Scriptable]
        public void FollowObject( GameObject gameObject )
        {
            followTarget = gameObject;
            positionQueue.Clear();
            // Prefilling with the current position, timestamped evenly from now - 0.35 s to now -
            // 0.35/15 s, makes the first averages start where the camera is instead of jumping.
            const int max = 15;
            if( followTarget != null )
            {
                for( int i = 0; i < max; ++i )
                    positionQueue.Enqueue( new KeyValuePair<Vector3, Time>( GameObject.WorldPosition, Scene.TotalTime - (max - i) * smoothingFollowTime / max) );
            }
        }

        [Ixtarex.Sequences.Scriptable]
        public void StopFollow()
        {
            if( followTarget != null )
            {
                // Setting origin and target to the current pose makes an ongoing move hold still
                // rather than jump to a path recorded before following; the FOV blend continues.
                if( Interpolating )
                {
                    originPosition = targetPosition = GameObject.WorldPosition;
                    originRotation = targetRotation = GameObject.WorldRotation;
                }
                followTarget = null;
                positionQueue.Clear();
            }
        }

        [Ixtarex.Sequences.Scriptable]
        public void ChangeFov( float targetFov, float transitionTime )
        {
            // Unlike the other moves this does not stop following, so a followed object keeps
            // being tracked while the FOV changes.
            MoveCameraNonSequence( Time.FromSeconds( transitionTime ), GameObject.WorldPosition, Angle.FromDegrees( targetFov ) );
        }
        #endregion
    }
}
