/*
 * Keeps a health-bearing shield on each soldier of the pet's own side within ShieldRange while the
 * pet is alive, and records each pairing in CurrentShields. Each constant update scans the
 * tracker, reactivates deactivated shields for targets back in range, creates shields for new
 * targets, and deactivates or kills shields on targets that left range. Death handlers on the
 * shields and on the protected objects clear or drop entries. A change back to the pet's starting
 * side flags entries for pruning on the next update, and OnStop kills every remaining shield and
 * unsubscribes the handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Game.Ai;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Pet Defense Light Element", false)]
    class PetDefenseLightElementComponent : AttackPetComponent, IEffectRange
    {
        /// <summary>
        /// Used both as the tracker search radius and as the reported EffectRange.
        /// </summary>
        [Radius]
        public float ShieldRange { get; set; }

        /// <summary>
        /// Max health given to a shield whose target is a building (default 200); troops get
        /// ShieldTroopHealth (default 100).
        /// </summary>
        [DisplayableParameter("UnicornShieldBuilding")]
        public float ShieldBuildingHealth { get; set; }

        [DisplayableParameter("UnicornShieldTroop")]
        public float ShieldTroopHealth { get; set; }

        public Template ShieldTemplate { get; set; }

        /// <summary>
        /// One entry per protected target. An entry's Shield is set to null when its shield dies,
        /// but the entry stays, so that target is not given a new shield while the entry remains.
        /// </summary>
        [DoNotSerialize]
        public List<ShieldOnTarget> CurrentShields { get; set; }


        /// <summary>
        /// Side captured at start; RemoveShield and the side-change handler compare soldiers' sides
        /// against it.
        /// </summary>
        [DoNotSerialize]
        public bool OriginalIsDefensive { get; set; }
        public float EffectRange
        {
            get { return ShieldRange; }
        }

        /// <summary>
        /// Set by the side-change handler and consumed once by the next constant update.
        /// </summary>
        private bool checkCanRemember = false;


        public class ShieldOnTarget
        {
            public AquaBubbleShieldComponent Shield;
            public AttackTarget Target;
            /// <summary>
            /// While true, an entry whose shield is gone is kept in the list; it is cleared only by
            /// the side-change handler.
            /// </summary>
            public bool CanRemember = true;
        }

        public PetDefenseLightElementComponent()
        {
            CurrentShields = new List<ShieldOnTarget>();

            ShieldRange = 50.0f;

            ShieldBuildingHealth = 200.0f;

            ShieldTroopHealth = 100.0f;
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            // Captured once here, so later side flips go through the handler and are judged
            // against this value.
            OriginalIsDefensive = IsDefensive;

            OnChangedIsDefensive += PetDefenseLightElementComponent_OnChangedIsDefensive;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (health.Alive && ShieldTemplate != null)
            {
                // Searches the same side as the pet, i.e. allies. The result is materialised
                // because it is also used below to find out-of-range targets.
                List<GameObject> objectsInRadius = objectTracker.GetAll(IsDefensive ? TrackedObject.DefendingSoldier : TrackedObject.AttackingSoldier, GameObject.WorldPosition, ShieldRange).ToList();

                List<ShieldOnTarget> addShieldOnTargets = new List<ShieldOnTarget>();

                foreach (GameObject gameObject in objectsInRadius)
                {
                    var shieldOnTarget = CurrentShields.FirstOrDefault(x => x.Target.GameObject == gameObject);

                    if (shieldOnTarget != null)
                    {
                        //Already shielded target, reactivate shield if deactivated

                        if (shieldOnTarget.Shield != null && !shieldOnTarget.Shield.ShieldActivated)
                        {
                            // The shield was only deactivated by RemoveShield, so the same object
                            // is reused instead of spawning a new one.
                            shieldOnTarget.Shield.ActivateShield();

                            // Deactivation unsubscribed this shield's death handler, so it is
                            // added again here.
                            shieldOnTarget.Shield.GetComponent<HealthComponent>().OnDeathEvent += OnShieldDeathEvent;
                            shieldOnTarget.Target.HealthComp.OnDeathEvent += OnProtectedObjectDeathEvent;
                        }
                    }
                    else
                    {
                        //Add shield on new target

                        var attackTarget = new AttackTarget(gameObject);

                        // New pairings are held apart and appended only at the end, so the
                        // out-of-range and pruning passes below work only on pairings that existed
                        // before this update.
                        addShieldOnTargets.Add(new ShieldOnTarget
                        {
                            Target = attackTarget,
                            Shield = AddShield(attackTarget)
                        });
                    }
                }

                //Disable shield on out of range targets

                var removeShieldOnTarget = CurrentShields.Where(x => !objectsInRadius.Contains(x.Target.GameObject) && x.Shield != null).Select(x => x.Shield).ToList();

                // The list is materialised first because RemoveShield can change the entries'
                // Shield fields while the loop runs.
                foreach (AquaBubbleShieldComponent shieldComponent in removeShieldOnTarget)
                {
                    // A live shield on a soldier whose side now differs from OriginalIsDefensive
                    // is killed; any other live shield is deactivated and kept for reuse.
                    RemoveShield(shieldComponent);
                }

                if (checkCanRemember)
                {
                    checkCanRemember = false;

                    // Deferred query: it must be enumerated by the unsubscribe below before
                    // RemoveAll runs, or it would find nothing left to unsubscribe.
                    var toRemove = CurrentShields.Where(x => x.Shield == null && !x.CanRemember);

                    toRemove.ForEach(x => x.Target.HealthComp.OnDeathEvent -= OnProtectedObjectDeathEvent);

                    CurrentShields.RemoveAll(x => x.Shield == null && !x.CanRemember);
                }

                //Add new shield on target list

                CurrentShields.AddRange(addShieldOnTargets);
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            // Kills every live shield and drops the target death handler on every entry before the
            // list is cleared.
            foreach (ShieldOnTarget shieldOnTarget in CurrentShields)
            {
                if (shieldOnTarget.Shield != null)
                {
                    var healthComponent = shieldOnTarget.Shield.GetComponent<HealthComponent>();

                    if (healthComponent != null)
                    {
                        healthComponent.Kill();
                    }

                    // Cleared whether or not a health component was found.
                    shieldOnTarget.Shield = null;
                }

                shieldOnTarget.Target.HealthComp.OnDeathEvent -= OnProtectedObjectDeathEvent;
            }

            CurrentShields.Clear();

            // Matches the subscription made in OnPostStart.
            OnChangedIsDefensive -= PetDefenseLightElementComponent_OnChangedIsDefensive;
        }

        private AquaBubbleShieldComponent AddShield(AttackTarget target)
        {
            // Created suspended and parented to the target, so the visual effect, health and death
            // handler are set before FinishCreate below.
            var shield = target.GameObject.AddGameObject(ShieldTemplate, target.Position, null, null, CreateOptions.SuspendCreate).GetComponent<AquaBubbleShieldComponent>();

            if (target.IsSoldier)
            {
                // Uses the first entry of the soldier's effect list, or none when the list is
                // missing or empty.
                shield.BubbleShieldVFX = target.Soldier.LightShieldVFX != null && target.Soldier.LightShieldVFX.Count > 0 ? target.Soldier.LightShieldVFX[0] : null;
            }
            else if (target.IsBuilding)
            {
                shield.BubbleShieldVFX = target.Building.LightShieldVFX;
            }

            shield.ReturnExcessDamage = true;

            // For example, with the defaults a building gets a 200-health shield and a troop gets
            // 100.
            shield.GetComponent<HealthComponent>().MaxHealth = target.IsBuilding ? ShieldBuildingHealth : ShieldTroopHealth;
            shield.GetComponent<HealthComponent>().OnDeathEvent += OnShieldDeathEvent;

            shield.GameObject.FinishCreate();

            // Subscribed each time a shield is created; the handler unsubscribes itself when the
            // target dies.
            target.HealthComp.OnDeathEvent += OnProtectedObjectDeathEvent;

            return shield;
        }

        /// <summary>
        /// Called for out-of-range shields and from the shield death handler. A dead shield, or one
        /// without health, keeps its entry with Shield set to null, so the target stays remembered.
        /// </summary>
        private void RemoveShield(AquaBubbleShieldComponent shield)
        {
            if (shield == null)
            {
                return;
            }

            // If no entry matches, for example because the target's death already dropped it,
            // nothing is done.
            ShieldOnTarget shieldOnTarget = CurrentShields.FirstOrDefault(x => x.Shield == shield);

            if (shieldOnTarget != null)
            {
                var shieldHealth = shield.GetComponent<HealthComponent>();

                if (shieldHealth != null && shieldHealth.Alive)
                {
                    if (shieldOnTarget.Target.IsSoldier
                        && shieldOnTarget.Target.Soldier.IsDefensive != OriginalIsDefensive)
                    {
                        // If the shield's death event fires from this kill, the death handler
                        // comes back here and takes the dead branch, which nulls the entry's
                        // Shield.
                        shieldHealth.Kill();
                    }
                    else
                    {
                        shield.DeactivateShield();

                        // Unsubscribed so a deactivated shield's death does not reach
                        // RemoveShield; it is subscribed again when the shield is reactivated.
                        shieldHealth.OnDeathEvent -= OnShieldDeathEvent;
                    }
                }
                else
                {
                    if (shieldHealth != null) shieldHealth.OnDeathEvent -= OnShieldDeathEvent;

                    shieldOnTarget.Shield = null;
                }
            }
        }

        private void OnShieldDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            // The dead object is the shield itself, so its entry is found by shield reference.
            RemoveShield(e.DeadGo.GetComponent<AquaBubbleShieldComponent>());
        }

        private void OnProtectedObjectDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            (sender as HealthComponent).OnDeathEvent -= OnProtectedObjectDeathEvent;

            // Unlike a shield's death, a target's death removes its whole entry. The shield is
            // detached from the entry but not killed here.
            var shieldOnTarget = CurrentShields.FirstOrDefault(x => x.Target.GameObject == e.DeadGo);

            if (shieldOnTarget != null)
            {
                if (shieldOnTarget.Shield != null)
                {
                    var shieldHealth = shieldOnTarget.Shield.GetComponent<HealthComponent>();

                    if (shieldHealth != null)
                    {
                        shieldHealth.OnDeathEvent -= OnShieldDeathEvent;
                    }

                    shieldOnTarget.Shield = null;
                }

                CurrentShields.Remove(shieldOnTarget);
            }
        }

        /// <summary>
        /// Acts only when the pet returns to its starting side. Example: OriginalIsDefensive is
        /// true and the pet flips to false and back to true; entries for soldiers whose IsDefensive
        /// is still false lose CanRemember and are dropped on the next update once their Shield is
        /// null.
        /// </summary>
        private void PetDefenseLightElementComponent_OnChangedIsDefensive(object sender, bool newValue)
        {
            if (newValue == OriginalIsDefensive)
            {
                CurrentShields.Where(x => x.Target.IsSoldier && x.Target.Soldier.IsDefensive != OriginalIsDefensive)
                    .ForEach(x => x.CanRemember = false);

                checkCanRemember = true;
            }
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
    }
}
