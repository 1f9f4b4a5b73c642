/*
 * Tracks PvP stars earned across battles. When the stars reach a threshold from the design tables
 * while the chest is open, it rolls a reward list whose odds depend on the player's medal tier,
 * and hands that list to the player's loot chests when claimed. In the build phase, OnPostStart
 * adds the last battle's stars to the running total and may prepare rewards. While it runs on the
 * player object, it overrides the HUD's progress and timer functions, and the HUD's fill-end event
 * triggers a claim. After a claim the chest stays closed until a cooldown date passes, which
 * OnConstantUpdate checks every update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Game;
using Game.Components;
using Util = Ixtarex.Util;
using DateTime = System.DateTime;
using Database = Ixtarex.Engine.Database;
using System.Globalization;

namespace Game
{
[Ixtarex.Engine.Component("Game Specific/Meta/PvP Star Chest Reward", false), Ixtarex.Engine.KeepInHeadlessMode(true)]
internal class PvPStarChestRewardComponent : RewardTableComponent
{
    #region PvP Star Chest Specific

    /// <summary>
    /// Holds the handle returned by AddEventListener so OnStop can remove exactly that listener.
    /// </summary>
    private object PvPChestFillEndListener;

    /// <summary>
    /// Stars from the latest battle; ApplyStarsFromBattle adds them to PvPStars and then zeroes
    /// this, so each battle is counted once.
    /// </summary>
    public int PvPStarsGainedDuringBattle{ get; set; }
    /// <summary>
    /// Value of PvPStars just before the last change, sent to the HUD as previouslyAchieved.
    /// </summary>
    public int PvPPreviousStars{ get; set; }
    public int PvPStars{ get; set; }

    /// <summary>
    /// Null means the table has not been read yet; CheatResetPvPChestToFirstLaunch sets it back to
    /// null to force a re-read.
    /// </summary>
    private int? pvpStarsRequired = null;
    public int PvPStarsRequired {
        get {
            if (pvpStarsRequired != null) return pvpStarsRequired.Value;
            // Caching 0 before the lookup means a missing table is not searched again, and with 0
            // required any star count meets the threshold.
            pvpStarsRequired = 0;
            Database.Table table;
            if (database.Tables.TryGetValue("NumberOfStarToOpenPVPStarChest", out table)) {
                int columnIndex = table.GetFieldIndex("NumberOfStars");
                pvpStarsRequired = Convert.ToInt32(table.Rows[0][columnIndex], CultureInfo.InvariantCulture);
            }
            return pvpStarsRequired.Value;
        }
    }

    private TimeSpan? timeBetweenChest = null;
    public TimeSpan TimeBetweenChest {
        get {
            if (timeBetweenChest != null) return timeBetweenChest.Value;
		    // A missing table leaves zero minutes, so the next chest date equals the current
		    // commander time.
		    int minutesToWaitBetweenChest = 0;

            Database.Table table;
            if (database.Tables.TryGetValue("TimeBetweenPVPStarChest", out table)) {
                int columnIndex = table.GetFieldIndex("TimeBetweenPVPStarChest");
                minutesToWaitBetweenChest = Convert.ToInt32(table.Rows[0][columnIndex], CultureInfo.InvariantCulture);
            }
            
		    timeBetweenChest = TimeSpan.FromMinutes(minutesToWaitBetweenChest);
            return timeBetweenChest.Value;
        }
    }

    /// <summary>
    /// Set by PrepareRewards before GetRandomRewards runs and read by GetChance to choose the
    /// ChanceTierN column, so it must be set before rolling.
    /// </summary>
    private int chestTier = 0;

    /// <summary>
    /// Not cached: every read filters out rows with weight 0 or less and asks WeightCalculator for
    /// a value. It returns 0 when the table is missing or no row has a positive weight.
    /// </summary>
    public int NumberOfRewards {
        get {
            Database.Table table;
            if (database.Tables.TryGetValue("NumberOfRewardsPerPVPStarChest", out table)) {
                int numberOfRewardsIndex = table.GetFieldIndex("NumberOfRewards");
                int weightIndex = table.GetFieldIndex("Weight");

                var weights = table.Rows
                    .Where(row => Convert.ToInt32(row[weightIndex], CultureInfo.InvariantCulture) > 0)
                    .Select(row => new WeightObject<int>{
                        Value = Convert.ToInt32(row[numberOfRewardsIndex], CultureInfo.InvariantCulture),
                        Weight = Convert.ToInt32(row[weightIndex], CultureInfo.InvariantCulture)
                    }).ToList();

                if (weights.Any()) {
                    return WeightCalculator.GetWeight(Scene, weights).Value;
                }
            }
            return 0;
        }
    }

    public bool IsDateValid{
        get {
            return !RewardsReceivedForCurrentPvPChest;
        }
    }

    /// <summary>
    /// True only after a claim and once the commander time has reached DateForPvPChest;
    /// OnConstantUpdate and ClaimRewards use it to start the next period.
    /// </summary>
    public bool CanResetDate {
        get {
            return RewardsReceivedForCurrentPvPChest && DateForPvPChest <= Scene.Commander.TimeStamp;
        }
    }

    public bool RewardsReceivedForCurrentPvPChest{ get; private set; }
    public DateTime DateForPvPChest{ get; private set; }

    /// <summary>
    /// Both dates are relative to the current commander time, e.g. with 60 minutes configured, next
    /// is now + 60 min and old is now - 60 min.
    /// </summary>
    public DateTime DateForPvPNextChest{
        get {
            return Scene.Commander.TimeStamp + TimeBetweenChest;
        }
    }

    public DateTime DateForPvPOldChest{
        get {
            return Scene.Commander.TimeStamp - TimeBetweenChest;
        }
    }

    public List<Reward> PreparedRewards{ get; private set; }
    #endregion

    public PvPStarChestRewardComponent() {
        this.tableName = "PVPStarChest";
        this.database = Database.GetDatabase("Design/Siege_Data.xls");
        DateForPvPChest = DateTime.MinValue;
    }

    /// <summary>
    /// Needs the Medals column in ascending order for BinarySearch. The chosen row is the last one
    /// whose Medals value is at or below the given medals, and tier 1 is returned when no row
    /// qualifies or the table is missing.
    /// </summary>
    public int GetChestTierFromMedal(int medals){
        int tier = 1;
        Database.Table table;
        if (database.Tables.TryGetValue("PVPStarChestTier", out table)) {
            int medalsIndex = table.GetFieldIndex("Medals");
            int tierIndex = table.GetFieldIndex("LootChestTier");

            List<int> medalList = new List<int>(table.Rows.Select(x => Convert.ToInt32(x[medalsIndex], CultureInfo.InvariantCulture)));
            int index = medalList.BinarySearch(medals);
            // A miss returns the complement of the insertion point, e.g. Medals 0,100,250 with 180
            // gives ~2; ~(~2) - 1 = 1 selects the 100 row. Medals below the first row give -1,
            // which keeps tier 1.
            if (index < 0) index = (~index) - 1;

            if (index >= 0 && index < medalList.Count)
            {
                tier = Convert.ToInt32(table.Rows[index][tierIndex], CultureInfo.InvariantCulture);
            }
        }
        return tier;
    }

	public override void OnStart() {
		base.OnStart();
        PhaseComponent.Phase currentPhase = this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
        if (currentPhase == PhaseComponent.Phase.Build){
            Init(tableName);
        }

        // MinValue only before the first start or after the first-launch cheat (default(DateTime)
        // is MinValue), so the first cooldown period begins now.
        if (DateForPvPChest == DateTime.MinValue) {
            DateForPvPChest = DateForPvPNextChest;
        }

        var hud = Scene.GetGameplay().GetComponent<HUDComponent>();

        // HUD hooks are installed only on the player's own object; OnStop removes the same three
        // under the same condition.
        if (GameObject == Scene.GetPlayer() && hud != null) {
            hud.OverrideNativeFunction("NativeGetPVPChestProgress", new Func<object>(NativeGetPVPChestProgress), true);
            hud.OverrideNativeFunction("NativeGetPVPChestTimer", new Func<object>(NativeGetPVPChestTimer), true);
            PvPChestFillEndListener = hud.AddEventListener("PVP_CHEST_FILL_END", new Action<Dictionary<string, object>>(ClaimRewards));
	    }
    }

    public override void OnPostStart() {
        base.OnPostStart();
        ApplyStarsFromBattle();
    }

    /// <summary>
    /// After a claim, once the date passes, a new period starts from now and the chest reopens; the
    /// star total is not changed here.
    /// </summary>
    public override void OnConstantUpdate() {
        base.OnConstantUpdate();
        if (CanResetDate) {
            DateForPvPChest = DateForPvPNextChest;
            RewardsReceivedForCurrentPvPChest = false;
        }
    }

    public override void OnStop() {
		base.OnStop();
		var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
		if (GameObject == Scene.GetPlayer() && hud != null)
        {
            hud.RemoveNativeFunctionOverride("NativeGetPVPChestProgress");
            hud.RemoveNativeFunctionOverride("NativeGetPVPChestTimer");
            hud.RemoveEventListener(PvPChestFillEndListener);
            PvPChestFillEndListener = null;
        }
    }

    public object NativeGetPVPChestProgress() {
        return new {
		    valid = IsDateValid,
            achieved = PvPStars,
            previouslyAchieved = PvPPreviousStars,
            total = PvPStarsRequired
	    };
    }

    public object NativeGetPVPChestTimer() {
        // Becomes negative once the date has passed.
        TimeSpan timer = DateForPvPChest - Scene.Commander.TimeStamp;
        Ixtarex.Engine.Time formatedTimer = Ixtarex.Engine.Time.FromSeconds((float)timer.TotalSeconds);
        string timerText = Components.Utils.DateTimeUtil.FormatTime(formatedTimer, true);

        return new{
            valid = IsDateValid,
            timer=timerText
        };
    }

    /// <summary>
    /// Returns false without changing PreparedRewards when there is no player profile or no rewards
    /// to roll. The tier must be computed before GetRandomRewards, because GetChance reads it.
    /// </summary>
    protected bool PrepareRewards(){
        GameObject playerObj = Scene.GetPlayer();
        PlayerProfileComponent playerProfile = playerObj == null ? null : playerObj.GetComponent<PlayerProfileComponent>();
        if (playerProfile == null) return false;

        int numberOfRewardsToPrepare = NumberOfRewards;
        if (numberOfRewardsToPrepare <= 0) return false;

        chestTier = GetChestTierFromMedal(playerProfile.NumMedals);

        PreparedRewards = GetRandomRewards(numberOfRewardsToPrepare, true);

        if (!PreparedRewards.Any()) return false;
        return true;
    }

    /// <summary>
    /// Chance comes from the column "ChanceTier" + chestTier, e.g. tier 2 reads ChanceTier2; chance
    /// starts at 0.
    /// </summary>
    protected override int GetChance(object[] reward, Database.Table table) {
        int chance = 0;
        Database.TryConvert(reward[table.GetFieldIndex("ChanceTier" + chestTier)], ref chance);
        return chance;
    }

    /// <summary>
    /// Only runs in the build phase, when the player is back from battle. Rewards are prepared as
    /// soon as the threshold is met and the chest is open.
    /// </summary>
    protected void ApplyStarsFromBattle() {
        PhaseComponent.Phase phase = this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
        if (phase != PhaseComponent.Phase.Build) {
            return;
        }

		PvPPreviousStars = PvPStars;
		PvPStars += PvPStarsGainedDuringBattle;
        PvPStarsGainedDuringBattle = 0;

        if (PvPStars >= PvPStarsRequired && IsDateValid){
            PrepareRewards();
        }

    }

    /// <summary>
    /// Event adapter; the event payload is ignored.
    /// </summary>
    protected void ClaimRewards(Dictionary<string, object> data)
    {
        ClaimRewards();
    }

    [Ixtarex.Engine.RPC()]
	public bool ClaimRewards() {
		GameObject playerObj = Scene.GetPlayer();
        LootChestsComponent lootChestsComponent = playerObj == null ? null : playerObj.GetComponent<LootChestsComponent>();
        if (lootChestsComponent == null) return false;
        if (PreparedRewards == null || !PreparedRewards.Any()) return false;
        if (PvPStars < PvPStarsRequired || !IsDateValid) return false;
		if (!this.Command("ClaimRewards")) {
			return false;
		}

		RewardsReceivedForCurrentPvPChest = true;
        if (CanResetDate) {
            DateForPvPChest = DateForPvPNextChest;
            RewardsReceivedForCurrentPvPChest = false;
            PvPStars -= PvPStarsRequired;
        }
        else {
			PvPStars = 0;
        }

        // The same PreparedRewards list is handed over in both branches, and this method does not
        // clear it.
        lootChestsComponent.AddLootChestWithRewardList(PreparedRewards, type: LootChestsComponent.LootChestType.PvPStar);

        var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
        // The menu is shown only when a HUD exists.
        if (hud != null)
        {
            lootChestsComponent.ShowLootChestMenu(LootChestsComponent.LootChestType.PvPStar);
        }

        return true;
	}
    #region Test Functions
    [Ixtarex.Engine.RPC()]
    public bool CheatResetPvPChestToOldChest() {
        if (!this.CheatCommand("CheatResetPvPChestToOldChest")) return false;
        // Clearing the cache makes TimeBetweenChest re-read the table before the old date is
        // computed.
        timeBetweenChest = null;
        DateForPvPChest = DateForPvPOldChest;
        RewardsReceivedForCurrentPvPChest = false;
        return true;
    }

    [Ixtarex.Engine.RPC()]
    public bool CheatResetPvPChestToNewChest() {
        if (!this.CheatCommand("CheatResetPvPChestToNewChest")) return false;
        timeBetweenChest = null;
        DateForPvPChest = DateForPvPNextChest;
        RewardsReceivedForCurrentPvPChest = false;
        return true;
    }

    [Ixtarex.Engine.RPC()]
    public bool CheatResetPvPChestToCooldown() {
        // Marks the chest as received with a future date, so it stays closed until
        // OnConstantUpdate sees the date pass.
        if (!this.CheatCommand("CheatResetPvPChestToCooldown")) return false;
        timeBetweenChest = null;
        DateForPvPChest = DateForPvPNextChest;
        RewardsReceivedForCurrentPvPChest = true;
        return true;
    }

    [Ixtarex.Engine.RPC()]
    public bool CheatResetPvPChestToFirstLaunch() {
        if (!this.CheatCommand("CheatResetPvPChestToFirstLaunch")) return false;
        pvpStarsRequired = null;
        timeBetweenChest = null;
        // default(DateTime) equals MinValue, so the next OnStart starts a fresh period from the
        // current time.
        DateForPvPChest = default(DateTime);
        RewardsReceivedForCurrentPvPChest = false;
        PreparedRewards = new List<Reward>();
        PvPStarsGainedDuringBattle = 0;
        PvPPreviousStars = 0;
        PvPStars = 0;
        return true;
    }

    [Ixtarex.Engine.RPC()]
    public bool CheatSetStarsToZero() {
        if (!this.CheatCommand("CheatSetStarsToZero")) return false;
        PvPStars = 0;
		PvPPreviousStars = PvPStars;
        return true;
    }

    [Ixtarex.Engine.RPC()]
    public bool CheatSetStarsToMaxMinusOne() {
        if (!this.CheatCommand("CheatSetStarsToMaxMinusOne")) return false;
        PvPStars = PvPStarsRequired - 1;
		PvPPreviousStars = PvPStars;
		// Always true after the assignment above, so previous ends one below current, e.g.
		// required 10 gives stars 9 and previous 8, and the HUD sees a one-star gain.
		if (PvPStars == PvPPreviousStars){
			PvPPreviousStars -= 1;
		}
        return true;
    }

    [Ixtarex.Engine.RPC()]
    public bool CheatSetStarsToMax() {
        if (!this.CheatCommand("CheatSetStarsToMax")) return false;
        PvPStars = PvPStarsRequired;
        PvPPreviousStars = PvPStars;
        if (PvPStars == PvPPreviousStars){
            PvPPreviousStars -= 1;
        }
        // Stars equal the required count here, so rewards are prepared whenever the chest is open.
        if (PvPStars >= PvPStarsRequired && IsDateValid){
            PrepareRewards();
        }
        return true;
    }
    #endregion
}
}
