/*
 * Keeps the player's four resource types as totals rebuilt from the ResourceStorageComponent
 * objects under the scene root, skipping the child named "Gameplay". It spreads every gain or loss
 * across those storages and reports amounts, HUD anchor positions, income details and loot
 * progress to the HUD component on the same object. Storages report changes through
 * StorageCapacityChanged and StorageQuantityChanged, which recompute a type's Capacity and Count
 * from scratch. AddResources and RemoveResources clamp or check against those totals, then hand
 * the amount to DistributeResource, which moves units by stealing priority and fill ratio. For
 * attacks, UpdateLootableResources captures what can be looted, Loot adds to the looted counters,
 * and UpdateLootHud turns both into percentages.
 */
using Game.Components.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    /// <summary>
    /// Every per-type list in this class is indexed by casting a ResourceType to int, so the lists
    /// depend on the enum's declaration order: Gold 0, Wood 1, Stone 2, Iron 3.
    /// </summary>
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Resources/Resources", false)]
    public class ResourcesComponent : Component
    {
        public class ResourceNotFoundException : Exception
        {
            public ResourceNotFoundException() { }
            public ResourceNotFoundException(string message) : base(message) { }
            public ResourceNotFoundException(string message, Exception inner) : base(message, inner) { }
        }

        public enum ResourceType
        {
            Gold,
            Wood,
            Stone,
            Iron
        }

        /// <summary>
        /// Chooses which end of GetStorageOrdered's result the keep-protected storages are placed
        /// at.
        /// </summary>
        private enum StorageOrder
        {
            RessourceCollection,
            RessourceSpending
        }

        /// <summary>
        /// Per-type settings plus the cached totals; the constructor creates one instance per
        /// ResourceType.
        /// </summary>
        public class Resource
        {
            public string Name { get; set; }

            /// <summary>
            /// Within this class it is written only by StorageQuantityChanged, as the sum of the
            /// quantities of built storages of this type.
            /// </summary>
            public ProtectedInt Count = 0;

            public int Capacity { get; set; }

            /// <summary>
            /// AddResources caps every addition with this value, so it is the free space left
            /// across all counted storages of the type.
            /// </summary>
            public int AvailableCapacity { get { return (int)(Capacity - Count); } }

            /// <summary>
            /// AddResources divides the requested amount by this to size the collect animation;
            /// with 10 per particle and 45 collected, ceil(4.5) gives 5 particles before clamping.
            /// </summary>
            public int CountPerCollectParticle { get; set; }

            public Template CollectParticle { get; set; }

            [Sound]
            public string CollectSound { get; set; }

            [Sound]
            public string SalvageSound { get; set; }

            [Sound]
            public string LootSound { get; set; }

            /// <summary>
            /// Loot raises this to at least 1 before dividing, so 0 means one particle per looted
            /// unit.
            /// </summary>
            public int CountPerLootParticle { get; set; }

            public Template LootParticle { get; set; }

            public float LootParticleSpawnInterval { get; set; }

            /// <summary>
            /// Screen anchor for this resource's counter; NativeSetResourcesLocation fills it from
            /// the HUD, and it is excluded from serialization.
            /// </summary>
            [System.ComponentModel.Browsable(false), PassCheckSum, DoNotSerialize]
            public Vector2 HudLocation { get; set; }

            public string ResourceNameId { get; set; }
        }

        /// <summary>
        /// HUD component on the same object, fetched in OnStart; while it is null, the HUD
        /// dispatches and loot panel updates are skipped.
        /// </summary>
        private HUDComponent hud;
        /// <summary>
        /// Stays false until OnPostStart, so UpdateHUD calls made during startup do nothing unless
        /// forced.
        /// </summary>
        private bool doUpdateHud;

        /// <summary>
        /// Set after the first main-building loot sound and never cleared in this class, so that
        /// sound plays at most once per component instance.
        /// </summary>
        private bool mainBuildingLootSoundPlayed;

        public Curve CollectAnimRepulsion { get; set; }

        public Curve CollectAnimAttraction { get; set; }

        public Curve CollectAnimMix { get; set; }

        public Curve CollectAnimScale { get; set; }

        public float CollectAnimSpawnInterval { get; set; }

        public Vector2 CollectAnimSpawnSpeedMinMax { get; set; }

        public float CollectAnimDuration { get; set; }

        public Angle CollectAnimConeAngle { get; set; }

        [PrePoolBuild(3, 3)]
        public Template CollectAnimVfx { get; set; }

        public int CollectAnimParticleCountMin { get; set; }

        public int CollectAnimParticleCountMax { get; set; }

        [PrePoolAttack(5, 5)]
        public Template LootVfx { get; set; }

        /// <summary>
        /// Indexed by (int)ResourceType; the setter is private, so the list built in the
        /// constructor is never replaced, though its items are mutable.
        /// </summary>
        public List<Resource> Resources { get; private set; }

        /// <summary>
        /// Localization id that AddResources formats with the resource's localized name when a
        /// non-zero amount arrives and no space is left.
        /// </summary>
        public string MsgStorageFullId { get; set; }

        /// <summary>
        /// Upper bound on loot particles per Loot call, applied before the main-building
        /// multiplier.
        /// </summary>
        public int MaxLootParticlesPerBuilding { get; set; }

        public int MainBuildingLootParticlesMultiplier { get; set; }

        [Sound] public string GemsSpendingSfx { get; set; }
        [Sound] public string InstantGemsSpendingSfx { get; set; }

        [Sound] public string MainBuildingLootSfx { get; set; }

        /// <summary>
        /// Rebuilt on every access from the components of each direct child of the scene root
        /// except one named "Gameplay". A caller that reads it twice walks the scene twice.
        /// </summary>
        private IEnumerable<ResourceStorageComponent> AllStorages
        {
            get { return Scene.Root.Children.Where(x => x.Name != "Gameplay").SelectMany(x => x.AllComponents).OfType<ResourceStorageComponent>(); }
        }

        /// <summary>
        /// Same scan as AllStorages, filtered to production components.
        /// </summary>
        private IEnumerable<ResourceProductionComponent> AllProductions
        {
            get { return Scene.Root.Children.Where(x => x.Name != "Gameplay").SelectMany(x => x.AllComponents).OfType<ResourceProductionComponent>(); }
        }

        /// <summary>
        /// Indexes the list directly, so a value outside the enum range throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Resource GetResource(ResourceType type)
        {
            return Resources[(int)type];
        }

        /// <summary>
        /// Sum of what is still lootable in storages and in producers; each half yields 0 when
        /// UpdateLootableResources found no source of that kind.
        /// </summary>
        public int GetLootableResources(ResourceType type)
        {
            return GetLootableStorageResources(type) + GetLootableProductionResources(type);
        }

        /// <summary>
        /// -1 marks a type with no lootable storage. Otherwise the result is the captured total
        /// minus both looted counters; with 600 captured, 150 looted and 50 stealable-looted it
        /// returns 400.
        /// </summary>
        public int GetLootableStorageResources(ResourceType type)
        {
            if(LootableStorageResources[(int)type] == -1)
                return 0;

            return LootableStorageResources[(int)type] - LootedStorageResources[(int)type] - LootedStealableStorageResources[(int)type];
        }

        /// <summary>
        /// Same rule as the storage variant, applied to production buildings.
        /// </summary>
        public int GetLootableProductionResources(ResourceType type)
        {
            if (LootableProductionResources[(int)type] == -1)
                return 0;

            return LootableProductionResources[(int)type] - LootedProductionResources[(int)type] - LootedStealableProductionResources[(int)type];
        }

        /// <summary>
        /// Excludes stealable loot, which Loot tracks in separate counters read by
        /// GetLootedStealableResources.
        /// </summary>
        public int GetLootedResources(ResourceType type)
        {
            return GetLootedStorageResources(type) + GetLootedProductionResources(type);
        }

        public int GetLootedStorageResources(ResourceType type)
        {
            return LootedStorageResources[(int)type];
        }

        public int GetLootedProductionResources(ResourceType type)
        {
            return LootedProductionResources[(int)type];
        }

        public int GetLootedStealableResources(ResourceType type)
        {
            return GetLootedStealableStorageResources(type) + GetLootedStealableProductionResources(type);
        }

        public int GetLootedStealableStorageResources(ResourceType type)
        {
            return LootedStealableStorageResources[(int)type];
        }

        public int GetLootedStealableProductionResources(ResourceType type)
        {
            return LootedStealableProductionResources[(int)type];
        }

        /// <summary>
        /// Count() here is an extension on the enum value. The constructor's loop and
        /// NativeSetResourcesLocation use it as the number of ResourceType values.
        /// </summary>
        public int ResourcesCount
        {
            get { return ResourceType.Gold.Count(); }
        }

        // For loot
        private List<int> LootedStorageResources = new List<int>(4);
        /// <summary>
        /// Loot counters per type. The Looted lists grow through Loot. The Lootable lists hold the
        /// totals captured by UpdateLootableResources, with -1 meaning no source of that kind was
        /// found.
        /// </summary>
        private List<int> LootedProductionResources = new List<int>(4);
        private List<int> LootedStealableStorageResources = new List<int>(4);
        private List<int> LootedStealableProductionResources = new List<int>(4);
        private List<int> LootableStorageResources = new List<int>(4);
        private List<int> LootableProductionResources = new List<int>(4);

        /// <summary>
        /// Seeds one Resource, zeroed looted counters and -1 lootable markers per type, then sets
        /// default loot limits and collect-animation tuning.
        /// </summary>
        public ResourcesComponent()
        {
            Resources = new List<Resource>(ResourcesCount);
            for (int i = 0; i < ResourcesCount; i++)
            {
                Resources.Add(new Resource());
                LootedStorageResources.Add(0);
                LootedProductionResources.Add(0);
                LootedStealableStorageResources.Add(0);
                LootedStealableProductionResources.Add(0);
                LootableStorageResources.Add(-1);
                LootableProductionResources.Add(-1);
            }

            MaxLootParticlesPerBuilding = 15;
            MainBuildingLootParticlesMultiplier = 3;

            // Default curves as (time, value) keys: repulsion eases from 0 up to 1 at mid-time and
            // settles at 0.75; attraction stays 0 for the first half and then rises linearly to 1;
            // mix stays 0 until 0.75 and then rises to 1.
            Curve repulsion = new Curve();
            repulsion.Add(new Vector2(0.0f, 0.0f), CurveInterpolation.SmoothStep);
            repulsion.Add(new Vector2(0.2f, 0.7f), CurveInterpolation.SmoothStep);
            repulsion.Add(new Vector2(0.5f, 1.0f), CurveInterpolation.SmoothStep);
            repulsion.Add(new Vector2(1.0f, 0.75f), CurveInterpolation.SmoothStep);
            CollectAnimRepulsion = repulsion;

            Curve attraction = new Curve();
            attraction.Add(new Vector2(0.0f, 0.0f), CurveInterpolation.Lerp);
            attraction.Add(new Vector2(0.5f, 0.0f), CurveInterpolation.Lerp);
            attraction.Add(new Vector2(1.0f, 1.0f), CurveInterpolation.Lerp);
            CollectAnimAttraction = attraction;

            Curve mix = new Curve();
            mix.Add(new Vector2(0.0f, 0.0f), CurveInterpolation.Lerp);
            mix.Add(new Vector2(0.75f, 0.0f), CurveInterpolation.Lerp);
            mix.Add(new Vector2(1.0f, 1.0f), CurveInterpolation.Lerp);
            CollectAnimMix = mix;

            // Scale jumps from 1 to 10 within the first tenth, holds until 0.6, then drops to 8 at
            // 0.7 and to 5 at the end.
            Curve scale = new Curve();
            scale.Add(new Vector2(0.0f, 1.0f), CurveInterpolation.Lerp);
            scale.Add(new Vector2(0.1f, 10.0f), CurveInterpolation.Lerp);
            scale.Add(new Vector2(0.6f, 10.0f), CurveInterpolation.Lerp);
            scale.Add(new Vector2(0.7f, 8.0f), CurveInterpolation.Lerp);
            scale.Add(new Vector2(1.0f, 5.0f), CurveInterpolation.Lerp);
            CollectAnimScale = scale;

            CollectAnimSpawnInterval = 0.05f;
            CollectAnimSpawnSpeedMinMax = new Vector2(90.0f, 120.0f);
            CollectAnimDuration = 1.5f;
            CollectAnimConeAngle = Angle.FromDegrees(55.0f);
            CollectAnimParticleCountMin = 3;
            CollectAnimParticleCountMax = 25;
        }

        /// <summary>
        /// Pre-pools particle templates for the current phase only. With the defaults, the Build
        /// phase pools 50 collect particles for the first resource and 25 for each of the others,
        /// and Attack or Scout pools 15 loot particles per resource.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();

            PhaseComponent.Phase phase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            if (phase == PhaseComponent.Phase.Build)
            {
                // Index 0 is Gold, whose pool is twice the size of the others'.
                PoolHelper.PrePoolTemplate(Scene, Resources[0].CollectParticle, 2 * CollectAnimParticleCountMax, 2 * CollectAnimParticleCountMax);
                for (int i = 1; i < Resources.Count; i++)
                {
                    PoolHelper.PrePoolTemplate(Scene, Resources[i].CollectParticle, CollectAnimParticleCountMax, CollectAnimParticleCountMax);
                }
            }
            else if (phase == PhaseComponent.Phase.Attack || phase == PhaseComponent.Phase.Scout)
            {
                Resources.ForEach(x => PoolHelper.PrePoolTemplate(Scene, x.LootParticle, MaxLootParticlesPerBuilding, MaxLootParticlesPerBuilding));
            }

            PoolHelper.PrePool(this, null); // pre-pool all the the pre pool build and attack attributes of this component.
        }

        /// <summary>
        /// Registers the two native callbacks before dispatching UPDATE_RESOURCE_LOCATION, so any
        /// reply the HUD makes to that event can already reach NativeSetResourcesLocation.
        /// </summary>
        public override void OnStart()
        {
            hud = GetComponent<HUDComponent>();
            if (hud != null)
            {
                hud.OverrideNativeFunction("NativeSetResourcesLocation", new Func<Dictionary<string, object>[], bool>(NativeSetResourcesLocation));
                hud.OverrideNativeFunction("NativeGetResourceIncomeDetails", new Func<string, Dictionary<string, object>>(NativeGetResourceIncomeDetails));

                hud.DispatchEvent("UPDATE_RESOURCE_LOCATION");
            }

            // The battle-phase subscription is made only in the Attack phase; OnStop detaches it.
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack)
            {
                GameObject gameplay = Scene.GetGameplay();
                gameplay.GetComponent<AttackPhaseComponent>().OnBattlePhaseChange += AttackPhase_OnBattlePhaseChange;
            }
        }

        /// <summary>
        /// Enables HUD updates only now and pushes the first resource snapshot without a delayed
        /// animation.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            doUpdateHud = true;
            UpdateHUD(false);
        }

        public override void OnStop()
        {
            base.OnStop();

            Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattlePhaseChange -= AttackPhase_OnBattlePhaseChange;

            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeGetResourceIncomeDetails");
            }
        }

        /// <summary>
        /// Ignores the old and new values passed in and recomputes the type's total from scratch.
        /// Only built storages count, and a storage with an UpgradeComponent counts only at level 1
        /// or above. The sender must be a ResourceStorageComponent, because its Type picks the
        /// resource. Example: built storages of 1000 and 500 plus an unbuilt one of 800 give
        /// Capacity 1500.
        /// </summary>
        public void StorageCapacityChanged(object sender, int previousCapacity, int newCapacity)
        {
            int capacity = 0;
            ResourceType type = (sender as ResourceStorageComponent).Type;

            foreach (ResourceStorageComponent storage in AllStorages.Where(x => x.Type == type))
            {
                BuildingComponent building = storage.GetComponent<BuildingComponent>();
                UpgradeComponent upgrade = storage.GetComponent<UpgradeComponent>();

                if (building.IsBuilt && (upgrade == null || upgrade.Level > 0))
                {
                    capacity += storage.Capacity;
                }
            }

            GetResource(type).Capacity = capacity;

            UpdateHUD(false);
        }

        /// <summary>
        /// Same full recomputation for Count, counting built storages only; the upgrade level is
        /// not checked, and the HUD is not refreshed here.
        /// </summary>
        public void StorageQuantityChanged(object sender, int previousQuantity, int newQuantity)
        {
            int quantity = 0;
            ResourceType type = (sender as ResourceStorageComponent).Type;

            foreach (ResourceStorageComponent storage in AllStorages.Where(x => x.Type == type))
            {
                if (storage.GameObject.GetComponent<BuildingComponent>().IsBuilt)
                {
                    quantity += storage.Quantity;
                }
            }

            GetResource(type).Count = quantity;
        }

        /// <summary>
        /// Unless forced, it does nothing when there is no HUD, before OnPostStart, or outside the
        /// Build phase when not scouting. Otherwise it builds a count lookup and a capacity lookup
        /// and sends all four types in one UPDATE_RESOURCES event; if the lookups could not be
        /// built, nothing is sent.
        /// </summary>
        public void UpdateHUD(bool delayAnimation, bool force = false)
        {
            PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();

            if (!force && (hud == null || !doUpdateHud || (phaseComponent.CurrentPhase != PhaseComponent.Phase.Build && !phaseComponent.IsScouting)))
            {
                return;
            }

            Func<ResourceType, int> getResourcesCountDelegate = null;
            Func<ResourceType, int> getResourcesCapacityDelegate = null;

            // Only a Build phase with a Build mission reads the live totals. Any other mission
            // type, or a scouting session, reads the client player's profile instead.
            if(phaseComponent.CurrentPhase == PhaseComponent.Phase.Build && phaseComponent.CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                getResourcesCountDelegate = (x) =>
                { 
                    var resource = GetResource(x);
                    // -2 tells the HUD that the type has no storage capacity at all, while 0 means
                    // an empty storage. For example, Count 0 with Capacity 1500 sends 0, and Count
                    // 0 with Capacity 0 sends -2.
                    return resource.Count > 0 ? (int)resource.Count : resource.Capacity > 0 ? 0 : -2;
                };

                getResourcesCapacityDelegate = (x) =>
                {
                    return GetResource(x).Capacity;
                };
            }
            else
            {
                CurrencyManagerComponent currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();

                PlayerProfileComponent playerProfile = Scene.GetClientPlayer() != null ? Scene.GetClientPlayer().GetComponent<PlayerProfileComponent>() : null;

                // Without a client player profile both delegates stay null and the event is
                // skipped.
                if(playerProfile != null)
                {
                    getResourcesCountDelegate = (x) =>
                    {
                        int vanguardResourceCount = playerProfile.VanguardResources[(int)x];
                        // The currency is looked up by the enum member's name, and the profile's
                        // vanguard amount for the same index is added to it.
                        int lastSavedResourceCount = currencyManager.GetCurrencyAmount(x.ToString(), playerProfile.GameObject).Amount + vanguardResourceCount;
                        int lastSavedResourceCapacity = playerProfile.LastSavedResourcesCapacity[(int)x];
                        return lastSavedResourceCount > 0 ? lastSavedResourceCount : lastSavedResourceCapacity > 0 ? 0 : -2;
                    };

                    getResourcesCapacityDelegate = (x) =>
                    {
                        return playerProfile.LastSavedResourcesCapacity[(int)x];
                    };
                }
            }

            if (getResourcesCountDelegate != null && getResourcesCapacityDelegate != null)
            {
                // The payload keys carry Gold, Wood, Stone and Iron in that order, and each entry
                // gets the same delayAnimation flag.
                hud.DispatchEvent("UPDATE_RESOURCES", new
                {
                    weaponsLeft          = new { count = getResourcesCountDelegate(ResourceType.Gold),   capacity = getResourcesCapacityDelegate(ResourceType.Gold),   delayAnimation },
                    wheelsLeft           = new { count = getResourcesCountDelegate(ResourceType.Wood),   capacity = getResourcesCapacityDelegate(ResourceType.Wood),   delayAnimation },
                    packagesLeft         = new { count = getResourcesCountDelegate(ResourceType.Stone),  capacity = getResourcesCapacityDelegate(ResourceType.Stone),  delayAnimation },
                    decorationsLeft      = new { count = getResourcesCountDelegate(ResourceType.Iron),   capacity = getResourcesCapacityDelegate(ResourceType.Iron),   delayAnimation }
                });
            }
        }


        /// <summary>
        /// The HUD calls this with an array of dictionaries holding x and y. The first
        /// ResourcesCount entries are resource anchors, entry 4 is gems and entry 5 is cards. The
        /// invariant culture makes string values parse the same on every locale. The array needs at
        /// least six entries, or seven in a VanguardBuild mission, or indexing throws.
        /// </summary>
        private bool NativeSetResourcesLocation(Dictionary<string, object>[] locations)
        {
            for (int i = 0; i < ResourcesCount; i++)
                Resources[i].HudLocation = new Vector2(Convert.ToSingle(locations[i]["x"], CultureInfo.InvariantCulture), Convert.ToSingle(locations[i]["y"], CultureInfo.InvariantCulture));

            if (hud != null)
            {
                hud.GemsLocation = new Vector2(Convert.ToSingle(locations[4]["x"], CultureInfo.InvariantCulture), Convert.ToSingle(locations[4]["y"], CultureInfo.InvariantCulture));
                hud.CardsLocation = new Vector2(Convert.ToSingle(locations[5]["x"], CultureInfo.InvariantCulture), Convert.ToSingle(locations[5]["y"], CultureInfo.InvariantCulture));

                // In VanguardBuild missions entries 2, 1, 5 and 6 also set the respawn, revive,
                // defence-card and attack-card anchors, so entry 5 feeds both CardsLocation and
                // DefCardsLocation.
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
                {
                    hud.respawnFeedbackHudLocation = new Vector2(Convert.ToSingle(locations[2]["x"], CultureInfo.InvariantCulture), Convert.ToSingle(locations[2]["y"], CultureInfo.InvariantCulture));
                    hud.reviveFeedbackHudLocation = new Vector2(Convert.ToSingle(locations[1]["x"], CultureInfo.InvariantCulture), Convert.ToSingle(locations[1]["y"], CultureInfo.InvariantCulture));
                    hud.DefCardsLocation = new Vector2(Convert.ToSingle(locations[5]["x"], CultureInfo.InvariantCulture), Convert.ToSingle(locations[5]["y"], CultureInfo.InvariantCulture));
                    hud.AtkCardsLocation = new Vector2(Convert.ToSingle(locations[6]["x"], CultureInfo.InvariantCulture), Convert.ToSingle(locations[6]["y"], CultureInfo.InvariantCulture));
                }
            }
            return true;
        }

        /// <summary>
        /// Upper-cases only the first character so that "gold" matches Gold. Enum.TryParse is
        /// case-sensitive here, so "GOLD" still fails, while a numeric string such as "2" parses as
        /// Stone. An empty or unknown name returns null. Otherwise each key comes from the live
        /// scene in the Build phase and from the profile's last saved values in other phases, and a
        /// key is left out when its source is missing.
        /// </summary>
        public Dictionary<string, object> NativeGetResourceIncomeDetails(string resourceName)
        {
            Dictionary<string, object> result = null;
            if (resourceName.Length > 0)
            {
                char[] a = resourceName.ToCharArray();
                a[0] = char.ToUpper(resourceName[0]);
                resourceName = new string(a);
                ResourceType resourceType;
                if (Enum.TryParse(resourceName, out resourceType))
                {
                    result = new Dictionary<string, object>();

                    PlayerProfileComponent playerProfile = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
                    PhaseComponent.Phase currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
                    // Capacity
                    if (currentPhase == PhaseComponent.Phase.Build)
                    {
                        Resource r = GetResource(resourceType);
                        result["capacity"] = r.Capacity;
                    }
                    else if (playerProfile != null)
                    {
                        result["capacity"] = playerProfile.LastSavedResourcesCapacity[(int)resourceType];
                    }

                    // Protected by keep
                    if (currentPhase == PhaseComponent.Phase.Build)
                    {
                        // The keep is the first active storage of this type that also has a
                        // KeepComponent; without one, protectedByKeep is omitted in the Build
                        // phase.
                        ResourceStorageComponent keepStorage = Scene.EnumerateActiveComponents<ResourceStorageComponent>()
                            .FirstOrDefault(x => x.Type == resourceType && x.GetComponent<KeepComponent>() != null);
                        
                        if(keepStorage != null)
                        {
                            result["protectedByKeep"] = keepStorage.Quantity;
                        }
                    }
                    else if (playerProfile != null)
                    {
                        result["protectedByKeep"] = playerProfile.LastSavedResourcesProtectedByKeep[(int)resourceType];
                    }

                    // Production
                    if (currentPhase == PhaseComponent.Phase.Build)
                    {
                        var components = Scene.EnumerateActiveComponents<ResourceProductionComponent>().Where(x => x.ResourceType == resourceType).ToList();
                        // Sums the hourly rates of the active producers of this type; with no
                        // producers the value is 0.
                        result["productionPerHour"] = Convert.ToInt32(components.Sum(x => x.NumGeneratedResourcesPerHour), CultureInfo.InvariantCulture);
                    }
                    else if (playerProfile != null)
                    {
                        result["productionPerHour"] = playerProfile.LastSavedResourcesProductionPerHour[(int)resourceType];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sorting rule: storages with an UpgradeComponent come before those without. Between two
        /// upgraded storages the lower level comes first. At equal level, or when neither is
        /// upgraded, the earlier BuildDate comes first, and a storage without a BuildingComponent
        /// goes after one that has it. Keep-protected storages are then yielded first for
        /// collection and last for spending. Because this is an iterator, none of it runs until the
        /// result is enumerated.
        /// </summary>
        private IEnumerable<ResourceStorageComponent> GetStorageOrdered(ResourceType type, StorageOrder order)
        {
            List<ResourceStorageComponent> storages = (AllStorages.Where(x => x.Type == type)).ToList();
            storages.Sort((x, y) =>
            {
                GameObject xObj = x.GameObject;
                UpgradeComponent xUpgrade = xObj.GetComponent<UpgradeComponent>();
                GameObject yObj = y.GameObject;
                UpgradeComponent yUpgrade = yObj.GetComponent<UpgradeComponent>();
                if (xUpgrade == null && yUpgrade != null || yUpgrade == null && xUpgrade != null)
                {
                    return xUpgrade == null ? 1 : -1;
                }
                else if (xUpgrade == null && yUpgrade == null || xUpgrade.Level == yUpgrade.Level)
                {
                    BuildingComponent xBuilding = xObj.GetComponent<BuildingComponent>();
                    BuildingComponent yBuilding = yObj.GetComponent<BuildingComponent>();
                    if (xBuilding == null || yBuilding == null)
                        return xBuilding == null ? 1 : -1;

                    return xBuilding.BuildDate.CompareTo(yBuilding.BuildDate);
                }
                else
                {
                    return xUpgrade.Level.CompareTo(yUpgrade.Level);
                }
            });

            List<ResourceStorageComponent> protectedByKeepStorages = storages.Where(x => x.GetComponent<KeepComponent>() != null).ToList();

            if (order == StorageOrder.RessourceCollection)
            {
                foreach (ResourceStorageComponent storage in protectedByKeepStorages)
                {
                    yield return storage;
                }

                foreach (ResourceStorageComponent storage in storages.Except(protectedByKeepStorages))
                {
                    yield return storage;
                }
            }
            else if (order == StorageOrder.RessourceSpending)
            {
                foreach (ResourceStorageComponent storage in storages.Except(protectedByKeepStorages))
                {
                    yield return storage;
                }

                foreach (ResourceStorageComponent storage in protectedByKeepStorages)
                {
                    yield return storage;
                }
            }
        }

        /// <summary>
        /// Moves as much of remaining as one storage allows and subtracts it. Remaining 30 with 20
        /// free adds 20 and leaves 10; remaining -30 with 10 stored removes 10 and leaves -20. Zero
        /// takes the removal branch and moves nothing.
        /// </summary>
        private void AddMaxResourcesToStorage(ResourceStorageComponent storage, ref int remaining)
        {
            int toAdd = 0;
            if (remaining > 0)
            {
                toAdd = Math.Min(storage.AvailableCapacity, remaining);
            }
            else
            {
                toAdd = Math.Min(storage.Quantity, Math.Abs(remaining)) * (-1);
            }

            if (toAdd != 0)
            {
                remaining -= toAdd;
                storage.Quantity += toAdd;
            }
        }

        /// <summary>
        /// Moves one requested step while keeping remaining's sign. The step is capped by remaining
        /// and by the storage's free space when adding, or its stored quantity when removing.
        /// Example: remaining 50, toAdd 80 and 30 free moves 30 and leaves 20; remaining -10, toAdd
        /// -25 with 40 stored moves -10 and leaves 0.
        /// </summary>
        private void AddResourcesToStorage(ResourceStorageComponent storage, ref int remaining, int toAdd)
        {
            if (remaining == 0)
                return;

            if (remaining > 0)
            {
                if (toAdd > remaining)
                    toAdd = remaining;

                toAdd = Math.Min(storage.AvailableCapacity, toAdd);
            }
            else
            {
                if (toAdd < remaining)
                    toAdd = remaining;

                toAdd = Math.Min(storage.Quantity, Math.Abs(toAdd)) * (-1);
            }

            if (toAdd != 0)
            {
                remaining -= toAdd;
                storage.Quantity += toAdd;
            }
        }

        /// <summary>
        /// Spreads a gain over the type's storages from the highest StealingPriority down, or a
        /// loss from the lowest up, skipping zero-capacity storages. Each priority group gets three
        /// passes: level the fill ratios, split the rest in proportion to capacity, then move
        /// single units until done or until nothing can move. Whatever a group cannot take carries
        /// to the next group; anything still left after the last group is not reported.
        /// </summary>
        public void DistributeResource(ResourceType type, int resourceToAdd)
        {
            if (resourceToAdd == 0)
                return;

            if (resourceToAdd > 0)
            {
                // Sorting keeps equal priorities next to each other, which is what lets i jump
                // over a whole group at the end of each iteration.
                List<ResourceStorageComponent> storages = AllStorages.Where(x => x.Type == type && x.Capacity > 0).OrderByDescending(x => x.StealingPriority).ToList();

                for (int i = 0; i < storages.Count && resourceToAdd > 0; )
                {
                    int priority = storages[i].StealingPriority;

                    List<ResourceStorageComponent> sameLevelStorages = storages.Where(x => x.StealingPriority == priority).ToList();

                    int totalCapacity = 0;
                    foreach (ResourceStorageComponent storage in sameLevelStorages)
                        totalCapacity += storage.Capacity;

                    // After the ascending sort by fill ratio the last entry is the fullest, and
                    // its ratio is the target the others are topped up to.
                    sameLevelStorages = sameLevelStorages.OrderBy(x => (float)x.Quantity / x.Capacity).ToList();

                    // Balance the storages to have the same percent : loop from the lower percentage to the higher
                    if (sameLevelStorages.Any())
                    {
                        ResourceStorageComponent storageWithLowerPercent = sameLevelStorages[sameLevelStorages.Count - 1];
                        float lowestPercent = (float)storageWithLowerPercent.Quantity / storageWithLowerPercent.Capacity;

                        for (int j = 0; j < sameLevelStorages.Count - 1; j++)
                        {
                            ResourceStorageComponent storage = sameLevelStorages[j];
                            float leveledPercent = (float)storage.Quantity / storage.Capacity;

                            // Example: capacities 100 and 200 holding 25 and 100 (ratios 0.25 and
                            // 0.5), adding 100. The first storage gets (0.5 - 0.25) * 100 = 25,
                            // which leaves 75.
                            int balancedToAdd = (int)((lowestPercent - leveledPercent) * storage.Capacity);

                            AddResourcesToStorage(storage, ref resourceToAdd, balancedToAdd);

                            if (resourceToAdd == 0)
                            {
                                break;
                            }
                        }
                    }

                    // If resourses remaining, distribute the storages to Have 100% for each, proportional to the capacity of each
                    if (resourceToAdd > 0)
                    {
                        float balancedResourceToAdd = resourceToAdd;
                        foreach (ResourceStorageComponent storage in sameLevelStorages)
                        {
                            // Shares use the amount left when this pass began and are truncated.
                            // Continuing the example, 75 * 100 / 300 = 25 and 75 * 200 / 300 = 50,
                            // ending at 50 and 150 with nothing left; truncation remainders fall
                            // to the unit pass.
                            int percentToAdd = (int)(balancedResourceToAdd * storage.Capacity / totalCapacity);

                            AddResourcesToStorage(storage, ref resourceToAdd, percentToAdd);

                            if (resourceToAdd == 0)
                            {
                                break;
                            }
                        }
                    }

                    // if remaining, add 1 by storage until next try failed or 100% (because 100% check is done just above)
                    bool stepComplete = true;
                    // Each round adds 1 to every storage with free space; a round that moves
                    // nothing means the whole group is full, which ends the loop.
                    while (resourceToAdd > 0 && stepComplete)
                    {
                        int resourceBeforeStep = resourceToAdd;
                        foreach (ResourceStorageComponent storage in sameLevelStorages)
                        {
                            if (storage.AvailableCapacity > 0)
                            {
                                AddResourcesToStorage(storage, ref resourceToAdd, 1);

                                if (resourceToAdd == 0)
                                {
                                    break;
                                }
                            }
                        }
                        // If resourceToAdd has changed, it means that we did add 1 more unit => so we continue
                        stepComplete = resourceBeforeStep != resourceToAdd;
                    }

                    // Skips past the whole group, whose members are adjacent in the sorted list.
                    i += sameLevelStorages.Count;
                }
            }
            else
            {
                // Removal drains the lowest StealingPriority first, so higher-priority storages
                // keep their contents longest.
                List<ResourceStorageComponent> storages = AllStorages.Where(x => x.Type == type && x.Capacity > 0).OrderBy(x => x.StealingPriority).ToList();

                for (int i = 0; i < storages.Count && resourceToAdd < 0;)
                {
                    int priority = storages[i].StealingPriority;

                    List<ResourceStorageComponent> sameLevelStorages = storages.Where(x => x.StealingPriority == priority).ToList();

                    int totalCapacity = 0;
                    foreach (ResourceStorageComponent storage in sameLevelStorages)
                        totalCapacity += storage.Capacity;

                    // Sorting by the negative ratio puts the fullest storage first and the
                    // emptiest last; the emptiest ratio becomes the target.
                    sameLevelStorages = sameLevelStorages.OrderBy(x => (float)(-x.Quantity) / x.Capacity).ToList();

                    // Balance the storages to have the same percent : loop from the higher percentage to the lower
                    if (sameLevelStorages.Count > 0)
                    {
                        ResourceStorageComponent storageWithHigherPercent = sameLevelStorages[sameLevelStorages.Count - 1];
                        float highestPercent = (float)storageWithHigherPercent.Quantity / storageWithHigherPercent.Capacity;

                        for (int j = 0; j < sameLevelStorages.Count - 1; j++)
                        {
                            ResourceStorageComponent storage = sameLevelStorages[j];
                            float leveledPercent = (float)storage.Quantity / storage.Capacity;

                            // This is negative, a removal. With two 100-capacity storages holding
                            // 75 and 25 and 80 to remove, the first gets (0.25 - 0.75) * 100 =
                            // -50, leaving -30. The proportional pass then takes 15 from each,
                            // ending at 10 and 10.
                            int balancedToAdd = (int)((highestPercent - leveledPercent) * storage.Capacity);

                            AddResourcesToStorage(storage, ref resourceToAdd, balancedToAdd);

                            if (resourceToAdd == 0)
                            {
                                break;
                            }
                        }
                    }

                    // If resourses remaining, distribute the storages to Have 0% for each, proportional to the capacity of each
                    if (resourceToAdd < 0)
                    {
                        float balancedResourceToAdd = resourceToAdd;
                        foreach (ResourceStorageComponent storage in sameLevelStorages)
                        {
                            int percentToAdd = (int)(balancedResourceToAdd * storage.Capacity / totalCapacity);

                            AddResourcesToStorage(storage, ref resourceToAdd, percentToAdd);

                            if (resourceToAdd == 0)
                            {
                                break;
                            }
                        }
                    }

                    // if remaining, remove 1 by storage until next try failed or 0%
                    bool stepComplete = true;
                    while (resourceToAdd < 0 && stepComplete)
                    {
                        int resourceBeforeStep = resourceToAdd;
                        foreach (ResourceStorageComponent storage in sameLevelStorages)
                        {
                            // Capacity is always positive after the filter, so every storage is
                            // tried; an empty one moves nothing because its quantity caps the step
                            // at 0.
                            if (storage.Capacity > 0)
                            {
                                AddResourcesToStorage(storage, ref resourceToAdd, -1);

                                if (resourceToAdd == 0)
                                {
                                    break;
                                }
                            }
                        }
                        // If resourceToAdd has changed, it means that we did add 1 more unit => so we continue
                        stepComplete = resourceBeforeStep != resourceToAdd;
                    }

                    i += sameLevelStorages.Count;
                }
            }
        }
        /// <summary>
        /// Caps the gain at the cached free space of the type, distributes it and returns the
        /// capped amount. The collect animation is sized from the requested count, not the capped
        /// one. With the defaults and 10 per particle, count 100 gives 10 particles, count 2 gives
        /// 2, and count 1000 gives 25.
        /// </summary>
        public int AddResources(ResourceType type, int count, GameObject source = null, bool shouldPlaySound = true)
        {
            Resource resource = Resources[(int)type];

            if(count != 0 && resource.AvailableCapacity == 0 && hud != null)
                hud.ShowErrorMessage(LocalizationManager.FormatString(MsgStorageFullId, LocalizationManager.ResolveStringId("menu.Resource" + type.ToString() + "Name")));

            int toAdd = GameMath.Min(count, resource.AvailableCapacity);

            // Nothing is distributed, reported or animated when the capped amount is zero or
            // negative, but the HUD is still refreshed.
            if (toAdd > 0)
            {
                DistributeResource(type, toAdd);

                Scene.CRM.ItemAcquired(type.ToString());

                if (!Scene.Headless)
                {
                    if (shouldPlaySound)
                        if (!String.IsNullOrEmpty(resource.CollectSound))
                            VoxManager.PlaySound(resource.CollectSound);

                    if (source != null)
                    {
                        ResourceProductionComponent resourceProduction = source.GetComponent<ResourceProductionComponent>();
                        if(resourceProduction != null && CollectAnimVfx != null)
                            Scene.Root.AddGameObject(CollectAnimVfx, source.WorldPosition + resourceProduction.CollectVfxOffset);

                        int particleCountMin = count < CollectAnimParticleCountMin ? count : CollectAnimParticleCountMin;
                        int particleCount = GameMath.Clamp(GameMath.CeilInt((float)count / resource.CountPerCollectParticle), particleCountMin, CollectAnimParticleCountMax);
                        hud.SpawnParticles(new HUDComponent.SpawnInfo
                        {
                            ParticleTemplate = resource.CollectParticle,
                            Amount = particleCount,
                            Position = source.WorldPosition,
                            SpawnInterval = CollectAnimSpawnInterval
                        });
                    }
                }
            }

            // The animation is delayed only when a source object produced the gain.
            UpdateHUD(source != null);

            return toAdd;
        }

        /// <summary>
        /// Brings the stored amount of one type to qty by adding or removing the difference; a qty
        /// of 0 or below empties it. Examples: 500 stored with qty 200 removes 300; 100 stored with
        /// qty 300 adds 200 silently, still capped by capacity; qty 0 removes all 500.
        /// </summary>
        public void ResetRessource(ResourceType type, int qty)
        {
            int[] resources = new int[Enum.GetNames(typeof(ResourceType)).Length];

            Array.Clear(resources, 0, resources.Length);

            int playerStoredResourcesCount = (int)GetResource(type).Count;

            int count = qty > 0 ? playerStoredResourcesCount - qty : playerStoredResourcesCount;
            resources[(int)type] = count;

            if (count < 0) // if we want to add resources
                AddResources(type, -count, null, false);
            else // if we want to remove resources
                RemoveResources(resources);

            ProfileComponent profile = Scene.GetGlobalComponent<ProfileComponent>();
            profile.ResetIAPRessource(type);

            UpdateHUD(false);
        }

        /// <summary>
        /// All or nothing: if any entry exceeds the cached Count, nothing is removed and false is
        /// returned. counts is indexed by ResourceType, and zero or negative entries are skipped.
        /// After each removal the CRM is told ItemUsed or ItemEmpty, depending on whether the
        /// cached Count is still positive.
        /// </summary>
        public bool RemoveResources(int[] counts)
        {
            if (HasResources(counts))
            {
                for (int i = 0; i < counts.Length; i++)
                {
                    if (counts[i] > 0)
                    {
                        ResourceType resourceType = (ResourceType)i;
                        DistributeResource(resourceType, -counts[i]);

                        if(GetResource(resourceType).Count > 0)
                        {
                            Scene.CRM.ItemUsed(resourceType.ToString());
                        }
                        else
                        {
                            Scene.CRM.ItemEmpty(resourceType.ToString());
                        }
                    }
                }

                UpdateHUD(false);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Takes amounts out of the stock held by production buildings, in proportion to each
        /// building's share. There is no up-front sufficiency check, and truncation can remove
        /// slightly less than requested. AccumulateProduction runs on every producer of the type
        /// before Quantity is read. Example: producers holding 30 and 10 with 20 requested lose 15
        /// and 5.
        /// </summary>
        public void RemoveProductionResources(int[] counts)
        {
            for (int i = 0; i < counts.Length; ++i)
            {
                if (counts[i] > 0)
                {
                    ResourceType currentResType = (ResourceType)i;
                    List<ResourceProductionComponent> productionsOfType = AllProductions.Where(x => x.ResourceType == currentResType).ToList();

                    // First we accumulate the production of all the components of the selected resource type
                    productionsOfType.ForEach(x => x.AccumulateProduction());
                    int resourcesSum = productionsOfType.Sum(x => x.Quantity);
                    if (resourcesSum > 0)
                    {
                        foreach (ResourceProductionComponent production in productionsOfType.Where(x => x.Quantity > 0))
                        {
                            float ratio = (float)production.Quantity / resourcesSum;
                            production.Quantity -= GameMath.Min((int)(ratio * counts[i]), production.Quantity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when every entry is at most the cached Count at the same index; zero or negative
        /// entries always pass, and an array longer than Resources throws.
        /// </summary>
        public bool HasResources(int[] counts)
        {
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] > Resources[i].Count)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Also reports per-type shortfalls in a new four-slot array; for example, 100 gold needed
        /// with 60 held puts 40 in slot 0 and returns false. Unlike the other overload it checks
        /// every entry before returning, and its output suits CRMResourcesItemNotEnough.
        /// </summary>
        public bool HasResources(int[] counts, out int[] missingResources)
        {
            int[] resources = new int[4];
            missingResources = resources;
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] > Resources[i].Count)
                {
                    missingResources[i] = (int)(counts[i] - Resources[i].Count);
                }
            }

            return missingResources.All(x => x == 0);
        }

        /// <summary>
        /// Clears every loot counter, then recaptures the lootable totals from storages and
        /// producers that have capacity and a positive LootableQuantity. Types with no such source
        /// keep -1.
        /// </summary>
        public void UpdateLootableResources()
        {
            // Reset
            for (int i = 0; i < LootableStorageResources.Count; ++i)
            {
                LootedStorageResources[i] = 0;
                LootedProductionResources[i] = 0;
                LootedStealableStorageResources[i] = 0;
                LootedStealableProductionResources[i] = 0;
                LootableStorageResources[i] = -1;
                LootableProductionResources[i] = -1;
            }

            // Math.Max with 0 turns the -1 marker into a starting value of 0 the first time a type
            // is seen, so quantities of 50 and then 30 give 80.
            AllStorages.Where(x => x.Capacity > 0 && x.LootableQuantity > 0).ForEach(x => LootableStorageResources[(int)x.Type] = Math.Max(LootableStorageResources[(int)x.Type], 0) + x.LootableQuantity);
            AllProductions.Where(x => x.Capacity > 0 && x.LootableQuantity > 0).ForEach(x => LootableProductionResources[(int)x.ResourceType] = Math.Max(LootableProductionResources[(int)x.ResourceType], 0) + x.LootableQuantity);

            UpdateLootHud();
        }

        /// <summary>
        /// Sends one entry per type that has a lootable source and positive capacity in the last
        /// known capacities of Scene.GetPlayer(false)'s profile; every type passes the capacity
        /// check when there is no profile. amount adds the distributor's loot bonus, and percent is
        /// the share of the captured total still lootable, so 400 left of 600 gives about 0.67. No
        /// event is sent when no type qualifies.
        /// </summary>
        private void UpdateLootHud()
        {
            if (hud == null)
                return;

            List<object> result = new List<object>();

            ResourceDistributorComponent distributor = GetComponent<ResourceDistributorComponent>();

            PlayerProfileComponent otherPlayerProfile = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
            List<int> resourcesCapacity = otherPlayerProfile != null ? otherPlayerProfile.GetLastKnownResourcesCapacity() : new List<int> { 1, 1, 1, 1 };

            ClanComponent otherClanComponent = otherPlayerProfile != null ? otherPlayerProfile.GetComponent<ClanComponent>() : null;
            List<int> lootBonus = otherClanComponent != null ? otherClanComponent.GetPVPLootBonus() : new List<int> { 0, 0, 0, 0 };

            foreach (ResourceType resource in Enum.GetValues(typeof(ResourceType)))
            {
                if ((LootableStorageResources[(int)resource] != -1 || LootableProductionResources[(int)resource] != -1) && resourcesCapacity[(int)resource] > 0)
                {
                    result.Add(new
                    {
                        type = resource.ToString().ToLower(),
                        amount = GetLootableResources(resource) + distributor.GetLootBonus(resource),
                        percent = GetLootableResources(resource) > 0 ? (float)GetLootableResources(resource) / (GetLootableResources(resource) + GetLootedResources(resource) + GetLootedStealableResources(resource)) : 0f,
                        lootBonusPercent = lootBonus[(int)resource]
                    });
                }
            }
            if (result.Count > 0)
            {
                // showBonus is true only in the Attack phase, so it is false when scouting.
                hud.DispatchEvent("SHOW_AVAILABLE_LOOT", new
                {
                    showBonus = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack,
                    additionalLootList = result
                });
            }
        }

        /// <summary>
        /// Plays the feedback for one looting event and adds count to one of four counters chosen
        /// by stealable and storage. The cap applies before the main-building multiplier, so with
        /// 50 per particle, 1000 looted from a main building gives min(20, 15) * 3 = 45. The
        /// counters change even in headless mode, but the loot panel is not refreshed here.
        /// </summary>
        public void Loot(ResourceType type, int count, bool stealable, bool storage, Vector3 position, bool isMainBuilding)
        {
            Resource resource = Resources[(int)type];

            int particleCount = GameMath.Min(GameMath.CeilInt((float)count / System.Math.Max(resource.CountPerLootParticle, 1)), MaxLootParticlesPerBuilding) * (isMainBuilding ? MainBuildingLootParticlesMultiplier : 1);

            if (!Scene.Headless)
            {
                if (hud != null)
                {
                    hud.SpawnParticles(new HUDComponent.SpawnInfo
                    {
                        ParticleTemplate = resource.LootParticle,
                        Amount = particleCount,
                        Position = position,
                        SpawnInterval = resource.LootParticleSpawnInterval
                    });

                    if (particleCount > 0)
                        if (!String.IsNullOrEmpty(resource.LootSound))
                            VoxManager.PlaySound(resource.LootSound);

                    hud.PlayItemFeedback(GetHudItem(type));
                }

                if (LootVfx != null)
                    Scene.Root.AddGameObject(LootVfx, position);

                if (isMainBuilding && !mainBuildingLootSoundPlayed)
                {
                    if (!String.IsNullOrEmpty(MainBuildingLootSfx))
                        VoxManager.PlaySound(MainBuildingLootSfx);

                    mainBuildingLootSoundPlayed = true;
                }
            }

            // Each else binds to the nearest if: stealable picks the pair of stealable lists, and
            // storage picks the storage list within that pair.
            if (stealable)
                if (storage)
                    LootedStealableStorageResources[(int)type] += count;
                else
                    LootedStealableProductionResources[(int)type] += count;
            else
                if (storage)
                LootedStorageResources[(int)type] += count;
            else
                LootedProductionResources[(int)type] += count;
        }

        /// <summary>
        /// Any value other than Gold, Iron or Stone falls through to Wood.
        /// </summary>
        private HUDComponent.HudItem GetHudItem(ResourceType resource)
        {
            switch (resource)
            {
                case ResourceType.Gold:
                    return HUDComponent.HudItem.Gold;
                case ResourceType.Iron:
                    return HUDComponent.HudItem.Iron;
                case ResourceType.Stone:
                    return HUDComponent.HudItem.Stone;
                default:
                    return HUDComponent.HudItem.Wood;
            }
        }

        /// <summary>
        /// Refreshes the loot panel when the battle enters the Deploy or DuelDeploy phase.
        /// </summary>
        void AttackPhase_OnBattlePhaseChange(AttackPhaseComponent.BattlePhase obj)
        {
            if (obj == AttackPhaseComponent.BattlePhase.Deploy || obj == AttackPhaseComponent.BattlePhase.DuelDeploy)
            {
                UpdateLootHud();
            }
        }

        /// <summary>
        /// Reports each type with a positive shortfall to the CRM, using the same ResourceType
        /// indexing as the missingResources output of HasResources.
        /// </summary>
        public void CRMResourcesItemNotEnough(int[] missingResources)
        {
            for (int i = 0; i < missingResources.Length; i++)
            {
                ResourceType resourceType = (ResourceType)i;
                if (missingResources[i] > 0)
                {
                    Scene.CRM.ItemNotEnough(resourceType.ToString());
                }
            }
        }
    }
}
