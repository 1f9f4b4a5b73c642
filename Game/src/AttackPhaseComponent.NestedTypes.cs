/*
 * Holds the types nested in AttackPhaseComponent: event data describing an army preview, enums for
 * the preview outcome, battle phase and win condition, and a delayed profile save. The save method
 * waits a given number of seconds, saves the global profile, and then switches the player into
 * build mode only if the battle is still showing results.
 */
using Ixtarex.Engine;
using System;
using System.Threading.Tasks;

namespace Game
{
    partial class AttackPhaseComponent : Component
    {
        public partial class OnArmyPreviewArgs : EventArgs
        {
            /// <summary>
            /// Plain backing fields for the properties below; the setters store values as given,
            /// with no checks.
            /// </summary>
            String scenePlayed;
            Int32 opponentKeepLevel, opponentMedalCount, opponentPlayerLevel, emptyTroopSlots;
            String heroId;
            public String ScenePlayed { get => scenePlayed; set => scenePlayed = value; }
            public Int32 OpponentKeepLevel { get => opponentKeepLevel; set => opponentKeepLevel = value; }
            public Int32 OpponentMedalCount { get => opponentMedalCount; set => opponentMedalCount = value; }
            public Int32 OpponentPlayerLevel { get => opponentPlayerLevel; set => opponentPlayerLevel = value; }
            public String HeroId { get => heroId; set => heroId = value; }
            public Int32 EmptyTroopSlots { get => emptyTroopSlots; set => emptyTroopSlots = value; }
        }

        /// <summary>
        /// The button the player left the army preview with, sent by the menu as "result" with
        /// ON_ARMY_PREVIEW_RESULT.
        /// </summary>
        public enum OnArmyPreviewResult
        {
            /// <summary>
            /// Attack is 0, so it is also the value of an unset OnArmyPreviewResult.
            /// </summary>
            Attack = 0,
            Back = 1,
            Cancel = 2,
            Revenge = 3,
        }

        /// <summary>
        /// None is 0, so a BattlePhase field that has not been assigned reads as None.
        /// </summary>
        public enum BattlePhase
        {
            None = 0,

            Scout = 1,

            Visit = 2,

            Fade = 3,

            BattleIntro = 4,

            Deploy = 5,

            Battle = 6,

            Retreat = 7,

            Results = 8,

            DuelDeploy = 9,

            DuelBet = 10,

            DuelWaitingBattle = 11,

            DuelBattle = 12,

            DuelResults = 13,

            Surrender = 14,
        }

        public enum WinningScenario
        {
            DestroyTheKeep = 0,
            DestroyAllBuildings = 1,
            DestroyAllBuildingType = 2,
            DefeatTheSorceress = 3,
            DefeatTheBarbarian = 4,
        }
        /// <summary>
        /// Because this is async void, callers cannot await it and continue at once. With seconds =
        /// 3, the save runs about three seconds later.
        /// </summary>
        async void saveProfile(Int32 seconds)
        {
            await Task.Delay(TimeSpan.FromSeconds((Double)seconds));

            var player = this.Scene.GetPlayer(false);
            String buildScene = player.GetComponent<PlayerProfileComponent>().BuildScene;

            Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(false, false);

            // The phase is read after the delay and the save, so a phase change during the wait
            // decides whether build mode starts.
            if (this.currentBattlePhase == BattlePhase.Results)
            {
                this.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().EnterBuildModeImmediately();
            }
        }
    }
}
