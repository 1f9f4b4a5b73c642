/*
 * Declares the event payloads and progress records nested in the player profile component. These
 * cover chapter, tutorial, naming, reward, card and level-up events, plus per-map, challenge-map
 * and neutral PVE state. ActiveTleStatus follows a player through a time-limited trial event by
 * using its progression as an index into the event's tiers. GetNextMap resolves the event through
 * the scene's event registry, then asks the gameplay maps component for that tier's map file.
 * Progression changes only through SetProgression, which also flags the event as started, while
 * Reset zeroes progress and data but keeps the started and seen flags.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    internal partial class PlayerProfileComponent : PropertyTableComponent
    {
        #region EventArgs
        public class ChapterFinishedArgs : EventArgs
        {
            public int FinishedChapter { get; set; }

        }

        /// <summary>
        /// Holds one player's state for a single trial event, keyed by EventId so the live event
        /// can be looked up again later rather than held directly.
        /// </summary>
        public class ActiveTleStatus
        {
            public string EventId { get; private set; }

            public int Revision { get; set; }

            public DateTime EndDate { get; set; }

            public bool WasStarted { get; private set; }

            public bool WasSeen { get; set; }

            public int Progression { get; private set; }

            public int Attempts { get; set; }

            public int CompletionThreshold { get; private set; }

            public Dictionary<string, string> Data { get; set; }

            public int PreviousProgressionShown { get; set; }

            /// <summary>
            /// Delegates with no event and a threshold of 0, so EventId is empty, and IsCompleted
            /// reads true until progression moves off 0.
            /// </summary>
            public ActiveTleStatus() : this(null, 0) { }

            public ActiveTleStatus(TrialOfChampionsEvent tle, int completionThreshold)
            {
                WasStarted = false;
                Progression = 0;
                // With no event, Revision stays 0 and EndDate stays default(DateTime), and EventId
                // becomes an empty string rather than null for later lookups.
                if (tle != null)
                {
                    EventId = tle.Id;
                    Revision = tle.Revision;
                    EndDate = tle.EndDate;
                }
                else
                {
                    EventId = "";
                }

                CompletionThreshold = completionThreshold;
                Data = new Dictionary<string, string>();
            }

            /// <summary>
            /// Accepts any value without a range check. Reporting progression is the other way
            /// WasStarted becomes true besides SetStarted.
            /// </summary>
            public void SetProgression(int newProgression)
            {
                Progression = newProgression;
                WasStarted = true;
            }

            public void SetStarted()
            {
                WasStarted = true;
            }

            /// <summary>
            /// Clears progress and custom data only, and WasStarted, WasSeen, Attempts and
            /// PreviousProgressionShown keep their values.
            /// </summary>
            public void Reset()
            {
                Progression = 0;
                Data.Clear();
            }

            /// <summary>
            /// Progression is a zero-based tier index. With three tiers, progression 2 reads
            /// Tiers[2] and progression 3 returns null. Null is also returned when the event isn't
            /// found, has no tiers, or the tier's mission has no registered map.
            /// </summary>
            public string GetNextMap(Scene scene)
            {
                TrialOfChampionsEvent tle = GetEvent(scene);
                if (tle != null && tle.Tiers.Count > 0 && Progression >= 0 && Progression < tle.Tiers.Count)
                {
                    TrialOfChampionsEvent.Tier tier = tle.Tiers[Progression];
                    SinglePlayerMapsComponent.TleMapInfo tleMap = GameplaySceneExtentions.GetGameplay(scene).GetComponent<SinglePlayerMapsComponent>().GetTleMap(tier.Mission);
                    if (tleMap != null) return tleMap.TleMapFile;
                }
                return null;
            }

            public TrialOfChampionsEvent GetEvent(Scene scene)
            {
                return scene.TimeLimitedEvents.GetEventById<TrialOfChampionsEvent>(EventId);
            }

            /// <summary>
            /// An exact match only: with a threshold of 5, a progression of 6 reports false.
            /// </summary>
            public bool IsCompleted { get { return Progression == CompletionThreshold; } }
        }

        public partial class Activity : ICloneable
        {
            public partial class ActivityFromPNInfo
            {
                public string Description { get; set; }
            }

        }

        public class TemporarySession
        {
            public TemporarySession(DateTime sessionStart, DateTime sessionEnd, DateTime currentSessionStart)
            {
                SessionStart = sessionStart;
                SessionEnd = sessionEnd;
                CurrentSessionStart = currentSessionStart;
            }

            [DoNotSerialize]
            public DateTime SessionStart { get; set; }
            [DoNotSerialize]
            public DateTime SessionEnd { get; set; }
            [DoNotSerialize]
            public DateTime CurrentSessionStart { get; set; }
        }

        public class ActivityFeedRewardCollectedArgs : EventArgs
        {
            public List<Reward> Rewards { get; set; }
        }

        public class NeutralPVEInfo
        {
            public int Position { get; set; }
            public int KeepLevel { get; set; }
            public int Attempts { get; set; }
            public bool HasJustBeenDestroyed { get; set; }
            public DateTime DestroyedExpirationDate { get; set; }
        }

        public class TutorialStepReachEventsArgs : EventArgs
        {
            public int LastStep { get; set; }
        }

        public class ChapterMapViewOpened : EventArgs
        {
            public int ChapterID { get; set; }
        }

        public class TLEArgs : EventArgs
        {
            public TrialOfChampionsEvent TLE { get; set; }
            public List<Reward> Rewards { get; set; }
            public int Milestone { get; set; }
        }

        public class JokerCardArgs : CardCraftingEventArgs
        {
            public List<CurrencyAmount> Paid { get; set; }

            public string CardTrackingId { get; set; }

            public int CardAmount { get; set; }
            public int CardLevel { get; set; }
            public string CardId { get; set; }
        }

        public class ChapterMissionEventArgs : EventArgs
        {
            public int Chapter { get; set; }
            public int Mission { get; set; }
        }

        public class PlayerNameSetArgs : EventArgs
        {
            public string OldName { get; private set; }
            public string NewName { get; private set; }
            public CurrencyAmount Cost { get; private set; }

            /// <summary>
            /// The new name comes before the old one in the parameter list, the reverse of the
            /// property order, so callers must pass them in this order.
            /// </summary>
            public PlayerNameSetArgs(string newName, string oldName, CurrencyAmount cost)
            {
                NewName = newName;
                OldName = oldName;
                Cost = cost;
            }
        }

        /// <summary>
        /// Not derived from EventArgs, and LevelUpEventArgs extends it with the gems granted on the
        /// level change.
        /// </summary>
        public class ProgressEventArgs
        {
            public int OldValue { get; set; }

            public int NewValue { get; set; }

            public bool DelayAnimation { get; set; }
        }

        public class XpResource
        {
            /// <summary>
            /// Browsable(false) hides this location from property grids that honour
            /// System.ComponentModel attributes.
            /// </summary>
            [PassCheckSum, DoNotSerialize, System.ComponentModel.Browsable(false)]
            public Vector2 HudLocation { get; set; }

            public int Count { get; set; }

            public int CountPerParticle { get; set; }

            public int MaxParticleCount { get; set; }

            public Template Particle { get; set; }

            public float ParticleSpawnInterval { get; set; }

            [Sound()]
            public string XpParticleSound { get; set; }
        }

        public class LevelUpEventArgs : ProgressEventArgs
        {
            public int RewardedGems { get; set; }
        }

        public class WorldMapFeatureUnlockedEventArgs : EventArgs
        {
            private WorldMapFeatures feature;
            /// <summary>
            /// Exposes the unlocked feature as the enum member's name string rather than as the
            /// enum value itself.
            /// </summary>
            public string Feature { get { return feature.ToString(); } }

            public WorldMapFeatureUnlockedEventArgs(WorldMapFeatures unlockedFeature)
            {
                feature = unlockedFeature;
            }
        }

        #endregion

        #region Inner classes
        public class MapProgression
        {
            public MapProgression()
            {
                Won = false;
                Stars = 0;
                Score = 0;
                Attempts = 0;
                // A new record starts with four zero counters, so indexes 0 through 3 are valid
                // before anything is collected.
                CollectedResource = new List<int>() { 0, 0, 0, 0 };
                HasRemainingResources = true;
            }
            public bool Won { get; set; }

            public int Stars { get; set; }

            public int Score { get; set; }

            public int Attempts { get; set; }

            public List<int> CollectedResource { get; set; }
            public bool HasRemainingResources { get; set; }
        }

        /// <summary>
        /// The constructor sets IsNew to true and UnlockTimestamp to DateTime.MinValue, while Won
        /// and Attempts keep their defaults of false and 0.
        /// </summary>
        public class ChallengeMapProgression
        {
            public ChallengeMapProgression()
            {
                IsNew = true;
                UnlockTimestamp = DateTime.MinValue;
            }

            public bool Won { get; set; }

            public DateTime UnlockTimestamp { get; set; }

            public bool IsNew { get; set; }

            public int Attempts { get; set; }
        }
        #endregion
    }
}
