/*
 * Enum helpers: list a type's values, count them, and convert one value to an int.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Ixtarex.Engine
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Yields the values of T; the receiver's own type is not consulted.
        /// </summary>
        public static IEnumerable<T> GetAllItems<T>(this Enum value)
        {
            foreach (T item in Enum.GetValues(typeof(T)))
            {
                yield return item;
            }
        }

        public static int Count(this Enum value)
        {
            return Enum.GetValues(value.GetType()).Length;
        }

        public static int ToInt(this Enum value)
        {
            // Throws OverflowException when the underlying value does not fit in an int.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }
}
