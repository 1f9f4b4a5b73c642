/*
 * Slows attacking soldiers standing inside this building's area. It rescans every three frames,
 * but only while the building is alive and only if the scene was in the attack phase when the
 * component started. OnStart fetches the sibling building and health components, the gameplay
 * object tracker and the current phase, and gives the countdown a random start. OnConstantUpdate
 * counts down and, on reaching zero, applies a tar slowdown to each matching soldier.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;

namespace Game
{
    [Component ("Game Specific/Buildings/Tar Trap", false)]
    [KeepInHeadlessMode]
    public class TarTrapComponent : Component
    {
        // ------------------------------------------------------------------------------------------------------
        // Parameters
        // ------------------------------------------------------------------------------------------------------
        [DisplayableParameter ("SlowPercentage")]
        public float SpeedHandicap { get; set; }

        public float HandicapPersistenceDuration { get; set; }

        // ------------------------------------------------------------------------------------------------------
        // Code
        // ------------------------------------------------------------------------------------------------------
        private BuildingComponent building;
        private HealthComponent health;
        private ObjectTrackerComponent objectTracker;
        private ConstantTime updateDelay;
        private ConstantTime updateTimer;

        public TarTrapComponent ()
        {
            SpeedHandicap = 0.25f;
            HandicapPersistenceDuration = 1.5f;
        }

        private bool isAttackPhase;

        public override void OnStart ()
        {
            base.OnStart ();
            this.updateDelay = ConstantTime.FromFrames (3);
            // Random start between zero and the delay, so the first scan can come as early as the
            // first update.
            updateTimer = updateDelay * (float) Scene.Commander.Random.NextDouble ();
            building = GetComponent<BuildingComponent> ();
            health = GetComponent<HealthComponent> ();
            GameObject gameplay = Scene.GetGameplay ();
            this.objectTracker = gameplay.GetComponent<ObjectTrackerComponent> ();
            // Read once here; a phase change after OnStart does not switch the trap on or off.
            isAttackPhase = Scene.GetGlobalComponent<PhaseComponent> ().CurrentPhase == PhaseComponent.Phase.Attack;
        }

        public override void OnConstantUpdate ()
        {
            base.OnConstantUpdate ();
            this.updateTimer -= Scene.ConstantDeltaTime;

            if (isAttackPhase && health.Alive && updateTimer <= ConstantTime.Zero) {
                // Adding the delay back keeps any overshoot below zero, so scans hold a steady
                // three-frame rhythm.
                updateTimer += updateDelay;

                foreach (GameObject gameObject in this.objectTracker.GetAll (
                        TrackedObject.AttackingSoldier, 
                        building.Area,
                        ObjectTrackerComponent.ExcludeFilter.Cloacked |
                        ObjectTrackerComponent.ExcludeFilter.Jumping |                    
                        ObjectTrackerComponent.ExcludeFilter.Flying)
                ) {
                    SoldierComponent soldier = gameObject.GetComponent<SoldierComponent> ();
                    if (soldier != null) {
                        // Passes the complement of SpeedHandicap: the default 0.25 becomes 0.75.
                        soldier.SlowDown (SpeedModifier.Tar, 1f - SpeedHandicap, ConstantTime.FromSeconds (HandicapPersistenceDuration));
                    }
                }
            }
        }
    }
}
