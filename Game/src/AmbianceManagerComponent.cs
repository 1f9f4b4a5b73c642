/*
 * Plays a single ambiance sound at a time and switches it as scenes load and gameplay phases
 * change. OnStart hooks phase entry and scene load and unload events, and OnStop stops the sound
 * and unhooks them. Every switch goes through PlayAmbiance, which remembers the label now playing
 * so a repeated request does not restart it. Each phase entry also installs a HUD override, so
 * entering or leaving the world map swaps between the battle map sound and the sound for the
 * current phase.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;

namespace Game
{
    [Scriptable]
    [Component("Game Specific/Meta/Ambiance Manager", false)]
    public class AmbianceManagerComponent : Component
    {
        // Variables
        private PhaseComponent phase;
        /// <summary>
        /// Label that ambiance was created from, or null or empty when nothing plays; PlayAmbiance
        /// compares against it to skip redundant restarts.
        /// </summary>
        private string currentAmbiance;
        private Ixtarex.Engine.ISound ambiance;

        // Properties
        [Sound]
        public string DefaultBuildPhaseAmbiance { get; set; }

        [Sound]
        public string DefaultBattleMapAmbiance { get; set; }

        // Methods
        public override void OnStart()
        {
            base.OnStart();

            // get Phase
            phase = GetComponent<PhaseComponent>();
            if (phase != null)
                phase.EnterPhase += this.EnteringPhase;

            Scene.LoadingScene += this.SceneLoading;
            Scene.LoadedScene += this.SceneLoaded;

            // Covers a level already loaded before this component started, whose LoadedScene event
            // has already fired.
            if (!String.IsNullOrEmpty(Scene.CurrentLevelPath) && !Scene.CurrentLevelPath.Equals("Scenes/New.scene"))
                this.SceneLoaded(this, EventArgs.Empty);
        }

        public override void OnStop()
        {
            base.OnStop();

            // Stop the ambiance
            if (ambiance != null)
            {
                // Nulling after disposal keeps PlayAmbiance from touching a released emitter if it
                // runs again.
                ambiance.Stop(-1f);
                ambiance.Dispose();
                ambiance = null;
            }

            // unsubscribe to delegates
            if (phase != null)
                phase.EnterPhase -= this.EnteringPhase;
            Scene.LoadedScene -= this.SceneLoaded;
            Scene.LoadingScene -= this.SceneLoading;
        }

        private void PlayAmbiance(string label)
        {
            // Example: asking for the build ambiance twice in a row does nothing the second time,
            // while passing null or empty stops the current sound and creates none.
            if (label != currentAmbiance)
            {
                // Just to be sure
                if (ambiance != null)
                {
                    ambiance.Stop(-1f);
                    ambiance.Dispose();
                    ambiance = null;
                }

                // Add ambiance sound
                if (!String.IsNullOrEmpty(label))
                {
                    ambiance = new SoundEmitter(label, new Vector3(0f, 0f, 0f), -1f, -1f);
                    ambiance.Play();
                }

                // Stored even when empty, so a later request for the same empty label is a no-op.
                currentAmbiance = label;
            }
        }

        private void PlayBuildPhaseAmbiance()
        {
            // Play new
            PlayAmbiance(DefaultBuildPhaseAmbiance);
        }  

        // Delegates
        private void SceneLoading(object sender, EventArgs e)
        {
            // If we are in the link, we keep the current ambiance
            if (Scene != null && Scene.CurrentLevelPath != null && Scene.CurrentLevelPath.Contains("Connection.scene"))
                return;

            // Stop current ambiance        
            PlayAmbiance(null);
        }

        /// <summary>
        /// Returns early when there is no scene or path, then replays the current phase so a
        /// freshly loaded level gets its phase ambiance.
        /// </summary>
        private void SceneLoaded(object sender, EventArgs e)
        {
            // If we are in the link, we keep the current ambiance
            if (Scene == null || Scene.CurrentLevelPath == null || Scene.CurrentLevelPath.Contains("Connection.scene"))
                return;

            // Passes the component as sender to match the EnterPhase event signature.
            if (phase != null)
            {
                // Ensure to deal with Build phase     
                this.EnteringPhase(phase, phase.CurrentPhase);
            }             
        }      

        private void EnteringPhase(object sender, PhaseComponent.Phase phase)
        {
            // The phase parameter here shadows the field of the same name.
            var gameplay = Scene.GetGameplay();
            if (gameplay != null)
            {
                var hud = gameplay.GetComponent<HUDComponent>();
                if (hud != null)
                {
                    // Re-registered on every phase entry, so the HUD routes world map entry and
                    // exit into NativeEnterWorldMap for the current scene.
                    hud.OverrideNativeFunction("NativeEnterWorldMap",
                                                new Action<bool>(NativeEnterWorldMap), true, true);
                }
            }

            // Phases
            if (phase == PhaseComponent.Phase.Build)
            {
                PlayBuildPhaseAmbiance();
            }
        } 

        private void NativeEnterWorldMap(bool entering)
        {
            // Go to world map
            if (entering)
            {
                PlayAmbiance(DefaultBattleMapAmbiance);
            }
            // Exit world map
            else
            {
                // Resume current ambiance
                if (phase.CurrentPhase == PhaseComponent.Phase.Build)
                {
                    // Play new
                    PlayBuildPhaseAmbiance();
                }
                else if (phase.CurrentPhase == PhaseComponent.Phase.Attack)
                {
                    // Leaving the map in the attack phase stops the sound; in phases other than
                    // build and attack the battle map ambiance keeps playing.
                    PlayAmbiance(null);
                }
            }
        }
    }
}
