/*
 * Prices resources and waiting time in gems. Tuning values are applied from the first row of the
 * component's property table at start, and the optional SkipTimeInGems table turns seconds into a
 * cost. Each resource amount goes through a power curve. Time is free up to a rune-adjusted
 * threshold, and the combined helpers add both parts for instant builds and training. Non-resource
 * currencies make the currency conversion throw, and CanBeConverted lets callers test for them
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [Ixtarex.Engine.KeepInHeadlessMode(true)]
    [Ixtarex.Engine.Component("Game Specific/Resources/Gem Converter", false)]
    internal class GemConverterComponent : Ixtarex.Engine.PropertyTableComponent
    {
        Ixtarex.Engine.Database.Table skipTimeInGemsTable;
        CurrencyManagerComponent currencyManager;

        /// <summary>
        /// Seconds of waiting that cost nothing. Both typed properties below return this value, so
        /// every conversion type starts from the same threshold before rune boosts.
        /// </summary>
        private int baseFreeFirstSeconds;
        public int BaseFreeFirstSeconds
        {
            get => baseFreeFirstSeconds;
            set => baseFreeFirstSeconds = value;
        }

        public int TrainingAndCraftingFreeFirstSeconds
        {
            get
            {
                return BaseFreeFirstSeconds;
            }
        }

        public int UpgradesFreeFirstSeconds
        {
            get
            {
                return BaseFreeFirstSeconds;
            }
        }

        private float resourceToGemsMulti;
        public float ResourceToGemsMulti
        {
            get => resourceToGemsMulti;
            set => resourceToGemsMulti = value;
        }

        private float resourceToGemsExponent;
        public float ResourceToGemsExponent
        {
            get => resourceToGemsExponent;
            set => resourceToGemsExponent = value;
        }

        public GemConverterComponent()
        {
            DatabasePath = "Design/Siege_Data.xls";
        }

        public override void OnStart()
        {
            base.OnStart();

            currencyManager = GetComponent<CurrencyManagerComponent>();

            // Rows[0] must exist; property values for this component come from that single row.
            ApplyPropertiesFromRow(table.Rows[0]);

            // TryGetValue leaves the field null when the table is absent, and then every time
            // conversion returns 0.
            Database.Tables.TryGetValue("SkipTimeInGems", out skipTimeInGemsTable);
        }

        public int ConvertResourceToGem(int[] Cost)
        {
            // Each amount is rounded up on its own before summing. With multiplier 0.5 and
            // exponent 0.5, costs 100 and 401 give 5 and ceil(10.01)=11, so 16 in total.
            return (int)Cost.Select(x => Math.Ceiling(ResourceToGemsMulti * Math.Pow(x, ResourceToGemsExponent))).Sum();
        }

        public int ConvertCurrencyToGem(List<CurrencyAmount> currencies)
        {
            int[] resources;
            List<CurrencyAmount> others;
            currencyManager.ExtractResourceCurrency(currencies, out others, out resources);
            // Any currency left over after extracting resources aborts the conversion instead of
            // being priced.
            if (others.Count > 0)
            {
                throw new InvalidOperationException("Cannot convert non resources currencies to gems");
            }
            else
            {
                return ConvertResourceToGem(resources);
            }
        }

        public int ConvertTimeToGem(Ixtarex.Engine.ConstantTime time, ConvertionType type)
        {
            if (skipTimeInGemsTable == null)
            {
                return 0;
            }
            // The threshold starts from the base value and is replaced per type; any type not
            // listed keeps the base value.
            Ixtarex.Engine.ConstantTime constantTime = Ixtarex.Engine.ConstantTime.FromSeconds(BaseFreeFirstSeconds);
            switch (type)
            {
                case ConvertionType.Upgrades:
                    constantTime = Ixtarex.Engine.ConstantTime.FromSeconds(UpgradesFreeFirstSeconds);
                    break;
                case ConvertionType.Training:
                case ConvertionType.Crafting:
                    constantTime = Ixtarex.Engine.ConstantTime.FromSeconds(TrainingAndCraftingFreeFirstSeconds);
                    break;
            }

            bool isBoosted;
            // A rune of the IncreaseFreeTimerSkip type can adjust the threshold. This line needs a
            // player with a RuneComponent, since neither is null-checked.
            constantTime = Scene.GetPlayer(false).GetComponent<RuneComponent>().GetBoostedValue(RuneComponent.Type.IncreaseFreeTimerSkip, constantTime, out isBoosted);

            // Test to see if time is less than the free time range and return free if yes
            if (time <= constantTime)
            {
                return 0;
            }

            // Times above the threshold are priced from the table's Cost column, looked up by the
            // time's seconds in the Second column, then rounded up.
            float cost = skipTimeInGemsTable.LerpCellByFieldValue("Second", time.Seconds, "Cost");
            return Ixtarex.Engine.GameMath.CeilInt(cost);
        }

        public int ConvertTimeToGemWithCostReductionBooster(Ixtarex.Engine.ConstantTime time, BoosterType boosterType, IEnumerable<string> boosterCategory, ConvertionType type)
        {
            bool isBoosted;
            return ConvertTimeToGemWithCostReductionBooster(time, boosterType, boosterCategory, type, out isBoosted);
        }

        public int ConvertTimeToGemWithCostReductionBooster(Ixtarex.Engine.ConstantTime time, BoosterType boosterType, IEnumerable<string> boosterCategory, ConvertionType type, out bool isBoosted)
        {
            // The result equals ConvertTimeToGem for the given type, rounded up again, and
            // isBoosted is reported as false.
            float cost = ConvertTimeToGem(time, type);
            isBoosted = false;
            return Ixtarex.Engine.GameMath.CeilInt(cost);
        }

        public int ConvertCostAndTimeToGem(List<CurrencyAmount> cost, Ixtarex.Engine.ConstantTime time, ConvertionType type)
        {
            // A null cost prices only the time part; a non-resource entry in cost throws from
            // ConvertCurrencyToGem.
            int gems = 0;
            if (cost != null)
                gems += ConvertCurrencyToGem(cost);

            gems += ConvertTimeToGem(time, type);

            return gems;
        }

        public int ConvertInstantBuildCostToGem(List<CurrencyAmount> cost, Ixtarex.Engine.ConstantTime time, IEnumerable<string> boosterCategory)
        {
            bool isBoosted;
            return ConvertInstantBuildCostToGem(cost, time, boosterCategory, out isBoosted);
        }

        public int ConvertInstantBuildCostToGem(List<CurrencyAmount> cost, Ixtarex.Engine.ConstantTime time, IEnumerable<string> boosterCategory, out bool isBoosted)
        {
            // Instant builds use the Upgrades free threshold.
            float gemCost = ConvertCostAndTimeToGem(cost, time, ConvertionType.Upgrades);
            isBoosted = false;
            return Ixtarex.Engine.GameMath.CeilInt(gemCost);
        }

        public int ConvertInstantTrainCostToGem(List<CurrencyAmount> cost, Ixtarex.Engine.ConstantTime time, IEnumerable<string> boosterCategory)
        {
            // Training uses the Training threshold, which shares its branch with Crafting.
            float gemCost = ConvertCostAndTimeToGem(cost, time, ConvertionType.Training);
            return Ixtarex.Engine.GameMath.CeilInt(gemCost);
        }

        public bool CanBeConverted(List<CurrencyAmount> currencies)
        {
            int[] resources;
            List<CurrencyAmount> others;
            currencyManager.ExtractResourceCurrency(currencies, out others, out resources);
            // True exactly when ConvertCurrencyToGem would not throw for the same list.
            return others.Count == 0;
        }
    }
}
