/*
 * Grants shields to the master when debuffed defensive buildings die. Attacks by this pet or its
 * master on a defence tower, or on a wall tower holding troops, put that building in DebuffTargets
 * and subscribe to its damage and death events. A hit from hero or pet damage starts or restarts
 * the entry's timer, and the constant update counts timers down and drops expired entries. A death
 * while the timer is running adds one shield to the master's LightShieldComponent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Game.Ai;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Troops/Pet Attack Light Element", false)]
    [KeepInHeadlessMode(true)]
    class PetAttackLightElementComponent : AttackPetComponent
    {   
        /// <summary>
        /// One tracked building; a null TimeLeft means it was attacked but has not yet taken hero
        /// or pet damage.
        /// </summary>
        public class DebuffTarget
        {
            public GameObject Target { get; set; }
            public ConstantTime? TimeLeft { get; set; }
        }


        /// <summary>
        /// Seconds a hero or pet hit keeps a building debuffed.
        /// </summary>
        public float DebuffDuration { get; set; }
        [DisplayableParameter("UnicornShieldDuration")]
        public float ShieldDuration { get; set; }
        [DisplayableParameter("UnicornShieldStacks")]
        public int MaxShieldStacks { get; set; }

        /// <summary>
        /// Every entry here has OnTargetDamage and OnTargetDeathEvent attached to its target's
        /// HealthComponent, so each removal must detach both.
        /// </summary>
        [DoNotSerialize]
        public List<DebuffTarget> DebuffTargets { get; set; }

        public PetAttackLightElementComponent()
        {
            DebuffTargets = new List<DebuffTarget>();
            DebuffDuration = 3f;
            ShieldDuration = 3f;
            this.MaxShieldStacks = 100000;
        }

        /// <summary>
        /// Listens to the pet's own AI and, when a master exists, to the master's AI, so attacks by
        /// either one can register a target.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();
            (AI as SoldierAi).OnAttackTarget += PetAttackLightElementComponent_OnAttackTarget;
            if (this.Master != null)
            {
                (Master.GetComponent<SoldierComponent>().AI as SoldierAi).OnAttackTarget += PetAttackLightElementComponent_OnAttackTarget;
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // Only running timers are counted down, and the copy lets expired entries be removed
            // from DebuffTargets inside the loop.
            var ListToClean = DebuffTargets.Where(x => x.TimeLeft.HasValue).ToList();

            foreach (var dt in ListToClean)
            {
                // With DebuffDuration 3 and a 0.1 s constant step, an entry with no further hero
                // or pet hit expires after 30 updates.
                dt.TimeLeft -= this.Scene.ConstantDeltaTime;
                if (dt.TimeLeft <= ConstantTime.Zero)
                {
                    dt.Target.GetComponent<HealthComponent>().OnDamage -= OnTargetDamage;
                    dt.Target.GetComponent<HealthComponent>().OnDeathEvent -= OnTargetDeathEvent;
                    DebuffTargets.Remove(dt);
                }
            }
        }

        /// <summary>
        /// Detaches from both AIs and from every tracked building, then empties the list, so no
        /// events reach this component after it stops.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            (AI as SoldierAi).OnAttackTarget -= PetAttackLightElementComponent_OnAttackTarget;
            if (this.Master != null)
            {
                (Master.GetComponent<SoldierComponent>().AI as SoldierAi).OnAttackTarget -= PetAttackLightElementComponent_OnAttackTarget;
            }

            foreach (var dt in DebuffTargets)
            {
                var hc = dt.Target.GetComponent<HealthComponent>();
                hc.OnDeathEvent -= OnTargetDeathEvent;
                hc.OnDamage -= OnTargetDamage;
            }
            DebuffTargets.Clear();
        }

        void PetAttackLightElementComponent_OnAttackTarget(object sender, SoldierAi.AttackTargetArgs e)
        {
            var bc = e.Target.GetComponent<BuildingComponent>();
            // The wall tower counts only while its TowerContainerComponent still holds troops.
            if ((bc != null) &&
                (bc.BuildingType == BuildingComponent.Category.DefenceTower ||
                ((bc.BuildingType == BuildingComponent.Category.WallTower) && (bc.GetComponent<TowerContainerComponent>().Troops.Any()))))

            {
                // Entries that never took hero or pet damage are dropped before the new target is
                // considered, so only buildings with running timers stay alongside it.
                DebuffTargets.RemoveAll(x => !x.TimeLeft.HasValue);
                // A building already tracked with a running timer is not added or subscribed a
                // second time.
                if (!DebuffTargets.Any(x => x.Target == e.Target))
                {
                    DebuffTargets.Add(new DebuffTarget() { Target = e.Target });
                    e.Target.GetComponent<HealthComponent>().OnDamage += OnTargetDamage;
                    e.Target.GetComponent<HealthComponent>().OnDeathEvent += OnTargetDeathEvent;
                }
            }
        }

        private void OnTargetDamage(object sender, HealthComponent.DamageEventArgs e)
        {
            // Damage from any other origin leaves the timer as it was, so an unhit target never
            // gets a shield.
            if (e.Origin == DamageOrigin.Hero || e.Origin == DamageOrigin.Pet)
            {
                var damaged = sender as HealthComponent;
                var tt = DebuffTargets.FirstOrDefault(x => x.Target == damaged.GameObject);
                if (tt != null)
                {
                    // Each qualifying hit resets the countdown to the full duration rather than
                    // adding to it.
                    tt.TimeLeft = ConstantTime.FromSeconds(DebuffDuration);
                }
            }
        }

        private void OnTargetDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            
            var tt = DebuffTargets.FirstOrDefault(x => x.Target == e.DeadGo);
            if (tt != null)
            {
                // A death counts only inside the debuff window; pending or expired buildings give
                // nothing.
                if (tt.TimeLeft.HasValue)
                {
                    if (this.Master != null)
                    {
                        var ls = this.Master.GetComponent<LightShieldComponent>();
                        // The shield is added only while the master's shield count is below
                        // MaxShieldStacks, whose default is 100000.
                        if (ls != null && ls.Shields.Count < MaxShieldStacks)
                        {
                            ls.AddShield(ConstantTime.FromSeconds(ShieldDuration));
                        }
                    }
                }
                // The dead building is unsubscribed and removed whether or not a shield was
                // granted.
                var hc = tt.Target.GetComponent<HealthComponent>();
                hc.OnDeathEvent -= OnTargetDeathEvent;
                hc.OnDamage -= OnTargetDamage;
                DebuffTargets.Remove(tt);
            }
        }
    }
}
