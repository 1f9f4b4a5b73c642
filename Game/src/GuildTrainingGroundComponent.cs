/*
 * Operates a guild troop camp built on the shared training-ground logic. It marks the soldiers it
 * holds as donated, and it can set whether they return after a battle. In the build phase it also
 * counts down a timer that plays the spawn effect once. Training new troops re-arms that effect.
 * Two RPC cheat commands empty the camp or fill it to capacity, and each one runs only when the
 * cheat check accepts it.
 */
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Guild Training Ground")]
    class GuildTrainingGroundComponent : TrainingGroundComponent
    {
        public GuildTrainingGroundComponent()
        {
        }

        /// <summary>
        /// Runs every frame to drive the spawn effect countdown. It does nothing in headless scenes
        /// and outside the build phase.
        /// </summary>
        public override void OnUpdate()
        {
            if (Scene.Headless)
                return;

            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
            {
                if (!spawnVfxPlayed && !IsSummoning)
                {
                    // The timer is reduced by this frame's delta before the comparison. The effect
                    // starts on the first frame the timer reaches zero or less. The effect is not
                    // started while summoning or once spawnVfxPlayed is set.
                    if ((spawnVfxTimer -= Scene.DeltaTime.Seconds) <= 0f)
                        StartSpawnEffect();
                }
            }
        }

        /// <summary>
        /// The base grab fills troops first. Every grabbed troop that has a SoldierComponent is
        /// then flagged as donated, and troops without one are skipped.
        /// </summary>
        public override void GrabTroops()
        {
            base.GrabTroops();

            foreach (var troop in troops)
            {
                var soldier = troop.GetComponent<SoldierComponent>();
                if (soldier != null)
                    soldier.Donated = true;
            }
        }

        public override void TrainTroopsNow(int numOfTroopsToTrain, bool skipTimer = false, bool skipAll = false, int gemCost = 0, int forcedSoldierType = -1, int forcedSoldierLevel = -1)
        {
            base.TrainTroopsNow(numOfTroopsToTrain, skipTimer, skipAll, gemCost, forcedSoldierType, forcedSoldierLevel);
            // Clearing the flag after training lets OnUpdate play the spawn effect again for the
            // new troops.
            spawnVfxPlayed = false;
        }

        /// <summary>
        /// Sets whether the troops in the camp come back to it after a battle.
        /// </summary>
        public void SetTroopsWillReturn(bool willReturn)
        {
            foreach (var troop in troops)
            {
                var soldier = troop.GetComponent<SoldierComponent>();
                if (soldier != null)
                    soldier.WillReturnAfterBattle = willReturn;
            }
        }

        /// <summary>
        /// Applies the same donated value to every soldier in the camp, in the same way as
        /// SetTroopsWillReturn.
        /// </summary>
        public void SetTroopsAsDonated(bool donated)
        {
            foreach (var troop in troops)
            {
                var soldier = troop.GetComponent<SoldierComponent>();
                if (soldier != null)
                    soldier.Donated = donated;
            }
        }

        [RPC]
        public bool ClearGuildCamp()
        {
            // When CheatCommand rejects the call, the camp is left untouched and the RPC reports
            // false.
            if (!this.CheatCommand("ClearGuildCamp", new object[0]))
                return false;

            ClearTroops(false);
            return true;
        }

        [RPC]
        public bool FillGuildCamp()
        {
            if (!this.CheatCommand("FillGuildCamp", new object[0]))
                return false;

            // Trains MaximumSize troops with the timer skipped and no gem cost, forcing soldier
            // type 1. This override also resets the spawn effect flag.
            TrainTroopsNow(MaximumSize, true, false, 0, 1);
            return true;
        }
    }
}
