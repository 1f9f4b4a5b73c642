/*
 * Fills a randomly generated attack map with preset building groups, walled custom bases, and
 * scattered towers and traps. Every random choice draws on one seeded stream, so a seed gives the
 * same layout from the same starting scene. OnStart turns the component on only for that mission
 * type and collects the profile, constructor and pathfinding components. OnPostStart records the
 * buildings already present and then runs generation once. Each piece is spawned off-map and tried
 * at random positions through IsPositionValid. It is then either marked placed, so it blocks later
 * pieces, or destroyed. AllActiveBuildings is the shared registry those checks read.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Game.Ai;
using Game;
using System.IO;

#endregion

namespace Game
{
    [Component("Game Specific/Meta/Random Map Generator", false), KeepInHeadlessMode(true)]
    class RandomMapGeneratorComponent : Component
    {
        /// <summary>
        /// False outside the random-map attack phase, or when the profile, constructor, pathfinding
        /// component or random stream is missing; OnPostStart then generates nothing.
        /// </summary>
        public bool IsValid { get; private set; }
        /// <summary>
        /// The only random stream used for positions, picks, shuffles and pet choices. Adding,
        /// removing or reordering any call on it shifts every later pick, so one seed then yields a
        /// different map.
        /// </summary>
        public FastRandom MapGeneratorRandom { get; set; }
        public MapGeneratorParams MapGeneratorParams { get; set; }
        /// <summary>
        /// Set to BaseMaxTries in OnCreate. It bounds the attempts for each preset group and,
        /// doubled, the search for a wall ring's starting tower.
        /// </summary>
        public int MaxTries { get; set; }
        /// <summary>
        /// Catalogue that every name or type-mask lookup reads, so it must be filled before
        /// OnPostStart runs.
        /// </summary>
        public List<BuildingInfo> ValidBuildings { get; set; }
        public List<Template> PresetsTemplates { get; set; }
        /// <summary>
        /// Only entries with HasBeenPlaced set block other placements in IsPositionValid. Newly
        /// spawned objects are inserted at the front unplaced, so they never block a spot before
        /// they are committed.
        /// </summary>
        public List<RandomMapObject> AllActiveBuildings { get; private set; }

        public PlayerProfileComponent PlayerProfile { get; private set; }
        public ConstructorComponent Constructor { get; private set; }
        public GamePathfindingComponent Pathfinding { get; private set; }

        /// <summary>
        /// Rotates the low `length` bits left, wrapping bits that fall off back to the bottom, then
        /// keeps only `mask`. With length 4 and mask 15, RotateLeft(1, 2, 15, 4) gives (4 | 0) = 4,
        /// and RotateLeft(4, 2, 15, 4) gives (16 | 1) &amp; 15 = 1.
        /// </summary>
        public static int RotateLeft(int value, int count, int mask, int length)
        {
            uint val = (uint)value;
            return (int)(mask & ((val << count) | (val >> (length - count))));
        }

        /// <summary>
        /// Mirror of RotateLeft. RotateRight(1, 2, 15, 4) gives (0 | 4) = 4, so a rotation by two
        /// lands on the same bit in either direction.
        /// </summary>
        public static int RotateRight(int value, int count, int mask, int length)
        {
            uint val = (uint)value;
            return (int)(mask & ((val >> count) | (val << (length - count))));
        }

        #region Structs

        /// <summary>
        /// Four single-bit flags in clockwise order. Rotating any one of them by two bits within
        /// the 4-bit mask gives the opposite direction, which PlaceWallSegment relies on.
        /// </summary>
        public enum WallDirection
        {
            None = 0,
            North = 1,
            East = 2,
            South = 4,
            West = 8,
            Mask = 15
        }

        /// <summary>
        /// One bit per building kind, grouped by the Preset, Tower, Trap and Wall masks, which
        /// lookups test with a bitwise AND. The preset sizes are adjacent powers of two, so the
        /// demotion in GeneratePresets can halve a flag to move one size down.
        /// </summary>
        public enum BuildingType
        {
            // Presets
            PresetSmall = 1 << 0,
            PresetMedium = 1 << 1,
            PresetLarge = 1 << 2,
            PresetWall = 1 << 3,
            Preset = 15,

            // Buildings
            ArcherTower = 1 << 5,
            Ballista = 1 << 6,
            Mortar = 1 << 7,
            Outpost = 1 << 8,
            Cannons = 1 << 9,
            Flamethrower = 1 << 10,
            ShadowTower = 1 << 11,
            ShockTower = 1 << 12,
            SpiritShrine = 1 << 13,
            Tower = ArcherTower | Ballista | Mortar | Outpost | Cannons | Flamethrower | ShadowTower | ShockTower | SpiritShrine,

            // Traps
            Spike = 1 << 14,
            TarPit = 1 << 15,
            Barricades = 1 << 16,
            ExplosiveBarrel = 1 << 17,
            Trap = Spike | TarPit | Barricades | ExplosiveBarrel,

            // Walls
            HorizontalWall = 1 << 18,
            VerticalWall = 1 << 19,
            WallTower = 1 << 20,
            WallGate = 1 << 21,
            Wall = HorizontalWall | VerticalWall | WallTower | WallGate,

            // All,
            All = Preset | Tower | Trap | Wall
        }

        /// <summary>
        /// Keeps a grid of linked Node objects that starts from a central node at row 0, column 0.
        /// It holds its own references to the scene and the generator's components.
        /// </summary>
        private class RandomMapGeneratorWallPathfinding
        {
            private Scene Scene { get; set; }
            private PlayerProfileComponent PlayerProfile { get; set; }
            private ConstructorComponent Constructor { get; set; }
            private GamePathfindingComponent Pathfinding { get; set; }

            public RandomMapGeneratorWallPathfinding(Scene scene, PlayerProfileComponent playerProfile, ConstructorComponent constructor, GamePathfindingComponent gamePathfinding)
            {
                Scene = scene;
                PlayerProfile = playerProfile;
                Constructor = constructor;
                Pathfinding = gamePathfinding;
            }

            private List<List<Node>> WallMap = new List<List<Node>>();
            private Node centralNode = null;

            public void CreateMap(Vector3 pos, RandomMapGeneratorComponent.RandomMapObject tupleWallTower, RandomMapGeneratorComponent.RandomMapObject tupleVerticalWall, RandomMapGeneratorComponent.RandomMapObject tupleHorizontalWall)
            {
                float height = tupleWallTower.BuildingComponent.Area.Height + tupleVerticalWall.BuildingComponent.Area.Height;
                float halfHeight = height / 2f;

                centralNode = new Node()
                {
                    Row = 0,
                    Column = 0,
                    Position = pos
                };
                Node n = centralNode;
                while (true)
                {

                }
            }

            private void SpawnNode(Node from)
            {

            }

            private void Reset()
            {
            }

            public class SearchNode
            {
                public bool NorthSearched { get; set; }
                public bool EastSearched { get; set; }
                public bool SouthSearched { get; set; }
                public bool WestSearched { get; set; }
            }

            /// <summary>
            /// Grid cell with links to its four neighbours, a wall-validity flag for each side, and
            /// grid coordinates relative to the central node.
            /// </summary>
            public class Node
            {
                public bool NorthWallValid { get; set; }
                public bool EastWallValid { get; set; }
                public bool SouthWallValid { get; set; }
                public bool WestWallValid { get; set; }
                public Node North { get; set; }
                public Node East { get; set; }
                public Node South { get; set; }
                public Node West { get; set; }
                public int Row { get; set; }
                public int Column { get; set; }
                public Vector3 Position { get; set; }
                public SearchNode SearchNode { get; set; }
                public bool WallsInvestigated { get; set; }

                /// <summary>
                /// Replaces the search state with a fresh object whose four flags are all false.
                /// </summary>
                public void ResetSearchNode()
                {
                    this.SearchNode = new SearchNode();
                }
            }
        }

        public class BuildingInfo
        {
            public string Name { get; set; }
            public BuildingType Type { get; set; }
        }

        /// <summary>
        /// Index of a child within the preset, which counts non-building children too, plus whether
        /// that child passed the current placement attempt.
        /// </summary>
        public class BuildingIndexAndValid
        {
            public int Index { get; set; }
            public bool Valid { get; set; }
        }

        /// <summary>
        /// Bundles a catalogue entry, its scene object and its building component. Equality is
        /// inherited from Tuple, so List.Remove matches any wrapper around the same three items
        /// whatever its HasBeenPlaced value.
        /// </summary>
        public class RandomMapObject : Tuple<BuildingInfo, GameObject, BuildingComponent>
        {
            public BuildingInfo BuildingInfo { get { return Item1; } }
            public GameObject GameObject { get { return Item2; } }
            public BuildingComponent BuildingComponent { get { return Item3; } }

            /// <summary>
            /// Set by UpdateGameObject and RetrieveAllBuildings; only placed objects count as
            /// obstacles in IsPositionValid.
            /// </summary>
            public bool HasBeenPlaced { get; set; }

            public RandomMapObject(BuildingInfo info, GameObject go, BuildingComponent b) : base(info, go, b) { }

            private new BuildingInfo Item1 { get { return base.Item1; } }
            private new GameObject Item2 { get { return base.Item2; } }
            private new BuildingComponent Item3 { get { return base.Item3; } }
        }

        /// <summary>
        /// State carried from one PlaceWallSegment call to the next: the last tower position, the
        /// direction taken and the ring being followed.
        /// </summary>
        public class WallSegementPlacementInfo
        {
            public bool Successful { get; set; }
            public Vector3 LastVectorPosition { get; set; }
            public WallDirection LastDirection { get; set; }

            public Vector3 Center { get; set; }
            public float Radius { get; set; }

            /// <summary>
            /// Pieces spawned but not placed in the last step. The next step reuses them instead of
            /// spawning new ones, and whatever is left after the final step must be destroyed by
            /// the caller.
            /// </summary>
            public RandomMapObject UnusedVerticalWall { get; set; }
            public RandomMapObject UnusedHorizontalWall { get; set; }
            public RandomMapObject UnusedWallTower { get; set; }
        }

        /// <summary>
        /// One candidate step of the wall walk: a wall piece and the tower beyond it in one
        /// direction, each with its own validity.
        /// </summary>
        public class WallSegment
        {
            public RandomMapObject Wall { get; set; }
            public Vector3 WallPosition { get; set; }
            public bool IsWallValid { get; set; }

            public RandomMapObject Tower { get; set; }
            public Vector3 TowerPosition { get; set; }
            public bool IsTowerValid { get; set; }

            public WallDirection Direction { get; set; }
            /// <summary>
            /// How far the candidate tower lies from the ring, measured as the absolute difference
            /// between its distance to the centre and the radius.
            /// </summary>
            public float DistanceFromCircle { get; set; }

            public int NumberOfValids
            {
                get
                {
                    int count = 0;
                    if (IsWallValid) count++;
                    if (IsTowerValid) count++;
                    return count;
                }
            }

            /// <summary>
            /// East and West steps use the horizontal wall piece, North and South the vertical one.
            /// None or a combined value gives null.
            /// </summary>
            public bool? IsHorizontal
            {
                get
                {
                    if (Direction == WallDirection.North || Direction == WallDirection.South) return false;
                    if (Direction == WallDirection.West || Direction == WallDirection.East) return true;
                    return null;
                }
            }
        }

        #endregion

        #region Main Methods

        public RandomMapGeneratorComponent()
        {
            AllActiveBuildings = new List<RandomMapObject>();
        }

        protected override void OnCreate()
        {
            // Sets the default attempt budget before OnStart or generation reads it.
            MaxTries = BaseMaxTries;
        }

        public const int BaseMaxTries = 76;
        /// <summary>
        /// Doubles as a parking spot for objects being spawned or removed, and as the "keep current
        /// position" marker in UpdateGameObject.
        /// </summary>
        public static Vector3 VeryFarPosition = new Vector3(-9999999f, -9999999f, -9999999f);

        public override void OnStart()
        {
            PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
            // Generation runs only in the attack phase of a randomly generated mission; in every
            // other case the component stays idle.
            IsValid = phase.CurrentPhase == PhaseComponent.Phase.Attack && phase.CurrentMissionType == PhaseComponent.MissionType.RandomlyGeneratedMap;
            if (!IsValid) return;
            GameObject player = Scene.GetPlayer(false);
            GameObject gameplay = Scene.GetGameplay();
            Constructor = gameplay?.GetComponent<ConstructorComponent>();
            PlayerProfile = player?.GetComponent<PlayerProfileComponent>();
            if (PlayerProfile != null)
            {
                MapGeneratorParams = PlayerProfile.MapGeneratorParams;
                // The seed comes from the profile's parameters, so the same parameters reproduce
                // the same sequence of random picks.
                MapGeneratorRandom = new FastRandom(MapGeneratorParams.Seed);
                // This clears only the explicit shrine count. The Tower mask still includes
                // SpiritShrine, so random tower picks may yield one.
                MapGeneratorParams.NumberOfRandomSpiritShrine = 0;

                // Custom Bases
                MapGeneratorParams.NumberOfCustomBase = 3;
                MapGeneratorParams.RangeOfCustomBaseWalls = 70;
                MapGeneratorParams.NumberOfCustomBaseBuildings = 40;
                MapGeneratorParams.RangeMinOfCustomBaseBuildings = 0;
                MapGeneratorParams.RangeMaxOfCustomBaseBuildings = 70;
                MapGeneratorParams.NumberOfCustomBaseTraps = 50;
                MapGeneratorParams.RangeMinOfCustomBaseTraps = 70;
                MapGeneratorParams.RangeMaxOfCustomBaseTraps = 100;
            }
            Pathfinding = gameplay.GetComponent<GamePathfindingComponent>();
            // Re-evaluated after collection: all four dependencies must exist for generation to
            // proceed.
            IsValid = PlayerProfile != null && Constructor != null && Pathfinding != null && MapGeneratorRandom != null;
            if (!IsValid) return;
            Pathfinding.TogglePathfindingAndIslandGrids();
        }

        public override void OnPostStart()
        {
            base.OnPostStart();
            if (!IsValid) return;
            // Existing scene buildings are recorded as placed first, so nothing generated overlaps
            // them.
            RetrieveAllBuildings();
            GenerateBuildingList();
        }

        private void GenerateBuildingList()
        {
            // On non-server instances, pathfinding changes made during generation are recorded and
            // then saved to the next numbered file.
            if (!Scene.IsServer())
                Pathfinding.StartTrackingChanges();
            // The order matters because each placed piece blocks the later ones: large presets
            // claim space first and scattered pieces fill what remains.
            GeneratePresets();
            GenerateRandomlyCustomBase();
            GenerateBuildingsAndTraps();
            // Runs after every piece exists, so preset children, base buildings and wall pieces
            // are all clamped to at most level 1.
            UpgradeBuildingsToLevel(1);
            if (!Scene.IsServer())
            {
                Pathfinding.StopTrackingChanges();
                Pathfinding.SaveTrackingChanges(NextFileName);
            }
        }

        private void GeneratePresets()
        {
            List<RandomMapObject> presets = new List<RandomMapObject>();

            RandomMapObject placed;
            // Required presets are spawned by size, largest first; a null result means no template
            // matched and is simply skipped.
            for (int i = 0; i < MapGeneratorParams.NumberOfRequiredLargePresets; i++)
            {
                placed = CreateGameObject(BuildingType.PresetLarge);
                if (placed != null)
                    presets.Add(placed);
            }
            for (int i = 0; i < MapGeneratorParams.NumberOfRequiredMediumPresets; i++)
            {
                placed = CreateGameObject(BuildingType.PresetMedium);
                if (placed != null)
                    presets.Add(placed);
            }
            for (int i = 0; i < MapGeneratorParams.NumberOfRequiredSmallPresets; i++)
            {
                placed = CreateGameObject(BuildingType.PresetSmall);
                if (placed != null)
                    presets.Add(placed);
            }
            for (int i = 0; i < MapGeneratorParams.NumberOfRequiredWallPresets; i++)
            {
                placed = CreateGameObject(BuildingType.PresetWall);
                if (placed != null)
                    presets.Add(placed);
            }
            // Tops up with random presets of any size until NumberOfPresets is reached. If the
            // required counts already meet that total, nothing is added.
            for (int i = presets.Count; i < MapGeneratorParams.NumberOfPresets; i++)
            {
                placed = CreateGameObject(BuildingType.Preset);
                if (placed != null)
                    presets.Add(placed);
            }

            // Presets with the most children are tried first while the map is emptiest.
            presets = presets.OrderByDescending(x => x.Item2.ChildrenCount).ToList();

            // Each pass tries to place every remaining preset, then demotes the ones that failed.
            // Each demotion picks a preset no larger than the halved size, and at size 0 the entry
            // is dropped.
            while (presets.Any())
            {
                for (int i = 0; i < presets.Count; i++)
                {
                    // A successful group placement commits the preset, so it leaves the queue and
                    // the index steps back to stay aligned.
                    var result = FindAndSetEmptyGroupLocation(presets[i].Item2);
                    if (result)
                    {
                        presets.RemoveAt(i);
                        i--;
                    }
                }

                // Remove any larger presets if they can't fit that were queued up to generated first
                if (presets.Any())
                {
                    for (int i = 0; i < presets.Count; i++)
                    {
                        BuildingInfo info = presets[i].Item1;
                        // Halving a preset flag demotes it one size: Large (4) becomes Medium (2),
                        // Medium becomes Small (1), and Small becomes 0, which drops the preset.
                        // The unplaced preset object is destroyed before it is dropped or replaced.
                        BuildingType demotedType = (BuildingType)((int)info.Type / 2);
                        RemoveGameObject(presets[i]);
                        if (demotedType == 0)
                        {
                            presets.RemoveAt(i);
                            i--;
                        }
                        else
                        {
                            // The mask covers every preset size up to the demoted one. A failed
                            // Large (4) demotes to 2, giving 2*2-1 = 3, which is Small or Medium;
                            // a failed Medium gives mask 1, Small only.
                            info = GetRandomBuildingInfo((BuildingType)((int)demotedType * 2 - 1));
                            placed = CreateGameObject(info);
                            if (placed == null)
                            {
                                presets.RemoveAt(i);
                                i--;
                            }
                            else
                                presets[i] = placed;
                        }
                    }
                }
            }
        }

        // Custom Bases
        private void GenerateRandomlyCustomBase()
        {
            // A single archer tower serves as a probe to find each base centre. It is moved but
            // never marked placed, and it is destroyed after the last base.
            RandomMapObject archerTower = CreateGameObject(GetBuildingInfo(BuildingType.ArcherTower));
            for (int i = 0; i < MapGeneratorParams.NumberOfCustomBase; i++)
            {
                Vector3 pos = Vector3.Zero;
                if (GetValidPositionForBuilding(archerTower, out pos, BaseMaxTries))
                {
                    archerTower.Item2.WorldPosition = pos;
                    // Marks the probe's footprint in the pathfinding grid so that later checks see
                    // the centre cell as that zone.
                    Pathfinding.SetZoneArea(archerTower.BuildingComponent.GetRect(pos), Zone.WallDamaged);
                    // The wall ring is placed before the base's buildings and traps, so they have
                    // to fit around it.
                    GenerateWallsAlongRadius(pos, MapGeneratorParams.RangeOfCustomBaseWalls);

                    for (int j = 0; j < MapGeneratorParams.NumberOfCustomBaseBuildings; j++)
                    {
                        var tuple = CreateGameObject(GetRandomBuildingInfo(BuildingType.Tower));
                        // Each base building falls at a random radius between the minimum and
                        // maximum around the centre. If no spot is found within BaseMaxTries it is
                        // destroyed.
                        FindAndSetEmptyLocationCircle(pos, MapGeneratorParams.RangeMinOfCustomBaseBuildings, MapGeneratorParams.RangeMaxOfCustomBaseBuildings, tuple);
                    }

                    for (int j = 0; j < MapGeneratorParams.NumberOfCustomBaseTraps; j++)
                    {
                        var tuple = CreateGameObject(GetRandomBuildingInfo(BuildingType.Trap));
                        FindAndSetEmptyLocationCircle(pos, MapGeneratorParams.RangeMinOfCustomBaseTraps, MapGeneratorParams.RangeMaxOfCustomBaseTraps, tuple);
                    }
                }
            }
            RemoveGameObject(archerTower);
        }

        private void GenerateBuildingsAndTraps()
        {
            // Explicit counts for each named tower come first. The random tower loop then tops the
            // list up to NumberOfRandomBuildings.
            List<BuildingInfo> buildings = new List<BuildingInfo>();
            buildings.AddRange(GetBuildingInfo(BuildingType.ArcherTower).Repeat(MapGeneratorParams.NumberOfRandomArcherTower));
            buildings.AddRange(GetBuildingInfo(BuildingType.Ballista).Repeat(MapGeneratorParams.NumberOfRandomBallista));
            buildings.AddRange(GetBuildingInfo(BuildingType.Mortar).Repeat(MapGeneratorParams.NumberOfRandomMortar));
            buildings.AddRange(GetBuildingInfo(BuildingType.Outpost).Repeat(MapGeneratorParams.NumberOfRandomOutpost));
            buildings.AddRange(GetBuildingInfo(BuildingType.Cannons).Repeat(MapGeneratorParams.NumberOfRandomCannons));
            buildings.AddRange(GetBuildingInfo(BuildingType.Flamethrower).Repeat(MapGeneratorParams.NumberOfRandomFlamethrower));
            buildings.AddRange(GetBuildingInfo(BuildingType.ShadowTower).Repeat(MapGeneratorParams.NumberOfRandomShadowTower));
            buildings.AddRange(GetBuildingInfo(BuildingType.ShockTower).Repeat(MapGeneratorParams.NumberOfRandomShockTower));

            // Starting at SpecificBuildingCount adds only the shortfall. With
            // SpecificBuildingCount 5 and NumberOfRandomBuildings 12, 7 random towers are added;
            // if the specific count already reaches the total, none are.
            for (int i = MapGeneratorParams.SpecificBuildingCount; i < MapGeneratorParams.NumberOfRandomBuildings; i++)
            {
                buildings.Add(GetRandomBuildingInfo(BuildingType.Tower));
            }

            buildings.AddRange(GetBuildingInfo(BuildingType.Spike).Repeat(MapGeneratorParams.NumberOfRandomSpike));
            buildings.AddRange(GetBuildingInfo(BuildingType.TarPit).Repeat(MapGeneratorParams.NumberOfRandomTarPit));
            buildings.AddRange(GetBuildingInfo(BuildingType.Barricades).Repeat(MapGeneratorParams.NumberOfRandomBarricades));
            buildings.AddRange(GetBuildingInfo(BuildingType.ExplosiveBarrel).Repeat(MapGeneratorParams.NumberOfRandomExplosiveBarrel));

            for (int i = MapGeneratorParams.SpecificTrapCount; i < MapGeneratorParams.NumberOfRandomTraps; i++)
            {
                buildings.Add(GetRandomBuildingInfo(BuildingType.Trap));
            }

            // Mixed tower-or-trap picks are topped up the same way, using their own specific and
            // total counts.
            for (int i = MapGeneratorParams.SpecificBuildingAndTrapCount; i < MapGeneratorParams.NumberOfRandomBuildingsAndTraps; i++)
            {
                buildings.Add(GetRandomBuildingInfo((BuildingType.Tower | BuildingType.Trap)));
            }

            // Shuffling with the seeded stream mixes towers and traps, so neither group takes all
            // the open space first, and the order stays the same for a given seed.
            buildings.Shuffle(MapGeneratorRandom);
            for (int i = 0; i < buildings.Count; i++)
            {
                var tuple = CreateGameObject(buildings[i]);
                // Each entry gets up to BaseMaxTries random grid positions. If none works, it is
                // destroyed.
                FindAndSetEmptyLocation(tuple);
            }
        }

        private void UpgradeBuildingsToLevel(int level)
        {
            IEnumerable<BuildingUpgradeComponent> buildingUpdates = Scene.EnumerateActiveComponents<BuildingUpgradeComponent>();
            foreach (BuildingUpgradeComponent b in buildingUpdates)
            {
                // Clamped to the highest level the building supports; a building whose
                // HighestLevel is 0 stays at 0 when level 1 is requested.
                b.Level = GameMath.Min(level, b.HighestLevel);
            }

            IEnumerable<WallUpgradeComponent> wallUpdates = Scene.EnumerateActiveComponents<WallUpgradeComponent>();
            foreach (WallUpgradeComponent w in wallUpdates)
            {
                w.Level = GameMath.Min(level, w.HighestLevel);
            }
        }

        #endregion

        #region Wall Gen

        /// <summary>
        /// The ring starts from a wall tower placed exactly on the circle, since min and max radius
        /// are equal, searching with twice the usual attempts. That starting tower is only a probe:
        /// it is never marked placed and is destroyed at the end.
        /// </summary>
        private void GenerateWallsAlongRadius(Vector3 center, float radius)
        {
            RandomMapObject initialWallTower = CreateGameObject(BuildingType.WallTower);
            Vector3 initialWallResultPosition = Vector3.Zero;
            if (GetValidPositionForBuilding(center, radius, radius, initialWallTower, out initialWallResultPosition, MaxTries * 2))
            {
                WallSegementPlacementInfo startingInfo = new WallSegementPlacementInfo()
                {
                    Center = center,
                    LastDirection = WallDirection.None,
                    LastVectorPosition = initialWallResultPosition,
                    Radius = radius,
                    Successful = false
                };

                // Walks 24 segments. Each step starts from the previous step's tower position,
                // whether or not that tower was placed, so the walk continues past gaps.
                for (int j = 0; j < 24; j++)
                {
                    startingInfo = PlaceWallSegment(startingInfo);
                }

                // Cleanup before going on
                if (startingInfo.UnusedVerticalWall != null)
                    RemoveGameObject(startingInfo.UnusedVerticalWall);
                if (startingInfo.UnusedHorizontalWall != null)
                    RemoveGameObject(startingInfo.UnusedHorizontalWall);
                if (startingInfo.UnusedWallTower != null)
                    RemoveGameObject(startingInfo.UnusedWallTower);
            }
            RemoveGameObject(initialWallTower);
        }

        /// <summary>
        /// Builds one candidate step in every direction except straight back, scores each
        /// candidate, and places the best wall and tower if they are valid. It returns the updated
        /// state for the next call.
        /// </summary>
        private WallSegementPlacementInfo PlaceWallSegment(WallSegementPlacementInfo info)
        {
            // Pieces left unplaced by the previous step are reused. Clearing the slots below hands
            // ownership to this call, which decides again what stays unused.
            RandomMapObject verticalWall = info.UnusedVerticalWall != null ? info.UnusedVerticalWall : CreateGameObject(BuildingType.VerticalWall);
            RandomMapObject horizontalWall = info.UnusedHorizontalWall != null ? info.UnusedHorizontalWall : CreateGameObject(BuildingType.HorizontalWall);
            RandomMapObject wallTower = info.UnusedWallTower != null ? info.UnusedWallTower : CreateGameObject(BuildingType.WallTower);
            info.UnusedVerticalWall = null;
            info.UnusedHorizontalWall = null;
            info.UnusedWallTower = null;

            List<WallSegment> walls = new List<WallSegment>();

            // The last direction is rotated by two to get its opposite, and the complement keeps
            // every other direction. For East (2) the opposite is West (8), so toPlace allows
            // North, East and South; for None the complement of 0 allows all four.
            WallDirection toPlace = (WallDirection)~RotateLeft((int)info.LastDirection, 2, (int)WallDirection.Mask, 4);
            // Centre-to-centre distance from a tower to the next wall, then from that wall to the
            // next tower. With a tower height of 2 and a wall height of 6 the offset is 4, so the
            // wall sits 4 units out and the next tower 8 units out.
            float wallOffset = wallTower.Item3.Area.Height / 2 + verticalWall.Item3.Area.Height / 2;
            if ((toPlace & WallDirection.North) == WallDirection.North)
            {
                WallSegment wall = new WallSegment();
                wall.Direction = WallDirection.North;
                wall.Wall = verticalWall;
                wall.Tower = wallTower;
                // North steps along negative Z and South along positive Z; East and West move
                // along X.
                Vector3 nextWallPosition = info.LastVectorPosition + new Vector3(0, 0, -wallOffset);
                Vector3 nextTowerPosition = nextWallPosition + new Vector3(0, 0, -wallOffset);
                wall.WallPosition = nextWallPosition;
                wall.TowerPosition = nextTowerPosition;
                walls.Add(wall);
            }
            if ((toPlace & WallDirection.East) == WallDirection.East)
            {
                WallSegment wall = new WallSegment();
                wall.Direction = WallDirection.East;
                wall.Wall = horizontalWall;
                wall.Tower = wallTower;
                Vector3 nextWallPosition = info.LastVectorPosition + new Vector3(wallOffset, 0, 0);
                Vector3 nextTowerPosition = nextWallPosition + new Vector3(wallOffset, 0, 0);
                wall.WallPosition = nextWallPosition;
                wall.TowerPosition = nextTowerPosition;
                walls.Add(wall);
            }
            if ((toPlace & WallDirection.South) == WallDirection.South)
            {
                WallSegment wall = new WallSegment();
                wall.Direction = WallDirection.South;
                wall.Wall = verticalWall;
                wall.Tower = wallTower;
                Vector3 nextWallPosition = info.LastVectorPosition + new Vector3(0, 0, wallOffset);
                Vector3 nextTowerPosition = nextWallPosition + new Vector3(0, 0, wallOffset);
                wall.WallPosition = nextWallPosition;
                wall.TowerPosition = nextTowerPosition;
                walls.Add(wall);
            }
            if ((toPlace & WallDirection.West) == WallDirection.West)
            {
                WallSegment wall = new WallSegment();
                wall.Direction = WallDirection.West;
                wall.Wall = horizontalWall;
                wall.Tower = wallTower;
                Vector3 nextWallPosition = info.LastVectorPosition + new Vector3(-wallOffset, 0, 0);
                Vector3 nextTowerPosition = nextWallPosition + new Vector3(-wallOffset, 0, 0);
                wall.WallPosition = nextWallPosition;
                wall.TowerPosition = nextTowerPosition;
                walls.Add(wall);
            }

            for (int i = 0; i < walls.Count; i++)
            {
                if (IsPositionValid(walls[i].Wall, walls[i].WallPosition))
                    walls[i].IsWallValid = true;

                if (IsPositionValid(walls[i].Tower, walls[i].TowerPosition))
                    walls[i].IsTowerValid = true;

                // Measured from the candidate tower. With a radius of 70, a tower 73 units from
                // the centre scores 3, the same as one at 67.
                walls[i].DistanceFromCircle = GameMath.Abs(Vector3.Distance(walls[i].TowerPosition, info.Center) - info.Radius);
            }

            // The candidate closest to the ring wins; among equally close ones, the one with more
            // valid parts wins. Validity never overrides closeness, so the chosen step may place
            // nothing.
            walls = walls.OrderBy(s => s.DistanceFromCircle).ThenByDescending(s => s.NumberOfValids).ToList();

            WallSegment selected = walls.First();
            if (selected.IsWallValid)
            {
                UpdateGameObject(selected.Wall, selected.WallPosition);
                // The orientation not used by the selected step is kept for the next step instead
                // of being destroyed.
                if (selected.IsHorizontal == true)
                    info.UnusedVerticalWall = verticalWall;
                else if (selected.IsHorizontal == false)
                    info.UnusedHorizontalWall = horizontalWall;
            }
            else
            {
                // When the wall cannot be placed, both wall pieces stay unused and carry over to
                // the next step.
                info.UnusedHorizontalWall = horizontalWall;
                info.UnusedVerticalWall = verticalWall;
            }

            if (selected.IsTowerValid)
            {
                UpdateGameObject(selected.Tower, selected.TowerPosition);
            }
            else
            {
                // The single tower is shared by all candidates, so it is either placed at the
                // selected spot or carried over.
                info.UnusedWallTower = wallTower;
            }

            info.LastDirection = selected.Direction;
            // The next step starts from the selected tower's position even when that tower was
            // invalid.
            info.LastVectorPosition = selected.TowerPosition;
            info.Successful = selected.NumberOfValids > 0;

            return info;
        }

        #endregion

        #region Game Object Misc

        #region Find and set empty locations

        /// <summary>
        /// Places the object at a random valid grid position, or destroys it and returns false when
        /// BaseMaxTries candidates all fail.
        /// </summary>
        private bool FindAndSetEmptyLocation(RandomMapObject tuple)
        {
            Vector3 pos = Vector3.Zero;
            if (GetValidPositionForBuilding(tuple, out pos, BaseMaxTries))
            {
                UpdateGameObject(tuple, pos);
                return true;
            }
            else
            {
                RemoveGameObject(tuple);
                return false;
            }
        }

        /// <summary>
        /// Same as FindAndSetEmptyLocation, but candidates lie on a ring between the two radii
        /// around the centre.
        /// </summary>
        private bool FindAndSetEmptyLocationCircle(Vector3 center, float minRadius, float maxRadius, RandomMapObject tuple)
        {
            Vector3 pos = Vector3.Zero;
            if (GetValidPositionForBuilding(center, minRadius, maxRadius, tuple, out pos, BaseMaxTries))
            {
                UpdateGameObject(tuple, pos);
                return true;
            }
            else
            {
                RemoveGameObject(tuple);
                return false;
            }
        }

        /// <summary>
        /// Moves a whole preset as a unit. Children that fit at the chosen spot are registered and
        /// marked placed, and children that do not fit are destroyed. The required fraction of
        /// fitting children starts at threshold and drops by thresholdDec after each failed
        /// attempt.
        /// </summary>
        private bool FindAndSetEmptyGroupLocation(GameObject presetGo, float threshold = 1f, float thresholdDec = 0.01f)
        {
            Vector3 pos = Vector3.Zero;
            List<Tuple<BuildingIndexAndValid, RandomMapObject>> tuples = new List<Tuple<BuildingIndexAndValid, RandomMapObject>>();
            int index = 0;
            foreach (GameObject go in presetGo.Children)
            {
                BuildingComponent b = go.GetComponent<BuildingComponent>();
                if (b != null)
                {
                    // Child buildings are looked up by template path, so each child's path must
                    // match a catalogue name.
                    RandomMapObject tuple = new RandomMapObject(GetBuildingInfo(b.Template.RelativePath), go, b);
                    BuildingIndexAndValid indexAndValid = new BuildingIndexAndValid()
                    {
                        Index = index
                    };
                    tuples.Add(new Tuple<BuildingIndexAndValid, RandomMapObject>(indexAndValid, tuple));
                }
                // Counts every child, including those without a building component, so Index
                // reflects position among all children.
                ++index;
            }

            // A preset with no building children counts as not placed, and GeneratePresets will
            // demote it.
            if (!tuples.Any()) return false;

            int validCount = 0;
            bool isValid = false;
            int curTries = 0;
            // For the first go around, we're trying to account for the presencee of empty spaces within the
            // list of buildings to try and fit the entirety of the preset into the terrain. If that fails,
            // on subsequent goes-around, we merely check to see if each building has a valid place instead
            // of the entire set within acceptable boundaries.
            do
            {
                foreach (Tuple<BuildingIndexAndValid, RandomMapObject> tuple in tuples)
                {
                    tuple.Item1.Valid = false; // Clean up from previous try(s)
                }

                // One candidate only, and its result is ignored: pos holds that candidate even if
                // the first child would not fit there. The per-child checks below decide the
                // outcome.
                GetValidPositionForBuilding(tuples[0].Item2, out pos, 1);
                validCount = 0;
                for (int i = 0; i < tuples.Count; i++)
                {
                    // Each child keeps its layout offset from the preset origin.
                    Vector3 newPos = pos + tuples[i].Item2.Item2.LocalPosition;
                    if (IsPositionValid(tuples[i].Item2, newPos))
                    {
                        tuples[i].Item1.Valid = true;
                        validCount++;
                    }
                }

                // With 4 children of which 3 fit, the ratio is 0.75. It is accepted once the
                // threshold has fallen to about 0.75, which is roughly 25 attempts after the
                // start.
                if (((float)validCount / tuples.Count) >= threshold)
                {
                    isValid = true;
                }
                threshold -= thresholdDec;

                // If the threshold is somehow sub-zero, make sure to exit this loop
                if (threshold <= 0f)
                    curTries = MaxTries;
                ++curTries;
            } while (!isValid && (curTries) < MaxTries);

            if (isValid)
            {
                // Moving the parent carries every child to its laid-out world position. The
                // accepted children are then committed where they already stand.
                presetGo.WorldPosition = pos;
                foreach (Tuple<BuildingIndexAndValid, RandomMapObject> tuple in tuples)
                {
                    if (tuple.Item1.Valid)
                    {
                        AllActiveBuildings.Add(tuple.Item2);
                        // The single-argument overload passes the sentinel position, so the child
                        // is not moved, only marked placed and set to obstruct.
                        UpdateGameObject(tuple.Item2);
                    }
                    else
                        RemoveGameObject(tuple.Item2);
                }
            }
            return isValid;
        }

        #endregion

        #region CRUD

        /// <summary>
        /// Wraps every building already active in the scene as placed, so it blocks all generated
        /// pieces.
        /// </summary>
        private void RetrieveAllBuildings()
        {
            IEnumerable<BuildingComponent> building = Scene.EnumerateActiveComponents<BuildingComponent>();
            RandomMapObject tuple;
            foreach (BuildingComponent b in building)
            {
                tuple = new RandomMapObject(GetBuildingInfo(b.Template.RelativePath), b.GameObject, b);
                tuple.HasBeenPlaced = true;
                this.AllActiveBuildings.Add(tuple);
            }
        }

        /// <summary>
        /// Picks a random catalogue entry matching the type mask and spawns it.
        /// </summary>
        private RandomMapObject CreateGameObject(BuildingType type)
        {
            BuildingInfo info = GetRandomBuildingInfo(type);
            return CreateGameObject(info);
        }

        /// <summary>
        /// Returns null when no template matches the entry. Otherwise the object is registered
        /// unplaced, so it does not block placement checks until it is committed.
        /// </summary>
        private RandomMapObject CreateGameObject(BuildingInfo info)
        {
            Template t = GetTemplate(info);
            if (t == null)
            {
                return null;
            }

            // Spawned at the parking position and then moved to the origin, where its unplaced
            // state keeps it from blocking anything.
            GameObject go = Scene.Root.AddGameObject(t, new Vector3?(VeryFarPosition));
            go.WorldPosition = Vector3.Zero;
            RandomMapObject tuple = new RandomMapObject(info, go, go.GetComponent<BuildingComponent>());
            SetSpecialTemplateData(tuple);
            AllActiveBuildings.Insert(0, tuple);

            return tuple;
        }

        private void SetSpecialTemplateData(RandomMapObject tuple)
        {
            TroopsTypeComponent troopsType;
            DefensePetDenComponent pet;
            switch (tuple.BuildingInfo.Type)
            {
                case BuildingType.SpiritShrine:
                    troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
                    pet = tuple.GameObject.GetComponent<DefensePetDenComponent>();
                    if (pet != null && troopsType != null)
                    {
                        // The pet choice is offset by a random index below the number of defence
                        // pet entries, so it varies with the seed.
                        pet.RandomMapGeneratorForcePetSpawn(5120 + MapGeneratorRandom.Next(0, troopsType.DefensePetInfos.Count()));
                    }
                    break;
            }
        }

        private void UpdateGameObject(RandomMapObject tuple)
        {
            UpdateGameObject(tuple, VeryFarPosition);
        }

        /// <summary>
        /// Passing VeryFarPosition leaves the object where it is. Either way it starts obstructing
        /// and counts as placed from then on.
        /// </summary>
        private void UpdateGameObject(RandomMapObject tuple, Vector3 pos)
        {
            if (pos != VeryFarPosition)
                tuple.GameObject.WorldPosition = pos;
            tuple.BuildingComponent.UpdateObstruction(true);
            tuple.HasBeenPlaced = true;
        }

        private void RemoveGameObject(RandomMapObject tuple)
        {
            // Dropped from the registry first so it no longer takes part in overlap checks, then
            // parked far away and destroyed.
            AllActiveBuildings.Remove(tuple);
            tuple.Item2.WorldPosition = VeryFarPosition;
            tuple.Item2.Destroy();
        }

        #endregion

        #region Getters

        private BuildingInfo GetBuildingInfo(string name)
        {
            // Null when no entry has this name; Single semantics mean duplicate names throw.
            return ValidBuildings.SingleOrDefault(x => x.Name == name ? true : false);
        }

        private BuildingInfo GetBuildingInfo(BuildingType typesAllowed = BuildingType.All)
        {
            // Single throws unless exactly one entry matches the mask, so this is only for masks
            // that select one kind, such as ArcherTower.
            return ValidBuildings.Single(x => ((int)x.Type & ((int)typesAllowed)) > 0 ? true : false);
        }

        private BuildingInfo GetRandomBuildingInfo(BuildingType typesAllowed = BuildingType.All)
        {
            // Uniform pick among every entry whose type shares a bit with the mask; for example,
            // Tower | Trap draws from all towers and traps.
            List<BuildingInfo> buildings = ValidBuildings.Where(x => ((int)x.Type & ((int)typesAllowed)) > 0 ? true : false).ToList();
            BuildingInfo result = buildings[MapGeneratorRandom.Next(buildings.Count)];
            return result;
        }

        /// <summary>
        /// Checks are ordered preset, tower, trap, wall, and the first group whose bits match
        /// decides which template list is searched by ResourceName.
        /// </summary>
        private Template GetTemplate(BuildingInfo info)
        {
            // Search base objects
            if ((info.Type & BuildingType.Preset) > 0)
                return PresetsTemplates.SingleOrDefault(x => x.ResourceName == info.Name ? true : false);
            if ((info.Type & BuildingType.Tower) > 0)
                return Constructor.ConstructionTemplates.SingleOrDefault(x => x.ResourceName == info.Name ? true : false);
            if ((info.Type & BuildingType.Trap) > 0)
                return Constructor.ConstructionTemplates.SingleOrDefault(x => x.ResourceName == info.Name ? true : false);
            if ((info.Type & BuildingType.Wall) > 0)
            {
                // Wall pieces are looked up in the wall templates, then in the constructor's tower
                // template, then in the construction templates.
                Template t = Constructor.WallTemplates.FirstOrDefault(x => x.ResourceName == info.Name ? true : false);
                if (t == null)
                {
                    if (Constructor.TowerTemplate.ResourceName == info.Name)
                        t = Constructor.TowerTemplate;
                    else
                        t = Constructor.ConstructionTemplates.SingleOrDefault(x => x.ResourceName == info.Name ? true : false);
				}
                return t;
            }

            // Could not resolve object type
            return null;
        }

        #endregion

        #region GetArea

        /// <summary>
        /// Bounding rectangle of the buildings' areas. Areas at (0,0) 2x2 and (3,1) 1x4 give minX
        /// 0, minY 0, maxX 4, maxY 5, so the result is (0,0) with size 4x5.
        /// </summary>
        private Rect GetGroupArea(List<Tuple<int, BuildingComponent>> buildings)
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;

            foreach (Tuple<int, BuildingComponent> t in buildings)
            {
                if (t.Item2.Area.X < minX)
                    minX = t.Item2.Area.X;
                if (t.Item2.Area.Y < minY)
                    minY = t.Item2.Area.Y;
                if (t.Item2.Area.X + t.Item2.Area.Width > maxX)
                    maxX = t.Item2.Area.X + t.Item2.Area.Width;
                if (t.Item2.Area.Y + t.Item2.Area.Height > maxY)
                    maxY = t.Item2.Area.Y + t.Item2.Area.Height;
            }

            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        #endregion

        #region Validity Checks

        /// <summary>
        /// A position is valid only if the footprint's grid ratio from ValidAreaRatio is at least 1
        /// and the footprint overlaps no placed building.
        /// </summary>
        private bool IsPositionValid(RandomMapObject tuple, Vector3 position)
        {
            Rect r = tuple.BuildingComponent.GetRect(position, Scene);

            // The predicate maps zones with any GridZones bit to 0 and all other zones to -1.
            float isValid = Pathfinding.ValidAreaRatio(r, IsGridZone);
            if (isValid < 1f)
                return false;

            // Unplaced objects, including ones just spawned at the origin, are skipped.
            foreach (RandomMapObject tuple2 in AllActiveBuildings)
            {
                if (tuple2.HasBeenPlaced && r.Overlaps(tuple2.BuildingComponent.Area))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps zones with the Obstructed bit to 0 and everything else to -1.
        /// </summary>
        private readonly Func<int, int> IsValidLocation = zone => (zone & (int)(Zone.Obstructed)) != 0 ? 0 : -1;
        private readonly Func<int, int> IsGridZone = zone => (zone & (int)GridZones) != 0 ? 0 : -1;
        private static Zone GridZones = Zone.Open | Zone.Narrow | Zone.Wall | Zone.WallDamaged | Zone.WallAlmostDestroyed | Zone.Building | Zone.WallTower | Zone.Water | Zone.Resources | Zone.Barricade | Zone.HighBuilding | Zone.Trap;

        #endregion

        #region Get Position

        /// <summary>
        /// Tries up to maxTries random tile positions across the placement field. With maxTries 1
        /// only the first candidate is tested. On failure, position still holds the last candidate.
        /// </summary>
        private bool GetValidPositionForBuilding(RandomMapObject tuple, out Vector3 position, int maxTries = BaseMaxTries)
        {
            PlacementGridComponent placement = Scene.GetGameplay().GetComponent<PlacementGridComponent>();
            GridFieldBounds bounds = placement.Field.Bounds;

            // World corner of the placement field: tile bounds multiplied by tile size.
            Vector3 placementOrigin = new Vector3(bounds.MinX * placement.TileSize, 0, bounds.MinY * placement.TileSize);
            int numWidth = bounds.MaxX - bounds.MinX;
            int numHeight = bounds.MaxY - bounds.MinY;

            Func<Vector3> generatePos = delegate
            {
                int n1 = MapGeneratorRandom.Next(numWidth);
                int n2 = MapGeneratorRandom.Next(numHeight);
                // Offset by half the footprint so the building's centre lands on a tile boundary.
                // With tile size 2, a 3x2 building and tile (n1, n2), the result is the origin
                // plus (2*n1 + 3, 0, 2*n2 + 2).
                return (placementOrigin + new Vector3((n1 * placement.TileSize), 0, (n2 * placement.TileSize)))
                    + placement.TileSize / 2f * new Vector3(tuple.BuildingComponent.Size.X, 0, tuple.BuildingComponent.Size.Y);
            };
            position = generatePos();
            int tries = 0;

            while (!IsPositionValid(tuple, position))
            {
                if (++tries >= maxTries)
                {
                    return false;
                }

                position = generatePos();
            }
            return true;
        }

        /// <summary>
        /// Same attempt loop as the grid version, but candidates lie on a ring around the centre
        /// and are snapped to the placement grid.
        /// </summary>
        private bool GetValidPositionForBuilding(Vector3 center, float minRadius, float maxRadius, RandomMapObject tuple, out Vector3 position, int maxTries = BaseMaxTries)
        {
            PlacementGridComponent placement = Scene.GetGameplay().GetComponent<PlacementGridComponent>();

            Func<Vector3> generatePos = delegate
            {
                Angle angle = Angle.FromDegrees(MapGeneratorRandom.NextInt());
                // The radius is the minimum plus a whole-number offset. For traps with bounds 70
                // and 100 that is 70 + Next(30); when both bounds are equal, the offset is
                // Next(0).
                float radius = minRadius + MapGeneratorRandom.Next((int)(maxRadius - minRadius));
                float x = center.X + radius * GameMath.Cos(angle);
                float z = center.Z + radius * GameMath.Sin(angle);

                // Snapping moves the point onto the placement grid, so it can land slightly off
                // the exact ring.
                return placement.SnapPosition(new Vector3(x, 0, z));
            };
            position = generatePos();
            int tries = 0;

            while (!IsPositionValid(tuple, position))
            {
                if (++tries >= maxTries)
                {
                    return false;
                }

                position = generatePos();
            }
            return true;
        }
        #endregion

        #endregion

        #region File Misc

        /// <summary>
        /// The folder is created on every access; Directory.CreateDirectory has no effect when it
        /// already exists.
        /// </summary>
        private string DirectoryPath
        {
            get
            {
                string path = "C:\\Siege\\RandomMapData";
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Numbered by the current file count, padded to four digits: an empty folder gives
        /// 0000.txt and one holding 12 files gives 0012.txt.
        /// </summary>
        private string NextFileName
        { get { return DirectoryPath + "\\" + Directory.GetFiles(DirectoryPath).Length.ToString("0000") + ".txt"; } }

        #endregion 
    }
}
