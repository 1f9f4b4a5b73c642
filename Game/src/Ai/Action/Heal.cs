/*
 * Runs a healer soldier's heal on one target. Update first walks toward the target with GoTo until
 * TargetIsInRange passes. It then turns to face the target and, each time the character's
 * AttackCooldown runs out, starts a heal cycle whose hits land at the delays listed in
 * AttackNDamageDelay[0]. Each hit calls DoAttack with an equal share of one full heal, and the
 * last hit of a cycle sets healed. IsDone ends the action once the heal animation time has run
 * after healing, or when the target dies, is at full health, is on the other side, is cloaked, or
 * ForcedTarget picks another object.
 */
using System;
using System.Linq;

using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class Heal : ITargetAction
    {
        private readonly AttackTarget target;
        private readonly SoldierComponent character;

        private readonly IHealerAi ai;
        private readonly IHealer healer;

        private readonly ObjectTrackerComponent objectTracker;

        private enum AnimType { Heal, }

        public AttackTarget Target { get { return this.target; } }

        /// <summary>
        /// Time since the current heal cycle began; each entry of the delay list is a threshold on
        /// it.
        /// </summary>
        public ConstantTime damageDelayTimer { get; private set; }
        public ConstantTime healAnimTimer { get; private set; }
        public bool healing { get; private set; }

        /// <summary>
        /// True while a cycle still has hits to land. numHitDone indexes the next delay, and healed
        /// is never cleared once set.
        /// </summary>
        public bool doHeal { get; private set; }
        public int numHitDone { get; private set; }
        public bool healed { get; private set; }

        public Heal(AttackTarget target, IHealerAi ai, IHealer healer)
        {
            this.target = target;

            this.character = ai.Character;
            this.ai = ai;
            this.healer = healer;

            var gameplay = GameplaySceneExtentions.GetGameplay(this.character.GameObject.Scene);
            this.objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
        }

        public void Start()
        {
        }

        public void Update(ConstantTime dt)
        {
            // healing latches once the target is in range. It is cleared only when IsBlocked is
            // set to false, which makes the range check run again.
            if (!healing)
            {
                if (this.ai.TargetIsInRange(target, 1.1f))
                {
                    healing = true;
                    // A negative cooldown is raised to zero so the first cycle starts now and its
                    // cooldown becomes exactly AttackDelay: with -0.3 and a delay of 1, it becomes
                    // 1 rather than 0.7.
                    if (character.AttackCooldown < ConstantTime.Zero)
                        character.AttackCooldown = ConstantTime.Zero;
                }
                else
                {
                    this.ai.GoTo(target);
                    // Returning here leaves both timers and the action type untouched while the
                    // character walks.
                    return;
                }
            }

            this.healAnimTimer += dt;
            this.damageDelayTimer += dt;
            this.ai.CurrentAction = Game.Ai.ActionType.Heal;

            if(!healed)
            {
                var targetDirection = this.target.GameObject.WorldPosition - this.character.GameObject.WorldPosition;
                // Skips turning when the two positions nearly coincide, since that direction gives
                // no usable angle.
                if (targetDirection.Length > 0.01f)
                    this.character.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, targetDirection, Vector3.Up), Vector3.Up);
            }

            if (this.character.AttackCooldown <= ConstantTime.Zero)
            {
                this.character.AttackCooldown += ConstantTime.FromSeconds(this.character.AttackDelay);
                this.character.PlayVisualAttack();
                this.damageDelayTimer = ConstantTime.Zero;
                this.healAnimTimer = ConstantTime.Zero;
                this.numHitDone = 0;
                this.doHeal = true;
            }

            if (this.doHeal)
            {
                var attackNDamageDelay = this.character.AttackNDamageDelay[0];
                // At most one hit lands per Update. Example with delays [0.2, 0.5]: at 0.2 s
                // numHitDone becomes 1 and DoAttack gets 0.5 with last false; at 0.5 s it becomes
                // 2, NumAttacks grows, doHeal clears and DoAttack gets 0.5 with last true.
                if (this.damageDelayTimer >= ConstantTime.FromSeconds(attackNDamageDelay[numHitDone]))
                {
                    if (++this.numHitDone >= attackNDamageDelay.Count)
                    {
                        this.ai.NumAttacks++;
                        this.doHeal = false;
                    }
                    this.character.DoAttack(this.target, 1.0f / attackNDamageDelay.Count, false == this.doHeal);
                }

                if (false == this.doHeal)
                {
                    this.healed = true;
                    this.numHitDone = 0;
                }
            }
        }

        public void Stop()
        {
            this.ai.CurrentAction = Game.Ai.ActionType.Idle;
            // Frees the attack spot the character held at the target.
            this.target.ReleaseAttackLocation(this.character);
        }

        public bool IsDone
        {
            get
            {
                // IsDone is evaluated on every read, and a ForcedTarget result that is not this
                // target's object ends the action.
                var newTarget = this.character.ForcedTarget.Get(this.character.GameObject.WorldPosition, this.character.AttackInnerRange, this.character.AttackRange, false == this.character.IsDefensive);
                return (this.healed && healAnimTimer >= healer.HealAnimDurationTime ) || (!this.target.IsAlive && !this.healed) || (this.target.HealthComp.AtMaxHealth && !healed) || this.target.IsDefensive != this.character.IsDefensive || (this.target.IsSoldier && this.target.Soldier.IsCloaked) || (newTarget != null && newTarget != this.target.GameObject);
            }
        }

        public bool IsBlocking { get { return true; } }
        public bool IsBlocked { set { if (!value) { healing = false; } } }
    }
}
