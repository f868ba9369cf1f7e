/*
 * Adds a Contains overload that takes a predicate and is true when any element matches, through
 * Any.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IronCity.Common
{
    public static class EnumerableExtensions
    {
        public static bool Contains<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source.Any(predicate);
        }
    }
}
