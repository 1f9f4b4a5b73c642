/*
 * Runs a rain-of-fire spell: it drops NumFireballs fireballs one at a time at random points within
 * AOERadius of the spell object, and each one explodes where it lands. OnConstantUpdate drives the
 * gameplay side on the constant tick: it counts down each fireball, applies explosion damage,
 * removes spent fireballs and spawns new ones after random delays. OnUpdate only moves each
 * fireball's visual along its path and sets the color-table post effect from PostEffectTransition.
 * OnStart must run first so that fireballsLeft is loaded. Once every fireball has spawned and
 * exploded and the fade-out transition has finished, the spell destroys its own game object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Spells/Rain Of Fire Spell"), KeepInHeadlessMode(true)]
	internal class RainOfFireSpellComponent : SpellComponent 
	{
		[DisplayableParameter("NumHits")]
		public int NumFireballs { get; set; }
		[DisplayableParameter("EffectArea")]
		public float AOERadius { get; set; }

		[DisplayableParameter("Damage")]
		public float FireballDamage { get; set; }
		/// <summary>
		/// This value is passed to GameplayLinq.ExplosionDamage with FireballRadius, and the
		/// constructor sets it to 1.0.
		/// </summary>
		public float FireballDamageRatioAtRadius { get; set; }
		public float FireballRadius { get; set; }
		/// <summary>
		/// After each spawn, the next delay is drawn uniformly between the min and max delays. For
		/// example, min 0.1, max 0.3 and a random value of 0.5 give 0.2 s.
		/// </summary>
		public float FireballMinSpawnDelay { get; set; }
		public float FireballMaxSpawnDelay { get; set; }
		public float FireballSpeed { get; set; }
		/// <summary>
		/// This is the distance from the start point to the impact point, and StartingHeight /
		/// FireballSpeed gives the fall time. For example, 30 / 15 gives 2 s.
		/// </summary>
		public float FireballStartingHeight { get; set; }
		public Angle FireballHitAngle { get; set; }
		[PrePoolAttack(20, 40)]
		public Template FireballVisualTemplate { get; set; }
		[PrePoolAttack(20, 40)]
		public Template FireballExplosionTemplate { get; set; }
		[Sound]
		public string FireballExplosionSFX { get; set; }

		public Vector2 HitShakeDirectionalSpeed { get; set; }
		public Vector2 HitShakeDirectionalAmplitude { get; set; }
		public Time HitShakeTotalTime { get; set; }

		public Transition PostEffectTransition{get; private set;}
		
		public class Fireball
		{
			public GameObject VisualObject;
			public ConstantTime TotalTime;
			/// <summary>
			/// This timer decides when the explosion happens on the constant tick. The visual timer
			/// below counts the same span per frame and is clamped at zero, so the visual always
			/// reaches the impact point.
			/// </summary>
			public ConstantTime TimeLeftBeforeExplosion;
			public Time VisualTimeLeftBeforeExplosion;
			public Vector3 ExplosionPoint;
			public Vector3 StartingPoint;
		}

		private ObjectTrackerComponent objectTracker;
		private PopulationComponent population;

		private List<Fireball> fireballs = new List<Fireball>();
		/// <summary>
		/// It starts at zero, so the first fireball spawns on the first constant tick.
		/// </summary>
		private ConstantTime timerBeforeSpawn = ConstantTime.Zero;
		private int fireballsLeft = 0;

		private ColorTablePostProcess postEffect = null;

		public RainOfFireSpellComponent() : base()
		{
			FireballDamageRatioAtRadius = 1.0f;
			PostEffectTransition = new Transition(0.5f,0f, 1f, Transition.Smoothing.Linear, Transition.Smoothing.Linear);
		}

		public override void OnStart()
		{
			GameObject level = Scene.GetGameplay();
			this.objectTracker = level.GetComponent<ObjectTrackerComponent>();
			this.population = level.GetComponent<PopulationComponent>();

			postEffect = GetComponent<ColorTablePostProcess>();
			// The transition is restarted from time zero, and OnConstantUpdate then advances it by
			// constant-tick seconds.
			PostEffectTransition.CurrentTime = 0f;

			// SpawnFireball decrements this count, and when it reaches zero no more fireballs
			// spawn.
			fireballsLeft = NumFireballs;
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			if (Scene.Headless)
				return;

			for (int i = 0; i < fireballs.Count; i++)
			{
				fireballs[i].VisualTimeLeftBeforeExplosion -= Scene.DeltaTime;

				if (fireballs[i].VisualTimeLeftBeforeExplosion <= Time.Zero)
					fireballs[i].VisualTimeLeftBeforeExplosion = Time.Zero;

				if (fireballs[i].VisualObject != null) 
				{
					// The interpolation factor is 1 - left/total. For example, with a 2 s total
					// and 0.5 s left, the fireball is drawn 75% of the way to the impact point.
					fireballs[i].VisualObject.WorldPosition = Vector3.Lerp(fireballs[i].StartingPoint, fireballs[i].ExplosionPoint, 1.0f - fireballs[i].VisualTimeLeftBeforeExplosion / fireballs[i].TotalTime);
				}
			}

			// Amount is written only while the transition is running, and the kill step writes the
			// final value.
			if (postEffect != null && !PostEffectTransition.IsDone) 
			{
				postEffect.Amount = PostEffectTransition.Value;
			}
		}

		public override void OnConstantUpdate()
		{
			// Indices are collected first and removed afterwards, so that RemoveAt does not shift
			// elements while the loop is still walking the list.
			List<int> toPop = new List<int>();

			for (int i = 0; i < fireballs.Count; i++)
			{

				fireballs[i].TimeLeftBeforeExplosion -= Scene.ConstantDeltaTime;

				if (fireballs[i].TimeLeftBeforeExplosion <= ConstantTime.Zero)
				{
					toPop.Add(i);
					SpawnExplosion(fireballs[i].ExplosionPoint);
				}
			}

			if (!PostEffectTransition.IsDone)
			{
				PostEffectTransition.CurrentTime += this.Scene.ConstantDeltaTime.Seconds;
			}

			toPop.Sort();
			toPop.Reverse();

			//destroy visual objects and remove fireballs
			//reverse order so that slots are removed from the end
			foreach (int i in toPop)
			{
				if (fireballs[i].VisualObject != null)
				{
					fireballs[i].VisualObject.Destroy();
				}
				fireballs.RemoveAt(i);

				// When the last spawned fireball is removed, the transition is replaced with one
				// built from the current time and value toward 0, which fades the effect out.
				if(fireballs.Count == 0 && fireballsLeft == 0)
					PostEffectTransition = new Transition(PostEffectTransition.CurrentTime,PostEffectTransition.Value,0f, Transition.Smoothing.Linear, Transition.Smoothing.Linear,0.5f);
			}

			//spawn fireballs
			if (fireballsLeft > 0) 
			{
				timerBeforeSpawn -= Scene.ConstantDeltaTime;

				if (timerBeforeSpawn < ConstantTime.Zero)
					timerBeforeSpawn = ConstantTime.Zero;

				if (timerBeforeSpawn <= ConstantTime.Zero)
				{
					SpawnFireball();

					if (fireballsLeft > 0)
					{
						// The delay is only rearmed while fireballs remain to be spawned.
						timerBeforeSpawn = ConstantTime.FromSeconds((FireballMaxSpawnDelay - FireballMinSpawnDelay) * (float)Scene.Commander.Random.NextDouble() + FireballMinSpawnDelay);
					}
				}
			}

			//kill spell object
			if (fireballsLeft == 0 && fireballs.Count == 0 && PostEffectTransition.IsDone)
			{
				if (postEffect != null) 
				{
					postEffect.Amount = PostEffectTransition.Value;
				}

				GameObject.Destroy();
			}
		}

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			// this.population is set only in OnStart, so before that the PopulationComponent is
			// looked up on the given tracker.
			PopulationComponent population = this.population ?? objectTracker.GetComponent<PopulationComponent>();
			return objectTracker.GetAll(TrackedObject.All, castPosition, AOERadius).Concat(population != null ? population.GetPeasants(castPosition, AOERadius) : Enumerable.Empty<GameObject>());
		}

		public void SpawnFireball()
		{
			Fireball fireball = new Fireball();

			fireball.TotalTime = ConstantTime.FromSeconds(FireballStartingHeight / FireballSpeed);
			fireball.TimeLeftBeforeExplosion = fireball.TotalTime;
			fireball.VisualTimeLeftBeforeExplosion = (Time)fireball.TotalTime;

			float randomAngle = MathHelper.TAU * (float)Scene.Commander.Random.NextDouble();
			float randomRadius = AOERadius * (float)Scene.Commander.Random.NextDouble();
			// The angle is uniform in [0, TAU) and the radius is uniform in [0, AOERadius), so
			// impacts cluster toward the center.
			fireball.ExplosionPoint = GameObject.WorldPosition + randomRadius * (Quaternion.FromAngleAxis(Angle.FromRadians(randomAngle), Vector3.Up) * Vector3.Front);
			// The start point is offset by the height along Up, tilted by FireballHitAngle around
			// Front.
			fireball.StartingPoint = fireball.ExplosionPoint + FireballStartingHeight * (Quaternion.FromAngleAxis(FireballHitAngle, Vector3.Front) * Vector3.Up);

			if (!Scene.Headless && FireballVisualTemplate != null)
			{
				fireball.VisualObject = Scene.Root.AddGameObject(FireballVisualTemplate, fireball.StartingPoint, options: CreateOptions.None);
				// The visual's down axis is aligned with its direction of travel.
				fireball.VisualObject.WorldRotation = Quaternion.FromToRotation(-Vector3.Up, (fireball.ExplosionPoint - fireball.StartingPoint).GetNormalized());
			}

			fireballs.Add(fireball);
			fireballsLeft -= 1;
		}

		public void SpawnExplosion(Vector3 explosionPoint)
		{
			// ToList takes a snapshot of the tracked objects in the radius before damage is
			// applied.
			GameplayLinq.ExplosionDamage(objectTracker.GetAll(TrackedObject.All, explosionPoint, FireballRadius).ToList(), explosionPoint, FireballDamage, FireballRadius, FireballDamageRatioAtRadius, false, DamageOrigin.Card);

			// Peasants are handled separately from the tracked objects, using the same radius.
			if (population != null)
				population.KillPeasants(explosionPoint, FireballRadius);

			if (!Scene.Headless && FireballExplosionTemplate != null)
			{
				Scene.Root.AddGameObject(FireballExplosionTemplate, explosionPoint, options: CreateOptions.None);

				if (!String.IsNullOrEmpty(FireballExplosionSFX))
				{
					VoxManager.PlaySound(FireballExplosionSFX, explosionPoint);
				}

				CameraControlsComponent cameraControl = Scene.MainCamera.GetComponent<CameraControlsComponent>();
				// Hit shake is applied only when the camera's control object has a
				// CameraShakeComponent.
				CameraShakeComponent cameraShake = cameraControl.GameObject.GetComponent<CameraShakeComponent>();

				if (cameraShake != null)
				{
					CameraShakeComponent.CameraShake shake = new CameraShakeComponent.CameraShake();
					shake.DirectionalSpeed = HitShakeDirectionalSpeed;
					shake.DirectionalAmplitude = HitShakeDirectionalAmplitude;
					shake.TotalTime = HitShakeTotalTime;

					cameraShake.Shake(shake);
				}
			}
		}

		public override void ScalePreview(GameObject preview)
		{
			// Only X and Z are scaled, which stretches the preview to the radius on the ground
			// plane.
			preview.LocalScale = new Vector3(AOERadius, 1f, AOERadius);
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			// A cast is valid whenever pathfinding reports the position in range for AOERadius,
			// whether or not any targets are present.
			return pathfinding.IsInRange(castPosition, AOERadius);
		}
	}

}
