/*
 * Attacks by spawning a wind gust object that carries the pet's range, speed, damage, knockback
 * settings, side and damage origin. The gust does all the work, so nothing happens when
 * WindGustTemplate is unset.
 */
using Game.Ai;
using Ixtarex.Engine;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Pet Defense Wind Dragon", false)]
    class PetDefenseWindDragonComponent : AttackPetComponent
    {
        public float GustRange { get; set; }

        public float GustSpeed { get; set; }

        public float KnockbackDistance { get; set; }

        public float KnockbackSpeed { get; set; }

        [PrePoolAttack(2, 2)]
        public Template WindGustTemplate { get; set; }

        public PetDefenseWindDragonComponent()
        {
            // Only knockback speed gets a default; the other settings start at zero.
            KnockbackSpeed = 1.0f;
        }
        protected override void RegisterSoldier()
        {
            //Don't add static defenses to tracker
            if (IsDefensive && StaticDefense)
            {
                // A static defensive pet is taken off both tracker lists, so tracker queries do
                // not return it.
                objectTracker.UnregisterAttackingSoldier(base.GameObject);
                objectTracker.UnregisterDefendingSoldier(base.GameObject);
            }
        }

        public override void DoAttack(AttackTarget target, float damageMultiplier, bool attackCompleted)
        {
            if (WindGustTemplate != null)
            {
                // Spawned at the pet's position and created suspended, so every setting below is
                // in place before FinishCreate.
                var gust = Scene.Root.AddGameObject(WindGustTemplate, GameObject.WorldPosition, null, null, CreateOptions.SuspendCreate).GetComponent<WindGustComponent>();

                gust.GustRange = GustRange;
                gust.GustSpeed = GustSpeed;
                gust.GustDamage = Damage;
                gust.KnockbackDistance = KnockbackDistance;
                gust.KnockbackSpeed = KnockbackSpeed;
                gust.IsDefensive = IsDefensive;
                gust.DamageOrigin = DamageOrigin;

                gust.GameObject.FinishCreate();
            }
        }
    }
}
