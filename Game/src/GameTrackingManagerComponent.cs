/*
 * Declares the state of a scene component for game event tracking: static tracker delegates shared
 * by every instance, plus per-instance flags and pending values for inventory, main menu, phase
 * and guild troop tracking.
 */
using System;


using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Logs;

namespace Game
{
    [Component("Game Specific/Meta/Game Tracking Manager", false)]
    internal partial class GameTrackingManagerComponent : Ixtarex.Engine.Component
    {
        /// <summary>
        /// Static, so one handler is shared by every instance of this component.
        /// </summary>
        static System.Action<Ixtarex.Engine.JsonValue> trackingEventHandler;

        static Ixtarex.Engine.BITrackingManager.TrackNotificationFunction notificationTracker;

        static Ixtarex.Engine.BITrackingManager.TrackWelcomeScreenRedirectionFunction welcomeScreenRedirectionTracker;

        static Ixtarex.Engine.BITrackingManager.TrackNotificationLaunchResumeFunction notificationLaunchResumeTracker;

        /// <summary>
        /// True only when this component's GameObject is the scene's client player, so copies on
        /// other players report false.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool IsTracking => GameObject == PlayerProfileSceneExtentions.GetClientPlayer(Scene);

        static GameTrackingManagerComponent Instance;

        /// <summary>
        /// Only code inside this class can change the mode.
        /// </summary>
        public GameTrackingManagerComponent.GameMode CurrentGameMode { get; private set; }

        /// <summary>
        /// Hidden from property browsing and not serialized, so this flag is runtime-only state.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [DoNotSerialize]
        public InventoryTriggerType CheckInventory { get; set; }

        static BITrackingManager.TrackInventoryFunction inventoryTracker;

        [System.ComponentModel.Browsable(false)]
        [DoNotSerialize]
        public bool CheckMainMenu { get; set; }

        [System.ComponentModel.Browsable(false)]
        [DoNotSerialize]
        public bool CheckMainMenuWhenReconnect { get; set; }

        PhaseComponent.Phase CurrentTrackingPhase { get; set; }

        bool SendPendingInventoryEvent { get; set; }

        /// <summary>
        /// Held until it can be used, alongside the redirect target and tap count below.
        /// </summary>
        GuildBoatComponent.GuildTroopInfoArgs pendingGuildTroopInfo;
        string welcomeScreenRedirect;
        int onTapCount;
        bool isOnlyOneBuildingAtTheTimePopupActive;
    }
}
