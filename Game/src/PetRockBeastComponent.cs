/*
 * Makes the pet immune to slowing, forced waits and knockback by overriding these calls with empty
 * bodies.
 */
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Pet Rock Beast", false)]
    class PetRockBeastComponent : AttackPetComponent
    {
        public override void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
        {
            
        }

        public override void WaitFor(ConstantTime duration)
        {
        }

        /// <summary>
        /// Reports that it cannot be knocked back, alongside the empty Knockback override.
        /// </summary>
        public override bool CanBeKnockbacked
        {
            get
            {
                return false;
            }
        }
        public override void Knockback(Vector3 knockBackPosition)
        {
            
        }
    }
}
