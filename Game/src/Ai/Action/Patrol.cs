/*
 * Keeps a unit watching for enemies while it has no other orders, and never finishes on its own.
 * Start sets a random first delay and Update counts it down. A scan runs once the attack cooldown
 * is done and the timer has expired, provided the current target is not a soldier or the character
 * is not attacking. FindNextTarget then queries the object tracker. A new target object makes the
 * action reset the pathfinding agent, order ai.Attack and report IsBlocking; otherwise the timer
 * is rearmed to 0.4 s and blocking is cleared.
 */
using System;

using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class Patrol : ITargetAction
    {
        // Job: When no more commands, look for any enemy that comes in its range; if there is one, attack it.

        private readonly AttackTarget target;
        private readonly SoldierComponent character;

        private readonly IPatroller ai;
        private readonly PathfindingAgentComponent agent;

        private readonly ObjectTrackerComponent objectTracker;

        public AttackTarget Target { get { return this.target; } }
		
		public ConstantTime patrolUpdateTimer { get; private set; }
        private readonly ConstantTime patrolUpdateDelay = ConstantTime.FromSeconds(.4f);

        public Patrol(AttackTarget target, IPatroller ai)
        {
            //! \note it's the caller's responsibility to make sure that target is not null
            this.target = target;

            this.character = ai.Character;
            this.ai = ai;
            this.agent = character.GetComponent<PathfindingAgentComponent>();
            var gameplay = GameplaySceneExtentions.GetGameplay(this.character.Scene);
            this.objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
            this.IsBlocking = false;
        }

        public void Start()
        {
            // A random fraction of the delay: a random value of 0.5 gives 0.2 s before the first
            // scan.
            this.patrolUpdateTimer = (float)this.character.Scene.Commander.Random.NextDouble()* this.patrolUpdateDelay; 
        }

        public void Update(ConstantTime dt)
        {
            patrolUpdateTimer -= dt;

            if (this.character.AttackCooldown <= ConstantTime.Zero && this.patrolUpdateTimer <= ConstantTime.Zero && (false == this.target.IsSoldier || !this.character.Attacking))
            {
                var target = FindNextTarget();

                // A result counts as new if the current target has no object or has a different
                // object. The timer is not rearmed on this branch, so the next eligible frame
                // scans again.
                if (target != null && ( this.target.GameObject == null ||   target.GameObject != this.target.GameObject))
                {
                    this.agent.ResetTarget();
                    this.ai.Attack(target, false);
                    this.IsBlocking = true;
                }
                else
                {
                    this.patrolUpdateTimer = this.patrolUpdateDelay;
                    this.IsBlocking = false;
                }
            }
        }

        public void Stop()
        {
            // Leaving the action clears its blocked flag.
            this.IsBlocked = false;
        }

        public bool IsDone { get { return false; } }

        #region IAction Members

        public bool IsBlocking { get; private set; }
        public bool IsBlocked { get; set; }

        #endregion

        private AttackTarget FindNextTarget()
        {
            // Units that are neither defensive nor set to attack units never pick a target
            // themselves.
            if (false == this.character.IsDefensive && false == this.character.AttackUnits) return null;

            // Defensive units look for attacking soldiers within WalkingRange. Others look for the
            // defenders' soldiers and buildings within PatrolDistance.
            var target = this.objectTracker.GetClosest(
                this.character.IsDefensive
                    ? TrackedObject.AttackingSoldier
                    : TrackedObject.DefendingSoldierOrBuilding,
                this.character.GameObject.WorldPosition,
                0,
                this.character.IsDefensive ? this.character.WalkingRange : this.character.PatrolDistance,
                ObjectTrackerComponent.NotAttackableFilters | ObjectTrackerComponent.ExcludeFilter.NonReachable);

            if (target == null)
                return null;

            var attackTarget = new AttackTarget(target);
            // Only soldier targets get an approach offset, built from AttackRange and a random
            // value drawn from the scene commander.
            if (attackTarget.IsSoldier)
                attackTarget.SetApproachOffset(this.character.AttackRange, () => (float)this.character.Scene.Commander.Random.NextDouble());
            return attackTarget;
        }
    }
}
