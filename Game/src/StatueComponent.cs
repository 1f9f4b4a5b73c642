using System;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using Ixtarex.Engine;
using static Ixtarex.Engine.Database;
using Ixtarex.Util;

using Time = Ixtarex.Engine.Time;

namespace Game
{
    #region Class BonusInfo

    /// <summary>
    /// One entry per bonus type in the player profile. An infinite bonus ignores ExpirationTime.
    /// </summary>
    class BonusInfo
    {
        public StatueBonusType BonusType { get; set; }
        public float Multiplier { get; set; }
        public DateTime ExpirationTime { get; set; }
        public bool Infinite { get; set; }

        public bool IsActive(DateTime now)
        {
            return Infinite || now < ExpirationTime;
        }
    }

    #endregion

    #region Class StatueComponent

    [Component("Game Specific/Buildings/Statue", true)]
    [KeepInHeadlessMode(true)]
    class StatueComponent : Component
    {
        public StatueBonusType Type { get; set; }
        public bool Infinite { get; set; }
        public float DurationHours { get; set; }
        public int MaxInInventory { get; set; }
        public Template SpawnVfx { get; set; }
        public Template ActiveVfx { get; set; }
        public Template UnspawnVfx { get; set; }
        [FileName("All", "*.*")]
        public string ProgressBarIcon { get; set; }

        [Browsable(false)]
        public DateTime ExpirationTimestamp { get; set; }

        public bool IsActive
        {
            // Requires a started, non-construction statue, because health is only set in OnStart.
            get { return health.Alive && (ExpirationTimestamp > Scene.Commander.TimeStamp || Infinite); }
        }

        GameObject activeVfxObject;
        ProgressBarComponent progressBar;
        HealthComponent health;
        protected bool InBuildPhase;
        protected bool isConstruction;

        public StatueComponent()
        {
            // 0.0833 hours is about 5 minutes.
            DurationHours = 0.0833f;
            MaxInInventory = 1;
        }

        public override void OnStart()
        {
            base.OnStart();

            isConstruction = GameObject.TemplateLayer == "Construction";
            // Construction templates skip all setup, so health stays null and IsActive must not be
            // read on them.
            if (isConstruction) return;

            health = GetComponent<HealthComponent>();

            InBuildPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build;

            // if statue is created in Build phase, this is the only time we manually trigger the OnStatueSpawned()
            if (InBuildPhase)
            {
                // The expiry is stamped only on the first build-phase start. A loaded statue keeps
                // its saved timestamp, so the timer is not restarted.
                if (!Infinite && ExpirationTimestamp == default(DateTime))
                    ExpirationTimestamp = Scene.Commander.TimeStamp + TimeSpan.FromHours(DurationHours);

                OnStatueSpawned();
            }
            // in any other case, if  it is not active and it's NOT build phase - remove it
            else if (InBuildPhase == false && !IsActive)
            {
                GetComponent<BuildingComponent>().UpdateObstruction(false);
                GetComponent<BuildingComponent>().IsBuilt = false;

                GameObject.Enabled = false;
            }

            // in build phase, when loading a saved game with active statue - start progress bar
            if (InBuildPhase && !Scene.Headless && IsActive && !Infinite)
            {
                progressBar = GetComponent<ProgressBarComponent>();
                if (progressBar != null)
                    progressBar.ShowProgressBar(GameObject, ExpirationTimestamp - TimeSpan.FromHours(DurationHours), Time.FromHours(DurationHours), ProgressBarIcon, 1);
            }

            // put the "Active" looping effect, for this statue, maybe a glowing effect
            if (!Scene.Headless && IsActive && ActiveVfx != null)
                activeVfxObject = GameObject.AddGameObject(ActiveVfx, GameObject.WorldPosition);
        }

        public override void OnConstantUpdate()
        {
            // don't do anything for templates inside the construction folder
            if (isConstruction) return;

            // while in build phase, if inactive - OnStatueUnspawned and destroy
            if (InBuildPhase && !IsActive)
            {
                OnStatueUnspawned();
                GameObject.Destroy();
            }
        }

        protected virtual void OnStatueSpawned()
        {
            if (!Scene.Headless)
                Scene.Root.AddGameObject(SpawnVfx, GameObject.WorldPosition);
        }

        protected virtual void OnStatueUnspawned()
        {
            if (!Scene.Headless)
                Scene.Root.AddGameObject(UnspawnVfx, GameObject.WorldPosition);

            // delete the vfx child object / progress bar - if the app is closed while in combat phase, and the statue is chosen to
            // be deleted - we make sure to delete "activeVfxObject" since the "OnStop" function is never called for this component / game object
            if (activeVfxObject != null && !activeVfxObject.IsDisposed())
                activeVfxObject.Destroy();
        }

        protected virtual void OnStatueDeath()
        {
            // delete the vfx child object / progress bar
            if (activeVfxObject != null && !activeVfxObject.IsDisposed())
                activeVfxObject.Destroy();
            activeVfxObject = null;

            // put the "explode / destruction" effect instead of the "consumed/used" one
            if (!Scene.Headless)
                Scene.Root.AddGameObject(UnspawnVfx, GameObject.WorldPosition);
        }
    }
    #endregion
}
