/*
 * Base class for crystals that boost tracked objects around them. After start, it may replace
 * BonusPercentage with a per-mission value from the active clan raid event. If the bonus is
 * positive, it collects objects of AffectedObjectType within Radius from the gameplay object's
 * tracker, drops those built from NotAffectedTemplates, and lets the subclass apply its effect
 * through StartAffectingObjects. When the sibling health component reports death,
 * StopAffectingObjects removes the effect and the range visual is ended or destroyed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;


namespace Game
{
	abstract class BoostCrystalComponent : Component
	{
		/// <summary>
		/// The spawned instance of RangeVFX; it is null when none is shown and is cleared whenever
		/// it is ended or destroyed.
		/// </summary>
		GameObject rangeVFX = null;

		[Radius]
		public float Radius { get; set; }
		public float BonusPercentage { get; set; }
		public TrackedObject AffectedObjectType { get; set; }

		[PrePoolAttack(1, 5)]
		public Template RangeVFX { get; set; }

		public List<Template> NotAffectedTemplates { get; set; }

		[DoNotSerialize, System.ComponentModel.Browsable(false)]
		public List<GameObject> AffectedObjects { get; protected set; }
		
		public BoostCrystalComponent() : base()
		{
			// Default bonus; a final value of 0 or less means no objects are collected, affected
			// or shown a range visual.
			this.BonusPercentage = 1f;
			this.AffectedObjects = new List<GameObject>();
			this.NotAffectedTemplates = new List<Template>();
		}

		protected override void OnCreate()
		{
			base.OnCreate();

			PoolHelper.PrePool(this);
		}

		public override void OnPostStart()
		{
			base.OnPostStart();
			ObjectTrackerComponent tracker = this.Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();

			// FC
			GameObject player = this.Scene.GetPlayer(false);
			// The raid override applies only in a guild raid with a player whose clan has an
			// active raid, and only when that raid's event is found.
			AttackPhaseComponent attackPhaseComponent = this.Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
			ClanComponent playerClanComponent = (player != null) ? player.GetComponent<ClanComponent>() : null;
			if (attackPhaseComponent != null && attackPhaseComponent.IsGuildRaid &&
				playerClanComponent != null && playerClanComponent.ClanRaidManager.HasActiveRaid)
			{
				ForgottenCityEvent forgottenCityEvent = this.Scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(playerClanComponent.ClanRaidManager.ActiveRaid.EventId);
				if (forgottenCityEvent != null)
				{
					int curFCMissionIndex = player.GetComponent<PlayerProfileComponent>().CurrentRaidMissionIndex;
					int eventIndex = playerClanComponent.ClanRaidManager.ActiveRaid.ConfigIndex;
					int crystalCount = forgottenCityEvent.Configurations[eventIndex].Crystals.Count;
					int cityCount = forgottenCityEvent.Configurations[eventIndex].Cities.Count;

					float healthBonusPercentage = 1f;
					float attackBonusPercentage = 1f;
					// The mission index counts crystal missions first, then city missions. With 3
					// crystals and 2 cities, index 1 reads Crystals[1], index 4 reads Cities[1],
					// and index 5 or a negative index keeps both bonuses at 1.
					if (curFCMissionIndex >= 0 && curFCMissionIndex < crystalCount)
					{
						healthBonusPercentage = forgottenCityEvent.Configurations[eventIndex].Crystals[curFCMissionIndex].HealthBonusPercentage;
						attackBonusPercentage = forgottenCityEvent.Configurations[eventIndex].Crystals[curFCMissionIndex].AttackBonusPercentage;
					}
					else if (curFCMissionIndex - crystalCount >= 0 && curFCMissionIndex - crystalCount < cityCount)
					{
						healthBonusPercentage = forgottenCityEvent.Configurations[eventIndex].Cities[curFCMissionIndex - crystalCount].HealthBonusPercentage;
						attackBonusPercentage = forgottenCityEvent.Configurations[eventIndex].Cities[curFCMissionIndex - crystalCount].AttackBonusPercentage;
					}

					// A health crystal takes the health bonus and any other subclass takes the
					// attack bonus; a configured 0 keeps the current BonusPercentage.
					if (this is HealthBoostCrystalComponent)
						this.BonusPercentage = healthBonusPercentage != 0f ? healthBonusPercentage : this.BonusPercentage;
					else if (attackBonusPercentage != 0f)
						this.BonusPercentage = attackBonusPercentage;
				}
			}

			if (this.BonusPercentage > 0)
			{
				// Objects are gathered only once here, from this crystal's position and Radius
				// with resources excluded; objects that enter range later are not added.
				IEnumerable<GameObject> getObjectsInRange = tracker.GetAll(AffectedObjectType, this.GameObject.WorldPosition, this.Radius, ObjectTrackerComponent.ExcludeFilter.Resources);
				this.AffectedObjects = getObjectsInRange.Where(x => !this.NotAffectedTemplates.Contains(x.Template)).ToList();

				StartAffectingObjects();
			}

			// The range visual is spawned only when the scene renders and StartAffectingObjects
			// left at least one affected object, so a non-positive bonus or an empty range shows
			// nothing.
			if (!this.Scene.Headless && AffectedObjects.Count > 0 && RangeVFX != null)
			{
				rangeVFX = this.Scene.Root.AddGameObject(RangeVFX, this.GameObject.WorldPosition);
			}

			// The death handler is attached to the sibling HealthComponent and removed again in
			// OnStop.
			this.GetComponent<HealthComponent>().OnDeathEvent += this.BoostCrystalComponent_OnDeathEvent;
		}

		public override void OnStop()
		{
			base.OnStop();

			this.GetComponent<HealthComponent>().OnDeathEvent -= this.BoostCrystalComponent_OnDeathEvent;

			// Stopping destroys the range visual outright, without the end animation used on
			// death.
			if (!Scene.Headless && rangeVFX != null)
			{
				rangeVFX.Destroy();
				rangeVFX = null;
			}
		}

		private void BoostCrystalComponent_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
		{
			// The effect is undone only under the same positive-bonus condition that applied it in
			// OnPostStart.
			if (this.BonusPercentage > 0)
			{
				StopAffectingObjects();
			}

			if (!Scene.Headless && rangeVFX != null)
			{
				// see if the range reference component has an end animation
				IVfxEndTrigger vfx = rangeVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
				// A visual with an end trigger is left to finish its end animation instead of
				// being destroyed. Either way the reference is dropped, so OnStop will not destroy
				// it again.
				if (vfx != null)
					vfx.TriggerEnd();
				else
					rangeVFX.Destroy();
				
				rangeVFX = null;
			}
		}

		protected abstract void StartAffectingObjects();

		protected abstract void StopAffectingObjects();
	}
}
