/*
 * Reduces the level of buildings near the cast point for the current battle. A building qualifies
 * only if it passes CanTakeover: its level is above 1 and it has a defensive component that can be
 * taken over. When the spell starts, GetTargets picks the qualifying buildings, and the closest
 * one is hit at once. OnConstantUpdate hits the rest after a countdown. Each building that is hit
 * is recorded with its visuals in affectedBuildingsList. A death handler or OnStop later removes
 * the visuals and drops the record. IsValid, ShouldSnapTo and GetAffectedObjects use the same
 * CanTakeover check for targeting.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode]
    [Component("Game Specific/Spells/LevelDown Spell", false)]
    class LevelDownSpellComponent : SpellComponent
	{
        [PrePoolAttack(1, 5)]
        public Template CastVfx { get; set; }

        [PrePoolAttack(1, 2)]
        public Template CastStartVfx { get; set; }

        [Sound]
        public string CastSfx { get; set; }

        /// <summary>
        /// The four overlay values are passed to the PulsedOverlay that StartLevelDown creates on
        /// each affected building.
        /// </summary>
        public Color OverlayColor { get; set; }
        public float OverlayMultiply { get; set; }
        public float OverlayPulseDuration { get; set; }
        public float OverlayFadeDuration { get; set; }
        public float PreviewRadius { get; set; }

        /// <summary>
        /// The amount passed to ReduceLevelForBattle for the first building, and for the other
        /// buildings unless LevelReduction_Enhanced overrides it.
        /// </summary>
        [DisplayableParameter("LevelReduction")]
        public int LevelReduction { get; set; }

        /// <summary>
        /// Extra targets added to the single primary target when IsEnhanced or
        /// UseTweakedEnhancedEffect is set; the default of 5 allows up to 6 buildings.
        /// </summary>
        [DisplayableParameter("Bounces")]
        public int NumTargets_Enhanced { get; set; }
        /// <summary>
        /// OnStart always searches this radius, even for the single target of a plain cast.
        /// </summary>
        public float SpreadRadius_Enhanced { get; set; }
        /// <summary>
        /// OnConstantUpdate counts this property down, so the remaining targets are hit once it
        /// reaches zero.
        /// </summary>
        public ConstantTime SpreadDelaySecs_Enhanced { get; set; }

        /// <summary>
        /// Applies only to bounced buildings, only with UseTweakedEnhancedEffect, and only when
        /// above zero, so the default of -1 leaves them at LevelReduction.
        /// </summary>
        [DisplayableParameter("SecondLevelReduction")]
        public int LevelReduction_Enhanced { get; set; }

        public bool UseTweakedEnhancedEffect { get; set; }

        /// <summary>
        /// Holds what must be undone for one building when its effect ends: the cast VFX to destroy
        /// and the overlay to fade. In headless mode both stay null.
        /// </summary>
        private class AffectedBuilding
        {
            public GameObject castVfxObject;
            public GameObject building;
            public PulsedOverlay overlay;

            public AffectedBuilding()
            {
                castVfxObject = null;
                building = null;
                overlay = null;
            }
        };
        
		/// <summary>
		/// affectedBuildingsList holds only buildings whose level was actually reduced.
		/// possibleTargetsList holds targets still waiting for the delayed spread. OnStop nulls
		/// both.
		/// </summary>
		List<AffectedBuilding> affectedBuildingsList = null;
        List<GameObject> possibleTargetsList = null;
        /// <summary>
        /// Makes the delayed spread run only once.
        /// </summary>
        bool isEnhancedCastingDone = false;

        public LevelDownSpellComponent()
        {
            OverlayColor = new Color(0, 0, 0.8f, 1);
            OverlayMultiply = 1.5f;
            OverlayPulseDuration = 1.5f;
            OverlayFadeDuration = 0.25f;
            PreviewRadius = 10;
            LevelReduction = 1;
            NumTargets_Enhanced = 5;
            SpreadRadius_Enhanced = 50;
            SpreadDelaySecs_Enhanced = ConstantTime.FromSeconds(5);
            LevelReduction_Enhanced = -1;
            affectedBuildingsList = new List<AffectedBuilding>();
        }

        public override void OnStart()
        {
            base.OnStart();

            isEnhancedCastingDone = false;

            // Targets are searched around the spell's position with its height set to zero.
            Vector3 castPos = new Vector3(GameObject.WorldPosition.X, 0, GameObject.WorldPosition.Z);
            ObjectTrackerComponent objTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            int numTargets = 1;
            if (IsEnhanced || UseTweakedEnhancedEffect)
            {
                numTargets += NumTargets_Enhanced;
            }
            // GetTargets puts the closest building first, so the first entry is the primary
            // target.
            possibleTargetsList = GetTargets(castPos, objTracker, SpreadRadius_Enhanced, numTargets);

            GameObject firstTarget = possibleTargetsList.First();
            if (firstTarget != null)
            {
                StartLevelDown(firstTarget, true);
                // After this removal, the list holds only the targets for the delayed spread.
                possibleTargetsList.RemoveAt(0);
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if (affectedBuildingsList != null && affectedBuildingsList.Count > 0)
            {
                // A copy is iterated because EndLevelDown removes entries from
                // affectedBuildingsList, and changing the list while enumerating it directly would
                // throw.
                foreach (var bld in affectedBuildingsList.ToList())
                {
                    EndLevelDown(bld);
                }
            }

            possibleTargetsList.Clear();
            affectedBuildingsList.Clear();
            // From here on both lists are null, which is why OnBuildingDeath checks for null.
            possibleTargetsList = null;
            affectedBuildingsList = null;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // The list is empty when neither enhancement flag added extra targets or none were
            // found, so the countdown then never runs.
            if (!isEnhancedCastingDone && possibleTargetsList.Count >= 1)
            {
                // With the default of 5 seconds, the branch fires on the first update after the
                // running decrement reaches zero or below. All waiting targets are then hit
                // together as non-first buildings.
                if (SpreadDelaySecs_Enhanced <= ConstantTime.Zero)
                {
                    isEnhancedCastingDone = true;
                    foreach (GameObject bld in possibleTargetsList)
                    {
                        StartLevelDown(bld, false);
                    }
                    possibleTargetsList.Clear();
                }

                // proceed with the timer delay
                SpreadDelaySecs_Enhanced -= Scene.ConstantDeltaTime;
            }
        }

        /// <summary>
        /// Applies the reduction to one building. Visuals, the death subscription and the record
        /// are added only when ReduceLevelForBattle returns true. firstBuilding selects which
        /// reduction amount is used.
        /// </summary>
        void StartLevelDown(GameObject bld, bool firstBuilding)
        {
            if (bld == null)
                return;

            AffectedBuilding aBld = new AffectedBuilding();
            UpgradeComponent bldUpgrade = bld.GetComponent<UpgradeComponent>();
            if (bldUpgrade != null)
            {
                var levelReduction = LevelReduction;
                if (UseTweakedEnhancedEffect && !firstBuilding)
                {
                    // The first building always gets the LevelReduction
                    // Secondary/bounced buildings will (may) receive a lower level reduction value
                    if (LevelReduction_Enhanced > 0)
                        levelReduction = LevelReduction_Enhanced;
                }

                // Reduce Level for battle (not for eternity)
                if (bldUpgrade.ReduceLevelForBattle(levelReduction))
                {
                    // Headless runs skip sound and visuals, so their records hold only the
                    // building.
                    if (!Scene.Headless)
                    {
                        // vfx
                        if (CastStartVfx != null)
                            Scene.Root.AddGameObject(CastStartVfx, bld.WorldPosition);

                        if (!string.IsNullOrEmpty(CastSfx))
                            VoxManager.PlaySound(CastSfx, bld.WorldPosition);

                        // An overlay is added only to buildings that have a
                        // ColorOverlayHandlerComponent.
                        ColorOverlayHandlerComponent overlayHandler = bld.GetComponent<ColorOverlayHandlerComponent>();
                        if (overlayHandler != null)
                        {
                            aBld.overlay = new PulsedOverlay(
                                OverlayColor,
                                OverlayMultiply,
                                OverlayPulseDuration,
                                OverlayFadeDuration);
                            overlayHandler.AddOverlay(aBld.overlay);
                        }

                        if (CastVfx != null)
                            aBld.castVfxObject = Scene.Root.AddGameObject(CastVfx, bld.WorldPosition);

                    }

                    // watch when the affected building is destroyed
                    HealthComponent healthComponent = bld.GetComponent<HealthComponent>();
                    // OnBuildingDeath removes this subscription itself when it fires.
                    healthComponent.OnDeathEvent += OnBuildingDeath;

                    aBld.building = bld;
                    affectedBuildingsList.Add(aBld);
                }
            }
        }

        /// <summary>
        /// Destroys the cast VFX, fades the overlay and drops the record. The level change made by
        /// ReduceLevelForBattle is not touched here.
        /// </summary>
        void EndLevelDown(AffectedBuilding bld)
        {
            if (bld == null)
                return;

            if (bld.castVfxObject != null)
            {
                bld.castVfxObject.Destroy();
                bld.castVfxObject = null;
            }

            if (bld.overlay != null)
            {
                bld.overlay.FadeOut();
                bld.overlay = null;
            }

            affectedBuildingsList.Remove(bld);

            bld = null;
        }

        void OnBuildingDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            HealthComponent healthComponent = (HealthComponent)sender;
            // Unsubscribing first makes the handler fire only once per building. The null check
            // below covers deaths that happen after OnStop.
            healthComponent.OnDeathEvent -= OnBuildingDeath;

            if (affectedBuildingsList == null)
                return;

            // The record is found by matching the dead object against the stored building.
            AffectedBuilding bld = affectedBuildingsList.First(x => x.building == args.DeadGo);
            if (bld != null)
            {
                EndLevelDown(bld);
            }
        }

        public override void ScalePreview(GameObject preview)
        {
            float radius = PreviewRadius;
            preview.LocalScale = new Vector3(radius, 1, radius);
        }

        /// <summary>
        /// True for objects whose UpgradeComponent level is above 1 and that have any ITakeover
        /// component that can be taken over and is defensive.
        /// </summary>
        private bool CanTakeover(GameObject go)
        {
            var upgrader = go.GetComponent<UpgradeComponent>();
            if (upgrader != null && upgrader.Level > 1)
            {
                return go.AllComponents.Any((x) =>
                {
                    var takeOver = x as ITakeover;
                    return takeOver != null && takeOver.CanBeTakenOver && takeOver.IsDefensive;
                });
            }

            return false;
        }

        /// <summary>
        /// Yields the soldiers spawned by the building's outpost spawner before the building
        /// itself, and nothing when the object at the cast position fails CanTakeover.
        /// </summary>
        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            GameObject target = objectTracker.GetObjectAt(castPosition);
            if (target != null)
            {
                var building = target.GetComponent<BuildingComponent>();

                if (building != null && CanTakeover(building.GameObject))
                {
                    var spawner = building.GetComponent<OutpostSoldierSpawnerComponent>();
                    if (spawner != null)
                    {
                        foreach (SoldierComponent soldier in spawner.SpawnedUnits)
                        {
                            yield return soldier.GameObject;
                        }
                    }

                    yield return target;
                }
            }

            yield break;
        }

        /// <summary>
        /// Valid only when the object exactly at the cast position is a building that passes
        /// CanTakeover.
        /// </summary>
        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            GameObject target = objectTracker.GetObjectAt(castPosition);
            if (target != null)
            {
                var building = target.GetComponent<BuildingComponent>();
                if (building != null && CanTakeover(building.GameObject))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Filters buildings by CanTakeover and sorts them by squared distance from this spell's
        /// object. If there are at most numMax, all are returned in that order. Otherwise the
        /// closest is kept and the rest are drawn at random. For example, with 8 candidates and
        /// numMax 6, it keeps the closest plus 5 random picks from the other 7.
        /// </summary>
        private List<GameObject> GetTargets(Vector3 castPosition, ObjectTrackerComponent objectTracker, float radius, int numMax = 1)
        {
            var buildingList = objectTracker.GetBuildingsInRange(castPosition, radius, true, true);
            var takeoverList = buildingList.Where(x => CanTakeover(x));

            // Squared distance gives the same order without a square root.
            var orderedList = takeoverList.OrderBy(x => Vector3.DistanceSq(x.WorldPosition, this.GameObject.WorldPosition)).ToList();
            if (orderedList.Count <= numMax)
                return orderedList;

            var selectedTargets = new List<GameObject>();

            // Get the FIRST target ALWAYS the closest
            selectedTargets.Add(orderedList[0]);
            orderedList.RemoveAt(0);

            while (selectedTargets.Count < numMax)
            {
                // Get a random target
                int index = Scene.Commander.Random.Next(0, orderedList.Count);
                selectedTargets.Add(orderedList[index]);
                orderedList.RemoveAt(index);
            }

            return selectedTargets;
        }

        /// <summary>
        /// Snapping uses the same building and takeover test as IsValid.
        /// </summary>
        public override bool ShouldSnapTo(GameObject target)
        {
            BuildingComponent building = target.GetComponent<BuildingComponent>();
            return building != null && CanTakeover(building.GameObject);
        }

    }
}
