/*
 * Delays and then launches an ice blast when its trigger radius fires. OnStart subscribes to the
 * TriggerRadiusComponent's Triggered event and OnStop unsubscribes. The handler stops the defender
 * idle VFX and arms TriggerDelayTimer. OnConstantUpdate counts that timer down and, on the update
 * it reaches zero, calls CreateIceBlastSpell. That method spawns IceBlastTemplate at this object's
 * position, copies EffectRadius and FreezeDuration into its IceBlastSpellComponent and destroys
 * this object.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;

namespace Game
{
	[Component("Game Specific/Spells/Frostbite")]
	[KeepInHeadlessMode(true)]
	class FrostBiteSpellComponent : DefensiveSpellComponent
	{
		#region ATTRIBUTES

		private TriggerRadiusComponent trigger;

		[DisplayableParameter("EffectArea"), Radius]
		public float EffectRadius { get; set; }

		[DisplayableParameter("Duration")]
		public float FreezeDuration { get; set; }

        /// <summary>
        /// Template of the ice explosion at the end animation
		/// </summary>
        public Template IceBlastTemplate { get; set; }
        
		/// <summary>
		/// Component that manage the trigger of the spell
		/// </summary>
		public TriggerRadiusComponent Trigger
		{
			get
			{
				// Cached on first access; if no TriggerRadiusComponent exists the field stays null
				// and the lookup repeats on each access.
				if (trigger == null)
				{
					trigger = GetComponent<TriggerRadiusComponent>();
				}
				return trigger;
			}
		}

		public float TriggerDelay { get; set; }

		[DoNotSerialize]
		public ConstantTime TriggerDelayTimer { get; private set; }
        #endregion
        public FrostBiteSpellComponent()
		{
			// Starting below zero keeps the countdown check in OnConstantUpdate false, so nothing
			// happens before the trigger fires.
			TriggerDelayTimer = -ConstantTime.Epsilon;
		}

		public override void OnStart()
		{
            base.OnStart();

			Trigger.Triggered += FrostBiteSpellComponent_Triggered;
		}

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (this.TriggerDelayTimer > ConstantTime.Zero)
			{
				this.TriggerDelayTimer -= this.Scene.ConstantDeltaTime;

				// Only the update that crosses zero gets here, since afterwards the outer check is
				// false, so the blast spawns at most once per arming.
				if (this.TriggerDelayTimer <= ConstantTime.Zero)
				{
                    if (this.IceBlastTemplate != null)
                    {
                        CreateIceBlastSpell();
                    }

                }
			}
        }

		public override void OnStop()
		{
            base.OnStop();

            Trigger.Triggered -= FrostBiteSpellComponent_Triggered;
		}

		void FrostBiteSpellComponent_Triggered(object sender, EventArgs e)
		{
			this.StopDefenderIdleVFX();

			// Clamping to Epsilon keeps the timer positive so the countdown runs: with
			// TriggerDelay 0 it becomes Epsilon, and the next update subtracts the step, reaches
			// zero or below and spawns the blast.
			this.TriggerDelayTimer = GameMath.Max(ConstantTime.Epsilon, ConstantTime.FromSeconds(this.TriggerDelay));
		}

        [RPC]
        private bool CreateIceBlastSpell()
        {
            // When Command returns false nothing is spawned and this object is kept.
            if (!this.Command("CreateIceBlastSpell"))
                return false;

            // Created suspended so radius and freeze duration are set on the blast component
            // before FinishCreate completes its creation.
            GameObject go = this.Scene.Root.AddGameObject(this.IceBlastTemplate, this.GameObject.WorldPosition, null, null, CreateOptions.SuspendCreate);
            IceBlastSpellComponent iceBlast = go.GetComponent<IceBlastSpellComponent>();
            iceBlast.BlastRadius = EffectRadius;
            iceBlast.FreezeDuration = FreezeDuration;

			go.FinishCreate();
            this.GameObject.Destroy();
            return true;
        }

        public override void ScalePreview(GameObject preview)
        {
            preview.LocalScale = new Vector3(EffectRadius, 1, EffectRadius);
        }

        public override void ScaleTriggerPreview(GameObject preview)
        {
            // Unlike ScalePreview, this sizes the preview by the trigger's radius rather than the
            // effect radius.
            preview.LocalScale = new Vector3(Trigger.Radius, 1, Trigger.Radius);
        }

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			return objectTracker.GetAll(TrackedObject.AllSoldiers, castPosition, EffectRadius);
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			return pathfinding.IsInRange(castPosition, EffectRadius);
		}
	}
}
