/*
 * Applies short oscillating offsets to the camera on the same object, one shake at a time, scaled
 * down as the camera controls zoom further. Shake starts a CameraShake only if none is running.
 * OnUpdate advances each active shake by the frame time, moves the camera by the change in offset
 * since the last frame, and removes shakes whose time has run out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    // Dependenta CameraControls 
    [Component( "Game Specific/Camera/Camera Shake" )]
    public class CameraShakeComponent : Component
    {
        private List<CameraShake> shakes = new List<CameraShake>();

        private CameraComponent currentCamera = null;
        private CameraControlsComponent cameraControls;
        private Range<float> minMaxShakeScale;

        public CameraShakeComponent()
        {
            MinMaxShakeScale = new Range<float>( 0.25f, 1.0f );
        }

        public override void OnStart()
        {
            currentCamera = GetComponent<CameraComponent>();
            cameraControls = GetComponent<CameraControlsComponent>();
        }

        public override void OnUpdate()
        {
            // ZoomRatio 0 gives the Max scale and 1 the Min; with the default 0.25 to 1 range, a
            // ratio of 0.5 gives 0.625.
            float shakeScale = GameMath.Lerp( MinMaxShakeScale.Max, MinMaxShakeScale.Min, cameraControls.ZoomRatio );
            var shakesCompleted = new List<CameraShake>();
            foreach( CameraShake shakex in shakes )
            {
                CameraShake shake = shakex;
                shake.UpdateShake( currentCamera, Scene.DeltaTime, shakeScale );
                if( shake.IsFinished() )
                {
                    shakesCompleted.Add( shake );
                }
            }
            // Finished shakes are removed after the loop because changing the list inside the
            // foreach would throw.
            foreach( CameraShake shakex in shakesCompleted )
            {
                CameraShake shake = shakex;
                shakes.Remove( shake );
            }
        }

        // Nu se mai adauga un shake daca unul e in progress, daca doua camere adauga shakuri diferite
        // in acelasi timp, o sa apara tremuraturi pe ecran.
        public void Shake( CameraShake shake )
        {
            if( shakes.Count == 0 )
            {
                shake.StartShake();
                shakes.Add( shake );
            }
        }

        public Range<float> MinMaxShakeScale
        {
            get
            {
                return minMaxShakeScale;
            }
            set
            {
                minMaxShakeScale = value;
            }
        }

        public class CameraShake
        {
            public Vector2 DirectionalSpeed; // value includes dir (sign)
            public Vector2 DirectionalAmplitude;
            public Time TotalTime;

            private Time timeLeft;
            private Vector2 directionalMaxTime;
            private Vector2 loopPerSeconds;

            public void StartShake()
            {
                timeLeft = TotalTime;
                // Cycles per second: one cycle travels four amplitudes at the given speed, e.g.
                // speed 60 and amplitude 1.5 give 10 cycles per second.
                loopPerSeconds.X = 1.0f / ( 4.0f * DirectionalAmplitude.X / DirectionalSpeed.X );
                loopPerSeconds.Y = 1.0f / ( 4.0f * DirectionalAmplitude.Y / DirectionalSpeed.Y );
                // Active time is the total cut down to whole cycles, so each axis ends on a zero
                // crossing; with 0.3 s at 10.625 cycles per second (period about 0.094 s), Y stops
                // after three cycles, about 0.282 s.
                directionalMaxTime.X = TotalTime.Seconds - TotalTime.Seconds % ( 1.0f / loopPerSeconds.X );
                directionalMaxTime.Y = TotalTime.Seconds - TotalTime.Seconds % ( 1.0f / loopPerSeconds.Y );
            }

            public void UpdateShake( CameraComponent camera, Time deltaTime, float scale )
            {
                // Applying only the change in offset, not an absolute offset, lets the shake add
                // onto other camera movement and leaves the camera near where it started.
                var hpos = scale * Shake( TotalTime - timeLeft );
                // Clamping at zero lets the exact equality in IsFinished be reached.
                timeLeft = Time.FromSeconds( GameMath.Max( ( timeLeft - deltaTime ).Seconds, 0.0f ) );
                var nextHpos = scale * Shake( TotalTime - timeLeft );
                var delta = nextHpos - hpos;
                camera.GameObject.WorldPosition += delta.X * camera.GameObject.Right + delta.Y * camera.GameObject.Up;
            }

            public bool IsFinished()
            {
                return timeLeft == Time.Zero;
            }

            public Vector2 Shake( Time time )
            {
                float t = time.Seconds;
                Vector2 result;
                // A zero amplitude gives an infinite or NaN rate, so that axis is held at
                // zero instead.
                result.X = t >= directionalMaxTime.X || DirectionalAmplitude.X == 0.0f ? 0.0f : DirectionalAmplitude.X * GameMath.Sin( Angle.FromRadians( (float)GameMath.Constants.PI * 2.0f * t * loopPerSeconds.X ) );
                result.Y = t >= directionalMaxTime.Y || DirectionalAmplitude.Y == 0.0f ? 0.0f : DirectionalAmplitude.Y * GameMath.Sin( Angle.FromRadians( (float)GameMath.Constants.PI * 2.0f * t * loopPerSeconds.Y ) );
                return result;
            }
        }
    }
}
