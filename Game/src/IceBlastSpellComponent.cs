/*
 * Freezes soldiers and, optionally, buildings and tower troops in a circle once a delay has
 * passed, then removes itself. OnStart resets the timer and looks up the gameplay
 * ObjectTrackerComponent. Outside headless mode it also plays the sound and spawns a VFX whose
 * particle lifetime is set to FreezeDuration. OnConstantUpdate applies the freeze once when the
 * timer reaches TimeBeforeImpact and destroys the object FreezeDuration after that; OnStop ends
 * the VFX. FrostBiteSpellComponent sets BlastRadius and FreezeDuration on this component before
 * finishing its creation.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;
using System.Collections.Generic;

namespace Game
{
    [Component("Game Specific/Spells/Ice Blast")]
    [KeepInHeadlessMode(true)]
	class IceBlastSpellComponent : SpellComponent
	{
		#region ATTRIBUTES

		[DisplayableParameter("EffectArea"), Radius]
		public float BlastRadius { get; set; }

		[DisplayableParameter("Duration")]
		public float FreezeDuration { get; set; }

		/// <summary>
		/// Loaded from IceBlastColorTable and passed to every Freeze call; null when no name is set
		/// or the scene has no ColorTableComposer.
		/// </summary>
		public Ixtarex.Engine.IColorTable iceBlastColorTable;

		public ConstantTime TimeBeforeImpact { get; set; }

        [PrePoolAttack(1,2)]
        public Template IceBlastVfx { get; set; }
        
		[Sound]
		public string IceBlastSfx { get; set; }

		/// <summary>
		/// When true, buildings and tower troops are skipped; soldiers in range are frozen either
		/// way.
		/// </summary>
		public bool FreezeAttackingSoldierOnly { get; set; }

		[PassCheckSum]
		[FileName("*.tga", "*.*")]
		public string IceBlastColorTable
		{
			get
			{
				return this.iceBlastColorTable != null
					? this.iceBlastColorTable.Name
					: string.Empty;
			}
			set {
				// Reloads only when the name changes; an empty name or a missing composer leaves
				// the table null.
				if (this.iceBlastColorTable == null || this.iceBlastColorTable.Name != value)
				{
					this.iceBlastColorTable = null;

					if (!string.IsNullOrEmpty(value))
					{
						if (this.Scene.ColorTableComposer != null)
						{
							this.iceBlastColorTable = this.Scene.ColorTableComposer.GetColorTableFromFile(value);
						}
					}
				}
			}
		}

		#endregion

		private ConstantTime timer;
		private ObjectTrackerComponent objectTracker;
		private bool frozen;
        private GameObject iceBlastVfx;

        public override void OnStart()
		{
            base.OnStart();

            this.timer = ConstantTime.Zero;

			var objectTrackerHolder = this.Scene.GetGameplay();
			this.objectTracker = objectTrackerHolder.GetComponent<ObjectTrackerComponent>();
			this.frozen = false;

			if (!this.Scene.Headless)
			{
				// Play SFX
				if (!string.IsNullOrEmpty(this.IceBlastSfx))
				{
					VoxManager.PlaySound(this.IceBlastSfx, this.GameObject.WorldPosition);
				}

                if (this.IceBlastVfx != null)
                {
                    // Suspended so the particle lifetime can be matched to FreezeDuration before
                    // FinishCreate.
                    this.iceBlastVfx = this.Scene.Root.AddGameObject(this.IceBlastVfx, this.GameObject.WorldPosition, null, null, CreateOptions.SuspendCreate);
                    ParticlesLifetimeModifierComponent modifier = this.iceBlastVfx.GetComponent<ParticlesLifetimeModifierComponent>();
                    if (modifier != null)
                        modifier.SetLifetime(Time.FromSeconds(this.FreezeDuration));
                        
					this.iceBlastVfx.FinishCreate();
                }
			}
		}

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

			// Keeping the old value lets the impact test see the step that crosses the threshold:
			// with TimeBeforeImpact 1 s and a 0.3 s step, old 0.9 and new 1.2 fire it, after which
			// the timer is set back to 1.
			ConstantTime oldTimer = this.timer;
            this.timer += this.Scene.ConstantDeltaTime;
			// Fires on the update where the timer reaches TimeBeforeImpact; frozen stops it from
			// firing again once the timer is set back to the threshold below.
			if( this.frozen == false && oldTimer <= this.TimeBeforeImpact == true && this.timer >= this.TimeBeforeImpact == true)
			{
                // Setting the timer back to TimeBeforeImpact at impact means the end check below
                // and Progress measure FreezeDuration from impact.
                this.timer = this.TimeBeforeImpact;

				// Only soldiers passing the NonDeployed exclude filter are queried; objects
				// without a SoldierComponent are ignored.
				foreach (GameObject obj in this.objectTracker.GetAll(TrackedObject.AllSoldiers, this.GameObject.WorldPosition, this.BlastRadius, ObjectTrackerComponent.ExcludeFilter.NonDeployed))
				{
					SoldierComponent soldierComponent = obj.GetComponent<SoldierComponent>();
					if (soldierComponent != null)
					{
						soldierComponent.Freeze(this.FreezeDuration, this.iceBlastColorTable);
                    }
				}

				if (!this.FreezeAttackingSoldierOnly)
				{
					foreach (GameObject obj in this.objectTracker.GetAll(TrackedObject.AllBuildings, this.GameObject.WorldPosition, this.BlastRadius))
					{
						BuildingComponent buildingComponent = obj.GetComponent<BuildingComponent>();
						if (buildingComponent != null)
						{
							buildingComponent.Freeze(this.FreezeDuration, this.iceBlastColorTable);
                        }
						// A building may hold both components, in which case it and its troops are
						// frozen.
						TowerContainerComponent towerContainerComponent = obj.GetComponent<TowerContainerComponent>();
						if (towerContainerComponent != null)
                            towerContainerComponent.FreezeTroops(this.FreezeDuration, this.iceBlastColorTable);
					}
				}

                this.frozen = true;
            }
            else if (this.timer >= this.TimeBeforeImpact + ConstantTime.FromSeconds(this.FreezeDuration))
            {
                // The impact update never reaches this branch; destruction comes once the timer
                // passes TimeBeforeImpact plus FreezeDuration, e.g. 1 s + 4 s = 5 s.
                this.GameObject.Destroy();
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            if (this.iceBlastVfx != null)
            {
                IVfxEndTrigger vfxDestroyTrigger = this.iceBlastVfx.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vfxDestroyTrigger != null)
                    vfxDestroyTrigger.TriggerEnd();
                this.iceBlastVfx = null;
            }
        }

        public override float Progress
		{
			get
			{
				// Before impact the numerator is negative and clamps to 0; with TimeBeforeImpact 1
				// s and FreezeDuration 4 s, a timer of 3 s gives 0.5.
				return GameMath.Clamp01(((this.timer - this.TimeBeforeImpact).Seconds / this.FreezeDuration));
			}
		}

		public override void ScalePreview(GameObject preview)
        {
            preview.LocalScale = new Vector3(this.BlastRadius, 1, this.BlastRadius);
        }

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			// Lists buildings, then deployed soldiers in range, regardless of
			// FreezeAttackingSoldierOnly.
			return objectTracker.GetAll(TrackedObject.AllBuildings, castPosition, this.BlastRadius).Concat(objectTracker.GetAll(TrackedObject.AllSoldiers, castPosition, this.BlastRadius, ObjectTrackerComponent.ExcludeFilter.NonDeployed));
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			return pathfinding.IsInRange(castPosition, this.BlastRadius);
		}

	}
}
