/*
 * Runs a defensive area spell. On every constant-rate tick it applies a burn, with zero instant
 * damage, to each attacking soldier within EffectRadius of the object. It counts EruptionTimer
 * down from EruptionDuration seconds. At zero it plays the outro, hands the emitter to the sound
 * manager, switches the visual to its end clip and destroys itself. Outside headless mode OnStart
 * creates a looping sound and a visual whose animator goes start → loop → end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [KeepInHeadlessMode(true), Component("Game Specific/Spells/Eruption", false)]
    class EruptionSpellComponent : DefensiveSpellComponent
    {

        [DisplayableParameter("EffectArea")]
        public float EffectRadius { get; private set; }

        public float FireDuration { get; private set; }

        public float FireInterval { get; private set; }

        public float FireDamage { get; private set; }

        [DisplayableParameter("DPS")]
        public float DamageInfo { get; set; }

      public Template EruptionVFX{ get; private set; }

      [Sound]
      public string EruptionSFX{ get; private set; }

      [DisplayableParameter("Duration")]
      public float EruptionDuration{ get; set; }

        [DoNotSerialize]
      public ConstantTime EruptionTimer{ get; private set; }

      EmbeddedAnimatorComponent eruptionAnimator;
        SoundEmitter soundEmitter;
        ObjectTrackerComponent objectTracker;

        public EruptionSpellComponent()
        {
            // EruptionDuration is read as seconds by ConstantTime.FromSeconds.
            EruptionDuration = 10000f;
        }

        public override void OnStart()
        {
            base.OnStart();

            this.objectTracker = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ObjectTrackerComponent>();
            EruptionTimer = ConstantTime.FromSeconds(EruptionDuration);

            if (!Scene.Headless)
            {
                soundEmitter = VoxManager.CreateEmitter(EruptionSFX, GameObject.WorldPosition);
                soundEmitter.PlayVXN("introLoop");

                // The animator lives on the first child of the spawned template.
                GameObject go = Scene.Root.AddGameObject(EruptionVFX, GameObject.WorldPosition, null).Children.FirstOrDefault();
                eruptionAnimator = go.GetComponent<EmbeddedAnimatorComponent>();
                eruptionAnimator.CurrentClip = eruptionAnimator.GetClipIndex("start");
                eruptionAnimator.Loop = false;
                eruptionAnimator.Time = 0.0f;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Switches from the one-shot start clip to the looping clip once the start clip's time
            // reaches 1.
            if (eruptionAnimator != null && !eruptionAnimator.Loop && eruptionAnimator.Time >= 1.0f)
            {
                eruptionAnimator.CurrentClip = eruptionAnimator.GetClipIndex("loop");
                eruptionAnimator.Loop = true;
                eruptionAnimator.Time = 0.0f;
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            foreach (GameObject go in GetAffectedObjects(GameObject.WorldPosition, objectTracker))
            {
                // The burn is reapplied on every tick to everyone in range, so it keeps being
                // renewed while targets stay inside.
                var burnDamage = new HealthComponent.BurnDamage();
                burnDamage.Damage = FireDamage;
                burnDamage.BurnFrequency = ConstantTime.FromSeconds(FireInterval);
                burnDamage.BurnTime = ConstantTime.FromSeconds(FireDuration);
                go.GetComponent<HealthComponent>().Damage(0.0f, true, DamageOrigin.Card, null, burnDamage);
            }

            EruptionTimer -= Scene.ConstantDeltaTime;
            if (EruptionTimer <= ConstantTime.Zero)
            {
                if (soundEmitter != null)
                {
                    soundEmitter.PlayVXN("outro");
                    // The sound manager disposes the emitter once the outro finishes, and the
                    // field is cleared so no later code touches it.
                    Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(soundEmitter);
                    soundEmitter = null;
                }

                if (eruptionAnimator != null)
                {
                    eruptionAnimator.CurrentClip = eruptionAnimator.GetClipIndex("end");
                    eruptionAnimator.Loop = false;
                    eruptionAnimator.Time = 0.0f;
                }

                GameObject.Destroy();

            }
        }

        public override float Progress
        {
            get
            {
                // Gives the fraction of time remaining, falling from 1 to 0; 2.5 s left of 10 s
                // gives 0.25.
                return GameMath.Clamp01(EruptionTimer.Seconds / EruptionDuration);
            }
        }

        public override void ScalePreview(GameObject preview)
        {
           // The preview is scaled by EffectRadius on X and Z.
           preview.LocalScale = new Vector3(EffectRadius, 1.0f, EffectRadius);
        }

        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            // Only attacking soldiers within EffectRadius of the cast point are affected.
            return objectTracker.GetAll(TrackedObject.AttackingSoldier, castPosition, EffectRadius);
        }

        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // The cast is valid when the pathfinding range check with ValidPositionCostFunc passes
            // within EffectRadius.
            return pathfinding.IsInRange(castPosition, EffectRadius, DefensiveSpellComponent.ValidPositionCostFunc);
        }
    }

}
