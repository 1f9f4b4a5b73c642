/*
 * Declares the state of a scriptable HUD menu component derived from MenuComponent. It holds
 * cached references to other game components, listener handles stored as plain objects, flags,
 * nullable last-seen values, and editor-set scale ranges and localization ids. Attributes mark the
 * members that scripts may reach (Scriptable), the ones left out of serialization (DoNotSerialize)
 * and the ones hidden from property browsing (Browsable(false)).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Ixtarex.Engine;
using Ixtarex.Util;

using Ixtarex.Sequences;
using MethodBlock = Ixtarex.Sequences.MethodBlock;
using JsonFx.Json;

namespace Game
{
    [Component("Game Specific/HUD/HUD", false)]
	[Scriptable]
    partial class HUDComponent : MenuComponent
    {
        /// <summary>
        /// Peer component references with no initializer, so each is null until assigned and any
        /// use must come after that assignment.
        /// </summary>
        private GameObject gameplay;
        private ConstructorComponent constructor;
        private BuildPhaseControlsComponent buildControls;
        private PlayerProfileComponent playerProfile;
        private UpgradeComponent keepUpgrade;
        private ResourcesComponent resources;
        private CurrencyManagerComponent currencyManager;
        private UnlockNotificationComponent unlockNotif;
        private AttackPhaseComponent attackPhase;
        private ParameterHandlerComponent parameterHandler;
        private TutorialOrderingComponent tutorialOrdering;
        private TavernComponent tavern;
		
		private string previousErrorTitle;
		private string previousErrorMessage;
        private bool shouldUpdateGems;

        public bool ProtoInBuildMode { get; set; }

        [Scriptable]
        public bool FPPTempGreyOutTrainTroops { get; set; }

        [Scriptable]
        public bool FPPTempGreyOutSummonHero { get; set; }

        #region Light HUD
        /// <summary>
        /// These locations are excluded from serialization and browsing, so they carry only runtime
        /// values and come back as the Vector2 default whenever the component is loaded.
        /// </summary>
        [DoNotSerialize, Browsable(false)]
        public Vector2 GemsLocation;
        [DoNotSerialize, Browsable(false)]
        public Vector2 CardsLocation;
        [DoNotSerialize, Browsable(false)]
        public Vector2 RunesLocation;
        [DoNotSerialize, Browsable(false)]
        public Vector2 AtkCardsLocation;
        [DoNotSerialize, Browsable(false)]
        public Vector2 DefCardsLocation;
        /// <summary>
        /// Unlike the locations above, these two carry no attributes, so they are serialized and
        /// appear in property browsing.
        /// </summary>
        public Vector2 respawnFeedbackHudLocation;
        public Vector2 reviveFeedbackHudLocation;
        #endregion

        #region DOL HUD

        /// <summary>
        /// Field-like event: it stays null until a handler subscribes, so raising it needs a null
        /// check.
        /// </summary>
        public event EventHandler OnRetreat;

        #region Sounds

        [Sound]
        public string BuildConfirmSound { get; set; }
        [Sound]
        public string BuildCancelSound { get; set; }
        #endregion

        /// <summary>
        /// Triggered when a construction is spawned
        /// </summary>
        [Scriptable]
        public event EventHandler<BuildingEventArgs> OnConstructionSpawned;

        /// <summary>
        /// Triggered when a construction is canceled.
        /// </summary>
        [Scriptable]
        public event EventHandler<EventArgs> OnConstructionCanceled;

        private bool showingBuildOptions;
        private bool canBuild;

        public event EventHandler<KeepLevelChangedArgs> OnKeepLevelChanged;
        public event EventHandler LevelUpPanelClosed;

        /// <summary>
        /// Handles are typed as object, so the fields can hold whatever value they are given
        /// without depending on its type.
        /// </summary>
        private object popupListener;
        private object cancelPopUpListener;
        private object hdDownloadPopupListener;
        /// <summary>
        /// No initializer, so it is null rather than an empty dictionary until assigned.
        /// </summary>
        private Dictionary<string, object> m_pendingIapItem;

        /// <summary>
        /// Scripts can set these, but because they are not serialized they revert to false each
        /// time the component is loaded.
        /// </summary>
        [Scriptable, Browsable(false)]
        [DoNotSerialize]
        public bool DisableUpgradeButton { get; set; }
        [Scriptable, Browsable(false)]
        [DoNotSerialize]
        public bool DisableRemoveWallButton { get; set; }
        [Scriptable, Browsable(false)]
        [DoNotSerialize]
        public bool DisableCardKeeperButton { get; set; }
        #endregion

        private object restartGameOkButtonListener;

        public event OnReloadSceneFromSocialFunction OnReloadSceneFromSocial;

        private object playedBeforeBtnClickedListener;
        private object obtainAnonymousTransferCodeBtnClickedListener;
        private object useAnonymousTransferCodeBtnClickedListener;
        private object obtainAnonymousTransferCodeContinueBtnListener;
        private object startAnonSharingBtnClickedListener;
        private object exitAfterAnonSharingBtnListener;
        private object anonSharingErrorCustomerCareBtnListener;

        #region VanguardChest
        private System.Collections.Generic.List<VanguardChestHUDData> vanguardChestData;
        /// <summary>
        /// The setter stores the caller's list reference itself, not a copy, so later edits to that
        /// list show through this property.
        /// </summary>
        public List<VanguardChestHUDData> VanguardChestData
        {
            get { return vanguardChestData; }
            set { vanguardChestData = value; }
        }
        #endregion VanguardChest

        private object closeMenuListener;
        private JsonValue promoIconRedirect;
        
        private bool isHeroShortcutActive;
        private bool isDeployNodeShortcutActive;

        private bool dispatchOnEnterName;

        #region notifications
        /// <summary>
        /// Initialized at construction, so it starts empty rather than null; the field is not
        /// readonly, so a later assignment can still replace it.
        /// </summary>
        private List<SpawnInfo> ParticlesToSpawn = new List<SpawnInfo>();
        #endregion notifications

        private PhaseComponent phase;
        
        public Angle FocusOnDeployNodesMinFOV { get; set; }
        public Angle FocusOnDeployNodesMaxFOV { get; set; }
        public Angle FocusOnHeroMinFOV { get; set; }
        public Angle FocusOnHeroMaxFOV { get; set; }

        #region BUILDING_CONSTRUCTION_POPUP
        [LocalizationString]
        public string UpgradedBuildingMsgId { get; set; }
        [LocalizationString]
        public string ConstructedBuildingMsgId { get; set; }
        #endregion

        #region Missing Ressources Tutorial popup
        [LocalizationString]
        public string MissingResourcesTutorialPopupTitle { get; set; }
        public string MissingResourcesTutorialPopupIcon { get; set; }
        [LocalizationString]
        public string MissingResourcesTutorialPopupShort { get; set; }
        [LocalizationString]
        public string MissingResourcesTutorialPopupDescription { get; set; }
        #endregion

        #region Scaling progress bars
        public Range<float> ScaleBuildingButton { get; set; }
        public Range<float> ScaleBuildingLabel { get; set; }
        public Range<float> ScaleCardKeeperEmptyText { get; set; }
        public Range<float> ScaleCardCrafterCraftText { get; set; }
        public Range<float> ScaleSalvageablePopup { get; set; }
        public Range<float> ScaleResourceCollectBubble { get; set; }
        public Range<float> ScaleResourceCollectHoveringText { get; set; }
        /// <summary>
        /// Unlike its Range&lt;float&gt; neighbours, this one is a Vector2 size.
        /// </summary>
        public Vector2 HoveringTextIconSize { get; set; }
        public Range<float> ScaleNotificationIconBubble { get; set; }
        public Range<float> ScaleUpgradeCompletedBubble { get; set; }
        public Range<float> ScaleFoodNeededBubble { get; set; }
        public Range<float> ScaleClaimRewardBubble { get; set; }
        public Range<float> ScaleTLETimerBubble { get; set; }
        public Range<float> ScaleForgeBubble { get; set; }
        #endregion Scaling progress bars

        #region CheatsMenu
        private bool inRedirection;
        #endregion

        #region GluiSocialWindow
        private bool socialWillDisconnectForSocialConflictChange;
        private bool mustReloadSceneFromSocial;
        #endregion GluiSocialWindow

        #region Live PVP
        /// <summary>
        /// Public fields rather than properties, and without the LocalizationString attribute that
        /// the other popup strings in this class carry.
        /// </summary>
        public string LivePVPOpponentSearchPopupTitle;
        public string LivePVPOpponentSearchPopupMessage;
        private bool showingOpponentPopup;
        #endregion

        /// <summary>
        /// String-keyed map: the indexer overwrites an entry with the same key, while Add throws on
        /// a duplicate key.
        /// </summary>
        private Dictionary<string, ASCharacter> floatingElementManagers = new Dictionary<string, ASCharacter>();
        /// <summary>
        /// readonly fixes only which list instance is held; items can still be added and removed.
        /// </summary>
        private readonly List<ResourceCollectTextPopup> resourceCollectTexts = new List<ResourceCollectTextPopup>();

        #region Time Limitation
        /// <summary>
        /// Starts null, so HasValue separates an unset time from any real DateTime, including
        /// DateTime.MinValue.
        /// </summary>
        private DateTime? cheatLimitation;
        private bool timeLimitDisplayed;
        private bool timeLimitFirstFrameDisplayed;
        #endregion

        private BuildingEventArgs buildingConfirmedBuildingEventArgs;


        /// <summary>
        /// These start null, and null is unequal to every bool or int value, so the first real
        /// value compared against them never counts as unchanged.
        /// </summary>
        private bool? LastShowReinforceTroops;
        private bool? LastShowSkipReinforceTroops;
        private int? LastSkipAllTroopTimersCost;

        private bool isinWorldMap;
        public bool PendingBoostMessage;

        /// <summary>
        /// readonly with no initializer, so it can be assigned only in a constructor; its elements
        /// stay writable even then.
        /// </summary>
        private readonly Cheat[] cheats;
        
        private bool testPing;

        /// <summary>
        /// Static initializers build these delegates from static methods, so one instance of each
        /// callback is shared by all HUD instances and stays reachable for as long as the type is
        /// loaded.
        /// </summary>
        private static RecordingManager.ErrorCodeFunction stopRecordingErrCB = new RecordingManager.ErrorCodeFunction(StopRecordingError);
        private static RecordingManager.RecordingStartedSuccessfullFunction startRecordingSucessCB = new RecordingManager.RecordingStartedSuccessfullFunction(StartRecordingSucess);
        private static RecordingManager.StartRecordingFunction startRecordingErrCB = new RecordingManager.StartRecordingFunction(StartRecordingError);
        private static RecordingManager.StopRecordingFunction stopRecordingSucessCB = new RecordingManager.StopRecordingFunction(StopRecordingSucess);

        #region Dialog
        /// <summary>
        /// No access modifier makes this private, and as an int field it starts at 0.
        /// </summary>
        int dialogId;

        /// <summary>
        /// Keyed by int id and created empty; the indexer replaces an existing id, while Add throws
        /// on one.
        /// </summary>
        private Dictionary<int, MethodBlock.EventOut> dialogEndedSeqEventOutById = new Dictionary<int, Ixtarex.Sequences.MethodBlock.EventOut>();

        private MethodBlock.EventOut showTutorialPopupEndedSeqEventOut;

        #endregion Dialog

        private object languagePopupListener;
        private object agegatePopupListener;
        private object updatePopupListener;
        private object chatTabListener;
        private string iapHUDIcon;

        /// <summary>
        /// Public tri-state value: null, true and false are three distinct states, so readers must
        /// check HasValue before using Value.
        /// </summary>
        public bool? storedWonCurrentMap;
        private MethodBlock.EventOut unlockPopupEndedSeqEventOut;
        private MethodBlock.EventOut tutorialUnlockPopupEndedSeqEventOut;
        private MethodBlock.EventOut worldMapTransitionToNodeSeqEventOut;

        #region Social Conflict
        /// <summary>
        /// Neither collection has an initializer, so both are null rather than empty until
        /// assigned.
        /// </summary>
        private List<string> AcceptedAddWallBuilding;
        private Dictionary<string, string> federationConflictMapping;
        #endregion

    }
}
