/*
 * Runs a ballista building that shoots along one of four axis directions on a fixed-step state
 * machine. OnStart caches gameplay components and measures clearance, the open lane length in
 * front of the building, which sizes both the damage rectangle and the attack-area visual. In
 * OnConstantUpdate, Seek polls for opposing soldiers in DamageArea or a blocking building and
 * calls Fire, which enters Firing. Firing damages each target when the projectile's normalized
 * travel time passes that target's progress, then moves on to Reload, Reloaded and Seek again.
 * Timers scale with SpeedModifierStack and damage with AttackModifierStack, while death, revive,
 * battle-phase and obstruction events reset state or recompute the lane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Buildings/Ballista")]
    [KeepInHeadlessMode]
    public class BallistaComponent : Component, ITakeover, IStunnable, ISlowDown, ITeam, IPowerable, IDPS, IVanguardDataUser
    {
        /// <summary>
        /// Seek only queries the object tracker once updateTimer reaches this interval of three
        /// fixed frames, so scans are throttled rather than run every step.
        /// </summary>
        static private readonly ConstantTime UpdateDelay = ConstantTime.FromFrames(3);
        /// <summary>
        /// Indexed by direction. Neighbouring entries are perpendicular, so (d + 1) % 4 gives the
        /// sideways axis, and even indices lie along X.
        /// </summary>
        private readonly Vector3[] Directions = new Vector3[] { Vector3.Right, Vector3.Back, Vector3.Left, Vector3.Front };
        private readonly Rect[] DamageAreas = new Rect[4];
        /// <summary>
        /// When false, only the target with the lowest progress (the closest) is kept, and the
        /// projectile is aimed at that target instead of at the lane end.
        /// </summary>
        private bool piercing = false;
        /// <summary>
        /// Filled in Seek and consumed during Firing. It is cleared at the end of each shot and on
        /// death, revive and battle-phase changes.
        /// </summary>
        private List<ProgressiveTarget> targetsToDamage = new List<ProgressiveTarget>(64);
        /// <summary>
        /// Used by UpdateClearance to decide whether a lane tile is open; knockBackCostFunc below
        /// validates knockback end points.
        /// </summary>
        private Func<int, int> damageAreaCostFunc = GamePathfindingComponent.MakeCostFunc(0, -1, -1, -1, -1);
        private Func<int, int> knockBackCostFunc = GamePathfindingComponent.MakeCostFunc(-1, -1, -1, -1, -1);


        private ConstantTime attackDelay;

        /// <summary>
        /// Compared with fireDelayTimer, which restarts at each shot, so this is the time from one
        /// shot until Seek resumes. With the defaults, the sprite shows full after 1.5 s and
        /// scanning restarts 5 s after firing.
        /// </summary>
        public float AttackDelay { get { return attackDelay.Seconds; } set { attackDelay = ConstantTime.FromSeconds(value); } }

        private ConstantTime reloadDelay;

        public float ReloadDelay { get { return reloadDelay.Seconds; } set { reloadDelay = ConstantTime.FromSeconds(value); } }

        public float AttackRange { get; set; }

        public float AttackWidth { get; set; }

        public float Damage { get; set; }

        public float KnockBackDistance { get; set; }

        public float KnockBackStunDuration { get; set; }

        public float FirepointOffsetVertical { get; set; }

        public float FirepointOffsetAimDir { get; set; }

        public float ProjectileSpeed { get; set; }

        public string AnimationFull { get; set; }
        public string AnimationEmpty { get; set; }

        [DisplayableParameter("DPS")]
        public float DPS { get; set; }

        [PrePoolAttack(1, 4)]
        public Template ProjectileVisual { get; set; }

        [PrePoolAttack(1, 4)]
        public Template FiringVFX { get; set; }

        [Sound]
        public string FiringSFX { get; set; }

        [Sound]
        public string KnockBackSFX { get; set; }

        public GameSpriteComponent RotatingSprite { get; set; }

        [DoNotSerialize]
        public SpeedModifierStack SpeedModifierStack { get; private set; }
        [DoNotSerialize]
        public ModifierStack<AttackModifier> AttackModifierStack { get; private set; }

        /// <summary>
        /// fireDelayTimer counts from the last shot, updateTimer paces Seek scans, and fireTimer
        /// measures the current projectile's flight.
        /// </summary>
        private ConstantTime fireDelayTimer;
        private ConstantTime updateTimer;
        private ConstantTime fireTimer;

        [System.ComponentModel.Browsable(false)]
        [DoNotSerialize]
        public bool IsDefensive { get; set; }

        /// <summary>
        /// Set when death arrives mid-shot, so the shot can finish before the state becomes Dead.
        /// </summary>
        private bool die;
        /// <summary>
        /// True during results phases; it stops Seek from scanning or firing.
        /// </summary>
        private bool attackOver;

        private AttackPhaseComponent attackPhase;
        private ObjectTrackerComponent objectTracker;
        private ProjectileManagerComponent projectileManager;
        private BuildingComponent building;

        private AttackAreaComponent attackAreaVisual;
        private UpgradeComponent upgrade;
        private BuildAreaStatusComponent buildArea;
        private GamePathfindingComponent pathfinding;

        private Vector3 lastPosition;
        /// <summary>
        /// Length of the open lane beyond the building's front edge, in world units. It grows in
        /// tile steps and is clamped to AttackRange.
        /// </summary>
        private float clearance;
        /// <summary>
        /// Half of building.Area.Width; the lane and the damage progress are measured from this
        /// distance out from the centre.
        /// </summary>
        private float damageAreaOffset;

        enum State
        {
            Idle,
            Seek,
            Firing,
            Reload,
            Reloaded,
            Dead,
            AttackOver
        }

        private State currentState;
        /// <summary>
        /// The setter swaps animations: Firing shows AnimationEmpty, and Idle, Seek and Reloaded
        /// show AnimationFull. Reload, Dead and AttackOver keep whatever is playing, so the empty
        /// look lasts through Reload.
        /// </summary>
        private State CurrentState
        {
            get
            {
                return currentState;
            }
            set
            {
                switch (value)
                {
                    case State.Firing:
                        if (RotatingSprite != null)
                            RotatingSprite.Animation = AnimationEmpty;
                        break;
                    case State.Idle:
                    case State.Seek:
                    case State.Reloaded:
						if (RotatingSprite != null)
							RotatingSprite.Animation = AnimationFull;
                        break;
                    default:
                        break;
                }

                currentState = value;
            }
        }

        private int direction;

        public int Direction
        {
            get
            {
                return direction;
            }
            set
            {
                // Wraps the value into 0..3, so rotating from 3 gives 0. The calls that follow
                // refresh the sprite, the lane and the visual for the new facing.
                direction = value % Directions.Length;
                UpdateSprite();
                UpdateClearance();
                UpdateAttackAreaVisual();
            }
        }

        public BallistaComponent()
        {
            AttackDelay = 5.0f;
            ReloadDelay = 1.5f;
            AttackRange = 100.0f;
            AttackWidth = 10.0f;
            Damage = 500.0f;
            FirepointOffsetVertical = 5.0f;
            FirepointOffsetAimDir = 7.5f;
            ProjectileSpeed = 200.0f;
            AnimationFull = "idle";
            AnimationEmpty = "shot";
            IsDefensive = true;
            KnockBackDistance = 7.0f;
            KnockBackStunDuration = 1.0f;

            SpeedModifierStack = new SpeedModifierStack();
            AttackModifierStack = new ModifierStack<AttackModifier>();
        }

        protected override void OnCreate()
        {
            base.OnCreate();

            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();

            building = GetComponent<BuildingComponent>();
            upgrade = GetComponent<UpgradeComponent>();
            // Applies any Direction set before start, for example from SetData.
            UpdateSprite();

            //start the timer at a random point in the first UpdateDelay
            updateTimer = (float)Scene.Commander.Random.NextDouble() * UpdateDelay;
      
            // OnConstantUpdate has no Idle case, so the ballista leaves Idle only when an upgrade
            // forces Seek or a Battle or DuelBattle phase change sets it.
            CurrentState = State.Idle;

            GameObject gameplay = Scene.GetGameplay();

            attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
            attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
            objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            projectileManager = gameplay.GetComponent<ProjectileManagerComponent>();
            buildArea = gameplay.GetComponent<BuildAreaStatusComponent>();
            pathfinding = gameplay.GetComponent<GamePathfindingComponent>();
            pathfinding.ObstructionChangeEvent += OnObstructionChange;

            GetComponent<HealthComponent>().OnDeathEvent += OnDeath;
            GetComponent<HealthComponent>().OnReviveEvent += OnRevive;
            attackAreaVisual = GetComponent<AttackAreaComponent>();

            attackOver = false;
            lastPosition = GameObject.WorldPosition;

            // Must be set before UpdateClearance, because the tile probes and the lane length are
            // offset by it.
            damageAreaOffset = building.Area.Width / 2.0f;

            // With pathfinding now cached, this walks the tiles. Any earlier call with pathfinding
            // null fell back to the full AttackRange.
            UpdateClearance();
            UpdateAttackAreaVisual();
        }

        public override void OnStop()
        {
            GetComponent<HealthComponent>().OnDeathEvent -= OnDeath;
            GetComponent<HealthComponent>().OnReviveEvent -= OnRevive;

            attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
            pathfinding.ObstructionChangeEvent -= OnObstructionChange;

            // Drops any slow-down modifiers still applied to this ballista.
            SpeedModifierStack.Clear();
        }

        [RPC]
        public bool Rotate()
        {
            // The rotation only happens when Command("Rotate") succeeds; otherwise direction is
            // left unchanged.
            if (!this.Command("Rotate"))
                return false;

            Direction++;

            return true;
        }

        void UpdateSprite()
        {
			if (RotatingSprite != null)
				RotatingSprite.Direction = Directions[direction];
        }

        private void UpdateAttackAreaVisual()
        {
            if (attackAreaVisual != null)
            {
                attackAreaVisual.Direction = Directions[Direction];
                // The visual covers the open lane only, AttackWidth wide, and is centred halfway
                // along it. For example, an offset of 10 and a clearance of 40 put the centre 30
                // units out.
                attackAreaVisual.Size = new Vector2(clearance, AttackWidth);
                attackAreaVisual.Center = GameObject.WorldPosition + Directions[Direction] * (clearance / 2.0f + damageAreaOffset);
            }
        }


        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            SpeedModifierStack.Update(Scene.ConstantDeltaTime);
            AttackModifierStack.Update(Scene.ConstantDeltaTime);

            // While upgrading, the timers do not advance and the state is held at Seek, so
            // scanning resumes once the upgrade ends.
            if (upgrade != null && upgrade.Upgrading)
            {
                if (CurrentState != State.Seek)
                {
                    CurrentState = State.Seek;
                }
            }
            else
            {
                // Both timers advance at the slowed rate; a stack value of 0.5 makes every delay
                // take twice as long.
                updateTimer += Scene.ConstantDeltaTime*SpeedModifierStack.Value;
                fireDelayTimer += Scene.ConstantDeltaTime*SpeedModifierStack.Value;

                switch (CurrentState)
                {
                    case State.AttackOver:
                        {
                            break;
                        }
                    case State.Seek:
                        {
                            if (!attackOver)
                            {
                                if (updateTimer >= UpdateDelay)
                                {
                                    var damageArea = DamageArea;
                                    var blockingBuilding = GetBlockingBuilding();

                                    // A shot needs either a blocking building or at least one
                                    // opposing soldier inside DamageArea. IsDefensive decides
                                    // which side counts as opposing.
                                    if (blockingBuilding != null || objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldier : TrackedObject.DefendingSoldier, damageArea, ObjectTrackerComponent.NotAttackableFilters).Any())
                                    {
                                        foreach (var go in objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldier : TrackedObject.DefendingSoldier, damageArea, ObjectTrackerComponent.NotAttackableFilters))
                                        {
                                            // Progress is the distance from the building centre
                                            // divided by the full lane length, clamped to 0..1.
                                            // With an offset of 10 and a clearance of 40, a
                                            // soldier 25 units away gets 0.5.
                                            float progress = GameMath.Clamp01(Vector3.Distance(GameObject.WorldPosition, go.WorldPosition) / (damageAreaOffset + clearance));

                                            targetsToDamage.Add(new ProgressiveTarget(go, progress));
                                        }

                                        if (!piercing)
                                        {
                                            if (targetsToDamage.Count > 0)
                                            {
                                                var minTarget = MoreLinq.MinBy(targetsToDamage, x => x.Progress);
                                                targetsToDamage.Clear();
                                                targetsToDamage.Add(minTarget);
                                            }
                                        }

                                        if (targetsToDamage.Count > 0 || blockingBuilding != null)
                                        {
                                            Fire();
                                            // Restarting fireDelayTimer here is what times the
                                            // Reload and Reloaded waits.
                                            fireDelayTimer = ConstantTime.Zero;
                                        }
                                    }

                                    // Reset after every scan, whether or not the ballista fired.
                                    updateTimer = ConstantTime.Zero;
                                }
                            }
                            break;
                        }

                    case State.Firing:
                        fireTimer += Scene.ConstantDeltaTime * SpeedModifierStack.Value;

                        // This is elapsed time over the time the projectile needs to reach the
                        // lane end. With a lane of 50 and a speed of 200 that time is 0.25 s, so
                        // after 0.125 s the value is 0.5. A target at progress 0.5 is only hit
                        // once the value is strictly greater.
                        float attackTime = fireTimer.Seconds / ((damageAreaOffset + clearance) / ProjectileSpeed);

                        for (int i = 0; i < targetsToDamage.Count; ++i)
                        {
                            // The Damaged flag makes each target take damage at most once over the
                            // frames of a shot.
                            if (!targetsToDamage[i].Damaged && attackTime > targetsToDamage[i].Progress)
                            {
                                var health = targetsToDamage[i].Health;
                                
                                if (health.Alive)
                                {
                                    targetsToDamage[i].Damaged = true;
                                    health.Damage(Damage*AttackModifierStack.Value, IsDefensive, DamageOrigin.Ballista);
                                }

                                // Knockback applies only to targets that survive the hit.
                                if (health.Alive)
                                {
                                    var soldier = targetsToDamage[i].Target.GetComponent<SoldierComponent>();
                                    if (soldier != null)
                                    {
                                        Vector3 start = soldier.GameObject.WorldPosition;
                                        Vector3 right = Directions[(direction + 1) % 4];

                                        // Signed sideways offset of the soldier from the
                                        // ballista's centre line.
                                        float distanceDeviation = (soldier.GameObject.WorldPosition - GameObject.WorldPosition).Dot(right);

                                        // The soldier is pushed KnockBackDistance along the firing
                                        // direction, plus half its sideways offset further
                                        // outward. An offset of 4 adds 2 units to the side,
                                        // spreading soldiers away from the lane centre.
                                        Vector3 end = start + KnockBackDistance * Directions[direction] + 0.5f * distanceDeviation * right;

                                        if (pathfinding.IsPositionValid(end, knockBackCostFunc) && soldier.CanBeKnockbacked)
                                        {
                                            soldier.Knockback(end);
                                            soldier.WaitFor(ConstantTime.FromSeconds(KnockBackStunDuration));
                                        }

                                        // The sound plays at the computed end point whether or not
                                        // the knockback was allowed.
                                        if (!string.IsNullOrEmpty(KnockBackSFX))
                                            VoxManager.PlaySound(KnockBackSFX, end);
                                    }
                                }
                            }
                        }

                        // The shot is complete once the projectile would reach the lane end. The
                        // blocking building is looked up again at this moment and takes one hit.
                        if (attackTime >= 1.0f)
                        {
                            var building = GetBlockingBuilding();
                            if (building != null)
                            {
                                var health = building.GetComponent<HealthComponent>();
                                if (health != null && health.Alive)
                                    health.Damage(Damage*AttackModifierStack.Value, IsDefensive, DamageOrigin.Ballista, building.WorldPosition);
                            }

                            // A death deferred during firing is applied now instead of starting a
                            // reload.
                            if (die)
                            {
                                CurrentState = State.Dead;
                                die = false;
                            }
                            else
                                CurrentState = State.Reload;

                            targetsToDamage.Clear();
                        }
                        break;
                    case State.Reload:
                        if (fireDelayTimer >= reloadDelay)
                            CurrentState = State.Reloaded;
                        break;
                    case State.Reloaded:
                        if (fireDelayTimer >= attackDelay)
                            CurrentState = State.Seek;
                        break;
                }
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.Headless) return;

            // The lane and the visual are recomputed only when the object has actually moved.
            if (GameObject.WorldPosition != lastPosition)
            {
                UpdateClearance();
                UpdateAttackAreaVisual();
                lastPosition = GameObject.WorldPosition;
            }
        }

        void Fire()
        {
            Vector3 firePoint = GameObject.WorldPosition + FirepointOffsetVertical * Vector3.Up + FirepointOffsetAimDir * Directions[Direction];
            // The default aim point is the lane end, damageAreaOffset + clearance from the centre.
            Vector3 targetPosition = GameObject.WorldPosition + (damageAreaOffset + clearance) * Directions[Direction];
            // For a single target, aims at the point between the fire point and the lane end at
            // that target's progress.
            if (!piercing && targetsToDamage.Count != 0)
                targetPosition = Vector3.Lerp(firePoint, targetPosition, targetsToDamage[0].Progress);

            projectileManager.ThrowProjectile(new ProjectileManagerComponent.TargetProjectile(
                    GameObject,
                    firePoint,
                    ProjectileVisual,
                    null,
                    IsDefensive,
                    DamageOrigin.Ballista,
                    ProjectileSpeed,
                    0f, 0f, 0f, 0f,
                    "",
                    null,
                    targetPosition,
                    null,
                    null));
            if (!Scene.Headless && FiringVFX != null)
                Scene.Root.AddGameObject(FiringVFX, firePoint);

            if (!string.IsNullOrEmpty(FiringSFX))
                VoxManager.PlaySound(FiringSFX, firePoint);

            // The flight timer must restart before entering Firing, or attackTime would carry over
            // from the previous shot.
            fireTimer = ConstantTime.Zero;
            CurrentState = State.Firing;
        }

        GameObject GetBlockingBuilding()
        {
            // Only an attacking ballista can be blocked. It probes 5 units past the lane end, so a
            // lane open up to range (clearance + 5 > AttackRange, for example 105 > 100) finds
            // nothing. A hit counts only if it is a building that is not a trap or resource and
            // either has no ITakeover or reports IsDefensive.
            if (!IsDefensive)
            {
                if (clearance + 5.0f <= AttackRange)
                {
                    var building = objectTracker.GetObjectAt(GameObject.WorldPosition + (damageAreaOffset + clearance + 5.0f) * Directions[Direction]);
                    if (building != null)
                    {
                        var buildingComp = building.GetComponent<BuildingComponent>();
                        if (buildingComp != null
                            && buildingComp.BuildingType != BuildingComponent.Category.Trap && buildingComp.BuildingType != BuildingComponent.Category.Resource)
                        {
                            var takeover = building.AllComponents.FirstOrDefault(x => x is ITakeover) as ITakeover;
                            if (takeover == null || takeover.IsDefensive)
                            {
                                return building;
                            }
                        }
                    }
                }
            }

            return null;
        }

        private void OnDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            targetsToDamage.Clear();

            // Dying mid-shot sets die so the Firing case finishes the shot first; otherwise the
            // state becomes Dead at once.
            if (CurrentState == State.Firing)
                die = true;
            else
                CurrentState = State.Dead;
        }

        private void OnRevive(GameObject go)
        {
            targetsToDamage.Clear();
            CurrentState = State.Idle;
        }

        void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            // Results phases stop the attack. Battle phases restart scanning, and a dead ballista
            // keeps its Dead state in both cases.
            if (newPhase == AttackPhaseComponent.BattlePhase.Results || newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
            {
                targetsToDamage.Clear();
                attackOver = true;
                if (CurrentState != State.Dead)
                    CurrentState = State.Idle;
            }
            else if (newPhase == AttackPhaseComponent.BattlePhase.Battle || newPhase == AttackPhaseComponent.BattlePhase.DuelBattle)
            {
                targetsToDamage.Clear();
                attackOver = false;
                if (CurrentState != State.Dead)
                    CurrentState = State.Seek;
            }
        }

        private Rect DamageArea
        {
            get
            {
                // The rectangle is lane length (clearance + offset) by AttackWidth, with sides
                // picked by axis. Centred on the building and then shifted half a length forward,
                // it spans from the centre to the lane end. Facing Right at the origin with a
                // length of 50 and a width of 10, it covers x 0..50 and z -5..5.
                float width = Direction % 2 == 0 ? clearance + damageAreaOffset : AttackWidth;
                float height = Direction % 2 != 0 ? clearance + damageAreaOffset : AttackWidth;
                return TranslateRect(new Rect(GameObject.WorldPosition.X - width/2.0f, GameObject.WorldPosition.Z - height/2.0f, width, height),
                    (clearance + damageAreaOffset)/2.0f*new Vector2(Directions[Direction].X, Directions[Direction].Z));
            }
        }

        private Rect TranslateRect(Rect rect, Vector2 translation)
        {
            return new Rect(rect.X + translation.X, rect.Y + translation.Y, rect.Width, rect.Height);
        }

        private void UpdateClearance()
        {
            // Without pathfinding the lane is treated as fully open to AttackRange.
            clearance = AttackRange;
            if (pathfinding != null)
            {
                clearance = 0;
                // Two probe lines run a half tile either side of the centre line along the
                // perpendicular axis, and each step tests the middle of the next tile.
                Vector3 start = GameObject.WorldPosition - Directions[(Direction + 1) % 2] * (pathfinding.TileSize / 2);
                Vector3 end = GameObject.WorldPosition + Directions[(Direction + 1) % 2] * (pathfinding.TileSize / 2);
                // Advance while at least one of the tiles containing the points is available
                while (clearance < AttackRange && (pathfinding.IsPositionValid(start + (damageAreaOffset + clearance + pathfinding.TileSize / 2) * Directions[Direction], damageAreaCostFunc)
                    || pathfinding.IsPositionValid(end + (damageAreaOffset + clearance + pathfinding.TileSize / 2) * Directions[Direction], damageAreaCostFunc)))
                {
                    // The clamp stops exactly at range. With a tile of 10 and a range of 25,
                    // clearance goes 0, 10, 20, 25.
                    clearance = GameMath.Clamp(clearance + pathfinding.TileSize ,0, AttackRange);
                }
            }
        }

        private void OnObstructionChange()
        {
            UpdateClearance();
            UpdateAttackAreaVisual();
        }

        public bool CanBeTakenOver
        {
            get { return true; }
        }

        public bool CanStun
        {
            get { return true; }
        }

        /// <summary>
        /// Slow-downs feed SpeedModifierStack, which scales how fast every timer in
        /// OnConstantUpdate advances.
        /// </summary>
        public void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
        {
            SpeedModifierStack.AddModifier(type, speed, duration);
        }

        public void EndSlowDown(SpeedModifier type, float speed)
        {
            SpeedModifierStack.RemoveModifier(type, speed);
        }

        public bool Powerable
        {
            get { return true; }
        }

        /// <summary>
        /// The stack's Value multiplies Damage on every soldier and building hit.
        /// </summary>
        public void PowerUp(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.AddModifier(type, powerUpValue);
        }

        public void PowerDown(AttackModifier type, float powerUpValue)
        {
            AttackModifierStack.RemoveModifier(type, powerUpValue);
        }

        public ModifierStack<AttackModifier> DPSModifier
        {
            get { return AttackModifierStack; }
        }

        /// <summary>
        /// Only the facing is saved. SetData restores it through the Direction setter, so the
        /// sprite and lane refresh too, and it leaves the direction unchanged when no ballista
        /// entry is present.
        /// </summary>
        public VanguardData GetData()
        {
            return new BallistaVanguardData() {Direction = Direction};
        }

        public void SetData(List<VanguardData> data)
        {
            var ballistaData = data.FirstOrDefault(x => x is BallistaVanguardData) as BallistaVanguardData;
            if (ballistaData != null)
            {
                Direction = ballistaData.Direction;
            }
        }

        public class BallistaVanguardData : VanguardData
        {
            public int Direction { get; set; }
        }


        /// <summary>
        /// One soldier hit by the current shot. Health is looked up once at construction, Progress
        /// (0..1) sets when it is hit, and Damaged marks it as done.
        /// </summary>
        private class ProgressiveTarget
        {
            public GameObject Target;
            public HealthComponent Health;
            public float Progress;
            public bool Damaged;

            public ProgressiveTarget(GameObject go, float progress)
            {
                Target = go;
                Health = go.GetComponent<HealthComponent>();
                Damaged = false;
                Progress = progress;
            }

        }
    }

    public class VanguardData
    {
    }
}
