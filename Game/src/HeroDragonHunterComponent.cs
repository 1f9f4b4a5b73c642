/*
 * Gives a hero soldier a cone-shaped alternate attack and a special flame-arrow attack.
 * DoAttackAlt damages every live enemy inside the cone at once. When not headless, it also queues
 * per-target impact effects that OnUpdate spawns after distance-based delays. StartFlameArrow only
 * plays the event and sound; SpawnFlameArrow restarts the cooldown and hands a FlameArrow to the
 * projectile manager. The arrow flies in a straight line, burning each building and soldier it
 * crosses once, then explodes at its target. The burn color table is resolved on start and on skin
 * change, and the arrow captures it when it is spawned.
 */
namespace Game
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ixtarex.Engine;
    using Random = System.Random;
    using Ixtarex.Util;
    using Game.Ai;
    using Game.Ai.Action;

    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Hero Dragon Hunter")]
    class HeroDragonHunterComponent : SoldierComponent, IFlameArrowShooter
    {
        /// <summary>
        /// Tick length in seconds for flame-arrow burn damage, and the default base delay of
        /// alternate-attack impacts; with the default burn damage of 500 per second each tick deals
        /// 500 * 0.2 = 100 before multipliers.
        /// </summary>
        private const float BurnInterval = 0.2f;

        /// <summary>
        /// Backing fields for the lazily looked-up override effects below; they stay null until a
        /// matching override entry is found.
        /// </summary>
        private Template attackAltProjectileVisual;
        private Template attackAltImpactVfx;
        private Template attackSpecialProjectileVisual;

        /// <summary>
        /// Counts down in OnConstantUpdate and is restarted by SpawnFlameArrow; it is not clamped,
        /// so it can end slightly below zero.
        /// </summary>
        private ConstantTime coolDownTimer;

        /// <summary>
        /// Cached override entry; its name is compared in InitColorTable to decide whether
        /// burnColorTable must be reloaded.
        /// </summary>
        private VFXOverrideComponent.ColorTableOverride colorTableOverride;
        private IColorTable burnColorTable;

        /// <summary>
        /// Only used inside the non-headless branch of DoAttackAlt to scatter impact effects on
        /// buildings, so it never changes damage.
        /// </summary>
        private Random random = new Random();
        /// <summary>
        /// Impact effects waiting for their delay to expire; filled by DoAttackAlt and drained by
        /// OnUpdate.
        /// </summary>
        private List<MultiShotVfxHit> multiShotVfxList = new List<MultiShotVfxHit>();

        public HeroDragonHunterComponent()
            : base()
        {
            AttackAltAngle = 45;
            AttackAltRange = 50;
            // The alternate attack's base impact delay reuses the burn tick length.
            AttackAltImpactDelay = BurnInterval;
            AttackAltImpactSpreadDuration = 0.1f;
            AttackSpecialProjectileSpeed = 200;
            AttackSpecialCooldownDuration = 2;
            AttackSpecialDamage = 400;
            AttackSpecialBurnDamage = 500;
            AttackSpecialBurnDuration = 3;
            AttackSpecialRange = 50;
            AttackSpecialArrowTravelDistance = 80;

            AttackSpecialExplosionDamage = 1000;
            AttackSpecialExplosionRadius = 10;
            AttackSpecialDamageRatioAtRadius = 0.5f;

            AttackSpecialShotDelay = 0.4f;
            AttackSpecialAnimDuration = 1;

            DoExhaustiveLongRangePlacementAnalysis = true;
        }

        public float AttackAltAngle { get; set; }

        /// <summary>
        /// Searches the override entries on each access until a match is found and cached; with no
        /// matching entry it returns null and searches again next time.
        /// </summary>
        public Template AttackAltProjectileVisual
        {
            get
            {
                if (attackAltProjectileVisual == null && vfxOverride != null)
                {
                    var vfxEntry = vfxOverride.VFXOverrides.FirstOrDefault(x => x.ID == "AttackAltProjectileVisual");
                    if (vfxEntry != null)
                        attackAltProjectileVisual = vfxEntry.VFX;
                }

                return attackAltProjectileVisual;
            }
        }

        public Template AttackAltImpactVfx
        {
            get
            {
                if (attackAltImpactVfx == null && vfxOverride != null)
                {
                    var vfxEntry = vfxOverride.VFXOverrides.FirstOrDefault(x => x.ID == "AttackAltImpactVfx");
                    if (vfxEntry != null)
                        attackAltImpactVfx = vfxEntry.VFX;
                }

                return attackAltImpactVfx;
            }
        }

        [PrePoolAttack(1, 2)]
        public Template AttackSpecialProjectileSpawnVfx { get; set; }

        public Template AttackSpecialProjectileVisual
        {
            get
            {
                if (attackSpecialProjectileVisual == null && vfxOverride != null)
                {
                    var vfxEntry = vfxOverride.VFXOverrides.FirstOrDefault(x => x.ID == "AttackSpecialProjectileVisual");
                    if (vfxEntry != null)
                        attackSpecialProjectileVisual = vfxEntry.VFX;
                }

                return attackSpecialProjectileVisual;
            }
        }

        [PrePoolAttack(1, 2)]
        public Template AttackSpecialProjectileDamageFX { get; set; }

        [PrePoolAttack(1, 2)]
        public Template AttackSpecialProjectileExplosionFX { get; set; }

        [Sound]
        public string AttackSpecialSfx { get; set; }

        public float AttackAltImpactDelay { get; set; }
        public float AttackAltImpactSpreadDuration { get; set; }
        public float AttackSpecialProjectileSpeed { get; set; }
        public float AttackSpecialCooldownDuration { get; set; }
        public float AttackSpecialDamage { get; set; }
        public float AttackSpecialBurnDamage { get; set; }
        public float AttackSpecialBurnDuration { get; set; }
        [DisplayableParameter("DragonHunterSpecialDistance")]
        public float AttackSpecialArrowTravelDistance { get; set; }
        public float AttackSpecialRange { get; set; }
        public float AttackSpecialExplosionDamage { get; set; }
        public float AttackSpecialExplosionRadius { get; set; }
        public float AttackSpecialDamageRatioAtRadius { get; set; }

        [DoNotSerialize]
        public ConstantTime AttackSpecialShotDelayTime { get; set; }
        public float AttackSpecialShotDelay
        {
            get => AttackSpecialShotDelayTime.Seconds;
            set { AttackSpecialShotDelayTime = ConstantTime.FromSeconds(value); }
        }

        [DoNotSerialize]
        public ConstantTime AttackSpecialAnimDurationTime { get; set; }
        public float AttackSpecialAnimDuration
        {
            get => AttackSpecialAnimDurationTime.Seconds;
            set { AttackSpecialAnimDurationTime = ConstantTime.FromSeconds(value); }
        }

        public event Action DoVisualSpecialAttackEvent;

        /// <summary>
        /// Can read below zero: with 0.05 s left and a 0.1 s step the timer becomes -0.05 s and
        /// stays there until the next spawn.
        /// </summary>
        public ConstantTime CooldownRemainingTime { get { return coolDownTimer; } }

        /// <summary>
        /// Returns null when there is no override component or no entry with this ID;
        /// InitColorTable treats null or empty as no burn tint.
        /// </summary>
        [PassCheckSum]
        public string AttackSpecialBurnColorTable
        {
            get
            {
                if (colorTableOverride == null && vfxOverride != null)
                    colorTableOverride = vfxOverride.ColorTableOverrides.FirstOrDefault(x => x.ID == "AttackSpecialBurnColorTable");

                if (colorTableOverride != null)
                    return colorTableOverride.ColorTableName;
                else
                    return null;
            }
        }

        /// <summary>
        /// The color table is resolved after base start so the scene and override data it reads are
        /// available.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            InitColorTable();
        }

        protected override void OnCreate()
        {
            base.OnCreate();

            PoolHelper.PrePool(this);
        }

        /// <summary>
        /// Impact delays use the frame delta, since these effects are purely visual.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Scene.Headless)
                return;

            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = multiShotVfxList.Count - 1; i >= 0; --i)
            {
                var vfxHit = multiShotVfxList[i];
                vfxHit.Delay -= Scene.DeltaTime;

                // An entry fires on the first frame its delay drops strictly below zero; its
                // effect faces along the stored hit direction.
                if (vfxHit.Delay < Time.Zero)
                {
                    if (AttackAltImpactVfx != null)
                        Scene.Root.AddGameObject(AttackAltImpactVfx, vfxHit.Position, Quaternion.FromToRotation(Vector3.Front, vfxHit.Direction));
                    multiShotVfxList.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Cooldown advances on the fixed gameplay step rather than the frame delta.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (coolDownTimer > ConstantTime.Zero)
                coolDownTimer -= Scene.ConstantDeltaTime;
        }

        /// <summary>
        /// Dropping pending effects and the cached table makes the next OnStart reload the table
        /// from scratch.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            multiShotVfxList.Clear();
            burnColorTable = null;
        }

        /// <summary>
        /// Damage is applied to the same filtered list whether or not the scene is headless; only
        /// the effects depend on rendering.
        /// </summary>
        public override void DoAttackAlt(AttackTarget target)
        {
            var aimDir = GameObject.Front;
            // Picks the opposing side from IsDefensive, then keeps targets that are not dying and
            // whose offset lies within half the cone angle of the facing direction; the default 45
            // gives a spread of 22.5 degrees either side.
            var enemiesInRange = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldierOrBuilding : TrackedObject.DefendingSoldierOrBuilding, GameObject.WorldPosition, AttackAltRange, ObjectTrackerComponent.ExcludeFilter.NonDeployed)
                .Where(x => !x.GetComponent<HealthComponent>().Dying && Vector3.AngleBetween(x.WorldPosition - GameObject.WorldPosition, aimDir).Degrees <= AttackAltAngle / 2).ToList();

            if (!Scene.Headless)
            {
                // The muzzle effect spawns at the projectile spawn point when one is set,
                // otherwise at the hero.
                if (AttackAltProjectileVisual != null)
                    Scene.Root.AddGameObject(AttackAltProjectileVisual, (AttackProjectileSpawnLocation ?? GameObject).WorldPosition, GameObject.LocalRotation);

                var originPos = GameObject.WorldPosition;
                foreach (var enemy in enemiesInRange)
                {
                    var building = enemy.GetComponent<BuildingComponent>();
                    var pos = enemy.WorldPosition;
                    var direction = GameObject.Front;
                    // Buildings get a scattered impact point so hits on a large building do not
                    // stack on its center.
                    if (building != null)
                    {
                        direction = enemy.WorldPosition - originPos;
                        var length = direction.Length;
                        // Guards against normalizing a zero vector when the target sits on the
                        // hero; the facing direction is used instead.
                        if (length > 1E-6f)
                            direction.Normalize();
                        else
                            direction = GameObject.Front;

                        var bounds = building.Area;
                        var minSize = GameMath.Min(bounds.Width, bounds.Height);

                        // Rotates the aim direction by a random angle in the range -90 to 90
                        // degrees about the up axis, so the offset never points past the side of
                        // the building.
                        var randomDir = Quaternion.FromAngleAxis((float)random.NextDouble() * Angle.FromDegrees(180) - Angle.FromDegrees(90), Vector3.Up) * direction;
                        // Offset is up to 40 percent of the smaller footprint side; a 10 by 6
                        // building gives at most 0.4 * 6 = 2.4 units.
                        var randomOffset = 0.4f * minSize * (float)random.NextDouble();

                        // Subtracting moves the point back toward the hero's side of the building,
                        // because randomDir points away from the hero within 90 degrees.
                        pos = enemy.WorldPosition - randomOffset * randomDir;
                    }
                    else
                    {
                        direction = enemy.WorldPosition - originPos;
                        if (direction.Length > 1E-6f)
                            direction.Normalize();
                        else
                            direction = GameObject.Front;
                    }

                    // Farther targets light up later: at 25 units with defaults the delay is 0.2 +
                    // 25 / 50 * 0.1 = 0.25 s.
                    multiShotVfxList.Add(new MultiShotVfxHit
                    {
                        Position = pos,
                        Direction = direction,
                        Delay = Time.FromSeconds(AttackAltImpactDelay + pos.Distance(originPos) / AttackAltRange * AttackAltImpactSpreadDuration),
                    });
                }
            }

            enemiesInRange.Damage(AttackAltDamage, IsDefensive, DamageOrigin);
        }

        #region IFlameArrowShooter

        /// <summary>
        /// Explicit interface member exposing the component's own game object to flame-arrow
        /// callers.
        /// </summary>
        GameObject IFlameArrowShooter.GameObject { get => base.GameObject; }

        /// <summary>
        /// Only visuals and sound; the projectile and cooldown start in SpawnFlameArrow.
        /// </summary>
        public void StartFlameArrow()
        {
            if (DoVisualSpecialAttackEvent != null)
                DoVisualSpecialAttackEvent();

            if (!string.IsNullOrEmpty(AttackSpecialSfx))
                VoxManager.PlaySound(AttackSpecialSfx);
        }

        /// <summary>
        /// Cooldown restarts even when there is no projectile manager and nothing is thrown.
        /// </summary>
        public void SpawnFlameArrow(Vector3 target)
        {
            coolDownTimer = ConstantTime.FromSeconds(AttackSpecialCooldownDuration);
            if (projectileManager != null)
            {
                // Logic travels from the raised origin while the visual starts at the spawn
                // location, so the two paths can differ at the start but meet at the target.
                var originPos = GameObject.WorldPosition + AttackProjectileSpawnHeightOffset * Vector3.Up;
                var projectileSpawnPos = AttackProjectileSpawnLocation != null ? AttackProjectileSpawnLocation.WorldPosition : originPos;

                if (!Scene.Headless && AttackSpecialProjectileSpawnVfx != null)
                    Scene.Root.AddGameObject(AttackSpecialProjectileSpawnVfx, projectileSpawnPos, GameObject.WorldRotation);

                // Flight time is distance over speed, e.g. 80 units at 200 per second gives 0.4 s.
                // Direct and burn damage are scaled by DamageBonusMultiplier and the attack
                // modifiers; explosion damage is passed unscaled.
                projectileManager.ThrowProjectile(new FlameArrow(GameObject, projectileSpawnPos, originPos, target, AttackSpecialProjectileVisual
                    , AttackSpecialProjectileDamageFX, AttackSpecialProjectileExplosionFX, IsDefensive, DamageOrigin
                    , ConstantTime.FromSeconds(target.Distance(originPos) / AttackSpecialProjectileSpeed)
                    , AttackSpecialDamage * DamageBonusMultiplier * AttackModifiers.Value
                    , AttackSpecialBurnDamage * DamageBonusMultiplier * AttackModifiers.Value
                    , BurnInterval, ConstantTime.FromSeconds(AttackSpecialBurnDuration)
                    , burnColorTable
                    , AttackSpecialExplosionDamage, AttackSpecialExplosionRadius, AttackSpecialDamageRatioAtRadius));
            }
        }

        public void EndFlameArrow() { }

        #endregion

        /// <summary>
        /// Reloads only when no table is cached or the requested name differs; an empty name or a
        /// missing composer leaves burn tinting off.
        /// </summary>
        private void InitColorTable()
        {
            if (burnColorTable == null || burnColorTable.Name != AttackSpecialBurnColorTable)
            {
                burnColorTable = null;
                if (!string.IsNullOrEmpty(AttackSpecialBurnColorTable))
                {
                    if (Scene.ColorTableComposer != null)
                        burnColorTable = Scene.ColorTableComposer.GetColorTableFromFile(AttackSpecialBurnColorTable);
                }
            }
        }

        /// <summary>
        /// A skin change can select different overrides, so the burn table name is checked again.
        /// </summary>
        protected override void OnChangeSkin(object sender, EventArgs e)
        {
            base.OnChangeSkin(sender, e);
            InitColorTable();
        }
    }

    /// <summary>
    /// One queued impact effect; Delay is the remaining wait and is decreased each frame by
    /// OnUpdate.
    /// </summary>
    class MultiShotVfxHit
    {
        public Vector3 Position;
        public Vector3 Direction;
        public Time Delay;
    }

    /// <summary>
    /// Straight-line projectile with two clocks: a frame-driven visual position and a fixed-step
    /// logic position that decides hits and when it ends.
    /// </summary>
    class FlameArrow : ProjectileManagerComponent.Projectile
    {
        private readonly Vector3 logicStart;
        private readonly Vector3 visualStart;
        private readonly Vector3 end;
        private readonly Template damageVfx;
        private readonly Template explosionVfx;

        private readonly bool isDefensive;
        private readonly DamageOrigin damageOrigin;

        /// <summary>
        /// Shared divisor for both progress calculations; a zero duration makes both positions snap
        /// to the target.
        /// </summary>
        private readonly Time totalFlightDuration;
        private readonly float damage;
        private readonly float burnDamagePerSecond;
        private readonly float burnInterval;
        private readonly ConstantTime burnDuration;

        private readonly float explosionDamage;
        private readonly float explosionRadius;
        private readonly float explosionDamageRatioAtRadius;

        private readonly IColorTable burnColorTable;

        /// <summary>
        /// Candidate buildings chosen once at launch; each is removed after its first intersection
        /// so it is hit at most once.
        /// </summary>
        private readonly List<BuildingComponent> buildingsOnPath = new List<BuildingComponent>(20);
        /// <summary>
        /// Soldiers already damaged by this arrow; they are filtered out of later queries so each
        /// is hit once.
        /// </summary>
        private readonly List<GameObject> hitSoldiers = new List<GameObject>(10);

        private readonly ObjectTrackerComponent objectTracker;

        /// <summary>
        /// Visual and logic countdowns start equal but advance on different clocks, so the drawn
        /// arrow can lead or lag the hit test.
        /// </summary>
        private Time visualTimeLeft;
        private ConstantTime logicTimeLeft;

        public FlameArrow(GameObject shooter, Vector3 visualStart, Vector3 logicStart, Vector3 target, Template visual
            , Template damageVfx, Template explosionVfx, bool isDefensive, DamageOrigin damageOrigin
            , ConstantTime flightDuration
            , float damage, float burnDamagePerSecond, float burnInterval, ConstantTime burnDuration, IColorTable burnColorTable
            , float explosionDamage, float explosionRadius, float explosionDamageRatioAtRadius)
            : base(shooter, visualStart, visual)
        {
            this.logicStart = logicStart;
            this.visualStart = visualStart;
            this.end = target;
            this.damageVfx = damageVfx;
            this.explosionVfx = explosionVfx;

            this.isDefensive = isDefensive;
            this.damageOrigin = damageOrigin;

            this.logicTimeLeft = flightDuration;
            // The same duration seeds both countdowns and the total used to compute progress.
            this.totalFlightDuration = this.visualTimeLeft = (Time)flightDuration;

            this.damage = damage;
            this.burnDamagePerSecond = burnDamagePerSecond;
            this.burnInterval = burnInterval;
            this.burnDuration = burnDuration;

            this.burnColorTable = burnColorTable;

            this.explosionDamage = explosionDamage;
            this.explosionRadius = explosionRadius;
            this.explosionDamageRatioAtRadius = explosionDamageRatioAtRadius;

            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            // Candidates come from the axis-aligned XZ box around the whole path; start (0, 10)
            // and end (30, -5) give Rect(0, -5, 30, 15). Buildings outside that box at launch are
            // never checked.
            buildingsOnPath = objectTracker.GetAll(TrackedObject.AllBuildings,
                new Rect(GameMath.Min(logicStart.X, end.X), GameMath.Min(logicStart.Z, end.Z),
                        GameMath.Abs(end.X - logicStart.X), GameMath.Abs(end.Z - logicStart.Z)))
                .Select(x => x.GetComponent<BuildingComponent>()).ToList();

            var dir = target - visualStart;

            // Orients the visual only when the path is longer than 0.1 units, avoiding a rotation
            // toward a near-zero direction.
            if (VisualObject != null && dir.LengthSq > 0.01f)
                VisualObject.WorldRotation = Quaternion.FromToRotation(Vector3.Front, dir.GetNormalized());
        }

        public override void UpdateVisual(Time deltaTime)
        {
            if (VisualObject != null)
            {
                // Clamped at zero so progress never exceeds 1 and the visual rests on the target
                // until the projectile is destroyed.
                visualTimeLeft -= deltaTime;
                if (visualTimeLeft <= Time.Zero)
                    visualTimeLeft = Time.Zero;

                float progress = totalFlightDuration.Milliseconds > 1E-6f ? 1f - visualTimeLeft / totalFlightDuration : 1f;
                VisualObject.WorldPosition = Vector3.Lerp(visualStart, end, progress);
            }
        }

        public override void UpdateLogic(ConstantTime deltaTime)
        {
            // Position before this step; with total 0.4 s, 0.4 s left and a 0.1 s step, progress
            // moves from 0 to 0.25 and this tick sweeps the first quarter of the path.
            var prevPos = Vector3.Lerp(logicStart, end, totalFlightDuration.Milliseconds > 1E-6f ? 1f - logicTimeLeft / totalFlightDuration : 1f);

            logicTimeLeft -= deltaTime;
            if (logicTimeLeft <= ConstantTime.Zero)
                logicTimeLeft = ConstantTime.Zero;

            var currPos = Vector3.Lerp(logicStart, end, totalFlightDuration.Milliseconds > 1E-6f ? 1f - logicTimeLeft / totalFlightDuration : 1f);
            // Hit tests use only the XZ plane, so height is ignored.
            var flightPath = new Line2(new Vector2(prevPos.X, prevPos.Z), new Vector2(currPos.X, currPos.Z));

            // Update burn status for buildings on path
            for (int i = buildingsOnPath.Count - 1; i >= 0; --i)
            {
                // A building is hit once any part of this tick's segment crosses its area.
                if (buildingsOnPath[i].Area.Intersects(flightPath))
                {
                    var hc = buildingsOnPath[i].GetComponent<HealthComponent>();
                    if (hc.Alive)
                    {
                        // The handler only gates the tint; the tint is pushed recursively from the
                        // building's root object.
                        var ctHandler = hc.GetComponent<ColorTableHandlerComponent>();
                        if (ctHandler != null && burnColorTable != null)
                            ColorTableHandlerComponent.PushColorTableRecursively(hc.GameObject, burnColorTable, (Time)burnDuration);
                        // Immediate damage plus a burn whose per-tick amount is the per-second
                        // rate times the tick length.
                        hc.Damage(damage, isDefensive, damageOrigin, hc.GameObject.WorldPosition,
                            new HealthComponent.BurnDamage { Damage = burnDamagePerSecond * burnInterval, BurnTime = burnDuration, BurnFrequency = ConstantTime.FromSeconds(burnInterval), InflictorIsDefensive = isDefensive },
                            HealthComponent.DamageType.Normal);
                    }

                    // Removed even when the building is already dead, so it is not tested again.
                    buildingsOnPath.RemoveAt(i);
                }
            }

            var trackedObject = isDefensive ? TrackedObject.AttackingSoldier : TrackedObject.DefendingSoldier;
            // The swept box is padded by 10 units on every side so soldiers standing just off the
            // path are still queried.
            var boundingBox = new Rect(GameMath.Min(prevPos.X, currPos.X) - 10, GameMath.Min(prevPos.Z, currPos.Z) - 10,
                GameMath.Abs(currPos.X - prevPos.X) + 20, GameMath.Abs(currPos.Z - prevPos.Z) + 20);

            // Update burn status for soldiers on path
            var affectedSoldiers = objectTracker.GetAll(trackedObject, boundingBox, ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.Jumping | ObjectTrackerComponent.ExcludeFilter.Flying)
                .Where(x => !hitSoldiers.Contains(x)).ToList();
            foreach (var soldierGO in affectedSoldiers)
            {
                var soldier = soldierGO.GetComponent<SoldierComponent>();
                var soldierPos = soldierGO.WorldPosition;
                var soldierPos2D = new Vector2(soldierPos.X, soldierPos.Z);

                // A soldier is hit when its distance to the point returned by NearestPointToLine
                // is less than the larger of its two physical size components.
                if (Vector2.Distance(flightPath.NearestPointToLine(soldierPos2D), soldierPos2D) < GameMath.Max(soldier.PhysicalSize.X, soldier.PhysicalSize.Y))
                {
                    hitSoldiers.Add(soldierGO);
                    var ctHandler = soldierGO.GetComponent<ColorTableHandlerComponent>();
                    if (ctHandler != null && burnColorTable != null)
                        ctHandler.PushColorTable(burnColorTable, (Time)burnDuration);
                    soldierGO.GetComponent<HealthComponent>().Damage(damage, isDefensive, damageOrigin, soldierGO.WorldPosition,
                        new HealthComponent.BurnDamage { Damage = burnDamagePerSecond * burnInterval, BurnTime = burnDuration, BurnFrequency = ConstantTime.FromSeconds(burnInterval), InflictorIsDefensive = isDefensive },
                        HealthComponent.DamageType.Normal);
                }
            }
        }

        /// <summary>
        /// Ends on the logic clock, so the explosion timing does not depend on frame rate.
        /// </summary>
        public override bool ShouldBeDestroyed()
        {
            return logicTimeLeft <= ConstantTime.Zero;
        }

        public override void DestroyProjectile()
        {
            // Damage enemies in the area
            var targets = objectTracker.GetAll(isDefensive ? TrackedObject.AttackingSoldierOrBuilding : TrackedObject.DefendingSoldierOrBuilding, end, explosionRadius);
            targets.ToList().ExplosionDamage(end, explosionDamage, explosionRadius, explosionDamageRatioAtRadius, isDefensive, damageOrigin);

            if (VisualObject != null)
            {
                // An end-trigger component is allowed to finish the effect itself; otherwise the
                // visual is destroyed at once. Either way the reference is cleared so UpdateVisual
                // stops moving it.
                var fxEnd = VisualObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (fxEnd != null)
                    fxEnd.TriggerEnd();
                else
                    VisualObject.Destroy();
                VisualObject = null;
            }

            // The explosion effect is visual only and is skipped in headless scenes.
            if (!Scene.Headless && explosionVfx != null)
                Scene.Root.AddGameObject(explosionVfx, end);
        }
    }
}
