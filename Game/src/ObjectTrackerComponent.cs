/*
 * Tracks what can be attacked in a battle scene: live buildings collected once after start, plus
 * attacking and defending soldiers held in two grid spatial partitions. Registration calls fill
 * the partitions and death events empty them. OnStart sizes the partitions from the attack grid.
 * OnPostStart runs after it, collects the buildings and builds the walking-distance approximator
 * that building selection uses and both partitions share. Queries such as GetClosest and GetAll
 * combine partition lookups, filtered by a selector built from ExcludeFilter flags, with linear
 * scans of the building list. Death handlers remove the soldier, unsubscribe and then pass the
 * object to the public death callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using Game.Ai;

namespace Game
{
    /// <summary>
    /// Keeps track of all buildings and soldiers that can be attacked.
    /// Buildings are referenced from ObjectMapReferencesComponent.Buildings
    /// Soldiers are registered and un-registered via calls from either SoldierComponent or DefenderCompanyComponent
    /// </summary>
    [Component("Game Specific/Meta/Object Tracker")]
    [KeepInHeadlessMode]
    internal class ObjectTrackerComponent : Component
    {
        /// <summary>
        /// Only used by the NonReachable check inside the selector built by CreateSelector.
        /// </summary>
        private GamePathfindingComponent pathfinder;

        /// <summary>
        /// Null until InitializeBuildings runs during OnPostStart. It holds one snapshot wrapper
        /// per building, and entries stay in the list after the building dies; queries skip them
        /// through health.Alive.
        /// </summary>
        private List<AttackableBuilding> Buildings;
        /// <summary>
        /// Captured in OnPostStart and walked by GetDeployNodesInRange on each call.
        /// </summary>
        IEnumerable<DeployNodeComponent> deployments;

        /// <summary>
        /// Both partitions are null until OnStart creates them, which is why ClearAttackingSoldiers
        /// checks for null.
        /// </summary>
        private GridSpatialPartition attackingSoldiers = null;
        private GridSpatialPartition defendingSoldiers = null;

        /// <summary>
        /// Raised by the death handlers after the dead soldier has been removed from its partition
        /// and unsubscribed.
        /// </summary>
        public System.Action<GameObject> OnAttackerDeath = null;
        public System.Action<GameObject> OnDefenderDeath = null;

        /// <summary>
        /// Stands in for an unlimited range. It is the field's corner-to-corner distance times 1.5:
        /// a 10 by 10 tile field with TileSize 2 spans (0,0) to (20,20), so the diagonal is about
        /// 28.3 and maxDist is about 42.4.
        /// </summary>
        private float maxDist;

        /// <summary>
        /// A ready-made exclusion set for targeting. NonReachable and Resources are left out, so a
        /// caller who wants them must OR them in.
        /// </summary>
        public static readonly ExcludeFilter NotAttackableFilters = ExcludeFilter.NonDeployed 
            | ExcludeFilter.Cloacked 
            | ExcludeFilter.Jumping 
            | ExcludeFilter.Flying;

        WalkingDistanceApproximator walkingDistApprox;

        /// <summary>
        /// Enumerates the partitions directly, so the results reflect registrations at the moment
        /// of enumeration.
        /// </summary>
        public IEnumerable<GameObject> AttackingSoldiers { get { return attackingSoldiers; } }
        public IEnumerable<GameObject> DefendingSoldiers { get { return defendingSoldiers; } }
        /// <summary>
        /// Yields attackers first, then defenders.
        /// </summary>
        public IEnumerable<GameObject> AllSoldiers { get { return attackingSoldiers.Concat(defendingSoldiers); } }
        public IEnumerable<BuildingComponent> AllBuildings { get { return Buildings.Select(x => x.building); } }
        [DoNotSerialize] 
        public bool ShowApproximationGrid
        {
            // Reads false and ignores writes until InitializeBuildings has created the
            // approximator.
            get { return walkingDistApprox != null ? walkingDistApprox.ShowDebugMesh : false; }
            set { if (walkingDistApprox != null) walkingDistApprox.ShowDebugMesh = value; }
        }

        public override void OnStart()
        {
            base.OnStart();

            GameObject gameplay = Scene.GetGameplay();

            AttackGridComponent grid = gameplay.GetComponent<AttackGridComponent>();
            // Bounds are in tile indices; multiplying by TileSize converts them to world units.
            GridFieldBounds bounds = grid.Field.Bounds;
            Vector2 min = new Vector2(bounds.MinX * grid.TileSize, bounds.MinY * grid.TileSize);
            // The +1 makes max the far edge of the last tile rather than its origin.
            Vector2 max = new Vector2((bounds.MaxX + 1) * grid.TileSize, (bounds.MaxY + 1) * grid.TileSize);

            maxDist = Vector2.Distance(min, max) * 1.5f;

            // Both partitions cover the same world rectangle.
            attackingSoldiers = new GridSpatialPartition(min, max, 20f);
            defendingSoldiers = new GridSpatialPartition(min, max, 20f);

            pathfinder = gameplay.GetComponent<GamePathfindingComponent>();
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            // Done in post start so that deploy nodes started during OnStart are enumerable.
            deployments = Scene.EnumerateActiveComponents<DeployNodeComponent>();
            InitializeBuildings();
        }

        // called at post start
        public void InitializeBuildings()
        {
            // Scans every descendant of each root child except the one named "Gameplay". It keeps
            // objects that have a BuildingComponent and a HealthComponent with StartHealthRatio
            // above zero, so buildings that start destroyed are never tracked.
            Buildings = Scene
                .Root
                .Children
                .Where(x => x.Name != "Gameplay")
                .SelectMany(x => x.AllChildren)
                .Where(x =>
                {
                    if (x.GetComponent<BuildingComponent>() != null)
                    {
                        HealthComponent health = x.GetComponent<HealthComponent>();
                        return health != null && health.StartHealthRatio > 0f;
                    }
                    else
                        return false;
                })
                .Select(x => new AttackableBuilding(x))
                .ToList();
            
            // A fresh approximator is built on every call, so calling InitializeBuildings again
            // replaces the one the partitions share.
            walkingDistApprox = new WalkingDistanceApproximator(Scene.GetGameplay().GetComponent<AttackGridComponent>());
            // Areas of interest are added only outside the Build phase. Every category except
            // Decorative, Prop and Statue contributes its footprint.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build)
            {
                foreach (var building in Buildings
                             .Where(b => (b.building.BuildingType != BuildingComponent.Category.Decorative 
                                         && b.building.BuildingType != BuildingComponent.Category.Prop 
                                         && b.building.BuildingType != BuildingComponent.Category.Statue)
                                         || b.building.BuildingType == BuildingComponent.Category.WallTower))
                {
                    walkingDistApprox.AddAreaOfInterest(building.building.Area);
                }
            }
            // Called after all areas of interest have been added.
            walkingDistApprox.FinishCreate(Scene);

            // Both partitions share this approximator.
            attackingSoldiers.walkingDistanceApproximator = walkingDistApprox;
            defendingSoldiers.walkingDistanceApproximator = walkingDistApprox;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // Both partitions are refreshed every constant update, attackers first.
            attackingSoldiers.Update();
            defendingSoldiers.Update();
        }
        
        public override void OnStop()
        {
            base.OnStop();

            // Only attackers are released on stop; defending soldiers stay registered together
            // with their death subscriptions.
            ClearAttackingSoldiers();
        }

        /// <summary>
        /// Returns all the spawn points (deployment nodes) of the attacker that lies within range
        /// </summary>
        public IEnumerable<DeployNodeComponent> GetDeployNodesInRange(Vector3 pos, float range)
        {
            // The distance check is done on the ground plane, so height differences do not count.
            pos.Y = 0f;

            float rangeSq = range * range;

            foreach (DeployNodeComponent dn in deployments)
            {
                if (!dn.Enabled)
                    continue;

                // A node is in range when the query circle reaches its touch circle. For example,
                // range 10 and radius 2 accept nodes up to 12 units away, which is 144 when
                // squared.
                float effectiveRange = range + dn.NodeTouchCircleRadius;
                Vector3 dnPos = dn.GameObject.WorldPosition;
                dnPos.Y = 0f;

                if ((dnPos - pos).LengthSq <= (effectiveRange*effectiveRange))
                {
                    yield return dn;
                }
            }
        }

        /// <summary>
        /// Returns the first AttackableBuilding found that makes contact with the structure bounds, 
        /// if any.
        /// </summary>
        public GameObject GetObjectAt(Vector3 position)
        {
            // Linear scan in list order. Where footprints overlap, the earliest live building in
            // the list wins.
            foreach (AttackableBuilding building in Buildings)
            {
                if (building.health.Alive && building.building.Area.Contains(new Vector2(position.X, position.Z)))
                    return building.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Creates a selector function that filters out game objects based on the provided filter.
        /// </summary>
        private System.Func<GameObject, bool> CreateSelector(ExcludeFilter filter, Vector3 position = default(Vector3))
        {
            // The lambda captures filter and position. SoldierComponent is fetched lazily at most
            // once and reused by the later checks. An object without a SoldierComponent passes
            // every soldier-based check and is held back only by NonReachable.
            return x =>
            {
                SoldierComponent soldier = null;

                if ((filter & ExcludeFilter.NonDeployed) != 0)
                {
                    soldier = soldier??x.GetComponent<SoldierComponent>();
                    if (soldier != null && !soldier.Deployed)
                        return false;
                }
                if ((filter & ExcludeFilter.Jumping) != 0)
                {
                    soldier = soldier??x.GetComponent<SoldierComponent>();
                    if (soldier != null && soldier.Jumping)
                        return false;
                }
                if ((filter & ExcludeFilter.Flying) != 0)
                {
                    soldier = soldier ?? x.GetComponent<SoldierComponent>();
                    if (soldier != null && soldier.Flying)
                        return false;
                }
                if ((filter & ExcludeFilter.NonReachable) != 0)
                {
                    // Rejects the target when the pathfinder reports the way from the captured
                    // position to the target blocked, passing wall, damaged wall, almost destroyed
                    // wall and barricade zones.
                    if (pathfinder.IsPathBlocked(position, x.WorldPosition, GamePathfindingComponent.MakeCostFunc(0, 0, -1, -1, 0), Zone.Wall | Zone.WallDamaged | Zone.WallAlmostDestroyed | Zone.Barricade))
                        return false;
                }
                if ((filter & ExcludeFilter.Cloacked) != 0)
                {
                    soldier = soldier ?? x.GetComponent<SoldierComponent>();
                    if (soldier != null && soldier.IsCloaked)
                        return false;
                }
                return true;
            };
        }

        /// <summary>
        /// Find the closest object of select type, with the option to exlude filters. 
        /// (A building could for example not be exposed, or a soldier not deployed).
        /// </summary>
        public GameObject GetClosest(TrackedObject objectType, Vector3 position, float minRange, float maxRange, ExcludeFilter filter = 0, Dictionary<Template, float> attackInterestModifiers = null)
        {
            // The selector uses position as the start point for the NonReachable path check.
            var currentFilter = CreateSelector(filter, position);
            // float.MaxValue means unlimited; it is replaced by maxDist so the partitions search a
            // bounded area.
            maxRange = maxRange == float.MaxValue ? maxDist : maxRange;

            GameObject closestAtk = (objectType & TrackedObject.AttackingSoldier) != 0 ? attackingSoldiers.GetClosestFrom(position, minRange, maxRange, currentFilter) : null;
            GameObject closestDef = (objectType & TrackedObject.DefendingSoldier) != 0 ? defendingSoldiers.GetClosestFrom(position, minRange, maxRange, currentFilter) : null;

            // Building candidates come from GetClosestBuilding, which applies walking distance,
            // attack interest and the optional per-template modifiers.
            AttackableBuilding defBldg = (objectType & TrackedObject.DefendingBuilding) != 0 ? GetClosestBuilding(position, minRange, maxRange, true, attackInterestModifiers) : null;
            AttackableBuilding atkBldg = (objectType & TrackedObject.AttackingBuilding) != 0 ? GetClosestBuilding(position, minRange, maxRange, false, attackInterestModifiers) : null;

            GameObject closestSoldier = closestAtk;
            // Keeps the nearer of the two soldier candidates; on a tie the attacker is kept.
            if (closestSoldier == null || (closestDef != null && position.DistanceSq(closestDef.WorldPosition) < position.DistanceSq(closestSoldier.WorldPosition)))
            {
                closestSoldier = closestDef;
            }

            // Straight-line distance to the perimeter divided by AttackInterest, without the
            // template modifier. A building 20 units away with interest 2 scores 10 and so beats a
            // soldier 12 units away.
            float distDef = defBldg != null ? position.Distance(defBldg.building.NearestPointOnPerimeterFrom(position)) / defBldg.building.AttackInterest : float.MaxValue;
            float distAtk = atkBldg != null ? position.Distance(atkBldg.building.NearestPointOnPerimeterFrom(position)) / atkBldg.building.AttackInterest : float.MaxValue;

            // When the two scores are equal the attacking-side building wins.
            AttackableBuilding closestBuilding = distDef < distAtk ? defBldg : atkBldg;
            float closestBuildingDist = distDef < distAtk ? distDef : distAtk;

            if (closestBuilding == null)
            {
                return closestSoldier;
            }
            else if (closestSoldier == null)
            {
                return closestBuilding.gameObject;
            }

            // Compares a building's interest-scaled distance with a soldier's raw distance; ties
            // go to the soldier.
            return closestBuildingDist < position.Distance(closestSoldier.WorldPosition) ? closestBuilding.gameObject : closestSoldier;
        }

        public GameObject GetClosestSoldiersFromAroundPosition(bool defensive, Vector3 from, Vector3 position, float maxRange, ExcludeFilter filter = 0, Dictionary<Template, float> attackInterestModifiers = null)
        {
            // Reachability is tested from 'from', while the partition search is given both points.
            var currentFilter = CreateSelector(filter, from);
            maxRange = maxRange == float.MaxValue ? maxDist : maxRange;
            return defensive ? defendingSoldiers.GetClosestFromAroundPosition(from, position, maxRange, currentFilter) : attackingSoldiers.GetClosestFromAroundPosition(from, position, maxRange, currentFilter);
        }

        /// <summary>
        /// Finds all pbjects of given type and optional filter within a radius.
        /// </summary>
        public IEnumerable<GameObject> GetAll(TrackedObject objectType, Vector3 position, float maxRange, ExcludeFilter filter = 0)
        {
            // The result is a lazy concatenation in the order attacking soldiers, defending
            // soldiers, defensive buildings, attacking buildings.
            var currentFilter = CreateSelector(filter, position);
            var atkSoldiers = (objectType & TrackedObject.AttackingSoldier) != 0 ? attackingSoldiers.GetObjectInCircle(position, maxRange, currentFilter) : Enumerable.Empty<GameObject>();
            var defSoldiers = (objectType & TrackedObject.DefendingSoldier) != 0 ? defendingSoldiers.GetObjectInCircle(position, maxRange, currentFilter) : Enumerable.Empty<GameObject>();

            // The Resources exclude flag is inverted into the 'resources' include argument of the
            // building helper.
            var defBuildings = (objectType & TrackedObject.DefendingBuilding) != 0 ? GetBuildingsInRange(position, maxRange, true, (filter & ExcludeFilter.Resources) == 0) : Enumerable.Empty<GameObject>();
            var atkBuildings = (objectType & TrackedObject.AttackingBuilding) != 0 ? GetBuildingsInRange(position, maxRange, false, (filter & ExcludeFilter.Resources) == 0) : Enumerable.Empty<GameObject>();
            return atkSoldiers.Concat(defSoldiers).Concat(defBuildings).Concat(atkBuildings);
        }

        public IEnumerable<GameObject> GetAll(TrackedObject objectType, Rect area, ExcludeFilter filter = 0)
        {
            // No position is passed, so a NonReachable check here tests paths from the default
            // zero vector.
            var currentFilter = CreateSelector(filter);
            var atkSoldiers = (objectType & TrackedObject.AttackingSoldier) != 0 ? attackingSoldiers.GetObjectsInRect(area, currentFilter) : Enumerable.Empty<GameObject>();
            var defSoldiers = (objectType & TrackedObject.DefendingSoldier) != 0 ? defendingSoldiers.GetObjectsInRect(area, currentFilter) : Enumerable.Empty<GameObject>();

            var defBuildings = (objectType & TrackedObject.DefendingBuilding) != 0 ? GetBuildingsInRect(area, true, (filter & ExcludeFilter.Resources) == 0) : Enumerable.Empty<GameObject>();
            var atkBuildings = (objectType & TrackedObject.AttackingBuilding) != 0 ? GetBuildingsInRect(area, false, (filter & ExcludeFilter.Resources) == 0) : Enumerable.Empty<GameObject>();
            return atkSoldiers.Concat(defSoldiers).Concat(defBuildings).Concat(atkBuildings);
        }

        /// <summary>
        /// Returns the average position of the attackers' deploy nodes
        /// </summary>
        public Vector3 GetAverageAttackersPosition()
        {
            int numAttackers = 0;
            Vector3 averageAttackerPosition = Vector3.Zero;

            // Active deploy nodes are preferred. When there are none, every DeployNodeComponent
            // under the root is used, enabled or not.
            IEnumerable<DeployNodeComponent> attackers = Scene.EnumerateActiveComponents<DeployNodeComponent>();
            // if there are no active components, for now we need to fall back and use any inactive/disabled
            if (!attackers.Any())
                attackers = Scene.Root.AllComponents.OfType<DeployNodeComponent>();
            foreach (var attacker in attackers)
            {
                averageAttackerPosition += attacker.GameObject.WorldPosition;
                numAttackers++;
            }
            if (numAttackers > 0)
            {
                // Scaling the sum by the reciprocal gives the mean: nodes at (0,0,0) and (10,0,4)
                // average to (5,0,2).
                return (1.0f / numAttackers) * averageAttackerPosition;
            }

            // Returned only when no deploy nodes exist at all.
            return Vector3.Zero;
        }

        private IEnumerable<GameObject> GetBuildingsInRect(Rect rect, bool defensive, bool resources)
        {
            foreach (var building in Buildings)
            {
                // A building is yielded when it is alive, on the requested side, overlapping the
                // rectangle, and not a Resource building when resources is false.
                if (building.health.Alive && building.IsDefensive == defensive && building.building.Area.Overlaps(rect) && !(!resources && building.building.BuildingType == BuildingComponent.Category.Resource))
                {
                    yield return building.gameObject;
                }
            }
        }

        /// <summary>
        /// Returns the closest building to the given position
        /// </summary>
        private AttackableBuilding GetClosestBuilding(Vector3 position, float minRange, float maxRange, bool defensive, Dictionary<Template, float> attackInterestModifiers)
        {
            AttackableBuilding result = null;
            // Despite its name this holds the best score so far, not a distance.
            float minWalkingDist = float.MaxValue;
            float minRangeSq = minRange * minRange;
            float maxRangeSq = maxRange * maxRange;

            // We might not have any buildings since there might not be any defenders
            if (Buildings != null)
            {
                foreach (AttackableBuilding building in Buildings)
                {
                    if (!building.health.Alive)
                        continue;
                    // A building whose attack interest is zero or below is never chosen, which
                    // also keeps the score division below from dividing by zero.
                    if (building.building.AttackInterest <= 0f)
                        continue;

                    if (building.IsDefensive != defensive)
                        continue;

                    // True for buildings other than decorative, prop and statue ones, and for wall
                    // towers only while they hold at least one troop.
                    bool isAllowedToTarget = (building.building.BuildingType != BuildingComponent.Category.Decorative 
                                             && building.building.BuildingType != BuildingComponent.Category.Prop 
                                             && building.building.BuildingType != BuildingComponent.Category.Statue
                                             && building.building.BuildingType != BuildingComponent.Category.WallTower)
                                         || (building.building.BuildingType == BuildingComponent.Category.WallTower && building.towerContainer != null && building.towerContainer.NumTroops > 0);
                    
                    if (!isAllowedToTarget)
                    {
                        continue;
                    }

                    // Squared approximate walking distance from the position to the nearest point
                    // on the building's perimeter.
                    float newWalkingDistSq = walkingDistApprox.ApproximateWalkingDistanceSq(position,
                        building.building.NearestPointOnPerimeterFrom(position));
                    // The min and max range limits apply to walking distance, compared squared.
                    if (newWalkingDistSq > maxRangeSq || newWalkingDistSq < minRangeSq)
                        continue;
                        
                    // The modifier is looked up by the building's base template and defaults to 1
                    // when there is no dictionary, no template or no entry.
                    float modifier = attackInterestModifiers != null && building.gameObject.Template != null ? attackInterestModifiers.GetValueOrDefault(building.gameObject.Template.GetTemplateFromBase(), 1f) : 1f;
                    float attackInterestSq = building.building.AttackInterest * building.building.AttackInterest * modifier * modifier;
                    // The score is the squared walking distance over the squared effective
                    // interest. A building 30 away with interest 1 scores 900; one 40 away with
                    // interest 2 scores 400 and wins.
                    float score = newWalkingDistSq / attackInterestSq;
                    // Strict comparison: on equal scores the building earlier in the list is kept.
                    if (score < minWalkingDist)
                    {
                        minWalkingDist = score;
                        result = building;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Live buildings of the side opposite the source within range, resources included. A
        /// source without an ITeam component counts as defensive.
        /// </summary>
        public GameObject[] GetOtherPlayerBuildingsInOuterRange(GameObject source, float outerRange)
        {
            // Takes the first component implementing ITeam.
            var team = source.Components.FirstOrDefault(x => x is ITeam) as ITeam;
            bool sourceIsDefensive = team != null ? team.IsDefensive : true;
            // Asks for the opposite side with resources included, and materialises the result as
            // an array.
            return GetBuildingsInRange(source.WorldPosition, outerRange, !sourceIsDefensive, true).ToArray();
        }

        public IEnumerable<GameObject> GetBuildingsInRange(Vector3 pos, float range, bool defensive, bool resources)
        {
            // The range test is done on the ground plane.
            pos.Y = 0f;

            float rangeSq = range * range;

            foreach (var building in Buildings)
            {
                // && binds tighter than ||, so Resource buildings are skipped only when resources
                // is false.
                if (!building.health.Alive || building.IsDefensive != defensive || !resources && building.building.BuildingType == BuildingComponent.Category.Resource)
                    continue;

                Vector3 closestPoint = building.building.NearestPointOnPerimeterFrom(pos);
                closestPoint.Y = 0f;

                // Accepts buildings whose perimeter lies within range, and also any building whose
                // footprint contains the position itself.
                if (((closestPoint - pos).LengthSq <= rangeSq) || building.building.Area.Contains(new Vector2(pos.X, pos.Z)))
                {
                    yield return building.gameObject;
                }
            }
        }

        #region Soldiers
        /// <summary>
        /// A snapshot of a building's components taken once by InitializeBuildings. Position is
        /// copied at construction and never refreshed.
        /// </summary>
        class AttackableBuilding
        {
            public GameObject gameObject;
            public Vector3 position;

            public HealthComponent health;
            public BuildingComponent building;
            public TowerContainerComponent towerContainer;
            public ITeam team;

            public AttackableBuilding(GameObject go)
            {
                gameObject = go;
                position = go.WorldPosition;
                health = go.GetComponent<HealthComponent>();
                building = go.GetComponent<BuildingComponent>();
                towerContainer = go.GetComponent<TowerContainerComponent>();
                // The first component implementing ITeam decides the side.
                team = go.AllComponents.FirstOrDefault(x => x is ITeam) as ITeam;
            }

            /// <summary>
            /// A building without an ITeam component counts as defensive.
            /// </summary>
            public bool IsDefensive { get { return team != null ? team.IsDefensive : true; } }
        }

        /// <summary>
        /// Registers an attacking soldier at the object tracker the component will listen to the soldiers HealthComponent.OnDeathEvent
        /// </summary>
        public void RegisterAttackingSoldier(GameObject go)
        {
            // Null objects and objects already tracked are ignored. Soldiers without a
            // HealthComponent are never tracked, because removal relies on their death event.
            if (go != null)
            {
                if (!attackingSoldiers.Contains(go))
                {
                    HealthComponent healthComponent = go.GetComponent<HealthComponent>();
                    if (healthComponent != null)
                    {
                        healthComponent.OnDeathEvent += OnAttackingSoldierDeath;
                        attackingSoldiers.Add(go);
                    }
                }
            }
        }

        /// <summary>
        /// Registers an defending soldier at the object tracker the component will listens to soldiers HealthComponent.OnDeathEvent
        /// </summary>
        public void RegisterDefendingSoldier(GameObject go)
        {
            // Objects already tracked, and objects without a HealthComponent, are ignored.
            if (!defendingSoldiers.Contains(go))
            {
                HealthComponent healthComponent = go.GetComponent<HealthComponent>();
                if (healthComponent != null)
                {
                    healthComponent.OnDeathEvent += OnDefendingSoldierDeath;
                    defendingSoldiers.Add(go);
                }
            }
        }

        public void UnregisterDefendingSoldier(GameObject go)
        {
            // The handler is unsubscribed and Remove is called whether or not the object was
            // tracked.
            HealthComponent healthComponent = go.GetComponent<HealthComponent>();
            if (healthComponent != null)
                healthComponent.OnDeathEvent -= OnDefendingSoldierDeath;
            defendingSoldiers.Remove(go);
        }

        public void UnregisterAttackingSoldier(GameObject go)
        {
            // Only tracked, non-null objects are touched.
            if (go != null && attackingSoldiers.Contains(go))
            {
                HealthComponent healthComponent = go.GetComponent<HealthComponent>();
                if (healthComponent != null)
                {
                    healthComponent.OnDeathEvent -= OnAttackingSoldierDeath;
                }

                attackingSoldiers.Remove(go);
            }
        }

        /// <summary>
        /// Remove all attacking soldier kept at the object tracker
        /// </summary>
        public void ClearAttackingSoldiers()
        {
            if (attackingSoldiers != null)
            {
                // Disposed objects are skipped when unsubscribing; the partition is cleared only
                // after the loop, so it is not modified while being enumerated.
                foreach (var go in attackingSoldiers)
                {
                    if (!go.IsDisposed())
                    {
                        go.GetComponent<HealthComponent>().OnDeathEvent -= OnAttackingSoldierDeath;
                    }
                }
                attackingSoldiers.Clear();
            }
        }

        /// <summary>
        /// Called on attacking soldier death, remove the go from the container
        /// </summary>
        public void OnAttackingSoldierDeath(object sender, Game.HealthComponent.DeathEventArgs args)
        {
            // The soldier is removed before the callback fires, so OnAttackerDeath listeners
            // already see the updated set.
            if (attackingSoldiers.Contains(args.DeadGo))
                attackingSoldiers.Remove(args.DeadGo);

            // we need this check since it is not determined which OnState will be called first
            // if another event handler has already removed this event it does not need to be done twice
            if (!args.DeadGo.IsDisposed())
                args.DeadGo.GetComponent<HealthComponent>().OnDeathEvent -= OnAttackingSoldierDeath;

            // Subscribers receive the dead object after tracking has been dropped.
            if (OnAttackerDeath != null)
                OnAttackerDeath(args.DeadGo);
        }

        /// <summary>
        /// Called on defending soldier death, remove the go from the container
        /// </summary>
        public void OnDefendingSoldierDeath(object sender, Game.HealthComponent.DeathEventArgs args)
        {
            // Same order as the attacker handler: remove, unsubscribe if not disposed, then
            // notify.
            if (defendingSoldiers.Contains(args.DeadGo))
                defendingSoldiers.Remove(args.DeadGo);

            if (!args.DeadGo.IsDisposed())
                args.DeadGo.GetComponent<HealthComponent>().OnDeathEvent -= OnDefendingSoldierDeath;
            if (OnDefenderDeath != null)
                OnDefenderDeath(args.DeadGo);
        }
        #endregion

        /// <summary>
        /// The values are bit flags and can be combined: NonDeployed | Cloacked is 5, and
        /// CreateSelector tests each bit separately.
        /// </summary>
        [Flags]
        public enum ExcludeFilter
        {
            None = 0,
            NonDeployed = 1 << 0,	// excludes all non-deployed objects such as soldiers in broken squads
            NonReachable = 1 << 1,	// excludes all objects whose path is blocked by walls or barricades
            Cloacked = 1 << 2,		// excludes all cloaked soldiers
            Resources = 1 << 3,		// excludes resource building
            /// <summary>
            /// Excludes soldiers whose Jumping flag is set.
            /// </summary>
            Jumping = 1 << 4,
            /// <summary>
            /// Excludes soldiers whose Flying flag is set.
            /// </summary>
            Flying = 1 << 5
        }
    }
}
