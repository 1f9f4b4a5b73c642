/*
 * Makes an object bob and pulse by applying a sine offset to its cached start position and a sine
 * factor to its start scale, with a separate amplitude, rate and offset on each axis. OnStart must
 * run before OnUpdate, because it picks the target object and caches its starting values. After
 * that, each update advances the elapsed time and recomputes both values from those cached
 * originals, so errors never build up from frame to frame.
 */
using Ixtarex.Engine;
using GameMath = Ixtarex.Engine.GameMath;

namespace Game
{
    [KeepInHeadlessMode(false)]
    [Component("Game Specific/Utils/Periodic Transform", false)]
    public class PeriodicTransformComponent : Component
    {
        public Vector3 PositionPhase { get; set; }
        public Vector3 PositionAmplitude { get; set; }
        public Vector3 PositionDelay { get; set; }
        public Vector3 ScalePhase { get; set; }
        public Vector3 ScaleAmplitude { get; set; }
        public Vector3 ScaleDelay { get; set; }
        public GameObject AffectedObject { get; set; }

        private Vector3 originalPosition;
        private Vector3 originalScale;
        /// <summary>
        /// The running total of scene delta time, which advances with the scene clock.
        /// </summary>
        private float timeElapsed;

        public override void OnStart()
        {
            // With no target set, the component animates the object it is attached to.
            if (AffectedObject == null)
                AffectedObject = GameObject;

            originalPosition = AffectedObject.LocalPosition;
            originalScale = AffectedObject.LocalScale;
        }

        public override void OnUpdate()
        {
            timeElapsed += Scene.DeltaTime.Seconds;

            Vector3 newPosition = originalPosition + new Vector3(
                Periodic(timeElapsed, PositionAmplitude.X, PositionPhase.X, PositionDelay.X),
                Periodic(timeElapsed, PositionAmplitude.Y, PositionPhase.Y, PositionDelay.Y),
                Periodic(timeElapsed, PositionAmplitude.Z, PositionPhase.Z, PositionDelay.Z));

            // Scale is multiplied by one plus the wave, so an amplitude of 0.2 swings each axis
            // between 0.8 and 1.2 times its original size.
            Vector3 newScale = originalScale * new Vector3(
                1.0f + Periodic(timeElapsed, ScaleAmplitude.X, ScalePhase.X, ScaleDelay.X),
                1.0f + Periodic(timeElapsed, ScaleAmplitude.Y, ScalePhase.Y, ScaleDelay.Y),
                1.0f + Periodic(timeElapsed, ScaleAmplitude.Z, ScalePhase.Z, ScaleDelay.Z));

            AffectedObject.LocalPosition = newPosition;
            AffectedObject.LocalScale = newScale;
        }

        /// <summary>
        /// The sine's argument in radians is phase / TAU * t + delay, so phase sets the rate and
        /// delay is a fixed angle offset, not a time shift. For example, phase = 2 * TAU gives an
        /// angle of 2t, which is one cycle every π seconds.
        /// </summary>
        private float Periodic(float t, float amp, float phase, float delay)
        {
            return amp * GameMath.Sin(Angle.FromRadians((phase / Ixtarex.Util.MathHelper.TAU) * t + delay));
        }
    }
}
