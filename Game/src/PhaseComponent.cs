/*
 * Tracks the scene's game phase and mission type and raises EnterPhase when the phase changes.
 * Scout and Visit are stored as Attack plus a mode flag. Changes can apply at once through the
 * setter or SetCurrentPhase, or wait in nextPhase until the next scene load. The load handler also
 * takes the replay flag set by the initial replay load. Leaving or entering Attack switches
 * timestamp synchronization and the NoBroadcast glue state.
 */
namespace Game
{
    using Ixtarex;
    using Ixtarex.Engine;
    using Ixtarex.Logs;
    using Ixtarex.Util;
    using Ixtarex.Sequences;
    using System;

    [Component("Game Specific/Meta/Phase", true), Scriptable, KeepInHeadlessMode]
    public class PhaseComponent
        : Component
    {
        /// <summary>
        /// The setter stores Scout and Visit as Attack, so IsScouting and IsVisiting read the mode
        /// flags.
        /// </summary>
        public enum Phase
        {
            None,
            Build,
            Attack,
            Scout,
            Visit,
        }

        public enum MissionType
        {
            Build,
            PvE,
            PvP,
            Challenge,
            PVPDuel,
            FriendPvP,
            Raid,
            VanguardBuild,
            RandomlyGeneratedMap
        }

        public delegate void EnterPhaseFunction(object sender, Phase phase);
        public event EnterPhaseFunction EnterPhase;
        
        [Scriptable]
		public void SwitchToBuildPhase() {
            CurrentPhase = Phase.Build;
        }

        /// <summary>
        /// Enum.TryParse matches names case-sensitively; a string it cannot parse leaves any
        /// pending phase unchanged. A parsed phase is only applied at the next scene load.
        /// </summary>
        [Scriptable]
        public void ScriptNextPhase(string phaseStr) {
            Phase phase;
			if(Enum.TryParse(phaseStr, out phase)) {
                nextPhase = phase;
            }
        }

        /// <summary>
        /// Null means no phase change is waiting for the next scene load.
        /// </summary>
        private Phase? nextPhase = null;
        private Phase currentPhase;
        private MissionType currentMissionType;
        /// <summary>
        /// Set by the initial replay load and moved into IsInReplay at the next scene load, then
        /// cleared.
        /// </summary>
        private bool nextIsReplay = false;
        private bool isInReplay;
        private bool scoutMode = false;
        private bool visitMode = false;

        public Phase CurrentPhase
        {
            get
            {
                return currentPhase;
            }
            set
            {
                // Assigning Attack always clears both modes, even when already in Attack, so a
                // plain attack never keeps an earlier scout or visit flag.
                if (currentPhase != value || value == Phase.Attack)
                {
                    scoutMode = false;
                    visitMode = false;
                }

                // Scout while in Attack still counts as a change here, so it becomes Attack with
                // scoutMode set, and EnterPhase fires again with Attack.
                if (currentPhase != value)
                {       
					if (value == Phase.Scout)
					{
						value = Phase.Attack;
                        scoutMode = true;
                    }

					if (value == Phase.Visit)
					{
						value = Phase.Attack;
                        visitMode = true;
                    }
                    
                    currentPhase = value;

                    if(Scene.Synchronization != null)
                    {
                        // Timestamp synchronization is only allowed outside Attack and when the
                        // command flow is not NetworkTest.
                        Scene.Synchronization.AllowTimeStampSynchronization = currentPhase != Phase.Attack && Scene.Synchronization.CommandFlow != SynchronizationComponent.CommandFlowType.NetworkTest;

                    }

                    // Handlers run after currentPhase is stored, so they read the new phase.
                    if (EnterPhase != null)
                    {
                        EnterPhase(this, currentPhase);
                    }

                    if (value == Phase.Attack)
                    {
                        GameApplication.Instance.AddGlueState(GameApplication.GlueState.NoBroadcast);
                    }
                    else
                    {
                        GameApplication.Instance.RemoveGlueState(GameApplication.GlueState.NoBroadcast);
                    }
                }
            }
        }

        public MissionType CurrentMissionType
        {
            get
            {
                return currentMissionType;
            }
            set
            {
                currentMissionType = value;
            }
        }

        public bool IsInReplay
        {
            get
            {
                return isInReplay;
            }

            private set
            {
                isInReplay = value;
            }
        }

        /// <summary>
        /// Scene.Synchronization is used here without a null check, unlike in the phase setter, so
        /// it must exist when this component starts.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            Scene.LoadingScene += Scene_LoadingScene;
            Scene.Synchronization.OnInitialLoadingReplay += Synchronization_InitialLoadingReplay;
        }

        public override void OnStop()
        {
            base.OnStop();
            Scene.LoadingScene -= Scene_LoadingScene;
            Scene.Synchronization.OnInitialLoadingReplay -= Synchronization_InitialLoadingReplay;
        }

        /// <summary>
        /// Replay status is set before the phase, so EnterPhase handlers fired from here already
        /// see the new IsInReplay.
        /// </summary>
        private void Scene_LoadingScene(object sender, EventArgs e)
        {
            IsInReplay = nextIsReplay;
            nextIsReplay = false;
            if (nextPhase.HasValue)
            {
                CurrentPhase = nextPhase.Value;
                nextPhase = null;
            }
        }

        private void Synchronization_InitialLoadingReplay(object sender, EventArgs e)
        {
            nextIsReplay = true;
        }

        [RPC]
        public bool SetCurrentPhase(Phase phase)
        {
            // The command gate runs first, so a refused call leaves the phase unchanged.
            if(!this.Command("SetCurrentPhase", phase))
                return false;
            this.CurrentPhase = phase;
            return true;
        }

        [RPC]
        public bool SetNextPhase(Phase phase, RPCContext context = null)
        {
            // On a headless scene, calls that carry an RPC context are refused, so only local
            // calls can set the next phase there.
            if (this.Scene.Headless && context != null)
                return false;

            if (!this.Command("SetNextPhase", phase))
            {                
                return false;
            }

            var gtc = Scene.GetGlobalComponent<GlobalTrackingComponent>();
            if (gtc != null)
            {
                // Only a Build phase is passed on to tracking; other phases leave the tracked
                // value as it was.
                if (phase == Phase.Build)
                {
                    gtc.ConnectAction_Phase = Phase.Build;
                }
            }

            this.nextPhase = phase;
            return true;
        }

        [RPC]
        public bool SetCurrentMissionType(MissionType missionType, RPCContext context = null)
        {
            // Same headless RPC rule as SetNextPhase; tracking gets the mission type before it is
            // stored here.
            if (this.Scene.Headless && context != null)
                return false;

            if (!this.Command("SetCurrentMissionType", missionType))
            {
                return false;
            }

            var gtc = Scene.GetGlobalComponent<GlobalTrackingComponent>();
            if (gtc != null)
            {
                gtc.ConnectAction_MissionType = missionType;
            }

            this.CurrentMissionType = missionType;
            return true;
        }

        /// <summary>
        /// The phase stays Attack, so after this IsAttacking becomes true unless visit mode is also
        /// set.
        /// </summary>
        public void EndScouting()
        {
            if(scoutMode)
                scoutMode = false;
        }

        public void EndVisiting()
        {
            if (visitMode)
                visitMode = false;
        }

        public bool IsScouting
        {
            get
            {
                return (this.CurrentPhase == Phase.Attack && scoutMode) || this.CurrentPhase == Phase.Scout;
            }
        }

        public bool IsVisiting
        {
            get
            {
                return (this.CurrentPhase == Phase.Attack && visitMode) || this.CurrentPhase == Phase.Visit;
            }
        }

        /// <summary>
        /// True only for a plain attack, with neither scout nor visit mode set.
        /// </summary>
        public bool IsAttacking
        {
            get
            {
                return this.CurrentPhase == Phase.Attack && !visitMode && !scoutMode;
            }
        }

    }
}
