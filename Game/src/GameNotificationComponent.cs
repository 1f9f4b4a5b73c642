/*
 * Schedules local device notifications while the app is in the background and clears them when it
 * returns. OnStart hooks the background, foreground and scene-loaded events, and clears pending
 * local notifications so none fire during play. On entering the background, after the tutorial, it
 * enables the notification categories and schedules notifications for building upgrades, card
 * crafting, training, loot chests and time-limited events and raids. Each delay is the time
 * remaining read from scene components. Returning to the foreground disables the categories,
 * cancels those types and zeroes the badge. Public helpers feed the resource-full delay into save
 * requests and into the player's activity feed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Ixtarex.Engine;
using Random = System.Random;
using Ixtarex.Util;
using Ixtarex.Logs;
using Game.Components.Utils;

namespace Game
{
    /// <summary>
    /// The component is kept in headless scenes, but OnUpdate returns before showing notifications
    /// when the scene is headless.
    /// </summary>
    [KeepInHeadlessMode]
    internal class GameNotificationComponent : Component
    {
        /// <summary>
        /// Group ids are checked per player through AreNotificationEnabled, so a disabled group
        /// suppresses its notifications.
        /// </summary>
        private static readonly string NOTIFICATION_GROUP_TLE = "TLE";
        private static readonly string NOTIFICATION_GROUP_TRAINING = "Training";
        private static readonly string NOTIFICATION_GROUP_RESOURCES = "Resources";
        private static readonly string NOTIFICATION_GROUP_BUILDINGS = "Buildings";

        /// <summary>
        /// Type ids are set on each schedule and passed again to CancelLocalNotification, so the
        /// same string must be used in both places for the foreground handler to clear what the
        /// background handler scheduled.
        /// </summary>
        private static readonly string NOTIFICATION_TRAINING_END = "NOTIFICATION_TRAINING_END";
        private static readonly string NOTIFICATION_DAILY_REWARD = "NOTIFICATION_DAILY_REWARD";
        private static readonly string NOTIFICATION_CARDS_READY = "NOTIFICATION_CARDS_READY";
        private static readonly string NOTIFICATION_CONNECTION_REMINDER_1DAY = "NOTIFICATION_CONNECTION_REMINDER_1DAY";
        private static readonly string NOTIFICATION_CONNECTION_REMINDER_3DAY = "NOTIFICATION_CONNECTION_REMINDER_3DAY";
        private static readonly string NOTIFICATION_CONNECTION_REMINDER_1MONTH = "NOTIFICATION_CONNECTION_REMINDER_1MONTH";
        private static readonly string NOTIFICATION_VERSION_UPDATE = "NOTIFICATION_VERSION_UPDATE";
        private static readonly string NOTIFICATION_BOOSTER_END = "NOTIFICATION_BOOSTER_END";
        private static readonly string NOTIFICATION_SKIPCOST_END = "NOTIFICATION_SKIPCOST_END";
        private static readonly string NOTIFICATION_INSTANTBUILD_END = "NOTIFICATION_INSTANTBUILD_END";
        /// <summary>
        /// Category for local notifications, disabled while the app is in the foreground and
        /// enabled when it enters the background.
        /// </summary>
        private static readonly string NOTIFICATION_CATEGORY_LOCAL = "local_notif";
        private static readonly string NOTIFICATION_TLE_ENDED = "time_limited_events_ended";
        private static readonly string NOTIFICATION_TLE_ENDING = "time_limited_events_ending";
        private static readonly string NOTIFICATION_LOOT_CHEST_EXPIRATION = "NOTIFICATION_LOOT_CHEST_EXPIRATION";
        private static readonly string NOTIFICATION_BUILDING_FINISH = "NOTIFICATION_BUILDING_FINISH";
        /// <summary>
        /// 6 hours in seconds (21600): a time-limited event's "ending" notification fires this long
        /// before the event ends.
        /// </summary>
        private static readonly int TLE_ENDING_NOTIF_TIMELEFT = 60 * 60 * 6;
        /// <summary>
        /// 1 hour in seconds (3600): a raid's "ending" notification fires this long before the
        /// raid's end date.
        /// </summary>
        private static readonly int RAID_ENDING_NOTIF_TIMELEFT = 60 * 60;

        private Random rnd = new Random();

        /// <summary>
        /// Every handler attached here is detached in OnStop, so the two methods must stay in step.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            // connect events
            GameApplication.Instance.EnterBackground += Application_EnterBackground;
            GameApplication.Instance.EnterForeground += Application_EnterForeground;
            Scene.LoadedScene += Scene_loadedScene;

            // Puts the app in the same state the foreground handler produces, so notifications
            // left over from an earlier session do not fire during play.
            Scene.Notification.DisableNotificationCategory("resource_pn");
            Scene.Notification.DisableNotificationCategory(NOTIFICATION_CATEGORY_LOCAL);
            Scene.Notification.CancelLocalNotification(NOTIFICATION_TRAINING_END);
            Scene.Notification.CancelLocalNotification(NOTIFICATION_CARDS_READY);
            Scene.Notification.CancelLocalNotification(NOTIFICATION_TLE_ENDED);
            Scene.Notification.CancelLocalNotification(NOTIFICATION_TLE_ENDING);
            Scene.Notification.CancelLocalNotification(NOTIFICATION_LOOT_CHEST_EXPIRATION);

            // The QA notification-list hook is attached only outside the server, and OnStop
            // detaches it under the same check.
            if(!Scene.IsServer())
            {
                Scene.QAAutomation.PopulateNotificationListEvent += QAAutomation_PopulateNotificationList;
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            // Removing a handler that is no longer attached does nothing in C#, so this is
            // harmless after Scene_loadedScene has already detached itself.
            GameApplication.Instance.EnterBackground -= Application_EnterBackground;
            GameApplication.Instance.EnterForeground -= Application_EnterForeground;
            Scene.LoadedScene -= Scene_loadedScene;

            if(!Scene.IsServer())
            {
                Scene.QAAutomation.PopulateNotificationListEvent -= QAAutomation_PopulateNotificationList;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
			// Pending notifications are flushed every frame, except in headless scenes.
			if (Scene.Headless) return;
			Scene.Notification.ShowAllPendingNotifications();
        }

        /// <summary>
        /// NOTIF BUILDING
        /// </summary>
        void Notification_BuildingComplete()
        {
            // Client-only, and only when the player has the Buildings group enabled; with no
            // player, AreNotificationEnabled returns false.
            if (Scene.Synchronization.IsClient && AreNotificationEnabled(NOTIFICATION_GROUP_BUILDINGS))
            {
                // Scans every BuildingUpgradeComponent in the scene tree and schedules one
                // notification for each building that is upgrading.
                IEnumerable<BuildingUpgradeComponent> buildings = Scene.Root.AllComponents.OfType<BuildingUpgradeComponent>();
                foreach (var upgrade in buildings)
                {
                    if (upgrade.Upgrading)
                    {
                        BuildingComponent building = upgrade.GetComponent<BuildingComponent>();
                        string name = LocalizationManager.ResolveStringId(building.DisplayNameId);
                        // The level after the upgrade picks the text. For example, Level 0 gives
                        // newLevel 1, which uses the "built" message, while Level 2 gives 3 and
                        // uses the "complete" message.
                        int newLevel = upgrade.Level + 1;
                        var randomDelay = 0;
                        NotificationSchedule schedule = new NotificationSchedule();
                        var translationString = newLevel > 1 ? "notifications.Notification_BuildingComplete" : "notifications.Notification_BuildingBuilt";
                        schedule.Message = LocalizationManager.FormatString(translationString, name, newLevel);
                        schedule.Type = NOTIFICATION_BUILDING_FINISH;
                        // Fractional seconds are truncated by the int cast. randomDelay is 0, so
                        // the notification fires exactly when the upgrade ends.
                        schedule.DelaySeconds = (int)upgrade.TimeRemaining.Seconds + randomDelay;
                        schedule.IconBadgeNumber = 1;
                        Scene.Notification.ScheduleLocalNotification(schedule);
                    }
                }
            }
        }

        /// <summary>
        /// NOTIF CONNECTION 
        /// </summary>
        void Notification_ConnectionReminder()
        {
            if (Scene.Synchronization.IsClient)
            {
                ProfileComponent client = Scene.GetGlobalComponent<ProfileComponent>();
                NotificationSchedule schedule = new NotificationSchedule();
                int randomDelay = GetLocalTimeSecondsConstraintOffset(DateTime.Now);
            }
        }

        /// <summary>
        /// Returns the extra seconds needed so a notification lands inside the 9:00–14:00 local
        /// window. Times from 9:00 through exactly 14:00 return 0, and any other time is pushed to
        /// 10:00. For example, 7:20 gives 2*3600 + 40*60 = 9600 s, which lands at 10:00; 15:30
        /// gives (24-15+9)*3600 + 30*60 = 66600 s, which lands at 10:00 the next day.
        /// </summary>
        int GetLocalTimeSecondsConstraintOffset(DateTime timeToCheck)
        {
            // An unset DateTime gets no offset.
            if (timeToCheck == default(DateTime))   // Failsafe, shouldn't happen
            {
                return 0;
            }
            DateTime date = timeToCheck.ToLocalTime();
            int localHour = date.Hour;
            if (localHour < 9)
            {
                return ((9 - localHour) * 3600)+((60 - date.Minute) * 60);
            }
            else if (localHour > 14 || (localHour == 14 && date.Minute > 0))
            {
                return (24 - localHour + 9) * 3600 + ((60 - date.Minute) * 60);
            }
            else
                return 0;
        }

        /// <summary>
        /// NOTIF TLE ENDED
        /// </summary>
        void SetupTLEEndedNotification(TrialOfChampionsEvent tle)
        {
            // Scheduled only for an event that is still in progress and has non-blank text. The
            // delay is the whole seconds left, so it fires when the event ends.
            if (tle != null && tle.IsInProgress && !String.IsNullOrWhiteSpace(tle.EndedNotificationText))
            {
                NotificationSchedule schedule = new NotificationSchedule();
                schedule.Message = tle.EndedNotificationText;
                schedule.DelaySeconds = (int)tle.TimeLeft.TotalSeconds;
                schedule.Type = NOTIFICATION_TLE_ENDED;
                schedule.Category = NOTIFICATION_CATEGORY_LOCAL;
                Scene.Notification.ScheduleLocalNotification(schedule);
            }
        }

        void Notification_TLEEnded()
        {
            // Without a player, nothing is scheduled.
            PlayerProfileComponent player = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
            if (Scene.Synchronization.IsClient && player != null)
            {
                if (player.IsFeatureUnlocked(PlayerProfileComponent.WorldMapFeatures.TLE))
                {
                    // Schedules one notification per active event, all under the same type. A null
                    // event returned by GetEvent is skipped by SetupTLEEndedNotification.
                    player.ActiveTles.ForEach(x => SetupTLEEndedNotification(x.GetEvent(Scene)));
                }
            }
        }

        /// <summary>
        /// NOTIF TLE ENDING
        /// </summary>
        void SetupRaidAboutToEndNotification(ClanComponent.RaidStatus raid)
        {
            // The end time comes from the gameplay's RaidDataComponent, and the raid's event
            // supplies only the text. The delay is the seconds from the commander timestamp to
            // EndDate, minus 3600, and it is scheduled only if positive. For example, 5400 s left
            // gives a delay of 1800, so it fires with an hour to go. It shares the TLE ending
            // type, so the foreground cancel clears it too.
            if(raid != null)
            {
                ForgottenCityEvent fraid = raid.GetEvent(Scene);
                RaidDataComponent RaidData = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<RaidDataComponent>();
                if (RaidData != null)
                {
                    if (fraid != null && !String.IsNullOrWhiteSpace(fraid.EndingNotificationText) && ((RaidData.EndDate - Scene.Commander.TimeStamp).TotalSeconds - RAID_ENDING_NOTIF_TIMELEFT > 0))
                    {
                        NotificationSchedule schedule = new NotificationSchedule();
                        schedule.Message = fraid.EndingNotificationText;
                        schedule.DelaySeconds = (int)((RaidData.EndDate - Scene.Commander.TimeStamp).TotalSeconds - RAID_ENDING_NOTIF_TIMELEFT);
                        schedule.Type = NOTIFICATION_TLE_ENDING;
                        schedule.Category = NOTIFICATION_CATEGORY_LOCAL;
                        Scene.Notification.ScheduleLocalNotification(schedule);
                    }
                }
            }
        }

        /// <summary>
        /// Same idea with a 6-hour lead: a TimeLeft of 30000 s gives a delay of 8400 s. Events with
        /// 6 hours or less left get no notification.
        /// </summary>
        void SetupTLEAboutToEndNotification(TrialOfChampionsEvent tle)
        {
            if (tle != null && !String.IsNullOrWhiteSpace(tle.EndingNotificationText) && ((tle.TimeLeft.TotalSeconds - TLE_ENDING_NOTIF_TIMELEFT) > 0))
            {
                NotificationSchedule schedule = new NotificationSchedule();
                schedule.Message = tle.EndingNotificationText;
                schedule.DelaySeconds = (int)(tle.TimeLeft.TotalSeconds - TLE_ENDING_NOTIF_TIMELEFT);
                schedule.Type = NOTIFICATION_TLE_ENDING;
                schedule.Category = NOTIFICATION_CATEGORY_LOCAL;
                Scene.Notification.ScheduleLocalNotification(schedule);
            }
        }

        void Notification_TLEAboutToEnd()
        {
            PlayerProfileComponent player = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
            if (Scene.Synchronization.IsClient && player != null)
            {
                ClanComponent ClanComponent = player.GetComponent<ClanComponent>();
                // Null-guards the clan and the raid manager. A null raid is ignored by
                // SetupRaidAboutToEndNotification.
                ClanComponent.RaidStatus theraid = ClanComponent != null && ClanComponent.ClanRaidManager != null ? ClanComponent.ClanRaidManager.ActiveRaid : null;
                // The raid notification is not gated on the TLE feature unlock; only the TLE loop
                // below is.
                SetupRaidAboutToEndNotification(theraid);

                if (player.IsFeatureUnlocked(PlayerProfileComponent.WorldMapFeatures.TLE))
                {
                    player.ActiveTles.ForEach(x => SetupTLEAboutToEndNotification(x.GetEvent(Scene)));
                }
            }
        }

        void Notification_DailyReward()
        {
        }

        /// <summary>
        /// Schedules a single notification for when the longest crafting job finishes, meaning all
        /// crafters are done. It is gated by the Training group.
        /// </summary>
        void Notification_AllCardsReady()
        {
            if (Scene.Synchronization.IsClient && AreNotificationEnabled(NOTIFICATION_GROUP_TRAINING))
            {
                float maxTime = GetCardReadyMaxTime();
                int randomDelay = 0;
                // A value of -1 from GetCardReadyMaxTime means no crafter is busy, so nothing is
                // scheduled. A value of 0 still schedules a notification with no delay.
                if (maxTime >= 0)
                {
                    NotificationSchedule schedule = new NotificationSchedule();
                    schedule.DelaySeconds = (int)maxTime + randomDelay;
                    schedule.Type = NOTIFICATION_CARDS_READY;
                    schedule.Category = NOTIFICATION_CATEGORY_LOCAL;
                    schedule.Message = LocalizationManager.ResolveStringId("notifications.Notification_CardCrafter");
                    Scene.Notification.ScheduleLocalNotification(schedule);
                }
            }
        }

        /// <summary>
        /// Same pattern as the crafting notification, using the training grounds' longest remaining
        /// time.
        /// </summary>
        void Notification_TrainingEnd()
        {
            if (Scene.Synchronization.IsClient && AreNotificationEnabled(NOTIFICATION_GROUP_TRAINING))
            {
                float maxTime = GetTrainingMaxTime();
                int randomDelay = 0;
                if (maxTime >= 0)
                {
                    NotificationSchedule schedule = new NotificationSchedule();
                    schedule.DelaySeconds = (int)maxTime + randomDelay;
                    schedule.Type = NOTIFICATION_TRAINING_END;
                    schedule.Category = NOTIFICATION_CATEGORY_LOCAL;
                    schedule.Message = LocalizationManager.ResolveStringId("notifications.Notification_TrainingComplete");
                    Scene.Notification.ScheduleLocalNotification(schedule);
                }
            }
        }

        /// <summary>
        /// Returns false when there is no player, so every gated notification is skipped until a
        /// player exists.
        /// </summary>
        private bool AreNotificationEnabled(string id)
        {
            var player = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
            if (player != null)
            {
                return player.IsNotificationGroupEnabled(id);
            }
            return false;
        }

        /// <summary>
        /// Unlike the other schedulers, this one has no client check; it depends only on the
        /// Resources group and on a LootChestsComponent being present.
        /// </summary>
        void Notification_LootChestExpiration()
        {
            if (AreNotificationEnabled(NOTIFICATION_GROUP_RESOURCES))
            {
                var lootChests = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<LootChestsComponent>() : null;

                if (lootChests != null)
                {
                    // Keeps chests whose time until expiration is at least the warning lead, then
                    // picks the one created earliest.
                    var lootChest = lootChests.Chests.Where(x => x.GetTimeUntilExpiration(Scene, lootChests.ExpirationDelay) >= lootChests.TimeRemainingBeforeNotification).MinByOrDefault(x => x.CreationTimeStamp);

                    if (lootChest != null)
                    {
                        // The delay is the time until expiration minus the warning lead, so the
                        // notification fires the lead time before expiry. A delay of exactly zero
                        // is not scheduled.
                        Ixtarex.Engine.Time time = lootChest.GetTimeUntilExpiration(Scene, lootChests.ExpirationDelay) - lootChests.TimeRemainingBeforeNotification;

                        if (time > Ixtarex.Engine.Time.Zero)
                        {
                            int randomDelay = 0;
                            NotificationSchedule schedule = new NotificationSchedule();
                            schedule.DelaySeconds = (int)time.Seconds + randomDelay;
                            schedule.Type = NOTIFICATION_LOOT_CHEST_EXPIRATION;
                            schedule.Category = NOTIFICATION_CATEGORY_LOCAL;
                            schedule.Message = LocalizationManager.FormatString("notifications.Notification_ExpiringChest", DateTimeUtil.FormatTime(time, true));
                            Scene.Notification.ScheduleLocalNotification(schedule);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the largest TimeUntilFull over every ResourceProductionComponent in the scene
        /// tree, or -1 when none has a value above -1.
        /// </summary>
        float GetResourceFullMaxDelay()
        {
            float maxDelay = -1f;

            IEnumerable<ResourceProductionComponent> resources = Scene.Root.AllComponents.OfType<ResourceProductionComponent>();
            foreach (var storage in resources)
            {
                float remainingTimeTillFull = storage.TimeUntilFull;
                if (remainingTimeTillFull > maxDelay)
                {
                    maxDelay = remainingTimeTillFull;
                }
            }
            return maxDelay;
        }

        float GetCardReadyMaxTime()
        {
			// Looks only at active crafters, through EnumerateActiveComponents, not the whole
			// tree. Idle crafters are ignored, so the result is -1 when nothing is crafting.
			IEnumerable<CardCrafterComponent> crafters = Scene.EnumerateActiveComponents<CardCrafterComponent>();
            float maxTime = -1f;
            foreach (var crafter in crafters)
            {
                if (crafter.Crafting)
                {
                    float leftTime = crafter.CraftingTimeRemaining.Seconds;
                    if (leftTime > maxTime)
                    {
                        maxTime = leftTime;
                    }
                }
            }

            return maxTime;
        }

        float GetTrainingMaxTime()
        {
			// Same maximum search over active training grounds that are training; -1 means none
			// are.
			IEnumerable<TrainingGroundComponent> trainingGrounds = Scene.EnumerateActiveComponents<TrainingGroundComponent>();
            float maxTime = -1f;
            foreach (var ground in trainingGrounds)
            {
                if (ground.InTraining)
                {
                    float leftTime = ground.TrainingTimeRemaining.Seconds;
                    if (leftTime > maxTime)
                    {
                        maxTime = leftTime;
                    }
                }
            }

            return maxTime;
        }

        /// <summary>
        /// Keeps two entries in the player's ActivityFeedFromPN list in step with current timers:
        /// resource-full and training-complete. For each one, every entry whose header contains the
        /// key gets the timestamp commander time plus delay, and a new entry is added only if none
        /// matched. When a delay is negative, that section is skipped and existing entries keep
        /// their old timestamps.
        /// </summary>
        public void UpdateActivityFeedPN()
        {
            var playerProfile = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
            var activityPN = playerProfile.ActivityFeedFromPN;

            float maxDelay = GetResourceFullMaxDelay();
            bool foundSameNotification = false;
            if (maxDelay >= 0)
            {
                foreach (var act in activityPN)
                {
                    var activity = act;
                    // Matching uses Contains on the key without a prefix, so entries with the
                    // "gamePortal." or "notifications." prefix both match.
                    if (activity.ActivityPNInfo.Header.Contains("Notification_ResourceFull"))
                    {
                        foundSameNotification = true;
                        activity.ActivityPNInfo.TimeStamp = Scene.Commander.TimeStamp.AddSeconds(maxDelay);
                    }
                }

                if (!foundSameNotification)
                {
                    var activity = new PlayerProfileComponent.Activity();
                    activity.ActivityPNInfo = new PlayerProfileComponent.Activity.ActivityFromPNInfo();
                    activity.ActivityPNInfo.Header = "gamePortal.Notification_ResourceFull";
                    activity.ActivityPNInfo.Description = "gamePortal.Notification_ResourceFull";
                    activity.ActivityPNInfo.TimeStamp = Scene.Commander.TimeStamp.AddSeconds(maxDelay);
                    activityPN.Add(activity);
                }
            }

            float maxTrainingTime = GetTrainingMaxTime();
            foundSameNotification = false;
            if (maxTrainingTime >= 0)
            {
                foreach (var act in activityPN)
                {
                    var activity = act;
                    if (activity.ActivityPNInfo.Header.Contains("Notification_TrainingComplete"))
                    {
                        foundSameNotification = true;
                        // Training time is cast to whole seconds before AddSeconds, while the
                        // resource entry uses the float delay.
                        activity.ActivityPNInfo.TimeStamp = Scene.Commander.TimeStamp.AddSeconds((int)maxTrainingTime);
                    }
                }

                if (!foundSameNotification)
                {
                    var activity = new PlayerProfileComponent.Activity();
                    activity.ActivityPNInfo = new PlayerProfileComponent.Activity.ActivityFromPNInfo();
                    activity.ActivityPNInfo.Header = "notifications.Notification_TrainingComplete";
                    activity.ActivityPNInfo.Description = "notifications.Notification_TrainingComplete";
                    activity.ActivityPNInfo.TimeStamp = Scene.Commander.TimeStamp.AddSeconds((int)maxTrainingTime);
                    activityPN.Add(activity);
                }
            }
        }

        public void FillSaveRequest(ref GamePortalRequest request)
        {
            // Sends the longest resource-full delay as a string. It is -1 when there are no
            // producers.
            request.AddArgument("ResourceDelay", GetResourceFullMaxDelay().ToString());
        }

        public void CheatCheckForGameUpdate()
        {
            CheckForGameVersionUpdate();
        }

        public void CheckForGameVersionUpdate()
        {
            // The CRM returns a native string. It is converted to a managed string and parsed
            // before DestroyNativeString releases it, so the destroy call must stay after the
            // conversion.
            IntPtr crmReturnVal = Scene.CRM.CheckForGameVersionUpdate();
            string returnString = MoreMarshal.NativeStringToString(crmReturnVal);
            JsonValue updateInfo = JsonValue.FromJSONString(returnString);
            MoreMarshal.DestroyNativeString(crmReturnVal);

            // A missing "doUpdate" key counts as no update.
            bool update = updateInfo.SafeGetValue<bool>("doUpdate", false);

            if (update)
            {
                Notification_VersionUpdate(updateInfo);
            }
        }

        private void Notification_VersionUpdate(JsonValue updateInfo)
        {
            if (Scene.Synchronization.IsClient)
            {
                // The delay is 0 during the 9:00–14:00 local window, and otherwise pushes the
                // notification to the next 10:00.
                int randomDelay = GetLocalTimeSecondsConstraintOffset(DateTime.Now);
                NotificationSchedule schedule = new NotificationSchedule();
                schedule.DelaySeconds = randomDelay;
                schedule.Type = NOTIFICATION_VERSION_UPDATE;
                // The text comes from the "message" key, which is resolved as a string id; null is
                // passed when the key is missing.
                schedule.Message = LocalizationManager.ResolveStringId(updateInfo.SafeGetValue<string>("message", null));
                Scene.Notification.ScheduleLocalNotification(schedule);
            }
        }

        /// <summary>
        /// Only runs once the tutorial is completed. The thread sleeps 500 ms, then the categories
        /// are enabled before any notification is scheduled. Each scheduler applies its own client
        /// and group checks.
        /// </summary>
        void Application_EnterBackground()
        {
            ProfileComponent client = Scene.GetGlobalComponent<ProfileComponent>();
            if (client.TutorialCompleted)
            {
                System.Threading.Thread.Sleep(500);
                Scene.Notification.EnableNotificationCategory("resource_pn"); // Note that resource_pn category only exists on iOS
                Scene.Notification.EnableNotificationCategory(NOTIFICATION_CATEGORY_LOCAL);
                Notification_ConnectionReminder();
                Notification_AllCardsReady();
                Notification_TrainingEnd();
                Notification_DailyReward();
                Notification_BuildingComplete();
                Notification_LootChestExpiration();

                var player = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
                // Both time-limited event notifications, including the raid one, are gated by the
                // TLE group.
                if (AreNotificationEnabled(NOTIFICATION_GROUP_TLE))
                {
                    Notification_TLEEnded();
                    Notification_TLEAboutToEnd();
                }
            }
        }

        /// <summary>
        /// Mirrors the background handler: it disables the categories and cancels every scheduled
        /// type, including building-finish. The cancelling happens only after the tutorial, but the
        /// badge count is reset every time.
        /// </summary>
        void Application_EnterForeground(bool isEnterForeground)
        {
            ProfileComponent client = Scene.GetGlobalComponent<ProfileComponent>();
            if (client.TutorialCompleted)
            {
                System.Threading.Thread.Sleep(500);
                Scene.Notification.DisableNotificationCategory("resource_pn"); // Note that resource_pn category only exists on iOS
                Scene.Notification.DisableNotificationCategory(NOTIFICATION_CATEGORY_LOCAL);
                Scene.Notification.CancelLocalNotification(NOTIFICATION_TRAINING_END);
                Scene.Notification.CancelLocalNotification(NOTIFICATION_CARDS_READY);
                Scene.Notification.CancelLocalNotification(NOTIFICATION_TLE_ENDING);
                Scene.Notification.CancelLocalNotification(NOTIFICATION_TLE_ENDED);
                Scene.Notification.CancelLocalNotification(NOTIFICATION_LOOT_CHEST_EXPIRATION);
                Scene.Notification.CancelLocalNotification(NOTIFICATION_BUILDING_FINISH);
            }

            Scene.Notification.SetIconBadgeNumber(0);
        }

        private void QAAutomation_PopulateNotificationList()
        {
            // Each anonymous object lists a notification type, its category and its display text.
            // The array is serialized to JSON and handed to the QA automation hook.
            var strings = new object[]
            {
                new { Name = NOTIFICATION_TRAINING_END, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = Ixtarex.Engine.LocalizationManager.ResolveStringId("notifications.Notification_TrainingComplete") },
                new { Name = NOTIFICATION_DAILY_REWARD, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = Ixtarex.Engine.LocalizationManager.ResolveStringId("notifications.Notification_DailyReward_01") },
                new { Name = NOTIFICATION_CARDS_READY, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = Ixtarex.Engine.LocalizationManager.ResolveStringId("notifications.Notification_CardCrafter") },
                new { Name = NOTIFICATION_CONNECTION_REMINDER_1DAY, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = Ixtarex.Engine.LocalizationManager.ResolveStringId("notifications.Notification_ConnectionReminder_01") },
                new { Name = NOTIFICATION_CONNECTION_REMINDER_3DAY, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = Ixtarex.Engine.LocalizationManager.ResolveStringId("notifications.Notification_ConnectionReminder_04") },
                new { Name = NOTIFICATION_CONNECTION_REMINDER_1MONTH, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = Ixtarex.Engine.LocalizationManager.ResolveStringId("notifications.Notification_ConnectionReminder1month") },
                new { Name = NOTIFICATION_VERSION_UPDATE, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = "Update version" },
                new { Name = NOTIFICATION_BOOSTER_END, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = Ixtarex.Engine.LocalizationManager.ResolveStringId("notifications.ReduceTimerName") },
                new { Name = NOTIFICATION_SKIPCOST_END, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = Ixtarex.Engine.LocalizationManager.ResolveStringId("notifications.ReduceInstaName") },
                new { Name = NOTIFICATION_INSTANTBUILD_END, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = Ixtarex.Engine.LocalizationManager.ResolveStringId("notifications.ReduceSkipName") },
                new { Name = NOTIFICATION_TLE_ENDED, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = "Tle ended" },
                new { Name = NOTIFICATION_TLE_ENDING, Category = NOTIFICATION_CATEGORY_LOCAL, Translation = "Tle ending" },
            };

            string notificationsList = new JsonValue(strings).ToString();
            Scene.QAAutomation.SetMethodInfoData(notificationsList);
        }

        /// <summary>
        /// Once ads are active and the component reports a known age (not -1), the handler detaches
        /// itself, so it stops reacting after the age is set.
        /// </summary>
        void AdsProfileComponent_OnAgeChanged(object sender, AdsProfileComponent.AgeChangedArgs args)
        {
            if (Scene.CRM.AdsActive())
            {
                AdsProfileComponent component = GetComponent<AdsProfileComponent>();
                if (component != null && component.Age != -1)
                {
                    component.OnAgeChanged -= AdsProfileComponent_OnAgeChanged;
                }
            }
        }

        void Scene_loadedScene(object sender, EventArgs e)
        {
            if (Scene.Synchronization.IsClient)
            {
                // Detaches itself first, so a client runs this once per scene load. On non-client
                // scenes the handler stays attached until OnStop.
                Scene.LoadedScene -= Scene_loadedScene;
                CheckForGameVersionUpdate();

                // The age handler is attached only when ads are active and an AdsProfileComponent
                // is on this entity.
                if(Scene.CRM.AdsActive())
                {
                    AdsProfileComponent component = GetComponent<AdsProfileComponent>();
                    if (component != null)
                    {
                        component.OnAgeChanged += AdsProfileComponent_OnAgeChanged;
                    }
                }

                Scene.Notification.RegisterForRemoteNotifications();
            }
        }
    }
}
