/*
 * A hidden trap that polls for attacking soldiers in range in the attack phase. On finding one, or
 * on its own death while still ready, it reveals itself, and after ExplosionDelay it damages every
 * soldier in range. The state moves Ready, Triggered, Deployed inside OnConstantUpdate and never
 * leaves Deployed unless OnStart resets it. One shared timer drives both the poll interval and the
 * fuse, and it advances scaled by the slow-down stack, so ISlowDown callers stretch both. Damage
 * is applied even when headless, while the fuse object, explosion effect, sound and reveal bounce
 * are skipped there.
 */
using System;
using System.Linq;
using Ixtarex.Util;
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Game
{
    [Component("Game Specific/Buildings/Explosive Trap", false)]
    [KeepInHeadlessMode(true)]
    public class ExplosiveTrapComponent : Component, ISlowDown
    {
        private ConstantTime explosionDelay;

        [DisplayableParameter("TrapDamage")]
        public float Damage { get; set; }

        /// <summary>
        /// Poll interval for the Ready state: the area search runs at most once per three constant
        /// frames.
        /// </summary>
        ConstantTime updateDelay = ConstantTime.FromFrames(3);
        public float ExplosionDelay
        {
            get { return explosionDelay.Seconds; }
            set { explosionDelay = ConstantTime.FromSeconds(value); }
        }

        public float ExplosionRange { get; set; }

        [PrePoolAttack(1, 5)]
        public Template ExplosionTemplate { get; set; }

        [PrePoolAttack(1, 5)]
        public Template FuseTemplate { get; set; }
        [Sound]
        public string ExplosionSfx { get; set; }

        public float bounceProgress = 0f;
        public float RevealBounceHeight { get; set; }
        public float RevealBounceScale { get; set; }
        public float RevealBounceDuration { get; set; }
        /// <summary>
        /// World position captured at trigger time that the reveal bounce lifts from and returns
        /// to.
        /// </summary>
        public Vector3 bounceStartPosition;

        public float RevealBlinkIntensity { get; set; }

        public GameObject RevealBounceObject { get; set; }

        private BuildingComponent building;
        private ObjectTrackerComponent objectTracker;

        ConstantTime updateTimer;

        private State state;


        List<MeshComponent> meshes;
        HealthComponent health;
        GameObject fuse;

        ColorOverlayHandlerComponent overlayHandler;

        [DoNotSerialize]
        public SpeedModifierStack SpeedModifierStack { get; private set; }

        public ExplosiveTrapComponent()
        {
            Damage = 50;
            ExplosionDelay = 0.1f;
            RevealBounceHeight = 10;
            RevealBounceScale = 2;
            RevealBounceDuration = 0.5f;
            RevealBlinkIntensity = 2;
            SpeedModifierStack = new SpeedModifierStack();
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();

            ResetState();

            building = GetComponent<BuildingComponent>();
            overlayHandler = GetComponent<ColorOverlayHandlerComponent>();

            var gm = Scene.GetGameplay();
            objectTracker = gm.GetComponent<ObjectTrackerComponent>();

            meshes = GameObject.AllComponents.OfType<MeshComponent>().ToList();

            health = GameObject.GetComponent<HealthComponent>();

            if (health != null)
            {
                health.OnDeathEvent += OnDeath;
            }

            var phase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;

            // The trap only ticks in the attack phase, while the meshes and collider below are
            // active only in the build phase.
            Enabled = phase == PhaseComponent.Phase.Attack;

            if (meshes != null)
            {
                // Despite the name, true in the build phase, so meshes are shown while building
                // and hidden in the attack phase until Trigger shows them again.
                var invisible = phase == PhaseComponent.Phase.Build;

                foreach (var mesh in meshes)
                {
                    mesh.Enabled = invisible;
                }
            }

            GetComponent<AxisBoxColliderComponent>().Enabled = phase == PhaseComponent.Phase.Build;

            if (RevealBounceObject != null)
            {
                RevealBounceObject.LocalPosition = Vector3.Zero;
                RevealBounceObject.LocalScale = Vector3.One;
            }

            ResetState();
        }


        #region WhenDeath

        private void OnDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            if (args.DeadGo == this.GameObject)
            {
                // Only a ready trap reacts to death, so dying after the fuse is lit does not
                // restart it.
                if (state == State.Ready)
                {
                    Trigger();
                }
            }
        }


        #endregion

        private void ResetState()
        {
            state = State.Ready;
            // The timer starts at a random fraction of the three-frame delay, so the first poll
            // comes zero to three frames later and traps started together poll on different
            // frames.
            updateTimer = updateDelay * (float)Scene.Commander.Random.NextDouble();
            bounceProgress = 0;
        }

        private void Trigger()
        {
            state = State.Triggered;
            // Zeroed so the explosion delay is measured from the moment of triggering, not from
            // the last poll.
            updateTimer = ConstantTime.Zero;

            if (meshes != null)
            {
                foreach (var mesh in meshes)
                {
                    mesh.Enabled = true;
                }
            }

            if (!Scene.Headless && FuseTemplate != null)
            {
                fuse = Scene.Root.AddGameObject(FuseTemplate, GameObject.WorldPosition);
            }

            if (overlayHandler != null)
                overlayHandler.AddOverlay(new BlinkOverlay(RevealBlinkIntensity));
            if (RevealBounceObject != null)
                bounceStartPosition = RevealBounceObject.WorldPosition;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            this.SpeedModifierStack.Update(Scene.ConstantDeltaTime);
            // With a stack value of 0.5, the timer advances half as fast, so the default 0.1
            // second fuse takes 0.2 seconds.
            updateTimer += Scene.ConstantDeltaTime * this.SpeedModifierStack.Value;

            switch (state)
            {
                case State.Ready:
                    if (updateTimer >= updateDelay)
                    {
                        // The trigger check looks only for attacking soldiers and passes the
                        // not-attackable filters, while the blast below hits every soldier in
                        // range without filters.
                        if (objectTracker.GetAll(TrackedObject.AttackingSoldier, GameObject.WorldPosition, ExplosionRange, ObjectTrackerComponent.NotAttackableFilters).Any())
                        {
                            Trigger();
                        }

                        // Reset after every poll whether or not it triggered, restarting the
                        // three-frame wait or the fuse from zero.
                        updateTimer = ConstantTime.Zero;
                    }

                    break;
                case State.Triggered:
                    if (updateTimer >= explosionDelay)
                    {
                        List<GameObject> soldiers = objectTracker.GetAll(TrackedObject.AllSoldiers, GameObject.WorldPosition, ExplosionRange).ToList();

                        foreach (GameObject soldier in soldiers)
                        {
                            var healthComponent = soldier.GetComponent<HealthComponent>();
                            if (healthComponent != null)
                                healthComponent.Damage(Damage, true, DamageOrigin.ExplosiveTrap);
                        }

                        updateTimer = ConstantTime.Zero;

                        if (meshes != null)
                        {
                            foreach (var mesh in meshes)
                            {
                                // Meshes are hidden again once the trap has gone off.
                                mesh.Enabled = false;
                            }
                        }

                        if (!Scene.Headless)
                        {
                            if (FuseTemplate != null && fuse != null)
                            {
                                fuse.Destroy();
                                fuse = null;
                            }
                            if (ExplosionTemplate != null)
                            {
                                Scene.Root.AddGameObject(ExplosionTemplate, GameObject.WorldPosition);
                            }

                            if (!String.IsNullOrEmpty(ExplosionSfx))
                            {
                                VoxManager.PlaySound(ExplosionSfx, GameObject.WorldPosition);
                            }
                        }

                        // Deployed is terminal here: OnConstantUpdate does nothing more and
                        // OnUpdate stops bouncing.
                        state = State.Deployed;
                    }
                    break;
                case State.Deployed:
                    break;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.Headless)
            {
                return;
            }

            if (state == State.Triggered && RevealBounceObject != null)
            {
                // Progress follows frame time, not the slowed constant time, clamped to one. With
                // a 0.5 second duration, at 0.25 seconds progress is 0.5 and the sine curve peaks
                // at 1. That gives scale 2 and a lift of 10 with the defaults, and both return to
                // 1 and 0 at the end.
                bounceProgress = GameMath.Clamp01(bounceProgress + Scene.DeltaTime.Seconds / RevealBounceDuration);
                float curve;

                if (RevealBounceObject != null)
                {
                    curve = GameMath.Sin(Angle.FromDegrees(bounceProgress * 180.0f));
                    RevealBounceObject.LocalScale = (1.0f + curve * (RevealBounceScale - 1.0f)) * Vector3.One;
                    RevealBounceObject.WorldPosition = Vector3.Lerp(bounceStartPosition, bounceStartPosition + RevealBounceHeight * Vector3.Up, curve);
                }
            }

        }
        /// <summary>
        /// Adds a modifier to the stack that scales the trap's timer; EndSlowDown removes it by the
        /// same type and speed.
        /// </summary>
        public void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
        {
            SpeedModifierStack.AddModifier(type, speed, duration);
        }
        public void EndSlowDown(SpeedModifier type, float speed)
        {
            SpeedModifierStack.RemoveModifier(type, speed);
        }
        enum State
        {
            Ready,
            Triggered,
            Deployed
        }
    }
}
