/*
 * Launches a volley of homing missiles at buildings near the spell's position, first building a
 * shuffled target list in OnStart. OnConstantUpdate then launches the missiles one by one on a
 * countdown and lands each one when its FlightTimer reaches TimeOfFlight, which deals damage and
 * spawns the explosion. OnUpdate only moves each missile's visual along a curved path and writes
 * the post effect amount, so the visual and gameplay timing are kept apart. The object destroys
 * itself once launching has ended, no missile is in flight and PostEffectTransition is done. In
 * headless mode the visuals, sounds and camera shake are skipped, but launching and damage still
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Util;

namespace Game
{
    [KeepInHeadlessMode]
    [Component("Game Specific/Spells/Arcane Missiles Spell")]
    class ArcaneMissilesSpellComponent : SpellComponent
    {
				public float MaxAltitude { get; set; }
        
        /// <summary>
        /// Per-missile state: FlightTimer advances in fixed steps and decides when damage lands,
        /// while VisualProgress advances by frame delta and only places the drawn object.
        /// </summary>
        public class Missile
        {
            public GameObject VisualObject;
            public ConstantTime FlightTimer;
            public float VisualProgress;
            
            public Vector3 ExplosionPoint;
            public Vector3 StartingPoint;
            public Vector3 StartDirection;
            public Angle FlightRotation;
            
            public HealthComponent TargetHealth;
        }

        public bool IsDefensive;
        public TrackedObject TargetObjects = TrackedObject.DefendingBuilding; //target types
        public bool TargetFortifications; //allows targeting defensive buildings and defenses
        [DisplayableParameter("EffectArea")]
        public float AOERadius { get; set; }
        [DisplayableParameter("Damage")]
        public float DamagePerMissile { get; set; }
        [DisplayableParameter("NumHits")]
        public int NumMissilesToLaunch { get; set; }

        public float MissileInitialSpeed { get; set; }
        public float MissileAcceleration { get; set; }
        
        public Angle MissileFlightRotation { get; set; }
        public Angle MissileLaunchAngle { get; set; }
        
        public ConstantTime TimeOfFlight { get; set; }
        public ConstantTime FirstMissileDelay { get; set; }
        public ConstantTime InterMissileDelay { get; set; }
        
        public DamageOrigin DamageOrigin { get; set; }

        [PrePoolAttack(15, 30)]
        public Template MissileVisualTemplate { get; set; }
        [PrePoolAttack(15, 30)]
        public Template MissileExplosionTemplate { get; set; }
        [PrePoolAttack(15, 30)]
        public Template MissileSpawnVfx { get; set; }
        [Sound]
        public string MissileExplosionSFX { get; set; }
        [Sound]
        public string MissileSpawnSFX { get; set; }
        
        public Vector2 HitShakeDirectionalSpeed { get; set; }
        public Vector2 HitShakeDirectionalAmplitude { get; set; }
        public Time  HitShakeTotalTime { get; set; }
        
        /// <summary>
        /// Its Value drives postEffect.Amount; once the last missile lands it is replaced by a new
        /// transition from the current value toward 0.
        /// </summary>
        public Transition PostEffectTransition { get; private set; }
        
        public GameObject ForcedTarget;

        /// <summary>
        /// Missiles in flight; each is removed when it lands, so an empty list means nothing is
        /// airborne.
        /// </summary>
        List<Missile> missiles = new List<Missile>(16);
        /// <summary>
        /// Shuffled candidates; dead or disposed entries are only removed when the launch index
        /// reaches them.
        /// </summary>
        List<GameObject> targetBuildings;
        /// <summary>
        /// Counts down in fixed steps; a launch happens at zero or below, and InterMissileDelay is
        /// then added rather than assigned, so any overshoot carries into the next gap.
        /// </summary>
        ConstantTime nextMissileDelay;
        int numMissilesLaunched;
        /// <summary>
        /// Random tilted base direction; each missile turns it about the vertical by its share of a
        /// full circle.
        /// </summary>
        Vector3 initialLaunchDir;
        ObjectTrackerComponent objectTracker;
        ColorTablePostProcess postEffect;

        public ArcaneMissilesSpellComponent()
        {
            AOERadius = 30f;
            DamagePerMissile = 1000;
            NumMissilesToLaunch = 8;
            MissileInitialSpeed = 100;
            MissileAcceleration = 3f;
            MissileLaunchAngle = Angle.FromDegrees(45);
            MissileFlightRotation = Angle.FromDegrees(90);
            TimeOfFlight = ConstantTime.FromFrames(20);
            FirstMissileDelay = ConstantTime.FromFrames(5);
            InterMissileDelay = ConstantTime.FromFrames(3);
				
            HitShakeDirectionalSpeed = new Vector2(60f, 85f);
            HitShakeDirectionalAmplitude = new Vector2(1.5f, 2f);
            HitShakeTotalTime = Time.FromMilliseconds(300);
            
            DamageOrigin = DamageOrigin.Card;

            PostEffectTransition = new Transition(0.5f, 0f, 1f);
        }
        
        public override void OnStart()
        {
            GameObject gameplay = Scene.GetGameplay();
            objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();

            postEffect = GetComponent<ColorTablePostProcess>();
            PostEffectTransition.CurrentTime = 0;

            // Objects without a BuildingComponent pass; traps, barricades and resource buildings
            // never pass; walls and wall towers pass only with TargetFortifications, except that
            // wall towers holding troops always pass.
            targetBuildings = objectTracker.GetAll(TargetObjects, GameObject.WorldPosition, AOERadius, ObjectTrackerComponent.ExcludeFilter.NonDeployed).Where(x =>
            {
                var b = x.GetComponent<BuildingComponent>();
                return b == null || (b.BuildingType != BuildingComponent.Category.Trap  && b.BuildingType != BuildingComponent.Category.Barricade && b.BuildingType != BuildingComponent.Category.Resource && (TargetFortifications || (b.BuildingType != BuildingComponent.Category.Wall && (b.BuildingType != BuildingComponent.Category.WallTower || b.GetComponent<TowerContainerComponent>().NumTroops > 0))));
            }).Shuffle(Scene.Commander.Random.Next())
                .ToList();
            
            // Index 0 is used by the first launch (0 % Count), so the forced target gets the first
            // missile; it is inserted even if the filter left it out.
            if (ForcedTarget != null)
            {
                targetBuildings.Remove(ForcedTarget);
                targetBuildings.Insert(0, ForcedTarget);
            }
            
            nextMissileDelay = FirstMissileDelay;
            // With the default 45° launch angle, Clamp01(45/90) = 0.5, so the slerp gives a
            // direction halfway between Front and Up, which is then spun about Up by a random
            // 0–360°.
            initialLaunchDir = Quaternion.FromAngleAxis(Angle.FromDegrees(360f * (float) Scene.Commander.Random.NextDouble()), Vector3.Up) * Vector3.Slerp(Vector3.Front, Vector3.Up, GameMath.Clamp01(MissileLaunchAngle.Degrees / 90));
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            
            // Headless mode stops here: visuals and the post effect are not updated, while
            // OnConstantUpdate keeps running the gameplay.
            if (Scene.Headless)
                return;

            UpdateVisuals();
            
            if (postEffect != null && !PostEffectTransition.IsDone)
            {
                postEffect.Amount = PostEffectTransition.Value;
            }
        }
        
        void UpdateVisuals()
        {
            foreach (var m in missiles)
            {
                // While the target lives, the explosion point follows it (a soldier's visual
                // override position if it has one); after death, the last known point is kept.
                if (m.TargetHealth.Alive)
                {
                    var comp = m.TargetHealth.GetComponent<SoldierComponent>();
                    if (comp != null)
                        m.ExplosionPoint = comp.VisualObjectOverride.WorldPosition;
                    else
                        m.ExplosionPoint = m.TargetHealth.GameObject.WorldPosition;
                }

                // Progress is the fraction of flight time elapsed, clamped to 1; a frame lasting a
                // tenth of TimeOfFlight adds 0.1.
                m.VisualProgress = GameMath.Clamp01(m.VisualProgress + Scene.DeltaTime.Seconds / TimeOfFlight.Seconds);
					
                // Point1 flies straight out along StartDirection at MissileInitialSpeed while
                // being swept about the vertical by up to FlightRotation. Point2 slides from start
                // to target weighted by progress^4. Point3 blends the two by
                // progress^MissileAcceleration, so at progress 0.5 with acceleration 3 the weight
                // is 0.125 and the missile still follows mostly Point1. At progress 1 both weights
                // are 1, so the missile ends exactly at ExplosionPoint.
                var p1 = m.VisualProgress * TimeOfFlight.Seconds * MissileInitialSpeed;
                var Point1 = m.StartingPoint + Quaternion.FromAngleAxis(m.VisualProgress * m.FlightRotation, Vector3.Up) * (p1 * m.StartDirection);
                var Point2 = GameMath.Lerp(m.StartingPoint, m.ExplosionPoint, GameMath.Pow(m.VisualProgress, 4));
                var Point3 = GameMath.Lerp(Point1, Point2, GameMath.Pow(m.VisualProgress, MissileAcceleration));

                if (m.VisualObject != null)
                    m.VisualObject.WorldPosition = Point3;
            }
        }
        
        public override void OnConstantUpdate()
        {
            UpdateCurrentMissiles();
            UpdateNewMissiles();
            
            // The transition time advances in fixed steps here, while OnUpdate applies its value.
            if (!PostEffectTransition.IsDone)
            {
                PostEffectTransition.CurrentTime += Scene.ConstantDeltaTime.Seconds;
            }

            // OnUpdate stops writing Amount once the transition is done, so the final value is
            // written here before the object is destroyed.
            if ((targetBuildings.Count == 0 || numMissilesLaunched == NumMissilesToLaunch) && missiles.Count == 0 && PostEffectTransition.IsDone)
            {
                if (postEffect != null)
                {
                    postEffect.Amount = PostEffectTransition.Value;
                }
                GameObject.Destroy();
            }
        }

        void UpdateCurrentMissiles()
        {
            // Iterating backwards keeps RemoveAt from skipping the next missile.
            for (int i = missiles.Count - 1; i >= 0; i--)
            {
                var m = missiles[i];
                
                m.FlightTimer += Scene.ConstantDeltaTime;
                
                if (m.FlightTimer >= TimeOfFlight)
                {
				    // Flying soldiers get no explosion object, but the explosion sound and camera
				    // shake still play.
				    bool spawnExplosion = m.TargetHealth.GetComponent<SoldierComponent>() == null || !m.TargetHealth.GetComponent<SoldierComponent>().Flying;
                    SpawnExplosion(m.ExplosionPoint, spawnExplosion);
                    // A missile whose target already died still explodes at the last known point
                    // but deals no damage.
                    if (m.TargetHealth.Alive) m.TargetHealth.Damage(DamagePerMissile, IsDefensive, DamageOrigin, m.TargetHealth.GameObject.WorldPosition);
					
                    if (m.VisualObject != null)
                    {
                        // Visuals with an IVfxEndTrigger are asked to end themselves rather than
                        // being destroyed at once.
                        var vfxFinisher = m.VisualObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                        if (vfxFinisher != null)
                            vfxFinisher.TriggerEnd();
                        else
                            m.VisualObject.Destroy();
												
                        m.VisualObject = null;
                    }
					
                    missiles.RemoveAt(i);
                }
                
                // Starts fading the post effect from its current value toward 0 over 0.5 s once
                // the last missile has landed and no more will launch.
                if (missiles.Count == 0 && (targetBuildings.Count == 0 || numMissilesLaunched == NumMissilesToLaunch))
                    PostEffectTransition = new Transition(PostEffectTransition.CurrentTime, PostEffectTransition.Value, 0f, duration: 0.5f);
            }
        }

        void UpdateNewMissiles()
        {
            // Because of short-circuiting, the delay only counts down while targets remain and
            // launches are left.
            if (targetBuildings.Count > 0 && numMissilesLaunched < NumMissilesToLaunch&& (nextMissileDelay -= Scene.ConstantDeltaTime) <= ConstantTime.Zero)
            {
                // Round-robin: with 3 targets and 8 missiles, launches 0–7 use indices
                // 0,1,2,0,1,2,0,1.
                var target = targetBuildings[numMissilesLaunched % targetBuildings.Count];

                // Removing an entry makes the same modulo index point at another one; if the list
                // empties, nothing launches and the end condition can then be met.
                while (target.IsDisposed() || !target.GetComponent<HealthComponent>().Alive)
                {
                    targetBuildings.RemoveAt(numMissilesLaunched % targetBuildings.Count);
                    if (targetBuildings.Count == 0)
                        return;
                    target = targetBuildings[numMissilesLaunched % targetBuildings.Count];
                }

                // Once launches outnumber targets, prefer targets whose health exceeds the damage
                // already in flight toward them. For example, health 1500 with DamagePerMissile
                // 1000 stays eligible with one missile incoming (1500 > 1000), but not with two
                // (1500 > 2000 is false). If none qualify, the round-robin pick stands.
                if (numMissilesLaunched > targetBuildings.Count)
                {
                    var recipients = targetBuildings.Where(x =>
                    {
                        var health = x.GetComponent<HealthComponent>();
                        return health.Alive && health.Health >
                               DamagePerMissile * missiles.Count(m => m.TargetHealth == health);
                    }).ToList();

                    if (recipients.Count > 0)
                        target = recipients[numMissilesLaunched % recipients.Count];
                }
                
                var launchDir = target.WorldPosition - GameObject.WorldPosition;
                launchDir.Y = 0;
                
                if (launchDir.LengthSq < 0.001f)
                    launchDir = Vector3.Front;
                else
                    launchDir.Normalize();
                
                // Spreads the start directions evenly: with 8 missiles, missile k is turned 45°·k
                // from initialLaunchDir.
                var startLaunchDir = Quaternion.FromAngleAxis(Angle.FromDegrees(360f * numMissilesLaunched / NumMissilesToLaunch), Vector3.Up) * initialLaunchDir;
                
                var m = new Missile
                {
                    ExplosionPoint = target.WorldPosition,
                    TargetHealth = target.GetComponent<HealthComponent>(),
                    StartingPoint = GameObject.WorldPosition,
                    StartDirection = startLaunchDir,
                    FlightRotation = MissileFlightRotation,
	                VisualObject = MissileVisualTemplate != null ? Scene.Root.AddGameObject(
		                MissileVisualTemplate,
		                GameObject.WorldPosition,
		                Quaternion.FromToRotation(Vector3.Front, Vector3.Up)) : null,
                };

                missiles.Add(m);
                nextMissileDelay += InterMissileDelay;
                ++numMissilesLaunched;

                if (!Scene.Headless)
                {
                    if (MissileSpawnVfx != null)
                        Scene.Root.AddGameObject(MissileSpawnVfx, GameObject.WorldPosition);

                    if (!string.IsNullOrEmpty(MissileSpawnSFX))
                        VoxManager.PlaySound(MissileSpawnSFX, GameObject.WorldPosition);
                }
            }
        }

        /// <summary>
        /// Unlike the OnStart filter, this one requires a BuildingComponent and queries
        /// AllBuildings without the NonDeployed exclusion, so this set can differ from the targets
        /// the missiles pick.
        /// </summary>
        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            return objectTracker.GetAll(TrackedObject.AllBuildings, castPosition, AOERadius).Where(x =>
            {
                var b = x.GetComponent<BuildingComponent>();
                return b != null && b.BuildingType != BuildingComponent.Category.Trap && b.BuildingType != BuildingComponent.Category.Resource && b.BuildingType != BuildingComponent.Category.Barricade && (TargetFortifications || (b.BuildingType != BuildingComponent.Category.Wall && (b.BuildingType != BuildingComponent.Category.WallTower || b.GetComponent<TowerContainerComponent>().NumTroops > 0)));
            });
        }

        public void SpawnExplosion(Vector3 explosionPoint, bool spawnExplosion)
        {
            if (Scene.Headless)
                return;

            // Sound and camera shake sit inside this check, so without an explosion template
            // neither plays.
            if (MissileExplosionTemplate != null)
            {
                if (spawnExplosion)
	                Scene.Root.AddGameObject(MissileExplosionTemplate, explosionPoint);

                if (!string.IsNullOrEmpty(MissileExplosionSFX))
                    VoxManager.PlaySound(MissileExplosionSFX, explosionPoint);

                // Shake is skipped only when the camera object has no CameraShakeComponent.
                var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();
                var effectControls = cameraControls.GameObject.GetComponent<CameraShakeComponent>();
                if (effectControls != null)
                {
                    var shake = new CameraShakeComponent.CameraShake
                    {
                        DirectionalSpeed = HitShakeDirectionalSpeed,
                        DirectionalAmplitude = HitShakeDirectionalAmplitude,
                        TotalTime = HitShakeTotalTime,
                    };
                    
                    effectControls.Shake(shake);
                }
            }
        }

        public override void ScalePreview(GameObject preview)
        {
            // Scales the preview to AOERadius on X and Z and leaves its height at 1.
            preview.LocalScale = new Vector3(AOERadius, 1, AOERadius);
        }

        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // Validity rests only on the pathfinding range check with AOERadius; whether any
            // target is present plays no part.
            return pathfinding.IsInRange(castPosition, AOERadius);
        }
    }
}
