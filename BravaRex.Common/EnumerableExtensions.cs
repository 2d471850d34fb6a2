using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.Common
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Whether any item fits the predicate.
        /// </summary>
        public static bool Contains<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source.Any(predicate);
        }
    }
}
