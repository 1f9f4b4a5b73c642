/*
 * Shields the attacking soldiers within Radius of the cast point when the spell starts. Each
 * shielded soldier gets ShieldUp and a death subscription, and is kept in shieldedObjects.
 * OnConstantUpdate counts up a timer. When the timer reaches Duration or no shielded soldier is
 * left, it lowers every shield, unsubscribes and moves to Ending. The next update then destroys
 * the spell's own object. OnStop lowers any shields still up when the spell is stopped early.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [KeepInHeadlessMode]
    [Component("Game Specific/Spells/Magic Shield", false)]
    class MagicShieldSpellComponent : SpellComponent
    {
        private enum State
        {
            SpellOn,
            Ending
        };

        State state;
        ConstantTime spellTimer;
        ObjectTrackerComponent objectTracker = null;
        /// <summary>
        /// Every entry has had ShieldUp and a death subscription; each removal path pairs
        /// ShieldDown with unsubscribing, except death, which only unsubscribes.
        /// </summary>
        List<GameObject> shieldedObjects = new List<GameObject>();

        [DisplayableParameter("EffectArea")]
        [Radius]
        public float Radius { get; set; }

        [DisplayableParameter("Duration")]
        public float Duration { get; set; }

        /// <summary>
        /// The same value goes to ShieldUp and ShieldDown, so each raise is matched by its
        /// lowering.
        /// </summary>
        public float ShieldDamageModifier { get; set; }

        [PrePoolAttack(1, 2)]
        public Template CastingVfx { get; set; }

        [Sound]
        public string CastingSfx { get; set; }

        [Sound]
        public string CastingEndSfx { get; set; }

        /// <summary>
        /// Only displayed; nothing in this class reads it.
        /// </summary>
        [DisplayableParameter("DamageReduction")]
        public int InfoPercent { get; set; }

        public MagicShieldSpellComponent()
        {
            Radius = 40;
            Duration = 8;
            ShieldDamageModifier = 0.5f;
        }

        public override void OnStart()
        {
            base.OnStart();

            spellTimer = ConstantTime.Zero;
            GameObject greg = Scene.GetGameplay();
            objectTracker = greg.GetComponent<ObjectTrackerComponent>();

            // The soldier set is taken once, so soldiers entering the radius later are not
            // shielded.
            List<GameObject> soldiersInRange = objectTracker.GetAll(TrackedObject.AttackingSoldier, GameObject.WorldPosition, Radius).ToList();

            foreach (GameObject go in soldiersInRange)
            {
                // The Contains check keeps a soldier listed twice from being shielded twice.
                if (!shieldedObjects.Contains(go))
                {
                    ShieldComponent shield = go.GetComponent<ShieldComponent>();
                    HealthComponent health = go.GetComponent<HealthComponent>();

                    if (shield != null && health != null)
                    {
                        shield.ShieldUp(ShieldDamageModifier);
                        shieldedObjects.Add(go);
                        health.OnDeathEvent += health_OnDeathEvent;
                    }
                }
            }

            if (!Scene.Headless)
            {
                if (CastingVfx != null)
                    Scene.Root.AddGameObject(CastingVfx, GameObject.WorldPosition);

                if (!string.IsNullOrEmpty(CastingSfx))
                    VoxManager.PlaySound(CastingSfx);
            }

            state = State.SpellOn;
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            spellTimer += Scene.ConstantDeltaTime;

            switch (state)
            {
                case State.SpellOn:
                    // If no soldier was shielded at the start, the count is already zero and the
                    // spell ends on its first update.
                    if (spellTimer >= ConstantTime.FromSeconds(Duration) || shieldedObjects.Count == 0)
                    {
                        if (!string.IsNullOrEmpty(CastingEndSfx))
                            VoxManager.PlaySound(CastingEndSfx);

                        // Iterating backwards keeps RemoveAt from shifting entries not yet
                        // visited.
                        for (int i = shieldedObjects.Count - 1; i >= 0; i--)
                        {
                            shieldedObjects[i].GetComponent<ShieldComponent>().ShieldDown(ShieldDamageModifier);
                            shieldedObjects[i].GetComponent<HealthComponent>().OnDeathEvent -= health_OnDeathEvent;
                            shieldedObjects.RemoveAt(i);
                        }

                        state = State.Ending;
                    }
                    break;

                case State.Ending:
                    {
                        // Destruction comes one update after the shields drop, and OnStop then
                        // finds an empty list.
                        GameObject.Destroy();
                        break;
                    }
            }

        }

        public override void OnStop()
        {
            base.OnStop();

            foreach (GameObject go in shieldedObjects)
            {
                go.GetComponent<ShieldComponent>().ShieldDown(ShieldDamageModifier);
                go.GetComponent<HealthComponent>().OnDeathEvent -= health_OnDeathEvent;
            }

            shieldedObjects.Clear();
        }

        public override float Progress
        {
            get
            {
                // For example, 4 s into an 8 s spell gives 0.5; values past Duration clamp to 1.
                return GameMath.Clamp01(spellTimer.Seconds / Duration);
            }
        }

        void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            shieldedObjects.Remove(e.DeadGo);
            (sender as HealthComponent).OnDeathEvent -= health_OnDeathEvent;

            if (shieldedObjects.Count == 0)
                spellTimer = ConstantTime.FromSeconds(Duration);
        }

        public override void ScalePreview(GameObject preview)
        {
            preview.LocalScale = new Vector3(Radius, 1, Radius);
        }

        public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
        {
            return objectTracker.GetAll(TrackedObject.AttackingSoldier, castPosition, Radius);
        }

        public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
        {
            // Only the pathfinding range is checked; a cast with no soldiers in range is still
            // valid.
            return pathfinding.IsInRange(castPosition, Radius);
        }
    }
}
