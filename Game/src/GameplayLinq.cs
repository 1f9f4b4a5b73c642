/*
 * Extension methods that damage or heal every living object in a sequence that has a
 * HealthComponent, optionally fading the amount with distance from a center point, plus a seeded
 * shuffle. Objects without a HealthComponent, or whose health reports them as not alive, are
 * skipped.
 */
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    internal static class GameplayLinq
    {
        public static void Damage<T>(this System.Collections.Generic.IEnumerable<T> enumerable, float damage, bool inflictorIsDefensive, DamageOrigin origin)
        where T : GameObject
        {
            // The sequence is copied to an array first, so the loop walks a snapshot taken before
            // any Damage call runs.
            foreach (var gameObject in Enumerable.ToArray(enumerable))
            {
                var healthComponent = gameObject.GetComponent<HealthComponent>();
                if (healthComponent != null && healthComponent.Alive)
                    healthComponent.Damage(damage, inflictorIsDefensive, origin, null);
            }
        }

        public static void ExplosionDamage<T>(this System.Collections.Generic.IEnumerable<T> enumerable, Vector3 explosionPosition, float damage, float explosionRadius, float damageRatioAtRadius, bool inflictorIsDefensive, DamageOrigin origin)
        where T : GameObject
        {
            foreach (var gameObject in Enumerable.ToArray(enumerable))
            {
                var healthComponent = gameObject.GetComponent<HealthComponent>();
                if (healthComponent != null && healthComponent.Alive)
                {
                    var hitPosition = gameObject.WorldPosition;
                    var actualDamage = damage;

                    var building = gameObject.GetComponent<BuildingComponent>();
                    if (building != null)
                    {
                        // A building is hit at the explosion point when that point lies inside its
                        // footprint on the XZ plane. Otherwise it is hit at its nearest perimeter
                        // point, so large buildings are measured from their edge rather than their
                        // center.
                        if (building.Area.Contains(new Vector2(explosionPosition.X, explosionPosition.Z)))
                            hitPosition = explosionPosition;
                        else
                            hitPosition = building.NearestPointOnPerimeterFrom(explosionPosition);
                    }

                    // Damage falls linearly from full at distance 0 to damage*damageRatioAtRadius
                    // at explosionRadius, and stays at that value beyond it. E.g. damage 100,
                    // ratio 0.5, radius 10 and distance 4 give 100 - 50*0.4 = 80. A ratio of 1 or
                    // more applies flat damage.
                    if (damageRatioAtRadius < 1f)
                        actualDamage = GameMath.Lerp(damage, damage * damageRatioAtRadius, GameMath.Clamp01((hitPosition - explosionPosition).Length / explosionRadius));

                    healthComponent.Damage(actualDamage, inflictorIsDefensive, origin, hitPosition);
                }
            }
        }

        public static void HealRadius<T>(this System.Collections.Generic.IEnumerable<T> enumerable, Vector3 position, float healAmount, float radius, float ratioAtRadius)
        where T : GameObject
        {
            // Unlike the damage methods, this enumerates the sequence directly rather than a
            // snapshot.
            foreach (var gameObject in enumerable)
            {
                var healthComponent = gameObject.GetComponent<HealthComponent>();
                if (healthComponent != null && healthComponent.Alive)
                {
                    var actualHeal = healAmount;
                    // Uses the same linear falloff as ExplosionDamage, always measured from the
                    // object's world position, with no building special case.
                    if (ratioAtRadius < 1f)
                        actualHeal = GameMath.Lerp(healAmount, healAmount * ratioAtRadius, GameMath.Clamp01((gameObject.WorldPosition - position).Length / radius));

                    healthComponent.Heal(actualHeal, gameObject.WorldPosition);
                }
            }
        }

        /// <summary>
        /// Shuffles an array copy of the sequence in place with a Fisher–Yates pass driven by a
        /// FastRandom seeded with seed. Execution is deferred, so nothing is copied until
        /// enumeration begins, and an empty sequence yields nothing.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> Shuffle<T>(this System.Collections.Generic.IEnumerable<T> enumerable, int seed )
        {
            var array = Enumerable.ToArray(enumerable);
            var count = array.Length;

            if (count <= 0)
                yield break;

            var random = new FastRandom(seed);

            while (count > 1)
            {
                count--;

                // Each pass picks an index from the still-unshuffled front part and swaps it into
                // slot count, shrinking that part by one.
                var index = random.Next(count + 1);
                
                var picked = array[index];
                array[index] = array[count];
                array[count] = picked;
            }

            foreach (var item in array)
                yield return item;
        }
    }
}
