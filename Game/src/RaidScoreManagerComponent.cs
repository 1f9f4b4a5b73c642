/*
 * Scores an attack. At the start of the attack phase it sums the raid score and ring weight of
 * every tracked building, then adds up the same values for each building reported as destroyed. It
 * turns these totals into the final score and star count, the defender reward and the rings
 * collected. Outside the attack phase it disables itself and loads nothing. Star thresholds and XP
 * come from BattleStarParameters when that table exists, the defender table is loaded for PvP, and
 * ring amounts by keep level are loaded for PvP or guild TLE.
 */
using Game;
using Game.Components;
using Game.Components.Utils;
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Game
{
[Ixtarex.Engine.Component("Game Specific/Meta/Raid Score Manager", false)]
[Ixtarex.Engine.KeepInHeadlessMode(true)]
class RaidScoreManagerComponent : Ixtarex.Engine.Component
{
    /// <summary>
    /// Score thresholds as floor(percentage × total), e.g. total 200 with the default percentages
    /// gives 100, 150, 200.
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    [Ixtarex.Engine.DoNotSerialize]
    public List<int> StarValues {
        get { return StarPercentages.Select(x => GameMath.FloorInt(x * totalRaidScore)).ToList(); }
    }
    public List<float> StarPercentages { get; set; }
    public List<int> XPRewardForStars { get; set; }

    /// <summary>
    /// Set only in OnPostStart during the attack phase; it stays 0 otherwise.
    /// </summary>
    private int totalRaidScore = 0;
    private Database.Table defenderRewardTable = null;

    public float destroyedBuildingScore = 0;
    private float totalRingsAmount = 0;
    private float ringPerRemainingFood = 0;
    private float totalRingWeight = 0;
    private float destroyedBuildingRingWeight = 0;

    public RaidScoreManagerComponent() {
        // Defaults used when BattleStarParameters is missing.
        StarPercentages = new List<float> { 0.5f, 0.75f, 1.00f };
        XPRewardForStars = new List<int> { 15, 25, 50 };
    }

    public override void OnPostStart() {
        base.OnPostStart();
        var tracker = this.GetComponent<ObjectTrackerComponent>();

        var phaseComponent = this.Scene.GetGlobalComponent<PhaseComponent>();
        var phase = phaseComponent.CurrentPhase;
        if (phase == PhaseComponent.Phase.Attack) {
            totalRaidScore = tracker.AllBuildings.Sum(x => x.RaidScore);
            totalRingWeight = tracker.AllBuildings.Sum(x => x.RingWeight);
        } else {
            base.Enabled = false;
            return;
        }

        Database database = Database.GetDatabase("Design/Siege_Data.xls");
        Database.Table table;
        if (database.Tables.TryGetValue("BattleStarParameters", out table))
        {
            XPRewardForStars = new List<int>
            {
                Convert.ToInt32(table.GetCellByFieldValue<int>("NumberOfStars", 1, "XPReward"), CultureInfo.InvariantCulture),
                Convert.ToInt32(table.GetCellByFieldValue<int>("NumberOfStars", 2, "XPReward"), CultureInfo.InvariantCulture),
                Convert.ToInt32(table.GetCellByFieldValue<int>("NumberOfStars", 3, "XPReward"), CultureInfo.InvariantCulture)
            };
            StarPercentages = new List<float>
            {
                Convert.ToSingle(table.GetCellByFieldValue<int>("NumberOfStars", 1, "DestructionPercentage"), CultureInfo.InvariantCulture),
                Convert.ToSingle(table.GetCellByFieldValue<int>("NumberOfStars", 2, "DestructionPercentage"), CultureInfo.InvariantCulture),
                Convert.ToSingle(table.GetCellByFieldValue<int>("NumberOfStars", 3, "DestructionPercentage"), CultureInfo.InvariantCulture)
            };
        }

		var attackPhase = GetComponent<AttackPhaseComponent>();

        if (attackPhase.IsPVP)
        {
            database.Tables.TryGetValue("DefenderGemReward", out defenderRewardTable);
        }

        if ((attackPhase.IsPVP || attackPhase.IsGuildTLE) && database.Tables.TryGetValue("RingsPerKeepLevel", out table))
        {
            // Keep level comes from the keep's upgrade level, otherwise from the upgrade component
            // whose Table is Special05, otherwise 0.
            KeepComponent keepComponent = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
            int keepLevel;
            if (keepComponent != null)
            {
                keepLevel = keepComponent.GetComponent<UpgradeComponent>().Level;
            }
            else
            {
                var special = Scene.EnumerateActiveComponents<BuildingUpgradeComponent>()
                    .FirstOrDefault(x => x.Table == "Special05");
                keepLevel = special != null ? special.Level : 0;
            }
            totalRingsAmount = Convert.ToSingle(table.GetCellByFieldValue<int>("KeepLevel", keepLevel, "TotalRingsRewarded"), CultureInfo.InvariantCulture);
            ringPerRemainingFood = Convert.ToSingle(table.GetCellByFieldValue<int>("KeepLevel", keepLevel, "RingsPerRemainingFood"), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Callers report each destroyed building once; both sums feed the score, defender reward and
    /// ring calculations.
    /// </summary>
    public void OnBuildingDestroyed(BuildingComponent building) {
        destroyedBuildingScore += building.RaidScore;
        destroyedBuildingRingWeight += building.RingWeight;
    }

    /// <summary>
    /// A defeat scores 0. The loop checks thresholds from highest to lowest and stops at the first
    /// one met, e.g. 160 of 200 gives 0.8, which passes 0.75 for 2 stars. With a zero total, 0/0
    /// gives NaN, every comparison fails and 0 stars are awarded.
    /// </summary>
    public int CalculateFinalScore(bool victory, out int numberOfStars) {
        int totalScore = GameMath.RoundInt(destroyedBuildingScore);
        int finalScore = victory ? totalScore : 0;

        float starPercent = (float)finalScore / totalRaidScore;

        numberOfStars = 0;
        for (int i = StarPercentages.Count - 1; i >= 0; i--)
        {
            if (StarPercentages[i] <= starPercent)
            {
                numberOfStars = i + 1;
                break;
            }
        }

        return finalScore;
    }

    public int CalculateDefenderReward()
    {
        if(defenderRewardTable != null)
        {
            // Truncated to a whole percent, e.g. a ratio of 0.456 gives 45.
            int percentage = (int)((destroyedBuildingRingWeight / totalRingWeight) * 100);
            int attackerKeepLevel = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().KeepLevel;

            int keepIndex = defenderRewardTable.GetFieldIndex("MinKeepLevel");
            int destructionIndex = defenderRewardTable.GetFieldIndex("MinDestructionPercentage");

            // The row group used is the largest MinKeepLevel that is at or below the attacker's
            // keep level. Max throws if no row qualifies.
            int minKeepValue = defenderRewardTable.Rows
                .Where(x => Convert.ToInt32(x[keepIndex], CultureInfo.InvariantCulture) <= attackerKeepLevel)
                .Max(x => Convert.ToInt32(x[keepIndex], CultureInfo.InvariantCulture));

            // Within that keep group, picks the row with the highest MinDestructionPercentage that
            // is not above the percentage.
            object[] row = defenderRewardTable.Rows
                .Where(x => Convert.ToInt32(x[keepIndex], CultureInfo.InvariantCulture) == minKeepValue && Convert.ToInt32(x[destructionIndex], CultureInfo.InvariantCulture) <= percentage)
                .OrderByDescending(x => Convert.ToInt32(x[destructionIndex], CultureInfo.InvariantCulture))
                .FirstOrDefault();

            int rewardIndex = defenderRewardTable.GetFieldIndex("RewardAmount");
            return Convert.ToInt32(row[rewardIndex], CultureInfo.InvariantCulture);
        }

        return 0;
    }

    /// <summary>
    /// The destroyed share of ring weight scales the keep-level total, then remaining food adds
    /// more, e.g. 30/60 of 100 gives 50, plus 20 food × 0.5 gives 10, for 60 in all; a defeat gives
    /// 0.
    /// </summary>
    public int CalculateRingsCollected(bool victory, int remainingFood) {
        if (victory) {
            int totalRingsFromDestroyedBuildings = GameMath.RoundInt((destroyedBuildingRingWeight / totalRingWeight) * totalRingsAmount);
            int totalRings = totalRingsFromDestroyedBuildings + GameMath.RoundInt(remainingFood * ringPerRemainingFood);
            return totalRings;
        } else {
            return 0;
        }
    }
}
}
