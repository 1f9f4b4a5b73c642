/*
 * Holds one chosen target and returns it only to callers asking for the same side within an
 * inclusive distance range. Its death event is hooked so a dying target clears itself.
 */
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	public class ForcedTarget
	{
		HealthComponent health;
		GameObject target;

		bool targetIsDefensive;

		public void Set(GameObject target)
		{
			// The old target's death handler is unhooked first so a replaced target cannot clear
			// the new one.
			if (health != null)
				health.OnDeathEvent -= health_OnDeathEvent;

			this.target = target;
			health = target?.GetComponent<HealthComponent>();

			if (health != null)
				health.OnDeathEvent += health_OnDeathEvent;

			if (target != null)
			{
				var team = target.Components.FirstOrDefault(x => x is ITeam) as ITeam;
				// A target without an ITeam component counts as defensive. Set(null) leaves this
				// flag unchanged, but Get then returns null anyway.
				targetIsDefensive = team != null ? team.IsDefensive : true;
			}
		}

		public GameObject Get(Vector3 from, float minRange, float maxRange, bool targetIsDefensive)
		{
			if (target != null && this.targetIsDefensive == targetIsDefensive)
			{
				var dist = target.WorldPosition.Distance(from);

				// Both range ends are inclusive: with min 2 and max 10, a target exactly 10 away
				// is returned.
				if (minRange <= dist && dist <= maxRange)
					return target;
			}

			return null;
		}

		public void Reset()
		{
			target = null;

			if (health != null)
				health.OnDeathEvent -= health_OnDeathEvent;

			health = null;
		}

		void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
		{
			Reset();
		}
	}
}
