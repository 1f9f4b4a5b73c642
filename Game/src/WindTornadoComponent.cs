/*
 * Spawns an area effect that, on each fixed tick, counts down a damage timer and a lifetime timer.
 * When the damage timer runs out it damages enemies within TornadoRadius, and every tick it gives
 * the pet caster or its master a damage-origin modifier while they stand within
 * TornadoGaleProtectionRadius. OnStart must run first, since it sets both timers and the object
 * tracker and, outside headless mode, starts the looping visual and sound. OnStop winds the visual
 * and sound down, ResetTornadoTimer extends the lifetime, and UpdatePosition moves the object and
 * its sound together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Wind Tornado", false)]
    class WindTornadoComponent : Component
    {
        [Radius]
        public float TornadoRadius { get; set; }

        public float TornadoDuration { get; set; }
        public float TornadoDamage { get; set; }
        public float TornadoDamageInterval { get; set; }
        public DamageOrigin TornadoGaleProtectionOrigin { get; set; }
        public float TornadoGaleProtectionRadius { get; set; }
        public float TornadoGaleProtectionPercentage { get; set; }
        public float TornadoGaleProtectionDuration { get; set; }
        public bool IsDefensive { get; set; }

        public DamageOrigin DamageOrigin { get; set; }

        [PrePoolAttack(1, 2)]
        public Template TornadoVFX { get; set; }

        [PrePoolAttack(2, 2)]
        public Template TornadoGaleVFX { get; set; }
        public Template NormalGaleVFX;

        [Sound]
        public string TornadoSFX { get; set; }

        [DoNotSerialize]
        public ConstantTime DamageTimer { get; private set; }
        [DoNotSerialize]
        public ConstantTime TornadoTimer { get; private set; }

        [DoNotSerialize]
        public AttackPetComponent PetCaster { get; set; }

        /// <summary>
        /// These are created only outside headless mode, so they stay null in headless runs; OnStop
        /// nulls them after handing them off.
        /// </summary>
        SoundEmitter tornadoEmitter = null;
        ObjectTrackerComponent objectTracker;
        GameObject tornadoVFX = null;

        public override void OnStart()
        {
            base.OnStart();
            
            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();


            // Both timers start at their full length, so the first damage lands one interval after
            // start rather than on the first tick.
            DamageTimer = ConstantTime.FromSeconds(TornadoDamageInterval);
            TornadoTimer = ConstantTime.FromSeconds(TornadoDuration);
            if (!Scene.Headless)
            {
                if (TornadoVFX != null)
                {
                    tornadoVFX = GameObject.AddGameObject(TornadoVFX, GameObject.WorldPosition);
                }
                if (!String.IsNullOrEmpty(TornadoSFX))
                {
                    tornadoEmitter = VoxManager.CreateEmitter(TornadoSFX, GameObject.WorldPosition, -1, -1);
                    tornadoEmitter.PlayVXN("startLoop", -1.0f);
                }
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // Both timers drop by the fixed step each tick, and the lifetime check comes last, so
            // the tornado still deals damage and grants protection on the tick it expires.
            DamageTimer = DamageTimer - Scene.ConstantDeltaTime;
            TornadoTimer = TornadoTimer - Scene.ConstantDeltaTime;

            //Skill Damage
            if (DamageTimer <= ConstantTime.Zero)
            {
                // A defensive tornado hits the attacking army, an offensive one the defenders and
                // their turrets. The list is
                // copied first so targets can be damaged while it is iterated.
                List<GameObject> targets = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldier : TrackedObject.DefendingSoldierOrBuilding, GameObject.WorldPosition, TornadoRadius, ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.NonReachable).ToList();
                foreach (var target in targets)
                {
                    target.GetComponent<HealthComponent>().Damage(TornadoDamage, IsDefensive, DamageOrigin);
                }
                // The interval is added rather than assigned so overshoot carries over: with a 1 s
                // interval and a timer at -0.05 s it becomes 0.95 s, which keeps the cadence
                // steady. With an interval of zero the timer never rises above zero, so damage
                // lands on every tick.
                DamageTimer = DamageTimer + ConstantTime.FromSeconds(TornadoDamageInterval);
            }

            //Origin Modifier
            List<GameObject> galeTargets = objectTracker.GetAll(IsDefensive ? TrackedObject.DefendingSoldier : TrackedObject.AttackingSoldier, GameObject.WorldPosition, TornadoGaleProtectionRadius, ObjectTrackerComponent.ExcludeFilter.NonDeployed | ObjectTrackerComponent.ExcludeFilter.NonReachable).ToList();

            // Gale targets come from the tornado's own side and use their own radius, and the
            // modifier is added again on every tick for as long as the caster or master stays
            // inside.
            foreach (var target in galeTargets)
            {
                if (target == PetCaster.GameObject || target == PetCaster.Master)
                {
                    target.GetComponent<HealthComponent>().DamageOriginModifiers.AddModifier(TornadoGaleProtectionOrigin, TornadoGaleProtectionPercentage, ConstantTime.FromSeconds(TornadoGaleProtectionDuration));
                    if (!Scene.Headless && TornadoGaleVFX != null)
                    {
                        // The normal gale effect is removed while the tornado gale effect shows,
                        // and the delegate passed to Add puts the normal gale effect back.
                        target.GetComponent<VfxHandlerComponent>().Remove(NormalGaleVFX);
                        target.GetComponent<VfxHandlerComponent>().Add(TornadoGaleVFX, Time.FromSeconds(TornadoGaleProtectionDuration),delegate { target.GetComponent<VfxHandlerComponent>().Add(NormalGaleVFX, default(Time)); });
                    }
                }
            }

            //Tornado timeout
            if (TornadoTimer <= ConstantTime.Zero)
            {
                GameObject.Destroy();
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if (tornadoVFX != null)
            {
                // An end trigger lets the effect run its own ending, and effects without one are
                // destroyed at once.
                var vxfEndTrigger = tornadoVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vxfEndTrigger != null) vxfEndTrigger.TriggerEnd();
                else tornadoVFX.Destroy();

                tornadoVFX = null;
            }

            if (tornadoEmitter != null)
            {
                // The emitter plays its outro and is handed to the sound manager for disposal when
                // it finishes; nulling it stops UpdatePosition from moving it afterwards.
                tornadoEmitter.PlayVXN("outro", -1.0f);
                Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(tornadoEmitter);
                tornadoEmitter = null;
            }


            


        }

        public void ResetTornadoTimer()
        {
            // Restarts the full lifetime without touching the damage timer, so the damage cadence
            // is unaffected.
            TornadoTimer = ConstantTime.FromSeconds(TornadoDuration);
        }

        public void UpdatePosition(Vector3 position)
        {
            // Only the object and its sound move, and the tornado visual stays where OnStart
            // spawned it.
            this.GameObject.WorldPosition = position;
            if (tornadoEmitter != null)
            {
                tornadoEmitter.SetPosition(position);
            }
        }
    }
}
