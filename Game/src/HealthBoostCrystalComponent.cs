/*
 * Changes the maximum health of every affected unit by BonusPercentage. It multiplies when the
 * effect starts and divides by the same value when it stops, so a start followed by a stop
 * restores the original maximum.
 */
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Buildings/Health Boost Crystal")]
    class HealthBoostCrystalComponent: BoostCrystalComponent
    {
        protected override void StartAffectingObjects()
        {
            foreach (var unit in AffectedObjects)
            {
                var health = unit.GetComponent<HealthComponent>();
                health.MaxHealth *= BonusPercentage;
            }
        }

        protected override void StopAffectingObjects()
        {
            foreach (var unit in AffectedObjects)
            {
                var health = unit.GetComponent<HealthComponent>();
                health.MaxHealth /= BonusPercentage;
            }
        }
    }
}
