/*
 * Keeps a follower with its master. Every 0.3 seconds it attacks the master AI's current target if
 * that target is a live object rather than a ground location. Otherwise, once the follower is
 * farther than its leash range from the master, it walks to the character's desired position.
 */
using System;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	class FollowMaster : IAction
	{
		public AttackTarget Master { get; private set; }
        public ConstantTime updateDelayTimer { get; private set; }
        public ConstantTime updateDelay { get; private set; }

		readonly SoldierComponent character;
		readonly IMasterFollowerAi ai;
		readonly Scene Scene;

		bool _blocked;

		public FollowMaster(IMasterFollowerAi ai, AttackTarget master)
		{
			this.character = ai.Character;
			this.ai = ai;
			this.Scene = character.GameObject.Scene;

			Master = master;
		}
		public void Start()
		{
			updateDelay = ConstantTime.FromSeconds(0.3F);
			// The first check comes after a random fraction of the delay, so followers started
			// together do not all poll on the same frame.
			updateDelayTimer = updateDelay * (float)Scene.Commander.Random.NextDouble();
		}

        public void Update(ConstantTime dt)
        {

            updateDelayTimer -= dt;
			if (updateDelayTimer <= ConstantTime.Zero)
            {
                var target = Master.Soldier.AI.CurrentTarget;
                if (target != null && !target.IsGroundLocation && target.IsAlive)
                {
                    ai.Attack(new AttackTarget(target.GameObject), true);
                }
                else
                {
                    float range = ai.Character.LeashRange;
                    // Compares squared distances: a leash range of 5 gives a threshold of 25.
                    if (character.GameObject.WorldPosition.DistanceSq(Master.Position) > (range)*(range))
                    {
                        ai.Follow(new AttackTarget(ai.Character.DesiredPosition));
                    }
                }
                updateDelayTimer = updateDelay;
            }
        }

        public void Stop() { }
		public bool IsDone { get { return false; } }
		public bool IsBlocking { get { return true; } }
		public bool IsBlocked
		{
			get { return _blocked; }
			set
			{
				_blocked = value;
				// Unblocking also ends user control of the AI.
				if (!value) ai.IsControlledByUser = false;
			}
		}
    }
}
