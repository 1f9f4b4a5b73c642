/*
 * Holds the settings for generating random maps as a playable hub event. Initialize runs the base
 * setup, then adds one MapGeneratorParams per entry of the "maps" array. Each MapGeneratorParams
 * is a flat set of integer counts read from JSON. It can be turned into a semicolon-separated
 * string of its settable properties and back, and both directions rely on the same reflection
 * filter and property order. Read-only totals sum the counts per category, and LayoutMap turns the
 * zero-based MapIndex into a scene path.
 */
namespace Game
{
    using Ixtarex.Engine;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    public class RandomMapGeneratorEvent : HubTimeLimitedEvent
    {
        public static readonly string TemplateType = "RANDOM_MAP_GENERATOR";

        /// <summary>
        /// Created empty in the constructor, so Initialize only appends; calling Initialize a
        /// second time adds the maps again.
        /// </summary>
        public List<MapGeneratorParams> Maps { get; private set; }

        public RandomMapGeneratorEvent()
            : base()
        {
            Maps = new List<MapGeneratorParams>();
        }

        public override string GetTemplateType()
        {
            return TemplateType;
        }

        public override bool IsPlayable()
        {
            return true;
        }

        public override bool Initialize(JsonValue data, Scene scene)
        {
            bool ret = base.Initialize(data, scene);

            // Each entry becomes its own MapGeneratorParams, so the list keeps the order of the
            // JSON array.
            foreach (JsonValue map in data.GetValue("maps"))
            {
                Maps.Add(new MapGeneratorParams(map));
            }

            return ret;
        }
    }

    /// <summary>
    /// Generator settings for one map. Every settable property is an int, which Serialize depends
    /// on when it casts each value.
    /// </summary>
    public class MapGeneratorParams
    {
        public int Seed { get; set; }
        public int MapIndex { get; set; }

        public int NumberOfRequiredSmallPresets { get; set; }
        public int NumberOfRequiredMediumPresets { get; set; }
        public int NumberOfRequiredLargePresets { get; set; }
        public int NumberOfRequiredWallPresets { get; set; }
        public int NumberOfPresets { get; set; }

        public int NumberOfCustomBase { get; set; }
        public int RangeOfCustomBaseWalls { get; set; }

        public int NumberOfCustomBaseBuildings { get; set; }
        public int RangeMinOfCustomBaseBuildings { get; set; }
        public int RangeMaxOfCustomBaseBuildings { get; set; }

        public int NumberOfCustomBaseTraps { get; set; }
        public int RangeMinOfCustomBaseTraps { get; set; }
        public int RangeMaxOfCustomBaseTraps { get; set; }

        public int NumberOfRandomArcherTower { get; set; }
        public int NumberOfRandomBallista { get; set; }
        public int NumberOfRandomMortar { get; set; }
        public int NumberOfRandomOutpost { get; set; }
        public int NumberOfRandomCannons { get; set; }
        public int NumberOfRandomFlamethrower { get; set; }
        public int NumberOfRandomShadowTower { get; set; }
        public int NumberOfRandomShockTower { get; set; }
        public int NumberOfRandomSpiritShrine { get; set; }
        public int NumberOfRandomBuildings { get; set; }

        public int NumberOfRandomSpike { get; set; }
        public int NumberOfRandomTarPit { get; set; }
        public int NumberOfRandomBarricades { get; set; }
        public int NumberOfRandomExplosiveBarrel { get; set; }
        public int NumberOfRandomTraps { get; set; }

        public int NumberOfRandomBuildingsAndTraps { get; set; }

        public MapGeneratorParams()
        {
            // We won't place a Presets or Custom Base unless we say so
            // This is done to avoid placing a real base in grids with offset;which would be out-of-bounds
            Seed = 7777777;
            MapIndex = 0;
            NumberOfRequiredSmallPresets = 0;
            NumberOfRequiredMediumPresets = 0;
            NumberOfRequiredLargePresets = 0;
            NumberOfRequiredWallPresets = 0;
            NumberOfPresets = 0;
            NumberOfCustomBase = 0;
            RangeOfCustomBaseWalls = 0;

            NumberOfCustomBaseBuildings = 0;
            RangeMinOfCustomBaseBuildings = 0;
            RangeMaxOfCustomBaseBuildings = 0;

            NumberOfCustomBaseTraps = 0;
            RangeMinOfCustomBaseTraps = 0;
            RangeMaxOfCustomBaseTraps = 0;

            RangeOfCustomBaseWalls = 0;


            NumberOfRandomArcherTower = 0;
            NumberOfRandomBallista = 0;
            NumberOfRandomMortar = 0;
            NumberOfRandomOutpost = 0;
            NumberOfRandomCannons = 0;
            NumberOfRandomFlamethrower = 0;
            NumberOfRandomShadowTower = 0;
            NumberOfRandomShockTower = 0;
            NumberOfRandomSpiritShrine = 0;
            NumberOfRandomBuildings = 0;

            NumberOfRandomSpike = 0;
            NumberOfRandomTarPit = 0;
            NumberOfRandomBarricades = 0;
            NumberOfRandomExplosiveBarrel = 0;
            NumberOfRandomTraps = 0;

            NumberOfRandomBuildingsAndTraps = 0;
        }

        /// <summary>
        /// This constructor does not chain to the parameterless one, so each fallback passed to
        /// SafeGetValue is the property's default of 0. A missing "seed" gives 0, and a missing
        /// "layout" gives 0 + 1 - 1 = 0.
        /// </summary>
        public MapGeneratorParams(JsonValue map)
        {
            Seed = map.SafeGetValue<int>("seed", Seed);
            // The "layout" value is one-based while MapIndex is zero-based, so layout 3 gives
            // MapIndex 2, which LayoutMap turns back into "03".
            MapIndex = map.SafeGetValue<int>("layout", MapIndex + 1) - 1;

            NumberOfRequiredSmallPresets = map.SafeGetValue<int>("number_of_required_small_presets", NumberOfRequiredSmallPresets);
            NumberOfRequiredMediumPresets = map.SafeGetValue<int>("number_of_required_medium_presets", NumberOfRequiredMediumPresets);
            NumberOfRequiredLargePresets = map.SafeGetValue<int>("number_of_required_large_presets", NumberOfRequiredLargePresets);
            NumberOfRequiredWallPresets = map.SafeGetValue<int>("number_of_required_wall_presets", NumberOfRequiredWallPresets);
            NumberOfPresets = map.SafeGetValue<int>("number_of_presets", NumberOfPresets);

            // The custom base settings are not read from JSON and stay 0 for every instance built
            // here.
            NumberOfCustomBase = 0;
            RangeOfCustomBaseWalls = 0;

            NumberOfCustomBaseBuildings = 0;
            RangeMinOfCustomBaseBuildings = 0;
            RangeMaxOfCustomBaseBuildings = 0;

            NumberOfCustomBaseTraps = 0;
            RangeMinOfCustomBaseTraps = 0;
            RangeMaxOfCustomBaseTraps = 0;

            NumberOfRandomArcherTower = map.SafeGetValue<int>("number_of_random_archer_tower", NumberOfRandomArcherTower);
            NumberOfRandomBallista = map.SafeGetValue<int>("number_of_random_ballista", NumberOfRandomBallista);
            NumberOfRandomMortar = map.SafeGetValue<int>("number_of_random_mortar", NumberOfRandomMortar);
            NumberOfRandomOutpost = map.SafeGetValue<int>("number_of_random_outpost", NumberOfRandomOutpost);
            NumberOfRandomCannons = map.SafeGetValue<int>("number_of_random_cannons", NumberOfRandomCannons);
            NumberOfRandomFlamethrower = map.SafeGetValue<int>("number_of_random_flamethrower", NumberOfRandomFlamethrower);
            NumberOfRandomShadowTower = map.SafeGetValue<int>("number_of_random_shadow_tower", NumberOfRandomShadowTower);
            NumberOfRandomShockTower = map.SafeGetValue<int>("number_of_random_shock_tower", NumberOfRandomShockTower);
            NumberOfRandomSpiritShrine = map.SafeGetValue<int>("number_of_random_spirit_shrine", NumberOfRandomSpiritShrine);
            NumberOfRandomBuildings = map.SafeGetValue<int>("number_of_random_buildings", NumberOfRandomBuildings);

            NumberOfRandomSpike = map.SafeGetValue<int>("number_of_random_spike", NumberOfRandomSpike);
            NumberOfRandomTarPit = map.SafeGetValue<int>("number_of_random_tar_pit", NumberOfRandomTarPit);
            NumberOfRandomBarricades = map.SafeGetValue<int>("number_of_random_barricades", NumberOfRandomBarricades);
            NumberOfRandomExplosiveBarrel = map.SafeGetValue<int>("number_of_random_explosive_barrel", NumberOfRandomExplosiveBarrel);
            NumberOfRandomTraps = map.SafeGetValue<int>("number_of_random_traps", NumberOfRandomTraps);

            // Read as its own value and kept separate from SpecificBuildingAndTrapCount, which
            // sums the individual per-type counts instead.
            NumberOfRandomBuildingsAndTraps = map.SafeGetValue<int>("number_of_random_buildings_and_traps", NumberOfRandomBuildingsAndTraps);
        }

        /// <summary>
        /// Writes the value of each settable property in the order reflection returns them, joined
        /// by ';', for example "7777777;0;0;..." for a default instance. The trailing separator is
        /// removed at the end. The computed totals and LayoutMap have no setter and are left out.
        /// </summary>
        public string Serialize()
        {
            var properties = typeof(MapGeneratorParams).GetProperties(BindingFlags.Public | BindingFlags.SetProperty | BindingFlags.Instance).Where(x => x.SetMethod != null).ToArray();

            StringBuilder builder = new StringBuilder();

            for(int i = 0; i < properties.Length; ++i)
            {
                // Casting to int works because every settable property here is declared as int.
                builder.Append(((int)properties[i].GetValue(this)).ToString() + ';');
            }

            builder.Remove(builder.Length - 1, 1);

            return builder.ToString();
        }

        /// <summary>
        /// Reverses Serialize: the i-th field of the string goes to the i-th settable property, so
        /// it only round-trips when both sides see the same property list and order. A string with
        /// fewer fields than properties throws on the index, and a non-numeric or empty field
        /// throws in int.Parse. Extra fields are ignored.
        /// </summary>
        public void Deserialize(string serialized)
        {
            string[] parameters = serialized.Split(';');

            var properties = typeof(MapGeneratorParams).GetProperties(BindingFlags.Public | BindingFlags.SetProperty | BindingFlags.Instance).Where(x => x.SetMethod != null).ToArray();

            for (int i = 0; i < properties.Length; ++i)
            {
                properties[i].SetValue(this, int.Parse(parameters[i]));
            }
        }

        /// <summary>
        /// Total of the four required preset counts; NumberOfPresets is not part of it.
        /// </summary>
        public int RequiredPresetCount
        {
            get
            {
                return NumberOfRequiredSmallPresets + NumberOfRequiredMediumPresets + NumberOfRequiredLargePresets + NumberOfRequiredWallPresets;
            }
        }

        /// <summary>
        /// Sum of the nine per-type building counts; the general NumberOfRandomBuildings is not
        /// included.
        /// </summary>
        public int SpecificBuildingCount
        {
            get
            {
                return NumberOfRandomArcherTower + NumberOfRandomBallista + NumberOfRandomMortar +
                        NumberOfRandomOutpost + NumberOfRandomCannons + NumberOfRandomFlamethrower +
                        NumberOfRandomShadowTower + NumberOfRandomShockTower + NumberOfRandomSpiritShrine;
            }
        }

        /// <summary>
        /// Sum of the four per-type trap counts, without NumberOfRandomTraps.
        /// </summary>
        public int SpecificTrapCount
        {
            get
            {
                return NumberOfRandomSpike + NumberOfRandomTarPit + NumberOfRandomBarricades + NumberOfRandomExplosiveBarrel;
            }
        }

        public int SpecificBuildingAndTrapCount
        {
            get
            {
                return SpecificBuildingCount + SpecificTrapCount;
            }
        }

        public string LayoutMap
        {
            get
            {
                // Pads to at least two digits, so MapIndex 0 gives "01" and MapIndex 11 gives
                // "12". The number appears twice in the path, once as the folder name and once as
                // the scene file name.
                string index = (MapIndex + 1).ToString("00");
                string map = string.Format(@"Scenes\PVE\PVE_Layouts\PVE_Layout_{0}\PVE_Layout_{0}.scene", index);

                return map;
            }
        }

        /// <summary>
        /// Lists every public instance property, including the computed totals and LayoutMap, as
        /// "Name = value" lines joined by newlines, with the last newline removed.
        /// </summary>
        public string ToPrettyString()
        {
            var properties = typeof(MapGeneratorParams).GetProperties(BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.Instance);

            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < properties.Length; ++i)
            {
                builder.Append(properties[i].Name + " = " + properties[i].GetValue(this).ToString() + '\n');
            }

            builder.Remove(builder.Length - 1, 1);

            return builder.ToString();
        }
    }
}
