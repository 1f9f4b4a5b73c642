/*
 * Drives one unit's melee attack on a single target, one frame at a time. Update first closes
 * range, either chasing with GoTo or finishing when the unit must wait for orders. Then, whenever
 * the character's shared AttackCooldown reaches zero, it starts either an alternate attack or one
 * of several basic attack variants, and applies damage once that attack's configured delays have
 * elapsed. A lock timer keeps the swing animation from being cut short, and IsDone is recomputed
 * from live target and forced-target state on every read. The IsBlocked setter sends the action
 * back to its range check.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class Attack : ITargetAction
    {
        private readonly AttackTarget target;
        private readonly SoldierComponent character;
        /// <summary>
        /// Supplies range checks, movement, the displayed current action and the NumAttacks counter
        /// that this action updates.
        /// </summary>
        private readonly IAttacker ai;

        public AttackTarget Target
        {
            get { return target; }
        }

        /// <summary>
        /// Time since the current attack began, compared against the configured damage delays to
        /// decide when each hit lands.
        /// </summary>
        public ConstantTime damageDelayTimer { get; private set; }
        public bool attacking { get; private set; }
        public bool doDamage { get; private set; }
        public AttackType currentAttack { get; private set; }
        public int currentBasicAttackN { get; private set; }
        public AttackType nextAttack { get; private set; }
        public int nextBasicAttackN { get; private set; }
        public int numDamageHitDone { get; private set; }
		
        /// <summary>
        /// Time left before the attack animation may be cut off; once it is zero or below, a dead
        /// target lets IsDone end the action.
        /// </summary>
        public ConstantTime lockAnimPlayingTimer { get; private set; }
		/// <summary>
		/// Extra lock time queued by a multi-hit basic attack, folded into lockAnimPlayingTimer
		/// only after that timer has run out.
		/// </summary>
		public ConstantTime addToAnimLock { get; private set; }

        /// <summary>
        /// Protected so subclasses can end the action; nothing here resets it, so once true it
        /// stays true for this instance.
        /// </summary>
        protected bool isDone = false;

        public Attack(AttackTarget target, IAttacker ai)
        {
            this.target = target;
            this.character = ai.Character;
            this.ai = ai;
        }

        public virtual void Start()
        {
            nextAttack = AttackType.Basic;
            nextBasicAttackN = 0;
        }

        public void Update(ConstantTime dt)
        {
            // Not yet in an attack: clear any lock left over from earlier and check range before
            // committing.
            if (!attacking)
            {
                this.lockAnimPlayingTimer = ConstantTime.Zero;
                addToAnimLock = ConstantTime.Zero;  

                this.doDamage = false;

                // The check before committing passes 1.1f, while the check after a finished attack
                // uses the overload without it.
                if (!ai.TargetIsInRange(target, 1.1f))
                {
                    // Units waiting for orders do not chase; the action ends instead.
                    if (!character.WaitOrdersToMove)
                    {
                        this.ai.GoTo(this.target);
                    }
                    else
                    {
                        this.isDone = true;
                    }
                    return;
                }
                this.attacking = true;
                // A cooldown that went negative while out of range is clamped, so the first swing
                // starts now and does not shorten the next cooldown.
                if (character.AttackCooldown < ConstantTime.Zero)
                    character.AttackCooldown = ConstantTime.Zero;
            }

            this.damageDelayTimer += dt;
         
            this.ai.CurrentAction = ActionType.Attack;
			
			// When the lock has expired and a later hit queued extra time, restart the lock with
			// that time minus the overshoot, capped at the cooldown in whole frames; e.g. lock
			// -0.1s, add 0.4s and cooldown 0.8s give 0.3s.
			if (lockAnimPlayingTimer < ConstantTime.Zero)
			{
				if (addToAnimLock > ConstantTime.Zero)
				{
                    lockAnimPlayingTimer = ConstantTime.FromFrames(GameMath.Min((lockAnimPlayingTimer + addToAnimLock).Frames, character.AttackCooldown.Frames));
					addToAnimLock = ConstantTime.Zero;
				}
			}
			
			lockAnimPlayingTimer -= dt;
            
            if (target.IsAlive && character.ShouldRotateToFaceTarget)
            {
                Vector3 toTarget = target.GameObject.WorldPosition - character.GameObject.WorldPosition;
                if (toTarget.Length > 0.01f)
                    character.GameObject.LocalRotation = Quaternion.FromAngleAxis(Vector3.AngleAroundAxis(Vector3.Front, toTarget, Vector3.Up), Vector3.Up);
            }
            
            // A new attack starts only when the shared cooldown has elapsed. Adding the delay
            // instead of assigning it keeps any negative remainder, so the attack rhythm does not
            // drift with frame length.
            if (character.AttackCooldown <= ConstantTime.Zero && target.IsAlive)
            {
                if (ai.DoAttackAlt)
                {
                    character.AttackCooldown += ConstantTime.FromSeconds(character.AttackAltDelay);
                    lockAnimPlayingTimer = character.AttackCooldown; 
                    character.PlayVisualAttackAlt();
                    currentAttack = AttackType.Alt;
                }
                else
                {
                    character.AttackCooldown += ConstantTime.FromSeconds(character.AttackDelay); 
                    if (nextAttack == AttackType.Basic)
                    {
                        // all attack on same soldiers have the same cool down
                        character.PlayVisualAttackN(nextBasicAttackN);
                        currentAttack = AttackType.Basic;
                        currentBasicAttackN = nextBasicAttackN;
						// Lock the animation for twice the first hit's delay, but never longer
						// than one attack period; e.g. a first delay of 0.3s with AttackDelay 1s
						// gives 0.6s.
						lockAnimPlayingTimer = ConstantTime.FromSeconds(GameMath.Min(character.AttackNDamageDelay[currentBasicAttackN][0] * 2f, character.AttackDelay));
                    }
                }

                // The following attack is chosen now so the character can be hinted about it in
                // advance.
                if (!ai.DoAttackAltNext)
                {
                    nextAttack = AttackType.Basic;
                    // With several variants, pick at random among all but the one just played;
                    // e.g. with 3 variants after variant 1 the choice is 0 or 2, so a variant
                    // never plays twice in a row here.
                    if (character.AttackNDamageDelay.Count > 1)
                    {
                        List<int> choices = Enumerable.Range(0, character.AttackNDamageDelay.Count).ToList();
                        choices.Remove(currentBasicAttackN);
                        nextBasicAttackN = choices[character.Scene.Commander.Random.Next(choices.Count)];
                    }
                    else
                    {
                        currentBasicAttackN = 0;
                    }
                }
                else
                {
                    nextAttack = AttackType.Alt;
                }

                if (nextAttack == AttackType.Basic)
                    character.HintAttackNNext(nextBasicAttackN);
                else if (nextAttack == AttackType.Alt)
                    character.HintAttackAltNext();

                // Restart damage timing for the new attack; doDamage stays true until its last hit
                // lands.
                this.damageDelayTimer = ConstantTime.Zero;
                this.numDamageHitDone = 0;
                this.doDamage = true;
            }
			
            if (doDamage)
            {
                if (currentAttack == AttackType.Alt)
                {
                    // An alternate attack deals all its damage at once after AttackAltDamageDelay
                    // and resets NumAttacks to zero.
                    if (this.damageDelayTimer >= ConstantTime.FromSeconds(character.AttackAltDamageDelay))
                    {
                        character.DoAttackAlt(target);
                        doDamage = false;
                        ai.NumAttacks = 0;
                    }
                }
                else
                {
                    // Each list entry is the delay from attack start to one hit, so hits are
                    // consumed in order, at most one per Update.
                    List<float> damageDelaylist = character.AttackNDamageDelay[currentBasicAttackN];
                    if (this.damageDelayTimer >= ConstantTime.FromSeconds(damageDelaylist[this.numDamageHitDone]))
                    {
                        // The attack is counted once, on its first hit.
                        if (this.numDamageHitDone == 0)
                            ai.NumAttacks++;
                        
                        // Before the next hit, queue twice the gap between that hit's delay and
                        // the point AttackDelay/count before the period ends; e.g. AttackDelay 1s,
                        // 2 hits and a next delay of 0.7s give 2 × (0.7 − 0.5) = 0.4s.
                        if ((this.numDamageHitDone + 1) < damageDelaylist.Count)
                            addToAnimLock = 2 * ConstantTime.FromSeconds(damageDelaylist[this.numDamageHitDone + 1] - (character.AttackDelay - character.AttackDelay / damageDelaylist.Count));

                        var last = ++this.numDamageHitDone >= damageDelaylist.Count;
                        if (last)
                            this.doDamage = false;
                        
                        // Each hit deals an equal share of the attack, and the last flag marks the
                        // final hit.
                        character.DoAttack(target, 1f / damageDelaylist.Count, last);
                    }
                }

                // After the final hit, a living soldier that left range is chased again, or the
                // action ends if the unit must wait for orders; non-soldier targets are not chased
                // here.
                if (!this.doDamage)
                {
                    if (target.IsSoldier && target.IsAlive && !this.ai.TargetIsInRange(target))
                    {
                        if (!character.WaitOrdersToMove)
                        {
                            this.ai.GoTo(target);
                        }
                        else
                        {
                            this.isDone = true;
                        }
                    }
                    this.numDamageHitDone = 0;
                }
            }
        }

        public virtual void Stop()
        {
            this.ai.CurrentAction = ActionType.Idle;
            this.target.ReleaseAttackLocation(this.character);
        }

        /// <summary>
        /// Each read queries the forced target again. The action ends when the flag is set, when a
        /// dead target other than a ground location no longer holds the animation lock, when the
        /// target is on the same side, when it is a cloaked soldier, or when a different forced
        /// target exists.
        /// </summary>
        public bool IsDone
        {
            get
            {
                var fTarget = character.ForcedTarget.Get(character.GameObject.WorldPosition, character.AttackInnerRange, character.AttackRange, !character.IsDefensive);
                return isDone || (lockAnimPlayingTimer <= ConstantTime.Zero && !target.IsAlive && !target.IsGroundLocation)
                   || target.IsDefensive == character.IsDefensive
                   || (target.IsSoldier && target.Soldier.IsCloaked)
                   || (fTarget != null && fTarget != this.target.GameObject);
            }
        }

        public bool IsBlocking
        {
            get { return true; }
        }

        /// <summary>
        /// Only unblocking has an effect. It clears attacking so the next Update rechecks range,
        /// and picks a random basic variant, which may repeat the last one.
        /// </summary>
        public bool IsBlocked
        {
            set
            {
                if (!value)
                {
                    attacking = false;
                    nextAttack = AttackType.Basic;
                    nextBasicAttackN = character.Scene.Commander.Random.Next(character.AttackNDamageDelay.Count);
                }
            }
        }

        public enum AttackType
        {
            Basic,
            Alt
        }
    }
}
