/*
 * A suicide troop: any attack makes it explode over an area and then kills the sheep. Explode
 * marks the sheep as exploded and passes every defending soldier or building the tracker finds
 * within DamageRadius to GameplayLinq.ExplosionDamage with its Damage. The death handler spawns
 * the fizzle effect only when the sheep has not exploded and the scene is not headless.
 */
using Game.Ai;
using Ixtarex.Engine;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Sheep")]
    class SheepComponent : SoldierComponent
    {
        [PrePoolAttack(1, 6)]
        public Template SheepFizzleFX { get; set; }

        bool exploded;

        public SheepComponent()
        {
            // Defaults: 2000 damage over a radius of 20, no attack delay and a trigger range of 3.
            // Death damage is zeroed.
            Damage = 2000f;
            DamageRadius = 20f;
            PatrolDistance = 0f;
            AttackDelay = 0f;
            AttackRange = 3f;
            DeathDamage = 0f;
            DeathDamageRadius = 0f;
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();
            // health is an inherited field. This handler is removed in OnStop.
            health.OnDeathEvent += health_OnDeathEvent;
        }

        void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            if (!Scene.Headless && !exploded && SheepFizzleFX != null)
                Scene.Root.AddGameObject(SheepFizzleFX, GameObject.WorldPosition, null, null, CreateOptions.None);
        }

        public override void OnStop()
        {
            base.OnStop();
            health.OnDeathEvent -= health_OnDeathEvent;
        }

        public override void DoAttack(AttackTarget target, float damageMultiplier, bool attackCompleted)
        {
            // Explode sets exploded before Kill runs, so a death event raised by Kill finds it
            // already set and spawns no fizzle effect.
            Explode();
            health.Kill();
        }

        private void Explode()
        {
            exploded = true;
            GameplayLinq.ExplosionDamage(objectTracker.GetAll(TrackedObject.DefendingSoldierOrBuilding, GameObject.WorldPosition, DamageRadius).ToList(),
                GameObject.WorldPosition, Damage, DamageRadius, DamageRatioAtRadius, IsDefensive, this.DamageOrigin);
        }
    }
}
