/*
 * Runs a wall-based defensive spell: on start it puts a lava effect on every wall building the
 * tracker lists and subscribes to each wall's death and damage events. A wall joins the active set
 * the first time it is damaged from an Army origin. Each constant update builds a box around every
 * wall and finds attacking soldiers that are neither jumping nor flying inside it. While an active
 * wall has such soldiers, the loop animation plays and the spell's shared timer advances, and each
 * active wall hits those soldiers with direct damage plus a burn once per LavaInterval. When the
 * timer reaches TotalLavaDuration, the effects are removed and the spell object is destroyed;
 * OnStop releases sounds, subscriptions and effects.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    /// <summary>
    /// Headless mode keeps this component, so the gameplay part of OnConstantUpdate runs without
    /// rendering, and the sound code checks Scene.Headless itself.
    /// </summary>
    [Ixtarex.Engine.Component("Game Specific/Spells/Lava cascade")]
	[Ixtarex.Engine.KeepInHeadlessMode]
    class LavaCascadeSpellComponent : DefensiveSpellComponent
    {
        Ixtarex.Engine.SoundEmitter castingEmitter;
        /// <summary>
        /// Gates the lava loop sound: OnConstantUpdate starts it only after this is true, which
        /// happens when the casting sound stops or when no casting sound was played.
        /// </summary>
        bool castingSoundFinished;
        /// <summary>
        /// Created once on the first eligible update and released either through the outro hand-off
        /// or in OnStop.
        /// </summary>
        Ixtarex.Engine.SoundEmitter lavaSfxEmitter = null;
        [Ixtarex.Util.Sound]
        public string CastingSFX { get; set; }
        [Ixtarex.Util.Sound]
        public string LavaSFX { get; set; }
        [PrePoolAttack(1, 10)]
        public Ixtarex.Engine.Template LavaVfx { get; set; }
        [Ixtarex.Util.Tweakable]
        public float TotalLavaDuration { get; set; }
        [Ixtarex.Util.Tweakable]
        public float ColliderScaling { get; private set; }
        [Ixtarex.Util.Tweakable]
        public float LavaDamages { get; set; }
        [Ixtarex.Util.Tweakable]
        public float LavaInterval { get; set; }
        [Ixtarex.Util.Tweakable]
        public float LavaBurnDuration { get; set; }
        [Ixtarex.Util.Tweakable]
        public float LavaBurnDamages { get; set; }
        [Ixtarex.Util.Tweakable]
        public float LavaBurnInterval { get; set; }
        [DisplayableParameter("DPS")]
        public float DamageInfo { get; set; }
        /// <summary>
        /// Stays null until the first GetWallsColliders call fills it; entries are removed when a
        /// wall dies.
        /// </summary>
        private List<Ixtarex.Engine.AxisBoxColliderComponent> m_colliderCache; 
        /// <summary>
        /// Maps each wall that was hit by an Army origin to the time accumulated toward its next
        /// lava tick; a wall missing here never damages soldiers.
        /// </summary>
        Dictionary<Ixtarex.Engine.AxisBoxColliderComponent, Ixtarex.Engine.ConstantTime> wallsAttacked;
        /// <summary>
        /// Walls that received the lava effect in OnStart; a wall is removed when the total timer
        /// expires, and the sound logic uses the count.
        /// </summary>
        HashSet<Ixtarex.Engine.AxisBoxColliderComponent> wallsWithLava;
        /// <summary>
        /// Captured in OnStart and reused by every OnConstantUpdate.
        /// </summary>
        ObjectTrackerComponent tracker;

        [Ixtarex.Engine.DoNotSerialize]
        public Ixtarex.Engine.ConstantTime TotalLavaTimer { get; private set; }

        #region Event Listeners

        /// <summary>
        /// Drops the dead wall from the cache and the active map so later updates skip it, and
        /// removes its lava effect.
        /// </summary>
        void OnWallDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            var healthComponent = (HealthComponent)sender;
            var collider = healthComponent.GetComponent<Ixtarex.Engine.AxisBoxColliderComponent>();
            healthComponent.OnDeathEvent -= OnWallDeath;
            healthComponent.OnDamage -= OnWallDamage;
            m_colliderCache.Remove(collider);
            wallsAttacked.Remove(collider);

            var vfxHandler = healthComponent.GetComponent<VfxHandlerComponent>();
            if (vfxHandler != null && LavaVfx != null)
                vfxHandler.Remove(LavaVfx);
        }

        /// <summary>
        /// Detaches itself after the first damage event it receives, so only that event is checked.
        /// HasFlag is true when every flag bit of the event origin is also set in Army; only then
        /// is the wall added, with its tick timer at zero.
        /// </summary>
        void OnWallDamage(object sender, HealthComponent.DamageEventArgs args)
        {
            var healthComponent = (HealthComponent)sender;
            if (wallsAttacked.ContainsKey(healthComponent.GetComponent<Ixtarex.Engine.AxisBoxColliderComponent>()) == false && DamageOrigin.Army.HasFlag(args.Origin))
            {
                wallsAttacked.Add(healthComponent.GetComponent<Ixtarex.Engine.AxisBoxColliderComponent>(), Ixtarex.Engine.ConstantTime.Zero);
            }
            healthComponent.OnDamage -= OnWallDamage;
        }

        /// <summary>
        /// Builds the wall list on the first call only and subscribes to each wall's events at that
        /// moment; later calls return the cached list and ignore the tracker argument, so walls
        /// that appear afterwards are not included.
        /// </summary>
        IEnumerable<Ixtarex.Engine.AxisBoxColliderComponent> GetWallsColliders(ObjectTrackerComponent tracker)
        {
            if (m_colliderCache == null)
            {
                m_colliderCache = tracker.AllBuildings.Where(x => x.GetComponent<BuildingComponent>().BuildingType == BuildingComponent.Category.Wall)
                                                      .Select(x => x.GetComponent<Ixtarex.Engine.AxisBoxColliderComponent>()).ToList();

                foreach (var item in m_colliderCache)
                {
                    var healthComponent = item.GetComponent<HealthComponent>();
                    healthComponent.OnDeathEvent += OnWallDeath;
                    healthComponent.OnDamage += OnWallDamage;
                }
            }

            return m_colliderCache;
        }
        #endregion

        /// <summary>
        /// Both collections must exist before any event handler or update can run, because those
        /// paths access them without null checks.
        /// </summary>
        public LavaCascadeSpellComponent()
        {
            wallsAttacked = new Dictionary<Ixtarex.Engine.AxisBoxColliderComponent, Ixtarex.Engine.ConstantTime>();
            wallsWithLava = new HashSet<Ixtarex.Engine.AxisBoxColliderComponent>();
            TotalLavaTimer = Ixtarex.Engine.ConstantTime.Zero;
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // Pre-pooling happens at creation, ahead of OnStart, where LavaVfx instances are first
            // added to walls.
            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();
            // The timer is reset here, at the start of the run.
            TotalLavaTimer = Ixtarex.Engine.ConstantTime.Epsilon;
            
            // Track each wall and apply the lava VFX
            var gameplay = Scene.GetGameplay();
            tracker = gameplay.GetComponent<ObjectTrackerComponent>();
            foreach (var wall in GetWallsColliders(tracker))
            {
                // The wall is added to the set after this block even when it has no VFX handler,
                // so the set counts walls and not visible effects.
                if (wallsWithLava.Contains(wall) == false)
                {
                    var wallGo = wall.GameObject;
                    var vfxHandler = wallGo.GetComponent<VfxHandlerComponent>();
                    if (vfxHandler != null && LavaVfx != null)
                    {
                        vfxHandler.Add(LavaVfx);
                        var lavaVfxInstance = vfxHandler.GetVfx(LavaVfx);
                        if (lavaVfxInstance != null)
                        {
                            var vfxAnimator = lavaVfxInstance.GameObject.GetComponent<VFXAnimatorComponent>();
                            if (vfxAnimator != null)
                            {
                                // Each effect starts on its intro clip, and the clip is assigned
                                // only when a different clip is playing.
                                var index = vfxAnimator.Animator.GetClipIndex(vfxAnimator.IntroAnimName);
                                if (vfxAnimator.Animator.CurrentClip != index)
                                {
                                    vfxAnimator.Animator.CurrentClip = index;
                                }

                                var wallComponent = wallGo.GetComponent<BuildingComponent>();
                                // Turns the effect 90 degrees about the up axis when the wall's
                                // Size.X is smaller than its Size.Y, so it follows walls oriented
                                // the other way.
                                if (wallComponent != null &&
                                    wallComponent.Size.X < wallComponent.Size.Y)
                                {
                                    vfxAnimator.Animator.GameObject.LocalRotation = Ixtarex.Engine.Quaternion.FromAngleAxis(Ixtarex.Engine.Angle.FromDegrees(90), Ixtarex.Engine.Vector3.Up);
                                }
                            }
                        }
                    }
                    wallsWithLava.Add(wall);
                }
            }
            
            if (Scene.Headless == false &&
                string.IsNullOrEmpty(CastingSFX) == false)
            {
                castingEmitter = Ixtarex.Engine.VoxManager.CreateEmitter(CastingSFX, GameObject.WorldPosition);
                castingEmitter.Play();
                castingEmitter.StateChanged += castingEmitter_StateChanged;
            }
            else
            {
                // With no casting sound to wait for, the lava loop can start on the first update.
                castingSoundFinished = true;
            }
            
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            foreach (var collider in GetWallsColliders(tracker))
            {
                Ixtarex.Engine.Vector2 offset = new Ixtarex.Engine.Vector2(ColliderScaling, ColliderScaling);
                // The query box lies in the XZ plane and grows by ColliderScaling on every side.
                // For example, MinEdge (0,0,0), MaxEdge (2,1,1), world position (10,0,5) and
                // ColliderScaling 1.5 give min (8.5,3.5) and max (13.5,7.5).
                Ixtarex.Engine.Vector2 min = new Ixtarex.Engine.Vector2((collider.MinEdge + collider.GameObject.WorldPosition).X, (collider.MinEdge + collider.GameObject.WorldPosition).Z) - offset;
                Ixtarex.Engine.Vector2 max = new Ixtarex.Engine.Vector2((collider.MaxEdge + collider.GameObject.WorldPosition).X, (collider.MaxEdge + collider.GameObject.WorldPosition).Z) + offset;
                var attackers = tracker.GetAll(TrackedObject.AttackingSoldier, new Ixtarex.Engine.Rect(min, max), ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying).ToList();

                // Once the timer has expired, every wall loses its effect in this same pass;
                // destruction follows at the end of the method.
                if (TotalLavaTimer >= Ixtarex.Engine.ConstantTime.FromSeconds(TotalLavaDuration))
                {
                    var gameObject = collider.GameObject;
                    var vfxHandler = gameObject.GetComponent<VfxHandlerComponent>();
                    if (vfxHandler != null && LavaVfx != null)
                        vfxHandler.Remove(LavaVfx);
                    wallsWithLava.Remove(collider);
                }
                else if (wallsAttacked.ContainsKey(collider) && attackers.Count > 0 && TotalLavaTimer < Ixtarex.Engine.ConstantTime.FromSeconds(TotalLavaDuration))
                {
                    var gameObject = collider.GameObject;
                    var vfxHandler = gameObject.GetComponent<VfxHandlerComponent>();
                    if (vfxHandler != null && LavaVfx != null)
                    {
                        var lavaVfxInstance = vfxHandler.GetVfx(LavaVfx);
                        if (lavaVfxInstance != null)
                        {
                            var vfxAnimator = lavaVfxInstance.GameObject.GetComponent<VFXAnimatorComponent>();
                            if (vfxAnimator != null)
                            {
                                var index = vfxAnimator.Animator.GetClipIndex(vfxAnimator.LoopAnimName);
                                if (vfxAnimator.Animator.CurrentClip != index)
                                {
                                    vfxAnimator.Animator.CurrentClip = index;
                                }
                            }
                        }
                    }

                    // This runs once for each wall that qualifies in the tick, so three walls with
                    // soldiers on them advance the timer by three deltas.
                    TotalLavaTimer += Scene.ConstantDeltaTime;
                }
                else
                {
                    var gameObject = collider.GameObject;
                    var vfxHandler = gameObject.GetComponent<VfxHandlerComponent>();
                    if (vfxHandler != null && LavaVfx != null)
                    {
                        var lavaVfxInstance = vfxHandler.GetVfx(LavaVfx);
                        if (lavaVfxInstance != null)
                        {
                            var vfxAnimator = lavaVfxInstance.GameObject.GetComponent<VFXAnimatorComponent>();
                            if (vfxAnimator != null)
                            {
                                // Walls that are inactive or have no soldiers on them fall back to
                                // the intro clip, assigned on every tick.
                                vfxAnimator.Animator.CurrentClip = vfxAnimator.Animator.GetClipIndex(vfxAnimator.IntroAnimName);
                            }
                        }
                    }
                }
                // The tick timer runs on every update for an active wall, even when no soldiers
                // are present, and the damage loop below then has no targets.
                if (wallsAttacked.ContainsKey(collider))
                {
                    wallsAttacked[collider] = wallsAttacked[collider] + Scene.ConstantDeltaTime;
                    if (wallsAttacked[collider] >= Ixtarex.Engine.ConstantTime.FromSeconds(LavaInterval))
                    {
                        // Subtracting the interval keeps the remainder. With LavaInterval 0.5 and
                        // a delta of 0.2 the timer goes 0.2, 0.4, 0.6, fires, and continues from
                        // 0.1.
                        wallsAttacked[collider] = wallsAttacked[collider] - Ixtarex.Engine.ConstantTime.FromSeconds(LavaInterval);
                        foreach (var attacker in attackers)
                        {
                            var healthComponent = attacker.GetComponent<HealthComponent>();
                            var burn = new HealthComponent.BurnDamage();
                            burn.BurnFrequency = Ixtarex.Engine.ConstantTime.FromSeconds(LavaBurnInterval);
                            burn.BurnTime = Ixtarex.Engine.ConstantTime.FromSeconds(LavaBurnDuration);
                            burn.Damage = LavaBurnDamages;
                            // Each soldier in the box takes LavaDamages at once plus a burn of
                            // LavaBurnDamages every LavaBurnInterval for LavaBurnDuration seconds,
                            // with Card as the damage origin.
                            healthComponent.Damage(LavaDamages, true, DamageOrigin.Card, null, burn, HealthComponent.DamageType.Burning);
                        }
                    }
                }
            }

            if (Scene.Headless == false)
            {
                // The lava loop exists only while some wall keeps the effect and the casting sound
                // is done; when the set empties after expiry, the outro plays.
                if (wallsWithLava.Count > 0 && castingSoundFinished)
                {
                    if (lavaSfxEmitter == null)
                    {
                        lavaSfxEmitter = Ixtarex.Engine.VoxManager.CreateEmitter(LavaSFX, GameObject.WorldPosition);
                        lavaSfxEmitter.PlayVXN("introLoop");
                    }
                }
                else if (lavaSfxEmitter != null)
                {
                    lavaSfxEmitter.PlayVXN("outro");
                    // The emitter is handed to the sound manager so it can finish the outro, and
                    // the field is cleared so OnStop will not stop it.
                    Scene.GetGlobalComponent<Ixtarex.Engine.SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(lavaSfxEmitter);
                    lavaSfxEmitter = null;
                }
            }

            // Destroy the spell once the total lava timer expires
            if (TotalLavaTimer >= Ixtarex.Engine.ConstantTime.FromSeconds(TotalLavaDuration))
            {
                // Destruction comes after the sound handling so the outro is queued in the same
                // tick.
                GameObject.Destroy();
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if (lavaSfxEmitter != null)
            {
                lavaSfxEmitter.Stop(-1.0f);
                lavaSfxEmitter.Dispose();
                lavaSfxEmitter = null;
            }

            if (castingEmitter != null)
            {
                castingEmitter.Stop(-1.0f);
                castingEmitter.Dispose();
                castingEmitter = null;
            }

            // Relies on OnStart having filled the cache; every cached wall is unsubscribed and
            // loses its effect.
            foreach (var collider in m_colliderCache)
            {
                var healthComponent = collider.GetComponent<HealthComponent>();
                healthComponent.OnDeathEvent -= OnWallDeath;
                healthComponent.OnDamage -= OnWallDamage;

                var gameObject = collider.GameObject;
                var vfxHandler = gameObject.GetComponent<VfxHandlerComponent>();
                if (vfxHandler != null && LavaVfx != null)
                    vfxHandler.Remove(LavaVfx);
            }

            // With LavaVfx null, every later LavaVfx check fails, so no effect can be added or
            // removed after the stop.
            LavaVfx = null;
        }

        public override float Progress
        {
            get
            {
                // Reports the share of the duration already used, clamped to 0..1; for example 3
                // of 12 seconds gives 0.25.
                return Ixtarex.Engine.GameMath.Clamp01(TotalLavaTimer.Seconds / TotalLavaDuration);
            }
        }

        public override void ScalePreview(Ixtarex.Engine.GameObject preview)
        {
            // Scales the preview on X and Z only, to match the ColliderScaling margin used by the
            // query box.
            preview.LocalScale = new Ixtarex.Engine.Vector3(ColliderScaling, 1f, ColliderScaling);
        }

        public override IEnumerable<Ixtarex.Engine.GameObject> GetAffectedObjects(Ixtarex.Engine.Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            // The first call fills and subscribes the wall cache that OnStart and the updates then
            // reuse.
            return GetWallsColliders(objectTracker).Select(x => x.GameObject);
        }

        public override bool IsValid(Ixtarex.Engine.Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // A cast is valid when a wall is among the buildings found around the cast position,
            // with ColliderScaling passed as the query size.
            var buildings =  objectTracker.GetAll(TrackedObject.AllBuildings, castPosition, ColliderScaling);
            return buildings.Any(x => x.GetComponent<BuildingComponent>().BuildingType == BuildingComponent.Category.Wall);
        }

        public override bool ShouldSnapTo(Ixtarex.Engine.GameObject target)
        {
            return target.GetComponent<BuildingComponent>().BuildingType == BuildingComponent.Category.Wall;
        }

        private void castingEmitter_StateChanged(object sender, Ixtarex.Engine.SoundEmitter.SoundEmitterStateChangeEventArgs e)
        {
            // Once the casting sound stops, the emitter is handed to the sound manager for
            // disposal and the flag allows the lava loop to start.
            if (e.State == Ixtarex.Engine.SoundEmitter.SoundEmitterStateType.Stopped)
            {
                // cleanup
                castingEmitter.StateChanged -= castingEmitter_StateChanged;
                Scene.GetGlobalComponent<Ixtarex.Engine.SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(castingEmitter);
                castingEmitter = null;
                castingSoundFinished = true;
            }
        }
    }
}
