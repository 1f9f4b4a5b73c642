/*
 * Holds the settings and run-time state of an attack battle: message ids for each outcome, sound
 * names, phase lengths with separate duel values, camera and shake settings, feedback templates
 * and the win condition. Result queries are get-only properties over private fields.
 * IsClientVictory turns the stored attacker result into the answer for whichever side the local
 * room client plays. Listeners attach to OnBattlePhaseChange, OnVictory, OnLoss and the other
 * events. The private fields at the end hold per-battle counters, flags for sounds already played,
 * and camera transition data.
 */
using System;
using System.Collections.Generic;

using Ixtarex.Util;
using Ixtarex.Sequences;
using Ixtarex.Engine;

namespace Game
{
    [ScriptableAttribute, KeepInHeadlessModeAttribute(true), ComponentAttribute("Game Specific/Meta/Attack Phase", false)]
    partial class AttackPhaseComponent : Component
    {
        /// <summary>
        /// Result message ids, one for each outcome: victory, running out of time, death and
        /// retreat.
        /// </summary>
        public string StrIdVictoryMsg { get; set; } = "txt_battle_win";
        public string StrIdLossTimeOutMsg { get; set; } = "txt_battle_time_over";
        public string StrIdLossDeathMsg { get; set; } = "txt_battle_lose";
        public string StrIdLossRetreatMsg { get; set; } = "txt_battle_ret";
        [SoundAttribute]
        public string VictorySfx { get; set; } = "";
        [SoundAttribute]
        public string DefeatSfx { get; set; } = "";
        [SoundAttribute]
        public string RetreatSfx { get; set; } = "";
        [SoundAttribute]
        public string ArmyKilledHeroAliveSfx { get; set; } = "";
        [SoundAttribute]
        public string HeroKilledArmyAliveSfx { get; set; } = "";
        [SoundAttribute]
        public string RespawnArmySfx { get; set; } = "";
        [SoundAttribute]
        public string TimeRunningLowSfx { get; set; } = "";
        [SoundAttribute]
        public string BattleWonSfx { get; set; } = "";
        [SoundAttribute]
        public string BattleLostSfx { get; set; } = "";
        /// <summary>
        /// Only preparation and battle have duel variants, defaulting to 30 and 60 against 120 and
        /// 180; intro and retreat each have a single length.
        /// </summary>
        public float BattleIntroPhaseLength { get; set; } = 5.0f;
        public float PreparationPhaseLength { get; set; } = 120.0f;
        public float DuelPreparationPhaseLength { get; set; } = 30.0f;
        public float BattlePhaseLength { get; set; } = 180.0f;
        public float DuelBattlePhaseLength { get; set; } = 60.0f;
        public float RetreatPhaseLength { get; set; } = 5.0f;
        /// <summary>
        /// These three timer message ids have no initializer, so they are null until configured.
        /// </summary>
        public string PreparationPhaseTimerMsgId { get; set; }
        public string BattlePhaseTimerMsgId { get; set; }
        public string RetreatPhaseTimerMsgId { get; set; }
        public float DeployPhaseBigTextTime { get; set; } = 5.0f;
        public float BattlePhaseRedTextTime { get; set; } = 5.0f;
        [PassCheckSumAttribute]
        public float BattleTimerRunningLowTime { get; set; } = 10.0f;
        public Vector2 DeathShakeDirectionalSpeed { get; set; } = new Vector2(0.0f, 5.0f);
        public Vector2 DeathShakeDirectionalAmplitude { get; set; } = new Vector2(0.0f, 1.7f);
        public Time DeathShakeTotalTime { get; set; } = Time.FromSeconds(2.0f);
        public ConstantTime VictoryResultScreenDelay { get; set; } = ConstantTime.FromSeconds(3.0f);
        public ConstantTime DefeatResultScreenDelay { get; set; } = ConstantTime.FromSeconds(3.0f);
        public float VictoryCameraTransitionDuration { get; set; } = 1.0f;

        /// <summary>
        /// Each feedback template is paired with its own sound-name property below, one pair for
        /// respawn points and one for revive points.
        /// </summary>
        [PrePoolAttack(50, 50)]
        public Template RespawnPointFeedbackTemplate { get; set; }
        [PrePoolAttack(50, 50)]
        public Template RevivePointFeedbackTemplate { get; set; }
        [SoundAttribute]
        public string RespawnPointFeedbackSfx { get; set; } = "";
        [SoundAttribute]
        public string RevivePointFeedbackSfx { get; set; } = "";
        [PrePoolAttack(20, 20)]
        public Template RespawnTroopFeedbackTemplate { get; set; }
        [PrePoolAttack(20, 20)]
        public Template ReviveBuildingFeedbackTemplate { get; set; }
        /// <summary>
        /// Unlike the two templates above it, this one carries no PrePoolAttack attribute.
        /// </summary>
        public Template FakeReviveBuildingFeedbackTemplate { get; set; }
        public float ReviveLifePercentage { get; set; } = 0.5f;
        public float RespawnFeedbackSpawnDelay { get; set; } = 0.5f;
        /// <summary>
        /// Defaults to DestroyTheKeep, the enum's zero value, when not set.
        /// </summary>
        public WinningScenario WinningCondition { get; set; }
        /// <summary>
        /// Paired with WinningCondition, whose DestroyAllBuildingType scenario names which template's
        /// buildings decide the battle.
        /// </summary>
        public Template WinningBuildingType { get; set; }
        public float FriendlyFireDamageModifier { get; set; } = 1.0f;
        [LocalizationStringAttribute]
        public string DestroyAllBuildingsObjectiveMsg { get; set; }
        [LocalizationStringAttribute]
        public string DestroyTheMainBuildingObjectiveMsg { get; set; }
        [LocalizationStringAttribute]
        public string DestroyBuildingTypeObjectiveMsg { get; set; }
        [LocalizationStringAttribute]
        public string DefeatTheSorceressObjectiveMsg { get; set; }
        [LocalizationStringAttribute]
        public string DefeatTheBarbarianObjectiveMsg { get; set; }
        public Time RetreatButtonHoldingDuration { get; set; } = Time.FromSeconds(1.0f);
        public int NumberOfSecondsBeforeStartingTheReplay { get; set; } = 3;
        public bool FoodEnabled { get; set; } = false;
        /// <summary>
        /// Both counters are get-only views of numRespawns and numBricks, so only code inside this
        /// class can change them.
        /// </summary>
        public int FoodCount { get { return numRespawns; } }
        public bool BrickEnabled { get; set; } = false;
        public int BrickCount { get { return numBricks; } }
        public bool DisableObjectiveOverlay { get; set; } = false;
        public string DefenseRewardType { get; set; }
        public int MinNumUnitsAliveToWin { get; set; } = 0;

        private HUDComponent hud;
        private ResourcesComponent resources;
        private TroopsTypeComponent troopsType;
        private CardManagerComponent cardManager;
        private ObjectTrackerComponent objectTracker;

        /// <summary>
        /// This is a public delegate field, not an event, so outside code can invoke it or assign
        /// over it and drop handlers added earlier.
        /// </summary>
        public Action<BattlePhase> OnBattlePhaseChange;
        private bool hideTroopsScout;
        private RedirectionComponent redirection;
        private PlayerProfileComponent.Activity activity;
        private PlayerProfileComponent.Activity attackActivity;
        [ScriptableAttribute]
        public event EventHandler<EventArgs> OnAttackingUnitDeath;
        bool isInReplay = false;


        public event EventHandler OnIntroTrainingGroundAccelerated;
        public event EventHandler<OnBattleFinishedArgs> OnVictory;
        public event EventHandler<OnBattleFinishedArgs> OnLoss;
        /// <summary>
        /// The battle start is kept in two forms, a TimeSpan and a DateTime stamp.
        /// </summary>
        private TimeSpan battleStartTimeSpan;
        private DateTime battleStartTimeStamp;
        [DoNotSerializeAttribute]
        public bool BattleIntroOver {
            get;
            private set;
        }

        [PassCheckSumAttribute]
        public bool IsClientVictory {
            get
            {
                // Any client mode other than Defending is treated as attacking. For example, with
                // resultsVictory false a defending client gets true and an attacking client gets
                // false.
                if (Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)
                    return IsDefenderVictory;
                else
                    return IsAttackerVictory;
            }
        }
        /// <summary>
        /// Attacker and defender results are negations of one stored flag, so exactly one side
        /// always counts as the winner and no draw can be expressed here.
        /// </summary>
        public bool IsAttackerVictory { get {return resultsVictory;} }
        public bool IsDefenderVictory { get {return !resultsVictory;} }
        public int RingsWon { get {return resultRings;} }
        public int MapPiecesWon { get {return resultMapPieces;} }
        
        /// <summary>
        /// phaseTimer is a ConstantTime, the same type as the result screen delays, while
        /// DeathShakeTotalTime uses Time.
        /// </summary>
        ConstantTime phaseTimer;
        RaidScoreManagerComponent raidScoreManager;

        /// <summary>
        /// battleFinished and retreatStarted are separate flags, so a battle can be marked as
        /// retreating without being marked finished.
        /// </summary>
        private bool battleFinished;
        private bool retreatStarted;
        /// <summary>
        /// Camera start, end and focus positions, a time value and an active flag for the camera
        /// move.
        /// </summary>
        private Vector3 cameraStartPosition;
        private float cameraTransitionTime;
        private Vector3 cameraEndPosition;
        private Vector3 cameraFocusPoint;
        private bool cameraTransitionActive;
        private string resultMessageId;
        /// <summary>
        /// Starting troop and building counts beside running totals of destroyed buildings and
        /// killed troops.
        /// </summary>
        private int initialTroopCount;
        private int initialBuildingCount;
        private int destroyedBuildingCount;
        private int killedTroopCount;
        /// <summary>
        /// Flags recording whether the army-killed, hero-killed and time-running-low sounds have
        /// already played.
        /// </summary>
        private bool armyKilledSoundPlayed;
        private bool heroKilledSoundPlayed;
        private bool timeRunningLowSoundPlayed;
        private bool resultScreenShown;
        /// <summary>
        /// Declared without an initializer, so the list is null until code assigns one.
        /// </summary>
        private List<NodeToRespawnTroopsAfterBattle> nodesToRespawnTroopsAfterBattle;
        private float respawnFeedbackTimer;
    }
}
