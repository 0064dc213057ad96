/*
 * Small general helpers. They clamp an int, compare doubles within a tolerance and compare two
 * lists item by item. They also add LINQ-style extensions and an equality comparer that goes by
 * object identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Utils
{
    public static class Common
    {
        /// <summary>
        /// Max applies first, so when min exceeds max the result is max: CapValue(5, 10, 3) gives
        /// 10 from Max, then 3 from Min.
        /// </summary>
        public static int CapValue(int v, int min, int max)
        {
            return Math.Min(Math.Max(v, min), max);
        }

        public static bool EqualDoubles(this double a, double b, double tolerance = 1e-9)
        {
            return Math.Abs(a - b) <= tolerance;
        }
    }

    public static class Similarity
    {
        /// <summary>
        /// Lengths are compared first because Zip stops at the shorter list; two empty lists count
        /// as the same.
        /// </summary>
        public static bool Same<T>(IList<T> a, IList<T> b, Func<T, T, double, bool> equal, double tolerance)
        {
            return a.Count == b.Count && a.Zip(b, (x, y) => equal(x, y, tolerance)).All(e => e);
        }
    }

    public static class Extensions
    {
        public static bool None<T>(this IEnumerable<T> source)
        {
            return !source.Any();
        }

        public static IEnumerable<TValue> GetFlattenedValues<TKey, TValue>(this Dictionary<TKey, TValue[]> dictionary)
        {
            // Null arrays are skipped instead of failing in SelectMany.
            return dictionary.Values.Where(v => v != null).SelectMany(v => v);
        }
    }

    public class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public new bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            // Identity hash that ignores any GetHashCode override, so it agrees with the reference
            // test in Equals.
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
