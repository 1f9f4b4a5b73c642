/*
 * Runs a timed area spell that, after an initial delay, repeatedly damages every tracked object
 * within Radius of the spell and then ends itself. A three-state machine in OnConstantUpdate
 * drives it: Waiting counts off the delay, Fire deals damage on a fixed interval until Duration
 * has passed, and Ending stops the casting effect and destroys the spell object. When the spell is
 * enhanced, traps and barricades killed by the volley are counted, and every few kills grant bonus
 * respawns through the attack phase. OnStart resets timers, counter and state and looks up the
 * gameplay components later ticks rely on.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Spells/Volley Fire Spell", false)]
	internal class VolleyFireSpellComponent : SpellComponent
	{
		private enum State
		{
			Waiting,
			Fire,
			Ending
		}

		private ConstantTime duration;

		private ConstantTime delayBeforeDamage;

		/// <summary>
		/// Counts trap and barricade kills toward TrapsRequirement_Enhanced; it carries across
		/// damage rounds within one cast and is reset in OnStart.
		/// </summary>
		private int trapsDestroyedCounter;

		/// <summary>
		/// Shared by Waiting and Fire: it first measures the delay, and whatever is left after the
		/// delay carries into measuring Duration.
		/// </summary>
		private ConstantTime timer;

		private ConstantTime damageTimer;

		private State state;

		private ObjectTrackerComponent objectTracker;

		/// <summary>
		/// First component of the spawned casting effect that implements IVfxEndTrigger; stays null
		/// in headless mode or when the effect has none.
		/// </summary>
		private IVfxEndTrigger vfxEndTrigger;

		private AttackPhaseComponent attackPhase;

		[DisplayableParameter("EffectArea")]
		[Radius]
		public float Radius
		{
			get;
			set;
		}

		public float Duration
		{
			get
			{
				return duration.Seconds;
			}
			set
			{
				duration = ConstantTime.FromSeconds(value);
			}
		}

		public float DamageInterval
		{
			get;
			set;
		}

		public float DamagePerInterval
		{
			get;
			set;
		}

		public float DelayBeforeDamage
		{
			get
			{
				return delayBeforeDamage.Seconds;
			}
			set
			{
				delayBeforeDamage = ConstantTime.FromSeconds(value);
			}
		}

		[PrePoolAttack(1, 2)]
		public Template CastingVfx
		{
			get;
			set;
		}

		[DisplayableParameter("Damage")]
		public float Info
		{
			get;
			set;
		}

		public int TrapsRequirement_Enhanced
		{
			get;
			set;
		}

		public int BonusFood_Enhanced
		{
			get;
			set;
		}

		public VolleyFireSpellComponent()
		{
			Radius = 60f;
			Duration = 2f;
			DamageInterval = 0.2f;
			DamagePerInterval = 20f;
			TrapsRequirement_Enhanced = 1;
			BonusFood_Enhanced = 1;
		}

		public override void OnStart()
		{
			base.OnStart();
			timer = ConstantTime.Zero;
			damageTimer = ConstantTime.Zero;
			trapsDestroyedCounter = 0;
			state = State.Waiting;
			objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
			attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
			if (!Scene.Headless && CastingVfx != null)
			{
				vfxEndTrigger = (Scene.Root.AddGameObject(CastingVfx, GameObject.WorldPosition).Components.FirstOrDefault((Component x) => x is IVfxEndTrigger) as IVfxEndTrigger);
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			attackPhase = null;
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();
			switch (state)
			{
			case State.Waiting:
				if ((timer += Scene.ConstantDeltaTime) >= delayBeforeDamage)
				{
					// Subtracting the delay instead of zeroing keeps the overshoot, so Duration
					// counts from the exact end of the delay; with a 0.5 s delay reached at 0.52
					// s, 0.02 s is already spent in Fire.
					timer -= ConstantTime.FromSeconds(DelayBeforeDamage);
					state = State.Fire;
				}
				break;
			case State.Fire:
				damageTimer += Scene.ConstantDeltaTime;
				// A loop lets one long tick deal several rounds; with a 0.2 s interval and 0.5 s
				// accumulated, two rounds run and 0.1 s is kept for the next tick.
				while (damageTimer >= ConstantTime.FromSeconds(DamageInterval))
				{
					// The list is materialised so the same objects that were damaged are then
					// checked for kills.
					List<GameObject> list = objectTracker.GetAll(TrackedObject.All, GameObject.WorldPosition, Radius).ToList();
					list.Damage(DamagePerInterval, false, DamageOrigin.Card);
					if (IsEnhanced)
					{
						foreach (GameObject item in list)
						{
							HealthComponent health = item.GetComponent<HealthComponent>();
							BuildingComponent building = item.GetComponent<BuildingComponent>();
							bool killed = health != null && !health.Alive;
							bool isTrapOrBarricade = building != null && (building.BuildingType == BuildingComponent.Category.Trap || building.BuildingType == BuildingComponent.Category.Barricade);
							if (killed && isTrapOrBarricade)
							{
								trapsDestroyedCounter++;
								// With the default requirement of 1 every kill grants the bonus;
								// with 3, the third kill grants it and the counter restarts from
								// zero.
								if (trapsDestroyedCounter % TrapsRequirement_Enhanced == 0)
								{
									trapsDestroyedCounter = 0;
									if (attackPhase != null)
									{
										attackPhase.AddRespawns(BonusFood_Enhanced, false, building.GameObject.WorldPosition);
									}
								}
							}
						}
					}
					damageTimer -= ConstantTime.FromSeconds(DamageInterval);
				}
				// Duration runs from the end of the delay, not from the cast, and the switch to
				// Ending is acted on in the following tick.
				if ((timer += Scene.ConstantDeltaTime) >= duration)
				{
					state = State.Ending;
				}
				break;
			case State.Ending:
				if (vfxEndTrigger != null)
				{
					// Cleared after use so the end is triggered only once.
					vfxEndTrigger.TriggerEnd();
					vfxEndTrigger = null;
				}
				GameObject.Destroy();
				break;
			}
		}

		public override void ScalePreview(GameObject preview)
		{
			// Only X and Z follow Radius; the preview keeps a height of 1.
			preview.LocalScale = new Vector3(Radius, 1f, Radius);
		}

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			return objectTracker.GetAll(TrackedObject.All, castPosition, Radius);
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			return pathfinding.IsInRange(castPosition, Radius);
		}
	}
}
