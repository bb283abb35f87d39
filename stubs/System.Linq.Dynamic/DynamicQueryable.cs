// Stand-in for the System.Linq.Dynamic package, which is not served: only the string Where and
// OrderBy that EFProvider calls, each handed on to System.Linq.Dynamic.Core.
using System.Collections.Generic;
using System.Linq.Dynamic.Core;

namespace System.Linq.Dynamic
{
    internal static class DynamicQueryable
    {
        public static IQueryable<T> Where<T>(this IQueryable<T> source, string predicate)
        {
            return DynamicQueryableExtensions.Where(source, predicate);
        }

        public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, string ordering)
        {
            return DynamicQueryableExtensions.OrderBy(source, ordering);
        }

        public static IEnumerable<T> OrderBy<T>(this IEnumerable<T> source, string ordering)
        {
            return DynamicQueryableExtensions.OrderBy(source.AsQueryable(), ordering);
        }
    }
}
