/*
 * A card spell that waits a short delay, then drives a ram along Vector3.Front from the object's
 * position, damaging tracked ground targets and killing peasants in the strip it sweeps, and ends
 * with an explosion. OnConstantUpdate runs the WaitStart, Ramming and WaitEnd state machine and
 * does all the damage. OnUpdate only moves the ram model, using its own frame-timed
 * visualProgress. UpdateDamageAreaLength sets the sweep length, which GetPositionAt, the preview
 * and the affected-object query all read. Once the post-effect transition has faded back, the
 * spell destroys its own game object.
 */
using System.Linq;
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode]
    [Component("Game Specific/Spells/Battering Ram Spell", false)]
    internal class BatteringRamSpellComponent : SpellComponent
    {
        [PrePoolAttack(1, 1)]
        public Template BatteringRamTemplate { get; set; }

        [PrePoolAttack(1, 1)]
        public Template SpawnVfx { get; set; }

        [PrePoolAttack(1, 1)]
        public Template ExplosionVfx { get; set; }

        public float ExplosionRadius { get; set; }

        [DisplayableParameter("Damage")]
        public float RamDamage { get; set; }

        [DisplayableParameter("ExplosionDamage")]
        public float ExplosionDamage { get; set; }

        public float ExplosionDamageRatioAtRadius { get; set; }

        [DisplayableParameter("EffectAreaXY")]
        public Vector2 DamageAreaSize { get; set; }

        public float DamageAreaMinLength { get; set; }

        public float BatteringRamLength { get; set; }

        public float RamStartDelay
        {
            get { return ramStartDelay.Seconds; }
            set { ramStartDelay = ConstantTime.FromSeconds(value); }
        }

        public Angle MaxPitch { get; set; }
        public Angle MaxRoll { get; set; }

        public float RammingDuration { get; set; }

        public float WallDamageModifier { get; set; }

        public Curve RammingProgress { get; set; }
        public Curve VerticalPosition { get; set; }

        public Transition PostEffectTransition { get; private set; }

        private enum State
        {
            WaitStart,
            Ramming,
            WaitEnd
        };

        /// <summary>
        /// Every target already processed during this cast, so each one is hit at most once even
        /// though the damage slices are queried again on each fixed step.
        /// </summary>
        private readonly List<GameObject> damaged = new List<GameObject>();

        private ConstantTime ramStartDelay;
        private ObjectTrackerComponent objectTracker;
        private ColorTablePostProcess postEffect;
        private PopulationComponent population;
        /// <summary>
        /// Accumulates fixed-step time in WaitStart until it reaches ramStartDelay.
        /// </summary>
        private ConstantTime timer;
        /// <summary>
        /// Fixed-step sweep fraction that drives damage; visualProgress advances separately per
        /// frame and only positions the ram model.
        /// </summary>
        private float progress;
        private float visualProgress;
        private GameObject ram;
        private State currentState;
        private Quaternion initialRotation;
        /// <summary>
        /// How far the ram travels, which may be shorter than DamageAreaSize.Y; set by
        /// UpdateDamageAreaLength.
        /// </summary>
        private float unobstructedDamageAreaLength;
        private bool isAreaValid;

        public BatteringRamSpellComponent()
        {
            RamDamage = 2500;

            ExplosionRadius = 30;
            ExplosionDamageRatioAtRadius = 0.5f;
            ExplosionDamage = 1000;

            DamageAreaSize = new Vector2(25, 250);
            DamageAreaMinLength = 25;

            RammingDuration = 1.25f;
            BatteringRamLength = 20;
            WallDamageModifier = 3;

            RamStartDelay = 1;

            MaxPitch = Angle.FromDegrees(4);
            MaxRoll = Angle.FromDegrees(7);

            // The curve maps time fraction to distance fraction, so the ram accelerates: at 0.6 of
            // the duration it has covered only 0.3 of the length.
            var progress = new Curve();
            progress.Add(new Vector2(0.0f, 0.0f), CurveInterpolation.Smooth);
            progress.Add(new Vector2(0.12f, 0.01f), CurveInterpolation.Smooth);
            progress.Add(new Vector2(0.6f, 0.3f), CurveInterpolation.Smooth);
            progress.Add(new Vector2(1.0f, 1.0f), CurveInterpolation.Smooth);
            RammingProgress = progress;

            // The ram starts 30 units up and lands at 0.12 of the duration, which is also when
            // RammingProgress starts to move noticeably.
            var verticalPosition = new Curve();
            verticalPosition.Add(new Vector2(0.0f, 30.0f), CurveInterpolation.Smooth);
            verticalPosition.Add(new Vector2(0.12f, 0.0f), CurveInterpolation.Smooth);
            verticalPosition.Add(new Vector2(1.0f, 0.0f), CurveInterpolation.Smooth);
            VerticalPosition = verticalPosition;

            PostEffectTransition = new Transition(0.5f, 0, 1);
        }

        public override void OnStart()
        {
            base.OnStart();

            var gameplay = Scene.GetGameplay();
            this.objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            this.population = gameplay.GetComponent<PopulationComponent>();
            this.postEffect = GetComponent<ColorTablePostProcess>();

            this.PostEffectTransition.CurrentTime = 0;

            this.progress = 0;

            this.currentState = State.WaitStart;

            // The length is recomputed at the real cast position, because an earlier IsValid call
            // may have left a value from a different preview position.
            UpdateDamageAreaLength(GameObject.WorldPosition, gameplay.GetComponent<GamePathfindingComponent>());
        }
        public override void OnUpdate()
        {
            base.OnUpdate();

            // Headless mode never spawns a ram, so none of the visual work applies there.
            if (Scene.Headless) return;

            switch (currentState)
            {
                case State.Ramming:
                    visualProgress += (Scene.DeltaTime.Seconds / RammingDuration).Clamp01();

                    if (ram != null)
                    {
                        // Keeps the ram half its length behind the path point, with the same
                        // offset used at spawn and for the explosion point.
                        ram.WorldPosition = GetPositionAt(visualProgress) - Vector3.Front * (BatteringRamLength / 2) + VerticalPosition.Evaluate(visualProgress) * Vector3.Up;

                        // The wobble comes from Perlin noise sampled by Z, so it changes with
                        // distance travelled; the 100 offset gives roll a different noise sample
                        // than pitch. Multiplying onto initialRotation keeps the wobble from
                        // adding up across frames.
                        ram.WorldRotation =
                            Quaternion.FromAngleAxis(PerlinNoise.Generate(ram.WorldPosition.Z / 30) * MaxPitch, ram.Right) *
                            Quaternion.FromAngleAxis(PerlinNoise.Generate(100 + ram.WorldPosition.Z / 30) * MaxRoll, ram.Front) *
                            initialRotation;
                    }

                    break;
            }

            if (postEffect != null && !PostEffectTransition.IsDone)
            {
                postEffect.Amount = PostEffectTransition.Value;
            }
        }
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (!PostEffectTransition.IsDone)
            {
                PostEffectTransition.CurrentTime += Scene.ConstantDeltaTime.Seconds;
            }

            switch (currentState)
            {
                case State.WaitStart:
                    timer += Scene.ConstantDeltaTime;

                    // With the default one-second delay and a 0.05 s fixed step, the ram appears
                    // on the 20th step.
                    if (timer >= ramStartDelay)
                    {
                        // In headless mode the state still moves on to Ramming, so damage is
                        // applied even though no ram or VFX is created.
                        if (!Scene.Headless)
                        {
                            this.ram = Scene.Root.AddGameObject(BatteringRamTemplate, GameObject.WorldPosition - Vector3.Front * BatteringRamLength / 2f + VerticalPosition.Evaluate(0) * Vector3.Up);
                            initialRotation = ram.WorldRotation;

                            // The spawn effect is placed at ground height under the ram, not at
                            // its raised spawn height.
                            if (SpawnVfx != null) Scene.Root.AddGameObject(SpawnVfx, new Vector3(ram.WorldPosition.X, 0, ram.WorldPosition.Z));
                        }

                        currentState = State.Ramming;
                    }

                    break;

                case State.Ramming:
                    var oldProgress = progress;
                    // With RammingDuration 1.25 and a 0.05 s fixed step, each step adds 0.04, so
                    // the sweep takes 25 steps.
                    progress += (Scene.ConstantDeltaTime.Seconds / RammingDuration).Clamp01();

                    // Only the slice crossed since the previous step is queried; the slices abut,
                    // so the whole strip is covered once.
                    var area = GetDamageArea(oldProgress, progress);
                    // ToList materializes the query before the loop appends to damaged, which the
                    // Where filter reads.
                    foreach (var target in objectTracker.GetAll(TrackedObject.All, area, ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying).Where(x => !damaged.Contains(x)).ToList())
                    {
                        // The target is recorded before the disposed and dead checks, so those
                        // targets are also skipped for the rest of the cast.
                        damaged.Add(target);
                        if (target.IsDisposed()) continue;

                        var health = target.GetComponent<HealthComponent>();
                        if (!health.Alive) continue;

                        var building = target.GetComponent<BuildingComponent>();
                        bool isWall = (building != null && (building.BuildingType == BuildingComponent.Category.Barricade || building.BuildingType == BuildingComponent.Category.Wall || building.BuildingType == BuildingComponent.Category.WallTower));

                        // Barricades, walls and wall towers take RamDamage times
                        // WallDamageModifier, which is 2500 × 3 = 7500 with the defaults.
                        health.Damage(RamDamage * (isWall ? WallDamageModifier : 1), false, DamageOrigin.Card);
                    }

                    if (population != null) population.KillPeasants(area);

                    if (progress >= 1)
                    {
                        // The explosion uses the ram's final position, half a ram length behind
                        // the end of the path.
                        var endPosition = GetPositionAt(1) - Vector3.Front * (BatteringRamLength / 2);
                        if (!Scene.Headless && ExplosionVfx != null) Scene.Root.AddGameObject(ExplosionVfx, endPosition);
                        if (ram != null)
                        {
                            ram.Destroy();
                            ram = null;
                        }

                        GameplayLinq.ExplosionDamage(
                            objectTracker.GetAll(TrackedObject.All, endPosition, ExplosionRadius).ToList(),
                            endPosition,
                            ExplosionDamage, ExplosionRadius, ExplosionDamageRatioAtRadius, false, DamageOrigin.Card);

                        // Rebuilds the transition to run from its current value toward 0, which
                        // starts the post-effect fade-out.
                        PostEffectTransition = new Transition(
                            PostEffectTransition.CurrentTime,
                            PostEffectTransition.Value,
                            0.0f);

                        currentState = State.WaitEnd;
                    }
                    break;

                case State.WaitEnd:
                    // OnUpdate stops writing Amount once the transition is done, so the final
                    // value is applied here before the spell destroys itself.
                    if (PostEffectTransition.IsDone)
                    {
                        if (postEffect != null)
                        {
                            postEffect.Amount = PostEffectTransition.Value;
                        }

                        GameObject.Destroy();
                    }
                    break;
            }
        }
        public override void OnStop()
        {
            base.OnStop();
            // If the spell stops mid-sweep, the ram model would otherwise stay in the scene.
            if (ram != null)
            {
                ram.Destroy();
                ram = null;
            }
        }

        /// <summary>
        /// The rectangle is DamageAreaSize.X wide and centred on the cast X, and its Z span is the
        /// ground travelled between t1 and t2. For example, t1 = 0.5 and t2 = 0.6 covers only that
        /// step's advance.
        /// </summary>
        private Rect GetDamageArea(float t1, float t2)
        {
            var position1 = GetPositionAt(t1);
            var position2 = GetPositionAt(t2);
            return new Rect(GameObject.WorldPosition.X - DamageAreaSize.X / 2, position2.Z, DamageAreaSize.X, position1.Z - position2.Z);
        }

        /// <summary>
        /// This is the full strip for a cast at castPosition, laid out on Z the same way as
        /// GetDamageArea.
        /// </summary>
        private Rect GetTotalDamageAreaAt(Vector3 castPosition)
        {
            return new Rect(
                castPosition.X - DamageAreaSize.X / 2,
                castPosition.Z - this.unobstructedDamageAreaLength,
                DamageAreaSize.X, this.unobstructedDamageAreaLength);
        }

        /// <summary>
        /// Samples points along the full DamageAreaSize.Y line and cuts the sweep at the first
        /// sample that is off the pathfinding grid. The result sets both the sweep length and
        /// whether the cast is valid.
        /// </summary>
        private void UpdateDamageAreaLength(Vector3 castPosition, GamePathfindingComponent pathfinding)
        {
            // For example, with a tile size of 5 this gives 250 / 5 / 2 = 25 samples.
            var areaCount = (DamageAreaSize.Y / pathfinding.TileSize / 2f).CeilInt(); // tile have 2 entries
            var totalDirection = castPosition + Vector3.Front * DamageAreaSize.Y;

            for (var areaIndex = 0; areaIndex < areaCount; areaIndex ++)
            {
                var t = (float)areaIndex / (areaCount - 1);
                var position = Vector3.Lerp(castPosition, totalDirection, t);

                if (!pathfinding.IsOnGrid(position))
                {
                    // With a tile size of 5, a first off-grid sample at index 3 gives 30 ≥ 25,
                    // which is valid. Index 2 gives 20, which is invalid, and the length is still
                    // raised to the 25 minimum.
                    var area = areaIndex * pathfinding.TileSize * 2;
                    this.isAreaValid = area >= DamageAreaMinLength;
                    this.unobstructedDamageAreaLength = GameMath.Max(DamageAreaMinLength, area);
                    return;
                }
            }

            this.unobstructedDamageAreaLength = DamageAreaSize.Y;
            this.isAreaValid = true;
        }

        private Vector3 GetPositionAt(float progress)
        {
            var startPosition = GameObject.WorldPosition;
            var endPosition = GameObject.WorldPosition + Vector3.Front * this.unobstructedDamageAreaLength;
            // The curve turns the time fraction into a distance fraction; progress 0.6 over a 250
            // length gives 0.3 × 250 = 75 units.
            return Vector3.Lerp(startPosition, endPosition, RammingProgress.Evaluate(progress));
        }

        public override void ScalePreview(GameObject preview)
        {
            // Scales the preview to the current sweep length, which the most recent IsValid or
            // OnStart call set.
            preview.LocalScale = new Vector3(DamageAreaSize.X, 1, this.unobstructedDamageAreaLength);
        }

        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            var population = objectTracker.GetComponent<PopulationComponent>();
            var area = GetTotalDamageAreaAt(castPosition);

            // Uses the same jumping and flying exclusions as the real damage and adds peasants in
            // the full strip, so the preview matches what the sweep hits.
            return
                objectTracker.GetAll(TrackedObject.All, area, ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying)
            .Concat((population != null ? population.GetPeasants(area) : Enumerable.Empty<GameObject>()));
        }
        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // Recomputing the length here changes the shared state that ScalePreview and
            // GetPositionAt read.
            UpdateDamageAreaLength(castPosition, pathfinding);
            return this.isAreaValid;
        }
    }
}
