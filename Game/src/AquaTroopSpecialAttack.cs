/*
 * A sphere travels toward its target each fixed tick and gives bubble shields to attacking
 * soldiers inside its radius. Only soldiers that were not inside on the previous tick get a new
 * shield. Within 5 units of the target, the sphere damages it and destroys itself. Each shield is
 * a child object that sets a zero damage multiplier on its parent's health. Hits on the parent are
 * redirected into the shield's own health. When the shield's health dies from timeout, depletion
 * or the end of the battle, the modifier is removed and the shield object is destroyed on the
 * following fixed tick.
 */
using System.Collections.Generic;

namespace Game
{
	using Game.Ai;
	using Ixtarex.Engine;
    using Ixtarex.Util;
    using System.Linq;
    using System.ComponentModel;
    using Component = Ixtarex.Engine.Component;

    /// <summary>
    /// Lives on a child object; the start-up code reads GameObject.Parent's health, building or
    /// soldier components, so a parent must exist.
    /// </summary>
    [Component("Game Specific/Troops/Aqua Bubble Shield", false)]
	[KeepInHeadlessMode(true)]
	class AquaBubbleShieldComponent : Component
	{
	    HealthComponent bubbleHealth;
		HealthComponent protectedHealth;
		/// <summary>
		/// Set by the death handler; the object is destroyed later in OnConstantUpdate rather than
		/// inside the health event.
		/// </summary>
		bool shouldDestroy;
		/// <summary>
		/// This is the parent's building or soldier health-bar provider, or null when the parent
		/// has neither.
		/// </summary>
		HealthComponent.GetHealthBarInfos GetHealthBarInfosDel;
		IdComponent id;

		/// <summary>
		/// A null timer means the shield lasts until it is depleted or the battle ends.
		/// </summary>
		[Browsable(false)]
		[DoNotSerialize]
		public ConstantTime? BubbleShieldTimer { get; set; }

		/// <summary>
		/// When a hit depletes the bubble, the part it did not absorb passes on to the protected
		/// health.
		/// </summary>
		public bool ReturnExcessDamage { get; set; }

		[DoNotSerialize]
		public Template BubbleShieldVFX { get; set; }

		[DoNotSerialize]
		public bool ShieldActivated { get; private set; }

		public override void OnStart()
		{
			base.OnStart();
			id = GetComponent<IdComponent>();
			GameObject.SetFlag(GameObject.FlagsType.CanSave, false);

			bubbleHealth = GetComponent<HealthComponent>();
			bubbleHealth.OnDeathEvent += OnBubbleDeathEvent;

            if(GameObject.Parent.GetComponent<BuildingComponent>() != null)
            {
                GetHealthBarInfosDel = GameObject.Parent.GetComponent<BuildingComponent>().GetHealthBarInfos;
            }
			else if(GameObject.Parent.GetComponent<SoldierComponent>() != null)
			{
				GetHealthBarInfosDel = GameObject.Parent.GetComponent<SoldierComponent>().GetHealthBarInfos;
			}
			bubbleHealth.GetHealthBarInfosDel = GetHealthBarInfos;

			// This must be assigned before ActivateShield, which does nothing while
			// protectedHealth is null.
			protectedHealth = GameObject.Parent.GetComponent<HealthComponent>();
			bubbleHealth.HealthBarDisplacement += protectedHealth.HealthBarDisplacement;
			bubbleHealth.HealthBarScaling += protectedHealth.HealthBarScaling;

			ActivateShield();

			var attackPhase = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<AttackPhaseComponent>();
			attackPhase.OnBattleResult += OnBattleResult;

			var vfxHandler = GameObject.Parent.GetComponent<VfxHandlerComponent>();

			if(!Scene.Headless && BubbleShieldVFX != null && vfxHandler != null)
			{
				vfxHandler.Add(BubbleShieldVFX);
			}
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if(BubbleShieldTimer != null)
			{
				BubbleShieldTimer -= Scene.ConstantDeltaTime;

				if (BubbleShieldTimer <= ConstantTime.Zero)
				{
					bubbleHealth.Kill();
				}
			}
			
			if(shouldDestroy)
			{
				shouldDestroy = false;
				GameObject.Destroy();
			}
		}

		/// <summary>
		/// Undoes each subscription made in OnStart. Deactivating removes the zero multiplier, so
		/// the parent takes damage again. protectedHealth's object is the parent, where the VFX was
		/// added.
		/// </summary>
		public override void OnStop()
		{
			base.OnStop();
			bubbleHealth.OnDeathEvent -= OnBubbleDeathEvent;
			bubbleHealth.GetHealthBarInfosDel = null;
			DeactivateShield();

			var attackPhase = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<AttackPhaseComponent>();
			attackPhase.OnBattleResult -= OnBattleResult;

			var vfxHandler = protectedHealth.GetComponent<VfxHandlerComponent>();

			if (vfxHandler != null && BubbleShieldVFX != null)
			{
				vfxHandler.Remove(BubbleShieldVFX);
				BubbleShieldVFX = null;
			}
		}

		public void ActivateShield()
		{
			// The ShieldActivated guard prevents the modifier and damage handler from being added
			// twice or removed twice.
			if(protectedHealth != null && !ShieldActivated)
			{
				protectedHealth.DamageModifiers.AddModifier(DamageModifier.AquaBubble, 0f, null); //will receive no damage
				protectedHealth.OnDamage += OnProtectedTroopsDamage;

				ShieldActivated = true;
			}
		}

		public void DeactivateShield()
		{
			if(protectedHealth != null && ShieldActivated)
			{
				// Removal uses the same type and 0 value that activation added, so it matches that
				// entry.
				protectedHealth.DamageModifiers.RemoveModifier(DamageModifier.AquaBubble, 0f);
				protectedHealth.OnDamage -= OnProtectedTroopsDamage;

				ShieldActivated = false;
			}
		}

		void OnBubbleDeathEvent(object sender, HealthComponent.DeathEventArgs e)
		{
			DeactivateShield();
			shouldDestroy = true;
		}

		public void OnProtectedTroopsDamage(object sender, HealthComponent.DamageEventArgs args)
		{
			// The bubble takes the hit's original damage with the same inflictor, origin,
			// position, burn and type. If a 100-point hit reports 30 applied to a 30 HP bubble, 70
			// remains for the pass-through below.
			var damageDone = bubbleHealth.Damage(args.OriginalDamage,
				args.InflictorIsDefensive, args.Origin,
				args.DamagePos, args.Burn, args.Type);

			if(!bubbleHealth.Alive && ReturnExcessDamage)
			{
				protectedHealth.Damage(args.OriginalDamage - damageDone,
					args.InflictorIsDefensive, args.Origin,
					args.DamagePos, args.Burn, args.Type);
			}
		}

		/// <summary>
		/// Any battle result pops the shield.
		/// </summary>
		private void OnBattleResult(object sender, AttackPhaseComponent.OnBattleFinishedArgs e)
		{
			bubbleHealth.Kill();
		}

		private void GetHealthBarInfos(out Vector3 pos, out int componentId)
		{
			if (GetHealthBarInfosDel != null)
			{
				GetHealthBarInfosDel(out pos, out componentId);
			}
			else
			{
				// Without a parent provider, the bar sits at the shield's own position.
				pos = GameObject.WorldPosition;
			}

			// The shield's own component id always replaces whatever the parent provider returned.
			componentId = id.ComponentId;
		}
	}

	[Component("Game Specific/Troops/Aqua Sphere", false)]
	[KeepInHeadlessMode(true)]
	class AquaSphereComponent : Component
	{
		ObjectTrackerComponent objectTracker;

		public Template AquaBubbleShield { get; set; }
		public Template BubblePopVFX { get; set; }

		[Radius]
		public float SpecialAttackBubbleRadius { get; set; }
		public float SpecialAttackDamage { get; set; }
		public float SpecialAttackBubbleSpeed { get; set; }
		public float SpecialAttackBubbleHP { get; set; }
		public float SpecialAttackBubbleDuration { get; set; }
		/// <summary>
		/// This must be set before the first fixed update: Position is read every tick, and
		/// HealthComp is damaged on arrival.
		/// </summary>
		public AttackTarget Target { get; set; }

		[DoNotSerialize]
		[Browsable(false)]
		public List<GameObject> ProtectedTroops { get; set; }

		public AquaSphereComponent()
		{
			ProtectedTroops = new List<GameObject>();
		}

		public override void OnStart()
		{
			base.OnStart();
			objectTracker = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ObjectTrackerComponent>();
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			UpdateBubbleProtectionEffect();

			var vectorToTarget = Target.Position - GameObject.WorldPosition;
			// Distance is taken before normalizing. Normalizing is skipped for near-zero vectors
			// to avoid dividing by almost nothing.
			float distToTarget = vectorToTarget.Length;

			if (vectorToTarget.LengthSq > 0.001f)
				vectorToTarget.Normalize();

			// Movement per tick is speed times tick seconds; speed 20 with a 0.05 s tick moves 1
			// unit. Within 5 units, the sphere pops instead of moving.
			if (distToTarget > 5f)
			{
				var newPos = GameObject.WorldPosition + vectorToTarget * SpecialAttackBubbleSpeed * Scene.ConstantDeltaTime.Seconds;
				GameObject.WorldPosition = newPos;
			}
			else
			{
				if (!Scene.Headless && BubblePopVFX != null)
					Scene.Root.AddGameObject(BubblePopVFX, GameObject.WorldPosition);

				// The impact is non-defensive damage credited to the hero origin.
				Target.HealthComp.Damage(SpecialAttackDamage, false, DamageOrigin.Hero);

				GameObject.Destroy();
			}
		}

		void UpdateBubbleProtectionEffect()
		{
			if (AquaBubbleShield != null)
			{
				var attackingSoldiers = objectTracker.GetAll(TrackedObject.AttackingSoldier, GameObject.WorldPosition, SpecialAttackBubbleRadius);
				var soldierList = attackingSoldiers.ToList();
				
				// ProtectedTroops is replaced by the current list below. A soldier who leaves the
				// radius and comes back gets another shield.
				var soldiersFilteredByProtectionAlreadyGiven = soldierList.Except(ProtectedTroops);

				foreach (var soldier in soldiersFilteredByProtectionAlreadyGiven)
				{
					// Creation is split so the timer, VFX template and max health are set before
					// FinishCreate completes the shield object.
					var shield = soldier.AddGameObject(AquaBubbleShield, soldier.WorldPosition, options: CreateOptions.None)
						.GetComponent<AquaBubbleShieldComponent>();

					shield.BubbleShieldTimer = ConstantTime.FromSeconds(SpecialAttackBubbleDuration);

					var soldierShieldComp = soldier.GetComponent<ShieldComponent>();

					shield.BubbleShieldVFX = soldierShieldComp?.BubbleShieldVFX;

					shield.GetComponent<HealthComponent>().MaxHealth = SpecialAttackBubbleHP;

					shield.GameObject.FinishCreate(null);
				}

				ProtectedTroops = soldierList;
			}
		}
	}
}
