/*
 * Chooses and plays background music by following scene loads, the game's build and attack phases,
 * the attack's battle sub-phases and world-map entry reported by the HUD. OnStart hooks the scene,
 * phase and loading-menu events, and OnStop unhooks them and stops playback. Every track change
 * goes through PlayMusic, which owns the single current sound in music and skips a request for the
 * label already recorded in currentMusic. Track names come from the MusicManagerOptionsComponent
 * on the gameplay object when its field is non-null, and otherwise from the matching Default
 * property. When that options component has ManualMode on, automatic switching stops and only
 * StartMusic picks tracks; loading screens and the world map also set or reset named VoxManager
 * group snapshots.
 */
using System.Collections.Generic;
using System.Linq;

using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;

namespace Game
{
    [Component("Game Specific/Meta/Music Manager", false)]
    [Scriptable]
    public class MusicManagerComponent : Component
    {
        #region Public Parameters
        [Sound]
        public string DefaultInitialLoadingMusic { get; set; }

        [Sound]
        public string DefaultDeployPhaseMusic { get; set; }

        [Sound]
        public string DefaultScoutPhaseMusic { get; set; }

        [Sound]
        public string DefaultVisitPhaseMusic { get; set; }

        [Sound]
        public string DefaultAttackPhaseMusic { get; set; }

        [Sound]
        public string DefaultRetreatPhaseMusic { get; set; }

        [Sound]
        public string DefaultRetreatLoosePhaseMusic { get; set; }

        [Sound]
        public string DefaultResultOneStarMusic { get; set; }

        [Sound]
        public string DefaultResultTwoStarMusic { get; set; }

        [Sound]
        public string DefaultResultThreeStarMusic { get; set; }

        [Sound]
        public string DefaultResultLoseMusic { get; set; }

        [Sound]
        public string DefaultBuildPhaseMusic { get; set; }

        [Sound]
        public string DefaultWorldMapMusic { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// Found on the same object in OnStart. When it is null, no phase events arrive and
        /// SceneLoaded never starts phase music.
        /// </summary>
        private PhaseComponent phase = null;

        /// <summary>
        /// Label from the last PlayMusic call, compared with each new label so that a repeated
        /// request does nothing. OnStop sets it back to null so that the next request plays.
        /// </summary>
        private string currentMusic = null;
        /// <summary>
        /// VXN state to give the current SoundEmitter instead of stopping it when the track
        /// changes. An empty string means stop normally; Retreat and Surrender store "outro".
        /// </summary>
        private string currentMusicChangeStateOnStop = null;
        /// <summary>
        /// The one sound PlayMusic owns. It is disposed before being replaced and again in OnStop.
        /// </summary>
        private ISound music = null;
        /// <summary>
        /// Set when a VXA label is played and a gameplay child carries exactly that name.
        /// </summary>
        private SoundComponent vxaSound = null;

        /// <summary>
        /// Last battle sub-phase handled. At Results it decides whether a loss plays the
        /// retreat-lose track or the plain lose track.
        /// </summary>
        private AttackPhaseComponent.BattlePhase lastBattlePhase = AttackPhaseComponent.BattlePhase.None;

        /// <summary>
        /// Cached copy of the scene options' ManualMode, refreshed in SceneLoaded. While it is
        /// true, the phase, build and world-map handlers return early.
        /// </summary>
        private bool currentlyInManualMode = false;

        #endregion

        #region Life Cycle

        public override void OnStart()
        {
            base.OnStart();

            // Set to an empty rather than null string, because PlayMusic tests it with != "" to
            // decide whether to change state or stop.
            currentMusicChangeStateOnStop = "";
            lastBattlePhase = AttackPhaseComponent.BattlePhase.None;

            phase = GetComponent<PhaseComponent>();
            if (phase != null)
                phase.EnterPhase += EnteringPhase;

            Scene.LoadingScene += SceneLoading;
            Scene.LoadedScene += SceneLoaded;

            // If a level other than Scenes/New.scene is already loaded, SceneLoaded runs at once
            // so the right music starts without waiting for the next load event.
            if (!string.IsNullOrEmpty(Scene.CurrentLevelPath) && !Scene.CurrentLevelPath.Equals("Scenes/New.scene"))
                SceneLoaded(this, EventArgs.Empty);

            // Loading-menu handlers are added only outside headless mode. OnStop removes them in
            // every case, and removing a handler that was never added has no effect.
            if(!Scene.Headless)
            {
                // listen to loading menu start/end
                GameApplication.Instance.LoadingMenuStarted += GameApplicationInstance_LoadingMenuStarted;
                GameApplication.Instance.LoadingMenuFinished += GameApplicationInstance_LoadingMenuFinished;
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            lastBattlePhase = AttackPhaseComponent.BattlePhase.None;

            // The engine music is stopped even when no sound is owned.
            Ixtarex.Engine.VoxManager.StopMusic();

            if (music != null)
            {
                music.Stop();
                music.Dispose();
                music = null;
            }
            // Clearing the label means a later PlayMusic with the same label is not skipped.
            currentMusic = null;

            if (phase != null)
                phase.EnterPhase -= EnteringPhase;
            Scene.LoadedScene -= SceneLoaded;
            Scene.LoadingScene -= SceneLoading;

            GameApplication.Instance.LoadingMenuStarted -= GameApplicationInstance_LoadingMenuStarted;
            GameApplication.Instance.LoadingMenuFinished -= GameApplicationInstance_LoadingMenuFinished;

            // The finished event can no longer reach this component, so the handler is run
            // directly to reset the Load_Screen snapshot and stop the LOADING group.
            if(GameApplication.Instance.IsInLoadingMenu)
            {
                // if we released during loading, force stop (from the back buttton while login occured for example)
                GameApplicationInstance_LoadingMenuFinished(this, null);
            }
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Returns null when there is no gameplay object or it has no options component. Callers
        /// then fall back to the Default properties, checking each options field for null
        /// separately.
        /// </summary>
        private MusicManagerOptionsComponent GetMusicOptionsForScene()
        {
            var gameplay = Scene.GetGameplay();
            if (gameplay != null)
            {
                return gameplay.GetComponent<MusicManagerOptionsComponent>();
            }
            else return null;
        }


        /// <summary>
        /// Script entry point. It plays the label only when the scene's options exist and have
        /// ManualMode on, and otherwise does nothing; a null or empty label silences the music.
        /// </summary>
        [Scriptable]
        public void StartMusic(string label)
        {
            MusicManagerOptionsComponent options = GetMusicOptionsForScene();

            if(options != null)
            {
                if(options.ManualMode)
                {
                    PlayMusic(label);
                }
            }            
        }

        /// <summary>
        /// The old sound is torn down before the new one is built. A SoundEmitter with a stored
        /// change state is moved to that VXN state instead of being stopped; any other sound is
        /// stopped and VoxManager.StopMusic resets the engine music. For example, after the Retreat
        /// track, which stores "outro", a change to a result track gives the retreat emitter
        /// SetVXNState("outro") instead of Stop.
        /// </summary>
        private void PlayMusic(string label, bool isVXA = false, string changeStateOnStop = "")
        {
            if (label != currentMusic)
            {
                if (music != null)
                {
                    if (music is SoundEmitter && currentMusicChangeStateOnStop != "")
                    {
                        (music as SoundEmitter).SetVXNState(currentMusicChangeStateOnStop);
                    }
                    else
                    {
                        music.Stop();
                        // always reset to vxn if we stopped
                        Ixtarex.Engine.VoxManager.StopMusic();
                    }
                    // The old sound is disposed and dropped in both branches.
                    music.Dispose();
                    music = null;
                }
                else
                {
                    // always reset to vxn if we stopped
                    Ixtarex.Engine.VoxManager.StopMusic();
                }

                // A null or empty label leaves silence but is still recorded in currentMusic, so a
                // second PlayMusic(null) in a row does nothing.
                if (!string.IsNullOrEmpty(label))
                {
                    if(isVXA)
                    {
                        
                        // A VXA label is played as an ambience. If a gameplay child has that exact
                        // name, its SoundComponent is started as well.
                        music = new SoundAmbience(label, Vector3.Zero);
                        var gameplay = Scene.GetGameplay();
                        if (gameplay != null)
                        {
                            var vxaObject = gameplay.GetChildByName(label);
                            if (vxaObject != null)
                            {
                                vxaSound = vxaObject.GetComponent<Ixtarex.Engine.SoundComponent>();
                                if (vxaSound != null)
                                {
                                    vxaSound.PlaySound();
                                }
                            }
                        }
                    }
                    else
                    {
                        music = new SoundEmitter(label, Vector3.Zero);
                    }
                    music.Play();
                }
                // The label and change state are recorded only after teardown, so the next change
                // uses this track's change state rather than the old one's.
                currentMusic = label;
                currentMusicChangeStateOnStop = changeStateOnStop;
            }
        }

        /// <summary>
        /// Build music is always played as VXA. Resetting the Battle_Map snapshot undoes the
        /// snapshot set on world-map entry.
        /// </summary>
        private void PlayBuildPhaseMusic()
        {
            if (currentlyInManualMode) return;

            MusicManagerOptionsComponent options = GetMusicOptionsForScene();

            string label = options != null && options.BuildPhaseMusic != null ? options.BuildPhaseMusic : DefaultBuildPhaseMusic;
            PlayMusic(label, true);

            TriggerBattleMapSnapShot(false);
        }
        #endregion

        #region Scene Loading Handling
        /// <summary>
        /// Only a load whose level path contains Connection.scene plays the initial loading music.
        /// Every other load silences the music through PlayMusic(null).
        /// </summary>
        void SceneLoading(object sender, EventArgs e)
        {
            if (Scene != null
                && Scene.CurrentLevelPath != null
                && Scene.CurrentLevelPath.Contains("Connection.scene"))
                    PlayMusic(DefaultInitialLoadingMusic);
            else
                PlayMusic(null);
        }
        #endregion

        #region Scene Loaded Handling
        /// <summary>
        /// Refreshes manual mode from the scene's options. A switch into or out of manual mode
        /// silences the current track, so the new mode starts from nothing.
        /// </summary>
        void SceneLoaded(object sender, EventArgs e)
        {
            MusicManagerOptionsComponent options = GetMusicOptionsForScene();

            bool wasInManualMode = currentlyInManualMode;
            currentlyInManualMode = options != null && options.ManualMode;

            if (wasInManualMode != currentlyInManualMode)
            {
                PlayMusic(null);
            }

            // Connection scenes return here, so the loading music started in SceneLoading keeps
            // playing.
            if (Scene == null 
                || Scene.CurrentLevelPath == null
                || Scene.CurrentLevelPath.Contains("Connection.scene"))
                return;

            // In automatic mode the current phase is replayed, because no EnterPhase event fires
            // for a phase that was already active when the scene loaded.
            if (!currentlyInManualMode && phase != null)
            {
                // we switched from something else, start the appropriate music
                EnteringPhase(phase, phase.CurrentPhase);
            }
        }

        /// <summary>
        /// The Load_Screen snapshot is set when the loading parameters are null or use a different
        /// menu than the default loading parameters.
        /// </summary>
        void GameApplicationInstance_LoadingMenuStarted(object sender, EventArgs e)
        {
            LoadingParameters defaultParams = GameApplication.Instance.DefaultGameLoadingParameters;
            LoadingParameters currentParams = GameApplication.Instance.LoadingParameters;
            bool isInDefaultLoading = currentParams != null && currentParams.Menu == defaultParams.Menu;
            
            if (!isInDefaultLoading)
            {
                VoxManager.SetGroupSnapshot("Load_Screen");
            }
        }

        /// <summary>
        /// Resets Load_Screen whether or not it was set, then reinitializes volumes and stops the
        /// LOADING group with 0.5f. It is also called from OnStop with a null argument, which it
        /// never reads.
        /// </summary>
        void GameApplicationInstance_LoadingMenuFinished(object sender, Dictionary<int, TimeSpan> e)
        {
            VoxManager.ResetGroupSnapshot("Load_Screen");

            VoxManager.InitializeVolumes();
            VoxManager.StopGroup("LOADING", 0.5f);
        }
        #endregion

        #region Phase Handling
        /// <summary>
        /// In automatic mode, each phase entry first routes the HUD's map callbacks to this
        /// component. Build then plays build music, and Attack subscribes to battle sub-phase
        /// changes; other phases leave the music as it is.
        /// </summary>
        void EnteringPhase(object sender, PhaseComponent.Phase phase)
        {
            if (currentlyInManualMode) return;

            var gameplay = Scene.GetGameplay();
            if (gameplay != null)
            {
                HUDComponent hud = gameplay.GetComponent<HUDComponent>();
                if (hud != null)
                {
                    // Re-registered on every phase entry, so the HUD's map enter and exit calls
                    // reach NativeExitAllMaps and NativeEnterWorldMap.
                    hud.OverrideNativeFunction("NativeExitAllMaps", new Action(NativeExitAllMaps), true, true);
                    hud.OverrideNativeFunction("NativeEnterWorldMap", new Action<bool>(NativeEnterWorldMap), true, true);
                }
            }

            if (phase == PhaseComponent.Phase.Build)
            {
                PlayBuildPhaseMusic();
            }
            else if (phase == PhaseComponent.Phase.Attack)
            {
                if (gameplay != null)
                {
                    AttackPhaseComponent attack = gameplay.GetComponent<AttackPhaseComponent>();
                    if (attack != null)
                    {
                        attack.OnBattlePhaseChange += new Action<AttackPhaseComponent.BattlePhase>(OnBattlePhaseChange);

                        // If the attack has already left None, its change event has passed before
                        // this subscription, so the current sub-phase is replayed directly.
                        if(attack.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.None)
                        {
                            // catch up with phase changes
                            OnBattlePhaseChange(attack.CurrentBattlePhase);
                        }
                    }
                }  
            }
        }

        /// <summary>
        /// Each case picks the options field, falls back to the default, plays the track and
        /// records lastBattlePhase. Deploy and DuelDeploy share the deploy track, Battle and
        /// DuelBattle share the attack track, and Retreat and Surrender share the retreat track
        /// with "outro". A label equal to the one already playing is skipped by PlayMusic.
        /// </summary>
        void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase phase)
        {
            MusicManagerOptionsComponent options = GetMusicOptionsForScene();

            switch (phase)
            {
                case AttackPhaseComponent.BattlePhase.Scout:
                    string scout = options != null && options.ScoutPhaseMusic != null ? options.ScoutPhaseMusic : DefaultScoutPhaseMusic;
                    PlayMusic(scout);
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.Scout;
                    break;
                case AttackPhaseComponent.BattlePhase.Visit:
                    string visit = options != null && options.VisitPhaseMusic != null ? options.VisitPhaseMusic : DefaultVisitPhaseMusic;
                    PlayMusic(visit);
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.Visit;
                    break;
                case AttackPhaseComponent.BattlePhase.Fade:
                    PlayMusic(null);
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.BattleIntro;
                    break;
                case AttackPhaseComponent.BattlePhase.BattleIntro:
                    // Fade and BattleIntro both silence the music.
                    PlayMusic(null);
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.BattleIntro;
                    break;
                case AttackPhaseComponent.BattlePhase.Deploy:
                    string deploy = options != null && options.DeployPhaseMusic != null ? options.DeployPhaseMusic : DefaultDeployPhaseMusic;
                    PlayMusic(deploy);
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.Deploy;
                    break;
                case AttackPhaseComponent.BattlePhase.DuelDeploy:
                    string duelDeploy = options != null && options.DeployPhaseMusic != null ? options.DeployPhaseMusic : DefaultDeployPhaseMusic;
                    PlayMusic(duelDeploy);
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.DuelDeploy;
                    break;
                case AttackPhaseComponent.BattlePhase.Battle:
                    string attack = options != null && options.AttackPhaseMusic != null ? options.AttackPhaseMusic : DefaultAttackPhaseMusic;
                    PlayMusic(attack);
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.Battle;
                    break;
                case AttackPhaseComponent.BattlePhase.DuelBattle:
                    string duelAttack = options != null && options.AttackPhaseMusic != null ? options.AttackPhaseMusic : DefaultAttackPhaseMusic;
                    PlayMusic(duelAttack);
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.DuelBattle;
                    break;
                case AttackPhaseComponent.BattlePhase.Retreat:
                    string retreat = options != null && options.RetreatPhaseMusic != null ? options.RetreatPhaseMusic : DefaultRetreatPhaseMusic;
                    // "outro" makes the next track change move this emitter to its outro state
                    // instead of stopping it.
                    PlayMusic(retreat, false, "outro");
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.Retreat;
                    break;
                case AttackPhaseComponent.BattlePhase.Surrender:
                    string surrender = options != null && options.RetreatPhaseMusic != null ? options.RetreatPhaseMusic : DefaultRetreatPhaseMusic;
                    PlayMusic(surrender, false, "outro");
                    lastBattlePhase = AttackPhaseComponent.BattlePhase.Surrender;
                    break;
                case AttackPhaseComponent.BattlePhase.Results:
                case AttackPhaseComponent.BattlePhase.DuelResults:
                    var gameplay = Scene.GetGameplay();
                    if (gameplay != null)
                    {
                        AttackPhaseComponent attackPhaseComponentParameter = gameplay.GetComponent<AttackPhaseComponent>();
                        if (attackPhaseComponentParameter != null)
                        {
                            // HasWon fills star. On a win, 1 and 2 pick their own tracks and any
                            // other count falls to the three-star track; for example, a win with
                            // star 0 plays the three-star music.
                            int star = 0;
                            if (attackPhaseComponentParameter.HasWon(out star))
                            {
                                string result = "";
                                if (star == 1)
                                    result = options != null && options.ResultOneStarMusic != null ? options.ResultOneStarMusic : DefaultResultOneStarMusic;
                                else if (star == 2)
                                    result = options != null && options.ResultTwoStarMusic != null ? options.ResultTwoStarMusic : DefaultResultTwoStarMusic;
                                else
                                    result = options != null && options.ResultThreeStarMusic != null ? options.ResultThreeStarMusic : DefaultResultThreeStarMusic;

                                PlayMusic(result);
                            }
                            else
                            {
                                string result = "";

                                // A loss right after Retreat or Surrender plays the retreat-lose
                                // track, because those cases record lastBattlePhase before Results
                                // arrives. Any other loss plays the lose track.
                                if (lastBattlePhase == AttackPhaseComponent.BattlePhase.Retreat || lastBattlePhase == AttackPhaseComponent.BattlePhase.Surrender)
                                    result = options != null && options.RetreatLoosePhaseMusic != null ? options.RetreatLoosePhaseMusic : DefaultRetreatLoosePhaseMusic;
                                else
                                    result = options != null && options.ResultLoseMusic != null ? options.ResultLoseMusic : DefaultResultLoseMusic;

                                PlayMusic(result);
                            }
                        }
                    }
                    // Recorded even when no gameplay or attack component was found and the music
                    // did not change.
                    lastBattlePhase = (phase == AttackPhaseComponent.BattlePhase.Results) ? AttackPhaseComponent.BattlePhase.Results : AttackPhaseComponent.BattlePhase.DuelResults;
                    break;
            }
        }

        #endregion

        #region Call backs from HUD

        /// <summary>
        /// HUD callback for closing the maps. In Build phase it resumes build music, which also
        /// resets the Battle_Map snapshot.
        /// </summary>
        void NativeExitAllMaps()
        {
            if (phase.CurrentPhase == PhaseComponent.Phase.Build)
            {
                PlayBuildPhaseMusic();
            }

            // from attack phase, it's handled elsewhere            
        }

        /// <summary>
        /// Entering the world map plays world-map music and sets the Battle_Map snapshot. Leaving
        /// it during Attack replays the current sub-phase music and resets the snapshot; leaving it
        /// in any other phase changes nothing here.
        /// </summary>
        void NativeEnterWorldMap(bool entering)
        {
            if (currentlyInManualMode) return;

            if (entering)
            {
                MusicManagerOptionsComponent options = GetMusicOptionsForScene();

                var worldMap = options != null && options.WorldMapMusic != null ? options.WorldMapMusic : DefaultWorldMapMusic;
                PlayMusic(worldMap);
                TriggerBattleMapSnapShot(true);
            }
            else
            {
                if (phase.CurrentPhase == PhaseComponent.Phase.Attack)
                {
                    var gameplay = Scene.GetGameplay();
                    if (gameplay != null)
                    {
                        AttackPhaseComponent attack = gameplay.GetComponent<AttackPhaseComponent>();
                        if (attack != null)
                        {
                            // With sub-phase None, neither the music nor the Battle_Map snapshot
                            // changes here.
                            if(attack.CurrentBattlePhase != AttackPhaseComponent.BattlePhase.None)
                            {
                                // catch up with phase changes
                                OnBattlePhaseChange(attack.CurrentBattlePhase);

                                TriggerBattleMapSnapShot(false);
                            }
                        }
                    }
                }  
            }
        }
        #endregion

        /// <summary>
        /// true sets the Battle_Map group snapshot and false resets it. World-map entry sets it,
        /// while build music and leaving the map during an attack reset it.
        /// </summary>
        private void TriggerBattleMapSnapShot(bool isPush)
        {
            if(isPush)
            {
                VoxManager.SetGroupSnapshot("Battle_Map");
            }
            else
            {
                VoxManager.ResetGroupSnapshot("Battle_Map");
            }
        }
    }
}
