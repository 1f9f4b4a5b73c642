/*
 * Base for buildings that produce a resource over time without ticking. The stored amount is
 * CumulatedResources at TimeStamp, and Quantity adds what the rate and modifier produced since
 * then, rounded and clamped to Capacity. AccumulateProduction folds the elapsed amount into
 * storage and moves the stamp forward; it runs at post-start, before an upgrade pauses production,
 * and on death. Completing or cancelling an upgrade resumes production from the event's time. Each
 * frame CanCollect decides whether the bubble is shown, and a HUD native-function override routes
 * bubble taps to Collect on the matching building.
 */
using System;
using System.Linq;

namespace Game
{
    [Ixtarex.Engine.KeepInHeadlessMode(true)]
    internal abstract class ProductionComponent : Ixtarex.Engine.Component
    {
        protected BuildPhaseControlsComponent buildControls;
        protected BuildingUpgradeComponent upgrade;
        protected BuildingComponent building;
        protected HUDComponent hud;
        protected BuildingPlacementComponent placement;
        /// <summary>
        /// Token returned by the HUD override, kept so that OnStop removes the same override.
        /// </summary>
        private object nativeResourceButtonReleasedOverride = null;
        /// <summary>
        /// Set during a collect by CheckProductionFullAcknowledge and cleared whenever the bubble
        /// is shown; derived classes read it in CanCollect.
        /// </summary>
        private bool productionFullAcknowledged = false;
        protected bool ProductionFullAcknowledged => productionFullAcknowledged;
        private bool productionPaused;
        public bool ProductionPaused
        {
            get => productionPaused;
            // Only in headless scenes: pausing zeroes TimeScale and NormalizedTime on sprites and
            // TimeScale on animators. Resuming sets sprite NormalizedTime to 1 and animator
            // TimeScale to 1, but leaves sprite TimeScale at 0.
            set
            {
                productionPaused = value;
                if (Scene != null && Scene.Headless)
                {
                    if (productionPaused)
                    {
                        foreach (GameSpriteComponent gsc in GameObject.AllComponents.OfType<GameSpriteComponent>())
                        {
                            gsc.TimeScale = 0;
                            gsc.NormalizedTime = 0;
                        }
                        foreach (Ixtarex.Engine.EmbeddedAnimatorComponent eac in GameObject.AllComponents.OfType<Ixtarex.Engine.EmbeddedAnimatorComponent>())
                            eac.TimeScale = 0;
                    }
                    else
                    {
                        foreach (GameSpriteComponent gsc in GameObject.AllComponents.OfType<GameSpriteComponent>())
                        {
                            gsc.NormalizedTime = 1;
                        }
                        foreach (Ixtarex.Engine.EmbeddedAnimatorComponent eac in GameObject.AllComponents.OfType<Ixtarex.Engine.EmbeddedAnimatorComponent>())
                            eac.TimeScale = 1;
                    }
                }
            }
        }

        private int capacity;
        public virtual int Capacity
        {
            get => capacity;
            set => capacity = value;
        }

        private float generationSpeed;
        public virtual float NumGeneratedResourcesPerHour
        {
            get => generationSpeed * 3600f;
            // Stored per second: 360 per hour is kept as 0.1 and read back as 360.
            set => generationSpeed = value / 3600f;
        }

        private DateTime timeStamp;
        public DateTime TimeStamp
        {
            get => timeStamp;
            protected set => timeStamp = value;
        }

        private float productionModifier = 0;
        public float ProductionModifier
        {
            get => productionModifier;
            private set => productionModifier = value;
        }

        private int cumulatedResources = 0;
        public int CumulatedResources
        {
            get => cumulatedResources;
            protected set => cumulatedResources = value;
        }

        /// <summary>
        /// Computed from TimeStamp and CumulatedResources rather than stored, so it is not
        /// serialized.
        /// </summary>
        [Ixtarex.Engine.DoNotSerialize]
        public int Quantity
        {
            get
            {
                if (Scene != null && Scene.Commander != null)
                {
                    // Example: with a rate of 0.1 per second, modifier 1 and 50 s elapsed, 5 is
                    // produced; adding 3 stored gives 8, which is then clamped to a capacity of 6.
                    // While paused, only the stored amount counts.
                    double elapsedSeconds = (Scene.Commander.TimeStamp - TimeStamp).TotalSeconds;
                    float generatedResources = (float)elapsedSeconds * generationSpeed * ProductionModifier;

                    generatedResources = Ixtarex.Engine.GameMath.Clamp(generatedResources, 0, Capacity);

                    int newQuantity = ProductionPaused ? CumulatedResources : CumulatedResources + Ixtarex.Engine.GameMath.RoundInt(generatedResources);

                    return Ixtarex.Engine.GameMath.Max(0, Ixtarex.Engine.GameMath.Min(newQuantity, Capacity));
                }

                // Without a scene commander there is no clock, so the getter reports 0 and the
                // setter does nothing.
                return 0;
            }
            set
            {
                if (Scene != null && Scene.Commander != null)
                {
                    // Restamping makes the generated part start again from zero, so the assigned
                    // value is the full quantity at this moment.
                    CumulatedResources = Math.Min(value, Capacity);
                    TimeStamp = Scene.Commander.TimeStamp;
                }
            }
        }

        public void AccumulateProduction()
        {
            // A default stamp would count elapsed time from DateTime's minimum value, so the first
            // call starts the clock now instead.
            if (TimeStamp == default(DateTime))
            {
                TimeStamp = Scene.Commander.TimeStamp;
            }

            // Paused time adds nothing, yet the stamp still advances below, so that interval is
            // never produced later.
            float generatedResources = ProductionPaused ? 0f : (float)(Scene.Commander.TimeStamp - TimeStamp).TotalSeconds * generationSpeed * ProductionModifier;

            generatedResources = Ixtarex.Engine.GameMath.Clamp(generatedResources, 0, Capacity);

            // The stored total is clamped as well, so accumulation never goes past Capacity or
            // below zero.
            CumulatedResources = Ixtarex.Engine.GameMath.Clamp(CumulatedResources + Ixtarex.Engine.GameMath.RoundInt(generatedResources), 0, Capacity);
            TimeStamp = Scene.Commander.TimeStamp;
            
            // Both branches set the modifier back to 1.
            if (building != null && building.DestructionTimeStamp != default(DateTime))
            {
                ProductionModifier = 1f;
            }
            else
            {
                ProductionModifier = 1f;
            }
        }

        /// <summary>
        /// Not serialized and hidden from property browsing.
        /// </summary>
        private int lootableQuantity = 0;
        [System.ComponentModel.Browsable(false)]
        [Ixtarex.Engine.DoNotSerialize]
        public int LootableQuantity
        {
            get => lootableQuantity;
            set => lootableQuantity = value;
        }

        /// <summary>
        /// The base defaults report nothing to collect, so OnPostUpdate keeps the bubble hidden
        /// unless a subclass overrides them.
        /// </summary>
        public virtual bool CanCollect
        {
            get => false;
        }

        public virtual bool CollectFull
        {
            get => false;
        }

        public virtual bool ShowCollectBubble
        {
            get => false;
        }

        public abstract int GetHudIconType();

        public ProductionComponent()
        {
            ProductionModifier = 1f;
        }

        public override void OnStart()
        {
            base.OnStart();
            building = GetComponent<BuildingComponent>();
            placement = GetComponent<BuildingPlacementComponent>();
            Ixtarex.Engine.GameObject gameplay = Scene.GetGameplay();
            // The gameplay object is used without a null check, so one must exist when this
            // component starts.
            buildControls = gameplay.GetComponent<BuildPhaseControlsComponent>();

            hud = gameplay.GetComponent<HUDComponent>();
            if (hud != null)
            {
                // Installs this component's handler for the HUD's resource-button release; each
                // production building with a HUD installs one and ignores ids that are not its
                // own.
                nativeResourceButtonReleasedOverride = hud.OverrideNativeFunction("NativeRessourceButtonReleased", new Func<int, bool>(NativeResourceButtonReleased), false, false);
            }

            upgrade = GetComponent<BuildingUpgradeComponent>();
            if (upgrade != null)
            {
                upgrade.UpgradeStarted += upgrade_UpgradeStarted;
                upgrade.UpgradeCompleted += upgrade_UpgradeCompleted;
                upgrade.UpgradeCancelled += upgrade_UpgradeCancelled;
            }

            PhaseComponent.Phase currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            // The component is enabled only in the Build phase; in Attack, the death handler banks
            // production when the building dies.
            Enabled = currentPhase == PhaseComponent.Phase.Build;
            if (currentPhase == PhaseComponent.Phase.Attack)
            {
                GetComponent<HealthComponent>().OnDeathEvent += OnDeath;
            }
            productionFullAcknowledged = false;
        }

        public override void OnPostStart()
        {
            base.OnPostStart();
            // Banks production from the saved stamp once every component has started, bringing
            // CumulatedResources up to date.
            AccumulateProduction();
        }

        void upgrade_UpgradeCancelled(object sender, UpgradeEventArgs args)
        {
            ResumeProduction(args.UpgradeTime);
        }

        void upgrade_UpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            ResumeProduction(args.UpgradeTime);
        }

        void upgrade_UpgradeStarted(object sender, UpgradeEventArgs args)
        {
            PauseProduction(args.UpgradeTime);
        }

        void PauseProduction(DateTime time)
        {
            // Banks what was produced so far before pausing; otherwise Quantity would fall back to
            // the stored amount and that output would be lost.
            AccumulateProduction();
            ProductionPaused = true;
        }

        void ResumeProduction(DateTime time)
        {
            // Generation counts again from the time carried by the upgrade event rather than from
            // the pause moment.
            TimeStamp = time;
            ProductionPaused = false;
        }

        public override void OnStop()
        {
            base.OnStop();
            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride(nativeResourceButtonReleasedOverride);
            }
            // Unsubscribes through a fresh lookup of UpgradeComponent; removing handlers that were
            // never added has no effect.
            UpgradeComponent upg = GetComponent<UpgradeComponent>();
            if (upg != null)
            {
                upg.UpgradeStarted -= upgrade_UpgradeStarted;
                upg.UpgradeCompleted -= upgrade_UpgradeCompleted;
                upg.UpgradeCancelled -= upgrade_UpgradeCancelled;
            }
            // Removed in every phase, although it is only added in Attack, so a HealthComponent
            // must be present.
            GetComponent<HealthComponent>().OnDeathEvent -= OnDeath;
        }

        public virtual void ShowBubble()
        {
        }

        public virtual void HideBubble()
        {
        }

        private bool NativeResourceButtonReleased(int id)
        {
            // The HUD passes the tapped element's id; the handlers of other buildings return false
            // for it.
            if (GetComponent<IdComponent>().ComponentId != id)
            {
                return false;
            }
            var player = Scene.GetPlayer(false);
            var unlockComponent = player != null ? player.GetComponent<UnlockNotificationComponent>() : null;
            // Taps are ignored while unlock popups are showing or while the HUD blocks taps on
            // bubbles.
            if ((unlockComponent != null && unlockComponent.ShowingPopups) || (hud != null && hud.ShouldBlockTapOnBubbles))
                return false;

            Collect();
            return true;
        }

        protected void CheckProductionFullAcknowledge()
        {
            // Captures whether the collection is full at collect time, so CanCollect overrides can
            // hide the bubble until that changes.
            productionFullAcknowledged = CollectFull;
        }

        public virtual bool Collect()
        {
            // The base collect only hides the bubble; overrides call it after their own checks.
            HideBubble();
            return false;
        }

        public override void OnPostUpdate()
        {
            // The bubble needs a placement that is not selected and a building that is not
            // destroyed; showing it clears the acknowledged flag.
            if (CanCollect && placement != null && !placement.Selected && (building == null || !building.IsDestroyed))
            {
                ShowBubble();
                productionFullAcknowledged = false;
            }
            else
            {
                HideBubble();
            }
        }

        protected virtual void OnDeath(object sender, HealthComponent.DeathEventArgs args)
        {
            // Banks production up to the moment of death into CumulatedResources.
            AccumulateProduction();
        }
    }
}
