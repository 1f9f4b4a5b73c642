/*
 * Holds the tracking component's data holders, screen checks, tutorial-id lookup, native callback
 * delegates and shared instance state. The nested classes carry per-battle card, troop and defense
 * figures plus a small Id/Milestone/Revision record. The screen checks and the tutorial lookup
 * each turn fixed key strings into ids through BITrackingManager.GetTrackingId and compare or
 * return them. Native code reaches managed code through the static delegate fields. Inventory
 * callbacks go through _TrackInventoryNativeCallback, which raises the static
 * _TrackInventoryCallbackEvent for any subscribers. The instance fields below start empty, null,
 * zero or false, and other members of the partial class read and change them.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using MonoTouch;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	internal partial class GameTrackingManagerComponent : Component
    {
        #region Class Definition
        /// <summary>
        /// Pairs a card's item name with a flag for whether that card was used; a new instance has
        /// a null name and CardUsed false until both are set.
        /// </summary>
        public class BattleCardTrackingInfos
        {
            public string CardItemName { get; set; }
            public bool CardUsed { get; set; }
        }

        /// <summary>
        /// Holds the troop counts for one troop item; both counts default to 0, and nothing here
        /// checks that RemainingTroops stays at or below StartingTroops.
        /// </summary>
        public class TroopTrackingInfos
        {
            public string TroopItemName { get; set; }           // Name of the troop that apperars in the Item catalog
            public int StartingTroops { get; set; }             // Number of troops used in battle - at the beginning of the battle
            public int RemainingTroops { get; set; }            // Number of troops survived the battle
        }

        /// <summary>
        /// Private record identified by Id, with integer Milestone and Revision; only IsValid gives
        /// it any behaviour, and all three properties stay settable after creation.
        /// </summary>
        private class TLETrackingInfo
        {
            public string Id { get; set; }
            public int Milestone { get; set; }
            public int Revision { get; set; }

            /// <summary>
            /// Validity depends on Id alone: null or "" gives false, and any other string gives
            /// true even when Milestone and Revision are still 0.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    return !string.IsNullOrEmpty(Id);
                }
            }
        }

        /*Using for Attack Treatment also, as the defense maps are not really defined
         * all attacks are treated like casual attacks
         */
        public partial class DefenseTrackingInfos
        {
            /// <summary>
            /// Defense figures for one base; every count and the gate level default to 0, so an
            /// instance that is never filled reads as a level-0 gate with no towers, ballistas,
            /// barricades or cannons.
            /// </summary>
            public int GateLevel { get; set; }
            public int NumArcherTower { get; set; }
            public int NumBallista { get; set; }
            public int NumBarricade { get; set; }
            public int NumCannon { get; set; }
        }
        #endregion Class Definition

        #region Static Methods
        /// <summary>
        /// Builds the id for each listed key under "TRACKING_SCREEN" and compares it with screenID;
        /// the || chain stops at the first match, so a screen that is not in the list costs one
        /// GetTrackingId call per entry. The list is the upgrade-building list plus "SHOP" and
        /// "BUILDING_SUMMONHERO", so a new upgrade screen must be added here and in
        /// IsUpgradeBuildingScreen.
        /// </summary>
        public bool IsSpecialScreen(uint screenID)
        {
            return screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "SHOP"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_KEEP"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_ARCHERTOWERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_BALLISTAS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_BARRACK"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_BATTLECAMPS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_CANNONS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_CANNONTOWERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_CARDCRAFTER"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_CARDKEEPER"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_FLAMETHROWERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_GOLDSTORAGE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_HEROALTAR"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_IRONMINE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_IRONSTORAGE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_MORTARS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_OUTPOSTS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SAWMILL"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SHOCKTOWERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_STONEMINE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_STONESTORAGE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_WORKSHOP"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_WOODSTORAGE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_ARCHERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_BARRICADES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_EXPLOSIVEBARRELS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_FOOTMEN"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_GATES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_GIANTTROLLS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_KNIGHTS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_ROGUES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SHEEPS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_HEALERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SPIKES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_TARPITS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_WARMACHINES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_MONOLITH"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_WARSHIP"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_SUMMONHERO"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_GARGOYLE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRITS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRIT_SHRINE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRIT_DEN"));
        }
                
        /// <summary>
        /// Same comparison scheme as IsSpecialScreen, but the list leaves out "SHOP" and
        /// "BUILDING_SUMMONHERO". A screen that is true here is therefore also true in
        /// IsSpecialScreen, while the shop and summon-hero screens are true only there.
        /// </summary>
        public bool IsUpgradeBuildingScreen(uint screenID)
        {
            return screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_KEEP"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_ARCHERTOWERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_BALLISTAS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_BARRACK"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_BATTLECAMPS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_CANNONS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_CANNONTOWERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_CARDCRAFTER"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_CARDKEEPER"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_FLAMETHROWERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_GOLDSTORAGE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_HEROALTAR"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_IRONMINE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_IRONSTORAGE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_MORTARS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_OUTPOSTS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SAWMILL"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SHOCKTOWERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_STONEMINE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_STONESTORAGE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_WORKSHOP"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_WOODSTORAGE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_ARCHERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_BARRICADES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_EXPLOSIVEBARRELS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_FOOTMEN"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_GATES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_GIANTTROLLS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_KNIGHTS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_ROGUES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SHEEPS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_HEALERS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SPIKES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_TARPITS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_WARMACHINES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_MONOLITH"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_WARSHIP"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_GARGOYLE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRITS"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRIT_SHRINE"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRIT_DEN"));
        }

        /// <summary>
        /// True only for the "MONETIZATION_NOTENOUGHRESOURCES" and "BUILDING_SUMMONHERO" screen
        /// ids. The summon-hero id also appears in IsSpecialScreen, so that screen passes both
        /// checks.
        /// </summary>
        public bool IsMenuCloseItself(uint screenID)
        {
            return screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "MONETIZATION_NOTENOUGHRESOURCES"))
                || screenID.Equals( BITrackingManager.GetTrackingId( "TRACKING_SCREEN", "BUILDING_SUMMONHERO"));
        }
        #endregion Static Methods

        #region Local Methods
        #region NATIVE CALLBACK Methods
        /*  Delegate creation. We need to keep these delegates alive, so we create these fields as static
         *  Calling instance fields from "static" context (callbacks) - crashes at run-time
         */
        private static BITrackingManager.TrackSocialMessageFunction _TrackSocialMessageDelegate = _TrackSocialMessageNativeCallback;
        /// <summary>
        /// Each static field is initialised once with its static method and holds that delegate for
        /// the lifetime of the process.
        /// </summary>
        private static BITrackingManager.TrackNotificationFunction _TrackNotificationDelegate = _TrackNotificationNativeCallback;
        private static BITrackingManager.TrackWelcomeScreenRedirectionFunction _TrackTrackWSRedirectionDelegate = _TrackTrackWSRedirectionNativeCallback;
        private static BITrackingManager.TrackNotificationLaunchResumeFunction _TrackNotificationLaunchResumeDelegate = _TrackNotificationLaunchResumeNativeCallback;
        private static BITrackingManager.GetPlayerNicknameActiveFunction _GetPlayerNicknameActiveFunction = _GetPlayerActiveNickname;
        /// <summary>
        /// Unlike its neighbours, this field name has no leading underscore; it points at
        /// AskForInformationStatic.
        /// </summary>
        private static BITrackingManager.OnAskForInformation OnAskForInformationDelegate = AskForInformationStatic;
        /// <summary>
        /// Wraps _TrackInventoryNativeCallback, which only forwards its arguments to
        /// _TrackInventoryCallbackEvent.
        /// </summary>
        private static BITrackingManager.TrackInventoryFunction _TrackInventoryDelegate = _TrackInventoryNativeCallback;

        #endregion NATIVE CALLBACK Methods
        #region Auxiliary Methods

        /// <summary>
        /// Matches tutoID against each known step with ordinal, case-sensitive string equality and
        /// returns the tracking id for the same key under "TRACKING_TUTORIAL_PROGRESS". For
        /// example, "BUILD_GATE" gives GetTrackingId("TRACKING_TUTORIAL_PROGRESS", "BUILD_GATE"),
        /// while "build_gate", null or an unlisted step fall through every branch. A new step needs
        /// its own branch here, or it will map to 0.
        /// </summary>
        private uint GetGlotIDFromTutoStep( string tutoID)
        {
            if( tutoID == "AGE_GATE")                                  return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "AGE_GATE");
            else if( tutoID == "ANIMATION_HAND_DRAG_CARD_TO_BUILDING")          return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "ANIMATION_HAND_DRAG_CARD_TO_BUILDING");
            else if( tutoID == "ANIMATION_HAND_DRAG_CARD_TO_ENEMY_ARMY")        return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "ANIMATION_HAND_DRAG_CARD_TO_ENEMY_ARMY");
            else if( tutoID == "ANIMATION_HAND_DRAW_PATH_FOR_YOUR_HERO")        return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "ANIMATION_HAND_DRAW_PATH_FOR_YOUR_HERO");
            else if( tutoID == "ANIMATION_HAND_DRAW_PATH_FOR_YOUR_TROOPS")        return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "ANIMATION_HAND_DRAW_PATH_FOR_YOUR_TROOPS");
            else if( tutoID == "ANIMATION_HAND_TAP_ON_CAMP_TO_USE_FOOD_AND_GET_NEW_TROOPS")    return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "ANIMATION_HAND_TAP_ON_CAMP_TO_USE_FOOD_AND_GET_NEW_TROOPS");
            else if( tutoID == "BUILD_ARCHER_TOWER")                   return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "BUILD_ARCHER_TOWER");
            else if( tutoID == "BUILD_CARD_CRAFTER")                   return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "BUILD_CARD_CRAFTER");
            else if( tutoID == "BUILD_GATE")                           return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "BUILD_GATE");
            else if( tutoID == "BUILD_WALL")                           return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "BUILD_WALL");
            else if( tutoID == "CARD_TUTORIAL_BATTLE")                 return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "CARD_TUTORIAL_BATTLE");
            else if( tutoID == "CARD_TUTORIAL_MANAGE_DECK")            return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "CARD_TUTORIAL_MANAGE_DECK");
            else if( tutoID == "CRAFT_CARDS")                          return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "CRAFT_CARDS");
            else if( tutoID == "ENTER_NAME")                           return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "ENTER_NAME");
            else if( tutoID == "INTRO_CUT_SCENE")                      return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "INTRO_CUT_SCENE");
            else if( tutoID == "OBJECTIVE_DESTROY_THE_KEEP")           return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "OBJECTIVE_DESTROY_THE_KEEP");
            else if( tutoID == "OBJECTIVE_DESTROY_THE_OUTPOST")        return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "OBJECTIVE_DESTROY_THE_OUTPOST");
            else if( tutoID == "SUMMON_HERO")                          return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "SUMMON_HERO");
            else if( tutoID == "TAP_ON_BATTLE_ICON")                   return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "TAP_ON_BATTLE_ICON");
            else if( tutoID == "TAP_ON_CHECKLIST")                     return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "TAP_ON_CHECKLIST");
            else if( tutoID == "TRAIN_TROOPS")                         return BITrackingManager.GetTrackingId( "TRACKING_TUTORIAL_PROGRESS", "TRAIN_TROOPS");

            // Returned for any step with no branch above, including null; callers get 0 rather
            // than an exception.
            return 0;
        }
        #endregion Auxiliary Methods
        #endregion Local Methods

        /// <summary>
        /// Null until assigned elsewhere in the class; code that reads it must allow for null.
        /// </summary>
        private Clan localMyClan = null;
        /// <summary>
        /// Null until assigned elsewhere in the class, like localMyClan.
        /// </summary>
        private GlobalTrackingComponent globalTracking = null;

        /// <summary>
        /// Starts false, so no level change is flagged until other code sets it.
        /// </summary>
        private bool trackLevelChanged = false;
        /// <summary>
        /// Holds tracking calls as Action delegates so they can run later; the list is created with
        /// the instance and starts empty.
        /// </summary>
        private List<Action> queuedTracking = new List<Action>();
        /// <summary>
        /// Starts false, so queued events are not marked as ready to track when the instance is
        /// created.
        /// </summary>
        private bool canTrackQueuedEvents = false;

        /// <summary>
        /// Null means no building has been recorded from the upgrade list yet; read Item1 and Item2
        /// only after checking for null.
        /// </summary>
        private Tuple<string, int> lastUpgradeListBuildingTapped = null;            // TID, level

        /* This dictionary stores the info to be tracked for every building that is upgraded
         * The values are initialized in the EvolutionStartedHandler & EvolutionFinishedHandler
         * and are tracked in the: EvolutionSkipped & EvolutionDone
         */
        private Dictionary<UpgradeComponent, UpgradeTrackingInfos> dictUpgradeInfos = new Dictionary<UpgradeComponent, UpgradeTrackingInfos>();

        /* Information about the last timer which was skipped in the Card crafter
         * This allows setting the event_value for tutorial progress tracking
         */
        private bool lastCardCraftingTimerSkipped = false;
        /// <summary>
        /// Cost paired with lastCardCraftingTimerSkipped; it starts at 0 with the flag false, so
        /// both read as "no skip recorded" until set.
        /// </summary>
        private int lastCardCraftingTimerSkippedCost = 0;
        
        /// <summary>
        /// Static event, so a single set of subscribers is shared by every instance and receives
        /// each native inventory callback.
        /// </summary>
        public static event BITrackingManager.TrackInventoryFunction _TrackInventoryCallbackEvent;
    
        /// <summary>
        /// The attribute tells the runtime this static method is a native callback of the
        /// TrackInventoryFunction type. The method reaches no instance state and only relays its
        /// arguments.
        /// </summary>
        [MonoPInvokeCallback(typeof(BITrackingManager.TrackInventoryFunction))]
        private static void _TrackInventoryNativeCallback(int triggerType, int forceCash, int credentialType, string credentialUID, bool forceImmediate)
        {
            // With no subscribers the event is null, so the callback returns without doing
            // anything and the native data is dropped.
            if (_TrackInventoryCallbackEvent != null)
                _TrackInventoryCallbackEvent(triggerType, forceCash, credentialType, credentialUID, forceImmediate);

        }

        /* Details of the current army that is about to be sent into battle - Note that all supported card, with their levels, of the player are 
         * stored in the "cardsDataStorage" member
         * This info is updated in the "ArmyPreviewPhaseStartedHandler" and tracked in the: "ArmyPreviewPhaseDoneHandler"
         * (the event needs to be tracked when receiving the loot)
         */
        private AttackPhaseComponent.OnArmyPreviewArgs armyPreviewArgs = null;
        /// <summary>
        /// Null until a preview id is stored, distinct from an empty string.
        /// </summary>
        private string previewTleID = null;
        /// <summary>
        /// These four nullable indexes use null to mean that no progress value has been recorded
        /// yet, so 0 is a real index and not the same as unset.
        /// </summary>
        private int? lastProgressIndex01 = null;
        private int? lastProgressIndex02 = null;
        private int? lastProgressIndex03 = null;
        private int? lastProgressIndex04 = null;
        /// <summary>
        /// Null until a time is stored, so a null value means no reconnect popup time has been
        /// recorded.
        /// </summary>
        private DateTime? shownReconnectPopup;
    }
}
