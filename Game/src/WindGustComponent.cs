/*
 * Runs a gust that spreads outward from its object at ground level, hitting each enemy soldier
 * inside the growing radius once. Each constant tick widens the radius until it reaches GustRange.
 * Newly reached soldiers take damage and are recorded in AffectedTroops so they are never hit
 * twice. Survivors that allow knockback are captured: stunned, blocked, and slid from their start
 * point toward an end point over KnockbackDuration. They are released when time runs out, the next
 * position is not valid for pathfinding, they die, or the component stops. The gust destroys
 * itself once fully grown with no troop still captured.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Linq;
using Ixtarex.Engine;
using Game;

namespace Game
{
    [KeepInHeadlessMode(true)]
    [Component("Game Specific/Troops/Wind Gust")]
    class WindGustComponent : Component
    {
        /// <summary>
        /// Records one troop hit by this gust. Captured troops also hold the knockback path and the
        /// elapsed time.
        /// </summary>
        public class AffectedTroop
        {
            public GameObject Troop { get; set; }
            public Vector3 StartPosition { get; set; }
            public Vector3 EndPosition { get; set; }
            public bool Captured { get; set; }
            /// <summary>
            /// Grows by one constant tick per update while captured. It drives both the lerp
            /// fraction and the time-out.
            /// </summary>
            public ConstantTime Duration { get; set; }
        }

        public float GustRange { get; set; }
        public float GustSpeed { get; set; }
        public float GustDamage { get; set; }
        public float KnockbackDistance { get; set; }
        public float KnockbackSpeed { get; set; }
        public bool IsDefensive { get; set; }
        public DamageOrigin DamageOrigin { get; set; }

        [PrePoolAttack(1, 2)]
        public Template GustVFX { get; set; }

        [DoNotSerialize]
        public List<AffectedTroop> AffectedTroops { get; private set; }
        [DoNotSerialize]
        public float CurrentRadius { get; private set; }

        /// <summary>
        /// Defaults to 2 seconds. OnStart replaces it with distance over speed when a knockback
        /// speed is set.
        /// </summary>
        [DoNotSerialize, Browsable(false)]
        public float KnockbackDuration { get; set; }

        private ObjectTrackerComponent objectTracker;
        private GamePathfindingComponent pathfinding;

        public WindGustComponent() : base()
        {
            AffectedTroops = new List<AffectedTroop>();
            KnockbackDuration = 2;
        }

        public override void OnStart()
        {
            base.OnStart();
            objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
            pathfinding = Scene.GetGameplay().GetComponent<GamePathfindingComponent>();

            // For example, a distance of 6 at speed 3 gives a 2-second knockback.
            if (KnockbackSpeed > 0)
                KnockbackDuration = KnockbackDistance / KnockbackSpeed;

            if (!Scene.Headless && GustVFX != null)
            {
                Scene.Root.AddGameObject(GustVFX, GameObject.WorldPosition);
            }
        }
        /// <summary>
        /// Each captured troop uses the flying or ground check according to its SoldierComponent's
        /// Flying flag.
        /// </summary>
        private static Func<int, int> ValidAreaCostFunc = GamePathfindingComponent.MakeCostFunc(-1, -1, -1, -1, -1);
        private static Func<int, int> ValidAreaFlyingCostFunc = GamePathfindingComponent.MakeFlyingCostFunc();

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (CurrentRadius < GustRange)
            {
                // The radius grows by speed times tick length. For example, speed 10 with a
                // 0.05-second tick adds 0.5 per tick, so the last step can pass GustRange.
                CurrentRadius += GustSpeed * Scene.ConstantDeltaTime.Seconds;

                var pos = GameObject.WorldPosition;
                // Flattening the centre makes the range query and knockback direction start from
                // ground level under the gust.
                pos.Y = 0;

                // Defensive gusts hit attacking soldiers and others hit defenders. The Except
                // drops everyone already recorded, captured or not.
                var ts = objectTracker.GetAll(
                    objectType: IsDefensive ? TrackedObject.AttackingSoldier : TrackedObject.DefendingSoldier,
                    position: pos,
                    maxRange: CurrentRadius,
                    filter: ObjectTrackerComponent.ExcludeFilter.NonDeployed).Except(AffectedTroops.Select(x => x.Troop)).ToList();

                foreach (var got in ts)
                {
                    var got_health = got.GetComponent<HealthComponent>();
                    got_health.Damage(GustDamage, damageFriendlyFire: IsDefensive, origin: DamageOrigin);
                    var got_soldier = got.GetComponent<SoldierComponent>();
                    // Troops that die from the hit or cannot be knocked back are still recorded
                    // uncaptured, so later ticks skip them.
                    if (got_health.Alive && got_soldier != null && got_soldier.CanBeKnockbacked)
                    {
                        // The end point lies KnockbackDistance away along the line from the gust
                        // centre through the troop.
                        var dir = (got.WorldPosition - pos).GetNormalized();

                        var hit = new AffectedTroop
                        {
                            Troop = got,
                            StartPosition = got.WorldPosition,
                            EndPosition = got.WorldPosition + dir * KnockbackDistance
                        };
                        AffectedTroops.Add(hit);
                        Capture(hit);
                    }
                    else
                    {
                        AffectedTroops.Add(new AffectedTroop { Troop = got });
                    }
                }
            }
            foreach (var got in AffectedTroops.Where(x => x.Captured))
            {
                got.Duration += Scene.ConstantDeltaTime;
                bool kill = false;
                if (got.Duration >= ConstantTime.FromSeconds(KnockbackDuration))
                    kill = true;

                // The fraction is clamped to 0..1. For example, 1 second into a 2-second knockback
                // places the troop halfway between start and end.
                var pos = Vector3.Lerp(got.StartPosition, got.EndPosition, (got.Duration.Seconds / KnockbackDuration).Clamp01());

                if (pathfinding.IsPositionValid(pos, costFunc: got.Troop.GetComponent<SoldierComponent>().Flying ? ValidAreaFlyingCostFunc : ValidAreaCostFunc))
                {
                    got.Troop.WorldPosition = pos;
                    got.Troop.GetComponent<PathfindingAgentComponent>().SetPosition(pos);
                }
                else
                {
                    // The troop stays at its last valid position and is released this tick.
                    kill = true;
                }
                if (kill)
                {
                    Release(got);
                }
            }
            // autodestruct if not being used
            if (CurrentRadius >= GustRange && AffectedTroops.All(x => !x.Captured))
                GameObject.Destroy();
        }

        public override void OnStop()
        {
            base.OnStop();

            // Releasing here removes the stun, block and death handler before the list is cleared.
            foreach (var got in AffectedTroops.Where(x => x.Captured))
            {
                Release(got);
            }

            AffectedTroops.Clear();
        }

        /// <summary>
        /// The stun slow, movement block and death subscription are paired one-to-one with the undo
        /// steps in Release.
        /// </summary>
        private void Capture(AffectedTroop affectedTroop)
        {
            affectedTroop.Troop.GetComponent<SoldierComponent>().SlowDown(SpeedModifier.Stun, 0, null);
            affectedTroop.Troop.GetComponent<SoldierComponent>().Block(true);
            affectedTroop.Troop.GetComponent<HealthComponent>().OnDeathEvent += OnAffectedTroopDeathEvent;
            affectedTroop.Captured = true;
        }

        private void Release(AffectedTroop affectedTroop)
        {
            affectedTroop.Troop.GetComponent<SoldierComponent>().EndSlowDown(SpeedModifier.Stun, 0);
            affectedTroop.Troop.GetComponent<SoldierComponent>().Block(false);
            affectedTroop.Troop.GetComponent<HealthComponent>().OnDeathEvent -= OnAffectedTroopDeathEvent;
            affectedTroop.Captured = false;
        }

        /// <summary>
        /// A dying troop is released and dropped from the list, so it is neither moved nor released
        /// again later.
        /// </summary>
        private void OnAffectedTroopDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            var hit = AffectedTroops.FirstOrDefault(x => x.Troop == e.DeadGo);
            if (hit != null)
            {
                Release(hit);
                AffectedTroops.Remove(hit);
            }
        }
    }
}
