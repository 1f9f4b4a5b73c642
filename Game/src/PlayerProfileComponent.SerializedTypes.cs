using Ixtarex.Engine;
using Ixtarex.Sequences;
using JsonFx.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    #region Object Serialized
    /// <summary>
    /// This data object is stored in the RMS and is sent to the server when syncing changes.
    /// </summary>
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Meta/Player Profile", false)]
    [Scriptable]
    partial class PlayerProfileComponent : PropertyTableComponent
    {
        /*
        * The value to indicate when "SKIP" is activated to go straight to the end of the tutorial
        * Your tutorial defines need to use this value when you reach the end (the last step before notification and gotham), so we know where
        * the player is in the tutorial if they own the hero we use for it already.
        * */
        private static readonly int finalTutorialStep = 99;

        //We have virtual properties instead of real properties so these trackers are serialized for the player
        //and can be given to the server with a Push transaction during sync

        public class Tracker
        {
            public class Entry
            {
                public DateTime Date { get; set; }
                public int Cpt { get; set; }

                public Entry() { }
                public Entry(DateTime date, int cpt)
                {
                    Date = date;
                    Cpt = cpt;
                }
            }

            public List<Entry> __Entries { get; private set; }
            Scene scene = null;

            public Tracker()
            {
                __Entries = new List<Entry>();
            }

            int GetEntryCount(TimeSpan timespan)
            {
                if (scene != null)
                {
                    // An entry counts when its age is at most the window, so an entry exactly one
                    // day old still counts toward LastDay.
                    var list = __Entries.Where(x => scene.Commander.TimeStamp - x.Date <= timespan);
                    int n = 0;
                    foreach (var x in list)
                    {
                        n += x.Cpt;
                    }
                    return n;
                }
                // Before OnStart has set the scene, every window reports zero.
                return 0;
            }

            public int LastDay
            {
                get
                {
                    return GetEntryCount(new TimeSpan(1, 0, 0, 0));
                }
            }

            public int LastWeek
            {
                get
                {
                    return GetEntryCount(new TimeSpan(7, 0, 0, 0));
                }
            }

            public int LastMonth
            {
                get
                {
                    // The month window uses maxActivityFeedActivities as a number of days, the
                    // same bound that Cleanup uses to drop entries.
                    return GetEntryCount(new TimeSpan(maxActivityFeedActivities, 0, 0, 0));
                }
            }

            //Look through our list and remove any that typically aren't needed anymore
            public void Cleanup()
            {
                // Entries older than the month window are dropped first. Without a scene set
                // through OnStart this line throws, since scene is only assigned there.
                __Entries.RemoveAll(x => scene.Commander.TimeStamp - x.Date > new TimeSpan(maxActivityFeedActivities, 0, 0, 0));
                //Get the stats we are actively updating first
                var last24HEntries = __Entries.Where(x => scene.Commander.TimeStamp - x.Date <= new TimeSpan(1, 0, 0, 0)).ToList();
                //Get rid of all the soon to expire entries
                __Entries.RemoveAll(x => last24HEntries.Contains(x));

                //Aggregate these entries so they take up less space (operations take place on device time)
                var groups = __Entries.GroupBy(x => x.Date.Date, x => x);
                var list = new List<Entry>();
                foreach (var g in groups)
                {
                    // Older entries collapse to one entry per calendar day that carries the summed
                    // count. For example, entries of 2 and 3 on the same day become a single entry
                    // of 5, stamped with the date of the last entry in that group.
                    list.Add(new Entry(g.Last().Date, g.Sum(x => x.Cpt)));
                }
                __Entries = list;
                // The recent entries go back in after the merged ones, so the list ends up as
                // aggregated older days followed by the untouched last-24-hour entries.
                __Entries.AddRange(last24HEntries);
            }

            public void Register(int i = 1)
            {
                if (scene != null)
                {
                    // Without a scene the registration is silently dropped, so counts made before
                    // OnStart are lost.
                    __Entries.Add(new Entry(scene.Commander.TimeStamp, i));
                }
            }

            public void Clear()
            {
                __Entries.Clear();
            }

            public void OnStart(Scene s)
            {
                scene = s;
            }
        }

        //These are the counts for fights that we have won for each of these characters/pets. This tracks progress
        //for the kingdom leader bonus objectives.
        public int HeroSkeletonPrinceKuhlahnNumberOfVictory { get; set; }
        public int HeroDragonHunterNumberOfVictory { get; set; }
        public int HeroCaptainMandrazoNumberOfVictory { get; set; }
        public int HeroWaterElementalAquamageSirenaNumberOfVictory { get; set; }
        public int HeroTigerGeruNumberOfVictory { get; set; }

        public int SpiritRockBeastCarnachNumberOfVictory { get; set; }
        public int SpiritStagCernaugaNumberOfVictory { get; set; }
        public int SpiritRedDrakeOrindaNumberOfVictory { get; set; }
        public int SpiritWindDragonShenlongNumberOfVictory { get; set; }
        public int SpiritLightUnicornLuxerosNumberOfVictory { get; set; }
        public int SpiritDarkBloodWolfFenrisNumberOfVictory { get; set; }

        public int NumberOfLivePvPWon { get; set; }
        public int NumberOfLivePvPLost { get; set; }
        public int NumberOfLivePvPPlayed
        {
            get
            {
                // The played count is derived from the won and lost counts, so it is always their
                // sum and has no storage of its own.
                return NumberOfLivePvPWon + NumberOfLivePvPLost;
            }
        }

        public int NumberOfLivePvPAttackWon { get; set; }
        public int NumberOfLivePvPAttackLost { get; set; }
        public int NumberOfLivePvPDefenseWon { get; set; }
        public int NumberOfLivePvPDefenseLost { get; set; }

        /// <summary>
        /// The last known map piece count the player had. This is for instant app fetch to show data faster.
        /// </summary>
        public int LastKnownMapPieces { get; set; }
        /// <summary>
        /// The player level when the player purchased a kingdom level. We trigger the logic G449-56590 based on this comparison.
        /// If it doesn't exists, it doesn't matter because it means the player didn't pass the kingdom level step.
        /// Also when the player buys a kingdom level boost we always complete pending bonus objectives.
        /// </summary>
        public int BoostedKingdomLevelPurchased { get; set; }

        #endregion
        #region RateMe

        //This component handles the logic for notifying players when they might be suitable for a Store location rating
        //It implements the OnResumeGame command logic to try to trigger based on whether it has been awhile since they visited (12 hours)
        //A class like this should be created for any other stores we support for the game. Review the Rating UI class to see how
        //the rating notification process works.
        public class Rating
        {
            [DoNotSerialize]
            public Scene Scene { get; set; }

            [DoNotSerialize]
            public bool IsRating
            {
                get
                {
                    return isRating;
                }
                set
                {
                    isRating = value;
                    // Setting IsRating also records the input time, and _OnResumeGame measures
                    // from that time. Scene must be set before this setter runs.
                    LastInputTime = Scene.Commander.TimeStamp;
                }
            }
            public bool Enabled { get; set; }

            public DateTime LastInputTime { get; private set; }
            public DateTime LastRateTime { get; private set; }
            public string LastRatedVersion { get; private set; }

            int delay = -1;
            bool isRating = false;

            public Rating()
            {
                //Make the rating feature active
                Enabled = true;
            }

            //This update method is more more simple than the scheduler and is of fixed time
            //If we needed to insert more precise scheduling then we would likely want to do something more
            //like the scheduler.
            public void Update()
            {
                // delay at -1 means idle. Each Update lowers it by one and fires at zero, so a
                // value of 3 fires on the third Update. After that it stays at 0 and is never
                // decremented again, so later TryTrigger calls no longer start a new countdown.
                if (delay != -1 && --delay == 0)
                {
                    Trigger();
                }
            }

            public void TryTrigger()
            {
                if (Scene == null)
                {
                    return;
                }
                if (Enabled == true)
                {
                    var diffA = Scene.Commander.TimeStamp - LastInputTime;
                    var diffR = Scene.Commander.TimeStamp - LastRateTime;
                    // The && binds tighter than ||, so a prompt is allowed when there has never
                    // been a rating, or when the client id differs from the rated one and more
                    // than 180 days have passed since the last rating.
                    if (string.IsNullOrEmpty(LastRatedVersion) || LastRatedVersion != Scene.CRM.GetClientId() && diffR.TotalDays > 180)
                    {
                        // A countdown that is already running is not restarted, and the prompt
                        // needs more than 12 hours since the last rating input.
                        if (delay == -1 && diffA.TotalHours > 12)
                        {
                            delay = 3;//Wait a few seconds to trigger
                        }
                    }
                }
            }

            private void Trigger()
            {
                // The popup is only queued on the client.
                if (Scene.Synchronization.IsClient)
                {
                    var profile = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
                    UnlockNotificationComponent unlockNotif = profile.GetComponent<UnlockNotificationComponent>();
                    unlockNotif.QueueSerializablePopup("SHOW_RATE_ME_POPUP", UnlockNotificationComponent.PopupPriority.RateMe, new Dictionary<string, object>());
                }
            }

            //Automatically called when a Store resume suspend occurs
            public void _OnResumeGame()
            {
                if (IsRating)
                {
                    isRating = false;
                    var diffI = Scene.Commander.TimeStamp - LastInputTime;
                    // A resume less than 10 minutes after the rating input counts as a completed
                    // rating. LastRateTime takes the input time, not the resume time.
                    if (diffI.TotalMinutes < 10)
                    {
                        LastRatedVersion = Scene.CRM.ClientId;
                        LastRateTime = LastInputTime;
                    }
                }
            }
        }
        #endregion
        #region Live
        public class Opponent
        {
            public Opponent()
            {
                Position = -1;
            }

            public Opponent(Dictionary<string, object> opponent, DateTime timestamp)
            {
                // The missing keys default to 0 or an empty string. The casts expect boxed int
                // values, so a value of any other numeric type throws.
                PlayerLevel = opponent.ContainsKey("PlayerLevel") ? (int)opponent["PlayerLevel"] : 0;
                KeepLevel = opponent.ContainsKey("KeepLevel") ? (int)opponent["KeepLevel"] : 0;
                Medals = opponent.ContainsKey("Medals") ? (int)opponent["Medals"] : 0;
                Name = opponent.ContainsKey("DisplayName") ? opponent["DisplayName"].ToString() : "";
                Credential = opponent.ContainsKey("credential") ? opponent["credential"].ToString() : "";
                // -1 marks an opponent that has no position yet, which matches the parameterless
                // constructor.
                Position = -1;
                ExpirationDate = timestamp;

                DestroyedExpirationDate = new DateTime();
                HasJustBeenDestroyed = false;
            }

            public int PlayerLevel { get; set; }
            public int KeepLevel { get; set; }
            public int Medals { get; set; }
            public string Name { get; set; }
            public string Credential { get; set; }
            public int Attempts { get; set; }
            public List<int> LootableResources { get; set; }
            public int Position { get; set; }

            public DateTime ExpirationDate { get; set; }

            public bool HasJustBeenDestroyed { get; set; }
            public DateTime DestroyedExpirationDate { get; set; }
        }

        public class IAPRewardsCollectedArgs : EventArgs
        {
            public List<Reward> Rewards { get; set; }
        }

        #endregion
        #region Activity
        public partial class Activity : ICloneable
        {
            public Activity()
            {
                InitActivity();
            }

            void InitActivity()
            {
                Army = new List<Unit>();
                // The looted resources start as four slots, all at zero.
                LootedResources = new List<int>() { 0, 0, 0, 0 };
                Rewards = new List<Reward>();
                RewardsClaimed = false;
                RevengeCompleted = false;
                Seen = false;
            }

            string attackerName;
            public string AttackerName
            {
                get
                {
                    return attackerName;
                }
                set
                {
                    attackerName = value;
                    // Names longer than 16 characters are cut down to their first 16. A null value
                    // throws here.
                    if (attackerName.Length > 16)
                    {
                        attackerName = attackerName.Substring(0, 16);
                    }

                }
            }
            public string AttackerCredential { get; set; }
            public int AttackerXP { get; set; }
            public int AttackerMedals { get; set; }
            public int AttackerKeepLevel { get; set; }
            public int AttackerVIPLevel { get; set; }
            public Unit Hero { get; set; }
            public Unit Pet { get; set; }
            public List<Unit> Army { get; set; }

            public int CardsNumber { get; set; }
            public int CardsLevel { get; set; }

            public bool DefenseSuccessful { get; set; }
            public DateTime MomentOfAttack { get; set; }
            public DateTime AttackEndDate { get; set; }
            public List<int> LootedResources { get; set; }

            public int Medals { get; set; }
            public int Stars { get; set; }
            public int Attempts { get; set; }

            public List<Reward> Rewards { get; set; }

            public bool RewardsClaimed { get; set; }
            public bool RevengeCompleted { get; set; }

            public bool AttackWasARevenge { get; set; }

            /// <summary>
            /// Indicates whether this attack was made against a friend or not. This is used by the friend list to find
            /// all the friends defenses against us to offer revenge.
            /// </summary>
            public bool AttackWasFriendly { get; set; }

            public bool Seen { get; set; }
            // When a Press Notification arrives from GameCenter, we store its ID in Activity
            [PassCheckSum]
            public string ReplayKey { get; set; }

            public int ReplayVersion { get; set; }

            public int ProfileVersion { get; set; }

            public ActivityFromPNInfo ActivityPNInfo { get; set; }

            /// <summary>
            /// This constructor is there to make a copy of an activity which comes from a Push Notification
            /// </summary>
            private Activity(Activity other)
            {
                // The copy keeps only the push notification header, description and timestamp, and
                // the attacker's identity. The other fields come back to their defaults.
                ActivityPNInfo = new ActivityFromPNInfo();
                // The source must carry ActivityPNInfo, or this line throws.
                ActivityPNInfo.Description = other.ActivityPNInfo.Description;
                ActivityPNInfo.Header = other.ActivityPNInfo.Header;
                ActivityPNInfo.TimeStamp = other.ActivityPNInfo.TimeStamp;

                // Copy actiivty data based on information coming from push notification
                this.CompleteDefaultActivityInfo(other);
            }

            /// <summary>
            /// This function is used to store information from activity.
            /// Use to keep trace of data for activities coming from push notification. The id of Push message is stored in the replay key
            /// and will be used to delete the activity if the replay does not exist on server
            /// </summary>
            /// <param name="other"></param>
            private void CompleteDefaultActivityInfo(Activity other)
            {
                // InitActivity runs before the copy, so the lists are fresh and empty instead of
                // shared with the source activity.
                InitActivity();

                AttackerName = other.AttackerName;
                AttackerCredential = other.AttackerCredential;

                // Hero and Pet are constructed by an event, we initialize them to prevent NullReferenceException at unserialization
                if (other.Hero != null)
                {
                    // Only an empty Unit is created, which marks that a hero was present. The
                    // source's hero data is not carried over.
                    Hero = new Unit();
                }
                if (other.Pet != null)
                {
                    Pet = new Unit();
                }
            }

            /// <summary>
            /// object interface to clone the Activity, it is used for the memory cleaning serialization
            /// </summary>
            /// <returns></returns>
            public object Clone()
            {
                // The clone is a reduced copy of this activity and not a full one, because the
                // private constructor copies only the push notification fields.
                return new Activity(this);
            }

            public class Unit
            {
                public int ID { get; set; }
                public string SkinID { get; set; }
                public int Level { get; set; }
                public int Quantity { get; set; }
                public int Killed { get; set; }

                public Unit()
                {
                    // SkinID starts as an empty string instead of null.
                    SkinID = "";
                }
            }
            public partial class ActivityFromPNInfo
            {
                public DateTime TimeStamp { get; set; }
                public string Header { get; set; }
            }
        }
        #endregion
    }
}
