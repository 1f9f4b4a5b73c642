/*
 * Applies a timed speed boost to attacking soldiers around the cast point. OnStart gathers them
 * once through the gameplay ObjectTrackerComponent. For each one it applies the speed-up, adds a
 * glow overlay, subscribes to its death event and keeps its HealthComponent in
 * hastingSoldiersHealth. OnConstantUpdate advances the timer and, once the duration passes or
 * every hasted soldier has died, clears the overlays and destroys the object. OnStop unsubscribes
 * from the remaining health components.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Spells/Haste")]
    [KeepInHeadlessMode(true)]
    class HasteSpellComponent : SpellComponent
	{
		/// <summary>
		/// Held as ConstantTime and exposed in seconds through HasteDuration, so timer comparisons
		/// use the fixed-step type.
		/// </summary>
		private ConstantTime hasteDuration;
		private ConstantTime timer;
		private ObjectTrackerComponent objectTracker;
		private readonly List<HealthComponent> hastingSoldiersHealth = new List<HealthComponent>(8);
		private SelectionOverlay overlays;

		#region ATTRIBUTES

		[Radius, DisplayableParameter("EffectArea")]
		public float SpellRadius { get; set; }

		public float SpeedFactor { get; set; }
		
		[DisplayableParameter("Duration")]
		public float HasteDuration
		{
			get
			{
				return hasteDuration.Seconds;
			}
			set
			{
				hasteDuration = ConstantTime.FromSeconds(value);
			}
		}
		
		[PrePoolAttack(1,2)]
		public Template HasteVfx { get; set; }

		[Sound]
		public string HasteSfx { get; set; }

		public Color HasteGlowColor { get; set; }
		public float HasteGlowMultiply { get; set; }
		public float HasteGlowPulseDuration { get; set; }

		[DisplayableParameter("SpeedBoost")]
		public int HasteInfo { get; set; }

		#endregion

		public HasteSpellComponent()
		{
			this.SpeedFactor = 1.5f;
			this.HasteGlowColor = Color.Blue;
			this.HasteGlowMultiply = 1;
			this.HasteGlowPulseDuration = 1;
		}

		public override void OnStart()
		{
            base.OnStart();
            
            this.timer = ConstantTime.Zero;
			var objectTrackerHolder = this.Scene.GetGameplay();
			this.objectTracker = objectTrackerHolder.GetComponent<ObjectTrackerComponent>();
			
			if (!this.Scene.Headless)
			{
				// Play SFX
				if (!string.IsNullOrEmpty(this.HasteSfx))
					VoxManager.PlaySound(this.HasteSfx, this.GameObject.WorldPosition);

                if (this.HasteVfx != null)
                    this.Scene.Root.AddGameObject(this.HasteVfx, this.GameObject.WorldPosition);
            }

			// The lambda captures this, so the glow colour, multiply and pulse duration are read
			// each time it runs, not when the overlay set is built.
			this.overlays = new SelectionOverlay(() => new PulsedOverlay(this.HasteGlowColor, this.HasteGlowMultiply, this.HasteGlowPulseDuration, 0.5f));

			// Soldiers are gathered only here; ones entering the radius later are not hasted.
			foreach (var affected in this.objectTracker.GetAll(TrackedObject.AttackingSoldier, this.GameObject.WorldPosition, this.SpellRadius))
			{
				SoldierComponent sc = affected.GetComponent<SoldierComponent>();
				sc.SpeedUp(this.SpeedFactor, ConstantTime.FromSeconds(this.HasteDuration), SpeedModifier.Haste);
				this.overlays.Add(affected);

				HealthComponent health = affected.GetComponent<HealthComponent>();
				health.OnDeathEvent += health_OnDeathEvent;
				this.hastingSoldiersHealth.Add(health);
			}
		}

		public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            this.timer += this.Scene.ConstantDeltaTime;

			// The count check also ends the spell on the first update when no soldier was in range
			// at cast time.
			if (this.timer >= this.hasteDuration || this.hastingSoldiersHealth.Count == 0)
			{
				this.overlays.Clear();
				this.GameObject.Destroy();
			}
		}

		public override void OnStop()
		{
            base.OnStop();

			foreach (HealthComponent HC in this.hastingSoldiersHealth)
				HC.OnDeathEvent -= health_OnDeathEvent;

			this.hastingSoldiersHealth.Clear();
		}

		void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
		{
			HealthComponent health = sender as HealthComponent;
			// Unsubscribed and removed here so OnStop does not touch this health component again.
			health.OnDeathEvent -= health_OnDeathEvent;
			this.hastingSoldiersHealth.Remove(health);
			// When the last soldier dies the timer jumps to the full duration, so Progress reads 1
			// and the next update ends the spell.
			if(this.hastingSoldiersHealth.Count == 0)
				this.timer = ConstantTime.FromSeconds(this.HasteDuration);
		}

		public override float Progress
		{
			get
			{
				// Fraction of the duration elapsed, clamped to 0..1: 1.5 s into a 3 s haste gives
				// 0.5.
				return GameMath.Clamp01((this.timer.Seconds / this.HasteDuration));
			}
		}

		public override void ScalePreview(GameObject preview)
		{
			preview.LocalScale = new Vector3(this.SpellRadius, 1, this.SpellRadius);
		}

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			return objectTracker.GetAll(TrackedObject.AttackingSoldier, castPosition, this.SpellRadius);
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			return pathfinding.IsInRange(castPosition, this.SpellRadius);
		}
	}
}
