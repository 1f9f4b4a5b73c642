/*
 * Drives a timed area spell that fires projectiles at buildings within a radius of its own
 * position, then heals attackers in the same radius and removes itself. OnStart spawns the visual
 * effect, plays the effect sound, looks up the tracker and projectile manager on the gameplay
 * object and subscribes to projectile destruction. OnConstantUpdate moves a countdown through the
 * stages Waiting, Damaging, Healing and Ending. Each shot is recorded per target until the
 * projectile manager reports it destroyed, so targets whose queued shots already cover their
 * health are skipped. OnUpdate only writes the post-effect amount while its transition runs.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using Game.Ai;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Game
{
    [Component("Game Specific/Spells/Phoenix Spell")]
    [KeepInHeadlessMode]
    class PhoenixSpellComponent : SpellComponent
    {
        #region fields
        private ProjectileManagerComponent  projectileManager;

        [DisplayableParameter("Heal")]
        public int                          Heal { get; set; }

        [DisplayableParameter("EffectArea")]
        public float                        Spellradius { get; set; }

        [DisplayableParameter("NumHits")]
        public int                          NumberOfHits { get; set; }

        [DisplayableParameter("Damage")]
        public int                          DamagePerHit { get; set; }

        public float                        DamageRadius { get; set; }

        public ConstantTime                 DurationAttacking { get; set; }

        public ConstantTime                 DurationStateWaiting { get; set; }
        ConstantTime                        durationAfterLastHit;
        ConstantTime                        durationBetweenHits;

        public ConstantTime                 DurationHealing { get; set; }
        public float AttackProjectileHeightRatio { get; set; }
        public float AttackProjectileHeightRatioVariation { get; set; }
        public float DamageRatioAtRadius { get; set; }
        public float                        AttackProjectileSpeed { get; set; }

        [PrePoolAttack(1, 75)]
        public Template                     AttackProjectileVisual { get; set; }
        public float                        AttackProjectileSpawnHeightOffset { get; set; }
        public GameObject                   AttackProjectileSpawnLocation { get; set; }

        [PrePoolAttack(1, 60)]
        public Template                     AttackProjectileDamageFX { get; set; }
        [PrePoolAttack(1, 60)]
        public Template                     AttackProjectileSpawnVfx { get; set; }

        [PrePoolAttack(1, 1)]
        public Template                     PhoenixEffectTemplate { get; set; }
        GameObject                          phoenixVfx;

        public List<string>                 AttackSounds { get; set; }

        [PrePoolAttack(1, 60)]
        public Template                     HitMarkWood { get; set; }
        [PrePoolAttack(1, 60)]
        public Template                     HitMarkStone { get; set; }
        [PrePoolAttack(1, 60)]
        public Template                     HitMarkIron { get; set; }

        [PrePoolAttack(2, 50)]
        public Template                     HealingFX { get; set; }

        [Sound]
        public string                       PhoenixEffectSfx { get; set; }
        [Sound]
        public string                       PhoenixFirebreathSfx { get; set; }

        public Transition                   PostEffectTransition { get; private set; }

        ObjectTrackerComponent              objectTracker;
        ColorTablePostProcess               postEffect = null;

        int hitFired = 0;
        ConstantTime PhoenixTimer = ConstantTime.Zero;
        State state = State.Waiting;

        /// <summary>
        /// Projectiles still in flight, grouped by the target they were thrown at.
        /// FireAtRandomTarget adds to it and OnProjectileDestruction removes from it, dropping a
        /// target's entry once its list is empty.
        /// </summary>
        Dictionary<GameObject, List<ProjectileManagerComponent.TargetProjectile>> projectilesShotPerTarget = new Dictionary<GameObject, List<ProjectileManagerComponent.TargetProjectile>>();
        #endregion

        #region START_STOP
        public PhoenixSpellComponent()
        {
            NumberOfHits = 5;
            DamagePerHit = 1800;
            Heal = 2000;
            Spellradius = 40f;
            DamageRadius = 5f;
            DurationStateWaiting = ConstantTime.FromSeconds(2f);
            durationBetweenHits = ConstantTime.FromSeconds(0.5f);
            // CurrentTime is reset in OnStart and advanced in OnConstantUpdate; its Value is
            // copied to the colour table post-process by OnUpdate and once more in the Ending
            // stage.
            PostEffectTransition = new Transition(0.5f, 0, 1);
        }

        public override void OnStart()
        {
            base.OnStart();
            // PhoenixTimer starts at zero, so the first constant update moves straight from
            // Waiting to Damaging, and the first shot comes one DurationStateWaiting later.
            state = State.Waiting;

            if (!Scene.Headless && PhoenixEffectTemplate != null)
            {
                phoenixVfx = Scene.Root.AddGameObject(PhoenixEffectTemplate, GameObject.WorldPosition, Quaternion.FromEulerDeg(new Vector3(0f, 90f, 0f)));
            }

            if (!string.IsNullOrEmpty(PhoenixEffectSfx))
            {
                VoxManager.PlaySound(PhoenixEffectSfx);
            }

            var gameplayGo = Scene.GetGameplay();

            if (objectTracker == null) objectTracker = gameplayGo.GetComponent<ObjectTrackerComponent>();

            postEffect = GetComponent<ColorTablePostProcess>();
            PostEffectTransition.CurrentTime = 0;

            projectileManager = gameplayGo.GetComponent<ProjectileManagerComponent>();

            // Unsubscribed in OnStop; OnStop uses projectileManager without a null check, so it
            // relies on this lookup having run.
            projectileManager.OnProjectileDestruction += OnProjectileDestruction;
        }

        public override void OnStop()
        {
            base.OnStop();

            if (postEffect != null)
            {
                postEffect.Amount = 0;
            }

            projectileManager.OnProjectileDestruction -= OnProjectileDestruction;
        }
        #endregion

        #region EVENTS
        /// <summary>
        /// Finds the target whose list holds the destroyed projectile by a linear search over all
        /// entries. If none holds it, FirstOrDefault yields a default pair whose Key is null and
        /// nothing changes.
        /// </summary>
        private void OnProjectileDestruction(object sender, ProjectileManagerComponent.Projectile e)
        {
            if (e is ProjectileManagerComponent.TargetProjectile)
            {
                var kvp = projectilesShotPerTarget.FirstOrDefault(x => x.Value.Contains(e as ProjectileManagerComponent.TargetProjectile));
                if (kvp.Key != null)
                {
                    kvp.Value.Remove(e as ProjectileManagerComponent.TargetProjectile);
                    if (kvp.Value.Count == 0)
                    {
                        projectilesShotPerTarget.Remove(kvp.Key);
                    }
                }
            }
        }
        #endregion

        #region FIRE_PROJECTILE_LOGIC
        protected Template GetHitMark(BuildingComponent.StructureType material)
        {
            if (material == BuildingComponent.StructureType.Wood) return HitMarkWood;
            else
             if (material == BuildingComponent.StructureType.Stone) return HitMarkStone;
            else
             if (material == BuildingComponent.StructureType.Iron) return HitMarkIron;
            else return null;
        }

        /// <summary>
        /// Returns a deferred query: the tracker is asked for defending buildings within
        /// Spellradius that are deployed, reachable, not cloaked, not resources and not flying, and
        /// the result is then narrowed by building category.
        /// </summary>
        private IEnumerable<GameObject> GetEnemiesEnumeration(ObjectTrackerComponent objectTracker_, Vector3 position)
        {
            TrackedObject allTrackedObjects = TrackedObject.DefendingBuilding;
            ObjectTrackerComponent.ExcludeFilter defaultFilter = ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.NonReachable | ObjectTrackerComponent.ExcludeFilter.Cloacked | ObjectTrackerComponent.ExcludeFilter.Resources | ObjectTrackerComponent.ExcludeFilter.Flying;

            return objectTracker_.GetAll(allTrackedObjects, position, Spellradius, defaultFilter).Where(x =>
                        {
                            BuildingComponent bldC = x.GetComponent<BuildingComponent>();
                            // Objects with no BuildingComponent pass; traps, barricades,
                            // resources, props and walls are dropped, and a wall tower is kept
                            // only while its TowerContainerComponent holds at least one troop.
                            return (bldC == null ||
                                    (bldC.BuildingType != BuildingComponent.Category.Trap 
                                    && bldC.BuildingType != BuildingComponent.Category.Barricade 
                                    && bldC.BuildingType != BuildingComponent.Category.Resource 
                                    && bldC.BuildingType != BuildingComponent.Category.Prop 
                                    && bldC.BuildingType != BuildingComponent.Category.Wall 
                                    && (bldC.BuildingType != BuildingComponent.Category.WallTower || (bldC.GetComponent<TowerContainerComponent>().NumTroops) > 0)));
                        });
        }

        private void FireAtRandomTarget()
        {
            // Materialised so the purge below can remove entries by index.
            List<GameObject> allReacheableBuildings = GetEnemiesEnumeration(objectTracker, GameObject.WorldPosition).ToList();

            #region purge
            bool removedParam = true;
            while (removedParam)
            {
                removedParam = false;
                for (int i = allReacheableBuildings.Count - 1; i >= 0; --i)
                {
                    HealthComponent targetHC = allReacheableBuildings[i].GetComponent<HealthComponent>();
                    // A target is dropped when it has no HealthComponent, is dead, or already has
                    // enough shots queued to kill it. With DamagePerHit 1800 and health 3000, one
                    // queued shot needs 1800, which is under 3000, so the target stays; two queued
                    // shots need 3600, so it is removed.
                    if (targetHC == null || !targetHC.Alive || ( projectilesShotPerTarget.ContainsKey(allReacheableBuildings[i]) && targetHC.Health < DamagePerHit * projectilesShotPerTarget[allReacheableBuildings[i]].Count))
                    {
                        allReacheableBuildings.RemoveAt(i);
                        removedParam = true;
                    }
                }
            }
            #endregion

            if (allReacheableBuildings.Count > 0)
            {
                FastRandom random = Scene.Commander.Random;
                // Uses the commander's shared random generator for the choice.
                int selectedIndex = random.Next(0, allReacheableBuildings.Count - 1);

                AttackTarget Attacker = new AttackTarget(allReacheableBuildings[selectedIndex]);

                // AttackSounds is indexed by the building's structure type cast to int; the Count
                // check leaves the sound null when the list is too short for that index.
                string AttackSound = Attacker.Building != null && AttackSounds != null && AttackSounds.Count > (int)Attacker.Building.BuildingStructure ? AttackSounds[(int)Attacker.Building.BuildingStructure] : null;
                Template HitMark = Attacker.Building != null ? GetHitMark(Attacker.Building.BuildingStructure) : null;

                if (projectileManager != null && AttackProjectileVisual != null)
                {
                    Vector3 spawnPosition = GameObject.WorldPosition + AttackProjectileSpawnHeightOffset * Vector3.Up;
                    // The shot's travel starts at spawnPosition, while visualStartPosition and the
                    // spawn effect use the optional spawn location object.
                    Vector3 fireZone = AttackProjectileSpawnLocation != null ? AttackProjectileSpawnLocation.WorldPosition : spawnPosition;

                    if (!Scene.Headless && AttackProjectileSpawnVfx != null)
                        Scene.Root.AddGameObject(AttackProjectileSpawnVfx, fireZone);


                    bool doubleProjectile = false;
                    var targetProj = new ProjectileManagerComponent.TargetProjectile(GameObject, spawnPosition, AttackProjectileVisual, Attacker.GameObject
                    , doubleProjectile
                    , DamageOrigin.Card 
                    , AttackProjectileSpeed
                    , AttackProjectileHeightRatio + AttackProjectileHeightRatioVariation * ((float)Scene.Commander.Random.NextDouble() - 0.5f)
                    , DamagePerHit, DamageRadius
                    , damageRatioAtRadius: DamageRatioAtRadius
                    , projectileSound: AttackSound
                    , damageVfx: (AttackProjectileDamageFX ?? HitMark)
                    , targetPosition: Vector3.Zero, visualStartPosition: fireZone);

                    // The shot is recorded before it is thrown, so the purge on the next shot
                    // already counts it against this target.
                    if (projectilesShotPerTarget.ContainsKey(Attacker.GameObject))
                    {
                        projectilesShotPerTarget[Attacker.GameObject].Add(targetProj);
                    }
                    else
                    {
                        projectilesShotPerTarget[Attacker.GameObject] = new List<ProjectileManagerComponent.TargetProjectile> { targetProj };
                    }

                    projectileManager.ThrowProjectile(targetProj);
                }

                // Counts even when no projectile is thrown because the manager or visual is
                // missing, so the damage stage still ends after NumberOfHits calls.
                hitFired++;
            }
            else
            {
                // With no valid target left, the remaining hits are skipped and the next check in
                // OnConstantUpdate moves straight to Healing.
                hitFired = NumberOfHits;
            }
        }
        #endregion

        #region HEAL
        /// <summary>
        /// Heals every attacking soldier or building the tracker reports within Spellradius of the
        /// spell's position; an exclude filter of zero applies no exclusions.
        /// </summary>
        private void healUnits()
        {
            TrackedObject allTrackedObjects = TrackedObject.AttackingSoldierOrBuilding;
            ObjectTrackerComponent.ExcludeFilter defaultFilter = 0;

            List<GameObject> HealableObject = objectTracker.GetAll(allTrackedObjects, GameObject.WorldPosition, Spellradius, defaultFilter).ToList();

            foreach (GameObject go in HealableObject)
                heal1Unit(go);
        }

        private void heal1Unit(GameObject unit)
        {
            // Objects without a HealthComponent are skipped before any healing effect is spawned.
            if (unit == null) return;
            HealthComponent healthComponent = unit.GetComponent<HealthComponent>();
            if (healthComponent == null) return;
            if (!Scene.Headless && HealingFX != null)
                Scene.Root.AddGameObject(HealingFX, unit.WorldPosition);
            healthComponent.Heal(Heal, null);

        }
        #endregion

        #region UPDATE_SPELL
        /// <summary>
        /// Runs the spell on the fixed time step. PhoenixTimer counts down by the constant delta
        /// each step, and each stage acts only once it reaches zero or below, then reloads the
        /// timer for the next wait.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            if (!PostEffectTransition.IsDone)
            {
                PostEffectTransition.CurrentTime += Scene.ConstantDeltaTime.Seconds;
            }

            PhoenixTimer -= Scene.ConstantDeltaTime;

            // Recomputed on every step from DurationAttacking, replacing the constructor default;
            // with DurationAttacking of 2.5 s and 5 hits, shots are 0.5 s apart, and Healing
            // starts 0.5 s after the last shot.
            durationBetweenHits = DurationAttacking / NumberOfHits;
            durationAfterLastHit = durationBetweenHits;

            switch (state)
            {
                case State.Waiting:
                    {
                        // Entering Damaging resets hitFired and reloads the timer with
                        // DurationStateWaiting, which becomes the delay before the first shot.
                        if (PhoenixTimer <= ConstantTime.Zero)
                        {
                            PhoenixTimer = DurationStateWaiting;
                            hitFired = 0;
                            state = State.Damaging;
                            if (!Scene.Headless)
                                if (!string.IsNullOrEmpty(PhoenixFirebreathSfx))
                                    VoxManager.PlaySound(PhoenixFirebreathSfx);
                        }
                        break;
                    }
                case State.Damaging:
                    {
                        if (PhoenixTimer <= ConstantTime.Zero)
                        {
                            // Each expiry fires one shot; the check after it decides whether this
                            // was the last one.
                            FireAtRandomTarget();
                            if (hitFired >= NumberOfHits) //if we have reached the max number of hits
                            {
                                hitFired = 0;
                                state = State.Healing;
                                PhoenixTimer = durationAfterLastHit;
                            }
                            else
                            {
                                PhoenixTimer = durationBetweenHits;
                            }
                        } break;
                    }
                case State.Healing:
                    {
                        if (PhoenixTimer <= ConstantTime.Zero)
                        {
                            // Healing happens once, then the timer is reloaded with
                            // DurationHealing before the spell ends.
                            healUnits();
                            state = State.Ending;
                            PhoenixTimer = DurationHealing;
                        }
                        break;
                    }
                case State.Ending:
                    {
                        if (PhoenixTimer <= ConstantTime.Zero)
                        {
                            // Applies the transition's current value before the object goes away.
                            if (postEffect != null)
                            {
                                postEffect.Amount = PostEffectTransition.Value;
                            }

                            if (phoenixVfx != null)
                            {
                                // Only the first component implementing IVfxEndTrigger is told to
                                // end; the reference is cleared either way.
                                var vfxEndTrigger = phoenixVfx.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                                if (vfxEndTrigger != null) vfxEndTrigger.TriggerEnd();
                                phoenixVfx = null;
                            }

                            // Destroys the spell's own object after DurationHealing has elapsed.
                            GameObject.Destroy();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Presentation only: skipped when headless, and stops writing the post-effect amount once
        /// the transition is done.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            if (Scene.Headless) return;
            
            if (postEffect != null && !PostEffectTransition.IsDone)
            {
                postEffect.Amount = PostEffectTransition.Value;
            }
        }
        #endregion
        #region UTILS
        void OnSoldierDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            var deadHC = args.DeadGo.GetComponent<HealthComponent>();
            deadHC.OnDeathEvent -= OnSoldierDeath;
        }
        #endregion

        #region IMPLEMENTATION_OF_PURE_VIRTUAL_METHODS
        /// <summary>
        /// The preview is scaled on its horizontal axes by Spellradius and keeps a height of 1.
        /// </summary>
        public override void ScalePreview(GameObject preview)
        {
            preview.LocalScale = new Vector3(Spellradius, 1f, Spellradius);
        }

        /// <summary>
        /// Uses the same target query as the damage stage, centred on the cast position instead of
        /// the spell's current position.
        /// </summary>
        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker_)
        {
            return GetEnemiesEnumeration(objectTracker_, castPosition);
        }
        /// <summary>
        /// A cast is accepted when the pathfinding component reports the position in range for
        /// Spellradius; the tracker argument is not used.
        /// </summary>
        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker_, GamePathfindingComponent pathfinding)
        {
            return pathfinding.IsInRange(castPosition, Spellradius);
        }
        #endregion

        #region STATE
        /// <summary>
        /// Stages in the order OnConstantUpdate moves through them; Ending is terminal and destroys
        /// the object.
        /// </summary>
        private enum State { Waiting, Damaging, Healing, Ending}
        #endregion
    }
}
