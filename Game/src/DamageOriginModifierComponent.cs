/*
 * When started, registers a damage multiplier for one damage origin on the same object's health
 * component, if there is one.
 */
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Utils/Damage Origin Modifier", false)]
    [KeepInHeadlessMode(true)]
    class DamageOriginModifierComponent : Component
    {
        private DamageOrigin damageOriginToModify;
        private float modifier;

        public DamageOrigin DamageOriginToModify
        {
            get { return damageOriginToModify; }
            set { damageOriginToModify = value; }
        }
        public float Modifier
        {
            get { return modifier; }
            set { modifier = value; }
        }

        /// <summary>
        /// Registration happens once, so later changes to either property do not reach the health
        /// component.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            HealthComponent health = GetComponent<HealthComponent>();
            if (health != null)
            {
                health.DamageOriginModifiers.AddModifier(DamageOriginToModify, Modifier);
            }
        }

    }
}
