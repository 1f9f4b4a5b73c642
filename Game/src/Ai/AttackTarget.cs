/*
 * Wraps either a game object or a fixed ground point as something to attack. For an object, its
 * health, building and soldier components and its team are cached once at construction. For a
 * building target, a reserved attack spot comes from the building, and every reservation should be
 * paired with a release. For a soldier target, SetApproachOffset picks a random angle and distance
 * once. GetApproachOffset then applies them relative to each attacker's current position.
 */
using System;
using System.Linq;
using Ixtarex.Engine;

namespace Game.Ai
{
	class AttackTarget
	{
		ITeam team;

		GameObject gameObject;
		public GameObject GameObject { get { return gameObject; } private set { gameObject = value; } }

		public HealthComponent HealthComp { get; private set; }
		public BuildingComponent Building { get; private set; }
		public SoldierComponent Soldier { get; private set; }

		/// <summary>
		/// For object targets this is a snapshot of the spawn position, so a disposed target keeps
		/// reporting where it stood when wrapped.
		/// </summary>
		Vector3 groundLocation;
		public Vector3 Position { get { return IsGroundLocation || GameObject.IsDisposed() ? groundLocation : GameObject.WorldPosition; } }
		public bool IsGroundLocation { get; private set; }
		public bool IsAlive { get { return HealthComp != null && HealthComp.Alive; } }
		public bool IsSoldier { get { return Soldier != null; } }
		public bool IsBuilding { get { return Building != null; } }
		/// <summary>
		/// Ground locations and objects with no ITeam component have a null team, so they count as
		/// defensive.
		/// </summary>
		public bool IsDefensive { get { return team == null || team.IsDefensive; } }

		Angle approachAngleOffset;
		float approachDistOffset;

		TowerContainerComponent towerContainer;

		public AttackTarget(GameObject go)
		{
			GameObject = go;
			HealthComp = go.GetComponent<HealthComponent>();
			Building = go.GetComponent<BuildingComponent>();
			Soldier = go.GetComponent<SoldierComponent>();
			towerContainer = go.GetComponent<TowerContainerComponent>();

			team = go.Components.FirstOrDefault(x => x is ITeam) as ITeam;

			groundLocation = GameObject.WorldPosition;
		}

		public AttackTarget(Vector3 position)
		{
			groundLocation = position;
			IsGroundLocation = true;
		}

		/// <summary>
		/// This flag guards ReleaseAttackLocation, so the building is only told to release when
		/// this target actually made a reservation.
		/// </summary>
		public bool AttackLocationReserved;
		public Vector3 ReservedAttackLocation;

		public Vector3 ReserveAttackLocation(SoldierComponent attacker, float range)
		{
			AttackLocationReserved = true;
			ReservedAttackLocation = Building.ReserveBestAttackLocation(attacker, range);

			return ReservedAttackLocation;
		}

		public void ReleaseAttackLocation(SoldierComponent attacker)
		{
			if (AttackLocationReserved)
			{
				AttackLocationReserved = false;
				Building.ReleaseAttackLocation(attacker);
			}
		}

		public Vector3 GetApproachOffset(Vector3 attackerPosition)
		{
			if (Soldier != null)
			{
				var tPos = GameObject.WorldPosition - attackerPosition;

				// The offset is skipped when attacker and target are within about 0.32 units, the
				// square root of 0.1, to avoid normalizing a near-zero vector.
				if (tPos.LengthSq > 0.1f)
				{
					// The attacker-to-target direction is turned about the up axis by the stored
					// angle, normalized, then scaled by the stored distance.
					return approachDistOffset * (Quaternion.FromAngleAxis(approachAngleOffset, Vector3.Up) * tPos).GetNormalized();
				}
			}

			return Vector3.Zero;
		}

		public void SetApproachOffset(float attackRange, Func<float> random)
		{
			// Longer ranges narrow the angle. Range 0 gives scale 1, so angles span 90 to 270
			// degrees. Range 45 gives scale 0.1, so a random value of 0.5 yields (90+90)*0.1 = 18
			// degrees.
			float angleScale = GameMath.Lerp(1f, 0.1f, attackRange / 45f);
			float angleOff = (random() * 180f + 90f) * angleScale;

			float maxSpread = GameMath.Max(Soldier.PhysicalSize.X, Soldier.PhysicalSize.Y);

			// For random values in 0..1, the distance falls between 75% and 100% of the attack
			// range.
			approachDistOffset = (0.75f + 0.25f * random()) * attackRange;
			approachAngleOffset = Angle.FromDegrees(angleOff);
		}
	}
}
