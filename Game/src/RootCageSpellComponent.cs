/*
 * When its trigger radius fires, places a temporary cage building and slows the attacking soldiers
 * inside the building's footprint to zero. The building's health is then drained over
 * CageDuration. The Triggered handler starts a delay timer, and OnConstantUpdate counts it down
 * and calls CreateRootCageSpell. That method subscribes to the building's death and to
 * battle-phase changes. While soldiers are held, each damage tick removes a fixed share of the
 * building's max health. The building's death releases the soldiers, ends the effects and destroys
 * the spell object, while reaching DuelResults kills the held soldiers instead. OnStop removes the
 * event handlers and stops the looping sound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[KeepInHeadlessMode]
	[Component("Game Specific/Spells/Root cage")]
	class RootCageSpellComponent : DefensiveSpellComponent
	{
		/// <summary>
		/// Building spawned from BuildingTemplate; null until the cage is created.
		/// </summary>
		GameObject m_building;
		HealthComponent buildingHealth;
		ConstantTime damageInterval;
		private SoundEmitter emitter;
		/// <summary>
		/// Soldiers slowed at creation; damage ticks run only while this list is not empty.
		/// </summary>
		List<GameObject> m_targetUnits = new List<GameObject>();

		[DoNotSerialize]
		public ConstantTime DamageTimer
		{
			get;
			private set;
		}

		public Template BuildingTemplate
		{
			get;
			set;
		}

		/// <summary>
		/// Has a private setter and is copied into the building's MaxHealth when the cage is
		/// created.
		/// </summary>
		[DisplayableParameter(ParameterHandlerComponent.Selectors.Health)]
		public float Health
		{
			get;
			private set;
		}

		[DisplayableParameter("Duration")]
		public float CageDuration
		{
			get;
			set;
		}

		/// <summary>
		/// Stored as a ConstantTime; the getter converts it back to seconds.
		/// </summary>
		public float DamageInterval
		{
			get
			{
				return damageInterval.Seconds;
			}
			set
			{
				damageInterval = ConstantTime.FromSeconds(value);
			}
		}

		public int TileSize
		{
			get;
			set;
		}

		/// <summary>
		/// Building footprint in tiles times TileSize, read from a new example instance each time;
		/// 2 by 3 tiles with TileSize 4 gives 8 by 12.
		/// </summary>
		[DisplayableParameter("EffectAreaXY")]
		public Vector2 EffectArea
		{
			get
			{
				TemplateInstance buildingInstance = BuildingTemplate.MakeExampleInstance();
				BuildingComponent building = buildingInstance.RootObject.GetComponent<BuildingComponent>();
				return new Vector2(building.Size.X * TileSize, building.Size.Y * TileSize);
			}
		}

		TriggerRadiusComponent trigger;
		/// <summary>
		/// Fetched from the same object on first access and cached.
		/// </summary>
		public TriggerRadiusComponent Trigger
		{
			get
			{
				if (trigger == null)
				{
					trigger = GetComponent<TriggerRadiusComponent>();
				}
				return trigger;
			}
		}

		[Sound]
		public string CastingSFX
		{
			get;
			set;
		}

		// Delay after trigger and before POP
		public float TriggerDelay
		{
			get;
			set;
		}

		[DoNotSerialize]
		public ConstantTime TriggerDelayTimer
		{
			get;
			private set;
		}

		public RootCageSpellComponent()
		{
			CageDuration = 10.0f;
			DamageInterval = 0.25f;
			DamageTimer = ConstantTime.Zero;
			// Starting just below zero keeps the countdown inactive until a trigger sets it to a
			// positive value.
			TriggerDelayTimer = -ConstantTime.Epsilon;
		}

		public override void OnStart()
		{
			base.OnStart();
			Trigger.Triggered += RootCageSpellComponent_Triggered;
		}

		[RPC]
		void CreateRootCageSpell()
		{
			// The body runs only when Command returns true for this call name.
			if (!this.Command("CreateRootCageSpell"))
				return;
			
			Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattlePhaseChange += BattlePhase_OnBattlePhaseChanged;
			var objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();

			List<GameObject> targets = GetAffectedObjects(GameObject.WorldPosition, objectTracker).ToList();
			if (targets.Count != 0)
			{
				foreach (GameObject u in targets)
				{
					// Applies the RootCage slow with a value of 0 and records the soldier so the
					// death handler can end that slow later.
					u.GetComponent<SoldierComponent>().SlowDown(SpeedModifier.RootCage, 0.0f,null);
					m_targetUnits.Add(u);
				}
			}

			m_building = Scene.Root.AddGameObject(BuildingTemplate, position: GameObject.WorldPosition);

			buildingHealth = m_building.GetComponent<HealthComponent>();
			buildingHealth.OnDeathEvent += Health_OnDeathEvent;
			buildingHealth.MaxHealth = Health;

			m_building.FinishCreate();

			var gameplayEntity = Scene.GetGameplay();
			// Buildings are reinitialised in the tracker once the new building has finished
			// creation.
			gameplayEntity.GetComponent<ObjectTrackerComponent>().InitializeBuildings();

			DamageTimer = ConstantTime.Zero;

			if (!Scene.Headless && !String.IsNullOrEmpty(CastingSFX))
			{
				emitter = VoxManager.CreateEmitter(CastingSFX, GameObject.WorldPosition);
				emitter.PlayVXN("startLoop");
			}
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			// Positive only after a trigger; CreateRootCageSpell runs when the countdown crosses
			// zero.
			if (TriggerDelayTimer > ConstantTime.Zero)
			{
				TriggerDelayTimer -= Scene.ConstantDeltaTime;
				if (TriggerDelayTimer <= ConstantTime.Zero)
				{
					if (BuildingTemplate != null)
					{
						CreateRootCageSpell();
					}
				}
			}

			// Damage runs only while soldiers are held; a cage that caught no soldiers takes no
			// damage from this loop.
			if (m_targetUnits.Count > 0 && m_building != null)
			{
				DamageTimer += Scene.ConstantDeltaTime;
				if (DamageTimer > damageInterval)
				{
					// CageDuration 10 and DamageInterval 0.25 give 40 ticks; with MaxHealth 400,
					// each tick removes 10.
					float amountToRemove = CageDuration / DamageInterval;
					float damagePerInterval = buildingHealth.MaxHealth / amountToRemove;

					buildingHealth.Damage(damagePerInterval, true, DamageOrigin.Card);
					DamageTimer = ConstantTime.Zero;
				}
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			Trigger.Triggered -= RootCageSpellComponent_Triggered;

			// Removing a handler that was never added has no effect in C#, so this runs whether or
			// not the cage was created.
			var attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
			attackPhase.OnBattlePhaseChange -= BattlePhase_OnBattlePhaseChanged;

			if (buildingHealth != null)
			{
				buildingHealth.OnDeathEvent -= Health_OnDeathEvent;
			}

			if (emitter != null)
			{
				emitter.Stop();
				emitter.Dispose();
				emitter = null;
			}
		}

		void RootCageSpellComponent_Triggered(object sender, EventArgs e)
		{
			StopDefenderIdleVFX();
			// The delay is at least Epsilon, so a TriggerDelay of 0 still makes the timer positive
			// and the cage appears on the next constant update.
			TriggerDelayTimer = GameMath.Max(ConstantTime.Epsilon, ConstantTime.FromSeconds(TriggerDelay));
		}

		void Health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs args)
		{
			HealthComponent health = (HealthComponent)sender;
			// Unsubscribes first, then releases the soldiers that are still alive, ends the
			// building's effects and passes the sound on before destroying the spell object.
			health.OnDeathEvent -= Health_OnDeathEvent;

			//remove units
			foreach (var u in m_targetUnits.Where(x => !x.IsDisposed()))
			{
				SoldierComponent soldier = u.GetComponent<SoldierComponent>();
				if (soldier != null)
				{
					soldier.EndSlowDown(SpeedModifier.RootCage, 0.0f);
				}
			}
			m_targetUnits.Clear();

			if (!Scene.Headless)
			{
				IVfxEndTrigger vfxEnder = m_building.AllComponents.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
				if (vfxEnder != null)
					vfxEnder.TriggerEnd();

				if (emitter != null)
				{
					emitter.SetVXNState("death");
					// Passed to the sound manager to play out the death state and set to null, so
					// OnStop does not stop it.
					Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(emitter);
					emitter = null;
				}
			}
			GameObject.Destroy();
		}

		void BattlePhase_OnBattlePhaseChanged(AttackPhaseComponent.BattlePhase newPhase)
		{
			// At DuelResults the held soldiers are killed instead of released, and clearing the
			// list stops further damage ticks.
			if (newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
			{
				//remove units
				foreach (var u in m_targetUnits.Where(x=>!x.IsDisposed()))
				{
					HealthComponent healthComponent = u.GetComponent<HealthComponent>();
					if (healthComponent != null)
					{
						healthComponent.Kill();
					}
				}
				m_targetUnits.Clear();
			}
		}

		Rect GetRect(Vector3 castPosition, Scene scene)
		{
			// Uses the footprint of an example instance, so GetAffectedObjects and IsValid use the
			// same area as the building that will be placed.
			TemplateInstance buildingInstance = BuildingTemplate.MakeExampleInstance();
			BuildingComponent building = buildingInstance.RootObject.GetComponent<BuildingComponent>();
			return building.GetRect(castPosition, scene);
		}

		public override void ScalePreview(GameObject preview)
		{
			TemplateInstance buildingInstance = BuildingTemplate.MakeExampleInstance();
			BuildingComponent building = buildingInstance.RootObject.GetComponent<BuildingComponent>();
			// The preview uses the gameplay tile size, not the TileSize property.
			int tilesize = preview.Scene.GetGameplay().GetComponent<BuildAreaStatusComponent>().TileSize;

			preview.LocalScale = new Vector3(building.Size.X*tilesize, 1.0f, building.Size.Y*tilesize);
		}

		public override void ScaleTriggerPreview(GameObject preview)
		{
			preview.LocalScale = new Vector3(Trigger.Radius, 1.0f, Trigger.Radius);
		}

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			var rect = GetRect(castPosition, objectTracker.Scene);
			// Only attacking soldiers inside the footprint are affected.
			return objectTracker.GetAll(TrackedObject.AttackingSoldier, rect);
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			return pathfinding.IsAreaOnGrid(GetRect(castPosition, pathfinding.Scene), ValidPositionCostFunc);
		}

		public override float Progress
		{
			get
			{
				// Remaining building health as a ratio clamped to 0 to 1; it is 0 before the cage
				// exists.
				if (buildingHealth != null)
				{
					return buildingHealth.CurrentHealthRatio.Clamp01();
				}
				return 0.0f;
			}
		}
	}
}
