/*
 * Gives a unit stacking timed shields. While at least one shield is held, the component listens to
 * its HealthComponent's damage event and keeps a LightShield damage modifier applied. Each damage
 * event uses up the shield with the least time left, and only the oldest shield counts down each
 * tick. When the list empties through expiry, damage or OnStop, CheckToEndEffect removes the
 * listener and the modifier, and every change refreshes the shield VFX.
 */
namespace Game
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using JsonFx.Json;
    using Ixtarex.Engine;
    
    [KeepInHeadlessMode(true)]
    [Ixtarex.Engine.Component("Game Specific/Troops/Light Shield", false)]
    internal class LightShieldComponent : Ixtarex.Engine.Component
    {
        private SoldierComponent soldier;
        private HealthComponent protectedHealth;
        private VfxHandlerComponent vfxHandler;
        private GameObject shieldVFX;
        /// <summary>
        /// Holds the time left on each shield, in the order they were added; only index 0 ticks.
        /// </summary>
        private List<Ixtarex.Engine.ConstantTime> shields;
        
        [DoNotSerialize]
        public List<Ixtarex.Engine.ConstantTime> Shields
        {
            get => this.shields;

            set => this.shields = value;
        }
        
        public LightShieldComponent()
        {
            this.Shields = new List<Ixtarex.Engine.ConstantTime>();
        }
        /// <summary>
        /// Caches sibling components. AddShield relies on protectedHealth, and the VFX code relies
        /// on soldier and vfxHandler being found here.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            
            this.soldier = this.GetComponent<SoldierComponent>();
            this.protectedHealth = this.GetComponent<HealthComponent>();
            this.vfxHandler = this.GetComponent<VfxHandlerComponent>();
        }
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (this.Shields.Any())
            {
                // Shields run one after another: with 2 s and 3 s held, the second only starts
                // counting once the first expires, for 5 s in all.
                this.Shields[0] = this.Shields[0] - this.Scene.ConstantDeltaTime;
                if (this.Shields[0] <= Ixtarex.Engine.ConstantTime.Zero)
                {
                    this.Shields.RemoveAt(0);
                    this.CheckToEndEffect();
                }
            }
        }
        public override void OnStop()
        {
            base.OnStop();

            this.Shields.Clear();
            this.CheckToEndEffect();
        }

        public void AddShield(Ixtarex.Engine.ConstantTime duration)
        {
            this.Shields.Add(duration);

            // The handler and modifier are added only for the first shield, so a stack never
            // registers the handler twice.
            if (this.Shields.Count == 1)
            {
                this.protectedHealth.OnDamage += this.OnProtectedDamage;
                this.protectedHealth.DamageModifiers.AddModifier(DamageModifier.LightShield, 0f, null, null);
            }

            this.UpdateShieldVFX();
        }

        private void OnProtectedDamage(object sender, HealthComponent.DamageEventArgs e)
        {
            if (Shields.Count > 0)
            {
                // Damage removes the shield with the least time left, so longer ones last.
                Shields.Remove(Shields.Min(x => x));
                CheckToEndEffect();
            }
        }
        private void CheckToEndEffect()
        {
            if (this.Shields.Count == 0)
            {
                if (this.protectedHealth != null)
                {
                    this.protectedHealth.OnDamage -= this.OnProtectedDamage;
                    this.protectedHealth.DamageModifiers.RemoveModifier(DamageModifier.LightShield, 0f);
                }
            }

            this.UpdateShieldVFX();
        }

        private void UpdateShieldVFX()
        {
            if (!this.Scene.Headless)
            {
                if (this.soldier.LightShieldVFX != null && this.soldier.LightShieldVFX.Count > 0)
                {
                    if (this.Shields.Count > 0)
                    {
                        if (this.shieldVFX == null)
                        {
                            this.shieldVFX = this.vfxHandler.Add(this.soldier.LightShieldVFX[0]);
                        }

                        if (this.shieldVFX != null)
                        {
                            // The clip name follows the stack size: one shield plays "loop" and
                            // three play "loop_3". The animator is only switched when the name
                            // differs.
                            string anim = "loop";
                            if (this.shields.Count > 1)
                            {
                                anim = anim + "_" + this.Shields.Count;
                            }

                            VFXAnimatorComponent animator = this.shieldVFX.GetComponent<VFXAnimatorComponent>();
                            if (animator.LoopAnimName != anim)
                            {
                                animator.ChangeLoopAnim(anim);
                            }
                        }
                    }
                    else
                    {
                        // With no shields left, the first LightShieldVFX entry is removed from the
                        // handler and the cached object is cleared.
                        this.vfxHandler.Remove(this.soldier.LightShieldVFX[0]);
                        this.shieldVFX = null;
                    }
                }
            }
        }
    }
}
