using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// One trebuchet of the trebuchet spell: fires NumShots projectiles, one every ShotInterval,
	/// each landing at a random point of the target area after ProjectileFlightTime and damaging
	/// everything within ProjectileDamageRadius. IsDone once the last projectile has landed.
	/// </summary>
	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Spells/Trebuchet")]
	public class TrebuchetComponent : Component
	{
		private ObjectTrackerComponent objectTracker;
		private int shotsFired;
		private int shotsLanded;
		private ConstantTime nextShotTimer;
		private readonly System.Collections.Generic.List<Shot> shotsInFlight = new System.Collections.Generic.List<Shot>();

		private class Shot
		{
			public Vector3 Target;
			public ConstantTime TimeLeft;
		}

		public int NumShots { get; set; }
		public float ProjectileDamage { get; set; }
		public float ProjectileDamageRadius { get; set; }
		public ConstantTime ShotInterval { get; set; }
		public ConstantTime ProjectileFlightTime { get; set; }

		/// <summary>
		/// Shown at each landing point; none in headless mode.
		/// </summary>
		public Template ImpactTemplate { get; set; }
		[Ixtarex.Util.Sound]
		public string ShotSfx { get; set; }

		[DoNotSerialize]
		public Vector3 TargetAreaCenter { get; set; }
		[DoNotSerialize]
		public float TargetAreaRadius { get; set; }

		public bool IsDone
		{
			get { return shotsLanded >= NumShots; }
		}

		public TrebuchetComponent()
		{
			NumShots = 1;
			ShotInterval = ConstantTime.FromSeconds(1f);
			ProjectileFlightTime = ConstantTime.FromSeconds(1f);
		}

		public override void OnStart()
		{
			base.OnStart();

			objectTracker = Scene.GetGameplay().GetComponent<ObjectTrackerComponent>();
			shotsFired = 0;
			shotsLanded = 0;
			nextShotTimer = ConstantTime.Zero;
			shotsInFlight.Clear();
		}

		/// <summary>
		/// Runs in fixed steps and draws from the commander's random source, so every client
		/// picks the same landing points.
		/// </summary>
		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if (shotsFired < NumShots)
			{
				nextShotTimer -= Scene.ConstantDeltaTime;
				if (nextShotTimer <= ConstantTime.Zero)
				{
					Fire();
					nextShotTimer = ShotInterval;
				}
			}

			for (int i = shotsInFlight.Count - 1; i >= 0; i--)
			{
				var shot = shotsInFlight[i];
				shot.TimeLeft -= Scene.ConstantDeltaTime;
				if (shot.TimeLeft <= ConstantTime.Zero)
				{
					shotsInFlight.RemoveAt(i);
					Land(shot.Target);
				}
			}
		}

		private void Fire()
		{
			// A uniform point in the disc: the square root of the radius draw keeps the points from
			// bunching at the centre.
			var random = Scene.Commander.Random;
			float angle = (float)(random.NextDouble() * 2.0 * System.Math.PI);
			float distance = TargetAreaRadius * (float)System.Math.Sqrt(random.NextDouble());
			var target = TargetAreaCenter + new Vector3((float)System.Math.Cos(angle) * distance, 0f, (float)System.Math.Sin(angle) * distance);

			shotsInFlight.Add(new Shot { Target = target, TimeLeft = ProjectileFlightTime });
			shotsFired++;

			if (!Scene.Headless && !string.IsNullOrEmpty(ShotSfx))
				VoxManager.PlaySound(ShotSfx, GameObject.WorldPosition);
		}

		private void Land(Vector3 target)
		{
			shotsLanded++;

			if (objectTracker != null)
			{
				objectTracker.GetAll(TrackedObject.AllBuildings, target, ProjectileDamageRadius)
					.ToList()
					.ExplosionDamage(target, ProjectileDamage, ProjectileDamageRadius, 1f, false, DamageOrigin.Card);
			}

			if (!Scene.Headless && ImpactTemplate != null)
				Scene.Root.AddGameObject(ImpactTemplate, target);
		}
	}
}
