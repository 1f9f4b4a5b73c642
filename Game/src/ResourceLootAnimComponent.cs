/*
 * Moves a looted resource object along a randomized ballistic arc and then destroys it. OnStart
 * picks a launch direction and speed once, and OnUpdate advances position and velocity each frame
 * using the scene's delta time until Duration has elapsed. The emission speeds and MaxAngle are
 * read only in OnStart, while Gravity and Duration are read on every frame.
 */
namespace Game
{
    using System;

    using Ixtarex.Engine;
    using Random = System.Random;

    /// <summary>
    /// Animation of a resource flying out in parabolic trajectory after a building was destroyed (and the resources looted)
    /// </summary>
    [Component("Game Specific/Resources/Resource Loot Anim")]
    public class ResourceLootAnimComponent : Component
    {
        /// <summary>
        /// Shared by all instances, so pieces spawned in the same frame draw different values from
        /// one sequence.
        /// </summary>
        private static Random random = new System.Random();

        private float timer = 0f;

        public float MinEmissionSpeed
        {
            get;
            set;
        }

        public float MaxEmissionSpeed
        {
            get;
            set;
        }

        public Angle MaxAngle
        {
            get;
            set;
        }

        /// <summary>
        /// Emission duration, in seconds
        /// </summary>
        /// <value>The duration.</value>
        public float Duration
        {
            get;
            set;
        }

        public float Gravity
        {
            get;
            set;
        }

        private Vector3 SpawnPos
        {
            get;
            set;
        }

        private Vector3 Velocity
        {
            get;
            set;
        }

        public ResourceLootAnimComponent()
            : base()
        {
            this.MinEmissionSpeed = 40;
            this.MaxEmissionSpeed = 80;
            this.MaxAngle = Angle.FromDegrees(45);
            this.Duration = 1;
            this.Gravity = 60;
        }

        public override void OnStart()
        {
            this.SpawnPos = this.GameObject.WorldPosition;

            // Squaring the uniform sample biases the tilt toward vertical: a sample of 0.5 gives
            // 0.25 × 45° = 11.25°.
            Angle angle = GameMath.Pow((float)random.NextDouble(), 2) * this.MaxAngle;
            // Tilts straight up by the chosen angle around the right axis, then turns that vector
            // about the vertical axis by a random heading between 0 and 360°.
            Vector3 direction = Quaternion.FromAngleAxis(Angle.FromDegrees((float)random.NextDouble() * 360), Vector3.Up)
                              * Quaternion.FromAngleAxis(angle, Vector3.Right)
                              * Vector3.Up;
            // Steeper launches fly faster. With the defaults, the 11.25° tilt gives a ratio of
            // 0.25, so the speed is a quarter of the way from 80 toward 40, which is 70.
            float speed = GameMath.Lerp(this.MaxEmissionSpeed, this.MinEmissionSpeed, angle / this.MaxAngle);

            this.Velocity = speed * direction;
            this.timer = 0f;
        }

        public override void OnUpdate()
        {
            this.timer += this.Scene.DeltaTime.Seconds;
            if (this.timer >= this.Duration)
            {
                this.GameObject.Destroy();
            }
            else
            {
                // Position moves with the velocity from the previous frame before gravity changes
                // it, which is a simple explicit Euler step.
                this.GameObject.WorldPosition += this.Scene.DeltaTime.Seconds * this.Velocity;
                this.Velocity += this.Gravity * this.Scene.DeltaTime.Seconds * Vector3.Down;
            }
        }
    }
}
