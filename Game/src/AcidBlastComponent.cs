/*
 * Runs a one-shot area spell. On its first constant update it gathers every tracked object within
 * Radius of its position, subscribes to their death events, slows them, attaches burn effects,
 * deals InstantDamage and highlights them. In SpellOn it deals DamagePerInterval to the remaining
 * targets whenever damageTimer passes the interval. It ends once Duration elapses or no targets
 * remain. Ending lets the looping sound and casting effect finish, then on the next update clears
 * the overlay and destroys the spell object, and OnStop detaches the death handlers.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	[KeepInHeadlessMode(value: true)]
	[Component("Game Specific/Spells/Acid Blast", false)]
	internal class AcidBlastComponent : SpellComponent
	{
		private enum State
		{
			Initialize,
			SpellOn,
			Ending
		}

		private readonly List<GameObject> affectedObjects = new List<GameObject>();

		private ConstantTime damageInterval;

		private SoundEmitter emitter;

		private ConstantTime spellTimer;

		private ConstantTime damageTimer;

		private ObjectTrackerComponent objectTracker;

		private SelectionOverlay selectionOverlay;

		private State state;

		private float radius;

		private float duration;

		private float instantDamage;

		private float damagePerInterval;

		private float speedHandicap;

		private float dps;

		private float infoDmg;

		private int percentInfo;

		private Template castingVfx;

		private GameObject castingVfxGameObject;

		private string castingSfx;

		private Color overlayColor;

		private Vector3 overlayMultiply;

		[Radius]
		[DisplayableParameter("EffectArea")]
		public float Radius
		{
			get
			{
				return radius;
			}
			set
			{
				radius = value;
			}
		}

		[DisplayableParameter("Duration")]
		public float Duration
		{
			get
			{
				return duration;
			}
			set
			{
				duration = value;
			}
		}

		public float InstantDamage
		{
			get
			{
				return instantDamage;
			}
			set
			{
				instantDamage = value;
			}
		}

		public float DamagePerInterval
		{
			get
			{
				return damagePerInterval;
			}
			set
			{
				damagePerInterval = value;
			}
		}

		public float SpeedHandicap
		{
			get
			{
				return speedHandicap;
			}
			set
			{
				speedHandicap = value;
			}
		}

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

		/// <summary>
		/// DamagePerSecond, InfoDmg and PercentInfo are only stored and exposed as displayed
		/// parameters; nothing in this class reads them for gameplay.
		/// </summary>
		[DisplayableParameter("DPS")]
		public float DamagePerSecond
		{
			get
			{
				return dps;
			}
			set
			{
				dps = value;
			}
		}

		[DisplayableParameter("TotalDamage")]
		public float InfoDmg
		{
			get
			{
				return infoDmg;
			}
			set
			{
				infoDmg = value;
			}
		}

		[DisplayableParameter("AttackSlow")]
		public int PercentInfo
		{
			get
			{
				return percentInfo;
			}
			set
			{
				percentInfo = value;
			}
		}

		[PrePoolAttack(1, 2)]
		public Template CastingVfx
		{
			get
			{
				return castingVfx;
			}
			set
			{
				castingVfx = value;
			}
		}

		private GameObject castingVfxObject
		{
			get
			{
				return castingVfxGameObject;
			}
			set
			{
				castingVfxGameObject = value;
			}
		}

		[Sound]
		public string CastingSfx
		{
			get
			{
				return castingSfx;
			}
			set
			{
				castingSfx = value;
			}
		}

		public Color OverlayColor
		{
			get
			{
				return overlayColor;
			}
			set
			{
				overlayColor = value;
			}
		}

		public Vector3 OverlayMultiply
		{
			get
			{
				return overlayMultiply;
			}
			set
			{
				overlayMultiply = value;
			}
		}

		/// <summary>
		/// With these defaults a target takes 100 at once plus 20 every 0.25 s, about 80 per
		/// second, for up to 8 s while slowed with a 0.6 handicap.
		/// </summary>
		public AcidBlastComponent()
		{
			Radius = 40f;
			Duration = 8f;
			SpeedHandicap = 0.6f;
			DamagePerInterval = 20f;
			DamageInterval = 0.25f;
			InstantDamage = 100f;
			OverlayColor = new Color(0f, 0f, 0f, 1f);
			OverlayMultiply = new Vector3(0.75f, 1.3f, 0.75f);
		}

		public override void OnStart()
		{
			base.OnStart();
			spellTimer = ConstantTime.Zero;
			damageTimer = ConstantTime.Zero;
			objectTracker = base.Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
			// Visual and audio feedback is skipped in headless scenes. That leaves emitter and
			// castingVfxObject null, so the end-of-spell cleanup skips them.
			if (!base.Scene.Headless)
			{
				if (CastingVfx != null)
				{
					castingVfxObject = base.Scene.Root.AddGameObject(CastingVfx, base.GameObject.WorldPosition, default(Quaternion?), null, CreateOptions.ForceUnpooled);
				}
				if (!string.IsNullOrEmpty(CastingSfx))
				{
					emitter = VoxManager.CreateEmitter(CastingSfx, base.GameObject.WorldPosition);
					emitter.PlayVXN("introLoop");
				}
			}
			// The overlay builds SimpleOverlay instances from OverlayColor and OverlayMultiply.
			// Its selection is set at Initialize, shrunk on deaths and cleared in Ending.
			selectionOverlay = new SelectionOverlay(() => new SimpleOverlay(OverlayColor, OverlayMultiply, 1f, 0.25f, 0.25f));
			state = State.Initialize;
		}

		/// <summary>
		/// The soldier effect is checked before the building effect, and an object with neither
		/// gets no burn effect.
		/// </summary>
		private Template GetVfx(GameObject go)
		{
			SoldierComponent component = go.GetComponent<SoldierComponent>();
			if (component != null)
			{
				return component.AcidBurnVfx;
			}
			BuildingComponent building = go.GetComponent<BuildingComponent>();
			if (building != null)
			{
				return building.AcidBurnVfx;
			}
			return null;
		}

		/// <summary>
		/// Removing the dead object and unsubscribing keeps later damage ticks and OnStop away from
		/// it. When the last target dies, spellTimer is pushed to Duration, so Progress reports 1
		/// and SpellOn ends on its next check.
		/// </summary>
		private void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
		{
			affectedObjects.Remove(e.DeadGo);
			selectionOverlay.Remove(e.DeadGo);
			(sender as HealthComponent).OnDeathEvent -= health_OnDeathEvent;
			if (affectedObjects.Count == 0)
			{
				spellTimer = ConstantTime.FromSeconds(Duration);
			}
		}

		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();
			// Timers advance before the switch, so one step of time is already counted when
			// Initialize runs.
			spellTimer += base.Scene.ConstantDeltaTime;
			damageTimer += base.Scene.ConstantDeltaTime;
			switch (state)
			{
			case State.Initialize:
			{
				// This uses the same query as GetAffectedObjects, so what that method reports for
				// this position matches what is hit.
				affectedObjects.AddRange(objectTracker.GetAll(TrackedObject.All, base.GameObject.WorldPosition, Radius, ObjectTrackerComponent.ExcludeFilter.None));
				foreach (GameObject affectedObject in affectedObjects)
				{
					HealthComponent component = affectedObject.GetComponent<HealthComponent>();
					if (component != null)
					{
						component.OnDeathEvent += health_OnDeathEvent;
					}
					// Every ISlowDown component on the target is slowed for the full Duration,
					// whether or not the spell ends early.
					MoreLinq.ForEach(from c in affectedObject.Components
						where c is ISlowDown
						select c, delegate(Component x)
					{
						((ISlowDown)x).SlowDown(SpeedModifier.Acid, SpeedHandicap, ConstantTime.FromSeconds(Duration));
					});
					VfxHandlerComponent vfxHandler = affectedObject.GetComponent<VfxHandlerComponent>();
					Template vfx = GetVfx(affectedObject);
					if (vfxHandler != null && vfx != null)
					{
						vfxHandler.Add(vfx, Time.FromSeconds(Duration));
					}
				}
				// A copy is passed so that, if the damage kills a target, health_OnDeathEvent
				// removing it from affectedObjects does not change the list being damaged.
				GameplayLinq.Damage(affectedObjects.ToList(), InstantDamage, false, DamageOrigin.Card);
				selectionOverlay.UpdateSelection(affectedObjects);
				state = State.SpellOn;
				break;
			}
			case State.SpellOn:
				// At most one tick fires per update, and subtracting the interval instead of
				// resetting keeps the remainder. With 0.1 s steps the timer reaches 0.3, a tick
				// fires and 0.05 carries over.
				if (damageTimer >= damageInterval)
				{
					GameplayLinq.Damage(affectedObjects.ToList(), DamagePerInterval, false, DamageOrigin.Card);
					damageTimer -= ConstantTime.FromSeconds(DamageInterval);
				}
				if (spellTimer >= ConstantTime.FromSeconds(Duration) || affectedObjects.Count == 0)
				{
					state = State.Ending;
					if (emitter != null)
					{
						emitter.SetVXNState("outro");
						// The emitter is switched to its outro and handed to the sound manager for
						// disposal. It is then nulled so OnStop does not stop and dispose it.
						base.Scene.GetGlobalComponent<SoundManagerComponent>().AddEmitterToBeDisposedWhenOver(emitter);
						emitter = null;
					}
					if (castingVfxObject != null)
					{
						// An effect with an end trigger is allowed to play its ending, and one
						// without is destroyed at once.
						IVfxEndTrigger endTrigger = (from x in castingVfxObject.Components
						where x is IVfxEndTrigger
						select x).FirstOrDefault() as IVfxEndTrigger;
						if (endTrigger != null)
						{
							endTrigger.TriggerEnd();
						}
						else
						{
							castingVfxObject.Destroy();
						}
						castingVfxObject = null;
					}
				}
				break;
			case State.Ending:
				// This is reached on the update after the end condition, so the overlay stays for
				// one more update before being cleared along with the spell object.
				selectionOverlay.Clear();
				base.GameObject.Destroy();
				break;
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			if (emitter != null)
			{
				emitter.Stop();
				emitter.Dispose();
				emitter = null;
			}
			// Each remaining target's death handler is detached so no callback reaches this
			// component after it stops, and then the list is emptied.
			using (List<GameObject>.Enumerator enumerator = affectedObjects.GetEnumerator())
			{
				HealthComponent component;
				while (enumerator.MoveNext())
				{
					GameObject current = enumerator.Current;
					component = current.GetComponent<HealthComponent>();
					if (component != null)
					{
						component.OnDeathEvent -= health_OnDeathEvent;
					}
				}
			}
			affectedObjects.Clear();
		}

		public override float Progress
		{
			get
			{
				// Returns the fraction of Duration elapsed, clamped to 0..1; 4 s into an 8 s spell
				// gives 0.5.
				return GameMath.Clamp01(spellTimer.Seconds / Duration);
			}
		}

		public override void ScalePreview(GameObject preview)
		{
			preview.LocalScale = new Vector3(Radius, 1f, Radius);
		}

		public override System.Collections.Generic.IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			return objectTracker.GetAll(TrackedObject.All, castPosition, Radius, ObjectTrackerComponent.ExcludeFilter.None);
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			// Validity depends only on whether pathfinding reports the cast position in range for
			// Radius.
			return pathfinding.IsInRange(castPosition, Radius, null);
		}
	}
}
