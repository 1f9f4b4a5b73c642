/*
 * Holds the attack component's events, settings, battle-result fields and per-battle counters, and
 * puts its phase logic in the CurrentBattlePhase setter. When the phase changes, the setter clears
 * the timer of the phase being left and starts the timer of the new one. It also records tracking
 * and replay markers, raises the battle-start event, and, for results, computes or defers the
 * outcome and syncs it between server and duel clients. Each public event uses the same lock-free
 * add/remove loop over a private delegate field. The constructor seeds default tuning values, and
 * OnCreate runs the base setup before pre-pooling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game
{
    // Phases-related component. Indicates if it's the time for preparation, battle, or result screen
    internal partial class AttackPhaseComponent : Component
    {
        #region Serializable Properties

        [Scriptable]
        public event EventHandler<EventArgs> OnDefendingUnitDeath
        {
            add
            {
                // Lock-free subscribe: take a snapshot of the delegate, build a new combined
                // delegate, and let CompareExchange store it only if the field still equals the
                // snapshot. If another thread changed the field in between, CompareExchange
                // returns that newer value and the loop retries with it. No subscription is lost
                // and no lock is taken.
                EventHandler<EventArgs> previousEvent = onDefendingUnitDeath;
                EventHandler<EventArgs> newEvent;
                do
                {
                    newEvent = previousEvent;

                    // Delegates are immutable, so Combine returns a new invocation list. With a
                    // null field it returns just the added handler.
                    EventHandler<EventArgs> combinedEvent = (EventHandler<EventArgs>)Delegate.Combine(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onDefendingUnitDeath, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
            remove
            {
                // Unsubscribe uses the same compare-and-swap retry as add. Remove returns null
                // once the last handler is gone, which makes the field null again.
                EventHandler<EventArgs> previousEvent = onDefendingUnitDeath;
                EventHandler<EventArgs> newEvent;
                do
                {
                    newEvent = previousEvent;

                    // Removing a handler that is not subscribed returns the list unchanged, so the
                    // swap succeeds and nothing changes.
                    EventHandler<EventArgs> combinedEvent = (EventHandler<EventArgs>)Delegate.Remove(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onDefendingUnitDeath, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
        }

        /// <summary>
        /// Excluded from serialization and hidden from property grids through Browsable(false). The
        /// flag is set at run time rather than stored with the component.
        /// </summary>
        [DoNotSerialize]
        [System.ComponentModel.Browsable(false)]
        [Scriptable]
        [PassCheckSum]
        public bool DoNotShowResultScreen
        {
            get { return doNotShowResultScreen; }
            set { doNotShowResultScreen = value; }
        }

        [Scriptable]
        [PassCheckSum]
        public bool DoNotShowLootChestAlert
        {
            get { return doNotShowLootChestAlert; }
            set { doNotShowLootChestAlert = value; }
        }

        /// <summary>
        /// A fixed world position for the camps. The constructor sets its default, and setting it
        /// replaces the whole vector.
        /// </summary>
        public Vector3 BattleCampsPosition
        {
            get { return battleCampsPosition; }
            set { battleCampsPosition = value; }
        }
        /// <summary>
        /// Duration value for the move to the camps position, defaulting to 0.5 in the constructor.
        /// </summary>
        public float MoveToCampsDuration
        {
            get { return moveToCampsDuration; }
            set { moveToCampsDuration = value; }
        }
        public Vector3 GuildBoatPosition
        {
            get { return guildBoatPosition; }
            set { guildBoatPosition = value; }
        }
        public Vector3 HeroAltarPosition
        {
            get { return heroAltarPosition; }
            set { heroAltarPosition = value; }
        }

        #endregion

        #region Non-serializable Properties

        /// <summary>
        /// Raised from the phase setter on entering Deploy or DuelDeploy, not on entering Battle.
        /// It uses the same compare-and-swap accessors as the other events.
        /// </summary>
        [Scriptable]
        public event EventHandler OnBattleStarted
        {
            add
            {
                EventHandler previousEvent = onBattleStarted;
                EventHandler newEvent;
                do
                {
                    newEvent = previousEvent;

                    EventHandler combinedEvent = (EventHandler)Delegate.Combine(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onBattleStarted, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
            remove
            {
                EventHandler previousEvent = onBattleStarted;
                EventHandler newEvent;
                do
                {
                    newEvent = previousEvent;

                    EventHandler combinedEvent = (EventHandler)Delegate.Remove(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onBattleStarted, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
        }

        /// <summary>
        /// Backed by onBattleFinished, which shares its declaration with onBattleResult but is a
        /// separate invocation list.
        /// </summary>
        [Scriptable]
        public event EventHandler<OnBattleFinishedArgs> OnBattleFinished
        {
            add
            {
                EventHandler<OnBattleFinishedArgs> previousEvent = onBattleFinished;
                EventHandler<OnBattleFinishedArgs> newEvent;
                do
                {
                    newEvent = previousEvent;

                    EventHandler<OnBattleFinishedArgs> combinedEvent = (EventHandler<OnBattleFinishedArgs>)Delegate.Combine(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onBattleFinished, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
            remove
            {
                EventHandler<OnBattleFinishedArgs> previousEvent = onBattleFinished;
                EventHandler<OnBattleFinishedArgs> newEvent;
                do
                {
                    newEvent = previousEvent;

                    EventHandler<OnBattleFinishedArgs> combinedEvent = (EventHandler<OnBattleFinishedArgs>)Delegate.Remove(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onBattleFinished, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
        }

        /// <summary>
        /// Has no Scriptable attribute, unlike OnBattleFinished, even though both use the same
        /// argument type.
        /// </summary>
        public event EventHandler<OnBattleFinishedArgs> OnBattleResult
        {
            add
            {
                EventHandler<OnBattleFinishedArgs> previousEvent = onBattleResult;
                EventHandler<OnBattleFinishedArgs> newEvent;
                do
                {
                    newEvent = previousEvent;

                    EventHandler<OnBattleFinishedArgs> combinedEvent = (EventHandler<OnBattleFinishedArgs>)Delegate.Combine(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onBattleResult, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
            remove
            {
                EventHandler<OnBattleFinishedArgs> previousEvent = onBattleResult;
                EventHandler<OnBattleFinishedArgs> newEvent;
                do
                {
                    newEvent = previousEvent;

                    EventHandler<OnBattleFinishedArgs> combinedEvent = (EventHandler<OnBattleFinishedArgs>)Delegate.Remove(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onBattleResult, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
        }

        // Public property for showing the objective screen
        public bool ShowMissionIntro
        {
            get { return showMissionIntro; }
            set { showMissionIntro = value; }
        }
        public string BattleId
        {
            get { return battleId; }
            set { battleId = value; }
        }

        /// <summary>
        /// Replay markers, added by the phase setter only while the level replay is recording: the
        /// intro tag on entering BattleIntro and the start tag on entering Battle.
        /// </summary>
        private readonly string BattleIntroReplayTag = "BattleIntro";
        private readonly string BattleStartReplayTag = "BattleStart";
        // Tag for an attack session in a match replay
        private readonly string BattleEndReplayTag = "BattleCompleted";

        /// <summary>
        /// Time limits in whole seconds, with constructor defaults of 300, 420, 900 and 1200. The
        /// CHN-named pair is kept separately from the plain pair.
        /// </summary>
        public int TimeAllowedInBackgroundSec
        {
            get { return timeAllowedInBackgroundSec; }
            set { timeAllowedInBackgroundSec = value; }
        }
        public int TimeAllowedInBackgroundCHNSec
        {
            get { return timeAllowedInBackgroundCHNSec; }
            set { timeAllowedInBackgroundCHNSec = value; }
        }
        public int MaximumTimeAllowedInBattleSec
        {
            get { return maximumTimeAllowedInBattleSec; }
            set { maximumTimeAllowedInBattleSec = value; }
        }
        public int MaximumTimeAllowedInBattleCHNSec
        {
            get { return maximumTimeAllowedInBattleCHNSec; }
            set { maximumTimeAllowedInBattleCHNSec = value; }
        }

        /// <summary>
        /// Reads the fade length from the global fader on every call. If no FaderManagerComponent
        /// exists it returns 0, so the Fade phase timer starts at zero.
        /// </summary>
        public float FadePhaseLength
        {
            get
            {
                FaderManagerComponent fader = Scene.GetGlobalComponent<FaderManagerComponent>();
                return fader != null ? fader.FadeInSeconds : 0;
            }
        }

        /// <summary>
        /// Starts at None, so the first assignment of any other phase runs the full transition
        /// logic.
        /// </summary>
        private BattlePhase currentBattlePhase = BattlePhase.None;

        [System.ComponentModel.Browsable(false)]
        [DoNotSerialize]
        public BattlePhase CurrentBattlePhase
        {
            get { return currentBattlePhase; }
            set
            {
                // Assigning the current phase again does nothing: no timer reset, no HUD events
                // and no OnBattlePhaseChange.
                if (currentBattlePhase != value)
                {
                    // Runs against the phase being left, before the field changes. Leaving Deploy,
                    // DuelDeploy, Battle, Retreat or Surrender clears phaseTimer and sends
                    // UPDATE_BATTLE_TIMER with x false. The new phase then sets its own timer
                    // below.
                    if (currentBattlePhase == BattlePhase.Deploy || currentBattlePhase == BattlePhase.DuelDeploy || currentBattlePhase == BattlePhase.Battle || currentBattlePhase == BattlePhase.Retreat || currentBattlePhase == BattlePhase.Surrender)
                    {
                        phaseTimer = ConstantTime.Zero;
                        if (hud != null)
                        {
                            hud.DispatchEvent("UPDATE_BATTLE_TIMER", new {
                                x = false,
                            });
                        }
                    }
                    else if (currentBattlePhase == BattlePhase.BattleIntro)
                    {
                        // Leaving the intro, whatever phase comes next, marks it as finished.
                        BattleIntroOver = true;
                    }

                    // The field is updated before the new-phase branches, so the methods they call
                    // and the OnBattlePhaseChange handlers see the new phase.
                    currentBattlePhase = value;

                    // Visit and Scout show objective highlights unless DisableObjectiveOverlay is
                    // set. They start no timer.
                    if(currentBattlePhase == BattlePhase.Visit)
                    {
                        if (!DisableObjectiveOverlay)
                            SetObjectiveHighlightsVisibility(true);
                    }
                    else if (currentBattlePhase == BattlePhase.Scout)
                    {
                        if (!DisableObjectiveOverlay)
                            SetObjectiveHighlightsVisibility(true);
                    }
                    else if (currentBattlePhase == BattlePhase.Fade)
                    {
                        // The Fade phase lasts as long as the fader. With no fader this is
                        // ConstantTime.FromSeconds(0).
                        phaseTimer = ConstantTime.FromSeconds(FadePhaseLength);

                        if (IsPVPDuel)
                        {
                            // Only the defending client in a duel moves its camera to the main
                            // building, so the attacker's view is left alone.
                            if (Scene.Synchronization.IsDefendingClient)
                            {
                                // Picks the first active building flagged IsMainBuilding. If none
                                // exists, or either camera component is missing, the camera is not
                                // moved.
                                BuildingComponent townHall = Scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsMainBuilding).FirstOrDefault();
                                CameraControlsComponent cameraControl = Scene.MainCamera.GetComponent<CameraControlsComponent>();
                                CameraInterpolationComponent cameraInterpolation = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();

                                if(cameraControl != null && cameraInterpolation != null && townHall != null) { 
                                    // The target field of view is a third of the way from the
                                    // minimum to the maximum of FovMinMax. For example, 30 to 60
                                    // gives 30 + 30 / 3 = 40.
                                    cameraInterpolation.LookAt(0.1f, townHall.GameObject.WorldPosition, cameraControl.FovMinMax.X + (cameraControl.FovMinMax.Y - cameraControl.FovMinMax.X) / 3);
                                }
                            }

                            if (hud != null)
                            {
                                // Every duel participant with a HUD, defending or not, is sent
                                // BATTLE_OPTION_NONE on entering Fade.
                                hud.DispatchEvent("BATTLE_OPTION_NONE", null);
                            }
                        }
                    }
                    else if (currentBattlePhase == BattlePhase.BattleIntro)
                    {
                        phaseTimer = ConstantTime.FromSeconds(BattleIntroPhaseLength);
                        // Stores the commander's timestamp minus local DateTime.Now, which is the
                        // offset between the commander clock and the local clock at intro start.
                        battleStartTimeSpan = Scene.Commander.TimeStamp - DateTime.Now;
                        NativeGetAttackPhaseIntroInfos();
                        if (!DisableObjectiveOverlay)
                            SetObjectiveHighlightsVisibility(true);
                        // Tags are added only in Record mode, so replay playback does not insert
                        // extra markers.
                        if (Scene.LevelReplay != null && Scene.LevelReplay.ReplayMode == ReplayComponent.ReplayModeType.Record)
                            Scene.LevelReplay.AddTagAtCurrentFrame(BattleIntroReplayTag);
                    }
                    else if (currentBattlePhase == BattlePhase.Deploy)
                    {
                        // Deploy stores both the start frame and the start timestamp for tracking.
                        // The frame id is saved against BattleId only when BattleId is set.
                        trackingDeployStartFrameId = Scene.Commander.FrameId;
                        trackingDeployStartTimestamp = Scene.Commander.TimeStamp;
                        phaseTimer = ConstantTime.FromSeconds(PreparationPhaseLength);
                        if(BattleId != null && BattleId != null)
                        {
                            BITrackingManager.SaveAttackStartFrameId(BattleId, trackingDeployStartFrameId);
                        }

                        // Chooses the first active hero whose object has a non-defensive
                        // SoldierComponent, then plays its BattleStartSfx if it is non-empty.
                        // Defensive heroes are never chosen.
                        HeroComponent hero = Scene.EnumerateActiveComponents<HeroComponent>().Where(x => x.GetComponent<SoldierComponent>() != null && !x.GetComponent<SoldierComponent>().IsDefensive).FirstOrDefault();
                        if (hero != null && !string.IsNullOrEmpty(hero.BattleStartSfx)) VoxManager.PlaySound(hero.BattleStartSfx);
                        // The event fires after the timer and tracking values are set, so handlers
                        // can read them.
                        if (onBattleStarted != null) onBattleStarted.Invoke(this, EventArgs.Empty);
                    }
                    else if (currentBattlePhase == BattlePhase.DuelDeploy)
                    {
                        // DuelDeploy records only the start timestamp. trackingDeployStartFrameId
                        // keeps whatever value it already had.
                        trackingDeployStartTimestamp = Scene.Commander.TimeStamp;
                        phaseTimer = ConstantTime.FromSeconds(DuelPreparationPhaseLength);

                        HeroComponent hero = Scene.EnumerateActiveComponents<HeroComponent>().Where(x => x.GetComponent<SoldierComponent>() != null && !x.GetComponent<SoldierComponent>().IsDefensive).FirstOrDefault();
                        if (hero != null && !string.IsNullOrEmpty(hero.BattleStartSfx)) VoxManager.PlaySound(hero.BattleStartSfx);
                        if (onBattleStarted != null) onBattleStarted.Invoke(this, EventArgs.Empty);

                        // Both players start this deploy not ready, the prepare message is queued,
                        // and the defender's command counts as not yet sent. This lets each duel
                        // deploy run its ready handshake from a clean state.
                        IsAttackingPlayerReady = false;
                        IsDefendingPlayerReady = false;
                        needToDisplayPrepareMessage = true;
                        isDefendingPlayerCommandSent = false;

                        if (hud != null)
                        {
                            hud.DispatchEvent("BATTLE_OPTION_ATTACK", null);
                        }
                        // Snapshots the bricks destroyed so far, so later code can compare against
                        // the count at the start of this deploy.
                        previousNumBricks = numBricks;

                        Scene.Synchronization.SendSwitchToLivePVPTimeout();


                    }
                    else if (currentBattlePhase == BattlePhase.DuelBet)
                    {
                        // Entering a bet phase clears both sides' sent flags, so their bet-ready
                        // commands count as not yet sent for this round.
                        isDefendingPlayerReadyForBetCommandSent = false;
                        isAttackerPlayerReadyForBetCommandSent = false;
                    }
                    else if (currentBattlePhase == BattlePhase.Battle)
                    {
                        phaseTimer = ConstantTime.FromSeconds(BattlePhaseLength);

                        if (Scene.LevelReplay != null && Scene.LevelReplay.ReplayMode == ReplayComponent.ReplayModeType.Record)
                            Scene.LevelReplay.AddTagAtCurrentFrame(BattleStartReplayTag);
                    }
                    else if(currentBattlePhase == BattlePhase.DuelBattle)
                    {
                        // Brick and respawn HUD counters are refreshed before the duel battle
                        // timer starts.
                        UpdateBrickHud();
                        UpdateRespawnHud();
                        phaseTimer = ConstantTime.FromSeconds(DuelBattlePhaseLength);
                    }
                    else if (currentBattlePhase == BattlePhase.Retreat)
                    {
                        // Retreat reports an abort when GetCromMissionId returns an id. Objective
                        // highlights are hidden even when DisableObjectiveOverlay is set.
                        string MissionIdRetreat = GetCromMissionId();
                        if (MissionIdRetreat != null)
                            Scene.CRM.MissionAborted(MissionIdRetreat);
                        phaseTimer = ConstantTime.FromSeconds(RetreatPhaseLength);
                        SetObjectiveHighlightsVisibility(false);
                        // This flag later stops the Results branch from also reporting
                        // MissionFinish.
                        hasRetreated = true;
                    }
                    else if (currentBattlePhase == BattlePhase.Surrender)
                    {
                        // Surrender uses the retreat length for its timer. It also sets a flag on
                        // the application instance, which outlives this component.
                        phaseTimer = ConstantTime.FromSeconds(RetreatPhaseLength);
                        hasSurrendered = true;
                        GameApplication.Instance.surrenderDefendPvpDuel = true;
                    }
                    else if (currentBattlePhase == BattlePhase.Results || currentBattlePhase == BattlePhase.DuelResults)
                    {
                        // Entering Results or DuelResults gives every building that is still alive
                        // one more temporary-invincibility count. The counter is incremented
                        // rather than set, so it stacks with any existing count. Destroyed
                        // buildings are skipped.
                        HealthComponent hc;
                        foreach (BuildingComponent building in objectTracker.AllBuildings)
                        {
                            hc = building.GetComponent<HealthComponent>();
                            if (hc != null && hc.Alive)
                            {
                                hc.TemporaryInvincibilityCount += 1;
                            }
                        }

                        // The results delay depends on resultsVictory as it stands at this moment.
                        // If the delay is zero or negative, results are calculated, shown, and
                        // troop respawn is queued right away. Otherwise this setter leaves them to
                        // later code.
                        phaseTimer = resultsVictory ? VictoryResultScreenDelay : DefeatResultScreenDelay;

                        if (phaseTimer <= ConstantTime.Zero)
                        {
                            if (IsPVPDuel)
                            {
                                CalculateDuelBattleResults();
                            }
                            else
                            {
                                CalculateBattleResults();
                            }
                            
                            ShowResults();
                            AddRespawnAfterBattle();
                        }

                        // Mission finish is reported with the victory flag only when the player
                        // did not retreat, since retreat already reported an abort.
                        if (!hasRetreated)
                        {
                            string MissionIdRetreat = GetCromMissionId();
                            if (MissionIdRetreat != null)
                                Scene.CRM.MissionFinish(resultsVictory, MissionIdRetreat);
                        }

                        SetObjectiveHighlightsVisibility(false);

                        if (IsPVPDuel)
                        {
                            // On a duel server where the defender has not reported a result frame,
                            // the battle is force-ended for the first room client in Defending
                            // mode. If there is none, the default pair has a null Value and
                            // nothing is sent.
                            if (Scene.IsServer())
                            {
                                if (!IsDefenderDone)
                                {
                                    RoomClient client = Scene.RoomServer.Clients.Where(x => x.Value.ClientMode == RoomClient.ClientModeType.Defending).FirstOrDefault().Value;
                                    if (client != null)
                                    {
                                        SendForceBattleEnd(resultsVictory, client, false, Scene.Commander.FrameId);
                                    }
                                }
                            }

                            // The result is exchanged only once per battle. The server stores its
                            // own result frame and outcome, while each client sends its own
                            // verdict. Once serverResultFrameID is above zero, IsServerDone
                            // becomes true.
                            if (!resultsCalculated)
                            {
                                if (Scene.Synchronization.IsServer)
                                {
                                    serverResultFrameID = Scene.Commander.FrameId;
                                    serverResultAttackerWins = resultsVictory;
                                }
                                else if (Scene.Synchronization.IsAttackingClient)
                                {
                                    SendAttackingPlayerDone(resultsVictory);
                                }
                                else if (Scene.Synchronization.IsDefendingClient)
                                {
                                    SendDefendingPlayerDone(resultsVictory);
                                }
                            }
                        }
                    }

                    // Raised once per real phase change, after all setup for the new phase has
                    // run.
                    if (OnBattlePhaseChange != null)
                        OnBattlePhaseChange.Invoke(currentBattlePhase);
                    // BATTLE_START goes to the HUD for both normal and duel battle phases, with
                    // the profile's tutorial-completed flag.
                    if (hud != null && (currentBattlePhase == BattlePhase.Battle || currentBattlePhase == BattlePhase.DuelBattle))
                    {
                        hud.DispatchEvent("BATTLE_START", new
                        {
                            tutorialCompleted = Scene.GetGlobalComponent<ProfileComponent>().TutorialCompleted
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Check if the battle was launched on a PvE mission
        /// </summary>
        public bool IsPVE
        {
            // A battle counts as PvE when GetPlayer(true) returns no player and the battle is not
            // a TLE mission.
            get
            {
                return Scene.GetPlayer(true) == null && !IsTLE;
            }
        }

        /// <summary>
        /// Check if the battle was launched on a Neutral PvE mission
        /// </summary>
        public bool IsNeutralPVE
        {
            get
            {
                // True only when the player's profile lists the current level path among its
                // neutral PvE entries. With no player it is false.
                var player = Scene.GetPlayer();
                return (player != null) && player.GetComponent<PlayerProfileComponent>().CurrentNeutralPVEs.ContainsKey(Scene.CurrentLevelPath);
            }
        }

        public bool IsChallengeMission
        {
            get
            {
                // True only when the player's challenge-map progression has an entry for the
                // current level path.
                PlayerProfileComponent pp = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                if (pp != null)
                {
                    return pp.ChallengeMapsProgression.ContainsKey(Scene.CurrentLevelPath);
                }
                return false;
            }
        }

        public bool IsRandomlyGeneratedMap
        {
            get
            {
                // Both mission-type checks read the global PhaseComponent on each call and assume
                // it exists.
                return Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.RandomlyGeneratedMap;
            }
        }

        public bool IsFriendMission
        {
            get
            {
                return Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.FriendPvP;
            }
        }

        /// <summary>
        /// Check if the battle was launched on a User mission (PvP)
        /// </summary>
        public bool IsPVP
        {
            get
            {
                // Requires the Attack phase and an exact, case-sensitive match of the level path
                // to "Scenes/User.scene".
                return Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack
                    && Scene.CurrentLevelPath.Equals("Scenes/User.scene");
            }
        }

        /// <summary>
        /// Check if the battle was launched on a PvP Duel
        /// </summary>
        public bool IsPVPDuel
        {
            // Read-only here. isPVPDuel starts false and this class gives it no setter.
            get { return isPVPDuel; }
        }

        /// <summary>
        /// Check if the battle was launched on a TLE mission
        /// </summary>
        public bool IsTLE
        {
            get
            {
                // A TLE battle needs a player profile with a non-empty CurrentTLEId while the
                // global phase is Attack.
                PlayerProfileComponent pp = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                if (pp != null)
                {
                    return Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack
                        && !string.IsNullOrEmpty(pp.CurrentTLEId);
                }

                return false;
            }
        }

        /// <summary>
        /// Check if the battle was launched as part of a Guild Raid
        /// </summary>
        public bool IsGuildRaid
        {
            get
            {
                // True when the profile has a non-empty CurrentRaidId. A missing player or profile
                // gives false.
                PlayerProfileComponent pp = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                if (pp != null && !string.IsNullOrEmpty(pp.CurrentRaidId))
                {
                    return pp.CurrentRaidId != "";
                }

                return false;
            }
        }

        /// <summary>
        /// Check if the battle was launched on a Guild TLE mission
        /// </summary>
        public bool IsGuildTLE
        {
            get
            {
                PlayerProfileComponent profile = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                if (profile != null && !string.IsNullOrEmpty(profile.CurrentTLEId))
                {
                    // Looks up the active TLE whose EventId matches the current one. It counts as
                    // a guild TLE only in the Attack phase, with a resolved event that is flagged
                    // IsGuildTLE and whose Type is not ForgottenCityEvent.TemplateType.
                    var activeTle = profile.ActiveTles.FirstOrDefault(x => x.EventId == profile.CurrentTLEId);
                    if (activeTle != null)
                    {
                        var tleEvent = activeTle.GetEvent(Scene);
                        return Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack
                            && tleEvent != null && tleEvent.IsGuildTLE &&
                            !(tleEvent.Type == ForgottenCityEvent.TemplateType);
                    }
                }
                return false;
            }
        }

        public bool IsAttackingPlayerReady
        {
            get { return isAttackingPlayerReady; }
            set { isAttackingPlayerReady = value; }
        }

        /// <summary>
        /// Only the defender's ready flag carries PassCheckSum. Both flags are reset to false on
        /// entering DuelDeploy.
        /// </summary>
        [PassCheckSum]
        public bool IsDefendingPlayerReady
        {
            get { return isDefendingPlayerReady; }
            set { isDefendingPlayerReady = value; }
        }
        public bool IsAttackingPlayerReadyForBet
        {
            get { return isAttackingPlayerReadyForBet; }
            set { isAttackingPlayerReadyForBet = value; }
        }
        public bool IsDefendingPlayerReadyForBet
        {
            get { return isDefendingPlayerReadyForBet; }
            set { isDefendingPlayerReadyForBet = value; }
        }
        /// <summary>
        /// A side counts as done once its result frame id is above zero. All three ids start at 0,
        /// and the server's is set in the Results branch of the phase setter.
        /// </summary>
        private bool IsAttackerDone { get { return attackerResultFrameID > 0; } }
        private bool IsDefenderDone { get { return defenderResultFrameID > 0; } }
        private bool IsServerDone { get { return serverResultFrameID > 0; } }

        /// <summary>
        /// Not serialized. The constructor starts it as an empty list, so it is non-null unless a
        /// caller assigns null.
        /// </summary>
        [DoNotSerialize]
        public List<NodeToRespawnTroopsAfterBattle> NodesToRespawnTroopsAfterBattle
        {
            get { return nodesToRespawnTroopsAfterBattle; }
            set { nodesToRespawnTroopsAfterBattle = value; }
        }

        public bool AttackedFromScout = false;

        public int FoodPerUnitRespawnAfterBattle
        {
            get
            {
                // The integer food total is divided by threshold times unit count, with the count
                // floored at 1. For example, 300 / (0.5 * 4) = 150. A result that truncates to 0
                // or below is raised to 1, so each unit costs at least 1. For example, 1 / (2 * 3)
                // ≈ 0.17 truncates to 0 and becomes 1.
                int result = (int)(totalFood / (respawnAfterBattleThreshold * GameMath.Max(numberOfUnits, 1)));
                if (result <= 0)
                {
                    result = 1;
                }
                return result;
            }
        }

        #endregion

        #region Private Fields
        private bool lockCameraAfterVictory = true;

        // Collect the battle results (computed at the end of battle)

        private bool resultsCalculated = false;
        private bool resultsVictory = false;
        /// <summary>
        /// Starts as Win and is public, so outside code can set it before tracking reads it.
        /// </summary>
        public GameTrackingManagerComponent.TrackingAttackResult trackingResult = GameTrackingManagerComponent.TrackingAttackResult.Win;
        private int? resultsMedals = null;
        private float resultsTimeLeft = 0;
        private int resultsFoodLeft = 0;
        private int resultScore = 0;
        private int resultRings = 0;
        private int resultMapPieces = 0;
        private int resultHighScore = 0;
        private List<LootInfos> resultLoot = null;
        private int resultStars = 0;
        private string resultsMsgId = "";
        private int clientOldWinningStreak = 0;
        private float clientOldWinningStreakMultiplier = 1.0f;
        private Dictionary<string, object> resultTLE = null;
        private bool wonChallengeReward = false;
        private bool got3StarsLootChest = false;

        /// <summary>
        /// Set on entering Retreat and Surrender respectively, and never cleared in this class.
        /// </summary>
        private bool hasRetreated = false;
        private bool hasSurrendered = false;

        private GameObject currentHero = null;
        private HealthBarOptionsComponent healthBarOptions = null;
        #endregion

        /// <summary>
        /// Backing list for OnArmyPreview, declared further down with the same compare-and-swap
        /// accessors.
        /// </summary>
        private EventHandler<OnArmyPreviewArgs> onArmyPreview = null;
        // Backing fields of the events and properties declared in this class's files.
        private EventHandler<EventArgs> onDefendingUnitDeath;
        private EventHandler onBattleStarted;
        private EventHandler<OnBattleFinishedArgs> onBattleFinished, onBattleResult;
        /// <summary>
        /// These backing fields take the types' defaults: false, a zero vector, 0, and null for
        /// battleId.
        /// </summary>
        private bool doNotShowResultScreen, doNotShowLootChestAlert, showMissionIntro, isAttackingPlayerReady, isDefendingPlayerReady, isAttackingPlayerReadyForBet, isDefendingPlayerReadyForBet;
        private Vector3 battleCampsPosition, guildBoatPosition, heroAltarPosition;
        private float moveToCampsDuration, respawnCostTolerance;
        private string battleId;
        private int timeAllowedInBackgroundSec, timeAllowedInBackgroundCHNSec, maximumTimeAllowedInBattleSec, maximumTimeAllowedInBattleCHNSec;
        private bool isPVPDuel = false;
        public event EventHandler<OnArmyPreviewArgs> OnArmyPreview
        {
            add
            {
                EventHandler<OnArmyPreviewArgs> previousEvent = onArmyPreview;
                EventHandler<OnArmyPreviewArgs> newEvent;
                do
                {
                    newEvent = previousEvent;

                    EventHandler<OnArmyPreviewArgs> combinedEvent = (EventHandler<OnArmyPreviewArgs>)Delegate.Combine(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onArmyPreview, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
            remove
            {
                EventHandler<OnArmyPreviewArgs> previousEvent = onArmyPreview;
                EventHandler<OnArmyPreviewArgs> newEvent;
                do
                {
                    newEvent = previousEvent;

                    EventHandler<OnArmyPreviewArgs> combinedEvent = (EventHandler<OnArmyPreviewArgs>)Delegate.Remove(newEvent, value);
                    previousEvent = System.Threading.Interlocked.CompareExchange(ref onArmyPreview, combinedEvent, newEvent);
                }
                while (previousEvent != newEvent);
            }
        }

        // Number of respawns for this battle
        private int numRespawns = 0;
        // Maximum number of respawns for this battle
        private int maxRespawns = 0;
        // Hud number of respawns
        private int hudRespawns = 0;
        // Number of bricks destroyed for this battle
        private int numBricks = 0;
        /// <summary>
        /// Holds numBricks as it was on the last DuelDeploy entry.
        /// </summary>
        private int previousNumBricks = 0;
        // Maximum number of bricks for this battle
        private int maxBricks = 0;
        // Hud number of destroyed bricks
        private int hudBricks = 0;

        /// <summary>
        /// Public counters read by tracking code. Only the deploy start frame and timestamp are set
        /// in this class, by the phase setter.
        /// </summary>
        public int trackingFoodEarned = 0, trackingFoodUsed = 0, trackingTroopsRespawned = 0, trackingBuildingDestroyed = 0;
        public int trackingDeployStartFrameId = 0;
        /// <summary>
        /// Stays DateTime.MinValue until Deploy or DuelDeploy is entered.
        /// </summary>
        public DateTime trackingDeployStartTimestamp = DateTime.MinValue;

        /// <summary>
        /// Both are reset on entering DuelDeploy: the command flag to false and the prepare-message
        /// flag to true.
        /// </summary>
        private bool isDefendingPlayerCommandSent = false;
        private bool needToDisplayPrepareMessage = false;

        /// <summary>
        /// Cleared together on each entry into DuelBet.
        /// </summary>
        private bool isDefendingPlayerReadyForBetCommandSent = false;
        private bool isAttackerPlayerReadyForBetCommandSent = false;

        private bool canDisplayDuelResult = true;

        /// <summary>
        /// One winner flag and result frame per source (server, attacker, defender). A frame id of
        /// 0 means that source has not reported yet.
        /// </summary>
        private bool serverResultAttackerWins = false;
        private int serverResultFrameID = 0;
        private bool attackerResultAttackerWins = false;
        private int attackerResultFrameID = 0;
        private bool defenderResultAttackerWins = false;
        private int defenderResultFrameID = 0;
        private bool sendForcebattleEndOnResult = false;
        /// <summary>
        /// Starts at -1, unlike the result frame ids, which start at 0.
        /// </summary>
        private int pendingShowResultFrameId = -1;
        private bool pendingResultAttackerWins = false;
        /// <summary>
        /// Inputs to FoodPerUnitRespawnAfterBattle. They start at zero, so until set the per-unit
        /// cost is the floor value of 1.
        /// </summary>
        private int totalFood = 0;
        private int numberOfUnits = 0;
        private float respawnAfterBattleThreshold = 0f;
        private float currentHealthRatio = 0;
        private object popupListener = null;
        private bool profileLockAcquired = false;
        private bool shouldPayAttackCost = false;

        /// <summary>
        /// Seeds the default tuning values. The retreat button must be held for 3 seconds, and
        /// friendly fire deals half damage.
        /// </summary>
        public AttackPhaseComponent()
        {
            FoodEnabled = true;
            RetreatButtonHoldingDuration = Time.FromSeconds(3);
            FriendlyFireDamageModifier = 0.5f;
            TimeAllowedInBackgroundSec = 300; // 5 min
            TimeAllowedInBackgroundCHNSec = 420; // 7 min
            MaximumTimeAllowedInBattleSec = 900; // 15 min
            MaximumTimeAllowedInBattleCHNSec = 1200; // 20 min
            ShowMissionIntro = true;
            VictoryCameraTransitionDuration = 2;

            // Fixed world positions for the camps, guild boat and hero altar. The scene data may
            // override them.
            BattleCampsPosition = new Vector3(225.5f, -22.3f, -102.5f);
            MoveToCampsDuration = 0.5f;

            GuildBoatPosition = new Vector3(541.95105f, -144, -17.682001f);

            HeroAltarPosition = new Vector3(252.5f, -17.5f, -122.5f);

            // A win requires at least one unit alive, and revived units come back with half their
            // life.
            MinNumUnitsAliveToWin = 1;

            ReviveLifePercentage = 0.5f;

            RespawnCostTolerance = 0.5f;

            // Starts the respawn list empty, so code that adds to it needs no null check.
            NodesToRespawnTroopsAfterBattle = new List<NodeToRespawnTroopsAfterBattle>();
        }

        /// <summary>
        /// Runs base creation first and then pre-pools this component with a null second argument.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this, null);
        }
    }
}
