/*
 * Keeps a soldier moving with its own side: on each interval it picks a deployed ally and asks the
 * AI to follow it. Defenders re-pick every frame and other soldiers every 0.3 seconds, with the
 * first pick at a random point inside the interval.
 */
using System;
using Ixtarex.Engine;
using System.Linq;
using Ixtarex.Util;

namespace Game.Ai.Action
{
	class FollowTeam : IAction
	{
        public ConstantTime updateDelayTimer { get; private set; }
        public ConstantTime updateDelay { get; private set; }

		readonly SoldierComponent character;
		readonly IFollowerAi ai;
		readonly ObjectTrackerComponent objectTracker;
		readonly Scene Scene;

		bool _blocked;

		public FollowTeam(IFollowerAi ai)
		{
			this.character = ai.Character;
			this.ai = ai;
			this.Scene = character.GameObject.Scene;
			var gameplay = Scene.GetGameplay();
			this.objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
		}
		public void Start()
		{
			updateDelay = character.IsDefensive ? ConstantTime.FromFrames(1) : ConstantTime.FromSeconds(0.3F);
			updateDelayTimer = updateDelay * (float)Scene.Commander.Random.NextDouble();
		}

        public void Update(ConstantTime dt)
        {

            updateDelayTimer -= dt;
			if (updateDelayTimer <= ConstantTime.Zero)
			{
				AttackTarget newLead = FindNearbyTeammate();
                // A character waiting for orders accepts only a lead already in range; otherwise
                // Follow is not called this round.
                if (character.WaitOrdersToMove && newLead != null && !ai.TargetIsInRange(newLead)) newLead = null;

				if (newLead != null) ai.Follow(newLead);

				updateDelayTimer = updateDelay;
			}
		}

		public void Stop() { }
		public bool IsDone { get { return false; } }
		public bool IsBlocking { get { return true; } }
		public bool IsBlocked
		{
			get { return _blocked; }
			set {
				// Any change of IsBlocked, either way, first clears the follow target.
				ai.FollowTarget = null;

				_blocked = value;
				if (!value) ai.IsControlledByUser = false;
			}
		}

		/// <summary>
		/// Picks the lead in tiers. The default is the nearest deployed ally of another template.
		/// If any such ally lies within 30 units (900 is 30 squared), a random one of those
		/// replaces it. If no ally of another template exists, the nearest deployed ally other than
		/// the character itself is used.
		/// </summary>
		AttackTarget FindNearbyTeammate()
		{
            var allies = character.IsDefensive ? objectTracker.DefendingSoldiers : objectTracker.AttackingSoldiers;
            GameObject destTarget = allies.Where(x => x.GetComponent<SoldierComponent>().Deployed && x.Template != character.GameObject.Template).MinByOrDefault(x => (character.GameObject.WorldPosition - x.WorldPosition).LengthSq);

            var potentialLeads = allies.Where(x => x.GetComponent<SoldierComponent>().Deployed && x.Template != character.GameObject.Template && (x.WorldPosition - character.GameObject.WorldPosition).LengthSq < 900F).ToList();

            // Allies that a healer is already following leave the random pool, though one can
            // still be the nearest-ally default.
            Scene.EnumerateActiveComponents<HealerComponent>().ForEach(x => potentialLeads.Remove(x.FollowTarget));

            if (potentialLeads.Count > 0) destTarget = potentialLeads[Scene.Commander.Random.Next(0, potentialLeads.Count)];

            // Allows to follow each other if there are only mortars or traps left
            if (destTarget == null) destTarget = allies.Where(x => x.GetComponent<SoldierComponent>().Deployed && x != ai.Character.GameObject).MinByOrDefault(x => (character.GameObject.WorldPosition - x.WorldPosition).LengthSq);
			if (destTarget != null)
			{
				var typed = new AttackTarget(destTarget);
				// Soldier leads get an approach offset built from the attack range and a random
				// source; building leads do not.
				if (typed.IsSoldier) typed.SetApproachOffset(character.AttackRange, () => (float)Scene.Commander.Random.NextDouble());
				return typed;
			}

			return null;
		}
    }
}
