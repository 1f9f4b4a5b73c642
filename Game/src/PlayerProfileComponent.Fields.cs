/*
 * Declares the state of the player profile component, a partial class deriving from
 * PropertyTableComponent: references to other components, backing delegates for its events, and
 * the counters, flags, lists and dictionaries that track the player's progress, plus cached values
 * in the UI editor region. The fields are private, and other code reaches them through the IAP
 * purchase event and the public properties. Several of those properties return the stored
 * collection itself rather than a copy, so changes made through them alter the component's state.
 * Nearly all fields start at their type's default: null for references, zero for numbers and false
 * for flags. Only the two temporary WorldMapFeatures sets are created up front.
 */
using JsonFx.Json;
using System;
using System.Collections.Generic;
using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Util;
using GL = Ixtarex;
using Ixtarex.Sequences;
using System.Collections.Concurrent;

namespace Game
{
    partial class PlayerProfileComponent : PropertyTableComponent
    {

        /// <summary>
        /// Holds the subscribers of OnIAPBuyComplete. It stays null until the first handler is
        /// added, so code that raises the event must check for null before invoking it.
        /// </summary>
        private Action<Dictionary<string, int>> onPaymentComplete;
        /// <summary>
        /// Uses explicit accessors instead of a field-like event, so the handler list lives in
        /// onPaymentComplete. Subscribers receive the dictionary passed at invocation, a map from
        /// string keys to integer amounts.
        /// </summary>
        public event Action<Dictionary<string, int>> OnIAPBuyComplete
        {
            add
            {
                // Delegate combination builds a new multicast delegate. Adding the same handler
                // twice makes it run twice per invocation.
                onPaymentComplete += value;
            }
            remove
            {
                // Removal drops the last matching occurrence of the handler. Removing a handler
                // that was never added leaves the delegate unchanged, and removing the only
                // handler sets the field back to null.
                onPaymentComplete -= value;
            }
        }
        
        /// <summary>
        /// Base components
        /// </summary>
        private SinglePlayerMapsComponent singlePlayerMaps;
        /// <summary>
        /// Starts false, like every bool here without an initializer.
        /// </summary>
        private bool isReconnectingAfterServerError;
        
        #region student
        
        /// <summary>
        /// The fully qualified Dictionary is the same type as the Dictionary imported by the using
        /// directive. Handlers receive a string-to-int map.
        /// </summary>
        private EventHandler<System.Collections.Generic.Dictionary<string, int>> onStudentGranted;
        /// <summary>
        /// Delegate for handlers that take a single string payload.
        /// </summary>
        private EventHandler<string> onStudentLost;
        #endregion

        /// <summary>
        /// Reference to another component. It is null until assigned, so code reaching it must run
        /// after that assignment.
        /// </summary>
        private HUDComponent hud;
        
        /// <summary>
        /// Delegate to invoke, when we detect that a user is in need of IAP gACHA gems so that he does not have to leave hud
        /// </summary>
        private OnIAPRewardsCollectedFunction onIAPRewardsCollected;
        /// <summary>
        /// Per session local modifications temporarily done to player profile while playing with personalized difficulty on
        /// </summary>
        private TemporarySession temporarySession;
        /// <summary>
        /// When an activity feed reward is received this delegate is called
        /// </summary>
        private OnActivityFeedRewardCollectedFunction onActivityFeedRewardCollected;
        /// <summary>
        /// Typed as object, so anything stored here has to be cast back to its real type before
        /// use.
        /// </summary>
        private object goOfflineListener;
        /// <summary>
        /// Holds a GamePortalRequest object and is null until one is stored.
        /// </summary>
        private GamePortalRequest lastCompletedRequest;

        #region Serializable Fields

        /// <summary>
        /// This field and the next two hold other components the profile works with. Each is null
        /// until assigned.
        /// </summary>
        private ProfileComponent profile;
        private RedirectionComponent redirection;
        private CurrencyManagerComponent currencyManager;

        #region Event Delegates
        /// <summary>
        /// This and the following plain EventHandler fields carry no typed payload. Each one is
        /// null while it has no subscribers.
        /// </summary>
        private EventHandler onHQLevelUpEvent;
        private EventHandler onHeroLevelUpEvent;
        private EventHandler onHeroResurrectedEvent;
        private EventHandler onNodeConstructionEvent;
        private EventHandler onWorldMapFeatureUnlockedEvent;
        private EventHandler onStudentGetEventOld;
        private EventHandler objectiveAchievedEvent;
        private EventHandler onLeagueLevelUpEvent;
        private EventHandler onTrialOfChampionsCompletedEvent;
        private EventHandler onTrialOfChampionsTierCompletedEvent;

        /// <summary>
        /// From here the handlers carry typed argument objects, so each subscriber must match the
        /// argument type of its field.
        /// </summary>
        private EventHandler<TutorialStepReachEventsArgs> onStepReachedEvent;
        private EventHandler<ChapterMapViewOpened> onChapterMapViewOpenedEvent;
        /// <summary>
        /// The next four fields share TLEArgs, so one handler method with that signature can
        /// subscribe to any of them.
        /// </summary>
        private EventHandler<TLEArgs> onActiveTleLeftEvent;
        private EventHandler<TLEArgs> onActiveTleFailedEvent;
        private EventHandler<TLEArgs> onActiveTleClaimedEvent;
        private EventHandler<TLEArgs> onActiveTleAbandonEvent;
        private EventHandler<JokerCardArgs> onUsedJokerCardEvent;
        private EventHandler<ChapterFinishedArgs> onChapterFinishedEvent;

        /// <summary>
        /// Holds a LeagueInfo object, null until assigned.
        /// </summary>
        private LeagueInfo playerLeague;
        private EventHandler<ChapterMissionEventArgs> onMissionCompletedEvent;

        /// <summary>
        /// HeroName can be a code
        /// </summary>
        private string playerName;
        /// <summary>
        /// Receives PlayerNameSetArgs. It is kept apart from playerName, so setting the name and
        /// notifying about it are separate steps.
        /// </summary>
        private EventHandler<PlayerNameSetArgs> onPlayerNameSet;

        /// <summary>
        /// The HQ delegate takes LevelUpEventArgs, while the hero delegate below takes
        /// ProgressEventArgs. Handlers for the two are therefore not interchangeable.
        /// </summary>
        private EventHandler<LevelUpEventArgs> onHQLevelChanged;
        private EventHandler<ProgressEventArgs> onHeroLevelChanged;
        private EventHandler<ProgressEventArgs> onRewardsCollectionEvent;

        #endregion

        /// <summary>
        /// Gems purchased through an IAP
        /// </summary>
        private int gemsIAP;
        /// <summary>
        /// Number of medals obtained
        /// </summary>
        private int numMedals;
        /// <summary>
        /// Shares ProgressEventArgs with onHeroLevelChanged and onRewardsCollectionEvent.
        /// </summary>
        private EventHandler<ProgressEventArgs> onContractsCompletedEvent;

        /// <summary>
        /// Local storage for unlocked features, to avoid notifying twice the same event
        /// </summary>
        private WorldMapFeatures unlockedFeaturesShownInBuildPhaseTemporary = new WorldMapFeatures();
        /// <summary>
        /// Like the build-phase set above, this set is created when the component is constructed.
        /// Both start non-null, unlike the other WorldMapFeatures fields.
        /// </summary>
        private WorldMapFeatures unlockedFeaturesShownInWorldMapTemporary = new WorldMapFeatures();
        /// <summary>
        /// Typed with WorldMapFeatureUnlockedEventArgs, the same argument type as
        /// onWorldMapFeatureShownInWorldMap below.
        /// </summary>
        private EventHandler<WorldMapFeatureUnlockedEventArgs> onWorldMapFeatureShownInBuildPhase;
        private EventHandler<WorldMapFeatureUnlockedEventArgs> onWorldMapFeatureShownInWorldMap;
        private EventHandler onNewStudentAppearedEvent;
        
        /// <summary>
        /// Both language strings are null until assigned, and they are stored separately, so one
        /// can change without touching the other.
        /// </summary>
        private string language;
        private string tmpLanguage;
        /// <summary>
        /// The explicit false matches the default for bool. The public IsDeveloper property can
        /// overwrite it from outside.
        /// </summary>
        private bool isDeveloper = false;
        /// <summary>
        /// A DateTime field holds default(DateTime) until assigned, not the current time.
        /// </summary>
        private DateTime firstConnectionTime;
        private int lastAmountSpent;
        private List<CGameTime.Session> sessions;
        /// <summary>
        /// Keyed by TrackerId, so lookups use TrackerId's equality. Each key maps to exactly one
        /// Tracker.
        /// </summary>
        private Dictionary<TrackerId, Tracker> trackers;
        private float fastForwardTime;
        private int room;
        private int currentJokerCard;
        private int heroFactionEffectLocked;
        private int troopFactionEffectLocked;
        private int nbHelpRequestedForRecruitment;
        private bool touringAllPlayers;
        private bool isSearchingOpponents;
        private bool opponentsRefreshRequested;
        private int nbResourceCollectReqSentInWorldMap;
        private bool resourceCollectReqPending;
        private int nbResourceCollectReqReceived;
        /// <summary>
        /// This list and the analyzed lists below are separate collections. An Opponent can appear
        /// in more than one of them.
        /// </summary>
        private List<Opponent> playerOpponents;
        private List<Opponent> analyzedOpponents;
        private List<string> analyzedOpponentsNames;
        private Opponent selectedOpponent;
        private int selectedBase;
        /// dictionary used to store unffused activity icons for later use in offer refreshing, was used to avoid problem with members chat refresh
        private Dictionary<string, int> activityIconMap;
        private Dictionary<string, int> activityTitleMap;
        /// <summary>
        /// List&lt;String&gt; is the same type as List&lt;string&gt;.
        /// </summary>
        private List<String> ouidList;
        private List<Activity> activities;
        private List<Activity> currentTribeActivities;
        private List<Activity> removedActivities;
        private DateTime lastColTime;
        private int pickHit;
        private int heroEnergy;
        private DateTime lastFatigueTime;
        /// <summary>
        /// Integer lists like this one start null, not empty, until a list is assigned.
        /// </summary>
        private List<int> storageList;
        private List<int> productionList;
        private string factionIcon;
        private string factionId;
        private int achievementPoint;
        private int heroUnlocked;
        private int tutorialSkip;
        private List<CurrencyAmount> pendingCurrencyRewards;
        private int numItemFound;
        private List<int> itemFoundIds;
        private int dailyDigCount;
        private int dailyDigLimit;
        private int bonusDigCount;
        private int lastDigMapIndex;
        private int lastDigNodeIndex;
        /// <summary>
        /// The id and level lists for heroes and for troops come in separate parallel pairs.
        /// Matching entries are tied only by position.
        /// </summary>
        private List<int> heroTreasureIds;
        private List<int> heroTreasureLevels;
        private List<int> troopTreasureIds;
        private List<int> troopTreasureLevels;
        /// <summary>
        /// List used to stock temporary hero treasure levels. Allowing us to know if we had a level upgrade after a dig.
        /// </summary>
        private Dictionary<Template, int> heroTreasureTemporaryLevel;
        private bool randSkinEditionDone;
        private float lastQueryHelpFromLeagueMembers;
        private List<string> prefsBonus;
        private List<string> receivedBonus;
        private List<BonusInfo> availableBonus;
        private int bonusSelected;
        private string originalHackingFile;
        private string hackingFile;
        private string originalIntroBackground;
        private string introBackground;
        private float maxResourcesFactor;
        private int colFreq;
        private int tribeKills;
        private int completedQueueCount;
        private int completedTroopCount;
        /// <summary>
        /// Despite its name, this is a DateTime, not a numeric count.
        /// </summary>
        private DateTime counter;

        /// <summary>
        /// Keyed by string. Each key maps to one NeutralPVEInfo.
        /// </summary>
        private Dictionary<string, NeutralPVEInfo> worldMapNeutralPVEInfos;
        
        private bool hasStudentEverBeenPresent;
        private bool isStudentPickedUp;
        private bool isStudentBusy;
        private bool isStudentSpawnAvailable;
        private bool bankLocked;
        private bool hasSeenTutoDehut;
        private bool hasCompletedHqTutorial;
        private bool rookieHasFlown;
        private bool hasSeenStudentTutorial;
        private bool hasSeenBankTutorial;
        /// <summary>
        /// A list of flags, one bool per entry, null until assigned.
        /// </summary>
        private List<bool> troopTutorialShown;
        private bool tutoRecoUnlock;
        private bool hasViewedStudentScreen;
        private int subSystemUpdateTimeHorus;
        private int subSystemUpdateTimeTuto;
        /// <summary>
        /// Holds a Rating object, null until assigned.
        /// </summary>
        private Rating playerOWRating;
        
        private bool isReconnectingWaitingToCheckMap;
        private bool isReconnectingWaitingToCheckPlayerMapName;

        //Active tle for 2.2.1. This list must be readable even when the game is closed.
        private List<ActiveTleStatus> activeTleStatus;

        #region UI Editors Members
        /// <summary>
        /// The fields in this region hold cached values. They are private and only reachable from
        /// inside the class.
        /// </summary>
        private string LastCuriousHelp;
        private string LastEnchantedHelp;
        private string LastMagicHelp;
        private int LastConsummablePopUp;
        private string LastConsummablePopUpName;
        private bool LastHeyVikingPopUp;
        private int LastGemsCurrency;
        private int LastCoinsCurrency;
        private string LastCurrencyPopUpName;
        private int LastGoldBarsCurrency;
        private int LastIceCubesCurrency;
        private int LastLootCratesCurrency;
        private int LastBattleResult;
        private int LastJChampionsPoints;
        private int LastJLeagueRank;
        private int LastRaidAttackCD;
        private int LastRaidSupportCD;
        /// <summary>
        /// Same type as xp, declared further down. The two can hold different XpResource objects.
        /// </summary>
        private XpResource lastCurrentXpResource;
        #endregion UI Editors
        //Map generator component ordered treasures list
        private WorldMapFeatures worldMapFeatures;
        private WorldMapFeatures buildPhaseFeatures;
        private WorldMapFeatures prevWorldMapFeatures;

        /// <summary>
        /// Uses the GameMode type nested in GameTrackingManagerComponent, the same type as
        /// lootLocation.
        /// </summary>
        private GameTrackingManagerComponent.GameMode lastPlayedGameMode;
        /// <summary>
        /// Readable and writable by any caller, unlike the neighbouring properties.
        /// </summary>
        public bool IsDeveloper { get { return isDeveloper;} set { isDeveloper = value; }}
        /// <summary>
        /// Only code inside this class can set these values. Outside callers can read them but not
        /// assign them.
        /// </summary>
        public DateTime FirstConnectionTime { get { return firstConnectionTime; } private set { firstConnectionTime = value; } }
        public int LastAmountSpent { get { return lastAmountSpent; } private set { lastAmountSpent = value; } }
        /// <summary>
        /// The PassCheckSum attribute is attached to the Sessions property, not to its backing
        /// field.
        /// </summary>
        [PassCheckSum]
        public List<CGameTime.Session> Sessions { get { return sessions; } private set { sessions = value; } }
        /// <summary>
        /// As with Sessions, only replacing the dictionary is restricted. Its entries can be
        /// changed through the returned reference.
        /// </summary>
        public Dictionary<TrackerId, Tracker> Trackers { get { return trackers; } private set { trackers = value; } }

        /// <summary>
        /// A private const, so its value of 30 is fixed when the class is compiled and cannot be
        /// changed at run time.
        /// </summary>
        private const int maxActivityFeedActivities = 30;

        private List<int> championMapsStars;
        private List<BattleRewards> tleMissionNodesRewards;
        private List<int> tleCraftableIngredients;
        private List<CurrencyAmount> bossAccountCurrencies;
        private List<int> bossAccountResource;
        
        /// <summary>
        /// Contain Map Generator Params
        /// </summary>
        private Dictionary<String, MapProgression> worldMapProgressions;
        private string finalBattleMapName;
        private string finalBattleIslandName;
        /// <summary>
        /// Keyed by string, with one ChallengeMapProgression per key. The ChallengeMapsProgression
        /// property below exposes this same dictionary.
        /// </summary>
        private Dictionary<String, ChallengeMapProgression> challengeMapProgressions;
        private string challengeMapIdToDisplay;
        private int indexOfMapIdToDisplay;
        private string battledPlayerName;
        private List<string> battlesToBePlayedIds;
        private bool enablePvPv2;
        private bool enablePvPRevenge;
        private bool enablePvPReplay;
        private int musicFireMsg;
        private bool isMusicFireMsgShown;
        private float musicFireMsgTimer;

        private int currentGatchaGemsSpentOnPityMachine;
        private int currentBattleTutorialStep;
        private int pityMachineRollCount;
        private int pityMachineRewardIndex;
        private int battleTutorialAttempts;
        private int battlesWonCount;
        private int battlesLostCount;
        private int battlesDrawCount;
        private int battlesAbandonedCount;
        private List<GameTrackingManagerComponent.BattleCompletedTrackingInfos> battleCompletedInfos;
        private Dictionary<string, int> resourceCapsByMapType;
        private string mapGenSavedSeed;
        /// <summary>
        /// Stock both original and modified for Bravery
        /// </summary>
        private MapGeneratorParams siegeMapGeneratorParams;
        private MapGeneratorParams braveryCurrentMapGeneratorParams;
        
        // Jackpot
        private int rewardedResource;
        /// <summary>
        /// Each rewarded counter here has a Jackpot counterpart below. All of them start at zero.
        /// </summary>
        private int rewardedCurrencies;
        private int rewardedSuperTreasures;
        private int rewardedTroops;

        private int JackpotResource;
        private int JackpotCurrencies;
        private int JackpotSuperTreasures;
        private int JackpotTroops;

        private int rewardedHeroXP;
        private int jackpotHeroXP;

        /// <summary>
        /// The FIR and Last integer settings in the rest of this region all start at zero until
        /// assigned.
        /// </summary>
        private int FIRIdleTime;
        private int FIRActiveTime;
        private bool isFIRTracking;
        private bool isFIRFocused;
        private int FIRFocusIdle;
        private int LastGFXQuality;
        private int LastAudioQuality;
        private int FIRFocusActive;
        private int FIRSessionCount;
        private int FIRFrameDrops;
        private int FIRAverageFps;
        private int FIRMinFps;
        private int FIRMaxFps;
        private int LastResolution;
        private int LastFrameRateCap;
        private int LastMusicVolume;
        private int LastSfxVolume;
        private int LastVoiceVolume;
        private int LastNotificationsSetting;
        private int LastVibrationSetting;
        private int LastLanguageIndex;
        private int LastShadowQuality;
        private int LastParticleQuality;
        private int LastTextureQuality;
        private int LastAntiAliasing;
        private int LastPostProcessing;
        private int LastBatterySaver;
        private int LastGraphicsPreset;
        private int LastScreenOrientation;
        private int LastCameraSpeed;
        private int LastCameraZoom;
        private int LastTutorialHints;
        private int LastChatFilter;

        #endregion

        // Backing fields of the events and properties declared in this class's files.
        private EventHandler<Dictionary<string, int>> onInventorySet;
        private EventHandler<string> onUnlockInventoryChanged;
        /// <summary>
        /// A single declaration that creates two independent EventHandler fields.
        /// </summary>
        private EventHandler startAttack, onOldBattleTrackingInfosCleared;
        /// <summary>
        /// Four independent delegates that share TLEArgs, each with its own subscribers.
        /// </summary>
        private EventHandler<TLEArgs> onReceivedNewTLE, onJoinedTLE, onProgressTLE, onReachedMilestoneTLE;
        private EventHandler<JokerCardArgs> onBoughtJokerCard;
        private EventHandler<ChapterFinishedArgs> onChapterFinishedInLastBattle;
        private EventHandler<ChapterMissionEventArgs> onChapterMissionUnlock;
        private EventHandler<LevelUpEventArgs> levelChanged;
        private EventHandler<ProgressEventArgs> gemsChanged, medalsChanged, xpChanged;
        private EventHandler<WorldMapFeatureUnlockedEventArgs> onWorldMapFeatureUnlockedBuild, onWorldMapFeatureUnlockedMap;
        /// <summary>
        /// Both floats start at 0.
        /// </summary>
        private float pctArmyLost, medalSpreadPower;
        /// <summary>
        /// Every int declared here starts at 0 until assigned.
        /// </summary>
        private int pveVictoryCount, pveDefeatCount, tutorialGameplayTime, totalGameplayTime, nbGoblinsUsed, lastSelectedTabId, targetKeepLevel, numOpponentPositions, currentRevenge, highestRaidScore, xpWonDuringBattle, currentRaidMissionIndex, numberOfFreeNameChangeAvailable, nameChangePrice, profileVersion, replayVersion, gemsGift, gemsExpenses, lifetimeMedals, livePvPWinningStreak, previousNumMedals, matchmakingChannel, medalTrainingMatches, medalBracket, medalStartingKFactor, medalEndingKFactor, minimumNumberOfMedalsWon, minimumNumberOfMedalsLost, maximumNumberOfMedalsWon, maximumNumberOfMedalsLost, minimumNumberOfMedals, maximumNumberOfMedals;
        /// <summary>
        /// Every flag declared here starts false.
        /// </summary>
        private bool isRecording, isRecordingStateUpdateRequired, isReplaying, isPAU, halfFinishedAChapterDuringLastBattle, finishedAChapterDuringLastBattle, isSuggestedToDownloadHdData, disableTroopCheck, isPlaytest, isLocationEnabled, medalSpreadScore;
        private List<Opponent> opponents, opponentsWaitingList;
        private List<string> disabledNotificationGroups, unlockInventory, newBuildingNotification;
        private Opponent lastInWaitingList;
        /// <summary>
        /// inventory and pendingCollection are two separate string-to-int dictionaries, each null
        /// until assigned.
        /// </summary>
        private Dictionary<string, int> inventory, pendingCollection;
        private List<Activity> activityFeed, attackActivityFeed, activityFeedFromPN;
        /// <summary>
        /// Both DateTime fields hold default(DateTime) until assigned.
        /// </summary>
        private DateTime lastActivityFeedCheck, nextTreasureChestSpawnTime;
        private List<int> giftedAppsEnhancedGame, pendingAppsToGift, lootedResources, resourceAttackCostPaid;
        /// <summary>
        /// Every string declared here starts null, not empty.
        /// </summary>
        private string buildScene, vanguardScene, currentTLEId, currentRaidId, currentRaidMissionScene, currentRaidMissionType, credential;
        private XpResource xp;
        /// <summary>
        /// Unlike the two Temporary sets, these three WorldMapFeatures fields are not initialized.
        /// </summary>
        private WorldMapFeatures unlockedFeatures, unlockedFeaturesShownInBuildPhase, unlockedFeaturesShownInWorldMap;
        private GameTrackingManagerComponent.GameMode lootLocation;
        private List<BattleRewards> rewardsPerBattle;
        private List<CurrencyAmount> paidInNonBuildPhase;

        /// <summary>
        /// Progress on each campaign map, keyed by map file.
        /// </summary>
        public Dictionary<string, MapProgression> SinglePlayerProgression { get { return worldMapProgressions; } set { worldMapProgressions = value; } }
        /// <summary>
        /// Progress on each challenge map, keyed by map file.
        /// </summary>
        public Dictionary<string, ChallengeMapProgression> ChallengeMapsProgression { get { return challengeMapProgressions; } set { challengeMapProgressions = value; } }
        /// <summary>
        /// Resources looted over all battles, one entry per resource type: gold, wood, stone, iron.
        /// </summary>
        public List<int> TotalLootedResources { get; set; }
        /// <summary>
        /// Map file of the last campaign map played, and of the map the last victory unlocked.
        /// </summary>
        public string LastPlayed { get; set; }
        public string NewlyUnlocked { get; set; }
    }
}
