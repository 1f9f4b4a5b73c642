/*
 * Picks a row index at random, with probability proportional to each row's integer weight, using
 * the scene's random source, and offers wrappers that take WeightObject lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    public class WeightObject<T>
    {
        public T Value;
        public int Weight;
        public Dictionary<string, object> Fields;

        public WeightObject()
        {
            Value = default(T);
            Weight = 0;
            Fields = new Dictionary<string, object>();
        }
    }

    public class WeightCalculator
    {
        public static WeightObject<T> GetWeight<T>(Scene scene, List<WeightObject<T>> weights)
        {
            int row = GetRow<T>(scene, weights);
            WeightObject<T> weight = weights[row];
            return weight;
        }

        public static int GetRow<T>(Scene scene, List<WeightObject<T>> weights)
        {
            int row = GetRow(scene, weights.Select(x => x.Weight).ToList());
            return row;
        }

        public static int GetRow(Scene scene, List<int> weights)
        {
            if (weights == null)
            {
                throw new ArgumentNullException("weights");
            }

            int total = weights.Sum();
            // If Next returns a value in [0, total), target falls in 1..total; with weights
            // {2,5,3} and target 7, accumulated goes 2 then 7, selecting row 1.
            int target = scene.Commander.Random.Next(0, total) + 1;
            int row = 0;
            int accumulated = 0;
            for (; row < weights.Count; row++)
            {
                accumulated += weights[row];
                if (accumulated >= target)
                {
                    break;
                }
            }
            // When no row reaches target, as with all-zero weights, the last row is returned; an
            // empty list returns 0.
            if (row >= weights.Count && row > 0)
            {
                row = weights.Count - 1;
            }
            return row;
        }
    }
}
