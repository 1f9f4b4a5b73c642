/*
 * Reference-counts shields on a unit. The first ShieldUp adds a Shield damage modifier and the
 * shield effect, later calls only raise the count, and the ShieldDown that brings the count back
 * to zero removes both. The health component is fetched in OnStart, so ShieldUp and ShieldDown
 * rely on OnStart having run. On death, any active shields are collapsed to one and taken down
 * using the value of the Shield modifier currently applied.
 */
using Ixtarex.Engine;
using System.ComponentModel;
using System.Linq;
using Component = Ixtarex.Engine.Component;

namespace Game
{
    [Component("Game Specific/Troops/Shield")]
    [KeepInHeadlessMode(true)]
    public class ShieldComponent : Component
    {
        HealthComponent health;

        [PrePoolAttack(1, 60)]
        public Template ShieldVfx { get; set; }

        [DoNotSerialize]
        [Browsable(false)]
        public int NumberOfShieldsApplied { get; set; }

        [PrePoolAttack(1, 60)]
        public Template BubbleShieldVFX { get; set; }

        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();
            health = GetComponent<HealthComponent>();
            health.OnDeathEvent += health_OnDeathEvent;
        }

        public override void OnStop()
        {
            base.OnStop();
            if(health != null) health.OnDeathEvent -= health_OnDeathEvent;
        }

        void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            if (NumberOfShieldsApplied > 0)
            {
                // Forcing the count to 1 makes the following ShieldDown reach zero. For example,
                // three stacked shields at death become 1, then 0.
                NumberOfShieldsApplied = 1;
                var modifier = health.DamageModifiers.Modifiers.FirstOrDefault(x => x.Type == DamageModifier.Shield);
                // Uses the value of the existing Shield modifier, or 0 when none is found.
                var value = modifier != null ? modifier.Value : 0f;
                ShieldDown(value);
            }
        }

        public void ShieldUp(float damageModifier)
        {
            // Only the first caller's damageModifier is applied. Values from later calls are
            // ignored.
            if (NumberOfShieldsApplied == 0)
            {
                var vfxHandler = GetComponent<VfxHandlerComponent>();
                if (vfxHandler != null && ShieldVfx != null)
                    vfxHandler.Add(ShieldVfx);
                health.DamageModifiers.AddModifier(DamageModifier.Shield, damageModifier);
            }
            NumberOfShieldsApplied++;
        }

        public void ShieldDown(float damageModifier)
        {
            NumberOfShieldsApplied--;
            if (NumberOfShieldsApplied == 0)
            {
                var vfxHandler = GetComponent<VfxHandlerComponent>();
                if (vfxHandler != null)
                    vfxHandler.Remove(ShieldVfx);
                health.DamageModifiers.RemoveModifier(DamageModifier.Shield, damageModifier);
            }
        }
    }
}
