/*
 * Turns move, follow and attack orders for a pet into actions added to the inherited Stack,
 * reusing the soldier AI while exposing the character as an AttackPetComponent. Every order first
 * recloaks a cloaked pet and then marks it deployed. The cloak delay applies only if the pet was
 * already deployed, so the first order recloaks at once. GoTo and Attack also add a FollowMaster
 * action aimed at Character.Master on the first order after the pet was undeployed. Movement
 * always picks Fly for flying pets and Walk otherwise.
 */
namespace Game.Ai
{
	class PetAi : SoldierAi, Action.IMasterFollowerAi
	{
		AttackPetComponent petCharacter;
		/// <summary>
		/// Hides the base Character with the typed reference stored by the constructor, so pet-only
		/// members such as Master and Recloak are reachable without casts.
		/// </summary>
		public new AttackPetComponent Character
		{
			get { return petCharacter; }
		}
		public PetAi(AttackPetComponent character) : base(character)
		{
			petCharacter = character;
		}

		/// <summary>
		/// Orders the pet to move to the given target.
		/// </summary>
		public void Follow(AttackTarget target)
		{
			// Unlike GoTo and Attack, Follow adds neither FollowMaster nor Patrol.
			if (Character.HasCloak) Character.Recloak(Ixtarex.Engine.ConstantTime.FromSeconds(IsDeployed ? Character.CloakDelay : 0f));
			IsDeployed = true;
			if (Character.Flying) Stack.Add(new Action.Fly(target, this, true)); else Stack.Add(new Action.Walk(target, this, true));
		}

		public override void GoTo(AttackTarget target)
		{
			if (Character.HasCloak) Character.Recloak(Ixtarex.Engine.ConstantTime.FromSeconds(IsDeployed ? Character.CloakDelay : 0f));
			// Tested before IsDeployed is set on the next line, so FollowMaster is added only once
			// per deployment, not on every order.
			if (!IsDeployed) Stack.Add(new Action.FollowMaster(this, new AttackTarget(Character.Master)));
			IsDeployed = true;
			if (Character.Flying) Stack.Add(new Action.Fly(target, this, true)); else Stack.Add(new Action.Walk(target, this, true));
			// Only AI-driven pets get a Patrol after moving; user-controlled pets stay where they
			// were sent.
			if (!IsControlledByUser) Stack.Add(new Action.Patrol(target, this));
		}

		public override void Attack(AttackTarget target, bool automaticAttack, bool primaryTarget, bool heroControl = false, bool isAttackingAnObstacle = false)
		{
			if (Character.HasCloak) Character.Recloak(Ixtarex.Engine.ConstantTime.FromSeconds(IsDeployed ? Character.CloakDelay : 0f));
			if (!IsDeployed) Stack.Add(new Action.FollowMaster(this, new AttackTarget(Character.Master)));
			IsDeployed = true;
			// Obstacles get the character's own destroy action. Otherwise a user-controlled pet
			// first gets ReachTargetLocation, and then the regular attack action.
			if (isAttackingAnObstacle)
			{
				Stack.Add(Character.GetDestroyObstacleAction(target, this));
			}
			else
			{
				if (IsControlledByUser)
					Stack.Add(new Action.ReachTargetLocation(target, this));

				Stack.Add(Character.GetAttackAction(target, this));
			}
            // Unlike GoTo, this Patrol is added whether or not the user controls the pet.
            Stack.Add(new Action.Patrol(target, this));

            // Out of range adds movement toward the target; in range skips movement and reports
            // arrival through OnTargetReached right away.
            if (!TargetIsInRange(target))
			{
				if (Character.Flying) Stack.Add(new Action.Fly(target, this, true)); else Stack.Add(new Action.Walk(target, this, true));
				if (!IsControlledByUser) Stack.Add(new Action.Patrol(target, this));
			}
			else
			{
				Character.OnTargetReached(target);
			}

			// A building target adds one special ability when the attack was ordered rather than
			// automatic, or when the pet is a dasher with AlwaysDash. The interface checks run in
			// order and stop at the first match, so Dash wins over every other ability.
			if (target.IsBuilding)
			{
				var dasher = Character as Action.IDasher;
				if (!automaticAttack || (dasher != null && dasher.AlwaysDash))
				{
					if (dasher != null)
						Stack.Add(new Action.Dash(target, dasher, this));
					else if (Character is Action.IBeamCaster)
						Stack.Add(new Action.CastBeam(target, Character as Action.IBeamCaster, this));
					else if (Character is Action.IJumperAttacker)
						Stack.Add(new Action.JumpAttack(target, Character as Action.IJumperAttacker, this));
					else if (Character is Action.IFlameArrowShooter)
						Stack.Add(new Action.ShootFlameArrow(target, Character as Action.IFlameArrowShooter, this));
					else if (Character is Action.ITakedownAttacker)
						Stack.Add(new Action.TakedownAttack(target, Character as Action.ITakedownAttacker, this, heroControl));
					else if (Character is Action.ICurser)
						Stack.Add(new Action.Curse(target, Character as Action.ICurser, this));
					else if (Character is Action.IAquaSphereCaster)
						Stack.Add(new Action.AquaSphere(target, Character as Action.IAquaSphereCaster, this));
				}
			}
		}
	}
}
